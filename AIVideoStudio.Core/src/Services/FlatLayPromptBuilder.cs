/*
 * Turns a probe of customer product images into one English edit prompt that dresses the person in
 * @Video1 in the supplied items, or returns null with a Chinese decline reason. The full Build
 * first validates the probe: how images map to items, image kinds, product family, confidence, one
 * item per position, and at most one coat and one top. It then walks the items in order of their
 * first source image and writes one line per item. Each line is chosen from the reference garment
 * rows' actions and the look timeline. After that it adds keep and removal directives, identity
 * head and tail lines, and a final length check and image-number check.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>把平铺、搭配板或穿搭照的单品探测结果拼成替换参考视频服装的提示词。</summary>
public static partial class FlatLayPromptBuilder
{
    /// <summary>
    /// Every item position must be one of these; any other position declines Build, and
    /// PutOnPositions skips the item.
    /// </summary>
    private static readonly string[] SupportedPositions =
    [
        "upper_body_outer",
        "upper_body_inner",
        "lower_body",
        "legs",
        "footwear",
        "headwear",
        "carried_bag",
        "eyewear",
        "accessory"
    ];

    /// <summary>产品实际穿在人身上的部位：替换的是参考人员真穿着的那条轨迹。</summary>
    public static bool WornPosition(string position) =>
        position is "upper_body_outer" or "upper_body_inner" or "lower_body" or "legs"
            or "footwear" or "headwear";

    /// <summary>
    /// Shortest overload: no timeline, and the reason is discarded, so a null result carries no
    /// cause.
    /// </summary>
    public static string? Build(
        FlatLayItemProbeResult probe,
        int outfitCount,
        int productCount,
        bool hasIdentity,
        bool preserveReferenceIdentity,
        IReadOnlyList<string>? explicitRemovalLabels = null) =>
        Build(probe, outfitCount, productCount, hasIdentity, preserveReferenceIdentity, explicitRemovalLabels,
            timeline: null, out _);

    /// <summary>
    /// Adds the look timeline but still discards the decline reason.
    /// </summary>
    public static string? Build(
        FlatLayItemProbeResult probe,
        int outfitCount,
        int productCount,
        bool hasIdentity,
        bool preserveReferenceIdentity,
        IReadOnlyList<string>? explicitRemovalLabels,
        IReadOnlyList<LookTimelineBeat>? timeline) =>
        Build(probe, outfitCount, productCount, hasIdentity, preserveReferenceIdentity, explicitRemovalLabels,
            timeline, out _);

    /// <summary>
    /// Exposes the decline reason and fixes the timeline step at 0.5 for the change text of kept
    /// headwear and bags.
    /// </summary>
    public static string? Build(
        FlatLayItemProbeResult probe,
        int outfitCount,
        int productCount,
        bool hasIdentity,
        bool preserveReferenceIdentity,
        IReadOnlyList<string>? explicitRemovalLabels,
        IReadOnlyList<LookTimelineBeat>? timeline,
        out string? reason) =>
        Build(probe, outfitCount, productCount, hasIdentity, preserveReferenceIdentity,
            explicitRemovalLabels, timeline, timelineStep: 0.5, out reason);

    public static string? Build(
        FlatLayItemProbeResult probe,
        int outfitCount,
        int productCount,
        bool hasIdentity,
        bool preserveReferenceIdentity,
        IReadOnlyList<string>? explicitRemovalLabels,
        IReadOnlyList<LookTimelineBeat>? timeline,
        double timelineStep,
        out string? reason)
    {
        // Decline writes this captured local, and the finally block copies it into reason, so
        // reason is null exactly when a prompt is returned.
        string? declineReason = null;
        try
        {
        // Records the cause and returns null, so each check can end Build with a single return
        // statement.
        string? Decline(string why)
        {
            declineReason = why;
            return null;
        }

        // The probe numbers customer images from 1 to imageCount; GroupingProblem must accept that
        // numbering before any other check runs.
        var imageCount = outfitCount + productCount;
        var problem = GroupingProblem(probe, imageCount);
        if (problem is not null) return Decline(problem);

        // Distinct keeps the decline message short when several images share one unsupported kind.
        var bad = probe.ImageKinds
            .Where(kind => kind is not ("flat_lay" or "product_photo" or "worn_look" or "board"))
            .Distinct().ToArray();
        if (bad.Length > 0) return Decline("图片不是平铺、搭配板或穿搭照：" + string.Join(",", bad));
        if (probe.ProductFamily is not ("apparel" or "mixed")) return Decline("商品族不是服装：" + probe.ProductFamily);
        if (probe.Confidence < 0.9) return Decline($"置信度 {probe.Confidence:0.00} 低于 0.90");

        var byPosition = new Dictionary<string, FlatLayItem>(StringComparer.Ordinal);
        // Items are ordered by their smallest source index, and items with no images sort last
        // through int.MaxValue. OrderBy is stable, so ties keep probe order, and this order fixes
        // the order of item lines and image references.
        var ordered = probe.Items.OrderBy(item => item.SourceImages.DefaultIfEmpty(int.MaxValue).Min()).ToArray();
        foreach (var item in ordered)
        {
            if (!item.Wearable) return Decline("单品不可穿戴：" + item.Name);
            if (!SupportedPositions.Contains(item.Position)) return Decline("单品部位未知：" + item.Position);
            // A second item at an occupied position declines and names the earlier item first.
            if (byPosition.TryGetValue(item.Position, out var same))
                return Decline($"两件单品在同一个部位 {item.Position}：{same.Name} / {item.Name}");
            byPosition[item.Position] = item;
        }
        // Bags, eyewear and accessories alone are not enough; at least one item must sit in a worn
        // position.
        if (!ordered.Any(item => WornPosition(item.Position))) return Decline("没有穿在身上的服装");

        // Torso items are split by what the name says, not by their position. For example, "Denim
        // Jacket" at upper_body_inner counts as a coat, while "Shirt Jacket" mentions both kinds
        // and so falls back on its position.
        var outerRows = ordered.Where(item => item.Position is "upper_body_outer" or "upper_body_inner").ToArray();
        var coatRows = outerRows.Where(item => !StandsInForTheReferenceTop(item)).ToArray();
        var topRows = outerRows.Where(StandsInForTheReferenceTop).ToArray();
        if (coatRows.Length > 1) return Decline("两件外层单品：" + Join(coatRows.Select(item => item.Name)));
        if (topRows.Length > 1) return Decline("两件内搭单品：" + Join(topRows.Select(item => item.Name)));
        var coat = coatRows.FirstOrDefault();
        var top = topRows.FirstOrDefault();
        // Layered means one supplied coat and one supplied top, which changes how
        // ReferenceGarments maps torso rows.
        var layered = coat is not null && top is not null;

        // Picks the reference rows an item replaces. Non-torso items use rows at their own
        // position. A lone torso item uses TorsoRows when it stands in for a top, and the rows at
        // its own position otherwise. When layered, the top maps to inner rows and the coat to
        // outer rows, whatever position each declared.
        FlatLayReferenceGarment[] ReferenceGarments(FlatLayItem item)
        {
            if (item.Position is not ("upper_body_outer" or "upper_body_inner")) return CoatRows(probe, item.Position);
            if (!layered) return StandsInForTheReferenceTop(item) ? TorsoRows(probe) : CoatRows(probe, item.Position);
            return CoatRows(probe, StandsInForTheReferenceTop(item) ? "upper_body_inner" : "upper_body_outer");
        }

        // With an identity image, that image is @Image1 and every probe index shifts by one; probe
        // image 1 becomes @Image2.
        var identityCount = hasIdentity ? 1 : 0;
        // The identity head line is inserted at index 1 later, once the headwear flag is known.
        var lines = new List<string> { "Edit @Video1." };
        // Counts how many items cite each image; a count above one means a shared board or
        // worn-look image.
        var owners = ordered.SelectMany(item => item.SourceImages).GroupBy(index => index).ToDictionary(group => group.Key, group => group.Count());
        var metadata = false;
        var layout = false;
        var replacedPositions = new HashSet<string>(StringComparer.Ordinal);
        var references = new List<string>();
        foreach (var item in ordered)
        {
            // Sources [3, 1] with an identity image give "@Image2" and "@Image4", in ascending
            // order.
            var names = item.SourceImages.OrderBy(index => index).Select(index => "@Image" + (index + identityCount)).ToArray();
            references.AddRange(names);
            // Views that normalize to an empty string are dropped, so a view count that differs
            // from the image count makes every image read as flat-lay.
            var views = item.Views.Select(NormalizeView).Where(view => view.Length > 0).ToArray();
            var placed = WornPosition(item.Position);
            var generic = item.Position == "carried_bag" ? "bag" : (placed ? "garment" : "accessory");
            var verb = names.Length == 1 ? "shows" : "show";
            var pronoun = names.Length == 1 ? "it" : "them";
            string subject;
            // Four phrasings are tried in order: a worn view, an image shared with other items,
            // one dedicated image, or several images as views. A worn view also sets metadata, so
            // the closing line forbids copying the person shown in it.
            if (views.Contains("worn")) { metadata = true; subject = $"{JoinAnd(names)} {verb} {item.Name} worn by a person; take only the {item.Name} from {pronoun}."; }
            else if (item.SourceImages.Any(index => owners.GetValueOrDefault(index) > 1))
                subject = $"{JoinAnd(names)} {verb} {item.Name} together with other pieces; take only the {item.Name} from {pronoun}.";
            else if (names.Length == 1)
                subject = $"{names[0]} is a {(placed ? "flat-lay" : "product photo")} of ONE {generic}: {item.Name}.";
            else
                subject = $"{JoinAnd(names)} are {JoinAnd(views.Length == names.Length ? views : names.Select(_ => "flat-lay").ToArray())} views of ONE {generic}: {item.Name}.";
            // Any item outside the worn positions makes the closing line say "items" instead of
            // "garments".
            if (!placed) layout = true;
            var needsStandIn = StandsInForTheReferenceTop(item);
            var takesTheirRole = needsStandIn ? "top" : PositionNoun(item.Position);
            var rows = ReferenceGarments(item);
            // Row names are deduplicated ignoring case and bucketed by action. Rows missing an
            // action or a name count as unread, and unread rows push any non-empty row set into
            // the final decline.
            var seenNames = rows.Select(row => row.Name).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var heldThenOn = seenNames.Where(name => rows.Any(row => row.Name == name && row.Action == "held_up_then_put_on")).ToArray();
            var alwaysWorn = seenNames.Where(name => rows.Any(row => row.Name == name && row.Action == "worn_from_start")).ToArray();
            var heldOnly = seenNames.Where(name => rows.Any(row => row.Name == name && row.Action == "held_up_only")).ToArray();
            var unread = rows.Where(row => row.Action.Length == 0 || row.Name.Length == 0).ToArray();
            string? putOntoClause = null;
            // Held-then-put-on wins over the other cases, but only when every row is read. It also
            // needs a put-on plan from the timeline for this position, or Build declines.
            if (heldThenOn.Length > 0 && unread.Length == 0)
            {
                var plan = LookTimelineProbe.PutOn(timeline, item.Position);
                if (plan is null) return Decline($"部位 {item.Position} 的穿脱时间线不可用");
                // The plan is copied with RemovedWords taken from the prompt removal labels before
                // it is rendered into text.
                plan = plan with { RemovedWords = VideoAccessoryRemoval.CaptionWords(
                    VideoAccessoryRemoval.PromptRemovalLabels(explicitRemovalLabels)) };
                putOntoClause = Timeline(plan) +
                    $" The reference's {Join(heldThenOn)} never appear{(heldThenOn.Length == 1 ? "s" : "")}: the garment in the hands and the garment put on are both {item.Name}.";
            }
            else if (rows.Length == 0 && !needsStandIn && item.Position == "upper_body_outer")
                putOntoClause = "As the outer layer, it is worn from the first frame to the last; @Video1 has no outer layer, so it is added over " +
                    (top is null ? "the reference's own top." : "the supplied top.");
            else if (rows.Length == 0)
                putOntoClause = $"As the {takesTheirRole}, it is worn from the first frame to the last; @Video1 has no {takesTheirRole} there, so it is added" +
                    ((needsStandIn && coat is not null) ? " under the supplied outer layer." : ".");
            else if (alwaysWorn.Length > 0 && unread.Length == 0 && heldOnly.Length == 0)
            {
                // Every row is worn from the start, so the item replaces those names for the whole
                // clip.
                var wearsHere = alwaysWorn;
                // Garments the reference changes into later on this track are listed too, unless
                // they match one of the rows, so they cannot reappear in a later cut.
                var changesInto = ReferenceTimelineReading.LaterLooks(timeline, [LookTimelineProbe.TrackPosition(item.Position)]);
                var elsewhere = changesInto.Where(name => !rows.Any(row => LookTimelineProbe.SameGarment(row.Name, name))).ToArray();
                var wearsHereClause = elsewhere.Length > 0
                    ? $"{Join(wearsHere)} never appear{(wearsHere.Length == 1 ? "s" : "")}, and neither " +
                      $"does what the reference person changes into in a later cut ({Join(elsewhere)})."
                    : $"{Join(wearsHere)} never appear{(wearsHere.Length == 1 ? "s" : "")}.";
                if (needsStandIn && layered && coat is not null)
                    putOntoClause = $"As the top, it replaces the reference's {Join(wearsHere)} from the first frame to the last, worn under the supplied outer layer; {wearsHereClause}";
                else if (needsStandIn && rows.All(row => row.Position == "upper_body_outer") && CoatRows(probe, "upper_body_inner").Length == 0)
                    putOntoClause = $"As the top, it replaces the reference's {Join(wearsHere)} from the first frame to the last and is the only layer worn there; {wearsHereClause}";
                else
                    putOntoClause = $"As the {takesTheirRole}, it replaces the reference's {Join(wearsHere)} from the first frame to the last; {wearsHereClause}";
            }
            else if (heldOnly.Length > 0 && unread.Length == 0 && alwaysWorn.Length == 0 && heldThenOn.Length == 0)
                putOntoClause = $"As the {takesTheirRole}, it follows @Video1: in the hands only while @Video1's person holds up {Join(heldOnly)}; never worn unless @Video1 puts it on.";
            else return Decline($"部位 {item.Position} 在参考片里的穿脱动作不明确");
            // Only positions taken from the matched rows count as replaced, and unreplaced
            // reference items can later be kept by name.
            replacedPositions.UnionWith(rows.Select(row => row.Position).Where(position => position.Length > 0));
            lines.Add(subject + " " + putOntoClause);
            // The waistband line cites names[0], so a lower-body item with a waistband must have
            // at least one source image.
            if (item.Position == "lower_body" && !string.IsNullOrWhiteSpace(item.Waistband) && names.Length == 0)
                return Decline($"单品 {item.Name} 没有来源图片");
            if (item.Position == "lower_body" && !string.IsNullOrWhiteSpace(item.Waistband))
                lines.Add($"WAISTBAND — {names[0]}'s waistband: {item.Waistband.Trim().TrimEnd('.', ';')}; copy the waistband exactly, including where the drawstring leaves the band.");
        }

        // Removal labels are read once here and drive the keep filter, the timeline loop and the
        // choice of directive.
        var removals = VideoAccessoryRemoval.PromptRemovalLabels(explicitRemovalLabels);
        // A reference item is kept by name only when it has both a name and a position, its
        // position was not replaced, and no removal label names it.
        var keepReferenceLabels = probe.ReferenceItems.Where(row => row.Name.Length > 0 && row.Position.Length > 0 &&
            !replacedPositions.Contains(row.Position) &&
            !VideoAccessoryRemoval.NamesRemovedItem(row.Name, row.Position, removals))
            .Select(row => row.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An untranslatable custom removal drops every keep name, leaving only the generic keep or
        // except wording.
        if (VideoAccessoryRemoval.HasUntranslatableCustom(explicitRemovalLabels)) keepReferenceLabels.Clear();
        var keptOverLines = new List<string>();
        // Passed to LookIdentityPrompt.Head when a kept reference item sits on the head.
        var headwearOnHead = keepReferenceLabels.Any(name => probe.ReferenceItems.Any(row => row.Name == name && row.Position == "headwear"));
        var timelineSpec = false;
        if (timeline is not null && timeline.Count > 0)
        {
            // Headwear and bags that are neither supplied, replaced nor removed follow the
            // reference timeline.
            foreach (var carried in new[] { "headwear", "carried_bag" })
            {
                var cue = carried.Replace('_', ' ');
                if (replacedPositions.Contains(carried) || byPosition.ContainsKey(carried) ||
                    VideoAccessoryRemoval.NamesRemovedItem(cue, removals)) continue;
                // Any run for the position switches on the closing frame-by-frame line.
                if (ReferenceTimelineReading.Runs(timeline, carried).Count > 0) timelineSpec = true;
                foreach (var name in ReferenceTimelineReading.WornAcross(timeline, [carried]))
                {
                    if (keepReferenceLabels.Any(kept => ReferenceTimelineReading.SameItem(kept, name))) continue;
                    if (VideoAccessoryRemoval.NamesRemovedItem(name, cue, removals)) continue;
                    keepReferenceLabels.Add(name);
                    if (carried == "headwear") headwearOnHead = true;
                }
                // Change text uses timelineStep; null means there is no change to describe.
                var direction = ReferenceTimelineReading.ChangeText(timeline, timelineStep, carried);
                if (direction is not null) keptOverLines.Add(direction);
            }
        }
        // The same condition also drops the timeline-based keep names, keep directions and the
        // headwear flag that were added after the first clearing.
        if (VideoAccessoryRemoval.HasUntranslatableCustom(explicitRemovalLabels))
        {
            keepReferenceLabels.Clear();
            keptOverLines.Clear();
            headwearOnHead = false;
            timelineSpec = false;
        }
        // Inserted at index 1 so the identity head directly follows "Edit @Video1.".
        lines.Insert(1, LookIdentityPrompt.Head(hasIdentity, preserveReferenceIdentity, headwearOnHead,
            "Nothing worn or carried in @Image1 is copied."));
        // Without removals the prompt only keeps things. With removals it adds the keep-except
        // sentence, a removal line and a fill line, all built from the same removal text.
        if (removals.Length == 0)
        {
            lines.Add(keepReferenceLabels.Count > 0
                ? $"Keep the reference {Join(keepReferenceLabels)} and everything else."
                : "Everything else in @Video1 stays as it is.");
        }
        else
        {
            var removalText = VideoAccessoryRemoval.RemovalText(removals,
                probe.ReferenceItems.Select(row => (row.Name, row.Position)));
            var keepDirective = $" Everything else in @Video1 stays as it is except the reference {removalText}.";
            lines.Add(keepReferenceLabels.Count > 0
                ? $"Keep the reference {Join(keepReferenceLabels)}." + keepDirective
                : keepDirective.TrimStart());
            lines.Add($"Remove the reference {removalText} completely.");
            lines.Add("Fill the exposed area naturally and never replace a removed item with another of its role unless the customer supplied one.");
        }
        if (timelineSpec)
            lines.Add(keptOverLines.Count > 0
                ? $"Kept headwear and bags follow @Video1 frame by frame: {Join(keptOverLines)}. In each frame the person has the headwear and bag that the same frame of @Video1 shows."
                : "Kept headwear and bags follow @Video1 frame by frame. In each frame the person has the headwear and bag that the same frame of @Video1 shows.");
        // Lists every cited product image, deduplicated, as the only source of replaced items, and
        // adds @Image1 as the only face source when an identity image is present.
        lines.Add("Never copy a customer photo's background, layout or the photograph itself into a frame" +
            (metadata ? ", and never the person, face or body shown in it. " : ". ") +
            "Keep @Video1's body, pose, actions, camera, cuts, timing, scene and light unchanged. " +
            $"The replaced {(layout ? "items" : "garments")} come only from {Join(references.Distinct())}" +
            $"{(hasIdentity ? ", and the face/hair only from @Image1" : "")}.");
        // The tail line is added only when it is non-empty.
        var identityLine = LookIdentityPrompt.Tail(hasIdentity, preserveReferenceIdentity);
        if (identityLine is not null && identityLine.Length > 0) lines.Add(identityLine);
        lines.Add("No text, caption or watermark.");
        var prompt = string.Join(" ", lines);
        // Prompts over 20000 characters decline instead of being truncated.
        if (prompt.Length > 20000) return Decline($"提示词 {prompt.Length} 字超过上限");
        // Every @ImageN, matched ignoring case, must fall in 1 to total. With an identity image
        // and three product images, total is 4, so @Image5 declines.
        var total = identityCount + imageCount;
        if (Regex.Matches(prompt, @"@Image(\d+)", RegexOptions.IgnoreCase)
            .Select(match => int.Parse(match.Groups[1].Value)).Distinct().ToArray().Any(index => index < 1 || index > total))
            return Decline("提示词引用了不存在的图片编号");
        // When an identity image is supplied, the prompt must cite it at least once.
        if (hasIdentity && !prompt.Contains("@Image1", StringComparison.Ordinal)) return Decline("提示词没有引用身份图");
        return prompt;
        }
        finally { reason = declineReason; }
    }

    /// <summary>Render the look-group beat structure deterministically.</summary>
    private static string Timeline(LookPutOnPlan plan) =>
        LookTimelineText.Timeline(plan, "it", "the supplied one's", "the supplied one itself", "");

    /// <summary>Positions whose reference garment is held up and then put on.</summary>
    public static IReadOnlyList<string> PutOnPositions(FlatLayItemProbeResult probe)
    {
        // Each position is listed once, in probe item order, when any of its rows is held up and
        // then put on.
        var positions = new List<string>();
        foreach (var item in probe.Items)
        {
            if (!item.Wearable || !SupportedPositions.Contains(item.Position)) continue;
            var rows = StandsInForTheReferenceTop(item) ? TorsoRows(probe)
                : probe.ReferenceGarments.Where(row => row.Position == item.Position);
            foreach (var row in rows)
                if (row.Action == "held_up_then_put_on" && !positions.Contains(item.Position)) positions.Add(item.Position);
        }
        return positions;
    }

    /// <summary>
    /// Returns the first problem found, or null. Image indices are 1-based, and an image may be
    /// shared only when its kind is worn_look or board and the sharing items sit at different
    /// positions. Every image must be cited: with imageCount 3 and items citing only 1 and 2, the
    /// message lists "3".
    /// </summary>
    public static string? GroupingProblem(FlatLayItemProbeResult probe, int imageCount)
    {
        if (imageCount <= 0) return "没有客户图片";
        if (probe.Items.Count == 0) return "探针没有归类出单品";
        if (probe.ImageKinds.Count != imageCount) return $"图片类型数量 {probe.ImageKinds.Count} 与图片数 {imageCount} 不符";
        var owners = new Dictionary<int, HashSet<string>>();
        foreach (var item in probe.Items)
        {
            foreach (var index in item.SourceImages)
            {
                if (index < 1 || index > imageCount) return $"单品 {item.Name} 引用了不存在的图片 {index}";
                if (!owners.TryGetValue(index, out var placed)) owners[index] = [item.Position];
                else if (probe.ImageKinds.Count < index ||
                    probe.ImageKinds[index - 1] is not ("worn_look" or "board") ||
                    !placed.Add(item.Position))
                    return $"图片 {index} 被两件单品同时引用";
            }
        }
        if (owners.Count != imageCount)
            return "有图片没有归到任何单品：" + string.Join(",", Enumerable.Range(1, imageCount).Where(index => !owners.ContainsKey(index)));
        return null;
    }

    /// <summary>
    /// Returns every reference row at the position, whatever its action, including unread rows.
    /// </summary>
    private static FlatLayReferenceGarment[] CoatRows(FlatLayItemProbeResult probe, string position) =>
        [.. probe.ReferenceGarments.Where(row => row.Position == position)];

    /// <summary>One mention in the item's NAME says what it is. A name that carries no noun at
    /// all (an undershirt) falls back on the product's own position.</summary>
    public static bool StandsInForTheReferenceTop(FlatLayItem item)
    {
        // Only torso items can stand in. When the name mentions exactly one kind of noun, the name
        // decides; when it mentions both kinds or neither, upper_body_inner decides.
        if (item.Position is not ("upper_body_inner" or "upper_body_outer")) return false;
        var saysTop = Mentions(item.Name, TopNouns);
        var saysOuter = Mentions(item.Name, OuterNouns);
        if (saysTop != saysOuter) return saysTop;
        return item.Position == "upper_body_inner";
    }

    /// <summary>The reference's TORSO: the outer READ rows, else the inner ones. The outer rows
    /// as they are when one of them is unread or no inner row exists.</summary>
    private static FlatLayReferenceGarment[] TorsoRows(FlatLayItemProbeResult probe)
    {
        // For example, outer rows that are all read and all held_up_only give no read rows, so the
        // inner rows are used if there are any.
        var outer = CoatRows(probe, "upper_body_outer");
        if (outer.Any(row => row.Action.Length == 0 || row.Name.Length == 0)) return outer;
        var read = outer.Where(row => row.Action is "worn_from_start" or "held_up_then_put_on").ToArray();
        if (read.Length > 0) return read;
        var inner = CoatRows(probe, "upper_body_inner");
        return inner.Length > 0 ? inner : outer;
    }

    /// <summary>Whole-word match of any noun, plural allowed, ignoring case.</summary>
    private static bool Mentions(string name, string[] nouns) =>
        nouns.Any(noun => Regex.IsMatch(name, @"\b" + Regex.Escape(noun) + @"s?\b", RegexOptions.IgnoreCase));

    /// <summary>
    /// Plain comma join with no "and".
    /// </summary>
    private static string Join(IEnumerable<string> values) => string.Join(", ", values);

    private static string JoinAnd(IReadOnlyList<string> values) =>
        values.Count > 1 ? string.Join(", ", values.Take(values.Count - 1)) + " and " + values[^1] : string.Join("", values);

    /// <summary>
    /// Matched as whole words with an optional trailing s, so "tees" matches and "t-shirt" matches
    /// "shirt" at the hyphen boundary. "cardigan" counts as a top here.
    /// </summary>
    private static readonly string[] TopNouns = ["hoodie", "sweater", "sweatshirt", "shirt", "blouse", "top", "tee",
        "knit", "jumper", "pullover", "turtleneck", "polo", "cardigan", "camisole", "cami", "tunic", "bodysuit", "corset", "tank"];

    /// <summary>
    /// "down" and "fur" also match as whole words, so a "down vest" counts as outer.
    /// </summary>
    private static readonly string[] OuterNouns = ["jacket", "coat", "puffer", "parka", "trench", "blazer", "vest",
        "gilet", "waistcoat", "anorak", "bomber", "windbreaker", "raincoat", "peacoat", "overcoat", "down", "fur", "shacket", "overshirt", "outerwear", "cape", "poncho"];

    /// <summary>
    /// The first keyword found wins, in this order: "front detail" gives front. Null or blank gives
    /// "", which the caller drops, and an unrecognised view gives flat-lay.
    /// </summary>
    private static string NormalizeView(string view)
    {
        var lower = (view ?? "").Trim().ToLowerInvariant();
        if (lower.Length == 0) return "";
        if (lower.Contains("front")) return "front";
        if (lower.Contains("back") || lower.Contains("rear")) return "back";
        if (lower.Contains("side")) return "side";
        if (lower.Contains("open")) return "open";
        if (lower.Contains("detail") || lower.Contains("close")) return "detail";
        if (lower.Contains("worn")) return "worn";
        return "flat-lay";
    }

    /// <summary>
    /// Any unlisted position, including accessory itself, reads as "accessory".
    /// </summary>
    public static string PositionNoun(string position) => position switch
    {
        "upper_body_outer" => "outer layer",
        "upper_body_inner" => "top",
        "lower_body" => "lower-body garment",
        "legs" => "legwear",
        "footwear" => "footwear",
        "headwear" => "headwear",
        "carried_bag" => "bag",
        "eyewear" => "eyewear",
        _ => "accessory"
    };
}
