/*
 * Describes provider job progress and a provider's input limits for reference videos and model
 * images, and turns those limits into user-facing hint text. InputLimits stores flat per-kind
 * settings. For packs one kind's settings into a MediaKindLimits, and Describe(kind) formats that.
 * Describe() joins one line for each kind that has limits, plus an inline-media note.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Text.Json.Serialization;
namespace AIVideoStudio.Core.Providers;
public sealed record ProviderProgress(double Percent,
    string? Stage,
    JobStatus SuggestedStatus,
    string? RemoteTaskId = null,
    string? RequestJson = null)
{
    public IReadOnlyList<CloudMaterialAsset>? MaterialAssets { get; init; }
}
public sealed class InputLimits
{
    public double VideoMinSeconds { get; set; }
    public double VideoMaxSeconds { get; set; }
    public double VideoMaxSizeMb { get; set; }
    public double ImageMaxSizeMb { get; set; }
    public List<string> VideoExtensions { get; set; } = new();
    public List<string> ImageExtensions { get; set; } = new();
    public bool AssumesInlineMedia { get; set; }
    [JsonIgnore]
    public bool HasAnyVideoLimit => VideoMinSeconds > 0 || VideoMaxSeconds > 0 || VideoMaxSizeMb > 0 || VideoExtensions.Count > 0;
    [JsonIgnore]
    public bool HasAnyImageLimit => ImageMaxSizeMb > 0 || ImageExtensions.Count > 0;
    [JsonIgnore]
    public bool HasAnyLimit => HasAnyVideoLimit || HasAnyImageLimit;
    /// <summary>
    /// Images get zero for both durations, so no duration text is ever produced for images.
    /// </summary>
    public MediaKindLimits For(MediaKind kind) => kind == MediaKind.Video
        ? new MediaKindLimits(MediaKind.Video, VideoMinSeconds, VideoMaxSeconds, VideoMaxSizeMb, VideoExtensions, AssumesInlineMedia)
        : new MediaKindLimits(MediaKind.Image, 0, 0, ImageMaxSizeMb, ImageExtensions, AssumesInlineMedia);
    public string Describe()
    {
        // Returns an empty string when there is neither a limit nor an inline-media note to show.
        if (!HasAnyLimit && !AssumesInlineMedia) return string.Empty;
        var parts = new List<string>();
        if (HasAnyVideoLimit) parts.Add(Describe(MediaKind.Video));
        if (HasAnyImageLimit) parts.Add(Describe(MediaKind.Image));
        if (AssumesInlineMedia) parts.Add("素材会内联进请求体：视频越大提交越慢，建议用短片段。");
        return string.Join("\n", parts);
    }
    public string Describe(MediaKind kind)
    {
        var limits = For(kind);
        var label = kind == MediaKind.Video ? "参考视频" : "模特图";
        var pieces = new List<string>();
        // Extensions are shown without the dot and in upper case, so ".mp4" becomes "MP4".
        if (limits.Extensions.Count > 0) pieces.Add(string.Join(" / ", limits.Extensions.Select(e => e.TrimStart('.').ToUpperInvariant())));
        if (limits.MinSeconds > 0 || limits.MaxSeconds > 0)
            pieces.Add(limits is { MinSeconds: > 0, MaxSeconds: > 0 } ? $"{limits.MinSeconds:0.#}-{limits.MaxSeconds:0.#} 秒"
                : limits.MinSeconds > 0 ? $"不短于 {limits.MinSeconds:0.#} 秒"
                : $"不超过 {limits.MaxSeconds:0.#} 秒");
        if (limits.MaxSizeMb > 0) pieces.Add($"不超过 {limits.MaxSizeMb:0.#} MB");
        // Returns empty when no limit applies to this kind, so Describe() adds nothing for it.
        return pieces.Count == 0 ? string.Empty : $"{label}：" + string.Join("，", pieces);
    }
}
public sealed record MediaKindLimits(MediaKind Kind, double MinSeconds, double MaxSeconds, double MaxSizeMb, IReadOnlyList<string> Extensions, bool InlineMedia);
