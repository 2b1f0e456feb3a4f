/*
 * Turns a saved style-shoot recipe, a reference-image plan and a list of shots into one English
 * text prompt per shot for an image generator. Build calls BuildOne for each shot and reports two
 * worst-case lengths: the longest prompt alone, and the longest prompt with the shared overlay
 * cleanup rule after it. BuildOne assembles one prompt in fixed sections: reference roles, shot
 * lines, locks, light, product marks and negatives. It picks its wording from three switches:
 * whether an identity image exists (otherwise a random-identity text profile), the shot's framing
 * class, and whether the recipe asks for a headless lower-body or footwear crop. The private
 * helpers are pure string functions: framing substring checks, compiled regex filters over action
 * text, and per-crop fixed phrases.
 */
using System.Text;
using System.Text.RegularExpressions;
using static AIVideoStudio.Core.Services.PhotoEnglish;

namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// Stateless: every helper works only on its arguments and the static readonly regexes and tables
/// below, so prompts for different shots can be built independently.
/// </summary>
public static class StyleShootV2PromptBuilder
{
    /// <summary>
    /// Character ceilings published next to the base and total lengths that Build reports; nothing
    /// in this class compares against them.
    /// </summary>
    public const int MaxBaseLength = 20_000;
    public const int MaxTotalLength = 20_000;
    // Version stamp of the prompt wording contract.
    public const string ContractVersion = "style-v2.1";
    /// <summary>
    /// Appended verbatim to every prompt's OUTFIT LOCK section, right after the target visibility
    /// or layer clause. It does not count toward OutputCleanupRule's length.
    /// </summary>
    const string TargetLengthClause =
        "TARGET LENGTH LOCK — the target keeps the exact length, hem position and proportions its references show; where the hem falls on the body (waist, hip, thigh) is part of the product, not a styling choice. "
        + "Never shorten, crop, tuck, roll or re-size the target to expose a companion piece, a waistband, a belt or the legs; a companion garment that the target covers in its references stays covered. "
        + "Companion pieces complete the outfit around the target and are never a requirement to be visible. "
        + "This overrides any style, pose or companion wording that asks for a shorter, cropped or fitted target.";

    /// <summary>The shared overlay rule appended after each prompt; counted into the worst-case length.</summary>
    public const string OutputCleanupRule =
        "[Final image: remove scene overlays]\n"
        + "Remove every visible text, caption, title, logo, account label, timestamp, platform badge, QR code, decorative typography and similar overlay that is not physically part of the supplied customer product design, including any such item listed in a scene analysis or visible scene elements. "
        + "Add none. Preserve genuine prints, embroidery and trademarks only where physically part of the supplied product; never treat a reference image's background logo or overlay as product design.";

    /// <summary>
    /// Returns the prompts in the order of the shots list, each named "shot" plus its number. Base
    /// is the longest prompt's Length. Total is the largest value of Length + 1 +
    /// OutputCleanupRule.Length, the worst case once the cleanup rule is attached. Example: prompts
    /// of 3000 and 3400 characters give base 3400 and total 3401 + OutputCleanupRule.Length.
    /// </summary>
    public static StyleShootV2PromptSet Build(
        StyleShootV2Recipe recipe, StyleShootV2ReferencePlan plan, IReadOnlyList<StyleShootV2Shot> shots)
    {
        // An empty shot list would leave Max below with no elements, so it is rejected up front
        // with InvalidOperationException.
        if (shots.Count == 0) throw new InvalidOperationException("至少需要一个 shot。");
        var prompts = shots.Select(shot => new StyleShootV2Prompt(
            "shot" + shot.Number, BuildOne(recipe, plan, shot))).ToList();
        var base_ = prompts.Max(prompt => prompt.Length);
        var total = prompts.Max(prompt => prompt.Length + 1 + OutputCleanupRule.Length);
        return new StyleShootV2PromptSet(prompts, base_, total);
    }

