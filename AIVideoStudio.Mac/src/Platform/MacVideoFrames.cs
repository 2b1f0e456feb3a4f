using System.Globalization;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac.Platform;

/// <summary>
/// Frames, duration, size and scene cuts of a local video. Frames are written as frame-01.jpg,
/// frame-02.jpg… in the order asked; the rest is read with the shared ffmpeg frame source.
/// </summary>
public sealed class MacVideoFrames : IVideoFrameSource
{
    private readonly FfmpegVideoFrameSource ffmpeg = new(BundledFfmpeg.Locate() ?? "ffmpeg");

    public double GetDurationSeconds(string videoPath) => ffmpeg.GetDurationSeconds(videoPath);

    public (int Width, int Height) GetFrameSize(string videoPath) => ffmpeg.GetFrameSize(videoPath);

    public Task<IReadOnlyList<double>> GetSceneChangeTimesAsync(string videoPath, double seconds, CancellationToken token)
        => ffmpeg.GetSceneChangeTimesAsync(videoPath, seconds, token);

    public async Task<IReadOnlyList<string>> ExtractAsync(string videoPath, string outputDirectory, IReadOnlyList<double> seconds, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        var written = new List<string>();
        for (var i = 0; i < seconds.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(outputDirectory, $"frame-{i + 1:00}.jpg");
            // Seeking before the input lands on the nearest frame at or after the time.
            var run = await BundledFfmpeg.RunAsync(ffmpeg.ExecutablePath,
                ["-hide_banner", "-loglevel", "error", "-nostdin", "-ss", Math.Max(0, seconds[i]).ToString("0.###", CultureInfo.InvariantCulture),
                 "-i", videoPath, "-frames:v", "1", "-q:v", "3", "-y", target],
                cancellationToken).ConfigureAwait(false);
            if (!File.Exists(target))
                throw new VideoStudioException($"无法读取视频第 {i + 1} 帧（t={seconds[i]:F2}s）：退出码 {run.ExitCode}，{run.Output}",
                    nameof(ErrorCodes.FrameExtractionFailed));
            written.Add(target);
        }
        return written;
    }
}
