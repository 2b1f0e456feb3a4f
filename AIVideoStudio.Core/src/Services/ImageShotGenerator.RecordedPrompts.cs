/*
 * Builds and stores one execution prompt per shot from recorded validation answers, without
 * running a new analysis. PrepareRecordedPrompts first settles a director plan: the last readable
 * director answer, or one assembled from the spec. It drops the plan's creative part when an
 * identity conflict is found. Then, for each shot index without a stored prompt, it picks the
 * scene slot, renders a base prompt and resolves the person slot and the ordered source list. It
 * writes the prompts back to the spec and signals the plan that the spec changed.
 */
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public sealed partial class ImageShotGenerator
{
    private void PrepareRecordedPrompts(ImageShotPlan plan, ImageValidationLog diagnostics, int count)
    {
        var spec = plan.GenerationSpec;
        // The answers are materialized once because they feed the observation text, the director
        // response lookup and the identity fallback.
        var answers = diagnostics.Answers.ToArray();
        var observations = string.Join("\n\n", answers);
        // With no recorded answers, the spec's stored analysis JSON stands in as the observation
        // text, so the legacy prompt still carries an analysis section.
        if (observations.Length == 0)
            observations = spec.FinalPromptJson + "\n" + spec.NewPoseAnalysisJson + "\n" + spec.ProductAnalysisJson +
                (spec.CreativePlan is null ? "" : "\n" + System.Text.Json.JsonSerializer.Serialize(spec.CreativePlan));
        var original = spec.DirectorSinglePassVersion == 1 ? DirectorResponseContent.LastReadable(answers) : null;
        // When no director answer is readable, an equivalent object is built from the spec. The
        // anonymous type's property names become the JSON keys read below ("CreativePlan",
        // "ClothingLock", "IdentityContracts", "PhotographyScenes"). Blank scene JSON becomes null
        // instead of a parse error.
        if (spec.DirectorSinglePassVersion == 1 && original is null && spec.CreativePlan is not null)
            original = System.Text.Json.JsonSerializer.SerializeToNode(new
            {
                spec.CreativePlan,
                spec.ClothingLock,
                spec.IdentityContracts,
                PhotographyScenes = string.IsNullOrWhiteSpace(spec.PhotographyScenesJson) ? null : JsonNode.Parse(spec.PhotographyScenesJson),
            }) as JsonObject;
        var originalShots = original?["CreativePlan"]?["Shots"] as JsonArray;
        // Scene entries use lower-case keys ("scenes", "source", "background", "lighting"), unlike
        // the plan's Pascal-case keys.
        var originalScenes = original?["PhotographyScenes"]?["scenes"] as JsonArray;
        var recorded = DirectorIdentityFallback.RecordedObservation(answers, plan.Roles.OutfitIdentityIndex);
        var conflict = DirectorIdentityAuthority.Conflict(spec, plan.Roles, original);
        // Either an explicit authority conflict or an absent-person record that clashes with the
        // observed gender counts as rejected, which later also disables the image-condition label.
        var rejectedAbsence = DirectorIdentityFallback.ConflictingAbsence(spec, plan.Roles,
            recorded?.Presence, recorded?.Gender) || conflict is not null;
        if (rejectedAbsence)
        {
            diagnostics.Record("director_identity_conflict",
                conflict ?? "Absent person contradicts observed gender; retain the configured source. The identity-dependent director plan is omitted without another analysis.");
            // The rebuilt plan keeps only the non-identity parts. Nodes are deep-cloned because a
            // JsonNode already attached to a parent cannot be added to a second one.
            original = new JsonObject
            {
                ["ClothingLock"] = original?["ClothingLock"]?.DeepClone(),
                ["PhotographyScenes"] = original?["PhotographyScenes"]?.DeepClone(),
                ["IdentityContracts"] = original?["IdentityContracts"]?.DeepClone(),
            };
        }
        var prompts = new List<ImageExecutionPrompt.Shot>();
        // Shot indices are 1-based. A prompt already recorded for an index is kept as is, so
        // repeated calls only fill gaps.
        for (var index = 1; index <= count; index++)
        {
            var prior = spec.RecordedValidationPrompts.FirstOrDefault(item => item.Index == index);
            if (prior is not null) { prompts.Add(prior); continue; }
            // Slots are laid out as bodies, then styles, then identities and products. The
            // reference number is treated as 1-based, so with BodyCount 2 and reference number 3
            // the scene is slot 4.
            var scene = plan.Roles.BodyCount + ImageShotPairing.ReferenceNumber(index, plan.Roles.StyleCount) - 1;
            // A fixed scene overrides the computed one only when it falls inside the style range.
            // Otherwise it is ignored silently.
            if (spec.CreativeOptions?.Reference == AIVideoStudio.Core.Models.PhotoReferenceMode.FixedScene &&
                spec.CreativeOptions.FixedSceneSource is { } fixedScene &&
                fixedScene >= plan.Roles.BodyCount && fixedScene < plan.Roles.BodyCount + plan.Roles.StyleCount)
                scene = fixedScene;
            // Example: BodyCount 1, StyleCount 3, IdentityCount 1, ProductCount 1, scene 2, no
            // ReferenceStyle gives [0, 2, 4, 5]. With a ReferenceStyle, every style slot is
            // included.
            var renderSelected = Enumerable.Range(0, plan.Roles.BodyCount)
                .Concat(spec.ReferenceStyle is null
                    ? new[] { scene }
                    : Enumerable.Range(plan.Roles.BodyCount, plan.Roles.StyleCount))
                .Concat(Enumerable.Range(plan.Roles.BodyCount + plan.Roles.StyleCount,
                    plan.Roles.IdentityCount + plan.Roles.ProductCount))
                .ToList();
            // The renderer sees a single style slot when only the chosen scene is passed, matching
            // the list above.
            var readPlan = plan.Roles with { StyleCount = spec.ReferenceStyle is null ? 1 : plan.Roles.StyleCount };
            var pose = new ImagePose("", "", "", "", "", "analysis", plan.ReplicateReferencePose, "");
            // Restyle always uses the default template and is then rendered as Legacy. Other modes
            // use the spec template, or null when it is empty.
            var source = spec.AccessorySource == ModelPhotoAccessorySource.Restyle
                ? ModelPhotoPromptRenderer.DefaultTemplate(plan.ReplicateReferencePose)
                : spec.Template.Length > 0 ? spec.Template : null;
            var identityIndex = ModelPhotoSpecFactory.SelectShotIdentityIndex(spec, plan.Roles, index);
            var recordedHead = spec.HeadIndex(identityIndex);
            renderSelected = [.. renderSelected];
            // The head crop for the shot's identity is appended when it is not already selected,
            // so it reaches the renderer and the source list.
            if (recordedHead is { } sourceHead && !renderSelected.Contains(sourceHead))
                renderSelected.Add(sourceHead);
            // The scene's path is left out of the renderer inputs. The scene is addressed as
            // renderer slot 0 when sources are mapped below.
            var recordedPaths = renderSelected.Where(item => item != scene).Select(item => spec.SourceAsset(item).Path).ToArray();
            var recordedSource = recordedHead is { } recordedHeadIndex ? spec.SourceAsset(recordedHeadIndex).Path : null;
            ModelPhotoPromptRenderer.Rendered rendered;
            try
            {
                rendered = ModelPhotoPromptRenderer.Render(
                    readPlan, recordedPaths, pose, source,
                    spec.AccessorySource == ModelPhotoAccessorySource.Restyle ? ModelPhotoAccessorySource.Legacy : spec.AccessorySource,
                    recordedSource, spec.AllowGarmentOnlyIdentity, spec.OutfitHasPerson,
                    styleGrooming: spec.ReferenceStyle?.StyleBrief is { HasContent: true },
                    randomIdentityProfile: spec.RandomIdentityEnglish);
            }
            catch (Exception ex) when (ImageValidationLog.IsCheckFailure(ex))
            {
                diagnostics.Record("source_renderer", ex.Message);
                rendered = new ModelPhotoPromptRenderer.Rendered(source ?? spec.Template,
                    recordedPaths,
                    [.. Enumerable.Range(0, recordedPaths.Length)],
                    renderSelected.Take(recordedPaths.Length).Select(spec.GenerationRole).ToArray());
            }
            var replicateClause = plan.ReplicateReferencePose
                ? "【复刻 — 动作与景别原样保持】本张是对摄影参考动作的精确复刻，不是在相近站姿里重新设计。以下五类逐项照原样：动作/姿态（身体朝向、肩胯线、重心、腿部线条、每只可见手的画面位置与接触对象）、景别/构图（人物占比、位置、头顶留白、画面四边裁切、入画或裁掉的身体部位与鞋）、机位高度与镜头方向、头部朝向与视线、表情。如果摄影参考的脸是打码/隐私遮罩，只照原样保留头部外轮廓的位置、大小和发型剪影；不得复制遮罩，也不得从遮罩读取或复刻视线和表情。身份图的完整脸必须渲染在该头部轮廓内。不得改成大致手势、相近站姿或“差不多”的版本；不得自行发挥、近似或交换两只手的分工。如果参考的手接触商品已有但状态不同的结构（拉链开/合、门襟敞开/扣合、领口立/翻），属于结构存在、只是状态不同：手保持原坐标，接触闭合的门襟、拉链头或扣合处，只允许手腕和手指角度微调；不得把手移到口袋、腰、胯或身体其他位置，也不得为了贴合接触改变开合或层次。参考里可见的口袋、肩带、袖口、道具或支撑如果确实不在服装和现场提供范围内，手臂和手保持最接近的空间位置，但不新造该物件；不得为了完成动作新造口袋、肩带、道具、包或衣物，也不得改变目标商品来迁就动作。参考的景别和裁切是唯一权威：画面下缘必须与参考裁切一致，商品可以只露出一部分；不得把半身参考扩成全身服装展示照——参考切在大腿中部，成片也必须切在大腿中部，不得出现膝盖、小腿、脚踝、鞋或地面；不得补参考画面外的鞋、腿或身体，不得改变商品衣长和下摆位置。本张只输出一张完整照片、一个人物。"
                : "【动作适配 — 不发明衣物部件】保持参考动作家族：身体朝向、重心、腿部线条和手臂/手的大致姿态。参考动作使用了服装或现场没有提供的口袋、肩带、袖口、道具、支撑或手部接触时，把手/手臂自然改到身体附近或已有表面上；不得为了完成动作新造口袋、肩带、道具、包或衣物，也不得改变目标商品来迁就动作。如果参考的手或道具接触商品已有但状态不同的结构（拉链开/合、门襟敞开/扣合、领口立/翻），属于结构存在、只是状态不同，不适用上一条“把手改到身体附近”：手保持原坐标，接触闭合的拉链头、门襟边缘或扣合处，只允许手腕和手指角度微调；不得把手移到口袋、腰、胯或身体其他位置，也不得为了贴合接触改变开合或层次。参考的景别和裁切是唯一权威：商品可以只露出一部分，不得为了展示完整商品扩成全身，不得补参考画面外的鞋、腿或身体；商品衣长和下摆位置按商品来源原图保持，不得因构图变化裁短。";
                        // The pose clause is spliced in only where the renderer emitted this exact
                        // sentence (ordinal match). Prompts without it get no clause here.
                        if (rendered.Prompt.Contains(
                                "服装厚度与遮挡需要自然适配，但不得移动手脚、改变关节位置或重心来适配服装。", StringComparison.Ordinal))
                            rendered = rendered with { Prompt = rendered.Prompt.Replace(
                                "服装厚度与遮挡需要自然适配，但不得移动手脚、改变关节位置或重心来适配服装。", "服装厚度与遮挡只允许自然褶皱和遮挡。" + replicateClause, StringComparison.Ordinal) };
            // Product-only captures get no replicate lock. The lock's language follows whether the
            // prompt contains any CJK Unified Ideograph (U+4E00 to U+9FFF).
            if (plan.ReplicateReferencePose && plan.Roles.CaptureMode != PhotoCaptureMode.Product)
            {
                var cjk = rendered.Prompt.Any(static ch => ch is >= '\u4E00' and <= '\u9FFF');
                var replicateLock = cjk
                    ? "\n【复刻成片约束】本张只输出一张完整照片、一个人物；不生成第二个人、局部小图、拼贴、分屏或多宫格。参考的景别和裁切是唯一权威，商品可以只露出一部分；不得为了展示完整商品扩成全身，不得补参考画面外的鞋、腿或身体。商品的开合状态、衣长和下摆位置、左右不对称的图形/文字/数字、logo 形状和版型比例按服装来源原图；不镜像、不重绘、不改款。参考动作里的手部接触落在商品已有但状态不同的结构上时，手保持原坐标接触闭合结构，不得移到口袋、腰或身体其他位置。"
                    : "\n[Replicate output lock] Exactly one complete photograph of exactly one person; no second figure, inset, collage, split panel or multi-view sheet. The reference framing and crop are the sole authority; the product may remain partially visible; never expand to a full-body frame to show the whole product, and never add shoes, legs or body outside the reference crop. Keep the supplied product's exact open/closed state, hem length and position, asymmetric left/right graphics, lettering, numbers, logo shapes and silhouette; never mirror, redraw or restyle them. If the reference hand contacts a product structure that exists in a different state, keep the hand at the same coordinates on the closed structure; never move it to a pocket, waist or another body position.";
                rendered = rendered with { Prompt = rendered.Prompt + replicateLock };
            }
            // Renderer slot 0 means the scene, and slot k means renderSelected[k - 1].
            var sources = rendered.SourceIndices.Select(slot => slot == 0 ? scene : renderSelected[slot - 1]).ToList();
            // The person defaults to the first identity slot (Specified), the scene (Photography)
            // or the outfit identity. Version 1 then replaces this with the configured source, and
            // a non-null identity fallback overrides both.
            var person = plan.Roles.IdentitySource switch
            {
                ModelPhotoIdentitySource.Specified => plan.Roles.BodyCount + plan.Roles.StyleCount,
                ModelPhotoIdentitySource.Photography => scene,
                _ => plan.Roles.OutfitIdentityIndex
            };
            if (spec.DirectorSinglePassVersion == 1)
                person = PhotoCreativeReferenceSelector.ConfiguredIdentitySource(spec, plan.Roles, index);
            person = DirectorIdentityFallback.Resolve(spec, plan.Roles, index,
                recorded?.Presence, recorded?.Gender) ?? person;
            if (spec.DirectorSinglePassVersion == 1 && !sources.Contains(person))
                sources.Add(person);
            // Only under a Random identity source are head crops of photography-role sources
            // added. Other sources add nothing here.
            foreach (var head in spec.IdentityHeads.Where(item => spec.IdentitySource == ModelPhotoIdentitySource.Random && spec.GenerationRole(item.SourceIndex) == "photography"))
            {
                if (spec.HeadIndex(head.SourceIndex) is { } contract && !sources.Contains(contract))
                    sources.Add(contract);
            }
            // In version 1 the order becomes scene first, then non-photography sources, then the
            // person. Distinct keeps first occurrences, so a person equal to the scene stays
            // first. Example: scene 2, sources [2, 0, 3, 5], person 4 with slot 3 photography
            // gives [2, 0, 5, 4].
            if (spec.DirectorSinglePassVersion == 1)
                sources = [.. new[] { scene }.Concat(sources.Where(item => spec.GenerationRole(item) != "photography")).Append(person).Distinct()];

            var directorPlan = original;
            // When the director recorded a different scene for this shot, a one-shot plan is
            // rebuilt on the chosen scene. It reuses that scene's recorded background and
            // lighting, or else generic text naming the 1-based @source label.
            if (spec.DirectorSinglePassVersion == 1 && originalShots is not null &&
                int.TryParse(originalShots.OfType<JsonObject>().FirstOrDefault(item => (int?)item["Index"] == index)?["SceneSource"]?.ToString(), out var recordedScene) && recordedScene != scene)
            {
                var originalScene = originalScenes?.OfType<JsonObject>().FirstOrDefault(item => (int?)item["source"] == scene);
                directorPlan = new JsonObject
                {
                    ["ClothingLock"] = original?["ClothingLock"]?.DeepClone(),
                    ["IdentityContracts"] = original?["IdentityContracts"]?.DeepClone(),
                    ["CreativePlan"] = new JsonObject { ["Shots"] = new JsonArray(new JsonObject
                    {
                        ["Index"] = index,
                        ["SceneSource"] = scene,
                        ["IdentitySource"] = person,
                        ["SetDescription"] = originalScene?["background"]?.DeepClone() ?? $"Retain the location visible in @source{scene + 1}.",
                        ["Lighting"] = originalScene?["lighting"]?.DeepClone() ?? $"Match the visible illumination in @source{scene + 1}.",
                    }) },
                };
                diagnostics.Record("director_source_corrected",
                    $"Shot {index}: scene source {recordedScene} corrected to fixed source {scene}; use its existing scene observations without another analysis. Original director prose retained in response.json.");
            }
            var references = new ShotReferenceScope
            {
                renderSelected = renderSelected, sources = sources, person = person, scene = scene,
                shot = new ShotScope { index = index, generation = new RecordedPromptScope { spec = spec, plan = plan, diagnostics = diagnostics } }
            };
            // Labels and field rebinding come from the shot's reference scope, so every image
            // mention uses the same slot numbering as the source list.
            Func<int, string> identity = references.ImageLabel;
            Func<string, string, string?> labeled = references.RebindField;
            PhotoIdentityContract? personContract = spec.IdentityContracts.TryGetValue(person, out var selectedContract) ? selectedContract : null;
            // Version 1 combines an editing premise with the director plan's execution text. The
            // clothing and identity locks are included only when present as strings. Other
            // versions append the recorded observations to the rendered prompt.
            var directorPrompt = spec.DirectorSinglePassVersion == 1
                ? DirectorModeSinglePass.EditingPremise(index, count, identity(scene), sources.Select(identity), identity(person),
                    null, !rejectedAbsence && DirectorIdentityFallback.NeedsImageCondition(spec, plan.Roles) ? identity(scene) : null,
                    spec.HeadIndex(person) is { } headSlot && sources.Contains(headSlot) ? identity(headSlot) : null,
                    spec.WatermarkOutputPolicyVersion > 0,
                    spec.PhotoPromptConflictFixVersion >= 1 ? PhotoEnglish.AccessoryRule(spec) : PhotoEnglish.AccessoryRule(spec.AccessorySource),
                    (directorPlan?["ClothingLock"] as JsonValue) is { } clothingValue && clothingValue.TryGetValue<string>(out var clothing)
                        ? labeled("Product design", clothing) : null,
                    (((directorPlan?["IdentityContracts"] as JsonObject)?[person.ToString()] as JsonObject)?["Lock"] as JsonValue) is { } identityValue && identityValue.TryGetValue<string>(out var identityLock)
                        ? labeled("Identity", spec.PhotoPromptConflictFixVersion >= 1 ? PhotoEnglish.SanitizeIdentityLock(identityLock) : identityLock) : null,
                    spec.PhotoPromptConflictFixVersion < 1 ? null : new DirectorModeSinglePass.PromptFix(personContract?.Presence == "absent",
                        sources.Where(item => item != person).Select(identity).ToHashSet(StringComparer.Ordinal),
                        personContract is not null && personContract.Presence != "absent" && PhotoShootStylingPolicy.Applies(spec)
                            ? PhotoShootStylingPolicy.IdentityExecution(identity(person)) : null,
                        spec.AccessorySource)) +
                  DirectorResponseContent.Execution(directorPlan, index, person,
                      (name, value) => labeled(name, value), scene,
                      spec.AccessorySource == ModelPhotoAccessorySource.Restyle)
                : rendered.Prompt + "\n[Original preparation; program checks are records only]\n" + labeled("Recorded analysis", observations);
            if (PhotoEnglish.Applies(spec)) PhotoEnglish.Validate(directorPrompt);
            var roleText = spec.DirectorSinglePassVersion == 1
                ? sources.Select(identity).ToList()
                : rendered.Roles.ToList();
            while (roleText.Count < sources.Count) roleText.Add("identity_crop");
            prompts.Add(new ImageExecutionPrompt.Shot(index, directorPrompt, sources, roleText));
        }
        // The full list, reused prompts included, replaces the stored prompts before listeners are
        // notified.
        spec.RecordedValidationPrompts = prompts;
        plan.OnSpecChanged?.Invoke();
    }
}
