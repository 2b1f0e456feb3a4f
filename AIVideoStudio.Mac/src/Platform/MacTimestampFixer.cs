/*
 * Re-times a video by remuxing it with the bundled ffmpeg, copying every stream without
 * re-encoding. A missing executable makes IsAvailable false and makes RemuxAsync return false
 * rather than throw.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac.Platform;

/// <summary>Lossless container remux that rewrites the timeline without re-encoding.</summary>
public sealed class MacTimestampFixer : IVideoTimestampFixer
{
    public bool IsAvailable => BundledFfmpeg.Locate() is not null;

    public async Task<bool> RemuxAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        if (BundledFfmpeg.Locate() is not { } ffmpeg) return false;
        // genpts fills in missing timestamps, make_zero shifts the timeline to start at zero, and
        // faststart puts the index at the front of the MP4.
        var run = await BundledFfmpeg.RunAsync(ffmpeg,
            ["-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-fflags", "+genpts", "-i", sourcePath,
             "-map", "0", "-c", "copy", "-avoid_negative_ts", "make_zero", "-movflags", "+faststart", "-f", "mp4", destinationPath],
            cancellationToken).ConfigureAwait(false);
        // A result is a success only when the process started, exited with code 0 and left the
        // destination file.
        return run.Started && run.ExitCode == 0 && File.Exists(destinationPath);
    }
}
