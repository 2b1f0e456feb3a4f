/*
 * Downloads a video from a share link by loading the page in an embedded browser, polling its
 * request sniffer for a video URL and, failing that, reading page state and the video element,
 * then fetching the file with browser-built headers into the downloads directory. A run counter
 * ensures that only the newest run resets the shared UI state, while a linked token lets either
 * Cancel or the view's lifetime stop a run. The rest of the file clears the long-video project in
 * a fixed order and shows a modal dialog that edits the composer's accessory-removal choices.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class VideoDownloadView : UserControl
    {
        /// <summary>
        /// Runs are ignored while busy or when the session belongs to another project; each
        /// accepted run owns the operation token until the next run replaces it.
        /// </summary>
        private async Task RunAsync()
        {
            if (busy || !OwnsSession) return;                     // 未连接（另一个项目持有）时不下载，不污染当前项目素材池
            // A bad link stops here with the parser's own message, or a generic one if it gives
            // none.
            if (!DouyinLink.TryNormalize(link.Text, out var normalized, out var problem, out var site))
            {
                SetStatus(problem ?? "链接不对。", true);
                return;
            }

            int version = ++runVersion;                           // 后来的运行只让自己收尾，绝不误禁住新一轮
            busy = true;
            download.IsEnabled = false;
            cancel.IsEnabled = true;
            progress.IsVisible = true;
            progress.Value = 0;
            progress.IsIndeterminate = true;
            result.IsVisible = false;
            lastPath = null;
            // Disposes the previous run's source before making a new one; linking it to the
            // lifetime token means closing the view also cancels the download.
            operation?.Dispose();
            operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = operation.Token;
            try
            {
                SetStatus("正在启动内置浏览器…", false);
                await browser.InitializeAsync(token);

                Check(token);
                browser.Navigate(normalized!, site);
                SetStatus($"正在打开{VideoSites.DisplayName(site)}页面并观察视频请求…（可能需要十几秒）", false);
                var watch = Stopwatch.StartNew();
                // Polls every 200 ms until SniffTimeout passes or a best candidate appears; an
                // engine error aborts at once instead of waiting out the timeout.
                while (watch.Elapsed < SniffTimeout && browser.Sniffer.Best == null)
                {
                    Check(token);
                    var engineError = browser.LastError;
                    if (engineError != null) throw new VideoStudioException(engineError, "DouyinWebViewUnavailable");
                    await Task.Delay(200, token);
                }
                Check(token);
                // 超时仍没看到真视频请求：先尝试当前作品（拿标题/ID，也可能触发懒加载的视频请求），再尝试同创作者。
                if (browser.Sniffer.Best == null)
                    await OptionalFallbackAsync(() => browser.ExtractPageStateAsync(token), token);
                // Runs only if the page-state read did not already surface a candidate.
                if (browser.Sniffer.Best == null)
                    await OptionalFallbackAsync(() => browser.ReadVideoElementAsync(token), token);

                Check(token);
                // The TikTok case adds a network or region clause to the message; the other sites
                // get the same text without it.
                var best = browser.Sniffer.Best ?? throw new VideoStudioException(
                    $"没能从这条链接里找到视频。可能是图文作品、链接失效、平台改版{(site == VideoSite.TikTok ? "，或该作品受网络/地区限制" : "")}。请重新复制可播放作品的分享链接再试。", "DouyinMediaNotFound");

                SetStatus("正在下载视频…", false);
                // The headers are built for this specific URL, so they are requested only after
                // the candidate is fixed.
                var headers = await browser.BuildDownloadHeadersAsync(best.Url, token);
                Check(token);

                // 取一个尽量有意义又安全的文件名：抖音视频取页面标题（fileName）；发现来源（如 TikTok）取其作品 ID。
                string? title = null;
                // Only Douyin pages are asked for a title; for other sites the title stays null
                // and the name falls back to the ID.
                if (site == VideoSite.Douyin) await OptionalFallbackAsync(async () => title = await browser.ReadPageTitleAsync(token), token);
                var awemeId = DouyinLink.ExtractAwemeId(browser.CurrentPageUrl)
                              ?? DouyinLink.ExtractAwemeId(best.Url);
                // With no title but an ID such as 123, the stem is prefix-123; with neither, it
                // becomes the prefix plus a yyyyMMdd-HHmmss timestamp of the local time.
                var stem = title ?? (awemeId != null
                    ? $"{VideoSites.FileStemPrefix(site)}-{awemeId}"
                    : $"{VideoSites.FileStemPrefix(site)}-{DateTime.Now:yyyyMMdd-HHmmss}");
                stem = AvailableStem(stem);
                // Progress<T> captures the UI context when it is created here, so these callbacks
                // can touch controls; 0.5 shows as 50%, and the first report switches the bar off
                // indeterminate.
                var progressValue = new Progress<double>(value =>
                {
                    progress.IsIndeterminate = false;
                    progress.Value = value;
                    status.Text = $"正在下载视频… {Math.Round(value * 100)}% — 窗口保持在视频学习区后台最小化；完成后返回配音。";
                });

                var downloader = new DouyinDownloader(AIVideoStudio.App.Services.HttpClient, Logger.Write);
                var path = await downloader.DownloadAsync(best.Url, AppPaths.DownloadsDirectory, stem, headers, progressValue, token);
                Check(token);
                if (version != runVersion) return;                    // 已被新一轮接管：结果区由新一轮负责，不越权覆盖

                lastPath = path;
                var info = new FileInfo(path);
                // Size in MiB to one decimal: 5,242,880 bytes shows as 5.0 MB.
                resultText.Text = $"已下载：{info.Name}（{info.Length / 1024.0 / 1024.0:F1} MB，存在素材目录）。";
                result.IsVisible = true;
                SetStatus("下载完成。可以用作参考视频，也可以留在素材列表里稍后使用。", false);
                await RefreshAsync();                                 // 刷新素材列表
            }
            catch (OperationCanceledException) { SetStatus("已取消下载。", true); }
            catch (VideoStudioException) when (token.IsCancellationRequested) { SetStatus("已取消下载。", true); }
            catch (VideoStudioException ex) { SetStatus(ex.Message, true); }
            catch (Exception ex) { SetStatus($"下载失败：{ex.Message}", true); }
            finally
            {
                // The browser is stopped on every exit path, whether success, failure or cancel,
                // unless the view was already stopped.
                if (!stopped) browser.Stop();
                // 只收拾自己这一轮；届时没有 OwnsSession 则留在"未连接"，否则恢复下载按钮
                if (version == runVersion)
                {
                    busy = false;
                    // The button is re-enabled only if this project still owns the session at the
                    // moment the run finishes.
                    download.IsEnabled = OwnsSession;
                    cancel.IsEnabled = false;
                    progress.IsVisible = false;
                }
            }
        }
    }

    /// <summary>
    /// The project is reset only after confirmation, and the steps run in order so that no late
    /// result can refill the cleared workspace.
    /// </summary>
    private async Task ClearLongVideoSessionAsync()
    {
        if (!await Confirm("清空长视频项目", "会清空参考视频、素材池、分段计划和本机成片记录；磁盘上的历史分析仍可从「打开项目」找回。")) return;
        longVideoAnalysisVersion++;                              // 让旧分析收尾时自动走取消清理
        try { longVideoAnalysisCts?.Cancel(); } catch { }        // 并立即停掉正在跑的 AI 分析，免得它事后把刚清空的工作区又填回去
        longVideoAnalysisCts = null;
        DetachLongVideoWatch();                                  // 先解开成片监听，免得回传到已被清空的工作区去
        longVideo.ResetForNewProject();                          // 清视频、素材、分段与成片（磁盘历史不动）
        // Passes null for both the selection and the custom list; a summary refresh follows so the
        // UI matches the composer.
        vm.Composer.RestoreVideoAccessoryRemoval(null, null);
        UpdateLongVideoAccessoriesSummary();
        RefreshLongVideoUi();
    }

    /// <summary>
    /// Modal dialog that edits the composer's accessory-removal selection; the caller can close it
    /// through registerClose or by cancelling ct.
    /// </summary>
    private async Task ChooseLongVideoAccessoriesAsync(Action check, Func<Task> closeOwner, Action<Action> registerClose, CancellationToken ct)
    {
        // The saved selection preselects the matching boxes.
        var selected = vm.Composer.CaptureVideoAccessoryRemoval().ToHashSet();
        var pairs = new (VideoAccessory value, string label)[]
        {
            (VideoAccessory.Hat, "帽子"),
            (VideoAccessory.Glasses, "眼镜"),
            (VideoAccessory.Earrings, "耳饰"),
            (VideoAccessory.Necklace, "项链"),
            (VideoAccessory.Scarf, "围巾"),
            (VideoAccessory.Bag, "包")
        };
        var grid = new Grid
        {
            Name = "AccessoryRemovalChoices",
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 20,
            RowSpacing = 8
        };
        // Lays the six options out two per row: index 3 goes to row 1, column 1, and index 4 to
        // row 2, column 0.
        var checks = pairs.Select((p, i) =>
        {
            var c = new CheckBox { Content = p.label, Foreground = Brush.Parse(MacDesignTokens.TextMuted), IsChecked = selected.Contains(p.value), MinWidth = 76, MinHeight = 24 };
            grid.Children.Add(c);
            Grid.SetRow(c, i / 2);
            Grid.SetColumn(c, i % 2);
            return (p.value, check: c);
        }).ToArray();
        var custom = new TextBox
        {
            Name = "RemoveAccessoryCustom",
            Text = vm.Composer.RemoveVideoAccessoryCustom,
            Watermark = "其他配饰，如：手表、腰带、手套",
            AcceptsReturn = true,
            MinHeight = 64,
            MaxLength = 600
        };
        var error = Text("", 12, "#F1706F");
        error.Name = "AccessoryRemovalError";
        var window = new Window
        {
            Name = "AccessoryRemovalDialog",
            Title = "移除配饰",
            Width = 470,
            Height = 470,
            MinWidth = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#202026")
        };
        DialogLayout.Fit(window, this);
        var save = Button("保存", () =>
        {
            // Saving needs at least one ticked box or non-blank custom text; otherwise the dialog
            // stays open and shows the error.
            if (!checks.Any(item => item.check.IsChecked == true) && string.IsNullOrWhiteSpace(custom.Text))
            {
                error.Text = "请至少勾选或填写一种要移除的配饰。";
                return;
            }
            // Only ticked values are stored, with the custom text parsed by
            // VideoAccessoryRemoval.ParseCustom.
            vm.Composer.RestoreVideoAccessoryRemoval(checks.Where(item => item.check.IsChecked == true).Select(item => item.value), VideoAccessoryRemoval.ParseCustom(custom.Text));
            UpdateLongVideoAccessoriesSummary();
            window.Close();
        });
        save.Name = "AccessoryRemovalSave";
        save.Classes.Add("primary");
        var cancel = Button("取消", window.Close);
        cancel.Name = "AccessoryRemovalCancel";
        cancel.IsCancel = true;
        window.Content = DialogLayout.WithFooter(Column(new Control[]
        {
            Text("移除配饰", 20, "#F2F3F5"),
            Text("可多选。只移除原视频中的配饰；有对应新商品时替换为新商品。", 13, "#F2F3F5"),
            grid,
            Text("其他配饰（用逗号或顿号分隔）", 12, "#F2F3F5"),
            custom,
            Text("保存后，下次自动沿用此配置。", 12, "#F2F3F5"),
            error
        }), DialogLayout.Actions(cancel, save), new Thickness(20), 12);
        // Hands the caller a way to close the dialog; on closing it is replaced with a no-op so a
        // stale close does nothing.
        registerClose(() => window.Close());
        window.Closing += (_, _) => registerClose(() => { });
        // The cancellation registration stays active until ShowDialog returns and is then
        // disposed.
        using var registration = ct.Register(() => window.Close());
        // check runs just before the dialog opens, so anything it throws stops the dialog from
        // appearing.
        check();
        await window.ShowDialog(this);
    }
}
