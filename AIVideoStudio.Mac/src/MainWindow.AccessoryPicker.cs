/*
 * Handles the main window's close, closed and app-exit lifecycle, builds sidebar action buttons,
 * and hosts the accessory picker dialog controller. The picker builds its own modal window in the
 * constructor; ShowAsync opens it and starts LoadAsync, which fetches either the user's saved
 * accessories or the companions of public library entries from the cloud client. Loaded items feed
 * an AccessoryPickerState that holds the filter, the page and the selected ids, and Filter then
 * Render redraws the gallery from that state. The loading and stopped flags are shared by every
 * handler and gate filtering and the buttons. ClearGallery bumps revision and swaps pageWork so
 * that image work for an earlier page can be cancelled and recognised as stale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Updates;

namespace AIVideoStudio.Mac
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The method is async void because it is an event handler. Any early return leaves the
        /// close going ahead. e.Cancel must be set before the first await, because the closing
        /// event reads it as soon as the handler returns synchronously. After the confirmation,
        /// Close() raises Closing again.
        /// </summary>
        async void OnClosingAsync(object? _, WindowClosingEventArgs e)
        {
            if (photoPreviewClosing || photoPreviewClosed)
                return;
            // A download is exit-critical. Keep this guard even when the normal exit
            // confirmation was switched off or the render queue is idle.
            if (!updater.BlocksExit && (closingConfirmed || !vm.IsRunning))
                return;
            e.Cancel = true;
            try
            {
                if (await CanCloseWindowAsync()) Close();
            }
            catch (Exception ex)
            {
                // The catch keeps an exception from escaping the async void handler. The message
                // is only shown while the window can still display it.
                if (IsVisible)
                    notification.Text = "无法确认关闭窗口：" + ex.Message;
            }
        }
        /// <summary>
        /// Tears down every subsystem that can keep running after the main window is gone:
        /// downloads, views, batches, libraries, the updater, the timer and the preview session.
        /// </summary>
        void OnClosed(object? _, EventArgs __)
        {
            StopVideoDownload();
            qianchuanView?.Stop();
            printCenter?.Stop();
            PrintCenterView.InvalidateImportSession(true);
            CancelCreationAccessories();
            CancelCreationPhotoStyle();
            CancelCreationCatalog();
            ClosePhotoBatch();
            CloseVideoBatch();
            StopGarmentLibrary(false);
            StopModelLibraryViews();
            // Reject callbacks from in-flight creation work once the process is closing.
            Interlocked.Increment(ref creationOperationGeneration);
            // Unsubscribing from view-model, settings and cloud-session events stops them from
            // calling into a closed window.
            vm.Composer.PropertyChanged -= CreationOwnershipChanged;
            updater.Stop();
            timer.Stop();
            previewSession.Cancel();
            AIVideoStudio.App.Services.SettingsChanged -= SettingsChanged;
            CloudSessionNotice.Expired -= OnCloudSessionExpired;
            vm.NavigationRequested -= ClientNavigationRequested;
        }
        /// <summary>
        /// Runs on application exit rather than window close, so it shuts down the view model and
        /// app-wide windows and workspaces.
        /// </summary>
        void OnAppExit(object? _, EventArgs __)
        {
            vm.Shutdown();
            settingsLifetime.Cancel();
            startupUpdateCheck?.Dispose();
            releaseHighlightsWindow?.Close();
            shootingIntroWindow?.Close();
            StopSettingsWorkspace();
            historyWorkspace?.Stop();
            StopStyleLibrary();
        }

        /// <summary>
        /// Builds a sidebar button. When the sidebar is collapsed, the content is the icon alone
        /// and the content is always centred, whatever center says. The title "带我操作" uses the
        /// "操作引导" icon.
        /// </summary>
        Button Action(string title, string name, Func<Task> action, bool center = true)
        {
            var button = Button(title, action);
            button.Name = name;
            button.MinWidth = 0;
            button.MinHeight = 32;
            // Left navigation emphasizes icons, not boxes filled with labels.
            // The accessible name and ToolTip retain the exact action meaning;
            // the text row disappears when the sidebar collapses.
            button.Content = sidebarCollapsed
                ? OutlineIcon(title == "带我操作" ? "操作引导" : title)
                : Row(OutlineIcon(title == "带我操作" ? "操作引导" : title), Text(title, 12, "#F2F3F5"));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = (sidebarCollapsed || center)
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Left;
            button.Padding = sidebarCollapsed ? new Thickness(4, 6) : new Thickness(6, 6);
            AutomationProperties.SetName(button, title);
            ToolTip.SetTip(button, title);
            return button;
        }

        /// <summary>
        /// True when any image output path of the job equals a non-blank OOTD scene path, ignoring
        /// case. For example, output "C:\a.PNG" matches scene "c:\a.png".
        /// </summary>
        bool IncludedInOotd(JobRecord job) =>
            job.ImageOutputPaths.Any(path => ootdScenes.Any(scene =>
                !string.IsNullOrWhiteSpace(scene.Path)
                && string.Equals(scene.Path, path, StringComparison.OrdinalIgnoreCase)));

        sealed partial class AccessoryPickerController : IAsyncDisposable
        {
            /// <summary>
            /// Parent window. The picker dialog is shown modally over it and follows its size.
            /// </summary>
            readonly MainWindow owner;
            readonly CloudStyleLibraryClient client;
            /// <summary>
            /// Callback run by Check after each await, along with the cancellation check.
            /// </summary>
            readonly Action ownership;
            readonly Window window;
            readonly TextBox search;
            readonly ComboBox category;
            readonly ComboBox source;
            readonly CancellationTokenSource lifetime;
            readonly WrapPanel gallery;
            readonly TextBlock status, page, count;
            readonly Button previous, next, accept;
            /// <summary>
            /// Counting semaphore that admits at most three holders at once.
            /// </summary>
            readonly SemaphoreSlim gate = new(3);
            /// <summary>
            /// Tasks started through Track, kept so the controller can follow outstanding work.
            /// </summary>
            readonly HashSet<Task> work = new();
            /// <summary>
            /// Maps each gallery image to its bitmap so ClearGallery can detach and dispose them
            /// together.
            /// </summary>
            readonly Dictionary<Avalonia.Controls.Image, Bitmap> bitmaps = new();
            /// <summary>
            /// Linked to lifetime and replaced by ClearGallery on every gallery reset, so
            /// cancelling it cancels only the current page's work.
            /// </summary>
            CancellationTokenSource pageWork;
            /// <summary>
            /// Filled by every load, keyed by ItemId, and never cleared here, so items from a
            /// source loaded earlier stay findable.
            /// </summary>
            readonly Dictionary<string, StyleLibraryItem> allItems =
                new(StringComparer.Ordinal);
            /// <summary>
            /// Maps the synthetic "pub:" ids to the public entry id and the item with its original
            /// ItemId, which is what ResolvePhotoAsync needs for downloads.
            /// </summary>
            readonly Dictionary<string, (string OwnerUserId, StyleLibraryItem Item)> publicItems =
                new(StringComparer.Ordinal);
            StyleLibraryItem[] items = Array.Empty<StyleLibraryItem>();
            AccessoryPickerState state = new(Array.Empty<StyleLibraryItem>());
            /// <summary>
            /// ShowAsync returns whatever this holds once the dialog closes.
            /// </summary>
            StyleLibraryItem[]? result;
            /// <summary>
            /// loading starts true so that filter events fired while the window is being built do
            /// nothing until the first load completes.
            /// </summary>
            bool loading = true, stopped;
            int revision;
            /// <summary>
            /// Kept index-aligned with the category combo's items. Slot 0 is null and stands for
            /// "all categories".
            /// </summary>
            string?[] categories = new string?[1];

            public AccessoryPickerController(
                MainWindow owner,
                CloudStyleLibraryClient client,
                Action ownership,
                CancellationToken token)
            {
                this.owner = owner;
                this.client = client;
                this.ownership = ownership;
                // Cancelling either the caller's token or this source stops all picker work.
                lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
                pageWork = CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token);
                window = new Window
                {
                    Name = "AccessoryPicker",
                    Title = "搭配中心",
                    Background = Brush.Parse("#181B20"),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                search = new TextBox { Name = "AccessorySearch", Watermark = "搜索搭配品名称或分类", HorizontalAlignment = HorizontalAlignment.Stretch };
                source = new ComboBox { Name = "AccessorySource", ItemsSource = new[] { "我的搭配库", "公共搭配库" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
                category = new ComboBox { Name = "AccessoryCategory", HorizontalAlignment = HorizontalAlignment.Stretch };
                gallery = new WrapPanel { Name = "AccessoryGallery", Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
                status = Text("正在加载我的搭配品…");
                page = Text("第 1 / 1 页");
                count = Text("已选 0 件");
                status.Name = "AccessoryStatus";
                count.Name = "AccessoryCount";
                page.Name = "AccessoryPage";
                AutomationProperties.SetName(search, "搜索搭配品名称或分类");
                AutomationProperties.SetName(category, "类别");
                category.ItemsSource = categories.Select(value => value is null ? "全部类别" : AccessoryPickerState.CategoryLabel(value)).ToArray();
                category.SelectedIndex = 0;
                // Stays disabled until LoadAsync has built the real category list.
                category.IsEnabled = false;
                var panel = new Grid
                {
                    Margin = new Thickness(20),
                    RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
                    RowSpacing = 12
                };
                panel.Children.Add(Column(Text("搭配中心", 20), Text("从我的搭配库或公共搭配库选择，加入当前拍摄的细节 / 搭配参考图。照片和单套视频共用，可在右侧缩略图中移除。")));
                var filters = Column(Text("搭配品来源"), source, Text("搜索搭配品"), search, Text("类别"), category);
                Grid.SetRow(filters, 1); panel.Children.Add(filters);
                var galleryScroll = new ScrollViewer { Name = "AccessoryGalleryScroll", Content = gallery, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
                Grid.SetRow(galleryScroll, 2); panel.Children.Add(galleryScroll);
                previous = ActionButton("上一页", "AccessoryPrevious", () => { state.MovePage(-1); Render(); });
                next = ActionButton("下一页", "AccessoryNext", () => { state.MovePage(1); Render(); });
                var pageCommands = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
                page.VerticalAlignment = VerticalAlignment.Center;
                pageCommands.Children.Add(previous); pageCommands.Children.Add(page); pageCommands.Children.Add(next);
                var footer = Column(pageCommands, status, count);
                Grid.SetRow(footer, 3); panel.Children.Add(footer);
                var commands = new StackPanel { Name = "AccessoryFooter", Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
                var cancel = ActionButton("取消", "AccessoryCancel", () => window.Close());
                cancel.IsCancel = true;
                accept = ActionButton("加入当前拍摄", "AccessoryAccept", Accept);
                accept.Classes.Add("primary");
                accept.IsDefault = true;
                // Enabled only by RefreshCounts, once at least one item is selected.
                accept.IsEnabled = false;
                commands.Children.Add(cancel); commands.Children.Add(accept);
                Grid.SetRow(commands, 4); panel.Children.Add(commands);
                window.Content = panel;
                search.TextChanged += SearchChanged;
                category.SelectionChanged += CategoryChanged;
                source.SelectionChanged += SourceChanged;
                window.KeyDown += KeyDown;
                window.Closed += Closed;
                // Resize is run now and on each owner resize, so the picker's size keeps following
                // the main window.
                owner.SizeChanged += OwnerResized;
                Resize();
                // Four grey placeholder tiles are shown while the first load runs. ClearGallery
                // removes them.
                for (var i = 0; i < 4; i++)
                    gallery.Children.Add(new Border
                    {
                        Width = 136,
                        Height = 170,
                        Background = Brush.Parse("#292C33"),
                        CornerRadius = new CornerRadius(8)
                    });
            }

            /// <summary>
            /// Check runs before the dialog opens, so a cancelled or invalid session throws instead
            /// of showing. The dialog task is started before loading, so the window is already
            /// visible while items arrive.
            /// </summary>
            public async Task<StyleLibraryItem[]?> ShowAsync()
            {
                window.Opened += FocusSearch;
                Check();
                var closed = window.ShowDialog(owner);
                Track(LoadAsync());
                await closed; return result;
            }
            void FocusSearch(object? sender, EventArgs args) => search.Focus();
            void KeyDown(object? sender, KeyEventArgs args)
            {
                if (args.Key != Key.Escape) return;
                window.Close(); args.Handled = true;
            }
            void Check() { lifetime.Token.ThrowIfCancellationRequested(); ownership(); }
            async Task LoadAsync()
            {
                try
                {
                    // Controls are locked during the load so the source cannot be switched or
                    // items accepted halfway through.
                    loading = true; source.IsEnabled = false; category.IsEnabled = false; accept.IsEnabled = false; gallery.IsEnabled = false;
                    // The selected ids are copied before state is replaced, so a selection
                    // survives a reload or a switch between sources.
                    var selected = state.SelectedIds.ToArray();
                    if (source.SelectedIndex == 1)
                    {
                        var publicLibrary = await client.PublicListAsync(lifetime.Token); Check();
                        var publicItems = new List<StyleLibraryItem>();
                        foreach (var entry in publicLibrary)
                            foreach (var companion in entry.Companions ?? Array.Empty<PublicStyleCompanion>())
                            {
                                if (string.IsNullOrWhiteSpace(companion.Name)
                                    || string.IsNullOrWhiteSpace(companion.Category)) continue;
                                // The synthetic id combines the public entry and the companion,
                                // e.g. "pub:P1:I9". The same companion ItemId under two entries
                                // stays distinct.
                                var picking = "pub:" + entry.PublicId
                                    + ":" + companion.ItemId;
                                // When two companions produce the same id, the first one wins.
                                // Companions with a blank name or category were already skipped.
                                if (publicItems.Any(item => item.ItemId == picking)) continue;
                                var item = new StyleLibraryItem(
                                    companion.ItemId,
                                    companion.Name,
                                    companion.Category,
                                    entry.PublicId,
                                    entry.Name,
                                    string.Empty,
                                    companion.Sha256,
                                    companion.Mime,
                                    true,
                                    companion.NameEnglish);
                                // this.publicItems is the controller's dictionary; the local list
                                // of the same name feeds items. The dictionary keeps the original
                                // ItemId for downloads, and the list copy carries the synthetic
                                // id.
                                this.publicItems[picking] = (entry.PublicId, item);
                                publicItems.Add(item with { ItemId = picking });
                            }
                        items = publicItems.ToArray();
                    }
                    else
                    {
                        var library = await client.AccessoriesAsync(lifetime.Token); Check();
                        // Only saved accessories are kept, and for duplicate ItemIds the first
                        // occurrence is used.
                        items = library.Where(item => item.Saved).DistinctBy(item => item.ItemId).ToArray();
                    }
                    foreach (var item in items) allItems[item.ItemId] = item;
                    state = new AccessoryPickerState(items);
                    // Restored ids may belong to the other source. They still count as selected
                    // even if absent from items.
                    foreach (var idValue in selected) state.SelectedIds.Add(idValue);
                    // BOTTOM is folded into LOWER, so both show as one category. null goes first
                    // and the rest are distinct and sorted by label, e.g. BOTTOM, LOWER, HAT gives
                    // [null, one of LOWER/HAT, the other] in label order.
                    categories = new string?[] { null }.Concat(
                        items.Select(item => item.Category == "BOTTOM" ? "LOWER" : item.Category)
                             .Distinct().OrderBy(AccessoryPickerState.CategoryLabel)).ToArray();
                    category.ItemsSource = categories.Select(value => value is null ? "全部类别" : AccessoryPickerState.CategoryLabel(value)).ToArray();
                    // Setting SelectedIndex fires CategoryChanged while loading is still true, so
                    // Filter ignores it. The explicit Filter call after loading = false does the
                    // one real render.
                    category.SelectedIndex = 0; category.IsEnabled = true; source.IsEnabled = true; gallery.IsEnabled = true;
                    loading = false;
                    Filter();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Failures are reported only while the picker is still open. The source combo
                    // is re-enabled so the user can retry by switching sources.
                    if (!stopped && !lifetime.IsCancellationRequested)
                    {
                        loading = false; source.IsEnabled = true; ClearGallery(); status.Text = "加载搭配品失败，请关闭后重试：" + ex.Message;
                    }
                }
            }
            void SourceChanged(object? sender, SelectionChangedEventArgs args)
            {
                // Each source switch starts a fresh tracked load that rebuilds state from the
                // chosen library.
                if (!stopped) Track(LoadAsync());
            }
            public Task<string> ResolvePhotoAsync(
                StyleLibraryItem item,
                bool thumbnail,
                CancellationToken token)
            {
                // Ids not found in publicItems belong to the user's own library and can use either
                // the thumbnail or the full photo. Public items always fetch the full photo
                // through the owner's id and the original item, whatever thumbnail says.
                if (!publicItems.TryGetValue(item.ItemId, out var picking))
                    return thumbnail
                        ? client.ThumbnailAsync(item, token)
                        : client.AccessoryPhotoAsync(item, false, token);
                return client.PublicAccessoryPhotoAsync(
                    picking.OwnerUserId,
                    picking.Item,
                    false,
                    token);
            }
            void SearchChanged(object? sender, TextChangedEventArgs args) => Filter();
            void CategoryChanged(object? sender, SelectionChangedEventArgs args) => Filter();
            void Filter()
            {
                if (loading || stopped) return;
                // Math.Max maps a SelectedIndex of -1 (no selection) to slot 0, the all-categories
                // filter.
                state.SetFilter(search.Text ?? string.Empty, categories[Math.Max(0, category.SelectedIndex)]);
                Render();
            }
            void ClearGallery()
            {
                // The revision bump and the cancelled pageWork let image loads still running for
                // the old page be detected and stopped.
                revision += 1;
                pageWork.Cancel();
                pageWork.Dispose();
                pageWork = CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token);
                foreach (var pair in bitmaps)
                {
                    // The image's Source is cleared before the bitmap is disposed, so the control
                    // never renders a disposed bitmap.
                    pair.Key.Source = null;
                    pair.Value.Dispose();
                }
                bitmaps.Clear();
                gallery.Children.Clear();
            }
            void RefreshCounts()
            {
                // For example, 2 selected, 14 filtered and 40 total reads "已选 2 件 · 筛选 14 件 · 共 40
                // 件搭配品".
                count.Text = $"已选 {state.SelectedIds.Count} 件 · 筛选 {state.FilteredCount} 件 · 共 {items.Length} 件搭配品";
                page.Text = $"第 {state.PageNumber} / {state.PageCount} 页";
                // Paging buttons stay disabled while loading and at the first or last page.
                previous.IsEnabled = !loading && state.PageNumber > 1;
                next.IsEnabled = !loading && state.PageNumber < state.PageCount;
                accept.IsEnabled = !loading && !stopped && state.SelectedIds.Count > 0;
            }
        }
    }
}
