/*
 * Runs a modal design library for PrintCenterView. It pages through server designs 40 at a time,
 * in either the active list or the trash, and lets the user select up to 100 ids to move to the
 * trash or restore in one batch, or pick one design to use. Button and key handlers change offset,
 * mode or the selection, then start work through Run. Run wraps each action in GuardedTask, which
 * skips work once the dialog is dead and shows any failure in the error text. The loading flag
 * plus the epoch and rowGeneration counters stop stale page responses and late thumbnails from
 * touching rows that have since been replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core;
namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    private sealed partial class cbh
    {
        internal Task SelectBlank()
        {
            // Picking a blank discards everything tied to the previous one: style and design both
            // become a default JsonElement (ValueKind Undefined), faces and colors are emptied,
            // and both style strings become empty.
            this.vsj.vsg.vrf.blank = this.b;
            PrintCenterView printCenterView = this.vsj.vsg.vrf;
            PrintCenterView printCenterView2 = this.vsj.vsg.vrf;
            JsonElement jsonElement;
            jsonElement = default(JsonElement);
            printCenterView2.style = (jsonElement = jsonElement);
            printCenterView.design = jsonElement;
            this.vsj.vsg.vrf.faces.Clear();
            this.vsj.vsg.vrf.colors.Clear();
            this.vsj.vsg.vrf.styleName = (this.vsj.vsg.vrf.styleCode = "");
            // The reset is finished before vrg and vrk are called, so both run against the cleared
            // state.
            this.vsj.vsg.vrg();
            this.vsj.vsg.vrk();
            // Work finishes synchronously, and the completed Task lets this method serve where a
            // Func<Task> is expected.
            return Task.CompletedTask;
        }
    }

    private sealed partial class DesignLibraryDialog
    {
        public PrintCenterView view;

        /// <summary>
        /// Set only by Close; after that IsAlive stays false.
        /// </summary>
        public bool closed;

        /// <summary>
        /// Its token goes to every page request and thumbnail download, so cancelling it in Close
        /// aborts them in flight.
        /// </summary>
        public CancellationTokenSource modalLife;

        public TextBlock error;

        /// <summary>
        /// Gets every task started through Run.
        /// </summary>
        public List<Task> work;

        /// <summary>
        /// True between the first click on the trash button and the confirming click;
        /// UpdateControls always resets it to false.
        /// </summary>
        public bool confirming;

        public Button cancel;

        public TextBlock count;

        /// <summary>
        /// Ids chosen for the batch, capped at 100 by CheckChanged and SelectAllClick. It survives
        /// paging, but changing mode or searching clears it.
        /// </summary>
        public HashSet<string> selected;

        public Button apply;

        public ComboBox mode;

        /// <summary>
        /// True while a page load or a use request is running; controls are disabled and most
        /// handlers return early.
        /// </summary>
        public bool loading;

        public StackPanel rows;

        public TextBox search;

        public Button find;

        public Button all;

        public Button clear;

        public Button previous;

        /// <summary>
        /// Server offset of the current page, moved in steps of 40 and reset to 0 on a new search
        /// or mode.
        /// </summary>
        public int offset;

        public Button next;

        public JsonElement[] items;

        /// <summary>
        /// Bumped by each LoadPageAsync and by Close; a response is kept only if the epoch still
        /// equals the value taken when the request started.
        /// </summary>
        public long epoch;

        public ScrollViewer scroll;

        public TextBlock page;

        public bool mutated;

        /// <summary>
        /// Bumped by every RenderRows; thumbnail loads compare against it to drop images meant for
        /// rows that are gone.
        /// </summary>
        public long rowGeneration;

        /// <summary>
        /// Design picked through UseAsync, stored just before the dialog window is closed.
        /// </summary>
        public JsonElement use;

        /// <summary>
        /// Delegate to ApplySelected, created on the first batch click and reused afterwards.
        /// </summary>
        public Func<Task> applySelectedHandler;
        /// <summary>
        /// All three must hold: the dialog isn't closed, modalLife isn't cancelled, and the view's
        /// session still equals the static PrintCenterView.Session. Every await continuation checks
        /// this before touching controls.
        /// </summary>
        internal bool IsAlive()
        {
            return !this.closed && !this.modalLife.IsCancellationRequested && this.view.session == PrintCenterView.Session;
        }
        /// <summary>
        /// The task is kept in work and also returned.
        /// </summary>
        internal Task Run(Func<Task> action)
        {
            PrintCenterView.GuardedTask guardedTask = new PrintCenterView.GuardedTask();
            guardedTask.owner = this;
            guardedTask.action = action;
            Task task = guardedTask.RunAsync();
            this.work.Add(task);
            return task;
        }
        /// <summary>
        /// Sends a GET when data is null and a POST carrying data otherwise. view.Check runs both
        /// before sending and after the response arrives.
        /// </summary>
        internal async Task<JsonElement> RequestAsync(string path, object? data = null)
        {
            this.view.Check();
            JsonElement result = await this.view.client.SendAsync(path, (data == null) ? HttpMethod.Get : HttpMethod.Post, data, this.modalLife.Token);
            this.view.Check();
            return result;
        }
        /// <summary>
        /// Besides refreshing labels, this cancels any pending trash confirmation. Apply needs all
        /// three: not loading, at least one id selected, and canDevelop.
        /// </summary>
        internal void UpdateControls()
        {
            this.confirming = false;
            ((Visual)this.cancel).IsVisible = false;
            this.count.Text = $"已选 {this.selected.Count} / {100}";
            ((ContentControl)this.apply).Content = ((this.mode.SelectedIndex == 1) ? "恢复所选印花" : "移入回收站");
            ((InputElement)this.apply).IsEnabled = !this.loading && this.selected.Count > 0 && this.view.canDevelop;
            // The chained assignments give all, clear, find, search, mode and rows the same value,
            // !loading.
            StackPanel obj = this.rows;
            ComboBox obj2 = this.mode;
            TextBox obj3 = this.search;
            Button obj4 = this.find;
            bool flag;
            bool flag2;
            bool flag3;
            ((InputElement)this.all).IsEnabled = (flag2 = (((InputElement)this.clear).IsEnabled = !this.loading));
            ((InputElement)obj4).IsEnabled = (flag3 = flag2);
            ((InputElement)obj3).IsEnabled = (flag = flag3);
            ((InputElement)obj2).IsEnabled = flag;
            ((InputElement)obj).IsEnabled = flag;
            ((InputElement)this.previous).IsEnabled = !this.loading && this.offset > 0;
            ((InputElement)this.next).IsEnabled = !this.loading && this.items.Length == 40;
        }
        internal async Task LoadPageAsync()
        {
            if (!this.IsAlive() || this.loading)
            {
                return;
            }
            long version;
            long epoch;
            // Example: the epoch goes from 4 to 5 and version holds 5. If Close or another load
            // raises it to 6 before the reply, that reply is thrown away.
            this.epoch = (epoch = this.epoch + 1L);
            version = epoch;
            this.loading = true;
            this.UpdateControls();
            try
            {
                // Example: offset 80, trash mode and the search " tee " produce
                // designs?limit=40&offset=80&trash_only=true&q=tee.
                JsonElement jsonElement = await this.RequestAsync($"designs?limit={40}&offset={this.offset}&trash_only={((this.mode.SelectedIndex == 1) ? "true" : "false")}&q={Uri.EscapeDataString(this.search.Text?.Trim() ?? "")}");
                if (!this.IsAlive() || version != this.epoch)
                {
                    return;
                }
                this.items = PrintCenterView.A(jsonElement, "items");
                this.RenderRows();
                // Each new page starts scrolled to the top.
                this.scroll.Offset = default(Vector);
                // The page number is offset / 40 + 1, so offset 80 shows page 3.
                this.page.Text = $"第 {this.offset / 40 + 1} 页 · 本页 {this.items.Length} 个";
            }
            finally
            {
                // Runs even when the request failed or was discarded as stale. Controls are
                // refreshed only while the dialog is still alive.
                this.loading = false;
                if (this.IsAlive())
                {
                    this.UpdateControls();
                }
            }
        }
        /// <summary>
        /// The placeholder from Photo is returned at once, tagged with the file id. A download is
        /// started only when the id isn't empty.
        /// </summary>
        internal Image CreateThumbnail(string id, long generation)
        {
            ThumbnailLoad load = new PrintCenterView.ThumbnailLoad();
            load.owner = this;
            load.id = id;
            load.generation = generation;
            load.target = this.view.Photo("", 80.0);
            ((Control)load.target).Tag = load.id;
            if (load.id.Length == 0)
            {
                return load.target;
            }
            this.Run(new Func<Task>(load.LoadAsync));
            return load.target;
        }
        internal void RenderRows()
        {
            // The generation is captured before rows are rebuilt, so each thumbnail started below
            // can later tell whether its row is still on screen.
            this.rowGeneration = this.rowGeneration + 1L;
            long generation = this.rowGeneration;
            ((Panel)this.rows).Children.Clear();
            JsonElement[] array = this.items;
            foreach (JsonElement x in array)
            {
                DesignRow row = new PrintCenterView.DesignRow();
                row.owner = this;
                row.id = PrintCenterView.S(x, "id");
                JsonElement jsonElement = PrintCenterView.P(x);
                DesignRow n = row;
                CheckBox checkBox = new CheckBox();
                ((StyledElement)checkBox).Name = "PrintDesignCheck_" + row.id;
                ((ContentControl)checkBox).Content = "选择";
                ((ToggleButton)checkBox).IsChecked = this.selected.Contains(row.id);
                ((Layoutable)checkBox).VerticalAlignment = VerticalAlignment.Center;
                n.check = checkBox;
                ((ToggleButton)row.check).IsCheckedChanged += row.CheckChanged;
                Button button = new Button();
                ((StyledElement)button).Name = "PrintDesignSingle_" + row.id;
                ((ContentControl)button).Content = ((this.mode.SelectedIndex == 1) ? "恢复" : "移入回收站");
                ((InputElement)button).IsEnabled = this.view.canDevelop;
                Button button2 = button;
                button2.Click += row.SingleClick;
                StackPanel stackPanel = PrintCenterView.Stack(button2);
                // Only active designs get a use button; trash mode shows just the restore button.
                if (this.mode.SelectedIndex == 0)
                {
                    Button button3 = new Button();
                    ((StyledElement)button3).Name = "PrintDesignUse_" + row.id;
                    ((ContentControl)button3).Content = "选用";
                    ((InputElement)button3).IsEnabled = this.view.canDevelop;
                    Button button4 = button3;
                    button4.Click += row.UseClick;
                    ((Panel)stackPanel).Children.Add((Control)button4);
                }
                // The columns hold the checkbox, a 90-wide thumbnail, the stretching name block
                // and the action buttons.
                Grid grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,90,*,Auto"),
                    ColumnSpacing = 10.0
                };
                ((Panel)grid).Children.Add((Control)row.check);
                Image image = this.CreateThumbnail(PrintCenterView.S(jsonElement, "file_id"), generation);
                Grid.SetColumn((Control)image, 1);
                ((Panel)grid).Children.Add((Control)image);
                // An empty generation_job_id marks an uploaded design, and any other value marks
                // an AI one. Trash mode appends a trash suffix.
                StackPanel stackPanel2 = PrintCenterView.Stack(PrintCenterView.Label(PrintCenterView.S(jsonElement, "name"), 16.0), PrintCenterView.Label(((PrintCenterView.S(jsonElement, "generation_job_id").Length == 0) ? "上传 / 处理稿" : "AI生成") + ((this.mode.SelectedIndex == 1) ? " · 回收站" : ""), 12.0));
                Grid.SetColumn((Control)stackPanel2, 2);
                ((Panel)grid).Children.Add((Control)stackPanel2);
                Grid.SetColumn((Control)stackPanel, 3);
                ((Panel)grid).Children.Add((Control)stackPanel);
                ((Panel)this.rows).Children.Add((Control)PrintCenterView.Card(grid));
            }
            // With no items, the list shows a message that depends on the mode instead of staying
            // blank.
            if (this.items.Length == 0)
            {
                ((Panel)this.rows).Children.Add((Control)PrintCenterView.Label((this.mode.SelectedIndex == 1) ? "回收站暂无印花。" : "暂无匹配的印花。", 14.0));
            }
        }
        /// <summary>
        /// Restoring (mode 1) runs on the first click. Moving to the trash needs two: the first
        /// click sets confirming and shows Cancel, and the second starts ApplySelected.
        /// </summary>
        internal void ApplyClick(object? a, RoutedEventArgs b)
        {
            if (this.loading || this.selected.Count == 0)
            {
                return;
            }
            if (this.mode.SelectedIndex == 0 && !this.confirming)
            {
                this.confirming = true;
                Button obj = this.apply;
                ((ContentControl)obj).Content = $"确认移入 {this.selected.Count} 个印花";
                ((Visual)this.cancel).IsVisible = true;
            }
            else
            {
                this.Run(this.applySelectedHandler ?? (this.applySelectedHandler = this.ApplySelected));
            }
        }
        internal Task ApplySelected()
        {
            // ToArray takes the ids at this moment, so selection changes while the request runs
            // don't alter the batch.
            return this.ApplyAsync(Enumerable.ToArray<string>(this.selected), this.mode.SelectedIndex == 1);
        }
        /// <summary>
        /// Going through UpdateControls clears confirming, hides Cancel and puts back the normal
        /// apply label.
        /// </summary>
        internal void CancelClick(object? a, RoutedEventArgs b)
        {
            this.UpdateControls();
        }
        /// <summary>
        /// Ids already in the set don't raise the count. With 80 ids chosen on earlier pages and 40
        /// new ones here, only the first 20 get added.
        /// </summary>
        internal void SelectAllClick(object? a, RoutedEventArgs b)
        {
            JsonElement[] array = this.items;
            foreach (JsonElement e in array)
            {
                if (this.selected.Count >= 100)
                {
                    break;
                }
                this.selected.Add(PrintCenterView.S(e, "id"));
            }
            // Rows are rebuilt so their checkboxes show the new selection.
            this.RenderRows();
            this.UpdateControls();
        }
        internal void ClearClick(object? a, RoutedEventArgs b)
        {
            this.selected.Clear();
            this.RenderRows();
            this.UpdateControls();
        }
        /// <summary>
        /// Unlike a search, a mode change also clears the last error text.
        /// </summary>
        internal void ModeChanged(object? a, SelectionChangedEventArgs b)
        {
            if (!this.loading)
            {
                this.selected.Clear();
                this.offset = 0;
                this.error.Text = "";
                this.Run(this.LoadPageAsync);
            }
        }
        internal void FindClick(object? a, RoutedEventArgs b)
        {
            if (!this.loading)
            {
                this.selected.Clear();
                this.offset = 0;
                this.Run(this.LoadPageAsync);
            }
        }
        internal void SearchKeyDown(object? a, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !this.loading)
            {
                this.selected.Clear();
                this.offset = 0;
                a = this.Run(this.LoadPageAsync);
                ((RoutedEventArgs)e).Handled = true;
            }
        }
        internal void PreviousClick(object? a, RoutedEventArgs b)
        {
            if (!this.loading)
            {
                // Clamped so the offset never goes below 0.
                this.offset = Math.Max(0, this.offset - 40);
                this.Run(this.LoadPageAsync);
            }
        }
        internal void NextClick(object? a, RoutedEventArgs b)
        {
            if (!this.loading)
            {
                this.offset += 40;
                this.Run(this.LoadPageAsync);
            }
        }
        /// <summary>
        /// The order matters. closed makes IsAlive false, the epoch bump invalidates any page load
        /// in flight, and Cancel aborts pending requests.
        /// </summary>
        internal void Close()
        {
            this.closed = true;
            this.epoch = this.epoch + 1L;
            this.modalLife.Cancel();
        }
    }

    /// <summary>
    /// The action is skipped when the dialog is already dead. Cancellation is swallowed silently,
    /// and any other exception shows its message in error only while the dialog is alive.
    /// </summary>
    private sealed class GuardedTask
    {
        public Func<Task> action;

        public DesignLibraryDialog owner;
        internal async Task RunAsync()
        {
            try
            {
                if (this.owner.IsAlive())
                {
                    await this.action();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (this.owner.IsAlive())
                {
                    this.owner.error.Text = ex.Message;
                }
            }
        }
    }

    private sealed class StatusFilter
    {
        public bool restore;
        /// <summary>
        /// restore true keeps items whose status is active, and false keeps those whose status is
        /// trashed.
        /// </summary>
        internal bool Matches(JsonElement x)
        {
            return PrintCenterView.S(x, "status") == (this.restore ? "active" : "trashed");
        }
    }

    private sealed class ThumbnailLoad
    {
        public string id;

        public long generation;

        public Image target;

        public DesignLibraryDialog owner;
        internal async Task LoadAsync()
        {
            // A bitmap already cached under the thumbnail key is used directly, but only if its
            // row is still current.
            if (this.owner.view.images.TryGetValue("thumbnail:" + this.id, out Bitmap? value))
            {
                if (this.owner.IsAlive() && this.generation == this.owner.rowGeneration)
                {
                    this.target.Source = value;
                }
                return;
            }
            // Asks for a 240-size thumbnail using the dialog's token, so Close cancels the
            // download.
            byte[] result = await this.owner.view.client.ThumbnailAsync(this.id, 240, this.owner.modalLife.Token);
            this.owner.view.Check();
            // Example: rows are re-rendered from generation 3 to 4 during the download, so this
            // generation-3 result is dropped.
            if (!this.owner.IsAlive() || this.generation != this.owner.rowGeneration)
            {
                return;
            }
            using (MemoryStream memoryStream = new MemoryStream(result))
            {
                Bitmap bitmap = new Bitmap((Stream)memoryStream);
                // Each decoded bitmap is kept in view.images under a fresh unique key before it is
                // shown.
                this.owner.view.images["design-library:" + Guid.NewGuid().ToString()] = bitmap;
                this.target.Source = bitmap;
            }
        }
    }

    private sealed class DesignRow
    {
        public CheckBox check;

        public string id;

        public DesignLibraryDialog owner;

        public Func<Task> restoreHandler;

        public Func<Task> useHandler;

        internal void CheckChanged(object? a, RoutedEventArgs b)
        {
            if (this.check.IsChecked.GetValueOrDefault())
            {
                // The Contains check stops an id that is already selected from being rejected when
                // the cap is reached.
                if (this.owner.selected.Count >= 100 && !this.owner.selected.Contains(this.id))
                {
                    // Unchecking here fires CheckChanged again and reaches the Remove branch. The
                    // id was never added, so Remove leaves the set unchanged.
                    this.check.IsChecked = false;
                    this.owner.error.Text = "每批最多选择100个印花。";
                    return;
                }
                this.owner.selected.Add(this.id);
            }
            else
            {
                this.owner.selected.Remove(this.id);
            }
            this.owner.UpdateControls();
        }
        internal void SingleClick(object? a, RoutedEventArgs b)
        {
            if (this.owner.loading)
            {
                return;
            }
            // In trash mode the single button restores right away, with no confirmation step.
            if (this.owner.mode.SelectedIndex == 1)
            {
                this.owner.Run(this.restoreHandler ?? (this.restoreHandler = this.RestoreOne));
                return;
            }
            this.owner.selected.Clear();
            this.owner.selected.Add(this.id);
            // Rows and controls are refreshed before confirming is set, because UpdateControls
            // resets confirming to false. The next Apply click then moves just this design.
            this.owner.RenderRows();
            this.owner.UpdateControls();
            this.owner.confirming = true;
            ((ContentControl)this.owner.apply).Content = "确认移入 1 个印花";
            ((Visual)this.owner.cancel).IsVisible = true;
        }
        internal Task RestoreOne()
        {
            return this.owner.ApplyAsync(new string[1] { this.id }, restore: true);
        }
        internal void UseClick(object? a, RoutedEventArgs b)
        {
            this.owner.Run(this.useHandler ?? (this.useHandler = this.UseAsync));
        }
        internal async Task UseAsync()
        {
            if (this.owner.loading)
            {
                return;
            }
            this.owner.loading = true;
            this.owner.UpdateControls();
            try
            {
                // Fetches the full design, because the list row may not carry everything needed to
                // use it.
                JsonElement result = await this.owner.RequestAsync("designs/" + Uri.EscapeDataString(this.id));
                if (!this.owner.IsAlive())
                {
                    return;
                }
                if (!PrintCenterView.UsableDesign(result))
                {
                    // This exception reaches GuardedTask, which shows its message in the error
                    // text.
                    throw new InvalidOperationException("该印花已移入回收站，请先恢复。");
                }
                this.owner.use = result;
                // Closes the most recently opened window among view.dialogs whose title matches
                // the library title.
                Enumerable.LastOrDefault<Window>((IEnumerable<Window>)this.owner.view.dialogs, (Window d) => d.Title == "印花素材管理")?.Close();
            }
            finally
            {
                this.owner.loading = false;
                if (this.owner.IsAlive())
                {
                    this.owner.UpdateControls();
                }
            }
        }
    }

    private sealed partial class cbt
    {
        public PrintCenterView view;

        public ComboBox colorSelect;

        public ColorOption[] options;

        public TextBox name;

        public TextBox code;

        public Dictionary<string, PrintCenterPlacement> surfaces;

        /// <summary>
        /// The value is kept for the owning view to compare; nothing in this class changes it.
        /// </summary>
        public long generation;

        public bool updating;

        public NumericUpDown w;

        public NumericUpDown o;

        public NumericUpDown cbox;

        public ComboBox craft;

        public bool? compact;

        public ContentControl host;

        public Grid wide;

        public TabControl tab;

        public StackPanel left;

        public Grid stage;

        public StackPanel props;

        public Func<JsonElement, bool> designFilter;

        public Func<KeyValuePair<string, PrintCenterPlacement>, ImagePreviewEntry> previewSelector;

        public Func<bool> canDevelopCheck;
        internal Task ShowBlanks()
        {
            return this.view.Show("blanks");
        }
        internal bool IsPreviewColor(ColorOption c)
        {
            return c.Color == this.view.previewColor;
        }
        internal Task ShowBlanksAgain()
        {
            return this.view.Show("blanks");
        }
        internal bool MatchesPreviewColor(ColorOption c)
        {
            return c.Color == this.view.previewColor;
        }
        /// <summary>
        /// SaveFace runs before previewColor changes, so the current face is stored under the old
        /// color. The style is then reset and the view rendered again.
        /// </summary>
        internal void ColorSelectChanged(object a, SelectionChangedEventArgs b)
        {
            if (this.colorSelect.SelectedIndex >= 0)
            {
                this.view.SaveFace();
                this.view.previewColor = this.options[this.colorSelect.SelectedIndex].Color;
                this.view.style = default(JsonElement);
                this.view.Render();
            }
        }
        internal Task UploadFromDialog()
        {
            return this.view.UploadDesign(null);
        }
        internal Task UploadDropped(IReadOnlyList<string> paths)
        {
            // Only the first dropped path is uploaded.
            return this.view.UploadDesign(paths[0]);
        }
        internal bool CanDevelop()
        {
            return this.view.canDevelop;
        }
        internal bool IsSelectableDesign(JsonElement d)
        {
            // A design counts if UsableDesign accepts it. When the view can't use the trash,
            // designs with an empty status are accepted too.
            return PrintCenterView.UsableDesign(d) || !this.view.canDesignTrash && PrintCenterView.S(d, "status") == "";
        }
    }
}
