/*
 * Runs one batch of model-photo generation. It first validates the plan, then uploads the
 * reference images (sharing one URL between files with the same content hash when a generation
 * spec exists). Next it resolves a pose plan through whichever analysis branch the spec's version
 * fields select. After that it either writes a prompt preview and stops, or renders every shot.
 * Shots render in parallel behind a semaphore, with launches spaced by StaggerDelay. When
 * continuity is requested, the first shot renders alone and its image is uploaded as an extra
 * reference for the rest. A billing refusal stops the shots not yet started, while any other
 * failure stays on its own shot.
 */
using AIVideoStudio.Core.Models;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace AIVideoStudio.Core.Services;

public sealed partial class ImageShotGenerator
{
    /// <summary>
    /// Order matters here: recovery returns before any upload, preview mode plans but never uploads
    /// or renders, and the spec's Poses are overwritten with the resolved plan (firing
    /// OnSpecChanged) before either the preview or the rendering starts.
    /// </summary>
    public async Task<ImageShotOutcome> GenerateAsync(ImageShotPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The clamped count, not plan.Count, sizes the aspect array, the shot array and the pose
        // plans requested below.
        var count = ImageShotRequest.ClampCount(plan.Count);
        // A blank CloudModel falls back to the generator's ModelId; a director single-pass spec
        // may replace this with its saved snapshot further down.
        var model = string.IsNullOrWhiteSpace(plan.CloudModel) ? ModelId : plan.CloudModel!.Trim();
        // Preview is only valid for a fresh task: a spec must exist, and nothing may be recovered,
        // already known by task id or already finished.
        if (plan.PrepareOnly
            && (plan.RecoverOnly || plan.GenerationSpec == null
                || plan.KnownTaskIds?.Count > 0 || plan.DoneShots?.Count > 0))
        {
            throw new VideoStudioException(
                "仅提示词准备要求未提交的新图片任务。", "ImagePromptPreviewInvalid");
        }
        // Recovery returns before the validation log, the uploads or any analysis is set up.
        if (plan.RecoverOnly)
        {
            return await RecoverOnlyAsync(plan, count, model, cancellationToken).ConfigureAwait(false);
        }
        // When RecordValidationOnly is set, several checks below record their failure in this log
        // instead of throwing, so the run goes on; the log is disposed when the method exits.
        using var validationLog = RecordValidationOnly
            ? new ImageValidationLog(plan.OutputDirectory, _log)
            : null;
        List<string> uploadPaths;
        Dictionary<string, string> uploadByHash;
        (IReadOnlyList<ImagePose> Poses, int AnalysisChargedCent) resolved;
        var spec = plan.GenerationSpec;
        // A director single-pass spec pins the model to its saved snapshot; with no snapshot,
        // validation-only mode records the gap and keeps the current model, otherwise the run
        // fails.
        if (spec?.DirectorSinglePassVersion == 1)
        {
            if (string.IsNullOrWhiteSpace(spec.Model))
            {
                if (validationLog != null)
                    validationLog.Record("image_model_snapshot", "任务缺少图片模型快照，沿用当前任务的图片接入。");
                else throw PhotoCreativeValidator.Invalid("Missing task image-model snapshot.");
            }
            else model = spec.Model.Trim();
        }
        var creativeGate = plan.GenerationSpec;
        // Creative-contract specs always have their inputs checked; outside validation mode, a
        // paid run is refused unless it is a preview or EnablePhotoCreativeGeneration is on.
        if (creativeGate is { PhotoCreativeVersion: 1 })
        {
            if (validationLog == null)
                ValidateCreativeContractInputs(plan, creativeGate);
            else validationLog.Check("creative_inputs", () => ValidateCreativeContractInputs(plan, creativeGate));
            if (validationLog == null && !plan.PrepareOnly
                && !EnablePhotoCreativeGeneration)
                throw new VideoStudioException(
                    "专业拍摄实验当前仅开放方案预览，未开放付费出图。", "PhotoCreativePreviewOnly");
        }
        var importedOutfit = plan.OutfitReferenceImagePath;
        if (importedOutfit != null)
        {
            if (validationLog == null)
                ValidateImportedOutfit(plan, importedOutfit);
            else validationLog.Check("outfit_input", () =>
                ValidateImportedOutfit(plan, importedOutfit));
        }
        // Size and quality are checked once against the plan's own aspect; quality asks for
        // "xhigh" and the value CheckQuality returns is what gets logged and sent to each render.
        var size = ImageSizeRule.ResolveSize(plan.Resolution, plan.AspectRatio);
        var quality = ImageSizeRule.CheckQuality("xhigh", model);
        ImageSizeRule.CheckModel(model, size);
        _log?.Invoke($"模特照：{count} 张，size={size} quality={quality}，模型={model}");

        // 逐张画幅：每张按本张自己的底片定画幅。
        var shotAspects = ResolveShotAspects(plan, count);
        // 画幅先过模型的尺寸规则 —— 各张各自真正会用到的那一个。放在画幅显示之前：
        // 全批同一画幅显示一回，有不同才逐张看。
        for (var s = 1; s <= count; s++)
            ImageSizeRule.CheckModel(model, ImageSizeRule.ResolveSize(plan.Resolution, shotAspects[s - 1]));

        // The per-shot sizes are logged only after every one of them passed CheckModel, so a size
        // the model rejects fails the run before anything is shown.
        LogShotSizes(plan, count, shotAspects);

        // This generator is used only to upload references here and is handed to each render; it
        // shares this generator's Timeout.
        var uploader = new FirstFrameGenerator(_http, _billing, _log) { Timeout = Timeout };

        // Upload order fixes the @imageN numbering: each URL in urls sits at the same index as its
        // path in uploadPaths.
        uploadPaths = ResolveUploadPaths(plan);
        var urls = new List<string>();
        uploadByHash = new Dictionary<string, string>(StringComparer.Ordinal);
        // In preview mode nothing is uploaded, so urls stays empty and the log line below reports
        // zero.
        if (!plan.PrepareOnly)
            foreach (var path in uploadPaths)
            {
            plan.OnStageChanged?.Invoke($"正在上传参考图片 {urls.Count + 1} / {uploadPaths.Count}…");
            // Hashing happens only when a spec exists. Files with identical bytes are uploaded
            // once and the URL is repeated, keeping urls aligned with uploadPaths; for paths A, B
            // and a copy of A this gives [uA, uB, uA] from two uploads.
            var hash = plan.GenerationSpec == null ? null : ModelPhotoSpecFactory.HashFile(path);
            if (hash != null && uploadByHash.TryGetValue(hash, out var reusedUrl))
                urls.Add(reusedUrl);
            else
            {
                // Without a spec the plain upload is used; with a spec the cached upload is used.
                urls.Add(plan.GenerationSpec == null
                    ? await uploader.UploadReferenceAsync(path, cancellationToken).ConfigureAwait(false)
                    : await uploader.UploadReferenceCachedAsync(path, cancellationToken).ConfigureAwait(false));
                if (hash != null) uploadByHash[hash] = urls[^1];
            }
            }

        // The callback receives copies, so later appends to urls by the late-asset upload do not
        // change what it was given.
        if (!plan.PrepareOnly)
            plan.OnMaterialsUploaded?.Invoke(urls.ToList(), uploadPaths.ToList());
        _log?.Invoke($"模特照：参考图 {urls.Count} 张已上传（@image1…@image{urls.Count}）");
        try
        {
            // Recorded validation prompts skip all analysis: every shot replicates its own
            // reference, and nothing is charged for analysis.
            if (plan.GenerationSpec is { RecordedValidationPrompts.Count: > 0 })
            {
                resolved = (ImagePosePlan.ReplicatePoses(count), 0);
            }
            else
            {
                // Source contracts are resolved only for versioned specs that are not director
                // single-pass; their charge is added to the pose analysis charge once a branch has
                // run.
                var sourceCharged = plan.GenerationSpec is { SourceContractVersion: > 0, DirectorSinglePassVersion: 0 } source
                    ? await ResolveSourceContractsAsync(
                        plan, source, cancellationToken).ConfigureAwait(false)
                    : 0;
                // Late assets are uploaded after source-contract resolution and before planning,
                // into the same urls list and hash map, so numbering continues and identical files
                // are still reused.
                if (!plan.PrepareOnly && plan.GenerationSpec is { } expandedUploads)
                    await UploadLateGenerationAssetsAsync(
                        plan, expandedUploads, uploader, urls, uploadByHash, cancellationToken).ConfigureAwait(false);
                if (plan.GenerationSpec is { StyleExecutionVersion: 1 } styleExecution)
                    PhotoStyleExecution.ValidateIdentityInputs(styleExecution, plan.Roles, true);
                // The branches are tried in this order, and the first match wins: creative plan,
                // prepared final prompt, product analysis, replication analysis, new-pose
                // analysis, saved poses, analysis-free replicate, and finally reference pose
                // analysis.
                if (plan.GenerationSpec is { PhotoCreativeVersion: 1 } gatedCreative)
                {
                    plan.OnStageChanged?.Invoke("正在编排摄影、穿搭、造型、光影与布景方案…");
                    resolved = gatedCreative.DirectorSinglePassVersion == 1
                        ? await ResolveDirectorSinglePassAsync(plan, gatedCreative, cancellationToken)
                            .ConfigureAwait(false)
                        : await PlanCreativePosesAsync(
                            plan, gatedCreative, cancellationToken).ConfigureAwait(false);
                }
                else if (plan.GenerationSpec is { FinalPromptPreparationVersion: > 0 } gatedPrepared)
                {
                    plan.OnStageChanged?.Invoke("正在编写完整出图方案…");
                    var analysis = await ResolveImageExecutionAsync(
                        plan, gatedPrepared, cancellationToken).ConfigureAwait(false);
                    resolved = (ImagePosePlan.ReplicatePoses(count), analysis);
                }
                else if (plan.Roles.CaptureMode == PhotoCaptureMode.Product
                    && plan.GenerationSpec is { ProductAnalysisVersion: > 0 } product)
                {
                    plan.OnStageChanged?.Invoke("正在分析商品版型与展示参考…");
                    var analysis = await ResolveProductPresentationAsync(
                        plan, product, cancellationToken).ConfigureAwait(false);
                    resolved = (ImagePosePlan.ReplicatePoses(count), analysis);
                }
                else if (plan.ReplicateReferencePose && plan.Roles.CaptureMode != PhotoCaptureMode.Product
                    && plan.GenerationSpec is { ReplicationAnalysisVersion: > 0 } replication)
                {
                    plan.OnStageChanged?.Invoke(replication.AccessorySource == ModelPhotoAccessorySource.Restyle
                        ? "正在逐图分析参考风格与同风格搭配…"
                        : "正在逐图分析复刻动作与拍摄场景…");
                    resolved = await ResolveReplicationReferencesAsync(
                        plan, replication, count, cancellationToken).ConfigureAwait(false);
                }
                else if (plan.Roles.CaptureMode != PhotoCaptureMode.Product
                    && !plan.ReplicateReferencePose
                    && plan.GenerationSpec is { NewPoseAnalysisVersion: > 0 } fresh)
                {
                    plan.OnStageChanged?.Invoke("正在分析商品、人物身份、穿搭与完整摄影方案…");
                    resolved = await AnalyzeNewPoseAsync(
                        fresh, plan, cancellationToken).ConfigureAwait(false);
                }
                // 保存的 spec 已有动作方案时直接复用
                else if (plan.GenerationSpec is { Poses: { Count: > 0 } savedPosesEarly })
                {
                    // Saved poses are reused only when there is exactly one per shot; a count
                    // change means the saved plan cannot be mapped to shots.
                    if (plan.GenerationSpec.Poses.Count != count)
                    {
                        throw new VideoStudioException(
                            "保存的动作方案与生成数量不一致，请新建任务。", "ModelPhotoSpecMismatch");
                    }
                    resolved = (savedPosesEarly.ToArray(), 0);
                }
                else if (plan.Roles.CaptureMode == PhotoCaptureMode.Product || plan.ReplicateReferencePose)
                {
                    resolved = (ImagePosePlan.ReplicatePoses(count), 0);
                    _log?.Invoke(plan.Roles.CaptureMode == PhotoCaptureMode.Product
                        ? "商品展示图：直接依据商品与展示参考出图，跳过人物和动作分析。"
                        : $"模特照：**复刻动作**已打开 —— 跳过动作分析（省一次按次费），{count} 张各自照本张底片的动作 / 景别 / 机位 / 视线 / 表情复刻。");
                }
                else
                {
                    plan.OnStageChanged?.Invoke("正在分析参考图片的动作…");
                    resolved = await ResolvePosesAsync(plan, count, cancellationToken).ConfigureAwait(false);
                }
                // The source-contract charge is added once here, whatever branch produced the
                // poses.
                resolved = new(
                    resolved.Poses, resolved.AnalysisChargedCent + sourceCharged);
            }
            // In validation mode, the prepared rendering is checked inside the try so that its
            // failure falls into the recovery below.
            if (validationLog != null)
                CheckPreparedRendering(plan, resolved.Poses, count);
        }
        catch (Exception ex) when (validationLog != null && plan.GenerationSpec != null
            && ImageValidationLog.IsCheckFailure(ex))
        {
            validationLog.Record("preparation", ex.Message);
            // Replication with no reference analysis at all has nothing to fall back on, so it
            // stops instead of continuing.
            if (plan.GenerationSpec is { Replicate: true } replication
                && plan.Roles.CaptureMode != PhotoCaptureMode.Product
                && replication.ReplicationReferences.Count == 0)
            {
                _log?.Invoke("复刻缺少摄影参考分析，已停止出图：" + ex.Message);
                throw new VideoStudioException(
                    "复刻缺少摄影参考分析，已停止出图；请重新准备。",
                    "ReplicationReferenceAnalysisMissing");
            }
            _log?.Invoke(
                "拍摄方案校验失败，已按安全动作方案继续出图（不会停止任务）：" + ex.Message);
            // Otherwise prompts are rebuilt from the validation log, poses fall back to per-shot
            // replication, and the charge becomes what the log accumulated.
            PrepareRecordedPrompts(plan, validationLog, count);
            resolved = (ImagePosePlan.ReplicatePoses(count), validationLog.ChargedCent);
        }
        // The resolved plan is written back into the spec, and OnSpecChanged fires, before both
        // the preview and the rendering, so a saved task sees the poses actually used.
        if (plan.GenerationSpec is { } specForPoses)
        {
            if (validationLog == null && plan.Roles.CaptureMode != PhotoCaptureMode.Product
                && !plan.ReplicateReferencePose
                && resolved.Poses.Any(p => p.Source == "fallback"))
            {
                _log?.Invoke("动作方案未通过校验，使用安全动作继续出图，不停止本次任务。");
            }
            specForPoses.Poses = resolved.Poses.ToList();
            plan.OnSpecChanged?.Invoke();
        }
        // The preview file goes to OutputDirectory with relaxed escaping so that non-ASCII prompt
        // text stays readable; the outcome has no shots and carries only the analysis charge.
        if (plan.PrepareOnly)
        {
            var paths = plan.GenerationSpec!.GenerationAssets.Select(asset => asset.Path).ToList();
            var captured = ImagePromptPreview.Capture(
                plan.GenerationSpec, plan.Roles, paths);
            await File.WriteAllTextAsync(Path.Combine(
                    plan.OutputDirectory, "prepared-prompts.json"),
                JsonSerializer.Serialize(captured, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }), cancellationToken).ConfigureAwait(false);
            plan.OnStageChanged?.Invoke("提示词已准备，等待核对；尚未生成图片");
            return new ImageShotOutcome(
                Array.Empty<ImageShotResult>(), resolved.Poses, resolved.AnalysisChargedCent,
                0, 0, false);
        }
        // Accessory analysis runs only for plans without a spec. In replicate mode it also needs
        // an outfit reference or exactly one style; replicate mode with several styles and no
        // outfit skips it.
        var accessoryFromReference = plan.GenerationSpec == null
            && plan.AccessoryFromReference
            && (plan.OutfitReferenceImagePath != null
                || !plan.ReplicateReferencePose || plan.Roles.StyleCount == 1);
        if (accessoryFromReference)
            plan.OnStageChanged?.Invoke("正在分析配饰与道具…");
        string? accessoryBlock = accessoryFromReference
            ? await ResolveAccessoryBlockAsync(plan, cancellationToken).ConfigureAwait(false)
            : null;
        if (plan.AccessoryFromReference && !accessoryFromReference)
            _log?.Invoke("模特照：复刻模式下不生成配饰表（那张表是多张参考图混成的，会与本张底片打架）—— 配饰与道具按**本张底片**那一张来（省一次按次费）。");
        // The identity stage message is shown whenever IdentityFromReference is set, although the
        // analysis itself runs only without a spec; the same holds for the scene stage below.
        if (plan.IdentityFromReference)
            plan.OnStageChanged?.Invoke("正在分析模特形象…");
        var identity = plan.GenerationSpec == null && plan.IdentityFromReference
            ? await ResolveIdentityBlockAsync(plan, cancellationToken).ConfigureAwait(false)
            : (ImageIdentityTraits?)null;
        if (plan.SceneFromReference)
            plan.OnStageChanged?.Invoke("正在分析拍摄场景…");
        var sceneBlocks = plan.GenerationSpec == null && plan.SceneFromReference
            ? await ResolveSceneBlocksAsync(plan, cancellationToken).ConfigureAwait(false)
            : null;
        var poses = resolved.Poses;
        var analysisCharged = resolved.AnalysisChargedCent;
        if (!plan.ReplicateReferencePose)
            _log?.Invoke("模特照：" + ImagePosePlan.Summary(poses));

