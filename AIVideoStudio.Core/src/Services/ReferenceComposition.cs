using System;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Expresses measured human refs in value-video-learner's framing language.
/// </summary>
public static class ReferenceComposition
{
    public const double DefaultHeadroomPercent = 8.0;

    /// <summary>
    /// A head measurement in the frame's language: same axes as
    /// <see cref="ReferenceFrame.HeadroomPercent"/> and on a shared scale
    /// (0-100 of the whole frame). The largest detected face is widened into
    /// a head crop. Returns null when no face is found.
    /// </summary>
    public static HeadBox? MeasureHeadBox(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        var locator = HeadCrop.Faces;
        if (locator is null) return null;
        try
        {
            using var bitmap = HeadCrop.DecodeBitmap(path);
            // Images under 64 px on a side are not measured.
            if (bitmap is null || bitmap.Width < 64 || bitmap.Height < 64) return null;
            // The largest face by area wins; zero-sized boxes are dropped before ordering.
            var face = locator.Locate(path).Where(box => box.Width > 0 && box.Height > 0)
                .OrderByDescending(box => (long)box.Width * box.Height).Cast<FaceBox?>().FirstOrDefault();
            if (face is null) return null;
            // The head crop starts a quarter of the face height above the
            // detection, to cover hair and crown, and spans 1.4 face heights
            // and 1.25 face widths.
            var crop = face.Value.Height * 1.4;
            var cropWidth = face.Value.Width * 1.25;
            var cropTop = Math.Max(0.0, face.Value.Top - face.Value.Height * 0.25);
            // Clipped at the bottom edge, so HeightPercent can be less than 1.4 face heights near
            // the frame bottom.
            var cropBottom = Math.Min((double)bitmap.Height, cropTop + crop);
            // The centre is the face centre; the crop width is not clipped to the frame here.
            var headCenter = face.Value.Left + face.Value.Width / 2.0;
            return new HeadBox(
                Math.Round(cropTop * 100.0 / bitmap.Height, 1),
                Math.Round((cropBottom - cropTop) * 100.0 / bitmap.Height, 1),
                Math.Round(cropWidth * 100.0 / bitmap.Width, 1),
                Math.Round(headCenter * 100.0 / bitmap.Width, 1));
        }
        catch
        {
            // An unreadable image yields null and leaves the learner
            // to estimate, rather than blocking the video run.
            return null;
        }
    }

