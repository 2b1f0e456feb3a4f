/*
 * Pairs a public id, source and public summary with a StylePhotoBrief in an immutable record
 * serialized with snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 公共库的写真创作清单。
/// </summary>
public sealed record PublicPhotoBrief(string PublicId,
                                      string Source,
                                      string PublicSummary,
                                      StylePhotoBrief Brief)
{
    /// <summary>
    /// Each property is declared by hand and initialized from the same-named positional parameter,
    /// so it can carry its own JSON key.
    /// </summary>
    [JsonPropertyName("public_id")] public string PublicId { get; init; } = PublicId;
    [JsonPropertyName("source")] public string Source { get; init; } = Source;
    [JsonPropertyName("public_summary")] public string PublicSummary { get; init; } = PublicSummary;
    [JsonPropertyName("brief")] public StylePhotoBrief Brief { get; init; } = Brief;
}
