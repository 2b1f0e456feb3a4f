/*
 * Builds one text prompt for editing a reference video, @Video1, from an EditPlan and a
 * VideoContract, and returns it with a manifest that groups item ids by edit mode and view. Render
 * appends fixed sections in order to one shared StringBuilder: an anchor paragraph, then change
 * set, state plan, colour plan, view plan, design authority and global locks. Section helpers turn
 * items, state events, view bindings and colour assignments into English through small
 * switch-based text mappers, with The and Position naming each item. Images are cited as "@Image"
 * plus a view's image index. The colour and view sections are left out when they have no lines,
 * while every other section always prints its header.
 */
using System.Text;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video.PromptV2;

/// <summary>
/// Holds no state; every method builds its text only from the arguments passed in.
/// </summary>
public static class PromptRendererV2
{
    /// <summary>
    /// Section order here is the reading order of the finished prompt, so moving a call moves that
    /// whole block in the output.
    /// </summary>
    public static PromptRenderResult Render(
        EditPlan plan,
        VideoContract contract)
    {
        StringBuilder prompt = new();
        prompt.AppendLine("Edit @Video1. " + EditAnchor());
        prompt.AppendLine();
        AppendChangeSet(prompt, plan);
        AppendStatePlan(prompt, plan);
        AppendColorPlan(prompt, contract);
        AppendViewPlan(prompt, plan);
        AppendDesignAuthority(prompt, plan);
        AppendGlobalLocks(prompt, plan, contract);

        // Ids of Replace and Add items, in plan order.
        string[] modifiedIds = plan.Items
            .Where(item => item.Mode is EditMode.Replace or EditMode.Add)
            .Select(item => item.Id)
            .ToArray();
        string[] preservedIds = plan.Items
            .Where(item => item.Mode is EditMode.Replace or EditMode.Add)
            .Select(item => item.Id)
            .ToArray();
        // Any item whose mode is not Skip and that has at least one Back view counts here, so this
        // can include items the text sections never describe.
        string[] backIds = plan.Items
            .Where(item => item.Mode != EditMode.Skip &&
                item.Views.Any(view => view.Kind == ViewKind.Back))
            .Select(item => item.Id)
            .ToArray();
        string[] skippedIds = plan.Items
            .Where(item => item.Mode == EditMode.Skip)
            .Select(item => item.Id)
            .ToArray();
        // Preserve and Removals from the plan go into the manifest as given, in the same order the
        // change set prints them.
        PromptManifest manifest = new(
            modifiedIds,
            preservedIds,
            backIds,
            plan.Preserve,
            plan.Removals,
            skippedIds);
        // Most sections end with a blank line; TrimEnd drops the one left after the last section.
        return new PromptRenderResult(
            prompt.ToString().TrimEnd(),
            manifest);
    }

    private static string EditAnchor()
    {
        return
            "REPLICATION FIRST — replicate @Video1 shot for shot: " +
            "people count, framing, blocking, contacts, object trajectory, " +
            "action beats, cut timing, camera and lens character, lighting, " +
            "room and background. Only the changes below differ. Every " +
            "item, layer, pose, prop and scene that is not listed as " +
            "changed stays exactly as @Video1 shows it. If any sentence " +
            "below conflicts with @Video1's action, timing or camera, " +
            "@Video1 wins.";
    }

