/*
 * Renders each distinct source image onto fixed-size JPEG canvases, fitted whole and centred on a
 * background colour, optionally stamps a scaled logo, and bundles every output into a zip. Compose
 * clears previous outputs, loads the logo once, then for each output size orders the sources
 * (optionally per size key), loads each with its encoded orientation applied, draws, encodes and
 * records it. OrderSources, LoadLogo and LoadOriented are helpers called only from Compose.
 */
using System.IO.Compression;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// SourcePath keeps the input path the image was rendered from, so callers can map outputs back to
/// originals.
/// </summary>
public sealed record MainImageFile(string Filename, string Path, int Width, int Height, string SourcePath);
public sealed record MainImageSet(IReadOnlyList<MainImageFile> Files, string Archive);
public sealed record MainImageSize(string Key, int Width, int Height);

public static class MainImageComposer
{
    /// <summary>
    /// Key is what sourceOrders is looked up by; the array order is also output order, and LoadLogo
    /// sizing uses the first entry's width.
    /// </summary>
    public static IReadOnlyList<MainImageSize> OutputSizes { get; } = new[]
    {
        new MainImageSize("1:1", 1440, 1440),
        new MainImageSize("3:4", 1440, 1920)
    };
    /// <summary>
    /// Index is 1-based per size, and the size in the name keeps both sizes apart, e.g. index 3 at
    /// 1440x1920 gives main-003-1440x1920.jpg; the cleanup pattern in Compose matches these names.
    /// </summary>
    public static string Filename(int width, int height, int index) => $"main-{index:000}-{width}x{height}.jpg";

