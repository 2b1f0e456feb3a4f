/*
 * Cuts a reference video at one time into two re-encoded files with ffmpeg and checks each file's
 * probed length. On a bad length or an encoder failure, the file that failed is deleted and a
 * VideoStudioException coded "ReferenceCutFailed" is thrown. ReferenceShotEvidence holds the
 * instruction text for the model, candidate cut times read from pts_time output, and the times at
 * which to sample frames. ReferenceWornRun turns a run of 1-based beats into seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Holds the requested cut and the probed length of each written part, not the requested lengths.
/// </summary>
public sealed record ReferenceSegments(
    string BeforePath,
    string AfterPath,
    double CutSeconds,
    double BeforeSeconds,
    double AfterSeconds);

public static class ReferenceSegmentCutter
{
    // Re-encodes the reference into the part before and the part after the cut,
    // checking each part's probed length.
    public static async Task<ReferenceSegments> CutAsync(
        string source,
        double cutSeconds,
        string beforePath,
        string afterPath,
        CancellationToken cancellationToken)
    {
        var total = MediaProbe.Probe(source).DurationSeconds;
        if (total <= 0)
            throw new VideoStudioException("读不出参考视频时长，不能切分。", "ReferenceCutFailed");
        // Each side must keep at least FrameToleranceSeconds: with total 10, a cut at 9.95 or 0.05
        // is refused.
        if (cutSeconds < FrameToleranceSeconds || total - cutSeconds < FrameToleranceSeconds)
            throw new VideoStudioException($"切点 {cutSeconds:F2} 秒太靠近参考片的开头或结尾，不能切分。", "ReferenceCutFailed");
        // GetFullPath is used so that a bare file name still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(beforePath))!);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(afterPath))!);

        var before = await EncodeAsync(source, 0, cutSeconds, beforePath, cancellationToken).ConfigureAwait(false);
        // The first part must come within 0.12 s of the cut: a cut at 4 accepts 3.9 but not 3.85.
        if (Math.Abs(before - cutSeconds) > FrameToleranceSeconds)
        {
            TryDelete(beforePath);
            throw new VideoStudioException(
                $"参考片在 {cutSeconds:F3} 秒处重编的前一段时长不对（{before:F3} 秒）。",
                "ReferenceCutFailed");
        }

        // The part after the cut is allowed a looser length tolerance than the first.
        var after = await EncodeAsync(source, cutSeconds, total - cutSeconds, afterPath, cancellationToken).ConfigureAwait(false);
        // With total 10 and cut 4 the expected length is 6; 6.3 passes and 6.4 fails.
        if (Math.Abs(after - (total - cutSeconds)) > AfterTolerance)
        {
            TryDelete(afterPath);
            throw new VideoStudioException(
                $"参考片在 {cutSeconds:F3} 秒处重编的后一段时长不对（{after:F3} 秒，应为 {total - cutSeconds:F3}）。",
                "ReferenceCutFailed");
        }
        return new ReferenceSegments(beforePath, afterPath, cutSeconds, before, after);
    }

    /// <summary>
    /// Public, and also the edge margin that the cut check above uses.
    /// </summary>
    public const double FrameToleranceSeconds = 0.12;
    private const double AfterTolerance = 0.32;

    private static async Task<double> EncodeAsync(
        string source,
        double startSeconds,
        double lengthSeconds,
        string output,
        CancellationToken cancellationToken)
    {
        // -y overwrites old output, and -nostdin stops ffmpeg from reading the console.
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin" };
        // -ss placed before -i seeks the input; it is left out for a start at 0.
        if (startSeconds > 0) args.AddRange(new[] { "-ss", Seconds(startSeconds) });
        // -g 30, -keyint_min 30 and -bf 0 give a keyframe every 30 frames and no B-frames;
        // +faststart moves the index to the front of the file.
        args.AddRange(new[]
        {
            "-i", source,
            "-t", Seconds(lengthSeconds),
            "-c:v", FfmpegPlatformEncoder.Video, "-b:v", "8M", "-pix_fmt", "yuv420p",
            // The reference's own audio is re-encoded to AAC with its channel layout kept.
            "-c:a", FfmpegPlatformEncoder.Audio, "-b:a", "128k",
            "-movflags", "+faststart", "-video_track_timescale", "15360", "-g", "30", "-keyint_min", "30", "-bf", "0", output
        });
        // When Locate finds no bundled ffmpeg.exe, the bare name "ffmpeg" is run.
        var result = await BundledFfmpeg.RunAsync(BundledFfmpeg.Locate(null, "ffmpeg.exe") ?? "ffmpeg", args, cancellationToken).ConfigureAwait(false);
        // A process that did not start, a nonzero exit or a missing file all count as failure, and
        // any partial output is removed.
        if (!result.Started || result.ExitCode != 0 || !File.Exists(output))
        {
            TryDelete(output);
            throw new VideoStudioException(
                $"参考片从 {startSeconds:F3} 秒起重编失败（退出码 {result.ExitCode}）：{Trim(result.Output)}",
                "ReferenceCutFailed");
        }
        // Returns the probed length so the caller can compare it with the length it asked for.
        return MediaProbe.Probe(output).DurationSeconds;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, with up to three decimals: 2.34567
    /// gives "2.346" and 4.0 gives "4".
    /// </summary>
    private static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Trim(string text)
    {
        // Line breaks become spaces, and the text is cut to 240 characters plus an ellipsis.
        var collapsed = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return collapsed.Length > 240 ? collapsed[..240] + "…" : collapsed;
    }

    private static void TryDelete(string path)
    {
        // Only IO and permission errors are swallowed; any other exception still propagates.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

// Makes the reference's timeline explicit for the model before it assigns
// looks.  The bound source photos identify the people/products; they are not a
// measure of how long the reference stays on each one.
public static class ReferenceShotEvidence
{
    public const string Instructions =
        "REFERENCE_SEGMENT_BINDING: Inspect the actual reference timeline before allocating customer looks.\r\n" +
        "Never divide duration by source-photo count. A rapid opening montage, title/preview or closing shot is\r\n" +
        "part of the video and must receive its own customer identity and complete-product bindings; do not\r\n" +
        "leave the original performer/wardrobe in those segments. Repeated preview looks may reuse their\r\n" +
        "corresponding customer look, not create additional products. Use actual reference cuts and action\r\n" +
        "phases, and explain the source assignment for every segment. Scene-change candidates are visual\r\n" +
        "evidence to inspect, not proof of a cut: camera movement/reflections can cause false candidates.\r\n" +
        "Reference evidence frames never add execution @Image indices. Review the actual segment boundaries,\r\n" +
        "opening montage and ending against the final prompt, not only continuous total duration.\r\n" +
        "A collage's auxiliary inner-shirt cutout does not replace the complete worn look. If the source person\r\n" +
        "wears a hoodie over that tee, keep both garment layers whenever that look is assigned and visible;\r\n" +
        "do not remove the main garment to showcase the supplementary item or restore the reference outfit.";

    // Candidate cut times from the `pts_time:` values in the output: distinct,
    // sorted, inside the clip, at most 64.
    public static IReadOnlyList<double> ParseCuts(string output, double seconds)
        => Regex.Matches(output, @"pts_time:([0-9.]+)")
            .Select(match => double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value : double.NaN)
            .Where(x => double.IsFinite(x) && x >= 0.1 && x < seconds - 0.05)
            .Distinct().OrderBy(x => x).Take(64).ToArray();

    // Eight evenly spread times, plus the midpoint of each candidate segment and an
    // early frame when candidates exist.
    public static IReadOnlyList<double> SampleTimes(double seconds, IReadOnlyList<double> candidates)
    {
        // The centre of each eighth of the clip: an 8 s clip gives 0.5, 1.5, …, 7.5.
        var even = Enumerable.Range(0, 8).Select(i => seconds * (i + 0.5) / 8d);
        if (candidates.Count == 0) return even.ToArray();
        // Candidates outside (0, seconds) are dropped, and 0 and the end are added as outer
        // boundaries.
        var boundaries = new[] { 0.0 }.Concat(candidates.Where(x => double.IsFinite(x) && x > 0 && x < seconds)).Append(seconds).Distinct().OrderBy(x => x).ToArray();
        // A 10 s clip with candidates 2 and 5 gives boundaries 0, 2, 5, 10 and midpoints 1, 3.5,
        // 7.5.
        var midpoints = boundaries.Zip(boundaries.Skip(1), (start, end) => (start + end) / 2).ToArray();
        if (midpoints.Length > 30)
            // Keep at most 30 segment midpoints, spread evenly.
            midpoints = Enumerable.Range(0, 30).Select(i => midpoints[(int)Math.Floor(i * (midpoints.Length - 1) / 29d)]).ToArray();
        // The early frame is at 0.03 s, or at half the clip when it is shorter than 0.06 s. After
        // duplicates are removed the result holds at most 39 sorted times.
        return midpoints.Concat(even).Append(Math.Min(0.03, seconds / 2)).Distinct().OrderBy(x => x).ToArray();
    }
}

public sealed record ReferenceWornRun(string Position, IReadOnlyList<string> Names, int FromBeat, int ToBeat)
{
    /// <summary>
    /// Joins the names with ", ".
    /// </summary>
    public string Name => string.Join(", ", Names);
    // Beat n covers second (n − 1) through n, so a run of beats 3–5 is in the
    // picture from second 2 until second 5.
    public double FromSeconds(double stepSeconds) => (FromBeat - 1) * stepSeconds;
    /// <summary>
    /// With stepSeconds 0.5, beats 3–5 give 1.0 s to 2.5 s.
    /// </summary>
    public double ToSeconds(double stepSeconds) => ToBeat * stepSeconds;
}
