/*
 * Implements a modal picker for choosing a companion product for an upper or lower garment, plus
 * handlers for keyboard source actions and for setting a source cover. The picker filters the
 * catalog's products by search text and group and builds one list row per match. It reads garment
 * records and thumbnails only for rows actually on screen, at most three of each at a time. Two
 * counters guard the async work: filterTicket marks which render a row belongs to, and
 * selectionTicket marks which selection a confirm belongs to. Stale results are dropped by
 * throwing OperationCanceledException, which the event handlers catch. Closing the dialog bumps
 * the ticket, releases row bitmaps and yields either the chosen product with its first reference
 * or null.
 */
using Avalonia;
using AIVideoStudio.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Threading;
using System.Text.Encodings.Web;
using Avalonia.Platform.Storage;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Shows the picker modally and returns the confirmed product paired with the first
        /// reference from a fresh records read, or null when the dialog closes without a confirm.
        /// role must be UPPER or LOWER; any other value throws ArgumentException after the initial
        /// catalog check.
        /// </summary>
        internal async Task<(JsonElement, JsonElement)?> ChooseCompanionAsync(string id, long version, long selection, string role, CancellationToken token)
        {
            // Every guard below starts with this catalog check, made against the id, version and
            // selection the dialog was opened for.
            void Check() => CheckCatalog(id, version, selection);
            Check();
            if (role is not ("UPPER" or "LOWER"))
                throw new ArgumentException("不支持的配套图类型。", nameof(role));
            var target = role;
            // Clamps the owner size minus a 40-pixel margin into a range. An owner 1200 wide gives
            // 1160, capped to 900; one 600 wide gives 560, raised to 640. Height works the same
            // way within 560 to 760.
            var width = Math.Min(900d, Math.Max(640d, owner.Bounds.Width - 40d));
            var height = Math.Min(760d, Math.Max(560d, owner.Bounds.Height - 40d));
            var win = new Window
            {
                Title = $"选择自有{ScopeLabel(role)}",
                Width = width,
                Height = height,
                MinWidth = 600,
                MinHeight = 500,
                CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            (JsonElement, JsonElement)? chosen = null;
            using var owned = CancellationTokenSource.CreateLinkedTokenSource(token);
            var closed = false;
            // Shared guard for everything that touches the dialog after an await. It fails if the
            // catalog moved, the caller's token was cancelled or the window has closed, and always
            // does so with OperationCanceledException so that handlers can swallow it.
            void RequireOpen()
            {
                Check();
                token.ThrowIfCancellationRequested();
                if (closed) throw new OperationCanceledException();
            }
            var search = new TextBox
            {
                Watermark = "搜索名称或备注",
                Name = "GarmentCompanionSearch",
                Width = 260,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            var group = new ComboBox { Name = "GarmentCompanionGroup", Width = 220 };
            var empty = Text("该系列暂无可用商品图。", 14, "#9AA0A6");
            var error = Text("", 12);
            var filterText = "";
            var filterGroup = "";
            // filterTicket numbers each Render and is stamped on that render's rows.
            // selectionTicket changes with the list selection or the search text, so a running
            // confirm can tell that it is stale.
            var filterTicket = 0L;
            var selectionTicket = 0L;
            // Compares against the raw, untrimmed search text, which is why Render stores
            // search.Text rather than the trimmed query.
            bool FiltersCurrent() => filterText == (search.Text ?? "")
                && filterGroup == ((group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "");
            var list = new ListBox
            {
                Name = "GarmentCompanionResults",
                SelectionMode = SelectionMode.Single
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
            var rows = new List<CompanionRow>();
            // A row is usable only while the dialog is open, the filters are unchanged since
            // Render, the row carries the latest ticket and it is still in rows.
            void RequireRow(CompanionRow row)
            {
                RequireOpen();
                if (!FiltersCurrent() || row.Ticket != filterTicket || !rows.Contains(row)) throw new OperationCanceledException();
            }
            // True when the control's bounds, placed in the host, overlap the host's own area.
            static bool IsInView(Control control, Control host) => control.TranslatePoint(default, host) is { } at
                && new Rect(at, control.Bounds.Size).Intersects(new Rect(host.Bounds.Size));
            // A product's photo is its cover thumbnail.
            async Task<Avalonia.Media.Imaging.Bitmap> DownloadProductPhotoAsync(JsonElement product, CancellationToken ct)
            {
                using var stream = new System.IO.MemoryStream(await client.DownloadThumbnailAsync(S(product, "garment_id"), null, ct));
                return new Avalonia.Media.Imaging.Bitmap(stream);
            }
            // A row counts as visible only once it is arranged, has height, and overlaps the list
            // and every clipping ancestor, scroll viewer and the window. Rows not yet arranged
            // just after Render are therefore treated as off-screen.
            bool VisibleInView(CompanionRow row)
            {
                if (!row.Entry.IsEffectivelyVisible || !row.Entry.IsArrangeValid || row.Entry.Bounds.Height <= 0 || !IsInView(row.Entry, list)) return false;
                return row.Entry.GetVisualAncestors().OfType<Control>()
                    .Where(x => x.ClipToBounds || x is ScrollViewer || x is Window)
                    .All(x => IsInView(row.Entry, x));
            }
            var confirm = new Button
            {
                Content = "使用此商品",
                Name = "GarmentCompanionConfirm",
                Width = 120,
                IsEnabled = false
            };
            var confirming = false;
            var recordWorkers = 0;
            var photoWorkers = 0;
            // Callers check recordWorkers < 3 before starting this, so at most three record reads
            // run at once. The counter is decremented in finally on every outcome; a finished read
            // frees a slot, so visible rows still waiting are started.
            async Task ReadRecordAsync(CompanionRow row)
            {
                // Reading stops UpdateVisibleCompanions from starting a second read for this row
                // while this one runs.
                recordWorkers++; row.Reading = true;
                try
                {
                    var records = await client.ListAsync("garments/" + Uri.EscapeDataString(S(row.Product, "garment_id")) + "/records", token);
                    RequireRow(row);
                    // Only the first reference is kept as Primary. The availability text says
                    // whether any reference matches the requested role or whether the base photo
                    // will be used instead.
                    var refs = References(records, false);
                    // A product with no references stays disabled and is marked read, so it is not
                    // fetched again under this ticket.
                    if (refs.Length == 0)
                    {
                        row.Read = true;
                        row.Availability.Text = "无可用配套图";
                        row.Entry.IsEnabled = false;
                        if (list.SelectedItem == row.Entry) UpdateConfirm();
                        return;
                    }
                    row.Primary = refs[0];
                    row.Read = true;
                    row.Availability.Text = refs.Any(x => S(x, "role") == target) ? "可用" : "按基础照试搭";
                    row.Entry.IsEnabled = true;
                }
                catch (OperationCanceledException) 
                { 
                    // Reading is cleared but Read stays false, so a later visibility pass can read
                    // the row again. The text differs for the current ticket versus a superseded
                    // one.
                    row.Reading = false; 
                    row.Availability.Text = filterTicket == row.Ticket ? "重试资料" : "读取已取消"; 
                    UpdateConfirm(); 
                } 
                catch (Exception ex) 
                { 
                    row.Reading = false; 
                    row.Availability.Text = filterTicket == row.Ticket ? (ex is OperationCanceledException ? "超时，重试资料" : "读取失败，重试资料") : "读取已取消"; 
                    row.Entry.IsEnabled = false; 
                    if (list.SelectedItem == row.Entry) UpdateConfirm(); 
                }
                finally { recordWorkers--; if (row.Read) try { UpdateVisibleCompanions(); } catch (OperationCanceledException) { } }
            }
            async Task EnsurePhotoVisualAsync(CompanionRow row)
            {
                // Photo downloads are capped at three at once. A call over the cap returns without
                // marking the row, so the row is retried on the next pass.
                if (photoWorkers >= 3) return;
                photoWorkers++;
                try
                {
                    var bitmap = await DownloadProductPhotoAsync(row.Product, token);
                    // The bitmap is applied only if the row still belongs to the current render.
                    RequireRow(row); row.Bitmap = bitmap; row.PhotoReading = false;
                    var img = row.Image;
                    img.Source = bitmap;
                    if (double.IsNaN(bitmap.PixelSize.Width) || bitmap.PixelSize.Width <= 0) img.ClearValue(Image.WidthProperty);
                    else img.Width = Math.Clamp(bitmap.PixelSize.Width * 64d / Math.Max(1, bitmap.PixelSize.Height), 8d, 96d);
                    img.Height = 72d;
                    UpdateVisibleCompanions();
                }
                catch { row.PhotoReading = false; row.PhotoAttempted = filterTicket == row.Ticket; }
                finally { photoWorkers--; if (VisibleInView(row) && row.Entry.IsEnabled && !row.Read) _ = ReadRecordAsync(row); }
            }
            // Walks every row. Off-screen rows drop their bitmap and reset PhotoAttempted, so the
            // photo loads again when scrolled back. On-screen rows get a records read and then,
            // once read and enabled, a photo download, each within its three-worker limit.
            void UpdateVisibleCompanions()
            {
                RequireOpen();
                foreach (var row in rows)
                {
                    var visible = VisibleInView(row);
                    if (!visible)
                    {
                        if (row.Bitmap != null) { row.Release(); row.PhotoAttempted = false; }
                        continue;
                    }
                    if (!row.Read && !row.Reading && recordWorkers < 3) { _ = ReadRecordAsync(row); }
                    if (row.Read && row.Entry.IsEnabled && !row.PhotoReading && !row.PhotoAttempted && photoWorkers < 3)
                    {
                        _ = EnsurePhotoVisualAsync(row);
                    }
                }
            }
            // Builds a preview entry whose loader reuses the row's bitmap or downloads a fresh
            // one. It rechecks the row after the await, writes a PNG under a new random name in
            // the temp folder and returns that path.
            ImagePreviewEntry PreviewEntry(CompanionRow x) => new ImagePreviewEntry(S(x.Product, "name"),
                async loadToken =>
                {
                    loadToken.ThrowIfCancellationRequested();
                    RequireRow(x);
                    // The row's loaded photo is reused; otherwise the current photo is downloaded
                    // before the preview file is saved.
                    using var downloaded = x.Bitmap == null ? await DownloadProductPhotoAsync(x.Product, loadToken) : null;
                    loadToken.ThrowIfCancellationRequested();
                    RequireRow(x);
                    var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aivideo-companion-" + Guid.NewGuid().ToString("N") + ".png");
                    (downloaded ?? x.Bitmap!).Save(file);
                    return file;
                });
            // Only enabled rows, meaning those whose records read found a reference, are offered
            // for preview.
            IReadOnlyList<ImagePreviewEntry> PreviewEntries() => rows.Where(x => x.Entry.IsEnabled).Select(PreviewEntry).ToArray();
            void Render()
            {
                RequireOpen();
                var query = (search.Text ?? "").Trim();
                var groupId = (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
                // Incrementing first makes every row and pending read from the previous render
                // stale before anything else changes.
                var ticket = ++filterTicket;
                list.SelectedItem = null; confirm.IsEnabled = false; error.Text = "";
                // Old rows are disabled and release their bitmaps before the list is rebuilt.
                foreach (var old in rows) { old.Entry.IsEnabled = false; old.Release(); }
                rows.Clear();
                filterText = search.Text ?? "";
                filterGroup = groupId;
                // An empty group id matches all groups. The trimmed query matches name or note
                // ignoring case, and an empty query matches every product.
                var products = this.products.Where(x => (groupId.Length == 0 || S(x, "group_id") == groupId)
                    && (query.Length == 0 || S(x, "name").Contains(query, StringComparison.OrdinalIgnoreCase) || S(x, "note").Contains(query, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                foreach (var p in products)
                {
                    var img = new Image
                    {
                        Name = "GarmentCompanionImage-" + S(p, "garment_id"),
                        Width = 64,
                        Height = 72,
                        Stretch = Avalonia.Media.Stretch.Uniform
                    };
                    // The preview receives the entries callback, an open check, and the current
                    // filter ticket, or -1 once the dialog has closed.
                    owner.AttachImagePreview(img, PreviewEntries, () => closed == false,
                    () => closed ? -1 : (int)filterTicket);
                    var headline = Text(S(p, "name"), 14);
                    headline.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                    headline.TextWrapping = TextWrapping.NoWrap;
                    // FirstOrDefault yields a default JsonElement when no group matches; its
                    // ValueKind is Undefined, so the fallback label is shown.
                    var gp = groups.FirstOrDefault(g => g.GetProperty("group_id").ToString() == S(p, "group_id"));
                    var availability = Text("读取资料…", 12);
                    availability.Name = "GarmentCompanionAvailability-" + S(p, "garment_id");
                    availability.TextWrapping = TextWrapping.NoWrap;
                    var detail = Text((gp.ValueKind == JsonValueKind.Object ? S(gp, "name") : "历史商品") + " · " + ScopeLabel(role), 12);
                    detail.TextWrapping = TextWrapping.NoWrap;
                    var text = Column(headline, detail, availability);
                    text.Spacing = 4;
                    var line = new Grid { ColumnDefinitions = new ColumnDefinitions("64,*"), ColumnSpacing = 12 };
                    line.Children.Add(img);
                    Grid.SetColumn(text, 1); line.Children.Add(text);
                    // Rows start disabled until their records read finds a reference.
                    var item = new ListBoxItem
                    {
                        Name = "GarmentCompanion-" + S(p, "garment_id"),
                        Tag = p,
                        Content = line,
                        Padding = new Thickness(8),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        IsEnabled = false
                    };
                    rows.Add(new CompanionRow(p, ticket, item, img, availability));
                }
                list.ItemsSource = rows.Select(x => x.Entry).ToArray();
                // The visibility pass is posted at background priority so that it runs after
                // layout has arranged the new entries.
                Dispatcher.UIThread.Post(() => { try { UpdateVisibleCompanions(); } catch (OperationCanceledException) { } }, DispatcherPriority.Background);
                empty.IsVisible = products.Length == 0;
            }
            void UpdateConfirm()
            {
                RequireOpen();
                // Confirm is enabled only when no confirm is running, the filters are current, and
                // the selected entry is enabled and belongs to a row of the latest ticket.
                confirm.IsEnabled = !confirming && FiltersCurrent() && list.SelectedItem is ListBoxItem entry
                    && entry.IsEnabled && rows.Any(x => x.Entry == entry && x.Ticket == filterTicket);
            }
            search.TextChanged += (_, _) => { try { Render(); } catch (OperationCanceledException) { } };
            // Any edit of the search text invalidates a running confirm and disables the button
            // immediately.
            search.PropertyChanged += (_, e) => { if (e.Property != TextBox.TextProperty) return; try { RequireOpen(); selectionTicket++; confirm.IsEnabled = false; } catch (OperationCanceledException) { } };
            group.SelectionChanged += (_, _) => { try { Render(); } catch (OperationCanceledException) { } };
            list.SelectionChanged += (_, _) => { selectionTicket++; try { UpdateConfirm(); } catch (OperationCanceledException) { } };
            var cancel = new Button { Content = "取消", Width = 100 };
            cancel.Click += (_, _) => { try { RequireOpen(); win.Close(); } catch (OperationCanceledException) { } };
            confirm.Click += async (_, _) => {
                if (confirming || !confirm.IsEnabled) return;
                CompanionRow? row = null;
                // Captures the selection ticket at click time; RequireAction rejects the result if
                // the selection or search text changed during the await.
                var actionTicket = selectionTicket;
                void RequireAction()
                {
                    RequireOpen();
                    if (row == null || actionTicket != selectionTicket || row.Entry != list.SelectedItem) throw new OperationCanceledException();
                    RequireRow(row);
                }
                try
                {
                    try
                    {
                        RequireOpen();
                        row = rows.SingleOrDefault(x => x.Entry == list.SelectedItem);
                        if (row == null || !row.Entry.IsEnabled) return;
                        RequireRow(row);
                        confirming = true;
                        confirm.IsEnabled = false; error.Text = "";
                        // Records are read again rather than trusting Primary, so the returned
                        // reference comes from the current list.
                        var records = await client.ListAsync("garments/" + E(S(row.Product, "garment_id")) + "/records", token);
                        RequireAction();
                        var refs = References(records, false);
                        // This message is shown as is. Other failures get a retry hint appended,
                        // and only if the action is still current.
                        if (refs.Length == 0) throw new InvalidOperationException("该商品已没有可用图片，请重新选择。");
                        chosen = (row.Product, refs[0]); win.Close();
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    { try { RequireAction(); error.Text = ex.Message + (ex is InvalidOperationException ? "" : " 请重试。"); } catch (OperationCanceledException) { } }
                }
                finally
                {
                    // Always clears the confirming flag; the button is re-evaluated only if the
                    // same selection is still current.
                    confirming = false;
                    try { RequireAction(); UpdateConfirm(); }
                    catch (OperationCanceledException) { }
                }
            };
            // Teardown on window close that runs once. It marks the dialog closed, cancels the
            // linked source, bumps the ticket so pending work fails RequireRow, and releases every
            // row.
            void Shutdown()
            {
                if (closed) return;
                closed = true;
                owned.Cancel();
                filterTicket++;
                foreach (var old in rows) { old.Entry.IsEnabled = false; old.Release(); }
                confirm.IsEnabled = false;
            }
            win.Closed += (_, _) => Shutdown();
            win.Opened += (_, _) => {
                // If the first render or its checks fail, the dialog closes instead of showing
                // stale content.
                try { Render(); UpdateVisibleCompanions(); UpdateConfirm(); }
                catch (OperationCanceledException) { win.Close(); }
            };
            win.Content = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(24),
                Children = { Text("选择商品图", 22, "#F2F3F5"), new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { Text("搜索", 13, "#F2F3F5"), search, Text("系列", 13, "#F2F3F5"), group }
                }, empty, list, error, DialogLayout.Actions(cancel, confirm) }
            };
            (JsonElement, JsonElement)? result;
            try { await win.ShowDialog(owner); result = chosen; }
            finally
            {
                // The teardown is repeated here so that rows are released and work is invalidated
                // even if ShowDialog throws.
                closed = true;
                owned.Cancel();
                filterTicket++;
                foreach (var old in rows) { old.Entry.IsEnabled = false; old.Release(); }
            }
            // The catalog check runs again after the dialog closes, before the result is returned.
            CheckCatalog(id, version, selection);
            return result;
        }

        private async void OnSourceActionKey(KeyEventArgs e, string id, long panelVersion, Func<Task> action)
        {
            // Only Enter and Space trigger the action. The key is marked handled, and the action
            // runs through owner.Safe with the ownership check wrapped around it.
            if (e.Key is not (Key.Enter or Key.Space)) return;
            e.Handled = true;
            await owner.Safe(Owned(id, panelVersion, action));
        }

        /// <summary>
        /// Returns a deferred wrapper, so ownership is checked when the action runs, not when the
        /// wrapper is built.
        /// </summary>
        private Func<Task> Owned(string id, long panelVersion, Func<Task> work) => () =>
        {
            CheckOwnership(id, panelVersion);
            return work();
        };

        private async void OnSetSourceCover(string id, long panelVersion, Button coverButton)
        {
            // Ignored unless the view is active and shows this garment at the same detail
            // revision, the button is enabled, and no cover update is already running.
            if (!Active || garment != id || detailRevision != panelVersion || !coverButton.IsEnabled || sourceCoverWorking) return;
            sourceCoverWorking = true;
            var revision = detailRevision;
            // The catalog is invalidated before the generation is captured, so the captured value
            // is the new one and older catalog work no longer matches it.
            InvalidateCatalog();
            var generation = catalogGeneration;
            coverButton.IsEnabled = false;
            try
            {
                await SetSelectedSourceCover();
            }
            catch (OperationCanceledException)
            {
                // A cancellation stays silent when the view's lifetime ended or the catalog moved.
                // Otherwise the status reports that no confirmation arrived and asks for a refresh
                // before retrying.
                try
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    CheckCatalog(id, revision, generation);
                }
                catch (OperationCanceledException) { return; }
                status.Text = "封面更新未收到确认，请先刷新检查是否已生效再重试。";
            }
            catch (Exception ex)
            {
                // Errors are shown only if the same garment, revision and catalog generation are
                // still displayed.
                if (Active && garment == id && detailRevision == revision && catalogGeneration == generation)
                    status.Text = ex.Message + " 可刷新或重试。";
            }
            finally
            {
                // Runs on every path, including the silent return, so the flag is always cleared
                // and the actions are refreshed while the view is active.
                sourceCoverWorking = false;
                if (Active) RefreshSourceActions();
            }
        }
    }
}
