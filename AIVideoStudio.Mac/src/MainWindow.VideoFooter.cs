/*
 * Builds the video-creation footer and the source-image gallery of the main window, and runs image
 * picking and dropping as cancellable operations tied to the composer's current state.
 * CreationVideoFooter and VideoGallery assemble controls bound to vm.Composer and hand them to
 * ComposerLayout and VideoSourcesEditor, which react to size and composer changes. Picker and drop
 * input both go through VideoOwnedAsync, which records the task in photoScreenWork while
 * VideoOwnedCoreAsync cancels it through a VideoOperationWatch. Accepted paths are screened by
 * ScreenPhotoPathsAsync before they reach the composer. Overlay and Synchronize are static helpers
 * for corner buttons and for matching a panel's children to a desired list.
 */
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
        // Four columns with the first twice as wide: the title field stays in column 0 by default,
        // and resolution, duration and aspect go to columns 1 to 3.
        Grid fields = new() { Name = "VideoFooterFields", ColumnDefinitions = new ColumnDefinitions("2*,*,*,*"), ColumnSpacing = 10, RowSpacing = 8 };
        TextBox titleBox = Input(c, nameof(ComposerViewModel.Title));
        titleBox.Name = "CreationTitle";
        // MaxLength limits typed input to 50 characters.
        titleBox.MaxLength = 50;
        fields.Children.Add(Field("", titleBox));
        // The choice starts from Settings.DefaultVideoResolution, and changes go to the
        // SaveDefaultResolution callback.
        var resolutionChoice = Choice(["720P", "1080P"], Settings.DefaultVideoResolution, new CachedLambdas().SaveDefaultResolution);
        resolutionChoice.Name = "VideoResolutionChoice";
        var resolutionPanel = Field("", resolutionChoice);
        fields.Children.Add(resolutionPanel);
        Grid.SetColumn(resolutionPanel, 1);
        // Both duration controls share one grid cell. Which one shows depends on
        // RequiresVideoReference for the read-only text and IsSelfDirectedVideo for the combo box.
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
        // TwoWay, so picking an entry writes its index of 0 to 2 back to
        // SelfDirectedDurationIndex.
        durationChoice.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(nameof(ComposerViewModel.SelfDirectedDurationIndex)) { Source = c, Mode = BindingMode.TwoWay });
        durationChoice.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.IsSelfDirectedVideo)) { Source = c });
        durationContainer.Children.Add(durationChoice);
        // The tooltip sits on the shared container, so it covers whichever duration control is
        // visible.
        ToolTip.SetTip(durationContainer, BoundText(c, nameof(ComposerViewModel.OutputDurationText), 12));
        StackPanel durationField = Field("", durationContainer);
        fields.Children.Add(durationField);
        Grid.SetColumn(durationField, 2);
        TextBlock aspect = BoundText(c, nameof(ComposerViewModel.VideoAspectText), 13, "#A2A7B0");
        aspect.Name = "VideoAspectText";
        aspect.Height = 24;
        aspect.VerticalAlignment = VerticalAlignment.Center;
        // ItemsSource is read once from c.VideoEditionChoices at build time and is not bound.
        // SelectedIndex is also seeded before the TwoWay binding below takes over.
        ComboBox edition = new()
        {
            Name = "VideoEditionChoice",
            ItemsSource = c.VideoEditionChoices,
            MinHeight = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = c.VideoEditionIndex
        };
        edition.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(nameof(ComposerViewModel.VideoEditionIndex)) { Source = c, Mode = BindingMode.TwoWay });
        // VideoEditionAvailable drives both enabled and visible, so an unavailable edition list is
        // disabled and hidden at once.
        edition.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ComposerViewModel.VideoEditionAvailable)) { Source = c });
        edition.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.VideoEditionAvailable)) { Source = c });
        // The tooltip gets the summary's value at build time rather than a binding.
        ToolTip.SetTip(edition, c.VideoEditionSummary);
        StackPanel aspectStack = Column(aspect, edition);
        aspectStack.Spacing = 3;
        var aspectField = Field("", aspectStack);
        fields.Children.Add(aspectField);
        Grid.SetColumn(aspectField, 3);
        // The badge text stays on one line and is cut with an ellipsis past 220 units of width.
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
        // Through the Command binding, RunCommand's CanExecute also decides whether the button is
        // enabled.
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

        // A 2×2 grid: the badge spans both columns of the top row, and the cost total and submit
        // button share the bottom row.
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

        // Below the fields, the analysis status shows only while IsAnalyzing is true, and the
        // error title and text show only while HasSubmitError is true.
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

        // Fields take the star column and the actions take the auto column on the right. Messages
        // span both columns in the second row.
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
        // The narrow/wide layout switch is ComposerLayout (MainWindow.VideoSourcesEditor.cs).
        footer.SizeChanged += new ComposerLayout { layout = layout, actions = actions, messages = messages, fields = fields, durationField = durationField, aspectField = aspectField }.OnSizeChanged;
        return footer;
    }

    /// <summary>
    /// The task stays in photoScreenWork only while it is awaited. The finally block removes it on
    /// success, fault or cancellation, and any exception still reaches the caller.
    /// </summary>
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

    // The operation stays owned while VideoOperationWatch (MainWindow.VideoSourcesEditor.cs) finds it current:
    // a changed task kind, mode, capture, session or a detached owner cancels it.
    async Task VideoOwnedCoreAsync(Control owner, Func<Func<bool>, CancellationToken, Task> action)
    {
        var c = vm.Composer;
        // Linked to photoScreenLifetime, so ending that lifetime also cancels this operation. The
        // using disposes the source when the method leaves.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        // The watch records the composer mode, capture index, compilation flag, session epoch,
        // session and operation generation as they are at the start. Interlocked.Read gives untorn
        // 64-bit reads of the shared counters.
        VideoOperationWatch watch = new()
        {
            operation = operation, c = c, window = this, owner = owner,
            mode = c.VideoPresentationIndex, capture = c.VideoCaptureIndex, compilation = c.IsCompilationMode,
            epoch = Interlocked.Read(ref photoBatchSessionEpoch), session = PhotoBatchSession(),
            generation = Interlocked.Read(ref creationOperationGeneration)
        };
        // All three subscriptions are removed in the finally block, so the watch stops receiving
        // events once the action ends.
        c.PropertyChanged += watch.OnComposerChanged;
        owner.DetachedFromVisualTree += watch.OnDetached;
        AIVideoStudio.App.Services.SettingsChanged += watch.CancelIfSessionChanged;
        // The action gets watch.IsCurrent as an ownership check and the linked token. Cancellation
        // is swallowed only when this operation's own source was cancelled, so any other
        // OperationCanceledException propagates.
        try { await action(watch.IsCurrent, operation.Token); }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        finally
        {
            c.PropertyChanged -= watch.OnComposerChanged;
            owner.DetachedFromVisualTree -= watch.OnDetached;
            AIVideoStudio.App.Services.SettingsChanged -= watch.CancelIfSessionChanged;
        }
    }

    /// <summary>
    /// Detail images are accepted only in single-video mode. In any other mode a detail request
    /// returns before a picker opens.
    /// </summary>
    Task VideoChooseImagesAsync(Control owner, bool detail = false) => VideoOwnedAsync(owner, async (current, token) =>
    {
        if (detail && !vm.Composer.IsVideoSingle) return;
        IReadOnlyList<string>? paths;
        // When CreationImagePicker is set, it replaces the system picker and yields at most one
        // path. A null result becomes an empty list.
        if (CreationImagePicker != null)
        {
            // WaitAsync stops the wait when the token is cancelled, but it does not close the
            // picker itself.
            var selected = await CreationImagePicker().WaitAsync(token);
            paths = selected == null ? Array.Empty<string>() : new[] { selected };
        }
        else
        {
            paths = await picker.PickImagesAsync().WaitAsync(token);
        }
        // Ownership is checked again because the composer state may have changed while the dialog
        // was open.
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
        // The screening task is also recorded in photoScreenWork for as long as it runs.
        Task<ImagePickScreening> work = ScreenPhotoPathsAsync(paths, token);
        photoScreenWork.Add(work);
        try { await work; }
        finally { photoScreenWork.Remove(work); }
        // After the await, a lost ownership, a null screening result or a mode change away from
        // single video ends the call with no message.
        if (!owns() || work.Result == null || (detail && !vm.Composer.IsVideoSingle)) return;
        var decision = work.Result;
        // If nothing was accepted, the notification is replaced with the problem text and the
        // composer is left unchanged.
        if (decision.Accepted.Count == 0)
        {
            notification.Text = $"没有加进图片 —— {decision.ProblemText}";
            return;
        }
        // startFresh is read before ClearVideoBatch runs. A picker add to the main area in batch
        // mode clears the batch and then replaces the images with SetImagePathsDetailed. The same
        // pick outside batch mode clears and then appends. Drops never clear, because fromPicker
        // is false for them.
        bool startFresh = fromPicker && !detail && vm.Composer.IsVideoBatch;
        if (fromPicker && !detail) vm.Composer.ClearVideoBatch();
        var result = detail ? vm.Composer.AppendProductImagePathsDetailed(decision.Accepted)
            : startFresh ? vm.Composer.SetImagePathsDetailed(decision.Accepted)
            : vm.Composer.AppendImagePathsDetailed(decision.Accepted);
        ShowPickResult(result);
        // Problem text for rejected files is added after whatever text the notification holds once
        // ShowPickResult has run.
        notification.Text += decision.ProblemText;
    }

    /// <summary>
    /// Dropped image files run as owned operations with the drop target as owner, so detaching the
    /// target cancels them. The gate rejects drops while composer input is locked, and detail drops
    /// outside single-video mode.
    /// </summary>
    void VideoDrop(Control target, bool detail) => FileInputBehavior.Attach(target,
        FileInputKind.Image,
        paths => VideoOwnedAsync(target, (current, token) => VideoApplyImagesAsync(paths, detail, current, token)),
        message => notification.Text = message,
        () => !vm.Composer.IsComposerInputLocked && (!detail || vm.Composer.IsVideoSingle),
        () => PhotoBatchSession());

    Control VideoGallery(Control owner)
    {
        // The main frame sits top-left, the 68-unit thumbnail strip sits below it, and the
        // 120-unit detail rail on the right spans both rows.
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
        // Another build's tile rendering (selected-image stage, PhotoObjectFigure tiles) stood here;
        // this build renders the sources and detail images with VideoSourcesEditor (MainWindow.VideoSourcesEditor.cs).
        VideoSourcesEditor editor = new() { window = this, owner = owner, c = vm.Composer, main = main, tiles = tiles, cards = new(), detailCards = new() };
        Button plus = Button("+", editor.ChooseImagesAsync);
        plus.Name = "VideoClothingAddTile";
        plus.Width = 56;
        plus.Height = 60;
        editor.plus = plus;
        editor.changed = editor.OnComposerChanged;
        // Composer property changes re-render the sources through the editor. Detaching the root
        // calls OnDetached.
        vm.Composer.PropertyChanged += editor.changed;
        root.DetachedFromVisualTree += editor.OnDetached;

        Grid detailRail = new()
        {
            Name = "VideoDetailRail",
            Width = 120,
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 6
        };
        // The bound second line is removed right after it is built, and the static hint takes its
        // place.
        StackPanel header = Column(Text("细节图 · 可选", 12), BoundText(vm.Composer, nameof(ComposerViewModel.IsVideoSingle), 10));
        TextBlock hint = Text("可拖入图片", 10);
        header.Children.RemoveAt(1);
        header.Children.Add(hint);
        detailRail.Children.Add(header);
        StackPanel detailTiles = Column();
        ScrollViewer detailScroll = Scroll(detailTiles);
        Grid.SetRow(detailScroll, 1);
        detailRail.Children.Add(detailScroll);
        Button detailClear = Button("清空", editor.ClearDetails);
        detailClear.Name = "VideoDetailsClear";
        Grid.SetRow(detailClear, 2);
        detailRail.Children.Add(detailClear);
        editor.hint = hint;
        editor.clear = detailClear;
        editor.detailTiles = detailTiles;
        editor.collection = editor.OnDetailsCollectionChanged;
        editor.detailsChanged = editor.OnDetailsPropertyChanged;
        // Detail images follow both collection changes on ProductImages and composer property
        // changes.
        vm.Composer.ProductImages.CollectionChanged += editor.collection;
        vm.Composer.PropertyChanged += editor.detailsChanged;
        root.DetachedFromVisualTree += editor.OnDetailsDetached;
        Grid.SetColumn(detailRail, 1);
        Grid.SetRowSpan(detailRail, 2);
        root.Children.Add(detailRail);
        // The main frame and the strip add source images, while the rail adds detail images.
        VideoDrop(main, false);
        VideoDrop(strip, false);
        VideoDrop(detailRail, true);
        // Both renders run only after every editor field and subscription is in place.
        editor.RenderSources();
        editor.RenderDetails();
        return root;
    }

    /// <summary>
    /// Makes the button a square of the given size, at least 16, with no padding, pinned to the
    /// top-right corner with a 1-unit margin.
    /// </summary>
    static void Overlay(Button button, double size)
    {
        button.MinWidth = button.MinHeight = 16;
        button.Width = button.Height = size;
        button.Padding = default;
        button.Margin = new Thickness(1);
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.VerticalAlignment = VerticalAlignment.Top;
    }

    /// <summary>
    /// Updates the panel's children to match desired without recreating controls. The first pass
    /// removes unwanted children back to front so the indices stay valid. The second pass moves
    /// each desired control into its slot. Example: children [A,B,C] with desired [C,A] become
    /// [A,C] after the first pass, and at i=0 C is moved in front, giving [C,A].
    /// </summary>
    static void Synchronize(StackPanel panel, IReadOnlyList<Control> desired)
    {
        for (int i = panel.Children.Count - 1; i >=0; i--) if (!desired.Contains(panel.Children[i])) panel.Children.RemoveAt(i);
        for (int i =0;i<desired.Count;i++) if (i>=panel.Children.Count || panel.Children[i]!=desired[i]) { panel.Children.Remove(desired[i]); panel.Children.Insert(i,desired[i]); }
    }
}
