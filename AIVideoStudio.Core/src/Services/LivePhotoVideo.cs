/*
 * Detects and extracts an MP4 video appended to the end of a JPEG file, using the length declared
 * in an Item:Length attribute near the file's start. Both public methods decode the first 256 KB
 * as ASCII, take the first nonzero length match, and treat that many final bytes as the video. The
 * video must carry ftyp at bytes 4 to 7. IsLivePhoto checks this through a stream only.
 * ExtractVideo loads the whole file, cuts the video at its last complete MP4 box via Mp4End and
 * writes it under live-preview.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>读取 vivo / OPPO / 小米 / 苹果「实况照片」里的内嵌视频。
/// 这些图片仍然是完整 JPEG，只是在末尾追加了一个 MP4；扩展名改成 mp4 也不会被播放器识别。</summary>
public static partial class LivePhotoVideo
{
    /// <summary>
    /// Any exception yields false rather than propagating; only .jpg or .jpeg files of at least
    /// 4096 bytes are considered.
    /// </summary>
    public static bool IsLivePhoto(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            var ext = System.IO.Path.GetExtension(path);
            if (!ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)) return false;
            using var stream = File.OpenRead(path);
            var size = stream.Length;
            if (size < 4096) return false;
            // 实况小图通常就 1 MB 多，XMP 里带着内嵌视频的长度。只读头部即可，不把大图整张载入内存。
            var prefix = new byte[Math.Min(262_144, size)];
            // A single Read may return fewer bytes than requested, so only the bytes read are
            // decoded.
            var read = stream.Read(prefix, 0, prefix.Length);
            var xml = System.Text.Encoding.ASCII.GetString(prefix, 0, read);
            var match = MotionLengthPattern().Match(xml);
            while (match.Success && match.Groups[1].Value.TrimStart('0').Length == 0) match = match.NextMatch();
            if (!match.Success || !long.TryParse(match.Groups[1].Value, out var videoLength) || videoLength <= 1024 || videoLength >= size) return false;
            // The declared length must exceed 1024 and be below the file size; a 3,000,000-byte
            // file declaring 1,200,000 puts the video start at offset 1,800,000.
            stream.Position = size - videoLength;
            var magic = new byte[8];
            if (stream.Read(magic, 0, magic.Length) < magic.Length) return false;
            // Bytes 0 to 3 of the first box hold its size, so the type ftyp sits at bytes 4 to 7.
            return magic[4] == (byte)'f' && magic[5] == (byte)'t' && magic[6] == (byte)'y' && magic[7] == (byte)'p';
        }
        catch { return false; }
    }

    /// <summary>按 JPEG 后面的 MP4 原始长度切出视频，写到 live-preview 目录。
    /// 不做「找下一个 MP4 头」这种盲扫：视频正文本来就会出现 ftyp 字样，盲扫会切到视频中间。</summary>
    public static string? ExtractVideo(string? jpgPath, out string? error)
    {
        error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(jpgPath) || !File.Exists(jpgPath)) { error = "文件不存在。"; return null; }
            var data = File.ReadAllBytes(jpgPath);
            // Unlike IsLivePhoto, the extension is not checked; the content must begin with the
            // JPEG start-of-image bytes and be at least 1024 bytes long.
            if (data.Length < 1024 || data[0] != 0xFF || data[1] != 0xD8) { error = "这不是 JPEG 实况图。"; return null; }
            // XMP 通常在 256 KB 内；只读前 256 KB 够用，也便于快速预览。
            var headLength = Math.Min(data.Length, 262_144);
            var xml = System.Text.Encoding.ASCII.GetString(data, 0, headLength);
            var match = MotionLengthPattern().Match(xml);
            while (match.Success && match.Groups[1].Value.TrimStart('0').Length == 0) match = match.NextMatch();
            // Zero-valued matches such as Item:Length="0" were skipped above, so a later nonzero
            // match is the one used here.
            if (!match.Success || !long.TryParse(match.Groups[1].Value, out var videoLength) || videoLength <= 0 || videoLength >= data.Length)
            { error = "这张图里没有实况视频。"; return null; }

            var start = (int)(data.Length - videoLength);
            if (start + 8 > data.Length || System.Text.Encoding.ASCII.GetString(data, start + 4, 4) != "ftyp") { error = "内嵌视频的起点无效。"; return null; }
            // Mp4End returns the end of the last complete box, so any bytes after it are not
            // written.
            var end = Mp4End(data, start);
            // When not even the first box parses, the rest of the file from start is written.
            if (end <= start) end = data.Length;

            var dir = System.IO.Path.Combine(AppPaths.RootDirectory, "live-preview");
            Directory.CreateDirectory(dir);
            // The name comes from the first 16 hex characters of the SHA-256 of the whole file, so
            // the same photo always maps to the same output.
            var hash = Convert.ToHexString(SHA256.HashData(data))[..16].ToLowerInvariant();
            var output = System.IO.Path.Combine(dir, hash + ".mp4");
            // An existing output of the expected length is reused; otherwise File.Create truncates
            // it and it is rewritten.
            if (!File.Exists(output) || new FileInfo(output).Length != end - start)
            {
                using var outStream = File.Create(output);
                outStream.Write(data, start, end - start);
            }
            return output;
        }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    /// <summary>沿 MP4 box 向后找：大小为 1 时使用 64 位大小，0 表示延伸到文件尾。找不到时由调用方退回到文件尾。</summary>
    private static int Mp4End(byte[] data, int start)
    {
        var offset = start;
        while (offset + 8 <= data.Length)
        {
            // The box size is read as a big-endian 32-bit value at the box start.
            var smallSize = (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
            long size = smallSize;
            if (smallSize == 1)
            {
                if (offset + 16 > data.Length) break;
                size = 0;
                for (var i = 0; i < 8; i++) size = (size << 8) | data[offset + 8 + i];
            }
            else if (smallSize == 0) size = data.Length - offset;
            // A size below the 8-byte header or past the data end stops the walk; for example,
            // boxes of 32 and 1000 bytes starting at 5000 return 6032.
            if (size < 8 || offset + size > data.Length) break;
            offset += (int)size;
        }
        return offset;
    }

    /// <summary>
    /// Group 1 captures the declared byte count of the appended video.
    /// </summary>
    [GeneratedRegex("Item:Length=\"(\\d+)\"")]
    private static partial Regex MotionLengthPattern();
}