    /// <summary>
    /// Writes one bullet per Replace or Add item; the switch has no other cases, so Skip items and
    /// any other mode produce nothing here.
    /// </summary>
    private static void AppendChangeSet(StringBuilder prompt, EditPlan plan)
    {
        prompt.AppendLine("=== CHANGE SET ===");
        bool hasChanges = false;
        foreach (ItemPlan item in plan.Items)
        {
            // Computed for every item, but only the Replace and Add branches use it.
            string source = SourceList(item);
            switch (item.Mode)
            {
                case EditMode.Replace:
                    prompt.AppendLine(
                        $"- {The(item)} at {Position(item)}: replace " +
                        $"the reference original one-to-one with " +
                        $"{source}.");
                    hasChanges = true;
                    break;
                case EditMode.Add:
                    prompt.AppendLine(
                        $"- {The(item)} at {Position(item)}: add the " +
                        $"supplied design from {source}; do not " +
                        "duplicate an existing same-role item.");
                    hasChanges = true;
                    break;
            }
        }

        // Keeps the section from being an empty header when no item is Replace or Add.
        if (!hasChanges)
        {
            prompt.AppendLine(
                "- No supplied item changes the reference; reproduce " +
                "@Video1 as it is.");
        }

        // Preserve and Removals entries are joined with "; " and closed with a single period.
        if (plan.Preserve.Count > 0)
        {
            prompt.AppendLine(
                "- Preserve: " + string.Join("; ", plan.Preserve) + ".");
        }
        if (plan.Removals.Count > 0)
        {
            prompt.AppendLine(
                "- Remove: " + string.Join("; ", plan.Removals) + ".");
        }
        prompt.AppendLine();
    }

    /// <summary>
    /// Only Replace and Add items get a state line; each can add up to four indented follow-up
    /// lines.
    /// </summary>
    private static void AppendStatePlan(StringBuilder prompt, EditPlan plan)
    {
        prompt.AppendLine("=== STATE PLAN ===");
        prompt.AppendLine(
            "The state changes below are anchored to visible events in " +
            "@Video1, not to guessed seconds. The first frame and the last " +
            "frame are the only absolute anchors.");

        foreach (ItemPlan item in plan.Items)
        {
            if (item.Mode is not (EditMode.Replace or EditMode.Add))
            {
                continue;
            }

            // The code treats events[0] as the first beat and events[^1] as the final state, so
            // the list is read in the order EventsFor returns it.
            IReadOnlyList<StateEvent> events = plan.EventsFor(item.Id);
            prompt.AppendLine(
                $"- {The(item)} at {Position(item)}: " +
                $"{StateSequence(plan, item, events)}");
            // Example: a non-opening item whose first event starts at a Turn gets the "do not add
            // before" line; if the first event starts at ClipStart or a held-beat anchor, it does
            // not.
            if (!item.IsOpening && events.Count > 0 &&
                events[0].From.Kind is AnchorKind.Turn or
                    AnchorKind.Cut or AnchorKind.Placement or
                    AnchorKind.Unknown)
            {
                prompt.AppendLine(
                    "  Do not add or wear it before that first beat.");
            }
            if (item.Mode == EditMode.Replace)
            {
                prompt.AppendLine(
                    $"  The reference original at {Position(item)} " +
                    "never appears on the person after the replacement " +
                    "event; it is not kept as an approximation.");
            }
            if (item.Placements.Count > 0)
            {
                prompt.AppendLine(
                    $"  Cover every visible instance at these " +
                    $"placements: {string.Join("; ", item.Placements)}. " +
                    "Use the same supplied design on every instance; the " +
                    "reference original never appears at any of them.");
            }
            // The final line comes from the last event only; PutOn and TakeOff finals fall to the
            // generic "in the described state" wording.
            if (events.Count > 0)
            {
                StateEvent final = events[^1];
                prompt.AppendLine(
                    $"  At the last frame, {The(item)} must be " +
                    $"{FinalStateText(final.State)}.");
            }
        }
        prompt.AppendLine();
    }

