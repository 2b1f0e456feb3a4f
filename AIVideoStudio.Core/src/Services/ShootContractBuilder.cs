/*
 * Builds a generation contract from a creative direction, a target product and optional identity,
 * look plan, performance, body and action-reference inputs. Broken direction or target input
 * throws ShootContractException with a code. Softer problems become failure and warning codes,
 * appended to two lists that Prepare passes through each builder in turn; the contract is valid
 * only when no failure was recorded. Prepare finishes by hashing a JSON serialization of most
 * contract sections into ContractHash. ValidateShotDirection and ValidateShotDirections later
 * check per-image expression and gaze directions against the built contract's performance policy.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Builds and fails closed on the single auditable generation contract.</summary>
public static class ShootContractBuilder
{
    /// <summary>
    /// Written into every contract and included in the hashed object, so changing it changes every
    /// ContractHash.
    /// </summary>
    public const int Version = 2;

    /// <summary>
    /// Two tiers of checks: missing or broken direction references, an expired temporary direction,
    /// a missing brief and missing or mismatched target sources throw at once. Everything after the
    /// target checks is collected into failures and warnings and still yields a contract. The
    /// builders share those two lists, and ValidatePlan reads the failures list as it stands when
    /// it runs.
    /// </summary>
    public static ShootContract Prepare(
        CreativeDirection direction,
        ShootTarget target,
        ShootIdentity? identity = null,
        ShootOptions? options = null,
        ShootPlan? plan = null,
        DateTimeOffset? now = null,
        ShootPerformancePolicy? performance = null,
        ShootBody? body = null,
        IReadOnlyList<ShootActionReference>? actionReferences = null)
    {
        // Nulls are replaced with defaults first so the rest of the method never null-checks
        // options, the clock or the direction; now is read once so every expiry comparison uses
        // the same instant.
        options ??= new ShootOptions();
        now ??= DateTimeOffset.Now;
        direction ??= CreativeDirection.None();
        // Copied to an array so de-duplication can replace it without touching
        // direction.References.
        var references = direction.References?.ToArray() ?? [];
        var styleContract = direction.IsStyleDirection;
        if (styleContract && references.Length == 0)
            throw new ShootContractException("direction_reference_missing", "方向来源没有参考图。");
        // Runs before de-duplication, so the HashSet below never receives a blank PhotoId.
        if (references.Any(reference => string.IsNullOrWhiteSpace(reference.PhotoId)
            || string.IsNullOrWhiteSpace(reference.Sha256)))
            throw new ShootContractException("direction_reference_invalid", "方向参考图缺少 PhotoId 或 SHA256。");
        var duplicateReferenceCount = 0;
        // Only rebuilt when duplicates exist, keeping the first reference per ordinal PhotoId.
        // Example: ids A, B, A become [A, B] with a count of 1, which later becomes the warning
        // "direction_reference_duplicate_dropped:1".
        if (references.Select(reference => reference.PhotoId)
            .Distinct(StringComparer.Ordinal).Count() != references.Length)
        {
            var unique = new List<ShootReferenceImage>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var reference in references)
            {
                if (seen.Add(reference.PhotoId)) unique.Add(reference); else duplicateReferenceCount++;
            }
            references = unique.ToArray();
        }
        if (styleContract && references.Length == 0)
            throw new ShootContractException("direction_reference_missing", "方向来源没有有效参考图。");
        // Expiry is inclusive: an ExpiresAt equal to now already counts as expired. A temporary
        // direction with no ExpiresAt never expires here.
        if (direction.IsTemporary && direction.ExpiresAt is { } expiresAt && expiresAt <= now)
            throw new ShootContractException("direction_expired", "这个临时参考方向已过期，请重新选择图片分析。");
        // An explicit brief wins; otherwise one is derived from the stored analysis, and with
        // neither the brief stays null.
        var brief = direction.Brief ?? (direction.Analysis is { } analysis ? StylePhotoBrief.From(analysis) : null);
        // Style directions and user briefs are unusable without a brief that has content; other
        // kinds may continue with a null brief.
        if ((styleContract || direction.Kind == CreativeDirectionKind.UserBrief)
            && (brief is null || !brief.HasContent))
            throw new ShootContractException("direction_brief_missing", "方向来源没有可用的分析或 brief。");
        // At least one source image is required. Hashes are optional, but when given their count
        // must equal the source count, because BuildBindings indexes the hash list by source
        // position.
        if (string.IsNullOrWhiteSpace(target.ProductId) || target.SourceIds is not { Count: > 0 })
            throw new ShootContractException("target_missing", "缺少目标商品或商品原图。");
        if (target.SourceImageHashes is { Count: > 0 } hashes && hashes.Count != target.SourceIds.Count)
            throw new ShootContractException("target_sources_mismatch", "目标商品原图数量与 SHA256 数量不一致。");
        // The normalized scope drives the target-lock rule; the UPPER flag also feeds plan checks
        // and the silhouette lock.
        var scope = ShootScope.Normalize(target.TargetScope);
        var upper = scope == "UPPER";
        // Guarded because Representative falls back to references[0] and needs a non-empty list.
        var representative = references.Length == 0 ? null : Representative(direction, references);
        var failures = new List<string>();
        var warnings = new List<string>();
        // Every action reference is checked: shot number of at least 1, an id, a path that exists
        // on disk, and a 64-character Sha256. Any number of bad entries add the single code
        // "action_reference_invalid". The entries are stored in the contract whether or not they
        // pass.
        var malformedActions = actionReferences?.ToArray() ?? [];
        if (malformedActions.Any(action => action.Shot < 1 || string.IsNullOrWhiteSpace(action.Id)
            || string.IsNullOrWhiteSpace(action.Path) || !File.Exists(action.Path) || action.Sha256?.Length != 64))
            failures.Add("action_reference_invalid");
        // Two references for the same shot number, for example shots 1, 2, 2, add one
        // "action_reference_duplicate" failure.
        if (malformedActions.Select(action => action.Shot).Distinct().Count() != malformedActions.Length)
            failures.Add("action_reference_duplicate");
        if (duplicateReferenceCount > 0) warnings.Add($"direction_reference_duplicate_dropped:{duplicateReferenceCount}");
        if (options.RequireDirection && direction.Kind == CreativeDirectionKind.None) failures.Add("direction_missing");

        var silhouette = brief?.ClosedSilhouetteLines ?? [];
        // A silhouette lock only takes effect when the brief supplies closed silhouette lines.
        // Asking for it without lines fails a style contract but only warns otherwise.
        var silhouetteLocked = options.LockSilhouette && silhouette.Count > 0;
        if (options.LockSilhouette && !silhouetteLocked)
        {
            if (styleContract) failures.Add("silhouette_missing");
            else warnings.Add("silhouette_direction_missing");
        }
        var photography = brief?.Photography;
        // Unlike the silhouette, missing photography text never fails; the warning code only names
        // whether the direction was a style.
        var photographyLocked = options.LockPhotography && !string.IsNullOrWhiteSpace(photography);
        if (options.LockPhotography && !photographyLocked) warnings.Add(styleContract ? "photography_text_missing" : "photography_direction_missing");
        // With UseLookPlan off the plan is neither checked nor carried, even when one was passed
        // in.
        var plannerSection = options.UseLookPlan ? ValidatePlan(plan, upper, options, failures, warnings) : new ShootPlanSection(ShootPlanState.Disabled, null);
        var performancePolicy = BuildPerformance(performance, brief, options, warnings, styleContract);
        var colorPolicy = BuildColorPolicy(brief, target, options);
        // Color rules are checked against plan pieces only when a color policy exists and the plan
        // passed its own checks, so a plan that is already Missing gets no color codes.
        if (colorPolicy.Enabled && plannerSection.State == ShootPlanState.Ready && plan is not null)
            ValidatePlanColors(plan, colorPolicy, failures);
        // Identity is null in the result when it was not given, whether the mode is automatic or
        // missing.
        var (grooming, builtIdentity) = BuildIdentity(identity, brief, options, failures, warnings);
        var builtBody = BuildBody(body, references, representative, options, failures);
        var bindings = BuildBindings(references, representative, target, builtIdentity, builtBody, direction.Kind);
        var lockedTarget = BuildTargetLock(target, scope);
        var accessories = BuildAccessories(direction, target);
        var isolation = BuildContentIsolation(options, bindings, styleContract, references.Length != 0);

        // The representative photo id and the photography text are recorded only when the lock is
        // in effect; otherwise both are null.
        var drift = new PhotographyLock(photographyLocked, photographyLocked ? representative?.PhotoId : null,
            photographyLocked ? photography : null, photographyLocked);
        // Valid means no failure codes at all; warnings never affect it.
        var validation = new ShootValidation(failures.Count == 0, options.LockProduct, silhouetteLocked,
            options.LockIdentityGrooming, upper, options.LockIdentityGrooming && grooming.Authority != "disabled",
            failures, warnings);
        // ContractHash starts empty and is filled in by the return below. The silhouette rule text
        // differs for style and non-style directions, and the action list is null rather than
        // empty when none were given.
        var draft = new ShootContract(Version, direction.Kind, direction.Id, string.IsNullOrWhiteSpace(direction.Name) ? null : direction.Name,
            styleContract, direction.IsTemporary, !direction.IsTemporary || direction.ExpiresAt is null || direction.ExpiresAt > now,
            direction.ExpiresAt, references, representative?.PhotoId, brief, options, performancePolicy, lockedTarget,
            new SilhouetteLock(silhouetteLocked, silhouetteLocked, upper, brief is not null,
                styleContract
                    ? "非目标商品按风格参考可见的剪裁、腰线、裤长、裤腿宽度、衣长、体积、领型、袖型和穿着关系选择；不能换成另一种版型；目标商品保持原样。即使是模型生成的兜底搭配，也必须遵循这份风格廓形和配色规则，不能自由发明。"
                    : "非目标商品按创意方向和已选商品/方案选择；不能盖住目标商品，也不能占用目标商品的穿着角色；即使是模型生成的兜底搭配，也必须遵循这份方向和配色规则，不能自由发明。",
                silhouette),
            colorPolicy, plannerSection, grooming, builtBody, drift, bindings, accessories, isolation, validation, warnings, "",
            malformedActions.Length == 0 ? null : malformedActions);
        // Hash leaves out ContractHash, validation, warnings and action references, so an empty
        // placeholder here does not affect the hash value.
        return draft with { ContractHash = Hash(draft) };
    }

    /// <summary>
    /// Takes the first RepresentativePhotoIds entry in listed order that matches a reference by
    /// ordinal PhotoId, otherwise the first reference. Example: ids [X, B] with references [A, B]
    /// picks B; ids [X] picks A. Needs a non-empty reference list.
    /// </summary>
    private static ShootReferenceImage? Representative(CreativeDirection direction, IReadOnlyList<ShootReferenceImage> references)
    {
        if (direction.RepresentativePhotoIds is { Count: > 0 } ids)
            foreach (var id in ids)
            {
                var found = references.FirstOrDefault(reference => string.Equals(reference.PhotoId, id, StringComparison.Ordinal));
                if (found is not null) return found;
            }
        return references[0];
    }

    /// <summary>
    /// Adds codes to the shared lists and returns the plan's state. A null plan, or one with no
    /// summary or pieces, is Missing at once; otherwise every piece check runs before the state is
    /// decided.
    /// </summary>
    private static ShootPlanSection ValidatePlan(ShootPlan? plan, bool upper, ShootOptions options, List<string> failures, List<string> warnings)
    {
        if (plan is null) { failures.Add("look_plan_missing"); return new(ShootPlanState.Missing, null); }
        if (string.IsNullOrWhiteSpace(plan.Summary) || plan.Pieces is not { Count: > 0 })
        { failures.Add("look_plan_invalid"); return new(ShootPlanState.Missing, plan); }
        // The target piece is found by ordinal id and must also be flagged IsTarget; an id match
        // on a non-target piece still fails.
        var target = plan.Pieces.FirstOrDefault(piece => string.Equals(piece.Id, plan.TargetPieceId, StringComparison.Ordinal));
        if (target is null || !target.IsTarget) failures.Add("look_plan_target_missing");
        if (plan.Pieces.Any(piece => string.IsNullOrWhiteSpace(piece.Id) || string.IsNullOrWhiteSpace(piece.Description)))
            failures.Add("look_plan_piece_invalid");
        if (target is not null && target.CoversTarget) failures.Add("look_plan_target_covered");
        // Checks every piece including the target, so a target that covers itself records both
        // this and "look_plan_target_covered".
        if (plan.Pieces.Any(piece => piece.CoversTarget)) failures.Add("look_plan_covers_target");
        // In upper scope a second piece sharing the target's wearing role (case-insensitive)
        // fails. A target with no wearing role skips this check.
        if (upper && target is not null && !string.IsNullOrEmpty(target.WearingRole)
            && plan.Pieces.Any(piece => !piece.IsTarget && string.Equals(piece.WearingRole, target.WearingRole, StringComparison.OrdinalIgnoreCase)))
            failures.Add("look_plan_second_upper_piece");
        // Companion checks depend on where the piece comes from; sources not listed add nothing.
        // AddOnce keeps one code however many companions share the problem.
        foreach (var companion in plan.Pieces.Where(piece => !piece.IsTarget))
            switch (companion.Source)
            {
                case CompanionSource.SelectedProduct:
                    if (string.IsNullOrWhiteSpace(companion.ProductId) || string.IsNullOrWhiteSpace(companion.ProductImageSha256))
                        AddOnce(failures, "companion_product_source_missing");
                    if (!companion.IsSelectedCompanion) AddOnce(warnings, "companion_product_not_marked_selected");
                    break;
                case CompanionSource.StyleEvidence:
                    if (companion.EvidencePhotoIds is not { Count: > 0 }) AddOnce(failures, "companion_style_evidence_missing");
                    if (string.IsNullOrWhiteSpace(companion.EvidenceRegion)) AddOnce(warnings, "companion_style_region_missing");
                    break;
                case CompanionSource.Generated:
                    if (!options.AllowGeneratedCompanions) AddOnce(failures, "companion_generated_not_allowed");
                    else AddOnce(warnings, "companion_generated_fallback");
                    if (string.IsNullOrWhiteSpace(companion.WearingRole)) AddOnce(failures, "companion_wearing_role_missing");
                    break;
            }
        // Plan state is Ready unless the shared failures list holds a look_plan_ code or one of
        // the four companion failure codes. Codes added by earlier steps, such as action-reference
        // failures, do not count; companion warnings never block readiness.
        return new(failures.Any(failure => failure.StartsWith("look_plan_", StringComparison.Ordinal)
            || failure is "companion_product_source_missing" or "companion_style_evidence_missing"
                or "companion_generated_not_allowed" or "companion_wearing_role_missing")
            ? ShootPlanState.Missing : ShootPlanState.Ready, plan);
    }

    /// <summary>
    /// Ordinal match, so each code appears at most once in the list.
    /// </summary>
    private static void AddOnce(List<string> values, string value)
    {
        if (!values.Contains(value, StringComparer.Ordinal)) values.Add(value);
    }

    /// <summary>
    /// Four modes: "disabled" when the option is off, passing through any identity; "missing" with
    /// a failure when no identity is given and automatic identity is not allowed; "automatic" with
    /// a warning; and "specified". Both enabled modes with an identity or automatic fallback carry
    /// the brief's hair, makeup and mood text, stripped of hair color by
    /// StyleHairText.WithoutHairColor, only when that text is non-blank.
    /// </summary>
    private static (IdentityGrooming Grooming, ShootIdentity? Identity) BuildIdentity(
        ShootIdentity? identity, StylePhotoBrief? brief, ShootOptions options, List<string> failures, List<string> warnings)
    {
        if (!options.LockIdentityGrooming)
            return (new(false, "disabled", identity?.ModelId, identity?.Name, identity?.PhotoSha256,
                false, false, false, false, false, null), identity);
        if (identity is null && !options.AllowAutomaticIdentity)
        {
            failures.Add("identity_missing");
            return (new(true, "missing", null, null, null, false, false, false, false, true, null), null);
        }
        if (identity is null)
        {
            warnings.Add("identity_automatic");
            var hastAutomaticHair = !string.IsNullOrWhiteSpace(brief?.HairMakeupAndMood);
            return (new(true, "automatic", null, null, null, false, false, hastAutomaticHair,
                hastAutomaticHair, true,
                hastAutomaticHair ? StyleHairText.WithoutHairColor(brief!.HairMakeupAndMood) : null), null);
        }
        var hasHair = !string.IsNullOrWhiteSpace(brief?.HairMakeupAndMood);
        return (new(true, "specified", identity.ModelId, identity.Name, identity.PhotoSha256,
            true, true, hasHair, hasHair, true,
            hasHair ? StyleHairText.WithoutHairColor(brief!.HairMakeupAndMood) : null), identity);
    }

    /// <summary>
    /// Returns a disabled Generated body with no rules when the option is off or the caller
    /// disabled it. A requested body keeps its own fields and gets its source rule first, then its
    /// own rules, then the shared rules; ordinal Distinct keeps the first copy of a repeated line.
    /// Without a request, a person in the representative reference, or else in the first reference
    /// containing a person, supplies body proportions; otherwise a generated default body is used.
    /// </summary>
    private static ShootBody BuildBody(
        ShootBody? requested, IReadOnlyList<ShootReferenceImage> references,
        ShootReferenceImage? representative, ShootOptions options, List<string> failures)
    {
        string[] rules =
        [
            "身体比例和脸身份分开：头部身份图只提供脸、五官和发色，不能用它推断头的大小、裁切比例或身体比例。",
            "同一批所有图使用同一个身体：身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态保持一致。",
            "不得放大头部或缩短腿部。"
        ];
        if (!options.IncludeBodyPolicy) return new(false, ShootBodySource.Generated, null, null, true, null, [], null);
        if (requested is { Enabled: false }) return new(false, ShootBodySource.Generated, null, null, true, null, [], null);
        if (requested is not null)
        {
            // A body image counts only when both the photo id and its hash are present.
            var hasBodyImage = !string.IsNullOrWhiteSpace(requested.BodyPhotoId) && !string.IsNullOrWhiteSpace(requested.BodySha256);
            var hasMetrics = requested.Metrics is { HasAny: true };
            // A non-Generated source with neither a body photo nor metrics is treated as a missing
            // body reference.
            if (requested.Source != ShootBodySource.Generated && !hasBodyImage && !hasMetrics)
                failures.Add("body_reference_missing");
            var sourceRule = requested.Source switch
            {
                ShootBodySource.UserBodyImage => "用户明确提供的身体图是身体比例的唯一依据：保留其身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态；不复制其脸、发型或服装。",
                ShootBodySource.ReferencePerson => "参考图里的人物只提供身体比例：身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态；不复制其脸、发型、肤色、年龄、族裔或服装。",
                ShootBodySource.DigitalHuman => "数字人身体参数是身体比例的唯一依据；保留其身高、头身比、肩/腰/胯、上下身、四肢长度和固定姿态；不复制数字人的脸、发型、服装、材质或背景。",
                _ => "没有身体参考，使用与身份脸和这套造型协调的自然默认成人身体；同批保持一致。"
            };
            return requested with
            {
                Enabled = requested.Enabled,
                SameBodyInBatch = true,
                Rules = [.. new[] { sourceRule }.Concat(requested.Rules ?? []).Concat(rules).Distinct(StringComparer.Ordinal)]
            };
        }
        var referencePerson = representative?.ContainsPerson == true
            ? representative
            : references.FirstOrDefault(reference => reference.ContainsPerson == true);
        if (referencePerson is not null)
            return new(true, ShootBodySource.ReferencePerson, referencePerson.PhotoId, referencePerson.Sha256, true, null,
                [.. new[] {"参考图里的人物只提供身体比例：身高、体型、头身比、肩/腰/胯、上下身、四肢长度和姿态；不复制其脸、发型、肤色、年龄、族裔或服装。"}.Concat(rules)], null);
        return new(true, ShootBodySource.Generated, null, null, true, null,
            [.. new[] {"没有身体参考，使用与身份脸和这套造型协调的自然默认成人身体；同批保持一致。"}.Concat(rules)], null);
    }

    /// <summary>
    /// Bindings are emitted in fixed order: product sources, then references, then an optional body
    /// image, then an optional identity. A product binding gets an empty hash when no source hashes
    /// were given.
    /// </summary>
    private static IReadOnlyList<ShootSourceBinding> BuildBindings(
        IReadOnlyList<ShootReferenceImage> references, ShootReferenceImage? representative,
        ShootTarget target, ShootIdentity? identity, ShootBody body, CreativeDirectionKind directionKind)
    {
        var result = new List<ShootSourceBinding>();
        for (var i = 0; i < target.SourceIds.Count; i++)
        {
            var hash = target.SourceImageHashes is { Count: > 0 } hashes ? hashes[i] : "";
            result.Add(new("product", target.SourceIds[i], hash, true, false, false, false, false, false));
        }
        // Bound and temporary style directions label their references "style"; every other kind
        // uses "direction".
        var style = directionKind is CreativeDirectionKind.BoundStyle or CreativeDirectionKind.TemporaryStyle;
        foreach (var reference in references)
        {
            // A reference is marked for person masking when it contains a person, its scope
            // excludes identity, or an explicit identity was supplied, which masks every
            // reference.
            var excluded = reference.ReferenceScope?.Exclude.TryGetValue("identity", out var value) == true && value;
            result.Add(new(style ? "style" : "direction", reference.PhotoId, reference.Sha256, false, style,
                representative is not null && string.Equals(reference.PhotoId, representative.PhotoId, StringComparison.Ordinal),
                false, reference.ContainsPerson == true || excluded || identity is not null, false));
        }
        // A body image binding appears only for an enabled, non-generated body that names a photo.
        if (body.Enabled && body.Source != ShootBodySource.Generated && !string.IsNullOrWhiteSpace(body.BodyPhotoId))
            result.Add(new("body", body.BodyPhotoId, body.BodySha256 ?? "", false, false, false, false, false, true));
        // The identity binding id falls back from ModelId to Name, then to the literal
        // "selected-identity".
        if (identity is not null)
            result.Add(new("identity", !string.IsNullOrWhiteSpace(identity.ModelId) ? identity.ModelId : identity.Name ?? "selected-identity",
                identity.PhotoSha256 ?? "", false, false, false, true, false, false));
        return result;
    }

    /// <summary>
    /// Three rules apply to every target; a fourth depends on scope: UPPER, LOWER, FULL_BODY or SET
    /// share one rule, and any other scope gets a generic role lock.
    /// </summary>
    private static TargetLock BuildTargetLock(ShootTarget target, string scope)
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
        return new(true, target.ProductId, scope, target.TargetFactsText, target.TargetHasVisiblePerson,
            scope == "UPPER", true, rules);
    }

    /// <summary>
    /// Item policy entries are copied in ordinal key order into an ordinal-keyed dictionary; a null
    /// policy yields an empty one.
    /// </summary>
    private static AccessoryPolicy BuildAccessories(CreativeDirection direction, ShootTarget target)
    {
        var policy = (direction.ItemPolicy ?? new Dictionary<string, string>()).OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return new(true, policy, target.SelectedAccessoryIds?.ToArray() ?? [],
            ["只使用明确选择/授权的配饰；创意方向参考不额外授权配饰。", "目标商品来源里的其他单品只是上下文，不自动成为搭配。"]);
    }

    /// <summary>
    /// Isolation is enabled only when the option is on and at least one reference exists. The
    /// masking flag further needs a style or direction binding marked for person masking.
    /// </summary>
    private static ContentIsolation BuildContentIsolation(
        ShootOptions options, IReadOnlyList<ShootSourceBinding> bindings, bool isStyle, bool hasReferences)
    {
        var enabled = options.IsolateReferenceContent && hasReferences;
        return new(enabled, enabled, enabled, enabled, enabled,
            enabled && bindings.Any(binding => binding.Role is "style" or "direction" && binding.MaskPerson),
            ["不得复制参考图的文字、字母、品牌名、logo、标签、价格、二维码、海报或版式。",
                isStyle ? "风格参考只提供风格、配色、摄影和氛围；不提供真实商品或人物身份。"
                    : "创意方向参考只提供方向、配色、摄影和氛围；不提供真实商品或人物身份。",
                "参考中的人物不提供脸、发色或身份；需要时遮住五官，保留头型。"]);
    }

    /// <summary>
    /// Blank color relationships are dropped; with none left, or the option off, the policy is
    /// fully disabled. Keep-original ids are stripped of blanks and de-duplicated ordinally.
    /// </summary>
    private static ColorPolicy BuildColorPolicy(StylePhotoBrief? brief, ShootTarget target, ShootOptions options)
    {
        var relationships = brief?.ColorRelationships?.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray() ?? [];
        if (!options.IncludeColorPolicy || relationships.Length == 0)
            return new(false, false, [], false, false, false, false, [], []);
        var targetKeeps = target.KeepOriginalColorIds?.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal).ToArray() ?? [];
        return new(true, true, relationships, true, true, true, true, targetKeeps,
            ["目标商品颜色锁定；不得改色、改版或改印花。",
                "非目标搭配品颜色按保存的创意方向配色关系选择，不直接照搬参考照片里的颜色。",
                "明确选中的搭配商品保留可见廓形和结构，但允许按方向 palette 改色。",
                "只有用户明确指定保留原色的搭配商品才可以不改色；未授权不得保留原色。"]);
    }

    /// <summary>
    /// The target piece may never be recolorable. A companion that keeps its original color must be
    /// a selected companion whose id is listed in the policy; otherwise it needs a palette role and
    /// recoloring enabled. These codes use Add rather than AddOnce, so two failing companions
    /// record the same code twice.
    /// </summary>
    private static void ValidatePlanColors(ShootPlan plan, ColorPolicy policy, List<string> failures)
    {
        if (!policy.Enabled) return;
        var targetPiece = plan.Pieces.FirstOrDefault(piece => string.Equals(piece.Id, plan.TargetPieceId, StringComparison.Ordinal));
        if (targetPiece?.RecolorAllowed == true) failures.Add("target_recolor_not_allowed");
        foreach (var companion in plan.Pieces.Where(piece => !piece.IsTarget))
        {
            if (companion.KeepOriginalColor)
            {
                if (!companion.IsSelectedCompanion || !policy.UserKeepOriginalColorIds.Contains(companion.Id, StringComparer.Ordinal))
                    failures.Add("keep_original_color_not_authorized");
                continue;
            }
            if (string.IsNullOrWhiteSpace(companion.PaletteRole)) failures.Add("companion_color_role_missing");
            if (!companion.RecolorAllowed) failures.Add("companion_recolor_disabled");
            if (companion.IsSelectedCompanion && !policy.SelectedCompanionRecolorAllowed)
                failures.Add("selected_companion_recolor_not_allowed");
        }
    }

    /// <summary>
    /// Three outcomes: disabled when the option is off; a caller policy, which warns for each blank
    /// mood, expression or gaze, gets source "module" when none is set, and has its rules merged
    /// ahead of the built-in ones; or, for a style direction with a brief and no caller policy, an
    /// enabled policy built from the brief's hair, makeup and mood text. Any other case is
    /// disabled.
    /// </summary>
    private static ShootPerformancePolicy BuildPerformance(
        ShootPerformancePolicy? performance, StylePhotoBrief? brief, ShootOptions options, List<string> warnings, bool isStyle)
    {
        if (!options.IncludePerformancePolicy)
            return new(false, "", "", "", ShootExpressionVariation.None, "disabled", true, true, []);
        string[] rules =
        [
            "表情只改变表演，不改变脸、年龄、肤色、族裔或发色。",
            "同一套发型和妆容整批一致；表情变化不能改变妆发。",
            "不要用傻笑、露齿笑、哭泣或夸张表情制造变化。",
            "具体表情和视线必须可执行，不能只写自然、自信或放松。"
        ];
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
                Rules = [.. performance.Rules.Concat(rules).Distinct(StringComparer.Ordinal)]
            };
        }
        if (!isStyle || brief is null)
            return new(false, "", "", "", ShootExpressionVariation.None, "disabled", true, true, []);
        var mood = (brief.HairMakeupAndMood ?? "").Trim();
        // Always warned on this path, because the style fallback has no default expression or gaze
        // and allows no variation.
        warnings.Add("performance_direction_missing");
        if (string.IsNullOrWhiteSpace(mood)) warnings.Add("performance_mood_missing");
        return new(true, mood, "", "", ShootExpressionVariation.None, "style", true, true, rules);
    }

    /// <summary>Validates a per-image performance direction against the ready batch contract.</summary>
    public static ShootShotValidation ValidateShotDirection(
        ShootContract contract,
        ShootShotDirection? direction)
    {
        // With performance disabled every direction, including null, passes with no codes.
        if (!contract.Performance.Enabled) return new(true, [], []);
        var failures = new List<string>();
        var warnings = new List<string>();
        if (direction is null)
        {
            failures.Add("shot_direction_missing");
            return new(false, failures, warnings);
        }
        // Missing and vague are exclusive per field; a vague expression never also reports
        // missing.
        if (string.IsNullOrWhiteSpace(direction.Expression)) failures.Add("shot_expression_missing");
        else if (IsVagueExpression(direction.Expression)) failures.Add("shot_expression_vague");
        if (string.IsNullOrWhiteSpace(direction.Gaze)) failures.Add("shot_gaze_missing");
        else if (IsVagueExpression(direction.Gaze)) failures.Add("shot_gaze_vague");
        // An intensity other than subtle, neutral or expressive, including null, only warns and
        // does not invalidate the shot.
        if (direction.Intensity is not "subtle" and not "neutral" and not "expressive")
            warnings.Add("shot_intensity_unknown");
        return new(failures.Count == 0, failures, warnings);
    }

    /// <summary>Validates a selected shot-direction set and its allowed variation.</summary>
    public static ShootShotValidation ValidateShotDirections(
        ShootContract contract,
        IReadOnlyList<ShootShotDirection>? directions)
    {
        // Each shot is checked alone, then the set is checked for variation the policy does not
        // allow.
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
            // Codes are prefixed with the 1-based position, so a blank gaze on the second entry
            // becomes "shot[2].shot_gaze_missing"; a null entry reports shot_direction_missing
            // under its index.
            failures.AddRange(validation.Failures.Select(failure => $"shot[{index + 1}].{failure}"));
            warnings.AddRange(validation.Warnings.Select(warning => $"shot[{index + 1}].{warning}"));
        }
        // Distinctness compares trimmed text case-insensitively and ignores blanks, so "Look left"
        // and "look left " count as one expression.
        var distinctExpressions = directions.Where(direction => direction is not null)
            .Select(direction => (direction.Expression ?? "").Trim()).Where(expression => expression.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var distinctGazes = directions.Where(direction => direction is not null)
            .Select(direction => (direction.Gaze ?? "").Trim()).Where(gaze => gaze.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A pattern test followed by the count test: more than one distinct expression fails when
        // variation is None or Gaze only. Example: with Gaze allowed, two gazes and one expression
        // pass.
        if (contract.Performance.AllowedVariation is ShootExpressionVariation.None
            or ShootExpressionVariation.Gaze && distinctExpressions.Length > 1)
            failures.Add("expression_variation_not_allowed");
        // Mirror rule: more than one distinct gaze fails when variation is None or Expression
        // only.
        if (contract.Performance.AllowedVariation is ShootExpressionVariation.None
            or ShootExpressionVariation.Expression && distinctGazes.Length > 1)
            failures.Add("gaze_variation_not_allowed");
        return new(failures.Count == 0, failures, warnings);
    }

    /// <summary>
    /// Exact match after trimming and invariant lowercasing; text that merely contains one of these
    /// words, such as "natural smile", is not vague.
    /// </summary>
    private static bool IsVagueExpression(string value)
        => value.Trim().ToLowerInvariant() is "自然" or "自信" or "放松" or "轻松"
            or "自然的表情" or "natural" or "relaxed" or "confident";

    /// <summary>
    /// Hashes only the listed sections, with the Version constant, as serialized JSON bytes and
    /// returns uppercase hex. Any field added to a section changes the hash; sections left out of
    /// this object never do.
    /// </summary>
    private static string Hash(ShootContract contract)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                Version, contract.DirectionKind, contract.DirectionId, contract.DirectionName,
                contract.IsStyleAuthoritative, contract.IsTemporaryDirection, contract.DirectionExpiresAt,
                contract.References, contract.RepresentativePhotoId, contract.Brief, contract.Options,
                contract.Performance, contract.Target, contract.Silhouette, contract.ColorPolicy, contract.LookPlan,
                contract.Identity, contract.Body, contract.Photography, contract.SourceBindings,
                contract.Accessories, contract.ContentIsolation
            })));
}
