/*
 * Clears light background that touches the image edges, then writes the remaining content as a
 * cropped PNG. The image is decoded into an unpremultiplied RGBA bitmap. A flood fill seeded from
 * all four edges spreads through neighbouring pixels that IsBackground accepts and sets their
 * alpha to zero. The bounding box of pixels with alpha above 8 is then widened by a margin and
 * drawn into a new bitmap. That bitmap is encoded to a temporary file beside the destination and
 * moved over it.
 */
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Produces a PNG with an actually transparent Logo asset: every light background
/// component connected to a border is cleared, then the image is cropped to its content.
/// </summary>
public static class LogoTransparency
{
    public static void RemoveLightBackground(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        using var bitmap = SKBitmap.Decode(sourcePath) ?? throw new InvalidDataException("Logo 图片无法读取，请换一张 PNG/JPG/WEBP。");
        // With an unpremultiplied layout, the colour channels read from Pixels are raw values, so
        // the IsBackground thresholds apply to the true colour.
        using var transparent = new SKBitmap(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        if (!bitmap.ScalePixels(transparent, SKFilterQuality.None)) throw new InvalidDataException("Logo 图片无法转换为透明画布。");
        var width = transparent.Width;
        var height = transparent.Height;
        if (width < 1 || height < 1) throw new InvalidDataException("Logo 图片为空。");
        var pixels = transparent.Pixels;
        var visited = new bool[width * height];
        var pending = new Stack<int>();
        // Seed pushes only unvisited background pixels. A pixel can still be pushed twice before
        // it is popped, which is why the visited check is repeated after Pop.
        void Seed(int x, int y)
        {
            var index = y * width + x;
            if (!visited[index] && IsBackground(pixels[index])) pending.Push(index);
        }
        for (var x = 0; x < width; x++) { Seed(x, 0); Seed(x, height - 1); }
        for (var y = 0; y < height; y++) { Seed(0, y); Seed(width - 1, y); }
        // An explicit stack keeps the fill iterative, so a large background does not deepen the
        // call stack. Light areas enclosed by the logo are unreachable from the edges and stay
        // opaque.
        while (pending.Count > 0)
        {
            var index = pending.Pop();
            if (visited[index]) continue;
            visited[index] = true;
            var color = pixels[index];
            if (!IsBackground(color)) continue;
            pixels[index] = color.WithAlpha(0);
            var x = index % width;
            var y = index / width;
            if (x > 0) Seed(x - 1, y);
            if (x + 1 < width) Seed(x + 1, y);
            if (y > 0) Seed(x, y - 1);
            if (y + 1 < height) Seed(x, y + 1);
        }
        // The edited array is assigned back so the bitmap holds the cleared pixels used in the
        // crop below.
        transparent.Pixels = pixels;
        // Crop to the visible content plus a small margin.
        var left = width;
        var top = height;
        var right = 0;
        var bottom = 0;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (pixels[y * width + x].Alpha > 8)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x + 1);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y + 1);
                }
        // Thrown when every pixel was cleared, for example on a plain light image.
        if (right <= left || bottom <= top) throw new InvalidDataException("扣底后没有可保留的 Logo 内容。");
        // The margin is 2% of the longer box side, with a minimum of 2. A 300×150 box gets 6 px,
        // and a 50-px box gets round(1) = 1, raised to 2.
        var margin = Math.Max(2, (int)Math.Round(Math.Max(right - left, bottom - top) * 0.02));
        left = Math.Max(0, left - margin); top = Math.Max(0, top - margin);
        right = Math.Min(width, right + margin); bottom = Math.Min(height, bottom + margin);
        var croppedWidth = Math.Max(1, right - left);
        var croppedHeight = Math.Max(1, bottom - top);
        using var cropped = new SKBitmap(croppedWidth, croppedHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(cropped))
            canvas.DrawBitmap(transparent, new SKRect(left, top, right, bottom), new SKRect(0, 0, croppedWidth, croppedHeight),
                new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High });
        // A unique temp name plus a move means a failed encode or write never replaces the
        // destination. The finally block removes the temp file if the move did not happen.
        var temporary = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var image = SKImage.FromBitmap(cropped);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
            using (var stream = File.Create(temporary)) data.SaveTo(stream);
            File.Move(temporary, destinationPath, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Counts as background if the pixel is nearly transparent, or if it is a light neutral:
    /// channel spread ≤30 and darkest channel ≥145. (250,245,240) qualifies; (200,150,150) has a
    /// spread of 50 and is kept.
    /// </summary>
    private static bool IsBackground(SKColor color)
    {
        if (color.Alpha < 8) return true;
        var max = Math.Max(color.Red, Math.Max(color.Green, color.Blue));
        var min = Math.Min(color.Red, Math.Min(color.Green, color.Blue));
        return max - min <= 30 && min >= 145;
    }
}
