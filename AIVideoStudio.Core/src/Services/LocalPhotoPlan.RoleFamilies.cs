/*
 * Picks the companion products that accompany a target garment for one reference. Select maps each
 * product's JSON row to its input by 1-based key and ranks the optional items. It adds user-locked
 * companions first, then one candidate per required wearing role, and finally drops lower pieces
 * other than the best-ranked one and duplicates that overlap by role and description. The private
 * helpers turn free-form role and description text into letter tokens and coarse families (bag,
 * full, accessory, footwear, lower, upper). Those families drive the conflict, locking and overlap
 * decisions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class LocalPhotoPlan
{
    /// <summary>
    /// Returns the updated assessments together with the chosen companions. A target role and
    /// description suppress any candidate that would restate or clash with the piece being
    /// replaced. When requiredRowAuthoritative is false, the required rows contribute neither roles
    /// nor coverage checks.
    /// </summary>
    public static StyleOutfitFastSelection Select(
        StyleOutfitInputs inputs,
        JsonObject product,
        string referenceId,
        IReadOnlyList<string>? targetRoles = null,
        int variant = 0,
        bool requiredRowAuthoritative = true,
        IReadOnlyList<string>? targetDescriptions = null)
    {
        // Rows are keyed by Ordinal of their Key, with the 1-based array position as fallback. A
        // null row is skipped but still advances the position, and a repeated key overwrites the
        // earlier row.
        var rows = new Dictionary<int, JsonObject>();
        var position = 0;
        foreach (JsonNode? row in product["Rows"]!.AsArray())
        {
            position++;
            if (row is not null)
            {
                rows[Ordinal(row["Key"], position)] = row.AsObject();
            }
        }

        var keys = rows.Keys.ToHashSet();
        // Every key from 1 to Products.Count must exist and none may be below 1. Keys above the
        // count are tolerated, so the item at index i always finds its row at key i+1.
        if (!Enumerable.Range(1, inputs.Products.Count).All(keys.Contains)
            || keys.Any(key => key < 1))
        {
            throw new InvalidDataException("Candidate key set changed");
        }

        var items = inputs.Products
            .Select((item, index) => (item, row: rows[index + 1]))
            .ToArray();
        // Only optional items are assessed, in Rank order; a missing Rank falls back to
        // int.MaxValue and sorts last. Later FirstOrDefault lookups by role therefore return the
        // best-ranked candidate.
        var assessments = items
            .Where(x => !x.item.Required)
            .OrderBy(x => Ordinal(x.row["Rank"], int.MaxValue))
            .Select(x => new CompanionRanking { referenceId = referenceId }.AssessRow((x.item, x.row)))
            .ToArray();
        var requiredText = (targetDescriptions ?? [])
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToArray() is { Length: > 0 } required
            ? required
            : Array.Empty<string>();
        var requiredRows = items.Where(x => x.item.Required).ToArray();
        // Ordinal set, so roles differing only in case are distinct entries; targetRoles are
        // merged in below.
        var requiredRoles = (requiredRowAuthoritative
            ? requiredRows.Select(x => RowTextOr(x.row["Role"], RowRoleFallback))
            : Enumerable.Empty<string>())
            .ToHashSet(StringComparer.Ordinal);
        if (targetRoles is { Count: > 0 })
        {
            foreach (var target in targetRoles)
            {
                requiredRoles.Add(target);
            }
        }
        var selected = new List<StyleOutfitProduct>();
        // Assessments whose ProductId carries the user-companion prefix are treated as locked user
        // choices.
        var companions = assessments.Where(a => a.ProductId.StartsWith(
            "user-companion:", StringComparison.Ordinal)).ToArray();
        var lockedProductIds = new HashSet<string>(StringComparer.Ordinal);
        var lockedFamilies = new HashSet<string>(StringComparer.Ordinal);
        //WHY: explicit compatible companions are persistent user choices, not range candidates
        foreach (var locked in companions.OrderBy(a => a.ProductId, StringComparer.Ordinal))
        {
            //WHY: Preparation may select the local replacement itself. Cross-role companion
            //     compatibility is not authority to overrule that internal role decision.
            if (targetRoles is { Count: > 0 } && ConflictsWithTarget(locked.WearingRole, targetRoles))
            {
                continue;
            }
            var lockedFamily = RoleFamily(locked.WearingRole);
            // A locked companion yields to a required role of the same family; a companion with no
            // family is never blocked here.
            if (lockedFamily is not null && requiredRoles.Any(requiredRole => RoleFamily(requiredRole) == lockedFamily))
            {
                continue;
            }
            // Single throws if the id matches zero or several items, so product ids must be unique
            // among inputs.
            var companionItem = items.Single(x => x.item.ProductId == locked.ProductId).item;
            if (!lockedProductIds.Add(companionItem.ProductId))
            {
                continue;
            }
            selected.Add(companionItem);
            var companionRow = items.Single(x => x.item.ProductId == locked.ProductId).row;
            // A role with no family can still lock the bag family when the row's role or
            // description names a bag.
            lockedFamily ??= BagItem(S(companionRow["Role"]),
                S(companionRow["Description"])) ? "bag" : null;
            if (lockedFamily is not null) lockedFamilies.Add(lockedFamily);
        }

        // Each distinct required role is visited once, in best-rank order, unless its family was
        // already locked by a companion; roles with no family always pass.
        foreach (var role in assessments.Select(x => x.WearingRole)
                     .Distinct()
                     .Where(candidateRole => requiredRoles.Contains(candidateRole)
                         && (RoleFamily(candidateRole) is not { } family || !lockedFamilies.Contains(family))))
        {
            var assessment = assessments.FirstOrDefault(a => a.WearingRole == role);

            // The base-piece test reads the role plus the silhouette observation, not the row
            // description.
            if (assessment != null && IsWornBasePiece(role, assessment.Silhouette?.CandidateObservation ?? "")) continue;
            if (targetRoles is { Count: > 0 } && ConflictsWithTarget(role, targetRoles)) continue;
            // A matching user companion wins over ranked resolution only if it is shape- and
            // wearing-compatible and any silhouette preserves style with a non-null, empty
            // CriticalDifferences list.
            var userChoice = companions.FirstOrDefault(a => a.WearingRole == role && a.ShapeCompatible
                && a.WearingCompatible && (a.Silhouette is null
                    || (a.Silhouette.CanPreserveStyle && a.Silhouette.CriticalDifferences?.Count == 0)));
            var chosen = userChoice is null
                ? StyleOutfitCandidateSelection.Resolve(inputs.Products, assessments, role, variant)
                : new StyleOutfitSelection(StyleOutfitSelectionStage.OriginalStyleLibrary, userChoice.ProductId, false,
                    userChoice.WholeOutfitReason, items.Single(x => x.item.ProductId == userChoice.ProductId).item.Images[0].Sha256);
            if (chosen.ProductId is null) continue;
            // The product is matched by id and first-image hash, so the chosen image must be the
            // item's first image.
            var actual = items.Single(x => x.item.ProductId == chosen.ProductId
                && x.item.Images[0].Sha256 == chosen.ProductImageSha256);
            // Drops a candidate in the target's family whose description restates one of the
            // target texts, after WithoutWaistband is applied to the text.
            if (requiredText.Length > 0
                && SameWearingFamily(S(actual.row["Role"]), targetRoles)
                && requiredText.Any(text => RestatesTargetPiece(StyleOutfitFastPreparation.WithoutWaistband(text), S(actual.row["Description"]))))
            {
                continue;
            }
            //WHY: Mark of identity comes from the product row itself,
            //     not the LLM's broad role (the same item may be any role).
            if (targetRoles is { Count: > 0 }
                && targetRoles.Any(targetRole => RoleFamily(targetRole) == "bag")
                && BagItem(S(actual.row["Role"]), S(actual.row["Description"])))
            {
                continue;
            }
            if (requiredRowAuthoritative
                && requiredRows.Any(target => CoversTarget(actual.row, target.row)))
            {
                continue;
            }
            if (chosen.NeedsRecolor)
            {
                // Records are replaced through with, so only the matching product-and-role
                // assessment is flagged and returned.
                assessments = assessments.Select(a => a.ProductId == chosen.ProductId
                    && a.WearingRole == role
                        ? a with { OriginalColorCompatible = true }
                        : a).ToArray();
            }
            selected.Add(actual.item);
        }

        // Among selected lower-family pieces, the one with the lowest Rank is kept. For example,
        // ranks 3 and 1 keep the rank-1 piece, and equal ranks keep selection order because
        // OrderBy is stable.
        var defaultLowerProductId = selected
            .Select(companion => new
            {
                companion,
                Role = assessments.FirstOrDefault(a => a.ProductId == companion.ProductId)?.WearingRole
                    ?? S(items.First(x => x.item.ProductId == companion.ProductId).row["Role"])
            })
            .Where(x => RoleFamily(x.Role) == "lower")
            .OrderBy(x => Ordinal(items.First(item => item.item.ProductId == x.companion.ProductId).row["Rank"], int.MaxValue))
            .Select(x => x.companion.ProductId)
            .FirstOrDefault();
        var pairedCompanions = new List<StyleOutfitProduct>();
        var kept = new List<string>();
        var keptDescriptions = new List<string>();
        // A product can reach selected twice, once as a locked companion and once through its
        // role, so ids are checked against those already kept.
        foreach (var companion in selected)
        {
            var row = items.Single(x => x.item.ProductId == companion.ProductId
                && x.item.Images[0].Sha256 == companion.Images[0].Sha256).row;
            var description = S(row["Description"]);
            var companionRole = assessments.FirstOrDefault(a => a.ProductId == companion.ProductId)?.WearingRole
                ?? S(row["Role"]);
            if (pairedCompanions.Any(kept => kept.ProductId == companion.ProductId)) continue;
            // This runs before the locked check, so a locked lower companion is also dropped when
            // it is not the default lower piece.
            if (defaultLowerProductId is not null
                && RoleFamily(companionRole) == "lower"
                && !string.Equals(companion.ProductId, defaultLowerProductId, StringComparison.Ordinal)) continue;
            // Locked companions skip the overlap test but join kept, so later candidates are
            // compared against them.
            if (lockedProductIds.Contains(companion.ProductId))
            {
                pairedCompanions.Add(companion);
                kept.Add(companionRole);
                keptDescriptions.Add(description);
                continue;
            }
            var duplicate = false;
            // A candidate is a duplicate when both it and a kept piece are bags, or when their
            // roles share a word and their descriptions share at least two.
            for (var index = 0; index < kept.Count; index++)
            {
                // A bag is one physical accessory even when one source role is expressed
                // as `bag` and another is expressed as a more specific carrying role.
                if ((BagItem(kept[index], keptDescriptions[index]) && BagItem(companionRole, description))
                    || (RoleOverlap(kept[index], companionRole)
                    && DescriptionOverlap(keptDescriptions[index], description)))
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
            {
                pairedCompanions.Add(companion);
                kept.Add(companionRole);
                keptDescriptions.Add(description);
            }
        }

        selected = pairedCompanions;
        return new StyleOutfitFastSelection(assessments, selected);
    }

    /// <summary>
    /// Lowercases the text and splits it on runs of non-letters, so digits act as separators. For
    /// example, "Outer-Layer2" gives {"outer", "layer"}.
    /// </summary>
    private static HashSet<string> LayerTokens(string text) =>
        Regex.Split(text.ToLowerInvariant(), "[^a-z]+")
            .Where(t => t.Length > 0).ToHashSet(StringComparer.Ordinal);
    private static bool BagFamily(string role) => LayerTokens(role).Overlaps(BagFamilyTokens);
    private static bool BagDescription(string description)
    {
        //WHY: subject-first descriptions often name the garment while the row role lacks
        //     the accessory concept (for example backpack-carrier / subject backpack).
        return LayerTokens(description).Overlaps(BagFamilyTokens);
    }
    private static bool BagItem(string role, string description) => BagFamily(role) || BagDescription(description);

    /// <summary>
    /// Unlike LayerTokens, digits stay inside words, and only words of four or more characters
    /// outside RoleStopWords count. "upper_jacket" and "outer jacket" overlap through "jacket"
    /// unless that word is a stop word.
    /// </summary>
    private static bool RoleOverlap(string left, string right)
    {
        HashSet<string> Words(string text) => Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(word => word.Length >= 4 && !RoleStopWords.Contains(word))
            .ToHashSet(StringComparer.Ordinal);
        return Words(left).Overlaps(Words(right));
    }

    public static string? WearingFamily(string role) => RoleFamily(role);

    /// <summary>
    /// Substring matching on the joined text: either an explicit undergarment marker, or a
    /// fitting-context phrase together with camisole, shorts or base.
    /// </summary>
    private static bool IsWornBasePiece(string role, string description)
    {
        var text = (role + " " + description).ToLowerInvariant();
        string[] explicitMarkers = { "base_layer", "base layer", "underwear", "undergarment", "lingerie",
            "brassiere", "undershirt", "briefs", "panties", "boyshorts" };
        return explicitMarkers.Any(text.Contains)
            || ((text.Contains("for fitting context") || text.Contains("worn by model"))
                && (text.Contains("camisole") || text.Contains("shorts") || text.Contains("base")));
    }

    /// <summary>
    /// When no canonical role applies, the checks run in a fixed order: bag, full, accessory,
    /// footwear, lower, upper. The first match wins, so "short sleeve top" yields "lower" because
    /// "short" is tested before "top".
    /// </summary>
    private static string? RoleFamily(string role)
    {
        // Canonical shared-ontology roles do not carry side words or alternate tokens;
        // classify them before the free-form token fallback below.
        var canonical = StyleCompanionBinding.NormalizePieceRole(role);
        if (canonical is not null) return canonical;

        var tokens = LayerTokens(role);
        static bool Any(HashSet<string> left, params string[] right) => right.Any(left.Contains);
        if (BagFamily(role)) return "bag";
        if (Any(tokens, "dress", "full", "set")) return "full";
        if (Any(tokens, "head", "headwear")) return "accessory";
        // Keep exact plural footwear nouns and one real boot/shoe/sandal inflection each.
        if (Any(tokens, "foot", "feet", "footwear", "shoe", "shoes", "boot", "boots",
            "sneaker", "sneakers", "loafer", "loafers", "derby", "oxford", "sandal", "sandals",
            "heel", "heels", "pump", "pumps", "mule", "mules", "slipper", "slippers",
            "trainer", "trainers", "clog", "clogs")) return "footwear";
        if (Any(tokens, "lower", "bottom", "bottoms", "leg", "legs", "waist", "hip", "jean", "jeans",
            "denim", "trouser", "trousers", "pant", "pants", "skirt", "short", "shorts",
            "legging", "leggings", "sweatpant", "sweatpants")) return "lower";
        if (Any(tokens, "upper", "top", "torso", "chest", "outer", "inner")) return "upper";
        return null;
    }

    private static bool IsRoleToken(string role, params string[] tokens)
    {
        var set = LayerTokens(role);
        return tokens.Any(set.Contains);
    }

    /// <summary>
    /// An unclassified candidate never conflicts, and unclassified targets are ignored. The check
    /// is not symmetric: a full target conflicts with upper and lower candidates, but a full
    /// candidate does not conflict with an upper target.
    /// </summary>
    private static bool ConflictsWithTarget(string candidateRole, IReadOnlyList<string> targetRoles)
    {
        var family = RoleFamily(candidateRole);
        if (family is null) return false;

        foreach (var target in targetRoles)
        {
            var targetFamily = RoleFamily(target);
            if (targetFamily is null) continue;
            if (family == targetFamily)
            {
                // Layer specificity guard: an inner layer does not conflict with an outerwear target.
                if (family == "upper" && IsRoleToken(target, "outer", "outerwear", "outermost")
                    && IsRoleToken(candidateRole, "inner", "under", "base")) continue;
                return true;
            }
            if (targetFamily == "full" && (family == "upper" || family == "lower")) return true;
        }

        return false;
    }


    private static bool DescriptionOverlap(string left, string right)
    {
        var leftWords = Regex.Split(left.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(w => w.Length >= 4 && !DescriptionStopWords.Contains(w)).ToHashSet(StringComparer.Ordinal);
        var rightWords = Regex.Split(right.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(w => w.Length >= 4 && !DescriptionStopWords.Contains(w)).ToHashSet(StringComparer.Ordinal);
        // Needs at least two shared words. "black leather tote bag" and "black leather shoulder
        // bag" share "black" and "leather" ("bag" is too short), so they overlap unless those
        // words are stop words.
        return leftWords.Intersect(rightWords, StringComparer.Ordinal).Count() >= 2;
    }

    private static bool SameWearingFamily(string candidateRole, IReadOnlyList<string>? targetRoles)
    {
        // False when the candidate has no family or no target roles are given.
        var family = RoleFamily(candidateRole);
        return family is not null && targetRoles is { Count: > 0 }
            && targetRoles.Any(targetRole => RoleFamily(targetRole) == family);
    }
}
