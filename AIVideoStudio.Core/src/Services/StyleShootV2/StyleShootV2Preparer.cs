/*
 * Turns a style-shoot request and its resolved assets into a ready-to-run package: a readiness
 * check, one shared reference-image plan, the directed shots, and one prompt per shot. The shared
 * plan starts from a base layout chosen by target mode, outfit sheet and look image. It then gains
 * extra target views, look, grooming, action and detail images in that order, and most of these
 * additions are skipped with a log line once 10 slots are used. Each shot then gets its own copy
 * of the plan, which may rotate the background or swap in a shoe-free outfit sheet for cropped
 * frames, and its prompt is built from that copy. The prompts are linted, the shared plan and
 * prompt set are validated, and a validation failure throws instead of returning.
 */
namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2Preparer
{
    public static StyleShootV2Prepared Prepare(
        StyleShootV2Request request,
        StyleShootV2Recipe recipe,
        StyleShootV2Assets assets,
        StyleShootV2OutfitResolution outfit,
        Action<string>? log = null,
        int seed = 0,
        StylePhotoBrief? styleBrief = null,
        bool useStyleActions = true,
        string? energyOverride = null,
        string? lookPath = null,
        string? lookAuthority = null)
    {
        var identityExists = Exists(assets.IdentityPath);
        var targetExists = Exists(assets.TargetPath);
        var backgroundExists = Exists(assets.BackgroundPath);
        // Readiness is decided only from file existence and the outfit resolution. When it blocks,
        // the method returns a result with a null plan, no shots and no prompts rather than
        // throwing.
        var readiness = StyleShootV2ReadinessEvaluator.Evaluate(
            request, identityExists, backgroundExists, outfit, targetExists);
        if (!readiness.CanShoot)
        {
            log?.Invoke("V2 不可拍：" + string.Join(",", readiness.BlockingReasons));
            return new StyleShootV2Prepared(
                null,
                Array.Empty<StyleShootV2Shot>(),
                null,
                readiness,
                null);
        }

        // The three target modes use the complete-outfit plans, which accept an optional sheet.
        // Every other mode is a single-product shoot and needs either an outfit sheet or a look
        // image, or it throws.
        var target = request.TargetMode is StyleShootV2TargetMode.CompleteOutfit or
            StyleShootV2TargetMode.LookBoard or StyleShootV2TargetMode.WhiteBoard;
        var hasSheet = Exists(outfit?.SheetPath);
        var hasLook = Exists(lookPath);
        if (!target && !hasSheet && !hasLook)
            throw new InvalidOperationException("V2 缺少搭配拼图，也没有完整造型参考。");

        var randomIdentity = request.IdentityMode == StyleShootV2IdentityMode.Random;
        // Decision table: target picks CompleteOutfit, an existing sheet picks SingleProduct, and
        // otherwise the look variant is used. Each has a Random form that takes no identity path.
        var plan = target
            ? randomIdentity
                ? StyleShootV2ReferencePlanBuilder.CompleteOutfitRandom(
                    assets.TargetPath,
                    assets.BackgroundPath,
                    recipe.BackgroundKind,
                    hasSheet ? outfit!.SheetPath : null)
                : StyleShootV2ReferencePlanBuilder.CompleteOutfit(
                    assets.IdentityPath,
                    assets.TargetPath,
                    assets.BackgroundPath,
                    recipe.BackgroundKind,
                    hasSheet ? outfit!.SheetPath : null)
            : hasSheet
                ? randomIdentity
                    ? StyleShootV2ReferencePlanBuilder.SingleProductRandom(
                        assets.TargetPath,
                        outfit!.SheetPath,
                        assets.BackgroundPath,
                        recipe.BackgroundKind)
                    : StyleShootV2ReferencePlanBuilder.SingleProduct(
                        assets.IdentityPath,
                        assets.TargetPath,
                        outfit!.SheetPath,
                        assets.BackgroundPath,
                        recipe.BackgroundKind)
                : randomIdentity
                    ? StyleShootV2ReferencePlanBuilder.SingleProductWithLookRandom(
                        assets.TargetPath,
                        assets.BackgroundPath,
                        recipe.BackgroundKind)
                    : StyleShootV2ReferencePlanBuilder.SingleProductWithLook(
                        assets.IdentityPath,
                        assets.TargetPath,
                        assets.BackgroundPath,
                        recipe.BackgroundKind);
        // 产品多角度必须占多个产品视觉槽位。
        var extraTargets = (assets.AdditionalTargetPaths ?? Array.Empty<string>())
            .Where(Exists)
            .Where(path => !SamePath(path, assets.TargetPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (extraTargets.Length != 0)
        {
            // For example, a plan with 6 slots and 5 extra views keeps the first 4 and logs it. If
            // the plan already has 10 or more slots, free is zero or negative, Take yields
            // nothing, and no views are added.
            var free = 10 - plan.Slots.Count;
            if (extraTargets.Length > free)
            {
                log?.Invoke(
                    $"V2 目标参考图 {extraTargets.Length} 张超过剩余 {free} 个槽位，只保留前 {free} 张。");
                extraTargets = extraTargets.Take(free).ToArray();
            }
            if (extraTargets.Length != 0)
                plan = StyleShootV2ReferencePlanBuilder.WithTargetViews(plan, extraTargets);
        }
        var addedLook = false;
        // The look joins this early only in the pure single-product-with-look case, and without a
        // slot check. addedLook stops the later step from adding it a second time.
        if (hasLook && !target && !hasSheet)
        {
            plan = StyleShootV2ReferencePlanBuilder.WithLook(plan, lookPath!, lookAuthority ?? "");
            addedLook = true;
        }
        if (Exists(assets.GroomingPath))
        {
            if (plan.Slots.Count < 10)
            {
                plan = StyleShootV2ReferencePlanBuilder.WithGrooming(
                    plan, assets.GroomingPath, "grooming reference only.");
            }
            else log?.Invoke("V2 妆发参考未加入：10 个参考图槽位已满（身份/目标/搭配/LOOK/动作/细节/背景）。");
        }
        if (request.ActionMode == StyleShootV2ActionMode.Replicate && Exists(assets.ActionPath))
        {
            if (plan.Slots.Count < 10)
                plan = StyleShootV2ReferencePlanBuilder.WithAction(plan, assets.ActionPath);
            else log?.Invoke("V2 动作参考未加入：10 个参考图槽位已满。");
        }
        // The detail image is skipped when a slot already points at the same full path, for
        // example when it was also passed as a target view.
        if (Exists(assets.DetailPath) && !plan.Slots.Any(slot =>
            SamePath(slot.Path, assets.DetailPath)))
        {
            if (plan.Slots.Count < 10)
                plan = StyleShootV2ReferencePlanBuilder.WithDetail(plan, assets.DetailPath);
            else log?.Invoke("V2 细节参考未加入：10 个参考图槽位已满。");
        }
        // Covers the target modes and the sheet case, where the look is optional and only fills a
        // free slot.
        if (hasLook && !addedLook)
        {
            if (plan.Slots.Count < 10)
                plan = StyleShootV2ReferencePlanBuilder.WithLook(plan, lookPath!, lookAuthority ?? "");
            else log?.Invoke("V2 完整造型参考未加入：10 个参考图槽位已满。");
        }
        var count = request.Count;
        // Precedence: a non-blank override, then the brief's EnergyLevel, then "medium".
        var energy = string.IsNullOrWhiteSpace(energyOverride) ? styleBrief?.EnergyLevel ?? "medium" : energyOverride;
        var shots = StyleShootV2ShotDirector.Direct(new StyleShootV2ShotDirectionOptions(
            count,
            energy,
            seed,
            request.AngleMix,
            request.ShotHeight,
            request.FramingPlan,
            useStyleActions ? styleBrief?.PoseAndExpression : null,
            request.TargetRole,
            request.AspectRatio));
        // Comparing to true treats a null outfit as having no hat. The description text is only
        // checked when no selected piece has the HAT category.
        var headwearOutfit = outfit?.Selected.Any(piece =>
            string.Equals(StyleShootV2ItemPolicy.CategoryOf(piece), "HAT", StringComparison.OrdinalIgnoreCase)) == true;
        var headwearFromText = !headwearOutfit && IsHeadwearText(recipe.ProductDescription);
        if (headwearOutfit || headwearFromText)
            shots = shots.Select(shot =>
            {
                if (!string.Equals(shot.ActionFamily, "hair", StringComparison.OrdinalIgnoreCase))
                    return shot;
                return shot with
                {
                    Action = "one hand adjusting the brim of the hat, the other hand resting on the hip, " +
                             "chin slightly lifted, looking into the lens",
                    ActionFamily = "adjust",
                };
            }).ToArray();
        // The recipe's own brief wins. The passed brief is attached only when the recipe has none.
        var promptRecipe = recipe.StyleBrief != null || styleBrief == null
            ? recipe
            : recipe with { StyleBrief = styleBrief };
        var backgrounds = (assets.BackgroundPaths ?? Array.Empty<string>())
            .Where(Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // With no existing extra backgrounds, the single BackgroundPath is used and every shot
        // shares the plan's background.
        if (backgrounds.Length == 0) backgrounds = [assets.BackgroundPath];
        // 适用 crop：裁切镜头用去掉鞋子的搭配拼图。
        var cropSheet = recipe.LowerHalfCrop == PhotoEnglish.LowerHalfCrop.LowerBody
            ? CropSheetWithoutShoes(outfit, log)
            : null;
        var shotPlans = new List<StyleShootV2ReferencePlan>(shots.Count);
        var prompts = new List<StyleShootV2Prompt>(shots.Count);
        for (var index = 0; index < shots.Count; index++)
        {
            // The double modulo keeps the index non-negative for a negative start. For example,
            // start -1 with 3 backgrounds at shot 0 gives -1 % 3 = -1, then (-1 + 3) % 3 = 2, so
            // backgrounds[2] is used.
            var shotPlan = backgrounds.Length > 1
                ? plan.WithBackground(backgrounds[((assets.BackgroundStartIndex + index)
                    % backgrounds.Length + backgrounds.Length) % backgrounds.Length])
                : plan;
            // The shoe-free sheet replaces the outfit sheet only in this shot's plan copy.
            // Full-body shots keep the original sheet.
            if (cropSheet is not null && IsCropShot(shots[index]))
            {
                shotPlan = StyleShootV2ReferencePlanBuilder.WithOutfitSheet(shotPlan, cropSheet);
                log?.Invoke($"V2 第 {index + 1} 张是裁切镜头：搭配拼图用去掉鞋子的那一张。");
            }
            shotPlans.Add(shotPlan);
            // Prompt ids are 1-based, like "shot1" and "shot2", and line up by index with shots
            // and shotPlans.
            prompts.Add(new StyleShootV2Prompt(
                $"shot{index + 1}",
                StyleShootV2PromptBuilder.BuildOne(promptRecipe, shotPlan, shots[index])));
        }

        var maxBase = prompts.Max(prompt => prompt.Length);
        // The with-output length counts one extra character plus the cleanup rule's length on top
        // of the longest base prompt.
        var maxWithOutput = prompts.Max(prompt => prompt.Length
            + 1 + StyleShootV2PromptBuilder.OutputCleanupRule.Length);
        var promptSet = new StyleShootV2PromptSet(prompts, maxBase, maxWithOutput);
        for (var index = 0; index < prompts.Count; index++)
            LowerBodyFrameLint.LogProblems("V2 风格拍摄", index + 1, prompts[index].Text, log);
        // Validation runs against the shared plan, not the per-shot copies. Identity consistency
        // is required only when the identity is not random.
        var consistencyIssues = StyleShootV2ConsistencyValidator.Validate(
            plan, promptSet, requireIdentity: !randomIdentity);
        if (consistencyIssues.Count > 0)
        {
            throw new InvalidOperationException(
                "V2 一致性校验失败：" + string.Join(",", consistencyIssues));
        }
        log?.Invoke($"V2 准备完成：{plan.Slots.Count} 张参考图，{promptSet.Prompts.Count} 段 prompt，" +
                    $"背景 {backgrounds.Length} 张，最长 {promptSet.MaxWithOutputRule} 字符。");
        // The last argument gives each shot its own ordered list of slot paths, in the same order
        // as the shots.
        return new StyleShootV2Prepared(
            plan,
            shots,
            promptSet,
            readiness,
            shotPlans.Select(shotPlan => (IReadOnlyList<string>)shotPlan.Slots.Select(
                slot => slot.Path).ToArray()).ToArray());
    }

    /// <summary>
    /// 镜头级分流：搭配拼图含鞋时，给下半身裁切镜头造一张去掉鞋子的拼图，
    /// 模型按位置读槽，不会把被裁掉的鞋加回来。复用磁盘缓存。
    /// 没有鞋子时返回 null（走原来的一张拼图）。
    /// </summary>
    private static string? CropSheetWithoutShoes(
        StyleShootV2OutfitResolution? outfit,
        Action<string>? log)
    {
        var sheetPath = outfit?.SheetPath;
        // Returns null when there is no sheet file, no SHOES piece, no other existing piece, or no
        // directory to write into.
        if (sheetPath is not { Length: > 0 } || !File.Exists(sheetPath)) return null;
        if (!outfit!.Selected.Any(piece =>
                string.Equals(StyleShootV2ItemPolicy.CategoryOf(piece), "SHOES", StringComparison.OrdinalIgnoreCase)))
            return null;
        var keep = outfit.Selected
            .Where(piece => !string.Equals(StyleShootV2ItemPolicy.CategoryOf(piece), "SHOES", StringComparison.OrdinalIgnoreCase))
            .Select(piece => piece.Path)
            .Where(File.Exists)
            .ToArray();
        if (keep.Length == 0) return null;
        var dir = Path.GetDirectoryName(sheetPath);
        if (string.IsNullOrEmpty(dir)) return null;
        // The output sits next to the sheet, so "look.png" becomes "look-crop.png". An existing
        // file with that name is reused without rendering again.
        var output = Path.Combine(dir,
            Path.GetFileNameWithoutExtension(sheetPath) + "-crop.png");
        if (!File.Exists(output))
            StyleCompanionSheet.Render(keep, output, log);
        // Existence is checked again after rendering, so a render that wrote nothing falls back to
        // the original sheet.
        if (!File.Exists(output)) return null;
        log?.Invoke($"V2 裁切镜头：搭配拼图去掉鞋子单独一张（{Path.GetFileName(output)}）。");
        return output;
    }

    private static bool IsCropShot(StyleShootV2Shot shot)
    {
        // Any shot whose combined Frame and Framing text names neither "full body" nor "head to
        // feet" counts as cropped. For example, "medium shot waist up" is treated as a crop.
        var frame = $"{shot.Frame} {shot.Framing}";
        return !frame.Contains("full body", StringComparison.OrdinalIgnoreCase)
               && !frame.Contains("head to feet", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Exists(string? path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    private static bool SamePath(string left, string right)
        => string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static bool IsHeadwearText(string text)
    {
        // These are plain substring checks on lowercased text, so any word containing these
        // letters matches. 帽 counts only when the text contains neither of the hoodie terms 帽衫 or
        // 连帽.
        var value = (text ?? "").ToLowerInvariant();
        return value.Contains("hat", StringComparison.Ordinal) ||
               value.Contains("cap", StringComparison.Ordinal) ||
               value.Contains("beanie", StringComparison.Ordinal) ||
               value.Contains("headwear", StringComparison.Ordinal) ||
               (value.Contains("帽", StringComparison.Ordinal) && !value.Contains("帽衫", StringComparison.Ordinal) && !value.Contains("连帽", StringComparison.Ordinal));
    }
}
