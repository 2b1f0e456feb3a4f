/*
 * Shows two equally sized bitmaps stacked in one viewport, with the processed image clipped to the
 * right of a movable divider so the original shows on its left. A slider below holds the divider
 * as a percentage. Slider changes, viewport resizes, display-scaling changes and view calls all
 * lead to UpdateFrame, which asks PhotoFinishComparisonGeometry for a frame and applies its clip,
 * transform and margins. Left-button drags in the viewport either pan a zoomed image or move the
 * divider, for one captured pointer at a time. The control owns the bitmap pair it is given and
 * disposes it when replaced, cleared, detached or disposed.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed class PhotoFinishComparison : Grid, IDisposable {
    private readonly Grid viewport = new() { Name="PhotoFinishViewport", Background=Avalonia.Media.Brushes.Transparent, ClipToBounds=true };
    private readonly Image original = new() { Name="PhotoFinishOriginal", Stretch=Stretch.Uniform };
    private readonly Image processed = new() { Name="PhotoFinishProcessed", Stretch=Stretch.Uniform };
    private readonly Grid after = new() { Name="PhotoFinishAfter" };
    private readonly Border divider = new() { Name="PhotoFinishDivider", Width=2, HorizontalAlignment=HorizontalAlignment.Left, Background=Avalonia.Media.Brushes.White, IsHitTestVisible=false };
    private readonly Border handle = new() { Name="PhotoFinishHandle", Width=38, Height=38, CornerRadius=new(19), HorizontalAlignment=HorizontalAlignment.Left, VerticalAlignment=VerticalAlignment.Center, Background=Avalonia.Media.Brushes.Black, BorderBrush=Avalonia.Media.Brushes.White, BorderThickness=new(1), IsHitTestVisible=false, Child=new TextBlock { Text="↔", FontSize=23, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center } };
    /// <summary>
    /// Value is the divider position as a percentage of viewport width; changing it from code or
    /// input raises ValueChanged and so UpdateFrame.
    /// </summary>
    private readonly Slider position = new() { Name="PhotoFinishDividerPosition", Minimum=0, Maximum=100, Value=50, SmallChange=1, LargeChange=10 };
    private Bitmap? beforeBitmap, afterBitmap;
    private TopLevel? topLevel;
    private IPointer? activePointer;
    private Point start;
    /// <summary>
    /// zoom keeps the requested value unclamped; the pan fields are in viewport units and each
    /// UpdateFrame writes them back clamped.
    /// </summary>
    private double zoom = 1, panX, panY, startPanX, startPanY;
    private bool pixelView, panning, disposed;
    private PhotoFinishComparisonFrame frame;
    public PhotoFinishComparison() {
        RowDefinitions.Add(new(GridLength.Star)); RowDefinitions.Add(new(GridLength.Auto));
        after.Children.Add(processed); viewport.Children.Add(original); viewport.Children.Add(after); viewport.Children.Add(divider); viewport.Children.Add(handle);
        Children.Add(viewport); SetRow(position,1); Children.Add(position);
        AutomationProperties.SetName(position, "原图与后期效果对比分隔位置");
        viewport.SizeChanged += (_,_) => UpdateFrame(); position.ValueChanged += (_,_) => UpdateFrame();
        viewport.PointerPressed += Pressed; viewport.PointerMoved += Moved;
        viewport.PointerReleased += (_,e) => { if (e.Pointer == activePointer) StopDrag(); };
        viewport.PointerCaptureLost += (_,e) => { if (e.Pointer == activePointer) StopDrag(); };
        // Unsubscribing first keeps a repeated attach from subscribing ScalingChanged twice; a
        // disposed control ignores attaching.
        AttachedToVisualTree += (_,_) => { if (disposed) return; UnsubscribeScaling(); topLevel = TopLevel.GetTopLevel(this); if (topLevel != null) topLevel.ScalingChanged += ScalingChanged; UpdateFrame(); };
        // Detaching disposes the pair, so images must be set again after re-attaching.
        DetachedFromVisualTree += (_,_) => { StopDrag(); UnsubscribeScaling(); ClearPair(); }; UpdateFrame();
    }
    // The UI thread owns this retained Bitmaps pair until a new pair replaces it; ensure
    // DetachedFromVisualTree or Dispose releases the final pair.
    public void SetImages(Bitmap before, Bitmap result) {
        Dispatcher.UIThread.VerifyAccess(); ObjectDisposedException.ThrowIf(disposed, this); ArgumentNullException.ThrowIfNull(before); ArgumentNullException.ThrowIfNull(result);
        if (ReferenceEquals(before, result) || before.PixelSize != result.PixelSize) throw new ArgumentException("Comparison requires distinct bitmaps with equal pixel dimensions.");
        // Sources are detached before the swap, and old bitmaps are disposed only if absent from
        // the new pair: after SetImages(a,b), calling SetImages(b,c) disposes a but keeps b.
        StopDrag(); var oldBefore = beforeBitmap; var oldAfter = afterBitmap;
        original.Source = null; processed.Source = null;
        beforeBitmap = before; afterBitmap = result; original.Source = before; processed.Source = result;
        ReleaseUnlessRetained(oldBefore, before, result); ReleaseUnlessRetained(oldAfter, before, result); UpdateFrame();
    }
    /// <summary>
    /// The geometry clamps zoom to 1–3, so SetZoom(5) renders at 3; any zoom call leaves pixel
    /// view.
    /// </summary>
    public void SetZoom(double value) { VerifyAlive(); StopDrag(); pixelView = false; zoom = value; UpdateFrame(); }
    public void SetPixelView() { VerifyAlive(); StopDrag(); pixelView = true; UpdateFrame(); }
    /// <summary>
    /// Setting position.Value triggers UpdateFrame only if it changes; the explicit call covers a
    /// divider already at 50.
    /// </summary>
    public void ResetView() { VerifyAlive(); StopDrag(); panX = panY = 0; zoom = 1; pixelView = false; position.Value = 50; UpdateFrame(); }
    public void ClearImages() { Dispatcher.UIThread.VerifyAccess(); StopDrag(); ClearPair(); }
    public void Dispose() {
        Dispatcher.UIThread.VerifyAccess();
        if (disposed) return;
        disposed = true; StopDrag(); UnsubscribeScaling(); ClearPair();
    }
    private void VerifyAlive() { Dispatcher.UIThread.VerifyAccess(); ObjectDisposedException.ThrowIf(disposed, this); }
    private static void ReleaseUnlessRetained(Bitmap? old, Bitmap before, Bitmap result) { if (old != null && !ReferenceEquals(old, before) && !ReferenceEquals(old, result)) old.Dispose(); }
    private void ClearPair() {
        original.Source = null; processed.Source = null;
        var b=beforeBitmap; var a=afterBitmap; beforeBitmap=afterBitmap=null; b?.Dispose(); a?.Dispose(); UpdateFrame();
    }
    private void UnsubscribeScaling() { if (topLevel != null) topLevel.ScalingChanged -= ScalingChanged; topLevel = null; }
    private void ScalingChanged(object? sender, EventArgs e) => UpdateFrame();
    private void UpdateFrame() {
        var size=beforeBitmap?.PixelSize ?? default;
        frame=PhotoFinishComparisonGeometry.Calculate(viewport.Bounds.Width, viewport.Bounds.Height, size.Width, size.Height, zoom, pixelView, topLevel?.RenderScaling??1, panX, panY, position.Value);
        panX=frame.PanX; panY=frame.PanY; double fittedW=frame.Fit>0?viewport.Bounds.Width:0, h=frame.Fit>0?viewport.Bounds.Height:0;
        // The after layer shows only from DividerX rightwards; with Fit 0 (no bitmap or empty
        // viewport) the rectangle is empty.
        after.Clip=new RectangleGeometry(new(frame.DividerX,0,Math.Max(0,fittedW-frame.DividerX),h));
        // Scaling is centered before the pan translates, matching the centered overflow limits the
        // geometry clamps against.
        var transform=new TransformGroup(); transform.Children.Add(new ScaleTransform(frame.Fit>0?frame.Scale:1,frame.Fit>0?frame.Scale:1)); transform.Children.Add(new TranslateTransform(panX,panY));
        original.RenderTransformOrigin=processed.RenderTransformOrigin=RelativePoint.Center; original.RenderTransform=processed.RenderTransform=transform;
        divider.Margin=new(frame.DividerX,0,0,0); handle.Margin=new(frame.HandleX,0,0,0);
    }
    private void Pressed(object? sender,PointerPressedEventArgs e) {
        if (disposed || beforeBitmap==null || activePointer != null || !e.GetCurrentPoint(viewport).Properties.IsLeftButtonPressed) return;
        // Capture must be accepted synchronously before these fields become a live drag. If
        // another element/device captured first, keep this event ignored.
        e.Pointer.Capture(viewport); if (e.Pointer.Captured != viewport) return;
        // CanPan needs a zoomed image and a press more than 24 units from the divider; otherwise
        // the press grabs the divider and jumps it to the press point.
        activePointer=e.Pointer; start=e.GetPosition(viewport); startPanX=panX; startPanY=panY; panning=frame.CanPan(start.X);
        if (!panning) MoveDivider(start.X); e.Handled=true;
    }
    private void Moved(object? sender,PointerEventArgs e) {
        if (e.Pointer != activePointer) return; var p=e.GetPosition(viewport);
        // Pan follows the pointer delta since the press; UpdateFrame clamps and writes back the
        // result, so dragging past an edge stops there.
        if (panning) { panX=startPanX + p.X-start.X; panY=startPanY + p.Y-start.Y; UpdateFrame(); } else MoveDivider(p.X);
    }
    /// <summary>
    /// Converts to a percentage, e.g. x 300 in a 600-wide viewport gives 50; zero width leaves the
    /// divider unchanged.
    /// </summary>
    private void MoveDivider(double x) { if (viewport.Bounds.Width > 0) position.Value=Math.Clamp(x / viewport.Bounds.Width * 100, 0, 100); }
    /// <summary>
    /// Fields are cleared before releasing capture, so a capture-lost event raised by that release
    /// finds no active pointer and does not re-enter.
    /// </summary>
    private void StopDrag() { var pointer=activePointer; activePointer=null; panning=false; if (pointer?.Captured == viewport) pointer.Capture(null); }
}
// Drag begins on PointerPressed over the viewport only.
