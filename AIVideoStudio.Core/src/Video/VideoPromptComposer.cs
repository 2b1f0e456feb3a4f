/*
 * Holds the fixed vocabulary for building a suffix to an author prompt. It defines block headers
 * of the form "=== NAME ===", the clause texts placed under them, regex fragments that match
 * decoration wording, and character budgets for the final prompt. Most clauses come in variants
 * for different situations: a kept scene or a user-selected scene change, worn garments or
 * standalone objects, and prompts with or without identity evidence. Many clauses refer to other
 * blocks by their header name, so the markers and the clause wording must change together.
 * UsesFullContract picks the providers and models that take the full contract, and the
 * two-argument Compose supplies the default length target.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Appends a controlled, structured suffix to an author prompt. The author
/// prompt is the authoritative base; this only adds fixed clause blocks.
/// </summary>
public static partial class VideoPromptComposer
{
    /// <summary>
    /// Each marker is a fixed header of the form "=== NAME ===". Clause texts cite several of these
    /// NAME parts directly, for example EXPLICIT_EDITS, ITEM_INVENTORY, OUTPUT_CLEANUP and
    /// OUTFIT_COVERAGE. If a marker's text changes, those clause references will point at a block
    /// name that no longer appears in the prompt.
    /// </summary>
    public const string GroupBindingMarker = "=== GROUP_PERSON_BINDING ===";
    public const string IdentityMarker = "=== IDENTITY_LOCK ===";
    public const string IdentityOverrideMarker = "=== IDENTITY_OVERRIDE ===";
    public const string IdentityTailMarker = "=== IDENTITY_TAIL_OVERRIDE ===";
    public const string SubjectMarker = "=== SUBJECT_LOCK ===";
    public const string SubjectTailMarker = "=== SUBJECT_TAIL_OVERRIDE ===";
    /// <summary>
    /// The two pet markers are private, unlike the subject markers next to them, so only code
    /// inside this class can refer to them.
    /// </summary>
    private const string LegacyPetMarker = "=== PET_LOCK ===";
    private const string LegacyPetTailMarker = "=== PET_TAIL_OVERRIDE ===";
    public const string HeadAccessoryMarker = "=== HEAD_ACCESSORY_LOCK ===";
    public const string ItemMarker = "=== ITEM_CONTRACT ===";
    public const string InventoryMarker = "=== ITEM_INVENTORY ===";
    public const string ProductInstanceMarker = "=== PRODUCT_INSTANCE_COVERAGE ===";
    public const string BaseLookMarker = "=== BASE_LOOK_LOCK ===";
    public const string FeatureMarker = "=== FEATURE_LOCK ===";
    public const string ZipperMarker = "=== ZIPPER_LOCK ===";
    public const string HeldGarmentMarker = "=== HELD_GARMENT_LOCK ===";
    public const string SourceMarker = "=== SOURCE_GROUPING ===";
    /// <summary>
    /// OutfitPreserveClause names DESIGN_REPLACEMENT_LOCK and DIFFERENCE_LOCK as blocks it
    /// overrides, so renaming either of these two markers breaks that cross-reference.
    /// </summary>
    public const string DesignMarker = "=== DESIGN_REPLACEMENT_LOCK ===";
    public const string CutOverrideMarker = "=== GARMENT_CUT_OVERRIDE ===";
    public const string SurfaceFidelityMarker = "=== SURFACE_FIDELITY_LOCK ===";
    public const string DifferenceMarker = "=== DIFFERENCE_LOCK ===";
    public const string SeamMarker = "=== SEAM_LOCK ===";
    public const string RearPocketMarker = "=== REAR_POCKET_LOCK ===";
    public const string LookTimelineMarker = "=== LOOK_TIMELINE ===";
    public const string LookPhaseBindingMarker = "=== LOOK_PHASE_BINDING ===";
    public const string ColorVariantMarker = "=== COLOR_VARIANT_LOCK ===";
    public const string SequenceMarker = "=== LOOK_AND_ADDITION_SEQUENCE ===";
    public const string OutfitMarker = "=== OUTFIT_COVERAGE ===";
    public const string WardrobeMarker = "=== WARDROBE_TIMELINE ===";
    public const string SlotRoleMarker = "=== SLOT_ROLES ===";
    public const string MarkMarker = "=== MARK_LOCK ===";
    /// <summary>
    /// OcclusionClause tells the model to ignore OUTPUT_CLEANUP for face coverings, which ties this
    /// block to the wording of OutputMarker.
    /// </summary>
    public const string OcclusionMarker = "=== FACE_OCCLUSION_LOCK ===";
    public const string SceneMarker = "=== SCENE_LOCK ===";
    /// <summary>
    /// This marker is private, like the legacy pet markers, so it is not part of the public marker
    /// set that callers can use.
    /// </summary>
    private const string SceneEditMarkerForCleanup = "=== SCENE_EDIT ===";
    public const string OverlayMarker = "=== OVERLAY_REMOVAL ===";
    public const string PreserveMarker = "=== PRESERVE_SCOPE ===";
    /// <summary>Emitted in place of PRESERVE_SCOPE when the user explicitly keeps the reference
    /// video's outfit.</summary>
    public const string OutfitPreserveMarker = "=== OUTFIT_PRESERVE_LOCK ===";
    // Emitted when a supplied source shows a full look and only one selected role may be taken from it.
    public const string SourceExtractionMarker = "=== SOURCE_EXTRACTION_LOCK ===";
    public const string PresentationMarker = "=== PRESENTATION_LOCK ===";
    public const string OutputMarker = "=== OUTPUT_CLEANUP ===";
    public const string FullLookScopeMarker = "=== FULL_LOOK_CLOTHING_SCOPE ===";
    /// <summary>
    /// Many clauses defer to EXPLICIT_EDITS. ReplicationClause and ObjectReplicationClause say it
    /// remains authoritative, while PreserveClause and HeadAccessoryClause say that only it may
    /// remove named items.
    /// </summary>
    public const string EditsMarker = "=== EXPLICIT_EDITS ===";
    public const string ReplicationMarker = "=== REPLICATION_LOCK ===";
    public const string SplitScreenMarker = "=== SPLIT_SCREEN_LOCK ===";

    /// <summary>
    /// Scopes each replacement to one panel. A supplied item replaces only the panel whose garment
    /// matches it, or both panels when both show it. A selected background change applies to every
    /// panel, and the split layout is kept.
    /// </summary>
    private const string SplitScreenClause = "SPLIT-SCREEN / MULTI-PANEL LOCK — If @Video1 shows a side-by-side split screen, before/after comparison, mirror or multiple panels, preserve the exact panel count, boundaries and layout. Each panel keeps its own person, look, garment, pose and action; never mirror or duplicate one panel into another, never copy the supplied replacement from one panel into a different panel, and never collapse the panels into one full-frame shot. If the panels show different garments, replace only the panel whose garment matches the supplied item; preserve the other panel's original garment. If both panels show the same supplied item, replace it in both. A selected scene/background change applies to the background of every panel; keep the split layout.";

    /// <summary>
    /// Character limits. The two-argument Compose passes TargetFinalChars, so by default the result
    /// aims at 18000 characters. MaxFinalChars is 2000 higher at 20000, and AuthoredBudgetChars has
    /// the same value as the target, 18000.
    /// </summary>
    public const int MaxFinalChars = 20000;
    public const int TargetFinalChars = 18000;
    public const int AuthoredBudgetChars = 18000;
    /// <summary>
    /// Body text for the SOURCE_EXTRACTION_LOCK block. It declares itself above the author's
    /// replacement sentence, OUTFIT_COVERAGE and look-completeness wording. Where it appears, it
    /// therefore outranks OutfitClause's rule to use every visible supplied item.
    /// </summary>
    private const string SourceExtractionClause = "SOURCE_EXTRACTION_LOCK (highest priority for a scoped edit) — a customer source may show a person wearing a complete outfit. Take only the selected-role item from that photo; never copy, match, transfer or add any other garment, footwear, headwear, bag or accessory visible in the same photo, whether or not the item inventory lists it. The reference video's versions of those items stay unchanged in every frame. This overrides the author's replacement sentence, OUTFIT_COVERAGE, look-completeness wording and any earlier instruction to take the whole supplied look.";

    /// <summary>
    /// Starts with a space, so it can be appended directly after a preceding sentence with no
    /// separator added.
    /// </summary>
    private const string NoMarkSentence = " This item has no visible mark; keep it plain.";
    /// <summary>
    /// Treats a face covering as content of the video, not a screen overlay. The last sentence
    /// exempts such coverings from OUTPUT_CLEANUP, so the overlay cleanup cannot be read as
    /// permission to remove them.
    /// </summary>
    private const string OcclusionClause = "If @Video1's person has a mask, sticker, AR filter, blur, hand, hair or object covering the face, preserve that exact covering through every frame. Never remove it, replace it with a generated face, reconstruct features or infer an identity from hair or body. This is not a screen overlay: ignore OUTPUT_CLEANUP for face coverings.";
    /// <summary>
    /// This is the garment version of the feature rule, ending with thread-thin stitching.
    /// ObjectFeatureClause is the object version: it speaks of faces instead of sides and ends with
    /// crisp printed edges.
    /// </summary>
    private const string FeatureClause = "For every supplied item, the count and placement of its visible features and attached components come only from that item's own supplied views; several views show one item. A feature shown on one side in those views stays on that same side. Stitching stays thread-thin.";
    /// <summary>
    /// Contains a CRLF, so the emitted text breaks onto a second paragraph before the exception.
    /// The exception reverses the first paragraph's rule when the held garment is the same layer
    /// that the supplied set replaces at that position.
    /// </summary>
    private const string HeldGarmentClause = "A garment that is carried, held in the hands, draped over an arm or shoulder, or being taken off is not worn at a body position. Never transfer a supplied item's design, colour, material, wash or hardware onto an unrelated held garment, even when it covers the supplied item's body position in frame; keep an unrelated held garment's own material, colour, shape and state exactly. Only the garment actually worn at the supplied position is replaced; keep the reference's put-on and take-off action, timing, hands and contacts.\r\nException — the replacement being put on: when the held, picked-up or carried garment is the same layer the supplied set replaces at that position (outer or inner; the wardrobe timeline gives that position a supplied target layer), it is not an unrelated held item. Show the supplied design in the hands from the first frame, keep it in hand through the put-on, and end with it worn. Never let the reference original appear in the hands or on the body during that transition, not even for one frame.";
    private const string SourceClause = "Supplied images are evidence views, not a one-image-one-item list. Group views by look and item; a detail never creates a new item or look; keep distinct looks separate; never infer item count from image count. Replace each item once; cite @ImageN only for what it shows. Items visible only in the reference and with no supplied counterpart at that position stay unchanged.";
    /// <summary>
    /// SequenceClause and GroupSequenceClause share every sentence from "Additions follow" onward;
    /// only their opening sentence differs (separate phases versus people shown together). A
    /// wording change to the shared part has to be made in both texts.
    /// </summary>
    private const string SequenceClause = "Distinct supplied looks stay in separate reference phases; never mix look 1 and look 2. Additions follow the reference introduction/wearing action: held before that action and worn after it, never early or duplicated; invent no new reveal or cut. An added item the reference never shows is put on at one beat only and then stays worn to the last frame: never introduce it twice, and never let it take over the reference's own held or pick-up beat for a different supplied item. An addition that is part of a supplied complete look (a necklace or accessory shown in that look photo) is already worn from the first frame; never defer it to a later addition beat.";
    /// <summary>
    /// Binds each look entirely to its own phase. Unlike SequenceClause, it has no addition beats,
    /// so no item of a look is introduced separately or carried into another phase.
    /// </summary>
    private const string CompilationSequenceClause = "Each look enters in full at the first frame of its own phase and leaves entirely at that phase's end; no item of a look is introduced separately, held up first or carried over into another phase. Accessories shown in a look photo (bag, glasses, necklace) are worn or carried with that look throughout its phase only.";
    private const string GroupSequenceClause = "The supplied people appear together in the same frame from the first frame to the last; their looks are simultaneous, never separate phases. Never treat @Image1 and @Image2 as look 1 and look 2 to be worn one after the other, never move one person's outfit onto the other, and never merge the two people into one. Additions follow the reference introduction/wearing action: held before that action and worn after it, never early or duplicated; invent no new reveal or cut. An added item the reference never shows is put on at one beat only and then stays worn to the last frame: never introduce it twice, and never let it take over the reference's own held or pick-up beat for a different supplied item. An addition that is part of a supplied complete look (a necklace or accessory shown in that look photo) is already worn from the first frame; never defer it to a later addition beat.";
    /// <summary>
    /// SceneEditReplicationClause is this exact text with the scene-change sentence added at the
    /// front. Edits to the shared sentences must be copied into it by hand.
    /// </summary>
    private const string ReplicationClause = "Every supplied item's worn, held, putting-on, taking-off and off state copies @Video1 at that moment: never wear a garment that the reference holds in hand, never keep it in hand after it is put on, never take it off while the reference keeps it on. Keep every reference layer state at a position no supplied item replaces to the last frame. EXPLICIT_EDITS remains authoritative.";
    private const string SceneEditReplicationClause = "The user explicitly selected a scene/background change: the selected scene replaces @Video1's scene and background; do not keep, restore or blend the original room, walls, floor, furniture or background. Every supplied item's worn, held, putting-on, taking-off and off state copies @Video1 at that moment: never wear a garment that the reference holds in hand, never keep it in hand after it is put on, never take it off while the reference keeps it on. Keep every reference layer state at a position no supplied item replaces to the last frame. EXPLICIT_EDITS remains authoritative.";
    /// <summary>
    /// Maps supplied items to the reference by body position and function, not by category name.
    /// This one-to-one replace-or-add rule is what SourceExtractionClause and OutfitPreserveClause
    /// override.
    /// </summary>
    private const string OutfitClause = "Every supplied look is a complete set of supplied items: map each supplied item by the body position and wearing/carrying function its own source shows, not by a fixed category vocabulary or identical subtype. Replace the reference original at the same position/function one-to-one, or add the supplied item at its evidenced position/function. Use every visible supplied item assigned to the reference look; never retain a reference original at a position/function that the supplied set replaces.";
    /// <summary>
    /// Garment marks are placed relative to the wearer, and a front view is mirrored: the wearer's
    /// left is the viewer's right. ObjectMarkClause instead takes left and right from the source
    /// image, because an object has no wearer.
    /// </summary>
    private const string MarkClause = "Preserve each supplied item's own visible marks exactly: count, size, colour, shape and wearer-relative position. Each mark comes only from that item's own supplied views and appears the same number of times as those views show. In a front view, the wearer's left is the viewer's right.";
    private const string ObjectMarkClause = "Preserve each supplied item's own visible marks exactly: count, size, colour, shape and position on its own face. Each mark comes only from that item's own supplied views and appears the same number of times as those views show. A mark's left/right side is decided by the source image itself.";
    /// <summary>
    /// Separates head and face items from the identity swap. Reference headwear is kept unless
    /// EXPLICIT_EDITS names it. A supplied hat listed in ITEM_INVENTORY still replaces the
    /// reference hat, as a garment replacement that does not need EXPLICIT_EDITS.
    /// </summary>
    private const string HeadAccessoryClause = "The identity replacement covers the face and hairstyle only. Keep every worn head or face item that @Video1 shows on the same person at the same position, scale, color and style in every frame and expression. Never remove, replace, restyle, blend or swap it for the portrait's own accessories; if the portrait wears different ones, ignore the portrait's accessories. Every worn head or face item is not part of the hairstyle or the identity swap. Only EXPLICIT_EDITS may remove or replace a named item. A supplied hat, cap or headwear listed in ITEM_INVENTORY replaces the reference's hat/headwear at that position; that is a garment replacement, not an identity change, and does not require EXPLICIT_EDITS. If no supplied headwear is listed, keep the reference hat/headwear as shown.";
    private const string SceneClause = "@Video1 is the sole authority for action, contacts, camera, cuts, timing, background and light; invent no new choreography. Customer images supply product, look and identity evidence only, never scene, pose or background: extract only the item or the identity. Never copy a room, wall, floor, street, furniture, prop, bystander or light from a customer image, even when a person stands in that setting. Keep @Video1's scene and background on every frame, including the last.";
    private const string SceneEditSceneClause = "@Video1 is the sole authority for action, contacts, camera, cuts, timing and light; invent no new choreography. Customer images supply product, look and identity evidence only; their backgrounds are not scene references, except the explicitly selected background plate, which replaces @Video1's scene and background. Never copy a room, wall, floor, street, furniture, prop, bystander or light from any other customer image. The selected scene change replaces @Video1's scene and background; do not preserve, restore or blend the original room or background.";
    private const string SceneEditSceneClauseProductOnly = "@Video1 is the sole authority for action, contacts, camera, cuts, timing and light; invent no new choreography. Customer images supply product and look evidence only; their backgrounds are not scene references, except the explicitly selected background plate, which replaces @Video1's scene and background. Never copy a room, wall, floor, street, furniture, prop, bystander or light from any other customer image. The selected scene change replaces @Video1's scene and background; do not preserve, restore or blend the original room or background.";
    private const string SceneClauseProductOnly = "@Video1 is the sole authority for action, contacts, camera, cuts, timing, background and light; invent no new choreography. Customer images supply product and look evidence only, never scene, pose or background: extract only the item. Never copy a room, wall, floor, street, furniture, prop, bystander or light from a customer image, even when a person stands in that setting. Keep @Video1's scene and background on every frame, including the last.";
    /// <summary>
    /// A non-capturing alternation of decoration nouns. The optional "s" lets each noun match in
    /// singular or plural, so "logo" and "logos" both match.
    /// </summary>
    private const string DecorationNoun = @"(?:logos?|monograms?|emblems?|badges?|embroidery|prints?|patterns?|lettering|text|branding|stitching|marks?)";
    /// <summary>
    /// Zero or more qualifiers, each followed by whitespace, then a noun. For example, "small
    /// printed logos" matches as small, then printed, then logos. The noun alternation is written
    /// out here again rather than built from DecorationNoun, so the two lists must be kept equal by
    /// hand.
    /// </summary>
    private const string DecorationItem = @"(?:(?:visible|any|chest|front|back|rear|side|extra|additional|other|embossed|printed|woven|raised|small|large|prominent|brand|designer|decorative|house|readable|unreadable|logo)\s+)*(?:logos?|monograms?|emblems?|badges?|embroidery|prints?|patterns?|lettering|text|branding|stitching|marks?)";
    /// <summary>
    /// Has no leading space, unlike the Slim exception texts below. Those all begin with a space
    /// and close by overriding "the sentences that a held garment is never worn", wording that this
    /// rule contains.
    /// </summary>
    private const string SlimHeldRule = "A garment that is held, carried, draped over an arm or being taken off is not worn at any body position: never transfer a supplied item's design, colour, material or hardware onto that unrelated held garment, and replace only the garment actually worn at the supplied position. Every supplied item's worn, held, put-on and taken-off state copies @Video1 at that same moment.";
    /// <summary>
    /// This covers the case where ITEM_INVENTORY marks the same item worn both before and after a
    /// held beat. The item stays on the body throughout, and a copy of the same design appears in
    /// the hands.
    /// </summary>
    private const string SlimHeldDisplayException = " Exception — the supplied item held up for display: ITEM_INVENTORY marks this same supplied item worn before and after the held beat, so the held garment is not an unrelated item. Keep the supplied design worn at that position on every beat where @Video1 wears that position, including before and after the display, and show the same supplied design in the hands during the held beat. Never take the supplied item off the body for the display, never put @Video1's original item back on the body, and never show the reference original in the hands. This overrides the sentences that a held garment is never worn and that forbid wearing what the reference holds.";
    /// <summary>
    /// Combines the put-on case and the display case into two ordered held beats. In the first the
    /// item is only in the hands; in the later beat it is worn and also held as a second copy.
    /// </summary>
    private const string SlimHeldPutOnThenDisplayException = " Exception — the replacement being put on, then held up for display: ITEM_INVENTORY marks this same supplied item held before it is worn, and worn before and after a later held beat. These are two different held beats, in this order. First held beat: the supplied design is in the hands and not on the body. From the first worn beat onward it is on the body, replacing the reference original at that position. Later display beat: it stays on the body and the same supplied design is also shown in the hands, as a second copy. Never keep the reference original on the body after the put-on, never wear the supplied item before its first worn beat, never take it off for the display, and never show the reference original in the hands. This overrides the sentences that a held garment is never worn and that forbid wearing what the reference holds.";

    /// <summary>
    /// This exception applies to the 01 main-slot item, which is worn from the first frame to the
    /// last. Any held beat shows a second copy of the same supplied design rather than taking the
    /// item off.
    /// </summary>
    private const string SlimOpeningWearException = " Exception — the supplied 01 main-slot item: the person wears the supplied design at that position from the first frame to the last. A held beat shows a second copy of the same supplied design in the hands; keep the supplied design on the body before, during and after that hold. Never keep the reference's original item on the body at that position, never take the supplied item off for the hold, and never show the reference original in the hands. This overrides the sentences that a held garment is never worn and that forbid wearing what the reference holds.";

    /// <summary>
    /// This covers an item that ITEM_INVENTORY marks as held before it is worn. The item is in the
    /// hands during that beat and on the body from the first worn beat onward; it must never be
    /// worn early.
    /// </summary>
    private const string SlimHeldPutOnException = " Exception — the replacement being put on: when ITEM_INVENTORY marks this same supplied item held before it is worn, the held garment is not an unrelated item. During the held beat show the supplied design in the hands; from the first worn beat onward keep the supplied design on the body, replacing the reference original at that position. Never keep the reference original on the body after the put-on, never wear the supplied item before its held beat, and never show the reference original in the hands. This overrides the sentences that a held garment is never worn and that forbid wearing what the reference holds.";

    /// <summary>
    /// The object and garment first-frame-held blocks have separate headers, which follows the same
    /// split as the object and garment clause variants.
    /// </summary>
    public const string ObjectHeldMarker = "=== OBJECT_FIRST_FRAME_HELD ===";
    public const string GarmentHeldMarker = "=== GARMENT_FIRST_FRAME_HELD ===";

    /// <summary>
    /// Object counterpart of FeatureClause. It also covers printed elements and structural
    /// features, and it keeps each feature on the same face as in the supplied views.
    /// </summary>
    private const string ObjectFeatureClause = "For every supplied item, the count and placement of every visible structural feature, printed element and attached component come only from that item's own supplied views; several views show one physical item. A feature shown on one face in those views stays on that same face. Printed edges stay crisp.";
    /// <summary>
    /// Object counterpart of ReplicationClause, with held, presented, placed, opened and stored
    /// states instead of worn states. SceneEditObjectReplicationClause replaces the keep-background
    /// sentence with the selected scene change and shares the rest of the wording.
    /// </summary>
    private const string ObjectReplicationClause = "@Video1 is the sole authority for action, motion, hand interaction, object trajectory, cuts, timing, camera, light, scene and background. The supplied item's held, presented, placed, opened or stored state copies @Video1 at that moment: never keep it in hand after the reference puts it down, never present or place it before the reference does. Every frame, including the last, keeps @Video1's scene and background. This overrides static or continuous-presentation wording, but EXPLICIT_EDITS remains authoritative.";
    private const string SceneEditObjectReplicationClause = "@Video1 is the sole authority for action, motion, hand interaction, object trajectory, cuts, timing, camera and light. The user explicitly selected a scene/background change: the selected scene replaces @Video1's scene and background; do not keep, restore or blend the original room, walls, floor or background. The supplied item's held, presented, placed, opened or stored state copies @Video1 at that moment: never keep it in hand after the reference puts it down, never present or place it before the reference does. This overrides static or continuous-presentation wording, but EXPLICIT_EDITS remains authoritative.";
    /// <summary>
    /// SceneEditPreserveClause is this same text with one sentence inserted before "Never infer a
    /// removal". That sentence replaces the original environment instead of keeping it.
    /// </summary>
    private const string PreserveClause = "Only roles named in EXPLICIT_EDITS may be removed outside a supplied replacement. At a position with a supplied replacement, the reference original is replaced by the supplied item and must not remain after the replacement. Preserve every original item, layer, garment, accessory, prop and worn or carried object at a position that no supplied item replaces, even if partly hidden. Never infer a removal from a source image or styling choice. The only exception: an original outer layer that hides a supplied item at the same position may be replaced or removed.";
    private const string SceneEditPreserveClause = "Only roles named in EXPLICIT_EDITS may be removed outside a supplied replacement. At a position with a supplied replacement, the reference original is replaced by the supplied item and must not remain after the replacement. Preserve every original item, layer, garment, accessory, prop and worn or carried object at a position that no supplied item replaces, even if partly hidden. The selected scene change replaces the reference scene, background and environment; do not preserve the original room or background. Never infer a removal from a source image or styling choice. The only exception: an original outer layer that hides a supplied item at the same position may be replaced or removed.";
    /// <summary>
    /// Used when the reference outfit is kept. It forbids any clothing change and names
    /// ITEM_INVENTORY, DESIGN_REPLACEMENT_LOCK and DIFFERENCE_LOCK as overridden, so those blocks'
    /// replacement wording loses to it. Only the portrait's face and hairstyle and the selected
    /// scene may change.
    /// </summary>
    private const string OutfitPreserveClause = "The user explicitly chose to keep the reference video's outfit. No garment, footwear, headwear, bag or other worn or carried item may be replaced, recolored, restyled, shortened, lengthened, re-tailored, duplicated, added or removed. Preserve every worn item exactly as @Video1 shows it in every frame — same design, color, material, texture, pattern, silhouette, cut, length, proportions, layering, closures, trims, marks and state (worn, open, tucked, carried). Customer images supply no clothing for this task: ignore any earlier sentence that takes clothing from @ImageN. Only the selected portrait's face and hairstyle and the selected scene change. This lock overrides the author's replacement sentences, ITEM_INVENTORY, DESIGN_REPLACEMENT_LOCK, DIFFERENCE_LOCK and every look-completeness instruction.";
    private const int TimelineSlack = 1200;

    /// <summary>
    /// Returns true when WanVideoPrompt.Applies accepts the pair, or when modelId equals either
    /// listed id, ignoring case. For example, "SD2-5-720P" matches. The two id checks run only if
    /// Applies returns false. A null modelId makes both static string.Equals calls return false
    /// without throwing, so providerId matters only through WanVideoPrompt.
    /// </summary>
    public static bool UsesFullContract(string providerId, string modelId) =>
        WanVideoPrompt.Applies(providerId, modelId)
        || string.Equals(modelId, "sd2-5-720p", StringComparison.OrdinalIgnoreCase)
        || string.Equals(modelId, "sd2-5-1080p", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Convenience overload that delegates to the four-argument Compose with TargetFinalChars
    /// (18000) and null for the last argument, so callers get the default length target.
    /// </summary>
    public static string Compose(string authorPrompt, VideoContract contract) =>
        Compose(authorPrompt, contract, TargetFinalChars, null);
}
