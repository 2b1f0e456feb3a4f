/*
 * Builds the item-inventory, product-instance and base-look sections of a video prompt from
 * VideoInventoryItem rows. InventoryClause first drops weaker duplicate rows. It then writes one
 * sentence per row according to its mode: preserve, add, or any other mode, which is worded as a
 * replacement. After the loop it adds shared sentences for states, unmarked items and worn
 * additions, because those depend on flags gathered across every row. ProductInstanceClause and
 * BaseLookClause return an empty string when nothing applies. BaseLookClause chooses a per-person,
 * sequential or single-look wording from how the replaced rows share source images.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>
    /// Returns the whole inventory text as one string. conciseNonCore shortens rows at non-core
    /// positions, objectMarks changes the mark evidence and the state sentence, and openingWear
    /// selects the opening-wear state sentences. An empty list still yields the two closing
    /// sentences, with a leading space.
    /// </summary>
    static string InventoryClause(
        IReadOnlyList<VideoInventoryItem> items,
        AIVideoStudio.Core.Models.VideoReplacementScope scope,
        bool conciseNonCore = false,
        bool objectMarks = false,
        bool openingWear = false)
    {
        // Rows that agree on trimmed, lower-cased position, the first 16 characters of evidence,
        // and mode count as the same item. Example: "Top", "Red cotton shirt with collar",
        // "replace" gives "top|red cotton shirt|replace".
        static string Signature(VideoInventoryItem w)
            => w.Position.Trim().ToLowerInvariant() + "|"
               + new string((w.Evidence ?? "").Trim().ToLowerInvariant().Take(16).ToArray()) + "|"
               + w.Mode.ToLowerInvariant();
        var inventorySentences = new List<string>();
        // Shared by all rows, so each image index and label pair is listed once in the whole
        // clause, under the first row that reaches it.
        var emittedViews = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each signature to its longest evidence length. Rows with blank evidence are left
        // out, which is harmless because the lookup at the skip test is short-circuited for them.
        var strongest = items.Where(item => !string.IsNullOrWhiteSpace(item.Evidence))
            .GroupBy(Signature)
            .ToDictionary(group => group.Key, group => group.Max(item => item.Evidence.Length));
        // Set only by full-detail rows inside the loop, then turned into one shared sentence each
        // after it.
        bool stateClause = false, noMarkClause = false;
        // Counts replace and add rows before duplicates are skipped, including concise ones. Three
        // or more switch every full-detail row to short wording and put one general rule at the
        // front.
        bool replaceRows = items.Count(item => item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) || item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase)) >= 3;
        foreach (var item in items)
        {
            string sameWork = Signature(item);
            // Skips a row whose evidence is shorter than the longest for its signature. Example:
            // two matching rows with evidence lengths 40 and 25 keep only the 40 one. Rows that
            // tie on length are all kept.
            if (!string.IsNullOrWhiteSpace(item.Evidence) && item.Evidence.Length < strongest[sameWork]) continue;
            string images = string.Join(", ", item.SourceImages.Select(index => "@Image" + index));
            var views = new List<string>();
            foreach (var view in item.SourceViews)
            {
                string label = CleanViewLabel(view.View);
                // Empty labels are dropped, and HashSet.Add returns false for a pair already
                // listed, so that pair is not repeated.
                if (label.Length > 0 && emittedViews.Add($"{view.ImageIndex}|{label}")) views.Add($"@Image{view.ImageIndex} is {label}");
            }
            string viewClause = views.Count == 0 ? "" : " Source views: " + string.Join("; ", views) + ".";
            string evidence = RemoveLogoMention(TrimAccessoryPhrases(item.Evidence));
            // Mark wording is stripped from the appearance text only for rows that carry their own
            // Marks.
            if (!string.IsNullOrWhiteSpace(item.Marks)) evidence = RemoveAnyMarkMention(evidence);
            // Trailing periods are trimmed before one is added, so "Blue denim." and "Blue denim"
            // both end as "Blue denim.".
            string evidenceClause = string.IsNullOrWhiteSpace(evidence)
                ? ""
                : " Source appearance: " + evidence.TrimEnd('.') + ".";
            if (item.Mode.Equals("preserve", StringComparison.OrdinalIgnoreCase))
            {
                // A preserve row at a position that another row replaces or adds to (position
                // compared case-insensitively) becomes a note that it is not worn, instead of a
                // keep instruction.
                if (items.Any(other => other != item
                    && other.Position.Equals(item.Position, StringComparison.OrdinalIgnoreCase)
                    && (other.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)
                        || other.Mode.Equals("add", StringComparison.OrdinalIgnoreCase))))
                    inventorySentences.Add(images + " also shows a " + item.Position + " item; that position is supplied by the other item above, so this one is not worn once that item is on.");
                else
                {
                    // SelectedItemsOnly and WholeLook blame the task. Every other scope says that
                    // the scope excludes the position.
                    string reason = scope is AIVideoStudio.Core.Models.VideoReplacementScope.SelectedItemsOnly or AIVideoStudio.Core.Models.VideoReplacementScope.WholeLook ? "this supplied item is not being replaced in this task" : "the selected replacement scope excludes that position";
                    inventorySentences.Add($"{images} supplies the {item.Position} item, but {reason}: keep the reference person's {item.Position} item exactly as @Video1 shows it, on every frame from the first to the last; do not replace, recolor, restyle or remove it from the supplied image, and never switch it later in the clip. The supplied source is evidence for other positions only.");
                }
            }
            else if (conciseNonCore && !IsCorePosition(item.Position))
            {
                // Concise rows omit views, evidence, marks and states, so they never set
                // stateClause or noMarkClause. Any mode other than add gets the replacement
                // wording here.
                var how = item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase)
                    ? "as an addition; add it at its evidenced position and function"
                    : $"as shown; keep it one-to-one at that position; the reference original must not remain after the replacement";
                inventorySentences.Add($"{images} supplies the {item.Position} item {how}.");
            }
            else
            {
                // MarkEvidence gets objectMarks, so object rows can word their marks differently
                // from apparel.
                string marks = MarkEvidence(item, objectMarks);
                // The generic no-mark sentence is dropped per row and appended once after the
                // loop, so it does not repeat for every unmarked item.
                if (marks == NoMarkSentence) { marks = ""; noMarkClause = true; }
                if (item.States is { Count: > 0 }) stateClause = true;
                string stateCoverage = "";
                // Only "add" takes the addition wording. Every other mode that reaches this
                // branch, not only "replace", is worded as a one-to-one replacement.
                if (item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase))
                    inventorySentences.Add(replaceRows
                        ? $"{images} supplies the {item.Position} item as an addition.{viewClause}{evidenceClause}{marks}{stateCoverage}"
                        : $"{images} supplies the {item.Position} item as an addition; add it at its evidenced position and function instead of replacing an original.{viewClause}{evidenceClause}{marks}{stateCoverage}");
                else
                    inventorySentences.Add(replaceRows
                        ? $"{images} supplies the {item.Position} item as the replacement.{viewClause}{evidenceClause}{marks}{stateCoverage}"
                        : $"{images} supplies the {item.Position} item; replace the reference {item.Position} item one-to-one. The reference original at this position must not remain after the replacement.{viewClause}{evidenceClause}{marks}{stateCoverage}");
            }
        }
        // Inserted at index 0 so the general rule precedes the shortened row sentences that rely
        // on it.
        if (replaceRows) inventorySentences.Insert(0, "Every replacement row replaces the reference item at that position one-to-one; the reference original at this position must not remain after the replacement. Every addition row is added at its evidenced position and function instead of replacing an original.");
        if (stateClause)
        {
            // Exactly one state sentence is picked, in this priority: objectMarks, then
            // openingWear with a display hold, then openingWear alone, then put-on plus display,
            // display only, put-on only, and finally the default. The Any checks scan every item,
            // including rows skipped as duplicates.
            inventorySentences.Add(objectMarks
                ? "Its held, presented, placed, opened or stored state follows @Video1 exactly for every item above: never earlier, later or inverted."
                : (openingWear && items.Any(IsHeldDisplayItem))
                ? "Its worn/held state follows @Video1 exactly for every item above: the supplied 01 main-slot item is worn on the body from the first frame, and a held beat shows a second copy of the same supplied design in the hands, not a reason to take it off."
                : openingWear
                ? "Its worn/held state follows @Video1 exactly for every item above: the supplied 01 main-slot item is worn on the body from the first frame to the last; any garment held at a later beat is the reference's own item, and the supplied design stays on the body."
                : (items.Any(IsHeldPutOnItem) && items.Any(IsHeldDisplayItem))
                ? "Its worn/held state follows @Video1 exactly for every item above: an item that is put on is shown in the hands before its first worn beat and is worn on the body from that beat onward, replacing the reference original at that position; a later display hold of the same supplied item is a second copy of that design, not a reason to take it off."
                : items.Any(IsHeldDisplayItem)
                ? "Its worn/held state follows @Video1 exactly for every item above: the supplied item is worn on the body whenever @Video1 wears that position, and a display hold of the same supplied item is a second copy of that design, not a reason to take it off."
                : items.Any(IsHeldPutOnItem)
                ? "Its worn/held state follows @Video1 exactly for every item above: the supplied item is shown in the hands during its held beat and is worn on the body from its first worn beat onward, replacing the reference original at that position."
                : "Its worn/held state follows @Video1 exactly for every item above: worn when the reference wears it, held when the reference holds it, and never both at once.");
        }
        // Collects add rows at positions that are not held or placed and have no states. Distinct
        // is case-insensitive and keeps the first spelling, so "Hat" and "hat" appear once.
        string[] acrossWornWindow = [.. items
            .Where(item => item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase)
                && !IsHeldOrPlaced(item.Position)
                && item.States is not { Count: > 0 })
            .Select(item => item.Position)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        // These additions have no state beats, so they are pinned to the first frame.
        if (acrossWornWindow.Length > 0)
            inventorySentences.Add($"A supplied addition at a worn position ({string.Join(", ", acrossWornWindow)}) is worn from the first frame; never wait for a reference pick-up beat to put it on.");
        if (noMarkClause)
            inventorySentences.Add($"For any item above with no listed mark:{NoMarkSentence}");
        // The two closing sentences are always appended, whatever the rows contain, so the
        // inventory is the last word on positions.
        return string.Join(" ", inventorySentences)
            + " Every position marked replace is complete: the supplied item is the only item at that position, and no reference underlayer or inner layer of any kind — sock, stocking, tight, shoe, short, underwear, undershirt, tank or base layer — remains under, over or inside it."
            + " The item inventory overrides any earlier body-position wording.";
    }

    static string ProductInstanceClause(VideoContract contract)
    {
        // Asks that every visible instance of a replaced product be the supplied one.
        // Fires only when a replaced item exists and the contract is object-only or
        // a replaced item is a held or placed object rather than apparel.
        var replaced = contract.ItemInventory.Where(item => item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(item.Position)).ToArray();
        // No replaced row with a position means there is no product to cover.
        if (replaced.Length == 0) return "";
        // Position and evidence are tested together. A null Evidence concatenates as empty text,
        // so only the position is judged in that case.
        bool objectInventory = replaced.Any(item => IsHeldOrPlaced(item.Position) && !LooksLikeApparel(item.Position + " " + item.Evidence));
        // Either condition is enough: an object-only contract, or at least one replaced row that
        // is a held or placed non-apparel object.
        if (!ObjectOnly(contract) && !objectInventory) return "";
        return "PRODUCT_INSTANCE_COVERAGE — every visible instance of a replaced product is the supplied product, wherever the reference puts it: in the hands, inside a box, on a tray, on a table or in a display. Keep @Video1's count, arrangement, action and camera; change only the product's design, label, lid, colour and surface. The reference product may not appear in any frame, including the last, and must not come back when the item is put down, re-arranged, opened or presented on a tray. Unrelated products and scene props (bottles, decorations, furniture) stay exactly as @Video1 shows them.";
    }
    /// <summary>
    /// Looks only at rows flagged BaseLook. Returns an empty string when there are none, or only
    /// the additions sentence when no row replaces anything.
    /// </summary>
    static string BaseLookClause(IReadOnlyList<VideoInventoryItem> items, bool group = false, IReadOnlyList<VideoSourceGroup>? groups = null, IReadOnlyList<VideoColorAssignment>? colorPlan = null)
    {
        var replacements = items.Where(item => item.BaseLook && item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)).ToArray();
        var additions = items.Where(item => item.BaseLook && item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Added only when a replaced base-look row sits at a leg or foot position. It is spliced
        // into whichever look wording is returned.
        var footwearLock = replacements.Any(item => IsLegOrFootPosition(item.Position))
            ? "FOOTWEAR LOCK — whenever the feet or lower legs are visible, the supplied footwear/legwear is worn; the reference socks/shoes must not remain in any frame. If the crop hides the feet, keep them out of frame; never pull back to show the reference shoes. "
            : "";
        // Lists additions grouped by source image in ascending order, with distinct positions per
        // image. Example: hat on image 2 and bag on images 2 and 3 gives "@Image2: hat, bag;
        // @Image3: bag". The trailing ". " lets it sit between sentences.
        string AddedSentence(IReadOnlyList<VideoInventoryItem> added)
        {
            if (added.Count == 0) return "";
            return "The same look also includes these supplied additions, worn from the first frame: " + string.Join("; ", added
                .SelectMany(item => item.SourceImages.Distinct().Select(index => new { index, item }))
                .OrderBy(pair => pair.index)
                .GroupBy(pair => pair.index)
                .Select(grouping => $"@Image{grouping.Key}: {string.Join(", ", grouping.Select(pair => pair.item.Position).Distinct())}")) + ". ";
        }
        // This early return is required: the Aggregate below throws on an empty sequence, so
        // replacements must hold at least one row.
        if (replacements.Length == 0)
        {
            // Additions-only look: only the additions sentence is emitted.
            if (additions.Length > 0) return AddedSentence(additions).Trim();
            return "";
        }
        if (group)
        {
            // Groups replaced rows by each distinct source image. A row bound to two images is
            // listed under both people.
            var grouped = replacements.SelectMany(item => item.SourceImages.Distinct().Select(index => new { index, item }))
                .OrderBy(pair => pair.index).GroupBy(pair => pair.index).ToArray();
            // The per-person wording needs at least two images. With one, group mode falls through
            // to the wordings below.
            if (grouped.Length >= 2)
            {
                string people = string.Join(" ", grouped.Select(person =>
                {
                    string positions = string.Join(", ", person.Select(pair => pair.item.Position).Distinct());
                    return $"@Image{person.Key} shows one complete person wearing a complete look, and that whole look is supplied for the person bound to @Image{person.Key}: {positions}.";
                }));
                return people + " From the first frame each of those people wears their own entire look together, replacing the reference's own item at every one of their positions at once. Never keep a reference person's early outfit at a position their look covers, never pair one person's base-look piece with a reference original at another position, and never let one person switch back to the reference outfit later in the clip. Items uploaded separately on top of a base look enter only at their own beats, as ITEM_INVENTORY states them: never replace a base-look piece with a separately selected item at frame 0. Once a separately supplied item is put on, it stays worn until @Video1 itself takes it off or changes that position: never revert to an earlier base-look item, to the reference original or to a bare state. " + footwearLock + AddedSentence(additions) + "The look photo's background, street, wall, floor, props and lighting are not part of the look; keep @Video1's scene and light in every frame.";
            }
        }
        // Intersects the source-image sets of every replaced row. Example: {1,2} and {2,3} give
        // {2}. The first set, a fresh copy from ToHashSet, is mutated in place.
        var sharedPeople = replacements.Select(item => item.SourceImages.ToHashSet()).Aggregate((left, right) => { left.IntersectWith(right); return left; });
        var bindings = replacements.SelectMany(item => item.SourceImages.Distinct().Select(index => (index, item)))
            .OrderBy(pair => pair.index).GroupBy(pair => pair.index).ToArray();
        // Sequential looks need no image shared by all rows, at least two images, and
        // SequentialLooks to agree given the groups and colour plan.
        if (sharedPeople.Count == 0 && bindings.Length >= 2 && SequentialLooks(bindings, groups, colorPlan))
        {
            // PhotoPositionsLabel supplies each photo's position list, unlike the plain join used
            // in the other wordings.
            string looks = string.Join(" ", bindings.Select(photo => $"@Image{photo.Key} shows one complete look: {PhotoPositionsLabel(photo)}."));
            return looks + " The looks are worn one after the other, each during its own reference phase, as the reference changes outfit; within a phase never pair one look's piece with another look's or with a reference original, and never wear both looks at once. Never keep the reference's own outfit at a position a look covers, and never switch back to the reference outfit later in the clip. The supplied look is still worn in the final second and on the last frame: never revert, blend or cut back to @Video1's original outfit at the end, including after the last turn, cut or camera move. The reference's final frame is not a preserve instruction. Once a supplied item is put on, it stays worn until @Video1 itself takes it off or changes that position: never revert to a reference original or to a bare state. " + (additions.Length == 0 ? "" : " Each look also includes its supplied additions, worn whenever that look is worn: " + string.Join("; ", additions.SelectMany(item => item.SourceImages.Distinct().Select(index => new { index, item })).OrderBy(pair => pair.index).GroupBy(pair => pair.index).Select(entry => $"@Image{entry.Key}: " + string.Join(", ", entry.Select(pair => pair.item.Position).Distinct()))) + ". ") + footwearLock + "The look photos' background, street, wall, floor, props and lighting are not part of the looks; keep @Video1's scene and light in every frame.";
        }
        // Cites only the images every replaced row shares, or, if none are shared, every distinct
        // image sorted ascending.
        string[] indexes = sharedPeople.Count > 0
            ? sharedPeople.OrderBy(index => index).Select(index => "@Image" + index)
                .ToArray()
            : replacements.SelectMany(item => item.SourceImages).Distinct().OrderBy(index => index).Select(index => "@Image" + index)
                .ToArray();
        string positions = string.Join(", ", replacements.Select(item => item.Position).Distinct());
        // Example: shared {1} gives "@Image1 shows". Nothing shared with images 1 and 3 gives
        // "@Image1 and @Image3 show".
        string names = indexes.Length == 1 ? indexes[0] : string.Join(" and ", indexes);
        string verb = indexes.Length == 1 ? "shows" : "show";
        return $"{names} {verb} one complete person wearing a complete look, and that whole look is supplied: {positions}. "
            + "Never keep the reference's early outfit at a position this look covers, never pair one base-look piece with a reference original at another position, and never switch back to the reference outfit later in the clip. The supplied look is still worn in the final second and on the last frame: never revert, blend or cut back to @Video1's original outfit at the end, including after the last turn, cut or camera move. The reference's final frame is not a preserve instruction. Once a separately supplied item is put on, it stays worn until @Video1 itself takes it off or changes that position: never revert to an earlier base-look item, to the reference original or to a bare state. " + footwearLock + AddedSentence(additions) + "The look photo's background, street, wall, floor, props and lighting are not part of the look; keep @Video1's scene and light in every frame.";
    }
}
