/*
 * Scores outfit pieces by how well their names echo a style brief, and how well a candidate fits
 * pieces already chosen. Match and Rank turn the brief and target facts into a MatchContext of
 * lower-cased style text and keywords, then test each table entry against both that text and the
 * piece name; Rank builds the context once for the whole list. PairwiseScore ignores the brief and
 * compares names alone through the colour and style tables. All tables are static and read-only.
 */
using System.Linq;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2CompanionMatcher
{
    /// <summary>
    /// Each key groups English and Chinese words; any word matches as an ordinal substring of
    /// lower-cased text, so a single character such as 黑 also covers 黑色.
    /// </summary>
    private static readonly (string Key, string[] Words)[] Colours =
    {
        ("black", new[] { "black", "黑色", "黑" }),
        ("white", new[] { "white", "白色", "白" }),
        ("grey", new[] { "grey", "gray", "灰色", "灰" }),
        ("beige", new[] { "beige", "米色", "米白" }),
        ("cream", new[] { "cream", "ivory", "奶油", "奶白" }),
        ("brown", new[] { "brown", "棕色", "咖色", "咖啡色" }),
        ("tan", new[] { "tan", "驼色", "驼" }),
        ("camel", new[] { "camel", "焦糖" }),
        ("khaki", new[] { "khaki", "卡其" }),
        ("navy", new[] { "navy", "藏青", "海军蓝" }),
        ("blue", new[] { "blue", "蓝色", "蓝" }),
        ("denim", new[] { "denim", "牛仔" }),
        ("green", new[] { "green", "绿色", "绿" }),
        ("olive", new[] { "olive", "army green", "军绿", "橄榄绿" }),
        ("sage", new[] { "sage", "灰绿" }),
        ("red", new[] { "red", "红色", "红" }),
        ("burgundy", new[] { "burgundy", "maroon", "酒红", "勃艮第" }),
        ("pink", new[] { "pink", "rose", "粉色", "粉" }),
        ("purple", new[] { "purple", "lilac", "紫色", "紫" }),
        ("yellow", new[] { "yellow", "butter", "黄色", "黄" }),
        ("orange", new[] { "orange", "橙色", "橙" }),
        ("silver", new[] { "silver", "银色", "银" }),
        ("gold", new[] { "gold", "金色", "金" }),
        ("charcoal", new[] { "charcoal", "炭灰" })
    };
    private static readonly (string Key, string[] Words)[] Silhouettes =
    {
        ("wide-leg", new[] { "wide-leg", "wide leg", "阔腿" }),
        ("straight-leg", new[] { "straight-leg", "straight leg", "直筒" }),
        ("relaxed", new[] { "relaxed", "宽松" }),
        ("oversized", new[] { "oversized", "oversize", "大廓形", "廓形" }),
        ("cropped", new[] { "cropped", "短款", "短版" }),
        ("slim", new[] { "slim", "修身" }),
        ("tailored", new[] { "tailored", "收腰", "合身" }),
        ("baggy", new[] { "baggy", "loose", "松垮" }),
        ("longline", new[] { "longline", "长款" }),
        ("chunky", new[] { "chunky", "厚底", "老爹" }),
        ("platform", new[] { "platform", "松糕" }),
        ("pointed", new[] { "pointed", "尖头" }),
        ("round-toe", new[] { "round-toe", "round toe", "圆头" }),
        ("boxy", new[] { "boxy", "方正" }),
        ("a-line", new[] { "a-line", "a line", "A字", "伞裙" })
    };
    private static readonly (string Key, string[] Words)[] StyleWords =
    {
        ("utility", new[] { "utility", "functional", "机能", "功能" }),
        ("gorpcore", new[] { "gorpcore", "outdoor", "mountain", "户外", "山系" }),
        ("vintage", new[] { "vintage", "retro", "复古" }),
        ("sporty", new[] { "sporty", "athletic", "运动" }),
        ("minimal", new[] { "minimal", "极简" }),
        ("relaxed", new[] { "relaxed", "lazy", "慵懒", "松弛" }),
        ("workwear", new[] { "workwear", "工装" }),
        ("street", new[] { "street", "街头" }),
        ("preppy", new[] { "preppy", "学院" }),
        ("sweet-cool", new[] { "sweet cool", "甜酷" }),
        ("y2k", new[] { "y2k" }),
        ("layering", new[] { "layering", "叠穿" }),
        ("unisex", new[] { "unisex", "中性" })
    };
    /// <summary>
    /// PairwiseScore gives two pieces whose colours are all from this set a small bonus even when
    /// they share no key.
    /// </summary>
    private static readonly HashSet<string> NeutralColours = new(StringComparer.Ordinal)
    {
        "black", "white", "grey", "beige", "cream", "tan", "khaki", "charcoal", "silver"
    };

    public static StyleShootV2CompanionMatch Match(
        StyleShootV2Companion piece,
        StylePhotoBrief? brief,
        string? targetFacts) => Match(piece, BuildContext(brief, targetFacts));

    /// <summary>
    /// Scores one piece against style facts normalised once, so ranking a large
    /// library scans each piece's name rather than rebuilding the same brief.
    /// </summary>
    private static StyleShootV2CompanionMatch Match(StyleShootV2Companion piece, MatchContext context)
    {
        // NameEnglish wins over Name; when both are null the name is empty, no table word or
        // keyword can match, and only the source points remain.
        var name = (piece.NameEnglish ?? piece.Name ?? "").ToLowerInvariant();
        var style = context.StyleText;
        var reasons = new List<string>();
        // The base is 2 for user pieces, 1 for style pieces and 0 otherwise, and a "source:"
        // reason is always recorded.
        var score = piece.Source switch
        {
            StyleShootV2CompanionSource.User => 2,
            StyleShootV2CompanionSource.Style => 1,
            _ => 0
        };
        reasons.Add("source:" + piece.Source.ToString().ToLowerInvariant());

        // An entry scores when the style text and the name each contain any of its words, not
        // necessarily the same one, so a brief saying 黑色 rewards a piece named "black coat".
        // Colour weighs 4, silhouette 3, style vocabulary 2.
        foreach (var entry in Colours)
            if (ContainsAny(style, entry.Words) && ContainsAny(name, entry.Words))
            {
                score += 4;
                reasons.Add("colour:" + entry.Key);
            }
        foreach (var entry in Silhouettes)
            if (ContainsAny(style, entry.Words) && ContainsAny(name, entry.Words))
            {
                score += 3;
                reasons.Add("silhouette:" + entry.Key);
            }
        foreach (var entry in StyleWords)
            if (ContainsAny(style, entry.Words) && ContainsAny(name, entry.Words))
            {
                score += 2;
                reasons.Add("style:" + entry.Key);
            }
        // Each brief keyword found in the name adds 2 on top of the tables; "street" also hits the
        // StyleWords entry, so it scores 4 in total but leaves one "style:street" reason after
        // Distinct.
        foreach (var keyword in context.StyleKeywords)
            if (name.Contains(keyword, StringComparison.Ordinal))
            {
                score += 2;
                reasons.Add("style:" + keyword);
            }

        // The flag is true only when some colour, silhouette, style or keyword reason exists,
        // meaning the piece matched more than its source.
        return new StyleShootV2CompanionMatch(piece, score, reasons.Distinct(StringComparer.Ordinal).ToArray(),
            reasons.Any(reason => !reason.StartsWith("source:", StringComparison.Ordinal)));
    }

    public static IReadOnlyList<StyleShootV2CompanionMatch> Rank(
        IEnumerable<StyleShootV2Companion> pieces,
        StylePhotoBrief? brief,
        string? targetFacts)
    {
        var context = BuildContext(brief, targetFacts);
        // Highest score first; equal scores are ordered by Name, ignoring case.
        return pieces.Select(piece => Match(piece, context))
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Companion.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Small, clamped coherence modifier for two selected outfit pieces. Shared
    /// colour families and style vocabulary raise the score; clashing
    /// non-neutral colours are discouraged but never forbidden. Deterministic.
    /// </summary>
    public static int PairwiseScore(StyleShootV2Companion candidate, IReadOnlyList<StyleShootV2Companion> selected)
    {
        // With nothing selected there is nothing to compare against, so the modifier is 0.
        if (selected.Count == 0) return 0;
        var name = (candidate.NameEnglish ?? candidate.Name ?? "").ToLowerInvariant();
        var colours = ColourKeys(name);
        var style = StyleKeys(name);
        var score = 0;
        foreach (var other in selected)
        {
            var otherName = (other.NameEnglish ?? other.Name ?? "").ToLowerInvariant();
            var otherColours = ColourKeys(otherName);
            var otherStyle = StyleKeys(otherName);
            // Colour counts only when both names carry one: a shared key adds 3, all-neutral on
            // both sides adds 1, anything else costs 2; a shared style key adds 1 on its own.
            // Example: "black wide-leg trousers" against "white tee" (+1) and "black utility vest"
            // (+3) scores 4.
            if (colours.Count > 0 && otherColours.Count > 0)
            {
                if (colours.Overlaps(otherColours)) score += 3;
                else if (colours.All(NeutralColours.Contains) && otherColours.All(NeutralColours.Contains)) score += 1;
                else score -= 2;
            }
            if (style.Overlaps(otherStyle)) score += 1;
        }
        // The sum is clamped to -4..6 however many pieces are selected.
        return Math.Clamp(score, -4, 6);
    }

    private static HashSet<string> ColourKeys(string name) =>
        Colours.Where(entry => ContainsAny(name, entry.Words)).Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);

    private static HashSet<string> StyleKeys(string name) =>
        StyleWords.Where(entry => ContainsAny(name, entry.Words)).Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);

    private static bool ContainsAny(string text, string[] words) => words.Any(word => text.Contains(word, StringComparison.Ordinal));

    private static MatchContext BuildContext(StylePhotoBrief? brief, string? targetFacts)
    {
        // Keywords are trimmed, lower-cased and deduplicated, and any shorter than two characters
        // is dropped.
        var keywords = (brief?.StyleKeywords ?? Array.Empty<string>())
            .Select(keyword => keyword.Trim().ToLowerInvariant())
            .Where(keyword => keyword.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new MatchContext(BuildStyleText(brief, targetFacts), keywords);
    }

    private static string BuildStyleText(StylePhotoBrief? brief, string? targetFacts)
    {
        // Without a brief only the target facts are searched, and the keyword list built alongside
        // is empty.
        if (brief is null) return (targetFacts ?? "").ToLowerInvariant();
        var parts = new List<string?>
        {
            brief.Summary,
            targetFacts,
            string.Join(" ", brief.StyleKeywords ?? Array.Empty<string>()),
            string.Join(" ", brief.ColorRelationships ?? Array.Empty<string>()),
            string.Join(" ", brief.SilhouetteAndWearing ?? Array.Empty<string>()),
            string.Join(" ", brief.KeyElements ?? Array.Empty<string>())
        };
        // Null and blank parts are skipped, and the joined text is lower-cased once so every
        // ordinal ContainsAny test against it sees lower case.
        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part))).ToLowerInvariant();
    }

    private sealed record MatchContext(string StyleText, string[] StyleKeywords);
}
