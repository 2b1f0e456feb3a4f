/*
 * Keeps image jobs recoverable after they were started. A background loop per job id waits
 * ResumeRecheckInterval, then asks the dispatcher to run RecoverImageShotsAsync. It stops once the
 * job completes, has no known image task ids, disallows automatic resume, or is older than
 * ResumeRecheckWindow. ShootRecoveryScope ties a recovery attempt to a cancellation source linked
 * to the caller's token and the view model's progress-save lifetime. That source is cancelled when
 * the settings stamp changes, the item leaves Jobs, or Jobs is reset.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>图片任务自动续查周期：本机需要在真实任务完成后自动读取云端图片。</summary>
    public static readonly TimeSpan ResumeRecheckInterval = TimeSpan.FromSeconds(60);
    /// <summary>任务发起后超过这个时间仍看不到图片，自动续查会停下来，避免卡死记录无限轮询。</summary>
    public static readonly TimeSpan ResumeRecheckWindow = TimeSpan.FromMinutes(60);

    private bool HasActiveWork() => RunningCount > 0;

    private JobRecord? FindRecord(string id) => _index.TryGetValue(id, out var item) ? item.Record : null;

    private void OnTick(object? sender) { ReconcileStaleRunningJobs(); }

    /// <summary>
    /// Interlocked.Exchange swaps the release action for null, so it runs at most once even if
    /// Dispose is called repeatedly or from several threads.
    /// </summary>
    private sealed class ClientBoardExecutionLease(Action release) : IDisposable
    {
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }

    private sealed class ShootRecoveryScope : IDisposable
    {
        private readonly MainViewModel model;
        private readonly JobItemViewModel item;
        private readonly Func<bool>? owns;
        /// <summary>
        /// Captured once at construction; Current and Changed compare it with a fresh value, so a
        /// settings change that alters the stamp ends this scope.
        /// </summary>
        private readonly string stamp = ShootRecoveryStamp();
        internal CancellationTokenSource Cancellation { get; }

        internal ShootRecoveryScope(MainViewModel model, JobItemViewModel item, CancellationToken token, Func<bool>? owns = null)
        {
            this.model = model; this.item = item; this.owns = owns;
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, model._progressSaveLifetime.Token);
            Services.SettingsChanged += Changed;
            model.Jobs.CollectionChanged += MembershipChanged;
            // A scope that is already stale is cancelled at once, so callers get a cancelled token
            // instead of starting work.
            if (!Current()) { Cancellation.Cancel(); }
        }

        /// <summary>
        /// All conditions must hold: a missing owns callback counts as true, and the record's owner
        /// key must be non-blank and equal the board's owner key.
        /// </summary>
        internal bool Current() => !Cancellation.IsCancellationRequested &&
            model.Jobs.Contains(item) &&
            (owns?.Invoke() ?? true) &&
            stamp == ShootRecoveryStamp() &&
            !string.IsNullOrWhiteSpace(item.Record.CloudOwnerKey) &&
            item.Record.CloudOwnerKey == model.ClientBoardOwnerKey &&
            CloudIdentity.IsSignedIn(Services.Settings);

        private void Changed() { if (stamp != ShootRecoveryStamp()) { Cancellation.Cancel(); } }
        /// <summary>
        /// A Reset cancels regardless of whether the item is still present afterwards.
        /// </summary>
        private void MembershipChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) { if (!model.Jobs.Contains(item) || args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) { Cancellation.Cancel(); } }
        /// <summary>
        /// Handlers are detached before the source is disposed, so later events cannot call Cancel
        /// on a disposed source.
        /// </summary>
        public void Dispose() { Services.SettingsChanged -= Changed; model.Jobs.CollectionChanged -= MembershipChanged; Cancellation.Dispose(); }
    }

    private void ScheduleImageRecoverIfNeeded(string id)
    {
        var item = _index.TryGetValue(id, out var j) ? j : null;
        // The ContainsKey check keeps at most one watch per id.
        if (item is not null && item.HasPendingImageAuthorization && PhotoAuthorizationRecovery.ShouldAutomaticallyCheck(item.Record, DateTimeOffset.Now)
            && !_imageRecoverWatches.ContainsKey(id))
        {
            var watch = new CancellationTokenSource();
            _imageRecoverWatches[id] = watch;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!watch.IsCancellationRequested)
                    {
                        // The first check comes only after a full interval, for example 60 seconds
                        // after scheduling.
                        await Task.Delay(ResumeRecheckInterval, watch.Token).ConfigureAwait(false);
                        var r = item.Record;
                        if (item.IsComplete || !item.HasKnownImageTaskIds || !r.AllowsAutomaticResume) { break; }
                        // Age is measured from CreatedAt, not from scheduling. A job created 55
                        // minutes earlier is checked at about 56 to 60 minutes and stops at about
                        // 61.
                        if (DateTimeOffset.Now - r.CreatedAt > ResumeRecheckWindow)
                        {
                            // 超过续查窗口：停手并明确告知，不再无限轮询
                            r.StatusDetail = $"结果待确认：已超过 {ResumeRecheckWindow.TotalMinutes:F0} 分钟自动续查窗口，" + "可手动点「查询已有图片」再试。";
                            _dispatcher.Post(() => item.Refresh());
                            break;
                        }
                        // 任务仍在跑时不查询部分结果，交给活动跟踪再判定。
                        if (_running.Contains(id)) { continue; }
                        _dispatcher.Post(() => _ = RecoverImageShotsAsync(item));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Services.Logger.Write("图片任务自动续查异常退出（任务 " + id + "）：" + ex.Message); }
                finally { _imageRecoverWatches.Remove(id); watch.Dispose(); }
            });
        }
    }
}
