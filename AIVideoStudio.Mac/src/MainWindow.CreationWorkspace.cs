/*
 * Builds the main window's video creation workspace and wires the garment library and guided help
 * around it. CreationWorkspace hands image tasks, product videos and live videos to other pages.
 * For other videos it builds a three-panel form whose layout and subtitle follow the viewport size
 * and the composer's state. Garment settings changes compare a hashed login stamp and an account
 * scope, stored when a supplier import was recorded, to decide whether to stop the library and
 * reset the import session. The guide keeps a progress document per account scope. It shows an
 * invitation banner and opens a separate owned window that the main window closes with itself.
 */
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Checks run in order: an image task wins even if the presentation index is 3 (the "原创短片"
    /// option), and index 3 wins over live video; only the rest get the three-panel form.
    /// </summary>
    private Control CreationWorkspace()
    {
        if (vm.Composer.IsImageTask) return CreationPhotoWorkspace();
        if (vm.Composer.VideoPresentationIndex == 3) return ProductVideoPage(true);
        if (vm.Composer.IsLiveVideo) return CreationLiveVideoWorkspace();
        // The form is the root that gets returned; the reference-video wiring, panels and handlers
        // below all hang on it.
        var form = new Grid();
        WireReferenceVideoPreparation(form);
        // The middle column is fixed at 176 px and the outer two share the remaining width 1 :
        // 0.85. No column is assigned to the panels here; placement is left to the viewport size
        // handler wired below.
        var columns = new Grid { Name = "CreationWorkspaceColumns", ColumnDefinitions = new("*,176,.85*"), ColumnSpacing = 14 };
        // Row 0 holds the title and the zero-height option strip, row 2 the source buttons, row 3
        // both galleries and row 4 the replacement scope and accessory entry.
        var clothing = new Grid { RowDefinitions = new("Auto,Auto,Auto,*,Auto"), RowSpacing = 8 };
        var sourceTitle = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 };
        sourceTitle.Children.Add(Text("01  展示什么", 18, "#F2F3F5"));
        var subtitle = Text("穿搭和商品外观来自这里。", 12, "#F2F3F5");
        subtitle.Name = "VideoSourcesSubtitle";
        Grid.SetColumn(subtitle, 1);
        sourceTitle.Children.Add(subtitle);
        clothing.Children.Add(sourceTitle);
        var identity = CreationVideoIdentity(form);
        // ui is declared before the photography panel so the pick callback can close over it; the
        // callback reads ui only when it runs, after ui is assigned further down.
        CreationFormUi? ui = null;
        var photography = CreationVideoPhotography(form, () => ui!.PickReferenceAsync());
        var identityScroll = Scroll(identity);
        identityScroll.Name = "CreationIdentityScroll";
        var photographyScroll = Scroll(photography);
        photographyScroll.Name = "CreationPhotographyScroll";
        photographyScroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var clothingPanel = ShootingPanel("CreationVideoClothingPanel", clothing);
        var identityGrid = new Grid { RowDefinitions = new("*,Auto"), RowSpacing = 8 };
        identityGrid.Children.Add(identityScroll);
        var ownVoiceCard = CreationOwnVoiceCard(form);
        Grid.SetRow(ownVoiceCard, 1);
        identityGrid.Children.Add(ownVoiceCard);
        var identityPanel = ShootingPanel("CreationVideoIdentityPanel", identityGrid);
        var photographyPanel = ShootingPanel("CreationVideoPhotographyPanel", photographyScroll);
        columns.Children.Add(clothingPanel);
        columns.Children.Add(identityPanel);
        columns.Children.Add(photographyPanel);
        var viewport = Scroll(columns);
        viewport.Name = "CreationWorkspaceViewport";
        form.DetachedFromVisualTree += (_, _) => page.PropertyChanged -= (_, _) => { };
        var gallery = VideoGallery(form);
        Grid.SetRow(gallery, 3);
        clothing.Children.Add(gallery);
        // The single-video gallery shows only while the composer reports ShowSingleVideoInputs.
        gallery.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.ShowSingleVideoInputs)) { Mode = Avalonia.Data.BindingMode.Default, Source = vm.Composer });
        var storyControls = Column(CreationVideoReplacementScope(vm.Composer), CreationAccessoryEntry(form));
        Grid.SetRow(storyControls, 4);
        clothing.Children.Add(storyControls);
        // The batch gallery takes the same row 3 cell as the single-video gallery.
        var batchGallery = VideoBatchGallery();
        Grid.SetRow(batchGallery, 3);
        clothing.Children.Add(batchGallery);
        // The strip has zero height, no opacity and no hit testing, but it still holds five named
        // options, one column per presentation index 0 to 4.
        var modeAliases = new Grid { Name = "VideoPresentationSegments", Height = 0, Opacity = 0, IsHitTestVisible = false, ColumnDefinitions = new("*,*,*,*,*") };
        // One hidden presentation option: checked while the composer shows that presentation, a
        // click selects it.
        void CreationModeButton(string name, string label, int index)
        {
            var option = new RadioButton { Name = name, Content = label, GroupName = "VideoPresentationAliases" };
            // One-way binding: index 1, for example, checks only VideoCollectionChoice. The click
            // handler writes the index back, so selection flows through the composer, not through
            // the radio group.
            option.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.VideoPresentationIndex))
            { Source = vm.Composer, Mode = Avalonia.Data.BindingMode.OneWay, Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(value => value == index) });
            option.Click += (_, _) => vm.Composer.VideoPresentationIndex = index;
            Grid.SetColumn(option, index);
            modeAliases.Children.Add(option);
        }
        CreationModeButton("VideoOutfitsChoice", "单套", 0);
        CreationModeButton("VideoCollectionChoice", "多套合集", 1);
        CreationModeButton("VideoGroupChoice", "多人同框", 2);
        CreationModeButton("VideoProductChoice", "原创短片", 3);
        CreationModeButton("VideoLiveChoice", "LIVE 视频", 4);
        clothing.Children.Add(modeAliases);
        // The image source and catalog buttons share the free width equally; the detail button
        // gets a fixed 104 px column.
        var sources = new Grid { Name = "VideoSourceRow", ColumnDefinitions = new("*,*,104"), ColumnSpacing = 8, RowSpacing = 8 };
        var imageSource = VideoSourceEntry(form);
        // The product library fills the video's reference photos; detail images are added as on
        // the photo page.
        Task AddVideoCatalogPick() => PickCreationCatalogAsync(form, CatalogPickerTarget.VideoSources);
        Task AddDetailReference() => VideoChooseImagesAsync(form, detail: true);
        var catalogSource = Button("从商品库选择", () => AddVideoCatalogPick());
        catalogSource.Name = "CreationPickVideoCatalog";
        var details = Button("添加细节图", () => AddDetailReference());
        details.Name = "VideoDetailsButton";
        details.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.IsVideoSingle)) { Mode = Avalonia.Data.BindingMode.Default, Source = vm.Composer });
        details.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.ShowSingleVideoInputs)) { Mode = Avalonia.Data.BindingMode.Default, Source = vm.Composer });
        // All three entries get the same 36 px height and stretch to their cells; buttons also
        // drop their minimum width and use smaller padding and font so the labels fit.
        foreach (var source in new Control[] { imageSource, catalogSource, details })
        {
            source.Height = 36; source.Margin = new(); source.HorizontalAlignment = HorizontalAlignment.Stretch;
            if (source is Button actionButton) { actionButton.MinHeight = 36; actionButton.MinWidth = 0; actionButton.Padding = new(6, 4); actionButton.FontSize = 12; }
            sources.Children.Add(source);
        }
        Grid.SetColumn(catalogSource, 1); Grid.SetColumn(details, 2);
        Grid.SetRow(sources, 2);
        clothing.Children.Add(sources);
        // Below 296 px the row gains a second line and the detail button moves to column 0 of that
        // line. At 280 px, for example, rows become "Auto,Auto" and details sits at row 1, column
        // 0; at 296 px or more everything stays on one row.
        sources.SizeChanged += (_, e) =>
        {
            sources.RowDefinitions = e.NewSize.Width < 296 ? new("Auto,Auto") : new("Auto");
            Grid.SetColumn(catalogSource, 1); Grid.SetRow(catalogSource, e.NewSize.Width < 296 ? 0 : 0);
            Grid.SetColumn(details, e.NewSize.Width < 296 ? 0 : 2); Grid.SetRow(details, e.NewSize.Width < 296 ? 1 : 0);
            Grid.SetColumnSpan(imageSource, e.NewSize.Width < 296 ? 2 : 1);
        };
        // The panels sit side by side when the viewport is wide enough and stack otherwise; the
        // subtitle follows the presentation.
        ui = new CreationFormUi { c = vm.Composer, owner = this, form = form, viewport = viewport, columns = columns, photography = photography,
            clothingPanel = clothingPanel, identityPanel = identityPanel, photographyPanel = photographyPanel, identityScroll = identityScroll,
            photographyScroll = photographyScroll, clothing = clothing, modeAliases = modeAliases, sources = sources, details = details, subtitle = subtitle };
        // These hooks and the subtitle tracking are attached only after ui holds every control
        // they touch.
        viewport.SizeChanged += ui.OnViewportSizeChanged;
        form.DetachedFromVisualTree += ui.OnDetached;
        ui.Track(subtitle, ui.UpdateSubtitle, nameof(ComposerViewModel.VideoPresentationIndex));
        form.Children.Add(viewport);
        return form;
    }
    // Runs update now and again whenever one of the named composer properties changes, until
    // target leaves the visual tree.
    private void Watch(Control target, Action update, params string[] properties)
    {
        var composer = vm.Composer;
        void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (properties.Length == 0 || properties.Contains(e.PropertyName)) Dispatcher.UIThread.Post(update);
        }
        composer.PropertyChanged += Changed;
        target.DetachedFromVisualTree += (_, _) => composer.PropertyChanged -= Changed;
        update();
    }

    /// <summary>
    /// labels and values are parallel arrays of nine entries; index i pairs a caption with its
    /// scope, for example "整套" with FullLook.
    /// </summary>
    private Control CreationVideoReplacementScope(ComposerViewModel composer)
    {
        string[] labels = { "自动识别", "整套", "上装", "下装", "内搭", "鞋", "包", "配饰", "其他" };
        var values = new[] { VideoReplacementScope.Auto, VideoReplacementScope.FullLook, VideoReplacementScope.Top, VideoReplacementScope.Bottom, VideoReplacementScope.Inner, VideoReplacementScope.Footwear, VideoReplacementScope.Bag, VideoReplacementScope.Accessory, VideoReplacementScope.Other };
        var panel = new WrapPanel { ItemSpacing = 12, LineSpacing = 8 };
        // While the state writes the boxes, "updating" is true so the click handlers do not push
        // those programmatic changes back into the composer.
        var state = new ReplacementScopeState { composer = composer, boxes = new List<CheckBox>(), values = values };
        for (var i = 0; i < labels.Length; i++)
        {
            var value = values[i];
            // Each box is named after its enum value, for example "VideoReplacement-FullLook".
            var box = new CheckBox { Name = "VideoReplacement-" + value, Content = labels[i] };
            // Every box gets its own option object that carries its scope value and the shared
            // state.
            box.Click += new ReplacementScopeOption { value = value, box = box, state = state }.OnClick;
            state.boxes.Add(box); panel.Children.Add(box);
        }
        var expander = new Expander { Name = "VideoReplacementScope", HorizontalAlignment = HorizontalAlignment.Stretch, Content = panel };
        // The expander header shows the composer's summary text, so the collapsed control still
        // shows what is selected.
        expander.Bind(HeaderedContentControl.HeaderProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.ReplacementScopeSummary)) { Mode = Avalonia.Data.BindingMode.Default, Source = composer });
        var other = new TextBox { Name = "VideoReplacementOther", MaxLength = 200, Watermark = "描述要补充或替换的物品", TextWrapping = TextWrapping.Wrap };
        // The free-text box is two-way bound and capped at 200 characters.
        other.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(nameof(ComposerViewModel.ReplacementScopeOther)) { Mode = Avalonia.Data.BindingMode.TwoWay, Source = composer });
        var body = Column(Text("替换范围", 12, "#F2F3F5"), expander, other);
        // The state gets the body, the text box and its composer handler before the attach and
        // detach hooks are wired to it.
        state.body = body; state.other = other; state.changed = state.OnComposerChanged;
        body.AttachedToVisualTree += state.OnAttached;
        body.DetachedFromVisualTree += state.OnDetached;
        // Refresh once up front, because the handler only fires for later changes.
        state.Refresh(); return body;
    }
    /// <summary>
    /// Settable delegates and a factory that the detail production page uses for picking folders,
    /// supplements and a logo and for creating analysis services.
    /// </summary>
    public Func<Task<IReadOnlyList<string>>> DetailFolderPicker { get; set; }
    public Func<Task<IReadOnlyList<string>>> DetailSupplementPicker { get; set; }
    public Func<Task<string>> DetailLogoPicker { get; set; }
    public Func<string, DetailProductionAnalysisService> DetailAnalysisFactory { get; set; }
    /// <summary>
    /// The detail production view is created on first use and its Root is reused on later visits.
    /// </summary>
    private Control DetailProductionPage() => (detailProduction ??= new(this)).Root;
    /// <summary>
    /// Settable dependencies of the garment library: an HTTP client, pickers, an export reader and
    /// reveal and play actions.
    /// </summary>
    public HttpClient GarmentHttpClient { get; set; }
    public Func<Task<IReadOnlyList<string>>> GarmentImagePicker { get; set; }
    public Func<Task<string>> GarmentFolderPicker { get; set; }
    public Func<string, CancellationToken, Task<byte[]>> GarmentExportReader { get; set; }
    public Action<string> GarmentReveal { get; set; }
    public Func<CancellationToken, Task<(LibraryModel Model, string Path)?>> GarmentModelPicker { get; set; }
    public Action<string> GarmentPlay { get; set; }

    /// <summary>
    /// The generation counter moves only when the model session differs from the last one seen, so
    /// repeated calls with the same session bump it once. The increment is atomic.
    /// </summary>
    private void InvalidateGarmentSession()
    {
        var session = ModelSession;
        if (session == observedGarmentSession) return;
        observedGarmentSession = session;
        Interlocked.Increment(ref garmentAccountGeneration);
    }

    /// <summary>
    /// Dropping the reference after Stop means the next GarmentLibraryPage call builds a fresh
    /// view.
    /// </summary>
    private void StopGarmentLibrary(bool preserveSupplierImport = false)
    {
        garmentView?.Stop(preserveSupplierImport);
        garmentView = null;
    }

    /// <summary>
    /// The old token source is cancelled and then replaced, so later imports get an uncancelled
    /// token. Scope and stamp become empty strings, not null, because GarmentSettingsChanged reads
    /// their Length.
    /// </summary>
    private void ResetSupplierImportSession()
    {
        supplierImportLifetime.Cancel(); supplierImportLifetime.Dispose(); supplierImportLifetime = new();
        supplierImportActivity?.Stop(); supplierImportActivity?.Dispose(); supplierImportActivity = null;
        supplierImportPlan = null; supplierImportDirectory = supplierImportTargetProduct = supplierImportTargetName = null; supplierImportScope = supplierImportLoginStamp = "";
    }

    /// <summary>
    /// When signed out, the library always stops and the page is rebuilt if it is showing.
    /// </summary>
    private void GarmentSettingsChanged()
    {
        if (!CloudIdentity.IsSignedIn(Services.Settings))
        {
            StopGarmentLibrary();
            if (route == "商品库") page.Content = GarmentLibraryPage();
            return;
        }
        // && binds tighter than ||. An empty stamp or scope means no import was recorded and never
        // counts as a change. Otherwise a change is a different login stamp, or a scope that no
        // current token maps to.
        var sessionChanged = supplierImportLoginStamp.Length > 0 && supplierImportLoginStamp != SupplierLoginStamp()
            || supplierImportScope.Length > 0 && SupplierTokenForScope(supplierImportScope) is null;
        // A missing view counts as active, so with no session change nothing restarts. Signed in,
        // a restart happens only for an inactive view or a changed session.
        if ((garmentView?.Active ?? true) && !sessionChanged) return;
        StopGarmentLibrary();
        if (sessionChanged) ResetSupplierImportSession();
        if (route == "商品库") page.Content = GarmentLibraryPage();
    }

    private Control GarmentLibraryPage() { garmentView = new(this); return garmentView.Root; }
    /// <summary>
    /// Prefers the account token, falls back to the subaccount token, and gives "" when neither is
    /// set.
    /// </summary>
    private static string SupplierLoginToken() => string.IsNullOrWhiteSpace(Services.Settings.CloudAccountToken) ? Services.Settings.CloudSubaccountToken ?? "" : Services.Settings.CloudAccountToken;
    /// <summary>
    /// The stamp is the upper-case hex SHA-256 (64 characters) of the base URL, a newline and the
    /// login token. Changing either input changes the stamp, and only the hash is kept for
    /// comparison.
    /// </summary>
    private static string SupplierLoginStamp() => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ModelBaseUrl + "\n" + SupplierLoginToken())));

    /// <summary>
    /// Returns the first of the account and subaccount tokens whose account scope equals scope, or
    /// null. An empty scope never matches.
    /// </summary>
    private static string SupplierTokenForScope(string scope) => new[] { Services.Settings.CloudAccountToken, Services.Settings.CloudSubaccountToken }.FirstOrDefault(token => !string.IsNullOrWhiteSpace(token) && scope.Length > 0 && CatalogMediaSync.AccountScope(ModelBaseUrl, token) == scope);

    /// <summary>
    /// Bumps the locate generation, removes the highlight from its adorner layer when it sits in
    /// one, and unhooks the layout handler so the window stops reacting for it.
    /// </summary>
    private void ClearGuideLocation()
    {
        guideLocateGeneration++;
        (guideHighlight?.GetVisualParent() as AdornerLayer)?.Children.Remove(guideHighlight);
        guideHighlight = null;
        if (guideHighlightLayout is not null) LayoutUpdated -= guideHighlightLayout;
        guideHighlightLayout = null;
        guideError = null;
    }

    /// <summary>
    /// The banner starts hidden with empty texts; RenderGuideInvitation fills and shows it.
    /// </summary>
    private Border BuildGuideInvitation()
    {
        guideInvitationTitle = Text("", 14, "#F2F3F5"); guideInvitationTitle.Name = "GuideInvitationTitle";
        guideInvitationMessage = Text("", 12, "#B5BDD1"); guideInvitationMessage.TextWrapping = TextWrapping.Wrap;
        var text = new StackPanel { Spacing = 4 }; text.Children.Add(guideInvitationTitle); text.Children.Add(guideInvitationMessage);
        // When signed in, the start button opens the guide without a tour; when signed out, it
        // goes straight to the "account" tour.
        var start = Button("开始引导", () => OpenGuidedHelp(CloudIdentity.IsSignedIn(Services.Settings) ? null : "account")); start.Name = "GuideInvitationStart"; start.VerticalAlignment = VerticalAlignment.Center;
        // The scope is refreshed first so the dismissal is written to the current account's
        // progress document.
        var close = Button("×", () => { RefreshGuideScope(); guideDocument.InvitationDismissed = true; SaveGuideProgress(); RenderGuideInvitation(); }); close.Name = "GuideInvitationDismiss";
        close.MinWidth = 28; close.Padding = new(6); close.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(close, "关闭首次引导提示"); ToolTip.SetTip(close, "关闭提示，之后可从侧栏打开引导");
        var grid = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 10 };
        grid.Children.Add(text); Grid.SetColumn(start, 1); grid.Children.Add(start); Grid.SetColumn(close, 2); grid.Children.Add(close);
        guideInvitation = new() { Name = "GuideInvitation", IsVisible = false, Child = grid, Padding = new(12), Margin = new(0, 0, 0, 12), CornerRadius = new(10), Background = Brush.Parse("#252337"), BorderBrush = Brush.Parse("#574B7A"), BorderThickness = new(1) };
        return guideInvitation;
    }

    /// <summary>
    /// The timer re-renders the guide on every tick. Closing the main window stops the timer and
    /// closes the guide window it owns.
    /// </summary>
    private void InitializeGuidedHelp()
    {
        RefreshGuideScope(); RenderGuideInvitation();
        guideTimer.Tick += (_, _) => RenderGuidedHelp(); guideTimer.Start();
        Closed += (_, _) => { guideTimer.Stop(); guideWindow?.Close(); };
    }

    private void RefreshGuideScope()
    {
        var scope = GuidedTourScope.ForSettings(Services.Settings);
        if (scope == guideScope) return;
        // 进度按照账号分开保存；登录成功后继续原登录演练，其他账号不会沿用旧流程。
        var signedInApprovedEncounter = guideSession?.Definition.Id == "account" && guideWindow is not null;
        guideRehearsal = false;
        ClearGuideLocation();
        guideScope = scope;
        guideSession = null;
        guideRenderKey = null;
        guideError = null;
        // Only I/O and access errors are caught; the account then starts from an empty document
        // and the message is kept for display. Other exceptions propagate.
        try { guideDocument = guideStore.Load(scope); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { guideDocument = new(); guideError = "无法读取引导进度：" + exception.Message; }
        // The account tour restarts when it was already open, or when the user is signed out and
        // the guide window is open.
        if (signedInApprovedEncounter || (!CloudIdentity.IsSignedIn(Services.Settings) && guideWindow is not null)) StartGuidedTour("account");
    }

    private void SaveGuideProgress()
    {
        // A failed save keeps the in-memory document and records the message. The render key is
        // cleared on both paths.
        try { guideStore.Save(guideScope, guideDocument); guideError = null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { guideError = "进度未保存：" + exception.Message; }
        guideRenderKey = null;
    }

    /// <summary>
    /// The photo route splits by product photo versus photo; any route not listed falls back to the
    /// account tour.
    /// </summary>
    private string CurrentGuideTour() => route switch
    {
        "拍照片" when !vm.Composer.IsProductPhoto => "photo",
        "拍照片" => "flatlay",
        "拍视频" => "video",
        "风格拍摄场" => "style",
        "模特库" => "models",
        "任务历史" => "history",
        _ => "account"
    };

    private void RenderGuideInvitation()
    {
        // The sidebar tooltip is updated even when no banner was built.
        if (guideCenterEntry is not null) ToolTip.SetTip(guideCenterEntry, guideDocument.InvitationDismissed ? "操作引导" : "第一次使用？可先免费演练，再跟着引导准备素材。");
        if (guideInvitation is null) return;
        var signedIn = CloudIdentity.IsSignedIn(Services.Settings);
        guideInvitationTitle.Text = signedIn ? "跟着操作，快速开始" : "第一步：登录或注册";
        guideInvitationMessage.Text = signedIn ? "先免费演练，再跟着步骤准备素材。随时可从侧栏打开。" : "跟着图文步骤，了解登录与注册流程。";
        guideInvitation.IsVisible = !guideDocument.InvitationDismissed;
    }

    /// <summary>
    /// Opening the guide in any form counts as dismissing the invitation, and that is saved before
    /// the window appears.
    /// </summary>
    private void OpenGuidedHelp(string tour = null)
    {
        RefreshGuideScope();
        // 正式引导独立显示；用户从面板重新开始或登录进入时，都会离开免费演练。
        guideRehearsal = false;
        guideDocument.InvitationDismissed = true;
        SaveGuideProgress();
        RenderGuideInvitation();
        if (guideWindow is null)
        {
            // The host starts at 344 px wide, which matches the 400 px window minus the 56 px the
            // size handler subtracts.
            guideHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, MaxWidth = 344 };
            guideWindow = new()
            {
                Name = "GuidedHelpWindow",
                Title = "操作引导",
                FontFamily = FontFamily,
                Width = 400,
                Height = 620,
                MinWidth = 320,
                MinHeight = 420,
                Background = Brush.Parse("#20252D"),
                Foreground = Brush.Parse("#F2F3F5"),
                Content = new ScrollViewer { Content = guideHost, Padding = new(22), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
            };
            // The host width follows the client width minus 56 px, never below 200. The 320 px
            // minimum window gives 264.
            guideWindow.SizeChanged += (_, _) => { if (guideHost is not null && guideWindow is not null) guideHost.MaxWidth = Math.Max(200, guideWindow.ClientSize.Width - 56); };
            // Closing the guide window clears every field tied to it, so the next call builds a
            // new window.
            guideWindow.Closed += (_, _) => { ClearGuideLocation(); guideWindow = null; guideHost = null; guideRenderKey = null; guideExample?.Dispose(); guideExample = null; };
            guideWindow.Show(this);
        }
        guideWindow.Activate();
        // Without a tour, any session and location are cleared and the guide renders its default
        // view.
        if (tour is not null) StartGuidedTour(tour);
        else
        {
            ClearGuideLocation(); guideSession = null; guideRenderKey = null; RenderGuidedHelp();
        }
    }
}
