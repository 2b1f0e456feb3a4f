// Stands in for macOS ImageIO: CGImageSource reads an image file (decoded with SkiaSharp) and
// hands out its first image as a CGImage.
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace ImageIO;

public sealed class CGImageOptions { }

public sealed class CGImageSource : IDisposable
{
    private readonly string path;

    private CGImageSource(string path) => this.path = path;

    public static CGImageSource? FromUrl(NSUrl url)
        => url.Path is { } path && File.Exists(path) ? new CGImageSource(path) : null;

    public CGImage? CreateImage(int index, CGImageOptions? options)
    {
        if (index != 0) return null;
        var bitmap = SKBitmap.Decode(path);
        return bitmap is null ? null : new CGImage(bitmap, path);
    }

    public void Dispose() { }
}
