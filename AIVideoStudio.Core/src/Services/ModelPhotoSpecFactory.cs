/*
 * Builds and checks the generation spec for model and product photo jobs, and picks which asset
 * indices each shot sends to the image model. Prepare either rechecks a spec already saved on the
 * job against the current options and file hashes, or builds a new one. Building a spec means
 * choosing the template, tagging each path with a role by its position, preparing identity head
 * crops, copying fixed-action and background files into the job folder, and storing the spec on
 * the job. The shot selectors read that spec. SelectShotGenerationIndices extends
 * SelectShotSourceIndices with a head index found through SelectShotIdentityIndex, which can
 * itself call SelectShotSourceIndices. Each check goes through Stage.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public static class ModelPhotoSpecFactory
{
    /// <summary>
    /// Assets are laid out as garments, then StyleCount photography images, then identity images,
    /// then products. With creative version 1 and a plan, the shot's plan indices are used, minus
    /// any beyond the asset list; Single throws unless exactly one plan shot has this index.
    /// Otherwise the result is all garments, then the chosen style indices, then every identity and
    /// product index. Last comes a fixed action index, if any.
    /// </summary>
    public static List<int> SelectShotSourceIndices(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot)
    {
        List<int> result;
        if (spec.PhotoCreativeVersion == 1 && spec.CreativePlan is { } plan)
            result = [.. plan.Shots.Single(s => s.Index == shot).SourceIndices
                .Where(i => i < spec.Assets.Count)];
        else
        {
            // Every garment index is always included, e.g. BodyCount 2 gives 0 and 1.
            result = [.. Enumerable.Range(0, roles.BodyCount)];
            if (spec.CaptureMode == PhotoCaptureMode.NewPose && spec.ReferenceStyle != null)
            {
                // The candidates are all style indices. The seed comes from SHA-256 of the task id
                // and shot number, so the same task and shot always produce the same seed and
                // shuffle.
                var candidates = Enumerable.Range(roles.BodyCount, roles.StyleCount).ToArray();
                var seed = BinaryPrimitives.ReadInt32LittleEndian(SHA256.HashData(
                    Encoding.UTF8.GetBytes(spec.TaskId + ":style-shot:" + shot)));
                new Random(seed).Shuffle(candidates);
                // At most two style images are taken; fewer when StyleCount is below two.
                var chosenStyles = candidates.Take(2);
                if (PhotoPlanProtocol.Applies(spec))
                    chosenStyles = chosenStyles.Append(PhotoPlanProtocol.SceneIndex(spec, roles, shot)).Distinct();
                if (spec.SourceContractVersion > 0 && roles.IdentitySource == ModelPhotoIdentitySource.Photography)
                    chosenStyles = chosenStyles.Append(roles.BodyCount).Distinct();
                // Sorting makes the order independent of the shuffle.
                result.AddRange(chosenStyles.Order());
            }
            else
                result.Add(roles.BodyCount + ImageShotPairing.ReferenceNumber(shot, roles.StyleCount) - 1);
            // Identity and product indices follow the style block contiguously, e.g. BodyCount 2,
            // StyleCount 3, IdentityCount 1, ProductCount 2 gives 5, 6, 7.
            result.AddRange(Enumerable.Range(roles.BodyCount + roles.StyleCount, roles.IdentityCount + roles.ProductCount));
        }
        // The fixed action index is appended after the sorted part, not merged into the order.
        if (spec.FixedActionIndex(shot) is { } action && !result.Contains(action))
            result.Add(action);
        return result;
    }
    /// <summary>
    /// SelectShotGenerationIndices appends the head crop index for this shot's identity source when
    /// spec.HeadIndex yields one. For Random identity it is passed -1.
    /// </summary>
    public static List<int> SelectShotGenerationIndices(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot)
    {
        var indices = SelectShotSourceIndices(spec, roles, shot);
        if (spec.HeadIndex(SelectShotIdentityIndex(spec, roles, shot)) is { } head) indices.Add(head);
        return indices;
    }
    /// <summary>
    /// Specified picks the first identity asset, right after the style block. Random returns -1,
    /// meaning no asset. Any other source falls back to OutfitIdentityIndex. In the Photography
    /// branch, First throws if the shot's sources hold no style index.
    /// </summary>
    public static int SelectShotIdentityIndex(ModelPhotoGenerationSpec spec,
        ImagePromptMaster.Roles roles, int shot)
    {
        if (spec.PhotoCreativeVersion == 1)
            return PhotoCreativeReferenceSelector.IdentitySource(spec, roles, shot);
        return roles.IdentitySource switch
        {
            ModelPhotoIdentitySource.Specified => roles.BodyCount + roles.StyleCount,
            ModelPhotoIdentitySource.Photography => spec.SourceContractVersion > 0 && spec.ReferenceStyle != null
                // 当前风格图被用作动作参考，不能同时充当人物身份锚点，否则会把功能服装染成风格模特。
                ? roles.BodyCount
                : SelectShotSourceIndices(spec, roles, shot)
                    .First(i => i >= roles.BodyCount && i < roles.BodyCount + roles.StyleCount),
            ModelPhotoIdentitySource.Random => -1,
            _ => roles.OutfitIdentityIndex
        };
    }
    /// <summary>
    /// The same fingerprint is used when registering new assets and when comparing a saved spec's
    /// assets.
    /// </summary>
    public static string HashFile(string path) => FileFingerprint.Sha256(path);
    public static ModelPhotoGenerationSpec Prepare(JobRecord job, IReadOnlyList<string> paths,
        ImagePromptMaster.Roles roles, string template, string aspect, string model)
    {
        var product = job.PhotoCaptureMode == PhotoCaptureMode.Product;
        // Library actions apply only to new-pose model shoots.
        var preferLibraryActions = job.PreferLibraryActions && !product && !job.ImageReplicatePose;
        // Only the first three fixed-action slots count. Null ids become empty strings so slot
        // positions survive, and slot i maps to shot i+1.
        var fixedActionIds = (job.ImageFixedActions ?? []).Take(3)
            .Select(id => id?.Trim() ?? "").ToList();
        var fixedActionCount = fixedActionIds.Count(id => id.Length > 0);
        // The match count is clamped to the shots left after fixed actions, e.g. 4 shots, 2 fixed
        // and 5 requested gives 2.
        var libraryActionMatchCount = preferLibraryActions
            ? Math.Clamp(job.LibraryActionMatchCount, 0, Math.Max(0, job.ImageGenerationCount - fixedActionCount))
            : 0;
        // The category is empty when library actions are off, so the saved-spec comparison sees a
        // stable value.
        var actionLibraryCategory = preferLibraryActions ? (job.ActionLibraryCategory ?? "").Trim() : "";
        // Every non-empty id must resolve in the catalog before any staged work runs; this check
        // sits outside Stage.
        foreach (var id in fixedActionIds.Where(id => id.Length > 0))
            if (!PhotoFixedActionCatalog.TryResolve(
                id, out _, out var fixedAction) || fixedAction == null)
                throw new VideoStudioException(
                    "固定动作白模不可用，请重新选择。", "PhotoFixedActionInvalid");
        Stage("task_options", () =>
        {
            // The creative version must be 0 or 1. Version 1 also needs options and a new-pose
            // model task.
            if (job.PhotoCreativeVersion is < 0 or > 1
                || (job.PhotoCreativeVersion == 1 &&
                    (product || job.ImageReplicatePose || job.PhotoCreativeOptions == null)))
                throw new VideoStudioException("专业拍摄实验仅用于明确配置的新动作人物任务。", "PhotoCreativeInvalid");
            if (!Enum.IsDefined(job.ImageAccessorySource))
                throw new VideoStudioException("配饰来源无效，请重新选择。",
                    "ModelPhotoAccessorySourceInvalid");
            if (roles.CaptureMode != job.PhotoCaptureMode)
                throw new VideoStudioException("拍摄模式与素材规则不一致，请重新创建任务。",
                    "ModelPhotoRolesInvalid");
            if (!product && job.PhotoStyleReference != null && job.ImageReplicatePose)
                throw new VideoStudioException("风格库参考用于设计新动作，请关闭复刻动作。", "PhotoStyleConflict");
        });
        // A saved spec is only accepted when everything that shaped it is unchanged; otherwise the
        // job must be recreated.
        if (job.ImageGenerationSpec is { } existing)
        {
            Stage("saved_task", () =>
            {
                // Only user-chosen fixed actions (not library matched) are compared, as "shot:id"
                // strings. Requested ids use their 1-based slot, so slot 2 with id x gives "2:x".
                var savedFixedActions = existing.FixedActionRefs.Where(f => !f.LibraryMatched)
                    .Select(f => f.Shot + ":" + f.Id);
                var requestedFixedActions = fixedActionIds
                    .Select((id, i) => id.Length != 0 ? $"{i + 1}:{id}" : null)
                    .Where(x => x != null);
                // Creative options and the style reference are compared through their JSON
                // serialization. The saved spec must also be version 2, and the pose count must
                // match unless no poses were saved.
                if (existing.PhotoCreativeVersion != job.PhotoCreativeVersion
                    || (existing.PhotoCreativeVersion == 1 && JsonSerializer.Serialize(existing.CreativeOptions)
                        != JsonSerializer.Serialize(job.PhotoCreativeOptions))
                    || existing.Version != 2
                    || existing.CaptureMode != job.PhotoCaptureMode
                    || existing.IdentitySource != job.ImageIdentitySource
                    || !string.Equals(existing.RandomIdentityEnglish, job.RandomIdentityEnglish, StringComparison.Ordinal)
                    || existing.AccessorySource != job.ImageAccessorySource
                    || existing.Replicate != job.ImageReplicatePose
                    || existing.Assets.Count != paths.Count
                    || existing.Count != job.ImageGenerationCount
                    || existing.OutfitIdentityIndex != job.ImageOutfitIdentityIndex
                    || existing.PreferLibraryActions != preferLibraryActions
                    || existing.LibraryActionMatchCount != libraryActionMatchCount
                    || existing.ActionLibraryCategory != actionLibraryCategory
                    || !savedFixedActions.SequenceEqual(requestedFixedActions)
                    || existing.Resolution != job.ImageResolution
                    || (product && (existing.TemplateName == "product_flat_lay_v1") != job.ProductPhotoFlatLayOnly)
                    || (existing.Poses.Count > 0 && existing.Poses.Count != job.ImageGenerationCount)
                    || JsonSerializer.Serialize(existing.ReferenceStyle) != JsonSerializer.Serialize(job.PhotoStyleReference))
                    throw new VideoStudioException("任务素材或生成规则已变化，请按新规则新建任务；已提交结果仍可续查。",
                        "ModelPhotoSpecMismatch");
                // Hashes are compared by position; the earlier count check guarantees both lists
                // have the same length.
                for (var i = 0; i < paths.Count; i++)
                    if (HashFile(paths[i]) != existing.Assets[i].Hash)
                        throw new VideoStudioException("原任务素材已变化，请新建任务；不会重新提交旧任务。",
                            "ModelPhotoSpecMismatch");
                // An existing work directory is kept; only a missing one is filled in.
                existing.WorkDirectory ??= job.WorkDirectory ?? Path.Combine(AppPaths.JobsDirectory, job.Id);
            });
            // A reused spec skips template, role and crop preparation entirely.
            return existing;
        }
        // Product tasks use either the flat-lay template or the inline product template, ignoring
        // the template argument.
        if (product)
            template = job.ProductPhotoFlatLayOnly ? ProductPhotoPromptRenderer.FlatLayTemplate :
 """
根据商品来源组中的目标商品，生成一张采用展示参考展示方式与摄影效果的商品展示图。

【目标商品自动选择】
先识别商品来源组中的商品品类，以及展示参考展示的是单件商品还是整套组合。
按用途和商品大类先匹配，再匹配细类；款式、材质或颜色不同不代表大类不同。
服装首先区分上装、下装、连体服装和整套组合。例如参考是裤子而产品图有外套和牛仔裤，选择牛仔裤，不选择外套；参考是上衣而产品图有上衣和裙子，选择上衣。
其他商品采用相同原则，例如运动鞋与皮鞋都属于鞋类，手提包与背包都属于包类。同一大类有多个候选时再优先匹配细类。
展示参考展示单件商品时，优先从商品来源组中选择同大类商品，不按面积大小或显眼程度跳过同大类商品。
展示参考展示整套组合时，从商品来源组中选择对应的服装组合；上装与下装组合应保留商品来源组中上装与下装各自的商品类别，不把裙子变成裤子。
商品来源组没有与展示参考匹配的品类或组合时，选择商品来源组中最主要、展示最清晰的商品，仅借用展示参考的展示方式、机位、光影、色调和背景。
例如产品是包而参考是鞋，仍生成包，不把包变成鞋。参考中的背景物体和道具不作为待匹配的目标商品。
同品类有多件候选时优先选择展示完整、细节清晰的商品。
商品的类别、款式、颜色、结构、长宽比例和实际长度均以商品来源组为准；根据目标商品合理适配参考展示方式，不为了匹配参考改变商品设计或将短裙拉成长裙。

【商品来源：商品来源组】
目标商品：按上述通用品类匹配规则自动选择。
商品来源组可能是随拍、平铺、单品或模特穿着照片。
识别并提取目标商品，保留它的颜色、版型、比例、图案、Logo、结构及可见细节。
商品来源组中的人物、背景、姿势、光影和其他搭配品不作为输出内容。
对于遮挡或不可见的部位，不添加未经商品图支持的明显设计；优先采用能够展示已知设计的角度。

【展示参考：展示参考】
先判断展示参考实际采用的是平铺、悬浮、立体撑起还是3D渲染，再明确采用这一展示形态，不混用不同形态。
商品来源组决定商品设计，展示参考决定空间形态。保留商品版型与实际尺寸比例，不等于照搬商品来源照片中被压扁的轮廓、摆放姿态或透视。
参考其商品朝向、机位、透视、构图、占比、留白，以及背景颜色、材质和环境。
参考其光源方向、光线软硬、明暗层次、接触阴影、投影、整体色调、对比度和视觉质感。
展示参考为立体撑起时，以不可见的内部支撑呈现商品自然撑开的三维体积；支撑本身不出现在画面中。
参照其前后层次、侧面厚度、曲面转折、开口的透视与内壁纵深，以及曲面上的明暗渐变、遮蔽阴影和接触关系，适配到目标商品已有结构。
对中空服装，让原有的躯干或肢体容纳区域自然撑开，形成有厚度的空间体积；原有开口保持合理的前后边缘和内部阴影。不能只在扁平轮廓上增加褶皱或投影来代替立体形态。
褶皱应随面料材质、撑起形态和重力自然形成，不为了体积感改变商品宽窄、长度、剪裁、结构或复制参考商品的设计。
展示参考为平铺时，保持自然平铺与面料厚度，不强制撑成中空立体形态；悬浮也不自动意味着内部撑起，依参考实际形态判断。
参考图中有人时，仅借用摄影效果，将服装呈现为无人穿着的商品展示形态，不保留人体。

【最终结果】
输出一张目标商品展示图，不出现人物、人体或可见人体模型。
商品设计以商品来源组为准，展示与摄影效果以展示参考为准。
借用参考图的环境色与光照效果，同时保持商品自身颜色可辨识。
不添加参考图中的品牌文字、水印或无关商品。
""";
        else
        {
            // For model tasks, a style reference's template replaces the argument. Replication
            // with restyled accessories then overrides both.
            template = job.PhotoStyleReference?.Template ?? template;
            if (!product && job.ImageReplicatePose && job.ImageAccessorySource == ModelPhotoAccessorySource.Restyle)
                template = SameStyleRestyling.Template;
        }
        // Only model templates are validated.
        if (!product) Stage("template", () => ModelPhotoPromptRenderer.ValidateTemplate(template));
        Stage("source_roles", () =>
        {
            if (!roles.IsValid)
                throw new VideoStudioException("人物、服装或摄影参考尚未完整，请重新选择。",
                    "ModelPhotoRolesInvalid");
        });
        // Stays null when no face locator exists, when detection throws, or when identity does not
        // come from the outfit image.
        bool? outfitHasPerson = null;
        if (!product && roles.IdentitySource == ModelPhotoIdentitySource.Outfit && HeadCrop.Faces is { } faces)
        {
            try { outfitHasPerson = faces.Locate(paths[roles.OutfitIdentityIndex]).Count > 0; }
            catch { outfitHasPerson = null; }
        }
        // Director single pass and style execution both need creative version 1 and a job with no
        // submitted shots or outputs. They differ only in whether a style reference exists, so at
        // most one is true.
        var directorSinglePass = job.PhotoCreativeVersion == 1
            && job.PhotoStyleReference == null
            && job.ImageShotTaskIds.Count == 0
            && job.ImageOutputPaths.Count == 0;
        var styleExecution = job.PhotoCreativeVersion == 1
            && job.PhotoStyleReference != null
            && job.ImageShotTaskIds.Count == 0
            && job.ImageOutputPaths.Count == 0;
        // Many version fields are set only for fresh jobs with no shot task ids and no output
        // paths, so resumed jobs keep 0. CreativeOutputContractVersion is 7 without a style
        // reference, 6 with one, and 0 outside creative mode.
        var spec = new ModelPhotoGenerationSpec
        {
            CaptureMode = job.PhotoCaptureMode,
            IdentitySource = job.ImageIdentitySource.GetValueOrDefault(),
            ReferenceStyle = job.PhotoStyleReference,
            RandomIdentityEnglish = job.RandomIdentityEnglish,
            RandomIdentitySummary = job.RandomIdentitySummary,
            PhotoCreativeVersion = job.PhotoCreativeVersion,
            CreativeOptions = job.PhotoCreativeVersion == 1 ? job.PhotoCreativeOptions?.Snapshot() : null,
            ReferenceStyleInferenceVersion = job.PhotoCreativeVersion == 1
                && (job.PhotoStyleReference == null || styleExecution) ? 1 : 0,
            StyleExecutionVersion = styleExecution ? 1 : 0,
            CreativeOutputContractVersion = job.PhotoCreativeVersion == 1 ? job.PhotoStyleReference == null ? 7 : 6 : 0,
            PreferLibraryActions = preferLibraryActions,
            LibraryActionMatchCount = libraryActionMatchCount,
            ActionLibraryCategory = actionLibraryCategory,
            AllowGarmentOnlyIdentity = !product,
            OutfitHasPerson = job.ImageGenerationContractVersion >= 2 ? null : outfitHasPerson,
            SourceContractVersion = !product && (job.ImageGenerationContractVersion >= 2 || job.PhotoCreativeVersion == 1) ? 11 : 0,
            WorkDirectory = job.WorkDirectory ?? Path.Combine(AppPaths.JobsDirectory, job.Id),
            DirectorSinglePassVersion = directorSinglePass ? 1 : 0,
            DirectorIdentityFallbackVersion = directorSinglePass ? 3 : 0,
            WatermarkOutputPolicyVersion = directorSinglePass ? 3 : 0,
            PhotoPromptConflictFixVersion = directorSinglePass ? 1 : 0,
            TaskId = job.Id,
            Count = job.ImageGenerationCount,
            OutfitIdentityIndex = job.ImageOutfitIdentityIndex,
            TemplateName = product
                ? (job.ProductPhotoFlatLayOnly ? "product_flat_lay_v1" : "product_photo_v1")
                : job.ImageReplicatePose ? "model_photo_replicate_v2" : "model_photo_create_v2",
            Replicate = job.ImageReplicatePose,
            Template = template,
            FinalPromptPreparationVersion = !product && job.ImageReplicatePose
                && job.ImageShotTaskIds.Count == 0 && job.ImageOutputPaths.Count == 0 ? 1 : 0,
            AccessorySource = product ? ModelPhotoAccessorySource.Legacy : job.ImageAccessorySource,
            RestylingMotionVersion = !product && job.ImageReplicatePose && job.ImageAccessorySource == ModelPhotoAccessorySource.Restyle
                && job.ImageShotTaskIds.Count == 0 && job.ImageOutputPaths.Count == 0 ? 1 : 0,
            ProductAnalysisVersion = product && job.ImageShotTaskIds.Count == 0 && job.ImageOutputPaths.Count == 0 ? 1 : 0,
            NewPoseAnalysisVersion = !product && !job.ImageReplicatePose && job.ImageShotTaskIds.Count == 0
                && job.ImageOutputPaths.Count == 0 ? 5 : 0,
            ReplicationAnalysisVersion = !product && job.ImageReplicatePose && job.ImageShotTaskIds.Count == 0
                && job.ImageOutputPaths.Count == 0 ? 1 : 0,
            TemplateHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(template))),
            AspectRatio = aspect,
            Framing = job.ImageFraming.GetValueOrDefault(),
            FramingPlan = [.. job.ImageFramingPlan],
            Resolution = job.ImageResolution,
            Model = model
        };
        // Example: BodyCount 1, StyleCount 2, IdentityCount 1, OutfitProductIndex 0 gives index 0
        // garment, 1 and 2 photography, 3 identity, 4 outfit. Index 5 is selected_accessory if
        // AccessoryProductIndices contains 1, else detail. Product offsets count from the start of
        // the product block.
        for (var i = 0; i < paths.Count; i++)
        {
            var role = i < roles.BodyCount ? "garment"
              : i < roles.BodyCount + roles.StyleCount ? "photography"
              : i < roles.BodyCount + roles.StyleCount + roles.IdentityCount ? "identity"
              : i == roles.BodyCount + roles.StyleCount + roles.IdentityCount + roles.OutfitProductIndex ? "outfit"
              : roles.AccessoryProductIndices.Contains(i - roles.BodyCount - roles.StyleCount - roles.IdentityCount) ? "selected_accessory"
              : "detail";
            // This hash is what the saved-task check later compares against.
            spec.Assets.Add(new ModelPhotoAsset(paths[i], HashFile(paths[i]), role));
        }
        // Head crops for outfit or photography identity are prepared only for fresh model jobs
        // under contract 2 or style execution.
        if (!product && (job.ImageGenerationContractVersion >= 2 || spec.StyleExecutionVersion == 1)
            && (roles.IdentitySource is ModelPhotoIdentitySource.Outfit or ModelPhotoIdentitySource.Photography)
            && job.ImageShotTaskIds.Count == 0 && job.ImageOutputPaths.Count == 0)
        {
            var identityDirectory = Path.Combine(job.WorkDirectory
                ?? Path.Combine(AppPaths.JobsDirectory, job.Id), "identity-reference");
            // Distinct identity indices across shots 1 to Count, so each source image is cropped
            // once. Folders are named by the 1-based index.
            foreach (var identityIndex in Enumerable.Range(1, spec.Count)
                .Select(shot => SelectShotIdentityIndex(spec, roles, shot))
                .Distinct().Order())
            {
                // Under style execution, evidence is recorded even when no crop is found; a head
                // is added only when a crop exists.
                if (spec.StyleExecutionVersion == 1)
                {
                    var evidence = ReplicationIdentityCrop.PrepareEvidence(spec.Assets[identityIndex],
                        identityIndex, Path.Combine(identityDirectory, $"source-{identityIndex + 1}"));
                    (spec.IdentityCropEvidence ??= []).Add(evidence);
                    if (evidence.Crop is { } lockedCrop)
                        spec.IdentityHeads.Add(new ModelPhotoIdentityHead(identityIndex, lockedCrop));
                }
                else if (ReplicationIdentityCrop.Prepare(spec.Assets[identityIndex],
                    Path.Combine(identityDirectory, $"source-{identityIndex + 1}")) is { } lockedCrop)
                    spec.IdentityHeads.Add(new ModelPhotoIdentityHead(identityIndex, lockedCrop));
            }
        }
        else if (spec.Replicate && !product && roles.IdentitySource == ModelPhotoIdentitySource.Outfit
            && job.ImageShotTaskIds.Count == 0 && job.ImageOutputPaths.Count == 0)
        {
            var identityDirectory = Path.Combine(job.WorkDirectory
                ?? Path.Combine(AppPaths.JobsDirectory, job.Id), "identity-reference");
            spec.IdentityCrop = ReplicationIdentityCrop.Prepare(
                spec.Assets[roles.OutfitIdentityIndex], identityDirectory);
        }
        // Specified identity gets crops only with a style brief that has content or with
        // replication, and under contract 2 or style execution.
        if (!product && roles.IdentitySource == ModelPhotoIdentitySource.Specified
            && ((spec.ReferenceStyle?.StyleBrief?.HasContent is true || spec.Replicate)
                && (job.ImageGenerationContractVersion >= 2 || spec.StyleExecutionVersion == 1))
            && job.ImageShotTaskIds.Count == 0 && job.ImageOutputPaths.Count == 0)
        {
            var identityDirectory = Path.Combine(job.WorkDirectory
                ?? Path.Combine(AppPaths.JobsDirectory, job.Id), "identity-reference");
            foreach (var identityIndex in Enumerable.Range(1, spec.Count)
                .Select(shot => SelectShotIdentityIndex(spec, roles, shot))
                .Distinct().Order())
            {
                var asset = spec.Assets[identityIndex];
                var evidence = ReplicationIdentityCrop.PrepareEvidence(asset, identityIndex,
                    Path.Combine(identityDirectory, $"source-{identityIndex + 1}"));
                (spec.IdentityCropEvidence ??= []).Add(evidence);
                // A crop becomes a head only when replicating, when the image holds more than one
                // face, or when the face is small.
                if (evidence.Crop is { } lockedCrop && (spec.Replicate || evidence.FaceCount > 1
                    || FaceIsSmall(asset.Path, evidence.Face)))
                    spec.IdentityHeads.Add(new ModelPhotoIdentityHead(identityIndex, lockedCrop));
            }
        }
        // Fixed-action files are copied as slot-N with their original extension, overwriting
        // earlier copies. Each is recorded as shot N and not library matched, the form the
        // saved-task check reads.
        if (fixedActionIds.Any(id => id.Length > 0)) Stage("fixed_actions", () =>
        {
            var actionDirectory = Path.Combine(job.WorkDirectory
                ?? Path.Combine(AppPaths.JobsDirectory, job.Id), "fixed-actions");
            Directory.CreateDirectory(actionDirectory);
            for (var slot = 0; slot < fixedActionIds.Count; slot++)
            {
                if (fixedActionIds[slot].Length == 0) continue;
                // An id that resolved earlier can still lack a file, which throws here.
                var source = PhotoFixedActionCatalog.ResolveAssetPath(fixedActionIds[slot])
                    ?? throw new VideoStudioException("固定动作白模文件缺失，请重新选择。", "PhotoFixedActionMissing");
                var copied = Path.Combine(actionDirectory, $"slot-{slot + 1}{Path.GetExtension(source)}");
                File.Copy(source, copied, true);
                spec.FixedActionRefs.Add(new PhotoFixedAction(slot + 1, fixedActionIds[slot],
                    new ModelPhotoAsset(copied, HashFile(copied), "action_reference"), false));
            }
        });
        // Background references are used only for replication and are stored apart from Assets.
        if (spec.Replicate && job.PhotoBackgroundPaths.Count > 0) Stage("background_refs", () =>
        {
            var backgroundDirectory = Path.Combine(job.WorkDirectory
                ?? Path.Combine(AppPaths.JobsDirectory, job.Id), "backgrounds");
            Directory.CreateDirectory(backgroundDirectory); // 背景只是复刻场景参考，不占输入图槽位。
            for (var b = 0; b < job.PhotoBackgroundPaths.Count; b++)
            {
                var source = job.PhotoBackgroundPaths[b];
                if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                    throw new VideoStudioException("背景参考已不存在，请重新选择背景。", "PhotoBackgroundMissing");
                // The copy is skipped when the validated plate already is the target path. Paths
                // are compared case-insensitively on Windows.
                var canonical = StyleReferenceFaceBlur.ValidateBackgroundPlate(source, backgroundDirectory);
                var copied = Path.Combine(backgroundDirectory, $"background-{b + 1}{Path.GetExtension(canonical)}");
                if (!string.Equals(Path.GetFullPath(canonical), Path.GetFullPath(copied),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    File.Copy(canonical, copied, true);
                spec.BackgroundRefs.Add(new ModelPhotoAsset(copied, HashFile(copied), "background_reference"));
            }
        });
        // Creative options are validated last, after assets, heads and references are all on the
        // spec.
        if (spec.PhotoCreativeVersion == 1) Stage("creative_options", () =>
            PhotoCreativeValidator.ValidateOptions(spec, roles));
        // The spec is written back to the job so the next call takes the saved-task path.
        job.ImageGenerationSpec = spec;
        return spec;
    }

    /// <summary>
    /// A face counts as small when its height is under a quarter of the image height, e.g. 400 of
    /// 2000 pixels gives 0.2. No face, a failed decode or a zero height returns false.
    /// </summary>
    private static bool FaceIsSmall(string path, FaceBox? face)
    {
        if (!face.HasValue) return false;
        try
        {
            using var bitmap = SKBitmap.Decode(path);
            return bitmap is { Height: > 0 } && (face.Value.Bottom - face.Value.Top) / (double)bitmap.Height < 0.25;
        }
        catch { return false; }
    }
    /// <summary>
    /// With a current validation log the check is handed to it under the stage name; otherwise it
    /// runs directly.
    /// </summary>
    internal static void Stage(string stage, Action check)
    {
        if (ImageValidationLog.Current is { } log) log.Check(stage, check);
        else check();
    }
}
