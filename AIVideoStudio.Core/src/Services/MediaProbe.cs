/*
 * Reads basic facts about a media file without any outside tool: name, size and container always,
 * and for .mp4/.m4v/.mov also duration, video size and codec, parsed from ISO BMFF box headers.
 * Probe names the container from the extension, then calls ReadMp4 on one read-only stream.
 * ReadMp4 walks moov for the mvhd duration and then for the first track whose handler is "vide";
 * every box search goes through FindBox or FindAnyBox. Each helper sets the stream position itself
 * before reading, so the calls do not depend on each other's order. ValidateAgainstLimits then
 * turns a MediaInfo plus optional limits into blocking errors and advisories.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 从文件头里自己把”时长 + 分辨率”读出来 —— 不引 FFmpeg、不调任何外部进程。
///
/// 覆盖 MP4/M4V/MOV（ISO BMFF：moov/mvhd 得时长，trak/hdlr + tkhd/stsd 得分辨率）；
/// 其他格式（包括 AVI）只给出文件名、大小和容器名。读不出来就返回 0/空串 ——
/// 不会因为解析失败而让导入整个报错。
/// </summary>
public static class MediaProbe
{
    /// <summary>
    /// 图片宽高若低于此值（像素），导入提示会注明上传前将自动等比例放大（原图保留）。
    /// </summary>
    public const int MinImageEdgePixels = 400;

    /// <summary>
    /// A plain box header is a 4-byte big-endian size followed by a 4-byte ASCII type; a size of 1
    /// adds an 8-byte size after it.
    /// </summary>
    private const int BoxHeaderSize = 8;

    /// <summary>最近一次解析失败的异常（没失败、或根本没跑过就是 null）。调试用：把
    /// 真实异常挂上去，别让解析失败悄悄变成”时长读不出来”这种谁都看不懂的结果。</summary>
    public static Exception? LastParseError { get; private set; }
    /// <summary>The host's WebM probe, installed at start (MacMediaRuntime).</summary>
    public static Func<string, CancellationToken, Task<MediaInfo>>? WebmProbeAsync { get; set; }

    /// <summary>读取一个媒体文件的基础信息（文件名、大小、容器格式，MP4/M4V/MOV 还会解析出时长、分辨率和编码）。</summary>
    public static MediaInfo Probe(string path)
    {
        // A missing file is the one case that throws; every parse problem after this point turns
        // into zero values instead.
        if (!File.Exists(path))
        {
            throw new VideoStudioException($"文件不存在：{path}");
        }
        FileInfo fi = new FileInfo(path);
        string ext = fi.Extension.ToLowerInvariant();
        // Unlisted extensions are upper-cased without their dot, so ".webm" becomes "WEBM" and a
        // file with no extension gets an empty container name.
        string container = ext switch
        {
            ".mp4" => "MP4",
            ".m4v" => "M4V",
            ".mov" => "MOV",
            ".avi" => "AVI",
            _ => ext.TrimStart('.').ToUpperInvariant(),
        };

        // These zero defaults are what every container other than MP4/M4V/MOV returns, AVI
        // included.
        double durationSeconds = 0.0;
        int width = 0, height = 0;
        string codec = string.Empty;

        // 只有 ISO BMFF 容器会解析文件头；其余格式时长/分辨率保持 0
        if (ext is ".mp4" or ".m4v" or ".mov")
        {
            try
            {
                (durationSeconds, width, height, codec) = ReadMp4(path);
            }
            catch (Exception ex)
            {
                // Any exception from the box walk is kept here for debugging, and the results fall
                // back to zero so that importing still goes ahead.
                LastParseError = ex;
                // 解析失败不阻断导入；导入提示会注明读不出时长
                durationSeconds = 0;
                width = height = 0;
                codec = string.Empty;
            }
        }

        // Width, height and codec are still 0/empty here when no video track was found, even if a
        // duration was read.
        return new MediaInfo(fi.Name, fi.Length, durationSeconds, width, height, container, codec);
    }

    /*
 * 纯 .NET 从文件头读时长 + 分辨率，不调用任何外部进程。
 */

    private static (double duration, int width, int height, string codec) ReadMp4(string path)
    {
        using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Both lookups search moov again from offset 0 and set the stream position themselves, so
        // either can run first.
        double duration = FindMovieDuration(fs);
        var (width, height, codec) = FindVideoTrack(fs);
        return (duration, width, height, codec);
    }

    /// <summary>moov/mvhd 里有时长 = duration / timescale。开头 4 字节是 version+flags，version 1 的时间字段是 8 字节。</summary>
    private static double FindMovieDuration(Stream s)
    {
        (long, long)? moov = FindBox(s, 0, s.Length, "moov");
        if (!moov.HasValue)
        {
            return 0.0;
        }
        (long mStart, long mOuterSize) = moov.Value;
        (long, long)? mvhd = FindBox(s, mStart, mStart + mOuterSize - BoxHeaderSize, "mvhd");
        if (!mvhd.HasValue)
        {
            return 0.0;
        }
        (long vStart, long vSize) = mvhd.Value;
        // FindBox returned the content start, so buf[0] is the mvhd version byte.
        s.Position = vStart;
        // At most 120 bytes are read, which covers the version 1 layout up to the end of its
        // duration field at byte 32.
        var buf = new byte[Math.Min(vSize, 120)];
        int read = s.Read(buf, 0, buf.Length);
        if (read < 20)
        {
            return 0.0;
        }
        // Version 1 widens the creation and modification times to 8 bytes each, which moves
        // timescale to byte 20 and makes duration 8 bytes at byte 24.
        if (buf[0] == 1)
        {
            if (read < 32) return 0.0;
            uint timescale = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(20, 4));
            ulong duration64 = BinaryPrimitives.ReadUInt64BigEndian(buf.AsSpan(24, 8));
            return timescale > 0 ? (double)duration64 / timescale : 0.0;
        }
        // Version 0 has timescale at byte 12 and duration at byte 16; for example, timescale 1000
        // and duration 12500 give 12.5 seconds. A timescale of 0 yields 0 rather than a division
        // by zero.
        uint ts = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(12, 4));
        uint dur = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(16, 4));
        return ts > 0 ? (double)dur / ts : 0.0;
    }

    /// <summary>
    /// 拿第一条视频轨的分辨率。
    /// tkhd 里的 width/height 是定点数（整数部分在高 16 位），对方形/横屏常规素材足够；
    /// 解不出来就退回去读采样描述里的 sample entry（hev1/hvc1 这类有 VideoSampleEntry 的类型）。
    /// </summary>
    private static (int width, int height, string codec) FindVideoTrack(Stream s)
    {
        (long, long)? moov = FindBox(s, 0, s.Length, "moov");
        if (!moov.HasValue)
        {
            return (0, 0, string.Empty);
        }
        (long mStart, long mOuter) = moov.Value;
        long pos = mStart;
        // FindBox gives the content start plus the full box size, so content start + size - 8 is
        // the box's end when the header is 8 bytes.
        long end = mStart + mOuter - BoxHeaderSize;
        while (pos < end)
        {
            (long, long)? trak = FindBox(s, pos, end, "trak");
            if (!trak.HasValue)
            {
                break;
            }
            (long tStart, long tOuter) = trak.Value;
            // tEnd limits the tkhd, mdia and hdlr searches to this one trak.
            long tEnd = tStart + tOuter - BoxHeaderSize;
            if (IsVideoTrack(s, tStart, tEnd))
            {
                (int tkW, int tkH) = ReadTkhdSize(s, tStart, tEnd);
                (int entW, int entH, string vcodec) = ReadSampleDescription(s, tStart, tEnd);
                // The tkhd size is used only when both of its values are positive; otherwise both
                // come from the sample entry, and the codec always comes from the sample entry.
                int w = tkW > 0 && tkH > 0 ? tkW : entW;
                int h = tkW > 0 && tkH > 0 ? tkH : entH;
                return (w, h, vcodec);
            }
            // Continue the scan right after this trak, using the same content-start-plus-size
            // arithmetic as the moov end.
            pos = tStart + tOuter - BoxHeaderSize;
        }
        return (0, 0, string.Empty);
    }

    /// <summary>tkhd 里的 width/height 是 16.16 定点数、整数部分在高 16 位；v1 版有 8 字节时间戳字段、偏移量大 12。</summary>
    private static (int width, int height) ReadTkhdSize(Stream s, long trakContentStart, long trakContentEnd)
    {
        (long, long)? entry = FindBox(s, trakContentStart, trakContentEnd, "tkhd");
        if (!entry.HasValue)
        {
            return (0, 0);
        }
        (long start, long size) = entry.Value;
        // Version 0 places width at content byte 76: 4 version/flags, 20 bytes of ids and times, 8
        // reserved, 8 of layer/group/volume/reserved, then a 36-byte matrix. Version 1 moves it to
        // 88 because three 4-byte fields become 8 bytes.
        int tkhdOffset = ReadByteAt(s, start) == 1 ? 88 : 76;
        if (size < tkhdOffset + 8)
        {
            return (0, 0);
        }
        // Shifting right by 16 drops the fraction, so 0x07800000 becomes 1920.
        uint wRaw = ReadUInt32At(s, start + tkhdOffset) >> 16;
        int hRaw = (int)ReadUInt32At(s, start + tkhdOffset + 4) >>> 16;
        return ((int)wRaw, hRaw);
    }

    /// <summary>
    /// stsd 里有 VideoSampleEntry 的类型（hvc1/hev1/avc1/avc3/mp4v/av01/vp09）才有宽高，结构是
    /// 6 字节保留 + 2 字节 data-reference-index + 16 字节预定义/保留字段 + width + height。
    /// entryCount 和 handler/format 都没拿来用：stsd 里就算有多个 sample entry，
    /// 取第一个有 VideoSampleEntry 结构的就够了。
    /// </summary>
    private static (int width, int height, string codec) ReadSampleDescription(Stream s, long trakContentStart, long trakContentEnd)
    {
        (long, long)? mdia = FindBox(s, trakContentStart, trakContentEnd, "mdia");
        if (!mdia.HasValue)
        {
            return (0, 0, string.Empty);
        }
        (long mStart, long mSize) = mdia.Value;
        (long, long)? minf = FindBox(s, mStart, mStart + mSize - BoxHeaderSize, "minf");
        if (!minf.HasValue)
        {
            return (0, 0, string.Empty);
        }
        (long mfStart, long mfSize) = minf.Value;
        (long, long)? stbl = FindBox(s, mfStart, mfStart + mfSize - BoxHeaderSize, "stbl");
        if (!stbl.HasValue)
        {
            return (0, 0, string.Empty);
        }
        (long sStart, long sSize) = stbl.Value;
        (long, long)? stsd = FindBox(s, sStart, sStart + sSize - BoxHeaderSize, "stsd");
        if (!stsd.HasValue)
        {
            return (0, 0, string.Empty);
        }
        (long dStart, long dSize) = stsd.Value;
        // Eight bytes are skipped here: 4 bytes of version+flags and a 4-byte entry count. Entries
        // are scanned as boxes from this point.
        long cursor = dStart + 8; // 跳过 stsd 自己的 version+flags+entryCount
        long limit = dStart + dSize - BoxHeaderSize;
        // 逐个 sample entry 往下看直到读到视频类型（sample entry 在 stsd 里是串联排的）
        if (cursor + 8 > limit)
        {
            return (0, 0, string.Empty);
        }
        (string type, long dataStart, long dataSize)? hit =
            FindAnyBox(s, cursor, limit, new[] { "hvc1", "hev1", "avc1", "avc3", "mp4v", "av01", "vp09" });
        if (!hit.HasValue)
        {
            return (0, 0, string.Empty);
        }
        (string vcodec, long vStart, long vSize) = hit.Value;
        // VideoSampleEntry 字段布局（在 sample entry 内容起点之后）：
        //   6B reserved + 2B dataRefIndex + 2B predef + 2B reserved + 12B predef + width(2B) + height(2B) …
        //   因此 width@+24，height@+26。
        if (vSize < 28)
        {
            return (0, 0, vcodec);
        }
        // vStart is the entry's content start just past its 8-byte header, and the result is only
        // used when both values are positive.
        ushort w = ReadUInt16At(s, vStart + 24);
        ushort h = ReadUInt16At(s, vStart + 26);
        return w > 0 && h > 0 ? (w, h, vcodec) : (0, 0, vcodec);
    }

    private static byte ReadByteAt(Stream s, long position)
    {
        var buf = new byte[1];
        s.Position = position;
        return s.Read(buf, 0, 1) == 1 ? buf[0] : (byte)0;
    }

    private static ushort ReadUInt16At(Stream s, long position)
    {
        var buf = new byte[2];
        s.Position = position;
        return s.Read(buf, 0, 2) == 2 ? BinaryPrimitives.ReadUInt16BigEndian(buf) : (ushort)0;
    }

    private static uint ReadUInt32At(Stream s, long position)
    {
        var buf = new byte[4];
        s.Position = position;
        return s.Read(buf, 0, 4) == 4 ? BinaryPrimitives.ReadUInt32BigEndian(buf) : 0U;
    }

    /// <summary>在 [start, end) 里找任意一个给定类型的顶层子盒；返回 (类型, 内容起点, 盒子大小)。</summary>
    private static (string type, long dataStart, long dataSize)? FindAnyBox(Stream s, long start, long end, string[] types)
    {
        long pos = start;
        var header = new byte[BoxHeaderSize];
        long maxEnd = Math.Min(end, s.Length);
        // A box needs at least a full 8-byte header inside the range; the range is also clipped to
        // the stream length so that a bad end offset cannot read past the file.
        while (pos + BoxHeaderSize <= maxEnd)
        {
            s.Position = pos;
            if (s.Read(header, 0, BoxHeaderSize) != BoxHeaderSize)
            {
                return null;
            }
            // The 32-bit size counts the header too, and it is widened to long so that the 64-bit
            // form fits in the same variable.
            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            string type = Encoding.ASCII.GetString(header, 4, 4);
            long headerSize = BoxHeaderSize;
            // Size 1 means the real size is the 64-bit value that follows, which makes the header
            // 16 bytes long and puts the content start at pos+16.
            if (size == 1)
            {
                var largeBuf = new byte[8];
                if (s.Read(largeBuf, 0, 8) != 8)
                {
                    return null;
                }
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(largeBuf);
                headerSize = 16;
            }
            else if (size == 0)
            {
                // Size 0 means the box runs to the end of the range, so it is the last box this
                // scan can see.
                size = maxEnd - pos;
            }
            // A size smaller than its own header would make pos stop moving or go backwards, so
            // the scan gives up rather than looping.
            if (size < headerSize)
            {
                return null;
            }
            // The first box whose type is in the list wins, in file order and not in list order,
            // and its matched type is handed back as the codec name.
            if (Array.IndexOf(types, type) >= 0)
            {
                return (type, pos + headerSize, size);
            }
            // Any other box is skipped whole, children included, so only top-level boxes in the
            // range are examined.
            pos += size;
        }
        return null;
    }

    /// <summary>
    /// 用 mdia/hdlr 的 handler_type 判断这条轨是不是视频轨（”vide”）。
    /// </summary>
    private static bool IsVideoTrack(Stream s, long trakContentStart, long trakContentEnd)
    {
        (long, long)? mdia = FindBox(s, trakContentStart, trakContentEnd, "mdia");
        if (!mdia.HasValue)
        {
            return false;
        }
        (long mStart, long mSize) = mdia.Value;
        (long, long)? hdlr = FindBox(s, mStart, mStart + mSize - BoxHeaderSize, "hdlr");
        if (!hdlr.HasValue)
        {
            return false;
        }
        (long start, long size) = hdlr.Value;
        s.Position = start;
        // hdlr：4(version/flags) + 4(predef) + 4(handler_type) + …
        // handler_type 位于 [8,12)
        var buf = new byte[Math.Min(size, 24)];
        // Fewer than 12 bytes read means the handler type cannot be present, so the track counts
        // as not video.
        if (s.Read(buf, 0, buf.Length) < 12)
        {
            return false;
        }
        string handlerType = Encoding.ASCII.GetString(buf, 8, 4);
        return handlerType == "vide";
    }

    /// <summary>在 [start, end) 里找类型字符串匹配的顶层子盒；返回 (内容起点, 盒子大小)，找不到就是 null。</summary>
    private static (long dataStart, long dataSize)? FindBox(Stream s, long start, long end, string type)
    {
        // This scan works the same way as FindAnyBox (the 64-bit size, size 0 running to the range
        // end, and the stop on a too-small size), except that it matches one exact type.
        long pos = start;
        var header = new byte[BoxHeaderSize];
        long maxEnd = Math.Min(end, s.Length);
        while (pos + BoxHeaderSize <= maxEnd)
        {
            s.Position = pos;
            if (s.Read(header, 0, BoxHeaderSize) != BoxHeaderSize)
            {
                return null;
            }
            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            string @boxType = Encoding.ASCII.GetString(header, 4, 4);
            long headerSize = BoxHeaderSize;
            if (size == 1)
            {
                var largeBuf = new byte[8];
                if (s.Read(largeBuf, 0, 8) != 8)
                {
                    return null;
                }
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(largeBuf);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = maxEnd - pos;
            }
            if (size < headerSize)
            {
                return null;
            }
            if (@boxType == type)
            {
                return (pos + headerSize, size);
            }
            pos += size;
        }
        return null;
    }

    /// <param name="limits">当前接入的参考素材上限。
    /// 传 null 时只做格式合法性检查（大小为 0、完全不像媒体文件之类的一目了然的错误）。</param>
    public static MediaValidationResult ValidateAgainstLimits(MediaInfo info, MediaKindLimits? limits)
    {
        // Without limits, the kind is guessed from the container name or the file extension. The
        // names in IsVideoContainer and the extensions in UniversalVideoExtensions count as video.
        MediaKind kind = limits?.Kind
            ?? (IsVideoContainer(info.Container)
                || UniversalVideoExtensions.Contains(Path.GetExtension(info.FileName).ToLowerInvariant())
                ? MediaKind.Video : MediaKind.Image);
        // Blocking messages make the result invalid; advisories are only shown to the user.
        var blocking = new List<string>();
        var advisories = new List<string>();
        string ext = Path.GetExtension(info.FileName).ToLowerInvariant();

        // 这两条不依赖任何接入：再宽松的接入也不会收一个后缀名压根不是媒体格式的文件
        if (!(kind == MediaKind.Video ? UniversalVideoExtensions : UniversalImageExtensions).Contains(ext))
        {
            // Any file that is not a known video is treated as an image, so when no limits are
            // given "notes.txt" lands here as an unrecognized image format.
            blocking.Add(kind == MediaKind.Video
                ? $"「{ext}」不是可识别的视频格式。请使用常见的视频文件。"
                : $"「{ext}」不是可识别的图片格式。请使用常见的图片文件。");
        }
        // A file of zero length blocks whatever its kind.
        if (info.SizeBytes <= 0)
        {
            blocking.Add("文件是空的。");
        }
        // Probe only fills in a duration for ISO BMFF containers, so every other video format gets
        // this advisory.
        if (kind == MediaKind.Video && info.DurationSeconds <= 0)
        {
            advisories.Add("无法从文件头读出时长（可能是 AVI 或非常规封装）。");
        }
        string noun = kind == MediaKind.Video ? "参考视频" : "模特图";
        // A small image only gets a notice, and only when Probe produced a positive width and
        // height.
        if (kind == MediaKind.Image && info.Width > 0 && info.Height > 0
            && (info.Width < MinImageEdgePixels || info.Height < MinImageEdgePixels))
        {
            advisories.Add($"{noun}分辨率较小（{info.Width}×{info.Height}），" +
                $"上传前会自动等比例放大至宽高至少 {MinImageEdgePixels}×{MinImageEdgePixels}，原图保留。");
        }

        // The limit checks run only when at least one limit is set; a limits object with
        // everything at zero adds only the inline-size notice below.
        if (limits != null && (limits.MinSeconds > 0 || limits.MaxSeconds > 0
                               || limits.MaxSizeMb > 0 || limits.Extensions.Count > 0))
        {
            if (limits.Extensions.Count > 0)
            {
                // Extensions are compared lower-case and shown upper-case without the dot, for
                // example ".mp4" is shown as "MP4".
                var okExts = limits.Extensions.Select(e => e.ToLowerInvariant()).ToList();
                if (!okExts.Contains(ext))
                {
                    blocking.Add($"{noun}格式 {ext} 不被当前接入接受" +
                                 $"（允许：{string.Join(" / ", okExts.Select(e => e.TrimStart('.').ToUpperInvariant()))}）。");
                }
            }
            // The MB limit is converted to bytes with 1024*1024; for example, 50 MB means
            // 52,428,800 bytes.
            if (limits.MaxSizeMb > 0 && info.SizeBytes > limits.MaxSizeMb * 1024 * 1024)
            {
                if (kind == MediaKind.Video)
                {
                    blocking.Add($"{noun} {info.SizeDisplay} 超过当前接入的 {limits.MaxSizeMb:0.#} MB 上限。");
                }
                else
                {
                    // 与视频不同：超限图片不阻断，提交时压缩后再发
                    advisories.Add($"{noun} {info.SizeDisplay} 超过当前接入的 {limits.MaxSizeMb:0.#} MB 上限，" +
                                   $"提交时会自动压缩到 2–5 MB 再发（画质会有损失）；" +
                                   $"压完仍超过上限的话会当场报错。");
                }
            }
            // Duration limits apply to video only, and a limit of 0 means that bound is not set.
            if (kind == MediaKind.Video && (limits.MinSeconds > 0 || limits.MaxSeconds > 0))
            {
                // An unreadable duration cannot be checked, so the needed range goes into an
                // advisory instead of a block.
                if (info.DurationSeconds <= 0)
                {
                    // 读不出时长就只能提醒自己看着办，不能谎称已经在界限内
                    string need = limits.MinSeconds > 0 && limits.MaxSeconds > 0
                        ? $"{limits.MinSeconds:0.#}-{limits.MaxSeconds:0.#} 秒"
                        : limits.MinSeconds > 0 ? $"不短于 {limits.MinSeconds:0.#} 秒" : $"不超过 {limits.MaxSeconds:0.#} 秒";
                    advisories.Add("当前接入要求 " + need + "，但读不出这个文件的时长，请在提交前自行确认。");
                }
                else
                {
                    // Only a duration that is too short blocks, because a video that is too long
                    // is trimmed when it is submitted.
                    if (limits.MinSeconds > 0 && info.DurationSeconds < limits.MinSeconds)
                    {
                        blocking.Add($"{noun}时长 {info.DurationSeconds:F1} 秒，短于当前接入要求的 {limits.MinSeconds:0.#} 秒。");
                    }
                    if (limits.MaxSeconds > 0 && info.DurationSeconds > limits.MaxSeconds)
                    {
                        // 超长不阻断：提交时会自动裁到上限
                        double over = info.DurationSeconds - limits.MaxSeconds;
                        advisories.Add($"{noun}时长 {info.DurationSeconds:F1} 秒，超过当前接入允许的 {limits.MaxSeconds:0.#} 秒 —— 提交时会自动裁掉后面 {over:F1} 秒。" +
                                       $"这个上限由模型决定、客户端改不了，而且成片时长同样封顶 {limits.MaxSeconds:0.#} 秒，超出的部分本来也不会被使用。" +
                                       $"（无损裁剪，不重新编码；想自己控制裁哪一段请先在别处剪好）");
                    }
                }
            }
        }
        // The 8 MiB threshold applies only when the limits ask for inline media; for example, a 12
        // MiB file is estimated at 12*4/3 = 16.0 MB after base64.
        if (limits?.InlineMedia == true && kind == MediaKind.Video
                                        && info.SizeBytes > 8L * 1024 * 1024)
        {
            // 内联约 1.33x（base64）
            advisories.Add($"当前接入会把素材内联进请求体（不是上传图床换 URL），这个视频 {info.SizeDisplay} " +
                           $"编码后约 {info.SizeBytes * 4 / 3 / 1024.0 / 1024.0:F1} MB，提交可能很慢甚至被网关拒绝。" +
                           $"建议换一段更短或分辨率更低的素材；若这个接入支持上传端点，改成「先上传换公网 URL」就不受这个体积影响。");
        }

        // The result is valid exactly when no blocking message was added, however many advisories
        // there are.
        return new MediaValidationResult(blocking.Count == 0, blocking, advisories);
    }

    /// <summary>
    /// The base list of image extensions checked for every image before any limits apply.
    /// </summary>
    private static readonly string[] UniversalImageExtensions =
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".gif", ".tif", ".tiff", ".heic", ".avif"
    };

    /// <summary>
    /// The base list of video extensions; it also decides the kind when no limits are given.
    /// </summary>
    private static readonly string[] UniversalVideoExtensions =
    {
        ".mp4", ".m4v", ".mov", ".avi", ".webm", ".mkv", ".wmv", ".flv", ".mpg", ".mpeg", ".ts"
    };

    /// <summary>
    /// The match ignores case, and these names match what Probe assigns for those extensions.
    /// </summary>
    private static bool IsVideoContainer(string container)
    {
        return container.Equals("MP4", StringComparison.OrdinalIgnoreCase)
               || container.Equals("MOV", StringComparison.OrdinalIgnoreCase)
               || container.Equals("M4V", StringComparison.OrdinalIgnoreCase)
               || container.Equals("AVI", StringComparison.OrdinalIgnoreCase)
               || container.Equals("WEBM", StringComparison.OrdinalIgnoreCase)
               || container.Equals("MKV", StringComparison.OrdinalIgnoreCase);
    }

}
