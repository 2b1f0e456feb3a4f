using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// Item ↔ slot-category policy.
/// Product family is inferred from the product's own name first; the stored Category field is
/// only a fallback.
/// </summary>
public static class StyleShootV2ItemPolicy
{
    /// <summary>Category keywords against an item's name; most specific family first.</summary>
    static readonly (string Family, string[] Words)[] Categories =
    {
        ("BAG",        new[] { "bag", "tote", "backpack", "crossbody", "shoulder bag" }),
        ("SHOES",      new[] { "shoe", "sneaker", "boot", "loafer", "sandal", "heel" }),
        ("HAT",        new[] { "hat", "cap", "beanie", "bucket hat" }),
        ("BELT",       new[] { "belt" }),
        ("SCARF",      new[] { "scarf" }),
        ("EYEWEAR",    new[] { "glasses", "sunglasses", "eyewear" }),
        ("NECKLACE",   new[] { "necklace" }),
        ("EARRINGS",   new[] { "earring" }),
        ("BRACELET",   new[] { "bracelet", "bangle" }),
        ("RING",       new[] { "ring" }),
        ("SOCKS",      new[] { "sock" }),
    };

    /// <summary>
    /// A product family ("BAG", "SHOES", "HAT", …) from the item's own name (whole words, plural endings allowed),
    /// falling back to the stored category. Null when neither names anything recognisable.
    /// </summary>
    public static string? CategoryOf(StyleShootV2Companion piece)
    {
        // The English name wins over the name; lower-casing lets the lower-case keywords match any
        // casing.
        var itemName = (piece.NameEnglish ?? piece.Name ?? "").ToLowerInvariant();
        // Order matters because the first family with any word hit wins: "bucket hat bag" is
        // a BAG.
        foreach (var (family, words) in Categories)
        {
            // Matching is by whole word with an optional plural ending, so "capsule" does not match
            // "cap", and "string" or "earrings" do not match "ring".
            if (words.Any(word => Regex.IsMatch(itemName, $@"\b{Regex.Escape(word)}s?\b")))
                return family;
        }
        // The stored category is consulted only when no keyword hit the name.
        return (piece.Category ?? "").Trim().ToUpperInvariant() switch
        {
            "BAG" or "BAGS" => "BAG",
            "SHOE" or "SHOES" or "FOOTWEAR" => "SHOES",
            "HAT" or "CAP" => "HAT",
            "BELT" => "BELT",
            "SCARF" => "SCARF",
            "EYEWEAR" or "GLASSES" => "EYEWEAR",
            "NECKLACE" => "NECKLACE",
            "EARRINGS" => "EARRINGS",
            "BRACELET" => "BRACELET",
            "RING" => "RING",
            "SOCKS" => "SOCKS",
            _ => null,
        };
    }

    /// <summary>True when the shot's attribute policy rules this piece's product family out.</summary>
    public static bool IsForbidden(
        IReadOnlyDictionary<string, string>? policy, StyleShootV2Companion piece)
    {
        // Without a policy nothing is forbidden, and a piece whose family cannot be inferred is
        // never forbidden.
        if (policy is null || policy.Count == 0) return false;
        var category = CategoryOf(piece);
        return category is not null
            && policy.TryGetValue(category, out var status)
            && string.Equals(status, "FORBIDDEN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Slot categories the policy marks as required.</summary>
    public static IReadOnlyList<string> Required(IReadOnlyDictionary<string, string>? policy)
        => policy?.Where(pair => string.Equals(pair.Value, "REQUIRED", StringComparison.OrdinalIgnoreCase))
                 .Select(pair => pair.Key).ToArray() ?? Array.Empty<string>();

    /// <summary>
    /// Maps a planned target's category noun to a policy category key (BAG, SHOES, HAT, …), or
    /// null when it names none. Chinese nouns are matched by substring, English ones as a whole
    /// word ("HANDBAG" → BAG, "SNEAKERS" → SHOES).
    /// </summary>
    public static string? TargetCategoryKey(string? targetCategory)
    {
        var category = (targetCategory ?? "").Trim();
        // Chinese nouns first; "帽衫" and "连帽" are not hats and "包臀" is not a bag.
        if (category.Contains("帽") && !category.Contains("帽衫") && !category.Contains("连帽")) return "HAT";
        // Each check returns, so a noun containing both "鞋" and "包" maps to SHOES because that
        // check comes first.
        if (category.Contains("鞋") || category.Contains("靴")) return "SHOES";
        if (category.Contains("包") && !category.Contains("包臀")) return "BAG";
        if (category.Contains("项链")) return "NECKLACE";
        // "耳" alone is enough, so any noun containing it maps to EARRINGS.
        if (category.Contains("耳")) return "EARRINGS";
        if (category.Contains("手链") || category.Contains("手镯")) return "BRACELET";
        if (category.Contains("戒指")) return "RING";
        if (category.Contains("腰带")) return "BELT";
        if (category.Contains("围巾")) return "SCARF";
        if (category.Contains("眼镜") || category.Contains("墨镜")) return "EYEWEAR";
        if (category.Contains("袜")) return "SOCKS";
        // Spaces and hyphens become underscores before matching, so multi-word English nouns such
        // as "shoulder bag" match no case and give null.
        return category.ToUpperInvariant().Replace(' ', '_').Replace('-', '_') switch
        {
            "BAG" or "BAGS" or "HANDBAG" => "BAG",
            "SHOE" or "SHOES" or "BOOTS" or "FOOTWEAR" or "SNEAKERS" => "SHOES",
            "HAT" or "CAP" or "BEANIE" => "HAT",
            "BELT" => "BELT",
            "SCARF" => "SCARF",
            "EYEWEAR" or "GLASSES" or "SUNGLASSES" => "EYEWEAR",
            "NECKLACE" => "NECKLACE",
            "EARRINGS" => "EARRINGS",
            "BRACELET" => "BRACELET",
            "RING" => "RING",
            "SOCKS" => "SOCKS",
            _ => null,
        };
    }

    /// <summary>
    /// Both values must be non-blank and equal ignoring case; a null or blank on either side never
    /// satisfies.
    /// </summary>
    public static bool TargetSatisfies(string? requiredCategory, string? targetCategory)
        => !string.IsNullOrWhiteSpace(requiredCategory)
           && !string.IsNullOrWhiteSpace(targetCategory)
           && string.Equals(requiredCategory, targetCategory, StringComparison.OrdinalIgnoreCase);
}
