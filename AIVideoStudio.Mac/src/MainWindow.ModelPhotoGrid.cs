/*
 * Builds and maintains the model-photo gallery for a garment: it wires the size selector and
 * paging buttons, arranges photo cards in a column grid, creates media cells that load thumbnails
 * once they are attached, filters pending reuse requests, and marks cover photos. Most handlers
 * capture id, version and generation when they are created and compare them with the current
 * garment, detailRevision and generatedRevision, so events from a replaced view are dropped. Cover
 * mutations call CheckModelMutation after every await, and they reload covers using the scroll
 * offset saved before the first call.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private void WireModelPhotoGrid(string id, long version, long generation, ComboBox size, Grid grid,
            Button previousPage, Button nextPage)
        {
            // The guard also returns when the selected index equals the current size, so picking
            // the same size does not re-render. It also returns on an index of -1, which means
            // nothing is selected.
            size.SelectionChanged += (a, b) =>
            {
                if (!Active || modelManagementBusy || garment != id || detailRevision != version
                    || generation != generatedRevision || size.SelectedIndex < 0
                    || size.SelectedIndex == modelPreviewSize)
                    return;
                modelPreviewSize = size.SelectedIndex;
                RenderGeneratedGallery();
            };
            // The argument -1 steps back one page and 1 steps forward; both go through owner.Safe
            // with the values captured when wiring.
            previousPage.Click += (a, b) => _ = owner.Safe(() => ChangeModelPhotoPage(-1, id, version, generation));
            nextPage.Click += (a, b) => _ = owner.Safe(() => ChangeModelPhotoPage(1, id, version, generation));
            grid.SizeChanged += (a, e) => LayoutModelPhotoGrid(grid, e.NewSize.Width);
        }
        // Lays the model photo cards out in as many columns of the preview cell size as fit.
        private void LayoutModelPhotoGrid(Grid grid, double width)
        {
            // The layout is compact only when the window is at most 700 high and the detail pane
            // is narrower than 1000.
            bool compact = owner.Bounds.Height <= 700 && detail.Bounds.Width < 1000;
            int cell = compact
                ? modelPreviewSize switch { 0 => 140, 2 => 280, _ => 180 }
                : modelPreviewSize switch { 0 => 180, 2 => 420, _ => 280 };
            // For example, width 600 with cell 280 gives 616/280 = 2.2, so 2 columns. Width 10
            // with cell 180 gives 0, which is clamped up to 1. Very wide grids stop at 6 columns.
            int columns = Math.Clamp((int)((width + 16) / cell), 1, 6);
            // This is ceiling division: 5 cards in 2 columns need 3 rows, and 0 cards need 0 rows.
            int rows = (grid.Children.Count + columns - 1) / columns;
            // Definitions are rebuilt only when the column or row count changes, so small resizes
            // leave the grid untouched.
            if (grid.ColumnDefinitions.Count == columns && grid.RowDefinitions.Count == rows) return;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (int column = 0; column < columns; column++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int row = 0; row < rows; row++)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Cards are placed row by row: with 2 columns, card 4 goes to column 0, row 2.
            for (int index = 0; index < grid.Children.Count; index++)
            {
                Grid.SetColumn(grid.Children[index], index % columns);
                Grid.SetRow(grid.Children[index], index / columns);
            }
        }
        /// <summary>
        /// Returns active reuse requests whose look matches no asset's parent_id. A request with a
        /// null Look always passes this test. The result is empty while lookTrash or modelCoverOnly
        /// is set, and it is ordered by board position.
        /// </summary>
        private IEnumerable<PendingRequest> OrphanModelReuseRequests(IEnumerable<PendingRequest> requests,
            string id, JsonElement[] assets) =>
            requests.Where(p => !lookTrash && !modelCoverOnly && p.Garment == id && p.Kind == "MATERIAL_REUSE"
                    && p.State is not ("SUCCEEDED" or "CANCELLED")
                    && !assets.Any(a => p.Look != null && S(a, "parent_id") == p.Look))
                .OrderBy(p => boardOrder.Position(p.Key, false));
        /// <summary>
        /// Unlike the orphan filter, this keeps SUCCEEDED requests and requires a non-null Look
        /// equal to the asset's parent_id.
        /// </summary>
        private IEnumerable<PendingRequest> ModelReuseRequests(IEnumerable<PendingRequest> requests,
            string id, JsonElement asset) =>
            requests.Where(p => !lookTrash && p.Garment == id && p.Kind == "MATERIAL_REUSE"
                && p.State != "CANCELLED" && p.Look != null && p.Look == S(asset, "parent_id"));
        /// <summary>
        /// When nothing matches, the result is default(JsonElement), whose ValueKind is Undefined.
        /// </summary>
        private static JsonElement ModelLook(IEnumerable<JsonElement> looks, JsonElement asset) =>
            looks.FirstOrDefault(r => Id(r) == S(asset, "parent_id"));
        private static JsonElement LookStyle(IEnumerable<JsonElement> styles, JsonElement look) =>
            styles.FirstOrDefault(r => Id(r) == S(P(look), "style_id"));
        private Grid ModelMedia(JsonElement asset, string id, long version, long generation, CancellationToken ct)
        {
            Image image = new()
            {
                Margin = new(6),
                Stretch = Avalonia.Media.Stretch.Uniform,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Button zoom = new()
            {
                Content = "放大",
                Margin = new(8),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom
            };
            // Preview calls this check. It throws OperationCanceledException once the gallery has
            // been regenerated, the tab has left MODEL_PHOTO or materials are showing.
            void EnsureCurrent()
            {
                CheckOwnership(id, version);
                if (generation != generatedRevision || generatedTab != "MODEL_PHOTO" || materialsActive)
                    throw new OperationCanceledException();
            }
            image.Tapped += async (a, e) =>
            {
                // Marks the tap as handled so it does not bubble to the surrounding card.
                e.Handled = true;
                await owner.Safe(() => Preview(id, asset, EnsureCurrent));
            };
            image.SizeChanged += (a, b) => FitModelPhotoPreview(zoom);
            // The thumbnail is fetched only when the image enters the visual tree, and ct is
            // passed along so the download can be cancelled.
            image.AttachedToVisualTree += async (a, b) =>
                await FillModelPhotoPreview(asset, image, id, version, generation, ct);
            return new Grid { Children = { image, zoom } };
        }
        /// <summary>
        /// Besides matching the captured revisions, the image must still have a visual root, so a
        /// detached cell is treated as stale.
        /// </summary>
        private bool ModelPreviewStillShown(Image image, string id, long version, long generation, CancellationToken ct) =>
            !ct.IsCancellationRequested && Active && garment == id && detailRevision == version
            && generatedRevision == generation && generatedTab == "MODEL_PHOTO" && !materialsActive
            && image.GetVisualRoot() != null;
        private Task<byte[]> DownloadModelThumbnail(string id, JsonElement asset, CancellationToken token) =>
            client.DownloadThumbnailAsync(id, Id(asset), token);
        private bool ModelPhotoToolsCurrent(string id, long version, long generation) =>
            ModelManagementHere(id, version) && generation == generatedRevision
            && modelPhotoTools?.GetVisualRoot() != null;
        private Task SelectModelPage()
        {
            // Archived products ignore select-all; otherwise the current page's ids are added to
            // the selection.
            if (Archived(product)) return Task.CompletedTask;
            foreach (string pageId in modelPageIds)
                selectedModelPhotos.Add(pageId);
            UpdateModelSelectionTools();
            return Task.CompletedTask;
        }
        private Task ClearModelSelection()
        {
            selectedModelPhotos.Clear();
            UpdateModelSelectionTools();
            return Task.CompletedTask;
        }
        private async Task SetModelCover(ModelMutationOwner current, JsonElement asset, bool selected)
        {
            // If the asset is no longer among the model photo assets, the operation is cancelled
            // before any request is sent.
            if (!ModelPhotoAssets(true).Any(x => Id(x) == Id(asset)))
                throw new OperationCanceledException();
            // The scroll offset is saved before awaiting so the reload can restore the position.
            Vector offset = workspaceResults?.Offset ?? default;
            await client.SetModelCoverAsync(current.Garment, Id(asset), current.Token, selected);
            CheckModelMutation(current);
            await ReloadModelCovers(current, offset);
            CheckModelMutation(current);
            status.Text = selected ? "已加入主图优先，可继续标记其他模特图。" : "已取消此图的主图优先标记。";
        }
        private async Task SetSelectedModelCovers(ModelMutationOwner current, string[] ids)
        {
            int done = 0, failed = 0;
            Vector offset = workspaceResults?.Offset ?? default;
            // Each id is tried in turn. Failures are counted rather than thrown, and cancellation
            // is rethrown.
            foreach (string assetId in ids)
            {
                CheckModelMutation(current);
                try
                {
                    await client.SetModelCoverAsync(current.Garment, assetId, current.Token, true);
                    CheckModelMutation(current);
                    done++;
                    // Only successful ids leave the selection, so failed ones stay checked for a
                    // retry.
                    selectedModelPhotos.Remove(assetId);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    // Re-checking inside the catch means a stale owner aborts the loop instead of
                    // being counted as a failure.
                    CheckModelMutation(current);
                    failed++;
                }
            }
            // Covers are reloaded once after all ids, not after each one.
            await ReloadModelCovers(current, offset);
            CheckModelMutation(current);
            status.Text = $"设为主图 {done} 张" + (failed > 0 ? $"，{failed} 张未完成，保留勾选可重试。" : "。");
        }
        private bool ModelHeaderCurrent(string id, long version, Grid? header) =>
            ModelManagementHere(id, version) && header == contentHeader && header?.GetVisualRoot() != null;
        private bool ModelTransferReady(string id, long version, Grid? header) =>
            ModelHeaderCurrent(id, version, header) && !modelManagementBusy;
        /// <summary>
        /// Returns a boxed tuple that compares by value, so a change in the session or either
        /// revision makes a later snapshot unequal.
        /// </summary>
        private object ModelTransferState() => (session, detailRevision, generatedRevision);
        /// <summary>
        /// Only the first chosen path is used.
        /// </summary>
        private Task ExportModelPhotosTo(IReadOnlyList<string> paths) => ExportModelPhotos(paths[0]);
        /// <summary>
        /// Closing is posted to the UI thread. The dialog is closed with Cancel only if it is still
        /// visible.
        /// </summary>
        private static Action CloseDialogLater(Window win) => () => Dispatcher.UIThread.Post(() =>
        {
            if (win.IsVisible)
                win.Close(AppDialogResult.Cancel);
        });
    }
}
