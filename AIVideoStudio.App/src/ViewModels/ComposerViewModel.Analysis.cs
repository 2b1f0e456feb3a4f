/*
 * Runs prompt analysis for the composer and turns its current inputs into submitted job records.
 * AnalyzeAsync analyses either the current inputs or a passed JobRecord's own settings, then
 * writes the outcome onto that record and, when it is still valid, into the composer's fields.
 * SubmitSnapshotAsync freezes the inputs into a JobRecord. It then either hands the record to
 * background preparation or analyses it inline before calling _submit. Both methods read
 * _videoAccessoryRemovalVersion before and after awaiting, so accessory-removal edits made
 * meanwhile are not overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>按传入任务的配置快照分析提示词；没有任务时按当前输入分析并写回。</summary>
    [RelayCommand(CanExecute = nameof(CanAnalyze))]
    private async Task AnalyzeAsync(JobRecord? record)
    {
        // Without an image path the method returns before IsAnalyzing is set, so no status or
        // field changes.
        if (Image.Path is null)
        {
            return;
        }

        // The finally block at the end clears this flag, even when the workflow throws.
        IsAnalyzing = true;
        string? videoPath = record?.VideoPath ?? Video.Path;
        // A record's own duration wins only when positive; otherwise the current video's duration
        // is used, or 0 without video info. Example: record 0 and video 12.5 gives 12.5.
        double referenceSeconds = record is not null && record.ReferenceSeconds > 0
            ? record.ReferenceSeconds : Video.Info?.DurationSeconds ?? 0;
        try
        {
            if (record is null)
            {
                PreparedVideoForCurrentSelection();
            }
            // A record with no outfit images falls back to the composer's current images.
            IReadOnlyList<string> imagePaths = record is not null && record.OutfitImagePaths.Count > 0
                ? record.OutfitImagePaths.ToList() : AllImagePaths;
            // Without a record, product images are sent only in single-video mode; a record always
            // uses its own list, even when empty.
            var productImagePaths = record is not null ? record.ProductImagePaths.ToList()
                : IsVideoSingle ? ProductImagePaths.ToList() : [];
            // This temporary record only carries the mode and send flags for the request below; it
            // is never submitted.
            var effectiveRecord = record ?? new JobRecord
            {
                GenerationMode = IsOriginalMode && IsVideoSingle
                    ? GenerationMode.OriginalSingle : GenerationMode.Considered
            };
            if (record is null)
            {
                OriginalModeProfile.Apply(effectiveRecord, Services.Settings);
                if (effectiveRecord.GenerationMode == GenerationMode.Considered)
                {
                    // Applied after the profile, so the profile cannot turn first-frame or
                    // keyframe sending back on for Considered mode.
                    effectiveRecord.SendFirstFrame = false;
                    effectiveRecord.SendKeyframes = false;
                }
                else if (IsOriginalMode)
                {
                    OriginalModeProfile.ApplyFusion(
                        effectiveRecord, Services.Settings.OriginalFusionFrameSeconds);
                }
            }
            // Read before awaiting, so the comparison after the workflow detects edits made while
            // the analysis ran.
            long removalVersion = _videoAccessoryRemovalVersion;
            var removalSnapshot = record?.RemovedVideoAccessories.ToArray()
                ?? CaptureVideoAccessoryRemoval().ToArray();
            var customRemovalSnapshot = record?.RemovedVideoAccessoriesCustom.ToArray()
                ?? CaptureVideoAccessoryRemovalCustom().ToArray();
            // Only non-self-directed Considered analyses are checked; for every other case
            // settleValid below is true.
            bool validateRemovalOnSettle = effectiveRecord.GenerationMode == GenerationMode.Considered
                && !(record?.IsSelfDirectedVideo ?? IsSelfDirectedVideo);
            string analysisAppearancePath = AnalysisAppearancePath(record);
            GenerationMode requestMode = record?.GenerationMode
                ?? (IsOriginalMode && IsVideoSingle ? GenerationMode.OriginalSingle : GenerationMode.Considered);
            PromptAnalysisOutcome outcome = await PromptWorkflow.RunAsync(
                new PromptAnalysisRequest(
                    IsCompilationMode, imagePaths, videoPath!, referenceSeconds,
                    Prompt, analysisAppearancePath, requestMode, productImagePaths, record?.VideoPresentation ?? VideoPresentation,
                    record?.IsSelfDirectedVideo ?? IsSelfDirectedVideo, record?.SelfDirectedSeconds ?? SelfDirectedSeconds,
                    effectiveRecord.SendFirstFrame, effectiveRecord.SendKeyframes, effectiveRecord.SendSubjectPhotos,
                    effectiveRecord.SendReferenceVideo, effectiveRecord.FirstFrameBaseSeconds, record?.Id)
                {
                    UseLookbookReferenceVideo = record?.UseLookbookReferenceVideo
                        ?? (IsSelfDirectedVideo && Video.HasFile),
                    RemovedVideoAccessories = removalSnapshot,
                    RemovedVideoAccessoriesCustom = customRemovalSnapshot,
                    SelectedAccessoryProductIndices = (record?.SelectedAccessoryProductIndices.ToArray()
                        ?? SelectedAccessoryProductIndices.ToArray()),
                    RequiredProductImageIndices = record is not null
                        ? record.RequiredProductImageIndices.ToArray()
                        : productImagePaths.Count > 0
                            ? Enumerable.Range(0, productImagePaths.Count).ToArray()
                            : Array.Empty<int>(),
                    ReplacementScope = record?.ReplacementScope ?? ReplacementScope,
                    ReplacementScopeOther = record?.ReplacementScopeOther ?? ReplacementScopeOther,
                    PreserveVideoIdentity = record?.PreserveVideoIdentity ?? VideoPreservesReferenceIdentity,
                    PreserveReferenceOutfit = record?.PreserveReferenceOutfit ?? PreserveReferenceOutfit
                },
                status => SetAnalysisStatus(status), (display, supports) =>
                {
                    // Backing fields are set directly, so each dependent property is announced by
                    // hand.
                    _analysisModelName = display;
                    _analysisSupportsWholeVideo = supports;
                    OnPropertyChanged(nameof(AnalysisModelName));
                    OnPropertyChanged(nameof(AnalysisSupportsWholeVideo));
                    OnPropertyChanged(nameof(AnalyzeHint));
                }).ConfigureAwait(true);
            // && binds tighter than ||. The result is valid when no check applies, or when the
            // version is unchanged and the removal set matches. SetEquals ignores order and
            // duplicates.
            bool settleValid = !validateRemovalOnSettle || removalVersion == _videoAccessoryRemovalVersion
                && CaptureVideoAccessoryRemoval().ToHashSet().SetEquals(removalSnapshot);
            // This also runs when a record was passed, so a valid outcome replaces the composer's
            // prompt and joint-video state in both cases.
            if (outcome.Prompt != null && settleValid)
            {
                Prompt = outcome.Prompt;
                _jointVideoPrompt = outcome.Prompt;
                _jointVideoAnalysisJson = outcome.JointVideoAnalysisJson;
                _jointVideoAuthoredPrompt = outcome.AuthoredPrompt;
                _jointVideoSourceHashes = outcome.JointVideoSourceHashes?.ToList() ?? [];
                _videoExecutionContractVersion = outcome.VideoExecutionContractVersion;
                _videoContractVersion = outcome.VideoContractVersion;
                _videoExecutionPrepared = outcome.VideoExecutionPrepared;
                _videoExecutionInputContract = outcome.VideoExecutionInputContract;
            }
            // The analysis appearance image is adopted only when analysing current inputs and its
            // file name starts with "video-head-". It must also differ, ignoring case, from the
            // image already shown.
            if (record is null && outcome.Prompt != null && settleValid
                && !string.IsNullOrWhiteSpace(analysisAppearancePath)
                && Path.GetFileName(analysisAppearancePath).StartsWith("video-head-", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(AppearanceImage.Path, analysisAppearancePath, StringComparison.OrdinalIgnoreCase))
            {
                SetAppearanceImagePath(analysisAppearancePath);
            }
            if (record is not null)
            {
                // Record fields are overwritten even when settleValid is false. A missing prompt
                // becomes an empty string, which SubmitSnapshotAsync treats as failure.
                record.Prompt = outcome.Prompt ?? string.Empty;
                record.JointVideoAnalysisJson = outcome.JointVideoAnalysisJson;
                record.AuthoredPrompt = outcome.AuthoredPrompt;
                record.JointVideoSourceHashes = outcome.JointVideoSourceHashes?.ToList() ?? [];
                record.VideoExecutionContractVersion = outcome.VideoExecutionContractVersion;
                record.VideoContractVersion = outcome.VideoContractVersion;
                record.VideoExecutionPrepared = outcome.VideoExecutionPrepared;
                record.VideoExecutionInputContract = outcome.VideoExecutionInputContract;
                // The prompt snapshot is replaced only on records that already had one, and it is
                // copied into a new dictionary.
                if (record.VideoPromptSnapshot != null && outcome.VideoPromptSnapshot != null)
                {
                    record.VideoPromptSnapshot = new Dictionary<string, VideoPromptVersion>(
                        outcome.VideoPromptSnapshot);
                }
                if (outcome.ReferenceIntent is not null)
                {
                    record.ReferenceIntent = outcome.ReferenceIntent;
                }
                if (outcome.SubjectImageKinds is { Count: > 0 })
                {
                    record.SubjectImageKinds = outcome.SubjectImageKinds.ToList();
                }
                // The person count from analysis is kept only when the record has no presentation
                // of its own.
                if (record.VideoPresentation is null)
                {
                    record.OurPersonCount = outcome.OurPersonCount;
                }
            }
            if (settleValid)
            {
                // The advice to edit or rewrite is added only on success that did not fail while
                // settling.
                SetAnalysisStatus(outcome.SettleFailed ? outcome.Message
                    : outcome.Success ? outcome.Message + "可以直接改，或换素材重写。" : outcome.Message);
            }
            else
            {
                string settleStatus = "配饰配置已更改，本次分析结果未写回当前输入。";
                if (outcome.Prompt != null)
                {
                    // For a passed record, the status notes that the job keeps its submitted
                    // configuration; for current inputs, it asks for a new analysis.
                    settleStatus += record is null
                        ? "请按当前配置重新分析。" : "原任务仍使用提交时的配置。";
                }
                // The workflow message is appended when no prompt came back or settling failed, so
                // the cause stays visible.
                if (outcome.Prompt is null || outcome.SettleFailed)
                {
                    settleStatus += "\n" + outcome.Message;
                }
                SetAnalysisStatus(settleStatus);
            }
        }
        finally
        {
            IsAnalyzing = false;
            OnPropertyChanged(nameof(AnalyzeHint));
        }
    }

    /// <summary>把输入快照登记为任务；有反馈时交给后台准备，否则按需先分析再提交。</summary>
    private async Task SubmitSnapshotAsync(
        SubmissionFeedbackViewModel? feedback = null,
        Action<string>? onRecordCreated = null,
        bool awaitPreparation = false)
    {
        // Video tasks started from a history rerun must be reconfigured first; nothing has been
        // built or changed yet when this throws.
        if (IsVideoTask && _videoRerunWorkflowMode is not null)
        {
            throw new VideoStudioException("历史原创内容需要重新确认方案和当前报价，请先打开原制作入口。",
                "WorkflowReconfigurationRequired");
        }
        // Read before PreparedVideoForCurrentSelection runs, so the record uses the mode chosen at
        // the time of submission.
        VideoTimestampRepairMode repairMode = _selectedVideoTimestampRepairMode;
        if (IsVideoTask)
        {
            PreparedVideoForCurrentSelection();
        }
        // Configured video workflows take their own submit path and skip the snapshot logic below.
        if (IsVideoTask && HasConfiguredVideoWorkflow)
        {
            SubmitConfiguredVideoWorkflow(feedback, repairMode);
            return;
        }
        QueueOutfitIdentityRead();
        if (IsImageIdentityOutfit)
        {
            // For identity-outfit images, the pending identity read must finish before the record
            // is built from its result.
            if (_outfitIdentityRead is { } read)
            {
                await read;
            }
        }
        // From here on the record is a snapshot; later composer edits no longer reach it.
        JobRecord record = BuildJobRecord(false, null, repairMode);
        FreezeSceneEdit(record);
        // This is compared at the end to decide whether clearing Prompt would discard newer
        // accessory edits.
        long submittedRemovalVersion = _videoAccessoryRemovalVersion;
        if (record.IsSelfDirectedVideo && !CanAnalyze)
        {
            throw new VideoStudioException(
                "原创拍摄分析暂不可用，本次未提交生成。", "SelfDirectedAnalysisUnavailable");
        }
        if (feedback is not null)
        {
            feedback.JobId = record.Id;
            _submissionFeedbackByJob[record.Id] = feedback;
            // Background analysis is queued only for video tasks with an empty prompt when
            // analysis is available; the request is built entirely from the record's frozen
            // values.
            PromptAnalysisRequest? pendingAnalysis = record.TaskKind != JobTaskKind.Video || !string.IsNullOrWhiteSpace(record.Prompt) || !CanAnalyze
                ? null
                : new PromptAnalysisRequest(
                    record.IsCompilation, record.OutfitImagePaths.ToList(), record.VideoPath,
                    record.ReferenceSeconds, record.Prompt, AnalysisAppearancePath(record),
                    record.GenerationMode, record.ProductImagePaths.ToList(), record.VideoPresentation,
                    record.IsSelfDirectedVideo, record.SelfDirectedSeconds,
                    record.SendFirstFrame, record.SendKeyframes, record.SendSubjectPhotos,
                    record.SendReferenceVideo, record.FirstFrameBaseSeconds, record.Id)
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
                };
            record.Status = JobStatus.Queued;
            record.StatusDetail = "正在准备任务…";
            _preparations.Add(record.Id, new CancellationTokenSource());

            // The caller learns the id, and the composer is reset for the next task before
            // preparation starts.
            onRecordCreated?.Invoke(record.Id);
            Prompt = string.Empty;
            Title = NextDefaultTitle();
            ResetImageGenerationCountForNextTask();
            if (record.IsCompilation)
            {
                ClearExtraImages();
            }
            if (awaitPreparation)
            {
                await PrepareSubmissionAsync(record, pendingAnalysis, feedback).ConfigureAwait(true);
            }
            else
            {
                // Preparation runs without being awaited, so submission returns at once and
                // feedback reports progress.
                _ = PrepareSubmissionAsync(record, pendingAnalysis, feedback);
            }
            return;
        }
        // Without feedback, video tasks that are self-directed or have no prompt are analysed
        // inline before submitting.
        if (IsVideoTask && (record.IsSelfDirectedVideo || string.IsNullOrWhiteSpace(Prompt)) && CanAnalyze)
        {
            if (record.IsSelfDirectedVideo)
            {
                // Self-directed analysis starts from an empty prompt instead of the one already
                // typed.
                Prompt = string.Empty;
            }
            await AnalyzeAsync(record).ConfigureAwait(true);
            // AnalyzeAsync stores an empty prompt on the record when analysis produced none, so
            // this detects failure.
            if (string.IsNullOrWhiteSpace(record.Prompt))
            {
                string analysisFailure = string.IsNullOrWhiteSpace(AnalysisStatus)
                    ? "素材分析未完成。请保留当前素材重试；若持续失败，请联系支持并提供失败提示。"
                    : AnalysisStatus;
                AnalysisStatus = analysisFailure + "\n（本次没有开始生成，请按上述建议处理后重新提交。）";
                HasAnalysisStatus = true;
                SubmitError = analysisFailure;
                // The work directory is discarded because the job was never submitted.
                Services.JobStore.DiscardWorkDirectory(record.Id);
                return;
            }
        }
        // 分析尚在途时的改动没有写进本条任务 (record 已是快照)，这里也一并保留。
        if (submittedRemovalVersion == _videoAccessoryRemovalVersion) { Prompt = string.Empty; }
        Title = NextDefaultTitle();
        ResetImageGenerationCountForNextTask();
        if (IsCompilationMode)
        {
            ClearExtraImages();   // 合拍是一次性工作台；已加入队列的那条任务仍按自己的快照跑。
        }
        // The record is handed on only after the composer is reset for the next task.
        _submit(record);
        PublishSubmittedNotice(record);
    }
}

/// <summary>
/// Immutable value holding a single path; equality compares that path.
/// </summary>
public sealed record BuyerShowPreviewItem(string Path);
