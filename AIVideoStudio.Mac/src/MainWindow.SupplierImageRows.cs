/*
 * Handles the editing actions of the supplier import screen: batch edits to picked images, moving
 * or splitting a style's checked images, the controls on each image row, search matching and style
 * selection. Each handler first runs a guard (StyleEditor.CanEdit or IsCurrent,
 * ImageRowState.CanEdit, or the scope's own flags), so events from stale rows, a closed scope, a
 * cancelled previewToken or a running supplier activity are ignored. After changing the plan,
 * handlers call PersistSupplierPlan and then re-render through Render, RenderStyles or refresh, so
 * the saved plan matches the screen. Background work runs under previewToken and checks again
 * after each await that the editor is still current.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed partial class SupplierImportScope
        {
            /// <summary>
            /// Applies the batch attribute combo boxes and the color box to every batch-picked
            /// image across all styles of the plan. Import check boxes are not touched.
            /// </summary>
            internal async Task EditSelectedRecords()
            {
                if (!CanEdit())
                    return;
                // Index 0 of each batch combo means "leave unchanged" and maps to null. For kind,
                // index n maps to batchKinds[n - 1], so SelectedIndex 2 gives batchKinds[1].
                string kind = batchKind.SelectedIndex > 0 ? batchKinds[batchKind.SelectedIndex - 1] : null;
                // This batch storage list has a leading no-change entry. The row storage combo in
                // ImageRowControls does not, so the same value sits at a different index there.
                string storage = batchStorage.SelectedIndex switch { 1 => "AUTO", 2 => "CLOUD", 3 => "LOCAL", _ => null };
                string view = batchView.SelectedIndex switch { 1 => "FRONT", 2 => "BACK", 3 => "MULTI", 4 => "UNKNOWN", _ => null };
                // A blank color box gives null, meaning no change, so a batch edit cannot clear a
                // color to empty.
                string color = string.IsNullOrWhiteSpace(batchColor.Text) ? null : batchColor.Text.Trim();
                var values = new SupplierImportBatchValues(kind, storage, view, color);
                if (!values.HasChanges)
                {
                    error.Text = "请至少选择一项要修改的资料属性。";
                    return;
                }
                // Entries are collected before the await, so the set of images edited is fixed at
                // the moment of the click.
                SupplierImportBatchEntry[] entries = plan.Styles.SelectMany(BatchEntries).ToArray();
                // Image sizes are probed on a worker thread before the edit is applied. Cancelling
                // previewToken ends the loop with OperationCanceledException.
                await Task.Run(() =>
                {
                    foreach (var entry in entries)
                    {
                        previewToken.ThrowIfCancellationRequested();
                        SupplierImportPlan.TryLoadImageSize(entry.Image);
                    }
                }, previewToken);
                // The scope may have been closed, re-rendered or made busy during the await, so
                // the guard runs again before anything is changed.
                if (!CanEdit())
                    return;
                // The result is kept in batchChanges, and its Count feeds the notice text.
                batchChanges = SupplierImportBatchEdit.Apply(entries, values);
                this.view.PersistSupplierPlan(plan, targetProduct);
                notice.Text = $"已修改 {batchChanges.Count} 张资料的属性；未改变导入勾选，可撤销。";
                refresh();
            }

            // The batch-picked images of one style, as entries for SupplierImportBatchEdit.
            internal IEnumerable<SupplierImportBatchEntry> BatchEntries(SupplierImportStyle style) =>
                style.Images.Where(batchSelected.Contains).Select(new BatchEntryFactory { style = style }.Create);
        }

        /// <summary>
        /// Handlers that move or split the checked images of the style being edited, using the
        /// destination combo and the name box for a split.
        /// </summary>
        internal sealed class StyleRegroupActions
        {
            public ComboBox destination;
            public TextBox splitName;
            public StyleEditor editor;

            internal void MoveSelectedImages()
            {
                // The destination must be a ComboBoxItem whose Tag is a SupplierImportStyle. Any
                // other selection, or no selection at all, returns without a message.
                if (!editor.CanEdit() || destination.SelectedItem is not ComboBoxItem { Tag: SupplierImportStyle target })
                {
                    return;
                }

                try
                {
                    // Moves the images whose import check (Selected) is set, not the batch picks.
                    // The plan signals a rejected move with InvalidOperationException, caught
                    // below.
                    editor.library.plan.MoveImages(editor.style, target, editor.style.Images.Where(i => i.Selected).Select(i => i.Id).ToArray());
                    // Selection follows the moved images, so the editor that Render builds next
                    // shows the destination style.
                    editor.library.selected = target;
                    editor.library.view.PersistSupplierPlan(editor.library.plan, editor.library.targetProduct);
                    editor.library.Render();
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is shown to the user. Any other exception
                    // type passes through to the caller.
                    editor.library.error.Text = ex.Message;
                }
            }

            internal void SplitSelectedImages()
            {
                if (!editor.CanEdit())
                {
                    return;
                }

                try
                {
                    // SplitStyle returns the new style, which becomes the selected one. A null
                    // name box is passed on as "".
                    editor.library.selected = editor.library.plan.SplitStyle(editor.style, editor.style.Images.Where(i => i.Selected).Select(i => i.Id).ToArray(), splitName.Text?.Trim() ?? "");
                    editor.library.view.PersistSupplierPlan(editor.library.plan, editor.library.targetProduct);
                    editor.library.Render();
                }
                catch (InvalidOperationException ex)
                {
                    editor.library.error.Text = ex.Message;
                }
            }
        }

        /// <summary>
        /// Binds a style so that images can be turned into batch entries through a method group in
        /// LINQ.
        /// </summary>
        internal sealed class BatchEntryFactory
        {
            public SupplierImportStyle style;

            internal SupplierImportBatchEntry Create(SupplierImportImage i)
            {
                return new(style, i);
            }
        }

        /// <summary>
        /// Controls of one image row plus their event handlers. Every handler passes through
        /// row.CanEdit, so uploaded or failed images and stale rows ignore input.
        /// </summary>
        internal sealed class ImageRowControls
        {
            public CheckBox batchPick;
            public TextBlock hint;
            public TextBlock storageLabel;
            public CheckBox check;
            public ComboBox storage;
            public ComboBox kind;
            public string[] kinds;
            public ComboBox view;
            public TextBox color;
            public TextBlock description;
            public Image preview;
            public ImageRowState row;

            /// <summary>
            /// Keeps the scope-wide batchSelected set in step with the row's batch check box and
            /// refreshes the count shown.
            /// </summary>
            internal void OnBatchPickChanged(object sender, RoutedEventArgs e)
            {
                if (!row.CanEdit())
                {
                    return;
                }

                if (batchPick.IsChecked.GetValueOrDefault())
                {
                    row.editor.library.batchSelected.Add(row.image);
                }
                else
                {
                    row.editor.library.batchSelected.Remove(row.image);
                }

                row.editor.library.UpdateBatchCount();
            }
            /// <summary>
            /// Common tail of every row edit, in a fixed order. It refreshes this row's hint and
            /// storage label, saves the plan, then redraws the style list and the button states.
            /// The hint shows the review error only while the image is checked for import.
            /// </summary>
            internal void CommitChange()
            {
                hint.Text = row.image.Selected ? SupplierImportPlan.ReviewError(row.image) ?? "" : "";
                storageLabel.Text = SupplierImportPolicy.Label(row.image);
                row.editor.library.view.PersistSupplierPlan(row.editor.library.plan, row.editor.library.targetProduct);
                row.editor.library.RenderStyles();
                row.editor.library.updateButtons();
            }

            internal void OnCheckChanged(object sender, RoutedEventArgs e)
            {
                if (!row.CanEdit())
                {
                    return;
                }

                // A null IsChecked (indeterminate) counts as unchecked.
                row.image.Selected = check.IsChecked.GetValueOrDefault();
                CommitChange();
            }
            internal void OnStorageChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!row.CanEdit())
                {
                    return;
                }

                // Index 0, -1 and any unknown index all map to AUTO.
                row.image.StorageDisposition = storage.SelectedIndex switch { 1 => "CLOUD", 2 => "LOCAL", _ => "AUTO" };
                CommitChange();
            }

            internal void OnKindChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!row.CanEdit())
                {
                    return;
                }

                // With no selection (-1), Kind stays as it was, but the change is still committed.
                if (kind.SelectedIndex >= 0)
                    row.image.Kind = kinds[kind.SelectedIndex];
                CommitChange();
            }
            internal void OnViewChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!row.CanEdit())
                {
                    return;
                }

                // Any index past 2, including -1, maps to UNKNOWN.
                row.image.View = view.SelectedIndex switch { 0 => "FRONT", 1 => "BACK", 2 => "MULTI", _ => "UNKNOWN" };
                CommitChange();
            }
            internal void OnColorChanged(object sender, AvaloniaPropertyChangedEventArgs args)
            {
                // PropertyChanged fires for every Avalonia property, so only Text changes go on.
                if (args.Property != TextBox.TextProperty || !row.CanEdit())
                {
                    return;
                }

                // The color is trimmed, and a null text is stored as "".
                row.image.Color = color.Text?.Trim() ?? "";
                CommitChange();
            }
            /// <summary>
            /// Runs when the row enters the visual tree. It probes the image size, then decodes a
            /// preview, both on worker threads. Being async void, it must catch every exception
            /// itself.
            /// </summary>
            internal async void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
            {
                try
                {
                    bool ready = await Task.Run(row.TryLoadSize, row.editor.library.previewToken);
                    // The row may belong to an editor that was replaced during the await. In that
                    // case nothing is touched.
                    if (!row.editor.IsCurrent())
                        return;
                    // A failed probe with an empty Error just leaves the row without a preview. A
                    // failed probe with an Error locks the row.
                    if (!ready)
                    {
                        if (row.image.Error.Length > 0)
                        {
                            check.IsEnabled = batchPick.IsEnabled = storage.IsEnabled = kind.IsEnabled = view.IsEnabled = color.IsEnabled = false;
                            check.IsChecked = false;
                            // The batch set is updated directly, because OnBatchPickChanged is
                            // blocked by CanEdit once Error is set.
                            row.editor.library.batchSelected.Remove(row.image);
                            batchPick.IsChecked = false;
                            row.editor.library.UpdateBatchCount();
                            description.Text = row.image.Description;
                            hint.Text = row.image.Error;
                            row.editor.library.view.PersistSupplierPlan(row.editor.library.plan, row.editor.library.targetProduct);
                            row.editor.library.RenderStyles();
                            row.editor.library.updateButtons();
                        }
                        return;
                    }

                    var decoded = await Task.Run(row.DecodePreview, row.editor.library.previewToken);
                    if (!row.editor.IsCurrent())
                    {
                        // A bitmap decoded for a stale row is disposed here, because nothing else
                        // will hold it.
                        decoded.Dispose();
                        return;
                    }

                    // A kept bitmap is added to the view's supplierBitmaps as well as shown.
                    row.editor.library.view.supplierBitmaps.Add(decoded);
                    preview.Source = decoded;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (!row.editor.IsCurrent())
                        return;
                    // Error is set before the check boxes are cleared. OnCheckChanged then returns
                    // early, so Selected is cleared here directly.
                    row.image.Error = ex.Message;
                    row.image.Description = "文件不可读取：" + ex.Message;
                    row.image.Selected = false;
                    check.IsEnabled = batchPick.IsEnabled = storage.IsEnabled = kind.IsEnabled = view.IsEnabled = color.IsEnabled = false;
                    check.IsChecked = false;
                    row.editor.library.batchSelected.Remove(row.image);
                    batchPick.IsChecked = false;
                    row.editor.library.UpdateBatchCount();
                    description.Text = row.image.Description;
                    hint.Text = row.image.Error;
                    row.editor.library.view.PersistSupplierPlan(row.editor.library.plan, row.editor.library.targetProduct);
                    row.editor.library.RenderStyles();
                    row.editor.library.updateButtons();
                }
            }
        }

        internal sealed class SearchFilter
        {
            public string query;

            /// <summary>
            /// Case-insensitive substring match where blank values never match. query must be
            /// non-null. An empty query matches every non-blank value.
            /// </summary>
            internal bool Matches(string value)
            {
                return !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);
            }
            internal bool MatchesImage(SupplierImportImage image)
            {
                // Matches on the file name only (no directory) or on the description.
                return Matches(Path.GetFileName(image.Path)) || Matches(image.Description);
            }
        }

        internal sealed class ImageRowState
        {
            public SupplierImportImage image;
            public StyleEditor editor;

            /// <summary>
            /// Row-level guard: the editor must be current and its style not completed. No supplier
            /// activity may be running. The image must have no UploadedId and no Error.
            /// </summary>
            internal bool CanEdit()
            {
                return editor.IsCurrent() && !editor.style.Completed && editor.library.view.supplierActivity?.Running != true && image.UploadedId.Length == 0 && image.Error.Length == 0;
            }
            internal bool TryLoadSize()
            {
                return SupplierImportPlan.TryLoadImageSize(image);
            }

            internal Bitmap DecodePreview()
            {
                // The file stream is closed when the method returns, after decoding has finished.
                using var stream = File.OpenRead(image.Path);
                // The preview is decoded at a width of 320, which keeps memory use small for each
                // row.
                return Bitmap.DecodeToWidth(stream, 320, BitmapInterpolationMode.HighQuality);
            }

            internal void OnPreviewTapped(object sender, TappedEventArgs e)
            {
                // Opens the preview with the paths of every readable image in the style, and
                // passes IsCurrent as a callback. Rows with an Error do nothing on tap.
                if (editor.IsCurrent() && image.Error.Length == 0)
                    editor.library.view.owner.OpenImagePreview(image.Path, editor.style.Images.Where(i => SupplierImportPolicy.IsImage(i.Path) && i.Error.Length == 0).Select(i => i.Path).ToArray(), null, editor.IsCurrent);
                // The tap is always marked handled, even when ignored, so it does not bubble to
                // the list item.
                e.Handled = true;
            }
        }

        internal sealed class StyleSelectionActions
        {
            public SupplierImportStyle style;
            public ListBoxItem item;
            public SupplierImportScope library;

            internal void OnChecked(object sender, RoutedEventArgs e)
            {
                // The item must still be in the styles list. After a re-render, a handler from an
                // old item is ignored.
                if (library.closed || !library.view.Active || library.previewToken.IsCancellationRequested || library.view.supplierActivity?.Running == true || !library.styles.Items.Contains(item))
                {
                    return;
                }

                style.Selected = true;
                library.view.PersistSupplierPlan(library.plan, library.targetProduct);
                library.Render();
            }
            internal void OnUnchecked(object sender, RoutedEventArgs e)
            {
                if (library.closed || !library.view.Active || library.previewToken.IsCancellationRequested || library.view.supplierActivity?.Running == true || !library.styles.Items.Contains(item))
                {
                    return;
                }

                style.Selected = false;
                library.view.PersistSupplierPlan(library.plan, library.targetProduct);
                library.Render();
            }
        }

        /// <summary>
        /// Editor state for the style on display. rendered records the renderVersion that built it,
        /// so handlers from an older render fail the guards.
        /// </summary>
        internal sealed class StyleEditor
        {
            public int rendered;
            public SupplierImportStyle style;
            public bool editable;
            public SupplierImportImage[] charts;
            public SupplierImportScope library;

            internal bool CanEdit()
            {
                // IsCurrent plus two more conditions: the style is not completed, and no supplier
                // activity is running.
                return !library.closed && library.view.Active && !library.previewToken.IsCancellationRequested && rendered == library.renderVersion && ReferenceEquals(library.selected, style) && !style.Completed && library.view.supplierActivity?.Running != true;
            }
            internal TextBox AddTextField(string label, string value, int max, Action<string> change, string controlName = null)
            {
                // Text is set before the handler is attached, so the initial value does not write
                // back to the style.
                var box = new TextBox { Name = controlName, Text = value, MaxLength = max, IsEnabled = editable, TextWrapping = TextWrapping.Wrap };
                library.attributes.Children.Add(Column(Text(label, 12, "#CCD1DF"), box));
                box.PropertyChanged += (_, args) =>
                {
                    // box.IsEnabled is checked as well, so a field built while editable was false
                    // never writes.
                    if (args.Property != TextBox.TextProperty || !CanEdit() || !box.IsEnabled)
                        return;
                    // Each accepted text change calls change and saves the plan at once, with no
                    // debounce.
                    change(box.Text ?? "");
                    library.view.PersistSupplierPlan(library.plan, library.targetProduct);
                };
                return box;
            }
            internal void SetStyleNo(string value)
            {
                // Only the style number is trimmed and refreshes the list through RenderStyles. The other
                // text setters store the raw text.
                style.StyleNo = value.Trim();
                library.RenderStyles();
            }
            internal void SetName(string value)
            {
                // The name is trimmed too, but unlike SetStyleNo it does not redraw the style
                // list.
                style.Name = value.Trim();
            }
            internal void SetCategory(string x)
            {
                style.Category = x;
            }
            internal void SetComposition(string x)
            {
                style.Composition = x;
            }
            internal bool IsSizeChart(SupplierImportImage i)
            {
                // Only one image per style can match, namely the one whose Id equals SizeChartId.
                return i.Id == style.SizeChartId;
            }
            internal void AddChoice(string label, string value, string[] values, Action<string> change)
            {
                // SelectedItem is set before the handler is attached, so the initial choice is not
                // written back.
                var choice = new ComboBox { ItemsSource = values, SelectedItem = value, IsEnabled = editable };
                choice.SelectionChanged += (_, __) =>
                {
                    if (!CanEdit())
                    {
                        return;
                    }

                    // A cleared selection stores a fixed placeholder string instead of null.
                    change(choice.SelectedItem?.ToString() ?? "待确认");
                    library.view.PersistSupplierPlan(library.plan, library.targetProduct);
                };
                library.attributes.Children.Add(Column(Text(label, 12, "#CCD1DF"), choice));
            }
            internal void SetFit(string x)
            {
                style.Fit = x;
            }
            internal void SetLength(string x)
            {
                style.Length = x;
            }
            internal void SetFeatures(string x)
            {
                style.Features = x;
            }
            internal void SetSummary(string x)
            {
                style.Summary = x;
            }
            internal bool CanRegroupInto(SupplierImportStyle x)
            {
                // A style can never be regrouped into itself. SupplierImportPlan.CanRegroup
                // decides for every other style.
                return !ReferenceEquals(x, style) && SupplierImportPlan.CanRegroup(x);
            }
            internal bool IsCurrent()
            {
                // True while the scope is open and active, previewToken is not cancelled, this
                // editor's render is the latest, and its style is still selected.
                return !library.closed && library.view.Active && !library.previewToken.IsCancellationRequested && rendered == library.renderVersion && ReferenceEquals(library.selected, style);
            }
        }

        internal sealed partial class TargetScopePicker
        {
            public ComboBox scope;
            public StyleEditor editor;
        }
    }
}
