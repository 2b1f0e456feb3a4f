/*
 * Immutable records that describe a source video's intent: groups with their color variants,
 * assignments of variants to looks, and a plan that bundles segments, groups, assignments and
 * warnings.
 */
namespace AIVideoStudio.Core.Video;

/// <summary>
/// 源视频表达意图层。
/// </summary>
public sealed record VideoSourceGroup(
    string GroupId,
    string Kind,
    string Position,
    string Design,
    IReadOnlyList<VideoColorVariant> Variants,
    double Confidence,
    string Evidence,
    VideoDesignSpec? DesignSpec = null)
{
    /// <summary>
    /// Case-insensitive substring test for either spelling, so a Kind such as "ColourSwatch"
    /// counts.
    /// </summary>
    public bool IsColorVariantGroup => Kind.Contains("color", StringComparison.OrdinalIgnoreCase) || Kind.Contains("colour", StringComparison.OrdinalIgnoreCase);
}

public sealed record VideoColorAssignment(
    string LookId,
    string GroupId,
    string VariantId,
    double Confidence,
    string Reason,
    bool PreserveReference = false);

public sealed record VideoSourceIntentPlan(
    IReadOnlyList<VideoLookSegment> Segments,
    IReadOnlyList<VideoSourceGroup> Groups,
    IReadOnlyList<VideoColorAssignment> ColorPlan,
    IReadOnlyList<string> Warnings)
{
    public static VideoSourceIntentPlan Empty { get; } = new(
        Array.Empty<VideoLookSegment>(),
        Array.Empty<VideoSourceGroup>(),
        Array.Empty<VideoColorAssignment>(),
        Array.Empty<string>());

    /// <summary>
    /// Only Segments is checked, so a plan that has groups but no segments reports false.
    /// </summary>
    public bool HasData => Segments.Count > 0;
}
