/*
 * Builds the main window's sidebar navigation and switches the page shown beside it.
 * RebuildNavigation fills the navigation panel with section headers and items, filtered by sign-in
 * state and account permissions, then rebuilds the footer utilities. ApplySidebarState switches
 * between the collapsed and expanded layouts and rebuilds both the navigation and the account
 * area. Navigate is the central route switch: it checks sign-in, remaps routes the account may not
 * use, stops running workspaces, advances generation counters and then replaces the page content.
 * The creation page, its video tool menu and the file pickers change composer state and call back
 * into Navigate.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Mac.Platform;
using System;
using System.Threading;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Clears the navigation panel and adds headers and items in display order. It reads
    /// sidebarCollapsed and route, so anything that changes either must call it again, as
    /// ApplySidebarState and Navigate do.
    /// </summary>
    private void RebuildNavigation()
    {
        void Header(string title)
        {
            var t = Text(title, 11, "#7F899D"); t.Margin = new Thickness(14, 12, 8, 2); t.FontWeight = FontWeight.SemiBold; navigation.Children.Add(t);
        }
        void Item(string name)
        {
            // The account access item opens its dialog instead of changing route. It gets a
            // control name so it can be found directly.
            var b = name == "账号权限" ? Button(name, ShowAccountAccessAsync) : Button(name, () => Navigate(name));
            if (name == "账号权限") b.Name = "AccountAccessEntry";
            // When collapsed, the item shows only its icon; the name remains available through the
            // automation name and tooltip set below.
            b.Content = sidebarCollapsed ? OutlineIcon(name) : Row(OutlineIcon(name), Text(name, 14, "#F2F3F5"));
            // While signed out, every item is disabled and dimmed to 42 percent opacity. Navigate
            // checks sign-in again on its own.
            b.IsEnabled = AIVideoStudio.Core.Services.CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings); b.Opacity = b.IsEnabled ? 1 : .42;
            // The selected class is applied by exact string match with route, so route must
            // already hold the new name before this rebuild runs.
            b.Classes.Add("navigation"); if (name == route) b.Classes.Add("selected");
            b.HorizontalAlignment = HorizontalAlignment.Stretch; b.HorizontalContentAlignment = sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left; b.Padding = sidebarCollapsed ? new Thickness(4, 10) : new Thickness(14, 12);
            AutomationProperties.SetName(b, name); ToolTip.SetTip(b, name); navigation.Children.Add(b);
        }
        navigation.Children.Clear();
        Header("创作"); Item("风格拍摄场"); Item("拍视频"); Item("OOTD 拍视频"); Item("买家秀"); Item("拍照片"); Item("详情制作");
        Header("素材"); Item("商品库"); Item("模特库"); Item("风格库");
        // The item appears only when qianchuanAllowed is set and qianchuanAccessScope equals the
        // current PhotoBatchSession() value, so access recorded for another session hides it.
        if (qianchuanAllowed && qianchuanAccessScope == PhotoBatchSession()) Item("千川素材");
        if (AIVideoStudio.Core.Services.CloudAdmin.CanUseVideoDownload(AIVideoStudio.App.Services.Settings)) Item("视频下载"); Header("记录"); Item("任务历史");
        // The management header appears for a main account or an admin. Each item then has its own
        // check: sub-account management needs the main account, site-wide tasks also needs owner
        // rights, and account access needs admin. For example, an admin on a sub-account sees the
        // header with only the account access item.
        if (AIVideoStudio.Core.Services.CloudIdentity.IsUsingMainAccount(AIVideoStudio.App.Services.Settings) || AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings))
        { Header("管理"); if (AIVideoStudio.Core.Services.CloudIdentity.IsUsingMainAccount(AIVideoStudio.App.Services.Settings)) { Item("子账号管理"); if (AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsOwner(AIVideoStudio.App.Services.Settings)) Item("全站任务"); } if (AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings)) Item("账号权限"); }
        if (AIVideoStudio.Core.Services.CloudAdmin.CanUsePrintCenter(AIVideoStudio.App.Services.Settings)) { Header("VIP 专区"); Item("印花中心"); }
        // The scroll offset is reset to the top because the item list may have changed length.
        Header("系统"); Item("设置"); RebuildSidebarUtilities(); sidebarNavigationScroll.Offset = default;
    }

    /// <summary>
    /// Rebuilds the footer from scratch. The guidance pair sits side by side in two columns when
    /// expanded and is stacked in two rows when collapsed. The existing accountArea control is
    /// added again after Clear, which detaches it first.
    /// </summary>
    private void RebuildSidebarUtilities()
    {
        sidebarFooter.Children.Clear();
        var guidance = new Grid { Name = "SidebarGuidanceActions", ColumnDefinitions = new(sidebarCollapsed ? "*" : "*,*"), RowDefinitions = new(sidebarCollapsed ? "Auto,Auto" : "Auto"), ColumnSpacing = 6, RowSpacing = 4 };
        // Opens guided help for the tour matching the current page. Task.CompletedTask adapts the
        // synchronous call to the Func<Task> that CfgBtn expects.
        var tour = CfgBtn("带我操作", "ContextGuideButton", () => { OpenGuidedHelp(CurrentGuideTour()); return Task.CompletedTask; }, true);
        // Stored in a field, so every rebuild replaces the reference with the new button.
        guideCenterEntry = CfgBtn("操作引导", "GuideCenterButton", () => { OpenGuidedHelp(); return Task.CompletedTask; }, true);
        guidance.Children.Add(tour);
        // Collapsed places this button at row 1, column 0, under the tour button; expanded places
        // it at row 0, column 1.
        Grid.SetColumn(guideCenterEntry, sidebarCollapsed ? 0 : 1); Grid.SetRow(guideCenterEntry, sidebarCollapsed ? 1 : 0); guidance.Children.Add(guideCenterEntry);
        sidebarFooter.Children.Add(guidance);
        sidebarFooter.Children.Add(CfgBtn("联系我", "ContactButton", () => ShowHelpCenterAsync(), false));
        sidebarFooter.Children.Add(accountArea);
        // Runs after the footer is populated, so it acts on the newly created guide buttons.
        RenderGuideInvitation();
    }

    // A sidebar footer button: collapsed, it shows only its outline icon with the label as tip;
    // the guidance pair (compact) shares one row, so it takes less padding.
    private Button CfgBtn(string label, string name, Func<Task> action, bool compact)
    {
        var button = Button(label, action);
        button.Name = name;
        button.Margin = new Thickness(0);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        // Non-compact buttons keep the padding that Button assigns.
        if (compact) button.Padding = new Thickness(6, 7);
        if (sidebarCollapsed) button.Content = CompactIcon(label);
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        return button;
    }

    private void ToggleSidebar()
    {
        // Flipping the flag alone changes nothing visible; ApplySidebarState recomputes every size
        // that depends on it.
        sidebarCollapsed = !sidebarCollapsed;
        ApplySidebarState();
    }

    private void ApplySidebarState()
    {
        // The sidebar column is 48 wide when collapsed and 232 when expanded.
        rootLayout.ColumnDefinitions[0].Width = new GridLength(sidebarCollapsed ? 48 : 232);
        sidebar.Margin = sidebarCollapsed ? new Thickness(3, 32, 4, 16) : new Thickness(14, 32, 14, 16);
        // Leave a little separation from the navigation region's scroller so
        // the brand and close control do not read as part of the scroll rail.
        sidebarHeader.Margin = sidebarCollapsed ? new Thickness(0, 0, 0, 24) : new Thickness(8, 0, 0, 24);
        sidebarToggle.Padding = sidebarCollapsed ? new Thickness(6) : new Thickness(10);
        sidebarBrand.IsVisible = !sidebarCollapsed;
        // With the brand hidden, the toggle spans both header columns and is centred; expanded, it
        // sits right-aligned in column 1 next to the brand.
        Grid.SetColumn(sidebarToggle, sidebarCollapsed ? 0 : 1);
        Grid.SetColumnSpan(sidebarToggle, sidebarCollapsed ? 2 : 1);
        sidebarToggle.HorizontalAlignment = sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        sidebarToggle.Content = CompactIcon(sidebarCollapsed ? "展开侧栏" : "收起侧栏");
        var name = sidebarCollapsed ? "展开左侧栏" : "收起左侧栏";
        AutomationProperties.SetName(sidebarToggle, name);
        ToolTip.SetTip(sidebarToggle, name);
        // Navigation items and footer buttons choose between icon-only and labelled content at
        // build time, so both must be rebuilt after the state changes.
        RebuildNavigation();
        RebuildAccountArea();
    }

    private void RebuildAccountArea()
    {
        // Any open flyout is hidden and dropped before its summary is replaced, so a popup
        // belonging to discarded content is not left on screen.
        accountFlyout?.Hide();
        accountFlyout = null;
        accountArea.Content = AIVideoStudio.Core.Services.CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings) ? BuildSignedInAccountSummary() : BuildSignedOutAccountSummary();
    }

    private void ClientNavigationRequested(string tag)
    {
        // Maps the known tags to route names. Any other tag is passed through as a route name, and
        // Navigate builds the composer page for names it does not list.
        var destination = tag switch
        {
            "shoot-video" => "拍视频",
            "shoot-photo" => "拍照片",
            "studio" => "风格拍摄场",
            "history" => "任务历史",
            _ => tag,
        };
        // Navigate only on the UI thread and only while the window is visible.
        Dispatcher.UIThread.Post(() =>
        {
            // Visibility is checked when the posted action runs, not when the request arrives.
            if (IsVisible) Navigate(destination);
        });
    }

    private void Navigate(string name)
    {
        // A Navigate call made while another is running returns without effect. The finally block
        // clears the flag, so an exception thrown by a page builder does not block later
        // navigation.
        if (navigating) return;
        if (!AIVideoStudio.Core.Services.CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings))
        {
            ShowLoginGate();
            return;
        }
        // Routes the account may not use become 新建任务, which is resolved below to the photo or
        // video page.
        if (name == "印花中心" && !AIVideoStudio.Core.Services.CloudAdmin.CanUsePrintCenter(AIVideoStudio.App.Services.Settings)) name = "新建任务";
        if (name == "视频下载" && !AIVideoStudio.Core.Services.CloudAdmin.CanUseVideoDownload(AIVideoStudio.App.Services.Settings)) name = "新建任务";
        navigating = true;
        try
        {
            StopVideoDownload();
            ClearGuideLocation();
            StopSettingsWorkspace();
            historyWorkspace?.Stop();
            historyWorkspace = null;
            // Any live log page from an earlier history visit must not update
            // after the user has opened create, garment, or settings UI.
            Interlocked.Increment(ref historyLogGeneration);
            // The history log is stopped only after the generation has been advanced, so an update
            // already in flight finds a stale generation.
            historyTaskLog?.Stop();
            // Advancing the generation prevents an in-flight creation operation
            // from publishing stale state back into a recreated page.
            Interlocked.Increment(ref creationOperationGeneration);
            // The photo screen token is cancelled and replaced only while no video batch operation
            // exists, so a running batch keeps its token.
            if (videoBatchOperation == null) { photoScreenLifetime.Cancel(); photoScreenLifetime.Dispose(); photoScreenLifetime = new(); }
            // For example, when the composer holds an image task, 新建任务 becomes 拍照片, and that name
            // then sets TaskKind to Image on the next line.
            if (name == "新建任务") name = vm.Composer.IsImageTask ? "拍照片" : "拍视频";
            if (name is "拍照片" or "风格拍摄场") vm.Composer.TaskKind = AIVideoStudio.Core.Models.JobTaskKind.Image;
            if (name == "拍视频") vm.Composer.TaskKind = AIVideoStudio.Core.Models.JobTaskKind.Video;
            qianchuanView?.Stop(); qianchuanView = null;
            // StopGarmentLibrary receives true only when leaving 商品库 for a different route.
            printCenter?.Stop(); printCenter = null; StopStyleLibrary(); StopGarmentLibrary(route == "商品库" && name != "商品库"); StopModelLibraryViews(); CancelManagedPreviews();
            // Route is assigned before RebuildNavigation so the selected highlight follows the new
            // page.
            route = name; management = null; managementDetail = null; managedPreviews.Clear(); notification.Text = "";
            RebuildNavigation();
            // 拍视频, 拍照片 and any unlisted name fall through to ComposerPage. The print center page
            // is also stored in printCenter so a later Navigate can stop it; its callback opens
            // 商品库.
            page.Content = name switch
            {
                "视频下载" => VideoDownloadPage(),
                "千川素材" => QianchuanPage(),
                "风格拍摄场" => StyleStudioPage(),
                "OOTD 拍视频" => OotdWorkspacePage(),
                "买家秀" => BuyerShowPage(),
                "详情制作" => DetailProductionPage(),
                "剧本拍片" => ProductVideoPage(embedded: false),
                "印花中心" => printCenter = new(this, () => Navigate("商品库")),
                "风格库" => StyleLibraryPage(),
                "商品库" => GarmentLibraryPage(),
                "模特库" => ModelLibraryPage(),
                "批量任务" => BatchPage(),
                "任务历史" => HistoryPage(),
                "设置" => SettingsWorkspace(),
                "子账号管理" => ManagementPage(false),
                "全站任务" => ManagementPage(true),
                _ => ComposerPage()
            };
        }
        finally { navigating = false; }
    }

    private Control ComposerPage()
    {
        var composer = vm.Composer;
        // These fields record whether the page was built in LIVE or script mode. Script mode means
        // a video task with presentation index 3.
        lastCreationLiveMode = composer.IsLiveVideo;
        lastCreationScriptMode = !composer.IsImageTask && composer.VideoPresentationIndex == 3;
        var scriptPresentation = !composer.IsImageTask && composer.VideoPresentationIndex == 3;
        var longVideo = !composer.IsImageTask && composer.IsLongVideoWorkspace;
        // Rows, top to bottom: header, context strip, workspace, footer.
        var content = new Grid { Name = "CreationPageLayout", RowDefinitions = new("Auto,Auto,*,Auto"), RowSpacing = 12 };
        // Keep the page title from being clipped by the fixed page rows below.
        var header = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 12, MinHeight = 36 };
        header.Children.Add(Text(composer.IsImageTask ? "拍照片" : "拍视频", 24, "#F2F3F5"));
        var subtitle = BoundText(composer, composer.IsImageTask ? "PhotoWorkspaceHelp" : "VideoPageSubtitle", 13, "#A2A7B0");
        subtitle.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(subtitle, 1); header.Children.Add(subtitle);
        Control? videoTools = null;
        if (!composer.IsImageTask) { videoTools = VideoToolMenu(); Grid.SetColumn(videoTools, 2); header.Children.Add(videoTools); }
        if (composer.IsImageTask) AddPhotoFinishEntry(header);
        content.Children.Add(header);

        var context = CreationContextStrip();
        // The strip is hidden for script presentation and for the long video workspace when the
        // page is built.
        context.IsVisible = !scriptPresentation && !longVideo; Grid.SetRow(context, 1); content.Children.Add(context);
        var workspace = longVideo ? LongVideoWorkspacePage() : CreationWorkspace(); Grid.SetRow(workspace, 2); content.Children.Add(workspace);
        // When no footer applies, a zero-height spacer keeps row 3 occupied.
        var footer = scriptPresentation || longVideo
            ? new Border { Name = "CreationScriptFooterSpacer", Height = 0 }
            : CreationFooter(); Grid.SetRow(footer, 3); content.Children.Add(footer);
        // Adapts the layout on each resize. A zero size from a control that has not yet been
        // measured counts as neither short nor narrow. For example, a height of 480 hides the
        // subtitle and the context strip and sets row spacing to 8; a width of 850 moves the video
        // tools onto a second header row that spans both columns.
        content.SizeChanged += (_, _) =>
        {
            var shortHeight = content.Bounds.Height is > 0 and < 520;
            subtitle.IsVisible = !scriptPresentation && !shortHeight;
            context.IsVisible = !scriptPresentation && !shortHeight;
            if (videoTools != null)
            {
                var compact = content.Bounds.Width is > 0 and < 900;
                header.RowDefinitions = new(compact ? "Auto,Auto" : "Auto");
                header.ColumnDefinitions = new(compact ? "Auto,*" : "Auto,*,Auto");
                Grid.SetRow(videoTools, compact ? 1 : 0); Grid.SetColumn(videoTools, compact ? 0 : 2); Grid.SetColumnSpan(videoTools, compact ? 2 : 1);
            }
            content.RowSpacing = shortHeight ? 8 : 12;
        };
        var root = new Grid(); root.Children.Add(content);
        return root;
    }

    private Control VideoToolMenu()
    {
        var composer = vm.Composer;
        // Six equal columns hold five presentation tabs and the long video segment, all in one
        // radio group.
        var menu = new Grid { Name = "VideoToolMenu", ColumnDefinitions = new("*,*,*,*,*,*"), ColumnSpacing = 3, MinWidth = 430 };
        void tab(string title, string name, int index)
        {
            // The index is both the presentation index the option selects and its grid column.
            var b = new RadioButton { Name = name, Content = title, GroupName = "VideoToolPresentation", MinWidth = 0, MinHeight = 34, Padding = new(8, 5), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            b.Classes.Add("photo-segment");
            // The binding is one-way, so the tab shows checked exactly when VideoPresentationIndex
            // equals its index. Clicks change the composer, and the binding reflects the change.
            b.Bind(RadioButton.IsCheckedProperty, new Binding("VideoPresentationIndex") { Source = composer, Mode = BindingMode.OneWay, Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(value => value == index) });
            b.Click += (_, _) =>
            {
                var longWorkspace = composer.IsLongVideoWorkspace;
                // Script mode always leaves the long workspace. The page is rebuilt only if it was
                // showing the long workspace; otherwise the index change alone updates the
                // existing page.
                if (index == 3)
                {
                    composer.IsLongVideoWorkspace = false;
                    composer.VideoPresentationIndex = index;
                    if (longWorkspace) Navigate("拍视频");
                    return;
                }
                // Coming from the standalone script page, any other tab returns to the video
                // composer page.
                if (route == "剧本拍片")
                {
                    composer.IsLongVideoWorkspace = false;
                    composer.VideoPresentationIndex = index;
                    Navigate("拍视频");
                    return;
                }
                // The index is written only when it differs, so clicking the current tab raises no
                // change.
                if (composer.VideoPresentationIndex != index) composer.VideoPresentationIndex = index;
                if (longWorkspace)
                {
                    composer.IsLongVideoWorkspace = false;
                    Navigate("拍视频");
                }
            };
            Grid.SetColumn(b, index);
            menu.Children.Add(b);
        }
        tab("单套", "VideoToolSingle", 0); tab("多套合集", "VideoToolCollection", 1); tab("多人同框", "VideoToolGroup", 2); tab("剧本拍片", "VideoToolScript", 3); tab("LIVE 视频", "VideoToolLive", 4);
        var longSegment = new RadioButton { Name = "VideoToolLong", Content = "长视频", GroupName = "VideoToolPresentation", MinWidth = 0, MinHeight = 34, Padding = new(8, 5), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        longSegment.Classes.Add("photo-segment");
        // This segment's checked state follows IsLongVideoWorkspace rather than the presentation
        // index.
        longSegment.Bind(RadioButton.IsCheckedProperty, new Binding("IsLongVideoWorkspace") { Source = composer, Mode = BindingMode.OneWay });
        longSegment.Click += (_, _) => OpenLongVideo();
        Grid.SetColumn(longSegment, 5); menu.Children.Add(longSegment);
        return menu;
    }

    // The long video segment opens the long video workspace of the video page once.
    private void OpenLongVideo()
    {
        var composer = vm.Composer;
        // Returns early when the workspace is already open, so repeated clicks do not rebuild the
        // page.
        if (composer.IsLongVideoWorkspace) return;
        composer.IsLongVideoWorkspace = true;
        Navigate("拍视频");
    }

    private Border CreationContextStrip()
    {
        var composer = vm.Composer;
        var label = Text(composer.IsImageTask ? "当前拍摄" : "当前视频", 12, "#CFC7F7");
        var summary = BoundText(composer, composer.IsImageTask ? "PhotoInputHelp" : "VideoSummary", 12, "#DDE1EA");
        summary.TextWrapping = TextWrapping.NoWrap; summary.TextTrimming = TextTrimming.CharacterEllipsis;
        var state = BoundText(composer, "StatusBar", 11, "#9FA8BC");
        state.HorizontalAlignment = HorizontalAlignment.Right;
        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(label); Grid.SetColumn(summary, 1); grid.Children.Add(summary); Grid.SetColumn(state, 2); grid.Children.Add(state);
        var border = new Border { Name = "CreationContextStrip", Background = Brush.Parse("#211E31"), BorderBrush = Brush.Parse("#4D426C"), BorderThickness = new(1), CornerRadius = new(10), Padding = new(12, 8), Child = grid };
        // Below a width of 620, the status text is hidden and the summary wraps instead of being
        // truncated with an ellipsis.
        border.SizeChanged += (_, e) => { var compact = e.NewSize.Width < 620; state.IsVisible = !compact; summary.TextWrapping = compact ? TextWrapping.Wrap : TextWrapping.NoWrap; };
        return border;
    }

    private async Task PickModels()
    {
        if (!RequireClientSignIn()) return;
        // A picker is inherently async. Bind the file handoff to the signed-in
        // shared scope observed when selection began, not to whatever account
        // happens to be active after a long native dialog returns.
        var originatingScope = AIVideoStudio.Core.Services.GuidedTourScope.ForSettings(AIVideoStudio.App.Services.Settings);
        var paths = await picker.PickImagesAsync();
        // Selected files are discarded if the scope has changed or the user is no longer signed
        // in.
        if (originatingScope != AIVideoStudio.Core.Services.GuidedTourScope.ForSettings(AIVideoStudio.App.Services.Settings) || !RequireClientSignIn()) return;
        // After the images are appended, 新建任务 opens the photo or video page according to the
        // composer's current task kind.
        ShowPickResult(vm.Composer.AppendImagePathsDetailed(paths)); Navigate("新建任务");
    }

    private async Task PickVideo()
    {
        var path = await picker.PickVideoAsync();
        // A null path, which is what a cancelled picker returns, leaves everything unchanged. The
        // timestamp check is awaited before navigating, so the page is built after it finishes.
        if (path != null) { vm.Composer.SetVideoPath(path); await vm.Composer.CheckSelectedVideoTimestampAsync(); Navigate("新建任务"); }
    }

    private void ShowPickResult(ImageAppendResult result)
    {
        // Only unreadable files produce a message; otherwise the notification text is left
        // unchanged.
        if (result.HasUnreadable) notification.Text = result.UnreadableText;
    }
}
