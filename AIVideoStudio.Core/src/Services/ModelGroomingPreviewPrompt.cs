/*
 * Builds the fixed English instruction text for one grooming preview portrait, inserting only the
 * caller's trimmed description. The text names two images by number, Reference 1 for the person's
 * face and Reference 2 for a face-free colour board.
 */
using System.Text;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Builds the selected model's real-name grooming preview instruction.</summary>
public static class ModelGroomingPreviewPrompt
{
    public static string Build(string groomingDescription)
    {
        // A null description is treated as empty, and surrounding whitespace is trimmed before the
        // check and the insertion.
        var grooming = (groomingDescription ?? "").Trim();
        if (string.IsNullOrWhiteSpace(grooming))
        {
            // Throws ArgumentException for a missing or whitespace-only description, so no prompt
            // is built without grooming text.
            throw new ArgumentException("缺少妆发描述。", nameof(groomingDescription));
        }
        var prompt = new StringBuilder();
        // Sections TASK, IDENTITY, SAVED GROOMING and PHOTOGRAPHY are separated by blank lines;
        // only the grooming line varies between calls.
        prompt.AppendLine("TASK");
        prompt.AppendLine("Create exactly one photorealistic head-and-shoulders beauty portrait of the selected person. This is a single continuous photograph for grooming approval: no poster layout, typography, captions, borders, panels, collage, split screen, product cutouts, logos or text.");
        prompt.AppendLine();
        prompt.AppendLine("IDENTITY");
        prompt.AppendLine("Reference 1 is the selected person's head/face. Preserve that face, its facial proportions, skin tone and eye color. Do not copy any face, skin tone, age or ethnicity from the grooming board.");
        prompt.AppendLine("FACE IDENTITY LOCK — the identity reference supplies face shape, facial proportions, skin tone, eye color and visible facial marks only. It does not supply hair length, cut, parting, texture or color.");
        prompt.AppendLine("IDENTITY GROOMING IS NOT A SOURCE — the identity reference's current lip colour, blush, eyeshadow, eyeliner, brows, lashes and hairstyle are not this preview's grooming. Do not copy, preserve or blend them; apply only the saved grooming direction below.");
        prompt.AppendLine("IDENTITY EYEWEAR LOCK — if the identity reference shows glasses or other eyewear, keep the exact same frames, lens shape, colour, opacity and wearing position. If it has no eyewear, do not add glasses.");
        prompt.AppendLine();
        prompt.AppendLine("SAVED GROOMING");
        // The trimmed description is inserted verbatim, so any line breaks it contains appear
        // inside the prompt.
        prompt.AppendLine("Hair and makeup: " + grooming);
        prompt.AppendLine("GROOMING LOCK — Reference 2 is the saved style's face-free grooming colour board (hair and makeup colour chips), not a face. Use only its hair colour and makeup colours together with the saved description above for hairstyle shape, length, parting, placement and the brow/eye/blush/lip/skin recipe.");
        prompt.AppendLine("STYLE GROOMING ANCHOR — Reference 2 supplies no face, identity, age, skin tone, ethnicity, background, pose, clothing or lighting. The face identity comes only from Reference 1.");
        prompt.AppendLine();
        prompt.AppendLine("PHOTOGRAPHY");
        prompt.AppendLine("Head-and-shoulders portrait from the top of the hair to the collarbone, keeping the complete hairstyle visible. Eye-level camera, 85mm portrait lens character, soft even diffused studio light with a controlled catchlight, natural skin texture, clean light-grey seamless studio background. Do not crop the top of the head. No product, no prop, no fashion styling, no text.");
        // Restates at the end the reference numbering used throughout the prompt: Reference 1 is
        // identity, Reference 2 is colour.
        prompt.AppendLine("REFERENCE ORDER — Reference 1 is the selected person's head/face (sole identity authority). Reference 2 is the saved face-free grooming colour board (colour authority and placement description only).");
        prompt.AppendLine("Output one photograph only. No Chinese characters or extra captions.");
        // TrimEnd drops the trailing line break left by the last AppendLine.
        return prompt.ToString().TrimEnd();
    }
}
