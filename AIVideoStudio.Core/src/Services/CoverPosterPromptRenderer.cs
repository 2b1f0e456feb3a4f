/*
 * Builds one English instruction prompt for an image model that must produce a single 9:16 fashion
 * cover poster carrying exactly three text strings. Build reads an authored style
 * (ShootEnglishContent), flags saying which reference images come with the request, and optional
 * cover copy. It then appends fixed sections in this order: task, identity, target look, style
 * direction, photography, action, poster layout and reference order. Policy classes supply the
 * framing, composition, body-proportion, capture and copy text, while Range, Text and Keep format
 * reference numbers and blank fields. The trimmed result goes through PhotoEnglish.Validate before
 * it is returned.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class CoverPosterPromptRenderer
{
    /// <summary>
    /// The reference numbers written into the prompt assume the images are supplied in a fixed
    /// order: model face, evolved look, grooming board, the styleReferenceCount style references,
    /// then the background plate. Each flag that is false removes its slot, and later slots shift
    /// down by one. The flag values must therefore match the images actually sent, or the prompt
    /// will point at the wrong image.
    /// </summary>
    public static string Build(ShootEnglishContent author, bool hasModel, string gender, int styleReferenceCount, bool hasLookReference = false, bool hasGroomingReference = false, bool hasBackgroundPlate = false, CoverCopy? copy = null)
    {
        // A copy passed in by the caller is used as given; only a null copy is derived from the
        // style's color relationships and direction name. After this line copy is non-null, so the
        // TEXT and TYPOGRAPHY lines can read its fields without null checks.
        copy ??= CoverCopyPolicy.FromStyle(null, author.ColorRelationships, author.DirectionName);
        // Takes the first look direction that is not blank and trims it; the result is null when
        // the list is empty or every entry is blank, and the "Hero cover outfit" line is then
        // skipped.
        var mainOutfit = author.LookDirections.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        // ActionFamily may be null and is read with ?., so action is null either when there is no
        // list or when the list is empty; the ACTION section handles that case with its generic
        // fallback.
        var action = author.ActionFamily?.FirstOrDefault();
        // Reference 1 is reserved for the face when a model is supplied, so the look reference
        // becomes 2; without a model it is 1. This matches the slot the REFERENCE ORDER section
        // later gives the look reference.
        var referenceBase = hasModel ? 2 : 1;
        var framing = StyleCompositionPolicy.FramingForProfile(author.FramingProfile);
        // The composition instruction is computed once here and appended in PHOTOGRAPHY only if it
        // is not blank.
        var compositionAction = StyleCompositionPolicy.Instruction(author.FramingProfile, author.SubjectScale, styleReferenceCount, false, false, false);
        var prompt = new StringBuilder();
        // Each section header is followed by its lines and then a blank line from AppendLine(), so
        // the blocks stay visually separated in the final prompt.
        prompt.AppendLine("TASK");
        prompt.AppendLine("Create exactly one complete 9:16 vertical fashion cover poster in a single image: one photographic model portrait plus integrated editorial typography. This is a finished cover, not a plain product photo, board, collage, catalog grid, product cutout, flat-lay or split-screen layout. Do not add a border, watermark, price, QR code or extra panel.");
        prompt.AppendLine("TYPOGRAPHY IS MANDATORY AND PART OF THE TASK — the final image must visibly render the exact three cover strings specified below. A textless photograph, a plain mirror selfie or a model photo without the title lockup is not a cover and is invalid. The capture look and ACTION LOCK govern only the body, camera and phone; they never remove, hide or replace the cover typography.");
        prompt.AppendLine();
        prompt.AppendLine("IDENTITY");
        if (hasModel)
        {
            prompt.AppendLine("Reference 1 is the selected cover model's head/face. Preserve that face, its facial proportions, skin tone, eye color and visible facial marks. Do not copy any face, skin tone, age, ethnicity or hairstyle from the style reference.");
            prompt.AppendLine("FACE IDENTITY LOCK — the identity reference supplies face shape, facial proportions, skin tone, eye color and visible facial marks only; it does not supply hair length, cut, parting, texture or color.");
            prompt.AppendLine("HAIR STYLE LOCK — use the single authored hairstyle and makeup direction; do not default to or preserve the identity image's current hair. Keep it consistent across the look reference and final poster.");
            prompt.AppendLine(ShootPromptRenderer.IdentityEyewearLock(author));
        }
        else
        {
            prompt.AppendLine("No identity image is supplied; create one consistent adult cover model. Never take identity from the style reference.");
        }
        // A blank gender leaves out the MODEL line entirely. The comparison is case-insensitive,
        // so "male" or "Male" gives "adult man", and any other non-blank value, such as "FEMALE"
        // or "x", gives "adult woman".
        if (!string.IsNullOrWhiteSpace(gender))
        {
            prompt.AppendLine("MODEL: " + (gender.Equals("MALE", StringComparison.OrdinalIgnoreCase) ? "adult man" : "adult woman") + ".");
        }
        // Four close crops (medium close-up, upper-body close-up, bust, head-and-shoulders) take
        // their proportion text from BodyProportionPolicy. Every other framing gets one of the two
        // fixed fallback bodies. The model variant adds a warning not to copy head size from the
        // face crop; the no-model variant forbids inferring proportions from the product or style
        // references.
        prompt.AppendLine(framing is PhotoFraming.MediumCloseUp or PhotoFraming.UpperBodyCloseUp or PhotoFraming.Bust or PhotoFraming.HeadAndShoulders
            ? BodyProportionPolicy.ForCrop(framing, BodyAuthority.None, false, hasModel, null)
            : hasModel
            ? "BODY PROPORTIONS (fallback — default adult body)\nThe identity reference is a head/face crop only: take the face, facial proportions, head shape, hair color and identity from it; do not copy its head size, crop scale, camera distance, body proportions, composition or pose.\nNo separate body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nUse the same body proportions in every output of this batch."
            : "BODY PROPORTIONS (fallback — default adult body)\nNo separate identity or body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nDo not infer head size or body proportions from the target product or the style reference; those references supply product and styling evidence only.\nUse the same body proportions in every output of this batch.");
        prompt.AppendLine();
        prompt.AppendLine("TARGET LOOK");
        if (hasLookReference)
        {
            prompt.AppendLine($"Reference {referenceBase} is the evolved look target and the sole outfit truth for this cover. Preserve its complete outfit, silhouette, proportions, colors, material appearance, construction, layering, footwear and carried accessories exactly as shown. Do not replace, shorten, lengthen, recolor, restyle, cover or add a different garment in the same wearing role. The final cover may change the pose, camera distance and background to fit the poster, but not the outfit.");
            // The identity clause changes with hasModel, so the prompt never mentions a Reference
            // 1 face when no face image exists.
            prompt.AppendLine("Do not copy the evolved look's face, skin tone, hair color, background, text or logos; " + (hasModel ? "identity comes only from Reference 1." : "no identity image is supplied."));
        }
        else
        {
            // Without a look reference there is no outfit to preserve, so the model is told to
            // invent a new outfit and to use the style reference only as evidence.
            prompt.AppendLine("There is no target product to preserve. Create one new, complete, visually coherent outfit in this saved style. The style reference supplies silhouette, palette, material, grooming, mood and photography evidence only; do not copy its exact garments, patterns, logos, readable text, accessories or its person's identity. Every garment and accessory must be a new combination that belongs to the same style language.");
        }
        prompt.AppendLine("The outfit must read as a complete fashion cover look, not a generic catalog formula.");
        prompt.AppendLine();
        prompt.AppendLine("STYLE DIRECTION");
        if (!string.IsNullOrWhiteSpace(author.Summary))
        {
            prompt.AppendLine(Text(author.Summary));
        }
        // Blank entries are filtered out before joining with "; ", so an entry of whitespace adds
        // no empty item between the separators.
        if (author.ColorRelationships.Count > 0)
        {
            prompt.AppendLine("Color relationships: " + string.Join("; ", author.ColorRelationships.Where(value => !string.IsNullOrWhiteSpace(value))) + ".");
        }
        // This and the following block both depend on the look reference. They make the evolved
        // look override both accessories and colors named in the written style direction.
        if (hasLookReference)
        {
            prompt.AppendLine("ACCESSORY CONSISTENCY — when an evolved look reference is supplied, it overrides any worn or carried item named only in the written style direction: do not add any item that is absent from the evolved look, and do not remove one that is visible there.");
        }
        if (hasLookReference)
        {
            prompt.AppendLine("LOOK COLOR CONSISTENCY — the evolved look reference is the sole outfit and color authority for this cover. Preserve every visible outfit color's hue, saturation and lightness exactly; never turn a pale, low-saturation color into a darker, deeper or more saturated version, and never apply the style reference's color grade to the outfit. The poster may change the pose, camera distance and background, but not the outfit colors.");
        }
        if (!string.IsNullOrWhiteSpace(author.HairMakeup))
        {
            // The sentence added after the authored hair and makeup differs only in whether a
            // fixed grooming reference is described as a contract. Both versions forbid keeping
            // the identity image's current hairstyle.
            prompt.AppendLine("Hair and makeup: " + author.HairMakeup.Trim() + (hasGroomingReference ? " Apply this fixed style grooming contract; do not keep the identity image's current hairstyle and do not author a different look." : " Apply this one authored grooming direction; do not keep the identity image's current hairstyle."));
        }
        if (!string.IsNullOrWhiteSpace(mainOutfit))
        {
            prompt.AppendLine("Hero cover outfit: " + mainOutfit);
        }
        if (hasLookReference)
        {
            prompt.AppendLine("The style reference(s) after the target look supply environment, light direction, camera perspective, palette mood and styling attitude only. They never supply a replacement outfit, identity, face or readable text.");
        }
        prompt.AppendLine();
        prompt.AppendLine("PHOTOGRAPHY");
        if (!string.IsNullOrWhiteSpace(author.Photography))
        {
            // The style's photography text is routed through CaptureLookPolicy together with the
            // capture setting, not written verbatim, so the capture can shape how it is phrased.
            prompt.AppendLine("Style photography: " + CaptureLookPolicy.PhotographyForCapture(author.Photography, author.Capture));
        }
        // The capture prompt is trimmed so that any surrounding whitespace or newlines from the
        // policy do not add extra blank lines inside the PHOTOGRAPHY section.
        prompt.AppendLine(CaptureLookPolicy.Prompt(author.Capture).Trim());
        prompt.AppendLine("The capture look controls only the device, camera height/perspective, lens character, depth of field, light quality/texture and pose. It never supplies a location. The location, background, floor, walls and environment always come from the style reference plate or the background plate. Keep exactly the environment the plate shows; if the plate is a plain white or seamless surface, keep that plain surface and do not add or substitute another environment.");
        prompt.AppendLine("CAPTURE LIGHT PRECEDENCE — the style plate supplies the location, background and baseline light direction; the capture look supplies light quality/texture (softbox/strobe, direct flash, film grain/halation, phone HDR), lens character, focus/depth of field and pose. The capture's photographic signature must remain visible even when the plate is a plain studio or another environment; do not let the plate's even light erase it.");
        prompt.AppendLine("CAPTURE DEVICE PRECEDENCE — the capture look decides whether this is a phone or camera photograph. If it says phone, the image must read as a handheld smartphone photograph (slight wide-angle, deep focus, conversational distance, handheld perspective) even when the style photography mentions film or editorial; do not render studio strobe, 85mm compression or a formal catalog pose. A phone capture must show a 2–4° camera roll, a subject 4–8% of the frame width off centre, phone sensor noise and real skin texture; a level, centred, noise-free, retouched result counts as a camera photograph and does not satisfy this capture. If it says camera, do not add phone distortion or a selfie look. The capture never decides the location or background; the plate owns them.");
        if (!string.IsNullOrWhiteSpace(compositionAction))
        {
            prompt.AppendLine(compositionAction);
        }
        // This line is added only when a background plate exists, so that the plate outranks any
        // background colour named in the photography line.
        if (hasBackgroundPlate)
        {
            prompt.AppendLine("STYLE PHOTOGRAPHY BACKGROUND PRECEDENCE — any background colour or studio name in the style photography line is subordinate to the background plate. The plate's wall and floor colour is the scene truth; do not white-balance, neutralize or replace it.");
        }
        prompt.AppendLine("The model, outfit and environment share one believable light direction and a consistent camera perspective.");
        prompt.AppendLine();
        prompt.AppendLine("ACTION");
        // The lock is emitted when at least stance/weight or hands/arms is authored. For example,
        // a stance of "weight on left hip" with no legs value yields "legs: natural", because Keep
        // fills every blank field with "natural".
        if (action is not null && (!string.IsNullOrWhiteSpace(action.StanceWeight) || !string.IsNullOrWhiteSpace(action.HandsArms)))
        {
            prompt.AppendLine("ACTION LOCK (after framing; highest priority) — keep the exact body action: stance/weight: " + Keep(action.StanceWeight) + "; hands/arms: " + Keep(action.HandsArms) + "; legs: " + Keep(action.LegLine) + "; torso: " + Keep(action.Torso) + "; head/gaze: " + Keep(action.HeadGaze) + "; expression: " + Keep(action.Expression) + ".");
            prompt.AppendLine("This action overrides any pose named in the capture, photography or framing text; do not replace it with a generic fashion stance.");
            prompt.AppendLine("The action lock governs the body only. It never removes, hides or replaces the cover typography.");
        }
        else
        {
            prompt.AppendLine("Use one natural, style-compatible standing action that keeps the complete outfit readable.");
        }
        // Prop continuity is emitted in both branches, so it applies even when the generic
        // standing action is used.
        prompt.AppendLine("PROP CONTINUITY — use only the carried objects named in the locked look. Do not introduce a different prop for the pose; if the action needs an object, use the authored accessory.");
        // The plate lock says "the last reference", which holds because REFERENCE ORDER numbers
        // the plate after every other reference.
        if (hasBackgroundPlate)
        {
            prompt.AppendLine();
            prompt.AppendLine("BACKGROUND PLATE LOCK — the last reference is the sole environment, background, floor and light-direction anchor for the cover. Keep the same walls, floor, corner geometry, background objects, surface colours and light direction; do not invent another studio, street or location and do not move to a different part of the scene. The camera position owns camera height, orbit and perspective; the plate does not. Do not white-balance, neutralize or recolor the plate's wall/floor colour. Do not add a new vignette, gradient, cast shadow or colour grade beyond what the plate already shows; preserve the plate's existing vignette, gradient, texture and surface colours exactly. Do not flatten a graded or tinted plate to pure white, and do not darken a white plate.");
        }
        prompt.AppendLine();
        prompt.AppendLine("POSTER LAYOUT");
        prompt.AppendLine("Canvas is 9:16 vertical. Use an 8% safe margin on all four sides. Use the authored framing and subject scale above; do not force every cover into a fixed lower-frame full-body template. If the style composition is environmental or wide, keep visible location and negative space; if it is close-up or upper-body, prioritize the face, makeup and the outfit's defining construction while keeping the target readable. The model and outfit must not cover the title or caption safe areas.");
        prompt.AppendLine("TEXT — English only, exact copy. Render exactly these three text elements and no other lettering:");
        // The three copy strings are inserted verbatim between double quotes; the rules that
        // follow forbid the model from altering them.
        prompt.AppendLine($"  1. TITLE (largest): \"{copy.Title}\"");
        prompt.AppendLine($"  2. SUBTITLE (second line): \"{copy.Subtitle}\"");
        prompt.AppendLine($"  3. CAPTION (small footer): \"{copy.Caption}\"");
        prompt.AppendLine("Do not translate, paraphrase, respell, pluralize, repeat, hyphenate or add punctuation to these strings. Do not render Chinese, Japanese, Korean or pseudo-CJK glyphs anywhere. Do not use any word or lettering from the references as cover copy. The only cover lettering is the three exact strings above; existing environmental signage inside the background plate is part of the scene and must not be enlarged, redrawn, moved or turned into a cover line.");
        prompt.AppendLine($"TYPOGRAPHY — TITLE: {copy.TitleFace}. SUBTITLE: {copy.SubtitleFace}. CAPTION: the same title face at a small size, uppercase, with wide tracking. Use at most two type families and keep the hierarchy obvious. The title may break at a word boundary into at most two lines; the subtitle and caption stay on one line. Never stretch, artificially condense or clip a glyph. No outline, shadow, glow, gradient, bevel, 3D, neon, sticker, distressed, grunge or handwritten lettering.");
        prompt.AppendLine("COMPOSITION — build one title lockup, not a magazine crowded with cover lines. Place the title block in the upper-left safe corner: the title starts 8% from the top and 8% from the left; the subtitle sits directly below it with a gap of about half a title line; both are left-aligned. Place the caption in the lower-left, 8% from the left and 8% above the bottom, on the same left edge. Do not center the lettering. If the subject, face, hair, bag or outfit occupies the upper-left, mirror the title-and-subtitle block to the upper-right and move the caption to the lower-right while keeping one shared right edge; never split the three elements across different corners and never place text over the face, hair, outfit silhouette, defining construction, hands or footwear. Leave at least 45% of the frame as clean negative space.");
        prompt.AppendLine("COLOR — use flat, opaque type with strong local contrast: charcoal or near-black on the light wall, warm off-white on a dark plate. At most one small accent from the outfit palette may color the subtitle or caption; no gradient, metallic fill, glow or shadow. The caption may be slightly translucent but must remain readable.");
        prompt.AppendLine("HIERARCHY — title cap height about 9–11% of the canvas height, subtitle about 3.5–4.5%, caption about 1.8–2.2%. The title must be clearly dominant at thumbnail size; the subtitle is an italic editorial counterpoint; the caption is quiet. Never set all three lines at the same size or in the same typeface.");
        prompt.AppendLine("No magazine brand logo or masthead wordmark, barcode, QR code, price, date, issue number, website, social handle, badge, sticker, border, frame or extra panel. No third headline, no additional cover line and no gibberish.");
        prompt.AppendLine("The final image must feel like a premium international fashion magazine cover or brand key visual: restrained composition, believable fabric drape and contact shadows, real skin texture, subtle film grain, controlled contrast and editorial whitespace. Do not produce a flat e-commerce white-background photo, cheap influencer snapshot, over-smoothed skin or plastic fabric unless the saved style photography itself is a clean studio.");
        prompt.AppendLine();
        prompt.AppendLine("REFERENCE ORDER");
        // Numbering walks the same slot order that Build assumes. Example: with model, look, no
        // grooming, two style references and a plate, the lines read 1 face, 2 look, 3–4 style, 5
        // plate.
        var currentReference = 1;
        if (hasModel)
        {
            prompt.AppendLine("Reference 1 is the selected cover model's head/face and the only identity authority.");
            // Setting 2 directly is equivalent to incrementing here, because currentReference is
            // always 1 at this point.
            currentReference = 2;
        }
        if (hasLookReference)
        {
            prompt.AppendLine($"Reference {currentReference} is the evolved look target: the sole outfit truth; do not copy its face, identity or background.");
            currentReference++;
        }
        if (hasGroomingReference)
        {
            prompt.AppendLine($"Reference {currentReference} is the fixed style grooming board: use only its hairstyle shape, makeup colours and finish. Do not copy its face, identity, outfit, background, text or logos. The written grooming description is the authority and must stay consistent with the evolved look.");
            currentReference++;
        }
        // With zero style references this line is skipped, and the plate takes the number right
        // after the last earlier slot. The verb switches between "is" and "are" so a single
        // reference reads as one number.
        if (styleReferenceCount > 0)
        {
            prompt.AppendLine($"Reference {Range(currentReference, styleReferenceCount)} {(styleReferenceCount == 1 ? "is" : "are")} saved style/environment evidence; they supply silhouette, palette, material, grooming, mood and photography only, never identity or a replacement outfit.");
            // The counter advances by the whole block, so the plate that follows is numbered just
            // past the last style reference.
            currentReference += styleReferenceCount;
        }
        if (hasBackgroundPlate)
        {
            prompt.AppendLine($"Reference {currentReference} is the final person-free background plate: use only its environment, floor, background and baseline light direction. It supplies no garments, props, identity, logos or text.");
        }
        prompt.AppendLine("FINAL TYPOGRAPHY RULE — even when the style is a phone or mirror selfie, the exact TITLE, SUBTITLE and CAPTION must be visibly rendered in the specified safe corners. A textless selfie is not a finished cover and is not acceptable.");
        prompt.AppendLine("Output one complete cover poster only. The instruction layer is English; the only rendered lettering is the three exact English strings above.");
        // Trim drops the trailing newline left by the last AppendLine, so the returned prompt ends
        // with the closing sentence.
        var result = prompt.ToString().Trim();
        // Every model-facing block must be English.
        PhotoEnglish.Validate(result);
        return result;
    }

    /// <summary>
    /// Formats an inclusive span with an en dash when count is above 1; for example, start 3 and
    /// count 3 gives "3–5", while a count of 1 gives just "3". Build calls it only when count is
    /// positive.
    /// </summary>
    private static string Range(int start, int count) => count > 1 ? $"{start}–{start + count - 1}" : $"{start}";

    private static string Text(string? value)
    {
        // Blank input becomes an empty string; otherwise surrounding whitespace is removed. The
        // only caller checks for blank first, so here it simply trims.
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }
    private static string Keep(string? value)
    {
        // A missing or blank action field becomes "natural", so every slot in the ACTION LOCK
        // sentence always has a value.
        return string.IsNullOrWhiteSpace(value) ? "natural" : value.Trim();
    }
}
