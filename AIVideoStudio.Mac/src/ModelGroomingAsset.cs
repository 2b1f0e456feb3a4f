namespace AIVideoStudio.Mac;

/// <summary>
/// One hair-and-makeup (grooming) board of a model, as kept in the local grooming index: the
/// board file and its SHA-256, the style it belongs to (none for the model's general look), the
/// description, creation time (Unix seconds), whether it is the model's default, the source crop
/// it was made from, whether the cloud holds it, and the board's MIME type.
/// </summary>
public sealed record ModelGroomingAsset(
    string AssetId,
    string ModelId,
    string? StyleId,
    string StyleName,
    string BoardPath,
    string Sha256,
    string Description,
    long CreatedAt,
    bool IsDefault,
    string SourceCropPath,
    bool Remote,
    string BoardMime);
