/*
 * Builds the quick style-studio workspace and keeps it in step with the session. The workspace has
 * a source-image card, an output stage and the supplied style panel, inside a vertically scrolling
 * viewport. Construction creates the controls, stores them on a QuickStudioPage and wires buttons,
 * menus, drop/paste input and key handlers to that page's methods. It then subscribes to session
 * and image-tile changes and calls StudioChanged once before returning. StudioChanged redraws from
 * the session, Resized switches between a wide three-column layout and a compact one below 880
 * pixels, and detaching the root removes both subscriptions.
 */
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
    /// <summary>
    /// Optional source of clipboard file paths, copied into the file input's ClipboardFiles when a
    /// workspace is built, so assigning it afterwards leaves already built workspaces unchanged.
    /// </summary>
    public Func<Task<IReadOnlyList<string>>>? CreationClipboardPicker { get; set; }

    /// <summary>
    /// Returns the scroll viewer, not the grid. The given style panel is placed in the third column
    /// here and moved again by Resized, and selectedStyle is handed on to the page object.
    /// </summary>
    private Control CreationQuickStyleWorkspace(Control stylePanel, QuickStudioSession studio,
        Func<StyleStudioCard?> selectedStyle)
    {
        // The composer's ImageTiles and AppearanceImage are what StudioChanged reads to draw the
        // source tiles and the portrait.
        var c = studio.Composer;
        // The page's state lives in its closure object QuickStudioPage (MainWindow.TopUpDialog.cs), whose fields the controls below fill.
        var s = new QuickStudioPage { owner = this, studio = studio, c = c, selectedStyle = selectedStyle, stylePanel = stylePanel, renderedSources = [] };
        // These column widths are the wide layout; Resized replaces the column and row definitions
        // on every size change.
        var root = s.root = new Grid
        {
            Name = "StyleStudioQuickLayout",
            ColumnDefinitions = new ColumnDefinitions("272,*,300"),
            ColumnSpacing = 16,
            RowSpacing = 12
        };
        // Horizontal scrolling is disabled so the root grid is limited to the viewport's width;
        // Resized also pins the root's height to the viewport's.
        var viewport = s.viewport = new ScrollViewer
        {
            Name = "StyleStudioWorkspaceScroll",
            Content = root, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Placeholder text; StudioChanged overwrites it with the real count against the limit of
        // six.
        var sourceCountLabel = s.sourceCount = Text("0 / 6", 11, "#B2B9C9");
        sourceCountLabel.Name = "StyleStudioSourceCount";
        // The reset button ends up inside the source actions menu below; StudioChanged enables it
        // only while the session is editable and at least one source exists.
        var reset = s.reset = Button("重置", s.ClearAll);
        reset.Name = "StyleStudioResetSources";
        reset.FontSize = 11;
        reset.Padding = new Thickness(6, 3);
        reset.MinHeight = 28;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        header.Children.Add(Text("素材", 15, "#F2F3F5"));
        Grid.SetColumn(sourceCountLabel, 1);
        header.Children.Add(sourceCountLabel);

        // The 72×96 item size matches the tiles StudioChanged creates. With 6 spacing, two rows
        // take 198 pixels, so the 216 maximum height shows two full rows before scrolling.
        var tiles = s.tiles = new WrapPanel { Name = "StyleStudioSourceTiles", ItemWidth = 72, ItemHeight = 96, ItemSpacing = 6, LineSpacing = 6 };
        var tileScroll = s.tileScroll = new ScrollViewer
        {
            Content = tiles, MaxHeight = 216,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Declared before the handlers that paste through it; they dereference it with ! and it is
        // assigned further down, before any of them can run.
        FileInputBehavior? sourceInput = null;
        // The empty text is replaced by the icon-and-caption column below; clicking runs the
        // picker flow in PickExpandedImagesAsync.
        var add = s.add = Button("", s.PickExpandedImagesAsync);
        add.Name = "StyleStudioPickSource";
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.VerticalAlignment = VerticalAlignment.Stretch;
        add.HorizontalContentAlignment = HorizontalAlignment.Center;
        add.MinHeight = 124;
        add.MaxHeight = 156;
        // This later Top setting is the vertical alignment in effect, so the button keeps its
        // natural height between 124 and 156.
        add.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(add, "添加商品图");
        var addContent = Column(OutlineIcon("上传"),
            Text("添加商品图", 13, "#F2F3F5"), Text("点击选择或拖入 · 最多 6 张", 11, "#B2B9C9"));
        addContent.Spacing = 8;
        addContent.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var label in addContent.Children.OfType<TextBlock>()) label.TextAlignment = TextAlignment.Center;
        add.Content = addContent;
        add.Classes.Add("studio-drop");
        // The gesture shown on the menu item is only a label; the key press itself is handled by
        // the root KeyDown handler further down.
        var pasteMenu = new MenuItem { Header = "粘贴图片", Name = "StyleStudioPasteSources",
            InputGesture = new KeyGesture(Key.V, KeyModifiers.Meta) };
        pasteMenu.Click += async (_, _) => await sourceInput!.PasteAsync();
        add.ContextMenu = new ContextMenu { Items = { pasteMenu } };

        // The header is rebuilt with three columns so the count label sits in column 1 and the
        // actions menu in column 2; the first SetColumn value is overwritten.
        var sourceActions = ActionMenu("StyleStudioSourceActions", "素材更多操作", reset);
        Grid.SetColumn(sourceActions, 1);
        header.Children.Remove(sourceCountLabel);
        header.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
        header.Children.Add(sourceCountLabel);
        Grid.SetColumn(sourceActions, 2);
        header.Children.Add(sourceActions);

        // Bubbling handler on the root: pastes only for V with Control or Command, and only while
        // the add button or something inside it has focus, then marks the key handled.
        root.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            if (e.Key != Key.V || (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0
                || !(add.IsFocused || add.IsKeyboardFocusWithin)) return;
            e.Handled = true; await sourceInput!.PasteAsync();
        }, RoutingStrategies.Bubble);

        // Default text until StudioChanged replaces it with the session's identity label.
        var personLabel = s.personLabel = Text("按风格自动匹配", 12, "#F2F3F5");
        personLabel.Name = "StyleStudioPersonLabel";
        personLabel.MaxLines = 2;
        personLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        var personHint = s.personHint = Text("从公共模特库选择", 10, "#B2B9C9");
        var change = s.change = new Button { Content = "更换" };
        change.Name = "StyleStudioChangePerson";
        change.MinHeight = 30;
        change.Padding = new Thickness(9, 4);
        var autoModel = new MenuItem { Header = "按风格自动匹配", Name = "StyleStudioAutoPerson" };
        // The three choices set the session's identity preference (auto / library / outfit) that the label shows.
        autoModel.Click += async (_, _) => await Safe(s.UseAuto);
        var libraryModel = new MenuItem { Header = "从模特库选择…", Name = "StyleStudioLibraryPerson" };
        libraryModel.Click += async (_, _) => await Safe(studio.ChooseModel);
        var sourceModel = new MenuItem { Header = "沿用商品图中的人物", Name = "StyleStudioOutfitPerson" };
        // Unlike the two items above, this choice goes through the page's own click handler rather
        // than a Safe-wrapped session call.
        sourceModel.Click += s.OnCustomizeClicked;
        change.Flyout = new MenuFlyout { Items = { autoModel, libraryModel, sourceModel } };
        var personSummary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        // Shows a library icon until StudioChanged finds an appearance image and swaps in its
        // preview.
        var portrait = s.portrait = new ContentControl { Name = "StyleStudioPersonPortrait", Width = 36, Height = 48, Content = OutlineIcon("模特库") };
        personSummary.Children.Add(portrait);
        var personCopy = Column(Text("人物", 10, "#B2B9C9"), personLabel, personHint);
        personCopy.Spacing = 3;
        Grid.SetColumn(personCopy, 1);
        personSummary.Children.Add(personCopy);
        Grid.SetColumn(change, 2);
        personSummary.Children.Add(change);
        var guidance = Text("一张就能拍。细节图补充同一件商品。也可按 ⌘V 粘贴图片。", 11, "#B2B9C9");
        // Rows hold the header, tiles, add button, guidance and person summary; the star row lets
        // the guidance absorb spare height so the person summary stays at the bottom.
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

        // The card is also the drop target for the file input attached below; in compact mode
        // Resized turns it into a drawer over the stage.
        var left = s.left = new Border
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
        // The toggle and summary form the compact toolbar, hidden until Resized detects a narrow
        // window.
        var sourceToggle = s.sourceToggle = new Button { Content = "素材与人物" };
        sourceToggle.Name = "StyleStudioSourceDrawerToggle";
        sourceToggle.MinHeight = 32;
        sourceToggle.Padding = new Thickness(10, 5);
        var sourceSummary = s.sourceSummary = Text("", 11, "#B2B9C9");
        sourceSummary.MaxLines = 1;
        sourceSummary.TextTrimming = TextTrimming.CharacterEllipsis;
        var compactToolbar = s.compactToolbar = new Grid
        {
            Name = "StyleStudioCompactToolbar",
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            IsVisible = false
        };
        compactToolbar.Children.Add(sourceToggle);
        Grid.SetColumn(sourceSummary, 1);
        compactToolbar.Children.Add(sourceSummary);
        // The dimming backdrop has ZIndex 2, while Resized raises the source card to ZIndex 3 in
        // compact mode, so the card draws above it.
        var sourceBackdrop = s.sourceBackdrop = new Border
        {
            Name = "StyleStudioSourceDrawerBackdrop",
            Background = Brush.Parse("#99000000"), IsVisible = false, ZIndex = 2
        };
        sourceToggle.Click += s.OnSourceToggleClicked;
        sourceBackdrop.PointerPressed += s.OnSourceBackdropPressed;
        root.AddHandler(InputElement.KeyDownEvent, s.OnSourceBackdropKeyDown, RoutingStrategies.Bubble);

            // Drops and pastes go through the same apply step as the picker (QuickStudioPage.ApplyAsync, at most six
            // images); the person summary is rendered from the session in QuickStudioPage.StudioChanged.
            sourceInput = s.sourceInput = FileInputBehavior.Attach(left, FileInputKind.Image, s.ApplyAsync,
                studio.SetMessage, s.CanApplyImages, () => PhotoBatchSession(), false, true);
            // Clipboard pastes use the window's picker delegate if one is set when the workspace
            // is built.
            sourceInput.ClipboardFiles = CreationClipboardPicker;
        // --- 中间：已确认成片 / 单次生成预览 ---
        var stageLabel = s.stageLabel = Text("还没有素材", 11, "#B2B9C9");
        // Shows result, source position or an empty note, as StudioChanged decides.
        stageLabel.Name = "StyleStudioStageLabel";
        // Shows the result's pixel size, or the chosen aspect and resolution when there are no
        // results.
        var stageRatio = s.stageRatio = Text("", 11, "#B2B9C9");
        stageRatio.Name = "StyleStudioStageRatio";
        var sessionHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        sessionHeader.Children.Add(stageLabel);
        Grid.SetColumn(stageRatio, 1);
        sessionHeader.Children.Add(stageRatio);
        // The preview and the empty-state column share one grid cell; StudioChanged shows the
        // empty column only when there is no path to preview.
        var stageImage = s.stageImage = new ContentControl { Name = "StyleStudioOutputPreview", HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        var empty = s.empty = Column(OutlineIcon("图片"), Text("成片会出现在这里", 16, "#F2F3F5"),
            Text("添加商品图，选好风格，即可拍摄。", 12, "#B2B9C9"));
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;

        // Focusable so the frame can receive Enter and arrow keys through OnFrameKeyDown;
        // ClipToBounds keeps the image inside the rounded corners.
        var canvas = new Border
        {
            Name = "StyleStudioOutputCanvas",
            Background = Brush.Parse("#0F141D"), BorderBrush = Brush.Parse("#293241"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            ClipToBounds = true, Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new Grid { Children = { stageImage, empty } }
        };
        var frame = s.frame = canvas;
        AutomationProperties.SetName(frame, "拍摄预览，按回车打开原图，左右方向键切换成片");
        frame.KeyDown += s.OnFrameKeyDown;
        // Size changes of this area go to OnImageAreaSizeChanged, wired after the stage is
        // assembled.
        var imageArea = s.imageArea = new Grid { Children = { frame }, MinHeight = 80 };

        var stageFooter = s.stageFooter = Text("双击图片可查看原图", 11, "#B2B9C9");
        stageFooter.HorizontalAlignment = HorizontalAlignment.Center;
        var resultIndex = s.resultIndex = Text("", 12, "#F2F3F5");
        resultIndex.Name = "StyleStudioResultIndex";
        resultIndex.VerticalAlignment = VerticalAlignment.Center;
        // StudioChanged shows previous and next only when there is more than one result.
        var previous = s.previous = Button("上一张", s.ShowPreviousResult);
        previous.Name = "StyleStudioPreviousResult";
        var next = s.next = Button("下一张", s.ShowNextResult);
        next.Name = "StyleStudioNextResult";
        var revealResult = Button("在 Finder 中显示", s.RevealResult);
        revealResult.Name = "StyleStudioRevealResult";
        // There are two task-history buttons: this one in the task panel and the one below in the
        // result actions menu, each calling its own page method.
        var viewResultTask = Button("查看任务", s.ShowTaskHistory);
        viewResultTask.Name = "StyleStudioViewTask";
        var viewTaskInResult = Button("查看任务", s.ShowTaskHistoryFromActions);
        viewTaskInResult.Name = "StyleStudioResultViewTask";
        var resultActionMenu = ActionMenu("StyleStudioResultActions", "成片更多操作", revealResult, viewTaskInResult);
        var resultActions = s.resultActions = new WrapPanel { ItemSpacing = 8, LineSpacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        resultActions.Children.Add(previous);
        resultActions.Children.Add(resultIndex);
        resultActions.Children.Add(next);
        resultActions.Children.Add(resultActionMenu);
        // Indeterminate bar, visible only while the session is working.
        var progress = s.progress = new ProgressBar { Name = "StyleStudioProgress", IsIndeterminate = true, Height = 3 };
        var taskText = s.taskText = Text("", 12, "#C9C7E3");
        taskText.Name = "StyleStudioTaskStatus";
        taskText.MaxLines = 3; taskText.TextTrimming = TextTrimming.CharacterEllipsis;
        // Cancel and recover call the session directly; StudioChanged shows them according to the
        // current job's flags.
        var cancel = s.cancel = Button("取消任务", studio.Cancel);
        cancel.Name = "StyleStudioCancelTask";
        var recover = s.recover = Button("续查结果", studio.Recover);
        recover.Name = "StyleStudioRecoverTask";
        var taskActions = new WrapPanel { ItemSpacing = 8 };
        taskActions.Children.Add(cancel); taskActions.Children.Add(recover); taskActions.Children.Add(viewResultTask);
        var taskPanel = s.taskPanel = Column(progress, taskText, taskActions);
        taskPanel.Spacing = 8;
        // Rows are header, image area, footer, result actions and task panel; only the image row
        // stretches, and Resized tightens spacing in short windows.
        var stage = s.stage = new Grid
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
        imageArea.SizeChanged += s.OnImageAreaSizeChanged;

        // These subscriptions capture the controls built here. Detaching the root removes them.
        studio.Changed += s.StudioChanged;
        // Kept in a field so Detached can remove this exact delegate instance; a fresh lambda
        // would not match and would stay subscribed.
        s.sourcesChanged = (_, _) => s.StudioChanged();
        c.ImageTiles.CollectionChanged += s.sourcesChanged;
        // Ties the subscriptions' lifetime to the root grid rather than to the returned viewport.
        root.DetachedFromVisualTree += s.Detached;
        root.Children.Add(left); Grid.SetColumn(stage, 1); root.Children.Add(stage);
        Grid.SetColumn(stylePanel, 2); root.Children.Add(stylePanel);
        // The compact toolbar and backdrop start at column 0 of row 0 and hidden; Resized
        // positions and shows them.
        root.Children.Add(compactToolbar); root.Children.Add(sourceBackdrop);
        // The layout stays in its wide form until the first size change reaches Resized.
        viewport.SizeChanged += s.Resized;
        // Initial render so the controls reflect the session before the first change event
        // arrives.
        s.StudioChanged();
        return viewport;
    }

    /// <summary>
    /// Maps the composer's aspect index to a label; 1 to 4 give fixed ratios, so index 2 gives
    /// "9:16", while 0 and any other value give the follow-reference label.
    /// </summary>
    private static string QuickStudioAspect(int index) => index switch
    {
        1 => "3:4", 2 => "9:16", 3 => "16:9", 4 => "1:1", _ => "跟随参考"
    };

    /// <summary>
    /// Optional callback that receives a trim prompt and resolves to a yes or no answer; it stays
    /// null unless assigned.
    /// </summary>
    public Func<ReferenceVideoTrimPrompt, Task<bool>>? CreationVideoTrimConfirmation { get; set; }

    private sealed partial class QuickStudioPage
    {
        /// <summary>
        /// Redraws the whole workspace from the session and composer. Each costly part is rebuilt
        /// only when its input changes: tiles when the source list differs, the portrait when the
        /// appearance path differs, the stage preview when the shown path differs.
        /// </summary>
        public void StudioChanged()
        {
            // Sources are the composer tiles that are not the add tile and have a path, paired
            // with their tile object.
            var sources = c.ImageTiles.Where(x => !x.ShowsAddTile && x.Path != null).Select(x => ((object)x, x.Path)).ToArray();
            // If the selected path is gone, the first source is selected; with no sources the
            // default tuple yields a null selection.
            if (!sources.Any(x => x.Item2 == selectedMaterial)) selectedMaterial = sources.FirstOrDefault().Item2;
            // Tuples compare by tile equality and path, so a reorder, replacement or path change
            // rebuilds the tiles; renderedSources starts empty, so an empty list needs no first
            // rebuild.
            if (!sources.SequenceEqual(renderedSources))
            {
                renderedSources = sources;
                tiles.Children.Clear();
                for (var index = 0; index < sources.Length; index++)
                {
                    var entry = sources[index];
                    var tile = new Grid { Width = 72, Height = 96 };
                    // Selecting a tile re-runs StudioChanged; the source list is unchanged, so
                    // only the selection and the stage update.
                    var open = owner.Button(string.Empty, () => { selectedMaterial = entry.Item2; StudioChanged(); });
                    open.Name = $"StyleStudioSelectSource{index}";
                    open.Padding = new(0);
                    open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    open.Margin = new(0);
                    open.Content = owner.PhotoPreview(entry.Item2, 300, null, null, false, true, false);
                    AutomationProperties.SetName(open, "预览素材 " + (index + 1));
                    // The preview index is looked up in renderedSources when the preview opens,
                    // not taken from the loop index captured now.
                    owner.AttachImagePreview(open, () => UploadedImagePaths().Select(ImagePreviewEntry.Local).ToArray(), () => studio.Active, () => Array.IndexOf(renderedSources, entry));
                    // The index is found at click time; a tile no longer rendered gives -1, which
                    // RemoveMaterial ignores.
                    var remove = owner.Button(string.Empty, () => RemoveMaterial(Array.IndexOf(renderedSources, entry)));
                    remove.Name = $"StyleStudioRemoveSource{index}";
                    remove.Content = OutlineIcon("关闭");
                    remove.Width = remove.Height = 24;
                    remove.MinWidth = remove.MinHeight = 24;
                    remove.Margin = new(2);
                    remove.Padding = new(5);
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    if (remove.Content is PathIcon icon) { icon.Width = icon.Height = 12; icon.Margin = new(0); }
                    AutomationProperties.SetName(remove, "移除素材 " + (index + 1));
                    ToolTip.SetTip(remove, "移除此图");
                    tile.Children.Add(open);
                    tile.Children.Add(remove);
                    tiles.Children.Add(tile);
                }
            }
            sourceCount.Text = $"{sources.Length} / 6";
            tileScroll.IsVisible = sources.Length > 0;
            sourceSummary.Text = $"{sources.Length} / 6 张素材 · {studio.IdentityLabel}";
            // At six sources the add button is hidden.
            add.IsVisible = sources.Length < 6;
            // The chained assignment sets all three, then the next line narrows reset to also need
            // at least one source: editable with zero sources leaves add and change enabled but
            // reset disabled.
            add.IsEnabled = reset.IsEnabled = change.IsEnabled = studio.Editable;
            reset.IsEnabled = studio.Editable && sources.Length != 0;
            tiles.IsEnabled = CanEditSources();
            personLabel.Text = studio.IdentityLabel;
            // The portrait uses the appearance image only when it has a file; otherwise the
            // library icon returns.
            var identityPath = c.AppearanceImage.HasFile ? c.AppearanceImage.Path : null;
            if (portraitPath != identityPath)
            {
                portraitPath = identityPath;
                if (identityPath is null) portrait.Content = OutlineIcon("模特库");
                else
                {
                    var preview = owner.PhotoPreview(identityPath, 180, null, null, false, true, false);
                    // The preview responds only while the session is active and this path is still
                    // the portrait.
                    owner.AttachImagePreview(preview, () => new[] { ImagePreviewEntry.Local(identityPath) },
                        () => studio.Active && portraitPath == identityPath);
                    portrait.Content = preview;
                }
            }
            // Any preference other than "auto" or "outfit" is shown as locked.
            personHint.Text = studio.IdentityPreference == "auto" ? "按风格从公共模特库匹配"
                : studio.IdentityPreference == "outfit" ? "沿用商品图里的人脸与发型" : "已锁定，切换风格时保留";
            var results = studio.Results;
            // Keeps the index inside the results. With three results and index 5 it shows result 2
            // (third), and with none it uses 0.
            var current = Math.Clamp(studio.ResultIndex, 0, Math.Max(0, results.Count - 1));
            // The stage shows the current result, or the selected source when there are no
            // results.
            var path = results.Count > 0 ? results[current] : selectedMaterial;
            if (shownPath != path)
            {
                shownPath = path;
                if (path is null) stageImage.Content = null;
                else
                {
                    var preview = owner.PhotoPreview(path, 1400, null, null, false, false, false);
                    owner.AttachImagePreview(preview,
                        () => (studio.Results.Count > 0 ? studio.Results : UploadedImagePaths()).Select(ImagePreviewEntry.Local).ToArray(),
                        () => studio.Active && shownPath == path,
                        () => (studio.Results.Count > 0 ? studio.Results : UploadedImagePaths()).ToList().IndexOf(path));
                    stageImage.Content = preview;
                }
                // The ratio is measured only for results, by reading the image header through
                // SkiaSharp. A 3000×4000 file gives 0.75 and the text "3000 × 4000"; for sources
                // it stays 0.
                actualRatio = 0;
                if (path != null && results.Count > 0)
                {
                    try
                    {
                        using var stream = File.OpenRead(path);
                        using var codec = SkiaSharp.SKCodec.Create(stream);
                        if (codec is not null)
                        {
                            actualRatio = (double)codec.Info.Width / codec.Info.Height;
                            stageRatio.Text = $"{codec.Info.Width} × {codec.Info.Height}";
                        }
                    }
                    catch (IOException) { }
                }
            }
            empty.IsVisible = path is null;
            // Without results the label shows the chosen aspect and resolution. Aspect index 3
            // with resolution index 0 gives "16:9 · 2K", and only index 1 gives 4K.
            if (results.Count == 0) stageRatio.Text = $"{QuickStudioAspect(c.ImageAspectRatioIndex)} · {(c.ImageResolutionIndex == 1 ? "4K" : "2K")}";
            // With sources and no results the label gives the 1-based position of the selected
            // source, so the second of three reads "素材 2 / 3".
            stageLabel.Text = results.Count > 0 ? "成片 · " + (studio.Job?.Record.Title ?? "本次拍摄")
                : sources.Length > 0
                    ? $"素材 {Array.FindIndex(sources, x => x.Item2 == selectedMaterial) + 1} / {sources.Length}"
                    : "还没有素材";
            stageLabel.MaxLines = 1;
            stageLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            stageFooter.Text = results.Count > 0 ? "已自动保存 · 双击查看原图"
                : studio.Working ? "任务会在后台继续，可切换页面"
                : "拍摄后，成片会出现在这里";
            resultActions.IsVisible = results.Count > 0;
            previous.IsVisible = next.IsVisible = results.Count > 1;
            // Set even when hidden; with no results it would read "1 / 0", but its row is not
            // visible then.
            resultIndex.Text = $"{current + 1} / {results.Count}";
            // The task panel shows for a submitted task while it is running, or while it has
            // produced no results yet.
            taskPanel.IsVisible = studio.HasSubmission && (studio.Working || results.Count == 0);
            progress.IsVisible = studio.Working;
            taskText.Text = studio.TaskMessage;
            cancel.IsVisible = studio.Job?.CanCancelLocally == true;
            recover.IsVisible = studio.Job?.CanRecoverImageShots == true;
            // Runs last, after the preview content and ratio have been updated for this pass.
            RefreshPreviewFrame();
        }

        // The tile's item is the composer slot: the primary image is removed with the first extra
        // image moving up, any other slot on its own.
        private void RemoveMaterial(int index)
        {
            // Ignored while the session is not editable or for the -1 index of a tile that is no
            // longer rendered; items that are not ExtraImageSlot are left alone.
            if (!studio.Editable || index < 0) return;
            if (renderedSources[index].Item1 is ExtraImageSlot { IsPrimary: true }) c.RemovePrimaryImage();
            else if (renderedSources[index].Item1 is ExtraImageSlot slot) c.RemoveImageSlot(slot);
        }

        /// <summary>
        /// Records the window's operation generation before awaiting the picker. A custom
        /// single-image picker yields at most one path, while the built-in picker may return
        /// several.
        /// </summary>
        internal async Task PickExpandedImagesAsync()
        {
            if (!studio.Editable) return;
            var operation = Interlocked.Read(ref owner.creationOperationGeneration);
            IReadOnlyList<string> paths;
            if (owner.CreationImagePicker is { } picker)
            {
                var path = await picker();
                paths = path != null ? new[] { path } : Array.Empty<string>();
            }
            else paths = await owner.picker.PickImagesAsync();
            // After the await, images are applied only if the session is still editable, no other
            // operation has advanced the generation, and something was picked; otherwise the
            // choice is dropped.
            if (studio.Editable && operation == Interlocked.Read(ref owner.creationOperationGeneration) && paths.Count > 0)
                await ApplyAsync(paths);
        }

        /// <summary>
        /// Removes the same two handlers subscribed during construction, so a discarded workspace
        /// no longer redraws on session or tile changes.
        /// </summary>
        internal void Detached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            studio.Changed -= StudioChanged;
            c.ImageTiles.CollectionChanged -= sourcesChanged;
        }

        /// <summary>
        /// Re-lays out the workspace for the viewport size. Below 880 wide it becomes compact, with
        /// the content in two columns and the source card as a drawer; below 280 tall the stage is
        /// tightened and its footer hidden.
        /// </summary>
        internal void Resized(object? sender, SizeChangedEventArgs e)
        {
            var width = viewport.Bounds.Width;
            compact = width < 880;
            // Pins the root to the viewport height, at least 1, so the star rows fill the window
            // instead of growing inside the vertical scroll.
            root.Height = Math.Max(1, viewport.Bounds.Height);
            var shortWindow = viewport.Bounds.Height < 280;
            stage.RowSpacing = shortWindow ? 4 : 10;
            stage.Margin = shortWindow ? new(4) : new(4, 12);
            stageFooter.IsVisible = !shortWindow;
            // Compact widths below 570 give the style panel 208 pixels, otherwise 264. A width of
            // 700 gives "*,264", and 900 gives the three-column layout.
            root.ColumnDefinitions = new(compact ? width < 570 ? "*,208" : "*,264" : "272,*,300");
            // In compact mode row 0 holds the toolbar and row 1 the stage, style panel, card and
            // backdrop.
            root.RowDefinitions = new(compact ? "Auto,*" : "*");
            compactToolbar.IsVisible = compact;
            Grid.SetColumnSpan(compactToolbar, compact ? 2 : 3);
            Grid.SetColumn(left, 0); Grid.SetRow(left, compact ? 1 : 0); Grid.SetColumnSpan(left, compact ? 2 : 1);
            // The drawer is at most 288 wide and leaves 24 pixels of margin, so a 300-wide
            // viewport gives 276.
            left.Width = compact ? Math.Min(288, width - 24) : double.NaN;
            left.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            left.ZIndex = compact ? 3 : 0;
            Grid.SetColumn(stage, compact ? 0 : 1); Grid.SetRow(stage, compact ? 1 : 0);
            Grid.SetColumn(stylePanel, compact ? 1 : 2);
            Grid.SetRow(stylePanel, compact ? 1 : 0);
            Grid.SetColumnSpan(stylePanel, 1);
            Grid.SetColumn(sourceBackdrop, 0);
            Grid.SetRow(sourceBackdrop, compact ? 1 : 0);
            Grid.SetColumnSpan(sourceBackdrop, compact ? 2 : 3);
            // Reapplies the drawer's open or closed state after every position above has been
            // reset.
            SetSourceDrawer(sourcesOpen);
        }
    }
}
