/*
 * Keeps the garment detail's basic-attributes section and its product colour picker in step with
 * the loaded records, and works out which front photo serves as the primary source.
 * ClearBasicAttributes resets the attribute state, cancels the outstanding read and empties the
 * picker. BasicAttributesPanel builds the summary expander and an edit button whose handler opens
 * at most one AttributeEditor, tied to the garment, detail revision and catalog generation
 * captured at that moment. Colour changes, whether from the user or from rebuilding the choices,
 * invalidate the catalog and reselect the matching front source. The productColorChanging flag
 * brackets every change the code itself makes to the picker, so ProductColorChanged reacts only to
 * user selections.
 */
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Placeholder the summary falls back to each time the attributes are cleared.
        /// </summary>
        private const string EmptyAttributesSummary = "品类、颜色和版型尚未填写";

        JsonElement basicAttributes;
        JsonElement? basicAttributeReport;
        /// <summary>
        /// basicAttributesLoaded gates both the edit button and its click handler.
        /// attributeReadPending is checked by RestartPendingAttributeRead, which reloads only while
        /// a read is pending and nothing has loaded yet.
        /// </summary>
        bool basicAttributesLoaded, attributeReadPending;
        /// <summary>
        /// Token for the one attribute read being tracked; ClearBasicAttributes cancels it,
        /// disposes it and drops it.
        /// </summary>
        CancellationTokenSource? attributeRead;
        readonly TextBlock basicAttributesSummary;
        readonly ComboBox productColorChoice;
        readonly TextBlock productColorFallback;
        /// <summary>
        /// Held true around programmatic changes to productColorChoice so that ProductColorChanged
        /// ignores them. It must be reset after each such change, or real user selections would be
        /// dropped.
        /// </summary>
        bool productColorChanging;
        /// <summary>
        /// Colour name last selected; RefreshProductColorChoices uses it to find the same colour
        /// again by its content after ItemsSource has been replaced.
        /// </summary>
        string? productColorName;
        Button? basicAttributesEdit;
        /// <summary>
        /// Non-null while an editor is open; the edit handler refuses to open a second one.
        /// </summary>
        AttributeEditor? attributeEditor;
        JsonElement companion;
        string? primaryRole;
        string[]? companionSources;
        string[]? primarySources;
        CloudGarmentClient.CatalogCompanion[]? preparedCompanions;
        bool catalogChanging;
        long catalogRoleOperation;
        ComboBox? pairMode;
        readonly Image catalogPrimaryImage;
        /// <summary>
        /// Snapshot taken when the edit button is clicked; it is compared again before an editor
        /// error is shown.
        /// </summary>
        long catalogGeneration;
        bool catalogCollapsed;
        Border? catalogStrip;
        Grid? catalogProducts;
        Grid? catalogCompanionPanel;
        TextBlock? catalogPrimaryName;
        TextBlock? catalogCompanionName;
        TextBlock? catalogPlus;
        Button? catalogChoose;
        Button? catalogRemove;
        Button? catalogExpand;
        JsonElement companionPrimary;
        readonly Image catalogCompanionImage;
        Bitmap? catalogCompanionBitmap;
        string? catalogPrimaryPhotoId;
        string? catalogCompanionPhotoId;
        long catalogCompanionPhotoTicket;
        long catalogCompanionPhotoSelection;
        long catalogCompanionPhotoDetail;
        bool catalogCompanionPhotoLoading;
        string? catalogStripGarment;
        long catalogStripDetail;
        readonly Dictionary<string, DateTimeOffset> clientBoardQueries;
        bool directorBusy;
        readonly StackPanel generatedPanel;
        readonly Dictionary<string, (string, string)> gallerySelection;
        readonly HashSet<string> savingVideos;
        readonly Dictionary<string, string> videoOutputs;
        readonly Dictionary<string, string> videoSaveErrors;
        string? generatedTab;
        bool lookTrash;
        long generatedRevision;
        readonly Dictionary<string, Border> styleChoiceCards;
        readonly HashSet<string> expandedStyleDetails;
        readonly List<Flyout> styleChoiceMenus;
        string? styleChoicesProduct;
        string? styleChoicesSignature;
        readonly WrapPanel selectedStyleChips;
        readonly List<PendingRequest> pending;
        readonly HashSet<string> selectedStyles;
        readonly HashSet<string> sending;
        readonly List<JsonElement> favoriteStyles;
        readonly DispatcherTimer generationTimer;
        readonly NumericUpDown styleCount;
        readonly NumericUpDown variants;
        readonly ComboBox stylingGender;
        readonly ComboBox styleBatch;
        readonly StackPanel styleChoices;
        readonly TextBlock styleSelectedCount;
        Button? selectAllStyles;
        readonly ContentControl stylingModelPreview;
        readonly TextBlock stylingModelName;
        Button? stylingModelClear;
        LibraryModel stylingModel;
        Bitmap? stylingModelBitmap;
        string? stylingModelPath;
        bool polling;
        bool generationPreparing;
        (string, long)? explicitQueryPending;
        string? journalError;
        GarmentGalleryOrder boardOrder;
        Control? generationControls;
        Button? analyzeButton;
        Button? boardsButton;
        bool synchronizingGenerationMaterials;
        readonly TextBlock generationFee;
        readonly TextBlock generationTotalFee;
        readonly TextBlock generationStage;
        readonly TextBlock generationFeeDetail;
        readonly TextBlock styleResultStatus;
        readonly GarmentGenerationActivity generationActivity;
        readonly HashSet<Task> generationQueries;
        readonly CoalescedRefresh generationRefresh;
        readonly List<PendingRequest> groupActivity;
        Button? groupStyleTrashButton;
        readonly Dictionary<string, LookGalleryCard> lookGalleryCards;
        readonly List<string> lookGalleryOrder;
        string? lookGalleryContext;
        long lookSelectionEpoch;
        string? preferredLookSelection;
        string? preferredDeletedLook;
        readonly Dictionary<Control, Flyout> lookBoardMenus;
        readonly Grid lookGalleryGrid;
        ScrollViewer? lookGalleryViewport;
        readonly List<JsonElement> packages;
        readonly HashSet<string> atlasSaving;
        readonly Dictionary<string, object> materialEditing;
        readonly Dictionary<string, string> atlasErrors;
        string? selectedPackage;
        readonly TextBox materialSearch;
        readonly StackPanel materialList;
        readonly StackPanel materialDetail;
        readonly StackPanel materialsPanel;
        bool materialsActive;
        long materialRevision;
        readonly HashSet<CancellationTokenSource> materialOperations;
        CancellationTokenSource? materialRead;
        long materialLoadRevision;
        private const int ModelPhotoPageSize = 24;
        int modelPhotoPage;
        int modelPhotoPages;
        int modelPreviewSize;
        string? modelPhotoContext;
        string? modelPhotoSignature;
        CancellationTokenSource? modelPhotoPreviewLife;
        StackPanel? modelPhotoTools;
        StackPanel? modelPhotoPagination;
        TextBlock? modelPhotoEmpty;
        Grid? modelPhotoCenter;
        bool modelPhotoPreviewWarning;
        Border? modelPhotoToolsDrawer;
        Button? modelPhotoToolsTrigger;
        bool modelPhotoToolsOpen;
        readonly HashSet<string> selectedModelPhotos;
        readonly Dictionary<string, CheckBox> modelPhotoChecks;
        string? modelSelectionContext;
        bool modelCoverOnly;
        bool modelManagementBusy;
        bool syncingModelSelection;
        long modelManagementOperation;
        CancellationTokenSource? modelManagementLife;
        Button? modelCoverFilter;
        Button? modelSelectPage;
        Button? modelClearSelection;
        Button? modelBatchCover;
        Button? modelBatchDelete;
        TextBlock? modelSelectionCount;
        ComboBox? managedModelSize;
        string[]? modelPageIds;
        Button? modelZip;
        Button? modelUploadPhotos;
        Button? sharedTrashButton;
        Window? modelTrashDialog;
        readonly MainWindow owner;
        readonly CloudGarmentClient client;
        readonly CancellationTokenSource lifetime;
        CancellationTokenSource? reads;
        CancellationTokenSource? thumbnails;
        readonly SemaphoreSlim photoGate;
        readonly HashSet<Window> dialogs;
        bool editorSaving;
        readonly List<Bitmap> thumbnailsOwned;
        readonly Dictionary<StackPanel, List<Bitmap>> pickedBitmaps;
        readonly List<JsonElement> products;
        readonly List<JsonElement> groups;
        readonly List<JsonElement> records;
        readonly ContentControl body;
        readonly StackPanel library;
        readonly ScrollViewer libraryScroll;
        readonly Grid detail;
        readonly TextBlock pageHeading;
        readonly TextBlock pageCaption;
        readonly WrapPanel pageActions;
        readonly WrapPanel gallery;
        readonly TextBlock status;
        readonly TextBox search;
        readonly ComboBox sort;
        readonly ComboBox state;
        readonly ComboBox group;
        readonly Button renameGroup;
        readonly Button more;
        readonly Button create;
        readonly string session;
        readonly (string Model, string Login, string Token, int? Id) principal;
        readonly long principalEpoch;
        readonly long accountGeneration;
        readonly string cache;
        long revision;
        long filterRevision;
        /// <summary>
        /// Captured by the click handlers and compared on entry so that controls built for an
        /// earlier detail view do nothing.
        /// </summary>
        long detailRevision;
        int displayLimit;
        bool stopped;
        bool renderingGroups;
        string? garment;
        JsonElement product;
        readonly Dictionary<string, (string, Control)> productCards;
        readonly StackPanel productNavigation;
        readonly DispatcherTimer productNavigationTimer;
        string? navigationGroupId;
        long navigationOperation;
        bool navigationBusy;
        Action? refreshProductNavigationState;
        bool qianchuanImportOpen;
        readonly ComboBox sourceTypeFilter;
        readonly ComboBox sourceColorFilter;
        readonly TextBlock sourceCount;
        readonly TextBlock sourceDescription;
        readonly Image sourceImage;
        readonly StackPanel sourceTiles;
        readonly Dictionary<Image, Bitmap> sourcePhotos;
        CancellationTokenSource? sourcePhotoReads;
        List<JsonElement> sourceLibraryRecords;
        string? sourceLibraryGarment;
        /// <summary>
        /// Set by SelectCurrentColorFront to the front id of the chosen colour.
        /// </summary>
        string? selectedSource;
        /// <summary>
        /// Consulted by CurrentPrimarySourceId only when the selected colour yields no usable front
        /// record.
        /// </summary>
        string? explicitPrimarySource;
        int sourceVisibleLimit;
        long sourcePhotoVersion;
        long selectedPhotoVersion;
        /// <summary>
        /// Raised only while SelectCurrentColorFront changes the two source filter combos.
        /// </summary>
        bool sourceFiltersLoading;
        bool sourceHasColorCovers;
        bool sourceCoverWorking;
        Button? sourcePreviewButton;
        Button? sourceDeleteButton;
        Button? sourceCoverButton;
        int sourcePreviewOperations;
        int bookmarkOperations;
        int styleSelectionOperations;
        bool libraryStyleMode;
        readonly TextBlock selectedLibraryStyleName;
        readonly Image selectedLibraryStylePhoto;
        Control? analyzeStyleOptions;
        Control? libraryStyleOptions;
        Button? analyzeModeButton;
        Button? libraryModeButton;
        bool restoringStylingGender;
        string? stylingPreferenceCustomer;
        readonly TextBlock stylingGenderHint;
        Window? supplierWindow;
        bool supplierOwnsStatus;
        CancellationTokenSource? supplierDialogLifetime;
        readonly List<Bitmap> supplierBitmaps;
        bool sourceCollapsed;
        bool drawerOpen;
        bool sourceDrawerOpen;
        bool shortWorkspace;
        bool catalogBeforeShortWorkspace;
        Grid? pageHeader;
        StackPanel? pageHeaderCopy;
        WrapPanel? shortPageActions;
        ScrollViewer? workspaceSources;
        ScrollViewer? workspaceResults;
        ScrollViewer? generationScroll;
        Grid? contentHeader;
        WrapPanel? contentTabs;
        WrapPanel? contentActions;
        Button? drawerTrigger;
        Button? drawerClose;
        Button? sourceExpand;
        Border? drawerBackdrop;
        Control? workspaceGenerationControls;
        bool workspaceLayoutQueued;

        private void ClearBasicAttributes()
        {
            // Closing the editor and disabling the button first stops any edit from starting
            // against attributes that are about to be discarded.
            attributeEditor?.Close();
            if (basicAttributesEdit != null) basicAttributesEdit.IsEnabled = false;
            // Setting the field to null after Cancel and Dispose means a later clear never calls
            // Cancel on a disposed source, which would throw.
            attributeRead?.Cancel();
            attributeRead?.Dispose();
            attributeRead = null;
            // With the pending flag cleared, RestartPendingAttributeRead does nothing until a new
            // read sets it again.
            attributeReadPending = false;
            // default leaves the element Undefined, which is how the rest of the code can tell
            // that no attributes are present.
            basicAttributes = default;
            basicAttributeReport = null;
            basicAttributesLoaded = false;
            basicAttributesSummary.Text = EmptyAttributesSummary;
            // Clearing the items raises a selection change, so the flag is set first to keep
            // ProductColorChanged from acting on it. The picker is hidden and the fallback text
            // shown until colours are rebuilt.
            productColorChanging = true;
            productColorChoice.ItemsSource = null;
            productColorChoice.IsVisible = false;
            productColorFallback.IsVisible = true;
            productColorChanging = false;
        }

        Control BasicAttributesPanel()
        {
            // The summary TextBlock is one long-lived control that is reused on every rebuild, so
            // it goes through Detach before it becomes the expander's content again.
            Detach(basicAttributesSummary);
            // ??= keeps a name that was already assigned.
            basicAttributesSummary.Name ??= "GarmentBasicAttributesSummary";
            var section = Column(new Control[]
            {
                new Expander
                {
                    Name = "GarmentBasicAttributesExpander",
                    Header = new TextBlock { Text = "基础属性", TextWrapping = TextWrapping.Wrap, FontSize = 12 },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = basicAttributesSummary
                }
            });
            section.Spacing = 8;
            {
                // The garment id and revision are captured here. The handler compares them against
                // the live fields, so a button left over from an older detail view is inert.
                string id = garment!;
                long version = detailRevision;
                var edit = new Button
                {
                    Name = "GarmentBasicAttributesEdit",
                    Content = "编辑 / 识别资料",
                    IsEnabled = basicAttributesLoaded && !Archived(product),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                AttributeActionTokens(edit);
                basicAttributesEdit = edit;
                // The initializer's string content is replaced by a wrapping TextBlock so the
                // label can break across lines in a narrow column.
                edit.Content = new TextBlock
                {
                    Text = "编辑 / 识别资料",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };
                edit.Click += async (_, _) =>
                {
                    // Returns unless the view is active, the garment and revision are unchanged,
                    // the button is enabled, the attributes are loaded, the product is not
                    // archived and no editor is already open.
                    if (!Active || garment != id || detailRevision != version || !edit.IsEnabled
                        || !basicAttributesLoaded || Archived(product) || attributeEditor != null || id == null) return;
                    // The generation is read before CheckCatalog and passed to the editor, so the
                    // editor and the error check below both work against the same catalog
                    // selection.
                    long selection = catalogGeneration;
                    AttributeEditor? editor = null;
                    try
                    {
                        // An exception from CheckCatalog, the constructor or Show lands in the
                        // catch blocks. Cancellation is swallowed without any message.
                        CheckCatalog(id, version, selection);
                        editor = new AttributeEditor(this, id, version, selection);
                        attributeEditor = editor;
                        await editor.Show();
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception exception)
                    {
                        // The error is reported only if nothing has moved on since the click, so a
                        // failure from an abandoned view cannot overwrite the status of another
                        // garment.
                        if (Active && garment == id && detailRevision == version
                            && catalogGeneration == selection)
                            status.Text = "属性编辑未完成：" + exception.Message
                                + "，请重试。";
                    }
                    finally
                    {
                        // The field is cleared only while it still points at this editor, so an
                        // editor opened later is not forgotten.
                        if (editor != null && ReferenceEquals(attributeEditor, editor))
                            attributeEditor = null;
                    }
                };
                section.Children.Add(edit);
            }
            var inset = new Border
            {
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6),
                Background = Brush.Parse("#18FFFFFF"),
                Child = section
            };
            // Padding shrinks to 4 below a width of 160. For example, a width of 150 leaves 142
            // for the content instead of 130.
            inset.SizeChanged += (_, e) => inset.Padding = new Thickness(
                e.NewSize.Width < 160 ? 4 : 10);
            return inset;
        }

        /// <summary>
        /// Reads the string-array Tag of the selected colour and returns the first id that matches
        /// a primary FRONT record. For Tag [a, b], where a has no record and b is a primary front,
        /// the result is b. With no selection, or a Tag of another type, the result is null.
        /// </summary>
        string? CurrentColorFrontId()
            => productColorChoice.SelectedItem is ComboBoxItem { Tag: string[] ids }
                ? ids.FirstOrDefault(id => records.Any(r => Id(r) == id
                    && PrimaryMaterial(r) && SourceView(r) == "FRONT"))
                : null;

        string? CurrentPrimarySourceId()
        {
            // Priority order: the selected colour's front, then the explicit primary source, then
            // a cover chosen from original sources that are not BACK or MULTI, then the first
            // primary reference. If none of these exists, the result is null.
            string? color = CurrentColorFrontId();
            if (color != null) return color;
            var explicitCover = records.FirstOrDefault(r => Id(r) == explicitPrimarySource
                && PrimaryMaterial(r) && SourceView(r) == "FRONT");
            // FirstOrDefault returns a default JsonElement whose ValueKind is Undefined, so the
            // Object check is what separates a found record from no match.
            if (explicitCover.ValueKind == JsonValueKind.Object) return Id(explicitCover);
            var cover = GarmentMaterialPresentation.SelectCover(records.Where(r =>
                OriginalSource(r) && SourceView(r) is not ("BACK" or "MULTI")));
            if (cover.ValueKind != JsonValueKind.Object)
            {
                var reference = References(records, true).FirstOrDefault(PrimaryMaterial);
                return reference.ValueKind == JsonValueKind.Object ? Id(reference) : null;
            }
            return Id(cover);
        }

        void RefreshProductColorChoices()
        {
            // The previous name and effective front id are captured before the rebuild so that
            // both kinds of change can be detected afterwards.
            string? previous = productColorName;
            string? selectedColor = CurrentColorFrontId();
            productColorChanging = true;
            // A colour is kept only if its frontId, or frontPackId when frontId is absent, is a
            // primary FRONT record. Colours with the same name, with unnamed ones under one
            // placeholder, merge into a single item whose Tag lists every id. For example, two
            // "red" entries with ids x and y become one item tagged [x, y].
            ComboBoxItem[] colors = ArrayValue(PresentationAttributes, "colors").Where(color =>
                records.Any(r => Id(r) == (StringValue(color, "frontId") ??
                    StringValue(color, "frontPackId")) && PrimaryMaterial(r)
                    && SourceView(r) == "FRONT"))
                .GroupBy(color => StringValue(color, "name") ?? "未命名颜色")
                .Select(group =>
                {
                    string?[] ids = group.Select(color => StringValue(color, "frontId")
                        ?? StringValue(color, "frontPackId")).ToArray();
                    return new ComboBoxItem { Content = group.Key, Tag = ids };
                })
                .ToArray();
            productColorChoice.ItemsSource = colors;
            // The colour with the previous name is restored first. Because every group holds at
            // least one id, the fallback picks the first item whenever the list is not empty.
            productColorChoice.SelectedItem = colors.FirstOrDefault(item => Equals(item.Content, previous))
                ?? colors.FirstOrDefault(item => ((string[]?)item.Tag)?.Length > 0);
            // The picker shows only when something is selected; otherwise the fallback text takes
            // its place.
            productColorChoice.IsVisible = productColorChoice.SelectedItem != null;
            productColorFallback.IsVisible = !productColorChoice.IsVisible;
            productColorChanging = false;
            // The name is read back after the flag is reset, so it reflects whatever the selection
            // logic above settled on.
            productColorName = (productColorChoice.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // The catalog is invalidated only if the effective front id changed, which can happen
            // even under the same colour name when the group's ids resolve differently.
            if (selectedColor != CurrentColorFrontId()) InvalidateCatalog();
            UpdateGenerationFee();
            // The front photo is reselected when the colour name changed, when no source is
            // selected, or when the selected source is no longer among the library records.
            if (previous != productColorName || selectedSource == null
                || !sourceLibraryRecords.Any(r => Id(r) == selectedSource)) SelectCurrentColorFront();
        }

        void ProductColorChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selections the code makes itself, and any made while the view is inactive, are
            // ignored here.
            if (productColorChanging || !Active) return;
            productColorName = (productColorChoice.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // The catalog is invalidated before the front is reselected and the companion is
            // redrawn, so both steps work from the new colour.
            InvalidateCatalog();
            SelectCurrentColorFront();
            RenderCompanion();
        }

        void SelectCurrentColorFront()
        {
            // A colour with no primary front record leaves the current source and filters
            // untouched.
            string? id = CurrentColorFrontId();
            if (id == null) return;
            selectedSource = id;
            sourceFiltersLoading = true;
            // The type filter switches to the item tagged "__covers" when one exists, and the
            // colour filter goes back to its first entry. The grid is redrawn only once library
            // records have loaded.
            var photos = sourceTypeFilter.Items.OfType<ComboBoxItem>().FirstOrDefault(c =>
                c.Tag?.ToString() == "__covers");
            if (photos != null) sourceTypeFilter.SelectedItem = photos;
            sourceColorFilter.SelectedIndex = 0;
            sourceFiltersLoading = false;
            if (sourceLibraryRecords.Count > 0) RenderSourceGrid();
        }

        void SelectSourceColor(JsonElement r)
        {
            // This syncs in the reverse direction: choosing a product-front source moves the
            // picker to that source's colour. It does so only when the source belongs to exactly
            // one colour and a matching enabled item exists.
            if (SourceDisplayType(r) != "PRODUCT_FRONT") return;
            var names = SourceColors(Id(r));
            if (names == null || names.Length != 1) return;
            var color = productColorChoice.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(c => c.IsEnabled && c.Content?.ToString() == names[0]);
            if (color == null) return;
            // The change is bracketed by the flag and the name is set directly, so choosing a
            // source does not invalidate the catalog the way a user colour change does.
            productColorChanging = true;
            productColorChoice.SelectedItem = color;
            productColorChanging = false;
            productColorName = names[0];
        }

        /// <summary>
        /// Returns the named property, or an Undefined default when the value is not an object or
        /// lacks the key, so callers test ValueKind rather than catch.
        /// </summary>
        static JsonElement AttributeValue(JsonElement value, string key)
            => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item)
                ? item : default;

        void RestartPendingAttributeRead()
        {
            // A reload happens only for an active view with a garment, a read still pending and
            // nothing loaded yet.
            if (!Active || garment is not { } current || !attributeReadPending
                || basicAttributesLoaded) return;
            // Clearing first cancels the stale read and resets the picker, so the new load starts
            // from the same empty state a fresh detail view would have.
            ClearBasicAttributes();
            LoadBasicAttributes(current, detailRevision);
        }
    }
}
