/*
 * Records describing a set of prepared images: each source image, model media items that are
 * either contact sheets or individual images with slots mapping positions to image IDs, and the
 * prepared input whose counts and byte total are computed from its media list.
 */
namespace AIVideoStudio.Core.Services;

public sealed record DetailProductionImage(
    string ImageId,
    string FileId,
    string SourcePath,
    string AnalysisPath,
    string Sha256,
    int? PageNumber = null,
    bool IsWhiteBackground = false)
{
    private static readonly HashSet<string> RenderSourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp"
    };

    public string ForLayout()
    {
        // The extension check ignores case, so "a.PNG" keeps SourcePath if the file exists, while
        // "a.heic" or a missing file falls back to AnalysisPath.
        return RenderSourceExtensions.Contains(Path.GetExtension(SourcePath)) && File.Exists(SourcePath)
            ? SourcePath
            : AnalysisPath;
    }
}

public sealed record DetailProductionMediaSlot(int Position, string ImageId, int? Row, int? Column);

public sealed record DetailProductionModelMedia(
    string MediaId,
    string Path,
    string Sha256,
    bool IsContactSheet,
    bool IsExplicitlyIndividual,
    IReadOnlyList<DetailProductionMediaSlot> Slots)
{
    public IReadOnlyList<string> ImageIds => Slots.Select(slot => slot.ImageId).ToArray();
}

public sealed record DetailProductionPreparedInput(
    int ImagesPerSheet,
    IReadOnlySet<string> ExplicitIndividualImageIds,
    IReadOnlyList<DetailProductionModelMedia> Media,
    string Fingerprint)
{
    public int ContactSheetCount => Media.Count(item => item.IsContactSheet);

    /// <summary>
    /// Together with ContactSheetCount this always adds up to Media.Count.
    /// </summary>
    public int IndividualImageCount => Media.Count(item => !item.IsContactSheet);

    /// <summary>
    /// Reads every media file's size from disk on each access; FileInfo.Length throws if a path no
    /// longer exists.
    /// </summary>
    public long PreparedBytes => Media.Sum(item => new FileInfo(item.Path).Length);
}
