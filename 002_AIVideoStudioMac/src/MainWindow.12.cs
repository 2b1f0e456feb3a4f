using Avalonia;
using Avalonia.Automation;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    public Func<Task<IReadOnlyList<string>>>? CreationClipboardPicker { get; set; }

    private Control CreationQuickStyleWorkspace(Control stylePanel, QuickStudioSession studio,
        Func<StyleStudioCard?> selectedStyle)
    {
        var c = studio.Composer;
        var root = new Grid
        {
            Name = "StyleStudioQuickLayout",
            ColumnDefinitions = new ColumnDefinitions("272,*,300"),
            ColumnSpacing = 16,
            RowSpacing = 12
        };
        // Horizontal scrolling is disabled, so the grid is measured to the viewport width and its
        // star column absorbs any resize.
        var viewport = new ScrollViewer
        {
            Name = "StyleStudioWorkspaceScroll",
            Content = root, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The count text starts at zero out of the six-image limit shown in the add button hint.
        var sourceCountLabel = Text("0 / 6", 11, "#B2B9C9");
        sourceCountLabel.Name = "StyleStudioSourceCount";
        var reset = Button("重置", () => studio.ClearSessions());
        reset.Name = "StyleStudioResetSources";
        reset.FontSize = 11;
        reset.Padding = new Thickness(6, 3);
        reset.MinHeight = 28;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        header.Children.Add(Text("素材", 15, "#F2F3F5"));
        Grid.SetColumn(sourceCountLabel, 1);
        header.Children.Add(sourceCountLabel);

        var tiles = new WrapPanel { Name = "StyleStudioSourceTiles", ItemWidth = 72, ItemHeight = 96, ItemSpacing = 6, LineSpacing = 6 };
        var tileScroll = new ScrollViewer
        {
            Content = tiles, MaxHeight = 216,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        InputFile? sourceInput = null;
        // An empty caption is passed because the button content is replaced below with an
        // icon-and-text column.
        var add = Button("", async () => await PickExpandedImagesAsync(false));
        add.Name = "StyleStudioPickSource";
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.VerticalAlignment = VerticalAlignment.Stretch;
        add.HorizontalContentAlignment = HorizontalAlignment.Center;
        add.MinHeight = 124;
        add.MaxHeight = 156;
        // This second assignment replaces the Stretch set earlier, so the button sits at the top
        // of its row, between its min and max heights.
        add.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(add, "添加商品图");
        var addContent = Column(OutlineIcon("上传"),
            Text("添加商品图", 13, "#F2F3F5"), Text("点击选择或拖入 · 最多 6 张", 11, "#B2B9C9"));
        addContent.Spacing = 8;
        addContent.HorizontalAlignment = HorizontalAlignment.Center;
        // Only the TextBlock children are centered. The icon keeps the column's center alignment.
        foreach (var label in addContent.Children.OfType<TextBlock>()) label.TextAlignment = TextAlignment.Center;
        add.Content = addContent;
        add.Classes.Add("studio-drop");
        var pasteMenu = new MenuItem { Header = "粘贴图片", Name = "StyleStudioPasteSources",
            InputGesture = new KeyGesture(Key.V, KeyModifiers.Meta) };
        // sourceInput is assigned further down by FileInputBehavior.Attach, before this method
        // returns, so by the time the menu can be clicked the null-forgiving dereference has a
        // value to use.
        pasteMenu.Click += async (_, _) => await sourceInput!.PasteFilesAsync();
        add.ContextMenu = new ContextMenu { Items = { pasteMenu } };

        var sourceActions = ActionMenu("StyleStudioSourceActions", "素材更多操作", reset);
        Grid.SetColumn(sourceActions, 1);
        // The count label is removed and added again after the switch to three columns. It keeps
        // column 1, and the action menu is placed in the new column 2.
        header.Children.Remove(sourceCountLabel);
        header.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
        header.Children.Add(sourceCountLabel);
        Grid.SetColumn(sourceActions, 2);
        header.Children.Add(sourceActions);

        root.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // The paste shortcut is accepted with either Control or Meta held, but only while the
            // add button or something inside it has keyboard focus. Elsewhere the key passes on
            // untouched, so other controls still receive their own Cmd+V.
            if (e.Key != Key.V || (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0
                || !(add.IsFocused || add.IsKeyboardFocusWithin)) return;
            // The event is marked handled before the await, so ancestors do not also react to the
            // same key press while the paste is still running.
            e.Handled = true; await sourceInput!.PasteFilesAsync();
        }, RoutingStrategies.Bubble);

        var personLabel = Text("按风格自动匹配", 12, "#F2F3F5");
        personLabel.Name = "StyleStudioPersonLabel";
        personLabel.MaxLines = 2;
        personLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        var personHint = Text("从公共模特库选择", 10, "#B2B9C9");
        var change = new Button { Content = "更换" };
        change.Name = "StyleStudioChangePerson";
        change.MinHeight = 30;
        change.Padding = new Thickness(9, 4);
        var autoModel = new MenuItem { Header = "按风格自动匹配", Name = "StyleStudioAutoPerson" };
        // Only the automatic flag is set here. ReplacementModelOutfitEnabled is left as it was,
        // but automatic matching still takes priority in the label.
        autoModel.Click += (_, _) => PostProduction.AutomaticModelSelectionEnabled = true;
        var libraryModel = new MenuItem { Header = "从模特库选择…", Name = "StyleStudioLibraryPerson" };
        libraryModel.Click += async (_, _) => await OpenModelLibraryAsync(false);
        var sourceModel = new MenuItem { Header = "沿用商品图中的人物", Name = "StyleStudioOutfitPerson" };
        sourceModel.Click += (_, _) =>
        {
            // Reusing the person from the product image switches automatic matching off, since the
            // label logic checks automatic matching first.
            PostProduction.AutomaticModelSelectionEnabled = false;
            PostProduction.ReplacementModelOutfitEnabled = true;
        };
        change.Flyout = new MenuFlyout { Items = { autoModel, libraryModel, sourceModel } };
        var personSummary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        var portrait = new ContentControl { Name = "StyleStudioPersonPortrait", Width = 36, Height = 48, Content = OutlineIcon("模特库") };
        personSummary.Children.Add(portrait);
        string? portraitPath = null;
        var personCopy = Column(Text("人物", 10, "#B2B9C9"), personLabel, personHint);
        personCopy.Spacing = 3;
        Grid.SetColumn(personCopy, 1);
        personSummary.Children.Add(personCopy);
        Grid.SetColumn(change, 2);
        personSummary.Children.Add(change);
        var guidance = Text("一张就能拍。细节图补充同一件商品。也可按 ⌘V 粘贴图片。", 11, "#B2B9C9");
        // The star row holds the guidance text, which pushes the person summary to the bottom of
        // the card when there is spare height.
        var leftContent = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            RowSpacing = 12
        };
        leftContent.Children.Add(header);
        Grid.SetRow(tileScroll, 1);
        leftContent.Children.Add(tileScroll);
        Grid.SetRow(add, 2);
        leftContent.Children.Add(add);
        guidance.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(guidance, 3);
        leftContent.Children.Add(guidance);
        Grid.SetRow(personSummary, 4);
        leftContent.Children.Add(personSummary);

        var left = new Border
        {
            Name = "StyleStudioQuickSourceCard",
            Padding = new Thickness(16),
            Background = Brush.Parse("#1F232C"),
            BorderBrush = Brush.Parse("#343A48"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = new ScrollViewer
            {
                Content = leftContent,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        };
        // Both flags are captured by the closures below and reset after each successful ingest.
        bool compact = false;
        bool sourcesOpen = false;

        var sourceToggle = new Button { Content = "素材与人物" };
        sourceToggle.Name = "StyleStudioSourceDrawerToggle";
        sourceToggle.MinHeight = 32;
        sourceToggle.Padding = new Thickness(10, 5);
        var sourceSummary = Text("", 11, "#B2B9C9");
        sourceSummary.MaxLines = 1;
        sourceSummary.TextTrimming = TextTrimming.CharacterEllipsis;
        var compactToolbar = new Grid
        {
            Name = "StyleStudioCompactToolbar",
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            IsVisible = false
        };
        compactToolbar.Children.Add(sourceToggle);
        Grid.SetColumn(sourceSummary, 1);
        compactToolbar.Children.Add(sourceSummary);
        // A ZIndex of 2 lifts the backdrop above the columns while the drawer is open.
        var sourceBackdrop = new Border
        {
            Name = "StyleStudioSourceDrawerBackdrop",
            Background = Brush.Parse("#99000000"), IsVisible = false, ZIndex = 2
        };
        sourceToggle.Click += (_, _) =>
        {
            if (sourcesOpen) CloseSourceDrawer();
            else OpenSourceDrawer(sourceToggle);
        };
        // Pressing on the dimmed backdrop closes the drawer, like Escape and the toggle button do.
        sourceBackdrop.PointerPressed += (_, _) => CloseSourceDrawer();
        root.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Escape is consumed only while the drawer is open. Otherwise it bubbles on to other
            // handlers.
            if (e.Key != Key.Escape || !sourcesOpen) return; CloseSourceDrawer(); e.Handled = true;
        }, RoutingStrategies.Bubble);

            sourceInput = FileInputBehavior.Attach(left, FileInputKind.Image, async files =>
            {
                // Dropped or picked paths are kept only if they still exist, survive screenshot
                // normalization (a null result is dropped) and pass the ingestion policy. The Cast
                // is safe because the nulls have already been filtered out.
                var image = files.Where(File.Exists).Select(AIVideoStudio.App.ViewModels.ScreenContentGuard.NormalizeScreenshotMaterial)
                    .Where(path => path is not null && new ImageIngestionPolicy().Inspect(path!).IsAccepted)
                    .Cast<string>().ToArray();
                // If nothing is left after filtering, the call returns early, so the session,
                // model state and person summary stay untouched.
                if (image.Length == 0) return;
                // Files join the current material when the session allows it; otherwise they
                // repopulate the selected session instead.
                if (studio.CanAttachMaterial(image)) studio.AttachMaterial(image);
                else studio.PopulateSelected(image);
                // The mandatory model requirement is resolved before the person summary below is
                // read, so the labels reflect its outcome.
                await SatisfyMandatoryModelAsync();
                // After an ingest the layout returns to the wide mode with the source drawer
                // closed.
                compact = false; sourcesOpen = false;
                // The portrait is set to null when there are no contact bytes. The ??= on the next
                // statement then puts in a fallback icon, chosen by whether the person from the
                // product image is reused.
                portrait.Content = personContactImageBytes is null ? null
                    : new Image { Source = personContactImageBytes.ToAvaloniaBitmap(), Stretch = Stretch.Uniform };
                portrait.Content ??= OutlineIcon(PostProduction.ReplacementModelOutfitEnabled
                    ? "沿用"
                    : "模特库");
                // The order of these checks sets priority. Automatic matching wins over reusing
                // the person from the product image, which wins over a library pick. Only when
                // none of those apply does the text depend on whether ModelLibraryPath is set.
                personLabel.Text = PostProduction.AutomaticModelSelectionEnabled
                    ? "按风格自动匹配"
                    : PostProduction.ReplacementModelOutfitEnabled
                    ? "沿用商品图中的人物 · 匹配更自然"
                    : PostProduction.ModelLibrarySelectionActive
                        ? PostProduction.SelectedModelHumanOutfitPath is null
                            ? $"{PostProduction.SelectedModelName ?? "公共模特"}"
                            : $"{PostProduction.SelectedModelName ?? "公共模特"} · 同款人体参考"
                        : PostProduction.ModelLibraryPath is null
                            ? "不使用人物图 · 穿搭与体态保持自然"
                            : "沿用当前真实人物";
                // This hint depends only on BodyReferencePath, independent of the label branches
                // above.
                personHint.Text = PostProduction.BodyReferencePath is null
                    ? "可从公共模特库选择"
                    : "选择会替换当前公共模特";
            }, studio.SetMessage, () => false, () => PhotoBatchSession(), false, true);
            // Clipboard reading goes through the injectable picker, so paste can be served by
            // whatever the host assigns to CreationClipboardPicker.
            sourceInput.ClipboardFiles = CreationClipboardPicker;
        // --- 中间：已确认成片 / 单次生成预览 ---
        string? selectedMaterial = null;
        string? shownPath = null;
        (object, string)[] renderedSources = [];
        var stageLabel = Text("还没有素材", 11, "#B2B9C9");
        stageLabel.Name = "StyleStudioStageLabel";
        var stageRatio = Text("", 11, "#B2B9C9");
        stageRatio.Name = "StyleStudioStageRatio";
        var sessionHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        sessionHeader.Children.Add(stageLabel);
        Grid.SetColumn(stageRatio, 1);
        sessionHeader.Children.Add(stageRatio);
        var stageImage = new ContentControl { Name = "StyleStudioOutputPreview", HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        var empty = Column(OutlineIcon("图片"), Text("成片会出现在这里", 16, "#F2F3F5"),
            Text("添加商品图，选好风格，即可拍摄。", 12, "#B2B9C9"));
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;

        var canvas = new Border
        {
            Name = "StyleStudioOutputCanvas",
            Background = Brush.Parse("#0F141D"), BorderBrush = Brush.Parse("#293241"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            ClipToBounds = true, Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new Grid { Children = { stageImage, empty } }
        };
        var frame = canvas;
        AutomationProperties.SetName(frame, "拍摄预览，按回车打开原图，左右方向键切换成片");
        frame.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left || e.Key == Key.Right) SelectDelta(e.Key == Key.Right ? 1 : -1);
            else if (e.Key == Key.Home || e.Key == Key.End) SelectSource(e.Key == Key.Home ? 0 : Result?.Variants.Count - 1 ?? -1);
            else return;
            // Only the arrow keys, Home and End are marked handled. Any other key returns above
            // and keeps bubbling.
            e.Handled = true;
        };
        var imageArea = new Grid { Children = { frame }, MinHeight = 80 };

        var stageFooter = Text("双击图片可查看原图", 11, "#B2B9C9");
        stageFooter.HorizontalAlignment = HorizontalAlignment.Center;
        var resultIndex = Text("", 12, "#F2F3F5");
        resultIndex.Name = "StyleStudioResultIndex";
        resultIndex.VerticalAlignment = VerticalAlignment.Center;
        var previous = Button("上一张", () => SelectDelta(-1));
        previous.Name = "StyleStudioPreviousResult";
        var next = Button("下一张", () => SelectDelta(1));
        next.Name = "StyleStudioNextResult";
        var revealResult = Button("在 Finder 中显示", RevealSelectedVariant);
        revealResult.Name = "StyleStudioRevealResult";
        var viewResultTask = Button("查看任务", OpenMainTasks);
        viewResultTask.Name = "StyleStudioViewTask";
        var viewTaskInResult = Button("查看任务", OpenMainTasks);
        viewTaskInResult.Name = "StyleStudioResultViewTask";
        var resultActionMenu = ActionMenu("StyleStudioResultActions", "成片更多操作", revealResult, viewTaskInResult);
        var resultActions = new WrapPanel { ItemSpacing = 8, LineSpacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        resultActions.Children.Add(previous);
        resultActions.Children.Add(resultIndex);
        resultActions.Children.Add(next);
        resultActions.Children.Add(resultActionMenu);
        var progress = new ProgressBar { Name = "StyleStudioProgress", IsIndeterminate = true, Height = 3 };
        var taskText = Text("", 12, "#C9C7E3");
        taskText.Name = "StyleStudioTaskStatus";
        taskText.MaxLines = 3; taskText.TextTrimming = TextTrimming.CharacterEllipsis;
        var cancel = Button("取消任务", studio.Cancel);
        cancel.Name = "StyleStudioCancelTask";
        var recover = Button("续查结果", studio.Recover);
        recover.Name = "StyleStudioRecoverTask";
        var taskActions = new WrapPanel { ItemSpacing = 8 };
        taskActions.Children.Add(cancel); taskActions.Children.Add(recover); taskActions.Children.Add(viewResultTask);
        var taskPanel = Column(progress, taskText, taskActions);
        taskPanel.Spacing = 8;
        var stage = new Grid
        {
            Name = "StyleStudioOutputStage",
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"), RowSpacing = 10,
            Margin = new Thickness(4, 12)
        };
        stage.Children.Add(sessionHeader);
        Grid.SetRow(imageArea, 1);
        stage.Children.Add(imageArea);
        Grid.SetRow(stageFooter, 2);
        stage.Children.Add(stageFooter);
        Grid.SetRow(resultActions, 3);
        stage.Children.Add(resultActions);
        Grid.SetRow(taskPanel, 4);
        stage.Children.Add(taskPanel);
        double actualRatio = 0;
        // This fits the canvas to the largest rectangle of the target aspect (width / height) that
        // fits inside imageArea. For a 600×400 area at 0.75: 600 / 0.75 = 800 is more than 400, so
        // the width drops to 400 × 0.75 = 300 and the height becomes 400.
        imageArea.SizeChanged += (_, _) =>
        {
            var vW = imageArea.Bounds.Width; var v = imageArea.Bounds.Height;
            // Layout can report a zero size before the first measure pass. Returning here avoids
            // dividing by zero and leaves the canvas at its previous size.
            if (v <= 0 || vW <= 0) return;
            // The measured ratio is used only while output media exists. A ratio of zero or less,
            // including the initial value, falls back to 3:4.
            var desired = OutputMediaAvailable ? actualRatio : 0;
            // For example, with no media a 400×400 area gives w = 300 and a height of 400.
            if (desired <= 0) desired = 3d / 4d;
            double w = vW;
            if (w / desired > v) w = v * desired;
            canvas.Width = w;
            canvas.Height = w / desired;
        };

        // These subscriptions capture the controls built here. Detaching the root runs the async
        // finalize step.
        studio.Changed += RenderQuickStudio;
        NotifyCollectionChangedEventHandler sourcesChanged = (_, e) => SynchronizeMaterialTiles();
        c.ImageTiles.CollectionChanged += sourcesChanged;
        // The handler is async void through the lambda, so detaching does not wait for
        // finalization to complete.
        root.DetachedFromVisualTree += async (_, _) => await FinalizeAndClearBeforeTerminationAsync();
        root.Children.Add(left); Grid.SetColumn(stage, 1); root.Children.Add(stage);
        Grid.SetColumn(stylePanel, 2); root.Children.Add(stylePanel);
        root.Children.Add(compactToolbar); root.Children.Add(sourceBackdrop);
        viewport.SizeChanged += (_, e) =>
        {
            double w = e.NewSize.Width;
            // Below 980 px of viewport width the three columns shrink and the middle value becomes
            // 152. At 980 and above the original 272 / 300 widths return with 0 for the middle
            // value.
            if (w < 980) ApplyQuickStudioWidths(248, 152, 252);
            else ApplyQuickStudioWidths(272, 0, 300);
        };
        RenderQuickStudio();
        return viewport;
    }

    /// <summary>
    /// Indexes 1 to 4 map to fixed ratios. Index 0 and anything out of range follow the reference.
    /// </summary>
    private static string QuickStudioAspect(int index) => index switch
    {
        1 => "3:4", 2 => "9:16", 3 => "16:9", 4 => "1:1", _ => "跟随参考"
    };

    public Func<ReferenceVideoTrimPrompt, Task<bool>>? CreationVideoTrimConfirmation { get; set; }
}
