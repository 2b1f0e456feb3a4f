/*
 * Removes eyewear mentions from a description in stages: phrases led by a preposition such as
 * "behind tinted glasses", then phrases led by wearing, wears, worn or with together with an
 * optional comma, then any bare eyewear word left. Up to three words may sit between the lead word
 * and the eyewear noun.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>Removes eyewear details from generated descriptions.</summary>
public static class WornItemText
{
    private const string EyewearWords = "sunglasses|glasses|eyeglasses|spectacles";
    private static readonly Regex EyewearPhrase = new(
        @"\s*\b(?:through|over|behind|under|past|above|across|in)\s+(?:[a-z-]+\s+){0,3}(?:sunglasses|glasses|eyeglasses|spectacles)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex WornVerbPhrase = new(
        @"\s*,?\s*\b(?:wearing|wears|worn|with)\s+(?:[a-z-]+\s+){0,3}(?:sunglasses|glasses|eyeglasses|spectacles)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyEyewear = new(
        @"\b(?:sunglasses|glasses|eyeglasses|spectacles)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string StripEyewear(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        if (!AnyEyewear.IsMatch(text)) return text;
        var cleaned = EyewearPhrase.Replace(text, "");
        cleaned = WornVerbPhrase.Replace(cleaned, "");
        cleaned = AnyEyewear.Replace(cleaned, "");
        // Example: "A woman walking, wearing black sunglasses." becomes "A woman walking": spaces
        // collapse, edge punctuation including the final full stop is trimmed, and the first
        // letter is upper-cased.
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim(' ', ',', ';', '-', ':', '.');
        if (cleaned.Length == 0) return "";
        return char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
    }
}
