/*
 * Builds the English edit prompt for a multi-image outfit swap onto the person in @Video1, or
 * returns null whenever the coverage signals cannot support a plan the prompt could state
 * consistently. Build first maps image slots (optional identity image, then look images, then
 * product images), then decides which body positions the look replaces. It then normalises the
 * add-ons and matches put-on add-ons to timeline plans. From these it collects the garment names
 * to drop and the names to keep, and appends sentences in a fixed order. The finished text is then
 * checked for length and image references. Replaces, TrackOf, PutOnMode and IsPutOnRole are shared
 * with HardCuts and PutOnModes, so those summaries classify add-ons the same way.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 真实看货门1-B 的多图 prompt 模板，纯函数 -> 单独可测。
/// 只有当 coverage 提供了可信的多图覆盖信号时才构造，否则返回 null，调用方走旧模板。
/// </summary>
public static class LookCoveragePromptBuilder
{
    /// <summary>
    /// 超过这个长度的 prompt 不发，返回 null 走默认路径。
    /// </summary>
    public const int MaxPromptChars = 20_000;

    public static string? Build(
        LookCoverage coverage,
        int outfitCount,
        int productCount,
        bool hasIdentity,
        bool preserveReferenceIdentity,
        IReadOnlyList<string>? explicitRemovalLabels = null,
        IReadOnlyList<LookTimelineBeat>? timeline = null,
        IReadOnlyList<LookLowerBodyItem>? lowerBodyItems = null,
        double? cutSeconds = null,
        double timelineStep = 0.5)
    {
        // With no look image there is nothing to swap, and baseRefs below would be empty.
        if (outfitCount <= 0) return null;
        // 安全边际底线：模型没给出足够置信的签名时，宁可走默认路径也不要乱写多图覆盖计划（绝不宁滥）
        // 同理：板状/拼贴参考的数量、次序与层叠关系不可见，禁写多图覆盖计划
        if (!coverage.IsHighConfidence || !coverage.IsWornSinglePerson) return null;
        // Boards and collages fail here even when the earlier high-confidence and single-person
        // checks passed.
        if (coverage.IsFlatOrBoard || coverage.IsMontageOrCollage) return null;
        // 真实看货门1-B 仍只换衣服一项：family 非衣服（鞋包等）派了多图覆盖计划就跑偏了，禁写（绝不宁滥）。
        if (!string.Equals(coverage.OutfitFamily, "apparel", StringComparison.OrdinalIgnoreCase)) return null;

        // Worked example: with hasIdentity true, outfitCount 2 and productCount 1, the look images
        // are @Image2–@Image3, products start at 4, and totalImages is 4. Without identity the
        // same counts give look images 1–2, product start 3 and total 3.
        var outfitStart = hasIdentity ? 2 : 1;
        var outfitEnd = hasIdentity ? outfitCount + 1 : outfitCount;
        var productStart = outfitEnd + 1;
        var totalImages = (hasIdentity ? 1 : 0) + outfitCount + productCount;

        // Uses the overload that also treats a waistband read on a look image as evidence that the
        // lower body is replaced.
        var (upperReplace, lowerReplace) = Replaces(coverage, lowerBodyItems, outfitStart, outfitEnd);
        if (!upperReplace && !lowerReplace) return null; // 上下都不替换就无覆盖意义

        // With the example above this gives "@Image2 and @Image3". The grammar helpers below
        // switch between singular and plural wording so that the sentences agree with one look
        // image or several.
        var baseRefs = string.Join(" and ", Enumerable.Range(outfitStart, outfitCount).Select(i => $"@Image{i}"));
        var one = outfitCount == 1;
        var be = one ? "is" : "are";
        var them = one ? "it" : "them";
        // With a single look image the possessive names the image itself, e.g. "@Image2's".
        var their = one ? $"{baseRefs}'s" : "their";

        // Legs and footwear are listed as replaced only from the coverage flags. They never decide
        // whether a swap happens at all.
        var replacedPositions = new List<string>();
        if (upperReplace) replacedPositions.Add("upper body");
        if (lowerReplace) replacedPositions.Add("lower body");
        if (coverage.Legs) replacedPositions.Add("legs");
        if (coverage.Footwear) replacedPositions.Add("footwear");

        // Normalises each add-on role to lower case with '-' turned into '_'. Headphone spellings
        // are checked first, so a non-wearable "earbuds" still becomes "headphones". Any other
        // non-wearable role, or "unknown"/"goods", becomes "accessory". Only the first add-on per
        // normalised role survives DistinctBy.
        var requestedAddOns = coverage.AddOns.Where(a => !string.IsNullOrWhiteSpace(a.Role))
            .Select(a =>
            {
                var role = a.Role.Trim().ToLowerInvariant().Replace('-', '_');
                role = role is "headphone" or "earphone" or "earphones" or "earbud" or "earbuds" ? "headphones"
                    : !a.Wearable || role is "unknown" or "goods" ? "accessory"
                    : role;
                return new LookCoverageAddOn(role, a.ImageIndex, a.ContainsPerson, a.Wearable, a.ReferenceAction, a.OverLook);
            })
            .DistinctBy(a => a.Role, StringComparer.OrdinalIgnoreCase).ToArray();
        // Product images that map to no usable add-on role would be unexplained in the prompt, so
        // the plan is refused.
        if (productCount > 0 && requestedAddOns.Length == 0) return null;
        // Every add-on must point at a product slot, i.e. productStart..totalImages, never at the
        // identity image or a look image.
        if (requestedAddOns.Any(a => a.ImageIndex < productStart || a.ImageIndex > totalImages)) return null;
        if (requestedAddOns.Count(a => a.Role.Equals("outer", StringComparison.OrdinalIgnoreCase)) > 1) return null;
        if (requestedAddOns.Count(a => a.Role.Equals("carried bag", StringComparison.OrdinalIgnoreCase)) > 1) return null;
        if (requestedAddOns.Count(a => a.Role.Equals("headwear", StringComparison.OrdinalIgnoreCase)) > 1) return null;

        // replacedRoles collects every position whose reference item is considered OLD. A supplied
        // headwear or bag add-on replaces that slot. An outer add-on counts as replacing the upper
        // body.
        var replacedRoles = new HashSet<string>(replacedPositions, StringComparer.OrdinalIgnoreCase);
        var addOnRoles = requestedAddOns.Select(a => a.Role).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (addOnRoles.Contains("headwear")) replacedRoles.Add("headwear");
        if (addOnRoles.Contains("carried bag")) replacedRoles.Add("carried bag");
        if (addOnRoles.Contains("outer")) replacedRoles.Add("upper body");
        // Put-ons are add-ons that the reference is seen holding up and then putting on. Only
        // lower body, upper body and outer qualify.
        var putOns = requestedAddOns.Where(a => a.ReferenceAction == "held_up_then_put_on" && IsPutOnRole(a.Role))
            .ToList();
        // 安全门：同一条穿搭动作轨里两件穿上（外套+内搭等）表达不了，禁写该计划，绝不宁滥
        var putOnByPosition = new Dictionary<string, LookCoverageAddOn>(StringComparer.OrdinalIgnoreCase);
        // TrackOf maps outer to upper body, so an outer put-on plus an upper-body put-on collide
        // on the same key, and TryAdd failing returns null.
        foreach (var item in putOns)
            if (!putOnByPosition.TryAdd(TrackOf(item.Role), item)) return null;

        var putOnPlans = new Dictionary<string, LookPutOnPlan>(StringComparer.OrdinalIgnoreCase);
        // The removed-item words are computed once and attached to every put-on plan, so timeline
        // captions can use them.
        var removedWords = VideoAccessoryRemoval.CaptionWords(VideoAccessoryRemoval.PromptRemovalLabels(explicitRemovalLabels));
        // Iterates over a copy because missing plans remove items from putOns inside the loop.
        foreach (var item in putOns.ToArray())
        {
            // Looks up the put-on moment for this track in the timeline, e.g. "upper_body" for an
            // outer layer.
            var plan = LookTimelineProbe.PutOn(timeline, TrackPosition(item.Role));
            if (plan == null)
            {
                // Only an outer layer may lose its plan. It then stays a plain add-on, described
                // later by its worn condition instead of a put-on timeline. Any other put-on
                // without a plan makes the whole prompt null.
                if (item.Role != "outer") return null;
                putOns.Remove(item);
                putOnByPosition.Remove(TrackOf(item.Role));
                continue;
            }

            // After this loop every item left in putOns has an entry in putOnPlans, which later
            // direct lookups by role depend on.
            putOnPlans[item.Role] = plan with { RemovedWords = removedWords };
        }

        var reference = coverage.NamedReferenceItems;
        // Old names are the reference's named items at replaced positions. Positions that a put-on
        // covers are skipped, because that garment is handled by the put-on sentences instead.
        var oldNames = reference.Where(i => replacedRoles.Contains(PositionName(i.Position)))
            .Where(i => !putOnByPosition.ContainsKey(PositionName(i.Position)))
            .Select(i => i.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Keys use underscores, e.g. "lower body" becomes "lower_body", to match timeline
        // positions.
        var replacedPositionKeys = replacedPositions.Where(p => !putOnByPosition.ContainsKey(p))
            .Select(PositionKeyPrefix).ToArray();
        foreach (var position in replacedPositionKeys)
        {
            // When the reference already names an item at this position, the first timeline run is
            // taken as that item and skipped. Names from later runs are added unless SameGarment
            // matches one already listed. Example: reference names "jeans"; runs are [jeans] then
            // [shorts]; only "shorts" is added.
            var runs = ReferenceTimelineReading.Runs(timeline, position);
            var namedInReference = reference.Any(i => replacedRoles.Contains(PositionName(i.Position))
                && !putOnByPosition.ContainsKey(PositionName(i.Position))
                && PositionKeyPrefix(PositionName(i.Position)) == position);
            foreach (var name in (namedInReference ? runs.Skip(1) : runs).SelectMany(run => run.Names))
            {
                if (oldNames.Any(old => LookTimelineProbe.SameGarment(old, name))) continue;
                oldNames.Add(name);
            }
        }
        var laterLooks = ReferenceTimelineReading.LaterLooks(timeline, replacedPositionKeys).ToList();
        // Without any specific name, generic nouns such as "upper-body garment" or "shoes" stand
        // in, so the OLD sentence still names what to drop.
        if (oldNames.Count == 0)
            oldNames.AddRange(replacedPositions.Where(p => !putOnByPosition.ContainsKey(p)).Select(GenericNoun));

        var removals = VideoAccessoryRemoval.PromptRemovalLabels(explicitRemovalLabels);
        // lookKinds are the accessory kinds the look itself brings, e.g. "bag" or "hat". They are
        // used below to stop keeping reference items of the same kind.
        var (lookKinds, lookNames) = LookAccessories(coverage, removals, addOnRoles);

        // Kept items are reference items at positions not replaced, that no removal label names,
        // and whose kind the look does not supply.
        var keepNames = reference.Where(i => !replacedRoles.Contains(PositionName(i.Position)))
            .Where(i => !VideoAccessoryRemoval.NamesRemovedItem(i.Name, i.Position, removals)
                && !lookKinds.Any(kind => VideoAccessoryRemoval.NamesRemovedItem(i.Name, PositionName(i.Position), new[] { kind })))
            .Select(i => i.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When nothing specific is kept and no bag add-on exists, generic "carried bag" and
        // "jewelry" are kept. Each is added only if the look brings no item of that kind.
        if (keepNames.Count == 0 && !addOnRoles.Contains("carried bag"))
        {
            if (!lookKinds.Contains("bag", StringComparer.OrdinalIgnoreCase)) keepNames.Add("carried bag");
            if (!lookKinds.Any(kind => kind is "necklace" or "earrings" or "bracelet" or "watch" or "ring")) keepNames.Add("jewelry");
        }
        static string Refs(IEnumerable<LookCoverageAddOn> items) => Join(items.Select(a => $"@Image{a.ImageIndex}"));
        var timelineChanges = new List<string>();
        // Decides whether the identity head sentence must let headwear follow the reference.
        var followsHeadwear = reference.Any(i => PositionName(i.Position) == "headwear" && keepNames.Contains(i.Name));
        var bagFromReference = false;
        // Only runs with a non-empty timeline. Headwear and carried bag are skipped when they are
        // replaced, when the look supplies that kind, or when a removal names them. Otherwise the
        // names worn across the timeline are kept, and the video's change points are described.
        if (timeline is { Count: > 0 })
            foreach (var position in new[] { "headwear", "carried_bag" })
            {
                var role = PositionName(position);
                if (replacedRoles.Contains(role)
                    || lookKinds.Any(kind => VideoAccessoryRemoval.NamesRemovedItem("", role, new[] { kind }))
                    || VideoAccessoryRemoval.NamesRemovedItem(role, removals))
                    continue;
                // Any run at either position, headwear included, sets this flag. The flag later
                // adds the "follow @Video1 frame by frame" sentence.
                if (ReferenceTimelineReading.Runs(timeline, position).Count > 0) bagFromReference = true;
                foreach (var name in ReferenceTimelineReading.WornAcross(timeline, new[] { position }))
                {
                    if (keepNames.Any(kept => ReferenceTimelineReading.SameItem(kept, name))
                        || VideoAccessoryRemoval.NamesRemovedItem(name, role, removals))
                        continue;
                    keepNames.Add(name);
                    if (position == "headwear") followsHeadwear = true;
                    // A specific bag name from the timeline replaces the generic "carried bag"
                    // placeholder added earlier.
                    if (position == "carried_bag") keepNames.Remove("carried bag");
                }

                var change = ReferenceTimelineReading.ChangeText(timeline, timelineStep, position);
                if (change != null) timelineChanges.Add(change);
            }
        // Only in a partial swap without put-ons, the positions the look leaves alone get a
        // generic noun when no named reference item there is kept. This makes the prompt say
        // explicitly that they stay.
        if (!(upperReplace && lowerReplace) && putOns.Count == 0)
            foreach (var position in new[] { "upper body", "lower body", "legs", "footwear" })
                if (!replacedRoles.Contains(position) && !putOnByPosition.ContainsKey(position)
                    && !reference.Any(i => PositionName(i.Position) == position && keepNames.Contains(i.Name)))
                    keepNames.Add(GenericNoun(position));

        // A second removal filter is needed because names from the timeline and the generic nouns
        // were added after the first filter.
        keepNames = keepNames.Where(name => !VideoAccessoryRemoval.NamesRemovedItem(name, removals)).ToList();
        // A custom removal label that cannot be translated makes every kept item uncertain. All
        // keep and follow instructions are therefore dropped rather than risk keeping something
        // the customer asked to remove.
        if (VideoAccessoryRemoval.HasUntranslatableCustom(explicitRemovalLabels))
        {
            keepNames.Clear();
            timelineChanges.Clear();
            followsHeadwear = false;
            bagFromReference = false;
        }

        // Hard-cut is only valid when exactly one second garment swaps onto the same worn person.
        var overOnly = putOns.Where(a => !HardCutsThere(a) && LookWearsAt(a.Role)).ToArray();
        // A hard cut is a put-on on a track the look already wears, without OverLook. Two of them
        // cannot both be Garment B.
        var hardCut = putOns.Where(HardCutsThere).ToArray();
        if (hardCut.Length > 1) return null;

        var lines = new List<string> { "Edit @Video1." };
        lines.Add(LookIdentityPrompt.Head(hasIdentity, preserveReferenceIdentity, followsHeadwear, ""));
        // partialSwap means the look replaces only the upper or only the lower body, with no
        // put-on or cut involved.
        var partialSwap = !(upperReplace && lowerReplace) && putOns.Count == 0 && hardCut.Length == 0;
        var cutAddOn = hardCut.Length == 0 ? null : hardCut[0];
        // Names for Garment A/B are only looked up for a lower-body cut. An upper-body or outer
        // cut falls back to the generic noun.
        var cutNames = cutAddOn == null || TrackOf(cutAddOn.Role) == "upper body"
            ? ((string?)null, (string?)null)
            : LookNamesAtCut(cutAddOn.ImageIndex);
        // The indexer cannot miss here, because every remaining put-on received a plan above.
        var cutPlan = cutAddOn == null ? null : putOnPlans[cutAddOn.Role];
        // In cut mode the body and camera lock is stated this early. The final clothing sentence
        // then leaves it out.
        if (cutAddOn != null)
            lines.Add("Keep @Video1's body, pose, actions, camera, cuts, timing, scene and light unchanged. "
                + "Every cut of @Video1 stays exactly where it is.");
        // There are three opening variants. Partial swap names only the replaced garment groups. A
        // full swap takes the whole outfit. Cut mode introduces Garment A (the look's own garment)
        // and Garment B (the product) for the outfit change.
        lines.Add(cutAddOn == null
            ? partialSwap
                ? $"Replace the reference person's {Nouns(replacedPositions)} with the {Nouns(replacedPositions)} worn by the person in {baseRefs}. "
                    + $"{baseRefs} {be} clothing evidence only, never an identity source. "
                    + $"{baseRefs} {be} one look, but only its {Nouns(replacedPositions)} replace something: "
                    + $"take every {(replacedPositions.Count == 1 ? Noun(replacedPositions[0]).TrimEnd('s') : "garment")} "
                    + "visible there together; never split, merge, omit or substitute any piece."
                : $"Replace the reference person's complete outfit with the complete outfit worn by the person in {baseRefs}. "
                    + $"{baseRefs} {be} clothing evidence only, never an identity source. "
                    + $"{baseRefs} {be} one complete look: "
                    + "take every garment, legwear and shoe visible on its person together as a single outfit; never split, merge, omit or substitute any piece."
            : $"Replace the reference person's outfit with the look worn by the person in {baseRefs}, with one change over time: "
                + $"at the {LookNameRole()} the person starts in the look's {CutGarmentNoun()} and changes into the "
                + $"supplied garment at the cut described below. {baseRefs} {be} clothing evidence only, never an identity source. "
                + $"TWO {CutGarmentNoun().ToUpperInvariant()}S. Garment A is {LookNameA()}. Garment B is {LookNameB()}. "
                + "They are two different garments even where they look alike, and this is an outfit-change video: "
                + "the person starts in Garment A and changes into Garment B.");
        if (!coverage.HeadVisible)
            lines.Add($"{baseRefs} {be} intentionally headless: never infer a head or face from {them}; head presence follows @Video1.");
        // In cut mode the sentence speaks of "the rest of the look", since the cut position is
        // described separately. The singular "is" applies only when legs or footwear is the sole
        // replaced position.
        var whatLookWears = cutAddOn != null
            ? $"The rest of the look from {baseRefs} is worn in every frame from the first to the last"
            : partialSwap
                ? $"The {Nouns(replacedPositions)} from {baseRefs} {(replacedPositions.Count == 1 && replacedPositions[0] is "legs" or "footwear" ? "is" : "are")} worn in every frame from the first to the last"
                : $"The complete outfit from {baseRefs} is worn in every frame from the first to the last";
        // Example: one over-the-look put-on at @Image4 adds ", and @Image4 goes on over it at the
        // put-on described below".
        if (overOnly.Length > 0) whatLookWears += $", and {Refs(overOnly)} {(overOnly.Length == 1 ? "goes" : "go")} on over it at the put-on described below";
        // The OLD clause lists oldNames. The removal wording then depends on the mode: replaced
        // positions only, all reference garments, or every garment other than the put-on ones.
        lines.Add($"{whatLookWears}"
            + (oldNames.Count > 0
                ? $"; the reference's {Join(oldNames)} {(oldNames.Count == 1 ? "is" : "are")} OLD and must not appear in any frame. "
                : ". ")
            + (partialSwap
            ? "The reference garments at the replaced positions are OLD: remove them completely, including every attached "
                + "component — shoulder epaulettes, shoulder tabs, zippers, snaps, buttons, quilting, pockets, cuffs, trims "
                + "and hardware. The supplied outfit's own construction is the only construction; no reference garment "
                + "detail may remain on it."
            : putOns.Count == 0
            ? $"The reference garments are OLD: remove them completely, including every attached component — shoulder epaulettes, shoulder tabs, zippers, snaps, buttons, quilting, pockets, cuffs, trims and hardware. The supplied outfit's own construction is the only construction; no reference garment detail may remain on it."
            : "Every other reference garment is OLD: remove it completely, including every attached component — shoulder epaulettes, shoulder tabs, zippers, snaps, buttons, quilting, pockets, cuffs, trims and hardware. The supplied outfit's own construction is the only construction; no reference garment detail may remain on it."));
        // Clothes from later timeline runs are also declared OLD, so the look persists across the
        // reference's own outfit changes.
        if (laterLooks.Count > 0)
            lines.Add($"The reference person changes into other clothes in a later cut ({Join(laterLooks)}); those clothes are OLD as well, "
                + $"and the look from {baseRefs} is worn after that change exactly as before it.");
        // GarmentNounWithChange adds the Garment A/B note on the position that hard-cuts.
        lines.Add((replacedPositions.Count == 1
                ? $"Each replaced position is a one-to-one swap, never both: the look's "
                    + $"{Join(replacedPositions.Select(GarmentNounWithChange))} replaces the reference item at that position. "
                : $"Each replaced position is a one-to-one swap, never both: the look's "
                    + $"{Join(replacedPositions.Select(GarmentNounWithChange))} replace the reference items at those positions. ")
            + "Apply the look's design in every frame and every cut from the start"
            + (hardCut.Length > 0 ? $", not only after a scene change, except at the {LookNameRole()}, which "
                    + $"follows Garment A and Garment B below"
                : ", not only after a scene change")
            + "; remove every component of the old item that the look does not show and never combine old and new.");
        // Footwear gets its own sentence. The reference shoes are named only when they were among
        // the old names, otherwise the generic "shoes" is used.
        if (replacedPositions.Contains("footwear"))
        {
            var end = reference.Where(i => PositionName(i.Position) == "footwear" && oldNames.Contains(i.Name, StringComparer.OrdinalIgnoreCase))
                .Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            lines.Add($"FOOTWEAR — the look's shoes are the exact pair on the person in {baseRefs}: copy their type, colour, "
                + $"material, sole and toe shape (open-toe slides and slippers included). The reference's "
                + $"{(end.Length == 0 ? "shoes" : Join(end))} are OLD and are never worn in any frame, even where the kept "
                + $"socks would match them; never substitute sneakers or any other pair for the look's shoes.");
        }

        // Describes the two halves of a hard cut. Up to 3 distinct beat captions are given before
        // the cut and up to 4 after it. holdsB tells whether Garment B is seen held before the
        // cut.
        if (cutAddOn != null && cutPlan != null)
        {
            var beforeActions = Actions(cutPlan.Before(), cutPlan, 3);
            var holdsB = cutPlan.Before().Any(beat => cutPlan.HeldIn(beat).Count > 0);
            var onCut = LookTimelineText.Caption(cutPlan.PutOnBeat(), cutPlan);
            // A caption that itself describes the put-on would contradict "already shows Garment
            // B", so it is dropped.
            if (LookTimelineProbe.DescribesPutOn(onCut)) onCut = "";
            var afterActions = Actions(cutPlan.After(), cutPlan, 4);
            lines.Add("FIRST PART (from the first frame up to the cut"
                + (cutSeconds == null ? "" : " at about " + CutSeconds() + " seconds")
                + $"{(beforeActions.Length > 0 ? ": " + beforeActions : "")}): the person wears Garment A. "
                + (holdsB
                    ? $"The garment in the hands is Garment B, the {CutGarmentNoun()} of {CutNameCompact()}, "
                        + "and it is only held, never worn, in this part."
                    : "Garment B is not worn in this part."));
            lines.Add(
                $"FROM THE CUT"
                + (cutSeconds == null ? "" : $" AT ABOUT {CutSeconds()} SECONDS")
                + " TO THE LAST FRAME: the person wears Garment B. The change happens at that cut and not later. The shot right after the cut"
                + (onCut.Length > 0 ? " — " + onCut + " —" : "")
                + $" already shows Garment B on the person. Every shot after it"
                + (afterActions.Length > 0 ? $" ({afterActions})" : "")
                + " shows Garment B too. Garment B stays on in every shot and every frame from that cut to the end, and "
                + "Garment A is never seen again. Garment B takes the place of the garment the reference puts on in @Video1.");
        }

        // Look accessories are listed by kind, with up to their truncated names, and each one
        // replaces the reference item of the same kind.
        if (lookKinds.Length > 0)
        {
            var named = lookNames.Length > 0 ? $" — {string.Join(", ", lookNames)}" : "";
            lines.Add($"Accessories follow the look: the person in {baseRefs} wears or carries the look's own "
                + $"{Join(lookKinds)}{named}. "
                + "Take exactly these from " + baseRefs + " and keep them on from the first frame to the last; each one "
                + "replaces the reference item of the same kind completely (a bag for a bag, a hat for a hat, a necklace "
                + "for a necklace, glasses for glasses); never show both.");
        }

        // Waistband sentences are written for lower-body items in the look or product range that
        // have a waistband text. A look image's waistband is skipped when the look does not
        // replace the lower body.
        foreach (var lower in lowerBodyItems ?? Array.Empty<LookLowerBodyItem>())
        {
            if (lower.ImageIndex < outfitStart || lower.ImageIndex > totalImages || string.IsNullOrWhiteSpace(lower.Waistband)) continue;
            var image = $"@Image{lower.ImageIndex}";
            if (IsWornImage(lower.ImageIndex) && !lowerReplace) continue;
            // When the same name appears on both a look image and a product image, the name is
            // left out of this waistband line, so it identifies the garment only by image.
            var stranded = (lowerBodyItems ?? Array.Empty<LookLowerBodyItem>()).Any(
                other => other.ImageIndex != lower.ImageIndex
                    && (IsWornImage(other.ImageIndex) != IsWornImage(lower.ImageIndex))
                    && string.Equals(other.Name?.Trim(), lower.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            lines.Add($"WAISTBAND — {image}'s lower-body garment{(stranded ? "" : " (" + lower.Name + ")")}: "
                + $"{lower.Waistband.Trim().TrimEnd('.', ';')}; copy the waistband exactly, including where the drawstring leaves the band.");
        }

        // When the look does not replace the upper body but a reference top is kept, the keep
        // sentence explains why that top stays.
        var addOnsReplaceReferenceTop = !upperReplace
            && keepNames.Any(name => reference.Any(i =>
                string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) && PositionName(i.Position) == "upper body"));
        if (keepNames.Count > 0)
            lines.Add($"Keep the reference {Join(keepNames)}"
                + (addOnsReplaceReferenceTop
                    ? $" (the look in {baseRefs} shows {(coverage.Upper ? "only part of its own top" : "no top")}, "
                      + "so the reference top stays)."
                    : "."));
        if (bagFromReference)
            lines.Add(timelineChanges.Count > 0
                ? $"Kept headwear and bags follow @Video1 frame by frame: {Join(timelineChanges)}. In each frame the person "
                    + "has the headwear and bag that the same frame of @Video1 shows."
                : "Kept headwear and bags follow @Video1 frame by frame. In each frame the person has the headwear and "
                    + "bag that the same frame of @Video1 shows.");
        // Each add-on gets one sentence. The switch arms with when-clauses must stay ahead of
        // their general arms for the same role.
        if (requestedAddOns.Length > 0)
        {
            var anyWornConditional = false;
            foreach (var a in requestedAddOns)
            {
                var img = $"@Image{a.ImageIndex}";
                // The cut add-on is already covered by the Garment A/B sentences.
                if (cutAddOn != null && ReferenceEquals(cutAddOn, a)) continue;
                var verb = WornVerb(a.Role);
                // Only these two reference actions produce a worn condition. Any other value gives
                // an empty string, which selects the "from the first frame" wording.
                var wornCondition = a.ReferenceAction switch
                {
                    "held_up_then_put_on" => $"it follows @Video1: in the hands while the reference holds up {HeldNoun(a.Role)}, {verb} only once the reference puts it on and only while the reference keeps it {verb}; never earlier",
                    "held_up_only" => $"it follows @Video1: in the hands only while the reference holds up {HeldNoun(a.Role)}; never {verb} unless @Video1 puts it on",
                    _ => "",
                };
                if (wornCondition.Length > 0) anyWornConditional = true;
                lines.Add(a.Role switch
                {
                    "headphones" when wornCondition.Length == 0 => $"{img} is headphones/earphones: wear exactly one pair in the single placement that matches its form — over-ear on the head, earbuds in the ears, a neckband around the neck — never in two places at once and never as a hat; replace any reference headphones/earbuds, otherwise add it.",
                    "headphones" => $"{img} is headphones/earphones: {wornCondition}, in the single placement that matches its form — over-ear on the head, earbuds in the ears, a neckband around the neck — never as a hat.",
                    "headwear" when wornCondition.Length == 0 => $"{img} is headwear: wear exactly one from the first frame and replace the reference hat/headwear completely.",
                    "headwear" => $"{img} is headwear: {wornCondition}; replace the reference hat/headwear completely.",
                    "carried bag" when wornCondition.Length == 0 => $"{img} is a bag: carry exactly one from the first frame and replace the reference bag completely.",
                    "carried bag" => $"{img} is a bag: {wornCondition}; replace the reference bag completely.",
                    "outer" => a.ReferenceAction == "held_up_then_put_on" && putOnPlans.ContainsKey(a.Role)
                        ? $"{img} is the outer layer: {PutOnTimeline(img, "upper-body garment", putOnPlans[a.Role], PutOnMode(a, LookWearsAt(a.Role)), null, null, baseRefs)} The reference coat/jacket, worn or held, is replaced by it and never appears."
                        : wornCondition.Length > 0
                        ? $"{img} is the outer layer: {wornCondition}; the reference coat/jacket, worn or held, is replaced by it and never appears."
                        : $"{img} is the outer layer: it is the only outer layer and is worn from the first frame; remove the reference coat/jacket completely.",
                    "lower body" when a.ReferenceAction == "held_up_then_put_on" => PutOnTimeline(img, "lower-body garment", putOnPlans[a.Role], PutOnMode(a, LookWearsAt(a.Role)), LookNamesAtCut(a.ImageIndex).Item1, LookNamesAtCut(a.ImageIndex).Item2, baseRefs),
                    "lower body" when wornCondition.Length == 0 => $"{img} is the lower-body garment: worn from the first frame instead of the look's lower garment.",
                    "lower body" => $"{img} is the lower-body garment: {wornCondition}, replacing the look's lower garment while worn.",
                    "upper body" when a.ReferenceAction == "held_up_then_put_on" => PutOnTimeline(img, "upper-body garment", putOnPlans[a.Role], PutOnMode(a, LookWearsAt("upper body")), null, null, baseRefs),
                    "upper body" when wornCondition.Length == 0 => $"{img} is the upper-body garment: worn from the first frame instead of the look's upper garment.",
                    "upper body" => $"{img} is the upper-body garment: {wornCondition}, replacing the look's upper garment while worn.",
                    _ when wornCondition.Length == 0 => $"{img} is an accessory: add exactly one from the first frame in its natural worn, carried or held position; never draw it as a hat, garment or part of the outfit.",
                    _ => $"{img} is an accessory: {wornCondition}.",
                });
            }
            if (anyWornConditional)
                lines.Add("A garment held in the hands is not worn; whether the supplied garments are in the hands, going on or worn follows @Video1 at that moment.");
            lines.Add("Product images show the item only; never copy their person's face, hair, body, pose, background or the photograph itself.");
        }

        if (removals.Length > 0)
        {
            lines.Add($"Remove the reference {VideoAccessoryRemoval.RemovalText(removals, reference.Select(i => (i.Name, i.Position)))} completely.");
            lines.Add("Fill the exposed area naturally and never replace a removed item with another of its role unless the customer supplied one.");
        }
        // Add-on images are listed in the clothing-source sentence only when put-ons exist. The
        // list covers every wearable add-on, not just the put-ons.
        var addOnRefText = putOns.Count == 0 ? "" : " plus the supplied add-ons " + Join(requestedAddOns.Where(a => a.Wearable).Select(a => $"@Image{a.ImageIndex}"));
        // The cut add-on is excluded because the timeline lock would contradict its Garment A/B
        // description.
        var onCutAddOns = cutAddOn == null ? putOns.ToArray()
            : putOns.Where(a => !ReferenceEquals(a, cutAddOn)).ToArray();
        if (onCutAddOns.Length > 0)
            lines.Add(PutOnLock(onCutAddOns, putOnPlans, LookWearsAt));
        lines.Add((cutAddOn == null ? "Keep @Video1's body, pose, actions, camera, cuts, timing, scene and light unchanged. " : "")
            + $"Use only the clothing from {baseRefs}{addOnRefText}" + (partialSwap ? " for the replaced positions" : "")
            + (hasIdentity ? " and the face/hair from @Image1" : "")
            + $"; never copy {their} face, hair, body, pose, background or the photograph itself.");

        var tail = LookIdentityPrompt.Tail(hasIdentity, preserveReferenceIdentity);
        if (tail != null && tail.Length > 0) lines.Add(tail);

        lines.Add("No text, caption or watermark.");

        // Sentences are joined with single spaces into one paragraph.
        var prompt = string.Join(" ", lines);
        // Prompts longer than MaxPromptChars make the method return null.
        if (prompt.Length > MaxPromptChars) return null;
        // prompt 里出现的每个图号都必须落在已提供的图片范围内。
        var mentionedImages = Regex.Matches(prompt, "@Image(\\d+)", RegexOptions.IgnoreCase)
            .Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();
        if (mentionedImages.Any(i => i < 1 || i > totalImages)) return null;
        // This requires only that "@Image1" appears somewhere in the text.
        if (hasIdentity && !prompt.Contains("@Image1", StringComparison.Ordinal)) return null; // 有身份但没引用@Image1，不完整
        return prompt;

        // Plural group nouns used in the replace sentences. Any unlisted position is used as-is.
        string Noun(string position) => position switch
        {
            "upper body" => "upper-body garments",
            "lower body" => "lower-body garments",
            "legs" => "legwear",
            "footwear" => "footwear",
            _ => position,
        };
        // Examples: ["upper body"] gives "upper-body garments"; ["upper body","lower body","legs"]
        // gives "upper-body garments, lower-body garments and legwear"; an empty list gives "".
        string Nouns(IEnumerable<string> positions)
        {
            var a = positions.Select(Noun).ToArray();
            return a.Length > 1 ? string.Join(", ", a.Take(a.Length - 1)) + " and " + a[^1] : a.FirstOrDefault() ?? "";
        }
        string GarmentNounWithChange(string position) => GenericNoun(position)
            + (putOnByPosition.TryGetValue(position, out var item) && HardCutsThere(item)
                ? " (Garment A until the cut, Garment B after it)" : "");
        // An outer layer counts as the upper-body track, so the look "wears there" exactly when it
        // replaces the upper body.
        bool LookWearsAt(string role) => TrackOf(role) == "upper body"
            ? upperReplace
            : TrackOf(role) == "lower body" && lowerReplace;
        // A put-on hard-cuts when the look already has a garment on that track and the add-on is
        // not marked to go over it.
        bool HardCutsThere(LookCoverageAddOn addOn) => LookWearsAt(addOn.Role) && addOn.OverLook != true;
        // True for look images only, i.e. outfitStart..outfitEnd.
        bool IsWornImage(int index) => index >= outfitStart && index <= outfitEnd;
        // Takes the first non-blank lower-body name for that image and shortens it to 60
        // characters.
        string? LowerName(int imageIndex)
        {
            var name = (lowerBodyItems ?? Array.Empty<LookLowerBodyItem>())
                .FirstOrDefault(item => item.ImageIndex == imageIndex && !string.IsNullOrWhiteSpace(item.Name))?.Name;
            return name == null ? null : Compact(name, 60);
        }
        string? FirstLookLowerName() => Enumerable.Range(outfitStart, outfitCount).Select(LowerName)
            .FirstOrDefault(name => name != null);
        (string?, string?) LookNamesAtCut(int imageIndex)
        {
            // When the look's first lower-body name and the product's name are equal, ignoring
            // case, both are dropped. This stops Garments A and B from carrying the same name.
            var lookName = FirstLookLowerName();
            var suppliedName = LowerName(imageIndex);
            return string.Equals(lookName?.Trim(), suppliedName?.Trim(), StringComparison.OrdinalIgnoreCase)
                ? (null, null)
                : (lookName, suppliedName);
        }
        string CutGarmentNoun() => cutAddOn != null ? LookGarmentNoun(cutAddOn.Role) : "";
        string LookNameRole() => cutAddOn != null ? TrackOf(cutAddOn.Role) : "";
        string CutNameCompact() => cutAddOn != null ? $"@Image{cutAddOn.ImageIndex}" : "";
        // Rounds to one decimal in invariant culture, e.g. 3.14 gives "3.1" and 4 gives "4.0".
        string CutSeconds() => Math.Round(cutSeconds.GetValueOrDefault(), 1).ToString("0.0#", CultureInfo.InvariantCulture);
        string LookNameA() => cutNames.Item1 != null
            ? $"{cutNames.Item1} worn by the person in {baseRefs}"
            : $"the {CutGarmentNoun()} worn by the person in {baseRefs}";
        // Example: a nameless product without a person gives "the lower-body garment shown alone
        // in @Image4". This is only called in cut mode, where cutAddOn is set.
        string LookNameB() => (cutNames.Item2 ?? "the " + CutGarmentNoun()) + " shown "
            + (cutAddOn!.ContainsPerson ? "" : "alone ") + "in " + CutNameCompact();
    }

    private static string Join(IEnumerable<string> values) => string.Join(", ", values);

    /// <summary>
    /// Truncates to max characters plus an ellipsis, e.g. "abcdef" with max 3 gives "abc…".
    /// </summary>
    private static string Compact(string value, int max) => value.Length <= max ? value : value[..max].TrimEnd() + "…";

    /// <summary>
    /// Collects the accessory kinds the look brings, each kind at most once, in order of first
    /// appearance. It also collects their names, truncated to 48 characters and unique ignoring
    /// case. Kinds already supplied as add-ons, or named by a removal, are left out.
    /// </summary>
    public static (string[] Kind, string[] Name) LookAccessories(LookCoverage coverage, IReadOnlyList<string>? removals, IEnumerable<string> addOnRoles)
    {
        var kinds = new List<string>();
        var names = new List<string>();
        var occupied = addOnRoles.Select(role => role.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        void Add(string? kind, string? name)
        {
            // A hat is refused when a headwear add-on exists or the head is not visible in the
            // look.
            kind = AccessoryKind(kind);
            if (kind.Length == 0 || kinds.Contains(kind, StringComparer.OrdinalIgnoreCase)) return;
            if (kind == "bag" && occupied.Contains("carried bag")) return;
            if (kind == "hat")
            {
                if (occupied.Contains("headwear") || !coverage.HeadVisible) return;
            }
            // Bag and hat are checked against removals under their position names, "carried bag"
            // and "headwear".
            if (VideoAccessoryRemoval.NamesRemovedItem(kind == "bag" ? "carried bag" : kind == "hat" ? "headwear" : kind, removals))
                return;
            kinds.Add(kind);
            var text = (name ?? "").Trim();
            if (text.Length > 0)
            {
                if (text.Length > 48) text = text[..48].Trim();
                if (!names.Contains(text, StringComparer.OrdinalIgnoreCase)) names.Add(text);
            }
        }
        // Named accessories are added first. The bare Bag and Headwear flags only add a kind not
        // already present, and they add no name.
        foreach (var accessory in coverage.LookAccessories ?? Array.Empty<LookAccessory>())
            Add(accessory.Kind, accessory.Name);
        if (coverage.Bag) Add("bag", null);
        if (coverage.Headwear) Add("hat", null);
        return (kinds.ToArray(), names.ToArray());
    }

    /// <summary>
    /// Lists the put-on add-ons that would hard-cut. It uses the coverage-only Replaces rule for
    /// the lower body, not the waistband-aware one Build uses.
    /// </summary>
    public static IReadOnlyList<LookCoverageAddOn> HardCuts(LookCoverage coverage)
    {
        var (upperReplace, lowerReplace) = Replaces(coverage);
        return coverage.AddOns
            .Where(a => a.Wearable && a.ReferenceAction == "held_up_then_put_on" && IsPutOnRole(a.Role))
            .Where(a => PutOnMode(a, TrackOf(a.Role) == "upper body" ? upperReplace : lowerReplace) == "cut")
            .ToArray();
    }

    /// <summary>
    /// Gathers distinct non-empty beat captions, ignoring case, and stops once max captions are
    /// collected. The result is joined with "; ".
    /// </summary>
    private static string Actions(IEnumerable<LookTimelineBeat> beats, LookPutOnPlan plan, int max)
    {
        var values = new List<string>();
        foreach (var beat in beats)
        {
            var caption = LookTimelineText.Caption(beat, plan);
            if (caption.Length == 0 || Enumerable.Contains(values, caption, StringComparer.OrdinalIgnoreCase)) continue;
            values.Add(caption);
            if (values.Count == max) break;
        }
        return string.Join("; ", values);
    }

    /// <summary>中文摘要：每件穿上单品的穿上方式。</summary>
    public static string PutOnModes(
        LookCoverage coverage, int outfitCount = 1,
        IReadOnlyList<LookLowerBodyItem>? lowerBodyItems = null, bool hasIdentity = false)
    {
        // Look images start after the optional identity image, matching Build's numbering.
        var identityImages = hasIdentity ? 1 : 0;
        var (upperReplace, lowerReplace) = Replaces(
            coverage, lowerBodyItems, identityImages + 1, identityImages + outfitCount);
        // Produces one Chinese summary per wearable put-on add-on, classified as hard cut, over
        // the look, or bare position.
        var parts = coverage.AddOns
            .Where(a => a.Wearable && a.ReferenceAction == "held_up_then_put_on" && IsPutOnRole(a.Role))
            .Select(a => PutOnMode(a, TrackOf(a.Role) == "upper body" ? upperReplace : lowerReplace) switch
            {
                "cut" => $"{a.Role}：硬切变装（look 已经穿着同类单品）",
                "over" => $"{a.Role}：套在 look 的衣服外面穿上",
                _ => $"{a.Role}：look 那一处没有衣服，照参考片穿上",
            })
            .ToArray();
        // Returns an empty string when no add-on qualifies.
        return parts.Length == 0 ? "" : "穿上方式：" + string.Join("；", parts) + "。";
    }

    public static bool IsPutOnRole(string role) => role is "lower body" or "upper body" or "outer";

    /// <summary>
    /// An outer layer shares the upper-body track. Every other role is its own track.
    /// </summary>
    public static string TrackOf(string role) => role == "outer" ? "upper body" : role;

    /// <summary>
    /// Example: "outer" gives "upper_body"; "lower body" gives "lower_body".
    /// </summary>
    public static string TrackPosition(string role) => TrackOf(role).Replace(' ', '_');

    /// <summary>
    /// The lower body counts as replaced when coverage is full. It also counts for waist_to_calf
    /// when legs are visible or the hem is not cut off.
    /// </summary>
    private static (bool UpperReplace, bool LowerReplace) Replaces(LookCoverage coverage)
    {
        var upperReplace = coverage.Upper && coverage.UpperCoverage == "full";
        var lowerReplace = coverage.Lower && (coverage.LowerCoverage == "full"
            || coverage.LowerCoverage == "waist_to_calf" && (coverage.Legs || coverage.LowerHem != "cut_off"));
        return (upperReplace, lowerReplace);
    }

    /// <summary>
    /// Here waist_to_calf always counts. Failing that, a waistband read on any look image also
    /// marks the lower body as replaced.
    /// </summary>
    private static (bool UpperReplace, bool LowerReplace) Replaces(
        LookCoverage coverage, IReadOnlyList<LookLowerBodyItem>? lowerBodyItems, int outfitStart, int outfitEnd)
    {
        var upperReplace = coverage.Upper && coverage.UpperCoverage == "full";
        var lowerReplace = coverage.Lower && coverage.LowerCoverage is "full" or "waist_to_calf";
        if (!lowerReplace && coverage.Lower && lowerBodyItems is not null)
            lowerReplace = lowerBodyItems.Any(item => item.ImageIndex >= outfitStart && item.ImageIndex <= outfitEnd
                && !string.IsNullOrWhiteSpace(item.Waistband));
        return (upperReplace, lowerReplace);
    }

    /// <summary>
    /// Writes the put-on sentence for one add-on. "over" mode keeps the look's garment underneath,
    /// while the other modes describe the position as the look shows it before the put-on. The
    /// shared timeline text from LookTimelineText follows.
    /// </summary>
    private static string PutOnTimeline(
        string reference, string noun, LookPutOnPlan plan, string mode,
        string? lookName, string? suppliedName, string baseRefs)
    {
        // Example: "lower-body garment" becomes "lower body".
        var suppliedNoun = noun.Replace("-body garment", " body", StringComparison.Ordinal);
        var addOnText = reference + (suppliedName == null ? "" : $" ({suppliedName})");
        // Says "in the hands" only when some beat before the put-on shows the item held.
        var holdState = plan.Before().Any(beat => plan.HeldIn(beat).Count > 0)
            ? " is in the hands as @Video1 shows" : " is not worn yet";
        var moment = Moment(plan);
        var text = mode == "over"
            ? $"PUT-ON — until {moment} the look from {baseRefs} is worn as shown and {addOnText}{holdState}; " +
                $"at {moment} {reference} goes on over what is already worn, exactly as @Video1 shows — a real " +
                $"put-on — and stays on to the last frame. "
            : $"PUT-ON — until {moment} {addOnText}{holdState} and the {suppliedNoun} is as {baseRefs} shows it; " +
                $"at {moment} {reference} goes on exactly as @Video1 shows — a real put-on — and stays on to the last frame. ";
        return text +
            $"{reference} takes the place of the garment the reference puts on in @Video1. " + LookTimelineText.Timeline(
                plan, reference, $"{reference}'s", $"{reference} itself", "") +
            (mode == "over" ? $" What the look wears at the {suppliedNoun} stays on underneath; {reference} is never taken off again." : "");
    }

    /// <summary>
    /// Formats the put-on moment as "beat N", adding the caption in brackets when one exists.
    /// </summary>
    private static string Moment(LookPutOnPlan plan)
    {
        var beat = plan.PutOnBeat();
        var caption = LookTimelineText.Caption(beat, plan);
        return caption.Length == 0 ? $"beat {beat.Frame}" : $"beat {beat.Frame} ({caption})";
    }

    /// <summary>
    /// Writes one "until … / from … to the last frame" clause per add-on. lookWearsAt decides
    /// whether the look is mentioned as already on.
    /// </summary>
    private static string PutOnLock(LookCoverageAddOn[] putOn, IReadOnlyDictionary<string, LookPutOnPlan> plans, Func<string, bool> lookWearsAt) =>
        "TIMELINE LOCK — " + string.Join(" ", putOn.Select(addOn =>
        {
            var plan = plans[addOn.Role];
            var reference = $"@Image{addOn.ImageIndex}";
            var heldAtStart = plan.Before().Any(beat => plan.HeldIn(beat).Count > 0);
            var lookWearsAfter = lookWearsAt(addOn.Role);
            var moment = Moment(plan);
            var lookAtStart = lookWearsAfter ? "the look on, " : "";
            var together = reference + " on" + (lookWearsAfter ? " over the look" : "");
            return $"until {moment}: {lookAtStart}{reference}{(heldAtStart ? " in the hands only" : " not worn yet")}; from beat {plan.PutOnBeat().Frame} to the last frame: {together}.";
        })) + " This is the only outfit change in the video.";

    /// <summary>
    /// Normalises a position, e.g. "Upper-Body" gives "upper body" and "carried-bag" gives "carried
    /// bag". Other values just have underscores turned into spaces.
    /// </summary>
    private static string PositionName(string position)
        => position.Trim().ToLowerInvariant().Replace('-', '_') switch
        {
            "upper_body" => "upper body",
            "lower_body" => "lower body",
            "carried_bag" => "carried bag",
            var value => value.Replace('_', ' '),
        };

    private static string GenericNoun(string position) => position switch
    {
        "upper body" => "upper-body garment",
        "lower body" => "lower-body garment",
        "legs" => "legwear",
        "footwear" => "shoes",
        _ => position,
    };

    /// <summary>
    /// Nouns for what the reference is seen holding up, used in worn conditions.
    /// </summary>
    private static string HeldNoun(string role) => role switch
    {
        "outer" => "a coat/jacket",
        "lower body" => "trousers",
        "upper body" => "a top",
        "headwear" => "a hat",
        "carried bag" => "a bag",
        "headphones" => "headphones",
        _ => "it",
    };

    private static string WornVerb(string role) => role is "carried bag" ? "carried" : "worn";

    internal static string PositionKeyPrefix(string position) => position.Replace(' ', '_');

    /// <summary>
    /// Maps free-text kinds to a fixed set and returns "" when nothing matches. The bag check runs
    /// first and matches any text containing "bag", so "belt-bag" maps to "bag", not "belt".
    /// </summary>
    public static string AccessoryKind(string? kind)
    {
        var raw = (kind ?? "").Trim().ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
        if (raw.Length == 0) return "";
        if (raw.Contains("bag", StringComparison.Ordinal)
            || raw is "backpack" or "rucksack" or "tote" or "purse" or "crossbody") return "bag";
        if (raw is "hat" or "cap" or "headwear" or "beanie" or "bonnet" or "bandana" or "headscarf"
            or "beret" or "visor") return "hat";
        if (raw is "necklace" or "pendant" or "choker") return "necklace";
        if (raw is "earrings" or "earring") return "earrings";
        if (raw is "bracelet" or "bangle") return "bracelet";
        if (raw is "watch" or "wristwatch") return "watch";
        if (raw is "glasses" or "sunglasses" or "eyewear" or "spectacles") return "glasses";
        if (raw is "scarf" or "muffler" or "shawl") return "scarf";
        if (raw is "belt" or "waist chain" or "waist belt" or "chain belt") return "belt";
        if (raw is "gloves" or "glove") return "gloves";
        if (raw is "headphones" or "headphone" or "earphones" or "earbuds" or "earphone") return "headphones";
        if (raw is "ring" or "rings") return "ring";
        return "";
    }

    private static string LookGarmentNoun(string role) => role switch
    {
        "outer" => "outer layer",
        "upper body" => "upper-body garment",
        _ => "lower-body garment",
    };

    /// <summary>
    /// Returns "bare" when the look has nothing on that track, "over" when the add-on goes over the
    /// look, and "cut" otherwise, including when OverLook is null.
    /// </summary>
    public static string PutOnMode(LookCoverageAddOn addOn, bool lookWearsThere)
        => !lookWearsThere ? "bare" : addOn.OverLook == true ? "over" : "cut";
}
