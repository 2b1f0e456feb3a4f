/*
 * Builds and runs the match-report dialog for one style, and declares the state of the video
 * download view. OpenMatchReport merges the server's batch list with batches from the local
 * journal and fills a picker. Each selection first renders the cached row, then re-reads that
 * batch from the server. Only a re-read for the still-selected batch and version unlocks the apply
 * button. When the dialog closes after apply, the chosen batch and its frozen metric and grade
 * filters go to ApplyStyleBatch. The nested view keeps fields whose session check, OwnsSession,
 * combines its own stop and lifetime flags with signed-in and permission checks.
 */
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
        // One page of report rows; the metric and grade keys follow the order of the report's
        // 筛选依据 and 筛选等级 lists.
        private const int Page = 12;
        /// <summary>
        /// Index i of the metric combo picks key i here, so adding an entry to one array without
        /// the other shifts every filter that follows it.
        /// </summary>
        private static readonly string[] MatchMetrics = ["intrinsic_grade", "styling_grade", "color_intrinsic_grade", "color_styling_grade"];
        /// <summary>
        /// Index 0 is the unfiltered case; the other five keys line up with the grade combo entries
        /// at the same positions.
        /// </summary>
        private static readonly string[] MatchGrades = ["ALL", "HIGH", "MEDIUM", "LOW", "INSUFFICIENT", "PENDING"];

        /// <summary>
        /// Works inside one BatchOperation; every await is followed by operation.Check, so an
        /// operation that has ended stops the flow before the next step.
        /// </summary>
        private async Task OpenMatchReport(StyleLibraryStyle style)
        {
            // Returns without any message while the view is busy, another dialog is open or a
            // batch operation runs, so only one report or batch flow exists at a time.
            if (busy || dialogs.Count != 0 || batchOperation != null) return;
            var operation = new BatchOperation(this, style);
            try
            {
                // Stays Undefined unless ApplyClicked stores a batch. The two defaults equal the
                // combos' initial picks, metric index 2 and grade index 0.
                var generation = default(JsonElement);
                var frozenMetric = "color_intrinsic_grade";
                var frozenGrade = "ALL";
                try
                {
                    operation.Check();
                    var journal = MatchJournal;
                    // Reads the first page at offset 0. Clone detaches each JsonElement from its
                    // parsed document, so rows stay valid after the read returns.
                    var records = (await matchClient.ListPageAsync(style.StyleId, 0, operation.Token))
                        .Select(row => row.Clone()).ToList();
                    operation.Check();
                    // offset counts raw server rows only, so journal rows inserted below never
                    // shift the paging position.
                    var offset = records.Count;
                    // A full page of exactly 100 rows is taken to mean older batches may exist.
                    // With 99 rows the load-more button stays hidden.
                    var hasOlderBatches = records.Count == 100;
                    // The journal is read on a worker thread so the UI thread does not wait on it;
                    // the token cancels it with the operation.
                    var local = await Task.Run(() => journal.Load(), operation.Token);
                    operation.Check();
                    var ownPending = local.Where(row => BatchText(row, "batch_id").Length > 0)
                        .Select(row => BatchText(row, "batch_id"))
                        .ToHashSet(StringComparer.Ordinal);
                    // Journaled batches that the server page lacks, matched by ordinal batch_id,
                    // go in at the front, so pending local batches are listed first.
                    foreach (var row in local.Where(row => BatchText(row, "batch_id").Length > 0))
                        if (!records.Any(rowValue => BatchText(rowValue, "batch_id") == BatchText(row, "batch_id")))
                            records.Insert(0, row);
                    using var form = new OwnedForm(this, "商品匹配分析报告", "StyleLibraryMatchReport", operation.Token);
                    // The dialog follows the owner size minus 80. An owner 1200 wide gives 1120,
                    // clamped to 1000; an owner 400 wide gives 320, raised to 360.
                    form.Window.Width = Math.Clamp(owner.Bounds.Width - 80, 360, 1000); form.Window.MaxWidth = 1000;
                    form.Window.Height = Math.Clamp(owner.Bounds.Height - 80, 500, 980);
                    form.DetachForm();
                    // The gate admits at most four concurrent card loads. Every load task lands in
                    // loads, and the dialog's finally block awaits them.
                    form.Form.MaxWidth = 920; using var gate = new SemaphoreSlim(4, 4);
                    var loads = new List<Task>();
                    // Keys take the form batchId/garmentId, so switching batches never reuses a
                    // card from another batch.
                    var cards = new Dictionary<string, MatchCard>(StringComparer.Ordinal);
                    // No initial selection. The first Display sees index -1 and selects row 0, and
                    // that selection change drives the real render.
                    var picker = new ComboBox
                    {
                        Name = "StyleMatchBatch", HorizontalAlignment = HorizontalAlignment.Stretch,
                        ItemsSource = records.Select(MatchBatchLabel).ToArray(), SelectedIndex = -1
                    };
                    // The action given here does nothing; paging is attached to more.Click further
                    // down.
                    var more = B("加载更早批次", "StyleMatchBatchesMore", () => Task.CompletedTask);
                    more.IsVisible = hasOlderBatches;
                    var overview = new StackPanel { Name = "StyleMatchOverview", Spacing = 7 };
                    // RenderBatch resets Maximum to the item count, so this 0–1 range only holds
                    // before the first render.
                    var progress = new ProgressBar { Name = "StyleMatchProgress", Minimum = 0, Maximum = 1, Height = 4 };
                    var sort = new ComboBox
                    {
                        Name = "StyleMatchSort", ItemsSource = new[] { "原商品顺序", "款式契合度优先", "款式搭配后契合度优先" },
                        SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    // Index 2 matches the frozenMetric default, so applying without touching the
                    // filter uses the same metric that is displayed.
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
                    // Columns and rows are assigned in ApplyMatchToolbarLayout on every Display,
                    // not here.
                    var tools = new Grid { Name = "StyleMatchTools", ColumnSpacing = 12, RowSpacing = 10 };
                    tools.Children.Add(Field("结果排序", sort)); tools.Children.Add(Field("筛选依据", metric));
                    tools.Children.Add(Field("筛选等级", grade));
                    var rows = new StackPanel { Name = "StyleMatchReportRows", Spacing = 12 };
                    var next = B("显示更多款式", "StyleMatchResultsMore", () => Task.CompletedTask);
                    next.IsVisible = false;
                    var refresh = B("刷新原批次", "StyleMatchRefresh", () => Task.CompletedTask);
                    var scroll = new ScrollViewer { Name = "StyleMatchReportScroll", Content = form.Form,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
                    // Stays disabled until a server re-read verifies the selected batch.
                    var apply = B("应用筛选结果生成搭配", "StyleMatchApply", () => Task.CompletedTask);
                    apply.Classes.Add("primary"); apply.IsEnabled = false;
                    var content = Col(T("默认按颜色契合度筛选，报告仅展示符合条件的颜色。每个勾选颜色生成1张搭配，¥0.50/色；下一步查看颜色正面图及最终费用，确认后开始生成。历史未逐色结果需重新分析，关闭报告不会取消云端任务。",
                        12));
                    form.Form.Children.Add(T(style.Name, 20));
                    form.Form.Children.Add(T("商品风格匹配报告 · 对照款图查看结论，再展开详细依据", 13));
                    form.Form.Children.Add(Field("分析批次", picker)); form.Form.Children.Add(more);
                    form.Form.Children.Add(overview); form.Form.Children.Add(progress);
                    form.Form.Children.Add(tools); form.Form.Children.Add(refresh);
                    form.Form.Children.Add(rows); form.Form.Children.Add(next);
                    // version goes up whenever the selected batch changes, on apply and on close,
                    // which invalidates in-flight reads. verifiedVersion -1 means nothing is
                    // verified yet, and lastRender holds the last render signature.
                    var version = 0; var verifiedVersion = -1; var selectedBatch = string.Empty; var verifiedBatch = string.Empty; var showCount = 12;
                    var refreshing = false; var refreshQueued = false; var paging = false; JsonElement displayed = default; var lastRender = string.Empty;
                    // paging blocks overlapping clicks. RenderBatch also reads it to keep apply
                    // disabled while a page loads.
                    more.Click += async (_, _) => { if (!paging) { paging = true; more.IsEnabled = false;
                        try {
                        var page = (await matchClient.ListPageAsync(style.StyleId, offset))
                            .Select(row => row.Clone()).ToList();
                        // covered.Add returns false for an id already listed, so rows repeated
                        // across pages or already inserted from the journal are not added twice.
                        var covered = new HashSet<string>(records.Select(row => BatchText(row, "batch_id")), StringComparer.Ordinal);
                        var added = page.Where(row => covered.Add(BatchText(row, "batch_id"))).ToList();
                        records.AddRange(added);
                        // Advances by the raw page size, including duplicates, so the next request
                        // starts after every row the server has returned.
                        offset += page.Count;
                        picker.ItemsSource = records.Select(MatchBatchLabel).ToArray(); more.IsVisible = page.Count == 100;
                        // Each newly added batch widens the card limit by four; three new batches
                        // raise it by 12. It re-renders only if a batch is selected.
                        showCount += added.Count * 4; if (selectedBatch.Length > 0) await Display(); }
                        catch (Exception ex) { if (operation.Current) status.Text = ex.Message; }
                        finally { paging = false; more.IsEnabled = true; } } };
                    // Refresh runs Display again through Run, which re-renders the current row and
                    // fetches it anew.
                    refresh.Click += (_, _) => Run(Display);
                    // Any change to batch, sort or filter resets the card limit to one Page of 12.
                    picker.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    sort.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    metric.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    grade.SelectionChanged += async (_, _) => { showCount = Page; await Display(); };
                    // Each click shows 12 more cards; 12 becomes 24, then 36.
                    next.Click += async (_, _) => { showCount += Page; await Display(); };
                    apply.Click += ApplyClicked;
                    // Re-displays only when the width crosses 860 in either direction. Going from
                    // 850 to 870 redraws, while resizes on one side of 860 do nothing.
                    scroll.SizeChanged += async (_, e) => {
                        var wide = scroll.Bounds.Width >= 860;
                        if (wide != (e.PreviousSize.Width >= 860)) await Display();
                    };
                    // (The closure class of this dialog in another build, MainWindow.MatchReportRendering.cs, held the
                    // rendering below; it is moved here as local functions over the same locals.)
                    // Async results must pass this check before touching the view. The captured version must
                    // still match, and the picker must still point at the same batch id, so a late refresh for
                    // a batch the user has left is dropped.
                    bool IsCurrentBatch(int captured, string batch) => operation.Current && !form.Cancellation.IsCancellationRequested && form.Window.IsVisible && captured == version
                        && picker.SelectedIndex >= 0 && picker.SelectedIndex < records.Count && BatchText(records[picker.SelectedIndex], "batch_id") == batch;
                    // A combo with no selection (-1) clamps to index 0, so the lookup never goes
                    // out of range.
                    string MatchMetric() => MatchMetrics[Math.Clamp(metric.SelectedIndex, 0, MatchMetrics.Length - 1)];
                    string MatchGrade() => MatchGrades[Math.Clamp(grade.SelectedIndex, 0, MatchGrades.Length - 1)];
                    // Snapshots the keys with ToArray first, because removing from cards while
                    // enumerating its own key collection would throw.
                    void RetireCards(IEnumerable<string> keys)
                    {
                        foreach (var key in keys.ToArray())
                        {
                            cards[key].Dispose();
                            cards.Remove(key);
                        }
                    }
                    void ApplyMatchToolbarLayout()
                    {
                        // Below 580 the three fields stack in one column over three rows;
                        // otherwise they share one row across three columns.
                        var compact = scroll.Bounds.Width < 580;
                        tools.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,*,*");
                        tools.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto,Auto" : "Auto");
                        for (var i = 0; i < tools.Children.Count; i++)
                        {
                            Grid.SetColumn(tools.Children[i], compact ? 0 : i);
                            Grid.SetRow(tools.Children[i], compact ? i : 0);
                        }
                    }
                    // Updates the apply state on every call. Cards, overview and rows are rebuilt
                    // only when the render signature changes.
                    void RenderBatch(JsonElement batch)
                    {
                        operation.Check();
                        if (form.Cancellation.IsCancellationRequested) return;
                        displayed = batch;
                        var wide = scroll.Bounds.Width >= 580;
                        // A batch with no items array, or with one of another kind, renders as an
                        // empty list instead of failing.
                        var garments = batch.TryGetProperty("items", out var itemsNode) && itemsNode.ValueKind == JsonValueKind.Array ? itemsNode.EnumerateArray().ToArray() : [];
                        IEnumerable<JsonElement> filtered = garments.Where(i => StyleMatchPresentation.Matches(i, MatchMetric(), MatchGrade()));
                        // Sort index 1 ranks by intrinsic grade and index 2 by styling grade.
                        // OrderByDescending is stable, so equal ranks keep the original item
                        // order.
                        if (sort.SelectedIndex > 0) filtered = filtered.OrderByDescending(i => StyleMatchPresentation.Rank(i, sort.SelectedIndex == 1 ? "intrinsic_grade" : "styling_grade"));
                        var ordered = filtered.ToArray();
                        // Only SUCCEEDED items count; a filtered item that failed or is pending
                        // adds no colors to the apply total.
                        var eligible = ordered.Where(i => BatchText(i, "status") == "SUCCEEDED").Sum(i => StyleMatchPresentation.FilteredColors(i, MatchMetric(), MatchGrade()).Count);
                        // Apply needs colors, no paging, and a verification that belongs to this
                        // version and batch. The batch rendered and the picker's row must also
                        // both be the selected one.
                        apply.IsEnabled = !paging && eligible > 0 && verifiedVersion == version && verifiedBatch == selectedBatch
                            && BatchText(batch, "batch_id") == selectedBatch
                            && picker.SelectedIndex >= 0 && picker.SelectedIndex < records.Count
                            && BatchText(records[picker.SelectedIndex], "batch_id") == selectedBatch;
                        apply.Content = $"应用筛选颜色 · {eligible} 色";
                        // Built after the apply state is updated, so a verification that arrives
                        // with unchanged data still enables apply before the early return.
                        var signature = batch.GetRawText() + "|" + sort.SelectedIndex + "|" + MatchMetric() + "|" + MatchGrade() + "|" + showCount + "|" + wide;
                        if (signature == lastRender) return;
                        lastRender = signature;
                        overview.Children.Clear();
                        overview.Children.Add(T(MatchState(BatchText(batch, "status")) + " · 本批次 " + MatchShortId(batch), 15));
                        var processedItems = garments.Count(i => { var state = BatchText(i, "status"); return state == "SUCCEEDED" || state == "FAILED"; });
                        // Cached successes are not charged. Three uncached successes at 50 cents
                        // each give 150, shown as ¥1.50.
                        var chargedCent = garments.Where(i => BatchText(i, "status") == "SUCCEEDED" && !MatchFlag(i, "cached")).Sum(i => BatchNumber(i, "price_cent"));
                        overview.Children.Add(T($"已处理 {processedItems}/{garments.Length} 款 · 失败 {garments.Count(i => BatchText(i, "status") == "FAILED")} 款 · 已完成收费 ¥{chargedCent / 100m:0.00} / 费用上限 ¥{BatchNumber(batch, "total_price_cent") / 100m:0.00}", 13));
                        overview.Children.Add(T($"款式契合度高 {garments.Count(i => StyleMatchPresentation.Rank(i, "intrinsic_grade") == 3)} 款 · 款式搭配后契合度高 {garments.Count(i => StyleMatchPresentation.Rank(i, "styling_grade") == 3)} 款 · 各颜色结论见逐色结果", 13));
                        // Max(1) keeps the bar's maximum at least 1 when a batch has no items.
                        progress.Maximum = Math.Max(1, garments.Length); progress.Value = processedItems;
                        overview.Children.Add(T($"当前筛选 {ordered.Length} 款 · 符合条件的已分析颜色 {eligible} 个", 13));
                        var renderedCards = new List<Control>();
                        var liveKeys = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var item in ordered.Take(showCount))
                        {
                            var key = BatchText(batch, "batch_id") + "/" + BatchText(item, "garment_id");
                            liveKeys.Add(key);
                            var cardSignature = item.GetRawText() + "|" + MatchMetric() + "|" + MatchGrade() + "|" + wide;
                            // A kept card is reused only if its item JSON, filter and width are
                            // unchanged; otherwise it is disposed and rebuilt.
                            if (cards.TryGetValue(key, out var retained) && retained.Signature != cardSignature) { retained.Dispose(); cards.Remove(key); retained = null; }
                            if (retained is null) cards[key] = retained = BuildMatchCard(operation, form, item, wide, MatchMetric(), MatchGrade(), cardSignature, gate, loads);
                            renderedCards.Add(retained.Root);
                        }
                        // Cards that fell out of the shown set, through filtering, the showCount
                        // limit or a batch change, are disposed and removed.
                        RetireCards(cards.Keys.Where(k => !liveKeys.Contains(k)));
                        // Removes children that are not current cards, including the empty-state
                        // text from an earlier render.
                        for (var i = rows.Children.Count - 1; i >= 0; i--) if (!renderedCards.Contains(rows.Children[i])) rows.Children.RemoveAt(i);
                        // Moves each card to position i only if it is elsewhere. Given children
                        // B,A and order A,B, A moves to 0 and B is then already at 1.
                        for (var i = 0; i < renderedCards.Count; i++)
                        {
                            var current = rows.Children.IndexOf(renderedCards[i]);
                            if (current == i) continue;
                            if (current >= 0) rows.Children.RemoveAt(current);
                            rows.Children.Insert(i, renderedCards[i]);
                        }
                        // The empty text is not in renderedCards, so the next render removes it
                        // again.
                        if (renderedCards.Count == 0) rows.Children.Add(T(garments.Length == 0 ? "还没有可展示的匹配结果，请查询原批次。" : "没有符合当前筛选条件的款式，可切换为“全部”。", 14));
                        next.IsVisible = ordered.Length > showCount;
                        next.Content = $"显示更多款式 · 已显示 {Math.Min(showCount, ordered.Length)}/{ordered.Length} 款";
                    }
                    void ApplyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
                    {
                        // Re-checks every condition behind the button's enabled state, because a
                        // refresh or page load may have started since that state was set.
                        if (!operation.Current || !form.Window.IsVisible || form.Cancellation.IsCancellationRequested || !apply.IsEnabled || displayed.ValueKind != JsonValueKind.Object || paging || refreshing || verifiedVersion != version || verifiedBatch != selectedBatch || BatchText(displayed, "batch_id") != selectedBatch
                            || picker.SelectedIndex < 0 || picker.SelectedIndex >= records.Count || BatchText(records[picker.SelectedIndex], "batch_id") != selectedBatch) return;
                        // Clones the batch and freezes the filters before version++, which drops
                        // any late read. Closing the window ends form.Show.
                        generation = displayed.Clone(); frozenMetric = MatchMetric(); frozenGrade = MatchGrade(); version++; form.Window.Close();
                    }
                    // Shows the picked batch at once, then re-reads it from the server; only a read
                    // for the still-selected batch and version verifies it for apply.
                    async Task Display()
                    {
                        // The toolbar is laid out again on every Display, so a width change
                        // reaches it even when the render is skipped.
                        ApplyMatchToolbarLayout();
                        if (picker.SelectedIndex < 0 || picker.SelectedIndex >= records.Count)
                        {
                            // Setting SelectedIndex raises SelectionChanged, which calls Display
                            // again; returning here avoids rendering twice.
                            if (records.Count > 0) picker.SelectedIndex = 0; else { rows.Children.Clear(); rows.Children.Add(T("还没有匹配分析记录。", 14)); }
                            return;
                        }
                        var batchId = BatchText(records[picker.SelectedIndex], "batch_id");
                        // A new batch clears verification and the render cache, so apply stays off
                        // until this batch is re-read.
                        if (batchId != selectedBatch) { version++; verifiedVersion = -1; verifiedBatch = ""; lastRender = ""; selectedBatch = batchId; }
                        var captured = version;
                        // Shows the cached row at once, before the network read.
                        RenderBatch(records[picker.SelectedIndex]);
                        // Only one read runs at a time. Calls made during it collapse into a
                        // single queued rerun.
                        if (refreshing) { refreshQueued = true; return; }
                        refreshing = true;
                        try
                        {
                            var fresh = (await matchClient.GetAsync(style.StyleId, batchId, form.Cancellation.Token)).Clone();
                            // Discards the result if the dialog has closed or the version or
                            // selected batch has changed.
                            if (!IsCurrentBatch(captured, batchId)) return;
                            // Replaces the cached row, so later renders and apply use the server
                            // copy.
                            records[picker.SelectedIndex] = fresh; verifiedVersion = captured; verifiedBatch = batchId;
                            RenderBatch(fresh);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception error) { if (IsCurrentBatch(captured, batchId)) form.Message.Text = error.Message + " 保留当前显示，可刷新原批次。"; }
                        finally { refreshing = false; }
                        // The queued rerun reads the selection as it stands now, which may be a
                        // different batch than the one that queued it.
                        if (refreshQueued) { refreshQueued = false; await Display(); }
                    }
                    form.Window.Opened += async (_, _) => await Display();
                    // form.Show returns only when the dialog closes.
                    try { await form.Show(content, apply, scroll, "关闭"); operation.Check(); }
                    finally { version++;
                        form.Cancellation.Cancel(); RetireCards(cards.Keys); await Task.WhenAll(loads); }
                    // Runs only after apply, outside the dialog, with the metric and grade frozen
                    // at the moment of the click.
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
        /// <summary>
        /// Once cancelled, OwnsSession turns false for good.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Consulted on every OwnsSession read, together with the stopped flag and the sign-in and
        /// download-permission checks.
        /// </summary>
        private readonly Func<bool> sameSession;
        private readonly MacDouyinWebSniffer browser;

        private readonly TextBox link = new() { Name = "VideoDownloadLink" };
        private readonly TextBlock status = Text("", 13, "#A2A7B0");
        private readonly TextBlock resultText = Text("", 13);
        private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 1, IsVisible = false };
        private readonly WrapPanel library = new() { ItemSpacing = 12, LineSpacing = 12 };
        private readonly TextBlock empty = Text("", 13, "#A2A7B0");
        private readonly Border result;
        private readonly Button download;
        private readonly Button cancel;
        private readonly List<Bitmap> posters = [];
        private CancellationTokenSource? operation;
        private CancellationTokenSource? listRead;
        private string? lastPath;
        private int runVersion;
        private int listVersion;
        private int linkEditVersion;
        private int clipboardRequestVersion;
        /// <summary>
        /// Once set, OwnsSession reports false whatever the other checks return.
        /// </summary>
        private bool stopped;
        private bool busy;

        internal bool OwnsSession =>
            !stopped && !lifetime.IsCancellationRequested && sameSession() &&
            CloudIdentity.IsSignedIn(AIVideoStudio.App.Services.Settings) && CloudAdmin.CanUseVideoDownload(AIVideoStudio.App.Services.Settings);
    }
}
