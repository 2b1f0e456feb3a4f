/*
 * Two Avalonia controls draw a garment photo for print work. PrintCenterCalibration lets the user
 * pan and zoom the photo and edit an LPrintCalibrationState. The edits cover a vertical centre
 * line, a horizontal neck line, a printable rectangle and two two-click measurement lines, and
 * they support undo and redo. PrintCenterPlacement shows a calibrated garment with an art bitmap
 * inside a safe rectangle. The user can move the art or resize it from its corner, and the control
 * reports width and offsets in centimetres. Both controls keep positions in image pixels and
 * convert them to view coordinates from the scale and origin computed in their last Render.
 */
namespace AIVideoStudio.Mac;

using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

// Canvas that draws the real garment image with the centre guide and a draggable art placement.

internal sealed class PrintCenterCalibration : Control
{
    /// <summary>
    /// The active tool string picks what a left-button press edits; "平移" drags the view instead of
    /// the calibration.
    /// </summary>
    private string tool = "平移";
    private Bitmap? image;
    private LPrintCalibrationState? state;
    private double zoom = 1;
    private Vector pan;
    private double scale = 1;
    private Point origin;
    private string dragPart = "";
    private Point start;
    private Point pointerStart;
    /// <summary>
    /// First endpoint of a pending measurement line, in image pixels; it is dropped whenever the
    /// tool or image changes.
    /// </summary>
    private Point? first;
    /// <summary>
    /// Calibration value captured at press time; drag edits are computed from it plus the total
    /// pointer delta, so small move errors do not add up.
    /// </summary>
    private PrintCalibrationValue initial;
    private bool dragging;
    public string Tool
    {
        get => tool;
        set
        {
            tool = value;
            first = null;
            InvalidateVisual();
        }
    }
    public Action? Changed { get; set; }
    public PrintCenterCalibration()
    {
        Focusable = true;
        ClipToBounds = true;
        MinHeight = 300;
    }
    public void SetImage(Bitmap bitmap, LPrintCalibrationState calibration)
    {
        image = bitmap;
        state = calibration;
        first = null;
        Fit();
    }
    public void Clear()
    {
        image = null;
        state = null;
        first = null;
        dragging = false;
        InvalidateVisual();
    }
    public void Fit()
    {
        zoom = 1;
        pan = default;
        InvalidateVisual();
    }
    public void ActualPixels()
    {
        if (image is null) return;
        // Makes the final scale exactly 1, one image pixel per view unit; for example, a fit scale
        // of 0.5 gives zoom 2. This path skips the Zoom clamp.
        zoom = 1 / FitScale();
        pan = default;
        InvalidateVisual();
    }
    public void Zoom(double factor)
    {
        // Zoom is kept between 0.1 and 20 times the fitted size.
        zoom = Math.Clamp(zoom * factor, .1, 20);
        InvalidateVisual();
    }
    private double FitScale()
    {
        return image is null
            ? 1
            : Math.Max(.001, Math.Min(Bounds.Width / image.PixelSize.Width, Bounds.Height / image.PixelSize.Height));
    }
    /// <summary>
    /// Converts a view point to image pixels using the origin and scale from the last Render,
    /// clamped to the state's width and height. It needs state to be non-null.
    /// </summary>
    private Point Pixel(Point p)
    {
        return new(Math.Clamp((p.X - origin.X) / scale, 0, state!.Width), Math.Clamp((p.Y - origin.Y) / scale, 0, state.Height));
    }
    private Point Map(double x, double y)
    {
        return new(origin.X + x * scale, origin.Y + y * scale);
    }
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(Brush.Parse("#11151B"), new(Bounds.Size));
        if (image is null || state is null) return;
        scale = FitScale() * zoom;
        // Centres the scaled image in the control, then shifts it by the pan offset.
        origin = new((Bounds.Width - image.PixelSize.Width * scale) / 2 + pan.X, (Bounds.Height - image.PixelSize.Height * scale) / 2 + pan.Y);
        context.DrawImage(image, new(origin, new Size(image.PixelSize.Width * scale, image.PixelSize.Height * scale)));
        var value = state.Value;
        var purple = Brush.Parse("#BC9BFF");
        // The guide lines run the full height or width of the state in image pixels and are mapped
        // through the current view transform.
        context.DrawLine(new Pen(purple, 1.5), Map(value.CenterX, 0), Map(value.CenterX, state.Height));
        context.DrawLine(new Pen(Brush.Parse("#FFCA72"), 1.5), Map(0, value.NeckY), Map(state.Width, value.NeckY));
        var rect = new Rect(Map(value.Left, value.Top), Map(value.Right, value.Bottom));
        context.DrawRectangle(null, new Pen(purple, 2), rect);
        // Only the top-left and bottom-right corners get handles, matching the two corners a press
        // can grab.
        foreach (var handle in new[] { rect.TopLeft, rect.BottomRight }) context.FillRectangle(purple, new Rect(handle.X - 5, handle.Y - 5, 10, 10));
        void Reference(LPrintReference h, IBrush brush)
        {
            var a = Map(h.X1, h.Y1); var b = Map(h.X2, h.Y2);
            context.DrawLine(new Pen(brush, 2), a, b);
            context.DrawEllipse(brush, null, a, 4, 4);
            context.DrawEllipse(brush, null, b, 4, 4);
        }
        Reference(state.ChestReference, Brush.Parse("#61E3B2")); Reference(state.LengthReference, Brush.Parse("#65C8FF"));
        // Marks the first click of a measurement that is still waiting for its second point.
        if (first is Point p) context.DrawEllipse(Brushes.White, null, Map(p.X, p.Y), 5, 5);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (state is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        var p = e.GetPosition(this);
        var point = Pixel(p);
        // The measurement tools take two presses: the first stores a point, and the second sends
        // both to the state and clears it, with no drag.
        if (Tool is "胸宽尺线" or "衣长尺线")
        {
            if (first is null) first = point;
            else
            {
                if (Tool == "胸宽尺线") state.MeasureChest(first.Value.X, first.Value.Y, point.X, point.Y);
                else state.MeasureLength(first.Value.X, first.Value.Y, point.X, point.Y);
                first = null;
                Changed?.Invoke();
            }
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        initial = state.Value;
        start = point;
        pointerStart = p;
        dragPart = Tool;
        if (Tool == "可印区")
        {
            var left = Map(initial.Left, initial.Top);
            var right = Map(initial.Right, initial.Bottom);
            // Inside 16 view units of a corner, the press resizes from that corner; otherwise it
            // moves the whole rectangle. The top-left corner is checked first.
            dragPart = Math.Sqrt(Math.Pow(p.X - left.X, 2) + Math.Pow(p.Y - left.Y, 2)) < 16 ? "左上" :
                Math.Sqrt(Math.Pow(p.X - right.X, 2) + Math.Pow(p.Y - right.Y, 2)) < 16 ? "右下" : "可印区";
        }
        // The checkpoint is taken once per drag, before any change; panning touches only the view
        // and takes none.
        if (Tool != "平移") state.Checkpoint();
        dragging = true;
        e.Pointer.Capture(this);
        // Applying at press time makes the centre and neck tools jump to the pointer at once; for
        // a move, the delta is still zero.
        Apply(point, p);
        e.Handled = true;
    }
    private void Apply(Point p, Point view)
    {
        if (state is null) return;
        var dx = p.X - start.X;
        var dy = p.Y - start.Y;
        if (dragPart == "平移")
        {
            // Panning works in view units and moves pointerStart forward, so each move adds only
            // its own step.
            pan += view - pointerStart;
            pointerStart = view;
        }
        else
        {
            // The lambda switches on dragPart. Corner drags keep at least 1 pixel between opposite
            // edges; with initial Right 300, dragging Left to 320 stores 299. A whole-rectangle
            // move clamps the delta to keep the rectangle inside the image; with Left 100, Right
            // 300 and Width 500, dx 250 becomes 200, giving Left 300 and Right 500.
            state.Change(v =>
            {
                return dragPart switch
                {
                    "中线" => v with { CenterX = p.X },
                    "领口" => v with { NeckY = p.Y },
                    "左上" => v with { Left = Math.Min(p.X, initial.Right - 1), Top = Math.Min(p.Y, initial.Bottom - 1) },
                    "右下" => v with { Right = Math.Max(p.X, initial.Left + 1), Bottom = Math.Max(p.Y, initial.Top + 1) },
                    "可印区" => v with
                    {
                        Left = initial.Left + Math.Clamp(dx, -initial.Left, state.Width - initial.Right),
                        Right = initial.Right + Math.Clamp(dx, -initial.Left, state.Width - initial.Right),
                        Top = initial.Top + Math.Clamp(dy, -initial.Top, state.Height - initial.Bottom),
                        Bottom = initial.Bottom + Math.Clamp(dy, -initial.Top, state.Height - initial.Bottom)
                    },
                    _ => v
                };
            }, false);
            Changed?.Invoke();
        }
        InvalidateVisual();
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!dragging || state is null) return;
        var p = e.GetPosition(this);
        Apply(Pixel(p), p);
        e.Handled = true;
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        dragging = false;
        // Releasing capture ends the drag; losing capture below clears the flag too, so a later
        // move cannot keep editing.
        e.Pointer.Capture(null);
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        dragging = false;
    }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel notch scales zoom by 1.15 either way, depending only on the sign of the
        // vertical delta.
        Zoom(e.Delta.Y > 0 ? 1.15 : 1 / 1.15);
        e.Handled = true;
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (state is null) return;
        // Ctrl or Cmd with Y, or with Shift+Z, redoes; with Z alone it undoes.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 && e.Key is Key.Z or Key.Y)
        {
            if (e.Key == Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) state.Redo(); else state.Undo();
        }
        else if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // Arrow keys nudge by one image pixel. The centre tool uses only left and right, the
            // neck tool only up and down, and the rectangle uses both axes with the same in-image
            // clamp as dragging.
            double dx = e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0;
            double dy = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
            if (Tool == "中线") state.Change(v => v with { CenterX = v.CenterX + dx }, true);
            else if (Tool == "领口") state.Change(v => v with { NeckY = v.NeckY + dy }, true);
            else if (Tool == "可印区") state.Change(v => v with
            {
                Left = v.Left + Math.Clamp(dx, -v.Left, state.Width - v.Right),
                Right = v.Right + Math.Clamp(dx, -v.Left, state.Width - v.Right),
                Top = v.Top + Math.Clamp(dy, -v.Top, state.Height - v.Bottom),
                Bottom = v.Bottom + Math.Clamp(dy, -v.Top, state.Height - v.Bottom)
            }, true);
            else return;
        }
        else return;
        Changed?.Invoke(); InvalidateVisual(); e.Handled = true;
    }
}
internal sealed class PrintCenterPlacement : Control
{
    private Bitmap? garment;
    private Bitmap? art;
    private double center;
    private double neck;
    private double pixelsPerCm = 1;
    private double pixelsPerCmY = 1;
    /// <summary>
    /// Safe area and placement are in garment image pixels; Render and the pointer handlers scale
    /// them to the view.
    /// </summary>
    private PrintPlacement.Bounds safe;
    private PrintPlacement.Rect placement;
    private double aspect = 1;
    private bool showGuides = true;
    private double scale = 1;
    private Point start;
    private PrintPlacement.Rect initial;
    /// <summary>
    /// moved turns true once a drag passes the 3-unit threshold; calibrated comes from the approved
    /// flag and gates all placement drawing and dragging.
    /// </summary>
    private bool dragging, resizing, calibrated, moved;
    private Rect destination;
    public bool HasParameterEdits { get; private set; }
    public Action? Editing { get; set; }
    public Action<double, double, double>? Changed { get; set; }
    internal void SavePreview(string path)
    {
        if (garment is null || Bounds.Width <= 0 || Bounds.Height <= 0) throw new InvalidOperationException("请等待画布加载完成。");
        // Renders at up to 4 times the on-screen size, capped so the longer side is about 2200
        // pixels; an 800 by 600 canvas gives scale 2.75, a 2200 by 1650 image at 264 DPI.
        var scale = Math.Min(4.0, 2200 / Math.Max(Bounds.Width, Bounds.Height));
        using var bitmap = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)(Bounds.Width * scale)), Math.Max(1, (int)(Bounds.Height * scale))), new Vector(96 * scale, 96 * scale));
        // Guides are hidden only for this render and are restored in finally even when saving
        // throws.
        showGuides = false;
        try { bitmap.Render(this); bitmap.Save(path); }
        finally { showGuides = true; }
    }
    public void SetImages(Bitmap? garment, Bitmap? art, bool approved, double center, double neck, double pixelsPerCm, PrintPlacement.Bounds safe, double? pixelsPerCmY = null)
    {
        // The vertical density falls back to the horizontal one; both are floored at 0.001 because
        // they are used as divisors.
        this.pixelsPerCmY = Math.Max(.001, pixelsPerCmY ?? pixelsPerCm);
        this.garment = garment; this.art = art; calibrated = approved; this.center = center; this.neck = neck;
        // Aspect is art height over width, or 1 with no art. Placement is not recomputed here, so
        // Parameters must follow to lay out the new art.
        this.pixelsPerCm = Math.Max(.001, pixelsPerCm); this.safe = safe; aspect = art is null ? 1 : (double)art.PixelSize.Height / art.PixelSize.Width; InvalidateVisual();
    }
    public void Parameters(double width, double offset, double horizontal, bool notify = true)
    {
        // With notify false, the layout is applied without marking user edits or raising Changed.
        if (notify) HasParameterEdits = true;
        if (calibrated)
        {
            var layout = PrintLayoutRules.FitAxes(width, offset, horizontal, aspect, pixelsPerCm, pixelsPerCmY, center, neck, safe);
            placement = layout.Rect;
            if (notify && art is not null) Changed?.Invoke(layout.Width, layout.Offset, layout.Center);
        }
        else placement = new(center, neck, 0, 0);
        InvalidateVisual();
    }
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(Brush.Parse("#ECECF0"), new Rect(Bounds.Size));
        if (garment is null) return;
        // The garment is fitted without zoom or pan, and destination keeps the letterboxed area
        // for hit tests.
        scale = Math.Min(Bounds.Width / garment.PixelSize.Width, Bounds.Height / garment.PixelSize.Height);
        destination = new((Bounds.Width - garment.PixelSize.Width * scale) / 2, (Bounds.Height - garment.PixelSize.Height * scale) / 2,
            garment.PixelSize.Width * scale, garment.PixelSize.Height * scale);
        context.DrawImage(garment, destination);
        if (!calibrated) return;
        Rect Map(PrintPlacement.Rect r) => new(destination.X + r.Left * scale, destination.Y + r.Top * scale, r.Width * scale, r.Height * scale);
        var safeRect = Map(new(safe.Left, safe.Top, safe.Right - safe.Left, safe.Bottom - safe.Top));
        if (showGuides) context.DrawRectangle(null, new Pen(Brush.Parse("#8A72CC"), 1), safeRect);
        if (art is null) return;
        var r0 = Map(placement);
        context.DrawImage(art, r0);
        if (showGuides)
        {
            context.DrawRectangle(null, new Pen(Brush.Parse("#9A78EE"), 2), r0);
            context.FillRectangle(Brush.Parse("#9A78EE"), new Rect(r0.Right - 6, r0.Bottom - 6, 12, 12));
        }
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!calibrated || art is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this); var d = new Point((p.X - destination.X) / scale, (p.Y - destination.Y) / scale);
        // A press counts only inside the placement grown by 10 view units, converted to image
        // pixels by dividing by scale.
        if (!new Rect(placement.Left, placement.Top, placement.Width, placement.Height).Inflate(10 / scale).Contains(d)) return;
        moved = false;
        // A press within 16 view units of the bottom-right corner on both axes resizes; anywhere
        // else in the area moves.
        start = d; initial = placement; resizing = Math.Abs(d.X - placement.Left - placement.Width) < 16 / scale && Math.Abs(d.Y - placement.Top - placement.Height) < 16 / scale;
        dragging = true; e.Pointer.Capture(this); e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e); if (!dragging) return;
        var p = e.GetPosition(this);
        var dx = (p.X - destination.X) / scale - start.X; var dy = (p.Y - destination.Y) / scale - start.Y;
        if (!moved)
        {
            // Moves under 3 view units on both axes are ignored, so a plain click changes nothing
            // and raises no Editing.
            if (Math.Abs(dx * scale) < 3 && Math.Abs(dy * scale) < 3) return;
            moved = true;
            HasParameterEdits = true;
            Editing?.Invoke();
        }
        // Each step starts from the placement at press time plus the total delta; resizing passes
        // only the new width.
        placement = resizing ? PrintPlacement.Resize(initial, initial.Width + dx, safe) : PrintPlacement.Move(initial, dx, dy, safe);
        // Reports width in centimetres, top offset below the neck using the vertical density, and
        // centre offset from the centre line, in the same order Parameters takes. With 10 pixels
        // per cm, Left 150, Width 200 and center 250, the horizontal value is 0.
        Changed?.Invoke(placement.Width / pixelsPerCm, (placement.Top - neck) / pixelsPerCmY,
            (placement.Left + placement.Width / 2 - center) / pixelsPerCm);
        InvalidateVisual(); e.Handled = true;
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e); dragging = false; e.Pointer.Capture(null);
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e); dragging = false;
    }
}
