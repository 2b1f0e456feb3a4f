/*
 * Turns a model's JSON analysis of a reference video and its numbered source images into a checked
 * plan: ordered look segments, source groups with color variants, and per-segment color
 * assignments, plus warnings for everything dropped, repaired or guessed. Resolve parses the text,
 * optionally descends into a nested source_intent object, then calls ParseSegments, ParseGroups
 * and ParsePlan in that order, because plan entries are validated against the segment ids and the
 * group/variant keys built first. It then adds variants whose images the generation prompt cites
 * as @ImageN, fills uncovered segments with preserve-reference entries, de-duplicates and orders
 * assignments, downgrades low-confidence ones, and marks each variant used or unused. Id matching
 * is case-insensitive, and compound keys join ids with the U+001F separator.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Semantic intent resolution remains model-driven, but code mechanically
/// verifies the returned JSON against the proven source-image evidence and the
/// immutable reference. Missing/contradictory parts become explicit warnings
/// rather than being hidden by rendering.
/// </summary>
public static class VideoSourceIntentResolver
{
    /// <summary>
    /// Read-only public adapter for re-verifying historical or hand-corrected
    /// look-plan JSON against the immutable reference timeline. It unwraps a
    /// nested source_intent object when present.
    /// </summary>
    public static VideoSourceIntentPlan Resolve(
        string analysisJson,
        int imageCount,
        double durationSeconds,
        int? identityImageIndex = null)
    {
        // Null, empty or whitespace-only input short-circuits to the empty plan without attempting
        // a parse.
        if (string.IsNullOrWhiteSpace(analysisJson))
        {
            return VideoSourceIntentPlan.Empty;
        }

        // Only JSON syntax errors are turned into the empty plan; the JsonDocument is disposed
        // after the inner Resolve returns, which is safe because that overload copies every value
        // it needs into strings, numbers and lists before returning.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(analysisJson);
            return Resolve(document.RootElement, imageCount, durationSeconds, identityImageIndex);
        }
        catch (System.Text.Json.JsonException)
        {
            return VideoSourceIntentPlan.Empty;
        }
    }

    /// <summary>
    /// Does all the work on a parsed root: a non-object root yields the empty plan, and a plan with
    /// no usable look segments is also returned as empty, even if groups were found.
    /// </summary>
    private static VideoSourceIntentPlan Resolve(
        System.Text.Json.JsonElement root,
        int imageCount,
        double durationSeconds,
        int? identityImageIndex)
    {
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return VideoSourceIntentPlan.Empty;
        }

        // The outer object is kept because generation_prompt is read from the top level even when
        // all other fields come from the nested source_intent object.
        var outer = root;
        if (root.TryGetProperty("source_intent", out var nested) &&
            nested.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            root = nested;
        }

        var generationPrompt = outer.TryGetProperty("generation_prompt", out var prompt) &&
            prompt.ValueKind == System.Text.Json.JsonValueKind.String
                ? prompt.GetString() ?? ""
                : "";
        var warnings = new List<string>();
        // Segments and groups must exist before ParsePlan, which keeps only assignments whose look
        // id and group/variant key were parsed here.
        var parsedSegments = ParseSegments(root, durationSeconds, warnings);
        var parsedGroups = ParseGroups(root, imageCount, identityImageIndex, warnings);
        if (parsedSegments.Count == 0)
        {
            return VideoSourceIntentPlan.Empty;
        }

        var variants = parsedGroups.SelectMany(group => group.Variants).ToArray();
        // Lookup from group/variant key to variant; if two parsed variants share a key (ignoring
        // case), the first one wins.
        var byKey = variants
            .GroupBy(variant => Key(variant.GroupId, variant.VariantId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var plan = ParsePlan(root, parsedSegments, byKey, warnings);

        // Evidence-first recovery: the user prompt is the explicit replacement
        // request. If a known source tile is cited there but the model omitted
        // its color assignment, keep the request instead of letting presentation
        // filtering silently make the output identical to the reference.
        if (generationPrompt.Length > 0)
        {
            var unusedKeys = ParseUnused(root);
            // Keys of variants that already drive a segment, so the recovery loop does not assign
            // the same variant twice.
            var assignedVariantKeys = plan
                .Where(item => !item.PreserveReference && item.VariantId.Length > 0)
                .Select(item => Key(item.GroupId, item.VariantId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Segments without any real (non-preserve, variant-bearing) assignment; they are the
            // preferred targets for recovered variants, in segment order.
            var uncoveredSegments = parsedSegments
                .Where(segment => !plan.Any(item =>
                    !item.PreserveReference &&
                    item.VariantId.Length > 0 &&
                    item.LookId.Equals(segment.LookId, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            foreach (var variant in variants)
            {
                var variantKey = Key(variant.GroupId, variant.VariantId);
                // A variant the model explicitly listed in unused_variants is respected and never
                // auto-assigned, even if the prompt cites its image.
                if (assignedVariantKeys.Contains(variantKey) || unusedKeys.ContainsKey(variantKey))
                {
                    continue;
                }
                // The negative lookahead stops a shorter index matching a longer one: for source
                // image 1, "@Image12" does not count as a citation but "@image1," does, since
                // matching ignores case.
                var cited = variant.SourceImages.Any(index => Regex.IsMatch(
                    generationPrompt,
                    $@"@Image{index}(?!\d)",
                    RegexOptions.IgnoreCase));
                if (!cited)
                {
                    continue;
                }

                // The first uncovered segment is taken; when every segment already has an
                // assignment, the last segment receives the cited variant.
                var target = uncoveredSegments.Count > 0 ? uncoveredSegments[0] : parsedSegments[^1];

                // An explicitly cited source tile is the replacement request
                // even if the model attached it to an incompatible visible item.
                // Suppress only the provably wrong cited assignment; never remove
                // an assignment for a different source that the prompt omitted.
                foreach (var stale in plan.Where(item =>
                    !item.PreserveReference &&
                    item.LookId.Equals(target.LookId, StringComparison.OrdinalIgnoreCase) &&
                    item.GroupId.Equals(variant.GroupId, StringComparison.OrdinalIgnoreCase) &&
                    !item.VariantId.Equals(variant.VariantId, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var staleKey = Key(stale.GroupId, stale.VariantId);
                    var staleVariant = byKey.GetValueOrDefault(staleKey);
                    // A conflicting assignment in the same group survives if its own source images
                    // are also cited in the prompt, so two cited variants can share a segment.
                    var staleCited = staleVariant is not null && staleVariant.SourceImages.Any(index =>
                        Regex.IsMatch(
                            generationPrompt,
                            $@"@Image{index}(?!\d)",
                            RegexOptions.IgnoreCase));
                    if (!staleCited)
                    {
                        // Removing from plan inside this loop works because the candidates were
                        // copied with ToList before iteration.
                        plan.Remove(stale);
                        assignedVariantKeys.Remove(staleKey);
                        warnings.Add($"color_plan had uncited {stale.GroupId}/{stale.VariantId}; replaced with cited {variant.GroupId}/{variant.VariantId}");
                    }
                }

                // Confidence 1 keeps the recovered assignment above the 0.5 threshold that later
                // turns weak assignments into preserve-reference entries.
                plan.Add(new VideoColorAssignment(
                    target.LookId,
                    variant.GroupId,
                    variant.VariantId,
                    1,
                    "auto-assigned: the prompt replaces with this source but color_plan omitted it",
                    false));
                assignedVariantKeys.Add(variantKey);
                // Consuming the uncovered segment spreads several cited variants over successive
                // segments instead of stacking them on the same one.
                if (uncoveredSegments.Count > 0)
                {
                    uncoveredSegments.RemoveAt(0);
                }
                warnings.Add($"color_plan missed {variant.GroupId}/{variant.VariantId}; auto-assigned to {target.LookId}");
            }
        }

        // Any plan entry counts as coverage here, so only segments with no entry at all receive
        // the preserve-reference placeholder with confidence 0.
        var covered = plan.Select(item => item.LookId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var segment in parsedSegments.Where(segment => !covered.Contains(segment.LookId)))
        {
            plan.Add(new VideoColorAssignment(
                segment.LookId, "", "", 0,
                "no valid color assignment from the model; preserve the reference original",
                true));
            warnings.Add($"segment {segment.LookId} had no valid color assignment; preserve reference original");
        }

        // Maps each look id to the index of its first segment, so assignments can be sorted into
        // timeline order.
        var order = parsedSegments
            .Select((segment, index) => (segment.LookId, index))
            .GroupBy(pair => pair.LookId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Min(pair => pair.index), StringComparer.OrdinalIgnoreCase);
        // De-duplicates by look, group and variant (keeping the first), then sorts by segment
        // position; OrderBy is stable, so entries for one segment keep their insertion order, and
        // ids missing from the map sort last.
        plan = plan.GroupBy(item => item.LookId + "\u001F" + item.GroupId + "\u001F" + item.VariantId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => order.GetValueOrDefault(item.LookId, int.MaxValue))
            .ToList();
        for (var index = 0; index < plan.Count; index++)
        {
            var assignment = plan[index];
            // Model entries without a numeric confidence default to 0 and are downgraded here; for
            // example confidence 0.4 becomes a preserve entry whose reason reads "low
            // color-assignment confidence (0.4)".
            if (!assignment.PreserveReference && assignment.Confidence < 0.5)
            {
                plan[index] = assignment with
                {
                    GroupId = "",
                    VariantId = "",
                    PreserveReference = true,
                    Reason = $"low color-assignment confidence ({assignment.Confidence:0.##}); preserve the reference original"
                };
                warnings.Add($"segment {assignment.LookId} assignment {assignment.GroupId}/{assignment.VariantId} had low confidence; preserve reference original");
            }
        }

        // Computed after the downgrade step, so a variant whose only assignment was downgraded
        // ends up reported as unused.
        var used = plan
            .Where(item => !item.PreserveReference && item.VariantId.Length > 0)
            .Select(item => Key(item.GroupId, item.VariantId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Parsed again because the earlier result exists only inside the prompt branch; the source
        // JSON is unchanged, so both reads agree.
        var unusedKeysFinal = ParseUnused(root);
        var groups = parsedGroups.Select(group => group with
        {
            Variants = group.Variants.Select(variant =>
            {
                var key = Key(variant.GroupId, variant.VariantId);
                var isUsed = used.Contains(key);
                // Used variants get an empty reason; otherwise the model's own unused reason is
                // preferred, then a generic one.
                var unusedReason = isUsed
                    ? ""
                    : unusedKeysFinal.GetValueOrDefault(key) ?? "not assigned to any reference look segment";
                return variant with { Used = isUsed, UnusedReason = unusedReason };
            }).ToArray()
        }).ToArray();
        foreach (var unused in groups.SelectMany(group => group.Variants).Where(variant => !variant.Used))
        {
            warnings.Add($"unused variant {unused.GroupId}/{unused.VariantId}: {unused.UnusedReason}");
        }

        return new VideoSourceIntentPlan(parsedSegments, groups, plan, warnings);
    }

    /// <summary>
    /// Reads look_segments, builds one segment per object entry, then normalizes timing so the
    /// segments are sorted, gap-free, non-overlapping and end at the full duration.
    /// </summary>
    private static List<VideoLookSegment> ParseSegments(
        System.Text.Json.JsonElement root,
        double durationSeconds,
        List<string> warnings)
    {
        if (!root.TryGetProperty("look_segments", out var array) ||
            array.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return [];
        }

        var segments = new List<VideoLookSegment>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }
            var lookId = Text(item, "look_id");
            if (lookId.Length == 0)
            {
                // Fallback ids count only segments already accepted, so a skipped non-object entry
                // does not consume a number: the third accepted object without an id becomes
                // look_3.
                lookId = "look_" + (segments.Count + 1);
            }
            var start = Number(item, "start_seconds", 0);
            // A missing end defaults to the start, giving a zero-length segment that normalization
            // later stretches.
            var end = Number(item, "end_seconds", start);
            var visibleItems = new List<string>();
            if (item.TryGetProperty("visible_items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var visible in items.EnumerateArray())
                {
                    if (visible.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        // Plain strings are accepted as visible items directly, trimmed, alongside
                        // the structured object form below.
                        var legacy = (visible.GetString() ?? "").Trim();
                        if (legacy.Length > 0)
                        {
                            visibleItems.Add(legacy);
                        }
                        continue;
                    }
                    if (visible.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }
                    var description = Text(visible, "description");
                    var position = Text(visible, "position");
                    var color = Text(visible, "color");
                    // Parts are ordered position, color, description with blanks dropped: position
                    // "left" and description "coat" with no color give "left | coat".
                    var combined = string.Join(" | ", new[] { position, color, description }.Where(value => value.Length > 0));
                    if (combined.Length > 0)
                    {
                        visibleItems.Add(combined);
                    }
                }
            }
            // A single numeric source_image takes priority; otherwise the first element of
            // source_images is used if it is an int32, else the index stays null.
            int? sourceImageIndex = item.TryGetProperty("source_image", out var sourceImage) &&
                sourceImage.ValueKind == System.Text.Json.JsonValueKind.Number &&
                sourceImage.TryGetInt32(out var parsedSourceImage)
                    ? parsedSourceImage
                    : item.TryGetProperty("source_images", out var sourceImages) &&
                      sourceImages.ValueKind == System.Text.Json.JsonValueKind.Array &&
                      sourceImages.GetArrayLength() > 0 &&
                      sourceImages[0].ValueKind == System.Text.Json.JsonValueKind.Number &&
                      sourceImages[0].TryGetInt32(out var firstParsedSourceImage)
                        ? firstParsedSourceImage
                        : null;
            // Garment identity is immutable structured data: never fall back to
            // parsing localized visible-item prose for an outfit other than the
            // reference one.
            var referenceOutfit = FirstNonEmpty(
                Text(item, "reference_outfit"),
                Text(item, "reference_outerwear"));
            // Without a whole-outfit field, the outfit is assembled from its parts: outer "parka"
            // and lower "jeans" give "parka + jeans".
            if (referenceOutfit.Length == 0)
            {
                referenceOutfit = string.Join(" + ", new[]
                {
                    Text(item, "reference_outer"),
                    Text(item, "reference_inner"),
                    Text(item, "reference_lower")
                }.Where(value => value.Length > 0));
            }
            segments.Add(new VideoLookSegment(
                lookId,
                start,
                end,
                Text(item, "outer_position"),
                Text(item, "outer_color"),
                Text(item, "outer_state"),
                visibleItems,
                sourceImageIndex,
                referenceOutfit));
        }

        if (segments.Count == 0)
        {
            return [];
        }

        // The model supplies semantic look changes. Code mechanically enforces
        // the invariants (ordered, hole-free, duration-complete) so rendering
        // never inherits raw AI timing mistakes.
        var total = durationSeconds > 0
            ? durationSeconds
            : System.Math.Max(segments.Max(segment => segment.EndSeconds), 1);
        // Sorting by start, then end, lets a single forward pass with a cursor remove overlaps and
        // gaps.
        var sorted = segments.OrderBy(segment => segment.StartSeconds).ThenBy(segment => segment.EndSeconds).ToList();
        var normalized = new List<VideoLookSegment>(sorted.Count);
        var cursor = 0d;
        for (var index = 0; index < sorted.Count; index++)
        {
            var segment = sorted[index];
            // A start earlier than the previous segment's end is pushed up to the cursor, which
            // removes overlap.
            var start = System.Math.Clamp(segment.StartSeconds, cursor, total);
            var nextStart = index + 1 < sorted.Count
                ? System.Math.Clamp(sorted[index + 1].StartSeconds, start, total)
                : total;
            // Each non-final segment ends no earlier than the next start, closing gaps by
            // extending it; the final one runs to total. With total 10 and segments 0-4, 3-7, 8-9
            // the result is 0-4, 4-8, 8-10.
            var end = index + 1 < sorted.Count
                ? System.Math.Max(System.Math.Clamp(segment.EndSeconds, start, total), nextStart)
                : total;
            // Segments that would start at or past the total duration are dropped along with
            // everything after them.
            if (start >= total)
            {
                break;
            }
            if (end <= start)
            {
                // Happens when the end and the next start both collapse onto this start; one
                // millisecond keeps the segment non-empty and advances the cursor, pushing later
                // starts forward.
                end = System.Math.Min(total, start + 0.001);
            }
            // Times are stored rounded to milliseconds, while the cursor keeps the unrounded end.
            normalized.Add(segment with { StartSeconds = Round(start), EndSeconds = Round(end) });
            cursor = end;
        }
        // Makes the last kept segment reach the rounded full duration and records that it was
        // extended.
        if (normalized.Count > 0 && normalized[^1].EndSeconds < total)
        {
            normalized[^1] = normalized[^1] with { EndSeconds = Round(total) };
            warnings.Add("extended final look segment to the full reference duration");
        }
        return normalized;
    }

    /// <summary>
    /// Reads source_groups into groups of color variants, keeping only variants with at least one
    /// valid source image, then warns about every non-identity image that no variant cites.
    /// </summary>
    private static List<VideoSourceGroup> ParseGroups(
        System.Text.Json.JsonElement root,
        int imageCount,
        int? identityImageIndex,
        List<string> warnings)
    {
        if (!root.TryGetProperty("source_groups", out var array) ||
            array.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return [];
        }

        var groups = new List<VideoSourceGroup>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }
            var groupId = Text(item, "group_id");
            if (groupId.Length == 0)
            {
                // Fallback group ids count only groups already kept, in the same way as look ids.
                groupId = "group_" + (groups.Count + 1);
            }
            var variants = new List<VideoColorVariant>();
            if (item.TryGetProperty("variants", out var variantsArray) &&
                variantsArray.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var variant in variantsArray.EnumerateArray())
                {
                    if (variant.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }
                    var variantId = Text(variant, "variant_id");
                    if (variantId.Length == 0)
                    {
                        variantId = "variant_" + (variants.Count + 1);
                    }
                    var images = new List<int>();
                    if (variant.TryGetProperty("source_images", out var imagesArray) &&
                        imagesArray.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var imageIndex in imagesArray.EnumerateArray())
                        {
                            // Source images are 1-based and must lie in 1..imageCount; the
                            // identity image is excluded so it can never act as a color source.
                            if (imageIndex.ValueKind == System.Text.Json.JsonValueKind.Number &&
                                imageIndex.TryGetInt32(out var number) &&
                                number >= 1 && number <= imageCount &&
                                (!identityImageIndex.HasValue || number != identityImageIndex.Value))
                            {
                                images.Add(number);
                            }
                        }
                    }
                    // Duplicate indices collapse, keeping first-seen order.
                    images = images.Distinct().ToList();
                    if (images.Count == 0)
                    {
                        warnings.Add($"variant {groupId}/{variantId} has no valid source image; ignored");
                        continue;
                    }
                    variants.Add(new VideoColorVariant(
                        groupId,
                        variantId,
                        images,
                        Text(variant, "color"),
                        Text(variant, "hex"),
                        Text(variant, "view"),
                        false,
                        ""));
                }
            }

            // A group whose variants were all rejected is dropped without its own warning; each
            // rejected variant already produced one.
            if (variants.Count == 0)
            {
                continue;
            }
            groups.Add(new VideoSourceGroup(
                groupId,
                Text(item, "kind"),
                Text(item, "position"),
                Text(item, "design"),
                variants,
                Number(item, "confidence", 0),
                Text(item, "evidence"),
                ParseDesignSpec(item)));
        }

        var represented = groups.SelectMany(group => group.Variants)
            .SelectMany(variant => variant.SourceImages)
            .ToHashSet();
        // With imageCount 4, identity image 1 and variants citing 2 and 3, only @Image4 is
        // reported.
        for (var imageIndex = 1; imageIndex <= imageCount; imageIndex++)
        {
            if (identityImageIndex.HasValue && imageIndex == identityImageIndex.Value)
            {
                continue;
            }
            if (!represented.Contains(imageIndex))
            {
                warnings.Add($"source image @Image{imageIndex} is not referenced by any item group");
            }
        }
        return groups;
    }

    /// <summary>
    /// design_spec is preferred over design_features; each field accepts several alternative names
    /// and takes the first non-blank one, and a missing or non-object spec gives the empty spec.
    /// </summary>
    private static VideoDesignSpec ParseDesignSpec(System.Text.Json.JsonElement item)
    {
        var found = item.TryGetProperty("design_spec", out var spec) &&
            spec.ValueKind == System.Text.Json.JsonValueKind.Object;
        if (!found)
        {
            found = item.TryGetProperty("design_features", out spec) &&
                spec.ValueKind == System.Text.Json.JsonValueKind.Object;
        }
        if (!found)
        {
            return VideoDesignSpec.Empty;
        }

        var distinctFromReference = new List<string>();
        // distinct_from_reference may be an array of strings or of objects with
        // difference/description text, or one string; other shapes give an empty list.
        if (spec.TryGetProperty("distinct_from_reference", out var differences))
        {
            if (differences.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var difference in differences.EnumerateArray())
                {
                    var text = difference.ValueKind == System.Text.Json.JsonValueKind.String
                        ? difference.GetString()?.Trim() ?? ""
                        : FirstNonEmpty(Text(difference, "difference"), Text(difference, "description"));
                    if (text.Length > 0)
                    {
                        distinctFromReference.Add(text);
                    }
                }
            }
            else if (differences.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var text = differences.GetString()?.Trim() ?? "";
                if (text.Length > 0)
                {
                    distinctFromReference.Add(text);
                }
            }
        }

        return new VideoDesignSpec(
            FirstNonEmpty(Text(spec, "item_type"), Text(spec, "garment")),
            FirstNonEmpty(Text(spec, "outline"), Text(spec, "silhouette")),
            FirstNonEmpty(Text(spec, "proportions"), Text(spec, "length")),
            FirstNonEmpty(Text(spec, "surface"), Text(spec, "surface_pattern"), Text(spec, "quilting")),
            Text(spec, "closure"),
            FirstNonEmpty(Text(spec, "compartments"), Text(spec, "storage"), Text(spec, "pockets")),
            FirstNonEmpty(Text(spec, "attachments"), Text(spec, "attached_elements"), Text(spec, "hood_collar")),
            FirstNonEmpty(Text(spec, "edge_finishes"), Text(spec, "edges"), Text(spec, "cuffs_hem")),
            FirstNonEmpty(Text(spec, "details"), Text(spec, "distinctive_details")),
            distinctFromReference);
    }

    /// <summary>
    /// Keeps only color_plan objects whose look_id matches a parsed segment and whose group/variant
    /// pair matches a parsed variant; others are skipped without warnings, and a missing confidence
    /// becomes 0.
    /// </summary>
    private static List<VideoColorAssignment> ParsePlan(
        System.Text.Json.JsonElement root,
        IReadOnlyList<VideoLookSegment> segments,
        IReadOnlyDictionary<string, VideoColorVariant> byKey,
        List<string> warnings)
    {
        var plan = new List<VideoColorAssignment>();
        if (!root.TryGetProperty("color_plan", out var array) ||
            array.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return plan;
        }

        var valid = segments.Select(segment => segment.LookId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }
            var lookId = Text(item, "look_id");
            var groupId = Text(item, "group_id");
            var variantId = Text(item, "variant_id");
            if (!valid.Contains(lookId) || !byKey.ContainsKey(Key(groupId, variantId)))
            {
                continue;
            }
            plan.Add(new VideoColorAssignment(
                lookId,
                groupId,
                variantId,
                Number(item, "confidence", 0),
                Text(item, "reason"),
                false));
        }
        return plan;
    }

    /// <summary>
    /// Maps group/variant keys to the model's reason for leaving them unused; a later entry for the
    /// same key overwrites an earlier one, and a blank reason gets a default text.
    /// </summary>
    private static Dictionary<string, string> ParseUnused(System.Text.Json.JsonElement root)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty("unused_variants", out var array) ||
            array.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return result;
        }
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }
            // Keys are not checked against parsed variants here; entries without a matching
            // variant have no effect on lookups.
            var key = Key(Text(item, "group_id"), Text(item, "variant_id"));
            var value = Text(item, "reason");
            result[key] = value.Length == 0 ? "model marked this variant unused" : value;
        }
        return result;
    }

    private static string Key(string groupId, string variantId) => groupId + "\u001F" + variantId;

    /// <summary>
    /// Skips null, empty and whitespace-only values and trims the winner; all blank gives "".
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Only JSON string values count; numbers, booleans, nested values and missing properties all
    /// give "", and strings are trimmed.
    /// </summary>
    private static string Text(System.Text.Json.JsonElement element, string name)
    {
        return element.ValueKind == System.Text.Json.JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()?.Trim() ?? ""
            : "";
    }

    /// <summary>
    /// Only JSON numbers readable as double are accepted; a quoted value such as "0.8" falls back
    /// to the given default.
    /// </summary>
    private static double Number(System.Text.Json.JsonElement element, string name, double fallback)
    {
        return element.ValueKind == System.Text.Json.JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == System.Text.Json.JsonValueKind.Number &&
               value.TryGetDouble(out var number)
            ? number
            : fallback;
    }

    /// <summary>
    /// Millisecond precision; Math.Round with no mode rounds midpoints to even.
    /// </summary>
    private static double Round(double value) => System.Math.Round(value, 3);
}
