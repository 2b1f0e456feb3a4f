// Stands in for macOS CoreGraphics: CGRect/CGPoint, CGImage, CGPath, CGColorSpace, the PDF
// document/page and a bitmap context that draws into a caller's pixel buffer. A PDF page is
// read with pdfinfo and drawn by pdftoppm (Debian poppler-utils); the page is composited into
// the buffer with SkiaSharp at the context's current scale and offset.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using ObjCRuntime;
using SkiaSharp;

namespace CoreGraphics;

public readonly record struct CGPoint(double X, double Y);

public readonly record struct CGSize(double Width, double Height);

public readonly record struct CGRect(double X, double Y, double Width, double Height)
{
    public static readonly CGRect Empty = default;
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public CGSize Size => new(Width, Height);
    public bool Contains(CGPoint point) => point.X >= X && point.X < X + Width && point.Y >= Y && point.Y < Y + Height;
}

/// <summary>A decoded image (the ImageIO stand-in decodes with SkiaSharp).</summary>
public sealed class CGImage : IDisposable
{
    internal CGImage(SKBitmap bitmap, string? sourcePath = null)
    {
        Bitmap = bitmap;
        SourcePath = sourcePath;
    }

    internal SKBitmap Bitmap { get; }
    /// <summary>The file the image was read from, when it came from one.</summary>
    internal string? SourcePath { get; }
    public long Width => Bitmap.Width;
    public long Height => Bitmap.Height;
    public void Dispose() => Bitmap.Dispose();
}

public sealed class CGPath : IDisposable
{
    private CGPath(CGRect bounds) => BoundingBox = bounds;
    public CGRect BoundingBox { get; }
    public static CGPath FromRect(CGRect rect) => new(rect);
    public void Dispose() { }
}

public sealed class CGColorSpace : IDisposable
{
    private CGColorSpace() { }
    public static CGColorSpace CreateDeviceRGB() => new();
    public void Dispose() { }
}

public enum CGImageAlphaInfo
{
    None = 0,
    PremultipliedLast = 1,
    PremultipliedFirst = 2,
    Last = 3,
    First = 4,
    NoneSkipLast = 5,
    NoneSkipFirst = 6
}

public enum CGPDFBox
{
    Media = 0,
    Crop = 1,
    Bleed = 2,
    Trim = 3,
    Art = 4
}

/// <summary>A PDF file; its page count and media boxes come from <c>pdfinfo -box</c>.</summary>
public sealed class CGPDFDocument : IDisposable
{
    private readonly Dictionary<int, CGRect> mediaBoxes;

    private CGPDFDocument(string path, int pages, Dictionary<int, CGRect> mediaBoxes)
    {
        Path = path;
        Pages = pages;
        this.mediaBoxes = mediaBoxes;
    }

    internal string Path { get; }
    public nint Pages { get; }

    public static CGPDFDocument? FromFile(string path)
    {
        if (!File.Exists(path)) return null;
        var info = Poppler.Run("pdfinfo", ["-box", "-f", "1", "-l", "100000", path]);
        if (info is null) return null;
        var pagesMatch = Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline);
        if (!pagesMatch.Success) return null;
        var boxes = new Dictionary<int, CGRect>();
        foreach (Match match in Regex.Matches(info, @"^Page\s+(\d+)\s+MediaBox:\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)", RegexOptions.Multiline))
        {
            double Read(int group) => double.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
            boxes[int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)] = new CGRect(Read(2), Read(3), Read(4) - Read(2), Read(5) - Read(3));
        }
        // pdfinfo prints per-page boxes only when asked for a range; a single-page file gives the
        // document's box without a page number.
        if (boxes.Count == 0)
        {
            var single = Regex.Match(info, @"^MediaBox:\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)", RegexOptions.Multiline);
            if (single.Success)
            {
                double Read(int group) => double.Parse(single.Groups[group].Value, CultureInfo.InvariantCulture);
                boxes[1] = new CGRect(Read(1), Read(2), Read(3) - Read(1), Read(4) - Read(2));
            }
        }
        return new CGPDFDocument(path, int.Parse(pagesMatch.Groups[1].Value, CultureInfo.InvariantCulture), boxes);
    }

    /// <summary>1-based, as in CoreGraphics.</summary>
    public CGPDFPage? GetPage(nint pageNumber)
    {
        var number = (int)pageNumber;
        // Besides pages outside 1 to Pages, this stub also gives null for a page whose media box
        // pdfinfo did not print, where CoreGraphics hands out every page in that range.
        if (number < 1 || number > Pages || !mediaBoxes.TryGetValue(number, out var box)) return null;
        return new CGPDFPage(this, number, box);
    }

    public void Dispose() { }
}

public sealed class CGPDFPage : IDisposable
{
    private readonly CGRect mediaBox;

