/*
 * Turns a VideoReplacementScope flag set, plus optional free text for the Other flag, into the
 * English scope instruction that both the prompt compiler and base-video analysis use. FullLook
 * takes precedence over every role flag. Otherwise the selected role flags produce a SELECTED
 * clause with role definitions, Other alone produces a shorter clause, and no usable selection
 * produces an empty string. The Other clause is appended to the full-look and role outputs
 * whenever the flag is set and text is present.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// The replacement contract a selected <see cref="VideoReplacementScope"/> produces, written once.
/// The prompt compiler and the base-video analysis <b>must not write this independently</b>: an
/// Accessories-only request lives or dies on it. When this sentence existed only inside the compiler
/// it was simply skipped on every resume, so both callers now share one source and inherit its
/// meaning together.
/// </summary>
public static class VideoReplacementPolicy
{
    /// <summary>
    /// <paramref name="otherText"/> is the free text the user typed next to the "其他" segment (e.g.
    /// "包" for a phone case + bag supplement).
    /// </summary>
    public static string Instruction(VideoReplacementScope scope, string? otherText = null)
    {
        // Null becomes empty and surrounding whitespace is removed, so whitespace-only text counts
        // as absent.
        var other = (otherText ?? "").Trim();
        // Both conditions must hold: the Other flag without text, or text without the Other flag,
        // adds nothing.
        var withOther = scope.HasFlag(VideoReplacementScope.Other) && other.Length > 0;
        var otherClause = withOther
            ? " ADDITIONAL USER CONTENT — besides the roles above, the user asked for this extra content explicitly: " +
              $"«{other}». If the supplied look or the original frame already shows such an item, replace " +
              "that item one-to-one in its recognized position and layer; if it does not exist yet, add " +
              "exactly one of it in the natural wearing position the user described. Never duplicate it, " +
              "never move an existing item to another body position to satisfy the request, and keep " +
              "everything that is neither named here nor covered by the selected roles preserved from @Video1."
            : "";
        // Checked before the roles, so FullLook|Upper returns the full-look text and the Upper
        // flag is ignored.
        if (scope.HasFlag(VideoReplacementScope.FullLook))
        {
            return "REPLACEMENT_SCOPE=FULL_LOOK — the supplied customer look is one complete worn outfit. " +
                   "Enumerate every visible supplied item by body position and layer: upper outer, upper inner, " +
                   "lower, footwear, bag, and all worn accessories including headwear, eyewear, jewelry, belts, " +
                   "scarves and hair accessories. Scan the whole person from head to feet, not only the " +
                   "garments: a hat, glasses, earrings, necklace, belt, bag or pair of shoes visible in the " +
                   "supplied look is a supplied item with its own replacement target. Replace the reference item " +
                   "at each matching position one-to-one; do not preserve a reference item at a position the " +
                   "supplied look replaces. Never collapse the complete look into one garment or omit the lower " +
                   "body, footwear, bag or accessories; every visible supplied item is part of the look." + otherClause;
        }
        // Roles are listed in this fixed order whatever order the flags were combined in:
        // Bag|Upper gives "upper, bag".
        var roles = new List<string>();
        if (scope.HasFlag(VideoReplacementScope.Upper)) roles.Add("upper");
        if (scope.HasFlag(VideoReplacementScope.Lower)) roles.Add("lower");
        if (scope.HasFlag(VideoReplacementScope.Inner)) roles.Add("inner layer");
        if (scope.HasFlag(VideoReplacementScope.Footwear)) roles.Add("footwear");
        if (scope.HasFlag(VideoReplacementScope.Bag)) roles.Add("bag");
        if (scope.HasFlag(VideoReplacementScope.Accessories)) roles.Add("accessories (headwear, eyewear, jewelry, belts, scarves)");
        // This clause embeds the user text directly and does not append otherClause, so the extra
        // content is not stated twice.
        if (roles.Count == 0 && withOther)
        {
            return "REPLACEMENT_SCOPE=SELECTED (the user asked only for this extra content: " +
                   $"{other}). If an equivalent item is visible in the supplied look or the original frame, " +
                   "replace it one-to-one; otherwise add exactly one in the natural wearing position described. " +
                   "Every other supplied item and every other original item is evidence only and MUST be " +
                   "preserved from @Video1 exactly as shown: do not replace, recolor, restyle or remove it.";
        }
        // An empty scope, or Other with blank text, yields an empty instruction rather than a
        // scope clause.
        if (roles.Count == 0) return "";
        return "REPLACEMENT_SCOPE=SELECTED (the user selected: " + string.Join(", ", roles) + "). " +
               "Role meanings: upper = upper-body outerwear (jacket, coat, shirt, outer top); " +
               "inner layer = the top worn beneath the outer layer; lower = lower-body clothing only " +
               "(trousers, jeans, skirts, shorts, leggings, bottoms) and never bags, belts or accessories; " +
               "footwear = shoes, sneakers, boots, sandals; bag = handbag, shoulder bag, backpack, tote; " +
               "accessories = headwear, eyewear, jewelry, belts, scarves, hair accessories. This is an " +
               "explicit user constraint and it OVERRIDES the default complete-look rule for this request: " +
               "only supplied items whose actual body position/layer is in the selected roles are " +
               "replacement targets. Every supplied item outside the selected roles is evidence only and " +
               "MUST be preserved from @Video1 exactly as shown: do not replace, recolor, restyle or " +
               "remove it. The actual body position and layer of each supplied item, recognized from its " +
               "own source pixels, are still authoritative for WHERE an item sits: never move an item to " +
               "another body position to satisfy the selection. Write the generation prompt accordingly: " +
               "explicitly replace only the selected roles and explicitly keep every other original item unchanged." + otherClause;
    }
}
