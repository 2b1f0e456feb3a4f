/*
 * Assembles English instruction text for a video-edit prompt from a VideoContract, including
 * overlay-removal sentences, a face-only edit prompt, and the replication premise and clause that
 * lead a full edit prompt. The face-only prompt is built by passing marker-tagged sections through
 * Append in a fixed order: replication, identity, subjects, scene, overlays, output. Inventory
 * helpers classify replace-mode items by their worn and held state timings and by look sources.
 * ReplicationClauseFor turns those classes into exception sentences. Every method is static and
 * reads only its arguments, so callers can invoke them in any order.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>
    /// Emits one part per overlay, joined with "; ", inside a fixed removal sentence. An empty or
    /// generic Text is treated as "all subtitles" rather than a specific phrase. Double quotes in
    /// the overlay text become single quotes so the text cannot close the quoted name early.
    /// </summary>
    private static string OverlayClause(IReadOnlyList<VideoOverlayContract> overlays, double durationSeconds = 0)
    {
        var parts = new System.Collections.Generic.List<string>();
        foreach (var overlay in overlays)
        {
            var text = (overlay.Text ?? "").Trim();
            // Accepts an optional "the", an optional language word, and then a generic noun.
            // "unreadable" followed by anything also counts as generic. For example, "The Korean
            // captions" and "subtitle" match and become the whole-clip wording, while "SALE 50%"
            // does not match and is quoted verbatim.
            var subtitle = text.Length == 0 || Regex.IsMatch(text, @"^(?:the\s+)?(?:chinese|english|korean|japanese|thai|vietnamese)?\s*(?:subtitles?|captions?|text|on-?screen text|screen text|watermarks?|overlays?|unreadable.*)$", RegexOptions.IgnoreCase);
            var name = subtitle ? "all burned-in subtitles/captions across the whole clip" : $"the burned-in text \"{text.Replace("\"", "'")}\"";
            // Location is appended only when non-blank, giving a fragment such as " at bottom
            // centre".
            var location = string.IsNullOrWhiteSpace(overlay.Location) ? "" : $" at {overlay.Location}";
            // Unbounded subtitles span the whole clip, so they are given an explicit range from zero to the clip's duration.
            var range = subtitle && durationSeconds > 0 ? $" (0–{Format(durationSeconds)}s)" : overlay.StartSeconds.HasValue || overlay.EndSeconds.HasValue ? $" ({Format(overlay.StartSeconds)}–{Format(overlay.EndSeconds)}s)" : "";
            // The range rule works as follows. A generic subtitle with durationSeconds 12 gets "
            // (0–12s)". With durationSeconds 0 it falls back to its own Start/End like any other
            // overlay. An overlay with neither bound set gets no range.
            parts.Add(name + location + range);
        }
        return $"Remove the following overlays from @Video1: {string.Join("; ", parts)}. They are overlays, not physical scene text; remove them from every frame, including the first and last frames, and do not recreate their text on the new clothing, background or props.";
    }

    /// <summary>
    /// Shorter variant of the overlay sentence, with no locations or time ranges. An empty overlay
    /// list still yields a general removal instruction, so callers need not check the count first.
    /// </summary>
    private static string CompactOverlayClause(IReadOnlyList<VideoOverlayContract> overlays)
    {
        if (overlays.Count == 0)
        {
            return "Remove every burned-in caption, title, watermark and graphic overlay from @Video1; they are overlays, not physical scene text, and their text must not be recreated on clothing or background.";
        }
        // Blank texts map to null and are filtered out. Texts are not trimmed here, and Distinct
        // is ordinal and case-sensitive, so "Sale" and "SALE" both stay in the list.
        var names = overlays.Select(overlay => string.IsNullOrWhiteSpace(overlay.Text) ? null : $"\"{overlay.Text.Replace("\"", "'")}\"")
            .Where(name => name != null).Distinct();
        var list = string.Join(", ", names);
        // If every overlay had blank text, the list is empty and the generic
        // caption/title/watermark sentence is used instead of an empty quoted list.
        return (list.Length > 0 ? $"Remove these burned-in overlays from @Video1: {list}. " : "Remove every burned-in caption, title and watermark from @Video1. ") +
               "They are overlays, not physical scene text; remove them from every frame and do not recreate their text on the new clothing, background or props.";
    }

    private static string ComposeFaceOnly(VideoContract contract, JobRecord? job = null)
    {
        var alias = $"@Image{contract.Identity.PortraitImageIndex ?? 1}";
        var prompt = $"Edit @Video1. FACE-ONLY EDIT — replace the reference-video person's face and hairstyle completely with {alias}; {alias} is the only face and hairstyle authority. Keep the same face through every frame, angle, expression and occlusion; keep the reference person's body, build and pose. Preserve @Video1's action, camera, framing, timing, cuts and contacts in every frame; nothing else changes.";
        prompt = Append(prompt, ReplicationMarker, "@Video1 is the sole authority for action, body orientation, contacts, object trajectory, cuts, timing, camera and framing, EXCEPT the explicitly selected scene change, which replaces the background and re-lights it. Keep everything else exactly; do not re-choreograph, re-time or re-frame anything.");
        prompt = Append(prompt, IdentityMarker, $"Replace the reference-video person's face and hairstyle completely with {alias}; do not blend, retain or preserve the original face. {alias} is the only face and hairstyle authority. Keep its exact face shape, jawline, chin, eye shape and spacing, eyebrows, nose, lips, skin tone, apparent age, facial marks and hairstyle. Do not beautify, slim, lighten, darken, age or change ethnicity. Makeup follows {alias} visually; do not describe, reinterpret or amplify blush, lip colour or eye makeup. Keep the same face and hairstyle through every frame, angle, expression and occlusion. Keep the reference person's body and pose." + IdentityEvidenceClause(contract.Identity));
        if (contract.Subjects is { Count: > 0 } subjects)
        {
            // Subjects are allowed as a stated exception to "nothing else changes", but their
            // motion and timing stay tied to @Video1.
            prompt = Append(prompt, SubjectMarker, SubjectsClause(subjects) + " These additional subject replacements are the only exception to \"nothing else changes\": each subject's identity/object appearance is replaced, but its action, position, contacts, occlusion and timing still follow @Video1.");
        }
        if (contract.SceneEdit is { } scene)
        {
            // Without a job, the background is assumed to follow every source image. For example,
            // 3 sources give index 4. With a job, VideoSceneEdit.BackgroundAliasIndex decides the
            // index.
            var sceneImageIndex = job is null ? contract.Sources.Count + 1 : VideoSceneEdit.BackgroundAliasIndex(job);
            // A blank BackgroundImagePath gives no alias, and FaceOnlyScene then uses the generic
            // "the supplied background image" wording.
            string? backgroundAlias = string.IsNullOrWhiteSpace(scene.BackgroundImagePath) ? null : $"@Image{sceneImageIndex}";
            prompt = Append(prompt, SceneEditMarkerForCleanup, FaceOnlyScene(scene, backgroundAlias));
        }
        // The overlay section is added only when overlays were listed. The output section below is
        // always added, so the no-burned-in-text rule holds even with zero overlays.
        if (contract.Overlays.Count > 0)
        {
            prompt = Append(prompt, OverlayMarker, "Remove every burned-in overlay, caption, title, watermark, account mark and graphic from every frame; never recreate that text anywhere. Preserve physical scene text.");
        }
        prompt = Append(prompt, OutputMarker, "The generated video must contain no burned-in text, subtitles, captions, watermarks, account marks or graphic overlays in any frame. This cleanup never authorizes changing the scene, background or people.");
        return prompt;
    }

    private static string FaceOnlyScene(VideoSceneEdit scene, string? alias)
    {
        // A null or blank alias drops the image reference but keeps the rest of the scene-change
        // sentence the same.
        var source = string.IsNullOrWhiteSpace(alias) ? "the supplied background image" : $"the supplied background image {alias}";
        return $"The user explicitly selected a scene change: replace @Video1's original background with {source}. The entire environment must be exactly that image — its space, architecture, walls, floor, materials, colors and light direction. Discard @Video1's original background; keep its action, timing, camera, framing and contacts, and adapt lighting, shadows, reflections, occlusion and perspective naturally to the new background. The background image supplies environment only: never copy any person or text from it.";
    }

    /// <summary>
    /// Rewrites verbs that would ask the model to show an overlay's text into a removal
    /// instruction. A match needs the overlay text to appear within 80 following characters that
    /// contain no period, so the rewrite stays inside one sentence. For example, with overlay
    /// "SALE", "Display the caption 'SALE' at top." becomes "Remove the burned-in text 'SALE' at
    /// top.".
    /// </summary>
    private static string SanitizeOverlayVerbs(string prompt, IReadOnlyList<VideoOverlayContract> overlays)
    {
        foreach (var overlay in overlays)
        {
            var text = (overlay.Text ?? "").Trim();
            if (text.Length == 0)
            {
                continue;
            }
            // Regex.Escape makes the overlay text match literally, even when it contains
            // characters such as "?" or "(".
            prompt = Regex.Replace(prompt, @"\b(?:display|displays|show|shows|render|renders|add|adds|recreate|recreates|insert|inserts|place|places|put|puts)\b\s+(?:the\s+)?(?:text|overlay|caption|subtitle|watermark)\b(?=[^.]{0,80}?" + Regex.Escape(text) + ")", "Remove the burned-in text", RegexOptions.IgnoreCase);
        }
        return prompt;
    }

    /// <summary>
    /// An opening-look item must meet three conditions. The presentation must be unset or Single.
    /// The item must be in replace mode and must not be a base look. At least one of its source
    /// images must belong to a source whose Role contains "look".
    /// </summary>
    private static bool IsOpeningLookItem(VideoContract contract, VideoInventoryItem item)
    {
        var preservation = contract.Presentation;
        if (preservation is not (null or VideoPresentationMode.Single)
            || !item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) || item.BaseLook)
        {
            return false;
        }
        // The set holds the image indexes of look sources. An empty set means no item can qualify.
        var lookSources = contract.Sources.Where(source => source.Role.Contains("look", StringComparison.OrdinalIgnoreCase))
            .Select(source => source.ImageIndex).ToHashSet();
        return lookSources.Count > 0 && item.SourceImages.Any(lookSources.Contains);
    }

    /// <summary>
    /// Positions are trimmed, blanks are dropped, and duplicates differing only in case collapse to
    /// the first one seen.
    /// </summary>
    private static IReadOnlyList<string> OpeningLookPositions(VideoContract contract) =>
        contract.ItemInventory.Where(item => IsOpeningLookItem(contract, item)).Select(item => item.Position.Trim())
            .Where(position => position.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// True when a replace-mode item is held first and worn afterwards. No worn state may start
    /// before the earliest held state, with a 0.01 s tolerance, and some worn state must start at
    /// or after that held state ends. For example, held 2–4 and worn 4–9 gives true, while worn 0–9
    /// with held 3–5 gives false.
    /// </summary>
    private static bool IsHeldPutOnItem(VideoInventoryItem item)
    {
        if (!item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) || item.States is not { Count: > 0 } states)
        {
            return false;
        }
        var wornStates = states.Where(state => state.State.Contains("worn", StringComparison.OrdinalIgnoreCase)).ToArray();
        var heldStates = states.Where(state => state.State.Contains("held", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (wornStates.Length == 0 || heldStates.Length == 0)
        {
            return false;
        }
        // MinBy cannot return null here because heldStates was checked to be non-empty.
        var firstHeld = heldStates.MinBy(state => state.StartSeconds)!;
        if (wornStates.Any(state => state.StartSeconds < firstHeld.StartSeconds - 0.01))
        {
            return false;
        }
        return wornStates.Any(state => state.StartSeconds >= firstHeld.EndSeconds - 0.01);
    }

    /// <summary>
    /// True when some held interval has a worn state starting at or before it and a worn state
    /// ending at or after it, with 0.01 s tolerance. The two worn states need not be the same one.
    /// For example, worn 0–10 with held 3–5 gives true, and so do worn 0–2 and 6–10 with held 3–5.
    /// Held 2–4 with worn 4–9 gives false.
    /// </summary>
    private static bool IsHeldDisplayItem(VideoInventoryItem item)
    {
        if (!item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase) || item.States is not { Count: > 0 } states)
        {
            return false;
        }
        var wornStates = states.Where(state => state.State.Contains("worn", StringComparison.OrdinalIgnoreCase)).ToArray();
        var heldStates = states.Where(state => state.State.Contains("held", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (wornStates.Length == 0 || heldStates.Length == 0)
        {
            return false;
        }
        return heldStates.Any(held => wornStates.Any(worn => worn.StartSeconds <= held.StartSeconds + 0.01)
            && wornStates.Any(worn => worn.EndSeconds >= held.EndSeconds - 0.01));
    }

    /// <summary>
    /// Opening-look items are excluded here and in HeldDisplayPositions because
    /// ReplicationClauseFor gives them their own exception sentence.
    /// </summary>
    private static IReadOnlyList<string> HeldPutOnPositions(VideoContract contract) =>
        contract.ItemInventory.Where(item => !IsOpeningLookItem(contract, item) && IsHeldPutOnItem(item)).Select(item => item.Position.Trim())
            .Where(position => position.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static IReadOnlyList<string> HeldDisplayPositions(VideoContract contract) =>
        contract.ItemInventory.Where(item => !IsOpeningLookItem(contract, item) && IsHeldDisplayItem(item)).Select(item => item.Position.Trim())
            .Where(position => position.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static string ReplicationClauseFor(VideoContract contract)
    {
        var clause = contract.SceneEdit is null ? ReplicationClause : SceneEditReplicationClause;
        // Opening-look positions are kept only when some held-display item sits at that position.
        // The comparison uses ==, so it is exact and case-sensitive against the trimmed value.
        var openingLookPositions = OpeningLookPositions(contract).Where(position => contract.ItemInventory.Any(item => item.Position == position && IsHeldDisplayItem(item))).ToArray();
        if (openingLookPositions.Length > 0)
        {
            clause += " Exception: the supplied 01 main-slot " + string.Join(", ", openingLookPositions) + " item is worn from the first frame; a held beat shows a second copy of the same supplied design in the hands. The 'never wear what the reference holds' sentence does not apply to that same supplied item.";
        }
        var displayPositions = HeldDisplayPositions(contract);
        if (displayPositions.Count > 0)
        {
            clause += " Exception: the supplied " + string.Join(", ", displayPositions) + " item that ITEM_INVENTORY marks worn before and after a held display beat stays worn on the body through that beat, while the hands hold a display copy of the same supplied design. The 'never wear what the reference holds' sentence does not apply to that same supplied item.";
        }
        var putOnPositions = HeldPutOnPositions(contract);
        if (putOnPositions.Count > 0)
        {
            clause += " Exception: the supplied " + string.Join(", ", putOnPositions) + " item that ITEM_INVENTORY marks held before it is worn goes from the hands onto the body at that put-on beat; after the put-on, the 'never wear what the reference holds' sentence does not apply to that same supplied item.";
        }
        return clause;
    }

    /// <summary>
    /// Builds the leading premise. It starts with unconditional overlay removal, then shot-for-shot
    /// replication, then an "Only … change" list of permitted changes, followed by conditional
    /// sentences about identity, look photos, customer photos and scene.
    /// </summary>
    private static string ReplicationPremiseFor(VideoContract contract)
    {
        var changes = new List<string>();
        var group = contract.Presentation == VideoPresentationMode.Group;
        var compilation = contract.Presentation == VideoPresentationMode.OutfitCompilation;
        // Identity counts as changed for Selected or InferredOutfitModel authority, and also for
        // any Group or OutfitCompilation presentation, whatever the authority.
        var identityChange = contract.Identity.Authority is VideoIdentityAuthority.Selected or VideoIdentityAuthority.InferredOutfitModel || group || compilation;
        if (identityChange)
        {
            // The wording is chosen in this order: an explicit portrait index, then group, then
            // compilation, then the generic phrase.
            changes.Add(contract.Identity.PortraitImageIndex is { } index ? $"the selected face and hairstyle (from @Image{index})"
                : group ? "the face and hairstyle of every supplied person (one per person image, all replaced)"
                : compilation ? "each look person's face and hairstyle (from that look's own image, when the image shows a face)"
                : "the selected face and hairstyle");
        }
        // Any inventory mode other than "preserve" or "remove" (compared case-insensitively)
        // counts as a garment change, including modes other than replace.
        var garmentItems = contract.Items.Any(item => item.Mode is VideoItemMode.Replace or VideoItemMode.Add)
            || contract.ItemInventory.Any(item => !item.Mode.Equals("preserve", StringComparison.OrdinalIgnoreCase) && !item.Mode.Equals("remove", StringComparison.OrdinalIgnoreCase));
        if (garmentItems)
        {
            var wornReplacement = HasWornReplacement(contract);
            var propsAlsoReplaced = contract.ItemInventory.Any(item => IsHeldOrPlaced(item.Position) && !item.Mode.Equals("preserve", StringComparison.OrdinalIgnoreCase) && !item.Mode.Equals("remove", StringComparison.OrdinalIgnoreCase));
            // ObjectOnly takes precedence. Otherwise "garments and items" is used only when both a
            // worn replacement and a held or placed replacement exist.
            changes.Add(ObjectOnly(contract) ? "the specified items"
                : wornReplacement && propsAlsoReplaced ? "the specified garments and items"
                : "the specified garments");
        }
        // Removals are listed only when at least one remove-mode item has a non-empty Role.
        if (contract.Items.Where(item => item.Mode == VideoItemMode.Remove).Select(item => item.Role).Where(role => role.Length > 0).ToArray().Length > 0)
        {
            changes.Add("the listed removals");
        }
        // A scene edit also drops "lighting, room and background" from the replication list below
        // and adds the re-light exception sentence.
        var scene = contract.SceneEdit is not null;
        if (scene)
        {
            changes.Add("the selected scene");
        }
        // Overlays are never an edit: they lead the premise so "change/edit only" instructions cannot
        // be read as permission to leave burned-in text in place, and the clause is unconditional rather
        // than a residual exception the model may drop when handling a replace.
        var head = "OUTPUT TEXT (highest priority) — every burned-in caption, subtitle, title, watermark, account or platform mark, sticker, banner and graphic overlay visible in @Video1 is removed from every frame, from the first to the last; never add one back. This is a required change: it is not re-choreographing, re-timing or re-framing, and it overrides every later sentence that asks to replicate @Video1 exactly, to keep its text, captions or overlays, or to leave the reference unchanged. " +
                   "REPLICATION FIRST — replicate @Video1 shot for shot: people count, framing, blocking, contacts, object trajectory, action beats, cut timing, camera and lens character" + (scene ? "" : ", lighting, room and background") + " in every frame. ";
        // For example, a selected portrait at index 2 plus a scene edit gives two entries, which
        // JoinChanges combines into the "Only … change." sentence. With no entries, @Video1 is
        // reproduced unchanged.
        head += changes.Count == 0 ? "Nothing else in this prompt changes: reproduce @Video1 as it is. "
            : "Only " + JoinChanges(changes) + " change. ";
        head += "Screen overlays are never part of that list: they are always removed as stated above. ";
        // The face and body are pinned to @Video1 only when identity is not being replaced.
        if (!identityChange)
        {
            head += "The person's face, hairstyle, body, pose and every unnamed item stay exactly as @Video1 shows them. ";
        }
        // This sentence applies to full looks and to Outfit or Individual presentations, where
        // supplied look photos could otherwise be read as scenes.
        var fullLook = IsFullLook(contract);
        if (fullLook || contract.Presentation is VideoPresentationMode.Outfit or VideoPresentationMode.Individual)
        {
            head += "The supplied look photos are person and outfit references only, never scene references: @Video1 supplies the room, street, walls, floor, furniture and light in every segment, and no look photo's background may appear. ";
        }
        if (garmentItems)
        {
            head += "Customer source photos are evidence only: never paste, insert, collage, inset, split-screen or reproduce a customer photo (or a crop of it) in the output; extract only the named garments and identity. If @Video1 contains a collage, inset or split-panel shot, keep its panel count, framing and timing, but every panel repeats the edited @Video1 footage — the same person/face from the identity source and the supplied garments — never a customer photo. ";
        }
        if (scene)
        {
            head += "The user explicitly selected a scene change: replace the room and background exactly as SCENE_EDIT states and re-light that scene to the new background; this is the only exception. ";
        }
        // The closing sentence makes @Video1 win any conflict over action, timing or camera.
        head += "Nothing else may be re-choreographed, re-timed, re-framed or re-lit. If any sentence below conflicts with @Video1's action, timing or camera, @Video1 wins.";
        return head;
    }

    internal static bool IsObjectOnly(VideoContract contract) => ObjectOnly(contract);

    // Did the analysis or the prompt name separate screens/panels in any shape (side-by-side, multi-panel,
    // split-screen, two-panel, left-panel/right-panel)?
    private static bool HasSplitScreenEvidence(JobRecord? job)
    {
        if (job is null)
        {
            return false;
        }
        // Job analysis JSON and prompt are joined with a newline so one regex scans both. A null
        // job means no evidence. "split screen" counts only when followed by a word such as
        // "comparison" or "layout".
        return Regex.IsMatch(job.JointVideoAnalysisJson + "\n" + job.Prompt,
            @"side[\s-]?by[\s-]?side|split[\s-]?screen\s+(?:comparison|layout|format|composition|with|showing|and)|two[\s-]?panels?|multi[\s-]?panels?|left[\s-]?panel|right[\s-]?panel",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The checks run in order of precedence. A non-empty inventory decides alone, so a replacement
    /// counts only when it is at a position IsHeldOrPlaced does not flag and its mode is not
    /// preserve or remove. Otherwise a timeline TargetOuter that is not blank and does not start
    /// with "none" counts. Failing both, a replace or add item counts.
    /// </summary>
    private static bool HasWornReplacement(VideoContract contract)
    {
        if (contract.ItemInventory.Count > 0)
        {
            return contract.ItemInventory.Any(item => !IsHeldOrPlaced(item.Position) && !item.Mode.Equals("preserve", StringComparison.OrdinalIgnoreCase) && !item.Mode.Equals("remove", StringComparison.OrdinalIgnoreCase));
        }
        if (contract.WardrobeTimeline.Any(segment => !string.IsNullOrWhiteSpace(segment.TargetOuter) && !segment.TargetOuter.TrimStart().StartsWith("none", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        return contract.Items.Any(item => item.Mode is VideoItemMode.Replace or VideoItemMode.Add);
    }

    /// <summary>
    /// A full look is any base-look inventory item, or a color group whose position contains "full
    /// body" or "complete look" in any case. Null ColorGroups and null positions are treated as
    /// empty.
    /// </summary>
    public static bool IsFullLook(VideoContract contract)
    {
        if (contract.ItemInventory.Any(item => item.BaseLook)) return true;
        return (contract.ColorGroups ?? Array.Empty<VideoSourceGroup>()).Any(group =>
            (group.Position ?? "").Contains("full body", StringComparison.OrdinalIgnoreCase) ||
            (group.Position ?? "").Contains("complete look", StringComparison.OrdinalIgnoreCase));
    }
}
