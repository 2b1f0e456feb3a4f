/*
 * Turns an image file path into a small Bgra8888 thumbnail plus a failure reason and a diagnostics
 * string, for the UI to copy into a bitmap. Load first checks an in-process LRU cache, then the
 * optional disk cache, and only then runs Decode. Decode checks that the file exists, reads its
 * bytes, detects the real format from the header, applies size and pixel gates, decodes with Skia,
 * and scales down. When the bundled decoder fails, it can hand the file to SystemDecoderFallback.
 * LoadAsync runs Load on a worker thread and holds DecodeGate around it, so at most three Load
 * calls run at once.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

// ============================================================================
//  缩略图 / 首帧预览的图像流水线
//
//  为什么单起一层：
//  1. 扩展名是 .jpg 但文件实际是 PNG（手机/导出工具常不改扩展名）时，按扩展名解码会失败——
//     所以这里只看文件头识别真实格式。
//  2. 大图容易把解码吃光内存，所以解码前先按体积和像素数设闸。
//  3. 读文件可能撞到 260 字符的历史路径上限，所以读文件统一走长路径前缀。
//  产物是 Bgra8888 像素，UI 层只负责把它拷进位图，不再自己碰原始文件路径。
// ============================================================================

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 生成参考图/首帧的**缩略图预览**。
/// <para>
/// 同路径+同长度+同mtime+同maxEdge 命中进程内缓存，不再重解码。读文件走 <see cref="NativePath"/>（长路径前缀）。
/// </para>
/// </summary>
public static class ImagePreviewFactory
{
    /// <summary>缩略图的长边像素上限。预览是小图展示，不需要原图分辨率。</summary>
    public const int DefaultMaxEdge = 176;

    /// <summary>
    /// **解码前的尺寸闸**：原图超过这个体积就不交给解码器，直接落「图过大」占位。
    /// </summary>
    public const long MaxSourceBytes = 32L * 1024 * 1024;

    /// <summary>原图像素数上限：解码器会按**原图分辨率**分配缓冲；8K+ 的无损图单张就 60M 像素 ≈ 240MB。</summary>
    private const long MaxSourcePixels = 60_000_000;

    /// <summary>读文件的重试间隔。</summary>
    private const int ReadRetryDelayMs = 60;

    /// <summary>进程内结果缓存的条目上限。</summary>
    private const int CacheMaxEntries = 48;

    /// <summary>缓存总体积上限（BGRA8888 ≈ edge² × 4 字节）。</summary>
    private const long CacheMaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// One lock guards Cache, Recent and CacheBytes together, so an entry, its LRU node and the
    /// byte total never fall out of step.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Each entry keeps its own node in Recent, so a hit can move that node to the end without
    /// searching the list. Keys compare case-insensitively, so paths that differ only in letter
    /// case share one entry.
    /// </summary>
    private static readonly Dictionary<string, (ImagePreview Preview, LinkedListNode<string> Node)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// LRU order: First is the least recently used key, which eviction removes first, and Last is
    /// the newest hit or insert.
    /// </summary>
    private static readonly LinkedList<string> Recent = new();
    /// <summary>
    /// The sum of Bgra8888 lengths of all cached previews; an entry whose pixel array is null
    /// counts as 0.
    /// </summary>
    private static long CacheBytes;

    /// <summary>
    /// 同时真正在解码的图片上限。每一份 Bgra8888 缩略图都是一次新的像素数组分配，
    /// 这里只限制缩略图生产的并发数。
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(3);

    /// <summary>
    /// 可选的**磁盘缩略图缓存**（跨次会话不丢）。为空时不触磁盘。
    /// </summary>
    public static PreviewDiskCache? DiskCache { get; set; }

    /// <summary>
    /// 丢掉进程内结果缓存（<see cref="CacheBytes"/>/<see cref="Cache"/>/<see cref="Recent"/> 一起清），
    /// 让下一次请求重新解码。
    /// </summary>
    public static void ClearCache()
    {
        // Holding the lock keeps a concurrent Load from inserting between these three resets,
        // which would leave CacheBytes counting an entry that no longer exists.
        lock (CacheGate)
        {
            Cache.Clear();
            Recent.Clear();
            CacheBytes = 0;
        }
    }

    /// <summary>
    /// 读文件用的路径形态：完整的驱动器路径贴上 <c>\\?\</c> 长路径前缀，UNC 共享转成 <c>\\?\UNC\</c>，
    /// 以免撞上 260 字符的历史路径上限。
    /// </summary>
    public static string NativePath(string path)
    {
        // A null or blank path comes back unchanged, so the read that follows fails and reports
        // the error.
        if (string.IsNullOrWhiteSpace(path)) return path;

        var full = path;
        // GetFullPath resolves a relative path against the current directory. If it throws, the
        // caller's text is used unchanged, without a prefix.
        try { full = Path.GetFullPath(path); }
        catch (Exception) { return path; }

        // 已带前缀：原样返回
        if (full.StartsWith(@"\\?\", StringComparison.Ordinal)) return full;

        // UNC 共享：必须先单独处理
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // The leading two backslashes are dropped, e.g. \\server\share\a.png becomes
            // \\?\UNC\server\share\a.png.
            return @"\\?\UNC\" + full.Substring(2);
        }

        // 完整的驱动器路径：贴上前缀
        if (full.Length >= 2 && full[1] == ':' && Path.IsPathFullyQualified(full))
        {
            // For example, C:\work\a.png becomes \\?\C:\work\a.png.
            return @"\\?\" + full;
        }

        // 设备路径 / 其他非常规形态：保持原样
        return full;
    }

    /// <summary>这个路径已经指向「NT 路径形态」了吗：true 表示 <see cref="NativePath"/> 贴过长路径前缀（或 UNC 解析）。</summary>
    public static bool UsesLongPathPrefix(string path)
        => path.StartsWith(@"\\?\", StringComparison.Ordinal);

    /// <summary>
    /// **只看文件头**，不信扩展名（.jpg 里常常是 PNG）
    /// </summary>
    public static ImageFormatKind Detect(ReadOnlySpan<byte> head)
    {
        // The checks run in order and the first match wins, so each signature below is only tried
        // after the earlier ones fail. This one needs all 8 bytes of the PNG signature.
        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G' &&
            head[4] == 0x0D && head[5] == 0x0A && head[6] == 0x1A && head[7] == 0x0A)
        {
            return ImageFormatKind.Png;
        }

        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
        {
            return ImageFormatKind.Jpeg;
        }

        // A RIFF header is accepted only when bytes 8..11 read WEBP, so other RIFF containers fall
        // through to Unknown.
        if (head.Length >= 12 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F' &&
            head[8] == 'W' && head[9] == 'E' && head[10] == 'B' && head[11] == 'P')
        {
            return ImageFormatKind.WebP;
        }

        if (head.Length >= 6 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8' &&
            (head[4] == '7' || head[4] == '9') && head[5] == 'a')
        {
            return ImageFormatKind.Gif;
        }

        // Only two bytes are compared, so any file that starts with "BM" is reported as BMP.
        // Decoding then decides whether it really is one.
        if (head.Length >= 2 && head[0] == 'B' && head[1] == 'M')
        {
            return ImageFormatKind.Bmp;
        }

        if (head.Length >= 4 && head[0] == 0x00 && head[1] == 0x00 && head[2] == 0x01 && head[3] == 0x00)
        {
            return ImageFormatKind.Ico;
        }

        // Accepts both byte orders: "II" followed by 42 as little-endian, "MM" followed by 42 as
        // big-endian.
        if (head.Length >= 4 &&
            ((head[0] == 'I' && head[1] == 'I' && head[2] == 0x2A && head[3] == 0x00) ||
             (head[0] == 'M' && head[1] == 'M' && head[2] == 0x00 && head[3] == 0x2A)))
        {
            return ImageFormatKind.Tiff;
        }

        // ISO BMFF：前 4 字节是盒大小，真正的「这是什么媒体」在 8..12 的 ftyp 品牌里
        if (head.Length >= 12 && head[4] == 'f' && head[5] == 't' && head[6] == 'y' && head[7] == 'p')
        {
            // The brand is matched case-sensitively against the lists below; any other brand,
            // including video brands, yields Unknown.
            var brand = Encoding.ASCII.GetString(head.Slice(8, 4));
            return brand switch
            {
                // ISOBMFF 品牌码 heic/hevc/heix/hevx/heim/heis/mif1/msf1 归为 HEIC；hev1/hev2/avc1/avc2
                // 是 **H.265/H.264 视频**机身，明确**不**收进来
                "heic" or "hevc" or "heix" or "hevx" or "heim" or "heis" or "mif1" or "msf1" => ImageFormatKind.Heic,
                "avis" or "avif" => ImageFormatKind.Avif,
                _ => ImageFormatKind.Unknown,
            };
        }

        // An empty span, or one shorter than every signature it might match, also lands here.
        return ImageFormatKind.Unknown;
    }

    /// <summary>
    /// Used only in user messages and diagnostics; the Unknown text is also the fallback for any
    /// value not listed.
    /// </summary>
    public static string FormatName(ImageFormatKind kind) => kind switch
    {
        ImageFormatKind.Png => "PNG",
        ImageFormatKind.Jpeg => "JPG",
        ImageFormatKind.WebP => "WEBP",
        ImageFormatKind.Gif => "GIF",
        ImageFormatKind.Bmp => "BMP",
        ImageFormatKind.Ico => "ICO",
        ImageFormatKind.Tiff => "TIFF",
        ImageFormatKind.Heic => "HEIC（苹果手机照片）",
        ImageFormatKind.Avif => "AVIF",
        _ => "无法识别的格式",
    };

    /// <summary>自带解码器（Skia）**原生**支持的格式，其余返回 false。</summary>
    public static bool BundledDecoderSupports(ImageFormatKind kind) => kind switch
    {
        ImageFormatKind.Png => true,
        ImageFormatKind.Jpeg => true,
        ImageFormatKind.WebP => true,
        ImageFormatKind.Gif => true,
        ImageFormatKind.Bmp => true,
        ImageFormatKind.Ico => true,
        _ => false,
    };

    /// <summary>**可能**会被系统解码扩展救活的格式。</summary>
    public static bool SystemDecoderMightHelp(ImageFormatKind kind) => kind is
        ImageFormatKind.Heic or ImageFormatKind.Avif or ImageFormatKind.Tiff;

    /// <summary>解得出来**要看这台机器上有没有装对应的系统扩展**——Windows 默认不一定解得了。</summary>
    public static bool SystemSupportIsConditional(ImageFormatKind kind)
        => kind == ImageFormatKind.WebP || SystemDecoderMightHelp(kind);

    /// <summary>
    /// 读取图片字节，并在读失败后短暂重试一次（临时占用/仍在导出）。
    /// <para>
    /// 路径走 <see cref="NativePath"/>。读不到就直白报出来让用户复制到本地再选。
    /// </para>
    /// </summary>
    public static bool TryReadAllBytes(string path, out byte[] bytes, out string? error)
    {
        // Both outputs are set before the loop, so every return leaves bytes non-null.
        bytes = Array.Empty<byte>();
        error = null;
        var nativePath = NativePath(path); // 进来再整形一次：调用方可能没经过 NativePath
        // Two attempts. On the first failure of any type, the method sleeps 60 ms and retries. On
        // a second failure of the listed types it returns false with a message. A second failure
        // of any other type is not caught here and reaches the caller.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                bytes = File.ReadAllBytes(nativePath);
                return true;
            }
            catch (Exception) when (attempt == 0)
            {
                Thread.Sleep(ReadRetryDelayMs);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Security.SecurityException)
            {
                // The message uses only the file name, not the full path.
                error = $"读不到这个文件：{FileName(path)}。可能的原因：路径过长、文件在**尚未下载的同步盘**上、磁盘/网络盘已断开、或它正被别的程序独占。请把它复制到本地文件夹（例如桌面）再选一次。";
                return false;
            }
        }
        error = $"读不到这个文件：{FileName(path)}。";
        return false;
    }

    /// <summary>
    /// 解码一次，产出可直接拷进位图的 Bgra8888 结果。
    /// </summary>
    public static ImagePreview Load(string path, int maxEdge = DefaultMaxEdge)
    {
        // A blank path returns Missing before the cache key is built, so no file metadata is read.
        if (string.IsNullOrWhiteSpace(path))
        {
            return ImagePreview.Failed(PreviewFailure.Missing, "还没有选择文件。", "文件=(空路径)",
                ImageFormatKind.Unknown, 0, 0, false);
        }

        // The key includes file length and last-write ticks, so a rewritten file gets a new key
        // and is decoded again. The old entry stays until it is evicted.
        var cacheKey = CacheKey(path, maxEdge);
        lock (CacheGate)
        {
            if (Cache.TryGetValue(cacheKey, out var cached))
            {
                // Moving the node to the end marks this key as most recently used.
                Recent.Remove(cached.Node);
                Recent.AddLast(cached.Node);
                return cached.Preview;
            }
        }

        // **第二级**：磁盘缩略图缓存（跨次会话不丢）。命中直接返回，免了整套解码。
        // maxEdge > 320 的大面板不落盘。
        var preview = maxEdge <= 320 ? DiskCache?.Read(cacheKey) : null;
        // On a disk miss the image is decoded. Only successful results for maxEdge ≤ 320 are
        // written to disk, so a failure is retried in the next session.
        if (preview is null)
        {
            preview = Decode(path, maxEdge);
            if (preview.Succeeded && maxEdge <= 320)
                DiskCache?.Write(cacheKey, preview);
        }

        // Decoding ran outside the lock, so another thread may have stored this key meanwhile.
        // Returning its entry keeps one node per key. Overwriting it would orphan the old node in
        // Recent and count its bytes twice.
        lock (CacheGate)
        {
            if (Cache.TryGetValue(cacheKey, out var cached))
            {
                Recent.Remove(cached.Node);
                Recent.AddLast(cached.Node);
                return cached.Preview;
            }

            // A preview with no pixel array counts as 0 bytes here, so it still takes one of the
            // 48 slots.
            var bytes = preview.Bgra8888?.Length ?? 0;
            if (bytes <= CacheMaxBytes) // 超大的单张不进缓存
            {
                // Evicts from the front until both limits fit. With 48 entries, one is dropped
                // before the insert. Recent.First is non-null because a full count or a positive
                // CacheBytes implies a non-empty cache.
                while (Cache.Count >= CacheMaxEntries || CacheBytes + bytes > CacheMaxBytes)
                {
                    var oldest = Recent.First!;
                    CacheBytes -= Cache[oldest.Value].Preview.Bgra8888?.Length ?? 0;
                    Cache.Remove(oldest.Value);
                    Recent.RemoveFirst();
                }

                // AddLast returns the new node, which is stored with the preview for later moves
                // and eviction.
                Cache[cacheKey] = (preview, Recent.AddLast(cacheKey));
                CacheBytes += bytes;
            }
        }

        // A failed preview is returned just like a successful one; callers read Succeeded and the
        // failure fields.
        return preview;
    }

    /// <summary>
    /// 后台线程解码，同时解码的数量受 <see cref="DecodeGate"/> 限制。
    /// <para>进入信号量后 <see cref="Load"/> 会先查缓存，已解过的图直接命中。</para>
    /// </summary>
    public static async Task<ImagePreview> LoadAsync(string path, int maxEdge = DefaultMaxEdge, CancellationToken ct = default)
    {
        // Cancelling while waiting throws before the try, so no slot is released that was never
        // taken. Cache hits also wait here for a free slot.
        await DecodeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The token only stops Task.Run from starting; once Load runs, it finishes.
            return await Task.Run(() => Load(path, maxEdge), ct).ConfigureAwait(false);
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    private static ImagePreview Decode(string path, int maxEdge)
    {
        var nativePath = NativePath(path);
        // Diagnostics accumulates fields separated by "；" along each step. The finished string
        // travels inside the returned preview, on success and on failure.
        var diagnostics = $"文件={FileName(path)}；路径长度={path.Length}；长路径前缀={(UsesLongPathPrefix(nativePath) ? "是" : "否")}";

        // —— 1) 文件是否存在
        var exists = SafeExists(nativePath);
        diagnostics += $"；File.Exists={exists}";
        if (!exists)
        {
            return ImagePreview.Failed(PreviewFailure.Missing,
                "找不到这个文件：" + FileName(path) + "（可能已被移动或删除；也可能在尚未下载的同步盘上）。请把它复制到本地文件夹再选一次。",
                diagnostics, ImageFormatKind.Unknown, 0, 0, false);
        }

        // —— 2) 读文件
        if (!TryReadAllBytes(path, out var bytes, out var readError))
        {
            // TryReadAllBytes derives the long-path form again from the original path.
            return ImagePreview.Failed(PreviewFailure.Unreadable,
                readError ?? "读不到这个文件。",
                diagnostics, ImageFormatKind.Unknown, 0, 0, false);
        }

        // —— 3) 识别格式：只信文件头，不信扩展名
        var format = Detect(bytes);
        diagnostics += $"；字节={bytes.LongLength}；真实格式={FormatName(format)}";
        // Unknown stops here without trying Skia; a signature match alone does not guarantee the
        // decoder accepts the file.
        if (format == ImageFormatKind.Unknown)
        {
            diagnostics += "；自带解码=未尝试（不是图片）";
            return ImagePreview.Failed(PreviewFailure.NotAnImage, NotAnImageMessage(path, bytes),
                diagnostics, ImageFormatKind.Unknown, 0, 0, false);
        }

        // —— 4) 顺手把原图尺寸报出来
        var (srcWidth, srcHeight) = TryReadDimensions(bytes);
        // Dimensions come from the header only. When they are unreadable they stay (0, 0) and the
        // pixel gate below is skipped.
        if (srcWidth > 0 && srcHeight > 0) diagnostics += $"；原图={srcWidth}x{srcHeight}";

        // 体积闸：超过上限就不交给解码器
        if (bytes.LongLength > MaxSourceBytes)
        {
            // For example, a 40 MB file yields "40.0 MB" against the "32 MB" limit, computed as
            // MaxSourceBytes / 1024 / 1024.
            return ImagePreview.Failed(PreviewFailure.TooLarge,
                $"这张图 {bytes.LongLength / 1024.0 / 1024.0:F1} MB，超过缩略图的 {MaxSourceBytes / 1024 / 1024} MB 上限，"
                + $"所以这里不显示预览（识别为 {FormatName(format)}）。"
                + "提交时系统会自动把它压小，不影响使用；想看到预览请换一张小一些的图。",
                diagnostics, format, srcWidth, srcHeight, false);
        }

        // 像素数闸：解码器会按原图分辨率分配缓冲，8K+ 的 PNG 一张就 60M 像素 ≈ 240MB
        if (srcWidth > 0 && srcHeight > 0 && (long)srcWidth * srcHeight > MaxSourcePixels)
        {
            // For example, 8000×8000 is 64,000,000 pixels, which is over 60,000,000; the message
            // shows 64 million pixels by integer division.
            return ImagePreview.Failed(PreviewFailure.TooLarge,
                $"这张图 {srcWidth}×{srcHeight}（{(long)srcWidth * srcHeight / 1_000_000} 百万像素），"
                + "超出缩略图能安全解码的规模，所以这里不显示预览（不影响提交，提交时会自动压小）。",
                diagnostics, format, srcWidth, srcHeight, false);
        }

        // —— 5) 自带解码器（Skia）——
        SKBitmap? source = null;
        try
        {
            // Decoding happens at full source resolution, which is why both gates run first.
            source = SKBitmap.Decode(bytes);
        }
        catch (Exception ex)
        {
            diagnostics += $"；自带解码=异常 {ex.GetType().Name}";
            // A decoder exception and a null result (below) both go through the system fallback. A
            // scaling failure further down does not.
            return WithSystemFallback(path, format, diagnostics,
                ImagePreview.Failed(PreviewFailure.NoDecoder,
                    DecoderMessage(path, format, bytes.LongLength, ex.Message, srcWidth, srcHeight),
                    diagnostics, format, srcWidth, srcHeight, systemDecoderMayDecode: SystemDecoderMightHelp(format)));
        }

        if (source is null)
        {
            diagnostics += "；自带解码=失败(null)";
            return WithSystemFallback(path, format, diagnostics,
                ImagePreview.Failed(PreviewFailure.NoDecoder,
                    DecoderMessage(path, format, bytes.LongLength, null, srcWidth, srcHeight),
                    diagnostics, format, srcWidth, srcHeight, systemDecoderMayDecode: SystemDecoderMightHelp(format)));
        }

        try
        {
            // Scales the long edge to maxEdge without upscaling. For example, 4000×3000 at 176
            // gives 0.044, so the result is 176×132; 100×50 keeps scale 1.
            var scale = Math.Min(1.0, (double)maxEdge / Math.Max(source.Width, source.Height));
            // The Math.Max floor stops very thin images from rounding to zero, e.g. a 10000×10
            // image gives a height of 0.176, which rounds to 0 and is raised to 1.
            var targetWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            var targetHeight = Math.Max(1, (int)Math.Round(source.Height * scale));

            // The target is premultiplied Bgra8888, the layout the UI copies as-is; it takes width
            // × height × 4 bytes (176×132 gives 92,928).
            using var resized = new SKBitmap(new SKImageInfo(targetWidth, targetHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(resized))
            {
                // Clearing first keeps transparent source areas transparent instead of leaving
                // whatever the new buffer held.
                canvas.Clear(SKColors.Transparent);
                using var paint = new SKPaint { IsAntialias = true };
                // Drawing into the destination rect stretches the whole source onto the target
                // size in one pass.
                canvas.DrawBitmap(source, new SKRect(0, 0, targetWidth, targetHeight), paint);
            }

            // The pixels are copied into a managed array, so they outlive the resized bitmap once
            // it is disposed.
            var pixels = resized.GetPixelSpan().ToArray();
            diagnostics += $"；自带解码=成功 {targetWidth}x{targetHeight}";
            // The flag is true for the same three formats that SystemDecoderMightHelp accepts.
            return new ImagePreview(
                PreviewFailure.None, null, pixels, targetWidth, targetHeight,
                source.Width, source.Height, format,
                format is ImageFormatKind.Heic or ImageFormatKind.Avif or ImageFormatKind.Tiff,
                diagnostics);
        }
        catch (Exception ex)
        {
            diagnostics += $"；自带解码=缩放失败 {ex.GetType().Name}";
            // A failure while scaling returns NoDecoder directly, without a system fallback
            // attempt.
            return ImagePreview.Failed(PreviewFailure.NoDecoder,
                DecoderMessage(path, format, bytes.LongLength, ex.Message, srcWidth, srcHeight),
                diagnostics, format, srcWidth, srcHeight, systemDecoderMayDecode: SystemDecoderMightHelp(format));
        }
        finally
        {
            // The full-resolution source is freed on every path past the null check.
            source.Dispose();
        }
    }

    /// <summary>自带解码器救不了时，照 <see cref="SystemDecoderFallback"/> 给机器上已装的解码器一次机会。</summary>
    private static ImagePreview WithSystemFallback(string path, ImageFormatKind format, string diagnostics, ImagePreview bundledFailure)
    {
        // The fallback is tried only for HEIC, AVIF or TIFF, and only when a delegate is set.
        if (!SystemDecoderMightHelp(format) || SystemDecoderFallback is not { } fallback)
        {
            diagnostics += "；系统解码=未使用";
            // The record is copied with the extended diagnostics; the original failure object is
            // left unchanged.
            return bundledFailure with { Diagnostics = diagnostics };
        }

        try
        {
            var recovered = fallback(path, format);
            if (recovered is not null && recovered.Succeeded)
            {
                // The fallback's own preview is kept, but its diagnostics are replaced by the
                // trail built so far plus the success marker.
                return recovered with { Diagnostics = diagnostics + "；系统解码=成功" };
            }

            diagnostics += "；系统解码=失败";
        }
        catch (Exception ex)
        {
            // Exceptions from the fallback are caught and recorded, so Load still returns the
            // bundled failure.
            diagnostics += $"；系统解码=异常 {ex.GetType().Name}";
        }

        return bundledFailure with { Diagnostics = diagnostics };
    }

    /// <summary>
    /// 可选的系统解码器：自带解码器解不出 HEIC/AVIF/TIFF 时用它再试一次。
    /// </summary>
    public static Func<string, ImageFormatKind, ImagePreview?>? SystemDecoderFallback { get; set; }

    private static string NotAnImageMessage(string path, byte[] bytes)
    {
        // Shows the first four bytes as hex in the form "XX XX XX XX", or a placeholder for
        // shorter files.
        var head = bytes.Length >= 4
            ? string.Join(' ', bytes.Take(4).Select(b => b.ToString("X2")))
            : "(不足 4 字节)";
        return $"这不是一张图片：{FileName(path)}（文件头是 {head}，既不是 PNG 也不是 JPG/WEBP）。"
            + "文件可能改了扩展名、或者已经损坏。请重新选一张。";
    }

    private static string DecoderMessage(string path, ImageFormatKind format, long sizeBytes,
        string? reason, int srcWidth, int srcHeight)
    {
        // Size is shown in MB with two decimals; dimensions fall back to an "unknown size" text
        // when the header gave (0, 0).
        var size = $"{sizeBytes / 1024.0 / 1024.0:F2} MB";
        var dims = srcWidth > 0 && srcHeight > 0 ? $"{srcWidth}×{srcHeight}" : "尺寸未知";
        var hint = format switch
        {
            ImageFormatKind.Heic or ImageFormatKind.Avif
                => "这台机器没有 HEIC/AVIF 的解码扩展（Windows 上要单独装）。",
            ImageFormatKind.Tiff
                => "这台机器没有 TIFF 的解码器。",
            _ => "文件可能已经损坏。",
        };
        var extra = string.IsNullOrWhiteSpace(reason) ? string.Empty : $"（{reason}）";
        return $"这张图当前解不出：{FileName(path)} —— 文件头识别为 {FormatName(format)}（{dims}，{size}），{hint}{extra}"
            + "请用「画图」或手机相册把它**另存为 JPG/PNG/WEBP** 再选。";
    }

    /// <summary>
    /// Any exception from File.Exists counts as absent, so the file is reported as Missing rather
    /// than thrown.
    /// </summary>
    private static bool SafeExists(string nativePath)
    {
        try
        {
            return File.Exists(nativePath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>只读图片头信息拿原图尺寸，不解像素；读不出返回 (0, 0)。</summary>
    private static (int Width, int Height) TryReadDimensions(byte[] bytes)
    {
        try
        {
            // SKCodec reads only the header to get the size, without allocating full-resolution
            // pixels; a null codec or any exception yields (0, 0).
            using var stream = new SKMemoryStream(bytes);
            using var codec = SKCodec.Create(stream);
            return codec is null ? (0, 0) : (codec.Info.Width, codec.Info.Height);
        }
        catch (Exception)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// For a path ending in a separator, GetFileName returns empty, so the whole path is shown
    /// instead.
    /// </summary>
    public static string FileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "(空路径)";
        try
        {
            var name = Path.GetFileName(path);
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    /// <summary>
    /// The key holds the caller's path text, but metadata is read through the long-path form. If
    /// the file is missing, reading Length throws and the "?|?" key is used, so that result is
    /// cached apart from any later real file.
    /// </summary>
    private static string CacheKey(string path, int maxEdge)
    {
        try
        {
            // 读元数据同样走长路径形态
            var info = new FileInfo(NativePath(path));
            return $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{maxEdge}";
        }
        catch (Exception)
        {
            return $"{path}|?|?|{maxEdge}";
        }
    }
}
