/*
 * Runs the job queue behind the main view model and loads the account's billing pages. Cancel,
 * Remove, QueueDrafts and the Can* checks read and change the shared _queue, _running,
 * _cancellations and _index state along with the Jobs list. PumpQueue moves records from _queue
 * into _running with a cancellation source and starts RunJobAsync without awaiting it.
 * RunJobAsync's finally step posts the release back to the dispatcher and pumps again, so a freed
 * slot is refilled. Job changes reach the UI through OnJobUpdated. Saves go through a coalescing
 * saver, and Shutdown writes a final copy synchronously.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public ObservableCollection<UsageRecord> UsageRecords { get; } = new();
    public ObservableCollection<LedgerEntry> LedgerEntries { get; } = new();

    /// <summary>
    /// Cancel takes the first path that applies. A job that is queued but not started is taken out
    /// of the queue and marked Canceled at once. A job that cannot be canceled locally only gets a
    /// status message. Otherwise the composer's preparation cancel is tried, and if that does not
    /// apply, the job's token is signaled. Token cancellation is cooperative: RunJobAsync sets the
    /// final status once the current step notices it.
    /// </summary>
    public void Cancel(JobItemViewModel item)
    {
        if (!_running.Contains(item.Id) && _queue.Any(r => r.Id == item.Id))
        {
            // Queue<T> cannot remove an item by key, so the queue is rebuilt from the other
            // records and keeps their order.
            var remaining = _queue.Where(r => r.Id != item.Id).ToArray();
            _queue.Clear();
            foreach (var queued in remaining)
            {
                _queue.Enqueue(queued);
            }
            item.Record.Status = JobStatus.Canceled;
            item.Record.StatusDetail = "已取消（未开始）";
            item.Record.CompletedAt = DateTimeOffset.Now;
            item.Refresh();
            _jobSnapshots.Report(item.Record, item.StatusDisplay);
            PersistJobs();
            return;
        }
        if (!item.CanCancelLocally)
        {
            if (item.IsActive)
            {
                StatusBar = "任务已提交，请等待生成结果。";
            }
            return;
        }
        // A true result means the composer still owned the preparation step, so the token is not
        // signaled as well.
        if (Composer.CancelPreparation(item.Record.Id))
        {
            StatusBar = "已请求取消任务准备…";
            return;
        }
        if (_cancellations.TryGetValue(item.Record.Id, out var source))
        {
            source.Cancel();
            StatusBar = "已请求取消，正在等待当前步骤结束…";
        }
    }

    /// <summary>
    /// Removal is refused while the job is active or running. The store entry is marked deleted
    /// before anything else. Cancel then drops the job from _queue if it is waiting. After that the
    /// job leaves Jobs, _index and JobList, and the list is saved.
    /// </summary>
    public void Remove(JobItemViewModel item)
    {
        if (!CanRemoveHistory(item))
        {
            StatusBar = "任务正在执行，请等待当前步骤结束后再删除记录。";
            return;
        }
        Services.JobStore.MarkDeleted(item.Record.Id);
        StopPhotoAuthorizationWatch(item.Id);
        Cancel(item);
        Jobs.Remove(item);
        _index.Remove(item.Record.Id);
        Services.JobList.RemoveAll(r => r.Id == item.Record.Id);
        PersistJobs();
        RefreshCounts();
    }

    public void ClearFinished()
    {
        // The list is copied first because Remove changes Jobs while the loop runs.
        var removable = Jobs.Where(CanRemoveHistory).ToList();
        foreach (var item in removable)
        {
            Remove(item);
        }
        PersistJobs();
        RefreshCounts();
        StatusBar = $"已清理 {removable.Count} 条历史记录（成片文件仍保留在磁盘上）。";
    }

    /// <summary>
    /// Only image drafts that still miss shots and have no submission or remote task id can be
    /// queued, and only when they are not running or queued already. A pending image authorization
    /// must be ready to resume. Example: a Draft image task with MissingShotCount 2 and empty ids
    /// passes, but the same record with a RemoteTaskId set does not.
    /// </summary>
    public bool CanQueueDraft(JobItemViewModel item)
    {
        return Jobs.Contains(item)
            && item.Record.Status == JobStatus.Draft
            && !item.IsActive
            && (!item.HasPendingImageAuthorization || item.Record.ImageAuthorizationReadyToResume)
            && !_running.Contains(item.Id)
            && !_queue.Any(r => r.Id == item.Id)
            && !item.HasKnownImageTaskIds
            && string.IsNullOrWhiteSpace(item.Record.ImageSubmissionTaskId)
            && string.IsNullOrWhiteSpace(item.Record.RemoteTaskId)
            && item.IsImageTask
            && item.MissingShotCount > 0;
    }

    public bool CanContinueHistory(JobItemViewModel item)
    {
        var canContinue = Jobs.Contains(item)
            && item.Record.ClientShoot is not { Shots.Count: 0 }
            && item.CanContinueShots;
        return canContinue
            && item.Record.Status is JobStatus.Draft or JobStatus.Failed or JobStatus.Canceled
            && !_running.Contains(item.Id)
            && !_queue.Any(r => r.Id == item.Id)
            && string.IsNullOrWhiteSpace(item.Record.ImageSubmissionTaskId)
            && string.IsNullOrWhiteSpace(item.Record.RemoteTaskId);
    }

    public bool CanRemoveHistory(JobItemViewModel item)
        => Jobs.Contains(item) && !item.IsActive && !_running.Contains(item.Id);

    /// <summary>
    /// DistinctBy removes repeated ids before the checks run, and ToArray fixes the set of items
    /// while records are being enqueued.
    /// </summary>
    public int QueueDrafts(IEnumerable<JobItemViewModel> items)
    {
        var queued = 0;
        foreach (var item in items.DistinctBy(j => j.Id).ToArray())
        {
            if (!CanQueueDraft(item)) continue;
            JobRetryFactory.PreserveUnconfirmedImageAuthorization(item.Record);
            item.Record.ErrorMessage = null;
            item.Record.StatusDetail = "等待执行";
            item.Refresh();
            _queue.Enqueue(item.Record);
            queued++;
        }
        // Saving and pumping happen only when something was queued. The status text still reports
        // the count, so it can show 0.
        if (queued > 0)
        {
            PersistJobs();
            PumpQueue();
        }
        StatusBar = $"已将 {queued} 个草稿加入执行队列，按最大同时执行数运行。";
        return queued;
    }

    /// <summary>
    /// Does the same cleanup as the finally step in RunJobAsync, then pumps so the freed slot can
    /// take the next queued record.
    /// </summary>
    private void ReleaseRunning(string id)
    {
        _running.Remove(id);
        _cancellations.Remove(id);
        RefreshCounts();
        PumpQueue();
    }

    private void PumpQueue()
    {
        // The lock makes pump passes run one at a time, so the running counts and the dequeue
        // cannot interleave between two callers.
        lock (_pumpGate)
        {
            // The setting is clamped to 1..8, and client-shoot jobs get their own budget of twice
            // that. Example: a setting of 0 gives 1 and 2; a setting of 12 gives 8 and 16.
            var maxJobs = Math.Clamp(Services.Settings.MaxConcurrentJobs, 1, 8);
            var maxClientShootJobs = Math.Min(maxJobs * 2, 24);
            while (_queue.Count > 0)
            {
                var next = _queue.Peek();
                // Records that were removed from _index, or whose status is no longer runnable,
                // are dropped from the head and skipped.
                if (!_index.ContainsKey(next.Id)
                    || next.Status is not (JobStatus.Draft or JobStatus.Failed or JobStatus.Canceled))
                {
                    _queue.Dequeue();
                    continue;
                }

                // The counts are recomputed on each pass because _running grows as records start.
                // A running id that is missing from _index counts as an ordinary job.
                var runningClientShoot = 0;
                var runningOther = 0;
                foreach (var id in _running)
                {
                    if (_index.TryGetValue(id, out var running) && IsClientShootJob(running.Record))
                        runningClientShoot++;
                    else
                        runningOther++;
                }
                if (IsClientShootJob(next) ? runningClientShoot >= maxClientShootJobs : runningOther >= maxJobs)
                {
                    // The pump stops at a head record that is over its budget, even if later
                    // records of the other kind could start. This keeps queue order strict.
                    return;
                }

                // The token and the running entry are registered before RunJobAsync starts, so
                // Cancel and the counts can see the job at once. RunJobAsync is not awaited.
                _queue.Dequeue();
                var cancellation = new CancellationTokenSource();
                _cancellations[next.Id] = cancellation;
                _running.Add(next.Id);
                RefreshCounts();
                _ = RunJobAsync(next, cancellation.Token);
            }
        }
    }

    /// <summary>
    /// A job counts as client shoot only when it has at least one shot.
    /// </summary>
    private static bool IsClientShootJob(JobRecord record)
        => record.ClientShoot?.Shots is { Count: > 0 };

    /// <summary>
    /// There are two phases. Preparation reports progress as Preparing through OnJobUpdated. If
    /// preparation throws, the job ends without reaching the runner. Otherwise the runner's outcome
    /// is turned into status text on the dispatcher.
    /// </summary>
    private async Task RunJobAsync(JobRecord record, CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                await SelfDirectedPreparation.EnsureAsync(record, text =>
                {
                    record.Status = JobStatus.Preparing;
                    record.StatusDetail = text;
                    OnJobUpdated(record);
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An OperationCanceledException counts as a cancel only when this job's token was
                // signaled. One that comes from another source is recorded as a failure.
                var canceled = ex is OperationCanceledException && cancellationToken.IsCancellationRequested;
                record.Status = canceled ? JobStatus.Canceled : JobStatus.Failed;
                record.ErrorMessage = canceled ? null : AnalysisFailureDiagnostics.DescribeMessage(ex, null);
                record.StatusDetail = canceled ? "已取消（准备阶段）" : "素材分析失败，未提交生成";
                record.CompletedAt = DateTimeOffset.Now;
                OnJobUpdated(record);
                Services.Logger.Write("任务 " + record.Id + " 原创准备失败：" + ex.Message);
                // The await above uses ConfigureAwait(false), so UI-bound properties are set
                // through the dispatcher.
                _dispatcher.Post(() =>
                {
                    StatusBar = record.StatusDetail;
                    if (!canceled)
                    {
                        JobFailureNotice = "任务「" + record.Title + "」没有开始生成：\n" + record.ErrorMessage;
                    }
                });
                return;
            }

            var outcome = await Task.Run(() => Services.Runner.RunAsync(record, cancellationToken, null, null)).ConfigureAwait(false);
            _dispatcher.Post(() =>
            {
                if (outcome.Success)
                {
                    StatusBar = "完成：" + record.Title + " → " + record.OutputVideoPath;
                    return;
                }
                // Outcomes are checked in this order: an unconfirmed authorization starts a photo
                // watch, a still-running task starts a resume watch, and a client shoot with no
                // usable output but an upstream task starts a recovery watch. Only when none of
                // these apply does the failure notice show.
                if (JobRetryFactory.HasUnconfirmedImageAuthorization(record))
                {
                    StatusBar = "费用待确认：" + record.Title + "，将继续核对原预留。";
                    if (_index.TryGetValue(record.Id, out var pending))
                    {
                        StartPhotoAuthorizationWatch(pending);
                    }
                }
                else if (outcome.StillRunning)
                {
                    StatusBar = "制作中：" + record.Title + "，将继续查询原任务。";
                    if (_index.TryGetValue(record.Id, out var resuming))
                    {
                        _ = BeginResumeWatch(resuming);
                    }
                }
                else if (record.ClientShoot is not null && !JobRunner.HasUsableOutput(record) && HasUpstreamClientShoot(record))
                {
                    StatusBar = "结果待确认：" + record.Title + "，将继续查询原任务。";
                    if (_index.TryGetValue(record.Id, out var recovering))
                    {
                        _ = BeginClientShootResumeWatch(recovering);
                    }
                }
                else
                {
                    StatusBar = "失败：" + record.Title + " — " + record.ErrorMessage;
                    JobFailureNotice = string.IsNullOrWhiteSpace(record.ErrorMessage)
                        ? "任务「" + record.Title + "」没有成功，原因没有记录下来。"
                        : "任务「" + record.Title + "」没有成功：\n" + record.ErrorMessage;
                }
            });
        }
        finally
        {
            // This runs on every exit, including the early return after a preparation failure.
            // Posting it keeps changes to _running and _cancellations on the dispatcher, and it
            // then pumps the next record.
            _dispatcher.Post(() =>
            {
                _running.Remove(record.Id);
                _cancellations.Remove(record.Id);
                RefreshCounts();
                PumpQueue();
            });
        }
    }

    /// <summary>
    /// Can be called from background threads. Only the diagnostics write runs on the calling
    /// thread; everything else is posted. An active job moves to the top unless _keepJobOrder is
    /// set. The progress write runs on the thread pool, and its errors are only logged.
    /// </summary>
    private void OnJobUpdated(JobRecord record)
    {
        TaskDiagnostics.RecordState(AppPaths.RootDirectory, record);
        _dispatcher.Post(() =>
        {
            QueueCatalogMediaSync(record);
            if (Composer.OnSubmissionJobUpdated(record))
            {
                StatusBar = record.Title + "：" + Composer.SubmissionStage;
            }
            if (_index.TryGetValue(record.Id, out var item))
            {
                item.Refresh();
                if (item.HasPendingImageAuthorization)
                {
                    StartPhotoAuthorizationWatch(item);
                }
                var position = Jobs.IndexOf(item);
                // position > 0 skips an item that is already first and an item that is not in Jobs
                // (-1).
                if (position > 0 && item.IsActive && !_keepJobOrder)
                {
                    Jobs.Move(position, 0);
                }
            }
            RefreshCounts();
            Batch.OnJobUpdated(record);
            // The item is looked up again after Batch.OnJobUpdated, and the snapshot is reported
            // only if the job is still indexed.
            if (_index.TryGetValue(record.Id, out var current))
            {
                _jobSnapshots.Report(record, current.StatusDisplay);
                _ = Task.Run(() =>
                {
                    try
                    {
                        Services.JobStore.SaveProgress(record);
                    }
                    catch (Exception ex)
                    {
                        Services.Logger.Write("任务 " + record.Id + " 进度日志写入失败：" + ex.Message);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Pumps again because the provider state and the concurrency setting can change, which may let
    /// waiting records start.
    /// </summary>
    private void OnSettingsChanged()
    {
        _dispatcher.Post(() =>
        {
            ApiStatusText = Services.ActiveProviderReady ? "可以生成" : "尚未登录";
            ApiKeyMissing = !Services.ActiveProviderReady;
            OnPropertyChanged(nameof(IsProviderReady));
            RefreshAccountState();
            Settings.ReloadProviderChoices();
            Composer.ReloadProviderContext();
            PumpQueue();
        });
    }

    [RelayCommand]
    private void RefreshAccount() => RefreshAccountState();

    /// <summary>
    /// The user counts as signed in when the subaccount token is not blank. The detail fields are
    /// cleared here and filled later by RefreshAccountDetailsAsync, which is started and not
    /// awaited.
    /// </summary>
    private void RefreshAccountState()
    {
        var settings = Services.Settings;
        IsSignedIn = !string.IsNullOrWhiteSpace(settings.CloudSubaccountToken);
        IsMainAccountIdentity = CloudIdentity.IsUsingMainAccount(settings);
        if (!IsSignedIn)
        {
            SignedInDisplay = "未登录";
            BalanceText = string.Empty;
            AccountEmailText = string.Empty;
            AccountSubaccountText = string.Empty;
            AccountQuotaText = string.Empty;
            AccountBillingText = string.Empty;
            return;
        }
        SignedInDisplay = CloudIdentity.SignedInDisplay(settings);
        AccountEmailText = IsMainAccountIdentity ? SignedInDisplay : CloudIdentity.SignedInEmail(settings);
        AccountSubaccountText = IsMainAccountIdentity ? "主账号" : SignedInDisplay;
        BalanceText = string.Empty;
        AccountQuotaText = string.Empty;
        AccountBillingText = string.Empty;
        _ = RefreshAccountDetailsAsync();
    }

    /// <summary>子账号的自助信息并发更新，互不依赖，绑定同一个界面下半部分。
    /// 读取失败时保持原有显示，不把已经看到的内容清空。</summary>
    public async Task RefreshAccountDetailsAsync()
    {
        // The balance and quota are read first; the ledger is then loaded.
        await RefreshBalanceAsync().ConfigureAwait(true);
        await LoadLedgerAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Usage is loaded only for the main account, with cloud billing set up and usable. Only the
    /// first guard also turns off the paging buttons. The requested page is raised to at least 1
    /// (page 0 becomes 1), and _usagePage takes the page the report returns, not the one requested.
    /// </summary>
    public async Task LoadUsageAsync(int page = 1)
    {
        if (!CloudIdentity.IsUsingMainAccount(Services.Settings))
        {
            UsageRecords.Clear();
            UsageSummaryText = UsagePageText = string.Empty;
            UsageStatusText = "仅主账号可查看对账明细。";
            CanPrevUsagePage = CanNextUsagePage = false;
            return;
        }
        if (Services.Billing is null)
        {
            UsageRecords.Clear();
            UsageSummaryText = string.Empty;
            UsagePageText = string.Empty;
            UsageStatusText = "未启用云端计费，没有可对账的记录。";
            return;
        }
        if (!Services.CanUseCloudBilling)
        {
            UsageRecords.Clear();
            UsageSummaryText = string.Empty;
            UsagePageText = string.Empty;
            UsageStatusText = "尚未登录，登录后这里会显示本账号的消费明细。请到左下角的账号按钮登录。";
            return;
        }

        IsLoadingUsage = true;
        UsageStatusText = "正在读取…";
        try
        {
            var report = await Services.Billing.GetUsageAsync(Math.Max(1, page), ReconciliationPageSize, CancellationToken.None).ConfigureAwait(true);
            var records = report.VisibleRecords;
            UsageRecords.Clear();
            foreach (var record in records)
            {
                UsageRecords.Add(record);
            }
            UsageSummaryText = report.Summary.IsEmpty ? string.Empty : report.Summary.DisplayLine;
            UsagePageText = report.PageDisplay;
            CanPrevUsagePage = report.CanPrev;
            CanNextUsagePage = report.CanNext;
            _usagePage = report.Page;
            UsageStatusText = records.Count == 0 ? "这个账号还没有消费记录。" : string.Empty;
            // After a successful load the account state is refreshed, which also starts a new
            // balance and ledger read.
            RefreshAccountState();
        }
        catch (VideoStudioException ex)
        {
            UsageRecords.Clear();
            UsageSummaryText = string.Empty;
            UsagePageText = string.Empty;
            CanPrevUsagePage = CanNextUsagePage = false;
            UsageStatusText = "读取失败：" + ex.Message;
            Services.Logger.Write("对账明细读取失败：" + ex.Message);
        }
        catch (Exception ex)
        {
            UsageRecords.Clear();
            UsageSummaryText = string.Empty;
            UsagePageText = string.Empty;
            CanPrevUsagePage = CanNextUsagePage = false;
            UsageStatusText = "读取失败：" + ex.Message;
            Services.Logger.Write($"对账明细读取失败（未预期）：{ex}");
        }
        finally
        {
            IsLoadingUsage = false;
        }
    }

    /// <summary>
    /// Unlike usage, the guard here does not reset the paging flags. Any failure is turned into
    /// summary text and a log line instead of being rethrown.
    /// </summary>
    public async Task LoadLedgerAsync(int page = 1)
    {
        if (Services.Billing is null || !CloudIdentity.IsUsingMainAccount(Services.Settings))
        {
            LedgerEntries.Clear();
            LedgerSummaryText = string.Empty;
            LedgerPageText = string.Empty;
            return;
        }
        try
        {
            var report = await Services.Billing.GetLedgerAsync(Math.Max(1, page), ReconciliationPageSize, CancellationToken.None).ConfigureAwait(true);
            LedgerEntries.Clear();
            foreach (var entry in report.Entries)
            {
                LedgerEntries.Add(entry);
            }
            LedgerSummaryText = report.IsEmpty ? "这个账号还没有资金变动记录。" : report.DisplayLine;
            LedgerPageText = report.PageDisplay;
            CanPrevLedgerPage = report.CanPrev;
            CanNextLedgerPage = report.CanNext;
            _ledgerPage = report.Page;
        }
        catch (Exception ex)
        {
            LedgerEntries.Clear();
            LedgerSummaryText = "资金流水读取失败（充值记录仍可在下方消费明细里核对余额变化）。";
            LedgerPageText = string.Empty;
            CanPrevLedgerPage = CanNextLedgerPage = false;
            Services.Logger.Write("资金流水读取失败：" + ex.Message);
        }
    }

    /// <summary>
    /// The stored page numbers are reset first so the two loads start from page 1.
    /// </summary>
    public async Task ResetAndLoadReconciliationAsync()
    {
        _usagePage = 1;
        _ledgerPage = 1;
        await LoadUsageAsync(1).ConfigureAwait(true);
        await LoadLedgerAsync(1).ConfigureAwait(true);
    }

    /// <summary>
    /// Reloads whatever pages the last successful loads stored.
    /// </summary>
    public async Task ReloadReconciliationAsync()
    {
        await LoadUsageAsync(_usagePage).ConfigureAwait(true);
        await LoadLedgerAsync(_ledgerPage).ConfigureAwait(true);
    }

    /// <summary>
    /// The paging commands do nothing while their flag is false. The new page number comes from the
    /// loaded report.
    /// </summary>
    [RelayCommand]
    private async Task UsagePrevPageAsync()
    {
        if (CanPrevUsagePage)
            await LoadUsageAsync(_usagePage - 1).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task UsageNextPageAsync()
    {
        if (CanNextUsagePage)
            await LoadUsageAsync(_usagePage + 1).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task LedgerPrevPageAsync()
    {
        if (CanPrevLedgerPage)
            await LoadLedgerAsync(_ledgerPage - 1).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task LedgerNextPageAsync()
    {
        if (CanNextLedgerPage)
            await LoadLedgerAsync(_ledgerPage + 1).ConfigureAwait(true);
    }

    [RelayCommand]
    private void SignOut()
    {
        // Works on a copy so the live settings are not changed until SaveSettings stores the
        // cleared identity.
        var settings = Services.CloneCurrentSettings();
        CloudIdentity.Clear(settings);
        Services.SaveSettings(settings);
        RefreshAccountState();
    }

    private void RefreshCounts()
    {
        // 准备中的任务也算执行中。
        RunningCount = _running.Count + Jobs.Count(j => j.Record.Status == JobStatus.Preparing);
        OnPropertyChanged(nameof(HasJobs));
        OnPropertyChanged(nameof(RunningSummary));
        OnPropertyChanged(nameof(IsRunning));
        // The keep-alive call is wrapped so that a failure there cannot break the refresh.
        try { JobKeepAlive.Current.SetActive(RunningCount > 0, RunningSummary); } catch { /* 防止睡眠失败不影响任务本身 */ }
    }

    /// <summary>
    /// Not awaited. PersistProgressAsync handles and logs its own errors.
    /// </summary>
    private void PersistJobs() => _ = PersistProgressAsync();

    private async Task PersistProgressAsync()
    {
        try
        {
            // JSON 快照必须按请求物化并由合并器去重，不能在几十个 Dispatcher 回调里
            // 反复序列化上一轮未写完的同一份任务列表。
            await _progressSave.RequestAsync(() =>
            {
                // The snapshot is taken inside the delegate, so each write saves the list as it is
                // when the saver runs it.
                var snapshot = Services.JobList.ToArray();
                return Task.Run(() => Services.JobStore.Save(snapshot));
            }, _progressSaveLifetime.Token);
        }
        catch (OperationCanceledException) when (_progressSaveLifetime.IsCancellationRequested) { }
        catch (Exception ex) { Services.Logger.Write("保存任务进度失败：" + ex.Message); }
    }

    /// <summary>尚未登录时给用户一个清楚的提示。</summary>
    [RelayCommand]
    private void ReportApiKeyMissing()
    {
        StatusBar = "尚未登录，请先到「设置」登录账号。";
    }

    /// <summary>
    /// Disposes the timer, stops pending coalesced saves and signals every job token. It then
    /// writes the job list synchronously, so the save is done when Shutdown returns.
    /// </summary>
    public void Shutdown()
    {
        _staleRecheckTimer?.Dispose();
        _progressSaveLifetime.Cancel();
        foreach (var source in _cancellations.Values)
        {
            try { source.Cancel(); } catch { }
        }
        Services.JobStore.Save(Services.JobList.ToArray());
    }

    /// <summary>
    /// Binds a throwaway record to read the owner key that the snapshot service assigns.
    /// </summary>
    public string ClientBoardOwnerKey
    {
        get
        {
            var probe = new JobRecord();
            _jobSnapshots.BindOwner(probe);
            return probe.CloudOwnerKey;
        }
    }
    /// <summary>
    /// The record must have a ClientBoard, be indexed as this same instance, and not be running
    /// already. The Add on _running returning false rejects a second start. Disposing the lease
    /// releases the slot and pumps.
    /// </summary>
    public IDisposable BeginClientBoardExecution(JobRecord record, CancellationTokenSource cancellation)
    {
        if (record.ClientBoard is null || !_index.TryGetValue(record.Id, out var item)
            || !ReferenceEquals(item.Record, record) || !_running.Add(record.Id))
        {
            throw new InvalidOperationException("搭配图任务尚未登记，或已在执行。");
        }
        _cancellations[record.Id] = cancellation;
        RefreshCounts();
        return new ClientBoardExecutionLease(() =>
        {
            _running.Remove(record.Id);
            // The cancellation entry is removed only if it is still this lease's source, so a
            // newer registration for the same id is kept.
            if (_cancellations.TryGetValue(record.Id, out var current) && ReferenceEquals(current, cancellation))
                _cancellations.Remove(record.Id);
            RefreshCounts();
            PumpQueue();
        });
    }
    /// <summary>
    /// Uses a frozen owner when one exists for the id; otherwise the snapshot service binds one.
    /// </summary>
    public string CaptureSubmissionOwner(JobRecord template) { BindJobOwner(template); return template.CloudOwnerKey; }
    /// <summary>
    /// TryAdd keeps the first owner captured for an id. Example: freezing "A" and then "B" for the
    /// same record leaves CloudOwnerKey as "A".
    /// </summary>
    public void FreezeSubmissionOwner(JobRecord record, string capturedOwner)
    {
        lock (_frozenSubmissionOwners)
        {
            _frozenSubmissionOwners.TryAdd(record.Id, capturedOwner);
            record.CloudOwnerKey = _frozenSubmissionOwners[record.Id];
        }
    }
    /// <summary>
    /// The lock covers only the frozen lookup. The fallback binding runs outside it.
    /// </summary>
    private void BindJobOwner(JobRecord record)
    {
        lock (_frozenSubmissionOwners)
        {
            if (_frozenSubmissionOwners.TryGetValue(record.Id, out var owner))
            {
                record.CloudOwnerKey = owner;
                return;
            }
        }
        _jobSnapshots.BindOwner(record);
    }

    /// <summary>
    /// The token and owns are checked once before delegating. Neither is forwarded to the call that
    /// follows.
    /// </summary>
    public Task RecoverClientBoardAsync(JobItemViewModel item, CancellationToken cancellationToken = default, Func<bool>? owns = null)
    {
        if (cancellationToken.IsCancellationRequested || (owns is not null && !owns()))
        {
            return Task.CompletedTask;
        }
        return RecoverClientBoardAsync(item);
    }

    public void RegisterClientShootPreparing(JobRecord record) => RegisterPreparingJob(record);

    public async Task RecoverImageShotsAsync(JobItemViewModel item, CancellationToken cancellationToken = default, Func<bool>? owns = null, bool includePhotoFinish = true)
    {
        // owns returning false stops the call, while a null owns lets it proceed.
        if (cancellationToken.IsCancellationRequested || owns?.Invoke() == false)
        {
            return;
        }
        await RecoverImageShotsAsync(item);
    }

    public async Task ResumeAsync(JobItemViewModel item, CancellationToken cancellationToken = default, Func<bool>? owns = null)
    {
        if (cancellationToken.IsCancellationRequested || owns?.Invoke() == false)
        {
            return;
        }
        await ResumeAsync(item);
    }

    /// <summary>
    /// Only video tasks that can resume remotely qualify. They must not be running, hold a
    /// cancellation source or be queued.
    /// </summary>
    public bool CanQueryHistoryVideo(JobItemViewModel item)
    {
        return Jobs.Contains(item)
            && !item.IsImageTask
            && item.CanResumeRemote
            && !_running.Contains(item.Id)
            && !_cancellations.ContainsKey(item.Id)
            && !_queue.Any(record => record.Id == item.Id);
    }

    /// <summary>
    /// The entry is removed only when it is the same delegate instance, so an older operation
    /// finishing cannot remove a newer operation's owner.
    /// </summary>
    private void RemoveHistoryOperationOwner(string id, Func<bool>? owns)
    {
        if (owns is not null && _historyOperationOwners.TryGetValue(id, out var current) && ReferenceEquals(current, owns))
        {
            _historyOperationOwners.TryRemove(id, out _);
        }
    }
}
