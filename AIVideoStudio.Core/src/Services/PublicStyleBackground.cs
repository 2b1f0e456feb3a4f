/*
 * Describes a public style library's background image by its Sha256 value, MIME type, pixel width
 * and height, type label and update time, serialized with snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 公共风格库中的背景图元数据与背景类型（Type）。
/// </summary>
public sealed record PublicStyleBackground(string Sha256,
                                           string Mime,
                                           int Width,
                                           int Height,
                                           string Type = "",
                                           long UpdatedAt = 0L)
{
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = Sha256;
    [JsonPropertyName("mime")] public string Mime { get; init; } = Mime;
    [JsonPropertyName("width")] public int Width { get; init; } = Width;
    [JsonPropertyName("height")] public int Height { get; init; } = Height;
    /// <summary>
    /// Type defaults to empty, and PublicStyle treats an empty Type the same as "environment" when
    /// deciding whether to use the background as a thumbnail.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = Type;
    [JsonPropertyName("updated_at")] public long UpdatedAt { get; init; } = UpdatedAt;
}
