using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System;
using System.Linq;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Per-item state for a catalog companion; Release detaches the bitmap from the image
        /// before disposing it, so the control never draws a disposed bitmap.
        /// </summary>
        private sealed class CompanionRow(JsonElement product, long ticket, ListBoxItem entry, Image image, TextBlock availability)
        {
            public readonly JsonElement Product = product;
            public readonly long Ticket = ticket;
            public readonly ListBoxItem Entry = entry;
            public readonly Image Image = image;
            public readonly TextBlock Availability = availability;
            public JsonElement Primary;
            public bool Reading;
            public bool Read;
            public bool PhotoReading;
            public bool PhotoAttempted;
            public Bitmap Bitmap;
            /// <summary>
            /// Safe to call repeatedly because Bitmap is cleared after disposal.
            /// </summary>
            public void Release()
            {
                Image.Source = null;
                Bitmap?.Dispose();
                Bitmap = null;
            }
        }
        internal sealed partial record PendingRequest(
            string Garment, string Kind, string Key, string[] Sources, int Count,
            string Style, string Operation = null, string State = "READY",
            string Target = "AUTO", string Error = null, string Gender = "FEMALE",
            int Seconds = 10, string Prompt = null, int VariantIndex = 1,
            int VariantCount = 1, CloudGarmentClient.CatalogCompanion[] Companions = null,
            CloudGarmentClient.BoardModelReference ModelReference = null, bool SendAttempt = false,
            string Look = null, string OutputDirectory = null, int PriceCent = 0,
            string ParentSession = null, int LookIndex = 0, int PlanRevision = 0,
            LibraryModel ClientModel = null, string SelectedColor = null,
            ModelIdentityLook ClientLook = null, bool CancelledByProvider = false,
            bool PollingPaused = false, bool Hidden = false, bool ArchiveConfirmed = false);

        private sealed partial class AttributeEditor
        {
            internal sealed partial class ColorPicker
            {
                internal void cancelPicker()
                {
                    close(false);
                }

                /// <summary>
                /// Empties the choice, refreshes the summary text and redraws so every check box
                /// shows unchecked.
                /// </summary>
                internal void clear()
                {
                    if (!Current()) return;
                    selected.Clear(); updateText(); pick();
                }
                internal void saveAndClose() { close(true); }
                internal void cancelAndClose() { close(false); }

                internal void filterChanged(object sender, SelectionChangedEventArgs e) { if (Current()) pick(); }

                /// <summary>
                /// Widths from 520 up use three columns, anything narrower two; the grid is only
                /// redrawn when that number changes.
                /// </summary>
                internal void relayoutPicker(object _, SizeChangedEventArgs e)
                {
                    if (!Current()) return;
                    int next = e.NewSize.Width >= 520 ? 3 : 2;
                    if (next != columns) { columns = next; pick(); }
                }

                /// <summary>
                /// Leaving the picker restores the attribute form; only a commit replaces the
                /// color's sources, with a set copy of the selection so later edits do not leak in.
                /// </summary>
                private void close(bool commit)
                {
                    if (!Current()) return;
                    // Cleared first so every handler guarded by Current ignores events raised
                    // while the picker is torn down.
                    active = false;
                    if (commit) { color.Sources.Clear(); color.Sources.UnionWith(selected); }
                    gea.ReleaseImages(picker); gea.center.Content = gea.scroll; gea.cancelPicker = null; gea.save.IsEnabled = true;
                    gea.footer.IsVisible = gea.notice.IsVisible = true; gea.window.Title = "商品基础属性";
                    (color.Row.Children.OfType<WrapPanel>().First().Children.OfType<Button>().First().Tag as Action)?.Invoke();
                }

                /// <summary>
                /// Rebuilds the picker grid for the current filter and column count.
                /// </summary>
                private void pick()
                {
                    if (!Current()) return;
                    gea.ReleaseImages(grid);
                    grid.Children.Clear(); grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
                    for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    // An unselected filter index of -1 is treated as the first type.
                    string type = types[Math.Max(0, filter.SelectedIndex)];
                    // Duplicates stay hidden unless already selected, so a chosen duplicate can
                    // still be unchecked; an empty type string means no type filter.
                    var visible = gea.originals.Where(r => !gea.view.DisplayDuplicate(r) || selected.Contains(Id(r)))
                        .Where(r => type.Length == 0 || gea.view.SourceDisplayType(r) == type).ToArray();
                    for (int i = 0; i < visible.Length; i++)
                    {
                        JsonElement r = visible[i]; string source = Id(r);
                        if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        var check = new CheckBox
                        {
                            Name = "GarmentAttributeColorSelect-" + source,
                            Content = "关联此图",
                            IsChecked = selected.Contains(source),
                            MinHeight = 32, FontSize = 13
                        };
                        AutomationProperties.SetName(check, "关联图片 · " + gea.view.SourceDescription(r));
                        check.IsCheckedChanged += (_, _) =>
                        {
                            // Checks toggled while work is running, or after the picker closed, do
                            // not change the selection.
                            if (!Current() || gea.working) return;
                            if (check.IsChecked == true) selected.Add(source); else selected.Remove(source);
                            updateText();
                        };
                        var thumbnail = gea.Thumbnail(r, "GarmentAttributeColorPickerThumbnail-" + source, 115, double.NaN);
                        var open = gea.Button("GarmentAttributeColorPickerImage-" + source, "选择图片", () =>
                        {
                            if (Current()) check.IsChecked = !(check.IsChecked == true);
                        }, false);
                        open.Content = thumbnail;
                        open.Padding = new Thickness(2); open.HorizontalAlignment = open.HorizontalContentAlignment = HorizontalAlignment.Left;
                        AutomationProperties.SetName(open, "选择图片 · " + gea.view.SourceDescription(r));
                        // Double tap previews the original and is marked handled so it does not
                        // also count as the button's toggle clicks.
                        open.DoubleTapped += (_, e) =>
                        {
                            e.Handled = true;
                            if (Current())
                                gea.PreviewOriginal(r);
                        };
                        var card = Column(open, Text(gea.view.SourceDescription(r), 12, "#F2F3F5"), check);
                        card.MinWidth = 0; card.Spacing = 4; Grid.SetColumn(card, i % columns); Grid.SetRow(card, i / columns);
                        grid.Children.Add(card);
                    }
                    // With nothing to show, a message replaces the empty grid.
                    if (visible.Length == 0)
                        grid.Children.Add(Text("此类型没有图片，请选择全部资料。", 13, "#F2F3F5"));
                }
            }

            internal sealed class ReviewPage
            {
                public AttributeEditor editor;
                public Action renderPage;
                public long renderVersion;
                public Grid grid;
                public int columns;
                public string[] labels;
                public string[] kinds;
                public string[] directions;
                public Button previous;
                public Button next;
                public TextBlock label;

                internal void previousPage()
                {
                    editor.sourcePage--;
                    renderPage();
                }

                internal void nextPage()
                {
                    editor.sourcePage++;
                    renderPage();
                }

                internal void render()
                {
                    // Bumping the version before anything else invalidates every handler attached
                    // by earlier renders, including ones whose controls are still being torn down.
                    long ticket = ++renderVersion;
                    int page = editor.sourcePage;
                    // A late event from a superseded render or another page is ignored: the ticket
                    // must still be the latest and the page index unchanged, so stale handlers
                    // never write into reviews of a page no longer shown.
                    bool pageCurrent() => editor.Current && ticket == renderVersion && page == editor.sourcePage;
                    // Thumbnails of the old cards are released before the children are cleared, so
                    // their bitmaps are disposed rather than left to the removed controls.
                    editor.ReleaseImages(grid);
                    grid.Children.Clear(); grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
                    for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    // Pages hold 12 sources each; page 2 covers indices 24 to 35, and the last
                    // page is cut short by the source count.
                    int first = editor.sourcePage * 12, last = Math.Min(editor.originals.Length, first + 12);
                    for (int i = first; i < last; i++)
                    {
                        JsonElement r = editor.originals[i]; string source = Id(r); var review = editor.reviews[i];
                        // A new auto-height row starts whenever the position within the page wraps
                        // to column 0, so with 2 columns 12 cards give 6 rows.
                        if ((i - first) % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        var check = new CheckBox
                        {
                            Name = "GarmentAttributeReviewSelected-" + source,
                            Content = "参与识别",
                            IsChecked = editor.selectedSources.Contains(source),
                            FontSize = 14, MinHeight = 32
                        };
                        var thumb = editor.Thumbnail(r, "GarmentAttributeReviewThumbnail-" + source, 150, double.NaN);
                        thumb.DoubleTapped += (_, e) =>
                        {
                            e.Handled = true;
                            if (pageCurrent())
                                editor.PreviewOriginal(r);
                        };
                        ToolTip.SetTip(thumb, "双击查看原图");
                        check.IsCheckedChanged += (_, _) =>
                        {
                            if (pageCurrent() && !editor.working)
                            {
                                if (check.IsChecked == true) editor.selectedSources.Add(source); else editor.selectedSources.Remove(source);
                            }
                        };
                        AutomationProperties.SetName(check, "资料 " + (i + 1) + " 参与识别");
                        var kind = DraftChoice("GarmentAttributeReviewKind-" + source, "图片用途", labels, Array.IndexOf(kinds, review.Kind));
                        // A view not found in the direction list falls back to the first choice
                        // instead of showing no selection.
                        var direction = DraftChoice("GarmentAttributeReviewView-" + source, "正背面", ["正面", "背面", "合集 / 多图", "待确认"], Math.Max(0, Array.IndexOf(directions, review.View)));
                        var color = DraftInput("GarmentAttributeReviewColors-" + source, "单色一个名称；合集用 / 分隔", review.ColorText, 200, false);
                        var hint = Text("", 12, "#FF6B6B"); hint.Name = "GarmentAttributeReviewError-" + source;
                        // The hint stays hidden while the review reports no error, so an empty
                        // string never takes up space.
                        void refresh() { hint.Text = review.ValidationError() ?? ""; hint.IsVisible = hint.Text.Length > 0; }
                        kind.SelectionChanged += (_, _) =>
                        {
                            // A negative index happens while the list is being rebuilt or cleared,
                            // so it is skipped rather than used to index kinds.
                            if (!pageCurrent() || editor.working || kind.SelectedIndex < 0) return;
                            review.Kind = kinds[kind.SelectedIndex]; refresh();
                        };
                        direction.SelectionChanged += (_, _) =>
                        {
                            if (!pageCurrent() || editor.working || direction.SelectedIndex < 0) return;
                            review.View = directions[direction.SelectedIndex]; refresh();
                        };
                        color.PropertyChanged += (_, e) =>
                        {
                            // PropertyChanged fires for every property of the box; only text edits
                            // are copied into the review.
                            if (e.Property != TextBox.TextProperty || !pageCurrent() || editor.working) return;
                            review.ColorText = color.Text ?? ""; refresh();
                        };
                        // Runs once so a card shows an existing error before the user touches it.
                        refresh();
                        var card = Column(Text("资料 " + (i + 1), 14, "#F2F3F5"), thumb, check,
                            Text("图片用途", 13, "#F2F3F5"), kind, Text("正背面", 13, "#F2F3F5"), direction,
                            Text("颜色", 13, "#F2F3F5"), color, hint);
                        card.MinWidth = 0; card.Spacing = 6; Grid.SetColumn(card, (i - first) % columns);
                        Grid.SetRow(card, (i - first) / columns); grid.Children.Add(card);
                    }
                    // Next is enabled only while another full or partial page remains, for example
                    // 25 sources allow pages 1 to 3.
                    previous.IsEnabled = editor.sourcePage > 0; next.IsEnabled = (editor.sourcePage + 1) * 12 < editor.originals.Length;
                    // Page count rounds up and is at least 1, so an empty list reads "1/1".
                    label.Text = $"{editor.sourcePage + 1}/{Math.Max(1, (editor.originals.Length + 11) / 12)} 页";
                }

                internal void relayout(object _, SizeChangedEventArgs e)
                {
                    // Narrow widths under 480 use a single column; the grid is rebuilt only when
                    // the column count actually changes.
                    int next = e.NewSize.Width < 480 ? 1 : 2;
                    if (columns != next) { columns = next; render(); }
                }
            }
        }
    }
}
