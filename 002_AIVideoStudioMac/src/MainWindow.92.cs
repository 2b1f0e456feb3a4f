using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Text.Json;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal async Task<(JsonElement Style, JsonElement Shot)?> PickAsync(
            string id, long version, long selection, string role)
        {
            CheckCatalog(id, version, selection);
            var win = owner.ModelDialog($"选择自有{ScopeLabel(role)}", new Border(), 700, 650);
            win.Name = "GarmentCompanionPicker";
            // 492 is the list's 440 minimum plus margins.
            win.MinWidth = 480 + 12; win.MinHeight = 240;
            // Clamped to between 240 and 650. For example, an owner 600 tall gives 520, and an
            // owner 300 tall gives 240.
            win.MaxHeight = Math.Max(240, Math.Min(650, owner.Bounds.Height - 80));
            // NaN height with SizeToContent lets the window grow with its content up to MaxHeight.
            win.Height = double.NaN; win.SizeToContent = SizeToContent.Height;
            var search = new TextBox { Name = "GarmentCompanionSearch", Watermark = "搜索商品名 / 款号" };
            var group = new ComboBox
            {
                Name = "GarmentCompanionGroup",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = new[] { new ComboBoxItem { Content = "全部分组", Tag = "" } }
                    .Concat(groups.Select(x => new ComboBoxItem { Content = S(x, "name"), Tag = S(x, "group_id") }))
                    .ToArray(),
                SelectedIndex = 0
            };
            var list = new ListBox { Name = "GarmentCompanionList", SelectionMode = SelectionMode.Single, MinWidth = 440, MaxHeight = 350 };
            list.Styles.Add(new Style(s => s.OfType<ListBoxItem>())
            {
                Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty,
                    HorizontalAlignment.Stretch) }
            });
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            var empty = Text("没有可选商品。请更换筛选，或到商品库添加对应分类的商品资料。", 14, "#F2F3F5");
            empty.Name = "GarmentCompanionEmpty";
            var error = Text("", 13, "#F0A894");
            error.Name = "GarmentCompanionError";
            var cancel = new Button { Name = "GarmentCompanionCancel", Content = "取消" };
            var confirm = new Button { Name = "GarmentCompanionConfirm", Content = $"使用这件{ScopeLabel(role)}", IsEnabled = false };
            confirm.Classes.Add("primary");
            var shell = new Grid { Margin = new(24), RowDefinitions = new("*,Auto"), RowSpacing = 10 };
            var content = Column(search, group, list, empty, error); content.Spacing = 10;
            shell.Children.Add(new ScrollViewer
            {
                Name = "GarmentCompanionScroll",
                Content = content,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            var bottom = Row(cancel, confirm); bottom.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(bottom, 1); shell.Children.Add(bottom); win.Content = shell;
            // Linked to the view lifetime, so disposing the view also cancels this picker's
            // reloads.
            using var owned = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = owned.Token;
            var rows = new List<CompanionRow>();
            (JsonElement Style, JsonElement Shot)? chosen = null;
            long filterTicket = 0, selectionTicket = 0;
            int recordWorkers = 0, photoWorkers = 0;
            var closed = false; var confirming = false;
            var filterText = ""; var filterGroup = "";
            // Both handlers feed the same Debounce, so a text change may raise it twice.
            search.TextChanged += (_, _) => Debounce();
            search.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Debounce(); };
            group.SelectionChanged += (_, _) => { filterGroup = Value(group)?.ToString() ?? ""; _ = ReloadAsync(token); };
            list.SelectionChanged += SelectionChanged;
            cancel.Click += (_, _) => { closed = true; owned.Cancel(); win.Close(); };
            confirm.Click += (_, _) => PickSafe();
            // Closing through the window chrome also marks the dialog closed and cancels pending
            // work, not just the Cancel button.
            win.Closed += (_, _) => { closed = true; owned.Cancel(); };
            var deadline = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            deadline.Tick += (_, _) => { deadline.Stop(); _ = ReloadAsync(token); };
            // The first reload runs from the 80 ms timer, after the dialog has been registered.
            load(); owner.dialogs.Add(win); deadline.Start();
            try
            {
                await win.ShowDialog(owner);
                // Rows are released only on a normal return. The finally block still stops loading
                // when ShowDialog throws.
                ReleaseRows();
                return chosen;
            }
            finally { deadline.Stop(); StopLoading(); owner.dialogs.Remove(win); }
        }

        internal async Task<string[]?> PickItemsAsync(string id, long version)
        {
            var styleClient = new CloudStyleLibraryClient(owner.GarmentHttpClient ?? AIVideoStudio.App.Services.HttpClient,
                ModelBaseUrl, AIVideoStudio.App.Services.Settings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
            var saved = await styleClient.AccessoriesAsync(lifetime.Token);
            // Only saved items are kept, and duplicate ItemIds are dropped so each checkbox name
            // is unique.
            var items = saved.Where(i => i.Saved).DistinctBy(i => i.ItemId).ToArray();
            // Ownership is checked again after the network await and again after the dialog
            // returns, since the view may have changed in between.
            CheckOwnership(id, version);
            var chosen = new List<StyleLibraryItem>();
            var list = Column();
            var message = Text("可跳过，或锁定最多8件；同类鞋、包等只能锁定一件。", 13, "#F2F3F5");
            var images = new List<(Image Image, Bitmap Art)>();
            var tasks = new List<Task>();
            var closed = false;
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            using var gate = new SemaphoreSlim(3);
            try
            {
                foreach (var item in items)
                {
                    var square = new Image { Width = 48, Height = 48 };
                    owner.AttachImagePreview(square,
                        () => images.Select(x => new ImagePreviewEntry(x.Art)).ToArray(),
                        () => closed,
                        () => images.FindIndex(x => x.Image == square));
                    var row = new CheckBox { Name = $"GarmentDirectorItem-{item.ItemId}",
                        Content = Row(square, Text($"{item.Name} · {item.SourceStyleName}", 13)) };
                    row.IsCheckedChanged += (_, _) =>
                    {
                        // Unchecking removes the item. Checking adds it only while fewer than 8
                        // are chosen and no conflict group gives it a non-empty value already held
                        // by a chosen item. Otherwise the box is reset, so the check state stays
                        // in line with the chosen list.
                        if (chosen.Contains(item)) chosen.Remove(item);
                        else if (chosen.Count<8 && !ConflictGroups.Select(g=>g(item)).Any(v=>v!="" && chosen.Any(x=>g(x)==v))) chosen.Add(item);
                        else row.IsChecked=false;
                    };
                    list.Children.Add(row);
                    async Task LoadAsync()
                    {
                        // At most three thumbnails load at once; the gate waits on the view
                        // lifetime token, so closing only this dialog does not cancel a queued
                        // wait.
                        await gate.WaitAsync(lifetime.Token).ConfigureAwait(false);
                        try
                        {
                            var art = new Bitmap(await styleClient.ThumbnailReadyAsync(item, null, lifetime.Token).ConfigureAwait(false));
                            // The bitmap is handed over on the UI thread. If the dialog has
                            // already closed, it is disposed there, so each bitmap has exactly one
                            // owner.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            { if (!closed && !cancellation.IsCancellationRequested) { square.Source = art; images.Add((square, art)); } else art.Dispose(); });
                        }
                        catch (Exception) when(closed || cancellation.IsCancellationRequested) {}
                        finally{gate.Release();}
                    }
                    tasks.Add(LoadAsync());
                }
                if (items.Length == 0)
                    list.Children.Add(Text("当前没有已保存的搭配品，可直接规划。", 13));
                var next = await Dialog("锁定真实搭配品", Column(message,list), "GarmentDirectorItemsNext", "继续");
                CheckOwnership(id, version);
                // null means the user backed out; an empty array means they continued with nothing
                // locked.
                return next ? chosen.Select(i => i.ItemId).ToArray() : null;
            }
            finally
            {
                // Cancel first, then wait for every load before disposing bitmaps. A load that
                // finishes after this point sees the closed flag and disposes its own bitmap
                // instead of adding it to images.
                closed = true; cancellation.Cancel(); await Task.WhenAll(tasks);
                foreach (var (image, art) in images) { image.Source = null; art.Dispose(); }
            }
        }
    }
}
