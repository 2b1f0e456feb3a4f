/*
 * Nested helpers of the main window that hold the state and event handlers for the video composer.
 * They check whether a photo batch session is still current, switch the composer grid between
 * layouts by width, and cancel or reject a running video operation when the composer changes. They
 * also rebuild the video source thumbnails and product detail cards incrementally, and clear the
 * appearance image. Several of them snapshot the tuple from PhotoBatchSession() and the shared
 * photoBatchSessionEpoch when they are created, then compare both later to detect a stale session.
 * The epoch is always read with Interlocked.Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Data;
using System.Threading;
using AIVideoStudio.App.ViewModels;
using System.Collections.Specialized;
using Avalonia.Threading;
using System.ComponentModel;
using Avalonia.VisualTree;
using Avalonia;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Deferred enlargement of one batch item, bound to the session and epoch that were current
    /// when it was created.
    /// </summary>
    private sealed class PhotoBatchEnlargement
    {
        public MainWindow window;
        public (string?, string?, string?, int?) session;
        public long epoch;
        public PhotoBatchSelection item;

        internal async Task EnlargeIfCurrentAsync()
        {
            // Both the session tuple and the epoch must still match, so a call that arrives after
            // the session changed does nothing.
            if (session == PhotoBatchSession() && epoch == Interlocked.Read(ref window.photoBatchSessionEpoch))
                await window.EnlargeVideoBatchAsync(item);
        }
    }

    /// <summary>
    /// Closes a batch dialog once composer state it depends on changes or the session it was opened
    /// for is gone.
    /// </summary>
    private sealed class BatchDialogWatch
    {
        public Window dialog;
        public MainWindow window;
        public (string?, string?, string?, int?) session;
        public long epoch;

        internal void CloseDialog() => dialog.Close();

        internal void OnComposerChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these three composer properties close the dialog; other notifications are
            // ignored.
            if (e.PropertyName is "ReferenceVideoPath" or "Submitted" or "VideoReferenceRequired")
                dialog.Close();
        }

        internal void OnBatchModeChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVideoBatch" && !window.vm.Composer.IsVideoBatch)
                dialog.Close();
        }

        internal void CloseIfSessionChanged()
        {
            // Unlike the other handlers, this one queues the close on the UI thread instead of
            // closing inline.
            if (session != PhotoBatchSession() || epoch != Interlocked.Read(ref window.photoBatchSessionEpoch))
                Dispatcher.UIThread.Post(() => dialog.Close());
        }
    }

    private sealed class ComposerLayout
    {
        public Grid layout;
        public Grid actions;
        public StackPanel messages;
        public Grid fields;
        public StackPanel durationField;
        public StackPanel aspectField;

        /// <summary>
        /// At 1000 px or wider, actions sit right of row 0 and messages span both columns in row 1.
        /// Narrower widths stack everything in three rows. The field grid switches separately at
        /// 620 px. For example, 800 px gives the stacked layout with fields in the four-column
        /// 2*,*,*,* row, while 500 px also moves duration and aspect to a second row.
        /// </summary>
        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            var wide = e.NewSize.Width >= 1000d;
            layout.ColumnDefinitions = new ColumnDefinitions(wide ? "*,Auto" : "*");
            layout.RowDefinitions = new RowDefinitions(wide ? "Auto,Auto" : "Auto,Auto,Auto");
            Grid.SetColumn(actions, wide ? 1 : 0);
            Grid.SetRow(actions, wide ? 0 : 1);
            // Right alignment is set in both layouts; only the column, row and top margin change.
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = wide ? default : new Thickness(0, 8, 0, 0);
            Grid.SetRow(messages, wide ? 1 : 2);
            Grid.SetColumnSpan(messages, wide ? 2 : 1);
            var narrow = e.NewSize.Width < 620d;
            fields.ColumnDefinitions = new ColumnDefinitions(narrow ? "*,*" : "2*,*,*,*");
            fields.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
            Grid.SetColumn(durationField, narrow ? 0 : 2);
            Grid.SetRow(durationField, narrow ? 1 : 0);
            Grid.SetColumn(aspectField, narrow ? 1 : 3);
            Grid.SetRow(aspectField, narrow ? 1 : 0);
        }
    }

    /// <summary>
    /// Snapshots composer mode, capture index, compilation flag, session, epoch and creation
    /// generation when an operation starts, so later checks can tell whether its results still
    /// apply.
    /// </summary>
    private sealed class VideoOperationWatch
    {
        public CancellationTokenSource operation;
        public ComposerViewModel c;
        public int mode;
        public int capture;
        public bool compilation;
        public long epoch;
        public MainWindow window;
        public (string?, string?, string?, int?) session;
        public Control owner;
        public long generation;

        internal void Cancel()
        {
            // An ObjectDisposedException is swallowed, so a handler that fires after the token
            // source was disposed does not throw.
            try { operation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        internal void OnComposerChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any TaskKind change cancels. Other properties cancel only when one of the three
            // snapshot values now differs.
            if (e.PropertyName == "TaskKind" || c.VideoPresentationIndex != mode || c.VideoCaptureIndex != capture || c.IsCompilationMode != compilation)
                Cancel();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => Cancel();

        internal void CancelIfSessionChanged()
        {
            if (epoch != Interlocked.Read(ref window.photoBatchSessionEpoch) || session != PhotoBatchSession())
                Cancel();
        }

        internal bool IsCurrent()
        {
            // Any cancellation, closing window, locked input, non-video task, hidden or detached
            // owner, or changed mode makes the result stale.
            if (operation.IsCancellationRequested || window.photoBatchWindowClosed || window.photoPreviewClosing || c.IsComposerInputLocked || !c.IsVideoTask
                || !owner.IsEffectivelyVisible || owner.GetVisualRoot() == null
                || mode != c.VideoPresentationIndex || capture != c.VideoCaptureIndex || compilation != c.IsCompilationMode)
                return false;
            // A newer creation generation alone does not reject the result. It still passes if the
            // route is unchanged, the owner's root is this window and the session matches.
            if (generation != Interlocked.Read(ref window.creationOperationGeneration))
            {
                if (window.route != "拍视频" || (object?)owner.GetVisualRoot() != window) return false;
                if (session != PhotoBatchSession()) return false;
            }
            // Whatever the generation, the epoch and session must both still match.
            return epoch == Interlocked.Read(ref window.photoBatchSessionEpoch) && session == PhotoBatchSession();
        }
    }

    /// <summary>
    /// Cards are keyed by (path, occurrence), so a path listed twice gets two cards, and each card
    /// is reused across renders.
    /// </summary>
    private sealed class VideoSourcesEditor
    {
        public MainWindow window;
        public Control owner;
        public ComposerViewModel c;
        public bool initialized;
        public string? rendered;
        public Grid main;
        public Dictionary<(string, int), Grid> cards;
        public int ordinal;
        public Button plus;
        public StackPanel tiles;
        public bool queued;
        public bool detached;
        public PropertyChangedEventHandler changed;
        public TextBlock hint;
        public Button clear;
        public Dictionary<LocalImageItem, Control> detailCards;
        public int detailOrdinal;
        public StackPanel detailTiles;
        public NotifyCollectionChangedEventHandler collection;
        public PropertyChangedEventHandler detailsChanged;

        internal Task ChooseImagesAsync() => window.VideoChooseImagesAsync(owner, false);

        internal void RenderSources()
        {
            var sources = c.VideoSources.ToArray();
            var previewPath = c.VideoSourcePreviewPath;
            // The main preview is rebuilt only on the first render or when the preview path
            // changes; the thumbnail strip is updated on every call.
            if (!initialized || rendered != previewPath)
            {
                initialized = true;
                rendered = previewPath;
                main.Children.Clear();
                if (previewPath != null)
                {
                    // The path is captured at build time, so the remove button deletes the source
                    // shown, not a later one.
                    var path = previewPath;
                    var preview = window.PhotoPreview(path, 1200, null, null, true, false, false);
                    if (preview is Border border)
                    {
                        border.Background = Brushes.Transparent;
                        border.MaxWidth = 320;
                        border.HorizontalAlignment = HorizontalAlignment.Center;
                    }
                    main.Children.Add(preview);
                    var remove = window.Button("×", () => { if (!c.IsComposerInputLocked) c.RemoveVideoSource(path); });
                    remove.Name = "VideoClothingMainRemove";
                    Overlay(remove, 22);
                    main.Children.Add(remove);
                }
                else
                {
                    var add = window.Button("添加搭配 / 其他商品", ChooseImagesAsync);
                    add.Name = "VideoClothingEmptyAdd";
                    add.Background = Brushes.Transparent;
                    add.HorizontalAlignment = HorizontalAlignment.Stretch;
                    add.VerticalAlignment = VerticalAlignment.Stretch;
                    main.Children.Add(add);
                }
            }
            var controls = new List<Control>();
            // Occurrences count per path. For sources A, B, A the keys are (A,0), (B,0) and (A,1).
            var occurrences = new Dictionary<string, int>();
            var keys = new HashSet<(string, int)>();
            foreach (var source in sources)
            {
                var path = source.Path;
                var occurrence = occurrences.GetValueOrDefault(path);
                occurrences[path] = occurrence + 1;
                var key = (path, occurrence);
                keys.Add(key);
                if (!cards.TryGetValue(key, out var card))
                {
                    card = new Grid { Width = 56, Height = 60, DataContext = path };
                    // The index is looked up when clicked, by taking the occurrence-th entry with
                    // this path, so selection and moves follow reordering.
                    int IndexOf() => c.VideoSources.Where(x => x.Path == path).ElementAt(occurrence).Index;
                    var select = window.Button("", () => c.SelectVideoSource(IndexOf()));
                    // The ordinal advances only when the remove button is named, so both buttons
                    // of one card share a number.
                    select.Name = "SelectVideoSource" + ordinal;
                    select.Width = 56;
                    select.Height = 60;
                    select.Padding = new Thickness(2);
                    select.Margin = default;
                    select.CornerRadius = new CornerRadius(6);
                    select.Content = window.PhotoPreview(path, 320, 50, 56, true, false, false);
                    var forward = new MenuItem { Header = "向前移动" };
                    // -1 moves the source one place earlier and +1 one place later; both are
                    // ignored while input is locked.
                    forward.Click += (_, _) => { if (!c.IsComposerInputLocked) c.MoveVideoSource(IndexOf(), -1); };
                    var backward = new MenuItem { Header = "向后移动" };
                    backward.Click += (_, _) => { if (!c.IsComposerInputLocked) c.MoveVideoSource(IndexOf(), 1); };
                    select.ContextMenu = new ContextMenu { ItemsSource = new[] { forward, backward } };
                    card.Children.Add(select);
                    var remove = window.Button("×", () => { if (!c.IsComposerInputLocked) c.RemoveVideoSource(path); });
                    remove.Name = "RemoveClothingReference" + ordinal++;
                    Overlay(remove, 18);
                    card.Children.Add(remove);
                    cards.Add(key, card);
                }
                // Child 0 is always the select button because it was added first; its border is
                // refreshed on every pass so reused cards show the current selection.
                var tile = (Button)card.Children[0];
                tile.BorderThickness = new Thickness(source.IsSelected ? 2 : 0);
                tile.BorderBrush = Brush.Parse("#B39C8DF6");
                controls.Add(card);
            }
            // Cached cards whose key no longer appears are dropped. ToArray avoids modifying the
            // dictionary while enumerating it.
            foreach (var stale in cards.Keys.Where(key => !keys.Contains(key)).ToArray())
                cards.Remove(stale);
            // The plus button always comes after every source card.
            controls.Add(plus);
            Synchronize(tiles, controls);
        }

        internal void ScheduleRender()
        {
            // The queued flag coalesces many change notifications into one posted render. Nothing
            // is queued once the editor is detached.
            if (queued | detached) return;
            queued = true;
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before rendering, so changes raised during the render can
                // queue another pass.
                queued = false;
                if (!detached) RenderSources();
            });
        }

        internal void OnComposerChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "VideoSources" or "VideoSourcePreviewPath")
                ScheduleRender();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Setting detached stops any render already posted from running.
            detached = true;
            c.PropertyChanged -= changed;
        }

        internal void ClearDetails()
        {
            // Clearing works only in single mode with input unlocked.
            if (!c.IsComposerInputLocked && c.IsVideoSingle)
                c.ClearProductImages();
        }

        internal void RenderDetails()
        {
            hint.Text = c.IsVideoSingle ? "可拖入图片" : "仅单套使用";
            // Clearing is enabled only in single mode while input is unlocked.
            clear.IsEnabled = c.IsVideoSingle && !c.IsComposerInputLocked;
            var items = c.ProductImages.ToArray();
            var controls = new List<Control>();
            foreach (var item in items)
            {
                // Detail cards are keyed by the item itself, with no occurrence counting.
                if (!detailCards.TryGetValue(item, out var card))
                {
                    var grid = new Grid { Width = 108, Height = 136, DataContext = item.Path };
                    grid.Children.Add(window.PhotoPreview(item.Path, 320, 108, 136, true, false, false));
                    var remove = window.Button("×", () =>
                    {
                        if (!c.IsComposerInputLocked && c.IsVideoSingle) c.RemoveProductImage(item);
                    });
                    remove.Name = "VideoDetailRemove" + detailOrdinal++;
                    Overlay(remove, 20);
                    // Enabling follows IsVideoSingle through a binding, and the click handler
                    // still rechecks the lock and the mode.
                    remove.Bind(InputElement.IsEnabledProperty, new Binding("IsVideoSingle") { Source = c });
                    grid.Children.Add(remove);
                    card = grid;
                    detailCards.Add(item, card);
                }
                controls.Add(card);
            }
            foreach (var stale in detailCards.Keys.Where(x => !items.Contains(x)).ToArray())
                detailCards.Remove(stale);
            Synchronize(detailTiles, controls);
        }

        /// <summary>
        /// Rerenders synchronously on every collection change instead of going through a queued
        /// pass.
        /// </summary>
        internal void OnDetailsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RenderDetails();

        internal void OnDetailsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "IsVideoSingle" or "IsComposerInputLocked")
                RenderDetails();
        }

        internal void OnDetailsDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Both handlers are removed from the composer when the detail panel leaves the tree.
            c.ProductImages.CollectionChanged -= collection;
            c.PropertyChanged -= detailsChanged;
        }
    }

    private sealed partial class AppearancePicker
    {
        public long revision;
        public CancellationTokenSource? active;
        public ComposerViewModel c;
        public MainWindow window;
        public Control owner;
        public TextBlock heading;
        public StackPanel single;
        public StackPanel multiple;
        public StackPanel actions;
        public Button clear;
        public TextBlock errors;
        public TextBlock note;
        public TextBlock multipleNote;
        public bool initialized;
        public string? previewPath;
        public ContentControl imageHost;
        public Dictionary<(string, int), StackPanel> cards;
        public int ordinal;
        public StackPanel cardsPanel;
        public Button libraryButton;
        public Button upload;
        public bool queued;
        public bool detached;
        public int currentMode;

        /// <summary>
        /// Bumping the revision and cancelling the active token lets in-flight identity choices see
        /// that they were superseded.
        /// </summary>
        internal void Invalidate()
        {
            revision++;
            active?.Cancel();
        }

        internal Task ChooseFromLibraryAsync() => ChooseIdentityAsync(true, null);

        internal Task ChooseFileAsync() => ChooseIdentityAsync(false, null);

        /// <summary>
        /// Only the first dropped path is used, so the list must hold at least one entry.
        /// </summary>
        internal Task UseDroppedAsync(IReadOnlyList<string> paths) => ChooseIdentityAsync(false, paths[0]);

        internal void ShowNotification(string message)
        {
            window.notification.Text = message;
        }

        internal bool CanChange() => !c.IsComposerInputLocked && c.VideoUsesSpecifiedModel;

        internal void ClearAppearance()
        {
            // Does nothing unless the specified model is in use and input is unlocked.
            if (!c.VideoUsesSpecifiedModel || c.IsComposerInputLocked) return;
            Invalidate();
            // Both library identity fields are reset before the image is cleared.
            window.libraryIdentityPath = window.libraryIdentitySession = null;
            c.ClearAppearanceImage();
        }
    }
}
