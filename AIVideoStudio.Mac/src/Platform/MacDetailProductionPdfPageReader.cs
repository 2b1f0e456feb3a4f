/*
 * Renders every page of a PDF of 1 to 40 pages to a PNG in the cache directory and returns the
 * paths in page order. Core Graphics draws each page straight into the pixel buffer of a SkiaSharp
 * bitmap, which is then encoded. The work runs on the thread pool and checks the token before and
 * after each page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using CoreGraphics;
using SkiaSharp;

namespace AIVideoStudio.Mac.Platform;

public sealed class MacDetailProductionPdfPageReader : IDetailProductionPdfPageReader
{
    public Task<IReadOnlyList<string>> RenderPagesAsync(string pdfPath, string cacheDirectory, string fileId, CancellationToken token)
        => Task.Run<IReadOnlyList<string>>(() =>
        {
            // Rejects an id with a directory part so every page file lands in the cache directory.
            if (Path.GetFileName(fileId) != fileId) throw new ArgumentException("文档标识无效。", nameof(fileId));
            using var document = CGPDFDocument.FromFile(pdfPath) ?? throw new InvalidDataException("PDF 无法打开。");
            if (document.Pages <= 0 || document.Pages > 40) throw new InvalidDataException("PDF 页数超出支持范围（最多 40 页）。");
            Directory.CreateDirectory(cacheDirectory);
            var images = new List<string>();
            // Core Graphics numbers PDF pages from 1, so the loop runs from 1 to the page count
            // inclusive.
            for (var index = 1; index <= document.Pages; index++)
            {
                token.ThrowIfCancellationRequested();
                using var page = document.GetPage(index) ?? throw new InvalidDataException($"PDF 第 {index} 页无法读取。");
                var rect = page.GetBoxRect(CGPDFBox.Media);
                if (rect.Width <= 0 || rect.Height <= 0) throw new InvalidDataException("PDF 页面尺寸无效。");
                // Fits the longer side of the media box to 1900 pixels but magnifies at most
                // threefold. A 612x792 page scales by about 2.4 to roughly 1469x1900, while a
                // 200x300 page would need 6.33, is capped at 3, and gives 600x900.
                var scale = (nfloat)Math.Min(3, 1900d / Math.Max((double)rect.Width, (double)rect.Height));
                var width = Math.Max(1, (int)Math.Ceiling(rect.Width * scale));
                var height = Math.Max(1, (int)Math.Ceiling(rect.Height * scale));
                using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
                // The context writes into the bitmap's own pixels. Its 8-bit RGB with
                // premultiplied alpha last matches the Rgba8888 premultiplied layout, and passing
                // bitmap.RowBytes keeps the row stride identical.
                using (var colors = CGColorSpace.CreateDeviceRGB())
                using (var context = new CGBitmapContext(bitmap.GetPixels(), width, height, 8, bitmap.RowBytes, colors, CGImageAlphaInfo.PremultipliedLast))
                {
                    // Flatten the page onto white before drawing its content.
                    context.SetFillColor(1, 1, 1, 1);
                    context.FillRect(new CGRect(0, 0, width, height));
                    context.ScaleCTM(scale, scale);
                    // Scaling comes first, so this translation is in page units and moves the
                    // media box origin, which need not be zero, to the bitmap corner.
                    context.TranslateCTM(-rect.X, -rect.Y);
                    context.DrawPDFPage(page);
                }
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                // Names carry a three-digit page number, such as the id followed by -page-007.png,
                // and an existing file of that name is replaced.
                var output = Path.Combine(cacheDirectory, $"{fileId}-page-{index:000}.png");
                using (var stream = File.Create(output)) data.SaveTo(stream);
                // A cancellation after a page is written leaves the pages already saved in the
                // cache but returns no list.
                token.ThrowIfCancellationRequested();
                images.Add(output);
            }
            return images;
        }, token);
}
