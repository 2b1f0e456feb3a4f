/*
 * Drives the composer's submission side: it prepares a job record before it is handed to the
 * generation queue, tracks submit progress and the stack of per-job feedback cards, and stages the
 * chosen reference video. PrepareSubmissionAsync takes a cancellation source that must already be
 * stored in _preparations under the job id, because CancelPreparation finds it there. It removes
 * that entry when it finishes. The client-shoot methods are called in pairs: each Begin raises a
 * shared counter, and each Complete or Fail lowers it through EndSingleImageSubmission, so
 * IsSubmitting only clears when the last one ends. Reference video selection is guarded by
 * _videoSelectionVersion, so a slow preparation whose selection has since changed discards its
 * result. The fixed-action and action-library members derive slot counts and category choices from
 * the catalog and store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

/// <summary>Main generation composition: identity, references, prompt and action readiness.</summary>
public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Moves one job from "preparing" to queued: it registers the record, optionally runs prompt
    /// analysis, copies the outcome onto the record, then calls _submit. Each exit path (blank
    /// prompt, cancellation, exception) writes a terminal status and CompletedAt onto the record
    /// and reports it through _preparationUpdated.
    /// </summary>
    private async Task PrepareSubmissionAsync(
        JobRecord record,
        PromptAnalysisRequest? analysis,
        SubmissionFeedbackViewModel feedback)
    {
        using var taskLog = TaskDiagnostics.BeginJob(
            Services.Logger,
            AppPaths.RootDirectory,
            record.Id);
        // The using disposes the source when the method ends; the finally block also removes it
        // from _preparations, so CancelPreparation returns false once preparation is over.
        using var cancellation = _preparations[record.Id];
        try
        {
            // 任何段落开始生成前落库为“准备中”，程序关闭/崩溃后不会无声丢失。
            _registerPreparing?.Invoke(record);

            if (analysis is not null)
            {
                // ConfigureAwait(true) resumes on the captured context, so the progress callback
                // and the record and feedback writes below run there; each progress text is
                // mirrored to both the feedback card and the record's StatusDetail.
                var outcome = await PromptWorkflow.RunAsync(
                    analysis,
                    text =>
                    {
                        feedback.Message = text;
                        record.StatusDetail = text;
                        _preparationUpdated?.Invoke(record);
                    },
                    null,
                    cancellation.Token).ConfigureAwait(true);
                // Checked right after the workflow returns, so a cancelled run goes to the
                // cancellation branch instead of being judged by its possibly blank prompt.
                cancellation.Token.ThrowIfCancellationRequested();
                // A blank prompt means analysis produced nothing usable; the job is marked failed
                // with the workflow's message and never reaches _submit.
                if (string.IsNullOrWhiteSpace(outcome.Prompt))
                {
                    feedback.Fail(outcome.Message);
                    record.Status = JobStatus.Failed;
                    record.ErrorMessage = outcome.Message;
                    record.StatusDetail = "准备失败";
                    record.CompletedAt = DateTimeOffset.Now;
                    _preparationUpdated?.Invoke(record);
                    return;
                }
                record.Prompt = outcome.Prompt;
                record.JointVideoAnalysisJson = outcome.JointVideoAnalysisJson;
                record.AuthoredPrompt = outcome.AuthoredPrompt;
                // A null hash list becomes an empty list, so the record never holds null here.
                record.JointVideoSourceHashes =
                    outcome.JointVideoSourceHashes?.ToList() ?? [];
                record.VideoExecutionContractVersion = outcome.VideoExecutionContractVersion;
                record.VideoContractVersion = outcome.VideoContractVersion;
                record.VideoExecutionPrepared = outcome.VideoExecutionPrepared;
                record.VideoExecutionInputContract =
                    outcome.VideoExecutionInputContract;
                // The snapshot is replaced only when the record already carries one; a record
                // without a snapshot keeps none even if the outcome has one.
                if (record.VideoPromptSnapshot is not null &&
                    outcome.VideoPromptSnapshot is not null)
                {
                    record.VideoPromptSnapshot =
                        new Dictionary<string, VideoPromptVersion>(outcome.VideoPromptSnapshot);
                }
                if (outcome.ReferenceIntent is not null)
                {
                    record.ReferenceIntent = outcome.ReferenceIntent;
                }
                if (outcome.SubjectImageKinds is { Count: > 0 })
                {
                    record.SubjectImageKinds = outcome.SubjectImageKinds.ToList();
                }
                // OurPersonCount is taken from analysis only when the record has no
                // VideoPresentation.
                if (record.VideoPresentation is null)
                {
                    record.OurPersonCount = outcome.OurPersonCount;
                }
            }
            // A final cancellation check before the status turns to Queued; after _submit runs,
            // the entry is removed in finally and can no longer be cancelled here.
            cancellation.Token.ThrowIfCancellationRequested();

            record.Status = JobStatus.Queued;
            record.StatusDetail = "已加入生成队列，等待准备素材…";
            feedback.Message = "已加入生成队列，等待准备素材…";
            _submit(record);
            PublishSubmittedNotice(record);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            record.Status = JobStatus.Cancelled;
            record.StatusDetail = "已取消（准备阶段）";
            record.CompletedAt = DateTimeOffset.Now;
            feedback.Update(record, DateTimeOffset.UtcNow);
            _preparationUpdated?.Invoke(record);
        }
        catch (Exception ex)
        {
            feedback.Fail($"没能开始生成：{ex.Message}");
            record.Status = JobStatus.Failed;
            record.ErrorMessage = ex.Message;
            record.StatusDetail = "准备失败";
            record.CompletedAt = DateTimeOffset.Now;
            _preparationUpdated?.Invoke(record);
            Services.Logger.Write($"提交生成失败（{record.Id}）：{ex}");
        }
        finally
        {
            _preparations.Remove(record.Id);
        }
    }

    /// <summary>
    /// Returns true only while the job is still in its preparation phase; cancelling just signals
    /// the token, and PrepareSubmissionAsync then writes the Cancelled status.
    /// </summary>
    public bool CancelPreparation(string jobId)
    {
        if (!_preparations.TryGetValue(jobId, out var cancellation))
        {
            return false;
        }
        cancellation.Cancel();
        return true;
    }

    /// <summary>
    /// Ratio of completed to total, held in 0..1; for example 3 of 4 gives 0.75, and the text below
    /// shows "3/4（75%）". With total 0 both report nothing.
    /// </summary>
    public double SubmissionProgressValue => _submissionTotal > 0
        ? Math.Clamp((double)_submissionCompleted / _submissionTotal, 0, 1)
        : 0;

    public string SubmissionProgressText => _submissionTotal > 0
        ? $"准备进度：{_submissionCompleted}/{_submissionTotal}（{SubmissionProgressValue * 100:0}%）"
        : string.Empty;

    public bool HasSubmissionProgress => IsSubmitting && _submissionTotal > 0;

    /// <summary>
    /// Negative totals become 0, which hides the progress display. HasSubmissionProgress is raised
    /// here and not in AdvanceSubmissionProgress, because only the total affects it.
    /// </summary>
    public void BeginSubmissionProgress(int total)
    {
        _submissionCompleted = 0;
        _submissionTotal = Math.Max(0, total);
        OnPropertyChanged(nameof(SubmissionProgressValue));
        OnPropertyChanged(nameof(SubmissionProgressText));
        OnPropertyChanged(nameof(HasSubmissionProgress));
    }

    public void AdvanceSubmissionProgress(int completed)
    {
        // Completed is clamped to 0..total, so with total 4 a report of 6 shows 4/4; with total 0
        // every report becomes 0.
        _submissionCompleted = Math.Clamp(completed, 0, _submissionTotal);
        OnPropertyChanged(nameof(SubmissionProgressValue));
        OnPropertyChanged(nameof(SubmissionProgressText));
    }

    /// <summary>
    /// With feedback cards enabled, the button stays usable during a submission, so several jobs
    /// can be submitted one after another.
    /// </summary>
    public bool IsSubmitActionAvailable => EnableSubmissionFeedback || !IsSubmitting;

    /// <summary>
    /// Branches are checked in order: video batch, image reference batch, image photo batch, image
    /// buyer-show scene, then the single case. Only the buyer-show branch and the final branch keep
    /// their normal label while submitting with feedback enabled. The batch branches show "正在提交…"
    /// whenever IsSubmitting is set.
    /// </summary>
    public string SubmitButtonText => IsVideoBatch
        ? IsSubmitting ? "正在提交…" : $"开始批量视频（{VideoBatchOutputCount}）"
        : IsImageTask && HasReferenceBatch
            ? IsSubmitting ? "正在提交…" : $"开始批量生成（{ReferenceBatchTotalShots} 张）"
            : IsImageTask && HasPhotoBatch
                ? IsSubmitting
                    ? "正在提交…"
                    : HasAnyBuyerShowPhotoBatch
                        ? $"开始批量生成（{SelectedPhotoBatchShotCount} 张）"
                        : $"开始批量生成（{PhotoBatchTaskCount}）"
                : IsImageTask && HasBuyerShowScene
                    ? !EnableSubmissionFeedback && IsSubmitting
                        ? "正在提交…"
                        : string.IsNullOrWhiteSpace(CostTotalAmount)
                            ? "开始生成"
                            : "开始生成 · " + CostTotalAmount
                    : EnableSubmissionFeedback || !IsSubmitting
                        ? HasMultipleReferenceVideos && IsVideoSingle && !IsSelfDirectedVideo
                            ? $"开始生成（{ReferenceVideoCount} 条视频）"
                            : "开始生成"
                        : "正在提交…";

    /// <summary>
    /// Returns false when no feedback card is mapped to the job, for example after
    /// DismissSubmissionFeedback removed it; otherwise the card is refreshed from the record and
    /// its message becomes the shared stage text.
    /// </summary>
    public bool OnSubmissionJobUpdated(JobRecord record)
    {
        if (!_submissionFeedbackByJob.TryGetValue(record.Id, out var feedback))
        {
            return false;
        }
        feedback.Update(record, DateTimeOffset.UtcNow);
        SubmissionStage = feedback.Message;
        return true;
    }

    /// <summary>
    /// Removing the latest card promotes the first remaining one. New cards are inserted at index
    /// 0, so that is the newest remaining card, or null when the list is empty.
    /// </summary>
    public void DismissSubmissionFeedback(SubmissionFeedbackViewModel feedback)
    {
        var wasLatest = ReferenceEquals(LatestSubmissionFeedback, feedback);
        SubmissionFeedbacks.Remove(feedback);
        if (feedback.JobId is not null)
        {
            _submissionFeedbackByJob.Remove(feedback.JobId);
        }
        if (wasLatest)
        {
            LatestSubmissionFeedback = SubmissionFeedbacks.FirstOrDefault();
        }
    }

    public void RemoveExpiredSubmissionFeedbacks(DateTimeOffset now)
    {
        // Copied with ToList before dismissing, because DismissSubmissionFeedback changes the
        // collection being filtered. An expired card is kept only when it is both busy and the
        // latest one.
        foreach (var feedback in SubmissionFeedbacks
                     .Where(x => x.ExpiresAt is { } expiresAt && expiresAt <= now)
                     .Where(x => !x.IsBusy || !ReferenceEquals(x, LatestSubmissionFeedback))
                     .ToList())
        {
            DismissSubmissionFeedback(feedback);
        }
    }

    public bool HasSubmitError => !string.IsNullOrWhiteSpace(SubmitError);

    public string SubmitErrorTitle => "这次没有开始生成";

    /// <summary>
    /// Each call must be matched by CompleteClientShootSubmission or FailClientShootSubmission,
    /// which lower the counter. Progress is reset only when total is positive; otherwise the
    /// previous total and completed counts stay in place.
    /// </summary>
    public void BeginClientShootSubmission(string stage, int total = 0)
    {
        Interlocked.Increment(ref _activeSingleImageSubmissions);
        IsSubmitting = true;
        SubmissionStage = stage;
        SubmitError = string.Empty;
        SubmitNotice = string.Empty;
        if (total > 0)
        {
            BeginSubmissionProgress(total);
        }
    }

    /// <summary>
    /// Returns null when feedback cards are disabled; callers pass that null on, and
    /// RegisterClientShootFeedback and the Complete and Fail methods accept it.
    /// </summary>
    public SubmissionFeedbackViewModel? BeginClientShootFeedback(string title)
    {
        if (!EnableSubmissionFeedback)
        {
            return null;
        }

        var feedback = new SubmissionFeedbackViewModel(title);
        SubmissionFeedbacks.Insert(0, feedback);
        LatestSubmissionFeedback = feedback;
        ShowSubmissionLayer();
        return feedback;
    }

    public void RegisterClientShootPreparing(JobRecord record)
        => _registerPreparing?.Invoke(record);

    public void UpdateClientShootPreparing(JobRecord record)
        => _preparationUpdated?.Invoke(record);

    /// <summary>
    /// Links the card to the job id so OnSubmissionJobUpdated can route later job updates to it; a
    /// second registration for the same id replaces the earlier card.
    /// </summary>
    public void RegisterClientShootFeedback(
        string jobId,
        SubmissionFeedbackViewModel? feedback)
    {
        if (feedback is null)
        {
            return;
        }
        feedback.JobId = jobId;
        _submissionFeedbackByJob[jobId] = feedback;
    }

    /// <summary>
    /// Ignored once no submission is active, so a late stage report cannot bring back a stage text
    /// that Complete or Fail has just cleared.
    /// </summary>
    public void UpdateClientShootStage(string stage)
    {
        if (!IsSubmitting)
        {
            return;
        }
        SubmissionStage = stage;
        OnPropertyChanged(nameof(SubmissionLayerMessage));
    }

    public void CompleteClientShootSubmission(
        string notice,
        SubmissionFeedbackViewModel? feedback = null)
    {
        // Without an explicit card, the latest card is completed, which may belong to a different
        // submission when several run at once.
        var currentFeedback = feedback ?? LatestSubmissionFeedback;
        currentFeedback?.Complete("任务已提交", notice);
        EndSingleImageSubmission();
        SubmissionStage = string.Empty;
        SubmitError = string.Empty;
        SubmitNotice = notice;
        ShowSubmissionLayer();
    }

    public void FailClientShootSubmission(
        string message,
        SubmissionFeedbackViewModel? feedback = null)
    {
        var currentFeedback = feedback ?? LatestSubmissionFeedback;
        currentFeedback?.Fail(message);
        EndSingleImageSubmission();
        SubmissionStage = string.Empty;
        Fail(message);
        ShowSubmissionLayer();
    }

    /// <summary>
    /// The counter lets overlapping submissions share IsSubmitting: with two active, the first end
    /// leaves 1 and the flag stays set, and the second brings it to 0 and clears it. A value driven
    /// below zero is reset to 0.
    /// </summary>
    private void EndSingleImageSubmission()
    {
        if (Interlocked.Decrement(ref _activeSingleImageSubmissions) <= 0)
        {
            Interlocked.Exchange(ref _activeSingleImageSubmissions, 0);
            IsSubmitting = false;
        }
    }

    private void Fail(string message)
    {
        SubmitNotice = string.Empty;
        SubmitError = message;
    }

    /// <summary>
    /// Readiness is recomputed after every path change, including a null path that clears the
    /// image.
    /// </summary>
    public void SetImagePath(string? path)
    {
        Image.SetPath(path);
        RefreshReadiness();
    }

    public void SetVideoPath(string? path)
    {
        // Bumping the version makes any in-flight PrepareSelectedVideoAsync for an earlier
        // selection see itself as stale and drop its result.
        _videoSelectionVersion++;
        _preparedReferenceVideo = null;
        Video.SetPath(path);
        _selectedVideoTimestampRepairMode = VideoTimestampRepairMode.Prepared;
        _videoTimestampRepairDecisionPath = null;
        // Only a single, non-self-directed video task with a real path must wait for preparation;
        // other selections are never marked pending here.
        _videoTimestampRepairDecisionPending =
            !string.IsNullOrWhiteSpace(path) && IsVideoTask && IsVideoSingle && !IsSelfDirectedVideo;
        OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
        VideoThumbnailPath = null;
        RecomputeAspectRatio();
        RefreshReadiness();
    }

    /// <summary>
    /// Returns the staged copy for the current selection, or null when nothing was staged. It
    /// throws when preparation is still pending or when Video.Path no longer matches the staged
    /// path (compared without case).
    /// </summary>
    private PreparedReferenceVideo? PreparedVideoForCurrentSelection()
    {
        if (_videoTimestampRepairDecisionPending &&
            IsVideoTask && IsVideoSingle && !IsSelfDirectedVideo)
        {
            throw new VideoStudioException(
                "参考视频正在准备（复制并检查封装），请稍候。",
                "ReferenceVideoNotPrepared");
        }
        var prepared = _preparedReferenceVideo;
        if (prepared is null)
        {
            return null;
        }
        if (!string.Equals(Video.Path, prepared.Path, StringComparison.OrdinalIgnoreCase))
        {
            throw new VideoStudioException(
                "参考视频已变化，请重新选择。",
                "PreparedVideoChanged");
        }
        ReferenceVideoPreparation.Validate(prepared);
        return prepared;
    }

    /// <summary>
    /// For a video task, a selected path with no staged copy is an error even when no preparation
    /// is pending; the helper then applies its own pending and path-match checks.
    /// </summary>
    public void ValidateSelectedReferenceVideo()
    {
        if (IsVideoTask && !string.IsNullOrWhiteSpace(Video.Path) && _preparedReferenceVideo is null)
        {
            throw new VideoStudioException(
                "参考视频尚未准备完成，请重新选择。",
                "ReferenceVideoNotPrepared");
        }
        PreparedVideoForCurrentSelection();
    }

    /// <summary>选择后立刻检查是否需要修复参考视频；提交前仍会再次校验结果。</summary>
    public Task<bool> CheckSelectedVideoTimestampAsync()
    {
        var path = Video.Path;
        // Reuses an unfinished preparation when the version and path are unchanged, so repeated
        // checks for one selection share one task.
        if (_videoPreparationTask is { IsCompleted: false } &&
            _videoPreparationVersion == _videoSelectionVersion &&
            string.Equals(_videoPreparationPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return _videoPreparationTask;
        }
        var task = PrepareSelectedVideoAsync();
        // A task that completes synchronously is not cached, because there is nothing left to
        // share.
        if (!task.IsCompleted)
        {
            _videoPreparationTask = task;
            _videoPreparationPath = path;
            _videoPreparationVersion = _videoSelectionVersion;
        }
        return task;
    }

    /// <summary>
    /// Stages the selected video: it probes the duration, asks before trimming an over-long clip,
    /// prepares a copy under the app root and swaps Video.Path to that copy. Each await is followed
    /// by SelectionCurrent, so a superseded run returns false without touching the newer
    /// selection's state, including its pending flag.
    /// </summary>
    private async Task<bool> PrepareSelectedVideoAsync()
    {
        var path = Video.Path;
        var selectionVersion = _videoSelectionVersion;
        bool SelectionCurrent()
            => _videoSelectionVersion == selectionVersion &&
                string.Equals(Video.Path, path, StringComparison.OrdinalIgnoreCase);

        // Non-video tasks and empty selections need no staging; the pending state is cleared and
        // the call succeeds.
        if (!IsVideoTask || string.IsNullOrWhiteSpace(path))
        {
            _selectedVideoTimestampRepairMode = VideoTimestampRepairMode.Prepared;
            _videoTimestampRepairDecisionPath = null;
            _videoTimestampRepairDecisionPending = false;
            OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
            RefreshReadiness();
            return true;
        }
        // After a successful run, Video.Path already points at the staged copy and the decision
        // path equals it, so a repeat call only revalidates the copy.
        if (string.Equals(_videoTimestampRepairDecisionPath, path, StringComparison.OrdinalIgnoreCase) &&
            !_videoTimestampRepairDecisionPending)
        {
            var current = _preparedReferenceVideo;
            if (current is not null &&
                current.Path.Length <= ReferenceVideoPreparation.MaxPathLength &&
                string.Equals(
                    Video.Path,
                    current.Path,
                    StringComparison.OrdinalIgnoreCase))
            {
                ReferenceVideoPreparation.Validate(current);
                return true;
            }
        }

        // Set before any file work so PreparedVideoForCurrentSelection refuses the selection until
        // this run finishes.
        _videoTimestampRepairDecisionPending = true;
        OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
        try
        {
            if (!File.Exists(path))
            {
                throw new VideoStudioException("参考视频不存在，请重新选择。", "VideoMissing");
            }
            // 单条视频：先检查原视频是否超出时长上限，超出时请用户确认裁剪。
            var trimSeconds = IsSelfDirectedVideo
                ? 0
                : Math.Min(15, Services.ActiveInputLimits.VideoMaxSeconds > 0
                    ? Services.ActiveInputLimits.VideoMaxSeconds
                    : 15);
            var originalDuration = await Task.Run(() => MediaProbe.Probe(path)
                .DurationSeconds).ConfigureAwait(true);
            if (!SelectionCurrent()) { return false; }

            // The small tolerance keeps a clip that reads as a hair over the limit, such as
            // 15.0000005 seconds against 15, from triggering the prompt.
            if (trimSeconds > 0 && originalDuration > trimSeconds + 0.000001)
            {
                var trimPrompt = new ReferenceVideoTrimPrompt(
                    System.IO.Path.GetFileName(path),
                    originalDuration,
                    trimSeconds);
                // When no handler is attached to ReferenceVideoTrimPromptRequested, accepted is
                // false, and the over-long selection is cleared the same way as a refusal.
                var accepted = ReferenceVideoTrimPromptRequested is { } trimRequested &&
                    await trimRequested(trimPrompt).ConfigureAwait(true);
                if (!SelectionCurrent()) { return false; }
                if (!accepted)
                {
                    SetVideoPath(null);
                    return false;
                }
            }

            var stageRoot = Path.Combine(
                AppPaths.RootDirectory,
                "selected-reference-videos");
            var prepared = await Task.Run(() => ReferenceVideoPreparation.PrepareAsync(
                    path,
                    stageRoot,
                    0,
                    VideoTimestampRepairMode.Repair,
                    null,
                    CancellationToken.None))
                .ConfigureAwait(true);
            // A result for a superseded selection is thrown away: the staged file and then its
            // folder are deleted, and IO or permission errors are ignored. A folder that still
            // holds other files fails to delete and is left in place.
            if (!SelectionCurrent())
            {
                try
                {
                    File.Delete(prepared.Path);
                    Directory.Delete(Path.GetDirectoryName(prepared.Path)!);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                return false;
            }
            _selectedVideoTimestampRepairMode = VideoTimestampRepairMode.Prepared;
            _preparedReferenceVideo = prepared;
            // Video.SetPath is called directly, not SetVideoPath, so the version stays the same
            // and the pending and prepared state set here are kept.
            Video.SetPath(prepared.Path);
            RecomputeAspectRatio();
            _videoTimestampRepairDecisionPath = prepared.Path;
        }
        catch (Exception ex)
        {
            // A failure in a superseded run is dropped silently; only a failure for the current
            // selection is logged and shown as a submit error.
            if (!SelectionCurrent()) { return false; }
            // 封装检查/复制/媒体时长探测任一失败都中止。
            Services.Logger.Write($"选入参考视频时预处理失败：{ex}");
            Fail($"参考视频预处理失败：{ex.Message}");
            _videoTimestampRepairDecisionPath = null;
            _videoTimestampRepairDecisionPending = false;
            OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
            RefreshReadiness();
            return false;
        }
        _videoTimestampRepairDecisionPending = false;
        OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
        RefreshReadiness();
        return true;
    }

    public bool HasVideoThumbnail => !string.IsNullOrWhiteSpace(VideoThumbnailPath);

    public void SetVideoThumbnail(string path)
    {
        VideoThumbnailPath = path;
    }

    /// <summary>
    /// The version bump invalidates any running video preparation before all inputs, the prompt and
    /// the title are cleared.
    /// </summary>
    public void Reset()
    {
        _videoSelectionVersion++;
        Image.Clear();
        Video.Clear();
        _preparedReferenceVideo = null;
        _selectedVideoTimestampRepairMode = VideoTimestampRepairMode.Prepared;
        _videoTimestampRepairDecisionPath = null;
        _videoTimestampRepairDecisionPending = false;
        OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
        ClearExtraImages();
        ClearSpecifiedIdentity();
        Prompt = string.Empty;
        Title = NextDefaultTitle();
        RefreshReadiness();
    }

    // 换人沿用旧抬头；图片任务按任务单自身类型定名。
    private static string DefaultTitle() => $"换人 {DateTime.Now:MM-dd HH:mm}";

    private string NextDefaultTitle()
        => IsImageTask ? DefaultImageTaskTitle() : DefaultTitle();

    /// <summary>
    /// A title counts as untouched when it is blank or starts with one of the generated prefixes;
    /// any other text is treated as user-entered and is never overwritten.
    /// </summary>
    private bool TitleIsUntouched =>
        string.IsNullOrWhiteSpace(Title) ||
        Title.StartsWith("换人任务", StringComparison.Ordinal) ||
        Title.StartsWith("换人 ", StringComparison.Ordinal) ||
        Title.StartsWith("模特照任务", StringComparison.Ordinal) ||
        Title.StartsWith("拍照任务", StringComparison.Ordinal) ||
        Title.StartsWith("复刻参考", StringComparison.Ordinal) ||
        Title.StartsWith("拍摄 · 复刻参考", StringComparison.Ordinal) ||
        Title.StartsWith("设计新动作", StringComparison.Ordinal) ||
        Title.StartsWith("拍摄 · 设计新动作", StringComparison.Ordinal);

    private void ApplyDefaultTitleIfUntouched()
    {
        if (TitleIsUntouched)
        {
            Title = NextDefaultTitle();
        }
    }

    public bool ImageDirectorMode
    {
        get => _imageDirectorMode;
        // Dependent properties and readiness are refreshed only when the value actually changes.
        set
        {
            if (!SetProperty(ref _imageDirectorMode, value))
            {
                return;
            }
            OnPropertyChanged(nameof(ShowImageDirectorMode));
            OnPropertyChanged(nameof(UseImageDirectorMode));
            OnPropertyChanged(nameof(ShowLibraryActionPreference));
            OnPropertyChanged(nameof(PhotoFixedActionsHint));
            OnPropertyChanged(nameof(PhotoFixedActionsSummary));
            OnPropertyChanged(nameof(PhotoFixedActionAllocationText));
            RefreshReadiness();
        }
    }

    public bool ShowImageDirectorMode => false;

    public bool UseImageDirectorMode => false;

    public string ImageFixedAction1
    {
        get => _imageFixedAction1;
        set
        {
            // Null is stored as an empty string, and only a real change refreshes the slot through
            // OnFixedActionSlotChanged.
            if (SetProperty(ref _imageFixedAction1, value ?? string.Empty))
            {
                OnFixedActionSlotChanged(1);
            }
        }
    }

    public string ImageFixedAction2
    {
        get => _imageFixedAction2;
        set
        {
            if (SetProperty(ref _imageFixedAction2, value ?? string.Empty))
            {
                OnFixedActionSlotChanged(2);
            }
        }
    }

    public string ImageFixedAction3
    {
        get => _imageFixedAction3;
        set
        {
            if (SetProperty(ref _imageFixedAction3, value ?? string.Empty))
            {
                OnFixedActionSlotChanged(3);
            }
        }
    }

    /// <summary>
    /// A slot counts as filled only when its value resolves in the catalog and has an asset; a name
    /// that resolves with no asset counts as empty.
    /// </summary>
    public bool HasImageFixedAction1 =>
        PhotoFixedActionCatalog.TryResolve(_imageFixedAction1, out _, out var asset) && asset is not null;

    public bool HasImageFixedAction2 =>
        PhotoFixedActionCatalog.TryResolve(_imageFixedAction2, out _, out var asset) && asset is not null;

    public bool HasImageFixedAction3 =>
        PhotoFixedActionCatalog.TryResolve(_imageFixedAction3, out _, out var asset) && asset is not null;

    public string ImageFixedActionPreview1 => HasImageFixedAction1
        ? PhotoFixedActionCatalog.ResolveAssetPath(_imageFixedAction1) ?? ""
        : "";

    public string ImageFixedActionPreview2 => HasImageFixedAction2
        ? PhotoFixedActionCatalog.ResolveAssetPath(_imageFixedAction2) ?? ""
        : "";

    public string ImageFixedActionPreview3 => HasImageFixedAction3
        ? PhotoFixedActionCatalog.ResolveAssetPath(_imageFixedAction3) ?? ""
        : "";

    public string ImageFixedActionName1 =>
        PhotoFixedActionCatalog.TryResolve(_imageFixedAction1, out var n, out _) ? n : "";

    public string ImageFixedActionName2 =>
        PhotoFixedActionCatalog.TryResolve(_imageFixedAction2, out var n, out _) ? n : "";

    public string ImageFixedActionName3 =>
        PhotoFixedActionCatalog.TryResolve(_imageFixedAction3, out var n, out _) ? n : "";

    public bool PreferLibraryActions
    {
        get => _preferLibraryActions;
        set
        {
            if (!SetProperty(ref _preferLibraryActions, value))
            {
                return;
            }
            OnPropertyChanged(nameof(PhotoFixedActionsSummary));
            OnPropertyChanged(nameof(PhotoFixedActionAllocationText));
        }
    }

    /// <summary>用户要求动作库成片数，按剩余槽位封顶。</summary>
    public int LibraryActionMatchCount
    {
        get => _libraryActionMatchCount;
        set
        {
            var clamped = Math.Clamp(value, 0, LibraryActionCapacity);
            if (!SetProperty(ref _libraryActionMatchCount, clamped))
            {
                return;
            }
            OnPropertyChanged(nameof(PhotoFixedActionAllocationText));
            OnPropertyChanged(nameof(PhotoFixedActionsSummary));
        }
    }

    /// <summary>
    /// Output count minus the resolved manual slots, never below 0; for example 5 outputs with 2
    /// filled slots leave 3.
    /// </summary>
    public int LibraryActionCapacity => Math.Max(0, ImageGenerationCount - ManualFixedActionCount);

    /// <summary>
    /// The same value but never below 1, so the UI range stays valid when capacity is 0.
    /// </summary>
    public int LibraryActionCapacityForUi => Math.Max(1, LibraryActionCapacity);

    /// <summary>动作库筛选第一项是跨分类的自动大模型分配。</summary>
    public IReadOnlyList<string> ActionCategoryChoices => new[] { "自动（大模型）" }
        .Concat(PhotoWhiteModelStore.LibraryCategories())
        .ToList();

    /// <summary>所有可选槽位共用的动作提取范围。自动时为空。</summary>
    public int ActionCategoryIndex
    {
        get => _actionCategoryIndex;
        set
        {
            // Clamped to the current choice list; a value out of range is pulled to the nearest
            // end.
            var max = Math.Max(0, ActionCategoryChoices.Count - 1);
            var clamped = Math.Clamp(value, 0, max);
            if (!SetProperty(ref _actionCategoryIndex, clamped))
            {
                return;
            }
            OnPropertyChanged(nameof(PhotoFixedActionsSummary));
            OnPropertyChanged(nameof(PhotoFixedActionAllocationText));
        }
    }

    /// <summary>
    /// Returns empty for the automatic choice, when library actions are not preferred, or when the
    /// saved index is past the end of the category list. For example, with categories [A, B], index
    /// 2 gives B.
    /// </summary>
    public string CaptureActionLibraryCategory()
    {
        if (!PreferLibraryActions || UseImageDirectorMode || _actionCategoryIndex <= 0)
        {
            return string.Empty;
        }
        var categories = PhotoWhiteModelStore.LibraryCategories();
        return _actionCategoryIndex - 1 < categories.Count
            ? categories[_actionCategoryIndex - 1]
            : string.Empty;
    }

    private int ManualFixedActionCount =>
        (HasImageFixedAction1 ? 1 : 0) + (HasImageFixedAction2 ? 1 : 0) + (HasImageFixedAction3 ? 1 : 0);

    public string PhotoActionLibrarySummary
    {
        get
        {
            var actions = PhotoWhiteModelStore.ListLibrary();
            if (actions.Count == 0)
            {
                return "尚未导入动作库。请点任意槽位的 + 打开白模管理，再点「导入动作库」。";
            }
            // Grouping ignores case, so categories differing only in case are counted together
            // under one spelling.
            var grouped = actions
                .GroupBy(entry => entry.Category, StringComparer.OrdinalIgnoreCase)
                .Select(group => $"{group.Key} {group.Count()} 个");
            return "动作库现有：" + string.Join(" · ", grouped);
        }
    }

    /// <summary>
    /// Call this after the action library changes. If categories were removed and the saved index
    /// now points past the end, it falls back to the automatic choice; the field is written
    /// directly, so its change is raised here by hand.
    /// </summary>
    public void RefreshActionLibraryState()
    {
        var max = Math.Max(0, ActionCategoryChoices.Count - 1);
        if (_actionCategoryIndex > max)
        {
            _actionCategoryIndex = 0;
            OnPropertyChanged(nameof(ActionCategoryIndex));
        }
        OnPropertyChanged(nameof(ActionCategoryChoices));
        OnPropertyChanged(nameof(PhotoActionLibrarySummary));
        OnPropertyChanged(nameof(PhotoFixedActionAllocationText));
        OnPropertyChanged(nameof(PhotoFixedActionsSummary));
    }
}
