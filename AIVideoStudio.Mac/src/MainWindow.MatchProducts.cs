/*
 * Shows a modal review dialog for one style-matching preview and returns the user's product
 * selection with its cost quote, or null if the dialog is cancelled. The preview JSON is checked
 * first: it needs a fingerprint and items whose garment ids are all present and distinct. Each
 * item becomes a checkbox card in a two-column grid, and eligible items start selected. The shared
 * `chosen` set is the selection: checkbox handlers update it, `Update` reads it for the totals and
 * button states, and confirming turns it into the `MatchReview`. Cover images load as cards
 * attach, through a four-slot semaphore, and every load is cancelled and awaited before the method
 * returns.
 */
using Avalonia;
using Avalonia.Controls;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private async Task<MatchReview?> ChooseMatchProducts(
            System.Text.Json.JsonElement preview, BatchOperation operation)
        {
            operation.Check();
            var chosen = new HashSet<string>(StringComparer.Ordinal);
            AIVideoStudio.Core.Services.CloudStyleMatchClient.Quote(preview, chosen);
            var fingerprint = BatchText(preview, "fingerprint");
            if (fingerprint.Length == 0)
                throw new InvalidOperationException("商品预览缺少确认标识，请重新预览。");
            // Each item is cloned so it stays usable apart from the JSON document that backs
            // `preview`.
            var rows = preview.GetProperty("items").EnumerateArray().Select(i => i.Clone()).ToArray();
            // Garment ids are the keys of `chosen`, so a blank or repeated id would merge or lose
            // selections; the preview is rejected instead.
            if (rows.Any(i => string.IsNullOrWhiteSpace(BatchText(i, "garment_id"))) ||
                rows.Select(i => BatchText(i, "garment_id")).Distinct(StringComparer.Ordinal).Count() != rows.Length)
                throw new InvalidOperationException("商品标识重复或缺失，请重新预览。");
            using var form = new OwnedForm(this, "确认逐款逐色分析及费用", "StyleLibraryMatchReview", operation.Token);
            // The dialog is 80 units narrower than the owner, kept between 360 and 720; for
            // example, an owner 1000 wide gives 720 and one 400 wide gives 360.
            form.Window.Width = Math.Clamp(owner.Bounds.Width - 80, 360, 720);
            form.Window.MaxWidth = 720;
            form.Window.Height = Math.Clamp(owner.Bounds.Height - 80, 520, 900);
            form.DetachForm();
            form.Form.Spacing = 10;
            form.Form.Children.Add(T(BatchText(preview, "group_name"), 18));
            form.Form.Children.Add(T($"本组 {rows.Length} 款 · 不可分析 {rows.Count(r => !MatchFlag(r, "eligible"))} 款（原因见下方）", 13));
            form.Form.Children.Add(T("每款一次分析覆盖列出的所有颜色，仍为¥0.50。完整缓存免费；旧单色结果不能代表全部颜色。缺少颜色正面图的款式不提交。匹配等级不代表概率。", 12));
            var boxes = new List<CheckBox>();
            // Each box is set false and then true so its IsCheckedChanged handler runs even if it
            // was already checked. That re-adds its id and restyles the card. `boxes` holds only
            // eligible cards, so ineligible ones are never selected.
            var all = B("全选可分析", "StyleMatchSelectAll", () =>
            {
                foreach (var b in boxes)
                {
                    b.IsChecked = false;
                    b.IsChecked = true;
                }
                return Task.CompletedTask;
            });
            var clear = B("清空", "StyleMatchSelectClear", () =>
            {
                foreach (var b in boxes) b.IsChecked = false;
                return Task.CompletedTask;
            });
            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            actions.Children.Add(all);
            actions.Children.Add(clear);
            form.Form.Children.Add(actions);
            var grid = new Grid
            {
                Name = "StyleMatchProductGrid",
                ColumnSpacing = 12,
                RowSpacing = 12,
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            var list = new ScrollViewer { Name = "StyleMatchProductScroll", Content = grid, MinHeight = 240, MaxHeight = 620, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            var total = T("", 15);
            total.Name = "StyleMatchReviewTotals";
            var footer = Col(total);
            MatchReview? accepted = null;
            var confirm = B("开始分析", "StyleMatchReviewConfirm", () =>
            {
                // This repeats the `Update` rule that disables the button when nothing is chosen,
                // in case the action still runs.
                if (chosen.Count == 0)
                {
                    status.Text = "请选择至少一款。";
                    return Task.CompletedTask;
                }
                // The quote is taken from the final selection at confirm time, together with the
                // preview fingerprint and a snapshot of the chosen ids.
                accepted = new MatchReview(fingerprint, chosen.ToArray(), AIVideoStudio.Core.Services.CloudStyleMatchClient.Quote(preview, chosen));
                form.Window.Close(true);
                return Task.CompletedTask;
            });
            confirm.Classes.Add("primary");
            // The gate allows at most four cover loads at once and is shared by every card's
            // loader. It is disposed only after the finally block has awaited all loads.
            using var gate = new SemaphoreSlim(4, 4);

            void Arrange()
            {
                form.Window.UpdateLayout();
                // Half the viewport width, less the 12-unit column spacing, with a floor of 180; a
                // 612-wide viewport gives (612 - 12) / 2 = 300.
                double half = Math.Max(180, (list.Viewport.Width - 12) / 2);
                foreach (var row in rows)
                    foreach (var card in grid.Children.OfType<Border>())
                    {
                        if (!ReferenceEquals(card.Tag, row)) continue;
                        var previous = card.Margin;
                        if ((card.Width = half) != half || Math.Abs(previous.Right) > .01) card.Margin = new Thickness(0);
                    }
            }

            void Update()
            {
                // Each chosen style costs 5 points, shown locally at ¥0.10 per point; for example,
                // 3 styles give 15 points and ¥1.50, which is ¥0.50 per style as the header says.
                var credits = 5 * chosen.Count;
                total.Text = chosen.Count == 0
                    ? "选择款式以预估费用"
                    : $"已选 {chosen.Count} 款{BatchText(preview, "color_label")}（共 {preview.GetProperty("color_count").GetInt32()} 色）· {credits} 点（本地预估 ¥{credits * .1m:0.00}） · 服务端将再次校验";
                confirm.IsEnabled = chosen.Count > 0;
                // "Select all" stays enabled only while some eligible row is still unselected.
                all.IsEnabled = rows.Any(r => MatchFlag(r, "eligible") && !chosen.Contains(BatchText(r, "garment_id")));
                clear.IsEnabled = chosen.Count > 0;
            }

            var loads = new List<Task>();
            foreach (var row in rows)
            {
                var id = BatchText(row, "garment_id");
                var eligible = MatchFlag(row, "eligible");
                var imageElement = new Image
                {
                    Name = $"StyleMatchCover-{id}",
                    Height = 150,
                    Stretch = Avalonia.Media.Stretch.Uniform
                };
                var placeholder = T("正在加载款式图片…", 12);
                var overlay = new Grid
                {
                    Height = 150,
                    Background = Avalonia.Media.Brush.Parse("#151920"),
                    Children = { placeholder, imageElement }
                };
                var count = T("正在读取商品资产…", 12);
                count.Name = $"StyleMatchAssetCounts-{id}";
                var content = Col(overlay, T(BatchText(row, "name"), 14),
                    T(AIVideoStudio.Core.Services.StyleMatchPresentation.Coverage(row), 12),
                    count,
                    T(eligible
                        ? MatchFlag(row, "cached") ? "已有成功记录 · 免费读取" : "新分析 · ¥0.50"
                        : "不可分析：" + BatchText(row, "reason"), 12));
                content.Spacing = 8;
                // Ineligible cards are disabled and unchecked, and they get no handler, so they
                // never enter `chosen`.
                var box = new CheckBox { Name = $"StyleMatchProduct-{id}", Content = content, IsEnabled = eligible, IsChecked = eligible, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Padding = new Thickness(8) };
                var card = new Border { Child = box, Padding = new Thickness(4), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
                void Style()
                {
                    // Only a checked, eligible card gets the highlight border.
                    card.BorderBrush = box.IsChecked == true && eligible
                        ? Avalonia.Media.Brush.Parse("#E7FF5A")
                        : Avalonia.Media.Brush.Parse("#333A45");
                }

                // Eligible ids go into `chosen` here, matching their initial checked state. The
                // handler then keeps the set, the border and the totals in step with the box.
                if (eligible)
                {
                    chosen.Add(id);
                    boxes.Add(box);
                    box.IsCheckedChanged += (_, _) =>
                    {
                        if (box.IsChecked == true) chosen.Add(id);
                        else chosen.Remove(id);
                        Style();
                        Update();
                    };
                }

                Style();
                // Cards sit two per row, so the card added as the nth child goes to row n / 2.
                if (grid.Children.Count % 2 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                Grid.SetRow(card, grid.Children.Count / 2);
                // With one card already present, `Count` is 1, so the second card goes to row 0,
                // column 1; the third sees `Count` 2, adds a row and lands in row 1, column 0.
                Grid.SetColumn(card, grid.Children.Count % 2);
                grid.Children.Add(card);
                // The cover and the asset counts load through LoadBatchCover (MainWindow.StyleBatchReview.cs), at
                // most four at once. (Another build's loaders, on QiniuPersistentFop and
                // AIVideoStudioClient, stood here.)
                var loading = false;
                // The flag makes sure a card starts only one load, even if its image is attached
                // to the visual tree again.
                imageElement.AttachedToVisualTree += (_, _) =>
                {
                    if (loading) return;
                    loading = true;
                    loads.Add(LoadBatchCover(operation, form, row, imageElement, placeholder, count, gate));
                };
            }

            // The grid is re-arranged on every resize of the scroll area, and once up front before
            // the dialog is shown.
            list.SizeChanged += (_, _) => Arrange();
            Arrange();
            Update();
            // The header form takes an auto-sized top row, and the scrolling product grid fills
            // the rest.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 12
            };
            layout.Children.Add(form.Form);
            Grid.SetRow(list, 1);
            layout.Children.Add(list);
            try
            {
                // This returns once the dialog closes. `accepted` stays null unless the confirm
                // action ran.
                await form.Show(footer, confirm, layout, "取消");
                operation.Check();
                return accepted;
            }
            finally
            {
                // Pending cover loads are cancelled and awaited in every case, including failures,
                // so none keeps running against the closed form or the disposed gate.
                form.Cancellation.Cancel();
                await Task.WhenAll(loads);
            }
        }

        // (Another build's StyleBackgroundManager stood here, on StyleBackgroundBatch.RequestStop/
        // RequestSkip/QueuedCurrent, CloudBackgroundSource and AIVideoStudioClient, which exist
        // nowhere; called nowhere. The background manager is BackgroundManager, MainWindow.BackgroundManager.cs.)
    }
}
