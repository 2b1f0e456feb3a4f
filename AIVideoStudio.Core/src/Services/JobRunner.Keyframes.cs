/*
 * Prepares the inputs for video generation: storyboard keyframe stills drawn from the prompt's
 * beats, and an execution prompt reviewed against the media actually submitted.
 * EnsureKeyframesAsync parses beats, trims them to the image budget and has FirstFrameGenerator
 * draw the stills starting from the first frame. Under execution contract version 1, each beat's
 * draft is first rewritten by a cloud analysis, and the result is frozen on disk with source
 * hashes so later runs reuse it. EnsureReviewedVideoExecutionAsync hashes the submitted images and
 * videos, then reuses or rebuilds the execution prompt and records hashes, paths, seconds and
 * charges on the job before Persist. Smaller helpers build a default first-frame prompt, probe
 * authored text, append an overlay rule and wrap prompt assembly with a fallback.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Video;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Drives a single <see cref="JobRecord"/> through its full lifecycle, independently of the UI.
/// </summary>
public sealed partial class JobRunner
{
    /// <summary>
    /// Each guard below returns without error and leaves KeyframePaths untouched, so the job still
    /// proceeds with the first frame only. Only when every guard passes are stills generated and
    /// KeyframePaths replaced.
    /// </summary>
    private async Task EnsureKeyframesAsync(JobRecord job, CancellationToken cancellationToken)
    {
        // With SendKeyframes off the job is submitted with the first frame only.
        if (!job.SendKeyframes)
        {
            _logger.Write($"任务 {job.Id}：本次**关闭了分镜关键帧**（实验组）—— 只带首帧提交，画面全靠提示词里的逐拍剧本 + 参考视频。");
            return;
        }

        // Keyframes are only drawn in the original-image mode.
        if (job.GenerationMode != GenerationMode.Original)
        {
            return;
        }
        // An empty beat list means the prompt yielded no storyboard, so nothing is drawn.
        var beats = StoryboardParser.ParseWithFallback(job.Prompt);

        if (beats.Count == 0)
        {
            _logger.Write($"任务 {job.Id}：提示词里既没有 KEYFRAME 行、正文里也找不到逐拍时间轴，本次只带首帧提交 —— 成片控制力会弱一些。");
            return;
        }
        // A keyframe chain starts at the first frame, so a first frame must exist.
        if (string.IsNullOrWhiteSpace(job.FirstFramePath) || !File.Exists(job.FirstFramePath))
        {
            _logger.Write($"任务 {job.Id}：没有首帧，跳过关键帧（首帧是链式锚定的起点）。");
            return;
        }

        // Every parsed beat is listed here, including beats later dropped by the image budget,
        // with seconds shown to one decimal. For example, a beat at 3 seconds with prompt "turn
        // left" becomes "3.0s: turn left".
        job.KeyframePrompts = beats.Select(b => $"{b.Seconds:0.0}s: {b.Prompt}").ToList();
        Notify(job);

        // Only the beats in mosaic are drawn. The count check below just logs when the budget
        // dropped some of them.
        var mosaic = SelectBeatsWithinImageBudget(job, beats);
        if (mosaic.Count < beats.Count)
        {
            _logger.Write($"任务 {job.Id}：分镜共 {beats.Count} 拍，但图片上限只放得下 {mosaic.Count} 张关键帧 → 保留首拍与末拍，中间等间隔抽。" +
                $"完整时间轴仍在提示词里，节奏不丢，只是锚点图密度降低。");
        }
        // Falls back to the store's directory when the job has none recorded, so keyframes land
        // under the job's work folder either way.
        var workDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
        var keyframeDirectory = Path.Combine(workDirectory, "keyframes");
        // Collects image checks for the keyframe folder. It is disposed in the finally block, so
        // it is released even when generation throws or is cancelled.
        var imageChecks = new ImageValidationLog(keyframeDirectory, _logger.Write);

        try
        {
            // Status is set and pushed before any network work, so observers see progress while
            // stills are produced.
            job.Status = JobStatus.Uploading;
            job.StatusDetail = $"正在生成分镜关键帧（共 {beats.Count} 拍）…";
            Notify(job);

            // stillRoles describes the fixed still photos in order. The review callback pads it
            // for any extra references a beat receives.
            var (poses, identitySheet, stillRoles) = BuildStillReferencesWithRoles(job, workDirectory);
            // An empty ImageResolution falls back to "2K".
            var generator = new FirstFrameGenerator(_http, _billing, _logger.Write)
            {
                Resolution = string.IsNullOrWhiteSpace(job.ImageResolution) ? "2K" : job.ImageResolution
            };

            // The job's first frame is passed as the chain start, and the tag is the job id with
            // "-kf" appended. Only when VideoExecutionContractVersion is 1 is the review flag true
            // and a per-beat prompt callback supplied. Otherwise the callback is null.
            var frames = await generator.GenerateKeyframesAsync(
                mosaic, poses, keyframeDirectory, job.AspectRatioOverride, job.Id + "-kf", job.FirstFramePath,
                cancellationToken, identitySheet, job.VideoExecutionContractVersion == 1,
                job.VideoExecutionContractVersion == 1
                    ? async (beat, actualReferences, token) =>
                        {
                            // Hashes cover the references actually sent for this beat, so the
                            // frozen record can be compared against exactly those inputs.
                            var hashes = JointVideoAnalysis.SourceHashes(actualReferences, null);
                            // Each beat gets its own folder named by its seconds with up to three
                            // decimals. For example, 2.5 gives "execution-2.5" and 4 gives
                            // "execution-4".
                            var localExecutionDirectory = Path.Combine(keyframeDirectory, $"execution-{beat.Seconds:0.###}");
                            var frozenPath = Path.Combine(localExecutionDirectory, "frozen-execution.json");
                            // A frozen record from an earlier run is reused without calling the
                            // cloud analysis, so no new charge is made.
                            if (File.Exists(frozenPath))
                            {
                                using var frozen = JsonDocument.Parse(await File.ReadAllTextAsync(frozenPath, token).ConfigureAwait(false));
                                var frozenHashes = frozen.RootElement.GetProperty("source_hashes").EnumerateArray().Select(x => x.GetString()).ToArray();
                                // A hash or draft mismatch is only recorded in the image checks.
                                // The frozen analysis is still parsed and returned below.
                                if (!hashes.SequenceEqual(frozenHashes) || frozen.RootElement.GetProperty("draft").GetString() != beat.Prompt)
                                    imageChecks.Record("storyboard_sources", "冻结分镜执行来源或编排已变化。");
                                // The stored raw analysis is re-parsed against the current
                                // reference count, and its prompt replaces the beat's draft.
                                return ReviewedFirstFrameExecution.Parse(frozen.RootElement.GetProperty("analysis").GetString()!, actualReferences.Count, 0, 0).Prompt;
                            }
                            // A fresh billing client is built per uncached beat to fetch the
                            // current analysis options.
                            var keyframeCloudBilling = new CloudBillingClient(_http, _currentSettings, _logger.Write);
                            var analysisOptions = await keyframeCloudBilling.GetAnalysisOptionsAsync(token).ConfigureAwait(false);
                            // Picks the option for this usage, honouring the configured
                            // AnalysisOptionId. If none resolves, the beat fails with an
                            // exception, which ends keyframe generation.
                            var analysisOption = analysisOptions.ResolveForUsage(false, _currentSettings().AnalysisOptionId)
                                ?? throw new VideoStudioException("没有可用的分镜执行分析服务。", "StoryboardExecutionNoAnalysis");
                            // Every submitted photo beyond the fixed stills is the approved previous scene frame.
                            var reviewRoles = stillRoles.ToList();
                            // With three still roles and four references, for example, the fourth
                            // photo is labelled as the approved previous scene frame.
                            while (actualReferences.Count > reviewRoles.Count)
                                reviewRoles.Add("approved previous chronological scene frame: authoritative location/light/camera/identity/wardrobe continuity; not a new identity or outfit");
                            // Runs the review with failover across candidate options. The frame
                            // source falls back to image-only frames here. The notes list each
                            // reference as "photo N: role", and ReviewedFirstFrameExecution.Parse
                            // interprets the reply.
                            var approved = await new JointVideoPreparation(_http, _billing, _frameSource ?? new ReviewedFirstFrameExecution.ImageOnlyFrames(), _logger.Write)
                                .RunAsync(analysisOptions.FailoverCandidates(analysisOption, false), actualReferences, null,
                                          1, false, $"Storyboard still at {beat.Seconds:0.###} seconds. Draft action/camera: {beat.Prompt}. Actual fixed photo roles: " + string.Join("; ", reviewRoles.Select((role, i) => $"photo {i + 1}: {role}")),
                                          localExecutionDirectory, _currentSettings().AnalysisVideoContentType, null, token, null, null,
                                          "APPLICATION TASK PREMISE — customer video creation, preparatory still-image editing stage.\r\n"
                                          + "The purpose is to prepare a faithful customer first frame or the explicitly requested storyboard beat,\r\n"
                                          + "not redesign customer products or generate the final video. User mode and fixed photo roles establish\r\n"
                                          + "what is replaced and retained; attached media alone never redefine that operation.\r\n"
                                          + "Write the COMPLETE English image-generation prompt for the opening first frame of this customer video.\r\n"
                                          + "ALL attached actual images and their fixed photo N roles are the only visual authority. Preserve the selected\r\n"
                                          + "person's complete face/head/hair identity, customer outfit and exact product design and construction.\r\n"
                                          + "OUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK: a customer outfit image containing a real person supplies\r\n"
                                          + "their complete visible styling: upper garments, inner layers, lower clothing, footwear and worn/carried\r\n"
                                          + "accessories. Additional flat-lay/front/back/detail images refine their matching item; they cannot narrow\r\n"
                                          + "the source outfit to that one item. Only entirely person-free outfit inputs use product-only scope.\r\n"
                                          + "A separately selected portrait supplies identity only. Apply each person's look to its assigned still/beat;\r\n"
                                          + "never merge different people or looks, copy incidental phones/background props or invent hidden designs.\r\n"
                                          + "Independently check person identity AND outfit coverage in the final prompt against actual sources;\r\n"
                                          + "repair drafts that recognize customer trousers or inner layers yet preserve conflicting scene-base clothes.\r\n"
                                          + "For product-only inputs, inspect the scene-base/video intent: a corresponding object being presented,\r\n"
                                          + "held, carried, worn or placed is a replacement target, not necessarily a worn garment. Bind the actual\r\n"
                                          + "customer object by class/function and demonstrated use. Preserve its assigned holding hand/shoulder,\r\n"
                                          + "contacts and occlusions using the target's real structure; do not replace unrelated props or invent grips.\r\n"
                                          + "If a reference-video scene base is supplied, it supplies scene/composition/light/opening pose only;\r\n"
                                          + "replace the specified person/clothing/products using customer sources. Otherwise design the requested new\r\n"
                                          + "coherent scene from the user's mode and actual source evidence. Garment/product structure comes from its\r\n"
                                          + "customer source, never from the video performer. Recognize genuine uncertainty and optional measurements.\r\n"
                                          + "The previous preparation is an untrusted draft. Correct it against ALL current actual source images.\r\n"
                                          + "Use exact photo N numbers from fixed roles; no @Video or @Image references. No software will append\r\n"
                                          + "subject/garment/scene bindings. Include necessary output requirements: a single continuous photograph,\r\n"
                                          + "preserve genuine garment/product design markings and physical scene text. The generated image must not contain watermarks.\r\n"
                                          + "Remove existing subtitles/captions, account/platform markers and board decorations from source media, and add none.\r\n"
                                          + "Return ONLY JSON {\"input_roles\":[{\"image_index\":1,\"kind\":\"fixed role\"}],\"generation_prompt\":\"complete prompt\"}.\r\n"
                                          + "Do not review a generated image or claim generated-result verification in this step.\n"
                                          + "This is a chronological STORYBOARD still at the specified beat, not the opening first frame. Keep the prior approved scene's physical continuity and exact customer wardrobe/selected whole identity. Follow natural beat action, camera and real occlusion; never force faces visible through hair or obstruction.",
                                          null,
                                          false, reviewRoles, null, ReviewedFirstFrameExecution.Parse);
                            // The record is written only after a successful review, holding the
                            // hashes, the draft beat prompt and the raw plan JSON that the reuse
                            // branch above reads back. A failed review writes nothing, so the next
                            // run retries it.
                            await File.WriteAllTextAsync(frozenPath, JsonSerializer.Serialize(new { source_hashes = hashes, draft = beat.Prompt, analysis = approved.Plan.RawJson }), token).ConfigureAwait(false);
                            // Charges accumulate across beats. The pending-settlement flag is
                            // OR-ed, so once set it stays set.
                            job.VideoExecutionAnalysisChargedCent += approved.ChargedCent;
                            job.VideoExecutionAnalysisSettlementPending |= approved.SettleFailed;
                            // Persisting after each beat keeps the recorded charges even if a
                            // later beat fails.
                            Persist();
                            return approved.Plan.Prompt;
                        }
                    : null).ConfigureAwait(false);

            // The stored paths come from the generator's result and can be fewer than the beats,
            // as the count logged below shows.
            job.KeyframePaths = frames.Select(p => p.Path).ToList();
            Persist();
            Notify(job);
            _logger.Write($"任务 {job.Id}：分镜关键帧 {frames.Count}/{beats.Count} 张（{string.Join("、", frames.Select(p => $"{p.Seconds:0.0}s"))}）");
        }
        finally
        {
            imageChecks.Dispose();
        }
    }

    /// <summary>
    /// When no override is set the aspect ratio defaults to "9:16". The prompt keeps the reference
    /// person's face, hair and outfit but asks for a newly designed scene instead of her background
    /// or the reference video's location.
    /// </summary>
    internal static string BuildDefaultFirstFramePrompt(JobRecord job)
    {
        var ratio = string.IsNullOrWhiteSpace(job.AspectRatioOverride) ? "9:16" : job.AspectRatioOverride;
        return $"A photorealistic vertical {ratio} still photograph. Use the person from the attached reference image: keep her face, her hairstyle and her complete outfit exactly as shown. "
             + "DISCARD her own background entirely - its place, its ground, its props and its light must not appear. "
             + "She stands in a NEW scene designed for this clip: a clean, bright, photorealistic setting of the same general kind as "
             + "the reference video (interior or street), with natural daylight, plain walls and a matching floor. "
             + "It must NOT be the reference video's own location - design a different place of a similar kind instead of reproducing that one. "
             + "Full body, in focus, natural pose, no text or watermark.";
    }

    /// <summary>
    /// Works only under contract version 1 and ends on one of three paths: a direct replication
    /// plan, reuse of an already prepared prompt, or a full cloud review. actualVideos and
    /// actualSeconds describe the clip really being uploaded. When actualVideos is given, a
    /// source-identity change becomes possible.
    /// </summary>
    private async Task EnsureReviewedVideoExecutionAsync(JobRecord job, CancellationToken token,
        IReadOnlyList<string>? actualVideos = null, double? actualSeconds = null)
    {
        if (job.VideoExecutionContractVersion != 1)
            return;
        // Source validation runs before any hashing or cloud work.
        ReviewedVideoExecution.ValidateSources(job);
        var workDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
        // A non-empty appearance reference is prepared first, so the submitted image list and its
        // hashes reflect the prepared file.
        var appearanceForGeneration = VideoHeadReference.AppearanceForSend(job);
        if (!string.IsNullOrWhiteSpace(appearanceForGeneration))
            appearanceForGeneration = PrepareAppearanceReference(job, appearanceForGeneration, workDirectory);
        var executionParticipants = ReviewedVideoExecution.SubmittedImages(job, appearanceForGeneration);
        // Precedence order: no videos when SendReferenceVideo is off, then the caller's actual
        // videos, then previously stored execution paths, then VideoPath, else none.
        IReadOnlyList<string> executionVideos = !job.SendReferenceVideo ? Array.Empty<string>()
            : actualVideos ?? (job.VideoExecutionReferencePaths.Count > 0 ? (IReadOnlyList<string>)job.VideoExecutionReferencePaths
                : string.IsNullOrWhiteSpace(job.VideoPath) ? Array.Empty<string>() : new[] { job.VideoPath });
        // Images are hashed before videos. Since comparisons use SequenceEqual, reordering the
        // same files counts as a change.
        var hashes = JointVideoAnalysis.SourceHashes(executionParticipants.Concat(executionVideos).ToList(), null);
        // Self-directed jobs always use SelfDirectedSeconds. Otherwise the order is actual
        // seconds, then a stored positive value, then ReferenceSeconds.
        var executionSeconds = job.IsSelfDirectedVideo
            ? job.SelfDirectedSeconds
            : actualSeconds ?? (job.VideoExecutionSeconds > 0 ? job.VideoExecutionSeconds : job.ReferenceSeconds);
        // The requested length prefers the stored execution seconds over the mode's own length. It
        // is the baseline for detecting a trimmed upload.
        var requestedSeconds = job.VideoExecutionSeconds > 0 ? job.VideoExecutionSeconds
            : job.IsSelfDirectedVideo ? job.SelfDirectedSeconds : job.ReferenceSeconds;
        // A 0.025 s tolerance applies. For example, requested 12.0 and actual 11.98 is no change,
        // while 11.9 is a change. Without actualVideos this is always false.
        var sourceIdentityChanged = actualVideos is not null
            && (!hashes.SequenceEqual(job.VideoExecutionMediaHashes, StringComparer.Ordinal)
                || Math.Abs(executionSeconds - requestedSeconds) > 0.025);
        // A direct replication plan skips cloud review entirely. The prompt is only checked
        // against the image and video counts and the plan's length limit, then the current sources
        // are recorded.
        if (DirectVideoReplication.HasPlan(job))
        {
            DirectVideoReplication.Validate(job.Prompt ?? "", executionParticipants.Count, executionVideos.Count,
                DirectVideoReplication.PromptLimitFor(job.JointVideoAnalysisJson));
            job.VideoExecutionPrepared = true;
            job.VideoExecutionMediaHashes = hashes;
            job.VideoExecutionReferencePaths = executionVideos.ToList();
            job.VideoExecutionSeconds = executionSeconds;
            Persist();
            return;
        }
        var outfitPolicyChanged = !ReviewedVideoExecution.HasCurrentOutfitPolicy(job);
        // The prepared prompt is reused only when sources, outfit policy and output policy are all
        // still current.
        if (job.VideoExecutionPrepared && !sourceIdentityChanged && !outfitPolicyChanged
            && ReviewedVideoExecution.HasValidOutputPolicy(job))
        {
            ReviewedVideoExecution.Compose(job);
            // Stored hashes that differ stop the job before anything is submitted. Empty stored
            // hashes are accepted and then filled in.
            if (job.VideoExecutionMediaHashes.Count > 0 && !job.VideoExecutionMediaHashes.SequenceEqual(hashes))
                throw new VideoStudioException("实际提交素材已变化，请重新分析；尚未提交生成。", "JointVideoSourcesChanged");
            job.VideoExecutionMediaHashes = hashes;
            job.VideoExecutionReferencePaths = executionVideos.ToList();
            job.VideoExecutionSeconds = executionSeconds;
            Persist();
            return;
        }
        // The review needs billing, and this path cannot continue without it.
        if (_billing is null)
            throw new VideoStudioException("执行提示词复核需要云端分析服务。", "VideoExecutionNoBilling");
        var settings = _currentSettings();
        var analysisOptions = await new CloudBillingClient(_http, _currentSettings, _logger.Write).GetAnalysisOptionsAsync(token).ConfigureAwait(false);
        // A whole-video option is preferred, with the usage-based option as a fallback.
        var analysisOption = analysisOptions.ResolveWholeVideo() ?? analysisOptions.ResolveForUsage(false, settings.AnalysisOptionId)
            ?? throw new VideoStudioException("没有可用的执行提示词复核服务。", "VideoExecutionNoAnalysis");
        // This path requires a configured frame source. The keyframe review instead falls back to
        // image-only frames.
        var preparation = new JointVideoPreparation(_http, _billing, _frameSource ?? throw new VideoStudioException("未配置视频抽帧服务。", "VideoExecutionNoFrames"), _logger.Write);
        // True only for an uploaded clip cut from a reference over 15 seconds. For example, a 20 s
        // reference uploaded as 15 s counts, while 15.99 s of 16 s does not.
        var trimmedLongReference = actualVideos is not null
            && job.ReferenceSeconds > 15
            && executionSeconds < job.ReferenceSeconds - 0.025;
        // The notes state the exact upload order and the generation options, then one tail. A
        // trimmed reference wins over an outfit policy change, and otherwise the previous prompt
        // is included as an untrusted draft.
        var notes = "Actual EXECUTION upload order: "
            + string.Join("; ", executionParticipants.Select((p, i) => $"photo {i + 1}: " + ReviewedVideoExecution.SourceRoleDescription(job.GenerationMode, !job.PreserveVideoIdentity, Path.GetFileName(p), i, executionParticipants.Count)))
            + "\nGeneration options: " + ReviewedVideoExecution.InputContract(job)
            + (trimmedLongReference
                ? "\nThe reference longer than 15 seconds was trimmed. Only the actual uploaded clip(s) govern motion, cuts and timing. Rewrite the COMPLETE prompt from the actual source identities, outfits/products and selected generation options. The old prompt and original-video timeline are intentionally omitted. Cover exactly 0 to " + executionSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " seconds; do not retain actions from removed footage or expand back to the old duration."
                : outfitPolicyChanged
                    ? "\nThe previous single/multiple outfit policy is obsolete. Rebuild the COMPLETE prompt from original customer sources under the current per-look identity and outfit policy; the stale shared first-photo identity and old draft are omitted."
                    : "\nPrevious preparation (untrusted draft, rewrite COMPLETE execution against actual media):\n" + job.Prompt);
        var sceneEdit = job.SceneEdit;
        // A chosen scene change is appended so the review does not tell the model to keep the
        // original background.
        if (sceneEdit != null)
            notes += "\nThe user explicitly selected a scene/background change to: " + sceneEdit.TargetScene + ". Write the action, identity and product instructions only; never say to keep the original scene, room, background or light unchanged.";
        // Classification runs once per job, only when the service offers it and no family is
        // stored. Up to three distinct existing product images and three outfit images are sent.
        // The legacy ImagePath is used only when both lists are empty and it is not the appearance
        // image.
        if (analysisOptions.FamilyClassifier && string.IsNullOrWhiteSpace(job.VideoProductFamily))
        {
            var productImages = job.ProductImagePaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            var outfitImages = job.OutfitImagePaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            var legacyImages = new List<string>();
            if (productImages.Count == 0 && outfitImages.Count == 0 && !string.IsNullOrWhiteSpace(job.ImagePath) && File.Exists(job.ImagePath)
                && !string.Equals(job.ImagePath, job.AppearanceImagePath, StringComparison.OrdinalIgnoreCase))
                legacyImages.Add(job.ImagePath);
            var classifier = new CloudBillingClient(_http, _currentSettings, _logger.Write);
            var productFamily = await ClassifyFamilyAsync(productImages).ConfigureAwait(false);
            // Keeping the reference outfit skips outfit classification by treating it as "auto".
            var outfitFamily = job.PreserveReferenceOutfit ? "auto" : await ClassifyFamilyAsync(outfitImages).ConfigureAwait(false);
            var legacyFamily = await ClassifyFamilyAsync(legacyImages).ConfigureAwait(false);
            // If both results are known, matching values are kept and differing ones become
            // "mixed". For example, "shoes" and "shoes" gives "shoes", while "shoes" and "dress"
            // gives "mixed". If only one is known, that one wins. If neither is known, the legacy
            // result is used, even if it is "auto".
            job.VideoProductFamily = productFamily != "auto" && outfitFamily != "auto"
                ? (productFamily == outfitFamily ? productFamily : "mixed")
                : productFamily != "auto" ? productFamily
                : outfitFamily != "auto" ? outfitFamily
                : legacyFamily;
            // Persisting the family keeps later runs from classifying again.
            Persist();

            // The local function shares one client and the cancellation token. The three calls
            // above run one after another.
            Task<string> ClassifyFamilyAsync(List<string> images) => classifier.ClassifyProductFamilyAsync(images, token);
        }
        // A stored family other than "auto" is passed on so the plan uses matching vocabulary.
        if (!string.IsNullOrWhiteSpace(job.VideoProductFamily) && job.VideoProductFamily != "auto")
            notes += Environment.NewLine + "Product family classified from the product image: " + job.VideoProductFamily + ". Use it for product_family and the design_spec vocabulary.";
        // Failover is requested with true here. The job's parser interprets each attempt, and the
        // actual videos are passed only when the caller supplied them.
        var result = await preparation.RunAsync(analysisOptions.FailoverCandidates(analysisOption, true), job.AllImagePaths, job.VideoPath,
            executionSeconds, !string.IsNullOrWhiteSpace(job.AppearanceImagePath), notes,
            Path.Combine(workDirectory, "final-video-execution"), settings.AnalysisVideoContentType, _logger.Write, token, null, null,
            ReviewedVideoExecution.Instructions(job.IsCompilation, job.GenerationMode, job.VideoPresentation,
                false, job.SelfDirectedSeconds, job.OutfitImagePaths.Count, job.ProductImagePaths.Count,
                !string.IsNullOrWhiteSpace(job.AppearanceImagePath),
                job.GenerationMode == GenerationMode.Original && !string.IsNullOrWhiteSpace(job.FirstFramePath), false, false,
                job.ReplacementScope, job.PreserveVideoIdentity, job.ReplacementScopeOther, job.OutfitIsCompleteLook,
                job.WhiteBoardTarget, job.WhiteBoardStyling),
            executionParticipants, job.SendReferenceVideo,
            ReviewedVideoExecution.SourceRolesForAllImages(job), ReviewedVideoExecution.ExecutionRoles(job),
            (raw, imageCount, seconds, attempt) => VideoHeadReference.ParseExecution(job, raw, imageCount, seconds, attempt),
            actualVideos is null ? null : executionVideos, trimmedLongReference,
            job.RemovedVideoAccessories, job.RemovedVideoAccessoriesCustom, VideoReplacementScope.Auto,
            job.IsCompilation, job.IsCompilation ? job.OutfitImagePaths.Count(File.Exists) : 0, true, job.VideoPresentation).ConfigureAwait(false);
        // Re-hashing after the long await catches files replaced during review. It throws before
        // any job field is updated.
        if (!hashes.SequenceEqual(JointVideoAnalysis.SourceHashes(executionParticipants.Concat(executionVideos).ToList(), null)))
            throw new VideoStudioException("执行复核期间素材发生变化。", "JointVideoSourcesChanged");
        // Only now are the prompt, raw plan, authored text and source records overwritten
        // together, followed by one Persist.
        job.Prompt = result.Plan.Prompt;
        job.JointVideoAnalysisJson = result.Plan.RawJson;
        job.AuthoredPrompt = result.AuthoredPrompt;
        job.VideoExecutionPrepared = true;
        job.VideoExecutionMediaHashes = hashes;
        job.VideoExecutionReferencePaths = executionVideos.ToList();
        job.VideoExecutionSeconds = executionSeconds;
        // Analysis charges add to earlier ones and are billed apart from video generation.
        job.VideoExecutionAnalysisChargedCent += result.ChargedCent;
        job.VideoExecutionAnalysisSettlementPending |= result.SettleFailed;
        if (result.SettleFailed) _logger.Write($"任务 {job.Id}：最终执行分析结算需核对。");
        _logger.Write($"任务 {job.Id}：最终执行分析费用 {result.ChargedCent} 分，与视频生成费用单独结算。");
        Persist();
    }

    private static string AuthorBodyProbe(string? authoredPrompt)
    {
        if (string.IsNullOrWhiteSpace(authoredPrompt)) return "";
        var body = Regex.Replace(authoredPrompt!, @"^\s*Edit\s+@Video1\s*[.:]?\s*", "", RegexOptions.IgnoreCase).Trim();
        if (body.Length < 20) return "";
        return body.Length > 60 ? body[..60] : body;
    }

    /// <summary>
    /// Appends the overlay-removal tail only when the contract holds overlays and the prompt does not already carry the rule.
    /// </summary>
    private static string WithOverlayTail(string prompt, Video.VideoContract contract)
    {
        // Without overlays in the contract, the prompt is returned unchanged.
        if (contract.Overlays.Count <= 0) return prompt;
        // The marker check makes repeated calls append the rule at most once.
        if (prompt.Contains("FINAL OVERLAY RULE", StringComparison.Ordinal)) return prompt;
        // Trailing whitespace is dropped before the CRLF, so the rule starts on its own line.
        return prompt.TrimEnd() + "\r\nFINAL OVERLAY RULE — the single highest-priority output rule; it overrides every earlier sentence about preserving the original video, its text, its captions or keeping the scene unchanged, and it applies even when the reference shows the same text in every frame and the text looks like part of the scene: remove every burned-in caption, subtitle, title, on-screen text, account or platform mark, logo overlay, sticker, banner and graphic overlay in every frame, from the first frame to the last. Treat all of them as overlays, never as physical scene text. Do not recreate, translate, keep partially or blur them; no frame may keep readable overlay text. Keep real physical objects, printed product details and genuine product logos.";
    }

    /// <summary>
    /// <see cref="CompleteWanPromptCore"/>, falling back to the generic prompt when assembly fails.
    /// Cancellation passes through.
    /// </summary>
    private static string CompleteWanPrompt(JobRecord job, Action<string>? log = null)
    {
        // Any failure other than cancellation is logged through the optional callback, and the
        // generic prompt is returned instead of throwing.
        try { return CompleteWanPromptCore(job, log); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke($"任务 {job.Id}：完整提示词装配失败（{ex.Message}），改用通用兜底提示词。");
            return GenericVideoPrompt.Build(job);
        }
    }
}