    /// <summary>
    /// Builds the prompt for one shot. Every flag is computed before any text is written, because
    /// later sections depend on them: lowerBody, randomMode, grooming, look and outfit all change
    /// wording in several places. The shot's Frame, Camera, Expression and Gaze are trimmed without
    /// null checks. The result has its trailing whitespace removed.
    /// </summary>
    public static string BuildOne(
        StyleShootV2Recipe recipe, StyleShootV2ReferencePlan plan, StyleShootV2Shot shot)
    {
        // Slot may return null. When no identity image is planned, the prompt switches to
        // random-identity mode, and the person is described only by the recipe's identity note.
        var identity = plan.Slot(StyleShootV2ReferenceRole.Identity);
        var identityProfile = recipe.IdentityNote?.Trim();
        // Strips a leading "RANDOM IDENTITY —" from the note, so the header the prompt adds itself
        // is not doubled.
        var randomProfile = RandomProfileBody(identityProfile);
        var randomMode = identity is null;
        // Random mode has no face source other than the note, so a missing or blank note throws
        // InvalidOperationException.
        if (randomMode && string.IsNullOrWhiteSpace(identityProfile))
            throw new InvalidOperationException("随机身份模式缺少人物档案。");
        // Used only in lower-body wording. Lower-body crops show no face, so the phrase works the
        // same whether an image or the profile supplies the body.
        var identityTag = identity?.ImageTag ?? "the RANDOM IDENTITY profile";
        // Target and background come through Require and are used below without null checks. The
        // other roles come through Slot and are null-checked wherever they are used.
        var target = plan.Require(StyleShootV2ReferenceRole.Target);
        // Extra target views are sorted by Index, so their lines and their place in targetTags
        // follow plan order, not slot order.
        var targetViews = plan.Slots
            .Where(slot => slot.Role == StyleShootV2ReferenceRole.TargetView)
            .OrderBy(slot => slot.Index)
            .ToArray();
        // Main target tag first, then the view tags, comma-separated. PRODUCT MARKS uses this list
        // so marks are kept on every target image.
        var targetTags = string.Join(", ", new[] { target.ImageTag }
            .Concat(targetViews.Select(view => view.ImageTag)));
        var background = plan.Require(StyleShootV2ReferenceRole.Background);
        var outfit = plan.Slot(StyleShootV2ReferenceRole.Outfit);
        var action = plan.Slot(StyleShootV2ReferenceRole.Action);
        var detail = plan.Slot(StyleShootV2ReferenceRole.Detail);
        var look = plan.Slot(StyleShootV2ReferenceRole.Look);
        var grooming = plan.Slot(StyleShootV2ReferenceRole.Grooming);
        // Framing is classified by substring, so one framing can set more than one flag.
        // actionText checks lowerBody first, then fullBody.
        var fullBody = IsFullBodyFraming(shot.Framing);
        var halfBody = IsHalfBodyFraming(shot.Framing);
        var shortBody = IsShortBodyFraming(shot.Framing);
        // A headless crop needs both a half- or short-body framing and a recipe crop other than
        // None. Full-body shots never become lower-body crops.
        var lowerBody = (halfBody || shortBody)
            && recipe.LowerHalfCrop != LowerHalfCrop.None;
        // Only the LowerBody and default crops keep the torso and upper garments in frame. The
        // Footwear crop shows only shoes.
        var upperBodyVisible = lowerBody && recipe.LowerHalfCrop != LowerHalfCrop.Footwear;
        // Drives the LIGHT line: contact shadow under the shoes versus no floor shadow.
        var showsShoes = fullBody || lowerBody;
        // Lower-body shots get a filtered action with a stance. Full-body shots use the shot's
        // action as written. Other crops drop clauses about legs and feet, because those fall
        // outside the frame.
        var actionText = lowerBody
            ? LowerBodyActionForShot(shot.Action, recipe.LowerHalfCrop, shot.Number)
            : fullBody ? shot.Action : UpperBodyActionForCrop(shot.Action);
        var hasGrooming = !string.IsNullOrWhiteSpace(recipe.GroomingDescription);
        // Only companion items the crop can show are named. hasHiddenOutfit then adds continuity
        // lines saying that the unnamed pieces are still worn.
        var visibleOutfit = VisibleOutfitItems(recipe, shot.Framing, fullBody, lowerBody);
        var hasHiddenOutfit = visibleOutfit.Count < recipe.OutfitItems.Count;
        // Set when a lower-body crop hides the head while the outfit has a head or neck piece. It
        // adds the lines telling the model not to widen the frame to show that piece.
        var headlessCrop = lowerBody && recipe.OutfitItems.Any(IsWornOnHeadOrNeck);
        // Initial capacity only; the builder grows if the prompt is longer.
        var text = new StringBuilder(2600);
        // This banner comes first so the crop overrides every later instruction that mentions a
        // face or identity.
        if (lowerBody)
        {
            text.AppendLine(
                "HEADLESS LOWER-BODY CROP — this photograph has no head: the frame ends at the upper chest and the upper garment runs off the top edge. Never render a head, face, hair or neck, whatever the reference images show, and never pull back to show the person.");
        }
        text.AppendLine("PHOTO SHOOT — one model, one outfit. "
            + $"This is SHOT {shot.Number}. "
            + (action is null
                ? "ACTION, FRAMING and CAMERA are mandatory."
                : "ACTION REFERENCE, FRAMING and CAMERA are mandatory."));
        // States the conflict order once. The lock lines below repeat parts of it, such as target
        // visibility overriding ACTION.
        text.AppendLine("RULE PRIORITY (apply when two instructions below conflict): shot crop/framing > target product visibility > identity/body > background plate > outfit continuity > style photography > pose/expression.");
        text.AppendLine();
        // Random-identity preamble. In a lower-body crop the profile supplies only build and skin
        // tone. Otherwise it supplies the whole head, and the prompt explains how to treat
        // redacted heads in the supplied images.
        if (randomMode && lowerBody)
        {
            text.AppendLine("RANDOM IDENTITY — " + randomProfile);
            text.AppendLine("NEW PERSON — this is a newly generated person, not an edit of any supplied photograph. For this shot the profile supplies body build and skin tone only: the frame has no head or face, so never render the profile's face or hair and never pull back to include them. A grey or blank area over a head in any supplied image is an editing artifact, not an object; do not render it.");
            text.AppendLine();
        }
        else if (randomMode)
        {
            text.AppendLine("RANDOM IDENTITY — " + randomProfile);
            text.AppendLine("NEW PERSON — this is a newly generated person, not an edit of any supplied photograph. The final face, head, hair, skin tone, age and identity come only from this RANDOM IDENTITY profile. Every target/style/outfit image may show a source model or a redacted head; that model is never this photograph's person. A grey, blank or rectangular redaction over a head is an editing artifact, not a face, mask, helmet, hat, hood, hairstyle or object: erase it and paint a complete new head and hair from the profile at the same size and position. Never render the redaction rectangle, a blank or grey face, a censor bar or the source model's hair.");
            text.AppendLine();
        }
        // One bullet per reference image. The identity bullet has three forms: lower-body
        // body-only, random profile, or identity image.
        text.AppendLine("REFERENCE ROLES (strict):");
        if (lowerBody)
        {
            text.Append("- ").Append(identityTag)
                .Append(": body/skin-tone reference only. This shot has no head or face; use only skin tone and visible body proportions. Do not render a head, face, hair, gaze or expression.")
                .AppendLine();
        }
        else if (randomMode)
        {
            // In random mode the profile text itself stands in for an image tag. Makeup moves to
            // the grooming board only when one exists.
            text.Append("- RANDOM IDENTITY — ").Append(randomProfile)
                .Append(" Identity source only: use this exact face, facial structure, skin tone, head shape and hair. ")
                .Append(grooming is null ? "Use the profile's hair and natural makeup. " : "Hair comes from the profile; makeup colours come from " + grooming.ImageTag + ". ")
                .Append("Never copy a face, head or hair from any supplied image, including a redacted or grey head area. ")
                .Append("Do not copy any source model's head size or crop scale; follow the GAZE line below.");
            // ProportionLock adds the same head-to-body sentence here and in the image-identity
            // branch.
            if (recipe.ProportionLock) text.Append(" Scale the face to a 7.5–8-head body; never enlarge the head or shorten the torso.");
            text.AppendLine();
        }
        else
        {
            // identity cannot be null here, because randomMode is false exactly when the Identity
            // slot exists.
            text.Append("- ").Append(identity!.ImageTag).Append(": identity only. Use face, facial structure, skin tone and head shape. ")
                .Append(grooming is null ? "Use face, hairline, hair color and natural makeup from this image. " : "Hair and makeup come from ")
                .Append(grooming is null ? "" : grooming.ImageTag + ". ")
                .Append("Ignore its grid, clothing, background and head angle. ")
                .Append("Any grey, blank or rectangular block over a head in any supplied image is privacy masking, not a face, mask, hat or hood; never render it; rebuild the face from ")
                .Append(identity.ImageTag).Append(" at the same size and position. ")
                .Append("Do not copy its head size or crop scale; follow the GAZE line below.");
            if (recipe.ProportionLock) text.Append(" Scale the face to a 7.5–8-head body; never enlarge the head or shorten the torso.");
            text.AppendLine();
        }
        // The product description goes through StartSentence: it is trimmed, loses trailing
        // periods and gets a capital first letter, then one period is added. Example: "  navy wool
        // coat." becomes "Navy wool coat."
        text.Append("- ").Append(target.ImageTag).Append(": ").Append(target.Authority).Append(' ')
            .Append(StartSentence(recipe.ProductDescription)).Append('.');
        // With companion or look references present, the target line adds exact-match and
        // colour-lock rules so the target is not blended with them. Without any, the target image
        // is the whole outfit.
        if (outfit is not null || look is not null)
        {
            text.Append(" Match exact colour, fabric, construction, trim, length and hardware. ")
                .Append("Do not invent a logo or add trim or hardware not visible on this reference.");
            // The lock text loses trailing periods before one is added, so "deep navy only."
            // yields " Colour lock: deep navy only."
            if (!string.IsNullOrWhiteSpace(recipe.ProductColourLock))
                text.Append(" Colour lock: ").Append(recipe.ProductColourLock.Trim().TrimEnd('.')).Append('.');
            if (look is not null && outfit is null)
                text.Append("; complete the rest of the outfit from the look reference; no substitution.");
        }
        else
        {
            text.Append(" Reproduce every visible piece and its colour; no substitution and no extra garment.");
        }
        text.AppendLine();
        // Each extra view is marked as part of the same product, which keeps the model from adding
        // it as a second garment.
        foreach (var view in targetViews)
        {
            text.Append("- ").Append(view.ImageTag).Append(": ").Append(view.Authority)
                .Append(" Same target reference set; use it only to confirm construction, back/side details, true colour and any target piece it shows. ")
                .AppendLine("Do not treat it as a second product and do not invent pieces not shown in the target references.");
        }
        // The companion bullet names only visibleOutfit. An empty list means every companion falls
        // outside this crop.
        if (outfit is not null)
        {
            text.Append("- ").Append(outfit.ImageTag).Append(": ").Append(outfit.Authority)
                .Append(visibleOutfit.Count == 0 ? " No companion piece is inside this crop." : " Every listed item is a real product: ")
                .Append(visibleOutfit.Count == 0 ? "" : JoinItems(visibleOutfit))
                .Append(visibleOutfit.Count == 0 ? "" : ". Match their colours and shapes; no substitution, no extra garment.");
            // In lower-body crops, the upper-body wording depends on the crop kind. For other
            // framings, hidden companions are described as worn below the crop line.
            if (lowerBody)
            {
                text.Append(upperBodyVisible ? " The upper-body companions stay visible as worn above the waistband; the top edge cuts across the upper chest, so only the head and neck stay out of frame." : " Only lower-body and footwear pieces are visible; upper-body companions stay out of frame.");
                if (headlessCrop) text.Append(" Pieces worn on the head or neck are out of frame with the head; do not render them and never pull back to include them.");
            }
            else if (hasHiddenOutfit)
            {
                text.Append(" The companion pieces not named here are worn but fall below this crop; do not widen the frame to include them.");
            }
            text.AppendLine();
        }
        // An action image outranks the text ACTION line. In lower-body crops its head and framing
        // are excluded as well.
        if (action is not null)
        {
            text.Append("- ").Append(action.ImageTag).Append(": ")
                .Append(action.Authority)
                .Append(" Follow its body orientation, weight and hand position. ")
                .Append("This is the pose authority; if the ACTION line below differs, follow this reference. ")
                .Append(lowerBody ? "Ignore its identity, clothing, scene, light, gaze, expression and framing; its head and its crop are never inside this frame." : "Ignore its identity, clothing, scene, light, gaze and expression.")
                .AppendLine();
        }
        // A look image is pose evidence only, unless no action image exists; then the text ACTION
        // line stays the pose authority.
        if (look is not null)
        {
            text.Append("- ").Append(look.ImageTag).Append(": ")
                .Append(look.Authority)
                .Append(lowerBody ? " Treat its pose and outfit as evidence only; the ACTION line below is the pose authority unless an action reference is present; its head and its crop are never inside this frame." : " Treat its pose as evidence only; the ACTION line below is the pose authority unless an action reference is present.")
                .AppendLine();
        }
        // Lower-body crops show no hair or face, so the grooming board is explicitly ignored.
        // Otherwise it supplies colours only, and face and identity stay with the profile or
        // identity image.
        if (grooming is not null)
        {
            if (lowerBody)
            {
                text.Append("- ").Append(grooming.ImageTag)
                    .Append(": not visible in this lower-body crop; no head, face or hair is in frame; ignore this reference for this shot.")
                    .AppendLine();
            }
            else
            {
                text.Append("- ").Append(grooming.ImageTag).Append(": ")
                    .Append(grooming.Authority)
                    .Append(" Face-free colour board: use its hair and makeup colours with the saved direction below; ")
                    .Append("never its face, identity, clothing, body, scene or light. ")
                    .Append("Any grey or blank block over its head is privacy masking; never render it. ")
                    .Append(randomMode ? "Face and identity stay with the RANDOM IDENTITY profile; use this board only for makeup colours and the saved direction. " : "Face, identity and skin tone stay with " + identity!.ImageTag + "; use only its hair and makeup colours. ");
                // The saved grooming text is flattened to one line and cut to 700 characters by
                // Compact.
                if (hasGrooming)
                {
                    text.Append(" Saved grooming direction: ")
                        .Append(Compact(recipe.GroomingDescription, 700));
                }
                else
                {
                    text.Append(" No saved text direction: use its colour swatches with the identity's natural hair and makeup placement.");
                }
                text.AppendLine();
            }
        }
        // The background bullet wording depends on BackgroundKind. A RealScene plate is matched by
        // tone, gradient and light, and no seam may be added. Other plates are matched by
        // architecture and light, and their existing wall/floor junction is kept.
        text.Append("- ").Append(background.ImageTag).Append(": ").Append(background.Authority).Append(' ')
            .Append(StartSentence(recipe.BackgroundDescription))
            .Append(". It is the sole environment and light authority; match its ")
            .Append(recipe.BackgroundKind == StyleShootV2BackgroundKind.RealScene
                ? "tone, gradient and light"
                : "architecture, materials, light direction and colour temperature")
            .Append(" exactly. ")
            .Append(recipe.BackgroundKind == StyleShootV2BackgroundKind.RealScene
                ? "No new props, no colour cast, no text; do not add a wall/floor seam or horizon line, keep the plate's existing transition as shown."
                : "No new props, no colour cast, no text; keep the plate's existing wall/floor junction and horizon exactly as shown.")
            .AppendLine();
        if (detail is not null)
        {
            text.Append("- ").Append(detail.ImageTag).Append(": ")
                .Append(detail.Authority).Append(" Use it for construction, hardware or print, never as a second product.").AppendLine();
        }
        // Style photography evidence goes only into crops that show a person. Lower-body crops
        // rely on the fixed crop texts.
        if (!lowerBody)
        {
            AppendStylePhotography(text, recipe.StyleBrief, shot);
        }
        text.AppendLine();
        // Lower-body shots ignore the shot's Frame, Framing and most of its Camera. Frame, framing
        // and action come from LowerHalfCrop tables, and the camera keeps only a rewritten viewing
        // angle. Expression and gaze are written as not applicable.
        if (lowerBody)
        {
            text.Append("SHOT FRAME — ").Append(LowerBodyFrameText(recipe.LowerHalfCrop)).AppendLine(".");
            text.Append("ACTION — ").Append(actionText.Trim().TrimEnd('.')).AppendLine(".");
            text.Append("FRAMING — ").Append(LowerBodyFramingText(recipe.LowerHalfCrop)).AppendLine(".");
            text.Append("CAMERA — ").Append(LowerBodyCameraForShot(shot.Camera, recipe.LowerHalfCrop, shot.Number)).AppendLine(".");
            text.AppendLine("ACTION LOCK — match the lower-body stance, leg line and foot placement; keep the waistband, hem and shoes fully inside the crop; the upper body stays as worn; no head or face.");
            // Only the LowerBody crop runs down to the feet. If a look image exists, shoes are
            // taken from it; otherwise the prompt allows plain shoes, the one addition not shown
            // in the references.
            if (recipe.LowerHalfCrop == LowerHalfCrop.LowerBody)
            {
                text.AppendLine("FEET AND SHOES — this lower-body crop runs down to the feet: both feet and the shoes they wear stay fully inside the frame with a small margin below them; the legs are never cut at the ankle. " + (look is not null ? "Shoes come from " + look.ImageTag + " when it shows them; when it does not, the person wears " : "No supplied image shows footwear, so the person wears ") + "plain shoes that suit this outfit — the one thing this photograph adds that the references do not show. Never leave the feet bare and never crop the feet away.");
            }
            text.AppendLine("CAMERA LOCK — keep this lower-body camera height; do not pull back to include a head, chest or full body.");
            text.AppendLine("EXPRESSION — Not applicable; no head or face in frame.");
            text.AppendLine("GAZE — Not applicable; no head or face in frame.");
            text.AppendLine("PERFORMANCE LOCK — no head, face, hair, gaze or expression is in this shot; keep body proportions and skin tone; never render a head or face.");
        }
        else
        {
            // Other crops use the shot's own text. Each line is trimmed and loses trailing
            // periods, so exactly one period closes it.
            text.Append("SHOT FRAME — ").Append(shot.Frame.Trim().TrimEnd('.')).AppendLine(".");
            text.Append("ACTION — ").Append(actionText.Trim().TrimEnd('.')).AppendLine(".");
            // Example: "half-body shot; head about 18% of frame height" becomes "half-body shot",
            // then ". The visible body fills about 80-90% of the frame height, varying with camera
            // and pose; no feet."
            var frameClause = StripNumericScaleHint(shot.Framing);
            var fillClause = FrameFillClause(shot.Framing);
            text.Append("FRAMING — ").Append(frameClause);
            // FrameFillClause returns "" for framings it does not recognise; the line is then
            // closed with a bare period.
            if (fillClause.Length > 0)
            {
                text.Append(". ").Append(fillClause);
            }
            else
            {
                text.Append('.');
            }
            text.AppendLine();
            // Anything short of full body gets an explicit ban on zooming out to show shoes or the
            // floor.
            if (!fullBody)
            {
                text.AppendLine("FRAMING PRECEDENCE — the crop above is authoritative. Garments outside the crop, especially shoes or boots below the crop line, are worn but must stay out of frame; never zoom out to a full body, feet or floor to show them.");
            }
            text.Append("CAMERA — ").Append(shot.Camera.Trim().TrimEnd('.')).AppendLine(".");
            // Three ACTION LOCK variants. An action image wins when present. Full body locks legs
            // and feet. Narrower crops tell the model to ignore lower-leg or leg clauses in
            // ACTION, because those clauses would push the frame wider.
            if (action is not null)
            {
                text.AppendLine("ACTION LOCK — the action reference above is the pose authority; use the ACTION line only for details it does not show. Head angle and gaze follow GAZE.");
            }
            else if (fullBody)
            {
                text.AppendLine("ACTION LOCK — match stance, weight, hand/arm positions, legs and feet exactly; do not substitute a generic pose. Head angle and gaze follow GAZE.");
            }
            else
            {
                // Frames that reach to just above the knee keep knee and weight-shift clauses;
                // tighter crops also drop those.
                var distantFrame = (shot.Framing ?? "").Contains("seven-tenths", StringComparison.OrdinalIgnoreCase)
                    || (shot.Framing ?? "").Contains("above the knee", StringComparison.OrdinalIgnoreCase);
                text.AppendLine(distantFrame ? "ACTION LOCK — match stance, weight and hand/arm positions exactly; the lower legs and feet are out of frame, do not zoom out to show them; ignore any calf, ankle, foot, step, walking or floor clause in ACTION; do not substitute a generic pose. Head angle and gaze follow GAZE." : "ACTION LOCK — match stance, weight and hand/arm positions exactly; legs/feet are out of frame, do not zoom out to show them; ignore any knee, calf, leg-line, weight-shift, foot, step, walking or floor clause in ACTION; do not substitute a generic pose. Head angle and gaze follow GAZE.");
            }
            text.AppendLine("CAMERA LOCK — follow this angle and height exactly; do not copy a reference camera.");
            text.Append("EXPRESSION (face only; gaze follows GAZE) — ").Append(shot.Expression.Trim().TrimEnd('.')).AppendLine(".");
            text.Append("GAZE — ").Append(shot.Gaze.Trim().TrimEnd('.')).AppendLine(".");
            // Everything in this sentence after the semicolon depends on random mode and on
            // whether grooming comes from a separate board.
            text.Append("PERFORMANCE LOCK — GAZE overrides ACTION gaze and head direction; EXPRESSION is face-only; ");
            if (randomMode)
            {
                text.Append("same face and hair as the RANDOM IDENTITY profile")
                    .Append(grooming is null ? "; no new makeup or hairstyle." : "; makeup from " + grooming.ImageTag + " only.")
                    .AppendLine();
            }
            else
            {
                text.Append(grooming is null ? "same face, hair and makeup as " : "same face as ")
                    .Append(identity!.ImageTag)
                    .Append(grooming is null ? "; no new makeup or hairstyle." : "; hair and makeup from " + grooming.ImageTag + " only.")
                    .AppendLine();
            }
        }
        text.AppendLine();
        // The companion set is stated as identical across shots, even though each shot's bullet
        // names only its visible subset.
        text.Append("OUTFIT LOCK — ");
        if (outfit is not null)
        {
            text.Append("the outfit is the target plus the companion pieces named for this shot in REFERENCE ROLES. That list is only what this crop can show; the companion set is the same in every shot and never changes between shots. ");
        }
        else if (look is not null)
        {
            text.Append("the outfit is the target plus the outfit shown in the look reference; it is the same in every shot. ");
        }
        else
        {
            text.Append("the complete outfit in the target reference is the whole look; it is the same in every shot. ");
        }
        // Look roles are joined with "/". For example ["shoes","bag"] gives "Plus the shoes/bag
        // shown in the look reference. " Overridden roles tell the model which pieces of the look
        // not to copy.
        if (look is not null)
        {
            var suppliedRoles = recipe.LookSuppliedRoles;
            if (suppliedRoles is { Count: > 0 })
            {
                text.Append("Plus the ")
                    .Append(string.Join("/", suppliedRoles))
                    .Append(" shown in the look reference. ");
            }
            else
            {
                text.Append("Plus the remaining outfit shown in the look reference. ");
            }

            var overriddenRoles = recipe.LookOverriddenRoles;
            if (overriddenRoles is { Count: > 0 })
            {
                text.Append("Do not copy the look reference's ")
                    .Append(string.Join("/", overriddenRoles))
                    .Append("; use the target and companion images for those roles. ");
            }
        }
        text.AppendLine("Do not add any other garment, bag, hat, cap, headwear, jewellery or accessory.");
        if (lowerBody && !upperBodyVisible)
        {
            text.AppendLine("Only lower-body and footwear pieces are visible; upper-body companions stay out of frame.");
        }
        // Picks the outerwear layering clause or the general visibility clause, based on the
        // normalised target role.
        text.AppendLine(TargetVisibilityClause(recipe.TargetRole));
        text.AppendLine(TargetLengthClause);
        // The fit lock is recipe text appended after trimming, with no further processing.
        if (!string.IsNullOrWhiteSpace(recipe.ProductFitLock))
            text.AppendLine(recipe.ProductFitLock.Trim());
        // Headless crops get the stronger wording, which drops "still worn" because head and neck
        // pieces are out of frame. Otherwise the line appears only when some companion items went
        // unnamed.
        if (headlessCrop)
            text.AppendLine("OUTFIT CONTINUITY — the companion pieces not named in this shot are continuity for the look only: never a requirement to be visible, and never a reason to change the frame, the pose or the target's length.");
        else if (hasHiddenOutfit)
            text.AppendLine("OUTFIT CONTINUITY — the companion pieces not named in this shot are still worn; they are continuity for the look, not a requirement to be visible, and never a reason to change the frame, the pose or the target's length.");
        // Repeats the background rule as a lock. The seam wording splits on BackgroundKind the
        // same way as the background bullet.
        text.Append("BACKGROUND LOCK — ").Append(background.ImageTag).Append(" is the sole environment and light authority. ")
            .Append("Keep its exact tone, gradient and light; ")
            .AppendLine(recipe.BackgroundKind == StyleShootV2BackgroundKind.RealScene
                ? "no new props, no colour cast; do not add a wall/floor seam or horizon line; keep the plate's existing transition as shown."
                : "no new props, no colour cast; keep the plate's existing wall/floor junction and horizon exactly.");
        // Three identity lock variants, in the same order as the identity bullet: lower-body
        // body-only, random profile, identity image.
        if (lowerBody)
        {
            text.AppendLine("IDENTITY LOCK — body and skin tone only from " + identityTag + "; no head, face, hair, gaze or expression is rendered in this crop.");
        }
        else if (randomMode)
        {
            text.Append("IDENTITY LOCK — face only from the RANDOM IDENTITY profile")
                .Append(grooming is null ? "; hair also comes from the profile" : "; hair comes from the profile, makeup from " + grooming.ImageTag)
                .AppendLine(". Keep the same face; no beauty filter, no makeup amplification, no face slimming, no eye enlargement.");
        }
        else
        {
            text.Append("IDENTITY LOCK — ")
                .Append(grooming is null
                    ? "face and hair only from "
                    : "face only from ")
                .Append(identity!.ImageTag)
                .Append(grooming is null
                    ? ". Keep the same face; no beauty filter, no makeup amplification, no face slimming, no eye enlargement."
                    : ". Keep the same face; hair and makeup come from " + grooming.ImageTag + "; no beauty filter, no face slimming, no eye enlargement.")
                .AppendLine();
        }
        // The grooming lock depends on the crop, then on whether saved grooming text exists. In
        // random mode without a board, the profile's own hair and makeup are held constant
        // instead.
        if (grooming is not null)
        {
            text.AppendLine(lowerBody
                ? "GROOMING LOCK — not applicable; there is no face or hair in this crop."
                : hasGrooming
                    ? "GROOMING LOCK — apply the saved direction exactly; follow its blush, freckle and lip instructions, including when it says subtle or none; never invent freckles or a bare face; keep it identical in every shot."
                    : "GROOMING LOCK — no text recipe; use the board's colours with the identity's natural hair and makeup placement; keep it consistent in every shot.");
        }
        else if (randomMode && !lowerBody)
        {
            text.AppendLine("GROOMING LOCK — keep the RANDOM IDENTITY profile's hair and natural makeup identical in every shot.");
        }
        // The plate sets white balance; a style grade may change only contrast and saturation.
        text.Append("LIGHT — ").Append(background.ImageTag).Append(" is the sole light authority. ");
        text.Append("Match the plate's light direction, shadow quality and colour temperature exactly; apply any style colour grade only to contrast and saturation, never shift the plate's white balance; ");
        text.Append(showsShoes ? "only a soft contact shadow under the shoes; " : "no shoe or floor shadow; ");
        text.AppendLine("no second light, no relight, no colour cast.");
        // Product marks on every target image are protected explicitly, because OutputCleanupRule,
        // appended afterwards, removes logos and text in general.
        text.Append("PRODUCT MARKS — keep every genuine logo, print, embroidery and hardware visible on ").Append(targetTags);
        if (outfit is not null || look is not null) text.Append(" and on every listed outfit/look item that is inside the crop");
        text.AppendLine("; do not zoom out to show marks outside the crop; remove only added overlays. This overrides the final overlay rule for those marks.");
        // Negatives grow with the crop. Example, a studio half-body shot: "NEGATIVE — no feet, no
        // shoes, no boots, no floor, no full body, no added person, no extra garment, no collage."
        text.Append("NEGATIVE — ");
        if (lowerBody) text.Append(upperBodyVisible ? "no head, no face, no hair, no neck, no shoulders, no empty space above the body, " : "no head, no face, no neck, no chest, ");
        if (headlessCrop)
            text.Append("no headwear, ");
        else if (!fullBody && !lowerBody)
            text.Append("no feet, no shoes, no boots, no floor, no full body, ");
        text.Append(recipe.BackgroundKind == StyleShootV2BackgroundKind.RealScene ? "no extra person" : "no added person");
        text.AppendLine(", no extra garment, no collage.");
        // TrimEnd removes the final line break, so joining the cleanup rule adds only the
        // separator that Build counts.
        return text.ToString().TrimEnd();
    }

