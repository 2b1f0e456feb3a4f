/*
 * Transcodes a video to H.264 with ffmpeg, using the override path when that file exists and the
 * bundled copy otherwise, and reports success only when ffmpeg starts, exits with 0 and leaves the
 * output file.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// Shell over the bundled ffmpeg: run it, read its output, decide by exit code.
/// </summary>
public sealed class FfmpegVideoTranscoder : IVideoTranscoder
{
    /// <summary>
    /// Resolves the executable on each read, so it follows later changes to the override.
    /// </summary>
    public bool IsAvailable => Executable() is not null;

    private static string? Executable()
    {
        var overridden = VideoTimestampRepair.FfmpegPathOverride;
        if (!string.IsNullOrWhiteSpace(overridden) && File.Exists(overridden)) return overridden;
        return BundledFfmpeg.Locate(baseDirectory: null, "ffmpeg.exe");
    }

    public async Task<TranscodeOutcome> TranscodeAsync(string sourcePath, string destinationPath,
        int videoKbps, int maxFrameRate, CancellationToken cancellationToken)
    {
        var executable = Executable();
        if (executable is null) return new TranscodeOutcome(false, "随包解码器不在（正常安装不会出现）。");
        var arguments = new List<string>
        {
            "-y", "-hide_banner", "-loglevel", "error",
            "-i", sourcePath,
            "-vf", $"fps={maxFrameRate},scale=trunc(iw/2)*2:trunc(ih/2)*2",
            "-an",                                   // no audio track
            "-c:v", FfmpegPlatformEncoder.Video, "-b:v", $"{videoKbps}k", "-pix_fmt", "yuv420p", // the platform's H.264 encoder
            "-movflags", "+faststart",
            destinationPath,
        };
        var run = await BundledFfmpeg.RunAsync(executable, arguments, cancellationToken).ConfigureAwait(false);
        if (!run.Started || run.ExitCode != 0)
            return new TranscodeOutcome(false, $"ffmpeg 退出码 {run.ExitCode}：{Trim(run.Output)}");
        if (!File.Exists(destinationPath))
            return new TranscodeOutcome(false, "ffmpeg 报了成功但没有产出文件。");
        // E.g. 2500 kbps is reported as "2.5 Mbps".
        return new TranscodeOutcome(true, $"{videoKbps / 1000.0:F1} Mbps / ≤{maxFrameRate}fps / 原分辨率");
    }

    private static string Trim(string text)
    {
        var oneLine = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Output is flattened to one line and cut at 300 characters plus an ellipsis.
        return oneLine.Length <= 300 ? oneLine : oneLine[..300] + "…";
    }
}
