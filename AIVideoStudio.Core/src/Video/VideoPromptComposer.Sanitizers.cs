/*
 * Rewrites generated video prompt text with regular expressions so that its wording agrees with a
 * VideoContract and a list of removal roles. Most sanitizers split the prompt into sentences after
 * terminal punctuation, test each sentence against keyword alternations, and then drop, rewrite or
 * keep it. The sentences are rejoined with single spaces. PositionFamily maps free-text positions
 * to coarse families, which both the opening-look and base-look sanitizers compare. RolePattern
 * turns a role name into the regex that the three removal sanitizers share. Append and
 * RemoveClause add and cut marker-headed sections, and the static word lists and compiled regexes
 * serve as shared lookup data.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>
    /// Drops a whole sentence that starts with preserve, keep or retain plus "original face(s)", up
    /// to and including the next period and the whitespace after it. For example, "Keep the
    /// original face of the actor. Walk left." becomes "Walk left." When no period follows, nothing
    /// matches and the text stays.
    /// </summary>
    private static string StripReferenceFacePreservation(string prompt) => Regex.Replace(prompt,
        @"\b(?:preserve|preserving|keep|keeping|retain|retaining)\s+(?:the\s+)?original\s+faces?\b[^.]*\.\s*",
        "", RegexOptions.IgnoreCase);

    /// <summary>head+face is one identity region, not two instructions; the
    /// `replace head and face` wording becomes `replace the face and hairstyle`.</summary>
    private static string NormalizeIdentityScope(string prompt)
    {
        // Accepts either order, with or without "the", and keeps the case of the first letter. For
        // example, "Replace head and face" becomes "Replace the face and hairstyle".
        prompt = Regex.Replace(prompt, @"\breplace\s+(?:the\s+)?(?:face\s+and\s+head|head\s+and\s+face)\b",
            m => (char.IsUpper(m.Value[0]) ? "Replace" : "replace") + " the face and hairstyle", RegexOptions.IgnoreCase);
        // Handles the -ing form on its own because the first pattern's trailing \b cannot match
        // "replacing".
        prompt = Regex.Replace(prompt, @"\breplacing\s+(?:the\s+)?(?:face\s+and\s+head|head\s+and\s+face)\b",
            m => (char.IsUpper(m.Value[0]) ? "Replacing" : "replacing") + " the face and hairstyle", RegexOptions.IgnoreCase);
        // Rewritten wherever it appears, not only in sentences about identity.
        prompt = Regex.Replace(prompt, @"\bunassigned accessories\b", "every worn accessory", RegexOptions.IgnoreCase);
        return prompt;
    }

    /// <summary>Corrects a viewer-side phrase so it agrees with the wearer side
    /// it follows: mirrored in a front view, identical in a back view.</summary>
    private static string NormalizeLateralWording(string prompt)
    {
        // Null, empty or whitespace input is returned as is.
        if (string.IsNullOrWhiteSpace(prompt)) return prompt;
        // Looks for a wearer side followed within 140 non-period characters by a viewer side and a
        // front or back view. The lazy gap ties each wearer phrase to the nearest viewer phrase in
        // the same sentence.
        return Regex.Replace(prompt,
            @"(?<head>wearer(?:['’]s)?\s+(?<side>left|right))(?<between>[^.]{0,140}?)viewer(?:['’]s)?\s+(?<shown>left|right)(?<tail>\s+in\s+(?:a\s+|the\s+)?(?<view>front|back)(?:[- ]facing)?\s+view)",
            m =>
            {
                var wearer = m.Groups["side"].Value.ToLowerInvariant();
                var back = m.Groups["view"].Value.ToLowerInvariant() == "back";
                // In a back view the viewer sees the wearer's sides unchanged, and in a front view
                // they are mirrored. For example, "wearer's left ... viewer's left in a front
                // view" expects "right".
                var expectedViewer = back ? wearer : wearer == "left" ? "right" : "left";
                var shown = m.Groups["shown"].Value;
                // A phrase that already agrees is returned untouched, which keeps its original
                // casing.
                if (string.Equals(shown, expectedViewer, StringComparison.OrdinalIgnoreCase)) return m.Value;
                // Only the viewer-side word is replaced, using its offset inside the match. The
                // rest of the text is copied unchanged, and the new word is always lowercase.
                var shownRelative = m.Groups["shown"].Index - m.Index;
                return m.Value[..shownRelative] + expectedViewer + m.Value[(shownRelative + shown.Length)..];
            },
            RegexOptions.IgnoreCase);
    }

    /// <summary>Removes, line by line, each sentence that names nipples or
    /// areolas; the other sentences of that line are kept.</summary>
    private static string SanitizeAnatomicalNegations(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return prompt;
        // Quick exit so that prompts without these words keep their exact whitespace.
        if (!Regex.IsMatch(prompt, @"\b(?:nipple|areola)s?\b", RegexOptions.IgnoreCase)) return prompt;
        // Works per line so that newlines and section layout survive. Only the lines that match
        // are rebuilt.
        var lines = prompt.Split('\n');
        for (var i = 0; i < lines.Length; i++)
            if (Regex.IsMatch(lines[i], @"\b(?:nipple|areola)s?\b", RegexOptions.IgnoreCase))
            {
                // Splits after . ! or ? followed by whitespace. After the join, whitespace between
                // the kept sentences becomes one space, and a line whose every sentence is dropped
                // stays as an empty line.
                var sentences = Regex.Split(lines[i], @"(?<=[.!?])\s+");
                lines[i] = string.Join(" ", sentences.Where(sentence => !Regex.IsMatch(
                    sentence, @"\b(?:nipple|areola)s?\b", RegexOptions.IgnoreCase)));
            }
        return string.Join("\n", lines);
    }

    /// <summary>Color/design generalization may ask the model not to preserve
    /// the base color, but it must not delete an opening asset. For the
    /// position families of the opening look, "keep the original" wording
    /// becomes a supplied first-frame assignment, and those nouns are dropped
    /// from blanket reference-preservation sentences.</summary>
    private static string SanitizeOpeningKeepOriginal(string prompt, VideoContract contract)
    {
        var openingPositions = OpeningLookPositions(contract);
        // Without opening-look positions there is nothing to protect, so the prompt is returned
        // unchanged.
        if (openingPositions.Count == 0) return prompt;
        var nouns = new List<string>();
        // Families are deduplicated, so each noun group is added at most once. A position that
        // PositionFamily cannot classify matches no case and adds no nouns.
        foreach (var family in openingPositions.Select(PositionFamily).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            switch (family)
            {
                case "lower":
                    nouns.AddRange(["jeans", "trousers", "pants", "shorts", "skirt", "denim"]);
                    break;
                case "upper":
                    nouns.AddRange(["shirt", "jacket", "coat", "hoodie", "sweater", "top", "blouse", "tee"]);
                    break;
                case "foot":
                    nouns.AddRange(["shoes", "boots", "sneakers", "loafers", "sandals"]);
                    break;
                case "head":
                    nouns.AddRange(["hat", "cap", "beanie", "headband"]);
                    break;
                case "full":
                    nouns.AddRange(["dress", "gown", "jumpsuit", "outfit", "look"]);
                    break;
            }
        }
        // Nothing to rewrite when only unknown families were found.
        if (nouns.Count == 0) return prompt;
        // The nouns are plain words, so they are joined into the alternation without escaping.
        var nounPattern = string.Join("|", nouns.Distinct(StringComparer.OrdinalIgnoreCase));
        // The beat-to-beat phrasing is rewritten first so that its lead-in is consumed. If the
        // bare pattern below ran first, the lead-in would be left in front of the new wording. For
        // example, "from the first beat to the next beat, keep the original jeans" becomes "wear
        // the supplied jeans from the first frame".
        prompt = Regex.Replace(prompt,
            @"\bfrom the (?:first|opening) beat to the (?:second|next) beat,?\s+keep(?:s)? the original (?:worn )?(?<noun>" + nounPattern + @")\b",
            "wear the supplied ${noun} from the first frame", RegexOptions.IgnoreCase);
        // Remaining "keep(s) the original [worn] noun" phrases get the same rewrite. The
        // replacement is lowercase even at the start of a sentence.
        prompt = Regex.Replace(prompt,
            @"\bkeep(?:s)? the original (?:worn )?(?<noun>" + nounPattern + @")\b",
            "wear the supplied ${noun} from the first frame", RegexOptions.IgnoreCase);
        // Targets blanket sentences such as "Keep the reference's hair, white jeans (slim) and
        // shoes unchanged." The lazy list stops at the first of the three tails.
        return Regex.Replace(prompt,
            @"\b(?<verb>Keep|Preserve|Retain)\s+(?:the\s+)?reference(?:'s)?\s+(?<list>[^.]*?)\s+(?<tail>unchanged|as is|exactly as @Video1 shows)\.",
            m =>
            {
                // Removes a list entry that follows a comma or "and", together with up to four
                // leading words and an optional parenthetical. With the noun "jeans", "hair, white
                // jeans (slim) and shoes" becomes "hair and shoes".
                var rewritten = Regex.Replace(m.Groups["list"].Value,
                    @"(?:,\s*|\s+and\s+)(?:[A-Za-z-]+\s+){0,4}(?:" + nounPattern + @")\b(?:\s*\([^)]*\))?",
                    "", RegexOptions.IgnoreCase);
                // Repairs the separators left by the removals: ", and" becomes " and", doubled
                // commas are merged, and stray edge commas are trimmed.
                rewritten = Regex.Replace(rewritten, @"\s*,\s*and\s+", " and ", RegexOptions.IgnoreCase);
                rewritten = Regex.Replace(rewritten, @"\s*,\s*,", ", ");
                rewritten = rewritten.Trim(' ', ',');
                // If nothing is left, the whole sentence is deleted. Otherwise it is rebuilt with
                // the matched verb, the word "reference" (without "the" or "'s"), the remaining
                // list and the original tail.
                return rewritten.Length == 0 || rewritten.Equals("and", StringComparison.OrdinalIgnoreCase)
                    ? "" : m.Groups["verb"].Value + " reference " + rewritten + " " + m.Groups["tail"].Value + ".";
            },
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins, so "upper leg" maps to "upper" and
    /// "lower legs" maps to "lower". A position with no keyword is returned as is, and it then
    /// matches no family case in SanitizeOpeningKeepOriginal.
    /// </summary>
    private static string PositionFamily(string position)
    {
        if (position.Contains("upper", StringComparison.OrdinalIgnoreCase)
            || position.Contains("torso", StringComparison.OrdinalIgnoreCase)) return "upper";
        if (position.Contains("lower", StringComparison.OrdinalIgnoreCase)
            || position.Contains("leg", StringComparison.OrdinalIgnoreCase)) return "lower";
        if (position.Contains("foot", StringComparison.OrdinalIgnoreCase)
            || position.Contains("shoe", StringComparison.OrdinalIgnoreCase)) return "foot";
        if (position.Contains("head", StringComparison.OrdinalIgnoreCase)) return "head";
        if (position.Contains("full", StringComparison.OrdinalIgnoreCase)) return "full";
        return position;
    }

    /// <summary>A base look scheduled to revert is contradicted once a
    /// separately supplied item takes the same position: the base piece
    /// never returns. Sentences that would force it back are removed;
    /// surrounding legitimate prose is kept.</summary>
    private static string SanitizeBaseLookRevert(string prompt, VideoContract contract)
    {
        // Base-look items in replace mode are the pieces that a supplied item can displace.
        var baseItems = contract.ItemInventory
            .Where(item => item.BaseLook && item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)).ToArray();
        // A non-base replace item counts only if it has at least one state. A null States list
        // counts as zero.
        var revertingItems = contract.ItemInventory
            .Where(item => !item.BaseLook && item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)
                && (item.States?.Count ?? 0) > 0).ToArray();
        if (baseItems.Length == 0 || revertingItems.Length == 0) return prompt;
        // Base items are affected only when they share a position family with some supplied item.
        var conflictFamilies = revertingItems.Select(item => PositionFamily(item.Position)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var affected = baseItems.Where(item => conflictFamilies.Contains(PositionFamily(item.Position))).ToArray();
        if (affected.Length == 0) return prompt;
        var colorWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "white", "black", "grey", "gray", "beige", "brown", "green", "blue", "red", "cream",
          "navy", "pink", "olive", "sage", "dark", "light" };
        // Words from each affected item's name and position, lowercased and with color words
        // removed, mark sentences about the base piece.
        var removableTerms = affected.SelectMany(item => (item.ItemName + " " + item.Position)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.Trim().ToLowerInvariant()).Where(word => word.Length > 0 && !colorWords.Contains(word)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Built the same way from the supplied items. A word that appears in both sets makes any
        // sentence containing it count as restating the supplied item, so that sentence is kept.
        var suppliedTerms = revertingItems.SelectMany(item => (item.Position + " " + item.ItemName)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.Trim().ToLowerInvariant()).Where(word => word.Length > 0 && !colorWords.Contains(word)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removableTerms.Count == 0) return prompt;
        var keptSentences = new List<string>();
        var removed = false;
        foreach (var sentence in Regex.Split(prompt, @"(?<=[.!?])\s+"))
        {
            var lowered = sentence.ToLowerInvariant();
            // A sentence is dropped only when it has return wording, mentions a base term, and
            // mentions no supplied term. The term checks are substring tests on the lowercased
            // sentence, not whole-word matches.
            var forcesBack = Regex.IsMatch(lowered, @"\b(again|back to|returns?|resumes?|once more)\b");
            var mentionsBase = removableTerms.Any(word => lowered.Contains(word, StringComparison.Ordinal));
            var restatesSupplied = suppliedTerms.Any(word => lowered.Contains(word, StringComparison.Ordinal));
            if (forcesBack && mentionsBase && !restatesSupplied) removed = true;
            else keptSentences.Add(sentence);
        }
        // Without a removal, the prompt is returned with its original spacing.
        if (!removed) return prompt;
        // The kept sentences are joined with single spaces, and the rule sentence is appended
        // once, however many sentences were dropped.
        return string.Join(" ", keptSentences).TrimEnd() + " Once a separately supplied item at a position is worn, the base-look item at that position never returns; keep the supplied item to the last frame unless @Video1 itself takes it off.";
    }

    /// <summary>For each position family with a separately supplied replace
    /// item, layering phrases ("over/under ... &lt;noun&gt;") are removed unless
    /// the supplied family accepts the named noun.</summary>
    private static string SanitizeReferenceUnderlayers(string prompt, VideoContract contract)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return prompt;
        // SuppliedByFamily is keyed by family, and an empty result leaves the prompt unchanged.
        var supplied = ReplacedPositionUnderlayers.SuppliedByFamily(contract.ItemInventory);
        if (supplied.Count == 0) return prompt;
        foreach (var (family, alternation) in ReplacedPositionUnderlayers.Patterns)
        {
            // Only families present in both Patterns and the supplied map are processed.
            if (!supplied.TryGetValue(family, out _)) continue;
            // A match runs from a layering preposition, including the whitespace before it,
            // through the named noun to the next comma, period or semicolon. The phrase is kept
            // only when SuppliesFamily accepts that noun for the family.
            prompt = Regex.Replace(prompt,
                @"\s+(?:over|under|underneath|atop|beneath|on\s+top\s+of)\b[^,.;]*?\b(?<item>" + alternation + @")\b[^,.;]*",
                m =>
                {
                    var noun = m.Groups["item"].Value;
                    return ReplacedPositionUnderlayers.SuppliesFamily(supplied, family, noun) ? m.Value : "";
                },
                RegexOptions.IgnoreCase);
        }
        // Runs whenever some family was supplied, even if nothing was removed. Every run of two or
        // more whitespace characters, including blank lines between sections, becomes one space.
        return Regex.Replace(prompt, @"\s{2,}", " ").Trim();
    }

    /// <summary>Replaces sentences that declare only explicit removals with a
    /// single statement of the selected roles. Outer-layer and replacement
    /// instructions remain valid multi-job language.</summary>
    private static string NormalizeRemovalSentences(string prompt, IReadOnlyList<string> removals)
    {
        if (removals.Count == 0 || string.IsNullOrWhiteSpace(prompt)) return prompt;
        // Semicolons also end a sentence here, and the lookbehind keeps each mark attached to its
        // sentence.
        var sentences = Regex.Split(prompt, @"(?<=[.!?;])\s+");
        var normalized = new List<string>(sentences.Length);
        foreach (var sentence in sentences)
        {
            var declaresRemoval = Regex.IsMatch(sentence,
                @"\b(remove|removes|removing|removal|delete|deletes|deleting|strip|strips|stripping)\b",
                RegexOptions.IgnoreCase);
            var mentionsRemovedRole = removals.Any(role => Regex.IsMatch(
                sentence, RolePattern(role), RegexOptions.IgnoreCase));
            var addsOrReplaces = Regex.IsMatch(sentence,
                @"\b(replace|replaces|replacing|add|adds|adding|wear|wears|wearing|carry|carries|carrying|keep|keeps|keeping|preserve|preserves|preserving|retain|retains|retaining|use|uses|using)\b",
                RegexOptions.IgnoreCase);
            var declaresOuterLayer = Regex.IsMatch(sentence,
                @"\b(outer layer|covering layer|layer that hides|replaced item)\b",
                RegexOptions.IgnoreCase);
            // Replaced only when the sentence removes a listed role and does not also add, keep,
            // or describe an outer layer, since those mixed sentences stay as written.
            if (declaresRemoval && mentionsRemovedRole && !addsOrReplaces && !declaresOuterLayer)
            {
                // With removals ["bag", "hat"], both "Remove the bag." and "Strip the cap."
                // collapse into one "Remove only the explicitly selected roles: bag, hat." This
                // sentence sits where the first such sentence was, and later duplicates are
                // dropped.
                var replacement = "Remove only the explicitly selected roles: " + string.Join(", ", removals) + ".";
                if (!normalized.Contains(replacement, StringComparer.OrdinalIgnoreCase)) normalized.Add(replacement);
            }
            else normalized.Add(sentence);
        }
        return string.Join(" ", normalized);
    }

    /// <summary>
    /// Known roles match their common synonyms. Any other role is escaped and matched as a whole
    /// word, and callers pass IgnoreCase.
    /// </summary>
    private static string RolePattern(string role) => role.ToLowerInvariant() switch
    {
        "bag" => @"\b(?:bag|bags|backpack|backpacks|tote|totes|handbag|handbags|purse|purses|shoulder bag|crossbody bag|crossbody|sling bag|bag charm)\b",
        "glasses" => @"\b(?:glasses|sunglasses|eyeglasses|spectacles)\b",
        "hat" => @"\b(?:hat|hats|cap|caps|beanie|beanies|bucket hat)\b",
        "earrings" => @"\b(?:earring|earrings|hoop earrings?)\b",
        "necklace" => @"\bnecklaces?\b",
        "scarf" => @"\b(?:scarf|scarves)\b",
        _ => @"\b" + Regex.Escape(role) + @"\b"
    };

    private static string SanitizeUnauthorizedRemovals(string prompt, IReadOnlyList<string> removals)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return prompt;
        // Unlike the other removal sanitizers, this one has no early exit for an empty role list.
        // In that case it keeps only removal sentences that concern layers or local details.
        var sentences = Regex.Split(prompt, @"(?<=[.!?;])\s+");
        var clean = new List<string>(sentences.Length);
        foreach (var sentence in sentences)
        {
            if (!Regex.IsMatch(sentence, @"\b(remove|removes|removing|removal|delete|deletes|deleting|strip|strips|stripping)\b", RegexOptions.IgnoreCase))
            { clean.Add(sentence); continue; }
            // A removal sentence is authorized when it names a listed role or refers to an outer,
            // covering or hidden layer.
            var authorized = removals.Any(role => Regex.IsMatch(sentence, RolePattern(role), RegexOptions.IgnoreCase))
                || Regex.IsMatch(sentence, @"\b(outer layer|covering layer|layer that hides|replaced item|hidden by)\b", RegexOptions.IgnoreCase);
            // Removing on-screen text, or a detail or finish of a garment, is local editing and is
            // kept even without a listed role.
            var localOperation = Regex.IsMatch(sentence, @"\b(subtitle|subtitles|caption|captions|watermark|watermarks|overlay|overlays|burned-in|on-screen text|screen text|title|titles)\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(sentence, @"\b(?:wash|washing|fade|fading|distress(?:ing|ed)?|construction|pattern|print|graphic|effects?|finish(?:ing)?|stitch(?:ing)?|seams?|hardware|details?|logos?|emblems?|embroidery|quilting|whisker(?:ing|s)?|paint[- ]drip|streak(?:s|ing)?|grunge|texture|fray(?:ing|ed)?|collar|hood|fly|waistband|cuffs?|hem|pockets?|placket|lining|padding|baffles?|channels?)\b", RegexOptions.IgnoreCase);
            // Any other removal sentence is dropped entirely.
            if (authorized || localOperation) clean.Add(sentence);
        }
        return string.Join(" ", clean);
    }

    private static string SanitizeRemovedRoles(string prompt, IReadOnlyList<string> roles)
    {
        if (roles.Count == 0 || string.IsNullOrWhiteSpace(prompt)) return prompt;
        var sentences = Regex.Split(prompt, @"(?<=[.!?;])\s+");
        var clean = new List<string>(sentences.Length);
        foreach (var sentence in sentences)
        {
            var mentionsRemovedRole = false;
            foreach (var role in roles)
            {
                if (!Regex.IsMatch(sentence, RolePattern(role), RegexOptions.IgnoreCase)) continue;
                // The word "remove" itself counts as negation, so "Remove the hat." is kept as
                // long as it has no adding or keeping verb.
                var negated = Regex.IsMatch(sentence, @"\b(remove|removes|removing|removal|no|not|never|without|omit|omits|excluding|exclude|excludes|don't|do not)\b", RegexOptions.IgnoreCase);
                var addsOrWears = Regex.IsMatch(sentence, @"\b(add|adds|adding|include|includes|including|wear|wears|wearing|carry|carries|carrying|put on|replace|replaces|replacing|use|uses|using|keep|keeps|keeping|retain|retains|retaining|preserve|preserves|preserving)\b", RegexOptions.IgnoreCase);
                // This list is the adding list without keep, retain and preserve, so it marks a
                // sentence that selects something new despite the negation.
                var selectsIndependently = Regex.IsMatch(sentence, @"\b(add|adds|adding|include|includes|including|wear|wears|wearing|carry|carries|carrying|put on|replace|replaces|replacing|use|uses|using)\b", RegexOptions.IgnoreCase);
                // "Keep the hat." is dropped. "Do not keep the hat." is kept. "Remove the hat and
                // wear a scarf." is dropped because it also selects a new item.
                if ((!negated && addsOrWears) || (negated && addsOrWears && selectsIndependently))
                { mentionsRemovedRole = true; break; }
            }
            if (!mentionsRemovedRole) clean.Add(sentence);
        }
        return string.Join(" ", clean);
    }

    /// <summary>
    /// A blank body leaves the prompt unchanged. Otherwise the body follows a blank line and the
    /// marker line, with trailing whitespace on the prompt and the body trimmed.
    /// </summary>
    private static string Append(string prompt, string marker, string body)
        => string.IsNullOrWhiteSpace(body) ? prompt : prompt.TrimEnd() + "\n\n" + marker + "\n" + body.Trim();

    /// <summary>
    /// Compiled, case-insensitive word matchers for mark nouns, for garment or body parts, and for
    /// a left or right side.
    /// </summary>
    private static readonly Regex MarkNounPattern = new(@"\b(?:logo|monogram|emblem|badge|patch|print|graphic|lettering|wordmark|slogan|label)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MarkPartPattern = new(@"\b(chest|breast|shoulder|sleeve|arm|side|back|waist|hip|thigh|leg|knee|pocket|hem|collar|neck|cuff)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MarkSidePattern = new(@"\b(left|right)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Cuts from the first occurrence of the marker up to the next line that begins with "=== ", or
    /// to the end of the prompt. The newline before that next header is kept, and trailing
    /// whitespace is trimmed.
    /// </summary>
    private static string RemoveClause(string prompt, string marker)
    {
        var start = prompt.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return prompt;
        var next = prompt.IndexOf("\n=== ", start + marker.Length, StringComparison.Ordinal);
        var end = next < 0 ? prompt.Length : next;
        return (prompt[..start] + prompt[end..]).TrimEnd();
    }

    /// <summary>Matches a negated decorative noun together with its lead-in
    /// (", no logo", "with no visible branding ...").</summary>
    private static readonly Regex NegatedDecorationWithLead = new(
        @"(?:,\s*|;\s*|\s+with\s+|\s+and\s+|\s+(?:has|have|having|shows?|showing|features?|featuring)\s+)(?:no|without)\s+(?:(?:visible|any|chest|front|back|rear|side|extra|additional|other|embossed|printed|woven|raised|small|large|prominent|brand|designer|decorative|house|readable|unreadable|logo)\s+)*(?:logos?|monograms?|emblems?|badges?|embroidery|prints?|patterns?|lettering|text|branding|stitching|marks?)(?:\s*(?:,|or|and)\s*(?:(?:visible|any|chest|front|back|rear|side|extra|additional|other|embossed|printed|woven|raised|small|large|prominent|brand|designer|decorative|house|readable|unreadable|logo)\s+)*(?:logos?|monograms?|emblems?|badges?|embroidery|prints?|patterns?|lettering|text|branding|stitching|marks?))*(?:\s+(?!(?:no|without|while|whereas|but|except|when|if|so)\b)[a-z'’/-]+){0,6}(?=\s*[.,;:]|\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Some entries contain spaces or hyphens, so they are phrases rather than single tokens.
    /// </summary>
    private static readonly string[] TightGarmentWords =
        ["slim","slim fit","fitted","tight","bodycon","form-fitting","form fitting","second skin",
         "stretch","stretchy","thin","sheer","semi-sheer","fine ribbing","fine knit","lightweight knit",
         "thin knit","jersey knit","spandex","lycra","cling","clings","snug","close-fitting","close fit",
         "skims","body-hugging","shapewear"];
    private static readonly string[] SeamWords = ["seam","stitch","pintuck","topstitch","welt","panel line"];
    /// <summary>
    /// Index i holds the ordinal for beat i + 1, which covers up to twelve beats.
    /// </summary>
    private static readonly string[] BeatOrdinals = ["first","second","third","fourth","fifth","sixth","seventh","eighth","ninth","tenth","eleventh","twelfth"];

    private static readonly string[] AccessoryWords =
        ["belt","chain","necklace","bracelet","earring","ring","watch","cufflink","bag","handbag",
         "purse","backpack","tie","scarf","hat","cap","beanie","sunglasses","glasses","footwear",
         "shoes","boots","sneakers","heels","sandals","socks","jewellery","jewelry","gloves","hairpin"];
    private static readonly string[] ClothingWords =
        ["upper","lower","jacket","coat","shirt","blouse","tee","t-shirt","sweater","hoodie","cardigan","vest","trousers",
         "pants","jeans","shorts","skirt","dress","suit","blazer","sweatshirt","polo","kimono","trench"];
    private static readonly string[] ApparelWords =
        ["shirt","t-shirt","tee","jacket","coat","dress","skirt","trousers","pants","jeans","shorts","sweater","hoodie",
         "cardigan","vest","blazer","suit","shoes","boots","sneakers","sandals","hat","scarf","belt","gloves","socks","bag",
         "apparel","garment","sleeve","collar","hem","waistband","fabric","knit","denim","outerwear"];
    private static readonly string[] CoreGarmentWords =
        ["shirt","jacket","coat","trousers","pants","jeans","skirt","dress","sweater","hoodie","cardigan","vest","blazer",
         "suit","shorts","blouse","polo","trench","uniform","denim"];
    private static readonly string[] ContainerWords =
        ["gift","box","jar","bottle","package","packaging","carton","pouch","can","tube","sachet","refill","gift set"];
    private static readonly string[] WearableWords =
        ["sweatpants","sweatshirt","trousers","leggings","joggers","jeans","shorts","pants","shirt","blouse","polo",
         "jacket","parka","hoodie","sweater","pullover","cardigan","blazer","dress","skirt","jumpsuit","overalls",
         "romper","tights","swimsuit","boots","shoes","sneakers","sandals","slippers","loafers","coat","vest","suit"];

    /// <summary>
    /// Null is treated as empty. "leg " needs a trailing space, so "leg warmer" matches, while
    /// "lower leg" at the end of the string and "leggings" do not.
    /// </summary>
    internal static bool IsLegOrFootPosition(string position)
    {
        var p = (position ?? "").ToLowerInvariant();
        return p.Contains("footwear") || p.Contains("foot") || p.Contains("shoe") || p.Contains("legs") || p.Contains("leg ");
    }

    /// <summary>Lists the distinct positions of the items in one photo.</summary>
    internal static string PhotoPositionsLabel(IGrouping<int, (int Image, VideoInventoryItem Item)> photo)
        => string.Join(", ", photo.Select(pair => pair.Item.Position).Distinct());

    /// <summary>
    /// p is passed by reference, and only its parts list is changed. For example, ("Camera", " slow
    /// pan.. ") adds "Camera: slow pan", and a value that is blank after trimming adds nothing.
    /// </summary>
    private static void Line(string label, string value, ref Parts p)
    {
        var cleaned = (value ?? "").Trim().TrimEnd('.');
        if (cleaned.Length > 0) p.parts.Add($"{label}: {cleaned}");
    }

    /// <summary>
    /// Accepts 0 up to but not including 60. NaN, negative values and 60 itself fail.
    /// </summary>
    internal static bool ValidVideoDuration(double value) => value is >= 0 and < 60;

    /// <summary>Parses a number and accepts it only as a valid duration
    /// below 60 seconds.</summary>
    internal static bool NumericDurationUnit(string text, out double value)
        => double.TryParse(text, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out value) && ValidVideoDuration(value);

    /// <summary>
    /// Widens the span [index, index + length) to its enclosing sentence, then reports whether that
    /// sentence mentions burned-in text, an overlay, a caption, a subtitle or a watermark.
    /// </summary>
    internal static bool RequiredBeatClause(string text, int index, int length)
    {
        var start = index;
        // Walks back to a newline, or to ., ! or ? followed by whitespace. If neither is found,
        // start stays at 0.
        for (; start > 0; start--)
        {
            var p = start - 1;
            if (text[p] == '\n') { start = p + 1; break; }
            if ((text[p] == '.' || text[p] == '!' || text[p] == '?')
                && p + 1 < text.Length && char.IsWhiteSpace(text[p + 1])) { start = p + 1; break; }
        }

        var end = index + length;
        // Walks forward to a newline, which is excluded, or to terminal punctuation followed by
        // whitespace or the end of text, which is included.
        for (; end < text.Length; end++)
        {
            if (text[end] == '\n') break;
            if ((text[end] == '.' || text[end] == '!' || text[end] == '?')
                && (end + 1 >= text.Length || char.IsWhiteSpace(text[end + 1])))
            { end++; break; }
        }
        return Regex.IsMatch(text[start..Math.Min(end, text.Length)],
            "burned-in|overlay|caption|subtitle|watermark", RegexOptions.IgnoreCase);
    }
}
