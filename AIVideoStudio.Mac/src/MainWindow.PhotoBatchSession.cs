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
        // The section's state and handlers are its closure object PhotoStudioPage (MainWindow.SettingsPageHandlers.cs).
        var page = new PhotoStudioPage { mw = this, c = c };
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
        var pick = Button("选择背景图", page.addBackgrounds_Click);
        pick.Name = "PhotoBackgroundPick"; pick.Height = 30; pick.FontSize = 11;
        var clear = Button("清除", () => c.ClearPhotoBackgrounds());
        clear.Name = "PhotoBackgroundClear"; clear.Height = 30; clear.FontSize = 11;
        clear.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.HasPhotoBackground)) { Source = c });
        actions.Children.Add(pick); actions.Children.Add(clear);
        background.Children.Add(actions);
        var tiles = page.tiles = new WrapPanel { Name = "PhotoBackgroundTiles", ItemSpacing = 6, LineSpacing = 6 };
        var styleLabel = BoundText(c, nameof(ComposerViewModel.PhotoStyleBackgroundLabel), 11, "#AAB2C3");
        var styleTiles = page.styleTiles = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        var styleHint = Text("风格自带背景；选择上面的背景图会覆盖。", 10, "#8F96A8");
        styleHint.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.HasPhotoStyleBackgrounds)) { Source = c });

        // The tiles (user backgrounds with remove and add buttons, then the style's own
        // backgrounds) are drawn by page.RenderBackgrounds (MainWindow.SettingsPageHandlers.cs).
        // These handlers are named so the detach handler can remove the very same delegates and
        // release the view model's hold on this panel.
        var backgroundsChanged = page.backgroundsChanged = page.backgrounds_CollectionChanged;
        var propertiesChanged = page.propertiesChanged = page.vm_PropertyChanged;
        c.PhotoBackgrounds.CollectionChanged += backgroundsChanged;
        c.PropertyChanged += propertiesChanged;
        background.DetachedFromVisualTree += page.DetachStudio_Loaded;
        background.Children.Add(tiles);
        background.Children.Add(styleLabel);
        background.Children.Add(styleTiles);
        background.Children.Add(styleHint);
        // 生图页根据"是否需要素材"立刻切换背景区是否可见。
        background.Bind(IsVisibleProperty, new Avalonia.Data.Binding(
            nameof(ComposerViewModel.ShowPhotoBackgroundInput)) { Source = c });
        // The first build runs after the handlers are attached, so a change made between build and
        // attach is not missed.
        page.RenderBackgrounds();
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
        // At most three background downloads or decodes run at once.
        using var gate = new SemaphoreSlim(3);
        // The picker's state and steps are its closure objects in MainWindow.BackgroundPicker.cs (BackgroundPickerSession,
        // BackgroundSelectionState, BackgroundItemContext, BackgroundThumbnailContext).
        var picker = new BackgroundPickerSession { owner = this, context = context, operation = operation, composer = c, style = style, tasks = new(), gate = gate, bitmaps = new() };
        photoShootPreparations.Add(operation);
        // Capture the exact editing session. Login/account replacement, leaving the page or
        // switching style can never be satisfied by a delayed resource-library fetch.
        var session = PhotoBatchSession();
        context.DetachedFromVisualTree += picker.OnDetached;
        // Runs on cancellation: the close is posted to the UI thread, because the callback may
        // fire inside another dialog event.
        using var revoked = operation.Token.Register(picker.RequestClose);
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
                    .SingleOrDefault(picker.MatchesStyle)
                    ?? throw new IOException("公共风格已下架，请重新选择。");
                picker.EnsureAlive();
                // Server selection is the source of truth: remembered extras may be stale or may
                // have changed between a previous account/session and this picker. The server list,
                // plus the server-injected last-resort fallback below, are the only clickable cards.
                available = await client.PublicBackgroundsAsync(current, operation.Token);
                picker.EnsureAlive();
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
                picker.EnsureAlive();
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
            var dialog = picker.dialog = new Window { Name = "PhotoBackgroundPicker", Title = "选择拍摄背景", Width = 650, Height = 700, MinWidth = 360, MinHeight = 320, Background = Brush.Parse("#181B20"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var message = new TextBlock { Name = "PhotoBackgroundStatus", TextWrapping = TextWrapping.Wrap }; var tiles = new WrapPanel { ItemSpacing = 12, LineSpacing = 12 };
            var labels = new Dictionary<string, TextBlock>(); var buttons = new Dictionary<string, Button>();
            var accept = new Button { Name = "PhotoBackgroundAccept", Content = "选用背景", IsDefault = true };
            accept.Classes.Add("primary"); var cancel = new Button { Name = "PhotoBackgroundCancel", Content = "取消", IsCancel = true };
            var state = new BackgroundSelectionState { message = message, available = available, selected = selected, labels = labels, buttons = buttons,
                accept = accept, selection = selection, publicFallback = publicFallback, client = client, picker = picker };
            cancel.Click += picker.OnCloseClick;
            foreach (var item in available)
            {
                var image = new Image { Width = 112, Height = 150, Stretch = Stretch.Uniform };
                var label = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 132 };
                labels[item.BackgroundId] = label;
                var card = new StackPanel { Spacing = 6, Children = { image, label } };
                var button = new Button { Name = "PhotoBackground-" + item.BackgroundId, Content = card, Padding = new Thickness(6), Width = 140 };
                buttons[item.BackgroundId] = button;
                // A click toggles the card; the order of clicks is the rotation order.
                var entry = new BackgroundItemContext { item = item, state = state };
                button.Click += entry.OnToggle;
                tiles.Children.Add(button);
                if (item.Type.Equals("environment", StringComparison.OrdinalIgnoreCase)) image.DoubleTapped += entry.OnPreviewTapped;
                // Thumbnails load through the shared gate; the original is validated on accept.
                picker.tasks.Add(new BackgroundThumbnailContext { image = image, entry = entry }.LoadThumbnailAsync());
            }
            // Accept downloads and checks each chosen original, then applies them in click order
            // (BackgroundSelectionState.AcceptAsync).
            accept.Click += state.OnAccept;
            var stack = new StackPanel { Spacing = 14, Children = { new TextBlock { Text = "选择拍摄背景", FontSize = 20 }, new TextBlock { Text = "选用不收费。点击可多选或取消；顺位数字决定逐张轮换次序。环境背景可双击图片查看原图。", TextWrapping = TextWrapping.Wrap }, tiles } };
            var footer = new StackPanel { Spacing = 10, Children = { message, DialogLayout.Actions(cancel, accept) } };
            dialog.Content = DialogLayout.WithFooter(stack, footer, new Thickness(20), 16);
            state.Refresh();
            // The dialog is modal, so this await holds the finally block until the picker closes;
            // any cancellation (context detach, settings change, window close) hides the dialog
            // via the registered callback, which releases the await.
            DialogLayout.Fit(dialog, this); dialog.Closed += picker.OnDialogClosed; await dialog.ShowDialog(this);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A detached editor must not restart work or publish a new status after close/cancel.
            if (picker.IsAlive()) vm.StatusBar = $"背景读取失败：{ex.Message}";
        }
        finally
        {
            // A submit/diagnostic command may be waiting on the same textures; drain them before disposal.
            operation.Cancel(); await Task.WhenAll(picker.tasks);
            foreach (var job in picker.bitmaps) job.Dispose();
            context.DetachedFromVisualTree -= picker.OnDetached; photoShootPreparations.Remove(operation); choosingPhotoBackgrounds = false;
        }
    }
}
