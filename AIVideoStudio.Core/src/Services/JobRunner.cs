/*
 * Handles the cloud-billing and recovery side of running a job. It resumes an image job by
 * querying the upstream task ids already recorded on it, then sets the job's final status from the
 * photo files that actually exist on disk. It also reserves, settles and voids billing usages. It
 * looks up relay tasks by usage id to restore or correct a job's remote task id, and clears remote
 * state before a same-line retry or a switch to the backup video line. It can also produce an
 * audio-free copy of the reference video with ffmpeg. Every step changes the shared `JobRecord`
 * and then calls `Persist` and/or `Notify`; when `_billing` is null, the cloud steps are skipped
 * or return early.
 */
using System.Net.Http;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    /// <summary>
    /// Resumes a model-photo job by querying the upstream task ids already recorded for it. It
    /// never submits a new upstream task; the photos retrieved are then finished.
    /// </summary>
    public async Task<JobExecutionOutcome> RecoverImageShotsAsync(JobRecord job, CancellationToken cancellationToken)
    {
        // Both scopes are declared with `using var`, so they stay open until the method returns,
        // including the early returns below.
        using var persistScope = BeginPersistScope(job);
        using var taskLog = TaskDiagnostics.BeginJob(_logger, AppPaths.RootDirectory, job.Id);
        // Without a billing client there is nothing to query with, so the job only gets an
        // explanatory detail and the outcome reports no success.
        if (_billing == null)
        {
            job.StatusDetail = "续查需要登录云端账号（线路与凭据由云端下发）。";
            Notify(job);
            Persist();
            return new JobExecutionOutcome(false, job, false);
        }

        // Only image jobs keep per-photo upstream task ids in `ImageShotTaskIds`; any other task
        // kind has nothing this method can query.
        if (job.TaskKind != JobTaskKind.Image)
        {
            job.StatusDetail = "这个任务不是生成模特照，没有可续查的图片任务号。";
            Notify(job);
            Persist();
            return new JobExecutionOutcome(false, job, false);
        }

        // The clamped count is the upper bound of the local-file scan and feeds into the
        // `expected` total further down.
        int requestedCount = ImageShotRequest.ClampCount(job.ImageGenerationCount);
        string workDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
        string? imageOutputDirectory = ResolveImageOutputDirectory(job);
        // This runs before `ImageShotTaskIds` is read so that any ids it restores are part of
        // `known`.
        await BackfillImageTaskIdsAsync(job, requestedCount, cancellationToken).ConfigureAwait(false);

        // Keys are photo indexes, the same index the record callback writes back to. Blank ids are
        // dropped and the rest are trimmed, so `{1:" a ", 2:""}` becomes `{1:"a"}`.
        var known = job.ImageShotTaskIds
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
        if (known.Count == 0)
        {
            // 没有任何上游任务号时，待收尾的照片仍要完成。
            if (HasPendingFinish(job))
            {
                // Even with no ids to query, photos already on disk can still be finished; the
                // outcome counts as success only if nothing is pending afterwards.
                await FinishPhotosAsync(job, cancellationToken).ConfigureAwait(false);
                job.StatusDetail = "原照片已保留" + FinishSummary(job);
                Persist();
                Notify(job);
                return new JobExecutionOutcome(!HasPendingFinish(job), job, false);
            }

            job.StatusDetail = "这条任务暂时没有可查询的结果记录。若已提交生成，请联系管理员核对原任务；若确定尚未提交，可选择“重新生成”（新任务可能产生费用，已产生的分析费以账单为准）。";
            Notify(job);
            Persist();
            return new JobExecutionOutcome(false, job, false);
        }

        // Collects the photos from 1 to `requestedCount` that already exist locally; the plan gets
        // null instead of an empty map when none are found.
        var localPaths = new Dictionary<int, string>();
        for (int index = 1; index <= requestedCount; index++)
        {
            string? found = ImageShotFiles.FindExisting(workDirectory, job.ImageOutputPaths, index, imageOutputDirectory);
            if (found is not null) localPaths[index] = found;
        }

        // Persisted before the long query so the "querying only" detail is already stored while
        // the generator runs.
        job.StatusDetail = $"正在按 {known.Count} 个上游任务号续查（只查询，不会重新提交）…";
        Notify(job);
        Persist();

        _logger.Write($"任务 {job.Id}（模特照）续查开始：{known.Count} 个任务号" +
                      $"（第 {string.Join(",", known.Keys.OrderBy(i => i))} 张），只查询、不提交。");

        // The record callback takes this lock so that calls from different threads cannot
        // interleave their updates to the job's id map, its path list and `Persist`.
        var recordGate = new object();
        var generator = new ImageShotGenerator(_http, _billing, _logger.Write)
        {
            ModelId = ResolveModelId("aiimage-shot"),
            PhotoLineSet = job.PhotoLineSet,
        };
        // The shot count covers the highest recorded index as well. With `requestedCount` 4 and
        // known keys {2, 6}, the plan asks for 6 shots.
        var outcome = await generator.GenerateAsync(
            new ImageShotPlan(
                job.Id,
                ImagePromptMaster.Resolve(0, 0, 0, 0, false),
                Array.Empty<string>(),
                Math.Max(requestedCount, known.Keys.Max()),
                workDirectory,
                null,
                job.ImageGenerationSpec?.Resolution ?? job.ImageResolution,
                job.ImageGenerationSpec?.Model ?? ResolveModelId("aiimage-shot"),
                null,
                null,
                localPaths.Count > 0 ? localPaths : null,
                (index, path, taskId) =>
                {
                    // Each callback persists at once, so ids and paths already received are stored
                    // even if a later shot fails or the process stops.
                    lock (recordGate)
                    {
                        // A shot that returns a task id but no path is still unresolved, which is
                        // why the submission is flagged as unconfirmed here.
                        if (!string.IsNullOrWhiteSpace(taskId))
                        {
                            // A relay acceptance placeholder is not a confirmed upstream task id.
                            if (!taskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase))
                                job.ImageShotTaskIds[index] = taskId.Trim();
                            if (string.IsNullOrWhiteSpace(path))
                                job.ImageSubmissionUnconfirmed = true;
                        }
                        // Each new path is appended and the whole list is reordered by photo
                        // index.
                        if (!string.IsNullOrWhiteSpace(path))
                            job.ImageOutputPaths = ImageShotFiles.OrderByIndex(job.ImageOutputPaths.Append(path));
                        Persist();
                    }
                },
                known,
                true, true, false, true, false, false, false, false,
                null, null, null, null, null,
                false)
            {
                // May be null when `ResolveImageOutputDirectory` found no output directory for the
                // job.
                ResultDirectory = imageOutputDirectory,
            },
            cancellationToken).ConfigureAwait(false);

        // Merges the generator's succeeded paths with those the callback already appended, keeping
        // the list ordered by index.
        job.ImageOutputPaths = ImageShotFiles.OrderByIndex(job.ImageOutputPaths.Concat(outcome.SucceededPaths));
        await FinishPhotosAsync(job, cancellationToken).ConfigureAwait(false);

        job.ImageShotSummary = outcome.Summary;
        // Recomputed from the final shots, overriding whatever the callback set: it is true only
        // when a shot failed, the failure is not terminal, and the shot has a task id, meaning a
        // later query may still succeed.
        job.ImageSubmissionUnconfirmed = outcome.Shots.Any(s =>
            !s.Ok && !s.IsTerminalFailure && !string.IsNullOrWhiteSpace(s.TaskId));
        // `delivered` counts only listed paths whose file exists. With `expected` 6 and 5 files on
        // disk, the job does not reach the success branch.
        int expected = Math.Max(requestedCount, known.Keys.Max());
        int delivered = job.ImageOutputPaths.Count(path =>
            !string.IsNullOrWhiteSpace(path) && File.Exists(path));
        // The branches are checked in order: full delivery, all remaining failures terminal, any
        // query failure, an earlier success kept, and otherwise pending.
        if (delivered >= expected)
        {
            job.Status = JobStatus.Succeeded;
            job.Progress = 100;
            job.ErrorMessage = null;
            job.StatusDetail = $"完成（续查成功）：已取回 {delivered} / {expected} 张";
            job.CompletedAt = DateTimeOffset.Now;
            job.NoteResumeSucceeded();
        }
        else if (outcome.Shots.Where(s => !s.Ok).All(s => s.IsTerminalFailure))
        {
            job.Status = JobStatus.Failed;
            job.StatusDetail = outcome.Summary;
            job.ErrorMessage = outcome.Summary;
        }
        else if (outcome.Shots.Any(s => s.IsQueryFailure))
        {
            job.Status = JobStatus.Failed;
            job.StatusDetail = outcome.Summary;
            job.ErrorMessage = outcome.Summary;
        }
        else if (job.Status == JobStatus.Succeeded)
        {
            job.StatusDetail = $"续查：还有 {expected - delivered} 张没取到（本地已有 {delivered} 张）；" +
                               "可再点「续查结果」（不会重新提交）。";
        }
        else
        {
            job.StatusDetail = $"结果待确认（可续查）：取回 {delivered} / {expected} 张。{outcome.Summary}；" +
                               "稍后可再点「续查结果」（不会重新提交、不会重复扣费）。";
            // The status is not changed here; a job that was already Failed gets its error message
            // aligned with the new detail.
            if (job.Status == JobStatus.Failed)
            {
                job.ErrorMessage = job.StatusDetail;
            }
        }
        // Appended after every branch so the finishing summary shows up whatever the outcome.
        job.StatusDetail += FinishSummary(job);

        _logger.Write($"任务 {job.Id}（模特照）续查结束：{job.StatusDetail}");
        Notify(job);
        Persist();
        // A previously succeeded job that is still short of photos also reports success here,
        // because its status was left as Succeeded.
        return new JobExecutionOutcome(job.Status == JobStatus.Succeeded, job, false);
    }

    /// <summary>
    /// Returns null without a billing client. The provider comes from the job, falling back to the
    /// active provider in settings.
    /// </summary>
    private async Task<BillingAuthorization?> AuthorizeAsync(
        JobRecord job,
        CancellationToken cancellationToken,
        string? avoidLineId = null,
        string? preferredLineId = null)
    {
        if (_billing is null) return null;

        var settings = _currentSettings();
        var providerId = string.IsNullOrWhiteSpace(job.ProviderId)
            ? settings.ActiveProviderId
            : job.ProviderId!;
        var estimatedSeconds = EstimateSecondsForBilling(job);

        job.StatusDetail = "正在向云端申请费用授权…";
        Notify(job);

        bool selfDirected = job.IsSelfDirectedVideo;
        var requestedQuality = QualityTiers.NormalizeVideo(settings.DefaultVideoResolution).ToLowerInvariant();
        // Lookbook jobs send their composed prompt length. Providers using the full prompt
        // contract send the length of the completed prompt, and all others send 0.
        int promptChars = selfDirected
            ? LookbookPromptCharacters(job)
            : AIVideoStudio.Core.Video.VideoPromptComposer.UsesFullContract(
                providerId, ResolveModelId(job, providerId))
                ? CompleteWanPrompt(job, _logger.Write).Length
                : 0;
        // The request is sent with `CancellationToken.None`, so cancelling the job does not abort
        // an authorization that is already in flight.
        var authorization = await _billing.AuthorizeAsync(
            new BillingAuthorizeRequest(
                providerId, ResolveModelId(job, providerId), estimatedSeconds, job.Id,
                BillingMode.PerSecond, QualityTiers.NormalizeVideo(settings.DefaultVideoResolution),
                avoidLineId, promptChars, null, false, null, null, preferredLineId,
                selfDirected ? "lookbook" : null,
                selfDirected ? ReviewedVideoExecution.SubmittedImages(job).Count : 0,
                false, false,
                selfDirected ? job.AspectRatioOverride : null, selfDirected ? requestedQuality : null),
            CancellationToken.None).ConfigureAwait(false);

        // The usage id is stored as open and persisted at once;
        // `ReconcileRemoteTaskFromUsageAsync` later relies on `CloudUsageId` and
        // `CloudUsageClosed` to find the upstream task again.
        job.VideoTargetLineId = authorization.TargetLineId;
        job.CloudUsageId = authorization.UsageId;
        job.CloudUsageClosed = false;
        Persist();
        _logger.Write($"任务 {job.Id} 计费授权通过：单价 {authorization.PricePerSecondCent} 分/秒，" +
                      $"冻结 {authorization.AuthorizedCent} 分，余额 {authorization.BalanceCent} 分" +
                      $"（usageId={authorization.UsageId}）");
        job.StatusDetail = $"已授权（预估 {authorization.EstimatedDisplay}）";
        Notify(job);
        return authorization;
    }

    /// <summary>
    /// Composes with `int.MaxValue` as the limit to measure the full prompt. If composing throws,
    /// it falls back to the analysis prompt's length, or 0 when there is none.
    /// </summary>
    private int LookbookPromptCharacters(JobRecord job)
    {
        try
        {
            return SelfDirectedVideo.Compose(job, int.MaxValue).Length;
        }
        catch (Exception ex)
        {
            _logger.Write($"任务 {job.Id}：Lookbook 提示词长度读取失败，按分析稿长度提交选线：{ex.Message}");
            return job.Prompt?.Length ?? 0;
        }
    }

    /// <summary>
    /// Sends an estimate of 1 second and the job's existing `RemoteTaskId`, as the log line says,
    /// to obtain query credentials for the existing task rather than a new reservation.
    /// </summary>
    private async Task<BillingAuthorization?> AuthorizeForResumeAsync(JobRecord job, CancellationToken cancellationToken)
    {
        if (_billing is null) return null;
        var settings = _currentSettings();
        var providerId = string.IsNullOrWhiteSpace(job.ProviderId) ? settings.ActiveProviderId : job.ProviderId!;
        job.StatusDetail = "正在向云端申请续查凭据…";
        Notify(job);
        var authorization = await _billing.AuthorizeAsync(new BillingAuthorizeRequest(
            providerId, ResolveModelId(job, providerId), 1, job.Id,
            BillingMode.PerSecond, QualityTiers.NormalizeVideo(settings.DefaultVideoResolution),
            null, 0, job.RemoteTaskId, false, null, null, null, null, 0, false, false, null, null),
            cancellationToken).ConfigureAwait(false);
        _logger.Write($"任务 {job.Id} 已读取原任务查询凭据，未新建费用预留" + (authorization.UsesCloudRelay ? "；经云端中转" : string.Empty));
        return authorization;
    }

    /// <summary>
    /// Failures are only logged and never thrown, so a caller's cleanup path is not interrupted.
    /// </summary>
    private async Task VoidResumeAuthorizationAsync(long usageId)
    {
        if (_billing is null) return;
        try
        {
            await _billing.VoidAsync(usageId, CancellationToken.None).ConfigureAwait(false);
            _logger.Write($"续查临时预授权 {usageId} 已作废（0 元、不结算）。");
        }
        catch (Exception ex)
        {
            _logger.Write($"续查临时预授权 {usageId} 作废未成功，留待核对：{ex.Message}");
        }
    }

    /// <summary>
    /// Returns false only when there is no billing client. Once settlement has been attempted it
    /// returns true, even when settlement failed and the usage was voided instead.
    /// </summary>
    private async Task<bool> TrySettleAsync(
        JobRecord job,
        BillingAuthorization authorization,
        CancellationToken cancellationToken)
    {
        if (_billing is null) return false;

        try
        {
            // Uses the probed output duration when it is positive, rounded with `Math.Round` (5.6
            // gives 6, and 4.5 gives 4 under banker's rounding); otherwise the billing estimate is
            // used.
            var actualSeconds = job.OutputDurationSeconds is { } probedSeconds
                && probedSeconds > 0
                    ? (int)Math.Round(probedSeconds)
                    : EstimateSecondsForBilling(job);
            var settlement = await _billing.SettleAsync(
                authorization.UsageId, actualSeconds, cancellationToken).ConfigureAwait(false);
            job.BilledCent = settlement.AmountCent;
            MarkUsageClosed(job, authorization.UsageId);
            _logger.Write($"任务 {job.Id} 结算完成：{settlement.ActualSeconds} 秒，" +
                          $"扣费 {settlement.AmountDisplay}，余额 {settlement.BalanceCent / 100.0:F2} 元");
            return true;
        }
        catch (Exception ex)
        {
            // On failure the usage is voided with `CancellationToken.None` so the frozen amount is
            // not left held, and the job detail records that settlement was not completed.
            _logger.Write($"任务 {job.Id} 结算失败（成片已保留）：{ex.Message}；" +
                          "尝试把该笔预授权改为作废，避免冻结额长期占用。");
            job.StatusDetail += "；⚠ 云端结算未完成，该笔已按作废处理，请稍后核对";
            await TryVoidAsync(
                job, authorization.UsageId, authorization.AuthorizedCent, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// A failure is retryable only when an upstream task id exists to retry against and a code is
    /// given. HTTP 5xx codes match by prefix, and all comparisons ignore case.
    /// </summary>
    private static bool IsRetryableUpstreamFailure(JobRecord job, string? failureCode)
    {
        if (string.IsNullOrWhiteSpace(job.RemoteTaskId)) return false;
        if (string.IsNullOrWhiteSpace(failureCode)) return false;
        if (failureCode.StartsWith("Http5", StringComparison.OrdinalIgnoreCase)) return true;
        if (failureCode.Equals("Http401", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("Http403", StringComparison.OrdinalIgnoreCase)) return true;
        return failureCode.Equals("Timeout", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("NetworkError", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("Http429", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("PollTimeout", StringComparison.OrdinalIgnoreCase) || failureCode.Equals("DownloadFailed", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("DownloadServerBusy", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("DownloadIncomplete", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("DownloadInterrupted", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("TaskIdNotFound", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("VideoSubmissionUnknown", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("InvalidApiKey", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("PermissionDenied", StringComparison.OrdinalIgnoreCase)
            || failureCode.Equals("QueryUnavailable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A `CloudBillingClient` result is returned as-is. For other clients, a failed try with no
    /// items falls back to `ListRelayTasksByUsageAsync`, and that result is treated as a success.
    /// </summary>
    private async Task<(bool Success, IReadOnlyList<CloudRelayTask> Items)> LookupRelayTasksAsync(long usageId)
    {
        if (_billing is CloudBillingClient billing)
        {
            return await billing.TryListRelayTasksByUsageAsync(usageId, CancellationToken.None).ConfigureAwait(false);
        }
        if (_billing is not null)
        {
            var succeeded = await _billing.TryListRelayTasksByUsageAsync(usageId, CancellationToken.None).ConfigureAwait(false);
            if (succeeded.Success || succeeded.Items.Count > 0)
            {
                return succeeded;
            }
            var fallback = await _billing.ListRelayTasksByUsageAsync(usageId, CancellationToken.None).ConfigureAwait(false);
            return (true, fallback);
        }
        // With no billing client the result is a success with an empty list, so callers treat it
        // as "no task found" rather than a lookup failure.
        return (true, Array.Empty<CloudRelayTask>());
    }

    /// <summary>
    /// Stored remote ids are only an acceleration hint. The billing usage is the durable
    /// reconciliation boundary: after a response-body or local persistence loss, continue using
    /// the exact upstream task id the gateway recorded for the reserved usage.
    /// </summary>
    private async Task ReconcileRemoteTaskFromUsageAsync(JobRecord job)
    {
        // Nothing is done when no usage is recorded or the usage is already closed.
        if (job.CloudUsageId is not { } usageId || job.CloudUsageClosed)
        {
            return;
        }
        var (succeeded, items) = await LookupRelayTasksAsync(usageId).ConfigureAwait(false);
        if (!succeeded)
        {
            return;
        }
        // Takes the first listed relay task with a non-blank task id, in the order the billing
        // client returned them.
        var item = items.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.TaskId));
        if (item is null)
        {
            return;
        }

        // Compared ordinally, so an id differing only in case is treated as a different task and
        // replaces the stored one.
        if (string.Equals(item.TaskId, job.RemoteTaskId, StringComparison.Ordinal))
        {
            return;
        }

        var previousTaskId = job.RemoteTaskId;
        // `??=` keeps the earliest failed id if one was already recorded, unlike the retry helpers
        // below, which overwrite it.
        job.PreviousFailedRemoteTaskId ??= previousTaskId;
        job.RemoteTaskId = item.TaskId;
        job.NoteResumeSucceeded();
        _logger.Write($"任务 {job.Id}：续查前按 usage {usageId} 校正上游任务号 {previousTaskId ?? "无"} → {item.TaskId}。");
        Persist();
    }

    /// <summary>
    /// Treats the submission as possibly accepted upstream when the error code or message points to
    /// a lost or timed-out response.
    /// </summary>
    private static bool IsSubmitOutcomeUnknown(VideoStudioException ex)
    {
        return ex.ErrorCode is "QueryUnavailable" or "NetworkError" or "Timeout" or "ReadTimeout"
            || ex.Message.Contains("ReadTimeout", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("ReadError", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("RemoteProtocolError", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns (true, true) when an id is restored, (false, true) when there is nothing to look up
    /// or nothing was found, and (false, false) when the lookup itself failed. The restored id is
    /// set on the job but not persisted in this method.
    /// </summary>
    private async Task<(bool Success, bool ContinueWithoutBackfill)> TryBackfillRemoteTaskAsync(
        JobRecord job,
        BillingAuthorization? authorization)
    {
        if (_billing is null || authorization is null || !string.IsNullOrWhiteSpace(job.RemoteTaskId))
        {
            return (false, true);
        }
        var (succeeded, items) = await LookupRelayTasksAsync(authorization.UsageId).ConfigureAwait(false);
        if (!succeeded)
        {
            // 网络失败不等于没找到任务号，暂不作废预授权。
            _logger.Write($"任务 {job.Id}：反查上游任务号失败（网络），预授权 {authorization.UsageId} 暂不作废。");
            return (false, false);
        }
        var item = items.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.TaskId));
        if (item is null)
        {
            return (false, true);
        }
        job.RemoteTaskId = item.TaskId;
        _logger.Write($"任务 {job.Id}：本地没有任务号，已按预授权 {authorization.UsageId} 从云端补回 {item.TaskId}。");
        return (true, true);
    }

    /// <summary>
    /// Retries the void only for `CloudVoidPending`, waiting 4 s and then 8 s. A third pending
    /// error, or any other error, propagates, so the code after the loop runs only after a
    /// successful void.
    /// </summary>
    private async Task ReleaseForVideoFallbackAsync(JobRecord job, long usageId, int frozenCent)
    {
        if (_billing is null)
        {
            throw new VideoStudioException("未配置云端备用线路。", "VideoBackupUnavailable");
        }
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await _billing.VoidAsync(usageId, CancellationToken.None).ConfigureAwait(false);
                break;
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "CloudVoidPending" && attempt < maxAttempts)
            {
                var delay = TimeSpan.FromSeconds(4 * attempt);
                _logger.Write($"任务 {job.Id}：云端暂时无法确认上游终态，{delay.TotalSeconds:F0} 秒后重试释放预授权（第 {attempt}/{maxAttempts} 次）：{ex.Message}");
                await Task.Delay(delay, CancellationToken.None).ConfigureAwait(false);
            }
        }
        MarkUsageClosed(job, usageId);
        // The full frozen amount is added to `RefundedCent`, starting from 0 when nothing was
        // refunded before.
        job.RefundedCent = (job.RefundedCent ?? 0) + frozenCent;
        Persist();
    }

    /// <summary>
    /// Turns any release failure other than cancellation into false, so the caller can keep the
    /// original error.
    /// </summary>
    private async Task<bool> ReleaseForSameLineRetryAsync(JobRecord job, BillingAuthorization authorization, CancellationToken cancellationToken)
    {
        try
        {
            await ReleaseForVideoFallbackAsync(job, authorization.UsageId, authorization.AuthorizedCent).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Write($"任务 {job.Id}：同线路重试前释放预授权失败，保留原始错误：{ex.Message}");
            return false;
        }
    }


    /// <summary>
    /// Reuses an existing silent copy. Otherwise it returns false when there is no source file, and
    /// `noAudioIsSuccess` when the source has no audio track.
    /// </summary>
    private async Task<bool> EnsureSilentReferenceVideoAsync(JobRecord job, CancellationToken cancellationToken, bool noAudioIsSuccess = false)
    {
        if (!string.IsNullOrWhiteSpace(job.SilentReferenceVideoPath)
            && File.Exists(job.SilentReferenceVideoPath))
        {
            return true;
        }
        var source = job.VideoPath;
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return false;
        }
        try
        {
            if (!Mp4Tracks.HasAudio(source))
            {
                _logger.Write(noAudioIsSuccess
                    ? $"任务 {job.Id}：参考视频没有音轨，无需去音轨。"
                    : $"任务 {job.Id}：参考视频没有音轨，版权重试不适用。");
                return noAudioIsSuccess;
            }
            var workDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
            Directory.CreateDirectory(workDirectory);
            var output = Path.Combine(workDirectory, "reference-video-silent.mp4");
            // Uses the bundled ffmpeg, or `ffmpeg` from the path when none is found. It copies
            // only the first video stream without re-encoding, drops audio with `-an`, and
            // overwrites any earlier output because of `-y`.
            var run = await BundledFfmpeg.RunAsync(
                BundledFfmpeg.Locate() ?? "ffmpeg",
                new[] { "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-i", source,
                    "-map", "0:v:0", "-c:v", "copy", "-an", "-movflags", "+faststart", output },
                cancellationToken).ConfigureAwait(false);
            // Success requires the process to start, exit with 0 and leave a non-empty output
            // file.
            if (!run.Started || run.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length <= 0)
            {
                _logger.Write($"任务 {job.Id}：去音轨失败（exit={run.ExitCode}）：{run.Output}");
                return false;
            }
            // The new path is set on the job but not persisted here.
            job.SilentReferenceVideoPath = output;
            _logger.Write($"任务 {job.Id}：已生成无音轨参考视频（{new FileInfo(output).Length} 字节）。");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Write($"任务 {job.Id}：去音轨异常：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears the remote task, request and URL so the next submission records a fresh id,
    /// remembering the failed id. Nothing is persisted in this method.
    /// </summary>
    private void BeginSameLineRetry(JobRecord job)
    {
        var failedTaskId = job.RemoteTaskId;
        job.PreviousFailedRemoteTaskId = failedTaskId;
        job.RemoteTaskId = null;
        job.RemoteRequestJson = null;
        job.RemoteVideoUrl = null;
        job.NoteResumeSucceeded();
        if (!string.IsNullOrWhiteSpace(failedTaskId))
        {
            _logger.Write($"任务 {job.Id}：同线路重试前清除旧任务号 {failedTaskId}，等待新提交的任务号。");
        }
    }

    /// <summary>
    /// Unlike the same-line retry, this also marks the backup as attempted, resets the job to
    /// Running at 5% progress, and persists and notifies immediately.
    /// </summary>
    private void BeginVideoFallback(JobRecord job, string reason)
    {
        job.VideoBackupAttempted = true;
        job.PreviousFailedRemoteTaskId = job.RemoteTaskId;
        job.RemoteTaskId = null;
        job.RemoteRequestJson = null;
        job.RemoteVideoUrl = null;
        job.ErrorMessage = null;
        job.Progress = 5;
        job.Status = JobStatus.Running;
        job.StatusDetail = "主线路失败，正在切换备用视频线路…";
        _logger.Write($"任务 {job.Id}：切换备用视频线路，原任务={job.PreviousFailedRemoteTaskId}，原因={reason}");
        Persist();
        Notify(job);
    }


    /// <summary>
    /// After a successful void the usage is marked closed, and only a positive frozen amount is
    /// added to the refund. The log converts cents to yuan, so 1250 is shown as 12.50.
    /// </summary>
    private async Task TryVoidAsync(
        JobRecord job,
        long usageId,
        int frozenCent,
        CancellationToken cancellationToken)
    {
        if (_billing is null) return;

        try
        {
            await _billing.VoidAsync(usageId, cancellationToken).ConfigureAwait(false);
            MarkUsageClosed(job, usageId);
            if (frozenCent > 0)
            {
                job.RefundedCent = (job.RefundedCent ?? 0) + frozenCent;
            }
            _logger.Write($"任务 {job.Id} 已作废预授权并解冻（usageId={usageId}，" +
                          $"解冻 {frozenCent / 100.0:F2} 元）");
        }
        catch (Exception ex)
        {
            _logger.Write($"任务 {job.Id} 作废预授权未成功" +
                          $"（若该笔已结算，这属于正常情况；否则冻结额仍占用，需人工核对）：{ex.Message}");
        }
    }

    /// <summary>
    /// Overwrites `CloudUsageId` with the given usage as well. A persist failure is logged and
    /// swallowed so it cannot mask the billing result.
    /// </summary>
    private void MarkUsageClosed(JobRecord job, long usageId)
    {
        job.CloudUsageId = usageId;
        job.CloudUsageClosed = true;
        try
        {
            Persist();
        }
        catch (Exception ex)
        {
            _logger.Write($"任务 {job.Id} 记录预授权已了结状态失败（不影响本次结果）：{ex.Message}");
        }
    }
}
