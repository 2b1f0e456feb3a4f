namespace AIVideoStudio.Core.Services;

using SkiaSharp;

/// <summary>Classifies whether an existing reference plate is safe to use as a before-action photo.</summary>
public static class BackgroundPlateClassifier
{
    /// <summary>
    /// A pixel counts as white only if its darkest channel reaches 228 and its channels differ by
    /// at most 16, so pale tints fail.
    /// </summary>
    const byte MinimumChannel = 228;
    const int MaximumChannelSpread = 16;
    const double MinimumWhiteRatio = 0.985;
    const double MaximumRowMeanJump = 3;
    const double MaximumPlateMeanDrift = 12;

    /// <summary>
    /// Confirms the downloaded reference still contains the subject and margin of a true product body sheet.
    /// </summary>
    public static bool IsSeamlessWhiteBehindSubject(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { return false; }
        try
        {
            using var bitmap = SKBitmap.Decode(path);
            if (bitmap is null || bitmap.Width < 64 || bitmap.Height < 64) { return false; }
            // Sampling about 200 columns and 120 rows bounds the cost; a 4000-pixel-wide image
            // steps every 20 columns.
            var columnStep = Math.Max(1, bitmap.Width / 200);
            var rowStep = Math.Max(1, bitmap.Height / 120);
            // Each side margin is a tenth of the width, at least 8 pixels, so a 640-wide image
            // samples columns 0-63 and 576-639.
            var margin = Math.Max(8, bitmap.Width / 10);
            var white = 0;
            var total = 0;
            var rowMeans = new List<double>();
            // Compare only the persistent studio margin, while sheets also have knitted backing inside.
            for (var y = bitmap.Height / 20; y < bitmap.Height * 19 / 20; y += rowStep)
            {
                var sum = 0.0;
                var count = 0;
                void Sample(int x, int row)
                {
                    var pixel = bitmap.GetPixel(x, row);
                    total++;
                    var lower = Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue));
                    var upper = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue));
                    // Pixels below alpha 240 never count as white, so transparent areas cannot
                    // pass as a studio plate.
                    if (pixel.Alpha >= 240 && lower >= MinimumChannel && upper - lower <= MaximumChannelSpread) { white++; }
                    // Row means use Rec. 709 luma weights, so green dominates the brightness
                    // compared between rows.
                    sum += pixel.Red * 0.2126 + pixel.Green * 0.7152 + pixel.Blue * 0.0722;
                    count++;
                }
                for (var x = 0; x < margin; x += columnStep) { Sample(x, y); }
                for (var x = bitmap.Width - margin; x < bitmap.Width; x += columnStep) { Sample(x, y); }
                if (count > 0) { rowMeans.Add(sum / count); }
            }
            // The margin test needs 95% white, looser than the 98.5% whole-frame rule, and at
            // least four rows to compare.
            if (total == 0 || (double)white / total < 0.95 || rowMeans.Count < 4) { return false; }
            // Only rows from the lower three fifths must change smoothly; a jump above 3 luma
            // levels between neighbours rejects the plate.
            for (var index = Math.Max(1, rowMeans.Count * 2 / 5); index < rowMeans.Count; index++)
            {
                if (Math.Abs(rowMeans[index] - rowMeans[index - 1]) > MaximumRowMeanJump) { return false; }
            }
            // The top and bottom fifths of rows are averaged and may differ by at most 12 luma
            // levels, at least one row each.
            var window = Math.Max(1, rowMeans.Count / 5);
            return Math.Abs(rowMeans.Take(window).Average() - rowMeans.Skip(rowMeans.Count - window).Average()) <=
                MaximumPlateMeanDrift;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }

    /// <summary>
    /// Accepts only broad, uniformly off-white lower backgrounds like the approved reference plate.
    /// Normal clothing in the upper half would otherwise cause the producer to copy that photo everywhere.
    /// </summary>
    public static bool IsSeamlessWhite(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { return false; }
        try
        {
            using var bitmap = SKBitmap.Decode(path);
            if (bitmap is null || bitmap.Width < 32 || bitmap.Height < 32) { return false; }
            // A 96-step grid samples roughly 96 by 96 pixels whatever the resolution; images under
            // 32 pixels are rejected first.
            var width = Math.Max(1, bitmap.Width / 96);
            var height = Math.Max(1, bitmap.Height / 96);
            var white = 0;
            var total = 0;
            var rowMeans = new List<double>();
            for (var y = 0; y < bitmap.Height; y += height)
            {
                var sum = 0.0;
                var count = 0;
                for (var x = 0; x < bitmap.Width; x += width)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    total++;
                    var lower = Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue));
                    var upper = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue));
                    if (pixel.Alpha >= 240 && lower >= MinimumChannel && upper - lower <= MaximumChannelSpread) { white++; }
                    sum += pixel.Red * 0.2126 + pixel.Green * 0.7152 + pixel.Blue * 0.0722;
                    count++;
                }
                if (count > 0) { rowMeans.Add(sum / count); }
            }
            // The whole frame must be at least 98.5% white, so any clothing or subject covering
            // more than 1.5% of samples fails.
            if (total == 0 || white / (double)total < MinimumWhiteRatio || rowMeans.Count < 4) { return false; }
            var interior = rowMeans.Count * 2 / 5;
            for (var index = Math.Max(1, interior); index < rowMeans.Count; index++)
            {
                if (Math.Abs(rowMeans[index] - rowMeans[index - 1]) > MaximumRowMeanJump) { return false; }
            }
            var window = Math.Max(1, rowMeans.Count / 5);
            var upperMean = rowMeans.Take(window).Average();
            var lowerMean = rowMeans.Skip(rowMeans.Count - window).Average();
            return Math.Abs(upperMean - lowerMean) <= MaximumPlateMeanDrift;
        }
        // Decoding can reject a local file late in JPEG parsing, not only at ArgumentException.
        // A broken cache entry must still fall back to a fresh source plate instead of failing.
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }
}
