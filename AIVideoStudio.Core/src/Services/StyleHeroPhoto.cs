/*
 * Chooses and orders a style's representative photos. Ids builds a de-duplicated list of photo ids
 * by priority: manual hero, manual half-body hero, representatives from the current lightweight
 * analysis, then the stored RepresentativePhotoIds. It keeps only ids that exist among the style's
 * photos. Primary and Ordered build on that list, while Manual, ManualHalfBody and HalfBodyPrimary
 * only look up the manually set ids.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>代表图/头图选择规则：手动主图 > 手动半身图 > 当前轻量化分析的代表图序号 > 记录的 RepresentativePhotoIds > 原始顺序。</summary>
public static class StyleHeroPhoto
{
    public static IReadOnlyList<string> Ids(StyleLibraryStyle? style)
    {
        var ids = new List<string>();
        if (style == null) return ids;
        StyleLibraryPhoto[] photos = style.Photos.Where(photo => !string.IsNullOrWhiteSpace(photo.PhotoId)).ToArray();
        // Blank, repeated and unknown ids are skipped, so the list never holds an id absent from
        // the style's photos.
        void AddIfKnown(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            if (ids.Contains(id, StringComparer.Ordinal)) return;
            if (photos.Any(photo => string.Equals(photo.PhotoId, id, StringComparison.Ordinal))) ids.Add(id);
        }
        AddIfKnown(style.HeroPhotoId);
        AddIfKnown(style.HalfBodyHeroPhotoId);
        StyleLightweightPayload? payload = StyleLightweightPresentation.Current(style);
        if (payload != null)
        {
            // Representatives refer to photos by number, and each number is mapped to a PhotoId
            // through the payload's References. An unmatched number gives null, which AddIfKnown
            // skips.
            foreach (StyleLightweightRepresentative representative in payload.Analysis.RepresentativePhotos ?? Array.Empty<StyleLightweightRepresentative>())
                AddIfKnown(payload!.References.FirstOrDefault(item => string.Equals(item.Number, representative.Photo, StringComparison.Ordinal))?.PhotoId);
        }
        foreach (string id in style.RepresentativePhotoIds ?? Array.Empty<string>()) AddIfKnown(id);
        return ids;
    }

    public static StyleLibraryPhoto? Manual(StyleLibraryStyle? style)
    {
        // An id that is set but matches no photo also yields null.
        if (style == null || string.IsNullOrWhiteSpace(style.HeroPhotoId)) return null;
        return style.Photos.FirstOrDefault(photo => string.Equals(photo.PhotoId, style.HeroPhotoId, StringComparison.Ordinal));
    }

    public static StyleLibraryPhoto? ManualHalfBody(StyleLibraryStyle? style)
    {
        if (style == null || string.IsNullOrWhiteSpace(style.HalfBodyHeroPhotoId)) return null;
        return style.Photos.FirstOrDefault(photo => string.Equals(photo.PhotoId, style.HalfBodyHeroPhotoId, StringComparison.Ordinal));
    }

    /// <summary>
    /// There is no fallback here: without a matching manual half-body photo the result is null.
    /// </summary>
    public static StyleLibraryPhoto? HalfBodyPrimary(StyleLibraryStyle? style) => ManualHalfBody(style);

    public static StyleLibraryPhoto? Primary(StyleLibraryStyle? style)
    {
        if (style == null) return null;
        StyleLibraryPhoto? manual = Manual(style);
        if (manual != null) return manual;
        foreach (string id in Ids(style))
        {
            StyleLibraryPhoto? photo = style.Photos.FirstOrDefault(item => string.Equals(item.PhotoId, id, StringComparison.Ordinal));
            if (photo != null) return photo;
        }
        // This is reached only when no id resolves: it returns the first photo with status
        // SUCCEEDED in any case, else the first photo, else null for an empty list.
        return style.Photos.FirstOrDefault(photo => string.Equals(photo.Status, "SUCCEEDED", StringComparison.OrdinalIgnoreCase)) ?? style.Photos.FirstOrDefault();
    }

    public static IReadOnlyList<StyleLibraryPhoto> Ordered(StyleLibraryStyle? style)
    {
        if (style == null) return Array.Empty<StyleLibraryPhoto>();
        IReadOnlyList<string> preferred = Ids(style);
        var result = new List<StyleLibraryPhoto>(style.Photos.Count);
        foreach (string id in preferred)
        {
            StyleLibraryPhoto? photo = style.Photos.FirstOrDefault(item => string.Equals(item.PhotoId, id, StringComparison.Ordinal));
            if (photo != null) result.Add(photo);
        }
        // Photos not already placed, including those with blank ids, follow in their original
        // order.
        foreach (StyleLibraryPhoto photo in style.Photos) if (!result.Contains(photo)) result.Add(photo);
        return result;
    }
}
