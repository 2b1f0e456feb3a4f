/*
 * Cuts a filtered list into fixed-size pages and returns one page with its clamped index, page
 * count and total.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>Keeps the complete filtered list immutable while exposing one visible page.</summary>
public sealed record HistoryWindow<T>(IReadOnlyList<T> Items, int Index, int Pages, int Total);

public static class HistoryPagination
{
    public static HistoryWindow<T> Slice<T>(IReadOnlyList<T> filtered, int index, int size = 30)
    {
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        // Ceiling division with at least one page: 61 items at 30 give 3 pages, 0 items give 1
        // empty page.
        int pages = Math.Max(1, (filtered.Count + size - 1) / size);
        index = Math.Clamp(index, 0, pages - 1);
        return new(filtered.Skip(index * size).Take(size).ToArray(), index, pages, filtered.Count);
    }
}
