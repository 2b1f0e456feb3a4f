/*
 * Builds and refreshes the model-photo gallery in the garment library view.
 * ComposeModelPhotoChrome creates the header tools row, the pagination row, the empty-state text
 * and a right-aligned bulk-management drawer with its open button. RenderModelPhotoGallery then
 * fills them for one page of filtered MODEL_PHOTO asset records, switching the center and header
 * grids to three rows, and HideModelPhotoChrome undoes that. A JSON signature of the render inputs
 * lets CanReuseModelPhotoGallery skip a rebuild when nothing changed. Buttons capture the garment
 * and detailRevision at build time and pass them to CheckOwnership before acting.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using Microsoft.Win32;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private void ComposeModelPhotoChrome(Grid center)
        {
            // Any earlier management mode and drawer are cleared and detached first, so a rebuild
            // does not leave an old drawer in the root grid; the null signature forces the next
            // render to rebuild.
            CancelModelManagement();
            CloseModelPhotoTools();
            Detach(modelPhotoToolsDrawer);
            modelPhotoSignature = null;
            modelPhotoCenter = center;
            modelPhotoTools = Column();
            modelPhotoTools.Name = "GarmentModelPhotoTools";
            Grid.SetRow(modelPhotoTools, 0);
            Grid.SetColumnSpan(modelPhotoTools, 2);
            // The tools row belongs to the content header rather than the center grid;
            // HideModelPhotoChrome moves it back there if it has been reparented.
            contentHeader!.Children.Add(modelPhotoTools);
            modelPhotoPagination = Row();
            modelPhotoPagination.Name = "GarmentModelPagination";
            modelPhotoPagination.Spacing = 12;
            Grid.SetRow(modelPhotoPagination, 0);
            center.Children.Add(modelPhotoPagination);
            modelPhotoEmpty = Text("尚无模特图。每套搭配旁已预留生成图片入口。", 12, "#A2A7B0");
            modelPhotoEmpty.Name = "GarmentModelEmpty";
            modelPhotoEmpty.HorizontalAlignment = HorizontalAlignment.Center;
            modelPhotoEmpty.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(modelPhotoEmpty, 1);
            center.Children.Add(modelPhotoEmpty);
            // All three start hidden and only RenderModelPhotoGallery makes them visible.
            modelPhotoEmpty.IsVisible = modelPhotoTools.IsVisible = modelPhotoPagination.IsVisible = false;
            ComposeModelManagementHeader();
            // Captured so the drawer buttons can pass the garment and revision that were current
            // when this chrome was built to CheckOwnership.
            var id = garment; var version = detailRevision;
            var inner = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing=16 };
            var drawer = new Border
            {
                Name = "GarmentModelToolsDrawer",
                Child = inner,
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = owner.Background,
                BorderBrush = Brush.Parse("#343A48"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16),
                ZIndex = 20
            };
            var close = Action("GarmentModelToolsClose", "完成", () =>
            {
                CheckOwnership(id, version);
                // The reference check stops a stale drawer's button from closing a newer drawer
                // created by a later ComposeModelPhotoChrome.
                if (ReferenceEquals(drawer, modelPhotoToolsDrawer)) CloseModelPhotoTools();
                modelPhotoToolsTrigger?.Focus();
                return Task.CompletedTask;
            });
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            head.Children.Add(Text("批量管理", 20, "#F2F3F5"));
            Grid.SetColumn(close, 1);
            head.Children.Add(close);
            inner.Children.Add(head);
            var drawerScroll = new ScrollViewer { Name = "GarmentModelToolsScroll", HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(drawerScroll, 1);
            inner.Children.Add(drawerScroll);
            // Escape does what the close button does, and marking the event handled stops the key
            // from bubbling further.
            drawer.KeyDown += (_, e) => { if (e.Key == Key.Escape) { CloseModelPhotoTools(); modelPhotoToolsTrigger?.Focus(); e.Handled = true; } };
            modelPhotoToolsDrawer = drawer;
            // Spanning three root rows with a high ZIndex lets the drawer overlay the content
            // rather than take part in its layout.
            Grid.SetRowSpan(drawer, 3);
            ((Grid)Root).Children.Add(drawer);
            modelPhotoToolsTrigger = Action("GarmentModelToolsOpen", "批量管理", () =>
            {
                CheckOwnership(id, version);
                // Opening is cancelled unless the model-photo tab is showing, materials are not
                // active and this drawer is still the current one.
                if (generatedTab != "MODEL_PHOTO" || materialsActive || !ReferenceEquals(drawer, modelPhotoToolsDrawer)) throw new OperationCanceledException();
                // The generation drawer is closed first so the two drawers are never open
                // together.
                CloseGenerationDrawer();
                modelPhotoToolsOpen = true;
                LayoutModelPhotoTools();
                close.Focus();
                return Task.CompletedTask;
            });
            modelPhotoToolsTrigger.IsVisible = false;
            contentTabs!.Children.Add(modelPhotoToolsTrigger);
        }
        private void HideModelPhotoChrome(bool cancelManagement = true)
        {
            CloseModelPhotoTools();
            if (modelPhotoToolsTrigger != null) modelPhotoToolsTrigger.IsVisible = false;
            if (modelPhotoTools != null && contentHeader != null && modelPhotoTools.Parent != contentHeader) { Detach(modelPhotoTools); contentHeader.Children.Add(modelPhotoTools); }
            if (cancelManagement)
                CancelModelManagement();
            // The trash button is hidden only when management is actually cancelled, so callers
            // passing false keep it.
            if (sharedTrashButton != null && cancelManagement) sharedTrashButton.IsVisible = false;
            if (modelCoverFilter != null) modelCoverFilter.IsVisible = false;
            SetModelTransferHeaderVisible(false);
            modelPhotoChecks.Clear();
            modelPhotoSignature = null;
            if (modelPhotoTools != null) modelPhotoTools.IsVisible = false;
            if (modelPhotoPagination != null) modelPhotoPagination.IsVisible = false;
            if (modelPhotoEmpty != null) modelPhotoEmpty.IsVisible = false;
            // Clearing the context means the next render treats its context as new and starts from
            // page 0.
            modelPhotoContext = ""; modelPhotoPage = 0; LayoutPageHeading();
            if (modelPhotoTools != null)
                Grid.SetRow(modelPhotoTools, 0);
            if (modelPhotoPagination != null)
                Grid.SetRow(modelPhotoPagination, 0);
            // Restores the two-row layout that RenderModelPhotoGallery widened to three rows.
            if (modelPhotoCenter != null && modelPhotoCenter.RowDefinitions.Count != 2)
                modelPhotoCenter.RowDefinitions = new RowDefinitions("Auto,*");
            if (contentHeader != null && contentHeader.RowDefinitions.Count != 2)
                contentHeader.RowDefinitions = new RowDefinitions("Auto,Auto");
        }
        private Task ChangeModelPhotoPage(int delta, string id, long detailVersion, long generation)
        {
            CheckOwnership(id, detailVersion);
            // While a management operation runs, paging is ignored quietly instead of cancelled.
            if (modelManagementBusy) return Task.CompletedTask;
            // A generation other than generatedRevision means the gallery was re-rendered since
            // these buttons were made.
            if (generation != generatedRevision || generatedTab != "MODEL_PHOTO" || materialsActive) throw new OperationCanceledException();
            // Example: with 3 pages, on page index 2 a delta of +1 clamps to 2, and on index 0 a
            // delta of -1 clamps to 0.
            modelPhotoPage = Math.Clamp(modelPhotoPage + delta, 0, modelPhotoPages - 1);
            // Scrolls back to the top so the new page is seen from its first row.
            if (workspaceResults != null) workspaceResults.Offset = default;
            RenderGeneratedGallery();
            return Task.CompletedTask;
        }
        /// <summary>
        /// An unfiltered call keeps only non-deleted photos and ignores the cover filter; otherwise
        /// the deleted state must match lookTrash, and the cover-only filter applies only outside
        /// the trash. Records without a garment_id match every garment.
        /// </summary>
        private JsonElement[] ModelPhotoAssets(bool unfiltered = false) => records.Where(a => S(a, "kind") == "ASSET" && S(P(a), "asset_type") == "MODEL_PHOTO" &&
            Deleted(a)==(!unfiltered && lookTrash) && (S(a, "garment_id").Length == 0 || S(a, "garment_id") == garment) &&
            (unfiltered || lookTrash || !modelCoverOnly || IsModelCover(a))).ToArray();
        /// <summary>
        /// The page index comes from Slice, so an out-of-range stored page gives the same clamped
        /// index the render would use.
        /// </summary>
        private string ModelPhotoGallerySignature()
            => JsonSerializer.Serialize(new
            {
                session, accountGeneration, principalEpoch, garment, detailRevision, page = HistoryPagination.Slice(ModelPhotoAssets(), modelPhotoPage, ModelPhotoPageSize).Index, preview = modelPreviewSize, coverOnly = modelCoverOnly, lookTrash,
                records = records.Where(r => S(r, "kind") is "STYLE" or "LOOK" or "ASSET" && (S(r, "kind") != "ASSET" || S(P(r), "asset_type") == "MODEL_PHOTO")).ToArray(),
                pending = pending.Where(p => p.Garment == garment && p.Kind == "MATERIAL_REUSE").Select(p => new { Pending = p, Order = boardOrder.Position(p.Key, false) }).ToArray()
            });
        /// <summary>
        /// Cheap state checks run first and short-circuit, so the signature is serialized only when
        /// the visible gallery is still intact: live preview token, tools visibility matching trash
        /// mode, pagination shown, generatedPanel in the workspace and a photo grid still in a
        /// visual tree.
        /// </summary>
        private bool CanReuseModelPhotoGallery() =>
            modelPhotoSignature != null &&
            modelPhotoPreviewLife?.IsCancellationRequested == false &&
            modelPhotoTools != null && modelPhotoTools.IsVisible == !lookTrash &&
            modelPhotoPagination != null && modelPhotoPagination.IsVisible &&
            ReferenceEquals(workspaceResults?.Content, generatedPanel) &&
            generatedPanel.Children.OfType<Grid>().Any(g =>
                g.Name == "GarmentModelPhotoGrid" && g.GetVisualRoot() != null) &&
            modelPhotoSignature == ModelPhotoGallerySignature();
        private void RenderModelPhotoGallery(long generation)
        {
            if (modelPhotoCenter!.RowDefinitions.Count != 3)
                modelPhotoCenter.RowDefinitions = new RowDefinitions("Auto,*,Auto");
            if (contentHeader!.RowDefinitions.Count != 3)
                contentHeader.RowDefinitions = new RowDefinitions("Auto,Auto,Auto");
            // Row 2 is the trailing Auto row, so tools and pagination sit below the content.
            Grid.SetRow(modelPhotoTools!, 2);
            Grid.SetRow(modelPhotoPagination!, 2);
            var id = garment; var version = detailRevision;
            // The cover-only part is forced to false in the trash, so toggling the cover filter
            // there does not change the context or reset the page.
            var context = session + "|" + id + "|" + lookTrash + "|" + (!lookTrash && modelCoverOnly);
            if (modelPhotoContext != context) { modelPhotoContext = context; modelPhotoPage = 0; }
            var assets = ModelPhotoAssets();
            // The normalized page index and page count are stored back for ChangeModelPhotoPage to
            // clamp against.
            var page = HistoryPagination.Slice(assets, modelPhotoPage, ModelPhotoPageSize); modelPhotoPage = page.Index; modelPhotoPages = page.Pages;
            // Each render makes a new token, linked to the view lifetime, that the cards of this
            // render receive.
            modelPhotoPreviewLife = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var lookLife = modelPhotoPreviewLife.Token;
            modelPhotoPreviewWarning = false;
            SyncModelSelection();
            modelPhotoTools!.Children.Clear();
            modelPhotoTools.IsVisible = !lookTrash;
            var size = new ComboBox { Name = "GarmentModelPreviewSize", MinWidth = 110, ItemsSource = new[] { "小图", "中图", "大图" }, SelectedIndex = modelPreviewSize };
            AutomationProperties.SetName(size, "模特图预览尺寸");
            // Changing the preview size sends the view back to the first page and re-renders the
            // whole gallery.
            size.SelectionChanged += (_, _) => { modelPreviewSize = size.SelectedIndex; modelPhotoPage = 0; RenderGeneratedGallery(); };
            if (!lookTrash)
                BuildModelSelectionTools(size, page.Items);
            else
            {
                // The trash view has no selection tools, so checks and the cover filter are
                // cleared and hidden.
                modelPhotoChecks.Clear();
                modelCoverFilter!.IsVisible = false;
                SetModelTransferHeaderVisible(false);
            }
            modelPhotoPagination!.Children.Clear();
            modelPhotoPagination.IsVisible = true;
            var previous = Action("GarmentModelPreviousPage", "上一页", () => ChangeModelPhotoPage(-1, id, version, generation));
            var next = Action("GarmentModelNextPage", "下一页", () => ChangeModelPhotoPage(1, id, version, generation));
            // Example: page index 0 of 3 disables previous and enables next; index 2 of 3 disables
            // next.
            previous.IsEnabled = page.Index > 0; next.IsEnabled = page.Index + 1 < page.Pages;
            var pageText = Text($"第 {page.Index + 1} / {page.Pages} 页 · {page.Total} 张 · 每页 24 张", 14, "#F2F3F5");
            pageText.Name = "GarmentModelPageText";
            pageText.VerticalAlignment = VerticalAlignment.Center;
            modelPhotoPagination.Children.Add(previous); modelPhotoPagination.Children.Add(pageText); modelPhotoPagination.Children.Add(next); var grid = new Grid { Name = "GarmentModelPhotoGrid", ColumnSpacing = 16, RowSpacing = 16 }; generatedPanel.Children.Add(grid);
            foreach (var asset in page.Items)
            {
                var card = ModelPhotoCard(asset, generation, lookLife);
                var item = ModelReuseRequests(pending, garment, asset).FirstOrDefault();
                // A photo that is the target of a pending reuse request is wrapped in a slot named
                // after that request's key.
                if (item != null) card = new ContentControl { Name = "GarmentMediaSlot-" + item.Key, Content = card };
                grid.Children.Add(card);
            }
            // Layout follows the scroll viewport width, and it is run once now because SizeChanged
            // fires only on later changes.
            grid.SizeChanged += (_, _) => LayoutModelPhotoGrid(grid, workspaceResults?.Viewport.Width ?? 0);
            LayoutModelPhotoGrid(grid, workspaceResults?.Viewport.Width ?? 0);
            // Pending reuse cards for this garment follow the grid, in board order.
            var pendingCards = pending
                .Where(p => p.Garment == garment && p.Kind == "MATERIAL_REUSE")
                .OrderBy(p => boardOrder.Position(p.Key, false))
                .ToArray();
            foreach (var item in pendingCards)
                generatedPanel.Children.Add(new ContentControl { Name = "GarmentMediaSlot-" + item.Key, Content = PendingCard(item) });
            modelPhotoEmpty!.Text = lookTrash ? "回收站为空" :
                modelCoverOnly ? "尚未设置主图。点击全部图片，再将需要的图片设为主图。" : "尚无模特图。每套搭配旁已预留生成图片入口。";
            // Uses every filtered asset rather than the current page, so the empty text appears
            // only when nothing matches and nothing is pending.
            modelPhotoEmpty.IsVisible = assets.Length == 0 && pendingCards.Length == 0;
            // Taken after rendering so later reuse checks compare against the state now on screen.
            modelPhotoSignature = ModelPhotoGallerySignature();
            LayoutModelPhotoTools();
        }

        private void FitModelPhotoPreview(Button zoom)
        {
            // A zero width means the button has not been laid out yet, so its height is left
            // unchanged.
            if (zoom.Bounds.Width <= 0) return;
            // A 3:4 portrait shape, for example a width of 150 gives a height of 200.
            var aspect = zoom.Bounds.Width * 4 / 3;
            var minimum = modelPreviewSize == 0 ? 90 : 120;
            // Example: a viewport height of 600 with the small size gives (600 - 80) × 0.75 = 390,
            // which is above the minimum of 90.
            var viewport = Math.Max(minimum, ((workspaceResults?.Viewport.Height ?? 0) - 80) *
                (modelPreviewSize == 0 ? .75 : 1));
            // The viewport cap applies only to small windows (owner height at most 700, detail
            // narrower than 1000) and not to the large size; otherwise the full 3:4 height is
            // used.
            zoom.Height = owner.Bounds.Height <= 700 && detail.Bounds.Width < 1000 && modelPreviewSize != 2
                ? Math.Min(aspect, viewport) : aspect;
        }
        // Opens the model photos of the gallery in the preview window at the tapped one; each
        // original is read through the cache of asset originals.
        private void OpenModelPhotoViewer(JsonElement asset)
        {
            if (!Active || garment is not { } id) return;
            var assets = ModelPhotoAssets();
            // If the tapped photo is not in the filtered list, FindIndex returns -1 and the viewer
            // opens at the first photo.
            var index = Math.Max(0, Array.FindIndex(assets, a => Id(a) == Id(asset)));
            // Photos without a name fall back to a default label, and the last callback stays true
            // only while the view is active on the same garment.
            _ = owner.ShowImagePreviewAsync(assets.Select(a => new ImagePreviewEntry(S(P(a), "name") is { Length: > 0 } name ? name : "模特图", ct => Original(id, a, ct))).ToArray(),
                index, () => Active && garment == id);
        }

        private void LayoutModelPhotoPreviews()
        {
            // Only acts while the model-photo tab is showing, and finds preview buttons by their
            // name prefix anywhere in the panel.
            if (generatedTab != "MODEL_PHOTO" || materialsActive) return;
            foreach (var zoom in generatedPanel.GetVisualDescendants().OfType<Button>().Where(x => x.Name?.StartsWith("GarmentLookPreview-", StringComparison.Ordinal) == true))
                FitModelPhotoPreview(zoom);
        }
    }
}
