/*
 * Builds the main window's sidebar account summary and its sign-in menus, and runs the
 * administrator's account-access dialog, alongside the window state fields declared here. The
 * summary button has a signed-out or signed-in form, each in a compact version for a collapsed
 * sidebar or a full version, and each attaches a freshly built flyout that the button's Click
 * handler also shows. The account-access dialog is opened for administrators only, with at most
 * one at a time. It hands its rows, search and saves to an AccountAccessDialog state object. It
 * listens to settings changes while open and releases its window field and event hook once the
 * modal closes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using AIVideoStudio.App.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using AIVideoStudio.Mac.Updates;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private Window? accountAccessWindow;
    private Flyout? accountFlyout;
    private Window? topUpWindow;
    /// <summary>
    /// Each batch identity tuple pairs a session string and an employee id, and the two library
    /// tuples add a library identity string; a null value means no identity has been recorded.
    /// </summary>
    private (string Session, long EmployeeId, string LibraryIdentity)? batchPhotoLibraryIdentity;
    private (string Session, long EmployeeId, string LibraryIdentity)? batchVideoLibraryIdentity;
    private (string Session, long EmployeeId)? batchWorkspaceOwner;
    private WrapPanel? buyerShowGrid;
    private TextBlock? buyerShowStatus;
    private bool buyerShowSyncing;
    private Window? contactWindow;
    private CancellationTokenSource? accessoryPreparation;
    private AccessoryPickerController? accessoryPicker;
    private CatalogImagePickerController? catalogPicker;
    private CancellationTokenSource? catalogPreparation;
    private bool ownVoiceOpen;
    private bool choosingPhotoBackgrounds;
    private bool photoDirectoryPicking;
    private bool photoBatchWindowClosed;
    private long photoBatchSessionEpoch;
    private (string Base, string Account, string Sub, int? Id) photoBatchSession;
    private CancellationTokenSource? photoBatchOperation;
    private Func<Task>? photoBatchCallback;
    private PhotoFinishEditorWindow? photoFinishEditor;
    private bool photoFinishOwnerClosing, photoFinishOwnerRequest;
    private bool photoPreviewClosing, photoPreviewClosed;
    private CancellationTokenSource? photoStylePreparation;
    private PhotoStylePickerController? photoStylePicker;
    private WhiteModelWork whiteModelWork;
    private bool whiteModelManagerOpen;
    private string? quickStudioSession, quickStudioJobId, quickStudioStyleKey;
    private long quickStudioEpoch;
    private SubmissionFeedbackViewModel? quickStudioFeedback;
    private string? quickStudioAutoModelPath, quickStudioModelId;
    /// <summary>
    /// quickStudioResultIndex starts at -1, which lies outside every zero-based index, while the
    /// other two integers start at zero.
    /// </summary>
    private int quickStudioResolution, quickStudioAspect, quickStudioResultIndex = -1;
    private string? quickStudioQuote;
    private bool? quickStudioMaterialsHaveFace;
    private int referenceSelectionVersion;
    private CancellationTokenSource? videoBatchOperation;
    private Func<Task>? videoBatchCallback;
    private long videoBatchProviderEpoch;
    private (string Provider, string Model, string Resolution, string Analysis) videoBatchPricing;
    private bool videoDirectoryPicking;
    private CancellationTokenSource? batchReferenceSelection;
    private bool originalContentOpen;
    private bool accessoryRemovalOpen;
    private DetailProductionView? detailProduction;
    private GarmentLibraryView? garmentView;
    private SupplierImportActivity? supplierImportActivity;
    private SupplierImportPlan? supplierImportPlan;
    private string? supplierImportDirectory, supplierImportTargetProduct, supplierImportTargetName;
    private long garmentAccountGeneration;
    private string? observedGarmentSession;
    private string? guideScope;
    private GuidedTourSession? guideSession;
    private Window? guideWindow;
    private ContentControl? guideHost;
    private string? guideRenderKey, guideError;
    private Canvas? guideHighlight;
    private EventHandler? guideHighlightLayout;
    private int guideLocateGeneration;
    private bool guideRehearsal;
    private int guideRehearsalStep;
    private Avalonia.Media.Imaging.Bitmap? guideExample;
    private Border? guideInvitation;
    private TextBlock? guideInvitationTitle, guideInvitationMessage;

    /// <summary>
    /// Initialised with null! to silence nullable checks, so it must be assigned before its first
    /// use or member access will throw.
    /// </summary>
    private HistoryTaskLogController historyTaskLog = null!;
    private long historyLogGeneration;

    private HistoryWorkspace historyWorkspace = null!;
    /// <summary>
    /// Defaults to a no-op delegate, so calling it before a real handler is set does nothing
    /// instead of throwing.
    /// </summary>
    private Action<string> openHistoryFile = static _ => { };
    private ImagePreviewWindow? imagePreviewWindow;

    private LongVideoGenerationSession? longVideoSession;
    private CancellationTokenSource? longVideoAnalysisCts, longVideoPriceCts;
    private int longVideoAnalysisVersion;
    private bool longVideoHooked;
    private WrapPanel? lvImageTiles;
    private StackPanel? lvSegments;
    private TextBlock? lvReferenceLabel, lvReferenceMeta, lvIdentityLabel, lvBackgroundLabel, lvAccessoriesLabel, lvImageCount;
    private TextBlock? lvAnalysisBadge, lvAnalysisSummary, lvPlanSummary, lvWarning, lvGenerationStatus, lvFinalOutput, lvSelectedImageRole;
    private Button? lvAnalyzeButton, lvGenerateButton, lvOpenFinalButton;

    private readonly AIVideoStudio.App.ViewModels.MainViewModel vm;
    private readonly MacPicker picker;
    private readonly MacUpdater updater;
    private readonly Button sidebarToggle;
    private readonly ScrollViewer sidebarNavigationScroll;
    private Button? guideCenterEntry;
    private Button? outputDirectoryButton;
    private Control? businessStatus, businessRunning;
    private long creationOperationGeneration;
    private SubaccountManagementViewModel? management;
    private StackPanel? managementDetail;
    private bool navigating, closingConfirmed, askingToClose, sessionExpiredPromptOpen, sidebarCollapsed;
    private bool lastCreationLiveMode, lastCreationScriptMode;
    private (JobTaskKind TaskKind, int PhotoCaptureModeIndex, int VideoPresentationIndex) creationOwnershipMode;
    private bool showAccountJobs;
    private PrintCenterView? printCenter;
    private string? libraryIdentityPath, libraryIdentitySession, libraryIdentityModelId;
    private LibraryModel? libraryIdentityModel;
    private string? observedModelSession;
    private long modelSessionGeneration, libraryIdentityGeneration;

    /// <summary>
    /// Constant cap of four assets for the OOTD flow.
    /// </summary>
    private const int OotdMaxAssets = 4;
    private System.Text.Json.Nodes.JsonObject? ootdRecipe;
    private OotdNovelty? ootdNovelty;
    private int ootdInputMode;
    private int ootdResolution = 2;
    private bool ootdKeepOriginal, ootdPlanning, ootdSceneGenerating, ootdVideoGenerating, ootdRestored, ootdAttached, ootdPendingSceneGeneration;
    private CancellationTokenSource? ootdPlanCts, ootdSceneCts, ootdVideoCts;
    private JobRecord? ootdHistoryJob, ootdVideoHistoryJob;
    private RadioButton? ootdMode0, ootdMode1, ootdMode2, ootdMode3, ootdKeepOriginalRadio, ootdSpecifiedRadio;
    private Image? ootdAssetPreview, ootdIdentityPreview;
    private WrapPanel? ootdAssetStrip;
    private TextBlock? ootdAssetCount, ootdIdentityLabelText, ootdStatus, ootdQuote, ootdSummary;
    private ProgressBar? ootdProgress;
    private StackPanel? ootdResultHost;
    private TextBox? ootdTitleBox;
    private ComboBox? ootdResolutionBox, ootdDurationBox, ootdCountBox, ootdMusicBox;
    private CheckBox? ootdMusicCheck;
    private TextBlock? ootdMusicHint;
    private Button? ootdPrimary, ootdMissingButton;

    private ProductVideoViewModel productVideo = null!;
    private CancellationTokenSource? productVideoLifetime;
    private DispatcherTimer? productVideoPoller;

    private bool qianchuanAllowed;
    private (string Session, string EmployeeId, string? DisplayName, int? PositionRank)? qianchuanAccessScope;
    private long qianchuanAccessEpoch;
    private QianchuanView qianchuanView = null!;

    private ReleaseHighlightsWindow? releaseHighlightsWindow;
    private MacStartupUpdateCheck? startupUpdateCheck;
    private Window? releaseFeatureInstructions;
    private bool ordinaryStartupStarted;
    private Control? settingsPageOwner;
    private long settingsPageGeneration;
    private bool settingsDataBusy;
    private Func<Task<string?>>? settingsFolderPicker;
    private Window? settingsMigrationDialog;
    /// <summary>
    /// Defaults to a delegate returning false until another handler replaces it.
    /// </summary>
    private Func<bool> settingsUpdateRequestOwner = static () => false;
    private const string SettingsGuideUrl = "https://portal.example:18444/cloud/guide";
    private const string ShootingIntroKey = "1.5.2";
    private const string LegacyShootingIntroKey = "shooting-system-1.4.1";
    private ShootingIntroWindow? shootingIntroWindow;
    private bool shootingIntroScheduled;

    private StyleLibraryView? styleLibrary;
    private VideoDownloadView? videoDownload;

    /// <summary>
    /// Opens the account-access dialog, at most one at a time, for the signed-in administrator.
    /// Each row has a toggle that grants or withdraws the Qianchuan material right for one account.
    /// Every change is saved on the server first, then the account list is read again.
    /// </summary>
    private async Task ShowAccountAccessAsync()
    {
        // Anyone not signed in as an administrator gets no dialog and no message; the method
        // simply returns.
        if (!CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings))
        {
            return;
        }
        // Only one dialog may exist: a second request brings the open one to the front and returns
        // without building another.
        if (accountAccessWindow is not null)
        {
            accountAccessWindow.Activate();
            return;
        }
        // The session and settings are read once at open time and handed to the client and the
        // state object, so later changes do not reach them.
        var session = PhotoBatchSession();
        var settings = AIVideoStudio.App.Services.CloneCurrentSettings();

        // Linked to settingsLifetime, so cancelling that lifetime also cancels the dialog's work;
        // the using disposes it once the modal has closed and the method returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(settingsLifetime.Token);
        // The field is set before the dialog is shown so that a repeated call during the await
        // finds it and only activates it.
        var dialog = accountAccessWindow = ModelDialog("账号权限 · 千川素材", new Border(), 640, 720);
        dialog.Name = "AccountAccessWindow";
        // The AIVIDEO_CLOUD_BASE_URL environment variable, when set, takes precedence over the
        // saved cloud base URL; a missing account token is passed as an empty string.
        var client = new CloudEntitlementsClient(AIVideoStudio.App.Services.HttpClient,
            Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? settings.CloudBaseUrl,
            settings.CloudAccountToken ?? "",
            AIVideoStudio.App.Services.Logger.Write);
        var search = new TextBox { Name = "AccountAccessSearch", Watermark = "搜索账号邮箱或名称", MaxLength = 120 };
        var list = new StackPanel { Spacing = 8 };
        var message = Text("正在读取账号…", 13, "#F2F3F5");
        // The rows, the search and the saves run in the dialog state: each Qianchuan toggle saves
        // on the server, then reloads the account list, so checkbox state always comes from the
        // accounts list rather than from old controls.
        var state = new AccountAccessDialog { dialog = dialog, lifetime = cancellation, session = session, rows = list, accounts = new List<CloudAccountAccess>(), search = search, client = client, status = message };
        void Render() => state.RenderRows();
        // Settings changes trigger a re-render posted to the UI thread, and the render is skipped
        // while state.busy is set so a save in progress is not redrawn underneath it.
        void OnSettingsChanged() => Dispatcher.UIThread.Post(() =>
        {
            if (!state.busy)
            {
                Render();
            }
        });
        // Search, close, closed and opened events are handled by the state object, so the local
        // functions here only cover the settings hook.
        search.TextChanged += state.OnSearchChanged;
        var close = new Button { Content = "关闭", Name = "AccountAccessClose", MinHeight = 36 };
        close.Click += state.OnCloseClicked;
        var scroll = Scroll(list);
        dialog.Content = new Grid
        {
            RowDefinitions = new("Auto,Auto,*,Auto"),
            RowSpacing = 12,
            Margin = new Thickness(20),
            Children = { search, message, scroll, close },
        };
        // The search box keeps the default row 0, and the other three children are placed in rows
        // 1 to 3 to match the Auto, Auto, star, Auto layout, where only the scrolling list takes
        // the leftover height.
        Grid.SetRow(message, 1);
        Grid.SetRow(scroll, 2);
        Grid.SetRow(close, 3);
        // Subscribed just before showing and removed in the finally block, so the handler cannot
        // outlive the dialog even if ShowDialog throws.
        AIVideoStudio.App.Services.SettingsChanged += OnSettingsChanged;
        dialog.Closed += state.OnClosed;
        // The list loads on open.
        dialog.Opened += state.OnOpened;
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            AIVideoStudio.App.Services.SettingsChanged -= OnSettingsChanged;
            // The field is cleared only if it still refers to this dialog, so a different window
            // stored there is left in place.
            if (ReferenceEquals(accountAccessWindow, dialog)) accountAccessWindow = null;
        }
    }

    /// <summary>
    /// Builds the signed-out summary: a collapsed sidebar shows only a centred avatar, and an
    /// expanded one adds a two-line caption beside it.
    /// </summary>
    private Button BuildSignedOutAccountSummary()
    {
        var summary = AccountSummaryButton("打开登录与注册菜单");
        if (sidebarCollapsed)
        {
            summary.Content = AccountAvatar("登");
            summary.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        else
        {
            var copy = Column([
                Text("未登录", 14, "#F2F3F5"),
                Text("登录或注册新用户", 11, "#929AB0"),
            ]);
            copy.Spacing = 3;
            summary.Content = AccountSummaryLayout(AccountAvatar("登"), copy);
        }
        // The accountFlyout field is replaced on every build, so whichever summary was built last
        // owns it.
        accountFlyout = BuildSignedOutAccountFlyout();
        summary.Flyout = accountFlyout;
        // The Click handler posts ShowAt to the UI thread and reads accountFlyout when the post
        // runs, so it shows the flyout stored at that moment; the null check covers a field that
        // has since been cleared.
        summary.Click += (_, _) => Dispatcher.UIThread.Post(() => accountFlyout?.ShowAt(summary));
        ToolTip.SetTip(summary, "登录或注册冒泡AI");
        return summary;
    }

    /// <summary>
    /// Builds the signed-in summary; in expanded mode it adds a balance line and a trailing menu
    /// icon next to the avatar and name.
    /// </summary>
    private Button BuildSignedInAccountSummary()
    {
        // The display name read here sets the avatar initial and the collapsed tooltip once, at
        // build time.
        var title = CloudIdentity.SignedInDisplay(AIVideoStudio.App.Services.Settings);
        var summary = AccountSummaryButton("打开账户菜单");
        if (sidebarCollapsed)
        {
            summary.Content = AccountAvatar(AccountInitial(title), true);
            summary.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        else
        {
            // In expanded mode the name text is bound to the view model's SignedInDisplay, so it
            // follows later changes, unlike the initial and tooltip; NoWrap with character
            // ellipsis keeps long names on one trimmed line.
            var titleText = BoundText(vm, "SignedInDisplay", 14, "#F4F5FA");
            titleText.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
            titleText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            var copy = Column([titleText, AccountBalanceText("余额加载中…", 11, "#AEB5C8")]);
            copy.Spacing = 3;
            summary.Content = AccountSummaryLayout(AccountAvatar(AccountInitial(title), true), copy, CompactIcon("账户菜单"));
        }
        accountFlyout = BuildSignedInAccountFlyout();
        summary.Flyout = accountFlyout;
        summary.Click += (_, _) => Dispatcher.UIThread.Post(() => accountFlyout?.ShowAt(summary));
        // A collapsed sidebar hides the name, so its tooltip carries the name plus a hint; the
        // expanded form uses a shorter generic tip.
        ToolTip.SetTip(summary, sidebarCollapsed ? $"{title} · 点击查看账户与余额" : "查看账户信息");
        return summary;
    }

    /// <summary>
    /// Creates the shared summary button shell: a collapsed sidebar gets zero padding, a 40-pixel
    /// minimum height and the extra compact class, while an expanded one gets 10 padding and a
    /// 62-pixel minimum. The automation name is passed in so both summaries remain distinguishable.
    /// </summary>
    private Button AccountSummaryButton(string automationName)
    {
        var button = new Button
        {
            Name = "AccountSummaryButton",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = sidebarCollapsed ? new(0) : new(10),
            Margin = new(0, 12, 0, 0),
            MinHeight = sidebarCollapsed ? 40 : 62,
        };
        button.Classes.Add("account-summary");
        if (sidebarCollapsed) button.Classes.Add("compact");
        AutomationProperties.SetName(button, automationName);
        return button;
    }

    /// <summary>
    /// Lays out avatar, text and an optional trailing control in an Auto, star, Auto grid; the
    /// avatar keeps the default column 0, the text fills the middle, and all three are centred
    /// vertically.
    /// </summary>
    private static Grid AccountSummaryLayout(Control avatar, Control copy, Control? trailing = null)
    {
        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 10 };
        avatar.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(avatar);
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        // Without a trailing control the third Auto column stays empty and takes no width.
        if (trailing is not null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }
        return grid;
    }

    /// <summary>
    /// Builds the signed-out menu: a heading with a placeholder avatar, a separator, then Login and
    /// Register items that call the window's Login and Register handlers.
    /// </summary>
    private Flyout BuildSignedOutAccountFlyout()
    {
        var heading = Column([
            Text("欢迎使用冒泡AI", 16, "#F2F3F5"),
            Text("登录后同步余额与任务权限", 11, "#929AB0"),
        ]);
        heading.Spacing = 4;
        // The heading goes in the star column so the welcome text takes the width left after the
        // avatar.
        var switcher = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10 };
        switcher.Children.Add(AccountAvatar("新"));
        Grid.SetColumn(heading, 1);
        switcher.Children.Add(heading);
        var content = Column([
            switcher,
            AccountSeparator(),
            AccountMenuItem("登录", "登录", "LoginMenuItem", Login),
            AccountMenuItem("注册", "注册新用户", "RegisterMenuItem", Register),
        ]);
        content.Spacing = 4;
        return AccountFlyout(content);
    }

}
