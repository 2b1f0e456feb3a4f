/*
 * Builds the prompt-analysis outcome for a joint video job. Source images are gathered in a fixed
 * order (appearance image, subject images, product images), and each one gets a role string. For
 * eligible full-look jobs, a fast probe may return a compact prompt and skip the full analysis.
 * Otherwise the full joint preparation runs over failover model candidates, with refunds and
 * failed voids wired into the ledger and the reported charge applied, and a compressed look prompt
 * can replace the result. A VideoStudioException from either path becomes a failed outcome, while
 * other exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

internal static class JointVideoWorkflow
{
    /// <summary>
    /// The ledger and option set may be null and are only touched through null-conditional calls or
    /// fallbacks, so a null ledger simply records no charges or refunds.
    /// </summary>
    public static async Task<PromptAnalysisOutcome> RunAsync(PromptAnalysisRequest request,
        AnalysisOption option, IBillingGateway billing, Action<string> status,
        PromptCostLedger ledger, CancellationToken token,
        AnalysisOptionSet? optionSet = null)
    {
        // A diagnostics scope opens only when the request carries a job id; a null resource in a
        // using declaration is allowed, and a non-null scope is disposed when the method exits.
        using var attempt = string.IsNullOrEmpty(request.DiagnosticJobId)
            ? null
            : TaskDiagnostics.BeginJob(Services.Logger, AppPaths.RootDirectory, request.DiagnosticJobId);
        // The order here defines source indices shared with sourceRoles and the bag index below,
        // so reordering these adds shifts every role onto the wrong image.
        var base64Sources = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.AppearanceImagePath))
            base64Sources.Add(request.AppearanceImagePath);
        base64Sources.AddRange(request.ImagePaths);
        base64Sources.AddRange(request.ProductImagePaths ?? Array.Empty<string>());
        try
        {
            var productCount = request.ProductImagePaths?.Count ?? 0;
            var includeAppearance = !string.IsNullOrWhiteSpace(request.AppearanceImagePath);
            // Selected and required product indices are merged without duplicates, for example
            // [2,0] and [0,3] give [2,0,3].
            var requiredAccessoryIndices = request.SelectedAccessoryProductIndices
                .Concat(request.RequiredProductImageIndices)
                .Distinct().ToArray();
            var includeReusableOptional = request.Mode == GenerationMode.I2V && !request.IsSelfDirectedVideo;
            var sourceRoles = ReviewedVideoExecution.SourceRoles(
                request.ImagePaths.Count, productCount, includeAppearance,
                requiredAccessoryIndices, includeReusableOptional).ToList();
            // Index of the first product source, counted past the optional appearance image and
            // all subject images; with an appearance image and 3 subject images, the single
            // product sits at index 4.
            var carriedBagSourceIndex = (includeAppearance ? 1 : 0) + request.ImagePaths.Count;
            // The role is overridden only for exactly one product image whose notes mention a bag,
            // and the bounds check keeps the write inside the list SourceRoles returned.
            if (request.ProductImagePaths?.Count == 1 && MentionsBag(request.UserNotes) &&
                carriedBagSourceIndex < sourceRoles.Count)
            {
                sourceRoles[carriedBagSourceIndex] = "carried_bag_product: supplied bag/handbag product; replace the matching reference carried bag one-to-one. It is not a detail view of the outfit and must not be attached to the sweater or any garment. Preserve the bag's own shape, handles, straps, ribbons/charms and closure.";
            }

            // 快速视角探测：只在「做视频 + 完整 look」时才跑；
            // 没有可用模型或未得出提示词时回退到完整路径。
            LookFastResult? lookFast = null;
            // Without an option set there is nothing to pick a probe model from, so the job goes
            // straight to the full path.
            if (ProbeEligible(request) && optionSet != null)
            {
                // A model registered for the look-coverage purpose wins; otherwise the first
                // option that has an API key and a model id containing "flash" in any case is
                // used.
                var probeModel = optionSet.ResolveForPurpose("look-coverage")
                    ?? optionSet.Options.FirstOrDefault(candidate => candidate.HasApiKey
                        && candidate.ModelId.Contains("flash", StringComparison.OrdinalIgnoreCase));
                if (probeModel != null)
                {
                    status?.Invoke("正在快速判断完整 look…");
                    string? referenceFrameDirectory = null;
                    IReadOnlyList<string>? referenceFrames = null;
                    try
                    {
                        // Reference frames are taken only when the video file exists on disk, into
                        // a fresh GUID-named temp directory so concurrent jobs never share frames.
                        if (!string.IsNullOrWhiteSpace(request.VideoPath) && File.Exists(request.VideoPath))
                        {
                            var framesRoot = Path.Combine(Path.GetTempPath(),
                                "aivideo-look-coverage-" + Guid.NewGuid().ToString("N"));
                            referenceFrameDirectory = framesRoot;
                            referenceFrames = await LookCoverageProbe.ExtractReferenceFramesAsync(
                                Services.VideoFrames, request.VideoPath, framesRoot, token);
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any non-cancellation extraction error is logged and the probe still runs
                        // with referenceFrames left null.
                        Services.Logger.Write("look coverage：参考关键帧提取失败，短 prompt 不点名参考旧衣服：" + e.Message);
                    }
                    try
                    {
                        // When the request has no diagnostic job id, a new GUID is used as the
                        // probe's job id.
                        lookFast = await LookFastPath.RunAsync(Services.HttpClient, billing,
                            probeModel, request.ImagePaths, request.ProductImagePaths ?? Array.Empty<string>(),
                            includeAppearance, request.PreserveVideoIdentity, referenceFrames,
                            VideoAccessoryRemoval.EnglishLabelsFor(request.RemovedVideoAccessories, request.RemovedVideoAccessoriesCustom),
                            request.DiagnosticJobId ?? Guid.NewGuid().ToString("N"),
                            message => Services.Logger.Write(message), token,
                            Services.VideoFrames, request.VideoPath, referenceFrameDirectory);
                    }
                    finally
                    {
                        // The finally block removes the temp frames even when the probe throws,
                        // and a cleanup failure is only logged so it cannot replace the probe's
                        // own result or exception.
                        if (referenceFrameDirectory != null)
                        {
                            try
                            {
                                if (Directory.Exists(referenceFrameDirectory))
                                {
                                    Directory.Delete(referenceFrameDirectory, recursive: true);
                                }
                            }
                            catch (Exception cleanupError)
                            {
                                Services.Logger.Write("look coverage：临时关键帧目录清理失败："
                                    + cleanupError.Message);
                            }
                        }
                    }
                    // Only a probe that produced a prompt short-circuits; a null result or null
                    // prompt falls through to the full preparation below.
                    if (lookFast?.Prompt != null)
                    {
                        var flatLay = lookFast.FlatLay;
                        // The stored analysis JSON carries the prompt plus empty inventory and
                        // intent arrays, and marks whether the probe found a flat-lay or a
                        // coverage look.
                        var intent = new JsonObject
                        {
                            ["direct_replication_version"] = 6,
                            ["look_prompt"] = flatLay ? "flat_lay" : "coverage",
                            ["product_family"] = "apparel",
                            ["generation_prompt"] = lookFast.Prompt,
                            ["item_inventory"] = new JsonArray(),
                            ["source_intent"] = new JsonObject
                            {
                                ["look_segments"] = new JsonArray(),
                                ["source_groups"] = new JsonArray(),
                                ["color_plan"] = new JsonArray(),
                                ["unused_variants"] = new JsonArray(),
                                ["uncertainties"] = new JsonArray(),
                            },
                        };
                        // Hashes are computed over the same ordered source list the full path
                        // would use, so both paths describe their inputs the same way.
                        var hashes = JointVideoAnalysis.SourceHashes(base64Sources, request.VideoPath);
                        status?.Invoke(flatLay
                            ? "平铺商品已命中快速规则，跳过全量分析。"
                            : "完整 look 已命中快速规则，跳过全量分析。");
                        // Fast-path outcome: nothing is charged to the ledger here, and the compact
                        // look prompt uses no execution contract.
                        return new PromptAnalysisOutcome(
                            Success: true,
                            Prompt: lookFast.Prompt,
                            Message: flatLay
                                ? "平铺商品快速判断完成，已跳过全量分析。"
                                : "完整 look 快速判断完成，已跳过全量分析。",
                            SettleFailed: false,
                            ReferenceIntent: null,
                            SubjectImageKinds: Array.Empty<string>(),
                            OurPersonCount: 0,
                            JointVideoAnalysisJson: intent.ToJsonString(),
                            AuthoredPrompt: lookFast.Prompt,
                            JointVideoSourceHashes: hashes,
                            VideoContractVersion: 1,
                            VideoExecutionContractVersion: 0,
                            VideoExecutionPrepared: true,
                            VideoExecutionInputContract: ReviewedVideoExecution.InputContract(request.IsCompilation, request.Mode,
                                request.VideoPresentation, request.IsSelfDirectedVideo, request.SelfDirectedSeconds,
                                !request.IsSelfDirectedVideo && request.SendFirstFrame,
                                !request.IsSelfDirectedVideo && request.SendKeyframes, request.SendSubjectPhotos,
                                !request.IsSelfDirectedVideo && request.SendReferenceVideo,
                                request.ImagePaths.Count, request.ProductImagePaths?.Count ?? 0,
                                !string.IsNullOrWhiteSpace(request.AppearanceImagePath), request.FirstFrameBaseSeconds,
                                request.SelectedAccessoryProductIndices, request.UseLookbookReferenceVideo),
                            VideoPromptSnapshot: VideoConstraintPrompts.CaptureNew(Services.Settings.CloudBaseUrl));
                    }
                }
            }

            // Full path: preparation reports the amount charged, calls back for refunds, and also
            // calls back when a charge is voided after a failure.
            var prep = new JointVideoPreparation(Services.HttpClient, billing, Services.Analysis.Frames,
                message => Services.Logger.Write(message));
            // With an option set, the chosen option plus its failover candidates are tried;
            // without one, only the chosen option is used.
            var preparation = await prep.RunAsync(
                optionSet?.FailoverCandidates(option) ?? new[] { option },
                base64Sources, request.VideoPath,
                request.IsSelfDirectedVideo ? request.SelfDirectedSeconds : request.VideoSeconds,
                includeAppearance, request.UserNotes,
                Path.Combine(AppPaths.RootDirectory, "logs", "joint-video-"
                    + (request.DiagnosticJobId != null
                        ? JobStore.SanitizeFileName(request.DiagnosticJobId) + "-"
                        : "")
                    + Guid.NewGuid().ToString("N")),
                Services.Settings.AnalysisVideoContentType,
                status, token,
                refundedCent =>
                {
                    ledger?.Refund(refundedCent);
                },
                () =>
                {
                    ledger?.NoteFailedVoid();
                },
                ReviewedVideoExecution.Instructions(
                    request.IsCompilation, request.Mode, request.VideoPresentation,
                    request.IsSelfDirectedVideo, request.SelfDirectedSeconds,
                    request.ImagePaths.Count, request.ProductImagePaths?.Count ?? 0,
                    !string.IsNullOrWhiteSpace(request.AppearanceImagePath),
                    false,
                    !request.IsSelfDirectedVideo && request.Mode == GenerationMode.FirstFrame && request.SendFirstFrame,
                    request.UseLookbookReferenceVideo,
                    request.ReplacementScope, request.PreserveVideoIdentity, request.ReplacementScopeOther)
                    + "\nGeneration options: " + ReviewedVideoExecution.InputContract(
                        request.IsCompilation, request.Mode, request.VideoPresentation,
                        request.IsSelfDirectedVideo, request.SelfDirectedSeconds,
                        !request.IsSelfDirectedVideo && request.SendFirstFrame,
                        !request.IsSelfDirectedVideo && request.SendKeyframes,
                        request.SendSubjectPhotos, !request.IsSelfDirectedVideo && request.SendReferenceVideo,
                        request.ImagePaths.Count, request.ProductImagePaths?.Count ?? 0,
                        !string.IsNullOrWhiteSpace(request.AppearanceImagePath), request.FirstFrameBaseSeconds,
                        requiredAccessoryIndices, request.UseLookbookReferenceVideo),
                sendsVideo: !request.IsSelfDirectedVideo && request.SendReferenceVideo,
                sourceRoles: sourceRoles,
                removedAccessories: request.RemovedVideoAccessories,
                removedAccessoriesCustom: request.RemovedVideoAccessoriesCustom,
                replacementScope: request.ReplacementScope,
                compilation: request.IsCompilation,
                compilationLooks: request.IsCompilation ? request.ImagePaths.Count : 0,
                authorPresentation: request.VideoPresentation,
                platformPurpose: request.PlatformPurpose);
            // The charge is recorded only after preparation returns; if preparation throws,
            // nothing is charged here.
            ledger?.Charge(preparation.ChargedCent);
            var analysis = preparation.Plan;
            var authored = preparation.AuthoredPrompt;
            // Status text, the annotation flag and whether the prompt applies to the input all
            // depend on whether this is a plain I2V edit.
            var status2 = request.Mode == GenerationMode.I2V && !request.IsSelfDirectedVideo
                ? "商品分析和视频编辑提示词已完成。"
                : "联合分析及独立内容复核已完成。";
            var annotated = request.Mode == GenerationMode.I2V && !request.IsSelfDirectedVideo ? 1 : 0;
            // Subject photos apply to the input only when they are sent, and then for
            // self-directed or I2V jobs or when no first frame is sent.
            var applyToInput = request.SendSubjectPhotos &&
                (request.IsSelfDirectedVideo || request.Mode == GenerationMode.I2V || !request.SendFirstFrame);

            // 完整 look 的快速提示词：命中时用压缩版提示词替换全量分析结果，
            // 未命中时保持全量分析不变。
            if (request.SendSubjectPhotos && request.SendReferenceVideo)
            {
                // The compressed look prompt is attempted only when both subject photos and the
                // reference video are sent; a null plan leaves the full analysis result as it is.
                var lookPlan = LookPromptPlanner.TryBuild(preparation,
                    request.ImagePaths.Count, request.ProductImagePaths?.Count ?? 0,
                    !string.IsNullOrWhiteSpace(request.AppearanceImagePath),
                    request.PreserveVideoIdentity, request.PreserveReferenceOutfit, request.Mode,
                    request.VideoPresentation, request.IsCompilation, request.IsSelfDirectedVideo,
                    request.ReplacementScope,
                    VideoAccessoryRemoval.EnglishLabelsFor(request.RemovedVideoAccessories, request.RemovedVideoAccessoriesCustom));
                if (lookPlan != null)
                {
                    // The compressed plan keeps the image kinds from the full analysis but
                    // replaces its JSON and prompt, clears the annotation flag and always applies
                    // to the input.
                    analysis = new JointVideoResult(lookPlan.AnalysisJson, lookPlan.Prompt, preparation.Plan.ImageKinds);
                    authored = lookPlan.Prompt;
                    status2 = "完整 look 快速提示词已生成（压缩版）。";
                    annotated = 0;
                    applyToInput = true;
                }
            }

            // The positional arguments follow the named form used on the fast path: no reference
            // intent, an our-person count of 0, contract version 1, then the annotation flag and
            // the apply-to-input flag.
            return new PromptAnalysisOutcome(true, analysis.Prompt, status2, preparation.SettleFailed,
                null, analysis.ImageKinds, 0, analysis.RawJson, authored, preparation.SourceHashes,
                1, annotated, applyToInput,
                ReviewedVideoExecution.InputContract(request.IsCompilation, request.Mode, request.VideoPresentation,
                    request.IsSelfDirectedVideo, request.SelfDirectedSeconds,
                    !request.IsSelfDirectedVideo && request.SendFirstFrame,
                    !request.IsSelfDirectedVideo && request.SendKeyframes,
                    request.SendSubjectPhotos, !request.IsSelfDirectedVideo && request.SendReferenceVideo,
                    request.ImagePaths.Count, request.ProductImagePaths?.Count ?? 0,
                    !string.IsNullOrWhiteSpace(request.AppearanceImagePath), request.FirstFrameBaseSeconds,
                    request.SelectedAccessoryProductIndices, request.UseLookbookReferenceVideo),
                VideoPromptSnapshot: VideoConstraintPrompts.CaptureNew(Services.Settings.CloudBaseUrl));
        }
        catch (VideoStudioException e)
        {
            // The failure message comes from AnalysisFailureDiagnostics; every other field is
            // null, zero or false, with settlement not marked as failed.
            return new PromptAnalysisOutcome(false, null,
                AnalysisFailureDiagnostics.DescribeMessage(e), false, null, null, 0, null, null, null, 0, 0, false, null);
        }
    }

    /// <summary>
    /// 是否值得先跑一次快速探测：做视频、不是合集或自导视频、未保留参考服装、
    /// 且替换范围为完整 look。`AIVIDEO_LOOK_FAST_PATH=0` 可整体关掉探测。
    /// </summary>
    private static bool ProbeEligible(PromptAnalysisRequest request) =>
        Environment.GetEnvironmentVariable("AIVIDEO_LOOK_FAST_PATH") != "0"
            && request.Mode == GenerationMode.I2V
            && !request.IsCompilation
            && !request.IsSelfDirectedVideo
            && request.VideoPresentation is null or VideoPresentationMode.Unknown
            && !request.PreserveReferenceOutfit
            && request.SendSubjectPhotos
            && request.SendReferenceVideo
            && request.ImagePaths.Count > 0
            && request.ReplacementScope is VideoReplacementScope.FullLook or VideoReplacementScope.CoverageFirstOutfitShot;

    /// <summary>
    /// Returns true when the notes mention a bag, either through a whole-word English match in any
    /// case ("Tote" matches, "totes" does not) or through one of the Chinese bag words as a
    /// substring.
    /// </summary>
    private static bool MentionsBag(string? notes)
    {
        // Null, empty or whitespace-only notes never count as mentioning a bag.
        if (string.IsNullOrWhiteSpace(notes))
        {
            return false;
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(notes,
            @"\b(?:bag|handbag|purse|backpack|tote)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return true;
        }
        return notes.Contains("手提包") || notes.Contains("背包")
            || notes.Contains("单肩包") || notes.Contains("斜挎包");
    }
}
