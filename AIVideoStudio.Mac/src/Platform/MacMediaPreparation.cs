/*
 * Runs the bundled ffmpeg and ffprobe as child processes to probe media and to produce normalized
 * voice samples, trimmed reference or tail videos, and end-frame JPEGs. Each preparation first
 * calls ProbeAsync to check the input tracks. WithOutputAsync then gives it a unique output path
 * and deletes that file if the step fails or is cancelled. ExecuteAsync runs each tool under a
 * per-process timeout. Video and image outputs are probed again afterward and rejected if their
 * duration, audio presence or display aspect ratio differ from what was expected.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using Foundation;

namespace AIVideoStudio.Mac.Platform;

/// <summary>在本机执行随应用附带的 FFmpeg/ffprobe 工具准备媒体。</summary>
public sealed class MacMediaPreparation
{
    /// <summary>
    /// Upper bound for each single tool run; ExecuteAsync kills the process once it elapses. It
    /// defaults to three minutes and must be above zero and at most one hour.
    /// </summary>
    private readonly TimeSpan processTimeout;
    public MacMediaPreparation(TimeSpan? processTimeout = null)
    {
        this.processTimeout = processTimeout ?? TimeSpan.FromMinutes(3);
        if (this.processTimeout <= TimeSpan.Zero || this.processTimeout > TimeSpan.FromHours(1)) throw new ArgumentOutOfRangeException(nameof(processTimeout));
    }

    /// <summary>
    /// Resolves a bundled tool inside the running .app's Contents/Resources/Media; only Arm64 and
    /// X64 processes are accepted. An ffmpeg named by AIVIDEO_FFMPEG is used with the tools beside
    /// it; otherwise a missing file or non-.app bundle fails rather than falling back to a tool on PATH.
    /// </summary>
    private static string Tool(string name)
    {
        var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
        if (architecture is not System.Runtime.InteropServices.Architecture.Arm64 and not System.Runtime.InteropServices.Architecture.X64)
            throw new PlatformNotSupportedException("媒体准备组件不支持当前处理器架构。");
        // An ffmpeg named by AIVIDEO_FFMPEG (or found by the shared bundle search) brings its tools beside it.
        if (BundledFfmpeg.Locate(null, "ffmpeg") is { } located && File.Exists(Path.Combine(Path.GetDirectoryName(located)!, name))) return Path.Combine(Path.GetDirectoryName(located)!, name);
        var bundle = NSBundle.MainBundle.BundlePath;
        var path = Path.Combine(bundle, "Contents", "Resources", "Media", name);
        if (!bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new InvalidOperationException("缺少随软件附带的媒体组件，请修复客户端安装。");
        return path;
    }

    private static string Source(string source)
    {
        // Rejects blank or nonexistent paths and returns the absolute path, so the child process
        // gets a path that does not depend on its working directory.
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) throw new FileNotFoundException("请选择有效的本地媒体文件。", source);
        return Path.GetFullPath(source);
    }

    /// <summary>
    /// Formats seconds with the invariant culture and up to nine decimals without trailing zeros,
    /// so 2.5 is passed as "2.5" rather than a locale form such as "2,5".
    /// </summary>
    private static string Number(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts the value whether ffprobe wrote it as a JSON string or a number; a missing,
    /// unparsable, NaN or infinite value yields fallback.
    /// </summary>
    private static double Numeric(JsonElement element, string property, double fallback = 0)
    {
        if (!element.TryGetProperty(property, out var value)) return fallback;
        return double.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : fallback;
    }
    /// <summary>
    /// A missing property or JSON null both yield an empty string.
    /// </summary>
    private static string Text(JsonElement element, string property) => element.TryGetProperty(property, out var value) ? value.GetString() ?? "" : "";

    public async Task<MacMediaProbe> ProbeAsync(string source, CancellationToken ct = default)
    {
        source = Source(source);
        // ffprobe prints format and stream metadata as JSON on stdout, and ExecuteAsync returns
        // that text.
        var output = await ExecuteAsync("ffprobe", ["-v", "error", "-show_format", "-show_streams", "-of", "json", source], ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        // Container duration is 0 when it is absent, and it is also the fallback for streams that
        // report no duration of their own.
        double containerDuration = root.TryGetProperty("format", out var format) ? Numeric(format, "duration") : 0;
        var tracks = new List<MacMediaTrack>();
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                double sampleAspect = 1;
                double rotation = 0;
                // A sample aspect ratio such as "4:3" becomes 1.333; missing, malformed or zero
                // parts such as "0:1" leave square pixels (1).
                var parts = Text(stream, "sample_aspect_ratio").Split(':');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var sarWidth) &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var sarHeight) &&
                    sarWidth > 0 && sarHeight > 0)
                {
                    sampleAspect = sarWidth / sarHeight;
                }
                // Rotation from side data is tried first, and if several entries carry one, the
                // last wins; the rotate tag is read only when that left 0.
                if (stream.TryGetProperty("side_data_list", out var sideData))
                    foreach (var side in sideData.EnumerateArray())
                        if (side.TryGetProperty("rotation", out _)) rotation = Numeric(side, "rotation");
                if (rotation == 0 && stream.TryGetProperty("tags", out var tags)) rotation = Numeric(tags, "rotate");
                // Streams flagged as attached pictures, such as cover art, carry that flag in the
                // track.
                bool attached = stream.TryGetProperty("disposition", out var disposition) && Numeric(disposition, "attached_pic") != 0;
                tracks.Add(new MacMediaTrack(Text(stream, "codec_type"), Text(stream, "codec_name"), (int)Numeric(stream, "width"), (int)Numeric(stream, "height"),
                    Numeric(stream, "duration", containerDuration), sampleAspect, rotation, (int)Numeric(stream, "index"), attached));
            }
        }
        // A file that ffprobe reads but that lists no streams is rejected here.
        if (tracks.Count == 0) throw new InvalidDataException("文件没有可解码的媒体轨道。");
        return new MacMediaProbe(containerDuration, tracks);
    }

    /// <summary>规范化为 24 kHz 单声道 PCM WAV 声音样本。</summary>
    public async Task<LocalVoiceSample> PrepareVoiceAsync(string source, string directory, double startSeconds = 0, double seconds = 20, CancellationToken ct = default)
    {
        // NaN and infinity are rejected explicitly because every comparison with NaN is false, so
        // NaN would slip past the range checks.
        if (!double.IsFinite(startSeconds) || startSeconds < 0 || !double.IsFinite(seconds) || seconds < 5 || seconds > 60)
            throw new ArgumentException("截取起点不能小于0秒，时长须为5–60秒。");
        source = Source(source);
        // The extension is matched case-insensitively against LocalVoiceSample.Extensions before
        // any tool runs.
        if (!LocalVoiceSample.Extensions.Contains(Path.GetExtension(source), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("支持 WAV、MP3、M4A、MP4、MOV、MKV、WebM。");
        ct.ThrowIfCancellationRequested();
        if (!(await ProbeAsync(source, ct).ConfigureAwait(false)).HasAudio) throw new InvalidOperationException("文件不包含音轨。");
        return await WithOutputAsync(directory, "voice", ".wav", async output =>
        {
            // Putting -ss before -i makes ffmpeg seek in the input. -n makes ffmpeg fail rather
            // than overwrite an existing file. The first audio stream is mixed down to mono 24 kHz
            // 16-bit PCM.
            await ExecuteAsync("ffmpeg", ["-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-ss", Number(startSeconds), "-i", source,
                "-t", Number(seconds), "-map", "0:a:0", "-vn", "-ac", "1", "-ar", "24000", "-c:a", "pcm_s16le", output], ct).ConfigureAwait(false);
            return LocalVoiceSample.Validate(output);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reference clips keep the first 15 seconds with audio, tails keep the last 5 seconds without
    /// audio, and WebM conversion keeps the first maxSeconds with audio; all three run through
    /// VideoAsync.
    /// </summary>
    public Task<string> PrepareReferenceAsync(string source, string directory, CancellationToken ct = default) => VideoAsync(source, directory, false, ct);
    public Task<string> ExtractTailAsync(string source, string directory, CancellationToken ct = default) => VideoAsync(source, directory, true, ct);
    internal Task<string> ConvertWebmAsync(string source, string directory, double maxSeconds, CancellationToken ct) => VideoAsync(source, directory, false, ct, maxSeconds);

    private async Task<string> VideoAsync(string source, string directory, bool tail, CancellationToken ct, double? maxSeconds = null)
    {
        source = Source(source);
        var probe = await ProbeAsync(source, ct).ConfigureAwait(false);
        var video = probe.Video ?? throw new InvalidOperationException("文件不包含视频轨道。");
        // The stream's own duration is preferred, and the container duration covers streams that
        // report none.
        double duration = video.DurationSeconds > 0 ? video.DurationSeconds : probe.DurationSeconds;
        if (!double.IsFinite(duration) || duration <= 0 || video.Width <= 0 || video.Height <= 0) throw new InvalidDataException("无法读取视频时长或画面尺寸。");
        double requested = maxSeconds ?? (tail ? 5 : 15);
        // A requested length of zero or less keeps the whole source; otherwise the length is
        // capped at the duration. Example: a tail of a 3.2 s clip gets length 3.2 and starts at 0.
        double length = requested > 0 ? Math.Min(requested, duration) : duration;
        // Example: maxSeconds 10.01 on a 20 s source gives floor(300.3)/30 = 10.0 s.
        if (maxSeconds != null && maxSeconds.Value > 0 && duration > requested && requested >= 1.0 / 30)
            // 超出上限时按 30 fps 帧边界截断。
            length = Math.Floor(requested * 30) / 30;
        // A wider tolerance of one frame plus 10 ms is allowed when a conversion keeps the
        // whole source, since frame rounding may lengthen it; otherwise 10 ms.
        double durationTolerance = length >= duration ? 1.0 / 30 + 0.01 : 0.01;
        return await WithOutputAsync(directory, tail ? "tail" : "reference", ".mp4", async output =>
        {
            // A tail starts at duration minus length, so a 12 s source gives start 7 and length 5.
            // Only the chosen video stream is mapped, by its absolute index.
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-ss", Number(tail ? Math.Max(0, duration - length) : 0),
                "-i", source, "-t", Number(length), "-map", "0:" + video.Index.ToString(CultureInfo.InvariantCulture) };
            // Tails drop audio. Other outputs map the first audio stream if present (the trailing
            // ? makes it optional) and encode it as AAC at 48 kHz. That audio is trimmed one AAC
            // frame, 1024 samples at 48 kHz, short of length, so length 15 gives 14.978667.
            if (tail) args.Add("-an");
            else args.AddRange(["-map", "0:a:0?", "-c:a", "aac", "-ar", "48000", "-b:a", "128k", "-af", "atrim=duration=" + Number(Math.Max(0.001, length - 1024.0 / 48000))]);
            // Baseline profile、无 B 帧、GOP=30。
            args.AddRange(["-r", "30", "-c:v", FfmpegPlatformEncoder.Video, .. FfmpegPlatformEncoder.IsMacOS ? ["-allow_sw", "1"] : Array.Empty<string>(), "-profile:v", "baseline", "-bf", "0", "-g", "30", "-keyint_min", "30",
                           "-pix_fmt", "yuv420p", "-b:v", "4000k", "-movflags", "+faststart", output]);
            await ExecuteAsync("ffmpeg", args, ct).ConfigureAwait(false);
            // The output must have video and a positive duration no longer than length plus
            // tolerance. It must have audio exactly when expected: never for tails, otherwise
            // matching the source. Its display aspect ratio must be within 0.02 of the source's.
            // Any failure throws, and WithOutputAsync then deletes the file.
            var outputProbe = await ProbeAsync(output, ct).ConfigureAwait(false);
            if (outputProbe.Video == null || outputProbe.DurationSeconds <= 0 || outputProbe.DurationSeconds > length + durationTolerance ||
                (tail ? outputProbe.HasAudio : outputProbe.HasAudio != probe.HasAudio) ||
                Math.Abs(outputProbe.Video.DisplayAspectRatio - video.DisplayAspectRatio) > 0.02)
                throw new InvalidDataException("视频准备结果的时长、音轨或显示比例无效。");
            return output;
        }, ct).ConfigureAwait(false);
    }

    public async Task<string> ExtractEndFrameAsync(string source, string directory, CancellationToken ct = default)
    {
        source = Source(source);
        var probe = await ProbeAsync(source, ct).ConfigureAwait(false);
        if (probe.Video == null) throw new InvalidOperationException("文件不包含视频轨道。");
        // -sseof -3 starts reading 3 seconds before the end, and -update 1 keeps rewriting the
        // single JPEG, so the file ends up holding the last decoded frame.
        return await WithOutputAsync(directory, "end-frame", ".jpg", async output =>
        {
            // 按 SAR 缩放为方形像素并取偶数宽度后编码为 JPEG。
            await ExecuteAsync("ffmpeg", ["-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-sseof", "-3", "-i", source,
                "-map", "0:" + probe.Video.Index.ToString(CultureInfo.InvariantCulture), "-an", "-vf", "scale=trunc(iw*sar/2)*2:ih", "-fps_mode", "passthrough", "-c:v", "mjpeg", "-q:v", "2", "-update", "1", output], ct).ConfigureAwait(false);
            // The JPEG must decode as mjpeg with a positive size and a display ratio within 0.02
            // of the source video's.
            var outputProbe = await ProbeAsync(output, ct).ConfigureAwait(false);
            if (outputProbe.Video == null || outputProbe.Video.Codec != "mjpeg" || outputProbe.Video.Width <= 0 || outputProbe.Video.Height <= 0 ||
                Math.Abs(outputProbe.Video.DisplayAspectRatio - probe.Video.DisplayAspectRatio) > 0.02)
                throw new InvalidDataException("末帧 JPEG 解码或显示比例校验失败。");
            return output;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>FFmpeg 先写入唯一临时文件，成功并校验后才返回路径；失败或取消时清理残片。</summary>
    private static async Task<T> WithOutputAsync<T>(string directory, string prefix, string extension, Func<string, Task<T>> prepare, CancellationToken ct)
    {
        // Cancellation is checked before the directory is created, so a call cancelled up front
        // leaves nothing on disk.
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(directory);
        // The GUID in N format is 32 hex digits, giving names such as reference-<32 hex>.mp4 that
        // cannot collide between calls.
        string output = Path.Combine(Path.GetFullPath(directory), prefix + "-" + Guid.NewGuid().ToString("N") + extension);
        try
        {
            var result = await prepare(output).ConfigureAwait(false);
            // Cancellation that arrives after prepare finished still fails the call, and the catch
            // below then deletes the finished file.
            ct.ThrowIfCancellationRequested();
            return result;
        }
        catch
        {
            // Only the path this call generated is deleted, and the original exception is rethrown
            // unchanged.
            if (File.Exists(output)) File.Delete(output);
            throw;
        }
    }

    private async Task<string> ExecuteAsync(string name, IEnumerable<string> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The deadline is linked with the caller's token so the wait ends on either. Afterwards,
        // ct tells a caller cancellation apart from a timeout.
        using var deadline = new CancellationTokenSource(processTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        // Tool resolves the bundled executable. Arguments go through ArgumentList, so each one
        // reaches the tool as a single argument with no shell quoting.
        using var process = new Process { StartInfo = new ProcessStartInfo(Tool(name)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
        foreach (var arg in args) process.StartInfo.ArgumentList.Add(arg);
        process.Start();
        // Both pipes are drained at the same time from the start, so the child cannot block on a
        // full pipe. Up to 256K characters of stdout and 16K of stderr are kept.
        var stdout = DrainAsync(process.StandardOutput, 256 * 1024);
        var stderr = DrainAsync(process.StandardError, 16 * 1024);
        try { await process.WaitForExitAsync(linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try
            {
                // Kill(true) ends the whole process tree; if that throws Win32Exception or
                // NotSupportedException, a single-process Kill is tried. An
                // InvalidOperationException because the process already exited is ignored.
                if (!process.HasExited) { try { process.Kill(true); } catch (Exception exception) when (exception is Win32Exception or NotSupportedException) { if (!process.HasExited) process.Kill(); } }
            }
            catch (InvalidOperationException) { }
            finally
            {
                // Waiting for exit and for both drains ensures the process and reader tasks are
                // finished before they are disposed.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            }
            // A caller cancellation surfaces as OperationCanceledException; otherwise the deadline
            // fired and a TimeoutException is thrown.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException("本地媒体准备超时，处理进程已退出。");
        }
        var output = await stdout.ConfigureAwait(false); var error = await stderr.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // A non-zero exit code fails with the kept stderr text in the message.
        if (process.ExitCode != 0) throw new InvalidOperationException("本地媒体解码失败：" + error);
        return output;
    }

    /// <summary>
    /// Reads to the end of the stream even after the limit is reached and discards the excess, so
    /// the writer is never left blocked. Example: with limit 16384 and 20000 characters written,
    /// the first 16384 are kept.
    /// </summary>
    private static async Task<string> DrainAsync(StreamReader reader, int limit)
    {
        var retained = new System.Text.StringBuilder();
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            if (retained.Length < limit) retained.Append(buffer, 0, Math.Min(read, limit - retained.Length));
        return retained.ToString();
    }
}
