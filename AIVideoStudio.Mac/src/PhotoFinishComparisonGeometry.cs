/*
 * Computes, from viewport and bitmap sizes and the view state, the scale, clamped pan, divider x
 * and handle x that PhotoFinishComparison applies on each update.
 */
using System;

namespace AIVideoStudio.Mac;

internal readonly record struct PhotoFinishComparisonFrame(double Fit,double Scale,double PanX,double PanY,double DividerX,double HandleX) {
    public bool CanPan(double pointerX) => Scale > 1 && Math.Abs(pointerX-DividerX) > 24;
}

internal static class PhotoFinishComparisonGeometry {
    public static PhotoFinishComparisonFrame Calculate(double width,double height,double pixelsWide,double pixelsHigh,double zoom,bool pixelView,double renderScaling,double panX,double panY,double dividerPercent) {
        if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0 || !double.IsFinite(pixelsWide) || pixelsWide <= 0 || !double.IsFinite(pixelsHigh) || pixelsHigh <= 0) return default;
        if (!double.IsFinite(renderScaling) || renderScaling <= 0) renderScaling = 1;
        if (!double.IsFinite(zoom)) zoom = 1;
        if (!double.IsFinite(panX)) panX = 0;
        if (!double.IsFinite(panY)) panY = 0;
        if (!double.IsFinite(dividerPercent)) dividerPercent = 50;
        // Uniform fit factor: an 800x600 viewport with a 1600x900 image gives min(0.5, 0.667) =
        // 0.5.
        double fit = Math.Min(width / pixelsWide, height / pixelsHigh);
        // Pixel view maps one image pixel to one device pixel: fit 0.5 at scaling 2 gives scale 1.
        double scale = pixelView ? 1 / (fit * renderScaling) : Math.Clamp(zoom, 1, 3);
        // Half the overflow, since scaling is centered: at scale 2 the image renders 1600 wide in
        // 800, allowing pan ±400.
        double xLimit = Math.Max(0, (pixelsWide * fit * scale - width) / 2), yLimit = Math.Max(0, (pixelsHigh * fit * scale - height) / 2);
        panX = scale <= 1 ? 0 : Math.Clamp(panX, -xLimit, xLimit); panY = scale <= 1 ? 0 : Math.Clamp(panY, -yLimit, yLimit);
        double dividerX = width * Math.Clamp(dividerPercent, 0, 100) / 100;
        return new(fit, scale, panX, panY, dividerX, Math.Clamp(dividerX - 19, 0, Math.Max(0, width - 38)));
    }
}
