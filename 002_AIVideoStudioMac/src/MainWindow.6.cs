using System.Collections.ObjectModel;
using System.Collections.Specialized;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    public Func<Task<string?>>? CreationDirectoryPicker { get; set; }

    private static (string Base, string Account, string Sub, int? Id) PhotoBatchSession()
    {
        var settings = Services.Settings;
        // The environment variable overrides the saved URL, and the fixed address applies only
        // when both are missing.
        return (Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? settings.CloudBaseUrl ??
            "https://studio-service.example:18444/cloud", settings.CloudAccountToken,
            settings.CloudSubaccountToken, settings.CloudSubaccountId);
    }

    private void InitializePhotoBatch()
    {
        photoBatchSession = PhotoBatchSession();
        photoBatchCallback = SubmitPhotoBatchAsync;
        vm.Composer.PhotoBatchSubmitRequested = photoBatchCallback;
        vm.Composer.ClientShootSubmitRequested = SubmitPhotoAsync;
    }

    private bool PhotoBatchSettingsChanged()
    {
        var current = PhotoBatchSession();
        if (string.Equals(current.Base, photoBatchSession.Base, StringComparison.Ordinal)
            && current.Account == photoBatchSession.Account && current.Sub == photoBatchSession.Sub
            && current.Id == photoBatchSession.Id) return false;
        // The new values are stored before the epoch bump and the cancels, so the next call
        // compares against them and reports each change only once.
        photoBatchSession = current;
        // The epoch is bumped atomically, so work started under the previous epoch can tell that
        // it is stale.
        Interlocked.Increment(ref photoBatchSessionEpoch);
        photoBatchOperation?.Cancel();
        // A copy is iterated because each picker removes its own source from the list in its
        // finally block, while this loop runs.
        foreach (var operation in photoShootPreparations.ToArray()) operation.Cancel();
        // Keep the window's in-memory form and the published draft intact. A server or account
        // switch becomes authoritative only when this specific window explicitly submits.
        return true;
    }

    private void ClosePhotoBatch()
    {
        // Set before cancelling, so work that ends because of the cancellation already sees the
        // window as closed.
        photoBatchWindowClosed = true;
        photoBatchOperation?.Cancel();
        foreach (var operation in photoShootPreparations.ToArray()) operation.Cancel();
        vm.Composer.ClientShootSubmitRequested = null;
        // The callback is cleared only if it is still this window's, so another window that has
        // installed its own keeps it.
        if (vm.Composer.PhotoBatchSubmitRequested == photoBatchCallback)
            vm.Composer.PhotoBatchSubmitRequested = null;
    }

    private Control CreationOwnVoiceCard(Control form)
    {
        var button = Button("我的音色", () => ShowCreationOwnVoiceAsync(form));
        button.Name = "ManageOwnVoice";
        button.Classes.Add("primary");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.MinWidth = 0;
        button.Padding = new Thickness(6, 6);
        button.FontSize = 12;
        AutomationProperties.SetName(button, "管理我的音色");
        var summary = BoundText(vm.Composer, nameof(ComposerViewModel.OwnVoiceSummary), 11, "#A2A7B0");
        summary.Name = "OwnVoiceSummary";
        summary.TextWrapping = TextWrapping.Wrap;
        return new Border
        {
            Name = "CreationOwnVoiceCard", Padding = new Thickness(12, 8),
            Background = Brush.Parse("#12FFFFFF"), CornerRadius = new CornerRadius(8),
            Child = new StackPanel { Spacing = 4, Children = { button, summary } }
        };
    }

    private Control PhotoBackgroundReferenceSection()
    {
        var c = vm.Composer;
        var background = new StackPanel
        {
            Name = "PhotoBackgroundReference", Spacing = 7,
            Children =
            {
                Column(Text("背景参考（可选）", 13, "#F2F3F5"),
                    BoundText(c, nameof(ComposerViewModel.PhotoBackgroundHelpText), 11, "#AAB2C3"))
            }
        };
        var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        var pick = Button("选择背景图", () => PickPhotoBackgroundsAsync(this));
        pick.Name = "PhotoBackgroundPick"; pick.Height = 30; pick.FontSize = 11;
        var clear = Button("清除", () => c.ClearPhotoBackgrounds());
        clear.Name = "PhotoBackgroundClear"; clear.Height = 30; clear.FontSize = 11;
        clear.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.HasPhotoBackground)) { Source = c });
        actions.Children.Add(pick); actions.Children.Add(clear);
        background.Children.Add(actions);
        var tiles = new WrapPanel { Name = "PhotoBackgroundTiles", ItemSpacing = 6, LineSpacing = 6 };
        var styleLabel = BoundText(c, nameof(ComposerViewModel.PhotoStyleBackgroundLabel), 11, "#AAB2C3");
        var styleTiles = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        var styleHint = Text("风格自带背景；选择上面的背景图会覆盖。", 10, "#8F96A8");
        styleHint.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.HasPhotoStyleBackgrounds)) { Source = c });

        // Sample backgrounds must occupy the same visual footprint as user uploads. Their enlarged/
        // order badges are therefore top-right overlays and the caption becomes a tighter tooltip,
        // preserving the original card/row arrangement.
        PhotoBackgroundTile Tile(StyleBackground background, ObservableCollection<StyleBackground> collection,
            Action<int, StyleBackground?> replace, double width, bool zoom) =>
            new(background, collection, replace, () => { },
                (tile, image, label) => DialogLayout.ShowLargePreview(this,
                    image, label.Text ?? "")) { Width = width, ZoomOnDoubleTap = zoom, SampleProduct = zoom, CompactCaption = true };

        void Rebuild()
        {
            // Focus is read before the children are cleared, because clearing removes the focused
            // tile; focus returns to the first user tile, or to the first style tile when there
            // are none.
            var had = tiles.IsKeyboardFocusWithin;
            tiles.Children.Clear();
            foreach (var item in c.PhotoBackgrounds)
                tiles.Children.Add(Tile(item, c.PhotoBackgrounds,
                    (index, value) => c.ReplacePhotoBackground(index, value), 104, false));
            styleTiles.Children.Clear();
            foreach (var item in c.PhotoStyleBackgrounds)
                styleTiles.Children.Add(Tile(item, c.PhotoStyleBackgrounds,
                    (index, value) => c.ReplacePhotoStyleBackground(index, value), 136, true));
            if (had)
            {
                DialogLayout.FocusFirst(tiles);
                if (tiles.IsKeyboardFocusWithin is false)
                    DialogLayout.FocusFirst(styleTiles);
            }
        }
        // These handlers are named so the detach handler can remove the very same delegates and
        // release the view model's hold on this panel.
        NotifyCollectionChangedEventHandler backgroundsChanged = (_, _) => Rebuild();
        System.ComponentModel.PropertyChangedEventHandler propertiesChanged = (_, e) =>
        {
            // A whole collection being replaced raises only PropertyChanged, so the tiles are also
            // rebuilt on that event.
            if (e.PropertyName is nameof(ComposerViewModel.PhotoBackgrounds) or nameof(ComposerViewModel.PhotoStyleBackgrounds)) Rebuild();
        };
        c.PhotoBackgrounds.CollectionChanged += backgroundsChanged;
        c.PropertyChanged += propertiesChanged;
        background.DetachedFromVisualTree += (_, _) =>
        {
            c.PhotoBackgrounds.CollectionChanged -= backgroundsChanged;
            c.PropertyChanged -= propertiesChanged;
        };
        background.Children.Add(tiles);
        background.Children.Add(styleLabel);
        background.Children.Add(styleTiles);
        background.Children.Add(styleHint);
        // 生图页根据"是否需要素材"立刻切换背景区是否可见。
        background.Bind(IsVisibleProperty, new Avalonia.Data.Binding(
            nameof(ComposerViewModel.ShowPhotoBackgroundInput)) { Source = c });
        // The first build runs after the handlers are attached, so a change made between build and
        // attach is not missed.
        Rebuild();
        var panel = new Border
        {
            Background = Brush.Parse("#211E31"),
            BorderBrush = Brush.Parse("#3D3852"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 8), Child = background
        };
        return panel;
    }

    private async Task PickPhotoBackgroundsAsync(Control context)
    {
        var c = vm.Composer; var style = c.PhotoStyle;
        // A within-session editor must already be open: there is no began-empty route.
        if (choosingPhotoBackgrounds || style is null || c.IsComposerInputLocked || context.GetVisualRoot() is null) return;
        choosingPhotoBackgrounds = true;
        using var operation = new CancellationTokenSource();
        photoShootPreparations.Add(operation);
        // Capture the exact editing session. Login/account replacement, leaving the page or
        // switching style can never be satisfied by a delayed resource-library fetch.
        var session = PhotoBatchSession();
        void StopWhenContextCloses(object? _, VisualTreeAttachmentEventArgs __) => operation.Cancel();
        context.DetachedFromVisualTree += StopWhenContextCloses;
        Window? dialog = null;
        var tasks = new List<Task>();
        var bitmaps = new List<Bitmap>();
        // At most three background downloads or decodes run at once.
        using var gate = new SemaphoreSlim(3);
        void StopWhenRevoked()
        {
            // Runs on cancellation. Hiding first removes the modal at once; the close is deferred
            // past the current dispatch, because the callback may fire inside another dialog
            // event.
            if (dialog is not { IsVisible: true } stoppedDialog) return;
            stoppedDialog.Hide();
            _ = DialogLayout.CloseAfterCurrentDispatchAsync(stoppedDialog, () => dialog = null);
        }
        using var revoked = operation.Token.Register(StopWhenRevoked);
        void ThrowIfStale() => operation.Token.ThrowIfCancellationRequested();
        bool ContentPageOwnsPhotoAction() => !operation.IsCancellationRequested && context.GetVisualRoot() is not null;
        try
        {
            var client = new CloudStyleLibraryClient(Services.HttpClient, session.Base,
                session.Account, Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
            var publicFallback = false;
            IReadOnlyList<StyleBackground> available;
            StyleShootSelection selection;
            if (style.IsPublic)
            {
                var current = (await client.PublicListAsync(operation.Token))
                    .SingleOrDefault(item => item.StyleId == style.StyleId)
                    ?? throw new IOException("公共风格已下架，请重新选择。");
                ThrowIfStale();
                // Server selection is the source of truth: remembered extras may be stale or may
                // have changed between a previous account/session and this picker. The server list,
                // plus the server-injected last-resort fallback below, are the only clickable cards.
                available = await client.PublicBackgroundsAsync(current, operation.Token);
                ThrowIfStale();
                // Only when the server lists no backgrounds is the style's own single background
                // offered, as one active card with a fixed id.
                if (available.Count == 0 && current.Background is { } fallback)
                {
                    publicFallback = true;
                    available = [new StyleBackground("public-active", "", "", fallback.Sha256, fallback.Mime,
                        fallback.Width, fallback.Height, fallback.UpdatedAt, true, fallback.Type)];
                }
                selection = StyleShootSelection.Of(current, null, null);
            }
            else
            {
                var current = await client.GetAsync(style.StyleId, operation.Token);
                ThrowIfStale();
                available = StyleBackgroundBatch.BackgroundsFor(current);
                selection = StyleShootSelection.Of(current, null, null);
            }
            // Preserve the server/style fallback (including one item delivered as a legacy single
            // background). Do not synthesize environment choices from personal/sample extras.
            available = available
                .Where(item => !string.IsNullOrWhiteSpace(item.Sha256))
                .DistinctBy(item => item.BackgroundId)
                .OrderByDescending(item => item.Active).ThenByDescending(item => item.CreatedAt).ToArray();
            var selected = new List<StyleBackground>();
            // Follow save/recall snapshot order so 1/2/3 ordering between successive picker opens
            // remains unambiguous even if one selected item has been deleted by the server.
            foreach (var id in StyleBackgroundMemory.Recall(style.StyleId))
                if (available.FirstOrDefault(item => item.BackgroundId == id) is { } background) selected.Add(background);
            foreach (var old in c.ActiveStyleShootSelection?.SelectedBackgrounds ?? [])
                if (available.FirstOrDefault(item => item.BackgroundId == old.BackgroundId) is { } background)
                    selected.Add(background);
            selected = selected.DistinctBy(item => item.BackgroundId).ToList();
            // With nothing recalled or carried over, the newest active background is chosen by
            // default, so accept never submits an empty pick while any background exists. With no
            // backgrounds at all the list stays empty.
            if (selected.Count == 0 && available.FirstOrDefault() is { } first) selected.Add(first);
            dialog = new Window { Name = "PhotoBackgroundPicker", Title = "选择拍摄背景", Width = 650, Height = 700, MinWidth = 360, MinHeight = 320, Background = Brush.Parse("#181B20"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var message = new TextBlock { Name = "PhotoBackgroundStatus", TextWrapping = TextWrapping.Wrap }; var tiles = new WrapPanel { ItemSpacing = 12, LineSpacing = 12 };
            var labels = new Dictionary<string, TextBlock>(); var buttons = new Dictionary<string, Button>();
            var busy = false; var accept = new Button { Name = "PhotoBackgroundAccept", Content = "选用背景", IsDefault = true };
            accept.Classes.Add("primary"); var cancel = new Button { Name = "PhotoBackgroundCancel", Content = "取消", IsCancel = true };
            void DialogClosed(object? _, EventArgs __)
            {
                operation.Cancel();
            }
            cancel.Click += (_, _) => dialog.Close();
            foreach (var item in available)
            {
                var image = new Image { Width = 112, Height = 150, Stretch = Stretch.Uniform };
                var label = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 132 };
                labels[item.BackgroundId] = label;
                var card = new StackPanel { Spacing = 6, Children = { image, label } };
                var button = new Button { Name = "PhotoBackground-" + item.BackgroundId, Content = card, Padding = new Thickness(6), Width = 140 };
                buttons[item.BackgroundId] = button;
                button.Click += (_, _) =>
                {
                    // At capacity a click on an already chosen card removes it, and a click on any
                    // other card is ignored, so the chosen count never exceeds the capacity.
                    var atCapacity = StyleBackgroundBatch.AtSelectionCapacity(selected.Count);
                    if (StyleBackgroundBatch.ShouldRemoveAtCapacity(atCapacity, item.BackgroundId,
                        selected.Select(selectedItem => selectedItem.BackgroundId)))
                    { selected.RemoveAll(selectedItem => selectedItem.BackgroundId == item.BackgroundId); Refresh(); return; }
                    if (atCapacity) return;
                    if (!selected.Any(old => old.BackgroundId == item.BackgroundId)) selected.Add(item);
                    Refresh();
                };
                tiles.Children.Add(button);
                if (item.Type.Equals("environment", StringComparison.OrdinalIgnoreCase)) image.DoubleTapped += (_, _) =>
                {
                    var imagePath = Path.Combine(AppPaths.ProductionDirectory, "shot-backgrounds", item.Sha256[..2], item.Sha256);
                    if (!File.Exists(imagePath)) return;
                    var preview = new Window { Width = 1000, Height = 1250, MinWidth = 520, MinHeight = 640, Title = item.Label }; DialogLayout.Fit(preview, this, 1000, 1250, 0.96);
                    // Render the same caption as pixels: local scroll views cannot hide it.
                    var view = new ImageZoomView(completeCaption: item.Label);
                    preview.Content = view; preview.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    view.Bind(new Uri(Path.GetFullPath(imagePath))); preview.Show(dialog);
                };
                tasks.Add(LoadItemAsync());

                async Task LoadItemAsync()
                {
                    // Cancellation while waiting means no slot was taken, so return before the
                    // finally that would release one.
                    try { await gate.WaitAsync(operation.Token); }
                    catch (OperationCanceledException) { return; }
                    try
                    {
                        // Only reusable sample references ever materialize here. A user-owned upload asks
                        // for its exact cover and gets the fixed protocol-1 128 KiB canvas.
                        var prepare = await StyleBackgroundResources.PrepareAsync(Services.HttpClient,
                            item, client.BackgroundsDirectory, operation.Token);
                        // A cancel during preparation must not write a label onto a closed dialog.
                        operation.Token.ThrowIfCancellationRequested();
                        label.Text = StyleBackgroundResources.DisplayLabel(prepare);
                        if (prepare.Path is { } source)
                        {
                            var bitmap = await Task.Run(() => new Bitmap(source), operation.Token);
                            bitmaps.Add(bitmap);
                            // The bitmap is decoded off the UI thread; only the assignment to the
                            // image is posted back.
                            Dispatcher.UIThread.Post(() => image.Source = bitmap);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { if (ex is StyleBackgroundFileException) label.Text = ex.Message; }
                    finally { gate.Release(); }
                }
            }
            accept.Click += async (_, _) =>
            {
                // The busy flag and the disabled button keep a double click from applying the
                // selection twice.
                if (busy) return; busy = true; accept.IsEnabled = false;
                try
                {
                    // When the accept button is hidden every item counts as kept; otherwise each
                    // chosen item must be Ready and have its file present under its first two hash
                    // characters, or the plain server selection is applied instead.
                    var keptSelection = selected.All(item => !accept.IsVisible ||
                        item.Ready && File.Exists(Path.Combine(client.BackgroundsDirectory, item.Sha256[..2], item.Sha256)));
                    // Only replaced old extras are retained. A public fallback points to server media
                    // which a later public list may not expose, so do not save it as a private border.
                    if (keptSelection && !publicFallback) StyleBackgroundMemory.Replace(style.StyleId, selected.Select(item => item.BackgroundId));
                    // Hide first: the user must not be shown an already-confirmed choice while the blocking modal browser closes.
                    // An exact confirmation also consumes this remembered selection, to protect against quick repeated picks.
                    c.ReplaceStyleShootSelection(keptSelection
                        ? StyleShootSelection.Of(selection.Style, selection.Primary, selected)
                        : selection);
                    dialog.Hide(); await DialogLayout.CloseAfterCurrentDispatchAsync(dialog, () => dialog = null);
                }
                catch (OperationCanceledException) { }
                catch (Exception) when (dialog?.IsVisible is not true)
                {
                    // The user had already chosen this confirmed selection. Never turn a cancellation/close race into a false download error.
                }
                catch (Exception ex)
                {
                    message.Text = ex is StyleBackgroundFileException ? ex.Message : "未能验证背景图，请稍后重试。"; accept.IsEnabled = true;
                }
                finally { busy = false; }
            };
            var stack = new StackPanel { Spacing = 14, Children = { new TextBlock { Text = "选择拍摄背景", FontSize = 20 }, new TextBlock { Text = "选用不收费。点击可多选或取消；顺位数字决定逐张轮换次序。环境背景可双击图片查看原图。", TextWrapping = TextWrapping.Wrap }, tiles } };
            var footer = new StackPanel { Spacing = 10, Children = { message, DialogLayout.Actions(cancel, accept) } };
            dialog.Content = DialogLayout.WithFooter(stack, footer, new Thickness(20), 16);
            // The card labels number items by list position; the second line shows the rotation
            // order of the item within the selection.
            void Refresh() { for (var i = 0; i < available.Count; i++) { var item = available[i]; var index = selected.FindIndex(value => value.BackgroundId == item.BackgroundId); labels[item.BackgroundId].Text = $"{i + 1}. {item.Label}" + (index < 0 ? "" : $"\n已选第 {index + 1} 张"); buttons[item.BackgroundId].Background = Brush.Parse(index < 0 ? Palette.ControlFill : "#6C3BC8"); } }
            Refresh();
            // The dialog is modal, so this await holds the finally block until the picker closes;
            // any cancellation (context detach, settings change, window close) hides the dialog
            // via the registered callback, which releases the await.
            DialogLayout.Fit(dialog, this); dialog.Closed += DialogClosed; await dialog.ShowDialog(this);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A detached editor must not restart work or publish a new status after close/cancel.
            if (ContentPageOwnsPhotoAction()) vm.StatusBar = $"背景读取失败：{ex.Message}";
        }
        finally
        {
            // A submit/diagnostic command may be waiting on the same textures; drain them before disposal.
            operation.Cancel(); await Task.WhenAll(tasks);
            foreach (var job in bitmaps) job.Dispose();
            context.DetachedFromVisualTree -= StopWhenContextCloses; photoShootPreparations.Remove(operation); choosingPhotoBackgrounds = false;
        }
    }
}
