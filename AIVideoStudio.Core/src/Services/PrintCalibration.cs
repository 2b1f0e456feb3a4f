/*
 * Converts pixel positions on a garment image into centimetres, with separate horizontal and
 * vertical pixels-per-cm scales. The single-scale overload passes the same scale for both axes.
 * printableBox is read as left, top, right, bottom.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

public readonly record struct PrintCalibrationMetrics(
    double GarmentWidthCm,
    double GarmentHeightCm,
    double PrintableWidthCm,
    double PrintableHeightCm,
    double CenterCm,
    double NeckCm);

public static class PrintCalibration
{
    public static PrintCalibrationMetrics Metrics(
        double imageWidth,
        double imageHeight,
        double centerX,
        double neckY,
        double pixelsPerCm,
        IReadOnlyList<double> printableBox)
    {
        return Metrics(imageWidth, imageHeight, centerX, neckY, pixelsPerCm, pixelsPerCm, printableBox);
    }

    public static PrintCalibrationMetrics Metrics(
        double imageWidth,
        double imageHeight,
        double centerX,
        double neckY,
        double pixelsPerCmX,
        double pixelsPerCmY,
        IReadOnlyList<double> printableBox)
    {
        // A NaN, infinite, zero or negative scale falls back to 1, so the results stay in pixels
        // instead of becoming infinite or NaN.
        double ppx = double.IsFinite(pixelsPerCmX) && pixelsPerCmX > 0 ? pixelsPerCmX : 1;
        double ppy = double.IsFinite(pixelsPerCmY) && pixelsPerCmY > 0 ? pixelsPerCmY : 1;
        double left = printableBox.Count > 0 ? printableBox[0] : 0;
        double top = printableBox.Count > 1 ? printableBox[1] : 0;
        // A missing right or bottom defaults to left or top, which makes that printable size 0.
        double right = printableBox.Count > 2 ? printableBox[2] : left;
        double bottom = printableBox.Count > 3 ? printableBox[3] : top;
        // Only the sizes are clamped at 0; with ppx 20 and a box from x 100 to 500, the printable
        // width is 20 cm, while center and neck keep their sign.
        return new PrintCalibrationMetrics(
            Math.Max(0, imageWidth / ppx),
            Math.Max(0, imageHeight / ppy),
            Math.Max(0, (right - left) / ppx),
            Math.Max(0, (bottom - top) / ppy),
            centerX / ppx,
            neckY / ppy);
    }
}
