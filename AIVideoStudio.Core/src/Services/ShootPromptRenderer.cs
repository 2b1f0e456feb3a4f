/*
 * Turns a shoot contract, authored English content and many caller flags into the English prompt
 * for one generated fashion photograph. `Build` first checks the contract and resolves this shot's
 * fixed action. It then either returns the separate photo-set prompt from `BuildPhotoSet`, or
 * writes fixed sections in order into one StringBuilder: task, identity and body, target product,
 * style direction, action, photography and framing, reference order, then the final locks. Most
 * paragraphs are fixed strings picked by flags, and the private helpers return such paragraphs.
 * Both paths trim the text and run `PhotoEnglish.Validate` before returning. The three public
 * constants are not read anywhere in this class.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Has no fields. Each call builds its text in its own StringBuilder, so the output depends only on
/// the arguments and on the helpers it calls.
/// </summary>
public static class ShootPromptRenderer
{
    /// <summary>
    /// Appended to Photo Author rules when the user designs what the model does rather
    /// than choosing an observed pose set.
    /// </summary>
    public const string DesignNewActionAuthorRule =
        "\nDESIGN NEW ACTIONS — this is a new-action shoot, not a replication. The photography reference supplies styling, scene, light and movement vocabulary only. Set action_evidence_mode to \"derived\" unless at least three reference photographs show clearly different body actions. Never return an action that reproduces a reference photograph's own stance: every action must differ from every reference photograph in at least two of weight distribution, hand and arm use, leg line, torso and shoulder angle, head and gaze, and camera angle. Keep the reference's facing direction and camera family. The non-target pieces worn in the reference (top, belt, shoes, bag) are part of the look: describe them in the hero look direction exactly as shown and mark their companion silhouette source \"observed\"; do not propose a replacement for them.";

    /// <summary>
    /// Appended to Photo Author rules when the target reference is a saved complete-look
    /// board: a photographed model plus a labelled text column of the same items.
    /// </summary>
    public const string LookBoardTargetAuthorRule =
        "\nLOOK BOARD TARGET — the user selected this target from the material library's saved complete-look board category. The target is our own system-composed board: a photographed model wearing the full styled look plus a labelled vertical column of the same items. Read the cutout column: every caption names one item the model wears, holds or carries, and all of them belong to the locked target. This board is never a single-product photo, and the model's other visible items are not incidental context: set target_is_complete_outfit=true, target_wearing_role=SET and base_layer empty. Write every body-covering piece as '<wearing role>: <short English description with colour, silhouette and construction>' in target_look_pieces, one entry per piece. Also append every other item shown on the board — anything the model wears, holds or carries that is not a body-covering piece — in the same '<role>: <description>' form, because on a board every shown item is locked too. Translate every caption into English; never output Chinese. Describe all of these items in target_facts with their real colours, silhouettes and construction. Do not add, replace, restyle or recolor any of them. Ignore the board's own title typography, caption text, cutout borders and plain studio background: they are layout, not outfit or scene.";

    /// <summary>
    /// Appended to Photo Author rules when the target is a user-composed white-background
    /// flat-lay board of separate items.
    /// </summary>
    public const string WhiteBoardTargetAuthorRule =
        "\nWHITE BOARD TARGET — the target is a user-composed white-background flat-lay board of separate items, not a worn look and not a model photo. Enumerate EVERY visible supplied item as a separate target_look_pieces entry (upper body, lower body, footwear, bag, eyewear, headwear, jewellery); set target_is_complete_outfit=true, target_wearing_role=SET and base_layer empty. Never treat the board as a single product. Do not reproduce the white background, grid, flat-lay arrangement, captions or contact-sheet layout in the generated image. The result must show a real person wearing the items in a scene, never the product board itself.";

    /// <summary>
    /// Returns the finished prompt, or throws ShootContractException with code "contract_invalid"
    /// before any text is built. Almost every parameter is optional. A caller passing only the
    /// first six arguments gets full-body framing, no headless shot, no background plate and an 8
    /// percent headroom value. Several sections call themselves "highest priority". Which of them
    /// appear depends on the derived flags `active` and `headless`, so one flag can move text in
    /// the identity, body, framing, action and reference-order sections at the same time.
    /// </summary>
    public static string Build(
        ShootContract contract,
        ShootEnglishContent author,
        bool hasModel,
        string gender,
        int targetCount,
        int styleReferenceCount,
        string? lookDirection = null,
        string? targetWearingRole = null,
        string? baseLayer = null,
        bool targetIdentityMasked = false,
        bool styleReferenceIsBackgroundPlate = false,
        PhotoFraming framing = PhotoFraming.FullBody,
        bool hasBackgroundPlate = false,
        bool backgroundPlateIsSeamlessWhite = false,
        bool hasLowerBodyReference = false,
        bool headless = false,
        ActionDirection? action = null,
        string? actionEvidenceMode = null,
        bool completeOutfitTarget = false,
        bool lookBoardTarget = false,
        bool hasStyleMakeupAnchor = false,
        string? styleMakeupDescription = null,
        bool hasIdentityLook = false,
        bool hasOriginalIdentity = false,
        bool preserveIdentityGrooming = false,
        string? identityLookDescription = null,
        ShootCameraAngle? cameraAngle = null,
        int companionReferenceCount = 0,
        double headroomPercent = 8,
        string? targetFitLock = null,
        int? shotIndex = null,
        bool hasBodyReference = false,
        bool hasBodyReferenceImage = true,
        string? randomIdentityProfile = null,
        bool photoSetMode = false,
        bool forceNewActions = false,
        string? requiredSupport = null,
        bool referenceIdentity = true,
        bool keepReferenceOutfit = true,
        IReadOnlyList<(string filePath, string label)>? photoSetCompanions = null,
        string? companionSheetPath = null,
        bool lockReferenceOutfit = false,
        bool framingFollowsReference = false,
        bool perShotSceneReference = false)
    {
        // Validation runs first, so an invalid contract never yields partial text. The message is
        // a fixed prefix followed by the failures joined with ", ". Failures ["a", "b"] end the
        // message with "a, b".
        if (!contract.Validation.CanRender)
            throw new Models.ShootContractException(
                "contract_invalid",
                "拍摄合同未通过校验：" + string.Join(", ", contract.Validation.Failures));

        // A fixed action reference is looked up only when a shot index is given. A null
        // ActionReferences list is treated as empty. When several references share the shot
        // number, FirstOrDefault takes the first. With no match or no index, `selectedAction` is
        // null and every fixed-action paragraph below is skipped.
        var selectedAction = shotIndex is { } shot
            ? (contract.ActionReferences ?? Array.Empty<ShootActionReference>()).FirstOrDefault(
                reference => reference.Shot == shot)
            : null;
        // `??=` keeps an action the caller passed in. The catalog direction for the selected
        // reference's Id is used only when no action was supplied. So when both exist, the FIXED
        // ACTION REFERENCE LOCK is still written, but its visible body parts come from the
        // caller's action.
        action ??= selectedAction is null
            ? null
            : PhotoFixedActionCatalog.FixedActionDirection(selectedAction.Id);
        // Photo-set mode returns here, before any derived flag is computed. Framing, headless,
        // body, background-plate, camera-angle and grooming arguments therefore have no effect on
        // that prompt. Only the listed subset is forwarded. The face-masked argument is true only
        // when a fixed action reference was found and its IsMasked is true; a null reference gives
        // false.
        if (photoSetMode)
            return BuildPhotoSet(
                contract,
                author,
                hasModel,
                targetCount,
                styleReferenceCount,
                referenceIdentity,
                keepReferenceOutfit,
                photoSetCompanions,
                companionSheetPath,
                randomIdentityProfile,
                targetWearingRole,
                selectedAction?.IsMasked == true);

        // Either flag makes Reference 1 the grooming authority. In the branches below it is used
        // only when there is no identity-look image, because that ranks higher, and no style
        // makeup anchor, because an anchor overrides it.
        var originalIdentityLook = hasOriginalIdentity || preserveIdentityGrooming;
        // `scope` is the normalised contract scope, and `targetRole` is derived from it and the
        // caller's role. Later checks compare both against exact upper-case strings ("LOWER",
        // "FOOTWEAR", "UPPER", "OUTERWEAR", "FULL_BODY", "SET"), so the spelling these calls
        // return decides which branches run.
        var scope = ShootScope.Normalize(contract.Target.Scope);
        var targetRole = TargetWearingRole.ForScope(scope, targetWearingRole);
        // Arm order matters because the guarded "LOWER" arm must be tried before the plain one. A
        // lower target with any footwear companion gets LowerBodyToFeet. A lower target without
        // one gets LowerBody. A footwear target gets Footwear, and every other role gets None.
        var lowerHalfCrop = targetRole switch
        {
            "FOOTWEAR" => PhotoEnglish.LowerHalfCrop.Footwear,
            "LOWER" when HasFootwearCompanion(author) => PhotoEnglish.LowerHalfCrop.LowerBodyToFeet,
            "LOWER" => PhotoEnglish.LowerHalfCrop.LowerBody,
            _ => PhotoEnglish.LowerHalfCrop.None
        };
        // The crop counts only when the requested framing would otherwise cut the lower body. For
        // a "LOWER" target, HalfBody, UpperBody and ThreeQuarter give true. FullBody gives true
        // only when headless. CloseUp and Auto give false. A None crop always gives false.
        var hasLowerHalfCrop = lowerHalfCrop != PhotoEnglish.LowerHalfCrop.None
            && (framing is PhotoFraming.ThreeQuarter or PhotoFraming.HalfBody or PhotoFraming.UpperBody
                || (headless && framing == PhotoFraming.FullBody));

        // `active` marks a lower-body frame: head out of frame and top edge across the upper
        // chest. Following the reference's framing cancels it unless the shot is headless. For
        // example, a LOWER target at HalfBody with framingFollowsReference true and headless false
        // is not active and keeps ordinary half-body framing. When active, grooming, expression
        // and style composition are left out, and the lower-body framing override replaces the
        // normal framing text.
        var active = hasLowerHalfCrop && (!framingFollowsReference || headless);
        // An explicit lookDirection wins over the first non-blank authored direction. The value is
        // returned untrimmed, or null when both are blank. It is used in one of two places
        // depending on the role: as the STYLE DIRECTION text for a "LOWER" role, otherwise as the
        // "Complete outfit" line.
        var lookDirectionValue = FirstNonEmpty(
            lookDirection,
            author.LookDirections.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)));
        var sb = new System.Text.StringBuilder();
        // The new-person preamble is written before TASK, so it opens the prompt. It is skipped
        // for a lower-body frame because no head is drawn there. A headless shot that is not
        // active still receives it.
        if (!string.IsNullOrWhiteSpace(randomIdentityProfile) && !active)
        {
            sb.AppendLine("NEW PERSON — the final face, head, hair, skin tone, age and identity come only from the RANDOM IDENTITY profile below, never from a supplied photograph. A grey, blank or rectangular redaction over any head is an editing artifact, not a face, mask, helmet, hat, hood, hairstyle or part of the scene: erase it completely and paint a complete new head and hair over the same area at the same size and position. Never render the redaction rectangle, a blank or grey face, a censor bar or the source person's hair.");
            sb.AppendLine();
        }
        // TASK and its one-photograph rule are written for every prompt that is not in photo-set
        // mode, whatever the flags.
        sb.AppendLine("TASK");
        sb.AppendLine("Create exactly one photorealistic fashion photograph of one person. This is a continuous camera/phone photograph, not a board: no poster layout, typography, captions, borders, panels, product cutouts, flat-lay, collage or split screen. No text or logos except the target product's own real print/embroidery as shown in its source images.");
        sb.AppendLine();
        // This uses the raw targetWearingRole, not the derived `targetRole`, through the substring
        // test in IsUpperBodyTargetRole. "OUTERWEAR" qualifies through "outer". A null role, "" or
        // "LOWER" does not, and then only the blank line follows.
        if (!keepReferenceOutfit && IsUpperBodyTargetRole(targetWearingRole))
        {
            sb.AppendLine("OUTER LAYER — no coat, jacket, puffer, fur or vest from the reference is worn over the target; remove the reference outer layer completely so the target is the outermost garment in its body region.");
        }
        sb.AppendLine();
        sb.AppendLine("IDENTITY AND BODY");
        // The branches are tried in order: headless or lower-body frame, then an identity model,
        // then a random identity profile, then the target-person fallback. A random profile is
        // therefore not written here when hasModel is true. The lower-body variant puts the top
        // edge across the upper chest with no neck. The plain headless variant keeps neck and
        // shoulders below a head that sits just out of frame.
        if (headless || active)
            sb.AppendLine(active
                ? "HEADLESS SHOT — no face or head is shown. Do not invent, imply or render a face, head, hair, ears or chin. The frame's top edge cuts across the upper chest, so the neck and shoulders are outside the frame: the torso and upper garments run off the top edge, with no neck stump, no hollow collar and no empty space above the body. The person is only a body for the garment/target; identity is not required. Do not use any identity reference."
                : "HEADLESS SHOT — no face or head is shown. Do not invent, imply or render a face, head, hair, ears or chin. The head is just outside the top edge of the frame: for an upper/full outfit, keep a natural neck and shoulders visible above the garment collar, never crop the neck away, never leave a hollow or empty collar, and never produce a decapitated stump. The person is only a body for the garment/target; identity is not required. Do not use any identity reference.");
        else if (hasModel)
        {
            // With an identity-look image, Reference 1 also supplies hairstyle and makeup.
            // Otherwise it is described as a face crop that gives no head size, body scale,
            // composition or pose.
            sb.AppendLine(hasIdentityLook
                ? "Reference 1 is the selected person's identity look image. Preserve that face, its facial proportions, skin tone and eye color, and use the same hairstyle, hair colour and makeup shown in Reference 1. Do not copy its background, clothing or pose unless the authored look asks for them."
                : "Reference 1 is the selected person's head/face. Preserve that face, its facial proportions, skin tone and eye color. Do not copy any face, skin tone, age or ethnicity from the target product images or the style reference. Reference 1 is a head/face crop and supplies no head size, crop scale, body proportions, composition or pose.");
            // The closing grooming sentence follows the same rule as the grooming branches below.
            // Reference 1 owns hair when there is an identity look, or an original or preserved
            // identity without a style makeup anchor. In every other case the authored style
            // direction does.
            if (targetIdentityMasked)
                sb.AppendLine((hasIdentityLook || (originalIdentityLook && !hasStyleMakeupAnchor))
                    ? "The target product references have their source person's face deliberately mosaic-masked; the person's face and facial features come only from reference 1. Hair, headwear and product details remain visible; do not reconstruct or infer the masked face. Hair and grooming come only from Reference 1."
                    : "The target product references have their source person's face deliberately mosaic-masked; the person's face and facial features come only from reference 1. Hair, headwear and product details remain visible; do not reconstruct or infer the masked face. Hair and grooming follow the authored style direction.");
        }
        else if (!string.IsNullOrWhiteSpace(randomIdentityProfile))
        {
            // The profile is written trimmed but otherwise verbatim. The three replacement rules
            // after it refer to it as "above", so they must stay after it.
            sb.AppendLine(randomIdentityProfile.Trim());
            sb.AppendLine("FACE REPLACEMENT — render the face exactly from the RANDOM IDENTITY profile above. Never keep, copy or blend the face of the person visible in the target references, the style reference or any other supplied image, even when one of them shows a face. Keep the same person in every shot of this task.");
            sb.AppendLine("HAIR REPLACEMENT — the hairstyle, hair colour and hair length come only from the RANDOM IDENTITY profile above; do not inherit the hair of any person in the supplied images.");
            sb.AppendLine("A redacted, blank or obscured head area on a target or reference image is privacy masking, not a face, hairstyle, headwear or object. Rebuild that head completely from the RANDOM IDENTITY profile above; never reconstruct the masked source face or its hair.");
        }
        else
        {
            // Reached only with no model and no random profile. The person in the target
            // references then becomes the identity source, or a new adult is created when the
            // target shows nobody.
            sb.AppendLine("There is no separate identity reference. The person visible in the target references is the only identity source when one is present: preserve that face, its facial proportions, skin tone and eye color; do not replace them with a different model merely because the styling changes. Hair and grooming follow the authored style direction, not the target person's current hairstyle. Never take identity from the style reference. If the target has no person, create one consistent adult model for the photograph.");
        }
        // Face and grooming locks are written only when a head is visible and no random profile is
        // set. The three-way choice mirrors the GROOMING SOURCE choice under STYLE DIRECTION:
        // identity look first, then original or preserved identity without an anchor, then
        // authored grooming. Keeping both lists in step means both sections name the same
        // authority. Each branch adds the eyewear lock only with hasModel, because that text names
        // Reference 1.
        if (!headless && !active && string.IsNullOrWhiteSpace(randomIdentityProfile))
        {
            if (hasIdentityLook)
            {
                // This branch makes Reference 1 the authority for hair and makeup as well as the
                // face, which is why the default branch's HAIR STYLE LOCK is not written here.
                sb.AppendLine("IDENTITY LOOK LOCK — Reference 1 is the identity and grooming authority. Preserve its face, hairstyle length/cut/parting/texture/colour and its exact makeup design in every shot; do not substitute a different hairstyle or makeup, and do not copy its background, clothing or pose unless the authored look asks for them.");
                // The description is added only when it is non-blank. Its wording marks it as
                // subordinate to the image, so it cannot bring in a different hairstyle.
                if (!string.IsNullOrWhiteSpace(identityLookDescription))
                    sb.AppendLine("IDENTITY LOOK GROOMING TEXT — supporting description only, derived from Reference 1; it must not introduce a different hairstyle or makeup: " + identityLookDescription.Trim());
                if (hasModel)
                    sb.AppendLine(IdentityEyewearLock(author));
            }
            else if (originalIdentityLook && !hasStyleMakeupAnchor)
            {
                sb.AppendLine("FACE IDENTITY LOCK — the identity reference supplies face shape, facial proportions, skin tone, eye color and visible facial marks.");
                // preserveIdentityGrooming picks the male-identity wording, which also forbids the
                // style's saved grooming and feminine makeup. When only hasOriginalIdentity is
                // set, the original-identity wording is used instead.
                sb.AppendLine(preserveIdentityGrooming
                    ? "PRESERVED IDENTITY GROOMING LOCK — Reference 1 is the selected male identity image. Preserve its face, hairstyle and makeup in every shot; do not apply the style's saved grooming, automatic makeup, feminine makeup or a different hairstyle."
                    : "ORIGINAL IDENTITY GROOMING LOCK — Reference 1 is the original identity image and remains the hairstyle and makeup authority because this style has no fixed grooming contract. Preserve its hairstyle and makeup in every shot; do not substitute another grooming direction.");
                if (hasModel)
                    sb.AppendLine(IdentityEyewearLock(author));
            }
            else
            {
                // Default branch: the identity image gives the face only. Hair and makeup come
                // from the grooming written later under STYLE DIRECTION, and the HAIR STYLE LOCK
                // line points there.
                sb.AppendLine("FACE IDENTITY LOCK — the identity reference supplies face shape, facial proportions, skin tone, eye color and visible facial marks only. It does not supply hair length, cut, parting, texture or color.");
                sb.AppendLine("IDENTITY GROOMING IS NOT A SOURCE — the identity reference supplies face shape, facial proportions, skin tone, eye color and visible facial marks only. Its lip colour, blush, eyeshadow, eyeliner, brow makeup, lash definition and current hairstyle are not this shoot's grooming. Do not copy, preserve or blend the identity image's makeup or hairstyle; apply only the authored or saved grooming direction below.");
                if (hasModel)
                    sb.AppendLine(IdentityEyewearLock(author));
                // This names one hairstyle for the whole batch, which the GROOMING LOCK or MAKEUP
                // LOCK under STYLE DIRECTION then pins down. It also states that face identity
                // outranks grooming when the two conflict.
                sb.AppendLine("HAIR STYLE LOCK — the single authored hairstyle and makeup direction in STYLE DIRECTION applies to every shot in this task and batch. Use one concrete hairstyle; do not default to the identity image's current hair length, parting, texture or color. Face identity always wins; hairstyle and grooming are styling decisions.");
            }
            // Written after whichever of the three branches ran, so every visible-head prompt
            // without a random profile carries the redaction rule.
            sb.AppendLine("PRIVACY REDACTION — any grey, blank or rectangular block over a head in any supplied image is privacy masking, not a face, mask, hat or hood. Never render it; rebuild the face and hair from the identity authority above at the same head position and size.");
        }
        else if (!headless && active && hasModel && string.IsNullOrWhiteSpace(randomIdentityProfile))
        {
            // A lower-body frame with an identity model gets only this fallback: no head may be
            // added, and any head that does appear must not show a redaction block. A headless
            // flag or a random profile skips it.
            sb.AppendLine("IF A HEAD APPEARS — this frame has no head and none may be added. But any grey, blank or rectangular block over a head in any supplied image is a privacy redaction, not a face or part of the photograph. Never render the block, a blank face or a censor bar. If a head or face is nonetheless visible in the output, erase the block completely and render the face and hair from the identity authority above at that position.");
        }
        // Both values are computed even when the body section is disabled. `bodyAuthority` is read
        // again for the reference order, the missing-image note and the shot constraints.
        var metrics = contract.Body.Metrics;
        var bodyAuthority = BodyProportionPolicy.AuthorityFor(contract.Body, hasBodyReference);
        // The cascade picks exactly one paragraph. The order is: lower-body frame, headless, the
        // four cropped framings via ForCrop, any remaining framing with a body authority via
        // ForFullBody, the Auto fallback, the fallback naming a head-crop identity reference, and
        // finally the fallback with no references. For example, FullBody with no authority and no
        // model gets the last text. Auto with an authority goes to ForFullBody, not the Auto
        // fallback.
        if (contract.Body.Enabled)
        {
            sb.AppendLine();
            sb.AppendLine(active
                ? "BODY PROPORTIONS (lower-body frame, head out of frame)\r\nNo head, face, hair, ears, chin or neck is shown: the frame's top edge cuts across the upper chest, so the upper garment runs off the top edge and there is no empty space above the body. Use a natural adult body for the visible body region and keep the same body proportions in every output of this batch. Do not invent a face or head, and do not use the identity image's head size or crop scale.\r\nKeep the visible shoulders/waist/hips/legs/feet proportionate; do not shorten the legs, do not crop the lower-body garment at the thigh or knee, and do not leave a neck stump or a hollow collar at the top edge."
                : headless
                ? "BODY PROPORTIONS (headless)\r\nNo head, face, hair, ears or chin is shown. Use a natural adult body for the visible body region and keep the same body proportions in every output of this batch. When the frame includes the upper torso, keep a natural neck and shoulders above the collar; the head is just outside the top edge, so never crop at the collar, never leave a hollow/empty neckline and never produce a decapitated stump. Do not invent a face or head, and do not use the identity image's head size or crop scale.\r\nKeep the visible shoulders/waist/hips/legs/feet proportionate; do not enlarge the head (it is out of frame) or shorten the legs."
                : framing is PhotoFraming.ThreeQuarter or PhotoFraming.HalfBody or PhotoFraming.UpperBody or PhotoFraming.CloseUp
                ? BodyProportionPolicy.ForCrop(framing, bodyAuthority, hasBodyReferenceImage, hasModel, metrics)
                : bodyAuthority != BodyAuthority.None
                ? BodyProportionPolicy.ForFullBody(bodyAuthority, hasBodyReferenceImage, hasModel, metrics)
                : framing == PhotoFraming.Auto
                ? "BODY PROPORTIONS (fallback — default adult body; composition follows the framing)\nNo separate body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the eyes near the vertical midpoint, the shoulders at their natural width and the hands reaching mid-thigh. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nThe framing below controls which part of this same body is visible. If that framing crops the legs or feet, do not pull back to show them and do not change the head-to-body ratio.\nUse the same body proportions in every output of this batch."
                : hasModel
                ? "BODY PROPORTIONS (fallback — default adult body)\nThe identity reference is a head/face crop only: take the face, facial proportions, head shape, hair color and identity from it; do not copy its head size, crop scale, camera distance, body proportions, composition or pose.\nNo separate body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nUse the same body proportions in every output of this batch."
                : "BODY PROPORTIONS (fallback — default adult body)\nNo separate identity or body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nDo not infer head size or body proportions from the target product or the style reference; those references supply product and styling evidence only.\nUse the same body proportions in every output of this batch.");
        }
        sb.AppendLine();
        // AuthorText returns "" for missing facts or artwork. Each missing value therefore leaves
        // a blank line here instead of removing the line.
        sb.AppendLine("TARGET PRODUCT — LOCKED");
        sb.AppendLine(AuthorText(author.TargetFacts));
        sb.AppendLine(AuthorText(author.PatternArtwork));
        // This general colour rule is written for every target. The detailed map and consistency
        // rule below are added only when the author supplied colours.
        sb.AppendLine("TARGET COLOR COMPOSITION — the target may contain multiple colors, trims, prints and hardware. Preserve every visible color region and its boundary and relative proportion; never average, flatten or reduce a multi-color garment to one dominant color. The target references are authoritative for the product's color identity; preserve the observed hue, saturation and lightness, not merely a generic hue family. A consistent environmental light cast is allowed, but it may not recolor or re-grade the target.");
        // The map is written only when it is non-null and has entries. Blank entries are skipped
        // and the rest are trimmed into bullets: ["ivory body", " ", "black trim "] gives "- ivory
        // body" and "- black trim".
        if (author.TargetColorMap is { Count: > 0 } targetColorMap)
        {
            sb.AppendLine("TARGET COLOR MAP — product truth. Preserve every listed target color, its region, relative area and boundary. Do not average, flatten, merge, recolor or replace a multi-color target with one dominant color. The style palette may not replace the target's hue family; style colors apply only to non-target pieces. For a solid target, preserve its listed hue, saturation and lightness exactly; do not broaden a precise color into a generic family.");
            foreach (var color in targetColorMap.Where(value => !string.IsNullOrWhiteSpace(value)))
                sb.AppendLine("- " + color.Trim());
            sb.AppendLine("TARGET COLOR CONSISTENCY — the target references are the sole color authority for every shot in this batch. Preserve the target's observed hue, saturation and lightness exactly, not only a generic color family; a pale, low-saturation target must not become a darker, deeper or more saturated version. The background plate may add one consistent global cast, but it must not recolor the target or vary between shots. Every shot must show the same target color.");
        }

        // Look-board wins over complete-outfit, which wins over the single-product paragraph. Both
        // set-type branches add the lower-body silhouette lock for each lower piece in the set,
        // with the sentence that allows the hem to be cropped.
        if (lookBoardTarget)
        {
            sb.AppendLine("LOOK BOARD TARGET — the target reference is our own saved look board: a photographed model wearing the complete styled look plus a labelled column of the same items. Every item actually shown on that board — everything the model wears, holds or carries — is the locked set. Reproduce all of them exactly as shown — same item type, wearing role, colour, material, silhouette, proportions and placement. Do not add an item the board does not show, and do not remove, replace, restyle or recolor any of them. The board's title typography, caption text, cutout borders and its own studio background are layout, not outfit or scene: never render them. No styling companion, authored suggestion or prop may substitute anything on the board.");
            sb.AppendLine(LowerBodySilhouetteLock(true, false));
        }
        else if (completeOutfitTarget)
        {
            sb.AppendLine("COMPLETE OUTFIT TARGET — Preserve every body-covering garment visible inside this shot's crop exactly as shown. Pieces outside the crop are not required and must not cause the frame to expand. Do not add, remove, replace, recolor or restyle any visible body-covering garment. Footwear, carried accessories and props are styling elements, not locked target pieces: follow the authored style direction and replace or remove anything unsuitable for the style or background. Do not carry a target prop merely because it appears in the input.");
            sb.AppendLine(LowerBodySilhouetteLock(true, false));
        }
        else
        {
            // The normalised scope is printed inside the rule, for example "scope=LOWER", next to
            // the single-product identity rules.
            sb.AppendLine($"The target is the only product in its wearing role; scope={scope}. Do not replace it, cover its main visible face, or demote it to a layer or accessory. Keep its color, silhouette, construction, closure, hardware, proportions and visible print identical to the target references. The last target reference may be a detail crop of the same product; use it only for construction/print fidelity.");
        }
        // The first check uses the derived role; the later ones use the scope. A non-blank
        // baseLayer is trimmed and named: " white tee " gives "underneath it: white tee.", while a
        // blank one gives "underneath it.".
        if (targetRole == "OUTERWEAR")
            sb.AppendLine("The target is the only outerwear. Exactly one base top is worn underneath it" + (string.IsNullOrWhiteSpace(baseLayer) ? "." : ": " + baseLayer.Trim() + ".") + " The base top is a styled piece, not a generic undershirt: keep the exact color, material, collar/neckline or sleeve length named above, and let it express the saved style's palette and layering. Do not add a second outerwear, a second upper layer, or another coat/jacket over or under the target.");
        else if (scope == "UPPER")
            sb.AppendLine("The target is the only upper-body garment. Do not add an inner, base or outer upper layer; the target's own open/closed/zipped state is the only upper-body variation. The style reference's own coat, jacket, outerwear, fur, puffer, vest, cardigan, shirt, blouse, top or dress is not part of this outfit: never wear it open over the target, tie it around the waist, carry it or keep it as a second layer, even when the action names an outer layer or the style direction describes one; those are evidence only.");
        else if (scope == "LOWER")
        {
            sb.AppendLine("The target is the only lower-body garment. An upper companion is allowed only when it does not cover the target's main visible area; do not add a second lower-body garment.");
            // For a single lower target the lock is added here, with `active` as the whole-garment
            // flag. A lower-body frame then requires waistband to hem inside the frame, while
            // other framings allow the hem to be cropped. A complete-outfit target skips it
            // because the set version was added above.
            if (!completeOutfitTarget)
                sb.AppendLine(LowerBodySilhouetteLock(false, active));
        }
        else if (scope is "FULL_BODY" or "SET")
            sb.AppendLine(lookBoardTarget
                ? "Every item shown on the look board is the complete locked set; do not add, remove, replace or substitute any of them."
                : completeOutfitTarget
                ? "The target's body-covering garments are the complete locked set. Footwear, carried accessories and props follow the style direction; replace or remove input accessories or props that do not fit."
                : "The target covers the full body/set. Do not add another body-covering garment; only footwear and carried accessories are allowed.");
        sb.AppendLine();
        sb.AppendLine("STYLE DIRECTION");
        // A "LOWER" role leads with the look direction and falls back to the summary. Every other
        // role uses the summary here and gets its look direction later as the "Complete outfit"
        // line. For example, a LOWER role with look direction "cream wide trousers, black loafers"
        // prints that text here and gets no Complete outfit line.
        sb.AppendLine(targetRole == "LOWER" ? AuthorText(FirstNonEmpty(lookDirectionValue, author.Summary)) : AuthorText(author.Summary));
        if (author.ColorRelationships.Count > 0)
        {
            // Only non-blank relationships are joined with "; ", and a full stop closes the line.
            sb.AppendLine("Color relationships: " + string.Join("; ", author.ColorRelationships.Where(value => !string.IsNullOrWhiteSpace(value))) + ".");
        }
        // The whole grooming block is skipped for a lower-body frame, where no head is drawn. A
        // headless shot that is not active still gets it.
        if (!active)
        {
            if (hasIdentityLook)
            {
                sb.AppendLine("GROOMING SOURCE — Reference 1's identity look image is the primary hairstyle and makeup authority. Do not add or substitute a different grooming direction.");
            }
            else if (originalIdentityLook && !hasStyleMakeupAnchor)
            {
                sb.AppendLine(preserveIdentityGrooming
                    ? "GROOMING SOURCE — Reference 1 is the selected male identity image; preserve its face, hairstyle and makeup. Do not apply the style's saved grooming or any feminine makeup, and do not add or substitute a different grooming direction."
                    : "GROOMING SOURCE — Reference 1 is the original identity image; preserve its face, hairstyle and makeup because this style has no fixed grooming contract. Do not add or substitute a different grooming direction.");
            }
            else
            {
                // The saved style description wins only when the anchor flag is set and the
                // description is non-blank; otherwise the authored hair-and-makeup text is used.
                // If the result is blank, no hair-and-makeup or lock line is written, but the
                // anchor line below can still appear.
                var effectiveMakeup = hasStyleMakeupAnchor && !string.IsNullOrWhiteSpace(styleMakeupDescription)
                    ? styleMakeupDescription.Trim()
                    : author.HairMakeup.Trim();
                if (!string.IsNullOrWhiteSpace(effectiveMakeup))
                {
                    sb.AppendLine("Hair and makeup: " + effectiveMakeup + " Apply this one authored grooming direction to every shot; do not substitute the identity image's current hairstyle or makeup.");
                    // With an anchor, the lock splits authority: the colour board for colour, the
                    // saved description for shape and placement. Without one, the makeup lock
                    // repeats the authored text, which is the same text chosen above in that case.
                    sb.AppendLine(hasStyleMakeupAnchor
                        ? "GROOMING LOCK — the saved style grooming colour board (Reference 2) is the colour authority; the saved grooming description above is the hair-shape and makeup-placement authority. Preserve the hair length, parting, texture, volume, updo/braids/bun, fringe, hair colour, and the exact brow/eye/blush/lip/skin recipe in every shot; do not change them. Lighting, pose and camera may change shading and highlights, but the grooming design is identical. Identity and face structure come only from Reference 1."
                        : "MAKEUP LOCK — use exactly this authored makeup in every shot: " + author.HairMakeup.Trim() + ". Do not change brow shape or fill, eyeshadow colour, placement or intensity, eyeliner or lash definition, blush tone, placement or intensity, lip colour or finish, or skin finish between shots. Lighting, pose and camera may change shading and highlights, but the makeup design is identical.");
                }

                if (hasStyleMakeupAnchor)
                    sb.AppendLine("STYLE GROOMING ANCHOR — Reference 2 is the saved style's grooming colour board (hair and makeup colour chips), not a face. Copy only its hair colour and makeup colours and the saved grooming description's hair styling and placement; do not infer or copy a face, identity, age, skin tone, ethnicity, background, pose, clothing or lighting. The face identity comes only from Reference 1.");
            }

        }
        // Written only for non-LOWER roles, because a LOWER role already used this value as its
        // style direction.
        if (!string.IsNullOrWhiteSpace(lookDirectionValue) && targetRole != "LOWER")
            sb.AppendLine("Complete outfit for this photograph: " + lookDirectionValue.Trim());
        // Skipped for a lower-body frame. The tone is trimmed and followed by a rule that keeps
        // each shot within the tone without repeating an expression.
        if (!active && !string.IsNullOrWhiteSpace(author.ExpressionTone))
            sb.AppendLine("EXPRESSION TONE — " + author.ExpressionTone.Trim() + ". Every shot's expression must belong to this tone, but no two shots may repeat the same expression.");
        // The companion paragraph comes from CompanionSilhouettePolicy. The library lock is added
        // when any piece is a library companion. The lower-body reference note keeps that separate
        // reference in charge of lower-body and footwear silhouette.
        if (author.CompanionSilhouettes is { Count: > 0 })
        {
            sb.AppendLine(CompanionSilhouettePolicy.Render(author.CompanionSilhouettes));
            if (author.CompanionSilhouettes.Any(StyleCompanionBinding.IsLibraryCompanion))
            {
                sb.AppendLine("STYLE COMPANIONS LOCK — every piece above marked as a style library item is the saved style's real companion product. Reproduce each listed piece with its own item type, colour, material and proportions exactly as named; never substitute a different piece for a listed role, never add an unlisted piece to that role, never duplicate a listed piece as a second copy, and never invent a companion that is not listed. If the style direction, colour relationships or the authored look direction name a garment for a listed role, that mention is evidence only and must not replace the listed piece. Only a role with no listed library piece may follow the style's saved companion language.");
            }

            if (hasLowerBodyReference)
            {
                sb.AppendLine("Where a dedicated lower-body/footwear reference is supplied, that reference remains the authority for the lower-body and footwear silhouette; use the companion silhouette above for the other pieces.");
            }
        }

        if (targetRole == "LOWER")
        {
            // This restates the target's priority for LOWER roles, because the style, colour,
            // companion and look text written above may each name a lower-body garment.
            sb.AppendLine("TARGET ROLE PRECEDENCE — the target is the only lower-body garment. Any trousers, jeans, skirt, shorts or other lower-body item named in the style direction, colour relationships, companion silhouettes or authored look is evidence only and must not replace, restyle or re-proportion the target. The target construction and lower-body silhouette locks above are final.");
        }
        // Written for every shot. It forbids adding objects the outfit lacks even when the action
        // names one, so props stay the same across the batch.
        sb.AppendLine("PROP CONTINUITY — the complete outfit is the only set of garments, footwear and carried objects for this shoot. Every shot must show the same outfit, footwear and carried objects. If the style action names an object that is not in the complete outfit, do not add that object; keep the action's body language and use the authored carried accessory and target garment instead. Never introduce, swap or duplicate an un-authored object between shots.");
        // A fixed action reference takes precedence over the caller's action options. When one was
        // found, the designed-new-action and style-action paragraphs are not written, even if
        // forceNewActions is set.
        if (selectedAction is not null)
        {
            sb.AppendLine();
            sb.AppendLine("FIXED ACTION REFERENCE LOCK — the fixed action reference for this shot is the sole body-pose authority. Match its body orientation, stance/weight, hands/arms, legs, torso, head direction and visible body action; adapt only the parts visible inside the assigned framing, and never pull back, widen or reframe to reveal a body part outside the crop.");
            sb.AppendLine("The fixed action reference supplies no identity, face, skin tone, hair, garments, footwear, props, background, light, logo or text.");
            if (!string.IsNullOrWhiteSpace(selectedAction.Orientation))
                sb.AppendLine("Fixed action orientation: " + selectedAction.Orientation.Trim());
            // ShotConstraintResolver trims the action to what the framing, headless state, camera
            // angle and lower-body frame leave visible. The parts are joined with "; ", so a
            // cropped shot lists no legs or feet.
            sb.AppendLine("Use this exact body action visible inside this shot: " + string.Join("; ", ShotConstraintResolver.VisibleActionParts(action!, framing, headless, cameraAngle, active)) + ".");
            if (headless || active)
                sb.AppendLine("Headless: no head/face is visible; ignore head/gaze/expression from this action and use only stance/weight, hands/arms, legs and torso.");
        }
        else if (action is not null)
        {
            sb.AppendLine();
            // forceNewActions replaces the provenance text with a design instruction that must
            // differ from the reference in at least two dimensions. The required body support is
            // written only in this mode, and only when non-blank.
            if (forceNewActions)
            {
                sb.AppendLine("DESIGNED NEW ACTION — the reference photograph supplies styling, scene, light and movement vocabulary only. Do not reproduce its exact pose, body orientation, weight distribution, leg line, hand placement, camera height or angle, head direction or expression. Design a new action for this shot and change at least two of those dimensions from the reference.");
                sb.AppendLine("New action direction: " + string.Join("; ", ShotConstraintResolver.VisibleActionParts(action, framing, headless, cameraAngle, active)) + ".");
                if (!string.IsNullOrWhiteSpace(requiredSupport))
                    sb.AppendLine("Required gross body support: " + requiredSupport.Trim() + ".");
            }
            else
            {
            sb.AppendLine("STYLE ACTION REFERENCE");
            if (!string.IsNullOrWhiteSpace(actionEvidenceMode))
                sb.AppendLine("Action evidence mode: " + actionEvidenceMode.Trim() + ".");
            // Fallback is checked before DerivedFromStyle. Otherwise the action is called
            // observed, with its source photo id in parentheses when one is set. For example, id
            // "p3" gives "Observed in the saved style reference (p3).".
            sb.AppendLine(action.Fallback
                ? "The saved style has no action evidence; this is a neutral fallback action."
                : action.DerivedFromStyle
                    ? "Derived from the saved style's movement language; this is an authored action native to the style, not a literal copy of one reference pose."
                    : "Observed in the saved style reference" + (string.IsNullOrWhiteSpace(action.SourcePhotoId) ? "." : " (" + action.SourcePhotoId + ")."));
            sb.AppendLine("Use this exact body action visible inside this shot: " + string.Join("; ", ShotConstraintResolver.VisibleActionParts(action, framing, headless, cameraAngle, active)) + ".");
            }
            // When the reference outfit is locked, garments and props are left out of the
            // do-not-copy list, because the OUTFIT rule written next keeps them.
            sb.AppendLine(lockReferenceOutfit
                ? "Use its body language only; never copy the reference person's identity, face, skin tone, hair color or age. The capture below supplies device, camera angle, lens, depth of field, light quality and framing only; this action overrides any pose named in the capture text."
                : "Use its body language only; never copy the reference person's identity, face, skin tone, hair color, age, garments or props unless the action itself requires the prop. The capture below supplies device, camera angle, lens, depth of field, light quality and framing only; this action overrides any pose named in the capture text.");
            if (headless || active)
                sb.AppendLine("Headless: no head/face is visible; ignore head/gaze/expression from this action and use only stance/weight, hands/arms, legs and torso.");
        }
        // Written for every shot, whether or not an action exists. The locked variant keeps every
        // non-target piece of the reference. The other variant makes non-target pieces follow the
        // authored silhouette and palette.
        sb.AppendLine(lockReferenceOutfit
            ? "The reference photograph supplies the outfit, silhouette, palette, material, mood and photography evidence; never copy its person's identity, face, skin tone, hair color, logos, text or layout. OUTFIT — keep every non-target garment, shoe, bag, accessory and prop visible in the reference exactly as shown: same item type, colour, material, fit, length and wearing position. Replace only the target garment's body region with the target product. Do not add, remove, swap, recolor or restyle anything else; the authored companion silhouette above only describes these same pieces."
            : "The style reference supplies silhouette, palette, material, grooming, mood and photography evidence only. Never copy its person's identity, face, skin tone, hair color, logos, text or layout. Non-target pieces must follow the authored silhouette and palette; do not substitute a generic formula.");
        if (styleReferenceIsBackgroundPlate)
            sb.AppendLine("The style reference is a person-free background plate: use only its environment, background and baseline light direction. It supplies no garments or identity.");
        if (hasLowerBodyReference)
        {
            // Here the lower-body reference gives silhouette only. Its position in the image list
            // is stated later in REFERENCE ORDER, and the companion-sheet split is stated there
            // too.
            sb.AppendLine("COMPANION SILHOUETTE LOCK — the supplied lower-body/footwear reference is not a suggestion. Preserve the companion's rise/waist placement, hip/thigh width, leg opening, taper, length, hem/cuff, pooling/stacking, fabric drape and footwear volume/shape. Never replace a wide, long, pooling trouser or skirt with a slimmer, shorter, straight, cropped or cuffed version; do not add elastic cuffs unless the authored direction specifies it. Take silhouette and proportion from it only; color, material and pattern come from the authored direction.");
        }

        sb.AppendLine();
        sb.AppendLine("PHOTOGRAPHY");
        // CaptureLookPolicy merges the authored photography text with the capture. A blank result
        // drops the line.
        var photographyLine = CaptureLookPolicy.PhotographyForCapture(author.Photography, author.Capture);
        if (!string.IsNullOrWhiteSpace(photographyLine))
            sb.AppendLine("Style photography: " + photographyLine);
        if (hasBackgroundPlate)
        {
            // With a plate, any background named in the photography line is declared subordinate,
            // because the plate is the environment.
            sb.AppendLine("STYLE PHOTOGRAPHY BACKGROUND PRECEDENCE — any background colour or studio name in the style photography line (for example seamless white or neutral grey) is subordinate to the background plate. The plate has already been normalized to the batch's canonical tone; its pre-graded wall and floor colour is the scene surface truth. Do not add a second white balance or re-grade it.");
        }
        // The capture prompt and the two precedence rules after it are written for every shot, so
        // the capture never picks the location.
        sb.AppendLine(CaptureLookPolicy.Prompt(author.Capture).Trim());
        sb.AppendLine("The capture look controls only the device, camera height/perspective, lens character, depth of field, light quality/texture and pose. It never supplies a location. The location, background, floor, walls and environment always come from the style reference plate or the background plate. Keep exactly the environment the plate shows; if the plate is a plain white or seamless surface, keep that plain surface and do not add or substitute another environment.");
        sb.AppendLine("CAPTURE LIGHT PRECEDENCE — the style plate supplies the location, background and baseline light direction; the capture look supplies light quality/texture (softbox/strobe, direct flash, film grain/halation, phone HDR), lens character, focus/depth of field and pose. The capture's photographic signature must remain visible even when the plate is a plain studio or another environment; do not let the plate's even light erase it.");
        // The exposure lock is always written. The colour-authority order is added only when a
        // style reference or a background plate exists to take a grade from.
        sb.AppendLine(SceneExposureLock(hasBackgroundPlate, styleReferenceCount));
        if (styleReferenceCount > 0 || hasBackgroundPlate)
        {
            sb.AppendLine(ColorAuthorityLock(hasBackgroundPlate));
        }

        // Without a plate, a per-shot scene reference wins over the authored background text. With
        // a plate, neither is written here, and the plate rules appear in REFERENCE ORDER instead.
        if (!hasBackgroundPlate && perShotSceneReference)
        {
            sb.AppendLine("BACKGROUND (this shot's own photograph) — the photography reference in this prompt is this shot's own photo. Its location, fixed objects, surfaces and light are the sole environment for this shot; keep them exactly as that photo shows and never bring in a location, vehicle or object from any other photograph.");
        }
        else if (!hasBackgroundPlate && !string.IsNullOrWhiteSpace(author.Background))
        {
            sb.AppendLine("BACKGROUND (visible reference environment) — " + author.Background.Trim());
            sb.AppendLine("BACKGROUND LOCK (highest priority over capture, action and style wording) — this visible background is the sole environment for every shot. Preserve its surface colour, wall/floor, depth and real objects exactly. Do not add any environment or prop that is not visible; if the background is plain white or seamless, keep it plain, even and uncluttered. A clothing style name never changes the location.");
        }

        // Written for every shot. Its phone figures (2–4° roll, 4–8% offset) are repeated in the
        // camera-position, perspective and composition-check rules further down.
        sb.AppendLine("CAPTURE DEVICE PRECEDENCE — the capture look decides whether this is a phone or camera photograph. If it says phone, the image must read as a handheld smartphone photograph (slight wide-angle, deep focus, conversational distance, handheld perspective) even when the style photography mentions film or editorial; do not render studio strobe, 85mm compression or a formal catalog pose. A phone capture must show a 2–4° camera roll, a subject 4–8% of the frame width off centre, phone sensor noise and real skin texture; a level, centred, noise-free, retouched result counts as a camera photograph and does not satisfy this capture. If it says camera, do not add phone distortion or a selfie look. The capture never decides the location or background; the plate owns them.");
        // A lower-body frame uses the PhotoEnglish frame lock with its heading replaced by FRAMING
        // OVERRIDE. A plain headless shot gets no framing line here, because its HEADLESS FRAMING
        // rule is written further down. Every other shot gets FramingInstruction for its framing.
        if (active)
            sb.AppendLine("FRAMING OVERRIDE (highest priority): " + LowerBodyFrameLockText(framing, lowerHalfCrop));
        else if (!headless)
            sb.AppendLine(FramingInstruction(framing, styleReferenceCount));
        if (cameraAngle is not null)
        {
            // A phone capture replaces the angle's own prompt with fixed handheld wording. Only
            // non-phone captures print cameraAngle.Prompt: trimmed, trailing full stops removed,
            // then one added back.
            if (CaptureLookPolicy.IsPhoneCapture(author.Capture))
            {
                sb.AppendLine("CAMERA POSITION — handheld phone photograph at chest or shoulder height, with a mandatory 2–4° camera roll; keep the subject 4–8% of the frame width off centre and the nearest hand, bag or limb visibly larger; one arm, bag or garment edge may touch or leave the frame edge. Which side of the body the camera sees stays as requested, but never level the horizon, centre the subject or square the body to the lens.");
            }
            else
            {
                sb.AppendLine("CAMERA POSITION — " + cameraAngle.Prompt.Trim().TrimEnd('.') + ". This controls only the camera position, orbit, height and perspective; it does not change the framing crop, body action, location, background, lens/medium, light or outfit.");
                sb.AppendLine("CAMERA POSITION PRECEDENCE — this position overrides any default eye-level or camera-height wording in the capture look. FRAMING OVERRIDE still owns the crop, ACTION LOCK still owns the pose, and the background plate still owns the environment.");
            }
        }

        // Style composition is skipped for headless and lower-body frames. Otherwise
        // StyleCompositionPolicy is told whether a framing was chosen (anything but Auto), whether
        // it is FullBody, and whether the capture is a phone.
        var explicitFraming = framing != PhotoFraming.Auto;
        var framingInstruction = headless || active
            ? ""
            : StyleCompositionPolicy.Instruction(
                author.FramingProfile,
                author.SubjectScale,
                styleReferenceCount,
                explicitFraming,
                framing == PhotoFraming.FullBody,
                CaptureLookPolicy.IsPhoneCapture(author.Capture));
        if (!string.IsNullOrWhiteSpace(framingInstruction))
        {
            sb.AppendLine(framingInstruction);
            // The composition precedence note appears only for Auto, where no framing override was
            // written.
            if (framing == PhotoFraming.Auto)
                sb.AppendLine("STYLE COMPOSITION PRECEDENCE — this style composition controls camera distance, crop and subject-to-frame ratio. Any complete-outfit or full-body wording in the capture/photography description is subordinate to it; do not expand every shot to a commercial full-body catalog composition.");
        }

        if (action is not null)
        {
            // `is UpperBody or CloseUp` is a single pattern, so hardLock means not active and one
            // of those two framings. scopeHalf means not active and HalfBody. ThreeQuarter and
            // FullBody get neither crop-scope line.
            var hardLock = !active && framing is PhotoFraming.UpperBody or PhotoFraming.CloseUp;
            var scopeHalf = !active && framing == PhotoFraming.HalfBody;
            // The action is restated after the framing text so it follows the crop. It uses the
            // same VisibleActionParts call as the earlier action section, so both list the same
            // parts.
            sb.AppendLine("ACTION LOCK (after framing; highest priority) — keep the exact body action visible inside this shot: " + string.Join("; ", ShotConstraintResolver.VisibleActionParts(action, framing, headless, cameraAngle, active)) + ". This action overrides any pose named in the capture, photography or framing text; do not replace it with a generic fashion stance, and do not pull back to show a part outside the crop.");
            if (!headless && hardLock)
                sb.AppendLine("CROP ACTION SCOPE — only the upper body is visible. Keep this action's visible upper-body posture (hands/arms, torso, head/gaze, expression); do not pull back, widen the frame or reframe to show legs or feet.");
            else if (!headless && scopeHalf)
                sb.AppendLine("CROP ACTION SCOPE — this crop ends above the knees, so knees, lower legs and feet are outside it even if the action is seated. Keep the visible hands/arms, torso, head/gaze and expression, and do not pull back to show more of the body.");
            // In headless or lower-body frames, head, gaze and expression are dropped. The lower
            // body stays visible even when the framing would normally end above the knees.
            if (headless || active)
                sb.AppendLine("Headless: ignore head/gaze/expression from this action lock; keep stance/weight, hands/arms, legs and torso. For a lower-body target, keep the waist, hips, legs and feet visible even if this shot's normal framing would end above the knees.");
        }
        if (headless)
        {
            // The sentence has three parts. The middle one depends on `active`: the upper-chest
            // top edge for a lower-body frame, otherwise the below-jawline crop with neck and
            // shoulders kept.
            sb.AppendLine("HEADLESS FRAMING (highest priority): do not show the head, face, hair, ears or chin. " +
                (active
                    ? "For this lower-body target, the top edge cuts across the upper chest just below the shoulders so the upper garment runs off the top edge, and the frame runs down past the hem and the shoes; no neck and no empty space above the body."
                    : "For an upper/full outfit, frame from just below the jawline (chin outside the frame) to the hem, and keep a natural neck and shoulders above the collar; never crop at the collar, never leave a hollow/empty neckline and never produce a decapitated stump. For a lower-body target, frame from the waist/hips down; the neck is naturally outside that frame.") +
                " Show the target and the visible body; no identity or face may be invented. This overrides any full-body wording above.");
        }
        else if (active)
        {
            // A lower-body frame not flagged headless gets its own framing rule. It also gets a
            // note that limits the identity reference to skin tone and body proportions.
            sb.AppendLine("LOWER-BODY FRAMING (highest priority) — this shot is a lower-body frame worn on the person with the head out of frame: the top edge cuts across the upper chest just below the shoulders so the upper garment runs off the top edge, and the frame runs down past the hem and the shoes; no neck and no empty space above the body. Show the target and the visible body; no identity or face may be invented. This overrides any full-body, half-body or head-to-thigh wording above.");
            sb.AppendLine("LOWER-BODY FRAME — no head or face is in frame: the identity reference supplies skin tone and body proportions only; ignore every face, hair, makeup, gaze, expression and headwear instruction below; render no head, face, hair or neck, and never pull back to include them.");
        }
        sb.AppendLine("The person, clothing and environment share one believable light direction.");
        sb.AppendLine();
        sb.AppendLine("REFERENCE ORDER");
        // Example: companionReferenceCount 2 gives "The next 2 reference(s) are saved companion
        // product photos…", placed after the target references. Zero gives an empty string, and
        // the sentence disappears.
        var companionOrderText = companionReferenceCount > 0
            ? $" The next {companionReferenceCount} reference(s) are saved companion product photos from the style library (several pieces may share one sheet, side by side): copy each piece's item type, colour, material, proportions and construction for the non-target outfit pieces, map one panel to one piece, and copy no face, person, background, text or logo from it."
            : "";
        // A body reference is listed only when an image is supplied and the body policy gave an
        // authority. The same flag decides whether it is listed first (no identity reference) or
        // right after Reference 1.
        var hasBodyReferenceOrder = hasBodyReferenceImage && bodyAuthority != BodyAuthority.None;
        var bodyReferenceOrderText = hasBodyReferenceOrder
            ? " The next reference is the selected body reference: use only its height, build, absolute head size, head-to-shoulder ratio, shoulder/waist/hip proportions, torso-to-leg ratio, limb lengths and visible proportions; never its face, hair, skin tone, age, ethnicity, clothing, background, logo or text."
            : "";
        // With no identity reference (headless, or a lower-body frame without a model), the body
        // reference comes first if there is one, then targets, companions and style references.
        // Example: no body reference, targetCount 2 and styleReferenceCount 1 describe two target
        // references followed by one style reference.
        if (headless || (active && !hasModel))
        {
            sb.AppendLine((hasBodyReferenceOrder ? "The first reference is the selected body reference: use only its height, build, absolute head size and visible body proportions; never its face, hair, clothing, background or pose. " : "") +
                $"The next {targetCount} reference(s) are the target product (front/details) and are product evidence only." + companionOrderText +
                $" The next {styleReferenceCount} reference(s) are style/environment evidence; they supply no identity, face, logo or text. There is no identity reference.");
        }
        else if (hasModel)
        {
            // The added text follows the grooming precedence: identity look, then the style makeup
            // anchor as Reference 2, then preserved identity, then original identity. With none of
            // these it is empty.
            var identityLookOrderText = hasIdentityLook ? " It is the identity and grooming look image; preserve its face, hairstyle and makeup." : hasStyleMakeupAnchor ? " Reference 2 is the saved style's makeup colour board (colour chips and labels), not a face: it supplies makeup colours and the authored placement only, never the person's face, identity, age or skin tone." : preserveIdentityGrooming ? " It is the selected male identity image; preserve its face, hairstyle and makeup." : originalIdentityLook ? " It is the original identity image; preserve its face because this style has no fixed grooming contract." : "";
            if (active)
            {
                // In a lower-body frame with a model, Reference 1 is described as a body
                // reference, because no face is drawn.
                sb.AppendLine("Reference 1 is the selected person's body reference: use only its skin tone and visible body proportions, never its face, hair, makeup, clothing, background or pose." + bodyReferenceOrderText + $" The next {targetCount} reference(s) are the target product (front/details) and are product evidence only." + companionOrderText + $" The next {styleReferenceCount} reference(s) are style/environment evidence; they supply no identity, face, logo or text.");
            }
            else
            {
                // A visible-head shot lists, in order: Reference 1, its grooming role, the body
                // reference, targets, companions and style references.
                sb.AppendLine($"Reference 1 is the selected person's head/face.{identityLookOrderText}{bodyReferenceOrderText} The next {targetCount} reference(s) are the target product (front/details) and are product evidence only." + companionOrderText + $" The next {styleReferenceCount} reference(s) are style/environment evidence; they supply no identity, face, logo or text.");
            }
        }
        else
        {
            // Without a model, the list starts with the body reference when there is one,
            // otherwise with the targets. The random-profile and target-person variants differ
            // only in their identity sentence.
            if (!string.IsNullOrWhiteSpace(randomIdentityProfile))
                sb.AppendLine((hasBodyReferenceOrder ? bodyReferenceOrderText.Trim() + " The next" : "The first") + $" {targetCount} reference(s) are the target product (front/details) and are product evidence only. There is no identity reference: the person comes only from the RANDOM IDENTITY profile above, and a face visible in any supplied image is never the identity source." + companionOrderText + $" The next {styleReferenceCount} reference(s) are style/environment evidence; they supply no identity, face, logo or text.");
            else
                sb.AppendLine((hasBodyReferenceOrder ? bodyReferenceOrderText.Trim() + " The next" : "The first") + $" {targetCount} reference(s) are the target product (front/details) and are product evidence. When a person is visible there, that same person is the only identity source. There is no separate identity reference." + companionOrderText + $" The next {styleReferenceCount} reference(s) are style/environment evidence; they supply no identity, face, logo or text.");
        }
        // Covers a body authority with no image. A numeric profile names the profile above as the
        // only authority. Any other authority points to the person in the style reference.
        if (bodyAuthority != BodyAuthority.None && !hasBodyReferenceImage)
            sb.AppendLine(bodyAuthority == BodyAuthority.NumericProfile
                ? "No separate body reference image is supplied: the numeric body profile above is the only body authority; do not look for a body reference among the images."
                : "No separate body reference image is supplied: the person visible in the style reference is the body authority; do not look for a separate body-reference image.");
        if (hasLowerBodyReference)
        {
            // The trailing references are described in this order: lower-body reference, fixed
            // action reference, then the background plate, which is stated to be last.
            sb.AppendLine("The next reference is a lower-body/footwear style reference: use only its lower-body/footwear silhouette, rise, leg width, length, hem/cuff, drape, pooling/stacking and shoe shape, never its person, face, colour, pattern, upper garment, text, logos or background; the authored direction controls color/material/pattern.");
        }
        if (hasLowerBodyReference && companionReferenceCount > 0)
        {
            // When both a worn lower-body crop and companion product photos are present, this rule
            // splits authority: the product sheet for design, the worn crop for proportion.
            sb.AppendLine("LOWER-BODY FIT PRECEDENCE — the saved companion product sheet owns each listed companion's identity, colour, material, pattern and construction. The worn lower-body style reference owns only fit and proportion: rise, hip/thigh width, leg opening, total length, hem/cuff, drape, pooling/stacking and shoe silhouette. Use the worn style crop as a fit ruler for the real companion product; never copy its garment design, colour, pattern, person or background onto the companion, and never let the flat cutout's unknown scale shorten, narrow or simplify the companion. If the two disagree, the product sheet wins identity/design, and the worn crop wins proportion/drape.");
        }
        if (selectedAction is not null)
            sb.AppendLine("The next reference is the fixed action/pose reference for this shot: use only its body orientation and visible body action, adapted to the assigned crop; copy no identity, face, skin tone, hair, garments, footwear, props, background, light, logo or text from it.");
        if (hasBackgroundPlate)
        {
            // The plate paragraph and its two locks appear only with a plate. The plate owns
            // surfaces and light but not camera position, which stays with CAMERA POSITION.
            sb.AppendLine("After the style references, the last reference is a person-free background plate: use only its environment, background, floor and baseline light direction. It supplies no garments, props, identity, logos or text.");
            sb.AppendLine("BACKGROUND PLATE LOCK — this plate is the sole environment, background, floor and light-direction anchor for every output of this batch. Keep the same walls, floor, corner geometry, background objects, surface colours and light direction; do not invent another studio, street or location and do not move to a different part of the scene. If a shot's framing crops a landmark out, keep the same surface colours, geometry and light direction. The camera position owns camera height, orbit and perspective; the plate does not. Preserve the plate's pre-graded surface colours exactly; do not add a second white balance, a new vignette, gradient, cast shadow or per-shot colour grade. Do not flatten a graded or tinted plate to pure white, and do not darken a white plate.");
            sb.AppendLine("BACKGROUND PLATE CONTENT — the plate is the whole scene. Reproduce only the surfaces, objects, openings, architecture and light that are actually visible in the plate; do not add, complete or extend it into a room, interior, door, window, wall opening, furniture, street, landscape, set dressing or props that the plate does not show. If the plate shows only a plain wall and floor, the output shows only that plain wall and floor. Do not turn a faint border, shadow or gradient into architecture.");
            if (backgroundPlateIsSeamlessWhite)
            {
                // Added only for a seamless white plate. It forbids inventing a floor or horizon
                // to stand the figure on.
                sb.AppendLine("SEAMLESS WHITE BACKGROUND PLATE LOCK — this plate is one continuous, featureless white seamless surface. It has no visible floor, ground plane, horizon, wall/floor seam, baseboard, concrete/wood/tile texture, floor band, background gradient, shadow ground or other architecture. Keep exactly one uninterrupted white seamless surface in every shot; do not invent a studio floor, grey concrete ground, wall base, horizon line or shadow plane to ground the figure. The person stands directly on that white surface; only a soft contact shadow at the feet is allowed. If the framing leaves white space below the shoes, that space must remain white, not become a floor.");
            }
        }

        if (CaptureLookPolicy.IsPhoneCapture(author.Capture))
        {
            // Written whenever the capture is a phone. The plate keeps only surfaces and light
            // here, so it cannot straighten the phone perspective.
            sb.AppendLine("PHONE PERSPECTIVE PRECEDENCE — this is a handheld phone photograph: the phone lens owns the perspective. Verticals near the frame edges must lean outward, the nearest body part or outfit piece must read larger than the far side, the horizon must roll 2–4° and the subject must sit 4–8% of the frame width off centre; one arm, bag or garment edge may touch or leave the frame. When a background plate is supplied it owns only surfaces, colours and light, never perspective; do not straighten the plate's verticals or the pose into a symmetrical formal stance. A level horizon, a centred subject or perfectly parallel edge verticals mean the phone perspective failed.");
        }

        // The resolver receives the lower-half crop only in a lower-body frame, otherwise None,
        // plus whether any body authority exists. Its FinalLock is written after every other
        // framing and action rule.
        var constraints = ShotConstraintResolver.Resolve(framing, cameraAngle, action, author.Capture, completeOutfitTarget, hasBackgroundPlate, headless, headroomPercent, author.SubjectScale, backgroundPlateIsSeamlessWhite, bodyAuthority != BodyAuthority.None, metrics, hasBodyReferenceImage, active ? lowerHalfCrop : PhotoEnglish.LowerHalfCrop.None);
        sb.AppendLine(constraints.FinalLock);
        if (!string.IsNullOrWhiteSpace(author.TargetConstruction))
        {
            sb.AppendLine();
            // Construction and fit locks come after the final shot lock, and each is skipped when
            // blank. The construction text says it leaves framing and action unchanged.
            sb.AppendLine("TARGET CONSTRUCTION LOCK (product geometry; overrides any generic garment wording above, while leaving the shot framing and action unchanged) — " + AuthorText(author.TargetConstruction) + " Reproduce the target's exact visible construction: seam and panel geometry, quilting/seam direction, spacing and curvature, collar/neckline, closure and hardware, pocket count and placement, hem/cuff treatment, and logo/trim placement. Never regularize a curved, irregular or asymmetric construction into a standard horizontal grid, generic puffer channels or a symmetric pattern the target does not show; never shorten, lengthen, slim, oversize, recolor or simplify the target. The target images and their detail crop are the sole authority for these facts.");
        }
        if (!string.IsNullOrWhiteSpace(targetFitLock))
        {
            sb.AppendLine();
            sb.AppendLine(AuthorText(targetFitLock));
        }

        if (CaptureLookPolicy.IsPhoneCapture(author.Capture))
        {
            sb.AppendLine();
            // The phone check is the last rule before the output line, and restates the phone
            // figures used above as a final check.
            sb.AppendLine("PHONE COMPOSITION CHECK — verify in the final pixels that the figure matches the stated subject-height range, the subject is visibly 4–8% off centre, the horizon and verticals roll 2–4°, the nearest limb, bag or garment edge reads larger than the far side, and real sensor noise plus skin texture remain visible. Do not straighten, centre, crop to the figure or retouch the result after composing; a level, centred, noiseless image is a failed phone shot.");
        }

        sb.AppendLine("Output one photograph only. No Chinese characters or extra captions.");
        // Trimming removes leading blank lines and the trailing newline. The trimmed text is
        // validated and returned unchanged.
        var result = sb.ToString().Trim();
        PhotoEnglish.Validate(result);
        return result;
    }

    /// <summary>
    /// Builds the photo-set prompt, where each shot copies its own frame reference and the target
    /// replaces one garment. References are numbered in the order identity, targets, companion
    /// sheet, style views, frame reference, so the frame reference is always last.
    /// </summary>
    private static string BuildPhotoSet(
        ShootContract contract,
        ShootEnglishContent author,
        bool hasModel,
        int targetCount,
        int styleReferenceCount,
        bool referenceIdentity,
        bool keepReferenceOutfit,
        IReadOnlyList<(string filePath, string label)>? companions,
        string? companionSheetPath,
        string? randomIdentityProfile,
        string? targetWearingRole,
        bool referenceFaceMasked)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("PHOTO-SET RECIPE — HIGHEST PRIORITY. This is one photograph from a customer-supplied photo batch. The shot's reference photo is the visual authority; the target product is the only product.");
        sb.AppendLine();
        sb.AppendLine("REFERENCE ORDER");
        // Running 1-based reference number. Example: hasModel, 3 targets, a companion sheet and 2
        // style views give Reference 1 identity, References 2-4 targets, Reference 5 sheet,
        // References 6-7 style views and Reference 8 frame.
        var orderIndex = 1;
        if (hasModel)
        {
            sb.AppendLine($"Reference {orderIndex}: identity reference (head/face). It supplies the face, hair, skin tone and age only; no clothing, background or pose.");
            orderIndex++;
        }
        if (targetCount > 0)
        {
            // One target prints a single number; more print an inclusive range. orderIndex 2 with
            // targetCount 3 gives "References 2-4".
            sb.AppendLine(targetCount == 1
                ? $"Reference {orderIndex}: target product image. It is the sole product authority."
                : $"References {orderIndex}-{orderIndex + targetCount - 1}: target product images (front/back/details). They are the sole product authority.");
            orderIndex += targetCount;
        }
        // Only a non-blank path counts here, and the path itself is not written into this line.
        if (!string.IsNullOrWhiteSpace(companionSheetPath))
        {
            sb.AppendLine($"Reference {orderIndex}: companion product sheet. Each panel is one real selected public-library piece; reproduce its type, colour, material and proportion exactly.");
            orderIndex++;
        }
        if (styleReferenceCount > 0)
        {
            // Same singular-or-range wording as the targets. These views come before the frame
            // reference and supply composition, light and tone only.
            sb.AppendLine(styleReferenceCount == 1
                ? $"Reference {orderIndex}: an additional frame/style view from the same photo batch. It is the same look/series and supplies composition/light/tone evidence only."
                : $"References {orderIndex}-{orderIndex + styleReferenceCount - 1}: additional frame/style views from the same photo batch. They are the same look/series and supply composition/light/tone evidence only.");
            orderIndex += styleReferenceCount;
        }
        sb.AppendLine($"Reference {orderIndex}: THIS SHOT'S FRAME REFERENCE. It is the sole authority for composition, camera height/angle/lens, framing, subject position/scale, body pose, background, light and tone. Reproduce them exactly.");
        sb.AppendLine();
        sb.AppendLine("FRAME LOCK — copy the frame reference's composition, camera, crop, subject placement and scale, body orientation, stance/weight, hands/arms, legs, head direction, background architecture/objects, light direction/quality and colour tone. Do not reframe, widen, crop differently, move the camera, or invent a different location. Pieces outside its crop stay out of frame even when the outfit list names them. Do not copy its text, logos, watermark or presentation border.");
        // The redaction rule explicitly overrides FRAME LOCK for the masked region, so copying the
        // frame exactly does not reproduce the block.
        sb.AppendLine("PRIVACY REDACTION — any grey, blank or rectangular block over or in front of a head in the frame reference is a privacy mask added by the customer, not a phone, screen, card, mirror, veil, mask, hat or accessory, and not part of the scene. Erase it completely and paint the complete face and hair from the identity authority in this prompt at the same head position and size. Never render the block, a blank/grey face or a phone-shaped cover over the face. This rule overrides FRAME LOCK for that region.");
        // The subject's facing in the frame decides whether the front or the back target image
        // governs, so front-only prints stay off a back view.
        sb.AppendLine("TARGET VIEW — when the target images show the same garment from the front and the back, the frame reference's body orientation decides which one is authoritative. A frame whose subject faces away from the camera (walking away, back to the lens) uses the back view only: the back's own plain surface and back-only details, with no front print, front graphic, front seam, front closure or front pocket on the back. A frame facing the camera uses the front view. Never mirror or carry a front-only print or detail onto the back.");
        sb.AppendLine("SINGLE FRAME — output exactly one photograph from one camera frame. The target front/back/detail images are evidence only: never combine them into a split image, collage, diptych, stacked panel, inset, before/after, contact sheet or multiple frames. The frame reference is one photograph; reproduce one frame.");
        // Same substring test as Build. It gates both the OUTER LAYER and the TARGET LAYER rules
        // below.
        var upperBodyTarget = IsUpperBodyTargetRole(targetWearingRole);
        // A companion counts as a bag when its label or file path, lowercased, contains a bag
        // word. Label "Leather Tote" matches through "tote". A null companions list gives false
        // through `== true`.
        var hasReferenceBag = companions?.Any(piece => IsBagText(piece.label + " " + piece.filePath)) == true;
        if (!keepReferenceOutfit && upperBodyTarget)
        {
            sb.AppendLine("OUTER LAYER — no coat, jacket, puffer, fur or vest from the frame reference is worn over the target; remove the reference outer layer completely so the target is the outermost garment in its body region.");
        }
        // Only say the reference bag must go once a new bag is actually supplied.
        if (hasReferenceBag)
        {
            sb.AppendLine("BAG LOCK — the listed bag replaces every bag the frame reference shows, regardless of bag type (shoulder bag, tote, crossbody, backpack, handbag); remove the reference bag completely and never show two bags. Exactly one bag is carried.");
        }
        if (!keepReferenceOutfit && upperBodyTarget)
        {
            sb.AppendLine("TARGET LAYER — the target replaces the reference's garment in its wearing role and every reference layer that would cover or sit outside it. If the target is a top or outerwear and the frame reference wears a coat, jacket, fur, vest or other outer layer over that body region, remove that reference layer completely, including its sleeves, cuffs, collar, fur and trim; never keep it as an extra outer layer, side panel or under-layer. The target is the only visible garment in that region.");
        }
        // The role is trimmed and lower-cased into the sentence, so "OUTERWEAR" reads "the
        // outerwear garment". Keeping the reference outfit limits the change to that one role.
        if (!string.IsNullOrWhiteSpace(targetWearingRole))
        {
            sb.AppendLine(keepReferenceOutfit
                ? "TARGET ROLE — the target product replaces the " + targetWearingRole.Trim().ToLowerInvariant() + " garment in the frame reference; do not replace or restyle any other worn role."
                : "TARGET ROLE — the target product replaces the " + targetWearingRole.Trim().ToLowerInvariant() + " garment; the other worn roles follow the OUTFIT list above, not the reference's outfit. Any reference outer layer covering the target's body region is removed, not kept.");
        }
        sb.AppendLine();
        // Keeping the reference outfit forbids seasonal swaps. Otherwise the listed companions
        // become the worn outfit.
        if (keepReferenceOutfit)
            sb.AppendLine("OUTFIT — keep every non-target garment, shoe, bag, accessory and prop visible in the frame reference exactly as shown: same item type, colour, material, fit, length and wearing position. Replace only the target garment's body region with the target product. Do not add, remove, swap, recolor or restyle any other piece. Do not season-swap: even when the target product is heavier or for a different season than the reference outfit, keep the reference's shorts, skirt, trousers, shoes, bag and accessories exactly; never add tights, winter boots, coats, scarves, extra layers or other seasonal substitutes. If an outer layer covers the target, open or move that layer aside so the target is visible; remove it only when it cannot be opened, and keep every other piece unchanged.");
        else
        {
            // Each companion is written as "label: filePath" and joined with "; ". A null or empty
            // list prints "none supplied".
            var outfitList = companions is { Count: > 0 } ? string.Join("; ", companions.Select(piece => piece.label + ": " + piece.filePath)) : "none supplied";
            var nonTargetLine = $"OUTFIT — the target product and these public-library companion pieces are the only worn items: {outfitList}. Do not copy the frame reference's outerwear, lower-body, footwear, bag or accessories; its outfit is style evidence only. The companion product sheet (if supplied) is the authority for each companion's type, colour, material and proportion. Any non-target wearing role not covered by the listed companions stays exactly as shown in the frame reference; never invent a piece for it. Do not add any other garment, shoe, bag, accessory or prop.";
            // For upper-body targets a sentence is appended so that the continuity rule cannot
            // keep a reference outer layer in the target's region.
            if (upperBodyTarget) nonTargetLine += " The reference's coat, jacket, fur, vest or other outer layer in the target's body region is not a non-target role to keep: remove it completely, including sleeves, cuffs, collar and trim; TARGET LAYER overrides this continuity sentence.";
            sb.AppendLine(nonTargetLine);
            // Written only in the companion case: the frame's crop wins over showing every listed
            // piece.
            sb.AppendLine("COMPANION CROP RULE — the frame reference's crop is authoritative. The companion list describes the complete outfit for continuity, not a requirement to show every piece. Any companion whose body region is below or outside the reference crop (for example shoes when the reference is cropped above the ankles or feet) must stay out of frame. Never widen, zoom out, lower the camera, change the body pose or re-stage the shot to show an out-of-crop companion; only the pieces visible inside the reference crop appear. The frame crop wins over complete-outfit display.");
        }
        sb.AppendLine();
        // Authored facts win over the contract's fact text. Text containing Chinese is dropped, so
        // the PRODUCT line is omitted instead of breaking the English-only output. Construction
        // text gets the same check.
        var targetFacts = FirstNonEmpty(author.TargetFacts, contract.Target.TargetFactsText);
        if (PhotoEnglish.ContainsChinese(targetFacts))
            targetFacts = "";
        if (!string.IsNullOrWhiteSpace(targetFacts))
            sb.AppendLine("PRODUCT — " + AuthorText(targetFacts));
        if (!string.IsNullOrWhiteSpace(author.TargetConstruction) && !PhotoEnglish.ContainsChinese(author.TargetConstruction))
            sb.AppendLine("PRODUCT CONSTRUCTION — " + AuthorText(author.TargetConstruction));
        sb.AppendLine("The target product is the only product; reproduce every visible panel, colour, material, closure, pocket, trim, length and proportion exactly from the target images. Never substitute, cover, shorten or restyle it. Keep it fully visible and uncovered.");
        sb.AppendLine();
        // Identity precedence: random profile, then referenceIdentity (which defaults to true in
        // Build), then a masked frame face, then a frame person who differs from the identity
        // reference.
        if (!string.IsNullOrWhiteSpace(randomIdentityProfile))
        {
            sb.AppendLine("IDENTITY — " + randomIdentityProfile.Trim());
            sb.AppendLine("FACE REPLACEMENT — render the face exactly from the RANDOM IDENTITY profile above. Never keep, copy or blend the face of the person visible in the frame reference, even when that reference shows a face. A redacted, blank or grey head area is privacy masking, not a face or accessory; erase it completely and rebuild the complete head and hair from the profile. Never render the block or a blank/grey face. Keep the same person in every shot.");
        }
        else if (referenceIdentity)
            sb.AppendLine("IDENTITY — the model is the person in this shot's frame reference. Preserve that face, hair, skin tone, age and body. Do not replace them with another person; if an identity reference is supplied, it is the same person. Render the complete face and hair; never render a privacy block.");
        else if (referenceFaceMasked)
            sb.AppendLine("IDENTITY — the frame reference's face area is a privacy redaction, not a face, mask, veil or accessory. Never render the redaction rectangle, a blank/grey face or the source person's hair. Rebuild the complete face, hair and identity from the identity reference; keep the frame reference's head position/size only.");
        else
            sb.AppendLine("IDENTITY — the frame reference may show a different person; do not copy or blend their face, hair, skin tone, age or ethnicity. Take the complete face, hair and identity only from the identity reference; the frame reference supplies pose, composition, background and light only.");
        sb.AppendLine();
        sb.AppendLine("CAPTURE — match the frame reference's camera and light. If it is a phone photograph, keep phone perspective, handheld framing and sensor noise; if it is an editorial/camera photograph, keep that finish. Do not add a different scene, studio or location.");
        sb.AppendLine();
        sb.AppendLine("TEXT AND OVERLAY POLICY — the output must not contain any overlaid text, subtitles, captions, dialogue, translation, platform or account mark, watermark, QR code, timestamp, price tag, label, badge, logo strip or decorative typography. Do not copy the frame reference's captions, watermarks, presentation borders, screenshot chrome or UI overlays. Preserve only genuine prints, embroidery and physical product logos that are actually part of the target product design. Never add text as a design element.");
        // The remaining sections are fixed and written for every photo-set shot, ending with the
        // single-photograph output rule.
        sb.AppendLine("ANATOMY LOCK — exactly two arms and two hands; five fingers on each hand. A bag, phone or prop is held by one hand; the other hand is empty, in a pocket or resting. Never render a third hand, an extra arm, a detached or floating hand, or two hands emerging from one sleeve.");
        sb.AppendLine("AVOID — text, watermark, logo distortion, extra limbs/fingers, a third hand or extra arm, plastic or waxy skin, beauty-filter smoothing, a different person between shots, grey mask blocks, unlisted outfit pieces, and any change to the frame reference's composition/background/light.");
        sb.AppendLine();
        sb.AppendLine("OUTPUT — one photorealistic fashion photograph, real skin texture and fabric detail, no Chinese characters or extra captions.");
        // Trimmed and validated the same way as Build.
        var result = sb.ToString().Trim();
        PhotoEnglish.Validate(result);
        return result;
    }

    /// <summary>
    /// Returns one of two fixed eyewear rules. If any companion role, trimmed and lower-cased, is
    /// exactly "eyewear", "glasses" or "sunglasses", the rule allows the authored pair when
    /// Reference 1 has none. Otherwise it forbids adding glasses. " Sunglasses " matches, "eyewear
    /// piece" does not, and a null list counts as no eyewear.
    /// </summary>
    public static string IdentityEyewearLock(ShootEnglishContent author)
    {
        var hasCompanionEyewear = author.CompanionSilhouettes?.Any(piece =>
        {
            var role = piece.Role.Trim().ToLowerInvariant();
            return role is "eyewear" or "glasses" or "sunglasses";
        }) == true;
        if (hasCompanionEyewear)
            return "IDENTITY EYEWEAR LOCK (highest priority over photography/style and outfit) — Reference 1 is the authority for the selected person's face. If Reference 1 wears eyewear, keep that exact pair and never add the authored pair on top. If Reference 1 has no eyewear, the authored STYLE COMPANION SILHOUETTE may add the one eyewear piece named there: keep that exact pair — same frames, lens shape, colour, opacity and wearing position — in every shot of the batch, and never drop it in some shots or swap it for another pair. If the target product itself is eyewear worn in the same position, the target product replaces both.";
        return "IDENTITY EYEWEAR LOCK (highest priority over photography/style and outfit) — Reference 1 is the only authority for the selected person's eyewear. If glasses or other eyewear are visible on Reference 1, keep the exact same frames, lens shape, colour, opacity and wearing position in every shot; never remove them, replace them with another pair, or hide them because the photography/style reference or outfit does not show them. If Reference 1 has no eyewear, do not add glasses; an authored look may not introduce eyewear of its own. If the target product itself is eyewear worn in the same position, the target product replaces the identity eyewear and must be shown consistently in every shot; otherwise the identity eyewear is continuous.";
    }

    /// <summary>
    /// A fit lock for a lower-body target or for the lower-body pieces of a complete set.
    /// </summary>
    private static string LowerBodySilhouetteLock(bool completeSet, bool wholeGarmentInFrame = false)
    {
        // completeSet changes the subject and replacement sentences from the single target to each
        // lower piece of a set. wholeGarmentInFrame changes the last sentence between requiring
        // waistband to hem in frame and allowing the crop. Build calls it with (true, false) for
        // set targets and (false, active) for a lower scope.
        var scope = completeSet
            ? "for every separate lower-body garment in the target set (trouser, jean, short, skirt or similar), its"
            : "the target's";
        var replacement = completeSet
            ? "The style direction may not replace a lower-body target piece with its own trousers or skirt."
            : "The style direction may not substitute its own lower-body silhouette for the target.";
        var frame = wholeGarmentInFrame
            ? " This shot's frame shows the whole lower-body garment inside the frame — the waistband, the full length and the hem; never crop it at the thigh or knee, never show only a segment of it, and keep the authored length and hem behaviour."
            : " If the framing crops the shoes, keep the authored length and hem behaviour inside the frame; if the hem is not visible in the references or this crop, do not invent a different hem. Only the lower-body portion visible inside this shot's crop is required; do not pull back merely to reveal the full hem.";
        return $"LOWER TARGET SILHOUETTE LOCK — {scope} rise and waistband placement and width, hip and thigh width, leg opening, taper, total length, hem/cuff finish, pooling or stacking at the shoe, and fabric weight and drape are locked to the target references. Reproduce the target's proportion exactly, including extreme proportions: an extremely wide leg must stay extremely wide, a floor-length hem that pools must stay floor-length and pooling, and a high rise or deep waistband must stay high and deep. Never narrow, shorten, straighten, taper, crop, roll, cuff or otherwise re-proportion it, and do not add elastic cuffs, gathered hems, pleats or volume the target does not show. {replacement}{frame}";
    }

    /// <summary>
    /// Keeps exposure, white balance and grade identical across every shot of a batch.
    /// </summary>
    private static string SceneExposureLock(bool hasBackgroundPlate, int styleReferenceCount)
    {
        // Authority order: a plate's pre-graded colours, else the style reference, else one
        // uniform setting with no named source. Only this clause changes; the rest of the lock is
        // fixed.
        var authority = hasBackgroundPlate
            ? "the selected background plate's pre-graded wall/floor colour and its batch-consistent exposure, white balance, colour temperature, tint, backdrop hue and contrast"
            : styleReferenceCount > 0
                ? "the photography/style reference's exposure, white balance, colour temperature, tint, backdrop hue and contrast"
                : "one exposure, white balance, colour temperature, tint, backdrop hue and contrast";
        return "SCENE EXPOSURE AND WHITE BALANCE LOCK (session-wide) — preserve " + authority + " for every shot in this batch; do not reset, re-balance or colour-grade the scene per shot. The selected background plate has already been normalized to the batch's canonical tone; do not re-introduce a different original white balance. Keep one key/fill direction and shadow softness. Do not make one shot darker, warmer, cooler or more contrasty than another, and do not alternate a tinted white with a neutral white. Keep the reference's intended palette rather than automatically neutralizing it.";
    }

    /// <summary>
    /// One rule order for the whole batch: target fidelity first, then scene purity,
    /// then one photographic grade.
    /// </summary>
    private static string ColorAuthorityLock(bool hasBackgroundPlate)
    {
        // Only the clause about the plate changes. The target-first ordering and the single batch
        // grade are the same either way.
        var plate = hasBackgroundPlate
            ? "every selected background plate was normalized to that grade before generation; preserve the pre-graded plate's surface colours"
            : "the style reference is the single scene and tone authority; there is no separate background plate to re-balance";
        return "COLOR AUTHORITY (one order for the whole batch) — the target product's colours are highest and may not be recoloured. The batch has one canonical photographic grade derived from the style reference; " + plate + " and this one grade, and do not introduce another white balance, per-shot grade, clean-commercial grade or separate film/editorial grade. The style reference supplies grain, contrast and highlight roll-off only; a background plate supplies scene surfaces and geometry only. Apply the same grade to every shot; never recolor the target product.";
    }

    /// <summary>
    /// Whether the author declared a footwear companion, which decides whether a lower-body
    /// crop runs down to the shoes.
    /// </summary>
    private static bool HasFootwearCompanion(ShootEnglishContent author) =>
        (author.CompanionSilhouettes ?? Array.Empty<CompanionSilhouettePiece>()).Any(piece =>
            LocalPhotoPlan.WearingFamily(piece.Role) == "footwear"
            || !string.IsNullOrWhiteSpace(piece.FootwearShape));

    /// <summary>
    /// Removes the "FRAMING LOCK — " heading with an ordinal match, so the caller's FRAMING
    /// OVERRIDE heading is not doubled. The rest of the lock text is kept and trimmed.
    /// </summary>
    private static string LowerBodyFrameLockText(PhotoFraming framing, PhotoEnglish.LowerHalfCrop lowerHalfCrop) =>
        PhotoEnglish.LowerBodyFrameLock(framing, lowerHalfCrop).Replace("FRAMING LOCK — ", "", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Auto falls to the default arm. That arm follows the style reference's composition when there
    /// is one, and otherwise fixes one full-body frame for the batch.
    /// </summary>
    private static string FramingInstruction(PhotoFraming framing, int styleReferenceCount)
        => framing switch
        {
            PhotoFraming.CloseUp => "FRAMING OVERRIDE (highest priority): close-up composition of the head and shoulders. The target's neckline, collar and any visible print must stay readable. Do not show a full-body view; any full-body wording in the capture, photography, style composition or action description is overridden.",
            PhotoFraming.UpperBody => "FRAMING OVERRIDE (highest priority): upper-body composition from the head to the waist/hips, showing the target's collar, placket, sleeves and upper construction clearly. Do not show a full-body view; any full-body wording in the capture, photography, style composition or action description is overridden.",
            PhotoFraming.HalfBody => "FRAMING OVERRIDE (highest priority): half-body composition from the head to the mid-thigh/waist, cropped above the knees, with the target and its main silhouette readable. Knees, lower legs and shoes are outside the frame even when the action is seated. Any full-body wording in the capture, photography, style composition or action description is overridden.",
            PhotoFraming.ThreeQuarter => "FRAMING OVERRIDE (highest priority): three-quarter composition from the head to the mid-calf/knee. Keep the target fully readable; shoes may be cropped. Any full-body wording in the capture, photography, style composition or action description is overridden.",
            PhotoFraming.FullBody => "Full-body composition (highest priority framing override): show the complete outfit from head to shoes with the target clearly readable. Do not crop the outfit above the knee.",
            _ => styleReferenceCount > 0
                ? "STYLE COMPOSITION (default): match the style reference's camera distance, crop and subject-to-frame ratio. Do not default to a full-body commercial catalog composition; an environmental style may keep the person small, and a close-up style may fill the frame with the face and upper body. Keep the target's visible area readable within that composition."
                : "Full-body composition: show the complete outfit from head to shoes with the target clearly readable. Do not crop the outfit above the knee. Use this same full-body framing across the batch; do not choose a different composition per shot."
        };

    /// <summary>
    /// Lower-case substring match. Lower-body and accessory words are checked first, so a role
    /// containing words from both lists is not upper. "OUTERWEAR" is true through "outer",
    /// "FULL_BODY" through "full". "JEANS" and "SET" are false, and so are null and "".
    /// </summary>
    private static bool IsUpperBodyTargetRole(string? role)
    {
        var text = (role ?? "").ToLowerInvariant();
        if (text.Length == 0) return false;
        if (Any("lower", "bottom", "skirt", "pant", "trouser", "jean", "short", "legging",
                 "footwear", "shoe", "boot", "sneaker", "bag", "tote", "purse", "backpack", "accessory"))
            return false;
        return Any("upper", "top", "inner", "outer", "shirt", "hoodie", "sweater", "jacket",
                    "coat", "dress", "gown", "full");
        // Local helper that reads the `text` captured above and matches each word as an ordinal
        // substring.
        bool Any(params string[] words) => words.Any(word => text.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>
    /// Null or whitespace gives false. Otherwise the lowercased text is searched for any bag word,
    /// so "Crossbody Mini" is true.
    /// </summary>
    private static bool IsBagText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var lower = text.ToLowerInvariant();
        return new[] { "bag", "handbag", "tote", "purse", "backpack", "crossbody" }.Any(word => lower.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>
    /// Never returns null. Missing text becomes "", so AppendLine writes a blank line where the
    /// text would be.
    /// </summary>
    private static string AuthorText(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

    /// <summary>
    /// Returns the first non-blank value unchanged (untrimmed), or null when every value is blank
    /// or null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}
