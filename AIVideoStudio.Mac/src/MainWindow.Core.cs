/*
 * Runs the garment library view's modal pickers and its compact catalog strip. SelectReferences
 * lists a product's reference images as checkboxes and returns the confirmed assets. An 80 ms
 * timer finds the rows near the viewport and queues their thumbnails, and each load waits on the
 * shared photoGate semaphore. ChooseCatalogPrimaryRole asks whether the current product acts as
 * the upper or lower garment. CompactCatalogPanel records catalogStripGarment and
 * catalogStripDetail. Every loader compares garment and detailRevision against those two fields
 * before touching the UI, and LoadCatalogCompanionPhoto also checks a ticket.
 * SyncClientBoardPending copies a job's state into its pending entry and saves it.
 */
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// A maximum of 3 switches the dialog to paired mode, which uses smaller rows, a fixed
        /// scroll height and stricter checks on confirm. It throws InvalidOperationException when
        /// there are no references or no front cover. It throws OperationCanceledException when the
        /// dialog closes without confirmation or a guard fails afterwards.
        /// </summary>
        private async Task<JsonElement[]> SelectReferences(string id, IEnumerable<JsonElement> list, int maximum, string target, long targetVersion, Action? ownerGuard = null)
        {
            // The catalog generation is captured here so that CheckCatalog can detect a selection
            // change that happens while the dialog is open.
            long selection = catalogGeneration;
            string name = S(id == garment ? product : companion, "name"); bool paired = maximum == 3;
            // The caller's ownerGuard runs first, then the catalog check against the captured id,
            // version and selection. It runs once before building the dialog and again after it
            // closes.
            void Guard() { ownerGuard?.Invoke(); CheckCatalog(id, targetVersion, selection); }
            Guard();
            var refs = References(list, id == garment);
            if (refs.Length == 0) throw new InvalidOperationException("商品没有可用参考原图，请先添加资料。");
            // For the garment, the cover is the reference matching the current primary source. For
            // a companion, SelectCover picks from the non-sold-out references, and its result is
            // kept only if it is a JSON object; otherwise the cover stays default.
            JsonElement cover = id == garment
                ? refs.FirstOrDefault(x => Id(x) == CurrentPrimarySourceId())
                : GarmentMaterialPresentation.SelectCover(refs.Where(x => S(x, "asset_type") != "SOLD_OUT_PRODUCT")) is { ValueKind: JsonValueKind.Object } selectedCover ? selectedCover : default;
            // If no cover was found, the fallback is the first non-sold-out reference whose
            // display_role equals either of the two listed values.
            if (cover.ValueKind != JsonValueKind.Object) cover = refs.FirstOrDefault(x =>
                S(x, "asset_type") != "SOLD_OUT_PRODUCT" && S(x, "display_role") is "FRONT" or "鑫厜姝ｉ潰");
            // The cover is required because its row starts checked, and paired mode insists that
            // the selection still matches it.
            if (cover.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("商品没有可用正面主图，请先添加资料。");
            var panel = Column(Text(paired ? "默认使用正面主图。可补选同色背面或关键细节，最多3张。"
                : $"选择1至{maximum}张原图，建议正面、穿版和关键细节。", 15, "#F2F3F5"));
            panel.Spacing = paired ? 8 : 10;
            var checks = new List<(CheckBox check, JsonElement asset, Image image)>();
            // images owns the decoded bitmaps so they can be disposed on close. scheduled keeps
            // each thumbnail from being queued twice, and loading tracks thumbnails being fetched.
            var images = new Dictionary<Image, Bitmap>(); var scheduled = new HashSet<Image>(); var loading = new HashSet<Image>(); int workers = 0;
            var win = owner.ModelDialog(paired ? name + " · 选择参考资料" : "选择商品参考原图", new Border(), 700, 650);
            // The token is linked to the view's lifetime, so shutting the view down cancels every
            // pending thumbnail load. It is disposed only after the dialog has finished.
            var owned = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try {
            var token = owned.Token; bool closed = false;
            var confirm = new Button { Name = "GarmentReferenceSelect", Content = "使用选中资料" }; confirm.Classes.Add("primary");
            var cancel = new Button { Name = "GarmentReferenceSelectCancel", Content = "取消" };
            var error = Text("", 13, "#F0A894"); error.Name = "GarmentDialogError";
            JsonElement[] selected = [];
            bool accepted = false;
            // The preview list is built on demand from checks, so it always reflects every row.
            // Each entry fetches its full original through Original.
            IReadOnlyList<ImagePreviewEntry> PreviewEntries() => checks.Select(c => new ImagePreviewEntry(name + " · " + RoleLabel(S(P(c.asset), "asset_type")), ct => Original(id, c.asset, ct))).ToArray();
            bool PreviewOpen() => !closed;
            void CheckChanged(object? sender, RoutedEventArgs e) {
                error.Text = "";
                // Checking a box that pushes the count above maximum unchecks it again at once.
                // For example, with maximum 3 and three boxes ticked, ticking a fourth reverts it.
                // The reverting change fires this handler again, but with IsChecked false it does
                // nothing.
                if (sender is CheckBox box && box.IsChecked == true && checks.Count(c => c.check.IsChecked == true) > maximum) box.IsChecked = false;
            }
            for (int index = 0; index < refs.Length; index++) {
                var asset = refs[index]; var image = new Image { Name = "GarmentReferenceImage-" + Id(asset), Width = paired ? 80 : 120, Height = paired ? 80 : 140, Stretch = Stretch.Uniform };
                // The preview index is resolved by asset id when the preview opens, not captured
                // here.
                owner.AttachImagePreview(image, PreviewEntries, PreviewOpen, () => checks.FindIndex(c => Id(c.asset) == Id(asset)));
                var info = P(asset);
                // The source_color_names array is joined with " / ". The result is empty when the
                // property is missing or is not an array.
                string materialFromColor = info.TryGetProperty("source_color_names", out var sourceColors) && sourceColors.ValueKind == JsonValueKind.Array
                    ? string.Join(" / ", sourceColors.EnumerateArray().Select(x => x.GetString())) : "";
                // Paired rows show the material display label followed by the colour names; other
                // rows show only the role label of asset_type.
                string label = paired ? $"{GarmentMaterialPresentation.Label(
                    GarmentMaterialPresentation.DisplayType(S(info, "asset_type"), Id(asset), S(info, "source_view"),
                        S(info, "source_material_type"), default))} · {materialFromColor}" : RoleLabel(S(info, "asset_type"));
                var content = Row(new Border { Width = paired ? 80 : 120, Height = paired ? 80 : 140, Child = image }, Text(label, 13, "#F2F3F5")); content.Spacing = 10;
                // Only the cover's row starts checked.
                var check = new CheckBox { Name = "GarmentReference-" + Id(asset), Content = content, Margin = new Thickness(), IsChecked = Id(asset) == Id(cover) };
                checks.Add((check, asset, image)); panel.Children.Add(check);
                check.IsCheckedChanged += CheckChanged;
            }
            var scroll = new ScrollViewer {
                Name = "GarmentReferenceScroll", Content = panel,
                MaxHeight = paired ? 400 : double.PositiveInfinity
            };
            // Cancel leaves accepted false, so the code after ShowDialog throws
            // OperationCanceledException.
            cancel.Click += (_, _) => win.Close();
            confirm.Click += (_, _) => {
                var chosen = checks.Where(c => c.check.IsChecked == true).Select(c => c.asset).ToArray();
                if (chosen.Length == 0) { error.Text = "请至少选择一张参考资料。"; return; }
                // This only requires some chosen asset with the cover's asset_type and
                // display_role, not the cover item itself.
                if (paired && !chosen.Any(x => S(x, "asset_type") == S(cover, "asset_type") && S(x, "display_role") == S(cover, "display_role")))
                { error.Text = "主搭配必须包含已选主图。"; return; }
                // Each chosen asset is keyed by bound_material_id, or by its own id when that is
                // empty. Two assets with the same key are rejected, and the message names the key
                // and the source_view labels of the first two. For example, a front view and a
                // back view bound to the same material are refused.
                if (paired && chosen.Select(x => new {
                    view = S(x, "source_view"), typed = S(x, "bound_material_id") != "" || S(x, "asset_type") is "FRONT" or "BACK" or "DETAIL",
                    material = S(x, "bound_material_id") is { Length: > 0 } bound ? bound : Id(x)
                }).GroupBy(x => x.material).FirstOrDefault(g => g.Count() > 1) is { } maker) {
                    error.Text = maker.Key + " 包含" + GarmentMaterialPresentation.Label("PRODUCT_" + maker.First().view)
                        + "和" + GarmentMaterialPresentation.Label("PRODUCT_" + maker.Skip(1).First().view)
                        + "。同一印花／图案只能选一种视角，请重新选择。";
                    return; }
                // accepted and selected must be set before Close, because the awaiting code reads
                // them as soon as ShowDialog returns.
                selected = chosen; accepted = true;
                win.Close();
            };
            void Show(int index) {
                // The uint cast rejects negative and too-large indexes in one comparison. Nothing
                // is queued once the dialog is closed or cancelled, the view is replaced or
                // inactive, or the strip no longer matches the current garment and revision.
                if ((uint)index >= checks.Count || closed || token.IsCancellationRequested || !ReferenceEquals(owner.garmentView, this) || !Active || garment != catalogStripGarment || detailRevision != catalogStripDetail) return;
                var item = checks[index]; if (images.ContainsKey(item.image) || !scheduled.Add(item.image)) return;
                // Background priority keeps download and decode work behind input and layout on
                // the UI thread.
                Dispatcher.UIThread.Post(() => _ = Load(index), DispatcherPriority.Background);
            }
            int ImageIndex(Image image) { for (int j = 0; j < checks.Count; j++) if (ReferenceEquals(checks[j].image, image)) return j; return -1; }
            // The same staleness test runs before waiting, after entering the gate, after the
            // download and after the decode, because each await can outlast the dialog. entered
            // records whether a gate release is owed.
            async Task Load(int index) {
                bool entered = false;
                try {
                    if (closed || token.IsCancellationRequested || !ReferenceEquals(owner.garmentView, this) || !Active || garment != catalogStripGarment || detailRevision != catalogStripDetail) return;
                    // photoGate is also used by LoadCatalogCompanionPhoto, so dialog thumbnails
                    // and the companion photo share one limit on concurrent loads.
                    await photoGate.WaitAsync(token); entered = true;
                    if (closed || token.IsCancellationRequested || !ReferenceEquals(owner.garmentView, this) || !Active || garment != catalogStripGarment || detailRevision != catalogStripDetail)
                    {
                        return;
                    }
                    loading.Add(checks[index].image);
                    var asset = checks[index].asset;
                    string path = await Original(id, asset, token);
                    // The download finished but the result is no longer wanted, so the file stays in
                    // the cache instead of being decoded.
                    if (closed || token.IsCancellationRequested || !ReferenceEquals(owner.garmentView, this) || !Active || garment != catalogStripGarment || detailRevision != catalogStripDetail) return;
                    // Rows 0 and 3 are decoded 360 px wide and all other rows 190 px wide, which
                    // keeps bitmap memory small.
                    using var input = File.OpenRead(path); var bitmap = Bitmap.DecodeToWidth(input, new[] { 0, 3 }.Contains(index) ? 360 : 190, BitmapInterpolationMode.HighQuality);
                    // A bitmap decoded after the dialog went stale is not recorded in images, so
                    // it has to be disposed here.
                    if (closed || token.IsCancellationRequested || !ReferenceEquals(owner.garmentView, this) || !Active || garment != catalogStripGarment || detailRevision != catalogStripDetail) { bitmap.Dispose(); return; }
                    // Recording the bitmap in images lets the Closed handler and the final cleanup
                    // dispose it.
                    checks[index].image.Source = bitmap; images[checks[index].image] = bitmap;
                } catch (OperationCanceledException) {
                } catch {
                    // Failures other than cancellation blank the thumbnail, but only while the
                    // dialog is still open and the view is current.
                    if (!closed && !token.IsCancellationRequested && ReferenceEquals(owner.garmentView, this) && Active) {
                        try {
                            int fallbackIndex = ImageIndex(checks[index].image);
                            if (fallbackIndex >= 0) {
                                // A failed thumbnail stays blank, as the product's own source strip does.
                                checks[fallbackIndex].image.Source = null;
                            }
                        } catch { }
                    }
                } finally { if (entered) photoGate.Release(); loading.Remove(checks[index].image); }
            }
            // The band of rows to load runs from 64 px above the scroll offset to 128 px below the
            // viewport. Before layout the viewport height is 0, so 600 is used instead. For
            // example, offset 500 and viewport 400 give top 436 and bottom 964, and every row
            // overlapping that band is queued.
            void RenderVisible() {
                if (closed || !Active || garment != catalogStripGarment || detailRevision != catalogStripDetail) return;
                double top = Math.Max(0, scroll.Offset.Y - 64); var boundedViewport = scroll.Viewport.Height > 0 ? scroll.Viewport.Height : 600; double bottom = top + boundedViewport + 128;
                // A row that cannot be placed yet counts as y 0, so it is treated as being at the
                // top.
                for (int i = 0; i < checks.Count; i++) { double y = checks[i].check.TranslatePoint(new Point(0, 0), panel)?.Y ?? 0; if (y + checks[i].check.Bounds.Height >= top && y <= bottom) Show(i); }
            }
            var layout = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 10 };
            layout.Children.Add(scroll);
            Grid.SetRow(error, 1); layout.Children.Add(error);
            var buttons = Row(cancel, confirm); Grid.SetRow(buttons, 2); layout.Children.Add(buttons);
            win.Content = layout;
            // Setting closed stops every pending Load at its next check, and the bitmaps loaded so
            // far are released.
            win.Closed += (_, _) => { closed = true; foreach (var pair in images) pair.Value.Dispose(); };
            // Visibility is polled every 80 ms rather than on scroll events. The direct call below
            // fills the first screen without waiting for a tick.
            var watch = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            watch.Tick += (_, _) => RenderVisible(); dialogs.Add(win); watch.Start(); RenderVisible();
            try {
                // Guard runs again so that a catalog change during the dialog throws instead of
                // returning references for a product that is no longer selected.
                await win.ShowDialog(owner); Guard();
                if (!accepted) throw new OperationCanceledException();
                return selected;
            } finally { watch.Stop(); closed = true; foreach (var pair in images) pair.Value.Dispose(); dialogs.Remove(win); }
            } finally { owned.Dispose(); }
        }

        /// <summary>
        /// Returns "UPPER" or "LOWER", or null when the user cancels or closes the window.
        /// CheckCatalog runs before the dialog, on each timer tick and after it closes.
        /// </summary>
        private async Task<string?> ChooseCatalogPrimaryRole(string id, long version, long selection)
        {
            CheckCatalog(id, version, selection);
            var win = owner.ModelDialog("确认当前商品的搭配角色", new Border(), 500, 220);
            win.Name = "GarmentPrimaryRoleDialog";
            win.MinHeight = 180;
            bool closed = false;
            string? chosen = null;
            // chosen is stored before closing so the awaiting code sees the role once ShowDialog
            // returns.
            void Close(string? role) { chosen = role; win.Close(); }
            var text = Text("只用于本次搭配，不修改商品分类。", 14, "#F2F3F5");
            var choices = Row(Action("GarmentPrimaryRoleUpper", "作为上装", () => { Close("UPPER"); return Task.CompletedTask; }), Action("GarmentPrimaryRoleLower", "作为下装", () => { Close("LOWER"); return Task.CompletedTask; }), Action("GarmentPrimaryRoleCancel", "取消", () => { Close(null); return Task.CompletedTask; }));
            var layout = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 16 };
            layout.Children.Add(text); Grid.SetRow(choices, 1); layout.Children.Add(choices);
            win.Content = layout;
            win.Closed += (_, _) => closed = true;
            var watch = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            // If the catalog changes while the dialog is open, the tick closes it. The
            // CheckCatalog call after ShowDialog then repeats the check for the caller.
            watch.Tick += (_, _) => { try { CheckCatalog(id, version, selection); } catch (OperationCanceledException) { closed = true; win.Close(); } };
            dialogs.Add(win); watch.Start();
            try { await win.ShowDialog(owner); CheckCatalog(id, version, selection); return chosen; }
            finally { watch.Stop(); closed = true; dialogs.Remove(win); }
        }

        private TextBlock CatalogName(string name)
        {
            // Names wrap to at most two lines and end in an ellipsis when longer.
            var text = Text("", 13, "#F2F3F5"); text.Name = name; text.MaxLines = 2; text.TextWrapping = TextWrapping.Wrap; text.TextTrimming = TextTrimming.CharacterEllipsis; text.VerticalAlignment = VerticalAlignment.Center; return text;
        }

        /// <summary>
        /// Builds a fresh strip and stores it in the catalogStrip fields. The id and revision are
        /// captured in a CatalogStripScope so the buttons act on the garment that was shown when
        /// the strip was built.
        /// </summary>
        private Control CompactCatalogPanel()
        {
            string id = garment; long version = detailRevision; Border? strip = null;
            var scope = new CatalogStripScope { view = this, id = id, version = version };
            // The shared image controls are detached from the previous strip first, because an
            // Avalonia control can have only one visual parent.
            Detach(catalogPrimaryImage); Detach(catalogCompanionImage);
            var content = new Grid { Name = "GarmentCatalogStripGrid",
                ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 12, RowSpacing = 8 };
            var title = Text("本次搭配", 14, "#F2F3F5"); title.FontWeight = FontWeight.SemiBold;
            var mode = Column(title, pairMode); mode.Spacing = 4; mode.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(mode);
            catalogProducts = new Grid { Name = "GarmentCatalogStripProducts", ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), ColumnSpacing = 10 };
            var primary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
            primary.Children.Add(catalogPrimaryImage); catalogPrimaryName = CatalogName("GarmentCatalogPrimaryName"); Grid.SetColumn(catalogPrimaryName, 1); primary.Children.Add(catalogPrimaryName);
            catalogProducts.Children.Add(primary);
            catalogPlus = Text("＋", 20, "#F2F3F5"); catalogPlus.Name = "GarmentCatalogPlus"; catalogPlus.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(catalogPlus, 1); catalogProducts.Children.Add(catalogPlus);
            catalogCompanionPanel = new Grid { Name = "GarmentCatalogCompanionPanel", ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
            catalogCompanionPanel.Children.Add(catalogCompanionImage);
            catalogCompanionName = CatalogName("GarmentCatalogCompanionName");
            // Choose, Remove and Collapse are routed through scope, which holds the captured id
            // and version rather than the view's live fields.
            catalogChoose = Action("GarmentCompanionChoose", "选择", scope.ChooseCompanion);
            catalogRemove = Action("GarmentCompanionRemove", "移除", scope.RemoveCompanions);
            foreach (var small in new[] { catalogChoose, catalogRemove }) { small.Padding = new Thickness(8, 3); small.Margin = new Thickness(); }
            var changes = Row(catalogChoose, catalogRemove); changes.Spacing = 6;
            var companionStack = Column(catalogCompanionName, changes); companionStack.Spacing = 4; Grid.SetColumn(companionStack, 1); catalogCompanionPanel.Children.Add(companionStack);
            Grid.SetColumn(catalogCompanionPanel, 2); catalogProducts.Children.Add(catalogCompanionPanel);
            Grid.SetColumn(catalogProducts, 1); content.Children.Add(catalogProducts);
            var collapse = Action("GarmentCompanionCollapse", "收起", scope.CollapseCatalog);
            collapse.FontSize = 11; collapse.Padding = new Thickness(4, 1); collapse.Margin = new Thickness(0, -4, -4, 0); collapse.HorizontalAlignment = HorizontalAlignment.Right; collapse.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(collapse, 1); content.Children.Add(collapse);
            // products is captured so that a stale strip's SizeChanged handler cannot move the
            // grid of a newer strip.
            var products = catalogProducts;
            void Compact(double width) {
                if (width <= 0 || !ReferenceEquals(catalogStrip, strip) || !ReferenceEquals(catalogProducts, products)) return;
                // The products grid stacks under the title below 920 px in pair mode (index 1) and
                // below 680 px otherwise. For example, at 800 px a pair-mode strip stacks into row
                // 1 across both columns, while a single-product strip stays beside the title.
                bool stack = width < (pairMode.SelectedIndex == 1 ? 920.0 : 680.0);
                Grid.SetRow(products, stack ? 1 : 0);
                Grid.SetColumn(products, stack ? 0 : 1);
                Grid.SetColumnSpan(products, stack ? 2 : 1);
            }
            content.SizeChanged += (_, e) => Compact(e.NewSize.Width);
            strip = new Border { Name = "GarmentCatalogStrip", Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(12), Background = Brush.Parse("#339C8DF6"), Child = content };
            // The strip is assigned only now, so Compact's identity check passes only for this
            // strip once it is installed.
            catalogStrip = strip; scope.strip = strip; scope.products = products;
            // Every photo loader compares these two fields with garment and detailRevision to
            // decide whether its result is still wanted.
            catalogStripGarment = id;
            catalogStripDetail = version;
            return catalogStrip;
        }

        private void UpdateCatalogVisibility()
        {
            // The strip appears only on the LOOK_BOARD tab, outside the materials view and for
            // products that are not archived. Collapsing it swaps it for the expand control, and
            // the row gap is removed whenever the strip is hidden.
            bool show = generatedTab == "LOOK_BOARD" && !materialsActive && !Archived(product);
            if (catalogStrip is not null) catalogStrip.IsVisible = show && !catalogCollapsed;
            if (catalogExpand is not null) catalogExpand.IsVisible = show && catalogCollapsed;
            detail.RowSpacing = show && !catalogCollapsed ? 16 : 0;
        }

        private void RenderCompactCatalog()
        {
            // Nothing is rendered until CompactCatalogPanel has built the controls.
            if (catalogProducts is null) return; UpdateCatalogVisibility();
            catalogPrimaryName!.Text = ScopeLabel(primaryRole) + " · " + S(product, "name");
            var source = records.FirstOrDefault(r => Id(r) == CurrentPrimarySourceId());
            // The primary photo is reloaded only when the source record changed or the image is
            // empty. The previous bitmap is removed from sourcePhotos and disposed first.
            if (source.ValueKind == JsonValueKind.Object && (catalogPrimaryPhotoId != Id(source) || catalogPrimaryImage.Source is null))
            {
                catalogPrimaryPhotoId = Id(source); catalogPrimaryImage.Source = null;
                if (sourcePhotos.Remove(catalogPrimaryImage, out var old)) old.Dispose();
                LoadSourcePhoto(catalogPrimaryImage, source, sourcePhotoVersion, false);
            }
            else if (source.ValueKind != JsonValueKind.Object) { catalogPrimaryPhotoId = null; catalogPrimaryImage.Source = null; if (sourcePhotos.Remove(catalogPrimaryImage, out var old)) old.Dispose(); }
            // pairMode index 1 is companion mode, which shows the plus sign and the companion
            // panel.
            bool companionMode = pairMode?.SelectedIndex == 1; bool hasCompanion = companion.ValueKind == JsonValueKind.Object;
            catalogPlus!.IsVisible = catalogCompanionPanel!.IsVisible = companionMode;
            catalogCompanionName!.Text = hasCompanion ? ScopeLabel(OtherRole) + " · " + S(companion, "name") : "未选择" + ScopeLabel(OtherRole);
            catalogChoose!.Content = hasCompanion ? "更换" : "从商品库选择" + ScopeLabel(OtherRole);
            catalogRemove!.IsVisible = hasCompanion;
            // A companion load starts only in companion mode with a companion and its primary
            // record, and only when no load is running. The photo id must differ, or there must be
            // no bitmap while the last attempt was for another selection or revision. That
            // condition keeps a failed load from being retried on every render for the same
            // selection.
            if (companionMode && hasCompanion && companionPrimary.ValueKind == JsonValueKind.Object && !catalogCompanionPhotoLoading
                && (catalogCompanionPhotoId != Id(companionPrimary) || catalogCompanionBitmap is null && (catalogCompanionPhotoSelection != catalogGeneration || catalogCompanionPhotoDetail != detailRevision)))
            { catalogCompanionPhotoId = Id(companionPrimary); _ = LoadCatalogCompanionPhoto(S(companion, "garment_id"), companionPrimary); }
        }

        private void ClearCatalogCompanionPhoto()
        {
            // Bumping the ticket makes any load already in flight fail its Guard. Setting the
            // markers to -1 lets the next render start a new load.
            catalogCompanionPhotoTicket++; catalogCompanionImage.Source = null;
            catalogCompanionBitmap?.Dispose(); catalogCompanionBitmap = null;
            catalogCompanionPhotoId = null; catalogCompanionPhotoSelection = catalogCompanionPhotoDetail = -1;
        }

        private async Task LoadCatalogCompanionPhoto(string foreign, JsonElement record)
        {
            // The ticket, garment, revision, selection and lifetime token are captured together.
            // Any later change to one of them turns this load into a cancellation.
            long ticket = ++catalogCompanionPhotoTicket; string id = garment; long version = detailRevision, selection = catalogGeneration; var token = lifetime.Token;
            // The selection and revision recorded here tell RenderCompactCatalog which attempt was
            // last made.
            bool entered = false; catalogCompanionPhotoLoading = true; catalogCompanionPhotoSelection = selection; catalogCompanionPhotoDetail = version;
            void Guard()
            {
                token.ThrowIfCancellationRequested();
                // A newer ticket means another load or a clear has replaced this one. Any change
                // of garment, revision or selection also makes the photo stale.
                if (ticket != catalogCompanionPhotoTicket || garment != id || detailRevision != version || catalogGeneration != selection) throw new OperationCanceledException();
            }
            try
            {
                await photoGate.WaitAsync(token); entered = true;
                // The guard runs both before and after the download, because the wait on the gate
                // and the fetch can be long.
                Guard(); string path = await Original(foreign, record, token); Guard();
                using var input = File.OpenRead(path);
                // The companion thumbnail is decoded 220 px wide.
                var bitmap = Bitmap.DecodeToWidth(input, 220, BitmapInterpolationMode.HighQuality);
                // The old bitmap is disposed only after the final guard passes. If the guard
                // throws, the new bitmap is disposed instead and the exception propagates.
                try { Guard(); catalogCompanionImage.Source = null; catalogCompanionBitmap?.Dispose(); catalogCompanionBitmap = bitmap; catalogCompanionImage.Source = bitmap; }
                catch { bitmap.Dispose(); throw; }
            }
            catch (OperationCanceledException) { try { Guard(); status.Text = "配对商品原图读取超时，请重新选择商品重试。"; } catch (OperationCanceledException) { } }
            catch (Exception ex) { try { Guard(); status.Text = "配对商品原图暂不可用：" + ex.Message + " 请重新选择商品重试。"; } catch (OperationCanceledException) { } }
            finally
            {
                // The gate is released only if it was entered, and the loading flag is cleared
                // before re-rendering so RenderCompactCatalog may start a newer load.
                if (entered) photoGate.Release();
                catalogCompanionPhotoLoading = false;
                // Re-rendering while the strip is still current picks up any companion change that
                // happened during the load.
                if (Active && garment == catalogStripGarment && detailRevision == catalogStripDetail) RenderCompactCatalog();
            }
        }

        private void SyncClientBoardPending(PendingRequest request, JobRecord job)
        {
            // This runs only while the view is active and the job carries a client board spec.
            if (!Active || job.ClientBoard is not { } spec) return;
            // The order of the checks matters. Success with an asset id wins, then the image state
            // decides, then a cancelled job whose image was never submitted counts as FAILED.
            // Running or queued jobs give CLIENT_RUNNING and everything else UNKNOWN. For example,
            // a cancelled job whose image was submitted but whose state is none of those listed
            // gives UNKNOWN.
            string state =
                job.Status == JobStatus.Succeeded && !string.IsNullOrWhiteSpace(spec.AssetId) ? "SUCCEEDED"
                : spec.ImageState == ClientBoardImageState.Failed ? "FAILED"
                : spec.ImageState == ClientBoardImageState.Cancelled ? "CANCELLED"
                : spec.ImageState == ClientBoardImageState.Running ? "RUNNING"
                : job.Status == JobStatus.Cancelled && !spec.ImageSubmissionStarted ? "FAILED"
                : job.Status is JobStatus.Running or JobStatus.Queued ? "CLIENT_RUNNING" : "UNKNOWN";
            // A request with no pending entry is ignored.
            var current = pending.FirstOrDefault(x => x.Key == request.Key); if (current is null) return;
            // ArchiveConfirmed never goes back to false once set. A non-empty LookId binds the
            // request to its result in boardOrder, and the pending list is saved after every
            // update.
            ReplacePending(current with {
                Operation = job.Id, State = state, Look = spec.LookId, Error = job.ErrorMessage,
                CancelledByProvider = spec.ImageState == ClientBoardImageState.Cancelled,
                ArchiveConfirmed = current.ArchiveConfirmed || state == "SUCCEEDED"
            }); if (!string.IsNullOrWhiteSpace(spec.LookId)) boardOrder.BindResult(request.Key, spec.LookId); SavePending();
        }
    }
}
