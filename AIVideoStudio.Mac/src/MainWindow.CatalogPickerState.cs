/*
 * Supports the catalog image picker inside the main window with small helper objects, each holding
 * a back-reference to the picker controller. Before acting on async results they check the
 * controller's stopped flag, version counters and current request token, so late results from a
 * replaced or closed view are dropped. StyleSearch filters style rows; BulkInterestRelease cancels
 * and awaits a bulk operation. PickerThumbnail loads tile images only while a tile is attached and
 * on screen, caching files on disk and bitmaps per Image. BulkPickerState judges whether a bulk
 * selection is still current.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class CatalogImagePickerController : IAsyncDisposable
    {
        /// <summary>
        /// Snapshot of one style search, valid only while the controller still holds the same
        /// version and request it captured.
        /// </summary>
        private sealed class StyleSearch
        {
            public CatalogImagePickerController Controller = null!;
            public string Gid = null!;
            public int Epoch;
            public CancellationTokenSource Current = null!;
            public string Query = null!;

            public Task LoadStyles() => Controller.LoadStyles(Gid);

            /// <summary>
            /// Reference comparison means any newer search that replaced Controller.request makes
            /// this one stale, as does a version bump or a stop.
            /// </summary>
            public bool IsCurrent() =>
                !Controller.stopped && Epoch == Controller.version && ReferenceEquals(Controller.request, Current);

            /// <summary>
            /// Also rejects a request that was cancelled but not yet replaced on the controller.
            /// </summary>
            public bool IsActive() => IsCurrent() && !Current.IsCancellationRequested;

            public bool Matches(JsonElement row)
            {
                string archived = T(row, "archived");
                // Only "1", "true" and "True" count as archived, so a value such as "TRUE" is
                // treated as not archived.
                bool isArchived = archived == "1" || archived == "true" || archived == "True";
                // Substring match ignores case; an empty Query matches every non-archived row
                // because Contains("") is true.
                return !isArchived && T(row, "name").Contains(Query, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class BulkInterestRelease
        {
            public CatalogImagePickerController Controller = null!;
            public string Gid = null!;

            public void Cancel()
            {
                // CancelBulkInterest runs on the UI thread; from another thread it is posted, so
                // Cancel returns before the cancellation has happened.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Controller.CancelBulkInterest(Controller.operation, Gid);
                    return;
                }
                Dispatcher.UIThread.Post(CancelOnUiThread);
            }

            /// <summary>
            /// Reads Controller.operation when the posted callback runs, not when Cancel was
            /// called.
            /// </summary>
            private void CancelOnUiThread() => Controller.CancelBulkInterest(Controller.operation, Gid);

            /// <summary>
            /// Waits for the work and ignores any exception it ends with, including cancellation;
            /// the finally removes it from the controller's work set either way.
            /// </summary>
            public async Task WaitAsync()
            {
                try
                {
                    try { await Controller.operation.Work; }
                    catch { }
                }
                finally
                {
                    Controller.work.Remove(Controller.operation.Work);
                }
            }
        }

        /// <summary>
        /// Per-tile thumbnail state: Revision is bumped on every Clear so an in-flight load can
        /// tell its result is outdated, and Pending marks the load in progress.
        /// </summary>
        private sealed class PickerThumbnail
        {
            public CatalogImagePickerController Controller = null!;
            public JsonElement Row;
            public int Revision;
            public CancellationTokenSource? Pending;
            public Image Image = null!;
            public bool Attached;
            public bool Visible;
            public bool Board;

            public async void OnTapped(object? sender, TappedEventArgs e)
            {
                // Marks the tap handled so it does not bubble; OpenPreviewAsync catches its own
                // errors, which matters for an async void handler.
                e.Handled = true;
                await OpenPreviewAsync();
            }

            public async Task OpenPreviewAsync()
            {
                try
                {
                    Controller.Check();
                    int epoch = Controller.version;
                    // The preview pages through displayed boards with a record id; if this row is
                    // not among them it is shown alone at index 0.
                    JsonElement[] imageSkus = Controller.displayedBoards.Where(x => T(x, "record_id").Length > 0).ToArray();
                    int currentIndex = Array.FindIndex(imageSkus, IsSameRecord);
                    if (currentIndex < 0) { imageSkus = [Row]; currentIndex = 0; }
                    ImagePreviewEntry[] previews = imageSkus.Select(CreateEntry).ToArray();
                    // The validity callback captures the version at open time, so the preview can
                    // stop once the picker is stopped, browsing is cancelled, the version changes
                    // or the window hides.
                    await Controller.owner.ShowImagePreviewAsync(previews, currentIndex, () => !Controller.stopped
                        && !Controller.browsing.IsCancellationRequested
                        && Controller.version == epoch && Controller.window.IsVisible, Controller.window);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Cancellation stays silent; other failures are reported in the status text
                    // unless the picker has stopped.
                    if (!Controller.stopped) Controller.status.Text = "原图读取未完成：" + ex.Message;
                }
            }

            private bool IsSameRecord(JsonElement x) => T(x, "record_id") == T(Row, "record_id");

            private ImagePreviewEntry CreateEntry(JsonElement record) =>
                new(T(record, "garment_name") + " · " + CatalogProductSelection.Color(record), async token =>
                {
                    string id = T(record, "record_id");
                    // The id becomes a file name in the cache path, so it is validated first.
                    if (!SafeCatalogId(id)) throw new IOException("商品资料标识无效。");
                    JsonElement payload = CatalogProductSelection.Payload(record);
                    string path = Path.Combine(AppPaths.RootDirectory, "garment-cache", Controller.scope, "originals", id + ".image");
                    // The cached original is checked against the payload's sha256, and the
                    // delegate downloads it when needed.
                    await GarmentAssetCache.GetAsync(path, T(payload, "sha256"),
                        ct => Controller.client.DownloadAsync(T(record, "garment_id"), id, ct), token);
                    Controller.Check();
                    return path;
                });

            public void Clear()
            {
                // Bumping Revision makes any running LoadThumbnailAsync discard its bitmap; the
                // controller-owned bitmap is then removed and disposed.
                Revision++;
                Pending?.Cancel();
                Pending = null;
                Image.Source = null;
                if (Controller.previewBitmaps.Remove(Image, out Bitmap? bitmap))
                    bitmap.Dispose();
            }

            public void Load()
            {
                // Repeated visibility or attach events start no duplicate load while one is
                // pending or an image is already shown.
                if (!Attached || !Visible || Pending is not null || Image.Source is not null || Controller.stopped)
                    return;
                // Linked to the browsing token so ending browsing cancels every thumbnail load;
                // tracked in previewRequests until done.
                CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(Controller.browsing.Token);
                Pending = operation;
                Controller.previewRequests.Add(operation);
                int epoch = Revision;
                Controller.Run(() => LoadThumbnailAsync(operation, epoch));
            }

            public void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                Attached = true;
                Load();
            }

            public void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                Attached = false;
                Visible = false;
                Clear();
            }

            public void OnViewportChanged(object? sender, EffectiveViewportChangedEventArgs args)
            {
                // Visible means a non-empty effective viewport that overlaps the image's own
                // bounds; a zero width or height viewport counts as hidden. Only changes act.
                bool visible = args.EffectiveViewport.Width > 0 && args.EffectiveViewport.Height > 0
                    && args.EffectiveViewport.Intersects(new Rect(Image.Bounds.Size));
                if (Visible == visible) return;
                Visible = visible;
                if (Visible)
                {
                    Load();
                    return;
                }
                Clear();
            }

            private async Task LoadThumbnailAsync(CancellationTokenSource operation, int epoch)
            {
                bool locked = false;
                WriteableBitmap? scaled = null;
                try
                {
                    // The shared gate limits concurrent loads; locked records acquisition, since
                    // WaitAsync can throw on cancellation and must not be released then.
                    await Controller.previewGate.WaitAsync(operation.Token);
                    locked = true;
                    Controller.Check();
                    // The cache key hashes garment id, record id (boards only, otherwise empty)
                    // and updated_at joined by newlines, so a new updated_at gives a new file.
                    string id = T(Row, "garment_id"), revisionId = Board ? T(Row, "record_id") : "";
                    string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        id + "\n" + revisionId + "\n" + T(Row, "updated_at"))));
                    string preview = Path.Combine(AppPaths.RootDirectory, "catalog-picker", Controller.scope, "thumbs", key + ".jpg");
                    // A thumbnail file already on disk is reused without downloading again.
                    if (!File.Exists(preview)) {
                        byte[] bytes = await Controller.client.DownloadThumbnailAsync(id, Board ? revisionId : null, operation.Token);
                        await GarmentVideoOutput.WriteAsync(preview, bytes, operation.Token);
                    }
                    ImagePreview thumbnail = await ImagePreviewFactory.LoadAsync(preview, 320, operation.Token);
                    Controller.Check();
                    operation.Token.ThrowIfCancellationRequested();
                    if (!thumbnail.Succeeded) throw new InvalidOperationException(thumbnail.Message);
                    scaled = new WriteableBitmap(new PixelSize(thumbnail.Width, thumbnail.Height), new Vector(96, 96),
                        PixelFormat.Bgra8888, AlphaFormat.Unpremul);
                    using (var frame = scaled.Lock()) {
                        // Copies row by row because the locked frame's RowBytes may exceed
                        // width*4; for width 100, each source row is 400 bytes starting at y*400.
                        for (int y = 0; y < thumbnail.Height; y++)
                            System.Runtime.InteropServices.Marshal.Copy(thumbnail.Bgra8888, y * thumbnail.Width * 4, frame.Address + y * frame.RowBytes, thumbnail.Width * 4);
                    }
                    // Ownership passes to previewBitmaps only if this load is still wanted;
                    // otherwise scaled stays non-null and is disposed in finally.
                    if (Attached && Visible && epoch == Revision && !Controller.stopped && !operation.IsCancellationRequested) {
                        Controller.previewBitmaps[Image] = scaled;
                        Image.Source = scaled;
                        scaled = null;
                    }
                } catch (OperationCanceledException) {
                } catch {
                    // A tooltip is set only when this failure belongs to the tile's current
                    // revision.
                    if (!Controller.stopped && epoch == Revision)
                        ToolTip.SetTip(Image, "预览不可用，确认时仍会校验原图。");
                } finally {
                    if (locked) Controller.previewGate.Release();
                    scaled?.Dispose();
                    Controller.previewRequests.Remove(operation);
                    // Clear and a later Load may already have installed a newer operation, so
                    // Pending is cleared only if it is still this one.
                    if (ReferenceEquals(Pending, operation)) Pending = null;
                    operation.Dispose();
                }
            }
        }

        private sealed partial class BulkPickerState
        {
            public CatalogImagePickerController Controller = null!;
            public CancellationTokenSource Current = null!;
            public int ProductVersion;
            public int MaterialEpoch;
            public HashSet<string> Staged = null!;
            public HashSet<string> BulkCategories = null!;
            public TextBlock Summary = null!;
            public Button Add = null!;
            public bool Ready;
            public List<CheckBox> Checks = null!;
            public bool Closed;
            public Flyout Popup = null!;
            public TextBlock Hint = null!;

            /// <summary>
            /// The bulk state is stale once the controller's product version or selection epoch has
            /// moved on or another bulk request replaced it.
            /// </summary>
            public bool IsCurrent() =>
                !Controller.stopped && !Current.IsCancellationRequested
                && ReferenceEquals(Controller.bulkRequest, Current)
                && ProductVersion == Controller.version && MaterialEpoch == Controller.selectionEpoch;

            /// <summary>
            /// Flattens all cached material rows, filters them by the staged set and bulk
            /// categories, and keeps the first row for each image key.
            /// </summary>
            public IReadOnlyList<JsonElement> VisibleRows() =>
                CatalogSkuSelection.Visible(Controller.materialCache.Values.SelectMany(rows => rows), Staged, BulkCategories)
                    .DistinctBy(row => CatalogSkuSelection.ImageKey(row)).ToArray();
        }
    }
}
