/*
 * Builds a 1080×1920 JPEG first frame from a look image and caches it in workDirectory, under a
 * name derived from the image path and the variant. The near variant crops a 9:16 window from the
 * upper part of the source. The far variant draws a blurred backdrop that covers the whole canvas,
 * then places the entire image sharply on top. Any exception is logged and becomes null, just like
 * a missing or too-small image, so callers fall back to the look image itself.
 */
using SkiaSharp;
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

public static class OotdFirstFrameCrop
{
    /// <summary>
    /// Near crops take 48% of the source height, starting 3.5% of the height down from the top
    /// edge.
    /// </summary>
    private const double CropHeightShare = 0.48;
    private const double TopShare = 0.035;

    public static string? Ensure(string? lookImagePath, string workDirectory, Action<string>? log = null) =>
        EnsureNear(lookImagePath, workDirectory, log);

    public static string? EnsureNear(string? lookImagePath, string workDirectory, Action<string>? log = null) =>
        EnsureCrop(lookImagePath, workDirectory, "near", CropHeightShare, TopShare, log);

    // 远景首帧：把全身图等比放大铺满 9:16 画布后模糊成衬底，
    // 再把全身图本身以固定宽度、等比地放在画面偏上的位置。
    public static string? EnsureFar(string? lookImagePath, string workDirectory, Action<string>? log = null) =>
        EnsureCrop(lookImagePath, workDirectory, "far", 0, 0, log);

    private static string? EnsureCrop(string? lookImagePath, string workDirectory, string kind,
        double cropHeightShare, double topShare, Action<string>? log)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(lookImagePath) || !File.Exists(lookImagePath)) return null;
            // The key is the first 10 hex characters of SHA-256 over the lower-cased path, so
            // paths differing only in letter case share one output; the image bytes are not
            // hashed, so a changed image at the same path reuses the cached frame.
            var key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8
                .GetBytes(lookImagePath.ToLowerInvariant()))).Substring(0, 10);
            var path = Path.Combine(workDirectory, $"first-frame-{kind}-{key}.jpg");
            // Cached output of 20000 bytes or less is treated as incomplete and regenerated.
            if (File.Exists(path) && new FileInfo(path).Length > 20000) return path;

            using var source = SKBitmap.Decode(lookImagePath);
            // Images narrower than 200 px or shorter than 300 px give null before any directory or
            // file is created.
            if (source == null || source.Width < 200 || source.Height < 300) return null;

            Directory.CreateDirectory(workDirectory);
            using var result = new SKBitmap(1080, 1920, false);
            using (var canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Black);
                if (kind == "far")
                {
                    // Taking the larger ratio makes the backdrop cover the whole canvas, with the
                    // overflow cut off. For example, a 1000×2000 source gives max(1.08, 0.96) =
                    // 1.08, so it is drawn at 1080×2160 with dy = -120.
                    var coverageScale = Math.Max(1080.0 / source.Width, 1920.0 / source.Height);
                    var dw = source.Width * coverageScale;
                    var dh = source.Height * coverageScale;
                    var dx = (1080 - dw) / 2;
                    var dy = (1920 - dh) / 2;
                    using (var paint = new SKPaint
                    {
                        IsAntialias = true,
                        ImageFilter = SKImageFilter.CreateBlur(22f, 22f),
                    })
                    {
                        canvas.DrawBitmap(source, new SKRect((float)dx, (float)dy, (float)(dx + dw), (float)(dy + dh)), paint);
                    }
                    var fw = 669.6;
                    // The foreground has a fixed width and keeps its aspect ratio. For a 1000×2000
                    // source, fh = 1339.2, so starting at 192 it ends at 1531.2 and stays in
                    // place. A taller image is lifted to leave 24 px at the bottom, or pinned to 0
                    // if it is taller than the canvas.
                    var fh = fw * source.Height / source.Width;
                    var fx = (1080 - fw) / 2;
                    var fy = 192.0;
                    if (fy + fh > 1920) fy = Math.Max(0, 1920 - fh - 24);
                    using (var sharpPaint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High })
                    {
                        canvas.DrawBitmap(source,
                            new SKRect(0, 0, source.Width, source.Height),
                            new SKRect((float)fx, (float)fy, (float)(fx + fw), (float)(fy + fh)), sharpPaint);
                    }
                }
                else
                {
                    var cropH = (int)Math.Round(source.Height * cropHeightShare);
                    var cropW = (int)Math.Round(cropH * 9.0 / 16);
                    // For a 1000×2000 source: cropH = 960 and cropW = 540, which fits. When a wide
                    // crop exceeds the source width, the width is clamped and the height is
                    // recomputed from it to keep 9:16.
                    if (cropW > source.Width) { cropW = source.Width; cropH = (int)Math.Round(cropW * 16.0 / 9); }
                    var top = (int)Math.Round(source.Height * topShare);
                    // With a 2000-high source, top = 70; if the crop would run past the bottom it
                    // is pulled up, and never above 0.
                    if (top + cropH > source.Height) top = Math.Max(0, source.Height - cropH);
                    var left = Math.Max(0, (source.Width - cropW) / 2);
                    using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
                    canvas.DrawBitmap(source, new SKRect(left, top, left + cropW, top + cropH),
                        new SKRect(0, 0, 1080, 1920), paint);
                }
            }
            using var image = SKImage.FromBitmap(result);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 92);
            using var stream = File.OpenWrite(path);
            data.SaveTo(stream);
            log?.Invoke($"首帧：已生成{(kind == "far" ? "远景" : "近景")} {Path.GetFileName(path)}。");
            return path;
        }
        catch (Exception exception)
        {
            log?.Invoke("首帧合成失败，退回全身图：" + exception.Message);
            return null;
        }
    }
}
