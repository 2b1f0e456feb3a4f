/*
 * Checks and rewrites a free-text grooming description into a fixed "Hair: … Makeup: …" form.
 * Evaluate and Normalize both pass the text through Split, which separates a hair clause from a
 * makeup clause by a "makeup:"-style label or, failing that, by where the first hair and makeup
 * words appear. Evaluate reports which of hair, brows, eyes, blush and lips are mentioned and
 * whether the text only points back at a reference style. Normalize keeps the first hair option,
 * appends default wording for missing makeup parts, and falls back to the default sentences when a
 * clause is empty or has no hair word.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>Unified fallback policy for the user-visible grooming contract.</summary>
public static class GroomingPolicy
{
    private const string DefaultHair =
        "Hair: natural shoulder-length hair with a soft center part, smooth and unfussy.";

    private const string DefaultMakeup =
        "Makeup: naturally full, softly filled brows; eye makeup: soft neutral taupe eyeshadow with thin brown liner and natural lashes; soft neutral rose-beige blush on the cheekbones; muted rose satin lips; natural matte skin finish.";

    public sealed record GroomingReport(
        bool HasHair,
        bool HasBrows,
        bool HasEyes,
        bool HasBlush,
        bool HasLips,
        bool HasPlaceholder)
    {
        /// <summary>
        /// Any one missing part, or wording that only defers to a reference style, marks the text
        /// for repair.
        /// </summary>
        public bool NeedsRepair
            => !HasHair || !HasBrows || !HasEyes || !HasBlush || !HasLips
                || HasPlaceholder;
    }

    /// <summary>
    /// Each entry pairs an alternation of keyword prefixes with the default phrase appended when
    /// none of them appears; the skin entry is filled by Normalize but not checked by Evaluate.
    /// </summary>
    private static readonly (string Keywords, string Item)[] MakeupParts =
    [
        ("brow", "brows naturally full and softly filled"),
        (
            "eye|eyeliner|eyeshadow|lash|mascara|liner",
            "eye makeup: soft neutral taupe eyeshadow with thin brown liner and natural lashes"
        ),
        ("blush|cheek", "soft neutral rose-beige blush on the cheekbones"),
        ("lip", "muted rose satin lips"),
        ("skin|finish", "natural matte skin finish"),
    ];

    public static GroomingReport Evaluate(string? text)
    {
        var value = (text ?? "").Trim();
        var (hairPart, makeupPart) = Split(value);
        return new GroomingReport(
            Regex.IsMatch(
                hairPart,
                "\\b(hair|bob|ponytail|bun|braid|pixie|fringe|bangs|parted|part|curls?|waves?|straight|updo|shoulder|chin|waist)\\b",
                RegexOptions.IgnoreCase),
            Regex.IsMatch(makeupPart, "\\bbrow", RegexOptions.IgnoreCase),
            Regex.IsMatch(
                makeupPart,
                "\\b(eye|eyeliner|eyeshadow|lash|mascara|liner)",
                RegexOptions.IgnoreCase),
            Regex.IsMatch(makeupPart, "\\b(blush|cheek)", RegexOptions.IgnoreCase),
            Regex.IsMatch(makeupPart, "\\blip", RegexOptions.IgnoreCase),
            Regex.IsMatch(
                value,
                "\\b(defined|taken|drawn|chosen|selected|derived|inspired)\\s+(by|from)\\s+the\\s+(referenced|reference|style)\\b|referenced\\s+style",
                RegexOptions.IgnoreCase)
        );
    }

    public static bool NeedsRepair(string? text) => Evaluate(text).NeedsRepair;

    public static string Normalize(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            // Empty or whitespace-only input yields the full default pair.
            return $"{DefaultHair} {DefaultMakeup}";
        }
        // Strips a leading "hair:" or "hair and makeup:" label so it does not end up inside the
        // kept hair clause or get doubled by the "Hair: " prefix below.
        value = Regex.Replace(
            value,
            "^\\s*(hair\\s+and\\s+makeup|hair)\\s*:\\s*",
            "",
            RegexOptions.IgnoreCase);
        var (hairPart, makeupPart) = Split(value);
        // Keeps only the first offered alternative and drops trailing ASCII or full-width
        // punctuation so the separator added later is not doubled.
        var hair = PickFirstOption(hairPart).TrimEnd('.', ';', ',', '，', '；').Trim();
        if (!Regex.IsMatch(
                hair,
                "\\b(hair|bob|ponytail|bun|braid|pixie|fringe|bangs|parted|curls?|waves?|straight|updo|shoulder|chin|waist)\\b",
                RegexOptions.IgnoreCase))
        {
            hair = DefaultHair;
        }
        else if (!Regex.IsMatch(hair, "^\\s*hair\\b", RegexOptions.IgnoreCase))
        {
            hair = $"Hair: {hair}";
        }
        var makeup = NormalizeMakeup(makeupPart);
        // DefaultHair already ends in a period, so only a space is needed; a user clause was
        // stripped of its period and gets ". ".
        var separator = hair.EndsWith('.') ? " " : ". ";
        return $"{hair}{separator}{makeup}";
    }

    private static string NormalizeMakeup(string text)
    {
        var value = text.Trim().TrimEnd('.', ';', ',', '，', '；').Trim();
        if (value.Length == 0)
        {
            return DefaultMakeup;
        }
        // Keyword groups are matched at a word start, so "lip" also covers "lips"; e.g. "red lips"
        // gets brows, eye makeup, blush and skin finish appended, giving "Makeup: red lips; brows
        // naturally full… natural matte skin finish."
        var missing = MakeupParts
            .Where(part => !Regex.IsMatch(
                value,
                $"\\b(?:{part.Keywords})",
                RegexOptions.IgnoreCase))
            .Select(part => part.Item)
            .ToArray();
        if (missing.Length > 0)
        {
            value = $"{value}; {string.Join("; ", missing)}";
        }
        if (!Regex.IsMatch(value, "^\\s*makeup\\b", RegexOptions.IgnoreCase))
        {
            value = $"Makeup: {value}";
        }
        // Whatever the input ended with, the result ends in exactly one period.
        return $"{value.TrimEnd('.', ';', ',', '，', '；').Trim()}.";
    }

    private static (string Hair, string Makeup) Split(string value)
    {
        // A "makeup" word followed by a colon or a linking verb ("is", "features", "with", …) is
        // treated as a label: the hair part is everything before it and the makeup part everything
        // after, with the label itself dropped; e.g. "Long waves; makeup: soft brows" gives ("Long
        // waves; ", " soft brows").
        var formalMakeup = Regex.Match(
            value,
            "\\bmakeup\\s*(?::|\\b(?:is|are|features?|focus(?:es|ing)?(?:\\s+on)?|emphasi[sz](?:es|ing)(?:\\s+on)?|highlights?|highlighting|includes?|with|consists?(?:\\s+of)?|looks?)\\b)",
            RegexOptions.IgnoreCase);
        if (formalMakeup.Success)
        {
            return (
                value[..formalMakeup.Index],
                value[(formalMakeup.Index + formalMakeup.Length)..]
            );
        }

        var hasMakeup = Regex.IsMatch(
            value,
            "\\b(brow|eye|eyeliner|eyeshadow|lash|mascara|liner|blush|cheek|lip)",
            RegexOptions.IgnoreCase);
        var hairStart = Regex.Match(
            value,
            "\\b(hair|bob|ponytail|bun|braid|pixie|fringe|bangs|parted|curls?|waves?|updo)\\b",
            RegexOptions.IgnoreCase);
        var hasHair = hairStart.Success;
        if (hasMakeup && hasHair)
        {
            // Unlike hasMakeup, this needs whole words, so text whose only makeup term sits inside
            // a longer word such as "lipstick" skips both branches and falls through to the final
            // return as all hair.
            var makeupStart = Regex.Match(
                value,
                "\\b(?:brows?|eyes?|eyeliner|eyeshadow|lashes?|mascara|liner|blush|cheeks?|lips?)\\b",
                RegexOptions.IgnoreCase);
            if (makeupStart.Success && makeupStart.Index > hairStart.Index)
            {
                return (
                    value[..makeupStart.Index].TrimEnd(' ', ';', ',', '.', ':', '，', '；'),
                    value[makeupStart.Index..]
                );
            }
            // Makeup described first: the hair clause starts after the last separator before the
            // first hair word, or at that word when the makeup clause has none.
            if (makeupStart.Success)
            {
                // Worked case "soft brows, rose lips, long waves": the first makeup word is at 5
                // and "waves" at 28; the last comma before 28 is at 21, so hairClause is 22,
                // giving hair "long waves" and makeup "soft brows, rose lips".
                var hairClause = value.LastIndexOfAny([';', ',', '.', '，', '；'], hairStart.Index) + 1;
                hairClause = hairClause > makeupStart.Index ? hairClause : hairStart.Index;
                return (
                    value[hairClause..].Trim(),
                    value[..hairClause].TrimEnd(' ', ';', ',', '.', ':', '，', '；')
                );
            }
        }
        // Makeup words with no hair start send everything to makeup; every other case, including
        // empty text, puts the whole value in the hair slot.
        return hasMakeup && !hasHair ? ("", value) : (value, "");
    }

    /// <summary>
    /// Drops "either" and keeps the text before the first " or ", "/" or "或"; e.g. "either a bob or
    /// a ponytail" becomes "a bob".
    /// </summary>
    private static string PickFirstOption(string text)
    {
        var value = Regex.Replace(text, "\\beither\\s+", "", RegexOptions.IgnoreCase);
        var option = Regex.Split(value, "\\s+or\\s+", RegexOptions.IgnoreCase)[0];
        option = Regex.Split(option, "\\s*/\\s*")[0];
        return Regex.Split(option, "\\s*或\\s*")[0].Trim();
    }
}
