/*
 * Runs the photo creation form: image pickers feed a composer view model, and controls are kept in
 * step with that view model and with the viewport size. Each picker runs inside
 * RunCreationOperationAsync, which gives it a token that is cancelled when the task kind or
 * capture mode changes, the form detaches, settings move the batch session, or the photo screen's
 * lifetime ends. Pickers capture the operation generation, batch session epoch and session before
 * their dialog opens. They apply a result only if ShouldCompleteCreationPickerOperation still
 * passes afterwards. The handlers rebuild product detail tiles, the outfit list, the identity
 * preview and the responsive layout, and OnFormDetached removes the form-level subscriptions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class PhotoCreationForm
    {
        public ComposerViewModel c = null!;
        public MainWindow owner = null!;
        public Grid form = null!;
        /// <summary>
        /// Maps each product image item to its tile, so RefreshDetailTiles can reuse a tile instead
        /// of rebuilding its preview.
        /// </summary>
        public Dictionary<LocalImageItem, Control> detailCards = null!;
        /// <summary>
        /// Grows by one for each tile created, so every remove button gets a distinct name.
        /// </summary>
        public int detailOrdinal;
        public StackPanel detailTiles = null!;
        /// <summary>
        /// Holds the handler instance subscribed to ProductImages, so OnDetailTilesDetached can
        /// remove that same delegate.
        /// </summary>
        public NotifyCollectionChangedEventHandler? detailChanged;
        /// <summary>
        /// True while RefreshOutfitChoices pushes view-model values into the combo box, so
        /// OnOutfitSelectionChanged does not write them back.
        /// </summary>
        public bool refreshing;
        public ComboBox outfit = null!;
        /// <summary>
        /// Path last shown in identityFrame; RefreshIdentityPreview compares against it to skip
        /// rebuilding the preview.
        /// </summary>
        public string? identityPath;
        public Border identityFrame = null!;
        public RadioButton replicate = null!;
        public RadioButton fresh = null!;
        public Grid photographySection = null!;
        public StackPanel pose = null!;
        public Grid poseGroup = null!;
        public ComboBox accessory = null!;
        public ScrollViewer viewport = null!;
        public Grid columns = null!;
        public ScrollViewer identityScroll = null!;
        public ScrollViewer photographyScroll = null!;
        public Border clothingPanel = null!;
        public Control fixedActions = null!;
        public Border photographyPanel = null!;
        public Grid clothingSection = null!;
        public Control normal = null!;
        public Control referenceGallery = null!;
        public Border identityPanel = null!;
        public Control batch = null!;
        public ScrollViewer clothingScroll = null!;
        public TextBlock referenceHelp = null!;
        public Button clearIdentity = null!;
        /// <summary>
        /// Handler instances kept so OnFormDetached can unsubscribe exactly the delegates that were
        /// attached.
        /// </summary>
        public PropertyChangedEventHandler? changes;
        public PropertyChangedEventHandler? appearanceChanged;
        public Func<IReadOnlyList<string>, ImageAppendResult>? appendAppearance;
        public Func<IReadOnlyList<string>, Task>? attachAppearance;
        public Action<string>? report;
        public Func<bool>? canAttachAppearance;

        /// <summary>
        /// A picker result is applied only if this passes after the dialog closes. Nothing may have
        /// cancelled the token, and neither the batch window nor the preview may be closing. The
        /// composer must not be locked and the form must still be in a visual tree. The generation,
        /// epoch and session captured before the dialog opened must still match the current ones.
        /// </summary>
        internal bool ShouldCompleteCreationPickerOperation(CancellationToken token, long generation, long epoch, object session)
        {
            return !token.IsCancellationRequested &&
                !owner.photoBatchWindowClosed &&
                !owner.photoPreviewClosing &&
                !c.IsComposerInputLocked &&
                form.GetVisualRoot() != null &&
                generation == Interlocked.Read(ref owner.creationOperationGeneration) &&
                epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch) &&
                session.Equals(PhotoBatchSession());
        }

        /// <summary>
        /// clearBatchOnAccept is passed through to PhotoApplyImagesAsync; photo sources set it,
        /// while style references and product images do not.
        /// </summary>
        internal Task PickImagesAsync(Func<IReadOnlyList<string>, ImageAppendResult> append, bool clearBatchOnAccept = false)
        {
            return RunCreationOperationAsync(token => AppendPickedImagesAsync(token, append, clearBatchOnAccept));
        }

        internal Task PickPhotoSourcesAsync()
        {
            return PickImagesAsync(c.AppendImagePathsDetailed, true);
        }

        internal Task PickStyleReferencesAsync()
        {
            return PickImagesAsync(c.AppendStyleReferenceImagePathsDetailed, false);
        }

        internal Task PickProductImagesAsync()
        {
            return PickImagesAsync(c.AppendProductImagePathsDetailed, false);
        }

        internal Task PickAppearanceImageAsync(string? suppliedPath = null)
        {
            return RunCreationOperationAsync(token => ApplyAppearanceImageAsync(token, suppliedPath));
        }

        /// <summary>
        /// Used as the append delegate for the appearance slot: only the first accepted path is
        /// kept, and the call reports one accepted image. It expects a non-empty list.
        /// </summary>
        internal ImageAppendResult AppendAppearance(IReadOnlyList<string> accepted)
        {
            c.SetAppearanceImagePath(accepted[0], null, null);
            return new ImageAppendResult(1, 0, Array.Empty<string>());
        }

        internal Task PickAppearanceAsync()
        {
            return PickAppearanceImageAsync(null);
        }

        internal Task PickAppearanceIdentityAsync()
        {
            return RunCreationOperationAsync(SelectAppearanceIdentityAsync);
        }

        /// <summary>
        /// Chooses an identity image. It uses the CreationIdentityPicker hook when one is set, and
        /// otherwise the library model picker. The model session and its generation are captured
        /// alongside the photo-session checks, so a pick made while the model session changed is
        /// dropped.
        /// </summary>
        internal async Task SelectAppearanceIdentityAsync(CancellationToken token)
        {
            var generation = Interlocked.Read(ref owner.creationOperationGeneration);
            var epoch = Interlocked.Read(ref owner.photoBatchSessionEpoch);
            var photoSession = PhotoBatchSession();
            var modelSession = ModelSession;
            var sessionGeneration = Interlocked.Read(ref owner.modelSessionGeneration);
            LibraryModel? modelReference = null;
            (string Path, string Model)? selected;
            // With the hook, modelReference stays null, so the stored library model and its id are
            // cleared while the path is still recorded.
            var creationIdentityPicker = owner.CreationIdentityPicker;
            if (creationIdentityPicker != null)
            {
                selected = await creationIdentityPicker();
            }
            else
            {
                var picked = await owner.PickLibraryModelAsync(token, true, true);
                modelReference = picked.HasValue ? picked.Value.Model : null;
                selected = picked.HasValue
                    ? (picked.Value.Path, picked.Value.Model.Name)
                    : (((string Path, string Model)?)null);
            }
            if (selected.HasValue)
            {
                var chosen = selected.Value;
                // All the library identity fields are written together, and only after every check
                // passes. The model name goes to the view model with the path.
                if (ShouldCompleteCreationPickerOperation(token, generation, epoch, photoSession) &&
                    c.AppearanceInputEnabled && modelSession == ModelSession &&
                    sessionGeneration == Interlocked.Read(ref owner.modelSessionGeneration))
                {
                    owner.libraryIdentityModel = modelReference;
                    owner.libraryIdentityModelId = modelReference?.ModelId;
                    owner.libraryIdentityPath = chosen.Path;
                    owner.libraryIdentitySession = modelSession;
                    owner.libraryIdentityGeneration = sessionGeneration;
                    c.SetAppearanceImagePath(chosen.Path, chosen.Model, null);
                }
            }
        }

        /// <summary>
        /// Nothing starts while the composer is locked or the preview or batch window is closing.
        /// The operation token is linked to photoScreenLifetime, so tearing down the screen cancels
        /// the picker too.
        /// </summary>
        internal async Task RunCreationOperationAsync(Func<CancellationToken, Task> action)
        {
            if (c.IsComposerInputLocked || owner.photoPreviewClosing || owner.photoBatchWindowClosed) return;
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(owner.photoScreenLifetime.Token);
            var epoch = Interlocked.Read(ref owner.photoBatchSessionEpoch);
            var session = PhotoBatchSession();
            // The catch ignores an event that arrives after the token source has been disposed.
            void Cancel() { try { operation.Cancel(); } catch (ObjectDisposedException) { } }
            // Only a change of task kind or capture mode cancels; other composer property changes
            // leave the running operation alone.
            void TaskChanged(object? _, PropertyChangedEventArgs e)
            {
                if (e.PropertyName is nameof(ComposerViewModel.TaskKind) or nameof(ComposerViewModel.PhotoCaptureModeIndex)) Cancel();
            }
            void Detached(object? _, VisualTreeAttachmentEventArgs __) => Cancel();
            // Cancels when a settings change alters the photo batch session or its epoch compared
            // with the values captured when the operation started.
            void SettingsChanged()
            {
                if (!session.Equals(PhotoBatchSession()) || epoch != Interlocked.Read(ref owner.photoBatchSessionEpoch)) Cancel();
            }
            c.PropertyChanged += TaskChanged;
            form.DetachedFromVisualTree += Detached;
            App.Services.SettingsChanged += SettingsChanged;
            // Cancellation ends the operation quietly; other exceptions still propagate. The
            // finally removes all three subscriptions whether or not the action completed.
            try { await action(operation.Token); }
            catch (OperationCanceledException) { }
            finally
            {
                c.PropertyChanged -= TaskChanged;
                form.DetachedFromVisualTree -= Detached;
                App.Services.SettingsChanged -= SettingsChanged;
            }
        }

        internal async Task AppendPickedImagesAsync(CancellationToken token, Func<IReadOnlyList<string>, ImageAppendResult> append, bool clearBatchOnAccept)
        {
            // The generation, epoch and session are captured before the picker opens; the result is
            // dropped if any of them moved while the dialog was up.
            var generation = Interlocked.Read(ref owner.creationOperationGeneration);
            var epoch = Interlocked.Read(ref owner.photoBatchSessionEpoch);
            var session = PhotoBatchSession();
            // The CreationImagePicker hook returns one nullable path, so this branch yields zero
            // or one path. The default picker can return several.
            IReadOnlyList<string> paths = owner.CreationImagePicker is { } creationPicker
                ? new[] { await creationPicker() }.Where(path => path != null).Cast<string>().ToArray()
                : await owner.picker.PickImagesAsync();
            // An empty selection or a stale operation returns without touching the composer.
            if (!ShouldCompleteCreationPickerOperation(token, generation, epoch, session) || paths.Count == 0) return;
            await owner.PhotoApplyImagesAsync(form, paths, append, clearBatchOnAccept, token);
        }

        /// <summary>
        /// A suppliedPath, as from AttachAppearanceAsync, skips the dialog but still goes through
        /// the same staleness and AppearanceInputEnabled checks.
        /// </summary>
        internal async Task ApplyAppearanceImageAsync(CancellationToken token, string? suppliedPath)
        {
            var generation = Interlocked.Read(ref owner.creationOperationGeneration);
            var epoch = Interlocked.Read(ref owner.photoBatchSessionEpoch);
            var session = PhotoBatchSession();
            var path = suppliedPath ?? (owner.CreationImagePicker != null
                ? await owner.CreationImagePicker()
                : await owner.picker.PickImageAsync());
            if (!ShouldCompleteCreationPickerOperation(token, generation, epoch, session) || !c.AppearanceInputEnabled || path == null) return;
            // The same conditions are also passed as shouldApply, so PhotoApplyImagesAsync can
            // evaluate them again after its own awaits.
            await owner.PhotoApplyImagesAsync(form, [path], AppendAppearance, cancellationToken: token,
                shouldApply: () => ShouldCompleteCreationPickerOperation(token, generation, epoch, session) && c.AppearanceInputEnabled);
        }

        internal void RemoveDetailImage(string path, Grid panel)
        {
            // The item is found by the tile's reference identity, so the lookup follows the tile
            // even after RefreshDetailTiles re-keys it to a new item.
            var match = detailCards.FirstOrDefault(pair => ReferenceEquals(pair.Value, panel));
            c.RemoveProductImage(match.Key);
        }

        internal Task PickPhotoSourceCatalogAsync()
        {
            return owner.PickCreationCatalogAsync(form, CatalogPickerTarget.PhotoSources);
        }

        /// <summary>
        /// Reconciles detailTiles with ProductImages in four passes: re-key by path, create missing
        /// tiles, drop stale tiles, then reorder. Working from a snapshot array keeps the loops
        /// stable if the collection changes again during the refresh.
        /// </summary>
        internal void RefreshDetailTiles()
        {
            var items = c.ProductImages.ToArray();
            var ordered = new List<Control>();
            for (var index = 0; index < items.Length; index++)
            {
                var item = items[index];
                var path = item.Path;
                // When an item instance is new but an existing key has the same path, its tile
                // moves to the new key, so the preview is not reloaded.
                if (!detailCards.ContainsKey(item))
                {
                    var previous = detailCards.Keys.FirstOrDefault(key => key.Path == path);
                    if (previous != null)
                    {
                        var existing = detailCards[previous];
                        detailCards.Remove(previous);
                        detailCards.Add(item, existing);
                    }
                }
                if (!detailCards.TryGetValue(item, out var card))
                {
                    // DataContext holds the path; the remove button closes over this panel so it
                    // can find its own entry.
                    var panel = new Grid { Width = 108, Height = 136, DataContext = path };
                    panel.Children.Add(owner.PhotoPreview(path, 320, 108, 136, true, false, true));
                    var remove = owner.Button("×", () => RemoveDetailImage(path, panel));
                    remove.Name = "PhotoDetailRemove" + detailOrdinal++;
                    remove.MinWidth = 20;
                    remove.Width = 20;
                    remove.Height = 20;
                    remove.MinHeight = 16;
                    remove.Padding = new Thickness(0);
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    panel.Children.Add(remove);
                    card = panel;
                    detailCards.Add(item, card);
                }
                ordered.Add(card);
            }
            // Keys whose items left the collection have their tiles removed from both the panel
            // and the dictionary.
            var stale = detailCards.Keys.Where(key => !items.Contains(key)).ToArray();
            foreach (var key in stale)
            {
                detailTiles.Children.Remove(detailCards[key]);
                detailCards.Remove(key);
            }
            // Each position is fixed in order. Example: children [B, A] with ordered [A, B]: at
            // position 0, A is removed and inserted at 0, giving [A, B]; position 1 already
            // matches. Removing first keeps a control from being listed twice.
            for (var position = 0; position < ordered.Count; position++)
            {
                if (position >= detailTiles.Children.Count || detailTiles.Children[position] != ordered[position])
                {
                    detailTiles.Children.Remove(ordered[position]);
                    detailTiles.Children.Insert(position, ordered[position]);
                }
            }
        }

        internal void OnProductImagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshDetailTiles();
        }

        internal void OnDetailTilesDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            c.ProductImages.CollectionChanged -= detailChanged;
        }

        /// <summary>
        /// The finally clears the flag even if assigning ItemsSource or SelectedIndex throws.
        /// </summary>
        internal void RefreshOutfitChoices()
        {
            refreshing = true;
            try
            {
                outfit.ItemsSource = c.ImageOutfitIdentityChoices;
                outfit.SelectedIndex = c.ImageOutfitIdentityIndex;
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Index -1, seen when the items are replaced or the selection is cleared, is ignored so
        /// the view model keeps its index.
        /// </summary>
        internal void OnOutfitSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!refreshing && outfit.SelectedIndex >= 0)
                c.ImageOutfitIdentityIndex = outfit.SelectedIndex;
        }

        /// <summary>
        /// Only the first path is used, so the list must not be empty.
        /// </summary>
        internal Task AttachAppearanceAsync(IReadOnlyList<string> paths)
        {
            return PickAppearanceImageAsync(paths[0]);
        }

        internal void ShowNotification(string message)
        {
            owner.notification.Text = message;
        }

        internal bool CanAttachAppearance()
        {
            return c.AppearanceInputEnabled && !c.IsComposerInputLocked;
        }

        /// <summary>
        /// Nothing is rebuilt when the path is unchanged and a child is already shown. A null path
        /// shows a centered placeholder text instead of a preview.
        /// </summary>
        internal void RefreshIdentityPreview()
        {
            if (identityPath == c.ImageIdentityPreviewPath && identityFrame.Child != null) return;
            identityPath = c.ImageIdentityPreviewPath;
            identityFrame.Child = identityPath != null
                ? owner.PhotoPreview(identityPath, 1200, null, null, true, false, false)
                : new TextBlock
                {
                    Text = "人物预览",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
        }

        /// <summary>
        /// Each radio button reacts only when it becomes checked. The uncheck of its partner raises
        /// a change too, and ignoring it leaves one write per switch.
        /// </summary>
        internal void OnReplicatePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ToggleButton.IsCheckedProperty && replicate.IsChecked == true)
                c.ImageReplicatePose = true;
        }

        internal void OnFreshPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ToggleButton.IsCheckedProperty && fresh.IsChecked == true)
                c.ImageReplicatePose = false;
        }

        internal Task PickPhotoStyleAsync()
        {
            return owner.ChoosePhotoStyleAsync(form);
        }

        internal Task PickPhotoBackgroundsAsync()
        {
            return owner.PickPhotoBackgroundsAsync(form);
        }

        internal bool IsReferenceHelp(TextBlock text)
        {
            return text.Text == c.PhotoReferenceHelp;
        }

        /// <summary>
        /// Decides whether the accessory box fits beside the pose buttons. Example: two visible
        /// buttons of desired width 120 and 100 with spacing 8 give poseWidth 228; with column
        /// spacing 12 the threshold is 460. At width 400 the grid stacks, moving the accessory to
        /// row 1, column 0. The pose row itself turns vertical only below 228.
        /// </summary>
        internal void OnPhotographySectionSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            var width = photographySection.Bounds.Width;
            var visible = pose.Children.Where(control => control.IsVisible).ToArray();
            // DesiredSize comes from the last measure pass, and hidden buttons are left out of
            // both the widths and the spacing count.
            var poseWidth = visible.Sum(control => control.DesiredSize.Width) + pose.Spacing * Math.Max(0, visible.Length - 1);
            var stacked = width < poseWidth + poseGroup.ColumnSpacing + 220;
            poseGroup.ColumnDefinitions = new ColumnDefinitions(stacked ? "*" : "Auto,*");
            poseGroup.RowDefinitions = new RowDefinitions(stacked ? "Auto,Auto" : "Auto");
            poseGroup.RowSpacing = stacked ? 8 : 0;
            Grid.SetColumn(accessory, stacked ? 0 : 1);
            Grid.SetRow(accessory, stacked ? 1 : 0);
            pose.Orientation = width < poseWidth ? Orientation.Vertical : Orientation.Horizontal;
            // The accessory width is clamped to 0–220 so a negative or very wide section does not
            // give it an invalid or oversized width.
            accessory.Width = Math.Min(220, Math.Max(0, width));
        }

        /// <summary>
        /// At 620 px or wider the form uses three side-by-side columns: clothing, the 176-wide
        /// identity column and photography. Narrower, the same panels stack in rows. Product photos
        /// hide the identity panel and give its column or row zero size.
        /// </summary>
        internal void ApplyLayout()
        {
            var wide = viewport.Bounds.Width >= 620;
            var product = c.IsProductPhoto;
            // Example: an 800×600 viewport gives a 600-high grid, clothing and photography
            // sections of 574 (600 minus 26), and an identity panel of at least 600.
            columns.Height = wide ? viewport.Bounds.Height : double.NaN;
            columns.ColumnDefinitions = new ColumnDefinitions(wide ? product ? "*,0,.85*" : "*,176,.85*" : "*");
            columns.RowDefinitions = new RowDefinitions(wide ? "*" : product ? "Auto,0,Auto" : "Auto,Auto,Auto");
            columns.RowSpacing = wide ? 0 : 14;
            // Only one layer scrolls at a time: when wide, each column scrolls and the outer
            // viewport does not; when narrow, the outer viewport scrolls and the inner ones are
            // disabled.
            viewport.VerticalScrollBarVisibility = wide ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            identityScroll.IsVisible = !product;
            Grid.SetColumn(identityScroll, wide ? 1 : 0);
            Grid.SetRow(identityScroll, wide ? 0 : 1);
            Grid.SetColumn(photographyScroll, wide ? 2 : 0);
            Grid.SetRow(photographyScroll, wide ? 0 : 2);
            clothingPanel.Height = wide ? viewport.Bounds.Height : double.NaN;
            // When the fixed actions are an expanded, visible Expander, the photography panel
            // loses its fixed height and the reference gallery takes 340 instead, so the open
            // actions have room.
            var actionsOpen = fixedActions is Expander expander && expander.IsExpanded && fixedActions.IsVisible;
            photographyPanel.Height = wide && !actionsOpen ? viewport.Bounds.Height : double.NaN;
            clothingSection.Height = wide ? Math.Max(0, viewport.Bounds.Height - 26) : double.NaN;
            photographySection.Height = wide && !actionsOpen ? Math.Max(0, viewport.Bounds.Height - 26) : double.NaN;
            normal.Height = wide ? double.NaN : 240;
            referenceGallery.Height = wide && !actionsOpen ? double.NaN : 340;
            identityPanel.MinHeight = wide ? Math.Max(300, viewport.Bounds.Height) : 0;
            batch.Height = wide ? double.NaN : 360;
            foreach (var scroll in new[] { clothingScroll, identityScroll, photographyScroll })
                scroll.VerticalScrollBarVisibility = wide ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }

        internal void OnViewportSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplyLayout();
        }

        /// <summary>
        /// The layout depends on the Expander's expanded and visible states, so a change to either
        /// reruns it.
        /// </summary>
        internal void OnFixedActionsPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Expander.IsExpandedProperty || e.Property == Visual.IsVisibleProperty)
                ApplyLayout();
        }

        /// <summary>
        /// Routes composer property names to the refresh each one affects. The names are string
        /// literals, so a renamed property would silently stop updating its control.
        /// </summary>
        internal void OnComposerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsProductPhoto")
                ApplyLayout();
            if (e.PropertyName is "ImageOutfitIdentityChoices" or "ImageOutfitIdentityIndex")
                RefreshOutfitChoices();
            if (e.PropertyName == "ImageIdentityPreviewPath")
                RefreshIdentityPreview();
            if (e.PropertyName is "ImageReplicatePose" or "ImageDirectorMode" or "UseImageDirectorMode")
                referenceHelp.SetCurrentValue(TextBlock.TextProperty, c.PhotoReferenceHelp);
            if (e.PropertyName is "ImageIdentityModeIndex" or "IsImageIdentitySpecified")
                clearIdentity.IsVisible = c.IsImageIdentitySpecified && c.AppearanceImage.HasFile;
        }

        internal void OnAppearanceImagePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "HasFile" or "Path")
            {
                clearIdentity.IsVisible = c.IsImageIdentitySpecified && c.AppearanceImage.HasFile;
                RefreshIdentityPreview();
            }
        }

        /// <summary>
        /// Removes the form-level handlers on detach, so the view model no longer keeps the form's
        /// controls alive through its events.
        /// </summary>
        internal void OnFormDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            fixedActions.PropertyChanged -= OnFixedActionsPropertyChanged;
            viewport.SizeChanged -= OnViewportSizeChanged;
            photographySection.SizeChanged -= OnPhotographySectionSizeChanged;
            c.PropertyChanged -= changes;
            c.AppearanceImage.PropertyChanged -= appearanceChanged;
        }
    }
}
