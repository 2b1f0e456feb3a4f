/*
 * Describes one creative direction as an immutable record, built through static factories that
 * each fix the kind and an Id prefix for their source. User briefs and catalog entries are keyed
 * by trimmed name, temporary references by the lowercased hash of their single image, and library
 * styles by their style id. The computed flags let callers branch on kind, brief content and
 * references without checking nulls.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

public sealed record CreativeDirection(
    string Id,
    string Name,
    CreativeDirectionKind Kind,
    IReadOnlyList<ShootReferenceImage> References,
    StyleLightweightAnalysis? Analysis = null,
    StylePhotoBrief? Brief = null,
    IReadOnlyList<string>? RepresentativePhotoIds = null,
    IReadOnlyDictionary<string, string>? ItemPolicy = null,
    string? AnalysisJobId = null,
    DateTimeOffset? ExpiresAt = null,
    bool IsPublic = false,
    string? LibraryStyleId = null,
    IReadOnlyList<StyleLibraryItem>? Companions = null)
{
    /// <summary>
    /// Both TemporaryReference and TemporaryV5 set this kind, so this flag is true for either.
    /// </summary>
    public bool IsTemporary => Kind == CreativeDirectionKind.TemporaryReference;
    public bool IsStyleDirection => Kind is CreativeDirectionKind.LocalStyle or CreativeDirectionKind.PublicStylePreview;
    /// <summary>
    /// False when Brief is null, not only when its content is empty.
    /// </summary>
    public bool HasBrief => Brief?.HasContent == true;
    public bool HasReferences => References.Count > 0;

    /// <summary>
    /// Placeholder with Id "none", an empty name and no references, so HasReferences is false.
    /// </summary>
    public static CreativeDirection None() => new(
        "none",
        "",
        CreativeDirectionKind.None,
        Array.Empty<ShootReferenceImage>());

    /// <summary>
    /// Id and Name both use the trimmed name: " Noir " gives Name "Noir" and Id "user-brief:Noir".
    /// A null references list becomes an empty array, so References is never null.
    /// </summary>
    public static CreativeDirection UserBrief(
        string name,
        StylePhotoBrief brief,
        IReadOnlyList<ShootReferenceImage>? references = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null,
        IReadOnlyList<StyleLibraryItem>? companions = null,
        string? libraryStyleId = null,
        bool isPublic = false) =>
        new(
            $"user-brief:{name.Trim()}",
            name.Trim(),
            CreativeDirectionKind.UserBrief,
            references ?? Array.Empty<ShootReferenceImage>(),
            Brief: brief,
            ItemPolicy: itemPolicy,
            IsPublic: isPublic,
            LibraryStyleId: libraryStyleId,
            Companions: companions);

    public static CreativeDirection Catalog(
        string name,
        StylePhotoBrief? brief = null,
        IReadOnlyList<ShootReferenceImage>? references = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null) =>
        new(
            $"catalog:{name.Trim()}",
            name.Trim(),
            CreativeDirectionKind.Catalog,
            references ?? Array.Empty<ShootReferenceImage>(),
            Brief: brief,
            ItemPolicy: itemPolicy);

    /// <summary>
    /// Hashes that differ only in letter case give the same Id. The brief is derived from the
    /// analysis rather than passed in.
    /// </summary>
    public static CreativeDirection TemporaryReference(
        string name,
        ShootReferenceImage reference,
        StyleLightweightAnalysis analysis,
        DateTimeOffset? expiresAt = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null,
        string? analysisJobId = null) =>
        new(
            $"temp-reference:{reference.Sha256.ToLowerInvariant()}",
            name,
            CreativeDirectionKind.TemporaryReference,
            new[] { reference },
            Analysis: analysis,
            Brief: StylePhotoBrief.From(analysis),
            ItemPolicy: itemPolicy,
            AnalysisJobId: analysisJobId,
            ExpiresAt: expiresAt);

    /// <summary>
    /// Same as TemporaryReference except for the "temp-v5:" prefix. The kind is still
    /// TemporaryReference, and the name is not trimmed.
    /// </summary>
    public static CreativeDirection TemporaryV5(
        string name,
        ShootReferenceImage reference,
        StyleLightweightAnalysis analysis,
        DateTimeOffset? expiresAt = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null,
        string? analysisJobId = null) =>
        new(
            $"temp-v5:{reference.Sha256.ToLowerInvariant()}",
            name,
            CreativeDirectionKind.TemporaryReference,
            new[] { reference },
            Analysis: analysis,
            Brief: StylePhotoBrief.From(analysis),
            ItemPolicy: itemPolicy,
            AnalysisJobId: analysisJobId,
            ExpiresAt: expiresAt);

    public static CreativeDirection FromLibrary(StyleLibraryStyle style)
    {
        // When this is null, Analysis, Brief and AnalysisJobId all stay null.
        var current = StyleLightweightPresentation.Current(style);
        // Each library photo becomes one reference, with the fourth and sixth arguments left null.
        var references = style.Photos.Select(photo => new ShootReferenceImage(
            photo.PhotoId,
            photo.Sha256,
            photo.Mime,
            null,
            photo.Summary,
            null,
            photo.ReferenceScope)).ToArray();
        // The style id serves as both Id and LibraryStyleId. The LocalStyle kind makes
        // IsStyleDirection true.
        return new(
            style.StyleId,
            style.Name,
            CreativeDirectionKind.LocalStyle,
            references,
            Analysis: current?.Analysis,
            Brief: current is null ? null : StylePhotoBrief.From(current.Analysis),
            RepresentativePhotoIds: StyleHeroPhoto.Ids(style),
            ItemPolicy: style.ItemPolicy,
            AnalysisJobId: current?.JobId,
            LibraryStyleId: style.StyleId,
            Companions: StyleCompanionBinding.ItemsFromStyle(style));
    }
}
