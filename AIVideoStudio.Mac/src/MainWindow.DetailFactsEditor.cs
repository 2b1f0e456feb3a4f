/*
 * Builds the facts editor that each product card in the detail production view shows. The editor
 * lets the user edit text fields, a size table, sale sizes, attributes, colours with their image,
 * image roles and the main-image order for each output size. The editor body is built from
 * row.Facts, unless row.EditorDraft carries the same context, in which case the unsaved inputs
 * come back from that draft. When the body leaves the visual tree, every input is snapshotted into
 * row.EditorDraft. Saving turns the inputs into user-confirmed facts, stores them on the row,
 * persists them, clears the draft and re-renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Services;
using Avalonia.Threading;
using System.Buffers;
using System.Text.Json;
using System.Runtime.Versioning;

namespace AIVideoStudio.Mac;
#pragma warning disable CS0618
public sealed partial class MainWindow : Window
{
    private sealed partial record StyleStudioCard
    {
    }

    private sealed record FrozenVideoBatch(
        PhotoBatchSelection[] Selections,
        SingleVideoBatchItem[] Plan,
        string Template,
        string Appearance,
        string Owner);

    private sealed partial class DetailProductionView
    {
        private readonly MainWindow owner;
        private readonly DetailProductionFolderReader reader;
        private readonly List<Product> products = [];
        private readonly ListBox cards = new() { SelectionMode = SelectionMode.Single };
        private readonly TextBlock status = Text("选择产品文件夹后读取参考图并自动校准字段。");
        private readonly ComboBox template = new();
        private IReadOnlyList<DetailProductionTemplate> privateTemplates = [];
        private DetailProductionTemplate? huTemplate;
        private readonly List<Button> actions = [];
        private readonly Button resumePending;
        private CancellationTokenSource? operation;
        private string? scope;
        private bool disposed;
        private bool restored;
        private long epoch;
        private readonly object accountGate = new();
        private string? observedScope;
        private readonly Action busyChanged;
        private readonly System.Collections.ObjectModel.ObservableCollection<Product> presented = new();
        private readonly Dictionary<Product, ProductCard> realized = [];

        public Control Root { get; }
        // The brand and main-image settings dialog (DetailBrandSettingsSync).
        private Task BrandSettings() => Owned(OpenMediaAsync);

        /// <summary>
        /// Wraps the body in an expander whose open state is read from row.EditorExpanded and
        /// written back to it, so the state survives the card being rebuilt.
        /// </summary>
        private Control FactsEditor(Product row)
        {
            var editor = new Expander
            {
                Header = "商品资料与主图顺序",
                IsExpanded = row.EditorExpanded,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Only IsExpanded changes are copied to the row; a null new value counts as collapsed.
            editor.PropertyChanged += (_, args) =>
            {
                if (args.Property.Name == nameof(Expander.IsExpanded))
                {
                    row.EditorExpanded = (bool)(args.NewValue ?? false);
                }
            };
            RefreshEditor();
            return editor;

            void RefreshEditor()
            {
                // Clearing the content first detaches any body that is already shown, so its
                // detach handler stores its draft before the new body reads row.EditorDraft.
                editor.Content = null;
                editor.Content = BuildFactsEditorBody(row);
            }
        }

        private Control BuildFactsEditorBody(Product row)
        {
            var facts = row.Facts;
            // The context joins the input fingerprint with the serialized facts. A draft is reused
            // only when both are unchanged, so any change to the facts discards unsaved editor
            // input.
            var context = row.Input.Fingerprint + ":" + JsonSerializer.Serialize(facts);
            var body = Column();
            var draftCandidate = row.EditorDraft;
            var draft = draftCandidate is null || draftCandidate.Context != context ? null : draftCandidate;
            var basicWrap = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            body.Children.Add(basicWrap);
            var fields = new Dictionary<string, TextBox>();
            foreach (var (key, label) in new Dictionary<string, string>
            {
                ["product_name"] = "商品名称",
                ["brand"] = "品牌",
                ["product_code"] = "货号",
                ["category"] = "类目",
                ["description"] = "商品描述",
                ["composition"] = "成分",
                ["filling_composition"] = "填充成分",
                ["selling_points"] = "卖点",
                ["detail_features"] = "细节特点",
                ["size_unit"] = "尺码单位",
                ["garment_type"] = "商品类型",
                ["price"] = "来源价格",
                ["inventory"] = "来源库存",
                ["merchant_code"] = "商家编码"
            })
            {
                // Each box starts from the draft text when a draft is reused, otherwise from the
                // saved field. Only selling_points accepts line breaks, and the boxes are named by
                // field key.
                var field = new TextBox { Text = draft is null ? facts.Field(key) : draft.Fields.GetValueOrDefault(key), Name = "DetailField-" + key,
                    AcceptsReturn = key == "selling_points", MinWidth = 180 };
                fields[key] = field;
                var box = Column(Text(label, 12, "#ADB4C7"), field);
                box.Width = 210;
                basicWrap.Children.Add(box);
            }

            var sizeRows = new List<(TextBox Size, Dictionary<string, TextBox> Values)>();
            var sizes = Column(Text("尺码表"));
            // The measurement columns are the distinct keys across all size rows in order of first
            // appearance, capped at eight. For example, rows with {胸围, 衣长} and {胸围, 肩宽} give three
            // columns. When no row has any measurement, two default columns are used.
            var keys = facts.SizeTable.SelectMany(x => x.Measurements.Keys).Distinct().Take(8).ToArray();
            if (keys.Length == 0)
            {
                keys = ["胸围", "衣长"];
            }

            // A reused draft replaces the saved size rows entirely, including rows the user added
            // or left blank.
            if (draft is null)
            {
                foreach (var source in facts.SizeTable)
                {
                    Row(source, null);
                }
            }
            else
            {
                foreach (var source in draft.Sizes)
                {
                    Row(null, source);
                }
            }

            var addSize = new Button { Content = "添加尺码行" };
            // A new row starts empty with one box per current column; the columns are fixed when
            // the body is built.
            addSize.Click += (_, _) => Row(null, null);
            sizes.Children.Add(addSize);
            body.Children.Add(sizes);
            // Saved sale sizes are shown joined with "、"; on save the text is split on several
            // separators, so "S、M, L" becomes three sizes.
            var saleSizes = new TextBox
            {
                Name = "DetailSaleSizes",
                Text = draft is null
                    ? string.Join("、", (facts.SaleSizes ?? Array.Empty<DetailProductionValue>()).Select(x => x.Value))
                    : draft.SaleSizes,
                Watermark = "例如 S、M、L"
            };
            body.Children.Add(Column(Text("销售尺码"), saleSizes));
            var attributeInputs = new List<(TextBox Name, TextBox Value)>();
            var attributes = Column();
            // Adds one name/value pair line; the pair is tracked in attributeInputs so that saving
            // and the draft see exactly the lines still shown.
            void AddAttribute(string name, string value)
            {
                var item = new TextBox { Text = name, Watermark = "属性名测量归尺码表；面料/版型/领型/工艺" };
                var val = new TextBox { Text = value, Watermark = "属性值" };
                attributeInputs.Add((item, val));
                var remove = new Button { Content = "删除属性" };
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,Auto"), ColumnSpacing = 8 };
                line.Children.Add(item);
                Grid.SetColumn(val, 1);
                line.Children.Add(val);
                Grid.SetColumn(remove, 2);
                line.Children.Add(remove);
                remove.Click += (_, _) =>
                {
                    attributes.Children.Remove(line);
                    // Tuple equality compares the two TextBox references, so only this line's pair
                    // is removed, even when other lines hold the same text.
                    attributeInputs.Remove((item, val));
                };
                attributes.Children.Add(line);
            }
            if (draft is null)
            {
                foreach (var item in facts.Attributes ?? Array.Empty<DetailProductionAttribute>())
                {
                    AddAttribute(item.Name, item.Value.Value);
                }
            }
            else
            {
                foreach (var (name, value) in draft.Attributes)
                {
                    AddAttribute(name, value);
                }
            }
            var addAttribute = new Button { Content = "添加商品属性" };
            addAttribute.Click += (_, _) => AddAttribute("", "");
            body.Children.Add(new Expander
            {
                Header = "商品属性",
                Content = Column(attributes, addAttribute)
            });

            var colorInputs = new List<(TextBox Name, ComboBox Image, CheckBox ProductColor)>();
            var colors = Column();
            // The colour image combo boxes index into this array, and drafts store those raw
            // indexes, so its order must match between the snapshot and the rebuild.
            var imageList = row.Input.Images.ToArray();
            if (draft is null)
            {
                foreach (var color in facts.Colors)
                {
                    AddColor(color, null);
                }
            }
            else
            {
                foreach (var saved in draft.Colors)
                {
                    AddColor(null, saved);
                }
            }
            var addColor = new Button { Content = "添加色号" };
            addColor.Click += (_, _) => AddColor(null, null);
            body.Children.Add(new Expander
            {
                Header = "色号与模板选图",
                Content = Column(colors, addColor)
            });
            // roles and labels are parallel arrays: the combo box shows a label and its index
            // selects the role stored on save.
            var roles = new[] { "hero", "color", "look", "detail", "model", "fabric", "hood", "zipper", "edge", "size_chart", "other" };
            var labels = new[] { "主图 / 头图", "色号图", "搭配图", "细节图", "模特图", "面料", "帽部", "拉链", "边缘工艺", "尺码表", "其他资料" };
            var roleInputs = new Dictionary<string, ComboBox>();
            var rolePanel = Column();
            foreach (var image in row.Input.Images)
            {
                var saved = facts.ImageRoles.FirstOrDefault(x => x.ImageId == image.ImageId);
                // With a draft, an image missing from it gets index 0. Without a draft, a missing
                // saved role maps to "other", while a saved role not in the list gives index 0,
                // the first role.
                var selector = new ComboBox { ItemsSource = labels, SelectedIndex = draft is not null
                    ? draft.Roles.GetValueOrDefault(image.ImageId)
                    : Math.Max(0, Array.IndexOf(roles, saved?.Role ?? "other")), MinWidth = 100 };
                roleInputs[image.ImageId] = selector;
                var filePreview = new Button
                {
                    Content = Path.GetFileName(image.SourcePath) +
                              (image.PageNumber is { } page ? $" · 第 {page} 页" : ""),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // A PDF page is previewed through the page image rendered for analysis.
                filePreview.Click += (_, _) => this.owner.OpenImagePreview(image.PageNumber.HasValue ? image.AnalysisPath : image.SourcePath);
                var line = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
                line.Children.Add(filePreview);
                Grid.SetColumn(selector, 1);
                line.Children.Add(selector);
                rolePanel.Children.Add(line);
            }
            body.Children.Add(new Expander
            {
                Header = "图片用途 · 点击文件名查看原图",
                Content = rolePanel
            });

            // Building the plan with MainImageOrders cleared gives the automatic order for each
            // size. That order is used for "restore automatic order" and to decide which saved
            // orders are marked user-confirmed.
            var automaticOrders = DetailProductionMainImagePlan.Build(
                    facts with { MainImageOrders = [] }, row.Input)
                .ToDictionary(x => x.Size, x => x.SourceFiles.ToList());
            var orders = DetailProductionMainImagePlan.Build(facts, row.Input)
                .ToDictionary(x => x.Size, x => x.SourceFiles.ToList());
            // Draft orders only replace sizes the current plan still has; sizes the plan no longer
            // produces are dropped.
            if (draft is not null)
            {
                foreach (var saved in draft.Orders)
                {
                    if (orders.ContainsKey(saved.Key))
                    {
                        orders[saved.Key] = saved.Value.ToList();
                    }
                }
            }
            var redrawOrders = new List<Action>();
            // Every output size is looked up in orders and automaticOrders, so the plan must
            // contain each size key or the lookup throws KeyNotFoundException.
            foreach (var size in MainImageComposer.OutputSizes)
            {
                var list = new StackPanel { Spacing = 4 };
                void Redraw()
                {
                    list.Children.Clear();
                    foreach (var file in orders[size.Key])
                    {
                        list.Children.Add(Text("• " + file, 12, "#ADB4C7"));
                    }
                }
                Redraw();
                redrawOrders.Add(Redraw);

                var reset = new Button { Name = "DetailOrderReset-" + size.Key.Replace(':', '_'), Content = "恢复自动顺序" };
                reset.Click += (_, _) =>
                {
                    // A copy of the automatic list is stored, so later changes to the order never
                    // alter the automatic one used for comparison.
                    orders[size.Key] = automaticOrders[size.Key].ToList();
                    Redraw();
                };
                body.Children.Add(new Expander
                {
                    Header = size.Key + " 主图顺序",
                    Content = Column(list, reset)
                });
            }

            body.Children.Add(Column(
                B("保存主图顺序", "DetailSaveOrders", SaveOrders),
                B("全部恢复自动并保存", "DetailResetAllOrders", async () =>
                {
                    // Clears all user orders, so the next plan build falls back to the automatic
                    // order for every size, and the edited flag is reset to match.
                    row.SavedFacts = facts with { MainImageOrders = [] };
                    row.Facts = row.SavedFacts;
                    row.MainImageEdited = false;
                    await this.SaveFacts(row, CancellationToken.None);
                    CloseEditor();
                    status.Text = "已恢复自动主图顺序";
                    await ShowProduct(row);
                })));
            // The button name carries the product's position in products, which is -1 if the row
            // is not in that list.
            var saveButton = B("确认当前资料并保存", "DetailSaveFacts-" +
                products.IndexOf(row), SaveFacts);
            body.Children.Add(saveButton);

            // Only the body's own top-level expanders are restored. Without a draft all of them
            // start collapsed; with one, only those whose header was open stay open.
            foreach (Expander expander in body.Children.OfType<Expander>())
            {
                expander.IsExpanded = draft?.Expanded.Contains((expander.Header?.ToString() ?? "")) == true;
            }
            // A snapshot is taken whenever the body is detached, including when the whole view
            // re-renders, so unsaved input survives until the context changes or the editor is
            // closed by saving.
            body.DetachedFromVisualTree += (_, _) => row.EditorDraft = Snapshot();
            return body;

            // One size line: the size and a box per measurement column, from saved facts or a draft.
            void Row(DetailProductionSizeRow? saved, SizeDraft? raw)
            {
                var line = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
                // The size box is named by its row position at creation, before the row is added
                // to sizeRows.
                var size = new TextBox { Text = raw is not null ? raw.Size : saved?.Size.Value, Name = "DetailSize-" + sizeRows.Count, Width = 74, Watermark = "M" };
                line.Children.Add(Column(Text("尺码", 12, "#F2F3F5"), size));
                var values = new Dictionary<string, TextBox>();
                foreach (var key in keys)
                {
                    var value = new TextBox { Text = raw is null ? saved?.Measurements.GetValueOrDefault(key)?.Value : raw.Values.GetValueOrDefault(key), Width = 84, Watermark = "cm" };
                    values[key] = value;
                    line.Children.Add(Column(Text(key, 12, "#F2F3F5"), value));
                }
                // New lines go below the earlier ones, above the add button.
                sizes.Children.Insert(1 + sizeRows.Count, line);
                // This is added after the insert, because the insert position uses the count of
                // rows that came before.
                sizeRows.Add((size, values));
            }

            // One colour line: its name, the image that shows it and whether the template uses it.
            void AddColor(DetailProductionColor? saved, ColorDraft? raw)
            {
                // The name comes from the draft when one is given, otherwise from the saved
                // colour; a brand-new colour starts blank.
                var name = new TextBox { Text = raw is null ? saved?.Name.Value : raw.Name, Watermark = "颜色名称", Width = 110 };
                var image = new ComboBox
                {
                    ItemsSource = imageList.Select(x => Path.GetFileName(x.SourcePath) + (x.PageNumber is { } page ? $" · 第 {page} 页" : "")).ToArray(),
                    SelectedIndex = raw?.Image ?? Math.Max(0, Array.FindIndex(imageList, x => x.ImageId == saved?.ImageId)),
                    MinWidth = 140,
                    MaxWidth = 230
                };
                var use = new CheckBox { Content = "用于详情模板", IsChecked = raw is null ? saved?.SelectedForTemplate ?? false : raw.Selected };
                colorInputs.Add((name, image, use));
                colors.Children.Add(new WrapPanel { ItemSpacing = 6, LineSpacing = 6, Children = { name, image, use } });
            }

            // The main-image orders as saved: the user flag marks a size whose order differs from
            // the automatic one.
            DetailProductionMainImageOrder SavedOrder(KeyValuePair<string, List<string>> x) =>
                new(x.Key, x.Value.ToArray(), !x.Value.SequenceEqual(automaticOrders[x.Key], StringComparer.OrdinalIgnoreCase));

            // Shared save path: stores the facts as both saved and current, persists them, then
            // closes the editor and re-renders the products.
            async Task Store(DetailProductionFacts next, string message)
            {
                row.SavedFacts = next;
                row.Facts = next;
                // The row counts as having an edited main image when any saved size order differs
                // from the automatic one.
                row.MainImageEdited = next.MainImageOrders?.Any(x => x.UserConfirmed) == true;
                await this.SaveFacts(row, CancellationToken.None);
                // Collapsing the editor and dropping the draft here makes the following render
                // start from the stored facts.
                CloseEditor();
                status.Text = message;
                await ShowProduct(row);
            }

            Task SaveOrders() => Store(facts with { MainImageOrders = orders.Select(SavedOrder).ToArray() }, "已保存主图顺序");

            // Everything in the editor becomes user-confirmed facts; blank sizes, attributes and
            // incomplete colours are left out.
            Task SaveFacts()
            {
                // Every saved value is trimmed, marked confirmed and given one USER evidence entry
                // with the note; null text becomes an empty string.
                DetailProductionValue Confirmed(string? text, string note) => new((text ?? "").Trim(), [new DetailProductionEvidence("USER", note)], true);
                // Starts from the existing fields, so keys the editor does not show are kept
                // unchanged.
                var values = facts.Fields.ToDictionary(x => x.Key, x => x.Value);
                foreach (var (key, box) in fields) values[key] = Confirmed(box.Text, "用户确认资料");
                // Rows with a blank size are dropped; within a kept row, blank measurement cells
                // are left out of its dictionary.
                var table = sizeRows.Where(x => !string.IsNullOrWhiteSpace(x.Size.Text)).Select(x => new DetailProductionSizeRow(Confirmed(x.Size.Text, "用户确认尺码"),
                    x.Values.Where(v => !string.IsNullOrWhiteSpace(v.Value.Text)).ToDictionary(v => v.Key, v => Confirmed(v.Value.Text, "用户确认尺码")))).ToArray();
                var sale = (saleSizes.Text ?? "").Split(['、', ',', '，', ' ', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => Confirmed(x, "用户确认尺码")).ToArray();
                var attributeList = attributeInputs.Where(x => !string.IsNullOrWhiteSpace(x.Name.Text)).Select(x => new DetailProductionAttribute(x.Name.Text!.Trim(), Confirmed(x.Value.Text, "用户确认属性"))).ToArray();
                // A colour is kept only when it has a name and its combo box points at an existing
                // image.
                var colorList = colorInputs.Where(x => !string.IsNullOrWhiteSpace(x.Name.Text) && x.Image.SelectedIndex >= 0 && x.Image.SelectedIndex < imageList.Length)
                    .Select(x => new DetailProductionColor(Confirmed(x.Name.Text, "用户确认颜色"), imageList[x.Image.SelectedIndex].ImageId, x.ProductColor.IsChecked == true)).ToArray();
                var roleList = row.Input.Images.Select((image, index) =>
                {
                    var previous = facts.ImageRoles.FirstOrDefault(x => x.ImageId == image.ImageId);
                    // Each image's role comes from its combo box index. Its order is resolved from
                    // the previous role and its 1-based position, and it keeps the previous colour
                    // name and evidence, with a default evidence note when there was none.
                    return new DetailProductionImageRole(image.ImageId, roles[roleInputs[image.ImageId].SelectedIndex], DetailProductionImageRole.ResolveEditorOrder(previous, index + 1),
                        previous?.ColorName ?? "", string.IsNullOrWhiteSpace(previous?.Evidence) ? "用户确认图片用途" : previous.Evidence, true);
                }).ToArray();
                return Store(facts with { Fields = values, SizeTable = table, SaleSizes = sale, Attributes = attributeList, Colors = colorList, ImageRoles = roleList, MainImageOrders = orders.Select(SavedOrder).ToArray() },
                    "资料已确认保存");
            }

            // Collapses the editor and drops the draft on the row.
            void CloseEditor()
            {
                row.EditorExpanded = false;
                row.EditorDraft = null;
            }

            Task ShowProduct(Product product)
            {
                // Re-renders the product list and completes synchronously.
                Render();
                return Task.CompletedTask;
            }

            // Every input of the editor, with raw selected indexes and the open sections, so a
            // rebuilt editor shows the unsaved state again.
            FactsDraft Snapshot() => new(context, fields.ToDictionary(x => x.Key, x => x.Value.Text ?? ""),
                sizeRows.Select(x => new SizeDraft(x.Size.Text ?? "", x.Values.ToDictionary(v => v.Key, v => v.Value.Text ?? ""))).ToList(), saleSizes.Text ?? "",
                attributeInputs.Select(x => (x.Name.Text ?? "", x.Value.Text ?? "")).ToList(),
                colorInputs.Select(x => new ColorDraft(x.Name.Text ?? "", x.Image.SelectedIndex, x.ProductColor.IsChecked == true)).ToList(),
                roleInputs.ToDictionary(x => x.Key, x => x.Value.SelectedIndex), orders.ToDictionary(x => x.Key, x => x.Value.ToList()),
                body.Children.OfType<Expander>().Where(x => x.IsExpanded).Select(x => x.Header?.ToString() ?? "").ToHashSet(StringComparer.Ordinal));
        }
    }
}
#pragma warning restore CS0618
