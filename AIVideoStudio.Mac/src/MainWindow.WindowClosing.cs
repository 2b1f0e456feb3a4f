/*
 * Builds the photo-mode controls of the main window and decides when the window may close. The
 * controls are the angle-weight shot script, the text companion field and dialog, and the
 * reference and clothing galleries that accept dropped files. A close request can be stopped at
 * three points. CanCloseWindowAsync checks the updater and any running task.
 * ClosePhotoFinishBeforeWindow cancels the close while the finish editor is open and calls Close
 * again once the editor has cleaned up. ClosePhotoPreviewBeforeWindow cancels the close while
 * preview or screening work is pending, stops that work and then calls Close again. The flags
 * photoFinishOwnerClosing, photoPreviewClosing and photoPreviewClosed stop a repeated close
 * request from starting a second shutdown.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Mac.Updates;
using System.Collections.Specialized;
using System.ComponentModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    Control PhotoShotScriptSettings(ComposerViewModel composer)
    {
        // If PhotoShotMix does not parse, the weights of PhotoAngleMix.Auto fill the inputs
        // instead.
        var currentMix = PhotoAngleMix.TryParse(composer.PhotoShotMix, out var parsedMix) ? parsedMix : PhotoAngleMix.Auto;
        // The order here sets the slot index from 0 to 3, and names and the ShotAngleSlot indices
        // rely on it.
        var angles = new[] { currentMix.Front, currentMix.ThreeQuarter, currentMix.Profile, currentMix.LookBack };
        var names = new[] { "正面", "三分之四", "侧面", "回眸" };
        var inputs = new NumericUpDown[4];
        var panel = new StackPanel { Name = "PhotoAngleGrid", Spacing = 8 };
        var total = Text("", 12, "#BDB7D8");
        var height = new ComboBox { Name="PhotoShotHeightChoice", MinHeight=36, HorizontalAlignment=HorizontalAlignment.Stretch,
            ItemsSource = new[] {"平视（不主动变化）","有变化（俯视 + 仰视）","至少一张俯视","至少一张仰视"} };
        // The typed weights stay as entered; the composer gets the normalised mix after each edit.
        var shots = new ShotAnglesPanel { angles = angles, composer = composer, height = height, inputs = inputs, total = total };
        for (var i=0;i<4;i++)
        {
            // Each input gets its own ShotAngleSlot holding its index, so the shared
            // ShotAnglesPanel knows which weight changed.
            inputs[i] = PercentInput("PhotoAngleWeight"+i, angles[i], new ShotAngleSlot { slot = i, panel = shots }.SetAngle);
            panel.Children.Add(PercentRow(names[i], inputs[i]));
        }
        var walk = new CheckBox { Name="PhotoShotWalk", Content="含走位（最后一张走起来）" };
        walk.Bind(ToggleButton.IsCheckedProperty, new Binding("PhotoShotWalk") { Source = composer, Mode = BindingMode.TwoWay });
        // The indices must match the order of ItemsSource above: "eye" gives 0, "high" gives 2 and
        // "low" gives 3. Any other value, including null or an empty string, selects 1. The index
        // is set before SelectionChanged is attached, so this first selection is not handled by
        // OnHeightChanged.
        height.SelectedIndex = composer.PhotoShotHeight switch { "eye"=>0, "high"=>2, "low"=>3, _=>1 };
        height.SelectionChanged += shots.OnHeightChanged;
        // Only the second element of each PhotoShotScripts.All tuple is shown. The two-way index
        // binding therefore relies on the composer indexing the same list order.
        var pose = new ComboBox { Name="PhotoShotScript", ItemsSource = PhotoShotScripts.All.Select(x=>x.Item2).ToArray(),
            HorizontalAlignment=HorizontalAlignment.Stretch, MinHeight=36 };
        pose.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("PhotoShotScriptIndex") { Source = composer, Mode = BindingMode.TwoWay });
        var preset = new WrapPanel { ItemSpacing=8, LineSpacing=6 };
        var allFront = Button("全部正面", shots.PresetFront);
        allFront.FontSize=11; allFront.Height=30;
        var even = Button("平均分配", shots.PresetEven);
        even.FontSize=11; even.Height=30;
        // The street preset also turns on the walking shot.
        var walkingStreet = Button("街拍走位", shots.PresetWalk);
        walkingStreet.FontSize=11; walkingStreet.Height=30;
        preset.Children.Add(allFront); preset.Children.Add(even); preset.Children.Add(walkingStreet);
        var content=new Control[] { Text("镜头脚本", 16, "#F2F3F5"), Text("按百分比分配水平角度；距离和人物尺度不变，只变水平角度、机位高度和脸部朝向。", 12, "#C7CBD4"), panel,
            new Border { Background=Brush.Parse("#211E31"), CornerRadius=new CornerRadius(8), Padding=new Thickness(10,8), Child=total },
            preset, walk, Column(Text("机位高度", 12, "#F2F3F5"), height), Column(Text("镜头节奏（预设）", 12, "#F2F3F5"), pose) };
        var panel2 = Column(content);
        panel2.Name="PhotoShotScriptSettingsPanel"; panel2.Width=400;
        // Runs once at build time so the total agrees with the stored mix before the panel is
        // shown.
        shots.UpdateTotal();
        return panel2;
    }
    /// <summary>
    /// Inline editor for the companion text, limited to 200 characters and disabled while
    /// IsComposerInputLocked is true.
    /// </summary>
    Control PhotoTextCompanionInput(ComposerViewModel composer)
    {
        var text = new TextBox { Name="PhotoTextCompanions", MaxLength=200, AcceptsReturn=true,
            TextWrapping=TextWrapping.Wrap, MinHeight=64,
            Watermark="描述希望补充的单品，多项用逗号分隔" };
        text.Bind(TextBox.TextProperty, new Binding("PhotoTextCompanions") { Source=composer, Mode=BindingMode.TwoWay });
        text.Bind(InputElement.IsEnabledProperty, new Binding("IsComposerInputLocked") { Source=composer, Converter=BoolConverters.Not });
        return Column(Text("文字搭配", 12, "#F2F3F5"), text);
    }

    Button PhotoTextCompanionButton(ComposerViewModel composer)
    {
        var button = Button("文字搭配", () => EditPhotoTextCompanionsAsync(composer));
        button.Name = "PhotoTextCompanionButton";
        button.MinHeight = 36; button.Padding = new Thickness(12, 6);
        button.Bind(IsEnabledProperty, new Binding("IsComposerInputLocked") { Source=composer, Converter=BoolConverters.Not });
        void Sync() => button.Content = "文字搭配";
        composer.PropertyChanged += (_, _) => Sync();
        Sync();
        return button;
    }
    /// <summary>
    /// The dialog edits a copy of the text. The composer changes only through Apply, which stores
    /// the text or an empty string when it is null, or through Clear, which stores an empty string.
    /// Cancel, which Escape also triggers through IsCancel, leaves it unchanged.
    /// </summary>
    async Task EditPhotoTextCompanionsAsync(ComposerViewModel composer)
    {
        var input = new TextBox { Name="PhotoTextCompanionsEditor", Text=composer.PhotoTextCompanions,
            Watermark="例如：红色帽子，绿色袜子；或：毛衣外面不再穿其他衣服",
            AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, MinHeight=92, MaxLength=200 };
        var dialog = new Window { Name="PhotoTextCompanionsDialog", Title="文字搭配", Width=460,
            SizeToContent=SizeToContent.Height, CanResize=true, WindowStartupLocation=WindowStartupLocation.CenterOwner,
            Background=Brush.Parse("#181B20") };
        var note = Text("可以写要补充的单品，也可以写不要加的东西，例如「毛衣外面不再穿其他衣服」。只写参考图里看不到的要求。", 12, "#ADB4C7");
        var apply = Button("应用", () => { composer.PhotoTextCompanions=input.Text ?? ""; dialog.Close(); }); apply.Classes.Add("primary");
        var clear = Button("清空", () => { composer.PhotoTextCompanions=""; dialog.Close(); });
        var cancel = Button("取消", dialog.Close); cancel.IsCancel=true;
        dialog.Content = DialogLayout.WithFooter(Column(Text("文字搭配", 20, "#F2F3F5"), note, input),
            DialogLayout.Actions(cancel, clear, apply), new Thickness(20), 12);
        DialogLayout.Fit(dialog, this);
        // Awaits until the dialog is closed by one of its three buttons or by the window frame.
        await dialog.ShowDialog(this);
    }
    public Func<Task<string?>>? CreationPhotoFinishPicker { get; set; }
    async Task<bool> CanCloseWindowAsync()
    {
        // The updater check comes first, so a pending update blocks closing even after the user
        // has confirmed.
        if (updater.BlocksExit) { notification.Text = "更新已暂缓。请等待任务结束后通过「检查更新」确认重启安装。"; return false; }
        // Once the user confirms, closingConfirmed stays set and later close attempts skip the
        // prompt.
        if (closingConfirmed || !vm.IsRunning) return true;
        // A second close request made while the prompt is open is refused, so the prompt appears
        // only once.
        if (askingToClose) return false;
        askingToClose = true;
        try
        {
            if (!await Confirm("任务仍在运行", "关闭窗口会中断本机上传、轮询和下载。是否退出？")) return false;
            closingConfirmed = true; return true;
        }
        finally { askingToClose = false; }
    }
    async Task RequestPhotoFinishOwnerCloseAsync()
    {
        // photoFinishOwnerRequest keeps repeat requests out, and the visibility and closed checks
        // skip windows that are already gone.
        if (photoFinishOwnerRequest || photoBatchWindowClosed || !IsVisible) return;
        photoFinishOwnerRequest = true;
        try
        {
            // Each await can let the window close in the meantime, so visibility is checked again
            // after it.
            if (!await CanCloseWindowAsync() || photoBatchWindowClosed || !IsVisible) return;
            // Set before the editor cleanup, so a close event that arrives meanwhile is only
            // cancelled and does not start a second cleanup.
            photoFinishOwnerClosing = true;
            if (photoFinishEditor is { } editor && !await editor.CloseEditorAsync())
            {
                notification.Text = "后期预览未能清理，请在编辑窗口重试取消后再关闭。";
                return;
            }
            if (photoBatchWindowClosed || !IsVisible) return;
            // The editor is cleared before Close, so ClosePhotoFinishBeforeWindow sees no editor
            // and lets this close go through.
            photoFinishEditor = null; Close();
        }
        catch (Exception ex)
        {
            if (IsVisible) notification.Text = "关闭后期处理失败：" + ex.Message;
        }
        finally { photoFinishOwnerRequest = false; if(IsVisible) photoFinishOwnerClosing = false; }
    }
    void AddPhotoFinishEntry(Grid header)
    {
        // The new Auto column takes the button placed in column 2, which assumes the header
        // already defines two columns.
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var button = new Button
        {
            Name = "CreationPhotoFinish",
            Height = 36,
            Margin = new Thickness(12, 0, 0, 0)
        };
        AutomationProperties.SetName(button, "后期处理");
        button.Bind(ContentControl.ContentProperty, new Binding(nameof(ComposerViewModel.PhotoFinishStatus)) { Source = vm.Composer });
        button.Bind(IsVisibleProperty, new Binding(nameof(ComposerViewModel.IsImageTask)) { Source = vm.Composer });
        // The click handler is an async lambda, so its failures are caught here and shown in the
        // notification instead of escaping.
        button.Click += async (_, _) =>
        {
            try { await OpenPhotoFinishEditorAsync(header); }
            catch (Exception ex) { if (IsVisible && !photoBatchWindowClosed) notification.Text = "无法打开后期处理：" + ex.Message; }
        };
        Grid.SetColumn(button, 2);
        header.Children.Add(button);
    }
    /// <summary>
    /// e.Cancel has to be set before the first await, because the closing event reads it as soon as
    /// the handler returns synchronously. If cleanup succeeds, the editor is cleared and Close is
    /// called again; that second pass finds no editor and returns at once.
    /// </summary>
    async void ClosePhotoFinishBeforeWindow(object? sender, WindowClosingEventArgs e)
    {
        if (e.Cancel || photoFinishEditor is not { } editor) return;
        e.Cancel = true;
        // A cleanup is already running, so this close is only cancelled.
        if (photoFinishOwnerClosing) return;
        photoFinishOwnerClosing = true;
        try { if (await editor.CloseEditorAsync()) { photoFinishEditor = null; Close(); } else notification.Text = "后期预览未能清理，请在编辑窗口重试取消后再关闭。"; }
        catch (Exception ex) { notification.Text = "关闭后期处理失败：" + ex.Message; }
        finally { if (IsVisible) photoFinishOwnerClosing = false; }
    }
    /// <summary>
    /// Screens paths on a worker thread after taking photoPreviewGate, one path at a time so
    /// cancellation is checked between files. Results keep the input order. For paths a and b with
    /// b rejected, the result is accepted [a] and rejected holding b's entries. Returns null when
    /// cancelled, including while waiting for the gate; in that case the gate was never acquired,
    /// so Release is skipped.
    /// </summary>
    async Task<ImagePickScreening?> ScreenPhotoPathsAsync(IReadOnlyList<string> paths, CancellationToken cancellation)
    {
        try
        {
            await photoPreviewGate.WaitAsync(cancellation);
            try
            {
                return await Task.Run(() =>
                {
                    var accepted = new List<string>();
                    var rejected = new List<string>();
                    var warnings = new List<string>();
                    foreach (var path in paths)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var item = ComposerViewModel.ScreenImagePaths([path]);
                        accepted.AddRange(item.Accepted);
                        rejected.AddRange(item.Rejected);
                        warnings.AddRange(item.Warnings);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    return new ImagePickScreening(accepted, rejected, warnings);
                }, cancellation);
            }
            finally { photoPreviewGate.Release(); }
        }
        catch (OperationCanceledException) { return null; }
    }
    /// <summary>
    /// Dropped or picked images are taken only while the composer is unlocked and the previews are
    /// not closing, and messages go to the notification line.
    /// </summary>
    void PhotoDrop(Control target, Func<IReadOnlyList<string>, ImageAppendResult> append)
    {
        FileInputBehavior.Attach(target, FileInputKind.Image,
            paths => PhotoApplyImagesAsync(target, paths, append), message => notification.Text = message,
            () => !vm.Composer.IsComposerInputLocked && !photoPreviewClosing,
            () => PhotoBatchSession(), false, false);
    }
    /// <summary>
    /// For references, the main preview has a 60-wide vertical thumbnail column to its right. For
    /// clothing, thumbnails scroll horizontally in a 68-high row below the preview.
    /// </summary>
    Control PhotoGallery(bool reference, Func<Task> choose)
    {
        var c = vm.Composer;
        var gallery = new Grid
        {
            Name = reference ? "PhotoReferenceGallery" : "PhotoClothingGallery",
            ColumnDefinitions = new(reference ? "*,60" : "*,120"),
            RowDefinitions = new(reference ? "*" : "*,68"),
            ColumnSpacing = 8, RowSpacing = 6
        };
        var main = new Grid { Name = reference ? "PhotoReferenceMain" : "PhotoClothingMain" };
        var tiles = new StackPanel
        {
            Name = reference ? "PhotoReferenceTiles" : "PhotoClothingTiles",
            Orientation = reference ? Orientation.Vertical : Orientation.Horizontal, Spacing = 6
        };
        var scroller = new ScrollViewer { Content = tiles,
            HorizontalScrollBarVisibility = reference ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = reference ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled };
        gallery.Children.Add(main);
        gallery.Children.Add(scroller);
        scroller.SetValue(Grid.ColumnProperty, reference ? 1 : 0);
        scroller.SetValue(Grid.RowProperty, reference ? 0 : 1);
        // The strip keeps the large preview and the thumbnails in step with the composer; changes
        // are coalesced into one rebuild posted to the UI thread.
        var strip = new PhotoReferenceStrip { reference = reference, composer = c, main = main, window = this,
            keyed = new Dictionary<(object, string), Control>(), choose = choose, tiles = tiles };
        // Both image collections share one collection handler, so a change to either list goes
        // through the same rebuild path.
        strip.collection = strip.OnCollectionChanged;
        strip.changed = strip.OnComposerPropertyChanged;
        c.ImageTiles.CollectionChanged += strip.collection;
        c.StyleReferenceImages.CollectionChanged += strip.collection;
        c.PropertyChanged += strip.changed;
        gallery.DetachedFromVisualTree += strip.OnDetached;
        // Drops are wired on the whole gallery and on the main preview, and both append through
        // the list that matches the reference flag.
        PhotoDrop(gallery, reference ? c.AppendStyleReferenceImagePathsDetailed : c.AppendImagePathsDetailed);
        PhotoDrop(main, reference ? c.AppendStyleReferenceImagePathsDetailed : c.AppendImagePathsDetailed);
        // Fills the gallery once before any change event arrives.
        strip.Rebuild();
        return gallery;
    }

    public Action<string>? CreationFileOpener { get; set; }
    /// <summary>
    /// When no preview stop, preview task or screening task is pending, the close continues
    /// unchanged. Otherwise the close is cancelled, screening is cancelled, the window is disabled,
    /// creationOperationGeneration is incremented and the previews are shut down.
    /// photoPreviewClosed then lets the posted Close pass the first check.
    /// </summary>
    async void ClosePhotoPreviewBeforeWindow(object? sender, WindowClosingEventArgs e)
    {
        if (e.Cancel || photoPreviewClosed) return;
        if (photoPreviewWork.Count == 0 && photoPreviewStops.Count == 0 && photoScreenWork.Count == 0) return;
        e.Cancel = true;
        if (photoPreviewClosing) return;
        photoPreviewClosing = true;
        photoScreenLifetime.Cancel();
        bool wasEnabled = IsEnabled; IsEnabled = false; Interlocked.Increment(ref creationOperationGeneration);
        await ClosePhotoPreviewsAsync();
        photoPreviewClosed = true;
        Dispatcher.UIThread.Post(() => {
            IsEnabled = wasEnabled; Close();
            // If another closing handler kept the window open, the flags are reset. The cancelled
            // token source is replaced with a fresh one, and each recorded start callback runs so
            // the previews resume.
            if (!IsVisible) return;
            photoPreviewClosing = photoPreviewClosed = false;
            photoScreenLifetime.Dispose(); photoScreenLifetime = new CancellationTokenSource();
            foreach (var start in photoPreviewStarts.ToArray()) start();
        });
    }
    /// <summary>
    /// Calls every stop callback on a snapshot of the set, then waits for all preview and screening
    /// tasks. Only completed tasks are removed afterwards, so any task added during the wait stays
    /// tracked.
    /// </summary>
    async Task ClosePhotoPreviewsAsync()
    {
        foreach (var stop in photoPreviewStops.ToArray()) stop();
        photoPreviewStops.Clear();
        var active = photoPreviewWork.Concat(photoScreenWork).ToArray();
        await Task.WhenAll(active);
        photoPreviewWork.RemoveWhere(task => task.IsCompleted);
        photoScreenWork.RemoveWhere(task => task.IsCompleted);
    }
}
