using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A contact sheet of the source clip where every sampled frame carries the
/// second it was taken at: the model's guide to when a garment is actually put
/// on, instead of guessing from a bare grid.
/// </summary>
public static class LookTimelineSheet
{
    public const int Columns = 6;
    public const int TileEdge = 400;
    private const double SheetPixels = 2.1e6;

    /// <summary>
    /// Frames are assumed to be evenly spaced from zero. Tile i is labelled i * stepSeconds, so
    /// with a step of 0.5 the seventh tile reads "3.0s".
    /// </summary>
    public static string Build(IReadOnlyList<string> frames, double stepSeconds, string outputPath,
                               int columns = Columns, int tileEdge = TileEdge)
    {
        if (frames.Count == 0) throw new ArgumentException("no frames", nameof(frames));

        // Only the first frame sets the tile shape. Later frames with another aspect ratio are
        // stretched into it.
        using var sample = SKBitmap.Decode(frames[0])
                           ?? throw new InvalidDataException($"无法读取参考帧 {frames[0]}");
        // Portrait footage keeps its orientation instead of being squeezed into
        // landscape tiles.
        var portrait = sample.Height >= sample.Width;
        int rows = (int)Math.Ceiling(frames.Count / (double)columns);
        // The longer side is capped at the tile edge while the whole sheet keeps
        // roughly the same pixel count; the shorter side follows the source aspect.
        int larger = Math.Max(sample.Width, sample.Height);
        // Worked example: 30 frames at 1920x1080 give sqrt(2.1e6 / 30 * 1920 / 1080) ≈ 352.8,
        // which floors to 352. Tiles are 352x198, and a 6x5 grid is 2112x990, about 2.09 million
        // pixels.
        int smaller = (int)Math.Floor(Math.Min(tileEdge,
            Math.Sqrt(SheetPixels / frames.Count * larger / Math.Min(sample.Width, sample.Height))));
        // Clamped to at least 1 so extreme aspect ratios still give a valid bitmap width.
        int tileSmaller = Math.Max(1, (int)Math.Round(smaller * (double)Math.Min(sample.Width, sample.Height) / Math.Max(sample.Width, sample.Height)));
        int tileWidth = portrait ? tileSmaller : smaller, tileHeight = portrait ? smaller : tileSmaller;
        using var canvas = new SKBitmap(columns * tileWidth, rows * tileHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold);
        // This uses integer division, so a 352 edge gives 39. The floor of 18 keeps stamps
        // readable on small tiles.
        using var font = new SKFont(typeface: typeface, size: Math.Max(18, smaller / 9));
        using var fill = new SKPaint { Color = SKColors.Yellow, IsAntialias = true };
        using var outline = new SKPaint { Color = SKColors.Black, IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(2, font.Size / 8) };
        // The cell divider keeps neighbouring frames apart.
        using var divider = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
        using var tile = new SKPaint { IsAntialias = true };
        using var surface = new SKCanvas(canvas);
        surface.Clear(SKColors.Black);
        for (int index = 0; index < frames.Count; index++)
        {
            using var shot = SKBitmap.Decode(frames[index])
                             ?? throw new InvalidDataException($"无法读取参考帧 {frames[index]}");
            using var cell = shot.Resize(new SKImageInfo(tileWidth, tileHeight), new SKSamplingOptions(SKCubicResampler.Mitchell))
                             ?? throw new InvalidDataException($"参考帧缩放失败 {frames[index]}");
            // Tiles fill row by row. Index 7 with 6 columns lands in column 1 of row 1.
            int x = (index % columns) * tileWidth, y = (index / columns) * tileHeight;
            surface.DrawBitmap(cell, x, y, tile);
            // Fine strides get two decimals, coarse ones one.
            string stamp = (index * stepSeconds).ToString(stepSeconds < 0.25 ? "0.00" : "0.0",
                               System.Globalization.CultureInfo.InvariantCulture) + "s";
            float labelY = y + font.Size + 6;
            // The stroke is drawn first and the fill over it, so yellow digits get a black rim
            // that stays legible on any footage.
            surface.DrawText(stamp, x + 8, labelY, SKTextAlign.Left, font, outline);
            surface.DrawText(stamp, x + 8, labelY, SKTextAlign.Left, font, fill);
            // The divider is drawn last so it sits above the frame and the stamp.
            surface.DrawRect(x, y, tileWidth, tileHeight, divider);
        }

        using var image = SKImage.FromBitmap(canvas);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 90)
                         ?? throw new InvalidDataException("时间线拼图 JPEG 编码失败。");
        using var output = File.Create(outputPath);
        jpeg.SaveTo(output);
        return outputPath;
    }
}
