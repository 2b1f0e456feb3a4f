/*
 * Declares the JSON shapes for per-image model answers about target uploads and builds a centre
 * detail crop of a target image. Create decodes the source with SkiaSharp and takes the centred
 * square spanning 60% of the shorter side. It scales that square to at most the requested size and
 * writes a quality-92 JPEG through a temporary file moved over a fixed output name. Listed file
 * and argument failures return null.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A model-proposed role/name/confidence for one target upload. Image indexes
/// refer to the numbered images supplied in the same request.
/// </summary>
public sealed record TargetPieceIntent(
    [property: JsonPropertyName("image")] int Image,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("layer")] string Layer,
    [property: JsonPropertyName("name_en")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("confidence")] double Confidence);

/// <summary>
/// An image supplied as presentation guidance, with the roles it supplies.
/// </summary>
public sealed record LookReferenceIntent(
    [property: JsonPropertyName("image")] int Image,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("supplied_roles")] IReadOnlyList<string> SuppliedRoles,
    [property: JsonPropertyName("description")] string Description);

/// <summary>
/// A centred, square detail crop of a target reference. The user's original
/// upload is left unchanged.
/// </summary>
public static class TargetDetailCrop
{
    /// <summary>
    /// Returns the path of target-detail.jpg in outputDirectory, or null when the source is missing
    /// or undecodable or encoding fails; each call replaces the previous crop there.
    /// </summary>
    public static string? Create(string sourcePath, string outputDirectory, int size = 1600)
    {
        try
        {
            if (!File.Exists(sourcePath)) return null;
            Directory.CreateDirectory(outputDirectory);
            using var input = File.OpenRead(sourcePath);
            using var bitmap = SkiaSharp.SKBitmap.Decode(input);
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0) return null;
            // For a 4000×3000 image, side is 1800 and the crop starts at x 1100, y 600; Math.Max
            // keeps at least a 1-pixel crop for tiny images.
            int side = Math.Max(1, (int)(Math.Min(bitmap.Width, bitmap.Height) * 0.6));
            int x = (bitmap.Width - side) / 2;
            int y = (bitmap.Height - side) / 2;
            using var square = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
                side, side, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
            using (var canvas = new SkiaSharp.SKCanvas(square))
            {
                // The white fill shows through any transparent pixels, since the JPEG output has
                // no alpha.
                canvas.Clear(SkiaSharp.SKColors.White);
                canvas.DrawBitmap(bitmap, new SkiaSharp.SKRect(x, y, x + side, y + side),
                    new SkiaSharp.SKRect(0, 0, side, side));
            }
            // The crop is never enlarged: a side of 1800 with the default size becomes 1600
            // square, but a side of 1000 stays 1000.
            int target = Math.Min(size, side);
            using var resized = square.Resize(new SkiaSharp.SKImageInfo(target, target),
                new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
            if (resized is null) return null;
            using var image = SkiaSharp.SKImage.FromBitmap(resized);
            string output = Path.Combine(outputDirectory, "target-detail.jpg");
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 92);
            if (data is null) return null;
            // Writing to a uniquely named temp file and then moving it with overwrite keeps a
            // partial write from landing at the output name.
            string temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var outStream = File.Create(temporary))
                {
                    data.SaveTo(outStream);
                    outStream.Flush();
                }
                File.Move(temporary, output, true);
            }
            finally
            {
                // Removes the temp file if writing or moving failed; errors here are ignored so
                // they cannot replace the original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
            return output;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
