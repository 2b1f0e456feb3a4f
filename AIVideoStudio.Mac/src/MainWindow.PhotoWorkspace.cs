/*
 * Builds the photo-creation page: three scrollable columns for what to shoot, who the person is
 * and the photography reference, each control bound to the composer view model.
 * CreationPhotoWorkspace puts the page's controls, handlers and flags into one PhotoCreationForm
 * object and works on its fields through ref locals, so that object's layout, refresh and detach
 * handlers later find the same controls. Controls are first stacked in plain columns, then some
 * are moved into row grids so the galleries can stretch. Composer, product-image and
 * appearance-image events are subscribed before ApplyLayout runs. PhotoFixedActionControls builds
 * an expander of three white-model slots that is rebuilt from composer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    Control CreationPhotoWorkspace()
    {
        // The returned page root is this new Grid, stored on the form object so its handlers can
        // reach it; the composer is captured once as c for every binding below.
        var f = new PhotoCreationForm { c = vm.Composer, owner = this, form = new Grid() };
        var c = f.c;
        // A ref local, not a copy: each assignment to form or to the aliases below writes straight
        // into the matching field of f.
        ref var form = ref f.form;
        // The page's controls and handlers, read again by the layout, detach and restore code below.
        ref Grid photographySection = ref f.photographySection, poseGroup = ref f.poseGroup, columns = ref f.columns, clothingSection = ref f.clothingSection;
        ref Control normal = ref f.normal, referenceGallery = ref f.referenceGallery, fixedActions = ref f.fixedActions, batch = ref f.batch;
        ref ComboBox outfit = ref f.outfit, accessory = ref f.accessory;
        ref RadioButton replicate = ref f.replicate, fresh = ref f.fresh;
        ref ScrollViewer viewport = ref f.viewport, identityScroll = ref f.identityScroll, photographyScroll = ref f.photographyScroll, clothingScroll = ref f.clothingScroll;
        ref Border identityFrame = ref f.identityFrame, clothingPanel = ref f.clothingPanel, photographyPanel = ref f.photographyPanel, identityPanel = ref f.identityPanel;
        ref StackPanel pose = ref f.pose, detailTiles = ref f.detailTiles;
        ref Button clearIdentity = ref f.clearIdentity;
        ref TextBlock referenceHelp = ref f.referenceHelp;
        ref Dictionary<LocalImageItem, Control> detailCards = ref f.detailCards;
        ref int detailOrdinal = ref f.detailOrdinal;
        ref bool refreshing = ref f.refreshing;
        ref string? identityPath = ref f.identityPath;
        ref System.Collections.Specialized.NotifyCollectionChangedEventHandler? detailChanged = ref f.detailChanged;
        ref System.ComponentModel.PropertyChangedEventHandler? changes = ref f.changes, appearanceChanged = ref f.appearanceChanged;
        // Column 01 holds the capture type, the source buttons and the galleries; column 02 holds
        // the identity choices and the summary card bound to the composer's identity label and
        // summary.
        var first = Column(Text("01  拍什么", 18, "#F2F3F5"));
        var middle = Column(Text("02  人物是谁", 16, "#F2F3F5"));
        middle.Name = "CreationIdentityColumn";
        var identityCue = new Border { Name = "PhotoFinalIdentitySummary", Background = Brush.Parse("#211E31"), BorderBrush = Brush.Parse("#4D426C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8), Margin = new Thickness(0,4,0,6), Child = Column(BoundText(c, "ImageIdentitySourceLabel", 11, "#B9A9F5"), BoundText(c, "ImageIdentitySummary", 13, "#F2F3F5")) };
        middle.Children.Add(identityCue);
        var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        heading.Children.Add(BoundText(c, "PhotoReferenceHeading", 18, "#A2A7B0"));
        // The capture settings open from a flyout behind the "···" button, capped at 400 high with
        // a scroll. The button only shows while ShowPhotoPhotographyParams is true.
        var heroSettings = PhotoCaptureSettings(c); heroSettings.Width = 330;
        var dots = new Button { Name = "PhotoContractSettingsOpen", Content = "···", Width = 32, Height = 28, Padding = new Thickness(0) };
        dots.Flyout = new Flyout { Content = new ScrollViewer { Content = heroSettings, MaxHeight = 400 } };
        dots.Bind(Visual.IsVisibleProperty, new Binding("ShowPhotoPhotographyParams") { Source = c });
        ToolTip.SetTip(dots, "拍摄方式"); AutomationProperties.SetName(dots, "拍摄方式");
        Grid.SetColumn(dots, 1); heading.Children.Add(dots);
        var second = Column(heading); var photoType = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        // Both choices share the PhotoCaptureMode group, and each is bound two-way to its own
        // composer flag, so checking one clears the other through the group.
        var person = Choice("PhotoPersonChoice", "单人照", "PhotoCaptureMode", true); var product = Choice("PhotoProductChoice", "平铺 / 立体图", "PhotoCaptureMode", true);
        foreach (var option in new[] { person, product }) { option.MinHeight = option.Height = 42; option.FontSize = 15; }
        person.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPersonPhoto") { Source = c, Mode = BindingMode.TwoWay });
        product.Bind(ToggleButton.IsCheckedProperty, new Binding("IsProductPhoto") { Source = c, Mode = BindingMode.TwoWay });
        photoType.Children.Add(person);
        photoType.Children.Add(product);
        Grid.SetColumn(product, 1);
        first.Children.Add(photoType);
        first.Children.Add(BoundText(c, "PhotoInputHelp", 12, "#A2A7B0"));

        // Two equal star columns for the folder entry and the catalog button, and a fixed 104-wide
        // third column for the details button.
        var source = new Grid { Name = "PhotoSourceRow", ColumnDefinitions = new ColumnDefinitions("*,*,104"), ColumnSpacing = 8, Height = 36 };
        // The folder entry and the details button both lead to PickProductImagesAsync.
        var pick = PhotoBatchFolderEntry(form, () => f.PickProductImagesAsync());
        var catalog = Button("从商品库选择", () => f.PickPhotoSourceCatalogAsync()); catalog.Name = "CreationPickCatalogImages";
        var details = Button("添加细节图", () => f.PickProductImagesAsync()); details.Name = "PhotoDetailsButton";
        // Gives the three entries one height and stretch. Only the controls that are Buttons get
        // the MinHeight and the tighter padding.
        foreach (var control in new Control[] { pick, catalog, details })
        {
            control.Height = 36;
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            control.Margin = new Thickness();
            if (control is Button plainButton)
            {
                plainButton.MinHeight = 36;
                plainButton.Padding = new Thickness(6, 4);
            }
            source.Children.Add(control);
        }
        Grid.SetColumn(catalog, 1); Grid.SetColumn(details, 2);
        first.Children.Add(source);
        first.Children.Add(PhotoBatchGallery());
        first.Children.Add(ReferenceBatchGallery());
        // The single-shot gallery is hidden while the batch workspace is active; the converter
        // inverts HasPhotoBatchWorkspace.
        normal = PhotoGallery(false, () => f.PickPhotoSourcesAsync());
        normal.Bind(Visual.IsVisibleProperty, new Binding("HasPhotoBatchWorkspace") { Source = c, Converter = new FuncValueConverter<bool, bool>(v => !v) });
        first.Children.Add(normal);
        var actions = new WrapPanel { Name = "PhotoAccessoryActions", Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
        actions.Children.Add(CreationAccessoryEntry(form));
        // Two companion buttons bound to opposite values of HasPhotoBatchWorkspace, so exactly one
        // of them shows; the batch one carries its own name.
        var textButton = PhotoTextCompanionButton(c); textButton.Bind(Visual.IsVisibleProperty, new Binding("HasPhotoBatchWorkspace") { Source = c, Converter = Avalonia.Data.Converters.BoolConverters.Not });
        actions.Children.Add(textButton);
        var batchTextButton = PhotoTextCompanionButton(c); batchTextButton.Name = "PhotoBatchTextCompanionButton";
        batchTextButton.Bind(Visual.IsVisibleProperty, new Binding("HasPhotoBatchWorkspace") { Source = c });
        actions.Children.Add(batchTextButton);
        first.Children.Add(actions);
        // The detail rail is 120 wide with three rows: caption, scrolling tiles, and the clear
        // button at the bottom.
        var detailRail = new Grid { Name = "PhotoDetailRail", Width = 120, RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 6 };
        detailRail.Children.Add(Column(Text("细节图 · 可选", 12, "#F2F3F5"), Text("可拖入图片", 10, "#F2F3F5")));
        detailTiles = Column(); var detailScroll = Scroll(detailTiles); Grid.SetRow(detailScroll, 1); detailRail.Children.Add(detailScroll);
        var clearDetails = Button("清空", () => c.ClearProductImages()); clearDetails.Name = "PhotoDetailsClear";
        Grid.SetRow(clearDetails, 2); detailRail.Children.Add(clearDetails);
        // The cast throws InvalidCastException unless PhotoGallery(false, ...) returns a Grid. The
        // rail sits in that grid's column 1 and spans two of its rows.
        Grid.SetColumn(detailRail, 1); Grid.SetRowSpan(detailRail, 2); ((Grid)normal).Children.Add(detailRail);
        // Cards are keyed by item identity, so two items that compare equal by value still get
        // separate cards.
        detailCards = new(ReferenceEqualityComparer.Instance);
        detailOrdinal = 0;
        // The same delegate is stored on the form object, so the one that was subscribed can later
        // be removed.
        detailChanged = (_, _) => f.RefreshDetailTiles();
        c.ProductImages.CollectionChanged += detailChanged;
        form.DetachedFromVisualTree += f.OnDetailTilesDetached;
        f.RefreshDetailTiles();
        // Images dropped on the rail are appended as product images, the same list the tiles show.
        PhotoDrop(detailRail, c.AppendProductImagePathsDetailed);

        // CUSTOMER MODEL PHOTO IDENTITY: Four mutually exclusive data sources.
        for (var i = 0; i < 4; i++)
        {
            // A per-iteration copy is needed because the for-loop variable is shared. Without it
            // every converter would compare against 4 and no choice would ever be checked.
            var index = i;
            // Identity modes 0–3 follow this label order. Choices 2 and 3 hide when the composer
            // says they are unavailable.
            var r = Choice($"PhotoIdentityChoice{i}", new[] { "沿用服装图人物", "指定模特", "沿用摄影参考人物", "随机模特（AI生成）" }[i], "PhotoIdentityMode", false);
            r.FontSize = 11; if (i == 2) r.Bind(Visual.IsVisibleProperty, new Binding("CanUsePhotographyIdentity") { Source = c });
            if (i == 3) r.Bind(Visual.IsVisibleProperty, new Binding("CanUseRandomIdentity") { Source = c });
            // Checking writes this choice's index. Unchecking writes back the current index, so
            // the choice being left cannot overwrite the new one. Example: going from 1 to 3,
            // choice 3 writes 3 and choice 1 then writes 3 again.
            r.Bind(ToggleButton.IsCheckedProperty, new Binding("ImageIdentityModeIndex") { Source = c, Mode = BindingMode.TwoWay, Converter = new FuncValueConverter<int, bool>(v => v == index, v => v ? index : c.ImageIdentityModeIndex) });
            second.Children.Add(r);
        }
        // Order contract: Random Model controls live with the Character option.
        var gender = new ComboBox { Name = "PhotoRandomIdentityGender", FontSize = 12,
            ItemsSource = c.RandomIdentityGenderOptions, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
        // The gender picker and its summary show only in mode 3, random model.
        gender.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("RandomIdentityGenderIndex") { Source = c, Mode = BindingMode.TwoWay });
        gender.Bind(Visual.IsVisibleProperty, new Binding("ImageIdentityModeIndex") { Source = c, Converter = new FuncValueConverter<int, bool>(v => v == 3) });
        second.Children.Add(Column(Text("随机模特性别", 11, "#AAB2C3"), gender));
        var genderSummary = BoundText(c, "RandomIdentitySummary", 10, "#AAB2C3");
        genderSummary.Bind(Visual.IsVisibleProperty, new Binding("ImageIdentityModeIndex") { Source = c, Converter = new FuncValueConverter<int, bool>(v => v == 3) });
        second.Children.Add(genderSummary);
        // Lists ModelPhotoIdentityChoice items by Label, with an empty text for a null item; it is
        // shown only when IsImageIdentityOutfit is true.
        var outfitIdentity = new ComboBox { Name = "ImageOutfitIdentityChoice", FontSize = 12, PlaceholderText = "人物来自哪张服装图",
            HorizontalAlignment = HorizontalAlignment.Stretch, ItemTemplate = new FuncDataTemplate<ModelPhotoIdentityChoice>((item, _) => Text(item?.Label ?? "", 12, "#F2F3F5")) };
        // The refreshing flag is reset before the selection handler is attached and the choices
        // are first filled.
        outfit = outfitIdentity; refreshing = false;
        outfit.SelectionChanged += f.OnOutfitSelectionChanged;
        outfit.Bind(Visual.IsVisibleProperty, new Binding("IsImageIdentityOutfit") { Source = c });
        second.Children.Add(outfit);
        f.RefreshOutfitChoices();
        var pickModel = Button("从模特库选择", () => f.PickAppearanceIdentityAsync()); pickModel.Name = "CreationLibraryIdentity";
        var upload = Button("上传人物照片", () => f.PickAppearanceAsync()); upload.Name = "CreationAppearanceUpload";
        clearIdentity = Button("清除", () => c.ClearAppearanceImage()); clearIdentity.Name = "PhotoIdentityClear";
        // Library, upload and clear are shown only in the specified-model mode.
        foreach (var action in new[] { pickModel, upload, clearIdentity }) { action.FontSize = 11; action.Padding = new Thickness(6, 4); action.Bind(Visual.IsVisibleProperty, new Binding("IsImageIdentitySpecified") { Source = c }); second.Children.Add(action); }
        // A fixed 140×180 frame clipped to its rounded corners.
        identityFrame = new Border { Name = "PhotoIdentityPreviewFrame", Width = 140, Height = 180,
            HorizontalAlignment = HorizontalAlignment.Center, Background = Brush.Parse("#1F232C"), BorderBrush = Brush.Parse("#343A48"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), ClipToBounds = true };
        // Both the upload button and the preview frame accept image files and pass the paths to
        // AttachAppearanceAsync.
        foreach (var target in new Control[] { upload, identityFrame }) FileInputBehavior.Attach(target, FileInputKind.Image, paths => f.AttachAppearanceAsync(paths), path => f.ShowNotification(path), () => true, () => PhotoBatchSession(), true, true);
        second.Children.Add(identityFrame);
        // The stored preview path starts empty on each build, before the first
        // RefreshIdentityPreview call.
        identityPath = null;
        // The error text is bound to the appearance image's own Errors, not the composer's, and
        // shows only in specified-model mode.
        var identityError = BoundText(c.AppearanceImage, "Errors", 11, "#DB9B9B");
        identityError.Bind(Visual.IsVisibleProperty, new Binding("IsImageIdentitySpecified") { Source = c });
        f.RefreshIdentityPreview();
        second.Children.Add(identityError);
        // CUSTOMER PHOTO VARIATION: Pose relationship appears before Style and Background.
        poseGroup = new Grid { Name = "PhotoStylePoseControls", ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        pose = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        replicate = Choice("PhotoReplicatePoseChoice", "复刻参考动作", "PhotoPoseMode", true);
        fresh = Choice("PhotoNewPoseChoice", "设计新动作", "PhotoPoseMode", true);
        // Pose contract: replication/new design are one boolean relationship.
        // Avoid two reciprocal BindingMode.TwoWay chains, which re-enter on every
        // toggle segment and cascade into the whole page/list.
        replicate.Bind(ToggleButton.IsCheckedProperty, new Binding("ImageReplicatePose") { Source = c, Mode = BindingMode.OneWay });
        fresh.Bind(ToggleButton.IsCheckedProperty, new Binding("ImageReplicatePose") { Source = c, Mode = BindingMode.OneWay, Converter = new FuncValueConverter<bool, bool>(v => !v) });
        replicate.PropertyChanged += f.OnReplicatePropertyChanged;
        fresh.PropertyChanged += f.OnFreshPropertyChanged;
        var director = new CheckBox { Name = "PhotoDirectorModeChoice", Content = "启用导演模式", FontSize = 12, Margin = new Thickness(8,0,0,0) };
        director.Bind(ToggleButton.IsCheckedProperty, new Binding("ImageDirectorMode") { Source = c, Mode = BindingMode.TwoWay });
        director.Bind(Visual.IsVisibleProperty, new Binding("ShowImageDirectorMode") { Source = c });
        pose.Children.Add(replicate); pose.Children.Add(fresh); pose.Children.Add(director);
        poseGroup.Children.Add(pose);
        poseGroup.Bind(Visual.IsVisibleProperty, new Binding("ShowPhotoPoseControls") { Source = c });
        second.Children.Add(poseGroup);
        // The accessory source picker sits right-aligned in column 1 of the pose grid. It shows
        // only while the pose is being replicated.
        accessory = new ComboBox { Name = "PhotoAccessorySourceChoice", Width = 220, ItemsSource = c.ImageAccessorySourceChoices, HorizontalAlignment = HorizontalAlignment.Right };
        accessory.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("ImageAccessorySourceIndex") { Source = c, Mode = BindingMode.TwoWay });
        accessory.Bind(Visual.IsVisibleProperty, new Binding("ImageReplicatePose") { Source = c });
        accessory.Bind(ToolTip.TipProperty, new Binding("AccessorySourceLabel") { Source = c });
        Grid.SetColumn(accessory, 1); poseGroup.Children.Add(accessory);
        // Built now but placed later, in row 2 of the photography section.
        fixedActions = PhotoFixedActionControls(form);
        second.Children.Add(BoundText(c, "PhotoReferenceHelp", 12, "#A2A7B0"));
        var pickReferences = Button("从文件夹选择", () => f.PickStyleReferencesAsync()); pickReferences.Name = "PhotoReferenceFolder";
        var catalogStyle = Button("从风格库选择", () => f.PickPhotoStyleAsync()); catalogStyle.Name = "CreationPickPhotoStyle";
        // Photography controls: folder choice is compact and consistent across resolutions.
        var referenceSources = new Grid { Name = "PhotoReferenceSourceRow", Height = 36, ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        // The same sizing as the product source row, so the two rows line up.
        foreach (var referenceButton in new[] { pickReferences, catalogStyle }) { referenceButton.MinHeight = referenceButton.Height = 36; referenceButton.Padding = new Thickness(6, 4); referenceButton.HorizontalAlignment = HorizontalAlignment.Stretch; referenceButton.Margin = new Thickness(); referenceSources.Children.Add(referenceButton); }; Grid.SetColumn(catalogStyle, 1); second.Children.Add(referenceSources);
        // The style label, the background button and the background label all show only once a
        // style reference exists.
        var selectedStyle = BoundText(c, "PhotoStyleLabel", 12, "#A2A7B0"); selectedStyle.Name = "PhotoStyleLabel";
        selectedStyle.Bind(Visual.IsVisibleProperty, new Binding("HasPhotoStyleReference") { Source = c });
        second.Children.Add(selectedStyle);
        var backgroundChoice = Button("选择拍摄背景", () => f.PickPhotoBackgroundsAsync()); backgroundChoice.Name = "PhotoBackgroundsOpen";
        backgroundChoice.Bind(Visual.IsVisibleProperty, new Binding("HasPhotoStyleReference") { Source = c });
        second.Children.Add(backgroundChoice);
        var selectedBackground = BoundText(c, "PhotoStyleBackgroundLabel", 12, "#A2A7B0"); selectedBackground.Name = "PhotoBackgroundLabel";
        selectedBackground.Bind(Visual.IsVisibleProperty, new Binding("HasPhotoStyleReference") { Source = c });
        second.Children.Add(selectedBackground);
        second.Children.Add(PhotoBackgroundReferenceSection());
        referenceGallery = PhotoGallery(true, () => f.PickStyleReferencesAsync());
        second.Children.Add(referenceGallery);
        // Errors for the main reference image, plus one line per extra image slot bound to that
        // slot's Message and HasProblem.
        var refError = BoundText(c.Image, "Errors", 11, "#DB9B9B"); refError.Bind(Visual.IsVisibleProperty, new Binding("HasErrors") { Source = c.Image });
        var extraErrors = new ItemsControl { Name = "PhotoExtraErrors", ItemsSource = c.ExtraImages, ItemTemplate = new FuncDataTemplate<ExtraImageSlot>((slot, _) => { var t = BoundText(slot, "Message", 11, "#DB9B9B"); t.Bind(Visual.IsVisibleProperty, new Binding("HasProblem") { Source = slot }); return t; }) };
        var errors = Column(refError, extraErrors);
        // Single throws unless exactly one child is named PhotoBatchGallery.
        batch = first.Children.OfType<Control>().Single(x => x.Name == "PhotoBatchGallery");
        // Both galleries leave column 01 first, since a control can have only one parent. They
        // then share one cell of generationContent.
        first.Children.Remove(batch); first.Children.Remove(normal);
        var generationContent = new Grid();
        generationContent.Children.Add(normal); generationContent.Children.Add(batch);
        // Rows are header controls, the stretched gallery, then errors. The star row lets the
        // galleries take the leftover height.
        clothingSection = new Grid { Name = "PhotoClothingSection", RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 8 };
        clothingSection.Children.Add(first);
        clothingSection.Children.Add(generationContent);
        clothingSection.Children.Add(errors);
        Grid.SetRow(generationContent, 1); Grid.SetRow(errors, 2);
        // The reference gallery moves to row 1 of the photography section so it can stretch. The
        // fixed actions go below it in row 2.
        second.Children.Remove(referenceGallery);
        // The help text is found by matching its text to the current PhotoReferenceHelp. Single
        // throws unless exactly one TextBlock child matches. It is then moved to index 1, right
        // after the heading.
        referenceHelp = second.Children.OfType<TextBlock>().Single(x => x.Text == c.PhotoReferenceHelp);
        second.Children.Remove(referenceHelp); second.Children.Insert(1, referenceHelp);
        photographySection = new Grid { Name = "PhotoPhotographySection", RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 8 };
        photographySection.Children.Add(second);
        photographySection.Children.Add(referenceGallery);
        Grid.SetRow(referenceGallery, 1);
        photographySection.Children.Add(fixedActions);
        Grid.SetRow(fixedActions, 2);
        photographySection.SizeChanged += f.OnPhotographySectionSizeChanged;
        columns = new Grid { Name = "CreationWorkspaceColumns", ColumnSpacing = 14 };
        // Each section is framed and then wrapped in its own scroll, so each column scrolls on its
        // own.
        clothingPanel = ShootingPanel("CreationPhotoClothingPanel", clothingSection);
        identityPanel = ShootingPanel("CreationPhotoIdentityPanel", middle);
        photographyPanel = ShootingPanel("CreationPhotoPhotographyPanel", photographySection);
        clothingScroll = Scroll(clothingPanel); clothingScroll.Name = "CreationClothingScroll";
        identityScroll = Scroll(identityPanel); identityScroll.Name = "CreationIdentityScroll";
        photographyScroll = Scroll(photographyPanel); photographyScroll.Name = "CreationPhotographyScroll";
        columns.Children.Add(clothingScroll);
        columns.Children.Add(identityScroll);
        columns.Children.Add(photographyScroll);
        // The outer viewport also scrolls the whole three-column grid.
        viewport = Scroll(columns); viewport.Name = "CreationWorkspaceViewport";
        fixedActions.PropertyChanged += f.OnFixedActionsPropertyChanged;
        form.Children.Add(viewport);
        viewport.SizeChanged += f.OnViewportSizeChanged;
        // Composer changes re-run the layout, the outfit choices, the identity preview, the reference
        // help and the clear button; appearance changes refresh the preview and the clear button.
        changes = f.OnComposerPropertyChanged;
        appearanceChanged = f.OnAppearanceImagePropertyChanged;
        // The clear button needs both the specified-model mode and an actual appearance file.
        clearIdentity.IsVisible = c.IsImageIdentitySpecified && c.AppearanceImage.HasFile;
        // A second detach handler: OnFormDetached drops the layout, composer and appearance handlers.
        c.AppearanceImage.PropertyChanged += appearanceChanged; c.PropertyChanged += changes; form.DetachedFromVisualTree += f.OnFormDetached;
        // The layout runs last so every control and handler above already exists when the current
        // composer state is pushed into them.
        f.ApplyLayout();
        // The caller gets the root grid, which holds only the viewport.
        return form;
    }

    /// <summary>
    /// The three fixed-action slots, fixed actions 1–3 in grid columns 0–2: each shows its white
    /// model, opens the white-model manager for its own slot and can be cleared. The slots are
    /// rebuilt wholesale whenever a fixed action changes, and only while the expander is attached.
    /// </summary>
    private Control PhotoFixedActionControls(Control form)
    {
        // One composer backs every slot, the header summary and the clear actions.
        var c = vm.Composer;
        var slots = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 6 };
        var root = new Expander { Name = "PhotoFixedActions", HorizontalAlignment = HorizontalAlignment.Stretch, Content = slots };
        root.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerViewModel.ShowPhotoFixedActions)) { Source = c });
        void Rebuild()
        {
            slots.Children.Clear();
            // The captured actions are read at positions 0–2, so there must be at least three.
            var actions = c.CaptureFixedActions();
            root.Header = "固定动作 · " + c.PhotoFixedActionsSummary;
            for (var index = 0; index < 3; index++)
            {
                // Slots are 1-based for the names, the captions, the manager and
                // ClearImageFixedAction; index stays 0-based for the grid column.
                var slot = index + 1;
                // A null asset path means the slot has no preview. The same null check hides the
                // clear button.
                var assetPath = AIVideoStudio.Core.Services.PhotoFixedActionCatalog.ResolveAssetPath(actions[index], null);
                // An action that does not resolve shows the generic "选择白模" label instead of a
                // name.
                var label = AIVideoStudio.Core.Services.PhotoFixedActionCatalog.TryResolve(actions[index], out var name, out _) ? name : "选择白模";
                // slot is declared inside the loop, so each button's lambda keeps its own slot
                // number.
                var choose = Button("+ " + label, () => ShowWhiteModelManagerAsync(form, slot));
                choose.Name = "PhotoFixedActionChoose" + slot;
                choose.FontSize = 11;
                choose.Padding = new Thickness(4);
                var column = Column(Text("动作 " + slot, 11, "#F2F3F5"));
                if (assetPath != null)
                    column.Children.Add(PhotoPreview(assetPath, 320, null, 85, true, false, false));
                column.Children.Add(choose);
                var clear = Button("清空", () => c.ClearImageFixedAction(slot));
                clear.Name = "PhotoFixedActionClear" + slot;
                clear.IsVisible = assetPath != null;
                clear.FontSize = 11;
                column.Children.Add(clear);
                Grid.SetColumn(column, index);
                slots.Children.Add(column);
            }
        }
        // Rebuilds only for the three fixed-action properties and the summary; other composer
        // changes are ignored.
        System.ComponentModel.PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName is "ImageFixedAction1" or "ImageFixedAction2" or "ImageFixedAction3" or "PhotoFixedActionsSummary")
                Rebuild();
        };
        // Unhooked on detach so the long-lived view model does not keep a detached form alive.
        root.AttachedToVisualTree += (_, _) => { c.PropertyChanged -= changed; c.PropertyChanged += changed; Rebuild(); };
        root.DetachedFromVisualTree += (_, _) => c.PropertyChanged -= changed;
        // The first build runs at once, so the slots have content before the expander is attached.
        Rebuild();
        return root;
    }
}
