/*
 * Builds the garment library workspace inside the main window. The constructor creates every
 * control and empty collection the view uses, snapshots the owner's account and photo-session
 * counters, sets up the HTTP client and the on-disk cache folder, and lays out the page header,
 * status line and body. It then wires the handlers: attaching the root to the visual tree starts
 * Refresh while the view is Active, and detaching calls Stop. Stop cancels the shared cancellation
 * sources, stops timers, closes dialogs and clears cached products, records and bitmaps. Static
 * helpers read strings, payloads and item arrays out of JSON records, and Action makes buttons
 * that disable themselves while their async work runs.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Every field, control and collection is assigned before InitializeGeneration and
        /// InitializeProductNavigation run and before the layout and handlers at the end touch
        /// them, so moving those calls earlier would let them see unset fields.
        /// </summary>
        public GarmentLibraryView(MainWindow owner)
        {
            // Starting values for the two spinners below, which clamp user input to 1..10 styles
            // and 1..5 products.
            const int defaultStyleCount = 5;
            const int defaultProductCount = 1;
            basicAttributesSummary = Text(
                EmptyAttributesSummary,
                13,
                "#ADB4C7");
productColorChoice = new ComboBox
            {
                Name = "GarmentProductColorChoice", MinWidth = 0,
                MinHeight = 40, Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsVisible = false
            };
            productColorFallback = Text("沿用商品原图", 12, "#ADB4C7");
            primaryRole = "AUTO";
            companionSources = [];
            primarySources = [];
            preparedCompanions = [];
            catalogPrimaryImage = new Image
            {
                Name = "GarmentCatalogPrimaryImage", Width = 48,
                Height = 58, Stretch = Stretch.Uniform
            };
            catalogCompanionImage = new Image
            {
                Name = "GarmentCatalogCompanionImage",
                Width = 48, Height = 58,
                Stretch = Stretch.Uniform
            };
            // Both indexes start at -1, outside any valid list position, so no companion photo
            // counts as selected or detailed yet.
            catalogCompanionPhotoSelection = -1;
            catalogCompanionPhotoDetail = -1;
            clientBoardQueries = [];
            generatedPanel = Column();
            gallerySelection = [];
            savingVideos = [];
            videoOutputs = [];
            videoSaveErrors = [];
            generatedTab = "LOOK_BOARD";
            styleChoiceCards = [];
            expandedStyleDetails = [];
            styleChoiceMenus = [];
            selectedStyleChips = new WrapPanel
            { Name = "GarmentSelectedStyleChips" };
            pending = [];
            selectedStyles = [];
            sending = [];
            favoriteStyles = [];
            // Created with a 5-second interval but not started here; Stop stops it.
            generationTimer = new DispatcherTimer
            { Interval = TimeSpan.FromSeconds(5) };
            styleCount = new NumericUpDown
            {
                Name = "GarmentStyleCount",
                Minimum = 1,
                Maximum = 10,
                Value = defaultStyleCount
            };
            variants = new NumericUpDown
            {
                Name = "GarmentVariantCount",
                Minimum = 1,
                Maximum = 5,
                Value = defaultProductCount
            };
            stylingGender = new ComboBox
            {
                Name = "GarmentStylingGender", ItemsSource = new[] { "女生", "男生" },
                SelectedIndex = 0
            };
            styleBatch = new ComboBox
            {
                Name = "GarmentStyleBatch",
                ItemsSource = new[] { "最新分析风格", "全部历史风格" },
                SelectedIndex = 0
            };
            styleChoices = Column();
            styleSelectedCount = Text("已选 0 / 0", 12, "#B7A6F9");
            stylingModelPreview = new ContentControl();
            stylingModelName = Text("指定模特（可选）", 13, "#F2F3F5");
            generationFee = Text("0 个风格 · 共 0 张", 12, "#ADB4C7");
            generationTotalFee = Text("合计 0 分", 13, "#F2F3F5");
            generationStage = Text(
                "1 选素材  ›  2 选风格  ›  3 确认生成",
                12, "#B7A6F9");
            generationFeeDetail = Text("每张 50 分 · 仅对实际提交的生成计费", 11,
                "#ADB4C7");
            styleResultStatus = Text("尚无风格结果，先分析风格或从风格库选择。", 13, "#ADB4C7");
            generationActivity = new GarmentGenerationActivity();
            generationQueries = [];
            generationRefresh = new CoalescedRefresh(TimeSpan.FromMilliseconds(40));
            groupActivity = [];
            lookGalleryCards = [];
            lookGalleryOrder = [];
            lookBoardMenus = [];
            lookGalleryGrid = new Grid
            {
                Name = "GarmentLookGrid",
                ColumnSpacing = 16,
                RowSpacing = 16
            };
            packages = [];
            atlasSaving = [];
            materialEditing = [];
            atlasErrors = [];
            materialSearch = new TextBox
            {
                Name = "GarmentMaterialSearch",
                Watermark = "搜索搭配素材",
                MinWidth = 220
            };
            materialList = Column();
            materialDetail = Column();
            materialsPanel = Column();
            materialOperations = [];
            modelPhotoPages = 1;
            modelPreviewSize = 1;
            modelPhotoContext = "";
            // Ordinal comparers make photo IDs match exactly and case-sensitively.
            selectedModelPhotos = new(StringComparer.Ordinal);
            modelPhotoChecks = new(StringComparer.Ordinal);
            modelSelectionContext = "";
            modelPageIds = [];
            lifetime = new();
            reads = new();
            thumbnails = new();
            photoGate = new(3);
            dialogs = [];
            thumbnailsOwned = [];
            pickedBitmaps = [];
            products = [];
            groups = [];
            records = [];
            body = new ContentControl();
            // Three columns: a fixed 290-pixel left pane, a middle pane taking the remaining
            // width, and a fixed 360-pixel right pane; the first row sizes to content and the
            // second fills the rest.
            detail = new Grid
            {
                Name = "GarmentDetailWorkspace",
                ColumnDefinitions = new("290,*,360"),
                RowDefinitions = new("Auto,*"),
                ColumnSpacing = 16,
                RowSpacing = 16
            };
            pageHeading = Text("商品库", 26, "#F2F3F5");
            pageCaption = Text("团队共享商品资料，原图与搭配素材归入同一个数字 ID。", 12, "#ADB4C7");
            pageActions = new WrapPanel
            { HorizontalAlignment = HorizontalAlignment.Right };
            gallery = new WrapPanel { Name = "GarmentGallery" };
            status = Text("正在加载商品…", 13, "#ADB4C7");
            search = new TextBox
            {
                Name = "GarmentSearch",
                Watermark = "搜索名称 / 数字 ID",
                MinWidth = 260
            };
            sort = new ComboBox
            {
                Name = "GarmentSort",
                ItemsSource = new[] { "最近添加", "商品名称" },
                SelectedIndex = 0
            };
            state = new ComboBox
            {
                Name = "GarmentState",
                ItemsSource = new[] { "正常商品", "已删除商品" },
                SelectedIndex = 0
            };
            group = new ComboBox
            {
                Name = "GarmentGroup",
                MinWidth = 180
            };
            session = ModelSession;
            principal = PhotoBatchSession();
            // The gallery shows 30 products at first; the load-more button adds 30, and search,
            // state and group changes reset it to 30.
            displayLimit = 30;
            productCards = [];
            productNavigation = new StackPanel
            {
                Name = "GarmentProductNavigation",
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 4, 0, 0),
                IsVisible = false
            };
            // Created with a 100 ms interval but not started here; Stop stops it.
            productNavigationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            navigationGroupId = "";
            sourceTypeFilter = new ComboBox
            {
                Name = "GarmentSourceTypeFilter",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0,
                MinHeight = 40,
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(8)
            };
            sourceColorFilter = new ComboBox
            {
                Name = "GarmentSourceColorFilter",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0,
                MinHeight = 40,
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(8)
            };
            sourceCount = Text("", 12, "#ADB4C7");
            sourceDescription = Text("点选下方图片查看", 13, "#F2F3F5");
            sourceImage = new Image
            {
                Name = "GarmentSourceImage",
                Height = 210,
                Stretch = Stretch.Uniform
            };
            sourceTiles = Column();
            sourcePhotos = [];
            sourcePhotoReads = new();
            sourceLibraryRecords = [];
            sourceVisibleLimit = 12;
            selectedLibraryStyleName =
                Text("", 14, "#F2F3F5");
            selectedLibraryStylePhoto =
                new Image { IsVisible = false, Width = 44, Height = 58 };
            stylingGenderHint =
                Text("切换后自动记住，下次沿用。", 12, "#ADB4C7");
            supplierBitmaps = [];
            this.owner = owner;
            // Interlocked.Read gives an untorn 64-bit read of the owner's counter as it stands
            // when this view is built.
            accountGeneration = Interlocked.Read(
                ref owner.garmentAccountGeneration);
            principalEpoch = Interlocked.Read(
                ref owner.photoBatchSessionEpoch);
            // The cache folder is named by the first ModelPhotoPageSize characters of the session
            // string; the range slice throws ArgumentOutOfRangeException if the session is shorter
            // than that.
            cache = Path.Combine(AppPaths.RootDirectory, "garment-cache",
                session[..ModelPhotoPageSize]);
            // Uses the owner's GarmentHttpClient when set, otherwise the app-wide client, and an
            // empty token when no cloud account token is stored.
            client = new(owner.GarmentHttpClient ?? App.Services.HttpClient,
                ModelBaseUrl,
                App.Services.Settings.CloudAccountToken ?? "",
                Path.Combine(AppPaths.RootDirectory, "garment-cache",
                "metadata"));
            InitializeGeneration();
            InitializeProductNavigation();
            status.Name = "GarmentStatus";
            create = Action("GarmentCreate", "新建商品", () => EditProduct(null));
            create.Classes.Add("primary");
            renameGroup = Action("GarmentRenameGroup", "修改分组", RenameGroup);
            // The work is synchronous, so it returns a completed task; for example a limit of 30
            // becomes 60 and Filter re-renders with the larger count.
            more = Action("GarmentMore", "加载更多", () =>
            {
                displayLimit += 30;
                Filter();
                return Task.CompletedTask;
            });
            groupStyleTrashButton = Action(
                "GarmentGroupStyleTrash", "按风格删除搭配",
                DeleteGroupStylesAsync);
            // Starts disabled, so the trash action cannot run until other code enables it.
            groupStyleTrashButton.IsEnabled = false;
            library = Column(Row(search, state, sort),
                Row(group, renameGroup, groupStyleTrashButton),
                gallery, more);
            libraryScroll = Scroll(library);
            pageHeading.FontWeight = FontWeight.SemiBold;
            // Two columns (copy and actions) over two rows; the second row holds the short actions
            // spanning both columns.
            pageHeader = new()
            { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), ColumnSpacing = 16 };
            pageHeaderCopy = Column(pageHeading, pageCaption, productNavigation);
            pageHeaderCopy.Spacing = 4;
            pageHeader.Children.Add(pageHeaderCopy);
            Grid.SetColumn(pageActions, 1);
            pageHeader.Children.Add(pageActions);
            shortPageActions = new WrapPanel
            {
                Name = "GarmentShortPageActions",
                IsVisible = false, ItemSpacing = 8, LineSpacing = 6
            };
            Grid.SetRow(shortPageActions, 1);
            Grid.SetColumnSpan(shortPageActions, 2);
            pageHeader.Children.Add(shortPageActions);
            // A header that changes height shifts everything below it, so the workspace layout is
            // queued again.
            pageHeader.SizeChanged += (_, _) => QueueWorkspaceLayout();
            // Rows: page header, status line, then the body filling the remaining height.
            Grid content = new()
            {
                Name = "GarmentLibraryWorkspace",
                RowDefinitions = new("Auto,Auto,*"), RowSpacing = 16
            };
            content.Children.Add(pageHeader);
            Grid.SetRow(status, 1); content.Children.Add(status);
            Grid.SetRow(body, 2); content.Children.Add(body);
            Root = content;
            // Only text changes requeue layout, because a longer or wrapped status line changes
            // the height left for the body.
            status.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBlock.TextProperty)
                    QueueWorkspaceLayout();
            };
            detail.SizeChanged += (_, _) => QueueWorkspaceLayout();
            // The owner window outlives this view and its event keeps a reference to this handler,
            // so Stop unsubscribes it first.
            owner.SizeChanged += OwnerWorkspaceSizeChanged;
            generatedPanel.KeyDown += LookGalleryKeyDown;
            // Escape is consumed only while the generation drawer is open; otherwise it passes on
            // to other handlers.
            detail.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && drawerOpen)
                {
                    CloseGenerationDrawer();
                    e.Handled = true;
                }
            };
            // Search, state and group changes start again from the first 30 products, while a sort
            // change keeps the current limit and only reorders.
            search.TextChanged += (_, _) => { displayLimit = 30; Filter(); };
            sort.SelectionChanged += (_, _) =>
            {
                Filter();
                refreshProductNavigationState?.Invoke();
            };
            state.SelectionChanged += (_, _) => { displayLimit = 30; Filter(); };
            // The renderingGroups flag ignores selection changes raised while the group list
            // itself is being rebuilt, avoiding a filter pass per rebuilt item.
            group.SelectionChanged += (_, _) =>
            {
                if (!renderingGroups) { displayLimit = 30; Filter(); }
            };
            // The handler is async void, so cancellation is caught here; any other exception from
            // Refresh is not caught.
            Root.AttachedToVisualTree += async (_, _) =>
            {
                try { if (Active) await Refresh(); }
                catch (OperationCanceledException) { }
            };
            Root.DetachedFromVisualTree += (_, _) => Stop();
        }

/// <summary>
/// Returns the property as text, or "" when x is not an object or lacks the key;
/// JsonElement.ToString turns JSON true into "True" and null into "", which is why the flag checks
/// below accept "True".
/// </summary>
private static string S(JsonElement x, string key) =>
            x.ValueKind == JsonValueKind.Object &&
            x.TryGetProperty(key, out var v) ? v.ToString() : "";
        /// <summary>
        /// Missing payloads yield a default element whose ValueKind is Undefined, which S and Items
        /// then treat as empty.
        /// </summary>
        private static JsonElement P(JsonElement x) =>
            x.ValueKind == JsonValueKind.Object &&
            x.TryGetProperty("payload", out var p) ? p : default;
        private static string Id(JsonElement x) => S(x, "record_id");
        /// <summary>
        /// Deleted also accepts "2", while Archived accepts only "true", "True" or "1".
        /// </summary>
        private static bool Deleted(JsonElement x) =>
            S(x, "deleted") is "true" or "True" or "1" or "2";
        private static bool Archived(JsonElement x) =>
            S(x, "archived") is "true" or "True" or "1";
        /// <summary>
        /// Any missing or unrecognised scope, for example "TOP", falls back to "AUTO".
        /// </summary>
        private static string Scope(JsonElement x) =>
            S(x, "target_scope") is "UPPER" or "LOWER" or "SET" or "FULL_BODY"
                ? S(x, "target_scope") : "AUTO";
        /// <summary>
        /// Every value other than the four known scopes, including "AUTO", gets the automatic
        /// label.
        /// </summary>
        private static string ScopeLabel(string scope) => scope switch
        {
            "UPPER" => "上装",
            "LOWER" => "下装",
            "SET" => "套装",
            "FULL_BODY" => "连身服装",
            _ => "自动识别"
        };
        /// <summary>
        /// Percent-encodes a value for use inside a URL path or query.
        /// </summary>
        private static string E(string value) => Uri.EscapeDataString(value);
        /// <summary>
        /// Each element is cloned so the array stays usable after the source JsonDocument is
        /// disposed; a missing items property gives an empty array, while a non-array value makes
        /// EnumerateArray throw.
        /// </summary>
        private static JsonElement[] Items(JsonElement x) =>
            x.ValueKind == JsonValueKind.Object && x.TryGetProperty("items", out var i)
                ? [.. i.EnumerateArray().Select(i => i.Clone())] : [];
        /// <summary>
        /// Builds a button that runs work on click and disables itself until the work finishes, so
        /// a second click cannot start the same work twice.
        /// </summary>
        private Button Action(string name, string label, Func<Task> work)
        {
            Button result = new()
            {
                Name = name, Content = label,
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 2, 6, 2)
            };
            result.Click += async (_, _) =>
            {
                // IsEffectivelyEnabled is also false when a parent is disabled, so clicks on a
                // disabled button or after the view stops do nothing.
                if (!Active || !result.IsEffectivelyEnabled) return;
                result.IsEnabled = false;
                // Cancellations, including those thrown by CheckOwnership, end silently; other
                // errors are shown in the status line only while the view is still Active.
                try { await work(); }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    if (Active) status.Text = $"{error.Message} 可刷新或重试。";
                }
                finally
                {
                    if (Active)
                    {
                        // Buttons tagged "paid-generation" come back enabled only when the current
                        // product is not archived and journalError is null; for example an
                        // archived product leaves them disabled, while every other button is
                        // re-enabled.
                        result.IsEnabled = result.Tag is not "paid-generation" ||
                            (!Archived(product) && journalError is null);
                        // The fee summary is recomputed after the analyze or boards action, since
                        // their work can change what a generation would cost.
                        if (result == analyzeButton || result == boardsButton)
                            UpdateGenerationFee();
                    }
                }
            };
            return result;
        }

        /// <summary>
        /// Throws OperationCanceledException when the view is inactive, the current garment differs
        /// from expected, or detailRevision no longer equals version; for example a captured
        /// version of 4 with detailRevision now 5 throws, and the Action and attach handlers
        /// swallow that exception.
        /// </summary>
        private void CheckOwnership(string? expected = null, long? version = null)
        {
            if (!Active || expected is not null && garment != expected ||
                version is long captured && detailRevision != captured)
            throw new OperationCanceledException();
        }

        /// <summary>
        /// The stopped flag makes Stop run once; later calls, such as a detach after an explicit
        /// Stop, return immediately.
        /// </summary>
        public void Stop(bool preserveSupplierImport = false)
        {
            if (stopped) return;
            owner.SizeChanged -= OwnerWorkspaceSizeChanged;
            stopped = true; StopSupplierImport(preserveSupplierImport);
            ClearLookGallery(); CancelModelManagement();
            InvalidateProductNavigation();
            productNavigationTimer.Stop();
            refreshProductNavigationState = null;
            CloseStyleChoiceMenus();
            generationTimer.Stop(); ClearStylingModelPhoto(); ClearBasicAttributes();
            ResetSourceLibrary();
            // Cancelling these sources ends pending loads, reads and thumbnail work that use their
            // tokens.
            CancelMaterialOperations(); lifetime.Cancel(); reads.Cancel();
            thumbnails.Cancel();
            // Iterates over a copy so the loop is not disturbed if closing a dialog changes the
            // list.
            foreach (var dialog in dialogs.ToArray()) dialog.Close();
            ClearCatalogCompanionPhoto(); ClearThumbnails();
            products.Clear(); records.Clear(); groups.Clear();
            // Iterates over a copy of the keys so releasing a panel can change the dictionary
            // without breaking the loop.
            foreach (var panel in pickedBitmaps.Keys.ToArray()) ReleasePicked(panel);
        }
    }
}
