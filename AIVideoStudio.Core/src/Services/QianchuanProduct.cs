/*
 * An immutable product record that maps snake_case JSON fields onto required identity, naming,
 * image, status and content values, plus optional shop, tag, stock, sales and timestamp fields.
 * Computed members derive a style number, a parsed update time, a restricted flag and a merged,
 * deduplicated image list from the main, square and detail images.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Qianchuan product record shared by product selection tools.
/// </summary>
public sealed record QianchuanProduct(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category_name")] string CategoryName,
    [property: JsonPropertyName("main_image_url")] string MainImageUrl,
    [property: JsonPropertyName("square_image_urls")] IReadOnlyList<string> SquareImageUrls,
    [property: JsonPropertyName("promotion_status")] string PromotionStatus,
    [property: JsonPropertyName("availability")] string Availability,
    [property: JsonPropertyName("freshness")] string Freshness,
    [property: JsonPropertyName("content")] QianchuanProductContent Content,
    [property: JsonPropertyName("shop")] QianchuanProductShop? Shop = null,
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags = null,
    [property: JsonPropertyName("stock_num")] int? StockNum = null,
    [property: JsonPropertyName("sell_num")] int? SellNum = null,
    [property: JsonPropertyName("audit_time")] string? AuditTime = null,
    [property: JsonPropertyName("unavailable_reasons")] IReadOnlyList<string>? UnavailableReasons = null,
    [property: JsonPropertyName("source_updated_at")] string? SourceUpdatedAt = null,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt = null)
{
    /// <summary>
    /// Falls back to Id when ProductId is null, empty or whitespace; for example, ProductId " "
    /// with Id "42" gives "42".
    /// </summary>
    public string StyleNo => string.IsNullOrWhiteSpace(ProductId) ? Id : ProductId;

    /// <summary>
    /// Null or unparseable UpdatedAt yields null instead of throwing, and a time string without an
    /// offset is read as UTC.
    /// </summary>
    public DateTimeOffset? UpdatedAtValue =>
        DateTimeOffset.TryParse(
            UpdatedAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// The match ignores case, so "RESTRICTED" also counts; any other value, including null, gives
    /// false.
    /// </summary>
    public bool IsRestricted =>
        string.Equals(Availability, "restricted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Images are returned as the main image, then the square images, then the detail images, and
    /// the first occurrence of a URL wins.
    /// </summary>
    public IReadOnlyList<string> ImageUrls()
    {
        var urls = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        static void AddIfPresent(string? url, List<string> urls, HashSet<string> seen)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            // Trimming happens before the ordinal set check, so " a.jpg" and "a.jpg" collapse into
            // one entry, while "A.jpg" stays distinct.
            var normalized = url.Trim();
            if (seen.Add(normalized))
            {
                urls.Add(normalized);
            }
        }

        AddIfPresent(MainImageUrl, urls, seen);
        // A null list is treated as empty.
        foreach (var url in SquareImageUrls ?? [])
        {
            AddIfPresent(url, urls, seen);
        }

        // Both Content and its detail list may be null; either case adds nothing.
        foreach (var url in Content?.DetailImageUrls ?? [])
        {
            AddIfPresent(url, urls, seen);
        }

        return urls;
    }
}
