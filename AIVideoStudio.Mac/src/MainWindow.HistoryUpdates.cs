/*
 * Keeps the job history screen in step with the job collection, the filter controls and the window
 * size. Collection changes and changes to a job's status, title or thumbnails restart the render
 * component, while filter and page changes rebuild the list at once through Refresh. Refresh
 * filters, sorts and pages the jobs, reconciles the visible rows, picks a selection and redraws
 * the detail pane. Stop runs once and tears everything down. It unhooks every handler, then
 * registers a drain task with the owner so the cancellation source and preview gate are disposed
 * only after pending work finishes.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Text.Json;
using SkiaSharp;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AIVideoStudio.App.ViewModels;
using AppSvcs = AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class HistoryWorkspace
    {
        private void SettingsChanged()
        {
            var current = PhotoBatchSession();
            if (session == current
                && epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch))
                return;
            // ReleaseAsync may already have disposed lifetime after an earlier Stop, so the
            // disposed exception is swallowed.
            try { lifetime.Cancel(); }
            catch (ObjectDisposedException) { }
            // When this view is still the visible page, the teardown is posted to the UI thread
            // and the history page is navigated to again.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Stop();
                if (ReferenceEquals(owner.page.Content, View) && owner.IsVisible)
                    owner.Navigate("任务历史");
            });
        }

        internal void Stop()
        {
            // The stopped flag makes teardown idempotent, so a posted Stop from SettingsChanged
            // after an explicit Stop does nothing.
            if (stopped)
                return;
            stopped = true;
            CancelWorkflowMaterials();
            lifetime.Cancel();
            ++revision;
            ++selectionRevision;
            confirmation?.Close(AppDialogResult.Cancel);
            render.Stop();
            AppSvcs.SettingsChanged -= SettingsChanged;
            Model.Jobs.CollectionChanged -= JobsChanged;
            foreach (var job in watched)
                job.PropertyChanged -= JobChanged;
            watched.Clear();
            memberVersions.Clear();
            owner.historyTaskLog?.Stop();
            foreach (var row in rows.Values.ToArray())
                row.Stop();
            rows.Clear();
            detail.Children.Clear();
            list.ItemsSource = null;
            // Pending work is snapshotted before awaiting. The drain sits in photoScreenWork until
            // FinishReleaseAsync removes it, even when a task faults.
            var pending = work.ToArray();
            var drain = ReleaseAsync(pending);
            owner.photoScreenWork.Add(drain);
            FinishReleaseAsync(drain);
        }

        private async Task ReleaseAsync(Task[] pending)
        {
            // The disposal is in finally, so both objects are released even if a pending task
            // throws. The exception then surfaces through the drain task.
            try { await Task.WhenAll(pending); }
            finally
            {
                lifetime.Dispose();
                previewGate.Dispose();
            }
        }

        private async Task FinishReleaseAsync(Task drain)
        {
            try { await drain; }
            finally { owner.photoScreenWork.Remove(drain); }
        }

        private void JobsChanged(object? sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            Observe();
            // Observe runs first so membership is current. A query for a job that is no longer a
            // member is cancelled.
            if (queryJob != null && !Member(queryJob))
                queryOperation?.Cancel();
            Schedule();
        }

        private void Observe()
        {
            ObserveMemberships();
            // The query is copied to an array because watched is modified inside the loop.
            foreach (var job in watched.Where(job => !Model.Jobs.Contains(job)).ToArray())
            {
                job.PropertyChanged -= JobChanged;
                watched.Remove(job);
            }
            foreach (var job in Model.Jobs)
                if (watched.Add(job))
                    job.PropertyChanged += JobChanged;
        }

        private void JobChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Other property changes are ignored and do not trigger a rerender.
            if (args.PropertyName is nameof(JobItemViewModel.Status)
                or nameof(JobItemViewModel.Title)
                or nameof(JobItemViewModel.CardThumbnails))
                Schedule();
        }

        private void Schedule()
        {
            if (stopped)
                return;
            // Stopping before starting restarts render rather than adding a second run.
            render.Stop();
            render.Start();
        }

        private void FilterChanged()
        {
            if (stopped)
                return;
            // A filter change returns to the first page and clears the checks, because the earlier
            // page and selection may no longer match.
            CancelWorkflowMaterials();
            queryOperation?.Cancel();
            owner.historyTaskLog?.Stop();
            ++revision;
            pageIndex = 0;
            checkedJobs.Clear();
            Refresh();
        }

        private Task ChangePage(int delta)
        {
            if (!Owns())
                return Task.CompletedTask;
            CancelWorkflowMaterials();
            queryOperation?.Cancel();
            owner.historyTaskLog?.Stop();
            ++revision;
            checkedJobs.Clear();
            // pageIndex can leave the valid range here. Refresh replaces it with the index that
            // HistoryPagination.Slice returns.
            pageIndex += delta;
            Refresh();
            return Task.CompletedTask;
        }

        private void Refresh()
        {
            // The rendering flag blocks re-entry while a pass is running, for example from
            // handlers raised by the control updates below.
            if (stopped || rendering)
                return;
            rendering = true;
            try
            {
                var text = search.Text?.Trim() ?? "";
                // For kind, index 0 means all jobs, 1 means image tasks and any other index means
                // non-image tasks. For date, 1 keeps the last 30 days and any other nonzero index
                // keeps the last 7. DistinctBy keeps the first job for each Id. Ties in CreatedAt
                // are ordered by Id, so the order is stable.
                filtered = Model.Jobs.Where(VisibleOwner)
                    .DistinctBy(job => job.Id)
                    .Where(job => (text.Length == 0 || job.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || job.Id.Contains(text, StringComparison.OrdinalIgnoreCase))
                        && (kind.SelectedIndex == 0 || job.IsImageTask == (kind.SelectedIndex == 1))
                        && (date.SelectedIndex == 0
                            || job.Record.CreatedAt >= DateTimeOffset.Now.AddDays(date.SelectedIndex == 1 ? -30 : -7))
                        && (state.SelectedIndex == 0
                            || state.SelectedIndex == 1 && job.IsActive
                            || state.SelectedIndex == 2 && job.Status == JobStatus.Succeeded
                            || state.SelectedIndex == 3 && job.Status is JobStatus.Failed or JobStatus.Canceled
                            || state.SelectedIndex == 4 && job.Status == JobStatus.Draft))
                    .OrderByDescending(job => job.Record.CreatedAt)
                    .ThenBy(job => job.Id, StringComparer.Ordinal)
                    .ToArray();
                // Pages hold 30 jobs. The slice's Index is written back so an out-of-range page
                // request settles on a valid page.
                var slice = HistoryPagination.Slice(filtered, pageIndex, 30);
                pageIndex = slice.Index;
                checkedJobs.RemoveWhere(job => !slice.Items.Contains(job));
                // Rows are matched by Id, and the update callback does nothing for items that are
                // kept.
                HistoryCollection.Reconcile(visible, slice.Items, job => job.Id, (_, _) => { });
                // When the selection has left the page, the first visible job is chosen (or none),
                // and selectionRevision is bumped.
                if (selected == null || !visible.Contains(selected))
                {
                    CancelWorkflowMaterials();
                    selected = visible.FirstOrDefault();
                    ++selectionRevision;
                }
                list.SelectedItem = selected;
                pageText.Text = $"第 {slice.Index + 1} / {slice.Pages} 页 · {slice.Total} 条";
                previous.IsEnabled = slice.Index > 0;
                // For example, with Index 1 and Pages 3, 2 < 3, so Next stays enabled.
                next.IsEnabled = slice.Index + 1 < slice.Pages;
                sync.Text = $"本机任务 · {slice.Total} 条";
                // The message tells apart "no jobs at all" from "jobs exist but none match the
                // filters".
                empty.Text = Model.Jobs.Any(VisibleOwner) ? "没有符合条件的任务" : "还没有任务记录";
                empty.IsVisible = slice.Total == 0;
                foreach (var row in rows.Values.ToArray())
                    row.Update();
                UpdateChecks();
                RenderDetail();
            }
            finally
            {
                rendering = false;
            }
        }

        private void UpdateChecks()
        {
            // Checks are pruned to jobs that are both on the page and still members, so the counts
            // and buttons below match.
            checkedJobs.RemoveWhere(job => !visible.Contains(job) || !Member(job));
            foreach (var row in rows.Values)
                row.Check.IsChecked = checkedJobs.Contains(row.Job);
            selectionText.Text = $"已选 {checkedJobs.Count} 条";
            var count = checkedJobs.Count;
            clear.IsVisible = continueSelected.IsVisible = deleteSelected.IsVisible = count > 0;
            // Each bulk action is enabled only when not busy and at least one checked job supports
            // it.
            continueSelected.IsEnabled = !busy && SelectedJobs().Any(Model.CanContinueHistory);
            deleteSelected.IsEnabled = !busy && SelectedJobs().Any(Model.CanRemoveHistory);
            drafts.IsEnabled = !busy && filtered.Any(job => Member(job) && Model.CanQueueDraft(job));
        }

        private void Resize()
        {
            var width = layout.Bounds.Width;
            if (width <= 0)
                return;
            var narrowLayout = compactLayout;
            // Below 900 the layout is compact. Switching between modes closes the inspector
            // overlay.
            compactLayout = width < 900;
            if (narrowLayout != compactLayout)
                inspectorOpen = false;
            // For width 1200: 336, clamped to 280–420, gives 336, which is under 540. For width
            // 950: 266 clamps up to 280, which is under 427.5. Compact mode gives 0.
            var inspectorWidth = compactLayout ? 0 : Math.Min(Math.Clamp(width * 0.28, 280, 420), width * 0.45);
            layout.ColumnDefinitions[1].Width = new GridLength(inspectorWidth);
            layout.ColumnSpacing = compactLayout ? 0 : 16;
            // For width 1200 in wide mode: 1200 - 336 - 16 = 848.
            var listWidth = Math.Max(0, width - inspectorWidth - layout.ColumnSpacing);
            rowGroup.MinWidth = compactLayout ? 0 : 760;
            // Wide mode keeps rows at least 760 wide and relies on horizontal scrolling. Compact
            // mode fits rows to the list width.
            rowGroup.Width = compactLayout ? listWidth : Math.Max(760, listWidth);
            horizontal.HorizontalScrollBarVisibility = compactLayout ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            header.IsVisible = !compactLayout;
            Grid.SetColumn(inspector, compactLayout ? 0 : 1);
            Grid.SetColumnSpan(inspector, compactLayout ? 2 : 1);
            // In compact mode the inspector overlays the list from the right. For width 600 it is
            // min(420, max(280, 580)) = 420.
            inspector.Width = compactLayout ? Math.Min(420, Math.Max(280, width - 20)) : double.NaN;
            inspector.HorizontalAlignment = compactLayout ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            inspector.ZIndex = compactLayout ? 3 : 0;
            closeInspector.IsVisible = compactLayout;
            // With list width 848 the full toolbar is used, 700 gives the compact form and 500
            // gives the narrowest form.
            var compactTools = listWidth < 820;
            var mobileTools = listWidth < 620;
            tools.RowDefinitions = new RowDefinitions(mobileTools ? "Auto,Auto,Auto" : compactTools ? "Auto,Auto" : "Auto,0");
            tools.ColumnDefinitions = new ColumnDefinitions(mobileTools ? "*,*,0,0,0" : compactTools ? "*,*,*,Auto,0" : "*,120,120,130,Auto");
            Grid.SetColumnSpan(search, mobileTools ? 2 : compactTools ? 4 : 1);
            Control[] filters = [kind, state, date, refresh];
            for (var i = 0; i < filters.Length; i++)
            {
                // In the narrowest form the four filters fill a 2×2 grid on rows 1 and 2. In
                // compact form they share row 1 in columns 0–3. Otherwise they sit on row 0 in
                // columns 1–4 beside the search box.
                Grid.SetRow(filters[i], mobileTools ? 1 + i / 2 : compactTools ? 1 : 0);
                Grid.SetColumn(filters[i], mobileTools ? i % 2 : compactTools ? i : i + 1);
            }
            LayoutRow(header, rowGroup.Width - 16, false);
            foreach (var row in rows.Values)
                row.Layout(rowGroup.Width - 16);
            ShowInspector(inspectorOpen);
        }

        private void ShowInspector(bool show, bool restoreFocus = false)
        {
            // The overlay can only be open in compact mode with a selection. In wide mode the
            // inspector is always shown.
            inspectorOpen = compactLayout && show && selected != null;
            inspector.IsVisible = !compactLayout || inspectorOpen;
            inspectorBackdrop.IsVisible = inspectorOpen;
            inspectToggle.IsVisible = compactLayout && selected != null;
            inspectToggle.Content = inspectorOpen ? "收起详情" : "任务详情";
            // On close, focus goes back to the selected row's container, or to the list when no
            // container exists. On open, focus moves to the close button.
            if (restoreFocus)
            {
                if (selected != null)
                {
                    var container = list.ContainerFromItem(selected);
                    if (container != null)
                    {
                        container.Focus();
                        return;
                    }
                }
                list.Focus();
            }
            else if (inspectorOpen)
                closeInspector.Focus();
        }

        private void RenderDetail()
        {
            inspectToggle.IsVisible = compactLayout && selected != null;
            // Without a selection a placeholder replaces the detail content, the overlay is closed
            // and detailRefresh is reset.
            if (selected == null)
            {
                ShowInspector(false);
                detail.Children.Clear();
                detail.Children.Add(Text("选择任务查看详情", 18, "#F2F3F5"));
                detailRefresh.Reset();
                return;
            }
            RenderDetail(selected, detail);
        }

        /// <summary>
        /// The strip scrolls horizontally only. Vertical scrolling is disabled so tiles stay on one
        /// row.
        /// </summary>
        private static ScrollViewer MediaStrip(StackPanel tiles, string name) =>
            new()
            {
                Name = name,
                Content = tiles,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility =
                    Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
    }
}
