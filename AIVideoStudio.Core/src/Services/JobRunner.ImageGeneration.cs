/*
 * Runs an image-generation job for model photos or product display shots. Client-shoot jobs go
 * down their own path; every other job drives a cloud-billed ImageShotGenerator. On the main path
 * the method registers the job with the cloud and fetches analysis options, then resolves identity
 * and image roles. It builds an optional generation spec and an ImageShotPlan, awaits the
 * generator and folds its result into the job record. Generator callbacks change that shared
 * record under one lock and persist it, so task ids, status text and authorization flags are saved
 * as they arrive. Shots already on disk are skipped, so a rerun only fills the missing ones.
 */
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    /// <summary>
    /// Product display prompt. It becomes the spec template for product-mode jobs only when the
    /// job's ImageGenerationSpec has no template of its own. It asks for the target product to be
    /// picked from the source group by category, borrowing only presentation and photography from
    /// the display reference.
    /// </summary>
    private const string ProductDisplayFallbackTemplate =
        "根据商品来源组中的目标商品，生成一张采用展示参考展示方式与摄影效果的商品展示图。\r\n\r\n" +
        "【目标商品自动选择】\r\n" +
        "先识别商品来源组中的商品品类，以及展示参考展示的是单件商品还是整套组合。\r\n" +
        "按用途和商品大类先匹配，再匹配细类；款式、材质或颜色不同不代表大类不同。\r\n" +
        "服装首先区分上装、下装、连体服装和整套组合。例如参考是裤子而产品图有外套和牛仔裤，选择牛仔裤，不选择外套；参考是上衣而产品图有上衣和裙子，选择上衣。\r\n" +
        "其他商品采用相同原则，例如运动鞋与皮鞋都属于鞋类，手提包与背包都属于包类。同一大类有多个候选时再优先匹配细类。\r\n" +
        "展示参考展示单件商品时，优先从商品来源组中选择同大类商品，不按面积大小或显眼程度跳过同大类商品。\r\n" +
        "展示参考展示整套组合时，从商品来源组中选择对应的服装组合；上装与下装组合应保留商品来源组中上装与下装各自的商品类别，不把裙子变成裤子。\r\n" +
        "商品来源组没有与展示参考匹配的品类或组合时，选择商品来源组中最主要、展示最清晰的商品，仅借用展示参考的展示方式、机位、光影、色调和背景。\r\n" +
        "例如产品是包而参考是鞋，仍生成包，不把包变成鞋。参考中的背景物体和道具不作为待匹配的目标商品。\r\n" +
        "同品类有多件候选时优先选择展示完整、细节清晰的商品。\r\n" +
        "商品的类别、款式、颜色、结构、长宽比例和实际长度均以商品来源组为准；根据目标商品合理适配参考展示方式，不为了匹配参考改变商品设计或将短裙拉成长裙。\r\n\r\n" +
        "【商品来源：商品来源组】\r\n" +
        "目标商品：按上述通用品类匹配规则自动选择。\r\n" +
        "商品来源组可能是随拍、平铺、单品或模特穿着照片。\r\n" +
        "识别并提取目标商品，保留它的颜色、版型、比例、图案、Logo、结构及可见细节。\r\n" +
        "商品来源组中的人物、背景、姿势、光影和其他搭配品不作为输出内容。\r\n" +
        "对于遮挡或不可见的部位，不添加未经商品图支持的明显设计；优先采用能够展示已知设计的角度。\r\n\r\n" +
        "【展示参考：展示参考】\r\n" +
        "先判断展示参考实际采用的是平铺、悬浮、立体撑起还是3D渲染，再明确采用这一展示形态，不混用不同形态。\r\n" +
        "商品来源组决定商品设计，展示参考决定空间形态。保留商品版型与实际尺寸比例，不等于照搬商品来源照片中被压扁的轮廓、摆放姿态或透视。\r\n" +
        "参考其商品朝向、机位、透视、构图、占比、留白，以及背景颜色、材质和环境。\r\n" +
        "参考其光源方向、光线软硬、明暗层次、接触阴影、投影、整体色调、对比度和视觉质感。\r\n" +
        "展示参考为立体撑起时，以不可见的内部支撑呈现商品自然撑开的三维体积；支撑本身不出现在画面中。\r\n" +
        "参照其前后层次、侧面厚度、曲面转折、开口的透视与内壁纵深，以及曲面上的明暗渐变、遮蔽阴影和接触关系，适配到目标商品已有结构。\r\n" +
        "对中空服装，让原有的躯干或肢体容纳区域自然撑开，形成有厚度的空间体积；原有开口保持合理的前后边缘和内部阴影。不能只在扁平轮廓上增加褶皱或投影来代替立体形态。\r\n" +
        "褶皱应随面料材质、撑起形态和重力自然形成，不为了体积感改变商品宽窄、长度、剪裁、结构或复制参考商品的设计。\r\n" +
        "展示参考为平铺时，保持自然平铺与面料厚度，不强制撑成中空立体形态；悬浮也不自动意味着内部撑起，依参考实际形态判断。\r\n" +
        "参考图中有人时，仅借用摄影效果，将服装呈现为无人穿着的商品展示形态，不保留人体。\r\n\r\n" +
        "【最终结果】\r\n" +
        "输出一张目标商品展示图，不出现人物、人体或可见人体模型。\r\n" +
        "商品设计以商品来源组为准，展示与摄影效果以展示参考为准。\r\n" +
        "借用参考图的环境色与光照效果，同时保持商品自身颜色可辨识。\r\n" +
        "不添加参考图中的品牌文字、水印或无关商品。";

    /// <summary>
    /// Replicate prompt with three numbered image slots. It is used only when there is no spec
    /// template and the cloud options return no replicate template.
    /// </summary>
    private const string ReplicateFallbackTemplate =
        "【三组参考图】\r\n" +
        "@image1 = 商品：这一整套穿搭（衣服 / 裤子 / 鞋子 / 包 / 配饰）与身体比例。\r\n" +
        "@image2 = 底片：**这张就是要复刻的那一张照片** —— 场景、背景、地面、光线、机位、镜头方向、\r\n" +
        "          焦段、构图、姿势、头与视线、表情、戴着的配饰、手里拿的道具，全部照它。\r\n" +
        "@image3 = 身份：最终人物的脸、五官、脸型、发型、发色。\r\n\r\n" +
        "【成图】\r\n" +
        "把 @image2 里那个人**换成 @image3 本人**、**身上的衣服**换成 @image1 那一整套，\r\n" +
        "**连身体比例一起换**（成图里的穿搭、身材比例、鞋子都以 @image1 为准），\r\n" +
        "其余一切照 @image2 原样：同一个位置、同一个姿势、同一套光、同一个机位与镜头、同一处背景、\r\n" +
        "同样的配饰与道具 —— 成图看起来就是\"同一场拍摄里换人换装重拍的那一张\"。\r\n\r\n" +
        "【背景与衣服的归属】\r\n" +
        "成图的场景、背景、墙面、地面、光线、色调、机位与构图全部来自**本张动作口径里点名的那张底片**；\r\n" +
        "底片里那个人身上原本那套衣服在这里用不上，成图的人穿的是 @image1 那一整套（含身材比例与鞋子）。\r\n\r\n" +
        "【姿态逐项照 @image2】\r\n" +
        "身体方向、肩线、重心、腰胯关系、手臂与手（拿着什么、放在哪里）、腿部关系、头部方向、视线、表情，\r\n" +
        "一项一项与它对齐。\r\n\r\n" +
        "【腿与脚要特别对齐】\r\n" +
        "两只脚的位置、两只脚分开的宽度、脚尖朝哪一边、膝盖是直还是弯、重心压在哪只脚上 —— 照它。\r\n" +
        "底片是并脚站着的，成图就并脚站着；底片是一只脚在前的跨步，成图才跨步。\r\n" +
        "走路 / 抬脚这类动作只在底片本身就是那个动作时出现。\r\n" +
        "@image1 里那个人自己怎么站、手放在哪里，与成图无关 —— 它只提供衣服与形体比例。\r\n\r\n" +
        "【范围】\r\n" +
        "@image1 是全身，成图就拍到腿与鞋子（@image2 是半身时，把画面往外放宽到能看见腿脚）；\r\n" +
        "@image1 是半身，就按它的范围取。\r\n\r\n" +
        "【配饰与道具】\r\n" +
        "@image2 里戴着的（帽子 / 墨镜 / 耳饰 / 包）与手里拿着的（杯子 / 伞 / 花这类），\r\n" +
        "成图里照它带着，位置与拿法一致。";

    /// <summary>
    /// The outcome's first flag is true only when every shot succeeds, or in prepareOnly mode. With
    /// prepareOnly the plan still goes through the generator, but no result directory is resolved
    /// and the job returns to Draft.
    /// </summary>
    private async Task<JobExecutionOutcome> RunImageGenerationAsync(JobRecord job, bool prepareOnly, CancellationToken cancellationToken)
    {
        // Client shoots run shoot, tone harmonization and photo finishing in that order, and
        // return the shoot's own outcome.
        if (job.ClientShoot != null)
        {
            var clientOutcome = await RunClientShootAsync(job, job.ClientShoot, cancellationToken).ConfigureAwait(false);
            await HarmonizeClientShootToneAsync(job, cancellationToken).ConfigureAwait(false);
            await FinishPhotosAsync(job, cancellationToken).ConfigureAwait(false);
            // The finish summary is appended only when finishing is enabled, matching the append
            // at the end of the main path.
            if (job.PhotoFinish is { Enabled: true })
                job.StatusDetail += FinishSummary(job);
            return clientOutcome;
        }
        var imageWorkDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
        // The log is disposed on every exit, including the exceptions thrown below.
        using var replayLog = new ImageValidationLog(
            imageWorkDirectory, message => _logger.Write(message));
        // This check runs before any status change, so a job without billing fails with its
        // previous state untouched.
        if (_billing == null)
            throw new VideoStudioException(
                "生成模特照需要登录云端账号（Key 与线路由云端下发）。请先到「设置」登录。",
                "ImageTaskNeedsBilling");
        job.Status = JobStatus.Uploading;
        job.StatusDetail = "正在准备素材（模特照）…";
        Notify(job);
        Persist();

        // 先把本机的图片任务登记给云端；失败就在这里停止。
        var current = _currentSettings();
        // Only the cloud billing client registers the job; other billing types go straight to
        // fetching analysis options. A rejected report stops the job before any charged
        // generation.
        if (_billing is CloudBillingClient)
        {
            var accepted = await new CloudJobClient(_http, message => _logger.Write(message))
                .ReportAsync(
                    current.CloudBaseUrl,
                    current.CloudSubaccountToken,
                    CloudJobSnapshotFactory.FromRecord(
                        job,
                        "上传素材",
                        current.CloudBaseUrl),
                    cancellationToken).ConfigureAwait(false);
            if (!accepted)
                throw new VideoStudioException(
                    "图片任务信息同步失败，请重试；尚未开始收费生成。",
                    "ImageTaskRegistrationFailed");
        }

        // 分析选项由云端下发，本机不持有任何分析 Key/线路.
        var analysisOptions = await new CloudBillingClient(_http, _currentSettings, message => _logger.Write(message))
            .GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);

        var workDir = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);

        // Director single pass means creative version 1 with no style reference. Analysis is
        // skipped when the spec already holds a creative plan, or when a version 1 single-pass
        // spec has a saved response.json, so a rerun does not repeat the analysis.
        var directorSinglePass = job.PhotoCreativeVersion == 1 && job.PhotoStyleReference == null;
        var skipAnalysis = directorSinglePass &&
            (job.ImageGenerationSpec?.CreativePlan != null ||
             job.ImageGenerationSpec is { DirectorSinglePassVersion: 1 } &&
             File.Exists(Path.Combine(workDir, "photo-creative", "director-single-pass", "response.json")));
        // A null option leaves the pose source null below, so the plan gets no analysis source.
        var analysisOption = skipAnalysis ? null : analysisOptions.ResolveForImage(directorSinglePass, current.AnalysisOptionId);

        // The clamped count drives the pose user text, the existing-output scan and the final
        // success test.
        var count = AIVideoStudio.Core.Services.ImageShotRequest.ClampCount(job.ImageGenerationCount);

        // The pose source carries the chosen provider plus failover candidates derived from that
        // option.
        ImagePoseSource? pose = analysisOption == null ? null : new ImagePoseSource(
            analysisOption.ProviderId, analysisOption.ModelId, analysisOption.BaseUrl,
            ImagePosePlan.FindCloudTemplate(analysisOptions),
            ImagePosePlan.BuildUserText(count),
            ToPoseSources(analysisOptions.FailoverCandidates(analysisOption, false, null)));

        // appearance is the identity image handed to roles and ordering; preserving the reference
        // portrait sends none.
        var appearance = job.ImagePreserveReferencePortrait ? null : job.AppearanceImagePath;
        var isProduct = job.PhotoCaptureMode == PhotoCaptureMode.Product;
        // Product mode and creative version 1 force contract v2 whatever the stored version is.
        // Under v2, a Photography source preserves the reference portrait. A Specified source
        // passes the appearance image, except in product mode; any other source sends no identity
        // image.
        var contractV2 = job.ImageGenerationContractVersion >= 2 || isProduct || job.PhotoCreativeVersion == 1;
        if (contractV2)
        {
            job.ImagePreserveReferencePortrait = job.ImageIdentitySource == ModelPhotoIdentitySource.Photography;
            appearance = !isProduct && job.ImageIdentitySource == ModelPhotoIdentitySource.Specified
                ? job.AppearanceImagePath
                : null;
        }
        // Clearing these keeps the persisted record in line with portrait mode, so a later run
        // cannot pick up a stale identity image.
        if (job.ImagePreserveReferencePortrait)
        {
            job.AppearanceImagePath = null;
            job.IdentityFromModelImage = false;
        }
        // Null in prepare-only mode; it feeds both the existing-output lookup and the plan.
        var resultDirectory = prepareOnly ? null : ResolveImageOutputDirectory(job);

        // 没有形象图时，从模特图裁出头部特写当身份参考（原图不动）.
        if (!contractV2 && !job.ImagePreserveReferencePortrait &&
            string.IsNullOrWhiteSpace(appearance) && job.OutfitImagePaths.Count > 0)
        {
            // Only legacy-contract jobs reach this step. FromModelImage set means no head crop was
            // found, so the whole first outfit image stands in as the identity image.
            var face = HeadCrop.ResolveFaceReference(job.OutfitImagePaths[0], workDir, message => _logger.Write(message));
            appearance = face.Path;
            job.IdentityFromModelImage = face.FromModelImage;
            if (!string.IsNullOrWhiteSpace(appearance))
            {
                // The chosen face is stored on the job, so later runs reuse it instead of cropping
                // again.
                job.AppearanceImagePath = appearance;
                _logger.Write(face.FromModelImage
                    ? $"任务 {job.Id}（模特照）：没传形象图，也没裁出头部特写 —— 直接用模特图本身当身份参考 → {appearance}"
                    : $"任务 {job.Id}（模特照）：没传形象图，已用模特图的头部特写当身份参考 → {appearance}");
            }
            else
            {
                // appearance stays blank here, so roles count zero identity images.
                _logger.Write($"任务 {job.Id}（模特照）：没传形象图，模特图也读不出来（按无身份图处理）。");
            }
        }

        // True only for a stored contract version of 2 or more with a client shoot that has an
        // identity-reference group holding at least one existing file. The result feeds only
        // sharedIdentity.
        var hasIdentityGroups = job.ImageGenerationContractVersion >= 2 &&
            job.ClientShoot is { } identityShoot &&
            (identityShoot.InputGroups ?? new List<ClientShootInputGroup>()).Any(group =>
                group.Label.StartsWith("身份参考", StringComparison.OrdinalIgnoreCase) &&
                (group.Paths ?? new List<string>()).Any(File.Exists));

        // The identity count is 1 only when an appearance path exists; the with-expression then
        // overrides fields from the job.
        var roles = ImagePromptMaster.Resolve(
            job.OutfitImagePaths.Count,
            job.StyleReferenceImagePaths.Count,
            !string.IsNullOrWhiteSpace(appearance) ? 1 : 0,
            job.ProductImagePaths.Count,
            job.IdentityFromModelImage);
        // OutfitProductIndex falls back to -1 outside contract v2, or when the job has no index.
        roles = roles with {
        PreserveReferencePortrait = job.ImagePreserveReferencePortrait,
        ContractVersion = contractV2 ? 2 : 0,
        CaptureMode = job.PhotoCaptureMode,
        IdentitySource = job.ImageIdentitySource ?? roles.IdentitySource,
        OutfitIdentityIndex = job.ImageOutfitIdentityIndex,
        OutfitProductIndex = contractV2 ? job.ImageOutfitProductIndex ?? -1 : -1,
        AccessoryProductIndices = job.SelectedAccessoryProductIndices };

        // Send paths are used only when they pair one-to-one with the style references; otherwise
        // the plain identity paths are used.
        var identityPaths = job.StyleReferenceIdentitySendPaths.Count == job.StyleReferenceImagePaths.Count
            ? job.StyleReferenceIdentitySendPaths
            : job.StyleReferenceIdentityPaths;
        // In replicate mode with a non-Specified identity source, per-reference or photography
        // identity images replace the style images. They do so only when the counts match, so each
        // still lines up with its style reference.
        var styleImages = job.ImageReplicatePose &&
            job.ImageIdentitySource != ModelPhotoIdentitySource.Specified &&
            (job.ImageIdentityPerReference || job.ImageIdentitySource == ModelPhotoIdentitySource.Photography) &&
            identityPaths.Count == job.StyleReferenceImagePaths.Count
            ? identityPaths
            : job.StyleReferenceImagePaths;
        // OrderImages fixes the order of the image groups; the spec, the plan and the counts in
        // roles all use this list.
        var images = ImagePromptMaster.OrderImages(job.OutfitImagePaths, styleImages, appearance, job.ProductImagePaths);

        // A version 1 single-pass spec with a non-empty model name overrides the configured shot
        // model.
        var modelId = job.ImageGenerationSpec is { DirectorSinglePassVersion: 1, Model: { Length: > 0 } specModel }
            ? specModel
            : ResolveModelId("aiimage-shot");

        job.Status = JobStatus.Running;
        job.StatusDetail = prepareOnly
            ? $"正在准备 {count} 张图片提示词…"
            : isProduct
                ? $"正在生成 {count} 张商品展示图…"
                : $"正在生成 {count} 张模特照…";
        Notify(job);
        Persist();

        // Replicate jobs ignore the user aspect override. When no ratio remains it is read from
        // the first style reference, which can still leave it null.
        var replicatePose = job.ImageReplicatePose && job.PhotoCaptureMode != PhotoCaptureMode.Product;
        var aspectRatio = replicatePose ? null : job.AspectRatioOverride;
        if (string.IsNullOrWhiteSpace(aspectRatio))
            aspectRatio = ImageAspect.ResolveFromImage(job.StyleReferenceImagePaths.FirstOrDefault(), message => _logger.Write(message));

        ModelPhotoGenerationSpec? generationSpec = null;
        // The template comes from the stored spec first, then the product fallback, then the
        // renderer's choice from the cloud options. Prepare may change the aspect ratio, and it
        // receives the job, so the record is persisted afterwards.
        if (contractV2)
        {
            var specTemplate = job.ImageGenerationSpec?.Template ??
                (isProduct
                    ? ProductDisplayFallbackTemplate
                    : ModelPhotoPromptRenderer.ResolveTemplate(analysisOptions, job.ImageReplicatePose));
            generationSpec = ModelPhotoSpecFactory.Prepare(job, images, roles, specTemplate, aspectRatio, modelId);
            aspectRatio = generationSpec.AspectRatio;
            Persist();
        }

        // A failed fast replicate preparation is fatal only for a non-product replicate job with
        // no outputs and no recorded validation prompts. In every other case generation continues
        // on the normal path.
        if (generationSpec != null && !prepareOnly && count > 0)
        {
            var fastPrepared = await TryPrepareFastReplicateAsync(
                job, generationSpec, roles, images, appearance, workDir, cancellationToken).ConfigureAwait(false);
            if (!fastPrepared && job.ImageReplicatePose &&
                job.PhotoCaptureMode != PhotoCaptureMode.Product &&
                job.ImageOutputPaths.Count == 0 &&
                generationSpec.RecordedValidationPrompts.Count == 0)
            {
                _logger.Write("复刻快路准备失败，已停止本次提交（不再回退旧中文模板）。");
                throw new VideoStudioException("复刻准备失败，本次没有提交任何图片，请重试。", "ReplicateFastPathFailed");
            }
        }

        // The 2K and 9:16 defaults appear only in this log text; the plan receives the raw values.
        _logger.Write(
            $"任务 {job.Id}（模特照）：{count} 张，参考图 {images.Count} 张" +
            $"（模特图 {roles.BodyCount} / 参考模特图 {roles.StyleCount} / 形象图 {roles.IdentityCount}" +
            (roles.ProductCount > 0 ? $" / 平铺产品图 {roles.ProductCount}" : string.Empty) +
            "），模型=" + modelId +
            "，档位=" + (job.ImageResolution ?? "2K") +
            "，画幅=" + (aspectRatio ?? "9:16") +
            (string.IsNullOrWhiteSpace(job.AspectRatioOverride)
                ? "（整批画幅：逐张按本张那张底片取，这是读不出时的回退值）"
                : "（用户指定：每一张都用它）"));

        // Creative generation is on only for a creative version 1 spec that carries creative
        // options.
        var generator = new ImageShotGenerator(_http, _billing, message => _logger.Write(message))
        {
            ModelId = modelId,
            PhotoLineSet = job.PhotoLineSet,
            EnablePhotoCreativeGeneration =
                generationSpec != null &&
                generationSpec.PhotoCreativeVersion == 1 &&
                generationSpec.CreativeOptions != null,
        };
        // With cloud billing the generator can fetch this job's cloud task ids to recover shots.
        var cloudTasksForRecovery = _billing as CloudBillingClient;
        if (cloudTasksForRecovery != null)
            generator.CloudTaskIdSource = (t, c) => cloudTasksForRecovery.GetCloudTaskIdsAsync(job.Id, t, c);

        // Task ids are backfilled first, so the copy taken into existingTaskIds below is current.
        await BackfillImageTaskIdsAsync(job, count, cancellationToken).ConfigureAwait(false);

        // 已经拿到的图不再重复扣费，只补剩下的.
        var existingOutputs = new Dictionary<int, string>();
        // Shot numbers are 1-based. For example, count 4 with shots 1 and 3 on disk logs "1,3" and
        // reports 2 still to generate.
        for (int shotNo = 1; shotNo <= count; shotNo++)
        {
            var existingPath = ImageShotFiles.FindExisting(workDir, job.ImageOutputPaths, shotNo, resultDirectory);
            if (existingPath != null)
                existingOutputs[shotNo] = existingPath;
        }
        if (existingOutputs.Count > 0)
            _logger.Write(
                $"任务 {job.Id}（模特照）：已经拿到 {existingOutputs.Count} 张（第 {string.Join(",", existingOutputs.Keys.OrderBy(i => i))} 张），" +
                $"本次只补剩下的 {count - existingOutputs.Count} 张，已经有的不再重复扣费。");

        // One lock guards every callback below that changes the job or persists it, so writes from
        // different shots cannot interleave.
        var recordGate = new object();
        var userAspectRatio = !replicatePose && !string.IsNullOrWhiteSpace(job.AspectRatioOverride);
        // Template priority is the spec's template, then the cloud replicate template or the
        // built-in replicate fallback for replicate jobs, then the cloud template for ordinary
        // shots.
        var template = generationSpec?.Template ??
            (job.ImageReplicatePose
                ? ImagePromptMaster.FindReplicateCloudTemplate(analysisOptions) ?? ReplicateFallbackTemplate
                : ImagePromptMaster.FindCloudTemplate(analysisOptions));
        // Product jobs get no pose source unless the spec has a positive product analysis version.
        // A null spec compares false, so it also gives no pose source.
        var planPose = isProduct && !(generationSpec?.ProductAnalysisVersion > 0) ? null : pose;
        // This is a copy, so the callback writing new ids into the job does not alter what the
        // plan was given.
        var existingTaskIds = job.ImageShotTaskIds.Count > 0
            ? new Dictionary<int, string>(job.ImageShotTaskIds)
            : null;
        var accessoryFromReference = !contractV2 && job.ImageAccessoryFromReference;
        // An out-of-range or missing index gives no outfit product path.
        var outfitProductPath = job.ImageOutfitProductIndex is int productIndex &&
            productIndex >= 0 && productIndex < job.ProductImagePaths.Count
            ? job.ProductImagePaths[productIndex]
            : null;
        var preserveComposition = isProduct || job.ImageReplicatePose;
        var textCompanions = contractV2 && !string.IsNullOrWhiteSpace(job.PhotoTextCompanions);
        // Identity is shared across shots only for multi-shot, non-replicate contract-v2 model
        // jobs with a Specified identity and either one identity image or identity groups.
        var sharedIdentity = contractV2 && count > 1 && !job.ImageReplicatePose &&
            job.PhotoCaptureMode == PhotoCaptureMode.Model &&
            job.ImageIdentitySource == ModelPhotoIdentitySource.Specified &&
            (roles.IdentityCount == 1 || hasIdentityGroups);

        var plan = new ImageShotPlan(
            job.Id, roles, images, count, workDir, aspectRatio, job.ImageResolution, modelId, template,
            planPose,
            existingOutputs.Count > 0 ? existingOutputs : null,
            (shotNo, _, taskId) =>
            {
                // Empty task ids are ignored, so an id already recorded for a shot is never
                // cleared.
                if (string.IsNullOrWhiteSpace(taskId)) return;
                lock (recordGate)
                {
                    job.ImageShotTaskIds[shotNo] = taskId;
                    Persist();
                }
            },
            existingTaskIds,
            accessoryFromReference,
            !contractV2 && roles.IdentityCount == 1,
            false,
            false,
            userAspectRatio,
            preserveComposition,
            textCompanions,
            sharedIdentity,
            outfitProductPath,
            // OnMaterialsUploaded hands over the uploaded URLs and paths; the generator records the
            // validation prompts on the spec itself (OnSpecChanged below persists them).
            (uploadedUrls, uploadedPaths) =>
            {
                lock (recordGate)
                {
                    // Only persists the job; the uploaded URLs and paths are not stored here.
                    Persist();
                }
            },
            detail =>
            {
                // Detail is written under the lock, while Notify runs outside it.
                lock (recordGate)
                    job.StatusDetail = detail;
                Notify(job);
            },
            generationSpec,
            () =>
            {
                lock (recordGate)
                    Persist();
            },
            prepareOnly)
        {
            ResultDirectory = resultDirectory,
        };
        // Shots whose authorization an earlier run left unconfirmed are handed back for recovery.
        // Any shot reported unconfirmed flags the whole job and saves it at once.
        plan = plan with { UnconfirmedAuthorizationShots = JobRetryFactory.HasUnconfirmedImageAuthorization(job)
            ? PhotoAuthorizationRecovery.PendingShots(job)
            : Array.Empty<int>(),
        OnAuthorizationUnconfirmed = shotNo =>
        {
            lock (recordGate)
            {
                job.ImageAuthorizationUnconfirmed = true;
                Persist();
            }
        } };

        var result = await generator.GenerateAsync(plan, cancellationToken).ConfigureAwait(false);

        // Prepare-only ends as an error-free Draft with a success outcome, before any result
        // handling.
        if (prepareOnly)
        {
            job.Status = JobStatus.Draft;
            job.ErrorMessage = null;
            job.StatusDetail = "提示词已准备，等待核对；尚未生成图片";
            Notify(job);
            Persist();
            return new JobExecutionOutcome(true, job, false);
        }

        var waitingForResults = result.WaitingForResults;
        // A shot that failed non-terminally but has a task id may still complete upstream, so the
        // submission is marked unconfirmed.
        job.ImageSubmissionUnconfirmed = result.Shots.Any(s =>
            !s.Ok && !s.IsTerminalFailure && !string.IsNullOrWhiteSpace(s.TaskId));
        PhotoAuthorizationRecovery.ApplyOutcome(job, result);
        // Outputs are replaced with this run's successful paths before finishing runs on them.
        job.ImageOutputPaths = result.SucceededPaths.ToList();
        await FinishPhotosAsync(job, cancellationToken).ConfigureAwait(false);

        job.ImageShotSummary = result.Summary;
        // Only a full set counts as success; for example, 3 of 4 shots marks the job Failed.
        job.Status = result.SucceededCount == count ? JobStatus.Succeeded : JobStatus.Failed;
        job.StatusDetail = waitingForResults
            ? "上游还在生成，结果待确认（可续查）：" + result.Summary
            : result.Summary;
        // Pending results or an unconfirmed authorization leave ErrorMessage null; the summary
        // then appears only in the status detail.
        job.ErrorMessage = result.SucceededCount == count || waitingForResults || job.ImageAuthorizationUnconfirmed
            ? null : result.Summary;
        job.StatusDetail += FinishSummary(job);
        _logger.Write(
            $"任务 {job.Id}（模特照）结束：{result.Summary}；" +
            $"分析扣 {result.AnalysisChargedCent} 分 + 出图扣 {result.ChargedCent} 分");
        Notify(job);
        Persist();
        // Partial results return a false outcome even though the successful images are kept.
        return new JobExecutionOutcome(job.Status == JobStatus.Succeeded, job, false);
    }
}
