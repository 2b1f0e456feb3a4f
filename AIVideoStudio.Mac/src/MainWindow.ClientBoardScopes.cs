/*
 * Small scope objects that record the window state when an async operation starts, then check
 * later whether that state still holds, so the operation can stop, close its window or drop its
 * result. The history task log scope compares the route, page, workspace versions, photo batch
 * session and epoch, and the log controller, and it unhooks its handlers when the log finishes.
 * The image preview scopes guard how a viewer opens and when it closes. The client board scopes
 * stack up from batch, to shared resources, to each item, so an item is cancelled when either its
 * batch or its own token ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaButton = Avalonia.Controls.Button;
using AvaloniaGrid = Avalonia.Controls.Grid;
using AvaloniaListBox = Avalonia.Controls.ListBox;
using AvaloniaTextBox = Avalonia.Controls.TextBox;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class HistoryTaskLogScope
    {
        /// <summary>
        /// Checks run from cheap window flags, to page and workspace identity, to version counters,
        /// to session and job, and any mismatch returns false.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!window.IsVisible || window.photoPreviewClosing || window.photoBatchWindowClosed || window.route != "任务历史"
                || !ReferenceEquals(window.page.Content, originalPage)) return false;
            // The page being the current content does not prove it is still rooted in this window,
            // so its visual root is checked too.
            if (!ReferenceEquals(originalPage?.GetVisualRoot(), window)
                || generation != Interlocked.Read(ref window.historyLogGeneration)
                || !ReferenceEquals(window.historyWorkspace, workspace)) return false;
            if (workspace?.SelectionVersion != selectionVersion) return false;
            if (workspace?.MembershipVersion(item) != membershipVersion) return false;
            if (workspace?.FilterVersion != filterVersion) return false;
            // Interlocked.Read gives an atomic 64-bit read of an epoch that other code may bump.
            if (epoch != Interlocked.Read(ref window.photoBatchSessionEpoch)) return false;
            if (session != PhotoBatchSession()) return false;
            return IsCurrentJob() && ReferenceEquals(window.historyTaskLog, controller);
        }

        /// <summary>
        /// A settings change revokes the log only when the photo batch session or its epoch has
        /// moved; otherwise the log stays open.
        /// </summary>
        internal void OnSettingsChanged()
        {
            if (session != PhotoBatchSession() || epoch != Interlocked.Read(ref window.photoBatchSessionEpoch))
            {
                controller.Revoke();
            }
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
        {
            controller.Stop();
        }

        /// <summary>
        /// Any change to the jobs collection rechecks the whole scope, and the log stops once it is
        /// stale.
        /// </summary>
        internal void OnJobsChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            if (!IsCurrent()) controller.Stop();
        }

        internal async Task RunAsync()
        {
            try
            {
                try
                {
                    await controller.ShowAsync();
                }
                catch (Exception)
                {
                    // The failure is reported only if the scope is still current, so a stale log
                    // never overwrites the status bar of a newer view.
                    if (IsCurrent())
                    {
                        window.vm.StatusBar = "无法打开本地日志，请检查本机数据目录后重试。";
                    }
                }
            }
            finally
            {
                // Removes the three handlers whether showing succeeded or threw, so a finished
                // scope no longer reacts to window events.
                AIVideoStudio.App.Services.SettingsChanged -= OnSettingsChanged;
                originalPage.DetachedFromVisualTree -= OnDetached;
                window.vm.Jobs.CollectionChanged -= OnJobsChanged;
                await controller.DisposeAsync();
                // The field is cleared only if it still holds this controller, which keeps any
                // newer log that replaced it in the meantime.
                if (ReferenceEquals(window.historyTaskLog, controller))
                {
                    window.historyTaskLog = null;
                }
            }
        }

        /// <summary>
        /// The work is removed from the window's tracking set whether it completes, faults or is
        /// cancelled; its exception still reaches the caller.
        /// </summary>
        internal async Task TrackWorkAsync()
        {
            try
            {
                await work;
            }
            finally
            {
                window.photoScreenWork.Remove(work);
            }
        }
    }

    private sealed class PreviewViewerScope
    {
        public MainWindow owner;
        public string session;
        public long epoch;
        public Func<bool> owns;
        public ImagePreviewWindow viewer;

        internal bool IsCurrent()
        {
            // A null owns callback counts as owning, so only session, epoch and window visibility
            // decide.
            if (owner.IsVisible && session == ModelSession && epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch))
            {
                return owns?.Invoke() ?? true;
            }
            return false;
        }

        internal void CloseIfStale()
        {
            if (!IsCurrent())
            {
                // Closing is posted to the UI thread, and visibility is checked again there
                // because the viewer may already have closed.
                Dispatcher.UIThread.Post(() =>
                {
                    if (viewer.IsVisible) viewer.Close();
                });
            }
        }
    }

    private sealed class ImagePreviewTrigger
    {
        public bool opening;
        public Control target;
        public Func<bool> owns;
        public MainWindow owner;
        public Func<IReadOnlyList<ImagePreviewEntry>> images;
        public Func<int> index;

        internal async Task OpenAsync()
        {
            // The opening flag blocks a second open from repeated taps or keys while a preview is
            // still being awaited.
            if (opening || !target.IsEffectivelyEnabled || target.GetVisualRoot() is null || !owns()) return;
            opening = true;
            try
            {
                await owner.Safe(ShowPreviewAsync);
            }
            finally
            {
                opening = false;
                // Focus goes back to the target only if it is still attached, visible, enabled and
                // owned after the preview closes.
                if (target.GetVisualRoot() is not null && target.IsEffectivelyVisible && target.IsEffectivelyEnabled && owns())
                {
                    target.Focus();
                }
            }
        }

        internal async Task ShowPreviewAsync()
        {
            if (!owns()) return;
            // A null index callback opens the first image; IsAttached is passed on so the preview
            // can check ownership later, and the owner window is null when the top level is not a
            // Window.
            await owner.ShowImagePreviewAsync(images(), index?.Invoke() ?? 0, IsAttached, TopLevel.GetTopLevel(target) as Window);
        }

        internal bool IsAttached()
        {
            return target.GetVisualRoot() is not null && owns();
        }

        internal async void OnTapped(object? sender, TappedEventArgs e)
        {
            // The event is marked handled before the await so it does not bubble while the preview
            // opens.
            e.Handled = true;
            await OpenAsync();
        }

        internal async void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (!e.Handled && e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                await OpenAsync();
            }
        }
    }

    private sealed class ClientBoardBatchScope
    {
        public CancellationTokenSource batchLifetime;
        public string stamp;
        public long epoch;
        public MainWindow owner;
        public string styleId;
        public ClientBoardBatchSelection[] selections;
        public string originalBatch;
        public LibraryModel selectedModel;
        public string gender;
        public string styleName;
        public Action<string> progress;
        public List<(ClientBoardBatchSelection Selection, JobRecord Job)> jobs;
        public AppSettings settings;

        internal bool IsCurrent()
        {
            // A batch is current only while its token is live, the client board stamp is unchanged
            // and the session epoch has not moved.
            return !batchLifetime.IsCancellationRequested && stamp == CurrentClientBoardStamp()
                && epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch);
        }

        internal void ThrowIfStale()
        {
            // The exception carries the batch token, so callers see it as cancellation of this
            // batch.
            if (!IsCurrent()) throw new OperationCanceledException(batchLifetime.Token);
        }

        internal void CancelIfStale()
        {
            if (!IsCurrent()) batchLifetime.Cancel();
        }

        internal bool IsPendingForSelections(JobRecord job)
        {
            // A job counts as pending when it came from this style, its state is READY, RUNNING or
            // UNKNOWN, and its colour matches any selection.
            return job.ClientBoard.Batch.SourceStyleId == styleId
                && ClientBoardBatchHistory.State(job) is "READY" or "RUNNING" or "UNKNOWN"
                && selections.Any(item => ClientBoardBatchHistory.MatchesColor(item, job));
        }

        internal void ReportArchived()
        {
            if (!IsCurrent()) return;
            // With three jobs of which two are completed, the message reads 已归档 2 / 3 张; nothing
            // is reported once the batch is stale.
            progress?.Invoke($"客户端批量搭配：已归档 {jobs.Count(entry => entry.Job.Status == JobStatus.Completed)} / {jobs.Count} 张；未完成项可查询原批次。");
        }
    }

    private sealed class OriginalSelectionMatch
    {
        public ClientBoardBatchSelection selection;
        public ClientBoardBatchScope batch;

        internal bool Matches(JobRecord job)
        {
            // Both the original batch id and the selection id must match.
            return job.ClientBoard.Batch.BatchId == batch.originalBatch && job.ClientBoard.Batch.SelectionId == selection.SelectionId;
        }
    }

    private sealed class ClientBoardBatchResources
    {
        public CloudModelLibraryClient models;
        public SemaphoreSlim preparationGate;
        public Task<LibraryModel> modelTask;
        public CloudStyleLibraryClient styles;
        public CloudGarmentClient garments;
        public SemaphoreSlim generationGate;
        public HttpClient http;
        public ClientBoardBatchScope batch;

        internal async Task<LibraryModel> ResolveModelAsync()
        {
            // An explicitly chosen model is used as is; otherwise one is picked from the automatic
            // selection list.
            if (batch.selectedModel is not null) return batch.selectedModel;
            var available = await models.ListForAutomaticSelectionAsync(batch.batchLifetime.Token);
            // The list await may outlast the batch, so staleness is checked before its result is
            // used.
            batch.ThrowIfStale();
            var matching = available
                .Where(candidate => string.IsNullOrWhiteSpace(batch.gender)
                    || string.Equals(candidate.Gender, batch.gender, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // If no model matches the gender, for example none match female, the whole list is
            // used instead of failing.
            IReadOnlyList<LibraryModel> pool = matching.Length == 0 ? available : matching;
            return PublicModelMatcher.Pick(pool, batch.styleName, batch.styleId)
                ?? throw new InvalidOperationException("没有可用的模特，请先选择模特后重新确认。");
        }
    }

    private sealed class ClientBoardItemScope
    {
        public CancellationTokenSource itemLifetime;
        public (ClientBoardBatchSelection Selection, JobRecord Job) entry;
        public ClientBoardBatchResources resources;

        internal void ThrowIfCanceled()
        {
            // The batch is checked first, so a stale batch throws with the batch token rather than
            // with the item token.
            resources.batch.ThrowIfStale();
            itemLifetime.Token.ThrowIfCancellationRequested();
        }
    }

    private sealed class GarmentSourceScope
    {
        public string source;
        public ClientBoardItemScope item;

        internal bool IsSourceRecord(JsonElement record)
        {
            // A record is the source only when its record_id string equals the stored source.
            return ClientBatchString(record, "record_id") == source;
        }

        internal Task<byte[]> DownloadAsync(CancellationToken ct)
        {
            // Downloads with the selection's garment id and the source record id.
            return item.resources.garments.DownloadAsync(item.entry.Selection.GarmentId, source, ct);
        }
    }

    private sealed class ReferenceVideoPreparationScope
    {
        public string path;
        public string staging;
        public MainWindow owner;
        public CancellationTokenSource cts;
        public PreparedReferenceVideo prepared;

        internal Task<PreparedReferenceVideo> PrepareAsync()
        {
            // Preparation uses automatic timestamp repair, reports progress through ReportStatus
            // and stops when this scope's token is cancelled.
            return ReferenceVideoPreparation.PrepareAsync(path, staging, 180d, VideoTimestampRepairMode.Auto, ReportStatus, cts.Token);
        }

        internal void ReportStatus(string text)
        {
            // Posted to the UI thread so the view model is updated there, whatever thread the
            // report comes from.
            Dispatcher.UIThread.Post(() =>
            {
                owner.vm.StatusBar = text;
            });
        }

        /// <summary>
        /// Probe reads prepared.Path, so prepared must be set first.
        /// </summary>
        internal MediaInfo Probe()
        {
            return MediaProbe.Probe(prepared.Path);
        }
    }

    private sealed partial class LongVideoBatchScope
    {
        public MainWindow owner;
        public LongVideoGenerationSession session;
        public SemaphoreSlim gate;
        public CancellationTokenSource timeout;
        public string ffmpeg;
        public string account;

        internal void EnsureSameAccount()
        {
            // The account token recorded for the batch is compared with the current settings, so a
            // batch started under one account cannot go on after the account changes.
            if (account != AIVideoStudio.App.Services.Settings.CloudAccountToken)
            {
                throw new InvalidOperationException("账号已切换，请重新开始。");
            }
        }
    }
}