    /// <summary>
    /// Matches known event patterns by their leading events and returns fixed wording for each;
    /// patterns it does not recognise are spelled out event by event.
    /// </summary>
    private static string StateSequence(
        EditPlan plan,
        ItemPlan item,
        IReadOnlyList<StateEvent> events)
    {
        if (events.Count == 0)
        {
            return "follow @Video1's wear/hold/place state; the supplied " +
                "design is used whenever that position is visible.";
        }

        // Worn from ClipStart, then Held, then Worn: only the first three events are checked, so
        // any events after them do not change the result.
        if (events.Count >= 3 &&
            events[0].State == ItemStateKind.Worn &&
            events[0].From.Kind == AnchorKind.ClipStart &&
            events[1].State == ItemStateKind.Held &&
            events[2].State == ItemStateKind.Worn)
        {
            if (!item.IsOpening)
            {
                return "worn on the body from the first frame; during the " +
                    "held beat the hands hold the same supplied design " +
                    "while the body keeps wearing it, never the reference " +
                    "original; worn on the body after the held beat ends " +
                    "to the last frame.";
            }
            return OpeningHeldText(plan, item);
        }
        // Held then Worn: reached only when the worn-held-worn pattern above did not match.
        if (events.Count >= 2 &&
            events[0].State == ItemStateKind.Held &&
            events[1].State == ItemStateKind.Worn)
        {
            if (!item.IsOpening)
            {
                return "held in the hands during the held beat; put on and " +
                    "worn on the body after the held beat ends, to the " +
                    "last frame.";
            }
            return OpeningHeldText(plan, item);
        }
        // A single Worn event spanning ClipStart to ClipEnd gets the short full-clip sentence; any
        // other single event is composed from its state and anchors.
        if (events.Count == 1)
        {
            StateEvent single = events[0];
            if (single.State == ItemStateKind.Worn &&
                single.From.Kind == AnchorKind.ClipStart &&
                single.To.Kind == AnchorKind.ClipEnd)
            {
                return "worn on the body from the first frame to the last " +
                    "frame.";
            }
            string text = $"{StateText(single.State)} " +
                $"{FromText(single.From)} {ToText(single.To)}";
            // Example: Held from a Turn to ClipEnd gives "held in the hands from the turn, to the
            // last frame." The comma appears only when the event ends at ClipEnd but does not
            // start at ClipStart.
            if (single.To.Kind == AnchorKind.ClipEnd &&
                single.From.Kind != AnchorKind.ClipStart)
            {
                text = $"{StateText(single.State)} " +
                    $"{FromText(single.From)}, {ToText(single.To)}";
            }
            return text + ".";
        }
        // Fallback for zero-pattern lists of two or more events: one sentence per event, each
        // ending in a period, joined by spaces.
        return string.Join(
            " ",
            events.Select(evt => $"{StateText(evt.State)} {FromText(evt.From)} " +
                $"{ToText(evt.To)}."));
    }

    /// <summary>
    /// In both outcomes the supplied design is worn for the whole clip; a HeldBeat naming this item
    /// id only adds that the held garment stays the reference's own.
    /// </summary>
    private static string OpeningHeldText(EditPlan plan, ItemPlan item)
    {
        bool heldInHands = plan.HeldBeats.Any(beat =>
            beat.ItemId == item.Id);
        if (!heldInHands)
        {
            return "worn on the body from the first frame to the last " +
                "frame.";
        }
        return "worn on the body from the first frame to the last frame. " +
            "The garment held in the hands at that beat is the " +
            "reference's own item and is never replaced with the " +
            "supplied design; the supplied design is already worn on the " +
            "body.";
    }

    /// <summary>
    /// Returns a fixed sentence used in opening items' view-plan line.
    /// </summary>
    private static string OpeningViewHeldText(EditPlan plan, ItemPlan item)
    {
        return "The held display stays the reference's own item; the " +
            "supplied design is on the worn body in every frame.";
    }

    /// <summary>
    /// Unlike FinalStateText, this also covers the PutOn and TakeOff transition states.
    /// </summary>
    private static string StateText(ItemStateKind kind)
    {
        return kind switch
        {
            ItemStateKind.Worn => "worn on the body",
            ItemStateKind.Held => "held in the hands",
            ItemStateKind.PutOn => "being put on",
            ItemStateKind.TakeOff => "being taken off",
            ItemStateKind.Off => "off the body",
            ItemStateKind.Placed => "placed at that position",
            ItemStateKind.Opened => "opened",
            ItemStateKind.Stored => "stored",
            ItemStateKind.Presented => "presented",
            _ => "handled"
        };
    }

