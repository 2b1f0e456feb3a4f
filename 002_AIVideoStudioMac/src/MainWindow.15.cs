using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private Border CreationVideoFooter()
    {
        var c = vm.Composer;
        Grid fields = new() { Name = "VideoFooterFields", ColumnDefinitions = new ColumnDefinitions("2*,*,*,*"), ColumnSpacing = 10, RowSpacing = 8 };
        TextBox titleBox = Input(c, nameof(ComposerViewModel.Title));
        titleBox.Name = "CreationTitle";
        titleBox.MaxLength = 50;
        fields.Children.Add(dyn("", titleBox));
        var resolutionChoice = Choice(["720P", "1080P"], Settings.DefaultVideoResolution, v => vm.Composer.SetPreferredVideoResolution(v));
        resolutionChoice.Name = "VideoResolutionChoice";
        var resolutionPanel = dyn("", resolutionChoice);
        fields.Children.Add(resolutionPanel);
        Grid.SetColumn(resolutionPanel, 1);
        Grid durationContainer = new();
        TextBlock reference = BoundText(c, nameof(ComposerViewModel.VideoDurationCompactText), 13, "#A2A7B0");
        reference.Name = "VideoReferenceDuration";
        reference.Height = 36;
        reference.VerticalAlignment = VerticalAlignment.Center;
        reference.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.RequiresVideoReference)) { Source = c });
        durationContainer.Children.Add(reference);
        ComboBox durationChoice = new()
        {
            Name = "OriginalDurationChoice",
            ItemsSource = new[] { "10 秒", "15 秒", "30 秒" },
            MinHeight = 36,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        durationChoice.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(nameof(ComposerViewModel.SelfDirectedDurationIndex)) { Source = c, Mode = BindingMode.TwoWay });
        durationChoice.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.IsSelfDirectedVideo)) { Source = c });
        durationContainer.Children.Add(durationChoice);
        ToolTip.SetTip(durationContainer, BoundText(c, nameof(ComposerViewModel.OutputDurationText), 12));
        Control durationField = dyn("", durationContainer);
        fields.Children.Add(durationField);
        Grid.SetColumn(durationField, 2);
        TextBlock aspect = BoundText(c, nameof(ComposerViewModel.VideoAspectText), 13, "#A2A7B0");
        aspect.Name = "VideoAspectText";
        aspect.Height = 24;
        aspect.VerticalAlignment = VerticalAlignment.Center;
        ComboBox edition = new()
        {
            Name = "VideoEditionChoice",
            ItemsSource = c.VideoEditionChoices,
            MinHeight = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = c.VideoEditionIndex
        };
        edition.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(nameof(ComposerViewModel.VideoEditionIndex)) { Source = c, Mode = BindingMode.TwoWay });
        edition.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ComposerViewModel.VideoEditionAvailable)) { Source = c });
        edition.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.VideoEditionAvailable)) { Source = c });
        ToolTip.SetTip(edition, c.VideoEditionSummary);
        StackPanel aspectStack = Column(aspect, edition);
        aspectStack.Spacing = 3;
        var aspectField = dyn("", aspectStack);
        fields.Children.Add(aspectField);
        Grid.SetColumn(aspectField, 3);
        TextBlock original = BoundText(c, nameof(ComposerViewModel.OriginalBadgeText), 12, "#A2A7B0");
        original.MaxWidth = 220;
        original.TextTrimming = TextTrimming.CharacterEllipsis;
        original.TextWrapping = TextWrapping.NoWrap;
        TextBlock originalMark = Text("原创", 12, "#F2F3F5");
        originalMark.FontWeight = FontWeight.SemiBold;
        StackPanel badge = new() { Name = "VideoOriginalBadge", Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 6) };
        badge.Children.Add(Text("☆", 12, "#9F8EF6"));
        badge.Children.Add(originalMark);
        badge.Children.Add(original);
        badge.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.HasOriginalBadge)) { Source = c });
        ToolTip.SetTip(badge, BoundText(c, nameof(ComposerViewModel.SceneEditSummary), 12));
        TextBlock cost = BoundText(c, nameof(ComposerViewModel.CostTotalAmount), 18, "#A2A7B0");
        cost.FontWeight = FontWeight.SemiBold;
        StackPanel total = Column(Text("预计合计", 12, "#A2A7B0"), cost);
        total.Spacing = 0;
        ToolTip.SetTip(total, BoundText(c, nameof(ComposerViewModel.CostStatusText), 12));
        Button submit = new()
        {
            Name = "CreationSubmit",
            Command = c.RunCommand,
            Height = 36,
            MinHeight = 36,
            MinWidth = 132,
            Padding = new Thickness(16, 4),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        submit.Bind(ContentControl.ContentProperty, new Binding(nameof(ComposerViewModel.SubmitButtonText)) { Source = c });
        ToolTip.SetTip(submit, BoundText(c, nameof(ComposerViewModel.VideoSummary), 12));
        submit.Classes.Add("primary");

        Grid actions = new()
        {
            Name = "VideoFooterActions",
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        actions.Children.Add(badge);
        actions.Children.Add(total);
        actions.Children.Add(submit);
        Grid.SetColumnSpan(badge, 2);
        Grid.SetRow(total, 1);
        Grid.SetRow(submit, 1);
        Grid.SetColumn(submit, 1);

        TextBlock analysis = BoundText(c, nameof(ComposerViewModel.AnalysisStatus), 12, "#A2A7B0");
        analysis.Name = "CreationAnalysisStatus";
        analysis.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.IsAnalyzing)) { Source = c });
        TextBlock error = BoundText(c, nameof(ComposerViewModel.SubmitError), 13, "#F1706F");
        error.Name = "CreationSubmitError";
        error.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.HasSubmitError)) { Source = c });
        TextBlock errorTitle = BoundText(c, nameof(ComposerViewModel.SubmitErrorTitle), 13, "#F1706F");
        errorTitle.FontWeight = FontWeight.SemiBold;
        errorTitle.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.HasSubmitError)) { Source = c });
        StackPanel messages = Column(analysis, errorTitle, error);
        messages.Spacing = 4;

        Grid layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 4
        };
        layout.Children.Add(fields);
        layout.Children.Add(actions);
        layout.Children.Add(messages);
        Grid.SetColumn(actions, 1);
        Grid.SetRow(messages, 1);
        Grid.SetColumnSpan(messages, 2);

        Border footer = Card(layout);
        footer.Name = "CreationFixedFooter";
        footer.Padding = new Thickness(16, 8);
        footer.Margin = new Thickness(0);
        footer.SizeChanged += (_, _) => CompactVideoFooter();
        return footer;
    }

    async Task VideoOwnedAsync(Control owner, Func<Func<bool>, CancellationToken, Task> action)
    {
        Task work = VideoOwnedCoreAsync(owner, action);
        photoScreenWork.Add(work);
        try
        {
            await work;
        }
        finally
        {
            photoScreenWork.Remove(work);
        }
    }

    Task VideoChooseImagesAsync(Control owner, bool detail = false) => VideoOwnedAsync(owner, async (current, token) =>
    {
        if (detail && !vm.Composer.IsVideoSingle) return;
        IReadOnlyList<string>? paths;
        if (CreationImagePicker != null)
        {
            var selected = await CreationImagePicker().WaitAsync(token);
            paths = selected == null ? Array.Empty<string>() : new[] { selected };
        }
        else
        {
            paths = await picker.PickImagesAsync().WaitAsync(token);
        }
        if (current()) await VideoApplyImagesAsync(paths, detail, current, token, fromPicker: true);
    });

    private async Task VideoApplyImagesAsync(
        IReadOnlyList<string> paths,
        bool detail,
        Func<bool> owns,
        CancellationToken token,
        bool fromPicker = false)
    {
        if (!owns() || (detail && !vm.Composer.IsVideoSingle)) return;
        Task<ImagePickScreening> work = ScreenPhotoPathsAsync(paths, token);
        photoScreenWork.Add(work);
        try { await work; }
        finally { photoScreenWork.Remove(work); }
        if (!owns() || work.Result == null || (detail && !vm.Composer.IsVideoSingle)) return;
        var decision = work.Result;
        if (decision.Accepted.Count == 0)
        {
            notification.Text = $"没有加进图片 —— {decision.ProblemText}";
            return;
        }
        bool startFresh = fromPicker && !detail && vm.Composer.IsVideoBatch;
        if (fromPicker && !detail) vm.Composer.ClearVideoBatch();
        var result = detail ? vm.Composer.AppendProductImagePathsDetailed(decision.Accepted)
            : startFresh ? vm.Composer.SetImagePathsDetailed(decision.Accepted)
            : vm.Composer.AppendImagePathsDetailed(decision.Accepted);
        ShowPickResult(result);
        notification.Text += decision.ProblemText;
    }

    void VideoDrop(Control target, bool detail) => FileInputBehavior.Attach(target,
        FileInputKind.Image,
        paths => VideoOwnedAsync(target, (current, token) => VideoApplyImagesAsync(paths, detail, current, token)),
        message => notification.Text = message,
        () => !vm.Composer.IsComposerInputLocked && (!detail || vm.Composer.IsVideoSingle),
        () => PhotoBatchSession());

    Control VideoGallery(Control owner)
    {
        Grid root = new()
        {
            Name = "CreationSourceGallery",
            ColumnDefinitions = new ColumnDefinitions("*,120"),
            RowDefinitions = new RowDefinitions("*,68"),
            ColumnSpacing = 8,
            RowSpacing = 6
        };
        Grid main = new() { Name = "VideoClothingMain", ClipToBounds = true };
        StackPanel tiles = new() { Name = "VideoClothingTiles", Orientation = Orientation.Horizontal, Spacing = 6 };
        ScrollViewer strip = new()
        {
            Name = "VideoClothingStrip",
            Content = tiles,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Border mainFrame = new()
        {
            Name = "VideoClothingMainFrame",
            Child = main,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = Brush.Parse("#4C3A3A3A"),
            BorderBrush = Brush.Parse("#19000000"),
            ClipToBounds = true
        };
        root.Children.Add(mainFrame);
        root.Children.Add(strip);
        Grid.SetRow(strip, 1);
        Dictionary<(string Path, int Revision), Grid> cards = new();
        (string Path, int Revision)? rendered = null;
        bool initialized = false;
        int ordinal = 0;
        Button plus = Button("+", () => VideoChooseImagesAsync(owner));
        plus.Name = "VideoClothingAddTile";
        plus.Width = 56;
        plus.Height = 60;

        void Rebuild()
        {
            LeaseTimeTask();
            NotifyPresentationChanged();
            if (!ReferenceEquals(currentPage, owner)) return;
            bool createNew = rendered == null || rendered.Value.Path != vm.Composer.SelectedImagePath;
            Synchronize(tiles, Array.Empty<Control>());
            if (createNew)
            {
                while (main.Children.Count > 0) main.Children.RemoveAt(main.Children.Count - 1);
                main.Transitions = new Transitions();
                bool reduceMotion = false;
                try
                {
                    reduceMotion = Avalonia.Application.Current?.RequestedThemeVariant == ThemeVariant.Dark &&
                        typeof(AccessibilitySettings).GetProperty(nameof(AccessibilitySettings.HighContrast))?.GetValue(null) is true;
                }
                catch (TargetInvocationException) { }
                main.Bind(Panel.BackgroundProperty, reduceMotion
                    ? new Binding("FilmPaper")
                    : new Binding("$parent[Window].FilmPaper"));
                main.Transitions = [new BrushTransition { Property = Panel.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(reduceMotion ? 0 : 160), Easing = new QuadraticEaseOut() }];
                main.Opacity = 1;

                if (!string.IsNullOrWhiteSpace(vm.Composer.SelectedImagePath))
                {
                    var (image, marker, shadow) = PhotoObjectFigure(vm.Composer.SelectedImagePath, $"创作中宫 · {Path.GetFileName(vm.Composer.SelectedImagePath)}", 1.15, owner);
                    shadow.Name = "VideoClothingSelectedImageObject";
                    shadow.CornerRadius = new CornerRadius(22);
                    shadow.Bind(Layoutable.MarginProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, Avalonia.Thickness>(r => new Avalonia.Thickness(r.Width * .065, r.Height * .070) + new Avalonia.Thickness(2)) });
                    shadow.Bind(Layoutable.WidthProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, double>(r => r.Width * .870) });
                    shadow.Bind(Layoutable.HeightProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, double>(r => r.Height * .864) });
                    FixedPlaceholder icon = FixedPlaceholder("上次使用的素材清空，点击重选。", $"placeholder-grid/81400-15-orange3/frame-{ordinal++:0000}.png");
                    icon.Name = "VideoClothingMainPlaceholder";
                    icon.HorizontalAlignment = HorizontalAlignment.Center;
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    Button clear = Overlay($"placeholder-grid/81400-15-orange3/frame-{ordinal++:0000}.png", "移除本图", new System.Action(() =>
                    {
                        FileInputBehavior.MarkUserAdmission();
                        vm.Composer.RemoveProductImage(vm.Composer.SelectedProductImage);
                    }));
                    clear.Name = "VideoClothingMainClear";
                    clear.Margin = new Thickness(8);
                    clear.HorizontalAlignment = HorizontalAlignment.Right;
                    clear.VerticalAlignment = VerticalAlignment.Top;
                    marker.IsHitTestVisible = false;
                    clear.ZIndex = 4;
                    main.Children.Add(shadow);
                    main.Children.Add(image);
                    main.Children.Add(marker);
                    main.Children.Add(clear);
                    main.Children.Add(icon);
                }
                rendered = (vm.Composer.SelectedImagePath ?? "", vm.Composer.SelectedStateRevision);
            }
            while (tiles.Children.Count > (initialized ? 0 : 2)) tiles.Children.RemoveAt(tiles.Children.Count - 1);

            int prepared = 0;
            var visiblePaths = vm.Composer.ProductImages.Select(i => i.PreviewPath).Where(path => !string.IsNullOrWhiteSpace(path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var removed in cards.Where(pair => !visiblePaths.Contains(pair.Key.Path)).ToArray())
            {
                removed.Value.Children.Clear();
                cards.Remove(removed.Key);
            }
            foreach (LocalImageItem item in vm.Composer.ProductImages)
            {
                if (!File.Exists(item.PreviewPath)) continue;
                (string Path, int Revision) key = (item.PreviewPath, item.Revision);
                bool newCard = !cards.TryGetValue(key, out Grid? tile);
                if (!newCard && !ReferenceEquals(tiles.Children[prepared], tile))
                {
                    for (int existing = 0; existing < tiles.Children.Count; existing++)
                        if (ReferenceEquals(tiles.Children[existing], tile)) tiles.Children.RemoveAt(existing);
                }
                if (newCard)
                {
                    var (image, frame, tileShadow) = PhotoObjectFigure(item.PreviewPath, $"{item.Side} · {Path.GetFileName(item.FilePath)}", .92, owner);
                    tileShadow.CornerRadius = new CornerRadius(9);
                    tileShadow.Bind(Layoutable.WidthProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, double>(r => Math.Max(0, r.Width * .76)) });
                    tileShadow.Bind(Layoutable.HeightProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, double>(r => Math.Max(0, r.Height * .84)) });
                    Button chooseItem = Button("", () =>
                    {
                        vm.Composer.SelectedProductImage = item;
                        notification.Text = "";
                    });
                    chooseItem.Opacity = 0;
                    chooseItem.Background = new SolidColorBrush(Colors.Transparent);
                    chooseItem.BorderThickness = new Thickness(0);
                    chooseItem.Padding = default;
                    chooseItem.CornerRadius = new CornerRadius(11);
                    Control visual = new Border { CornerRadius = new CornerRadius(9), Child = new Panel { Background = Frosted(new SolidColorBrush(Colors.Black), .45), Children = { image, frame, chooseItem } } };
                    Control tileCard = Elevated(visual, 18, .11);
                    tileCard.Name = "VideoClothingThumbnailEditObject";
                    Button remove = Overlay($"placeholder-grid/81400-15-orange3/frame-{ordinal++:0000}.png", "移除本图", new System.Action(() =>
                    {
                        FileInputBehavior.MarkUserAdmission();
                        if (ReferenceEquals(vm.Composer.SelectedProductImage, item)) vm.Composer.SelectedProductImage = null;
                        vm.Composer.RemoveProductImage(item);
                    }));
                    remove.Margin = new Thickness(3);
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    visual.ZIndex = 1;
                    Gallery.SetActionKind(chooseItem, GalleryActionKind.Small);
                    Grid card = new()
                    {
                        Name = "VideoClothingThumbnailTile",
                        Width = 56,
                        Height = 60,
                        Children = { tileCard, remove }
                    };
                    cards.Add(key, card);
                }
                if (newCard) tiles.Children.Insert(prepared, cards[key]);
                else if (!ReferenceEquals(tiles.Children[prepared], cards[key])) tiles.Children.Move(tiles.Children.IndexOf(cards[key]), prepared);
                if (ReferenceEquals(vm.Composer.SelectedProductImage, item) && tiles.Children[prepared] is Grid selectedTile)
                {
                    double width = Math.Max(1, selectedTile.Bounds.Width == 0 ? selectedTile.Width : selectedTile.Bounds.Width);
                    double height = Math.Max(1, selectedTile.Bounds.Height == 0 ? selectedTile.Height : selectedTile.Bounds.Height);
                    double safeWidth = Math.Min(width * .76, Math.Max(0, width - 12));
                    double safeHeight = Math.Min(height * .84, Math.Max(0, height - 12));
                    ConfigureCurrentWorkObject(selectedTile, new[] { selectedTile, selectedTile.Children[1] }, safeWidth, safeHeight);
                }
                prepared++;
            }
            if (!initialized)
            {
                Synchronize(tiles, new Control[] { plus }.Concat(tiles.Children.OfType<Control>()).ToArray());
                initialized = true;
            }
        }

        bool queued = false;
        bool detached = false;
        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName == nameof(ComposerViewModel.SelectedImagePath) || e.PropertyName == nameof(ComposerViewModel.ActiveVideoBatch) ||
                e.PropertyName == nameof(ComposerViewModel.ProductImages) || e.PropertyName == null)
                Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);
        };
        vm.Composer.PropertyChanged += changed;
        root.DetachedFromVisualTree += (_, _) =>
        {
            detached = true;
            vm.Composer.PropertyChanged -= changed;
        };

        Grid detailRail = new()
        {
            Name = "VideoDetailRail",
            Width = 120,
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 6
        };
        StackPanel header = Column(Text("细节图 · 可选", 12), BoundText(vm.Composer, nameof(ComposerViewModel.IsVideoSingle), 10));
        TextBlock hint = Text("可拖入图片", 10);
        header.Children.RemoveAt(1);
        header.Children.Add(hint);
        detailRail.Children.Add(header);
        StackPanel detailTiles = Column();
        ScrollViewer detailScroll = Scroll(detailTiles);
        Grid.SetRow(detailScroll, 1);
        detailRail.Children.Add(detailScroll);
        Button detailClear = Button("清空", ClearProductImages);
        detailClear.Name = "VideoDetailsClear";
        Grid.SetRow(detailClear, 2);
        detailRail.Children.Add(detailClear);
        Dictionary<LocalImageItem, Control> detailCards = new();
        int detailOrdinal = 0;
        NotifyCollectionChangedEventHandler detailCollection = (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Remove)
            {
                HashSet<LocalImageItem> removed = e.OldItems?.OfType<LocalImageItem>().ToHashSet() ?? new();
                if (e.Action == NotifyCollectionChangedAction.Reset) removed = detailCards.Keys.ToHashSet();
                foreach (LocalImageItem item in removed)
                    if (detailCards.Remove(item, out Control? retired)) { retired.IsEnabled = false; (retired as Panel)!.Children.Clear(); }
                return;
            }
            if (e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Replace) return;
            foreach (LocalImageItem item in vm.Composer.ProductImages)
                if (item.Side == ImageSide.Detail && File.Exists(item.PreviewPath) && !detailCards.ContainsKey(item))
                {
                    LocalImageItem selected = item;
                    var (detailImage, marker, detailShadow) = PhotoObjectFigure(item.PreviewPath, $"细节 · {Path.GetFileName(item.FilePath)}", .62);
                    detailShadow.CornerRadius = new CornerRadius(7);
                    detailShadow.Bind(Layoutable.WidthProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, double>(r => Math.Max(0, r.Width * .82)) });
                    detailShadow.Bind(Layoutable.HeightProperty, new Binding("$self.Bounds") { Converter = new FuncValueConverter<Rect, double>(r => Math.Max(0, r.Height * .86)) });
                    Control detailObject = detailShadow;
                    Button remove = Overlay($"placeholder-grid/81400-15-orange3/frame-{detailOrdinal++:0000}.png", "移除细节", new System.Action(() => { FileInputBehavior.MarkUserAdmission(); vm.Composer.RemoveProductImage(vm.Composer.DetailImages.FirstOrDefault(i => i.FilePath == selected.FilePath)); }));
                    remove.Margin = new Thickness(4);
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    Grid detail = new()
                    {
                        Name = "VideoDetailThumbnailEditObject",
                        Width = 112,
                        Height = 67,
                        Margin = default,
                        Background = Brush.Parse("#D61A1A1A"),
                        ClipToBounds = true,
                        Children = { detailObject, marker, remove }
                    };
                    ToolTip.SetTip(detail, $"细节 · {Path.GetFileName(item.FilePath)}");
                    detailCards.Add(item, detail);
                    (detailTiles as Panel)!.Children.Add(detail);
                }
        };
        PropertyChangedEventHandler detailsChanged = (_, e) =>
        {
            if (e.PropertyName != nameof(ComposerViewModel.ProductImages)) return;
            Synchronize(detailTiles, vm.Composer.DetailImages.Select(i => detailCards[(LocalImageItem)i.Item]).ToArray());
        };
        vm.Composer.ProductImages.CollectionChanged += detailCollection;
        vm.Composer.PropertyChanged += detailsChanged;
        root.DetachedFromVisualTree += (_, _) =>
        {
            vm.Composer.ProductImages.CollectionChanged -= detailCollection;
            vm.Composer.PropertyChanged -= detailsChanged;
        };
        Grid.SetColumn(detailRail, 1);
        Grid.SetRowSpan(detailRail, 2);
        root.Children.Add(detailRail);
        VideoDrop(main, false);
        VideoDrop(strip, false);
        VideoDrop(detailRail, true);
        Rebuild();
        Synchronize(detailTiles, vm.Composer.DetailImages.Select(i => detailCards[(LocalImageItem)i.Item]).ToArray());
        return root;
    }

    static void Overlay(Button button, double size)
    {
        button.MinWidth = button.MinHeight = 16;
        button.Width = button.Height = size;
        button.Padding = default;
        button.Margin = new Thickness(1);
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.VerticalAlignment = VerticalAlignment.Top;
    }

    static void Synchronize(StackPanel panel, IReadOnlyList<Control> desired)
    {
        for (int i = panel.Children.Count - 1; i >=0; i--) if (!desired.Contains(panel.Children[i])) panel.Children.RemoveAt(i);
        for (int i =0;i<desired.Count;i++) if (i>=panel.Children.Count || panel.Children[i]!=desired[i]) { panel.Children.Remove(desired[i]); panel.Children.Insert(i,desired[i]); }
    }
}
