/*
 * Decodes the image with SkiaSharp and reports it unusable, with a reason message, when decoding
 * or reading fails, when its shorter side is under 64 pixels, or when long side over short side
 * exceeds 12.
 */
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>Guards user-selected companion bytes at the model boundary.</summary>
public static class CompanionImageValidation
{
    public const int MinimumShortSide = 64;
    public const double MaximumAspectRatio = 12.0;
    /// <summary>Actual image data inspected, not file extension.</summary>
    public static bool IsUsable(string path, out string reason)
    {
        reason = "";
        try
        {
            using var bitmap = SkiaSharp.SKBitmap.Decode(path);
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0) { reason = "无法解码图片"; return false; }
            int w = bitmap.Width, h = bitmap.Height;
            var shortSide = Math.Min(w, h); var longSide = Math.Max(w, h);
            if (shortSide < MinimumShortSide) { reason = $"尺寸过小 {w}x{h}"; return false; }
            // Example: 1300x100 gives 13.0 and is rejected, while 1200x100 gives exactly 12 and
            // passes.
            if ((double)longSide / shortSide > MaximumAspectRatio) { reason = $"比例过窄 {w}x{h}"; return false; }
            return true;
        }
        catch (Exception ex) { reason = "读取失败：" + ex.Message; return false; }
    }
}
