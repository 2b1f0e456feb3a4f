/*
 * Decides, for each main-image output size, which source files feed it and in what order. Build
 * lists the available sources as relative paths and, per size in MainImageComposer.OutputSizes,
 * reapplies any saved order and confirmation flag. ComposeOrders turns that plan into absolute
 * paths of existing files.
 */
using System.Linq;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionMainImagePlan
{
    public static IReadOnlyList<DetailProductionMainImageOrder> Build(
        DetailProductionFacts facts,
        DetailProductionFolderInput input,
        IReadOnlyList<string>? sources = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(input);
        // Duplicates are removed ignoring case, so "A.jpg" and "a.jpg" count as one source.
        var relative = (sources ?? DetailProductionMainImageSources.Resolve(input, facts))
            .Select(path => DetailProductionMainImageSources.Relative(input, path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var saved = facts.MainImageOrders ?? [];
        return MainImageComposer.OutputSizes.Select(size =>
        {
            var existing = saved.FirstOrDefault(order => string.Equals(order.Size, size.Key, StringComparison.OrdinalIgnoreCase));
            // A size with no saved order gets all available sources in their found order and is
            // marked unconfirmed.
            return new DetailProductionMainImageOrder(size.Key, Order(relative, existing?.SourceFiles), existing?.UserConfirmed ?? false);
        }).ToArray();
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<string>> ComposeOrders(
        DetailProductionFacts facts,
        DetailProductionFolderInput input,
        IReadOnlyList<string> sources)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var contract in Build(facts, input, sources))
            result[contract.Size] = contract.SourceFiles
                .Select(path => DetailProductionMainImageSources.Absolute(input, path))
                .OfType<string>().Where(File.Exists).ToArray();
        return result;
    }

    private static IReadOnlyList<string> Order(IReadOnlyList<string> available, IReadOnlyList<string>? saved)
    {
        if (saved is not { Count: > 0 }) return available;
        var lookup = available.ToDictionary(path => path.Replace('\\', '/'), path => path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>(available.Count);
        foreach (var entry in saved)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            // Saved entries are matched after unifying slashes and stripping leading dots and
            // slashes. Example: available [a.jpg, b.jpg, c.jpg] with saved ["./c.jpg", "a.jpg",
            // "x.jpg"] gives [c.jpg, a.jpg, b.jpg]: saved matches come first, unknown x.jpg is
            // dropped, and leftovers are appended.
            var normalized = entry.Replace('\\', '/').TrimStart('.', '/');
            if (lookup.TryGetValue(normalized, out var path) && seen.Add(normalized)) ordered.Add(path);
        }
        foreach (var path in available)
        {
            var normalized = path.Replace('\\', '/');
            if (seen.Add(normalized)) ordered.Add(path);
        }
        return ordered;
    }
}
