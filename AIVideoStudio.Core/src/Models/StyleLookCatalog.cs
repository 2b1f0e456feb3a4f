/*
 * Describes where a style look comes from and what it brings with it. A temporary source is built
 * from one reference image plus its lightweight analysis. A library source is built from a saved
 * style's photos, its current compiled analysis and its hero photo ids. Both factories derive the
 * brief from the analysis, so the two stay consistent. The performance policy record is separate
 * data with no logic.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

public sealed record StyleLookReferenceImage(
    string PhotoId,
    string Sha256,
    string Mime,
    string? LocalPath = null,
    string? Summary = null,
    bool? ContainsPerson = null,
    StylePhotoReferenceScope? ReferenceScope = null);

public sealed record StyleSource(
    string Id,
    string Name,
    StyleLookSourceKind Kind,
    IReadOnlyList<StyleLookReferenceImage> References,
    StyleLightweightAnalysis? Analysis = null,
    StylePhotoBrief? Brief = null,
    IReadOnlyList<string>? RepresentativePhotoIds = null,
    IReadOnlyDictionary<string, string>? ItemPolicy = null,
    string? AnalysisJobId = null,
    DateTimeOffset? ExpiresAt = null,
    bool IsPublic = false,
    string? LibraryStyleId = null)
{
    /// <summary>
    /// True only for the TemporaryV5 kind; FromLibrary always produces LibraryV1, so library
    /// sources are never temporary.
    /// </summary>
    public bool IsTemporary => Kind == StyleLookSourceKind.TemporaryV5;

    /// <summary>
    /// The Id comes from the lowercased hash, so "AB12" and "ab12" both give "temp-v5:ab12" and the
    /// same image maps to one id. The source holds exactly one reference, no representative photos,
    /// and stays non-public.
    /// </summary>
    public static StyleSource TemporaryV5(
        string name,
        StyleLookReferenceImage reference,
        StyleLightweightAnalysis analysis,
        DateTimeOffset? expiresAt = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null,
        string? analysisJobId = null)
        => new(
            Id: $"temp-v5:{reference.Sha256.ToLowerInvariant()}",
            Name: name,
            Kind: StyleLookSourceKind.TemporaryV5,
            References: new[] { reference },
            Analysis: analysis,
            Brief: StylePhotoBrief.From(analysis),
            RepresentativePhotoIds: null,
            ItemPolicy: itemPolicy,
            AnalysisJobId: analysisJobId,
            ExpiresAt: expiresAt);

    public static StyleSource FromLibrary(StyleLibraryStyle style)
    {
        // Current may return null; Analysis, Brief and AnalysisJobId then stay null while
        // references and hero ids are still filled.
        var compiled = StyleLightweightPresentation.Current(style);
        // ContainsPerson is set to null for every library photo, so consumers cannot rely on it
        // for library sources.
        var references = style.Photos
            .Select(photo => new StyleLookReferenceImage(
                photo.PhotoId,
                photo.Sha256,
                photo.Mime,
                ContainsPerson: null,
                Summary: photo.Summary,
                ReferenceScope: photo.ReferenceScope))
            .ToArray();
        // StyleId fills both Id and LibraryStyleId, and ExpiresAt is left null, so library sources
        // never expire.
        return new(
            Id: style.StyleId,
            Name: style.Name,
            Kind: StyleLookSourceKind.LibraryV1,
            References: references,
            Analysis: compiled?.Analysis,
            Brief: compiled is null ? null : StylePhotoBrief.From(compiled.Analysis),
            RepresentativePhotoIds: StyleHeroPhoto.Ids(style),
            ItemPolicy: style.ItemPolicy,
            AnalysisJobId: compiled?.JobId,
            LibraryStyleId: style.StyleId);
    }
}

/// <summary>
/// No parameter has a default, so every field must be supplied when the record is constructed.
/// </summary>
public sealed record StyleLookPerformancePolicy(
    bool Enabled,
    string Mood,
    string DefaultExpression,
    string DefaultGaze,
    StyleExpressionVariation AllowedVariation,
    string Source,
    bool IdentityStable,
    bool GroomingConsistent,
    IReadOnlyList<string> Rules);
