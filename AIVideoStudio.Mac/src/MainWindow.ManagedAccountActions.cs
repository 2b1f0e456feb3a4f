/*
 * Helper types nested in MainWindow for the account-management and composer screens. They track
 * photo-screen tasks and keep a delete button in step with its view model. They move the
 * management panels between columns and tabs as the window width changes, and cancel an
 * accessory-preparation operation once composer, batch, settings or visual-tree state moves on
 * from the snapshot taken at its start. ManagedAccountActions routes account-detail buttons back
 * to window methods, and several members read or compare window fields such as
 * accessoryPreparation, photoBatchSessionEpoch and management.
 */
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
    /// Awaits the task and then removes it from photoScreenWork whether it completes, faults or is
    /// cancelled; a fault or cancellation still reaches whoever awaits this method.
    /// </summary>
    async Task ObservePhotoScreenWork(Task task) {
        try {
            await task;
        } finally {
            photoScreenWork.Remove(task);
        }
    }

    /// <summary>
    /// Refreshes the delete button only when "Busy" changes: the label follows Deleted, and the
    /// button is enabled only when no work is running and an account is selected.
    /// </summary>
    sealed class DeleteButtonState {
        public SubaccountManagementViewModel Model;
        public Button Delete;

        internal void OnModelChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "Busy") {
                Delete.Content = Model.Deleted ? "恢复子账号" : "删除子账号";
                Delete.IsEnabled = !Model.Busy && Model.Selected != null;
            }
        }
    }

    /// <summary>
    /// Re-parents the same Panels either into tabs or into Grid columns; Titles and Margins are
    /// indexed alongside Panels, so each must have at least as many entries.
    /// </summary>
    sealed class CompactManagementLayout {
        public TabControl Tabs;
        /// <summary>
        /// Null until the first Apply, so the first call always builds a layout.
        /// </summary>
        public bool? Compact;
        public TextBlock[] RepeatedHeadings;
        /// <summary>
        /// Keeps the chosen tab index while in column mode so returning to tabs reopens the same
        /// panel.
        /// </summary>
        public int Selected;
        public ContentControl Host;
        public Grid Columns;
        public Control[] Panels;
        public string[] Titles;
        public Thickness[] Margins;

        /// <summary>
        /// Has no effect while the wide column layout is shown, because Tabs is null then.
        /// </summary>
        internal void SelectTab(int index) {
            if (Tabs != null) {
                Tabs.SelectedIndex = index;
            }
        }

        internal void Apply(double width) {
            // For example, a width of 1049 gives tabs and 1050 gives columns.
            bool compact = width < 1050;
            // Rebuilds only when the mode flips, so resizes within one mode do no work.
            if (Compact == compact) {
                return;
            }
            Compact = compact;
            foreach (var heading in RepeatedHeadings) {
                heading.IsVisible = !compact;
            }
            // Clears each tab's content before the panels are reused, because an Avalonia control
            // can have only one parent at a time.
            if (Tabs != null) {
                Selected = Tabs.SelectedIndex;
                foreach (var item in Tabs.Items.OfType<TabItem>()) {
                    item.Content = null;
                }
                Tabs = null;
            }
            Host.Content = null;
            Columns.Children.Clear();
            if (compact) {
                Tabs = new TabControl { Name = "ManagementCompactTabs" };
                for (int i = 0; i < Panels.Length; i++) {
                    // Tabs show panels without margins; the column branch restores them from
                    // Margins.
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

    /// <summary>
    /// Records the state at the start of an accessory preparation so it can be cancelled once any
    /// of that state changes.
    /// </summary>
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
        /// True only when all of these hold: this operation is still the window's current one and
        /// is not cancelled; the window is open and holds the form; the generation, epoch and
        /// session match the snapshot; task kind and modes are unchanged; and the composer is not
        /// locked, batching, running or in video compilation.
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
        /// Turns staleness into an OperationCanceledException on the operation's token, so callers
        /// handle it like an ordinary cancellation.
        /// </summary>
        internal void ThrowIfStale() {
            if (!IsCurrent()) {
                throw new OperationCanceledException(Operation.Token);
            }
        }

        /// <summary>
        /// Acts only while Watching is set; a source that is already disposed is ignored.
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
        /// IsCompilationMode matters only for video tasks and HasPhotoBatch only for image tasks,
        /// matching the checks in IsCurrent.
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
        /// Settings changes cancel only if the session tuple or the epoch no longer matches the
        /// snapshot.
        /// </summary>
        void OnSettingsChanged() {
            if (Session != PhotoBatchSession() || Epoch != Interlocked.Read(ref Owner.photoBatchSessionEpoch)) {
                Cancel();
            }
        }

        /// <summary>
        /// Watch(false) must see the same Composer and ExistingExtras as Watch(true), or handlers
        /// stay attached. Extras added later are covered only by the ExtraImages collection
        /// handler.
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
                foreach (var extra in ExistingExtras) {
                    extra.PropertyChanged += OnImageChanged;
                }
                c.ExtraImages.CollectionChanged += OnCollectionChanged;
                c.ProductImages.CollectionChanged += OnCollectionChanged;
                c.StyleReferenceImages.CollectionChanged += OnCollectionChanged;
                AIVideoStudio.App.Services.SettingsChanged += OnSettingsChanged;
                return;
            }
            // Cleared before unsubscribing so that Cancel does nothing from here on.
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
        /// Queues Stop on the UI thread; Controller is read when the posted action runs, not when
        /// it is queued.
        /// </summary>
        internal void StopControllerLater() {
            Dispatcher.UIThread.Post(() => Controller?.Stop());
        }
    }

    /// <summary>
    /// Binds the controls of one account's detail view to that account's view model and window
    /// actions.
    /// </summary>
    sealed class ManagedAccountActions {
        public SubaccountManagementViewModel Model;
        public MainWindow Owner;
        public CloudSubaccountInfo Account;
        public CheckBox Unlimited;
        public TextBox Amount;
        public CheckBox Permission;
        public bool PermissionChanging;

        /// <summary>
        /// Redraws the detail view after the toggle finishes so it shows the updated model.
        /// </summary>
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

        /// <summary>
        /// An unchecked or indeterminate Unlimited box counts as false, and null amount text is
        /// sent as an empty string.
        /// </summary>
        internal async Task QuotaAsync() {
            await Model.QuotaAsync(Unlimited.IsChecked == true, Amount.Text ?? "");
            Owner.RenderManagedDetail();
        }

        /// <summary>
        /// Confirms that this account is still the one shown, is authorized, and that its
        /// permission box is still in this window before a permission change is applied.
        /// </summary>
        internal bool PermissionCurrent() {
            return Model.Authorized &&
                   Owner.management == Model &&
                   Model.Selected?.Data.Id == Account.Id &&
                   ReferenceEquals(Permission.GetVisualRoot(), Owner);
        }
    }
}
