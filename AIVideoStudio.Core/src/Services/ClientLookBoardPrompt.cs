/*
 * Assembles the English text prompt for an image-generation request that renders one 9:16 fashion
 * styling board, with a full-length model wearing a locked target product and a side column of
 * product cutouts. Build chooses a rule block by target scope and wearing role. It then appends
 * sections in a fixed order: action, product lock, scope locks, saved companions, style-input
 * overrides, photographic and capture locks, model identity, target facts, saved style brief,
 * grooming, gender and a closing format override. ImageOrder and TargetFacts produce the matching
 * image-position text. All three share one numbering rule: a model reference takes image 1 and the
 * target images follow it. The only state is the constant rule text and two variants derived from
 * it at type initialization.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Client-facing board prompt. It is intentionally not the captured LookBoard app
/// contract: the target products remain locked while each model's full look and
/// editorial layout are authored from the saved brief.
/// </summary>
public static class ClientLookBoardPrompt
{
    /// <summary>
    /// Base rule block, used for every scope except UPPER. UpperBoardRules and OuterwearBoardRules
    /// are built from this exact text by ordinal Replace calls, so rewording the sentences they
    /// search for would make those Replace calls silently do nothing.
    /// </summary>
    private const string BoardRules =
@"Create a premium fashion brand styling editorial board, 9:16 vertical portrait.
Compose for the tall 9:16 frame: full head, complete lower body and the complete outfit inside the frame, with generous vertical breathing room; do not fall back to a square or 3:4 crop.
Use the supplied original target product images as the sole target product references. The assigned style describes which item is the target. Preserve its visible color, pattern, collar/neckline, openings, sleeves, pockets, panels, proportions, trims and logo placement. Do not reinterpret the target to fit the style. Its category, wearing/use role and layer position are locked; do not demote it to an inner layer or a secondary filler. Other items/accessories in a wear reference are not locked. Unseen construction or fiber composition must not be invented as target facts.
Independently style a complete, sophisticated, wearable outfit around the target and the assigned aesthetic. Choose detailed companion pieces with specific silhouettes, lengths, colors, material appearances, patterns, construction details and natural wearing relationships. Make the layering, upper/lower volume, color balance, shoes, bag and meaningful accessories intentional. Do not follow a fixed item count or add decorative items just to fill space. Do not reduce the result to a minimal generic outfit.
The model wearing the complete look is the dominant visual subject, about 68–72% of the composition; smaller matching product cutouts are secondary. Show an adult person full length with natural skin texture, realistic anatomy, style-appropriate makeup, believable style-appropriate hair and an unforced fashion pose. Preserve the target product clearly. All cutouts must correspond to what the model actually wears or carries, including the target product. Show each distinct item in exactly one cutout panel: the model wearing the target plus one target cutout is correct, but never add a second cutout of the same target product or repeat the same companion as another cutout. Carry at most one bag in total: choose one shoulder bag, tote, crossbody or handheld bag, never two bags in one look, and never show the same bag twice.
Design the board's typography, spacing, rhythm and small editorial accents specifically for the assigned style. The photographic background, environment and light are locked to the style reference and the saved photography direction; do not redesign them. Avoid repeating one rigid template. Keep generous breathing room; no giant item cutouts, crowded grids or distracting props. Add a concise Chinese LOOK title and legible brief Chinese item captions. Make it feel like a cohesive commercial fashion editorial, not a catalog collage. The side product column is mandatory: show one clearly visible cutout for every distinct worn or carried item, each with its brief Chinese caption, even when the background is a clean seamless studio; a model-only photograph without that column is not a valid board.

STYLE-LED HAIR, MAKEUP AND HUMAN PRESENCE
Treat hair, makeup, expression and body attitude as designed parts of THIS look, led by the assigned style name, style character and actual product cues. Choose one clear executable grooming direction: hair length, parting, shape, volume and arrangement; skin-finish treatment, eyebrows, eye-makeup intensity, blush tone/placement and lip tone/finish. Make the important choices visibly support this outfit. If the saved style gives no grooming details, infer coherent grooming from its actual aesthetic rather than falling back to a standard glamorous face or hairstyle. Never force minimal makeup, heavy makeup, slick hair or the same long center-parted hair onto every style.
Product and wear references establish product truth, not model identity. If an explicit model-identity reference is separately provided, preserve recognizable facial identity and hair color only; hairstyle length, volume, cut, texture, parting and makeup follow one concrete authored grooming direction. Replace the identity image's current hairstyle rather than defaulting to its length, parting or texture; do not copy a source model's face or grooming simply because they appear in a product reference. When a product or wear reference shows another person, that person is fit context only: never copy, blend, average or substitute their face, skin tone or hair color. Hair must not obscure defining product details.

LIVING MODEL PHOTOGRAPHY
Depict a real adult person photographed wearing this exact outfit. At normal full-body photographic viewing scale, retain plausible skin texture, subtle skin-tone variation and controlled natural highlights. Light professional retouching is allowed, but no uniform waxy smoothing or exaggerated pores, blemishes or aging. Makeup sits on skin; lips retain natural texture and eyes have restrained catchlights consistent with the scene's light. Hair realism comes from coherent root-to-tip flow, believable grouped locks, density, depth and restrained highlights within the chosen hairstyle. Preserve a clean, intentional overall silhouette and parting consistent with this aesthetic. Do not add flyaways as a universal realism effect.
Choose one specific emotional intention and a clear gaze target coherent with this aesthetic and scene. Show the intention through credible eyes and subtle cheek/mouth muscle response, not a generic empty gaze, staged pout or rigid smile. Keep a stable weight-bearing stance, credible hand contact and relaxed physical balance appropriate to the chosen pose. Preserve normal adult anatomy and flattering proportions, full head and complete lower body where the look includes it, and readable defining product details.
Person, products and scene share coherent light direction, exposure, cast shadows and contact shadows. Fabrics have credible drape, tension and folds; feet meet the ground. Avoid glassy eyes, rigid smiles, exaggerated anatomy, floating poses, pasted-in subject lighting and plastic skin, hair or fabric. Do not fake authenticity with blur, noise, dirty styling or degraded quality.

WORN-ITEM AND PRODUCT-DISPLAY CONSISTENCY
Resolve one coherent complete outfit before composing the model photograph and secondary product display. Every displayed product must be the same item actually worn or carried by the model; do not include optional decorative accessories merely to fill the board. Match the target product and each companion item's visible silhouette, color, pattern, construction and hardware across both representations. Do not show a close-enough generic substitute or silently add product-panel features to the worn outfit. Preserve target-product truth from the supplied original sources. For independently chosen companion items, use a single consistent design in both views. In a mirror selfie the mirror may flip the scene, but the target product's text, print, logos and hardware must stay readable and match the target source images; never mirror the target artwork.
Occluded details are uncertain, not proof of absence: do not infer that a belt, buckle or other detail is absent merely because a jacket covers it. Do not invent hidden target-product details. Keep companion-item descriptions and cutouts to supported, coherent design choices; omit unsupported optional details rather than fabricating them. Use brief factual Chinese item captions that describe the displayed item without unsupported material or construction claims. Keep the model dominant and the editorial layout spacious; no forced product count or decorative filler.

REFERENCE CONTENT ISOLATION — highest priority
The style reference images are evidence for product silhouette, proportion, palette, photography and mood only. Never reproduce any text, letters, numbers, logos, brand names, icons, badges, labels, captions, size charts, feature callouts, price tags, packaging, product cutout rows, borders, graphic panels or advertising layout from those references. Do not place a reference image or any cropped part of it into the output. Do not copy reference typography or promotional graphics. Compose a fresh clean layout on the locked style environment; do not invent a different studio, backdrop or location. Product cutouts must depict the actual pieces worn or carried in this board: draw the target's cutout from the supplied target product images and each companion's cutout from the authored companion description, never lift or crop a cutout from a style reference.";

    /// <summary>
    /// Exposes only the base rules. It does not return the UPPER or OUTERWEAR variants that Build
    /// may choose.
    /// </summary>
    public static string BoardLayoutContract => BoardRules;

    // In board mode (product + model within one frame) the composition
    // direction words must go: the photography direction owns the product + model
    // shot (device, lens, lighting, framing), while a separate system contract
    // owns the editorial composition. Both are generated from the same brief, so
    // stripping framing words avoids conflicting instructions and hard-retired
    // close-up phrasing leaking into fresh generation.
    private static string PhotographyWithoutFraming(string text)
    {
        // Build calls this only when Photography is non-blank, so the empty-string branch matters
        // only for other callers.
        if (string.IsNullOrWhiteSpace(text)) return "";
        // The \b anchors restrict the matches to whole phrases, and IgnoreCase lets "Medium full"
        // and "CLOSE-UP" match too. For example, "waist-up shot, soft light" becomes "full-body
        // shot, soft light", while "head-to-toe" is also rewritten to the same term.
        var t = Regex.Replace(text, @"\b(medium[- ]full|3/4|three[- ]quarter|close[- ]up|waist[- ]up|head[- ]to[- ]toe)\b", "full-body", RegexOptions.IgnoreCase);
        // This pass has no word boundaries and covers Chinese-language framing terms. It also
        // catches any "3/4" the first pass skipped because a digit or letter touched it, so "13/4"
        // becomes "1" followed by the replacement term.
        t = Regex.Replace(t, "(半身|特写|3/4)", "全身");
        // Trim runs after both replacements, so leading or trailing whitespace in the saved text
        // never reaches the prompt line.
        return t.Trim();
    }

    /// <summary>
    /// Returns the full prompt as newline-separated sections. brief, brief.Summary and targetFacts
    /// must be non-null because Trim is called on them unconditionally. If action is supplied, all
    /// six of its pose fields must be non-null as well. Optional parameters left at their defaults
    /// drop their sections entirely.
    /// </summary>
    public static string Build(
        StylePhotoBrief brief,
        string targetFacts,
        bool hasModelReference,
        string gender,
        bool targetIdentityMasked = false,
        bool hasStyleReference = false,
        string targetScope = null,
        bool styleReferenceIsBackgroundBand = false,
        CaptureLook? capture = null,
        int companionStyleReferenceCount = 0,
        bool upperCompanionPlate = false,
        string targetWearingRole = null,
        string baseLayer = null,
        ActionDirection action = null,
        bool hasGroomingReference = false,
        System.Collections.Generic.IReadOnlyList<string> savedCompanions = null)
    {
        // Every section is appended to this builder in the order shown below, and the model reads
        // that order as written.
        var sb = new StringBuilder();
        // The normalized scope drives three choices further down: which rule block is used,
        // whether the companion and scope locks are written, and which scope sentence is chosen.
        // The checks below compare it only against "AUTO", "UPPER", "LOWER", "FULL_BODY" and
        // "SET".
        var normalizedScope = BoardStyleScope.Normalize(targetScope);
        // The resolved wearing role matters only when the scope is UPPER, where "OUTERWEAR"
        // switches to the outerwear rules, the outerwear scope sentence and the base-layer line.
        var wearingRole = TargetWearingRole.ForScope(normalizedScope, targetWearingRole);
        // UPPER with OUTERWEAR selects OuterwearBoardRules, and UPPER with any other role selects
        // UpperBoardRules. Every other scope, AUTO included, uses the unmodified BoardRules.
        var rules = normalizedScope == "UPPER"
            ? (wearingRole == "OUTERWEAR" ? OuterwearBoardRules : UpperBoardRules)
            : BoardRules;
        // This clause is spliced into both masked-plate sentences below, so an outerwear target
        // always gets a base-top instruction instead of an only-upper-garment one.
        var maskUpperGuidance = wearingRole == "OUTERWEAR"
            ? "the target is the only outerwear and one simple base top sits underneath it"
            : "the target is the only upper garment";
        // The chosen rule block always opens the prompt, passed through the capture policy
        // together with the optional capture look.
        sb.AppendLine(CaptureLookPolicy.ApplyBoardRules(rules, capture));
        // The action section comes before PRODUCT LOCK, so the pose wording is read before any
        // product or scene constraint.
        if (action is not null)
        {
            // §20.10: the saved style's body action leads, ahead of generic poses.
            sb.AppendLine();
            // A blank line separates this header from the rule block, and the action text follows
            // directly with no blank line after it.
            sb.AppendLine("STYLE ACTION REFERENCE");
            // Fallback actions are labelled as neutral so they are not presented as observed style
            // evidence. Otherwise the source photo id is added in parentheses when one exists. For
            // example, an id of "p3" yields "Observed in the saved style reference (p3)."
            sb.AppendLine((action.Fallback
                    ? "The saved style has no reliable visible action evidence; use this neutral fallback action, not a claimed style action."
                    : "Observed in the saved style reference" + (string.IsNullOrWhiteSpace(action.SourcePhotoId) ? "." : " (" + action.SourcePhotoId + ").")));
            // Each pose field is trimmed and joined in a fixed labelled order: stance, hands,
            // legs, torso, head, expression.
            sb.AppendLine("Use this exact body action: stance/weight: " + action.StanceWeight.Trim() + "; hands/arms: " + action.HandsArms.Trim() + "; legs: " + action.LegLine.Trim() + "; torso: " + action.Torso.Trim() + "; head/gaze: " + action.HeadGaze.Trim() + "; expression: " + action.Expression.Trim() + ".");
            // This line splits authority between the action, which owns body language, and the
            // capture direction, which owns camera and light.
            sb.AppendLine("Use its body language only; never copy the reference person's identity, face, skin tone, hair color, age, garments or props unless the action itself requires the prop. The photography/capture direction supplies camera angle, lens, depth of field, light quality and framing only; this action overrides any generic pose wording.");
        }
        // PRODUCT LOCK is written for every scope, including AUTO.
        sb.AppendLine("PRODUCT LOCK — highest priority:");
        // The target is only allowed to sit over other layers. If a style item would take its
        // role, that item's traits are moved onto pieces under or around the target, or it is
        // carried instead of worn.
        sb.AppendLine("The target product is the hero. Its own category, wearing/use role and layer position are locked. Do not demote it to an inner layer, filler or secondary piece because the style reference shows a heavier, longer or more outer layer. Never place another item over its primary visible face or between the camera and its front, neckline/opening, print, silhouette or defining details — whether that item is open, partially open or closed; other layers may only sit underneath it unless the target itself is designed to be worn that way. If a style-referenced item would occupy the target's primary role or cover it, use its silhouette, proportion, palette or material in pieces around or under the target, or carry/drape it so it never covers the target; do not substitute it for the target and do not add it over the target. If the style has a piece in the target's own category/role, borrow its silhouette/proportion/wearing relationship while keeping the target's color, print, material and construction. Keep the target clearly readable in the chosen 9:16 frame.");
        // The companion silhouette lock is written only for an explicit scope. AUTO boards receive
        // no companion fit constraints.
        if (normalizedScope != "AUTO")
            sb.AppendLine("COMPANION SILHOUETTE LOCK — the authored companion direction is not a suggestion. Preserve each companion's rise/waist placement, hip/thigh width, leg opening, taper, length, hem/cuff, pooling/stacking and fabric drape. Never replace a wide, long, pooling trouser or skirt with a slimmer, shorter, straight, cropped or cuffed version. If the direction asks for wide-leg and pooling, render generous leg width, a relaxed rise, no unintended taper and a hem that visibly pools or stacks over the shoe. Do not add elastic cuffs or change the silhouette unless the direction specifies it. When a lower-body reference is supplied, copy its proportion and drape, not its person or background.");
        // This is the same non-AUTO condition as the line above, here guarding the scope header,
        // the scope sentence and the optional base-layer line.
        if (normalizedScope != "AUTO")
        {
            // The header shows the scope and adds " / OUTERWEAR" only for the outerwear role. For
            // example, UPPER with OUTERWEAR yields "...configuration: UPPER / OUTERWEAR."
            sb.AppendLine("TARGET SCOPE — explicit product configuration: " + normalizedScope + (wearingRole == "OUTERWEAR" ? " / OUTERWEAR" : "") + ".");
            // The UPPER arms are checked in order, so the OUTERWEAR guard must stay ahead of the
            // plain "UPPER" arm. Any normalized value not listed here falls to the default and
            // writes an empty line.
            sb.AppendLine(normalizedScope switch
            {
                "UPPER" when wearingRole == "OUTERWEAR" => "The target is outerwear and the only outerwear in this look. It may be worn open or closed. Exactly one simple base top sits underneath it; no second outerwear, no second top over the base top, and no outer layer between the camera and the target. The base top must stay fully under the target and must not cover the target's front placket, collar, opening, hardware, print or defining details. Style-referenced upper-body items are not additional outerwear; use only their color, material or proportion on companions in other wearing roles.",
                "UPPER" => "The target occupies the upper-body wearing role, is a standalone top, and is the only upper-body item. Do not create a layered look. Do not introduce a second upper-body item, under or over it. Style-referenced upper-body layers are not additional garments; use only their color, material or proportion on the target or on companions in other wearing roles. Style text may name garments only to describe their colors or materials; those named garments are not part of this look — apply the palette, never add the named item.",
                "LOWER" => "The target occupies the lower-body wearing role and is the only lower-body item. Do not introduce a second lower-body item. Upper-body companions from the style are allowed but must not cover the target's primary visible area.",
                "FULL_BODY" => "The target occupies the full-body wearing role. Do not introduce another body-covering item over or under it; use only footwear and carried accessories as companions.",
                "SET" => "The target is a complete set and its pieces stay together. Do not introduce another body-covering item over or under the set; use only footwear and carried accessories as companions.",
                _ => ""
            });
            // The base-layer line appears only for outerwear. A blank baseLayer falls back to a
            // neutral, palette-derived base top, while a supplied value is used trimmed and
            // unchanged.
            if (normalizedScope == "UPPER" && wearingRole == "OUTERWEAR")
                sb.AppendLine("AUTHORED BASE LAYER — the only inner top under the target: " + (string.IsNullOrWhiteSpace(baseLayer) ? "one simple opaque base top in a quiet neutral tone drawn from this look's palette; keep it fully under the target." : baseLayer.Trim()));
        }
        // QA-13: a saved look's real companion products lead, ahead of authored
        // companion prose (a saved shoe/pants block must no longer lose to
        // authored independent companions).
        if (savedCompanions != null && savedCompanions.Count > 0)
        {
            // The header is written whenever the list has entries, even if every entry is blank.
            // Roles that are not listed still follow the authored direction.
            sb.AppendLine("SAVED COMPANION PRODUCTS (LOCKED) — these are the style's real saved companion products for the roles this look uses. Include every listed item exactly as named, with its own item type, colour, material, silhouette and proportions; never substitute a different piece for a listed role, never duplicate a listed piece as a second copy, and never invent a different companion for a listed role. Only a role that is not listed here follows the STYLE DIRECTION and the authored companion direction.");
            // Blank entries are skipped and the rest are trimmed into "- " bullets, in list order.
            // Duplicates are not removed.
            foreach (var item in savedCompanions)
                if (!string.IsNullOrWhiteSpace(item)) sb.AppendLine("- " + item.Trim());
        }
        // These overrides apply only when the style reference is a background plate, and they
        // restate the plate's role before the photographic lock.
        if (styleReferenceIsBackgroundBand)
        {
            // The upper-companion variant describes a masked upper band plus visible lower-body
            // evidence and appends the scope-dependent mask clause. The other variant treats the
            // plate as environment only.
            sb.AppendLine(upperCompanionPlate
                ? "STYLE INPUT OVERRIDE — the supplied style reference is an environment + lower-body plate for this UPPER target. The central upper-body band is deliberately masked; use the remaining environment (floor, sky, wall, vehicles or architecture, light direction, shadows and camera perspective) and the visible lower-body/footwear silhouette, color and material. Never reconstruct the masked upper body or copy its upper garment; " + maskUpperGuidance + "."
                : "STYLE INPUT OVERRIDE — the supplied style reference is an environment plate. Use its background, floor, sky, wall, vehicles or architecture, light direction, shadow behaviour and camera perspective. Do not reconstruct any person or copy clothing, text, logos or a different studio.");
            // The lower-body reference line is added only alongside a background plate, matching
            // ImageOrder, which numbers the companion images only in that case.
            if (companionStyleReferenceCount > 0)
                sb.AppendLine("A separate lower-body/footwear style reference follows the environment plate. Use only its lower-body/footwear silhouette, rise, leg width, length, drape, pooling and proportion; do not copy its person, face, body, upper-body garment, pattern, color, text, logos or background. The authored look direction controls color, material and pattern when it differs.");
            // When both a worn fit crop and a saved product sheet exist, this splits authority:
            // the sheet owns the design and the crop owns proportion. Without saved companions the
            // line is omitted.
            if (companionStyleReferenceCount > 0 && savedCompanions != null && savedCompanions.Count > 0)
                sb.AppendLine("LOWER-BODY FIT PRECEDENCE — the saved companion product sheet owns each listed companion's identity, colour, material, pattern and construction. The worn lower-body/footwear style reference owns only fit and proportion: rise, hip/thigh width, leg opening, total length, hem/cuff, drape, pooling/stacking and shoe silhouette. Use the worn crop as a fit ruler for the real companion; never copy its garment design, colour, pattern, person or background, and never let a flat cutout's unknown scale shorten, narrow or simplify the companion. If they disagree, the product sheet wins identity/design, and the worn crop wins proportion/drape.");
        }
        // The photographic lock header is always written. Exactly one environment sentence
        // follows, chosen by the branches below.
        sb.AppendLine("PHOTOGRAPHIC LOCK — highest priority:");
        // When a background plate is used, hasStyleReference is not consulted here, because the
        // plate text already assumes a supplied style image.
        if (styleReferenceIsBackgroundBand)
        {
            // The same upper-companion split as the style-input override applies here, repeated
            // inside the photographic lock. Both variants require the same environment across
            // every board in a batch.
            sb.AppendLine(upperCompanionPlate
                ? "Background, location, environment, floor, baseline light direction, camera perspective and scene texture come from the saved style photography and the environment + lower-body plate supplied as the style reference. Its central upper-body band is deliberately masked; use the remaining environment (floor, sky, wall, background objects, light direction, cast and contact shadows and camera perspective) and the visible lower-body/footwear silhouette. Do not reconstruct the masked upper body or copy its upper garment; " + maskUpperGuidance + ". Use the same environment, light direction and camera perspective in every board of this batch. You may recompose the 9:16 frame and leave clean negative space for typography, but the environment must remain recognizably the same. Never copy reference text, logos, captions or promotional graphics."
                : "Background, location, environment, floor, baseline light direction, camera perspective and scene texture come from the saved style photography and the environment plate supplied as the style reference. Use its environment, floor, sky, wall, background objects, light direction, cast and contact shadows and camera perspective. Do not invent a different studio or reconstruct any person or garments from it. Use the same environment, light direction and camera perspective in every board of this batch. You may recompose the 9:16 frame and leave clean negative space for typography, but the environment must remain recognizably the same. Never copy reference text, logos, captions or promotional graphics.");
        }
        else
        {
            // With style images, only the first one anchors background, light and camera, which
            // matches ImageOrder's wording. Without any, the saved photography text becomes the
            // only environment source.
            sb.AppendLine(hasStyleReference
                ? "Background, location, environment, floor, baseline light direction, camera perspective and scene texture come from the saved style photography and the first supplied style reference image. The first style reference is the sole background/light-direction/camera anchor; any additional style reference supports silhouette, proportion, palette and mood only and must not introduce a second environment. Do not invent a different studio, backdrop, location or lighting and do not replace it with a generic clean studio. Use the same environment, light direction and camera perspective in every board of this batch. You may recompose the 9:16 frame and leave clean negative space for typography, but the environment must remain recognizably the same. Never copy reference text, logos, captions or promotional graphics."
                : "Background, location, environment, floor, baseline light direction, camera perspective and scene texture come from the saved style photography. No style reference image is supplied for this saved style, so the saved photography text is the only environment authority; do not invent a different studio, backdrop, location or lighting and do not replace it with a generic clean studio. Use the same environment, light direction and camera perspective in every board of this batch. You may recompose the 9:16 frame and leave clean negative space for typography, but the environment must remain recognizably the same. Never copy reference text, logos, captions or promotional graphics.");
        }
        // The capture section is added only when a capture look is supplied. The same value was
        // also passed to the rule-block policy call at the top.
        if (capture is CaptureLook lk)
        {
            // This is the second section labelled highest priority. The wording that follows sets
            // how capture and the scene plate rank against each other.
            sb.AppendLine("CAPTURE LOOK — highest priority:");
            // The capture policy's prompt text is trimmed and inserted as written.
            sb.AppendLine(CaptureLookPolicy.Prompt(lk).Trim());
            // The capture look outranks saved photography text only for device and framing.
            sb.AppendLine("The capture look is part of the photographic lock. If the saved photography text implies a different device or framing, the capture look wins for device and framing.");
            // The capture look is kept from ever choosing a location, so a plain seamless plate
            // stays plain even under a location-flavoured capture style.
            sb.AppendLine("The capture look controls only the device, camera height/perspective, lens character, depth of field, light quality/texture and pose. It never supplies a location. The location, background, floor, walls and environment always come from the style reference plate or the background plate. Keep exactly the environment the plate shows; if the plate is a plain white or seamless surface, keep that plain surface and do not add or substitute another environment.");
            // This is the reverse precedence: the plate supplies place and light direction, while
            // the capture's light quality must stay visible even on an evenly lit plate.
            sb.AppendLine("CAPTURE LIGHT PRECEDENCE — the style plate supplies the location, background and baseline light direction; the capture look supplies light quality/texture (softbox/strobe, direct flash, film grain/halation, phone HDR), lens character, focus/depth of field and pose. The capture's photographic signature must remain visible even when the plate is a plain studio or another environment; do not let the plate's even light erase it.");
        }
        // This branch runs only when a model image is supplied. That matches ImageOrder, which
        // labels image 1 as the identity reference in the same case.
        if (hasModelReference)
        {
            // The identity section is another section marked highest priority.
            sb.AppendLine("MODEL IDENTITY AUTHORITY — highest priority:");
            // This text hard-codes "Image 1", so it is correct only because ImageOrder and
            // TargetFacts both shift the target range to image 2 when a model reference exists.
            sb.AppendLine("Image 1 is the selected model identity reference and the ONLY identity authority for this board. Preserve that adult person's recognizable face, facial proportions, skin tone and hair color. Hairstyle length, volume, cut, texture, parting and makeup follow the saved style direction, but the face and hair color must remain that person. Never copy, blend, average or replace that face with a face, skin tone or hair color from a target product image, style reference or any other supplied image, even when another source repeats the same person across several photos. The target product and style references never supply the model's identity. Clothing, jewelry and background visible in image 1 are incidental model-library content, not product or styling evidence.");
            // In Build, the masking note is emitted only inside the model-reference branch.
            // ImageOrder and TargetFacts add their masking notes regardless of model reference.
            if (targetIdentityMasked)
                sb.AppendLine("The source person's head and hair on the target wear references are intentionally mosaic-masked. Do not reproduce, infer or reconstruct that masked person; use those images only for product fit, construction, color and proportions.");
        }
        // TARGET PRODUCT FACTS is always written, even for AUTO scope.
        sb.AppendLine("TARGET PRODUCT FACTS (locked):");
        // The caller's facts text is inserted trimmed. If it comes from TargetFacts, the trailing
        // line break added for an unmasked target is removed here.
        sb.AppendLine(targetFacts.Trim());
        // A blank line separates the locked target facts from the saved style brief.
        sb.AppendLine();
        // The saved brief fields follow in a fixed order. Each optional field is written only when
        // it has content.
        sb.AppendLine("STYLE DIRECTION (saved analysis; use it as the styling authority):");
        // Summary is the one brief field written unconditionally, so it must be non-null.
        sb.AppendLine("Summary: " + brief.Summary.Trim());
        // Keywords are joined with commas, while the list fields below use semicolons. For
        // example, ["minimal","urban"] yields "Keywords: minimal, urban".
        if (brief.StyleKeywords is { Count: > 0 }) sb.AppendLine("Keywords: " + string.Join(", ", brief.StyleKeywords));
        // Saved photography is passed through PhotographyWithoutFraming so framing words cannot
        // contradict the full-length board format.
        if (!string.IsNullOrWhiteSpace(brief.Photography)) sb.AppendLine("Photography (locked background/light/camera/texture): " + PhotographyWithoutFraming(brief.Photography));
        // List fields are written only when they are non-null and have at least one entry. Each
        // becomes a single semicolon-joined line.
        if (brief.SilhouetteAndWearing is { Count: > 0 }) sb.AppendLine("Silhouette and wearing: " + string.Join("; ", brief.SilhouetteAndWearing));
        if (brief.ColorRelationships is { Count: > 0 }) sb.AppendLine("Color relationships: " + string.Join("; ", brief.ColorRelationships));
        if (brief.KeyElements is { Count: > 0 }) sb.AppendLine("Key elements: " + string.Join("; ", brief.KeyElements));
        // Hair and makeup text is trimmed. When a grooming reference follows, it is the "fixed
        // grooming description above" that section refers to.
        if (!string.IsNullOrWhiteSpace(brief.HairMakeupAndMood)) sb.AppendLine("Hair and makeup: " + brief.HairMakeupAndMood.Trim());
        // Grooming text points to the final supplied image, matching ImageOrder's "the final
        // image" entry when hasGroomingReference is true.
        if (hasGroomingReference)
        {
            // The grooming board supplies colours only. Hairstyle shape and the makeup recipe come
            // from the saved text, and face identity still comes only from the model reference.
            sb.AppendLine("STYLE GROOMING ANCHOR — the final supplied image is the saved style's grooming colour board (hair and makeup colour chips), not a face. Copy only its hair colour and makeup colours; apply the saved fixed grooming description above for hairstyle length, parting, shape, placement and the brow/eye/blush/lip recipe. Do not infer or copy a face, identity, age, skin tone, ethnicity, background, pose, clothing or lighting. The model's face identity still comes only from the selected model identity reference when one is supplied; the grooming board supplies no face.");
            // The lock lets saved grooming override conflicting hair or makeup wording in the
            // style analysis. It also fixes one grooming direction for the whole batch.
            sb.AppendLine("GROOMING LOCK — this saved grooming overrides any conflicting hair or makeup wording in the style analysis. Keep one consistent hairstyle and makeup direction in every board of this batch.");
        }
        // A blank line separates the brief from the model-source and gender lines.
        sb.AppendLine();
        // 4-9: saved-style board gender comes only from its styling references.
        if (!hasModelReference)
            sb.AppendLine("MODEL SOURCE: no explicit model reference is supplied. Derive one adult model's gender presentation, hair and makeup from the style reference person(s); use them as styling evidence, not as an identity to copy. Use one consistent grooming direction for every board in this batch. Do not choose gender from the target product alone.");
        // Any non-blank gender other than "MALE" (case-insensitive) produces "adult woman". For
        // example, "male" gives adult man, while "FEMALE" and "unisex" both give adult woman. A
        // blank value omits the line.
        if (!string.IsNullOrWhiteSpace(gender))
            sb.AppendLine("MODEL GENDER: " + (gender.Equals("MALE", StringComparison.OrdinalIgnoreCase) ? "adult man" : "adult woman") + ".");

        // A blank line sets the closing override apart as the last instruction read.
        sb.AppendLine();
        // The final format override is always written last, restating the 9:16 full-length format
        // and the cutout sourcing regardless of earlier sections.
        sb.AppendLine("FINAL FORMAT OVERRIDE — highest priority: one polished styling board, 9:16 portrait, full-length model as the dominant subject, with a restrained secondary display of the actual worn or carried items. The board may include small product cutouts and brief new Chinese item captions, but every cutout must come only from the current target product or explicitly selected companion product images; the target cutout must show the target's actual length, hem, collar and proportions, not a cropped or restyled version. No reference-board text, logos, labels, captions, size charts, price tags or advertising layout. Do not copy reference typography or promotional graphics. Build a fresh clean layout on the locked style environment.");
        // TrimEnd removes the trailing newline left by the last AppendLine, so callers can append
        // more text without a stray blank line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// These two Replace calls are ordinal and exact. Both target sentences must appear verbatim in
    /// BoardRules, or this variant keeps the generic outfit wording. The other BoardRules text
    /// stays unchanged.
    /// </summary>
    private static readonly string UpperBoardRules = BoardRules
        .Replace("Independently style a complete, sophisticated, wearable outfit around the target and the assigned aesthetic. Choose detailed companion pieces with specific silhouettes, lengths, colors, material appearances, patterns, construction details and natural wearing relationships. Make the layering, upper/lower volume, color balance, shoes, bag and meaningful accessories intentional. Do not follow a fixed item count or add decorative items just to fill space. Do not reduce the result to a minimal generic outfit.", "Style only the lower body, footwear, bag and carried accessories around the target. The target is a standalone top and the only upper-body garment; there is no under-layer, over-layer, second top or outerwear anywhere in this look, and this look has no layering. Choose detailed lower-body and accessory pieces with specific silhouettes, lengths, colors, material appearances, patterns and construction details. Make the lower-body volume, color balance, shoes, bag and meaningful accessories intentional. Do not add decorative items just to fill space, and do not reduce the result to a generic outfit.")
        .Replace("Resolve one coherent complete outfit before composing the model photograph and secondary product display.", "Resolve one coherent look before composing the model photograph and secondary product display.");

    /// <summary>
    /// This variant is built like the UPPER rules but adds the single base top under the target.
    /// Build selects it only for UPPER scope with the OUTERWEAR role.
    /// </summary>
    private static readonly string OuterwearBoardRules = BoardRules
        .Replace("Independently style a complete, sophisticated, wearable outfit around the target and the assigned aesthetic. Choose detailed companion pieces with specific silhouettes, lengths, colors, material appearances, patterns, construction details and natural wearing relationships. Make the layering, upper/lower volume, color balance, shoes, bag and meaningful accessories intentional. Do not follow a fixed item count or add decorative items just to fill space. Do not reduce the result to a minimal generic outfit.", "Style the lower body, footwear, bag and carried accessories around the target, and include exactly one simple base top underneath the target. The target is the only outerwear; do not add a second outerwear or any outer layer between the camera and the target, and keep the base top fully under the target without covering its front placket, collar, opening, hardware, print or defining details. The target may be worn open or closed. Choose detailed lower-body and accessory pieces with specific silhouettes, lengths, colors, material appearances, patterns and construction details. Make the base top, lower-body volume, color balance, shoes, bag and meaningful accessories intentional. Do not add decorative items just to fill space, and do not reduce the result to a generic outfit.")
        .Replace("Resolve one coherent complete outfit before composing the model photograph and secondary product display.", "Resolve one coherent look before composing the model photograph and secondary product display.");

    // The target range starts after the model reference when one is supplied, otherwise at image 1.
    public static string ImageOrder(int targetCount, int styleCount, bool hasModelReference, bool targetIdentityMasked, bool styleReferenceIsBackgroundBand = false, int companionStyleCount = 0, bool upperCompanionPlate = false, bool hasGroomingReference = false, bool savedCompanionSheet = false)
    {
        // Entries are collected here and later joined with "; " into one IMAGE ORDER sentence.
        // Their order mirrors the order in which images are attached.
        var parts = new System.Collections.Generic.List<string>();
        // A model reference always takes image 1.
        if (hasModelReference) parts.Add("image 1=selected model identity reference (sole identity authority; preserve that face, facial proportions and hair color; its current hairstyle length/parting/texture must be replaced by the authored hairstyle; do not keep or copy the identity image's current hairstyle; it is not a target product or board reference)");
        // Numbering starts at 2 with a model reference and at 1 without one. The same rule is used
        // by TargetFacts.
        var start = hasModelReference ? 2 : 1;
        // Target images take the next targetCount positions. For example, with a model reference
        // and 3 targets the text reads "images 2–4=target product originals".
        parts.Add(ImageRange(start, targetCount) + "=target product originals (product truth and fit only; the target's wearing/use role and layer position are locked; any person visible there is fit context, never identity)");
        // Style images follow the targets. With a model reference, 2 targets and 1 plate, the
        // plate is "image 4". When styleCount is 0, a no-style-reference note is added instead of
        // a range.
        if (styleCount > 0 && styleReferenceIsBackgroundBand)
            parts.Add(upperCompanionPlate
                ? ImageRange(start + targetCount, styleCount) + "=environment + lower-body plate; central upper-body band is masked; use its environment/floor/sky/wall, light direction, shadows and camera perspective plus the visible lower-body/footwear silhouette, never reconstruct the masked upper body or copy its upper garment"
                : ImageRange(start + targetCount, styleCount) + "=environment plate; use its backdrop, floor, sky/wall, background objects, light direction, shadows and camera perspective, never reconstruct a person or copy garments");
        else if (styleCount > 0)
            parts.Add(ImageRange(start + targetCount, styleCount) + "=style aesthetic reference(s); the first is the sole background/light-direction/camera anchor, and any additional reference supports silhouette, proportion, palette and mood only");
        else
            parts.Add("no style reference image is supplied for this saved style; use only the STYLE DIRECTION and saved Photography text above as the authority, without borrowing images from another style");
        // Lower-body / companion plate: an independent identity.
        if (styleCount > 0 && styleReferenceIsBackgroundBand && companionStyleCount > 0)
            parts.Add(ImageRange(start + targetCount + styleCount, companionStyleCount) + "=lower-body/footwear style reference; use only its lower-body/footwear silhouette, rise, leg width, length, drape, pooling and proportion, never its person, face, body, upper garment, pattern, color, text, logos or background; authored color/material/pattern wins when different");
        // The masking note has no image number and is added whether or not a model reference
        // exists.
        if (targetIdentityMasked) parts.Add("the source person's face on the target wear references is deliberately mosaic-masked to remove source identity; hair, headwear and product details remain visible; do not reconstruct the masked face");
        // QA-13: the saved companion sheet identity.
        if (savedCompanionSheet) parts.Add("the next image=saved companion product sheet; each panel is one real saved companion product named in SAVED COMPANION PRODUCTS. Reproduce those listed items exactly, use each panel only for its own item's product identity, and never copy the sheet's background, layout or any item that is not listed");
        // The saved sheet and grooming board are named by position ("next", "final") rather than
        // by number. The saved sheet's "next image" assumes it directly follows the entries above.
        if (hasGroomingReference) parts.Add("the final image=saved style grooming colour board (hair and makeup colour chips); use only its hair/makeup colours and the fixed grooming description, never its background, identity, clothing or pose");
        // The result is one line, for example "IMAGE ORDER: image 1=...; images 2–3=...; image
        // 4=...".
        return "IMAGE ORDER: " + string.Join("; ", parts) + ".";
    }
    /// <summary>
    /// Returns the locked target-facts paragraph for the same image numbering as ImageOrder.
    /// allowMultiPiece adds a sentence telling the model to decide whether the target images show
    /// one product or a complete outfit.
    /// </summary>
    public static string TargetFacts(int targetCount, bool hasModelReference, bool targetIdentityMasked, bool allowMultiPiece = false)
    {
        // This uses the same start rule as ImageOrder, so the target range stays aligned with the
        // IMAGE ORDER line.
        var range = ImageRange(hasModelReference ? 2 : 1, targetCount);
        // The multi-piece sentence begins with a space so it joins the preceding sentence inside
        // the interpolated paragraph. When it is off, nothing is inserted.
        var setLine = allowMultiPiece ? " Target images may show one product, the same product from different angles, or a complete coordinated outfit as the product; decide with target_is_complete_outfit. Only actual target pieces are locked; incidental clothing on a model is context." : "";
        // The verb agrees with the count: a single target gives "image 2 is", and two targets give
        // "images 2–3 are". A CRLF always follows the paragraph, so without masking the result
        // ends in a bare line break.
        return $"{range} {(targetCount == 1 ? "is" : "are")} the CURRENT target product originals. They are the sole target references. Preserve the target's visible category, design, color/color blocking, material, pattern, construction, silhouette, length, trims and readable design details exactly; do not replace, recolor or restyle it. The target's own length/hem position, shoulder line/drop, sleeve length/width, body width/volume, collar and closure are locked. Do not shorten, crop, lengthen, expand, slim, tuck or restyle the target to fit the style or look direction; if a style or look direction conflicts, the target silhouette wins. Its own wearing/use role and layer position are locked; do not demote it to an inner layer and do not use a source outfit or style layer to cover it.{setLine} Other incidental items visible in those images are context and are not part of the locked target. Do not invent unseen construction or fiber composition. Any person visible in these target images is product-fit context only and never supplies model identity, skin tone or hair color.\r\n{(targetIdentityMasked ? "The source person's face on target wear references is intentionally mosaic-masked. Do not reconstruct or infer the masked face; read only the product, fit, color and construction. Hair, headwear and product details remain visible." : "")}";
    }
    /// <summary>
    /// Ranges use an en dash and are inclusive. For example, start 4 and count 2 give "images 4–5",
    /// while a count of 1 or 0 gives just "image 4".
    /// </summary>
    private static string ImageRange(int start, int count) => count > 1 ? $"images {start}–{start + count - 1}" : $"image {start}";
}
