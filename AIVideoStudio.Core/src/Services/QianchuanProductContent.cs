using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Product content block of a Qianchuan product record.
/// </summary>
public sealed record QianchuanProductContent(
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("selling_points")] IReadOnlyList<string>? SellingPoints,
    [property: JsonPropertyName("price")] decimal? Price,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("product_url")] string? ProductUrl,
    [property: JsonPropertyName("detail_image_urls")] IReadOnlyList<string>? DetailImageUrls);
