/*
 * Assembles the English prompt for one full-body look reference photograph. Build writes fixed
 * sections in order: task, identity and body, evolved look, action, photography, reference order
 * and output. It chooses wording from the flags and fills in the author's summary, colors,
 * grooming, hero look and action fields. The REFERENCE ORDER text numbers the attached images as
 * face crop first, then the style references, then the grooming board. The caller must therefore
 * attach images in exactly that order and pass counts that match. The finished text is passed to
 * PhotoEnglish.Validate before it is returned.
 */
using AIVideoStudio.Core.Models;
using System.Text;

namespace AIVideoStudio.Core.Services;

public static class CoverLookPromptRenderer
{
    /// <summary>
    /// styleReferenceCount and the two flags must describe the images actually attached, since they
    /// drive both the wording and the reference numbers.
    /// </summary>
    public static string Build(ShootEnglishContent author, bool hasModel, string? gender, int styleReferenceCount, bool hasGroomingReference = false)
    {
        // Uses only the first non-blank look direction; any later directions are ignored.
        var look = author.LookDirections.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        // Null when ActionFamily is null or empty, which selects the generic standing action
        // below.
        var action = author.ActionFamily?.FirstOrDefault();
        var b = new StringBuilder();
        b.AppendLine("TASK");
        b.AppendLine("Create exactly one clean, full-body photorealistic fashion look reference photograph of one person. This is a reference look, not a poster: no typography, captions, borders, panels, product cutouts, flat-lay, collage, split screen or watermark. No text, logos, labels or readable brand marks anywhere; do not copy any source logo, label or readable text.");
        b.AppendLine();
        b.AppendLine("IDENTITY AND BODY");
        // The face-only locks are emitted only when an identity image exists, followed by the
        // eyewear rule from ShootPromptRenderer.
        if (hasModel)
        {
            b.AppendLine("Reference 1 is the selected cover model's head/face. Preserve that face, its facial proportions, skin tone, eye color and visible facial marks. Do not copy any face, skin tone, age, ethnicity or hairstyle from the style reference. Reference 1 is a head/face crop and supplies no head size, crop scale, body proportions, composition or pose.");
            b.AppendLine("FACE IDENTITY LOCK — the identity reference supplies face shape, facial proportions, skin tone, eye color and visible facial marks only; it does not supply hair length, cut, parting, texture or color.");
            b.AppendLine("HAIR STYLE LOCK — use the single authored hairstyle and makeup direction from the style evidence; do not default to or preserve the identity image's current hair. Apply the same authored hair to every cover reference and final poster.");
            b.AppendLine(ShootPromptRenderer.IdentityEyewearLock(author));
        }
        else b.AppendLine("No separate identity image is supplied. Create one consistent adult cover model; never take identity from the style reference.");
        // Any non-blank value other than "MALE" (case-insensitive) produces "adult woman", and a
        // blank value adds no MODEL line.
        if (!string.IsNullOrWhiteSpace(gender))
            b.AppendLine("MODEL: " + (gender.Equals("MALE", StringComparison.OrdinalIgnoreCase) ? "adult man" : "adult woman") + ".");
        // Both variants give the same default proportions. The model variant also warns that the
        // face crop sets no scale. The no-model variant instead forbids taking proportions from
        // the product or style images.
        b.AppendLine(hasModel
            ? "BODY PROPORTIONS (fallback — default adult body)\nThe identity reference is a head/face crop only: take the face, facial proportions, head shape, hair color and identity from it; do not copy its head size, crop scale, camera distance, body proportions, composition or pose.\nNo separate body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nUse the same body proportions in every output of this batch."
            : "BODY PROPORTIONS (fallback — default adult body)\nNo separate identity or body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nDo not infer head size or body proportions from the target product or the style reference; those references supply product and styling evidence only.\nUse the same body proportions in every output of this batch.");
        b.AppendLine();
        b.AppendLine("EVOLVED LOOK");
        b.AppendLine("The supplied style/original outfit reference is evidence for a new look, not a target to copy. Preserve its silhouette family, proportions, palette, material character, layering relationships, footwear/accessory language and mood; evolve a new, complete outfit that unmistakably belongs to the same style. Do not copy its exact garments, print, logo, readable text, face, hair color or background.");
        if (!string.IsNullOrWhiteSpace(author.Summary)) b.AppendLine("Style direction: " + author.Summary.Trim());
        // Entries are joined with "; " after blank values are removed.
        if (author.ColorRelationships.Count > 0) b.AppendLine("Color relationships: " + string.Join("; ", author.ColorRelationships.Where(value => !string.IsNullOrWhiteSpace(value))) + ".");
        b.AppendLine("LOOK COLOR CONSISTENCY — the evolved look is the sole color authority for this reference and the final cover. Preserve every visible outfit color's hue, saturation and lightness exactly; do not turn a pale, low-saturation color into a darker or more saturated variant. The style reference may suggest the palette, but it must not recolor the evolved outfit or introduce a different color grade.");
        // The grooming sentence changes with hasGroomingReference so that it agrees with the
        // grooming-board line written under REFERENCE ORDER.
        if (!string.IsNullOrWhiteSpace(author.HairMakeup)) b.AppendLine("Hair and makeup: " + author.HairMakeup.Trim() + (hasGroomingReference ? " Apply this fixed style grooming contract; do not keep the identity image's current hairstyle and do not author a different look." : " Apply this one authored grooming direction; do not keep the identity image's current hairstyle."));
        if (!string.IsNullOrWhiteSpace(look)) b.AppendLine("Hero look: " + look);
        b.AppendLine("The look must be complete from head to shoes. Use one coherent outfit for this reference; do not add another layer or a different garment in the same wearing role.");
        b.AppendLine();
        b.AppendLine("ACTION");
        // The lock is written only when the stance or the hands/arms field is set. Any other blank
        // field then reads "natural" through Keep.
        if (action is not null && (!string.IsNullOrWhiteSpace(action.StanceWeight) || !string.IsNullOrWhiteSpace(action.HandsArms)))
            b.AppendLine($"ACTION LOCK — stance/weight: {Keep(action.StanceWeight)}; hands/arms: {Keep(action.HandsArms)}; legs: {Keep(action.LegLine)}; torso: {Keep(action.Torso)}; head/gaze: {Keep(action.HeadGaze)}; expression: {Keep(action.Expression)}.");
        else b.AppendLine("Use one natural, style-compatible standing action that keeps the complete outfit readable.");
        b.AppendLine("Do not introduce a prop that is not part of the look; if the action needs a carried object, use only the authored carried accessory.");
        b.AppendLine();
        b.AppendLine("PHOTOGRAPHY");
        if (!string.IsNullOrWhiteSpace(author.Photography)) b.AppendLine("Style photography: " + author.Photography.Trim());
        b.AppendLine("For this look reference, use a clean, simple neutral studio backdrop and even light so the complete outfit is readable. Do not copy the style reference's location, background, props or its original pose. The final cover will supply its own background plate and poster layout.");
        b.AppendLine("Full-body composition: show the complete outfit from head to shoes, with the person placed naturally and with visible breathing room above the head and below the shoes. Do not crop the outfit above the knee and do not use an arm's-length selfie crop for this reference.");
        b.AppendLine("The look reference must read as a real photograph with believable fabric drape, contact shadows and natural skin texture.");
        b.AppendLine();
        // Example: with a model and two style images, the text names reference 1 as the face and
        // "the remaining 2" as style evidence.
        b.AppendLine("REFERENCE ORDER");
        if (hasModel) b.AppendLine("Reference 1 is the selected cover model's head/face and the only identity authority.");
        if (styleReferenceCount > 0) b.AppendLine($"The remaining {styleReferenceCount} reference(s) are saved style/original outfit evidence; they supply silhouette, palette, material, grooming and mood only, never identity.");
        if (hasGroomingReference)
        {
            // The board follows the face and the style images. With a model and 3 style references
            // it is reference 2 + 3 = 5; without a model and with 2 style references it is 1 + 2 =
            // 3.
            var groomingReferenceIndex = (hasModel ? 2 : 1) + styleReferenceCount;
            b.AppendLine($"Reference {groomingReferenceIndex} is the fixed style grooming board: use only its hairstyle shape, makeup colours and finish. Do not copy its face, identity, outfit, background, text or logos. The written grooming description is the authority and must stay consistent with the final poster.");
        }
        b.AppendLine();
        b.AppendLine("OUTPUT");
        b.AppendLine("Output one clean look reference photograph only. No poster, typography, captions, board, collage, flat-lay or product cutout. No Chinese characters or extra text.");
        // Validate sees exactly the trimmed string that is returned, with no trailing blank line.
        var result = b.ToString().Trim();
        PhotoEnglish.Validate(result);
        return result;
    }

    /// <summary>
    /// A blank action field becomes "natural", so the lock sentence never has empty slots.
    /// </summary>
    private static string Keep(string? value) => string.IsNullOrWhiteSpace(value) ? "natural" : value.Trim();
}