    /// <summary>
    /// The mask equivalent of <see cref="MeasureHeadBox" /> for masks a
    /// generator placed directly on a composed view: find the largest
    /// component of the mask's gray fill whose geometry is head-like and
    /// recover the head crop from it. Other masks are rejected by filename
    /// so the same sweep serves the whole commission.
    /// </summary>
    public static HeadBox? MeasureHeadMaskBox(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var name = Path.GetFileName(path);
        var facemask = name.Contains("facemask", StringComparison.OrdinalIgnoreCase)
            || name.Contains("faceblur", StringComparison.OrdinalIgnoreCase);
        // Only files named facemask, faceblur or headmask are measured; all others return null
        // before decoding.
        if (!facemask && !name.Contains("headmask", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            using var bitmap = HeadCrop.DecodeBitmap(path);
            if (bitmap is null || bitmap.Width < 64 || bitmap.Height < 64) return null;

            var width = bitmap.Width;
            var height = bitmap.Height;
            // Sample at least every second pixel, more sparsely on large
            // masks, to bound the cost of the component walk.
            var sample = Math.Max(2, Math.Min(width, height) / 512);
            // Ceiling division so the last partial cell still covers the right and bottom edges;
            // realX and realY clamp its sample to the last pixel.
            var cellWidth = (width + sample - 1) / sample;
            var cellHeight = (height + sample - 1) / sample;
            var matched = new bool[cellWidth * cellHeight];
            for (var y = 0; y < cellHeight; y++)
            {
                var realY = Math.Min(height - 1, y * sample);
                for (var x = 0; x < cellWidth; x++)
                {
                    var realX = Math.Min(width - 1, x * sample);
                    var pixel = bitmap.GetPixel(realX, realY);
                    // Sampled pixels within 10 per channel of the gray fill count as mask; e.g.
                    // (150,160,170) matches and (150,160,174) does not.
                    matched[y * cellWidth + x] = Math.Abs(pixel.Red - 158) <= 10
                        && Math.Abs(pixel.Green - 158) <= 10
                        && Math.Abs(pixel.Blue - 163) <= 10;
                }
            }

            var visited = new bool[matched.Length];
            long best = 0;
            var bestLeft = -1;
            var bestRight = -1;
            var bestTop = -1;
            var bestBottom = -1;
            // One slot per cell suffices because a cell is marked visited before it is pushed, so
            // each cell enters the stack at most once.
            var stack = new int[matched.Length];
            for (var index = 0; index < matched.Length; index++)
            {
                if (!matched[index] || visited[index]) continue;
                var stackHead = 0;
                stack[stackHead++] = index;
                visited[index] = true;
                long count = 0;
                var left = cellWidth; var right = -1; var top = cellHeight; var bottom = -1;
                while (stackHead > 0)
                {
                    var current = stack[--stackHead];
                    count++;
                    var x = current % cellWidth;
                    var y = current / cellWidth;
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                    // Four-connected flood fill: diagonal neighbours do not join components.
                    if (x > 0 && matched[current - 1] && !visited[current - 1]) { visited[current - 1] = true; stack[stackHead++] = current - 1; }
                    if (x + 1 < cellWidth && matched[current + 1] && !visited[current + 1]) { visited[current + 1] = true; stack[stackHead++] = current + 1; }
                    if (y > 0 && matched[current - cellWidth] && !visited[current - cellWidth]) { visited[current - cellWidth] = true; stack[stackHead++] = current - cellWidth; }
                    if (y + 1 < cellHeight && matched[current + cellWidth] && !visited[current + cellWidth]) { visited[current + cellWidth] = true; stack[stackHead++] = current + cellWidth; }
                }

                // Component extents are in sampled cells, scaled back to pixels by the sample
                // step, so they can overshoot the true edge by up to sample-1 pixels.
                var componentWidth = (right - left + 1) * sample;
                var componentHeight = (bottom - top + 1) * sample;
                var widthPercent = componentWidth * 100.0 / width;
                var heightPercent = componentHeight * 100.0 / height;
                // Fill ratio and aspect keep only compact, head-shaped
                // components; the component must not touch the frame edge.
                var fill = (double)count / ((right - left + 1) * (bottom - top + 1));
                var ratio = (double)componentHeight / Math.Max(1, componentWidth);
                // These two bounds cap width and height respectively despite their names; face
                // masks get the tighter limits of 45% wide and 30% tall.
                var looseHeightBound = facemask ? 45.0 : 60.0;
                var looseAreaBound = facemask ? 30.0 : 45.0;
                var headLike = widthPercent >= 3.0 && widthPercent <= looseHeightBound
                    && heightPercent >= 3.0 && heightPercent <= looseAreaBound
                    && fill >= 0.35
                    && ratio is >= 0.5 and <= 2.8
                    && count * (double)sample * sample * 1000.0 >= width * height * 0.10
                    && left > 0 && right < cellWidth - 1 && top > 0 && bottom < cellHeight - 1;
                // Ties keep the first component found in row-major order, so the topmost-leftmost
                // of equal sizes wins.
                if (!headLike || count <= best) continue;

                best = count;
                bestLeft = left;
                bestRight = right;
                bestTop = top;
                bestBottom = bottom;
            }

            // Null when nothing passed, or the winner is a single cell row or column wide.
            if (bestLeft < 0 || bestRight <= bestLeft || bestBottom <= bestTop) return null;
            var pixelLeft = bestLeft * sample;
            // Clamped because the last cell can extend past the image.
            var pixelRight = Math.Min(width - 1, (bestRight + 1) * sample - 1);
            var pixelTop = bestTop * sample;
            var pixelBottom = Math.Min(height - 1, (bestBottom + 1) * sample - 1);
            var componentPixelWidth = pixelRight - pixelLeft + 1;
            var componentPixelHeight = pixelBottom - pixelTop + 1;
            var pixelCenter = (pixelLeft + pixelRight) / 2.0;
            if (facemask)
            {
                // A face mask covers a margin around the face: recover the
                // face size from it and apply the head crop of MeasureHeadBox,
                // with a smaller margin above the mask.
                var faceHeight = componentPixelHeight / 1.1999999955296516;
                var faceWidth = componentPixelWidth / 1.2000000029802322;
                var crop = faceHeight * 1.4;
                var cropWidth = faceWidth * 1.25;
                // For a 240 px tall mask: face height 200 px, crop starts 34 px above the mask and
                // spans 280 px.
                var cropTop = Math.Max(0.0, pixelTop - 0.17000000178813934 * faceHeight);
                var cropBottom = Math.Min((double)height, cropTop + crop);
                // Width is centred on the mask and clipped at both edges, so WidthPercent can
                // shrink near a border while CenterPercent does not move.
                var cropLeft = Math.Max(0.0, pixelCenter - cropWidth / 2.0);
                var cropRight = Math.Min((double)width, pixelCenter + cropWidth / 2.0);
                return new HeadBox(
                    Math.Round(cropTop * 100.0 / height, 1),
                    Math.Round((cropBottom - cropTop) * 100.0 / height, 1),
                    Math.Round((cropRight - cropLeft) * 100.0 / width, 1),
                    Math.Round(pixelCenter * 100.0 / width, 1));
            }

            // A head mask already covers the head: its bounds are the crop.
            return new HeadBox(
                Math.Round(pixelTop * 100.0 / height, 1),
                Math.Round(componentPixelHeight * 100.0 / height, 1),
                Math.Round(componentPixelWidth * 100.0 / width, 1),
                Math.Round(pixelCenter * 100.0 / width, 1));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Measure edge margins, subject height, and floor margin of a reference image.</summary>
    public static ReferenceFrame? MeasureFrame(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var bitmap = HeadCrop.DecodeBitmap(path);
        if (bitmap is null || bitmap.Width < 64 || bitmap.Height < 64) return null;
        var w = bitmap.Width;
        var h = bitmap.Height;
        // Rows are judged only across the middle 70% of the width.
        var centerLeft = (int)(w * 0.15);
        var centerRight = (int)(w * 0.85);
        // Per-row background: margins are sampled at the outermost 8% of each
        // row so the stage gradient's drift across the frame cancels instead
        // of reading as subject at the extremes.
        var rowBackground = new SKColor[h];
        for (var y = 0; y < h; y++)
        {
            long sr = 0, sg = 0, sb = 0;
            var n = 0;
            // Both loops step by 3; with at least 64 px, each side contributes samples, so the
            // white fallback only guards against an empty sweep.
            for (var x = 0; x < w * 0.08; x += 3) { var p = bitmap.GetPixel(x, y); sr += p.Red; sg += p.Green; sb += p.Blue; n++; }
            for (var x = (int)(w * 0.92); x < w; x += 3) { var p = bitmap.GetPixel(x, y); sr += p.Red; sg += p.Green; sb += p.Blue; n++; }
            rowBackground[y] = n == 0
                ? new SKColor(255, 255, 255)
                : new SKColor((byte)(sr / n), (byte)(sg / n), (byte)(sb / n));
        }

        bool Differs(int x, int y)
        {
            var bg = rowBackground[y];
            var p = bitmap.GetPixel(x, y);
            // A pixel counts as subject when the summed channel difference from its row's
            // background exceeds 60.
            return Math.Abs(p.Red - bg.Red) + Math.Abs(p.Green - bg.Green) + Math.Abs(p.Blue - bg.Blue) > 60;
        }

        // Needs about a tenth of the sampled band columns; at 1000 px wide that is 700/3/10 = 23
        // differing samples.
        var rowThreshold = Math.Max(4, (centerRight - centerLeft) / 3 / 10);
        int firstRow = -1, lastRow = -1;
        // Every second row is scanned, so firstRow and lastRow are even and can miss the true edge
        // by one row.
        for (var y = 0; y < h; y += 2)
        {
            var count = 0;
            for (var x = centerLeft; x < centerRight; x += 3) if (Differs(x, y)) count++;
            if (count >= rowThreshold) { if (firstRow < 0) firstRow = y; lastRow = y; }
        }
        if (firstRow < 0 || lastRow <= firstRow) return null;

        // The column span uses the subject's own vertical extent, not the
        // image's.
        var columnThreshold = Math.Max(4, (lastRow - firstRow) / 3 / 12);
        int firstColumn = -1, lastColumn = -1;
        // Columns scan the full width, unlike rows, so CenterPercent can reach edge objects that
        // sit level with the subject.
        for (var x = 0; x < w; x += 2)
        {
            var count = 0;
            for (var y = firstRow; y <= lastRow; y += 3) if (Differs(x, y)) count++;
            if (count >= columnThreshold) { if (firstColumn < 0) firstColumn = x; lastColumn = x; }
        }
        if (firstColumn < 0 || lastColumn <= firstColumn) return null;

        // A subject whose last row lies within 3 px of the bottom is treated as cut off, and no
        // head count is taken.
        var cropped = lastRow >= h - 3;
        return new ReferenceFrame(
            Math.Round(firstRow * 100.0 / h, 1),
            Math.Round((lastRow - firstRow + 1) * 100.0 / h, 1),
            Math.Round((h - 1 - lastRow) * 100.0 / h, 1),
            Math.Round((firstColumn + lastColumn) / 2.0 * 100.0 / w, 1),
            firstRow <= 2,
            cropped,
            cropped ? null : MeasureHeadCount(path, firstRow, lastRow));
    }

    /// <summary>
    /// How many head heights the measured subject spans: the subject height
    /// over the measured head crop height, rounded to one decimal. Positions
    /// are unknown from a headcount alone, so the learner may use the number
    /// only together with the size it composes to.
    /// </summary>
    public static double? MeasureHeadCount(string unredactedPath, string redactedPath)
    {
        var frame = MeasureFrame(unredactedPath);
        // A subject cut off at the bottom has no true height, so no ratio is taken.
        if (frame is null || frame.CroppedAtBottom) return null;
        var head = MeasureHeadBox(unredactedPath);
        if (head is null || head.HeightPercent <= 0) return null;
        var headCount = frame.SubjectHeightPercent / head.HeightPercent;
        // Ratios at or outside 3 to 15 are treated as misdetections and yield null.
        return headCount is > 3.0 and < 15.0 ? Math.Round(headCount, 1) : null;
    }

    /// <summary>A head's share of the frame height: the measured basis the generation
    /// route's composition instruction carries.</summary>
    public static double? MeasureHeadSharePercent(string path)
    {
        var box = MeasureHeadBox(path);
        // Head shares at or below 1% or at or above 45% are rejected as implausible.
        return box is { HeightPercent: > 1 and < 45 } ? box.HeightPercent : null;
    }

    private static double? MeasureHeadCount(string path, int first, int last)
    {
        var locator = HeadCrop.Faces;
        if (locator is null) return null;
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Path.GetTempPath();
            // Detection runs on the prepared image while first and last are rows of the original,
            // so the ratio assumes both share a pixel scale.
            var face = locator.Locate(HeadCrop.PrepareForFaceDetection(path, folder))
                .Where(value => value.Right > value.Left && value.Bottom > value.Top)
                .OrderByDescending(value => (long)(value.Right - value.Left) * (value.Bottom - value.Top))
                .Cast<FaceBox?>()
                .FirstOrDefault();
            if (face is null) return null;
            // Same 1.4 face-height head span as MeasureHeadBox, in pixels.
            var headSpan = (face.Value.Bottom - face.Value.Top) * 1.4;
            if (headSpan <= 1) return null;
            var count = (last - first + 1) / headSpan;
            // Narrower window than the public overload: only 5 to 12 heads pass.
            return count is > 5.0 and < 12.0 ? Math.Round(count, 1) : null;
        }
        catch { return null; }
    }

    /// <summary>How much space the reference leaves above the subject, in percent of frame height.</summary>
    public static double? MeasureHeadroomPercent(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var bitmap = HeadCrop.DecodeBitmap(path);
        if (bitmap is null || bitmap.Width < 32 || bitmap.Height < 32) return null;

        var width = bitmap.Width;
        var height = bitmap.Height;
        // Center band only: framing walls and shadow borders sit at the edges.
        var left = (int)(width * 0.3);
        var right = (int)(width * 0.7);
        // At least one sample row; a 1000 px tall image uses the top 10 rows.
        var sampleRows = Math.Max(1, (int)(height * 0.01));
        // Background is the mean color of the top rows across the center band.
        double backgroundRed = 0, backgroundGreen = 0, backgroundBlue = 0;
        var samples = 0;
        for (var y = 0; y < sampleRows; y++)
        {
            for (var x = left; x < right; x += 4)
            {
                var pixel = bitmap.GetPixel(x, y);
                backgroundRed += pixel.Red;
                backgroundGreen += pixel.Green;
                backgroundBlue += pixel.Blue;
                samples++;
            }
        }
        if (samples == 0) return null;
        backgroundRed /= samples;
        backgroundGreen /= samples;
        backgroundBlue /= samples;

        // Needs about a twelfth of the sampled band columns, at least 2.
        var threshold = Math.Max(2, (right - left) / 3 / 12);
        // The search stops at 45% of the height; a subject starting lower reads as no headroom.
        var searchLimit = Math.Min(height, (int)(height * 0.45));
        for (var y = 0; y < searchLimit; y++)
        {
            var differing = 0;
            for (var x = left; x < right; x += 3)
            {
                var pixel = bitmap.GetPixel(x, y);
                if (Math.Abs(pixel.Red - backgroundRed) + Math.Abs(pixel.Green - backgroundGreen)
                    + Math.Abs(pixel.Blue - backgroundBlue) > 60)
                {
                    differing++;
                }
            }
            // Returns the first differing row as a share of height; row 0 gives 0, which
            // HeadroomFor treats as unmeasured.
            if (differing >= threshold) return Math.Round((double)y / height * 100.0, 1);
        }
        return null;
    }

    /// <summary>
    /// The composition headroom a command should carry: restated from the image,
    /// with a documented fallback for bodies without a measurable margin
    /// (built-in manifests, references with no real headroom).
    /// </summary>
    public static (double Percent, bool Measured) HeadroomFor(string path)
    {
        var measured = MeasureHeadroomPercent(path);
        // Only values strictly between 0 and 40 count; 0, null and 40 or more fall back to the 8%
        // default.
        return measured is > 0 and < 40
            ? (measured.Value, true)
            : (DefaultHeadroomPercent, false);
    }

    /// <summary>
    /// What a measurement of the reference says about the subject's size and
    /// placement in frame, in percent of frame height (center in percent of
    /// frame width). HeadCount is how many head heights the subject spans,
    /// when it could be measured.
    /// </summary>
    public sealed record ReferenceFrame(
        double HeadroomPercent,
        double SubjectHeightPercent,
        double FloorMarginPercent,
        double CenterPercent,
        bool   CroppedAtTop,
        bool   CroppedAtBottom,
        double? HeadCount = null);

    /// <summary>
    /// A head's measured crop: top, height, width, and center in % of frame, on
    /// the same frame language as ReferenceFrame.HeadroomPercent.
    /// </summary>
    public sealed record HeadBox(
        double TopPercent,
        double HeightPercent,
        double WidthPercent,
        double CenterPercent);
}