    public static MainImageSet Compose(IReadOnlyList<string> sourcePaths, string outputDirectory, string logoPath, double logoX, double logoY, int logoHeight, string? background = null, IReadOnlyDictionary<string, IReadOnlyList<string>>? sourceOrders = null)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        if (sourcePaths.Count == 0) throw new InvalidOperationException("目录里没有可用的主图原图。");
        if (string.IsNullOrWhiteSpace(outputDirectory) || !Path.IsPathFullyQualified(outputDirectory)) throw new ArgumentException("主图输出目录必须是本机绝对路径。", nameof(outputDirectory));
        Directory.CreateDirectory(outputDirectory);
        // Removes earlier outputs so a previous run with more sources leaves no leftover images;
        // ToArray finishes enumeration before deleting.
        foreach (var old in Directory.EnumerateFiles(outputDirectory, "main-*.jpg").ToArray()) File.Delete(old);
        var archive = Path.Combine(outputDirectory, "主图.zip");
        // The archive is rebuilt from scratch below in Create mode, so any old one is removed
        // first.
        if (File.Exists(archive)) File.Delete(archive);
        var color = SKColor.Parse(DetailProductionMediaSettings.NormalizeMainBackground(background));
        // The logo is scaled once against the first size's width and reused for every canvas; it
        // is null when no usable logo path is given.
        using var logo = LoadLogo(logoPath, logoHeight, Math.Max(1, OutputSizes[0].Width));
        var files = new List<MainImageFile>();
        // Duplicates are dropped case-insensitively, so each source yields at most one image per
        // size.
        var distinctSources = sourcePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var size in OutputSizes)
        {
            var orderedSources = OrderSources(distinctSources, sourceOrders?.GetValueOrDefault(size.Key));
            var index = 0;
            foreach (var sourcePath in orderedSources)
            {
            // Incremented before use so numbering starts at 1 and matches Filename.
            index++;
            using var source = LoadOriented(sourcePath);
            using var canvas = new SKBitmap(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var surface = new SKCanvas(canvas))
            {
                surface.Clear(color);
                // Fits the whole source inside the canvas; e.g. 3000x2000 into 1440x1920 gives
                // scale min(0.48, 0.96) = 0.48, a 1440x960 image, offsetY 480.
                var scale = Math.Min(size.Width / (double)source.Width, size.Height / (double)source.Height);
                var targetWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
                var targetHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
                var offsetX = (size.Width - targetWidth) / 2f;
                var offsetY = (size.Height - targetHeight) / 2f;
                using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
                surface.DrawBitmap(source, new SKRect(0, 0, source.Width, source.Height), new SKRect(offsetX, offsetY, offsetX + targetWidth, offsetY + targetHeight), paint);
                if (logo != null)
                {
                    // logoX and logoY are fractions of the canvas locating the logo's centre;
                    // clamping keeps it inside, e.g. logoX 0.5 with a 200px logo on 1440 gives x
                    // 620.
                    var x = (float)Math.Clamp(logoX * size.Width - logo.Width / 2d, 0, Math.Max(0, size.Width - logo.Width));
                    var y = (float)Math.Clamp(logoY * size.Height - logo.Height / 2d, 0, Math.Max(0, size.Height - logo.Height));
                    surface.DrawBitmap(logo, x, y, paint);
                }
            }

            var filename = Filename(size.Width, size.Height, index);
            var output = Path.Combine(outputDirectory, filename);
            using var image = SKImage.FromBitmap(canvas);
            // Canvas pixels are encoded as JPEG at quality 94 before writing.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 94);
            using (var stream = File.Create(output)) data.SaveTo(stream);
            files.Add(new MainImageFile(filename, output, size.Width, size.Height, sourcePath));
            }
        }
        if (files.Count == 0) throw new InvalidOperationException("主图没有生成有效文件。");
        // Entries are stored flat under their filenames, in generation order.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) foreach (var file in files) zip.CreateEntryFromFile(file.Path, file.Filename, CompressionLevel.Optimal);
        return new MainImageSet(files, archive);
    }

    /// <summary>
    /// Requested paths come first in their given order, matched to available ones by full path
    /// ignoring case; blank, unknown or repeated entries are skipped, then remaining available
    /// paths follow in original order.
    /// </summary>
    private static IReadOnlyList<string> OrderSources(IReadOnlyList<string> available, IReadOnlyList<string>? requested)
    {
        // With no requested order the deduplicated input order is kept.
        if (requested == null || requested.Count <= 0) return available;
        var byFull = available.ToDictionary(path => Path.GetFullPath(path), path => path, StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>(available.Count);
        foreach (var item in requested)
        {
            if (string.IsNullOrWhiteSpace(item)) continue;
            var full = Path.GetFullPath(item);
            if (!byFull.TryGetValue(full, out var original) || !used.Add(full)) continue;
            ordered.Add(original);
        }
        foreach (var item in available)
        {
            if (used.Add(Path.GetFullPath(item))) ordered.Add(item);
        }
        return ordered;
    }

    /// <summary>
    /// Returns null when the path is blank or missing, but throws when the file exists and cannot
    /// be decoded.
    /// </summary>
    private static SKBitmap? LoadLogo(string path, int height, int canvasWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var source = SKBitmap.Decode(path) ?? throw new InvalidDataException("Logo 图片无法解码。");
        // Height is held to 20..300 px before the aspect-preserving width is derived.
        var boundedHeight = Math.Clamp(height, 20, 300);
        var scale = boundedHeight / (double)source.Height;
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        // Caps width at 90% of the canvas and recomputes height; e.g. a 1000x100 logo at height
        // 200 would be 2000 wide, so it becomes 1296x130.
        if (width > canvasWidth * 0.9)
        {
            width = (int)Math.Round(canvasWidth * 0.9);
            scale = width / (double)source.Width;
            boundedHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
        }
        var output = new SKBitmap(width, boundedHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(output))
        {
            canvas.DrawBitmap(source, new SKRect(0, 0, source.Width, source.Height), new SKRect(0, 0, width, boundedHeight), new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High });
        }
        source.Dispose();
        return output;
    }

    /// <summary>
    /// Reads the encoded origin from the codec and redraws the decoded pixels so the result is
    /// upright.
    /// </summary>
    private static SKBitmap LoadOriented(string path)
    {
        using var codec = SKCodec.Create(path) ?? throw new InvalidDataException("主图原图无法解码：" + Path.GetFileName(path));
        using var decoded = SKBitmap.Decode(path) ?? throw new InvalidDataException("主图原图无法解码：" + Path.GetFileName(path));
        // A copy is returned because decoded is disposed when the method exits.
        if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft) return decoded.Copy();
        var swapsSize = codec.EncodedOrigin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        // The four origins that rotate by 90 degrees swap output width and height.
        var oriented = new SKBitmap(swapsSize ? decoded.Height : decoded.Width, swapsSize ? decoded.Width : decoded.Height, false);
        // Starts from identity; Persp2 must be 1 since a default matrix is all zeros.
        var matrix = new SKMatrix { ScaleX = 1, ScaleY = 1, Persp2 = 1 };
        switch (codec.EncodedOrigin)
        {
            case SKEncodedOrigin.TopRight:
                matrix.ScaleX = -1; matrix.TransX = decoded.Width; break;
            case SKEncodedOrigin.BottomRight:
                matrix.ScaleX = -1; matrix.ScaleY = -1; matrix.TransX = decoded.Width; matrix.TransY = decoded.Height; break;
            case SKEncodedOrigin.BottomLeft:
                matrix.ScaleY = -1; matrix.TransY = decoded.Height; break;
            case SKEncodedOrigin.LeftTop:
                // Transposes: each point (x, y) maps to (y, x).
                matrix.ScaleX = 0; matrix.ScaleY = 0; matrix.SkewX = 1; matrix.SkewY = 1; break;
            case SKEncodedOrigin.RightTop:
                // Maps (x, y) to (height - y, x), a clockwise quarter turn into the swapped-size
                // bitmap.
                matrix.ScaleX = 0; matrix.ScaleY = 0; matrix.SkewX = -1; matrix.SkewY = 1; matrix.TransX = decoded.Height; break;
            case SKEncodedOrigin.RightBottom:
                matrix.ScaleX = 0; matrix.ScaleY = 0; matrix.SkewX = -1; matrix.SkewY = -1; matrix.TransX = decoded.Height; matrix.TransY = decoded.Width; break;
            case SKEncodedOrigin.LeftBottom:
                matrix.ScaleX = 0; matrix.ScaleY = 0; matrix.SkewX = 1; matrix.SkewY = -1; matrix.TransY = decoded.Width; break;
        }
        using var canvas = new SKCanvas(oriented);
        canvas.SetMatrix(matrix);
        canvas.DrawBitmap(decoded, 0, 0);
        return oriented;
    }
}
