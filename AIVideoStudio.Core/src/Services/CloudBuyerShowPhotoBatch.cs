/*
 * An immutable record describing one cloud photo pack, with its checksum, size, settings and photo
 * count.
 */
namespace AIVideoStudio.Core.Services;

public sealed record CloudBuyerShowPhotoBatch(
    string PackId,
    int Version,
    string Name,
    string Description,
    bool Public,
    string Sha256,
    long SizeBytes,
    bool AutoStyle,
    string ActionMode,
    int SortOrder,
    int PhotoCount);
