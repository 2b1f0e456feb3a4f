/*
 * Runs photo-finish continuations and photo-authorization rechecks for a job item through the
 * runner service, while keeping the view model's per-item bookkeeping and status bar in step.
 * ContinueExistingPhotoFinishAsync registers its own linked cancellation source, running mark and
 * owner callback, then removes only the entries that are still its own.
 * RecheckPhotoAuthorizationAsync cancels any earlier check for the same item, limits the runner
 * call to eight seconds, and clears its entry only if no newer check replaced it.
 * StartPhotoAuthorizationWatch starts such a recheck in the background when the recovery rules
 * call for one.
 */
using System.IO;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public async Task ContinueExistingPhotoFinishAsync(
        JobItemViewModel item,
        IReadOnlyDictionary<string, string> originalHashes,
        PhotoFinishSettings frozenSettings,
        CancellationToken token,
        Func<bool> owns)
    {
        // Returns quietly if the caller no longer owns the item or the item is already running,
        // cancellable, queued or active, so a second continuation cannot start on top of the
        // first.
        if (!owns() || _running.Contains(item.Id)
            || _cancellations.ContainsKey(item.Id)
            || _queue.Any(queued => queued.Id == item.Id)
            || item.IsActive)
            return;

        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
        bool leaseActive = true;
        var operationToken = operation.Token;
        // leaseActive is set to false in finally, so this owner callback returns false once the
        // run ends, even if another holder keeps a reference to it.
        Func<bool> operationOwner = () => owns() && leaseActive;
        _historyOperationOwners[item.Id] = operationOwner;
        _cancellations[item.Id] = operation;
        _running.Add(item.Id);
        RefreshCounts();
        try
        {
            await Services.Runner.ContinueExistingPhotoFinishAsync(item.Record, originalHashes, frozenSettings, operation.Token);
            if (owns())
            {
                item.Refresh();
                StatusBar = "本次已确认的本机照片后期已结束，原图保留；请查看每张处理结果。";
            }
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (owns()) StatusBar = "照片后期未完成，请刷新后重新确认：" + ex.Message;
        }
        finally
        {
            leaseActive = false;
            RemoveHistoryOperationOwner(item.Id, operationOwner);
            // The entries are removed only while they still hold this run's source; if another
            // operation has replaced them, that operation's registration stays.
            if (_cancellations.TryGetValue(item.Id, out var current)
                && ReferenceEquals(current, operation))
            {
                _cancellations.Remove(item.Id);
                _running.Remove(item.Id);
            }
            RefreshCounts();
        }
    }

    /// <summary>
    /// Serializes the cloud base URL setting, the environment override and both tokens into one
    /// JSON array, so a change to any of them gives a different string.
    /// </summary>
    private static string ShootRecoveryStamp() => System.Text.Json.JsonSerializer.Serialize(new[]
    {
        Services.Settings.CloudBaseUrl,
        Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL"),
        Services.Settings.CloudAccountToken,
        Services.Settings.CloudSubaccountToken
    });

    /// <summary>
    /// Both sources are cancelled but left in their maps; StartPhotoAuthorizationWatch drops a
    /// cancelled watch entry later.
    /// </summary>
    private void StopPhotoAuthorizationWatch(string id)
    {
        if (_photoAuthorizationWatches.TryGetValue(id, out var watch)) watch.Cancellation.Cancel();
        if (_photoAuthorizationChecks.TryGetValue(id, out var check)) check.Cancellation.Cancel();
    }

    public async Task RecheckPhotoAuthorizationAsync(
        JobItemViewModel item,
        CancellationToken token = default,
        Func<bool>? owns = null,
        bool automatic = false)
    {
        var scope = new ShootRecoveryScope(this, item, token, owns);
        if (_photoAuthorizationChecks.TryGetValue(item.Id, out var existingCheck))
        {
            existingCheck.Cancellation.Cancel();
            // The token is already cancelled at this point, so Register runs the disposal callback
            // at once.
            existingCheck.Cancellation.Token.Register(() => existingCheck.Cancellation.Dispose());
        }

        // A scope that is not current is disposed without ever being registered.
        if (!scope.Current())
        {
            scope.Dispose();
            return;
        }

        _photoAuthorizationChecks[item.Id] = scope;

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The runner call ends on whichever comes first, the scope's cancellation or the
            // eight-second timeout.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(scope.Cancellation.Token, timeout.Token);
            // The runner asks the cloud about the original reservations and saves what it learns
            // on the record; it never reserves again or resubmits.
            await Services.Runner.RecheckPhotoAuthorizationAsync(item.Record, operation.Token);
            if (!scope.Current()) return;
            item.Refresh();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (scope.Current())
                StatusBar = "网络似乎不稳定。当前照片没有更改计划，请稍后刷新：" + exception.Message;
        }
        finally
        {
            // Removes the entry only if it is still this scope, so a newer check that took its
            // place stays registered.
            if (_photoAuthorizationChecks.TryGetValue(item.Id, out var current) && ReferenceEquals(current, scope))
                _photoAuthorizationChecks.Remove(item.Id);
        }
    }

    private void StartPhotoAuthorizationWatch(JobItemViewModel item)
    {
        // A watch that StopPhotoAuthorizationWatch cancelled is still in the map; it is dropped
        // here so that a new watch can start.
        if (_photoAuthorizationWatches.TryGetValue(item.Id, out var existing) && existing.Cancellation.IsCancellationRequested)
            _photoAuthorizationWatches.Remove(item.Id);
        if (_photoAuthorizationWatches.ContainsKey(item.Id)
            || !PhotoAuthorizationRecovery.ShouldAutomaticallyCheck(item.Record, DateTimeOffset.Now))
            return;
        var scope = new ShootRecoveryScope(this, item, CancellationToken.None, null);
        if (!scope.Current()) { scope.Dispose(); return; }
        _photoAuthorizationWatches[item.Id] = scope;
        // The recheck is not awaited; it gets the watch's token and Current as its owner check, so
        // stopping the watch also stops the recheck.
        _ = RecheckPhotoAuthorizationAsync(item, scope.Cancellation.Token, scope.Current, automatic: true);
    }

    /// <summary>
    /// Raises a change notice for RunningSummary, so bindings read it again whenever
    /// IsPreparingSubmission changes.
    /// </summary>
    partial void OnIsPreparingSubmissionChanged(bool value) => OnPropertyChanged(nameof(RunningSummary));
    partial void OnJobFailureNoticeChanged(string? value) => OnPropertyChanged(nameof(HasJobFailureNotice));
}
