using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Gates an analysis before it becomes a PromptCompilation, so a rejected
/// look never reaches Seedance.
///
/// Two layers, because the compiler needs a JSON document while the compiled
/// pipeline works from the normalised plan:
/// 
/// - <see cref="Validate(VideoSourceIntentPlan, VideoReplacementScope)"/> — plan-level incoherences.
/// - <see cref="ValidateAuthor"/> / <see cref="ValidateJson"/> — author-level
///   contradictions the normaliser silently repairs into a wrong-but-coherent plan
///   (a portrait cited as a product, a replaced image left out of the color plan).
/// </summary>
public static class VideoSourceIntentValidator
{
    public static IReadOnlyList<string> Validate(
        VideoSourceIntentPlan plan,
        VideoReplacementScope scope = VideoReplacementScope.Auto)
    {
        var issues = new List<string>();
        if (!plan.HasData)
        {
            issues.Add("source intent has no look segments or source groups");
            return issues;
        }

        foreach (var group in plan.Groups)
        {
            if (group.Variants.Count == 0)
                issues.Add($"group {group.GroupId} has no variants");
            // Scoped replacement legitimately leaves preserve groups unreferenced
            // (layers/items outside the scope, e.g. a bag when Upper+Inner only);
            // a distinct item that IS the replaced one still must be used.
            if (scope == VideoReplacementScope.Auto || scope.HasFlag(VideoReplacementScope.FullLook))
            {
                var anyUsed = group.Variants.Any(variant => variant.Used);
                if (!anyUsed && string.Equals(group.Kind, "distinct_items", System.StringComparison.OrdinalIgnoreCase))
                    issues.Add($"group {group.GroupId} is a distinct supplied item but is entirely unused");
            }
            // distinct_items must hold exactly one variant; a container with several
            // variants is actually complete_look / coordinated_set and belongs in its
            // own group.
            if (string.Equals(group.Kind, "distinct_items", System.StringComparison.OrdinalIgnoreCase) && group.Variants.Count > 1)
                issues.Add($"group {group.GroupId} is distinct_items but contains {group.Variants.Count} variants; split unrelated items into separate groups");
            // A group cannot be both a wardrobe item and a background/scene object.
            // Compound garment describers are stripped first, so they carry no
            // standalone scene.
            var identity = GarmentCompound.Replace($"{group.Position} {group.Design}", " ");
            if (SceneObject.IsMatch(identity))
                issues.Add($"group {group.GroupId} treats a background/scene object as an item");
        }

        // A role-scoped replacement must segment the supplied look by body position;
        // the custom-target flag alone selects no position.
        var roleScope = scope & ~VideoReplacementScope.Other;
        // The Other flag is masked off first, so a scope of Other alone reduces to Auto and skips
        // the per-position requirement.
        if (roleScope != VideoReplacementScope.Auto && !roleScope.HasFlag(VideoReplacementScope.FullLook))
        {
            var positions = plan.Groups
                .Select(group => group.Position)
                .Where(position => !string.IsNullOrWhiteSpace(position))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // One matching position is enough; the check rejects only an analysis whose groups
            // cover none of the selected roles.
            var any = positions.Any(position =>
            {
                var role = VideoReplacementScopeMap.RoleOfPosition(position);
                // A position counts only when its whole role lies inside the selected scope; a
                // role of Auto means the position maps to no role and never satisfies the check.
                return role != VideoReplacementScope.Auto && (role & roleScope) == role;
            });
            if (!any)
                issues.Add(
                    $"REPLACEMENT_SCOPE={scope} requires per-item source groups for the selected roles; " +
                    $"the analysis only returned: {string.Join(", ", positions)}. Split the supplied look into " +
                    "separate source_groups per body position (upper outer, inner layer, lower, feet, carried " +
                    "bag, head/neck/hand accessories) and mark each item replace; never return one " +
                    "complete_look/full_body group for a role-scoped task.");
        }

        // Every segment needs a decision. An uncovered segment would otherwise
        // silently lose its color variant.
        var covered = plan.ColorPlan.Select(item => item.LookId).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Segment ids are compared case-insensitively against color_plan look ids, so "Look1" and
        // "look1" count as the same segment.
        foreach (var segment in plan.Segments.Where(segment => !covered.Contains(segment.LookId)))
            issues.Add($"look segment {segment.LookId} has no color/preserve assignment");

        foreach (var assignment in plan.ColorPlan)
        {
            // A preserve row keeps the reference look and needs no group or variant, so empty ids
            // are allowed only there.
            if (assignment.PreserveReference)
                continue;
            if (assignment.GroupId.Length == 0 || assignment.VariantId.Length == 0)
                issues.Add($"look {assignment.LookId} has an empty color assignment");
        }

        // An empty source_images list is the one normaliser fallback that names its
        // own cost. Surface it as an explicit rejection rather than letting the
        // gate quietly pass without it.
        foreach (var warning in plan.Warnings)
            if (warning.Contains("no valid source image", System.StringComparison.OrdinalIgnoreCase))
                issues.Add(warning);
        return issues;
    }

