using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// The clause builders and small text helpers the composer's other parts call: the design,
/// difference, rear-pocket, look-timeline, slot, identity, scene and held-replacement clauses, and
/// the readers of the contract's look phases and sources.
/// </summary>
public static partial class VideoPromptComposer
{
    /// <summary>
    /// Removes the author's bracketed time stamps, e.g. "(0–3s)", "[1.5s-4s]" or "(at 2.0s)"; the
    /// timing comes from @Video1 and the contract's timeline blocks, not from the author's notes.
    /// </summary>
    private static string StripAuthorTimeAnnotations(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return prompt;
        return Regex.Replace(prompt,
            @"\s*[(\[]\s*(?:at\s+|t\s*=\s*|from\s+)?\d+(?:\.\d+)?\s*(?:s|sec|seconds?)?\s*(?:(?:-|–|—|~|to)\s*\d+(?:\.\d+)?\s*)?(?:s|sec|seconds?)\s*[)\]]",
            "", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The HELD_GARMENT_LOCK body. Without an inventory-marked held beat the full clause, whose own
    /// exception follows the wardrobe timeline, stands; otherwise the slim rule takes the one
    /// exception that matches the inventory (the combined put-on/display form replaces both single
    /// forms, and the 01 main-slot form applies only to a single presentation).
    /// </summary>
    private static string HeldRuleFor(VideoContract contract, bool singlePresentation)
    {
        var putOn = HeldPutOnPositions(contract).Count > 0;
        var display = HeldDisplayPositions(contract).Count > 0;
        // As in ReplicationClauseFor, the 01 main-slot exception needs an opening-look position
        // that also has a held display beat.
        var opening = singlePresentation && OpeningLookPositions(contract)
            .Any(position => contract.ItemInventory.Any(item => item.Position == position && IsHeldDisplayItem(item)));
        if (!putOn && !display && !opening) return HeldGarmentClause;
        return SlimHeldRule + (opening ? SlimOpeningWearException
            : putOn && display ? SlimHeldPutOnThenDisplayException
            : display ? SlimHeldDisplayException
            : SlimHeldPutOnException);
    }

    /// <summary>"groupId (@Image2/@Image5 at position)", or the bare id when no used variant cites an image.</summary>
    private static string GroupReference(VideoSourceGroup group)
    {
        var imageRefs = string.Join("/", group.Variants.Where(variant => variant.Used)
            .SelectMany(variant => variant.SourceImages).Distinct().OrderBy(index => index)
            .Select(index => $"@Image{index}"));
        return imageRefs.Length == 0 ? group.GroupId : $"{group.GroupId} ({imageRefs} at {group.Position})";
    }

    /// <summary>Groups with a used variant and a design spec that holds data.</summary>
    private static VideoSourceGroup[] DesignedGroups(IReadOnlyList<VideoSourceGroup> groups) =>
        groups.Where(group => group.DesignSpec is { HasData: true } && group.Variants.Any(variant => variant.Used)).ToArray();

    /// <summary>
    /// One construction row per designed group; with a colour plan the colour follows each
    /// segment's assigned variant, and a back view is confined to the item's back.
    /// </summary>
    private static string DesignReplacementClause(IReadOnlyList<VideoSourceGroup> groups, bool hasColorPlan, bool backOnlyItem)
    {
        var rows = DesignedGroups(groups)
            .Select(group => (Ref: GroupReference(group), Construction: RemoveLogoMention(group.DesignSpec!.Construction)))
            .Where(row => row.Construction.Length > 0)
            .Select(row => $"{row.Ref}: {row.Construction}")
            .ToArray();
        if (rows.Length == 0) return "";
        return "Each supplied design replaces the reference original at its position as one whole item, built only from its own views: " + string.Join(". ", rows) + ". "
            + (hasColorPlan
                ? "Its colour is the colour of the variant assigned to each segment; never blend variants. "
                : "Its colour, material and surface come only from its own views. ")
            + (backOnlyItem
                ? "A back or rear view shows only that item's back: its features appear only where the back faces the camera and never move to the front. "
                : "")
            + "Never keep, blend or copy the reference original's construction, closures, pockets, trims or details onto the supplied item.";
    }

    private static string CompactDesignClause(IReadOnlyList<VideoSourceGroup> groups, bool frontOnly)
    {
        var refs = DesignedGroups(groups).Select(GroupReference).ToArray();
        return (refs.Length == 0 ? "Each supplied item's design" : "The supplied designs of " + string.Join("; ", refs))
            + " come only from their own views and replace the reference originals as whole items; none of the reference's construction, closures, trims or attached components survives."
            + (frontOnly ? " Back-view features stay on the back." : "");
    }

    private static string DifferenceClause(IReadOnlyList<VideoSourceGroup> groups, bool fullLook)
    {
        var rows = DifferenceRows(groups, clothingOnly: fullLook);
        if (rows.Count == 0) return "";
        return "The supplied item is not the reference original; these supplied features differ from it and must show wherever their panel is visible: " + string.Join(". ", rows) + ". Never revert one to the reference's version, never average the two and never keep a reference feature the supplied views do not show.";
    }

    private static string CompactDifferenceClause(IReadOnlyList<VideoSourceGroup> groups, bool fullLook)
    {
        var rows = DifferenceRows(groups, clothingOnly: fullLook);
        return rows.Count == 0
            ? "Show the supplied item's own features, never the reference original's."
            : "Show these supplied features, never the reference's version: " + string.Join(". ", rows) + ".";
    }

    /// <summary>
    /// Rear-pocket details of the designed groups (from their details, compartments and surface),
    /// without negated or logo parts; "" when no group names a rear or back pocket.
    /// </summary>
    private static string RearPocketClause(IReadOnlyList<VideoSourceGroup> groups)
    {
        var rows = new List<string>();
        foreach (var group in DesignedGroups(groups))
        {
            var design = group.DesignSpec!;
            var pockets = new[] { design.Details, design.Compartments, design.Surface }
                .SelectMany(text => PositiveDetails(text).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Where(part => Regex.IsMatch(part, @"\b(?:rear|back|hip|seat)\s+pockets?\b", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(part, @"\b(?:no|without|none)\b", RegexOptions.IgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (pockets.Length > 0) rows.Add($"{GroupReference(group)}: {string.Join("; ", pockets)}");
        }
        if (rows.Count == 0) return "";
        return "REAR_POCKET_LOCK — the rear pockets are exactly the supplied ones: " + string.Join(". ", rows) + ". Keep their count, shape, placement, flaps and stitching whenever the back is visible; never copy the reference's embroidery, emblem or pocket shape, and never add decoration the supplied views do not show.";
    }

    /// <summary>A timeline is needed once @Video1 shows more than one look segment.</summary>
    internal static bool NeedsLookTimeline(VideoContract contract) => contract.LookSegments is { Count: > 1 };

    private static string LookTimelineClause(IReadOnlyList<VideoLookSegment> segments)
    {
        var rows = (segments ?? []).OrderBy(segment => segment.StartSeconds).Select((segment, index) =>
        {
            var look = string.Join(" ", new[] { segment.OuterColor, segment.OuterPosition, segment.OuterState }
                .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
            var visible = segment.VisibleItems is { Count: > 0 } ? "; visible: " + string.Join(", ", segment.VisibleItems) : "";
            var ordinal = index < BeatOrdinals.Length ? BeatOrdinals[index] : $"{index + 1}th";
            var source = segment.SourceImageIndex is > 0 ? $" from @Image{segment.SourceImageIndex}" : "";
            return $"{ordinal} phase {segment.LookId} ({Format(segment.StartSeconds)}–{Format(segment.EndSeconds)}s){source}: {(look.Length == 0 ? "its own look" : look)}{visible}";
        }).ToArray();
        if (rows.Length == 0) return "";
        return "@Video1's look phases, in order: " + string.Join("; ", rows) + ". Each phase wears only its own look from its first to its last frame; the look changes only at these boundaries, when @Video1 changes outfit, never earlier or later, and two phases are never blended.";
    }

    /// <summary>
    /// Slot numbering for a single presentation whose inventory holds opening-look (01 main-slot)
    /// items; "" otherwise, so the main-slot wording elsewhere has nothing to point at.
    /// </summary>
    private static string SlotRoleClause(VideoContract contract)
    {
        var opening = contract.ItemInventory.Where(item => IsOpeningLookItem(contract, item)).ToArray();
        if (opening.Length == 0) return "";
        static string Images(IEnumerable<int> indexes) => string.Join(", ", indexes.Distinct().OrderBy(index => index).Select(index => "@Image" + index));
        var lines = new List<string>
        {
            $"01 main slot: the supplied {string.Join(", ", opening.Select(item => item.Position).Distinct(StringComparer.OrdinalIgnoreCase))} from {Images(opening.SelectMany(item => item.SourceImages))}, worn on the body from the first frame to the last in place of the reference original at that position."
        };
        var slot = 2;
        foreach (var item in contract.ItemInventory.Where(item => !opening.Contains(item)
            && (item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) || item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase))))
            lines.Add($"{slot++:00} slot: the supplied {item.Position} item from {Images(item.SourceImages)}{(item.Mode.Equals("add", StringComparison.OrdinalIgnoreCase) ? " as an addition" : "")}; it is worn or held as ITEM_INVENTORY states.");
        return string.Join(" ", lines);
    }

    /// <summary>The look image of each reference phase, in phase order, each once.</summary>
    private static int[] ScheduledLookImages(VideoContract contract) =>
        (contract.LookSegments ?? []).OrderBy(segment => segment.StartSeconds)
            .Select(segment => segment.SourceImageIndex ?? 0).Where(index => index > 0).Distinct().ToArray();

    /// <summary>A compilation binds its phases to looks when its segments name their look images.</summary>
    private static bool HasLookPhaseBinding(VideoContract contract) =>
        contract.Presentation == VideoPresentationMode.OutfitCompilation && ScheduledLookImages(contract).Length > 0;

    /// <summary>The image of every source whose role is a look photo, in upload order.</summary>
    private static int[] LookSourceIndices(VideoContract contract) =>
        contract.Sources.Where(source => source.Role.Contains("look", StringComparison.OrdinalIgnoreCase))
            .Select(source => source.ImageIndex).Distinct().OrderBy(index => index).ToArray();

    /// <summary>The compilation's looks: the scheduled phase images, else every look source.</summary>
    private static int[] CompilationLookIndices(VideoContract contract)
    {
        var scheduled = ScheduledLookImages(contract);
        return scheduled.Length > 0 ? scheduled : LookSourceIndices(contract);
    }

    private static string LookPhaseBindingClause(VideoContract contract)
    {
        if (!HasLookPhaseBinding(contract)) return "";
        var rows = (contract.LookSegments ?? []).Where(segment => segment.SourceImageIndex is > 0)
            .OrderBy(segment => segment.StartSeconds)
            .Select(segment => $"{Format(segment.StartSeconds)}–{Format(segment.EndSeconds)}s"
                + (string.IsNullOrWhiteSpace(segment.ReferenceOutfit) ? "" : $" (reference outfit: {segment.ReferenceOutfit.Trim()})")
                + $" -> @Image{segment.SourceImageIndex}")
            .ToArray();
        return "Each reference outfit phase is bound to one look image: " + string.Join("; ", rows) + ". In its phase that image supplies the complete look and, when it shows a face, that person's face and hairstyle; the next phase changes look and person together at @Video1's own outfit change. Never carry a look or a face into another phase.";
    }

    private static string GroupPersonBindingClause(VideoContract contract)
    {
        if (contract.Presentation != VideoPresentationMode.Group) return "";
        var images = LookSourceIndices(contract);
        if (images.Length == 0) images = [1, 2];
        var p = new Parts();
        for (var person = 0; person < images.Length; person++)
        {
            var described = contract.Identity.Persons?.FirstOrDefault(candidate => candidate.SourceImageIndex == images[person]);
            Line($"Person {person + 1}", $"@Image{images[person]}" + (described is { HasDescription: true } ? " — " + described.Describe() : ""), ref p);
        }
        return string.Join("\n", p.parts) + "\nThe supplied people bind to @Video1's people in this upload order; each keeps their own face, hairstyle and outfit through every frame, turn, overlap and cut. Never swap, merge or blend two people.";
    }

    private static string GroupIdentityClause(VideoContract contract)
    {
        var indices = LookSourceIndices(contract);
        var names = indices.Length > 0 ? string.Join(", ", indices.Select(index => "@Image" + index)) : "@Image1, @Image2";
        return $"This is a multi-person frame: {names} each show one person, and each supplies that person's face, hairstyle and complete outfit for the corresponding @Video1 person in fixed upload order, as GROUP_PERSON_BINDING lists them. Replace each reference person's whole face, not only the hairstyle or clothes: face shape, jawline, eyes, eyebrows, nose, lips, skin tone and apparent age match that person's image. Makeup follows each image visually; do not describe, reinterpret or amplify it. Keep every reference person's body, build, pose, action, position, contacts and occlusion from @Video1. Never keep a @Video1 face and change only the clothes, never swap, merge or blend the people, and keep the binding to the last frame. This overrides any earlier sentence that preserves the reference faces." + PersonIdentityEvidenceClause(contract);
    }

    private static string CompilationIdentityClause(VideoContract contract)
    {
        var looks = CompilationLookIndices(contract);
        var names = looks.Length > 0 ? string.Join(", ", looks.Select(index => "@Image" + index)) : "@Image1, @Image2";
        var evidence = HasLookPhaseBinding(contract) ? "" : PersonIdentityEvidenceClause(contract);
        return $"This is a multi-look compilation: {names} each supply that look's outfit and, when the image shows a complete face, that look's face and hairstyle for its own segment. Replace the main person's face and hair per segment in the look order this prompt binds: face shape, jawline, eyes, eyebrows, nose, lips, skin tone and hairstyle match that look's image. A look image without a visible face supplies clothing only; that segment keeps the previous identity rule. Keep the reference person's body, build, pose and action in every segment. Never keep a reference face and change only the clothes, never carry one look's person into another segment, never blend two people. This overrides any earlier preserve-faces sentence." + evidence;
    }

    private static string CompactIdentityClause(VideoIdentityContract identity)
    {
        var evidence = IdentityEvidenceText(identity);
        var evidenceSentence = evidence.Length == 0 ? "" : " Identity evidence: " + evidence + ".";
        if (identity.Authority == VideoIdentityAuthority.ReferenceVideoPerson)
            return "Keep the reference-video person's face, hairstyle and body unchanged; never copy or blend a face or hair from a customer image.";
        if (identity.Authority == VideoIdentityAuthority.PortraitImage && identity.PortraitImageIndex is { } portrait)
            return $"Replace the reference-video person's face and hairstyle completely with @Image{portrait}; never blend or keep the original face. Keep the reference body, build and pose; the portrait supplies no clothing, background or pose." + evidenceSentence;
        if (identity.Authority == VideoIdentityAuthority.SourceFace && identity.PortraitImageIndex is { } source)
            return $"@Image{source} is the sole face and hairstyle authority: replace the reference-video person's face and hairstyle completely, never blend the original face, and harmonize the body skin tone with it. It supplies no clothing, background or pose." + evidenceSentence;
        return "No separate portrait is supplied: preserve the original video person's face, hairstyle and any face covering; never reconstruct, invent, blend or beautify a face. Keep the reference body and pose.";
    }

    /// <summary>HEAD_ACCESSORY_LOCK; a portrait index adds the portrait-governed eyewear and earrings.</summary>
    private static string HeadAccessoryClauseFor(VideoContract contract) =>
        HeadAccessoryClause + (contract.Identity.PortraitImageIndex is { } portrait
            ? $" Exception: eyewear and earrings follow @Image{portrait}: keep the ones it shows and remove the reference's sunglasses, glasses or earrings it does not show."
            : "");

    /// <summary>
    /// The scene variant: a scene edit or not, and the product-only wording when no customer image
    /// supplies identity (the reference person is kept, or the task is object-only).
    /// </summary>
    private static string SceneClauseFor(VideoContract contract)
    {
        var productOnly = contract.Identity.Authority == VideoIdentityAuthority.ReferenceVideoPerson || ObjectOnly(contract);
        return contract.SceneEdit is null
            ? productOnly ? SceneClauseProductOnly : SceneClause
            : productOnly ? SceneEditSceneClauseProductOnly : SceneEditSceneClause;
    }

    /// <summary>
    /// "POSITION REPLACEMENT" note for the positions a worn supplied item replaces; "" without
    /// one. Kept whole when the author paragraphs are trimmed to the budget.
    /// </summary>
    private static string PositionReplacementClause(VideoContract contract)
    {
        var rows = contract.ItemInventory
            .Where(item => item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(item.Position) && !IsHeldOrPlaced(item.Position))
            .GroupBy(item => item.Position.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(position => $"{position.Key} <- {string.Join(", ", position.SelectMany(item => item.SourceImages).Distinct().OrderBy(index => index).Select(index => "@Image" + index))}")
            .ToArray();
        if (rows.Length == 0) return "";
        return "POSITION REPLACEMENT — at each of these positions the supplied item is the only item worn once it is on: " + string.Join("; ", rows) + ". The reference original at that position never remains, under, over or beside it, in any later frame.";
    }

    /// <summary>Reference states that are not simply worn: held, carried, draped, being put on or taken off.</summary>
    private static bool IsTransitionState(string? state) =>
        !string.IsNullOrWhiteSpace(state) && (LooksHeld(state)
            || Regex.IsMatch(state, @"\b(carried|carrying|draped|putting on|puts on|put on|taking off|takes off|take off|being removed|removing)\b", RegexOptions.IgnoreCase));

    /// <summary>The item named in a wardrobe state: the text without its parenthetical and state words.</summary>
    private static string ItemName(string? state)
    {
        var text = Regex.Replace(state ?? "", @"\([^)]*\)", " ");
        text = Regex.Replace(text, @"\b(held|holding|holds|picked up|picks up|pick up|in hand|in the hands|carried|carrying|draped(?: over [a-z ]+)?|being put on|putting on|put on|being taken off|taking off|taken off|worn|wearing|open|closed|off)\b", " ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"^\s*(?:the|a|an)\s+", "", RegexOptions.IgnoreCase);
        return Regex.Replace(text, @"\s{2,}", " ").Trim(' ', ',', ';', ':', '-', '.');
    }

    /// <summary>
    /// Segments where the reference outer is held or changing while a supplied outer is the
    /// target: (start, end, reference item, supplied item), each name pair once.
    /// </summary>
    private static IReadOnlyList<(double, double, string, string)> HeldTransitions(IReadOnlyList<VideoWardrobeSegment> segments)
    {
        var held = new List<(double, double, string, string)>();
        foreach (var segment in segments ?? [])
        {
            if (!IsTransitionState(segment.ReferenceOuter)) continue;
            if (string.IsNullOrWhiteSpace(segment.TargetOuter) || segment.TargetOuter.TrimStart().StartsWith("none", StringComparison.OrdinalIgnoreCase)) continue;
            var reference = ItemName(segment.ReferenceOuter);
            var target = ItemName(segment.TargetOuter);
            if (reference.Length == 0 || target.Length == 0) continue;
            if (held.Any(row => row.Item3.Equals(reference, StringComparison.OrdinalIgnoreCase) && row.Item4.Equals(target, StringComparison.OrdinalIgnoreCase))) continue;
            held.Add((segment.StartSeconds, segment.EndSeconds, reference, target));
        }
        return held;
    }

    /// <summary>
    /// The sticky lock for a held replacement: once the supplied item has replaced the held
    /// reference item it stays, in the hands and then on the body; "" without a held transition.
    /// </summary>
    private static string HeldReplacementLock(IReadOnlyList<VideoWardrobeSegment> timeline)
    {
        var held = HeldTransitions(timeline);
        if (held.Count == 0) return "";
        var rows = held.Select(item => $"from {Format(item.Item1)}s the supplied {item.Item4} takes the place of the reference {item.Item3}");
        return "HELD REPLACEMENT LOCK: " + string.Join("; ", rows) + ". It is the only version in the hands and, once put on, on the body; it stays worn to the last frame unless @Video1 itself takes it off, and the reference item never comes back.";
    }

    /// <summary>A source-view label for "@ImageN is …": "the back view", "" for an unknown view.</summary>
    private static string CleanViewLabel(string? view)
    {
        var label = Regex.Replace((view ?? "").Trim().ToLowerInvariant(), @"[_\s]+", " ").Trim(' ', '.', ',', ';', ':');
        label = Regex.Replace(label, @"^(?:the|a|an)\s+", "");
        if (label.Length == 0 || label is "unknown" or "n/a" or "na" or "none" or "other" or "unspecified") return "";
        if (!label.Contains("view") && !label.Contains("detail") && !label.Contains("close")) label += " view";
        return "the " + label;
    }

    /// <summary>The text without negated decoration phrases (", no logo", "with no visible branding").</summary>
    private static string PositiveDetails(string? text) =>
        NegatedDecorationWithLead.Replace(text ?? "", "").Trim(' ', ',', ';');

    /// <summary>Drops negated decoration phrases and every clause that mentions a logo, monogram, emblem, badge or branding.</summary>
    private static string RemoveLogoMention(string? text) =>
        RemoveMention(text, @"(?:logos?|monograms?|emblems?|badges?|branding|wordmarks?)");

    /// <summary>Drops every clause that mentions any decoration or mark (DecorationItem).</summary>
    private static string RemoveAnyMarkMention(string? text) => RemoveMention(text, DecorationItem);

    private static string RemoveMention(string? text, string nouns)
    {
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        var cleaned = PositiveDetails(text);
        cleaned = Regex.Replace(cleaned, @"[^,;.]*\b" + nouns + @"\b[^,;.]*[,;]?", "", RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"\s*[,;]\s*(?=[.]|$)", "");
        cleaned = Regex.Replace(cleaned, @"\.\s*\.", ".");
        return Regex.Replace(cleaned, @"\s{2,}", " ").Trim(' ', ',', ';', '.');
    }
}

/// <summary>Colour-variant tokens ("groupId/variantId") of a look photo and the colour plan's test for them.</summary>
internal static class VideoColorTokens
{
    /// <summary>The used variants whose source images include the photo, as "groupId/variantId".</summary>
    public static string[] ColorTokensFor(this IReadOnlyList<VideoSourceGroup> groups, int imageIndex) =>
        groups.SelectMany(group => group.Variants.Where(variant => variant.Used && variant.SourceImages.Contains(imageIndex))
                .Select(variant => group.GroupId + "/" + variant.VariantId))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>True when a non-preserving plan row assigns that group/variant token.</summary>
    public static bool Contains(this IReadOnlyList<VideoColorAssignment> plan, string token) =>
        plan.Any(item => !item.PreserveReference
            && string.Equals(item.GroupId + "/" + item.VariantId, token, StringComparison.OrdinalIgnoreCase));
}
