/*
 * Picks companion garments to pair with a target item for a style shoot and renders them into one
 * outfit sheet image. Resolve normalizes the target role, works out the roles it still needs plus
 * optional extras, and buckets user, style-library and public-library items by role. Before
 * bucketing it drops items in the target's own role, leg coverings, policy-forbidden items,
 * out-of-season items and items whose files are missing. Each role is filled by one chain: the
 * matcher's ranking, a style-over-public preference, a pairwise bonus against earlier picks, a
 * penalty for recently used items, and a seeded pick among near ties. ResolveCompleteLookGaps runs
 * that chain for missing footwear only, and ResolveLookAuthority splits the roles a look reference
 * supplies.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2OutfitResolver
{
    /// <summary>
    /// Left-to-right order of pieces on the rendered sheet. A role not listed here, such as
    /// outerwear or a null role, gets index -1 from Array.IndexOf and so sorts before lower.
    /// </summary>
    private static readonly string[] RoleOrder = ["lower", "upper", "footwear", "bag", "accessory"];

    // Leg coverings (leggings, tights, leg warmers, long socks). On a lower or dress
    // target such a piece would cover the garment the shot is about.
    private static readonly Regex LegCoverName = new(
        @"袜套|腿套|护腿|腿袜|打底裤|leg ?warmers?|leggings?|tights|knee[- ]?high (socks|stockings)|over[- ]the[- ]knee socks",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // An item NAMED as a garment that goes on the lower body.
    private static readonly Regex LowerGarmentName = new(
        @"(?<!腰)裤(?!包)|裙|\bpants\b|\btrousers\b|\bjeans\b|\bshorts\b|\bskirts?\b|\bleggings\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True when the text names a leg covering (leggings, tights, leg warmers, long socks).
    /// </summary>
    public static bool IsLegCover(string text) => LegCoverName.IsMatch(text ?? "");

    /// <summary>
    /// Returns a failed resolution with a list of missing roles when coverage is incomplete or
    /// rendering fails. Otherwise it succeeds, with the rendered sheet path, or with no sheet when
    /// the target or the look reference already covers everything. Picks happen in sequence, and
    /// each one feeds the pairwise scoring of the next, so the role order below affects the result.
    /// </summary>
    public static StyleShootV2OutfitResolution Resolve(
        string targetRole,
        bool targetIsCompleteOutfit,
        IReadOnlyList<StyleShootV2Companion> userCompanions,
        IReadOnlyList<StyleShootV2Companion> styleCompanions,
        IReadOnlyList<StyleShootV2Companion> publicCompanions,
        string outputSheetPath,
        Action<string>? log = null,
        StylePhotoBrief? styleBrief = null,
        string? targetFacts = null,
        string? targetCategory = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null,
        IReadOnlyList<string>? lookSuppliedRoles = null,
        // Zero always picks the best-ranked item; a non-zero seed varies the pick among
        // near-equal candidates.
        int variationSeed = 0,
        // Items used by the previous generation; they lose a few points so siblings get a turn.
        IReadOnlyList<string>? recentItemIds = null,
        // Style folder name, used for season detection.
        string? styleName = null,
        // Lets optional roles take public-library items that have no style evidence.
        bool allowPublicOptional = false)
    {
        // The category is passed along with the role, so the normalized role can depend on both.
        // All later role checks compare against upper-case target names such as "LOWER" or
        // "DRESS".
        var normalizedTargetRole = StyleShootV2TargetRole.Normalize(targetRole, targetCategory);
        // A complete outfit needs no companions. It returns success with an empty companion list
        // and a null sheet path, and it skips season detection and rendering.
        if (targetIsCompleteOutfit)
        {
            log?.Invoke("搭配：目标是整套/LOOK 板，目标本身就是 outfit authority，不补搭配品。");
            return new StyleShootV2OutfitResolution(
                true,
                normalizedTargetRole,
                Array.Empty<StyleShootV2Companion>(),
                Array.Empty<string>(),
                null,
                false,
                null,
                false);
        }
        // An unrecognized target cannot be mapped to required roles. This fails with "target-role"
        // as the only missing entry.
        if (normalizedTargetRole == "UNKNOWN")
        {
            return new StyleShootV2OutfitResolution(
                false,
                normalizedTargetRole,
                Array.Empty<StyleShootV2Companion>(),
                ["target-role"],
                null,
                false,
                Array.Empty<string>(),
                false);
        }

        // Required roles are lower-case companion roles, for example lower and footwear for a TOP
        // target. Blocked roles keep any candidate in the target's own role out of the buckets.
        var required = RequiredRoles(normalizedTargetRole);
        var blocked = BlockedRolesFor(normalizedTargetRole);
        // Out-of-season library items are skipped; user items are always kept.
        var season = StyleShootV2SeasonPolicy.Detect(styleBrief, styleName, targetFacts);
        // Collects the names of library items dropped for season, only for the log below, which is
        // written when the season is known.
        var seasonSkipped = new List<string>();
        var candidatesByRole = new Dictionary<string, List<StyleShootV2Companion>>(StringComparer.OrdinalIgnoreCase);
        var legCoverSkipped = new List<string>();
        // The sources are added in the order user, style, public. Buckets keep the first item seen
        // for each ItemId, so a user copy of an item shadows the same item from a library.
        AddCandidates(candidatesByRole, userCompanions, blocked, itemPolicy, season, seasonSkipped, normalizedTargetRole, legCoverSkipped);
        AddCandidates(candidatesByRole, styleCompanions, blocked, itemPolicy, season, seasonSkipped, normalizedTargetRole, legCoverSkipped);
        AddCandidates(candidatesByRole, publicCompanions, blocked, itemPolicy, season, seasonSkipped, normalizedTargetRole, legCoverSkipped);
        if (legCoverSkipped.Count > 0)
        {
            // Shows at most six distinct skipped names so the log line stays short.
            log?.Invoke(
                "搭配：目标已是下装，跳过会盖住裤腿/裙摆的单品（"
                + string.Join("、", legCoverSkipped.Distinct(StringComparer.OrdinalIgnoreCase).Take(6))
                + "）。");
        }
        if (season != StyleShootV2Season.Unknown && seasonSkipped.Count > 0)
        {
            log?.Invoke(
                $"搭配季节：{StyleShootV2SeasonPolicy.Label(season)}，跳过 {seasonSkipped.Count} 件不合季单品"
                + $"（{string.Join("、", seasonSkipped.Distinct(StringComparer.OrdinalIgnoreCase).Take(6))}）。");
        }

        // Blank ids are dropped. Ids are compared case-sensitively, unlike role names.
        var recent = (recentItemIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
        // Roles already supplied by the accepted complete-look reference.
        var suppliedByLook = (lookSuppliedRoles ?? Array.Empty<string>())
            .Where(roleName => !string.IsNullOrWhiteSpace(roleName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = new List<StyleShootV2Companion>();
        var itemTraces = new List<string>();
        // These two flags accumulate across every pick, required and policy ones alike, and are
        // reported in the result and the final log.
        var includedPublicCompanion = false;
        var includedPublicWithoutStyleEvidence = false;
        // Optional roles, tried after the required ones.
        var stageAutoRideRoles = new List<string> { "bag", "accessory" };
        // True when at least one user-sourced item survived filtering into the upper bucket. The
        // outerwear rule below uses it.
        var userUpper = candidatesByRole.TryGetValue("upper", out var upperCandidates)
            && upperCandidates.Any(piece => piece.Source == StyleShootV2CompanionSource.User);
        // An outerwear target also takes a base top, unless it is a hoodie-type piece
        // and the user supplied no top.
        if (normalizedTargetRole == "OUTERWEAR" && (!LooksLikeHoodie(targetFacts) || userUpper))
        {
            // Example: a parka target whose facts carry no hoodie words always gets upper as an
            // optional role. A target whose facts say "hoodie" gets it only when the user supplied
            // an upper.
            stageAutoRideRoles.Add("upper");
        }
        if (normalizedTargetRole == "FOOTWEAR")
        {
            // A footwear target may also show an outerwear piece, but only as an optional extra
            // that does not count toward coverage.
            stageAutoRideRoles.Add("outerwear");
        }
        if (normalizedTargetRole == "ACCESSORY" && !stageAutoRideRoles.Contains("bag"))
        {
            stageAutoRideRoles.Add("bag");
        }
        // Optional roles the look reference already supplies are removed before the loop. Required
        // roles are filtered inside the loop instead, through suppliedByLook.
        stageAutoRideRoles.RemoveAll(roleName => (lookSuppliedRoles ?? Array.Empty<string>())
            .Any(supplied => string.Equals(supplied, roleName, StringComparison.OrdinalIgnoreCase)));

        // Required roles come first, so they are picked before the optional ones and shape the
        // optional ones' pairwise scores.
        foreach (var needed in required.Concat(stageAutoRideRoles))
        {
            if (suppliedByLook.Contains(needed))
            {
                continue;
            }
            // A role with no candidates is skipped silently here. If it was required, the coverage
            // check after the loop reports it.
            if (candidatesByRole.TryGetValue(needed, out var matches) && matches.Count > 0)
            {
                if (normalizedTargetRole == "OUTERWEAR"
                    && string.Equals(needed, "upper", StringComparison.OrdinalIgnoreCase))
                {
                    // Builds a new list, so the shared bucket keeps its outerwear-like items.
                    // Hoodies, sweatshirts and pullovers count as outerwear-like, so only plain
                    // tops can serve as the base top.
                    matches = matches.Where(piece => !IsOuterwearLike(piece)).ToList();
                    if (matches.Count == 0)
                    {
                        itemTraces.Add("upper: skipped (no base top)");
                        continue;
                    }
                }
                var user = matches.Where(piece => piece.Source == StyleShootV2CompanionSource.User).ToArray();
                // When the user supplied any item for this role, only user items compete. Their
                // picks also skip the style-over-public filter, the novelty penalty and the seeded
                // variation, so the best user item wins deterministically.
                IReadOnlyList<StyleShootV2Companion> playCandidates = user.Length > 0 ? user : matches;
                // Pairwise scoring runs against everything picked so far, which includes the
                // required roles chosen earlier in this loop.
                var playRanked = ApplyPairwise(
                    PreferStyleWithinOneMatch(StyleShootV2CompanionMatcher.Rank(playCandidates, styleBrief, targetFacts), user.Length > 0),
                    selected);
                // The novelty penalty is applied after the pairwise bonus. The score in the trace
                // therefore includes both adjustments. Example: a base of 20, a pairwise bonus of
                // +2 and a recent-use penalty of -4 give a traced score of 18.
                var ranked = ApplyNovelty(playRanked, recent, user.Length > 0);
                var winner = PickRanked(ranked, needed, variationSeed, allowVariation: user.Length == 0);
                // An optional role only takes a public item that has style evidence,
                // unless public optional items are allowed.
                var isUnrequestedPublicRide = !required.Contains(needed, StringComparer.OrdinalIgnoreCase);
                if (!allowPublicOptional && isUnrequestedPublicRide
                    && winner.Companion.Source == StyleShootV2CompanionSource.Public
                    && !winner.HasStyleEvidence)
                {
                    // Fall back to the best candidate with style evidence; without one the
                    // optional role stays empty.
                    var styleEvidenceOnly = ranked.FirstOrDefault(candidate =>
                        candidate.Companion.Source != StyleShootV2CompanionSource.Public
                        || candidate.HasStyleEvidence);
                    if (styleEvidenceOnly is null)
                    {
                        continue;
                    }
                    winner = styleEvidenceOnly;
                }

                // Adding the winner here makes it part of the pairwise context for every later
                // role and for the policy picks below.
                selected.Add(winner.Companion);
                includedPublicCompanion |= winner.Companion.Source == StyleShootV2CompanionSource.Public;
                includedPublicWithoutStyleEvidence |=
                    winner.Companion.Source == StyleShootV2CompanionSource.Public
                    && !winner.HasStyleEvidence;
                itemTraces.Add(
                    $"{needed}: {winner.Companion.Name} score={winner.Score} "
                    + $"[{string.Join(",", winner.Reasons)}]");
            }
        }

        // A required role counts as covered when the look supplies it or when a selected piece
        // resolves to it through RoleOf. That includes an accessory that RoleOf reclassifies as
        // lower because of its name.
        var coverageMissing = required
            .Where(needed => !suppliedByLook.Contains(needed))
            .Where(needed => !selected.Any(piece =>
                string.Equals(RoleOf(piece), needed, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Categories already on the sheet, used to skip item-policy requirements that the role
        // picks have already met.
        var displayedCategories = selected
            .Select(StyleShootV2ItemPolicy.CategoryOf)
            .Where(category => category != null)
            .Select(category => category!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A policy category that the target itself satisfies, per TargetSatisfies, needs no
        // companion.
        var requestedCategory = StyleShootV2ItemPolicy.TargetCategoryKey(targetCategory);
        foreach (var requiredCategory in StyleShootV2ItemPolicy.Required(itemPolicy))
        {
            if (displayedCategories.Contains(requiredCategory)
                || StyleShootV2ItemPolicy.TargetSatisfies(requiredCategory, requestedCategory))
            {
                continue;
            }

            // If the category maps to a role the look reference supplies, the policy requirement
            // is treated as met.
            var requiredRole = StyleShootV2TargetRole.CompanionRoleForCategory(requiredCategory);
            if (requiredRole != null
                && suppliedByLook.Contains(requiredRole))
            {
                continue;
            }
            // Draws straight from the three input lists, not from the role buckets. Only the
            // policy and season filters apply here. Role blocking, leg-cover skipping and file
            // checks from AddCandidates do not.
            var match = new[] { userCompanions, styleCompanions, publicCompanions }
                .Where(list => list != null)
                .SelectMany(list => list!)
                .Where(piece => !StyleShootV2ItemPolicy.IsForbidden(itemPolicy, piece))
                .Where(piece => piece.Source == StyleShootV2CompanionSource.User
                                || !StyleShootV2SeasonPolicy.IsIncompatible(piece, season))
                .Where(piece => string.Equals(
                    StyleShootV2ItemPolicy.CategoryOf(piece),
                    requiredCategory,
                    StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (match.Length == 0)
            {
                // The prefix keeps policy gaps distinct from plain role names in the missing list.
                coverageMissing.Add($"policy_required:{requiredCategory}");
            }
            else
            {
                // The same chain as the role loop: user matches win when present, and in that case
                // variation is turned off.
                var userMatches = match.Where(piece => piece.Source == StyleShootV2CompanionSource.User).ToArray();
                var ranked = ApplyNovelty(
                    ApplyPairwise(
                        PreferStyleWithinOneMatch(
                            StyleShootV2CompanionMatcher.Rank(userMatches.Length > 0 ? userMatches : match, styleBrief, targetFacts),
                            userMatches.Length > 0),
                        selected),
                    recent,
                    userMatches.Length > 0);
                // The category name seeds the pick's hash, so the seeded variation here is
                // independent of the role picks.
                var winner = PickRanked(ranked, requiredCategory, variationSeed, allowVariation: userMatches.Length == 0);
                selected.Add(winner.Companion);
                // Recording the category lets a repeated policy category count as shown instead of
                // adding a second piece.
                displayedCategories.Add(requiredCategory);
                includedPublicCompanion |= winner.Companion.Source == StyleShootV2CompanionSource.Public;
                includedPublicWithoutStyleEvidence |=
                    winner.Companion.Source == StyleShootV2CompanionSource.Public
                    && !winner.HasStyleEvidence;
                itemTraces.Add(
                    $"{requiredCategory}: {winner.Companion.Name} score={winner.Score} "
                    + $"[{string.Join(",", winner.Reasons)}]");
            }
        }

        // Fails with the pieces picked so far and every missing entry. No sheet is rendered in
        // this case.
        if (coverageMissing.Count > 0)
        {
            log?.Invoke("搭配不完整，缺角色：" + string.Join(", ", coverageMissing));
            return new StyleShootV2OutfitResolution(
                false,
                normalizedTargetRole,
                selected,
                coverageMissing,
                null,
                includedPublicCompanion,
                itemTraces,
                includedPublicWithoutStyleEvidence);
        }

        // When the complete-look reference supplies every required role, there is nothing
        // left to resolve: succeed with no companions instead of failing.
        if (selected.Count == 0
            && required.All(needed => suppliedByLook.Contains(needed)))
        {
            // Succeeds with an empty companion list and no sheet. The traces and flags are still
            // returned.
            log?.Invoke("搭配：目标外的角色由完整造型参考提供，不生成额外搭配拼图。");
            return new StyleShootV2OutfitResolution(
                true,
                normalizedTargetRole,
                Array.Empty<StyleShootV2Companion>(),
                Array.Empty<string>(),
                null,
                includedPublicCompanion,
                itemTraces,
                includedPublicWithoutStyleEvidence);
        }

        // Written only on the paths that go on to render a sheet.
        if (itemTraces.Count > 0)
        {
            log?.Invoke("搭配明细：" + string.Join("；", itemTraces));
        }
        // Items are ordered by RoleOrder, then by name ignoring case. This gives the same
        // arrangement for the same selection, regardless of pick order.
        var orderedSelected = selected
            .OrderBy(piece => Array.IndexOf(RoleOrder, RoleOf(piece)))
            .ThenBy(piece => piece.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The render result is treated as a file path. An empty result or a path with no file
        // counts as failure.
        var sheet = StyleCompanionSheet.Render(
            orderedSelected.Select(piece => piece.Path).ToArray(),
            outputSheetPath,
            log);
        if (string.IsNullOrWhiteSpace(sheet) || !File.Exists(sheet))
        {
            // On render failure the ordered pieces are still returned, together with
            // "outfit-sheet" as the missing entry.
            return new StyleShootV2OutfitResolution(
                false,
                normalizedTargetRole,
                orderedSelected,
                ["outfit-sheet"],
                null,
                includedPublicCompanion,
                itemTraces,
                includedPublicWithoutStyleEvidence);
        }

        log?.Invoke(
            $"搭配：已选 {orderedSelected.Length} 件"
            + (includedPublicCompanion ? "（含公共搭配库补件）" : "")
            + (includedPublicWithoutStyleEvidence ? "（有低置信匹配，需人工确认）" : "")
            + $" → {Path.GetFileName(sheet)}");
        return new StyleShootV2OutfitResolution(
            true,
            normalizedTargetRole,
            orderedSelected,
            Array.Empty<string>(),
            sheet,
            includedPublicCompanion,
            itemTraces,
            includedPublicWithoutStyleEvidence);
    }

    /// <summary>
    /// Fills the gaps of a complete-look target. Any entry other than footwear in missingRoles is
    /// ignored. No user list is taken, and the role reported in the result is always "SET".
    /// </summary>
    public static StyleShootV2OutfitResolution ResolveCompleteLookGaps(
        IReadOnlyList<string> missingRoles,
        IReadOnlyList<StyleShootV2Companion> styleCompanions,
        IReadOnlyList<StyleShootV2Companion> publicCompanions,
        string outputSheetPath,
        Action<string>? log = null,
        StylePhotoBrief? styleBrief = null,
        string? targetFacts = null,
        IReadOnlyDictionary<string, string>? itemPolicy = null,
        int variationSeed = 0,
        IReadOnlyList<string>? recentItemIds = null,
        string? styleName = null)
    {
        // Only missing footwear is filled, from the style or public library.
        var needed = (missingRoles ?? Array.Empty<string>())
            .Select(role => (role ?? "").Trim().ToLowerInvariant())
            .Where(role => string.Equals(role, "footwear", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Nothing to fill: an empty success with no sheet.
        if (needed.Length == 0)
        {
            return new StyleShootV2OutfitResolution(
                true,
                "SET",
                Array.Empty<StyleShootV2Companion>(),
                Array.Empty<string>(),
                null,
                false,
                null,
                false);
        }

        var season = StyleShootV2SeasonPolicy.Detect(styleBrief, styleName, targetFacts);
        var seasonSkipped = new List<string>();
        var candidatesByRole = new Dictionary<string, List<StyleShootV2Companion>>(StringComparer.OrdinalIgnoreCase);
        // An empty blocked set and the default target role mean no role is blocked and no
        // leg-cover skipping happens. Season-skipped names are collected but never logged in this
        // method.
        AddCandidates(candidatesByRole, styleCompanions, [], itemPolicy, season, seasonSkipped);
        AddCandidates(candidatesByRole, publicCompanions, [], itemPolicy, season, seasonSkipped);
        var recent = (recentItemIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
        var selected = new List<StyleShootV2Companion>();
        var traces = new List<string>();
        foreach (var role in needed)
        {
            // A missing footwear candidate is logged and left unfilled. The method does not fail
            // for it.
            if (!candidatesByRole.TryGetValue(role, out var matches) || matches.Count == 0)
            {
                log?.Invoke($"搭配：整套目标缺 {role}，但风格/公共库没有可用单品，保持不补。");
                continue;
            }
            // Passing false as userOwned lets the style-over-public preference and the novelty
            // penalty run, since every candidate here comes from a library.
            var ranked = ApplyNovelty(
                ApplyPairwise(PreferStyleWithinOneMatch(StyleShootV2CompanionMatcher.Rank(matches, styleBrief, targetFacts), false), selected),
                recent,
                false);
            var winner = PickRanked(ranked, role, variationSeed, allowVariation: true);
            selected.Add(winner.Companion);
            traces.Add($"{role}: {winner.Companion.Name} score={winner.Score} [{string.Join(",", winner.Reasons)}]");
        }
        // Reached when no footwear candidate existed. This is still success, with traces but no
        // sheet.
        if (selected.Count == 0)
        {
            return new StyleShootV2OutfitResolution(
                true,
                "SET",
                Array.Empty<StyleShootV2Companion>(),
                Array.Empty<string>(),
                null,
                false,
                traces,
                false);
        }

        var ordered = selected.ToArray();
        var sheet = StyleCompanionSheet.Render(
            ordered.Select(piece => piece.Path).ToArray(),
            outputSheetPath,
            log);
        // A render failure returns the picked pieces with "outfit-sheet" as the missing entry.
        if (string.IsNullOrWhiteSpace(sheet) || !File.Exists(sheet))
        {
            return new StyleShootV2OutfitResolution(
                false,
                "SET",
                ordered,
                ["outfit-sheet"],
                null,
                false,
                traces,
                false);
        }
        if (traces.Count > 0)
        {
            log?.Invoke("搭配明细：" + string.Join("；", traces));
        }
        log?.Invoke("搭配：整套目标缺鞋履，已从风格库补 " + ordered.Length + " 件 → " + Path.GetFileName(sheet));
        return new StyleShootV2OutfitResolution(
            true,
            "SET",
            ordered,
            Array.Empty<string>(),
            sheet,
            false,
            traces,
            false);
    }

    /// <summary>
    /// Splits the roles a look reference supplies. A role listed in lookOverriddenRoles goes only
    /// to the owned result. A supplied role whose category is also covered by an explicit companion
    /// goes to owned. The remaining supplied roles go to allowed. Example: supplied upper, footwear
    /// and bag, with bag overridden and an explicit companion whose category maps to footwear,
    /// gives allowed = upper and owned = bag and footwear.
    /// </summary>
    public static (
        IReadOnlyList<string> AllowedResolverRoles,
        IReadOnlyList<string> LookAuthorityOwnedRoles)
        ResolveLookAuthority(
            IReadOnlyList<string> lookSuppliedRoles,
            IReadOnlyList<string> lookOverriddenRoles,
            IReadOnlyList<StyleShootV2Companion> explicitCompanions)
    {
        var explicitlyOverridden = (lookOverriddenRoles ?? Array.Empty<string>())
            .Where(role => !string.IsNullOrWhiteSpace(role))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A companion whose category maps to no role contributes nothing.
        var explicitRoles = (explicitCompanions ?? Array.Empty<StyleShootV2Companion>())
            .Select(piece => StyleShootV2TargetRole.CompanionRoleForCategory(piece.Category))
            .Where(role => role is not null)
            .Select(role => role!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowed = new List<string>();
        var owned = new List<string>();
        foreach (var role in lookSuppliedRoles ?? Array.Empty<string>())
        {
            // Blank roles are ignored. Overridden roles are skipped here because they are added to
            // the owned result wholesale below, whether or not the look supplied them.
            if (string.IsNullOrWhiteSpace(role) || explicitlyOverridden.Contains(role))
            {
                continue;
            }
            if (explicitRoles.Contains(role))
            {
                owned.Add(role);
            }
            else
            {
                allowed.Add(role);
            }
        }
        // Overridden roles come first, then the explicit-companion roles. Duplicates are removed,
        // ignoring case.
        var authorityOwned = explicitlyOverridden
            .Concat(owned)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return (
            allowed.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            authorityOwned);
    }

    /// <summary>
    /// Drops public candidates when a style-library item scores close enough to the best public
    /// one. This runs before the pairwise and novelty adjustments, so only the ranking's own scores
    /// count.
    /// </summary>
    private static IReadOnlyList<StyleShootV2CompanionMatch> PreferStyleWithinOneMatch(
        IReadOnlyList<StyleShootV2CompanionMatch> ranked,
        bool userOwned)
    {
        if (userOwned)
        {
            // User picks are never filtered.
            return ranked;
        }

        // A style-library match within 4 points of the best public match drops the
        // public candidates.
        var styleMatch = ranked.FirstOrDefault(match => match.Companion.Source == StyleShootV2CompanionSource.Style);
        // With no style candidate there is nothing to prefer, so public items stay.
        if (styleMatch is null)
        {
            return ranked;
        }
        var publicMatch = ranked.FirstOrDefault(match => match.Companion.Source == StyleShootV2CompanionSource.Public);
        // Compares the first style match with the first public match in list order. Example: style
        // 10 against public 13 gives 10 >= 9, so the public items are dropped. Against public 15,
        // 10 >= 11 is false and they stay. With no public match the filter removes nothing.
        if (publicMatch is null || styleMatch.Score >= publicMatch.Score - 4)
        {
            return ranked.Where(match => match.Companion.Source != StyleShootV2CompanionSource.Public).ToArray();
        }
        return ranked;
    }

    /// <summary>
    /// Adds the pairwise score against the already-selected pieces to each match, then re-sorts by
    /// the new score, highest first, breaking ties by name ignoring case.
    /// </summary>
    private static IReadOnlyList<StyleShootV2CompanionMatch> ApplyPairwise(
        IReadOnlyList<StyleShootV2CompanionMatch> ranked,
        IReadOnlyList<StyleShootV2Companion> selected)
    {
        // The first pick of a resolution has nothing to pair with, so the input order is kept as
        // is.
        if (selected.Count == 0)
        {
            return ranked;
        }
        // Because pairwise can change the ordering, recompute with it folded into Score;
        // the trace stays honest about the final number.
        return ranked
            .Select(match => match with { Score = match.Score + StyleShootV2CompanionMatcher.PairwiseScore(match.Companion, selected) })
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Companion.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Non-user items used by the previous generation lose 4 points, so a regeneration
    /// leans toward their near-equal siblings.
    /// </summary>
    private static IReadOnlyList<StyleShootV2CompanionMatch> ApplyNovelty(
        IReadOnlyList<StyleShootV2CompanionMatch> ranked,
        HashSet<string> recent,
        bool userOwned)
    {
        // User-owned picks and a first generation with no recent ids keep their scores unchanged.
        if (userOwned || recent.Count == 0)
        {
            return ranked;
        }
        // Example: a recent item at 20 drops to 16, so a sibling at 18 moves ahead of it. Ties
        // re-sort by name ignoring case.
        return ranked
            .Select(match => match.Companion.Source == StyleShootV2CompanionSource.User
                             || !recent.Contains(match.Companion.ItemId)
                ? match
                : match with { Score = match.Score - 4 })
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Companion.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Deterministic tiebreak, not randomness: with no variation the single best-ranked item
    /// always wins; with a seed, the ranking's viable top ties are ordered by a per-(seed,role)
    /// hash, so "regenerate" varies the pick while staying reproducible.
    /// </summary>
    private static StyleShootV2CompanionMatch PickRanked(
        IReadOnlyList<StyleShootV2CompanionMatch> ranked,
        string role,
        int variationSeed,
        bool allowVariation)
    {
        // Without a seed, with variation off, or with a single candidate, the first entry wins.
        // Callers pass non-empty lists, since each comes from a non-empty bucket or match set.
        if (!allowVariation || variationSeed == 0 || ranked.Count <= 1)
        {
            return ranked[0];
        }
        // "Viable" means within 4 points of the best, at most six candidates.
        var topScore = ranked[0].Score;
        // Take(6) keeps the first six in order, so a seventh near-tie can never be picked.
        var viable = ranked.Where(match => match.Score >= topScore - 4).Take(6).ToArray();
        if (viable.Length <= 1)
        {
            return ranked[0];
        }
        // A 17/31 string hash of the role or category name. For "bag" it is 603735, so seed 1 with
        // three viable items gives 603736 % 3 = 1 and picks the second one. Long names may
        // overflow int and wrap. The cast to uint keeps the modulo non-negative.
        var roleHash = 17;
        foreach (var chr in role)
        {
            roleHash = roleHash * 31 + chr;
        }
        var index = (int)((uint)(variationSeed + roleHash) % (uint)viable.Length);
        return viable[index];
    }

    /// <summary>
    /// Maps a target role to the companion roles an outfit must contain. The mapping uses
    /// TargetWearingRole's normalization, and any role not listed needs nothing.
    /// </summary>
    public static IReadOnlyList<string> RequiredRoles(string targetRole)
    {
        return TargetWearingRole.Normalize(targetRole) switch
        {
            "TOP" or "OUTERWEAR"
                => ["lower", "footwear"],
            "LOWER"
                => ["upper", "footwear"],
            "FOOTWEAR"
                => ["upper", "lower"],
            "BAG"
                => ["upper", "lower", "footwear"],
            "ACCESSORY"
                => ["upper", "lower", "footwear"],
            "SET" or "FULL_BODY" or "DRESS"
                => ["footwear"],
            _ => []
        };
    }

    /// <summary>
    /// Companion roles that must never be picked for a given target. Usually this is the target's
    /// own role. A TOP also blocks outerwear, and a set, full-body or dress target blocks upper,
    /// lower and outerwear. The input is expected to be already normalized and upper-case.
    /// </summary>
    private static HashSet<string> BlockedRolesFor(string role)
    {
        return role switch
        {
            "TOP" => new(StringComparer.OrdinalIgnoreCase) { "upper", "outerwear" },
            "OUTERWEAR" => new(StringComparer.OrdinalIgnoreCase) { "outerwear" },
            "LOWER" => new(StringComparer.OrdinalIgnoreCase) { "lower" },
            "FOOTWEAR" => new(StringComparer.OrdinalIgnoreCase) { "footwear" },
            "BAG" => new(StringComparer.OrdinalIgnoreCase) { "bag" },
            "SET" or "FULL_BODY" or "DRESS"
                => new(StringComparer.OrdinalIgnoreCase) { "upper", "lower", "outerwear" },
            "ACCESSORY" => new(StringComparer.OrdinalIgnoreCase) { "accessory" },
            _ => new(StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A case-insensitive substring check of the target facts for hoodie or sweatshirt words in
    /// English or Chinese. Null facts read as empty and return false.
    /// </summary>
    private static bool LooksLikeHoodie(string? targetFacts)
    {
        var text = (targetFacts ?? "").ToLowerInvariant();
        return text.Contains("hoodie", StringComparison.Ordinal)
            || text.Contains("hooded", StringComparison.Ordinal)
            || text.Contains("sweatshirt", StringComparison.Ordinal)
            || text.Contains("pullover", StringComparison.Ordinal)
            || text.Contains("卫衣", StringComparison.Ordinal)
            || text.Contains("连帽", StringComparison.Ordinal);
    }

    private static bool IsOuterwearLike(StyleShootV2Companion piece)
    {
        // The English name is used when it is non-null, even if it is empty. Name is read only
        // when NameEnglish is null.
        var text = (piece.NameEnglish ?? piece.Name ?? "").ToLowerInvariant();
        return text.Contains("jacket", StringComparison.Ordinal)
            || text.Contains("coat", StringComparison.Ordinal)
            || text.Contains("parka", StringComparison.Ordinal)
            || text.Contains("blazer", StringComparison.Ordinal)
            || text.Contains("outerwear", StringComparison.Ordinal)
            || text.Contains("hoodie", StringComparison.Ordinal)
            || text.Contains("sweatshirt", StringComparison.Ordinal)
            || text.Contains("pullover", StringComparison.Ordinal)
            || text.Contains("夹克", StringComparison.Ordinal)
            || text.Contains("外套", StringComparison.Ordinal)
            || text.Contains("大衣", StringComparison.Ordinal)
            || text.Contains("羽绒", StringComparison.Ordinal)
            || text.Contains("卫衣", StringComparison.Ordinal)
            || text.Contains("连帽", StringComparison.Ordinal);
    }

    /// <summary>
    /// Filters one source list into the shared role buckets. The checks run in this order: role,
    /// then leg cover, then policy, then season, then file existence. An item that fails several
    /// checks is therefore logged only under the first one it fails.
    /// </summary>
    private static void AddCandidates(
        IDictionary<string, List<StyleShootV2Companion>> target,
        IReadOnlyList<StyleShootV2Companion>? source,
        HashSet<string> blocked,
        IReadOnlyDictionary<string, string>? itemPolicy,
        StyleShootV2Season season,
        List<string> seasonSkipped,
        string targetRole = "",
        List<string>? legCoverSkipped = null)
    {
        if (source is null)
        {
            return;
        }

        foreach (var piece in source)
        {
            // A piece with no resolvable role can never be a candidate.
            var role = RoleOf(piece);
            if (role is null || blocked.Contains(role))
            {
                continue;
            }
            // A non-user leg covering would hide a lower or dress target.
            if ((targetRole is "LOWER" or "DRESS")
                && piece.Source != StyleShootV2CompanionSource.User
                && CoversTheLegs(piece))
            {
                legCoverSkipped?.Add(piece.Name);
                continue;
            }
            if (StyleShootV2ItemPolicy.IsForbidden(itemPolicy, piece))
            {
                continue;
            }
            // User items are never skipped for season.
            if (piece.Source != StyleShootV2CompanionSource.User && StyleShootV2SeasonPolicy.IsIncompatible(piece, season))
            {
                seasonSkipped.Add(piece.Name);
                continue;
            }
            // Items with no path, or whose file is missing, are dropped silently, because the
            // sheet renderer needs a real image.
            if (string.IsNullOrWhiteSpace(piece.Path) || !File.Exists(piece.Path))
            {
                continue;
            }

            if (!target.TryGetValue(role, out var bucket))
            {
                bucket = [];
                target[role] = bucket;
            }

            // ItemId comparison is ordinal. A later duplicate, usually a library copy of a user
            // item, is ignored.
            if (bucket.All(existing => existing.ItemId != piece.ItemId))
            {
                bucket.Add(piece);
            }
        }
    }

    private static string? RoleOf(StyleShootV2Companion piece)
    {
        // A name override applies only to null or accessory categories. Any other category keeps
        // the role its category maps to.
        var role = StyleShootV2TargetRole.CompanionRoleForCategory(piece.Category);
        if (role is null or "accessory")
        {
            // An uncategorized or accessory item whose name says it is a lower-body
            // garment counts as the lower.
            if (LowerGarmentName.IsMatch(NameText(piece)))
            {
                // The regex lookarounds keep two compound words containing 裤 from matching: one
                // where 腰 comes before it and one where 包 follows it. A name like "wide-leg pants"
                // under an accessory category is treated as lower.
                return "lower";
            }
        }
        return role;
    }

    /// <summary>The item's own words, for name-level exclusions.</summary>
    private static string NameText(StyleShootV2Companion piece)
        => piece.Name + " " + piece.NameEnglish;

    private static bool CoversTheLegs(StyleShootV2Companion piece)
        => IsLegCover(piece.Name + " " + piece.NameEnglish);
}
