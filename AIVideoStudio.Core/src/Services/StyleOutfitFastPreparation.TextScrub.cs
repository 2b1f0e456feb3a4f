/*
 * Declares shared caches, in-flight task maps and lock gates, plus regexes and helpers that
 * classify row JSON, image entries, clothing layers and scene wording for a larger partial class.
 * The JSON helpers walk a tree recursively and build a path for each string value, such as
 * ".scene.title" or "[2]" appended to the caller's starting path. CollectCjkFailures reports up to
 * three paths whose strings contain CJK ideographs. CollectCjkWords gathers distinct CJK runs.
 * ScrubField and ScrubTree rewrite such strings in place with the output of ScrubEnglish, keeping
 * it only if a two-letter Latin run survives.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
using Image = AIVideoStudio.Core.Models.StyleOutfitImage;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    private sealed record SceneAnswer(JsonObject Scene, string Receipt, DateTimeOffset At, bool ActionRepair = false);
    private sealed record ProductAnswer(StyleOutfitAuthorResponse Response, DateTimeOffset At);

    /// <summary>
    /// Gates compare keys case-insensitively, while the flight and cache maps below use ordinal
    /// comparison, so two keys that differ only in case share one gate but not one cache entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The task sits inside a Lazy, so it is created only when Value is read; a wrapper that is
    /// built and then discarded in a race never starts any work.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<SceneAnswer>>> SceneFlights = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, Lazy<Task<StyleOutfitAuthorResponse>>> RepairFlights = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, SceneAnswer> SceneCache = new(StringComparer.Ordinal);
    private static readonly TimeSpan SceneCacheTtl = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, Lazy<Task<StyleOutfitAuthorResponse>>> ProductFlights = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, ProductAnswer> ProductCache = new(StringComparer.Ordinal);
    /// <summary>
    /// CjkText finds one ideograph in the CJK Unified Ideographs block and serves as a yes/no test;
    /// CjkRun below matches whole runs so the matched words can be extracted.
    /// </summary>
    private static readonly Regex CjkText = new(@"[\u4e00-\u9fff]", RegexOptions.Compiled);
    private static readonly Regex CjkRun = new(@"[\u4e00-\u9fff]+", RegexOptions.Compiled);
    /// <summary>
    /// The pattern is unanchored, so any text with two adjacent ASCII letters passes; a lone "a" or
    /// text made only of digits does not.
    /// </summary>
    private static readonly Regex LatinWord = new(@"[A-Za-z]{2}", RegexOptions.Compiled);
    /// <summary>
    /// Covers curly quotes, the CJK Symbols and Punctuation block and the fullwidth ASCII forms.
    /// </summary>
    private static readonly Regex FullWidthPunctuation = new(@"[\u2018\u2019\u201c\u201d\u3000-\u303f\uff01-\uff5e]", RegexOptions.Compiled);
    private static readonly Regex WideSpace = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// The punctuation mark is captured so that a replacement can keep it while removing the
    /// whitespace in front of it.
    /// </summary>
    private static readonly Regex SpaceBeforePunctuation = new(@"\s+([,.;:!?])", RegexOptions.Compiled);
    /// <summary>
    /// Only a lowercase "a" is matched, and "u" is left out, so "a uniform" is not flagged.
    /// </summary>
    private static readonly Regex ArticleBeforeVowel = new(@"\ba ([aeioAEIO])", RegexOptions.Compiled);
    private static readonly HashSet<string> ActionStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "subject", "the", "a", "an", "with", "and", "while", "body", "shot",
        "crop", "frame", "visible", "slightly", "naturally",
    };
    private static readonly Regex SceneOverheadView = new(
        @"\b(?:top[- ]down|overhead|bird'?s[- ]eye|downward perspective|looking (?:directly |straight |steeply |slightly )?down(?:ward)?|looks (?:directly |straight )?down|from above)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SceneOverheadBodyClaim = new(
        @"\b(?:full[- ]body|head[- ]to[- ](?:toe|feet)|(?:below|beneath|under) (?:the |her |his |their )?feet|feet (?:are |stay |remain )?(?:visible|in (?:the )?frame|included)|to the feet)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The lazy quantifier allows at most 40 characters other than a period between "feet" and
    /// "outside", so both words must fall in the same sentence.
    /// </summary>
    private static readonly Regex SceneOverheadShadowOutside = new(
        @"\b(?:below|beneath|under) (?:the |her |his |their )?feet[^.]{0,40}?outside",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly string[] FullBodyFramePhrases =
    {
        "full body", "full-body", "full length", "full-length", "head to toe", "head-to-toe",
        "entire body", "head to feet", "head-to-feet", "full height", "full figure",
        "full-figure", "full silhouette", "complete figure", "complete standing figure",
        "whole body", "whole-body", "entire figure", "head to boots", "head-to-boots",
        "head to shoes", "head-to-shoes", "top of head to shoes", "top of head to feet",
    };

    private static readonly string[] BodyCutPhrases =
    {
        "mid-thigh", "mid thigh", "waist up", "waist-up", "hip up", "hip-up",
        "knee up", "shin up", "cropping from knee", "cropping from shin",
        "cropping at the knee", "cropping at the knees", "cropped at the knee",
        "cropped at the knees", "chest up", "chest-up", "shoulder up", "shoulder-up",
    };
    /// <summary>
    /// Allows up to four words between "turned" and "from", e.g. "face turned slightly left away
    /// from the camera".
    /// </summary>
    private static readonly Regex SceneFaceAway = new(
        @"(?:face\s+turned(?:\s+\w+){0,4}\s+(?:from|away\s+from)\s+the\s+(?:lens|camera)|face\s+in\s+profile|facing\s+away|back\s+to\s+the\s+camera|from\s+behind)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SceneDirectGaze = new(
        @"(?:direct(?:\s+\w+){0,2}\s+gaze|gaze(?:\s+\w+){0,2}\s+direct|eyes?\s+(?:to|into|towards?|at)\s+the\s+(?:lens|camera)|looking\s+(?:directly\s+)?(?:at|into)\s+the\s+(?:lens|camera))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the start: "the grey concrete wall" matches through up to four listed
    /// adjectives, but "red wall" does not, because "red" is not in the list.
    /// </summary>
    private static readonly Regex SceneSurfaceObjectText = new(
        @"^(?:the\s+)?(?:(?:white|grey|gray|black|concrete|stone|brick|plaster|studio|seamless|plain|smooth|textured|wooden|metal)\s+){0,4}(?:floor|flooring|wall|background|backdrop|ground|grounds|sky|architecture|sidewalk|pavement|street|cyclorama|surface)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Must match the whole role string; "scene_floor" matches, "floor_mat" does not.
    /// </summary>
    private static readonly Regex SceneSurfaceRole = new(
        @"^(?:scene_)?(?:surface|background|backdrop|floor|wall|ground|ground_support|cyclorama)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// These word lists have no IgnoreCase flag, and their guards reject only lowercase letters and
    /// digits around a word, so text must be lowercased first; "Jacket" does not match.
    /// </summary>
    private static readonly Regex LookGarmentWords = new(
        @"(?<![a-z0-9])(trousers?|pants|jeans|denim|skirts?|dresses|dress|jumpsuit|overalls?|leggings?|jacket|coats?|parka|puffer|cardigan|sweaters?|hoodie|sweatshirt|shirts?|blouses?|blazer|kimono|trench|cape|poncho|gown)(?![a-z0-9])",
        RegexOptions.Compiled);
    /// <summary>
    /// The base-layer alternative sits outside the word guards, so it also matches inside longer
    /// tokens.
    /// </summary>
    private static readonly Regex BasicsWords = new(
        @"(?<![a-z0-9])(bra|briefs?|panties|boyshorts|shorts|tank|camisole|undershirt|underwear|undergarment|lingerie|brassiere)(?![a-z0-9])|base[ _-]?layer",
        RegexOptions.Compiled);
    private static readonly Regex SwimwearWords = new(
        @"(?<![a-z0-9])(swimsuit|bikini|bodysuit|thong|slip)(?![a-z0-9])",
        RegexOptions.Compiled);
    private static readonly Regex LegwearWords = new(
        @"(?<![a-z0-9])(socks?|stockings?|warmers?)(?![a-z0-9])",
        RegexOptions.Compiled);

    /// <summary>
    /// A missing key and a null value both yield "", so callers can treat every result as a trimmed
    /// non-null string.
    /// </summary>
    internal static string ReadValue(IReadOnlyDictionary<string, string> source, string key)
    {
        if (!source.TryGetValue(key, out var value))
            return "";
        return (value ?? "").Trim();
    }

    internal static string FormatImageTags(IEnumerable<int> ordinals) =>
        string.Join(", ", ordinals.Select(n => n > 0 ? "@Image" + n : "@Image?"));

    /// <summary>
    /// A missing Kind gives "". GetValue&lt;string&gt; throws if Kind holds a JSON value that is
    /// not a string.
    /// </summary>
    internal static string RowKind(JsonObject row) =>
        (row["Kind"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();

    internal static bool IsModelRowAt(JsonObject row, int ordinal)
    {
        // The node is read through ToString, so both a numeric 2 and a string "2" parse as ordinal
        // 2.
        if (!int.TryParse(row["Ordinal"]?.ToString(), out var value) || value != ordinal)
            return false;
        var kind = RowKind(row);
        return kind is "model_reference" or "base_layer";
    }

    internal static bool LooksLikeBaseLayer(string role, string description)
    {
        // Uses substring tests on the joined role and description, so "briefs" also matches inside
        // longer words.
        var text = (role + " " + description).ToLowerInvariant();
        bool HasAny(params string[] words) => words.Any(word => text.Contains(word, StringComparison.Ordinal));
        return HasAny("base_layer", "underwear", "undergarment", "lingerie", "brassiere", "camisole", "undershirt", "briefs", "panties", "boyshorts");
    }

    /// <summary>
    /// Only the file name is checked, so a "target-face" folder in the path does not count.
    /// </summary>
    internal static bool HasTargetFace(IReadOnlyList<Image> images) =>
        images.Any(image => Path.GetFileName(image.Path).Contains("target-face", StringComparison.OrdinalIgnoreCase));

    internal static bool IsSameImage(Image mine, Image other) =>
        string.Equals(mine.Id, other.Id, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mine.Path, other.Path, StringComparison.OrdinalIgnoreCase);

    internal static string LayerOf(string role)
    {
        // Tokens are tested in the order inner, base, mid, outer, so "outer_base" yields "base".
        // Whole tokens must match, so "innerwear" yields "single".
        var parts = role.ToLowerInvariant().Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Contains("inner")) return "inner";
        if (parts.Contains("base")) return "base";
        if (parts.Contains("mid")) return "mid";
        if (parts.Contains("outer")) return "outer";
        return "single";
    }

    private static void CollectCjkFailures(JsonNode node, string path, List<string> failures)
    {
        // The cap is checked on entry, so once three failures exist, every remaining call returns
        // at once.
        if (failures.Count >= 3)
            return;
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj)
                    CollectCjkFailures(pair.Value, path + "." + pair.Key, failures);
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    CollectCjkFailures(array[i], path + "[" + i + "]", failures);
                break;
            case JsonValue value:
                // Values that are not strings, such as numbers and booleans, are skipped.
                if (value.TryGetValue<string>(out var text) && CjkText.IsMatch(text))
                    failures.Add(path + " must be English only");
                break;
        }
    }

    private static void ScrubField(JsonObject owner, string key, string path, string fallback, List<string> scrubbed)
    {
        // Only strings that contain an ideograph are touched; other types and pure-Latin text are
        // left as they are.
        if (owner[key] is not JsonValue value || !value.TryGetValue<string>(out var text) || !CjkText.IsMatch(text))
            return;
        var cleaned = ScrubEnglish(text);
        if (cleaned.Length >= 2 && LatinWord.IsMatch(cleaned))
        {
            owner[key] = cleaned;
            scrubbed.Add(path);
            return;
        }
        // With a null fallback and an unusable cleaned text, the CJK string stays in place and the
        // path is not recorded.
        if (fallback != null)
        {
            owner[key] = fallback;
            scrubbed.Add(path);
        }
    }

    private static void ScrubTree(JsonNode node, string path, JsonObject owner, string key, List<string> scrubbed)
    {
        switch (node)
        {
            case JsonObject obj:
                // The property list is copied first because assigning owner[key] in a later step
                // changes the object being enumerated.
                foreach (var pair in obj.ToArray())
                    ScrubTree(pair.Value, path + "." + pair.Key, obj, pair.Key, scrubbed);
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    ScrubTree(array[i], path + "[" + i + "]", null, null, scrubbed);
                break;
            case JsonValue value:
                if (owner != null && key != null && value.TryGetValue<string>(out var text) && CjkText.IsMatch(text))
                {
                    var cleaned = ScrubEnglish(text);
                    if (cleaned.Length >= 2 && LatinWord.IsMatch(cleaned))
                    {
                        owner[key] = cleaned;
                        scrubbed.Add(path);
                    }
                }
                break;
        }
    }

    private static void CollectCjkWords(JsonNode node, List<string> words)
    {
        // The limit of five is checked only on entry, so one string with many runs can push the
        // list past five.
        if (words.Count >= 5)
            return;
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj)
                    CollectCjkWords(pair.Value, words);
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    CollectCjkWords(array[i], words);
                break;
            case JsonValue value:
                if (value.TryGetValue<string>(out var text))
                {
                    foreach (Match match in CjkRun.Matches(text))
                    {
                        // Each run is added only once; a repeated run does not take a second slot.
                        if (!words.Contains(match.Value, StringComparer.Ordinal))
                            words.Add(match.Value);
                    }
                }
                break;
        }
    }
}
