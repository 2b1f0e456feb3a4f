/*
 * Handles the retry, recovery and resume paths for the job list. Adding a job puts the record at
 * the top of the visible Jobs list and of Services.JobList, adds it to the id index, then persists
 * the jobs and refreshes the counts. Rerun entry points check first for unconfirmed submissions or
 * charges and for upstream results that can still be fetched, and send those cases to query-only
 * recovery or to a status message instead of a new submission. Each recovery call stores a token
 * source in _cancellations and adds the id to _running before its await, and calls ReleaseRunning
 * in finally. Unfinished results go to background watches that poll until a result, a terminal
 * upstream detail or cancellation ends them.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Adds a new record to the top of the visible list and the service job list, and indexes it by
    /// id with Add rather than the indexer. Snapshot ownership is bound before the first status
    /// report, and the jobs are persisted both before and after snapshot reporting.
    /// </summary>
    private void RegisterPreparingJob(JobRecord record)
    {
        TaskDiagnostics.RecordState(AppPaths.RootDirectory, record);
        JobFailureNotice = string.Empty;
        // Whether the admin is signed in is read once, when the row is built.
        var item = new JobItemViewModel(record, CloudAdmin.IsSignedInAsAdmin(Services.Settings));
        Jobs.Insert(0, item);
        _index.Add(record.Id, item);
        Services.JobList.Insert(0, record);
        PersistJobs();
        RefreshCounts();
        _jobSnapshots.BindOwner(record);
        _jobSnapshots.Report(record, item.StatusDisplay);
        PersistJobs();
    }

    /// <summary>
    /// Uses the same insertion path as RegisterPreparingJob, but writes the index through the
    /// indexer, so an existing entry for the same id is replaced, and it leaves JobFailureNotice
    /// unchanged.
    /// </summary>
    public void RecordFailedJob(JobRecord record)
    {
        TaskDiagnostics.RecordState(AppPaths.RootDirectory, record);
        var item = new JobItemViewModel(record, CloudAdmin.IsSignedInAsAdmin(Services.Settings));
        Jobs.Insert(0, item);
        _index[record.Id] = item;
        Services.JobList.Insert(0, record);
        PersistJobs();
        RefreshCounts();
        _jobSnapshots.BindOwner(record);
        _jobSnapshots.Report(record, item.StatusDisplay);
        PersistJobs();
    }

    /// <summary>开始重试会新建持久任务，不能原地改写旧的失败结果。</summary>
    public void RerunAsNew(JobItemViewModel item, int? imageCount = null)
    {
        // The guards run in order and the first match returns: an active job, then three kinds of
        // unconfirmed video or image submission or charge, then a client shoot that still has
        // upstream task ids to query. Only when all of them pass does a video go back into the
        // composer draft, or another kind get a separate new attempt.
        if (item.IsActive)
        {
            StatusBar = "任务正在执行，请先等待结果。";
            return;
        }

        // 视频订单已提交但还没拿到云端结果时，不能直接新建尝试，
        // 必须先查回云端记录或联系管理员核对。
        if (JobRetryFactory.HasUnconfirmedVideoSubmission(item.Record))
        {
            StatusBar = "上次提交的结果尚未确认，请先查询云端记录，避免重复计费。";
            return;
        }

        if (JobRetryFactory.HasUnconfirmedImageAuthorization(item.Record))
        {
            StatusBar = "图片费用预留尚未确认，请在原任务中继续生成缺失图片，避免重复计费。";
            return;
        }

        if (JobRetryFactory.HasUnconfirmedImageSubmission(item.Record))
        {
            StatusBar = "原任务的图片结果尚未确认，请先查询已有图片或联系管理员核对，避免重复付费。";
            return;
        }

        // When automatic resume is allowed and upstream task ids exist, the rerun becomes an
        // unawaited query-only recovery, so images that were already generated are fetched rather
        // than generated again.
        if (item.Record.ClientShoot is not null && !item.IsComplete &&
            item.Record.AllowsAutomaticResume && HasUpstreamClientShoot(item.Record))
        {
            StatusBar = "原任务还有云端结果可续查，先查询已有图片，不重新生成。";
            _ = RecoverClientShootAsync(item);
            return;
        }

        if (item.Record.TaskKind == JobTaskKind.Video)
        {
            // 视频仍然只进入成片草稿，不能绕过确认直接提交。
            try
            {
                // Any exception while restoring the draft is shown in the status bar, and in that
                // case nothing is navigated or queued.
                Composer.RestoreVideoForRerun(item.Record);
                RequestNavigation("shoot-video");
                StatusBar = Composer.SubmitNotice;
            }
            catch (Exception ex) { StatusBar = "历史视频未带入：" + ex.Message; }
            return;
        }

        // NewAttempt builds the record to run from the old record and the optional image count,
        // and that record is the one passed to Enqueue.
        var attempt = JobRetryFactory.NewAttempt(item.Record, imageCount);
        Enqueue(attempt);
    }

    /// <summary>把不可直接执行的结果以恢复副本带回本机。</summary>
    public JobItemViewModel ImportForRecovery(JobRecord source)
    {
        // Looks up the source id, so a row already indexed under that id is returned as is and no
        // copy is made.
        if (_index.TryGetValue(source.Id, out var existing)) return existing;
        var recovered = JobRetryFactory.CopyForRecovery(source);
        // 恢复副本是另一份持久记录，先接上快照的归属。
        _jobSnapshots.BindOwner(recovered);
        var item = new JobItemViewModel(recovered, CloudAdmin.IsSignedInAsAdmin(Services.Settings));
        Jobs.Insert(0, item);
        _index[recovered.Id] = item;
        Services.JobList.Insert(0, recovered);
        PersistJobs();
        RefreshCounts();
        // A copy that is still waiting on image authorization gets a background watch that
        // rechecks the charge.
        if (item.HasPendingImageAuthorization)
        {
            StartPhotoAuthorizationWatch(item);
        }
        return item;
    }

    /// <summary>一次「客户端搭配图」请求只建立一条本机任务账本。</summary>
    public void AddClientBoardJob(JobRecord record)
    {
        // A record without board data throws ArgumentException. A record whose id is already
        // indexed returns silently, which keeps one request to one ledger entry.
        if (record.ClientBoard is null)
            throw new ArgumentException("缺少客户端搭配图任务资料。", nameof(record));
        if (_index.ContainsKey(record.Id)) return; // 已有同 ID 记录，不重复建账本。

        // BindJobOwner runs before CloudOwnerKey is read for FreezeSubmissionOwner, and both run
        // before the record is first saved.
        BindJobOwner(record);
        FreezeSubmissionOwner(record, record.CloudOwnerKey);
        // Board jobs share the ClientShoot task kind. Only a non-null ClientBoard tells them apart
        // from shoot jobs in this code.
        record.TaskKind = JobTaskKind.ClientShoot;
        // 先把任务写入磁盘，再加入界面列表。
        Services.JobStore.SaveNewJob(record);
        var item = new JobItemViewModel(record, CloudAdmin.IsSignedInAsAdmin(Services.Settings));
        Jobs.Insert(0, item);
        _index[record.Id] = item;
        Services.JobList.Insert(0, record);
        // The first status report comes after the row exists, so it uses the new row's
        // StatusDisplay.
        _jobSnapshots.Report(record, item.StatusDisplay);
        PersistJobs();
        RefreshCounts();
    }

    /// <summary>
    /// Rejects a record that has no LIVE input. Kind, status and detail are set before Enqueue, so
    /// the record enters the queue as a queued LIVE video.
    /// </summary>
    public void EnqueueLiveVideo(JobRecord record)
    {
        if (record.LiveVideo is null)
        {
            throw new ArgumentException("缺少 LIVE 视频输入。", nameof(record));
        }
        record.TaskKind = JobTaskKind.LiveVideo;
        record.Status = JobStatus.Queued;
        record.StatusDetail = "等待生成";
        Enqueue(record);
    }

    /// <summary>把带拍摄提示词的客户端拍摄任务加入执行队列。</summary>
    public void EnqueueClientShoot(JobRecord record)
    {
        // The pattern fails for a null ClientShoot, a null Shots list and an empty one alike, so
        // all three cases throw.
        if (record.ClientShoot?.Shots is not { Count: > 0 })
            throw new ArgumentException("缺少客户端拍摄提示词。", nameof(record));
        record.TaskKind = JobTaskKind.ClientShoot;
        record.Status = JobStatus.Queued;
        record.StatusDetail = "等待拍摄";
        Enqueue(record);
    }

    /// <summary>「客户端搭配图」的界面刷新（由 App 层在执行过程中调用）。</summary>
    public void RefreshClientBoardJob(JobRecord record)
    {
        // Skips the update unless the record is a board job, is indexed, and is the exact instance
        // the row holds. Another object with the same id is ignored, so it cannot overwrite the
        // row.
        if (record.ClientBoard is null || !_index.TryGetValue(record.Id, out var item)
            || !ReferenceEquals(item.Record, record)) return;

        // 任务完成且已有图库标识时，图片状态记为完成。
        if (record.Status == JobStatus.Completed &&
            !string.IsNullOrWhiteSpace(record.ClientBoard.AssetId))
        {
            record.ClientBoard.ImageState = ClientBoardImageState.Completed;
        }
        BindJobOwner(record);
        Services.JobStore.SaveNewJob(record);   // 状态变化及时落盘
        item.Refresh();
        _jobSnapshots.Report(record, item.StatusDisplay);
        PersistJobs();
        RefreshCounts();
    }

    /// <summary>
    /// A plain rerun passes liveRecovery false, so RerunCore clears a LIVE job's RecoveryOnly flag
    /// and the job is submitted as a fresh request.
    /// </summary>
    public void Rerun(JobItemViewModel item)
        => RerunCore(item, liveRecovery: false);

    /// <summary>
    /// A pending image authorization comes first and hands off to ContinueImageShots. The
    /// client-shoot recovery detour is skipped on the LIVE recovery path. A job that is already
    /// running or queued is not queued twice, and CanRun is the final check. The record is then
    /// reset to queued, with zero progress and no error, and added to _queue before PumpQueue.
    /// </summary>
    private void RerunCore(JobItemViewModel item, bool liveRecovery)
    {
        if (item.HasPendingImageAuthorization)
        {
            ContinueImageShots(item);
            return;
        }
        if (!liveRecovery && item.Record.ClientShoot is not null && !item.IsComplete &&
            item.Record.AllowsAutomaticResume && HasUpstreamClientShoot(item.Record))
        {
            StatusBar = "原任务还有云端结果可续查，先查询已有图片，不重新生成。";
            _ = RecoverClientShootAsync(item);
            return;
        }
        if (_running.Contains(item.Id) || _queue.Any(r => r.Id == item.Id))
        {
            StatusBar = "任务已在执行队列中，无需重复提交。";
            return;
        }
        if (!item.Record.CanRun)
        {
            StatusBar = "该任务正在执行中，无需重跑。";
            return;
        }

        // 普通重跑提交一份全新请求；LIVE 恢复路径例外——它继续复用已提交的云端任务。
        if (!liveRecovery && item.Record.LiveVideo is { } liveVideo)
        {
            liveVideo.RecoveryOnly = false;
        }
        item.Record.Status = JobStatus.Queued;
        item.Record.Progress = 0;
        item.Record.ErrorMessage = null;
        item.Record.StatusDetail = "等待重跑";
        // The row is refreshed after the reset, so it shows the queued state before it is
        // enqueued.
        item.Refresh();
        _queue.Enqueue(item.Record);
        PumpQueue();
    }

    /// <summary>续查一条已提交过的 LIVE 视频任务。只查云端，不会重新生成。</summary>
    public void ResumeLiveVideoFromCloud(JobItemViewModel item)
    {
        // Requires at least one LIVE item with a cloud job id. Without one there is nothing to
        // query, and the user is pointed to a full LIVE rerun.
        if (item.Record.LiveVideo is not { } live)
        {
            StatusBar = "这不是 LIVE 视频任务。";
            return;
        }
        if (!live.Items.Any(i => !string.IsNullOrWhiteSpace(i.CloudJobId)))
        {
            StatusBar = "这条没有提交到云端的任务，无法续查；请用「重跑 LIVE」重新生成。";
            return;
        }
        if (item.IsActive || _queue.Any(r => r.Id == item.Id))
        {
            StatusBar = "任务正在执行中，稍后再续查。";
            return;
        }
        // The flag is set to true before RerunCore. Because RerunCore runs with liveRecovery true,
        // it leaves the flag as set here.
        live.RecoveryOnly = true;
        RerunCore(item, liveRecovery: true);
    }

    /// <summary>继续补齐本单尚缺的图片，已有的图片不会重复扣费。</summary>
    public void ContinueImageShots(JobItemViewModel item)
    {
        // While an authorization check for this id is in flight, nothing is queued. A pending
        // authorization that is not yet ready to resume starts a recheck instead of a run.
        if (_photoAuthorizationChecks.ContainsKey(item.Id))
        {
            StatusBar = "正在核对原费用，请稍后继续。";
            return;
        }
        if (item.HasPendingImageAuthorization && !item.Record.ImageAuthorizationReadyToResume)
        {
            _ = RecheckPhotoAuthorizationAsync(item);
            return;
        }
        if (_running.Contains(item.Id) || _queue.Any(r => r.Id == item.Id))
        {
            StatusBar = "任务已在执行队列中，无需重复提交。";
            return;
        }
        if (!item.Record.CanRun)
        {
            StatusBar = "该任务正在执行中，无需继续生成。";
            return;
        }
        // Both counts are read before the record is reset. Example: with 3 missing and 1 saved,
        // the detail says the remaining 3 will be generated and the 1 saved image will not be
        // charged again. With 0 saved, the shorter form is used.
        var missing = item.MissingShotCount;
        var saved = item.ImageShotsDone;
        JobRetryFactory.PreserveUnconfirmedImageAuthorization(item.Record);
        item.Record.Status = JobStatus.Queued;
        item.Record.Progress = 0;
        item.Record.ErrorMessage = null;
        item.Record.StatusDetail = saved > 0
            ? $"继续生成剩余 {missing} 张（已经有的 {saved} 张不会重复扣费）"
            : $"继续生成 {missing} 张";
        item.Refresh();
        StatusBar = saved > 0
            ? $"继续生成剩余 {missing} 张 —— 已经拿到的 {saved} 张会跳过，不会重复扣费。"
            : $"继续生成 {missing} 张。";
        _queue.Enqueue(item.Record);
        PumpQueue();
    }

    /// <summary>按顺序重提还没取到图片的拍摄；已经有图片的序号一律跳过。</summary>
    public async Task<bool> GenerateMissingImagesAsync(JobItemViewModel item, bool force = false)
    {
        // App 层可传 force 跳过受限结果的拦截；已以 99% 进度失败的记录也不拦截。
        if (!force && item.Record.ClientShoot is { } cs && CloudAdmin.IsRestrictedShootResult(cs) &&
            !(item.Record.Progress >= 0.99 && item.Record.Status == JobStatus.Failed))
        {
            // This message appears only when the call is not forced, the shoot result is
            // restricted, and the record is not a failure at progress 0.99 or above. Example:
            // Failed at 0.99 passes through, while Failed at 0.5 stops here.
            StatusBar = CloudAdmin.RestrictedShootNotice;
            return false;
        }
        // Returns true because ContinueImageShots takes over, even if it only starts a recheck or
        // reports that the job is busy.
        if (item.HasPendingImageAuthorization)
        {
            ContinueImageShots(item);
            return true;
        }
        // Missing indices come from files that actually exist on disk, so a recorded path whose
        // file was deleted counts as missing.
        var missing = MissingShotIndices(item.Record);
        if (missing.Count == 0)
        {
            StatusBar = "这条里的 4 张都已经在本机了，没有需要补的。";
            return false;
        }
        // The checks from here on only choose the message. Every path after the missing-count
        // check returns false, and only the authorization hand-off above returns true.
        if (item.IsActive || _queue.Any(r => r.Id == item.Id))
        {
            StatusBar = "任务正在执行中，稍后再补图。";
            return false;
        }
        if (_photoAuthorizationChecks.ContainsKey(item.Record.Id))
        {
            StatusBar = "正在核对原费用，请稍后补图。";
            return false;
        }
        if (!item.Record.CanRun)
        {
            StatusBar = "该任务正在执行中，无需单独补图。";
            return false;
        }

        // 本机不再单独按缺失序号提交；缺失的位置必须通过完整补图流程重新生成。
        StatusBar = $"上游只有在原单仍可继续时才能无损接回这张；缺 {missing.Count} 张请联系管理员。";
        return false;
    }

    /// <summary>
    /// Lists the 1-based indices from 1 to the clamped requested count that have no existing file.
    /// Each existing output path is mapped to its shot index by ImageShotFiles.IndexOf, and paths
    /// it cannot map are ignored. Example: count 4 with files for shots 1 and 3 gives [2, 4]; if
    /// the file for shot 3 is deleted, the result is [2, 3, 4].
    /// </summary>
    private static List<int> MissingShotIndices(JobRecord job)
    {
        var done = new HashSet<int>();
        foreach (var path in job.ImageOutputPaths)
        {
            if (!File.Exists(path)) continue;
            if (ImageShotFiles.IndexOf(path) is { } index) done.Add(index);
        }
        int total = ImageShotRequest.ClampCount(job.ImageGenerationCount);
        return [.. Enumerable.Range(1, total).Where(index => !done.Contains(index))];
    }

    /// <summary>
    /// Indices are 1-based. A job without client shoot data, or an index outside 1..Shots.Count, is
    /// left untouched.
    /// </summary>
    private static void ClearMissingShotReservation(JobRecord job, int index)
    {
        if (job.ClientShoot is not { } clientShoot || index < 1 || index > clientShoot.Shots.Count) return;

        // Clears the shot's task id and usage id and removes the index from the per-shot task map.
        // The job-wide submission id is cleared only when no shot task ids remain.
        var shot = clientShoot.Shots[index - 1];
        shot.TaskId = "";
        shot.UsageId = 0;
        job.ImageShotTaskIds.Remove(index);
        if (job.ImageShotTaskIds.Count == 0)
        {
            // 所有槽位的任务号都清空后，才清除整单的提交编号。
            job.ImageSubmissionTaskId = null;
        }
        // The submission-unconfirmed flag is cleared every time, while the authorization flag
        // follows the per-shot set. Example: unconfirmed shots {2, 3}; clearing 2 leaves {3}, so
        // the flag stays true.
        job.ImageSubmissionUnconfirmed = false;
        job.ImageAuthorizationUnconfirmedShots.Remove(index);
        if (job.ImageAuthorizationUnconfirmedShots.Count == 0)
        {
            job.ImageAuthorizationUnconfirmed = false;
        }
    }

    /// <summary>续查客户端拍摄的上游任务：只查询已有结果，不重新提交。</summary>
    public async Task<ClientShootRecoveryResult?> RecoverClientShootAsync(JobItemViewModel item, bool quiet = false)
    {
        // Returns null when there are no shots, nothing is recoverable or the row is active, and
        // also on cancellation or a thrown error. Only a runner call that returns gives back its
        // result. Quiet only silences the status bar; record updates and persistence happen either
        // way.
        if (item.Record.ClientShoot is not { Shots.Count: > 0 })
        {
            if (!quiet) StatusBar = "这不是可按任务号续查的风格拍摄任务。";
            return null;
        }
        if (!HasRecoverableClientShoot(item.Record))
        {
            if (!quiet) StatusBar = "这个任务在提交前就结束了，没有可续查的上游任务；请重新生成。";
            return null;
        }
        if (item.IsActive)
        {
            if (!quiet) StatusBar = "任务正在执行中，稍后再续查。";
            return null;
        }

        if (!quiet) StatusBar = "正在查询已有拍摄结果（只查询，不重新生成）…";
        // The token source is registered and the id added to _running before the await, which
        // makes RerunCore, ResumeAsync and the other guards see the job as busy. The finally block
        // calls ReleaseRunning on every exit.
        var cts = new CancellationTokenSource();
        _cancellations[item.Record.Id] = cts;
        _running.Add(item.Record.Id);
        RefreshCounts();
        try
        {
            var result = await Services.Runner.RecoverClientShootAsync(item.Record, cts.Token);
            item.Record.ErrorMessage = null;
            // The total is at least 1, so a zero requested count still shows n/1. haveNow counts
            // only output paths whose files exist.
            int total = Math.Max(1, item.Record.ImageGenerationCount);
            int haveNow = item.Record.ImageOutputPaths.Count(File.Exists);
            // The detail is chosen in this order: complete uses the runner message; pending shows
            // the fetched count plus any missing and failed counts; no failures with missing or
            // rejected shots uses the runner message; then rejected; then failed. Example: Pending
            // 1, Missing 1 and 2 of 4 files present show 2/4 fetched plus 1 without an upstream
            // task id.
            item.Record.StatusDetail = result.Complete ? result.Message
                : result.Pending > 0 ? $"上游生成中（自动续查）：已取回 {haveNow}/{total} 张{(result.Missing > 0 ? $"；{result.Missing} 张没有上游任务号" : "")}{(result.Failed > 0 ? $"；{result.Failed} 张查询失败" : "")}"
                : result.Failed == 0 && (result.Missing > 0 || result.Rejected > 0) ? result.Message
                : result.Rejected > 0 ? $"结果待确认（查询被拒绝）：已取回 {haveNow}/{total} 张；{result.Rejected} 张查询被上游拒绝，无法确认"
                : result.Failed > 0 ? $"结果待确认（查询失败）：已取回 {haveNow}/{total} 张；{result.Failed} 张查询失败，自动重试中"
                : result.Message;
            // After the save, a watch starts when the result is incomplete with pending or failed
            // shots. The watch is stopped when the result is complete or nothing is pending or
            // failed, so results that are only missing or rejected also end it.
            item.Refresh();
            PersistJobs();
            // 还有待生成或查询失败的张数时继续自动查询；已取回的图片保留。
            if (!result.Complete && (result.Pending > 0 || result.Failed > 0)) _ = BeginClientShootResumeWatch(item);
            else if (result.Complete || (result.Pending == 0 && result.Failed == 0)) StopClientShootRecoverWatch(item.Record.Id);
            // The status bar follows its own order: complete, pending, missing, rejected, then the
            // detail. For rejected shots with total 4 and 3 present, it offers to regenerate the
            // remaining 1; Math.Max keeps that number from going negative.
            if (!quiet) StatusBar = result.Complete ? $"续查完成：已取回 {haveNow} 张，未重新生成。"
                : result.Pending > 0 ? $"续查暂未取齐：上游仍在生成 {result.Pending} 张，客户端会自动继续取回。"
                : result.Missing > 0 ? $"续查暂未取齐：{result.Missing} 张没有上游任务号，无法续查。"
                : result.Rejected > 0 ? $"续查暂未取齐：{result.Rejected} 张查询被上游拒绝，可重试生成缺失的 {Math.Max(0, total - haveNow)} 张。"
                : "续查暂未取齐：" + item.Record.StatusDetail;
            return result;
        }
        catch (OperationCanceledException)
        {
            if (!quiet) StatusBar = "续查已停止，原任务和已取回的图片仍保留。";
            return null;
        }
        catch (Exception ex)
        {
            Services.Logger.Write($"拍摄续查失败：{ex}");
            // A non-cancellation error sets the job to Pending with the error in the detail and
            // clears ErrorMessage, so the row shows a result awaiting confirmation instead of a
            // failure.
            item.Record.Status = JobStatus.Pending;
            item.Record.StatusDetail = "结果待确认（可续查）：" + ex.Message;
            item.Record.ErrorMessage = null;
            item.Refresh();
            PersistJobs();
            if (!quiet) StatusBar = "续查失败：" + ex.Message;
            return null;
        }
        finally
        {
            ReleaseRunning(item.Record.Id);
        }
    }

    /// <summary>
    /// Resumes a video by its remote task id and refuses when the id is already in _running or has
    /// a registered token source. The runner call runs on the thread pool through Task.Run. There
    /// is no catch block, so a runner exception reaches the awaiting caller after finally releases
    /// the id.
    /// </summary>
    public async Task ResumeAsync(JobItemViewModel item)
    {
        if (string.IsNullOrWhiteSpace(item.Record.RemoteTaskId))
        {
            StatusBar = "该任务没有 task_id，无法续查。";
            return;
        }
        if (_running.Contains(item.Record.Id) || _cancellations.ContainsKey(item.Record.Id))
        {
            StatusBar = "这条任务正在查询中，请稍候。";
            return;
        }

        StatusBar = "正在续查 " + item.Record.RemoteTaskId + " …";
        var cts = new CancellationTokenSource();
        _cancellations[item.Record.Id] = cts;
        _running.Add(item.Record.Id);
        RefreshCounts();
        try
        {
            var outcome = await Task.Run(() => Services.Runner.ResumeAsync(item.Record, cts.Token));
            item.Refresh();
            string resumeBadge;
            if (!outcome.Success)
            {
                // When the job is still running, the badge is the detail with a
                // cloud-still-processing prefix, unless the detail already starts with the
                // query-unavailable text. Other failures use ErrorMessage, then StatusDetail, then
                // a default text.
                resumeBadge = outcome.StillRunning
                    ? (item.Record.StatusDetail?.StartsWith("查询暂不可用", StringComparison.Ordinal) == true
                        ? item.Record.StatusDetail!
                        : "云端仍在处理：" + item.Record.StatusDetail)
                    : item.Record.ErrorMessage ?? item.Record.StatusDetail ?? "暂未取到结果。";
            }
            else
            {
                resumeBadge = "续查成功：" + item.Record.OutputVideoPath;
            }

            StatusBar = resumeBadge;

            // 云端仍在处理时持续低频查询，避免漏收成片。
            if (outcome.StillRunning)
            {
                // The low-frequency watch starts only for a still-running outcome, so a success or
                // a final failure leaves no watch behind.
                _ = BeginResumeWatch(item);
            }
        }
        finally
        {
            ReleaseRunning(item.Record.Id);
        }
    }

    /// <summary>
    /// For each row, in order: a pending image authorization starts its watch. A recoverable client
    /// shoot created within ResumeRecheckWindow is queried quietly and skips the other checks. An
    /// image task with known task ids inside that window gets a recover watch. Otherwise, a row
    /// stuck in Running that is not in _running is queried once, with images going to
    /// RecoverImageShotsAsync and others to ResumeAsync when a remote task id exists.
    /// </summary>
    public void RecheckPendingJobs()
    {
        // 在界面线程枚举，避免与集合视图的监听并发冲突。
        _dispatcher.Post(() =>
        {
            // Iterates a snapshot array, so rows added or removed during the loop do not disturb
            // the enumeration.
            foreach (var item in Jobs.ToArray())
            {
                if (item.HasPendingImageAuthorization)
                {
                    StartPhotoAuthorizationWatch(item);
                }
                // 客户端拍摄任务优先按上游任务号续查已有结果。
                if (item.Record.ClientShoot is not null && item.CanRecoverClientShoot &&
                    HasUpstreamClientShoot(item.Record) && item.Record.AllowsAutomaticResume &&
                    DateTimeOffset.Now - item.Record.CreatedAt <= ResumeRecheckWindow)
                {
                    // The continue runs even when the id is already in _running, so the image
                    // checks below never run for such a row.
                    if (!_running.Contains(item.Record.Id)) _ = RecoverClientShootAsync(item, quiet: true);
                    continue;
                }
                if (item.IsImageTask && item.HasKnownImageTaskIds &&
                    !item.IsComplete && item.Record.AllowsAutomaticResume &&
                    DateTimeOffset.Now - item.Record.CreatedAt <= ResumeRecheckWindow)
                {
                    StartImageRecoverWatch(item);
                }
                // 停在执行中的任务：启动时自动续查已有结果，绝不自动重新提交。
                else if (item.Record.Status == JobStatus.Running &&
                         item.Record.AllowsAutomaticResume &&
                         !_running.Contains(item.Record.Id))
                {
                    if (item.IsImageTask && item.HasKnownImageTaskIds &&
                        !item.IsComplete)
                        _ = RecoverImageShotsAsync(item);
                    else if (!item.IsImageTask && !string.IsNullOrWhiteSpace(item.Record.RemoteTaskId))
                        _ = ResumeAsync(item);
                }
            }
        });
    }

    /// <summary>
    /// 本地仍停在生成中的视频任务可能已在云端结算。
    /// 这里只按任务号查询 usage，结算后交给续查流程取回成片；绝不重新提交。
    /// </summary>
    public void ReconcileStaleRunningJobs()
    {
        // The posted task is not awaited, and query errors inside the loop are caught and logged
        // per job.
        _dispatcher.Post(() => ReconcileStaleRunningJobsAsync());
    }

    private async Task ReconcileStaleRunningJobsAsync()
    {
        // Works only with the CloudBillingClient billing implementation; any other implementation
        // returns at once.
        if (Services.Billing is not CloudBillingClient billing) return;

        foreach (var row in Jobs.ToArray())
        {
            var job = row.Record;
            // A row qualifies only as a Running video with a remote task id, automatic resume
            // allowed, no usable output, and no _running or _cancellations entry.
            if (job.TaskKind != JobTaskKind.Video || job.Status != JobStatus.Running ||
                string.IsNullOrWhiteSpace(job.RemoteTaskId) || !job.AllowsAutomaticResume ||
                JobRunner.HasUsableOutput(job) || _running.Contains(job.Id) ||
                _cancellations.ContainsKey(job.Id))
            {
                continue;
            }

            // Age is measured from RunningSince when it is set, otherwise from CreatedAt. Inside
            // the window the job is simply resumed; older jobs go through the usage check below.
            if (DateTimeOffset.Now - (job.RunningSince ?? job.CreatedAt) <= ResumeRecheckWindow)
            {
                _ = ResumeAsync(row);
                continue;
            }

            if (_staleRecheckAttempts.GetValueOrDefault(job.Id) >= 2) continue;
            // The attempt is counted before the query, so a failed or unsettled query still uses
            // one try. Example: counts 0 and 1 query, and at 2 the job is skipped.
            _staleRecheckAttempts[job.Id] = _staleRecheckAttempts.GetValueOrDefault(job.Id) + 1;
            try
            {
                // Usage is looked up by the local job id, not the remote task id, and only the
                // exact status "settled" triggers a resume.
                var status = await billing.FindUsageByJobAsync(job.Id, CancellationToken.None);
                if (status?.Status == "settled")
                {
                    Services.Logger.Write($"任务 {job.Id}：本地仍停在生成中，但云端 usage 已结算，自动续查取回成片。");
                    _ = ResumeAsync(row);
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Write($"任务 {job.Id}：自动对账查询云端 usage 失败：{ex.Message}");
            }
        }
    }

    /// <summary>
    /// Allows one watch per job id; a second call while a watch is registered returns. The loop
    /// runs on the thread pool and waits the current delay before each check, starting at 8
    /// minutes. It keeps going while the delay is at most 20 minutes and no cancellation is
    /// requested.
    /// </summary>
    private void StartImageRecoverWatch(JobItemViewModel item)
    {
        var id = item.Record.Id;
        if (_imageRecoverWatches.ContainsKey(id)) return;
        var watch = new CancellationTokenSource();
        _imageRecoverWatches[id] = watch;
        _ = Task.Run(async () =>
        {
            var delay = TimeSpan.FromMinutes(8);
            try
            {
                while (!watch.Token.IsCancellationRequested && delay <= TimeSpan.FromMinutes(20))
                {
                    await Task.Delay(delay, watch.Token);
                    if (watch.Token.IsCancellationRequested) break;
                    // While an authorization is pending, each round rechecks the charge instead of
                    // querying images.
                    if (item.HasPendingImageAuthorization)
                    {
                        await RecheckPhotoAuthorizationAsync(item, watch.Token);
                        continue;
                    }
                    if (!item.IsImageTask || !item.HasKnownImageTaskIds) break;
                    // 提交已完成且不再待确认时结束观察。
                    if (item.Record.Progress >= 1.0 &&
                        item.Record.Status != JobStatus.Pending)
                    {
                        break;
                    }
                    var result = await Services.Runner.RecoverImageShotsAsync(item.Record, watch.Token);
                    // 取回到的图片自动存入本地图库。
                    if (result.Success)
                    {
                        // Existing files are ordered by shot index and saved to the gallery on
                        // this background thread. The record update is posted to the dispatcher,
                        // while PersistJobs runs here.
                        var paths = ImageShotFiles.OrderByIndex(item.Record.ImageOutputPaths.Where(File.Exists));
                        var gallery = ImageGallerySaver.SaveBatch(paths);
                        if (gallery.Uris.Count > 0)
                        {
                            _dispatcher.Post(() => NoteImagesSavedToGallery(item, gallery.Uris));
                            PersistJobs();
                        }
                    }
                    // Success or a complete row ends the loop; otherwise the runner's status
                    // detail decides what happens next.
                    if (result.Success || item.IsComplete) break;
                    // 查询被拒绝或上游已取消/终止时结束观察，避免继续轮询。
                    var detail = item.Record.StatusDetail ?? "";
                    if (detail.StartsWith("续查被拒绝", StringComparison.Ordinal) ||
                        detail.StartsWith("续查错误（client_error）", StringComparison.Ordinal) ||
                        detail.StartsWith("上游已取消", StringComparison.Ordinal) ||
                        detail.StartsWith("上游任务终止", StringComparison.Ordinal) ||
                        detail.StartsWith("上游任务状态 HTTP", StringComparison.Ordinal))
                    {
                        break;
                    }
                    // 云端仍在处理时继续观察，并刷新界面提示。
                    if ((detail.StartsWith("云端仍在生成", StringComparison.Ordinal) ||
                         detail.StartsWith("云端处理中", StringComparison.Ordinal) ||
                         detail.StartsWith("查询暂不可用", StringComparison.Ordinal)) &&
                        item.Record.Progress < 1.0)
                    {
                        // Both updates are posted to the dispatcher because this loop runs off the
                        // UI thread.
                        _dispatcher.Post(() => StatusBar = item.Record.StatusDetail ??
                            "云端仍在出图，客户端会自动查询。");
                        _dispatcher.Post(() => item.Refresh());
                        PersistJobs();
                        // 退避轮询，最长间隔 8 分钟。
                        delay = TimeSpan.FromSeconds(Math.Min(480, delay.TotalSeconds * 1.5));
                        continue;
                    }
                    // Any other detail ends the watch.
                    break;
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The registration is removed before disposal, so a later StartImageRecoverWatch
                // can create a new watch for this id.
                _imageRecoverWatches.Remove(id); watch.Dispose();
            }
        });
    }

    private void StopClientShootRecoverWatch(string id)
    {
        // Removing the entry first makes a repeated stop a no-op. Cancel is wrapped in a try
        // because the source may already be disposed.
        if (!_clientShootRecoverWatches.Remove(id, out var watch)) return;
        try { watch.Cancel(); } catch { /* 已释放 */ }
        watch.Dispose();
    }

    /// <summary>客户端搭配图续查：只向云端确认组任务，不重新提交。</summary>
    public async Task RecoverClientBoardAsync(JobItemViewModel item)
    {
        // Guards, in order: board data present, row not active, automatic resume still allowed.
        // After that, it marks the job busy in the same way as the other recoveries and asks the
        // runner to query the existing group task.
        if (item.Record.ClientBoard is null)
        {
            StatusBar = "这不是客户端搭配图任务。";
            return;
        }
        if (item.IsActive)
        {
            StatusBar = "任务正在执行中，稍后再续查。";
            return;
        }
        if (!item.Record.AllowsAutomaticResume)
        {
            StatusBar = "这条上游结果已完成客户端确认；无需续查。";
            return;
        }
        StatusBar = "正在查询已有搭配图结果（只查询，不重新生成）…";
        var cts = new CancellationTokenSource();
        _cancellations[item.Record.Id] = cts;
        _running.Add(item.Record.Id);
        RefreshCounts();
        try
        {
            var result = await Services.Runner.RecoverClientBoardAsync(item.Record, cts.Token);
            item.Refresh();
            PersistJobs();
            // A board watch starts only while the runner reports the job as still running.
            if (result.StillRunning) _ = BeginClientBoardResumeWatch(item);
            StatusBar = result.StillRunning
                ? "搭配图仍在生成，客户端会继续自动查询。"
                : result.Failed
                    ? item.Record.StatusDetail ?? "搭配图没有可保存的结果。"
                    : result.Message;
        }
        catch (OperationCanceledException)
        {
            StatusBar = "续查已停止，这台「一基座 ＋ 一款顶」搭配图仍可按原任务号继续查询。";
        }
        catch (Exception ex)
        {
            // Only a job that already has a cloud board task is set to Pending with a retry watch.
            // Without one, the error appears only in the status bar.
            if (item.HasClientBoardCloudJob)
            {
                item.Record.Status = JobStatus.Pending;
                item.Record.StatusDetail = "结果待确认，等待系统重试对账：" + ex.Message;
                item.Refresh();
                PersistJobs();
                _ = BeginClientBoardResumeWatch(item);
            }
            StatusBar = "搭配图续查未完成：" + ex.Message;
        }
        finally
        {
            ReleaseRunning(item.Record.Id);
        }
    }

    /// <summary>自动续查出片的停止原因；返回 null 表示可以继续。静态纯函数，便于单测。</summary>
    public static string? ResumeWatchStopReason(JobRecord record, DateTimeOffset now)
    {
        // The checks run in order and the first match gives the reason: no remote task id, an
        // output video that exists on disk, automatic resume disabled, then age past
        // ResumeRecheckWindow measured from RunningSince or CreatedAt. A recorded output path
        // whose file is missing keeps polling. Example: a record with a task id, no output, resume
        // allowed and an age inside the window returns null.
        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrWhiteSpace(record.RemoteTaskId)) return "没有上游任务号（无从续查）";
        if (!string.IsNullOrWhiteSpace(record.OutputVideoPath) && File.Exists(record.OutputVideoPath!)) return "已经拿到成片";
        // 已放弃自动续查的任务不再轮询。
        if (!record.AllowsAutomaticResume) return $"已放弃自动续查（连续失败 {record.ResumeAttempts} 次）";
        // 超过自动重查窗口后只能手动查询云端。
        if ((now - (record.RunningSince ?? record.CreatedAt)) > ResumeRecheckWindow)
            return $"已超出自动重查窗口（{ResumeRecheckWindow.TotalMinutes:F0} 分钟）";
        return null;
    }

    public async Task RecoverImageShotsAsync(JobItemViewModel item)
    {
        // A pending authorization goes to a recheck and nothing else happens.
        if (item.HasPendingImageAuthorization)
        {
            await RecheckPhotoAuthorizationAsync(item);
            return;
        }
        if (item.IsActive)
        {
            StatusBar = "任务正在执行中，稍后再续查。";
            return;
        }
        // Refuses when there are neither known task ids nor a pending photo finish, or when the
        // job is complete with no finish pending.
        if (!item.HasKnownImageTaskIds && !item.HasPendingPhotoFinish)
        {
            StatusBar = "这条任务暂时没有可查询的结果记录。若已提交生成，请联系管理员核对；若确定尚未提交，可选择“重新生成”（新任务可能产生费用，已产生的分析费以账单为准）。";
            return;
        }
        if (item.IsComplete && !item.HasPendingPhotoFinish)
        {
            StatusBar = "结果已经齐了，不需要续查。";
            return;
        }
        StatusBar = "正在按上游任务号续查（只查询，不会重新提交）…";
        var cts = new CancellationTokenSource();
        _cancellations[item.Record.Id] = cts;
        _running.Add(item.Record.Id);
        RefreshCounts();
        try
        {
            var outcome = await Services.Runner.RecoverImageShotsAsync(item.Record, cts.Token);
            // ErrorMessage is cleared after any returned outcome, whether it succeeded or not;
            // only a thrown exception sets it.
            item.Record.ErrorMessage = null;
            item.Refresh();
            PersistJobs();
            // 手动续查未完成时继续在后台自动续查。
            if (!item.IsComplete && item.HasKnownImageTaskIds &&
                item.Record.AllowsAutomaticResume)
            {
                StartImageRecoverWatch(item);
            }
            StatusBar = outcome.Success
                ? $"续查成功：{item.ImageShotsDone} 张已在本地"
                : "续查暂未取到新图：" + item.Record.StatusDetail;
        }
        catch (OperationCanceledException)
        {
            StatusBar = "续查已停止，原任务编号和已保存图片仍可继续使用。";
        }
        catch (Exception ex)
        {
            // The same text goes to ErrorMessage, StatusDetail and the status bar, and the status
            // field is not changed here.
            item.Record.ErrorMessage = "图片续查未完成：" + ex.Message;
            item.Record.StatusDetail = item.Record.ErrorMessage;
            item.Refresh();
            PersistJobs();
            StatusBar = item.Record.ErrorMessage;
        }
        finally
        {
            ReleaseRunning(item.Record.Id);
        }
    }

    /// <summary>
    /// 把刚保存到图库的图片标识写回记录并落盘，让任务详情立刻显示「已在图库」。
    /// </summary>
    public void NoteImagesSavedToGallery(JobItemViewModel item, IReadOnlyDictionary<int, string> galleryUris)
    {
        // An empty map returns before any refresh or save. Blank uris are skipped, so an earlier
        // uri for that index is kept; other entries overwrite by shot index.
        if (galleryUris.Count == 0) return;
        foreach (var (index, uri) in galleryUris)
        {
            if (!string.IsNullOrWhiteSpace(uri)) item.Record.ImageGalleryUris[index] = uri;
        }
        item.Refresh();
        PersistJobs();
    }
}