        // 已定下的 ResultDirectory 优先于按 OutputDirectory 新解析出的目录。
        var outputDirectory = plan.ResultDirectory
            ?? ImageShotFiles.ResolveOutputDirectory(plan.OutputDirectory);
        // The directory is created before any shot starts, so parallel renders can all write into
        // it.
        Directory.CreateDirectory(outputDirectory);
        var shots = new ImageShotResult[count];
        var chargedCent = analysisCharged;
        var reused = 0;
        // Stored as an int so that Interlocked and Volatile can set and read it across the shot
        // tasks: 0 means keep scheduling, 1 means stop.
        var stopScheduling = 0;
        // At least one slot is always allowed, even if MaxConcurrency is zero or negative.
        using var gate = new SemaphoreSlim(Math.Max(1, MaxConcurrency));
        var logGate = new object();
        // Shots run in parallel, so their log lines go out one at a time.
        void LogEvent(string message) { lock (logGate) _log?.Invoke(message); }
        var staggerGate = new object();
        // Shared launch schedule, read and advanced only under staggerGate.
        var nextLaunchUtc = DateTime.UtcNow;
        string? continuityUrl = null;

        // One shot: a shot finished earlier is reused; otherwise it waits for a free slot and its
        // stagger turn, then renders. A failure stays on its own shot; only a billing refusal stops
        // the shots not yet started.
        async Task RunAsync(int slot, string? continuity)
        {
            var index = slot + 1;
            // A shot already on disk is taken as it is, without a slot, a stagger turn or a
            // charge, and counts as reused.
            if (plan.DonePath(index) is { } donePath && File.Exists(donePath))
            {
                shots[slot] = new ImageShotResult(index, poses[slot], donePath, null, plan.KnownTaskId(index));
                Interlocked.Increment(ref reused);
                return;
            }
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The stop flag is checked after a slot is taken, so shots queued before a refusal
                // are still marked as not submitted.
                if (Volatile.Read(ref stopScheduling) != 0)
                {
                    shots[slot] = new ImageShotResult(index, poses[slot], null, "费用授权未通过，本张没有提交。");
                    return;
                }
                TimeSpan wait;
                // Each launch reserves the next time. With StaggerDelay of 2s and three shots
                // arriving together at t, they launch at t, t+2s and t+4s; if the schedule has
                // already passed, the shot launches now.
                lock (staggerGate)
                {
                    var now = DateTime.UtcNow;
                    var launch = nextLaunchUtc > now ? nextLaunchUtc : now;
                    nextLaunchUtc = launch + StaggerDelay;
                    wait = launch - now;
                }
                if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                // The continuity URL is passed in, so shots started before it was known build
                // their requests without it.
                var request = BuildShotRequest(plan, index, count, poses[slot], urls, accessoryBlock, identity, sceneBlocks, continuity);
                var (result, cent) = await RenderShotAsync(plan, index, poses[slot], request, model,
                    ImageSizeRule.ResolveSize(plan.Resolution, shotAspects[slot]), quality, uploader, outputDirectory,
                    cancellationToken).ConfigureAwait(false);
                shots[slot] = result;
                // Rendering charges are summed atomically because shots finish on different
                // threads.
                Interlocked.Add(ref chargedCent, cent);
                if (!result.Ok) LogEvent($"模特照：第 {index} 张未取得图片：{Short(result.Error ?? "上游还在生成，可稍后续查")}");
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "CloudRejected")
            {
                Interlocked.Exchange(ref stopScheduling, 1);
                shots[slot] = new ImageShotResult(index, poses[slot], null, ex.Message) { IsTerminalFailure = true };
                LogEvent($"模特照：第 {index} 张费用授权未通过（{Short(ex.Message)}），后面的不再提交。");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                shots[slot] = new ImageShotResult(index, poses[slot], null, ex.Message, plan.KnownTaskId(index));
                LogEvent($"模特照：第 {index} 张失败（{Short(ex.Message)}），其余继续。");
            }
            finally
            {
                gate.Release();
            }
        }

        // Preview and recovery have already returned, so this condition matches firstParallelSlot
        // below: with continuity and more than one shot, shot 1 renders alone first.
        if ((plan.AddedPieceContinuity || plan.IdentityContinuity) && count > 1 && !plan.PrepareOnly && !plan.RecoverOnly)
        {
            try
            {
                await RunAsync(0, null).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // 与下面并行路径一致：第 1 张哪怕异常失败也不阻断整批，后面不引用它即可。
                LogEvent("模特照：第 1 张异常失败（" + Short(ex.Message) + "），后面继续，不阻断出图。");
                // RunAsync normally stores a result itself, so this only fills the slot if it is
                // still empty.
                shots[0] ??= new ImageShotResult(1, poses[0], null, ex.Message);
            }
            // A finished file from an earlier run is preferred over the path of the shot just
            // rendered.
            var firstPath = plan.DonePath(1) ?? shots[0]?.Path;
            if (!string.IsNullOrWhiteSpace(firstPath) && File.Exists(firstPath!))
            {
                try
                {
                    // The first image is uploaded without the cache; if the upload fails,
                    // continuityUrl stays null and later shots render without it.
                    continuityUrl = await uploader.UploadReferenceAsync(firstPath!, cancellationToken).ConfigureAwait(false);
                    var continuityLabel = plan.IdentityContinuity && plan.AddedPieceContinuity ? "身份 + 文字搭配" : plan.IdentityContinuity ? "身份" : "文字搭配";
                    LogEvent($"模特照：第 1 张已作为「{continuityLabel}」的一致性参考，后面每张沿用同一个人/单品。");
                    plan.OnStageChanged?.Invoke(plan.IdentityContinuity ? "第 1 张已生成，正在用它锁定后面几张的身份…" : "第 1 张已生成，正在用它统一后面几张的文字搭配…");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogEvent("模特照：第 1 张作为一致性参考上传失败（" + Short(ex.Message) + "），后面继续出图。");
                }
            }
            else
            {
                LogEvent("模特照：第 1 张没有生成成功，后面继续（不引用第一张）。");
            }
        }
        // When shot 1 ran alone its task entry stays null, which is why WhenAll filters out nulls.
        var tasks = new Task[count];
        var firstParallelSlot = (plan.AddedPieceContinuity || plan.IdentityContinuity) && count > 1
            ? 1
            : 0;
        for (var i = firstParallelSlot; i < count; i++)
        {
            var slot = i;
            // Each lambda captures its own copy of the slot; continuityUrl is read when the lambda
            // runs, after the sequential first shot has finished.
            tasks[slot] = Task.Run(() => RunAsync(slot, continuityUrl), cancellationToken);
        }
        await Task.WhenAll(tasks.Where(t => t != null)).ConfigureAwait(false);

        var actual = shots.Where(s => s != null).ToList();
        var productMode = plan.Roles.CaptureMode == PhotoCaptureMode.Product;
        // The render charge is the total minus the analysis charge, since chargedCent started from
        // the analysis charge.
        return new ImageShotOutcome(actual, poses, analysisCharged, chargedCent - analysisCharged, Volatile.Read(ref reused),
            RecoverOnly: false,
            ReplicatePose: plan.ReplicateReferencePose && !productMode,
            ProductDisplay: productMode,
            KeptReferencePerson: productMode && plan.GenerationSpec is { } productSpec
                && ProductPresentationAnalysis.IsWorn(
                    productSpec, Enumerable.Range(0, productSpec.Assets.Count).ToArray()));
    }

    /// <summary>
    /// 逐张画幅：用户显式指定画幅 ⇒ 全批都用指定画幅；否则每张按本张底片取画幅。
    /// </summary>
    private string[] ResolveShotAspects(ImageShotPlan plan, int count)
    {
        // One aspect per shot, indexed by slot.
        var result = new string[count];
        if (plan.AspectRatioFromUser)
        {
            for (var i = 0; i < count; i++) result[i] = plan.AspectRatio;
            // The log shows 9:16 when no aspect was given, but the array keeps the null.
            _log?.Invoke($"画幅：用户指定 {plan.AspectRatio ?? "9:16"} ⇒ {count} 张都用它" +
                         "（不按各自的底片取）。");
            return result;
        }
        // Creative specs take the aspect from that shot's scene-source image and fall back to the
        // plan's aspect when it cannot be read; other plans use the pairing rule.
        for (var s = 1; s <= count; s++)
            result[s - 1] = plan.GenerationSpec is { PhotoCreativeVersion: 1 } creative
                ? ImageAspect.ResolveFromImage(
                    plan.ImagePaths[PhotoCreativeReferenceSelector.SceneSource(
                        creative, plan.Roles, s)], _log)
                    ?? plan.AspectRatio
                : ImageShotPairing.ResolveAspect(plan.ImagePaths, plan.Roles, s, plan.AspectRatio, _log);
        return result;
    }

    /// <summary>
    /// 逐张画幅**显示**：全部张都是同一个画幅时显示一回，有不同才逐张看。
    /// </summary>
    private void LogShotSizes(ImageShotPlan plan, int count, string[] shotAspects)
    {
        // Tuples compare by value, so shots with equal aspect and size collapse to one entry; a
        // single entry gives one summary line, otherwise every shot is listed.
        if (count <= 0) return;
        var distinct = Enumerable.Range(1, count)
            .Select(s => (Aspect: shotAspects[s - 1],
                Size: ImageSizeRule.ResolveSize(plan.Resolution, shotAspects[s - 1])))
            .Distinct().ToArray();
        if (distinct.Length == 1)
        {
            _log?.Invoke($"模特照：逐张画幅一致 —— {distinct[0].Aspect} ⇒ size={distinct[0].Size}" +
                         $"（{count} 张；画幅取自本张的底片）");
            return;
        }
        _log?.Invoke("模特照：逐张画幅/尺寸 —— " + string.Join("、",
            Enumerable.Range(1, count).Select(s =>
                $"第{s}张 {shotAspects[s - 1]}→{ImageSizeRule.ResolveSize(plan.Resolution, shotAspects[s - 1])}")));
    }

    /// <summary>
    /// 参考图上传队列：先是计划里的参考图，再是 spec 里保存的生成素材（如人物头部特写）；
    /// 保存的素材必须仍然存在且哈希未变。
    /// </summary>
    internal List<string> ResolveUploadPaths(ImageShotPlan plan)
    {
        // The plan's images come first; spec assets are taken from position ImagePaths.Count
        // onward, so the spec's leading assets are expected to match the plan images one for one.
        var uploadPaths = new List<string>(plan.ImagePaths);
        var savedAssets = plan.GenerationSpec?.GenerationAssets.Skip(plan.ImagePaths.Count)
            ?? Array.Empty<ModelPhotoAsset>();
        foreach (var asset in savedAssets)
        {
            // A saved asset must still exist with an unchanged hash; in validation mode the change
            // is only recorded, and the path is still queued.
            if (!File.Exists(asset.Path) || ModelPhotoSpecFactory.HashFile(asset.Path) != asset.Hash)
            {
                var validationLog = ImageValidationLog.Current;
                if (validationLog != null)
                    validationLog.Record("identity_crop", "保存的人物头部特写已变化或不可用。");
                else throw new VideoStudioException(
                    "保存的人物头部特写已变化，请新建任务；不会修改原任务的身份引用。", "ModelPhotoSpecMismatch");
            }
            uploadPaths.Add(asset.Path);
        }
        return uploadPaths;
    }

    /// <summary>
    /// Error text in the log is cut to 300 characters.
    /// </summary>
    private static string Short(string text) => text.Length <= 300 ? text : text[..300] + "…";

    /// <summary>
    /// spec 中排在已上传数量之后、尚未上传的生成素材。
    /// </summary>
    internal static IReadOnlyList<ModelPhotoAsset>
        LateGenerationAssets(ModelPhotoGenerationSpec spec, int uploadedCount)
        => spec.GenerationAssets.Skip(uploadedCount).ToArray();

    /// <summary>
    /// Adapts the shared core routine to this run: the cached upload of the asset's path, stage
    /// messages through the plan's callback, and this generator's log.
    /// </summary>
    private Task UploadLateGenerationAssetsAsync(
        ImageShotPlan plan, ModelPhotoGenerationSpec spec, FirstFrameGenerator uploader,
        List<string> urls, Dictionary<string, string> uploadByHash, CancellationToken cancellationToken) =>
        UploadLateGenerationAssetsCoreAsync(spec, urls, uploadByHash,
            (asset, ct) => uploader.UploadReferenceCachedAsync(asset.Path, ct),
            text => plan.OnStageChanged?.Invoke(text), _log, cancellationToken);
}
