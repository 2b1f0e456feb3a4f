namespace AIVideoStudio.Core.Services;

/// <summary>What a probe found about a reference video: its codec and geometry, its timing, and whether it
/// must be normalized before the provider accepts it, with the reasons.</summary>
public sealed record ReferenceVideoCompatibilityInfo(
    bool NeedsNormalization,
    string VideoCodec,
    int Width,
    int Height,
    double MaxPresentationOffsetSeconds,
    bool HasHeAac,
    bool HasPresentationReorder,
    bool HasVariableFrameDuration,
    double MaxFrameDurationSeconds,
    IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// The codec tags are compared exactly, so they must already be lower case.
    /// </summary>
    public bool IsHevc => VideoCodec is "hvc1" or "hev1" or "h265" or "hevc";

    /// <summary>Only H.264 no larger than 1080 px on the short side, without presentation reordering or
    /// offset and with a constant frame duration.</summary>
    public bool CanCopyVideoStream =>
        VideoCodec is "avc1" or "avc3" &&
        Width > 0 &&
        Height > 0 &&
        Math.Min(Width, Height) <= 1080 &&
        !HasPresentationReorder &&
        MaxPresentationOffsetSeconds <= 0.0005 &&
        !HasVariableFrameDuration;
}