    public static IReadOnlyList<string> ValidateJson(
        string analysisJson,
        int imageCount,
        double durationSeconds,
        int? identityImageIndex,
        string? author = null,
        VideoReplacementScope scope = VideoReplacementScope.Auto,
        bool requireAllLooks = false,
        int lookImageCount = 0)
    {
        // The resolver's normalised plan is reused for both the plan check and the author check,
        // so both judge the same repaired structure.
        var plan = VideoSourceIntentResolver.Resolve(analysisJson, imageCount, durationSeconds, identityImageIndex);
        if (!plan.HasData)
            return new[] { "source intent has no look segments or source groups" };

        // The plan-level issues come first; each JSON-level gate below appends its own findings
        // without stopping on earlier ones.
        var issues = Validate(plan, scope).ToList();

        // A segment-scoped compile fails closed on an unmapped image, so demand
        // every supplied look up front.
        if (requireAllLooks)
        {
            // Only variants marked used count as mapped; an image cited solely by an unused
            // variant is still reported as unassigned.
            var mapped = plan.Groups
                .Where(group => group.Variants.Any(variant => variant.Used))
                .SelectMany(group => group.Variants)
                .Where(variant => variant.Used)
                .SelectMany(variant => variant.SourceImages)
                .ToHashSet();
            // When an identity image is given it occupies @Image1, so look images start at
            // @Image2; with identityImageIndex set, imageCount 6 and lookImageCount 3, the loop
            // checks @Image2..@Image4.
            var identityOffset = identityImageIndex.HasValue ? 1 : 0;
            // A positive lookImageCount caps the check so trailing non-look uploads are not
            // demanded; zero means every image after the identity offset must be mapped.
            var upperBound = lookImageCount > 0 ? System.Math.Min(imageCount, identityOffset + lookImageCount) : imageCount;
            // Images the analysis itself declares unused are exempt, so a deliberately skipped
            // look does not fail the gate.
            var optional = CompilationSchedule.UnusedLookImages(analysisJson);
            for (var image = identityOffset + 1; image <= upperBound; image++)
                if (!mapped.Contains(image) && !optional.Contains(image))
                issues.Add($"supplied look image @Image{image} is not assigned to any used look segment");
        }

        if (!string.IsNullOrWhiteSpace(author))
            issues.AddRange(ValidateAuthor(author, plan, scope, identityImageIndex));

        issues.AddRange(ValidateFirstFrameHands(analysisJson));
        issues.AddRange(ValidateOutermostLayer(analysisJson));
        issues.AddRange(ValidateBagPreservation(analysisJson));
        issues.AddRange(ValidateReplacedPositionUnderlayers(analysisJson));
        issues.AddRange(ValidateInventoryImageIndices(analysisJson, imageCount));
        return issues;
    }

