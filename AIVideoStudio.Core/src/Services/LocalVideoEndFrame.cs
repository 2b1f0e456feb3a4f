/*
 * Makes local working copies of a video: a copy no longer than 15 seconds, a clip of the last five
 * seconds with no audio, and a JPEG of the last frame. Each method writes to a new GUID-named file
 * in the given directory and runs the work under a token linked to the caller's that also cancels
 * after a fixed timeout. It checks the output and deletes the partial file before rethrowing on
 * any failure. The three methods are independent and can be called in any order.
 */
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services.Mp4;

namespace AIVideoStudio.Core.Services;

public static class LocalVideoEndFrame
{
    /// <summary>
    /// The direct trim is kept when its probed length is in (0, 15.000001]; the tiny tolerance
    /// absorbs floating-point rounding of an exact 15-second result. Otherwise the source is
    /// re-encoded with ffmpeg into the same target path.
    /// </summary>
    public static async Task<string> PrepareReferenceAsync(string videoPath, string directory, CancellationToken ct = default)
    {
        if (!File.Exists(videoPath)) throw new InvalidOperationException("当前视频不存在，请重新选择。");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            // One token covers both the trim and the fallback encode, so their combined time
            // shares the 90-second limit.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(90));
            await Task.Run(() => Mp4AudioMuxer.TrimTo(videoPath, target, 15), timeout.Token);
            var length = MediaProbe.Probe(target).DurationSeconds;
            if (length > 0 && length <= 15.000001) return target;
            var ffmpeg = BundledFfmpeg.Locate() ?? throw new InvalidOperationException("客户端缺少随包解码器。");
            // "-t 14.98" keeps the result under the 15-second ceiling, and the trailing "?" on the
            // audio map lets videos without an audio track still encode.
            var encoded = await BundledFfmpeg.RunAsync(ffmpeg, ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", videoPath, "-t", "14.98", "-map", "0:v:0", "-map", "0:a:0?", "-c:v", FfmpegPlatformEncoder.Video, "-b:v", "4000000", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "128000", "-movflags", "+faststart", target], timeout.Token);
            var failed = encoded.ExitCode != 0 || !File.Exists(target);
            // The re-encoded file is probed again, so a missing, empty or over-long result still
            // counts as a failure.
            if (!failed) { length = MediaProbe.Probe(target).DurationSeconds; failed = length <= 0 || length > 15.000001; }
            if (failed) throw new InvalidOperationException("前 15 秒视频副本准备失败，原视频已保留。");
            return target;
        }
        catch
        {
            // Runs on every exception, including cancellation and timeout, so the caller is never
            // left with a half-written copy; the source video is not touched.
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }

    public static async Task<string> ExtractTailAsync(string videoPath, string directory, CancellationToken ct = default)
    {
        if (!File.Exists(videoPath)) throw new InvalidOperationException("本地视频不存在，请重新选择。");
        var ffmpeg = BundledFfmpeg.Locate() ?? throw new InvalidOperationException("客户端缺少随包解码器。");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            // Short uploads can have inaccurate demux timestamps under -sseof; EOF-only input remains bounded by the app's fixed 5 s cap.
            var short5 = MediaProbe.Probe(videoPath).DurationSeconds is > 0 and <= 5;
            var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y" };
            // Any other video, including one whose probe gives 0, is read from five seconds before
            // its end. For example, a 12 s video starts at 7 s, while a 4 s video is read whole.
            if (!short5) arguments.AddRange(["-sseof", "-5"]);
            // Short input is stream-copied unchanged; seeked input is re-encoded at 4 Mbps
            // yuv420p. "-an" drops audio in both cases.
            arguments.AddRange(["-i", videoPath, "-map", "0:v:0", "-an", .. short5 ? (IEnumerable<string>)["-c:v", "copy"] : ["-c:v", FfmpegPlatformEncoder.Video, "-b:v", "4000000", "-pix_fmt", "yuv420p"], "-movflags", "+faststart", target]);
            var result = await BundledFfmpeg.RunAsync(ffmpeg, arguments, timeout.Token);
            // The 100-byte floor rejects empty or stub files that ffmpeg can leave behind after a
            // zero exit code.
            if (result.ExitCode != 0 || !File.Exists(target) || new FileInfo(target).Length < 100) throw new InvalidOperationException("本地末段视频准备失败，请确认视频可以播放。");
            return target;
        }
        catch
        {
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }

    /// <summary>
    /// Extracts a local JPEG from the end of a video.
    /// </summary>
    public static async Task<string> ExtractAsync(string videoPath, string directory, CancellationToken ct = default)
    {
        if (!File.Exists(videoPath)) throw new InvalidOperationException("本地视频不存在，请重新选择。");
        var ffmpeg = BundledFfmpeg.Locate() ?? throw new InvalidOperationException("客户端缺少随包解码器，无法在本地提取尾帧。");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".jpg");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            // "-update 1" makes image2 overwrite the single target with each decoded frame from
            // the final three seconds, so the last frame is what remains.
            var result = await BundledFfmpeg.RunAsync(ffmpeg, [
                "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
                "-sseof", "-3", "-i", videoPath, "-map", "0:v:0", "-an",
                "-f", "image2", "-update", "1", target], timeout.Token);
            // The ffmpeg output is appended to the message to show why decoding failed.
            if (result.ExitCode != 0 || !File.Exists(target) || new FileInfo(target).Length < 100)
                throw new InvalidOperationException("本地尾帧提取失败，请确认视频可以播放。（" + result.Output + "）");
            return target;
        }
        catch
        {
            if (File.Exists(target))
                File.Delete(target);
            throw;
        }
    }
}
