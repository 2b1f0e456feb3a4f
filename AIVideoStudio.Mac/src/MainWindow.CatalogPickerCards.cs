/*
 * Builds a modal dialog for browsing catalog products on the left and their images on the right,
 * picking images, and handing the picks back to the owning window. The constructor assembles the
 * control tree, wires the mode, group, style and search controls to the loading and redraw
 * routines, and starts reading once the window opens. Picks live in selectedBoards, which the
 * redraw routines and SyncProducts read again after each change. Accept checks the picks against
 * the target and the remaining capacity, stores a snapshot and closes the window, and ShowAsync
 * returns that snapshot once the dialog closes.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class CatalogImagePickerController : IAsyncDisposable
    {
        public CatalogImagePickerController(
            MainWindow owner,
            CatalogPickerTarget target,
            CloudGarmentClient client,
            Action ownership,
            Func<int> capacity,
            string scope,
            CancellationToken token)
        {
            this.owner = owner;
            this.target = target;
            this.client = client;
            this.ownership = ownership;
            this.capacity = capacity;
            this.scope = scope;
            status.Name = "CatalogStatus"; counts.Name = "CatalogCounts";
            // The linked source is cancelled when the caller's token is, yet browsing can also be
            // cancelled alone without touching the caller's token.
            browsing = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Matches only the content presenter inside a checked ToggleButton with the
            // catalog-tile class, so selected tiles alone get this background and white text.
            var tileStyle = new Avalonia.Styling.Style(x =>
                x.OfType<ToggleButton>().Class("catalog-tile").Class(":checked")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            tileStyle.Setters.Add(new Avalonia.Styling.Setter(
                ContentPresenter.BackgroundProperty,
                Avalonia.Media.Brush.Parse("#339C8DF6")));
            tileStyle.Setters.Add(new Avalonia.Styling.Setter(
                ContentPresenter.ForegroundProperty,
                Avalonia.Media.Brushes.White));
            // Added to this dialog's styles, so the rule reaches tiles here and not the owner
            // window.
            window.Styles.Add(tileStyle);
            window.Title = target == CatalogPickerTarget.PhotographyReferences
                ? "从商品库选择摄影参考图"
                : "从商品库选择商品图片";
            // Video sources lock the mode to index 1 and hide the selector, and start with a
            // single image category.
            if (target == CatalogPickerTarget.VideoSources)
            {
                mode.SelectedIndex = 1; mode.IsVisible = false;
                categories.Clear(); categories.Add("模特图");
            }
            // An empty Tag means no filter. Setting index 0 here fires no reload because the
            // SelectionChanged handlers are attached further down.
            group.Items.Add(new ComboBoxItem { Content = "全部分组", Tag = "" });
            group.SelectedIndex = 0;
            style.Items.Add(new ComboBoxItem { Content = "全部风格", Tag = "" });
            style.SelectedIndex = 0;
            bulk = ActionButton("批量添加…", "CatalogBulk", () => Run(OpenBulk));
            clear = ActionButton("清空已选", "CatalogClear", () =>
            {
                selectedBoards.Clear(); ShowProducts(); ShowBoards(true);
            });
            retry = ActionButton("重新读取", "CatalogRetry", () =>
            {
                // The pending search is cancelled first so its result cannot land after the fresh
                // read starts.
                CancelSearch(); Run(OpenReads);
            });
            retry.IsVisible = false;
            more = ActionButton("加载更多商品", "CatalogMoreProducts", () =>
                Run(() => Load(false, false, false)));
            more.IsVisible = false;
            moreAssets = ActionButton("图片已全部显示（0张）", "CatalogMoreImages",
                () => ShowBoards(false));
            allImages = ActionButton("全选当前类别", "CatalogSelectCategory", () =>
            {
                // Ignores clicks while disabled. The null check is there because the lambda is
                // built before ActionButton returns and the field is assigned.
                if (allImages?.IsEnabled != true) return;
                // When Single() is true, picks must stay within one SKU: if any picked row belongs
                // to a SKU other than the focused one, all picks are dropped before the category
                // is added.
                if (Single() && selectedBoards.Values.Any(row => SkuKey(row) != focusedSku))
                    selectedBoards.Clear();
                CatalogSkuSelection.SelectCategory(selectedBoards, displayedBoards, true);
                ShowBoards(true);
                ShowProducts();
            });
            clearImages = ActionButton("清空当前类别", "CatalogClearCategory", () =>
            {
                if (clearImages?.IsEnabled != true) return;
                CatalogSkuSelection.SelectCategory(selectedBoards, displayedBoards, false);
                ShowBoards(true);
                ShowProducts();
            });
            accept = ActionButton("准备拍照", "CatalogAccept", Accept);
            accept.Classes.Add("primary");
            var cancel = ActionButton("取消", "CatalogCancel", () => window.Close());
            var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            foreach (var button in new[] { bulk, clear, retry })
            {
                button.Margin = new Thickness(0, 0, 6, 6); actions.Children.Add(button);
            }
            // 商品在左、素材在右的主从浏览，更适合多 SKU 快速核对。
            var filters = Column(Text("商品分组", 12, "#F2F3F5"), group,
                Text("风格筛选", 12, "#F2F3F5"),
                style, search, actions);
            var types = new WrapPanel();
            foreach (var label in new[] { "搭配图", "模特图", "颜色图", "细节图" })
            {
                // A tab starts checked only if its label is already in categories, so video
                // sources open with one tab on.
                var tab = new ToggleButton
                {
                    Name = "CatalogCategory-" + label,
                    Content = label,
                    IsChecked = categories.Contains(label),
                    Padding = new Thickness(10, 6),
                    Margin = new Thickness(0, 0, 4, 4)
                };
                tab.Click += (_, _) =>
                {
                    // Keeps the category set matching the tab state, then redraws the image panel.
                    if (tab.IsChecked == true) categories.Add(label); else categories.Remove(label);
                    ShowBoards(true);
                };
                tabs.Add(tab); types.Children.Add(tab);
            }
            products.Name = "CatalogProducts";
            productsScroll = Scroll(products);
            var gallery = Column(currentSkuTitle, types,
                Row(allImages, clearImages));
            var skuFooter = Column(moreAssets, counts, status);
            // The asset column gets the larger share of width, 1.8 parts against 1.35.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.35*,1.8*"),
                ColumnSpacing = 16
            };
            var productColumn = PickerCard(PickerColumn(filters, productsScroll, more));
            var assetColumn = PickerCard(PickerColumn(gallery,
                Scroll(assets), skuFooter));
            layout.Children.Add(productColumn);
            Grid.SetColumn(assetColumn, 1);
            layout.Children.Add(assetColumn);
            selectedList.Name = "CatalogSelectedList";
            selectedPanel = new Expander
            {
                Name = "CatalogSelectedPanel",
                Header = "已选清单（0个颜色）",
                Content = new ScrollViewer
                {
                    Content = selectedList,
                    MaxHeight = 120,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                },
                IsExpanded = false,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            // Rows hold the title, the mode selector, the browser that fills the remaining height,
            // the picked list and the footer.
            var content = new Grid
            {
                Margin = new Thickness(16),
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
                RowSpacing = 8
            };
            content.Children.Add(Text(window.Title, 20, "#F2F3F5"));
            Grid.SetRow(mode, 1); content.Children.Add(mode);
            Grid.SetRow(layout, 2); content.Children.Add(layout);
            Grid.SetRow(selectedPanel, 3); content.Children.Add(selectedPanel);
            var footer = new Grid { Name = "CatalogFooter" };
            footer.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
            footer.ColumnSpacing = 10;
            Grid.SetColumn(cancel, 1); Grid.SetColumn(accept, 2);
            footer.Children.Add(cancel); footer.Children.Add(accept);
            Grid.SetRow(footer, 4); content.Children.Add(footer);
            // Sizing happens before the dialog is shown, and the owner's SizeChanged event keeps
            // it sized afterwards.
            window.Content = content; Resize();
            owner.SizeChanged += OwnerResized;
            // Stop runs on every close, whether it comes from Cancel, Accept or the window's own
            // close button.
            window.Closed += (_, _) => Stop();
            // Switching mode discards all picking state. In-flight material requests are
            // cancelled, the bulk view is closed, and the epoch counter advances before the picks
            // and focused SKU are reset.
            mode.SelectionChanged += (_, _) =>
            {
                CancelMaterials();
                CloseBulk();
                selectionEpoch++;
                selectedBoards.Clear();
                focusedSku = "";
                ShowProducts(); ShowBoards(true);
            };
            group.SelectionChanged += (_, _) =>
            {
                // The flag lets code change the group without a reload. Group changes pass true as
                // Load's third argument, and style changes pass false.
                if (!changingGroup) { CancelSearch(); Run(() => Load(true, false, true)); }
            };
            style.SelectionChanged += (_, _) =>
            {
                if (!changingStyle) { CancelSearch(); Run(() => Load(true, false, false)); }
            };
            search.TextChanged += (_, _) => SearchChanged();
            // Reading is deferred until the dialog has opened rather than started in the
            // constructor.
            window.Opened += (_, _) => Run(OpenReads);
            UpdateTotals();
        }
        /// <summary>
        /// Wraps a column in a rounded, padded, dark card.
        /// </summary>
        private static Border PickerCard(Control child) => new()
        {
            Child = child,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            Background = Avalonia.Media.Brush.Parse("#20242B")
        };
        /// <summary>
        /// The header and footer size to their content and the list takes the remaining height. The
        /// header stays in row 0 by default.
        /// </summary>
        private static Grid PickerColumn(
            Control header, Control list, Control footer)
        {
            var column = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 8
            };
            column.Children.Add(header);
            Grid.SetRow(list, 1);
            column.Children.Add(list);
            Grid.SetRow(footer, 2);
            column.Children.Add(footer);
            return column;
        }

        /// <summary>
        /// Keeps the dialog 32 pixels smaller than the owner in each direction, with a floor of 280
        /// by 240. For example, an owner of 1000 by 700 gives 968 by 668, and an owner 200 wide
        /// gives 280.
        /// </summary>
        private void Resize()
        {
            window.Width = Math.Max(280, owner.Bounds.Width - 32);
            window.Height = Math.Max(240, owner.Bounds.Height - 32);
        }

        private void OwnerResized(object? sender, SizeChangedEventArgs args) => Resize();

        /// <summary>
        /// Waits for the dialog to close. The result stays null unless Accept assigned it, so
        /// Cancel or a plain close yields null.
        /// </summary>
        public async Task<CatalogSnapshot?> ShowAsync()
        {
            await window.ShowDialog(owner);
            return result;
        }

        private void Accept()
        {
            // Accepting is ignored while products are loading, while material requests are still
            // outstanding, or when nothing is picked.
            if (loading || materialRequests.Count > 0) return;
            if (selectedBoards.Count == 0) return;
            try
            {
                Check();
                var single = Single();
                // Capacity is read at accept time, so it reflects the owner's state when the
                // button is pressed.
                var remaining = capacity();
                JsonElement[] raw = [.. selectedBoards.Values];
                JsonElement[] chosen = raw;
                // Every picked row's record_id must pass SafeCatalogId, otherwise the whole accept
                // is rejected.
                if (chosen.Any(row => !MainWindow.SafeCatalogId(T(row, "record_id"))))
                    throw new InvalidOperationException("商品资料标识无效，请刷新后重新选择。");
                // Photography references are trimmed to at most min(6, remaining) and video
                // batches to remaining. With remaining at 10, references keep at most 6. Build
                // runs over the trimmed rows, each marked pending, and any exception it throws
                // rejects the accept.
                if (target is CatalogPickerTarget.PhotographyReferences or CatalogPickerTarget.VideoBatch)
                {
                    chosen = CatalogSkuSelection.TrimDetails(chosen,
                        target == CatalogPickerTarget.VideoBatch ? remaining : Math.Min(6, remaining))
                        .ToArray();
                    CatalogProductSelection.Build(chosen,
                        [.. chosen.Select(_ => "pending")], scope, single, remaining);
                }
                else if (chosen.Length > remaining)
                    throw new InvalidOperationException(
                        $"当前还可添加 {remaining} 张照片，已选 {chosen.Length} 张，请减少选择。");
                // Clone detaches each element from its source document so the snapshot outlives
                // it. The last argument counts the rows dropped by trimming; for example, 9 picked
                // and 6 kept gives 3.
                result = new CatalogSnapshot([.. chosen.Select(row => row.Clone())],
                    target, single, remaining, scope, raw.Length - chosen.Length);
                window.Close();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// Rebuilds both collections from the current picks, so they never keep entries for rows
        /// that were removed.
        /// </summary>
        private void SyncProducts()
        {
            selectedProducts.Clear(); selectedSkus.Clear();
            foreach (var row in selectedBoards.Values)
            {
                selectedProducts.Add(T(row, "garment_id"));
                selectedSkus.Add(SkuKey(row));
            }
        }
    }
}
