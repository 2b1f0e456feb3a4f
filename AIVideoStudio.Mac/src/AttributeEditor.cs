/*
 * Builds the colour, image-review and recognition-report parts of a garment attribute editor and
 * runs its recognize and save steps. FillColors turns JSON colour objects into editable rows, and
 * each row keeps a set of linked source ids. OpenColorPicker swaps the editor for a full-size
 * picker that edits a copy of that set and writes it back only on "完成选择". Recognize stores a
 * cloned report in draftReport and shows it through ShowReport. Save validates the form, sends
 * changed image reviews, then sends the attributes with draftReport, reloads and closes. Bitmaps
 * tracked in photos are released through ReleaseImages before any panel is rebuilt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class GarmentLibraryView
    {
        sealed partial class AttributeEditor
        {
            /// <summary>
            /// One colour row. Sources is the same HashSet that the row's DrawSources reads, so it
            /// must be changed in place and never replaced. Original is default when the row was
            /// added by hand.
            /// </summary>
            sealed record ColorField(TextBox Name, HashSet<string> Sources, JsonElement Original, StackPanel Row);

            /// <summary>
            /// Rebuilds every colour row from JSON. Values that are not objects are skipped.
            /// </summary>
            void FillColors(IEnumerable<JsonElement> values)
            {
                // Thumbnails are released before the panel is cleared, and nextColor is reset so
                // automation names start again at index 0.
                ReleaseImages(colorPanel); colors.Clear(); colorPanel.Children.Clear(); nextColor = 0;
                foreach (var value in values.Where(c => c.ValueKind == JsonValueKind.Object)) AddColor(S(value, "name"), StringArray(value, "source_ids"), value);
                // At least one empty row is always left, so the remove button's minimum of one row
                // holds from the start.
                if (colors.Count == 0) AddColor("", Array.Empty<string>());
            }
            /// <summary>
            /// Creates a row with a name box, a "select pictures" button, a remove button and a
            /// line of source thumbnails.
            /// </summary>
            void AddColor(string name, IEnumerable<string> sources, JsonElement original = default)
            {
                // Each row takes a running index for its automation names. A removed row's index
                // is not reused until FillColors runs again.
                int index = nextColor++;
                var input = DraftInput($"GarmentAttributesColorName-{index}", "颜色名称", name, 40, false); input.Width = 210;
                // The source ids are copied into an ordinal set, so case matters when ids are
                // matched against originals.
                var row = new StackPanel { Spacing = 6 }; var assigned = new HashSet<string>(sources, StringComparer.Ordinal);
                var field = new ColorField(input, assigned, original, row);
                var pictures = Button($"GarmentAttributesColorPictures-{index}", "选择对应图片", () => OpenColorPicker(field));
                // Removal is refused while only one row is left, so the form can never reach zero
                // colours this way.
                var remove = Button($"GarmentAttributesColorRemove-{index}", "移除", () => { if (colorPanel.Children.Count <= 1) { Notice("至少需要保留一个颜色。", "#FF9F0A"); return; } colors.Remove(field); colorPanel.Children.Remove(row); });
                var includes = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 }; includes.Children.Add(input); includes.Children.Add(pictures); includes.Children.Add(remove);
                row.Children.Add(includes); var sourceLine = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 }; row.Children.Add(sourceLine);
                colors.Add(field); colorPanel.Children.Add(row);
                // Redraws the thumbnail line from the assigned set. It is called once now and
                // again by the picker through the button's Tag.
                void DrawSources()
                {
                    sourceLine.Children.Clear();
                    // Selected images are listed in the order of originals, not in the order they
                    // were assigned.
                    var selected = originals.Where(r => assigned.Contains(Id(r))).ToArray();
                    if (selected.Length == 0) { sourceLine.Children.Add(Text("没有选择对应图片", 12, "#FF9F0A")); return; }
                    sourceLine.Children.Add(Text($"已选择 {selected.Length} 张：", 12, "#9CA3AF"));
                    foreach (var source in selected)
                    {
                        var thumbnail = Thumbnail(source, $"GarmentAttributesColorSourceThumbnail-{index}-{Id(source)}", 70);
                        var chip = new WrapPanel { Width = 82, ItemSpacing = 5, LineSpacing = 4 }; chip.Children.Add(thumbnail); chip.Children.Add(new TextBlock { Text = view.SourceDescription(source), FontSize = 10, Foreground = Brush.Parse("#F2F3F5"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 68 });
                        sourceLine.Children.Add(chip); thumbnail.DoubleTapped += (_, __) => PreviewOriginal(source);
                    }
                    // Counts assigned ids that no current original has. For example, ids {a,b,c}
                    // with originals a and b give 1 "historical" image.
                    int unavailable = assigned.Except(originals.Select(Id), StringComparer.Ordinal).Count();
                    if (unavailable > 0) sourceLine.Children.Add(Text($"另有 {unavailable} 张历史资料不在本次图片里。", 12, "#9CA3AF"));
                }
                DrawSources();
                // The redraw is stored as the pictures button's Tag. The picker's done handler
                // finds it by looking for a child of the row's WrapPanels whose Tag is an Action.
                pictures.Tag = (Action)DrawSources;
            }

            /// <summary>
            /// Replaces the centre content with an image picker for one colour. Until it closes,
            /// save is disabled and the footer and notice are hidden.
            /// </summary>
            void OpenColorPicker(ColorField color)
            {
                Guard();
                var editor = center.Content;
                // The picker edits its own copy, so cancelling leaves color.Sources unchanged.
                var loaded = color.Sources.ToArray(); var assigned = new HashSet<string>(loaded, StringComparer.Ordinal);
                var picker = new Grid { Name = "GarmentAttributeColorPicker" }; picker.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"); picker.RowSpacing = 10;
                var title = Text($"选择“{color.Name.Text}”对应的图片", 16, "#F2F3F5");
                var count = Text("", 13, "#F2F3F5"); count.Name = "GarmentAttributeColorPickerCount";
                // Filter values run in the same order as the choice labels, so the selected index
                // maps straight back. The empty entry means all images.
                string[] types = { "PRODUCT_FRONT", "PRODUCT_BACK", "PRODUCT_UNKNOWN", "COLOR_COLLECTION", "DETAIL_COLLECTION", "", "WEAR_REFERENCE", "DETAIL", "SIZE_CHART", "COMPOSITION_LABEL", "OTHER" };
                var filter = DraftChoice("GarmentAttributeColorPickerFilter", "图片类型", types.Select(t => t.Length == 0 ? "全部资料" : SourceLabel(t)).ToArray(), 0);
                var grid = new Grid { Name = "GarmentAttributeColorPickerGrid", ColumnSpacing = 8, RowSpacing = 8 };
                var scroller = new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                picker.Children.Add(title); Grid.SetRow(count, 1); picker.Children.Add(count); Grid.SetRow(filter, 2); picker.Children.Add(filter); Grid.SetRow(scroller, 3); picker.Children.Add(scroller);
                // active stops size changes from redrawing after the picker has closed.
                int columns = 3; bool active = true;
                var clear = Button("GarmentAttributeColorPickerClear", "清除关联", () => { assigned.Clear(); Redraw(); });
                var done = Button("GarmentAttributeColorPickerDone", "完成选择", () =>
                {
                    // The chosen ids are copied into the existing set so that the row's
                    // DrawSources closure sees them.
                    color.Sources.Clear(); foreach (var id in assigned) color.Sources.Add(id); active = false;
                    cancelPicker = null; save.IsEnabled = true; footer.IsVisible = notice.IsVisible = true; window.Title = "编辑识别属性"; center.Content = editor;
                    // Finds the Action stored in AddColor and refreshes the row's thumbnails.
                    if (color.Row.Children.OfType<WrapPanel>().SelectMany(p => p.Children).FirstOrDefault(c => c.Tag is Action)?.Tag is Action redraw) redraw();
                    notice.Text = "已更新关联；点击保存属性写入 Runfolder。"; notice.Foreground = Brush.Parse("#7DD87F");
                });
                var cancel = Button("GarmentAttributeColorPickerCancel", "取消选择", () => { active = false; cancelPicker = null; save.IsEnabled = true; footer.IsVisible = notice.IsVisible = true; window.Title = "编辑识别属性"; center.Content = editor; });
                var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 }; actions.Children.Add(clear); actions.Children.Add(cancel); actions.Children.Add(done);
                Grid.SetRow(actions, 4); picker.Children.Add(actions);
                // The layout uses 3, 2 or 1 columns depending on the picker width. Each change
                // rebuilds the cards while the picker is open.
                filter.SelectionChanged += (_, __) => Redraw(); picker.SizeChanged += (_, __) => { columns = Responsive(picker.Bounds.Width, 3, 2, 1); if (active) Redraw(); };
                // Outside code can close the picker through cancelPicker. Each close path clears
                // it and restores the saved editor content.
                cancelPicker = () => { active = false; cancelPicker = null; save.IsEnabled = true; footer.IsVisible = notice.IsVisible = true; window.Title = "编辑识别属性"; center.Content = editor; };
                save.IsEnabled = false; footer.IsVisible = notice.IsVisible = false; window.Title = "选择对应图片"; center.Content = picker; Redraw();
                // Rebuilds all option cards from scratch after every filter, size or toggle
                // change. Old bitmaps are released first.
                void Redraw()
                {
                    count.Text = $"已选择 {assigned.Count} 张；专属图将按图片顺序传给 AI。"; ReleaseImages(grid); grid.Children.Clear();
                    grid.ColumnDefinitions = new ColumnDefinitions(); grid.RowDefinitions = new RowDefinitions();
                    // PRODUCT_UNKNOWN is matched against the display type. Every other filter is
                    // matched against the raw asset_type.
                    var type = types[filter.SelectedIndex]; var visible = originals.Where(r => type.Length == 0 || (type == "PRODUCT_UNKNOWN" ? view.SourceDisplayType(r) == type : S(P(r), "asset_type") == type)).ToArray();
                    // The grid never has more columns than visible items and never fewer than one.
                    // For example, 2 matches with 3 columns give 2 columns, and 0 matches give 1.
                    int actualColumns = Math.Min(columns, Math.Max(1, visible.Length));
                    for (int i = 0; i < actualColumns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    for (int i = 0; i < visible.Length; i++)
                    {
                        var source = visible[i]; int row = i / actualColumns; while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        // The number is the image's position in originals, not its position in the
                        // filtered list, so labels stay stable across filters.
                        var selected = assigned.Contains(Id(source)); int number = Array.FindIndex(originals, r => Id(r) == Id(source)) + 1;
                        var card = new StackPanel { Spacing = 6 }; var thumbnail = Thumbnail(source, $"GarmentAttributeColorOption-{Id(source)}", 132);
                        // Toggles membership and redraws, so the button text and the count update
                        // together.
                        var check = Button($"GarmentAttributeColorOptionSelect-{Id(source)}", selected ? "已选 · 图 " + number : "选择图 " + number, () => { if (assigned.Contains(Id(source))) assigned.Remove(Id(source)); else assigned.Add(Id(source)); Redraw(); }, selected);
                        AutomationProperties.SetName(check, view.SourceDescription(source)); card.Children.Add(thumbnail); card.Children.Add(check);
                        card.Children.Add(Text($"{SourceLabel(view.SourceDisplayType(source))} · {S(P(source), "view_direction")}", 12, "#9CA3AF"));
                        Grid.SetColumn(card, i % actualColumns); Grid.SetRow(card, row); grid.Children.Add(card);
                    }
                }
            }
            /// <summary>
            /// Builds the paged review panel inside an expander. Paging and resizing both go
            /// through renderPage.
            /// </summary>
            Control SourceReviewPanel()
            {
                var grid = new Grid { Name = "GarmentAttributeReviewGrid", ColumnSpacing = 12, RowSpacing = 12 };
                // Starts as a no-op so the pager buttons can capture the variable before it is
                // assigned below.
                Action renderPage = () => { };
                var previous = Button("GarmentAttributeReviewPrevious", "上一页", () => { sourcePage--; renderPage(); });
                var next = Button("GarmentAttributeReviewNext", "下一页", () => { sourcePage++; renderPage(); });
                var label = Text("", 13, "#F2F3F5"); label.Name = "GarmentAttributeReviewPage";
                int columns = 2;
                string[] kinds = { "PRODUCT_SOURCE", "COLOR_COLLECTION", "DETAIL", "DETAIL_COLLECTION", "SIZE_CHART", "COMPOSITION_LABEL", "WORN", "OTHER" };
                string[] labels = { "单色商品图", "颜色合集", "细节图", "细节合集", "尺码表", "成分图", "上身图", "其他资料" };
                string[] directions = { "FRONT", "BACK", "MULTI", "UNKNOWN" };
                long renderVersion = 0;
                // Each render gets a new version number. RenderReviewPage checks it against the
                // latest one, so an older render request is ignored.
                renderPage = () => { long version = ++renderVersion; RenderReviewPage(grid, previous, next, label, columns, kinds, labels, directions, () => version == renderVersion); };
                var pager = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 }; pager.Children.Add(previous); pager.Children.Add(next); pager.Children.Add(label);
                var content = Column(new Control[] { Text("直接核对图片并修改用途、方向和颜色；勾选只决定是否参加 AI 识别。点击保存属性才保存人工修改。", 13, "#F2F3F5"), grid, pager });
                // Widths give only 2 or 1 columns here. The page is rendered again only when the
                // count actually changes.
                content.SizeChanged += (_, __) => { int updated = Responsive(content.Bounds.Width, 2, 2, 1); if (updated == columns) return; columns = updated; renderPage(); };
                renderPage();
                return new Expander
                {
                    Name = "GarmentAttributesSourcesExpander",
                    Header = $"图片资料 · 可视化修改（{originals.Length} 张，识别最多选 26 张）",
                    Content = content,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
            }
            /// <summary>
            /// Writes the warnings into the notice and replaces reportPanel with lines for
            /// materials, sizes and evidence.
            /// </summary>
            void ShowReport(JsonElement report)
            {
                // With no warnings this leaves the notice empty, which Recognize checks before
                // showing its own message.
                notice.Text = string.Join("\n", ArrayValue(report, "warnings").Select(w => $"待确认：{w}"));
                // Ids found in originals become "资料 n" counting from 1. Other ids show at most
                // their first 8 characters and are marked as no longer available.
                string Caption(string source) { int n = Array.FindIndex(originals, r => Id(r) == source); return n < 0 ? $"历史资料（{source[..Math.Min(8, source.Length)]}，当前不可用）" : $"资料 {n + 1}"; }
                void Line(string value) => reportPanel.Children.Add(Text(value, 13, "#F2F3F5"));
                reportPanel.Children.Clear();
                foreach (var m in ArrayValue(report, "materials")) Line($"{Caption(S(m, "source_id"))}：{string.Join("、", StringArray(m, "types").Select(t => t switch { "FLAT" => "平铺 / 挂拍图", "WORN" => "上身图", "SIZE_CHART" => "尺寸表", "DETAIL" => "面料 / 局部细节", "COMPOSITION_LABEL" => "成分标签", "BACK" => "背面图", "MIXED" => "混合详情图", _ => "其他资料" }))}\n{S(m, "description")}");
                // Measurements print as "name value" pairs. Anything that is not an object prints
                // as an empty list.
                foreach (var s in ArrayValue(report, "size_table")) { var sizes = AttributeValue(s, "measurements"); Line($"尺码 {S(s, "size")}：{(sizes.ValueKind == JsonValueKind.Object ? string.Join("；", sizes.EnumerateObject().Select(p => p.Name + " " + p.Value)) : "")}"); }
                // Unknown field names are shown as they are. Any confidence other than HIGH or
                // MEDIUM reads as needing confirmation.
                foreach (var e in ArrayValue(report, "evidence")) { var field = S(e, "field") switch { "category" => "品类", "colors" => "颜色", "fit" => "宽松程度", "length" => "长度", "features" => "关键特征", "summary" => "版型简述", var f => f }; Line($"{field} · {string.Join("、", StringArray(e, "source_ids").Select(Caption))}：{S(e, "reason")}（{S(e, "confidence") switch { "HIGH" => "依据较充分", "MEDIUM" => "有一定依据", _ => "需补充确认" }}）"); }
                Line("识别依据对应当时的资料；人工修改后的属性以保存内容为准。");
            }

            /// <summary>
            /// Null counts as empty. For example, an 81-character category with max 80 throws.
            /// </summary>
            internal static void Limit(string value, int max, string label)
            {
                if ((value ?? "").Length > max) throw new InvalidOperationException($"{label}最多{max}字。");
            }
            /// <summary>
            /// Counts as edited if the review reports a change, or if it was saved before and its
            /// serialized request now differs from that snapshot. A review never saved and not
            /// marked changed does not count.
            /// </summary>
            bool Edited(GarmentSourceReview r) => r.Changed || acknowledgedReviews.TryGetValue(r.SourceId, out var saved) && saved != JsonSerializer.Serialize<object>(r.Request());
            /// <summary>
            /// Returns an empty string for no selection or for the "未填写" placeholder item.
            /// </summary>
            internal static string Selection(ComboBox box)
            {
                var value = box.SelectedItem?.ToString();
                return value == null || value == "未填写" ? "" : value;
            }
            /// <summary>
            /// Counts as pending if the review has no saved snapshot yet or differs from it.
            /// </summary>
            bool Pending(GarmentSourceReview r) => !acknowledgedReviews.TryGetValue(r.SourceId, out var saved) || saved != JsonSerializer.Serialize<object>(r.Request());
            /// <summary>The selected sources are recognized in the cloud; the result is a draft shown beside the form and applied only through the apply button.</summary>
            async Task Recognize()
            {
                // Ids keep the order of originals and are filtered by the checked set.
                var sources = originals.Select(Id).Where(selectedSources.Contains).ToArray();
                if (sources.Length == 0) throw new InvalidOperationException("请先选择要识别的资料。");
                Notice("正在综合识别资料…", "#F2F3F5");
                var result = await view.client.RecognizeAttributesAsync(id, sources, lifetime.Token);
                Guard();
                // Uses the nested "report" object if there is one, otherwise the whole result.
                // Clone keeps the element valid apart from its source document.
                var report = AttributeValue(result, "report") is { ValueKind: JsonValueKind.Object } found ? found.Clone() : result.Clone();
                draftReport = report;
                ShowReport(report);
                apply.IsVisible = true;
                // The generic completion message appears only when ShowReport left no warnings.
                if (notice.Text is not { Length: > 0 }) Notice("识别完成，请核对识别依据后点击「采用识别草稿」。", "#F2F3F5");
            }

            /// <summary>
            /// The changed image classifications are saved first, then the attributes with the
            /// recognition report; the product's attributes are read again before the editor closes.
            /// </summary>
            async Task Save()
            {
                // Checks run in order: review errors, then text limits, then the colour check. The
                // first failure throws before anything is sent.
                var invalid = reviews.Select(r => r.ValidationError()).FirstOrDefault(e => e is not null);
                if (invalid is not null) throw new InvalidOperationException(invalid);
                Limit(category.Text ?? "", 80, "品类"); Limit(features.Text ?? "", 1000, "关键特征"); Limit(summary.Text ?? "", 1500, "版型简述");
                var named = colors.Select(Data).Where(c => HasText(c.Name)).ToArray();
                if (named.Length == 0) throw new InvalidOperationException("请至少填写一个颜色。");
                // Only edited reviews are sent, and that step is skipped when none changed.
                var changed = reviews.Where(Edited).ToArray();
                if (changed.Length > 0)
                {
                    await view.client.SaveSourceReviewsAsync(id, changed, lifetime.Token);
                    Guard();
                    // Snapshots are taken only after the server call succeeds, and Edited and
                    // Pending compare against them later.
                    foreach (var review in changed) acknowledgedReviews[review.SourceId] = JsonSerializer.Serialize<object>(review.Request());
                    metadataSaved = true;
                }
                var attributes = new
                {
                    category = (category.Text ?? "").Trim(),
                    colors = named.Select(Object).ToArray(),
                    fit = Selection(fit),
                    length = Selection(length),
                    features = (features.Text ?? "").Trim(),
                    summary = (summary.Text ?? "").Trim()
                };
                // The attributes go out together with draftReport as set by the last Recognize.
                await view.client.SaveAttributesAsync(id, attributes, draftReport, lifetime.Token);
                Guard();
                attributesSaved = true;
                // The attributes are reloaded before closing. Guard runs after every await before
                // state is touched again.
                await view.LoadBasicAttributes(id, version);
                Guard();
                Close();
            }

            /// <summary>Images under the control stop loading and give back their bitmaps.</summary>
            void ReleaseImages(Control root)
            {
                // The descendants are copied first because the loop changes Image sources. Only
                // images registered in photos are detached and their bitmaps disposed.
                foreach (var image in root.GetLogicalDescendants().OfType<Image>().ToArray())
                    if (photos.Remove(image, out var bitmap)) { image.Source = null; bitmap?.Dispose(); }
            }

            /// <summary>
            /// Sets the notice text and parses the colour string into a brush.
            /// </summary>
            void Notice(string text, string color)
            {
                notice.Text = text;
                notice.Foreground = Brush.Parse(color);
            }
            /// <summary>Renders the current page of the source reviews through the panel's pager (ReviewPage), which keeps the render version for its handlers.</summary>
            void RenderReviewPage(Grid grid, Button previous, Button next, TextBlock label, int columns, string[] kinds, string[] labels, string[] directions, Func<bool> current)
            {
                // A render request that is no longer the latest one stops here.
                if (!current()) return;
                // One ReviewPage is kept per grid and reused, so later calls only change the
                // columns and render again.
                if (!reviewPages.TryGetValue(grid, out var page))
                    reviewPages[grid] = page = new ReviewPage { editor = this, grid = grid, previous = previous, next = next, label = label, kinds = kinds, labels = labels, directions = directions, renderPage = () => { } };
                page.columns = columns;
                page.render();
            }
            /// <summary>
            /// Holds each review grid's ReviewPage for the life of the editor.
            /// </summary>
            readonly Dictionary<Grid, ReviewPage> reviewPages = [];

            /// <summary>Columns for a width: wide, medium or narrow.</summary>
            static int Responsive(double width, int wide, int medium, int narrow) => width >= 720 ? wide : width >= 480 ? medium : narrow;
        }
    }
}
