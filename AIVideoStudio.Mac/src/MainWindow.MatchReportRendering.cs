/*
 * Shows one style-matching batch, held as JSON, as a summary plus a list of garment cards,
 * filtered by the metric and grade pickers and optionally sorted by grade rank. The `version`
 * counter, the verified batch and version, `selectedBatch`, `displayed`, the `lastRender`
 * signature and the `cards` cache are shared by every handler. Changing the batch bumps `version`,
 * clears verification, renders the stored record and then refreshes it. Older batches load in
 * pages, and the selected batch is polled while it is not terminal. Apply freezes the displayed
 * batch and the filters, then closes the window.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Encodings.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// True only while the operation is current, the form is neither cancelled nor hidden,
        /// `captured` still equals `version`, and the picker's record carries `batch`. Async work
        /// can use this to drop results once the selection has moved on.
        /// </summary>
        private bool IsCurrentBatch(int captured, string batch) => operation.Current && !form.Cancellation.IsCancellationRequested && form.Window.IsVisible && captured == version
            && picker.SelectedIndex >= 0 && picker.SelectedIndex < records.Count && BatchText(records[picker.SelectedIndex], "batch_id") == batch;

        /// <summary>
        /// The index is clamped, so an unselected box (-1) maps to the first entry and an index
        /// past the end maps to the last.
        /// </summary>
        private string MatchMetric() => MatchMetrics[Math.Clamp(metric.SelectedIndex, 0, MatchMetrics.Length - 1)];
        private string MatchGrade() => MatchGrades[Math.Clamp(grade.SelectedIndex, 0, MatchGrades.Length - 1)];
        private void RetireCards(IEnumerable<string> keys)
        {
            // The keys are copied first because callers pass a lazy query over `cards.Keys`, and
            // removing entries while that query runs would throw.
            foreach (var key in keys.ToArray())
            {
                cards[key].Dispose();
                cards.Remove(key);
            }
        }

        private void ApplyMatchToolbarLayout()
        {
            // Below 580 px the three tools stack in one column. For example, at 500 px child 2
            // goes to row 2, column 0.
            var compact = scroll.Bounds.Width < 580;
            tools.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,*,*");
            tools.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto,Auto" : "Auto");
            for (var i = 0; i < tools.Children.Count; i++)
            {
                Grid.SetColumn(tools.Children[i], compact ? 0 : i);
                Grid.SetRow(tools.Children[i], compact ? i : 0);
            }
        }

        private void RenderBatch(JsonElement batch)
        {
            operation.Check();
            if (form.Cancellation.IsCancellationRequested) return;
            displayed = batch;
            var wide = scroll.Bounds.Width >= 580;
            // A missing or non-array `items` gives an empty list, and the code then shows the "no
            // results" text.
            var garments = batch.TryGetProperty("items", out var itemsNode) && itemsNode.ValueKind == JsonValueKind.Array ? itemsNode.EnumerateArray().ToArray() : [];
            IEnumerable<JsonElement> filtered = garments.Where(i => StyleMatchPresentation.Matches(i, MatchMetric(), MatchGrade()));
            // Index 1 ranks by `intrinsic_grade` and any higher index by `styling_grade`. Index 0
            // keeps the order received, and the stable sort keeps that order for ties.
            if (sort.SelectedIndex > 0) filtered = filtered.OrderByDescending(i => StyleMatchPresentation.Rank(i, sort.SelectedIndex == 1 ? "intrinsic_grade" : "styling_grade"));
            var ordered = filtered.ToArray();
            // Counts filtered colours only on garments whose status is SUCCEEDED, so failed or
            // pending garments add nothing to the apply total.
            var eligible = ordered.Where(i => BatchText(i, "status") == "SUCCEEDED").Sum(i => StyleMatchPresentation.FilteredColors(i, MatchMetric(), MatchGrade()).Count);
            // Apply needs no paging, at least one eligible colour, verification of this exact
            // version and batch, and agreement between the rendered batch and the picker's record.
            apply.IsEnabled = !paging && eligible > 0 && verifiedVersion == version && verifiedBatch == selectedBatch
                && BatchText(batch, "batch_id") == selectedBatch
                && picker.SelectedIndex >= 0 && picker.SelectedIndex < records.Count
                && BatchText(records[picker.SelectedIndex], "batch_id") == selectedBatch;
            apply.Content = $"应用筛选颜色 · {eligible} 色";
            // The apply state and its label are updated before this check, so they refresh even
            // when an identical signature skips the rebuild below.
            var signature = batch.GetRawText() + "|" + sort.SelectedIndex + "|" + MatchMetric() + "|" + MatchGrade() + "|" + showCount + "|" + wide;
            if (signature == lastRender) return;
            lastRender = signature;
            overview.Children.Clear();
            overview.Children.Add(T(MatchState(BatchText(batch, "status")) + " · 本批次 " + MatchShortId(batch), 15));
            var processedItems = garments.Count(i => { var state = BatchText(i, "status"); return state == "SUCCEEDED" || state == "FAILED"; });
            // Cached successes are not charged. The cents become yuan with two decimals, for
            // example 1250 → ¥12.50.
            var chargedCent = garments.Where(i => BatchText(i, "status") == "SUCCEEDED" && !MatchFlag(i, "cached")).Sum(i => BatchNumber(i, "price_cent"));
            overview.Children.Add(T($"已处理 {processedItems}/{garments.Length} 款 · 失败 {garments.Count(i => BatchText(i, "status") == "FAILED")} 款 · 已完成收费 ¥{chargedCent / 100m:0.00} / 费用上限 ¥{BatchNumber(batch, "total_price_cent") / 100m:0.00}", 13));
            overview.Children.Add(T($"款式契合度高 {garments.Count(i => StyleMatchPresentation.Rank(i, "intrinsic_grade") == 3)} 款 · 款式搭配后契合度高 {garments.Count(i => StyleMatchPresentation.Rank(i, "styling_grade") == 3)} 款 · 各颜色结论见逐色结果", 13));
            // The maximum is at least 1, so an empty batch still has a usable range.
            progress.Maximum = Math.Max(1, garments.Length); progress.Value = processedItems;
            overview.Children.Add(T($"当前筛选 {ordered.Length} 款 · 符合条件的已分析颜色 {eligible} 个", 13));
            var renderedCards = new List<Control>();
            var liveKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in ordered.Take(showCount))
            {
                // The batch id is part of the key, so equal garment ids from different batches
                // never share a card.
                var key = BatchText(batch, "batch_id") + "/" + BatchText(item, "garment_id");
                liveKeys.Add(key);
                var cardSignature = item.GetRawText() + "|" + MatchMetric() + "|" + MatchGrade() + "|" + wide;
                // A retained card whose JSON, filters or width mode changed is disposed and
                // rebuilt. Unchanged cards are reused as they are.
                if (cards.TryGetValue(key, out var retained) && retained.Signature != cardSignature) { retained.Dispose(); cards.Remove(key); retained = null; }
                if (retained is null) cards[key] = retained = BuildMatchCard(operation, form, item, wide, MatchMetric(), MatchGrade(), cardSignature, gate, loads);
                renderedCards.Add(retained.Root);
            }
            // Cards not rendered this time are disposed, including those now beyond `showCount` or
            // filtered out.
            RetireCards(cards.Keys.Where(k => !liveKeys.Contains(k)));
            // This also removes earlier placeholder text, since it is not among the rendered
            // cards.
            for (var i = rows.Children.Count - 1; i >= 0; i--) if (!renderedCards.Contains(rows.Children[i])) rows.Children.RemoveAt(i);
            // Only controls out of position are moved, so retained controls stay in the tree
            // instead of being cleared and re-added.
            for (var i = 0; i < renderedCards.Count; i++)
            {
                var current = rows.Children.IndexOf(renderedCards[i]);
                if (current == i) continue;
                if (current >= 0) rows.Children.RemoveAt(current);
                rows.Children.Insert(i, renderedCards[i]);
            }
            if (renderedCards.Count == 0) rows.Children.Add(T(garments.Length == 0 ? "还没有可展示的匹配结果，请查询原批次。" : "没有符合当前筛选条件的款式，可切换为“全部”。", 14));
            next.IsVisible = ordered.Length > showCount;
            next.Content = $"显示更多款式 · 已显示 {Math.Min(showCount, ordered.Length)}/{ordered.Length} 款";
        }

        private void LoadOlderClicked(object? sender, RoutedEventArgs e) => form.Run(LoadOlder);

        private async Task LoadOlder()
        {
            if (paging || !more.IsVisible || !operation.Current || form.Cancellation.IsCancellationRequested) return;
            // The selection is saved because replacing `ItemsSource` resets it. Controls stay
            // disabled until paging ends.
            var selected = picker.SelectedIndex; paging = true; more.IsEnabled = false; picker.IsEnabled = false; apply.IsEnabled = false;
            try
            {
                var batches = await matchClient.ListPageAsync(style.StyleId, offset, form.Cancellation.Token);
                operation.Check(); form.Check();
                // Rows whose `batch_id` is already loaded are skipped. `Clone` keeps each kept row
                // valid independently of the source document.
                foreach (var row in batches) if (!records.Any(r => BatchText(r, "batch_id") == BatchText(row, "batch_id"))) records.Add(row.Clone());
                // A full page of 100 means more may exist. The offset advances by the number of
                // rows actually received.
                offset += batches.Count; more.IsVisible = batches.Count == 100;
                // While `paging` is true, `PickerSelectionChanged` ignores this restore, so
                // `version` is not bumped.
                picker.ItemsSource = records.Select(MatchBatchLabel).ToArray(); picker.SelectedIndex = selected;
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (operation.Current && !form.Cancellation.IsCancellationRequested) form.Message.Text = error.Message + " 保留已加载批次，可重试加载更早批次。"; }
            finally
            { if (operation.Current && !form.Cancellation.IsCancellationRequested) { picker.SelectedIndex = selected; paging = false; more.IsEnabled = true; picker.IsEnabled = true; if (displayed.ValueKind == JsonValueKind.Object) RenderBatch(displayed); } else paging = false; }
        }

        private void RefreshClicked(object? sender, RoutedEventArgs e) => form.Run(RefreshSelected);

        private void PickerSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (paging || !operation.Current || form.Cancellation.IsCancellationRequested) return;
            // Bumping `version` makes in-flight results stale. Clearing `lastRender` forces a full
            // render, and `showCount` returns to 12.
            version++; verifiedVersion = -1; verifiedBatch = ""; apply.IsEnabled = false; showCount = 12; lastRender = ""; selectedBatch = picker.SelectedIndex >= 0 && picker.SelectedIndex < records.Count ? BatchText(records[picker.SelectedIndex], "batch_id") : "";
            // The stored record appears at once, and a refresh then runs in the background.
            if (selectedBatch.Length > 0) { RenderBatch(records[picker.SelectedIndex]); form.Run(RefreshSelected); }
        }

        private void Reshow()
        {
            if (!operation.Current || form.Cancellation.IsCancellationRequested) return;
            // Any change of filter or sort restarts at 12 cards.
            showCount = 12; if (displayed.ValueKind == JsonValueKind.Object) RenderBatch(displayed);
        }

        private void MetricChanged(object? sender, SelectionChangedEventArgs e) => Reshow();

        private void GradeChanged(object? sender, SelectionChangedEventArgs e) => Reshow();

        private void SortChanged(object? sender, SelectionChangedEventArgs e) => Reshow();

        private void NextClicked(object? sender, RoutedEventArgs e)
        {
            if (!operation.Current || form.Cancellation.IsCancellationRequested || displayed.ValueKind != JsonValueKind.Object) return;
            showCount += 12;
            RenderBatch(displayed);
        }

        private void ApplyClicked(object? sender, RoutedEventArgs e)
        {
            // Every enabling condition is checked again at click time, because state may have
            // changed since the button was enabled.
            if (!operation.Current || !form.Window.IsVisible || form.Cancellation.IsCancellationRequested || !apply.IsEnabled || displayed.ValueKind != JsonValueKind.Object || paging || refreshing || verifiedVersion != version || verifiedBatch != selectedBatch || BatchText(displayed, "batch_id") != selectedBatch
                || picker.SelectedIndex < 0 || picker.SelectedIndex >= records.Count || BatchText(records[picker.SelectedIndex], "batch_id") != selectedBatch) return;
            // The batch and filters are frozen. `version` is bumped before closing so pending
            // async work sees itself as stale.
            generation = displayed.Clone(); frozenMetric = MatchMetric(); frozenGrade = MatchGrade(); version++; form.Window.Close();
        }

        private void ScrollSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplyMatchToolbarLayout();
            // Re-rendering here rebuilds only when the wide/compact mode flips, because the
            // signature otherwise matches.
            if (displayed.ValueKind == JsonValueKind.Object && operation.Current && !form.Cancellation.IsCancellationRequested) RenderBatch(displayed);
        }

        private void WindowOpened(object? sender, EventArgs e)
        {
            ApplyMatchToolbarLayout();
            // Selecting index 0 raises `PickerSelectionChanged`, which renders and refreshes the
            // first batch.
            if (records.Count > 0) picker.SelectedIndex = 0; else rows.Children.Add(T("还没有匹配分析记录。", 14));
            form.Run(PollActive);
        }

        private async Task PollActive()
        {
            try
            {
                while (!form.Cancellation.IsCancellationRequested)
                {
                    // The loop waits 4 s between checks and refreshes only while the selected
                    // batch is not terminal. Cancellation ends it quietly.
                    await Task.Delay(TimeSpan.FromSeconds(4), form.Cancellation.Token);
                    operation.Check();
                    if (picker.SelectedIndex >= 0 && picker.SelectedIndex < records.Count && !MatchTerminal(records[picker.SelectedIndex])) await RefreshSelected();
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
