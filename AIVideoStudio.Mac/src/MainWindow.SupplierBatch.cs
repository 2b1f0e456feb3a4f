/*
 * Holds the controls, flags and working state of a supplier import dialog and handles its buttons,
 * pickers and list events. The editing handlers first check that the dialog isn't closed, the view
 * is active, the preview token isn't cancelled and no supplier activity is running. Batch picks
 * collect eligible images into a shared set, undo restores the recorded batch changes, and select
 * all or none flips every style's flag. Those edits persist the plan through the view and then
 * refresh or re-render. Analyze, confirm, close and stop hand off to the owning view. RenderStyles
 * rebuilds the style list from the plan and the search filter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
#region GarmentLibraryView
private sealed partial class GarmentLibraryView
{
    internal sealed partial class SupplierImportScope
    {
        public SupplierImportPlan plan;
        public TextBox newGroup;
        public ComboBox groupPicker;
        /// <summary>
        /// Set once the dialog is closed; handlers check it so a closed dialog ignores further
        /// input.
        /// </summary>
        public bool closed;
        public GarmentLibraryView view;
        public CancellationToken previewToken;
        public TextBlock batchCount;
        /// <summary>
        /// A set, so picking the same image again adds no duplicate and the count stays exact.
        /// </summary>
        public HashSet<SupplierImportImage> batchSelected;
        /// <summary>
        /// Zero-based gallery page; batch picks on the current page take 16 images from offset page
        /// * 16.
        /// </summary>
        public int page;
        public Action refresh;
        /// <summary>
        /// The style shown in the detail area; RenderStyles resets it when it is no longer in the
        /// plan.
        /// </summary>
        public SupplierImportStyle selected;
        public ComboBox batchKind;
        public string[] batchKinds;
        public ComboBox batchStorage;
        public ComboBox batchView;
        public TextBox batchColor;
        public TextBlock error;
        /// <summary>
        /// The changes recorded by the last batch edit, which UndoBatch restores.
        /// </summary>
        public IReadOnlyList<SupplierImportBatchChange> batchChanges;
        public string targetProduct;
        public TextBlock notice;
        public WrapPanel gallery;
        public Expander batchEditor;
        public CloudGarmentClient client;
        public Button analyze;
        public Button confirm;
        public Action updateButtons;
        public Expander header;
        public TextBox supplier;
        public TextBox prefix;
        /// <summary>
        /// True only while RenderStyles rebuilds the list; it is cleared in a finally block even if
        /// the rebuild throws.
        /// </summary>
        public bool renderingStyles;
        public ListBox styles;
        public int renderVersion;
        public StackPanel attributes;
        public TextBlock reviewWarnings;
        public TextBlock pageText;
        public Button previous;
        public Button next;
        public TextBox search;
        public Button stop;
        public ProgressBar phaseProgress;
        public TextBlock phaseText;
        public DispatcherTimer progressTimer;

        internal bool IsPlanGroup(ComboBoxItem x)
        {
            // An item with no Tag yields null, so it matches only when the plan's GroupId is also
            // null.
            return x.Tag?.ToString() == plan.GroupId;
        }

        internal void OnGroupChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the item tagged "NEW" shows the new-group text box; any other item, or no
            // selection, hides it.
            newGroup.IsVisible = (groupPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "NEW";
        }

        internal bool CanEdit()
        {
            // A null supplierActivity counts as not running, because null != true holds.
            return !closed && view.Active && !previewToken.IsCancellationRequested && view.supplierActivity?.Running != true;
        }

        internal void UpdateBatchCount()
        {
            batchCount.Text = $"批量已选 {batchSelected.Count} 张；不改变是否导入。";
        }

        internal void PickForBatch(IEnumerable<SupplierImportStyle> stylesToPick, bool currentPage = false)
        {
            if (!CanEdit())
                return;
            // Completed styles are skipped, and only images not yet uploaded, without an error and
            // with an image path are kept.
            IEnumerable<SupplierImportImage> images = stylesToPick
                .Where(x => !x.Completed)
                .SelectMany(x =>
                {
                    // The page slice is taken before filtering; on page 2 it is images 33 to 48,
                    // and some of them may then be dropped.
                    IEnumerable<SupplierImportImage> source = currentPage
                        ? x.Images.Skip(page * 16).Take(16)
                        : x.Images;
                    return source.Where(i => i.UploadedId.Length == 0 && i.Error.Length == 0 && SupplierImportPolicy.IsImage(i.Path));
                });
            foreach (SupplierImportImage image in images)
                batchSelected.Add(image);
            // Count and refresh also run when nothing was picked, for example when no style is
            // selected.
            UpdateBatchCount();
            refresh();
        }

        internal void PickCurrentPage()
        {
            // With no selected style this passes an empty list, so the batch set is left as it is.
            IEnumerable<SupplierImportStyle> picked = selected != null
                ? new[] { selected }
                : Array.Empty<SupplierImportStyle>();
            PickForBatch(picked, true);
        }

        internal void PickSelectedStyle()
        {
            IEnumerable<SupplierImportStyle> picked = selected != null
                ? new[] { selected }
                : Array.Empty<SupplierImportStyle>();
            PickForBatch(picked, false);
        }

        internal void PickAllStyles()
        {
            PickForBatch(plan.Styles, false);
        }

        internal void ClearBatch()
        {
            if (!CanEdit())
                return;
            batchSelected.Clear();
            UpdateBatchCount();
            refresh();
        }

        internal void UndoBatch()
        {
            if (!CanEdit())
                return;
            // The list is emptied after restoring, so a second undo cannot reapply the same
            // changes; the plan is saved before the notice and refresh.
            int restored = SupplierImportBatchEdit.Restore(batchChanges);
            batchChanges = Array.Empty<SupplierImportBatchChange>();
            view.PersistSupplierPlan(plan, targetProduct);
            notice.Text = $"已撤销 {restored} 张资料的批量修改，后续手动修改会保留。";
            refresh();
        }

        internal void OnBatchEditorChanged(object sender, AvaloniaPropertyChangedEventArgs args)
        {
            // Reacts only to the expand/collapse property, and does nothing once the dialog is
            // closed, inactive or cancelled.
            if (args.Property != Expander.IsExpandedProperty || closed || !view.Active || previewToken.IsCancellationRequested)
                return;
            // Batch checkboxes are found by name prefix among the CheckBox children of each
            // StackPanel card in the gallery.
            IEnumerable<CheckBox> picks = gallery.Children
                .OfType<StackPanel>()
                .SelectMany(card => card.Children.OfType<CheckBox>())
                .Where(x => x.Name?.StartsWith("SupplierBatchPick-") ?? false);
            foreach (CheckBox pick in picks)
                pick.IsVisible = batchEditor.IsExpanded;
        }

        internal void PreviousPage()
        {
            // No bounds check here; Render clamps the page and re-renders.
            page--;
            Render();
        }

        internal void NextPage()
        {
            // No upper bound is checked here either; the value is left to Render.
            page++;
            Render();
        }

        internal Task AnalyzeAsync()
        {
            // The view starts the work and this returns a completed task at once, before analysis
            // finishes.
            view.StartSupplierAnalyze(plan, targetProduct, client, notice, error, analyze, confirm, refresh, updateButtons);
            return Task.CompletedTask;
        }

        internal Task ConfirmAsync()
        {
            // An empty new-group name expands the header so the field can be seen and focuses it;
            // the confirm call below runs in either case.
            if (newGroup.IsVisible && string.IsNullOrWhiteSpace(newGroup.Text))
            {
                header.IsExpanded = true;
                newGroup.Focus();
            }
            view.StartSupplierConfirm(plan, targetProduct, client, supplier, prefix, groupPicker, newGroup, notice, error, analyze, confirm, refresh, updateButtons);
            return Task.CompletedTask;
        }

        internal Task CloseAsync()
        {
            // When no supplier window is open there is nothing to close.
            view.supplierWindow?.Close();
            return Task.CompletedTask;
        }

        internal Task StopAsync()
        {
            view.supplierActivity?.Stop();
            // The notice is set even when no activity exists to stop.
            notice.Text = "正在停止，已保存的进度会保留。";
            return Task.CompletedTask;
        }

        internal Task SelectAllAsync()
        {
            // The same conditions as CanEdit, written out; Running ?? false treats a missing
            // activity as idle.
            if (closed || !view.Active || previewToken.IsCancellationRequested || (view.supplierActivity?.Running ?? false))
                return Task.CompletedTask;
            // Every style gets the flag, completed ones included; the plan is saved before the
            // list is redrawn.
            foreach (SupplierImportStyle style in plan.Styles)
                style.Selected = true;
            view.PersistSupplierPlan(plan, targetProduct);
            Render();
            return Task.CompletedTask;
        }

        internal Task SelectNoneAsync()
        {
            if (closed || !view.Active || previewToken.IsCancellationRequested || (view.supplierActivity?.Running ?? false))
                return Task.CompletedTask;
            foreach (SupplierImportStyle style in plan.Styles)
                style.Selected = false;
            view.PersistSupplierPlan(plan, targetProduct);
            Render();
            return Task.CompletedTask;
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // The header follows the window height, so at 650 it collapses and at 700 or more it
            // expands.
            if (!closed)
                header.IsExpanded = args.NewSize.Height >= 700;
        }

        internal void RenderStyles()
        {
            renderingStyles = true;
            try
            {
                styles.Items.Clear();
                // Only styles that pass the search filter get a row.
                foreach (SupplierImportStyle style in plan.Styles.Where(MatchesSearch))
                {
                    StyleSelectionActions row = new StyleSelectionActions
                    {
                        library = this,
                        style = style,
                    };
                    StackPanel card = new StackPanel { Spacing = 2 };
                    // The checkbox is disabled for a completed style and while a supplier activity
                    // runs.
                    CheckBox pick = new CheckBox
                    {
                        Content = row.style.StyleNo,
                        IsChecked = row.style.Selected,
                        IsEnabled = !row.style.Completed && view.supplierActivity?.Running != true,
                    };
                    card.Children.Add(pick);
                    string status;
                    // Order decides the label: completed beats an error, and an error beats not
                    // yet analyzed.
                    if (row.style.Completed)
                        status = "已导入";
                    else if (row.style.Error.Length > 0)
                        status = "未完成 · " + row.style.Error;
                    else if (!row.style.Analyzed)
                        status = "待识别";
                    else
                        status = $"已识别 · 保留 {row.style.Images.Count(i => i.Selected)} 张";
                    card.Children.Add(MainWindow.Text(status, 11, row.style.Error.Length > 0 ? "#F0A894" : "#ADB4C7"));
                    row.item = new ListBoxItem
                    {
                        Content = card,
                        Tag = row.style,
                    };
                    styles.Items.Add(row.item);
                    // The handler is attached after IsChecked is set, so the initial value raises
                    // no change event.
                    pick.IsCheckedChanged += (sender, e) => { if (pick.IsChecked == true) row.OnChecked(sender, e); else row.OnUnchecked(sender, e); };
                }
                // Falls back to the first style, or to null when the plan has no styles.
                if (selected == null || !plan.Styles.Contains(selected))
                    selected = plan.Styles.FirstOrDefault();
                // Matched by reference to the row's Tag; stays null when the selected style is
                // filtered out by the search.
                styles.SelectedItem = styles.Items.OfType<ListBoxItem>().FirstOrDefault(IsSelectedItem);
            }
            finally
            {
                renderingStyles = false;
            }
        }

        internal bool IsSelectedItem(ListBoxItem x)
        {
            // Reference comparison, so a different style object with equal contents does not
            // match.
            return ReferenceEquals(x.Tag, selected);
        }
    }
}
#endregion
}
