namespace AIVideoStudio.Core.Services;

/// <summary>
/// A saved accessory or companion piece of the style library, with the style and photo it was
/// taken from and its image's hash and type.
/// </summary>
public sealed record StyleLibraryItem(
    string ItemId,
    string Name,
    string Category,
    string SourceStyleId,
    string SourceStyleName,
    string SourcePhotoId,
    string Sha256,
    string Mime,
    bool Saved,
    string? NameEnglish = null);
