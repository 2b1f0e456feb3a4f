/*
 * Loads promoted products for the Qianchuan view and holds the state and helpers of the style
 * library view. QianchuanView.CheckAsync checks authorization, gets the main account id (fetching
 * and saving it if it is missing), then loads shops and every product page before replacing the
 * list shown. StyleLibraryView keeps one background batch per style. BackgroundBatch wires a
 * per-style folder, billing and an image generator into that batch and pushes its updates to the
 * UI thread. Small static helpers read text, numbers and reason codes from JSON batch rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class QianchuanView
    {
        /// <summary>
        /// Returns at once when the view is inactive or a load is already running. busy stays set
        /// across every await, so a second call cannot start a parallel load, and the finally block
        /// always clears it.
        /// </summary>
        internal async Task CheckAsync()
        {
            if (!Active || busy) return;
            busy = true;
            UpdateActions();
            try
            {
                // Authorization is read again on every call. If the view was deactivated during
                // the await, nothing is changed, although finally still clears busy.
                authorized = await owner.QianchuanAllowedAsync();
                if (!Active) return;
                if (!authorized)
                {
                    Revoke();
                    return;
                }
                // When settings hold no main account id, it is fetched from the cloud account
                // endpoint and saved, so later calls skip that request.
                var mainId = AIVideoStudio.App.Services.Settings.CloudMainAccountId?.ToString() ?? "";
                if (mainId.Length == 0)
                {
                    var settingsClient = new CloudAccountClient(AIVideoStudio.App.Services.HttpClient, AIVideoStudio.App.Services.Logger.Write);
                    var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
                    // Example: a root of "x/api/" becomes "x/api/cloud", while a root already
                    // ending in "/cloud", in any letter case, is kept as is.
                    var root = session.Item1.TrimEnd('/');
                    if (!root.EndsWith("/cloud", StringComparison.OrdinalIgnoreCase)) root += "/cloud";
                    // The account token is used first. The subaccount token is used only when the
                    // account token is null, and an empty string when both are null.
                    var token = settings.CloudAccountToken ?? settings.CloudSubaccountToken ?? "";
                    var result = await settingsClient.MeAsync(root, token, lifetime.Token);
                    Check();
                    // Settings are cloned again after the request instead of reusing the earlier
                    // copy, so the save changes only CloudMainAccountId in whatever settings are
                    // current at that point.
                    var current = AIVideoStudio.App.Services.CloneCurrentSettings();
                    current.CloudMainAccountId = result.Item1.Id;
                    AIVideoStudio.App.Services.SaveSettings(current);
                    Check();
                    mainId = result.Item1.Id.ToString();
                }
                status.Text = "正在读取推广商品…";
                var promotion = new QianchuanPromotionClient(AIVideoStudio.App.Services.HttpClient);
                var stores = await promotion.GetShopsAsync(mainId, lifetime.Token);
                Check();
                // Progress callbacks are posted to the dispatcher. A callback is ignored if the
                // view can no longer be used or the load has already finished, so a late count
                // cannot overwrite the final status.
                var collection = await promotion.GetAllProductsAsync(
                    mainId,
                    progress: (loaded, total) => Dispatcher.UIThread.Post(() =>
                    {
                        if (CanUse && busy)
                            status.Text = $"正在读取推广商品… {loaded}/{total}";
                    }),
                    cancellation: lifetime.Token);
                Check();
                // Old results are replaced only after both requests succeed. A shop id that
                // appears twice keeps its last display name. Selection, details and bitmaps are
                // reset because they may refer to products that are no longer loaded.
                shops.Clear();
                foreach (var shop in stores) shops[shop.Id] = shop.DisplayName;
                products.Clear();
                products.AddRange(collection.Products);
                selection.Clear();
                selected = null;
                details.Children.Clear();
                ClearBitmaps();
                Filter();
                // For a truncated collection, the message shows Total next to the number actually
                // loaded and asks the user to narrow the shop range.
                status.Text = collection.Truncated
                    ? $"共 {collection.Total} 款，已加载 {products.Count} 款，请缩小店铺范围后重试。"
                    : $"共 {collection.Total} 款推广商品 · {stores.Count} 个店铺";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is ignored without a message. Other failures empty the product and
                // filtered lists, unbind the list and show the error, but only while the view is
                // still active.
                if (Active)
                {
                    products.Clear();
                    filtered.Clear();
                    list.ItemsSource = null;
                    status.Text = "读取推广商品失败：" + ex.Message;
                }
            }
            finally
            {
                busy = false;
                if (Active) UpdateActions();
            }
        }
    }

    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// One batch per StyleId, so repeated requests for a style reuse the same batch and its
        /// single Changed subscription.
        /// </summary>
        private readonly Dictionary<string, StyleBackgroundBatch> backgroundBatches = [];
        private readonly Dictionary<string, CancellationTokenSource> backgroundOperations = [];
        private readonly string batchTeamScope;
        private readonly CloudGarmentClient batchGarments;
        private BatchOperation? batchOperation;
        /// <summary>
        /// Ticks every four seconds.
        /// </summary>
        private readonly DispatcherTimer batchTracking = new() { Interval = TimeSpan.FromSeconds(4) };
        private JsonElement[] batchSnapshots = [];
        private bool batchReading, trackingBusy;
        private long batchProgressVersion, mutationVersion;
        private int readVersion;
        private int detailVersion;
        private int filterVersion;
        private bool batchTrackingStarted;
        private Button? batchProgressButton;
        private bool stopped, busy;
        private List<AIVideoStudio.Core.Services.StyleLibraryStyle> styles = [], trash = [];
        private List<AIVideoStudio.Core.Services.PublicStyle> publicStyles = [];
        private List<AIVideoStudio.Core.Services.StyleLibraryItem> items = [];
        private AIVideoStudio.Core.Services.StyleLibraryStyle? selected;
        private Grid? detailGrid;
        private Control? detailLeft, detailRight;
        private string? photoId;
        private Button? detailAnalysisAction;
        private string tab = "图片";
        private readonly TextBlock status = new() { Foreground = Brush.Parse("#F85149") };
        private readonly TextBlock counts = new() { Foreground = Brush.Parse("#A3ACB8"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
        private readonly TextBlock introduction = new()
        {
            Text = "作品存储前 5 个分析镜头与商品图，用于复用镜头、角色、场景和开场参照；商品地图不包含动作、镜头或剧情。",
            Foreground = Brush.Parse("#A3ACB8"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.WrapWithOverflow
        };
        private readonly Border legacyNotice = new();
        private readonly TextBlock legacyNoticeText = new()
        {
            Foreground = Brush.Parse("#FFDFA5"),
            FontSize = 12,
            TextWrapping = TextWrapping.WrapWithOverflow
        };
        private TextBlock? dialogMessage;
        private readonly ContentControl body = new();
        private readonly TextBox search = new() { Width = 220, Watermark = "模糊搜索", FontSize = 12, Padding = new Thickness(10, 5), Height = 30, MinHeight = 30 };
        private readonly ComboBox filter = new() { Width = 150, Height = 30, MinHeight = 30, FontSize = 12, Padding = new Thickness(8, 4) };
        private readonly ComboBox visibility = new() { Width = 132, IsVisible = false, Height = 30, MinHeight = 30, FontSize = 12, Padding = new Thickness(8, 4) };
        private readonly WrapPanel filters = new();
        private readonly Button back = new() { Content = "返回" }, create = new() { Content = "新建风格" };
        private readonly Grid header = new();
        private readonly WrapPanel headerActions;
        private readonly DispatcherTimer tracking = new() { Interval = TimeSpan.FromSeconds(4) };
        private readonly Dictionary<string, CoverWork> coverWork = [];
        private GalleryCard[] cards = [];
        private int columns = 1;
        private double galleryImageHeight = 220;
        private ListBox gallery = new();
        private readonly Dictionary<Image, ImagePreviewEntry> enlargedImages = [];
        /// <summary>
        /// Admits at most four holders at once.
        /// </summary>
        private readonly SemaphoreSlim generatedImages = new(4, 4);
        private CancellationTokenSource? generatedLifetime;
        private readonly List<GeneratedCard> generatedCards = [];
        private readonly CloudStyleMatchClient matchClient;
        private readonly MainWindow owner;
        private readonly CloudStyleLibraryClient client;
        private readonly Func<bool> ownerValid;
        private readonly string scope;
        private readonly bool signedIn;
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Admits at most four holders at once.
        /// </summary>
        private readonly SemaphoreSlim images = new(4, 4);
        private readonly HashSet<Task> work = [];
        private readonly HashSet<Bitmap> bitmaps = [];
        private readonly HashSet<Action> releases = [];
        private readonly Dictionary<string, Button> tabButtons = [];
        /// <summary>
        /// Builds a new journal on every call. Analysis uses the style-analysis-requests folder
        /// with 20 as its third argument; otherwise it uses style-library-requests with 8. Both are
        /// keyed by scope.
        /// </summary>
        private AIVideoStudio.Core.Services.StyleExtractionJournal Journal(bool analysis)
            => new(Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, analysis ? "style-analysis-requests" : "style-library-requests"), scope, analysis ? 20 : 8);
        private AIVideoStudio.Core.Services.StyleExtractionJournal AccessoryJournal
            => new(Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "style-accessory-requests"), scope, 20);

        /// <summary>
        /// Returns the cached batch for the style if one exists. Otherwise it builds a folder path,
        /// billing and a generator for the current account, creates the batch, subscribes to its
        /// changes and caches it. It throws when no account scope can be derived.
        /// </summary>
        private AIVideoStudio.Core.Services.StyleBackgroundBatch BackgroundBatch(AIVideoStudio.Core.Services.StyleLibraryStyle style)
        {
            if (backgroundBatches.TryGetValue(style.StyleId, out var existing)) return existing;
            var account = AIVideoStudio.App.Services.CloneCurrentSettings();
            // The clone's base URL is replaced before the account scope is derived, and the
            // billing lambda later returns this same modified clone.
            account.CloudBaseUrl = ModelBaseUrl;
            var accountScope = DetailProductionAnalysisService.GetAccountScope(account);
            if (string.IsNullOrEmpty(accountScope))
                throw new InvalidOperationException("请先登录再管理背景。");
            // The folder name is the first 24 hex characters (12 bytes) of the SHA-256 of the
            // UTF-8 StyleId. This gives a fixed-length, path-safe name whatever characters the id
            // contains.
            var directory = Path.Combine(
                AppPaths.RootDirectory,
                "style-backgrounds",
                accountScope,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(style.StyleId))).Substring(0, 24));
            var http = owner.StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient;
            var billing = new FixedImagePriceBilling(
                new AIVideoStudio.Core.Services.CloudBillingClient(http, () => account, AIVideoStudio.App.Services.Logger.Write),
                50);
            var generator = new FirstFrameGenerator(http, billing, AIVideoStudio.App.Services.Logger.Write)
            {
                Resolution = "2K",
                ProviderId = "aiimage-shot",
                ModelId = "image-2.5-sunburst"
            };
            // The prompt is built once, validated here, and shared by every item the batch
            // generates.
            var prompt = StyleBackgroundPlatePrompt.Build();
            PhotoEnglish.Validate(prompt);
            AIVideoStudio.Core.Services.StyleLibraryStyle? published = null;
            var batch = new AIVideoStudio.Core.Services.StyleBackgroundBatch(
                client,
                style.StyleId,
                directory,
                (item, token) => generator.GenerateAsync(
                    prompt,
                    [item.SourcePath],
                    item.OutputPath,
                    "3:4",
                    item.JobId,
                    token),
                Check,
                AIVideoStudio.App.Services.Logger.Write);
            // Handling is posted to the UI thread. published remembers the last style object
            // applied, and the reference check skips Update when the same object is reported
            // again. The status bar is refreshed on every event.
            batch.Changed += () => Dispatcher.UIThread.Post(() =>
            {
                if (!Owns()) return;
                var updated = batch.UpdatedStyle;
                if (updated is not null && !ReferenceEquals(published, updated))
                {
                    published = updated;
                    Update(updated);
                    if (selected?.StyleId == updated.StyleId) selected = updated;
                }
                owner.vm.StatusBar = batch.Status;
            });
            // The batch is cached only after construction succeeds, so an earlier throw leaves no
            // entry and the next call tries again.
            backgroundBatches[style.StyleId] = batch;
            return batch;
        }

        /// <summary>
        /// Builds a new journal object on each access, stored per team scope under
        /// style-library-cache.
        /// </summary>
        private AIVideoStudio.Core.Services.GroupStyleBatchJournal BatchJournal
            => new(Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "style-library-cache", batchTeamScope, "batch-confirmations"));
        /// <summary>
        /// Returns the property's string only when the value is an object and the property is a
        /// JSON string. In every other case, including a null from GetString, it returns an empty
        /// string.
        /// </summary>
        private static string BatchText(JsonElement value, string key)
        {
            return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
                ? item.GetString() ?? "" : "";
        }

        /// <summary>
        /// Returns 0 when the value is not an object, lacks the key, or holds a number that does
        /// not fit an Int32, such as 2.5 or 3000000000.
        /// </summary>
        private static int BatchNumber(JsonElement value, string key)
        {
            return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.TryGetInt32(out var number)
                ? number : 0;
        }

        /// <summary>
        /// A row belongs to a style when either its source_style_id or its source_board equals the
        /// given id.
        /// </summary>
        private static bool BatchIsStyle(JsonElement row, string style)
            => BatchText(row, "source_style_id") == style || BatchText(row, "source_board") == style;

        /// <summary>
        /// Does nothing when no batch operation is set.
        /// </summary>
        private void RevokeBatchOperation() => batchOperation?.Cancel();

        /// <summary>
        /// Maps reason codes to user-facing messages. Any code not listed is shown exactly as
        /// received.
        /// </summary>
        private static string BatchReason(string reason)
        {
            return reason switch
            {
                "EXISTING" => "此色已有该风格成图",
                "IN_PROGRESS" => "此色正在生成或结果待确认",
                "MISSING_DATA" => "此色缺少正面图",
                "SOURCE_CHANGED" => "商品资料已变化，请重新预览生成",
                "ARCHIVED" => "商品已归档",
                "MOVED" => "商品已移出分组",
                "USER_SKIPPED" => "未勾选",
                _ => reason
            };
        }
    }
}
