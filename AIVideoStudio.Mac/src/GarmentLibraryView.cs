/*
 * Drives the garment view's source-photo library, saving an outfit board to the cloud style
 * library, the choice between analyzed and library styles, and the remembered styling gender for
 * each customer scope. RenderSourceLibrary rebuilds the record list and filter choices,
 * RenderSourceGrid draws the tiles, and RefreshSourcePreview fills the large preview; each photo
 * loads asynchronously through LoadSourcePhoto under photoGate. The garment id, detailRevision and
 * the version counters sourcePhotoVersion and selectedPhotoVersion are captured before each await
 * and rechecked after it. A read that finishes after a re-render, a selection change or a garment
 * switch is dropped. Bitmaps shown in images are held in sourcePhotos, which disposes them when an
 * image is cleared or replaced.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Rebuilds the product-material source list for the current garment, refills both filter
        /// boxes, then redraws the grid. Re-rendering the same garment keeps the chosen type and
        /// colour filters; a different garment clears the selection and starts again at twelve
        /// tiles.
        /// </summary>
        private void RenderSourceLibrary()
        {
            if (!Active || garment == null) return;
            var same = sourceLibraryGarment == garment;
            var type = same ? (sourceTypeFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() : null;
            var color = same ? (sourceColorFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() : null;
            if (!same)
            {
                explicitPrimarySource = selectedSource = null;
                sourceVisibleLimit = 12;
                sourceHasColorCovers = false;
            }
            sourceLibraryGarment = garment;
            // Keeps only original records whose asset type and reference role count as product
            // material, ordered by the order of their display type.
            sourceLibraryRecords = records.Where(r => OriginalSource(r) && GarmentMaterialPresentation.IsProductMaterial(S(P(r), "asset_type"), S(P(r), "reference_role"))).OrderBy(r => GarmentMaterialPresentation.Order(SourceDisplayType(r))).ToList();
            // Marks the filter boxes as being refilled; the flag is cleared again just before the
            // grid is drawn.
            sourceFiltersLoading = true;
            var hasCovers = SourceColorCovers().Count > 0;
            // If the same garment had no colour covers on the last render and has some now while
            // on the all-records filter (tag ""), the view moves to the covers filter: 0 covers
            // before, 3 now, type "" gives "__covers".
            if (same && !sourceHasColorCovers && hasCovers && string.IsNullOrEmpty(type)) type = "__covers";
            sourceHasColorCovers = hasCovers;

            var types = new List<ComboBoxItem>();
            if (hasCovers) types.Add(new() { Content = "颜色主图（每色一张正面）", Tag = "__covers" });
            types.Add(new() { Content = "全部资料", Tag = "" });
            types.AddRange(sourceLibraryRecords.GroupBy(SourceDisplayType).Select(g => new ComboBoxItem { Content = $"{g.Key}（{g.Count()}）", Tag = g.Key }));
            sourceTypeFilter.ItemsSource = types;
            // A previous tag that no longer exists, or null for a new garment, falls back to the
            // first item: the covers entry when covers exist, else all records.
            sourceTypeFilter.SelectedItem = types.FirstOrDefault(i => Equals(i.Tag, type)) ?? types[0];

            var colorValues = sourceLibraryRecords.Select(ColorValue);
            var colors = new List<ComboBoxItem> { new() { Content = "全部颜色", Tag = "" } };
            // Entries run from all colours, through the colours AvailableColors finds from the
            // product attributes and each record's names, to the unassigned entry for records with
            // no colour.
            colors.AddRange(GarmentMaterialPresentation.AvailableColors(PresentationAttributes, colorValues).Select(c => new ComboBoxItem { Content = c, Tag = c }));
            colors.Add(new() { Content = "未关联颜色 / 通用资料", Tag = "__unassigned" });
            sourceColorFilter.ItemsSource = colors;
            sourceColorFilter.SelectedItem = colors.FirstOrDefault(i => Equals(i.Tag, color)) ?? colors[0];
            sourceFiltersLoading = false;
            RenderSourceGrid();
        }

        // A source record's colour names in the shape AvailableColors reads (payload
        // source_color_names), from the product attributes and the record's own names.
        private JsonElement ColorValue(JsonElement r) =>
            JsonSerializer.SerializeToElement(new { payload = new { source_color_names = SourceColors(Id(r)) } });

        // Lists the source records that match the type and colour filters as tiles, the first
        // sourceVisibleLimit of them, with a button for the next twelve; a click selects a tile
        // for the large preview.
        private void RenderSourceGrid()
        {
            if (!Active || garment == null) return;
            // An empty tag means no filter on that axis.
            var type = (sourceTypeFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            var color = (sourceColorFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            var covers = type == "__covers" ? SourceColorCovers() : null;
            // Covers mode matches record ids against SourceColorCovers and ignores the type.
            // "__unassigned" keeps records with no colours, and any other colour needs an exact
            // match among the record's colours.
            var filtered = sourceLibraryRecords.Where(r =>
                    (covers != null ? covers.Contains(Id(r)) : type.Length == 0 || SourceDisplayType(r) == type)
                    && (color.Length == 0 || (color == "__unassigned" ? SourceColors(Id(r)).Length == 0 : SourceColors(Id(r)).Contains(color))))
                .ToArray();
            // Tiles of the previous render are released and their pending reads stopped.
            sourcePhotoVersion++;
            sourcePhotoReads?.Cancel();
            sourcePhotoReads?.Dispose();
            sourcePhotoReads = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The large preview's bitmap is left in place here; RefreshSourcePreview replaces it
            // after the tiles are drawn.
            foreach (var image in sourcePhotos.Keys.Where(image => !ReferenceEquals(image, sourceImage)).ToArray())
            {
                image.Source = null;
                if (sourcePhotos.Remove(image, out var bitmap)) bitmap.Dispose();
            }
            sourceTiles.Children.Clear();
            // The selection survives if it is still among the filtered records; otherwise it moves
            // to the first match, or to null when nothing matches.
            if (selectedSource == null || filtered.All(r => Id(r) != selectedSource)) selectedSource = filtered.Length > 0 ? Id(filtered[0]) : null;
            sourceCount.Text = $"{filtered.Length} 张";
            var row = new WrapPanel();
            // Only the first sourceVisibleLimit records get tiles, but the count and the preview
            // lookup use the whole filtered array.
            foreach (var r in filtered.Take(sourceVisibleLimit))
            {
                var image = new Image { Width = 96, Height = 128, Stretch = Stretch.Uniform };
                var id = Id(r);
                var tile = new Button { Name = "GarmentSourceTile", Content = image, Padding = new Thickness(2), Margin = new Thickness(0, 0, 6, 6) };
                if (id == selectedSource) tile.Classes.Add("selected");
                ToolTip.SetTip(tile, SourceDescription(r));
                // A click only moves the highlight and refreshes the preview, without redrawing
                // the grid, and it uses the filtered array captured by this render.
                tile.Click += (_, _) =>
                {
                    if (!Active || selectedSource == id) return;
                    selectedSource = id;
                    foreach (var other in row.Children.OfType<Button>()) other.Classes.Remove("selected");
                    tile.Classes.Add("selected");
                    RefreshSourcePreview(filtered);
                };
                row.Children.Add(tile);
                // Fire-and-forget: each read carries this render's version, so it is discarded if
                // the grid is drawn again first.
                _ = LoadSourcePhoto(image, r, sourcePhotoVersion, false);
            }
            sourceTiles.Children.Add(row);
            if (filtered.Length > sourceVisibleLimit)
            {
                // Shows how many the next click adds, at most twelve: 30 matches with a limit of
                // 24 shows 6.
                var more = new Button { Name = "GarmentSourceMore", Content = $"再显示 {Math.Min(12, filtered.Length - sourceVisibleLimit)} 张" };
                // Raising the limit redraws the whole grid, which cancels and restarts the reads
                // of tiles already shown.
                more.Click += (_, _) => { if (!Active) return; sourceVisibleLimit += 12; RenderSourceGrid(); };
                sourceTiles.Children.Add(more);
            }
            RefreshSourcePreview(filtered);
        }

        /// <summary>
        /// The selection version is bumped first so that an older preview read finishes as stale,
        /// and the old preview bitmap is released before a new read starts.
        /// </summary>
        private void RefreshSourcePreview(JsonElement[] filtered)
        {
            selectedPhotoVersion++;
            sourceImage.Source = null;
            if (sourcePhotos.Remove(sourceImage, out var old)) old.Dispose();
            var selected = filtered.FirstOrDefault(r => Id(r) == selectedSource);
            // FirstOrDefault over JsonElement gives a default element whose kind is Undefined, so
            // an Object kind means the selection is among the filtered records.
            var hasSelection = selected.ValueKind == JsonValueKind.Object;
            RefreshSourceActions();
            sourceDescription.Text = hasSelection ? SourceDescription(selected) : "没有符合筛选的图片";
            if (hasSelection) _ = LoadSourcePhoto(sourceImage, selected, sourcePhotoVersion, true);
        }

        /// <summary>
        /// Enables the preview, delete and cover buttons for the selection, looked up in all source
        /// records rather than only the filtered ones; nothing happens while the preview button is
        /// null.
        /// </summary>
        private void RefreshSourceActions()
        {
            var selected = sourceLibraryRecords.FirstOrDefault(r => Id(r) == selectedSource);
            var hasSelection = selected.ValueKind == JsonValueKind.Object;
            if (sourcePreviewButton == null) return;
            sourcePreviewButton.IsEnabled = hasSelection;
            sourceDeleteButton.IsEnabled = hasSelection && !Archived(product);
            var isCover = hasSelection && S(selected, "is_product_cover") is "true" or "True";
            ((ContentControl)sourceCoverButton).Content = isCover ? "当前商品封面" : "设为商品封面";
            // A record can become the cover only if it is a PRODUCT_FRONT that is not already the
            // cover, the product is not archived and no cover change is running.
            sourceCoverButton.IsEnabled = hasSelection && !Archived(product) && !isCover && !sourceCoverWorking && SourceDisplayType(selected) == "PRODUCT_FRONT";
        }

        // A source photo read stays current while the product and detail revision, the source
        // grid's version and, for the large preview, the selection version are unchanged.
        private void CheckPhoto(string id, long version, long photoVersion, long selection, bool selected)
        {
            CheckOwnership(id, version);
            if (photoVersion != sourcePhotoVersion || selected && selection != selectedPhotoVersion)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Reads one record's original file into the image, 640 pixels wide for the preview or 220
        /// for a tile. photoGate limits how many reads run at once, and entered makes sure the gate
        /// is released only when it was taken. The garment, revision and selection version are
        /// captured before any await and rechecked after each slow step.
        /// </summary>
        private async Task LoadSourcePhoto(Image image, JsonElement r, long photoVersion, bool selected)
        {
            var id = garment;
            var version = detailRevision;
            var selection = selectedPhotoVersion;
            // Token of the current grid render, so drawing the grid again cancels this read.
            var ct = sourcePhotoReads.Token;
            var entered = false;
            try
            {
                await photoGate.WaitAsync(ct);
                entered = true;
                CheckPhoto(id, version, photoVersion, selection, selected);
                var path = await Original(id, r, ct);
                CheckPhoto(id, version, photoVersion, selection, selected);
                using var stream = File.OpenRead(path);
                var bitmap = Bitmap.DecodeToWidth(stream, selected ? 640 : 220, BitmapInterpolationMode.HighQuality);
                try
                {
                    // A last check before the bitmap goes to the image; if it fails, the new
                    // bitmap is disposed and the cancellation rethrown.
                    CheckPhoto(id, version, photoVersion, selection, selected);
                    image.Source = null;
                    // The old bitmap is detached from the image before it is disposed, and
                    // sourcePhotos then holds the new one.
                    if (sourcePhotos.Remove(image, out var old)) old.Dispose();
                    sourcePhotos[image] = bitmap;
                    image.Source = bitmap;
                }
                catch { bitmap.Dispose(); throw; }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // A staleness exception from CheckPhoto lands here when the token was not
                // cancelled; the recheck throws again and the read ends quietly. Errors of a read
                // that is still current are shown only for the large preview, so a failed tile
                // stays empty.
                try { CheckPhoto(id, version, photoVersion, selection, selected); }
                catch (OperationCanceledException) { return; }
                if (selected)
                {
                    sourceDescription.Text = SourceDescription(r) + "\n原图暂不可用：" + exception.Message;
                    status.Text = exception.Message;
                }
            }
            finally
            {
                if (entered) photoGate.Release();
            }
        }

        /// <summary>
        /// Makes the selected product front the product cover on the server, reloads the garment's
        /// records including deleted ones, and redraws the library, colour choices and companion
        /// view. Without a valid selection it sends nothing, and CheckCatalog after each await
        /// stops the update if the garment, revision or catalog generation changed meanwhile.
        /// </summary>
        private async Task SetSelectedSourceCover()
        {
            var id = garment;
            var version = detailRevision;
            var selection = catalogGeneration;
            var source = sourceLibraryRecords.FirstOrDefault(r => Id(r) == selectedSource);
            if (Archived(product) || source.ValueKind != JsonValueKind.Object || SourceDisplayType(source) != "PRODUCT_FRONT" || S(source, "is_product_cover") is "true" or "True") return;
            await client.SetCoverAsync(id, Id(source), lifetime.Token);
            CheckCatalog(id, version, selection);
            var current = await client.ListAsync("garments/" + E(id) + "/records?include_deleted=true", lifetime.Token);
            CheckCatalog(id, version, selection);
            records.Clear();
            records.AddRange(current);
            InvalidateCatalog();
            RefreshProductColorChoices();
            // The garment is unchanged, so RenderSourceLibrary keeps the current filters.
            RenderSourceLibrary();
            RenderCompanion();
            status.Text = "商品封面已更新，返回商品库即可看到。";
        }

        /// <summary>
        /// Counts the operation in bookmarkOperations for its whole run; the count drops again even
        /// when the core throws.
        /// </summary>
        private async Task SaveBoardToStyleLibrary(string id, JsonElement board, string sourceName, Button sourceButton)
        {
            Interlocked.Increment(ref bookmarkOperations);
            try { await SaveBoardToStyleLibraryCore(id, board, sourceName, sourceButton); }
            finally { Interlocked.Decrement(ref bookmarkOperations); }
        }

        /// <summary>
        /// Opens a dialog that saves an outfit board to the cloud style library, as a new style or
        /// into an existing one. Styles are listed and the board's original is fetched before
        /// anything is shown. Closing the dialog cancels operation, and CheckBookmark turns a
        /// closed dialog or a changed catalog into a cancellation.
        /// </summary>
        private async Task SaveBoardToStyleLibraryCore(string id, JsonElement board, string sourceName, Button sourceButton)
        {
            var version = detailRevision;
            var selection = catalogGeneration;
            var boardId = Id(board);
            var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                bool closed = false, busy = false;
                void CheckBookmark()
                {
                    operation.Token.ThrowIfCancellationRequested();
                    CheckCatalog(id, version, selection);
                    if (closed) throw new OperationCanceledException(operation.Token);
                }
                CheckBookmark();
                // A board without an id cannot be imported, so no dialog opens.
                if (boardId.Length == 0) return;
                var styleClient = new CloudStyleLibraryClient(owner.GarmentHttpClient ?? Services.HttpClient, MainWindow.ModelBaseUrl, Services.Settings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
                var styles = await OfWithinPrincipal(() => styleClient.ListAsync(operation.Token), CheckBookmark);
                CheckBookmark();
                // Styles that are deleted or already hold 20 photos are not offered as
                // destinations.
                var destinations = styles.Where(s => s.DeletedAt == 0 && s.Photos.Count < 20)
                    .Select(s => (s.StyleId, s.Name, s.Photos.Count)).ToArray();
                var path = await OfWithinPrincipal(() => Original(id, board, operation.Token), CheckBookmark);
                CheckBookmark();
                using (var input = File.OpenRead(path))
                using (var bitmap = Bitmap.DecodeToWidth(input, 600, BitmapInterpolationMode.HighQuality))
                {
                    CheckBookmark();
                    var preview = new Image { Name = "GarmentStyleBookmarkPreview", Source = bitmap, Height = 150, Stretch = Stretch.Uniform };
                    // The enlarged preview opens the same local original file, and only while the
                    // dialog is open.
                    owner.AttachImagePreview(preview, () => [new ImagePreviewEntry("整体搭配" + (string.IsNullOrWhiteSpace(sourceName) ? "" : " · " + sourceName), _ => Task.FromResult(path))], () => !closed, null);
                    var mode = new ComboBox { Name = "GarmentStyleBookmarkMode", ItemsSource = new[] { "新建风格", "加入已有风格" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
                    var name = new TextBox { Name = "GarmentStyleBookmarkName", Text = sourceName, MaxLength = 100 };
                    // Its index lines up with destinations; with no destinations it starts at -1,
                    // which the save handler rejects.
                    var existing = new ComboBox { Name = "GarmentStyleBookmarkExisting", ItemsSource = destinations.Select(s => s.Name + " · " + s.Count + " 张参考图").ToArray(), SelectedIndex = destinations.Length == 0 ? -1 : 0, HorizontalAlignment = HorizontalAlignment.Stretch, IsVisible = false };
                    var nameLabel = Text("风格名称", 14, "#F2F3F5");
                    var existingLabel = Text("选择已有风格", 14, "#F2F3F5"); existingLabel.IsVisible = false;
                    var error = Text("", 13, "#F0A894"); error.Name = "GarmentStyleBookmarkError";
                    var form = Column(preview, Text("保存方式", 14, "#F2F3F5"), mode, nameLabel, name, existingLabel, existing,
                        Text("免费保存当前这张搭配图，主账号及子账号共享。需要详细分析时，可在风格库提取风格并查看当时报价。加入新照片后需重新分析整组风格。", 12, "#ADB4C7"));
                    form.Spacing = 12;
                    var win = owner.ModelDialog("收藏到风格库", new Border(), 500, 620); win.MinWidth = 320; win.MinHeight = 350;
                    dialogs.Add(win);
                    var cancel = new Button { Name = "GarmentStyleBookmarkCancel", Content = "取消", MinHeight = 36 };
                    var save = new Button { Name = "GarmentStyleBookmarkSave", Content = "保存到风格库", MinHeight = 36 }; save.Classes.Add("primary");
                    // Index 0 creates a new style and shows the name box; index 1 shows the list
                    // of existing styles.
                    mode.SelectionChanged += (_, _) => { var create = mode.SelectedIndex == 0; nameLabel.IsVisible = name.IsVisible = create; existingLabel.IsVisible = existing.IsVisible = !create; error.Text = ""; };
                    name.TextChanged += (_, _) => error.Text = "";
                    existing.SelectionChanged += (_, _) => error.Text = "";
                    cancel.Click += (_, _) => win.Close();
                    Task? saving = null;
                    save.Click += async (_, _) =>
                    {
                        // A save in progress is never started again. Saving stays set while it
                        // runs and is cleared after a failed attempt so the user can retry.
                        if (saving != null) return;
                        try
                        {
                            cancel.IsEnabled = save.IsEnabled = false; error.Text = closed || busy ? "正在保存" : "";
                            CheckBookmark();
                            // A new style takes the typed name; an existing one its picked id.
                            var create = mode.SelectedIndex == 0;
                            // The name is checked against a 100-character limit before any request
                            // is sent.
                            if (create) ValidateName(name.Text, 100);
                            else if (existing.SelectedIndex < 0) throw new InvalidOperationException("请选择已有风格。");
                            // Only one of style id and name is sent: the id for an existing style,
                            // or the trimmed name for a new one.
                            var pending = OfWithinPrincipal(() => styleClient.ImportBoardAsync(id, boardId,
                                create ? null : destinations[existing.SelectedIndex].StyleId, create ? name.Text!.Trim() : null, operation.Token), CheckBookmark);
                            // Stored so the dialog's closing code can wait for it.
                            saving = pending;
                            var saved = await pending;
                            CheckBookmark();
                            sourceButton.Content = "★ 已存入风格库";
                            status.Text = "已收藏到风格库「" + saved.Name + "」。";
                            // closed is set before Close, so the finally block leaves both buttons
                            // disabled.
                            closed = true; win.Close(); return;
                        }
                        catch (OperationCanceledException) when (operation.IsCancellationRequested || closed)
                        {
                            // Closing the dialog cancels the import; nothing is reported then.
                            return;
                        }
                        catch (Exception exception)
                        {
                            saving = null;
                            // Shows nothing once the window's lifetime has ended, the dialog has
                            // closed, the stored account token differs from this view's, or the
                            // view has no principal.
                            if (lifetime.IsCancellationRequested || closed || Services.Settings.CloudAccountToken != principal.Item2 || principal.Item1 == null) return;
                            // An expired sign-in is handled by the window's session-expiry prompt;
                            // the dialog just closes.
                            if (exception is StyleLibraryRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
                            {
                                closed = true; win.Close();
                                return;
                            }
                            // A server detail starting with STYLE_LIBRARY_STYLE_FULL means the
                            // picked style already has 20 photos; any other error shows its
                            // message.
                            error.Text = exception is StyleLibraryRequestException api0 && api0.Detail?.StartsWith("STYLE_LIBRARY_STYLE_FULL", StringComparison.Ordinal) == true
                                ? "这个风格已有 20 张参考图；请重新选择或创建新风格。"
                                : exception.Message + "\n当前搭配图已保存，请稍后再试。";
                        }
                        finally { save.Content = "保存到风格库"; cancel.IsEnabled = save.IsEnabled = !closed && !busy; }
                    };
                    // Closing by any route marks the dialog closed, cancels the pending reads and
                    // import, and drops the preview's reference to the bitmap before the using
                    // block disposes it.
                    win.Closed += (_, _) => { closed = true; operation.Cancel(); preview.Source = null; dialogs.Remove(win); };
                    var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(24) };
                    content.Children.Add(Text("收藏到风格库", 24, "#F2F3F5"));
                    var scroll = new ScrollViewer { Name = "GarmentStyleBookmarkScroll", Content = Column(form, error), Margin = new Thickness(0, 16), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
                    Grid.SetRow(scroll, 1); content.Children.Add(scroll);
                    var actions = Row(cancel, save); actions.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetRow(actions, 2); content.Children.Add(actions);
                    win.Content = content;
                    DialogLayout.Fit(win, owner);
                    try { CheckBookmark(); await win.ShowDialog(owner); }
                    finally
                    {
                        closed = true;
                        operation.Cancel(); preview.Source = null; dialogs.Remove(win);
                        // Waits for an import still running, so operation and the bitmap are
                        // disposed only after it ends.
                        if (saving != null) await saving;
                    }
                }
            }
            finally
            {
                operation?.Dispose();
            }
        }

        /// <summary>
        /// Runs a read for the bookmark dialog: a failure after the check no longer passes (the
        /// dialog closed, the account or product changed) is a cancellation, not an error.
        /// </summary>
        private static async Task<T> OfWithinPrincipal<T>(Func<Task<T>> read, Action check)
        {
            // Cancellations pass through untouched.
            try { return await read(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // If the check fails now, its cancellation replaces the error; otherwise the
                // original error is rethrown.
                check();
                throw;
            }
        }

        /// <summary>
        /// Clears every chosen library style along with its name, tooltip and photo, and switches
        /// back to analyze mode.
        /// </summary>
        private void ResetLibraryStyleSelection()
        {
            selectedStyles.Clear();
            selectedLibraryStyleName.Text = "";
            ToolTip.SetTip(selectedLibraryStyleName, null);
            selectedLibraryStylePhoto.Source = null;
            selectedLibraryStylePhoto.IsVisible = false;
            SetStyleSourceMode(false);
        }

        /// <summary>
        /// Shows either the analyze options or the library options and marks the matching mode
        /// button as primary; any control that is still null is skipped.
        /// </summary>
        private void SetStyleSourceMode(bool library)
        {
            libraryStyleMode = library;
            if (analyzeStyleOptions != null) analyzeStyleOptions.IsVisible = !library;
            if (libraryStyleOptions != null) libraryStyleOptions.IsVisible = library;
            if (analyzeModeButton != null) analyzeModeButton.Classes.Set("primary", !library);
            if (libraryModeButton != null) libraryModeButton.Classes.Set("primary", library);
        }

        private async Task ChooseLibraryStyles()
        {
            // CompareExchange lets only one selection run at a time: a call while the flag is 1
            // returns at once, and the flag goes back to 0 even if the view throws.
            if (Interlocked.CompareExchange(ref styleSelectionOperations, 1, 0) != 0) return;
            try { await OpenGarmentLibraryViewAsync(); }
            finally { Interlocked.Exchange(ref styleSelectionOperations, 0); }
        }

        private string CurrentStylingCustomer => GarmentStylingPreferences.CustomerScope(Services.Settings, principal.Item1);

        private void InitializeStylingPreferences()
        {
            // The customer scope is captured here; later restores and saves are skipped when the
            // current scope differs from it.
            stylingPreferenceCustomer = CurrentStylingCustomer;
            stylingGenderHint.Name = "GarmentStylingGenderHint";
            // Restored before the handler is attached, so the initial value is not written back.
            RestoreStylingGender();
            stylingGender.SelectionChanged += (_, _) => SaveManualStylingGender();
        }

        private void RestoreStylingGender()
        {
            if (!Active || stylingPreferenceCustomer != CurrentStylingCustomer) return;
            restoringStylingGender = true;
            // MALE selects index 1; any other stored value, or none, selects index 0. The flag
            // stops the resulting SelectionChanged from saving.
            try { stylingGender.SelectedIndex = GarmentStylingPreferences.GetGender(Services.Settings, principal.Item1) == "MALE" ? 1 : 0; }
            finally { restoringStylingGender = false; }
            stylingGenderHint.Text = "切换后自动记住，下次沿用。";
        }

        private void SaveManualStylingGender()
        {
            // Only user changes are saved: none during a restore, while stylingModel is set, while
            // inactive, or with no selection.
            if (restoringStylingGender || stylingModel != null || !Active || stylingGender.SelectedIndex < 0) return;
            // Works on a copy of the settings, rechecks the customer scope on that copy, and saves
            // only when SetGender returns true.
            var settings = Services.CloneCurrentSettings();
            if (stylingPreferenceCustomer != GarmentStylingPreferences.CustomerScope(settings, principal.Item1)) return;
            try
            {
                // An exception from the ownership check or from saving skips the write and is
                // shown in the hint.
                CheckOwnership(null, default(long?));
                if (GarmentStylingPreferences.SetGender(settings, stylingGender.SelectedIndex == 1 ? "MALE" : "FEMALE", principal.Item1)) Services.SaveSettings(settings);
                if (Active) stylingGenderHint.Text = "切换后自动记住，下次沿用。";
            }
            catch (Exception exception)
            {
                // The error is shown only while the view still belongs to the same customer.
                if (Active && stylingPreferenceCustomer == CurrentStylingCustomer)
                    stylingGenderHint.Text = "搭配对象已切换，本地偏好保存失败：" + exception.Message + " 请重试切换，或检查本地设置目录。";
            }
        }
    }

}
