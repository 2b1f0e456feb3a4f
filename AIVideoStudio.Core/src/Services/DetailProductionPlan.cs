namespace AIVideoStudio.Core.Services;

/// <summary>Small immutable batches produced before any model request.</summary>
public sealed record DetailProductionBatch(
    int Index,
    IReadOnlyList<DetailProductionDocumentChunk> Documents,
    IReadOnlyList<DetailProductionImage> Images,
    string SourceFingerprint,
    IReadOnlyList<DetailProductionModelMedia>? PreparedMedia = null,
    string PlanFingerprint = "",
    int TotalBatchCount = 0)
{
    /// <summary>
    /// Index 4 gives "batch-004"; above 999 the width grows.
    /// </summary>
    public string BatchId => $"batch-{Index:000}";

    /// <summary>
    /// Media presented to a model request.  Without prepared media each image
    /// is presented on its own with a single slot.
    /// </summary>
    public IReadOnlyList<DetailProductionModelMedia> ModelMedia => PreparedMedia ?? Images
        .Select(image => new DetailProductionModelMedia(
            image.ImageId,
            image.AnalysisPath,
            string.Empty,
            false,
            false,
            [new DetailProductionMediaSlot(1, image.ImageId, null, null)]))
        .ToArray();
}
/// <summary>
/// Counts and byte total describe the whole plan across all batches; Fingerprint identifies the
/// plan that batches carry as PlanFingerprint.
/// </summary>
public sealed record DetailProductionAnalysisPlan(
    IReadOnlyList<DetailProductionBatch> Batches,
    string Fingerprint,
    int OriginalImageCount,
    int ContactSheetCount,
    int IndividualImageCount,
    int AttachmentCount,
    long PreparedBytes);
