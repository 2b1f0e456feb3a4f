/*
 * Defines an immutable record that System.Text.Json reads and writes under the snake_case key
 * named in each property's attribute.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Equality compares all nine values; with default serializer options, a key missing from the JSON
/// leaves that string property null.
/// </summary>
public sealed record ModelGroomingLookRemote(
    [property: JsonPropertyName("preview_id")] string PreviewId,
    [property: JsonPropertyName("model_id")] string ModelId,
    [property: JsonPropertyName("asset_id")] string AssetId,
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("style_name")] string StyleName,
    [property: JsonPropertyName("image_sha256")] string ImageSha256,
    [property: JsonPropertyName("image_mime")] string ImageMime,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("created_at")] long CreatedAt);
