/*
 * Builds photo-mode reference strips, each a large main preview above a row of thumbnail tiles
 * ending in an add button, kept in step with the composer's style-reference images or image tiles.
 * PhotoReferenceStrip reads entries from the composer and reuses tile controls keyed by (item,
 * path) across rebuilds. It also merges collection and property notifications into one rebuild
 * posted to the UI thread. PhotoPreviewLoader decodes a downscaled bitmap off the UI thread under
 * the window's shared preview gate, and shows it only if its revision and attachment state still
 * match. PhotoOperationGuard and ReferenceBatchSubmission compare a captured generation, epoch and
 * session with the window's current values, cancelling or aborting work once any of them has moved
 * on.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the state captured when a photo operation began; its event handlers and checks cancel
    /// or veto that operation once the window, composer or owning control no longer match it.
    /// </summary>
    private sealed class PhotoOperationGuard
    {
        public CancellationTokenSource operation;
        public long epoch;
        public MainWindow window;
        public (string, string, string, int?) session;
        public ComposerViewModel composer;
        public Control owner;
        public long generation;
        public JobTaskKind kind;
        public int mode;
        /// <summary>
        /// Optional extra condition for CanApply; when null, `canApply?.Invoke() != false`
        /// evaluates to true, so it passes.
        /// </summary>
        public Func<bool> canApply;

        internal void Cancel()
        {
            // Swallows ObjectDisposedException so late property-change or detach events can still
            // call Cancel after the token source has been disposed.
            try { operation.Cancel(); } catch (ObjectDisposedException) { }
        }

        internal void OnComposerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a task-kind or capture-mode change cancels; other composer property changes
            // leave the operation running.
            if (e.PropertyName is nameof(ComposerViewModel.TaskKind) or nameof(ComposerViewModel.PhotoCaptureModeIndex))
            {
                Cancel();
            }
        }

        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            Cancel();
        }

        internal void CancelIfSessionChanged()
        {
            // Returns early only when the epoch and all four session components still match; a
            // changed epoch cancels even if the session tuple is identical.
            if (epoch == Interlocked.Read(ref window.photoBatchSessionEpoch))
            {
                var current = session;
                var present = PhotoBatchSession();
                if (current.Item1 == present.Item1
                    && current.Item2 == present.Item2
                    && current.Item3 == present.Item3
                    && current.Item4 == present.Item4)
                {
                    return;
                }
            }

            Cancel();
        }

        internal bool CanApply()
        {
            // Every condition must hold for the result to be applied; the tuple `==` compares
            // element by element, and a pending cancellation, hidden or detached owner, or locked
            // composer each veto it.
            return !operation.IsCancellationRequested
                && !window.photoPreviewClosing
                && !window.photoBatchWindowClosed
                && !composer.IsComposerInputLocked
                && owner.IsEffectivelyVisible
                && owner.GetVisualRoot() != null
                && generation == Interlocked.Read(ref window.creationOperationGeneration)
                && epoch == Interlocked.Read(ref window.photoBatchSessionEpoch)
                && session == PhotoBatchSession()
                && kind == composer.TaskKind
                && mode == composer.PhotoCaptureModeIndex
                && canApply?.Invoke() != false;
        }
    }
    /// <summary>
    /// A thumbnail strip backed by one of two composer collections, chosen by reference:
    /// style-reference images by preview path, or image tiles without the add-tile slot.
    /// </summary>
    private sealed class PhotoReferenceStrip
    {
        public bool reference;
        public ComposerViewModel composer;
        public string selected;
        public string rendered;
        public Grid main;
        public MainWindow window;
        /// <summary>
        /// Maps each (item, path) entry to its tile Grid so rebuilds reuse existing controls, and
        /// their loaded previews, instead of recreating them.
        /// </summary>
        public Dictionary<(object, string), Control> keyed;
        /// <summary>
        /// Only ever increases, so each new tile gets a name suffix not used by any earlier tile,
        /// even after removals.
        /// </summary>
        public int ordinal;
        public Control plus;
        public Func<Task> choose;
        public StackPanel tiles;
        /// <summary>
        /// True while a rebuild is posted but not yet run; detached is set once on detach and stops
        /// any further rebuilds.
        /// </summary>
        public bool queued;
        public bool detached;
        public System.Collections.Specialized.NotifyCollectionChangedEventHandler collection;
        public System.ComponentModel.PropertyChangedEventHandler changed;

        internal (object Item, string Path)[] Entries()
        {
            // Builds a fresh array on every call, so callers work on a snapshot rather than the
            // live collection.
            return reference
                ? [.. composer.StyleReferenceImages.Select(item => ((object)item, item.PreviewPath))]
                : [.. composer.ImageTiles.Where(slot => !slot.ShowsAddTile).Select(slot => ((object)slot, slot.Path))];
        }

        internal void Remove(object item)
        {
            // The primary check must come before the general slot check, since a primary slot is
            // also an ExtraImageSlot.
            if (item is LocalImageItem styleReference) { composer.RemoveStyleReferenceImage(styleReference); return; }
            if (item is ExtraImageSlot primary && primary.IsPrimary) { composer.RemovePrimaryImage(); return; }
            if (item is ExtraImageSlot slot) { composer.RemoveImageSlot(slot); }
        }

        internal void RenderMain()
        {
            var entries = Entries();
            var paths = entries.Select(entry => entry.Path).ToArray();
            // When the selected path is gone, selection falls back to the first entry; with no
            // entries it becomes null.
            if (selected is null || !paths.Contains(selected))
            {
                selected = paths.FirstOrDefault();
            }

            // Skips redrawing when the same path is already shown; the child count check forces
            // the first draw, e.g. both values null with an empty grid still renders the hint.
            if (rendered == selected && main.Children.Count > 0)
            {
                return;
            }

            rendered = selected;
            main.Children.Clear();
            if (selected is null)
            {
                var hint = MainWindow.Text(reference ? "添加摄影参考图" : "添加服装 / 穿搭照片", 12, "#F2F3F5");
                hint.HorizontalAlignment = HorizontalAlignment.Center;
                hint.VerticalAlignment = VerticalAlignment.Center;
                main.Children.Add(hint);
                return;
            }

            // Copied into a local so the remove button keeps acting on this path after selected
            // moves on.
            var path = selected;
            var preview = window.PhotoPreview(path, 1200, fillParent: true);
            if (preview is Border mainCard)
            {
                mainCard.MaxWidth = 320;
                mainCard.HorizontalAlignment = HorizontalAlignment.Center;
            }
            main.Children.Add(preview);
            var remove = window.Button("×", () =>
            {
                // Looks the path up at click time, so it removes whichever entry now holds that
                // path; when none matches, FirstOrDefault yields a default tuple with a null Item
                // and nothing is removed.
                var item = Entries().FirstOrDefault(entry => entry.Path == path).Item;
                if (item is not null)
                {
                    Remove(item);
                }
            });
            remove.Name = reference ? "PhotoReferenceMainRemove" : "PhotoClothingMainRemove";
            remove.HorizontalAlignment = HorizontalAlignment.Right;
            remove.VerticalAlignment = VerticalAlignment.Top;
            remove.Width = 22;
            remove.Height = 22;
            remove.MinWidth = 16;
            remove.MinHeight = 16;
            remove.Padding = new Thickness();
            remove.Margin = new Thickness(4);
            main.Children.Add(remove);
        }

        internal void Rebuild()
        {
            // Taken once so every comparison in this pass works on the same entries.
            var entries = Entries();
            RenderMain();
            var desired = new List<Control>();
            foreach (var entry in entries)
            {
                var path = entry.Path;
                // A new entry reuses the tile of a stale key with the same path, e.g. when the
                // composer replaces an item object for the same file; `Item1: not null` rejects
                // the default tuple returned when nothing matches.
                if (!keyed.ContainsKey(entry)
                    && keyed.Keys.FirstOrDefault(key =>
                            key.Item2 == path && !entries.Contains(key)) is { Item1: not null } preserved)
                {
                    var control = keyed[preserved];
                    keyed.Remove(preserved);
                    keyed.Add(entry, control);
                }

                if (!keyed.TryGetValue(entry, out var tile))
                {
                    var number = ordinal++;
                    var panel = new Grid { Width = reference ? 60 : 56, Height = reference ? 66 : 60, DataContext = path };
                    var select = window.Button("", () =>
                    {
                        selected = path;
                        RenderMain();
                    });
                    select.Padding = new Thickness(0);
                    select.Margin = new Thickness(0);
                    select.Name = (reference ? "SelectPhotographyReference" : "SelectClothingReference") + number;
                    select.Content = window.PhotoPreview(path, 320, reference ? 48 : 50, reference ? 60 : 56, true);
                    panel.Children.Add(select);
                    var remove = window.Button("×", () =>
                    {
                        // Finds the key by panel at click time, because the preservation step
                        // above may have moved this tile to a different key.
                        var item = keyed.FirstOrDefault(pair => pair.Value == panel).Key.Item1;
                        if (item is not null)
                        {
                            Remove(item);
                        }
                    });
                    remove.Name = (reference ? "RemovePhotographyReference" : "RemoveClothingReference") + number;
                    remove.MinWidth = 36;
                    remove.MinHeight = 36;
                    remove.Padding = new Thickness();
                    remove.Width = 36;
                    remove.Height = 36;
                    remove.Margin = new Thickness();
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    panel.Children.Add(remove);
                    tile = panel;
                    keyed.Add(entry, tile);
                }

                desired.Add(tile);
            }

            // Drops keys no longer present; their controls leave the panel below because they are
            // not in desired.
            foreach (var orphan in keyed.Keys.Where(key => !entries.Contains(key)).ToArray())
            {
                keyed.Remove(orphan);
            }

            // The add button is created once and always placed after the tiles.
            if (plus is null)
            {
                plus = window.Button("+", choose);
                plus.Name = reference ? "PhotoReferenceAddTile" : "PhotoClothingAddTile";
                plus.Width = reference ? 60 : 56;
                plus.Height = 60;
            }
            desired.Add(plus);
            // Walks backward so removing a child does not shift the indices still to be visited.
            for (var index = tiles.Children.Count - 1; index >= 0; index--)
            {
                if (!desired.Contains(tiles.Children[index]))
                {
                    tiles.Children.RemoveAt(index);
                }
            }

            // Reorders in place by moving each out-of-position control to its index, e.g. children
            // [A, B, +] with desired [B, A, +]: index 0 moves B to the front, giving [B, A, +],
            // and indices 1 and 2 already match.
            for (var index = 0; index < desired.Count; index++)
            {
                if (index >= tiles.Children.Count || !ReferenceEquals(tiles.Children[index], desired[index]))
                {
                    tiles.Children.Remove(desired[index]);
                    tiles.Children.Insert(index, desired[index]);
                }
            }
        }

        internal void QueueRebuild()
        {
            // Merges bursts of notifications: however many arrive before the posted callback runs,
            // only one rebuild happens.
            if (queued || detached)
            {
                return;
            }

            queued = true;
            Dispatcher.UIThread.Post(() =>
            {
                // Cleared before rebuilding so notifications raised during Rebuild queue another
                // pass.
                queued = false;
                if (!detached)
                {
                    Rebuild();
                }
            });
        }

        internal void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            QueueRebuild();
        }

        internal void OnComposerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these composer properties can change the strip's entries; any other property
            // change is ignored.
            if (e.PropertyName is nameof(ComposerViewModel.StyleReferenceImagePaths)
                or nameof(ComposerViewModel.ImageCount)
                or nameof(ComposerViewModel.ImageTiles)
                or nameof(ComposerViewModel.VideoSources))
            {
                QueueRebuild();
            }
        }

        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs args)
        {
            // Unsubscribes with the stored delegate instances, which must be the ones originally
            // subscribed for removal to take effect.
            detached = true;
            composer.ImageTiles.CollectionChanged -= collection;
            composer.StyleReferenceImages.CollectionChanged -= collection;
            composer.PropertyChanged -= changed;
        }
    }
    /// <summary>
    /// Removes whichever current strip entry has the captured path, matching the main preview's
    /// remove action.
    /// </summary>
    private sealed class StripMainRemoval
    {
        public string path;
        public MainWindow.PhotoReferenceStrip strip;

        internal void RemoveMatching()
        {
            var item = strip.Entries().FirstOrDefault(entry => entry.Path == path).Item;
            if (item is not null)
            {
                strip.Remove(item);
            }
        }

        internal bool Matches((object Item, string Path) entry)
        {
            return entry.Path == path;
        }
    }
    private sealed class StripRebuild
    {
        public (object Item, string Path)[] entries;
        public MainWindow.PhotoReferenceStrip strip;

        /// <summary>
        /// A key is stale when it is not in the entries snapshot taken for the rebuild.
        /// </summary>
        internal bool IsStale((object, string) key)
        {
            return !entries.Contains(key);
        }
    }
    private sealed class StripTile
    {
        public string path;
        public MainWindow.StripRebuild rebuild;

        /// <summary>
        /// Matches a key for reuse: same path, but no longer a current entry.
        /// </summary>
        internal bool IsPreservedMatch((object, string) key)
        {
            return key.Item2 == path && !rebuild.entries.Contains(key);
        }

        internal void Select()
        {
            rebuild.strip.selected = path;
            rebuild.strip.RenderMain();
        }
    }
    private sealed class StripTileRemoval
    {
        public Grid panel;
        public MainWindow.StripTile tile;

        /// <summary>
        /// Locates the tile's key by its panel; an unmatched panel yields a null item and removes
        /// nothing.
        /// </summary>
        internal void RemoveTile()
        {
            var item = tile.rebuild.strip.keyed.FirstOrDefault(pair => pair.Value == panel).Key.Item1;
            if (item is not null)
            {
                tile.rebuild.strip.Remove(item);
            }
        }

        internal bool Matches(KeyValuePair<(object, string), Control> pair)
        {
            return ReferenceEquals(pair.Value, panel);
        }
    }
    /// <summary>
    /// Loads one preview thumbnail lazily, only while attached and visible or eager, and discards
    /// results that arrive after a reset.
    /// </summary>
    private sealed class PhotoPreviewLoader
    {
        /// <summary>
        /// Incremented by every Reset; a load applies its bitmap only if the revision it started
        /// with is unchanged.
        /// </summary>
        public long revision;
        public CancellationTokenSource request;
        public Image picture;
        public Bitmap bitmap;
        public TextBlock error;
        public MainWindow window;
        public string path;
        /// <summary>
        /// Upper limit in pixels for the longer side of the decoded bitmap.
        /// </summary>
        public int bound;
        public bool attached;
        public bool visible;
        /// <summary>
        /// When set, the preview loads as if visible whatever the viewport reports.
        /// </summary>
        public bool eager;
        public Border host;

        internal void Reset()
        {
            // Bumping the revision invalidates any load still in flight before its token is
            // cancelled and the current bitmap disposed.
            revision++;
            request?.Cancel();
            request = null;
            picture.Source = null;
            bitmap?.Dispose();
            bitmap = null;
            error.IsVisible = false;
        }

        internal async Task LoadAsync(CancellationTokenSource operation, long version)
        {
            Bitmap decoded = null;
            try
            {
                // The shared gate limits concurrent decodes; the wait can be cancelled, and
                // Release runs only after the gate was actually entered.
                await window.photoPreviewGate.WaitAsync(operation.Token).ConfigureAwait(false);
                try
                {
                    decoded = await Task.Run(() =>
                    {
                        operation.Token.ThrowIfCancellationRequested();
                        // The first stream is read by SKCodec for dimensions only; a second stream
                        // does the actual decode.
                        using var input = File.OpenRead(path);
                        using var codec = SKCodec.Create(input) ?? throw new IOException("无法读取图片。");
                        var info = codec.Info;
                        // Rejects images with an empty side or more than 64,000,000 pixels, e.g.
                        // 8000×8001 gives 64,008,000.
                        if (info.Width < 1 || info.Height < 1 || (long)info.Width * info.Height > 64000000)
                        {
                            throw new IOException("图片尺寸超出预览范围。");
                        }

                        var longer = Math.Max(info.Width, info.Height);
                        // Never larger than the longer side, so small images are not upscaled;
                        // e.g. 4000×3000 with bound 1200 gives target 1200.
                        var target = Math.Min(bound, longer);
                        using var second = File.OpenRead(path);
                        // When the shorter side would scale below one pixel, e.g. 10000×5 at
                        // target 320 gives 5×320/10000 = 0.16, the full image is decoded and
                        // scaled with each side clamped to at least 1, giving 320×1.
                        if ((double)Math.Min(info.Width, info.Height) * target / longer < 1)
                        {
                            using var original = new Bitmap(second);
                            return original.CreateScaledBitmap(new PixelSize(
                                Math.Max(1, (int)((double)info.Width * target / longer)),
                                Math.Max(1, (int)((double)info.Height * target / longer))), BitmapInterpolationMode.HighQuality);
                        }

                        // Decodes along the longer dimension so that side lands exactly on target.
                        return info.Height > info.Width
                            ? Bitmap.DecodeToHeight(second, target, BitmapInterpolationMode.HighQuality)
                            : Bitmap.DecodeToWidth(second, target, BitmapInterpolationMode.HighQuality);
                    }, operation.Token).ConfigureAwait(false);
                }
                finally
                {
                    window.photoPreviewGate.Release();
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A stale result is dropped here; decoded stays set and is disposed in the
                    // finally block.
                    if (!attached || (!visible && !eager) || revision != version || operation.IsCancellationRequested)
                    {
                        return;
                    }

                    bitmap = decoded;
                    // Ownership passes to the field; clearing the local keeps the finally block
                    // from disposing the displayed bitmap.
                    decoded = null;
                    picture.Source = bitmap;
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The error text appears only while this load is still current, attached and
                    // visible.
                    if (attached && visible && revision == version && !operation.IsCancellationRequested)
                    {
                        error.IsVisible = true;
                    }
                });
            }
            finally
            {
                decoded?.Dispose();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Clears request only if it still refers to this load, since a later Start may
                    // have replaced it.
                    if (ReferenceEquals(request, operation))
                    {
                        request = null;
                    }
                });
                // Each load owns its token source and disposes it once finished.
                operation.Dispose();
            }
        }

        internal void Start()
        {
            // Starts at most one load at a time and none while a bitmap is already shown or the
            // preview window is closing.
            if (!attached || (!visible && !eager) || request != null || bitmap != null
                || window.photoBatchWindowClosed || window.photoPreviewClosing)
            {
                return;
            }

            // Lets the window stop this preview through the shared Reset list.
            window.photoPreviewStops.Add(Reset);
            request = new CancellationTokenSource();
            var task = LoadAsync(request, revision);
            window.photoPreviewWork.Add(task);
            TrackAsync(task);
        }

        /// <summary>
        /// Keeps photoPreviewWork listing only unfinished loads, removing the task whether it
        /// completes, fails or is cancelled.
        /// </summary>
        internal async Task TrackAsync(Task task)
        {
            try { await task; }
            finally { window.photoPreviewWork.Remove(task); }
        }

        internal void OnViewportChanged(object sender, EffectiveViewportChangedEventArgs e)
        {
            // Visible when the effective viewport is non-empty and overlaps the host's own bounds
            // in local coordinates.
            var visibleNow = e.EffectiveViewport.Width > 0 && e.EffectiveViewport.Height > 0
                && e.EffectiveViewport.Intersects(new Rect(host.Bounds.Size));
            if (visible == visibleNow)
            {
                return;
            }

            visible = visibleNow;
            if (visibleNow)
            {
                Start();
            }
            else
            {
                Reset();
            }
        }

        internal void OnAttached(object sender, VisualTreeAttachmentEventArgs args)
        {
            attached = true;
            // Eager previews count as visible at once; others need non-zero bounds and effective
            // visibility.
            visible = eager || (host.Bounds.Width > 0 && host.Bounds.Height > 0 && host.IsEffectivelyVisible);
            window.photoPreviewStops.Add(Reset);
            window.photoPreviewStarts.Add(Start);
            Start();
            if (eager)
            {
                // A second Start at Loaded priority; it returns early if the first call already
                // began a load.
                Dispatcher.UIThread.Post(Start, DispatcherPriority.Loaded);
            }
        }

        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs args)
        {
            // Detaching unregisters both callbacks and resets, cancelling any load and releasing
            // the bitmap.
            attached = visible = false;
            window.photoPreviewStops.Remove(Reset);
            window.photoPreviewStarts.Remove(Start);
            Reset();
        }

        internal bool CanOpen()
        {
            // Also passed to OpenImagePreview as a predicate so the opened preview can re-check
            // the host.
            return host.GetVisualRoot() != null && host.IsEffectivelyVisible && host.IsEffectivelyEnabled;
        }

        internal void Open()
        {
            if (CanOpen())
            {
                window.OpenImagePreview(path, null, TopLevel.GetTopLevel(host) as Window, CanOpen);
            }
        }

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            Open(); e.Handled = true;
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Opens only for Return or Space pressed without modifiers.
            if (e.KeyModifiers == KeyModifiers.None && e.Key is Key.Return or Key.Space)
            {
                Open(); e.Handled = true;
            }
        }
    }
    /// <summary>
    /// Shared state for submitting a batch of reference-image jobs, with checks that abort it once
    /// the page or session changes.
    /// </summary>
    private sealed class ReferenceBatchSubmission
    {
        public MainWindow window;
        public long generation;
        public long epoch;
        public (string, string, string, int?) session;
        public object originalPage;
        public List<MainWindow.ReferenceBatchJob> jobs;
        public ComposerViewModel composer;
        public CancellationTokenSource operation;
        public int submitted;
        public int failures;
        public PhotoBatchSelection[] selections;

        internal void EnsureCurrent()
        {
            // Throws OperationCanceledException when the batch window closed, the generation,
            // epoch or session changed, or the page content was replaced.
            if (window.photoBatchWindowClosed
                || generation != Interlocked.Read(ref window.creationOperationGeneration)
                || epoch != Interlocked.Read(ref window.photoBatchSessionEpoch)
                || session != PhotoBatchSession()
                || !ReferenceEquals(window.page.Content, originalPage))
                throw new OperationCanceledException("页面或账号已切换，未提交的参考图批量已保留。");
        }

        internal void ReportPreparing(int current, int totalJobs)
        {
            composer.SubmissionStage = $"正在准备 {current}/{totalJobs} 个参考图任务…";
        }

        internal void ReportCompleted(int completed, int totalJobs)
        {
            composer.AdvanceSubmissionProgress(completed);
        }

        internal void ReportFailure(int index, Exception ex)
        {
            // Counts the failure and logs it; the error is shown on the selection only if the
            // job's unit index falls within the selections array.
            failures++;
            Logger.Write("参考图批量准备失败：" + ex.Message);
            if (jobs[index].UnitIndex < selections.Length)
            {
                selections[jobs[index].UnitIndex].SetError(ex.Message);
            }
        }
    }
}
