/*
 * Prepares video job records for submission and loads a past video job back into the editor. The
 * batch path and the long-video segment path both work the same way. Each marks the record as
 * analyzing, registers it, and builds the prompt, then copies the result onto the record, marks it
 * Queued and hands it to _submit. If any exception occurs, the record is marked Cancelled or
 * Failed, reported through _preparationUpdated, and the exception is rethrown. Long segments can
 * also skip the analyzer through a face-only or authored route, and always pass through
 * FinalizeLongVideoPrompt before queuing. RestoreVideoForRerun checks a recovered copy of a past
 * job completely before it clears and refills the workspace.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Video;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Marks the batch selection as submitted and takes its source video out of VideoBatchVideos,
    /// skipping that step when sourceVideo is null. UpdateVideoBatch then recomputes the batch
    /// state from the changed list.
    /// </summary>
    public void CompleteVideoBatchSelection(PhotoBatchSelection item, string sourceVideo)
    {
        item.MarkSubmitted();
        if (sourceVideo is not null) VideoBatchVideos.Remove(sourceVideo);
        UpdateVideoBatch();
    }

    public async Task PrepareVideoBatchRecordAsync(JobRecord record, PhotoBatchSelection item, string sourceVideo, CancellationToken token, Action checkAccount)
    {
        // The status and detail are set before _registerPreparing runs, so whatever registers the
        // record sees it already in the analyzing state.
        record.Status = JobStatus.AnalyzingPrompt;
        record.StatusDetail = "正在分析批量视频素材…";
        _registerPreparing?.Invoke(record);
        try
        {
            // The request copies the record's inputs and options one to one, with list settings
            // taken as arrays. The progress callback pushes each stage text to the record, to
            // SubmissionStage and to _preparationUpdated, so the UI follows the analysis live.
            var outcome = await PromptWorkflow.RunAsync(new PromptAnalysisRequest(
                false,
                record.OutfitImagePaths,
                record.VideoPath,
                record.ReferenceSeconds,
                null,
                AnalysisAppearancePath(record),
                record.GenerationMode,
                record.ProductImagePaths,
                record.VideoPresentation,
                record.IsSelfDirectedVideo,
                record.SelfDirectedSeconds,
                record.SendFirstFrame,
                record.SendKeyframes,
                record.SendSubjectPhotos,
                record.SendReferenceVideo,
                record.FirstFrameBaseSeconds,
                record.Id)
            {
                UseLookbookReferenceVideo = record.UseLookbookReferenceVideo,
                RemovedVideoAccessories = record.RemovedVideoAccessories.ToArray(),
                RemovedVideoAccessoriesCustom = record.RemovedVideoAccessoriesCustom.ToArray(),
                SelectedAccessoryProductIndices = record.SelectedAccessoryProductIndices.ToArray(),
                RequiredProductImageIndices = record.RequiredProductImageIndices.ToArray(),
                ReplacementScope = record.ReplacementScope,
                ReplacementScopeOther = record.ReplacementScopeOther,
                PreserveVideoIdentity = record.PreserveVideoIdentity,
                PreserveReferenceOutfit = record.PreserveReferenceOutfit
            }, text =>
            {
                record.StatusDetail = text;
                SubmissionStage = text;
                _preparationUpdated?.Invoke(record);
            }, token: token);
            // Cancellation and the caller's account check run again after the await. A run that
            // was cancelled or whose account became invalid during analysis therefore never
            // reaches the queue.
            token.ThrowIfCancellationRequested();
            checkAccount();
            // A failed outcome and a successful one with a blank prompt are treated alike: both
            // become an exception that the catch below turns into a Failed record.
            if (!outcome.Success || string.IsNullOrWhiteSpace(outcome.Prompt))
                throw new InvalidOperationException(outcome.Message);
            record.Prompt = outcome.Prompt;
            record.JointVideoAnalysisJson = outcome.JointVideoAnalysisJson;
            record.AuthoredPrompt = outcome.AuthoredPrompt;
            // Null lists from the outcome become empty lists, so the record never holds null
            // hashes.
            record.JointVideoSourceHashes = outcome.JointVideoSourceHashes?.ToList() ?? [];
            record.VideoExecutionContractVersion = outcome.VideoExecutionContractVersion;
            record.VideoContractVersion = outcome.VideoContractVersion;
            record.VideoExecutionPrepared = outcome.VideoExecutionPrepared;
            record.VideoExecutionInputContract = outcome.VideoExecutionInputContract;
            if (outcome.VideoPromptSnapshot is not null)
                record.VideoPromptSnapshot = new Dictionary<string, VideoPromptVersion>(outcome.VideoPromptSnapshot);
            record.ReferenceIntent = outcome.ReferenceIntent;
            record.SubjectImageKinds = outcome.SubjectImageKinds?.ToList() ?? [];
            // Batch video records always carry exactly one person of ours.
            record.OurPersonCount = 1;
            record.Status = JobStatus.Queued;
            record.StatusDetail = "等待执行";
            _submit(record);
            // The batch view is refreshed only after the record has been handed to _submit.
            UpdateVideoBatch();
        }
        catch (Exception ex)
        {
            // OperationCanceledException and its subclasses map to Cancelled, and every other
            // exception maps to Failed. In both cases CompletedAt is stamped, listeners are
            // notified, and the bare throw rethrows the original exception to the caller.
            record.Status = ex is OperationCanceledException ? JobStatus.Cancelled : JobStatus.Failed;
            record.ErrorMessage = ex.Message;
            record.StatusDetail = "批量视频准备未完成";
            record.CompletedAt = DateTimeOffset.Now;
            _preparationUpdated?.Invoke(record);
            throw;
        }
    }

    /// <summary>长视频分段提交流水线。传入 authoredPrompt 时先走 authored-only 路径，
    /// 校验失败再降级为分段分析。</summary>
    public async Task PrepareLongVideoSegmentRecordAsync(JobRecord record, CancellationToken token, Action checkAccount, string? authoredPrompt = null, string? inventoryJson = null)
    {
        // Follows the same state sequence as the batch path: analyzing, then queued or
        // cancelled/failed, with _registerPreparing called first.
        record.Status = JobStatus.AnalyzingPrompt;
        record.StatusDetail = "正在分析分段素材…";
        _registerPreparing?.Invoke(record);
        try
        {
            // Face-only case: the reference outfit is kept and no outfit image was given. The
            // prompt is built from the video contract alone and no analysis call is made.
            if (record.PreserveReferenceOutfit && record.OutfitImagePaths.Count == 0)
            {
                // 只换脸：没有衣服参考图时不调分析器，直接用固定单段指令作为最终提示词。
                token.ThrowIfCancellationRequested();
                checkAccount();
                PrepareLongVideoFaceOnlyRecord(record);
                FinalizeLongVideoPrompt(record);
                record.Status = JobStatus.Queued;
                record.StatusDetail = "等待执行";
                _submit(record);
                return;
            }
            if (!string.IsNullOrWhiteSpace(authoredPrompt))
            {
                // authored-only 模式有自己的合法性校验；校验失败时降级回分析路径，
                // 而不是把整条流水线判死。
                var authoredApplied = false;
                token.ThrowIfCancellationRequested();
                checkAccount();
                // Any failure other than cancellation is reported as a status message, and control
                // falls through to the analysis path. The authored route may already have written
                // record.Prompt before failing, but the analysis path reassigns the prompt and
                // contract fields when it succeeds.
                try { PrepareLongVideoRecordFromAuthored(record, authoredPrompt, inventoryJson); authoredApplied = true; }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { record.StatusDetail = "计划提示词未通过校验，改回分段分析…"; _preparationUpdated?.Invoke(record); }
                if (authoredApplied)
                {
                    FinalizeLongVideoPrompt(record);
                    record.Status = JobStatus.Queued; record.StatusDetail = "等待执行";
                    _submit(record); return;
                }
            }
            // Same request as the batch path, except that PlatformPurpose marks it as a long-video
            // segment.
            var outcome = await PromptWorkflow.RunAsync(new PromptAnalysisRequest(
                false,
                record.OutfitImagePaths,
                record.VideoPath,
                record.ReferenceSeconds,
                null,
                AnalysisAppearancePath(record),
                record.GenerationMode,
                record.ProductImagePaths,
                record.VideoPresentation,
                record.IsSelfDirectedVideo,
                record.SelfDirectedSeconds,
                record.SendFirstFrame,
                record.SendKeyframes,
                record.SendSubjectPhotos,
                record.SendReferenceVideo,
                record.FirstFrameBaseSeconds,
                record.Id)
            {
                UseLookbookReferenceVideo = record.UseLookbookReferenceVideo,
                RemovedVideoAccessories = record.RemovedVideoAccessories.ToArray(),
                RemovedVideoAccessoriesCustom = record.RemovedVideoAccessoriesCustom.ToArray(),
                SelectedAccessoryProductIndices = record.SelectedAccessoryProductIndices.ToArray(),
                RequiredProductImageIndices = record.RequiredProductImageIndices.ToArray(),
                ReplacementScope = record.ReplacementScope,
                ReplacementScopeOther = record.ReplacementScopeOther,
                PreserveVideoIdentity = record.PreserveVideoIdentity,
                PreserveReferenceOutfit = record.PreserveReferenceOutfit,
                PlatformPurpose = "long-video-segment"
            }, text =>
            {
                record.StatusDetail = text;
                SubmissionStage = text;
                _preparationUpdated?.Invoke(record);
            }, token: token);
            token.ThrowIfCancellationRequested();
            checkAccount();
            if (!outcome.Success || string.IsNullOrWhiteSpace(outcome.Prompt))
                throw new InvalidOperationException(outcome.Message);
            record.Prompt = outcome.Prompt;
            record.JointVideoAnalysisJson = outcome.JointVideoAnalysisJson;
            record.AuthoredPrompt = outcome.AuthoredPrompt;
            record.JointVideoSourceHashes = outcome.JointVideoSourceHashes?.ToList() ?? [];
            record.VideoExecutionContractVersion = outcome.VideoExecutionContractVersion;
            record.VideoContractVersion = outcome.VideoContractVersion;
            record.VideoExecutionPrepared = outcome.VideoExecutionPrepared;
            record.VideoExecutionInputContract = outcome.VideoExecutionInputContract;
            if (outcome.VideoPromptSnapshot is not null)
                record.VideoPromptSnapshot = new Dictionary<string, VideoPromptVersion>(outcome.VideoPromptSnapshot);
            record.ReferenceIntent = outcome.ReferenceIntent;
            record.SubjectImageKinds = outcome.SubjectImageKinds?.ToList() ?? [];
            record.OurPersonCount = 1;
            // Finalization can still throw, for example because of an unbound subject image or
            // preflight-only mode. The catch then records the failure instead of queuing.
            FinalizeLongVideoPrompt(record);
            record.Status = JobStatus.Queued;
            record.StatusDetail = "等待执行";
            // Unlike the batch path, no batch view refresh follows submission.
            _submit(record);
        }
        catch (Exception ex)
        {
            record.Status = ex is OperationCanceledException ? JobStatus.Cancelled : JobStatus.Failed;
            record.ErrorMessage = ex.Message;
            record.StatusDetail = "长视频分段准备未完成";
            record.CompletedAt = DateTimeOffset.Now;
            _preparationUpdated?.Invoke(record);
            throw;
        }
    }

    /// <summary>校验最终提示词：必要时补齐角色锁、写出预检文件，并确认每个角色的参考图都已绑定。</summary>
    private static void FinalizeLongVideoPrompt(JobRecord record)
    {
        // A null prompt is treated as empty and rejected at once.
        var prompt = record.Prompt ?? "";
        if (string.IsNullOrWhiteSpace(prompt))
            throw new VideoStudioException("视频最终提示词为空，已阻止提交。", "VideoPromptMissing");
        // Only subjects with at least one non-blank image path count. Subjects without images need
        // neither a lock nor a binding check.
        var subjects = record.Subjects.Where(subject => subject.ImagePaths.Any(path => !string.IsNullOrWhiteSpace(path))).ToList();
        // The lock marker is matched exactly and case-sensitively.
        var hasLock = prompt.Contains("=== SUBJECT_LOCK ===", StringComparison.Ordinal);
        // If the prompt lacks a SUBJECT_LOCK but the record carries subjects with images,
        // compose the subject lock into the prompt before submission.
        if (subjects.Count > 0 && !hasLock)
        {
            try
            {
                var contract = VideoContractBuilder.FromJob(record, false);
                // The authored prompt is preferred as the compose source when present; otherwise
                // the current prompt is recomposed. The result passes through scene editing and
                // validation before it replaces record.Prompt.
                prompt = VideoPromptComposer.Compose(string.IsNullOrWhiteSpace(record.AuthoredPrompt) ? prompt : record.AuthoredPrompt!, contract, 18000, record);
                prompt = VideoSceneEdit.Compose(prompt, record);
                var imageCount = ReviewedVideoExecution.SubmittedImages(record).Count;
                VideoPromptValidator.Validate(prompt, contract, imageCount, record.SendReferenceVideo ? 1 : 0);
                record.Prompt = prompt;
                hasLock = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A composition or validation failure is turned into a subject-missing error, with
                // the original message appended.
                throw new VideoStudioException("额外角色没有进入最终提示词，已阻止提交。" + ex.Message, "VideoSubjectPromptMissing");
            }
        }
        // 预检：把含角色锁后的最终提示词写到工作目录下的 preflight-prompt.txt，
        // 供 AIVIDEO_LONG_VIDEO_PREFLIGHT 在不触发生成下审查
        try
        {
            // Preflight files are written only when a work directory is set. Any exception while
            // writing them is swallowed, so the checks below still run.
            if (!string.IsNullOrWhiteSpace(record.WorkDirectory))
            {
                Directory.CreateDirectory(record.WorkDirectory);
                File.WriteAllText(Path.Combine(record.WorkDirectory, "preflight-prompt.txt"), prompt);
                // The first entry holds two lines, the subject count and the lock flag. It is
                // followed by each subject's kind and label and then its non-blank image paths.
                var extra = new List<string> { $"subjects={subjects.Count}{Environment.NewLine}subjectLock={hasLock}" };
                foreach (var subject in subjects)
                {
                    var label = subject.DisplayLabel;
                    extra.Add($"[{subject.Kind}] {label}");
                    extra.AddRange(subject.ImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
                }
                File.WriteAllText(Path.Combine(record.WorkDirectory, "preflight-subjects.txt"), string.Join(Environment.NewLine, extra));
            }
        }
        catch { }
        if (subjects.Count > 0 && !hasLock)
            throw new VideoStudioException("额外角色没有进入最终提示词，已阻止提交。", "VideoSubjectPromptMissing");
        // Each subject image index must appear as @Image followed by that number. The lookahead
        // stops a prefix match, and the comparison ignores case. For index 3, "@image3," matches,
        // but "@Image31" does not.
        foreach (var subject in subjects)
            foreach (var index in SubjectImageIndices(record, subject))
                if (!System.Text.RegularExpressions.Regex.IsMatch(prompt, $@"@Image{index}(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    throw new VideoStudioException($"角色「{subject.DisplayLabel}」的参考图 @Image{index} 未进入最终提示词，已阻止提交。", "VideoSubjectPromptUnbound");
        // With the variable set to "1", the preflight files above are already written when this
        // throws. The caller's catch then marks the record Failed, and nothing is submitted.
        if (Environment.GetEnvironmentVariable("AIVIDEO_LONG_VIDEO_PREFLIGHT") == "1")
            throw new VideoStudioException("仅预检：最终提示词已写入 preflight-prompt.txt，未提交生成。", "VideoPreflightOnly");
    }

    private static IEnumerable<int> SubjectImageIndices(JobRecord record, JobSubject subject)
    {
        var offset = 0;
        if (record.SendSubjectPhotos)
        {
            if (!string.IsNullOrWhiteSpace(VideoHeadReference.AppearanceForSend(record))) offset++;
            // Every outfit entry counts here, while product and subject paths count only when they
            // are non-blank.
            offset += record.OutfitImagePaths.Count;
        }
        offset += record.ProductImagePaths.Count(path => !string.IsNullOrWhiteSpace(path));
        foreach (var candidate in record.Subjects)
        {
            foreach (var _ in candidate.ImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                offset++;
                // The subject is identified by reference, not by value, so two equal-looking
                // subjects still get separate numbers.
                if (ReferenceEquals(candidate, subject)) yield return offset;
            }
        }
    }

    /// <summary>只换脸分段的最终提示词：不经分析器，直接由视频合约组合并校验，perShotTotal 固定为 1。</summary>
    private static void PrepareLongVideoFaceOnlyRecord(JobRecord record)
    {
        var contract = VideoContractBuilder.FromJob(record, false);
        // An empty string is composed as the authored text, so the contract alone shapes the
        // prompt. Validate runs before any field of the record is assigned, so a failure leaves
        // the record unchanged.
        var prompt = VideoPromptComposer.Compose(string.Empty, contract, 18000, record);
        prompt = VideoSceneEdit.Compose(prompt, record);
        var imageCount = ReviewedVideoExecution.SubmittedImages(record).Count;
        VideoPromptValidator.Validate(prompt, contract, imageCount, record.SendReferenceVideo ? 1 : 0);
        record.Prompt = prompt;
        // The stored analysis is the minimal form: a single shot plus the final prompt.
        record.JointVideoAnalysisJson = JsonSerializer.Serialize(new { perShotTotal = 1, final = prompt });
        record.JointVideoSourceHashes = JointVideoAnalysis.SourceHashes(record.AllImagePaths, record.VideoPath);
        record.VideoExecutionContractVersion = 1;
        record.VideoExecutionInputContract = ReviewedVideoExecution.InputContract(record);
        record.VideoExecutionPrepared = true;
        record.VideoContractVersion = 1;
        record.OurPersonCount = 1;
    }

    private static void PrepareLongVideoRecordFromAuthored(JobRecord record, string authored, string? inventoryJson)
    {
        var contract = VideoContractBuilder.FromJob(record, false);
        // Composes the caller's authored text with the job's contract and validates it in the same
        // way as the face-only path, before the contract fields are written.
        var prompt = VideoPromptComposer.Compose(authored, contract, 18000, record);
        prompt = VideoSceneEdit.Compose(prompt, record);
        var imageCount = ReviewedVideoExecution.SubmittedImages(record).Count;
        VideoPromptValidator.Validate(prompt, contract, imageCount, record.SendReferenceVideo ? 1 : 0);
        record.Prompt = prompt;
        // 没有 inventory 时只写 perShotTotal + final 的最小合同。
        var hasInventory = !string.IsNullOrWhiteSpace(inventoryJson);
        // Invalid inventory JSON throws here, which makes the caller fall back to analysis. The
        // using releases the parsed document, and Clone gives a root element that does not depend
        // on the document staying open.
        using var inventory = hasInventory ? JsonDocument.Parse(inventoryJson!) : null;
        record.JointVideoAnalysisJson = JsonSerializer.Serialize(new
        {
            perShotTotal = 1,
            final = prompt,
            videoInventory = hasInventory ? (object)inventory!.RootElement.Clone() : null
        });
        record.JointVideoSourceHashes = JointVideoAnalysis.SourceHashes(record.AllImagePaths, record.VideoPath);
        record.VideoExecutionContractVersion = 1;
        record.VideoExecutionInputContract = ReviewedVideoExecution.InputContract(record);
        record.VideoExecutionPrepared = true;
        record.VideoContractVersion = 1;
        record.OurPersonCount = 1;
        // Runs last, after every contract field on the record has been set.
        ReviewedVideoExecution.Compose(record);
    }

    /// <summary>用历史视频任务恢复素材和拍摄类型。本方法只修改当前编辑区，
    /// 不会自动排队。</summary>
    public void RestoreVideoForRerun(JobRecord source)
    {
        // Refuses to restore while a submission or analysis is running, so workspace fields are
        // not swapped underneath it.
        if (IsSubmitting || IsAnalyzing) throw new VideoStudioException("工作台正在准备任务，请完成后再带入历史素材。", "WorkspaceBusy");
        if (source.TaskKind != JobTaskKind.Video) throw new ArgumentException("请选择视频任务。", nameof(source));
        source = JobRetryFactory.CopyForRecovery(source);
        if (JobRetryFactory.HasUnconfirmedVideoSubmission(source)) throw new VideoStudioException("上次提交的结果尚未确认，请先查询已有结果。", "VideoSubmissionUnconfirmed");
        VideoSceneEdit.ValidateSource(source);
        var imagePaths = source.OutfitImagePaths.ToArray();
        var productPaths = source.ProductImagePaths.ToArray();
        // Lists the non-blank paths among images, products, the appearance image and the video
        // whose files no longer exist. Blank paths are not treated as missing.
        var missing = imagePaths.Concat(productPaths).Append(source.AppearanceImagePath).Append(source.VideoPath).Where(path => !string.IsNullOrWhiteSpace(path) && !File.Exists(path)).ToArray();
        // A restore also fails when the job had no outfit images at all; in that case the list of
        // missing names can be empty.
        if (imagePaths.Length == 0 || missing.Length > 0) throw new VideoStudioException("历史素材不完整，请先找回原文件：" + string.Join("、", missing.Select(Path.GetFileName)), "HistorySourceMissing");
        // The appearance image counts as one slot. For example, 3 outfit images, 2 products and an
        // appearance image make 6, which is checked against InputImageLimit.
        if (imagePaths.Length + productPaths.Length + (string.IsNullOrWhiteSpace(source.AppearanceImagePath) ? 0 : 1) > InputImageLimit) throw new VideoStudioException("历史图片超过当前工作台上限，请先整理素材后重新制作。", "TooManyImages");
        // Each image must report a positive width and height. A file that exists but cannot be
        // read as an image is rejected here.
        foreach (var file in imagePaths.Concat(productPaths).Append(source.AppearanceImagePath).Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            var size = SelfDirectedVideo.ReadSize(file!);
            if (size.Width <= 0 || size.Height <= 0) throw new VideoStudioException("历史图片无法读取：" + Path.GetFileName(file), "HistorySourceUnreadable");
        }
        // Every check above completes before this call, so a rejected restore leaves the current
        // workspace untouched.
        ClearWorkspaceInputsForRerun();
        TaskKind = JobTaskKind.Video;
        // Maps the presentation to a selector index: Product gives 2, the multi-product mode or a
        // compilation gives 1, and anything else gives 0.
        VideoPresentationIndex = source.VideoPresentation == VideoPresentationMode.Product ? 2 : source.VideoPresentation == VideoPresentationMode.SameModelVideoMultiProduct || source.IsCompilation ? 1 : 0;
        // A job with an original workflow always uses index 0. Otherwise self-directed gives 2,
        // text-to-video gives 1, and other modes give 0.
        VideoCaptureIndex = source.OriginalVideoWorkflow is null ? (source.IsSelfDirectedVideo ? 2 : source.GenerationMode == GenerationMode.TextToVideo ? 1 : 0) : 0;
        // A duration not in SelfDirectedVideo.Durations makes IndexOf return -1, which is clamped
        // to the first entry.
        SelfDirectedDurationIndex = Math.Max(0, Array.IndexOf(SelfDirectedVideo.Durations.ToArray(), source.SelfDirectedSeconds));
        ClearAppearanceImage();
        // Products are emptied before the outfit images are set, and only then restored from the
        // past job.
        SetProductImagePaths([]);
        SetImagePathsDetailed(imagePaths);
        SetProductImagePaths(productPaths);
        // The imported outfit path is set only when the stored product index is within the
        // restored product list; otherwise it is null.
        _importedOutfitPath = source.ImageOutfitProductIndex is int imageProductIndex && imageProductIndex >= 0 && imageProductIndex < productPaths.Length ? productPaths[imageProductIndex] : null;
        SetAppearanceImagePath(source.AppearanceImagePath);
        // Keeping the video identity gives 2, having an appearance image gives 1, and neither
        // gives 0.
        VideoIdentityIndex = source.PreserveVideoIdentity ? 2 : string.IsNullOrWhiteSpace(source.AppearanceImagePath) ? 0 : 1;
        PreserveReferenceOutfit = source.PreserveReferenceOutfit;
        SetVideoPath(source.VideoPath);
        if (source.WhiteBoardTarget) { SetCompleteOutfitTarget(true); IsWhiteBoardTarget = true; OnPropertyChanged(nameof(IsWhiteBoardTarget)); }
        IsMagiVideo = string.Equals(source.VideoModelId, "magi-2", StringComparison.OrdinalIgnoreCase);
        // The Magi flag takes precedence: reshoot is set only for the two listed model ids when
        // the model is not Magi.
        IsReferenceReshoot = !IsMagiVideo && (string.Equals(source.VideoModelId, "sd2-5-720p", StringComparison.OrdinalIgnoreCase) || string.Equals(source.VideoModelId, "sd2-5-1080p", StringComparison.OrdinalIgnoreCase));
        // Replacement scope, accessories, audio and prompt state are reset rather than copied from
        // the past job, matching the notice shown to the user.
        ReplacementScope = VideoReplacementScope.WholeFigure;
        ReplacementScopeOther = string.Empty;
        RestoreVideoAccessoryRemoval(Array.Empty<VideoAccessory>(), Array.Empty<string>());
        OverlayReferenceAudio = false; Title = source.Title + " · 重新制作"; Prompt = ""; _jointVideoPrompt = null; _jointVideoAnalysisJson = null; _jointVideoSourceHashes = []; _videoExecutionContractVersion = 0; _videoContractVersion = 0; _videoExecutionPrepared = false; _videoExecutionInputContract = null;
        _catalogSource = source.CatalogSource; _catalogSourcePath = source.ImagePath; _catalogSourceVideo = false;
        SetQianchuanSource(source.QianchuanSource);
        _selectedLibraryModel = null; SetShootingLibraryInputs(source.SelectedLibraryAssets, source.SelectedLibraryModel, source.AppearanceImagePath);
        // Jobs without an original workflow get a notice explaining what was not carried over;
        // jobs with one show the scene edit summary instead.
        _videoRerunWorkflowMode = source.OriginalVideoWorkflow?.Mode; SubmitNotice = _videoRerunWorkflowMode is null ? "历史素材和拍摄类型已带入。历史任务的替换范围、配饰、场景、音频和生成内容不会带入；请按当前工作台重新确认素材和摆放后再生成，分析和提示词会重新生成。" : SceneEditSummary; RaiseSceneEditChanged(); RefreshReadiness();
    }

    /// <summary>
    /// Resets every workspace input and all prepared video state to its default, including batches,
    /// references, buyer-show data and the rerun workflow mode.
    /// </summary>
    private void ClearWorkspaceInputsForRerun()
    {
        ClearSceneEdit(); ClearVideoBatch(); ClearPhotoBatch(); ClearReferenceBatch(); ClearReferenceVideos(); ClearStyleReferenceImages(); ClearPhotoStyle(); ClearPhotoBackgrounds(); ClearImportedOutfit(); ClearAppearanceImage(); ClearProductImages(); SetImagePath(null); SetCompleteOutfitTarget(false); ClearExtraImages(); ClearImageFixedAction(1); ClearImageFixedAction(2); ClearImageFixedAction(3);
        RestoreVideoAccessoryRemoval(Array.Empty<VideoAccessory>(), Array.Empty<string>());
        SetVideoPath(null); VideoPresentationIndex = 0; VideoIdentityIndex = 0; ImageIdentityModeIndex = 0; PreserveReferenceOutfit = false; OverlayReferenceAudio = false; ReplacementScope = VideoReplacementScope.WholeFigure; ReplacementScopeOther = string.Empty; IsReferenceReshoot = false; IsMagiVideo = false; ImageReplicatePose = false;
        PendingBuyerShow = null; BuyerShowStyling = null; BuyerShowFramingPlan = null; BuyerShowFixedActionPaths = null;
        SubmitError = string.Empty; SubmitNotice = string.Empty; Prompt = string.Empty; _jointVideoPrompt = null; _jointVideoAnalysisJson = null; _jointVideoSourceHashes = []; _videoExecutionContractVersion = 0; _videoContractVersion = 0; _videoExecutionPrepared = false; _videoExecutionInputContract = null; _videoRerunWorkflowMode = null; RaiseSceneEditChanged();
    }
    /// <summary>
    /// Maps the workflow mode to its display label; any unrecognised mode gets the default label.
    /// </summary>
    private static string WorkflowName(VideoWorkflowSubmission workflow) => workflow.Mode switch { "remake" => "参考重拍", "background" => "换背景", "extend" => "视频续写", _ => "原创内容" };
    public int VideoWorkflowSeconds => ResolveOutputSeconds();
    /// <summary>源视频与背景图的身份签名（路径+大小+修改时间）。</summary>
    private string SceneVideoSignature()
    {
        // Builds a signature from path, byte length and last-write ticks, so replacing or
        // modifying either file changes it. A null or missing file contributes an empty part.
        static string Of(string? path) => path is not null && File.Exists(path) ? $"{path}|{new FileInfo(path).Length}|{File.GetLastWriteTimeUtc(path).Ticks}" : "";
        return $"{Of(Video.Path)}|{Of(_selectedSceneEdit?.BackgroundImagePath)}";
    }
    /// <summary>
    /// Exposes the result of Snapshot() on the selected edit rather than the field itself; it is
    /// null when no edit is selected.
    /// </summary>
    public VideoSceneEdit? SelectedSceneEdit => _selectedSceneEdit?.Snapshot();
    /// <summary>
    /// True only for a single-video task with batch mode turned off.
    /// </summary>
    public bool CanConfigureSingleVideo => IsVideoTask && IsVideoSingle && !VideoBatchEnabled;
}
