/*
 * Builds the product browsing page: a toolbar with search, sort and reload, a paged product list
 * that becomes a compact drop-down picker in narrow windows, and a details panel. Loaded products
 * pass through Filter, which keeps matching ones and sorts them into filtered, then RenderList
 * shows ten per page in both the list and the picker. The selecting flag stops the two selection
 * handlers from reacting while RenderList rebuilds them. A two-second timer and job-collection
 * changes refresh the outputs. Detaching from the visual tree calls Stop, which cancels the
 * lifetime token and disposes cached bitmaps, while Revoke clears the data but leaves the timer
 * running.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Controls = Avalonia.Controls;
using Threading = Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class QianchuanView
    {
        /// <summary>
        /// The page grid built by the constructor, holding the title, toolbar, status line and the
        /// column area.
        /// </summary>
        public Controls.Control Root { get; }

        public QianchuanView(MainWindow owner)
        {
            this.owner = owner;
            // The view's own controls and state (their fields hold no initialisers).
            lifetime = new CancellationTokenSource();
            status = Text("", 13, "#ADB4C7");
            count = Text("", 12, "#ADB4C7");
            search = new Controls.TextBox { Name = "QianchuanSearch", Watermark = "搜索商品名 / 款号 / 分类 / 店铺", Width = 260 };
            // Filter reads index 1 as stock, 2 as sales and anything else as update time.
            sort = new Controls.ComboBox { Name = "QianchuanSort", ItemsSource = new[] { "最近更新", "库存最多", "销量最高" }, SelectedIndex = 0 };
            compact = new Controls.ComboBox { Name = "QianchuanCompactProducts", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            list = new Controls.ListBox { Name = "QianchuanProducts" };
            details = new Controls.StackPanel { Name = "QianchuanDetails", Spacing = 12 };
            outputs = new Controls.StackPanel { Spacing = 8 };
            columns = new Controls.Grid { Name = "QianchuanColumns" };
            products = [];
            shops = [];
            selection = [];
            bitmaps = [];
            thumbnails = new SemaphoreSlim(4, 4);
            timer = new Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            session = PhotoBatchSession();
            // Interlocked.Read takes an atomic snapshot of the owner's 64-bit access counter when
            // the view is created.
            accessEpoch = Interlocked.Read(ref owner.qianchuanAccessEpoch);
            var claim = AIVideoStudio.Core.Services.CloudTokenClaims.Read(session.Account);
            // Empty when there is no claim or its subject is empty; otherwise base without a
            // trailing slash, then kind and subject, e.g. base "api/", kind "user", subject "42"
            // gives "api|user:42".
            principal = claim is { Subject: { Length: > 0 } }
                ? $"{session.Base.TrimEnd('/')}|{claim.Kind}:{claim.Subject}" : "";
            // With no Account the scope falls back to Sub, then to an empty string.
            cacheScope = AIVideoStudio.Core.Services.CatalogMediaSync.AccountScope(session.Base, session.Account ?? session.Sub ?? "");
            reload = Action("刷新", "QianchuanReload", CheckAsync);
            previous = Action("上一页", "QianchuanPrevious", () =>
            {
                // The index may drop below zero here; RenderList clamps it back, so page 0 minus
                // one renders page 0 again.
                pageIndex--;
                RenderList();
                return System.Threading.Tasks.Task.CompletedTask;
            });
            next = Action("下一页", "QianchuanNext", () =>
            {
                pageIndex++;
                RenderList();
                return System.Threading.Tasks.Task.CompletedTask;
            });

            var toolbar = new Controls.WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            toolbar.Children.Add(search);
            toolbar.Children.Add(sort);
            toolbar.Children.Add(reload);

            var left = new Controls.Grid { Name = "QianchuanProductPanel", RowDefinitions = new Controls.RowDefinitions("*,Auto"), RowSpacing = 8, MinHeight = 0, ClipToBounds = true };
            left.Children.Add(list);
            left.Children.Add(compact);
            var pager = new Controls.WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
            pager.Children.Add(previous);
            pager.Children.Add(count);
            pager.Children.Add(next);
            Controls.Grid.SetRow(pager, 1);
            left.Children.Add(pager);
            var right = Scroll(details);
            right.Name = "QianchuanDetailScroll";
            right.ClipToBounds = true;
            columns.Children.Add(left);
            columns.Children.Add(right);
            // The layout is recomputed whenever either the column grid or the pager changes size.
            columns.SizeChanged += (_, _) => ArrangeColumns(left, pager, right);
            pager.SizeChanged += (_, _) => ArrangeColumns(left, pager, right);
            ArrangeColumns(left, pager, right);

            var page = new Controls.Grid { Name = "QianchuanPage", RowDefinitions = new Controls.RowDefinitions("Auto,Auto,Auto,*"), RowSpacing = 12 };
            page.Children.Add(Text("千川素材", 26, "#F2F3F5"));
            Controls.Grid.SetRow(toolbar, 1);
            page.Children.Add(toolbar);
            status.Name = "QianchuanStatus";
            Controls.Grid.SetRow(status, 2);
            page.Children.Add(status);
            Controls.Grid.SetRow(columns, 3);
            page.Children.Add(columns);
            Root = page;

            search.TextChanged += (_, _) => Filter();
            sort.SelectionChanged += (_, _) => Filter();
            compact.SelectionChanged += (_, _) =>
            {
                // Skipped while RenderList is assigning SelectedItem, otherwise each rebuild would
                // select the product again and start another rebuild.
                if (!selecting && compact.SelectedItem is Controls.ComboBoxItem { Tag: AIVideoStudio.Core.Services.QianchuanProduct product })
                {
                    Select(product);
                    RenderList();
                }
            };
            list.SelectionChanged += (_, _) =>
            {
                if (!selecting && list.SelectedItem is Controls.ListBoxItem { Tag: AIVideoStudio.Core.Services.QianchuanProduct product })
                {
                    Select(product);
                    RenderList();
                }
            };
            timer.Tick += (_, _) =>
            {
                RefreshOutputs();
                RefreshCopyAction();
            };
            timer.Start();
            owner.vm.Jobs.CollectionChanged += JobsChanged;
            // CheckAsync only runs on attach while the view is Active; Stop's own guard lets its
            // body run just once.
            Root.AttachedToVisualTree += (_, _) => { if (Active) _ = CheckAsync(); };
            Root.DetachedFromVisualTree += (_, _) => Stop();
            details.Children.Add(Text("选择商品后，查看原素材和生成内容。", 14, "#F2F3F5"));
        }

        /// <summary>
        /// From 760 pixels wide the product list (with its pager) stands beside the details;
        /// below that the list gives way to the compact product picker and the details stack
        /// under it.
        /// </summary>
        private void ArrangeColumns(Controls.Control left, Controls.Control pager, Controls.Control right)
        {
            // A zero width, as before the first layout pass, counts as wide. At 700 pixels the
            // grid becomes a single column with rows "Auto,*", and the details move to row 1 under
            // the picker.
            var wide = columns.Bounds.Width == 0 || columns.Bounds.Width >= 760;
            columns.ColumnDefinitions = new Controls.ColumnDefinitions(wide ? "320,*" : "*");
            columns.RowDefinitions = new Controls.RowDefinitions(wide ? "*" : "Auto,*");
            columns.ColumnSpacing = wide ? 16 : 0;
            columns.RowSpacing = wide ? 0 : 12;
            Controls.Grid.SetColumn(left, 0);
            Controls.Grid.SetRow(left, 0);
            Controls.Grid.SetColumn(right, wide ? 1 : 0);
            Controls.Grid.SetRow(right, wide ? 0 : 1);
            list.IsVisible = wide;
            compact.IsVisible = !wide;
        }

        /// <summary>
        /// Clicks are ignored while inactive or busy, when the button is disabled, or when it is
        /// not in the owner's window. Cancellation is swallowed silently, and any other error is
        /// shown in the status line only if the view is still Active.
        /// </summary>
        private Controls.Button Action(string label, string name, Func<System.Threading.Tasks.Task> action)
        {
            var button = new Controls.Button { Name = name, Content = label, MinHeight = 36 };
            button.Click += async (_, _) =>
            {
                if (!Active || busy || !button.IsEnabled || button.GetVisualRoot() != owner) return;
                try { await action(); }
                catch (OperationCanceledException) { /* 登出、切页或关闭后的旧回调 */ }
                catch (Exception ex) { if (Active) status.Text = ex.Message; }
            };
            return button;
        }

        /// <summary>
        /// The refresh is posted to the UI thread, and CanUse is checked again when it runs because
        /// the view may have stopped in between.
        /// </summary>
        private void JobsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
            Threading.Dispatcher.UIThread.Post(() => { if (CanUse) RefreshOutputs(); });

        /// <summary>
        /// Unlike Stop, this leaves the lifetime token, the timer and the job subscription in
        /// place. It only drops the data, the selection and the bitmaps, then shows the
        /// no-permission message.
        /// </summary>
        public void Revoke()
        {
            authorized = false;
            products.Clear();
            filtered.Clear();
            selection.Clear();
            selected = null;
            list.ItemsSource = null;
            compact.ItemsSource = null;
            details.Children.Clear();
            copyWindow?.Close();
            ClearBitmaps();
            status.Text = "当前身份没有千川素材权限。请联系主账号或管理员开通。";
            UpdateActions();
        }

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            // Cancelling first makes pending work fail at its next Check before the controls are
            // torn down.
            lifetime.Cancel();
            timer.Stop();
            owner.vm.Jobs.CollectionChanged -= JobsChanged;
            copyWindow?.Close();
            details.Children.Clear();
            list.ItemsSource = compact.ItemsSource = null;
            ClearBitmaps();
        }

        /// <summary>
        /// Both a cancelled lifetime and an unusable view raise OperationCanceledException, so
        /// button actions end silently in either case.
        /// </summary>
        private void Check()
        {
            lifetime.Token.ThrowIfCancellationRequested();
            if (!CanUse) throw new OperationCanceledException();
        }

        private void ClearBitmaps()
        {
            renderEpoch++;
            foreach (var bitmap in bitmaps) bitmap.Dispose();
            bitmaps.Clear();
        }

        private void UpdateActions()
        {
            // The chained assignment gives the details, list and picker the same enabled state.
            details.IsEnabled = list.IsEnabled = compact.IsEnabled = CanUse && !busy;
            reload.IsEnabled = Active && !busy;
            search.IsEnabled = sort.IsEnabled = CanUse && !busy;
            previous.IsEnabled = CanUse && !busy && pageIndex > 0;
            // Next is enabled only when another page begins after this one; with 20 products on
            // page index 1, 20 < 20 is false.
            next.IsEnabled = CanUse && !busy && (pageIndex + 1) * 10 < filtered.Count;
        }

        /// <summary>
        /// The product's own shop name comes first, then a lookup by shop id, then a placeholder
        /// label; a missing id is looked up as an empty key.
        /// </summary>
        private string Shop(AIVideoStudio.Core.Services.QianchuanProduct product) => product.Shop?.Name ?? shops.GetValueOrDefault(product.Shop?.Id ?? "") ?? "未分店铺";

        private void Filter()
        {
            if (!CanUse) return;
            var query = search.Text?.Trim() ?? "";
            // An empty query keeps every product; otherwise it is a case-insensitive substring
            // match over name, style number, category, shop and tags joined by spaces.
            var items = products.Where(p => query.Length == 0 || $"{p.Name} {p.StyleNo} {p.CategoryName} {Shop(p)} {string.Join(" ", p.Tags ?? [])}".Contains(query, StringComparison.OrdinalIgnoreCase));
            // Missing stock or sales values sort as 0, and every order is descending.
            var ordered = sort.SelectedIndex switch { 1 => items.OrderByDescending(p => p.StockNum ?? 0), 2 => items.OrderByDescending(p => p.SellNum ?? 0), _ => items.OrderByDescending(p => p.UpdatedAtValue) };
            // The result is materialised once so that paging does not run the query again, and
            // each new filter returns to the first page.
            filtered = [.. ordered];
            pageIndex = 0;
            RenderList();
        }

        private void RenderList()
        {
            if (!CanUse) return;
            // The last valid index is (count - 1) / 10, e.g. 25 products allow indices 0 to 2; an
            // empty list gives 0.
            pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, (filtered.Count - 1) / 10));
            // The finally block clears the flag even if building fails, and refreshes the buttons
            // for the new page.
            selecting = true;
            try
            {
                var items = filtered.Skip(pageIndex * 10).Take(10).Select(p => new Controls.ListBoxItem { Name = "QianchuanProduct-" + p.Id, Tag = p, Content = Column(Text(p.Name, 14, "#F2F3F5"), Text(Shop(p) + " · " + p.StyleNo, 12, "#ADB4C7"), Text("库存 " + (p.StockNum?.ToString() ?? "—") + " · 销量 " + (p.SellNum?.ToString() ?? "—"), 12, "#ADB4C7")) }).ToArray();
                var compactItems = items.Select(item => new Controls.ComboBoxItem { Tag = item.Tag, Content = ((AIVideoStudio.Core.Services.QianchuanProduct)item.Tag!).Name + " · " + ((AIVideoStudio.Core.Services.QianchuanProduct)item.Tag!).StyleNo }).ToArray();
                compact.ItemsSource = compactItems;
                // The earlier selection is restored only when that product is on this page;
                // otherwise nothing is selected.
                compact.SelectedItem = compactItems.FirstOrDefault(x => ((AIVideoStudio.Core.Services.QianchuanProduct)x.Tag!).Id == selected?.Id);
                list.ItemsSource = items;
                list.SelectedItem = items.FirstOrDefault(x => ((AIVideoStudio.Core.Services.QianchuanProduct)x.Tag!).Id == selected?.Id);
                // The page count rounds up, so 25 products show "/3"; an empty list still shows
                // page 1 of 1.
                count.Text = $"{pageIndex + 1}/{Math.Max(1, (filtered.Count + 9) / 10)} · {filtered.Count} 款";
            }
            finally { selecting = false; UpdateActions(); }
        }
    }
}
