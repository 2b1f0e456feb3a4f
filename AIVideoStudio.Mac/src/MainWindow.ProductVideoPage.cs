/*
 * Builds two parts of the main window: the tiles and detail dialog for numbered OOTD looks, and
 * the product-video script page. The page method creates a new product-video view model and a
 * cancellation source linked to the settings lifetime each time it runs, and it cancels the
 * previous one first. It binds the inputs to that view model, restores the saved project, and
 * redraws the product, material and script panels when the project, its scripts or its storyboard
 * change. A five-second timer polls video progress. Detaching the page or pressing the return
 * button stops the timer and cancels the page's work.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using AIVideoStudio.App.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppOotdPlanner = AIVideoStudio.App.Platform.OotdPlanner;
using AppOotdVideoPlanner = AIVideoStudio.App.Platform.OotdVideoPlanner;
using System.ComponentModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one 170-pixel look tile. The preview loads in the background, so the tile is returned
    /// at once with an empty image. Ticking the box writes card.IsSelected and then calls
    /// RefreshOotdUi. The box is disabled while the card has no image.
    /// </summary>
    private Control OotdSceneTile(OotdSceneCard card)
    {
        var preview = new Image { Height = 150, Stretch = Stretch.Uniform };
        // Not awaited: the image fills in later, and a failed load leaves it empty rather than
        // throwing here.
        _ = LoadOotdPreviewAsync(preview, card.Path, 360);
        // The label pads the number to two digits and uses LOOK when Persona is blank, e.g. card 3
        // with no persona shows "03  LOOK".
        var check = new CheckBox
        {
            Content = $"{card.Number:00}  {(string.IsNullOrWhiteSpace(card.Persona) ? "LOOK" : card.Persona)}",
            IsChecked = card.IsSelected,
            IsEnabled = card.HasImage,
            FontSize = 11
        };
        check.IsCheckedChanged += (_, _) => { card.IsSelected = check.IsChecked == true; RefreshOotdUi(); };
        // An explicit Status wins. Otherwise it shows 已出图 when an image exists and 等待生成 when none
        // does. The details dialog repeats this rule, so keep the two in step.
        var status = Text(string.IsNullOrWhiteSpace(card.Status) ? (card.HasImage ? "已出图" : "等待生成") : card.Status, 10, "#AAB2C3");
        // Empty when there is neither a video status nor a video. The green colour depends only on
        // HasVideo, not on the status text.
        var videoState = Text(string.IsNullOrWhiteSpace(card.VideoStatus)
            ? (card.HasVideo ? "视频已生成" : "") : card.VideoStatus,
            10, card.HasVideo ? "#8AD9A3" : "#AAB2C3");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (card.HasImage)
        {
            // The file is checked again at click time, because it can vanish after the tile is
            // built. A missing file makes the click do nothing.
            var open = Button("查看", () => { if (File.Exists(card.Path)) MacShell.Open(card.Path); });
            open.Height = 28; open.FontSize = 11;
            actions.Children.Add(open);
        }
        if (card.HasVideo)
        {
            // Same click-time existence check as 查看, applied to the video path.
            var play = Button("播放", () => { if (File.Exists(card.VideoPath)) MacShell.Open(card.VideoPath); });
            play.Height = 28; play.FontSize = 11; play.Classes.Add("primary");
            actions.Children.Add(play);
        }
        // Always added, even for looks with no image yet, because the dialog reads the recipe
        // rather than the file.
        var details = Button("场景详情", () => ShowOotdSceneDetailsAsync(card));
        details.Height = 28;
        details.FontSize = 11;
        actions.Children.Add(details);
        return new Border
        {
            Width = 170, Background = Brush.Parse("#211E31"),
            BorderBrush = Brush.Parse("#3D3852"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
            Child = Column(preview, check, status, videoState, actions)
        };
    }

    /// <summary>
    /// Decodes a preview no larger than edge pixels, copies its BGRA bytes into a WriteableBitmap,
    /// and posts the result to the UI thread. A blank path, a missing file, a failed decode or any
    /// other error leaves the image with no source. Cancellation leaves the current source
    /// untouched.
    /// </summary>
    private static async Task LoadOotdPreviewAsync(Image target, string path, int edge,
        CancellationToken ct = default)
    {
        // This check runs before any await, so it still runs on the caller's thread.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            target.Source = null;
            return;
        }
        try
        {
            var preview = await ImagePreviewFactory.LoadAsync(path, edge, ct);
            if (!preview.Succeeded || preview.Bgra8888 is null) { target.Source = null; return; }
            var writeable = new WriteableBitmap(
                new PixelSize(preview.Width, preview.Height),
                new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            // Copies row by row because the locked frame's RowBytes stride can be wider than the
            // tightly packed source. For width 360, each row copies 1440 bytes from offset
            // row*1440 to Address + row*RowBytes.
            using (var lockedFrame = writeable.Lock())
                for (var row = 0; row < preview.Height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(
                        preview.Bgra8888, row * preview.Width * 4,
                        IntPtr.Add(lockedFrame.Address, row * lockedFrame.RowBytes),
                        preview.Width * 4);
            // Posted so the Source assignment happens on the UI thread, whichever thread the await
            // resumed on.
            Dispatcher.UIThread.Post(() => target.Source = writeable);
        }
        catch (OperationCanceledException) { }
        catch
        {
            target.Source = null;
        }
    }

    /// <summary>
    /// Shows a modal summary of one look taken from the loaded recipe, and does nothing when no
    /// recipe is loaded. Look numbers are 1-based: card 2 reads looks[1]. A number beyond the array
    /// gives a null scene, so the hook is blank and the actions fall back to 按方案生成.
    /// </summary>
    private async Task ShowOotdSceneDetailsAsync(OotdSceneCard card)
    {
        if (ootdRecipe is null) return;
        var scene = (ootdRecipe["looks"] as JsonArray) is { } scenes && card.Number - 1 < scenes.Count
            ? scenes[card.Number - 1] as JsonObject : null;
        var photoId = AppOotdVideoPlanner.FormatIdFor(ootdRecipe, card.Number);
        var sceneId = AppOotdVideoPlanner.SceneIdFor(ootdRecipe, card.Number);
        var actions = scene?["actions"] as JsonArray;
        // Empty action strings are dropped, and the rest are joined with arrows, e.g. ["走近","转身"]
        // becomes "走近 → 转身".
        var actionList = actions?.Select(item => item?.GetValue<string>() ?? "")
            .Where(text => text.Length > 0).ToArray() ?? [];
        var detailText =
            $"LOOK {card.Number} · {card.Persona}\n\n" +
            $"场景：{AppOotdPlanner.Describe(sceneId)}\n" +
            $"格式：{AppOotdPlanner.Describe(photoId)}\n" +
            $"钩子：{OotdLeaf(scene, "hook")}\n" +
            $"动作：{(actionList.Length == 0 ? "按方案生成" : string.Join(" → ", actionList))}\n" +
            $"状态：{(string.IsNullOrWhiteSpace(card.Status) ? (card.HasImage ? "已出图" : "等待生成") : card.Status)}";
        // The height follows the content and the dialog is centred on this window.
        // DialogLayout.Fit runs before ShowDialog so the size is settled before the dialog
        // appears.
        var dialog = new Window
        {
            Name = "OotdSceneDetails",
            Title = $"LOOK {card.Number} · 场景详情",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#181B20")
        };
        var close = Button("知道了", () => dialog.Close());
        close.Classes.Add("primary");
        dialog.Content = DialogLayout.WithFooter(
            Column(Text("场景详情", 20, "#F2F3F5"), Text(detailText, 13, "#C7CBD4")),
            DialogLayout.Actions(close), new Thickness(20));
        DialogLayout.Fit(dialog, this);
        // Awaited, so the caller resumes only after the dialog is closed.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Returns an empty string when the node is null or the key is absent, so callers can
    /// interpolate the result directly.
    /// </summary>
    private static string OotdLeaf(JsonObject? node, string key) =>
        node?[key]?.GetValue<string>() ?? "";

    /// <summary>
    /// The page label and its tooltip are updated only when the label exists, but the window's
    /// status bar always gets the message.
    /// </summary>
    private void OotdStatus(string message)
    {
        if (ootdStatus is not null)
        {
            ootdStatus.Text = message;
            ToolTip.SetTip(ootdStatus, message);
        }
        vm.StatusBar = message;
    }

    /// <summary>
    /// Each call replaces the page's shared state. The old lifetime is cancelled, a new one is
    /// linked to settingsLifetime so that cancelling settings also stops page work, and
    /// productVideo becomes a new view model. Embedded mode builds one scrolling workspace;
    /// otherwise a header sits above a rail and a settings column.
    /// </summary>
    private Control ProductVideoPage(bool embedded = false)
    {
        // Marks the product-video view on the window's composer while this page is shown; the
        // return button sets it back to 0.
        this.vm.Composer.VideoPresentationIndex = 3;
        productVideoLifetime?.Cancel();
        productVideoLifetime = CancellationTokenSource.CreateLinkedTokenSource(settingsLifetime.Token);
        productVideo = new(AIVideoStudio.App.Services.HttpClient,
            ProductVideoEndpoint, AppPaths.RootDirectory,
            AIVideoStudio.App.Services.Logger.Write,
            (Func<string>)AIVideoStudio.App.Services.ResolveOutputDirectory);
        // This local vm shadows the window's this.vm, so inside this method vm always means the
        // product-video view model.
        var vm = productVideo;
        var picker = new MacPicker(this);
        // Declared before the lambdas that capture them and assigned further down. The handlers
        // only run after the page is built, so they see the real panels.
        WrapPanel products = null!; TextBlock productHint = null!; WrapPanel materials = null!; StackPanel scripts = null!;
        var rail = new StackPanel { Spacing = 8, Width = 248 };
        var embeddedSessions = new StackPanel { Spacing = 8 };
        var embeddedHistory = new Expander
        {
            Name = "ProductVideoHistory",
            Header = "历史项目", IsExpanded = false
        };
        // embeddedRefresh and embeddedPlayer are only set through the out parameters in the
        // embedded branch. In the standalone layout they stay null, so the poller's refresh branch
        // does nothing there.
        Action? embeddedRefresh = null; MacMediaPlayer? embeddedPlayer = null;
        // These locals are captured by the handlers below. The return button clears them so the
        // closures stop holding the view model and its controls.
        PropertyChangedEventHandler? vmChanged = null; ProductVideoViewModel? ownedVm = null;
        DispatcherTimer? ownedPoller = null; CancellationTokenSource? ownedLifetime = null;
        // Only expanding triggers work: it refreshes the embedded workspace and reloads the
        // project list. Collapsing does nothing.
        embeddedHistory.PropertyChanged += (_, args) =>
        {
            if (args.Property == Expander.IsExpandedProperty && embeddedHistory.IsExpanded)
            {
                embeddedRefresh?.Invoke();
                Safe(RenderEmbeddedSessionsAsync);
            }
        };
        // 新建项目 resets the project and redraws the three panels straight away instead of relying on
        // vmChanged.
        var historyRow = Row(Button("刷新历史", RenderEmbeddedSessionsAsync),
            Button("新建项目", () => { vm.ResetProject(); RenderProducts(products, productHint, vm); RenderMaterials(materials, vm); RenderScripts(scripts, vm); }));
        embeddedHistory.Content = Column(historyRow, embeddedSessions);

        var title = Text("剧本拍片", 28, "#F2F3F5");
        var subtitle = Text("多商品图、参考视频、分镜并发生成，最后生成 30 秒竖版成片。", 13, "#AAB2C3");
        var returnButton = Button("返回拍视频", () =>
        {
            // Cancels in-flight requests and stops the polling timer before navigating away, so no
            // late tick or callback touches the view model after the page is gone.
            productVideoLifetime?.Cancel();
            ownedPoller?.Stop();
            ownedPoller = null;
            ownedLifetime = null;
            if (productVideoPoller is not null)
            {
                productVideoPoller.Stop();
                productVideoPoller = null;
            }
            // Clearing the captured references lets the controls and the view model be released
            // even if a handler stays attached somewhere.
            vmChanged = null; ownedVm = null; picker = null!;
            products = null!; productHint = null!; materials = null!; scripts = null!; rail = null!;
            embeddedRefresh = null; embeddedPlayer = null;
            this.vm.Composer.VideoPresentationIndex = 0;
            Navigate("拍视频");
        });
        var tools = VideoToolMenu();
        var header = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16, RowSpacing = 8
        };
        header.Children.Add(Column(title, subtitle));
        Grid.SetColumn(returnButton, 1); header.Children.Add(returnButton);
        Grid.SetRow(tools, 1); Grid.SetColumnSpan(tools, 2); header.Children.Add(tools);

        products = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 112, ItemHeight = 164 };
        productHint = Text("", 12, "#AAB2C3");
        // The picker allows 1 image when the list is empty and 4 otherwise. Duplicates are then
        // dropped and the total is capped at 4. With 3 already chosen, picking 3 new images keeps
        // only the first (4-3=1); with 4 chosen, nothing is added.
        var productSelect = Button("添加产品图", async () =>
        {
            var paths = await picker.PickImagesAsync(vm.ProductImages.Count == 0 ? 1 : 4);
            var accepted = paths.Where(path => !vm.ProductImages.Contains(path))
                .Take(Math.Max(0, 4 - vm.ProductImages.Count)).ToArray();
            vm.AddProductImages(accepted);
            RenderProducts(products, productHint, vm);
        });
        var productClear = Button("清空", () => { vm.ClearProductImages(); RenderProducts(products, productHint, vm); });
        var productBox = Card(Column(Text("产品图（必选，最多 4 张）", 16, "#F2F3F5"),
            productHint, products, Row(productSelect, productClear)));

        materials = new WrapPanel { Orientation = Orientation.Horizontal };
        var materialSummary = BoundText(vm, nameof(vm.MaterialSummary), 12, "#AAB2C3");
        var materialSelect = Button("添加资料", async () =>
        {
            // One file per click. A path that is already listed is ignored.
            var path = await picker.PickFileAsync("选择商品资料", ["docx", "pdf", "txt", "md"]);
            if (path is not null && !vm.MaterialPaths.Contains(path))
            {
                vm.AddMaterials([path]);
                RenderMaterials(materials, vm);
            }
        });
        var materialClear = Button("清空资料", () => { vm.ClearMaterials(); RenderMaterials(materials, vm); });
        var materialBox = Card(Column(Text("商品资料（可选，最多 2 份）", 16, "#F2F3F5"),
            materialSummary, materials, Row(materialSelect, materialClear)));

        var duration = new ComboBox
        {
            ItemsSource = new[] { "10 秒", "15 秒", "30 秒" },
            MinHeight = 36
        };
        // SelectedIndex is set before the handler is attached, so the first assignment does not
        // write back to the view model. Index 0, 1 and 2 mean 10, 15 and 30 seconds.
        duration.SelectedIndex = vm.DurationIndex;
        duration.SelectionChanged += (_, _) => vm.DurationIndex = duration.SelectedIndex;
        var identity = new ComboBox
        {
            ItemsSource = new[] { "AI 主角", "自定义模特", "不出人物" },
            MinHeight = 36
        };
        identity.SelectedIndex = vm.IdentityModeIndex;
        identity.SelectionChanged += (_, _) => vm.IdentityModeIndex = identity.SelectedIndex;
        var themeBox = new TextBox { Watermark = "主题（可选）", MinHeight = 36 };
        // The two-way binding keeps the box and vm.Theme in sync in both directions. The scene box
        // below works the same way.
        themeBox.Bind(TextBox.TextProperty,
            new Avalonia.Data.Binding(nameof(vm.Theme)) { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay });
        var sceneBox = new TextBox { Watermark = "场景（可选）", MinHeight = 36 };
        sceneBox.Bind(TextBox.TextProperty,
            new Avalonia.Data.Binding(nameof(vm.Scene)) { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay });
        var subjectSelect = Button("选择人物照片", async () =>
        {
            var path = await picker.PickImageAsync();
            if (path is not null) vm.IdentityPhotoPath = path;
        });
        var referenceSelect = Button("选择参考视频", async () =>
        {
            var path = await picker.PickVideoAsync();
            if (path is not null) vm.ReferenceVideoPath = path;
        });
        var backgroundSummary = BoundText(vm, nameof(vm.BackgroundSummary), 12, "#AAB2C3");
        var backgroundSelect = Button("选择背景图", async () =>
        {
            var path = await picker.PickImageAsync();
            if (path is not null) vm.SetBackground(path);
        });
        var backgroundClear = Button("清除背景", vm.ClearBackground);
        var replicate = new CheckBox { Content = "按参考视频逐镜复刻", IsChecked = vm.ReplicateReference };
        replicate.IsCheckedChanged += (_, _) => vm.ReplicateReference = replicate.IsChecked == true;
        var settings = Card(Column(
            Text("拍摄设置", 16, "#F2F3F5"),
            Row(Field("时长", duration), Field("出镜人物", identity)),
            Row(themeBox, sceneBox),
            Row(subjectSelect, referenceSelect, replicate),
            Row(backgroundSummary, backgroundSelect, backgroundClear)));

        var status = BoundText(vm, nameof(vm.StatusText), 13, "#CFC7F7");
        status.TextWrapping = TextWrapping.Wrap;
        var problem = BoundText(vm, nameof(vm.ProblemText), 13, "#F1706F");
        problem.TextWrapping = TextWrapping.Wrap;
        scripts = new StackPanel { Spacing = 10 };
        // Redraws the scripts once generation finishes. The token is read from the field at click
        // time, not when the page is built.
        var generateScript = Button("创建项目并生成剧本", async () => { await vm.GenerateScriptsAsync(productVideoLifetime!.Token); RenderScripts(scripts, vm); });
        generateScript.Classes.Add("primary");
        var generateStoryboard = Button("生成分镜", async () => { await vm.GenerateStoryboardAsync(productVideoLifetime!.Token); RenderScripts(scripts, vm); });
        // No explicit redraw here: progress reaches the page through vmChanged and the polling
        // timer.
        var generateVideo = Button("生成 30 秒视频", () => vm.SubmitVideoAsync(productVideoLifetime!.Token));
        generateVideo.Classes.Add("primary");
        var openOutput = Button("打开成片目录", RevealLocalVideo);
        var actions = Row(generateScript, generateStoryboard, generateVideo, openOutput);
        var productionHistory = Card(Column(Text("剧本与分镜", 16, "#F2F3F5"),
            scripts, actions, status, problem));

        // Embedded mode has a single star row. The standalone layout puts the header in an Auto
        // row above the body.
        var page = new Grid { RowDefinitions = new RowDefinitions(embedded ? "*" : "Auto,*"), RowSpacing = 16 };
        if (embedded)
        {
            // The embedded workspace gets its own reference, theme, scene and replicate controls
            // bound to the same view model. Its buttons do not redraw anything themselves;
            // vmChanged does.
            var embeddedReference = Button("选择参考视频", async () =>
            {
                var path = await picker.PickVideoAsync();
                if (path is not null) vm.ReferenceVideoPath = path;
            });
            var embeddedTheme = new TextBox { Watermark = "主题（可选）", MinHeight = 36 };
            embeddedTheme.Bind(TextBox.TextProperty,
                new Avalonia.Data.Binding(nameof(vm.Theme)) { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay });
            var embeddedScene = new TextBox { Watermark = "场景（可选）", MinHeight = 36 };
            embeddedScene.Bind(TextBox.TextProperty,
                new Avalonia.Data.Binding(nameof(vm.Scene)) { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay });
            var embeddedReplicate = new CheckBox { Content = "复刻参考视频的镜头和动作", IsChecked = vm.ReplicateReference };
            embeddedReplicate.IsCheckedChanged += (_, _) => vm.ReplicateReference = embeddedReplicate.IsChecked == true;
            var regenerate = Button("重新生成剧本", () => vm.GenerateScriptsAsync(productVideoLifetime!.Token));
            var storyboard = Button("生成分镜", () => vm.GenerateStoryboardAsync(productVideoLifetime!.Token));
            var generate = Button("合成视频", () => vm.SubmitVideoAsync(productVideoLifetime!.Token));
            generate.Classes.Add("primary");
            var open = Button("打开成片目录", RevealLocalVideo);
            var embeddedStatus = BoundText(vm, nameof(vm.StatusText), 13, "#CFC7F7");
            embeddedStatus.TextWrapping = TextWrapping.Wrap;
            var embeddedProblem = BoundText(vm, nameof(vm.ProblemText), 13, "#F1706F");
            embeddedProblem.TextWrapping = TextWrapping.Wrap;
            // This call fills embeddedRefresh and embeddedPlayer through its out parameters.
            var creative = BuildEmbeddedScriptWorkspace(vm, productBox, embeddedTheme, embeddedScene,
                embeddedReference, embeddedReplicate, regenerate, storyboard, generate, open,
                embeddedStatus, embeddedProblem, embeddedHistory,
                out embeddedRefresh, out embeddedPlayer);
            page.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = creative
            });
        }
        else
        {
            page.Children.Add(header);
            var settingsPane = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Column(productBox, materialBox, settings, productionHistory)
            };
            // The 248-pixel first column matches the rail's fixed width.
            var studio = new Grid { ColumnDefinitions = new ColumnDefinitions("248,*"), ColumnSpacing = 16 };
            studio.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = rail });
            Grid.SetColumn(settingsPane, 1); studio.Children.Add(settingsPane);
            Grid.SetRow(studio, 1); page.Children.Add(studio);
        }
        // The initial render follows the restore, so the page shows the restored inputs the next
        // request uses. Later renders happen only through the vmChanged handler below.
        Safe(async () =>
        {
            await vm.RestoreAsync(productVideoLifetime!.Token);
            RenderProducts(products, productHint, vm);
            RenderMaterials(materials, vm);
            RenderScripts(scripts, vm);
            embeddedRefresh?.Invoke();
        });
        // Products, materials and scripts are re-rendered only when the project, its scripts or
        // its storyboard change. Other property changes do not redraw these panels.
        vmChanged = (_, args) =>
        {
            if (args.PropertyName is nameof(vm.ProjectSummary) or nameof(vm.ScriptsState) or nameof(vm.SelectedScript)
                or nameof(vm.StoryboardState) or nameof(vm.StoryboardCountText) or nameof(vm.HasStoryboardSlots))
            {
                embeddedRefresh?.Invoke();
                RenderProducts(products, productHint, vm);
                RenderMaterials(materials, vm);
                RenderScripts(scripts, vm);
            }
        };
        vm.PropertyChanged += vmChanged;
        productVideoPoller = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        productVideoPoller.Tick += async (_, _) =>
        {
            // In embedded mode with no work running and nothing to poll, a tick only refreshes the
            // workspace. Otherwise it polls only while NeedsPolling is true and this page's
            // lifetime is still live. In standalone mode with NeedsPolling false, the tick returns
            // without doing anything.
            if (!vm.IsBusy && !vm.NeedsPolling && embeddedRefresh is not null) { embeddedRefresh(); return; }
            // The pattern captures the lifetime in a local, so the token passed on comes from the
            // same instance that was just checked.
            if (!vm.NeedsPolling || ownedLifetime is not { IsCancellationRequested: false } lifetime) return;
            await vm.PollVideoAsync(lifetime.Token);
        };
        productVideoPoller.Start();
        // Keeping this page's own timer and lifetime lets detach and return stop this page's work
        // even after a later call has replaced the shared fields.
        ownedPoller = productVideoPoller;
        ownedLifetime = productVideoLifetime;
        ownedVm = vm;
        // Detaching cancels this page's requests, unsubscribes the redraw handler and stops its
        // timer. The shared productVideoPoller field is not cleared here.
        page.DetachedFromVisualTree += (_, _) =>
        {
            ownedLifetime?.Cancel();
            if (vmChanged is not null) vm.PropertyChanged -= vmChanged;
            ownedPoller?.Stop();
        };
        return page;

        // Opens the folder of the finished video, downloading it first when only the cloud copy
        // exists.
        async Task RevealLocalVideo()
        {
            // A blank result opens nothing. When the path has no directory part, the path itself
            // is opened.
            var path = await vm.EnsureLocalVideoAsync(productVideoLifetime!.Token);
            if (!string.IsNullOrWhiteSpace(path)) MacShell.Open(Path.GetDirectoryName(path) ?? path);
        }

        // Lists the account's projects under 历史项目, each with 打开 and 删除; the list is
        // replaced only once the answer is in, and a failed listing is logged and shown in place.
        async Task RenderEmbeddedSessionsAsync()
        {
            IReadOnlyList<ProductVideoProjectView> projects;
            try
            {
                // The token is read from the field, so a rebuilt page cancels this request too.
                projects = await vm.ListProjectsAsync(productVideoLifetime!.Token);
            }
            catch (Exception ex)
            {
                AIVideoStudio.App.Services.Logger.Write($"历史项目列表读取失败（嵌入式剧本工作区）：{ex}");
                embeddedSessions.Children.Clear();
                embeddedSessions.Children.Add(Text("历史项目暂时无法读取，请检查登录状态或网络连接。", 12, "#F1706F"));
                return;
            }
            // The old list is cleared only after a successful answer. A slow reply leaves the
            // previous entries visible until it arrives.
            embeddedSessions.Children.Clear();
            if (projects.Count == 0) embeddedSessions.Children.Add(Text("还没有历史剧本项目。", 12, "#AAB2C3"));
            // At most the first 8 projects are listed. The empty message and the loop are
            // exclusive in practice, because with no projects the loop adds nothing.
            foreach (var project in projects.Take(8))
                embeddedSessions.Children.Add(Card(Row(
                    Text($"{project.Title} · {project.DurationSeconds} 秒", 13, "#F2F3F5"),
                    Button("打开", () => OpenProductVideoCreationAsync(vm, project, embeddedRefresh, RenderEmbeddedSessionsAsync)),
                    Button("删除", () => DeleteProjectFromMineAsync(vm, project, RenderEmbeddedSessionsAsync)))));
        }
    }

    // Runs a view model command and waits for its work, so the button that started it stays
    // disabled until the command has finished.
    private static Task AwaitFireAndForgetAsync(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command) => command.ExecuteAsync(null);
}
