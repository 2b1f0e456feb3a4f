/*
 * Shows a modal review dialog for a batch preview held in a JSON element, lets the user tick which
 * eligible colours to generate, and returns the accepted review or null. Archived rows are
 * dropped, duplicate ids are rejected, and each remaining row becomes a checkbox card in a one- or
 * two-column grid. Every eligible card's check handler keeps a shared selected-id set, the price
 * total and the confirm button in step. Cover thumbnails load when each image joins the visual
 * tree, throttled by a four-slot semaphore. On close the form's cancellation fires and all started
 * loads are awaited before the semaphore is disposed.
 */
namespace AIVideoStudio.Mac;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        async Task<BatchReview?> Batch(JsonElement preview, bool fromReport, bool continuation, StyleLibraryOperation operation)
        {
            // The fingerprint read here is posted with the selection and compared with the reply,
            // so a stale preview cannot be confirmed.
            operation.Check(); var unit = BatchUnit(preview); var fingerprint = BatchText(preview, "fingerprint");
            // Clone keeps each row usable after the parsed preview document goes away; archived
            // rows get no card and are not counted in rows.Length.
            var rows = preview.GetProperty("items").EnumerateArray().Where(i => BatchText(i, "reason") != "ARCHIVED").Select(i => i.Clone()).ToArray();
            // Ids key the selected set and control names, so duplicates would make the ticked
            // boxes and the posted selection disagree.
            if (rows.Select(GroupStyleSelection.Id).Distinct(StringComparer.Ordinal).Count() != rows.Length) throw new InvalidOperationException("商品颜色标识重复，请重新预览。");
            using var form = new OwnedForm(this, continuation ? "确认继续生成和费用" : "选择生成商品和颜色", "StyleLibraryBatchReview", operation.Token);
            // Example: an owner 1000 wide gives min(720, max(360, 920)) = 720, and an owner 400
            // wide gives the 360 floor; the height below is held between 620 and 820 the same way.
            form.Window.Width = Math.Min(720, Math.Max(360, owner.Bounds.Width - 80));
            form.Window.Height = Math.Min(820, Math.Max(620, owner.Bounds.Height - 80));
            form.Window.MaxWidth = 720;
            form.DetachForm();
            form.Form.Spacing = 10;
            var selected = new HashSet<string>(StringComparer.Ordinal);
            var eligible = new List<CheckBox>();
            form.Form.Children.Add(T(BatchText(preview, "group_name"), 18));
            form.Form.Children.Add(T(BatchPerson(preview), 13));
            form.Form.Children.Add(T($"共 {BatchNumber(preview, "total")} 款、{rows.Length} 个颜色，可生成 {BatchNumber(preview, "generate_count")} 张。请逐色勾选；每色使用自己的正面图。", 12));
            if (continuation) form.Form.Children.Add(T($"原批次另有 {BatchNumber(preview, "resume_count")} 张排队或处理中，会自动完成，无需重复提交；本次只重试勾选的失败颜色。", 12));
            var all = B("全选可生成", "StyleBatchSelectAll", async () => { foreach (var b in eligible) b.IsChecked = true; await Task.CompletedTask; }); var clear = B("取消全选", "StyleBatchSelectClear", async () => { foreach (var b in eligible) b.IsChecked = false; await Task.CompletedTask; });
            var selectors = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 }; selectors.Children.Add(all); selectors.Children.Add(clear); form.Form.Children.Add(selectors);
            var grid = new Grid { Name = "StyleBatchColorGrid", ColumnSpacing = 12, RowSpacing = 12 };
            // Example: width 720 clamps to 640, which is at least 440, giving two columns; width
            // 360 gives 280 and one column.
            var columns = Math.Clamp(form.Window.Width - 80, 240, 640) >= 440 ? 2 : 1;
            grid.ColumnDefinitions = new(columns == 2 ? "*,*" : "*");
            var list = new ScrollViewer { Name = "StyleBatchColorScroll", Content = grid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            var totals = T("", 15); totals.Name = "StyleBatchReviewTotals";
            // unit is shown in hundredths, so a unit of 150 renders as ¥1.50; the wording depends
            // on whether this is a continuation or comes from a report.
            var review = Col(totals, T(continuation ? $"仅生成勾选的失败颜色，每色1张，¥{unit / 100m:0.00}；未勾选颜色不生成、不扣费。" : fromReport ? $"默认勾选所有符合筛选条件且可生成的颜色，可自行取消。每个勾选颜色生成1张，¥{unit / 100m:0.00}；未勾选颜色不生成、不扣费。" : $"默认每款只勾选封面颜色，可自行增减。每个勾选颜色生成1张，¥{unit / 100m:0.00}；未勾选颜色不生成、不扣费。", 12));
            BatchReview? accepted = null;
            var confirm = B("确认生成", "StyleBatchReviewConfirm", async () =>
            {
                if (selected.Count == 0) { await form.Alert("选择颜色", "请至少选择一个商品颜色。"); return; }
                // A null reply or one with a different fingerprint leaves the dialog open and asks
                // the user to preview again.
                if (await Post(fingerprint, selected.ToArray(), continuation, quote.Mode, quote.Upscale, 0) is not { } result || result.Fingerprint != fingerprint) { await form.Alert("预览已更新", "请重新预览商品库费用后继续。"); return; }
                // accepted is set before Complete so the value returned after Show is the posted
                // result.
                accepted = result; operation.Complete();
            });
            confirm.Classes.Add("primary");
            // Allows at most four thumbnail loads at once.
            var gate = new SemaphoreSlim(4, 4);
            try
            {
                var mediaTasks = new List<Task>();
                foreach (var (item, index) in rows.Select((value, index) => (value, index)))
                {
                    var id = GroupStyleSelection.Id(item);
                    var eligibleRow = BatchText(item, "reason") == "GENERATE";
                    var image = new Image { Name = "StyleBatchCover-" + id, Height = 150, Stretch = Avalonia.Media.Stretch.Uniform };
                    var placeholder = T("商品资料", 12); placeholder.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                    var coverStack = new Grid { Height = 150, Background = Avalonia.Media.Brush.Parse("#1B2026"), Children = { placeholder, image } };
                    var counts = T("正在读取商品资产…", 12); counts.Name = "StyleBatchAssetCounts-" + id;
                    var label = T(BatchText(item, "name"), 14); label.FontWeight = Avalonia.Media.FontWeight.SemiBold; label.MaxLines = 2;
                    var body = Col(coverStack, label, T(GroupStyleSelection.Color(item) + " · 正面", 12), counts, T(eligibleRow ? $"生成 1 张 · ¥{unit / 100m:0.00}" : BatchReason(BatchText(item, "reason")), 12));
                    body.Spacing = 8;
                    // The loader receives mediaTasks and gate, which the finally blocks below
                    // await and dispose, plus accessors for this row's image, placeholder and
                    // count text.
                    void Mediaed(object? sender, VisualTreeAttachmentEventArgs e) => LoadAdmittedSelectionMediaAsync(mediaTasks, gate, () => image, () => placeholder, () => counts, () => asset.ThumbnailsAsync(GroupStyleSelection.Media(item)), value => value.ToArray(), _ => string.Concat(_.ToArray()));
                    // Eligible rows start checked unless is_default_color is present and not true,
                    // e.g. an absent flag means checked and false means unchecked.
                    var box = new CheckBox { Name = "StyleBatchColor-" + id, Content = body, IsEnabled = eligibleRow, IsChecked = eligibleRow && (!item.TryGetProperty("is_default_color", out var flag) || flag.ValueKind == JsonValueKind.True), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Padding = new Avalonia.Thickness(8) };
                    var card = new Border { Name = "StyleBatchColorCard-" + id, Child = box, Padding = new Avalonia.Thickness(4), CornerRadius = new Avalonia.CornerRadius(10), BorderThickness = new Avalonia.Thickness(1) };
                    void SelectionChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
                    {
                        if (box.IsChecked == true) selected.Add(id); else selected.Remove(id);
                        totals.Text = $"已选 {selected.Count} 个颜色，将生成 {selected.Count} 张白底图；总价合计 ¥{selected.Count * unit / 100m:0.00}。"; confirm.IsEnabled = selected.Count > 0;
                    }
                    // The handler is attached after the initial IsChecked is set, so a box that
                    // starts checked is added to the set by hand.
                    if (eligibleRow) { eligible.Add(box); if ((bool)box.IsChecked!) selected.Add(id); box.IsCheckedChanged += SelectionChanged; }
                    // Runs once per row to refresh the totals and confirm state; for an ineligible
                    // row the Remove is a no-op because ids are unique.
                    SelectionChanged(null, new());
                    // A new auto row is added at each row start, e.g. index 3 with two columns
                    // lands in row 1, column 1.
                    if (index % columns == 0) grid.RowDefinitions.Add(new(GridLength.Auto));
                    Grid.SetRow(card, index / columns); Grid.SetColumn(card, index % columns); grid.Children.Add(card);
                    image.AttachedToVisualTree += Mediaed;
                }
                if (rows.Length == 0) form.Form.Children.Add(T("这个分组没有商品，请返回选择其他分组。", 13));
                // Keeps the window's minimum width at the list width plus 80, never below 320.
                list.SizeChanged += (_, _) => form.Window.MinWidth = Math.Max(320, list.Bounds.Width + 80); form.Window.MinWidth = Math.Max(320, list.Bounds.Width + 80);
                var split = new Grid { RowDefinitions = new("Auto,*"), RowSpacing = 12, MaxWidth = 640 }; review.MaxWidth = 640; split.Children.Add(form.Form); Grid.SetRow(list, 1); split.Children.Add(list);
                try
                {
                    // accepted stays null if the dialog closes without a successful confirm.
                    await form.Show(review, confirm, split, "取消");
                    operation.Check(); return accepted;
                }
                finally
                {
                    // Cancels pending thumbnail loads, then waits for them so none uses the gate
                    // after it is disposed.
                    form.Cancellation.Cancel();
                    await Task.WhenAll(mediaTasks);
                }
            }
            finally { gate.Dispose(); }
        }
    }
}
