using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Builds the job browser for one management model. Handlers compare m with the current
    /// management model, so a panel left over from a replaced model ignores later events.
    /// </summary>
    Control ManagedJobs(SubaccountManagementViewModel m, System.Action showDetail = null) {
        TextBox search = Box("搜索任务、提示词或 jobId", m.JobSearch);
        // Dropdown index and model value are mapped both ways; any unknown status or kind falls
        // back to index 0, the "all" filter, stored as an empty string.
        var status = Dropdown("全部状态", ["全部状态", "生成中", "已完成", "失败"],
            m.JobStatus == "running" ? 1 : m.JobStatus == "completed" ? 2 : m.JobStatus == "failed" ? 3 : 0,
            x => m.JobStatus = x == "生成中" ? "running" : x == "已完成" ? "completed" : x == "失败" ? "failed" : "");
        var kind = Dropdown("全部类型", ["全部类型", "图片", "视频"], m.JobKind == "image" ? 1 : m.JobKind == "video" ? 2 : 0,
            x => m.JobKind = x == "图片" ? "image" : x == "视频" ? "video" : "");
        kind.IsEnabled = status.IsEnabled = m.Selected is not null;
        if (m.Selected is null) {
            ToolTip.SetTip(search, "请先选择已核验 clientAccountId 的授权子账号");
        }
        var refreshButton = new Button { Content = "刷新任务", Classes = { "primary" }, IsEnabled = m.CanQueryJobs };
        var previousButton = new Button { Content = "上一页", IsEnabled = m.CanQueryJobs && m.HasJobPrevious };
        var nextButton = new Button { Content = "下一页", IsEnabled = m.CanQueryJobs && m.HasJobNext };
        var query = Actions(search, status, kind, refreshButton, previousButton, nextButton);
        var paging = Text(m.JobPaging, 12, "#8F939B");
        var jobs = new ListBox { Width = 360, Background = SolidColorBrush.Parse("#11131A"), BorderBrush = SolidColorBrush.Parse("#262A34"), ItemTemplate = new FuncDataTemplate<JobRow>((row, _) => row is null ? new Border() : ManagedTaskRow(m, row.Data)) };
        jobs.ItemsSource = m.Jobs;
        var detailHost = new ContentControl { Content = Detail(m, showDetail) };
        refreshButton.Click += async (_, _) => await Load(1);
        // The page never goes below 1.
        previousButton.Click += async (_, _) => await Load(Math.Max(1, m.JobPage - 1));
        // Rechecked at click time, since the button state may lag the model.
        nextButton.Click += async (_, _) => { if (m.HasJobNext) { await Load(m.JobPage + 1); } };
        jobs.SelectionChanged += async (_, _) => {
            // Ignored while loading, and while the model is replaced, so a selection set by code
            // during a refresh does not start a detail fetch.
            if (m.Busy || jobs.SelectedItem is not JobRow row || m != management) {
                return;
            }
            var detail = m.Detail;
            // A job is matched by both job id and account id, because job ids alone may repeat
            // across sub-accounts.
            if (detail is null || detail.JobId != row.Data.JobId || detail.AccountId != row.Data.AccountId) {
                await m.SelectJobAsync(row);
                RenderManagedDetail();
                showDetail?.Invoke();
            }
        };
        async Task Load(int page = 1) {
            // The search text is read from the box at load time rather than bound, so typing alone
            // does not query.
            m.JobSearch = search.Text ?? "";
            await m.LoadJobsAsync(page);
            // After reloading, the open detail's row is selected again if it is still on this
            // page; otherwise the selection is cleared.
            jobs.SelectedItem = m.Detail is { } detail
                ? m.Jobs.FirstOrDefault(x => x.Data.JobId == detail.JobId && x.Data.AccountId == detail.AccountId)
                : null;
            RenderManagedDetail();
        }
        // When a load finishes or the job list is replaced, the paging text and selection are
        // refreshed from the model.
        PropertyChangedEventHandler changed = (_, e) => {
            if ((e.PropertyName == "Busy" || e.PropertyName == "Jobs") && !m.Busy && m == management) {
                paging.Text = m.JobPaging;
                var current = m.Detail;
                jobs.SelectedItem = current is null
                    ? null
                    : m.Jobs.FirstOrDefault(x => x.Data.AccountId == current.AccountId && x.Data.JobId == current.JobId);
            }
        };
        // This handler is never removed here, so it stays attached for the life of the model; the
        // m == management check keeps it inert after the screen changes.
        m.PropertyChanged += changed;
        refreshButton.IsVisible = m.Selected is not null;
        var panel = Section("全账号任务管理", m.JobMessage, query, paging,
            new Grid {
                RowDefinitions = new RowDefinitions("Auto,12,*"),
                Height = 480,
                Children = {
                    jobs,
                    detailHost
                }
            });
        return panel;
    }

    /// <summary>
    /// Removes the task from photoScreenWork once it ends, whether it succeeds or fails; any
    /// exception still propagates.
    /// </summary>
    async Task ObservePhotoScreenWork(Task task) {
        try {
            await task;
        } finally {
            photoScreenWork.Remove(task);
        }
    }

    sealed class DeleteButtonState {
        public SubaccountManagementViewModel Model;
        public Button Delete;

        /// <summary>
        /// Only reacts to Busy, which changes at the end of each operation, to refresh the
        /// delete/restore label and enabled state.
        /// </summary>
        internal void OnModelChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "Busy") {
                Delete.Content = Model.Deleted ? "恢复子账号" : "删除子账号";
                Delete.IsEnabled = !Model.Busy && Model.Selected != null;
            }
        }
    }

    sealed class CompactManagementLayout {
        public TabControl Tabs;
        public bool? Compact;
        public TextBlock[] RepeatedHeadings;
        public int Selected;
        public ContentControl Host;
        public Grid Columns;
        public Control[] Panels;
        public string[] Titles;
        public Thickness[] Margins;

        internal void SelectTab(int index) {
            if (Tabs != null) {
                Tabs.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Rebuilds only when the layout crosses the 1050 width threshold; the nullable Compact
        /// makes the first call always build. For example, resizing from 1200 to 1100 does nothing,
        /// and 1100 to 1000 switches to tabs.
        /// </summary>
        internal void Apply(double width) {
            bool compact = width < 1050;
            if (Compact == compact) {
                return;
            }
            Compact = compact;
            foreach (var heading in RepeatedHeadings) {
                heading.IsVisible = !compact;
            }
            // The selected tab index is kept before the tabs are discarded, and each item's
            // content is cleared so a panel has no parent when it is re-added to the grid or to
            // new tabs.
            if (Tabs != null) {
                Selected = Tabs.SelectedIndex;
                foreach (var item in Tabs.Items.OfType<TabItem>()) {
                    item.Content = null;
                }
                Tabs = null;
            }
            // Both containers are emptied before the panels are placed again, because a control
            // can only have one parent.
            Host.Content = null;
            Columns.Children.Clear();
            if (compact) {
                Tabs = new TabControl { Name = "ManagementCompactTabs" };
                // Panels, Titles and Margins are indexed together and must have the same length.
                for (int i = 0; i < Panels.Length; i++) {
                    // Tabs show the panels without their column margins; the grid layout restores
                    // them from Margins by index.
                    Panels[i].Margin = new Thickness(0);
                    Tabs.Items.Add(new TabItem { Header = Titles[i], Content = Panels[i] });
                }
                Tabs.SelectedIndex = Selected;
                Host.Content = Tabs;
                return;
            }
            for (int i = 0; i < Panels.Length; i++) {
                Panels[i].Margin = Margins[i];
                Grid.SetColumn(Panels[i], i);
                Columns.Children.Add(Panels[i]);
            }
            Host.Content = Columns;
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) => Apply(e.NewSize.Width);
    }

    sealed class AccessoryPreparationWatch {
        public MainWindow Owner;
        public Control Form;
        public CancellationTokenSource Operation;
        public long Generation;
        public long Epoch;
        public (string, string, string, int?) Session;
        public JobTaskKind Kind;
        public ComposerViewModel Composer;
        public int PhotoMode;
        public int VideoMode;
        public bool Watching;
        public ExtraImageSlot[] ExistingExtras;
        public AccessoryPickerController Controller;

        /// <summary>
        /// True only while this watch still owns the window's current preparation and nothing it
        /// captured has changed: same operation source, generation, epoch, session tuple, task kind
        /// and modes, with the form still rooted in this window and no batch or locked input in the
        /// way. Any mismatch means the prepared result must be dropped.
        /// </summary>
        internal bool IsCurrent() {
            var c = Composer;
            return ReferenceEquals(Owner.accessoryPreparation, Operation) &&
                   !Operation.IsCancellationRequested &&
                   !Owner.photoBatchWindowClosed &&
                   !Owner.photoPreviewClosing &&
                   Owner.IsVisible &&
                   ReferenceEquals(Form.GetVisualRoot(), Owner) &&
                   Generation == Interlocked.Read(ref Owner.creationOperationGeneration) &&
                   Epoch == Interlocked.Read(ref Owner.photoBatchSessionEpoch) &&
                   Session == PhotoBatchSession() &&
                   Kind == c.TaskKind &&
                   PhotoMode == c.PhotoCaptureModeIndex &&
                   VideoMode == c.VideoPresentationIndex &&
                   !c.IsComposerInputLocked &&
                   !Owner.vm.Batch.IsRunning &&
                   !(c.IsImageTask && c.HasPhotoBatch) &&
                   !c.IsVideoBatch &&
                   !(c.IsVideoTask && c.IsCompilationMode);
        }

        /// <summary>
        /// Staleness is reported as cancellation carrying this operation's token, so callers handle
        /// it like an ordinary cancel.
        /// </summary>
        internal void ThrowIfStale() {
            if (!IsCurrent()) {
                throw new OperationCanceledException(Operation.Token);
            }
        }

        /// <summary>
        /// Only cancels while watching; the source may already be disposed when a late event
        /// arrives, and that case is swallowed.
        /// </summary>
        internal void Cancel() {
            if (Watching) {
                try {
                    Operation.Cancel();
                } catch (ObjectDisposedException) {
                }
            }
        }

        void OnDetached(object sender, VisualTreeAttachmentEventArgs args) => Cancel();

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args) => Cancel();

        void OnImageChanged(object sender, PropertyChangedEventArgs args) {
            if (args.PropertyName == "Path") {
                Cancel();
            }
        }

        /// <summary>
        /// Any of these composer properties changes what the accessory reference would be built
        /// from, so the running preparation is cancelled.
        /// </summary>
        void OnComposerChanged(object sender, PropertyChangedEventArgs args) {
            switch (args.PropertyName) {
            case "TaskKind":
            case "PhotoCaptureModeIndex":
            case "IsComposerInputLocked":
            case "VideoPresentationIndex":
            case "ImageIdentityModeIndex":
            case "SelectedAccessoryProductIndices":
            case "IsVideoBatch":
            case "ImageOutfitIdentityIndex":
            case "ImageAccessorySourceIndex":
            case "ImageReplicatePose":
                Cancel();
                break;
            }
            // Compilation mode and photo batches only matter for their own task kind, mirroring
            // the checks in IsCurrent.
            if (Composer.IsVideoTask && args.PropertyName == "IsCompilationMode") {
                Cancel();
            }
            if (Composer.IsImageTask && args.PropertyName == "HasPhotoBatch") {
                Cancel();
            }
        }

        void OnBatchChanged(object sender, PropertyChangedEventArgs args) {
            if (args.PropertyName == "IsRunning") {
                Cancel();
            }
        }

        /// <summary>
        /// Settings changes cancel only when the photo session tuple or epoch actually moved.
        /// </summary>
        void OnSettingsChanged() {
            if (Session != PhotoBatchSession() || Epoch != Interlocked.Read(ref Owner.photoBatchSessionEpoch)) {
                Cancel();
            }
        }

        /// <summary>
        /// Attach and detach must pair over the same objects; ExistingExtras is the captured set,
        /// so extras added later are only seen through the ExtraImages collection handler.
        /// </summary>
        internal void Watch(bool attach) {
            var c = Composer;
            if (attach) {
                Form.DetachedFromVisualTree += OnDetached;
                c.PropertyChanged += OnComposerChanged;
                Owner.vm.Batch.PropertyChanged += OnBatchChanged;
                c.Image.PropertyChanged += OnImageChanged;
                c.AppearanceImage.PropertyChanged += OnImageChanged;
                c.Video.PropertyChanged += OnImageChanged;
                // Only the extras present at attach time get a per-slot Path handler.
                foreach (var extra in ExistingExtras) {
                    extra.PropertyChanged += OnImageChanged;
                }
                c.ExtraImages.CollectionChanged += OnCollectionChanged;
                c.ProductImages.CollectionChanged += OnCollectionChanged;
                c.StyleReferenceImages.CollectionChanged += OnCollectionChanged;
                AIVideoStudio.App.Services.SettingsChanged += OnSettingsChanged;
                return;
            }
            // Cleared before unsubscribing so an event raised during teardown cannot cancel an
            // operation this watch no longer tracks.
            Watching = false;
            Form.DetachedFromVisualTree -= OnDetached;
            c.PropertyChanged -= OnComposerChanged;
            Owner.vm.Batch.PropertyChanged -= OnBatchChanged;
            c.Image.PropertyChanged -= OnImageChanged;
            c.AppearanceImage.PropertyChanged -= OnImageChanged;
            c.Video.PropertyChanged -= OnImageChanged;
            foreach (var extra in ExistingExtras) {
                extra.PropertyChanged -= OnImageChanged;
            }
            c.ExtraImages.CollectionChanged -= OnCollectionChanged;
            c.ProductImages.CollectionChanged -= OnCollectionChanged;
            c.StyleReferenceImages.CollectionChanged -= OnCollectionChanged;
            AIVideoStudio.App.Services.SettingsChanged -= OnSettingsChanged;
        }

        /// <summary>
        /// Posted to the UI thread so the controller stops after the current handler returns.
        /// </summary>
        internal void StopControllerLater() {
            Dispatcher.UIThread.Post(() => Controller?.Stop());
        }
    }

    sealed class ManagedAccountActions {
        public SubaccountManagementViewModel Model;
        public MainWindow Owner;
        public CloudSubaccountInfo Account;
        public CheckBox Unlimited;
        public TextBox Amount;
        public CheckBox Permission;
        public bool PermissionChanging;

        internal async Task ToggleAsync() {
            await Model.ToggleAsync();
            Owner.RenderManagedDetail();
        }

        internal Task EditAsync() => Owner.EditAccount(Model, false);

        internal Task EditPasswordAsync() => Owner.EditPassword(Model);

        internal Task ShowTasksAsync() => Owner.ShowManagedAccountTasks(Model);

        internal Task ShowAuditAsync() => Owner.Form("操作记录",
            Model.Audit.Select<string, Control>(x => Text(x, 12, "#F2F3F5")),
            () => Task.CompletedTask);

        internal async Task QuotaAsync() {
            await Model.QuotaAsync(Unlimited.IsChecked == true, Amount.Text ?? "");
            Owner.RenderManagedDetail();
        }

        /// <summary>
        /// A permission change applies only if the model is authorized, is still the active
        /// management model, still has this account selected, and the checkbox is still in this
        /// window.
        /// </summary>
        internal bool PermissionCurrent() {
            return Model.Authorized &&
                   Owner.management == Model &&
                   Model.Selected?.Data.Id == Account.Id &&
                   ReferenceEquals(Permission.GetVisualRoot(), Owner);
        }
    }
}