    // Removes a preset's numeric head-scale hint; the fill clause states the scale per framing class.
    static string StripNumericScaleHint(string framing) =>
        NumericScaleHint.Replace(framing ?? "", "").Trim().TrimEnd(';', ',', ' ', '.');

    /// <summary>
    /// Two alternatives, each optionally preceded by a semicolon: "head about N% of (the) frame
    /// height", with an optional range such as 15-18%, and "N-M% clear space above the hair".
    /// Matching ignores case. Stripping them leaves the per-class fill clause as the only statement
    /// of scale.
    /// </summary>
    static readonly Regex NumericScaleHint = new(
        @"(?:\s*;?\s*head about\s+[0-9.]+\s*(?:-\s*[0-9.]+\s*)?%\s+of\s+(?:the\s+)?frame height|\s*;?\s*[0-9]+(?:\.[0-9]+)?\s*-\s*[0-9]+(?:\.[0-9]+)?%\s+clear space above the hair)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Full-body test by case-insensitive substring; a null framing counts as empty.
    /// </summary>
    static bool IsFullBodyFraming(string framing) =>
        (framing ?? "").Contains("full body", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("head to feet", StringComparison.OrdinalIgnoreCase);

    static bool IsHalfBodyFraming(string framing) =>
        (framing ?? "").Contains("half-body", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("half body", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Upper-body framings count as short here too. So when the recipe sets a LowerHalfCrop, an
    /// upper-body shot is also rendered as the headless lower-body crop.
    /// </summary>
    static bool IsShortBodyFraming(string framing) =>
        (framing ?? "").Contains("three-quarter", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("mid-calf", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("seven-tenths", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("above the knee", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("upper-body", StringComparison.OrdinalIgnoreCase)
        || (framing ?? "").Contains("upper body", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first matching class wins, so order matters. "three-quarter, above the knee" takes the
    /// knee-length branch. "mid-thigh" and "close-up" are recognised here, but not by the framing
    /// flags above.
    /// </summary>
    static string FrameFillClause(string framing)
    {
        var lower = (framing ?? "").ToLowerInvariant();
        if (lower.Contains("full body") || lower.Contains("head to feet"))
        {
            return "Keep the complete person inside the frame with the head and shoes uncropped; the person fills about 80-92% of the frame height, varying with camera and pose. Do not force the same scale in every shot.";
        }
        if (lower.Contains("seven-tenths") || lower.Contains("above the knee"))
        {
            return "The frame runs from the top of the head to just above the kneecaps; the visible body fills the frame, with a small margin above the hair only.";
        }
        if (lower.Contains("three-quarter") || lower.Contains("mid-calf"))
        {
            return "The visible body fills about 80-90% of the frame height, varying with camera and pose; no feet.";
        }
        if (lower.Contains("half-body") || lower.Contains("half body") || lower.Contains("mid-thigh"))
        {
            return "The visible body fills about 80-90% of the frame height, varying with camera and pose; no feet.";
        }
        if (lower.Contains("upper-body") || lower.Contains("close-up"))
        {
            return "The visible subject fills about 80-90% of the frame height, varying with camera and pose.";
        }
        return "";
    }

    // Clauses about the head, face, hair, headwear or gaze; dropped from lower-body actions.
    static readonly Regex HeadLevelClause = new(
        @"\b(head|heads|face|faces|facial|hair|hat|hats|cap|caps|beanie|beanies|chin|eye|eyes|eyebrow|eyebrows|mouth|lip|lips|neck|collar|look|looks|looking|gaze|gazing|glance|glancing|smile|smiles|smiling|laugh|laughing|grin|grinning|expression|wink|pouting|pout|kiss|kissing|selfie|phone)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Turn-away clauses; dropped from lower-body actions.
    static readonly Regex BodyTurnClause = new(
        @"\b(turn(ed|s|ing)?\s+(90|all\s+the\s+way|away|around|to\s+the\s+side)|turned\s+\d+\s+degrees|away\s+from\s+the\s+(camera|lens)|back\s+to\s+the\s+(camera|lens)|facing\s+away|in\s+profile|profile\s+view|over\s+the\s+shoulder|looking\s+back|walk(s|ing)?\s+away|(stepping|striding)\s+away)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Decides whether the stripped ACTION text already carries a stance; when it does not,
    // a rotating stance is prepended.
    static readonly Regex HasStanceClause = new(
        @"\b(leg|legs|knee|knees|foot|feet|step|steps|stride|strid\w+|walk\w*|stand\w*|weight|heel|heels|toe|toes)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Rotated by shot number in LowerBodyActionForShot: shot 1 uses the first entry, shot 4 the
    /// fourth, shot 5 wraps back to the first.
    /// </summary>
    static readonly string[] LowerBodyStances =
    {
        "standing with weight on one leg, the other knee soft, one foot slightly forward",
        "standing with feet shoulder-width apart, weight even",
        "standing with one foot forward and the back heel lifted",
        "standing with the knees relaxed, toes turned slightly out"
    };

    /// <summary>
    /// Splits on commas and semicolons, drops clauses with leg or foot words, and rejoins with ",
    /// ". Example: "hand in pocket, stepping forward; looking left" becomes "hand in pocket,
    /// looking left". If nothing survives, a generic upper-body pose is used.
    /// </summary>
    static string UpperBodyActionForCrop(string action)
    {
        var kept = (action ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(clause => !HasLowerBodyActionWord(clause))
            .ToArray();
        var text = string.Join(", ", kept).Trim().TrimEnd('.');
        return text.Length > 0 ? text : "standing with a relaxed upper-body pose and hands naturally placed";
    }

    /// <summary>
    /// Matching is by plain substring after lowercasing, so a clause with a longer word containing
    /// one of these, such as "elegant" containing "leg", is also dropped.
    /// </summary>
    static bool HasLowerBodyActionWord(string clause)
    {
        var text = (clause ?? "").ToLowerInvariant();
        return new[]
        {
            "knee", "calf", "leg", "legs", "foot", "feet", "step", "walk", "floor",
            "thigh", "ankle", "shoe", "shoes", "boot", "boots", "heel", "toe"
        }.Any(word => text.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>
    /// The default arm covers every crop other than LowerBody and Footwear. None never reaches
    /// here, because lowerBody requires a crop other than None.
    /// </summary>
    static string LowerBodyFrameText(LowerHalfCrop crop) => crop switch
    {
        LowerHalfCrop.LowerBody => "lower-body crop worn on the person, with the head out of frame: the top edge cuts across the upper chest just below the shoulders, so the upper garment runs off the top edge — no head, hair, neck or shoulders inside the frame and no empty space above the body; the frame runs down to the feet and past them; the torso, upper garments and arms stay visible as worn; no head or face; the garment's full length and hem, together with both feet and the shoes they wear, fully inside the frame; never cut the legs at the ankle",
        LowerHalfCrop.Footwear => "footwear crop from the knee or ankle down to the soles; both shoes or boots fully inside the frame, with upper, sole and heel visible; no head, face, torso, hips or hands",
        _ => "lower-body crop from the waistband down to the shoes, worn on the person, with the head out of frame: the top edge cuts across the upper chest just below the shoulders, so the upper garment runs off the top edge — no head, hair, neck or shoulders inside the frame and no empty space above the body; the frame runs down to the shoes; the torso, upper garments and arms stay visible as worn; no head or face; both shoes fully inside the frame"
    };

    static string LowerBodyFramingText(LowerHalfCrop crop) => crop switch
    {
        LowerHalfCrop.LowerBody => "lower-body crop; the top edge cuts across the upper chest so the upper garment runs off the top of the frame, with no neck, no hair and no empty space above the body; the body fills the frame top to bottom; the garment's full length and hem, together with both feet and the shoes, fully inside the frame; never crop at the knee and never cut the legs at the ankle; no head or face",
        LowerHalfCrop.Footwear => "footwear crop; both shoes fully inside the frame with a small margin; the footwear occupies about 65-75% of the frame height, centered; upper, sole and heel visible; no head, face, torso, hips or hands",
        _ => "lower-body crop from the waistband to the shoes; the top edge cuts across the upper chest so the upper garment runs off the top of the frame, with no neck, no hair and no empty space above the body; the body fills the frame top to bottom; both shoes fully inside the frame; no head or face"
    };

    /// <summary>
    /// Each text holds a stance, then everything from the first semicolon onward, which
    /// LowerBodyActionForShot reuses as the fixed crop tail.
    /// </summary>
    static string LowerBodyActionText(LowerHalfCrop crop) => crop switch
    {
        LowerHalfCrop.LowerBody => "standing with weight on one leg, the other knee soft, one foot slightly forward; keep the waistband, hem and both shoes fully inside the crop; the upper body stays as worn; no head or face",
        LowerHalfCrop.Footwear => "standing with both feet planted, one foot slightly forward, weight centered; keep both shoes fully inside the crop; no head, face or upper-body performance",
        _ => "standing with weight on one leg, one foot slightly forward; keep the waistband and both shoes fully inside the crop; the upper body stays as worn; no head or face"
    };

    /// <summary>
    /// Footwear crops always use their fixed text. Other crops keep only the shot's action clauses
    /// that match neither head-level nor body-turn words, then add the fixed tail from the first
    /// semicolon of the crop text.
    /// </summary>
    static string LowerBodyActionForShot(string action, LowerHalfCrop crop, int shotNumber)
    {
        var text = LowerBodyActionText(crop);
        if (crop == LowerHalfCrop.Footwear) return text;
        var turnIndex = text.IndexOf(';');
        var footwearClause = turnIndex >= 0 ? text[turnIndex..] : "";
        // Head-level clauses (including headwear) and body turns are dropped from the shot's action.
        var kept = (action ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(clause => !HeadLevelClause.IsMatch(clause) && !BodyTurnClause.IsMatch(clause))
            .ToArray();
        var stripped = string.Join(", ", kept).Trim().TrimEnd('.');
        // Without a leg, foot or stance word, a rotating stance is put in front. Example, shot 3
        // with "hands in pockets, looking over the shoulder": the second clause is dropped,
        // leaving "standing with one foot forward and the back heel lifted, hands in pockets" plus
        // the tail.
        if (!HasStanceClause.IsMatch(stripped))
        {
            // Masking the sign bit keeps the index non-negative for shot numbers of zero or below:
            // shot 0 gives int.MaxValue % 4 = 3, the last stance.
            var stance = LowerBodyStances[((shotNumber - 1) & int.MaxValue) % LowerBodyStances.Length];
            // When the stripped action is empty, the join leaves "stance, "; Trim and TrimEnd(',')
            // reduce it to the stance alone.
            stripped = string.Join(", ", new[] { stance, stripped })
                .Replace(", ,", ",")
                .Trim()
                .TrimEnd(',');
        }
        return stripped.Length > 0 ? stripped + footwearClause : text;
    }

    /// <summary>
    /// Keeps only the text before the first colon or semicolon and removes low/high/eye-level angle
    /// words. Views from behind or the side become frontal on even shots and three-quarter on odd
    /// shots. The result is capitalised and the fixed crop camera tail is appended.
    /// </summary>
    static string LowerBodyCameraForShot(string camera, LowerHalfCrop crop, int shotNumber)
    {
        var baseTail = LowerBodyCameraText(crop);
        // Example: "Low angle, from the side: 35mm" becomes "Low angle, from the side", then,
        // after the angle words and edge commas are removed, "from the side". On shot 2 that
        // becomes "Frontal, camera at chest or waist height, …".
        var angle = (camera ?? "").Split(new[] { ':', ';' })[0].Trim();
        angle = Regex.Replace(
            angle,
            @"\b((slightly\s+)?(low|high)\s+angle|eye[- ]level)\b",
            "",
            RegexOptions.IgnoreCase).Trim().Trim(',', '.').Trim();
        var lower = angle.ToLowerInvariant();
        if (lower.Contains("behind") || lower.Contains("back")
            || lower.Contains("profile") || lower.Contains("side")
            || lower.Contains("away"))
        {
            angle = shotNumber % 2 == 0 ? "Frontal" : "Three-quarter, 40 degrees off the frontal axis";
        }
        return angle.Length > 0
            ? char.ToUpperInvariant(angle[0]) + angle[1..] + ", " + baseTail
            : baseTail;
    }

    /// <summary>
    /// Uses LowerBodyFrameLint's classification, so visibility filtering and the headless flag
    /// agree with it.
    /// </summary>
    static bool IsWornOnHeadOrNeck(string item)
    {
        return LowerBodyFrameLint.IsWornOnHeadOrNeck(item);
    }

    static string LowerBodyCameraText(LowerHalfCrop crop) => crop switch
    {
        LowerHalfCrop.LowerBody => "camera at chest or waist height, level; the whole garment from waistband to hem fully visible together with the shoes; the shoulders and neck stay above the top edge",
        LowerHalfCrop.Footwear => "camera at knee or ankle height, level or slightly downward; both shoes fully visible",
        _ => "camera at chest or waist height, level; waistband and shoes fully visible; the shoulders and neck stay above the top edge"
    };

    /// <summary>
    /// The role is normalised before comparison, so only the normalised value "OUTERWEAR" selects
    /// the layering clause.
    /// </summary>
    static string TargetVisibilityClause(string targetRole)
    {
        // An outerwear target stays the outermost layer; companion tops go underneath it.
        if (StyleShootV2TargetRole.Normalize(targetRole) == "OUTERWEAR")
            return "TARGET LAYER — keep the target outermost and as fully visible as this crop allows; wear companion tops (including look-supplied tops) underneath, never over it; do not zoom out beyond the crop to show more of it; if a pose hides the visible part, change the pose; this overrides ACTION/ACTION LOCK and any look/action-reference pose.";
        return "TARGET VISIBILITY — keep the target's visible portion uncovered; companions must never cover it; do not zoom out beyond the crop to show more; this overrides ACTION/ACTION LOCK and any look/action-reference pose if they hide it.";
    }

    // Every shot names only the companion items its crop can show: when the recorded roles match
    // the items they filter by the shot's crop class; lower-body crops drop head and neck pieces.
    static IReadOnlyList<string> VisibleOutfitItems(StyleShootV2Recipe recipe, string framing, bool fullBody, bool lowerBody)
    {
        // Empty item lists are returned as they are. The crop class decides which recorded roles
        // may appear: a footwear-only crop maps to LowerBody, other lower-body and full-body shots
        // to Everything, and any other framing to its CropClass.
        var items = recipe.OutfitItems;
        var roles = recipe.OutfitRoles;
        if (items.Count == 0)
            return items;
        var crop = lowerBody
            ? recipe.LowerHalfCrop == LowerHalfCrop.Footwear ? OutfitCrop.LowerBody : OutfitCrop.Everything
            : fullBody ? OutfitCrop.Everything : CropClass(framing);
        // Roles are used only when there is exactly one per item. Otherwise no role filtering
        // happens, because roles could not be matched to items by index.
        var rolesKnown = roles is { Count: var count } && count == items.Count;
        var entries = items.Select((item, index) => (Item: item, Index: index))
            .Where(entry => !lowerBody || !IsWornOnHeadOrNeck(entry.Item))
            .Where(entry => !rolesKnown || crop == OutfitCrop.Everything || RoleInCrop(roles![entry.Index], crop))
            .Select(entry => entry.Item)
            .ToArray();
        // If filtering removes everything, all items are named, so the prompt still lists the
        // outfit. The exception is a lower-body crop where every item is a head or neck piece;
        // then nothing is named. Example: tee/jeans/sneakers with roles upper/lower/footwear in a
        // half-body frame give tee and jeans.
        if (entries.Length > 0)
            return entries;
        return lowerBody && items.All(IsWornOnHeadOrNeck) ? Array.Empty<string>() : items;
    }

    enum OutfitCrop { Everything, MidCrop, TightCrop, LowerBody }

    /// <summary>
    /// Tight crops are tested first, so "upper-body, to the waist" is TightCrop even if a mid-crop
    /// phrase also appears. Unrecognised framings count as Everything.
    /// </summary>
    static OutfitCrop CropClass(string framing)
    {
        var lower = (framing ?? "").ToLowerInvariant();
        if (lower.Contains("upper-body") || lower.Contains("close-up") || lower.Contains("to the waist"))
            return OutfitCrop.TightCrop;
        if (lower.Contains("three-quarter") || lower.Contains("mid-calf") || lower.Contains("seven-tenths")
            || lower.Contains("above the knee") || lower.Contains("half-body") || lower.Contains("half body")
            || lower.Contains("mid-thigh"))
            return OutfitCrop.MidCrop;
        return OutfitCrop.Everything;
    }

    /// <summary>
    /// Roles are trimmed and lowercased. Footwear appears only in Everything and LowerBody crops.
    /// Lower garments are excluded only from tight crops. Any other role, including blank or
    /// unknown ones, is excluded only from LowerBody crops.
    /// </summary>
    static bool RoleInCrop(string role, OutfitCrop crop) => (role ?? "").Trim().ToLowerInvariant() switch
    {
        "footwear" => crop == OutfitCrop.Everything || crop == OutfitCrop.LowerBody,
        "lower" => crop != OutfitCrop.TightCrop,
        _ => crop != OutfitCrop.LowerBody,
    };

    /// <summary>
    /// Collects up to three evidence parts: capture feel, camera signature and photography traits.
    /// The header is written only when at least one part exists, so an empty brief adds nothing.
    /// </summary>
    static void AppendStylePhotography(StringBuilder text, StylePhotoBrief? brief, StyleShootV2Shot shot)
    {
        if (brief is null) return;
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(brief.Photography))
            parts.Add("Capture feel only (never its location or wardrobe): " + Compact(brief.Photography, 260));
        var camera = CameraSignatureText(brief.CameraSignature, shot);
        if (camera.Length > 0) parts.Add("Camera signature: " + Compact(camera, 240));
        // At most three traits survive: non-blank ones that pass IsPhotographyTrait, each cut to
        // 120 characters.
        var traits = brief.Traits?
            .Where(trait => !string.IsNullOrWhiteSpace(trait))
            .Where(IsPhotographyTrait)
            .Take(3)
            .Select(trait => Compact(trait, 120))
            .ToArray();
        if (traits is { Length: > 0 }) parts.Add("Recurring photography/mood evidence: " + string.Join("; ", traits));
        if (parts.Count == 0) return;
        text.AppendLine("STYLE PHOTOGRAPHY — saved style evidence for lens, capture feel and colour grade only. Never import its clothing, fabric, props, location, pose, expression or motion into this shot. SHOT FRAME and CAMERA below are authoritative; ignore any saved distance, height or framing that conflicts with them or with the background plate's light:");
        foreach (var part in parts) text.AppendLine("- " + part);
    }

    // Only camera-feel traits are restated into prompts; wardrobe, pose and scene traits are skipped.
    static bool IsPhotographyTrait(string trait)
    {
        // The trait is lowercased, then rejected if any keyword appears in it as an ordinal
        // substring, including inside a longer word. Blank traits are rejected as well.
        var text = (trait ?? "").ToLowerInvariant();
        if (text.Length == 0) return false;
        return !new[] { "面料", "材质", "廓形", "版型", "外层", "内搭", "上衣", "裤", "裙", "鞋", "靴", "包",
            "帽", "袖", "领", "拉链", "纽扣", "尼龙", "棉", "皮革", "牛仔", "针织", "卫衣", "夹克", "大衣", "羽绒", "配饰", "项链",
            "动作", "姿势", "走路", "转身", "回头", "迈步", "插兜", "背景", "场景", "街", "室内", "室外", "道具",
            "fabric", "material", "silhouette", "outerwear", "jacket", "coat", "hoodie", "sweatshirt",
            "cardigan", "pants", "trousers", "skirt", "dress", "shoes", "boots", "bag", "hat", "cap",
            "sleeve", "collar", "zipper", "nylon", "cotton", "leather", "denim", "knit", "accessory", "necklace",
            "pose", "posing", "walking", "turning", "stride", "background", "street", "prop" }
            .Any(word => text.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds "label=value" pairs joined with ", ". The full-body test here looks at Frame and
    /// Framing together. Shooting distance is included only for full-body shots whose distance
    /// reads as full or wide and not close, so a distant capture cannot widen a tighter crop.
    /// </summary>
    static string CameraSignatureText(StyleCameraSignature? signature, StyleShootV2Shot shot)
    {
        if (signature is null) return "";
        var parts = new List<string>();
        var crop = shot.Frame + " " + shot.Framing;
        var fullBody = crop.Contains("full body", StringComparison.OrdinalIgnoreCase)
            || crop.Contains("head to feet", StringComparison.OrdinalIgnoreCase);
        Add("medium", signature.Medium);
        // A low- or high-angle frame is authored: the capture's height must not
        // override it, or every signatured run flattens the angle variety.
        if (!shot.Camera.Contains("low angle", StringComparison.OrdinalIgnoreCase)
            && !shot.Camera.Contains("high angle", StringComparison.OrdinalIgnoreCase))
            Add("camera height", signature.CameraHeight);
        var distance = signature.ShootingDistance;
        var close = (distance ?? "").Contains("close", StringComparison.OrdinalIgnoreCase)
            || (distance ?? "").Contains("近景", StringComparison.Ordinal);
        var distant = (distance ?? "").Contains("full", StringComparison.OrdinalIgnoreCase)
            || (distance ?? "").Contains("全身", StringComparison.Ordinal)
            || (distance ?? "").Contains("wide", StringComparison.OrdinalIgnoreCase)
            || (distance ?? "").Contains("远景", StringComparison.Ordinal);
        // Example: distance "wide full-length" in a full-body frame is kept; "close, full" is
        // dropped because it also reads as close.
        if (fullBody && !close && distant) Add("shooting distance", distance);
        Add("depth of field", signature.DepthOfField);
        Add("highlight handling", signature.HighlightHandling);
        Add("handheld", signature.Handheld);
        Add("flash", signature.Flash);
        return string.Join(", ", parts);

        // Skips blank values and the literal "unknown" (any case), and trims what it keeps.
        void Add(string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), "unknown", StringComparison.OrdinalIgnoreCase))
                parts.Add(label + "=" + value.Trim());
        }
    }

    /// <summary>
    /// Flattens line breaks to spaces, then truncates long text to maxLength - 1 characters plus an
    /// ellipsis, so the result is exactly maxLength. Example: 900 characters with limit 700 give
    /// 699 characters plus "…". Math.Max keeps at least one character for limits of 1 or less.
    /// </summary>
    static string Compact(string? value, int maxLength)
    {
        var text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= maxLength ? text : text[..Math.Max(1, maxLength - 1)] + "…";
    }

    /// <summary>
    /// Trims, drops trailing periods and capitalises the first character; empty input comes back
    /// empty.
    /// </summary>
    static string StartSentence(string value)
    {
        var text = value.Trim().TrimEnd('.');
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Blank items are skipped in the join. The placeholder text is returned only for an empty
    /// list.
    /// </summary>
    static string JoinItems(IReadOnlyList<string> items)
    {
        if (items.Count == 0) return "the saved companion pieces shown in the outfit reference";
        return string.Join(", ", items.Where(item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// The prefix match is exact and case-sensitive. After it, leading spaces, dashes and hyphens
    /// are also removed, so "RANDOM IDENTITY — tall, short dark hair" yields "tall, short dark
    /// hair".
    /// </summary>
    static string RandomProfileBody(string? profile)
    {
        var text = (profile ?? "").Trim();
        const string prefix = "RANDOM IDENTITY —";
        return text.StartsWith(prefix, StringComparison.Ordinal)
            ? text[prefix.Length..].TrimStart(' ', '—', '-').Trim()
            : text;
    }
}
