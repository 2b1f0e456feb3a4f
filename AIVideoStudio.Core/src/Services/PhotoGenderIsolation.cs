/*
 * Builds prompt text that makes the selected identity image the only source of a person's sex and
 * gender. It also rewrites gendered words in reference prose as neutral words, so style references
 * carry no gender.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class PhotoGenderIsolation
{
    /// <summary>
    /// Word boundaries stop "he" matching inside "the" and "man" inside "woman". Possessives come
    /// first in the alternation, so "women's" is matched whole instead of as "women" plus a
    /// leftover "'s".
    /// </summary>
    private static readonly Regex GenderedWords = new(
        @"\b(?:women's|men's|herself|himself|themself|women|men|woman|man|female|male|girl|boy|she|he|her|him|hers|his)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string AuthorityInstruction(PhotoIdentityContract identity)
    {
        // A person-free source has no gender to defer to, so a neutral persona is asked for
        // instead.
        if (identity.Presence == "absent")
        {
            return "The selected identity source is confirmed person-free. Do not infer sex or gender from photography or style references; use one consistent neutral persona for the whole series.";
        }

        // Only exactly lower-case "male" or "female" adds a clause; any other value leaves just
        // the authority sentence.
        var establishes = identity.Gender switch
        {
            "male" => "; it establishes a male person",
            "female" => "; it establishes a female person",
            _ => ""
        };
        return $"The selected identity image is the only authority for the person's sex and gender{establishes}. Photography and style references may show another person; use them for composition, lighting and style only and never copy their gender, face, hair or body.";
    }

    public static string NeutralizeReferenceProse(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return GenderedWords.Replace(value, match =>
        {
            // Lower-casing lets one table serve every casing. Words with no specific mapping, such
            // as "girl" or "male", become "person".
            var replacement = match.Value.ToLowerInvariant() switch
            {
                "women" or "men" => "people",
                "she" or "he" => "they",
                "him" => "them",
                "her" or "his" or "hers" or "woman's" or "man's" => "their",
                "herself" or "himself" or "themself" => "themself",
                "women's" or "men's" => "people's",
                _ => "person"
            };
            // The replacement follows the match's casing: "SHE" gives "THEY", "Her" gives "Their",
            // and "his" gives "their".
            if (match.Value.All(char.IsUpper)) return replacement.ToUpperInvariant();
            return char.IsUpper(match.Value[0])
                ? char.ToUpperInvariant(replacement[0]) + replacement[1..]
                : replacement;
        });
    }
}
