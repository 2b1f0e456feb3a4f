/*
 * Renders a PDF's pages into a cache directory and returns a list of strings.
 */
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public interface IDetailProductionPdfPageReader
{
    Task<IReadOnlyList<string>> RenderPagesAsync(
        string pdfPath,
        string cacheDirectory,
        string fileId,
        CancellationToken token);
}
