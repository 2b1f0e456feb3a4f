/*
 * Builds and runs the style library page inside the main window: a four-row grid of header, tab
 * strip, filter toolbar and body, plus the handlers that drive it. Buttons made by B and tasks
 * started through Run share the busy flag, the work list and the Owns check, so every action
 * quietly ends once the page is gone. A timer polls for pending photo work only while nothing else
 * is running. Stop tears the page down once and waits out the tracked work. LoadMatchCover fills a
 * match card with asset counts and a cached thumbnail, under a semaphore the caller supplies.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Rows are header, tabs, toolbar and a star-sized body, so only the body stretches; the
        /// negative top margin pulls the page up by 4.
        /// </summary>
        internal Grid Root { get; } = new() { Name = "StyleLibraryPage", RowDefinitions = new("Auto,Auto,Auto,*"), Margin = new(0, -4, 0, 12) };

        internal StyleLibraryView(
            MainWindow owner, CloudStyleLibraryClient client, Func<bool> valid,
            string scope, bool signedIn, string batchUrl, string batchToken)
        {
            this.owner = owner;
            this.client = client;
            ownerValid = valid;
            this.scope = scope;
            this.signedIn = signedIn;
            // The URL and token, joined by a newline, are hashed and cut to the first 24 hex
            // characters (12 of the 32 bytes). This gives a short folder name, so each endpoint
            // and token pair gets its own thumbnail cache.
            batchTeamScope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(batchUrl + "\n" + batchToken)))[..24];
            // The garment client and the match client use the owner's style library HttpClient
            // when one is set, and the shared app HttpClient otherwise.
            batchGarments = new CloudGarmentClient(
                owner.StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient,
                batchUrl, batchToken);
            matchClient = new CloudStyleMatchClient(
                owner.StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient,
                batchUrl, batchToken);
            // Going back clears the selected style and forces the styles tab before redrawing the
            // list.
            back = B("← 我的风格", "StyleLibraryBack", () =>
            {
                selected = null;
                tab = "styles";
                ShowList();
                return Task.CompletedTask;
            });
            back.IsVisible = false;
            headerActions = new() { Name = "StyleLibraryHeaderActions", Orientation = Orientation.Horizontal };
            headerActions.Children.Add(back);
            headerActions.Children.Add(B("刷新", "StyleLibraryRefresh", Refresh));
            // Creating goes through Run, so the editor task is tracked in work and raises busy.
            // The button is enabled only when signed in.
            create = B("＋ 新建风格", "StyleLibraryCreate", () => Run(() => EditStyle(null)));
            create.IsEnabled = signedIn;
            create.Classes.Add("primary");
            headerActions.Children.Add(create);
            create.FontSize = 13; create.FontWeight = FontWeight.SemiBold; create.MinHeight = 36; create.Padding = new(14, 7);
            // Every header action gets an 8-pixel right gap, then create, added last, is reset to
            // no margin so the row ends flush.
            foreach (Control action in headerActions.Children) action.Margin = new(0, 0, 8, 0);
            create.Margin = new(0);
            headerActions.VerticalAlignment = VerticalAlignment.Center;
            TextBlock title = T("风格库", 28); title.Name = "StyleLibraryTitle"; title.FontWeight = FontWeight.SemiBold;
            counts.Name = "StyleLibraryCounts"; counts.VerticalAlignment = VerticalAlignment.Center; counts.Foreground = Brush.Parse("#A2A7B0");
            StackPanel titleRow = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
            titleRow.Children.Add(title); titleRow.Children.Add(counts);
            introduction.Foreground = Brush.Parse("#A2A7B0");
            StackPanel titleBlock = new() { Spacing = 0 };
            titleBlock.Children.Add(titleRow); titleBlock.Children.Add(introduction);
            header.Children.Add(titleBlock);
            header.Children.Add(headerActions);
            Root.Children.Add(header);
            StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new(0, 0, 0, 16) };
            foreach (var (key, label) in new[] { ("styles", "我的风格"), ("items", "我的搭配品"), ("trash", "回收站") })
            {
                // Each tab button captures its own key. Switching clears the selection and
                // rebuilds the filter lists before redrawing, because the items tab uses different
                // filter choices.
                Button button = B(label, "StyleLibraryTab-" + key, () => { tab = key; selected = null; SetFilters(); ShowList(); return Task.CompletedTask; });
                button.Classes.Add("page-tab");
                tabButtons[key] = button;
                tabs.Children.Add(button);
            }
            Grid.SetRow(tabs, 1); Root.Children.Add(tabs);
            filters.Children.Add(search); filters.Children.Add(filter); filters.Children.Add(visibility);
            StackPanel toolbar = Col(filters, status); toolbar.Spacing = 8; toolbar.Margin = new(0, 0, 0, 16);
            Grid.SetRow(toolbar, 2); Root.Children.Add(toolbar);
            status.Foreground = Brush.Parse("#A2A7B0");
            status.IsVisible = false;

            // A single notice explains why re-analysis is suggested and offers a
            // filter shortcut.
            Grid noticeRow = new() { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
            legacyNoticeText.Foreground = Brush.Parse("#E7C98F");
            noticeRow.Children.Add(legacyNoticeText);
            Button noticeAction = B("只看需要重提的风格", "StyleLibraryLegacyFilter", () =>
            {
                // SetFilters resets the filter to index 0, so the legacy choice has to be selected
                // after it, not before.
                tab = "styles"; SetFilters(); filter.SelectedItem = "需要重新提取"; ShowList(); return Task.CompletedTask;
            });
            noticeAction.FontSize = 12; noticeAction.Padding = new(8, 4);
            Grid.SetColumn(noticeAction, 1); noticeRow.Children.Add(noticeAction);
            legacyNotice.Child = noticeRow;
            toolbar.Children.Add(legacyNotice);
            // Status visibility follows changes to the status text block's properties.
            status.PropertyChanged += (_, e) => UpdateStatusVisible(e);
            // Any property change on the filter row reruns the layout pass, with no size event
            // passed.
            filters.PropertyChanged += (_, e) => Resized(this, null!);
            Grid.SetRow(body, 3); Root.Children.Add(body);
            // Search and filter changes apply only while the gallery is shown; with a style
            // selected they are ignored.
            search.TextChanged += (_, _) => { if (selected is null) Filter(); };
            filter.SelectionChanged += (_, _) => { if (selected is null) Filter(); };
            visibility.SelectionChanged += (_, _) => { if (selected is null) Filter(); };
            SetFilters();
            Root.SizeChanged += Resized;
            tracking.Tick += async (_, _) =>
            {
                // A tick does nothing while an action is busy, a previous track is still running,
                // a dialog is open, or the page is no longer owned. Track runs only if some photo
                // is still pending or awaiting analysis.
                if (busy || trackingBusy || dialogs.Count > 0 || !Owns()) return;
                if (styles.Any(s => s.Photos.Any(p => Pending(p) || AnalysisPending(p))))
                    await Track();
            };
            tracking.Start();
        }

        private void Resized(object? sender, SizeChangedEventArgs? e)
        {
            // Narrow depends only on width, while compact needs both limits: at 850×550 the page
            // is compact but not narrow, and at 700×700 it is narrow but not compact.
            bool narrow = Root.Bounds.Width < 780;
            bool compact = Root.Bounds.Width < 900 && Root.Bounds.Height < 600;
            introduction.IsVisible = !compact;
            search.Width = compact ? 180 : 260;
            // When narrow, the header gets a second row and the actions move beneath the title
            // block.
            header.RowDefinitions = new(narrow ? "Auto,Auto" : "Auto");
            // Keep the entire title together, including the album-image tally.
            // Actions drop only to content width, so wrapping never splits text.
            Grid.SetColumn(headerActions, narrow ? 0 : 1);
            Grid.SetRow(headerActions, narrow ? 1 : 0);
            // Children[0] is the title block, added first in the constructor; when narrow it spans
            // both columns.
            Grid.SetColumnSpan(((Control)header.Children[0]), narrow ? 2 : 1);
            Grid.SetColumnSpan(headerActions, narrow ? 2 : 1);
            headerActions.HorizontalAlignment = HorizontalAlignment.Right;
            columns = 0;
            if (selected is null) ArrangeGallery();
            else ArrangeDetail();
        }

        /// <summary>
        /// All three conditions must hold: Stop has not run, the lifetime is not cancelled, and the
        /// owner's callback still reports valid.
        /// </summary>
        internal bool Owns() => !stopped && !lifetime.IsCancellationRequested && ownerValid();

        private void Check()
        {
            // The exception carries the lifetime token. B and Run swallow it only when Owns is
            // false, which is always the case when Check throws.
            if (!Owns()) throw new OperationCanceledException(lifetime.Token);
        }

        /// <summary>Stop asynchronous generation when the native page is closed.</summary>
        internal void Stop()
        {
            // A second call returns at once, so teardown runs only once.
            if (stopped) return;
            stopped = true;
            lifetime.Cancel();
            tracking.Stop();
            Root.SizeChanged -= Resized;
            // The lifetime is cancelled before dialogs close and images are released, so in-flight
            // work sees the cancellation first.
            RevokeBatchOperation();
            batchTracking.Stop();
            // Dialogs are closed from a snapshot, so the loop is unaffected if closing one changes
            // the collection.
            foreach (Window dialog in dialogs.ToArray()) dialog.Close();
            ReleaseGenerated();
            ReleaseImages();
            body.Content = null;
            Root.Children.Clear();
            // The continuation ignores results and faults of the remaining work, so their
            // exceptions are observed without blocking teardown.
            _ = Task.WhenAll(work.ToArray()).ContinueWith(_ => { });
        }

        private void ReleaseImages()
        {
            // Release callbacks run before the tracked bitmaps are disposed. Both loops use
            // snapshots, and the bitmap list is emptied afterwards.
            foreach (Action release in releases.ToArray()) release();
            foreach (Bitmap bitmap in bitmaps.ToArray()) bitmap.Dispose();
            bitmaps.Clear();
        }

        private static TextBlock T(string text, double size = 14) => new()
        { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };

        private static StackPanel Col(params Control[] controls)
        {
            var panel = new StackPanel { Spacing = 12 };
            foreach (var control in controls) panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// The visible text also becomes the accessibility name. A cancellation ends quietly only
        /// once the page is no longer owned; any other exception escapes the async click handler.
        /// </summary>
        private Button B(string text, string name, Func<Task> action)
        {
            var button = new Button();
            button.Content = text;
            button.Name = name;
            AutomationProperties.SetName(button, text);
            button.Click += async (_, _) =>
            {
                try { await action(); }
                catch (OperationCanceledException) when (!Owns()) { }
            };
            return button;
        }

        /// <summary>
        /// The task stays in work until it finishes, which lets Stop wait for whatever is still
        /// running.
        /// </summary>
        private Task Run(Func<Task> operation, Func<bool>? actionCancelled = null)
        {
            Task task = Task();
            work.Add(task);
            task.ContinueWith(finished => work.Remove(finished));
            return task;

            async Task Task()
            {
                // The operation starts before busy is raised, so the guard it opens with ("ignored
                // while busy") sees whether another action was already running.
                try { var running = operation(); busy = true; await running; }
                catch (OperationCanceledException) when (!Owns()) { }
                catch (Exception exception)
                {
                    // Failures appear in the status line, redacted, and only while the page is
                    // still owned.
                    if (Owns()) status.Text = TaskDiagnostics.Redact(exception.Message);
                }
                finally
                {
                    // A passive alert may complete after its action. Do not replace
                    // that alert's completion with an unrelated library refresh.
                    if (!(actionCancelled?.Invoke() ?? false)) busy = false;
                }
            }
        }

        private async Task LoadMatchCover(
            BatchOperation operation, OwnedForm form, MatchCard card, JsonElement item,
            TextBlock placeholder, TextBlock counts, SemaphoreSlim gate)
        {
            // entered records whether the gate was acquired. If the wait is cancelled it stays
            // false, and finally does not release a slot it never took.
            bool entered = false;
            CancellationToken token = card.Cancellation.Token;
            // Live is checked again after every await, because the card, the batch operation or
            // the page can end while a request is in flight.
            bool Live() => Owns() && !card.Disposed && !operation.Lifetime.IsCancellationRequested;
            try
            {
                await gate.WaitAsync(token);
                entered = true;
                if (!Live()) return;
                string garment = BatchText(item, "garment_id");
                List<JsonElement> records = await batchGarments.ListAsync(
                    "garments/" + Uri.EscapeDataString(garment) + "/records?include_deleted=true", token);
                if (!Live()) return;
                // A record counts as an asset only if its kind is ASSET and its deleted flag is
                // missing or has text other than True, true, 1 or 2.
                JsonElement[] assets = records.Where(r => BatchText(r, "kind") == "ASSET"
                    && !(r.TryGetProperty("deleted", out JsonElement deleted)
                        && deleted.ToString() is "True" or "true" or "1" or "2")).ToArray();
                int Count(string kind) => assets.Count(r => BatchText(r, "asset_kind") == kind);
                // For example, two look boards, no model photos and one video give "搭配 2 · 模特图 0 ·
                // 视频 1".
                counts.Text = $"搭配 {Count("LOOK_BOARD")}  ·  模特图 {Count("MODEL_PHOTO")}  ·  视频 {Count("VIDEO")}";
                JsonElement source = GroupStyleSelection.SelectCover(item, assets);
                // When cover selection yields no object, the placeholder explains that product
                // images are missing, and no thumbnail is fetched.
                if (source.ValueKind != JsonValueKind.Object)
                {
                    placeholder.Text = "待添加商品图片";
                    return;
                }
                string record = BatchText(source, "record_id");
                // The cache path combines the app root, this client's hashed scope, the garment,
                // the record and the payload's sha256. The download delegate is called only when
                // the cache needs the file.
                string path = await GarmentThumbnailCache.GetAsync(
                    Path.Combine(AppPaths.RootDirectory, "garment-cache", batchTeamScope, "thumbnails"),
                    garment, record, BatchText(source.GetProperty("payload"), "sha256"),
                    cancellation => batchGarments.DownloadThumbnailAsync(garment, record, cancellation), token);
                if (!Live()) return;
                // The bitmap is decoded off the UI thread. If the card or page ends meanwhile, it
                // is disposed here because nothing else holds it.
                Bitmap bitmap = await Task.Run(() => new Bitmap(path), token);
                if (!Live())
                {
                    bitmap.Dispose();
                    return;
                }
                // The card keeps the bitmap as well as showing it.
                card.Bitmap = bitmap;
                card.Image.Source = bitmap;
                placeholder.IsVisible = false;
                AttachProductCoverPreview(card.Image, garment, source, Live);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Any failure other than cancellation leaves a note that the image is missing but
                // the match result still stands.
                if (Live()) placeholder.Text = "图片暂未加载；匹配分析结果不受影响";
            }
            finally
            {
                if (entered) gate.Release();
            }
        }

        /// <summary>
        /// A batch label joins the short id and the readable state, for example "short id · state".
        /// </summary>
        private static string MatchBatchLabel(JsonElement row) =>
            MatchShortId(row) + " · " + MatchState(BatchText(row, "status"));

        private void SetFilters()
        {
            // Categories apply only to the items tab; the styles and trash tabs both get the
            // status list.
            filter.ItemsSource = tab == "items"
                ? new[] { "全部分类", "上装", "下装", "连衣裙", "鞋履", "包袋", "配饰" }
                : new[] { "全部状态", "已分析", "部分分析", "待提取", "部分提取", "已提取", "旧版提取 / 建议重提", "参考图变更 / 待更新", "需要重新提取", "提取中 / 待确认", "分析中断 / 待确认" };
            filter.SelectedIndex = 0;
            visibility.ItemsSource = new[] { "全部风格", "公共风格", "私有风格" };
            visibility.SelectedIndex = 0;
            // The public or private filter is shown only on the styles tab.
            visibility.IsVisible = tab == "styles";
            search.Watermark = tab == "items" ? "搜索搭配品" : "搜索风格名称";
        }
    }
}
