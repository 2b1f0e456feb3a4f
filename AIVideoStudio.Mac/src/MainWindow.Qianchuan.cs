/*
 * Generates paid marketing copy for a promoted product and shows it in a dialog. The copy button
 * first looks for a JSON cache keyed by a hash of the product id. If there is none, GenerateCopy
 * downloads up to three product photos, reserves a per-call charge, asks a vision model for the
 * copy, parses it, settles the charge and writes the cache. activeCopies and busy keep requests
 * for the same product from running at once, and a reserved charge that is never settled is voided
 * in the finally block. Active and CanUse are checked after awaits so that an ended session, a
 * stopped view or revoked access stops the work.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class QianchuanView
    {
        /// <summary>
        /// Holds the most recently built copy button so RefreshCopyAction can update its label and
        /// enabled state.
        /// </summary>
        Button? copyAction;
        /// <summary>
        /// Hashing the product id with SHA-256 gives a fixed-length hex file name whatever
        /// characters the id contains; the same path also serves as the key in activeCopies.
        /// </summary>
        private string CopyPath(QianchuanProduct product) => Path.Combine(Cache, "copy",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(product.Id))) + ".json");
        private QianchuanCopy? CachedCopy(QianchuanProduct product)
        {
            // Missing, unreadable or malformed cache files all yield null, so callers treat them
            // as having no copy and offer generation again.
            try { return File.Exists(CopyPath(product)) ? JsonSerializer.Deserialize<QianchuanCopy>(File.ReadAllText(CopyPath(product))) : null; }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
        }
        private void RefreshCopyAction()
        {
            // Does nothing while busy, which is why GenerateCopy's finally block calls it again
            // once the flag clears.
            if (!CanUse || busy || selected == null || copyAction == null) return;
            var active = activeCopies.ContainsKey(CopyPath(selected));
            // The label shows one of three states: generation in progress, no cached copy
            // (offering the priced action), or a cached copy to view.
            copyAction.Content = active ? "文案生成中…" : CachedCopy(selected) == null ? "生成文案（¥0.20）" : "查看文案";
            copyAction.IsEnabled = !active;
        }
        private Button CopyButton(QianchuanProduct product)
        {
            var text = CachedCopy(product) == null ? "生成文案（¥0.20）" : "查看文案";
            var button = Action(text, "QianchuanCopy", async () => {
                // Shows the copy and, if the user pressed regenerate in the dialog, generates a
                // fresh one and shows it again. A null copy, returned when generation is refused
                // or the view became unusable, ends the loop.
                var copy = CachedCopy(product) ?? await GenerateCopy(product);
                RefreshCopyAction();
                while (copy != null && CanUse)
                {
                    if (!await ShowCopy(product, copy)) break;
                    copy = await GenerateCopy(product);
                    RefreshCopyAction();
                }
            });
            copyAction = button;
            // If this product's copy is already being generated when the button is rebuilt, the
            // button starts disabled with the in-progress label.
            if (activeCopies.ContainsKey(CopyPath(product))) { button.Content = "文案生成中…"; button.IsEnabled = false; }
            return button;
        }
        private async Task<QianchuanCopy?> GenerateCopy(QianchuanProduct product)
        {
            if (!CanUse || busy) return null;
            var copyKey = CopyPath(product);
            // TryAdd fails while the same product's copy is already being produced, so a second
            // click reports that instead of charging twice.
            if (!activeCopies.TryAdd(copyKey, 0)) { status.Text = "该商品文案仍在制作，请稍候查看。"; return null; }
            busy = true; UpdateActions();
            CloudBillingClient? billing = null;
            long? usage = null;
            try
            {
                // The settings are cloned once so the billing client and route choice share one
                // consistent snapshot for the whole request.
                var settings = App.Services.CloneCurrentSettings();
                billing = new CloudBillingClient(App.Services.HttpClient, () => settings, App.Services.Logger.Write);
                authorized = await owner.QianchuanAllowedAsync();
                Check();
                var options = await billing.GetAnalysisOptionsAsync(lifetime.Token);
                Check();
                var route = options.ResolveForUsage(false, settings.AnalysisOptionId);
                // Without a resolved route that carries an API key, the request fails before
                // anything is downloaded or charged.
                if (route == null || !route.HasApiKey) throw new InvalidOperationException("未配置可用的文案分析线路。");
                var media = new List<AnalysisMedia>();
                // Only the first three image URLs are downloaded and null downloads are skipped;
                // if none succeed, generation stops before any charge is reserved.
                var urls = product.ImageUrls().Take(3).ToArray();
                for (var i = 0; i < urls.Length; i++)
                {
                    status.Text = $"正在下载文案素材 {i + 1}/{urls.Length}…";
                    var image = await QianchuanImages.DownloadAsync(App.Services.HttpClient, Path.Combine(Cache, "copy-media"),
                        urls[i], i + 1, lifetime.Token);
                    Check();
                    if (image != null) media.Add(AnalysisMedia.Image(image.Path, $"product photo {i + 1}"));
                }
                if (media.Count == 0) throw new InvalidOperationException("商品图下载失败，请稍后重试。");
                Check();
                status.Text = "正在生成小红书 / 抖音标题与文案（按次计费约 ¥0.20）…";
                // The charge is reserved here with a random usage tag. From this point until
                // settlement, usage holds its id so the finally block can void it if any later
                // step throws.
                var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                    route.ProviderId, route.ModelId, 1, "qianchuan-copy-" + Guid.NewGuid().ToString("N"),
                    BillingMode.PerCall, ""), lifetime.Token);
                usage = authorization.UsageId;
                Check();
                // ToDictionary makes a new dictionary, so adding temperature leaves the route's
                // own extra body untouched.
                var extra = route.ExtraBody?.ToDictionary(p => p.Key, p => p.Value) ?? [];
                extra["temperature"] = 0.8;
                var vision = new VisionModelClient(App.Services.HttpClient, App.Services.Logger.Write)
                {
                    ReviewOutput = false,
                    ConnectRetryCount = 0,
                    MaxOutputTokens = 8000
                };
                var facts = new QianchuanCopyFacts(product.Name, product.CategoryName, Shop(product),
                    product.Tags, product.Content?.SellingPoints, product.Content?.Price, product.Content?.Currency);
                var text = await vision.WritePromptAsync(new VisionModelOptions(route.BaseUrl, route.ModelId,
                    authorization.ProviderApiKey, extra),
                    "You are a Chinese social-commerce copywriter. Write copy for ONE real promoted product.\n" +
                    "Use ONLY the supplied facts (title, category, shop, tags, selling points, price) and the supplied product photos. Never invent materials, functions, certifications, discounts, stock, origin, awards, measurements or endorsements. If a fact is not supplied or clearly visible in a photo, omit it. Describe only what the photos actually show; do not describe hidden details.\n" +
                    "Compliance: no absolute or superlative claims (最/第一/顶级/国家级/永久/100%), no medical or efficacy claims, no competitor comparison, no false urgency, no contact details, no off-platform links, no prices unless a price is supplied.\n" +
                    "Return ONE JSON object and nothing else, all text in Simplified Chinese:\n" +
                    "{\"xiaohongshu\":{\"titles\":[\"…\",\"…\",\"…\",\"…\",\"…\"],\"body\":\"…\"},\"douyin\":{\"titles\":[\"…\",\"…\",\"…\",\"…\",\"…\"],\"body\":\"…\"}}\n" +
                    "Xiaohongshu: exactly 5 distinct titles, each at most 20 Chinese characters, lifestyle tone, at most one fitting emoji; body 80-150 Chinese characters, first-person or direct address, ending with 3-5 topical hashtags.\n" +
                    "Douyin: exactly 5 distinct titles, each at most 30 Chinese characters, strong first-three-seconds hooks, spoken-friendly; body 40-80 Chinese characters as the caption, ending with 2-4 hashtags.\n" +
                    "Every title must be usable on its own; do not number them.",
                    QianchuanCopyWriter.Data(facts), media, "video_url",
                    lifetime.Token, reviewOutput: false);
                Check();
                var copy = QianchuanCopyWriter.Parse(text);
                Check();
                // Settlement runs without a cancellation token, so closing the view at this point
                // cannot abandon it halfway. Clearing usage afterwards stops the finally block
                // from voiding a settled charge.
                var settlement = await billing.SettleAsync(authorization.UsageId, 1, CancellationToken.None);
                usage = null;
                var path = CopyPath(product);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a temporary file and then moving it over the target means a failed
                // write leaves no partial file at the cache path.
                var temporary = path + ".tmp";
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(copy));
                File.Move(temporary, path, true);
                // The cache is already written, so even when the view is no longer usable the paid
                // result appears later as a cached copy.
                if (!CanUse) return null;
                // AmountCent is divided by 100 as a decimal, so 20 cents shows as 0.20.
                status.Text = $"文案已生成（本次 ¥{settlement.AmountCent / 100M:F2}）。";
                return copy;
            }
            finally
            {
                // Only an authorization that was never settled is voided. A failed void is logged
                // with its usage id rather than thrown, so the cleanup below still runs.
                if (usage is { } unsettled)
                {
                    if (billing != null)
                    {
                        try { await billing.VoidAsync(unsettled); }
                        catch (Exception exception) { App.Services.Logger.Write($"千川文案预授权待核对 usage={unsettled}：{exception.Message}"); }
                    }
                }
                // The key and the busy flag are released in every outcome, so the product can be
                // generated again.
                activeCopies.TryRemove(copyKey, out _);
                busy = false;
                if (Active) { UpdateActions(); RefreshCopyAction(); }
            }
        }
        private async Task<bool> ShowCopy(QianchuanProduct product, QianchuanCopy copy)
        {
            if (!CanUse) return false;
            var dialog = new Window
            {
                Name = "QianchuanCopyWindow",
                Title = $"{product.Name} · 文案",
                Width = 940,
                Height = 720,
                MinWidth = 320,
                MinHeight = 400,
                Background = Brush.Parse("#1B2026"),
                Foreground = Brush.Parse("#F2F3F5"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            copyWindow = dialog;
            // Set only by the regenerate button; closing the dialog any other way makes ShowCopy
            // return false.
            var retry = false;
            var content = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
            var xhs = CopyPlatform("小红书", copy.Xiaohongshu);
            var douyin = CopyPlatform("抖音", copy.Douyin);
            content.Children.Add(xhs);
            content.Children.Add(douyin);
            content.SizeChanged += (_, _) =>
            {
                // At 640 pixels or wider the two platforms sit side by side; when narrower, they
                // stack in one column with a 16-pixel spacer row between them.
                var wide = content.Bounds.Width >= 640;
                if (wide)
                {
                    content.ColumnDefinitions = new("*,*");
                    content.RowDefinitions = new("Auto");
                    Grid.SetColumn(xhs, 0); Grid.SetColumn(douyin, 1);
                    Grid.SetRow(xhs, 0); Grid.SetRow(douyin, 0);
                }
                else
                {
                    content.ColumnDefinitions = new("*");
                    content.RowDefinitions = new("Auto,16,Auto");
                    Grid.SetColumn(xhs, 0); Grid.SetColumn(douyin, 0);
                    Grid.SetRow(xhs, 0); Grid.SetRow(douyin, 2);
                }
            };
            var close = new Button { Name = "QianchuanCopyClose", Content = "关闭", MinHeight = 36 };
            var regenerate = new Button { Name = "QianchuanCopyRegenerate", Content = "重新生成（¥0.20）", MinHeight = 36 };
            close.Click += (_, _) => dialog.Close();
            regenerate.Click += (_, _) => { retry = true; dialog.Close(); };
            // Copies one platform's titles and body to the system clipboard; the dialog's title
            // reports the result.
            async Task Copy(string platform, string text)
            {
                // Without a clipboard the click does nothing.
                if (dialog.Clipboard is not { } clipboard) return;
                try
                {
                    await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text);
                    dialog.Title = $"{product.Name} · 已复制{platform}文案";
                }
                catch (Exception) { dialog.Title = $"{product.Name} · 复制失败，请检查系统剪贴板后重试"; }
            }
            Control CopyPlatform(string platform, QianchuanPlatformCopy item)
            {
                // Titles are numbered from 1 for display only; the copy button copies item.AllText
                // instead.
                var titleText = AppUi.Text(14, item.Titles.Count == 0 ? "未返回标题" : string.Join("\n", item.Titles.Select((title, number) => $"{number + 1}. {title}")), FontWeight.SemiBold);
                var action = new Button { Content = "复制本页", MinHeight = 32 };
                action.Click += async (_, _) => await Copy(platform, item.AllText());
                var panel = AppUi.Panel(12,
                    new Grid { ColumnDefinitions = new("*,Auto"), Children = { AppUi.Text(17, platform, FontWeight.Bold), action } },
                    new TextBlock { Text = "标题", Foreground = Brush.Parse("#F5A524"), FontWeight = FontWeight.SemiBold },
                    titleText,
                    new TextBlock { Text = "文案", Foreground = Brush.Parse("#F5A524"), FontWeight = FontWeight.SemiBold },
                    AppUi.Text(14, item.Body));
                panel.Width = double.NaN; // the grid columns own the width
                panel.MinWidth = 0;
                panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                return panel;
            }
            var shell = new Grid { Margin = new(20), RowDefinitions = new("*,Auto"), RowSpacing = 14 };
            shell.Children.Add(Scroll(content));
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            actions.Children.Add(regenerate);
            actions.Children.Add(close);
            Grid.SetRow(actions, 1);
            shell.Children.Add(actions);
            dialog.Content = shell;
            DialogLayout.Fit(dialog, owner);
            // Returns true only when regenerate was pressed and the view is still usable;
            // copyWindow is cleared only if no newer dialog has replaced it.
            try { await dialog.ShowDialog(owner); return retry && CanUse; }
            finally { if (ReferenceEquals(copyWindow, dialog)) copyWindow = null; }
        }
        /// <summary>
        /// The view is active only while it is not stopped, its lifetime token is live, the photo
        /// batch session still equals the captured session, and the owner's access epoch still
        /// equals accessEpoch. Interlocked.Read gives an untorn read of that 64-bit counter.
        /// </summary>
        private bool Active => !stopped && !lifetime.IsCancellationRequested && session == PhotoBatchSession()
            && accessEpoch == Interlocked.Read(ref owner.qianchuanAccessEpoch);
        /// <summary>
        /// Also requires this view's authorized flag, which GenerateCopy refreshes, and the owner's
        /// current permission.
        /// </summary>
        private bool CanUse => Active && authorized && owner.qianchuanAllowed;
        private readonly MainWindow owner;
        private readonly (string Base, string Account, string Sub, int? Id) session;
        private readonly string cacheScope, principal;
        private readonly long accessEpoch;
        /// <summary>
        /// Its token is passed to the view's requests and delays; charge settlement and voiding run
        /// without it.
        /// </summary>
        private readonly CancellationTokenSource lifetime;
        private readonly TextBlock status, count;
        private readonly TextBox search;
        private readonly ComboBox sort, compact;
        private TextBlock productHeading;
        private readonly ListBox list;
        private readonly StackPanel details, outputs;
        private readonly Grid columns;
        private readonly List<QianchuanProduct> products;
        private readonly Dictionary<string, string> shops;
        private readonly Dictionary<string, HashSet<string>> selection;
        private readonly List<Bitmap> bitmaps;
        private readonly SemaphoreSlim thumbnails;
        private readonly DispatcherTimer timer;
        private readonly Button reload, previous, next;
        private QianchuanProduct? selected;
        private List<QianchuanProduct> filtered = [];
        private int pageIndex, renderEpoch;
        private bool busy, stopped;
        private bool authorized, selecting;
        private string? outputSignature;
        private Window? copyWindow;
    }
}
