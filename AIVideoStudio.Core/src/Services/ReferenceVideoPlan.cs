using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The pre-production decision for an over-limit reference video: send it as
/// is, split it into segments within the per-item limit, or trim it to the
/// legal window. Every decision carries its reason.
/// </summary>
public enum ReferencePrepAction
{
    /// <summary>Within the line's limits; send the original.</summary>
    AsIs,

    /// <summary>Over the limit but splittable — send the segments as the reference list.</summary>
    Split,

    /// <summary>Too long to be legal even as segments (total limit, or no segment budget left) — trim to the window.</summary>
    Trim
}

/// <param name="Segments">Number of reference segments to produce; 0 unless the action is <see cref="ReferencePrepAction.Split"/>.</param>
/// <param name="LimitSeconds">The usable window for a trim; 0 unless the action is <see cref="ReferencePrepAction.Trim"/>.</param>
public sealed record ReferencePrepDecision(ReferencePrepAction Action, int Segments, double LimitSeconds, string Reason);

public static class ReferenceVideoPlan
{
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Overshoot of the per-item limit that is trimmed instead of split: a trim
    /// lands on a key frame, so a trimmed video can exceed its window by a frame
    /// or two, and splitting that would only produce a sliver segment.
    /// </summary>
    private const double TinyOverflowSeconds = 0.1;

    /// <summary>
    /// Decide the fate of an over-limit reference video.
    /// </summary>
    /// <param name="seconds">The reference's duration (0 when unknown).</param>
    /// <param name="perItemMax">The line's per-reference-video limit (0 when unknown).</param>
    /// <param name="totalMax">The line's total reference-video limit (0 when unknown).</param>
    /// <param name="maxCount">The provider's video max-count (0 when unbounded); caps the number of segments.</param>
    public static ReferencePrepDecision Decide(double seconds, double perItemMax, double totalMax, int maxCount)
    {
        // With no limit declared, even an unknown duration is sent as is.
        if (perItemMax <= 0 && totalMax <= 0)
        {
            return new ReferencePrepDecision(ReferencePrepAction.AsIs, 0, 0d,
                "云端没有声明参考视频上限，原样送出。");
        }
        // An unknown duration is sent unchanged rather than guessed at.
        if (seconds <= 0)
        {
            return new ReferencePrepDecision(ReferencePrepAction.AsIs, 0, 0d,
                "读不出参考视频时长，原样送出（由上游报真实原因）。");
        }

        // The total limit is the sum over all segments, so splitting cannot help.
        if (totalMax > 0 && seconds > totalMax + Epsilon)
        {
            return new ReferencePrepDecision(ReferencePrepAction.Trim, 0, totalMax,
                $"参考视频 {seconds:F1} 秒超过这条线路的**总量**上限 {totalMax:F0} 秒，" +
                "切段也没用（总量是各段之和），只能裁短。");
        }
        if (perItemMax > 0 && seconds > perItemMax + Epsilon)
        {
            // Example: 10.08 s against a 10 s limit is trimmed to 10 s instead of becoming a 10 s
            // segment plus a 0.08 s one.
            if (seconds - perItemMax <= TinyOverflowSeconds + 1e-9)
            {
                return new ReferencePrepDecision(ReferencePrepAction.Trim, 0, perItemMax,
                    $"参考视频 {seconds:F2} 秒只超出单条上限 {perItemMax:F0} 秒 {seconds - perItemMax:F2} 秒，直接裁短，不做无意义的切段。");
            }
            // Epsilon keeps exact multiples from rounding up: 20 s with a 10 s limit gives 2
            // segments, not 3.
            var segments = (int)Math.Ceiling(seconds / perItemMax - Epsilon);
            // Always at least two, since this branch is only reached when the video exceeds one
            // item.
            segments = Math.Max(2, segments);
            if (maxCount > 0 && segments > maxCount)
            {
                // The trim window also respects the total limit when one is declared.
                var limit = totalMax > 0 ? Math.Min(perItemMax, totalMax) : perItemMax;
                return new ReferencePrepDecision(ReferencePrepAction.Trim, 0, limit,
                    $"参考视频 {seconds:F1} 秒按单条 {perItemMax:F0} 秒要切 {segments} 段，" +
                    $"但这条线路最多只收 {maxCount} 条参考视频，只能裁到 {limit:F0} 秒。");
            }
            return new ReferencePrepDecision(ReferencePrepAction.Split, segments, 0d,
                $"参考视频 {seconds:F1} 秒超过单条上限 {perItemMax:F0} 秒，切成 {segments} 段一起送" +
                "（上游允许一条参考视频之外再带几段）。");
        }

        return new ReferencePrepDecision(ReferencePrepAction.AsIs, 0, 0d,
            $"参考视频 {seconds:F1} 秒在这条线路的范围内，原样送出。");
    }
}

/// <summary>
/// A reference video after it has been made send-legal: its path, content hash
/// and duration.
/// </summary>
public sealed record PreparedReferenceVideo(string Path, string Sha256, double DurationSeconds);