    internal CGPDFPage(CGPDFDocument document, int pageNumber, CGRect mediaBox)
    {
        Document = document;
        PageNumber = pageNumber;
        this.mediaBox = mediaBox;
    }

    internal CGPDFDocument Document { get; }
    public nint PageNumber { get; }
    /// <summary>
    /// The box argument is ignored and the media box is always returned, while CoreGraphics returns
    /// the box asked for (crop, bleed, trim or art) and falls back to the media box only where the
    /// page lacks that box.
    /// </summary>
    public CGRect GetBoxRect(CGPDFBox box) => mediaBox;
    public void Dispose() { }
}

/// <summary>Draws into a caller-owned RGBA buffer, top row first as CoreGraphics stores it.</summary>
public class CGBitmapContext : IDisposable
{
    private readonly SKSurface surface;
    private readonly int height;
    private double scaleX = 1, scaleY = 1, translateX, translateY;
    private SKColor fill = SKColors.Black;

    public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGImageAlphaInfo bitmapInfo)
    {
        if (bitsPerComponent != 8) throw new ArgumentOutOfRangeException(nameof(bitsPerComponent));
        // The pixels are always taken as RGBA with alpha last, so First and PremultipliedFirst
        // still keep alpha in the fourth byte, unlike CoreGraphics, which puts it first; the
        // colour space argument is not used.
        var alpha = bitmapInfo is CGImageAlphaInfo.PremultipliedLast or CGImageAlphaInfo.PremultipliedFirst ? SKAlphaType.Premul : SKAlphaType.Unpremul;
        var info = new SKImageInfo((int)width, (int)height, SKColorType.Rgba8888, alpha);
        surface = SKSurface.Create(info, data, (int)bytesPerRow) ?? throw new ArgumentException("Bitmap context could not be created.");
        this.height = (int)height;
    }

    public void SetFillColor(double red, double green, double blue, double alpha)
        => fill = new SKColor((byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255), (byte)Math.Round(alpha * 255));

    public void ScaleCTM(double sx, double sy)
    {
        scaleX *= sx;
        scaleY *= sy;
    }

    public void TranslateCTM(double tx, double ty)
    {
        translateX += tx * scaleX;
        translateY += ty * scaleY;
    }

    /// <summary>CoreGraphics user space has its origin bottom-left; the buffer's first row is the top.</summary>
    private SKRect DeviceRect(CGRect rect)
    {
        var left = translateX + rect.X * scaleX;
        var bottom = translateY + rect.Y * scaleY;
        var w = rect.Width * scaleX;
        var h = rect.Height * scaleY;
        return new SKRect((float)left, (float)(height - bottom - h), (float)(left + w), (float)(height - bottom));
    }

    public void FillRect(CGRect rect)
    {
        using var paint = new SKPaint { Color = fill, Style = SKPaintStyle.Fill };
        surface.Canvas.DrawRect(DeviceRect(rect), paint);
        surface.Canvas.Flush();
    }

    /// <summary>Renders the page with pdftoppm at the current scale and places its media box.</summary>
    public void DrawPDFPage(CGPDFPage page)
    {
        var box = page.GetBoxRect(CGPDFBox.Media);
        var target = DeviceRect(box);
        var width = Math.Max(1, (int)Math.Ceiling(target.Width));
        var height = Math.Max(1, (int)Math.Ceiling(target.Height));
        var prefix = Path.Combine(Path.GetTempPath(), "cgpdf-" + Guid.NewGuid().ToString("N"));
        try
        {
            var number = page.PageNumber.ToString(CultureInfo.InvariantCulture);
            // When pdftoppm is missing or fails, this throws InvalidDataException, while the
            // CoreGraphics call returns nothing and raises no error.
            if (Poppler.Run("pdftoppm", ["-f", number, "-l", number, "-png", "-singlefile",
                    "-scale-to-x", width.ToString(CultureInfo.InvariantCulture), "-scale-to-y", height.ToString(CultureInfo.InvariantCulture),
                    page.Document.Path, prefix]) is null || !File.Exists(prefix + ".png"))
                throw new InvalidDataException("pdftoppm could not render page " + number + ".");
            using var rendered = SKBitmap.Decode(prefix + ".png") ?? throw new InvalidDataException("pdftoppm output could not be read.");
            surface.Canvas.DrawBitmap(rendered, target);
            surface.Canvas.Flush();
        }
        finally
        {
            try { File.Delete(prefix + ".png"); } catch (IOException) { }
        }
    }

    public void Dispose()
    {
        surface.Dispose();
        GC.SuppressFinalize(this);
    }
}

internal static class Poppler
{
    /// <summary>Runs a poppler-utils tool; null when it cannot start or fails.</summary>
    internal static string? Run(string tool, IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(start);
            if (process is null) return null;
            var stderr = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            _ = stderr.Result;
            return process.ExitCode == 0 ? output : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
