using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Final raster-overlay exclusion wording. It belongs only to the image
/// generation request, never to a video prompt.
/// </summary>
public static class ImageOutputPolicy
{
    /// <summary>
    /// Apply and ApplyCover find earlier copies by exact ordinal match, so editing this text leaves
    /// old copies in stored prompts unremoved.
    /// </summary>
    public const string Rule = "[Final image: remove scene overlays]\n" +
        "Remove every visible text, caption, title, logo, account label, timestamp, platform badge, QR code, decorative typography and similar overlay that is not physically part of the supplied customer product design, including any such item listed in a scene analysis or visible scene elements. Add none. Preserve genuine prints, embroidery and trademarks only where physically part of the supplied product; never treat a reference image's background logo or overlay as product design.";

    /// <summary>
    /// Same exclusion, with the cover's authored lettering explicitly
    /// allow-listed.
    /// </summary>
    public const string CoverRule = "[Final image: cover typography]\n" +
        "Preserve exactly the authored cover title, subtitle and caption specified above, spelled and cased exactly as given. Remove every other visible text, caption, logo, account label, timestamp, platform badge, QR code, decorative typography and similar overlay that is not physically part of the supplied customer product design, including any such item listed in a scene analysis or visible in a reference image. Add no other lettering. Preserve genuine prints, embroidery and trademarks only where physically part of the supplied product; never treat a reference image's background logo or overlay as part of the cover design.";

    public static string Sanitize(string prompt)
    {
        // The Chinese term is replaced with a plain string pattern, so case does not matter; the
        // English pass below ignores case.
        prompt = Regex.Replace(prompt, "水印", "text, logo or graphic overlay");
        return Regex.Replace(
            prompt,
            "watermark",
            "text, logo or graphic overlay",
            RegexOptions.IgnoreCase);
    }

    public static string Apply(string prompt)
    {
        // Sanitizing first means any watermark mention inside the prompt is rewritten before the
        // rule, whose text has no such word, is appended.
        prompt = Sanitize(prompt);
        // Removing any earlier copy before appending keeps the rule exactly once and always last,
        // so calling Apply twice gives the same result.
        return prompt.Replace(Rule, "", StringComparison.Ordinal).TrimEnd() +
            "\n" + Rule;
    }

    /// <summary>
    /// Used only for generating a cover raster. Any earlier rule is removed and
    /// the cover rule is appended last.
    /// </summary>
    public static string ApplyCover(string prompt)
    {
        prompt = Sanitize(prompt);
        // Both rules are stripped so a prompt that already went through Apply ends with only the
        // cover rule, never with two conflicting final rules.
        return prompt
            .Replace(Rule, "", StringComparison.Ordinal)
            .Replace(CoverRule, "", StringComparison.Ordinal)
            .TrimEnd() + "\n" + CoverRule;
    }

    /// <summary>
    /// Removes sentences describing a watermark, subtitle, timestamp, platform
    /// badge or QR code.
    /// </summary>
    public static string ReferenceDescription(string description) =>
        Regex.Replace(
            description,
            @"[^。！？\n]*(?:水印|字幕|时间戳|平台角标|二维码)[^。！？\n]*(?:[。！？]|$)",
            "")
        .Trim();
}
