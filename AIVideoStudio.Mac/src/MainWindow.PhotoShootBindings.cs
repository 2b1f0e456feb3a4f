/*
 * Builds and keeps in sync the pieces of the photo-shoot and batch views: card panels, lazily
 * loaded thumbnails, the reconciliation dialog, the framing and angle panels, and the photo-finish
 * editor session. Each helper object holds references to the window, the composer view model and
 * its controls, and exposes handlers that the window hooks to collection, property, visual-tree,
 * viewport or tap events. Detach handlers undo those subscriptions. Several objects capture an
 * epoch, a generation and the PhotoBatchSession() tuple when they start. They compare these with
 * the window's current values, and stop or revoke work when they no longer match.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.App;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class PhotoBatchCardsBinding
    {
        public MainWindow owner = null!;
        public WrapPanel cards = null!;
        public ComposerViewModel c = null!;
        /// <summary>
        /// The delegate actually subscribed to PhotoBatchItems.CollectionChanged. OnCardsDetached
        /// removes this same instance, so it must be assigned the one that was added.
        /// </summary>
        public System.Collections.Specialized.NotifyCollectionChangedEventHandler changed = null!;

        /// <summary>
        /// Keeps cards.Children index-aligned with PhotoBatchItems. Add and Remove are patched in
        /// place; any other action, such as Reset, Replace or Move, rebuilds every card from the
        /// collection.
        /// </summary>
        internal void OnPhotoBatchItemsChanged(object a, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                // Advancing the index keeps the new items in order: two items added at index 3
                // become cards 3 and 4.
                var insertAt = e.NewStartingIndex;
                foreach (PhotoBatchSelection item in e.NewItems)
                {
                    cards.Children.Insert(insertAt, owner.PhotoBatchCard(item));
                    insertAt++;
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
            {
                // Each RemoveAt shifts later cards down, so removing at OldStartingIndex Count
                // times deletes the whole block. For example, two items removed from index 1
                // remove children 1 and 2.
                for (var index = 0; index < e.OldItems.Count; index++) cards.Children.RemoveAt(e.OldStartingIndex);
            }
            else { cards.Children.Clear(); foreach (var item in c.PhotoBatchItems) cards.Children.Add(owner.PhotoBatchCard(item)); }
        }

        internal void OnCardsDetached(object a, VisualTreeAttachmentEventArgs b)
        {
            // Unsubscribes once the panel leaves the visual tree, so the collection stops building
            // cards for a detached panel.
            c.PhotoBatchItems.CollectionChanged -= changed;
        }
    }
    /// <summary>
    /// Shows ReferenceBatchItems as check-box cards. Unlike the photo batch binding, it rebuilds
    /// all cards on every collection change.
    /// </summary>
    private sealed class ReferenceBatchBinding
    {
        public AIVideoStudio.App.ViewModels.ComposerViewModel c;

        public WrapPanel cards;

        public MainWindow owner;

        public System.Collections.Specialized.NotifyCollectionChangedEventHandler changed;

        public ReferenceBatchBinding()
        {
        }

        /// <summary>
        /// Selection changes go through the composer for every item, not through the check boxes.
        /// </summary>
        internal void SelectAll()
        {
            c.SelectAllReferenceBatch(true);
        }

        internal void SelectNone()
        {
            c.SelectAllReferenceBatch(false);
        }

        internal void Refresh()
        {
            // Clearing first means the children match the collection's order exactly after each
            // refresh.
            cards.Children.Clear();
            foreach (var item in c.ReferenceBatchItems)
            {
                // The name suffix is the current child count, so the cards are numbered 0, 1, 2…
                // in collection order.
                var check = new CheckBox
                {
                    Name = "ReferenceBatchItem" + cards.Children.Count,
                    IsChecked = item.IsSelected,
                    Content = Column(owner.PhotoBatchThumbnail(item.Path), Text(item.Name, 11, "#F2F3F5"))
                };
                // The two-way binding writes each toggle back to item.IsSelected; the IsChecked
                // initializer only sets the starting state.
                check.Bind(CheckBox.IsCheckedProperty, new Avalonia.Data.Binding("IsSelected") { Source = item, Mode = Avalonia.Data.BindingMode.TwoWay });
                cards.Children.Add(check);
            }
        }

        internal void OnItemsChanged(object a, System.Collections.Specialized.NotifyCollectionChangedEventArgs b)
        {
            // The action kind is ignored; every change rebuilds the full list.
            Refresh();
        }

        internal void OnDetached(object a, VisualTreeAttachmentEventArgs b)
        {
            c.ReferenceBatchItems.CollectionChanged -= changed;
        }
    }
    /// <summary>
    /// Loads one card's thumbnail only while its host is attached and inside the effective
    /// viewport, and releases the bitmap when it scrolls out or detaches.
    /// </summary>
    private sealed class PhotoBatchThumbnailLoader
    {
        /// <summary>
        /// Incremented by every Unload. A load captures the value when it starts and applies its
        /// result only if it still matches, so loads begun before an unload are thrown away.
        /// </summary>
        public long revision;

        /// <summary>
        /// Source for the load in flight; while it is non-null, TryLoad starts no second load.
        /// </summary>
        public System.Threading.CancellationTokenSource loading;

        public Image picture;

        public Bitmap bitmap;

        public MainWindow owner;

        public string path;

        public bool attached;

        public bool visible;

        public Border host;

        public System.Func<bool> previewOwnerCheck;

        public PhotoBatchThumbnailLoader()
        {
        }

        internal void Unload()
        {
            // Bumping the revision before cancelling makes a decode that finishes anyway fail the
            // version check on the UI thread.
            revision++;
            loading?.Cancel();
            loading = null;
            picture.Source = null;
            bitmap?.Dispose();
            bitmap = null;
        }

        /// <summary>
        /// Waits for the window-wide decode gate, decodes on the thread pool, then hops to the UI
        /// thread to install the bitmap. Cancellation is silent, other failures set a tooltip, and
        /// disposal of the source and any unused bitmap happens in finally.
        /// </summary>
        internal async System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationTokenSource operation, long version)
        {
            Bitmap? decoded = null;

            try
            {
                // The shared semaphore limits how many thumbnails decode at once. Waiting observes
                // the token, so a cancelled load leaves the queue without decoding.
                await owner.photoBatchThumbnailGate.WaitAsync(operation.Token).ConfigureAwait(false);

                try
                {
                    decoded = await Task.Run(() =>
                    {
                        operation.Token.ThrowIfCancellationRequested();
                        using var source = File.OpenRead(path);
                        // SKCodec reads only the header here, giving the dimensions before any
                        // full decode.
                        using var codec = SkiaSharp.SKCodec.Create(source) ?? throw new IOException("无法读取图片。");
                        var pixels = codec.Info;
                        // The cast to long keeps width × height from overflowing int: 50000 ×
                        // 50000 would exceed int's range. Images over 64,000,000 pixels are
                        // rejected.
                        if ((long)pixels.Width * pixels.Height > 64000000L) throw new IOException("图片尺寸超出预览范围。");
                        var edge = Math.Max(pixels.Width, pixels.Height);
                        // The longest edge is capped at 280 and never upscaled: 4000×3000 gets
                        // 280, while 200×100 keeps 200.
                        var target = Math.Min(280, edge);
                        // A second stream is opened because the codec has already read from the
                        // first one.
                        using var thumbnailStream = File.OpenRead(path);
                        // This branch is taken when the short edge would scale below one pixel.
                        // For 10000×20, the target is 280 and 20 × 280 / 10000 = 0.56, so the full
                        // image is decoded and scaled to 280×1, with each side clamped to at least
                        // 1.
                        if (Math.Min(pixels.Width, pixels.Height) * (double)target / edge < 1)
                        {
                            using var full = new Bitmap(thumbnailStream);
                            return full.CreateScaledBitmap(new PixelSize(Math.Max(1, (int)(pixels.Width * (double)target / edge)), Math.Max(1, (int)(pixels.Height * (double)target / edge))), BitmapInterpolationMode.HighQuality);
                        }
                        // Portrait images decode to the target height and the rest to the target
                        // width, so the longer edge ends up equal to target.
                        return pixels.Height > pixels.Width
                            ? Bitmap.DecodeToHeight(thumbnailStream, target, BitmapInterpolationMode.HighQuality)
                            : Bitmap.DecodeToWidth(thumbnailStream, target, BitmapInterpolationMode.HighQuality);
                    }, operation.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Released in finally, so the gate is freed on failure or cancellation as
                    // well, before the UI hop.
                    owner.photoBatchThumbnailGate.Release();
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The state is checked again on the UI thread because the card may have
                    // detached, scrolled away or started a newer revision during the decode.
                    if (!attached || !visible || revision != version || operation.IsCancellationRequested) return;
                    bitmap = decoded;
                    // Ownership moves to the bitmap field; nulling the local keeps finally from
                    // disposing the image now on screen.
                    decoded = null;
                    picture.Source = bitmap;
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    { if (attached && visible && revision == version) ToolTip.SetTip(host, "预览不可用，原图仍保留。"); });
            }
            finally
            {
                // Disposes a decoded bitmap that was never handed over, either because it was
                // stale or because the hop failed.
                decoded?.Dispose();

                await Dispatcher.UIThread.InvokeAsync(() =>
                { if (ReferenceEquals(loading, operation)) loading = null; });

                // LoadAsync owns disposal of the source; Unload only cancels it.
                operation.Dispose();
            }
        }

        internal void TryLoad()
        {
            // At most one load runs at a time, and there is no reload while a bitmap is shown. The
            // current revision is passed in as the version to match later.
            if (!attached || !visible || bitmap is not null || loading is not null) return;
            loading = new System.Threading.CancellationTokenSource();
            _ = LoadAsync(loading, revision);
        }

        internal void OnEffectiveViewportChanged(object a, EffectiveViewportChangedEventArgs e)
        {
            // The viewport is in the host's coordinates, so it is tested against the host's own
            // size at the origin. An empty viewport counts as hidden.
            var isVisible = e.EffectiveViewport.Width > 0 && e.EffectiveViewport.Height > 0
                && e.EffectiveViewport.Intersects(new Rect(host.Bounds.Size));
            // Only transitions act, so repeated viewport events during scrolling don't restart
            // loads.
            if (isVisible == visible) return;
            visible = isVisible;
            if (isVisible) TryLoad(); else Unload();
        }

        internal void OnAttached(object a, VisualTreeAttachmentEventArgs b)
        {
            attached = true;
            TryLoad();
        }

        internal void OnDetached(object a, VisualTreeAttachmentEventArgs b)
        {
            attached = false;
            // Resetting visible means a reattached card waits for the next viewport event before
            // it loads.
            visible = false;
            Unload();
        }

        internal void OnTapped(object a, TappedEventArgs e)
        {
            // Marked handled so the tap does not bubble to parent controls.
            e.Handled = true;
            if (!attached || owner.photoBatchWindowClosed) return;
            // Navigation targets are every path of every batch unit, flattened and de-duplicated.
            // The tapped path is what the preview opens first.
            var targets = owner.vm.Composer.PhotoBatchItems.SelectMany(item => item.Unit.Paths).Distinct().ToArray();
            // The owner check is created on the first tap and reused for every later preview.
            owner.OpenImagePreview(path, targets, null, previewOwnerCheck ?? (previewOwnerCheck = new System.Func<bool>(IsPreviewOwnerAlive)));
        }

        internal bool IsPreviewOwnerAlive()
        {
            // A preview stays tied to this card only while the card is attached and the batch
            // window is open.
            return attached && !owner.photoBatchWindowClosed;
        }
    }
    /// <summary>
    /// Each action awaits a view-model call, then Render copies the view model's current texts and
    /// records into the dialog.
    /// </summary>
    private sealed class ReconciliationDialogState
    {
        public MainWindow owner;

        public Window dialog;

        public TextBlock usageSummary;

        public TextBlock ledgerSummary;

        public TextBlock usagePage;

        public TextBlock ledgerPage;

        public StackPanel usage;

        public StackPanel ledger;

        public ReconciliationDialogState()
        {
        }

        internal async System.Threading.Tasks.Task ReloadAsync()
        {
            await owner.vm.ReloadReconciliationAsync();
            Render();
        }

        internal void Close()
        {
            // Null-safe because the dialog field may not be assigned yet.
            dialog?.Close();
        }

        internal void Render()
        {
            usageSummary.Text = owner.vm.UsageSummaryText;
            ledgerSummary.Text = owner.vm.LedgerSummaryText;
            usagePage.Text = owner.vm.UsagePageText;
            ledgerPage.Text = owner.vm.LedgerPageText;
            // Both lists are cleared and rebuilt from the view model's current records, so Render
            // must run after each awaited reload or page change.
            usage.Children.Clear();
            ledger.Children.Clear();
            foreach (var record in owner.vm.UsageRecords)
            {
                usage.Children.Add(new Border { Padding = new Thickness(10, 7), Background = Brush.Parse("#242831"), CornerRadius = new CornerRadius(8), Child = Text(record.ToString(), 12, "#F2F3F5") });
            }

            foreach (var entry in owner.vm.LedgerEntries)
            {
                // Each ledger row joins the time, source, change and balance-after display strings
                // with dots.
                ledger.Children.Add(new Border { Padding = new Thickness(10, 7), Background = Brush.Parse("#242831"), CornerRadius = new CornerRadius(8), Child = Text($"{entry.TimeDisplay} · {entry.SourceDisplay} · {entry.DeltaDisplay} · 余额 {entry.BalanceAfterDisplay}", 12, "#F2F3F5") });
            }
        }

        internal async System.Threading.Tasks.Task UsagePrevAsync()
        {
            await owner.vm.UsagePrevPageCommand.ExecuteAsync(null);
            Render();
        }

        internal async System.Threading.Tasks.Task UsageNextAsync()
        {
            await owner.vm.UsageNextPageCommand.ExecuteAsync(null);
            Render();
        }

        internal async System.Threading.Tasks.Task LedgerPrevAsync()
        {
            await owner.vm.LedgerPrevPageCommand.ExecuteAsync(null);
            Render();
        }

        internal async System.Threading.Tasks.Task LedgerNextAsync()
        {
            await owner.vm.LedgerNextPageCommand.ExecuteAsync(null);
            Render();
        }
    }
    /// <summary>
    /// Finds the outfit identity from the targets or from the references of one frozen contract
    /// snapshot.
    /// </summary>
    private sealed class PhotoContractOutfitLookup
    {
        public MainWindow.PhotoContractSnapshot frozen;

        public PhotoContractOutfitLookup()
        {
        }

        internal string TargetOutfitIdentity()
        {
            return ModelPhotoBatchSettings.FindOutfitIdentity(frozen.Targets);
        }

        internal string ReferenceOutfitIdentity()
        {
            return ModelPhotoBatchSettings.FindOutfitIdentity(frozen.References);
        }
    }
    private sealed class PhotographyPersonFace
    {
        public string photographyPerson;

        public PhotographyPersonFace()
        {
        }

        internal string FaceOnlyPerson()
        {
            // The face-only derivation caches under the app root's cache/photo-identity folder.
            // When the helper returns null, the full photography person path is used instead.
            return HeadCrop.DeriveFaceOnly(photographyPerson, Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "cache", "photo-identity"), Logger.Write) ?? photographyPerson;
        }
    }
    /// <summary>
    /// Ties one photo-shoot preparation to the cancellation source, session tuple and epoch
    /// captured when it began.
    /// </summary>
    private sealed class PhotoShootPreparationScope
    {
        public System.Threading.CancellationTokenSource operation;

        public MainWindow owner;

        public (string? ImahgePath, string corePath, string movementPath, int? selectedIndex) session;

        public long epoch;

        public AIVideoStudio.App.ViewModels.ComposerViewModel c;

        public AIVideoStudio.App.ViewModels.SubmissionFeedbackViewModel feedback;

        public PhotoShootPreparationScope()
        {
        }

        internal void ThrowIfStale()
        {
            operation.Token.ThrowIfCancellationRequested();
            // Besides explicit cancellation, the preparation is treated as cancelled when the
            // batch window has closed, the session tuple differs, or the epoch has moved.
            // Interlocked.Read reads the 64-bit epoch atomically.
            if (owner.photoBatchWindowClosed || session != MainWindow.PhotoBatchSession() || epoch != System.Threading.Interlocked.Read(ref owner.photoBatchSessionEpoch))
                throw new OperationCanceledException(operation.Token);
        }

        internal bool IsCurrentFeedback()
        {
            // When feedback is disabled, every scope counts as current; otherwise only the scope
            // whose feedback is first in the list counts.
            return !c.EnableSubmissionFeedback || c.SubmissionFeedbacks.FirstOrDefault() == feedback;
        }

        internal void Report(string text)
        {
            var note = new PhotoShootProgressNote { scope = this, text = text };
            // The note is posted, so Report returns at once and the note is applied later on the
            // UI thread.
            Dispatcher.UIThread.Post(note.Apply);
        }
    }
    private sealed class PhotoShootProgressNote
    {
        public string text;

        public MainWindow.PhotoShootPreparationScope scope;

        public PhotoShootProgressNote()
        {
        }

        internal void Apply()
        {
            // A note is dropped once its operation is cancelled or no longer registered in
            // photoShootPreparations.
            if (scope.operation.IsCancellationRequested || !scope.owner.photoShootPreparations.Contains(scope.operation)) return;
            // The user sees a fixed message; the reported text goes only to the log.
            scope.feedback.Message = "正在生成拍摄方案…";
            // The composer's stage is touched only by the current feedback, so older submissions
            // can't overwrite it.
            if (scope.IsCurrentFeedback()) scope.c.SubmissionStage = scope.feedback.Message;
            Logger.Write("Mac 拍摄合同：" + text);
        }
    }
    private sealed class ShootReferenceBuilder
    {
        public AIVideoStudio.Core.Models.PhotoStyleReference? style;

        public MainWindow.PhotoContractSnapshot frozen;

        public string outfitPerson;

        public System.Action<string> log;

        public ShootReferenceBuilder()
        {
        }

        internal ShootReferenceImage ToShootReference(string path, int i)
        {
            // The photo id comes from the style's i-th photo, or from the file name when there is
            // none. For "x/b.png" past the end of the list, the id is "b.png".
            var photoId = style?.Photos?.ElementAtOrDefault(i)?.PhotoId ?? System.IO.Path.GetFileName(path);
            var sha256 = FileFingerprint.Sha256(path);
            // Only a .png extension, in any case, gives image/png; every other extension is
            // labelled image/jpeg.
            var mediaType = System.IO.Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
            return new ShootReferenceImage(photoId, sha256, mediaType, path, style?.Photos?.ElementAtOrDefault(i)?.Summary, null, null);
        }

        internal string OutfitIdentity()
        {
            return ModelPhotoBatchSettings.FindOutfitIdentity((System.Collections.Generic.IReadOnlyList<string>)frozen.Targets);
        }

        internal string TargetOutfitIdentity()
        {
            return ModelPhotoBatchSettings.FindOutfitIdentity((System.Collections.Generic.IReadOnlyList<string>)frozen.Targets);
        }

        internal string FaceOnlyOutfitPerson()
        {
            // Same cache folder and null fallback as the photography face, but logging goes
            // through the supplied log action.
            return HeadCrop.DeriveFaceOnly(outfitPerson, Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "cache", "photo-identity"), log) ?? outfitPerson;
        }

        internal void LogScene(string message)
        {
            log("买家秀场景：" + message);
        }
    }
    private sealed class FramingWeightsPanel
    {
        public int[] weights;

        public AIVideoStudio.App.ViewModels.ComposerViewModel composer;

        public TextBlock summary;

        public FramingWeightsPanel()
        {
        }

        /// <summary>
        /// A total above 100 is reported as normalised on submit; otherwise the remainder follows
        /// the reference. For example, 30 + 40 gives 70 with 30 following. The plan summary is
        /// appended when it is not empty.
        /// </summary>
        internal void UpdateSummary()
        {
            var sum = composer.FramingWeights.Sum();
            summary.Text = sum > 100 ? $"合计 {sum}%，提交时会按比例归一。" : $"合计 {sum}%，其余 {100 - sum}% 跟随参考。";
            var detail = composer.ImageFramingPlanSummary;
            if (!string.IsNullOrEmpty(detail)) summary.Text += "\n" + detail;
        }

        internal void OnComposerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            UpdateSummary();
        }

        internal void OnAttached(object a, VisualTreeAttachmentEventArgs b)
        {
            // Removing before adding keeps repeated attaches from subscribing twice; the delegates
            // compare equal because they share a target and a method.
            composer.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnComposerPropertyChanged);
            composer.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnComposerPropertyChanged);
            UpdateSummary();
        }

        internal void OnDetached(object a, VisualTreeAttachmentEventArgs b)
        {
            composer.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnComposerPropertyChanged);
        }
    }
    private sealed class FramingWeightSlot
    {
        public int slot;

        public MainWindow.FramingWeightsPanel panel;

        public FramingWeightSlot()
        {
        }

        internal void SetWeight(int value)
        {
            // The whole array is pushed to the composer, not just the changed slot, and the
            // summary is then refreshed.
            panel.weights[slot] = value;
            panel.composer.SetFramingWeights(panel.weights);
            panel.UpdateSummary();
        }
    }
    private sealed class ShotAnglesPanel
    {
        public int[] angles;

        public AIVideoStudio.App.ViewModels.ComposerViewModel composer;

        public ComboBox height;

        public NumericUpDown[] inputs;

        public TextBlock total;

        public ShotAnglesPanel()
        {
        }

        internal void OnHeightChanged(object a, SelectionChangedEventArgs b)
        {
            if (height.SelectedIndex < 0) return;
            // Index 0 maps to eye, 2 to high and 3 to low; index 1 and any other index map to
            // varied. An index of -1 means no selection and is ignored.
            composer.PhotoShotHeight = height.SelectedIndex switch { 0 => "eye", 2 => "high", 3 => "low", _ => "varied" };
        }

        /// <summary>
        /// Updates the local array, the four inputs and the composer together, so the fields, the
        /// stored mix and the total agree.
        /// </summary>
        internal void ApplyPreset(int front, int threeQuarter, int profile, int lookBack, bool withWalk)
        {
            angles[0] = front;
            angles[1] = threeQuarter;
            angles[2] = profile;
            angles[3] = lookBack;
            inputs[0].Value = front;
            inputs[1].Value = threeQuarter;
            inputs[2].Value = profile;
            inputs[3].Value = lookBack;
            // The composer stores the normalised, serialised mix, while the inputs keep the raw
            // values.
            composer.PhotoShotMix = PhotoAngleMix.Normalize(front, threeQuarter, profile, lookBack).Serialize();
            composer.PhotoShotWalk = withWalk;
            UpdateTotal();
        }

        internal void PresetFront()
        {
            ApplyPreset(100, 0, 0, 0, false);
        }

        internal void PresetEven()
        {
            ApplyPreset(25, 25, 25, 25, false);
        }

        internal void PresetWalk()
        {
            ApplyPreset(20, 50, 20, 10, true);
        }

        internal void UpdateTotal()
        {
            var sum = angles.Sum();
            // A total of exactly 100, a total of 0 (handled automatically) and any other total
            // (scaled to 100 on submit) each get their own text.
            total.Text = sum == 100 ? "合计 100%" : sum == 0 ? "全是 0，会按自动处理" : $"合计 {sum}%，提交时按比例换算成 100%。";
        }
    }
    private sealed class ShotAngleSlot
    {
        public int slot;

        public MainWindow.ShotAnglesPanel panel;

        public ShotAngleSlot()
        {
        }

        internal void SetAngle(int value)
        {
            // Slots 0 to 3 are front, three-quarter, profile and look-back, in the order Normalize
            // takes them.
            panel.angles[slot] = value;
            panel.composer.PhotoShotMix = PhotoAngleMix.Normalize(panel.angles[0], panel.angles[1], panel.angles[2], panel.angles[3]).Serialize();
            panel.UpdateTotal();
        }
    }
    private sealed class TextCompanionsButton
    {
        public MainWindow owner;

        public AIVideoStudio.App.ViewModels.ComposerViewModel composer;

        public Button button;

        public TextCompanionsButton()
        {
        }

        internal System.Threading.Tasks.Task EditAsync()
        {
            return owner.EditPhotoTextCompanionsAsync(composer);
        }

        internal void UpdateButton()
        {
            // The summary is appended only when companion text exists; the tooltip shows the full
            // text, or a hint when there is none.
            button.Content = string.IsNullOrWhiteSpace(composer.PhotoTextCompanions) ? "文字搭配" : "文字搭配 · " + composer.PhotoTextCompanionsSummary;
            ToolTip.SetTip(button, string.IsNullOrWhiteSpace(composer.PhotoTextCompanions) ? "用文字补充希望加入的单品" : composer.PhotoTextCompanions);
        }

        internal void OnComposerPropertyChanged(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the two companion properties refresh the button; other composer changes are
            // ignored.
            if (e.PropertyName is nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.PhotoTextCompanions) or nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.PhotoTextCompanionsSummary)) UpdateButton();
        }
    }
    /// <summary>
    /// Tracks whether an open photo-finish editor still belongs to the view that opened it, and
    /// revokes the child editor once that link breaks.
    /// </summary>
    private sealed class PhotoFinishEditorSession
    {
        public bool revoked;

        public bool ownerClosed;

        public MainWindow owner;

        public Control header;

        public object originalPage;

        public long generation;

        public long epoch;

        public (string? ImahgePath, string corePath, string movementPath, int? selectedIndex) session;

        public bool settingsOwner;

        public JobTaskKind kind;

        public int mode;

        public PhotoFinishEditorWindow child;

        public PhotoFinishEditorSession()
        {
        }

        internal bool IsOwnerValid()
        {
            // Every condition must still hold: not revoked or closed, the window visible, the
            // header attached and visible, the same page content, and the same generation, epoch
            // and session. A settings owner must also still be on the settings route; otherwise
            // the task kind and capture mode must be unchanged.
            return !revoked && !ownerClosed && !owner.photoFinishOwnerClosing && !owner.photoBatchWindowClosed && owner.IsVisible && header.IsEffectivelyVisible && header.GetVisualRoot() is not null && ReferenceEquals(owner.page.Content, originalPage) && generation == System.Threading.Interlocked.Read(ref owner.creationOperationGeneration)
                && epoch == System.Threading.Interlocked.Read(ref owner.photoBatchSessionEpoch)
                && session == MainWindow.PhotoBatchSession()
                && (settingsOwner ? owner.route == "设置" : kind == owner.vm.Composer.TaskKind && mode == owner.vm.Composer.PhotoCaptureModeIndex);
        }

        internal void Revoke()
        {
            // Idempotent; the child is revoked once, on the UI thread, and only if it has been
            // set.
            if (revoked) return;
            revoked = true;
            Dispatcher.UIThread.Post(() => child?.Revoke());
        }

        internal void OnComposerPropertyChanged(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Settings-owned editors ignore composer changes; others are revoked when the task
            // kind or capture mode changes.
            if (!settingsOwner && (kind != owner.vm.Composer.TaskKind || mode != owner.vm.Composer.PhotoCaptureModeIndex)) Revoke();
        }

        internal void OnHeaderDetached(object a, VisualTreeAttachmentEventArgs e)
        {
            Revoke();
        }

        internal void CheckSession()
        {
            // Revokes when the batch epoch has moved or the session tuple no longer matches.
            if (epoch != System.Threading.Interlocked.Read(ref owner.photoBatchSessionEpoch) || session != MainWindow.PhotoBatchSession()) Revoke();
        }

        internal void OnOwnerClosed(object a, System.EventArgs e)
        {
            ownerClosed = true;
            Revoke();
        }

        internal Task<string?> PickImageAsync()
        {
            // Uses the window's injected picker when one is set; otherwise it picks through a
            // MacPicker tied to the child editor window.
            return (owner.CreationPhotoFinishPicker ?? new System.Func<Task<string?>>(new AIVideoStudio.Mac.Platform.MacPicker(child).PickImageAsync))();
        }
    }
}
