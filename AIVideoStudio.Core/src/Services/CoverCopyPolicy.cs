/*
 * Builds the three lines of text for a magazine cover (title, subtitle and caption) plus two
 * typeface descriptions. FromAuthor fills each slot in turn from a cascade of sources: the
 * authored line, then the cleaned style keywords, then the color relationships, then a fixed
 * default. Each later slot avoids repeating the earlier ones, and the title and caption are
 * upper-cased. The Regex fields and the private helpers are stateless, so the class can be called
 * concurrently.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>Creative headline for one cover. Author-provided line systems win; deterministic style keyword cascades are fallbacks.</summary>
public static class CoverCopyPolicy
{
    /// <summary>
    /// Matches CJK ideographs (including Extension A), Japanese kana and Hangul syllables. Every
    /// helper drops an input outright if any such character appears anywhere in it, so a
    /// mixed-language line is discarded whole rather than filtered.
    /// </summary>
    private static readonly Regex Cjk = new(@"[\u3400-\u9FFF\u3040-\u30FF\uAC00-\uD7AF]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex WordSeparators = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-word and case-insensitive, so "Fit" matches but "fitted" does not. It is used only to
    /// keep construction terms out of the title slot when another keyword is available.
    /// </summary>
    private static readonly Regex Technical = new(@"\b(silhouette|proportion|proportions|layering|construction|drape|volume|hem|waist|shoulder|fit|length)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// With no authored lines, every slot comes from the keywords, the fallback title, the colors
    /// or a fixed default.
    /// </summary>
    public static CoverCopy FromStyle(IEnumerable<string> styleKeywords, IReadOnlyList<string> colorRelationships, string? fallbackTitle = null)
        => FromAuthor(styleKeywords, null, null, null, fallbackTitle, colorRelationships);

    public static CoverCopy FromAuthor(
        IEnumerable<string> styleKeywords,
        string? authoredTitle,
        string? authoredSubtitle,
        string? authoredCaption,
        string? fallbackTitle = null,
        IReadOnlyList<string>? colorRelationships = null)
    {
        var keywords = Clean(styleKeywords);
        // Counts raw keywords even when Clean rejects them, and counts any non-blank fallbackTitle
        // even if FallbackTitle later refuses it. Authored lines that are merely generic are
        // discarded only when one of these sources exists. With none, a line such as "Fashion" is
        // kept.
        bool authored = keywords.Count > 0
            || (styleKeywords?.Any(v => !string.IsNullOrWhiteSpace(v)) ?? false)
            || !string.IsNullOrWhiteSpace(fallbackTitle);
        var title = CopyLine(authoredTitle);
        if (title is not null && IsGeneric(title) && authored) title = null;
        // Example: cleaned keywords ["fit", "street"] skip the technical "fit" and give "street".
        // A list of only technical keywords falls to its first entry. With no keywords the cascade
        // moves to the fallback title and then to "Style Edit".
        title ??= keywords.FirstOrDefault(value => !IsTechnical(value)) ?? keywords.FirstOrDefault() ?? FallbackTitle(fallbackTitle) ?? "Style Edit";
        var subtitle = CopyLine(authoredSubtitle);
        if (subtitle is not null && IsGeneric(subtitle) && authored) subtitle = null;
        // Takes the last keyword that differs from the title, so with ["fit", "street"] and title
        // "street" the subtitle is "fit".
        if (subtitle is null || Same(subtitle, title)) subtitle = keywords.LastOrDefault(value => !Same(value, title)) ?? ColorCaption(colorRelationships, title) ?? "Cover Story";
        var caption = CopyLine(authoredCaption);
        if (caption is not null && IsGeneric(caption) && authored) caption = null;
        // Takes the first keyword that differs from both earlier lines. In the two-keyword example
        // none is left, so the caption comes from the first color name that matches neither line.
        if (caption is null || Same(caption, title) || Same(caption, subtitle)) caption = keywords.FirstOrDefault(value => !Same(value, title) && !Same(value, subtitle)) ?? ColorCaption(colorRelationships, title, subtitle) ?? "The Edit";
        // The face choice reads the keywords and the final lines together, so an authored title
        // such as "Street Muse" can select the street faces.
        var faces = FacesFor(string.Join(' ', keywords.Concat([title, subtitle, caption])));
        // Only the title and caption are upper-cased; the subtitle keeps its case.
        return new CoverCopy(title.ToUpperInvariant(), subtitle, caption.ToUpperInvariant(), faces.Headline, faces.Secondary);
    }

    /// <summary>
    /// Trims each keyword, collapses its inner whitespace and drops any keyword that is blank,
    /// contains CJK, or has more than three words. Duplicates are removed case-insensitively,
    /// keeping the first spelling, so "Street" after "street" is dropped.
    /// </summary>
    private static IReadOnlyList<string> Clean(IEnumerable<string>? values)
    {
        if (values is null) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value) || Cjk.IsMatch(value)) continue;
            var words = WordSeparators.Split(value.Trim()).Where(word => word.Length > 0).ToArray();
            if (words.Length is 0 or > 3) continue;
            var joined = string.Join(' ', words);
            if (seen.Add(joined)) result.Add(joined);
        }
        return result;
    }

    /// <summary>
    /// Accepts the trimmed text only if it has at least 4 characters, no digits and at most five
    /// words. Its inner spacing is returned unchanged.
    /// </summary>
    private static string? FallbackTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || Cjk.IsMatch(value)) return null;
        var text = value.Trim();
        if (text.Length < 4 || text.Any(char.IsDigit)) return null;
        var words = WordSeparators.Split(text).Where(word => word.Length > 0).ToArray();
        return words.Length <= 5 ? text : null;
    }

    /// <summary>
    /// Example: "  “Quiet Power.”  " is trimmed, loses its outer quotes and then its trailing
    /// period, giving "Quiet Power". Lines of more than five words, or shorter than 2 characters
    /// after cleaning, return null.
    /// </summary>
    private static string? CopyLine(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || Cjk.IsMatch(value)) return null;
        var cleaned = WordSeparators.Replace(value.Trim().Trim('"', '\'', '“', '”'), " ").TrimEnd('.', ',', ';', ':', '!', '?', '-', '—');
        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is 0 or > 5) return null;
        cleaned = string.Join(' ', words);
        return cleaned.Length >= 2 ? cleaned : null;
    }

    /// <summary>
    /// Only these five whole phrases count as generic; "Fashion Week" does not match.
    /// </summary>
    private static bool IsGeneric(string value) => value.Trim().ToLowerInvariant() is "new season" or "style edit" or "the edit" or "cover story" or "fashion";

    /// <summary>
    /// Returns the first usable color name, upper-cased. Example: "Dusty Rose: base, cream accent"
    /// is cut at the comma, then at the colon, giving "DUSTY ROSE". A name that equals any avoided
    /// line, ignoring case, is skipped and the next entry is tried.
    /// </summary>
    private static string? ColorCaption(IReadOnlyList<string>? colors, params string[] avoid)
    {
        if (colors is null) return null;
        foreach (var value in colors)
        {
            if (string.IsNullOrWhiteSpace(value) || Cjk.IsMatch(value)) continue;
            var name = value.Split(',')[0].Split(':', '—')[0].Trim();
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 5) name = string.Join(' ', words.Take(5));
            if (name.Length >= 2 && !avoid.Any(value => Same(name, value ?? ""))) return name.ToUpperInvariant();
        }
        return null;
    }

    private static bool IsTechnical(string value) => Technical.IsMatch(value);
    private static bool Same(string left, string right) => string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Groups are tested in order and the first hit wins, so text containing both "street" and
    /// "lace" gets the street faces. The text falls to the editorial default only when no group
    /// matches.
    /// </summary>
    private static (string Headline, string Secondary) FacesFor(string keywordText)
    {
        var text = keywordText.ToLowerInvariant();
        if (Contains(text, "street", "sport", "athleisure", "utility", "workwear", "outdoor", "gorpcore", "skate", "y2k", "techwear"))
            return ("a heavy condensed grotesque, uppercase, tight tracking", "an italic high-contrast serif, title case, generous leading");
        if (Contains(text, "romantic", "elegant", "feminine", "soft", "luxury", "couture", "bridal", "lace", "floral"))
            return ("a high-contrast fashion serif, uppercase, fine hairlines", "an italic calligraphic serif, title case");
        if (Contains(text, "retro", "vintage", "nostalgic", "70s", "80s", "90s"))
            return ("a chunky retro display grotesque, uppercase", "an italic rounded serif, title case");
        if (Contains(text, "minimal", "clean", "quiet", "scandinavian", "normcore"))
            return ("a light neo-grotesque, uppercase, wide tracking", "an italic light serif, title case");
        return ("a modern editorial grotesque, uppercase, tight tracking", "an italic modern serif, title case");
    }

    /// <summary>
    /// Plain substring test, so a term also matches inside longer words such as "softshell".
    /// </summary>
    private static bool Contains(string text, params string[] values) => values.Any(value => text.Contains(value, StringComparison.Ordinal));
}
