using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record DetailProductionCategory(string Name, IReadOnlyList<string> Aliases);

/// <summary>
/// The category list shipped beside the detail templates (Assets/DetailProductionTemplates/
/// categories.json: [{"name": "...", "aliases": ["..."]}]). Without that file the catalog is empty
/// and no category matches.
/// </summary>
public static class DetailProductionCategoryCatalog
{
    public static IReadOnlyList<DetailProductionCategory> LoadDefault()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "DetailProductionTemplates", "categories.json");
        if (!File.Exists(path)) return [];
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        return document.RootElement.EnumerateArray()
            .Select(item => new DetailProductionCategory(
                item.GetProperty("name").GetString() ?? "",
                item.TryGetProperty("aliases", out var aliases) && aliases.ValueKind == JsonValueKind.Array
                    ? aliases.EnumerateArray().Select(alias => alias.GetString() ?? "").Where(alias => alias.Length > 0).ToArray()
                    : []))
            .Where(category => category.Name.Length > 0)
            .ToArray();
    }

    /// <summary>The category whose name or alias equals the trimmed value, ignoring case; null for blank or none.</summary>
    public static DetailProductionCategory? Match(string? value, IReadOnlyList<DetailProductionCategory> catalog)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return catalog.FirstOrDefault(category => string.Equals(category.Name, text, StringComparison.OrdinalIgnoreCase))
            ?? catalog.FirstOrDefault(category => category.Aliases.Any(alias => string.Equals(alias, text, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Maps the analysed category candidate onto the catalog name (the manual category is left as
    /// the user wrote it); facts without a match come back unchanged.
    /// </summary>
    public static DetailProductionFacts ApplyCategoryMatch(DetailProductionFacts facts, IReadOnlyList<DetailProductionCategory>? catalog)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (!facts.Fields.TryGetValue("category_candidate", out var candidate)) return facts;
        var match = Match(candidate.Value, catalog ?? LoadDefault());
        if (match is null || match.Name == candidate.Value) return facts;
        var fields = new Dictionary<string, DetailProductionValue>(facts.Fields, StringComparer.Ordinal)
        {
            ["category_candidate"] = candidate with { Value = match.Name }
        };
        return facts with { Fields = fields };
    }
}
