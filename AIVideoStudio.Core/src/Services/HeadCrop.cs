/*
 * Derives cropped reference images from a model photo on the CPU with SkiaSharp: an enlarged head
 * close-up, tighter face or grooming crops, the front cell of a multi-view sheet, and body-only
 * images with the head removed. The deriving methods take a source path and a target directory,
 * write a JPEG there, and return its path or null, and a null tells the caller to fall back to the
 * uncropped image. Head placement first asks an IFaceBoxLocator (the one passed in, else the
 * static Faces) for the largest face and widens that box by up, down and side factors. When no
 * usable face is found, LocateHead takes over: it strips black bars, takes the background from the
 * top strip, and scans for the first wide subject run or a dark hair block. Derive and
 * DeriveFromSheetThumbnail return an existing non-empty output untouched, so each target directory
 * acts as a cache for its own crop settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.IO;
using System.Threading;
using SkiaSharp;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 头部特写（身份参考图）的本地派生。
///
/// <para>全身照的脸只有几十个像素，直接当身份参考，发给模型的是低分辨率人脸。把同一张模特图裁成头部特写、
/// 放大后再发，模型吃的是高分辨率、没有干扰的脸。</para>
///
/// <para><b>本地、免费</b>：纯 CPU 像素处理（找黑边 / 估底色 / 人脸框外扩），不起子进程，不联网，不调模型。</para>
///
/// <para><b>门控</b>：只作用于 <c>GenerationMode.Original</c>（模特换装），详见 <see cref="EnsureAppearance"/>。</para>
/// </summary>
public static class HeadCrop
{
    /// <summary>落盘文件名。</summary>
    public const string FileName = "auto-head.jpg";

    /// <summary>整颗头：从人脸框往上加 0.7×人脸框高。</summary>
    private const double HeadUpFactor = 0.7;

    /// <summary>下巴在人脸框下方这么多个人脸高度。</summary>
    private const double HeadDownFactor = 0.3;

    /// <summary>两侧各多出人脸宽度的这么多倍。超出图边就夹住。</summary>
    private const double HeadSideFactor = 0.65;

    /// <summary>最多放大这么多倍。</summary>
    private const double MaxUpscale = 3;

    /// <summary>
    /// Target long edge in pixels for the head close-up; smaller crops are enlarged toward it,
    /// capped by MaxUpscale.
    /// </summary>
    private const int OutputLongEdge = 1280;

    /// <summary>
    /// JPEG quality for the final crops; the intermediate face-detection copy and the front-panel
    /// cut are encoded at 92 instead.
    /// </summary>
    private const int JpegQuality = 90;

    /// <summary>底色判定容差：每通道与估计的底色相差 > 30 算人物。</summary>
    private const int BackgroundTolerance = 30;

    /// <summary>定位头部用的人脸检测器。为 null 时只能靠像素启发式退路。</summary>
    public static IFaceBoxLocator? Faces { get; set; }

    /// <summary>变体工作区下这张模特图的衍生物目录。形象图不是写回原位，而是这个子目录。</summary>
    public static string DirectoryFor(string modelImagePath)
    {
        // The stem is cut to 24 characters and a hash of the full path is appended, so long or
        // repeated names still map to distinct folders.
        var name = JobStore.SanitizeFileName(Path.GetFileNameWithoutExtension(modelImagePath));
        // Range slice keeps the first 24 characters; shorter names pass through unchanged.
        if (name.Length > 24) name = name[..24];
        // 同名图按绝对路径的哈希区分
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(modelImagePath.ToLowerInvariant()))).Substring(0, 8);
        // 形象图是长期共享产物，挂在 AppPaths.RootDirectory 下面
        return Path.Combine(AppPaths.RootDirectory, "prepared-head", name + "-" + hash);
    }

    /// <summary>没有形象图时本地现补一张，写回 <see cref="AIVideoStudio.Core.Models.JobRecord.AppearanceImagePath"/>。</summary>
    public static string? EnsureAppearance(AIVideoStudio.Core.Models.JobRecord job, string workDirectory, Action<string>? log = null)
    {
        // Any set VideoPresentation ends the call before the other gates are checked, so no head
        // crop is derived for such jobs.
        if (job.VideoPresentation.HasValue)
        {
            return null;
        }
        // 图像任务保留原片构图时不裁。
        if (job.TaskKind == JobTaskKind.Image && (job.ImagePreserveReferencePortrait || job.ImageGenerationContractVersion >= 2))
        {
            return null;
        }
        // 只有模特换装（Original）才派生头部特写。
        if (job.GenerationMode != AIVideoStudio.Core.Models.GenerationMode.Original)
        {
            return null;
        }
        // Reached only for Original-mode jobs, so this log line appears only where a crop would
        // otherwise have been attempted.
        if (!job.DeriveHeadCrop)
        {
            log?.Invoke("头部特写：任务要求不做任何处理（DeriveHeadCrop=false），直接发上传的原图。");
            return null;
        }
        // An appearance image that is already set and present on disk wins, and nothing is derived
        // or overwritten.
        if (!string.IsNullOrWhiteSpace(job.AppearanceImagePath) && File.Exists(job.AppearanceImagePath))
            return null;   // 已有形象图
        // Without a readable source image there is nothing to crop; the job is left as it is.
        if (string.IsNullOrWhiteSpace(job.ImagePath) || !File.Exists(job.ImagePath))
        {
            return null;
        }
        // Derive caches by workDirectory, so a second call for the same job returns the earlier
        // file without decoding again.
        var path = Derive(job.ImagePath, workDirectory, log);
        if (path != null)
        {
            // The job is written only on success, so a failed crop leaves AppearancePath empty and
            // later calls try again.
            job.AppearanceImagePath = path;
        }
        return path;
    }

    /// <summary>
    /// 探测用影像：jpg/png 照旧，其他格式解得开就转一张 jpg 写进 <paramref name="directory"/>
    /// （按内容哈希命名，已有就复用）。
    /// </summary>
    public static string PrepareForFaceDetection(string path, string directory)
    {
        // The extension test runs before any decoding, so files named .jpg, .jpeg or .png are
        // passed on as they are, whatever their real content.
        if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }
        try
        {
            using (var bitmap = DecodeBitmap(path))
            {
                // An image that cannot be decoded or has no pixels is handed back unchanged, and
                // the locator then sees the original file.
                if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
                {
                    return path;
                }
                Directory.CreateDirectory(directory);
                // The name comes from the first 20 hex characters of a SHA-256 over the file
                // bytes, so the same content converted twice reuses one JPEG even under different
                // source names.
                var stamp = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Substring(0, 20);
                var converted = Path.Combine(directory, "face-detect-" + stamp + ".jpg");
                // A zero-length file counts as missing, so a leftover empty file is rebuilt
                // instead of reused.
                if (File.Exists(converted) && new FileInfo(converted).Length > 0)
                {
                    return converted;
                }
                using var image = SKImage.FromBitmap(bitmap);
                using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 92);
                // A GUID in the temp name keeps concurrent conversions of the same file from
                // writing into one temp file.
                var temp = converted + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = File.Create(temp))
                    {
                        jpeg.SaveTo(stream);
                    }
                    // The converted file appears only complete, through a move from the temp file;
                    // the finally block removes the temp file if the move did not happen.
                    File.Move(temp, converted, overwrite: true);
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
                return converted;
            }
        }
        catch
        {
            // 转不了就照旧用原文件。
            return path;
        }
    }

    /// <summary>按路径解不开的影像再按字节给一次机会。</summary>
    internal static SKBitmap? DecodeBitmap(string path)
    {
        // The path overload is tried first; only when it yields null are the bytes read and
        // decoded again, and a read failure turns into null.
        var bitmap = SKBitmap.Decode(path);
        if (bitmap != null)
        {
            return bitmap;
        }
        try
        {
            return SKBitmap.Decode(File.ReadAllBytes(path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>外部形象图 → 裁同样的头部特写。
    /// 文件名只带形象图的哈希，换一张图就是新键。</summary>
    public static string? DeriveFaceOnly(string imagePath, string targetDirectory, Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        // The key hashes file content, so renaming the same image keeps hitting the same folder,
        // and an unreadable file makes the whole call return null.
        var key = SourceCacheKey(imagePath);
        if (key == null) return null;
        // The "-v2" suffix is part of the folder name, so these crops are kept apart from any
        // other output under the same key. Up 0.75, down 0.02 and side 0.55 give a frame with lots
        // of room above the face and almost none below the chin.
        return DeriveFromStandardSheet(imagePath, Path.Combine(targetDirectory, "face-only", key + "-v2"), log, faces,
            upFactor: 0.75, downFactor: 0.02, sideFactor: 0.55);
    }

    /// <summary>判面板不判构图。
    ///
    /// <para>图里检出 ≥3 张脸而且画幅横得成列（宽 ≥ 1.25×高），按六视图格处理；
    /// 竖图与解不开的图照旧整张走。</para></summary>
    public static bool IsLikelySixViewSheet(string imagePath)
    {
        // Any exception, from decoding or from the locator, counts as "not a sheet".
        try
        {
            using (var bitmap = DecodeBitmap(imagePath))
            {
                // 竖图直接判否，不送人脸检测。
                if (bitmap == null || bitmap.Width < bitmap.Height * 1.25)
                {
                    return false;
                }
                // Only the static Faces locator is used here; with none set, every image is
                // reported as not a sheet.
                var locator = Faces;
                if (locator == null)
                {
                    return false;
                }
                // A non-JPEG/PNG image is converted into the system temp folder for the locator;
                // three or more faces of any size count.
                return locator.Locate(PrepareForFaceDetection(imagePath, Path.GetTempPath())).Count >= 3;
            }
        }
        catch
        {
            return false;
        }
    }

    // 妆造参考：只要脸本身，框收得比头部特写紧。
    public static string? DeriveMakeupFace(string imagePath, string targetDirectory, Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        var key = SourceCacheKey(imagePath);
        if (key == null) return null;
        // Up 0.18, down 0.04 and side 0.28 keep little more than the face itself, against
        // 0.7/0.3/0.65 for the default head crop.
        return Derive(imagePath, Path.Combine(targetDirectory, "makeup-face", key), log, faces,
            upFactor: 0.18, downFactor: 0.04, sideFactor: 0.28);
    }

    /// <summary>
    /// Like DeriveMakeupFace but with the widest factors in this class, so the hair and the whole
    /// head stay in frame; cached under "grooming-head" per content key.
    /// </summary>
    public static string? DeriveGroomingHead(string imagePath, string targetDirectory, Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        var key = SourceCacheKey(imagePath);
        if (key == null) return null;
        return Derive(imagePath, Path.Combine(targetDirectory, "grooming-head", key), log, faces,
            // 发型要整颗头：上方、两侧、下侧都留得宽些。
            upFactor: 0.8, downFactor: 0.5, sideFactor: 0.75);
    }

    /// <summary>单态派生的缓存键：按来源图字节哈希。换了形象图才打断缓存。
    /// 内容哈希而不是路径：同一张图换了文件名也能命中。</summary>
    private static string? SourceCacheKey(string imagePath)
    {
        // Hashes the whole stream and keeps 16 hex characters; any open or read error returns
        // null, which its callers pass on as "no crop".
        try
        {
            using var stream = File.OpenRead(imagePath);
            // 16 hex characters is 64 bits of the SHA-256, short enough for folder names.
            return Convert.ToHexString(SHA256.HashData(stream)).Substring(0, 16);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>六视图模特图（2 行 × 3–4 列）先切出左上正面格再裁头；判不成六视图就整图 <see cref="Derive"/>。</summary>
    public static string? DeriveFromStandardSheet(
        string modelImagePath,
        string targetDirectory,
        Action<string>? log = null,
        IFaceBoxLocator? faces = null,
        double upFactor = HeadUpFactor,
        double downFactor = HeadDownFactor,
        double sideFactor = HeadSideFactor)
    {
        // A locator passed by the caller takes precedence over the static Faces.
        var locator = faces ?? Faces;
        if (locator == null)
        {
            // Without any locator the sheet cannot be checked, so the whole image goes to Derive,
            // which will also fall back to the pixel heuristic.
            return Derive(modelImagePath, targetDirectory, log, faces, upFactor, downFactor, sideFactor);
        }
        IReadOnlyList<FaceBox> boxes;
        // Detection runs on the original sheet (or its JPEG copy) before any decoding here; a
        // detector exception falls back to the whole image.
        try { boxes = locator.Locate(PrepareForFaceDetection(modelImagePath, targetDirectory)); }
        catch { return Derive(modelImagePath, targetDirectory, log, faces, upFactor, downFactor, sideFactor); }
        // Fewer than three faces cannot form a two-row grid of views.
        if (boxes.Count < 3)
        {
            // From here on the resolved locator is passed down, so Derive does not need to resolve
            // it again.
            return Derive(modelImagePath, targetDirectory, log, locator, upFactor, downFactor, sideFactor);
        }
        try
        {
            // Same landscape test as IsLikelySixViewSheet: width must be at least 1.25 times
            // height.
            using var source = SKBitmap.Decode(modelImagePath);
            if (source == null || source.Width < source.Height * 1.25)
            {
                return Derive(modelImagePath, targetDirectory, log, locator, upFactor, downFactor, sideFactor);
            }
            // 上下两排，按脸中心分排。
            var cut = source.Height / 2.0;
            // The top row is sorted left to right because CountSheetColumns compares neighbouring
            // centres and needs them in order.
            var top = boxes.Where(f => (f.Top + f.Bottom) / 2.0 < cut)
                .OrderBy(f => (f.Left + f.Right) / 2.0).ToList();
            // Faces are split by whether their centre lies above or below half the image height;
            // the bottom row is only counted.
            var bottom = boxes.Where(f => (f.Top + f.Bottom) / 2.0 >= cut).ToList();
            // For example, a 2400×1200 sheet with top-row centres 300, 900, 1500 and 2100 gives
            // four columns, so panels are 600 px wide.
            var columns = CountSheetColumns(top, source.Width);
            // 上排最右的脸要落在右半边。
            var rightHalfFace = top.Count > 0
                && (top[^1].Left + top[^1].Right) / 2.0 > source.Width * 0.5;
            // 第 0 列里要有脸（正面格）。
            var towExtremes = top.Any(f => (f.Left + f.Right) / 2.0 < (double)source.Width / columns);
            // The sheet test needs at least three top faces, at least one bottom face, three or
            // four columns, the rightmost top face in the right half, and a face inside the first
            // column. Any miss falls back to cropping the whole image.
            if (top.Count < 3 || bottom.Count < 1
                || columns is < 3 or > 4
                || !rightHalfFace || !towExtremes)
            {
                return Derive(modelImagePath, targetDirectory, log, locator, upFactor, downFactor, sideFactor);
            }
            // Integer division: 2400/4 gives 600, and any remainder pixels on the right are
            // ignored since only the top-left cell is cut.
            var panelWidth = source.Width / columns;
            var panelHeight = source.Height / 2;
            // Guards very small images, where the division leaves a zero-sized panel.
            if (panelWidth <= 0 || panelHeight <= 0)
            {
                return Derive(modelImagePath, targetDirectory, log, locator, upFactor, downFactor, sideFactor);
            }
            Directory.CreateDirectory(targetDirectory);
            // The front panel is rewritten on every run, but the final head crop goes to a "front"
            // subfolder, where Derive's cache check still applies.
            var panelPath = Path.Combine(targetDirectory, "front-panel.jpg");
            using var panel = new SKBitmap(panelWidth, panelHeight, isOpaque: false);
            // ExtractSubset reports failure as false rather than throwing, so that case is checked
            // explicitly.
            if (!source.ExtractSubset(panel, new SKRectI(0, 0, panelWidth, panelHeight)))
            {
                return Derive(modelImagePath, targetDirectory, log, locator, upFactor, downFactor, sideFactor);
            }
            // 落盘须原子：先写临时文件再替换。
            var temp = panelPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var panelImage = SKImage.FromBitmap(panel))
                using (var panelData = panelImage.Encode(SKEncodedImageFormat.Jpeg, 92))
                using (var stream = File.Create(temp))
                {
                    panelData.SaveTo(stream);
                    // Flushed before the stream is disposed and the file moved, so the rename sees
                    // the whole encoded image.
                    stream.Flush();
                }
                File.Move(temp, panelPath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
            log?.Invoke($"头部特写：{Path.GetFileName(modelImagePath)} 识别为 {columns} 列 × 2 行模特图"
                + $"（上排 {top.Count} 张脸、下排 {bottom.Count} 张），取左上正面格再裁头。");
            // Derive is run on the cut panel, so face detection and the head heuristic now see a
            // single view.
            return Derive(panelPath, Path.Combine(targetDirectory, "front"), log, locator, upFactor, downFactor, sideFactor);
        }
        catch (Exception ex)
        {
            log?.Invoke("头部特写：标准六视图正面格提取失败，回退整图：" + ex.Message);
            // Decoding or file errors while cutting the panel also end in a whole-image Derive, so
            // the caller still gets a head crop when one can be made.
            return Derive(modelImagePath, targetDirectory, log, locator, upFactor, downFactor, sideFactor);
        }
    }

    /// <summary>上排脸按横向中心排好序，相邻两脸中心相距超过图宽 8% 就算新的一列。</summary>
    private static int CountSheetColumns(IReadOnlyList<FaceBox> topFaces, int width)
    {
        // An empty top row gives zero columns, which the caller's 3-to-4 column check rejects.
        if (topFaces.Count == 0)
        {
            return 0;
        }
        // The gap threshold is 8% of the image width, at least 1 px; with width 2400 that is 192
        // px.
        var columnWidth = Math.Max(1, (int)Math.Round(width * 0.08));
        var count = 1;
        // Centres use integer division of pixel bounds, so half-pixel differences are dropped.
        var previousCenter = (topFaces[0].Left + topFaces[0].Right) / 2;
        foreach (var face in topFaces.Skip(1))
        {
            var center = (face.Left + face.Right) / 2;
            // Only the gap to the previous face counts: faces 100 px apart at width 2400 fall into
            // one column, and a chain of such small steps never opens a new one.
            if (center - previousCenter > columnWidth)
            {
                count++;
            }
            previousCenter = center;
        }
        return count;
    }
    public static string? Derive(
        string modelImagePath,
        string targetDirectory,
        Action<string>? log = null,
        IFaceBoxLocator? faces = null,
        double upFactor = HeadUpFactor,
        double downFactor = HeadDownFactor,
        double sideFactor = HeadSideFactor)
    {
        try
        {
            // A missing source returns null at once and leaves the target directory untouched.
            if (!File.Exists(modelImagePath))
            {
                return null;
            }
            #nullable disable
            var path = Path.Combine(targetDirectory, FileName);
            // The cache check only looks at file name and size, so new factors for the same target
            // directory still return the old crop; callers keep different settings in different
            // directories.
            if (File.Exists(path) && new FileInfo(path).Length > 0)
            {
                return path;
            }

            Directory.CreateDirectory(targetDirectory);
            // The decode source is prepared under a "source" subfolder of the target; later steps
            // use this prepared path, not the original.
            var locateSource = ImageCompressor.PrepareDecodeSource(
                modelImagePath, Path.Combine(targetDirectory, "source"), log);
            using var source = SKBitmap.Decode(locateSource);
            if (source == null)
            {
                log?.Invoke("头部特写：解不开 " + Path.GetFileName(modelImagePath) + "，跳过（退回「没有形象图」）。");
                return null;
            }
            // Detection runs on a JPEG/PNG version of the prepared source, and its coordinates are
            // applied to the bitmap decoded from that same source.
            var detected = TryFaceHeadBox(PrepareForFaceDetection(locateSource, targetDirectory), source, log, faces, upFactor, downFactor, sideFactor);
            HeadCrop.HeadBox head;
            if (detected is { } f)
            {
                // A detected box has no separate head measurement, so its own top, left and right
                // fill the diagnostic fields used by the log.
                head = new HeadBox(f.Left, f.Top, f.Width, f.Height, f.Top, f.Left, f.Right, Detected: true);
            }
            else
            {
                // Height over width; 1.45 means the figure stands tall enough for proportional
                // head guessing. A 1000×1200 image has aspect 1.20, so it is not cropped at all.
                var aspect = (double)source.Height / source.Width;
                if (aspect < 1.45)
                {
                    log?.Invoke($"头部特写：{Path.GetFileName(modelImagePath)} 没检到人脸，"
                        + $"且长宽比 {aspect:F2} < 1.45（短构图，靠比例裁不可靠），不做裁剪、"
                        + "身份参考用整张模特图。");
                    return null;
                }
                // LocateHead may return its proportional default box (Detected false); this path
                // still crops with it.
                head = LocateHead(source);
            }
            // Size is clamped to the image first, then the origin is limited so the rectangle
            // fits. A 500-wide box with left 800 on a 1000-wide image is shifted to left 500.
            var width = Math.Clamp(head.Width, 1, source.Width);
            var height = Math.Clamp(head.Height, 1, source.Height);
            var left = Math.Clamp(head.Left, 0, Math.Max(0, source.Width - width));
            var top = Math.Clamp(head.Top, 0, Math.Max(0, source.Height - height));

            // The target bitmap must match the rectangle size before ExtractSubset fills it.
            using var cropped = new SKBitmap(width, height, isOpaque: false);
            if (!source.ExtractSubset(cropped, new SKRectI(left, top, left + width, top + height)))
            {
                log?.Invoke("头部特写：裁剪失败，跳过（退回「没有形象图」）。");
                return null;
            }
            var longEdge = Math.Max(width, height);
            // For example, a 400×500 crop gives min(3, 1280/500 = 2.56), which yields a 1024×1280
            // output. A 200×300 crop is capped at 3×, giving 600×900. A crop with a long edge over
            // 1280 gets a factor below 1 and is copied as is, never reduced.
            var scale = Math.Min(MaxUpscale, OutputLongEdge / (double)longEdge);
            // Below 1.02 the gain is too small to be worth resampling, so the crop is copied. A
            // null from Resize also falls back to a copy.
            using var output = scale > 1.02
                ? cropped.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale))), new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? cropped.Copy()
                : cropped.Copy();
            // The dimensions are read before encoding so the log reports the real output size.
            var outputWidth = output!.Width;
            var outputHeight = output.Height;

            // 落盘先到临时文件、再原子替换。
            using var image = SKImage.FromBitmap(output);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
            // 进程标识 + GUID：并行派生时临时文件不会撞名。
            var temp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var stream = File.Create(temp))
                {
                    data.SaveTo(stream);
                }
                // MoveOverwrite retries briefly when the target is held open by another reader or
                // writer.
                MoveOverwrite(temp, path);
            }
            finally
            {
                // Cleans up the temp file only if the move did not consume it; errors during
                // cleanup are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }

            log?.Invoke($"头部特写：从 {Path.GetFileName(modelImagePath)}（{source.Width}×{source.Height}）裁出头部 —— "
                + $"头顶 y={head.DetectedTop}、横向 {head.DetectedLeft}..{head.DetectedRight}，"
                + $"裁 {width}×{height}（左 {left} 上 {top}）→ 放大 {scale:F2}× → {outputWidth}×{outputHeight}，落盘 {FileName}（本地裁剪，不花钱）。");
            return path;
            #nullable restore
        }
        catch (Exception ex)
        {
            // Any exception is logged and returns null, so callers treat it the same as "no crop".
            log?.Invoke("头部特写失败，退回「没有形象图」：" + ex.Message);
            return null;
        }
    }

    /// <summary>从「六视图缩略图」左上正面格直接切约 60%×90% 的正面头像，不下载原图。
    /// 切不出来（图异常 / 不是六视图横图）返回 null，调用方退回直接用模特图。</summary>
    public static string? DeriveFromSheetThumbnail(string thumbnailPath, string targetDirectory, Action<string>? log = null)
    {
        try
        {
            // The cache check runs before decoding, so a valid cached head skips all pixel work.
            if (!File.Exists(thumbnailPath)) return null;
            #nullable disable
            var path = Path.Combine(targetDirectory, "front-head-thumb.jpg");
            if (File.Exists(path) && new FileInfo(path).Length > 0) return path;

            using var source = SKBitmap.Decode(thumbnailPath);
            // Sizes below 120×80 or width/height under 1.45 are rejected; a 300×150 thumbnail
            // (ratio 2.0) passes.
            if (source == null || source.Width < 120 || source.Height < 80
                || (double)source.Width / source.Height < 1.45)
            {
                return null;   // 不是六视图横图
            }
            // The grid is assumed to be three columns and two rows. Traced for 300×150: cell 100,
            // rowCut 75, left 20, top 2, width 62, height 66.
            var cell = source.Width / 3;          // 第 1 列「正面」
            var rowCut = source.Height / 2;
            var left = (int)Math.Round(cell * 0.20);   // 跳过列内白边
            var top = (int)Math.Round(rowCut * 0.02);  // 跳过行内白边
            var width = (int)Math.Round(cell * 0.62);  // 约 60% 的正面头像（含头顶 + 大半面部）
            var height = (int)Math.Round(rowCut * 0.88); // 约 90%（留一点颈部）
            // Limits the crop so it cannot run past the right or bottom edge starting from left
            // and top.
            width = Math.Clamp(width, 1, source.Width - left);
            height = Math.Clamp(height, 1, source.Height - top);

            using var cropped = new SKBitmap(width, height, isOpaque: false);
            if (!source.ExtractSubset(cropped, new SKRectI(left, top, left + width, top + height))) return null;

            const double outputLongEdge = 160, maxUpscale = 3;   // 只把过小的头像放大到长边约 160px
            // For the 62×66 crop, the factor is min(3, 160/66 = 2.42) and the output is 150×160;
            // crops already 160 px or larger stay unscaled.
            var scale = Math.Min(maxUpscale, outputLongEdge / Math.Max(width, height));
            using var output = scale > 1.02
                ? cropped.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale))), new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? cropped.Copy()
                : cropped.Copy();
            #nullable restore

            // The target directory is created only after a crop exists, so a rejected thumbnail
            // leaves no empty folder.
            Directory.CreateDirectory(targetDirectory);
            using (var image = SKImage.FromBitmap(output!))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality))
            {
                // 进程标识 + GUID：并行派生时临时文件不会撞名。
                var temp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
                try
                {
                    using (var stream = File.Create(temp)) { data.SaveTo(stream); }
                    MoveOverwrite(temp, path);
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
            log?.Invoke($"模特选择器：从六视图缩略图裁出正面头像（{source.Width}×{source.Height} → {width}×{height}），不下载原图。");
            return path;
        }
        catch (Exception ex)
        {
            log?.Invoke("模特选择器快速头像失败，改用完整模特图：" + ex.Message);
            return null;
        }
    }

    /// <summary>只去掉头部与脸：裁掉人脸检测框的下巴（再往下留一点）以上；不打任何遮罩贴纸。
    /// 用作封面服装参考图：让模型看见同一身衣服的廓形，又不锁脸/发/发色。</summary>
    public static string? OutfitOnly(string modelImagePath, string targetDirectory, Action<string>? log = null, IFaceBoxLocator? faces = null, double belowChinFraction = 0.12)
    {
        try
        {
            if (!File.Exists(modelImagePath))
            {
                return null;
            }
            // This method uses no pixel fallback: without a locator no outfit image is made.
            var locator = faces ?? Faces;
            if (locator == null)
            {
                return null;
            }
            var locateSource = ImageCompressor.PrepareDecodeSource(
                modelImagePath, Path.Combine(targetDirectory, "source"), log);
            // The largest face by area is taken as the person; boxes without positive width and
            // height are dropped first.
            var box = locator.Locate(PrepareForFaceDetection(locateSource, targetDirectory))
                .Where(f => f.Width > 0 && f.Height > 0)
                .OrderByDescending(f => (long)f.Width * f.Height)
                .FirstOrDefault();
            // A box without positive width and height ends the call with null.
            if (box.Width <= 0 || box.Height <= 0)
            {
                return null;
            }
            using var source = SKBitmap.Decode(locateSource);
            if (source == null)
            {
                return null;
            }
            // 下巴 + 留白后切掉上半部分（头/脸/发）
            var cut = Math.Clamp(box.Bottom + (int)Math.Round(box.Height * Math.Clamp(belowChinFraction, 0, 0.5)), 0, source.Height - 1);
            var outHeight = source.Height - cut;
            // At least 35% of the height must remain: on a 1600-high image the cut at 424 leaves
            // 1176, well over 560.
            if (outHeight < source.Height * 0.35)
            {
                return null; // 只剩太小一截没意义
            }
            Directory.CreateDirectory(targetDirectory);
            var outPath = Path.Combine(targetDirectory, "outfit-only.jpg");
            using var outfit = new SKBitmap(source.Width, outHeight, isOpaque: false);
            // The strip spans the full width from the cut to the bottom edge.
            if (!source.ExtractSubset(outfit, new SKRectI(0, cut, source.Width, cut + outHeight)))
            {
                return null;
            }
            using (var image = SKImage.FromBitmap(outfit))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality))
            {
                var temp = outPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = File.Create(temp))
                    {
                        data.SaveTo(stream);
                    }
                    File.Move(temp, outPath, overwrite: true);
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
            log?.Invoke($"封面服装参考：从 {Path.GetFileName(modelImagePath)} 去掉头部与脸（裁 y={cut} 以下），只保留服装廓形。");
            return outPath;
        }
        catch (Exception ex)
        {
            log?.Invoke("封面服装参考去掉头部失败，改用整张参考图：" + ex.Message);
            return null;
        }
    }

    /// <summary>优先调人脸检测。取最大的那张脸，不当场裁剪、只把框往外扩成整颗头返回；
    /// 检测器不可用、没检到或脸太小（短边不足画面短边 3%）时返回 null，由 <see cref="LocateHead"/> 兜底。</summary>
    private static SKRectI? TryFaceHeadBox(string imagePath, SKBitmap source, Action<string>? log, IFaceBoxLocator? injected, double upFactor = HeadUpFactor, double downFactor = HeadDownFactor, double sideFactor = HeadSideFactor)
    {
        // The locator passed in wins over the static Faces; with neither, the caller moves on to
        // the heuristic.
        var locator = injected ?? Faces;
        if (locator == null)
        {
            return null;
        }
        IReadOnlyList<FaceBox> found;
        try
        {
            found = locator.Locate(imagePath);
        }
        catch (Exception ex)
        {
            log?.Invoke("头部特写：人脸检测失败（退回启发式）：" + ex.Message);
            return null;
        }
        // Sorting by area as long avoids int overflow for very large boxes; the first box is the
        // largest face.
        var candidates = found
            .Where(f => f.Width > 0 && f.Height > 0)
            .OrderByDescending(f => (long)f.Width * f.Height)
            .ToList();
        if (candidates.Count == 0)
        {
            log?.Invoke("头部特写：" + Path.GetFileName(imagePath) + " 没检到人脸（退回启发式）。");
            return null;
        }
        var face = candidates[0];
        var shortEdge = Math.Min(source.Width, source.Height);
        // For example, on a 2000×3000 image the face's short side must be at least 60 px, or it
        // counts as not found.
        if (Math.Min(face.Width, face.Height) < shortEdge * 0.03)
        {
            log?.Invoke($"头部特写：{Path.GetFileName(imagePath)} 检到的脸太小"
                + $"（{face.Width}×{face.Height}，短边不足画面短边的 3%），按没检到处理。");
            return null;
        }
        // Traced with default factors for a 200×250 face at (400,300): left 270 and right 730
        // (side 0.65 gives 130 each way), top 125 (up 0.7 gives 175), bottom 625 (down 0.3 gives
        // 75). The result is a 460×500 head box.
        var left = face.Left - (int)Math.Round(face.Width * sideFactor);
        var right = face.Right + (int)Math.Round(face.Width * sideFactor);
        var top = face.Top - (int)Math.Round(face.Height * upFactor);
        var bottom = face.Bottom + (int)Math.Round(face.Height * downFactor);
        // Left and top stay inside the image with at least one pixel to the right and below, and
        // right and bottom are kept between 1 and the image size.
        var box = new SKRectI(
            Math.Clamp(left, 0, source.Width - 1),
            Math.Clamp(top, 0, source.Height - 1),
            Math.Clamp(right, 1, source.Width),
            Math.Clamp(bottom, 1, source.Height));
        // A box under 2 px in either direction after clamping is treated as no detection.
        if (box.Width < 2 || box.Height < 2)
        {
            return null;
        }
        log?.Invoke($"头部特写：{Path.GetFileName(imagePath)} 人脸框 {face.Left},{face.Top} {face.Width}×{face.Height} → "
            + $"扩成整颗头 {box.Width}×{box.Height}（左 {box.Left} 上 {box.Top}）。");
        return box;
    }

    /// <summary>身份参考：优先用裁出的头部特写；裁不出来时退回模特图本身（<c>FromModelImage</c> = true）；
    /// 模特图不存在或解不开时 <c>Path</c> 为 null。</summary>
    public static FaceReference ResolveFaceReference(string modelImagePath, string targetDirectory, Action<string>? log = null)
    {
        // Three outcomes: a derived head (FromModelImage false), the model image itself (true), or
        // a null path when the file is missing or cannot be decoded.
        if (string.IsNullOrWhiteSpace(modelImagePath) || !File.Exists(modelImagePath))
        {
            log?.Invoke("身份参考：模特图不存在（" + modelImagePath + "），做不出身份参考。");
            return new FaceReference(null, false);
        }
        // Derive uses its default head factors here and caches in targetDirectory, so repeated
        // calls are cheap.
        var derived = Derive(modelImagePath, targetDirectory, log);
        if (!string.IsNullOrWhiteSpace(derived))
        {
            return new FaceReference(derived, false);
        }
        try
        {
            // Decoding is only used to check the file is a real image; the bitmap itself is
            // discarded.
            using var bitmap = SKBitmap.Decode(modelImagePath);
            if (bitmap == null)
            {
                log?.Invoke("身份参考：" + Path.GetFileName(modelImagePath) + " 解不开（不是有效图片），做不出身份参考。");
                return new FaceReference(null, false);
            }
            log?.Invoke("身份参考：没有单独的形象图，也没裁出头部特写 —— 改用模特图本身当身份参考 → " + modelImagePath
                + "（提示词里会写明：身份就是这张模特图里人物的脸，不要凭空生成新脸）");
            return new FaceReference(modelImagePath, true);
        }
        catch (Exception ex)
        {
            log?.Invoke("身份参考：探测 " + Path.GetFileName(modelImagePath) + " 时出错，做不出身份参考：" + ex.Message);
            return new FaceReference(null, false);
        }
    }

    /// <summary>覆盖式移动；目标被占用时最多重试 3 次，每次多等 40ms。</summary>
    private static void MoveOverwrite(string temp, string target)
    {
        // Up to four moves in total. The first three IOExceptions wait 40, 80 and 120 ms; a fourth
        // failure or any other exception type propagates to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(temp, target, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                Thread.Sleep(40 * attempt);
            }
        }
    }

    /// <summary>去头：从下巴往下裁，只留身体与服装。拼图（多栏）先只保留最瘦长的那一栏。
    /// 下巴优先按检到的最低那张脸定；没检到就按头顶 + 头宽×1.9 估。任何一步不可靠就返回 null（照原图发）。</summary>
    public static string? HideHead(string imagePath, string targetDirectory, Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        try
        {
            if (!File.Exists(imagePath))
            {
                return null;
            }
            // The bitmap and the face locator both use the prepared path, so face boxes and pixel
            // coordinates refer to the same image.
            var locateSource = ImageCompressor.PrepareDecodeSource(
                imagePath, Path.Combine(targetDirectory, "source"), log);
            using var source = SKBitmap.Decode(locateSource);
            if (source == null)
            {
                log?.Invoke("去头：解不开 " + Path.GetFileName(imagePath) + "，照原图发。");
                return null;
            }
            // DetectPanels returns an empty list unless at least two columns with a full-height
            // figure are found.
            var panels = DetectPanels(source);
            SKBitmap? panelBitmap = null;
            var panelNote = string.Empty;
            var panelLeft = -1;
            var panelRight = -1;
            var working = source;
            if (panels.Count >= 2)
            {
                // The panel with the smallest subject width-to-height ratio is kept, which favours
                // a full-length figure over a wide close-up.
                var slimmest = panels.OrderBy(p => p.SubjectAspect).First();
                // The panel keeps the full source height, so y coordinates inside it match the
                // source, and face y values need no shift.
                panelBitmap = new SKBitmap(slimmest.Right - slimmest.Left, source.Height, isOpaque: false);
                if (!source.ExtractSubset(panelBitmap, new SKRectI(slimmest.Left, 0, slimmest.Right, source.Height)))
                {
                    panelBitmap.Dispose();
                    panelBitmap = null;
                }
                else
                {
                    // From here on all measuring and cutting happens on working; panelLeft and
                    // panelRight remember where it sits in source x.
                    working = panelBitmap;
                    panelLeft = slimmest.Left;
                    panelRight = slimmest.Right;
                    panelNote = $"拼图：检测到 {panels.Count} 栏（"
                        + string.Join("、", panels.Select(p => $"x{p.Left}..{p.Right}"))
                        + $")，只保留最瘦长的那一栏 x{slimmest.Left}..{slimmest.Right}"
                        + "（其余栏整栏丢弃 —— 特写那一栏的脸又大又清楚，留着就会被照抄）→ ";
                    log?.Invoke($"去头：{Path.GetFileName(imagePath)} {panelNote.TrimEnd(' ', '→')}。");
                }
            }
            try
            {
                var head = LocateHead(working);
                // This path relies only on the pixel heuristic for the head top; a proportional
                // default box is not accepted.
                if (!head.Detected)
                {
                    log?.Invoke("去头：" + Path.GetFileName(imagePath) + " 没认出头顶（像素判据未命中），照原图发（由提示词那条身份规则兜底）。");
                    return null;
                }
                var headWidth = head.DetectedRight - head.DetectedLeft;
                // A head narrower than 4% of the working width is treated as unreliable; on a 600
                // px panel that means under 24 px.
                if (headWidth < working.Width * 0.04)
                {
                    log?.Invoke($"去头：{Path.GetFileName(imagePath)} 量到的头宽只有 {headWidth} px，不敢动，照原图发。");
                    return null;
                }
                // Only the faces argument is used here, not the static Faces. Faces whose centre
                // falls outside the kept panel are dropped, using source x coordinates.
                var detectedFaces = (faces?.Locate(locateSource) ?? Array.Empty<FaceBox>())
                    .Where(f => f.Height > 0 && f.Width > 0)
                    .Where(f => panelLeft < 0 || ((f.Left + f.Right) / 2 >= panelLeft && (f.Left + f.Right) / 2 <= panelRight))
                    .ToList();
                int chin;
                string chinNote;
                if (detectedFaces.Count > 0)
                {
                    // The lowest face is used so that no chin is left in the image; 1/4 of its
                    // height (at least 4 px) is added below it. A face at bottom 500 with height
                    // 160 gives chin 540.
                    var lowest = detectedFaces.OrderByDescending(f => f.Bottom).First();
                    chin = lowest.Bottom + Math.Max(4, lowest.Height / 4);
                    chinNote = $"检测到 {detectedFaces.Count} 张脸，按最低那张 y{lowest.Top}..{lowest.Bottom}（x{lowest.Left}..{lowest.Right}）→ 下巴 ≈ {chin}";
                }
                else
                {
                    // Without faces, the chin is estimated from the head width: top 120 with head
                    // width 90 gives 120 + 171 = 291.
                    chin = head.DetectedTop + (int)(headWidth * 1.9);
                    chinNote = $"没检测到脸（检测器 {(faces == null ? "不可用" : "没命中")}），"
                        + $"退回 头顶 + 头宽×1.9 = {chin}";
                }
                if (chin <= 0 || chin >= working.Height)
                {
                    log?.Invoke($"去头：{Path.GetFileName(imagePath)} 算出的下巴 y={chin} 出界，照原图发。");
                    return null;
                }
                var remaining = working.Height - chin;
                // At least 30% of the height must remain below the chin; if less, the photo is not
                // a full-length shot and is sent as is.
                if (remaining < working.Height * 0.3)
                {
                    log?.Invoke($"去头：{Path.GetFileName(imagePath)} 去掉头后只剩 {remaining}/{working.Height} 像素"
                        + "（不足 30%，本来就不是全身照），照原图发。");
                    return null;
                }
                var name = Path.GetFileNameWithoutExtension(imagePath);
                Directory.CreateDirectory(targetDirectory);
                // The output name follows the source stem with no content key, so a later call for
                // a file of the same name replaces it.
                var outPath = Path.Combine(targetDirectory, name + "-nohead.jpg");
                using var body = new SKBitmap(working.Width, remaining, isOpaque: false);
                if (!working.ExtractSubset(body, new SKRectI(0, chin, working.Width, chin + remaining)))
                {
                    log?.Invoke("去头：" + Path.GetFileName(imagePath) + " 裁剪失败，照原图发。");
                    return null;
                }
                using (var image = SKImage.FromBitmap(body))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality))
                using (var stream = File.Create(outPath))
                {
                    data.SaveTo(stream);
                }
                log?.Invoke($"去头：{panelNote}{Path.GetFileName(imagePath)}（{source.Width}×{source.Height}）"
                    + $"头顶 y={head.DetectedTop}、头宽 {headWidth} → {chinNote} → 从下巴往下裁，"
                    + $"输出 {working.Width}×{remaining} → {Path.GetFileName(outPath)}（本地裁剪，不花钱；脸与头发只留形象图那一份）。");
                return outPath;
            }
            finally
            {
                // The temporary panel bitmap is disposed on every exit from the inner block,
                // including early returns.
                panelBitmap?.Dispose();
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("去头失败，照原图发：" + ex.Message);
            return null;
        }
    }

    /// <summary>用头框左右两侧的取样均值逐行填满头框，返回填了多少行。</summary>
    private static int FillHeadMask(SKBitmap image, int left, int top, int right, int bottom)
    {
        if (right <= left || bottom <= top)
        {
            return 0;
        }
        var painted = 0;
        for (var y = top; y <= bottom; y++)
        {
            // 头框两侧取样、均值当底色
            int rs = 0, gs = 0, bs = 0;
            var leftCount = 0;
            foreach (var sampleX in new[] { left - 6, left - 3, right + 3, right + 6 })
            {
                if (sampleX < 0 || sampleX >= image.Width)
                {
                    continue;
                }
                var edge = image.GetPixel(sampleX, y);
                rs += edge.Red; gs += edge.Green; bs += edge.Blue;
                leftCount++;
            }
            if (leftCount == 0)
            {
                continue;
            }
            var fill = new SKColor((byte)(rs / leftCount), (byte)(gs / leftCount), (byte)(bs / leftCount));
            for (var x = left; x <= right; x++)
            {
                image.SetPixel(x, y, fill);
            }
            painted++;
        }
        return painted;
    }

    /// <summary>把拼图拆成独立纵栏：按列统计主体像素占比，连续的主体列成一段，段间空隙至少图宽 1%。
    /// 不足两栏返回空表。</summary>
    private static List<Panel> DetectPanels(SKBitmap source)
    {
        #nullable disable
        var panels = new List<Panel>();
        var pixels = source.Pixels;
        var width = source.Width;
        var height = source.Height;
        // Both bars are measured first so the background sample and the column statistics cover
        // only the picture area.
        var top = TopBlackBar(pixels, width, height);
        var bottom = height - BottomBlackBar(pixels, width, height);
        var contentHeight = Math.Max(1, bottom - top);
        var background = TopStripBackground(pixels, width, top, contentHeight);

        // Rows are sampled every 4th, so the number of samples per column is about
        // contentHeight/4; rowFraction is the share of those that differ from the background.
        var sampleRows = Math.Max(1, contentHeight / 4);
        var rowFraction = new double[width];
        for (var x = 0; x < width; x++)
        {
            var hits = 0;
            for (var row = top; row < bottom; row += 4)
            {
                if (IsSubject(pixels[row * width + x], background))
                {
                    hits++;
                }
            }
            rowFraction[x] = (double)hits / sampleRows;
        }

        // Example width 2000: a segment ends after a 20-column run of columns with under 2%
        // subject, and segments narrower than 240 px are dropped.
        var minGap = Math.Max(4, (int)(width * 0.01));
        var segments = new List<(int Left, int Right)>();
        var segmentLeft = -1;
        var gapRun = 0;
        for (var x = 0; x < width; x++)
        {
            if (rowFraction[x] >= 0.02)
            {
                // A segment starts at its first inked column and keeps that start until it is
                // closed.
                segmentLeft = segmentLeft < 0 ? x : segmentLeft;
                gapRun = 0;
            }
            else if (segmentLeft >= 0 && ++gapRun >= minGap)
            {
                // x minus gapRun is the last column that still had subject pixels, so the trailing
                // gap is excluded.
                segments.Add((segmentLeft, x - gapRun));
                segmentLeft = -1;
                gapRun = 0;
            }
        }
        // A segment still open at the right edge is closed there.
        if (segmentLeft >= 0)
        {
            segments.Add((segmentLeft, width - 1));
        }

        // 过细的墨迹（引导线、设计标注）不是面板。
        segments = segments.Where(s => s.Right - s.Left >= width * 0.12).ToList();
        if (segments.Count < 2)
        {
            return panels;
        }

        foreach (var (fromX, toX) in segments)
        {
            var top2 = int.MaxValue; var bottom2 = int.MinValue;
            var left2 = int.MaxValue; var right2 = int.MinValue;
            // The subject bounds within each segment are found on a 2-pixel grid, which halves
            // precision but cuts work by about four times.
            for (var y = top; y < bottom; y += 2)
            {
                for (var x = fromX; x <= toX; x += 2)
                {
                    if (!IsSubject(pixels[y * width + x], background))
                    {
                        continue;
                    }
                    top2 = Math.Min(top2, y); bottom2 = Math.Max(bottom2, y);
                    left2 = Math.Min(left2, x); right2 = Math.Max(right2, x);
                }
            }
            // A figure must span at least 0.3 of the content height (through HeadDownFactor) to
            // count as a panel.
            if (bottom2 <= top2 || right2 <= left2 || bottom2 - top2 < contentHeight * HeadDownFactor)
            {
                continue;  // 人物不足画面高度三成 → 不算面板
            }
            panels.Add(new Panel(fromX, toX, top2, bottom2, left2, right2));
        }
        // Fewer than two valid panels after the height test also yields an empty list, so callers
        // only branch on Count >= 2.
        return panels.Count < 2 ? new List<Panel>() : panels;
        #nullable restore
    }

    /// <summary>诊断用：逐行记下主体连续段长度与最大暗块，帮助判断 LocateHead 的判据是否成立。</summary>
    public static string DescribeWidthProfile(string imagePath)
    {
        // Diagnostic only: it returns text describing why the head heuristic did or did not fire,
        // and leaves no files behind.
        if (!File.Exists(imagePath))
        {
            return $"{imagePath} 不存在";
        }
        using var source = SKBitmap.Decode(imagePath);
        if (source == null)
        {
            return Path.GetFileName(imagePath) + " 解不开";
        }
        var pixels = source.Pixels;
        var width = source.Width;
        var height = source.Height;
        var top = TopBlackBar(pixels, width, height);
        var bottom = height - BottomBlackBar(pixels, width, height);
        var contentHeight = Math.Max(1, bottom - top);
        var background = TopStripBackground(pixels, width, top, contentHeight);
        var detected = LocateHead(source);
        var headWidth = Math.Max(1, detected.DetectedRight - detected.DetectedLeft);
        // Runs are measured from the centre of the detected head, or from the image centre when
        // nothing was found.
        var centre = detected.DetectedLeft > 0 ? (detected.DetectedLeft + detected.DetectedRight) / 2 : width / 2;
        var builder = new System.Text.StringBuilder();
        builder.Append($"{Path.GetFileName(imagePath)} {width}×{height}："
            + $"画面区 {top}..{bottom}，"
            + $"检出头顶 y={detected.DetectedTop}、头宽 {headWidth}（检出={detected.Detected}）\n");
        // Starts 20 rows above the head top, or at the content top, and steps by 4% of the content
        // height, at least one row.
        for (var row = Math.Max(top, detected.DetectedTop - 20); row < bottom; row += Math.Max(1, (int)(contentHeight * 0.04)))
        {
            var centreRun = CentreRun(pixels, width, row, centre, background);
            // The dark threshold is the midpoint between darkest and median luma, as in
            // FindDarkHead; the sample count is doubled to roughly pixels, since samples are 2 px
            // apart.
            var longestDark = LongestDarkRun(pixels, width, row, (int)(width * 0.2), (int)(width * 0.8), (DarkestLuma(pixels, width, top, bottom) + MedianLuma(pixels, width, top, bottom)) / 2).Length * 2;
            // The marker flags rows where the subject has widened to 1.6 head widths, a sign that
            // the scan has reached the shoulders.
            var verdict = centreRun >= headWidth * 1.6 ? " ← 主体连续段已 ≥1.6×头宽" : string.Empty;
            builder.Append($"  y={row,5}（{(row - top) * 100.0 / contentHeight,5:F1}%）主体段 {centreRun,4} px"
                + $"｜暗块 {longestDark,4} px{verdict}\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Grows left and right from the centre in 2-pixel steps and stops after two misses in a row;
    /// returns the span in pixels, 0 if the centre is background.
    /// </summary>
    private static int CentreRun(SKColor[] pixels, int width, int row, int centre, SKColor background)
    {
        var offset = row * width;
        var left = centre;
        var misses = 0;
        for (var x = centre; x >= 0; x -= 2)
        {
            if (IsSubject(pixels[offset + x], background)) { left = x; misses = 0; }
            else if (++misses > 1) break;
        }
        var right = centre;
        misses = 0;
        for (var x = centre; x < width; x += 2)
        {
            if (IsSubject(pixels[offset + x], background)) { right = x; misses = 0; }
            else if (++misses > 1) break;
        }
        return Math.Max(0, right - left);
    }

    /// <summary>
    /// Scans on an 8-pixel grid; 255 comes back when no sample exists.
    /// </summary>
    private static int DarkestLuma(SKColor[] pixels, int width, int contentTop, int contentBottom)
    {
        var darkest = 255;
        for (var row = contentTop; row < contentBottom; row += 8)
        {
            for (var x = 0; x < width; x += 8)
            {
                var luma = Luma(pixels[row * width + x]);
                if (luma < darkest) darkest = luma;
            }
        }
        return darkest;
    }

    /// <summary>画面亮度的中位数（下采样）。头部高光是极少数的像素，中位数排除得掉。</summary>
    private static int MedianLuma(SKColor[] pixels, int width, int contentTop, int contentBottom)
    {
        // Sampled on the same 8-pixel grid as DarkestLuma, so the two values are comparable.
        var samples = new List<int>();
        for (var row = contentTop; row < contentBottom; row += 8)
        {
            for (var x = 0; x < width; x += 8)
            {
                samples.Add(Luma(pixels[row * width + x]));
            }
        }
        if (samples.Count == 0)
        {
            // 128, mid-grey, stands in when the content area yields no samples.
            return 128;
        }
        samples.Sort();
        return samples[samples.Count / 2];
    }

    /// <summary>像素启发式：去掉上下黑边、取顶部底色，自上而下找第一行够宽的主体段当头顶，
    /// 量出头宽后按比例框出头部特写；白底判据不成立时退到黑发暗块判据，都不成立就给一个按比例的兜底框（Detected = false）。</summary>
    private static HeadBox LocateHead(SKBitmap source)
    {
        var pixels = source.Pixels;
        var width = source.Width;
        var height = source.Height;

        var top = TopBlackBar(pixels, width, height);
        var bottom = height - BottomBlackBar(pixels, width, height);
        var contentHeight = Math.Max(1, bottom - top);
        var background = TopStripBackground(pixels, width, top, contentHeight);

        // The minimum run is 3% of the width in samples (at least 6). Samples are 2 px apart, so
        // at width 1000 the 30-sample limit needs about 60 px of subject.
        var headWidth = Math.Max(6, (int)(width * 0.06 / 2));   // 主体连续段至少要这么宽才算「头」
        var headTop = -1;
        // Scanning starts at 6% of the content height to skip edge noise and stops at 65% (via
        // HeadSideFactor).
        for (var row = top + (int)(contentHeight * 0.06); row < top + (int)(contentHeight * HeadSideFactor); row += 2)
        {
            if (LongestRun(pixels, width, row, background) >= headWidth)
            {
                headTop = row;
                break;
            }
        }

        // The head width is measured over a band max(12, 10% of content height) rows deep below
        // the head top.
        var stepCount = Math.Max(12, (int)(contentHeight * 0.10));
        var headLeft = int.MaxValue;
        var headRight = int.MinValue;
        if (headTop >= 0)
        {
            for (var row = headTop; row < Math.Min(height, headTop + stepCount); row += 2)
            {
                for (var x = 0; x < width; x += 2)
                {
                    if (IsSubject(pixels[row * width + x], background))
                    {
                        headLeft = Math.Min(headLeft, x);
                        headRight = Math.Max(headRight, x);
                    }
                }
            }
        }

        // 头宽给个合理区间：太窄说明取到了瞳孔或衣服纽扣，太宽说明取到了肩膀。
        var headSpan = headRight > headLeft ? headRight - headLeft : 0;
        // A first-pass head counts only if its span is 6%–45% of the width and its top lies 4%–55%
        // into the content.
        var headTopInRange = headTop >= 0 && headSpan >= width * 0.06 && headSpan <= width * 0.45
            && headTop >= top + contentHeight * 0.04 && headTop <= top + contentHeight * 0.55;
        // The dark-hair search runs only when the light-background result failed; its top row is
        // not checked against the 4%–55% range again.
        if (!headTopInRange && FindDarkHead(pixels, width, top, contentHeight, out var darkTop, out var darkLeft, out var darkRight))
        {
            // 白底图的判据不成立、只剩黑发的判据可用。
            (headTop, headLeft, headRight) = (darkTop, darkLeft, darkRight);
            headSpan = headRight - headLeft;
            headTopInRange = headSpan >= width * 0.06 && headSpan <= width * 0.45;
        }
        if (!headTopInRange)
        {
            // Default box: 40% of width starting at 30%, and 34% of content height starting at
            // 10%. DetectedTop/Left/Right are -1 and Detected is false.
            var defaultWidth = (int)(width * 0.4);
            var defaultHeight = (int)(contentHeight * 0.34);
            var defaultLeft = (int)(width * HeadDownFactor);
            var defaultTop = top + (int)(contentHeight * 0.10);
            return new HeadBox(defaultLeft, defaultTop, defaultWidth, defaultHeight, -1, -1, -1, Detected: false);
        }

        // 宽度按头宽比例放大；高度按头宽与扫描段高度估。
        var center = (headLeft + headRight) / 2;
        // Traced at width 1000 and content height 2000 with a 150 px span: width 285 (range
        // 220..620), step band 200, height 240 + 180 = 420 (range 360..920).
        var outputWidth = (int)Math.Round(headSpan * 1.9);
        outputWidth = Math.Clamp(outputWidth, (int)(width * 0.22), (int)(width * 0.62));
        var outputHeight = (int)Math.Round(headSpan * 1.6 + stepCount * 0.9);
        outputHeight = Math.Clamp(outputHeight, (int)(contentHeight * 0.18), (int)(contentHeight * 0.46));
        var left = center - outputWidth / 2;
        // The box starts 6% of its height above the head top, so the crown is not cut off.
        var topEdge = headTop - (int)(outputHeight * 0.06);
        return new HeadBox(
            Math.Clamp(left, 0, Math.Max(0, width - outputWidth)),
            Math.Clamp(topEdge, 0, Math.Max(0, height - outputHeight)),
            outputWidth,
            outputHeight,
            headTop,
            headLeft,
            headRight,
            Detected: true);
    }

    /// <summary>黑发退路：画面里有明显的深色块时，在中间 60% 的宽度里自上而下找第一段够宽的暗块当头顶，
    /// 再往下扫一段量出头发的左右边。</summary>
    private static bool FindDarkHead(SKColor[] pixels, int width, int contentTop, int contentHeight, out int headTop, out int left, out int right)
    {
        headTop = -1; left = -1; right = -1;
        // This is the full bitmap height, derived from the pixel count, and it bounds every row
        // index below.
        var contentBottom = pixels.Length / Math.Max(1, width);
        var samples = new List<int>();
        for (var row = contentTop; row < Math.Min(contentBottom, contentTop + contentHeight); row += 4)
        {
            for (var x = 0; x < width; x += 4)
            {
                samples.Add(Luma(pixels[row * width + x]));
            }
        }
        // Under 64 samples the darkest and median values are too noisy to set a threshold.
        if (samples.Count < 64)
        {
            return false;
        }
        samples.Sort();
        var darkest = samples[0];
        var medianLuma = samples[samples.Count / 2];
        var threshold = (darkest + medianLuma) / 2;
        // The median must be at least 40 luma above the darkest sample; a flat or bright image has
        // no hair-like block.
        if (medianLuma - darkest < 40)
        {
            return false;   // 没有明显的深色块（黑发）
        }
        var searchLeft = (int)(width * 0.2);
        var searchRight = (int)(width * 0.8);
        // At width 1000 the search band is 600 px, giving a minimum run of 18 samples, about 36
        // px.
        var needWidth = Math.Max(6, (int)((searchRight - searchLeft) * 0.06 / 2));
        for (var row = contentTop + (int)(contentHeight * 0.03); row < contentTop + (int)(contentHeight * 0.6); row += 2)
        {
            var (runLength, runLeft, runRight) = LongestDarkRun(pixels, width, row, searchLeft, searchRight, threshold);
            if (runLength < needWidth)
            {
                continue;
            }
            // 只收离暗块两端不超过图宽 6% 的暗像素，量出头发的左右边。
            var side = (int)(width * 0.25);
            var margin = (int)(width * 0.06);
            var searchFromX = Math.Max(0, runLeft - side);
            var searchToX = Math.Min(width, runRight + side);
            var scanRows = Math.Max(12, (int)(contentHeight * 0.1));
            var darkLeft = int.MaxValue;
            var darkRight = int.MinValue;
            for (var dy = row; dy < Math.Min(contentBottom, row + scanRows); dy += 2)
            {
                for (var x = searchFromX; x < searchToX; x += 2)
                {
                    if (Luma(pixels[dy * width + x]) <= threshold && x >= runLeft - margin && x <= runRight + margin)
                    {
                        darkLeft = Math.Min(darkLeft, x);
                        darkRight = Math.Max(darkRight, x);
                    }
                }
            }
            // The first qualifying row decides: if its band yields no width, the method gives up
            // rather than trying lower rows.
            if (darkRight <= darkLeft)
            {
                return false;
            }
            headTop = row;
            left = darkLeft;
            right = darkRight;
            return true;
        }
        return false;
    }

    /// <summary>一行里暗色内容的最长连续段（容忍单个采样点的裂缝）。
    /// 返回的 Length 按采样点计。</summary>
    private static (int Length, int Left, int Right) LongestDarkRun(SKColor[] pixels, int width, int row, int x0, int x1, int threshold)
    {
        var offset = row * width;
        var best = 0;
        int bestLeft = -1, bestRight = -1;
        var run = 0;
        var runLeft = -1;
        var miss = 0;
        for (var x = x0; x < x1; x += 2)
        {
            // One missed sample is bridged and counted into the length (run += miss + 1); a second
            // miss in a row resets the run.
            if (Luma(pixels[offset + x]) <= threshold)
            {
                runLeft = run == 0 ? x : runLeft;
                run += miss + 1;
                miss = 0;
                if (run > best)
                {
                    best = run; bestLeft = runLeft; bestRight = x;
                }
            }
            else if (++miss > 1)
            {
                run = 0; miss = 0; runLeft = -1;
            }
        }
        return (best, bestLeft, bestRight);
    }

    /// <summary>
    /// Integer Rec. 601 luma weights (0.299, 0.587, 0.114), giving 0..255.
    /// </summary>
    private static int Luma(SKColor c) => (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000;

    private static int TopBlackBar(SKColor[] pixels, int width, int height)
    {
        // A bar may cover at most a quarter of the height; rows are tested two at a time.
        var limit = (int)(height * 0.25);
        var row = 0;
        while (row < limit && IsBlackBarRow(pixels, width, row))
        {
            row += 2;
        }
        // Returns the first row below the bar, which callers use as the content top.
        return Math.Min(row, limit);
    }

    private static int BottomBlackBar(SKColor[] pixels, int width, int height)
    {
        var limit = (int)(height * 0.25);
        // Walks upward from the last row; the result is the bar height in rows, also capped at a
        // quarter.
        var row = height - 1;
        while (row > height - limit && IsBlackBarRow(pixels, width, row))
        {
            row -= 2;
        }
        return Math.Min(height - 1 - row, limit);
    }

    private static bool IsBlackBarRow(SKColor[] pixels, int width, int row)
    {
        var offset = row * width;
        var samples = 0;
        var dark = 0;
        for (var x = 0; x < width; x += 8)
        {
            samples++;
            var p = pixels[offset + x];
            if (p.Red < 40 && p.Green < 40 && p.Blue < 40)
            {
                dark++;
            }
        }
        // A row is bar when at least 98% of its samples (every 8th pixel) are under 40 in all
        // three channels.
        return samples > 0 && dark >= samples * 0.98;
    }

    /// <summary>底色：内容区顶端 4% 的行、每 8 像素取样，逐通道取中位数。</summary>
    private static SKColor TopStripBackground(SKColor[] pixels, int width, int contentTop, int contentHeight)
    {
        // Per-channel medians make the estimate ignore a figure or logo that covers only part of
        // the top strip.
        byte Median(List<SKColor> all, Func<SKColor, byte> pick)
        {
            var values = all.Select(pick).OrderBy(v => v).ToArray();
            return values[values.Length / 2];
        }

        // The strip is 4% of the content height, at least one row, sampled every 8 pixels.
        var rows = Math.Max(1, (int)(contentHeight * 0.04));
        var height = pixels.Length / Math.Max(1, width);
        var samples = new List<SKColor>(rows * (width / 8 + 1));
        for (var row = contentTop; row < Math.Min(height, contentTop + rows); row++)
        {
            for (var x = 0; x < width; x += 8)
            {
                samples.Add(pixels[row * width + x]);
            }
        }
        if (samples.Count == 0)
        {
            // White is the default when the strip has no rows inside the image.
            return SKColors.White;
        }
        return new SKColor(
            Median(samples, c => c.Red),
            Median(samples, c => c.Green),
            Median(samples, c => c.Blue));
    }

    /// <summary>
    /// Same gap rule as LongestDarkRun, but it tests difference from the background instead of
    /// darkness; the result is in samples, 2 px apart.
    /// </summary>
    private static int LongestRun(SKColor[] pixels, int width, int row, SKColor background)
{
        var offset = row * width;
        var best = 0;
        var run = 0;
        var misses = 0;
        for (var x = 0; x < width; x += 2)
        {
            if (IsSubject(pixels[offset + x], background))
            {
                run += misses + 1;
                misses = 0;
                if (run > best)
                {
                    best = run;
                }
            }
            else
            {
                if (++misses > 1)
                {
                    run = 0;
                    misses = 0;
                }
            }
        }
        return best;
    }

    /// <summary>估计底色：图片四角各取一块、求平均。</summary>
    private static SKColor EstimateBackground(SKBitmap source)
    {
        var patch = Math.Max(4, Math.Min(source.Width, source.Height) / 20);
        long r = 0, g = 0, b = 0, n = 0;
        void Sample(int x0, int y0)
        {
            for (var y = y0; y < Math.Min(source.Height, y0 + patch); y++)
            {
                for (var x = x0; x < Math.Min(source.Width, x0 + patch); x++)
                {
                    var p = source.GetPixel(x, y);
                    r += p.Red; g += p.Green; b += p.Blue; n++;
                }
            }
        }
        Sample(0, 0);
        Sample(Math.Max(0, source.Width - patch), 0);
        Sample(0, Math.Max(0, source.Height - patch));
        Sample(Math.Max(0, source.Width - patch), Math.Max(0, source.Height - patch));
        if (n == 0)
        {
            return SKColors.White;
        }
        return new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    private static bool IsSubject(SKColor pixel, SKColor background)
    {
        // The largest single-channel difference is used. Against background (250,250,250), pixel
        // (215,240,245) differs by 35 in red and counts as subject; (225,230,235) differs by at
        // most 25 and does not.
        var delta = Math.Max(Math.Abs(pixel.Red - background.Red),
            Math.Max(Math.Abs(pixel.Green - background.Green), Math.Abs(pixel.Blue - background.Blue)));
        return delta > BackgroundTolerance;
    }

    /// <summary>诊断用：记录检测到的头部特写框。一行说清楚裁剪的依据。</summary>
    public static string DescribeDetection(string imagePath)
    {
        // Diagnostic: repeats the first scan stage of LocateHead to expose its intermediate
        // values, then reports the final box from LocateHead itself.
        if (!File.Exists(imagePath))
        {
            return imagePath + " 不存在";
        }
        using var source = SKBitmap.Decode(imagePath);
        if (source == null)
        {
            return Path.GetFileName(imagePath) + " 解不开";
        }
        var pixels = source.Pixels;
        var width = source.Width;
        var height = source.Height;
        var top = TopBlackBar(pixels, width, height);
        var bottom = height - BottomBlackBar(pixels, width, height);
        var contentHeight = Math.Max(1, bottom - top);
        var background = TopStripBackground(pixels, width, top, contentHeight);
        var headWidth = Math.Max(6, (int)(width * 0.06 / 2));
        var headTop = -1;
        var scanFrom = top + (int)(contentHeight * 0.06);
        var scanTo = top + (int)(contentHeight * HeadSideFactor);
        for (var row = scanFrom; row < scanTo; row += 2)
        {
            if (LongestRun(pixels, width, row, background) >= headWidth)
            {
                headTop = row;
                break;
            }
        }
        var searchHeight = Math.Max(12, (int)(contentHeight * 0.1));
        var headLeft = int.MaxValue;
        var headRight = int.MinValue;
        if (headTop >= 0)
        {
            for (var row = headTop; row < Math.Min(height, headTop + searchHeight); row += 2)
            {
                for (var x = 0; x < width; x += 2)
                {
                    if (IsSubject(pixels[row * width + x], background))
                    {
                        headLeft = Math.Min(headLeft, x);
                        headRight = Math.Max(headRight, x);
                    }
                }
            }
        }
        var headSpan = headRight > headLeft ? headRight - headLeft : 0;
        // The dark-block result is computed even when the first stage succeeded, so both criteria
        // show up in the text.
        var darkFallback = FindDarkHead(pixels, width, top, contentHeight, out var darkTop, out var darkLeft, out var darkRight);
        var head = LocateHead(source);
        return $"{Path.GetFileName(imagePath)} {width}×{height}：黑边 上 {top} / 下 {height - bottom}，"
            + $"背景 RGB({background.Red},{background.Green},{background.Blue})，"
            + $"扫描 {scanFrom}..{scanTo}（每行至少 {headWidth} 个采样点），"
            + $"首个「头」行 y={headTop}，头宽 {headSpan}（{headSpan * 100.0 / width:F1}% 图宽）；"
            + $"暗块退路 {(darkFallback ? $"y={darkTop} 宽 {darkRight - darkLeft}（{(darkRight - darkLeft) * 100.0 / width:F1}%）" : "没找到")}；"
            + $"框 [{head.Left},{head.Top}] {head.Width}×{head.Height} 检出={head.Detected}（暗块 {head.DetectedTop},{head.DetectedLeft}..{head.DetectedRight}）；"
            + $"判据 {(head.Detected ? "通过" : "**不通过**")}（头宽要在 {width * 0.06:F0}..{width * 0.45:F0}、头顶要在 {top + contentHeight * 0.04:F0}..{top + contentHeight * 0.55:F0}）";
    }

    /// <summary>身份参考的结果：<c>Path</c> 为 null 表示做不出；<c>FromModelImage</c> 表示用的是模特图本身。</summary>
    public readonly record struct FaceReference(string? Path, bool FromModelImage);

    /// <summary>
    /// Left, Top, Width and Height are the crop rectangle; DetectedTop, DetectedLeft and
    /// DetectedRight record the measured head and are -1 on the default box.
    /// </summary>
    private readonly record struct HeadBox(int Left, int Top, int Width, int Height, int DetectedTop, int DetectedLeft, int DetectedRight, bool Detected);

    /// <summary>拼图的一栏。SubjectAspect ＝ 人物主体范围的宽 / 高。</summary>
    private readonly record struct Panel(int Left, int Right, int SubjectTop, int SubjectBottom, int SubjectLeft, int SubjectRight)
    {
        /// <summary>
        /// The height is limited to at least 1 so a flat subject does not divide by zero; a smaller
        /// value means a slimmer, more upright figure.
        /// </summary>
        public double SubjectAspect =>
            (double)(SubjectRight - SubjectLeft) / Math.Max(1, SubjectBottom - SubjectTop);
    }
}
