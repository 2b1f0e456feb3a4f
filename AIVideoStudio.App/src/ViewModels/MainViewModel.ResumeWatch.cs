/*
 * Runs background polling loops that keep retrying recovery of long-running remote jobs, and
 * decides which missing shots may be regenerated and how pending photo charges are rechecked. Each
 * of the three watches registers a CancellationTokenSource under the job id in its own dictionary,
 * waits one ResumeRecheckInterval per pass, and stops once the job completes, no longer allows
 * automatic resume, or outlives ResumeRecheckWindow counted from CreatedAt. While a job is not in
 * _running, each pass posts a recovery call to the dispatcher. ContinueFromCheckpointAsync sorts
 * missing shots into free and unresolved by their reservation state before calling
 * ContinueImageShots. RecheckAuthorizationAsync checks a copy of the record and writes the results
 * back only while its scope is still current.
 */
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.Input;
namespace AIVideoStudio.App.ViewModels;

public sealed partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private async System.Threading.Tasks.Task BeginClientShootResumeWatch(JobItemViewModel item)
    {
        // Only the first watch per job id is kept: a second call finds the id already present,
        // disposes its own source and returns, so one job never has two loops. The finally block
        // removes the id, so a later call can start a new watch.
        CancellationTokenSource watch = new();
        string id = item.Id;
        if (!_clientShootRecoverWatches.TryAdd(id, watch)) { watch.Dispose(); return; }
        try
        {
            while (!watch.IsCancellationRequested)
            {
                // The delay runs before any check, so the first recovery attempt comes one
                // interval after the watch starts. Cancelling the stored source ends the delay
                // with OperationCanceledException, which is caught silently. ConfigureAwait(false)
                // resumes off the UI thread, so UI work below goes through _dispatcher.Post.
                await System.Threading.Tasks.Task.Delay(ResumeRecheckInterval, watch.Token).ConfigureAwait(false);
                JobRecord record = item.Record;
                if (item.IsComplete || !record.AllowsAutomaticResume) break;
                // The window is measured from job creation, not from when the watch began. If the
                // window were 30 minutes and the job was created 31 minutes ago, the first pass
                // would already write the manual-retry hint and stop.
                if (DateTimeOffset.Now - record.CreatedAt > ResumeRecheckWindow)
                {
                    record.StatusDetail = $"上游生成中：已超过 {ResumeRecheckWindow.TotalMinutes:F0} 分钟自动续查窗口，" +
                        "可手动点「查询已有图片（不重新生成）」再试。";
                    _dispatcher.Post(item.Refresh);
                    break;
                }
                // A pass is skipped while a recovery for the id is still running, so slow
                // recoveries do not pile up. quiet: true marks these calls as automatic.
                if (!_running.Contains(id)) _dispatcher.Post(() => RecoverClientShootAsync(item, quiet: true));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Services.Logger.Write($"拍摄任务自动续查异常退出（任务 {id}）：{ex.Message}"); }
        finally { _clientShootRecoverWatches.Remove(id); watch.Dispose(); }
    }

    /// <summary>
    /// 搭配图的自动续查 watch：远端任务已落盘时由它自动拿回交付。
    /// 没有它，搭配图的恢复要靠人主动点「查询已有结果」。
    /// </summary>
    private async System.Threading.Tasks.Task BeginClientBoardResumeWatch(JobItemViewModel item)
    {
        CancellationTokenSource watch = new();
        string id = item.Id;
        if (!_clientBoardRecoverWatches.TryAdd(id, watch)) { watch.Dispose(); return; }
        try
        {
            while (!watch.IsCancellationRequested)
            {
                await System.Threading.Tasks.Task.Delay(ResumeRecheckInterval, watch.Token).ConfigureAwait(false);
                JobRecord record = item.Record;
                // Unlike the shoot watch, this loop also stops once the item no longer has a
                // client board cloud job.
                if (item.IsComplete || !item.HasClientBoardCloudJob || !record.AllowsAutomaticResume) break;
                if (DateTimeOffset.Now - record.CreatedAt > ResumeRecheckWindow)
                {
                    record.StatusDetail = $"结果待确认：已超过 {ResumeRecheckWindow.TotalMinutes:F0} 分钟自动续查窗口，" +
                        "可手动点「查询已有结果」再试。";
                    _dispatcher.Post(item.Refresh);
                    break;
                }
                if (!_running.Contains(id)) _dispatcher.Post(() => RecoverClientBoardAsync(item));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Services.Logger.Write($"搭配图自动续查异常退出（任务 {id}）：{ex.Message}"); }
        finally { _clientBoardRecoverWatches.Remove(id); watch.Dispose(); }
    }

    private async System.Threading.Tasks.Task BeginResumeWatch(JobItemViewModel item)
    {
        var watch = new CancellationTokenSource();
        var id = item.Id;
        if (!_resumeWatches.TryAdd(id, watch)) { watch.Dispose(); return; }
        try
        {
            while (!watch.IsCancellationRequested)
            {
                await System.Threading.Tasks.Task.Delay(ResumeRecheckInterval, watch.Token).ConfigureAwait(false);
                JobRecord record = item.Record;
                // A non-null reason from ResumeWatchStopReason ends the loop.
                var stopReason = ResumeWatchStopReason(record, DateTimeOffset.Now);
                if (stopReason != null)
                {
                    // Only the exceeded-window reason writes the manual-retry hint into
                    // StatusDetail. Every reason is logged with the remote task id.
                    if (stopReason.StartsWith("已超出", StringComparison.Ordinal))
                    {
                        record.StatusDetail = $"生成中：上游已超过 {ResumeRecheckWindow.TotalMinutes:F0} 分钟还没出片，" +
                            "已停止自动重查 —— 可点「续查云端结果」再试一次。";
                        _dispatcher.Post(item.Refresh);
                    }
                    Services.Logger.Write($"自动重查停止：任务 {record.Id}（远端 {record.RemoteTaskId ?? "无"}）—— {stopReason}。");
                    break;
                }
                var waited = DateTimeOffset.Now - record.CreatedAt;
                // Besides a running recovery, a registered cancellation for the id also suppresses
                // this pass's ResumeAsync.
                if (!_running.Contains(id) && !_cancellations.ContainsKey(id))
                {
                    Services.Logger.Write($"自动重查：任务 {record.Id}（远端 {record.RemoteTaskId}）已等待" +
                        $" {waited.TotalMinutes:F1} 分钟，再续查一次。");
                    _dispatcher.Post(() => ResumeAsync(item));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Services.Logger.Write($"自动重查异常退出（任务 {id}）：{ex.Message}"); }
        finally { _resumeWatches.Remove(id); watch.Dispose(); }
    }

    /// <summary>
    /// 补生成只对「本机从未见过、也没扣过费」的张数执行。挂着旧任务标识但本地没成功的张数，
    /// 不能算作免费：它们可能已经在该账号名下扣费，也可能远端还在跑——静默再提交一份且
    /// 使用不同幂等键，就是一次确认过的操作之外的第二次计费。
    ///
    /// legacy 记录没有逐张远端状态：任何带标识的张数都按已发出处理，由续查来定论。
    /// <paramref name="force"/> 只在用户为该确切计划再次明确授权费用后传入。
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ContinueFromCheckpointAsync(JobItemViewModel item, bool force)
    {
        // The log records every condition CanContinueHistory may depend on, so a refused continue
        // can be diagnosed afterwards.
        if (!CanContinueHistory(item))
        {
            Services.Logger.Write($"补生成跳过 {item.Id}：CanContinueHistory=false" +
                $" status={item.Record.Status} missing={item.MissingShotCount} active={item.IsActive}" +
                $" running={_running.Contains(item.Id)} queued={_queue.Any(queued => queued.Id == item.Id)}" +
                $" submission={item.Record.ImageSubmissionTaskId ?? "-"} remote={item.Record.RemoteTaskId ?? "-"}");
            return false;
        }

        var record = item.Record;
        // Only client-shoot records carry the per-shot plans used below.
        if (record.ClientShoot is not { } spec)
        {
            return false;
        }

        var missing = MissingShotIndices(record);
        if (missing.Count == 0)
        {
            StatusBar = "没有缺失图片。";
            return false;
        }

        var free = new List<int>();
        var unresolved = new List<int>();
        // 同时满足任一条件，才认定这张不存在任何代价：
        //   · 上游明确证实这把预约已经作废（Inactive）；
        //   · 它根本没有到达云端（本地没有标识）。
        if (Services.Billing is CloudBillingClient cloud)
        {
            // One source is created before the loop, so all reservation probes together share a
            // single 30-second budget, not 30 seconds each.
            using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            foreach (var shot in missing)
            {
                // Shot numbers are 1-based, hence the offset into spec.Shots.
                var plan = spec.Shots[shot - 1];
                // A positive UsageId means the shot held a reservation, so the server is asked
                // whether it still holds.
                if (plan.UsageId > 0)
                {
                    // 预约完成时没有照片，所以原 trace 的 ImageCount 是 1。补生成若改写
                    // 成套张数，原图片预约会被拒绝为参数冲突（例如 01×07），导致“补生成”
                    // 永久无法收口。
                    PhotoReservationState state = await cloud.InspectPhotoReservationAsync(
                        new BillingAuthorizeRequest(
                            "aiimage-shot",
                            "image-2.5-sunburst",
                            1,
                            $"{record.Id}-shot{shot}",
                            BillingMode.PerCall,
                            Core.Services.QualityTiers.NormalizeImage(record.ImageGenerationSpec?.Resolution ?? record.ImageResolution)),
                        probe.Token).ConfigureAwait(true);
                    // 原文件不存在并不自动代表零扣费：已有 UsageId 的预约必须作为
                    // reserved 处理，否则补生成会在用户核对完费用后悄悄再提交一套。
                    if (state == PhotoReservationState.Released)
                    {
                        // The reservation is cleared only after the server reports it Released, so
                        // a retry of this shot cannot reuse a reservation that no longer holds.
                        ClearMissingShotReservation(record, shot);
                        // Only a Released reservation counts as free. Every other state leaves the
                        // shot unresolved.
                        free.Add(shot);
                    }
                    else unresolved.Add(shot);
                }
                else if (!string.IsNullOrWhiteSpace(plan.TaskId)) unresolved.Add(shot);
                else free.Add(shot);
            }
        }
        else
        {
            // Without the cloud client the server cannot be asked, so any shot with a task id or a
            // usage id is unresolved. Example: missing {2, 5}, where shot 2 has a TaskId and shot
            // 5 has neither, gives free {5} and unresolved {2}.
            foreach (var shot in missing)
            {
                var plan = spec.Shots[shot - 1];
                if (!string.IsNullOrWhiteSpace(plan.TaskId) || plan.UsageId > 0) unresolved.Add(shot);
                else free.Add(shot);
            }
        }

        // With nothing free and no force, nothing is resubmitted and the status bar explains why.
        // With force the method goes on even when free is empty.
        if (free.Count == 0 && !force)
        {
            Services.Logger.Write($"补生成跳过 {record.Id}：没有可免费补的张数（missing={missing.Count} unresolved={unresolved.Count} force={force}）");
            StatusBar = $"缺失的 {unresolved.Count} 张都还挂在旧任务上（可能已扣费或仍在上游）；本次不重复生成。确认愿意为这些张再次付费后可强制重生成。";
            return false;
        }
        if (force)
        {
            // Forcing clears the reservations of the unresolved shots and moves them to free,
            // which is the only path that resubmits a shot that may already be charged.
            foreach (var shot in unresolved) ClearMissingShotReservation(record, shot);
            free.AddRange(unresolved);
            unresolved.Clear();
        }
        else if (unresolved.Count > 0)
        {
            StatusBar = $"将补生成 {free.Count} 张；另有 {unresolved.Count} 张仍挂旧任务，只续查、不重复扣费。";
        }

        item.Refresh();
        ContinueImageShots(item);
        return true;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "UI 边界：显示用户可操作错误")]
    private async System.Threading.Tasks.Task RecheckAuthorizationAsync(JobItemViewModel item, System.Threading.CancellationToken token, Func<bool> owns, bool automatic)
    {
        // The check is skipped when nothing is pending, when the job is active, running or queued,
        // or when a check for this id is already registered.
        if (!item.HasPendingImageAuthorization || item.IsActive ||
            _running.Contains(item.Id) || _queue.Any(queued => queued.Id == item.Id) ||
            _photoAuthorizationChecks.ContainsKey(item.Id)) return;
        using var scope = new ShootRecoveryScope(this, item, token, owns);
        // When the scope is not current, manual calls tell the user to check charges from the
        // account that owns the job, and automatic calls return without a message.
        if (!scope.Current())
        {
            if (!automatic) StatusBar = "请使用原任务所属账号核对费用。";
            return;
        }
        AppSettings settings = Services.CloneCurrentSettings();
        string? envUrl = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL");
        // A non-blank environment variable overrides the cloud base URL in this cloned settings
        // object, which the billing client reads through the lambda.
        if (!string.IsNullOrWhiteSpace(envUrl)) settings.CloudBaseUrl = envUrl;
        // The check runs on a recovery copy, so the live record changes only after the lookup
        // succeeds and the scope is still current.
        JobRecord authorization = AIVideoStudio.Core.Services.JobRetryFactory.CopyForRecovery(item.Record);
        // Singleflight is cross-user: a callback arriving from any account must join the one
        // server lookup for this task identity, then decide in its own captured scope.
        _photoAuthorizationChecks[item.Id] = scope;
        try
        {
            await new PhotoAuthorizationRecovery(new CloudBillingClient(
                Services.HttpClient, () => settings, Services.Logger.Write)).CheckAsync(authorization, scope.Cancellation.Token).ConfigureAwait(true);
            // The await may outlast a switch of account or job, so the scope is checked again
            // before anything is written.
            if (!scope.Current()) return;
            JobRecord record = item.Record;
            // Only the authorization, submission, error and status fields are copied back from the
            // checked copy.
            record.ImageAuthorizationUnconfirmed = authorization.ImageAuthorizationUnconfirmed;
            record.ImageAuthorizationUnconfirmedShots = authorization.ImageAuthorizationUnconfirmedShots;
            record.ImageAuthorizationPendingSince = authorization.ImageAuthorizationPendingSince;
            record.ImageAuthorizationReadyToResume = authorization.ImageAuthorizationReadyToResume;
            record.ImageShotTaskIds = authorization.ImageShotTaskIds;
            record.ImageSubmissionTaskId = authorization.ImageSubmissionTaskId;
            record.ImageSubmissionUnconfirmed = authorization.ImageSubmissionUnconfirmed;
            record.ErrorMessage = authorization.ErrorMessage;
            record.StatusDetail = authorization.StatusDetail;
            record.ImageShotSummary = authorization.ImageShotSummary;
            item.Refresh();
            PersistJobs();
            // The snapshot is reported only if the index still maps this id to this same item
            // instance.
            if (_index.TryGetValue(item.Id, out JobItemViewModel? current) && ReferenceEquals(current, item)) _jobSnapshots.Report(record, item.StatusDisplay);
            if (!automatic) StatusBar = record.StatusDetail ?? "已核对原费用。";
            // While the charge is still pending the authorization watch keeps running. Once it
            // resolves the watch is stopped.
            if (item.HasPendingImageAuthorization) StartPhotoAuthorizationWatch(item);
            else StopPhotoAuthorizationWatch(item.Id);
            RefreshAccountState();
        }
        catch (OperationCanceledException) when (scope.Cancellation.IsCancellationRequested)
        {
            // Only cancellation from this scope's own source is treated as a quiet exit. Any other
            // OperationCanceledException falls to the general handler below.
            return;
        }
        catch (Exception ex)
        {
            if (!scope.Current()) return;
            // Callers are async-void watches and toolbar handlers. Preserve the original
            // paid reservation and retain its proof; do not drop the user to a terminal or
            // ordinary retry state because the current node is temporarily unreachable.
            Services.Logger.Write($"原图片费用暂未确认（{item.Id}），保留原费用保护：{ex.Message}");
            if (!automatic) StatusBar = "原费用暂未确认，请稍后核对；不会重复预留费用。";
            // A failed lookup leaves the record untouched and restarts the watch, so the pending
            // reservation is checked again later.
            StartPhotoAuthorizationWatch(item);
        }
        finally
        {
            // The entry is removed only if it is still this call's scope, so a check registered
            // under the same id later is not removed by this one.
            if (_photoAuthorizationChecks.TryGetValue(item.Id, out var shared) && ReferenceEquals(shared, scope))
                _photoAuthorizationChecks.Remove(item.Id);
        }
    }
}
