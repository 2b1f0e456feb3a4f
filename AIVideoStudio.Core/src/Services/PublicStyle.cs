/*
 * Holds one public style entry as an immutable record whose properties map to snake_case JSON
 * keys; every constructor parameter after Reference defaults to 0 or null when omitted. From the
 * stored data it derives card text: EffectiveTags cleans the raw tag list, then DisplayTitle joins
 * the first two cleaned tags and DisplaySubtitle joins the rest, each falling back to a fixed
 * label. UseBackgroundThumbnail uses the background type to decide whether the background image
 * may serve as a thumbnail. These derived properties are recomputed from Tags or Background on
 * every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 公共风格的清单记录：公共名称、摘要、公共包内 cover/reference 图片与发布时间。
/// 与本地的 <see cref="Style"/> 记录分离。
/// </summary>
/// <param name="PublicId">公共风格的唯一短 id。</param>
/// <param name="Name">公共名称。</param>
/// <param name="Summary">面向发现列表的短摘要。</param>
/// <param name="Cover">公共包内的静态展示图。</param>
/// <param name="Reference">公共包内的角色参考图。</param>
/// <param name="PublishedAt">发布时间戳；缺省为 0 表示未提供。</param>
public sealed record PublicStyle(string PublicId, string Name, string Summary,
    StyleCover Cover, StyleCover Reference,
    long PublishedAt = 0L,
    long SourceCreatedAt = 0L,
    string? SourceStyleId = null,
    string? PublishedBy = null,
    long WithdrawnAt = 0L,
    IReadOnlyList<string>? Tags = null,
    PublicStyleBackground? Background = null,
    PublicStyleGrooming? Grooming = null,
    IReadOnlyList<PublicStyleCompanion>? Companions = null,
    StyleBodyProfile? BodyProfile = null)
{
    /// <summary>
    /// Properties are declared by hand and initialized from the matching positional parameter, so
    /// each one can carry a snake_case JSON name.
    /// </summary>
    [JsonPropertyName("public_id")] public string PublicId { get; init; } = PublicId;
    [JsonPropertyName("name")] public string Name { get; init; } = Name;
    [JsonPropertyName("summary")] public string Summary { get; init; } = Summary;
    [JsonPropertyName("cover")] public StyleCover Cover { get; init; } = Cover;
    [JsonPropertyName("reference")] public StyleCover Reference { get; init; } = Reference;
    [JsonPropertyName("published_at")] public long PublishedAt { get; init; } = PublishedAt;
    [JsonPropertyName("source_created_at")] public long SourceCreatedAt { get; init; } = SourceCreatedAt;
    [JsonPropertyName("source_style_id")] public string? SourceStyleId { get; init; } = SourceStyleId;
    [JsonPropertyName("published_by")] public string? PublishedBy { get; init; } = PublishedBy;
    [JsonPropertyName("withdrawn_at")] public long WithdrawnAt { get; init; } = WithdrawnAt;
    /// <summary>
    /// EffectiveTags reads a null list as empty. For example, [" A ", "a", "", "B", "C", "D", "E",
    /// "F"] is trimmed, loses the empty entry and the case-insensitive duplicate "a", and is cut to
    /// five entries. That gives the title "A · B" and the subtitle "C · D · E". With two or fewer
    /// tags the subtitle is the fixed label.
    /// </summary>
    [JsonPropertyName("tags")] public IReadOnlyList<string>? Tags { get; init; } = Tags;
    /// <summary>
    /// A null Background makes UseBackgroundThumbnail false. Otherwise it is true only when Type is
    /// empty or equals "environment", ignoring case.
    /// </summary>
    [JsonPropertyName("background")] public PublicStyleBackground? Background { get; init; } = Background;

    /// <summary>
    /// 公共妆造参考图。
    /// </summary>
    [JsonPropertyName("grooming")] public PublicStyleGrooming? Grooming { get; init; } = Grooming;

    /// <summary>
    /// 公共同题材佐证；可缺省。
    /// </summary>
    [JsonPropertyName("companions")] public IReadOnlyList<PublicStyleCompanion>? Companions { get; init; } = Companions;

    /// <summary>
    /// 发布者确认的体态说明。
    /// </summary>
    [JsonPropertyName("body_profile")] public StyleBodyProfile? BodyProfile { get; init; } = BodyProfile;

    /// <summary>
    /// 返回去除空白、去重（忽略大小写）后的前五个标签。
    /// </summary>
    public IReadOnlyList<string> EffectiveTags => (Tags ?? Array.Empty<string>())
        .Select(tag => tag.Trim())
        .Where(tag => tag.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(5)
        .ToList();

    /// <summary>
    /// 返回卡片主标识：前两个标签按顺序组合，缺省时使用固定中文主题名。
    /// </summary>
    public string DisplayTitle => EffectiveTags.Count == 0
        ? "精选风格"
        : string.Join(" · ", EffectiveTags.Take(2));

    /// <summary>
    /// 返回卡片副标签行；没有额外标签时使用固定中文名称。
    /// </summary>
    public string DisplaySubtitle => EffectiveTags.Count <= 2
        ? "公共风格"
        : string.Join(" · ", EffectiveTags.Skip(2));

    /// <summary>
    /// 判断当前风格的背景图是否可用作缩略图源。
    /// </summary>
    public bool UseBackgroundThumbnail => Background is { } background
        && (background.Type.Length == 0
            || background.Type.Equals("environment", StringComparison.OrdinalIgnoreCase));
}
