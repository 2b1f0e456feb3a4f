/*
 * Detects reference videos with invalid frame timing and rewrites them in place.
 * RepairInPlaceAsync does this losslessly, through PlatformFixer when it is available or an ffmpeg
 * stream copy otherwise. ReencodeInPlaceAsync instead re-encodes to constant 30 fps with no
 * B-frames. Both write a temp file beside the source and replace the original only when the temp's
 * duration can be read and is within 0.5 s of the original. The lossless path signals failure by
 * returning false; the re-encode path throws VideoStudioException.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;
public static class VideoTimestampRepair
{
    /// <summary>
    /// A blank value means the bundled ffmpeg is located, falling back to plain "ffmpeg" on the
    /// search path.
    /// </summary>
    public static string? FfmpegPathOverride { get; set; } = string.Empty;
    /// <summary>When set and available, the lossless repair runs through a native container remux.
    /// Otherwise the ffmpeg stream-copy path is used.</summary>
    public static IVideoTimestampFixer? PlatformFixer { get; set; }
    /// <summary>
    /// A detection error counts as no repair needed, so both repair methods return false and leave
    /// the file alone.
    /// </summary>
    public static bool NeedsRepair(string path)
    { try { return VideoFrameTimestamps.HasInvalidTiming(path); } catch (Exception) { return false; } }
    public static async Task<bool> RepairInPlaceAsync(string videoPath, Action<string>? log, CancellationToken cancellationToken)
    {
        if (!File.Exists(videoPath) || !NeedsRepair(videoPath)) return false;
        // Zero when probing fails, which turns off the duration comparison below.
        var originalDuration = TryProbeDuration(videoPath);
        var temp = videoPath + ".tsfix.mp4";
        log?.Invoke("参考视频检测到重复时间点或无效帧时长，正在尝试无损修正时间轴…");
        // Read once so the availability check and the remux use the same fixer instance.
        var platformFixer = PlatformFixer;
        if (platformFixer is not null && platformFixer.IsAvailable)
        {
            if (!await platformFixer.RemuxAsync(videoPath, temp, cancellationToken).ConfigureAwait(false) || !File.Exists(temp))
            {
                log?.Invoke("时间轴修正失败（系统重封装没产出文件），保留原文件。"); TryDelete(temp); return false;
            }
        }
        else
        {
        var ffmpeg = string.IsNullOrWhiteSpace(FfmpegPathOverride) ? BundledFfmpeg.Locate() ?? "ffmpeg" : FfmpegPathOverride;
        // +genpts regenerates presentation timestamps and make_zero shifts negative timestamps to
        // start at zero. Streams are copied rather than re-encoded, and faststart moves the index
        // to the front.
        var args = new List<string>
        {
            "-y", "-hide_banner", "-loglevel", "error",
            "-fflags", "+genpts",
            "-i", videoPath,
            "-c", "copy", // stream copy: no re-encode
            "-avoid_negative_ts", "make_zero",
            "-movflags", "+faststart",
            "-f", "mp4", temp
        };
        var result = await BundledFfmpeg.RunAsync(ffmpeg, args, cancellationToken).ConfigureAwait(false);
        if (!result.Started || result.ExitCode != 0 || !File.Exists(temp))
        {
            log?.Invoke($"时间轴修正失败（退出码 {result.ExitCode}），保留原文件：{Trim(result.Output)}");
            TryDelete(temp); return false;
        }
        }
        var fixedDuration = TryProbeDuration(temp);
        if (fixedDuration <= 0) { log?.Invoke("时间轴修正的产物读不回来，保留原文件。"); TryDelete(temp); return false; }
        // e.g. 12.0 s before and 12.4 s after passes, but 12.0 s and 12.6 s fails and the temp
        // file is deleted.
        if (originalDuration > 0 && Math.Abs(fixedDuration - originalDuration) > 0.5)
        {
            log?.Invoke($"时间轴修正后时长对不上（{originalDuration:F2}s → {fixedDuration:F2}s），保留原文件。"); TryDelete(temp); return false;
        }
        // The original is overwritten only after every check has passed.
        File.Move(temp, videoPath, overwrite: true);
        log?.Invoke($"参考视频时间轴已无损修正：{originalDuration:F2}s → {fixedDuration:F2}s（未重新编码；原文件已就地覆盖）。");
        return true;
    }
    public static async Task<bool> ReencodeInPlaceAsync(string videoPath, Action<string>? log, CancellationToken cancellationToken)
    {
        if (!File.Exists(videoPath) || !NeedsRepair(videoPath)) return false;
        var originalDuration = TryProbeDuration(videoPath);
        // Removes a leftover temp from an earlier run first.
        var temp = videoPath + ".tsfix-reencode.mp4"; TryDelete(temp);
        log?.Invoke("参考视频时间轴存在异常，正在生成 CFR/无 B 帧修复副本…");
        var ffmpeg = string.IsNullOrWhiteSpace(FfmpegPathOverride) ? BundledFfmpeg.Locate() ?? "ffmpeg" : FfmpegPathOverride;
        // Forces 30 fps constant frame rate, no B-frames, a keyframe every 30 frames, 4 Mbit/s
        // video with the platform encoder and yuv420p pixels; audio is copied.
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-i", videoPath,
            "-vf", "fps=30", "-fps_mode", "cfr", "-c:v", FfmpegPlatformEncoder.Video, "-b:v", "4M", "-bf", "0", "-g", "30", "-keyint_min", "30",
            "-pix_fmt", "yuv420p", "-c:a", "copy", "-movflags", "+faststart", "-f", "mp4", temp };
        var result = await BundledFfmpeg.RunAsync(ffmpeg, args, cancellationToken).ConfigureAwait(false);
        if (!result.Started || result.ExitCode != 0 || !File.Exists(temp)) { TryDelete(temp); throw new VideoStudioException($"参考视频时间轴修复失败（退出码 {result.ExitCode}）：{Trim(result.Output)}", "VideoTimestampRepairFailed"); }
        var fixedDuration = TryProbeDuration(temp);
        if (fixedDuration <= 0) { TryDelete(temp); throw new VideoStudioException("参考视频时间轴修复失败：修复产物无法读取。", "VideoTimestampRepairFailed"); }
        if (originalDuration > 0 && Math.Abs(fixedDuration - originalDuration) > 0.5) { TryDelete(temp); throw new VideoStudioException($"参考视频时间轴修复失败：修复后时长对不上（{originalDuration:F2}s → {fixedDuration:F2}s）。", "VideoTimestampRepairFailed"); }
        File.Move(temp, videoPath, overwrite: true);
        log?.Invoke($"参考视频时间轴已修复：{originalDuration:F2}s → {fixedDuration:F2}s（CFR 30fps、无 B 帧；原始文件未修改）。");
        return true;
    }
    private static double TryProbeDuration(string path) { try { return MediaProbe.Probe(path).DurationSeconds; } catch (Exception) { return 0; } }
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }
    /// <summary>
    /// Flattens line breaks and caps tool output at 300 characters plus an ellipsis for log and
    /// error text.
    /// </summary>
    private static string Trim(string text) { var t = text.Replace('\r', ' ').Replace('\n', ' ').Trim(); return t.Length > 300 ? t[..300] + "…" : t; }
}
