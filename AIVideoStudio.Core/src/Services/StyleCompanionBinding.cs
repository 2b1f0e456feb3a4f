namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;

/// <summary>
/// Binds saved style-library pieces to companion roles for a shoot and describes them for the
/// styling prompt.
/// </summary>
public static class StyleCompanionBinding
{
    /// <summary>
    /// Prefix string kept for marking user-chosen companions.
    /// </summary>
    public const string UserSelectedCompanionPrefix = "user-companion:";

    /// <summary>
    /// Maps a stored category to a companion role, ignoring case and surrounding spaces. An unknown
    /// or null category gives null, and the piece is dropped.
    /// </summary>
    public static string RoleForCategory(string category) => (category ?? "").Trim().ToUpperInvariant() switch
    {
        "TOP" => "upper",
        "LOWER" or "BOTTOM" or "BOTTOMS" => "lower",
        "SHOES" => "footwear",
        "BAG" => "bag",
        "ACCESSORY" => "accessory",
        _ => null
    };

    /// <summary>
    /// Collects items from every photo and the linked items, dropping those without an id or usable
    /// name. Duplicates by id keep the first seen. Returns null rather than an empty list.
    /// </summary>
    public static IReadOnlyList<StyleLibraryItem> ItemsFromStyle(StyleLibraryStyle style)
    {
        if (style == null) return null;
        var items = style.Photos.SelectMany(photo => photo.Items ?? Array.Empty<StyleLibraryItem>())
                .Concat(style.LinkedItems ?? Array.Empty<StyleLibraryItem>())
                .Where(item => !string.IsNullOrWhiteSpace(item.ItemId) && DisplayName(item) is not null)
                .GroupBy(item => item.ItemId, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
        return items.Length > 0 ? items : null;
    }

    /// <summary>
    /// Wraps public companions as library items with empty local fields. Returns null when none has
    /// both an id and a name.
    /// </summary>
    public static IReadOnlyList<StyleLibraryItem> ItemsFromPublic(
        IEnumerable<PublicStyleCompanion> companions)
    {
        if (companions == null) return null;
        var items = companions
            .Where(item => !string.IsNullOrWhiteSpace(item.ItemId)
                && !string.IsNullOrWhiteSpace(item.Name))
            .Select(item => new StyleLibraryItem(item.ItemId, item.Name, item.Category,
                "", "", "", item.Sha256, item.Mime, false, item.NameEnglish))
            .ToArray();
        return items.Length > 0 ? items : null;
    }

    /// <summary>
    /// Outfit direction that limits the look to the target garment, the listed saved companions
    /// and, when present, the authored base layer.
    /// </summary>
    public static string LockedOutfitDirection(bool hasBaseLayer) =>
        "the target garment with the saved companion pieces listed below"
        + (hasBaseLayer ? " and the authored base layer" : "")
        + ". The saved companions are the only non-target garments, footwear and carried accessories; do not add or substitute any piece named in the style direction, colour relationships or authored look direction that is not the target, the base layer or a listed companion.";

    /// <summary>
    /// Roles the target garment itself occupies when worn; companions in these roles are left out.
    /// A full-body target covers both the upper and the lower role.
    /// </summary>
    public static IReadOnlyList<string> BlockedRoles(string targetRole) => TargetWearingRole.Normalize(targetRole) switch
    {
        "TOP" or "OUTERWEAR" => ["upper"],
        "LOWER" => ["lower"],
        "SET" or "FULL_BODY" or "DRESS" => ["upper", "lower"],
        "ACCESSORY" => ["accessory", "bag"],
        _ => Array.Empty<string>()
    };

    /// <summary>One piece per role; the accessory role allows two.</summary>
    public static int MaxPerRole(string role) => role == "accessory" ? 2 : 1;

    /// <summary>Order in which roles are filled: lower, upper, footwear, bag, accessory.</summary>
    private static int RolePriority(string role) => role switch
    {
        "lower" => 0,
        "upper" => 1,
        "footwear" => 2,
        "bag" => 3,
        "accessory" => 4,
        _ => 5
    };

    /// <summary>
    /// Groups pieces by role, keeping first-seen order within each role, then fills roles in
    /// priority order. Returns an empty list for null input, never null.
    /// </summary>
    public static IReadOnlyList<(StyleLibraryItem Item, string Role)> SelectForShoot(
        IEnumerable<StyleLibraryItem> items,
        string targetRole = null,
        int selectionSeed = 0,
        string targetHints = null)
    {
        if (items == null) return [];
        var blocked = BlockedRoles(targetRole).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seenEvidence = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenManufacturerItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byRole = new Dictionary<string, List<StyleLibraryItem>>(StringComparer.OrdinalIgnoreCase);
        var roleOrder = new List<string>();
        foreach (var item in items)
        {
            if (item is null) continue;
            var name = DisplayName(item);
            if (name is null) continue;
            var role = RoleForCategory(item.Category);
            if (role is null || blocked.Contains(role)) continue;
            // A role and display name pair seen before is skipped, so the same named piece listed
            // twice yields one candidate.
            if (!seenEvidence.Add(role + "|" + name)) continue;
            // The same garment image added twice must not become two companions in one role.
            if (item.Sha256?.Length == 64 && !seenManufacturerItems.Add(item.Sha256)) continue;
            if (!byRole.TryGetValue(role, out var group))
            {
                group = [];
                byRole[role] = group;
                roleOrder.Add(role);
            }
            group.Add(item);
        }

        var result = new List<(StyleLibraryItem, string)>();
        // Roles are filled lower, upper, footwear, bag, accessory; OrderBy is stable, so roles
        // with equal priority keep the order they were first seen.
        foreach (var role in roleOrder.OrderBy(RolePriority))
        {
            // With target hints the role's candidates are reordered by colour match; without hints
            // the first-seen order is used as is.
            var candidates = targetHints is { Length: > 0 }
                ? RankForTarget(byRole[role].Select(item => (item, role)), targetHints).Select(entry => entry.Item1).ToList()
                : byRole[role];
            if (candidates.Count == 0) continue;
            // A non-zero seed rotates the starting candidate per role; zero keeps the ranked order.
            var start = selectionSeed != 0
                ? (int)((uint)(selectionSeed + StableSeed(role)) % (uint)candidates.Count)
                : 0;
            // The accessory role can take two pieces, the next one wrapping round the candidate
            // list; a role with one candidate yields one piece.
            var count = Math.Min(MaxPerRole(role), candidates.Count);
            for (var i = 0; i < count; i++)
                result.Add((candidates[(start + i) % candidates.Count], role));
        }
        return result;
    }

    /// <summary>
    /// Stable FNV-1a style hash over the parts, with a separator mixed in after each part.
    /// </summary>
    public static int StableSeed(params string[] parts)
    {
        // The FNV-1a offset basis and prime; uint arithmetic wraps on overflow. A null part still
        // mixes in the separator, so ("a", null) and ("a") hash differently.
        var hash = 2166136261u;
        foreach (var part in parts)
        {
            foreach (var character in part ?? "")
            {
                hash ^= character;
                hash *= 16777619;
            }
            hash ^= 31;
            hash *= 16777619;
        }
        // The sign bit is masked off so the result is never negative and can be used with % as an
        // index.
        return (int)(hash & 0x7fffffff);
    }

    /// <summary>An author-proposed role name normalised onto the library's role vocabulary, or
    /// null for anything the library cannot fit.</summary>
    public static string NormalizePieceRole(string role) => (role ?? "").Trim()
        .ToLowerInvariant().Replace('_', ' ').Replace('-', ' ') switch
    {
        "upper" or "top" or "outerwear" or "base top" or "base" or "jacket" => "upper",
        "lower" or "pants" or "skirt" or "trousers" or "bottom" or "shorts" => "lower",
        "shoes" or "boots" or "footwear" or "sneakers" or "shoe" => "footwear",
        "purse" or "bag" or "backpack" or "tote" or "handbag" => "bag",
        "scarf" or "watch" or "hat" or "cap" or "accessory" or "headwear" or "belt" or "beanie"
            or "gloves" or "eyewear" or "glasses" or "jewelry" or "accessories" => "accessory",
        _ => null
    };

    /// <summary>
    /// One saved piece for each role the author proposed, skipping roles the target occupies and
    /// roles with no saved piece; at most four pieces.
    /// </summary>
    public static IReadOnlyList<(StyleLibraryItem Item, string Role)> SelectForRoles(
        IEnumerable<StyleLibraryItem> items,
        IEnumerable<string> authorRoles,
        string targetRole = null,
        string targetHints = null,
        int selectionSeed = 0)
    {
        // Returns at most one piece per normalised role, in the author's role order. Duplicate
        // roles collapse through Distinct, and selection stops at four pieces.
        if (items == null || authorRoles == null) return [];
        var blocked = BlockedRoles(targetRole).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var roles = authorRoles.Select(NormalizePieceRole)
            .Where(role => role is not null && !blocked.Contains(role))
            .Distinct()
            .ToArray();
        if (roles.Length == 0) return [];
        var pool = items.Where(item => DisplayName(item) is not null).ToArray();
        var result = new List<(StyleLibraryItem Item, string Role)>();
        foreach (var role in roles)
        {
            var group = pool.Where(item => RoleForCategory(item.Category) == role)
                .Select(item => (item, role)).ToArray();
            if (group.Length == 0) continue;
            var ranked = RankForTarget(group, targetHints);
            if (ranked.Count == 0) continue;
            // StableSeed is non-negative, so the modulo always gives a valid index into the ranked
            // list.
            var start = selectionSeed == 0 ? 0
                : StableSeed(selectionSeed.ToString(), role) % ranked.Count;
            result.Add(ranked[start]);
            if (result.Count >= 4) break;
        }
        return result;
    }

    /// <summary>Colour words matched between the target hints and piece names.</summary>
    private static readonly string[] ColourWords =
        ["black", "white", "grey", "gray", "beige", "cream", "ivory", "brown", "tan", "camel",
         "khaki", "navy", "blue", "denim", "green", "olive", "sage", "red", "burgundy", "maroon",
         "pink", "rose", "purple", "lilac", "yellow", "butter", "orange", "silver", "gold", "charcoal"];

    /// <summary>The subset of <see cref="ColourWords"/> treated as neutral — these earn the
    /// fallback score.</summary>
    private static readonly string[] NeutralWords =
        ["black", "white", "grey", "gray", "beige", "cream", "ivory", "brown", "tan", "camel", "khaki", "navy", "charcoal"];

    /// <summary>
    /// Between several pieces, prefer those whose names share a colour word with the target hints,
    /// then neutral pieces; ties keep the stored order. Without hints the stored order is kept.
    /// </summary>
    public static IReadOnlyList<(StyleLibraryItem Item, string Role)> RankForTarget(
        IEnumerable<(StyleLibraryItem Item, string Role)> pieces,
        string targetHints)
    {
        // Colour words are matched as substrings, so "red" also matches inside longer words such
        // as "tired".
        var hints = (targetHints ?? "").ToLowerInvariant();
        if (hints.Length == 0) return pieces.ToArray();
        var targetColours = ColourWords.Where(word => hints.Contains(word, StringComparison.Ordinal)).ToArray();
        int Score(StyleLibraryItem item)
        {
            // A piece with no name scores 0 and keeps its stored position.
            var name = (DisplayName(item) ?? "").ToLowerInvariant();
            if (name.Length == 0) return 0;
            var score = 0;
            // A shared colour scores 2 and outranks a neutral-only name, which scores 1. A name
            // with both still scores 2.
            if (targetColours.Any(colour => name.Contains(colour, StringComparison.Ordinal))) score += 2;
            else if (NeutralWords.Any(colour => name.Contains(colour, StringComparison.Ordinal))) score += 1;
            return score;
        }
        // The original index is the tie-break, so equal scores keep their input order.
        return pieces
            .Select((piece, index) => (piece, index, Score: Score(piece.Item)))
            .OrderByDescending(entry => entry.Score)
            .ThenBy(entry => entry.index)
            .Select(entry => entry.piece)
            .ToArray();
    }

    /// <summary>
    /// Pieces whose display name holds CJK text are left out, since silhouette fields are English
    /// only.
    /// </summary>
    public static IReadOnlyList<CompanionSilhouettePiece> FromItems(
        IEnumerable<StyleLibraryItem> items,
        string targetRole = null)
    {
        var result = new List<CompanionSilhouettePiece>();
        foreach (var (item, role) in SelectForShoot(items, targetRole))
        {
            var name = DisplayName(item);
            if (name is null || HasCjk(name)) continue;
            result.Add(new CompanionSilhouettePiece(role, name, "", "", "", "", "", "",
                "style library item " + item.ItemId));
        }
        return result;
    }

    /// <summary>
    /// Bound library companions take precedence; existing pieces are kept only for roles the bound
    /// set does not cover.
    /// </summary>
    public static IReadOnlyList<CompanionSilhouettePiece> Merge(
        IReadOnlyList<CompanionSilhouettePiece> bound,
        IReadOnlyList<CompanionSilhouettePiece> existing)
    {
        // Null bound is not handled here; a null existing list with an empty bound gives an empty
        // list.
        if (bound.Count == 0) return existing ?? [];
        if (existing is not { Count: > 0 }) return bound;
        // Role names are trimmed and lower-cased so "Upper " in an existing piece counts as
        // covered by "upper".
        var covered = new HashSet<string>(bound.Select(piece => (piece.Role ?? "").Trim().ToLowerInvariant()),
            StringComparer.Ordinal);
        return bound.Concat(existing.Where(piece => !covered.Contains((piece.Role ?? "").Trim().ToLowerInvariant())))
            .ToArray();
    }

    /// <summary>True for pieces derived from saved library items.</summary>
    public static bool IsLibraryCompanion(CompanionSilhouettePiece piece)
        => (piece.Source ?? "").StartsWith("style library item ", StringComparison.Ordinal);

    public static bool HasCjk(string text)
        => !string.IsNullOrEmpty(text) && text.Any(c => c is >= '\u3400' and <= '\u9fff');

    public static string Evidence(IEnumerable<StyleLibraryItem> items)
    {
        if (items == null) return "";
        var selected = SelectForShoot(items);
        var lines = selected.Select(entry => "- " + entry.Role + ": " + DisplayName(entry.Item))
            .Where(line => !line.EndsWith(": ", StringComparison.Ordinal))
            .ToArray();
        if (lines.Length == 0) return "";
        // The header changes when any chosen name is CJK, telling the model to translate those
        // names rather than copy them.
        return (selected.Any(entry => HasCjk(DisplayName(entry.Item)))
                   ? "SAVED STYLE COMPANIONS — the saved style library provides these real extracted pieces (some names below are Chinese evidence only; translate their meaning into English and never copy the Chinese text into any output field):"
                   : "SAVED STYLE COMPANIONS — the saved style library provides these real extracted pieces. The English names below are authoritative and already translated; use them exactly:")
               + "\n" + string.Join("\n", lines)
               + "\nDescribe each listed piece in the companion silhouette fields, one piece per role, in English, with its actual item type, colour, material and proportions. A role listed here must use exactly that saved piece; do not substitute another piece for it, do not add a second piece in the same role, and do not invent it from a generic template. Only a role with no saved piece may follow the style's general companion language.";
    }

    private static string DisplayName(StyleLibraryItem item)
    {
        if (item is null) return null;
        var english = item.NameEnglish?.Trim();
        // An English name holding CJK is not used; the stored name is taken instead, even if it is
        // CJK.
        if (!string.IsNullOrWhiteSpace(english) && !HasCjk(english)) return english;
        // Without a usable English name, fall back to the stored name.
        var name = item.Name?.Trim();
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }
}
