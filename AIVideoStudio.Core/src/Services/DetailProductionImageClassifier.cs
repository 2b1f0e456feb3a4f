using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>Tells a product shot on a plain white background by its border pixels.</summary>
public static class DetailProductionImageClassifier
{
    private const byte WhiteLevel = 235;
    private const double WhiteShare = 0.9;

    public static bool IsWhiteBackground(string path)
    {
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null || bitmap.Width < 2 || bitmap.Height < 2) return false;
        // A band of 2% of each side is sampled around the whole border.
        var band = Math.Max(1, Math.Min(bitmap.Width, bitmap.Height) / 50);
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 400);
        long total = 0, white = 0;
        for (var y = 0; y < bitmap.Height; y += step)
        for (var x = 0; x < bitmap.Width; x += step)
        {
            if (x >= band && x < bitmap.Width - band && y >= band && y < bitmap.Height - band) continue;
            var pixel = bitmap.GetPixel(x, y);
            total++;
            if (pixel.Red >= WhiteLevel && pixel.Green >= WhiteLevel && pixel.Blue >= WhiteLevel) white++;
        }
        return total > 0 && white >= total * WhiteShare;
    }
}
