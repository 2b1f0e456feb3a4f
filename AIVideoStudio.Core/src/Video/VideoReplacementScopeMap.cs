using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Maps a wardrobe item's where-worn string to a video-edit region.
///
/// The recognised vocabulary is deliberately general: it matches words that say what
/// clothing is, so an item resolves by what it is rather than by an enumerated list of
/// exact tags.
///
/// A string that names no garment role resolves to <see cref="VideoReplacementScope.Auto"/>.
/// </summary>
public static class VideoReplacementScopeMap
{
    private static readonly Regex Upper = Alt("upper|outer|torso|top|jacket|shirt|coat|cardigan|hoodie|sweater|blouse");
    private static readonly Regex Lower = Alt("lower|bottom|pants?|trousers?|skirt|shorts?|jeans?");
    private static readonly Regex Inner = Alt("inner|underlayer|base layer|tank|undershirt");
    private static readonly Regex Footwear = Alt("feet|foot|shoes?|boots?|sneakers?|sandals?");
    private static readonly Regex Bag = Alt("carried|shoulder bag|crossbody|bag|handbag|backpack|purse|tote|clutch|sling");
    /// <summary>
    /// Short words like "ring", "ear" and "cap" match only as whole words, so "earring" or "caps"
    /// do not match them here.
    /// </summary>
    private static readonly Regex Accessories = Alt("head|hat|cap|beanie|glasses|eyewear|sunglasses|jewel(?:le)?ry|neck|ear|wrist|bracelet|ring|watch|belt|scarf|waist|accessor(?:y|ies)");

    public static VideoReplacementScope RoleOfPosition(string? position)
    {
        // Underscores and slashes become spaces so "upper_body" or "top/jacket" split into
        // separate words that the word-boundary patterns can match.
        var normalized = Normalize(position);
        if (normalized.Length == 0) return VideoReplacementScope.Auto;

        var upper = Upper.IsMatch(normalized);
        var lower = Lower.IsMatch(normalized);
        // A string naming both halves, such as "top and pants", yields the combined flag rather
        // than either half alone.
        if (upper && lower) return VideoReplacementScope.Upper | VideoReplacementScope.Lower;
        // Lower is checked before Inner, so "base layer pants" resolves to Lower, not Inner.
        if (lower) return VideoReplacementScope.Lower;
        // An under-layer must precede Upper, since it can share a string with an upper position.
        if (Inner.IsMatch(normalized)) return VideoReplacementScope.Inner;
        if (upper) return VideoReplacementScope.Upper;
        // Footwear, bag and accessory checks run only after every garment role has failed, so
        // "shoe bag" resolves to Footwear.
        if (Footwear.IsMatch(normalized)) return VideoReplacementScope.Footwear;
        if (Bag.IsMatch(normalized)) return VideoReplacementScope.Bag;
        if (Accessories.IsMatch(normalized)) return VideoReplacementScope.Accessories;

        // No garment role detected.
        return VideoReplacementScope.Auto;
    }

    /// <summary>True when the string names an inner layer.</summary>
    public static bool MentionsInner(string? position) => Inner.IsMatch(Normalize(position));

    private static string Normalize(string? position)
    {
        return (position ?? "").Trim().ToLowerInvariant().Replace('_', ' ').Replace('/', ' ');
    }

    /// <summary>
    /// Each alternative must sit between word boundaries, which is why plural forms are spelled out
    /// with "s?" in the lists.
    /// </summary>
    private static Regex Alt(string alternatives)
        => new Regex("\\b(" + alternatives + ")\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
