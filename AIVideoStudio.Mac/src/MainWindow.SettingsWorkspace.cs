/*
 * Builds the main window's settings page as a scrollable column of cards: generation defaults,
 * output and runtime limits, data location, about and updates, and the usage guide. Most controls
 * bind straight to vm.Settings, and the settings are loaded once, when the content panel first
 * joins the visual tree. Several actions are guarded by the delegate that CaptureSettingsOwner
 * returns for the content panel, and most helper methods receive that panel as their first
 * argument. Resize handlers switch the card grid and the output-folder row between wide and narrow
 * layouts. A scroll-size handler sets the panel's left margin.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the ScrollViewer around the page, not the panel named SettingsWorkspace; the local
    /// flags, handlers and controls declared here are captured by closures and live as long as the
    /// controls that reference them.
    /// </summary>
    private Control SettingsWorkspace()
    {
        var content = new StackPanel
        {
            Name = "SettingsWorkspace",
            Spacing = 20,
            MaxWidth = 1440,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Guards the load so a second attach event cannot call Load again; the closure keeps the
        // flag for the lifetime of the handler.
        var loaded = false;
        // Declared as null first so the lambda's variable exists before assignment and the detach
        // handler can unsubscribe this exact delegate.
        EventHandler<VisualTreeAttachmentEventArgs>? attach = null;
        attach = (_, _) =>
        {
            if (loaded)
            {
                return;
            }

            loaded = true;
            // CaptureSettingsOwner returns a delegate, which is handed to Load rather than invoked
            // here.
            vm.Settings.Load(CaptureSettingsOwner(content));
        };
        content.AttachedToVisualTree += attach;
        var colHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16
        };
        var header = Column(Text("设置", 28, "#F2F3F5"), SettingsCaption("管理生成默认值与本机运行设置。"));
        header.Spacing = 4;
        colHeader.Children.Add(header);
        // Created here but only added to the About card further down; the click runs the intro
        // only when the owner delegate returns true.
        var shootingIntro = SettingsButton("SettingsShootingIntro", "查看本次更新", async () => { if (CaptureSettingsOwner(content)()) await ShowShootingIntroAsync(); });
        var seeAllHighlights = SettingsButton("SettingsHighlights", "新版功能", async () => { if (CaptureSettingsOwner(content)()) await OpenReleaseHighlightsAsync(); });
        seeAllHighlights.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(seeAllHighlights, 1);
        colHeader.Children.Add(seeAllHighlights);
        content.Children.Add(colHeader);
        // The "\n" splits the notice into a title line and an explanation line.
        var warning = SettingsCaption("暂时不能生成\n还没有可用的生成服务，请联系管理员配置。");
        warning.Name = "SettingsProviderWarning";
        // Shown only while the view model reports that no generation service is available.
        warning.Bind(Visual.IsVisibleProperty, new Binding(nameof(vm.Settings.HasNoProvider)) { Source = vm.Settings });
        content.Children.Add(warning);
        var headline = BoundText(vm.Settings, nameof(vm.Settings.StatusHeadline), 13, "#A2A7B0");
        headline.Name = "SettingsStatusHeadline";
        var details = new SelectableTextBlock { Name = "SettingsStatusDetails", TextWrapping = TextWrapping.Wrap };
        details.Bind(TextBlock.TextProperty, new Binding(nameof(vm.Settings.StatusDetails)) { Source = vm.Settings });
        var status = new StackPanel { Spacing = 6 };
        status.Children.Add(headline);
        status.Children.Add(details);
        // The whole headline and details block is hidden when there is no status message to show.
        status.Bind(Visual.IsVisibleProperty, new Binding(nameof(vm.Settings.HasStatusMessage)) { Source = vm.Settings });
        content.Children.Add(status);
        // Maps severity to the headline colour: Success is green, Error is red, and every other
        // value falls back to the same grey as captions.
        void applyStatusSeverity()
        {
            headline.Foreground = vm.Settings.StatusSeverity switch
            {
                MessageSeverity.Success => Brush.Parse("#8ED5A1"),
                MessageSeverity.Error => Brush.Parse("#F1706F"),
                _ => Brush.Parse("#A2A7B0")
            };
            // The severity name is the accessible name, so screen readers report what the colour
            // shows.
            AutomationProperties.SetName(status, vm.Settings.StatusSeverity.ToString());
        }
        // Reacts only to StatusSeverity changes; the text itself follows through the bindings
        // above.
        PropertyChangedEventHandler severity = (_, args) =>
        {
            if (args.PropertyName == nameof(vm.Settings.StatusSeverity))
            {
                applyStatusSeverity();
            }
        };
        vm.Settings.PropertyChanged += severity;
        // Detaching removes both the attach handler and the severity handler from vm.Settings, so
        // the view model no longer references this page's closures; a later re-attach neither
        // reloads nor recolours.
        content.DetachedFromVisualTree += (_, _) =>
        {
            content.AttachedToVisualTree -= attach;
            vm.Settings.PropertyChanged -= severity;
        };
        // Applied once up front because the handler only fires on later changes.
        applyStatusSeverity();
        // Starts in the single-column shape, with the second column at zero width and the
        // secondary panel in row 1.
        var columns = new Grid
        {
            Name = "SettingsColumns",
            ColumnDefinitions = new ColumnDefinitions("*,0"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 16
        };
        var settingGroups = new StackPanel { Spacing = 16 };
        var secondary = new StackPanel { Name = "SettingsSecondaryPanel", Spacing = 16 };
        Grid.SetRow(secondary, 1);
        columns.Children.Add(settingGroups);
        columns.Children.Add(secondary);
        content.Children.Add(columns);
        // Below 1000 pixels the secondary panel sits under the main groups; at or above it moves
        // beside them with a 1.65 to 1 split. For a 1200-pixel grid, 1184 pixels remain after the
        // 16-pixel gap, giving about 737 and 447.
        columns.SizeChanged += (_, _) =>
        {
            var oneColumn = columns.Bounds.Width < 1000;
            // Returns early when the panel is already placed for the current width, so the column
            // definitions are not replaced on every resize.
            if (Grid.GetColumn(secondary) == (oneColumn ? 0 : 1)
                && Grid.GetRow(secondary) == (oneColumn ? 1 : 0))
            {
                return;
            }

            Grid.SetColumn(secondary, oneColumn ? 0 : 1);
            Grid.SetRow(secondary, oneColumn ? 1 : 0);
            columns.ColumnDefinitions = oneColumn
                ? new ColumnDefinitions("*,0")
                : new ColumnDefinitions("1.65*,*");
        };

        var defaults = SettingsCard("SettingsDefaults", "生成参数默认值", out var defaultsBody);
        settingGroups.Children.Add(defaults);
        defaultsBody.Children.Add(SettingsCaption("设置新任务使用的默认参数。"));
        // Each segment row pairs labels with a property name, a getter and a setter; the selected
        // segment is an index into the label array, so 0 picks the first label.
        defaultsBody.Children.Add(SettingsSegments(vm.Settings, "默认服务模式", "DefaultModeSeg", new[] { "标准模式", "专业模式" }, nameof(vm.Settings.DefaultModeIndex), () => vm.Settings.DefaultModeIndex, value => vm.Settings.DefaultModeIndex = value));
        defaultsBody.Children.Add(SettingsSegments(vm.Settings, "视频默认清晰度", "VideoResSeg", new[] { "720P", "1080P" }, nameof(vm.Settings.VideoResolutionIndex), () => vm.Settings.VideoResolutionIndex, value => vm.Settings.VideoResolutionIndex = value));
        defaultsBody.Children.Add(SettingsSegments(vm.Settings, "图片默认清晰度", "ImageResSeg", new[] { "2K", "4K" }, nameof(vm.Settings.ImageResolutionIndex), () => vm.Settings.ImageResolutionIndex, value => vm.Settings.ImageResolutionIndex = value));
        defaultsBody.Children.Add(SettingsSegments(vm.Settings, "拍摄风格", "PhotoLineSetSeg", PhotoLineSetLabels, nameof(vm.Settings.PhotoLineSetIndex), () => vm.Settings.PhotoLineSetIndex, value => vm.Settings.PhotoLineSetIndex = value));
        // The range comes from the JobRecord bounds rather than literals, which the caption below
        // describes as 1 to 30.
        var imageCount = Number(vm.Settings, nameof(vm.Settings.DefaultImageGenerationCount), JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        imageCount.Name = "SettingsImageCount";
        imageCount.Width = 220;
        imageCount.HorizontalAlignment = HorizontalAlignment.Left;
        defaultsBody.Children.Add(Column(Text("默认生成图片张数", 14, "#F2F3F5"), imageCount));
        defaultsBody.Children.Add(SettingsCaption("1–30 张，修改后自动保存在本机。任务页修改张数也会保存为下次默认值。"));
        // Saves explicitly, alongside the automatic saves the captions mention.
        defaultsBody.Children.Add(SettingsButton("SettingsSaveDefaults", "保存生成默认值", () => SaveSettingsWorkspace(content, vm.Settings)));
        // Opens the photo finishing editor with the defaults card body rather than the page panel.
        defaultsBody.Children.Add(SettingsButton("SettingsPhotoFinish", "照片后期处理 · 预设与自定义参数", () => OpenPhotoFinishEditorAsync(defaultsBody, true)));
        Border output;
        StackPanel outputBody;
        output = SettingsCard("SettingsOutput", "输出与运行", out outputBody);
        secondary.Children.Add(output);
        var outputInput = Input(vm.Settings, nameof(vm.Settings.OutputDirectory));
        outputInput.Name = "SettingsOutputDirectory";
        outputInput.MinWidth = 0;
        // On leaving the field, a non-blank path is trimmed and made absolute; a relative entry
        // such as "out" resolves against the process's current directory. Blank or whitespace-only
        // values are left unchanged.
        outputInput.LostFocus += (_, _) => { if (!string.IsNullOrWhiteSpace(vm.Settings.OutputDirectory)) vm.Settings.OutputDirectory = Path.GetFullPath(vm.Settings.OutputDirectory.Trim()); };
        var outputRow = new Grid
        {
            Name = "SettingsOutputRow",
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        var outputField = Column(Text("成片保存目录", 14, "#F2F3F5"), outputInput);
        outputRow.Children.Add(outputField);
        var pickOutput = SettingsButton("SettingsPickOutput", "选择…", () => PickSettingsOutputAsync(content, vm.Settings));
        // Folder drops on the text box and on the pick button behave the same: only the first
        // dropped path is used, and any message goes to StatusMessage.
        FileInputBehavior.Attach(outputInput, FileInputKind.Folder, paths => PickSettingsOutputAsync(content, vm.Settings, paths[0]), message => vm.Settings.StatusMessage = message, CaptureSettingsOwner(content), () => PhotoBatchSession(), true, true);
        FileInputBehavior.Attach(pickOutput, FileInputKind.Folder, paths => PickSettingsOutputAsync(content, vm.Settings, paths[0]), message => vm.Settings.StatusMessage = message, CaptureSettingsOwner(content), () => PhotoBatchSession(), true, true);
        var openOutput = SettingsButton("SettingsOpenOutput", "打开", () => OpenSettingsOutput(content, vm.Settings));
        pickOutput.VerticalAlignment = openOutput.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(pickOutput, 1);
        Grid.SetColumn(openOutput, 2);
        outputRow.Children.Add(pickOutput);
        outputRow.Children.Add(openOutput);
        outputBody.Children.Add(outputRow);
        // Below 560 pixels the row is treated as stacked: the pick button moves to row 1 and the
        // grid drops to two columns. From 560 up, the pick button returns to row 0 and the grid
        // has three columns.
        outputRow.SizeChanged += (_, _) =>
        {
            var stacked = outputRow.Bounds.Width < 560;
            // The placement check compares the field, pick and open buttons against the expected
            // layout and skips the update when every value already matches.
            if (Grid.GetColumn(outputField) == (stacked ? 0 : 1)
                && Grid.GetRow(outputField) == 0
                && Grid.GetColumn(pickOutput) == (stacked ? 1 : 2)
                && Grid.GetRow(pickOutput) == (stacked ? 1 : 0)
                && Grid.GetColumn(openOutput) == Grid.GetColumn(pickOutput))
            {
                return;
            }

            Grid.SetRow(outputField, 0);
            Grid.SetColumn(pickOutput, 1);
            Grid.SetRow(pickOutput, stacked ? 1 : 0);
            outputRow.ColumnDefinitions = stacked
                ? new ColumnDefinitions("*,Auto")
                : new ColumnDefinitions("*,Auto,Auto");
        };
        var concurrency = Number(vm.Settings, nameof(vm.Settings.MaxConcurrentJobs), 1, 8);
        concurrency.Name = "SettingsConcurrency";
        // NaN makes the width automatic, so the Stretch alignment lets the box fill its column.
        concurrency.Width = double.NaN;
        concurrency.HorizontalAlignment = HorizontalAlignment.Stretch;
        outputBody.Children.Add(Column(Text("同时执行的任务数", 14, "#F2F3F5"), concurrency));
        var detailConcurrency = Number(vm.Settings, nameof(vm.Settings.DetailProductionConcurrency), 1, 6);
        detailConcurrency.Name = "SettingsDetailConcurrency";
        outputBody.Children.Add(Column(Text("详情制作同时推进的商品数", 14, "#F2F3F5"), detailConcurrency));
        outputBody.Children.Add(SettingsCaption("1–6 路，修改后自动保存，对下一批详情制作生效。"));
        // The initial maximum is read once here; the binding below keeps it in step whenever
        // BoardConcurrencyMaximum changes.
        var boardConcurrency = Number(vm.Settings, nameof(vm.Settings.BoardConcurrency), 1, vm.Settings.BoardConcurrencyMaximum);
        boardConcurrency.Name = "SettingsBoardConcurrency";
        boardConcurrency.Bind(NumericUpDown.MaximumProperty, new Binding(nameof(vm.Settings.BoardConcurrencyMaximum)) { Source = vm.Settings });
        outputBody.Children.Add(Column(Text("搭配图同时生成数", 14, "#F2F3F5"), boardConcurrency));
        outputBody.Children.Add(BoundText(vm.Settings, nameof(vm.Settings.BoardConcurrencyHelp), 12, "#A2A7B0"));
        outputBody.Children.Add(SettingsButton("SettingsSaveOutput", "保存输出与运行设置", () => SaveSettingsOutput(content, vm.Settings)));
        Border data;
        StackPanel dataBody;
        data = SettingsCard("SettingsData", "数据位置", out dataBody);
        secondary.Children.Add(data);
        // The text is copied once when the page is built, not bound, so it does not follow later
        // changes to DataDirectory.
        dataBody.Children.Add(new SelectableTextBlock
        {
            Name = "SettingsDataDirectory",
            Text = vm.Settings.DataDirectory,
            TextWrapping = TextWrapping.Wrap
        });
        // Starts empty; UpdateSettingsDataStatus fills it in and handles the cancel button.
        var dataStatus = SettingsCaption("");
        dataStatus.Name = "SettingsDataStatus";
        var cancel = SettingsButton("SettingsCancelData", "取消更改", () => CancelSettingsData(content, dataStatus));
        var change = SettingsButton("SettingsChangeData", "更改位置", () => ChangeSettingsDataAsync(content, dataStatus, cancel));
        // A drop is accepted only when no data-location change is in progress and the owner
        // delegate returns true; the first dropped folder is passed on, and messages are routed
        // through the data status updater.
        FileInputBehavior.Attach(change, FileInputKind.Folder, paths => ChangeSettingsDataAsync(content, dataStatus, cancel, paths[0]), message => UpdateSettingsDataStatus(dataStatus, cancel, message), () => !settingsDataBusy && CaptureSettingsOwner(content)(), () => PhotoBatchSession(), true, true);
        dataBody.Children.Add(SettingsActions(
            change,
            SettingsButton("SettingsOpenData", "打开数据目录", () => OpenSettingsPath(content, vm.Settings.DataDirectory, vm.Settings)),
            SettingsButton("SettingsOpenLog", "查看日志", () => OpenSettingsPath(content, vm.Settings.LogFilePath, vm.Settings))));
        dataBody.Children.Add(dataStatus);
        dataBody.Children.Add(cancel);
        // Sets the status and cancel button to match the current state before the page is shown.
        UpdateSettingsDataStatus(dataStatus, cancel);
        dataBody.Children.Add(SettingsCaption("设置、任务记录、本地素材、管理页预览缓存和日志保存在这里。预览缓存会复用，7 天未使用时自动清理。更改位置后，下次启动时自动迁移；原目录保留备份。生成结果仍保存到上方设置的输出目录。"));
        Border about;
        StackPanel aboutBody;
        about = SettingsCard("SettingsAbout", "关于与更新", out aboutBody);
        settingGroups.Children.Add(about);
        aboutBody.Children.Add(Text("当前版本 " + vm.Settings.AppVersion, 14, "#F2F3F5"));
        aboutBody.Children.Add(shootingIntro);
        // Both state labels are empty, so the row's own text serves as the visible label and
        // AutomationProperties gives screen readers a name.
        var autoToggle = new ToggleSwitch
        {
            Name = "SettingsAutoUpdates",
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(autoToggle, "启动时自动检查更新");
        var autoUpdatesRow = new Grid
        {
            Name = "SettingsAutoUpdatesRow",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        var autoLabels = new StackPanel { Spacing = 2 };
        autoLabels.Children.Add(Text("启动时自动检查更新", 14, "#F2F3F5"));
        autoLabels.Children.Add(SettingsCaption("发现新版本会提示，不会自己悄悄装。"));
        autoUpdatesRow.Children.Add(autoLabels);
        Grid.SetColumn(autoToggle, 1);
        autoUpdatesRow.Children.Add(autoToggle);
        // TwoWay lets flipping the switch write AutoCheckUpdates back to the view model as well as
        // reflect it.
        autoToggle.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(vm.Settings.AutoCheckUpdates)) { Source = vm.Settings, Mode = BindingMode.TwoWay });
        aboutBody.Children.Add(autoUpdatesRow);
        aboutBody.Children.Add(SettingsActions(
            SettingsButton("SettingsCheckUpdates", "检查更新", () => CheckSettingsUpdates(content)),
            SettingsButton("SettingsReleasePage", "打开发布页", () => OpenSettingsReleaseAsync(content, vm.Settings))));
        var updateStatus = BoundText(vm.Settings, nameof(vm.Settings.UpdateStatus), 12, "#A2A7B0");
        updateStatus.Name = "SettingsUpdateStatus";
        aboutBody.Children.Add(updateStatus);
        aboutBody.Children.Add(SettingsCaption("安装到「应用程序」后可使用安全更新窗口，查看说明、下载并确认重启安装；有任务运行时会暂缓安装。也可以在发布页手动下载。"));
        Border guide;
        StackPanel guideBody;
        guide = SettingsCard("SettingsGuide", "使用说明", out guideBody);
        secondary.Children.Add(guide);
        guideBody.Children.Add(SettingsCaption("从准备素材到拿到成片，每一步怎么做、钱是怎么算的，都写在里面。会用系统默认浏览器打开。"));
        // Kept empty until the guide action writes a result into it; selectable so the text can be
        // copied.
        var guideStatus = new SelectableTextBlock
        {
            Name = "SettingsGuideStatus",
            TextWrapping = TextWrapping.Wrap
        };
        guideBody.Children.Add(SettingsButton("SettingsOpenGuide", "打开使用说明", () => OpenSettingsGuideAsync(content, guideStatus)));
        guideBody.Children.Add(guideStatus);
        // Records this page's content panel in the settingsPageOwner field.
        settingsPageOwner = content;
        var scroll = new ScrollViewer
        {
            Name = "SettingsScroll",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Padding = new Thickness(24, 20, 24, 24),
            Content = content
        };
        scroll.SizeChanged += (_, _) =>
        {
            // Skips layouts where the viewport has no width yet.
            if (scroll.Viewport.Width > 0)
            {
                // Left margin that centres the 1440-pixel maximum width, but never less than 24. A
                // 1600-pixel viewport gives (1600 − 1440) / 2 = 80; a 1200-pixel viewport gives a
                // negative value, so 24 is used.
                content.Margin = new Thickness(
                    Math.Max(24, Math.Floor((scroll.Viewport.Width - content.MaxWidth) / 2d)),
                    0,
                    0,
                    0);
            }
        };
        return scroll;
    }

    /// <summary>
    /// Secondary text in the page's standard caption style: 12-point grey, the same grey used for
    /// neutral status.
    /// </summary>
    private static TextBlock SettingsCaption(string value) => Text(value, 12, "#A2A7B0");
}
