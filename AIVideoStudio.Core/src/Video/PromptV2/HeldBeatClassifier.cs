/*
 * Decides, for each held window of an Add or Replace item, whether the thing held in that window
 * is the supplied item or a garment that belongs to the reference's own look. Classify walks the
 * items and their Held windows. Main-slot items are always classed as the reference's own held
 * garment. Other items are checked against held mentions taken from look segments that overlap the
 * window. Text is split into lowercase, crudely singularised words with stop words removed, and a
 * match needs a shared head noun or two shared tokens, with no colour conflict. Beats classed as
 * the reference's held item are also written to the caller's diagnostics list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AIVideoStudio.Core.Video.PromptV2;

/// <summary>
/// One classified held window. Evidence holds the matching mention, the joined held mentions, or a
/// fixed explanation.
/// </summary>
public sealed record HeldBeat(string ItemId, ItemStateWindow Window, HeldItemKind Kind, string Evidence);

public static class HeldBeatClassifier
{
    /// <summary>
    /// A visible-item string that contains any of these words counts as a held mention. They are
    /// also stop words, so they never count as design tokens.
    /// </summary>
    private static readonly HashSet<string> HeldWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "held", "holding", "hold", "carried", "carrying", "carry", "displayed", "display",
        "presented", "presenting", "showing", "shown",
    };

    /// <summary>
    /// Lookups happen after Normalize, so a plural entry such as "views" is matched through its
    /// singular "view", which is also listed. Short words such as "his" are never trimmed.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "with", "and", "or", "of", "at", "in", "on", "for", "to", "from",
        "by", "worn", "wearing", "wear", "held", "holding", "hold", "carried", "carrying",
        "carry", "displayed", "display", "presented", "presenting", "showing", "shown", "front",
        "back", "rear", "side", "view", "views", "complete", "flat", "lay", "flatlay", "supplied",
        "reference", "item", "items", "garment", "garments", "piece", "pieces", "color", "colour",
        "colored", "coloured", "pair", "new", "same", "other", "style", "styled", "look", "looks",
        "visible", "only", "partly", "partially", "his", "her", "their",
    };

    /// <summary>
    /// Includes tone modifiers such as "dark" as well as hues. Any overlap of these words between
    /// item and mention counts as agreement.
    /// </summary>
    private static readonly HashSet<string> ColorWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "black", "white", "grey", "gray", "silver", "charcoal", "ivory", "cream", "beige", "tan",
        "camel", "khaki", "brown", "chocolate", "red", "burgundy", "maroon", "wine", "pink",
        "rose", "purple", "violet", "lavender", "blue", "navy", "indigo", "teal", "turquoise",
        "green", "olive", "yellow", "gold", "golden", "orange", "coral", "light", "dark", "pale",
        "deep", "bright",
    };

    /// <summary>
    /// These are skipped when choosing a head noun. A label ending in "dark" therefore falls back
    /// to the word before it, while a hue such as "navy" can still become the head.
    /// </summary>
    private static readonly HashSet<string> NeutralColours = new(StringComparer.OrdinalIgnoreCase)
    {
        "light", "dark", "pale", "deep", "bright",
    };

    public static IReadOnlyList<HeldBeat> Classify(
        VideoContract contract,
        IReadOnlyList<ItemPlan> items,
        List<string> diagnostics)
    {
        // A missing segment list leaves every non-main-slot held window without mentions, so each
        // one becomes SuppliedItem.
        var segments = contract.LookSegments ?? Array.Empty<VideoLookSegment>();
        var beats = new List<HeldBeat>();
        foreach (var item in items)
        {
            if (item.Mode is not (EditMode.Add or EditMode.Replace)) continue;
            foreach (var heldWindow in item.States.Where(state => state.Kind == ItemStateKind.Held))
            {
                // Main-slot items skip the mention comparison entirely, whatever the look segments
                // say.
                if (item.IsMainSlot)
                {
                    beats.Add(new HeldBeat(
                        item.Id,
                        heldWindow,
                        HeldItemKind.HeldReferenceItem,
                        // The held garment is the reference's own styling, not
                        // a supplied piece: the supplied garment must keep
                        // replacing whatever the character wears at the first
                        // frame and stay off that held item.
                        "main-slot item: only the position worn at the first frame is replaced; the held garment stays the reference's own"));
                    diagnostics.Add($"held beat {Format(heldWindow.StartSeconds)}-{Format(heldWindow.EndSeconds)}s at {item.RawPosition}: main-slot item: only the position worn at the first frame is replaced; the held garment stays the reference's own");
                    continue;
                }

                var mentions = HeldMentions(segments, heldWindow);
                var matchingMention = mentions.FirstOrDefault(mention => MatchesSuppliedDesign(item, mention));
                // A matching mention gives SuppliedItem, and no mentions at all also gives
                // SuppliedItem because the item state is taken at its word. Mentions that exist
                // but do not match give HeldReferenceItem; for example, mentions "tote held"
                // against a coat item give HeldReferenceItem.
                var kind = matchingMention is not null
                    ? HeldItemKind.SuppliedItem
                    : mentions.Count == 0
                        ? HeldItemKind.SuppliedItem
                        : HeldItemKind.HeldReferenceItem;
                var evidence = matchingMention
                    ?? (mentions.Count > 0
                        ? "the reference holds another garment: " + string.Join("; ", mentions)
                        : "the item state says the supplied item is held");
                beats.Add(new HeldBeat(item.Id, heldWindow, kind, evidence));
                // Only beats classed as the reference's held item are logged, since supplied-item
                // beats need no explanation.
                if (kind == HeldItemKind.HeldReferenceItem)
                {
                    diagnostics.Add($"held beat {Format(heldWindow.StartSeconds)}-{Format(heldWindow.EndSeconds)}s at {item.RawPosition}: {evidence}; the supplied design stays off that held item");
                }
            }
        }

        return beats;
    }

    /// <summary>
    /// A segment counts if it overlaps the window within 0.05s. For a 3–5s window, a segment
    /// starting at 5.04 is included and one starting at 5.06 is not. Distinct keeps the first
    /// spelling of case-insensitive duplicates.
    /// </summary>
    private static IReadOnlyList<string> HeldMentions(
        IReadOnlyList<VideoLookSegment> segments,
        ItemStateWindow window)
        => segments
            .Where(segment => segment.StartSeconds <= window.EndSeconds + 0.05
                && segment.EndSeconds >= window.StartSeconds - 0.05)
            .SelectMany(segment => segment.VisibleItems ?? Array.Empty<string>())
            .Where(IsHeldMention)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static bool IsHeldMention(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var words = Words(text);
        if (words.Any(word => HeldWords.Contains(word))) return true;

        // "tea in his hands" and "wine in her hand" are hand-and-location
        // statements, not garments worn on a body; the same word lives on in
        // "cardigan in grey" and must stay a styling description.
        if (!words.Contains("hand") && !words.Contains("hands") && !words.Contains("arm") && !words.Contains("arms"))
        {
            return false;
        }

        // These are plain substrings with surrounding spaces, so "in" at the very start or end of
        // the text does not count. "tea in his hands" passes; "hands free" does not.
        return text.Contains(" in ", StringComparison.OrdinalIgnoreCase)
            || text.Contains(" on ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: label "Navy Wool Coat" and mention "navy coat held" give mention tokens {navy,
    /// coat}. The head "coat" matches, the colours agree, so the result is true. The mention "black
    /// coat held" fails on colour.
    /// </summary>
    private static bool MatchesSuppliedDesign(ItemPlan item, string mention)
    {
        var mentionTokens = Words(mention)
            .Where(word => !StopWords.Contains(word))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A mention made only of stop words can never match, so it pushes the window toward
        // HeldReferenceItem.
        if (mentionTokens.Count == 0) return false;

        var itemTokens = ItemTokens(item);
        var itemHead = HeadNoun(item.Label);
        var headMatches = itemHead.Length > 0 && mentionTokens.Contains(itemHead);
        var overlap = mentionTokens.Count(itemTokens.Contains);
        // Overlap counts distinct mention tokens that also appear in the label or item type.
        if (!headMatches && overlap < 2) return false;

        var itemColours = ItemColours(item);
        var mentionColours = mentionTokens.Where(ColorWords.Contains).ToArray();
        // Colours are compared only when both sides name at least one. A colourless mention such
        // as "coat held" still matches a navy coat.
        if (itemColours.Count > 0 && mentionColours.Length > 0
            && !mentionColours.Any(colour => itemColours.Contains(colour, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }

    private static HashSet<string> ItemTokens(ItemPlan item)
    {
        // A null Design leaves only a trailing space, which Words ignores.
        var text = item.Label + " " + item.Design?.ItemType;
        return Words(text)
            .Where(word => !StopWords.Contains(word))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> ItemColours(ItemPlan item)
    {
        // Colours in the label take precedence. The design surface is consulted only when the
        // label names no colour.
        var colours = Words(item.Label).Where(ColorWords.Contains).ToArray();
        if (colours.Length > 0) return colours;
        return Words(item.Design?.Surface ?? "").Where(ColorWords.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string HeadNoun(string label)
    {
        var words = Words(label).Where(word => !StopWords.Contains(word) && !NeutralColours.Contains(word)).ToArray();
        // The last remaining word is taken as the head: "Light Blue Denim Jacket" gives "jacket".
        // The result is empty when nothing survives the filters.
        return words.Length == 0 ? "" : words[^1];
    }

    /// <summary>
    /// Any character that is not a letter or digit splits words, so "T-Shirt" becomes "t" and
    /// "shirt". Letters are lowercased with the invariant culture.
    /// </summary>
    private static IReadOnlyList<string> Words(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var character in text ?? "")
        {
            if (char.IsLetterOrDigit(character))
            {
                current.Append(char.ToLowerInvariant(character));
            }
            else if (current.Length > 0)
            {
                words.Add(Normalize(current.ToString()));
                current.Clear();
            }
        }
        if (current.Length > 0) words.Add(Normalize(current.ToString()));
        return words;
    }

    private static string Normalize(string word)
    {
        // Words longer than three letters ending in a single "s" lose it: "coats" becomes "coat".
        // "dress" and "bus" stay unchanged.
        if (word.Length <= 3 || !word.EndsWith('s') || word.EndsWith("ss", StringComparison.Ordinal))
        {
            return word;
        }
        return word[..^1];
    }

    /// <summary>
    /// Shows at most two decimals with a '.' separator: 2.5 gives "2.5", 3 gives "3", and 1.234
    /// gives "1.23".
    /// </summary>
    private static string Format(double seconds)
        => seconds.ToString("0.##", CultureInfo.InvariantCulture);
}
