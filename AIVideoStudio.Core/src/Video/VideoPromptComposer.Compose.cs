/*
 * Builds the final edit prompt for a video job from the author's text and a VideoContract. Compose
 * first cleans the author text with regex rewrites and sanitizers, strips the marker clauses
 * listed in it, then appends freshly generated clauses chosen by the contract's inventory, colour
 * groups, presentation, identity, overlays and removals. It then rebuilds the prompt so that "Edit
 * @Video1." and the replication premise lead, followed by the override sections, the opening
 * held-item action, the cleaned body and the identity and subject tails. The assembled text is
 * compacted to the character budget last. The helpers below rewrite held-item wording and produce
 * the item-authority clause and its replacement-scope rule.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>
    /// Returns the trimmed, budget-compacted prompt; job is optional and only feeds the first-frame
    /// held lists and the split-screen check, so a null job simply yields none of those clauses.
    /// </summary>
    public static string Compose(string authorPrompt, VideoContract contract, int budget, JobRecord? job = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // Any budget that is zero or less, or above MaxFinalChars, falls back to TargetFinalChars;
        // e.g. a budget of 0 or -5 becomes TargetFinalChars.
        if (budget <= 0 || budget > MaxFinalChars) budget = TargetFinalChars;
        // A face-only job describes no garment, so it bypasses the garment clauses entirely.
        if (contract.PreserveReferenceOutfit) return ComposeFaceOnly(contract, job);
        // A null author prompt is treated as empty, so every rewrite below works on a non-null
        // string.
        var body = (authorPrompt ?? string.Empty).Trim();
        body = StripAuthorTimeAnnotations(body);
        body = SanitizeOverlayVerbs(body, contract.Overlays);
        // The full-sentence form is rewritten before the bare phrase on the next line; reversing
        // the order would turn "seamless blend" into "complete face replacement" first and this
        // sentence pattern would no longer match.
        body = System.Text.RegularExpressions.Regex.Replace(body, @"ensuring a seamless blend[^.]*\.", "replacing the original face completely; keep the original video's lighting and motion.", RegexOptions.IgnoreCase);
        body = System.Text.RegularExpressions.Regex.Replace(body, @"\bseamless blend\b", "complete face replacement", RegexOptions.IgnoreCase);
        // Captures the garment words between "this/the" and "design" lazily within one sentence;
        // e.g. "apply the red floral design uniformly across all frames." becomes "keep the red
        // floral design consistent whenever it is visible; its wearing state follows @Video1."
        body = System.Text.RegularExpressions.Regex.Replace(body, @"\b(?:apply|applies|applied)\s+(?:this|the)\s+([^.]*?)\s+design\s+uniformly\s+across\s+all\s+frames(?:\s+and\s+angles)?\.?", "keep the $1 design consistent whenever it is visible; its wearing state follows @Video1.", RegexOptions.IgnoreCase);
        // Catches leftover "uniformly across all frames" phrases that did not fit the apply/design
        // sentence shape above.
        body = System.Text.RegularExpressions.Regex.Replace(body, @"\buniformly\s+across\s+all\s+frames(?:\s+and\s+angles)?\b", "consistently whenever visible, with its wearing state following @Video1", RegexOptions.IgnoreCase);
        // Drops an "OUTPUT CLEANUP:" block from its heading up to the next blank line or the end
        // of the text; [\s\S] lets it span line breaks, and the match is case-sensitive.
        body = System.Text.RegularExpressions.Regex.Replace(body, @"OUTPUT CLEANUP:[\s\S]*?(?=\r?\n\r?\n|$)", string.Empty).TrimEnd();
        // Runs before the removal sanitizers so held-item wording already names the supplied
        // garment.
        body = RewriteHeldActions(body, contract.WardrobeTimeline);
        // A role counts as removed only when its item is in Remove mode and no supplied item of
        // the same role exists; empty role names are dropped, and this one list drives all three
        // removal sanitizers and the edits clause further down.
        var removalRoles = contract.Items
            .Where(item => item.Mode == VideoItemMode.Remove && !HasSuppliedSameRole(contract, item.Role))
            .Select(item => item.Role).Where(role => role.Length > 0).ToArray();
        _ = IsFullLook(contract);
        body = SanitizeRemovedRoles(body, removalRoles);
        body = SanitizeUnauthorizedRemovals(body, removalRoles);
        body = NormalizeRemovalSentences(body, removalRoles);
        body = SanitizeOpeningKeepOriginal(body, contract);
        body = SanitizeBaseLookRevert(body, contract);
        body = SanitizeReferenceUnderlayers(body, contract);
        body = NormalizeIdentityScope(body);
        // In group presentation each supplied person replaces a video person's face, so wording
        // that preserves the reference face is stripped.
        if (contract.Presentation == VideoPresentationMode.Group)
            body = StripReferenceFacePreservation(body);
        body = NormalizeLateralWording(body);
        body = SanitizeAnatomicalNegations(body);
        // Every clause already carrying one of these markers is removed from the author text, so
        // the clauses appended below come only from the current contract.
        foreach (var marker in new[] { ItemMarker, InventoryMarker, ProductInstanceMarker, BaseLookMarker, FeatureMarker, ZipperMarker, HeldGarmentMarker, SourceMarker, DesignMarker, CutOverrideMarker, SurfaceFidelityMarker, DifferenceMarker, SeamMarker, RearPocketMarker, LookTimelineMarker, LookPhaseBindingMarker, ColorVariantMarker, SequenceMarker, OutfitMarker, WardrobeMarker, MarkMarker, GroupBindingMarker, IdentityMarker, IdentityOverrideMarker, IdentityTailMarker, SubjectMarker, SubjectTailMarker, LegacyPetMarker, LegacyPetTailMarker, HeadAccessoryMarker, OcclusionMarker, SceneMarker, SceneEditMarkerForCleanup, OverlayMarker, PreserveMarker, OutfitPreserveMarker, SourceExtractionMarker, PresentationMarker, OutputMarker, FullLookScopeMarker, EditsMarker, ReplicationMarker, ObjectHeldMarker, GarmentHeldMarker })
            body = RemoveClause(body, marker);
        // A null presentation counts as a single-person presentation.
        var singlePresentation = contract.Presentation is null or VideoPresentationMode.Single;
        var objectOnly = ObjectOnly(contract);
        // ItemClause opens with this heading, so the item clause is not appended a second time
        // when the text already carries it.
        if (!body.Contains("CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY", StringComparison.Ordinal))
            body = Append(body, ItemMarker, ItemClauseFor(contract));
        if (contract.ItemInventory.Count > 0)
        {
            // The inventory clause is told the scope, whether this is a full look or object-only
            // job, and whether any opening look positions exist.
            body = Append(body, InventoryMarker, InventoryClause(contract.ItemInventory, contract.ReplacementScope, IsFullLook(contract), ObjectOnly(contract), OpeningLookPositions(contract).Count > 0));
            var productInstance = ProductInstanceClause(contract);
            if (productInstance.Length > 0)
            {
                body = Append(body, ProductInstanceMarker, productInstance);
            }
            {
                var baseLook = BaseLookClause(contract.ItemInventory, contract.Presentation == VideoPresentationMode.Group, contract.ColorGroups, contract.ColorPlan);
                if (baseLook.Length > 0)
                {
                    // Items held (not worn) in the first frame must not be forced onto the person from frame 0.
                    var firstFrameHeld = FirstFrameHands(job?.JointVideoAnalysisJson);
                    if (firstFrameHeld.Count > 0)
                        baseLook += $" Exception: the item(s) listed in GARMENT_FIRST_FRAME_HELD ({string.Join(", ", firstFrameHeld.Select(name => $"\"{name}\""))}) are held at 0s, not worn; they enter at @Video1's own put-on beat, so do not wear them from the first frame.";
                    body = Append(body, BaseLookMarker, baseLook);
                }
                if (IsFullLook(contract))
                    body = Append(body, FullLookScopeMarker, FullLookScopeClause(contract));
                body = Append(body, FeatureMarker, FeatureClauseFor(contract));
                // The held-garment rule applies only to jobs with a worn replacement that are not
                // object-only.
                if (!objectOnly && HasWornReplacement(contract))
                {
                    body = Append(body, HeldGarmentMarker, HeldRuleFor(contract, singlePresentation));
                }
            }
        }
        body = Append(body, SourceMarker, SourceClauseFor(contract));
        var colorGroups = contract.ColorGroups;
        if (colorGroups is { Count: > 0 })
        {
            if (IsFullLook(contract))
            {
                // For a full look only core-position groups are kept; if none are core, the
                // original group list is used unchanged.
                var corePieces = colorGroups.Where(group => IsCorePosition(group.Position)).ToArray();
                // Only when the core filter kept a piece; otherwise (all pieces are variants) keep them.
                if (corePieces.Length > 0) colorGroups = corePieces;
            }
            // True when any inventory item has a source view whose name contains "back" or "rear",
            // ignoring case.
            var backOnlyItem = contract.ItemInventory.Any(item => item.SourceViews.Any(view => view.View.Contains("back", StringComparison.OrdinalIgnoreCase) || view.View.Contains("rear", StringComparison.OrdinalIgnoreCase)));
            var designClause = DesignReplacementClause(colorGroups, contract.ColorPlan is { Count: > 0 }, backOnlyItem);
            // An upper or outer replacement discards the reference outer layer as one whole garment.
            if (contract.ItemInventory.Any(item => item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) && ((item.Position ?? "").Contains("upper", StringComparison.OrdinalIgnoreCase) || (item.Position ?? "").Contains("outer", StringComparison.OrdinalIgnoreCase))) && !designClause.Contains("The replaced reference outer layer's construction", StringComparison.Ordinal))
                designClause += (designClause.Length == 0 ? "" : " ") + "The reference outer layer at this position is the OLD garment and is replaced as one whole garment: none of its construction — shoulders, sleeves, quilting, panels, seams, fasteners, collar, zipper or trim — survives on the supplied item. Shoulder tabs, epaulettes, badges, buttons and any other attached component on the reference outer are part of that old garment, never separate accessories; remove them with it and never add them to the supplied item. Do not copy, infer or add any detail from the reference outer; the supplied item's own views are the only design authority. ";
            if (designClause.Length > 0) body = Append(body, DesignMarker, designClause);
            var differenceClause = DifferenceClause(colorGroups, IsFullLook(contract));
            if (differenceClause.Length > 0) body = Append(body, DifferenceMarker, differenceClause);
            var seamClause = SeamClause(colorGroups);
            if (seamClause.Length > 0) body = Append(body, SeamMarker, seamClause);
            var rearPocketClause = RearPocketClause(colorGroups);
            if (rearPocketClause.Length > 0) body = Append(body, RearPocketMarker, rearPocketClause);
        }
        // The look timeline is only for partial-look jobs that are not object-only and that
        // NeedsLookTimeline accepts.
        if (!objectOnly && !IsFullLook(contract) && NeedsLookTimeline(contract))
            body = Append(body, LookTimelineMarker, LookTimelineClause(contract.LookSegments));
        if (contract.ColorPlan is { Count: > 0 })
        {
            // A null ColorGroups list is passed as empty so the colour-variant clause can still be
            // built from the plan alone.
            var colorVariantClause = ColorVariantClause(contract.ColorGroups ?? Array.Empty<VideoSourceGroup>(), contract.ColorPlan);
            if (!string.IsNullOrWhiteSpace(colorVariantClause))
                body = Append(body, ColorVariantMarker, colorVariantClause);
        }
        if (!objectOnly && HasWornReplacement(contract))
        {
            var slotRoleClause = SlotRoleClause(contract);
            if (slotRoleClause.Length > 0)
                body = Append(body, SlotRoleMarker, slotRoleClause);
        }
        // Multi-person or compilation jobs get a sequence clause: group mode uses the group
        // variant, other modes choose the compilation variant when a look phase binding exists.
        if (!singlePresentation && !objectOnly)
        {
            if (contract.Presentation != VideoPresentationMode.Group)
                body = Append(body, SequenceMarker, HasLookPhaseBinding(contract)
                    ? CompilationSequenceClause
                    : SequenceClause);
            else
                body = Append(body, SequenceMarker, GroupSequenceClause);
            body = Append(body, OutfitMarker, OutfitClauseFor(contract));
        }
        // Object-only jobs, or jobs without a worn replacement, get the object mark clause instead
        // of the garment one.
        body = Append(body, MarkMarker, ObjectOnly(contract) || !HasWornReplacement(contract) ? ObjectMarkClause : MarkClause);
        // Group and outfit-compilation presentations have their own identity clauses; every other
        // presentation uses the plain identity clause.
        body = Append(body, IdentityMarker, contract.Presentation == VideoPresentationMode.Group ? GroupIdentityClause(contract) : contract.Presentation == VideoPresentationMode.OutfitCompilation ? CompilationIdentityClause(contract) : IdentityClause(contract.Identity, objectOnly));
        if (contract.Identity.Authority == VideoIdentityAuthority.PersonLikenessLock)
            body = Append(body, HeadAccessoryMarker, HeadAccessoryClauseFor(contract));
        if (contract.Subjects is { Count: > 0 })
            body = Append(body, SubjectMarker, SubjectsClause(contract.Subjects));
        body = Append(body, SceneMarker, SceneClauseFor(contract));
        if (contract.Overlays.Count > 0) body = Append(body, OverlayMarker, OverlayClause(contract.Overlays, contract.DurationSeconds));
        body = Append(body, PreserveMarker, PreserveClauseFor(contract));
        if (contract.PreserveReferenceOutfit)
            body = Append(body, OutfitPreserveMarker, OutfitPreserveClause);
        if (contract.Presentation is VideoPresentationMode.Group or VideoPresentationMode.OutfitCompilation)
            body = Append(body, PresentationMarker, contract.Presentation == VideoPresentationMode.Group
                ? "Bind each supplied person and their assigned outfit to the corresponding person in @Video1, and replace that video person's face and hair with the supplied person; keep that binding through every frame, turn, overlap and cut. Never swap, merge or blend identities or outfits."
                : "Distinct supplied looks follow their source order and the reference video's segment rhythm; keep each look's items with its person and never mix looks.");
        body = Append(body, OutputMarker, contract.Output.CleanupRule);
        // The occlusion clause is added only when identity is not under a person-likeness lock.
        if (contract.Identity.Authority != VideoIdentityAuthority.PersonLikenessLock)
            body = Append(body, OcclusionMarker, OcclusionClause);
        var removedRoles = removalRoles;
        // With removals, each removed role is named and all other originals are kept; without any,
        // a preserve-everything sentence takes its place.
        if (removedRoles.Length > 0)
            body = Append(body, EditsMarker, "The user explicitly removes: " + string.Join(", ", removedRoles) + ". Remove them completely; do not replace, retain or add any item of those roles from the reference video, customer sources, identity portrait or any other source. Do not add a same-role item from a customer source unless the user explicitly selected a replacement product. Only these roles may be removed; every other original item, layer, accessory, prop and garment is preserved. Ignore every earlier removal sentence that is not in this list; it is invalid. These removals override every preserve, styling or addition instruction.");
        else
            body = Append(body, EditsMarker, "No explicit removals. Every original item, layer, accessory, prop and garment that no supplied item replaces is preserved.");
        // Object-style replication applies when the job is object-only or has no worn replacement,
        // split further by whether a scene edit is present.
        body = Append(body, ReplicationMarker, objectOnly || !HasWornReplacement(contract) ? contract.SceneEdit == null ? ObjectReplicationClause : SceneEditObjectReplicationClause : ReplicationClauseFor(contract));
        // Added only for Original-mode jobs with a worn replacement and split-screen evidence, and
        // only while the estimate stays under 19700 chars; e.g. body 19000 + clause 600 + marker
        // 30 + 8 = 19638 passes.
        if (contract.Mode == GenerationMode.Original && HasWornReplacement(contract) && HasSplitScreenEvidence(job) && body.Length + SplitScreenClause.Length + SplitScreenMarker.Length + 8 < 19700)
            body = Append(body, SplitScreenMarker, SplitScreenClause);
        var openingClause = ObjectFirstFrameHeldClause(job);
        // This clause is appended raw after a blank line, with no marker.
        if (openingClause.Length > 0)
            body = body.TrimEnd() + Environment.NewLine + Environment.NewLine + openingClause;
        if (!objectOnly && contract.WardrobeTimeline.Count > 0)
        {
            var stickyClause = HeldReplacementLock(contract.WardrobeTimeline).Trim();
            if (stickyClause.Length > 0)
                body = body.TrimEnd() + Environment.NewLine + Environment.NewLine + stickyClause;
        }
        // ScopeRule is non-empty only for an explicit partial scope, so source extraction is added
        // just for those jobs.
        if (ScopeRule(contract.ReplacementScope).Length > 0)
            body = Append(body, SourceExtractionMarker, SourceExtractionClause);
        // These pieces are computed from the contract now because the body is rebuilt from scratch
        // below.
        var openingClauses = OpeningHeldReplacement(contract.WardrobeTimeline);
        var hasWornReplacement = HasWornReplacement(contract);
        var extractionScopes = contract.ColorGroups?.AsEnumerable() ?? Array.Empty<VideoSourceGroup>();
        // Same core-position filter as for the design clause, but here it is applied even when it
        // leaves no groups.
        if (IsFullLook(contract)) { extractionScopes = extractionScopes.Where(group => IsCorePosition(group.Position)); }
        var cutClause = CutOverrideClause(extractionScopes.ToArray(), objectOnly || !hasWornReplacement, contract.ProductFamily == VideoProductFamily.Mixed && hasWornReplacement);
        var surfaceClause = SurfaceFidelityClause(contract);
        var zipperClause = ZipperClause(contract);
        // Removes a leading "Edit @Video1" with an optional "." or ":" from the current body so it
        // does not repeat after the new header.
        var editTail = System.Text.RegularExpressions.Regex.Replace(body, @"^Edit\s+@Video1\s*[.:]?\s*", "", RegexOptions.IgnoreCase);
        // Order from here: header and premise, override sections, position replacement, opening
        // action, the old body, then identity and subject tails.
        body = "Edit @Video1. " + ReplicationPremiseFor(contract);
        var identityOverrideClause = IdentityOverrideClause(contract);
        // These sections are separated with "\n", while the tails below use Environment.NewLine.
        if (identityOverrideClause.Length > 0) body += "\n\n=== IDENTITY_OVERRIDE ===\n" + identityOverrideClause;
        var lookPhaseBindingClause = LookPhaseBindingClause(contract);
        if (lookPhaseBindingClause.Length > 0) body += "\n\n=== LOOK_PHASE_BINDING ===\n" + lookPhaseBindingClause;
        var groupPersonBindingClause = GroupPersonBindingClause(contract);
        if (groupPersonBindingClause.Length > 0) body += "\n\n=== GROUP_PERSON_BINDING ===\n" + groupPersonBindingClause;
        if (cutClause.Length > 0) body += "\n\n=== GARMENT_CUT_OVERRIDE ===\n" + cutClause;
        if (surfaceClause.Length > 0) body += "\n\n=== SURFACE_FIDELITY_LOCK ===\n" + surfaceClause;
        if (zipperClause.Length > 0) body += "\n\n=== ZIPPER_LOCK ===\n" + zipperClause;
        var positionReplacementClause = PositionReplacementClause(contract);
        if (positionReplacementClause.Length > 0)
            body += "\n\n" + positionReplacementClause;
        if (openingClauses.Length > 0)
            body += "\n\n" + openingClauses;
        body += "\n\n" + editTail;
        var identityTailClause = IdentityTailOverrideClause(contract);
        if (identityTailClause.Length > 0)
            body = body.TrimEnd() + Environment.NewLine + Environment.NewLine + IdentityTailMarker + Environment.NewLine + identityTailClause;
        if (contract.Subjects is { Count: > 0 })
            body = body.TrimEnd() + Environment.NewLine + Environment.NewLine + SubjectTailMarker + Environment.NewLine + SubjectTailClause(contract.Subjects);
        // Compaction runs last so the budget applies to the fully assembled prompt, tails
        // included.
        body = CompactToBudget(body, contract, budget);
        return body.TrimEnd();
    }

    /// <summary>
    /// Each held transition yields one sentence (Item3 is the reference item, Item4 the supplied
    /// one); e.g. denim jacket and leather coat give "OPENING ACTION: when the reference picks up
    /// or holds up the denim jacket, the person holds and shows the supplied leather coat, ...". No
    /// transitions gives an empty string.
    /// </summary>
    private static string OpeningHeldReplacement(IReadOnlyList<VideoWardrobeSegment> segments)
    {
        var held = HeldTransitions(segments);
        if (held.Count == 0) return "";
        var lines = held.Select(item => $"when the reference picks up or holds up the {item.Item3}, the person holds and shows the supplied {item.Item4}, then puts it on at that same beat; the reference {item.Item3} does not appear in any frame");
        return "OPENING ACTION: " + string.Join("; ", lines) + ".";
    }

    /// <summary>
    /// True when the item text contains a held-in-hand word or phrase such as "holding", "picked
    /// up" or "in the hands", as whole words and ignoring case.
    /// </summary>
    private static bool LooksHeld(string item) =>
        System.Text.RegularExpressions.Regex.IsMatch(item, @"\b(held|holding|holds|picked up|picks up|pick up|in hand|in the hands)\b", RegexOptions.IgnoreCase);

    // For a transition segment with a supplied outer target, "hold the <reference item>" wording is
    // rewritten to hold the supplied target instead.
    private static string RewriteHeldActions(string prompt, IReadOnlyList<VideoWardrobeSegment> segments)
    {
        foreach (var segment in segments)
        {
            // Only segments whose reference outer is in a transition state are rewritten.
            if (!IsTransitionState(segment.ReferenceOuter)) continue;
            // A missing target, or one starting with "none", means nothing is supplied to hold, so
            // the segment is skipped.
            if (string.IsNullOrWhiteSpace(segment.TargetOuter) || segment.TargetOuter.TrimStart().StartsWith("none", StringComparison.OrdinalIgnoreCase)) continue;
            var reference = ItemName(segment.ReferenceOuter);
            var target = ItemName(segment.TargetOuter);
            // Empty names would make the pattern match any bare "hold" verb, so such segments are
            // skipped.
            if (reference.Length == 0 || target.Length == 0) continue;
            // The reference name is regex-escaped and any article before it is consumed; e.g.
            // "holding a denim jacket" becomes "holding the supplied leather coat", keeping the
            // verb form from group 1.
            var pattern = @"\b(hold|holds|holding)\s+(?:a|an|the)?\s*" + Regex.Escape(reference) + @"\b";
            prompt = Regex.Replace(prompt, pattern, match => $"{match.Groups[1].Value} the supplied {target}", RegexOptions.IgnoreCase);
        }
        return prompt;
    }

    /// <summary>
    /// Adds the source-intent authority sentence only when look segments or colour groups exist and
    /// the product source binding does not already contain that wording.
    /// </summary>
    private static string ItemClauseFor(VideoContract contract)
    {
        var original = ItemClause(contract);
        if (contract.LookSegments is { Count: > 0 } || contract.ColorGroups is { Count: > 0 })
        {
            if (contract.ProductSourceBinding.Contains("resolved source intent is authoritative", StringComparison.OrdinalIgnoreCase))
                return original;
            return original + " The resolved source intent is authoritative for item grouping, look segments and color variants; do not regroup, add, remove or change colors.";
        }
        return original;
    }

    private static string SourceClauseFor(VideoContract contract) => SourceClause;

    /// <summary>
    /// The scope rule sits inline after the grouping sentence; when non-empty it ends with a space,
    /// so the next sentence stays separated.
    /// </summary>
    private static string ItemClause(VideoContract contract) =>
        $"CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:\r\n{contract.ProductSourceBinding}\r\nGroup views by item or look; a detail never creates an item. {ScopeRule(contract.ReplacementScope)}Replace each supplied item one-to-one or add it if none; never duplicate. The supplied item defines its design; preserve unassigned originals. Explicit removals override named details.";

    /// <summary>
    /// Default or any scope containing FullLook yields no rule; otherwise selected flags are listed
    /// in fixed order, e.g. Upper|Footwear gives "upper body outerwear, footwear". A scope with
    /// none of the six listed flags also yields an empty string.
    /// </summary>
    private static string ScopeRule(VideoReplacementScope scope)
    {
        if (scope == VideoReplacementScope.Default || scope.HasFlag(VideoReplacementScope.FullLook)) return string.Empty;
        var allowed = new List<string>();
        if (scope.HasFlag(VideoReplacementScope.Upper)) allowed.Add("upper body outerwear");
        if (scope.HasFlag(VideoReplacementScope.Inner)) allowed.Add("inner layer");
        if (scope.HasFlag(VideoReplacementScope.Lower)) allowed.Add("lower body");
        if (scope.HasFlag(VideoReplacementScope.Footwear)) allowed.Add("footwear");
        if (scope.HasFlag(VideoReplacementScope.Bag)) allowed.Add("bag");
        if (scope.HasFlag(VideoReplacementScope.Accessories)) allowed.Add("accessories");
        if (allowed.Count == 0) return string.Empty;
        return "REPLACEMENT SCOPE (explicit user selection, overrides the default whole-look rule): only these roles are assigned for replacement: " + string.Join(", ", allowed) + ". Items visible in the customer sources with any other role are evidence only: keep the reference video's corresponding item unchanged, and do not replace, add, recolor, restyle, remove or copy it. Never treat an out-of-scope supplied item as a replacement target. Keep every out-of-scope item unchanged in every frame, from the first to the last; never switch, add, replace or remove one later in the clip, even after a turn, cut or camera move. If a customer source shows the selected item worn with a complete outfit, take only that item from the photo; never copy, match or add the other garments, footwear, headwear, bag or accessories visible in that photo. ";
    }
}
