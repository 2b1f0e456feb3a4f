/*
 * Startup part of the main view model: the constructor loads saved job records newest first,
 * repairs statuses left behind when the previous run was closed mid-job, and sorts out which jobs
 * still have cloud-side work worth re-checking. It then wires the services, saves the repaired
 * records and starts RecoverInterruptedJobsAsync without waiting for it. That method settles
 * abandoned pre-authorised usage first, then resumes the chosen jobs one at a time through the
 * recovery path that fits each job kind. Enqueue admits new submissions to the runner queue. Jobs,
 * _index (record id to item) and Services.JobList are kept in step by every method here that adds
 * a job.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Keyed with OrdinalIgnoreCase, so keys that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, ShootRecoveryScope> _photoAuthorizationWatches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShootRecoveryScope> _photoAuthorizationChecks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Waits one RecheckInterval. Cancelling the token ends the wait early with a
    /// TaskCanceledException instead of letting it run to the end.
    /// </summary>
    private readonly Func<CancellationToken, Task> _photoAuthorizationDelay = token =>
        Task.Delay(PhotoAuthorizationRecovery.RecheckInterval, token);

    /// <summary>
    /// keepJobOrder is only stored here. Every loaded job is added to Jobs, _index and
    /// Services.JobList before the event hooks, the timer and asynchronous recovery start.
    /// </summary>
    public MainViewModel(
        IUiDispatcher dispatcher,
        IAssetPicker filePicker,
        bool keepJobOrder = false)
    {
        _dispatcher = dispatcher;
        _keepJobOrder = keepJobOrder;
        // queuePath is null. The persist callback swallows exceptions, so a failed progress save
        // is logged and does not break snapshot reporting. The lab mirror counts as busy while
        // RunningCount > 0.
        _jobSnapshots = new JobSnapshotReporter(
            new CloudJobClient(Services.HttpClient, Services.Logger.Write),
            () => Services.Settings,
            Services.Logger.Write,
            queuePath: null,
            persist: static record =>
            {
                try
                {
                    Services.JobStore.SaveProgress(record);
                }
                catch (Exception exception)
                {
                    Services.Logger.Write($"任务 {record.Id} 归档地址落盘失败：{exception.Message}");
                }
            },
            labMirrorBusy: () => RunningCount > 0);
        // The composer submits through Enqueue, so composer jobs take the same de-duplication and
        // queueing path as every other submission.
        Composer = new ComposerViewModel(
            submit: Enqueue,
            registerPreparing: RegisterPreparingJob,
            preparationUpdated: OnJobUpdated);
        Batch = new BatchViewModel(Enqueue, RecordFailedJob, filePicker);
        Settings = new SettingsViewModel();

        // resumeCount counts records found in an in-flight status, whether or not they can be
        // resumed. resumable collects records that still have remote work to re-check.
        var resumeCount = 0;
        var resumable = new List<JobRecord>();
        // Newest first, so Jobs and Services.JobList list recent jobs at the top.
        var existing = Services.JobStore.Load()
            .OrderByDescending(j => j.CreatedAt);

        foreach (var record in existing)
        {
            // Live video titles are normalised to the fixed prefix plus the CreatedAt month, day,
            // hour and minute.
            if (record.TaskKind == JobTaskKind.LiveVideo && !record.Title.StartsWith("Live视频生成", StringComparison.Ordinal))
            {
                record.Title = $"Live视频生成-{record.CreatedAt:MM-dd HH:mm}";
            }
            // Live videos check in through their per-item cloud jobs, so a live video whose
            // items already have cloud jobs is still resumable.
            var isResumableLive = record.TaskKind == JobTaskKind.LiveVideo
                && record.LiveVideo?.Items.Any(item => !string.IsNullOrWhiteSpace(item.CloudJobId)) == true;
            // A cancelled live video with cloud items and no usable output only gets an
            // interruption mark here. It joins resumable through the else-if branch further down,
            // and only when some item output file is missing.
            if (record.Status == JobStatus.Cancelled
                && isResumableLive
                && !JobRunner.HasUsableOutput(record))
            {
                ResumePolicy.RecordLocalInterruption(record);
            }

            // Any cancelled job with a remote task id and no usable output is marked as a local
            // interruption, which keeps its cloud result open for later re-checking.
            if (record.Status == JobStatus.Cancelled
                && !string.IsNullOrWhiteSpace(record.RemoteTaskId)
                && !JobRunner.HasUsableOutput(record))
            {
                ResumePolicy.RecordLocalInterruption(record);
            }

            // Queued, preparing, running or paused records cannot still be running after a
            // restart. They become Failed with progress 0, and ??= keeps any earlier error
            // message.
            if (record.Status is JobStatus.Queued or JobStatus.Preparing or JobStatus.Running or JobStatus.Paused)
            {
                record.Status = JobStatus.Failed;
                record.ErrorMessage ??= "上次运行时客户端被关闭，任务未完成。";
                record.StatusDetail = "已中断（可重新开始）";
                record.Progress = 0;
                resumeCount++;
                var hasImageWork = record.TaskKind == JobTaskKind.Image || record.ImageGenerationCount > 0;
                // Image work is worth re-checking if the job has a remote task id, any per-shot
                // task id or a submission task id. Failing that, client-shoot evidence is checked.
                var shouldResumeImage = !string.IsNullOrWhiteSpace(record.RemoteTaskId)
                    || (hasImageWork
                        && (record.ImageShotTaskIds.Values.Any(id => !string.IsNullOrWhiteSpace(id))
                            || !string.IsNullOrWhiteSpace(record.ImageSubmissionTaskId)));
                if (!shouldResumeImage)
                {
                    shouldResumeImage = HasRecoverableClientShoot(record);
                }

                // A board with a cloud job but no asset id means the cloud side was reached but
                // its result was never fetched.
                var hasClientBoardWork = record.ClientBoard is { } board
                    && !string.IsNullOrWhiteSpace(board.CloudJobId)
                    && string.IsNullOrWhiteSpace(board.AssetId);
                var hasLiveWork = record.LiveVideo?.Items.Any(live =>
                    !string.IsNullOrWhiteSpace(live.CloudJobId)) == true;
                // Only interrupted jobs with remote work go into resumable. The rest stay Failed
                // for a manual restart.
                if (shouldResumeImage || hasClientBoardWork || hasLiveWork)
                {
                    ResumePolicy.RecordLocalInterruption(record);
                    resumable.Add(record);
                }
            }
            else if (record.Status is JobStatus.Failed or JobStatus.Cancelled
                     && isResumableLive)
            {
                var items = record.LiveVideo!.Items;
                if (items.Any(item =>
                    string.IsNullOrWhiteSpace(item.OutputPath) || !File.Exists(item.OutputPath))
                    && !resumable.Contains(record))
                {
                    resumable.Add(record);
                }
            }

            // Image self-heal runs only when there is no client board, and it forces TaskKind to
            // Image. The disk scan is skipped only for a Succeeded job whose first
            // ImageGenerationCount paths all exist.
            if (record.TaskKind == JobTaskKind.Image || record.ImageGenerationCount > 0)
            {
                if (record.ClientBoard is null)
                {
                    record.TaskKind = JobTaskKind.Image;

                    var want = record.ImageGenerationCount;
                    if (!(record.Status == JobStatus.Succeeded
                          && want > 0
                          && record.ImageOutputPaths.Count >= want
                          && record.ImageOutputPaths.Take(want).All(File.Exists)))
                    {
                        // Falls back to the store's directory for this id when the record has no
                        // work directory of its own.
                        var dir = string.IsNullOrWhiteSpace(record.WorkDirectory)
                            ? Services.JobStore.GetWorkDirectory(record.Id)
                            : record.WorkDirectory!;
                        // Files still listed on the record are merged with files found in the work
                        // and output directories, then ordered by shot index.
                        var scanned = ImageShotFiles.OrderByIndex(
                            record.ImageOutputPaths.Where(File.Exists)
                                .Concat(ImageShotFiles.ScanExisting(dir, record.ImageOutputDirectory)));
                        Services.Logger.Write(
                            $"启动自愈：任务 {record.Id}（图片任务，要出 {want} 张）" +
                            $"在任务目录里找到 {scanned.Count} 张已生成的产出；目录={dir}");
                        if (scanned.Count > 0)
                        {
                            record.ImageOutputPaths = scanned.ToList();
                            // With no count requested, whatever was found counts as complete.
                            // Example: want 4, found 3, so target 4 and the job stays Failed with
                            // 1 missing. Want 0, found 2, so target 2 and the job becomes
                            // Succeeded.
                            var target = record.ImageGenerationCount > 0 ? record.ImageGenerationCount : scanned.Count;
                            if (scanned.Count >= target)
                            {
                                record.Status = JobStatus.Succeeded;
                                record.ErrorMessage = null;
                                record.StatusDetail = $"已完成（已从本地取回全部 {scanned.Count} 张）";
                                record.Progress = 100;
                            }
                            else if (record.Status is JobStatus.Failed or JobStatus.Queued or JobStatus.Preparing or JobStatus.Running)
                            {
                                record.Status = JobStatus.Failed;
                                record.StatusDetail = $"已中断：已取回 {scanned.Count} 张，还差 {target - scanned.Count} 张"
                                                      + "（点「继续生成剩余」只补缺的，已有的不会重复扣费）";
                                record.ErrorMessage ??= record.StatusDetail;
                            }
                        }
                    }
                }
            }

            // A failed or cancelled client shoot with submission evidence but no usable output
            // becomes resumable. The Contains check keeps a record from being added twice.
            if ((record.Status == JobStatus.Failed || record.Status == JobStatus.Cancelled)
                && record.ClientShoot is not null
                && HasRecoverableClientShoot(record)
                && !JobRunner.HasUsableOutput(record)
                && !resumable.Contains(record))
            {
                ResumePolicy.RecordLocalInterruption(record);
                resumable.Add(record);
            }

            // A failed board job whose cloud asset was never fetched is resumed so the result can
            // still be collected.
            if (record.Status == JobStatus.Failed
                && record.ClientBoard is { } clientBoard
                && !string.IsNullOrWhiteSpace(clientBoard.CloudJobId)
                && string.IsNullOrWhiteSpace(clientBoard.AssetId)
                && !JobRunner.HasUsableOutput(record)
                && !resumable.Contains(record))
            {
                ResumePolicy.RecordLocalInterruption(record);
                resumable.Add(record);
            }

            // A failure with unclosed pre-auth usage is resumable: re-checking the task
            // finds the cloud result and closes the hold.
            if (record.Status == JobStatus.Failed
                && !record.CloudUsageClosed
                && (!string.IsNullOrWhiteSpace(record.RemoteTaskId)
                    || ((record.TaskKind == JobTaskKind.Image || record.ImageGenerationCount > 0)
                        && record.ImageShotTaskIds.Values.Any(id => !string.IsNullOrWhiteSpace(id)))))
            {
                // Added without an interruption mark, unlike the branches above.
                if (!resumable.Contains(record))
                {
                    resumable.Add(record);
                }
            }

            // Handles unfinished client shoots that are still short of outputs and were not picked
            // up earlier. The job is resumable if upstream evidence or a local file exists;
            // otherwise it is relabelled as having ended before submission.
            if (record.ClientShoot is { Shots.Count: > 0 } clientShoot
                && record.Status is not JobStatus.Succeeded
                && record.ImageOutputPaths.Count < record.ImageGenerationCount
                && !resumable.Contains(record))
            {
                if (HasRecoverableClientShoot(record))
                {
                    if (record.Status == JobStatus.Cancelled)
                    {
                        // Cancelled keeps its status but gets an interruption mark, so the
                        // re-check may still close the cloud side.
                        ResumePolicy.RecordLocalInterruption(record);
                    }

                    // Show it as pending recovery.
                    if (record.Status is not (JobStatus.Failed or JobStatus.Cancelled))
                    {
                        record.Status = JobStatus.Failed;
                        record.ErrorMessage = null;
                        record.StatusDetail = "结果待确认（可续查）";
                    }

                    resumable.Add(record);
                }
                else if (record.Status == JobStatus.Failed)
                {
                    // A detail that still starts with the pending text from an earlier startup
                    // means the evidence behind it is gone, so it is replaced with the
                    // never-submitted message.
                    if (string.IsNullOrWhiteSpace(record.StatusDetail)
                        || record.StatusDetail.StartsWith("结果待确认", StringComparison.Ordinal))
                    {
                        record.StatusDetail = "失败：任务在提交前结束，没有生成任何图片。";
                        record.ErrorMessage ??= record.StatusDetail;
                    }
                    else
                    {
                        record.ErrorMessage ??= record.StatusDetail;
                    }
                }
                else if (record.Status is JobStatus.Queued or JobStatus.Preparing or JobStatus.Running or JobStatus.Paused)
                {
                    record.Status = JobStatus.Failed;
                    record.StatusDetail = "失败：上次运行在提交前中断，没有生成任何图片。";
                    record.ErrorMessage ??= record.StatusDetail;
                }
            }

            // The admin flag is read once from the current settings when each item is created.
            var item = new JobItemViewModel(
                record,
                AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(Services.Settings));
            Jobs.Add(item);
            _index[record.Id] = item;
            Services.JobList.Add(record);
        }

        // Set only after the loop, so the reporter can look up every loaded record by id before
        // the mirror starts.
        _jobSnapshots.RecordLookup = id =>
            _index.TryGetValue(id, out var item) ? item.Record : null;
        _jobSnapshots.StartLabMirror();
        // Saves the repaired statuses, titles and output paths before any recovery runs.
        PersistJobs();

        Services.Runner.JobUpdated += OnJobUpdated;
        StartCatalogMediaSync();
        Services.SettingsChanged += OnSettingsChanged;
        RefreshCounts();
        RefreshAccountState();
        _ = Composer.RefreshAnalysisModelNameAsync();

        // Not awaited, so the constructor returns at once. The method catches its own errors
        // around the usage settlement and around each job it resumes.
        _ = RecoverInterruptedJobsAsync(resumeCount, resumable);

        // Restarts authorization watches for loaded jobs still waiting on image authorization.
        foreach (var pending in Jobs.Where(j => j.HasPendingImageAuthorization))
        {
            StartPhotoAuthorizationWatch(pending);
        }

        if (!OperatingSystem.IsAndroid())
        {
            // Not created on Android. The first stale-job check runs one minute after startup and
            // then every five minutes, on a timer thread rather than the dispatcher.
            _staleRecheckTimer = new Timer(
                _ => ReconcileStaleRunningJobs(),
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(5));
        }
    }

    public ComposerViewModel Composer { get; }
    public BatchViewModel Batch { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>
    /// True only for a client shoot with at least one shot plus some sign of progress: a submitted
    /// or authorized shot, an output file on disk, an unconfirmed submission, or a submission or
    /// shot task id.
    /// </summary>
    private static bool HasRecoverableClientShoot(JobRecord record)
    {
        return record.ClientShoot is { Shots.Count: > 0 } clientShoot
               && (clientShoot.HasSubmittedOrAuthorizedShot
                   || record.ImageOutputPaths.Any(File.Exists)
                   || record.ImageSubmissionUnconfirmed
                   || !string.IsNullOrWhiteSpace(record.ImageSubmissionTaskId)
                   || record.ImageShotTaskIds.Values.Any(id => !string.IsNullOrWhiteSpace(id)));
    }

    /// <summary>
    /// Same test without the local-file check, so it looks only at evidence that work reached
    /// upstream.
    /// </summary>
    private static bool HasUpstreamClientShoot(JobRecord record)
    {
        return record.ClientShoot is { Shots.Count: > 0 } clientShoot
               && (clientShoot.HasSubmittedOrAuthorizedShot
                   || record.ImageSubmissionUnconfirmed
                   || !string.IsNullOrWhiteSpace(record.ImageSubmissionTaskId)
                   || record.ImageShotTaskIds.Values.Any(id => !string.IsNullOrWhiteSpace(id)));
    }

    /// <summary>Startup pass: report how many jobs the previous run interrupted, then
    /// automatically resume what can be resumed.</summary>
    private async Task RecoverInterruptedJobsAsync(
        int interruptedCount,
        List<JobRecord> resumable)
    {
        // Abandoned pre-authorised usage is settled before anything resumes. The full job list and
        // the resumable ids are passed in.
        try
        {
            await Services.Runner.RecoverAbandonedUsageAsync(
                Services.JobList.ToList(),
                resumable.Select(r => r.Id).ToList()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Services.Logger.Write($"启动恢复未结清预授权时出错：{ex.Message}");
            // If settlement throws, the error is logged and all automatic resume is skipped,
            // including the status bar notice.
            return;
        }

        // Persisting and the status bar update run through the dispatcher, so they happen on the
        // UI thread.
        _dispatcher.Post(() =>
        {
            if (interruptedCount > 0)
            {
                PersistJobs();
                StatusBar = $"有 {interruptedCount} 个任务在上次运行时被中断，可以重新开始。";
            }
        });

        // Adds failed or cancelled video jobs with a remote task, unclosed usage and no usable
        // output. These may not have been flagged during the constructor pass.
        foreach (var record in Services.JobList.Where(r =>
                     r.TaskKind == JobTaskKind.Video
                     && r.Status is JobStatus.Failed or JobStatus.Cancelled
                     && !r.CloudUsageClosed
                     && !string.IsNullOrWhiteSpace(r.RemoteTaskId)
                     && !JobRunner.HasUsableOutput(r)))
        {
            if (record.Status == JobStatus.Cancelled)
            {
                ResumePolicy.RecordLocalInterruption(record);
            }

            if (!resumable.Contains(record))
            {
                resumable.Add(record);
            }
        }

        // The policy picks candidates first, then the age window drops older ones. Example: 5
        // resumable, 3 selected, 2 young enough, so 1 skipped by age is logged and 3 not
        // auto-resumed is logged.
        var selected = ResumePolicy.SelectForAutomaticResume(resumable);
        var toResume = selected
            .Where(record => DateTimeOffset.Now - record.CreatedAt <= ResumeRecheckWindow)
            .ToList();
        var skipped = selected.Count - toResume.Count;
        if (skipped > 0)
        {
            Services.Logger.Write($"自动续查：跳过 {skipped} 个超过 {ResumeRecheckWindow.TotalMinutes:F0} 分钟窗口的任务" +
                         $"（仍可在任务卡片上手动「续查」）。");
        }

        var automaticallyDisabled = resumable.Count - toResume.Count;

        if (automaticallyDisabled > 0)
        {
            Services.Logger.Write($"自动续查：跳过 {automaticallyDisabled} 个不再自动续查的任务" +
                         $"（已放弃或超过窗口；仍可在任务卡片上手动「续查」）。");
        }

        if (toResume.Count == 0)
        {
            return;
        }

        // Jobs are resumed one after another. An id missing from _index is skipped, and an
        // exception is logged per job so the loop continues.
        foreach (var record in toResume)
        {
            if (!_index.TryGetValue(record.Id, out var item))
            {
                continue;
            }

            try
            {
                _dispatcher.Post(() => StatusBar = "正在自动恢复上次中断的任务（远端已受理，续查不额外花钱）…");
                if (item.Record.ClientBoard is not null)
                {
                    // After the board re-check, an unfinished board job gets a background watch
                    // that is not awaited.
                    await RecoverClientBoardAsync(item).ConfigureAwait(true);
                    if (!item.IsComplete)
                    {
                        _ = BeginClientBoardResumeWatch(item);
                    }
                    continue;
                }

                if (item.Record.ClientShoot is not null)
                {
                    await RecoverClientShootAsync(item).ConfigureAwait(true);
                    continue;
                }

                if (item.IsImageTask)
                {
                    // An image job still incomplete after recovery is handed to a watch that keeps
                    // re-checking it.
                    await RecoverImageShotsAsync(item).ConfigureAwait(true);
                    if (!item.IsComplete)
                    {
                        StartImageRecoverWatch(item);
                    }
                    continue;
                }

                if (item.Record.TaskKind == JobTaskKind.LiveVideo)
                {
                    // Live video is not awaited, so it does not hold up the jobs queued behind it.
                    ResumeLiveVideoFromCloud(item);
                    continue;
                }

                // Every remaining kind takes the general resume path.
                await ResumeAsync(item).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Services.Logger.Write($"自动续查任务 {record.Id} 失败：{ex.Message}");
            }
        }
    }

    public event Action<string>? NavigationRequested;

    /// <summary>
    /// Raises NavigationRequested with the given tag; nothing happens if there are no subscribers.
    /// </summary>
    public void RequestNavigation(string tag) => NavigationRequested?.Invoke(tag);

    public ObservableCollection<JobItemViewModel> Jobs { get; } = new();
    public bool HasJobs => Jobs.Count > 0;
    /// <summary>
    /// When nothing runs, the text depends on whether a submission is being prepared.
    /// </summary>
    public string RunningSummary => RunningCount switch
    {
        0 => IsPreparingSubmission ? "准备中" : "空闲",
        1 => "1 个任务进行中",
        _ => $"{RunningCount} 个任务进行中"
    };

    public bool IsRunning => RunningCount > 0;

    public bool IsProviderReady => Services.ActiveProviderReady;

    public bool HasJobFailureNotice => !string.IsNullOrWhiteSpace(JobFailureNotice);

    /// <summary>Adds or refreshes a self-contained OOTD creative job owned by OotdPage.</summary>
    public void RegisterOrUpdateOotdJob(JobRecord record)
    {
        if (_index.TryGetValue(record.Id, out var item))
        {
            item.ReplaceRecord(record);
            var index = Services.JobList.FindIndex(existing => existing.Id == record.Id);
            if (index >= 0)
            {
                Services.JobList[index] = record;
            }
            else
            {
                Services.JobList.Insert(0, record);
            }
        }
        else
        {
            item = new JobItemViewModel(
                record,
                AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(Services.Settings));
            Jobs.Insert(0, item);
            _index[record.Id] = item;
            Services.JobList.Insert(0, record);
        }
        OnPropertyChanged(nameof(HasJobs));
    }


    private void Enqueue(JobRecord record)
    {
        // Duplicates are detected by id against the running set and the queue.
        if (_running.Contains(record.Id)
            || _queue.Any(queued => queued.Id == record.Id))
        {
            // The page may report the same immutable StartingJob snapshot again while
            // its save is in flight. Only a different record identity is a new submission.
            return;
        }

        // A new submission clears the previous failure notice.
        JobFailureNotice = string.Empty;
        // Bound before the save as well as again below.
        _jobSnapshots.BindOwner(record);
        Services.JobStore.SaveNewJob(record);
        // A record whose id is already known replaces the existing item's record rather than
        // adding a second card.
        if (!_index.TryGetValue(record.Id, out var item))
        {
            item = new JobItemViewModel(
                record,
                AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(Services.Settings));
            Jobs.Insert(0, item);
            _index[record.Id] = item;
            Services.JobList.Insert(0, record);
        }
        else
        {
            item.ReplaceRecord(record);
            var index = Services.JobList.FindIndex(existing => existing.Id == record.Id);
            if (index >= 0)
            {
                Services.JobList[index] = record;
            }
            else
            {
                Services.JobList.Insert(0, record);
            }
        }

        RefreshCounts();
        // Bind (and register the current lab_status snapshot) BEFORE queueing for a runner:
        // a fast succeed could otherwise land an origin URL the snapshot has not seen yet
        // and the monotonic merge would silently keep the queued column.
        _jobSnapshots.BindOwner(record);
        // Reports the item's current status text so the snapshot starts from the queued state.
        _jobSnapshots.Report(record, item.StatusDisplay);
        // The status bar shows the stage only when the composer accepts this record as its
        // submission update.
        if (Composer.OnSubmissionJobUpdated(record))
        {
            StatusBar = $"正在提交：{Composer.SubmissionStage}";
        }

        // Queued last, once the item and snapshot are in place, then PumpQueue is asked to start
        // work.
        _queue.Enqueue(record);
        PumpQueue();
    }
}
