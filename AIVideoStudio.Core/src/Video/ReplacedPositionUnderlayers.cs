/*
 * Sorts garment positions and item names into a few family keys ("upper inner", "upper outer",
 * "lower", "legs", "footwear") and checks whether a shot's supplied pieces already fill a family.
 * SuppliedByFamily files each replace/add item's name under every family its position expands to
 * through FamiliesForPosition. SuppliesFamily and IsSuppliedName then look up that map.
 * FamilyForItemName sorts free-text names into the same keys plus "full", and no state is held
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Slot-accounting for multi-piece, multi-source replacement. A replacement slot names one POSITION (a
/// jacket, a shirt, shoes — the model must address a position, and the position line reads as that native
/// garment) while a shot may supply several pieces at that position: a shirt AND a jacket replacing one
/// upper-inner slot. The rewrite and the judges must then treat the positions that a supplied piece will
/// occupy as filled — otherwise the model dresses the second of them back out of the anatomy prior, and a
/// jacket-plus-shirt look came back as a jacket over the REFERENCE girl's own shirt.
/// </summary>
internal static class ReplacedPositionUnderlayers
{
    /// <summary>
    /// The order of the checks settles overlaps: "lower legs" stops at "leg" and gives legs, "full"
    /// or "dress" gives both upper inner and lower, and upper-plus-outer is tested before the plain
    /// upper case. Blank or unmatched text gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> FamiliesForPosition(string position)
    {
        var value = (position ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return Array.Empty<string>();
        }

        if (value.Contains("full", StringComparison.Ordinal) || value.Contains("dress", StringComparison.Ordinal)
            || value.Contains("one-piece", StringComparison.Ordinal) || value.Contains("one piece", StringComparison.Ordinal))
        {
            return ["upper inner", "lower"];
        }

        if (value.Contains("leg", StringComparison.Ordinal))
        {
            return ["legs"];
        }

        if (value.Contains("foot", StringComparison.Ordinal) || value.Contains("shoe", StringComparison.Ordinal))
        {
            return ["footwear"];
        }

        if (value.Contains("lower", StringComparison.Ordinal) || value.Contains("bottom", StringComparison.Ordinal))
        {
            return ["lower"];
        }

        if (value.Contains("upper", StringComparison.Ordinal) && value.Contains("outer", StringComparison.Ordinal))
        {
            return ["upper outer"];
        }

        if (value.Contains("upper", StringComparison.Ordinal) || value.Contains("top", StringComparison.Ordinal)
            || value.Contains("inner", StringComparison.Ordinal) || value.Contains("shirt", StringComparison.Ordinal))
        {
            return ["upper inner"];
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Items in any mode other than replace or add are skipped. The label is ItemName, or Evidence
    /// when the name is blank, so a "full" position files one dress under both upper inner and
    /// lower, and duplicate labels are kept.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> SuppliedByFamily(IEnumerable<VideoInventoryItem> items)
    {
        var byFamily = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (!item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)
                && !item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = string.IsNullOrWhiteSpace(item.ItemName) ? item.Evidence : item.ItemName;
            foreach (var family in FamiliesForPosition(item.Position))
            {
                if (!byFamily.TryGetValue(family, out var names))
                {
                    byFamily[family] = names = new List<string>();
                }

                // Null becomes "" so the later Contains calls never receive null.
                names.Add(name ?? "");
            }
        }

        return byFamily.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    public static bool SuppliesFamily(IReadOnlyDictionary<string, IReadOnlyList<string>> supplied, string family, string noun)
    {
        if (!supplied.TryGetValue(family, out var names))
        {
            return false;
        }

        // TrimEnd strips every trailing 's', so "shoes" becomes "shoe" and "dress" becomes "dre".
        // A blank noun leaves an empty stem, which every name contains, so the result is true
        // whenever the family has any entry.
        var stem = (noun ?? "").Trim().TrimEnd('s').ToLowerInvariant();
        return names.Any(name => name.Contains(stem, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whole-word patterns run from one-piece garments down to inner tops, so "shirt dress" gives
    /// "full" and "t-shirt" reaches upper inner. "full" is not a key of the supplied map, but
    /// FamiliesForPosition("full") expands it to upper inner and lower.
    /// </summary>
    public static string FamilyForItemName(string item)
    {
        var value = (item ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return null;
        }

        if (Regex.IsMatch(value, @"\b(dress|gown|jumpsuit|romper|overalls)\b"))
        {
            return "full";
        }

        if (Regex.IsMatch(value, @"\b(skirt|trousers|pants|jeans|shorts|culottes|chinos|slacks)\b"))
        {
            return "lower";
        }

        if (Regex.IsMatch(value, @"\b(socks|stockings|tights|leg warmers|leggings)\b"))
        {
            return "legs";
        }

        if (Regex.IsMatch(value, @"\b(shoes|sneakers|trainers|boots|heels|sandals|slides|loafers|mules|flats)\b"))
        {
            return "footwear";
        }

        if (Regex.IsMatch(value, @"\b(coat|jacket|puffer|vest|parka|blazer|cardigan|gilet|fur|outerwear)\b"))
        {
            return "upper outer";
        }

        if (Regex.IsMatch(value, @"\b(shirt|blouse|top|sweater|sweatshirt|hoodie|knit|t-shirt|tee|tank|camisole|bodysuit|turtleneck|pullover)\b"))
        {
            return "upper inner";
        }

        return null;
    }

    public static bool IsSuppliedName(IReadOnlyDictionary<string, IReadOnlyList<string>> supplied, string family, string item)
    {
        if (!supplied.TryGetValue(family, out var names))
        {
            return false;
        }

        var value = (item ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return false;
        }

        // Containment is checked both ways: item "denim jacket" with name "jacket" is true, and so
        // is item "jacket" with name "black leather jacket". Blank names are skipped, since every
        // item would contain them.
        return names.Any(name =>
        {
            var candidate = (name ?? "").Trim().ToLowerInvariant();
            return candidate.Length > 0
                && (value.Contains(candidate, StringComparison.Ordinal) || candidate.Contains(value, StringComparison.Ordinal));
        });
    }

    /// <summary>
    /// Each pair joins a family key to a bare alternation: "s?" accepts the singular and the
    /// plural, and "\s+" allows any spacing. Any anchors or grouping must be added where the
    /// pattern is used.
    /// </summary>
    public static readonly (string Family, string Pattern)[] Patterns =
    {
        ("legs", @"socks?|stockings?|tights?|leggings?"),
        ("footwear", @"shoes?|sneakers?|trainers?|boots?|heels?|sandals?|slides?|loafers?"),
        ("lower", @"shorts?|briefs?|underwear|boxers?|panties|thongs?"),
        ("upper inner", @"undershirts?|tank\s+tops?|camisoles?|base\s+layers?|slips?"),
    };
}
