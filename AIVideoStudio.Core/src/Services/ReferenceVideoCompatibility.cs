using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Reference-video compatibility gate.
///
/// Probes a reference video and lists every reason it is unfit to be sent as
/// a remote reference: HEVC/H.265 video, a short side above 1080, PTS-DTS
/// reordering, variable frame durations and HE-AAC audio.
/// </summary>
public static class ReferenceVideoCompatibility
{
    /// <summary>Largest PTS-DTS offset reported with its own value; smaller B-frame reorders are still reported.</summary>
    public const double MaxPresentationOffsetSeconds = 0.2d;

    /// <summary>True when the probe of the file found at least one incompatibility.</summary>
    public static bool NeedsNormalization(string? path)
        => Inspect(path).NeedsNormalization;

    /// <summary>
    /// Probe the file's real metadata and enumerate every reason it is unfit
    /// as a remote reference.
    /// </summary>
    public static ReferenceVideoCompatibilityInfo Inspect(string? path)
    {
        // The list is shared by the early, normal and catch returns, so a failure partway through
        // can still return whatever reasons were already added.
        var reasons = new List<string>();
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                // A missing or blank path reports no incompatibility and an empty codec, so
                // callers treat it as "nothing to normalize" rather than as an error.
                return new ReferenceVideoCompatibilityInfo(false, "", 0, 0, 0d, false, false, false, 0d, reasons);
            }

            var info = MediaProbe.Probe(path);
            // Lower-cased and trimmed so the HEVC tag match below is case-insensitive; a null
            // codec becomes empty and matches nothing.
            var codec = (info.VideoCodec ?? "").Trim().ToLowerInvariant();
            // Zero when either dimension is unknown, which never trips the 1080 check.
            var shortSide = info.Width > 0 && info.Height > 0 ? Math.Min(info.Width, info.Height) : 0;

            var frameTiming = VideoFrameTimestamps.Inspect(path);
            var heAac = Mp4Tracks.HasHeAac(path);

            // Covers both MP4 sample-entry tags and the plain codec names a probe may report.
            var hevc = codec is "hvc1" or "hev1" or "h265" or "hevc";
            if (hevc)
            {
                reasons.Add("HEVC/H.265 编码");
            }
            if (shortSide > 1080)
            {
                reasons.Add($"短边 {shortSide} > 1080");
            }
            // Only one reorder reason is ever added: the offset message takes precedence, and the
            // plain reorder message covers any smaller offset.
            if (frameTiming.MaxPresentationOffsetSeconds > MaxPresentationOffsetSeconds)
            {
                reasons.Add($"PTS-DTS 重排 {frameTiming.MaxPresentationOffsetSeconds:F3}s > {MaxPresentationOffsetSeconds:F1}s");
            }
            else if (frameTiming.HasPresentationReorder)
            {
                // Any B-frame presentation reorder counts, even below the offset threshold.
                reasons.Add("B 帧 PTS 重排（解码顺序与显示顺序不一致）");
            }
            if (frameTiming.HasVariableFrameDuration)
            {
                reasons.Add($"可变帧率（最长帧 {frameTiming.MaxFrameDurationSeconds:F3}s）");
            }
            if (heAac)
            {
                reasons.Add("HE-AAC 音轨");
            }

            return new ReferenceVideoCompatibilityInfo(
                reasons.Count > 0,
                codec,
                info.Width,
                info.Height,
                frameTiming.MaxPresentationOffsetSeconds,
                heAac,
                frameTiming.HasPresentationReorder,
                frameTiming.HasVariableFrameDuration,
                frameTiming.MaxFrameDurationSeconds,
                reasons);
        }
        catch (Exception)
        {
            // An unreadable file reports no reasons; the caller decides what to do with it.
            return new ReferenceVideoCompatibilityInfo(false, "", 0, 0, 0d, false, false, false, 0d, reasons);
        }
    }
}
