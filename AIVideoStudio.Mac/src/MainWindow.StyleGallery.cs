/*
 * Runs the style library's gallery list and its per-style item policy dialog. ShowList leaves
 * detail mode, builds a ListBox whose items are rows of cards, and hands off to Filter. Filter
 * rebuilds the visible cards from the current tab, search text, visibility and status filters, and
 * updates the notice and status text. It then resets columns so ArrangeGallery re-chunks the
 * cards. ArrangeGallery works out the column count and image height from the viewport and also
 * runs on every gallery resize.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private async Task EditPolicy(StyleLibraryStyle style)
        {
            using var dialog = new OwnedForm(this, "搭配品设置 · " + style.Name, "StyleLibraryPolicyDialog");
            var choices = new Dictionary<string, ComboBox>();
            dialog.Form.Children.Add(T("保存免费，只影响新任务，已经开始的任务保持原设置。", 14));
            foreach (var (category, label) in StyleItemPolicy.Categories)
            {
                var choice = new ComboBox { Name = "StyleLibraryPolicy-" + category, Width = 160, ItemsSource = new[] { "自动", "必须包含", "禁止" } };
                // A stored REQUIRED maps to index 1 and FORBIDDEN to index 2. Any other value, a
                // missing category or a null policy shows as automatic (index 0).
                choice.SelectedIndex = style.ItemPolicy?.GetValueOrDefault(category) switch { "REQUIRED" => 1, "FORBIDDEN" => 2, _ => 0 };
                choices[category] = choice;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 };
                row.Children.Add(new TextBlock { Text = label, Width = 120 });
                row.Children.Add(choice);
                dialog.Form.Children.Add(row);
            }
            dialog.Form.Children.Add(B("全部恢复自动", "StyleLibraryPolicyReset", () =>
            {
                // Does nothing if the view no longer owns the window or the dialog is being
                // cancelled, so a late click cannot touch stale controls.
                if (!Owns() || dialog.Cancellation.IsCancellationRequested) return Task.CompletedTask;
                dialog.Check();
                foreach (var choice in choices.Values) choice.SelectedIndex = 0;
                return Task.CompletedTask;
            }));
            dialog.Form.Children.Add(B("保存设置 · 免费", "StyleLibraryPolicySave", () => dialog.Run(async () =>
            {
                dialog.Check();
                var policy = choices.ToDictionary(x => x.Key, x => x.Value.SelectedIndex switch { 1 => "REQUIRED", 2 => "FORBIDDEN", _ => "AUTO" });
                var saved = await client.SaveItemPolicyAsync(style.StyleId, policy, dialog.Cancellation.Token);
                dialog.Check();
                // Applies the saved style returned by the client before closing the dialog, then
                // reopens the detail view with that same object.
                Update(saved);
                dialog.Window.Close();
                ShowDetail(saved);
            })));
            await dialog.Show(null, null, null, "取消");
        }

        private void ShowList()
        {
            // Clearing selected matters because Filter and ArrangeGallery both return early while
            // a style is selected. Bumping detailVersion happens alongside the release of
            // generated and gallery images.
            Check(); RevokeBatchOperation(); detailVersion++; selected = null; back.IsVisible = false; filters.IsVisible = true; ReleaseGenerated(); ReleaseImages();
            foreach (var (k, b) in tabButtons)
            {
                b.IsEnabled = true;
                b.Classes.Set("selected", k == tab);
            }
            gallery = new ListBox
            {
                Name = "StyleLibraryGallery", Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0), Padding = new Thickness(0), SelectionMode = SelectionMode.Single
            };
            // Removes the ListBoxItem padding, margin and border so the card rows control all the
            // spacing themselves.
            gallery.Styles.Add(new Style(s => s.OfType<ListBoxItem>()) { Setters = { new Setter(ListBoxItem.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)), new Setter(ListBoxItem.BorderThicknessProperty, new Thickness(0)),
                new Setter(ListBoxItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Left) } });
            // Makes the selected, hover and focus states transparent, so clicking a card row never
            // draws the ListBox highlight.
            foreach (var state in new[] { ":selected", ":pointerover", ":focus-visible" })
                gallery.Styles.Add(new Style(s => s.OfType<ListBoxItem>().Class(state)) { Setters = { new Setter(ListBoxItem.BackgroundProperty, Brushes.Transparent),
                    new Setter(ListBoxItem.BorderBrushProperty, Brushes.Transparent) } });
            gallery.SizeChanged += (_, _) => ArrangeGallery();
            ScrollViewer.SetHorizontalScrollBarVisibility(gallery, ScrollBarVisibility.Disabled);
            // Each list item is one row of cards produced by ArrangeGallery's Chunk. A null row
            // renders as an empty line.
            gallery.ItemTemplate = new FuncDataTemplate<GalleryCard[]>((row, _) =>
            {
                var line = new StackPanel { Name = "StyleLibraryCardRow", Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 12) };
                foreach (var card in row ?? []) line.Children.Add(Card(card));
                return line;
            });
            // Setting columns to 0 guarantees that the next ArrangeGallery call rebuilds
            // ItemsSource.
            body.Content = gallery; columns = 0;
            Filter();
        }

        private void Filter()
        {
            if (!Owns() || selected != null || gallery == null) return;
            filterVersion++;
            ReleaseImages();
            // On the items tab the cards are items, and on the trash tab they are trashed styles.
            // Any other tab shows the user's own styles followed by public styles.
            var cards = tab == "items" ? items.Select(i => new GalleryCard(null, i, null)).ToArray()
                : tab == "trash" ? trash.Select(s => new GalleryCard(s, null, null)).ToArray()
                : styles.Select(s => new GalleryCard(s, null, null)).Concat(publicStyles.Select(p => new GalleryCard(null, null, p))).ToArray();
            var query = search.Text?.Trim() ?? ""; var choice = filter.SelectedItem as string ?? "";
            var visibilityChoice = visibility.SelectedItem as string ?? "全部风格";
            // A card must match the name search (case-insensitive; an empty query matches
            // everything) and the visibility choice. For the status filter, public cards pass only
            // when the filter starts with 全部 or is empty. "需要重新提取" keeps own styles that need V5.
            // Any other choice is compared with the style's status label, or with an item's
            // category label.
            this.cards = cards.Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                (visibilityChoice == "全部风格" || (visibilityChoice == "公共风格" ? c.Public != null : c.Public == null)) &&
                (choice.StartsWith("全部") || choice.Length == 0
                    || c.Public == null && (choice == "需要重新提取" ? c.Style is { } changedStyle && NeedsV5(changedStyle)
                    : (c.Style is { } filteredStyle ? StyleStatus(filteredStyle) : AccessoryPickerState.CategoryLabel(c.Item!.Category)) == choice))).ToArray();
            // Counts only the user's own styles, and only on the styles tab.
            var legacyCount = tab == "styles" ? styles.Count(NeedsV5) : 0;
            legacyNoticeText.Text = legacyCount > 0 ? $"发现 {legacyCount} 个风格尚未使用 V5 分析，请重新提取后再用于新版搭配。" : "";
            legacyNotice.IsVisible = legacyCount > 0 && selected == null;
            // Distinguishes "nothing matched the filters" from "the source list is empty", and
            // leaves status alone while an operation is busy.
            if (!busy) status.Text = this.cards.Length > 0 ? $"当前显示 {this.cards.Length} 项" :
                cards.Length > 0 ? "没有找到匹配内容，试试其他名称或筛选。" :
                tab == "trash" ? "回收站是空的。删除的风格会保留在这里，可随时恢复。" :
                tab == "items" ? "还没有搭配品。到风格详情勾选已提取单品，保存后可在其他风格复用。" :
                "还没有风格。新建一个名称并保存穿搭照片，再选择需要的照片提取。";
            columns = 0; ArrangeGallery();
        }

        private void ArrangeGallery()
        {
            if (gallery == null || selected != null) return;
            var viewer = gallery.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            var viewport = viewer?.Viewport.Width ?? 0;
            // Falls back from the viewport width to the gallery width minus 2, then to the root
            // width minus 2. Layout is skipped while no usable width exists yet.
            var width = viewport > 1 ? viewport : gallery.Bounds.Width > 1 ? gallery.Bounds.Width - 2 : Root.Bounds.Width - 2; if (width <= 1) return;
            var cardWidth = Root.Bounds.Width < 900 ? 220 : 270; const int spacing = 12;
            var viewportHeight = (viewer?.Viewport.Height > 1 ? viewer.Viewport.Height : gallery.Bounds.Height);
            // In narrow windows the image fills the viewport height minus 104, clamped to 96–230;
            // for example, a height of 300 gives 196. Wider windows always use 235.
            var galleryImageHeight = Root.Bounds.Width < 900
                ? Math.Clamp(Math.Floor(viewportHeight - 104), 96, 230) : 235;
            // For example, a width of 850 with 270-wide cards gives (850+12)/(270+12) = 3 columns.
            // A width narrower than one card still yields 1.
            var count = Math.Max(1, (int)((Math.Max(cardWidth, width) + spacing) / (cardWidth + spacing)));
            // Skips the rebuild when neither the column count nor the image height (within 1px)
            // has changed, so repeated resize events stay cheap.
            if (count == columns && Math.Abs(galleryImageHeight - this.galleryImageHeight) < 1) return;
            ReleaseImages(); columns = count; this.galleryImageHeight = galleryImageHeight;
            gallery.ItemsSource = cards.Chunk(columns).Select(r => r.ToArray()).ToArray();
        }

        // The style's state as one of the status filter labels (SetFilters, MainWindow.StyleLibrarySetup.cs):
        // work still open comes first, then an outdated analysis, then how far analysis and
        // extraction have got over the style's photos.
        private static string StyleStatus(StyleLibraryStyle style)
        {
            var photos = style.Photos;
            // Photos with RESULT_UNKNOWN, or pending photos that have not failed, count as
            // extraction still open.
            if (photos.Any(p => p.Status is "RESULT_UNKNOWN" || Pending(p) && p.Status is not "PROCESSING_FAILED")) return "提取中 / 待确认";
            if (photos.Any(p => p.Status is "PROCESSING_FAILED" || AnalysisPending(p))) return "分析中断 / 待确认";
            if (style.AnalysisNeedsRefresh) return "参考图变更 / 待更新";
            if (NeedsV5(style)) return "旧版提取 / 建议重提";
            // A photo counts as analysed if its analysis succeeded or it already carries a
            // summary.
            var analysed = photos.Count(p => p.AnalysisStatus == "SUCCEEDED" || !string.IsNullOrWhiteSpace(p.Summary));
            if (analysed > 0) return analysed == photos.Count ? "已分析" : "部分分析";
            var extracted = photos.Count(p => p.Status == "SUCCEEDED");
            // With 4 photos of which 2 succeeded, this gives 部分提取. A style with no photos falls
            // through to 待提取.
            return extracted == 0 ? "待提取" : extracted == photos.Count ? "已提取" : "部分提取";
        }
    }
}
