/*
 * Part of the garment library view inside the main window. It loads and summarizes a garment's
 * basic attributes, keeps browsing thumbnails in order and loads them lazily, shows modal
 * confirmation dialogs, and confirms which reference images a later generation may use. Most async
 * steps snapshot the garment id, detail revision, catalog generation or styling customer, then
 * check them again after each await. A stale result becomes an OperationCanceledException instead
 * of being written into view state. InvalidateCatalog bumps the generation and clears prepared
 * sources, so a companion change or reset voids any confirmation still running. Downloaded
 * originals are cached on disk by SHA-256.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using Avalonia.Automation.Provider;
using SkiaSharp;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Reads the attributes of garment id and fills the summary, the stored attributes and the
        /// views that depend on them. The response is dropped if the garment or the styling
        /// customer changed while it was in flight.
        /// </summary>
        private async Task LoadBasicAttributes(string id, long version)
        {
            CheckOwnership(id, version);
            long catalog = catalogGeneration;
            string? customer = stylingPreferenceCustomer;
            var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // While it runs, the read is published in attributeRead and attributeReadPending. The
            // finally clears the pending flag only if attributeRead is still this request, so a
            // newer read that replaced it keeps its flag.
            attributeRead = request;
            attributeReadPending = true;
            var readToken = request.Token;
            try
            {
                var result = await client.GetAttributesAsync(id, readToken);
                // Checked again after the await, because the selection may have moved on while the
                // request was running.
                CheckOwnership(id, -1, customer);
                var attributes = AttributeValue(result, "attributes");
                var report = AttributeValue(result, "report");
                // Without an attributes object nothing is stored, and the catch below marks
                // attributes as not loaded. A missing or non-object report is allowed and kept as
                // null.
                if (attributes.ValueKind != JsonValueKind.Object) throw new JsonException("基础属性响应缺少有效对象。");
                // Cloned so the stored elements stay valid independently of the response document.
                var clonedAttributes = attributes.Clone();
                JsonElement? clonedReport = report.ValueKind == JsonValueKind.Object ? report.Clone() : null;
                var lines = new List<string>();
                // Each non-empty field becomes a labelled line in this fixed order. For example,
                // category and fit set with length empty give two lines.
                foreach (var item in new (string Key, string Label)[]
                {
                    ("category", "品类"), ("fit", "版型"), ("length", "衣长")
                })
                {
                    var value = S(clonedAttributes, item.Key);
                    if (value is { Length: >0 }) lines.Add($"{item.Label}：{value}");
                }
                var colors = AttributeValue(clonedAttributes, "colors");
                if (colors.ValueKind == JsonValueKind.Array)
                {
                    // Colour names keep response order, with blanks skipped and exact duplicates
                    // dropped, so red, red, blue yields two names.
                    var names = colors.EnumerateArray().Select(x => S(x, "name"))
                        .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal)
                        .ToArray();
                    if (names.Length > 0) lines.Add("颜色：" + string.Join("、", names));
                }
                var features = S(clonedAttributes, "features");
                if (features is { Length:>0 }) lines.Add("特征：" + features);
                // Rechecked between writes; once ownership fails, the remaining writes are skipped
                // and the catch treats the result as stale.
                CheckOwnership(id, -1, customer);
                basicAttributes = clonedAttributes;
                CheckOwnership(id, -1, customer);
                basicAttributeReport = clonedReport;
                CheckOwnership(id, -1, customer);
                basicAttributesLoaded = true;
                // Editing is enabled only for a product that is not archived.
                if (basicAttributesEdit != null) basicAttributesEdit.IsEnabled = !Archived(product);
                CheckOwnership(id, -1, customer);
                basicAttributesSummary.Text = lines.Count == 0
                    ? EmptyAttributesSummary : string.Join("\n", lines);
                // These redraw from the newly stored attributes, so they run after all the writes.
                RefreshProductColorChoices();
                RenderSourceLibrary();
                RenderCompanion();
            }
            catch (Exception)
            {
                // A failed ownership check means the result is stale, so the method returns
                // without touching the view. Any other failure, including a cancelled read for the
                // still-current garment, marks attributes as unloaded and shows a prompt to
                // refresh before editing.
                try { CheckOwnership(id, -1, customer); }
                catch (OperationCanceledException) { return; }
                basicAttributesLoaded = false;
                basicAttributesSummary.Text = "基础属性尚未加载，请刷新后再编辑，避免覆盖已有资料。";
            }
            finally { if (ReferenceEquals(attributeRead, request)) attributeReadPending = false; }
        }

        /// <summary>
        /// Applies the shared size, padding and corner styling and takes the accessible name from
        /// the content text, so the content must be set before this call.
        /// </summary>
        private static void AttributeActionTokens(Button button)
        {
            button.MinHeight = 40; button.FontSize = 14;
            button.Padding = new Thickness(12, 8); button.CornerRadius = new CornerRadius(8);
            Avalonia.Automation.AutomationProperties.SetName(button, button.Content?.ToString());
        }

        /// <summary>
        /// Makes panel.Children match desired in order while reusing the same control instances.
        /// For example, children [A, B, C] with desired [C, A] become [A, C] after removal, and
        /// index 0 then moves C to the front, giving [C, A].
        /// </summary>
        private static void ReconcileBrowsingChildren(Panel panel, IReadOnlyList<Control> desired)
        {
            foreach (var removed in panel.Children.Where(x => !desired.Contains(x)).ToArray())
                panel.Children.Remove(removed);
            for (var index = 0; index < desired.Count; index++)
            {
                if (index >= panel.Children.Count || !ReferenceEquals(panel.Children[index], desired[index]))
                {
                    // Removing first keeps a control already present elsewhere in the panel from
                    // being added twice.
                    panel.Children.Remove(desired[index]);
                    panel.Children.Insert(index, desired[index]);
                }
            }
        }
        /// <summary>
        /// Thumbnails are cached under browsing-thumbnails, keyed by garment id, asset id and the
        /// asset's sha256. The download delegate is handed to the cache, which supplies its own
        /// token.
        /// </summary>
        private Task<string> BrowsingThumbnail(string id, JsonElement asset, CancellationToken ct) => GarmentThumbnailCache.GetAsync(
            Path.Combine(cache, "browsing-thumbnails"), id, Id(asset), S(P(asset), "sha256"),
            token => client.DownloadThumbnailAsync(id, Id(asset), token), ct);

        // A modal confirmation over the library: the body, an error line and the primary and
        // cancel buttons. The primary action runs first; true only when it finished. A failure
        // stays in the dialog so it can be corrected and tried again.
        internal async Task<bool> Dialog(string title, Control body, string name, string label, Func<Task>? primary = null)
        {
            // Width is the owner's width less 80, clamped to 420–760: an owner 1000 wide gives
            // 760, one 400 wide gives 420. Height follows the content up to the owner's height
            // less 80, but never below 320.
            var window = new Window
            {
                Title = title, Width = Math.Min(760, Math.Max(420, owner.Bounds.Width - 80)), SizeToContent = SizeToContent.Height,
                MaxHeight = Math.Max(320, owner.Bounds.Height - 80), CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#181B20")
            };
            var error = MainWindow.Text("", 12, "#F1706F"); error.IsVisible = false;
            var yes = new Button { Name = name, Content = label, Padding = new Thickness(14, 8) }; yes.Classes.Add("primary");
            var no = new Button { Content = "取消", Padding = new Thickness(14, 8) };
            // Guards against a second click, and against cancelling while the primary action runs.
            var running = false;
            yes.Click += async (_, _) =>
            {
                if (running) return;
                running = true; yes.IsEnabled = false; error.IsVisible = false;
                // A cancellation from the primary action closes the dialog as declined. Any other
                // exception shows its message and re-enables the button for another try.
                try { if (primary is not null) await primary(); window.Close(true); }
                catch (OperationCanceledException) { window.Close(false); }
                catch (Exception failure) { error.Text = failure.Message; error.IsVisible = true; }
                finally { running = false; yes.IsEnabled = true; }
            };
            no.Click += (_, _) => { if (!running) window.Close(false); };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, yes } };
            window.Content = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(18), Spacing = 14, Children = { body, error, buttons } } };
            // The window is listed in dialogs only while it is shown. Closing it other than
            // through the two buttons yields null, which counts as false.
            dialogs.Add(window);
            try { return await window.ShowDialog<bool?>(owner) == true; }
            finally { dialogs.Remove(window); }
        }

        // The original of an asset record as a local file. Originals are kept by the source hash
        // their record carries, so reading one again returns the saved copy and a changed source
        // is downloaded anew.
        internal async Task<string> Original(string id, JsonElement asset, CancellationToken ct)
        {
            var sha = S(P(asset), "sha256");
            var store = new GarmentReferenceCache(Path.Combine(cache, "originals"));
            // The sha256 serves as a cache key only if it is exactly 64 hex digits. Otherwise the
            // lookup is skipped and the file is named by the hash of the downloaded bytes.
            var known = sha.Length == 64 && sha.All(Uri.IsHexDigit);
            if (known && await store.FindAsync(sha, ct) is { } cached) return cached;
            var bytes = await client.DownloadAsync(id, Id(asset), ct);
            if (bytes.Length == 0) throw new InvalidOperationException("素材原图为空，请刷新商品后重试。");
            var directory = Path.Combine(cache, "originals");
            Directory.CreateDirectory(directory);
            var name = known ? sha.ToLowerInvariant() : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            // A unique temporary name keeps concurrent downloads of the same original from writing
            // into one file.
            var temporary = Path.Combine(directory, name + "-" + Guid.NewGuid().ToString("N") + ModelOriginalExtension(asset));
            try
            {
                await File.WriteAllBytesAsync(temporary, bytes, ct);
                // With a known hash the store chooses the final location, and the finally removes
                // the temporary file left behind.
                if (known) return await store.SaveAsync(sha, temporary, ct);
                var file = Path.Combine(directory, name + ModelOriginalExtension(asset));
                // Overwrite lets a repeated download of the same content replace the earlier file
                // of that name.
                File.Move(temporary, file, overwrite: true);
                return file;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// A read starts only while the image is attached, effectively visible, current() holds and
        /// no read is pending. Its result is shown only if those conditions still hold and no newer
        /// request or detach happened meanwhile. Failures leave the image unchanged.
        /// </summary>
        private void AttachBrowsingImage(Image image, Func<CancellationToken, Task<string>> read, Func<bool> current)
        {
            bool visible = false, attached = false;
            // Bumped by each request and by each detach, so a read that finishes after either is
            // discarded.
            int epoch = 0;
            CancellationTokenSource? pending = null;
            image.AttachedToVisualTree += delegate { attached = true; Refresh(); };
            image.DetachedFromVisualTree += delegate
            { attached = visible = false; epoch++; pending?.Cancel(); };
            // Visibility is set only here, so the first load waits for a viewport change even
            // after attaching.
            image.EffectiveViewportChanged += delegate { visible = image.IsEffectivelyVisible; Refresh(); };

            async void Refresh()
            {
                if (!attached || !visible || !current() || pending != null) return;
                var generation = ++epoch;
                var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                pending = request;
                try
                {
                    var path = await read(request.Token);
                    // Rechecked after the await, since the image may have been detached, hidden,
                    // superseded or no longer current.
                    if (generation != epoch || !attached || !visible || !current()) return;
                    using var stream = File.OpenRead(path);
                    image.Source = new Bitmap(stream);
                }
                catch (OperationCanceledException) { }
                catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
                { }
                finally
                {
                    if (ReferenceEquals(pending, request)) pending = null;
                }
            }
        }

        /// <summary>
        /// Bumping catalogGeneration makes every CheckCatalog against the old value throw. Clearing
        /// prepared sources and companions means nothing confirmed earlier survives the change.
        /// </summary>
        private void InvalidateCatalog()
        {
            catalogGeneration++; attributeEditor?.Close();
            primarySources = []; preparedCompanions = [];
            RestartPendingAttributeRead();
        }
        /// <summary>
        /// Throws OperationCanceledException when ownership fails or the catalog generation differs
        /// from the snapshot taken when the work began.
        /// </summary>
        private void CheckCatalog(string id, long version, long selection)
        {
            CheckOwnership(id, version);
            if (selection != catalogGeneration) throw new OperationCanceledException("搭配选择已变化，请重新确认参考资料。");
        }
        /// <summary>
        /// Returns the catalog to its start state: no companion or companion sources, expanded,
        /// primary role taken from the product's scope, and no pair-mode box until the panel is
        /// rebuilt.
        /// </summary>
        private void ResetCatalog() { InvalidateCatalog(); catalogRoleOperation++; catalogChanging = false; companion = default; companionPrimary = default; companionSources = []; ClearCatalogCompanionPhoto(); catalogCollapsed = false; primaryRole = Scope(product); pairMode = null; }
        private Control CatalogPanel()
        {
            // The previous pair mode carries over only for an upper or lower garment; other roles
            // start at index 0.
            var selectedMode = primaryRole is "UPPER" or "LOWER" ? pairMode?.SelectedIndex ?? 0 : 0;
            catalogRoleOperation++; catalogChanging = false;
            pairMode = new ComboBox { Name="GarmentPairMode", ItemsSource = new[] { "自由搭配", "自有商品搭配" }, SelectedIndex=selectedMode, MinWidth=132 };
            Avalonia.Automation.AutomationProperties.SetName(pairMode, "搭配商品方式");
            var panel = CompactCatalogPanel();
            // With these snapshots the handler ignores changes once the box is replaced, the
            // garment or revision moves on, or the catalog is changing or collapsed.
            var mode = pairMode; var panelId = garment; var panelVersion = detailRevision;
            pairMode.SelectionChanged += async delegate
            {
                if (catalogChanging || catalogCollapsed || !ReferenceEquals(mode, pairMode) || panelId != garment || panelVersion != detailRevision) return;
                try
                {
                    // Failures are reported in the status line rather than thrown out of the event
                    // handler.
                    await ChooseCompanion();
                }
                catch (OperationCanceledException) { status.Text = "已取消搭配选择。"; }
                catch (Exception exception) { status.Text = exception.Message; }
            };
            RenderCompanion();
            return panel;
        }
        /// <summary>
        /// Any role other than UPPER maps to UPPER.
        /// </summary>
        private string OtherRole => primaryRole == "UPPER" ? "LOWER" : "UPPER";
        // Version -1 skips the revision check; the styling customer captured with the read must
        // still be the current one, so a stale response is dropped as a cancellation.
        private void CheckOwnership(string expected, long version, string? customer)
        {
            CheckOwnership(expected, version < 0 ? null : version);
            if (stylingPreferenceCustomer != customer) throw new OperationCanceledException();
        }
        private void RenderCompanion()
        {
            UpdateGenerationFee();
            RenderCompactCatalog();
        }
        /// <summary>
        /// Asks for a companion in the opposite role and checks the catalog after the await; a null
        /// result changes nothing. A chosen companion invalidates the catalog, so references must
        /// be confirmed again for the new pairing.
        /// </summary>
        private async Task ChooseCompanion()
        {
            var id = garment; var version = detailRevision; var selection = catalogGeneration; var role = OtherRole;
            var result = await ChooseCompanionAsync(id, version, selection, role, lifetime.Token); CheckCatalog(id,version,selection); if (result is null) return;
            InvalidateCatalog(); ClearCatalogCompanionPhoto(); companion = result.Value.Item1; companionPrimary = result.Value.Item2; companionSources = [];
            RenderCompanion(); status.Text = "已选择自有商品原图。确认参考后可供后续生成选用。";
        }
        /// <summary>
        /// Confirms which originals the main garment, and in paired mode (index 1) the chosen
        /// companion, contribute. Inputs are snapshotted first, and results are stored only after
        /// the last catalog check.
        /// </summary>
        private async Task ConfirmReferences()
        {
            var id = garment; var version = detailRevision; var paired = pairMode?.SelectedIndex == 1; var companionSnapshot = companion; var role = OtherRole; var selection = catalogGeneration;
            var mainRecords = records.ToArray();
            // The colour filter comes from the selected item's Tag and is copied for this run.
            var selectedColor = productColorChoice.SelectedItem is ComboBoxItem { Tag: string[] colors } ? colors.ToArray() : null;
            if (paired && companionSnapshot.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("请先选择自有" + ScopeLabel(role) + "。");
            var selected = References(mainRecords, true);
            // Only unpaired mode filters by colour.
            if (!paired) selected = GarmentMaterialPresentation.BoundToColor(selected, selectedColor);
            if (!paired && selected.Length == 0 && selectedColor is { Length: >0 })
                throw new InvalidOperationException("所选颜色的原图已不可用，请刷新或重新绑定颜色图片。");
            // The primary must be the current primary source and also count as primary material,
            // so back and detail images cannot replace it.
            var primary = selected.FirstOrDefault(r => Id(r) == CurrentPrimarySourceId() && PrimaryMaterial(r));
            if (primary.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("请先选择当前商品的正面主图，背面和细节只能作为辅助资料。");
            // Moves the primary to the front; OrderBy is stable, so the rest keep their order.
            selected = selected.OrderBy(r => Id(r) == Id(primary) ? 0 : 1).ToArray();
            // The limit is 3 in paired mode and 8 otherwise; above it the user picks a subset. At
            // or below the limit, paired mode keeps only the primary. For example, paired with 5
            // asks for 3, while paired with 2 keeps just the primary.
            if (selected.Length > (paired ? 3 : 8)) selected = await SelectReferences(id, selected, paired ? 3 : 8, id, version, null);
            else if (paired) selected = [primary];
            CheckCatalog(id,version,selection);
            if (!selected.Any(r => Id(r) == Id(primary))) throw new InvalidOperationException("请保留当前颜色的正面主图。");
            JsonElement[] foreignRecords = [], chosenForeign = [];
            var foreign = "";
            if (paired)
            {
                foreign = S(companionSnapshot, "garment_id");
                foreignRecords = (await client.ListAsync($"garments/{E(foreign)}/records", lifetime.Token)).ToArray();
                CheckCatalog(id,version,selection);
                var foreignMaterials = References(foreignRecords, false);
                // The companion's cover is chosen among its primary materials, and without one the
                // pairing cannot be confirmed. More than 3 materials lead to a user selection over
                // its records; otherwise only the cover is used.
                var foreignPrimary = GarmentMaterialPresentation.SelectCover(foreignMaterials.Where(r => PrimaryMaterial(r, false)));
                if (foreignPrimary.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException(S(companionSnapshot,"name") + "没有可用正面主图，请先补充资料。");
                chosenForeign = foreignMaterials.Length > 3 ? await SelectReferences(foreign, foreignRecords, 3, id, version, null)
                    : new[] { foreignPrimary };
                CheckCatalog(id,version,selection);
            }
            // Both sets are prepared for this garment. The companion set is sourced from the
            // companion, which makes PrepareReferencesAsync use the cross-garment upload.
            var main = await PrepareReferencesAsync(id, id, selected, mainRecords, paired ? 3 : 8);
            CheckCatalog(id,version,selection);
            var secondary = Array.Empty<CloudGarmentClient.CatalogCompanion>();
            if (paired)
            {
                var foreignReferences = await PrepareReferencesAsync(id, foreign, chosenForeign, foreignRecords, 3);
                CheckCatalog(id,version,selection);
                secondary =
                [
                    new CloudGarmentClient.CatalogCompanion(foreign, role, foreignReferences)
                ];
            }
            CheckCatalog(id,version,selection);
            // Written only after the final check, so a stale run cannot overwrite state cleared by
            // InvalidateCatalog.
            primarySources = main; preparedCompanions = secondary;
            companionSources = paired ? chosenForeign.Select(Id).ToArray() : [];
            status.Text = "参考已确认 · " + main.Length + " 张主商品资料" +
                (secondary.Length != 0 ? "，自有配对资料已保存。" : "。") + " 未提交生成。";
        }
        /// <summary>
        /// Turns each original of source into an asset id usable for target. It reuses a prepared
        /// child record, else a copy in the confirmed-references cache keyed by the original's
        /// sha256, else has the user confirm or head-crop the original. The result is referenced
        /// directly or uploaded, with revision and generation checked after every await.
        /// </summary>
        private async Task<string[]> PrepareReferencesAsync(string target, string source,
            JsonElement[] originals, IEnumerable<JsonElement> sourceRecords, int maximum)
        {
            if (originals.Length < 1 || originals.Length > maximum)
                throw new InvalidOperationException($"每件商品请选择1至{maximum}张参考原图。");
            // At least one original must be its own primary_material_candidate.
            if (!originals.Any(original => Id(original) == Id(AttributeValue(P(original),"primary_material_candidate"))))
                throw new InvalidOperationException("请选择正面主图，背面和细节只能作为辅助资料。");
            long version = detailRevision; long selection = catalogGeneration;
            var result = new List<string>(); var cacheApproval = new GarmentReferenceCache(Path.Combine(cache,"confirmed-references"));
            foreach (var original in originals)
            {
                CheckCatalog(target,version,selection);
                string hash = S(P(original), "sha256");
                // A record whose original_asset is this original and that carries prepared_asset
                // counts as already prepared; the last such record wins, and no dialog is shown.
                var child = sourceRecords.LastOrDefault(record => Id(AttributeValue(P(record),"original_asset"))==Id(original) && record.TryGetProperty("prepared_asset",out _));
                if (child.ValueKind == JsonValueKind.Object)
                {
                    string prepared = await Original(source, child, lifetime.Token);
                    CheckCatalog(target,version,selection);
                    // Its file also becomes the confirmed copy for the original's hash unless one
                    // already exists.
                    var existing = await cacheApproval.FindAsync(hash, lifetime.Token);
                    CheckCatalog(target,version,selection);
                    if (existing is null)
                    { await cacheApproval.SaveAsync(hash, prepared, lifetime.Token); CheckCatalog(target,version,selection); }
                    result.Add(Id(child));
                    continue;
                }
                string? reusable = await cacheApproval.FindAsync(hash, lifetime.Token);
                CheckCatalog(target,version,selection);
                if (reusable is null)
                {
                    string path = await Original(source, original, lifetime.Token); CheckCatalog(target,version,selection);
                    var locator = HeadCrop.Faces ?? throw new InvalidOperationException("人脸检测暂不可用，请稍后重试。");
                    // Detection runs on the thread pool so the UI thread stays responsive.
                    var faces = await Task.Run(() => locator.Locate(path), lifetime.Token);
                    CheckCatalog(target,version,selection);
                    var image = SKBitmap.Decode(path) ?? throw new InvalidOperationException("原图无法读取。");
                    try
                    {
                        // The default crop starts just below the lowest face. Faces ending at rows
                        // 180 and 240 in a 1000-row image give 241, leaving 759 rows. The cap at
                        // height - 1 keeps at least one row.
                        int minimum = faces.Count == 0 ? 0 : faces.Max(x => x.Bottom) + 1;
                        var crop = new NumericUpDown { Name="GarmentReferenceTop", Minimum=0, Maximum=image.Height-1, Value=Math.Min(minimum, image.Height-1) };
                        var retain = new CheckBox { Name="GarmentReferenceRetain", Content="明确保留完整原图（不裁切人脸）" };
                        // current is the file to be confirmed: the original unless a crop has been
                        // written.
                        var preview = new Image { Name="GarmentReferencePreview", Width=520, Height=340, Stretch=Stretch.Uniform }; Bitmap? visual = null; string current = path;
                        owner.AttachImagePreview(preview,
                            () => CropPreview(path, current),
                            () => CatalogCurrent(target,version,selection),
                            () => current == path ? 0 : 1);
                        void Refresh()
                        {
                            Bitmap shown;
                            // With no faces, or with retain ticked, the full original is shown and
                            // current points back to it.
                            if (retain.IsChecked == true || faces.Count == 0) { current = path; shown = new Bitmap(current); }
                            else
                            {
                                // Otherwise the preview shows the top rows removed at the current crop value.
                                int cut = (int)(crop.Value ?? 0);
                                using var part = new SKBitmap(image.Width, image.Height - cut);
                                image.ExtractSubset(part, new SKRectI(0, cut, image.Width, image.Height));
                                using var encodedImage = SKImage.FromBitmap(part);
                                using var encoded = encodedImage.Encode(SKEncodedImageFormat.Png, 100);
                                using var stream = encoded.AsStream();
                                shown = new Bitmap(stream);
                            }
                            // The new bitmap is assigned before the old one is disposed, so the
                            // image never shows a disposed bitmap.
                            preview.Source = shown;
                            visual?.Dispose(); visual = shown;
                        }

                        crop.ValueChanged += delegate { Refresh(); };
                        retain.IsCheckedChanged += delegate { Refresh(); };
                        Refresh();
                        try
                        {
                            // Declining the dialog aborts the whole preparation as a cancellation.
                            if (!await Dialog(faces.Count > 0 ? "去头参考图预览" : "确认服装参考图", Column(
                                    Text("原图保留。请检查衣领、肩线与服装是否完整；裁剪须去除完整人脸，也可明确选择保留原图。", 14, "#F2F3F5"),
                                    preview, Text("从顶部裁去像素", 13, "#F2F3F5"), crop, retain), "GarmentReferenceConfirm", "确认参考图", async delegate
                                {
                                    // Confirming writes the crop as a JPEG at quality 94 into the
                                    // cache folder and makes it current. With no faces or retain
                                    // ticked, the original stays current.
                                    if (faces.Count > 0 && retain.IsChecked != true)
                                    {
                                        string temp = Path.Combine(cache, "reference-preview-" + Guid.NewGuid().ToString("N") + ".jpg");
                                        int cut = (int)crop.Value, remaining = image.Height - cut;
                                        if (remaining <= 0) throw new InvalidOperationException("裁剪数值不能大于或等于图片高度。");
                                        using var part = new SKBitmap(image.Width, remaining);
                                        image.ExtractSubset(part, new SKRectI(0, cut, image.Width, image.Height));
                                        using (var encodedImage = SKImage.FromBitmap(part)) using (var encoded = encodedImage.Encode(SKEncodedImageFormat.Jpeg, 94)) await File.WriteAllBytesAsync(temp, encoded.ToArray(), lifetime.Token);
                                        current = temp;
                                        if (faces.Count > 0) Refresh();
                                    }
                                })) throw new OperationCanceledException();
                            CheckCatalog(target,version,selection);
                            // The confirmed file is saved under the original's hash, so a later
                            // confirmation of the same original skips the dialog.
                            reusable = await cacheApproval.SaveAsync(hash, current, lifetime.Token); CheckCatalog(target,version,selection);
                        }
                        finally { preview.Source=null; visual?.Dispose(); }
                    }
                    finally { image.Dispose(); }
                }
                // The hash shows whether the confirmed file still equals the original byte for
                // byte.
                string reusableHash = Convert.ToHexString(
                    SHA256.HashData(await File.ReadAllBytesAsync(reusable, lifetime.Token)));
                CheckCatalog(target,version,selection);
                // Another garment's original kept uncropped is referenced by its own id, with no
                // upload.
                if (source != target && reusableHash.Equals(hash, StringComparison.OrdinalIgnoreCase))
                { result.Add(Id(original)); continue; }
                // Otherwise the file is uploaded as a catalog reference linked to the source, or
                // as a WEAR_REFERENCE asset for the garment's own images. Both keys join the
                // original's id with the file hash.
                JsonElement asset = source!=target
                    ? await client.UploadCatalogReferenceAsync(target, source, Id(original), reusable,
                        "catalog:" + Id(original)+":"+reusableHash, lifetime.Token)
                    : await client.UploadAssetAsync(target,reusable,"reference:"+Id(original)+":"+reusableHash,"WEAR_REFERENCE",Id(original), lifetime.Token);
                CheckCatalog(target,version,selection);
                result.Add(Id(asset));
                // A new asset of this garment is appended to records.
                if (source == target) records.Add(asset);
            }
            return result.ToArray();
        }
    }
}
