/*
 * Handles the photo-to-video batch flow in the main window: submitting items, choosing and
 * preparing one reference video per outfit, previewing it, and showing dialogs that close when the
 * batch operation ends. A submission context records the window state at the start: account
 * session, pricing, epochs, operation generation and page. Later steps compare the live state
 * against it and throw OperationCanceledException as soon as anything differs. The bootstrap and
 * per-record preparation types use that context to register a job record on the UI thread and
 * import its assets, checking again after each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Mac.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using static AIVideoStudio.App.Services;
using SkiaSharp;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Captures the state that a batch submission depends on, so that background work can tell
    /// whether the window, account, provider line, pricing or page has changed since the submission
    /// began.
    /// </summary>
    private sealed class PhotoBatchSubmissionContext(
        MainWindow owner,
        CancellationTokenSource operation,
        long epoch,
        (string BaseUrl, string ApiKey, string Model, int? MaxConcurrency) session,
        long providerEpoch,
        (string OpenAi, string Veo, string OpenAiPreset, string VeoPreset) pricing,
        long generation,
        object originalPage)
    {
        public MainWindow Owner { get; } = owner;
        public CancellationTokenSource Operation { get; } = operation;
        public long Epoch { get; } = epoch;
        public (string BaseUrl, string ApiKey, string Model, int? MaxConcurrency) Session { get; } = session;
        public long ProviderEpoch { get; } = providerEpoch;
        public (string OpenAi, string Veo, string OpenAiPreset, string VeoPreset) Pricing { get; } = pricing;
        public long Generation { get; } = generation;
        public object OriginalPage { get; } = originalPage;
        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled, the batch window has
        /// closed, or any captured epoch, session tuple or pricing tuple no longer equals its live
        /// value. Tuples compare field by field, so changing just the API key or a single price
        /// preset is enough to stop the work.
        /// </summary>
        public void Validate()
        {
            Operation.Token.ThrowIfCancellationRequested();
            if (Owner.photoBatchWindowClosed || Epoch != Interlocked.Read(ref Owner.photoBatchSessionEpoch)
                || Session != PhotoBatchSession() || ProviderEpoch != Interlocked.Read(ref Owner.videoBatchProviderEpoch)
                || Pricing != VideoBatchPricing())
            {
                throw new OperationCanceledException("窗口、账号或生成线路已切换，已停止后续任务。");
            }
        }
        /// <summary>
        /// Applies Validate and also requires the same operation generation and the very same page
        /// object, compared by reference, so navigating away stops work that has not yet been
        /// submitted.
        /// </summary>
        public void ValidateCurrentOperation()
        {
            Validate();
            if (Generation != Interlocked.Read(ref Owner.creationOperationGeneration) || !ReferenceEquals(Owner.page.Content, OriginalPage))
                throw new OperationCanceledException("页面已切换，未提交的任务保持待选状态。");
        }
        /// <summary>
        /// An item belongs to the current library only if it has a catalog source and that source's
        /// account scope matches the scope computed from this session's base URL and API key, with
        /// a null key treated as an empty string.
        /// </summary>
        public bool BelongsToCurrentLibrary(SingleVideoBatchItem x)
            => x.Unit.CatalogSource is { } catalogSource
                && catalogSource.AccountScope == CatalogMediaSync.AccountScope(Session.BaseUrl, Session.ApiKey ?? "");
    }
    /// <summary>
    /// Holds the settings frozen for one submission run together with its context; the appearance
    /// and image limit are used only by Owns.
    /// </summary>
    private sealed class PhotoBatchSubmissionBootstrap(
        PhotoBatchSubmissionContext context,
        string? appearance,
        int imageLimit,
        double maxVideoSeconds,
        FrozenVideoBatch frozen)
    {
        public PhotoBatchSubmissionContext Context { get; } = context;
        public double MaxVideoSeconds { get; } = maxVideoSeconds;
        public FrozenVideoBatch Frozen { get; } = frozen;
        /// <summary>
        /// True when the item's images plus the optional appearance image exceed the limit.
        /// Example: 3 paths, an appearance and a limit of 3 give 3 + 1 = 4 &gt; 3, so the item is
        /// owned.
        /// </summary>
        public bool Owns(AIVideoStudio.Core.Batch.SingleVideoBatchItem item) =>
            item.Unit.Paths.Count + (appearance == null ? 0 : 1) > imageLimit;
    }
    /// <summary>
    /// Ties one batch item to the job record being prepared for it; the preparing flag decides
    /// whether a failure is recorded here.
    /// </summary>
    private sealed class PhotoBatchRecordPreparation(
        PhotoBatchSubmissionBootstrap bootstrap,
        AIVideoStudio.Core.Models.JobRecord? record,
        bool preparing,
        AIVideoStudio.Core.Batch.SingleVideoBatchItem pair)
    {
        /// <summary>
        /// Records the failure of this attempt on the job: a cancellation is marked Cancelled and
        /// any other exception Failed. The exception message is stored and the record is passed to
        /// the view model's failed-job list.
        /// </summary>
        public void MarkCurrentAttemptFailure(Exception ex)
        {
            // Nothing is recorded when there is no record or when the preparing flag is set.
            if (record == null | preparing)
                return;
            record!.Status = ex is OperationCanceledException ? JobStatus.Cancelled : JobStatus.Failed;
            record.ErrorMessage = ex.Message;
            record.StatusDetail = "批量视频素材准备未完成";
            record.CompletedAt = DateTimeOffset.Now;
            bootstrap.Context.Owner.vm.RecordFailedJob(record);
        }
        /// <summary>
        /// Registers the record, then imports its assets, checking for cancellation and for context
        /// changes before and after each stage, so a switch that happens mid-import stops the run
        /// before the next step.
        /// </summary>
        public void Import()
        {
            bootstrap.Context.Operation.Token.ThrowIfCancellationRequested();
            bootstrap.Context.Validate();
            // RegisterClientShootPreparing runs synchronously on the UI thread, so the record
            // exists before assets are imported into it.
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() => bootstrap.Context.Owner.vm.RegisterClientShootPreparing(record!));
            bootstrap.Context.Validate();
            // The optional checkpoint hook is awaited synchronously, so Import blocks its calling
            // thread until the hook completes or throws.
            var checkpoint = bootstrap.Context.Owner.CreationVideoBatchImportCheckpoint;
            if (checkpoint != null)
                checkpoint(bootstrap.Context.Operation.Token).GetAwaiter().GetResult();
            // Self-directed records import from their own work directory. Other records import the
            // item's image paths and reference video, subject to the frozen duration limit and
            // appearance, with timestamp repair turned off.
            if (record!.IsSelfDirectedVideo)
                SelfDirectedVideo.ImportAssets(record, record.WorkDirectory);
            else
                AIVideoStudio.App.Services.JobStore.ImportAssets(record, pair.Unit.Paths, pair.VideoPath, null, bootstrap.MaxVideoSeconds, bootstrap.Frozen.Appearance,
                        timestampRepairMode: VideoTimestampRepairMode.None);
            bootstrap.Context.Validate();
            bootstrap.Context.Operation.Token.ThrowIfCancellationRequested();
        }
    }
    /// <summary>
    /// Chooses one reference video for a single item, or for every selected item not yet submitted
    /// when item is null. The video is probed, checked against the duration limit and, when needed,
    /// prepared into a copy before being assigned. The caller's owns check and a snapshot of the
    /// roster are compared again after each await, and the method returns quietly if either the
    /// roster or the mode has changed.
    /// </summary>
    private async Task PickVideoBatchReferenceAsync(PhotoBatchSelection? item, string? suppliedPath, CancellationToken token, Func<bool> owns)
    {
        var c = vm.Composer;
        if (!c.IsVideoBatch)
            return;
        // Starting a new selection cancels any earlier one that is still running; the new token is
        // linked to the caller's token.
        batchReferenceSelection?.Cancel();
        var selection = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            batchReferenceSelection = selection;
            CancellationToken selectionCancellation = selection.Token;
            bool homepageFreestyle = c.IsSelfDirectedVideo;
            var roster = c.VideoBatchItems.ToArray();
            PhotoBatchSelection[] targets = item is null
                ? roster.Where(x => x.IsSelected && !x.Submitted).ToArray()
                : roster.Where(x => ReferenceEquals(x, item)).ToArray();
            // The tracker catches add or remove events that happen while the picker is open, even
            // when the roster later compares equal again.
            bool collectionChanged = false;
            NotifyCollectionChangedEventHandler tracker = (_, _) => collectionChanged = true;
            c.VideoBatchItems.CollectionChanged += tracker;
            try
            {
                var path = suppliedPath ?? (CreationVideoPicker is null
                    ? await picker.PickVideoAsync().WaitAsync(selectionCancellation)
                    : await CreationVideoPicker().WaitAsync(selectionCancellation));
                selectionCancellation.ThrowIfCancellationRequested();
                // The non-short-circuit | evaluates owns() even when collectionChanged is true. A
                // null path means the user closed the picker without choosing a file.
                if (!owns() | collectionChanged || !c.IsVideoBatch || c.IsSelfDirectedVideo != homepageFreestyle
                    || path == null || !roster.SequenceEqual(c.VideoBatchItems))
                    return;
                // Existing references are cleared before probing, so the targets show no reference
                // while the new file is checked.
                foreach (var target in targets.Where(x => !x.Submitted))
                    c.SetVideoBatchReference(target, null);
                // Probing runs on the thread pool; a zero or negative duration, width or height
                // means the file cannot be used.
                var info = await Task.Run(() => MediaProbe.Probe(path), selectionCancellation);
                selectionCancellation.ThrowIfCancellationRequested();
                if (!owns() | collectionChanged || !c.IsVideoBatch || c.IsSelfDirectedVideo != homepageFreestyle || !roster.SequenceEqual(c.VideoBatchItems)) return;
                if (info.DurationSeconds <= 0 || info.Width <= 0 || info.Height <= 0)
                    throw new InvalidOperationException("参考视频无法读取，请重新选择。");
                const double officialSeconds = 15;
                // The homepage free reference is not clipped.
                var maxVideoSeconds = ActiveInputLimits.VideoMaxSeconds > 0 ? ActiveInputLimits.VideoMaxSeconds : officialSeconds;
                // The limit is the smaller of 15 seconds and the active input limit, with 15 used
                // when the active limit is not positive. Example: a 20 s clip with a 10 s limit
                // passes 20 > 10.01, so the trim prompt is shown; the 0.01 tolerance lets a 10.005
                // s clip through.
                var durationLimit = Math.Min(officialSeconds, maxVideoSeconds);
                if (!homepageFreestyle && info.DurationSeconds > durationLimit + 0.01)
                {
                    var prompt = new ReferenceVideoTrimPrompt(Path.GetFileName(path), info.DurationSeconds, durationLimit);
                    var confirm = c.ReferenceVideoTrimPromptRequested;
                    // Trimming needs a confirmation handler; with no handler, or if the user
                    // declines, the selection is abandoned.
                    if (confirm is null || !await confirm(prompt).WaitAsync(selectionCancellation)) return;
                    if (!owns() | collectionChanged || c.IsSelfDirectedVideo != homepageFreestyle
                        || !roster.SequenceEqual(c.VideoBatchItems)) return;
                }
                PreparedReferenceVideo? selectedPrepared = null;
                // Non-freestyle videos are always prepared. Freestyle videos are prepared only
                // when they are .webm, and with a duration limit of 0 passed in.
                if (!homepageFreestyle || Path.GetExtension(path).Equals(".webm", StringComparison.OrdinalIgnoreCase))
                {
                    var durationLimitValue = homepageFreestyle ? 0 : durationLimit;
                    selectedPrepared = await Task.Run(() => ReferenceVideoPreparation.PrepareAsync(
                        path, Path.Combine(AppPaths.RootDirectory, "selected-batch-reference-videos"),
                        durationLimitValue, VideoTimestampRepairMode.None, Logger.Write, selectionCancellation),
                        selectionCancellation);
                    // If the selection was cancelled or the state changed during preparation, the
                    // prepared copy's directory is deleted; IOException is ignored so a failed
                    // delete does not hide the return.
                    if ((selectionCancellation.IsCancellationRequested || !owns()) | collectionChanged || c.IsSelfDirectedVideo != homepageFreestyle
                        || !roster.SequenceEqual(c.VideoBatchItems))
                    {
                        try { Directory.Delete(Path.GetDirectoryName(selectedPrepared.Path)!, true); } catch (IOException) { }
                        return;
                    }
                    // Prepared results are keyed by their output path, and that path is what gets
                    // assigned as the reference.
                    preparedBatchVideos[selectedPrepared.Path] = selectedPrepared;
                    path = selectedPrepared.Path;
                }
                foreach (var target in targets.Where(x => !x.Submitted))
                    c.SetVideoBatchReference(target, path);
                vm.StatusBar = item is null ? "已为勾选搭配设置同一参考视频。" : $"已为 {item.Name} 选择参考视频。";
            }
            finally
            {
                c.VideoBatchItems.CollectionChanged -= tracker;
                // Only the selection that is still current clears the shared field; a newer
                // selection that replaced it keeps its own.
                if (ReferenceEquals(batchReferenceSelection, selection))
                    batchReferenceSelection = null;
            }
        }
        finally
        {
            selection.Dispose();
        }
    }

    /// <summary>
    /// Builds the reference-video area for one batch item: a drop target, a native player created
    /// lazily, a play/pause button and a button that opens the picker again. The player exists only
    /// while the row is in the visual tree, at least partly inside its ScrollViewer's viewport, and
    /// tied to the session and epoch captured when the row was built. In every other case it is
    /// disposed.
    /// </summary>
    private Control CreateVideoBatchReferencePreview(PhotoBatchSelection item)
    {
        var c = vm.Composer;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,auto") };
        // A 120 × 90 drop surface takes a video file as this outfit's reference.
        var drop = new Border { Width = 120, Height = 90, Background = Brush.Parse("#1F232C"), CornerRadius = new CornerRadius(8) };
        // Dropping a video passes the first dropped path with the row and item to the reference
        // picker; messages from the drop behavior go to the status bar.
        FileInputBehavior.Attach(drop, FileInputKind.Video, async paths => await PickVideoBatchReferenceAsync(row, item, paths[0]), message => vm.StatusBar = message);
        var preview = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Children =
        {
            drop,
        } };
        var session = PhotoBatchSession();
        long epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        bool playing = false;
        MacMediaPlayer? player = null;
        ContentControl playerHost = new();
        bool detached = false;
        Button play;
        // Calls the picker with no supplied path, so the file dialog opens. The button stays
        // hidden, and Update enables it only while a preview is active.
        Button enlarge = new() { Content = "放大", MinHeight = 26, Padding = new Thickness(9, 0), IsEnabled = false,
            IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left,
            Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => PickVideoBatchReferenceAsync(row, item, null)) };

        void ClearReference()
        {
            if (!c.IsSubmitting)
                c.SetVideoBatchReference(item, null);
        }

        bool ContextCurrent() => !c.IsSubmitting && c.VideoBatchItems.Contains(item)
            && session == PhotoBatchSession() && epoch == Interlocked.Read(ref photoBatchSessionEpoch);

        object PreviewKey() => (session, epoch, item);

        // Stops playback and tears down the player. It is removed from videoBatchPlayers before
        // disposal, and the host is emptied so the next Update builds a fresh one.
        void DisableCurrentPlayback()
        {
            playing = false;
            if (item.ReferencePreviewAction == "暂停")
                item.SetReferencePreviewPlaying(false);
            if (player is null)
                return;
            MacMediaPlayer disposing = player;
            player = null;
            videoBatchPlayers.Remove(disposing);
            disposing.Dispose();
            playerHost.Content = null;
        }

        // Brings the preview in line with the item and row state: it creates or reuses the player,
        // switches its source when needed and sets the buttons. It is called for property changes,
        // settings changes and attaching.
        void Update()
        {
            if (detached)
                return;
            // Only items that still need a reference and are not submitted get a preview source.
            var source = item.VideoReferenceRequired && !item.Submitted ? item.ReferenceVideoPath : null;
            var scope = row.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
            var rowTop = scope is null ? (Point?)null
                : row.TranslatePoint(default, scope);
            // The row counts as addressable when it is visible, rooted and overlaps the viewport
            // vertically. Example: a top at -50 with a height of 40 gives -10, not above 0, so it
            // is off-screen. A row with no ScrollViewer ancestor has a null top and is never
            // addressable.
            bool scopeAddressable = row.IsEffectivelyVisible && row.GetVisualRoot() != null
                && rowTop is Point y
                && y.Y + row.Bounds.Height > 0
                && y.Y < scope!.Bounds.Height;
            bool current = !photoBatchWindowClosed && session == PhotoBatchSession()
                && epoch == Interlocked.Read(ref photoBatchSessionEpoch);
            if (!current || !scopeAddressable || source == null)
            {
                DisableCurrentPlayback();
                play.IsEnabled = enlarge.IsEnabled = false;
                return;
            }

            // The player is 160 × 130 and registered in videoBatchPlayers. Its StateChanged
            // handler reads the captured player variable, so events that arrive after
            // DisableCurrentPlayback sets it to null are ignored.
            if (player == null)
            {
                player = new MacMediaPlayer { Name = "VideoBatchNativePlayer", ShowTransportControls = false, Height = 130,
                    MinHeight = 0,
                    Width = 160 };
                videoBatchPlayers.Add(player);
                playerHost.Content = player;
                player.StateChanged += (_, _) =>
                {
                    if (player == null)
                        return;
                    play.IsEnabled = player.Ready;
                    playing = player.IsPlaying;
                    item.SetReferencePreviewPlaying(playing);
                    play.Content = item.ReferencePreviewAction;
                };
            }

            // Changing the source resets the playing state first, so the button does not offer
            // Pause for a clip that has not started.
            if (player.CurrentSource != source)
            {
                playing = false;
                if (item.ReferencePreviewAction == "暂停")
                    item.SetReferencePreviewPlaying(false);
                player.SetSource(source);
            }
            play.Content = item.ReferencePreviewAction;
            play.IsEnabled = player.Ready;
            enlarge.IsEnabled = true;
        }

        void NativeStateChanged(object? _, EventArgs __)
        {
            if (player == null)
                return;
            play.IsEnabled = player.Ready;
            playing = player.IsPlaying;
            item.SetReferencePreviewPlaying(playing);
            play.Content = item.ReferencePreviewAction;
        }

        play = new Button { IsEnabled = false };
        preview.Children.Add(playerHost);
        preview.Children.Add(play);
        preview.Children.Add(enlarge);
        row.Children.Add(preview);
        // Clicks are ignored until the player reports Ready. PauseVideoBatchPlayers is called
        // before Play, so this player starts after that call returns.
        play.Click += (_, _) =>
        {
            if (player == null || !player.Ready)
                return;
            if (playing)
            {
                player.Pause();
                playing = false;
                item.SetReferencePreviewPlaying(false);
            }
            else
            {
                PauseVideoBatchPlayers();
                player.Play();
                playing = true;
                item.SetReferencePreviewPlaying(true);
            }
            play.Content = item.ReferencePreviewAction;
        };
        // Only the four properties that affect the preview trigger Update. When the action label
        // turns back to the play label, the local playing flag is cleared to match.
        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName is nameof(AIVideoStudio.App.ViewModels.PhotoBatchSelection.ReferenceVideoPath)
                or nameof(AIVideoStudio.App.ViewModels.PhotoBatchSelection.VideoReferenceRequired)
                or nameof(AIVideoStudio.App.ViewModels.PhotoBatchSelection.Submitted)
                or nameof(AIVideoStudio.App.ViewModels.PhotoBatchSelection.ReferencePreviewAction))
            {
                if (e.PropertyName == nameof(AIVideoStudio.App.ViewModels.PhotoBatchSelection.ReferencePreviewAction) && item.ReferencePreviewAction == "播放")
                    playing = false;
                Update();
            }
        };
        // Settings events can be raised from any thread, so Update is posted to the UI thread when
        // called off it.
        Action updateFromSettings = () =>
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(Update);
                return;
            }
            Update();
        };
        // Rows narrower than 340 switch to one column and move the preview to grid row 1; wider
        // rows put the preview in a 160-wide second column.
        row.SizeChanged += (_, _) =>
        {
            bool stacked = row.Bounds.Width < 340;
            row.ColumnDefinitions = new ColumnDefinitions(stacked ? "*" : "*,160");
            Grid.SetColumn(preview, stacked ? 0 : 1);
            Grid.SetRow(preview, stacked ? 1 : 0);
        };
        // Detaching unsubscribes both handlers and frees the player; the flag makes any pending
        // Update return without rebuilding it.
        row.DetachedFromVisualTree += (_, _) =>
        {
            detached = true;
            AIVideoStudio.App.Services.SettingsChanged -= updateFromSettings;
            item.PropertyChanged -= changed;
            DisableCurrentPlayback();
        };
        // Handlers are re-added only after a detach, because the first subscription happens below;
        // this avoids subscribing twice on the first attach.
        row.AttachedToVisualTree += (_, _) =>
        {
            if (!detached)
                return;
            detached = false;
            AIVideoStudio.App.Services.SettingsChanged += updateFromSettings;
            item.PropertyChanged += changed;
            Update();
        };
        AIVideoStudio.App.Services.SettingsChanged += updateFromSettings;
        item.PropertyChanged += changed;
        Update();
        return row;
    }
    /// <summary>
    /// Shows a modal dialog that closes with Cancel once the batch operation is cancelled or the
    /// check delegate throws OperationCanceledException. The check runs every 250 ms while the
    /// dialog is open. Any other exception from the check is not caught here.
    /// </summary>
    private async Task<AppDialogResult> ShowCloseableDialogAsync(Window dialog, Action check)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        void Check()
        {
            try
            {
                check();
            }
            catch (OperationCanceledException)
            {
                dialog.Close(AppDialogResult.Cancel);
            }
        }
        void PostCancel()
        {
            // Post only if the native window still exists so a child that closes
            // itself never receives a second close attempt.
            Dispatcher.UIThread.Post(() =>
            {
                if (dialog.IsVisible)
                    dialog.Close(AppDialogResult.Cancel);
            });
        }
        // The timer starts only once the dialog has opened, and stops when it starts closing and
        // again when ShowDialog returns.
        timer.Tick += (_, _) => Check();
        dialog.Opened += (_, _) => timer.Start();
        dialog.Closing += (_, _) => timer.Stop();
        // Register runs PostCancel at once if the token is already cancelled, so a dialog opened
        // after cancellation is closed as soon as the UI thread processes the post.
        _ = photoBatchOperation!.Token.Register(PostCancel);
        try
        {
            return await dialog.ShowDialog<AppDialogResult>(this);
        }
        finally { timer.Stop(); }
    }
}
