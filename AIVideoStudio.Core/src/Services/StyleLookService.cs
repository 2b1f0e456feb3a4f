/*
 * Builds a versioned, hashed contract that fixes how a styled look of a target garment is to be
 * generated from style reference photos, and checks per-shot expression and gaze directions
 * against that contract. Prepare first rejects unusable input by throwing
 * StyleLookContractException: no references, blank or duplicate photo ids, an expired temporary
 * style, no analysis, no target sources, or mismatched hash counts. Softer problems are collected
 * as string codes in shared failure and warning lists that the private builders append to. The
 * builders then derive each section (plan, performance, colors, identity, body, source bindings,
 * target lock, accessories, content isolation), and the contract is valid only when the failure
 * list is empty. Last, a SHA-256 of the serialized sections is attached as the contract hash, and
 * the two shot validators take that prepared contract later.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class StyleLookService
{
    /// <summary>
    /// Serialized into the hash input, so changing it changes every contract hash.
    /// </summary>
    public const int Version = 2;

    public static StyleLookContract Prepare(StyleSource source, StyleLookTarget target,
        StyleLookIdentity? identity = null, StyleLookOptions? options = null, StyleLookPlan? plan = null,
        DateTimeOffset? now = null, StyleLookPerformancePolicy? performance = null, StyleLookBody? body = null)
    {
        // When no options are passed, every positional flag is on except the eleventh and twelfth.
        options ??= new StyleLookOptions(true, true, true, true, true, true, true, true, true, true, false, false, true, true);
        // One timestamp serves both the expiry check and the validity flag, so a caller can pass a
        // fixed time to get repeatable results.
        now ??= DateTimeOffset.Now;
        // A null reference collection counts as empty and is rejected on the next line.
        var references = (source.References ?? []).ToArray();
        if (references.Length == 0) throw new StyleLookContractException("style_reference_missing", "风格来源没有参考图。");
        // Every reference needs both a photo id and a hash because both are copied into the style
        // source bindings and the hashed contract.
        if (references.Any(reference => string.IsNullOrWhiteSpace(reference.PhotoId) || string.IsNullOrWhiteSpace(reference.Sha256)))
            throw new StyleLookContractException("style_reference_invalid", "风格参考图缺少 PhotoId 或 SHA256。");
        // Photo ids must be unique under ordinal, case-sensitive comparison: "A" and "a" are
        // different ids, while two "A" entries throw.
        if (references.Select(reference => reference.PhotoId).Distinct(StringComparer.Ordinal).Count() != references.Length)
            throw new StyleLookContractException("style_reference_duplicate", "风格参考图 PhotoId 重复。");
        // Only temporary styles expire. A temporary style with no expiry never does, and an expiry
        // equal to the current time already counts as expired.
        if (source.IsTemporary && source.ExpiresAt is { } expiresAt && expiresAt <= (now ?? DateTimeOffset.Now))
            throw new StyleLookContractException("style_expired", "这个临时 V5 风格已过期，请重新选择图片分析。");

        // An explicit brief takes precedence; otherwise one is derived from the analysis, and
        // either way the brief must have content.
        var brief = source.Brief ?? (source.Analysis is { } analysis ? StylePhotoBrief.From(analysis) : null);
        if (brief is null || !brief.HasContent) throw new StyleLookContractException("style_analysis_missing", "风格来源没有可用的 V5 分析结果。");
        if (string.IsNullOrWhiteSpace(target.GarmentId) || target.SourceIds is not { Count: > 0 }) throw new StyleLookContractException("target_missing", "缺少目标商品或商品原图。");
        // Source hashes are optional, but when any are supplied there must be one per source id,
        // which lets BuildBindings index them in step with the ids.
        if (target.SourceImageHashes is { Count: > 0 } hashes && hashes.Count != target.SourceIds.Count) throw new StyleLookContractException("target_sources_mismatch", "目标商品原图数量与 SHA256 数量不一致。");
        // The normalized scope picks the target-lock rule, and when it is UPPER it also turns on
        // the second-upper-piece check in ValidatePlan.
        var scope = BoardStyleScope.Normalize(target.TargetScope);
        var upper = scope == "UPPER";
        // Both lists are shared with the builders below, which append codes to them. Only failures
        // affect validity; warnings are informational.
        var failures = new List<string>();
        var warnings = new List<string>();
        var representative = Representative(source, references);
        // A locked silhouette with no silhouette lines is a failure, while missing photography
        // text under a photography lock only warns.
        if (options.LockSilhouette && brief.ClosedSilhouetteLines.Count == 0) failures.Add("silhouette_missing");
        if (options.LockPhotography && string.IsNullOrWhiteSpace(brief.Photography)) warnings.Add("photography_text_missing");
        // With look plans switched off, the section is Disabled with no plan, which also skips the
        // plan color check below.
        var planSection = options.UseLookPlan ? ValidatePlan(plan, upper, options, failures, warnings)
            : new StyleLookPlanSection(StyleLookPlanState.Disabled, null);
        var performancePolicy = BuildPerformance(performance, brief, options, warnings);
        var colors = BuildColorPolicy(brief, target, options, plan);
        // Color checks run only on a plan that passed structural validation, so a missing or
        // invalid plan reports only its structural failures.
        if (options.IncludeColorPolicy && planSection.State == StyleLookPlanState.Ready && plan is not null)
            ValidatePlanColors(plan, colors, failures);
        // Any recolor decision that survived filtering in BuildColorPolicy means virtual
        // recoloring is in play.
        if (colors.CompanionRecolorDecisions is { Count: > 0 }) warnings.Add("companion_virtual_recolor_fallback");
        // Identity must be built before the bindings: the identity returned here is null unless
        // one was specified or the lock is off, and it decides both whether an identity binding is
        // added and how style references are flagged.
        var (identityGrooming, normalizedIdentity) = BuildIdentity(identity, brief, options, failures, warnings);
        // Body is likewise built before the bindings, since an enabled body reference adds its own
        // binding.
        var bodyPolicy = BuildBody(body, references, representative, options, failures);
        var bindings = BuildBindings(references, representative, target, normalizedIdentity, bodyPolicy);
        var targetLock = BuildTargetLock(target, scope);
        var accessoryPolicy = BuildAccessories(source, target);
        var contentIsolation = BuildContentIsolation(options, bindings);
        // Photography is pinned to the representative photo and the brief's photography text only
        // when locked; otherwise both are null.
        var photographyLock = new StylePhotographyLock(
            options.LockPhotography,
            options.LockPhotography ? representative.PhotoId : null,
            options.LockPhotography ? brief.Photography : null,
            options.LockPhotography);
        // Valid exactly when no step added a failure code; the lists passed here are the same ones
        // the builders filled.
        var contractValidation = new StyleValidation(
            failures.Count == 0,
            options.LockProduct,
            options.LockSilhouette,
            options.LockIdentityGrooming,
            upper,
            options.LockIdentityGrooming && identityGrooming.Authority != "disabled",
            failures,
            warnings);
        // The contract is first built with an empty hash so that Hash can read every finished
        // section.
        var contract = new StyleLookContract(
            Version,
            source.Id,
            source.IsTemporary,
            !source.IsTemporary || source.ExpiresAt is null || source.ExpiresAt > now,
            source.ExpiresAt,
            references,
            representative.PhotoId,
            brief,
            options,
            performancePolicy,
            targetLock,
            new StyleSilhouetteLock(options.LockSilhouette, options.LockSilhouette, upper, true,
                "非目标商品按风格参考可见的剪裁、腰线、裤长、裤腿宽度、衣长、体积、领型、袖型和穿着关系选择；不能换成另一种版型；目标商品保持原样。即使是模型生成的兜底搭配，也必须遵循这份风格廓形和配色规则，不能自由发明。",
                brief.ClosedSilhouetteLines),
            colors,
            planSection,
            identityGrooming,
            bodyPolicy,
            photographyLock,
            bindings,
            accessoryPolicy,
            contentIsolation,
            contractValidation,
            warnings,
            "");
        // The hash covers the version and the listed sections but not the validity flag, the
        // validation result, the warnings or the hash itself, so it can be computed first and then
        // set on a non-destructive copy.
        return contract with { ContractHash = Hash(contract) };
    }

    /// <summary>
    /// Picks the first listed representative id that matches a reference by exact id, skipping ids
    /// with no match; with no list or no match the first reference is used. For example, ids ["x",
    /// "b"] over references a and b give b.
    /// </summary>
    private static StyleLookReferenceImage Representative(
        StyleSource source,
        IReadOnlyList<StyleLookReferenceImage> references) =>
        source.RepresentativePhotoIds?.Select(id => references.FirstOrDefault(reference => string.Equals(reference.PhotoId, id, StringComparison.Ordinal)))
            .FirstOrDefault(reference => reference is not null)
        ?? references[0];

    /// <summary>
    /// Returns Missing for an absent or empty plan, Invalid when any plan or companion-source
    /// failure code is present, and Ready otherwise; warnings never change the state.
    /// </summary>
    private static StyleLookPlanSection ValidatePlan(
        StyleLookPlan? plan,
        bool upper,
        StyleLookOptions options,
        List<string> failures,
        List<string> warnings)
    {
        if (plan is null) { failures.Add("look_plan_missing"); return new StyleLookPlanSection(StyleLookPlanState.Missing, null); }
        // A plan without a summary or pieces stops here, so none of the piece checks run.
        if (string.IsNullOrWhiteSpace(plan.Summary) || plan.Pieces is not { Count: > 0 }) { failures.Add("look_plan_invalid"); return new StyleLookPlanSection(StyleLookPlanState.Missing, plan); }
        // The target piece is found by exact id and must also be flagged as the target. No match
        // leaves target null, which skips the checks that need it.
        var target = plan.Pieces.FirstOrDefault(piece => string.Equals(piece.Id, plan.TargetPieceId, StringComparison.Ordinal));
        if (target is null || !target.IsTarget) failures.Add("look_plan_target_missing");
        if (plan.Pieces.Any(piece => string.IsNullOrWhiteSpace(piece.Id) || string.IsNullOrWhiteSpace(piece.Description))) failures.Add("look_plan_piece_invalid");
        // A target piece that covers the target is reported under both this code and the general
        // covers-target code on the next line.
        if (target?.CoversTarget == true) failures.Add("look_plan_target_covered");
        if (plan.Pieces.Any(piece => piece.CoversTarget)) failures.Add("look_plan_covers_target");
        // Only in UPPER scope: a non-target piece whose wearing role matches the target's,
        // compared case-insensitively, counts as a second upper piece. A target with no role skips
        // this check.
        if (upper && target is not null && !string.IsNullOrEmpty(target.WearingRole) &&
            plan.Pieces.Any(piece => !piece.IsTarget && string.Equals(piece.WearingRole, target.WearingRole, StringComparison.OrdinalIgnoreCase)))
            failures.Add("look_plan_second_upper_piece");
        // Companion checks use AddOnce, so several bad pieces add each code a single time; sources
        // outside the three cases are not checked.
        foreach (var piece in plan.Pieces.Where(piece => !piece.IsTarget))
        {
            switch (piece.Source)
            {
                case StyleCompanionSource.SelectedProduct:
                    if (string.IsNullOrWhiteSpace(piece.ProductId) || string.IsNullOrWhiteSpace(piece.ProductImageSha256)) AddOnce(failures, "companion_product_source_missing");
                    if (!piece.IsSelectedCompanion) AddOnce(warnings, "companion_product_not_marked_selected");
                    break;
                case StyleCompanionSource.StyleEvidence:
                    if (piece.EvidencePhotoIds is not { Count: > 0 }) AddOnce(failures, "companion_style_evidence_missing");
                    if (string.IsNullOrWhiteSpace(piece.EvidenceRegion)) AddOnce(warnings, "companion_style_region_missing");
                    break;
                case StyleCompanionSource.Generated:
                    // Generated companions are a failure unless the options allow them, and even
                    // when allowed they leave a fallback warning.
                    if (!options.AllowGeneratedCompanions) AddOnce(failures, "companion_generated_not_allowed");
                    else AddOnce(warnings, "companion_generated_fallback");
                    if (string.IsNullOrWhiteSpace(piece.WearingRole)) AddOnce(failures, "companion_wearing_role_missing");
                    break;
            }
        }
        // The state scans the whole shared list by prefix and by these exact codes, so a failure
        // added earlier in Prepare, such as silhouette_missing, does not make the plan Invalid.
        return new StyleLookPlanSection(failures.Any(failure =>
            failure.StartsWith("look_plan_", StringComparison.Ordinal) ||
            failure is "companion_product_source_missing" or "companion_style_evidence_missing" or
                "companion_generated_not_allowed" or "companion_wearing_role_missing") ? StyleLookPlanState.Invalid : StyleLookPlanState.Ready, plan);
    }

    /// <summary>
    /// Adds the value only if no ordinal-equal entry is already present.
    /// </summary>
    private static void AddOnce(List<string> values, string value)
    {
        if (!values.Contains(value, StringComparer.Ordinal)) values.Add(value);
    }

    /// <summary>
    /// Returns the grooming section together with the identity later steps should use: the given
    /// identity when specified or when the lock is off, and null when missing or automatic.
    /// </summary>
    private static (StyleIdentityGrooming GroomingValue, StyleLookIdentity? IdentityValue) BuildIdentity(
        StyleLookIdentity? identity,
        StylePhotoBrief brief,
        StyleLookOptions options,
        List<string> failures,
        List<string> warnings)
    {
        // With the lock off, the section is disabled but still records any supplied model id, name
        // and photo hash.
        if (!options.LockIdentityGrooming)
            return (new StyleIdentityGrooming(false, "disabled", identity?.ModelId, identity?.Name, identity?.PhotoSha256,
                false, false, false, false, false, null), identity);
        // A missing identity is a failure only when automatic identity is not allowed; otherwise
        // it falls through to the automatic case with a warning.
        if (identity is null && !options.AllowAutomaticIdentity)
        {
            failures.Add("identity_missing");
            return (new StyleIdentityGrooming(true, "missing", null, null, null, false, false, false, false, true, null), null);
        }
        if (identity is null)
        {
            warnings.Add("identity_automatic");
            // Grooming text comes from the brief's hair, makeup and mood text passed through
            // StyleHairText.WithoutHairColor, and the two grooming flags are true only when that
            // brief text is non-blank.
            return (new StyleIdentityGrooming(true, "automatic", null, null, null, false, false,
                !string.IsNullOrWhiteSpace(brief.HairMakeupAndMood), !string.IsNullOrWhiteSpace(brief.HairMakeupAndMood),
                true, StyleHairText.WithoutHairColor(brief.HairMakeupAndMood)), null);
        }
        return (new StyleIdentityGrooming(true, "specified", identity.ModelId, identity.Name, identity.PhotoSha256,
            true, true, !string.IsNullOrWhiteSpace(brief.HairMakeupAndMood), !string.IsNullOrWhiteSpace(brief.HairMakeupAndMood),
            true, StyleHairText.WithoutHairColor(brief.HairMakeupAndMood)), identity);
    }

    /// <summary>
    /// Returns the body section and adds body_reference_missing when a requested non-generated
    /// source lacks its photo id or hash.
    /// </summary>
    private static StyleLookBody BuildBody(
        StyleLookBody? requested,
        IReadOnlyList<StyleLookReferenceImage> references,
        StyleLookReferenceImage representative,
        StyleLookOptions options,
        List<string> failures)
    {
        // These rules are appended to every enabled body policy.
        string[] invariantRules =
        [
            "身体比例和脸身份分开：头部身份图只提供脸、五官和发色，不能用它推断头的大小、裁切比例或身体比例。",
            "同一批所有图使用同一个身体：身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态保持一致。",
            "不得放大头部或缩短腿部。"
        ];
        // A body policy switched off in the options and one explicitly disabled in the request
        // both give a disabled generated body with no rules.
        if (!options.IncludeBodyPolicy) return new StyleLookBody(false, StyleBodySource.Generated, null, null, true, null, Array.Empty<string>());
        if (requested is { Enabled: false }) return new StyleLookBody(false, StyleBodySource.Generated, null, null, true, null, Array.Empty<string>());
        if (requested is not null)
        {
            // A missing reference records a failure, but the request is still returned rather than
            // replaced.
            if (requested.Source != StyleBodySource.Generated && (string.IsNullOrWhiteSpace(requested.BodyPhotoId) || string.IsNullOrWhiteSpace(requested.BodySha256)))
                failures.Add("body_reference_missing");
            var requestedSourceRule = requested.Source switch
            {
                StyleBodySource.UserBodyImage => "用户明确提供的身体图是身体比例的唯一依据：保留其身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态；不复制其脸、发型或服装。",
                StyleBodySource.ReferencePerson => "参考图里的人物只提供身体比例：身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态；不复制其脸、发型、肤色、年龄、族裔或服装。",
                _ => "没有身体参考，使用与身份脸和这套造型协调的自然默认成人身体；同批保持一致。"
            };
            // Rules are ordered as source rule, then requested rules, then invariant rules, with
            // exact duplicates dropped so the first occurrence wins; same-body-in-batch is forced
            // on.
            return requested with
            {
                Enabled = requested.Enabled,
                SameBodyInBatch = true,
                Rules = new[] { requestedSourceRule }.Concat(requested.Rules ?? Array.Empty<string>()).Concat(invariantRules).Distinct(StringComparer.Ordinal).ToArray()
            };
        }
        // Without a request, the representative is the body reference if it contains a person,
        // otherwise the first reference that does; if only the third reference has ContainsPerson
        // true, that one is bound. With none, a generated default body is used.
        var bodyReference = representative.ContainsPerson == true ? representative : references.FirstOrDefault(reference => reference.ContainsPerson == true);
        return bodyReference is null
            ? new StyleLookBody(true, StyleBodySource.Generated, null, null, true, null,
                ["没有身体参考，使用与身份脸和这套造型协调的自然默认成人身体；同批保持一致。", .. invariantRules])
            : new StyleLookBody(true, StyleBodySource.ReferencePerson, bodyReference.PhotoId, bodyReference.Sha256, true, null,
                ["参考图里的人物只提供身体比例：身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态；不复制其脸、发型、肤色、年龄、族裔或服装。", .. invariantRules]);
    }

    /// <summary>
    /// Bindings are listed as product sources first in target order, then style references, then an
    /// optional body reference, then an optional identity.
    /// </summary>
    private static IReadOnlyList<StyleLookSourceBinding> BuildBindings(
        IReadOnlyList<StyleLookReferenceImage> references,
        StyleLookReferenceImage representative,
        StyleLookTarget target,
        StyleLookIdentity? identity,
        StyleLookBody body)
    {
        var bindings = new List<StyleLookSourceBinding>();
        for (var index = 0; index < target.SourceIds.Count; index++)
        {
            // When hashes exist, Prepare has ensured there is one per source id; without them
            // every product binding gets an empty hash.
            var hash = target.SourceImageHashes is { Count: > 0 } hashes ? hashes[index] : "";
            bindings.Add(new StyleLookSourceBinding("product", target.SourceIds[index], hash, true, false, false, false, false, false));
        }
        foreach (var reference in references)
        {
            // identityOnly is true only when the reference scope's exclusion map has an identity
            // entry set to true.
            var identityOnly = reference.ReferenceScope?.Exclude.TryGetValue("identity", out var excluded) == true && excluded;
            // The style binding marks the representative by exact photo id, and its person flag is
            // set when the reference contains a person, excludes identity, or an identity was
            // specified.
            bindings.Add(new StyleLookSourceBinding(
                "style", reference.PhotoId, reference.Sha256, false, true, string.Equals(reference.PhotoId, representative.PhotoId, StringComparison.Ordinal),
                false, reference.ContainsPerson == true || identityOnly || identity is not null, false));
        }
        // Only an enabled, non-generated body with a photo id is bound, and a missing hash becomes
        // empty.
        if (body.Enabled && body.Source != StyleBodySource.Generated && !string.IsNullOrWhiteSpace(body.BodyPhotoId))
            bindings.Add(new StyleLookSourceBinding("body", body.BodyPhotoId, body.BodySha256 ?? "", false, false, false, false, false, true));
        // The identity binding is keyed by model id, falling back to the name and then to a fixed
        // placeholder label.
        if (identity is not null) bindings.Add(new StyleLookSourceBinding("identity", !string.IsNullOrWhiteSpace(identity.ModelId) ? identity.ModelId : identity.Name ?? "selected-identity", identity.PhotoSha256 ?? "", false, false, false, true, false, false));
        return bindings;
    }

    /// <summary>
    /// Always returns a locked target with three base rules plus one rule chosen by scope; scopes
    /// other than UPPER, LOWER, FULL_BODY and SET get the generic role-lock rule.
    /// </summary>
    private static StyleTargetLock BuildTargetLock(StyleLookTarget target, string scope)
    {
        var rules = new List<string>
        {
            "目标商品是主商品；它的颜色、结构、印花、廓形和可见细节按原图保持。",
            "不得把目标商品降为内搭、填充物或次要单品；不得用另一件商品替代它。",
            "目标商品的主可见面、领口/开合、印花和廓形必须可读。"
        };
        if (scope == "UPPER") rules.Add("目标占据上装角色，是该角色唯一的商品；不得在它之上或之下再加第二件同角色商品，也不得增加内层或外层。");
        else if (scope == "LOWER") rules.Add("目标占下装位，是整套造型唯一的下装；上装搭配可以存在，但不得盖住目标的主可见区域。");
        else if (scope is "FULL_BODY" or "SET") rules.Add("目标覆盖全身/整套；不得再加另一件覆盖目标的身体单品，只允许鞋和随身配饰。");
        else rules.Add("目标商品的穿着/使用角色和层位锁定；不得用同类商品替换它或把它盖住。");
        return new(true, target.GarmentId, scope, target.TargetFactsText, target.TargetHasVisiblePerson, scope == "UPPER",
            true, rules);
    }

    /// <summary>
    /// Copies the source item policy into a new ordinally keyed dictionary after ordering it by
    /// key, treating a null policy as empty, and copies the selected accessory ids as given.
    /// </summary>
    private static StyleAccessoryPolicy BuildAccessories(StyleSource source, StyleLookTarget target)
    {
        var itemPolicy = (source.ItemPolicy ?? new Dictionary<string, string>())
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return new StyleAccessoryPolicy(
            true,
            itemPolicy,
            (target.SelectedAccessoryIds ?? Array.Empty<string>()).ToArray(),
            new[] { "只使用明确选择/授权的配饰；风格参考不额外授权配饰。", "目标商品来源里的其他单品只是上下文，不自动成为搭配。" });
    }

    /// <summary>
    /// Every isolation flag follows the options switch, and the last one also needs at least one
    /// style binding with MaskPerson set. The three rules are included even when isolation is off.
    /// </summary>
    private static StyleContentIsolation BuildContentIsolation(
        StyleLookOptions options,
        IReadOnlyList<StyleLookSourceBinding> bindings) =>
        new(
            options.IsolateReferenceContent,
            options.IsolateReferenceContent,
            options.IsolateReferenceContent,
            options.IsolateReferenceContent,
            options.IsolateReferenceContent,
            options.IsolateReferenceContent && bindings.Any(binding => binding.Role == "style" && binding.MaskPerson),
            new[]
            {
                "不得复制参考图的文字、字母、品牌名、logo、标签、价格、二维码、海报或版式。",
                "风格参考只提供风格、配色、摄影和氛围；不提供真实商品或人物身份。",
                "参考中的人物不提供脸、发色或身份；需要时遮住五官，保留头型。"
            });

    /// <summary>
    /// A disabled policy has empty lists and null decisions. An enabled one always allows companion
    /// recoloring and derives the virtual-recolor flag from the filtered lists.
    /// </summary>
    private static StyleColorPolicy BuildColorPolicy(
        StylePhotoBrief brief,
        StyleLookTarget target,
        StyleLookOptions options,
        StyleLookPlan? plan)
    {
        if (!options.IncludeColorPolicy)
            return new StyleColorPolicy(false, false, [], false, false, false, false, [], [], null, null);
        // Keep-original ids drop blanks and duplicates and take priority: any id here is removed
        // from the virtual recolor list and from the decisions.
        var keepOriginal = target.KeepOriginalColorIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray() ?? [];
        // For example, keep-original ["a"] with virtual recolor ["a", "b", "b", " "] leaves ["b"].
        var virtualRecolor = target.VirtualRecolorProductIds?.Where(id => !string.IsNullOrWhiteSpace(id) && !keepOriginal.Contains(id, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToArray() ?? [];
        // A decision is kept only when a plan exists and some plan piece is grounded for it by
        // StyleCompanionColorFallback.IsGrounded against the candidate product ids; with no plan,
        // no decision is kept.
        var recolorDecisions = target.CompanionRecolorDecisions?.Where(d =>
                !keepOriginal.Contains(d.PieceId, StringComparer.Ordinal) &&
                plan?.Pieces.Any(p => StyleCompanionColorFallback.IsGrounded(p, d, target.CompanionCandidateProductIds?.ToArray() ?? [])) == true)
            .ToArray() ?? [];
        const bool companionAllowed = true;
        const bool companionSelectedAllowed = true;
        // The brief's color relationships are carried over unchanged, or empty when absent.
        var legacyRelationships = brief.ColorRelationships?.ToArray() ?? [];
        return new StyleColorPolicy(
            true,
            true,
            legacyRelationships,
            true,
            companionAllowed,
            companionSelectedAllowed,
            virtualRecolor.Length > 0 || recolorDecisions.Length > 0,
            keepOriginal,
            new[]
            {
                "目标商品颜色锁定；不得改色、改版或改印花。",
                "真实搭配商品默认保留原色、廓形和结构；选择合适商品来满足风格配色。",
                "先比较现有商品的原色搭配；找不到合理配色时可由系统逐件说明原因后虚拟改色，不因配色单独阻止整套搭配。",
                "自动改色仅调整搭配品颜色，保留结构和材质特征，并标明虚拟改色；主要展示商品颜色不变。",
                "保留原色的显式锁定优先于虚拟改色授权。风格证据及生成搭配遵循保存的配色关系。"
            },
            virtualRecolor,
            recolorDecisions);
    }

    /// <summary>
    /// Runs only for a Ready plan. The target piece may never be recolored, and each non-target
    /// piece is checked according to its source.
    /// </summary>
    private static void ValidatePlanColors(StyleLookPlan plan, StyleColorPolicy policy, List<string> failures)
    {
        if (!policy.Enabled) return;
        var target = plan.Pieces.FirstOrDefault(piece => string.Equals(piece.Id, plan.TargetPieceId, StringComparison.Ordinal));
        if (target?.RecolorAllowed == true) failures.Add("target_recolor_not_allowed");
        foreach (var piece in plan.Pieces.Where(piece => !piece.IsTarget))
        {
            // A piece that asks both to keep and to change its color is a conflict.
            if (piece.KeepOriginalColor && piece.RecolorAllowed) AddOnce(failures, "companion_color_policy_conflict");
            if (piece.Source == StyleCompanionSource.SelectedProduct)
            {
                var groundedFallback = policy.CompanionRecolorDecisions?.Any(d => d.PieceId == piece.Id) == true;
                // Because && binds tighter than ||, recoloring a selected product fails when it is
                // neither in the virtual recolor list nor covered by a decision for its piece id,
                // or when its piece id is locked to its original color. A product in the virtual
                // list whose piece id is also in keep-original still fails.
                if (piece.RecolorAllowed && (policy.VirtualRecolorProductIds?.Contains(piece.ProductId, StringComparer.Ordinal) != true && !groundedFallback ||
                    policy.UserKeepOriginalColorIds.Contains(piece.Id, StringComparer.Ordinal)))
                    AddOnce(failures, "selected_companion_recolor_not_allowed");
                if (piece.RecolorAllowed && string.IsNullOrWhiteSpace(piece.PaletteRole)) AddOnce(failures, "companion_color_role_missing");
                continue;
            }
            // For non-product companions, keeping the original color requires the piece to be a
            // selected companion whose id the user locked.
            if (piece.KeepOriginalColor)
            {
                if (!piece.IsSelectedCompanion || !policy.UserKeepOriginalColorIds.Contains(piece.Id, StringComparer.Ordinal))
                    failures.Add("keep_original_color_not_authorized");
                continue;
            }
            // Otherwise a companion must carry a palette role and allow recoloring. These checks
            // use Add, so each offending piece adds its own copy of the code.
            if (string.IsNullOrWhiteSpace(piece.PaletteRole)) failures.Add("companion_color_role_missing");
            if (!piece.RecolorAllowed) failures.Add("companion_recolor_disabled");
            if (piece.IsSelectedCompanion && !policy.SelectedCompanionRecolorAllowed) failures.Add("selected_companion_recolor_not_allowed");
        }
    }

    /// <summary>
    /// Disabled options give a disabled policy with source "disabled" and no rules.
    /// </summary>
    private static StyleLookPerformancePolicy BuildPerformance(
        StyleLookPerformancePolicy? performance,
        StylePhotoBrief brief,
        StyleLookOptions options,
        List<string> warnings)
    {
        if (!options.IncludePerformancePolicy)
            return new StyleLookPerformancePolicy(false, "", "", "", StyleExpressionVariation.None, "disabled", true, true, []);
        var rules = new List<string>
        {
            "表情只改变表演，不改变脸、年龄、肤色、族裔或发色。",
            "同一套发型和妆容整批一致；表情变化不能改变妆发。",
            "不要用傻笑、露齿笑、哭泣或夸张表情制造变化。",
            "具体表情和视线必须可执行，不能只写自然、自信或放松。"
        };
        // A supplied policy keeps its own values, warns on each blank mood, expression or gaze,
        // defaults its source to "module", forces identity and grooming stability on, and appends
        // the standard rules after its own without duplicates.
        if (performance is not null)
        {
            if (string.IsNullOrWhiteSpace(performance.Mood)) warnings.Add("performance_mood_missing");
            if (string.IsNullOrWhiteSpace(performance.DefaultExpression)) warnings.Add("performance_expression_missing");
            if (string.IsNullOrWhiteSpace(performance.DefaultGaze)) warnings.Add("performance_gaze_missing");
            return performance with
            {
                Enabled = performance.Enabled,
                Source = string.IsNullOrWhiteSpace(performance.Source) ? "module" : performance.Source,
                IdentityStable = true,
                GroomingConsistent = true,
                Rules = performance.Rules.Concat(rules).Distinct(StringComparer.Ordinal).ToArray()
            };
        }
        // With no supplied policy, mood comes from the brief's trimmed text, a missing-direction
        // warning is always added, and variation is None, so ValidateShotDirections rejects a
        // batch with differing expressions or gazes.
        var mood = (brief.HairMakeupAndMood ?? "").Trim();
        warnings.Add("performance_direction_missing");
        if (string.IsNullOrWhiteSpace(mood)) warnings.Add("performance_mood_missing");
        return new StyleLookPerformancePolicy(true, mood, "", "", StyleExpressionVariation.None, "style", true, true, rules);
    }

    /// <summary>
    /// Checks a single shot. A disabled performance policy accepts anything, even a null direction.
    /// </summary>
    public static StyleLookShotValidation ValidateShotDirection(StyleLookContract contract, StyleLookShotDirection? direction)
    {
        if (!contract.Performance.Enabled) return new(true, [], []);
        var failures = new List<string>();
        var warnings = new List<string>();
        if (direction is null) { failures.Add("shot_direction_missing"); return new(false, failures, warnings); }
        // Blank and vague are separate codes, and vagueness is tested only on non-blank text.
        if (string.IsNullOrWhiteSpace(direction.Expression)) failures.Add("shot_expression_missing");
        else if (IsVagueExpression(direction.Expression)) failures.Add("shot_expression_vague");
        if (string.IsNullOrWhiteSpace(direction.Gaze)) failures.Add("shot_gaze_missing");
        else if (IsVagueExpression(direction.Gaze)) failures.Add("shot_gaze_vague");
        // A null or unrecognized intensity only warns, and the three accepted values must match
        // exactly, case included.
        if (direction.Intensity is not ("subtle" or "neutral" or "expressive")) warnings.Add("shot_intensity_unknown");
        return new StyleLookShotValidation(failures.Count == 0, failures, warnings);
    }

    /// <summary>
    /// 逐张验证带整批表演计划的搭配图方向。
    /// </summary>
    public static StyleLookShotValidation ValidateShotDirections(
        StyleLookContract contract,
        IReadOnlyList<StyleLookShotDirection>? directions)
    {
        // Runs ValidateShotDirection on each shot and prefixes its codes with a one-based shot
        // number, such as shot[2].shot_gaze_vague, then checks variation across the batch.
        if (!contract.Performance.Enabled) return new(true, [], []);
        var failures = new List<string>();
        var warnings = new List<string>();
        if (directions is not { Count: > 0 })
        {
            failures.Add("shot_direction_missing");
            return new(false, failures, warnings);
        }
        for (var index = 0; index < directions.Count; index++)
        {
            var validation = ValidateShotDirection(contract, directions[index]);
            failures.AddRange(validation.Failures.Select(failure => $"shot[{index + 1}].{failure}"));
            warnings.AddRange(validation.Warnings.Select(warning => $"shot[{index + 1}].{warning}"));
        }
        // Distinct expressions and gazes are counted after trimming, ignoring case and blanks, so
        // "Smile" and " smile " count once, and a null shot adds nothing.
        var expressions = directions.Where(direction => direction is not null).Select(direction => (direction.Expression ?? "").Trim())
            .Where(expression => expression.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var gazes = directions.Where(direction => direction is not null).Select(direction => (direction.Gaze ?? "").Trim())
            .Where(gaze => gaze.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // None forbids both kinds of variation, Gaze lets only the gaze differ, and Expression
        // lets only the expression differ; any other variation value adds neither code.
        if (contract.Performance.AllowedVariation is StyleExpressionVariation.None or StyleExpressionVariation.Gaze && expressions.Length > 1)
            failures.Add("expression_variation_not_allowed");
        if (contract.Performance.AllowedVariation is StyleExpressionVariation.None or StyleExpressionVariation.Expression && gazes.Length > 1)
            failures.Add("gaze_variation_not_allowed");
        return new StyleLookShotValidation(failures.Count == 0, failures, warnings);
    }

    /// <summary>
    /// Matches only whole phrases after trimming and lowercasing, so " Natural " is vague but a
    /// longer phrase containing 自然 is not.
    /// </summary>
    private static bool IsVagueExpression(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized is "自然" or "自信" or "放松" or "轻松" or "自然的表情" or "natural" or "relaxed" or "confident";
    }

    /// <summary>
    /// Serializes an anonymous object of the version constant and the contract sections to UTF-8
    /// JSON, hashes it with SHA-256 and returns 64 uppercase hex characters. Property order follows
    /// this declaration, so reordering or adding members changes every hash.
    /// </summary>
    private static string Hash(StyleLookContract contract) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version,
            contract.SourceId,
            contract.IsTemporaryStyle,
            contract.StyleExpiresAt,
            contract.References,
            contract.RepresentativePhotoId,
            contract.Brief,
            contract.Options,
            contract.Performance,
            contract.Target,
            contract.Silhouette,
            contract.ColorPolicy,
            contract.LookPlan,
            contract.Identity,
            contract.Body,
            contract.Photography,
            contract.SourceBindings,
            contract.Accessories,
            contract.ContentIsolation
        })));
}
