/*
 * Prepares one source image for analysis, given a cache directory and image id.
 */
namespace AIVideoStudio.Core.Services;

public interface IDetailProductionImagePreparer
{
    Task<string> PrepareForAnalysisAsync(
        string sourcePath,
        string cacheDirectory,
        string imageId,
        CancellationToken token);
}
