/*
 * Handles the garment library's material views. It opens a material's originals in a preview,
 * loads a larger material photo, runs the dialog that renames a material or uploads a new original
 * for it, and loads thumbnails only while they are on screen. It also opens and closes the model
 * photo tools drawer. Most async paths note materialRevision, a version and the garment id before
 * awaiting, then check them again afterwards, so results that arrive late are dropped. Decoded
 * bitmaps are added to thumbnailsOwned, and thumbnail loads wait on photoGate before reading.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private async void OpenMaterialOriginals(TappedEventArgs e, string id, string asset, string label, long materialVersion, Func<bool> current)
        {
            e.Handled = true;
            // A tap from a revision that has since been replaced, or made while materials are
            // hidden, is ignored.
            if (!Active || !materialsActive || materialRevision != materialVersion) return;
            // The tapped asset is prepended before Distinct, so it stays first: tapping a2 in a
            // package with completed a1 and a2 gives [a2, a1], and the preview opens at index 0 on
            // the tapped original.
            var assets = ((IEnumerable<JsonElement>)Entries(packages.FirstOrDefault(x => S(x, "package_id") == selectedPackage)))
                .Where(Completed)
                .Select(x => S(x, "asset_id"))
                .Prepend(asset)
                .Where(x => x.Length > 0)
                .Distinct()
                .ToArray();
            // Each entry fetches its original only when the preview asks for it, and all entries
            // share the tapped label.
            var entries = assets.Select(x => new ImagePreviewEntry(label, ct => OriginalById(id, x, ct))).ToArray();
            await owner.Safe(() => owner.ShowImagePreviewAsync(entries, 0, current, null));
        }

        private async Task LoadMaterialPhoto(ContentControl photo, string id, string asset, long detailVersion, long materialVersion)
        {
            try
            {
                var path = await OriginalById(id, asset, lifetime.Token);
                // This check runs again after the await because the view may have moved to another
                // garment while the file was fetched.
                CheckOwnership(id, detailVersion);
                if (!materialsActive || materialRevision != materialVersion) return;
                using var stream = File.OpenRead(path);
                // The photo is decoded at 520 pixels wide, twice the 260-pixel display width.
                var bitmap = Bitmap.DecodeToWidth(stream, 520, BitmapInterpolationMode.HighQuality);
                thumbnailsOwned.Add(bitmap);
                photo.Content = new Image { Source = bitmap, Width = 260, Height = 240, Stretch = Stretch.Uniform };
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The error is shown only if the same garment and revision are still on screen, so
                // a stale failure cannot replace newer content.
                if (Active && garment == id && materialRevision == materialVersion)
                    photo.Content = MainWindow.Text(ex.Message + " 点击原图重试。", 12, "#F0A894");
            }
        }

        private sealed class MaterialEditor(GarmentLibraryView view, string id, long version, string? file, bool replace, StackPanel panel, TextBox name, ComboBox category, JsonElement p, JsonElement? item, object marker)
        {
            public async Task RunAsync()
            {
                // SaveAsync runs as the dialog's save action. After the dialog ends, packages are
                // reloaded for this garment.
                await view.Dialog(replace ? "上传素材原图" : "修改素材", panel, "GarmentMaterialSave", "保存", SaveAsync);
                view.CheckOwnership(id, version);
                await view.LoadPackages(id);
            }

            public async Task PickAsync(ContentControl image, IReadOnlyList<string> paths)
            {
                // Single() throws unless the picker returns exactly one path.
                var picked = (await view.PickImages(paths)).Single();
                view.CheckOwnership(id, version);
                // The chosen file is stored only after the ownership check, so a picker result for
                // a garment that has since changed is discarded.
                file = picked;
                image.Content = view.owner.PhotoPreview(file, 600, 280, 260, true, false, false);
            }

            private async Task SaveAsync()
            {
                view.CheckOwnership(id, version);
                ValidateName(name.Text, 100);
                var kind = Categories[category.SelectedIndex];
                if (replace)
                {
                    // In replace mode the file is uploaded first. A MODEL category uploads as
                    // MODEL_PHOTO and any other as OUTFIT_ITEM, linked to the package's look and
                    // board.
                    var uploaded = await view.client.UploadLinkedAssetAsync(id, file, Guid.NewGuid().ToString(), kind == "MODEL" ? "MODEL_PHOTO" : "OUTFIT_ITEM", S(p, "look_id"), [S(p, "board_id")], view.lifetime.Token);
                    view.CheckOwnership(id, version);
                    var assetId = Id(uploaded);
                    // The asset id falls back to the response's asset_id field when Id returns an
                    // empty string.
                    if (assetId.Length == 0) assetId = S(uploaded, "asset_id");
                    var body = new { name = name.Text.Trim(), category = kind, asset_id = assetId };
                    // When an item exists it is updated with PATCH at items/{item_id}. Otherwise
                    // POST to items creates a new one that points at the uploaded asset.
                    await view.client.SendAsync(
                        item.HasValue ? HttpMethod.Patch : HttpMethod.Post,
                        view.PackageRoute(id, p) + "/items" + (item.HasValue ? "/" + E(S(item.Value, "item_id")) : ""),
                        JsonContent.Create(body),
                        view.lifetime.Token,
                        null);
                    view.CheckOwnership(id, version);
                }
                else
                {
                    // Without an upload, an existing item gets its name and category patched. With
                    // no item, the package itself is renamed.
                    await view.client.SendAsync(
                        HttpMethod.Patch,
                        view.PackageRoute(id, p) + (item.HasValue ? "/items/" + E(S(item.Value, "item_id")) : ""),
                        item.HasValue
                            ? JsonContent.Create(new { name = name.Text.Trim(), category = kind })
                            : JsonContent.Create(new { name = name.Text.Trim() }),
                        view.lifetime.Token,
                        null);
                }
                view.CheckOwnership(id, version);
                // The editor is released only after every request has succeeded, so a failed save
                // leaves it in place.
                view.ReleaseMaterialEditor(S(p, "package_id"), marker);
            }
        }

        /// <summary>
        /// A stale view or revision throws OperationCanceledException, so callers handle it the
        /// same way as a real cancellation.
        /// </summary>
        private void EnsureMaterialsCurrent(string id, long version, long materialVersion, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            CheckOwnership(id, version);
            if (!materialsActive || materialRevision != materialVersion) throw new OperationCanceledException(ct);
        }

        /// <summary>
        /// A null only accepts every completed entry. Otherwise the entry must also match that
        /// item_id.
        /// </summary>
        private static bool CompletedItem(JsonElement x, string? only) => Completed(x) && (only == null || S(x, "item_id") == only);

        /// <summary>
        /// Loads a thumbnail only while its Image is attached and inside the viewport, and drops
        /// the bitmap when the image scrolls out or detaches.
        /// </summary>
        private sealed class LazyThumbnail
        {
            private readonly GarmentLibraryView view;
            private readonly Image image;
            private readonly Func<bool> current;
            private readonly Func<CancellationToken, Task<string>> read;
            /// <summary>
            /// epoch is the ticket each load captures. Bumping it makes older in-flight loads fail
            /// IsCurrent.
            /// </summary>
            private int epoch;
            private CancellationTokenSource? pending;
            private bool attached;
            private bool visible;

            public LazyThumbnail(GarmentLibraryView view, Image image, Func<bool> current, Func<CancellationToken, Task<string>> read)
            {
                this.view = view;
                this.image = image;
                this.current = current;
                this.read = read;
                image.AttachedToVisualTree += OnAttached;
                image.DetachedFromVisualTree += OnDetached;
                image.EffectiveViewportChanged += OnViewportChanged;
            }

            private void Reset()
            {
                // Incrementing epoch first invalidates any load that is already past its
                // cancellation checks.
                epoch++;
                pending?.Cancel();
                pending = null;
                // A bitmap is disposed only if it was removed from thumbnailsOwned, meaning this
                // code added it.
                if (image.Source is Bitmap bitmap && view.thumbnailsOwned.Remove(bitmap)) bitmap.Dispose();
                image.Source = null;
            }

            private void TryLoad()
            {
                // At most one load runs at a time, and an image that already has a source is never
                // reloaded.
                if (!attached || !visible || !current() || pending is not null || image.Source is not null) return;
                // Linking to the view's lifetime means closing the view cancels every pending
                // thumbnail.
                var operation = CancellationTokenSource.CreateLinkedTokenSource(view.lifetime.Token);
                pending = operation;
                _ = LoadAsync(epoch, operation);
            }

            private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                attached = true;
                TryLoad();
            }

            private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                attached = false;
                visible = false;
                Reset();
            }

            private void OnViewportChanged(object? sender, EffectiveViewportChangedEventArgs args)
            {
                // EffectiveViewport is in the image's own coordinates, so it is tested against the
                // image's size placed at the origin. An empty viewport counts as hidden.
                var shown = image.IsEffectivelyVisible
                    && args.EffectiveViewport.Width > 0
                    && args.EffectiveViewport.Height > 0
                    && args.EffectiveViewport.Intersects(new Rect(image.Bounds.Size));
                // Only a change in visibility triggers a load or a Reset, not every viewport
                // event.
                if (visible == shown) return;
                visible = shown;
                if (visible) TryLoad();
                else Reset();
            }

            private async Task LoadAsync(int ticket, CancellationTokenSource operation)
            {
                var entered = false;
                Bitmap? bitmap = null;
                try
                {
                    // The photoGate semaphore caps how many thumbnail loads read and decode at
                    // once.
                    await view.photoGate.WaitAsync(operation.Token);
                    // entered records that the gate was acquired, so the finally block releases it
                    // only in that case.
                    entered = true;
                    if (!IsCurrent(ticket, operation)) return;
                    var path = await read(operation.Token);
                    // Each await is followed by a currency check, so a load that finishes after a
                    // scroll-away or a Reset never assigns a source.
                    if (!IsCurrent(ticket, operation) || path is null) return;
                    using var stream = File.OpenRead(path);
                    bitmap = Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality);
                    if (!IsCurrent(ticket, operation)) return;
                    view.thumbnailsOwned.Add(bitmap);
                    image.Source = bitmap;
                    ToolTip.SetTip(image, null);
                    // Clearing the local hands ownership to the image, so the finally block does
                    // not dispose the displayed bitmap.
                    bitmap = null;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A failure shows as a tooltip instead of replacing the image, and only while
                    // the load is still current.
                    if (IsCurrent(ticket, operation)) ToolTip.SetTip(image, "预览暂不可用，可刷新或点击原图重试：" + ex.Message);
                }
                finally
                {
                    bitmap?.Dispose();
                    if (entered) view.photoGate.Release();
                    // pending is cleared only if it still points to this operation, because a
                    // Reset or a newer TryLoad may have replaced it.
                    if (pending == operation) pending = null;
                    operation.Dispose();
                }
            }

            /// <summary>
            /// A load stays current only while the view is active, the caller's current() holds,
            /// the image is attached and visible, the epoch matches, the operation is not cancelled
            /// and the image is still in a visual root.
            /// </summary>
            private bool IsCurrent(int ticket, CancellationTokenSource operation) =>
                view.Active && current() && attached && visible && ticket == epoch && !operation.IsCancellationRequested && image.GetVisualRoot() is not null;
        }

        private Task CloseModelPhotoToolsFor(string id, long version, Border drawer)
        {
            CheckOwnership(id, version);
            // The drawer is closed only if it is still the open one. Focus goes back to the
            // trigger in either case.
            if (drawer == modelPhotoToolsDrawer) CloseModelPhotoTools();
            modelPhotoToolsTrigger?.Focus();
            return Task.CompletedTask;
        }

        private void ModelPhotoToolsKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape closes the tools and returns focus to the trigger, and the key is marked
            // handled.
            if (e.Key == Key.Escape)
            {
                CloseModelPhotoTools();
                modelPhotoToolsTrigger?.Focus();
                e.Handled = true;
            }
        }

        private Task OpenModelPhotoToolsFor(string id, long version, Border drawer, Button close)
        {
            CheckOwnership(id, version);
            // Opening is refused, by cancellation, unless the MODEL_PHOTO tab is showing,
            // materials are hidden and the drawer is still current.
            if (generatedTab != "MODEL_PHOTO" || materialsActive || drawer != modelPhotoToolsDrawer) throw new OperationCanceledException();
            // The generation drawer is closed first so the two drawers are never open together.
            CloseGenerationDrawer();
            modelPhotoToolsOpen = true;
            LayoutModelPhotoTools();
            // Focus moves to the close button so keyboard users land inside the drawer.
            close.Focus();
            return Task.CompletedTask;
        }
    }
}
