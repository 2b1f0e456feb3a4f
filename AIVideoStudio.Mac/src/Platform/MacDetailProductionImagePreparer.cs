/*
 * Decodes an image with its orientation applied, shrinks it so its longer side is at most 1900
 * pixels, paints it onto white and saves it as a quality-88 JPEG named after the image id. The
 * work runs on the thread pool and returns the output path. The JPEG goes to a uniquely named
 * temporary file first and is then moved over the final name.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac.Platform;

/// <summary>Scales an image down for analysis and caches it as a JPEG file.</summary>
public sealed class MacDetailProductionImagePreparer : IDetailProductionImagePreparer
{
    public Task<string> PrepareForAnalysisAsync(string sourcePath, string cacheDirectory, string imageId, CancellationToken token)
        => Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            // An id with any directory part differs from its own file name and is rejected, so the
            // output stays inside the cache directory.
            if (Path.GetFileName(imageId) != imageId) throw new ArgumentException("图片标识无效。", nameof(imageId));
            using var bitmap = ImageCompressor.DecodeOriented(sourcePath);
            // Shrinks but never enlarges: 3800x2000 gives 1900/3800 = 0.5 and becomes 1900x1000,
            // while 1200x800 gives min(1, 1.58) = 1 and keeps its size.
            var ratio = Math.Min(1, 1900d / Math.Max(bitmap.Width, bitmap.Height));
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * ratio)), Math.Max(1, (int)Math.Round(bitmap.Height * ratio)));
            using (var compatible = new SKBitmap(info))
            using (var canvas = new SKCanvas(compatible))
            using (var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High })
            {
                // JPEG has no alpha, so transparent areas come out white instead of undefined.
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(bitmap, new SKRect(0, 0, info.Width, info.Height), paint);
                using var image = SKImage.FromBitmap(compatible);
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, 88);
                Directory.CreateDirectory(cacheDirectory);
                var output = Path.Combine(cacheDirectory, imageId + ".jpg");
                var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = File.Create(temp)) data.SaveTo(stream);
                    // A cancellation here skips the move, and the finally block deletes the
                    // leftover temporary file.
                    token.ThrowIfCancellationRequested();
                    File.Move(temp, output, overwrite: true);
                    return output;
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }, token);
}
