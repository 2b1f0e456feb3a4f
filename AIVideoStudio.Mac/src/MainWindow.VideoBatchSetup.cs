/*
 * Builds part of the main window's creation screens: the style studio page for one-shot image
 * jobs, a per-user record of the last studio shot, and the video batch setup that lists outfit
 * folders and their reference videos. The studio page assembles its layout grid and hands the
 * style list to a StyleStudioBrowser, whose handlers hang off the root's visual-tree, key and
 * button events. Video batch state is shared by InitializeVideoBatch, VideoBatchSettingsChanged
 * and CloseVideoBatch. That state is the pricing snapshot, the provider epoch, the
 * videoBatchOperation source, and the players and windows. Directory and reference picks run
 * through VideoOwnedAsync, which supplies an owns check and a token that each step re-checks after
 * awaiting.
 */
using System.Buffers;
using System.Threading;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private void WireReferenceVideoPreparation(Control owner)
    {
        // This build re-checks (prepares) the selected reference video whenever the video mode
        // changes, while the control is attached: WatchSelectedVideoTimestamp (MainWindow.StyleStudioBrowser.cs);
        // the preparing state shows through the composer's readiness message.
        WatchSelectedVideoTimestamp(owner, vm.Composer);
    }

    private async Task SelectCreationReferenceAsync(string path, Func<bool> owns, CancellationToken token)
    {
        // This build's selection on this composer (as the left-out MainWindow.ClientBoardEntries.cs
        // ActivateSelectedReferenceVideoForSubmitAsync does it): set the video, prepare and check
        // it, then list it. A cancelled selection that the user has since moved away from is
        // cleared (ClearStaleReferenceVideo, MainWindow.StyleStudioBrowser.cs).
        if (!owns()) return;
        // Bumping referenceSelectionVersion marks this as the newest selection. The captured
        // version, with the session, epoch and generation, is handed to ClearStaleReferenceVideo
        // so it knows which selection it belongs to.
        var c = vm.Composer; var version = ++referenceSelectionVersion;
        c.SetVideoPath(path);
        // The path is read back from c.Video rather than taken from the argument, so the clear
        // callback gets the path the composer actually holds. Interlocked.Read gives a whole
        // 64-bit read of counters other threads may change.
        var selected = c.Video.Path; var session = PhotoBatchSession(); var epoch = Interlocked.Read(ref photoBatchSessionEpoch); var generation = Interlocked.Read(ref creationOperationGeneration);
        // The using disposes the registration when the method returns, so cancelling the token
        // after a finished selection no longer clears anything. A token that is already cancelled
        // runs the callback at once.
        using var stale = token.Register(() => ClearStaleReferenceVideo(c, selected, version, generation, session, epoch));
        // Validation and listing are skipped when the timestamp check fails or ownership is lost
        // during the await.
        if (!await c.CheckSelectedVideoTimestampAsync(token, owns) || !owns()) return;
        c.ValidateSelectedReferenceVideo();
        // Only a video the composer has prepared gets listed; with no prepared video the path
        // stays set but nothing is added.
        if (c.CurrentPreparedVideo is { } video) c.EnsureReferenceVideo(video);
    }

    private static string StudioShotStateFile(string ownerKey)
    {
        // The folder name is the uppercase hex of the SHA-256 of the UTF-8 owner key, always 64
        // characters. Any key, whatever characters it holds, maps to one safe directory:
        // root/studio-state/<64 hex>/last-shot.json.
        return Path.Combine(AppPaths.RootDirectory, "studio-state", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(ownerKey))), "last-shot.json");
    }

    private void RememberStudioShot(AIVideoStudio.Core.Models.JobRecord record)
    {
        if (!AIVideoStudio.Core.Services.CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings)) return;
        var owner = vm.ClientBoardOwnerKey;
        // Only image jobs with an id that belong to the current board owner are recorded; anything
        // else returns silently.
        if (string.IsNullOrWhiteSpace(owner) || record.CloudOwnerKey != owner || record.TaskKind != AIVideoStudio.Core.Models.JobTaskKind.Image || string.IsNullOrWhiteSpace(record.Id)) return;
        // The GUID in "N" form makes the temp name unique, so two writes never share a temp file.
        var path = StudioShotStateFile(owner); var temp = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try {
            // If the stored jobId already equals this job, nothing is written. Unparseable JSON is
            // ignored, so a damaged file gets overwritten. An early return still runs the finally.
            if (File.Exists(path)) { try { using var doc = JsonDocument.Parse(File.ReadAllText(path)); if (doc.RootElement.TryGetProperty("jobId", out var old) && old.ValueKind == JsonValueKind.String && old.GetString() == record.Id) return; } catch (JsonException) { } }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a temp file and then moving it over the target with overwrite replaces the
            // old record in one step instead of leaving a half-written file at the real path.
            File.WriteAllText(temp, JsonSerializer.Serialize(new { jobId = record.Id })); File.Move(temp, path, true);
        } catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("风格拍摄场：保存上次任务失败：" + ex.Message); }
        finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch { } } }
    }
    /// <summary>
    /// Returns the job of the last recorded studio shot only if it is still in vm.Jobs, is an image
    /// task and has the same owner; any exception is logged and yields null.
    /// </summary>
    private AIVideoStudio.App.ViewModels.JobItemViewModel? RestoreStudioShot()
    {
        if (!AIVideoStudio.Core.Services.CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings)) return null;
        var principal = vm.ClientBoardOwnerKey; if (string.IsNullOrWhiteSpace(principal)) return null;
        try { var path = StudioShotStateFile(principal); if (!File.Exists(path)) return null;
          using var doc = JsonDocument.Parse(File.ReadAllText(path)); if (!doc.RootElement.TryGetProperty("jobId", out var id) || id.ValueKind != JsonValueKind.String) return null;
          var job = vm.Jobs.FirstOrDefault(x => x.Id == id.GetString() && x.IsImageTask && x.Record.CloudOwnerKey == principal); if (job == null) return null;
          // Images are restored only into an empty composer, so a user's current picks are never
          // replaced.
          if (vm.Composer.AllImagePaths.Count == 0) {
              var restored = ClientShootTargetRecovery.Resolve(job.Record, vm.Jobs.Select(x => x.Record), principal, 6, 4);
              // The target kind is restored only when at least one recovered path was accepted.
              if (restored.Paths.Count > 0 && vm.Composer.SetImagePathsDetailed(restored.Paths).Accepted > 0) vm.Composer.RestoreTargetKind(restored.CompleteOutfit, restored.LookBoard);
          }
          return job;
        } catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("风格拍摄场：恢复上次任务失败：" + ex.Message); return null; }
    }

    private Control StyleStudioPage()
    {
        // Opening the page forces the composer into single-image capture: image task, capture mode
        // 0, an emptied photo batch and pose replication off.
        var c = vm.Composer; c.TaskKind = JobTaskKind.Image; c.PhotoCaptureModeIndex = 0; c.ClearPhotoBatch(); c.ImageReplicatePose = false;
        // A stored aspect index of 0 is replaced by 2; any other choice is kept.
        if (c.ImageAspectRatioIndex == 0) c.ImageAspectRatioIndex = 2;
        var studio = new QuickStudioSession(this);
        var root = new Grid { Name = "StyleStudioPageLayout", RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"), RowSpacing = 14 };
        var head = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 16 };
        var stageBar = SharedStageBar("StyleStudioStageBar", Text("1 选素材  ›  2 选风格  ›  3 确认拍摄", 12, "#B7A6F9"), null);
        var subtitle = Text("一张图，一个风格，一次快门。", 13, "#B2B9C9");
        var titleColumn = Column(Text("风格拍摄场", 26, "#F2F3F5"), subtitle, stageBar);
        titleColumn.Spacing = 5;
        head.Children.Add(titleColumn);
        var advanced = Button("高级模式", () => Navigate("拍照片"));
        advanced.Name = "StyleStudioAdvanced"; advanced.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(advanced, 1); head.Children.Add(advanced);
        root.Children.Add(head);
        var status = Text("正在加载风格…", 11, "#B2B9C9"); status.Name = "StyleStudioStatus";
        var count = Text("", 11, "#B2B9C9"); count.Name = "StyleStudioStyleCount"; count.VerticalAlignment = VerticalAlignment.Center;
        var cards = new WrapPanel { Name = "StyleStudioCards", ItemWidth = 122, ItemHeight = 270, ItemSpacing = 8, LineSpacing = 10 };
        var cardScroll = new ScrollViewer { Name = "StyleStudioCardsScroll", Content = cards, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // The style list's loading, paging, cards and info dialog are this page's closure,
        // StyleStudioBrowser (MainWindow.StyleStudioBrowser.cs, MainWindow.StyleStudioLoading.cs, MainWindow.StyleCardInfo.cs).
        var browser = new StyleStudioBrowser { window = this, studio = studio, composer = c, cards = cards, status = status, count = count };
        var byKey = browser.cardsByKey;
        const double cardWidth = 122, gap = 8;
        // Columns = floor((width − 12 + gap) / (cardWidth + gap)), at least 1; the card width then
        // shares the width minus the gaps, clamped to 112–137. At 400 px: floor(396/130) = 3
        // columns, (400 − 16)/3 = 128. At 0 px before layout: one column, clamped to 112.
        void LayoutCards() { var columns = Math.Max(1, (int)Math.Floor((Math.Max(0, cardScroll.Bounds.Width - 12) + gap) / (cardWidth + gap))); cards.ItemWidth = Math.Max(112, Math.Min(137, (cardScroll.Bounds.Width - gap * Math.Max(0, columns - 1)) / columns)); }
        cardScroll.SizeChanged += (_, _) => LayoutCards();
        // The quick workspace follows its own size (MainWindow.QuickStyleWorkspace.cs viewport.SizeChanged).
        root.SizeChanged += (_, _) => LayoutCards();
        // Caps the browser's preview work at three simultaneous holders of this gate.
        browser.previewGate = new SemaphoreSlim(3);
        var header = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto"), ColumnSpacing = 8 };
        header.Children.Add(Text("风格", 15, "#F2F3F5"));
        Grid.SetColumn(count, 1); header.Children.Add(count);
        // The button's own action does nothing; the real handler is attached to Click further
        // down, as for the more button.
        var refresh = Button("", () => Task.CompletedTask);
        refresh.Name = "StyleStudioRefresh"; refresh.Content = OutlineIcon("刷新余额"); refresh.Width = 30; refresh.Height = 30; refresh.MinWidth = 30; refresh.Padding = new Thickness(6);
        Avalonia.Automation.AutomationProperties.SetName(refresh, "刷新风格"); ToolTip.SetTip(refresh, "刷新风格");
        Grid.SetColumn(refresh, 2); header.Children.Add(refresh); browser.refresh = refresh;
        var more = Button("更多", () => Task.CompletedTask);
        // Starts hidden; the browser decides when more styles can be loaded.
        more.Name = "StyleStudioLoadMore"; more.HorizontalAlignment = HorizontalAlignment.Stretch; more.IsVisible = false; browser.more = more;
        var openLibrary = Button("风格库", () => Navigate("风格库"));
        openLibrary.Name = "StyleStudioOpenLibrary"; openLibrary.HorizontalAlignment = HorizontalAlignment.Stretch;
        var panelGrid = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,Auto"), RowSpacing = 8 };
        panelGrid.Children.Add(header); Grid.SetRow(status, 1); panelGrid.Children.Add(status);
        Grid.SetRow(cardScroll, 2); panelGrid.Children.Add(cardScroll);
        var commandGrid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,*"), ColumnSpacing = 6 };
        ToolTip.SetTip(more, "加载更多风格"); ToolTip.SetTip(openLibrary, "打开完整风格库"); more.MinWidth = openLibrary.MinWidth = 0;
        more.Padding = openLibrary.Padding = new Thickness(6);
        commandGrid.Children.Add(more); Grid.SetColumn(openLibrary, 1); commandGrid.Children.Add(openLibrary);
        Grid.SetRow(commandGrid, 3); panelGrid.Children.Add(commandGrid);
        var panel = new Border { Name = "StyleStudioStylePanel", Padding = new Thickness(14), Background = Avalonia.Media.Brush.Parse("#1F232C"), BorderBrush = Avalonia.Media.Brush.Parse("#343A48"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = panelGrid };
        var backgroundChoice = Button("选背景", () => PickPhotoBackgroundsAsync(root));
        backgroundChoice.Name = "StyleStudioBackgroundsOpen"; backgroundChoice.MinWidth = 0; backgroundChoice.Padding = new Thickness(6); backgroundChoice.FontSize = 12;
        // The command grid is widened to three columns after it was built, so the background
        // button takes the third.
        commandGrid.ColumnDefinitions = ColumnDefinitions.Parse("*,*,*"); Grid.SetColumn(backgroundChoice, 2); commandGrid.Children.Add(backgroundChoice);
        // The workspace shows the card of the applied style, if it is still listed.
        StyleStudioCard? Data() => studio.StyleKey is { } key && byKey.TryGetValue(key, out var entry) ? entry.Card : null;
        // Data is passed as a function, so the workspace gets the current card each time it asks
        // rather than a fixed one.
        var photoStage = CreationQuickStyleWorkspace(panel, studio, Data);
        Grid.SetRow(photoStage, 1); root.Children.Add(photoStage);
        var footer = CreationQuickFooter(studio); Grid.SetRow(footer, 2); root.Children.Add(footer);
        // Escape leaves for the advanced page only while the session is editable and not while
        // typing in a text or numeric box. Bubble routing lets inner controls see the key first.
        root.AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Avalonia.Input.Key.Escape && e.Source is not (TextBox or NumericUpDown) && studio.Editable) Navigate("拍照片"); }, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Refresh/more and the cards follow the session (UpdateControls); the list loads on attach
        // and the session ends on detach; Command+Enter shoots.
        studio.Changed += browser.UpdateControls;
        refresh.Click += browser.OnRefreshClicked;
        more.Click += browser.OnMoreClicked;
        root.AttachedToVisualTree += browser.OnAttachedToVisualTree;
        root.DetachedFromVisualTree += browser.OnDetachedFromVisualTree;
        root.KeyDown += browser.OnKeyDown;
        // One initial call puts the controls in step with the session before any Changed event
        // fires.
        browser.UpdateControls();
        return root;
    }
    public Func<Task<string?>>? CreationVideoPicker { get; set; }
    public Func<CancellationToken, Task>? CreationVideoBatchImportCheckpoint { get; set; }
    /// <summary>
    /// These four settings together decide the batch price; VideoBatchSettingsChanged compares them
    /// field by field.
    /// </summary>
    private static (string Provider, string Model, string Resolution, string Analysis) VideoBatchPricing()
    {
        var s = AIVideoStudio.App.Services.Settings;
        return (s.ActiveProviderId, AIVideoStudio.App.Services.ResolveModelId(s.ActiveProviderId), s.DefaultVideoResolution, s.AnalysisOptionId);
    }

    private void CancelVideoBatchPreparation()
    {
        // A null source does nothing, and an already disposed one is ignored, so cancelling can be
        // called any number of times.
        try { videoBatchOperation?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private void InitializeVideoBatch()
    {
        videoBatchPricing = VideoBatchPricing();
        // Kept in a field so CloseVideoBatch can tell by reference whether the composer still
        // holds this window's callback.
        videoBatchCallback = SubmitVideoBatchScreenAsync;
        vm.Composer.VideoBatchSubmitRequested = videoBatchCallback;
    }

    private void VideoBatchSettingsChanged()
    {
        var current = VideoBatchPricing();
        // A change in any one of the four values refreshes the snapshot, bumps the provider epoch
        // and cancels pending preparation.
        if (videoBatchPricing.Provider != current.Provider || videoBatchPricing.Model != current.Model ||
            videoBatchPricing.Resolution != current.Resolution || videoBatchPricing.Analysis != current.Analysis)
        {
            videoBatchPricing = VideoBatchPricing();
            // Interlocked keeps the epoch increment whole for readers on other threads.
            Interlocked.Increment(ref videoBatchProviderEpoch);
            CancelVideoBatchPreparation();
        }
        var session = PhotoBatchSession();
        // Independently of pricing, preparation is cancelled when the current photo batch session
        // differs from the stored one.
        if (photoBatchSession != session)
            CancelVideoBatchPreparation();
    }

    private void CloseVideoBatch()
    {
        CancelVideoBatchPreparation();
        // A callback installed by someone else is left in place; only this window's own is
        // cleared.
        if (vm.Composer.VideoBatchSubmitRequested == videoBatchCallback) vm.Composer.VideoBatchSubmitRequested = null;
        // ToArray snapshots the collections, so disposing or closing can't disturb the
        // enumeration.
        foreach (var player in videoBatchPlayers.ToArray()) player.Dispose();
        videoBatchPlayers.Clear();
        foreach (var window in videoBatchWindows.ToArray()) window.Close();
    }

    private Control VideoSourceEntry(Control owner)
    {
        // The button's action is empty; clicking opens the flyout attached below.
        var folder = Button("导入素材", () => { });
        folder.Name = "VideoSourceAddButton";
        var pictures = new MenuItem { Header = "选择照片", Name = "VideoPickPhotos" };
        // Picked photos go to the video's sources (this build's VideoChooseImagesAsync, MainWindow.VideoFooter.cs).
        pictures.Click += async (_, __) => await VideoChooseImagesAsync(owner);
        var directory = new MenuItem { Header = "选择目录（批量）", Name = "VideoPickDirectory" };
        directory.Click += async (_, __) => await PickVideoDirectoryAsync(owner);
        var menu = new MenuFlyout { ItemsSource = new[] { pictures, directory } }; folder.Flyout = menu;
        // A dropped folder is listed as a batch; dropped images go to the video's sources
        // (VideoApplyImagesAsync, MainWindow.VideoFooter.cs). Another build's drop handler (reference-video
        // groups, ClientDirectoryDrop, SetReferenceVideo) is cut.
        FileInputBehavior.Attach(folder, FileInputKind.Image | FileInputKind.Folder, files =>
            files.Count == 1 && Directory.Exists(files[0]) ? PickVideoDirectoryAsync(owner, files[0])
            : VideoOwnedAsync(owner, (owns, token) => VideoApplyImagesAsync(files, false, owns, token)),
            message => vm.StatusBar = message, () => vm.Composer.IsVideoSingle && !videoDirectoryPicking, () => PhotoBatchSession(), false, true);
        // Sync shows the button only in single-video mode, and sets IsVisible only when it
        // actually changes.
        void Sync()
        {
            var hide = vm.Composer.IsVideoSingle;
            if (folder.IsVisible != hide) folder.IsVisible = hide;
        }
        PropertyChangedEventHandler changed = (_, e) =>
        {
            // Only mode changes matter here; provider, model, resolution and analysis changes come
            // through the settings (MainWindow.SessionChanges.cs SettingsChanged). Any other property is ignored.
            if (e.PropertyName is not nameof(ComposerViewModel.IsVideoSingle)) return;
            VideoBatchSettingsChanged(); Sync();
        };
        vm.Composer.PropertyChanged += changed;
        // Unsubscribing on detach stops the composer from keeping this handler alive after the
        // owner leaves the tree.
        owner.DetachedFromVisualTree += (_, __) => vm.Composer.PropertyChanged -= changed;
        Sync();
        return folder;
    }

    private Task PickVideoDirectoryAsync(Control owner, string? suppliedDirectory = null)
    {
        return VideoOwnedAsync(owner, async (owns, token) =>
        {
            // Ignored outside single-video mode or while a pick is already running. The flag is
            // reset in finally, even on cancel or error.
            var c = vm.Composer; if (!c.IsVideoSingle || videoDirectoryPicking) return;
            videoDirectoryPicking = true;
            try
            {
                // A supplied directory, from a drop, skips the picker; otherwise the override
                // picker or the platform one is used. WaitAsync lets the token abandon the wait.
                var directory = suppliedDirectory ?? await (CreationDirectoryPicker ?? picker.PickFolderAsync)().WaitAsync(token);
                if (!owns() || directory == null) return;
                // The scan runs on the thread pool and takes no token itself, so cancellation is
                // checked before and after it.
                var units = await Task.Run(() => { token.ThrowIfCancellationRequested(); var value = AIVideoStudio.Core.Batch.PhotoBatchDirectory.Scan(directory, false); token.ThrowIfCancellationRequested(); return value; }, token);
                if (!owns()) return;
                // An empty scan throws instead of listing an empty batch.
                if (units.Count == 0) throw new InvalidOperationException("没有子文件夹，请按每套一个文件夹整理图片。");
                c.SetVideoBatch(units); vm.StatusBar = $"已列出 {units.Count} 套搭配，请选择每套参考视频并核对费用。";
            }
            finally { videoDirectoryPicking = false; }
        });
    }

    private Task PickVideoBatchReferenceAsync(Control owner, PhotoBatchSelection? item, string? suppliedPath = null)
    {
        // A null item sets one reference video for every checked outfit.
        return VideoOwnedAsync(owner, (owns, token) => PickVideoBatchReferenceAsync(item, suppliedPath, token, owns));
    }

    private void PauseVideoBatchPlayers()
    {
        // Every player is paused, and each item whose preview action shows the pause label is
        // marked as not playing, so the labels match the paused players.
        foreach (var player in videoBatchPlayers) player.Pause();
        foreach (var item in vm.Composer.VideoBatchItems) if (item.ReferencePreviewAction == "暂停") item.SetReferencePreviewPlaying(false);
    }
}
