/*
 * Shows a list of image entries one at a time, with zoom about a point, drag panning and keyboard
 * navigation. Load resolves an entry's original file path asynchronously, checks its dimensions
 * with SkiaSharp and decodes a downscaled bitmap on a worker thread. It shows the result only if
 * no newer load has started since. A revision counter, plus a per-load cancellation source linked
 * to the window's lifetime source, keeps stale loads from replacing newer ones. Scale and pan
 * offset are shared by the pointer, keyboard and button handlers and clamped in ApplyTransform. A
 * 200 ms timer polls the owns callback and closes the window once it returns false.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

internal sealed class ImagePreviewWindow : Window
{
    private readonly IReadOnlyList<ImagePreviewEntry> entries;
    /// <summary>
    /// Polled by the timer and checked before and after each load; defaults to a predicate that is
    /// always true.
    /// </summary>
    private readonly Func<bool> owns;
    /// <summary>
    /// Hit testing is off so pointer input reaches the surface; the centered transform origin
    /// matches the Center-relative offset math in ZoomAt.
    /// </summary>
    private readonly Image picture = new() { Stretch = Stretch.Uniform, IsHitTestVisible = false, RenderTransformOrigin = RelativePoint.Center };
    /// <summary>
    /// The transparent background lets empty areas receive pointer events, and clipping hides the
    /// overflow of a zoomed image.
    /// </summary>
    private readonly Grid surface = new() { Name = "ImagePreviewSurface", Background = Brushes.Transparent, ClipToBounds = true, Focusable = true };
    private readonly TextBlock caption = Label("", 14), position = Label("", 12), zoomLabel = Label("100%", 12), status = Label("", 13);
    private readonly Button previous, next, retry;
    private readonly DispatcherTimer ownership;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Source for the load in flight; each Load cancels and replaces it, and only the load that
    /// created it clears it.
    /// </summary>
    private CancellationTokenSource? request;
    private Bitmap? bitmap;
    private int current;
    /// <summary>
    /// Incremented by every Load and on close; a load applies its result only while its ticket
    /// still equals this value.
    /// </summary>
    private long revision;
    private bool closed;
    private double scale = 1;
    private Vector offset;
    /// <summary>
    /// Pointer position at press; non-null only while a left-button drag is panning. dragOffset
    /// holds the offset at that moment.
    /// </summary>
    private Point? drag;
    private Vector dragOffset;

    internal double Scale => scale;
    internal Vector Pan => offset;
    internal int Current => current;

    internal ImagePreviewWindow(Window owner, IReadOnlyList<ImagePreviewEntry> entries, int start, Func<bool>? owns = null)
    {
        // An empty list is rejected because the clamp below needs Count - 1 to be at least 0.
        if (entries.Count == 0) throw new ArgumentException("没有可预览的图片。", nameof(entries));
        this.entries = entries;
        this.owns = owns ?? (() => true);
        // An out-of-range start is pulled into range, e.g. start 7 with 5 entries opens index 4.
        current = Math.Clamp(start, 0, entries.Count - 1);
        Name = "ImagePreviewWindow"; Title = "图片预览"; Width = 1060; Height = 800;
        MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#12151B"); Foreground = Brush.Parse("#F2F3F5");
        FontFamily = owner.FontFamily;
        caption.Name = "ImagePreviewCaption";
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.TextWrapping = TextWrapping.NoWrap;
        position.Name = "ImagePreviewPosition";
        zoomLabel.Name = "ImagePreviewZoom";
        status.Name = "ImagePreviewStatus";
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;
        picture.Name = "ImagePreviewImage";
        surface.Children.Add(picture);
        retry = Action("ImagePreviewRetry", "重新读取原图", () => _ = Load(current));
        retry.IsVisible = false;
        retry.HorizontalAlignment = HorizontalAlignment.Center;
        surface.Children.Add(new StackPanel { Spacing = 14, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24), MaxWidth = 600, Children = { status, retry } });
        AutomationProperties.SetName(surface, "图片预览。左右方向键切换，滚轮缩放，拖动平移，双击复位。");
        var close = Action("ImagePreviewClose", "关闭", () => Close());
        close.IsCancel = true;
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 16, Margin = new Thickness(20, 10) };
        header.Children.Add(caption);
        Grid.SetColumn(position, 1); header.Children.Add(position);
        Grid.SetColumn(close, 2); header.Children.Add(close);
        previous = Action("ImagePreviewPrevious", "上一张", () => Navigate(-1));
        next = Action("ImagePreviewNext", "下一张", () => Navigate(1));
        var reset = Action("ImagePreviewReset", "适合窗口", Reset);
        var minus = Action("ImagePreviewZoomOut", "缩小", () => ZoomAt(scale / 1.25, Center));
        var plus = Action("ImagePreviewZoomIn", "放大", () => ZoomAt(scale * 1.25, Center));
        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { previous, next } };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { minus, zoomLabel, plus, reset } };
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16, Margin = new Thickness(20, 10) };
        footer.Children.Add(navigation);
        Grid.SetColumn(tools, 1); footer.Children.Add(tools);
        // Below 620 wide the tools move to a second row spanning both columns; otherwise they sit
        // beside navigation on one row.
        footer.SizeChanged += (_, e) =>
        {
            var narrow = e.NewSize.Width < 620;
            footer.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
            footer.RowSpacing = 8;
            Grid.SetRow(tools, narrow ? 1 : 0);
            Grid.SetColumn(tools, narrow ? 0 : 1);
            Grid.SetColumnSpan(tools, narrow ? 2 : 1);
        };
        var help = Label("← / → 切换 · 滚轮缩放 · 拖动平移 · 双击复位 · Esc 关闭", 11);
        help.Margin = new Thickness(20, 0, 20, 12);
        Content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), Children = { header, surface, footer, help } };
        Grid.SetRow(surface, 1); Grid.SetRow(footer, 2); Grid.SetRow(help, 3);

        // Each wheel step multiplies the scale by 1.15 per unit of Delta.Y (divides when
        // negative), zooming about the cursor; ignored until an image is loaded.
        surface.PointerWheelChanged += (_, e) => { if (bitmap is null) return; ZoomAt(scale * Math.Pow(1.15, e.Delta.Y), e.GetPosition(surface)); e.Handled = true; };
        surface.PointerPressed += (_, e) =>
        {
            surface.Focus();
            // Focus is taken on any press so keys work, but a drag starts only for the left button
            // with an image shown.
            if (!e.GetCurrentPoint(surface).Properties.IsLeftButtonPressed || bitmap is null) return;
            // Capturing the pointer keeps moves tracked after the cursor leaves the surface.
            drag = e.GetPosition(surface); dragOffset = offset; e.Pointer.Capture(surface);
            surface.Cursor = new Cursor(StandardCursorType.SizeAll);
            e.Handled = true;
        };
        // New offset is the offset at press plus the pointer's displacement; ApplyTransform then
        // clamps it.
        surface.PointerMoved += (_, e) => { if (drag is not { } origin) return; offset = dragOffset + e.GetPosition(surface) - origin; ApplyTransform(); e.Handled = true; };
        surface.PointerReleased += (_, e) => { drag = null; e.Pointer.Capture(null); surface.Cursor = new Cursor(StandardCursorType.Arrow); };
        surface.PointerCaptureLost += (_, _) => drag = null;
        surface.DoubleTapped += (_, e) => { Reset(); e.Handled = true; };
        surface.SizeChanged += (_, _) => ApplyTransform();
        // Tunnel routing lets the window see keys such as the arrows before a focused child
        // handles them; unmatched keys stay unhandled.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Left) _ = Navigate(-1);
            else if (e.Key == Key.Right) _ = Navigate(1);
            else if (e.Key is Key.D0 or Key.NumPad0 or Key.Home) Reset();
            else if (e.Key is Key.OemPlus or Key.Add) ZoomAt(scale * 1.25, Center);
            else if (e.Key is Key.OemMinus or Key.Subtract) ZoomAt(scale / 1.25, Center);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // The timer starts only once the window is open; the first image then loads.
        Opened += async (_, _) => { ownership.Start(); surface.Focus(); await Load(current); };
        ownership = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        ownership.Tick += (_, _) => { if (!this.owns()) Close(); };
        Closed += (_, _) =>
        {
            // Setting closed and raising revision makes any in-flight load discard its result, and
            // cancelling lifetime cancels every linked request token before the source is
            // disposed.
            closed = true; revision++; ownership.Stop(); lifetime.Cancel(); request?.Cancel(); lifetime.Dispose();
            picture.Source = null; picture.DataContext = null; bitmap?.Dispose(); bitmap = null;
        };

        // Without a usable screen the window is fitted to the owner and keeps its decorations;
        // otherwise it becomes borderless over the screen's working area.
        var parent = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
        if (parent is null) { DialogLayout.Fit(this, owner); return; }
        SystemDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = parent.WorkingArea.Position;
        // The working area is in device pixels while Width is in scaled units, e.g. 2880 px at
        // scaling 2.0 gives 1440.
        Width = parent.WorkingArea.Width / parent.Scaling;
        Height = parent.WorkingArea.Height / parent.Scaling;
    }

    private static TextBlock Label(string text, int size) => new() { Text = text, FontSize = size, Foreground = Brush.Parse("#D9DDE6"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private static Button Action(string name, string text, Action action)
    {
        var button = new Button { Name = name, Content = text, MinHeight = 32, Padding = new Thickness(10, 5) };
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Midpoint of the surface, the reference point for offsets and zooming.
    /// </summary>
    private Point Center => new(surface.Bounds.Width / 2, surface.Bounds.Height / 2);

    internal void Reset()
    {
        scale = 1; offset = default; ApplyTransform();
    }
    /// <summary>
    /// Keeps the content under point fixed while the scale changes, clamped to 1–8. E.g. scale 1,
    /// offset 0, point 100 right of center, zoom to 2: offset = 100 − 100 × 2 = −100, so that
    /// content lands at 200 − 100 = 100 again.
    /// </summary>
    internal void ZoomAt(double value, Point point)
    {
        var next = Math.Clamp(value, 1, 8);
        var local = point - Center;
        offset = local - (local - offset) * (next / scale);
        scale = next;
        ApplyTransform();
    }
    private void ApplyTransform()
    {
        if (bitmap is null) return;
        // fit is the uniform-stretch factor; each extent is half the overflow past the surface.
        // E.g. surface 1000×800, image 2000×1000: fit 0.5, at scale 2 extentX = 500 and extentY =
        // 100.
        var fit = Math.Min(surface.Bounds.Width / bitmap.Size.Width, surface.Bounds.Height / bitmap.Size.Height);
        var extentX = Math.Max(0, (bitmap.Size.Width * fit * scale - surface.Bounds.Width) / 2);
        var extentY = Math.Max(0, (bitmap.Size.Height * fit * scale - surface.Bounds.Height) / 2);
        offset = new Vector(Math.Clamp(offset.X, -extentX, extentX), Math.Clamp(offset.Y, -extentY, extentY));
        picture.RenderTransform = new MatrixTransform(new Matrix(scale, 0, 0, scale, offset.X, offset.Y));
        zoomLabel.Text = $"{scale * 100:0}%";
    }

    /// <summary>
    /// At either end the clamp reloads the same index.
    /// </summary>
    internal Task Navigate(int delta) => Load(Math.Clamp(current + delta, 0, entries.Count - 1));

    private async Task Load(int index)
    {
        if (closed || !owns()) return;
        // The previous load is cancelled, and the new source is linked to lifetime so closing
        // cancels it too.
        request?.Cancel();
        var pending = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        request = pending;
        var ticket = ++revision;
        retry.IsVisible = false;
        current = index;
        caption.Text = entries[index].Title;
        Title = "图片预览 · " + caption.Text;
        position.Text = $"{index + 1} / {entries.Count}";
        previous.IsVisible = next.IsVisible = entries.Count > 1;
        previous.IsEnabled = index > 0;
        next.IsEnabled = index < entries.Count - 1;
        // The old bitmap is released and the view reset before decoding, so nothing stale shows
        // during the load.
        picture.Source = null; picture.DataContext = null; bitmap?.Dispose(); bitmap = null;
        Reset();
        status.Text = "正在读取原图…"; status.IsVisible = true;
        Bitmap? decoded = null;
        try
        {
            var path = await entries[index].Original(pending.Token);
            decoded = await Task.Run(() =>
            {
                pending.Token.ThrowIfCancellationRequested();
                // The probe stream is used only to read dimensions; a second stream is opened at
                // the start of the file for decoding.
                using var probe = File.OpenRead(path);
                using var codec = SKCodec.Create(probe) ?? throw new IOException("图片无法读取。");
                // Rejects empty images and anything over 64 million pixels; the long multiply
                // avoids int overflow on sizes like 50000×50000.
                if (codec.Info.Width < 1 || codec.Info.Height < 1 || (long)codec.Info.Width * codec.Info.Height > 64_000_000) throw new IOException("图片尺寸超出预览范围。");
                using var stream = File.OpenRead(path);
                // The longer side is capped at 2200, e.g. 4000×3000 gives target 2200 and a short
                // side of 1650.
                var target = Math.Min(2200, Math.Max(codec.Info.Width, codec.Info.Height));
                var shortSide = Math.Min(codec.Info.Width, codec.Info.Height) * target / (double)Math.Max(codec.Info.Width, codec.Info.Height);
                // For extreme aspect ratios the short side would round below one pixel, e.g.
                // 3000×1 gives 0.73; the full image is decoded and scaled with each side at least
                // 1.
                if (shortSide < 1)
                {
                    using var full = new Bitmap(stream);
                    return full.CreateScaledBitmap(new PixelSize(Math.Max(1, (int)((double)codec.Info.Width * target / Math.Max(codec.Info.Width, codec.Info.Height))), Math.Max(1, (int)((double)codec.Info.Height * target / Math.Max(codec.Info.Width, codec.Info.Height)))), BitmapInterpolationMode.HighQuality);
                }
                // Decoding along the longer side keeps the aspect ratio while honouring the cap.
                return codec.Info.Height > codec.Info.Width ? Bitmap.DecodeToHeight(stream, target, BitmapInterpolationMode.HighQuality)
                    : Bitmap.DecodeToWidth(stream, target, BitmapInterpolationMode.HighQuality);
            }, pending.Token);
            // A stale result returns with decoded still set, so finally disposes it.
            if (closed || !owns() || pending.IsCancellationRequested || revision != ticket) return;
            bitmap = decoded;
            // Cleared so finally does not dispose the bitmap now on screen.
            decoded = null;
            picture.Source = bitmap;
            picture.DataContext = path;
            status.IsVisible = false;
            Reset();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // An error is shown, with the retry button, only if this load is still the current
            // one.
            if (!closed && owns() && revision == ticket)
            {
                status.Text = "原图未能载入：" + exception.Message;
                retry.IsVisible = true;
            }
        }
        finally
        {
            decoded?.Dispose();
            // A newer load may already own request; only this load's own source is cleared.
            if (ReferenceEquals(request, pending)) request = null;
            pending.Dispose();
        }
    }
}
