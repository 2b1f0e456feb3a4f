/*
 * Builds the batch-task page and the buyer-show template page for the main window. The batch page
 * binds its controls to the batch view model. It records the model session and generation that
 * built it, so that a settings change which moves either one stops a running batch, clears stale
 * library selections and rebuilds the page. The buyer-show page loads enabled templates, syncing
 * from the cloud first when signed in, and renders them as cards. Applying a card resets the
 * composer, fills in image-mode settings and a pending buyer-show record, then navigates to the
 * photo page.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.App.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using System.ComponentModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds an icon-only button whose flyout mirrors the given buttons. Each menu item binds its
    /// header, enabled state and visibility to its source button. A click raises that button's
    /// Click routed event, so the button's own handlers do the work.
    /// </summary>
    internal static Button ActionMenu(string name, string label, params Button[] actions)
    {
        var icon = OutlineIcon("更多"); icon.Width = icon.Height = 16; icon.Margin = new Thickness();
        var button = new Button { Name = name, Content = icon, MinWidth = 32, MinHeight = 32, Padding = new Thickness(7) };
        // The content is only an icon, so the label supplies both the accessibility name and the
        // tooltip.
        Avalonia.Automation.AutomationProperties.SetName(button, label); ToolTip.SetTip(button, label);
        var flyout = new MenuFlyout();
        // The click handler re-checks action.IsEnabled at click time as well as the item's
        // effective enabled state, so a disabled source button never receives the raised event.
        foreach (var action in actions) { var item = new MenuItem { Name = action.Name, DataContext = action.DataContext }; item.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Avalonia.Data.Binding("Content") { Source = action }); item.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsEnabled") { Source = action }); item.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsVisible") { Source = action }); item.Click += (_, _) => { if (item.IsEffectivelyEnabled && action.IsEnabled) action.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); }; flyout.Items.Add(item); }
        button.Flyout = flyout; return button;
    }
    /// <summary>
    /// Runs on each settings change while a batch page is attached. Each stored identity is a
    /// (session, generation, …) tuple taken when a selection or page was made. If either the
    /// session or the generation no longer matches, the selection is cleared and the identity
    /// dropped. For example, a photo identity recorded under generation 3 is dropped once the
    /// generation reads 4.
    /// </summary>
    private void BatchLibrarySettingsChanged()
    {
        // Interlocked.Read reads the 64-bit generation atomically.
        var session = ModelSession; var generation = Interlocked.Read(ref modelSessionGeneration);
        // The `is var (…)` pattern matches only when the nullable tuple holds a value. The photo
        // is cleared only if the view model still points at the recorded path, so a path picked
        // later survives.
        if (batchPhotoLibraryIdentity is var (photoSession, photoGeneration, photoPath) && (photoSession != session || photoGeneration != generation))
        { if (vm.Batch.AppearanceImagePath == photoPath) vm.Batch.ClearAppearanceImage(); batchPhotoLibraryIdentity = null; }
        if (batchVideoLibraryIdentity is var (videoSession, videoGeneration, videoPath) && (videoSession != session || videoGeneration != generation))
        { if (vm.Batch.VideoLibraryPath == videoPath) vm.Batch.ClearVideoLibraryModel(); batchVideoLibraryIdentity = null; }
        // A stale workspace owner stops any running batch. If the batch route is showing, the page
        // is rebuilt, and BatchPage then claims the workspace for the current session.
        if (batchWorkspaceOwner is var (owner, ownerGeneration) && (owner != session || ownerGeneration != generation))
        {
            if (vm.Batch.IsRunning) vm.Batch.StopCommand.Execute(null);
            batchWorkspaceOwner = null;
            if (route == "批量任务") page.Content = BatchPage();
        }
    }
    /// <summary>
    /// Captures the owning session and generation once, and the start handler checks them before
    /// and after running. rail, fit and changed are declared first so the lambdas and the detach
    /// handler can refer to them.
    /// </summary>
    private Control BatchPage()
    {
        var vm = this.vm.Batch; var ownerSession = ModelSession;
        var ownerGeneration = Interlocked.Read(ref modelSessionGeneration);
        // Building the page claims the batch workspace for the session and generation current at
        // this moment.
        batchWorkspaceOwner = (ownerSession, ownerGeneration);
        var pending = false; var pickingIdentity = false;
        Border rail = null!;
        EventHandler<SizeChangedEventArgs> fit = null!;
        PropertyChangedEventHandler changed = null!;
        WrapPanel Modes() => new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
        var root = Column(Text("批量任务", 28, "#F2F3F5"), BoundText(vm, nameof(vm.PageCaption), 13, "#A2A7B0"));
        var modes = Modes(); root.Children.Add(modes);
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,340"), ColumnSpacing = 18, RowSpacing = 18 };
        var form = Column(); split.Children.Add(form);
        var count = Text("", 20, "#F2F3F5");
        // The panel shares the mode row, form column and count text with this page. RenderBatch
        // runs it below and again on the property changes filtered further down.
        var panel = new BatchPanel { owner = this, vm = vm, modes = modes, form = form, count = count };
        var costLines = Column(BoundText(vm, nameof(vm.CostPriceLine), 15, "#B69CFF"), BoundText(vm, nameof(vm.CostBalanceLine), 14, "#A2A7B0"), BoundText(vm, nameof(vm.CostStatusText), 12, "#A2A7B0"), BoundText(vm, nameof(vm.CostNotesText), 12, "#A2A7B0"));
        var cost = Card(costLines); cost.Padding = new Thickness(14); cost.Background = Avalonia.Media.Brush.Parse("#1C2130");
        var start = new Button { Name = "BatchStart", Content = "开始批量生成  →", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Padding = new Thickness(16, 14), FontSize = 16 };
        start.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding(nameof(vm.CanStart)) { Source = vm });
        start.Click += async (_, _) =>
        {
            // pending drops repeat clicks while an earlier start is still awaited. The epoch check
            // ignores clicks on a page whose owner is no longer current.
            if (pending) return;
            if (!BatchWorkspaceEpochCurrent(ownerSession, ownerGeneration) || !vm.CanStart) return;
            pending = true;
            // The batch reports its own progress, counters and failures on the view model.
            await vm.StartCommand.ExecuteAsync(null);
            pending = false;
            // The rebuild runs only if this page's epoch still owns the workspace and the batch
            // route is still shown. Otherwise a stale page could overwrite another route's
            // content.
            if (BatchWorkspaceEpochCurrent(ownerSession, ownerGeneration) && route == "批量任务") page.Content = BatchPage();
        };
        // Stopping only halts creation of further tasks, which the status bar message states.
        var stop = Button("停止创建后续任务", () =>
        {
            vm.StopCommand.Execute(null);
            this.vm.StatusBar = "已停止；已提交的任务继续运行。";
        });
        stop.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        stop.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding(nameof(vm.IsRunning)) { Source = vm });
        start.Classes.Add("primary");
        // The range 0–1 means ProgressValue is read as a fraction: 0.25 fills a quarter of the
        // bar.
        var progress = new ProgressBar { Name = "BatchPreparationProgress", Minimum = 0, Maximum = 1, Height = 5 };
        progress.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Avalonia.Data.Binding(nameof(vm.ProgressValue)) { Source = vm });
        progress.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(vm.IsRunning)) { Source = vm });
        var summary = Column(Text("本次批量", 20), count, BoundText(vm, nameof(vm.PlanHeadline), 12, "#A2A7B0"), Text("预计费用", 17), cost,
            Button("重新估算费用", () => vm.RefreshEstimateCommand.Execute(null)),
            BoundText(vm, nameof(vm.CostGuardReason), 12, "#F1706F"), start, stop, BoundText(vm, nameof(vm.ProgressText), 12, "#A2A7B0"),
            BoundText(vm, nameof(vm.ProgressPercentText), 12, "#A2A7B0"), progress, BoundText(vm, nameof(vm.CountersText), 12, "#A2A7B0"),
            BoundText(vm, nameof(vm.SummaryText), 12, "#A2A7B0"), Text("停止只影响尚未创建的任务，已提交的任务继续运行。生成进度与结果可在任务历史查看。", 12, "#ADB4C7"));
        rail = Card(summary); rail.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        Grid.SetColumn(rail, 1); split.Children.Add(rail);
        root.Children.Add(split);
        fit = (_, _) => { };
        // Only a change of mode, shape or running state rebuilds the form; every other property is
        // bound in place.
        changed = (_, e) => { if (e.PropertyName is nameof(BatchViewModel.IsImageBatch) or nameof(BatchViewModel.SelectedShape) or nameof(BatchViewModel.IsRunning)) panel.RenderBatch(); };
        vm.PropertyChanged += changed;
        AIVideoStudio.App.Services.SettingsChanged += BatchLibrarySettingsChanged;
        // Detaching removes all three handlers. This stops a discarded page from reacting to
        // view-model or settings changes, and stops those events from holding it alive.
        SizeChanged += fit; root.DetachedFromVisualTree += (_, _) => { vm.PropertyChanged -= changed; AIVideoStudio.App.Services.SettingsChanged -= BatchLibrarySettingsChanged; SizeChanged -= fit; };
        // RenderBatch runs once here so the form is filled before the first property change
        // arrives.
        panel.RenderBatch(); return Scroll(root);
    }
    // The batch page's handlers act only while the session and generation its page was built
    // for still own the batch workspace.
    private bool BatchWorkspaceEpochCurrent(string session, long generation) =>
        batchWorkspaceOwner == (session, generation) && session == ModelSession
        && generation == Interlocked.Read(ref modelSessionGeneration);
    /// <summary>
    /// Only paths whose files exist are counted and shown, with at most 12 previews. With 15
    /// existing files, 12 previews appear plus the note. With exactly 12, no note is added.
    /// </summary>
    private Control BatchGallery(IEnumerable<string> paths, double width = 72, double height = 104)
    {
        var panel = new WrapPanel();
        var existing = paths.Where(File.Exists).ToArray();
        foreach (var path in existing.Take(12)) panel.Children.Add(Preview(path, width, height));
        return existing.Length <= 12 ? panel : Column(panel, Text("仅预览前 12 项，不影响完整素材与任务数量。", 11, "#ADB4C7"));
    }
    /// <summary>
    /// The gallery scrolls inside a 240-pixel cap, and the card keeps a 220-pixel minimum height so
    /// source cards line up even when empty.
    /// </summary>
    private Border BatchSourceCard(string title, string hint, string summary, Control gallery, params Control[] actions)
    {
        var actionPanel = new WrapPanel(); foreach (var action in actions) actionPanel.Children.Add(action);
        var galleryScroll = Scroll(gallery); galleryScroll.MaxHeight = 240;
        var border = Card(Column(Text(title, 16), Text(hint, 12, "#ADB4C7"), galleryScroll, Text(summary, 12, "#ADB4C7"), actionPanel));
        border.MinHeight = 220; return border;
    }
    /// <summary>
    /// Sets the buyerShowStatus and buyerShowGrid fields that the loader and renderer update. It
    /// then starts a non-forced load without awaiting it, so the page appears with the loading text
    /// first.
    /// </summary>
    private Avalonia.Controls.Control BuyerShowPage()
    {
        var page = new Grid { Name = "BuyerShowPageLayout", RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 12, Margin = new Thickness(4,0) };
        // 列宽：标题列占满剩余空间，两个小图标按钮分别固定在右侧两列。
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
        header.Children.Add(Column(Text("买家秀", 24), Text("选一套模板，用自己的商品和人物拍出同款生活照。公共模板 + 自有模板。", 12, "#AAB2C3")));
        var fromPhotos = Button("照片批次", () => ApplyBuyerShowPhotoBatchAsync()); fromPhotos.Name = "BuyerShowPhotoBatch"; Grid.SetColumn(fromPhotos, 1); header.Children.Add(fromPhotos);
        var refresh = Button("刷新模板", () => LoadBuyerShowTemplatesAsync(true)); refresh.Name = "BuyerShowRefresh"; Grid.SetColumn(refresh, 2); header.Children.Add(refresh);
        page.Children.Add(header);
        buyerShowStatus = Text("正在读取模板…", 12, "#AAB2C3"); buyerShowStatus.Name = "BuyerShowStatus"; Grid.SetRow(buyerShowStatus, 1); page.Children.Add(buyerShowStatus);
        buyerShowGrid = new WrapPanel { Name = "BuyerShowGrid", ItemSpacing = 14, LineSpacing = 14 };
        var scroll = new ScrollViewer { Content = buyerShowGrid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 2); page.Children.Add(scroll);
        _ = LoadBuyerShowTemplatesAsync(false);
        return page;
    }

    /// <summary>
    /// buyerShowSyncing makes overlapping calls return at once; for example, pressing refresh
    /// during the initial load does nothing. When signed in, cloud templates are synced before the
    /// local store is read. Cancellation is ignored and other sync errors are only logged, so the
    /// local templates still load.
    /// </summary>
    private async Task LoadBuyerShowTemplatesAsync(bool forceCloud)
    {
        if (buyerShowSyncing) return;
        buyerShowSyncing = true;
        if (buyerShowStatus != null) buyerShowStatus.Text = "正在读取模板…";
        try
        {
            if (AIVideoStudio.Core.Services.CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings))
            {
                try { await BuyerShowCloudTemplateSync.SyncAsync(AIVideoStudio.App.Services.HttpClient, AIVideoStudio.App.Services.Settings, m => AIVideoStudio.App.Services.Logger.Write("买家秀模板：" + m), settingsLifetime.Token); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("买家秀云端模板同步失败：" + ex.Message); }
            }
            // The list is replaced rather than appended to, and disabled templates are left out.
            buyerShowTemplates.Clear(); buyerShowTemplates.AddRange(BuyerShowTemplateStore.Load().Where(t => t.Enabled));
            // Rendering is dispatched to the UI thread because it rebuilds the grid's children.
            await Dispatcher.UIThread.InvokeAsync(RenderBuyerShowTemplates);
            // The status is set after rendering, so the count matches the cards shown.
            if (buyerShowStatus != null) buyerShowStatus.Text = buyerShowTemplates.Count == 0 ? "还没有可用模板。" : $"共 {buyerShowTemplates.Count} 套模板。点击「用模板场景」或「生成新场景」后去补商品和人物。";
        }
        finally { buyerShowSyncing = false; }
    }

    private void RenderBuyerShowTemplates()
    {
        // The grid exists only once the page has been built, so an earlier load has nothing to
        // render.
        if (buyerShowGrid == null) return;
        buyerShowGrid.Children.Clear();
        // 公共模板 + 自有模板按 SortOrder 稳定排序（公共优先）
        foreach (var template in buyerShowTemplates.OrderByDescending(t => t.Public).ThenBy(t => t.SortOrder).ThenBy(t => t.Name))
            buyerShowGrid.Children.Add(BuyerShowCard(template));
    }

    /// <summary>
    /// Builds one 240-wide template card.
    /// </summary>
    private Control BuyerShowCard(BuyerShowTemplate template)
    {
        var image = new Image { Stretch = Avalonia.Media.Stretch.UniformToFill, Height = 230 };
        var coverPath = BuyerShowTemplateStore.Resolve(template.CoverFile);
        LoadBuyerShowImageAsync(image, coverPath, 480);
        var thumb = new Border { Height = 230, CornerRadius = new Avalonia.CornerRadius(10), ClipToBounds = true, Background = Avalonia.Media.Brush.Parse("#211E31"), Child = image };
        // The template-scene button is enabled only when the scene plate file exists on disk. The
        // new-scene button is enabled only when a scene prompt is present, so both can be
        // disabled.
        var ready = File.Exists(BuyerShowTemplateStore.Resolve(template.ScenePlateFile));
        var hasScenePrompt = !string.IsNullOrWhiteSpace(template.ScenePrompt);
        var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        var fromTemplate = Button("用模板场景", () => ApplyBuyerShowTemplate(template, false));
        // Names built from the template id tell each card's buttons apart.
        fromTemplate.Name = "BuyerShowUse-" + template.Id; fromTemplate.IsEnabled = ready; fromTemplate.FontSize = 11; fromTemplate.Height = 32;
        var fromPrompt = Button("生成新场景", () => ApplyBuyerShowTemplate(template, true));
        fromPrompt.Name = "BuyerShowNew-" + template.Id; fromPrompt.IsEnabled = hasScenePrompt; fromPrompt.FontSize = 11; fromPrompt.Height = 32;
        actions.Children.Add(fromTemplate); actions.Children.Add(fromPrompt);
        var tagPanel = new WrapPanel { ItemSpacing = 6, LineSpacing = 4 };
        // Only the first four tags are shown.
        foreach (var t in template.Tags.Take(4)) tagPanel.Children.Add(new Border { Background = Avalonia.Media.Brush.Parse("#2B2540"), CornerRadius = new Avalonia.CornerRadius(10), Padding = new Thickness(7,2), Child = Text(t, 10, "#BDB7D8") });
        var inner = Column(thumb, Row(Text(template.Name, 15), Text(template.Public ? "公共" : "自有", 10, template.Public ? "#8AD9A3" : "#BDB7D8")),
            Text(template.Summary, 11, "#AAB2C3"),
            tagPanel, Text($"{template.Shots} 张 · {template.CaptureLabel} · {(ready ? "模板场景" : "需生成场景")}", 10, "#8F96A8"), actions);
        inner.Spacing = 8;
        return new Border { Width = 240, Background = Avalonia.Media.Brush.Parse("#252936"), BorderBrush = Avalonia.Media.Brush.Parse("#3D3852"), BorderThickness = new Thickness(1), CornerRadius = new Avalonia.CornerRadius(12), Padding = new Thickness(10), Child = inner };
    }

    /// <summary>
    /// Applies the composer reset first so that settings from earlier work do not carry over. It
    /// then configures image mode from the template.
    /// </summary>
    private void ApplyBuyerShowTemplate(BuyerShowTemplate template, bool generateNewScene)
    {
        var c = vm.Composer;
        var sceneAbsolute = BuyerShowTemplateStore.Resolve(template.ScenePlateFile);
        var hasTemplateScene = File.Exists(sceneAbsolute);
        // The prompt is used when it is non-blank and either no scene file exists or a new scene
        // was asked for. With a scene file and generateNewScene false, the mode stays "template".
        var usesPrompt = (!hasTemplateScene || generateNewScene) && !string.IsNullOrWhiteSpace(template.ScenePrompt);
        c.ResetForBuyerShowTemplate();
        c.IsImageMode = true; c.IsLongVideoWorkspace = false;
        // The image count is clamped to the job record's allowed range. The pending record and
        // framing plan use 1–30 instead.
        c.ImageGenerationCount = Math.Clamp(template.Shots, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        c.ImageCaptureLookIndex = BuyerShowCaptureIndex(template.Capture);
        c.SetPhotoBackgroundPaths(hasTemplateScene ? new[] { sceneAbsolute } : Array.Empty<string>());
        var previewRefs = (template.Previews ?? Array.Empty<string>()).Select(BuyerShowTemplateStore.Resolve).Where(File.Exists).ToList();
        // Preview files that exist become fixed action paths, and the first one doubles as the
        // style reference.
        c.BuyerShowFixedActionPaths = previewRefs.Count > 0 ? previewRefs : null;
        if (previewRefs.Count > 0)
        {
            c.AppendStyleReferenceImagePathsDetailed(new[] { previewRefs[0] });
            c.ImageReplicatePose = false;
        }
        else
        {
            var styleAbsolute = BuyerShowTemplateStore.Resolve(template.CoverFile);
            // Without previews, the cover is the style reference, falling back to the scene plate.
            // It is added only if that file exists.
            if (string.IsNullOrWhiteSpace(styleAbsolute) || !File.Exists(styleAbsolute)) styleAbsolute = sceneAbsolute;
            if (!string.IsNullOrWhiteSpace(styleAbsolute) && File.Exists(styleAbsolute)) c.AppendStyleReferenceImagePathsDetailed(new[] { styleAbsolute });
            c.ImageReplicatePose = false;
        }
        // Free-form styling is passed on only when no styling direction is given.
        c.BuyerShowStyling = string.IsNullOrWhiteSpace(template.StylingDirection) && !string.IsNullOrWhiteSpace(template.Styling) ? template.Styling : null;
        // Framing names are matched case-insensitively, and a name that fails to parse becomes the
        // enum's default value.
        var bsFramings = (template.Framings ?? Array.Empty<string>()).Select(fr => Enum.TryParse<PhotoFraming>(fr, true, out var p) ? p : default).ToList();
        // The plan is used only when there is one framing per shot. With 4 shots, 4 framings give
        // a plan and 3 give null.
        c.BuyerShowFramingPlan = bsFramings.Count > 0 && bsFramings.Count == Math.Clamp(template.Shots, 1, 30) ? bsFramings : null;
        c.PendingBuyerShow = new AIVideoStudio.Core.Models.BuyerShowPending(
            template.Id, template.Name, template.ScenePrompt,
            string.IsNullOrWhiteSpace(template.StylingDirection)
                ? (string.IsNullOrWhiteSpace(template.Styling) ? "commute" : "")
                : template.StylingDirection.Trim(),
            usesPrompt ? "new" : "template",
            sceneAbsolute,
            template.CoverAspect,
            template.Gender,
            template.StylingNotes,
            Math.Clamp(template.Shots, 1, 30),
            template.ToneKey,
            template.TonePrompt,
            false,
            "keep");
        vm.StatusBar = "已套用「" + template.Name + "」：补商品和人物后开始生成。";
        // The user continues on the photo page to add product and person images before generating.
        Navigate("拍照片");
    }
}
