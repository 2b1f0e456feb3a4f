/*
 * Provides two nested picker controllers of the main window. The accessory picker draws the
 * current page of library items as cards with checkboxes. It loads each card's thumbnail in a
 * background task limited by a gate, and records those tasks so disposal can wait for them. A
 * revision number and a page token let late previews detect that their page has been redrawn and
 * drop their result. The catalog picker's bulk-add flyout first pages in any remaining products,
 * then reads each loaded product's materials in turn and lists its colours as checkboxes. It adds
 * the images of the ticked colours in the ticked categories to the shared selection and stays open
 * until the user closes it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class AccessoryPickerController : IAsyncDisposable
    {
        /// <summary>
        /// Rebuilds the gallery from state.PageItems and starts one thumbnail load per card. The
        /// page token and revision are captured once before the loop, so every card in this pass
        /// shares them and can later tell that a newer render has replaced it.
        /// </summary>
        private void Render()
        {
            // Once stopped, nothing is drawn; Stop has already emptied the gallery and detached
            // its handlers.
            if (stopped)
            {
                return;
            }
            ClearGallery();
            // Checks the empty library first, then an empty filter result, otherwise shows the
            // hint. For example, a non-empty library whose search matches nothing gets the second
            // message.
            status.Text = items.Length == 0 ? "当前搭配库暂无可用搭配品，可切换来源。"
                : state.FilteredCount == 0 ? "没有匹配的搭配品，请调整搜索或类别。"
                : "可多选，切换页面或筛选会保留已选搭配品。";
            RefreshCounts();
            var pageToken = pageWork.Token;
            var version = revision;
            foreach (var item in state.PageItems)
            {
                var image = new Image
                {
                    Width = 120,
                    Height = 112,
                    Stretch = Stretch.Uniform,
                    Name = "AccessoryImage-" + item.ItemId,
                };
                AutomationProperties.SetName(image, item.Name + "预览");
                // The entry list is built from the current page when the preview opens, not when
                // the card is made. The start index is the item's position on that page; FindIndex
                // returns -1 once the item has left the page, and Math.Max turns that into 0.
                owner.AttachImagePreview(
                    image,
                    () => [.. state.PageItems.Select(entry => new ImagePreviewEntry(
                        entry.Name,
                        ct => ResolvePhotoAsync(entry, false, ct)))],
                    () =>
                    {
                        // A preview is refused if the controller stopped, the page was re-rendered
                        // after this card was made, the lifetime was cancelled or the picker is
                        // hidden.
                        if (stopped || version != revision || lifetime.IsCancellationRequested || !window.IsVisible)
                        {
                            return false;
                        }
                        try
                        {
                            // Check can throw OperationCanceledException, which here just means
                            // the preview may not open.
                            Check();
                            return true;
                        }
                        catch (OperationCanceledException)
                        {
                            return false;
                        }
                    },
                    () => Math.Max(0, state.PageItems.ToList().FindIndex(candidate => candidate.ItemId == item.ItemId)));
                // The initial tick comes from SelectedIds, so a selection survives paging and
                // filtering.
                var toggle = new CheckBox
                {
                    Name = "AccessorySelect-" + item.ItemId,
                    Content = MainWindow.Text(item.Name, 12, "#F2F3F5"),
                    IsChecked = state.SelectedIds.Contains(item.ItemId),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                AutomationProperties.SetName(toggle, item.Name + " · " + AccessoryPickerState.CategoryLabel(item.Category));
                // Edits the shared SelectedIds set in place and only refreshes the counts; the
                // gallery is not redrawn.
                toggle.IsCheckedChanged += (_, _) =>
                {
                    if (toggle.IsChecked == true)
                    {
                        state.SelectedIds.Add(item.ItemId);
                    }
                    else
                    {
                        state.SelectedIds.Remove(item.ItemId);
                    }
                    RefreshCounts();
                };
                var content = MainWindow.Column(image, toggle, MainWindow.Text(AccessoryPickerState.CategoryLabel(item.Category), 11, "#F2F3F5"));
                content.Spacing = 4;
                gallery.Children.Add(new Border
                {
                    Name = "AccessoryCard-" + item.ItemId,
                    Width = 136,
                    Padding = new Thickness(8),
                    Background = Brush.Parse("#292C33"),
                    CornerRadius = new CornerRadius(8),
                    Child = content,
                });
                // Tracked so that DisposeAsync can wait for this load before it disposes the gate
                // and token sources.
                Track(PreviewAsync(item, image, version, pageToken));
            }
        }

        /// <summary>
        /// Loads one thumbnail under the shared gate and assigns it to the card's image only if
        /// that card still belongs to the current render. Check is repeated after each await
        /// because the controller may stop while the await is pending.
        /// </summary>
        private async Task PreviewAsync(StyleLibraryItem item, Image image, int version, CancellationToken token)
        {
            var entered = false;
            // Holds the bitmap until it is handed to the image, so the finally block disposes it
            // only when the hand-off did not happen.
            Avalonia.Media.Imaging.WriteableBitmap? bitmap = null;
            try
            {
                await gate.WaitAsync(token);
                entered = true;
                Check();
                var source = await ResolvePhotoAsync(item, true, token);
                Check();
                token.ThrowIfCancellationRequested();
                var preview = await ImagePreviewFactory.LoadAsync(source, 240, token);
                Check();
                token.ThrowIfCancellationRequested();
                // A failed decode is turned into an exception so that it takes the same tooltip
                // path as any other failure.
                if (!preview.Succeeded)
                {
                    throw new InvalidOperationException(preview.Message);
                }
                // Checked before allocation so a stale page does not create a bitmap only to throw
                // it away.
                if (stopped || version != revision)
                {
                    return;
                }
                var writable = new Avalonia.Media.Imaging.WriteableBitmap(
                    new PixelSize(preview.Width, preview.Height),
                    new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888,
                    Avalonia.Platform.AlphaFormat.Unpremul);
                bitmap = writable;
                using (var frame = writable.Lock())
                {
                    // Copies row by row because the locked frame's RowBytes can be larger than
                    // Width * 4, while the source rows are packed tightly. At a width of 240, each
                    // row is 960 bytes, and row y starts at offset y * 960.
                    for (var y = 0; y < preview.Height; y++)
                    {
                        Marshal.Copy(preview.Bgra8888, y * preview.Width * 4,
                            frame.Address + y * frame.RowBytes, preview.Width * 4);
                    }
                }
                // Records the bitmap against its image; after this the image owns it, so the local
                // reference is cleared.
                bitmaps[image] = writable;
                image.Source = writable;
                bitmap = null;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // The fallback tooltip is set only if the card is still current; cancellations are
                // ignored.
                if (!stopped && version == revision && !token.IsCancellationRequested)
                {
                    ToolTip.SetTip(image, "预览暂不可用，仍可选择原图。");
                }
            }
            finally
            {
                // The gate is released only if WaitAsync succeeded; a wait that is cancelled never
                // took a slot.
                if (entered)
                {
                    gate.Release();
                }
                bitmap?.Dispose();
            }
        }

        /// <summary>
        /// Adds the task to the work set, and an unawaited observer removes it once it finishes,
        /// whether it succeeded, faulted or was cancelled.
        /// </summary>
        private void Track(Task task)
        {
            work.Add(task);
            _ = Observe();
            async Task Observe()
            {
                try
                {
                    await task;
                }
                finally
                {
                    work.Remove(task);
                }
            }
        }

        /// <summary>
        /// Does nothing while loading or when nothing is selected. The result is taken from
        /// allItems, not from the current page, so items ticked on other pages or under other
        /// filters are included.
        /// </summary>
        private void Accept()
        {
            try
            {
                Check();
                if (loading || state.SelectedIds.Count == 0)
                {
                    return;
                }
                result = [.. allItems.Values.Where(item => state.SelectedIds.Contains(item.ItemId))];
                window.Close();
            }
            catch (OperationCanceledException)
            {
                // A cancelled Check means the controller is shutting down, so the picker is
                // stopped instead of returning a result.
                Stop();
            }
        }

        private void OwnerResized(object? sender, SizeChangedEventArgs args)
        {
            Resize();
        }
        /// <summary>
        /// Fits the picker inside the owner with clamped bounds. For example, an owner 400 wide
        /// gives 368 (400 - 32), an owner 1200 wide gives 520 and an owner 300 wide gives 320; the
        /// height is handled the same way within 480 to 740.
        /// </summary>
        private void Resize()
        {
            window.Width = Math.Min(520, Math.Max(320, owner.Bounds.Width - 32));
            window.Height = Math.Min(740, Math.Max(480, owner.Bounds.Height - 64));
        }
        private void Closed(object? sender, EventArgs args)
        {
            Stop();
        }
        /// <summary>
        /// Runs only once, guarded by stopped. The lifetime is cancelled first so pending loads see
        /// the cancellation before the gallery is cleared. Closing the window raises Closed, which
        /// calls Stop again and returns at once.
        /// </summary>
        public void Stop()
        {
            if (stopped)
            {
                return;
            }
            stopped = true;
            lifetime.Cancel();
            ClearGallery();
            owner.SizeChanged -= OwnerResized;
            search.TextChanged -= SearchChanged;
            category.SelectionChanged -= CategoryChanged;
            source.SelectionChanged -= SourceChanged;
            if (window.IsVisible)
            {
                window.Close();
            }
        }
        /// <summary>
        /// Loops because the observers remove tasks as they finish and new ones may be added while
        /// this method waits. The token sources and the gate are disposed only after the work set
        /// is empty, so no running load still uses them.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Stop();
            while (work.Count > 0)
            {
                await Task.WhenAll(work.ToArray());
            }
            window.KeyDown -= KeyDown;
            window.Closed -= Closed;
            window.Opened -= FocusSearch;
            window.Content = null;
            pageWork.Dispose();
            lifetime.Dispose();
            gate.Dispose();
        }

        /// <summary>
        /// Wraps a click handler around the action so callers can pass a plain delegate.
        /// </summary>
        private static Button ActionButton(string label, string name, Action action)
        {
            var button = new Button { Content = label, Name = name, MinHeight = 36 };
            button.Click += (_, _) => action();
            return button;
        }
    }
    private sealed partial class CatalogImagePickerController : IAsyncDisposable
    {
        /// <summary>
        /// Non-null while the bulk flyout is open; OpenBulk uses it to refuse a second flyout.
        /// </summary>
        private Avalonia.Controls.Flyout? bulkPopup;
        /// <summary>
        /// Token source of the open bulk flyout, which CloseBulk cancels.
        /// </summary>
        private CancellationTokenSource? bulkRequest;
        /// <summary>
        /// Allows one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim materialGate = new(1, 1);
        /// <summary>
        /// Allows up to four holders at once.
        /// </summary>
        private readonly SemaphoreSlim previewGate = new(4);
        private readonly Dictionary<string, MaterialRead> materialRequests = [];
        private CancellationTokenSource? request;
        private CancellationTokenSource? styleRequest;
        private CancellationTokenSource? searchRequest;
        private CancellationTokenSource? groupRequest;
        private readonly Dictionary<Image, Avalonia.Media.Imaging.Bitmap> previewBitmaps = [];
        private readonly HashSet<CancellationTokenSource> previewRequests = [];
        private readonly MainWindow owner;
        private readonly CatalogPickerTarget target;
        private readonly CloudGarmentClient client;
        private readonly Action ownership;
        private readonly Func<int> capacity;
        private readonly string scope;
        private readonly CancellationTokenSource browsing;
        private readonly Window window = new();
        private readonly ComboBox mode = new();
        private readonly ComboBox group = new();
        private readonly ComboBox style = new();
        private readonly TextBox search = new();
        private readonly StackPanel products = new();
        private readonly WrapPanel assets = new();
        private readonly ScrollViewer productsScroll;
        private readonly TextBlock status = new();
        private readonly TextBlock counts = new();
        private readonly TextBlock currentSkuTitle = new();
        private readonly Button bulk;
        private readonly Button clear;
        private readonly Button retry;
        private readonly Button more;
        private readonly Button moreAssets;
        private readonly Button allImages;
        private readonly Button clearImages;
        private readonly Button accept;
        private readonly List<Avalonia.Controls.Primitives.ToggleButton> tabs = [];
        private readonly StackPanel selectedList = new();
        private readonly Expander selectedPanel;
        private readonly List<JsonElement> loaded = [];
        private readonly Dictionary<string, List<JsonElement>> materialCache = [];
        private readonly Dictionary<string, JsonElement> selectedBoards = [];
        private readonly HashSet<string> selectedProducts = new(StringComparer.Ordinal);
        private readonly HashSet<string> selectedSkus = new(StringComparer.Ordinal);
        private readonly HashSet<string> expandedProducts = new(StringComparer.Ordinal);
        private List<JsonElement> displayedBoards = [];
        private string? focusedSku;
        private readonly HashSet<string> categories = [];
        private int shown;
        private int offset;
        private int version;
        private int selectionEpoch;
        private bool loading;
        private bool changingStyle;
        private bool changingGroup;
        private bool rebuildingProducts;
        private bool rebuildingAssets;
        private bool loadSucceeded;
        private bool stopped;
        private readonly HashSet<Task> work = [];
        private CatalogSnapshot? result;

        /// <summary>
        /// Cancels before hiding, so a pending read stops even if the flyout's Closed event does
        /// not follow.
        /// </summary>
        private void CloseBulk()
        {
            bulkRequest?.Cancel();
            bulkPopup?.Hide();
        }
        /// <summary>
        /// Builds and shows the bulk-add flyout, then stays in this method until it closes. It
        /// returns early when the picker is in single mode, a load is running or a flyout is
        /// already open.
        /// </summary>
        private async Task OpenBulk()
        {
            if (Single() || loading || bulkPopup != null)
            {
                return;
            }
            // Linked to browsing, so closing the whole picker also cancels the flyout's reads. It
            // is disposed in the outer finally, after all its uses.
            var current = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
            try
            {
                bulkRequest = current;
                var content = new Grid
                {
                    Name = "CatalogBulkBody",
                    Width = Math.Min(500, Math.Max(240, window.Width - 96)),
                    Height = Math.Min(620, Math.Max(240, window.Height - 96)),
                    RowDefinitions = new("Auto,*,Auto"),
                    RowSpacing = 10,
                };
                var hint = MainWindow.Text("正在读取当前筛选结果的颜色…");
                // A copy of the main categories, so ticking boxes in the flyout changes the main
                // filter only when images are added.
                var bulkCategories = new HashSet<string>(categories);
                var categoryPanel = new WrapPanel { Name = "CatalogBulkCategories" };
                var toggles = new List<CheckBox>();
                foreach (var value in new[] { "搭配图", "模特图", "颜色图", "细节图" })
                {
                    var check = new CheckBox
                    {
                        Name = "CatalogBulkCategory-" + value,
                        Content = value,
                        IsChecked = bulkCategories.Contains(value),
                        Margin = new(0, 0, 8, 0),
                    };
                    categoryPanel.Children.Add(check);
                    toggles.Add(check);
                }
                // Holds the keys of the ticked colours; checkbox handlers and the all/none buttons
                // keep it in step with the ticks.
                var staged = new HashSet<string>();
                var checks = new List<CheckBox>();
                var list = MainWindow.Column();
                var summary = MainWindow.Text("尚未选择颜色");
                summary.Name = "CatalogBulkSummary";
                // Stays false until every product's colours are listed, which keeps Add disabled
                // and the summary unchanged until then.
                bool ready = false;
                int productVersion = version;
                int materialEpoch = selectionEpoch;
                var add = new Button { Name = "CatalogBulkAdd", Content = "添加选中素材", IsEnabled = false };
                add.Classes.Add("primary");
                // Fills staged before ticking the boxes. The checkbox handlers add the same keys
                // again, which has no effect on a set.
                var chooseAll = ActionButton("选中下面所有颜色", "CatalogBulkAll", () =>
                {
                    foreach (var check in checks) staged.Add((string)check.Tag!);
                    foreach (var check in checks) check.IsChecked = true;
                    UpdateBulk();
                });
                chooseAll.IsEnabled = false;
                var chooseNone = ActionButton("取消勾选", "CatalogBulkNone", () =>
                {
                    foreach (var check in checks) staged.Remove((string)check.Tag!);
                    foreach (var check in checks) check.IsChecked = false;
                    UpdateBulk();
                });
                chooseNone.IsEnabled = false;
                var close = ActionButton("关闭", "CatalogBulkClose", CloseBulk);
                content.Children.Add(MainWindow.Column(
                    MainWindow.Text("批量添加素材", 18, "#F2F3F5"), hint,
                    MainWindow.Text("要添加的图片类别"), categoryPanel,
                    MainWindow.Row(chooseAll, chooseNone)));
                var scroll = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
                Grid.SetRow(scroll, 1);
                content.Children.Add(scroll);
                var footer = MainWindow.Column(summary, MainWindow.Row(close, add));
                Grid.SetRow(footer, 2);
                content.Children.Add(footer);
                var popup = new Avalonia.Controls.Flyout
                {
                    Content = content,
                };
                // Based on the existing presenter theme. It caps the width at the content width
                // plus 48 and the height at the window height minus 32, with a minimum of 288, and
                // turns off horizontal scrolling.
                var presenterTheme = new Avalonia.Styling.ControlTheme(typeof(Avalonia.Controls.FlyoutPresenter))
                {
                    BasedOn = window.FindResource(typeof(Avalonia.Controls.FlyoutPresenter)) as Avalonia.Styling.ControlTheme,
                };
                presenterTheme.Setters.Add(new Avalonia.Styling.Setter(Avalonia.Layout.Layoutable.MaxWidthProperty, content.Width + 48));
                presenterTheme.Setters.Add(new Avalonia.Styling.Setter(Avalonia.Layout.Layoutable.MaxHeightProperty, Math.Max(288, window.Height - 32)));
                presenterTheme.Setters.Add(new Avalonia.Styling.Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                    Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled));
                popup.FlyoutPresenterTheme = presenterTheme;
                bulkPopup = popup;
                bulk.Flyout = popup;
                bool closed = false;
                // Subscribed before ShowAt so that an immediate close still cancels current.
                popup.Closed += ClosedBulk;
                add.Click += async (_, _) => await AddBulkSelection();
                foreach (var check in toggles)
                {
                    check.IsCheckedChanged += (_, _) =>
                    {
                        var value = (string)check.Content!;
                        if (check.IsChecked == true) bulkCategories.Add(value)
                            ; else bulkCategories.Remove(value);
                        UpdateBulk();
                    };
                }
                popup.ShowAt(bulk);

                // True only while this flyout is open, the picker runs and current is not
                // cancelled.
                bool Active()
                {
                    return !closed && !stopped && !current.IsCancellationRequested;
                }
                async Task AddBulkSelection()
                {
                    if (!Active() || !ready) return;
                    // The staged colours' images in the ticked categories; an image is listed
                    // once even when it is cached and already selected.
                    var rows = CatalogSkuSelection.Visible(materialCache.Values.SelectMany(x => x), staged, bulkCategories)
                        .DistinctBy(CatalogSkuSelection.ImageKey).ToList();
                    // Nothing is added when the ticked colours have no images in the ticked
                    // categories.
                    if (rows.Count == 0) return;
                    // Adds the rows to the shared selectedBoards and keeps the existing selection.
                    CatalogSkuSelection.SelectCategory(selectedBoards, rows, true);
                    focusedSku = SkuKey(rows[0]);
                    // The main category filter and tab ticks are replaced by the flyout's
                    // categories so that the added images are visible.
                    categories.Clear();
                    categories.UnionWith(bulkCategories);
                    foreach (var tab in tabs)
                        tab.IsChecked = categories.Contains(tab.Content?.ToString() ?? "");
                    SyncProducts();
                    ShowProducts();
                    ShowBoards(true);
                    hint.Text = $"已添加 {rows.Count} 张{string.Join("、", categories)}，可以继续选择其他类别；添加完后点击关闭。";
                    UpdateBulk();
                }
                // Waits until the flyout closes; closing cancels current.
                async Task FallbackCatalogBulk(Avalonia.Controls.Flyout _)
                {
                    // Continuations run asynchronously so that the await does not resume inside
                    // the Cancel call made by ClosedBulk.
                    var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // If current is already cancelled, Register runs the callback at once, so the
                    // wait ends immediately.
                    using (current.Token.Register(() => completion.TrySetResult()))
                        await completion.Task;
                }
                // Because closed is set first, Active is false here, so the flyout is always
                // detached from the button.
                void ClosedBulk(object? sender, EventArgs args)
                {
                    closed = true;
                    current.Cancel();
                    if (!Active())
                    {
                        if (bulk.Flyout == popup) bulk.Flyout = null;
                    }
                }
                // Counts the ticked colours and lists the ticked categories in fixed order. For
                // example, 3 colours with 模特图 and 细节图 gives "已勾选 3 个颜色 · 模特图、细节图". Add is enabled
                // only when the list is ready and both the colour count and the category list are
                // non-empty.
                void UpdateBulk()
                {
                    int count = checks.Count(check => check.IsChecked == true);
                    var names = new[] { "搭配图", "模特图", "颜色图", "细节图" }.Where(bulkCategories.Contains).ToArray();
                    summary.Text = ready ? $"将添加：已勾选 {count} 个颜色 · {(names.Length == 0 ? "未选图片类别" : string.Join("、", names))}" : summary.Text;
                    add.IsEnabled = ready && count > 0 && names.Length > 0;
                }
                try
                {
                    // When more products remain, they are loaded first so that the colour list
                    // covers the whole filtered result; the flyout gives up if that load failed or
                    // another load is still running.
                    if (more.IsVisible)
                    {
                        await Load(false, true, false, current.Token);
                        productVersion++;
                        if (!Active() || loading || !loadSucceeded) return;
                    }
                    // A snapshot, so changes to loaded during the awaits below do not affect the
                    // loop.
                    var targets = loaded.ToArray();
                    for (int index = 0; index < targets.Length; index++)
                    {
                        Check();
                        current.Token.ThrowIfCancellationRequested();
                        if (!Active()) return;
                        hint.Text = $"读取颜色 {index + 1}/{targets.Length}：{T(targets[index],"name")}";
                        // Products are read one at a time. On a timeout or a failure, the message
                        // is shown and the flyout waits to be closed with ready still false, so
                        // nothing can be added.
                        var materials = await LoadMaterials(targets[index], materialEpoch, current.Token);
                        if (!Active()) return;
                        if (materials != MaterialResult.Success)
                        {
                            hint.Text = materials == MaterialResult.Timeout ? "颜色图片读取超时，请关闭后重新打开批量添加重试。" : "颜色图片读取失败，请关闭后重新打开批量添加重试。";
                            summary.Text = "读取未完成；已有选择保留，尚不能添加素材。";
                            await FallbackCatalogBulk(popup);
                            return;
                        }
                        // Colours come from the material cache keyed by garment_id; a product with
                        // no cache entry lists no colours.
                        foreach (var sku in CatalogSkuSelection.Choices(materialCache.GetValueOrDefault(T(targets[index], "garment_id")) ?? []))
                        {
                            var check = new CheckBox
                            {
                                Name = "CatalogBulkColor-" + sku.GarmentId + "-" + sku.Color,
                                Content = $"{T(targets[index], "name")} · {sku.Color}（{sku.ImageCount}张）",
                                Tag = sku.Key,
                            };
                            check.IsCheckedChanged += (_, _) =>
                            {
                                if (check.IsChecked == true) staged.Add(sku.Key);
                                else staged.Remove(sku.Key);
                                UpdateBulk();
                            };
                            checks.Add(check);
                            list.Children.Add(check);
                        }
                    }
                    if (!Active()) return;
                    ready = true;
                    hint.Text = "只添加勾选颜色的指定类别；已有选择保留。";
                    chooseAll.IsEnabled = chooseNone.IsEnabled = true;
                    UpdateBulk();
                    // Keeps the method alive until the flyout closes so that the cleanup below
                    // runs at close.
                    await FallbackCatalogBulk(popup);
                }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    // The error is shown only if the flyout is still open; otherwise it is
                    // dropped.
                    if (Active())
                    {
                        hint.Text = "读取失败：" + exception.Message + "；请关闭后重新打开重试。";
                        await FallbackCatalogBulk(popup);
                    }
                }
                finally
                {
                    // Each field is cleared only if it still refers to this flyout, so a flyout
                    // opened later keeps its own state.
                    if (bulkRequest == current) bulkRequest = null;
                    if (bulk.Flyout == popup) bulk.Flyout = null;
                    if (bulkPopup == popup) { popup.Hide(); bulkPopup = null; }
                }
            }
            finally
            {
                // Disposed last, after every registration and read that used its token has ended.
                current.Dispose();
            }
        }
    }
}
