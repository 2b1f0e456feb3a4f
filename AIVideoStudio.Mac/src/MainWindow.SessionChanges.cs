/*
 * Builds and runs the main macOS window shell, and holds the shared state for its many workspaces.
 * The constructor lays out the sidebar, the page host, a status bar and a submission overlay. It
 * also wires the native menu, timers, view-model events and the close-time teardown, then
 * navigates to the starting route. Two handlers keep the window consistent when outside state
 * changes. A cloud session expiry clears the saved identity and offers a new sign-in. A settings
 * change invalidates the feature sessions, cancels creation work if the creation session moved,
 * and restores the retained product images and video before permissions and navigation are
 * rebuilt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.App.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using AIVideoStudio.Mac.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using JobComposerVm = AIVideoStudio.App.ViewModels.ComposerViewModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private readonly List<BuyerShowTemplate> buyerShowTemplates = [];
    private readonly CancellationTokenSource clientBoardWindowLifetime = new();
    private readonly Dictionary<string, (string Owner, long Sequence)> clientBoardOwners = [];
    private Window? clientBoardWindow;
    private readonly object catalogOwnershipLock = new();
    /// <summary>
    /// Three slots, so at most three batch thumbnails are produced at once; photoPreviewGate below
    /// applies the same cap to previews.
    /// </summary>
    private readonly SemaphoreSlim photoBatchThumbnailGate = new(3);
    private readonly HashSet<CancellationTokenSource> photoShootPreparations = [];
    private readonly SemaphoreSlim photoPreviewGate = new(3);
    private readonly HashSet<Task> photoPreviewWork = [];
    private readonly HashSet<Task> photoScreenWork = [];
    private CancellationTokenSource photoScreenLifetime = new();
    private readonly HashSet<Action> photoPreviewStops = [];
    private readonly HashSet<Action> photoPreviewStarts = [];
    private string quickStudioIdentity = "auto";
    private int quickStudioCount = 1;
    private string quickStudioFaceFingerprint = string.Empty;
    private string quickStudioConfirmedFaceFingerprint = string.Empty;
    private readonly Dictionary<string, PreparedReferenceVideo> preparedBatchVideos = new(StringComparer.Ordinal);
    private readonly HashSet<MacMediaPlayer> videoBatchPlayers = [];
    private readonly HashSet<Window> videoBatchWindows = [];
    private readonly Dictionary<string, SceneBillingAttempt> sceneBillingAttempts = [];
    private readonly Dictionary<string, TalkingWorkflowEditor.Attempt> talkingWorkflowAttempts = [];
    private string supplierImportScope = "";
    private string supplierImportLoginStamp = "";
    private CancellationTokenSource supplierImportLifetime = new();
    /// <summary>
    /// Guided-tour progress is kept in guided-tours.json under the application root directory.
    /// </summary>
    private readonly GuidedTourProgressStore guideStore = new(Path.Combine(AppPaths.RootDirectory, "guided-tours.json"));
    private GuidedTourDocument guideDocument = new();
    private readonly DispatcherTimer guideTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Holds one flag per rehearsal choice; the array has five entries.
    /// </summary>
    private bool[] guideRehearsalChoices = new bool[5];
    /// <summary>
    /// These are fields rather than direct calls, so the reveal action can be reassigned; both
    /// default to revealing the path in the macOS shell.
    /// </summary>
    private Action<string> revealHistoryDebugPackage = MacShell.Reveal;
    private Action<string> revealHistoryFile = MacShell.Reveal;
    private LongVideoWorkspaceViewModel longVideo = new();
    private string lvImageSignature = "";
    private string lvSegmentSignature = "";
    /// <summary>
    /// Column 0 is the fixed 232-pixel sidebar and column 1 the content; row 0 fills the window and
    /// the Auto row holds the status bar.
    /// </summary>
    private readonly Grid rootLayout = new() { Name = "MacShellLayout", ColumnDefinitions = new ColumnDefinitions("232,*"), RowDefinitions = new RowDefinitions("*,Auto") };
    private readonly DockPanel sidebar = new() { Margin = new Thickness(14, 32, 14, 16) };
    private readonly Grid sidebarHeader = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(8, 0, 0, 24) };
    private readonly ContentControl sidebarBrand = new();
    private readonly ContentControl page = new() { Name = "BusinessPageHost" };
    private readonly StackPanel sidebarFooter = new() { Name = "SidebarFooter", Spacing = 6 };
    private readonly ContentControl accountArea = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel navigation = new() { Spacing = 6, Margin = new Thickness(0, 0, 0, 24) };
    /// <summary>
    /// Ticks every 30 seconds; the constructor uses it to refresh the site-wide task list, but only
    /// while that route is shown.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Ticks every half second to drop expired submission feedback and the expired submission
    /// layer.
    /// </summary>
    private readonly DispatcherTimer submissionFeedbackTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Starting route; the constructor ends by navigating to it.
    /// </summary>
    private string route = "风格拍摄场";
    private Dictionary<string, string> managedPreviews = [];
    private readonly TextBlock notification = Text("", 13, "#F1706F");
    private CancellationTokenSource previewSession = new();
    /// <summary>
    /// Two slots, so at most two managed preview downloads run together.
    /// </summary>
    private readonly SemaphoreSlim previewSlots = new(2);
    private Dictionary<string, Task<string>> previewDownloads = [];
    private HashSet<ModelLibraryView> modelLibraryViews = [];
    private List<OotdAssetItem> ootdAssets = [];
    private List<OotdSceneCard> ootdScenes = [];
    private List<OotdPlan> ootdPlans = [];
    private string ootdSelectedAsset = "";
    private string ootdIdentityPath = "";
    private string ootdIdentityLabel = "未选择身份";
    private string ootdSceneDirectory = "";
    private string ootdTaskName = "";
    private int ootdDuration = 10;
    private int ootdLookCount = 5;
    private List<OotdSceneCard> ootdVideoRunCards = [];
    private HashSet<string> ootdVideoBaseline = new(StringComparer.OrdinalIgnoreCase);
    private List<OotdMusicPlanner.Track> ootdMusicTracks = [];
    private bool ootdMusicEnabled = true;
    private string ootdMusicTrackId = "";
    /// <summary>
    /// Initial and maximum count of one, so only one access check runs at a time.
    /// </summary>
    private readonly SemaphoreSlim qianchuanAccessGate = new(1, 1);
    private CancellationTokenSource settingsLifetime = new();
    /// <summary>
    /// Settable, like settingsOpenPath, so the settings page's open action can be swapped; the
    /// default uses the macOS shell.
    /// </summary>
    private Func<string, CancellationToken, Task<bool>> settingsOpen = MacShell.OpenAsync;
    private Action<string> settingsOpenPath = MacShell.Open;
    /// <summary>
    /// Reacts to composer changes in two steps: a real change of task kind, photo capture mode or
    /// video presentation starts a new creation operation generation, and a presentation change on
    /// the video route may rebuild the composer page.
    /// </summary>
    private void CreationOwnershipChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(JobComposerVm.TaskKind) or nameof(JobComposerVm.PhotoCaptureModeIndex) or nameof(JobComposerVm.VideoPresentationIndex))
        {
            // Compares against the stored tuple, so a PropertyChanged raised without a real value
            // change does not start a new generation.
            var current = (vm.Composer.TaskKind, vm.Composer.PhotoCaptureModeIndex, vm.Composer.VideoPresentationIndex);
            if (current.TaskKind != creationOwnershipMode.TaskKind || current.PhotoCaptureModeIndex != creationOwnershipMode.PhotoCaptureModeIndex || current.VideoPresentationIndex != creationOwnershipMode.VideoPresentationIndex)
            {
                creationOwnershipMode = current;
                // Interlocked because creationOperationGeneration is also bumped on settings
                // changes and on close.
                Interlocked.Increment(ref creationOperationGeneration);
            }
        }
        // The page rebuild applies only to presentation changes on 拍视频, and is skipped while a
        // navigation is in progress.
        if (e.PropertyName != nameof(JobComposerVm.VideoPresentationIndex) || route != "拍视频" || navigating) return;
        // The page is rebuilt only when live mode or script mode (presentation index 3) differs
        // from what the current page was built for. The rebuild is posted, and the route and
        // visibility are checked again when it runs.
        if (vm.Composer.IsLiveVideo != lastCreationLiveMode || (vm.Composer.VideoPresentationIndex == 3) != lastCreationScriptMode)
            Dispatcher.UIThread.Post(() => { if (route == "拍视频" && IsVisible) page.Content = ComposerPage(); });
    }
    public MainWindow()
    {
        // Both observed-session fields start from the current ModelSession value, so the first
        // comparison sees no change.
        observedGarmentSession = ModelSession;
        observedModelSession = ModelSession;
        base.Title = "冒泡AI";
        Width = 1440;
        Height = 900;
        MinWidth = 760;
        MinHeight = 640;
        Background = Surface("#14171B", "#181B20");
        Foreground = Brush.Parse("#F2F3F5");
        FontFamily = new FontFamily("PingFang SC, SF Pro Text");
        // The picker is created first because the view model takes it as a dependency.
        picker = new MacPicker(this);
        vm = new MainViewModel(new MacDispatcher(), picker);
        // Fire-and-forget; the returned task is discarded.
        _ = DetailBrandSettingsSync.SyncAsync();
        InitializePhotoBatch();
        InitializeVideoBatch();
        // Snapshot taken before subscribing, so the first real mode change is compared against the
        // values at construction.
        creationOwnershipMode = (vm.Composer.TaskKind, vm.Composer.PhotoCaptureModeIndex, vm.Composer.VideoPresentationIndex);
        vm.Composer.PropertyChanged += CreationOwnershipChanged;
        // The updater gets a busy test (a running job, a composer submission or a running batch),
        // a notification sink and a restart confirmation for when work has finished.
        updater = new MacUpdater(() => vm.IsRunning || vm.Composer.IsSubmitting || vm.Batch.IsRunning, SettingsUpdateNotification, () =>
            Confirm("更新已准备好", "当前任务已结束。是否现在退出并重启安装更新？"));
        vm.Composer.OverlayReferenceAudio = false;
        vm.Composer.EnableSubmissionFeedback = true;
        // Uses CreationVideoTrimConfirmation when one is set; when it is null, ?. yields null and
        // ?? falls back to the built-in dialog. With MaximumSeconds 15 and a 20.5-second clip, the
        // dialog asks whether to keep the first 15 seconds.
        vm.Composer.ReferenceVideoTrimPromptRequested = prompt => CreationVideoTrimConfirmation?.Invoke(prompt)
            ?? Confirm("参考视频超过上限", $"系统最长参考视频不能超过{prompt.MaximumSeconds:0.#}秒。\n{prompt.FileName} 当前 {prompt.DurationSeconds:0.##} 秒，是否截取前{prompt.MaximumSeconds:0.#}秒？原视频会保留。");
        vm.Batch.ImageShotsPerModel = AIVideoStudio.App.Services.Settings.DefaultImageGenerationCount;
        var brand = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, Margin = new Thickness(8, 0, 0, 28) };
        // The using block disposes the asset stream after the bitmap has been built from it.
        using (var iconStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://AIVideoStudio.Mac/Assets/brand.png")))
            brand.Children.Add(new Image { Source = new Bitmap(iconStream), Width = 36, Height = 36 });
        brand.Children.Add(Column(Text("冒泡AI", 20, "#F2F3F5"), Text("让服装内容生成更简单", 11, "#A2A7B0")));
        // Margin is zeroed because the brand sits inside sidebarHeader, whose own margin provides
        // the spacing.
        brand.Margin = new Thickness(0);
        sidebarBrand.Content = brand;
        sidebarHeader.Children.Add(sidebarBrand);
        sidebarToggle = Button("", ToggleSidebar);
        sidebarToggle.Name = "SidebarToggleButton";
        sidebarToggle.Classes.Add("sidebar-toggle");
        sidebarToggle.Content = CompactIcon("收起侧栏");
        AutomationProperties.SetName(sidebarToggle, "收起左侧栏");
        ToolTip.SetTip(sidebarToggle, "收起左侧栏");
        Grid.SetColumn(sidebarToggle, 1);
        sidebarHeader.Children.Add(sidebarToggle);
        // Header docks to the top and the footer to the bottom before the scroll viewer is added,
        // so the scroll viewer, as the DockPanel's last child, fills the space between them.
        DockPanel.SetDock(sidebarHeader, Dock.Top);
        sidebar.Children.Add(sidebarHeader);
        DockPanel.SetDock(sidebarFooter, Dock.Bottom);
        sidebar.Children.Add(sidebarFooter);
        sidebarNavigationScroll = new ScrollViewer
        {
            Name = "SidebarNavigationScroll",
            Content = navigation,
            Margin = new Thickness(0),
            ClipToBounds = true,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        sidebar.Children.Add(sidebarNavigationScroll);
        rootLayout.Children.Add(new Border { Background = Brush.Parse("#1B2026"), BorderBrush = Brush.Parse("#12FFFFFF"), BorderThickness = new Thickness(0, 0, 1, 0), Child = sidebar });
        var content = new DockPanel { Margin = new Thickness(24, 28, 24, 12) };
        var guideInvitation = BuildGuideInvitation();
        DockPanel.SetDock(guideInvitation, Dock.Top);
        content.Children.Add(guideInvitation);
        // The page is added last so it fills what remains below the guide invitation and the
        // notification line.
        DockPanel.SetDock(notification, Dock.Top);
        content.Children.Add(notification);
        content.Children.Add(page);
        Grid.SetColumn(content, 1);
        rootLayout.Children.Add(content);
        var statusBar = new Grid { Margin = new Thickness(16, 6), ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        businessStatus = BoundText(vm, nameof(MainViewModel.StatusBar), 12, "#A2A7B0");
        statusBar.Children.Add(businessStatus);
        var running = BoundText(vm, nameof(MainViewModel.RunningSummary), 12, "#A2A7B0");
        businessRunning = running;
        Grid.SetColumn(running, 1);
        statusBar.Children.Add(running);
        // Sign-in is required first, and the output folder is created if missing before it is
        // opened; without a configured folder the default one is used.
        var outputButton = Button("打开输出目录", () =>
        {
            if (!RequireClientSignIn()) return;
            var dir = AIVideoStudio.App.Services.Settings.OutputDirectory ?? AppPaths.DefaultOutputDirectory;
            Directory.CreateDirectory(dir);
            MacShell.Open(dir);
        });
        outputDirectoryButton = outputButton;
        outputButton.Name = "OutputDirectoryButton";
        Grid.SetColumn(outputButton, 2);
        statusBar.Children.Add(outputButton);
        // The status bar sits in row 1 and spans both columns, beneath the sidebar and the
        // content.
        Grid.SetRow(statusBar, 1);
        Grid.SetColumnSpan(statusBar, 2);
        rootLayout.Children.Add(statusBar);
        // Added after the content in the same cell, so the submission layer draws above the page.
        var creationSubmissionLayer = CreationSubmissionLayer();
        Grid.SetColumn(creationSubmissionLayer, 1);
        rootLayout.Children.Add(creationSubmissionLayer);
        Content = rootLayout;
        // The menu has New Task (Cmd+N), Import (Cmd+O) and Settings (Cmd+,); the settings item
        // sits under its own top-level menu.
        var menu = new NativeMenu();
        var fileMenu = new NativeMenu();
        fileMenu.Add(MenuItem("新建任务", "Meta+N", () => Navigate("新建任务")));
        fileMenu.Add(MenuItem("导入素材…", "Meta+O", async () => await PickModels()));
        menu.Add(new NativeMenuItem("文件") { Menu = fileMenu });
        var help = new NativeMenu();
        help.Add(MenuItem("设置…", "Meta+OemComma", () => Navigate("设置")));
        menu.Add(new NativeMenuItem("设置") { Menu = help });
        NativeMenu.SetMenu(this, menu);
        // Escape collapses the sidebar, but only when no text box has focus and the sidebar is
        // open.
        KeyDown += (_, e) =>
        {
            if (IsEditingText()) return;
            if (e.Key == Avalonia.Input.Key.Escape && !sidebarCollapsed)
            {
                sidebarCollapsed = true;
                ApplySidebarState();
                e.Handled = true;
            }
        };
        // These three subscriptions are removed in the Closed handler below, so the window is not
        // kept alive by static events.
        AIVideoStudio.App.Services.SettingsChanged += SettingsChanged;
        CloudSessionNotice.Expired += OnCloudSessionExpired;
        vm.NavigationRequested += ClientNavigationRequested;
        submissionFeedbackTimer.Tick += (_, _) =>
        {
            // One timestamp is used for both expiry checks, so feedback items and the layer expire
            // against the same moment.
            var now = DateTimeOffset.UtcNow;
            vm.Composer.RemoveExpiredSubmissionFeedbacks(now);
            vm.Composer.ExpireSubmissionLayer(now);
        };
        submissionFeedbackTimer.Start();
        timer.Tick += async (_, _) =>
        {
            // Refreshes only on the site-wide task route, with an authorized management view that
            // is not already busy.
            if (route == "全站任务" && management is { Authorized: true, Busy: false } current)
            {
                await current.RefreshGlobalTasksAsync();
                // management can be replaced during the await, so the detail is rendered only if
                // the same instance is still current.
                if (ReferenceEquals(current, management)) RenderManagedDetail();
            }
        };
        timer.Start();
        Closed += (_, _) => submissionFeedbackTimer.Stop();
        // The close is let through when a photo preview is closing or closed, or when the updater
        // does not block and the close is confirmed or nothing is running.
        Closing += async (_, e) =>
        {
            if (photoPreviewClosing || photoPreviewClosed) return;
            if (!updater.BlocksExit && (closingConfirmed || !vm.IsRunning)) return;
            // The handler cannot await before deciding, so it cancels first and calls Close again
            // only after CanCloseWindowAsync returns true.
            e.Cancel = true;
            try { if (await CanCloseWindowAsync()) Close(); }
            catch (Exception ex) { if (IsVisible) notification.Text = $"无法确认关闭窗口：{ex.Message}"; }
        };
        // Stops downloads, library views, batches and creation helpers when the window closes, and
        // detaches the handlers attached above.
        Closed += (_, _) =>
        {
            StopVideoDownload();
            qianchuanView?.Stop();
            printCenter?.Stop();
            PrintCenterView.InvalidateImportSession(true);
            CancelCreationAccessories();
            CancelCreationPhotoStyle();
            CancelCreationCatalog();
            ClosePhotoBatch();
            CloseVideoBatch();
            StopGarmentLibrary(false);
            StopModelLibraryViews();
            // The generation is bumped so creation work started under the old generation sees a
            // newer one.
            Interlocked.Increment(ref creationOperationGeneration);
            vm.Composer.PropertyChanged -= CreationOwnershipChanged;
            updater.Stop();
            timer.Stop();
            previewSession.Cancel();
            AIVideoStudio.App.Services.SettingsChanged -= SettingsChanged;
            CloudSessionNotice.Expired -= OnCloudSessionExpired;
            vm.NavigationRequested -= ClientNavigationRequested;
        };
        Closing += ClosePhotoFinishBeforeWindow;
        Closing += ClosePhotoPreviewBeforeWindow;
        Closed += (_, _) =>
        {
            vm.Shutdown();
            settingsLifetime.Cancel();
            startupUpdateCheck?.Dispose();
            releaseHighlightsWindow?.Close();
            shootingIntroWindow?.Close();
            StopSettingsWorkspace();
            historyWorkspace?.Stop();
            StopStyleLibrary();
        };

        // The sidebar state is applied before the first navigation, then guided help and the
        // client board runtime are set up.
        ApplySidebarState();
        Navigate(route);
        InitializeGuidedHelp();
        InitializeClientBoardRuntime();
    }
    /// <summary>
    /// The notice is handled on the UI thread. Later notices are ignored while a prompt is open,
    /// and nothing happens if the user is no longer signed in.
    /// </summary>
    private void OnCloudSessionExpired()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            // This return comes before ConsumePending, so a notice raised while the prompt is open
            // is not consumed by this call.
            if (sessionExpiredPromptOpen) return;
            CloudSessionNotice.ConsumePending();
            if (!CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings)) return;
            sessionExpiredPromptOpen = true;
            try
            {
                // The identity is cleared on a clone of the settings, which is then saved whole,
                // and client access is reapplied.
                var updated = AIVideoStudio.App.Services.CloneCurrentSettings();
                CloudIdentity.Clear(updated);
                AIVideoStudio.App.Services.SaveSettings(updated);
                ApplyClientAccess();
                vm.StatusBar = "登录已过期，已退出登录。";
                var result = await AppDialogs.ShowAsync(CurrentDialogOwner(), new AppDialogRequest("登录已过期", "云端登录已经失效。请重新登录后继续；未提交成功的任务不会扣费。", AppDialogKind.Confirmation, "重新登录", "稍后"), () => IsVisible);
                // Sign-in is shown only for the primary choice, and only if the window is still
                // visible after the dialog.
                if (result == AppDialogResult.Primary && IsVisible)
                    await ShowAuthentication(false);
            }
            catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("显示登录过期提醒失败：" + ex); }
            finally { sessionExpiredPromptOpen = false; }
        });
    }

    /// <summary>
    /// Everything the restore steps need is captured before any session is invalidated, because
    /// invalidation can reset the composer's video and product images.
    /// </summary>
    private void SettingsChanged()
    {
        var retainedVideoPath = vm.Composer.Video.Path;
        var retainedProductPaths = vm.Composer.ProductImagePaths.ToArray();
        // Session key used to decide whether the retained video still belongs to the current
        // session.
        var retainedVideoSession = PhotoBatchSession();
        InvalidateQianchuanSession();
        PrintCenterView.InvalidateImportSession(false);
        VideoBatchSettingsChanged();
        var creationSessionChanged = PhotoBatchSettingsChanged();
        InvalidateModelSession();
        InvalidateGarmentSession();
        // Only a changed creation session starts a new generation, cancels accessory, photo-style
        // and catalog work, and clears the selected voice on the UI thread.
        if (creationSessionChanged)
        {
            Interlocked.Increment(ref creationOperationGeneration);
            CancelCreationAccessories();
            CancelCreationPhotoStyle();
            CancelCreationCatalog();
            Dispatcher.UIThread.Post(() => vm.Composer.SelectOwnVoice(null, null));
        }
        // The rest is posted so it runs after the settings event has finished and on the UI
        // thread. The order matters: access and route checks run first, then retained product
        // images and video are restored, then the libraries, account area and navigation are
        // rebuilt, and the route is checked again against the rebuilt permissions.
        Dispatcher.UIThread.Post(() =>
        {
            ReconcileVideoDownloadAccess();
            // Without print-center permission the route falls back to 新建任务. If the permission is
            // kept but the print session changed, the center is stopped and reopened so it
            // rebuilds.
            if (route == "印花中心" && !CloudAdmin.CanUsePrintCenter(AIVideoStudio.App.Services.Settings))
                Navigate("新建任务");
            else if (printCenter?.HasSessionChanged == true)
            {
                printCenter.Stop();
                if (route == "印花中心")
                    Navigate("印花中心");
            }
            ApplyClientAccess();
            // Product images are restored now and again about 50 ms later at background priority,
            // in case later updates reset them; each restore does nothing when the paths already
            // match.
            if (creationSessionChanged && retainedProductPaths.Length > 0)
            {
                RestoreProductImages();
                Dispatcher.UIThread.Post(async () => { await Task.Delay(50); RestoreProductImages(); }, DispatcherPriority.Background);
            }
            // Access is checked again only after normal startup has begun and the creation session
            // changed; the result is discarded.
            if (ordinaryStartupStarted && creationSessionChanged)
                _ = QianchuanAllowedAsync();
            // The video is restored only if its path was set, the file still exists and the
            // session key is unchanged.
            if (!string.IsNullOrWhiteSpace(retainedVideoPath)
                && File.Exists(retainedVideoPath)
                && retainedVideoSession == PhotoBatchSession())
            {
                RestoreVideo();
                Dispatcher.UIThread.Post(async () => { await Task.Delay(50); RestoreVideo(); }, DispatcherPriority.Background);
            }
            ModelLibrarySettingsChanged();
            BatchLibrarySettingsChanged();
            GarmentSettingsChanged();
            StyleLibrarySettingsChanged();
            RebuildAccountArea();
            RebuildNavigation();
            // && binds tighter than ||, so the fallback fires for the site-wide task route without
            // owner sign-in, or for the sub-account route without the main account.
            if (management is not null && !management.Authorized)
                Navigate("新建任务");
            else if (route == "全站任务"
                && !CloudAdmin.IsSignedInAsOwner(AIVideoStudio.App.Services.Settings)
                || route == "子账号管理" && !CloudIdentity.IsUsingMainAccount(AIVideoStudio.App.Services.Settings))
                Navigate("新建任务");
        });

        // Skips files that no longer exist. With retained a.jpg and b.jpg, where b.jpg was
        // deleted, only a.jpg is set.
        void RestoreProductImages()
        {
            if (retainedProductPaths.Length > 0
                && !vm.Composer.ProductImagePaths.SequenceEqual(retainedProductPaths, StringComparer.OrdinalIgnoreCase))
                vm.Composer.SetProductImagePaths(retainedProductPaths.Where(File.Exists).ToArray());
        }

        void RestoreVideo()
        {
            // The session is checked again because this also runs from the delayed post, when the
            // session may have moved on.
            if (retainedVideoSession == PhotoBatchSession()
                && File.Exists(retainedVideoPath)
                && !string.Equals(vm.Composer.Video.Path, retainedVideoPath, StringComparison.OrdinalIgnoreCase))
                vm.Composer.SetVideoPath(retainedVideoPath);
        }
    }

    // True while keyboard focus is in a text box, whose own keys (Escape) belong to that editor.
    private bool IsEditingText() => FocusManager?.GetFocusedElement() is TextBox;
}
