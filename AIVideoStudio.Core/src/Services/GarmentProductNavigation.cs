/*
 * Finds the products before and after the current one, its 1-based position and the total count,
 * within one group and archive state, for stepping through a product list.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record GarmentProductNavigation(
    JsonElement? Previous, JsonElement? Next, int Position, int Count)
{
    public static GarmentProductNavigation Select(
        IEnumerable<JsonElement> products, string currentId,
        string groupId, bool archived, bool sortByName)
    {
        var filtered = products
            .Where(p => CatalogProductSelection.Text(p, "group_id") == groupId &&
                (CatalogProductSelection.Text(p, "archived") is "1" or "True" or "true") == archived);
        // created_at is compared as text, so newest-first holds only when timestamps sort
        // lexically. Ordinal garment_id ties make the order repeatable.
        var ordered = (sortByName
                ? filtered.OrderBy(p => CatalogProductSelection.Text(p, "name"))
                : filtered.OrderByDescending(p => CatalogProductSelection.Text(p, "created_at")))
            .ThenBy(p => CatalogProductSelection.Text(p, "garment_id"), StringComparer.Ordinal)
            .ToArray();
        // An unknown currentId gives index -1, which yields no neighbours and Position 0. Example:
        // with three products and the current one first, Previous is null, Next is the second,
        // Position is 1 and Count is 3.
        var index = Array.FindIndex(ordered, p =>
            CatalogProductSelection.Text(p, "garment_id") == currentId);
        return new(
            index > 0 ? ordered[index - 1] : null,
            index >= 0 && index + 1 < ordered.Length ? ordered[index + 1] : null,
            index + 1, ordered.Length);
    }
}
