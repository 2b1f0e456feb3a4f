/*
 * Resumes a job from its existing cloud task id by querying the task instead of resubmitting it,
 * and runs LIVE video jobs in which each reference image goes through its own concurrent cloud
 * pipeline. ResumeAsync authorizes, queries through an IResumableProvider, downloads while a
 * heartbeat task updates status text, and then copies the result out. On any failure it keeps the
 * job Succeeded whenever HasUsableOutput finds a non-empty local file. Persist depends on the
 * ambient job set by BeginPersistScope: it writes that job's progress row and then queues a
 * coalesced full save, and without a scope it falls back to a direct SaveHistory. Status changes
 * are announced through Notify, which raises JobUpdated.
 */
using static AIVideoStudio.Core.Services.ImagePromptMaster;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    /// <summary>用任务 id 向已有的服务器任务要结果：先 `GET /api/v1/tasks/{id}` 查状态，
    /// 不会错误地重新 POST（那会重复计费）。</summary>
    public async Task<JobExecutionOutcome> ResumeAsync(JobRecord job, CancellationToken cancellationToken)
    {
        // Makes this job the ambient target of every Persist call in the method; the scope keeps
        // the previous ambient value.
        using var persistScope = BeginPersistScope(job);
        using var taskLog = TaskDiagnostics.BeginJob(_logger, AppPaths.RootDirectory, job.Id);
        // 本地已有成片时，可能顺手对「已有成片」补做参考音轨拼接；记下这句一起告诉用户。
        var existingAudioNote = "";

        // 有 task_id 却没有可用成片的视频任务，先试从归档找回成片。
        if (job.TaskKind == JobTaskKind.Video
            && job.OriginalVideoWorkflow is null
            && !string.IsNullOrWhiteSpace(job.RemoteTaskId)
            && !HasUsableOutput(job)
            && await TryRecoverArchivedVideoAsync(job, cancellationToken).ConfigureAwait(false))
        {
            // The archived output was found, so the job counts as succeeded without querying the
            // server at all.
            return new JobExecutionOutcome(true, job, false);
        }

        var workflow = job.OriginalVideoWorkflow;
        if (workflow is not null)
        {
            // A workflow whose submission never started has no cloud task to look up, so it fails
            // with a hint to regenerate.
            if (!workflow.SubmissionStarted)
            {
                job.Status = JobStatus.Failed;
                job.ErrorMessage = "这条视频尚未提交，无法续查。可以选择“重新生成”确认费用后提交。";
                Notify(job); Persist();
                return new JobExecutionOutcome(false, job, false);
            }
            // Workflow jobs that were submitted take their own path and skip the task-id query
            // below entirely.
            return await RunConfiguredWorkflowAsync(job, cancellationToken).ConfigureAwait(false);
        }

        // Only video jobs restart their running clock for this resume attempt.
        if (job.TaskKind == JobTaskKind.Video)
            job.RunningSince = DateTimeOffset.Now;

        // The audio note is computed here, before any remote call, so every later success branch
        // can append it to StatusDetail.
        if (job.TaskKind == JobTaskKind.Video && HasUsableOutput(job))
            existingAudioNote = EnsureReferenceAudioOverlayOnExistingOutput(job);

        if (string.IsNullOrWhiteSpace(job.RemoteTaskId))
        {
            // An earlier, more specific error message is kept; the generic one is used only when
            // none exists.
            if (string.IsNullOrWhiteSpace(job.ErrorMessage)) job.ErrorMessage = "该任务没有 task_id，无法续查。";
            job.Status = JobStatus.Failed;
            Notify(job);
            return new JobExecutionOutcome(false, job, false);
        }

        // 续查之前先把记录改写成和网页同源的真实结论。
        await ReconcileRemoteTaskFromUsageAsync(job).ConfigureAwait(false);

        try
        {
            // The output directory is resolved only when there is no usable local output yet; the
            // false argument stands as written.
            if (!HasUsableOutput(job))
                ResolveVideoOutputDirectory(job, false);
            // The original usage id is captured first so the code can tell whether authorization
            // signed a new record. Example: original 42 and authorization returns 57, so 57 is
            // temporary and is voided after the query; if it returns 42, nothing is voided.
            var originalUsageId = job.CloudUsageId;
            var authorization = await AuthorizeForResumeAsync(job, cancellationToken)
                .ConfigureAwait(false);
            // AuthorizeForResumeAsync 在原计费记录失效时复签的是一条新登记；
            // 用过的临时记录用后作废。
            long? temporaryResumeUsage = authorization?.UsageId == originalUsageId
                ? null : authorization?.UsageId;
            // When the job had no usage id, the authorized one becomes the job's record.
            if (authorization is not null && !originalUsageId.HasValue) job.CloudUsageId = authorization.UsageId;
            var settings = _currentSettings().Clone();
            // The job's own provider id overrides the active provider in the settings used for
            // this resume.
            if (!string.IsNullOrWhiteSpace(job.ProviderId)) settings.ActiveProviderId = job.ProviderId;
            var provider = await CreateProviderAsync(settings, authorization, cancellationToken).ConfigureAwait(false);
            // Only IResumableProvider implementations can query by task id; the NotSupported
            // exception lands in the VideoStudioException catch below.
            if (provider is not IResumableProvider resumable)
                throw new VideoStudioException(
                    $"当前接入方式（{provider.DisplayName}）不支持按 task_id 续查。", "NotSupported");

            job.StatusDetail = "正在续查云端任务…";
            Notify(job);
            ResumeOutcome outcome;
            try
            {
                // The finally block voids the temporary usage whether the query succeeds or
                // throws.
                outcome = await resumable.QueryTaskAsync(job.RemoteTaskId, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // 查询走的是临时记录；无论成功失败都用后作废。
                if (temporaryResumeUsage is { } voidId)
                    await VoidResumeAuthorizationAsync(voidId).ConfigureAwait(false);
            }
            // The URL and duration are recorded even when the local-output branch below skips the
            // download.
            job.RemoteVideoUrl = outcome.VideoUrl;
            job.OutputDurationSeconds = outcome.DurationSeconds;

            // 云端结果链接的下载可用时长很有限（以厂商为准）：若本地已经存过成片，
            // 续查就不该再去下一遍已经注定失败的链接，而是直接认定成功。
            if (HasUsableOutput(job))
            {
                // A usable local file means the job succeeds with a status check only, because an
                // expired cloud link would fail anyway.
                job.Status = JobStatus.Succeeded;
                job.Progress = 100;
                job.ErrorMessage = null;
                job.StatusDetail = "本地已有成片，无需重新下载（" + job.OutputVideoPath + "）" + existingAudioNote;
                job.NoteResumeSucceeded();
                job.CompletedAt = DateTimeOffset.Now;
                _logger.Write(
                    $"任务 {job.Id} 续查：本地已有成片（{job.OutputVideoPath}），" +
                    "只查了状态、没有重新下载。");
                Notify(job); Persist();
                return new JobExecutionOutcome(true, job, false);
            }

            // Downloads go into the work directory under a per-second timestamped name and are
            // copied out only after the overlay step.
            var workDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
            var target = Path.Combine(workDirectory, $"output-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
            job.Status = JobStatus.Running;
            // Progress sits at 95 during the download, and the heartbeat fills 95 to 100 from byte
            // progress.
            job.Progress = 95;
            job.StatusDetail = "正在下载成片…";
            Notify(job);
            // 下载可能很长，UI 不能呈现"假死"。我们没有跨厂商的下载进度回调，
            // 但可以给两样更诚实的东西：一个真实在动的计时器（证明没死机），以及
            // 字节级的进度（能拿到时）。
            double downloaded = -1;
            // The heartbeat has its own token so the pulse stops when the download ends, whether
            // it succeeds or fails, independently of the caller's token.
            using var heartbeat = new CancellationTokenSource();
            // downloaded starts at -1, meaning no byte progress yet; the pulse reads the captured
            // variable that the Progress callback writes.
            var pulse = PulseDownloadAsync(job, () => downloaded, heartbeat.Token);
            Exception? downloadFailure = null;
            try
            {
                // The dedicated download URL is preferred, with the video URL as the fallback.
                await resumable.DownloadAsync(
                    outcome.DownloadUrl ?? outcome.VideoUrl, target,
                    new Progress<double>(fraction => downloaded = fraction), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (VideoStudioException ex) { downloadFailure = ex; }
            catch (Exception ex) { downloadFailure = ex; }
            finally
            {
                // The heartbeat is stopped and awaited before any status decision, so a late pulse
                // cannot overwrite the final StatusDetail; errors from the pulse are swallowed.
                heartbeat.Cancel();
                try { await pulse.ConfigureAwait(false); } catch { }
            }

            if (downloadFailure is not null)
            {
                // 云端结果链接的下载可用时长很有限（以厂商为准）：链接一过期就再也
                // 拿不到这条成片。可此时本地往往已经有可用的成片——别把用户推向
                // 「结果已失效」，也别划掉最近成功。
                if (HasUsableOutput(job))
                {
                    // A non-typed failure is reported with the code Unexpected and its own
                    // message.
                    var downloadCode = (downloadFailure as VideoStudioException)?.ErrorCode
                        ?? "Unexpected";
                    var cause = (downloadFailure as VideoStudioException)?.Message
                        ?? downloadFailure.Message;
                    // NoteResumeFailed returns true only for the failure that crosses the limit,
                    // and only then is the abandonment reason appended.
                    var downloadAbandoned = job.NoteResumeFailed();
                    var downloadHint = DescribeUnavailableResult(downloadCode);
                    job.Status = JobStatus.Succeeded;
                    job.Progress = 100;
                    job.ErrorMessage = null;
                    job.StatusDetail = downloadAbandoned
                        ? downloadHint + "；" + job.ResumeAbandonedReason + existingAudioNote
                        : downloadHint + existingAudioNote;
                    job.CompletedAt = DateTimeOffset.Now;
                    _logger.Write($"任务 {job.Id} 续查下载失败（{downloadCode}：{cause}），" +
                        $"但本地成片仍在（{job.OutputVideoPath}），因此保持成功、不改判失败。" +
                        $"已连续失败 {job.ResumeAttempts}/5 次。");
                    Notify(job); Persist();
                    return new JobExecutionOutcome(true, job, false);
                }

                // 本地也没有成片：撕掉瞬间记上的完成时刻，否则「进行中」会被永久锁闭。
                job.CompletedAt = null;
                // A typed failure is rethrown so the VideoStudioException catch classifies it; any
                // other failure reaches the generic catch.
                if (downloadFailure is VideoStudioException typedDownloadFailure)
                    throw typedDownloadFailure;
                throw downloadFailure;
            }

            // 续查下载的成片同样按勾选把参考画面原声补回来——没有这一步，
            // 「先生成、事后又勾补音」的任务续查时会把补音静默吞掉。
            var audioNote = OverlayReferenceAudio(target, job);
            // The published copy becomes OutputVideoPath; audio overlay runs first on the
            // work-directory file.
            job.OutputVideoPath = CopyToOutputDirectory(target, job);
            job.Status = JobStatus.Succeeded;
            job.Progress = 100;
            job.StatusDetail = "完成（续查成功）" + audioNote + VideoOutputNote(job);
            job.ErrorMessage = null;
            job.CompletedAt = DateTimeOffset.Now;
            _logger.Write("任务 " + job.Id + " 续查成功");
            job.NoteResumeSucceeded();
            // Usage is settled only on this download path, after the job is marked succeeded and
            // before it is saved.
            await SettleResumedUsageAsync(job).ConfigureAwait(false);
            Notify(job); Persist();
            return new JobExecutionOutcome(true, job, false);
        }
        catch (VideoStudioException ex)
        {
            // The message is set first and then cleared by each branch that keeps or restores a
            // non-failed status.
            job.ErrorMessage = ex.Message;
            // TaskNotFinished means the cloud is still working, so the job returns to Running with
            // no error; it is the only path that passes true as the third outcome flag directly.
            if (ex is { ErrorCode: "TaskNotFinished" })
            {
                job.Status = JobStatus.Running;
                job.StatusDetail = ex.Message;
                job.ErrorMessage = null;
                Notify(job); Persist();
                return new JobExecutionOutcome(false, job, true);
            }
            // A local output wins over the error: the job stays Succeeded and the failure counts
            // only toward the resume attempt limit.
            if (HasUsableOutput(job))
            {
                // 续查下载/回写在网络迟到后失败，但本地成片仍可用：保持成功，
                // 不把这条记录改判失败（用户明确要求：成功了就保持成功）。
                var abandoned = job.NoteResumeFailed();
                var hint = DescribeUnavailableResult(ex.ErrorCode);
                job.Status = JobStatus.Succeeded;
                job.ErrorMessage = null; // 不把成功的记录记成失败
                job.StatusDetail = abandoned
                    ? hint + "；" + job.ResumeAbandonedReason + existingAudioNote
                    : hint + existingAudioNote;
                _logger.Write(
                    $"任务 {job.Id} 续查失败（{ex.ErrorCode ?? "Error"}：{ex.Message}），" +
                    "但本地成片仍在（可正常播放），因此**保持成功**，不改判失败。" +
                    $"已连续失败 {job.ResumeAttempts}/5 次。");
                Notify(job); Persist();
                return new JobExecutionOutcome(true, job, false);
            }
            // For transient query errors the status is left untouched, and RecordUnavailableQuery
            // decides the third outcome flag.
            if (ResumePolicy.IsTransientQueryError(ex.ErrorCode))
            {
                // 查询本身暂不可用：上游也许已经成了 → 状态不变、提示「稍后再续查」，
                // 绝不改判上游失败，也不把成功的记录划掉。
                var transientGaveUp = ResumePolicy.RecordUnavailableQuery(job, ex.ErrorCode);
                _logger.Write($"任务 {job.Id}：查询暂不可用 [{ex.ErrorCode}] {ex.Message}；不改判上游生成失败。");
                Notify(job); Persist();
                return new JobExecutionOutcome(false, job, transientGaveUp);
            }
            // Only non-transient errors with no local output mark the job Failed and count toward
            // the attempt limit.
            job.Status = JobStatus.Failed;
            NoteResumeFailure(job, ex.ErrorCode ?? "Error", ex.Message);
            Notify(job); Persist();
            return new JobExecutionOutcome(false, job, false);
        }
        catch (OperationCanceledException)
        {
            // 用户手动取消（或应用关闭）中断续查：不把任务改判失败、下次启动还可续。
            job.StatusDetail = "续查已取消";
            Notify(job);
            return new JobExecutionOutcome(false, job, false);
        }
        catch (Exception ex)
        {
            // Unexpected errors are still rethrown after the job is updated and persisted, in both
            // branches below.
            job.ErrorMessage = "未预期的错误：" + ex.Message;
            if (HasUsableOutput(job))
            {
                // 续查时出现了意外错误，但本地成片其实可用 → 保持成功、写日志后照样抛出。
                var abandoned = job.NoteResumeFailed();
                var woundDown = "续查时出现意外错误，本地成片仍可用";
                job.Status = JobStatus.Succeeded;
                job.ErrorMessage = null;
                job.StatusDetail = abandoned
                    ? woundDown + "；" + job.ResumeAbandonedReason + existingAudioNote
                    : woundDown + existingAudioNote;
                _logger.Write($"任务 {job.Id} 续查异常（成片在本地，保持成功）：" + ex.Message);
                Notify(job); Persist(); throw;
            }
            job.Status = JobStatus.Failed;
            NoteResumeFailure(job, "Unexpected", ex.Message);
            Notify(job); Persist(); throw;
        }
    }

    /// <summary>一条任务的本地成片是否真的在且可用——续查遇到错误时先看这个，
    /// 能降级为「保持成功」就降级，绝不无意义地致命。</summary>
    public static bool HasUsableOutput(JobRecord job)
    {
        // File and FileInfo calls can throw for malformed paths, so any exception is treated as no
        // usable output.
        try
        {
            // Image jobs need at least one listed path that exists and is non-empty; zero-byte
            // files never count.
            if (job.TaskKind == JobTaskKind.Image)
                return job.ImageOutputPaths.Any(path =>
                    !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                    && new FileInfo(path).Length > 0);
            // LIVE jobs check the output list plus the single LiveVideoOutputPath, which is added
            // only when it is not blank.
            if (job.TaskKind == JobTaskKind.LiveVideo)
                return job.LiveVideoOutputs.Concat(string.IsNullOrWhiteSpace(job.LiveVideoOutputPath)
                        ? Array.Empty<string>() : [job.LiveVideoOutputPath])
                    .Any(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                        && new FileInfo(path).Length > 0);
            var outputPath = job.OutputVideoPath;
            return !string.IsNullOrWhiteSpace(outputPath) && File.Exists(outputPath)
                && new FileInfo(outputPath).Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>云端结果不可用时给用户看的一句话：区分「上游确实删了」和「只是这次查
    /// 不到」——后一种上游可能还生成着，别让人以为白跑了。</summary>
    public static string DescribeUnavailableResult(string? errorCode)
    {
        // The comparison ignores case; null or any other code falls through to the generic network
        // message.
        if (string.Equals(errorCode, "DownloadFailed", StringComparison.OrdinalIgnoreCase))
            return "结果已失效（上游已删除），本地成片仍可用";
        if (string.Equals(errorCode, "QueryUnavailable", StringComparison.OrdinalIgnoreCase))
            return "暂时查不到结果（网络问题）。上游可能已经生成好了：稍后再点「续查云端结果」即可取回，不要重跑";
        return "网络问题，稍后可重试；本地成片仍可用";
    }

    private void NoteResumeFailure(JobRecord job, string code, string reason)
    {
        // justAbandoned is true only on the failure that reaches the limit, so the abandonment log
        // line is written once while ResumeAbandoned stays set afterwards.
        var justAbandoned = job.NoteResumeFailed();
        if (job.ResumeAbandoned)
        {
            job.StatusDetail = job.ResumeAbandonedReason;
            if (justAbandoned)
                _logger.Write(
                    $"任务 {job.Id} 已放弃自动续查：连续 {job.ResumeAttempts} 次失败，最后一次原因：{reason}" +
                    "（不再每次启动自动重试；手动「续查」仍可用）");
        }
        else
        {
            // Before abandonment the detail shows the running count against the limit of 5.
            job.StatusDetail = $"续查失败：{code}（已连续失败 {job.ResumeAttempts}/5 次，" +
                $"达上限后不再自动重试）";
        }
    }

    /// <summary>续查下载的"心跳"：每 2 秒在任务面板上发一次 Updated 事件，有字节进度就显示
    /// 百分比，没有就显示已经过了多久——这样用户永远看得到本机没有死机。
    /// 只刷新状态文本，绝不改任何判定。</summary>
    private async Task PulseDownloadAsync(
        JobRecord job, Func<double> fraction, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.Now;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Delay throws on cancellation, which the OperationCanceledException catch absorbs
                // to end the loop.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
                var current = fraction();
                // Example: a fraction of 0.42 shows 42% and sets Progress to 95 + round(2.1) = 97;
                // a fraction of 1 gives 100. Values are clamped to 0..1 first.
                if (current >= 0)
                {
                    var percent = (int)Math.Round(Math.Clamp(current, 0, 1) * 100);
                    job.StatusDetail = $"正在下载成片… {percent}%";
                    job.Progress = 95 + (int)Math.Round(Math.Clamp(current, 0, 1) * 5);
                }
                else
                {
                    // Without byte progress (still -1), elapsed whole seconds since the pulse
                    // started prove the app is alive.
                    var seconds = (int)(DateTimeOffset.Now - startedAt).TotalSeconds;
                    job.StatusDetail = $"正在下载成片… 已 {seconds} 秒";
                }
                Notify(job);
            }
        }
        catch (OperationCanceledException)
        {
            // 跟着下载一起收尾。
        }
        catch
        {
            // 心跳故障不能拖垮任务本身。
        }
    }

    /// <summary>
    /// Raises JobUpdated only when a subscriber is attached.
    /// </summary>
    private void Notify(JobRecord job) => JobUpdated?.Invoke(job);

    // MARK: - 生成流水线

    /// <summary>服务器传来的图片来源 → 双语 LLM 提取的候选序列：第一个自己是保证可用的本机兜底，
    /// 其余来自服务器（providerProfiles）。</summary>
    private static IReadOnlyList<ImagePoseSource> ToPoseSources(
        IReadOnlyList<AnalysisOption> candidates) =>
        candidates.Skip(1).Select(o => new ImagePoseSource(
            o.ProviderId, o.ModelId, o.BaseUrl, null, null)).ToArray();

    /// <summary>
    /// Saving the single job's row first makes its progress durable even if the queued full save
    /// runs later or fails.
    /// </summary>
    private void Persist()
    {
        // 先用最新进度字段覆盖这条任务的那一行，再合并排队一次全量保存；
        // 缺少任务上下文时记一笔日志，直接全量保存。
        var job = _persistJob.Value;
        // Inside a persist scope, the row update is immediate and the full save is coalesced.
        if (job is not null)
        {
            _jobStore.SaveProgress(job);
            RequestFullSave();
            return;
        }
        _logger.Write("任务进度保存缺少任务上下文，退回全量保存；请检查该调用点是否在 PersistScope 内。");
        // Outside a scope, the full save runs synchronously on the calling thread.
        SaveHistory();
    }

    /// <summary>把一次全量保存合并排队：正在写的那次如果没反映最新的内存记录，
    /// 就再补写最后一次。失败写进日志。</summary>
    private void RequestFullSave() => _fullSave
        .RequestAsync(() => Task.Run(SaveHistory), CancellationToken.None)
        .ContinueWith(task => _logger.Write("保存任务列表失败：" + task.Exception?.GetBaseException().Message),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    /// <summary>全量保存（投机入队 / 创建 / 定版）用的有界写入：库正忙最多再等 2 次
    /// （这些调用点没有上下文可退化），失败只打进 console.log，不再静默 catch。</summary>
    private void SaveHistory()
    {
        // The lock serializes full saves, so coalesced and direct calls never write concurrently
        // from this runner.
        lock (_saveGate)
        {
            var writeStarted = Environment.TickCount64;
            try
            {
                // At most three attempts are made: attempts 0 and 1 retry after 20 ms on
                // InvalidOperationException, and a third failure goes to the outer catch and is
                // logged.
                for (var attempt = 0; ; attempt++)
                {
                    try { _jobStore.Save(_snapshotProvider()); break; }
                    catch (InvalidOperationException) when (attempt < 2)
                    {
                        Thread.Sleep(20);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Write("保存任务列表失败：" + ex.Message);
            }
            finally
            {
                var writeElapsed = Environment.TickCount64 - writeStarted;
                // The timing includes the retry sleeps and any wait inside Save; only writes of
                // 500 ms or more are logged.
                if (writeElapsed >= 500)
                    _logger.Write($"保存任务列表耗时 {writeElapsed} ms。");
            }
        }
    }

    private PersistScope BeginPersistScope(JobRecord job)
    {
        // The previous ambient job is handed to the scope so nested scopes can restore it.
        var previous = _persistJob.Value;
        _persistJob.Value = job;
        return new PersistScope(this, previous);
    }

    private string ResolveImageOutputDirectory(JobRecord job)
    {
        var settings = _currentSettings();
        // A blank configured folder falls back to the default output directory.
        var baseDirectory = string.IsNullOrWhiteSpace(settings.OutputDirectory)
            ? AppPaths.DefaultOutputDirectory
            : settings.OutputDirectory;
        var directory = MediaOutputDirectories.ForImageTask(baseDirectory, job);
        Directory.CreateDirectory(directory);
        job.ImageOutputDirectory = directory;
        // The directory is stored on the job and persisted before it is returned, so callers see
        // it saved.
        Persist();
        return directory;
    }

    /// <summary>LIVE 视频任务（LIVE 页是唯一入口）：每条参考图一条 LIVE，**并发**跑整条云端流水线
    /// （复刻 → 前 3 秒扩展 → 封装），一条坏了不拖累别的。</summary>
    private async Task<JobExecutionOutcome> RunLiveVideoAsync(JobRecord job, CancellationToken cancellationToken)
    {
        // A missing spec or an empty reference list fails fast, before any upload status is shown.
        var spec = job.LiveVideo ?? throw new VideoStudioException("LIVE 视频任务缺少输入。", "LiveVideoMissingSpec");
        var references = spec.ReferencePaths.ToList();
        if (references.Count == 0)
            throw new VideoStudioException("参考图片不存在，请重新选择。", "LiveVideoReferenceMissing");
        var settings = _currentSettings();
        // The subaccount token is preferred, and the account token is used only when the
        // subaccount token is blank.
        var token = string.IsNullOrWhiteSpace(settings.CloudSubaccountToken)
            ? settings.CloudAccountToken : settings.CloudSubaccountToken;
        if (string.IsNullOrWhiteSpace(settings.CloudBaseUrl) || string.IsNullOrWhiteSpace(token))
            throw new VideoStudioException("LIVE 视频需要登录云端账号。请先到「设置」登录。", "LiveVideoNeedsCloud");
        // The client reads the base URL and token captured here, not the current settings at call
        // time.
        var client = new CloudLiveVideoClient(_http, () => (settings.CloudBaseUrl, token));

        job.Status = JobStatus.Uploading;
        job.StatusDetail = "正在上传参考图片…";
        Notify(job); Persist();

        var directory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
        Directory.CreateDirectory(directory);
        var code = JobFileCode(job.Id);

        // 一条参考图 = 一条 LIVE 单元。
        var items = EnsureLiveVideoItems(spec, references);
        var total = items.Count;
        var outputs = new List<string>();
        // gate guards outputs, failures is locked on itself, and completed is updated with
        // Interlocked because items run concurrently.
        var gate = new object();
        var failures = new List<string>();
        var completed = 0;
        job.Status = JobStatus.Running;
        job.StatusDetail = total == 1 ? "正在生成 LIVE…" : $"并发生成 {total} 条 LIVE…";
        Notify(job); Persist();

        try
        {
            // Every item runs at once; per-item exceptions are caught inside, so WhenAll only
            // collects results, and one bad item never cancels the others.
            await Task.WhenAll(Enumerable.Range(0, total).Select(async i =>
            {
                var item = items[i];
                var label = total == 1 ? "" : $"LIVE {i + 1}/{total}：";
                try
                {
                    // 续跑/重跑的「整条复用」只认 LIVE 视频本身（「仅生成提示词」会产出参考视频文件，不算成片）。
                    if (!string.IsNullOrWhiteSpace(item.OutputPath))
                    {
                        // A non-empty file already in the work directory is republished and reused
                        // without submitting to the cloud or billing again.
                        var workPath = Path.Combine(directory, item.OutputPath);
                        if (File.Exists(workPath) && new FileInfo(workPath).Length > 0)
                        {
                            var published = PublishLiveOutput(workPath, job, i + 1, total);
                            lock (gate) outputs.Add(published);
                            Interlocked.Increment(ref completed);
                            return;
                        }
                    }

                    // 闸门按条领、做完就放（见 LiveVideoLimiter）：一条 LIVE 任务不再把并发上限
                    // 整段占死、导致别的视频任务排队排到明年。
                    var stillPath = await GenerateLiveStillAsync(job, spec, i, label, cancellationToken).ConfigureAwait(false);
                    // The limiter slot is taken only after the still is ready and released in the
                    // finally block per item, so still generation never holds a slot.
                    await LiveVideoLimiter.WaitAsync(spec.AudioPrompt, spec.MotionPrompt, cancellationToken).ConfigureAwait(false);
                    try
                    {
                        var view = await SubmitOrResumeAsync(job, client, item, stillPath, spec, label, cancellationToken)
                            .ConfigureAwait(false);
                        // The download goes to the item's work-directory path, and progress
                        // messages are prefixed with the item label.
                        var result = await client.WaitAndDownloadAsync(view, Path.Combine(directory, item.OutputPath),
                            m => { job.StatusDetail = label + m; Notify(job); }, cancellationToken).ConfigureAwait(false);
                        var published = PublishLiveOutput(result, job, i + 1, total);
                        lock (gate) outputs.Add(published);
                        // Job fields are refreshed after each success and persisted, so a crash
                        // keeps the finished items.
                        job.LiveVideoOutputPath = published; job.LiveVideoOutputs = [.. outputs];
                        Interlocked.Increment(ref completed);
                        Persist();
                    }
                    finally { LiveVideoLimiter.Release(); }
                }
                catch (Exception ex)
                {
                    var message = label + ex.Message;
                    lock (failures) failures.Add(message);
                }
            })).ConfigureAwait(false);

            // outputs are in completion order, not reference order, so the first entry is the
            // first item that finished.
            lock (gate) { spec.OutputPath = outputs.FirstOrDefault(); job.LiveVideoOutputPath = outputs.FirstOrDefault(); job.LiveVideoOutputs = [.. outputs]; }
        }
        finally
        {
            // RecoveryOnly is cleared and saved whether or not the items succeeded.
            if (spec.RecoveryOnly)
            {
                spec.RecoveryOnly = false;
                Persist();
            }
        }

        // Any failure throws after the successful items are saved; a rerun reuses those files
        // through the existing-output check above.
        if (failures.Count > 0)
        {
            job.StatusDetail = outputs.Count > 0 ? $"部分 LIVE 没有成功" : "LIVE 没有成功";
            Notify(job); Persist();
            throw new VideoStudioException(string.Join("；", failures) +
                (outputs.Count > 0 ? $"（已完成的 {outputs.Count} 条已保存，重跑只补失败的）" : ""),
                "LiveVideoFailed");
        }

        job.Status = JobStatus.Succeeded;
        job.StatusDetail = "LIVE 视频已生成";
        Notify(job); Persist();
        return new JobExecutionOutcome(true, job, false);
    }

    private async Task<LiveVideoJobView> SubmitOrResumeAsync(
        JobRecord job, CloudLiveVideoClient client, LiveVideoItem item, string stillPath,
        LiveVideoSpec spec, string label, CancellationToken cancellationToken)
    {
        // An existing cloud job id means the item was already submitted, so it is queried rather
        // than created again.
        if (!string.IsNullOrWhiteSpace(item.CloudJobId))
        {
            // 续跑：云端任务还在，继续按 task_id 查，绝不重复提交、绝不重复计费。云端没记录
            // （404）说明服务器重启过、那条任务真丢了——清掉记录，下一轮重试即重新提交。
            job.StatusDetail = label + "云端还在生成，继续查询…";
            Notify(job);
            try
            {
                return await client.GetAsync(item.CloudJobId, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("404"))
            {
                item.CloudJobId = null;
                item.RequestId = null;
                Persist();
                throw new VideoStudioException("云端任务已丢失（云端可能重启过）。点「重跑」会重新提交这一条，并重新计费。",
                    "LiveVideoCloudJobLost");
            }
        }

        // 首次提交前先定一个这条单元专用的幂等 key：QUEUED 后响应体丢了就
        // 再来一次翻云端账本拿回原任务，不靠瞬时客户端内存。
        if (string.IsNullOrWhiteSpace(item.RequestId))
        {
            // The request id is persisted before CreateAsync, so a retry after a lost response
            // reuses the same idempotency key.
            item.RequestId = Guid.NewGuid().ToString("N");
            Persist();
        }
        // 复刻「同一个人 / 同一件产品」由 identity_path / product_paths 声明，
        // 不靠 prompt 文案伪装角色标记。
        var view = await client.CreateAsync(stillPath, spec.ProductPaths,
            spec.IdentityPath, true, item.RequestId, cancellationToken).ConfigureAwait(false);
        // The cloud id is saved at once, so a restart resumes by id instead of creating a second
        // job.
        item.CloudJobId = view.Id;
        Persist();
        job.StatusDetail = label + "云端正在生成 LIVE（复刻 → 3 秒 → 封装）…";
        Notify(job);
        return view;
    }

    /// <summary>把本机成片搬出工作目录、落到系统输出文件夹（也算一份「本地保留」）。
    /// 复制失败就退回工作目录那份——导出是锦上添花，不能因为它把已经做好的视频搞丢。</summary>
    private string PublishLiveOutput(string workPath, JobRecord job, int index, int total)
    {
        try
        {
            // The video output directory is resolved with true, and the file name includes the
            // item's index and the total.
            var dir = ResolveVideoOutputDirectory(job, true);
            var fileName = MediaOutputDirectories.LiveFileName(job, index, total);
            var destination = Path.Combine(dir, fileName);
            // The copy is skipped when source and destination are the same file, compared without
            // case, and an existing file at the destination is overwritten.
            if (!string.Equals(Path.GetFullPath(workPath), Path.GetFullPath(destination),
                    StringComparison.OrdinalIgnoreCase))
                File.Copy(workPath, destination, overwrite: true);
            _logger.Write($"LIVE 成品已保存：{destination}");
            return destination;
        }
        catch (Exception ex)
        {
            _logger.Write("LIVE 成品复制到输出目录失败（保留任务目录那份）：" + ex.Message);
            // On any copy failure the work-directory path is returned, so the finished video is
            // still referenced.
            return workPath;
        }
    }
}
