using System.Globalization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The shipping frame extractor over the pipeline's bundled ffmpeg. One ffmpeg child per requested
/// second; do not batch seeks into one process.
/// </summary>
public sealed class FfmpegVideoFrameSource : IVideoFrameSource
{
    private readonly string _executablePath;

    public FfmpegVideoFrameSource(string executablePath) => _executablePath = executablePath;

    public string ExecutablePath => _executablePath;

    /// <summary>The real scene-change evidence for a reference video, independent of prompt wording,
    /// from the build's own <c>select=gt(scene,0.3)</c> filter. A 45-second timeout bounds the decode.</summary>
    public async Task<IReadOnlyList<double>> GetSceneChangeTimesAsync(
        string videoPath, double seconds, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on either the caller's token or the 45-second limit.
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        var run = await BundledFfmpeg.RunAsync(_executablePath,
            new[]
            {
                "-hide_banner", "-nostdin", "-i", videoPath,
                "-vf", "select=gt(scene\\,0.3),showinfo", "-an", "-f", "null", "-",
            },
            timeout.Token).ConfigureAwait(false);
        if (!run.Started || run.ExitCode != 0)
            throw new VideoStudioException("参考视频切镜证据提取失败：" + run.Output,
                nameof(ErrorCodes.ReferenceSceneEvidenceFailed));
        // Cut times come from the showinfo lines ffmpeg writes to stderr, which RunAsync folds
        // into Output.
        return ReferenceShotEvidence.ParseCuts(run.Output, seconds);
    }

    public double GetDurationSeconds(string videoPath)
    {
        // A failed probe is treated as an unknown duration (0), not an error that would abort planning
        // a request that carries seconds.
        try { return MediaProbe.Probe(videoPath).DurationSeconds; }
        catch (Exception) { return 0; }
    }

    public (int Width, int Height) GetFrameSize(string videoPath)
    {
        try
        {
            MediaInfo info = MediaProbe.Probe(videoPath);
            if (info.Width > 0 && info.Height > 0) return (info.Width, info.Height);
        }
        catch (Exception) { }
        // Unreadable dimensions: a safe square rather than a guessed production resolution.
        return (1280, 1280);
    }

    public async Task<IReadOnlyList<string>> ExtractAsync(
        string videoPath,
        string outputDirectory,
        IReadOnlyList<double> seconds,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        var written = new List<string>();
        for (var i = 0; i < seconds.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Negative seconds are skipped but still consume an index, so file numbers follow the
            // request positions, not the count written.
            if (seconds[i] < 0) continue;
            string target = Path.Combine(outputDirectory, $"frame-{i + 1:00}-t{seconds[i]:0.0}s.jpg");
            // One ffmpeg child per requested second, writing a single frame.
            BundledFfmpeg.FfmpegRun run = await BundledFfmpeg.RunAsync(_executablePath,
                new[]
                {
                    "-hide_banner", "-loglevel", "error", "-nostdin",
                    "-i", videoPath,
                    "-ss", seconds[i].ToString("0.###", CultureInfo.InvariantCulture),
                    "-frames:v", "1", "-q:v", "3",
                    "-y", target,
                },
                cancellationToken).ConfigureAwait(false);
            // Success is judged by the file existing, not the exit code, since only the written
            // frame matters here.
            if (!File.Exists(target))
                throw new VideoStudioException(
                    $"随包解码器没能抽出第 {i + 1} 帧（t={seconds[i]:F2}s）：" +
                    $"退出码 {run.ExitCode}，{run.Output}",
                    nameof(ErrorCodes.FrameExtractionFailed));
            written.Add(target);
        }
        return written;
    }

    public async Task<IReadOnlyList<string>> ExtractUniformAsync(
        string videoPath,
        string outputDirectory,
        double stepSeconds,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        // One process; the fps filter keeps one frame per step.
        var fps = (1 / stepSeconds).ToString("0.####", CultureInfo.InvariantCulture);
        BundledFfmpeg.FfmpegRun run = await BundledFfmpeg.RunAsync(_executablePath,
            new[]
            {
                "-hide_banner", "-loglevel", "error", "-nostdin",
                "-i", videoPath,
                "-vf", "fps=" + fps,
                "-q:v", "3",
                "-y", Path.Combine(outputDirectory, "dense-%03d.jpg"),
            },
            cancellationToken).ConfigureAwait(false);
        // Ordinal sort of the zero-padded names keeps frames in time order up to 999 files; any
        // dense files already in the folder are included too.
        IReadOnlyList<string> written = Directory.Exists(outputDirectory)
            ? Directory.GetFiles(outputDirectory, "dense-*.jpg").OrderBy(path => path, StringComparer.Ordinal).ToList()
            : [];
        if (written.Count == 0)
            throw new VideoStudioException(
                $"随包解码器没能按 {stepSeconds:0.##} 秒间隔均匀抽帧：退出码 {run.ExitCode}，{run.Output}",
                nameof(ErrorCodes.FrameExtractionFailed));
        return written;
    }
}
