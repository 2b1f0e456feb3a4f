/*
 * Lets the user pick a photo style and then one or more of its backgrounds, in click order, for a
 * shoot. A style change bumps the revision counter, cancels outstanding requests, clears the
 * gallery and starts a metadata load. That load fetches public or private backgrounds, restores
 * remembered picks and builds tiles whose images load only while attached and on screen. Async
 * steps pass their captured revision to Current and drop their results when it no longer matches.
 * Refresh rebuilds the button state, summary and tile labels from picked; Stop tears everything
 * down and DisposeAsync waits for tracked work before disposing token sources.
 */
using Avalonia;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class PhotoStylePickerController : IAsyncDisposable
    {
        /// <summary>
        /// Recomputes every selection-dependent piece of UI from loading, selection and picked, so
        /// each mutation is followed by a call here. Accept is enabled only once loading has
        /// finished, a style is selected and at least one background is picked.
        /// </summary>
        private void Refresh()
        {
            accept.IsEnabled = !loading && selection is not null && picked.Count > 0;
            // Messages are chosen in priority order: loading, no backgrounds at all, nothing
            // picked, exactly one, then several rotated in click order.
            backgroundSummary.Text = loading ? "正在读取背景…"
                : rows.Count == 0 ? "没有可拍摄背景。请先到风格库提取背景，再回来选择。"
                : picked.Count == 0 ? "请选择至少一张背景。"
                : picked.Count == 1 ? "本次使用 1 张背景"
                : "本次 " + picked.Count + " 张背景，按点选顺序轮换";
            foreach (var (button, label, background) in rows.Values)
            {
                // Matching is by BackgroundId rather than by reference, and the 1-based rank is
                // shown, so the second background clicked is labelled as position 2.
                var position = picked.FindIndex(bg => bg.BackgroundId == background.BackgroundId);
                label.Text = (position < 0 ? "" : "第 " + (position + 1) + " 顺位 · ") + Kind(background);
                button.Classes.Set("selected", position >= 0);
            }
        }

        /// <summary>
        /// Legacy public styles return the selection unchanged, because their only background is
        /// the synthesized "public-active" entry. Otherwise picked[0] becomes the primary
        /// Background and the whole ordered list becomes Backgrounds. Cancellation stops the
        /// controller, and other errors appear in the status text.
        /// </summary>
        private void Accept()
        {
            try
            {
                Check();
                // Accept is re-checked here as well as through the button's enabled state.
                if (!accept.IsEnabled || selection is null) return;
                var chosen = legacyPublic
                    ? selection
                    : selection with { Background = picked[0], Backgrounds = picked.ToArray() };
                result = new PhotoStyleSnapshot(chosen);
                window.Close();
            }
            catch (OperationCanceledException) { Stop(); }
            catch (Exception error) { status.Text = error.Message; }
        }

        private void ChoiceChanged(object? _, SelectionChangedEventArgs _1)
        {
            // The revision is bumped before anything else, so any load still in flight finds its
            // ticket stale and leaves the UI alone.
            revision++;
            // A copy is iterated so the set can change while the requests are being cancelled.
            foreach (var request in requests.ToArray()) request.Cancel();
            metadata?.Cancel();
            ClearGallery();
            cover.Content = null;
            rows.Clear();
            picked.Clear();
            selection = null;
            legacyPublic = false;
            loading = true;
            status.Text = "";
            Refresh();
            // The state is reset before this check. If the picker is stopped or the index is out
            // of range, loading stays true and Accept stays disabled.
            if (stopped || choice.SelectedIndex < 0 || choice.SelectedIndex >= styles.Length) return;
            var item = styles[choice.SelectedIndex];
            sourceStyleName.Text = string.IsNullOrWhiteSpace(item.SourceStyleName) ? "" : "来源私有风格：" + item.SourceStyleName;
            sourceStyleName.IsVisible = !string.IsNullOrWhiteSpace(item.SourceStyleName);
            var ticket = revision;
            // The token is linked to browsing, so Stop's single browsing.Cancel also cancels this
            // load.
            var operation = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
            // The token is kept in metadata so the next style change or Stop can cancel it
            // directly.
            metadata = operation;
            requests.Add(operation);
            Track(LoadMetadataAsync());

            async Task LoadMetadataAsync()
            {
                try
                {
                    Check();
                    StyleShootSelection? selected;
                    IReadOnlyList<StyleBackground>? found = null;
                    if (item.Public is { } published)
                    {
                        selected = StyleShootSelection.Of(published);
                        this.selection = selected;
                        // Any failure other than cancellation counts as an empty list, which lets
                        // the legacy single-background fallback below take over.
                        try { found = await client.PublicBackgroundsAsync(published, operation.Token); }
                        catch (OperationCanceledException) { throw; }
                        catch { found = []; }
                        if (!Current(ticket)) return;
                        // A public style that lists no backgrounds but has one style-level
                        // Background gets a synthetic "public-active" entry. Background routes
                        // that entry to the style-level endpoint.
                        if (found.Count == 0 && published.Background is { } public_background)
                        {
                            legacyPublic = true;
                            found = [new StyleBackground(
                                "public-active", "", "",
                                public_background.Sha256, public_background.Mime,
                                public_background.Width, public_background.Height,
                                public_background.UpdatedAt, Active: true, Type: public_background.Type)];
                        }
                    }
                    else
                    {
                        var loaded = await client.GetAsync(item.Private!.StyleId, operation.Token);
                        Check();
                        if (!Current(ticket)) return;
                        // A style that is in the recycle bin becomes an error that the catch below
                        // shows in the status text.
                        if (loaded.DeletedAt > 0) throw new IOException("这个风格已移入回收站，请重新选择。");
                        selected = StyleShootSelection.Of(loaded);
                        this.selection = selected;
                        found = StyleBackgroundBatch.BackgroundsFor(loaded);
                    }
                    Check();
                    // Ticket and selection are re-checked after the awaits, because a newer style
                    // change may have replaced both.
                    if (!Current(ticket) || this.selection is null) return;
                    summary.Text = selected.Public?.Summary ?? selected.Private!.Summary;
                    // Entries with a blank hash are dropped, and only the first entry for each id
                    // is kept. Active backgrounds come first, newest first within each group; an
                    // active A and an inactive B, with a duplicate B, become [A, B].
                    var backgrounds = (found ?? [])
                        .Where(bg => !string.IsNullOrWhiteSpace(bg.Sha256))
                        .DistinctBy(bg => bg.BackgroundId)
                        .OrderByDescending(bg => bg.Active)
                        .ThenByDescending(bg => bg.CreatedAt)
                        .ToArray();
                    // Remembered picks are keyed by selection and kept across style changes. They
                    // are restored in their stored order, and ids that no longer exist are
                    // skipped.
                    if (remembered.TryGetValue(Key(this.selection), out var ids))
                        foreach (var id in ids)
                        {
                            var match = backgrounds.FirstOrDefault(bg => bg.BackgroundId == id);
                            if (match is not null) picked.Add(match);
                        }
                    // With nothing remembered, the first sorted background is picked, which is the
                    // active or newest one.
                    if (picked.Count == 0) { var first = backgrounds.FirstOrDefault(); if (first is not null) picked.Add(first); }
                    var coverImage = new Image { Name = "PhotoStyleCover", Stretch = Stretch.Uniform };
                    // The cover thumbnail loads lazily. The full-size preview stays available only
                    // while this revision is current and the window is visible.
                    AttachPreview(coverImage, token => Cover(selected, token, true), ticket);
                    cover.Content = coverImage;
                    owner.AttachImagePreview(coverImage, () => [new(selected.Name, token => Cover(selected, token, false))], () => Current(ticket) && window.IsVisible);
                    foreach (var background in backgrounds)
                    {
                        var image = new Image { Width = 84, Height = 112, Stretch = Stretch.Uniform };
                        var label = Text("", 10, "#F2F3F5"); label.MaxWidth = 100;
                        var thumb = Column(image, label); thumb.Spacing = 4;
                        // A click toggles membership. Adding appends, so click order becomes
                        // rotation order; removing shifts later picks up, so [A, B, C] minus B
                        // leaves C in second place. The new order is then remembered for this
                        // style.
                        var tile = ActionButton("", "PhotoStyleBackground-" + background.BackgroundId, () =>
                        {
                            // Tiles from a replaced style ignore clicks.
                            if (!Current(ticket)) return;
                            var position = picked.FindIndex(bg => bg.BackgroundId == background.BackgroundId);
                            if (position < 0) picked.Add(background);
                            else picked.RemoveAt(position);
                            remembered[Key(selected)] = picked.Select(bg => bg.BackgroundId).ToList();
                            Refresh();
                        });
                        tile.Content = thumb; tile.Width = 112; tile.Padding = new(4);
                        gallery.Children.Add(tile);
                        // Refresh uses rows, keyed by id, to update each tile's label and selected
                        // class.
                        rows[background.BackgroundId] = (tile, label, background);
                        AttachPreview(image, token => Background(selected, background, token, true), ticket);
                        // Only backgrounds whose Kind is the environment kind get a full-size
                        // preview.
                        if (Kind(background) == "环境") owner.AttachImagePreview(image, () => [new("环境背景", token => Background(selected, background, token, false))], () => Current(ticket) && window.IsVisible);
                    }
                    // Loading is cleared only after every tile exists, so Accept cannot be enabled
                    // on a half-built gallery.
                    loading = false;
                    Refresh();
                }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    if (Current(ticket))
                    {
                        // Errors are reported only while this load is still current; a stale
                        // failure stays silent.
                        selection = null; loading = false;
                        status.Text = "风格读取失败：" + error.Message; Refresh();
                    }
                }
                finally { requests.Remove(operation); if (metadata == operation) metadata = null; operation.Dispose(); }
            }
        }

        /// <summary>
        /// Private styles load by style id, using the thumbnail or full image as requested. The
        /// synthetic public entry goes to the style-level public endpoint, and every other public
        /// background goes to the per-background endpoint.
        /// </summary>
        private Task<string> Background(StyleShootSelection selected, StyleBackground background, CancellationToken token, bool thumbnail)
        {
            if (!selected.IsPublic) return thumbnail
                ? client.BackgroundThumbnailAsync(selected.StyleId, background, token)
                : client.BackgroundAsync(selected.StyleId, background, token);
            return background.BackgroundId == "public-active"
                ? client.PublicBackgroundAsync(selected.Public!, thumbnail, token)
                : client.PublicBackgroundAsync(selected.Public!, background, thumbnail, token);
        }

        /// <summary>
        /// Uses the first image that can be loaded. Public styles try the cover, then the style
        /// background, then fail. Private styles try the cover, then the background, then the first
        /// photo, then fail. Failures other than cancellation move on to the next source, and
        /// cancellation is rethrown.
        /// </summary>
        private async Task<string> Cover(StyleShootSelection selected, CancellationToken token, bool thumbnail = true)
        {
            if (selected.Public is { } published)
            {
                if (published.Cover is not null)
                    try { return await client.PublicCoverAsync(published, thumbnail, token); }
                    catch (OperationCanceledException) { throw; } catch { }
                if (published.Background is not null) return await client.PublicBackgroundAsync(published, thumbnail, token);
                throw new IOException("没有可展示的公共封面。");
            }
            var source = selected.Private!;
            if (source.Cover is { } cover) try
            {
                return thumbnail
                    ? await client.CoverThumbnailAsync(source.StyleId, cover, token)
                    : await client.CoverAsync(source.StyleId, cover, token);
            }
            catch (OperationCanceledException) { throw; } catch { }
            if (source.Background is { } background) try
            {
                return thumbnail
                    ? await client.BackgroundThumbnailAsync(source.StyleId, background, token)
                    : await client.BackgroundAsync(source.StyleId, background, token);
            }
            catch (OperationCanceledException) { throw; } catch { }
            if (source.Photos.Count == 0) throw new IOException("没有风格封面。");
            return await client.PhotoAsync(source.StyleId, source.Photos[0], true, token);
        }

        /// <summary>
        /// Loads an image only while it is attached and intersects the viewport, and releases its
        /// bitmap when either condition goes away, so off-screen tiles hold no bitmaps. The
        /// handlers are registered here and removed by the action added to detach, which
        /// ClearGallery runs.
        /// </summary>
        private void AttachPreview(Image image, Func<CancellationToken, Task<string>> load, int requestRevision)
        {
            var attached = false;
            var visible = false;
            var imageRevision = 0;
            CancellationTokenSource? pending = null;
            EventHandler<VisualTreeAttachmentEventArgs> onAttach = (_, _) => { attached = true; Reconcile(); };
            EventHandler<VisualTreeAttachmentEventArgs> onDetach = (_, _) => { attached = false; Reconcile(); };
            // The viewport is compared with the image's own bounds placed at the origin, in the
            // image's local coordinates.
            EventHandler<EffectiveViewportChangedEventArgs> onViewport = (_, e) => { visible = e.EffectiveViewport.Intersects(new Rect(image.Bounds.Size)); Reconcile(); };
            image.AttachedToVisualTree += onAttach;
            image.DetachedFromVisualTree += onDetach;
            image.EffectiveViewportChanged += onViewport;
            detach.Add(() =>
            {
                image.AttachedToVisualTree -= onAttach;
                image.DetachedFromVisualTree -= onDetach;
                image.EffectiveViewportChanged -= onViewport;
                Close();
            });

            void Reconcile()
            {
                if (stopped || !Current(requestRevision)) { Close(); return; }
                if (!attached || !visible) { Close(); return; }
                // An image that is already loading or already showing a bitmap needs no new
                // request.
                if (pending != null || image.Source != null) return;
                // The snapshot is compared again before display. Every Mask, whether it clears or
                // sets, increments imageRevision, so a load that started before a clear cannot
                // install its bitmap afterwards.
                var revision = imageRevision;
                var operation = pending = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token);
                requests.Add(operation);
                Track(LoadAsync());

                async Task LoadAsync()
                {
                    Bitmap? decoded = null;
                    try
                    {
                        var path = await load(operation.Token);
                        var info = new FileInfo(path);
                        // Files that are empty or larger than 64 MiB (67,108,864 bytes) are
                        // rejected before decoding.
                        if (info.Length <= 0 || info.Length > 64L * 1024 * 1024) throw new IOException("图片过大。");
                        using var stream = File.OpenRead(path);
                        if (!IsPngOrJpeg(stream)) throw new IOException("图片不是有效的 PNG 或 JPEG。");
                        // The stream is rewound, because the signature check consumed up to 8
                        // bytes.
                        stream.Position = 0;
                        decoded = Bitmap.DecodeToWidth(stream, 720, BitmapInterpolationMode.HighQuality);
                        if (decoded.PixelSize.Width <= 0 || decoded.PixelSize.Height <= 0)
                            throw new IOException("图片没有可显示像素。");
                        // Nulling decoded hands ownership to the UI callback, which either
                        // displays the bitmap or disposes it. That prevents the catch from
                        // disposing a bitmap that is on screen.
                        var mapped = decoded; decoded = null;
                        await OnUiAsync(() =>
                        {
                            // All conditions are re-checked on the UI thread, because any of them
                            // may have changed during the download or the decode.
                            if (!operation.IsCancellationRequested && Current(requestRevision) && imageRevision == revision
                                && owner.IsVisible && attached && visible) Mask(mapped);
                            else mapped.Dispose();
                        });
                    }
                    catch { decoded?.Dispose(); }
                    finally
                    {
                        // Cleanup runs on the UI thread. The reference check keeps a newer pending
                        // request from being cleared by an older one that finishes late.
                        await OnUiAsync(() =>
                        {
                            requests.Remove(operation);
                            if (object.ReferenceEquals(pending, operation)) pending = null;
                            operation.Dispose();
                        });
                    }
                }
            }

            // Disposes the bitmap currently shown, cancels any pending load and then installs the
            // new bitmap, if one is given.
            void Mask(Bitmap? bitmap)
            {
                imageRevision++;
                Dispose(); pending?.Cancel();
                if (bitmap is not null) image.Source = bitmap;
            }

            void Dispose()
            {
                var previous = image.Source as Bitmap;
                image.Source = null;
                previous?.Dispose();
            }

            void Close()
            {
                Mask(null);
            }
        }

        /// <summary>
        /// Detach actions run first, so handlers are removed and bitmaps disposed before the tiles
        /// leave the tree.
        /// </summary>
        private void ClearGallery()
        {
            foreach (var action in detach) action();
            detach.Clear();
            gallery.Children.Clear();
        }

        /// <summary>
        /// Repeated calls do nothing. The revision bump makes every outstanding callback stale, and
        /// cancelling browsing reaches every linked request.
        /// </summary>
        public void Stop()
        {
            if (stopped) return;
            stopped = true; revision++;
            browsing.Cancel(); metadata?.Cancel(); ClearGallery();
            owner.SizeChanged -= OwnerResized; choice.SelectionChanged -= ChoiceChanged;
            // Owned dialogs are closed before the picker window itself.
            foreach (var dialog in window.OwnedWindows.ToArray()) dialog.Close();
            if (window.IsVisible) window.Close();
        }

        public async ValueTask DisposeAsync()
        {
            // All teardown touches UI objects, so a call from another thread re-enters on the UI
            // thread.
            if (!Dispatcher.UIThread.CheckAccess()) { await Dispatcher.UIThread.InvokeAsync(async () => await DisposeAsync()); return; }
            // Looping covers work that was tracked while awaiting earlier tasks. The token sources
            // are disposed only after every tracked task has finished; the set is copied under its
            // lock, as finished loads leave it on a pool thread.
            Stop(); while (work.Count > 0) { Task[] pending; lock (work) pending = work.ToArray(); await Task.WhenAll(pending); }
            // Runs only after all tracked work has finished, so no load can touch these objects
            // afterwards.
            window.Closed -= Closed; window.Content = null; cover.Content = null;
            requests.Clear(); browsing.Dispose(); gate.Dispose();
        }

        private static Button ActionButton(string label, string name, Action action)
        {
            var button = new Button { Name = name, Content = label }; button.Click += (_, _) => action(); return button;
        }

        // A style reference is shown only when its first bytes carry the PNG or JPEG signature.
        private static bool IsPngOrJpeg(Stream stream)
        {
            Span<byte> head = stackalloc byte[8];
            // Returns the number of bytes read and does not throw for short files, so a truncated
            // file simply fails both checks.
            var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            return read >= 8 && head.SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                || read >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF;
        }

        // Runs the callback on the UI thread and completes when it has run there.
        private static async Task OnUiAsync(Action action) => await Dispatcher.UIThread.InvokeAsync(action);
    }
}
