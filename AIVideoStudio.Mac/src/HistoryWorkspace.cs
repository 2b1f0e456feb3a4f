/*
 * Builds and drives the task-history screen of the main window: a searchable, filterable, paged
 * job list with a detail inspector beside it, plus batch actions on checked rows. The constructor
 * assembles the whole control tree, then hooks filter, selection, resize, collection and settings
 * events that lead into Refresh, RenderDetail and ShowInspector. Two counters, exposed as
 * FilterVersion and SelectionVersion, are snapshotted before awaited actions and compared
 * afterwards, so results that arrive after the user moved on are dropped. Owns gates each action
 * on this workspace still being the live, attached history page of the same session. Member,
 * VisibleOwner and RecoveryOwner decide which jobs still belong to it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class HistoryWorkspace
    {
        private readonly Dictionary<string, List<(string Value, string Label)>> workflowMaterials = new();
        private readonly HashSet<StackPanel> workflowMaterialsLoading = new();
        /// <summary>
        /// Kept as an assignable delegate that defaults to HashOriginalsAsync, so hashing goes
        /// through this field rather than calling the method directly.
        /// </summary>
        private Func<string[], CancellationToken, Task<Dictionary<string, string>>> hashOriginalsAsync = HashOriginalsAsync;

        internal Grid View { get; }
        /// <summary>
        /// These counters let outside code take the same before-and-after snapshots the workspace
        /// takes around awaited work. SelectionVersion moves on each selection change made outside
        /// rendering.
        /// </summary>
        internal long SelectionVersion => selectionRevision;
        internal long FilterVersion => revision;
        internal HistoryWorkspace(MainWindow owner)
        {
            View = new Grid { Name = "HistoryWorkspace", RowDefinitions = new("Auto,*"), RowSpacing = 12 };
            layout = new() { ColumnDefinitions = new("*,280"), ColumnSpacing = 16 };
            tools = new() { Name = "HistoryTools", ColumnDefinitions = new("*,120,120,130,Auto"), RowDefinitions = new("Auto,0"), ColumnSpacing = 8, RowSpacing = 8 };
            search = new() { Name = "HistorySearch", Watermark = "搜索任务名称或 ID", MinWidth = 0 };
            kind = Filter("HistoryKind", ["全部类型", "图片任务", "视频任务"]);
            state = Filter("HistoryState", ["全部状态", "生成中", "已完成", "失败 / 取消", "草稿 / 等待执行"]);
            date = Filter("HistoryDate", ["全部时间", "最近 30 天", "最近 7 天"]);
            visible = new();
            list = new ListBox { Name = "HistoryList", MinWidth = 0 };
            detail = new StackPanel { Name = "HistoryDetail", Spacing = 14 };
            pageText = Text("", 12, "#F2F3F5");
            selectionText = Text("已选 0 条", 12, "#F2F3F5");
            sync = Text("", 12, "#F2F3F5");
            empty = Text("", 15, "#F2F3F5");
            watched = new();
            checkedJobs = new();
            rows = new();
            // Debounce timer: each Tick stops it first, so every Start produces a single Refresh
            // 70 ms later.
            render = new() { Interval = TimeSpan.FromMilliseconds(70) };
            work = new();
            rowGroup = new() { Name = "HistoryRowGroup", RowDefinitions = new("Auto,*"), RowSpacing = 10, MinWidth = 760 };
            filtered = Array.Empty<JobItemViewModel>();
            detailRefresh = new();
            memberVersions = new();
            previewGate = new(3);
            this.owner = owner;
            session = PhotoBatchSession();
            // The session tuple and epoch are captured once here, and Owns compares both against
            // the owner's current values, so any session switch or epoch bump makes this instance
            // stop acting. Interlocked.Read gives an atomic 64-bit read of the shared epoch.
            epoch = Interlocked.Read(ref owner.photoBatchSessionEpoch);
            // The principal is the session endpoint with trailing slashes trimmed, plus the
            // token's kind and subject. For example, base "svc/" with kind "user" and subject "42"
            // gives "svc|user:42". Unreadable claims or an empty subject leave it empty.
            principal = CloudTokenClaims.Read(session.Item3) is { } identity && !string.IsNullOrEmpty(identity.Subject)
                ? $"{session.Item1.TrimEnd('/')}|{identity.Kind}:{identity.Subject}"
                : "";
            // Linked to the photo screen's lifetime, so cancelling that also cancels this one;
            // Owns checks it.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(owner.photoScreenLifetime.Token);
            var heading = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
            heading.Children.Add(Column(Text("任务历史", 28, "#F2F3F5"), Text("查看任务进度、生成结果与本机保存状态。", 13, "#ADB4C7")));
            inspectToggle = ActionButton("HistoryShowInspector", "任务详情", () => { ShowInspector(!inspectorOpen, false); return Task.CompletedTask; });
            inspectToggle.VerticalAlignment = VerticalAlignment.Center;
            inspectToggle.IsVisible = false;
            Grid.SetColumn(inspectToggle, 1);
            heading.Children.Add(inspectToggle);
            View.Children.Add(heading);
            Grid.SetRow(layout, 1);
            View.Children.Add(layout);
            var listWorkspace = new Grid { Name = "HistoryListWorkspace", RowDefinitions = new("Auto,*,Auto"), RowSpacing = 10 };
            refresh = ActionButton("HistoryRefresh", "刷新", () => { Refresh(); return Task.CompletedTask; });
            var toolControls = new Control[] { search, kind, state, date, refresh };
            for (var i = 0; i < toolControls.Length; i++) { Grid.SetColumn(toolControls[i], i); tools.Children.Add(toolControls[i]); }
            AutomationProperties.SetName(search, "搜索任务名称或 ID");
            listWorkspace.Children.Add(tools);
            header = RowGrid();
            header.Name = "HistoryHeader"; header.Margin = new(8, 4, 8, 0);
            // Header titles occupy columns 1 and 3 to 7 of the shared row grid. Column 1 spans
            // into 2, fee (5) is right-aligned and status (6) is centred.
            foreach (var (title, col) in new[] { ("任务信息", 1), ("生成结果 · 双击查看", 3), ("进度 / 结果", 4), ("费用", 5), ("状态", 6), ("操作", 7) })
            {
                var text = Text(title, 11, "#ADB4C7"); text.TextWrapping = TextWrapping.NoWrap;
                if (col == 5) text.HorizontalAlignment = HorizontalAlignment.Right;
                if (col == 6) text.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetColumn(text, col);
                if (col == 1) Grid.SetColumnSpan(text, 2);
                header.Children.Add(text);
            }
            rowGroup.Children.Add(header);
            list.Classes.Add("history");
            list.ItemsSource = visible;
            // The template falls back to an empty Border for a null item, so BuildRow is never
            // called with null.
            list.ItemTemplate = new FuncDataTemplate<JobItemViewModel>((job, _) => job is null ? new Border() : BuildRow(job));
            Grid.SetRow(list, 1);
            rowGroup.Children.Add(list);
            // rowGroup has a 760 minimum width, so a narrower window scrolls the header and rows
            // sideways together. Vertical scrolling is disabled here and left to the ListBox.
            horizontal = new() { Name = "HistoryHorizontal", Content = rowGroup, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var container = new Grid();
            container.Children.Add(horizontal);
            // The empty-state text sits over the list in the same cell and ignores hit testing, so
            // clicks still reach the list underneath.
            empty.Name = "HistoryEmpty"; empty.Margin = new(12, 48, 12, 12); empty.VerticalAlignment = VerticalAlignment.Top; empty.IsHitTestVisible = false;
            container.Children.Add(empty);
            Grid.SetRow(container, 1);
            listWorkspace.Children.Add(container);
            previous = ActionButton("HistoryPrevious", "上一页", () => ChangePage(-1));
            next = ActionButton("HistoryNext", "下一页", () => ChangePage(1));
            // Adds only the rows now shown. Checks made on other pages are kept, while the clear
            // button drops all of them.
            selectPage = ActionButton("HistorySelectPage", "全选本页", () => { foreach (var job in visible) checkedJobs.Add(job); UpdateChecks(); return Task.CompletedTask; });
            clear = ActionButton("HistoryClearSelection", "取消选择", () => { checkedJobs.Clear(); UpdateChecks(); return Task.CompletedTask; });
            continueSelected = ActionButton("HistoryContinueSelected", "继续所选任务", () => ContinueAsync(SelectedJobs()));
            deleteSelected = ActionButton("HistoryDeleteSelected", "删除所选记录", () => DeleteAsync(SelectedJobs()));
            drafts = ActionButton("HistoryRunDrafts", "批量执行当前筛选的草稿", QueueBatch);
            var bottom = new StackPanel { Spacing = 8 };
            var selection = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var x in new Control[] { selectPage, clear, selectionText, continueSelected, deleteSelected }) selection.Children.Add(x);
            pageText.Name = "HistoryPageText"; selectionText.Name = "HistorySelectionText";
            var page = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var x in new Control[] { previous, pageText, next, sync }) page.Children.Add(x);
            bottom.Children.Add(selection); bottom.Children.Add(drafts); bottom.Children.Add(page);
            Grid.SetRow(bottom, 2); listWorkspace.Children.Add(bottom);
            layout.Children.Add(listWorkspace);
            closeInspector = ActionButton("HistoryCloseInspector", "返回任务列表", () => { ShowInspector(false, true); return Task.CompletedTask; });
            closeInspector.IsVisible = false;
            var inspectorLayout = new Grid { RowDefinitions = new("Auto,*"), RowSpacing = 12 };
            inspectorLayout.Children.Add(closeInspector);
            var detailScroll = new ScrollViewer { Content = detail, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(detailScroll, 1);
            inspectorLayout.Children.Add(detailScroll);
            // A semi-transparent backdrop spans both columns, above the list by ZIndex. Pressing
            // it closes the inspector and marks the event handled, so the press does not reach the
            // controls behind.
            inspectorBackdrop = new() { Name = "HistoryInspectorBackdrop", Background = Brush.Parse("#99000000"), IsVisible = false, ZIndex = 2 };
            Grid.SetColumnSpan(inspectorBackdrop, 2);
            layout.Children.Add(inspectorBackdrop);
            inspectorBackdrop.PointerPressed += (_, e) => { ShowInspector(false, true); e.Handled = true; };
            inspector = Card(inspectorLayout);
            inspector.Name = "HistoryInspector";
            inspector.Padding = new(14);
            inspector.Background = Brush.Parse("#242831");
            inspector.BorderBrush = Brush.Parse("#343B4A");
            inspector.BorderThickness = new(1);
            inspector.CornerRadius = new(14);
            Grid.SetColumn(inspector, 1);
            layout.Children.Add(inspector);
            layout.SizeChanged += (_, _) => Resize();
            listWorkspace.SizeChanged += (_, _) => Resize();
            search.TextChanged += (_, _) => FilterChanged();
            kind.SelectionChanged += (_, _) => FilterChanged();
            state.SelectionChanged += (_, _) => FilterChanged();
            date.SelectionChanged += (_, _) => FilterChanged();
            list.SelectionChanged += (_, _) =>
            {
                // Selection changes raised while the list is being repopulated are ignored, so a
                // re-render neither cancels loads nor bumps selectionRevision.
                if (rendering)
                    return;
                // Before switching, pending material loads, the running query and the task log are
                // stopped. selectionRevision is then bumped, so awaited work tied to the old
                // selection sees a mismatch.
                CancelWorkflowMaterials();
                queryOperation?.Cancel(); owner.historyTaskLog?.Stop();
                selected = list.SelectedItem as JobItemViewModel;
                selectionRevision++;
                RenderDetail();
                if (compactLayout && selected is not null)
                    ShowInspector(true, false);
            };
            // Escape closes the inspector only in compact layout while it is open; otherwise the
            // key is left unhandled.
            View.KeyDown += (_, e) => { if (e.Key == Key.Escape && compactLayout && inspectorOpen) { ShowInspector(false, true); e.Handled = true; } };
            owner.vm.Jobs.CollectionChanged += JobsChanged;
            Observe();
            render.Tick += (_, _) => { render.Stop(); Refresh(); };
            App.Services.SettingsChanged += SettingsChanged;
            // Detaching calls Stop. Owns also checks stopped and the visual root, so buttons do
            // nothing once the view leaves the window.
            View.DetachedFromVisualTree += (_, _) => Stop();
            View.AttachedToVisualTree += (_, _) => Resize();
            Refresh();
        }
        /// <summary>
        /// Photo and style-studio shoots go back into 拍照片 and videos into 拍视频 with their
        /// materials and settings, and nothing is queued (a photo task without shoot materials
        /// gets the restore's own message); other tasks, which have no form to restore into,
        /// rerun as before.
        /// </summary>
        private Task RestoreForEditAsync(JobItemViewModel job)
        {
            if (job.IsImageTask)
            {
                Model.Composer.RestorePhotoForRerun(job.Record);
                Model.RequestNavigation("shoot-photo");
            }
            else if (job.Record.TaskKind == JobTaskKind.Video) Model.RerunAsNew(job, null);
            else return RerunAsync(job);
            // Both restore branches finish synchronously, so a completed task is returned; only
            // the last branch hands back real asynchronous work.
            return Task.CompletedTask;
        }
        private async Task RerunAsync(JobItemViewModel job)
        {
            // The job is frozen before confirming. A null result from Freeze, or a job that cannot
            // rerun, ends here without showing a dialog.
            var frozen = Freeze([job]).SingleOrDefault();
            if (frozen is null || !CanRerun(job))
                return;
            var version = revision;
            var selection = selectionRevision;
            // The predicate given to ConfirmAsync is true only while filters, selection,
            // membership and rerun eligibility are unchanged since the snapshot.
            if (!await ConfirmAsync("重新生成", "将重新分析素材并创建新的任务，按当前价格重新计费。原任务和已生成的结果会保留。", "重新生成",
                    () => version == revision && selection == selectionRevision && StillMember(frozen) && CanRerun(job)))
                return;
            // Checked again after the await, since the job may have left the list or changed while
            // the dialog was open.
            if (StillMember(frozen) && CanRerun(job))
                Model.RerunAsNew(job, null);
        }
        private static ComboBox Filter(string name, string[] labels)
        {
            var result = new ComboBox { Name = name, ItemsSource = labels, SelectedIndex = 0, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 12, Padding = new(8, 6) };
            // The accessible name is the first label, for example "全部类型", whatever item is later
            // selected.
            AutomationProperties.SetName(result, labels[0]);
            return result;
        }
        private Button ActionButton(string name, string label, Func<Task> action)
        {
            var button = new Button { Content = label, Name = name, MinHeight = 36, Margin = new(0,0,6,0), FontSize = 12, Padding = new(8, 6) };
            // The click flow first bails out unless Owns holds. It then snapshots both revisions
            // and the row's job, if the button's DataContext is one, disables the button, and
            // tracks the action until it ends.
            button.Click += async (_, _) =>
            {
                if (!Owns())
                    return;
                var version = revision;
                var selection = selectionRevision;
                var member = button.DataContext as JobItemViewModel;
                var frozen = member is null ? null : Freeze([member]).SingleOrDefault();
                button.IsEnabled = false;
                // action() is invoked inside the try, so a synchronous throw is reported the same
                // way as an asynchronous failure.
                try { await Track(action()); }
                catch (Exception error)
                {
                    // An error reaches the status bar only if nothing has moved on: the same owner
                    // state, the same filter and selection revisions, and, for a row button, the
                    // job still a member. Otherwise the error is dropped silently.
                    if (Owns() && version == revision && selection == selectionRevision && (member is null || (frozen is not null && StillMember(frozen))))
                        owner.vm.StatusBar = "操作未完成，请重试：" + error.Message;
                }
                finally { if (Owns()) { button.IsEnabled = true; Refresh(); } }
            };
            return button;
        }
        /// <summary>
        /// Registers the task both locally and in the owner's photoScreenWork for its whole run,
        /// and removes it from both even when it faults.
        /// </summary>
        private async Task Track(Task task) { work.Add(task); owner.photoScreenWork.Add(task); try { await task; } finally { work.Remove(task); owner.photoScreenWork.Remove(task); } }
        private MainViewModel Model => owner.vm;
        private bool Owns()
        {
            // Every condition must hold. The workspace is not stopped, the lifetime is live, the
            // window is visible and not closing its preview or batch window, and the epoch and
            // session match. The route must be 任务历史, and View must be both the page content and
            // attached under the owner.
            return !stopped && !lifetime.IsCancellationRequested && owner.IsVisible && !owner.photoPreviewClosing &&
                !owner.photoBatchWindowClosed && epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch) &&
                session.Equals(PhotoBatchSession()) && owner.route == "任务历史" && owner.page.Content == View && View.GetVisualRoot() == owner;
        }
        /// <summary>
        /// Requires a nonzero MembershipVersion, the same view-model instance still in Jobs holding
        /// the same Record reference, and VisibleOwner.
        /// </summary>
        private bool Member(JobItemViewModel job) => MembershipVersion(job) != 0 && Model.Jobs.Any(candidate => candidate == job && candidate.Record == job.Record) && VisibleOwner(job);
        /// <summary>
        /// Records without a CloudOwnerKey are visible to anyone; keyed records are visible only to
        /// a matching non-empty principal.
        /// </summary>
        private bool VisibleOwner(JobItemViewModel job) => string.IsNullOrEmpty(job.Record.CloudOwnerKey) || (principal.Length > 0 && job.Record.CloudOwnerKey == principal);
        /// <summary>
        /// Stricter than VisibleOwner, because an empty key never qualifies. For example, key ""
        /// with principal "" is visible but is not a recovery owner.
        /// </summary>
        private bool RecoveryOwner(JobItemViewModel job) => principal.Length > 0 && job.Record.CloudOwnerKey == principal;
    }
}