    private static string FinalStateText(ItemStateKind kind)
    {
        return kind switch
        {
            ItemStateKind.Worn => "worn on the body",
            ItemStateKind.Held => "held in the hands",
            ItemStateKind.Placed => "placed at that position",
            ItemStateKind.Opened => "opened",
            ItemStateKind.Stored => "stored",
            ItemStateKind.Presented => "presented",
            ItemStateKind.Off => "off the body",
            _ => "in the described state"
        };
    }

    /// <summary>
    /// Unknown and any kind not listed, including ClipEnd, use the anchor's Detail text when it is
    /// non-empty.
    /// </summary>
    private static string FromText(EventAnchor anchor)
    {
        return anchor.Kind switch
        {
            AnchorKind.ClipStart => "from the first frame",
            AnchorKind.HeldBeatStart => "from the start of the held beat",
            AnchorKind.HeldBeatEnd => "after the held beat ends",
            AnchorKind.Turn => "from the turn",
            AnchorKind.Cut => "from the cut",
            AnchorKind.Placement => "from the placement",
            _ => anchor.Detail.Length > 0
                ? anchor.Detail
                : "from the reference's visible change"
        };
    }

    /// <summary>
    /// Mirrors FromText for the end of an event; ClipStart and Unknown fall to Detail or "until it
    /// changes".
    /// </summary>
    private static string ToText(EventAnchor anchor)
    {
        return anchor.Kind switch
        {
            AnchorKind.ClipEnd => "to the last frame",
            AnchorKind.HeldBeatStart => "up to the start of the held beat",
            AnchorKind.HeldBeatEnd => "up to the end of the held beat",
            AnchorKind.Turn => "up to the turn",
            AnchorKind.Cut => "up to the cut",
            AnchorKind.Placement => "up to the placement",
            _ => anchor.Detail.Length > 0
                ? anchor.Detail
                : "until it changes"
        };
    }

    /// <summary>
    /// Prints nothing unless at least one colour-variant group uses more than one variant and the
    /// contract has colour assignments.
    /// </summary>
    private static void AppendColorPlan(
        StringBuilder prompt,
        VideoContract contract)
    {
        // A null ColorGroups is treated as empty; groups with one used variant or fewer need no
        // per-cut colour changes.
        VideoSourceGroup[] colorGroups = (contract.ColorGroups ??
                Array.Empty<VideoSourceGroup>())
            .Where(group => group.IsColorVariantGroup &&
                group.Variants.Count(variant => variant.Used) > 1)
            .ToArray();
        IReadOnlyList<VideoColorAssignment> assignments =
            contract.ColorPlan ?? Array.Empty<VideoColorAssignment>();
        if (colorGroups.Length == 0 || assignments.Count == 0)
        {
            return;
        }

        prompt.AppendLine("=== COLOR PLAN ===");
        foreach (VideoSourceGroup group in colorGroups)
        {
            // Matches assignments to the group by GroupId, ignoring case, drops those marked
            // PreserveReference, and sorts them by the order of their look in LookSegments.
            string[] parts = assignments
                .Where(assignment => !assignment.PreserveReference &&
                    assignment.GroupId.Equals(
                        group.GroupId,
                        StringComparison.OrdinalIgnoreCase))
                .OrderBy(assignment => LookOrder(contract,
                    assignment.LookId))
                .Select(assignment =>
                {
                    // Shows the variant's Color when a variant with that id exists in the group,
                    // otherwise the raw VariantId.
                    VideoColorVariant? variant = group.Variants.FirstOrDefault(
                        item => item.VariantId.Equals(
                            assignment.VariantId,
                            StringComparison.OrdinalIgnoreCase));
                    return assignment.LookId + ": " +
                        (variant?.Color ?? assignment.VariantId);
                })
                .ToArray();
            // A qualifying group with no usable assignments adds no line, though the header above
            // has already been written.
            if (parts.Length == 0)
            {
                continue;
            }
            // Example: assignments for looks B and A, where A is segment 0 and B is segment 1,
            // print as "A: red -> B: blue".
            prompt.AppendLine(
                $"- {group.GroupId} at {group.Position}: the supplied " +
                "design changes only its colour at each reference cut, " +
                $"in this order: {string.Join(" -> ", parts)}.");
            prompt.AppendLine(
                "  At every cut the next assigned colour is the only " +
                "colour of that item in that cut; the previous colour " +
                "never survives the cut and the next colour never " +
                "appears early. The cut timing follows @Video1. The " +
                "construction and logo are always the supplied design " +
                "from its own views, never the reference's design or logo.");
        }
        prompt.AppendLine();
    }

