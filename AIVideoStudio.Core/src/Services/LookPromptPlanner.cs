/*
 * Builds one fixed text prompt that dresses the person in @Video1 in a supplied complete outfit,
 * and returns null whenever the inputs fall outside that single case. TryBuild checks the flags,
 * parses the analysis JSON from the preparation result and sorts each inventory row into a
 * base-outfit position or a standalone add-on role using keyword helpers. It then assembles
 * labelled prompt sections and checks that every @Image cue it wrote is in range and present. On
 * success it writes the prompt and a "look_prompt" marker back into the analysis JSON, which
 * IsCodeOwnedShortPrompt recognizes later.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Deterministic Seedance prompt for a complete look.</summary>
public sealed record LookPromptPlan(
    string Prompt,
    string AnalysisJson,
    string Reason);

public static class LookPromptPlanner
{
    public static LookPromptPlan? TryBuild(
        JointVideoPreparationResult result, int outfitCount, int productCount,
        bool hasIdentity, bool preserveReferenceIdentity, bool preserveReferenceOutfit,
        GenerationMode mode, VideoPresentationMode? presentation, bool compilation,
        bool selfDirected, VideoReplacementScope replacementScope,
        IReadOnlyList<string>? explicitRemovalLabels = null,
        IReadOnlyList<LookTimelineBeat>? timeline = null,
        double timelineStep = 0.5)
    {
        // Only a plain Swap qualifies; a compilation or a self-directed run always gets null.
        if (mode != GenerationMode.Swap
            || compilation || selfDirected)
            return null;
        // A null presentation maps to the enum default here, so both null and the default value
        // pass and any other value is rejected.
        if (presentation.GetValueOrDefault() != default)
            return null;
        // Rejects when the reference outfit must stay or when the scope is narrower than the whole
        // outfit; the default scope counts as whole-outfit.
        if (preserveReferenceOutfit
            || (replacementScope != default && replacementScope != VideoReplacementScope.EntireOutfit))
            return null;
        if (outfitCount <= 0 || string.IsNullOrWhiteSpace(result.Plan.RawJson))
            return null;

        JsonObject analysis;
        try
        {
            // Malformed JSON or a non-object root throws, and the catch turns both into a null
            // plan.
            analysis = JsonNode.Parse(result.Plan.RawJson)!.AsObject();
        }
        catch (Exception)
        {
            return null;
        }

        // A missing family reads as empty and passes; only "goods" and "mixed" catalogs are turned
        // away.
        var family = analysis["product_family"]?.GetValue<string>() ?? "";
        if (family.Equals("goods", StringComparison.OrdinalIgnoreCase)
            || family.Equals("mixed", StringComparison.OrdinalIgnoreCase))
            return null;
        if (analysis["item_inventory"] is not JsonArray inventory || inventory.Count == 0)
            return null;

        // More than one source group whose kind contains "complete" means several complete looks
        // were supplied. For example, two groups of kind "complete_look" give a count of 2, so the
        // method returns null.
        var sourceGroupsValue = analysis["source_intent"]?["source_groups"];
        if (sourceGroupsValue is JsonArray sourceGroups &&
            sourceGroups.Count(group => (group?["kind"]?.GetValue<string>() ?? "")
                .Contains("complete", StringComparison.OrdinalIgnoreCase)) > 1)
            return null;
        // A colour plan that refers to more than one distinct non-empty look_id, compared
        // case-insensitively, also means several looks and is rejected.
        var colorPlanValue = analysis["source_intent"]?["color_plan"];
        if (colorPlanValue is JsonArray colorPlan &&
            colorPlan.Select(row => row?["look_id"]?.GetValue<string>() ?? "")
                  .Where(look => look.Length > 0)
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .Count() > 1)
            return null;

        var identityOffset = hasIdentity ? 1 : 0;
        int outfitStart = identityOffset + 1;
        int outfitEnd = identityOffset + outfitCount;
        int productStart = outfitEnd + 1;
        int totalImages = identityOffset + outfitCount + productCount;

        // baseRoles collects outfit positions, baseCues collects the outfit image numbers (sorted,
        // no repeats) and addOns collects product-only items. preserveSupplied records whether any
        // base row is flagged base_look.
        var baseRoles = new List<string>();
        var baseCues = new SortedSet<int>();
        var addOns = new List<(string Role, int[] Images, string Name)>();
        var preserveSupplied = false;

        foreach (var node in inventory)
        {
            if (node is not JsonObject row) continue;
            var name = Text(row, "item_name") ?? Text(row, "name") ?? "";
            var mode2 = Text(row, "mode") ?? "";
            // Rows that only keep or remove an item from the video supply nothing, so they add no
            // position or cue.
            if (mode2 is "preserve" or "remove") continue;
            var numbers = SourceImages(row);
            if (numbers.Length == 0) continue;
            // The identity number is in neither range, so a row citing only @Image1 counts as
            // neither base nor product and is skipped.
            bool hasBase = numbers.Any(i => i >= outfitStart && i <= outfitEnd);
            bool hasProduct = numbers.Any(i => i >= productStart && i <= productStart + productCount - 1);

            // A row backed only by product images is an add-on. Its role must be recognizable,
            // otherwise the whole plan is abandoned rather than the row being dropped. Only
            // numbers at or above productStart are kept for it.
            if (hasProduct && !hasBase)
            {
                var role = ProductRole(Text(row, "position") ?? "", name);
                if (role == null) return null; // cannot place a standalone image honestly
                addOns.Add((role, numbers.Where(i => i >= productStart).ToArray(), name));
                continue;
            }
            // Unlike add-ons, a base row whose position cannot be recognized is skipped without
            // failing the plan.
            if (!hasBase) continue;
            var position = BasePosition(Text(row, "position") ?? "", name);
            if (position == null) continue;
            baseRoles.Add(position);
            foreach (var cue in numbers.Where(i => i >= outfitStart && i <= outfitEnd))
                baseCues.Add(cue);
            if (row["base_look"]?.GetValue<bool>() == true)
                preserveSupplied = true;
        }

        baseRoles = baseRoles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (baseRoles.Count == 0) return null;
        // The plan requires at least one base row explicitly marked base_look; recognized
        // positions alone are not enough.
        if (!preserveSupplied) return null;

        // Add-ons sharing a role must name the same item and, if there are several rows, cite one
        // image. For example, two "headwear" rows named "cap" from @Image4 and @Image5 are
        // rejected, while both from @Image4 merge into [4].
        var grouped = addOns.GroupBy(x => x.Role, StringComparer.OrdinalIgnoreCase).ToArray();
        if (grouped.Any(group => group.Select(x => x.Item3)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
            return null;
        if (grouped.Any(group => group.Count() > 1 &&
            group.SelectMany(x => x.Images).Distinct().Count() > 1))
            return null;
        var groupedAddOns = grouped.Select(group => (
            Role: group.Key,
            Images: group.SelectMany(x => x.Images).Distinct().Order().ToArray())).ToArray();

        // Each add-on position is removed and then appended, so it ends up listed once at the end.
        // Base [upper body, lower body] plus a footwear add-on gives [upper body, lower body,
        // footwear].
        var replaced = new List<string>(baseRoles);
        foreach (var addOn in groupedAddOns)
        {
            var position = PositionForRole(addOn.Role);
            if (position == null) return null;
            replaced.RemoveAll(x => string.Equals(x, position, StringComparison.OrdinalIgnoreCase));
            replaced.Add(position);
        }
        replaced = replaced.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var allRemovals = VideoAccessoryRemoval.PromptRemovalLabels(explicitRemovalLabels);
        // A removal label is set aside only when no add-on covers its role, because an add-on will
        // be worn at that spot instead of leaving it empty.
        var setAsideRemovals = allRemovals
            .Where(label => !groupedAddOns.Any(a => SameRemovalRole(a.Role, label)))
            .ToArray();
        // Despite the name, these are the core positions that are neither replaced nor named by a
        // removal label. The PRESERVE section keeps them unchanged from @Video1.
        var removedRoles = CorePositions
            .Where(p => !replaced.Contains(p, StringComparer.OrdinalIgnoreCase)
                        && !VideoAccessoryRemoval.NamesRemovedItem(p, allRemovals))
            .ToList();
        // When the explicit labels include a custom label that HasUntranslatableCustom reports,
        // the kept-position list is emptied, so no PRESERVE section is written.
        if (VideoAccessoryRemoval.HasUntranslatableCustom(explicitRemovalLabels))
            removedRoles.Clear();

        if (baseCues.Count == 0)
            baseCues.UnionWith(Enumerable.Range(outfitStart, outfitCount));

        // Two cues render as "@Image2 and @Image3 supply … are"; a single cue switches the verb to
        // singular.
        var outfitRefs = string.Join(" and ", baseCues.Select(i => $"@Image{i}"));
        var cueWord = baseCues.Count == 1 ? "supplies" : "supply";
        var cueVerb = baseCues.Count == 1 ? "is" : "are";

        // Follow the reference person's own timeline (see ReferenceTimelineReading).
        var laterLooks = ReferenceTimelineReading.LaterLooks(timeline,
            replaced.Where(position => position is "upper body" or "lower body" or "legs" or "footwear")
                    .Select(position => position.Replace(' ', '_'))).ToList();
        // For headwear and bags kept from the video, any timeline change text is collected. The
        // frame-by-frame sentence is added only when the timeline has at least one run for such a
        // position. The underscore form is converted back to a space so it matches the entries in
        // removedRoles.
        var keptBeatClauses = new List<string>();
        var reference = false;
        foreach (var position in new[] { "headwear", "carried_bag" })
            if (removedRoles.Contains(position.Replace('_', ' ')))
            {
                if (ReferenceTimelineReading.Runs(timeline, position).Count > 0) reference = true;
                var change = ReferenceTimelineReading.ChangeText(timeline, timelineStep, position);
                if (change != null)
                    keptBeatClauses.Add(change);
            }
        var removalSentence = keptBeatClauses.Count > 0
            ? "PRESERVE THROUGH THE VIDEO — kept headwear and bags follow @Video1 frame by frame: "
                + Join(keptBeatClauses)
                + ". In each frame the person has the headwear and bag that the same frame of @Video1 shows."
            : "PRESERVE THROUGH THE VIDEO — kept headwear and bags follow @Video1 frame by frame. "
              + "In each frame the person has the headwear and bag that the same frame of @Video1 shows.";

        // Sections are appended in a fixed order and later joined with single spaces into one
        // paragraph.
        var parts = new List<string>
        {
            "Edit @Video1.",
            $"IDENTITY — {LookIdentityPrompt.Head(hasIdentity, preserveReferenceIdentity, removedRoles.Contains("headwear"), "")} " +
            $"{outfitRefs} {cueWord} clothing only; if it contains a face, that face is masked " +
            "and never used for identity.",
            "HEAD — head presence follows @Video1: if a shot shows the head, render a complete head " +
            "with the identity source; if a shot is lower-body or headless, keep that framing and " +
            "never invent a head. A headless look never causes a missing or cropped head.",
            $"BASE LOOK — {outfitRefs} {cueVerb} the base outfit. Replace only: {Join(replaced)}. " +
            "The supplied outfit is worn from the first frame to the last. Do not copy its face, hair, " +
            "body, pose, background, layout or the photograph itself."
        };
        if (removedRoles.Count > 0)
            parts.Add("PRESERVE — keep @Video1 unchanged at: " + Join(removedRoles) +
                      ". Do not invent, add or copy a replacement for a position that was not supplied.");
        if (reference) parts.Add(removalSentence);
        // Each merged add-on gets one line naming its cues and role-specific wearing rules,
        // followed by the shared instruction not to copy the person in the photo.
        if (groupedAddOns.Length > 0)
        {
            parts.Add("ADD-ONS — each add-on supplies only its own position; never merge it into the base look, " +
                      "duplicate it or let it replace the whole outfit.");
            foreach (var addOn in groupedAddOns)
            {
                var cues = string.Join(" and ", addOn.Images.Select(i => $"@Image{i}"));
                parts.Add($"{cues} = " + addOn.Role switch
                {
                    "carried bag" =>
                        "carried bag: carry it from the first frame to the last; replace @Video1's carried bag if " +
                        "present, otherwise add it. Exactly one bag; no duplicate.",
                    "headwear" =>
                        "headwear/head-worn accessory: wear it from the first frame; replace @Video1's hat/headwear " +
                        "if present, otherwise add it. " +
                        "If it is headphones/earphones, wear them on the head/over the ears or around the neck, " +
                        "never as a hat or on the shoulder/back/waist. No pick-up or put-on beat; exactly one.",
                    "outer" =>
                        "outermost coat: wear it as the only outer layer from the first frame, over the base top/dress. " +
                        "Remove @Video1's original outer completely; the base look's own outer layer, " +
                        "if any, must never appear as a second outer layer.",
                    "lower body" =>
                        "lower garment: it is the authoritative lower body item; replace the base look's lower and " +
                        "@Video1's lower with it; never show both.",
                    "footwear" =>
                        "footwear: replace @Video1's footwear; wear it directly with no reference socks or underlayers " +
                        "unless separately supplied; exactly one pair.",
                    "upper body" =>
                        "upper garment: replace the base look's upper and @Video1's upper with it; never show both.",
                    _ => $"{addOn.Role}: supply only that position and replace the matching @Video1 item."
                } + " If the image contains a person, use only that item; never copy the person's face, " +
                    "hair, body, pose, background or the photograph itself.");
            }
        }
        // Only removals that no add-on covers are listed, so a label is never both removed and
        // worn.
        if (setAsideRemovals.Length > 0)
            parts.Add("EXPLICIT REMOVALS — remove only these reference roles: " +
                      string.Join(", ", setAsideRemovals) +
                      "; remove them completely in every frame and naturally fill the exposed area. " +
                      "Never replace a removed item with another of its role unless the customer supplied one. " +
                      "Do not remove anything else.");

        // The closing clause mentions EXPLICIT REMOVALS only when that section was actually added
        // above.
        parts.Add("OLD GARMENT — at every replaced position (" + Join(replaced) + "), remove the " +
                  "reference item completely, including attached components: shoulder epaulettes, shoulder " +
                  "tabs, zippers, snaps, buttons, quilting, pockets, cuffs, trims and hardware. " +
                  "The supplied item's construction is the only construction; preserve the reference " +
                  "item at every position not replaced" +
                  (setAsideRemovals.Length > 0 ? ", except the roles in EXPLICIT REMOVALS." : "."));
        if (laterLooks.Count > 0)
            parts.Add("LATER CUTS — the reference person changes into other clothes in a later cut (" +
                      Join(laterLooks) + "); those clothes are OLD as well, and the supplied outfit is " +
                      "worn after that change exactly as before it.");
        parts.Add("CONTINUITY — the supplied outfit and add-ons stay worn/carried from the first frame " +
                  "to the last; never revert to the reference outfit. The final frame is not a preserve " +
                  "instruction. A held or put-on beat is copied only when @Video1 itself shows it.");
        parts.Add("FRAMING — follow @Video1's framing, camera, cuts, timing, actions, scene and light; " +
                  "never crop or zoom to match the look image. A calf-cropped or headless look never " +
                  "authorizes cropping the output.");
        parts.Add("SOURCE — customer photos are evidence only; never paste, insert, collage, inset or " +
                  "reproduce a customer photo, crop or board in any frame or panel. If @Video1 has a " +
                  "collage, keep its layout and repeat the edited @Video1 person/scene, never a customer photo.");
        var tail = LookIdentityPrompt.Tail(hasIdentity, preserveReferenceIdentity);
        if (!string.IsNullOrEmpty(tail)) parts.Add(tail!);
        parts.Add("No text, caption, subtitle or watermark.");

        // A prompt longer than 20,000 characters makes the whole plan fail rather than being
        // truncated.
        var prompt = string.Join(" ", parts);
        if (prompt.Length > 20_000)
            return null;
        // The finished text is checked for cues: every @Image number must lie in 1..totalImages,
        // the identity cue must appear when there is an identity, and every base and add-on image
        // must be cited. Any miss returns null.
        var cuesInPrompt = Regex.Matches(prompt, @"@Image(\d+)", RegexOptions.IgnoreCase)
            .Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();
        if (cuesInPrompt.Any(i => i < 1 || i > totalImages)) return null;
        if (hasIdentity && !prompt.Contains("@Image1", StringComparison.Ordinal)) return null;
        foreach (var cue in baseCues)
            if (!prompt.Contains($"@Image{cue}", StringComparison.Ordinal)) return null;
        foreach (var addOn in groupedAddOns)
            foreach (var image in addOn.Images)
                if (!prompt.Contains($"@Image{image}", StringComparison.Ordinal)) return null;

        // These markers tag the analysis as planner-built; IsCodeOwnedShortPrompt accepts
        // "planner". product_family is set to "apparel" only when the key is missing or JSON null.
        analysis["look_prompt"] = "planner";
        analysis["direct_replication_version"] = 6;
        analysis["generation_prompt"] = prompt;
        analysis["product_family"] ??= "apparel";
        return new LookPromptPlan(prompt, analysis.ToJsonString(), "complete_look_compact");
    }

    /// <summary>
    /// Returns true when "look_prompt" is one of the three listed strings. The marker may sit at
    /// the root or one level down under an object named "result". Blank or malformed JSON gives
    /// false.
    /// </summary>
    public static bool IsCodeOwnedShortPrompt(string? analysisJson)
    {
        if (string.IsNullOrWhiteSpace(analysisJson))
            return false;

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(analysisJson);
            var root = document.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object &&
                root.TryGetProperty("result", out var inner) &&
                inner.ValueKind == System.Text.Json.JsonValueKind.Object)
                root = inner;

            return root.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   root.TryGetProperty("look_prompt", out var source) &&
                   source.ValueKind == System.Text.Json.JsonValueKind.String &&
                   source.GetString() is "coverage" or "planner" or "flat_lay";
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Join(IEnumerable<string> values) => string.Join(", ", values);

    /// <summary>Whether a measured inventory label names an item of a planner
    /// add-on's role — it would be worn there, so it is not a removal.</summary>
    public static bool SameRemovalRole(string? addOnRole, string label)
        => !string.IsNullOrWhiteSpace(addOnRole)
           && VideoAccessoryRemoval.NamesRemovedItem(addOnRole, new[] { label });

    /// <summary>
    /// Returns null for a missing key, for a nested object or array, and for a value that is not a
    /// string, such as a number.
    /// </summary>
    private static string? Text(JsonObject row, string key) =>
        row[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static int[] SourceImages(JsonObject row)
    {
        var numbers = new SortedSet<int>();
        if (row["source_images"] is JsonArray array)
            foreach (var item in array)
                if (item is JsonValue value && value.TryGetValue<int>(out var n) && n > 0)
                    numbers.Add(n);
        foreach (Match match in Regex.Matches(Text(row, "source") ?? "", @"@Image(\d+)", RegexOptions.IgnoreCase))
            if (int.TryParse(match.Groups[1].Value, out var n) && n > 0)
                numbers.Add(n);
        return numbers.ToArray();
    }

    /// <summary>
    /// This order sets the listing order of the PRESERVE section. "outer" is not a core position,
    /// so it is never listed as kept.
    /// </summary>
    private static readonly string[] CorePositions =
        ["upper body", "lower body", "legs", "footwear", "headwear", "carried bag"];

    /// <summary>
    /// The first match wins and the tests are substring checks, so order matters: "cap sleeve top"
    /// maps to headwear because "cap" is tested before "top". Jackets and coats count as upper body
    /// here, whereas ProductRole maps them to outer.
    /// </summary>
    private static string? BasePosition(string position, string name)
    {
        var text = (position + " " + name).ToLowerInvariant();
        if (text.Contains("bag") || text.Contains("carried")) return "carried bag";
        if (text.Contains("hat") || text.Contains("cap") || text.Contains("headwear") || text.Contains("headband"))
            return "headwear";
        if (text.Contains("foot") || text.Contains("shoe") || text.Contains("sneaker") || text.Contains("boot"))
            return "footwear";
        if (text.Contains("leg") || text.Contains("sock") || text.Contains("stocking")) return "legs";
        if (text.Contains("lower") || text.Contains("skirt") || text.Contains("trouser") || text.Contains("pant") ||
            text.Contains("short")) return "lower body";
        if (text.Contains("upper") || text.Contains("top") || text.Contains("shirt") || text.Contains("sweater") ||
            text.Contains("hoodie") || text.Contains("jacket") || text.Contains("coat")) return "upper body";
        return null;
    }

    /// <summary>
    /// Checks run in order over position plus name. For example, "puffer boot" maps to outer
    /// because the coat test comes before footwear. No add-on can take the legs role, and a null
    /// result makes TryBuild abandon the plan.
    /// </summary>
    private static string? ProductRole(string position, string name)
    {
        var text = (position + " " + name).ToLowerInvariant();
        if (text.Contains("bag") || text.Contains("carried") || text.Contains("tote")) return "carried bag";
        if (text.Contains("hat") || text.Contains("cap") || text.Contains("headwear") || text.Contains("headband"))
            return "headwear";
        if (text.Contains("coat") || text.Contains("outer") || text.Contains("jacket") || text.Contains("puffer"))
            return "outer";
        if (text.Contains("foot") || text.Contains("shoe") || text.Contains("sneaker") || text.Contains("boot"))
            return "footwear";
        if (text.Contains("lower") || text.Contains("skirt") || text.Contains("trouser") || text.Contains("pant") ||
            text.Contains("short")) return "lower body";
        if (text.Contains("upper") || text.Contains("top") || text.Contains("shirt") || text.Contains("sweater") ||
            text.Contains("hoodie")) return "upper body";
        return null;
    }

    /// <summary>
    /// Maps each role that ProductRole can return to the position of the same name; any other
    /// string gives null, which makes TryBuild fail.
    /// </summary>
    private static string? PositionForRole(string role) => role switch
    {
        "carried bag" => "carried bag",
        "headwear" => "headwear",
        "outer" => "outer",
        "lower body" => "lower body",
        "footwear" => "footwear",
        "upper body" => "upper body",
        _ => null
    };
}
