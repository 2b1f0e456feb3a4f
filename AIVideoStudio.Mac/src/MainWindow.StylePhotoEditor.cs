/*
 * Provides the photo-handling parts of the style library window: editing a style's photo set,
 * acting on one saved accessory item, and loading cover and preview images on demand. The style
 * editor keeps a set of photo ids marked for removal and a list of newly picked local files, and
 * the status text says these take effect on save. Accessory actions call the library client, then
 * update the view's cached item and style lists. Preview images load when attached to the visual
 * tree and release their bitmap on detach. Most steps call dialog.Check() both before and after
 * each await.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private sealed partial class StyleEditor
        {
            public Task<string> PhotoThumbnail(StyleLibraryPhoto photo, CancellationToken ct) => view.client.ThumbnailAsync(id, photo, ct);

            public Task<string> PhotoOriginal(StyleLibraryPhoto photo, CancellationToken ct) => view.client.PhotoAsync(id, photo, false, ct);

            /// <summary>
            /// Flips a photo between kept and marked-for-removal, dimming it and relabelling its
            /// button. It does nothing while saving or for ids in removedOnServer. The count
            /// subtracts removedOnServer.Count, so with 3 ids in removed and 1 in removedOnServer
            /// the message reports 2.
            /// </summary>
            public Task TogglePhotoRemoval(StyleLibraryPhoto photo, Image image)
            {
                dialog.Check();
                if (saving || removedOnServer.Contains(photo.PhotoId)) return Task.CompletedTask;
                if (removed.Remove(photo.PhotoId))
                {
                    image.Opacity = 1;
                    removeButtons[photo.PhotoId].Content = "移除此图";
                }
                else
                {
                    removed.Add(photo.PhotoId);
                    image.Opacity = 0.3;
                    removeButtons[photo.PhotoId].Content = "撤销移除";
                }
                dialog.Message.Text = $"待移除 {removed.Count - removedOnServer.Count} 张，保存后生效；已有成图与历史任务保留。";
                return Task.CompletedTask;
            }

            /// <summary>
            /// Uses injectedImages if given and skips the picker. Otherwise it uses the owner's
            /// StyleLibraryImagePicker delegate when set, falling back to the built-in picker.
            /// </summary>
            public async Task LoadAsync(IReadOnlyList<string>? injectedImages = null)
            {
                if (saving) return;
                dialog.Check();
                var images = injectedImages ?? await (view.owner.StyleLibraryImagePicker ?? view.owner.picker.PickImagesAsync)();
                dialog.Check();
                // Drops paths already in chosen, along with duplicates inside this selection.
                var opened = images.Where(p => !chosen.Any(c => c.Item2 == p)).Distinct().ToArray();
                var currentCount = current?.Photos.Count ?? 0;
                // The cap covers existing photos minus marked removals plus earlier picks plus
                // this batch. With 15 existing, 2 removed, 3 chosen and 5 new, the total is 21, so
                // the whole batch is rejected and nothing is added.
                if (currentCount - removed.Count + chosen.Count + opened.Length > 20) throw new InvalidOperationException("一个风格最多保存20张照片。");
                var decoded = new List<(string Path, Bitmap Bitmap)>();
                // Every file is decoded before any is added, so a failed read or decode leaves
                // chosen and previews untouched, and the finally block disposes the bitmaps
                // already decoded.
                try
                {
                    foreach (var path in opened)
                    {
                        dialog.Check();
                        using var input = File.OpenRead(path);
                        // Decodes to 180 px wide for a 90 px wide tile, keeping memory small while
                        // staying sharp.
                        decoded.Add((path, Bitmap.DecodeToWidth(input, 180, BitmapInterpolationMode.HighQuality)));
                    }
                    dialog.Check();
                    foreach (var (path, bitmap) in decoded)
                    {
                        // Each new file gets a fresh GUID as its key, paired with its path.
                        chosen.Add((Guid.NewGuid().ToString("D"), path));
                        var image = new Image { Width = 90, Height = 114, Stretch = Avalonia.Media.Stretch.Uniform, Source = bitmap };
                        AttachPreview(image, ImagePreviewEntry.Local(path));
                        // From here the dialog owns the bitmap. Clearing decoded below stops the
                        // finally block from disposing bitmaps that are now on screen.
                        dialog.Own(image, bitmap);
                        previews.Children.Add(image);
                    }
                    decoded.Clear();
                    dialog.Message.Text = $"已选择 {chosen.Count} 张新照片";
                }
                finally
                {
                    foreach (var decodedItem in decoded) decodedItem.Bitmap.Dispose();
                }
            }
        }

        private sealed partial class StyleLibraryAccessoryEditor
        {
            public StyleLibraryView view = null!;
            public OwnedForm dialog = null!;
            public StyleLibraryItem item = null!;
            public TextBox name = null!;
            public ComboBox target = null!;
            public (string, string)[] targets = null!;

            public Task<string> Thumbnail(CancellationToken ct) => view.client.AccessoryPhotoAsync(item, false, ct);

            public Task<string> Original(CancellationToken ct) => view.client.AccessoryPhotoAsync(item, false, ct);

            /// <summary>
            /// Each public action runs its private async body through dialog.Run.
            /// </summary>
            public Task Rename() => dialog.Run(RenameAsync);

            public Task Reuse() => dialog.Run(ReuseAsync);

            public Task Remove() => dialog.Run(RemoveAsync);

            private async Task RenameAsync()
            {
                dialog.Check();
                // A null name counts as empty. The name is trimmed before the 1 to 200 length
                // check.
                var text = name.Text?.Trim() ?? "";
                if (text.Length < 1 || text.Length > 200) throw new InvalidOperationException("名称须为1至200字。");
                var renamed = await view.client.RenameAccessoryAsync(item.ItemId, text, dialog.Cancellation.Token);
                dialog.Check();
                // Replaces the cached item by id with the server's copy, which moves it to the end
                // of the list.
                view.items.RemoveAll(i => i.ItemId == item.ItemId);
                view.items.Add(renamed);
                dialog.Message.Text = "名称已保存";
            }

            private async Task ReuseAsync()
            {
                dialog.Check();
                if (target.SelectedIndex < 0 || target.SelectedIndex >= targets.Length) throw new InvalidOperationException("请选择已有风格。");
                // Item1 of each targets entry is the style id. The index is checked against the
                // array above.
                var id = targets[target.SelectedIndex].Item1;
                // Confirms the style still exists in the view's cache before calling the server.
                if (!view.styles.Any(s => s.StyleId == id)) throw new InvalidOperationException("所选风格已不在当前库中，请重新打开窗口。");
                var style = await view.client.ReuseAccessoryAsync(item.ItemId, id, dialog.Cancellation.Token);
                dialog.Check();
                view.Update(style);
                dialog.Message.Text = "已复用，不触发分析或收费。";
            }

            /// <summary>
            /// After the server removal succeeds, drops the cached item and refreshes the counts
            /// label before closing the dialog and returning to the list.
            /// </summary>
            private async Task RemoveAsync()
            {
                dialog.Check();
                await view.client.RemoveAccessoryAsync(item.ItemId, dialog.Cancellation.Token);
                dialog.Check();
                view.items.RemoveAll(i => i.ItemId == item.ItemId);
                view.counts.Text = $"{view.styles.Count} 个风格 · {view.items.Count} 件搭配品";
                dialog.Window.Close();
                view.ShowList();
            }
        }

        private sealed class StyleLibraryPhotoThumbnail
        {
            public StyleLibraryView owner = null!;
            public PublicStyle style = null!;
            public string? displayedOriginal;
            public TextBlock loading = null!;
            public Image cover = null!;

            /// <summary>
            /// Returns the cached original path once a load has succeeded. Otherwise it starts a
            /// new load.
            /// </summary>
            public Task<string> Cover(CancellationToken ct) => displayedOriginal != null ? Task.FromResult(displayedOriginal) : Load(ct);

            public async Task<string> Load(CancellationToken ct)
            {
                string? original = null;
                try
                {
                    original = await owner.client.PublicCoverAsync(style, false, ct);
                    // Re-checks cancellation after the await so a cancelled request never caches
                    // its path.
                    ct.ThrowIfCancellationRequested();
                    displayedOriginal = original;
                    return original;
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    if (owner.Owns() && !ct.IsCancellationRequested) loading.Text = "封面暂不可用";
                    throw;
                }
            }

            /// <summary>
            /// Shows the loading text only while the cover has no image source.
            /// </summary>
            public void CoverPropertyChanged(object? _, AvaloniaPropertyChangedEventArgs args)
            {
                if (args.Property == Image.SourceProperty)
                    loading.IsVisible = cover.Source is null;
            }
        }
        private sealed partial class StyleLibraryPhotoPreview
        {
            public int generation;
            public CancellationTokenSource? pending;
            public Image target = null!;
            public Bitmap? bitmap;
            public HashSet<Bitmap>? ownedBitmaps;
            public StyleLibraryView owner = null!;
            public CancellationToken token;
            public Func<CancellationToken, Task<string>> path = null!;
            public bool original;
            public HashSet<Action>? ownedReleases;
            /// <summary>
            /// Increments generation, cancels any pending load, clears the image, and removes the
            /// bitmap from ownedBitmaps before disposing it. ownedBitmaps must be set whenever
            /// bitmap is.
            /// </summary>
            public void Clear()
            {
                generation++;
                pending?.Cancel();
                pending = null;
                target.Source = null;
                if (bitmap != null)
                {
                    ownedBitmaps!.Remove(bitmap);
                    bitmap.Dispose();
                    bitmap = null;
                }
            }

            /// <summary>
            /// True only while the owner still owns the view and this preview's token is not
            /// cancelled.
            /// </summary>
            public bool Active() => owner.Owns() && !token.IsCancellationRequested;

            /// <summary>
            /// Registers Clear in ownedReleases, then starts the load through the owner only if
            /// still owned and not cancelled. The lambda lets the run see later cancellation.
            /// </summary>
            public void AttachedToVisualTree(object? _, VisualTreeAttachmentEventArgs __)
            {
                ownedReleases!.Add(Clear);
                if (owner!.Owns() && !token.IsCancellationRequested) owner.Run(LoadAsync, () => token.IsCancellationRequested);
            }

            /// <summary>
            /// Detaching releases the bitmap and unregisters Clear, mirroring the attach handler.
            /// </summary>
            public void DetachedFromVisualTree(object? _, VisualTreeAttachmentEventArgs __)
            {
                Clear();
                ownedReleases!.Remove(Clear);
            }
            /// <summary>
            /// Removes the target image from the owner's enlargedImages.
            /// </summary>
            public void DetachViewerState(object? sender, VisualTreeAttachmentEventArgs args) => owner.enlargedImages.Remove(target);
        }
    }
}
