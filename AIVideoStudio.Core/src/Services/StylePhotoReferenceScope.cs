namespace AIVideoStudio.Core.Services;

/// <summary>
/// What a style photo may be used for: the roles it grants (such as "mood" or "outfit") and the
/// parts it excludes (such as "identity"), under a scope version.
/// </summary>
public sealed record StylePhotoReferenceScope(
    int Version,
    IReadOnlyList<string> Roles,
    IReadOnlyDictionary<string, bool> Exclude);
