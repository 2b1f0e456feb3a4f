namespace AIVideoStudio.Core.Services;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

/// <summary>
/// Deterministic, bounded capture-plan support for fast product-reference building.
/// </summary>
public static partial class LocalPhotoPlan
{
    public static StyleOutfitView BindView(string piece, string view, IReadOnlyList<StyleOutfitImage> images, bool outside)
    {
        if (outside)
        {
            // A piece outside the frame gets no images and the fixed view "out_of_frame", whatever
            // view was asked for.
            return new StyleOutfitView(piece, "out_of_frame", Array.Empty<string>(), false);
        }

        // An image with no View matches any requested view. The first such image or exact match,
        // trimmed and compared ignoring case, wins.
        var match = images.FirstOrDefault(image =>
            image.View is null || string.Equals(image.View.Trim(), view.Trim(), StringComparison.OrdinalIgnoreCase));
        // When no image matches the view, the first image stands in and the last argument records
        // that substitution. images must be non-empty here, or indexing [0] throws.
        return new StyleOutfitView(piece, view, new[] { (match ?? images[0]).Id }, match is null);
    }

    /// <summary>Rewrites a photographic recipe into a non-optical mirror description.</summary>
    public static string MirrorFreePerformanceText(string text)
    {
        // Blank input comes back unchanged. The replacements below run longest phrase first, so
        // "mirror reflection point" is rewritten before the bare "reflection point" rule could
        // take only part of it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // The model's original phrases are structured as "the (mirror) reflection point".
        // Expand each form in place, preserving the remainder of the following sentence.
        return text
            .Replace("at the phone screen or mirror reflection point", "at the phone screen or the background plate's mirror reflection when the plate shows a mirror, otherwise at the camera lens", StringComparison.OrdinalIgnoreCase)
            .Replace("mirror reflection point", "the background plate's mirror reflection when the plate shows a mirror, otherwise the camera lens", StringComparison.OrdinalIgnoreCase)
            .Replace("reflection point", "the background plate's mirror reflection when the plate shows a mirror, otherwise the camera lens", StringComparison.OrdinalIgnoreCase)
            .Replace("towards the mirror", "towards the mirror visible in the background plate, or towards the camera lens when the plate has no mirror", StringComparison.OrdinalIgnoreCase)
            .Replace("toward the mirror", "toward the mirror visible in the background plate, or toward the camera lens when the plate has no mirror", StringComparison.OrdinalIgnoreCase)
            .Replace("into the mirror", "into the mirror visible in the background plate, or toward the camera lens when the plate has no mirror", StringComparison.OrdinalIgnoreCase)
            .Replace("in the mirror", "in the mirror visible in the background plate, or in the camera preview when the plate has no mirror", StringComparison.OrdinalIgnoreCase);
    }

    private static string S(JsonNode x) =>
        x is JsonValue value && value.TryGetValue<string>(out var text) && string.IsNullOrWhiteSpace(text) is false
            ? text
            : throw new InvalidDataException("Missing compact text");

