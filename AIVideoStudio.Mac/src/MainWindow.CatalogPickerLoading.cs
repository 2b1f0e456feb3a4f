/*
 * Drives the catalog picker's reads: garment groups, style lists, paged product lists, per-garment
 * SKU materials and lazily loaded thumbnails, all fed into the picker's combo boxes, lists and
 * status line. Each read gets a token source linked to `browsing`, usually with a 30-second
 * timeout, and stores it in a field; a newer read cancels the older one. Results are applied only
 * after reference and counter checks (`version`, `selectionEpoch`, `revision`), so late answers
 * from superseded reads are dropped. `Check` runs after each await so everything stops once `Stop`
 * cancels `browsing`. Background tasks started through `Run` are tracked in `work`, and
 * `DisposeAsync` awaits them before disposing the gates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class CatalogImagePickerController : IAsyncDisposable
    {
        private void CancelMaterials()
        {
            // Iterates a snapshot of the values. Clearing the dictionary detaches every read, so
            // each one fails its ownership check and returns Canceled instead of writing the
            // status line.
            foreach (var read in materialRequests.Values.ToArray()) read.Cancellation.Cancel();
            materialRequests.Clear();
        }

        private void CancelSearch()
        {
            searchRequest?.Cancel();
            searchRequest = null;
        }

        /// <summary>
        /// Debounces search edits. It cancels every running read and bumps both counters so
        /// in-flight loads and material reads treat themselves as stale. After 300 ms it reloads,
        /// but only if no newer edit or other load came in meanwhile. Typing two letters quickly
        /// cancels the first delay, and only the second edit reloads.
        /// </summary>
        private void SearchChanged()
        {
            CancelSearch();
            request?.Cancel();
            CancelMaterials();
            CloseBulk();
            version++;
            selectionEpoch++;
            // Holding `loading` true makes non-reset `Load` calls return early during the debounce
            // window.
            loading = true;
            loadSucceeded = false;
            UpdateTotals();
            var current = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
            searchRequest = current;
            // `Load` does `++version`, so any load started elsewhere during the delay makes this
            // epoch stale and the debounce yields.
            var epoch = version;
            Run(async () =>
            {
                try
                {
                    await Task.Delay(300, current.Token);
                    Check();
                    if (!ReferenceEquals(searchRequest, current) || epoch != version) return;
                    await Load(reset: true);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // The source is cleared only if no newer search replaced it, but it is
                    // disposed either way.
                    if (ReferenceEquals(searchRequest, current)) searchRequest = null;
                    current.Dispose();
                }
            });
        }

        /// <summary>
        /// Reads the group list while the first product page loads with a fresh style list. The
        /// group combo is rebuilt around the previous selection. Any group error is shown only
        /// after the product load ends, so that load's own status text cannot overwrite it.
        /// </summary>
        private async Task OpenReads()
        {
            groupRequest?.Cancel();
            var current = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
            try
            {
                groupRequest = current;
                current.CancelAfter(TimeSpan.FromSeconds(30));
                var firstProducts = Load(reset: true, loadStyles: true);
                string? groupError = null;
                try
                {
                    var groupsFinal = await client.ListAsync("garment-groups", current.Token);
                    Check();
                    current.Token.ThrowIfCancellationRequested();
                    if (ReferenceEquals(groupRequest, current))
                    {
                        // The selected tag is captured before the items are cleared so it can be
                        // restored afterwards.
                        var selectedId = GroupId();
                        changingGroup = true;
                        group.Items.Clear();
                        group.Items.Add(new ComboBoxItem { Content = "全部分组", Tag = "" });
                        foreach (var item in groupsFinal)
                            group.Items.Add(new ComboBoxItem { Content = T(item, "name"), Tag = T(item, "group_id") });
                        // With no matching tag, FirstOrDefault yields a default tuple whose index
                        // is 0. For example, a group that disappeared from the list falls back to
                        // the "all groups" entry with an empty tag.
                        group.SelectedIndex = group.Items.OfType<ComboBoxItem>()
                            .Select((item, index) => (item, index))
                            .FirstOrDefault(pair => pair.item.Tag?.ToString() == selectedId).index;
                        changingGroup = false;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Here `browsing` is not canceled and this is still the active request, so a
                    // later `OpenReads` has not replaced it. The cancellation therefore comes from
                    // the 30-second timeout.
                    if (!stopped && !browsing.IsCancellationRequested && ReferenceEquals(groupRequest, current))
                        groupError = "读取分组超时，请点击重新读取。";
                }
                catch (Exception exception)
                {
                    if (!stopped && ReferenceEquals(groupRequest, current))
                        groupError = exception.Message;
                }
                // Awaited before the error is written, because `Load` sets the status text itself.
                await firstProducts;
                if (!stopped && ReferenceEquals(groupRequest, current))
                {
                    groupRequest = null;
                    // Lowered again in case the rebuild threw after raising it.
                    changingGroup = false;
                    if (groupError != null)
                    {
                        status.Text = groupError;
                        retry.IsVisible = true;
                    }
                }
            }
            finally { current?.Dispose(); }
        }

        /// <summary>
        /// Resets the style combo to a single disabled "all styles" entry, then appends the group's
        /// styles. `IsCurrent` discards replies if the picker stopped, a newer style read started,
        /// or the user switched groups. The combo is re-enabled only by the request that is still
        /// current.
        /// </summary>
        private async Task LoadStyles(string gid)
        {
            styleRequest?.Cancel();
            var current = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
            try
            {
                styleRequest = current;
                current.CancelAfter(TimeSpan.FromSeconds(30));
                changingStyle = true;
                style.Items.Clear();
                style.Items.Add(new ComboBoxItem { Content = "全部风格", Tag = "" });
                // Selecting index 0 keeps `StyleId()` empty while the list is being refilled.
                style.SelectedIndex = 0;
                style.IsEnabled = false;
                changingStyle = false;
                try
                {
                    var styles = await client.GetOutfitCatalogStylesAsync(gid, current.Token);
                    Check();
                    current.Token.ThrowIfCancellationRequested();
                    if (!IsCurrent()) return;
                    // A row named 休闲 with product_count 12 becomes "休闲 · 12款", tagged with its
                    // style_key.
                    foreach (var row in styles) style.Items.Add(new ComboBoxItem { Content = T(row, "name") + " · " + T(row, "product_count") + "款", Tag = T(row, "style_key") });
                }
                catch (OperationCanceledException)
                {
                    if (IsCurrent())
                    {
                        status.Text = "风格读取超时，请点击重新读取。";
                        retry.IsVisible = true;
                    }
                }
                catch (Exception exception)
                {
                    if (IsCurrent())
                    {
                        status.Text = "风格读取失败：" + exception.Message;
                        retry.IsVisible = true;
                    }
                }
                finally
                {
                    // A superseded request leaves the combo's enabled state to its successor.
                    if (ReferenceEquals(styleRequest, current))
                    {
                        if (IsCurrent()) style.IsEnabled = true;
                        styleRequest = null;
                    }
                }
            }
            finally { current?.Dispose(); }

            bool IsCurrent() => !stopped && ReferenceEquals(styleRequest, current) && gid == GroupId();
        }

        /// <summary>
        /// Lists products for the current group, style and search text. A reset clears all previous
        /// results and SKU state first. `everyPage` reads until the server has no more rows. A
        /// search query keeps reading until 30 matches have accumulated. Canceling `external` stops
        /// the read and restores the previous status.
        /// </summary>
        private async Task Load(bool reset = false, bool everyPage = false, bool loadStyles = false, CancellationToken external = default)
        {
            // A non-reset call, such as paging for more, is dropped while another load runs. A
            // reset always proceeds and supersedes the running load.
            if (loading && !reset) return;
            Check();
            if (reset)
            {
                CloseBulk();
                CancelMaterials();
                request?.Cancel();
                // Invalidate every SKU read from the previous search, group, or style.
                selectionEpoch++;
                materialCache.Clear();
                expandedProducts.Clear();
                focusedSku = "";
                offset = 0;
                loaded.Clear();
                ShowProducts();
                ShowBoards(true);
            }
            // Incrementing here also invalidates any pending search debounce, which compares
            // against `version`.
            var epoch = ++version;
            var current = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token, external);
            try
            {
                request = current;
                current.CancelAfter(TimeSpan.FromSeconds(30));
                var gid = GroupId();
                var styleId = StyleId();
                var query = search.Text ?? "";
                // While the style list is being rebuilt, this load ignores the old style selection
                // and uses the plain garment listing.
                if (loadStyles)
                {
                    styleId = "";
                    Run(() => LoadStyles(gid));
                }
                // Snapshot taken so a load canceled through `external` can put the previous status
                // back.
                var previousStatus = status.Text;
                var previousRetry = retry.IsVisible;
                bool previousSucceeded = loadSucceeded;
                var previousCount = loaded.Count;
                loading = true;
                loadSucceeded = false;
                more.IsEnabled = false;
                retry.IsVisible = false;
                UpdateTotals();
                status.Text = "正在读取分组和风格搭配…";
                try
                {
                    bool hasMore;
                    do
                    {
                        // The first page of a normal browse asks for 30 rows and later pages ask
                        // for 100. For example, offset 0 gives limit 30, after which offset 30
                        // gives limit 100.
                        var limit = offset == 0 && !everyPage ? 30 : 100;
                        // With a style, the outfit-catalog endpoint filters by group, style and
                        // search and returns its own paging fields. Otherwise the plain listing
                        // filters only by group, and the search is applied locally by
                        // `ProductMatchesSearch`.
                        var path = styleId.Length > 0
                            ? $"garments/outfit-catalog/products?limit={limit}&offset={offset}&group_id={Uri.EscapeDataString(gid)}&style_key={Uri.EscapeDataString(styleId)}&search={Uri.EscapeDataString(query)}"
                            : $"garments?limit={limit}&offset={offset}" + (gid.Length > 0 ? "&group_id=" + Uri.EscapeDataString(gid) : "");
                        var page = await client.SendAsync(HttpMethod.Get, path, null, current.Token);
                        Check();
                        current.Token.ThrowIfCancellationRequested();
                        // Returning here still runs the finally blocks, and rows from a previous
                        // group or query are never added.
                        if (!StillCurrent()) return;
                        // Each row is cloned so it stays valid after the page's JSON document goes
                        // away.
                        var rows = page.GetProperty("items").EnumerateArray().Select(row => row.Clone()).ToArray();
                        loaded.AddRange(rows.Where(ProductMatchesSearch));
                        // The plain listing assumes more rows only after a full page. For example,
                        // 100 rows at limit 100 means more; 63 rows means the end.
                        offset = styleId.Length > 0 ? page.GetProperty("next_offset").GetInt32() : offset + rows.Length;
                        hasMore = styleId.Length > 0 ? page.GetProperty("has_more").GetBoolean() : rows.Length == limit;
                        more.IsVisible = hasMore;
                    }
                    while (hasMore && (everyPage || query.Length > 0 && loaded.Count < 30));
                    ShowProducts();
                    loadSucceeded = true;
                    status.Text = loaded.Count == 0 ? "当前分组没有符合条件的商品。" : $"已列出 {loaded.Count} 款；确认选用后才下载原图。";
                }
                catch (OperationCanceledException)
                {
                    if (BelongsToCurrent() && !browsing.IsCancellationRequested)
                    {
                        // If rows were appended before a caller-initiated cancel, they are shown
                        // and the previous status is kept. Otherwise the 30-second timeout fired.
                        if (external.IsCancellationRequested)
                        {
                            status.Text = previousStatus;
                            retry.IsVisible = previousRetry;
                            loadSucceeded = previousSucceeded;
                            if (loaded.Count != previousCount)
                            {
                                ShowProducts();
                                return;
                            }
                        }
                        else
                        {
                            status.Text = "读取超时，请点击重新读取。";
                            retry.IsVisible = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (BelongsToCurrent() && !browsing.IsCancellationRequested && !external.IsCancellationRequested)
                    {
                        status.Text = exception.Message;
                        retry.IsVisible = true;
                    }
                }
                finally
                {
                    // Only the latest load clears `loading` and re-enables the "more" button.
                    if (!stopped && epoch == version && ReferenceEquals(request, current))
                    {
                        loading = false;
                        more.IsEnabled = true;
                        UpdateTotals();
                    }
                    if (ReferenceEquals(request, current)) request = null;
                }

                bool BelongsToCurrent() => !stopped && epoch == version && ReferenceEquals(request, current);
                // Also requires that the group and search text still match the request, so a page
                // for an old query is discarded.
                bool StillCurrent() => BelongsToCurrent() && gid == GroupId() && query == (search.Text ?? "");
                bool ProductMatchesSearch(JsonElement row)
                    => query.Length == 0 || T(row, "name").Contains(query, StringComparison.OrdinalIgnoreCase);
            }
            finally { current?.Dispose(); }
        }

        /// <summary>
        /// Returns once the garment's SKU materials are cached, sharing one in-flight read per
        /// garment. Callers without a cancelable token count as the main view. A bulk caller's
        /// cancel aborts the read only when the main view has no interest in it.
        /// </summary>
        private async Task<MaterialResult> LoadMaterials(JsonElement product, int epoch, CancellationToken external = default)
        {
            Check();
            var gid = T(product, "garment_id");
            if (materialCache.ContainsKey(gid))
            {
                ShowBoards(true);
                return MaterialResult.Success;
            }
            // A read that was already canceled, for example by a bulk cancel, is replaced rather
            // than joined.
            if (!materialRequests.TryGetValue(gid, out var operation) || operation.Cancellation.IsCancellationRequested)
            {
                operation = new MaterialRead
                {
                    Cancellation = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token),
                    MainInterested = !external.CanBeCanceled
                };
                materialRequests[gid] = operation;
                operation.Cancellation.CancelAfter(TimeSpan.FromSeconds(30));
                // If `external` is already canceled, Register runs the callback at once, so the
                // read starts canceled and ends as Canceled.
                operation.BulkCancellation = external.Register(() => CancelBulkInterest(operation, gid));
                operation.Work = ReadMaterials(product, epoch, operation);
                work.Add(operation.Work);
                ObserveWork();
            }
            else if (!external.CanBeCanceled)
            {
                // A main-view caller joining a bulk-started read protects it from later bulk
                // cancellation.
                operation.MainInterested = true;
            }
            // A bulk caller whose token fires stops waiting with an OperationCanceledException,
            // while the shared read may continue for the main view.
            return await operation.Work.WaitAsync(external);

            async void ObserveWork()
            {
                try { await operation.Work; }
                catch { }
                finally { work.Remove(operation.Work); }
            }
        }

        /// <summary>
        /// Only cancels if no main-view caller joined and the read is still the one registered for
        /// the garment. Finished or replaced reads are left alone. `BulkCanceled` keeps the read
        /// from reporting a timeout or error.
        /// </summary>
        private void CancelBulkInterest(MaterialRead operation, string gid)
        {
            if (!operation.MainInterested && materialRequests.TryGetValue(gid, out var current)
                && ReferenceEquals(current, operation))
            {
                operation.BulkCanceled = true;
                operation.Cancellation.Cancel();
            }
        }

        /// <summary>
        /// Under `materialGate`, fetches the garment's records (in pages of 100) and its attributes
        /// in parallel. It turns them into SKU choices, caches them and refreshes the lists. Stale
        /// reads cache nothing.
        /// </summary>
        private async Task<MaterialResult> ReadMaterials(JsonElement product, int epoch, MaterialRead operation)
        {
            var gid = T(product, "garment_id");
            var current = operation.Cancellation;
            try
            {
                UpdateTotals();
                // Captured before waiting for the gate, so the SKU filter matches the style state
                // when the read was requested.
                var styleFiltered = StyleId().Length > 0;
                // Tracks whether the gate was taken, so a wait that was canceled does not release
                // it.
                var entered = false;
                try
                {
                    await materialGate.WaitAsync(current.Token);
                    entered = true;
                    Check();
                    var recordsTask = client.ListPagesAsync($"garments/{Uri.EscapeDataString(gid)}/records", 100,
                        null, current.Token);
                    var attributesTask = client.GetAttributesAsync(gid, current.Token);
                    await Task.WhenAll(recordsTask, attributesTask);
                    Check();
                    current.Token.ThrowIfCancellationRequested();
                    // A search or reset in the meantime bumps `selectionEpoch`, so the result is
                    // dropped.
                    if (!BelongsToCurrentMaterialRead()) return MaterialResult.Canceled;
                    materialCache[gid] = CatalogSkuSelection.Prepare(product, await recordsTask,
                        await attributesTask, styleFiltered).ToList();
                    ShowProducts();
                    ShowBoards(true);
                    status.Text = T(product, "name") + "：请选择颜色 SKU，再勾选需要的图片。";
                    return MaterialResult.Success;
                }
                catch (OperationCanceledException)
                {
                    if (BelongsToCurrentMaterialRead() && !browsing.IsCancellationRequested && !operation.BulkCanceled)
                    {
                        status.Text = "图片读取超时，请点击重新读取。";
                        retry.IsVisible = true;
                        return MaterialResult.Timeout;
                    }
                    return MaterialResult.Canceled;
                }
                catch (Exception exception)
                {
                    if (BelongsToCurrentMaterialRead() && !browsing.IsCancellationRequested
                        && !operation.BulkCanceled)
                    {
                        status.Text = $"图片读取失败：{exception.Message}";
                        retry.IsVisible = true;
                        return MaterialResult.Error;
                    }
                    return MaterialResult.Canceled;
                }
                finally
                {
                    if (entered) materialGate.Release();
                    if (materialRequests.TryGetValue(gid, out var completedOperation)
                        && ReferenceEquals(completedOperation, operation))
                    {
                        // Evaluated before removal, because the check itself requires the
                        // dictionary entry to be present.
                        var restoreProducts = BelongsToCurrentMaterialRead();
                        materialRequests.Remove(gid);
                        if (restoreProducts) UpdateTotals();
                    }
                    // Detaches the bulk-cancel callback from the external token.
                    operation.BulkCancellation.Dispose();
                }
            }
            finally { current.Dispose(); }

            bool BelongsToCurrentMaterialRead() => !stopped && epoch == selectionEpoch
                && materialRequests.TryGetValue(gid, out var active) && ReferenceEquals(active, operation);
        }

        /// <summary>
        /// Builds a preview tile whose thumbnail loads only while the tile is visible: after a 150
        /// ms settle, under `previewGate`, with a 30-second timeout. The thumbnail is released 500
        /// ms after the tile leaves view. `revision` marks older loads and unloads stale. Board
        /// tiles also open their original image on double tap.
        /// </summary>
        private Image PreviewImage(JsonElement row, bool board, double width, double height)
        {
            Image image = new() { Width = width, Height = height, Stretch = Stretch.Uniform };
            // A double tap opens the original of a board image; it is downloaded once into the
            // picker's cache.
            if (board) image.DoubleTapped += (_, _) => Run(() => owner.ShowImagePreviewAsync([new ImagePreviewEntry(
                T(row, "garment_name") + " · " + CatalogProductSelection.Color(row), async token =>
                {
                    var id = T(row, "record_id");
                    // Rejects an empty id or one containing directory parts, so the file goes
                    // directly into the originals folder.
                    if (id.Length == 0 || Path.GetFileName(id) != id) throw new IOException("商品资料标识无效。");
                    var path = Path.Combine(AppPaths.RootDirectory, "garment-cache", scope, "originals", id + ".image");
                    // A cached original is reused; otherwise it is downloaded once.
                    if (!File.Exists(path))
                        await GarmentVideoOutput.WriteAsync(path, await client.DownloadAsync(T(row, "garment_id"), id, token), token);
                    Check();
                    return path;
                })], 0, () => !stopped && !browsing.IsCancellationRequested && window.IsVisible, window));
            var attached = false;
            var visible = false;
            var revision = 0;
            CancellationTokenSource? pending = null;
            image.AttachedToVisualTree += (_, _) =>
            {
                attached = true;
                visible = image.IsEffectivelyVisible;
                RequestVisibilityCheck();
            };
            image.DetachedFromVisualTree += (_, _) => { attached = false; visible = false; Cancel(); };
            image.EffectiveViewportChanged += (_, _) => { visible = image.IsEffectivelyVisible; RequestVisibilityCheck(); };
            return image;
            async void RequestVisibilityCheck()
            {
                // Nothing to do while detached or when the shown preview already matches the
                // visibility; either state change bumps revision so pending loads and unloads from
                // before see themselves as stale.
                if (!attached || visible == (image.Source != null)) return; revision++;
                if (visible)
                {
                    // The short delay means tiles that scroll past quickly never start a download.
                    Run(async () =>
                    {
                        var task = Task.Delay(150);
                        work.Add(task);
                        try { await task; } finally { work.Remove(task); }
                        if (attached && visible) Run(() => Load());
                    });
                    return;
                }
                // Any pending download is canceled. After 500 ms the bitmap is freed only if the
                // tile is still attached, still hidden and no newer check has run.
                var local = revision;
                Cancel();
                await Task.Delay(500);
                if (!stopped && local == revision && attached && !visible) UnloadPreview(image);
            }
            void Cancel()
            {
                if (pending is null) return;
                pending.Cancel();
            }
            async Task Load()
            {
                // Storing the source in `pending` lets `Cancel` abort this load on detach or when
                // the tile is hidden.
                var local = revision; var cancellation = pending = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
                var entered = false;
                try
                {
                    cancellation.CancelAfter(TimeSpan.FromSeconds(30));
                    await previewGate.WaitAsync(cancellation.Token);
                    entered = true;
                    Check();
                    cancellation.Token.ThrowIfCancellationRequested();
                    // The same staleness test is repeated after each slow step, so a tile that
                    // scrolled away, detached or was re-requested never receives this bitmap.
                    if (stopped || !attached || !visible || local != revision)
                        return;
                    await using var stream = new MemoryStream(await client.DownloadThumbnailAsync(
                        T(row, "garment_id"), board ? T(row, "record_id") : null, cancellation.Token));
                    Check();
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (stopped || !attached || !visible || local != revision)
                        return;
                    using var data = SKData.Create(stream);
                    using var bitmap = SKBitmap.FromImage(data == null ? null! : SKImage.FromEncodedData(data));
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (stopped || !attached || !visible || local != revision)
                        return;
                    // Data Skia could not decode becomes an error, and the general catch clears
                    // the tile.
                    if (bitmap == null) throw new InvalidOperationException("商品图片数据无效");
                    using var buffer = new MemoryStream();
                    // The decoded image is re-encoded as PNG and loaded into an Avalonia bitmap.
                    bitmap.Encode(buffer, SKEncodedImageFormat.Png, 100);
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (stopped || !attached || !visible || local != revision)
                        return;
                    // `previewBitmaps` owns each shown bitmap, so the old one is disposed before
                    // it is replaced.
                    if (previewBitmaps.TryGetValue(image, out var old)) old.Dispose();
                // ToArray copies the bytes, so the new stream does not depend on `buffer`, which
                // is disposed when the scope ends.
                previewBitmaps[image] = new Bitmap(new MemoryStream(buffer.ToArray()));
                image.Source = previewBitmaps[image];
                }
                catch (OperationCanceledException) when (stopped || !attached || !visible || local != revision)
                {
                }
                catch
                {
                    // A timeout while the tile is still current falls through to this catch and
                    // clears the tile.
                    if (!stopped && attached && visible && !browsing.IsCancellationRequested && local == revision)
                        UnloadPreview(image);
                }
                finally
                {
                    if (entered) previewGate.Release();
                    if (ReferenceEquals(pending, cancellation)) pending = null;
                    cancellation.Dispose();
                }
            }
        }

        /// <summary>
        /// Cancels `browsing`, which every linked token source derives from, so all reads stop.
        /// Stop then frees the previews, unsubscribes from resizing and closes the window on the UI
        /// thread. Visibility is checked again when that posted close runs. Repeated calls do
        /// nothing.
        /// </summary>
        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            browsing.Cancel();
            CloseBulk();
            foreach (var preview in previewBitmaps)
            {
                preview.Key.Source = null;
                preview.Value.Dispose();
            }
            previewBitmaps.Clear();
            owner.SizeChanged -= OwnerResized;
            if (window.IsVisible) Dispatcher.UIThread.Post(() => { if (window.IsVisible) window.Close(); });
        }

        public async ValueTask DisposeAsync()
        {
            Stop();
            // Await continuations too: tasks may enqueue more UI work.
            while (work.Count > 0)
                await Task.WhenAll(work.ToArray());
            // Disposed only after all tracked work finished, so no pending `Release` reaches a
            // disposed gate.
            browsing.Dispose();
            materialGate.Dispose();
            previewGate.Dispose();
        }

        /// <summary>
        /// Single selection holds only outside the video-sources target and when the first mode is
        /// chosen.
        /// </summary>
        private bool Single() => target != CatalogPickerTarget.VideoSources && mode.SelectedIndex == 0;
        /// <summary>
        /// Returns empty for no selection or the "all" entry; the same holds for `StyleId`.
        /// </summary>
        private string GroupId() => (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        private string StyleId() => (style.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

        private static string T(JsonElement value, string field)
            => CatalogProductSelection.Text(value, field);

        private static string SkuKey(JsonElement row)
            => CatalogSkuSelection.SkuKey(T(row, "garment_id"), T(row, "catalog_sku_color"));

        private static Button ActionButton(string label, string name, Action action)
        {
            var button = new Button { Content = label, Name = name };
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// Runs after each await: it throws OperationCanceledException once `browsing` is canceled,
        /// then calls `ownership`.
        /// </summary>
        private void Check()
        {
            browsing.Token.ThrowIfCancellationRequested();
            ownership();
        }

        /// <summary>
        /// Starts fire-and-forget work that swallows every exception and stays in `work` until it
        /// completes. Nothing starts after `Stop`.
        /// </summary>
        private void Run(Func<Task> action)
        {
            if (stopped) return;
            async Task Wrapped()
            {
                try { await action(); } catch (OperationCanceledException) { } catch { }
            }
            var task = Wrapped();
            work.Add(task);
            ObserveWork();

            async void ObserveWork()
            {
                try { await task; }
                finally { work.Remove(task); }
            }
        }

        // Releases the decoded preview of an image tile that left the view or failed to load.
        private void UnloadPreview(Image image)
        {
            // Disposes the bitmap only if this tile owned one; the source is cleared either way.
            if (previewBitmaps.Remove(image, out var bitmap)) bitmap.Dispose();
            image.Source = null;
        }
    }
}
