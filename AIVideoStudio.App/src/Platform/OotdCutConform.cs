/*
 * Rewrites a finished video so its hard cuts land where the prompt's cut table asks. The table's
 * last number is the total length, and the numbers before it are the cut times. ConformAsync finds
 * the real cuts through ffmpeg scene detection and rejects any segment that would need too much
 * stretching or trimming. It then renders a trimmed or slowed copy beside the source and detects
 * that copy again. The source is overwritten only when the copy shows the same cut count and stays
 * within drift tolerance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.Platform;

/// <summary>
/// Aligns a cached AI shot to the structured prompt's hard cut table.
/// Only the finished copy is rewritten, so its cuts match the timing the prompt asked for.
/// </summary>
public static class OotdCutConform
{
    /// <summary>
    /// Before and After are cut times in seconds. MaxDrift values are the largest gap between a
    /// detected cut and its target.
    /// </summary>
    public sealed record Result(
        bool Applied,
        string Message,
        IReadOnlyList<double> Before,
        IReadOnlyList<double> After,
        double MaxDriftBefore,
        double MaxDriftAfter);

    public static async Task<Result> ConformAsync(
        string videoPath,
        string prompt,
        Action<string>? log,
        CancellationToken cancellationToken,
        bool force = false)
    {
        // A blank template that early exits copy with `with`, setting only the message and
        // whatever is known so far.
        var empty = new Result(false, "", Array.Empty<double>(), Array.Empty<double>(), 0, 0);
        if (!File.Exists(videoPath))
        {
            return empty with { Message = "成片不存在。" };
        }

        var target = ParseTargets(prompt);
        if (target == null || target.Count < 2)
        {
            return empty with { Message = "提示词里没有可用的切点表。" };
        }

        var ffmpeg = BundledFfmpeg.Locate(null, "ffmpeg.exe");
        if (string.IsNullOrWhiteSpace(ffmpeg) || !File.Exists(ffmpeg))
        {
            return empty with { Message = "找不到随包 ffmpeg，跳过切点对齐。" };
        }

        // For example, a table of 2.5 / 5 / 8 gives target cuts [2.5, 5] and a target duration of
        // 8.
        var targetCuts = target.Take(target.Count - 1).ToArray();
        var targetDuration = target[^1];
        if (targetCuts.Length == 0)
        {
            return empty with { Message = "只有一镜，不需要对齐。" };
        }

        // Detection only succeeds when it finds exactly targetCuts.Length cuts, so actualCuts and
        // targetCuts line up one to one below.
        var detection = await DetectAsync(ffmpeg, videoPath, targetCuts.Length, cancellationToken).ConfigureAwait(false);
        if (!detection.Ok)
        {
            return empty with { Message = detection.Message };
        }

        var actualCuts = detection.Cuts;
        // If ffmpeg's duration header could not be parsed, the target duration stands in as the
        // end of the last segment.
        var duration = detection.Duration > 0 ? detection.Duration : targetDuration;
        // For example, detected [2.7, 4.9] against [2.5, 5] gives 0.2, which is above the 0.15
        // tolerance, so conforming goes ahead.
        var before = MaxDrift(actualCuts, targetCuts);
        if (before <= 0.15 && !force)
        {
            return new Result(false, $"切点已经对齐（最大误差 {before:0.00}s）。", actualCuts, actualCuts, before, before);
        }

        // Both bound lists run from 0 through every cut to the end, so segment i spans bounds[i]
        // to bounds[i + 1] in both lists.
        var oldBounds = new[] { 0.0 }.Concat(actualCuts).Append(duration).ToArray();
        var newBounds = new[] { 0.0 }.Concat(targetCuts).Append(targetDuration).ToArray();
        for (var i = 0; i < oldBounds.Length - 1; i++)
        {
            var oldLen = oldBounds[i + 1] - oldBounds[i];
            var newLen = newBounds[i + 1] - newBounds[i];
            // Every segment, before and after, must be at least 0.35 s long.
            if (oldLen < 0.35 || newLen < 0.35)
            {
                return empty with { Message = $"第 {i + 1} 段太短（{oldLen:0.00}s → {newLen:0.00}s），不对齐。" };
            }
            // The last segment may be slowed further than the others. Stretching 2 s to 3 s (ratio
            // 0.67) is refused for a middle segment but allowed for the last one.
            var minRatio = i == oldBounds.Length - 2 ? 0.55 : 0.7;
            if (newLen > oldLen && oldLen / newLen < minRatio)
            {
                return empty with
                {
                    Message = $"第 {i + 1} 段要拉长 {oldLen:0.00}s → {newLen:0.00}s，超过允许的变速范围，不硬拉。",
                    Before = actualCuts,
                    MaxDriftBefore = before,
                };
            }
            // A shrinking segment must keep at least 45% of its length, because shortening works
            // by cutting frames, not by speeding up.
            if (newLen < oldLen && newLen / oldLen < 0.45)
            {
                return empty with
                {
                    Message = $"第 {i + 1} 段要裁掉一半以上（{oldLen:0.00}s → {newLen:0.00}s），不硬裁。",
                    Before = actualCuts,
                    MaxDriftBefore = before,
                };
            }
        }

        var temp = videoPath + ".conform.mp4";
        var ok = await TryConformAsync(ffmpeg, videoPath, temp, oldBounds, newBounds, detection.HasAudio, cancellationToken).ConfigureAwait(false);
        // If rendering with audio fails, it tries once more with no audio track.
        if (!ok && detection.HasAudio)
        {
            ok = await TryConformAsync(ffmpeg, videoPath, temp, oldBounds, newBounds, false, cancellationToken).ConfigureAwait(false);
        }
        if (!ok)
        {
            TryDelete(temp);
            return empty with { Message = "ffmpeg 对齐失败，保留原片。", Before = actualCuts, MaxDriftBefore = before };
        }

        // The rendered copy is detected again, because trimming and slowing can shift where the
        // scene detector sees the cuts.
        var verified = await DetectAsync(ffmpeg, temp, targetCuts.Length, cancellationToken).ConfigureAwait(false);
        if (!verified.Ok)
        {
            TryDelete(temp);
            return empty with { Message = "对齐后镜头数/切点检测不稳定，保留原片：" + verified.Message, Before = actualCuts, MaxDriftBefore = before };
        }
        var afterDrift = MaxDrift(verified.Cuts, targetCuts);
        if (afterDrift > 0.35)
        {
            TryDelete(temp);
            return new Result(false, $"对齐后仍有 {afterDrift:0.00}s 误差，保留原片。", actualCuts, verified.Cuts, before, afterDrift);
        }

        // The original is replaced only after the copy has passed both the cut-count check and the
        // drift check.
        File.Move(temp, videoPath, overwrite: true);
        log?.Invoke($"视频：切点已对齐，最大误差 {before:0.00}s → {afterDrift:0.00}s。");
        return new Result(true, $"切点对齐：{before:0.00}s → {afterDrift:0.00}s。", actualCuts, verified.Cuts, before, afterDrift);
    }

    /// <summary>
    /// Scene-change thresholds, tried in this order until one yields the expected cut count.
    /// </summary>
    private static readonly double[] Thresholds = { 0.25, 0.20, 0.30, 0.16 };

    /// <summary>
    /// Builds one filter_complex that trims each source segment and slows it if needed, then
    /// concatenates the segments. Returns true only when ffmpeg exits with 0 and the output is
    /// larger than 100,000 bytes.
    /// </summary>
    private static async Task<bool> TryConformAsync(
        string ffmpeg,
        string source,
        string temp,
        IReadOnlyList<double> oldBounds,
        IReadOnlyList<double> newBounds,
        bool withAudio,
        CancellationToken cancellationToken)
    {
        var videoParts = new List<string>();
        var audioParts = new System.Text.StringBuilder();
        for (var i = 0; i < oldBounds.Count - 1; i++)
        {
            var sourceStart = oldBounds[i];
            var sourceEnd = oldBounds[i + 1];
            var sourceLength = sourceEnd - sourceStart;
            var targetLength = newBounds[i + 1] - newBounds[i];
            var start = sourceStart;
            var end = sourceEnd;
            var speed = 1.0;
            // A segment that must get shorter is trimmed at normal speed; a segment that must get
            // longer is slowed down.
            if (targetLength < sourceLength)
            {
                var extra = sourceLength - targetLength;
                // The first segment keeps its head and the last keeps its tail. A middle segment
                // loses the same amount at both ends: source 3.0–6.0 with a 2 s target gives
                // 3.5–5.5.
                if (i == 0)
                {
                    end = sourceStart + targetLength;
                }
                else if (i == oldBounds.Count - 2)
                {
                    start = sourceEnd - targetLength;
                }
                else
                {
                    start = sourceStart + extra / 2;
                    end = start + targetLength;
                }
            }
            else
            {
                // Here speed is below 1. For example, 2 s stretched to 2.5 s gives 0.8, and
                // setpts=PTS/0.8 spreads the frames over 2.5 s.
                speed = sourceLength / targetLength;
            }
            videoParts.Add($"[0:v]trim=start={Num(start)}:end={Num(end)}," +
                           $"setpts=PTS-STARTPTS{(speed < 0.999 ? ",setpts=PTS/" + Num(speed) : "")}[v{i}]");
            if (withAudio)
            {
                videoParts.Add($"[0:a]atrim=start={Num(start)}:end={Num(end)}," +
                               $"asetpts=PTS-STARTPTS{(speed < 0.999 ? ",atempo=" + Num(speed) : "")}[a{i}]");
            }
            // Collects the concat input labels in segment order, interleaving audio labels when
            // audio is present.
            audioParts.Append($"[v{i}]");
            if (withAudio)
            {
                audioParts.Append($"[a{i}]");
            }
        }
        videoParts.Add($"{audioParts}concat=n={oldBounds.Count - 1}:v=1:a={(withAudio ? 1 : 0)}[outv]" +
                       (withAudio ? "[outa]" : ""));

        var args = new List<string>
        {
            "-y", "-hide_banner", "-i", source,
            "-filter_complex", string.Join(";", videoParts),
            "-map", "[outv]",
        };
        if (withAudio)
        {
            args.AddRange(new[] { "-map", "[outa]", "-c:a", "aac", "-b:a", "192k" });
        }
        else
        {
            args.Add("-an");
        }
        args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-movflags", "+faststart", temp });

        var run = await BundledFfmpeg.RunAsync(ffmpeg, args, cancellationToken).ConfigureAwait(false);
        if (!run.Started || run.ExitCode != 0 || !File.Exists(temp))
        {
            return false;
        }
        return new FileInfo(temp).Length > 100_000;
    }

    /// <summary>
    /// For each threshold in turn, logs scene-change frames with showinfo and reads their pts_time
    /// values. It returns as soon as the grouped cut count equals expectedCuts. Otherwise it
    /// returns the first threshold's result, marked not Ok.
    /// </summary>
    private static async Task<Detection> DetectAsync(string ffmpeg, string path, int expectedCuts, CancellationToken cancellationToken)
    {
        Detection? fallback = null;
        foreach (var threshold in Thresholds)
        {
            var args = new[]
            {
                "-hide_banner", "-i", path, "-an",
                "-vf", "select='gt(scene," + Num(threshold) + ")',showinfo",
                "-f", "null", "-",
            };
            var run = await BundledFfmpeg.RunAsync(ffmpeg, args, cancellationToken).ConfigureAwait(false);
            var output = run.Output;
            var duration = ParseDuration(output);
            // Changes within 0.25 s of the start or 0.20 s of the end are ignored. If the duration
            // is 0, no timestamp passes this filter.
            var raw = Regex.Matches(output, @"pts_time:([0-9]+(?:\.[0-9]+)?)")
                .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                .Where(t => t > 0.25 && t < duration - 0.20)
                .OrderBy(t => t)
                .ToList();
            var groups = new List<double>();
            foreach (var t in raw)
            {
                // Timestamps less than 0.28 s after the last kept one count as the same cut, and
                // the earliest is kept.
                if (groups.Count == 0 || t - groups[^1] > 0.28)
                {
                    groups.Add(Math.Round(t, 3));
                }
            }
            // Audio is assumed present when ffmpeg's stream listing contains an "Audio:" line.
            var detection = new Detection(true, duration, groups.ToArray(), output.Contains("Audio:", StringComparison.Ordinal), "");
            if (groups.Count == expectedCuts)
            {
                return detection;
            }
            fallback ??= new Detection(false, duration, groups.ToArray(), detection.HasAudio,
                $"检测到 {groups.Count} 个切点，目标是 {expectedCuts} 个（阈值 {threshold:0.00}）。");
        }
        return fallback ?? new Detection(false, 0, Array.Empty<double>(), false, "切点检测失败。");
    }

    /// <summary>
    /// Reads the slash-separated number list from the marker phrase. Parts that fail to parse or
    /// are not positive are dropped, and fewer than two values gives null.
    /// </summary>
    private static IReadOnlyList<double>? ParseTargets(string prompt)
    {
        var match = Regex.Match(prompt, @"【切点表】必须在\s*([0-9.]+(?:\s*/\s*[0-9.]+)+)\s*秒硬切");
        if (!match.Success)
        {
            return null;
        }
        var values = match.Groups[1].Value
            .Split('/')
            .Select(part => double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : -1)
            .Where(v => v > 0)
            .ToList();
        return values.Count < 2 ? null : values;
    }

    private static double ParseDuration(string text)
    {
        // Reads ffmpeg's "Duration: HH:MM:SS.ss" header. For example, 00:01:02.50 gives 62.5.
        // Returns 0 when the header is absent.
        var match = Regex.Match(text, @"Duration:\s*(\d+):(\d+):(\d+\.\d+)");
        if (!match.Success)
        {
            return 0;
        }
        return int.Parse(match.Groups[1].Value) * 3600
             + int.Parse(match.Groups[2].Value) * 60
             + double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
    }

    private static double MaxDrift(IReadOnlyList<double> actual, IReadOnlyList<double> target)
    {
        if (actual.Count != target.Count)
        {
            // A count mismatch gives the largest possible drift, so it never passes a tolerance
            // check.
            return double.MaxValue;
        }
        var drift = 0.0;
        for (var i = 0; i < actual.Count; i++)
        {
            drift = Math.Max(drift, Math.Abs(actual[i] - target[i]));
        }
        return Math.Round(drift, 3);
    }

    private static string Num(double value)
    {
        // Formats with at most three decimals using the invariant culture, so filter strings
        // always use a dot as the decimal separator.
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static void TryDelete(string path)
    {
        // Any failure to delete is ignored, so cleanup never hides the result being returned.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private sealed record Detection(bool Ok, double Duration, double[] Cuts, bool HasAudio, string Message);
}
