/*
 * Writes size-bounded derived copies of image files for analysis, upload, print, background
 * delivery and import, writing only to paths built from targetBasePath. Most entry points follow
 * one path. DecodeForTarget decodes at or near the target long edge within a pixel budget, and
 * OrientSmallReference applies the codec's EXIF origin. The bitmap is then resized, encoded and
 * saved, several of them through a temporary sibling that is moved over the final name. Compress
 * and Encode drive the size-targeted loop used by CompressIfNeeded and PrepareForModelLibrary. The
 * class holds no state, and each call opens its own codecs and disposes its own bitmaps.
 */
using SkiaSharp;
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
public static class ImageCompressor
{
    /// <summary>
    /// Outcome of CompressIfNeeded and Compress: the path to use, the source size in bytes, the
    /// size of the written copy, whether it was re-encoded, the chosen extension and a display
    /// note. When the source is copied unchanged, OriginalBytes equals ResultBytes.
    /// </summary>
    public readonly record struct Result(string Path,long OriginalBytes,long ResultBytes,bool Compressed,string Extension,string Note);
    /// <summary>
    /// Binary megabytes, so 8 MiB is 8,388,608 bytes. CompressIfNeeded copies files at or under
    /// ThresholdBytes unchanged and rejects results above HardMaxBytes. Compress stops shrinking
    /// once an encode is at or under TargetMaxBytes.
    /// </summary>
    public const long ThresholdBytes=8L*1024*1024,TargetMinBytes=2L*1024*1024,TargetMaxBytes=5L*1024*1024,HardMaxBytes=10L*1024*1024;
    /// <summary>
    /// Default long-edge cap for import compression and the print-center long-edge limit; also the
    /// long edge of the copy PrepareDecodeSource writes.
    /// </summary>
    private const int MaxLongEdge=4096;
    private const int ModelLibraryMaxLongEdge=4096;
    /// <summary>
    /// Decimal byte limits for model photos: files at or under the target are skipped, and Compress
    /// uses the hard value to choose its best encode.
    /// </summary>
    private const long ModelLibraryTargetMaxBytes=2_500_000L,ModelLibraryHardMaxBytes=5_000_000L;
    /// <summary>
    /// Encode tries WebP at high then mid quality for transparent bitmaps, and both JPEG qualities
    /// for opaque ones, keeping the smaller JPEG.
    /// </summary>
    private const int JpegQualityHigh=92,JpegQualityMid=85,WebpQualityHigh=90,WebpQualityMid=80;
    public const int OotdMaxLongEdge=2440;
    /// <summary>Background plate delivery size: 2K long edge.</summary>
    public const int BackgroundPlateLongEdge=2048;
    private const int BackgroundPlateJpegQuality=90;
    /// <summary>分析用图的发送边长与质量。</summary>
    private const int AnalysisLongEdge=1280,AnalysisJpegQuality=88;
    /// <summary>Pre-upload long-edge cap for reference images.</summary>
    public const int MaxUploadLongEdge=4096;
    /// <summary>
    /// Pixel-count budgets (width times height) for a full decode when the codec cannot decode
    /// straight to a smaller size; above the budget DecodeForTarget throws. The larger value can be
    /// passed through CompressIfNeeded's maxDirectDecodePixels parameter.
    /// </summary>
    public const long MaxDirectDecodePixels=60_000_000L,SupplierImportMaxDirectDecodePixels=120_000_000L;
    public const int NormalizedDecodeLongEdge=4096;
    /// <summary>Decodes the image under the analysis long edge, applies its orientation and re-encodes it as JPEG,
    /// shrinking until the result fits <paramref name="maxBytes"/>. The original file is never modified.</summary>
    internal static byte[] CompressForAnalysisUpload(string sourcePath,long maxBytes,Action<string>? log=null)
    {
        // A null decode throws here, before the try, so there is nothing to dispose; otherwise the
        // bitmap is usually already at most 1280 px on its long edge.
        var source=DecodeForTarget(sourcePath,AnalysisLongEdge,out var sourceSize)??throw new VideoStudioException("分析图片无法解码，自动压缩未完成。","ImageDecodeFailed");
        try
        {
            using var codec=SKCodec.Create(sourcePath);
            // The codec is opened only to read EncodedOrigin. A null codec counts as TopLeft,
            // OrientSmallReference then returns null, and disposing that null is a no-op.
            using var oriented=OrientSmallReference(source,codec?.EncodedOrigin??SKEncodedOrigin.TopLeft);
            var analysisSource=oriented??source;
            // Normally 1 because the decode is already capped; below 1 only on DecodeForTarget's
            // plain-decode path, which does not cap the size.
            var scale=Math.Min(1d,AnalysisLongEdge/(double)Math.Max(analysisSource.Width,analysisSource.Height));
            int width=Math.Max(1,(int)Math.Round(analysisSource.Width*scale)),height=Math.Max(1,(int)Math.Round(analysisSource.Height*scale));
            // Up to 20 encode-and-shrink rounds. Example: a 1280×960 encode of 600 KB against a
            // 400 KB limit gives byteScale sqrt(400/600)×0.9 ≈ 0.735, so the next round tries
            // about 941×705.
            for(int round=0;round<20;round++)
            {
                using var candidate=analysisSource.Resize(new SKImageInfo(width,height),new SKSamplingOptions(SKCubicResampler.Mitchell))
                    ?? throw new VideoStudioException("分析图片自动压缩失败。","ImageResizeFailed");
                using var image=SKImage.FromBitmap(candidate);
                using var data=image.Encode(SKEncodedImageFormat.Jpeg,AnalysisJpegQuality);
                if(data.Size<=maxBytes){log?.Invoke($"分析图片发送前已自动压缩：{Path.GetFileName(sourcePath)} {sourceSize.Width}×{sourceSize.Height} → {width}×{height}/{data.Size/1024}KB；原图保留。");return data.ToArray();}
                // A 1×1 image that still exceeds the limit cannot shrink further, so the loop ends
                // and ImageTooLarge is thrown.
                if(width==1&&height==1)break;
                // Encoded size grows roughly with pixel area, so the square root of the byte ratio
                // estimates the linear scale, with a 0.9 margin. The clamp makes each round shrink
                // to between 25 and 85 percent. A zero or negative maxBytes yields 0.25 every
                // round, heading quickly to 1×1 and the throw.
                double byteScale=Math.Clamp(Math.Sqrt(Math.Max(0,(double)maxBytes)/data.Size)*.9,.25,.85);
                // Scale is cumulative and always applied to analysisSource, so every round
                // resamples from the full decoded bitmap rather than the previous candidate.
                scale*=byteScale;width=Math.Max(1,(int)Math.Round(analysisSource.Width*scale));height=Math.Max(1,(int)Math.Round(analysisSource.Height*scale));
            }
            throw new VideoStudioException("分析图片自动压缩后仍无法满足当前上传上限。","ImageTooLarge");
        }
        finally{source.Dispose();}
    }
    /// <summary>分析前预处理图片：等比缩到不超过 maximumLongEdge，输出为 targetBasePath + .jpg（原图不动）。
    /// 只用于发送到分析模型的副本。返回实际发送的路径；解码或写出失败时返回原图路径。</summary>
    public static string PrepareForAnalysis(string sourcePath,string targetBasePath,Action<string>? log=null, int maximumLongEdge=AnalysisLongEdge)
    {
        if(!File.Exists(sourcePath))throw new VideoStudioException("找不到要分析的图片："+sourcePath,"ImageNotFound");
        try
        {
            // An oversized image that cannot be decoded scaled throws VideoStudioException, which
            // the catch filter lets propagate instead of falling back to the source path.
            var bitmap=DecodeForTarget(sourcePath, maximumLongEdge,out var sourceSize);
            try
            {
                if(bitmap is null)return sourcePath;
                using var codec=SKCodec.Create(sourcePath);
                using var oriented=OrientSmallReference(bitmap,codec?.EncodedOrigin??SKEncodedOrigin.TopLeft);
                var analysisSource=oriented??bitmap;
                int longEdge=Math.Max(analysisSource.Width,analysisSource.Height);
                // No upscaling: sources within maximumLongEdge keep their size and are copied,
                // after orientation, before re-encoding.
                double scale=longEdge>maximumLongEdge?(double)maximumLongEdge/longEdge:1d;
                int width=Math.Max(1,(int)Math.Round(analysisSource.Width*scale)),height=Math.Max(1,(int)Math.Round(analysisSource.Height*scale));
                using var candidate=scale<1d?analysisSource.Resize(new SKImageInfo(width,height),new SKSamplingOptions(SKCubicResampler.Mitchell)):analysisSource.Copy();
                if(candidate is null)return sourcePath;
                // Output is always JPEG at AnalysisJpegQuality, written directly to the final
                // name, so transparency is not carried over.
                var target=targetBasePath+".jpg";
                var directory=Path.GetDirectoryName(target);
                if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
                using(var image=SKImage.FromBitmap(candidate))
                using(var data=image.Encode(SKEncodedImageFormat.Jpeg,AnalysisJpegQuality))
                using(var stream=File.Create(target))data.SaveTo(stream);
                long originalSize=new FileInfo(sourcePath).Length,resultSize=new FileInfo(target).Length;
                log?.Invoke($"分析用图已预处理：{Path.GetFileName(sourcePath)} {sourceSize.Width}×{sourceSize.Height}/{originalSize/1024}KB → {width}×{height}/{resultSize/1024}KB");
                return target;
            }
            finally{bitmap?.Dispose();}
        }
        catch(Exception error)when(error is not VideoStudioException)
        {
            // Any other exception, such as an I/O error while writing the copy, is logged and the
            // original path is returned.
            log?.Invoke("分析用图预处理失败，改用原图："+error.Message);
            return sourcePath;
        }
    }