    /// <summary>
    /// Returns the index of the first segment whose LookId matches, ignoring case. Unknown looks
    /// get int.MaxValue and sort last; OrderBy is stable, so ties keep assignment order.
    /// </summary>
    private static int LookOrder(
        VideoContract contract,
        string lookId)
    {
        IReadOnlyList<VideoLookSegment> segments = contract.LookSegments ??
            Array.Empty<VideoLookSegment>();
        for (int index = 0; index < segments.Count; index++)
        {
            if (segments[index].LookId.Equals(
                    lookId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Lines are collected first so the header is written only when at least one item produces a
    /// line.
    /// </summary>
    private static void AppendViewPlan(
        StringBuilder prompt,
        EditPlan plan)
    {
        List<string> lines = new();
        foreach (ItemPlan item in plan.Items)
        {
            // Items with more than one colour variant list every view image regardless of kind and
            // skip the front/back handling below.
            if (item.ColorVariants.Count > 1)
            {
                string images = string.Join(", ", item.Views.Select(
                    view => "@Image" + view.ImageIndex));
                lines.Add(
                    $"- {The(item)}: use the assigned colour's own " +
                    $"source image in each cut from the COLOR PLAN " +
                    $"({images}); never use one colour's image in " +
                    "another cut. The construction and logo are the " +
                    "supplied design in every cut.");
                continue;
            }
            // Bindings come from plan.Views, not item.Views, and only the first binding of each
            // kind per item is used.
            ViewBinding? back = plan.Views.FirstOrDefault(view =>
                view.ItemId == item.Id && view.Kind == ViewKind.Back);
            ViewBinding? front = plan.Views.FirstOrDefault(view =>
                view.ItemId == item.Id && view.Kind == ViewKind.Front);
            // Without a back view, only Replace or Add items that are ever Worn or PutOn get a
            // front-only note; all others add nothing.
            if (back is null)
            {
                if (front is not null && item.Mode is
                    EditMode.Replace or EditMode.Add &&
                    item.States.Any(state => state.Kind is
                        ItemStateKind.Worn or ItemStateKind.PutOn))
                {
                    lines.Add(
                        $"- {The(item)}: only a front view is supplied; " +
                        "front-facing frames use @Image" +
                        $"{front.ImageIndex} (front). In rear-facing " +
                        "frames keep the supplied construction and logo " +
                        "inferred from that front view; never copy the " +
                        "reference's back design or logo.");
                }
                continue;
            }
            // Begins with a space so it can follow "(back)." directly, or is empty when there is
            // no front view.
            string frontText = front is null
                ? ""
                : $" Front-facing frames use @Image{front.ImageIndex} " +
                    "(front).";
            // Opening items are always described as worn-body rear frames, whatever the back
            // binding's AppliesTo says.
            if (item.IsOpening)
            {
                lines.Add(
                    $"- {The(item)}: the worn body's rear-facing frames " +
                    $"use @Image{back.ImageIndex} (back).{frontText} " +
                    OpeningViewHeldText(plan, item) + " The back view is " +
                    "not a held-only view; whenever the person turns " +
                    "away, the worn item uses this same back design, " +
                    "never the reference's back.");
                continue;
            }
            // An AppliesTo value not listed falls back to covering both the worn body and the held
            // copy.
            string appliesTo = back.AppliesTo switch
            {
                ViewAppliesTo.WornBody =>
                    "the worn body's rear-facing frames",
                ViewAppliesTo.HeldCopy => "the held copy's displayed face",
                ViewAppliesTo.PlacedInstance =>
                    "the placed instance's visible face",
                _ => "the worn body's rear-facing frames and the held " +
                    "copy's displayed face"
            };
            lines.Add(
                $"- {The(item)}: {appliesTo} use @Image" +
                $"{back.ImageIndex} (back).{frontText} " +
                "The back view is not a held-only view; whenever the " +
                "person turns away, the worn item uses this same back " +
                "design, never the reference's back.");
        }
        if (lines.Count == 0)
        {
            return;
        }
        prompt.AppendLine("=== VIEW PLAN ===");
        foreach (string line in lines)
        {
            prompt.AppendLine(line);
        }
        prompt.AppendLine();
    }

    /// <summary>
    /// Header is always written. For each Replace or Add item, a Design with data takes priority
    /// over DesignSummary, and the removal line follows even when neither gives a design line.
    /// </summary>
    private static void AppendDesignAuthority(
        StringBuilder prompt,
        EditPlan plan)
    {
        prompt.AppendLine("=== DESIGN AUTHORITY ===");
        foreach (ItemPlan item in plan.Items)
        {
            if (item.Mode is not (EditMode.Replace or EditMode.Add))
            {
                continue;
            }
            VideoDesignSpec? design = item.Design;
            if (design is not null && design.HasData)
            {
                prompt.AppendLine(
                    $"- {The(item)}: {design.Construction}.");
            }
            else if (!string.IsNullOrWhiteSpace(item.DesignSummary))
            {
                // TrimEnd removes every trailing period before one is added, so "red wool coat.."
                // becomes "red wool coat.".
                prompt.AppendLine(
                    $"- {The(item)}: " +
                    $"{item.DesignSummary.Trim().TrimEnd('.')}.");
            }
            prompt.AppendLine(
                "  Remove the reference original's own surface finish, " +
                "colour treatment, wear, hardware and construction that " +
                "the supplied item does not show; the supplied design is " +
                "the authority in every frame where that position is " +
                "visible.");
        }
        prompt.AppendLine();
    }

    /// <summary>
    /// Lines are written in a fixed order: identity, scene, overlays, preserve, preserve timing,
    /// then removals and scope only when they apply.
    /// </summary>
    private static void AppendGlobalLocks(
        StringBuilder prompt,
        EditPlan plan,
        VideoContract contract)
    {
        prompt.AppendLine("=== GLOBAL LOCKS ===");
        // A portrait image index switches the identity line from keeping the reference face to
        // replacing it; the evidence sentence is added only when IdentityEvidenceText returns
        // non-empty text.
        if (contract.Identity.PortraitImageIndex is int portraitIndex)
        {
            string evidence = VideoPromptComposer.IdentityEvidenceText(
                contract.Identity);
            prompt.AppendLine(
                $"- Identity: replace the reference person's face and " +
                $"hairstyle completely with @Image{portraitIndex}; keep " +
                "its exact features, skin tone, apparent age, marks and " +
                "hairstyle; never blend or keep the reference face." +
                (evidence.Length == 0
                    ? ""
                    : " Identity evidence: " + evidence +
                        ". Match these exact features; never substitute " +
                        "the reference-video person's face, hair, " +
                        "makeup or head accessories."));
        }
        else
        {
            prompt.AppendLine(
                "- Identity: keep the reference person's face and " +
                "hairstyle; do not invent or swap an identity.");
        }
        prompt.AppendLine(
            "- Scene: @Video1 is the sole authority for the room, street, " +
            "walls, floor, furniture, props, lighting and camera in every " +
            "frame; never copy a background from a customer photo.");
        if (contract.Overlays.Count > 0)
        {
            // Overlay texts are trimmed, quoted and de-duplicated ignoring case; if every text is
            // blank, the wording falls back to the same generic removal used when there are no
            // overlays.
            string[] overlayTexts = contract.Overlays
                .Where(overlay => !string.IsNullOrWhiteSpace(overlay.Text))
                .Select(overlay => "\"" + overlay.Text.Trim() + "\"")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            prompt.AppendLine(overlayTexts.Length == 0
                ? "- Overlays: remove every burned-in caption, subtitle, " +
                    "title, watermark and account mark from the first " +
                    "frame to the last; never recreate them."
                : "- Overlays: remove these burned-in overlays from " +
                    "@Video1: " + string.Join("; ", overlayTexts) +
                    ". Never recreate, translate or partially keep them " +
                    "in any frame.");
        }
        else
        {
            prompt.AppendLine(
                "- Overlays: remove every burned-in caption, subtitle, " +
                "title, watermark and account mark from the first frame " +
                "to the last; never recreate them.");
        }
        prompt.AppendLine(
            "- Preserve: preserve every original item, layer, accessory " +
            "and prop at a position that no supplied item replaces; an " +
            "original at a position that a supplied item replaces is " +
            "replaced, not preserved.");
        prompt.AppendLine(
            "- Preserve timing: every preserved item and accessory " +
            "follows @Video1's own beat; never move a later item to an " +
            "earlier frame and never keep one after @Video1 removes it.");
        // Repeats the change set's removals as an explicit instruction when any exist.
        if (plan.Removals.Count > 0)
        {
            prompt.AppendLine(
                "- Removals: the user explicitly removes " +
                string.Join("; ", plan.Removals) +
                ". Remove them completely; do not retain or replace them.");
        }
        // The scope restriction is added for every replacement scope except MatchingCategory.
        if (contract.ReplacementScope !=
            VideoReplacementScope.MatchingCategory)
        {
            prompt.AppendLine(
                "- Scope: take only the selected role from each " +
                "customer source; never copy another garment, " +
                "accessory or prop visible in the same photo.");
        }
        prompt.AppendLine();
    }

    /// <summary>
    /// Adds "the supplied " unless the label already starts with "the " in any case. Example:
    /// "jacket" becomes "the supplied jacket", "The red jacket" is unchanged, and "theatre cape"
    /// still gets the prefix because of the trailing space.
    /// </summary>
    public static string DisplayName(ItemPlan item)
    {
        if (!item.Label.StartsWith(
                "the ",
                StringComparison.OrdinalIgnoreCase))
        {
            return "the supplied " + item.Label;
        }
        return item.Label;
    }

    private static string The(ItemPlan item)
    {
        return DisplayName(item);
    }

    /// <summary>
    /// A non-blank RawPosition wins; otherwise the slot's Position is printed through ToString.
    /// </summary>
    private static string Position(ItemPlan item)
    {
        if (!string.IsNullOrWhiteSpace(item.RawPosition))
        {
            return item.RawPosition;
        }
        return item.Slot.Position.ToString();
    }

    private static string SourceList(ItemPlan item)
    {
        if (item.Views.Count == 0)
        {
            return "the supplied source images";
        }
        return string.Join(", ", item.Views.Select(view =>
            $"@Image{view.ImageIndex}" +
            (view.Kind == ViewKind.Unknown
                ? ""
                : " (" + ViewName(view.Kind) + ")")));
    }

    /// <summary>
    /// Kinds not listed read as "view"; SourceList never passes Unknown here.
    /// </summary>
    private static string ViewName(ViewKind kind)
    {
        return kind switch
        {
            ViewKind.Front => "front",
            ViewKind.Back => "back",
            ViewKind.Side => "side",
            ViewKind.Detail => "detail",
            _ => "view"
        };
    }
}
