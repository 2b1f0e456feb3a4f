/*
 * Builds and runs the video download page of the main window: a link box with paste, download and
 * cancel buttons, a card for the latest result, and a grid of locally downloaded videos with
 * poster thumbnails. Each action first checks that the app session captured at construction still
 * matches the current one, and treats a change as cancellation. Async work such as clipboard
 * reads, list loads and poster extraction is tagged with version counters, so results that finish
 * after a newer request or a user edit are dropped. Stop runs once, cancels all outstanding work
 * and disposes the poster bitmaps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using System.IO;
using System.Linq;
using AIVideoStudio.App;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Collections.Generic;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using AIVideoStudio.Mac.Platform;
using Avalonia.Input.Platform;
using AppServices = AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class VideoDownloadView : UserControl
    {
        private static readonly TimeSpan SniffTimeout = TimeSpan.FromSeconds(25);

        public VideoDownloadView(MainWindow owner)
        {
            this.owner = owner;
            Name = "VideoDownloadPage";
            (string Provider, string ConfigurationDirectory, string RootDirectory, int? UserId) session = PhotoBatchSession();
            // Compares the session captured at construction field by field with a fresh
            // PhotoBatchSession result on each call, so a change of provider, directory or user is
            // noticed.
            sameSession = () =>
            {
                (string Provider, string ConfigurationDirectory, string RootDirectory, int? UserId) current = PhotoBatchSession();
                return session.Provider == current.Provider
                    && session.ConfigurationDirectory == current.ConfigurationDirectory
                    && session.RootDirectory == current.RootDirectory
                    && session.UserId == current.UserId;
            };
            browser = new(m => Logger.Write(m));
            // Each keystroke or programmatic text change bumps this counter, which lets clipboard
            // reads that started before the edit detect it and leave the box alone.
            link.TextChanged += (_, _) => linkEditVersion++;
            download = Action("开始下载", "VideoDownloadStart", RunAsync);
            download.Classes.Add("primary");
            // Cancel only signals the running operation's token source. It starts disabled because
            // no download is in progress.
            cancel = Action("取消", "VideoDownloadCancel", () =>
            {
                operation?.Cancel();
                return Task.CompletedTask;
            });
            cancel.IsEnabled = false;
            Button paste = Action("粘贴链接", "VideoDownloadPaste", PasteAsync);
            Button refresh = Action("刷新列表", "VideoDownloadRefresh", RefreshAsync);
            // These lambdas read lastPath when clicked, not when built, so they act on whatever
            // download finished last.
            Button useResult = Action("用作参考视频", "VideoDownloadUseResult", () => UseReferenceAsync(lastPath));
            Button revealResult = Action("打开所在文件夹", "VideoDownloadRevealResult", () => RevealAsync(lastPath));
            result = Card(Column(
                Text("本次下载", 16),
                resultText,
                Actions(useResult, revealResult)));
            result.Name = "VideoDownloadResult";
            result.IsVisible = false;
            StackPanel content = Column(
                Text("视频下载", 24),
                Text("下载抖音 / TikTok 视频，保存到本机后可用作参考素材。", 13, "#A2A7B0"),
                Card(Column(
                    Text("粘贴链接并下载", 16),
                    link,
                    Actions(paste, download, cancel),
                    progress,
                    status)),
                result,
                Card(Column(
                    Actions(Text("本机已下载的素材", 16), refresh),
                    empty,
                    library)));
            content.Spacing = 12;
            ScrollViewer scroll = new()
            {
                Name = "VideoDownloadScroll",
                Content = content,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            // In a Grid the later child draws on top, so the browser overlays the scroll area and
            // is pinned to the bottom-right corner.
            Content = new Grid { Children = { scroll, browser } };
            browser.HorizontalAlignment = HorizontalAlignment.Right;
            browser.VerticalAlignment = VerticalAlignment.Bottom;
            // Runs on every attach. The list is refreshed before the clipboard prefill, and
            // neither runs once the session has changed.
            AttachedToVisualTree += async (_, _) =>
            {
                if (!OwnsSession) return;
                await RefreshAsync();
                await PrefillAsync();
            };
            DetachedFromVisualTree += (_, _) => Stop();
            SizeChanged += (_, _) => ResizeCards();
            library.SizeChanged += (_, _) => ResizeCards();
            // Removed again in Stop, so a detached page stops reacting to settings.
            AppServices.SettingsChanged += SettingsChanged;
        }

        private Button Action(string title, string name, Func<Task> callback)
        {
            Button button = owner.Button(title, callback);
            button.Name = name;
            button.MinWidth = 0;
            button.HorizontalAlignment = HorizontalAlignment.Left;
            return button;
        }

        private static WrapPanel Actions(params Control[] controls)
        {
            WrapPanel panel = new() { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
            foreach (Control control in controls) panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// The event may be raised off the UI thread, so handling is posted there. Nothing happens
        /// while the session still matches; otherwise the page shuts down and the owner decides
        /// access again.
        /// </summary>
        private void SettingsChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (OwnsSession) return;
                Stop();
                owner.ReconcileVideoDownloadAccess();
            });
        }

        /// <summary>
        /// Turns a lost session into OperationCanceledException, so callers' cancellation handlers
        /// end the work quietly instead of reporting an error.
        /// </summary>
        private void Check(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!OwnsSession) throw new OperationCanceledException(token);
        }

        /// <summary>
        /// Status updates are dropped once the session has changed; errors use the reddish colour.
        /// </summary>
        private void SetStatus(string text, bool error = false)
        {
            if (!OwnsSession) return;
            status.Text = text; status.Foreground = Brush.Parse(error ? "#F2A0A2" : "#A2A7B0");
        }

        private async Task PasteAsync()
        {
            if (!OwnsSession) return;
            // Snapshots both counters. Example: a second paste click makes request 1 stale, so the
            // first read is ignored even if it finishes last.
            int request = ++clipboardRequestVersion;
            int edit = linkEditVersion;
            try
            {
                // A reader set on the owner takes precedence over the platform clipboard; with no
                // top level the text is null and the "no text" message is shown.
                string? text = owner.VideoDownloadClipboardReader is { } reader
                    ? await reader()
                    : await (TopLevel.GetTopLevel(this)?.Clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null));
                if (!Current()) return;
                if (string.IsNullOrWhiteSpace(text))
                {
                    SetStatus("剪贴板里没有文字。请手动粘贴链接。", true);
                    return;
                }
                link.Text = text.Trim();
            }
            catch (Exception ex)
            {
                if (Current()) SetStatus($"读剪贴板失败：{ex.Message}。请手动粘贴链接。", true);
            }

            // A result is applied only if the session is unchanged, no newer paste started and the
            // link text was not edited meanwhile.
            bool Current() => OwnsSession && request == clipboardRequestVersion && edit == linkEditVersion;
        }

        private async Task PrefillAsync()
        {
            // Prefill runs only before any paste request and only into an empty box, so it never
            // overrides a user's choice.
            if (!OwnsSession || clipboardRequestVersion != 0 || !string.IsNullOrWhiteSpace(link.Text)) return;
            int edit = linkEditVersion;
            try
            {
                string? text = owner.VideoDownloadClipboardReader is { } reader
                    ? await reader()
                    : await (TopLevel.GetTopLevel(this)?.Clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null));
                // All conditions are rechecked after the await, and the text is used only when
                // DouyinLink.TryNormalize accepts it.
                if (OwnsSession && clipboardRequestVersion == 0 && edit == linkEditVersion
                    && string.IsNullOrWhiteSpace(link.Text) && DouyinLink.TryNormalize(text, out _, out _)) link.Text = text!.Trim();
            }
            catch
            {
                /* Clipboard may be unavailable; never prevent the downloader from opening. */
            }
        }

        /// <summary>
        /// Cancellation from a source other than the given token, such as an inner timeout, is
        /// swallowed, while cancellation of the token propagates. Any other failure is logged and
        /// ignored.
        /// </summary>
        private static async Task OptionalFallbackAsync(
            Func<Task> action,
            CancellationToken token)
        {
            try { await action(); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Write("视频下载：页面信息暂不可用：" + ex.Message);
            }
        }

        /// <summary>
        /// Tries the sanitized stem, then stem-2, stem-3 and so on until no file with that stem and
        /// any of the four extensions exists. Example: if clip.webm exists, the result is clip-2.
        /// </summary>
        private static string AvailableStem(string raw)
        {
            string stem = DouyinDownloader.SafeStem(raw);
            string candidate = stem;
            int suffix = 2;
            while (new[] { ".mp4", ".webm", ".mov", ".avi" }
                .Any(ext => File.Exists(Path.Combine(AppPaths.DownloadsDirectory, candidate + ext))))
            { candidate = $"{stem}-{suffix++}"; }
            return candidate;
        }

        private async Task RefreshAsync()
        {
            if (!OwnsSession) return;
            // A newer refresh cancels the previous read. The new source is linked to the page
            // lifetime, so Stop cancels it too.
            listRead?.Cancel(); listRead?.Dispose();
            listRead = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            CancellationToken token = listRead.Token;
            int version = ++listVersion;
            try
            {
                // Loading runs on a thread-pool thread; results are applied on the UI thread after
                // the version check, so only the latest refresh rebuilds the grid.
                List<DownloadedAssetViewModel> items = await Task.Run(DownloadedAssetViewModel.LoadAll, token);
                Check(token);
                if (version != listVersion) return;
                library.Children.Clear();
                // Old bitmaps are disposed only after their cards are removed, so no visible image
                // keeps a disposed source.
                foreach (Bitmap old in posters) old.Dispose();
                posters.Clear();
                empty.IsVisible = items.Count == 0;
                empty.Text = $"素材目录里还没有下载过视频（目录：{AppPaths.DownloadsDirectory}）。";
                foreach (DownloadedAssetViewModel item in items)
                {
                    Image picture = new() { Name = "VideoDownloadPoster", Stretch = Stretch.UniformToFill };
                    TextBlock placeholder = Text("双击播放", 12, "#A2A7B0");
                    placeholder.HorizontalAlignment = HorizontalAlignment.Center;
                    // The placeholder is added first and the picture second, so a loaded poster
                    // covers the text.
                    Grid posterHost = new() { Background = Brush.Parse("#151922"), Height = 240 };
                    posterHost.Children.Add(placeholder);
                    posterHost.Children.Add(picture);
                    posterHost.DoubleTapped += async (_, e) =>
                    {
                        e.Handled = true; await PlayAsync(item.Path);
                    };
                    ToolTip.SetTip(posterHost, "双击用系统播放器打开");
                    Button open = Action("用作参考视频", "VideoDownloadUseExisting", () => UseReferenceAsync(item.Path));
                    Button reveal = Action("所在文件夹", "VideoDownloadRevealExisting", () => RevealAsync(item.Path));
                    foreach (Button button in new[] { open, reveal })
                    {
                        button.FontSize = 12; button.Padding = new Thickness(8, 6); button.MinHeight = 34;
                    }
                    TextBlock title = Text(item.DisplayName, 13); title.MaxLines = 2; title.FontWeight = FontWeight.SemiBold;
                    Border card = Card(Column(posterHost, title, Text(item.MetaLine, 11, "#A2A7B0"), Actions(open, reveal)));
                    // Tag keeps the poster host so ResizeCards can set its height without
                    // searching the card's tree.
                    card.Name = "VideoDownloadAsset"; card.Tag = posterHost; card.Margin = new Thickness(0);
                    ToolTip.SetTip(card, item.FullSummary);
                    library.Children.Add(card);
                    // Not awaited; FillPosterAsync swallows its own failures, so one bad thumbnail
                    // cannot break the list.
                    _ = FillPosterAsync(item, picture, placeholder, version, token);
                }
                ResizeCards();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetStatus("读取本机素材失败：" + ex.Message, true); }
        }

        /// <summary>
        /// The decoded bitmap goes into posters so that the next refresh or Stop disposes it. A
        /// thumbnail that arrives after the list was rebuilt is discarded.
        /// </summary>
        private async Task FillPosterAsync(DownloadedAssetViewModel item, Image picture, TextBlock placeholder, int version, CancellationToken token)
        {
            try
            {
                string? thumb = await MacVideoThumbnailCache.GetOrExtractAsync(item.Path, token);
                Check(token);
                if (version != listVersion || thumb == null) return;
                Bitmap bitmap = new(thumb); posters.Add(bitmap); picture.Source = bitmap;
                placeholder.IsVisible = false;
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        private void ResizeCards()
        {
            // Before layout the library has zero width, so the page width minus 28 is used, with
            // 160 as a minimum.
            double usable = library.Bounds.Width > 0 ? library.Bounds.Width : Math.Max(160, Bounds.Width - 28);
            // Each column needs 190 plus a 12 gap. Example: usable 640 gives floor(652/202) = 3
            // columns, width (640 - 24) / 3 ≈ 205.3, and poster height (205.3 - 24) * 16 / 9 ≈
            // 322.4.
            int columns = Math.Max(1, (int)Math.Floor((usable + 12) / 202));
            double width = Math.Max(140, (usable - (columns - 1) * 12) / columns);
            foreach (Border card in library.Children.OfType<Border>())
            {
                card.Width = width;
                if (card.Tag is Grid host) host.Height = Math.Max(150, (width - 24) * 16 / 9);
            }
        }

        private async Task PlayAsync(string path)
        {
            if (!OwnsSession) return;
            // A file deleted outside the app gets an error and a refresh, which removes its stale
            // card.
            if (!File.Exists(path))
            {
                SetStatus("这个文件已经不在了：" + path, true);
                await RefreshAsync();
                return;
            }
            try
            {
                // False from OpenAsync means the system opener failed without throwing.
                if (!await MacShell.OpenAsync(path, lifetime.Token))
                {
                    SetStatus("系统播放器未能打开这个文件。", true);
                    return;
                }
                SetStatus($"正在打开「{Path.GetFileName(path)}」…");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetStatus("打不开这个文件：" + ex.Message, true); }
        }

        /// <summary>
        /// Revealing is synchronous; it returns a Task only to fit the button callback signature.
        /// </summary>
        private Task RevealAsync(string? path)
        {
            if (!OwnsSession || path == null) return Task.CompletedTask;
            try { MacShell.Reveal(path); }
            catch (Exception ex) { SetStatus("打开文件夹失败：" + ex.Message, true); }
            return Task.CompletedTask;
        }

        private async Task UseReferenceAsync(string? path)
        {
            // path is null when no download has finished yet.
            if (!OwnsSession || path == null) return;
            if (!File.Exists(path))
            {
                SetStatus("这个文件已经不在了：" + path, true);
                await RefreshAsync();
                return;
            }
            ComposerViewModel composer = owner.vm.Composer;
            // Selection is refused while the composer is submitting.
            if (composer.IsComposerInputLocked)
            {
                SetStatus("创作任务正在提交，请稍后再选入参考视频。", true);
                return;
            }
            try
            {
                Check(lifetime.Token);
                // The task kind is set before the reference is selected.
                composer.TaskKind = JobTaskKind.ImageToVideo;
                await owner.SelectCreationReferenceAsync(path, () => OwnsSession, lifetime.Token);
                Check(lifetime.Token);
                // Failure means either no video was captured, which cancels the selection, or the
                // timestamp check failed, in which case the composer's submit error is shown.
                if (!composer.Video.HasFile
                    || !await composer.CheckSelectedVideoTimestampAsync(lifetime.Token, () => OwnsSession))
                {
                    SetStatus(composer.Video.Path == null ? "未截取视频，已取消这次选入。" : composer.SubmitError, true);
                    return;
                }
                // Checked again after the awaits so a session change does not navigate the window.
                Check(lifetime.Token);
                owner.notification.Text = $"已把「{Path.GetFileName(path)}」填进参考视频。";
                owner.Navigate("拍视频");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetStatus("选入参考视频失败：" + ex.Message, true); }
        }

        /// <summary>
        /// Must run on the UI thread. The stopped flag makes repeat calls do nothing.
        /// </summary>
        public void Stop()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (stopped) return;
            stopped = true;
            // Bumping the counters makes in-flight runs and list or poster loads discard their
            // results even if they miss the cancellation.
            runVersion++; listVersion++;
            AppServices.SettingsChanged -= SettingsChanged;
            // Sources are cancelled before any are disposed, so pending awaits see cancellation
            // first.
            lifetime.Cancel(); operation?.Cancel(); listRead?.Cancel();
            browser.Dispose();
            foreach (Bitmap bitmap in posters) bitmap.Dispose();
            posters.Clear();
            library.Children.Clear();
            operation?.Dispose(); listRead?.Dispose(); lifetime.Dispose();
        }
    }
}
