/*
 * Gathers accessory candidates for one style photo: a photo with a job id pools items from every
 * style photo sharing that id, otherwise it uses only its own items.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public static class StyleAccessoryCandidates
{
    public static IReadOnlyList<StyleLibraryItem> ForPhoto(
        StyleLibraryStyle style,
        StyleLibraryPhoto photo)
    {
        IEnumerable<StyleLibraryItem> items = string.IsNullOrWhiteSpace(photo.JobId)
            ? photo.Items
            : style.Photos
                .Where(source => source.JobId == photo.JobId)
                .SelectMany(source => source.Items);
        // Pooled photos can list the same item, so the first occurrence of each item id, compared
        // ordinally, is kept in photo order.
        return items
            .DistinctBy(item => item.ItemId, StringComparer.Ordinal)
            .ToArray();
    }
}

public sealed record StyleOverviewNote(
    string Label,
    string ShortText,
    string FullText,
    IReadOnlyList<string> PhotoIds);
