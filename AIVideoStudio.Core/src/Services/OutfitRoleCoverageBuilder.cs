/*
 * Matches supplied wardrobe pieces against the reference outfit's items and turns the result into
 * prompt lines. Build trims the reference items, normalizes their positions and drops duplicates
 * by the item type's equality. It picks one upper-body outer item and treats the other upper items
 * as inner, then classifies each supplied piece with RoleKind. Each piece either claims
 * still-unclaimed reference items as replaced or becomes an addition, and reference items nobody
 * claims are kept. Render turns that coverage into replace lines, add lines, grouped keep lines
 * and a closing restriction. Parse and NormalizePosition produce reference items in the same
 * position vocabulary that Build filters on.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Classifies every supplied wardrobe piece against the reference outfit's real composition and
/// renders one explicit instruction per model item (keep / replace / add).
/// Replacement detection lives here, not in a copy rule the model may follow.
/// </summary>
public static class OutfitRoleCoverageBuilder
{
    /// <summary>
    /// Matched by IsOuterName as whole words with an optional trailing "s". They pick the outer
    /// reference item and mark a supplied description as outer.
    /// </summary>
    private static readonly string[] OuterNouns = { "coat", "jacket", "puffer", "parka", "blazer", "cardigan", "vest", "gilet", "outerwear", "fur" };
    private static readonly string[] InnerNouns = { "shirt", "blouse", "tee", "t-shirt", "top", "hoodie", "sweatshirt", "sweater", "pullover", "knit", "jumper" };
    /// <summary>
    /// Matched exactly as whole words with no "s" suffix, and used only to choose wording such as
    /// "it"/"them" and "is"/"are".
    /// </summary>
    private static readonly string[] PluralNouns = { "trousers", "pants", "jeans", "shorts", "shoes", "boots", "sneakers", "sandals", "glasses", "sunglasses" };

    /// <summary>
    /// Each supplied piece lands in exactly one of replace or add, since every switch branch ends
    /// in Take or Add. Each reference item is claimed at most once, by the first piece in supplied
    /// order that reaches it.
    /// </summary>
    public static OutfitRoleCoverage Build(
        IReadOnlyList<OutfitSuppliedPiece> supplied,
        IReadOnlyList<OutfitReferenceItem> reference)
    {
        // Items with a blank name or position are dropped, and so are positions that
        // NormalizePosition does not recognise, since they map to "".
        var refs = reference
            .Where(static item => !string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(item.Position))
            .Select(static item => item with { Name = item.Name.Trim(), Position = NormalizePosition(item.Position) })
            .Where(static item => item.Position.Length > 0)
            .Distinct()
            .ToArray();
        var upper = refs.Where(item => item.Position == "upper_body").ToArray();
        // The outer item is the first upper item with an outer noun, or else the first upper item
        // at all. With ["white shirt", "black coat"] the coat is outer and the shirt inner; with
        // only ["white shirt"] the shirt is outer and innerRef is empty.
        var outerRef = upper.FirstOrDefault(item => IsOuterName(item.Name)) ?? upper.FirstOrDefault();
        // Same compares names ignoring case, so an upper item that differs from outerRef only in
        // letter case is also left out of the inner set.
        var innerRef = outerRef == null ? Array.Empty<OutfitReferenceItem>() : upper.Where(item => !Same(item, outerRef)).ToArray();
        // Shared by the local functions below; an item in this set can no longer be claimed by a
        // later piece.
        var consumed = new HashSet<OutfitReferenceItem>();
        var replace = new List<OutfitCoverageReplacement>();
        var add = new List<OutfitSuppliedPiece>();

        // Claims every still-unclaimed candidate at once. If all candidates are already taken the
        // piece falls back to an addition: two "upper" pieces against one reference top give one
        // replacement and one addition.
        void Take(OutfitSuppliedPiece piece, IEnumerable<OutfitReferenceItem> items)
        {
            var fresh = items.Where(item => !consumed.Contains(item)).ToArray();
            if (fresh.Length == 0)
            {
                add.Add(piece);
                return;
            }
            foreach (var item in fresh)
            {
                consumed.Add(item);
            }
            replace.Add(new OutfitCoverageReplacement(piece, fresh));
        }

        void Add(OutfitSuppliedPiece piece) => add.Add(piece);

        // Looks up reference items at the given canonical position; if none exist the piece is
        // simply added.
        void AddOr(OutfitSuppliedPiece piece, string position)
        {
            var position_ref = refs.Where(item => item.Position == position).ToArray();
            if (position_ref.Length > 0)
            {
                Take(piece, position_ref);
            }
            else
            {
                Add(piece);
            }
        }

        foreach (var piece in supplied)
        {
            switch (RoleKind(piece))
            {
                // An outer piece targets only the chosen outer reference item, never the inner
                // ones.
                case "outer":
                    if (outerRef != null)
                    {
                        Take(piece, new[] { outerRef });
                    }
                    else if (upper.Length > 0)
                    {
                        Take(piece, upper);
                    }
                    else
                    {
                        Add(piece);
                    }
                    break;
                // With a single upper reference item innerRef is empty, so an inner piece is
                // added, and Render may phrase it as worn under a replaced coat.
                case "inner":
                    if (innerRef.Length > 0)
                    {
                        Take(piece, innerRef);
                    }
                    else
                    {
                        Add(piece);
                    }
                    break;
                // A generic top claims every unclaimed upper item, outer and inner alike.
                case "upper":
                    if (upper.Length > 0)
                    {
                        Take(piece, upper);
                    }
                    else
                    {
                        Add(piece);
                    }
                    break;
                case "lower":
                    AddOr(piece, "lower_body");
                    break;
                case "footwear":
                    AddOr(piece, "footwear");
                    break;
                case "headwear":
                    AddOr(piece, "headwear");
                    break;
                case "bag":
                    AddOr(piece, "carried_bag");
                    break;
                case "accessory":
                {
                    // The kind comes from the role plus the description, and reference accessories
                    // match only on the same kind. For example, "gold chain necklace" gives
                    // "necklace" and claims a reference "pearl necklace". An empty kind always
                    // leads to an addition.
                    var kind = AccessoryKind(piece.Role + " " + piece.Description);
                    var matches = kind == "" ? Array.Empty<OutfitReferenceItem>() : refs
                        .Where(item => item.Position == "accessory" && AccessoryKind(item.Name) == kind).ToArray();
                    if (matches.Length > 0)
                    {
                        Take(piece, matches);
                    }
                    else
                    {
                        Add(piece);
                    }
                    break;
                }
                case "full":
                {
                    // A one-piece outfit claims both the upper-body and the lower-body reference
                    // items.
                    var covered = refs.Where(item => item.Position is "upper_body" or "lower_body").ToArray();
                    if (covered.Length > 0)
                    {
                        Take(piece, covered);
                    }
                    else
                    {
                        Add(piece);
                    }
                    break;
                }
                case "legs":
                    AddOr(piece, "legs");
                    break;
                // Pieces whose role cannot be classified are always additions and never displace a
                // reference item.
                default:
                    Add(piece);
                    break;
            }
        }
        // Whatever no piece claimed is what Render reports under KEEP.
        var unmatched = refs.Where(item => !consumed.Contains(item)).ToArray();
        return new OutfitRoleCoverage(replace, add, unmatched);
    }

    /// <summary>The production block: replacements first, then additions, then the kept
    /// reference items grouped by position.
    /// </summary>
    public static IReadOnlyList<string> Render(OutfitRoleCoverage coverage, string baseLabel)
    {
        var lines = new List<string>
        {
            "OUTFIT ROLE COVERAGE — every supplied piece is worn or carried from the first frame; the reference items are handled by role, never by a blanket keep/drop.",
        };
        // The first replacement made by an outer piece; an inner addition is then phrased as worn
        // under that replaced outer layer instead of as a missing role. RoleKind is recomputed
        // from each piece here rather than stored by Build.
        var refCoat = coverage.Replace.FirstOrDefault(entry => RoleKind(entry.Piece) == "outer");
        foreach (var entry in coverage.Replace)
        {
            var piece = entry.Piece;
            var role = RolePhrase(RoleKind(piece));
            var names = JoinNames(entry.ReferenceItems.Select(item => item.Name));
            // The pronoun is "it" only for a single reference item with no plural noun: "black
            // coat" gives "it", while "black jeans" or two items give "them".
            lines.Add($"{piece.Tag} {role}: {piece.Description} REPLACE — the reference's {names} {IsAre(entry.ReferenceItems)} old: remove {(entry.ReferenceItems.Count == 1 && !IsPluralName(entry.ReferenceItems[0].Name) ? "it" : "them")} completely, never show both; {piece.Tag} is the only {role} from the first frame. Every visible detail of {piece.Tag} — colour, print, hardware, fabric and shape — comes only from {piece.Tag}, never from the reference item.");
        }
        foreach (var piece in coverage.Add)
        {
            var role = RolePhrase(RoleKind(piece));
            // An inner addition alongside a replaced outer layer gets this layering line, and the
            // continue skips the generic add line.
            if (RoleKind(piece) == "inner" && refCoat != null)
            {
                var refNames = JoinNames(refCoat.ReferenceItems.Select(item => item.Name));
                lines.Add($"{piece.Tag} {role}: {piece.Description} ADD — the reference's {refNames} {IsAre(refCoat.ReferenceItems)} the outer layer being replaced; {piece.Tag} is the only top worn underneath it, visible at the neck, cuffs and hem, from the first frame.");
                continue;
            }
            var verb = RoleKind(piece) == "bag" ? "carry" : "wear";
            // Headwear, footwear and accessories are limited to "exactly one". A bag gets a
            // shoulder position and an inner top gets its visible edges.
            lines.Add($"{piece.Tag} {role}: {piece.Description} ADD — the reference has no {role}; {verb} {piece.Tag} from the first frame{(role is "headwear" or "footwear" or "accessory" ? ", exactly one" : "")}{(RoleKind(piece) == "bag" ? " in its natural shoulder position" : "")}{(RoleKind(piece) == "inner" ? ", visible at the neck, cuffs and hem" : "")}.");
            if (RoleKind(piece) == "bag")
            {
                // The reference's straps/belts are bag hardware that has lost its bag: keep them
                // as they are, but say so.
                var kept = coverage.Keep.Where(item => item.Position == "accessory"
                    && (Regex.IsMatch(item.Name, @"\b(strap|sash)\b", RegexOptions.IgnoreCase)
                        || (Regex.IsMatch(item.Name, @"\bbelt\b", RegexOptions.IgnoreCase)
                            && !Regex.IsMatch(item.Name, @"\bbag\b", RegexOptions.IgnoreCase)))).ToArray();
                // The plural wording is used for more than one kept item or for one plural name:
                // "leather straps" gives "are … accessories", and a single "sash" gives "is … an
                // accessory".
                if (kept.Length > 0)
                {
                    var verbB = kept.Length > 1 || IsPluralName(kept[0].Name) ? "are" : "is";
                    lines.Add($"The kept {JoinNames(kept.Select(item => item.Name))} {verbB} worn as {(verbB == "are" ? "accessories" : "an accessory")}, not as a bag, and {(verbB == "are" ? "do" : "does")} not replace {piece.Tag}.");
                }
            }
        }
        // GroupBy keeps the positions in the order they first appear among the kept items.
        foreach (var group in coverage.Keep.GroupBy(item => item.Position))
        {
            var names = JoinNames(group.Select(item => item.Name));
            var where = PositionPhrase(group.Key);
            lines.Add($"KEEP — the reference's {names} ({where}) {IsAre(group.ToArray())} exactly as worn; no supplied piece covers that role.");
        }
        // The base label is appended only when it has visible text; otherwise the sentence ends at
        // "outfit".
        lines.Add("Do not add any other bag, hat, belt, jewellery or prop; the supplied pieces above are the only items that change the reference outfit" + (string.IsNullOrWhiteSpace(baseLabel) ? "." : " from " + baseLabel + "."));
        return lines;
    }

    private static string JoinNames(IEnumerable<string> names)
    {
        // Blank names are dropped, and case-insensitive duplicates keep their first spelling.
        // ["coat", "Coat", "scarf", "hat"] gives "coat, scarf and hat", and an empty list gives
        // "item".
        var list = names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return list.Length switch
        {
            0 => "item",
            1 => list[0],
            _ => string.Join(", ", list.Take(list.Length - 1)) + " and " + list[^1],
        };
    }

    private static bool IsPluralName(string name) => PluralNouns.Any(noun => Regex.IsMatch(name, @"\b" + Regex.Escape(noun) + @"\b", RegexOptions.IgnoreCase));

    /// <summary>
    /// An empty list or one non-plural name gives "is"; one plural name or two or more items give
    /// "are".
    /// </summary>
    private static string IsAre(IReadOnlyList<OutfitReferenceItem> items) =>
        items.Count <= 1 && (items.Count == 0 || !IsPluralName(items[0].Name)) ? "is" : "are";

    private static bool Same(OutfitReferenceItem a, OutfitReferenceItem b) =>
        a.Name.Equals(b.Name, StringComparison.OrdinalIgnoreCase) && a.Position == b.Position;

    private static bool IsOuterName(string name) => OuterNouns.Any(noun => Regex.IsMatch(name, @"\b" + Regex.Escape(noun) + @"s?\b", RegexOptions.IgnoreCase));

    private static bool IsInnerName(string name) => InnerNouns.Any(noun => Regex.IsMatch(name, @"\b" + Regex.Escape(noun) + @"s?\b", RegexOptions.IgnoreCase));

    // An explicit upper-body role keeps its top/outer branch, so "top: coat" is not
    // reclassified away from the upper body.
    private static string RoleKind(OutfitSuppliedPiece piece)
    {
        // The family from WearingFamily picks the branch, and the normalized role text then
        // refines it.
        var family = LocalPhotoPlan.WearingFamily(piece.Role ?? "");
        var role = (piece.Role ?? "").Trim().ToLowerInvariant().Replace('-', '_');
        var description = piece.Description ?? "";
        if (family == "upper")
        {
            // A description counts as outer only when it has an outer noun and no inner noun.
            // "knit cardigan" matches both lists, so unless a flag or the role says otherwise it
            // drops to the inner or upper check.
            if (piece.OuterLayer || role.Contains("outer") || role.Contains("outerwear") || (IsOuterName(description) && !IsInnerName(description)))
            {
                return "outer";
            }
            if (piece.InnerLayer || role.Contains("inner") || role.Contains("base"))
            {
                return "inner";
            }
            return "upper";
        }
        // These families pass through unchanged as role kinds.
        if (family is "lower" or "footwear" or "bag" or "full")
        {
            return family;
        }
        if (family == "accessory")
        {
            // These are substring checks on the role, so any role containing these letters, such
            // as "cap", becomes headwear.
            return role.Contains("head") || role.Contains("hat") || role.Contains("cap") || role.Contains("beanie") || role.Contains("beret") ? "headwear" : "accessory";
        }
        if (role.Contains("head") || role.Contains("hat") || role.Contains("cap"))
        {
            return "headwear";
        }
        // Substring check, so "legwear" or "leggings" in the role both land here.
        if (role.Contains("leg"))
        {
            return "legs";
        }
        return "unknown";
    }

    private static string RolePhrase(string kind) => kind switch
    {
        "outer" => "outer layer",
        "inner" => "inner top",
        "upper" => "upper-body top",
        "lower" => "lower-body bottom",
        "footwear" => "footwear",
        "headwear" => "headwear",
        "bag" => "bag",
        "accessory" => "accessory",
        "full" => "one-piece outfit",
        "legs" => "legwear",
        _ => "piece",
    };

    /// <summary>
    /// Positions with no entry, such as footwear, headwear and accessory, are shown as they stand.
    /// </summary>
    private static string PositionPhrase(string position) => position switch
    {
        "upper_body" => "upper body",
        "lower_body" => "lower body",
        "carried_bag" => "bag",
        "legs" => "legs",
        _ => position,
    };

    /// <summary>Reference items (name + canonical position) parsed out of a scene payload
    /// ("ReferenceItems" / "reference_items"). Empty when the scene carries no structured
    /// reference data.</summary>
    public static IReadOnlyList<OutfitReferenceItem> Parse(JsonObject scene)
    {
        // The PascalCase key is tried first and snake_case is the fallback; a null scene or a
        // non-array value gives an empty list.
        var array = scene?["ReferenceItems"] ?? scene?["reference_items"];
        if (array is not JsonArray list)
        {
            return Array.Empty<OutfitReferenceItem>();
        }
        var items = new List<OutfitReferenceItem>();
        // Array entries that are not JSON objects are skipped.
        foreach (var node in list.OfType<JsonObject>())
        {
            string name = Text(node["Name"] ?? node["name"]);
            string position = NormalizePosition(Text(node["Position"] ?? node["position"]));
            if (name.Length > 0 && position.Length > 0)
            {
                // Names longer than 80 characters are cut to 80 and trimmed again, since the cut
                // can leave trailing spaces.
                if (name.Length > 80)
                {
                    name = name[..80].Trim();
                }
                var item = new OutfitReferenceItem(name, position);
                // Duplicates by the item type's equality keep only their first occurrence.
                if (!items.Contains(item))
                {
                    items.Add(item);
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Only JSON string values yield text; numbers, booleans, objects and missing nodes give "".
    /// </summary>
    private static string Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out string? text) ? (text ?? "").Trim() : "";

    // Maps position spellings to the canonical vocabulary; canonical spellings map to
    // themselves and whitespace/hyphen variants are folded to underscores first.
    public static string NormalizePosition(string? position)
    {
        string normalized = (position ?? "").Trim().ToLowerInvariant();
        // Runs of spaces or hyphens become one underscore, so "Carried Bag" gives "carried_bag"
        // and "upper-body" gives "upper_body".
        normalized = Regex.Replace(normalized, @"[\s\-]+", "_");
        return normalized switch
        {
            "upper_body" or "upper" or "outer" or "top" or "outerwear" => "upper_body",
            "lower_body" or "lower" or "bottom" or "bottoms" => "lower_body",
            // A "legs" reference position is legwear, not a lower_body bottom.
            "socks" or "leg" or "legwear" or "legs" => "legs",
            "shoes" or "boots" or "feet" or "shoe" or "footwear" => "footwear",
            "hat" or "cap" or "hats" or "caps" or "headwear" => "headwear",
            "bag" or "handbag" or "bags" or "tote" or "carried_bag" or "carried_bag_" => "carried_bag",
            "accessory" or "jewellery" or "jewelry" or "accessories" => "accessory",
            _ => "",
        };
    }

    /// <summary>
    /// Returns the first kind in list order found as a whole word with an optional "s". Word
    /// boundaries keep "earrings" from matching "ring" and "sunglasses" from matching "glasses".
    /// </summary>
    private static string AccessoryKind(string text)
    {
        string lower = (text ?? "").ToLowerInvariant();
        foreach (string kind in new[] { "necklace", "earring", "bracelet", "bangle", "watch", "ring", "glasses", "sunglasses", "eyewear", "scarf", "belt", "glove", "brooch", "hairpin" })
        {
            if (Regex.IsMatch(lower, @"\b" + Regex.Escape(kind) + @"s?\b"))
            {
                return kind;
            }
        }
        return "";
    }
}
