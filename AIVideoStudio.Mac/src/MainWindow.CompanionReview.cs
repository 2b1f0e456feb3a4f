/*
 * Renders the attribute review grid for a garment's original images, twelve cards per page, and
 * defines the row and request records used alongside it. Each call to render bumps a version
 * counter, rebuilds the grid, and wires each card's controls to the matching entry in
 * editor.reviews and editor.selectedSources. Handlers check the version and page they were created
 * under, so controls left over from an earlier render cannot write into editor state. Paging
 * buttons move editor.sourcePage and then call the renderPage delegate. A size handler switches
 * between one and two columns and re-renders only when the count changes.
 */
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
        /// Pairs one product JSON element and its ticket with the list item, image and availability
        /// text that show it; the boolean fields are plain flags with no logic in this class.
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
            /// Clears Image.Source before disposing, so the Image is not left pointing at a
            /// disposed bitmap; setting Bitmap to null makes a second call a no-op.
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
            internal sealed class ReviewPage
            {
                public AttributeEditor editor;
                public Action renderPage;
                /// <summary>
                /// Incremented by each render; handlers compare it with the value they captured to
                /// tell whether their render is still the latest.
                /// </summary>
                public long renderVersion;
                public Grid grid;
                /// <summary>
                /// Either 1 or 2 once relayout has run; it sets the column definitions and each
                /// card's cell.
                /// </summary>
                public int columns;
                public string[] labels;
                public string[] kinds;
                public string[] directions;
                public Button previous;
                public Button next;
                public TextBlock label;

                /// <summary>
                /// Has no lower bound of its own; render disables the previous button on page 0.
                /// </summary>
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
                    // pageCurrent is true only while the editor is current, no later render has
                    // started, and the page has not moved since this render.
                    long ticket = ++renderVersion;
                    int page = editor.sourcePage;
                    bool pageCurrent() => editor.Current && ticket == renderVersion && page == editor.sourcePage;
                    // Images are released before the children are cleared, while the grid still
                    // holds them.
                    editor.ReleaseImages(grid);
                    grid.Children.Clear(); grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
                    for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    // Example: sourcePage 2 with 30 originals gives first 24 and last 30, so six
                    // cards.
                    int first = editor.sourcePage * 12, last = Math.Min(editor.originals.Length, first + 12);
                    for (int i = first; i < last; i++)
                    {
                        JsonElement r = editor.originals[i]; string source = Id(r); var review = editor.reviews[i];
                        // A new row starts at every multiple of columns within the page; with two
                        // columns, cards 0, 2, 4 each open a row.
                        if ((i - first) % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        var check = new CheckBox
                        {
                            Name = "GarmentAttributeReviewSelected-" + source,
                            Content = "参与识别",
                            IsChecked = editor.selectedSources.Contains(source),
                            FontSize = 14, MinHeight = 32
                        };
                        var thumb = editor.Thumbnail(r, "GarmentAttributeReviewThumbnail-" + source, 150, double.NaN);
                        // The event is marked handled even when the page is stale, so the double
                        // tap does not pass on.
                        thumb.DoubleTapped += (_, e) =>
                        {
                            e.Handled = true;
                            if (pageCurrent())
                                editor.PreviewOriginal(r);
                        };
                        ToolTip.SetTip(thumb, "双击查看原图");
                        check.IsCheckedChanged += (_, _) =>
                        {
                            // Changes made while editor.working is set leave the selection
                            // unchanged.
                            if (pageCurrent() && !editor.working)
                            {
                                if (check.IsChecked == true) editor.selectedSources.Add(source); else editor.selectedSources.Remove(source);
                            }
                        };
                        AutomationProperties.SetName(check, "资料 " + (i + 1) + " 参与识别");
                        // The kind index passes through unclamped and can be -1 when review.Kind
                        // is not in kinds, while the direction index is clamped to the first
                        // option.
                        var kind = DraftChoice("GarmentAttributeReviewKind-" + source, "图片用途", labels, Array.IndexOf(kinds, review.Kind));
                        var direction = DraftChoice("GarmentAttributeReviewView-" + source, "正背面", ["正面", "背面", "合集 / 多图", "待确认"], Math.Max(0, Array.IndexOf(directions, review.View)));
                        var color = DraftInput("GarmentAttributeReviewColors-" + source, "单色一个名称；合集用 / 分隔", review.ColorText, 200, false);
                        var hint = Text("", 12, "#FF6B6B"); hint.Name = "GarmentAttributeReviewError-" + source;
                        // Shows the review's validation message and hides the hint when there is
                        // none.
                        void refresh() { hint.Text = review.ValidationError() ?? ""; hint.IsVisible = hint.Text.Length > 0; }
                        kind.SelectionChanged += (_, _) =>
                        {
                            // A negative SelectedIndex (no selection) is ignored rather than used
                            // as an index.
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
                            // PropertyChanged fires for every property, so only Text changes are
                            // taken; a null Text is stored as an empty string.
                            if (e.Property != TextBox.TextProperty || !pageCurrent() || editor.working) return;
                            review.ColorText = color.Text ?? ""; refresh();
                        };
                        // Runs once so an existing error shows before any edit.
                        refresh();
                        var card = Column(Text("资料 " + (i + 1), 14, "#F2F3F5"), thumb, check,
                            Text("图片用途", 13, "#F2F3F5"), kind, Text("正背面", 13, "#F2F3F5"), direction,
                            Text("颜色", 13, "#F2F3F5"), color, hint);
                        // Example: page card 5 with two columns lands in column 1, row 2.
                        card.MinWidth = 0; card.Spacing = 6; Grid.SetColumn(card, (i - first) % columns);
                        Grid.SetRow(card, (i - first) / columns); grid.Children.Add(card);
                    }
                    // Next is enabled only if originals remain past this page: page 0 with 12
                    // originals gives 12 < 12, so it is disabled.
                    previous.IsEnabled = editor.sourcePage > 0; next.IsEnabled = (editor.sourcePage + 1) * 12 < editor.originals.Length;
                    // Rounds the page count up with a floor of one: 0 originals shows 1/1, and 13
                    // gives two pages.
                    label.Text = $"{editor.sourcePage + 1}/{Math.Max(1, (editor.originals.Length + 11) / 12)} 页";
                }

                internal void relayout(object _, SizeChangedEventArgs e)
                {
                    // Widths under 480 use one column; re-rendering happens only when the count
                    // actually changes.
                    int next = e.NewSize.Width < 480 ? 1 : 2;
                    if (columns != next) { columns = next; render(); }
                }
            }
        }
    }
}
