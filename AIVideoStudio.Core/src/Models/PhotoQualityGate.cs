using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// The product-only reference-image intent: what the customer's reference image
/// asks of the generated result.
/// </summary>
public sealed class ReferenceIntent
{
    /// <summary>The reference's own shot structure. Empty when the reference was
    /// not analysed.</summary>
    public List<string> ShotStructure { get; set; } = new List<string>();

    /// <summary>Distinct people the reference depicts; 0 when not analysed.</summary>
    public int CastCount { get; set; }

    /// <summary>The put-on moment ("over cropped top") the garment makes, when the
    /// reference demonstrates layering.</summary>
    public string PutOnMoment { get; set; }

    /// <summary>Where the garment/product in the reference demonstrates it.</summary>
    public string DemonstratedKind { get; set; }
}

/// <summary>
/// Single source of truth for the product/item kind vocabulary. Free text such as
/// "high-neck dress (long style)" is normalized rather than compared raw:
/// `Normalize("dress (long style)") == Normalize("dress") == "dress"`, and an
/// unrecognised word yields null, never a guess.
/// </summary>
public static class ItemKinds
{
    /// <summary>Closed product-kind vocabulary; `other` is the explicit unknown.</summary>
    public static readonly IReadOnlyList<string> Products = new[]
    {
        "top", "trousers", "skirt", "dress", "outerwear", "shoes", "bag", "hat",
        "accessory", "jewellery", "other"
    };

    public const string Person = "person";
    public const string Other = "other";

    /// <summary>
    /// Case-insensitive, though Normalize already lower-cases its input. Every value must be a
    /// member of Products.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pants"] = "trousers", ["jeans"] = "trousers", ["slacks"] = "trousers",
        ["shirt"] = "top", ["t-shirt"] = "top", ["tshirt"] = "top", ["tee"] = "top",
        ["blouse"] = "top", ["sweater"] = "top", ["hoodie"] = "top",
        ["jacket"] = "outerwear", ["coat"] = "outerwear",
        ["handbag"] = "bag", ["purse"] = "bag", ["backpack"] = "bag",
        ["footwear"] = "shoes", ["sneakers"] = "shoes", ["sandals"] = "shoes", ["boots"] = "shoes",
        ["glasses"] = "accessory", ["sunglasses"] = "accessory", ["scarf"] = "accessory", ["belt"] = "accessory",
        ["necklace"] = "jewellery", ["ring"] = "jewellery", ["earrings"] = "jewellery", ["bracelet"] = "jewellery"
    };

    /// <summary>
    /// Normalizes free text to the closed vocabulary, or null when nothing
    /// recognisable is there. Tokens are scanned so that kinds phrased inside
    /// longer text are still found; the whole text is tried last.
    /// </summary>
    public static string Normalize(string raw)
    {
        // Null, empty and whitespace input all yield null, which IsUnknown treats as unknown.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim().ToLowerInvariant().Trim('.', ',', ';', ':', '"', '\'', '`');
        // Hyphen is a separator, so "t-shirt" splits into "t" and "shirt" and resolves through
        // "shirt"; the "t-shirt" synonym only matters for the whole-text lookup.
        var tokens = text.Split(new[] { ' ', '-', '(', ')', '/', '|', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            // Strips characters the split leaves attached, such as "top." or "[bag]"; a token of
            // only such characters is skipped.
            var t = token.Trim('.', ',', ';', ':', '"', '\'', '`', '[', ']', '*', '·');
            if (t.Length == 0) continue;
            // First recognised token wins in reading order: "dress over jeans" yields "dress".
            // "person" is accepted here though it is not in Products.
            if (t == Person || Products.Contains(t)) return t;
            if (Synonyms.TryGetValue(t, out var direct)) return direct;
        }

        // The whole text is tried only after no single token matched, so multi-word synonyms never
        // outrank a token hit; no current synonym contains a separator, so this mainly catches
        // nothing new.
        return Synonyms.TryGetValue(text, out var whole) ? whole : null;
    }

    /// <summary>True when `kind` normalizes to the explicit `other` bucket or to
    /// nothing recognisable.</summary>
    public static bool IsUnknown(string kind)
    {
        var normalized = Normalize(kind);
        // Ordinal is enough because Normalize always returns lower-case vocabulary words.
        return normalized is null || string.Equals(normalized, Other, StringComparison.Ordinal);
    }
}
