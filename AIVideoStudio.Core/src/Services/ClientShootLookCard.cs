/*
 * Assembles the English prompt for one head-and-shoulders portrait that sets the hair and makeup
 * of a shoot while keeping the face of reference 1. BuildPrompt writes fixed sections (task,
 * identity, hair and makeup, style evidence, photography, reference order). It fills in the
 * subject noun, the authored hair and makeup text, the summary, the colour notes and the style
 * reference count from its arguments, and Sentence closes free text with a full stop. The finished
 * text goes through PhotoEnglish.Validate before it is returned.
 */
using System.Text;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Builds the prompt for the "Look" portrait that fixes the hairstyle and makeup of a shoot.
/// It is generated from the selected identity and the style evidence.
/// </summary>
public static class ClientShootLookCard
{
    /// <summary>
    /// Price, resolution and ratio constants for the look-card request. BuildPrompt does not read
    /// them.
    /// </summary>
    public const int PriceCent = 50;
    public const string Resolution = "4K";
    public const string AspectRatio = "3:4";

    /// <summary>
    /// The caller must order the references with the identity image first and the
    /// styleReferenceCount style images last, because the REFERENCE ORDER section names them that
    /// way.
    /// </summary>
    public static string BuildPrompt(ShootEnglishContent author, bool hasModel, string? gender, int styleReferenceCount)
    {
        // Without an identity image there is no Reference 1 to preserve, so the call throws
        // instead of returning a prompt.
        if (!hasModel)
            throw new InvalidOperationException("Look card 需要一张可用的人物身份图。");
        // Gender is trimmed and upper-cased, so " female " gives "adult woman". Null, empty or any
        // other value gives "adult person".
        string subject = gender?.Trim().ToUpperInvariant() switch { "FEMALE" => "adult woman", "MALE" => "adult man", _ => "adult person" };
        var pb = new StringBuilder();
        pb.AppendLine("TASK");
        pb.AppendLine($"Create exactly one photorealistic beauty look-card portrait of one {subject}. " +
            "This is a clean customer-facing reference image for the hair and makeup of one shoot. It is not a fashion board, poster or collage: " +
            "no typography, captions, borders, panels, product cutouts, flat-lay or split screen.");
        pb.AppendLine();
        pb.AppendLine("IDENTITY");
        pb.AppendLine("Reference 1 is the selected person's head/face. Preserve that face exactly: face shape, facial proportions, skin tone, eye color, eye shape, nose, lip shape, brows, hairline and every visible mole or freckle. Do not beautify, slim, widen, rejuvenate or replace the face. Do not copy a face, skin tone, age or ethnicity from the style references.");
        pb.AppendLine("This portrait is also the identity anchor for the shoot: the same person must be recognizable in every output, including close-ups.");
        pb.AppendLine("IDENTITY EYEWEAR LOCK (highest priority over grooming) — if Reference 1 visibly wears glasses or other eyewear, keep the exact same frames, lens shape, colour, opacity and wearing position; do not remove, hide or replace them for this beauty portrait. If Reference 1 has no eyewear, do not add glasses.");
        pb.AppendLine();
        pb.AppendLine("HAIR AND MAKEUP");
        pb.AppendLine("Use the single authored hairstyle and makeup direction from the style evidence. The identity image supplies face only; do not keep its current hair length, cut, parting, texture, color or makeup (lip, blush, eyeshadow, liner, brows) — apply only the authored direction. Apply:");
        // A blank HairMakeup falls back to a generic clean-makeup line, so this section always has
        // content.
        string makeup = string.IsNullOrWhiteSpace(author.HairMakeup)
            ? "Clean professional makeup that matches the style mood, with visible brows, soft eye definition and a natural lip."
            : author.HairMakeup.Trim();
        pb.AppendLine(makeup);
        pb.AppendLine("Makeup definition for the whole batch — render brows, eyeliner/eyeshadow, blush and lip color clearly enough to be copied. Keep the expression neutral with closed lips so the makeup is readable. Do not add a new mole, freckle, piercing or facial mark that is not on Reference 1.");
        pb.AppendLine();
        pb.AppendLine("STYLE EVIDENCE");
        pb.AppendLine("Style mood: " + Sentence(author.Summary));
        // This line is skipped when the list is empty. Blank entries are dropped before the
        // entries are joined with "; ".
        if (author.ColorRelationships.Count > 0)
            pb.AppendLine("Makeup/color mood: " + Sentence(string.Join("; ", author.ColorRelationships.Where(value => !string.IsNullOrWhiteSpace(value)))) +
                " Use these only as grooming/palette evidence, never as clothing or background.");
        pb.AppendLine("Do not render the target product, the outfit from the style reference, its props, its location or its background. A simple plain black or neutral crew-neck top is sufficient; no logos, prints, jewellery or text.");
        pb.AppendLine();
        pb.AppendLine("PHOTOGRAPHY");
        pb.AppendLine("Head-and-shoulders beauty portrait, front-facing and centered. Show the top of the head through the upper chest, with the full forehead and chin inside the frame; eyes near the upper third. Use a neutral light-grey seamless studio backdrop, soft even beauty light from the front, gentle fill under the eyes and a clean 85mm portrait-lens perspective. This image defines makeup and hair, not the shoot's location or lighting.");
        pb.AppendLine();
        pb.AppendLine("REFERENCE ORDER");
        pb.AppendLine("Reference 1 is the selected person's head/face and the only identity source.");
        // With a count of zero, the style sentence is left out and only Reference 1 is described.
        if (styleReferenceCount > 0)
            pb.AppendLine($"The final {styleReferenceCount} reference(s) are style/grooming evidence only: use them for hairstyle finish, makeup palette and mood. Never copy their people, faces, skin tone, clothing, props, background, logos or text.");
        pb.AppendLine();
        pb.AppendLine("Output one portrait photograph only. No Chinese characters or extra captions.");
        string prompt = pb.ToString();
        PhotoEnglish.Validate(prompt);
        return prompt;
    }

    /// <summary>
    /// Trims the text and adds a full stop unless it already ends in '.', '!' or '?'. Example:
    /// "soft warm tones " gives "soft warm tones."; a whitespace-only value gives "".
    /// </summary>
    static string Sentence(string value)
    {
        string text = value.Trim();
        if (text.Length == 0) return "";
        return text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";
    }
}
