namespace AIVideoStudio.Core.Services;

/// <summary>Deterministically chooses style guidance photos for a product.
/// The representative photos come first, then other usable style photos fill
/// any unused capacity.</summary>
public static class StyleReferencePhotoSelector
{
    public static IReadOnlyList<string> Select(
        IReadOnlyList<StyleLibraryPhoto> photos,
        IReadOnlyList<string> representativePhotoIds,
        int max = 4)
    {
        // A non-positive max or an empty photo list returns an empty result before any filtering.
        if (max <= 0 || photos.Count == 0) return Array.Empty<string>();

        // Only usable photos are indexed. Two usable photos with the same PhotoId make
        // ToDictionary throw.
        var usable = photos.Where(IsUsable).ToDictionary(p => p.PhotoId, StringComparer.Ordinal);
        var selected = new List<string>(Math.Min(max, photos.Count));

        // A null representative list counts as empty. Ids that are unknown, unusable or already
        // taken are skipped, and the list's own order is kept.
        foreach (var id in representativePhotoIds ?? [])
        {
            if (!usable.ContainsKey(id) || selected.Contains(id, StringComparer.Ordinal)) continue;
            selected.Add(id);
            if (selected.Count == max) return selected;
        }

        // Photos with an actual analysis remain higher evidence than placeholders when capacity fits.
        foreach (var photo in photos.Where(p => IsUsable(p) && !string.IsNullOrWhiteSpace(p.Summary))
                     .Concat(photos.Where(p => IsUsable(p) && string.IsNullOrWhiteSpace(p.Summary))))
        {
            if (!selected.Contains(photo.PhotoId, StringComparer.Ordinal))
                selected.Add(photo.PhotoId);
            if (selected.Count == max) break;
        }
        return selected;
    }

    /// <summary>
    /// A photo is usable when it has a non-blank id, its Status is SUCCEEDED (any case), and its
    /// analysis is either absent or SUCCEEDED.
    /// </summary>
    private static bool IsUsable(StyleLibraryPhoto photo) =>
        !string.IsNullOrWhiteSpace(photo.PhotoId) &&
        string.Equals(photo.Status, "SUCCEEDED", StringComparison.OrdinalIgnoreCase) &&
        (string.IsNullOrWhiteSpace(photo.AnalysisStatus) ||
         string.Equals(photo.AnalysisStatus, "SUCCEEDED", StringComparison.OrdinalIgnoreCase));
}

// A compact in-shoot shape. The factory methods populate exactly one of Public / Private. Either source can
// also carry backgrounds: Backgrounds is an explicit ordered set, Background a single background reference.
public sealed record StyleShootSelection(
    string StyleId,
    string Name,
    bool IsPublic,
    PublicStyle? Public,
    StyleLibraryStyle? Private,
    StyleBackground? Background = null,
    IReadOnlyList<StyleBackground>? Backgrounds = null)
{
    /// <summary>
    /// A non-empty Backgrounds list wins over Background. An empty list falls back to the single
    /// Background.
    /// </summary>
    public IReadOnlyList<StyleBackground> SelectedBackgrounds =>
        Backgrounds is { Count: > 0 }
            ? Backgrounds
            : Background is null
                ? Array.Empty<StyleBackground>()
                : [Background];

    /// <summary>
    /// This is always empty for public styles, which have no Private analysis.
    /// </summary>
    public string ReferencePersonGender =>
        Private?.LightweightAnalysis?.Analysis?.ReferencePersonGender?.Trim() ?? "";
    public static StyleShootSelection Of(PublicStyle style, StyleBackground? background = null,
        IReadOnlyList<StyleBackground>? backgrounds = null)
        => new(style.PublicId, style.DisplayTitle, IsPublic: true, Public: style, Private: null,
            background, backgrounds);

    public static StyleShootSelection Of(StyleLibraryStyle style, StyleBackground? background = null,
        IReadOnlyList<StyleBackground>? backgrounds = null)
        => new(style.StyleId, style.Name, IsPublic: false, Public: null, Private: style,
            background, backgrounds);
}
