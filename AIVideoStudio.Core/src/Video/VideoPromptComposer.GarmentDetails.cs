/*
 * Turns the structured design data of supplied source groups and inventory items into
 * fixed-wording prompt clauses. The clauses cover reference differences, cut, surface fit,
 * zippers, seams and colour-variant scheduling, all measured against the @Video1 reference.
 * Free-text fields pass through SuppliedSide, PrimaryPosition and IsWornBodyPosition so that only
 * the supplied side of each description and only worn body positions count. Each builder is
 * independent and returns an empty string or list when there is nothing to state, so callers can
 * add the output without checking it first. Only groups with at least one used variant contribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>
    /// Returns one row per group rather than a finished sentence, so the caller decides the joining
    /// and the heading. With clothingOnly set, each cleaned difference is split further by
    /// ClothingClauses before filtering.
    /// </summary>
    private static List<string> DifferenceRows(IReadOnlyList<VideoSourceGroup> groups, bool clothingOnly = false)
    {
        var rows = new List<string>();
        foreach (var group in groups)
        {
            // A group without a design spec has no override data to report.
            if (group.DesignSpec is not { } design)
            {
                continue;
            }
            var overrides = design.DistinctFromReference;
            // A group whose variants are all unused is left out even when it has overrides,
            // because nothing from it reaches the output.
            if (overrides is null || overrides.Count == 0 || !group.Variants.Any(variant => variant.Used))
            {
                continue;
            }
            // Order matters: SuppliedSide first strips the reference half and negations, then logo
            // wording is removed, and only then are empties dropped. Deduplication ignores case,
            // so "V-neck" and "v-neck" collapse into one entry.
            var differences = overrides
                .Select(SuppliedSide)
                .Select(RemoveLogoMention)
                .SelectMany(text => clothingOnly ? ClothingClauses(text) : [text])
                .Where(text => text.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Every override may reduce to nothing, for example when each clause is a negation.
            // Such a group gets no row.
            if (differences.Length == 0)
            {
                continue;
            }
            // Image indexes are merged across all used variants, deduplicated and sorted. Variants
            // sharing images 3, 1, 3 give 1, 3.
            var imageIndexes = group.Variants.Where(variant => variant.Used)
                .SelectMany(variant => variant.SourceImages)
                .Distinct()
                .OrderBy(index => index)
                .ToArray();
            var imageRefs = string.Join("/", imageIndexes.Select(index => $"@Image{index}"));
            // With images 1 and 3 at "upper body" the label becomes "G1 (@Image1/@Image3 at upper
            // body)". With no images it is only the bare group id.
            var groupRef = imageRefs.Length == 0 ? group.GroupId : $"{group.GroupId} ({imageRefs} at {group.Position})";
            rows.Add($"{groupRef}: {string.Join("; ", differences)}");
        }
        return rows;
    }

    /// <summary>
    /// Keeps only the supplied item's side of a comparison sentence and joins the surviving clauses
    /// with "; ". A null input yields "". For example, "Reference has round collar vs supplied has
    /// V-neck; no pockets" gives "V-neck": the second clause is dropped as a negation.
    /// </summary>
    private static string SuppliedSide(string difference)
    {
        var clauses = new List<string>();
        foreach (var piece in (difference ?? "").Split(';'))
        {
            // Trailing periods are trimmed so the same clause with and without a full stop
            // deduplicates at the end.
            var text = piece.Trim().TrimEnd('.');
            if (text.Length == 0)
            {
                continue;
            }
            // A clause that opens with the reference is split on vs/whereas/while/but. Only a
            // later half starting with "supplied" is kept. With no such half, the whole clause is
            // dropped rather than passing reference wording through.
            if (Regex.IsMatch(text, @"^(the\s+)?reference", RegexOptions.IgnoreCase))
            {
                var halves = Regex.Split(text, @"\s+(?:vs\.?|whereas|while|but)\s+", RegexOptions.IgnoreCase);
                var supplied = halves.Skip(1).FirstOrDefault(part => part.TrimStart().StartsWith("supplied", StringComparison.OrdinalIgnoreCase));
                if (supplied is null)
                {
                    continue;
                }
                text = supplied.Trim();
            }
            // Removes a leading "supplied (item) has/is/shows/features" so that only the attribute
            // text remains.
            text = Regex.Replace(text, @"^supplied\s+(item\s+)?(has|is|shows|features)\s+", "", RegexOptions.IgnoreCase).Trim();
            // The negative lookahead stops words like "notch" or "nonwoven" from counting as
            // negations. "no pockets" is dropped, while "notch lapel" is kept.
            if (Regex.IsMatch(text, @"^(?:no|without|none|not)(?![a-z-])", RegexOptions.IgnoreCase))
            {
                continue;
            }
            // The first contrast token found cuts the clause, so "wide legs instead of tapered"
            // becomes "wide legs". Tokens are tried in array order, and the loop stops at the
            // first hit.
            foreach (var token in new[] { " instead of ", " rather than ", " whereas ", " versus ", " vs. ", " vs ", " replaces ", " replace ", " replaced ", " in place of ", " as opposed to ", ", not " })
            {
                var position = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                if (position > 0)
                {
                    text = text[..position].Trim();
                    break;
                }
            }
            if (text.Length > 0)
            {
                clauses.Add(text);
            }
        }
        return string.Join("; ", clauses.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the cut override from each used group's Outline and Proportions, both filtered
    /// through SuppliedSide. Groups left with neither field contribute no row. If both flags are
    /// set, objectOnly takes precedence over mixed in choosing the prefix.
    /// </summary>
    private static string CutOverrideClause(
        IReadOnlyList<VideoSourceGroup> groups,
        bool objectOnly = false,
        bool mixed = false)
    {
        var rows = new List<string>();
        foreach (var group in groups)
        {
            if (group.DesignSpec is not { } design || !group.Variants.Any(variant => variant.Used))
            {
                continue;
            }
            var parts = new List<string>();
            Add("outline", design.Outline);
            Add("proportions", design.Proportions);
            if (parts.Count == 0)
            {
                continue;
            }
            var images = group.Variants.Where(variant => variant.Used)
                .SelectMany(variant => variant.SourceImages)
                .Distinct()
                .OrderBy(index => index)
                .ToArray();
            var imageRefs = string.Join("/", images.Select(index => $"@Image{index}"));
            var groupRef = imageRefs.Length == 0 ? group.GroupId : $"{group.GroupId} ({imageRefs} at {group.Position})";
            rows.Add($"{groupRef}: {string.Join("; ", parts)}");

            // A local function that adds to the enclosing group's parts list. A field whose
            // supplied side is empty adds nothing, so a group can carry only an outline or only a
            // proportions entry.
            void Add(string label, string? value)
            {
                var supplied = SuppliedSide(value ?? "");
                if (supplied.Length > 0)
                {
                    parts.Add($"{label} {supplied}");
                }
            }
        }
        // Returns an empty string, with no prefix, when no group has cut data.
        if (rows.Count == 0)
        {
            return "";
        }
        var prefix = objectOnly ? "GARMENT_CUT_OVERRIDE — @Video1 governs action, pose, camera, cuts, timing, scene and light; never the supplied item's shape or cut. The reference is a different original; similar colour or category is not the same item. Keep each supplied item's volume, width, length, depth, opening and surface from its own views, even when wider or larger than the reference. Never resize, reshape or shorten a supplied item to fit the reference; the supplied item wins. Keep the reference performance and motion. Supplied construction — " : mixed
                ? "GARMENT_CUT_OVERRIDE — @Video1 governs action, pose, camera, cuts, timing, scene and light; never the supplied items' shape or cut. The reference shows a different original; similar colour or category is not the same item. Keep each supplied item's volume, width, length, depth, opening, sleeve, rise and drape as its own views show, even when larger or wider than the reference. Never resize, reshape, slim, taper or shorten a supplied item to fit the reference; the supplied item wins. Keep the reference body, hands, pose and motion. Supplied construction — "
                : "GARMENT_CUT_OVERRIDE — @Video1 governs action, pose, camera, cuts, timing, scene and light; never the supplied garments' cut. Keep each supplied item's volume, width, length, rise, sleeve, opening and drape from its own views, even when wider or boxier than @Video1's original. Never slim, taper or shorten a supplied garment to fit the reference; the supplied garment wins. Keep the reference body, pose and motion. Supplied cut — ";
        // Rows are joined with ". " and closed with one final period. A row that already ends with
        // its own period is not possible, because SuppliedSide trims periods.
        return prefix + string.Join(". ", rows) + ".";
    }

    /// <summary>
    /// Emits a fit and surface clause only in Surprise mode when the reference outfit is not
    /// preserved. Tightness is judged from the text of the groups' design fields and the items'
    /// fields, and applies only at worn body positions.
    /// </summary>
    private static string SurfaceFidelityClause(VideoContract contract)
    {
        if (contract.Mode != AIVideoStudio.Core.Models.GenerationMode.Surprise || contract.PreserveReferenceOutfit)
        {
            return "";
        }
        // A group counts as tight when its primary position is worn and any of its non-blank
        // design texts contains a tight-garment word.
        var tightGroups = (contract.ColorGroups ?? Array.Empty<VideoSourceGroup>()).Where(group =>
            IsWornBodyPosition(group.Position)
            && IsTightGarmentText(string.Join(" ", new[]
            {
                group.Design,
                group.DesignSpec?.ItemType,
                group.DesignSpec?.Outline,
                group.DesignSpec?.Proportions,
                group.DesignSpec?.Surface
            }.Where(value => !string.IsNullOrWhiteSpace(value)))))
            .ToArray();
        // Only replace or add items at worn positions qualify. An item that is not tight by its
        // own text still qualifies when it shares a position family with a tight group.
        var tightItems = contract.ItemInventory.Where(item =>
            (item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) || item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase))
            && IsWornBodyPosition(item.Position)
            && (IsTightGarment(item) || tightGroups.Any(group => PositionsOverlap(group.Position, item.Position))))
            .ToArray();
        if (tightItems.Length == 0 && tightGroups.Length == 0)
        {
            return "";
        }
        // Phrases from items are preferred. Groups supply them only when no item qualified.
        // Distinct merges identical phrases, which can turn two items into one singular subject.
        var phrases = tightItems.Length > 0
            ? tightItems.Select(item => SurfacePhraseFor(item.Position, item.SourceImages)).Distinct().ToArray()
            : tightGroups.Select(group => SurfacePhraseFor(PrimaryPosition(group.Position), group.Variants.SelectMany(variant => variant.SourceImages))).Distinct().ToArray();
        var subject = "The " + string.Join(" and ", phrases);
        // Verb and pronouns agree with the phrase count: one phrase gives "keeps ... its ... it",
        // more give "keep ... their ... them".
        var s = phrases.Length == 1 ? "keeps" : "keep";
        var their = phrases.Length == 1 ? "its" : "their";
        var them = phrases.Length == 1 ? "it" : "them";
        return subject + " " + s + " the exact fit, drape, opacity and surface evidenced by " + their + " own source photos: match the source's own ease — where it has ease, keep its soft folds; where it is bodycon, keep it close but smooth and even — never stretch a garment that has ease into a second skin and never make " + them + " more revealing. Do not add anatomical detail, body shading or protruding shapes that are not visible in @Video1 or in those source photos; the wearer keeps @Video1's natural body proportions in every frame, close-up and side angle.";
    }

    private static string SurfacePhraseFor(string position, IEnumerable<int> sourceImages)
    {
        var place = string.IsNullOrWhiteSpace(position) ? "garment" : position.Trim();
        var rows = sourceImages.Distinct().OrderBy(index => index).Select(index => $"@Image{index}").ToArray();
        var item = "supplied " + place + " garment";
        if (rows.Length == 0)
        {
            return item;
        }
        return item + " (" + string.Join(", ", rows) + ")";
    }

    /// <summary>
    /// Only the first listed position is checked, in lower case. Accessory words are tested before
    /// clothing words, so a place matching both counts as not worn. If neither list matches, plain
    /// substring checks on common body and garment terms decide.
    /// </summary>
    private static bool IsWornBodyPosition(string position)
    {
        var place = PrimaryPosition(position).ToLowerInvariant();
        if (place.Length == 0)
        {
            return false;
        }
        if (AccessoryWords.Any(word => Regex.IsMatch(place, @"\b" + Regex.Escape(word) + @"\b")))
        {
            return false;
        }
        if (ClothingWords.Any(word => Regex.IsMatch(place, @"\b" + Regex.Escape(word) + @"\b")))
        {
            return true;
        }
        return place.Contains("upper") || place.Contains("lower") || place.Contains("full body")
            || place.Contains("complete look") || place.Contains("torso") || place.Contains("waist")
            || place.Contains("body") || place.Contains("leg") || place.Contains("top")
            || place.Contains("tank") || place.Contains("camisole") || place.Contains("bodysuit")
            || place.Contains("jumpsuit") || place.Contains("romper") || place.Contains("swimsuit")
            || place.Contains("leggings") || place.Contains("tights");
    }

    /// <summary>
    /// The group side is cut to its primary position and the item side is used whole before mapping
    /// each to a family. An empty group family never overlaps anything, even another empty one.
    /// </summary>
    private static bool PositionsOverlap(string groupPosition, string itemPosition)
    {
        var left = PositionFamily(PrimaryPosition(groupPosition));
        var right = PositionFamily(itemPosition ?? "");
        return left.Length > 0 && left.Equals(right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first non-empty entry split on comma, semicolon or slash, so "upper body, waist"
    /// gives "upper body". Null or blank input gives "".
    /// </summary>
    private static string PrimaryPosition(string position)
    {
        return ((position ?? "").Split([',', ';', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "");
    }

    private static bool IsTightGarment(VideoInventoryItem item)
    {
        return IsTightGarmentText(string.Join(" ", item.Position, item.ItemName, item.Evidence));
    }

    /// <summary>
    /// Words are matched on word boundaries and regardless of case. Blank text is never tight.
    /// </summary>
    private static bool IsTightGarmentText(string text)
    {
        return !string.IsNullOrWhiteSpace(text)
            && TightGarmentWords.Any(word => Regex.IsMatch(text, @"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Two texts are gathered from worn positions. One pools design fields, closures, attachments,
    /// details, surface and inventory evidence for the drawstring check. The other holds only the
    /// closure evidence that decides whether a zipper lock applies.
    /// </summary>
    private static string ZipperClause(VideoContract contract)
    {
        var supplied = new List<string>();
        var evidence = new List<string>();
        foreach (var group in contract.ColorGroups ?? Array.Empty<VideoSourceGroup>())
        {
            if (!group.Variants.Any(variant => variant.Used) || !IsWornBodyPosition(group.Position))
            {
                continue;
            }
            supplied.Add(group.Design ?? "");
            if (group.DesignSpec is { } design)
            {
                supplied.Add(design.Closure ?? "");
                supplied.Add(design.Attachments ?? "");
                supplied.Add(design.Details ?? "");
                supplied.Add(design.Surface ?? "");
                evidence.Add(design.Closure ?? "");
            }
        }
        foreach (var item in contract.ItemInventory)
        {
            if (IsWornBodyPosition(item.Position))
            {
                supplied.Add(item.Evidence ?? "");
            }
        }
        // When no used worn group has closure text, the evidence of worn inventory items stands in
        // for it.
        var evidenceText = string.Join(" ", evidence.Where(text => text.Length > 0));
        if (evidenceText.Length == 0)
        {
            evidenceText = string.Join(" ",
                contract.ItemInventory.Where(item => IsWornBodyPosition(item.Position))
                    .Select(item => item.Evidence ?? ""));
        }
        // No clause is produced unless the evidence mentions a zipper.
        if (!MentionsZipper(evidenceText))
        {
            return "";
        }
        // If the evidence already describes a multi-slider zip, the single-slider lock would
        // contradict it, so nothing is emitted.
        if (Regex.IsMatch(evidenceText, @"two[- ]?way|dual[- ]?slider|double[- ]?slider|two sliders|双向|双头|两个拉头", RegexOptions.IgnoreCase))
        {
            return "";
        }
        var joined = string.Join(" ", supplied.Where(text => text.Length > 0));
        // The lookbehind skips "no drawstring", and the second test rejects any "no/without
        // drawstrings" anywhere in the pooled text. The cord sentence is then appended only when
        // drawstrings are affirmed and never negated.
        var cordClause = Regex.IsMatch(joined, @"(?<!no )drawstrings?(?!\s*(?:or|and)?\s*none)|draw cord|drawcord", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(joined, @"no drawstrings?|without drawstrings?", RegexOptions.IgnoreCase)
            ? " Keep the supplied drawstrings exactly as shown: same count, colour and tips; never add a second pair, extra cords or toggles."
            : "";
        return "ZIPPER_LOCK — the supplied garment's center front zipper is a ONE-WAY, SINGLE-SLIDER zipper: exactly ONE slider and ONE pull, at the top near the collar. The hem end is a closed bottom stop with NO slider, NO pull and NO opening. Never render a two-way or dual-slider zipper, never add a second slider or pull at the hem, and never let the center zip open from the bottom. If @Video1's original garment has a two-way zip, an extra pull or different hardware, the supplied single-slider zip wins." + cordClause;
    }

    /// <summary>
    /// Collects stitched-seam details for each used group. Groups whose details hold no qualifying
    /// seam part are skipped. An empty string is returned when no group qualifies.
    /// </summary>
    private static string SeamClause(IReadOnlyList<VideoSourceGroup> groups)
    {
        var rows = new List<string>();
        foreach (var group in groups)
        {
            if (group.DesignSpec is not { } design || !group.Variants.Any(variant => variant.Used))
            {
                continue;
            }
            // Details are split on commas and semicolons. A part is kept when it holds a seam word
            // and carries neither negation nor emblem, logo or decorative wording. "side seam" is
            // kept, "no side seam" is dropped.
            var seams = PositiveDetails(design.Details).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => SeamWords.Any(word => part.Contains(word, StringComparison.OrdinalIgnoreCase))
                    && !Regex.IsMatch(part, @"\b(?:no|without|plain|absent|none)\b", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(part, @"\b(?:emblem|logo|decorative)\b", RegexOptions.IgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (seams.Length == 0)
            {
                continue;
            }
            var imageIndexes = group.Variants.Where(variant => variant.Used)
                .SelectMany(variant => variant.SourceImages)
                .Distinct()
                .OrderBy(index => index)
                .ToArray();
            var imageRefs = string.Join("/", imageIndexes.Select(index => $"@Image{index}"));
            var groupRef = imageRefs.Length == 0 ? group.GroupId : $"{group.GroupId} ({imageRefs} at {group.Position})";
            rows.Add($"{groupRef}: {string.Join("; ", seams)}");
        }
        if (rows.Count == 0)
        {
            return "";
        }
        return "SEAM_LOCK — structural lines on the supplied garment are stitched construction, not a pressed crease, fold shadow or lighting: " + string.Join(". ", rows) + ". Draw each as a thin continuous stitched line along its full evidenced length, on its own panel and side, with a soft shadow that keeps it readable at video scale, in every frame and angle where that panel is visible; never omit it, shorten it, move it to another panel, or substitute the reference original's pressed crease.";
    }

    /// <summary>
    /// Describes which colour variant each look uses. An empty group list yields an explicit
    /// preserve-the-reference sentence rather than "", while groups with no used colour variant
    /// yield "".
    /// </summary>
    private static string ColorVariantClause(
        IReadOnlyList<VideoSourceGroup> groups,
        IReadOnlyList<VideoColorAssignment> plan)
    {
        if (groups.Count == 0)
        {
            return "COLOR_VARIANT_LOCK: no supplied color variant is assigned; preserve the reference original in every segment.";
        }
        var usedGroups = groups.Where(group => group.IsColorVariantGroup && group.Variants.Any(variant => variant.Used)).ToArray();
        if (usedGroups.Length == 0)
        {
            return "";
        }
        // A choice exists when some group uses more than one variant or any planned look keeps the
        // reference.
        var hasChoice = usedGroups.Any(group => group.Variants.Count(variant => variant.Used) > 1)
            || plan.Any(item => item.PreserveReference);
        // Without a choice, the clause is skipped only when every used group has at most one
        // variant in total. A group with two variants and one used one still gets the lock, so the
        // unused variant is excluded.
        if (!hasChoice && usedGroups.All(group => group.Variants.Count <= 1))
        {
            return "";
        }
        var variantRows = usedGroups.Select(group =>
        {
            var used = group.Variants.Where(variant => variant.Used).ToArray();
            var displayed = used.Length == 0 ? group.Variants.ToArray() : used;
            var options = string.Join(", ", displayed.Select(variant =>
            {
                var refs = string.Join("/", variant.SourceImages.Select(index => $"@Image{index}"));
                return $"{variant.VariantId} ({variant.Color}) from {refs}";
            }));
            return $"{group.GroupId} = one design ({group.Design}) at {group.Position}; variants: {options}";
        });
        // Each plan entry becomes "look -> group/variant", or "look -> preserve the reference
        // original" when PreserveReference is set, in plan order.
        var schedule = plan.Select(item => item.PreserveReference
            ? item.LookId + " -> preserve the reference original"
            : $"{item.LookId} -> {item.GroupId}/{item.VariantId}");
        return "COLOR_VARIANT_LOCK: " + string.Join("; ", variantRows)
            + ". Assigned per segment: " + string.Join("; ", schedule)
            + ". Use only the assigned variant in its segment; never blend variants, rotate colours or add a second same-role item; unused variants must not appear.";
    }
}
