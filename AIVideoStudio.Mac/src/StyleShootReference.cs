using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// A style resolved for one shoot (StyleShootPreparation.ResolveAsync): the style reference and
/// its face-masked image, the preview and backgrounds shown and sent, the full-body, phone-capture
/// and action evidence images, the capture look and headless hint read from the style, the style's
/// fixed makeup, an extra body reference and the style's body metrics.
/// A style with no usable image carries only the reference and an empty path.
/// </summary>
public sealed record StyleShootReference(
    PhotoStyleReference Reference,
    string ReferencePath,
    string? PreviewPath = null,
    string? BackgroundPath = null,
    string? FullBodyReferencePath = null,
    string? PhoneReferencePath = null,
    CaptureLook? SuggestedCapture = null,
    bool SuggestedHeadless = false,
    IReadOnlyList<string>? ActionEvidencePaths = null,
    string BackgroundLabel = "",
    string? MakeupPath = null,
    string? MakeupDescription = null,
    IReadOnlyList<string>? BackgroundPaths = null,
    string? BodyReferencePath = null,
    ShootBodyMetrics? BodyMetrics = null)
{
    /// <summary>The chosen backgrounds in their shown order, else the single background, else none.</summary>
    public IReadOnlyList<string> EffectiveBackgroundPaths =>
        BackgroundPaths is { Count: > 0 } paths ? paths
        : string.IsNullOrWhiteSpace(BackgroundPath) ? [] : [BackgroundPath];
}