    private static string? OptionalS(JsonNode x)
    {
        if (x is not JsonValue value || value.TryGetValue<string>(out var text) is false || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return text.Trim();
    }

    private static int Ordinal(JsonNode node, int fallback)
    {
        if (node is JsonValue value
            && (value.TryGetValue<int>(out var number)
            || value.TryGetValue<string>(out var text) && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            && number > 0)
        {
            return number;
        }

        return fallback;
    }

    private static string[] SS(JsonNode x) => (x as JsonArray)?.Select(S).ToArray() ?? Array.Empty<string>();

    private static string[] Six(JsonNode x)
    {
        // S throws on any blank or non-string entry, so one bad element fails the whole array,
        // unlike RowSix.
        var values = (x as JsonArray)?.Select(S).ToArray() ?? Array.Empty<string>();
        if (values.Length >= 6)
        {
            // Extra entries beyond six are dropped and short arrays are padded with empty strings,
            // so the result always has length 6.
            return values[..6];
        }

        var padded = new string[6];
        Array.Copy(values, padded, values.Length);
        for (var i = values.Length; i < 6; i++)
        {
            padded[i] = "";
        }
        return padded;
    }

    /// <summary>
    /// A row phrase as text; anything that is not a non-blank string becomes empty
    /// instead of failing the whole rows response.
    /// </summary>
    private static string RowTextOf(JsonNode x) =>
        x is JsonValue value && value.TryGetValue<string>(out var text) && string.IsNullOrWhiteSpace(text) is false
            ? text
            : "";

    /// <summary>
    /// The row's geometry as six phrases. A missing or unusable entry keeps the
    /// neutral fallback.
    /// </summary>
    private static string[] RowSix(JsonNode x)
    {
        // Each unusable entry is replaced in place by the fallback, so positions are kept rather
        // than compacted.
        var values = (x as JsonArray)?.Select(item => RowTextOf(item) is { Length: > 0 } text ? text : RowGeometryFallback).ToArray() ?? Array.Empty<string>();
        var padded = new string[6];
        // Copying at most six entries truncates longer arrays. The loop then fills only the slots
        // a shorter array left empty.
        Array.Copy(values, padded, Math.Min(values.Length, 6));
        for (var i = values.Length; i < 6; i++)
        {
            padded[i] = RowGeometryFallback;
        }

        return padded;
    }

    /// <summary>
    /// One yes/no judgement, accepted either as a JSON boolean or as a word;
    /// null means the slot is absent or unreadable.
    /// </summary>
    internal static bool? RowVerdict(JsonNode node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<bool>(out var boolean))
            {
                return boolean;
            }

            if (value.TryGetValue<string>(out var text))
            {
                // Words are matched after trimming and upper-casing with the invariant culture, so
                // " yes " and "Yes" both count. Any other word gives null rather than a guess.
                switch (text.Trim().ToUpperInvariant())
                {
                    case "TRUE" or "YES" or "1": return true;
                    case "FALSE" or "NO" or "0": return false;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// An absent or unreadable verdict defaults to true unless the caller passes another fallback.
    /// </summary>
    internal static bool RowBool(JsonNode node, bool fallback = true) => RowVerdict(node) ?? fallback;

    internal static string? RowText(JsonNode node, string? fallback)
        => node is JsonValue value && value.TryGetValue<string>(out var text) && string.IsNullOrWhiteSpace(text) is false ? text : fallback;

    private static string RowTextOr(JsonNode node, string fallback) => RowText(node, fallback) ?? fallback;

    /// <summary>
    /// The non-blank text entries of an array answer; anything else yields none.
    /// </summary>
    internal static string[] RowStrings(JsonNode node)
    {
        if (node is not JsonArray array)
        {
            return Array.Empty<string>();
        }

        return array
            .Select(RowTextOf)
            .Where(text => text.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Why each row's answers are unusable: what is missing and what is present but
    /// the wrong shape, reported apart.
    /// </summary>
    public static string[] RowFieldsMissing(JsonObject product)
    {
        var missing = new List<string>();
        if (product["Rows"] is not JsonArray rows)
        {
            return missing.ToArray();
        }

        // Reporting stops after 8 rows with gaps, so a badly broken response yields a bounded
        // message list. Entries that are not objects are skipped without a report.
        for (var index = 0; index < rows.Count && missing.Count < 8; index++)
        {
            if (rows[index] is not JsonObject row)
            {
                continue;
            }

            var gaps = new List<string>();
            foreach (var name in new[] { "Key", "Role", "Description", "Shape", "Wear", "Color", "Rank", "Region", "Reference", "Geometry", "Differences", "Reason" })
            {
                var node = row[name];
                switch (name)
                {
                    case "Key" or "Rank":
                        // Ordinal's fallback of 0 cannot come from valid input, since only
                        // positive numbers are returned, so 0 marks the field as unusable.
                        if (Ordinal(node, 0) == 0)
                        {
                            gaps.Add($"{name} (not a positive integer)");
                        }

                        break;
                    case "Wear" or "Shape" or "Color":
                        if (RowVerdict(node) is null)
                        {
                            gaps.Add($"{name} (not a boolean)");
                        }

                        break;
                    case "Geometry":
                        // A Geometry array with more than six phrases passes, but any blank or
                        // non-string entry fails it. This is stricter than RowSix, which quietly
                        // substitutes the fallback.
                        if (node is not JsonArray array || array.Count < 6 || array.Any(item => RowTextOf(item).Length == 0))
                        {
                            gaps.Add("Geometry (fewer than six phrases)");
                        }

                        break;
                    case "Differences":
                        // Optional: only a present non-array answer is reported.
                        if (node is not (null or JsonArray))
                        {
                            gaps.Add("Differences (not an array)");
                        }

                        break;
                    default:
                        // Every other listed field must be a non-blank string; its name alone
                        // marks it as missing.
                        if (RowText(node, null) is null)
                        {
                            gaps.Add(name);
                        }

                        break;
                }
            }

            if (gaps.Count > 0)
            {
                // Rows are numbered from 1 in the message, e.g. index 2 reports as "row 3: Role,
                // Rank (not a positive integer)".
                missing.Add($"row {index + 1}: {string.Join(", ", gaps)}");
            }
        }

        return missing.ToArray();
    }

    private static string Constraint(StyleOutfitInputs inputs, string key) =>
        inputs.CaptureConstraints is { } constraints && constraints.TryGetValue(key, out var value) ? (value ?? "").Trim() : "";

    /// <summary>
    /// Only text that bool.TryParse accepts as true, such as "true" in any case, turns the flag on.
    /// Anything else, including "yes", leaves it off.
    /// </summary>
    private static bool Flag(StyleOutfitInputs inputs, string key) =>
        bool.TryParse(Constraint(inputs, key), out var value) && value;

    /// <summary>
    /// Seed that disambiguates which of several equivalent companion pieces the run acts
    /// on, taken from the capture constraints.
    /// </summary>
    internal static int VariantSeed(StyleOutfitInputs inputs)
    {
        // CompanionSelectionSeed takes precedence. NewOutfitVariant is read only when the first is
        // blank or absent.
        var seed = Constraint(inputs, "CompanionSelectionSeed");
        if (seed.Length == 0)
        {
            seed = Constraint(inputs, "NewOutfitVariant");
        }

        // With neither constraint set, the seed is 0. A hashed seed can also be 0, so 0 does not
        // by itself mean "no seed".
        if (seed.Length == 0)
        {
            return 0;
        }

        // A fixed 31-bit value, deterministic across processes and versions.
        return BitConverter.ToInt32(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(seed)), 0) & int.MaxValue;
    }

    /// <summary>
    /// The layering vocabulary accepted by the wardrobe. Anything outside the known
    /// vocabulary is "" so a layering word can never silently behave as a replacement.
    /// </summary>
    internal static string NormalizeHowWorn(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "over" or "worn over" or "layer over" or "outer" => "over",
        "replace" or "replaces" => "replace",
        _ => ""
    };

    internal static string HowWornOf(JsonNode node) =>
        NormalizeHowWorn(node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString());

    /// <summary>
    /// The wardrobe slot key of a role: lower-cased, with underscores, hyphens and
    /// repeated spaces collapsed to single spaces.
    /// </summary>
    internal static string WearingSlot(string role) =>
        string.Join(' ', role.Trim().ToLowerInvariant().Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Merges same-slot pieces describing the same garment. A piece only merges
    /// into one with an overlapping description; a differing description is kept as
    /// a separate garment.
    /// </summary>
    internal static IReadOnlyList<(string Piece, string Description, IReadOnlyList<StyleOutfitImage> Images, string ModelRow)> CollapseTargetViews(
        IReadOnlyList<(string Piece, string Description, IReadOnlyList<StyleOutfitImage> Images, string ModelRow)> pieces)
    {
        var collapsed = new List<(string Piece, string Description, IReadOnlyList<StyleOutfitImage> Images, string ModelRow)>();
        foreach (var piece in pieces)
        {
            var slot = WearingSlot(piece.Piece);
            // Candidates are searched among pieces already collapsed, not the raw input, so input
            // order decides which entry survives. Waistband wording is removed from both sides
            // before the overlap test.
            var mergeInto = collapsed.FindIndex(k =>
                WearingSlot(k.Piece) == slot && DescriptionOverlap(StyleOutfitFastPreparation.WithoutWaistband(k.Description), StyleOutfitFastPreparation.WithoutWaistband(piece.Description)));
            if (mergeInto >= 0)
            {
                // The surviving entry keeps its own Piece and Description. Images are concatenated
                // and de-duplicated by Id, ignoring case, keeping the first one seen. ModelRow
                // stays the first non-empty value in input order.
                collapsed[mergeInto] = (collapsed[mergeInto].Piece, collapsed[mergeInto].Description, collapsed[mergeInto].Images.Concat(piece.Images).GroupBy(image => image.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray(), collapsed[mergeInto].ModelRow.Length > 0 ? collapsed[mergeInto].ModelRow : piece.ModelRow);
            }
            else
            {
                collapsed.Add(piece);
            }
        }

        return collapsed;
    }

    /// <summary>
    /// Whether the first proposed piece still matches the product: same role family,
    /// at least two shared description words and the same leg style where known.
    /// </summary>
    internal static bool AutoTargetPiecesMatchProduct(
        IReadOnlyList<(string Piece, string Description, IReadOnlyList<StyleOutfitImage> Images, string ModelRow)> pieces,
        string productRole,
        string productDescription)
    {
        HashSet<string> Words(string text) => Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(word => word.Length >= 4 && DescriptionStopWords.Contains(word) is false)
            .ToHashSet(StringComparer.Ordinal);
        // An empty list never matches the product.
        if (pieces.Count == 0)
        {
            return false;
        }

        var first = pieces[0];
        var firstDescription = StyleOutfitFastPreparation.WithoutWaistband(first.Description);
        var productText = StyleOutfitFastPreparation.WithoutWaistband(productDescription);
        var firstRole = RoleFamily(first.Piece);
        var productRoleFamily = RoleFamily(productRole);
        // The role check rejects only when both families are known and differ. An unknown family
        // on either side lets the word test decide.
        if (firstRole is not null && productRoleFamily is not null && firstRole != productRoleFamily)
        {
            return false;
        }

        var overlap = Words(firstDescription).Intersect(Words(productText), StringComparer.Ordinal).Count();
        // Only words of four or more letters that are not stop words count. For example, "black
        // wide-leg trousers" and "black wide trousers" share just "black", so they do not match.
        if (overlap < 2)
        {
            return false;
        }

        var firstLeg = LegStyle(firstDescription);
        var productLeg = LegStyle(productText);
        // A leg style unknown on either side does not block the match.
        return firstLeg is null || productLeg is null || firstLeg == productLeg;
    }

    /// <summary>The leg shape a description names (wide, straight, slim, flared or tapered), or null when it names none.</summary>
    private static string? LegStyle(string text)
    {
        var value = text.ToLowerInvariant();
        foreach (var (style, words) in LegStyles)
            if (words.Any(word => value.Contains(word, StringComparison.Ordinal))) return style;
        return null;
    }

    private static readonly (string Style, string[] Words)[] LegStyles =
    [
        ("wide", ["wide-leg", "wide leg", "palazzo"]),
        ("straight", ["straight-leg", "straight leg"]),
        ("slim", ["skinny", "slim-fit", "slim fit", "slim-leg", "slim leg"]),
        ("flared", ["flared", "flare", "bootcut", "boot-cut"]),
        ("tapered", ["tapered", "jogger", "carrot"]),
    ];
}
