/*
 * Shrinks a composed video-model prompt to a character budget and provides the text tests that
 * choose which shorter wordings apply. CompactToBudget drives the work. While the prompt is over
 * budget, it swaps one marked clause at a time for a compact body through ReplaceClauseBody or
 * ReplaceClauseParagraph. It then clamps inventory evidence, and last it trims or drops the author
 * paragraphs of the zipper block through TrimAuthorToFit. Predicates such as ObjectOnly,
 * HasZipperEvidence and IsHeldOrPlaced read the VideoContract inventory to choose between object
 * and worn-garment wordings, and FirstFrameHands parses analysis JSON so
 * ObjectFirstFrameHeldClause can build held-in-hand sections. All splicing locates sections by
 * marker text and "\n=== " headers, so it relies on the prompt keeping that layout.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Composes the prompt sent to the video model and compacts it to a size budget.
/// </summary>
public static partial class VideoPromptComposer
{
    // Whether a position names an upper, lower, leg, foot or full-body slot.
    private static bool IsCorePosition(string position)
    {
        // A null position becomes empty and matches nothing, so it returns false. The tests are
        // plain substrings after lowercasing, so "Upper Body" matches through "upper body" and
        // "Lower body" through "lower".
        var key = (position ?? "").ToLowerInvariant();
        return key.Contains("upper") || key.Contains("lower") || key.Contains("legs") ||
               key.Contains("leg ") || key.Contains("footwear") || key.Contains("foot") ||
               key.Contains("shoe") || key.Contains("full body") || key.Contains("complete look");
    }

    // Removes "with/and ... accessory" phrases from an evidence text.
    private static string TrimAccessoryPhrases(string? evidence)
    {
        // Null or whitespace evidence is returned as it came in, without running the regex.
        if (string.IsNullOrWhiteSpace(evidence)) return evidence;
        // The pattern needs whitespace and a connective, then any run free of comma, semicolon and
        // period that holds a listed accessory as a whole word. It consumes up to the next such
        // punctuation, so "navy blazer with a leather belt, white shirt" becomes "navy blazer,
        // white shirt".
        const string tail = @"\s+(?:with|and|plus|worn with)\s+[^,;.]*\b(?:belt|tie|chain|scarf|necklace|bracelet|earring|watch|glasses|sunglasses|bag|purse|backpack|shoes|boots|sneakers|footwear|hat|cap)\b[^,;.]*";
        // Trim only removes whitespace left at the ends; the comma that ended the removed phrase
        // stays in place.
        return Regex.Replace(evidence, tail, "", RegexOptions.IgnoreCase).Trim();
    }

    // The evidence's clauses that actually describe a garment: accessory-only clauses are
    // dropped, and a trailing accessory phrase is cut off a mixed clause.
    private static IEnumerable<string> ClothingClauses(string text)
    {
        // Splits on commas or semicolons with any surrounding spaces, and on the whole word "and".
        // A null text yields no clauses.
        foreach (var raw in Regex.Split(text ?? "", @"\s*[,;]\s*|\band\b", RegexOptions.IgnoreCase))
        {
            var clause = raw.Trim();
            // Adjacent separators produce empty pieces, which are skipped.
            if (clause.Length == 0) continue;
            var lowered = clause.ToLowerInvariant();
            // A clause naming an accessory word is dropped only when it names no ClothingWords
            // word as well. A mixed clause is kept, and only its trailing accessory phrase is cut
            // by StripTrailingAccessory.
            var isAccessory = AccessoryWords.Any(word => Regex.IsMatch(lowered, $@"\b{word}\b"));
            if (isAccessory && !ClothingWords.Any(word => Regex.IsMatch(lowered, $@"\b{word}\b"))) continue;
            yield return StripTrailingAccessory(clause);
        }
    }

    // Cuts a trailing "with/and ... accessory" phrase off a clause.
    private static string StripTrailingAccessory(string clause)
    {
        // Unlike TrimAccessoryPhrases, this pattern is anchored with $, so only a phrase that runs
        // to the end of the clause is removed. For example, "denim jacket with belt" becomes
        // "denim jacket".
        const string tail = @"\s+(?:and|with|plus)\s+[^,;.]*\b(?:belt|tie|chain|scarf|necklace|bracelet|earring|watch|glasses|sunglasses|bag|purse|backpack|shoes|boots|sneakers|footwear|hat|cap)\b[^,;.]*$";
        return Regex.Replace(clause, tail, "", RegexOptions.IgnoreCase).Trim();
    }

    // Shortens each over-long "Source appearance:" sentence in the inventory section to at
    // most max characters, cut at a word boundary.
    private static string ClampInventoryEvidence(string prompt, int max)
    {
        // Without the inventory section there is nothing to clamp.
        var start = prompt.IndexOf(InventoryMarker, StringComparison.Ordinal);
        if (start < 0)
        {
            return prompt;
        }

        // The section runs to the next "\n=== " header or to the end of the prompt. The search
        // starts after the marker so the marker's own text is not taken as the end.
        var next = prompt.IndexOf("\n=== ", start + InventoryMarker.Length, StringComparison.Ordinal);
        var end = next < 0 ? prompt.Length : next;
        // The lazy capture stops before the next @ImageN citation, before one of the listed
        // follow-on phrases, or at the end of the section. Singleline lets it span newlines.
        var section = Regex.Replace(prompt[start..end], @"Source appearance: (.+?)(?=\s+@Image\d|\s+(?:This item|Marks:|Its worn|The item inventory)|$)", match =>
        {
            var text = match.Groups[1].Value.Trim();
            // Evidence within max keeps its original match text untouched.
            if (text.Length <= max)
            {
                return match.Value;
            }

            // For max 240, a 300-character text is cut to 240. If the last space is at index 231,
            // it is cut to 231 characters, trailing commas, semicolons and spaces are removed, and
            // a period is appended. A last space at index 80 or below is ignored and the hard cut
            // is kept.
            var cut = text[..max];
            var clean = cut.LastIndexOf(' ');
            if (clean > 80)
            {
                cut = cut[..clean];
            }

            return "Source appearance: " + cut.TrimEnd(',', ';', ' ') + ".";
        }, RegexOptions.Singleline);

        // Only the inventory section is rewritten; text before and after it is spliced back
        // unchanged.
        return prompt[..start] + section + prompt[end..];
    }

    // Swaps a composed clause for a shorter one, up to the next blank line.
    private static string ReplaceClauseParagraph(string prompt, string marker, string body)
    {
        // A missing marker leaves the prompt unchanged.
        var start = prompt.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return prompt;
        }

        var bodyStart = start + marker.Length;
        // Whitespace after the marker is consumed so the rebuilt text has exactly one newline
        // between marker and body.
        while (bodyStart < prompt.Length && char.IsWhiteSpace(prompt[bodyStart]))
        {
            bodyStart++;
        }

        // This ends at the first blank line, not at the next header. Later paragraphs of the block
        // therefore survive, and TrimAuthorToFit can still find them.
        var end = prompt.IndexOf("\n\n", bodyStart, StringComparison.Ordinal);
        if (end < 0)
        {
            end = prompt.Length;
        }

        // prompt[end..] begins with the "\n\n" that was found, so the paragraph break after the
        // new body is kept.
        return prompt[..start] + marker + "\n" + body.Trim() + prompt[end..];
    }

    // SeamClause with its "Draw each as" tail replaced by a shorter directive.
    private static string CompactSeamClause(IReadOnlyList<VideoSourceGroup> groups)
    {
        // Everything from "Draw each as" onward is replaced by a shorter keep-the-stitched-line
        // sentence, and the head gets a shorter construction wording if that exact phrase is
        // present. Without the anchor, the full clause is returned.
        var full = SeamClause(groups);
        var tail = full.IndexOf("Draw each as", StringComparison.Ordinal);
        return tail >= 0
            ? full[..tail].Replace("structural lines on the supplied garment are stitched construction, not a pressed crease, fold shadow or lighting",
                "structural lines on the supplied garments are stitched construction, never a pressed crease", StringComparison.Ordinal)
              + "Keep each a thin, continuous, readable stitched line on its own panel wherever that panel is visible; never omit, shorten or move it, and never substitute the reference's crease."
            : full;
    }

    private static string CompactSurfaceFidelityClause(VideoContract contract)
    {
        // Keeps SurfaceFidelityClause up to the ease anchor and replaces the rest with one shorter
        // fit sentence. If the anchor is absent, the full clause is returned.
        var full = SurfaceFidelityClause(contract);
        var ease = full.IndexOf(": match the source's own ease", StringComparison.Ordinal);
        return ease >= 0
            ? full[..ease] + ": keep the source's ease, never stretch it into a second skin or make it more revealing, and add no anatomical detail or body shading; the wearer keeps @Video1's natural body proportions."
            : full;
    }

    private static string CompactFullLookScopeClause(VideoContract contract)
    {
        // An unset scope (default) is treated like FullLook and gets the every-replace-row
        // wording. Any other scope without the FullLook flag gets the selected-roles wording.
        return contract.ReplacementScope == default || contract.ReplacementScope.HasFlag(VideoReplacementScope.FullLook)
            ? "FULL_LOOK_CLOTHING_SCOPE — this task replaces every position marked replace in ITEM_INVENTORY, plus the supplied person's face and hairstyle where a supplied photo shows a face. Rows marked preserve in ITEM_INVENTORY, and accessories ITEM_INVENTORY does not list, stay exactly as @Video1 shows them; ignore author sentences that add, replace or remove an accessory not listed in ITEM_INVENTORY."
            : "FULL_LOOK_CLOTHING_SCOPE — this task replaces only the roles selected in REPLACEMENT_SCOPE and marked replace in ITEM_INVENTORY; every supplied item outside those roles is evidence only and every other reference item stays exactly as @Video1 shows them; ignore author sentences that contradict the selected roles.";
    }

    // Shortens the author paragraphs of the zipper block that follow its opening paragraph
    // and the POSITION REPLACEMENT / OPENING ACTION notes; those stay whole.
    private static string TrimAuthorToFit(string prompt, int max, bool drop = false, int? limit = null)
    {
        // Returns unchanged when the zipper marker, the end of its line, or the following "\n\n===
        // " header cannot be found.
        var start = prompt.IndexOf(ZipperMarker, StringComparison.Ordinal);
        if (start < 0)
        {
            return prompt;
        }

        var blockStart = prompt.IndexOf('\n', start);
        if (blockStart < 0)
        {
            return prompt;
        }

        // The block begins on the line after the marker line, so the marker line itself is never
        // trimmed.
        blockStart++;
        var blockEnd = prompt.IndexOf("\n\n=== ", blockStart, StringComparison.Ordinal);
        if (blockEnd < 0)
        {
            return prompt;
        }

        // Paragraph 0 is always kept. keep then advances only over POSITION REPLACEMENT or OPENING
        // ACTION paragraphs that directly follow it; such a paragraph after any other paragraph is
        // not protected.
        var paragraphs = prompt[blockStart..blockEnd].Split("\n\n");
        var keep = 1;
        while (keep < paragraphs.Length
               && (paragraphs[keep].StartsWith("POSITION REPLACEMENT", StringComparison.Ordinal)
                   || paragraphs[keep].StartsWith("OPENING ACTION:", StringComparison.Ordinal)))
        {
            keep++;
        }

        var absorbing = string.Join("\n\n", paragraphs.Take(keep));
        var trailing = string.Join("\n\n", paragraphs.Skip(keep));
        // When nothing follows the protected paragraphs, there is nothing to trim, even with drop
        // set.
        if (trailing.Length == 0)
        {
            return prompt;
        }

        // With a limit, the trailing text keeps no more than what still fits under it,
        // unless the normal allowance is larger.
        if (limit is { } budget)
        {
            // The allowance grows to whatever brings the whole prompt down to the limit. For
            // example, with trailing 2,000, prompt 10,500 and limit 10,000, the overshoot is 500,
            // so max becomes max(900, 1,500) = 1,500. When the prompt is already under the limit,
            // max becomes the full trailing length.
            max = Math.Max(max, trailing.Length - Math.Max(0, prompt.Length - budget));
        }

        // Trailing text within the allowance needs no change unless a drop was requested.
        if (trailing.Length <= max && !drop)
        {
            return prompt;
        }

        if (drop)
        {
            // Last resort: the trailing paragraphs are dropped entirely.
            return prompt[..blockStart] + absorbing + prompt[blockEnd..];
        }

        // trailing.Length exceeds max here, so the slice stays in range.
        var cut = trailing[..max];
        // Backs up to the last period only if it lies beyond 200 characters. For example, a
        // 1,500-character cut whose last '.' is at 1,420 keeps 1,421 characters and ends on a full
        // sentence.
        var clean = cut.LastIndexOf('.');
        if (clean > 200)
        {
            cut = cut[..(clean + 1)];
        }

        // The opening and protected paragraphs are rejoined with a blank line before the shortened
        // tail, and the following header text is left intact.
        return prompt[..blockStart] + absorbing + "\n\n" + cut.TrimEnd() + prompt[blockEnd..];
    }

    // True when the task touches no worn garment: a goods task, an inventory of containers
    // without a garment core, or items that are all held or placed and name no apparel.
    private static bool ObjectOnly(VideoContract contract)
    {
        // A pure goods task never shows a person wearing the item.
        if (contract.ProductFamily == VideoProductFamily.Goods)
        {
            return true;
        }
        // A garment or mixed task always allows worn items in its replacement.
        if (contract.ProductFamily is VideoProductFamily.Apparel or VideoProductFamily.Mixed)
        {
            return false;
        }

        // This guard also keeps the final All check from returning true for an empty inventory.
        if (contract.ItemInventory.Count == 0)
        {
            return false;
        }

        // Each signal joins position and evidence, so a word in either counts.
        var signals = contract.ItemInventory
            .Select(item => item.Position + " " + item.Evidence)
            .ToArray();
        var hasContainer = signals.Any(LooksLikeContainer);
        // A garment core among container signals still counts as worn.
        var hasGarmentCore = signals.Any(LooksLikeGarmentCore);
        if (!hasGarmentCore && hasContainer)
        {
            return true;
        }

        // Otherwise every item must sit in a hand or on a surface and name no apparel.
        return contract.ItemInventory.All(item =>
            IsHeldOrPlaced(item.Position) && !LooksLikeApparel(item.Position + " " + item.Evidence));
    }

    private static bool IsHeldOrPlaced(string position)
    {
        // Each test is a case-insensitive substring, so "left hand", "carried", and "placed on
        // table" all count.
        return position.Contains("held", StringComparison.OrdinalIgnoreCase)
            || position.Contains("hand", StringComparison.OrdinalIgnoreCase)
            || position.Contains("carried", StringComparison.OrdinalIgnoreCase)
            || position.Contains("placed", StringComparison.OrdinalIgnoreCase)
            || position.Contains("table", StringComparison.OrdinalIgnoreCase);
    }

    // Clauses for the items in the person's hands at 0s: wearables are held up and not
    // worn until their put-on beat; other items stay in the hands until their own beat.
    public static string ObjectFirstFrameHeldClause(JobRecord? job)
    {
        // A null job, or no hand items, yields an empty string so callers add nothing.
        if (job == null)
            return "";

        var hands = FirstFrameHands(job.JointVideoAnalysisJson);
        if (hands.Count == 0)
            return "";

        // Every hand name lands in exactly one of the two arrays, split by LooksLikeWearable.
        var wearables = hands.Where(LooksLikeWearable).ToArray();
        var held = hands.Where(name => !LooksLikeWearable(name)).ToArray();
        var clauses = new List<string>(2);
        if (wearables.Length > 0)
        {
            // Names are quoted and joined, so ["jacket", "cap"] becomes "\"jacket\" and \"cap\"".
            var names = string.Join(" and ", wearables.Select(name => $"\"{name}\""));
            clauses.Add($"=== GARMENT_FIRST_FRAME_HELD ===\n"
                      + $"GARMENT_FIRST_FRAME_HELD — at 0s the supplied {names} is held up in the person's hands and is NOT being worn: it is not on the body, no leg or arm is inside it, and it covers no part of the person. Only the hands hold it. It is put on only at @Video1's own put-on beat; never worn and held at the same time, and never on the body before that beat. This overrides any earlier sentence that wears the whole supplied look or outfit from the first frame.");
        }
        if (held.Length > 0)
        {
            var names = string.Join(" and ", held.Select(name => $"\"{name}\""));
            clauses.Add($"=== OBJECT_FIRST_FRAME_HELD ===\n"
                      + $"OBJECT_FIRST_FRAME_HELD — at 0s the supplied {names} is in the person's hands (held/presented), not placed, worn, opened or stored. Keep it in the hands until @Video1's own put-down, open or place beat; never present, place, open or wear it before that beat, and never keep it after.");
        }

        // There are up to two sections, garment first, separated by a blank line. A single section
        // gets no separator.
        return string.Join(Environment.NewLine + Environment.NewLine, clauses);
    }

    // Names of the first_frame_hands entries, or empty on anything unusable.
    public static IReadOnlyList<string> FirstFrameHands(string? analysisJson)
    {
        // Null or blank JSON returns an empty list without parsing.
        if (string.IsNullOrWhiteSpace(analysisJson))
            return [];
        try
        {
            // The document is disposed at the end of the try block, so the names are copied out as
            // strings before returning.
            using var document = JsonDocument.Parse(analysisJson);
            var root = document.RootElement;
            // The list may sit under source_intent.
            if (root.TryGetProperty("source_intent", out var inner) && inner.ValueKind == JsonValueKind.Object)
                root = inner;
            // A missing or non-array first_frame_hands gives an empty list.
            if (!root.TryGetProperty("first_frame_hands", out var hands) || hands.ValueKind != JsonValueKind.Array)
                return [];
            var names = new List<string>();
            foreach (var element in hands.EnumerateArray())
            {
                // Entries are objects with item/source or plain strings; an entry whose
                // source cites the reference video names no hand item.
                if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("source", out var origin) && origin.ValueKind == JsonValueKind.String
                    && Regex.IsMatch(origin.GetString() ?? "", @"@Video\w*|reference|original video", RegexOptions.IgnoreCase))
                    continue;
                // String entries are used directly, and object entries use their string "item".
                // Any other shape gives an empty name, which is skipped.
                var name = element.ValueKind == JsonValueKind.String
                    ? (element.GetString() ?? "").Trim()
                    : element.ValueKind == JsonValueKind.Object && element.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.String
                        ? (item.GetString() ?? "").Trim()
                        : "";
                // Duplicates are compared ignoring case and keep the first spelling, so "Tote"
                // then "tote" leaves only "Tote".
                if (name.Length > 0 && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    names.Add(name);
            }
            return names;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    // Whether the text names a core garment word.
    private static bool LooksLikeGarmentCore(string text)
    {
        // Each word is regex-escaped and matched as a whole word ignoring case. Null text is
        // treated as empty.
        return CoreGarmentWords.Any(word => Regex.IsMatch(text ?? "", $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase));
    }

    // Whether the text names a container word.
    private static bool LooksLikeContainer(string text)
    {
        // Uses the same whole-word, case-insensitive test as LooksLikeGarmentCore, but over
        // ContainerWords.
        return ContainerWords.Any(word => Regex.IsMatch(text ?? "", $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase));
    }

    private static bool LooksLikeApparel(string? text)
    {
        // Blank text never counts; otherwise an ApparelWords word must appear as a whole word.
        return !string.IsNullOrWhiteSpace(text) && ApparelWords.Any(word =>
            Regex.IsMatch(text, $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase));
    }

    private static bool LooksLikeWearable(string? text)
    {
        // Unlike the other word tests, this is a plain substring check, so a wearable word inside
        // a longer word also counts.
        return !string.IsNullOrWhiteSpace(text) && WearableWords.Any(word =>
            text.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    // Whether a replace or add row of the inventory sits at the given role.
    private static bool HasSuppliedSameRole(VideoContract contract, string role)
    {
        // The role is trimmed and lowercased once here, because SameRole compares ordinally
        // against a lowercased position.
        var normalized = (role ?? "").Trim().ToLowerInvariant();
        if (normalized.Length == 0)
            return false;
        // A null inventory is treated as empty. Rows whose mode is neither replace nor add
        // (ignoring case) never match.
        return (contract.ItemInventory ?? [])
            .Any(item => (item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)
                       || item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase))
                      && SameRole(normalized, item.Position));
    }

    // Role and position match when either contains the other, or when both name a bag,
    // or a hat and a head position.
    private static bool SameRole(string role, string position)
    {
        var key = (position ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0)
            return false;
        // Containment works either way, so role "bag" matches position "shoulder bag", and
        // position "top" matches role "tops".
        if (key.Contains(role, StringComparison.Ordinal) || role.Contains(key, StringComparison.Ordinal))
            return true;
        // A bag role also matches bag-like positions, so role "bag" matches position "purse".
        if (role.Contains("bag", StringComparison.Ordinal)
            && (key.Contains("bag", StringComparison.Ordinal) || key.Contains("handbag", StringComparison.Ordinal)
                || key.Contains("purse", StringComparison.Ordinal) || key.Contains("backpack", StringComparison.Ordinal)))
            return true;
        // A hat role matches head positions, so role "hat" matches "headwear".
        if (role.Contains("hat", StringComparison.Ordinal)
            && (key.Contains("headwear", StringComparison.Ordinal) || key.Contains("head accessory", StringComparison.Ordinal)))
            return true;
        return false;
    }

    // Whether the text mentions a zip, unless it denies one.
    private static bool MentionsZipper(string? text) =>
        Regex.IsMatch(text ?? "", @"\b(?:zipper|zip)\b", RegexOptions.IgnoreCase)
        && !Regex.IsMatch(text ?? "", @"\b(?:no|without|plain|absent|none)\s+(?:zipper|zip)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Zip evidence can come from inventory evidence text or from a contract item's role.
    /// </summary>
    private static bool HasZipperEvidence(VideoContract contract) =>
        contract.ItemInventory.Any(item => MentionsZipper(item.Evidence))
        || contract.Items.Any(item => MentionsZipper(item.Role));

    private static string FeatureClauseFor(VideoContract contract) =>
        ObjectOnly(contract) && !HasZipperEvidence(contract) ? ObjectFeatureClause : FeatureClause;

    private static string JoinChanges(IReadOnlyList<string> changes)
    {
        // Three changes ["a","b","c"] give "a, b and c", and one change is returned as is.
        return changes.Count switch
        {
            0 => string.Empty,
            1 => changes[0],
            _ => string.Join(", ", changes.Take(changes.Count - 1)) + " and " + changes[^1],
        };
    }

    private static string Format(double? value) =>
        value is { } p ? p.ToString("0.##", CultureInfo.InvariantCulture) : "?";

    // A scene edit gets its own preserve clause.
    private static string PreserveClauseFor(VideoContract contract) =>
        contract.SceneEdit is { } ? SceneEditPreserveClause : PreserveClause;

    // Replaces clause bodies with shorter wordings one at a time, in a fixed order, until
    // the prompt fits the budget; the author paragraphs of the zipper block are trimmed last.
    private static string CompactToBudget(string prompt, VideoContract contract, int budget)
    {
        // A prompt already within budget is returned without any rewriting.
        if (prompt.Length <= budget)
        {
            return prompt;
        }

        // frontOnly is set when any inventory item has a source view whose name contains "back" or
        // "rear", ignoring case.
        var frontOnly = contract.ItemInventory.Any(item =>
            item.SourceViews.Any(view => view.View.Contains("back", StringComparison.OrdinalIgnoreCase)
                || view.View.Contains("rear", StringComparison.OrdinalIgnoreCase)));
        // The design clause is compacted unconditionally once the prompt is over budget. Every
        // later step rechecks the length, so compaction stops as soon as the prompt fits.
        prompt = ReplaceClauseBody(prompt, DesignMarker, CompactDesignClause(
            contract.ColorGroups ?? [], frontOnly));
        if (prompt.Length > budget && IsFullLook(contract))
            prompt = ReplaceClauseBody(prompt, FeatureMarker,
                "Keep every supplied item's features at their exact count and placement; never mirror, omit or duplicate one.");
        // The non-full-look wording is chosen with the same object tests as FeatureClauseFor, plus
        // whether any worn replacement exists.
        if (prompt.Length > budget && !IsFullLook(contract))
            prompt = ReplaceClauseBody(prompt, FeatureMarker, (ObjectOnly(contract) || !HasWornReplacement(contract)) && !HasZipperEvidence(contract)
                ? "Keep every supplied item's structural features, printed elements and attached components at their exact count and placement from its own views; never mirror a one-face feature, never omit one. Printed edges stay crisp; a printed corner is never filled into a solid patch, label or emblem."
                : "Keep every visible feature's exact count and placement from its own views; never mirror a one-sided feature, never omit one. Stitching stays thread-thin; one slider and one pull per zipper; the supplied hardware replaces the reference hardware one-to-one.");
        // A step whose marker is absent changes nothing, because ReplaceClauseBody returns the
        // prompt unchanged and the next step runs.
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, ItemMarker,
                "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:" + Environment.NewLine
                + contract.ProductSourceBinding + Environment.NewLine
                + "Group views by item/look; a detail never creates an item. Replace each supplied item one-to-one or add if none; never duplicate. The supplied item defines its design; preserve unassigned originals. Explicit removals override named details.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, SourceMarker,
                "Supplied images are evidence views; group by look/item; a detail never creates an item; never infer item count from image count; replace each item once; cite @ImageN only for what it shows.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, PreserveMarker,
                "Only roles named in EXPLICIT_EDITS may be removed outside a supplied replacement; at a replaced position the original must not remain. Preserve everything else, including the reference scene and background. Never infer a removal from a source image or styling choice.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, SceneMarker,
                "@Video1 is the sole authority for action, contacts, camera, cuts, timing, background and light. Never copy a room, wall, floor, street, furniture, prop or light from a customer image. Keep @Video1's scene on every frame, including the last.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, IdentityMarker,
                contract.Presentation == VideoPresentationMode.Group ? CompactGroupIdentityClause(contract)
                : contract.Presentation == VideoPresentationMode.OutfitCompilation ? CompactCompilationIdentityClause(contract)
                : CompactIdentityClause(contract.Identity));
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, OutputMarker,
                "Remove burned-in subtitles/captions, titles, watermarks, account marks, slogans and graphic overlays from first to last frame; add none; preserve physical scene text; never change scene, people or products.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, ReplicationMarker,
                ObjectOnly(contract) || !HasWornReplacement(contract)
                    ? "@Video1 is the sole authority for action, hand interaction, object trajectory, cuts, timing, light, scene and background; the supplied item's held, presented, placed or opened state copies @Video1 at that moment."
                    : "@Video1 is the sole authority for action, contacts, camera, cuts, timing, light, scene and background; every supplied item's worn/held state copies @Video1 at that moment.");
        // ItemMarker is rewritten a second time here, over the earlier compact body.
        // PreserveMarker and SceneMarker also get two stages, with the later text replacing the
        // earlier one.
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, ItemMarker,
                "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:" + Environment.NewLine
                + contract.ProductSourceBinding + Environment.NewLine
                + "Replace each supplied item once; never duplicate or regroup.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, MarkMarker,
                "Keep each supplied mark once, at its wearer-relative side; never mirror, copy from another view or add a second one; keep plain panels plain.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, OcclusionMarker,
                "If @Video1 covers the face (mask, blur, hand, hair or object), preserve that covering in every frame; never reconstruct features or invent a face.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, HeadAccessoryMarker,
                contract.Identity.Authority == VideoIdentityAuthority.SelectedPortrait
                    ? "Portrait decides eyewear/earrings: keep what it shows, remove the reference's sunglasses/glasses/earrings it does not show. Other worn head/face items from @Video1 stay as shown."
                    : "Keep every worn head or face item from @Video1 as shown.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, PreserveMarker,
                "Only roles named in EXPLICIT_EDITS may be removed outside a supplied replacement; at a replaced position the original must not remain; preserve everything else.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, SceneMarker,
                "@Video1 is the sole authority for action, camera, cuts, timing, scene and light; copy its room and background every frame. Customer images supply items and identity only, never scene, pose or background: never copy a room, wall, floor, street, furniture or light from a look or product photo.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, ColorVariantMarker,
                "Use only the assigned variant in its segment; never blend variants, rotate colours or add a second same-role item; unused variants must not appear.");
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, OverlayMarker, contract.Overlays.Count > 0
                ? "Remove these burned-in overlays from @Video1: " + string.Join("; ", contract.Overlays.Where(overlay => !string.IsNullOrWhiteSpace(overlay.Text)).Select(overlay => "\"" + overlay.Text.Trim() + "\"")) + ". Never recreate that text on any frame, the clothing, the background or a prop."
                : "Remove every burned-in caption, title, watermark and graphic overlay from @Video1; never recreate that text.");
        // Only the first paragraph of the zipper block is replaced, so the author paragraphs
        // remain for TrimAuthorToFit below.
        if (prompt.Length > budget && prompt.Contains(ZipperMarker, StringComparison.Ordinal))
            prompt = ReplaceClauseParagraph(prompt, ZipperMarker,
                "The supplied centre zip is one-way, single-slider: one slider and pull at the top, closed bottom stop, never a second slider or pull at the hem, never opening from the bottom; the supplied hardware wins.");
        // Each source-appearance sentence is capped at 240 characters.
        if (prompt.Length > budget)
            prompt = ClampInventoryEvidence(prompt, 240);
        if (prompt.Length > budget && prompt.Contains(RearPocketMarker, StringComparison.Ordinal))
            prompt = ReplaceClauseBody(prompt, RearPocketMarker,
                "Show exactly the supplied rear pockets; never copy the reference's embroidery, emblem or pocket shape.");
        // The seam, surface-fidelity and full-look-scope compactions run only when held put-on or
        // held display positions exist. The same flag widens the budget used by the final trims.
        var doffsAndHolds = HeldPutOnPositions(contract).Count > 0
            || HeldDisplayPositions(contract).Count > 0;
        if (doffsAndHolds && prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, SeamMarker, CompactSeamClause(contract.ColorGroups ?? []));
        if (doffsAndHolds && prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, SurfaceFidelityMarker, CompactSurfaceFidelityClause(contract));
        if (doffsAndHolds && prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, FullLookScopeMarker, CompactFullLookScopeClause(contract));
        if (prompt.Length > budget)
            prompt = ReplaceClauseBody(prompt, DifferenceMarker,
                CompactDifferenceClause(contract.ColorGroups ?? [], IsFullLook(contract)));
        // With the flag set, the final trims aim at budget + TimelineSlack instead of budget.
        var effectiveBudget = doffsAndHolds ? budget + TimelineSlack : budget;
        if (prompt.Length > effectiveBudget)
            prompt = TrimAuthorToFit(prompt, max: 900, limit: effectiveBudget);
        // Paragraphs are dropped only above the larger of 9,600 and the effective budget. Below
        // that, the prompt is returned as it stands even if it still exceeds budget.
        if (prompt.Length > Math.Max(9_600, effectiveBudget))
            prompt = TrimAuthorToFit(prompt, max: 0, drop: true);
        return prompt;
    }

    // Replaces one clause body: from after its marker up to the next section header.
    private static string ReplaceClauseBody(string prompt, string marker, string body)
    {
        // A missing marker leaves the prompt unchanged.
        var start = prompt.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return prompt;
        }

        var bodyStart = start + marker.Length;
        while (bodyStart < prompt.Length && char.IsWhiteSpace(prompt[bodyStart]))
        {
            bodyStart++;
        }

        // The body ends at the next "\n=== " header, or at the end of the prompt if there is none.
        var end = prompt.IndexOf("\n=== ", bodyStart, StringComparison.Ordinal);
        var boundary = end < 0 ? prompt.Length : end;
        // A newline is restored before the following header. TrimEnd removes trailing whitespace
        // from the whole prompt, which matters when the replaced clause was the last one.
        return (prompt[..start] + marker + "\n" + body.Trim() + (end < 0 ? "" : "\n") + prompt[boundary..]).TrimEnd();
    }
}
