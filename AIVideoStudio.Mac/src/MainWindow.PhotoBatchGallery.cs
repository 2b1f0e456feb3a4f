/*
 * Builds the photo-batch import button, the photo-batch and reference-batch galleries and their
 * lazy thumbnails, and captures a value snapshot of the composer's photo settings. Every control
 * reads and writes the shared vm.Composer through bindings, so visibility, enabled state, progress
 * and texts follow the view model without manual updates. Each gallery rebuilds all of its cards
 * whenever its item collection changes, and drops that subscription once the gallery leaves the
 * visual tree. CapturePhotoContract reads the composer at call time and copies what later edits
 * could change.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the import button itself, not the form; its flyout offers three menu items, and the
    /// button also accepts dropped images or folders, all routed to one handler object.
    /// </summary>
    private Control PhotoBatchFolderEntry(Control form, Func<Task> chooseImages)
    {
        // A single handler instance serves every menu item and the drop target, so each entry path
        // reaches the same owner, form and chooseImages callback.
        var handlers = new PhotoInputHandlers { owner = this, chooseImages = chooseImages, form = form };
        var chooseDirectory = new MenuItem
        {
            Header = "选择目录（批量）",
            Name = "PhotoBatchChooseDirectory",
        };
        chooseDirectory.Click += handlers.OnPickDirectory;
        var referenceBatch = new MenuItem
        {
            Header = "参考图目录（多款 × 多图）",
            Name = "PhotoReferenceBatchDirectory",
        };
        referenceBatch.Click += handlers.OnPickReferences;
        var choosePhotos = new MenuItem { Header = "选择照片", Name = "PhotoBatchChoosePhotos" };
        choosePhotos.Click += handlers.OnChooseImages;
        var add = new Button { Name = "PhotoClothingAddButton", Content = "导入素材" };
        add.Flyout = new MenuFlyout
        {
            Items = { choosePhotos, chooseDirectory, referenceBatch },
        };
        // Dropped paths go to ApplyDroppedPathsAsync, messages go to ShowNotification, and CanDrop
        // decides whether a drop is accepted.
        FileInputBehavior.Attach(
            add,
            FileInputKind.Image | FileInputKind.Folder,
            handlers.ApplyDroppedPathsAsync,
            handlers.ShowNotification,
            handlers.CanDrop,
            () => PhotoBatchSession(),
            false,
            true);
        // The converter inverts the flag, so the button is enabled only while
        // IsComposerInputLocked is false.
        add.Bind(
            Avalonia.Input.InputElement.IsEnabledProperty,
            new Avalonia.Data.Binding(
                nameof(ComposerViewModel.IsComposerInputLocked))
            {
                Source = vm.Composer,
                Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, bool>(busy => !busy),
            });
        return add;
    }

    /// <summary>
    /// Lays out the summary, toolbar and scrollable cards in one grid, with a preparation area
    /// under it that holds stage texts, two progress bars and a stop button.
    /// </summary>
    private Control PhotoBatchGallery()
    {
        var cards = new WrapPanel { Name = "PhotoBatchCards" };
        // Clears and recreates every card instead of patching, because each card takes its
        // position from IndexOf at creation time and an insert or removal would otherwise leave
        // stale numbering.
        void Redraw()
        {
            cards.Children.Clear();
            foreach (var item in vm.Composer.PhotoBatchItems)
                cards.Children.Add(PhotoBatchCard(item));
        }

        var scroll = Scroll(cards);
        scroll.Name = "PhotoBatchCardsScroll";
        // Capping the height at 480 makes large batches scroll rather than push the preparation
        // area out of view.
        scroll.MaxHeight = 480;
        var selectAll = Button("全选", () =>
        {
            // Changing IsSelected is not a collection change, so no redraw happens here; the cards
            // pick up the new value through their own bindings.
            foreach (var item in vm.Composer.PhotoBatchItems) item.IsSelected = true;
        });
        selectAll.Name = "PhotoBatchSelectAll";
        var selectNone = Button("取消全选", () =>
        {
            foreach (var item in vm.Composer.PhotoBatchItems) item.IsSelected = false;
        });
        selectNone.Name = "PhotoBatchSelectNone";
        var exit = Button("退出批量", vm.Composer.ClearPhotoBatch);
        exit.Name = "PhotoBatchExit";
        var restart = Button("重新生成一批", vm.Composer.RestartPhotoBatch);
        restart.Name = "PhotoBatchRestart";
        // Restart is clickable only while CanRestartPhotoBatch is true.
        restart.Bind(IsEnabledProperty, new Avalonia.Data.Binding(
            nameof(ComposerViewModel.CanRestartPhotoBatch))
        { Source = vm.Composer });
        var toolbar = new WrapPanel();
        foreach (var control in new Control[] { selectAll, selectNone, exit, restart })
            toolbar.Children.Add(control);
        var content = new Grid { RowDefinitions = new("Auto,Auto,*"), RowSpacing = 8 };
        content.Children.Add(BoundText(vm.Composer, nameof(ComposerViewModel.PhotoBatchSummary),
            13, "#A2A7B0"));
        Grid.SetRow(toolbar, 1);
        content.Children.Add(toolbar);
        Grid.SetRow(scroll, 2);
        content.Children.Add(scroll);
        // Disables the summary, toolbar and cards while IsSubmitting, so selections can't change
        // during preparation; the stop button sits outside this grid and stays usable.
        content.Bind(IsEnabledProperty, new Avalonia.Data.Binding(
            nameof(ComposerViewModel.IsSubmitting))
        {
            Source = vm.Composer,
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, bool>(busy => !busy),
        });
        // The null-conditional makes Stop a no-op when no photoBatchOperation is running; the
        // button is shown only while submitting.
        var stop = Button("停止准备", () => photoBatchOperation?.Cancel());
        stop.Name = "PhotoBatchStop";
        stop.Bind(Visual.IsVisibleProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.IsSubmitting))
            { Source = vm.Composer });
        // Both bars run from 0 to 1, so the bound values are fractions: 0.25 fills a quarter of
        // the bar.
        var preparationProgress = new ProgressBar
        {
            Name = "PhotoBatchPreparationProgress",
            Minimum = 0,
            Maximum = 1,
            Height = 5
        };
        preparationProgress.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.SubmissionProgressValue))
            { Source = vm.Composer });
        preparationProgress.Bind(Visual.IsVisibleProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.HasSubmissionProgress))
            { Source = vm.Composer });
        var catalogProgress = new ProgressBar
        {
            Name = "PhotoBatchCatalogProgress",
            Minimum = 0,
            Maximum = 1,
            Height = 5
        };
        catalogProgress.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.PhotoBatchCatalogProgressValue))
            { Source = vm.Composer });
        catalogProgress.Bind(Visual.IsVisibleProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.HasPhotoBatchCatalogProgress))
            { Source = vm.Composer });
        var preparation = Column(
            BoundText(vm.Composer, nameof(ComposerViewModel.SubmissionStage), 12, "#A2A7B0"),
            BoundText(vm.Composer, nameof(ComposerViewModel.SubmissionProgressText), 12, "#A2A7B0"),
            preparationProgress,
            BoundText(vm.Composer, nameof(ComposerViewModel.PhotoBatchCatalogProgressText), 12, "#A2A7B0"),
            catalogProgress,
            stop);
        var host = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 8 };
        host.Children.Add(content);
        Grid.SetRow(preparation, 1);
        host.Children.Add(preparation);
        host.Name = "PhotoBatchGallery";
        // The whole gallery, preparation area included, is visible only while HasPhotoBatch is
        // true.
        host.Bind(Visual.IsVisibleProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.HasPhotoBatch))
            { Source = vm.Composer });
        // The handler is held in a variable so the exact same delegate can be removed on detach;
        // without that removal the collection would keep rebuilding cards for a gallery that is no
        // longer shown.
        NotifyCollectionChangedEventHandler changed = (_, _) => Redraw();
        vm.Composer.PhotoBatchItems.CollectionChanged += changed;
        // Draws any items already present, since the subscription only reports later changes.
        Redraw();
        EventHandler<VisualTreeAttachmentEventArgs> detached = (_, _) =>
            vm.Composer.PhotoBatchItems.CollectionChanged -= changed;
        host.DetachedFromVisualTree += detached;
        return host;
    }

    /// <summary>
    /// Same pattern as the photo-batch gallery, but card creation is delegated to
    /// ReferenceBatchBinding.Refresh and the panel adds a per-reference variation count.
    /// </summary>
    private Control ReferenceBatchGallery()
    {
        var composer = vm.Composer;
        var cards = new WrapPanel
        {
            Name = "ReferenceBatchCards",
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8,
        };
        var binding = new ReferenceBatchBinding { c = composer, cards = cards, owner = this };
        void Redraw() => binding.Refresh();

        var scroll = Scroll(cards);
        scroll.Name = "ReferenceBatchCardsScroll";
        // A lower cap of 240 than the photo-batch cards keeps this panel compact.
        scroll.MaxHeight = 240;
        var selectAll = Button("全选参考图", () =>
        {
            foreach (var item in composer.ReferenceBatchItems) item.IsSelected = true;
        });
        selectAll.Name = "ReferenceBatchSelectAll";
        var selectNone = Button("取消全选", () =>
        {
            foreach (var item in composer.ReferenceBatchItems) item.IsSelected = false;
        });
        selectNone.Name = "ReferenceBatchSelectNone";
        var exit = Button("退出参考图批量", composer.ClearReferenceBatch);
        exit.Name = "ReferenceBatchExit";
        // The text is seeded from the property and then bound two-way, so typing writes back into
        // ReferenceBatchVariationsText.
        var variations = new TextBox
        {
            Name = "ReferenceBatchVariations",
            Width = 76,
            Text = composer.ReferenceBatchVariationsText,
        };
        variations.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(
            nameof(ComposerViewModel.ReferenceBatchVariationsText))
        { Source = composer, Mode = Avalonia.Data.BindingMode.TwoWay });
        var variationLabel = Column(Text("额外裂变张数（每张参考图）", 12, "#A2A7B0"), variations);
        variationLabel.Spacing = 2;
        var toolbar = new WrapPanel { Name = "ReferenceBatchToolbar", ItemSpacing = 8, LineSpacing = 6 };
        toolbar.Children.Add(selectAll);
        toolbar.Children.Add(selectNone);
        toolbar.Children.Add(exit);
        toolbar.Children.Add(variationLabel);
        var summary = BoundText(composer, nameof(ComposerViewModel.ReferenceBatchSummary),
            13, "#A2A7B0");
        var hint = BoundText(composer, nameof(ComposerViewModel.ReferenceBatchHint),
            12, "#A2A7B0");
        var host = new Grid
        {
            Name = "ReferenceBatchGallery",
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        host.Children.Add(summary);
        Grid.SetRow(toolbar, 1);
        host.Children.Add(toolbar);
        Grid.SetRow(hint, 2);
        host.Children.Add(hint);
        Grid.SetRow(scroll, 3);
        host.Children.Add(scroll);
        host.Bind(Visual.IsVisibleProperty,
            new Avalonia.Data.Binding(nameof(ComposerViewModel.HasReferenceBatch))
            { Source = composer });
        // Subscribes before the first draw and unsubscribes on detach, mirroring
        // PhotoBatchGallery.
        NotifyCollectionChangedEventHandler changed = (_, _) => Redraw();
        composer.ReferenceBatchItems.CollectionChanged += changed;
        Redraw();
        host.DetachedFromVisualTree += (_, _) =>
            composer.ReferenceBatchItems.CollectionChanged -= changed;
        return host;
    }

    private Control PhotoBatchThumbnail(string path)
    {
        // The reserved box means the first layout already has the final shape; only the
        // bitmap is lazy, loaded while the box is on screen and released when it leaves.
        var picture = new Image { Width = 140, Height = 130, Stretch = Stretch.Uniform };
        // Border and image share the 140 by 130 size, and Uniform stretch keeps the photo's aspect
        // ratio inside the box.
        var host = new Border
        {
            Name = "PhotoBatchThumbnail",
            Child = picture,
            Width = 140,
            Height = 130,
            Background = Brush.Parse("#17191E"),
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(6),
        };
        // The loader keeps the path, image and host together, so viewport changes, attach, detach
        // and double-tap all act on one shared load state.
        var loader = new PhotoBatchThumbnailLoader { owner = this, path = path, picture = picture, host = host };
        host.EffectiveViewportChanged += loader.OnEffectiveViewportChanged;
        host.AttachedToVisualTree += loader.OnAttached;
        host.DetachedFromVisualTree += loader.OnDetached;
        // The tooltip shows only the file name, not the full path.
        ToolTip.SetTip(host, Path.GetFileName(path) + " · 双击查看原图");
        host.DoubleTapped += loader.OnTapped;
        return host;
    }

    /// <summary>
    /// One photo-batch card: a checkbox bound to the item's selection, named by its position.
    /// </summary>
    private Control PhotoBatchCard(PhotoBatchSelection item) =>
        new PhotoBatchCards { c = vm.Composer, owner = this }.CreateCard(item, vm.Composer.PhotoBatchItems.IndexOf(item));

    // Snapshot the exact mode a primary button submits, independently of the live page.
    private PhotoContractSnapshot CapturePhotoContract(
        string[]? targets = null)
    {
        // The composer is read at the moment of the call, so the snapshot reflects whatever the
        // page holds right then.
        var c = vm.Composer;
        // With a style reference present, identity mode 2 is reset to 0; this writes to the live
        // composer before the record is built.
        if (c.HasPhotoStyleReference && c.ImageIdentityModeIndex == 2) c.ImageIdentityModeIndex = 0;
        var record = c.BuildJobRecord(true);
        // Value-copy so later edits of the live request can't rewrite this snapshot.
        record.PhotoStyleReference = c.PhotoStyle is null
            ? null : JsonSerializer.Deserialize<PhotoStyleReference>(
                JsonSerializer.Serialize(c.PhotoStyle));
        // An identity path is kept only in mode 1 and only when that file exists on disk;
        // otherwise it is null.
        var identity = c.ImageIdentityModeIndex == 1 && File.Exists(c.AppearanceImage.Path)
            ? c.AppearanceImage.Path : null;
        // The library model travels with the identity only when the path equals
        // libraryIdentityPath exactly; any other identity gets a null model.
        var identityModel = identity == libraryIdentityPath ? libraryIdentityModel : null;

        // Each captured action id is resolved through the catalog; ids that fail to resolve or
        // have a null prompt become null and are dropped by OfType. Numbering uses the original
        // position, so for ids a, b, c with b unresolved the sources are numbered 1 and 3.
        var fixedActions = c.CaptureFixedActions()
            .Select((id, index) => PhotoFixedActionCatalog.TryResolve(
                id, out var slot, out var prompt) && prompt is not null
                ? new PhotoFixedActionSource(
                    index + 1, id, slot, prompt,
                    PhotoFixedActionCatalog.OrientationText(id), false)
                : null)
            .OfType<PhotoFixedActionSource>()
            .ToArray();

        // Explicit targets win; otherwise existing image and product paths are deduplicated
        // case-sensitively and the first three are kept. Five existing paths with one duplicate
        // yield the first three distinct ones.
        var targetPaths = targets
            ?? c.AllImagePaths.Concat(c.ProductImagePaths)
                .Where(File.Exists).Distinct(StringComparer.Ordinal).Take(3).ToArray();
        // Support paths are filtered to existing files only, with no count limit.
        var supportPaths = c.StyleReferenceImagePaths.Where(File.Exists).ToArray();
        var completeOutfit = c.IsCompleteOutfitTarget;
        var lookBoard = c.IsLookBoardTarget;
        var catalogMaterials = c.PhotoShotMix;
        var studioStroll = c.PhotoShotWalk;
        // The framing plan is sized by ImageGenerationCount and materialised so later count
        // changes don't alter it.
        var framingPlan = c.BuildFramingPlan(c.ImageGenerationCount).ToArray();
        var captureLook = c.SelectedImageCaptureLook;
        var generationFolder = AIVideoStudio.App.Services.ResolveOutputDirectory();
        // A lookboard preview is taken only when the style is public and has at least one
        // reference image; otherwise it is null.
        var collectionLookboardPreview = c.PhotoStyle?.IsPublic == true
            ? c.StyleReferenceImages.FirstOrDefault()?.PreviewPath : null;
        var backgrounds = c.PhotoStyleBackgroundPaths.ToArray();
        // A non-null selection is copied with Backgrounds replaced by an array of its selected
        // backgrounds; a null selection stays null.
        var styleShootSelection = c.ActiveStyleShootSelection switch
        {
            { } candidate => candidate with
            {
                Backgrounds = candidate.SelectedBackgrounds.ToArray(),
            },
            null => (StyleShootSelection?)null,
        };
        // The arguments are positional, so their order must match the snapshot constructor; the
        // trailing literals are fixed values for this capture path.
        return new(record, targetPaths, supportPaths, identityModel,
            identity, captureLook, framingPlan, fixedActions,
            generationFolder, collectionLookboardPreview, backgrounds,
            styleShootSelection,
            completeOutfit, lookBoard, catalogMaterials, studioStroll,
            false, null,
            false,
            false);
    }
}
