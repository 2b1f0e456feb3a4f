using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Lays companion piece images out as one reference sheet on white: each piece is cropped to its
/// content and centred with a margin in its own 512×768 cell.
/// </summary>
public static class StyleCompanionSheet
{
    /// <summary>
    /// The content bounds of a piece image, sampled on a coarse grid. Images with transparency are
    /// judged by alpha; opaque images by their colour distance from the top-left pixel. The bounds
    /// are padded by a fortieth of their size, at least 2 px.
    /// </summary>
    private static SKRect ContentBounds(SKBitmap source)
    {
        var width = source.Width;
        var height = source.Height;
        // The top-left pixel stands in for the backdrop colour.
        var corner = source.GetPixel(0, 0);
        var clearCorners = source.AlphaType != SKAlphaType.Opaque;
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        // Sampling every stride pixels keeps the scan to about 400 steps along the shorter side.
        // For example, a 2000×3000 image uses a stride of 5.
        var stride = Math.Max(1, Math.Min(width, height) / 400);

        for (var y = 0; y < height; y += stride)
            for (var x = 0; x < width; x += stride)
            {
                var pixel = source.GetPixel(x, y);
                // The alpha threshold of 24 and a summed RGB distance of 36 let faint shadows and
                // compression noise count as backdrop.
                var isFabric = clearCorners
                    ? pixel.Alpha > 24
                    : Math.Abs(pixel.Red - corner.Red) + Math.Abs(pixel.Green - corner.Green) + Math.Abs(pixel.Blue - corner.Blue) > 36;
                if (!isFabric) continue;
                if (x < left) left = x;
                if (y < top) top = y;
                if (x > right) right = x;
                if (y > bottom) bottom = y;
            }

        // No content found: keep the whole image.
        if (right <= left || bottom <= top)
            return new SKRect(0, 0, width, height);
        // For example, content 400 px wide gets a 10 px pad on each side, and content 40 px wide
        // gets the 2 px minimum.
        var padX = Math.Max(2f, (right - left) / 40f);
        var padY = Math.Max(2f, (bottom - top) / 40f);
        return new SKRect(Math.Max(0f, left - padX), Math.Max(0f, top - padY),
            Math.Min(width, right + padX), Math.Min(height, bottom + padY));
    }

    public static string Render(IReadOnlyList<string> paths, string outputPath, Action<string> log = null)
    {
        var existing = paths.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).ToArray();
        if (existing.Length == 0) return null;
        var loaded = new List<SKBitmap>();
        var temp = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            foreach (var path in existing)
            {
                var bitmap = SKBitmap.Decode(path);
                if (bitmap is { Width: > 0, Height: > 0 }) loaded.Add(bitmap);
            }
            if (loaded.Count == 0) return null;
            // Up to four pieces share one row; more wrap three to a row.
            var perRow = loaded.Count <= 4 ? loaded.Count : 3;
            var rows = (loaded.Count + perRow - 1) / perRow;
            var menuWidth = 512 * perRow;
            var menuHeight = 768 * rows;
            var info = new SKImageInfo(menuWidth, menuHeight);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            using var drawn = new SKPaint() { IsAntialias = true, FilterQuality = SKFilterQuality.High };
            for (var i = 0; i < loaded.Count; i++)
            {
                var bitmap = loaded[i];
                // Crop each piece to its content, then fit it centred in its cell with a margin.
                var content = ContentBounds(bitmap);
                var cell = i % perRow;
                var row = i / perRow;
                var left = cell * 512;
                var top = row * 768;
                var margin = 28f;
                // The scale fits both dimensions inside the margin, so the piece is up- or
                // down-scaled to touch the tighter edge. For example, 400×1200 content scales by
                // 0.593.
                var scale = Math.Min((512f - margin * 2) / content.Width, (768f - margin * 2) / content.Height);
                var drawnWidth = content.Width * scale;
                var drawnHeight = content.Height * scale;
                var target = new SKRect(
                    left + (512 - drawnWidth) / 2, top + (768 - drawnHeight) / 2,
                    left + (512 + drawnWidth) / 2, top + (768 + drawnHeight) / 2);
                canvas.DrawBitmap(bitmap, content, target, drawn);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 92);
            // Write to a temporary file first so a reader never sees a partly written sheet.
            using (var stream = File.Create(temp)) data.SaveTo(stream);
            // Overwrites any existing sheet in one move after the file is complete.
            File.Move(temp, outputPath, true);
            log?.Invoke($"搭配品拼图：{loaded.Count} 件合并为 1 张参考图。");
            return outputPath;
        }
        catch (Exception ex)
        {
            log?.Invoke("搭配品拼图失败：" + ex.Message);
            return null;
        }
        finally
        {
            // Bitmaps are disposed and any leftover temporary file removed on every path,
            // including early returns. Delete failures are ignored so cleanup never hides the
            // result.
            foreach (var bitmap in loaded) bitmap.Dispose();
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