    /// <summary>
    /// A refiner may point an item's source_images at an execution image beyond
    /// the uploaded count. Catch it at the gate so the refiner gets a concrete
    /// repair instead of shipping a prompt whose citation does not exist.
    /// </summary>
    public static IReadOnlyList<string> ValidateInventoryImageIndices(string analysisJson, int imageCount)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(analysisJson) || imageCount <= 0) return issues;
        try
        {
            using var document = JsonDocument.Parse(analysisJson);
            if (!document.RootElement.TryGetProperty("item_inventory", out var inventory) ||
                inventory.ValueKind != JsonValueKind.Array)
                return issues;
            var reported = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in inventory.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var indices = new HashSet<int>();
                // Index spellings: numbers, "@Image1", "image 1" inside strings,
                // and arrays of those.
                foreach (var field in new[] { "source_images", "sources", "source_image", "source", "image_index", "image" })
                    if (row.TryGetProperty(field, out var node)) CollectIndices(node, indices);
                // Indices are one-based; zero, negatives and anything above imageCount are
                // reported.
                foreach (var index in indices.Where(index => index < 1 || index > imageCount))
                {
                    var issue = $"item_inventory cites @Image{index} but only {imageCount} execution images were uploaded; " +
                                $"use @Image1..@Image{imageCount} and @Video1 for the reference video";
                    // The message text is the dedup key, so one bad index cited by several rows is
                    // reported once.
                    if (reported.Add(issue)) issues.Add(issue);
                }
            }
        }
        catch (JsonException) { }
        return issues;
    }

    /// <summary>
    /// A supplied upper item that is the legible product but is under a reference
    /// coat/jacket/puffer/vest is a physical impossibility — the outer stays
    /// opaque over the supplied top. When the user supplied an upper-layer inner
    /// item but NO outer layer, the reference's outer layer must be removed,
    /// wardrobe_timeline.target_outer set to none, and the reference coat never
    /// kept over the new item. This gate makes the refiner's next attempt carry
    /// the repair.
    /// </summary>
    public static IReadOnlyList<string> ValidateOutermostLayer(string analysisJson)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(analysisJson)) return issues;
        try
        {
            using var document = JsonDocument.Parse(analysisJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("item_inventory", out var inventory) || inventory.ValueKind != JsonValueKind.Array)
                return issues;
            bool suppliedInner = false, suppliedOuter = false;
            foreach (var row in inventory.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var mode = (ReadString(row, "mode") ?? "").Trim().ToLowerInvariant();
                // Preserved or removed rows are not supplied items, so they never count as a
                // supplied inner or outer layer.
                if (mode == "preserve" || mode == "remove") continue;
                var position = (ReadString(row, "position") ?? "").Trim().ToLowerInvariant();
                var item = (ReadString(row, "item_name") ?? ReadString(row, "name") ?? "").Trim().ToLowerInvariant();
                // Outer is tested first, so a row such as "upper jacket" counts as outer and never
                // as inner.
                if (IsOuterGarment(position + " " + item)) suppliedOuter = true;
                else if (position.Contains("upper") || position.Contains("top") ||
                         position.Contains("inner") || position.Contains("full") || position.Contains("dress"))
                    suppliedInner = true;
            }
            // The check applies only when a top was supplied without any outer; a supplied outer
            // legitimately replaces the reference coat.
            if (!suppliedInner || suppliedOuter) return issues;
            var prompt = ReadString(root, "generation_prompt") ?? "";
            if (!root.TryGetProperty("wardrobe_timeline", out var timeline) || timeline.ValueKind != JsonValueKind.Array)
                return issues;
            foreach (var step in timeline.EnumerateArray())
            {
                if (step.ValueKind != JsonValueKind.Object) continue;
                var target = (ReadString(step, "target_outer") ?? "").Trim();
                if (target.Length == 0 || target.Equals("none", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("remove", StringComparison.OrdinalIgnoreCase)) continue;
                // Any target starting with "keep", or naming an outer garment, means the reference
                // outer survives over the supplied top.
                if (target.StartsWith("keep", StringComparison.OrdinalIgnoreCase) || IsOuterGarment(target.ToLowerInvariant()))
                {
                    issues.Add(
                        "the customer supplied an upper inner item but no outer layer; the supplied top must be " +
                        "the outermost layer. Remove the reference's coat/jacket/puffer/vest, set " +
                        "wardrobe_timeline.target_outer to \"none\", and never keep the reference outer over the supplied top");
                    break;
                }
            }
            // The refiner plainly ignores target_outer instructions ("keep the coat above
            // the blouse") — catch the categorical phrasing too.
            if (issues.Count == 0 && Regex.IsMatch(
                    prompt,
                    @"\bkeep\b[^.]{0,120}\b(coats?|jackets?|puffers?|parkas?|fur|vests?|gilets?|outerwear)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                issues.Add("generation_prompt still keeps a reference outer layer over the supplied top; remove the reference coat/jacket/puffer/vest instead");
        }
        catch (JsonException) { }
        return issues;
    }

    private static bool IsOuterGarment(string text) =>
        Regex.IsMatch(text,
            @"\b(coats?|jackets?|puffers?|parkas?|fur|vests?|gilets?|blazers?|outerwear|outer\s+layer)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// An item_inventory row marked remove for a bag, while no bag was supplied
    /// and the user did not request the removal, is drift at the data layer.
    /// The gate makes the refiner's revision keep the reference bag.
    /// </summary>
    public static IReadOnlyList<string> ValidateBagPreservation(string analysisJson)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(analysisJson)) return issues;
        try
        {
            using var document = JsonDocument.Parse(analysisJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("item_inventory", out var inventory) || inventory.ValueKind != JsonValueKind.Array)
                return issues;
            bool suppliedBag = false, bagRemoved = false, removeRequested = false;
            foreach (var row in inventory.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var text = ((ReadString(row, "item_name") ?? ReadString(row, "name") ?? "").Trim() + " "
                            + (ReadString(row, "position") ?? "").Trim()).ToLowerInvariant();
                if (!IsBag(text)) continue;
                var mode = (ReadString(row, "mode") ?? "").Trim().ToLowerInvariant();
                var source = ReadString(row, "source") ?? "";
                if (mode == "replace" || mode == "add")
                {
                    // A replace or add row sourced from @Video1 is the reference's own bag, not a
                    // supplied one.
                    if (!source.Contains("@Video1", StringComparison.OrdinalIgnoreCase))
                        suppliedBag = true;
                }
                else if (mode == "remove")
                {
                    bagRemoved = true;
                    // Only a requested_by value containing "user" excuses a removal; any other or
                    // missing value leaves the removal unrequested.
                    if ((ReadString(row, "requested_by") ?? "").Trim().ToLowerInvariant().Contains("user", StringComparison.Ordinal))
                        removeRequested = true;
                }
            }
            // Supplying a bag justifies dropping the reference bag, so only a removal with neither
            // a supplied bag nor a user request is flagged.
            if (bagRemoved && !suppliedBag && !removeRequested)
                issues.Add(
                    "the reference bag is marked remove but no bag was supplied and the user did not ask to " +
                    "remove it; keep the reference bag unchanged");
        }
        catch (JsonException) { }
        return issues;
    }

    private static bool IsBag(string text) =>
        Regex.IsMatch(text,
            @"\b(bags?|handbags?|totes?|purses?|backpacks?|crossbody)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A replaced position whose generation_prompt still dresses the person in a
    /// different reference item underneath/over the supplied one. A reference
    /// jacket "over a hooded sweatshirt" becomes four types on screen once the
    /// sweatshirt is replaced; every position marked replace is complete, so no
    /// reference item at that position may remain. This check makes the
    /// contradiction the refiner's next motivated repair rather than a file every
    /// audit proves wrong.
    /// </summary>
    public static IReadOnlyList<string> ValidateReplacedPositionUnderlayers(string analysisJson)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(analysisJson)) return issues;
        try
        {
            using var document = JsonDocument.Parse(analysisJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("item_inventory", out var inventory) || inventory.ValueKind != JsonValueKind.Array) return issues;
            var replaced = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in inventory.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var mode = (ReadString(row, "mode") ?? "").Trim().ToLowerInvariant();
                if (mode != "replace" && mode != "add") continue;
                var source = ReadString(row, "source") ?? "";
                // Items taken from the reference video replace nothing, so they add no replaced
                // family.
                if (source.Contains("@Video1", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var family in ReplacedPositionUnderlayers.FamiliesForPosition(ReadString(row, "position") ?? ""))
                {
                    if (!replaced.TryGetValue(family, out var names))
                        replaced[family] = names = new List<string>();
                    names.Add((ReadString(row, "item_name") ?? ReadString(row, "name") ?? "").Trim());
                }
            }
            // With no replaced family there is nothing an underlayer could contradict, so the
            // prompt is not scanned.
            if (replaced.Count == 0) return issues;
            var prompt = ReadString(root, "generation_prompt") ?? "";
            if (prompt.Length == 0) return issues;
            foreach (var (family, noun) in ReplacedPositionUnderlayers.Patterns)
            {
                if (!replaced.TryGetValue(family, out var replacedNames)) continue;
                // The lazy span stops at the first matching noun within 100 characters of the same
                // sentence after a layering preposition; only that first match per family is
                // checked.
                var underlayer = Regex.Match(prompt,
                    @"\b(?:over|under|underneath|atop|beneath|on\s+top\s+of)\b[^.]{0,100}?\b(?<item>" + noun + @")\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!underlayer.Success) continue;
                var item = underlayer.Groups["item"].Value;
                // Legitimate when the underlayer names the same thing as the
                // supplied replacement.
                if (replacedNames.Any(name => name.Contains(item.TrimEnd('s'), StringComparison.OrdinalIgnoreCase))) continue;
                issues.Add(
                    $"generation_prompt keeps a reference {family} underlayer \"{item}\" under/over " +
                    $"the supplied {family} item; every position marked replace is complete, so no " +
                    "reference item at that position may remain");
            }
        }
        catch (JsonException) { }
        return issues;
    }

    /// <summary>
    /// From direct-replication version 5, source_intent.first_frame_hands is a roll-call of the
    /// garment(s) in the person's hands at frame 0, checked against the inventory states and the
    /// wardrobe timeline.
    /// </summary>
    public static IReadOnlyList<string> ValidateFirstFrameHands(string analysisJson)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(analysisJson)) return issues;
        try
        {
            using var document = JsonDocument.Parse(analysisJson);
            var root = document.RootElement;
            // Version is read as an integer only; a missing or non-integer version counts as 0 and
            // skips this check entirely.
            var version = root.TryGetProperty("direct_replication_version", out var versionNode) && versionNode.ValueKind == JsonValueKind.Number && versionNode.TryGetInt32(out var number) ? number : 0;
            if (version < 5) return issues;
            if (!root.TryGetProperty("source_intent", out var intent) || intent.ValueKind != JsonValueKind.Object)
            {
                issues.Add("source_intent.first_frame_hands is missing; list every garment in the person's hands at frame 0 ([] when none)");
                return issues;
            }
            var derived = new List<(string Item, string Variant, string Source, JsonElement States)>();
            if (root.TryGetProperty("item_inventory", out var inventory) && inventory.ValueKind == JsonValueKind.Array)
                foreach (var row in inventory.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    var name = NameOf(row);
                    var source = ReadString(row, "source") ?? "";
                    var original = ReadString(row, "original_item") ?? "";
                    // Rows with neither a name nor a source are skipped; original_item is kept so
                    // a hand item can match by the reference name too.
                    if (name.Length != 0 || source.Length != 0)
                        derived.Add((name, original, source, row.TryGetProperty("states", out var all) ? all : default));
                }
            var timeline = new List<(double Start, double End, string HeldItem)>();
            if (root.TryGetProperty("wardrobe_timeline", out var steps) && steps.ValueKind == JsonValueKind.Array)
                foreach (var step in steps.EnumerateArray())
                {
                    if (step.ValueKind != JsonValueKind.Object) continue;
                    // A step with no readable start or end defaults to 0, so such a step never
                    // covers 0.01s.
                    var start = ReadNumber(step, "start") ?? ReadNumber(step, "start_seconds") ?? 0;
                    var end = ReadNumber(step, "end") ?? ReadNumber(step, "end_seconds") ?? 0;
                    var held = ReadString(step, "held_item") ?? "";
                    timeline.Add((start, end, held));
                }
            var listed = new List<string>();
            if (intent.TryGetProperty("first_frame_hands", out var listedNode) && listedNode.ValueKind == JsonValueKind.Array)
            {
                foreach (var node in listedNode.EnumerateArray())
                {
                    var value = node.ValueKind == JsonValueKind.String ? (node.GetString() ?? "").Trim()
                        : node.ValueKind == JsonValueKind.Object ? NameOf(node) : "";
                    // Duplicate names are dropped case-insensitively so one item is checked once.
                    if (value.Length > 0 && !listed.Contains(value, StringComparer.OrdinalIgnoreCase)) listed.Add(value);
                }
                // An explicit empty roll-call is a real empty hand.
                if (listed.Count == 0)
                    return issues;
            }
            else
            {
                // Without a roll-call, derive it from inventory items held at 0s.
                foreach (var item in derived)
                {
                    if (item.Item1 is not { Length: > 0 } || item.States.ValueKind != JsonValueKind.Array || item.States.GetArrayLength() == 0)
                        continue;
                    var first = item.States[0];
                    var initialState = ReadString(first, "state") ?? "";
                    var initialStart = ReadNumber(first, "start") ?? 0;
                    // 0.01s is the tolerance for frame 0; a held state starting at 0.005 still
                    // counts as held at the first frame.
                    if (initialState.Equals("held", StringComparison.OrdinalIgnoreCase) && initialStart <= 0.01 &&
                        !listed.Contains(item.Item1, StringComparer.OrdinalIgnoreCase))
                        listed.Add(item.Item1);
                }
                if (listed.Count == 0)
                {
                    issues.Add(
                        "source_intent.first_frame_hands is missing; list every garment in the person's hands at frame 0 ([] when none)");
                    return issues;
                }
            }
            // A first-frame hand item must match an item_inventory row whose states start
            // with held at 0, and the timeline's held_item at 0 must name it.
            foreach (var name in listed)
            {
                // Matching is substring in either direction against both the item and its original
                // name, so "scarf" matches "red wool scarf".
                var match = derived.FirstOrDefault(item =>
                    (item.Item1.Length > 0 && (item.Item1.Contains(name, StringComparison.OrdinalIgnoreCase) || name.Contains(item.Item1, StringComparison.OrdinalIgnoreCase))) ||
                    (item.Item2.Length > 0 && (item.Item2.Contains(name, StringComparison.OrdinalIgnoreCase) || name.Contains(item.Item2, StringComparison.OrdinalIgnoreCase))));
                // A default tuple has a null item name, which marks no match.
                if (match.Item1 is null)
                {
                    issues.Add($"first_frame_hands lists \"{name}\" but item_inventory has no matching row");
                    continue;
                }
                var initialState = "";
                // With no states the start stays at MaxValue, so the held-at-0 test always fails
                // for that row.
                var initialStart = double.MaxValue;
                if (match.States.ValueKind == JsonValueKind.Array && match.States.GetArrayLength() > 0)
                {
                    var first = match.States[0];
                    initialState = ReadString(first, "state") ?? "";
                    initialStart = ReadNumber(first, "start") ?? 0;
                }
                if (!initialState.Equals("held", StringComparison.OrdinalIgnoreCase) || initialStart > 0.01)
                    issues.Add($"first_frame_hands lists \"{name}\" but its item_inventory.states do not start with held at 0s");
                // An empty timeline skips the held_item check; only a timeline that exists must
                // name the item.
                if (timeline.Count > 0)
                {
                    // The first step covering 0.01s is used; when none covers it the default tuple
                    // gives an empty held item and the check fails.
                    var held = timeline.FirstOrDefault(segment => segment.Start <= 0.01 && segment.End > 0.01).HeldItem ?? "";
                    // The word-overlap fallback lets "wool coat" match a held_item of "the coat in
                    // hand" through the shared word "coat".
                    if (held.Length == 0 || (!held.Contains(name, StringComparison.OrdinalIgnoreCase) && !NamesOverlap(name, held)))
                        issues.Add($"first_frame_hands lists \"{name}\" but wardrobe_timeline has no held_item naming it at 0s");
                }
            }
        }
        catch (JsonException) { }
        return issues;
    }

    private static string? ReadString(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.String
            ? node.GetString() : null;

    private static double? ReadNumber(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var node)) return null;
        if (node.ValueKind == JsonValueKind.Number && node.TryGetDouble(out var value)) return value;
        // Numbers stored as strings are parsed with the invariant culture, so "1.5" reads as 1.5
        // on any machine.
        return node.ValueKind == JsonValueKind.String && double.TryParse(node.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    private static bool NamesOverlap(string left, string right)
    {
        // Words shorter than four letters and filler words are ignored, so overlap needs a shared
        // meaningful noun such as "jacket".
        IEnumerable<string> Words(string value) => Regex.Split(value.ToLowerInvariant(), @"[^a-z0-9]+")
            .Where(word => word.Length >= 4)
            .Where(word => word is not ("held" or "worn" or "item" or "with" or "from" or "this" or "that" or "garment" or "replacing"));
        var rightWords = Words(right).ToHashSet(StringComparer.Ordinal);
        return Words(left).Any(rightWords.Contains);
    }

    /// <summary>
    /// Checks the author's prose against the resolved plan: identity-image citations used as
    /// product sources, replacement images the color plan never assigns, prose that keeps an
    /// assigned look, and replacements outside the selected scope.
    /// </summary>
    public static IReadOnlyList<string> ValidateAuthor(
        string author,
        VideoSourceIntentPlan plan,
        VideoReplacementScope scope = VideoReplacementScope.Auto,
        int? identityImageIndex = null,
        string otherScopeText = null)
    {
        var issues = new List<string>();
        var text = author ?? "";

        // 1. The portrait is face/hairstyle identity only. Citing it as a product
        //    source recreates the wrong item.
        if (identityImageIndex is { } identity)
        {
            // Sentences split after . ! ? or ;, so each citation is judged with only its own
            // clause's words.
            foreach (var sentence in Regex.Split(text, @"(?<=[.!?;])\s+"))
            {
                // The (?!\d) guard keeps @Image1 from matching @Image12.
                if (Regex.IsMatch(sentence, $@"@Image{identity}(?!\d)", RegexOptions.IgnoreCase) &&
                    Regex.IsMatch(sentence, @"\b(supplied|supplies|provide[sd]?|source[sd]?|sourced|taken?|comes?|from)\b", RegexOptions.IgnoreCase) &&
                    !Regex.IsMatch(sentence, @"\b(face|faces|hairstyle|hair|identity|portrait|person|head)\b", RegexOptions.IgnoreCase))
                {
                    var quoted = sentence.Length <= 160 ? sentence : sentence[..160] + "…";
                    issues.Add($"author cites identity image @Image{identity} as a product source: \"{quoted}\" — the selected portrait supplies face and hairstyle only; cite only the item's assigned source image");
                    break;
                }
            }
        }

        // 2. Every reference image that holds only unused variants must not be cited
        //    as a replacement source unless the sentence says to keep the reference.
        //    A coherent plan that quietly drops a mapping re-creates exactly the
        //    wrong item.
        var usedImages = plan.Groups.SelectMany(group => group.Variants).Where(variant => variant.Used)
            .SelectMany(variant => variant.SourceImages).ToHashSet();
        // An image shared with any used variant is excluded, so only images that back nothing used
        // are checked.
        foreach (var index in plan.Groups.SelectMany(group => group.Variants)
                     .Where(variant => !variant.Used)
                     .SelectMany(variant => variant.SourceImages)
                     .Where(index => !usedImages.Contains(index))
                     .Distinct().ToArray())
        {
            foreach (var sentence in Regex.Split(text, @"(?<=[.!?;])\s+"))
            {
                if (!Regex.IsMatch(sentence, $@"@Image{index}(?!\d)", RegexOptions.IgnoreCase)) continue;
                // Sentences saying to keep or never use the image are not replacement citations.
                if (Regex.IsMatch(sentence, @"\b(keep|retain|preserve|unchanged|do not|never)\b", RegexOptions.IgnoreCase)) continue;
                var variant = plan.Groups
                    .SelectMany(group => group.Variants.Select(inner => new { group, variant = inner }))
                    .FirstOrDefault(pair => !pair.variant.Used && pair.variant.SourceImages.Contains(index));
                var where = variant is null ? "" : $" ({variant.group.GroupId}/{variant.variant.VariantId})";
                issues.Add($"author replaces with @Image{index} but color_plan never assigns that variant{where}; add a color_plan row (look_id, group_id, variant_id) for the look segment that uses it, or stop citing it as a replacement source");
                break; // one report per image is enough
            }
        }

        // 3. A look the author did assign must not be contradicted back to "keep the
        //    original" in the prose — that is the same drift another layer.
        foreach (var assignment in plan.ColorPlan.Where(item => !item.PreserveReference))
        {
            foreach (var sentence in Regex.Split(text, @"(?<=[.!?;])\s+"))
            {
                if (!sentence.Contains(assignment.LookId, StringComparison.OrdinalIgnoreCase)) continue;
                // Every sentence mentioning the look id with keep-words is reported; there is no
                // break, so several contradictions yield several issues.
                if (Regex.IsMatch(sentence, @"\b(keep|retain|preserve|unchanged|unassigned|as is)\b", RegexOptions.IgnoreCase))
                    issues.Add($"author keeps the original while {assignment.LookId} is assigned {assignment.GroupId}/{assignment.VariantId}");
            }
        }

        // 4. A scoped replacement must not replace positions the user did not select.
        if (scope != VideoReplacementScope.Auto && !scope.HasFlag(VideoReplacementScope.FullLook))
        {
            // A sentence mentioning more than one position ("keep the skirt and replace
            // the top...") cannot be attributed by its last keyword alone.
            var roleWords = new (VideoReplacementScope Role, string[] Words)[]
            {
                (VideoReplacementScope.Upper, new[] { "top", "jacket", "shirt", "coat", "cardigan", "outerwear", "upper body" }),
                (VideoReplacementScope.Inner, new[] { "inner", "undershirt", "tank top" }),
                (VideoReplacementScope.Lower, new[] { "pants", "trousers", "skirt", "shorts", "lower body", "bottoms" }),
                (VideoReplacementScope.Footwear, new[] { "shoe", "shoes", "sneakers", "boots", "footwear", "feet" }),
                (VideoReplacementScope.Bag, new[] { "bag", "handbag", "backpack", "purse", "crossbody" }),
                (VideoReplacementScope.Accessories, new[] { "hat", "cap", "glasses", "sunglasses", "necklace", "earring", "jewelry", "belt", "scarf", "accessory" })
            };
            foreach (var sentence in Regex.Split(text, @"(?<=[.!?;])\s+"))
            {
                if (!Regex.IsMatch(sentence, @"\breplace\b", RegexOptions.IgnoreCase)) continue;
                // Negated or keep sentences are skipped, so "do not replace the bag" never counts
                // as an out-of-scope replacement.
                if (Regex.IsMatch(sentence, @"\b(not|never|keep|preserve|unchanged|do not)\b", RegexOptions.IgnoreCase)) continue;
                // Attribute by the earliest role keyword in the sentence, not by the
                // last keyword.
                var offender = roleWords
                    .SelectMany(role => role.Words.Select(word => new { role.Role, Index = FirstRoleWordIndex(sentence, word) }))
                    .Where(match => match.Index >= 0)
                    .OrderBy(match => match.Index)
                    .Select(match => (VideoReplacementScope?)match.Role)
                    .FirstOrDefault();
                // A sentence naming the user's custom target is allowed even when its role keyword
                // falls outside the scope; only the first offending sentence is reported.
                if (offender is { } role && !scope.HasFlag(role) && !MentionsCustomTarget(sentence, otherScopeText))
                {
                    issues.Add($"author replaces {role} while the selected replacement scope excludes it: \"{sentence.Trim()}\"");
                    break;
                }
            }
        }

        return issues;
    }

    private static readonly Regex SceneObject = new(
        @"\b(background|backdrop|wall|walls|floor|ground|room|interior|exterior|street|sidewalk|environment|scene|bystander|incidental prop)\b(?!-)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Compound describers, not wardrobe claims: "floor-length hem" is a
    // dress/skirt hem length, "interior lining/pocket" is garment construction.
    // Without stripping them first, a garment description would be routed to the
    // background channel.
    private static readonly Regex GarmentCompound = new(
        @"\b(?:floor|ground)[- ]length\b|\binterior\s+(?:lining|pocket|fabric|padding|zip(?:per)?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static int FirstRoleWordIndex(string sentence, string word)
    {
        // Whole-word matching: bare "top" must not match inside stop(ped)/worktop,
        // nor "hat" inside whatever.
        var inflection = word.EndsWith("y", StringComparison.OrdinalIgnoreCase) ? "(?:y|ies)" : "(?:s|es)?";
        var stem = (word.EndsWith("y", StringComparison.OrdinalIgnoreCase) ? word[..^1] : word);
        var found = Regex.Match(sentence, @"\b" + Regex.Escape(stem) + inflection + @"\b", RegexOptions.IgnoreCase);
        return found.Success ? found.Index : -1;
    }

    private static bool MentionsCustomTarget(string sentence, string otherText)
    {
        if (string.IsNullOrWhiteSpace(otherText)) return false;
        // Custom target text is split on ASCII and full-width separators and on the conjunctions
        // shown, so each named item is matched alone.
        return Regex.Split(otherText, @"[,，、;；/|\s]+")
            .SelectMany(token => Regex.Split(token, @"[和与及]"))
            .Select(token => token.Trim())
            .Any(token => token.Length > 0 && sentence.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collect every image index a field references: numbers, "@Image5"/"Image 5"
    /// strings, and arrays of those.
    /// </summary>
    private static void CollectIndices(JsonElement value, HashSet<int> indices)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                // Non-integer numbers such as 1.5 fail TryGetInt32 and are ignored.
                if (value.TryGetInt32(out var number)) indices.Add(number);
                break;
            case JsonValueKind.String:
                // Both "@Image5" and "image 5" forms are read, and every match in the string is
                // collected.
                foreach (Match match in Regex.Matches(value.GetString() ?? "", @"@?Image\s*(\d+)", RegexOptions.IgnoreCase))
                    if (int.TryParse(match.Groups[1].Value, out var parsed)) indices.Add(parsed);
                break;
            case JsonValueKind.Array:
                foreach (var nested in value.EnumerateArray()) CollectIndices(nested, indices);
                break;
        }
    }

    internal static string NameOf(JsonElement row) =>
        (ReadString(row, "item") ?? ReadString(row, "item_name") ?? ReadString(row, "name") ?? "").Trim();
}
