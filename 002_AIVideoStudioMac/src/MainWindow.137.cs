using System.Text.Json;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private async Task OpenMatchReport(StyleLibraryStyle style)
        {
            // Only one report or batch operation may be open; a second request returns without
            // effect.
            if (busy || dialogs.Count != 0 || batchOperation != null) return;
            var operation = new BatchOperation(this, style);
            try
            {
                var generation = default(JsonElement);
                var frozenMetric = "color_intrinsic_grade";
                var frozenGrade = "ALL";
                try
                {
                    operation.Check();
                    var journal = MatchJournal;
                    var records = (await matchClient.ListPageAsync(style.StyleId, 0, operation.Token))
                        .Select(row => row.Clone()).ToList();
                    operation.Check();
                    var offset = records.Count;
                    // The server pages 100 rows at a time, so exactly 100 suggests more batches
                    // exist.
                    var hasOlderBatches = records.Count == 100;
                    // The journal is read off the UI thread, and the token stops the wait if the
                    // report is abandoned.
                    var local = await Task.Run(() => journal.Load(), operation.Token);
                    operation.Check();
                    var ownPending = local.Where(ReportOwnership.Owns)
                        .Select(row => BatchText(row, "batch_id"))
                        .ToHashSet(StringComparer.Ordinal);
                    // Local history batches missing from the first server page are put in front so
                    // they stay selectable; rows already returned by the server are not
                    // duplicated.
                    foreach (var row in local.Where(ReportBatchPresentation.IsHistory))
                        if (!records.Any(rowValue => BatchText(rowValue, "batch_id") == BatchText(row, "batch_id")))
                            records.Insert(0, row);
                    using var form = new OwnedForm(this, "商品匹配分析报告", "StyleLibraryMatchReport", operation.Token);
                    // The window is kept 80 pixels inside the owner, clamped to 360 to 1000 wide
                    // and 500 to 980 high; with an owner 1200 wide this gives 1000.
                    form.Window.Width = Math.Clamp(owner.Bounds.Width - 80, 360, 1000); form.Window.MaxWidth = 1000;
                    form.Window.Height = Math.Clamp(owner.Bounds.Height - 80, 500, 980);
                    form.DetachForm();
                    // At most four image loads run at once.
                    form.Form.MaxWidth = 920; using var gate = new SemaphoreSlim(4, 4);
                    var loads = new List<Task>();
                    var cards = new Dictionary<string, MatchCard>(StringComparer.Ordinal);
                    var picker = new ComboBox
                    {
                        Name = "StyleMatchBatch", HorizontalAlignment = HorizontalAlignment.Stretch,
                        ItemsSource = records.Select(MatchBatchLabel).ToArray(), SelectedIndex = -1
                    };
                    var more = B("加载更早批次", "StyleMatchBatchesMore", () => Task.CompletedTask);
                    more.IsVisible = hasOlderBatches;
                    var overview = new StackPanel { Name = "StyleMatchOverview", Spacing = 7 };
                    var progress = new ProgressBar { Name = "StyleMatchProgress", Minimum = 0, Maximum = 1, Height = 4 };
                    var sort = new ComboBox
                    {
                        Name = "StyleMatchSort", ItemsSource = new[] { "原商品顺序", "款式契合度优先", "款式搭配后契合度优先" },
                        SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    var metric = new ComboBox
                    {
                        Name = "StyleMatchMetric",
                        ItemsSource = new[] { "款式契合度", "款式搭配后契合度", "颜色契合度", "颜色搭配后契合度" }, SelectedIndex = 2,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    var grade = new ComboBox
                    {
                        Name = "StyleMatchGrade", ItemsSource = new[] { "全部", "高", "中", "低", "判断资料不足", "失败或处理中" }, SelectedIndex = 0,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    var tools = new Grid { Name = "StyleMatchTools", ColumnSpacing = 12, RowSpacing = 10 };
                    tools.Children.Add(Lbl("结果排序", sort)); tools.Children.Add(Lbl("筛选依据", metric));
                    tools.Children.Add(Lbl("筛选等级", grade));
                    var rows = new StackPanel { Name = "StyleMatchReportRows", Spacing = 12 };
                    var next = B("显示更多款式", "StyleMatchResultsMore", () => Task.CompletedTask);
                    next.IsVisible = false;
                    var refresh = B("刷新原批次", "StyleMatchRefresh", () => Task.CompletedTask);
                    var scroll = new ScrollViewer { Name = "StyleMatchReportScroll", Content = form.Form,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
                    var apply = B("应用筛选结果生成搭配", "StyleMatchApply", () => Task.CompletedTask);
                    apply.Classes.Add("primary"); apply.IsEnabled = false;
                    var content = Col(T("默认按颜色契合度筛选，报告仅展示符合条件的颜色。每个勾选颜色生成1张搭配，¥0.50/色；下一步查看颜色正面图及最终费用，确认后开始生成。历史未逐色结果需重新分析，关闭报告不会取消云端任务。",
                        12));
                    form.Form.Children.Add(T(style.Name, 20));
                    form.Form.Children.Add(T("商品风格匹配报告 · 对照款图查看结论，再展开详细依据", 13));
                    form.Form.Children.Add(Lbl("分析批次", picker)); form.Form.Children.Add(more);
                    form.Form.Children.Add(overview); form.Form.Children.Add(progress);
                    form.Form.Children.Add(tools); form.Form.Children.Add(refresh);
                    form.Form.Children.Add(rows); form.Form.Children.Add(next);
                    var version = 0; var verifiedVersion = -1; var selectedBatch = string.Empty; var verifiedBatch = string.Empty; var showCount = 12;
                    var refreshing = false; var refreshQueued = false; var paging = false; JsonElement displayed = default; var lastRender = string.Empty;
                    // Re-entry guard: while a page request is in flight, further clicks are
                    // ignored, and the finally block always re-enables the button and clears the
                    // flag, even when the request throws.
                    more.Click += async (_, _) => { if (!paging) { paging = true; more.IsEnabled = false;
                        try {
                        var page = (await matchClient.ListPageAsync(style.StyleId, offset))
                            .Select(row => row.Clone()).ToList();
                        var covered = new HashSet<string>(records.Select(row => BatchText(row, "batch_id")), StringComparer.Ordinal);
                        // HashSet.Add returns false for a batch id already present, so this keeps
                        // only batches not yet listed, including local history rows inserted
                        // earlier; duplicates across pages never reach the picker.
                        var added = page.Where(row => covered.Add(BatchText(row, "batch_id"))).ToList();
                        records.AddRange(added); await Task.Run(() => journal.Save(added));
                        // The offset advances by the full page size, not by the added count, so
                        // the next request continues after this page even when some rows were
                        // skipped as duplicates.
                        offset += page.Count;
                        // A full page of 100 rows means older batches may remain; a shorter page
                        // hides the button.
                        picker.ItemsSource = records.Select(MatchBatchLabel).ToArray(); more.IsVisible = page.Count == 100;
                        // Each newly added batch raises the visible result count by 4; with 3 new
                        // batches and 12 shown, 24 are then shown.
                        showCount += added.Count * 4; if (selectedBatch.Length > 0) await Display(); }
                        catch (Exception ex) { if (operation.Current) status.Text = ex.Message; }
                        finally { paging = false; more.IsEnabled = true; } } };
                    refresh.Click += (_, _) => RunWork("刷新报告", Display);
                    // Changing the batch, sort, metric or grade resets the visible count to one
                    // page before rendering again.
                    picker.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    sort.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    metric.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    grade.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    next.Click += async (_, _) => { showCount += Page; await Display(); };
                    apply.Click += (_, _) => RunWork("应用搭配", () => ApplyStyleBatch(style, generation, frozenMetric, frozenGrade, operation));
                    scroll.SizeChanged += async (_, e) => {
                        // Only a crossing of the 860 pixel width threshold triggers a re-render,
                        // so ordinary resizing within one layout does not rebuild the rows.
                        var wide = scroll.Bounds.Width >= 860;
                        if (wide != (e.PreviousSize.Width >= 860)) await Display();
                    };
                    form.Window.Opened += async (_, _) => await Display();
                    try { await form.Show(content, apply, scroll, "关闭"); operation.Check(); }
                    finally { version++;
                        // Cancelling first, then waiting for every queued load, keeps the
                        // semaphore and cards alive until each load finishes, since both are
                        // disposed when this scope ends.
                        form.Cancellation.Cancel(); Prepare(cards.Keys); await Task.WhenAll(loads); }
                    // Generation only becomes an object if apply selected a result during the
                    // dialog; it then runs once more after close with the frozen metric and grade.
                    if (generation.ValueKind == JsonValueKind.Object) {
                        operation.Check(); await ApplyStyleBatch(style, generation, frozenMetric, frozenGrade, operation); }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (operation.Current) status.Text = ex.Message; }
            }
            finally { operation.Dispose(); }
        }
    }
    private sealed partial class VideoDownloadView : UserControl
    {
        private readonly MainWindow owner;
        private readonly CancellationTokenSource lifetime;
        private readonly Func<bool> sameSession;
        private readonly MacDouyinWebSniffer browser;

        private readonly TextBox link;
        private readonly TextBlock status;
        private readonly TextBlock resultText;
        private readonly ProgressBar progress;
        private readonly WrapPanel library;
        private readonly TextBlock empty;
        private readonly Border result;
        private readonly Button download;
        private readonly Button cancel;
        private readonly List<Bitmap> posters;
        private CancellationTokenSource? operation;
        private CancellationTokenSource? listRead;
        private string? lastPath;
        private int runVersion;
        private int listVersion;
        private int linkEditVersion;
        private int clipboardRequestVersion;
        private bool stopped;
        private bool busy;

        /// <summary>
        /// The panel counts as owning the session only while it is not stopped, its lifetime is not
        /// cancelled, the session is unchanged, and the signed-in user may still download videos;
        /// any one failing means false.
        /// </summary>
        internal bool OwnsSession =>
            !stopped && !lifetime.IsCancellationRequested && sameSession() &&
            CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings) && CloudAdmin.CanUseVideoDownload(AIVideoStudio.App.Services.Settings);
    }
}
