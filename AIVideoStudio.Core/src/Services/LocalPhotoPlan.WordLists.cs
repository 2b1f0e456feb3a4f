/*
 * Holds the fixed prompt text and word lists that the photo-planning code uses to ask a model for
 * product rows, and to sort product text into colours and wearing roles. The no-reference product
 * instruction is built once, when the type initializes, by rewriting a longer reference-based
 * instruction in three places. The lowercase sets are lookup tables: the colour set backs
 * FirstColourWord, and the stop-word and bag sets stay private to the partial class. The role
 * helpers classify a free-text role string by substring or token tests, and treat a null or blank
 * role as no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services
{
    /// <summary>
    /// High-context planning and prompt text for wearing references.
    /// </summary>
    public static partial class LocalPhotoPlan
    {
        /// <summary>
        /// Each Replace is ordinal and exact. If a searched phrase in the base text is reworded,
        /// Replace returns the string unchanged and the reference wording silently stays in this
        /// prompt. So the opening sentence, the Region/Reference example pair and the "Do not
        /// infer..." sentence must keep matching character for character. The rewrite points the
        /// comparison at the required target, turns the Region and Reference example values into
        /// non-reference placeholders, and requires Reference to be exactly "not applicable".
        /// </summary>
        public static readonly string ProductsInstructionNoReference =
            "Compare each supplied product to the final style reference. Ignore face, hair, graphics, branding. Return compact JSON with a named object per exact supplied key, for example {\"Rows\":[{\"Key\":1,\"Role\":\"wearing role\",\"Description\":\"visible product facts\",\"HowWorn\":\"replace\",\"Waistband\":\"lower-body rows only\",\"Shape\":true,\"Wear\":true,\"Color\":true,\"Rank\":1,\"Region\":\"observed reference region\",\"Reference\":\"geometry required by reference\",\"Geometry\":[\"roomy volume\",\"hip length\",\"loose ease\",\"soft drape\",\"outer layer\",\"rests on shoulders\"],\"Differences\":[],\"Reason\":\"brief rationale\"}]}. All fields required. HowWorn says how the piece is put on relative to what the wearer already wears in that region, judged from the garment itself and never from its role name: \"over\" for outerwear that is made to be worn on top of another top — open-front or zip-through jackets, coats, puffers, parkas, blazers, cardigans, gilets and down vests, fur outerwear — so the wearer keeps their own top underneath and the torso is never bare; \"replace\" for every other piece, including a pullover hoodie, sweatshirt or sweater even when it is the outermost top. Geometry is six quoted English phrases in order: volume, length, ease, drape, layering, support. No numerical geometry. Shape, Wear, Color are JSON booleans. Rank is an integer, one is best. Use brief text; a description can have up to 18 words, and up to 30 for the required product. The required product is the piece the photograph displays, so its description must state every visible colour area and edge treatment in place: body material and colour, plus each visible trim, band, panel, edge, closure, pocket, strap and hardware, naming its colour whenever it differs from the body. Never leave out a visible contrast trim and never merge two visible panels into one word. Count every visible closure and hardware element — zipper sliders and pulls, snap buttons, buckles, drawcord tips and aglets — and state the exact count and placement; a zipper with one slider must never be described as a two-way zipper or as having two pulls. Shape and Wear are physical compatibility checks against the required target, not a judgment that the candidate must look like the reference garment: a different width, volume, length, shape or styling direction from the reference photograph is a valid styling alternative, so keep Shape=true and leave Differences=[] when the candidate can be worn with the target in its own role. Differences lists only conflicts that prevent wearing it together with the target (for example the candidate would cover, replace or sit outside the target on the same body region); minor details and colours are never conflicts. An inner layer worn under the target is Wear=true even when the reference shows a different inner layer; set Wear=false only when the candidate would physically cover or replace the target or cannot be worn in that position. Color is a colour-usage check, never a similarity check: set Color=true whenever the candidate can be worn exactly as shown, in its own real colour and print, even when that colour differs completely from the reference photograph; a different colour, wash, print or finish is a normal styling choice and is never a colour conflict. Set Color=false only when this exact product cannot be used in its own colour and would require a virtual recolour; this route never recolours, so Color=false drops the candidate from the look. Role identifies wearing position and layer, not product style or length; competing variants use the same role. The required product is the display target and must stay visible: set Wear=false and explain when the candidate would be worn over it and cover or replace it; never select an outer layer in the required product's body region. Do not infer unavailable views or return source IDs. A row may carry SavedFacts or SavedAttributes: these are saved catalog evidence for that product, and the target's saved category, fit, length and construction are authoritative when they agree with the image. Use them only to keep the English description and geometry consistent with the real product; write English only and never quote, translate or copy raw non-English text, never invent details they do not support. Every supplied product Key appears exactly once in Rows: a product supplied with several images (its ImageOrdinals list several transport numbers) is still ONE product row keyed to its Key, never one row per image and never an invented extra Key. CandidateImageOrdinals are style-library comparison thumbnails, not products: never write a Rows row for them. Write every field in English only; never include Chinese characters."
                .Replace(
                    "Compare each supplied product to the final style reference. Ignore face, hair, graphics, branding.",
                    "Compare each supplied product to the required target only. No style-reference photograph is supplied in this pass: judge every product from its own images and from its physical compatibility with the required target. Ignore face, hair, graphics, branding.",
                    StringComparison.Ordinal)
                .Replace("\"Region\":\"observed reference region\",\"Reference\":\"geometry required by reference\"", "\"Region\":\"body region this piece occupies\",\"Reference\":\"not applicable\"", StringComparison.Ordinal)
                .Replace("Do not infer unavailable views or return source IDs.", "Do not infer unavailable views or return source IDs. There is no reference photograph in this request: Reference must be exactly \"not applicable\" for every row, and Region names the piece's own body region (for example torso, waist and legs, feet, head, carried).", StringComparison.Ordinal);

        /// <summary>
        /// Entries are lowercase and compared ordinally, so callers must lowercase first, as
        /// FirstColourWord does; a lookup of "Navy" as written would miss.
        /// </summary>
        private static readonly HashSet<string> ColourWords = new(StringComparer.Ordinal)
        {
            "black", "white", "cream", "ivory", "grey", "gray", "beige", "tan", "brown", "camel", "khaki",
            "navy", "blue", "denim", "green", "olive", "sage", "red", "burgundy", "maroon", "pink", "rose",
            "purple", "lilac", "yellow", "orange", "silver", "gold", "charcoal"
        };

        /// <summary>
        /// The comparer ignores case, so "With" and "with" hit the same entry without the token
        /// being lowercased first.
        /// </summary>
        private static readonly HashSet<string> DescriptionStopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "with", "from", "that", "this", "worn", "over", "under", "into", "near", "and", "the", "a", "an",
            "of", "on", "in", "for", "its", "their"
        };

        /// <summary>
        /// Generic placement and layering words rather than garment types; lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> RoleStopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "accessory", "accessories", "layer", "item", "wearing", "position", "body", "support", "piece", "main", "style"
        };

        /// <summary>
        /// Lookups match a whole string and ignore case. Alongside the bag nouns and their plurals,
        /// the set holds carrying-style words such as "crossbody" and "shoulder".
        /// </summary>
        private static readonly HashSet<string> BagFamilyTokens = new(StringComparer.OrdinalIgnoreCase)
        {
            "bag", "bags", "tote", "totes", "handbag", "handbags", "purse", "backpack", "crossbody", "satchel", "pouch", "clutch", "shoulder"
        };

        /// <summary>
        /// Covers construction details (pockets, zips, seams, soles, laces), placement words and a
        /// colour subset that also holds "dark" and "light". It is a separate list from
        /// ColourWords, so adding a colour to one does not add it to the other.
        /// </summary>
        private static readonly HashSet<string> PieceDuplicateStopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "pocket", "pockets", "sleeve", "sleeves", "cuff", "cuffs", "hem", "hems", "collar", "waist",
            "waistband", "zip", "zips", "zipper", "zippers", "button", "buttons", "closure", "closures", "seam",
            "seams", "stitch", "stitches", "stitching", "lining", "strap", "straps", "flap", "flaps", "ribbed",
            "elastic", "elasticated", "front", "back", "side", "sides", "leg", "legs", "length", "hardware",
            "print", "graphic", "panel", "panels", "belt", "belts", "drawstring", "drawstrings", "toggle",
            "toggles", "sole", "soles", "heel", "heels", "tongue", "lace", "laces", "pleat", "pleats", "pleated", "topstitch", "topstitching", "woven", "knit", "knitted",
            "black", "white", "grey", "gray", "navy", "beige", "yellow", "silver", "gold", "cream", "blue",
            "brown", "green", "red", "pink", "ivory", "dark", "light"
        };

        /// <summary>
        /// Lowercases with the invariant culture, splits on every run of characters outside a-z and
        /// 0-9, and returns the first token found in ColourWords, or null when none is. Example:
        /// "Dark-Navy/White trim" gives dark, navy, white, trim; "dark" is not in the set, so the
        /// result is "navy". Accented or non-Latin letters act as separators, and a leading
        /// separator yields an empty first token that simply fails the lookup.
        /// </summary>
        internal static string? FirstColourWord(string text) => Regex
            .Split(text.ToLowerInvariant(), "[^a-z0-9]+")
            .FirstOrDefault(ColourWords.Contains);

        /// <summary>
        /// Ordinal, case-sensitive substring test. An empty needles array gives false, while an
        /// empty-string needle matches every value.
        /// </summary>
        internal static bool ContainsAny(string value, string[] needles) =>
            needles.Any(n => value.Contains(n, StringComparison.Ordinal));

        internal static bool IsEyewearRole(string? role)
        {
            // A null role becomes empty and so matches nothing; lowercasing first makes the
            // following ordinal tests effectively case-insensitive.
            var r = (role ?? "").ToLowerInvariant();
            // These are substring tests, so "sunglass" also covers "sunglasses", and
            // "face_accessory" only matches with its underscore.
            return r.Contains("eyewear", StringComparison.Ordinal) || r.Contains("glasses", StringComparison.Ordinal) ||
                   r.Contains("sunglass", StringComparison.Ordinal) || r.Contains("face_accessory", StringComparison.Ordinal);
        }

        internal static bool IsOuterwearCandidateRole(string? role)
        {
            // Returning early keeps null and blank roles away from LayerTokens and from the final
            // Contains call.
            if (string.IsNullOrWhiteSpace(role)) return false;
            var tokens = LayerTokens(role);
            // Token membership needs an exact word. The last test is a case-insensitive substring,
            // so any role containing "outer" anywhere, such as "OuterShell", returns true whatever
            // LayerTokens produces.
            return tokens.Contains("outer") || tokens.Contains("outerwear") || tokens.Contains("jacket") ||
                   tokens.Contains("cardigan") || tokens.Contains("coat") || tokens.Contains("blazer") ||
                   tokens.Contains("parka") || tokens.Contains("trench") || tokens.Contains("vest") ||
                   // The same layer occasionally reaches identification as one joined word.
                   role.Contains("outer", StringComparison.OrdinalIgnoreCase);
        }
    }
}
