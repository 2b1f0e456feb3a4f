/*
 * Avalonia control that previews the main image on the brand background with the logo drawn on
 * top, and lets the user drag the logo or pick a background colour from the image. The image is
 * decoded once into an SKBitmap for pixel sampling and re-encoded to an Avalonia Bitmap for
 * drawing. Set pushes the current settings in; pointer input reports back through Moved, as 0–1
 * fractions of the control size, or through Picked as a hex colour, and the caller feeds results
 * back through Set. The control owns its three bitmaps and frees them in Dispose.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

internal sealed class DetailMainPreview : Control, IDisposable
{
    private readonly SKBitmap? pixels;
    private readonly Bitmap? source;
    private Bitmap? logo;
    private string? logoPath;
    private double x, y;
    private int logoHeight;
    private bool dragging;
    private bool portrait = true;
    private string background = "#EEEEEC";
    public Action<double, double>? Moved { get; set; }
    public Action<string>? Picked { get; set; }
    public bool Picking { get; set; }
    public DetailMainPreview(string? path)
    {
        // Width stays 240; 320 is the 4:3 portrait height that Set recomputes.
        Width = 240; Height = 320; HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        if (path is null) return;
        // The decoded pixels are kept for colour picking, and a lossless PNG copy is made for
        // rendering.
        pixels = ImageCompressor.DecodeOriented(path);
        using var image = SKImage.FromBitmap(pixels);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = data.AsStream();
        source = new Bitmap(stream);
    }
    public void Set(string? path, double left, double top, int height, string color, bool isPortrait)
    {
        // The logo file is reloaded only when its path changes, and the old bitmap is disposed.
        if (logoPath != path)
        {
            logo?.Dispose();
            logo = path is null ? null : new Bitmap(path);
            logoPath = path;
        }
        x = left; y = top; logoHeight = height; background = DetailProductionMediaSettings.NormalizeMainBackground(color);
        // Portrait gives 240 × 4/3 = 320; otherwise the control is square.
        portrait = isPortrait; Height = portrait ? Width * 4.0 / 3.0 : Width; InvalidateVisual();
    }
    private Rect SourceRect()
    {
        if (source is null) return default;
        // Fits the image inside the bounds and centres it: 1000×500 in 240×320 gives scale 0.24,
        // 240×120, top at 100.
        double scale = Math.Min(Bounds.Width / source.PixelSize.Width, Bounds.Height / source.PixelSize.Height);
        double width = source.PixelSize.Width * scale, height = source.PixelSize.Height * scale;
        return new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
    }
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(Brush.Parse(background), new Rect(Bounds.Size));
        if (source is not null) context.DrawImage(source, SourceRect());
        if (logo is not null)
        {
            // Logo height scales with control width: 144 at width 240 gives 24. Width is capped at
            // 90% with height reduced to match, and x, y place the centre, clamped to keep the
            // logo inside.
            var height = logoHeight / 1440.0 * Bounds.Width;
            var width = height * logo.PixelSize.Width / logo.PixelSize.Height;
            if (width > Bounds.Width * 0.9) { height *= Bounds.Width * 0.9 / width; width = Bounds.Width * 0.9; }
            context.DrawImage(logo, new Rect(Math.Clamp(x * Bounds.Width - width / 2, 0, Bounds.Width - width),
                Math.Clamp(y * Bounds.Height - height / 2, 0, Bounds.Height - height), width, height));
        }
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var point = e.GetPosition(this);
        if (Picking)
        {
            if (pixels is not null && SourceRect() is var rect && rect.Contains(point))
            {
                // Maps the click to source pixel indices, clamped to the image; fully transparent
                // pixels are ignored, and clicks outside the image report the current background.
                var color = pixels.GetPixel(
                    Math.Clamp((int)((point.X - rect.X) / rect.Width * pixels.Width), 0, pixels.Width - 1),
                    Math.Clamp((int)((point.Y - rect.Y) / rect.Height * pixels.Height), 0, pixels.Height - 1));
                if (color.Alpha == 0) return;
                Picked?.Invoke($"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}");
            }
            else Picked?.Invoke(background);
        }
        else if (logo is not null) { dragging = true; e.Pointer.Capture(this); Place(point); }
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e) { base.OnPointerMoved(e); if (dragging) Place(e.GetPosition(this)); }
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { base.OnPointerReleased(e); dragging = false; e.Pointer.Capture(null); }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { base.OnPointerCaptureLost(e); dragging = false; }
    /// <summary>
    /// Max(1, …) avoids dividing by zero before layout has given the control a size.
    /// </summary>
    private void Place(Point point) => Moved?.Invoke(Math.Clamp(point.X / Math.Max(1, Bounds.Width), 0, 1), Math.Clamp(point.Y / Math.Max(1, Bounds.Height), 0, 1));
    public void Dispose() { logo?.Dispose(); source?.Dispose(); pixels?.Dispose(); }
}
