/*
 * Turns a local audio or video file into a mono, 24 kHz, 16-bit PCM WAV clip and checks it by
 * walking its RIFF chunks. PrepareAsync validates the extension and range, cuts the clip with the
 * bundled ffmpeg, then hands the file to Validate, and deletes the output if any step throws.
 * Validate can also be called alone on an existing WAV. It accepts only the exact format that
 * PrepareAsync writes and derives the duration from the data chunk size.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>Stages and validates a source-bound local WAV voice sample.</summary>
public sealed record LocalVoiceSample(string Path, double DurationSeconds)
{
    /// <summary>
    /// Video containers are listed because only their first audio track is extracted; matching
    /// ignores case.
    /// </summary>
    public static readonly string[] Extensions = [".wav", ".mp3", ".m4a", ".mp4", ".mov", ".mkv", ".webm"];

    public static async Task<LocalVoiceSample> PrepareAsync(string source, string directory, double startSeconds = 0, double seconds = 20, CancellationToken ct = default)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("请选择本地音频或视频。", source);
        if (!Extensions.Contains(System.IO.Path.GetExtension(source), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("支持 WAV、MP3、M4A、MP4、MOV、MKV、WebM。");
        // NaN and infinite values are rejected along with out-of-range ones; the clip length must
        // be 5–60 s.
        if (!double.IsFinite(startSeconds) || startSeconds < 0 || !double.IsFinite(seconds) || seconds is < 5 or > 60)
            throw new ArgumentException("截取起点不能小于0秒，时长须为5–60秒。");
        var ffmpeg = BundledFfmpeg.Locate()
            ?? throw new InvalidOperationException("缺少随软件附带的音频提取组件，请修复客户端安装。");
        Directory.CreateDirectory(directory);
        var output = System.IO.Path.Combine(directory, "voice-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            // "-ss" before "-i" seeks the input, and "-map 0:a:0" makes ffmpeg fail when the
            // source has no audio track.
            var result = await BundledFfmpeg.RunAsync(ffmpeg, [
                "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
                "-ss", startSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-i", source, "-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-map", "0:a:0", "-vn", "-ac", "1", "-ar", "24000",
                "-c:a", "pcm_s16le", output], ct).ConfigureAwait(false);
            // Started is false when ffmpeg could not be launched at all.
            if (!result.Started || result.ExitCode != 0)
                throw new InvalidOperationException("提取音轨失败：请确认文件包含可播放的人声。可换用 WAV、MP3 或 M4A 音频。");
            return Validate(output);
        }
        catch
        {
            if (File.Exists(output)) File.Delete(output);
            throw;
        }
    }

    public static LocalVoiceSample Validate(string file)
    {
        if (!System.IO.Path.GetExtension(file).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("音色样本必须先在本地转换为 WAV 音频。");
        // 44 bytes is the size of a minimal RIFF, fmt and data header set.
        if (new FileInfo(file).Length is > 10 * 1024 * 1024 or < 44)
            throw new InvalidOperationException("音色样本大小须在10 MB以内。");
        using var stream = File.OpenRead(file);
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII);
        static string Tag(BinaryReader reader) => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
        if (Tag(reader) != "RIFF") throw new InvalidOperationException("音色样本不是有效的 WAV。");
        _ = reader.ReadUInt32();
        if (Tag(reader) != "WAVE") throw new InvalidOperationException("音色样本不是有效的 WAV。");
        var pcm = false;
        uint data = 0;
        // Each chunk starts with an 8-byte tag and size. Unknown chunks are skipped, and a size
        // that runs past the end of the file is rejected.
        while (stream.Position + 8 <= stream.Length)
        {
            var chunk = Tag(reader);
            var size = reader.ReadUInt32();
            var next = stream.Position + size;
            if (next > stream.Length) throw new InvalidOperationException("音色样本不完整。");
            // The fields are read in order: format tag 1 (PCM), 1 channel, 24000 Hz, 48000
            // bytes/s, block align 2, 16 bits. Any mismatch leaves pcm false.
            if (chunk == "fmt " && size >= 16)
            {
                pcm = reader.ReadUInt16() == 1;
                pcm &= reader.ReadUInt16() == 1;
                pcm &= reader.ReadUInt32() == 24000;
                pcm &= reader.ReadUInt32() == 48000;
                pcm &= reader.ReadUInt16() == 2;
                pcm &= reader.ReadUInt16() == 16;
            }
            if (chunk == "data") data = size;
            // RIFF pads odd-sized chunks to an even length, so one extra byte is skipped. Min
            // clamps the position at the end of the file.
            stream.Position = Math.Min(stream.Length, next + (size % 2));
        }
        // 48000 bytes is one second at this format, so a data size of 960000 gives 20 s. A file
        // with no data chunk gives 0 and is rejected.
        var length = data / (double)48000;
        // The 60.05 upper bound leaves slight slack over the 60-second cut.
        if (!pcm || length is < 5 or > 60.05)
            throw new InvalidOperationException("音色样本需要5–60秒有效音频；请调整截取起点和时长。");
        return new LocalVoiceSample(file, length);
    }
}
