/*
 * Groups gallery items by their shared style, so a product image and its video with separate ids
 * land together, and picks which item of a style to show.
 */
using System.Linq;
namespace AIVideoStudio.Core.Services;

/// <summary>商品图和视频虽有独立编号，但外观风格相同，如 20260518-1 与 20260518-1V。</summary>
public static class GarmentStyleGallery
{
    public sealed record Item(string Id, string StyleId, string Slot, bool Completed);
    public sealed record GroupedStyle(string Id, List<Item> Items);

    /// <summary>
    /// An item with an empty StyleId is keyed by its own Id and so forms its own group.
    /// </summary>
    public static List<GroupedStyle> Group(IEnumerable<Item> items) =>
        items.GroupBy(x => string.IsNullOrEmpty(x.StyleId) ? x.Id : x.StyleId)
            .Select(g => new GroupedStyle(g.Key, g.ToList())).ToList();

    /// <summary>
    /// Lookup order is preferred id, then selected id, then the first item in the slot, then the
    /// first completed item, then the first item.
    /// </summary>
    public static Item Select(IReadOnlyList<Item> items, string? selected, string slot,
        string? preferred = null) =>
        (preferred == null ? null : items.FirstOrDefault(x => x.Id == preferred))
        ?? items.FirstOrDefault(x => x.Id == selected)
        ?? items.FirstOrDefault(x => x.Slot == slot)
        ?? items.FirstOrDefault(x => x.Completed)
        ?? items[0];
}