    /// <summary>
    /// Create a bounded OOTD reference-input copy: the long edge is capped at <paramref name="maxLongEdge"/>, the EXIF orientation
    /// is applied and the original stays untouched. A source already within the cap is returned unchanged. PNG is kept only when
    /// the decoded source actually contains transparency; otherwise JPEG is written.
    /// </summary>
    public static string PrepareOotdInput(string sourcePath,string targetBasePath,Action<string>? log=null,int maxLongEdge=OotdMaxLongEdge)
    {
        // A missing source is not an error here; the path is handed back as is.
        if(!File.Exists(sourcePath))return sourcePath;
        int cap=Math.Max(1,maxLongEdge);
        try
        {
            using var bitmap=DecodeForTarget(sourcePath,cap,out var sourceSize);
            if(bitmap is null)return sourcePath;
            int source=Math.Max(sourceSize.Width,sourceSize.Height);
            // Rotation does not change the long edge, so comparing encoded dimensions before
            // orientation gives the same answer.
            if(source<=cap)return sourcePath;
            using var codec=SKCodec.Create(sourcePath);
            using var oriented=OrientSmallReference(bitmap,codec?.EncodedOrigin??SKEncodedOrigin.TopLeft);
            var subject=oriented??bitmap;
            int sourceLongEdge=Math.Max(subject.Width,subject.Height);
            // Usually 1 because the decode is already capped. Example: a 4880×3660 JPEG with cap
            // 2440 decodes straight to 2440×1830 and is copied, not resized.
            double scale=Math.Min(1d,cap/(double)sourceLongEdge);
            int width=Math.Max(1,(int)Math.Round(subject.Width*scale)),height=Math.Max(1,(int)Math.Round(subject.Height*scale));
            using var candidate=scale<1d?subject.Resize(new SKImageInfo(width,height),new SKSamplingOptions(SKCubicResampler.Mitchell)):subject.Copy();
            if(candidate is null)return sourcePath;
            // Transparency is tested on the oriented bitmap before resizing; an Opaque alpha type
            // skips the pixel scan.
            bool keepAlpha=subject.AlphaType!=SKAlphaType.Opaque&&HasTransparency(subject);
            var extension=keepAlpha?".png":".jpg";
            var target=targetBasePath+extension;
            var directory=Path.GetDirectoryName(Path.GetFullPath(target));
            if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
            // Writing to a uniquely named temporary sibling and then moving it means a failed
            // encode or write never leaves a partial file under the final name. The finally
            // removes the temporary whenever the move did not happen.
            var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                using(var image=SKImage.FromBitmap(candidate))
                using(var data=image.Encode(keepAlpha?SKEncodedImageFormat.Png:SKEncodedImageFormat.Jpeg,keepAlpha?100:JpegQualityHigh))
                using(var stream=File.Create(temporary))data.SaveTo(stream);
                File.Move(temporary,target,true);
            }
            finally{if(File.Exists(temporary))File.Delete(temporary);}
            log?.Invoke($"OOTD 图片已按长边 {cap}px 处理：{Path.GetFileName(sourcePath)} {sourceSize.Width}×{sourceSize.Height} → {width}×{height}（{(keepAlpha?"PNG":"JPEG")}，原图保留）");
            return target;
        }
        catch(Exception error)when(error is not VideoStudioException)
        {
            log?.Invoke("OOTD 图片预处理失败，改用原图："+error.Message);
            return sourcePath;
        }
    }

    /// <summary>
    /// Create a print-testing platemaking copy: short edge capped (1080px by default), long edge capped at 4096px,
    /// written as JPG (or PNG when the source has transparency). The original supplier file is never modified.
    /// If already small enough, returns the source path unchanged.
    /// </summary>
    public static string PrepareForPrintCenter(string sourcePath,string targetBasePath,int shortEdge=1080,Action<string>? log=null)
    {
        // A missing source throws here, while the OOTD and model-library methods return the source
        // path instead.
        if(!File.Exists(sourcePath))throw new VideoStudioException("找不到胚衫底图："+sourcePath,"ImageNotFound");
        // This decodes the full file without a pixel budget, unlike the other prepare methods.
        using var decodedBitmap=SKBitmap.Decode(sourcePath)??throw new VideoStudioException("胚衫底图无法解码，请换一张 PNG/JPG/WebP 图片。","ImageDecodeFailed");
        using var codec=SKCodec.Create(sourcePath);
        // Orientation is applied before the edges are measured, so the short edge is the one seen
        // on screen.
        using var oriented=OrientSmallReference(decodedBitmap,codec?.EncodedOrigin??SKEncodedOrigin.TopLeft);
        var bitmap=oriented??decodedBitmap;
        // Scale so the short edge becomes `shortEdge` and the long edge stays within 4096px (no upscale: if already ≤ target, keep 1:1).
        var minEdge=Math.Min(bitmap.Width,bitmap.Height);
        var maxEdge=Math.Max(bitmap.Width,bitmap.Height);
        var capEdge=Math.Max(1,shortEdge);
        // Takes the tighter of the two limits, never above 1. Example: 3000×2000 with shortEdge
        // 1080 gives min(0.54, 1.365) = 0.54, so 1620×1080; a 6000×1500 panorama gives min(0.72,
        // 0.683), so about 4096×1024.
        var scale=Math.Min(1d,Math.Min(capEdge/(double)minEdge,MaxLongEdge/(double)maxEdge));
        // Example: a 1200×1000 source gives min(1.08, 3.41), capped to 1, so the source path comes
        // back in its encoded orientation.
        if(scale>=0.999)return sourcePath; // already platemaking-sized; no byte saving from zero downscale
        int width=Math.Max(1,(int)Math.Round(bitmap.Width*scale)),height=Math.Max(1,(int)Math.Round(bitmap.Height*scale));
        using var candidate=bitmap.Resize(new SKImageInfo(width,height),new SKSamplingOptions(SKCubicResampler.Mitchell))
            ?? throw new VideoStudioException("胚衫底图压缩失败，请换一张图片。","ImageResizeFailed");
        // The JPEG branch reuses AnalysisJpegQuality; the PNG branch passes 100.
        bool keepAlpha=bitmap.AlphaType!=SKAlphaType.Opaque&&HasTransparency(bitmap);
        var extension=keepAlpha?".png":".jpg";
        var target=targetBasePath+extension;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var image=SKImage.FromBitmap(candidate))
            using(var data=image.Encode(keepAlpha?SKEncodedImageFormat.Png:SKEncodedImageFormat.Jpeg,keepAlpha?100:AnalysisJpegQuality))
            using(var stream=File.Create(temporary))data.SaveTo(stream);
            File.Move(temporary,target,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
        // The log reports oriented dimensions, not encoded ones.
        log?.Invoke($"胚衫底图已压缩：{Path.GetFileName(sourcePath)} {bitmap.Width}×{bitmap.Height} → {width}×{height}（短边≤{capEdge}px），原图保留");
        return target;
    }

    /// <summary>Create the JPEG background-plate delivery with the long edge capped at <paramref name="maximumLongEdge"/> (2K by default)
    /// and the EXIF orientation applied. The copy is always written and its path returned; the source file is never modified.</summary>
    public static string PrepareBackgroundPlate(string sourcePath,string targetBasePath,int maximumLongEdge=BackgroundPlateLongEdge,Action<string>? log=null)
    {
        if(!File.Exists(sourcePath))throw new VideoStudioException("找不到抽出的背景图："+sourcePath,"ImageNotFound");
        // sourceSize holds the encoded dimensions for the log, even though the bitmap's long edge
        // is already at most maximumLongEdge whenever the header was readable.
        using var source=DecodeForTarget(sourcePath,maximumLongEdge,out var sourceSize)
            ??throw new VideoStudioException("抽出的背景图无法解码，无法按 2K 保存。","ImageDecodeFailed");
        using var codec=SKCodec.Create(sourcePath);
        using var oriented=OrientSmallReference(source,codec?.EncodedOrigin??SKEncodedOrigin.TopLeft);
        var input=oriented??source;
        var cap=Math.Max(1,maximumLongEdge);
        // Normally 1 after the capped decode, and the bitmap is then only copied, but it is still
        // re-encoded, so a file is written even for small sources.
        double scale=Math.Min(1d,cap/(double)Math.Max(input.Width,input.Height));
        int width=Math.Max(1,(int)Math.Round(input.Width*scale)),height=Math.Max(1,(int)Math.Round(input.Height*scale));
        using var candidate=scale<1d?input.Resize(new SKImageInfo(width,height),new SKSamplingOptions(SKCubicResampler.Mitchell)):input.Copy();
        if(candidate is null)throw new VideoStudioException("背景图缩放到 2K 失败。","ImageResizeFailed");
        var target=targetBasePath+".jpg";
        var directory=Path.GetDirectoryName(Path.GetFullPath(target));
        if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
        var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var image=SKImage.FromBitmap(candidate))
            using(var data=image.Encode(SKEncodedImageFormat.Jpeg,BackgroundPlateJpegQuality))
            using(var stream=File.Create(temporary))data.SaveTo(stream);
            File.Move(temporary,target,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
        // Both sizes are read after the move and used only for the log.
        long originalSize=new FileInfo(sourcePath).Length,resultSize=new FileInfo(target).Length;
        log?.Invoke($"背景保存件已按 2K 处理：{sourceSize.Width}×{sourceSize.Height}/{originalSize/1024}KB → {width}×{height}/{resultSize/1024}KB");
        return target;
    }

    /// <summary>
    /// Import an image. Sources smaller than 400px are enlarged first. A file within <see cref="ThresholdBytes"/> whose long edge is within
    /// <paramref name="maxLongEdge"/> is copied byte-for-byte with its original extension (Note="未超限，原样使用"). Anything else is compressed;
    /// a result still above <see cref="HardMaxBytes"/> throws VideoStudioException.
    /// </summary>
    public static Result CompressIfNeeded(string sourcePath,string targetBasePath,Action<string>? log=null, long maxDirectDecodePixels=MaxDirectDecodePixels, int maxLongEdge=MaxLongEdge)
    {
        if(!File.Exists(sourcePath))throw new VideoStudioException("找不到要导入的图片："+sourcePath,"AssetImportFailed");
        long originalBytes=new FileInfo(sourcePath).Length;
        var originalExtension=Path.GetExtension(sourcePath);
        // The minimum-size pass runs first. A source under 400 px on either encoded side becomes a
        // padded PNG, and that copy is the result, skipping the checks below. When nothing
        // changes, PrepareMinimumDimensions returns sourcePath itself, which the comparison relies
        // on.
        var minimized=PrepareMinimumDimensions(sourcePath,targetBasePath,log);
        if(!string.Equals(minimized,sourcePath,StringComparison.OrdinalIgnoreCase))
            return new Result(minimized,originalBytes,new FileInfo(minimized).Length,false,".png","小图已等比例放大，原图保留");
        // Both conditions must hold to skip re-encoding: a 6 MiB file with a 5000 px long edge
        // under the default cap is compressed, as is any 9 MiB file.
        if(originalBytes<=ThresholdBytes&&!ExceedsLongEdge(sourcePath,maxLongEdge))
        {
            var target=targetBasePath+originalExtension.ToLowerInvariant();
            CopyIfDifferent(sourcePath,target);
            return new Result(target,originalBytes,originalBytes,false,originalExtension,"未超限，原样使用");
        }
        // Compress stops at its default TargetMaxBytes and prefers encodes within HardMaxBytes.
        // When none fits, it still returns the first encode, which the check below rejects.
        var result=Compress(sourcePath,targetBasePath,originalBytes,log,maxLongEdge, hardMaxBytes:HardMaxBytes, maxDirectDecodePixels:maxDirectDecodePixels);
        if(result.ResultBytes>HardMaxBytes)
            throw new VideoStudioException($"这张图片太大（{originalBytes/1024d/1024:F1} MB），"+
                $"自动压缩后仍有 {result.ResultBytes/1024d/1024:F1} MB（上限 {HardMaxBytes/1024/1024} MB）。"+
                "请换一张尺寸小一些的图片。","ImageTooLarge");
        return result;
    }

    /// <summary>Whether the encoded long edge exceeds maxLongEdge. Unreadable sources count as not exceeding.</summary>
    private static bool ExceedsLongEdge(string sourcePath,int maxLongEdge)
    {
        // Any exception from opening the codec counts as not exceeding, so an unreadable file at
        // or under ThresholdBytes takes CompressIfNeeded's copy path.
        try
        {
            using var codec=SKCodec.Create(sourcePath);
            if(codec is null) return false;
            var info=codec.Info;
            // Orientation does not change the long edge; a cap of zero or less is treated as 1.
            return Math.Max(info.Width,info.Height)>Math.Max(1,maxLongEdge);
        }
        catch{return false;}
    }

    /// <summary>Reference images whose long edge exceeds <see cref="MaxUploadLongEdge"/> get an oriented delivery copy scaled so the
    /// long edge is 4096px; the original file stays byte-for-byte. Transparent sources are encoded as WebP (PNG as fallback),
    /// opaque ones as the smaller of JPEG q92 and q85. Sources within the cap are returned unchanged.</summary>
    public static string PrepareMaximumDimensions(string sourcePath,string targetBasePath,Action<string>? log=null)
    {
        if(!File.Exists(sourcePath))return sourcePath;
        // The codec stays open for the whole method: its header drives the size check and its
        // EncodedOrigin is applied after decoding.
        using var codec=SKCodec.Create(sourcePath);
        if(codec is null)return sourcePath;
        int width=codec.Info.Width,height=codec.Info.Height;
        if(width<=0||height<=0||Math.Max(width,height)<=MaxUploadLongEdge)return sourcePath;
        // DecodeForTarget returns pixels in encoded orientation, already sized to 4096 px on the
        // long edge; orientation is applied next.
        using var oriented=DecodeForTarget(sourcePath,MaxUploadLongEdge,out var sourceSize,MaxDirectDecodePixels)
            ??throw new VideoStudioException("参考图分辨率超过上传上限，且无法解码压缩。请换一张 JPG/PNG 图片。","ImageDecodeFailed");
        using var orientedReference=OrientSmallReference(oriented,codec.EncodedOrigin);
        var source=orientedReference??oriented;
        // Because the decode already sized the long edge to 4096, scale is effectively 1 and the
        // resize keeps the same dimensions.
        double scale=MaxUploadLongEdge/(double)Math.Max(source.Width,source.Height);
        int resizedWidth=Math.Max(1,(int)Math.Round(source.Width*scale)),resizedHeight=Math.Max(1,(int)Math.Round(source.Height*scale));
        using var resized=source.Resize(new SKImageInfo(resizedWidth,resizedHeight),new SKSamplingOptions(SKCubicResampler.Mitchell))
            ??throw new VideoStudioException("参考图分辨率超过上传上限，自动等比压缩失败。请换一张图片再试。","ImageResizeFailed");
        bool keepAlpha=source.AlphaType!=SKAlphaType.Opaque&&HasTransparency(source);
        var encoded=Encode(resized,keepAlpha)
            ??throw new VideoStudioException("参考图分辨率超过上传上限，自动压缩编码失败。请换一张图片再试。","ImageResizeFailed");
        var directory=Path.GetDirectoryName(Path.GetFullPath(targetBasePath))!;
        Directory.CreateDirectory(directory);
        // The copy goes in targetBasePath's directory as its file name, any extension dropped,
        // plus -max4096 and the encoded extension. If that would be the source file, -prepared is
        // inserted so the source is not overwritten.
        var target=Path.Combine(directory,Path.GetFileNameWithoutExtension(targetBasePath)+"-max"+ImageCompressor.MaxUploadLongEdge+encoded.Extension);
        if(Path.GetFullPath(target).Equals(Path.GetFullPath(sourcePath),StringComparison.OrdinalIgnoreCase))
            target=Path.Combine(directory,Path.GetFileNameWithoutExtension(targetBasePath)+"-max"+ImageCompressor.MaxUploadLongEdge+"-prepared"+encoded.Extension);
        // Write to a temporary sibling first so a partially written file never appears under the final name.
        var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            File.WriteAllBytes(temporary,encoded.Bytes);
            File.Move(temporary,target,true);
        } finally{
            if(File.Exists(temporary))File.Delete(temporary);
        }
        log?.Invoke($"参考图分辨率 {sourceSize.Width}×{sourceSize.Height} 超过 {MaxUploadLongEdge}，"+
            $"已等比压缩到 {resizedWidth}×{resizedHeight} 后上传；原图保留。");
        return target;
    }

    /// <summary>Make a model photo compact before upload. If the source is already within 4096px and the model-library size target,
    /// it is returned unchanged; otherwise it is compressed (WebP/PNG for transparency, JPEG otherwise) and the copy is returned
    /// only when it is actually smaller. Failures fall back to the original.</summary>
    public static string PrepareForModelLibrary(string sourcePath,string targetBasePath,Action<string>? log=null)
    {
        if(!File.Exists(sourcePath))return sourcePath;
        try
        {
            long original=new FileInfo(sourcePath).Length;
            int codecWidth=0, codecHeight=0;
            using(var codec=SKCodec.Create(sourcePath)){
                if(codec!=null){codecWidth=codec.Info.Width;codecHeight=codec.Info.Height;}
            }
            // Compression is skipped only when the header is readable, the long edge is at most
            // 4096 and the file is at most 2,500,000 bytes; an unreadable header always goes on to
            // Compress.
            if(codecWidth>0&&codecHeight>0&&
                Math.Max(codecWidth,codecHeight)<=ModelLibraryMaxLongEdge&&
                original<=ModelLibraryTargetMaxBytes)
                return sourcePath;
            var result=Compress(sourcePath,targetBasePath,original,log,ModelLibraryMaxLongEdge,
                targetMaxBytes:ModelLibraryTargetMaxBytes,hardMaxBytes:ModelLibraryHardMaxBytes);
            // The copy is used only when it saves bytes; otherwise it is deleted, ignoring delete
            // errors, and the original path is returned.
            if(result.ResultBytes<original)
            {
                log?.Invoke("模特照上传前已压缩："+Path.GetFileName(sourcePath)+" "+result.Note);
                return result.Path;
            }
            try{File.Delete(result.Path);}catch{}
            return sourcePath;
        }
        catch(Exception ex)
        {
            // This catch has no filter, so a VideoStudioException from decoding or compression
            // also falls back to the original.
            log?.Invoke("模特照压缩失败，改传原图："+ex.Message);
            return sourcePath;
        }
    }

        /// <summary>
        /// 小于 400×400 的参考图等比放大后居中置于不小于 400×400 的透明 PNG 画布，返回处理后的路径。
        /// 已达到下限或无法识别时直接返回原路径，原图不变。
        /// </summary>
        public static string PrepareMinimumDimensions(string sourcePath, string targetBasePath, Action<string>? log = null)
        {
            using var codec = SKCodec.Create(sourcePath);
            // Encoded dimensions are tested, and a side of exactly 400 counts as large enough; a
            // missing or unrecognised file gives a null codec and the source path.
            if (codec is null || (codec.Info.Width >= 400 && codec.Info.Height >= 400)) return sourcePath;
            using var decoded = SKBitmap.Decode(sourcePath) ?? throw new VideoStudioException("小图片无法解码，请重新选择素材。", "ImageDecodeFailed");
            using var oriented = OrientSmallReference(decoded, codec.EncodedOrigin);
            var source = oriented ?? decoded;
            // Scales so the shorter side reaches 400, then limits the long edge to 4096. Example:
            // 200×100 gives max(2, 4) = 4, so 800×400 with no padding. 100×2000 gives 4, capped to
            // 4096/2000 = 2.048, so 205×4096 centred on a 400×4096 canvas.
            double scale = Math.Max(400d / source.Width, 400d / source.Height);
            scale = Math.Min(scale, 4096d / Math.Max(source.Width, source.Height));
            // Ceiling keeps the short side from rounding below 400; the clamp catches a product
            // such as 2000×2.048 landing a hair above 4096 in floating point.
            int width = Math.Clamp((int)Math.Ceiling(source.Width * scale), 1, 4096);
            int height = Math.Clamp((int)Math.Ceiling(source.Height * scale), 1, 4096);
            using var resized = source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell))
                ?? throw new VideoStudioException("小图片自动放大失败，请重新选择素材。", "ImageResizeFailed");
            // PNG canvas preserves transparency; neither side exceeds 4096.
            using var canvas = new SKBitmap(Math.Max(width, 400), Math.Max(height, 400), false);
            // The canvas starts fully transparent, so padding on the short side stays clear in the
            // PNG.
            canvas.Erase(SKColors.Transparent);
            // Each offset is half the padding on its axis, so the image is centred; offsets may be
            // fractional, such as 97.5 px.
            using (var drawing = new SKCanvas(canvas)) drawing.DrawBitmap(resized, (canvas.Width - width) / 2f, (canvas.Height - height) / 2f);
            string target = targetBasePath + "-min400.png";
            if (Path.GetFullPath(target).Equals(Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase)) target = targetBasePath + "-prepared-min400.png";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var image = SKImage.FromBitmap(canvas))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                using (var stream = File.Create(temporary)) data.SaveTo(stream);
                File.Move(temporary, target, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Reports the raw decoded size, before orientation, against the canvas size.
            log?.Invoke($"参考图自动放大：{decoded.Width}×{decoded.Height} → {canvas.Width}×{canvas.Height}；原图保留。");
            return target;
        }

        /// <summary>Decodes an image upright, as its EXIF origin says it is shown.</summary>
        public static SKBitmap DecodeOriented(string path)
        {
            using var codec = SKCodec.Create(path);
            // Decode failure throws InvalidDataException here, not VideoStudioException; the
            // caller owns the returned bitmap.
            var decoded = SKBitmap.Decode(path) ?? throw new InvalidDataException("图片无法解码：" + Path.GetFileName(path));
            var oriented = OrientSmallReference(decoded, codec?.EncodedOrigin ?? SKEncodedOrigin.TopLeft);
            if (oriented is null) return decoded;
            // The raw bitmap is released only when a rotated copy replaces it; with TopLeft or no
            // codec the decoded bitmap itself is returned.
            decoded.Dispose();
            return oriented;
        }

        /// <summary>
        /// SKCodec.EncodedOrigin describes how the raw pixels must be rotated/flipped for display. SKBitmap.Decode
        /// returns raw pixels, so EXIF portraits would otherwise be uploaded sideways. Returns null when no change is needed.
        /// </summary>
        private static SKBitmap? OrientSmallReference(SKBitmap source,SKEncodedOrigin origin)
        {
            if(origin==SKEncodedOrigin.TopLeft)return null;
            // In SkiaSharp's ordering of the EXIF origins, LeftTop and every later value involve a
            // quarter turn, so the output swaps width and height.
            bool rotated=origin>=SKEncodedOrigin.LeftTop;
            var oriented=new SKBitmap(rotated?source.Height:source.Width,rotated?source.Width:source.Height,false);
            // Starts from identity; each case maps a source pixel to x' = ScaleX·x + SkewX·y +
            // TransX and y' = SkewY·x + ScaleY·y + TransY.
            var transform=new SKMatrix{ScaleX=1,ScaleY=1,Persp2=1};
            switch(origin)
            {
                case SKEncodedOrigin.TopRight: transform.ScaleX=-1;transform.TransX=source.Width;break;
                case SKEncodedOrigin.BottomRight: transform.ScaleX=-1;transform.ScaleY=-1;transform.TransX=source.Width;transform.TransY=source.Height;break;
                case SKEncodedOrigin.BottomLeft: transform.ScaleY=-1;transform.TransY=source.Height;break;
                case SKEncodedOrigin.LeftTop: transform.ScaleX=0;transform.ScaleY=0;transform.SkewX=1;transform.SkewY=1;break;
                // Example on a 4000×3000 source: x' = 3000 − y and y' = x, so the 3000×4000 output
                // is the source turned 90 degrees clockwise, with pixel (0, 0) landing at the
                // top-right.
                case SKEncodedOrigin.RightTop: transform.ScaleX=0;transform.ScaleY=0;transform.SkewX=-1;transform.SkewY=1;transform.TransX=source.Height;break;
                case SKEncodedOrigin.RightBottom: transform.ScaleX=0;transform.ScaleY=0;transform.SkewX=-1;transform.SkewY=-1;transform.TransX=source.Height;transform.TransY=source.Width;break;
                case SKEncodedOrigin.LeftBottom: transform.ScaleX=0;transform.ScaleY=0;transform.SkewX=1;transform.SkewY=-1;transform.TransY=source.Width;break;
            }
            using var canvas=new SKCanvas(oriented);canvas.SetMatrix(transform);canvas.DrawBitmap(source,0,0);
            return oriented;
        }

        /// <summary>
        /// Decode a bitmap whose long edge is at most <paramref name="maxLongEdge"/>. SKBitmap.Decode fully inflates the source,
        /// so the codec is first asked to decode directly at the target size. If that fails, a full decode is allowed only up to
        /// <paramref name="maxDirectDecodePixels"/> pixels and is then scaled down to the long edge.
        /// If codec metadata is unavailable, a plain SKBitmap.Decode is the fallback.
        /// sourceSize is always the original encoded dimensions, independent of the decoded size.
        /// </summary>
        private static SKBitmap? DecodeForTarget(string path,int maxLongEdge,out SKSizeI sourceSize, long maxDirectDecodePixels = MaxDirectDecodePixels)
        {
            sourceSize=default;
            SKCodec? codec=null;
            try
            {
                codec=SKCodec.Create(path);
                // With no usable header dimensions there is nothing to cap against, so a plain
                // full decode is tried and its size reported; this path neither limits pixels nor
                // resizes.
                if(codec is null||codec.Info.Width<=0||codec.Info.Height<=0)
                {
                    var fallback=SKBitmap.Decode(path);
                    if(fallback!=null)sourceSize=new SKSizeI(fallback.Width,fallback.Height);
                    return fallback;
                }
                var info=codec.Info;
                sourceSize=new SKSizeI(info.Width,info.Height);
                int longEdge=Math.Max(info.Width,info.Height);
                // A non-positive maxLongEdge disables the cap, and sources already within it are
                // decoded whole.
                if(maxLongEdge<=0||longEdge<=maxLongEdge)return SKBitmap.Decode(path);
                double scale=maxLongEdge/(double)longEdge;
                // Example: 6000×4000 with a 2048 cap gives scale 0.3413 and a 2048×1365 target.
                int width=Math.Max(1,(int)Math.Round(info.Width*scale)),height=Math.Max(1,(int)Math.Round(info.Height*scale));
                // An Unknown alpha type becomes premultiplied so the destination info is fully
                // specified; the destination is BGRA 8888 whatever the source colour type.
                var samplingAlpha=info.AlphaType==SKAlphaType.Unknown?SKAlphaType.Premul:info.AlphaType;
                var destinationInfo=new SKImageInfo(width,height,SKColorType.Bgra8888,samplingAlpha);
                var fastDecoded=new SKBitmap(destinationInfo);
                // A zero pixel pointer means the buffer was not allocated, so the scaled decode is
                // skipped.
                if(fastDecoded.GetPixels()!=IntPtr.Zero)
                {
                    try
                    {
                        // Requesting a smaller SKImageInfo asks the codec for a scaled decode.
                        // Only a full Success is accepted; anything else falls through to the
                        // budgeted full decode.
                        bool decodedAtTarget=codec.GetPixels(destinationInfo,fastDecoded.GetPixels())==SKCodecResult.Success;
                        if(decodedAtTarget)return fastDecoded;
                    }
                    catch(Exception error)when(error is not VideoStudioException){  }
                }
                fastDecoded.Dispose();
                // Multiplies as long so large dimensions cannot overflow. Example: 10000×8000 is
                // 80,000,000 pixels, over the default 60,000,000 budget, so ImageDecodeTooLarge is
                // thrown instead of inflating the full image.
                if((long)info.Width*info.Height>maxDirectDecodePixels)
                    throw new VideoStudioException($"这张图片有 {info.Width}×{info.Height} 像素（约 {(long)info.Width*info.Height/1_000_000} 百万像素），"+
                        "当前格式不支持缩放解码，请先另存为 JPG/PNG 并缩小后再用。","ImageDecodeTooLarge");
                var decoded=SKBitmap.Decode(path);
                if(decoded==null)return null;
                // The full-decode fallback still resizes to the target long edge.
                double limitScale=Math.Min(1d,(double)maxLongEdge/Math.Max(decoded.Width,decoded.Height));
                if(limitScale>=0.999d)return decoded;
                // Resize may return null, which callers treat as a decode failure; the full-size
                // bitmap is disposed either way.
                try{return decoded.Resize(new SKImageInfo(Math.Max(1,(int)Math.Round(decoded.Width*limitScale)),
                    Math.Max(1,(int)Math.Round(decoded.Height*limitScale))),new SKSamplingOptions(SKCubicResampler.Mitchell));}
                finally{decoded.Dispose();}
            }
            finally{codec?.Dispose();}
        }

        /// <summary>
        /// For sources above <see cref="MaxDirectDecodePixels"/>, write (or reuse an existing .jpg/.webp) oriented copy whose long edge
        /// is capped at 4096px and return its path; smaller or unreadable sources return the source path.
        /// Failures other than VideoStudioException fall back to the source path.
        /// </summary>
        public static string PrepareDecodeSource(string sourcePath,string targetBasePath,Action<string>? log=null)
        {
            if(!File.Exists(sourcePath))return sourcePath;
            SKCodec? probe=null;
            try
            {
                probe=SKCodec.Create(sourcePath);
                // Unreadable headers and pixel counts at or under MaxDirectDecodePixels return the
                // source, so ordinary files never get a copy.
                if(probe is null||probe.Info.Width<=0||probe.Info.Height<=0)return sourcePath;
                var info=probe.Info;
                long total=(long)info.Width*info.Height;
                if(total<=MaxDirectDecodePixels)return sourcePath;
                // The name depends only on targetBasePath, so an existing non-empty
                // base-decode4096.jpg, then .webp, is returned without decoding.
                string capped=targetBasePath+"-decode"+MaxLongEdge;
                // Reuse an existing capped copy instead of decoding and re-encoding on every import.
                foreach(var ext in new[]{".jpg",".webp"})
                {
                    if(File.Exists(capped+ext)&&new FileInfo(capped+ext).Length>0)return capped+ext;
                }
                // This point is reached only above the pixel budget, and the same budget is passed
                // in. A source that cannot be decoded scaled therefore throws ImageDecodeTooLarge,
                // which the catch filter lets through.
                using var decoded=DecodeForTarget(sourcePath,MaxLongEdge,out var sourceSize,MaxDirectDecodePixels);
                if(decoded==null)return sourcePath;
                using var oriented=OrientSmallReference(decoded,probe.EncodedOrigin);
                var bmp=oriented??decoded;
                bool keepAlpha=bmp.AlphaType!=SKAlphaType.Opaque&&HasTransparency(bmp);
                var encoded=Encode(bmp,keepAlpha);
                if(encoded==null)return sourcePath;
                var target=capped+encoded.Value.Extension;
                var directory=Path.GetDirectoryName(Path.GetFullPath(target));
                if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
                var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
                try
                {
                    using(var stream=File.Create(temporary))stream.Write(encoded.Value.Bytes,0,encoded.Value.Bytes.Length);
                    File.Move(temporary,target,true);
                }
                finally{if(File.Exists(temporary))File.Delete(temporary);}
                log?.Invoke($"图片像素过大，先缩小再处理：{sourceSize.Width}×{sourceSize.Height}（{(long)sourceSize.Width*sourceSize.Height/1_000_000} 百万像素）"+
                    $"→ {bmp.Width}×{bmp.Height}；原图保留。");
                return target;
            }
            catch(Exception error)when(error is not VideoStudioException)
            {
                log?.Invoke("超大图缩小副本生成失败，改按原图处理："+error.Message);
                return sourcePath;
            }
            finally{probe?.Dispose();}
        }

        /// <summary>
        /// Decodes capped to maxLongEdge, orients, then encodes and shrinks for up to seven rounds,
        /// writing the best encode to targetBasePath plus its extension. The returned Result always
        /// has Compressed set.
        /// </summary>
        private static Result Compress(string sourcePath,string targetBasePath,long originalBytes,Action<string>? log,int maxLongEdge=MaxLongEdge, long targetMaxBytes=TargetMaxBytes,long hardMaxBytes=HardMaxBytes, long maxDirectDecodePixels=MaxDirectDecodePixels)
    {
        using var decodedBitmap=DecodeForTarget(sourcePath, maxLongEdge, out var sourceSize, maxDirectDecodePixels)??throw new VideoStudioException("这张图片读不出来（格式可能不受支持）。请换一张 JPG/PNG/WEBP 图片。","AssetImportFailed");
        using var codec=SKCodec.Create(sourcePath);
        using var oriented=OrientSmallReference(decodedBitmap,codec?.EncodedOrigin??SKEncodedOrigin.TopLeft);
        var bitmap=oriented??decodedBitmap;
        // The alpha decision is made once on the full oriented bitmap, so every round uses the
        // same format family.
        bool keepAlpha=bitmap.AlphaType!=SKAlphaType.Opaque&&HasTransparency(bitmap);
        int longEdge=Math.Max(bitmap.Width,bitmap.Height);
        double scale=longEdge>maxLongEdge?(double)maxLongEdge/longEdge:1;
        SKBitmap? best=null;byte[]? bestBytes=null;var bestExtension=".jpg";bool underHard=false;
        for(int round=0;round<7;round++)
        {
            int width=Math.Max(1,(int)Math.Round(bitmap.Width*scale)),height=Math.Max(1,(int)Math.Round(bitmap.Height*scale));
            using var candidate=Scale(bitmap,width,height);
            var encoded=Encode(candidate,keepAlpha);
            // If no encoder produces output, the loop stops with any best kept so far; with none,
            // the throw below follows.
            if(encoded==null)break;
            var (bytes,extension)=encoded.Value;
            // Keep the smallest encode within hardMaxBytes; the first encode is kept only as a fallback while none fits.
            if(bytes.Length<=hardMaxBytes&&(bestBytes is null||bytes.Length<bestBytes.Length)){best?.Dispose();best=candidate.Copy();bestBytes=bytes;bestExtension=extension;underHard=true;}
            else if(bestBytes is null){best?.Dispose();best=candidate.Copy();bestBytes=bytes;bestExtension=extension;}
            // The first round counts too, so a bitmap that fits at its decoded size is not shrunk.
            if(bytes.Length<=targetMaxBytes)break;
            // Area-based estimate with a 2 percent margin, clamped so each round shrinks by 5 to
            // 65 percent. Example: a 12,000,000-byte encode against 5,242,880 gives
            // sqrt(0.437)×0.98 ≈ 0.648, taking 4096×3072 to about 2653×1990.
            double ratio=Math.Sqrt(targetMaxBytes/(double)bytes.Length);
            scale*=Math.Max(.35,Math.Min(.95,ratio*.98));
            if(scale<.05)break;
        }
        if(bestBytes is null||best is null){best?.Dispose();throw new VideoStudioException("这张图片压缩失败（编码不出来）。请换一张 JPG/PNG 图片再试。","AssetImportFailed");}
            // Written directly to the final name, without a temporary file, replacing any existing
            // file.
            var target=targetBasePath+bestExtension;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using(best)using(var stream=File.Create(target))
                stream.Write(bestBytes,0,bestBytes.Length);
        // underHard reports whether some encode fit within hardMaxBytes.
        var result=new Result(target,originalBytes,bestBytes.Length,true,bestExtension,$"已自动压缩：{originalBytes/1024d/1024:F1} MB → {bestBytes.LongLength/1024d/1024:F1} MB");
        // When no encode fit hardMaxBytes, a suffix is added to the log line; the Result does not
        // record this.
        if(log!=null)log("图片压缩："+Path.GetFileName(sourcePath)+" "+result.Note+(underHard?"":"（未能压到目标区间，但已在上限内）"));
        return result;
    }
    /// <summary>
    /// Uses the SKFilterQuality.High resize overload rather than the Mitchell cubic sampling used
    /// by the other resizes here.
    /// </summary>
    private static SKBitmap Scale(SKBitmap source,int width,int height)=>source.Resize(new SKImageInfo(width,height,source.ColorType,source.AlphaType),SKFilterQuality.High)?? throw new VideoStudioException("这张图片缩放失败（可能是尺寸过大或格式异常）。请换一张图片再试。","AssetImportFailed");
    private static (byte[] Bytes,string Extension)? Encode(SKBitmap bitmap,bool keepAlpha)
    {
        // Returns the first WebP quality with non-empty output without comparing sizes; mid
        // quality is tried only if high fails.
        if(keepAlpha)foreach(int quality in new[]{WebpQualityHigh,WebpQualityMid}){using var image=SKImage.FromBitmap(bitmap);using var data=image.Encode(SKEncodedImageFormat.Webp,quality);if(data!=null&&data.Size>0)return(data.ToArray(),".webp");}
        // PNG is the transparent fallback; if it also fails, the bitmap falls through to JPEG and
        // loses its alpha.
        if(keepAlpha){using var image=SKImage.FromBitmap(bitmap);using var data=image.Encode(SKEncodedImageFormat.Png,100);if(data!=null&&data.Size>0)return(data.ToArray(),".png");}
        byte[]? best=null;
        foreach(int quality in new[]{JpegQualityHigh,JpegQualityMid}){using var image=SKImage.FromBitmap(bitmap);using var data=image.Encode(SKEncodedImageFormat.Jpeg,quality);if(data==null||data.Size==0)continue;var candidate=data.ToArray();if(best==null||candidate.Length<best.Length)best=candidate;}
        return best==null?null:(best,".jpg");
    }
    private static bool HasTransparency(SKBitmap bitmap){
        // Samples every seventh pixel in both directions and stops at the first alpha under 250,
        // so a thin transparent area between samples goes unseen; a 700×700 bitmap costs 10,000
        // GetPixel calls.
        for(int y=0;y<bitmap.Height;y+=7)for(int x=0;x<bitmap.Width;x+=7)if(bitmap.GetPixel(x,y).Alpha<250)return true;
        return false;
    }
    private static void CopyIfDifferent(string source,string target)
    {
        var sourceFull=Path.GetFullPath(source);var targetFull=Path.GetFullPath(target);
        // Paths differing only in case count as the same file, so a source is never copied onto
        // itself.
        if(string.Equals(sourceFull,targetFull,StringComparison.OrdinalIgnoreCase))return;
        Directory.CreateDirectory(Path.GetDirectoryName(targetFull)!);File.Copy(sourceFull,targetFull,true);
    }
}
