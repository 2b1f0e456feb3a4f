/*
 * Builds and redraws the catalog picker from shared selection state: product expanders with color
 * tiles, a paged grid of image tiles for the focused color, and a selected-items list with totals.
 * Clicks change selectedBoards, focusedSku or expandedProducts and then call ShowProducts and
 * ShowBoards to redraw. ShowBoards always ends in UpdateTotals, which recomputes the labels and
 * which buttons are enabled. Group, style, search and refresh events cancel pending work and pass
 * asynchronous loads to Run, and the Retained overloads let those loads check whether their result
 * is still wanted.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class CatalogImagePickerController : IAsyncDisposable
    {
        /// <summary>
        /// Tracks one product's material read in materialRequests, and Retained matches it by
        /// reference so a superseded read is ignored. Work starts as an already completed task with
        /// a Canceled result, so awaiting it before real work is assigned yields a canceled result
        /// instead of a null task.
        /// </summary>
        private sealed class MaterialRead
        {
            public required CancellationTokenSource Cancellation;
            public CancellationTokenRegistration BulkCancellation;
            public bool MainInterested;
            public bool BulkCanceled;
            public Task<MaterialResult> Work = Task.FromResult(MaterialResult.Canceled);
        }

        /// <summary>
        /// SyncProducts runs before any count is read. The number of color SKUs is shown both as
        /// the color count and as the task count, so each selected color is one task.
        /// </summary>
        private void UpdateTotals()
        {
            if (stopped) return;
            SyncProducts();
            var skuCount = selectedSkus.Count;
            counts.Text = $"已选 {selectedProducts.Count} 款 · {skuCount} 个颜色 SKU · {selectedBoards.Count} 张图片 · {skuCount} 个任务";
            // Reference and video-source targets label the accept button with the image count;
            // every other target labels it with the color count.
            accept.Content = target switch
            {
                CatalogPickerTarget.PhotographyReferences => $"使用选中参考（{selectedBoards.Count}）",
                CatalogPickerTarget.VideoSources => $"添加选中照片（{selectedBoards.Count}张）",
                _ => $"准备{(target == CatalogPickerTarget.VideoBatch ? "视频" : "拍照")}（{skuCount}个颜色）"
            };
            // Video batches show the full capacity, while photo sources cap the shown limit at 6;
            // for example, a capacity of 10 displays 10 for video batches and 6 for photo sources.
            if (target is CatalogPickerTarget.PhotoSources or CatalogPickerTarget.VideoBatch)
                counts.Text += $"\n超过{(target == CatalogPickerTarget.VideoBatch ? capacity() : Math.Min(6, capacity()))}张优先精简细节图，保留搭配、模特和正背面颜色图。";
            if (target == CatalogPickerTarget.VideoBatch)
                counts.Text += "\n同款同颜色图片合并为参考，不同颜色分开生成。";
            if (target == CatalogPickerTarget.VideoSources)
                counts.Text += $"\n{(owner.vm.Composer.IsVideoGroup ? "每张照片对应一位人物" : "同套角度与细节归并，不同完整穿搭按顺序展示")}；当前还可添加 {capacity()} 张。";
            // Accept stays disabled while loading or while any material read is still registered,
            // so the picker cannot be confirmed while reads are incomplete.
            accept.IsEnabled = selectedBoards.Count > 0 && !loading && materialRequests.Count == 0;
            bulk.IsEnabled = !Single() && !loading;
            allImages.IsEnabled = clearImages.IsEnabled = categories.Count > 0 && displayedBoards.Count > 0 && !loading && materialRequests.Count == 0;
            selectedPanel.Header = $"已选清单（{skuCount}个颜色 · {selectedBoards.Count}张图片）";
            selectedList.Children.Clear();
            if (skuCount == 0) selectedList.Children.Add(Text("浏览颜色不会自动添加图片；勾选右侧素材后显示在这里。", 12, "#F2F3F5"));
            // Each selected SKU becomes one row. The summary counts images per category, so two
            // rows in one category and one in another give two entries with counts 2 and 1.
            foreach (var sku in selectedBoards.Values.GroupBy(SkuKey))
            {
                var rows = sku.ToArray();
                var first = rows[0];
                var summary = string.Join("、", rows.GroupBy(CatalogProductSelection.Category).Select(category => category.Key + " " + category.Count() + "张"));
                var open = ActionButton(T(first, "garment_name") + " · " + T(first, "catalog_sku_color") + "：" + summary, "CatalogSelected-" + T(first, "garment_id") + "-" + T(first, "catalog_sku_color"), () =>
                {
                    // Focuses this SKU and marks its product expanded, so its color tile is
                    // visible and its images fill the grid.
                    focusedSku = sku.Key;
                    expandedProducts.Add(T(first, "garment_id"));
                    ShowProducts();
                    ShowBoards();
                });
                // The tag carries every image key of this SKU row, taken when the list was built.
                open.Tag = rows.Select(CatalogSkuSelection.ImageKey).ToArray();
                open.HorizontalContentAlignment = HorizontalAlignment.Left;
                open.HorizontalAlignment = HorizontalAlignment.Stretch;
                ToolTip.SetTip(open, open.Content);
                var remove = ActionButton("移除", "CatalogRemove-" + T(first, "garment_id") + "-" + T(first, "catalog_sku_color"), () =>
                {
                    // Removes only the rows captured when this list was built; images selected
                    // later stay until the list is rebuilt.
                    foreach (var row in rows) selectedBoards.Remove(CatalogSkuSelection.ImageKey(row));
                    ShowProducts();
                    ShowBoards();
                });
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
                line.Children.Add(open);
                Grid.SetColumn(remove, 1);
                line.Children.Add(remove);
                selectedList.Children.Add(line);
            }
        }

        /// <summary>
        /// When reset is true the grid is rebuilt from the first page. When it is false, as from
        /// MoreClick, only the next page is appended. The rebuildingAssets flag makes tile clicks
        /// during the rebuild do nothing.
        /// </summary>
        private void ShowBoards(bool reset = true)
        {
            if (stopped) return;
            rebuildingAssets = true;
            if (reset)
            {
                assets.Children.Clear();
                shown = 0;
                var focused = new HashSet<string>();
                if (focusedSku.Length > 0) focused.Add(focusedSku);
                // Cached materials are merged with the selected boards, so selected images can
                // still be listed when they are not in the cache. The result is filtered by the
                // focused SKU and categories, then deduplicated by image key, keeping the first
                // occurrence.
                displayedBoards = CatalogSkuSelection.Visible(materialCache.Values.SelectMany(rows => rows).Concat(selectedBoards.Values), focused, categories)
                    .DistinctBy(CatalogSkuSelection.ImageKey).ToList();
                // Focused SKU keys begin with the garment id and a newline, and their last
                // newline-separated part is the color. The title uses the loaded product's name
                // and falls back to the garment name stored on a selected row.
                var product = loaded.FirstOrDefault(row => focusedSku.StartsWith(T(row, "garment_id") + "\n", StringComparison.Ordinal));
                var selected = selectedBoards.Values.FirstOrDefault(row => SkuKey(row) == focusedSku);
                currentSkuTitle.Text = focusedSku.Length == 0
                    ? "点击左侧颜色，查看对应素材"
                    : (product.ValueKind == JsonValueKind.Object ? T(product, "name") : T(selected, "garment_name")) + " · " + focusedSku.Split('\n').Last();
            }
            // Adds at most 24 tiles per call, starting at shown. With 50 boards, calls add boards
            // 0–23, then 24–47, then 48–49, after which the more button is disabled.
            foreach (var board in displayedBoards.Skip(shown).Take(24))
            {
                var image = PreviewImage(board, true, 120, 154);
                var caption = CatalogProductSelection.Category(board);
                // Color images get a front or back suffix from the payload's source_view; other
                // categories append the style name when there is one.
                if (caption == "颜色图")
                    caption += T(CatalogProductSelection.Payload(board), "source_view") == "BACK" ? " · 背面" : " · 正面";
                else if (T(board, "style_name").Length > 0)
                    caption = caption + " · " + T(board, "style_name");
                var content = Column(image, Text(T(board, "garment_name") + " · " + CatalogProductSelection.Color(board), 12, "#F2F3F5"), Text(caption, 12, "#F2F3F5"));
                content.Width = 130;
                var key = CatalogSkuSelection.ImageKey(board);
                var tile = new ToggleButton
                {
                    Name = "CatalogImage-" + T(board, "record_id"),
                    Content = content,
                    Tag = key,
                    IsChecked = selectedBoards.ContainsKey(key),
                    Padding = new Thickness(4),
                    Margin = new Thickness(4),
                    Background = Brush.Parse(selectedBoards.ContainsKey(key) ? "#339C8DF6" : "#17191E")
                };
                tile.Classes.Add("catalog-tile");
                // Single mode keeps one SKU: adding an image while another SKU is selected clears
                // the selection first. Every tile's check state and background is then reset from
                // selectedBoards, so tiles cleared this way also show as unchecked.
                tile.Click += (_, _) =>
                {
                    if (rebuildingAssets) return;
                    if (!selectedBoards.ContainsKey(key))
                    {
                        if (Single() && selectedBoards.Values.Any(row => SkuKey(row) != focusedSku)) selectedBoards.Clear();
                        selectedBoards[key] = board;
                    }
                    else selectedBoards.Remove(key);
                    foreach (var other in assets.Children.OfType<ToggleButton>())
                    {
                        var on = other.Tag is string tag && selectedBoards.ContainsKey(tag);
                        other.IsChecked = on;
                        other.Background = Brush.Parse(on ? "#339C8DF6" : "#17191E");
                    }
                    // Only the totals and the product list are redrawn here, so the paged grid and
                    // its shown count stay as they are.
                    UpdateTotals();
                    ShowProducts();
                };
                assets.Children.Add(tile);
                shown++;
            }
            moreAssets.IsEnabled = shown < displayedBoards.Count;
            moreAssets.Content = moreAssets.IsEnabled ? $"显示更多图片（{shown}/{displayedBoards.Count}）" : $"图片已全部显示（{displayedBoards.Count}张）";
            rebuildingAssets = false;
            UpdateTotals();
        }

        /// <summary>
        /// Rebuilds every product expander. The scroll offset is saved first and restored in a
        /// later dispatcher pass, after the new children exist.
        /// </summary>
        private void ShowProducts()
        {
            if (stopped) return;
            rebuildingProducts = true;
            var previousOffset = productsScroll.Offset;
            products.Children.Clear();
            foreach (var product in loaded)
            {
                var gid = T(product, "garment_id");
                var colors = Column();
                colors.Margin = new Thickness(12, 0, 0, 0);
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
                header.Children.Add(PreviewImage(product, false, 44, 54));
                var name = Text(T(product, "name"), 14, "#F2F3F5");
                name.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(name, 1);
                header.Children.Add(name);
                // Products without cached materials show a placeholder until they are expanded;
                // cached products with no choices show an empty message.
                var skus = CatalogSkuSelection.Choices(materialCache.GetValueOrDefault(gid) ?? new List<JsonElement>());
                if (!materialCache.ContainsKey(gid)) colors.Children.Add(Text("展开读取颜色…", 12, "#F2F3F5"));
                else if (skus.Count == 0) colors.Children.Add(Text("当前风格没有可选颜色", 12, "#F2F3F5"));
                foreach (var sku in skus)
                {
                    var tileContent = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
                    tileContent.Children.Add(PreviewImage(sku.Cover, true, 38, 46));
                    // Counts how many selected images belong to this color, to label the tile.
                    var picked = selectedBoards.Values.Count(row => SkuKey(row) == sku.Key);
                    var label = Text(sku.Color + " · " + sku.ImageCount + "张" + (picked > 0 ? "\n已选 " + picked + "张" : ""), 13, "#F2F3F5");
                    Grid.SetColumn(label, 1);
                    tileContent.Children.Add(label);
                    var colorTile = new ToggleButton
                    {
                        Name = "CatalogColor-" + gid + "-" + sku.Color,
                        Content = tileContent,
                        Tag = sku.Key,
                        IsChecked = focusedSku == sku.Key,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Background = Brush.Parse(focusedSku == sku.Key ? "#339C8DF6" : "#12FFFFFF")
                    };
                    colorTile.Classes.Add("catalog-tile");
                    AutomationProperties.SetName(colorTile, T(product, "name") + " · " + sku.Color);
                    colorTile.Click += (_, _) => FocusSku(sku);
                    colors.Children.Add(colorTile);
                }
                var expander = new Expander
                {
                    Name = "CatalogProductExpand-" + gid,
                    Header = header,
                    Content = colors,
                    Tag = product,
                    IsExpanded = expandedProducts.Contains(gid),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };
                // Expanding starts this product's material read through ExpandProduct; collapsing
                // calls CollapseProduct.
                expander.Expanding += (_, _) => ExpandProduct(product, gid);
                expander.Collapsed += (_, _) => CollapseProduct(gid);
                products.Children.Add(expander);
            }
            rebuildingProducts = false;
            Dispatcher.UIThread.Post(() => RestoreProductsOffset(previousOffset));
        }

        /// <summary>
        /// A material result is kept only if the picker is still running, no group change has
        /// raised the epoch, and this exact operation is still registered for the product. Check
        /// throwing a cancellation also rejects the result.
        /// </summary>
        private bool Retained(MaterialRead operation, string product, int epoch)
        {
            if (stopped || epoch != selectionEpoch || !materialRequests.TryGetValue(product, out var current) || !ReferenceEquals(current, operation)) return false;
            try { Check(); return true; }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>
        /// A style result is kept only while browsing is not canceled, this request is still the
        /// current style request, and the current group is still the same product.
        /// </summary>
        private bool Retained(CancellationTokenSource request, string product, string color, int style)
        {
            if (stopped || browsing.IsCancellationRequested || !ReferenceEquals(styleRequest, request) || GroupId() != product) return false;
            try { Check(); return true; }
            catch (OperationCanceledException) { return false; }
        }

        private void ClearClick()
        {
            selectedBoards.Clear();
            ShowProducts();
            ShowBoards();
        }

        /// <summary>
        /// Cancels the pending search and runs the reads right away instead of waiting for the
        /// search timer.
        /// </summary>
        private void SearchClick()
        {
            CancelSearch();
            Run(OpenReads);
        }

        private void RefreshClick() => Run(() => Load(false, false, false));

        private void CancelClick() => window.Close();
        private void WindowClosed(object? sender, EventArgs e) => Stop();

        private void CurrentGroupChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Order matters: reads are canceled and the bulk panel is closed before the epoch is
            // raised, so any late results fail Retained. The selection and focus are then cleared
            // and both lists are redrawn.
            CancelMaterials(); CloseBulk(); selectionEpoch++; selectedBoards.Clear(); focusedSku = ""; ShowProducts(); ShowBoards();
        }

        private void GroupChanged(object? sender, SelectionChangedEventArgs e)
        {
            // changingGroup suppresses reloads when the group selection is changed by code rather
            // than by the user.
            if (!changingGroup) { CancelSearch(); Run(() => Load(true, false, true)); }
        }

        private void StyleChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!changingStyle) { CancelSearch(); Run(() => Load(true, false, false)); }
        }

        private void SearchTextChanged(object? sender, TextChangedEventArgs e) => SearchChanged();

        private void SearchTimerTick(object? sender, EventArgs e) => Run(OpenReads);

        private void MoreClick()
        {
            ShowBoards(false);
        }

        private void AllClick()
        {
            // Returns early when the button is missing or disabled, so a stray call cannot select
            // images while loading or with nothing displayed.
            if (allImages?.IsEnabled != true) return;
            // Applies the same single-SKU rule as a tile click before adding every displayed
            // image.
            if (Single() && selectedBoards.Values.Any(row => SkuKey(row) != focusedSku)) selectedBoards.Clear();
            CatalogSkuSelection.SelectCategory(selectedBoards, displayedBoards, true);
            ShowBoards();
            ShowProducts();
        }

        private void ClearImagesClick()
        {
            if (clearImages?.IsEnabled == true)
            {
                CatalogSkuSelection.SelectCategory(selectedBoards, displayedBoards, false);
                ShowBoards();
                ShowProducts();
            }
        }

        private void BulkClick() => Run(OpenBulk);
    }
}
