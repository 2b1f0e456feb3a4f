/*
 * Opens the supplier import review dialog for a plan. It first refuses to continue under a
 * different login than the one that began the import. It then adds a stored merge request to older
 * styles that have not been imported, moves the plan to format 2 and saves it. Next it builds the
 * Avalonia controls and gives the client, tokens and the controls it needs later to a
 * SupplierImportScope, whose handlers do the rendering, paging, batch edits, analysis and
 * confirmation. The method returns when the modal window finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
private sealed partial class GarmentLibraryView {
            /// <summary>
            /// Migrates the saved plan to format 2, builds the review dialog around it and returns
            /// only after the window has closed. The dialog's state lives in a SupplierImportScope shared
            /// by the handlers wired below.
            /// </summary>
            async Task OpenSupplierImportAsync(SupplierImportPlan plan, string? targetProduct, string? targetName)
            {
                CheckOwnership(null, null);
                if (owner.supplierImportLoginStamp.Length > 0 && owner.supplierImportLoginStamp != SupplierLoginStamp())
                    throw new OperationCanceledException("登录身份已改变，请返回原账号继续。");
                owner.supplierImportLoginStamp = SupplierLoginStamp();

                // 旧导入：以原确认凭据补齐合并请求，不新建替代商品。
                foreach (var style in plan.Styles.Where(s => s.ProductId.Length == 0 && s.MergePreview.HasValue && s.LegacyImportRequest is null))
                {
                    // The filter takes styles with no ProductId, a MergePreview and no
                    // LegacyImportRequest yet. A style that was filled on an earlier open is
                    // skipped, so running this loop again does not rebuild its request.
                    var preview = style.MergePreview!.Value;
                    if (!preview.TryGetProperty("fingerprint", out var fingerprint) || string.IsNullOrWhiteSpace(fingerprint.GetString()))
                        throw new InvalidOperationException("旧导入缺少原确认凭据，请保留草稿后核对；不会新建替代商品。");
                    var body = style.MergeContext.Length > 0
                        ? JsonSerializer.Deserialize<JsonElement>(style.MergeContext)
                        : JsonSerializer.SerializeToElement<object>(CloudGarmentClient.SupplierMergeBody(plan, style));
                    // The properties are copied into a dictionary so the fingerprint can be added
                    // or overwritten. ToDictionary throws if the body repeats a property name.
                    var request = body.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
                    // The preview's fingerprint replaces any fingerprint already in the body.
                    request["fingerprint"] = fingerprint.GetString()!;
                    style.LegacyImportRequest = JsonSerializer.SerializeToElement(request);
                }
                PersistSupplierPlan(plan, targetProduct);

                // Only plans below format 2 get derived modes. For example, a style with ProductId
                // "" becomes "NEW", and one with a product id becomes "EXISTING". Plans already at
                // format 2 keep the modes they have.
                if (plan.FormatVersion < 2)
                    foreach (var style in plan.Styles)
                        style.ImportMode = style.ProductId.Length > 0 ? "EXISTING" : "NEW";
                plan.FormatVersion = 2;
                plan.PrepareForImport();
                PersistSupplierPlan(plan, targetProduct);

                // Cancelling the previous dialog's source stops preview work that was tied to an
                // earlier open. The new source is linked, so cancelling the owner's
                // supplierImportLifetime also cancels this dialog's token.
                supplierDialogLifetime?.Cancel();
                supplierDialogLifetime = CancellationTokenSource.CreateLinkedTokenSource(owner.supplierImportLifetime.Token);
                _ = owner.supplierImportLifetime.Token;
                var scope = new SupplierImportScope { view = this, plan = plan, targetProduct = targetProduct };
                var previewToken = supplierDialogLifetime.Token;
                // The owner's GarmentHttpClient is used when it is set, and the app-wide client
                // otherwise. Metadata goes to garment-cache/metadata under the app root.
                var client = new CloudGarmentClient(
                    owner.GarmentHttpClient ?? AIVideoStudio.App.Services.HttpClient,
                    ModelBaseUrl,
                    SupplierEffectiveToken,
                    Path.Combine(AppPaths.RootDirectory, "garment-cache", "metadata"),
                    null);

                // With no target product the dialog is a batch import. Otherwise the title names
                // the target, falling back to its id: for targetProduct "P1" and targetName null,
                // the title is "批量补充资料 · P1".
                var title = string.IsNullOrEmpty(targetProduct)
                    ? "供应商批量导入"
                    : "批量补充资料 · " + (targetName ?? targetProduct);

                var supplier = new TextBox { Name = "SupplierImportSupplier", Text = plan.Supplier, MaxLength = 100 };
                var prefix = new TextBox { Name = "SupplierImportPrefix", Text = plan.Prefix, MaxLength = 60 };
                // The picker lists the existing groups, with group_id as each item's Tag, and adds
                // one item tagged "NEW". It is disabled whenever a target product is given.
                var groupPicker = new ComboBox
                {
                    Name = "SupplierImportGroup",
                    ItemsSource = groups.Select(x => new ComboBoxItem { Content = S(x, "name"), Tag = S(x, "group_id") }).Append(new ComboBoxItem { Content = "＋ 新建分组", Tag = "NEW" }).ToArray(),
                    IsEnabled = targetProduct == null
                };
                // The plan's own group is preselected through scope.IsPlanGroup, and the "NEW"
                // item otherwise. With no groups loaded, the "NEW" item is the only choice.
                groupPicker.SelectedItem = groupPicker.Items.OfType<ComboBoxItem>().FirstOrDefault(scope.IsPlanGroup)
                    ?? groupPicker.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Tag?.ToString() == "NEW");
                // The new-group name starts as the supplier name.
                var newGroup = new TextBox { Name = "SupplierImportNewGroup", Text = plan.Supplier, MaxLength = 100, IsVisible = false };
                var header = new Expander
                {
                    Name = "SupplierImportSourceSettings",
                    Header = "供应商与导入范围",
                    IsExpanded = true,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                groupPicker.SelectionChanged += scope.OnGroupChanged;
                newGroup.IsVisible = (groupPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "NEW";

                var styles = new ListBox { Name = "SupplierImportStyles", Width = 210 };
                var search = new TextBox { Name = "SupplierImportSearch", Watermark = "搜索款号 / 商品名 / 分类 / 文件名", MinHeight = 34 };
                var gallery = new WrapPanel { Name = "SupplierImportGallery", Orientation = Orientation.Horizontal };
                var attributes = new StackPanel { Name = "SupplierImportAttributes", Spacing = 6 };
                var pageText = Text("1 / 1 页", 12, "#ADB4C7");
                var notice = Text("扫描完成，可直接逐张核对并导入；需要时可识别所选款。", 13, "#ADB4C7");
                notice.Name = "SupplierImportNotice";
                var error = Text("", 12, "#F0A894");
                error.Name = "SupplierImportError";
                error.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                var phaseProgress = new ProgressBar { Name = "SupplierImportProgress", Height = 8, IsIndeterminate = true, IsVisible = false };
                var phaseText = Text("", 12, "#ADB4C7");
                phaseText.Name = "SupplierImportProgressText";
                var reviewWarnings = Text("", 12, "#C8B8FF");
                reviewWarnings.Name = "SupplierImportWarnings";
                reviewWarnings.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

                // Images picked for a batch edit are kept in a HashSet, so picking the same image
                // twice keeps one entry.
                var batchSelected = new HashSet<SupplierImportImage>();
                var batchChanges = Array.Empty<SupplierImportBatchChange>();
                // There are 10 codes here and 11 entries in the kind picker below, whose first
                // entry leaves the kind unchanged. So picker index i sits beside code i−1: for
                // example, index 5 "尺码表" sits beside SIZE_CHART at index 4.
                var batchKinds = new[]
                {
                    "PRODUCT_SOURCE", "COLOR_COLLECTION", "DETAIL", "DETAIL_COLLECTION", "SIZE_CHART",
                    "COMPOSITION_LABEL", "WORN", "LOOK_BOARD", "OTHER", "FOREIGN"
                };
                var batchKind = new ComboBox
                {
                    Name = "SupplierBatchKind",
                    ItemsSource = new[] { "用途不修改", "单色图", "颜色合集", "细节图", "细节合集", "尺码表", "成分图", "上身图", "搭配图", "待确认", "无关图片" },
                    SelectedIndex = 0
                };
                // As in the kind and view pickers, index 0 is the choice that leaves the field
                // unchanged.
                var batchStorage = new ComboBox
                {
                    Name = "SupplierBatchStorage",
                    ItemsSource = new[] { "保存位置不修改", "按资料用途判断", "明确上传云端", "仅保留本地" },
                    SelectedIndex = 0
                };
                var batchView = new ComboBox
                {
                    Name = "SupplierBatchView",
                    ItemsSource = new[] { "方向不修改", "正面", "背面", "合集 / 多图", "待确认" },
                    SelectedIndex = 0
                };
                // An empty colour box is labelled as leaving colours unchanged.
                var batchColor = new TextBox { Name = "SupplierBatchColor", Watermark = "颜色（留空不修改）", MaxLength = 200 };
                var batchCount = Text("批量已选 0 张；不改变是否导入。", 12, "#ADB4C7");
                batchCount.Name = "SupplierBatchCount";
                var batchEditor = new Expander
                {
                    Name = "SupplierImportBatch",
                    Header = "批量设置资料",
                    IsExpanded = false,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                var selectPage = owner.Button("选择当前页", scope.PickCurrentPage);
                selectPage.Name = "SupplierBatchSelectPage";
                var selectStyle = owner.Button("选择当前款", scope.PickSelectedStyle);
                selectStyle.Name = "SupplierBatchSelectStyle";
                var selectAll = owner.Button("选择所有款", scope.PickAllStyles);
                selectAll.Name = "SupplierBatchSelectAll";
                var clearBatch = owner.Button("清空批量选择", scope.ClearBatch);
                var applyBatch = owner.Button("应用批量设置", scope.EditSelectedRecords);
                applyBatch.Name = "SupplierBatchApply";
                var undoBatch = owner.Button("撤销上次批量设置", scope.UndoBatch);
                undoBatch.Name = "SupplierBatchUndo";
                batchEditor.Content = Column(new Control[]
                {
                    batchCount,
                    DialogLayout.Actions(new Control[] { selectPage, selectStyle, selectAll, clearBatch }),
                    batchKind,
                    batchStorage,
                    batchView,
                    batchColor,
                    DialogLayout.Actions(new Control[] { applyBatch, undoBatch })
                });
                // PropertyChanged fires for every property of the expander, not only IsExpanded,
                // so the handler receives all of them.
                batchEditor.PropertyChanged += scope.OnBatchEditorChanged;

                var previous = owner.Button("上一页", scope.PreviousPage);
                previous.Name = "SupplierImportPrevious";
                var next = owner.Button("下一页", scope.NextPage);
                next.Name = "SupplierImportNext";
                var analyze = owner.Button("识别所选款", scope.AnalyzeAsync);
                analyze.Name = "SupplierImportAnalyze";
                var confirm = owner.Button("确认导入", scope.ConfirmAsync);
                confirm.Name = "SupplierImportConfirm";
                confirm.Classes.Add("primary");
                var close = owner.Button("关闭", scope.CloseAsync);
                close.Name = "SupplierImportClose";
                var stop = owner.Button("停止任务", scope.StopAsync);
                stop.Name = "SupplierImportStop";
                // These assignments wire the scope to everything its handlers read. The button
                // handlers created above refer to scope methods, and clicks can only arrive once
                // the window is shown.
                scope.client = client; scope.previewToken = previewToken; scope.refresh = scope.Render; scope.updateButtons = scope.RefreshCompletionState;
                scope.supplier = supplier; scope.prefix = prefix; scope.groupPicker = groupPicker; scope.newGroup = newGroup; scope.header = header;
                scope.styles = styles; scope.search = search; scope.gallery = gallery; scope.attributes = attributes; scope.pageText = pageText;
                scope.notice = notice; scope.error = error; scope.phaseProgress = phaseProgress; scope.phaseText = phaseText; scope.reviewWarnings = reviewWarnings;
                scope.batchSelected = batchSelected; scope.batchChanges = batchChanges; scope.batchKinds = batchKinds; scope.batchKind = batchKind;
                scope.batchStorage = batchStorage; scope.batchView = batchView; scope.batchColor = batchColor; scope.batchCount = batchCount; scope.batchEditor = batchEditor;
                scope.previous = previous; scope.next = next; scope.analyze = analyze; scope.confirm = confirm; scope.stop = stop;

                // Supplier goes in the left column and the optional prefix in the right one.
                var sourceFields = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
                sourceFields.Children.Add(AuthField("供应商", supplier));
                var prefixField = AuthField("商品前缀（可留空）", prefix);
                Grid.SetColumn(prefixField, 1);
                sourceFields.Children.Add(prefixField);
                header.Content = Column(new Control[] { sourceFields, AuthField("导入分组", groupPicker), newGroup });

                var styleActions = Row(new Control[]
                {
                    owner.Button("全选款式", scope.SelectAllAsync),
                    owner.Button("取消全选", scope.SelectNoneAsync)
                });
                var stylePane = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 8 };
                stylePane.Children.Add(Text("款式", 16, "#F2F3F5"));
                Grid.SetRow(search, 1);
                stylePane.Children.Add(search);
                Grid.SetRow(styles, 2);
                stylePane.Children.Add(styles);
                Grid.SetRow(styleActions, 3);
                stylePane.Children.Add(styleActions);

                var contentPane = new Grid { ColumnDefinitions = new ColumnDefinitions("*,260"), ColumnSpacing = 12 };
                contentPane.Children.Add(new ScrollViewer
                {
                    Content = gallery,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                });
                var attributeScroller = new ScrollViewer
                {
                    Content = attributes,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                Grid.SetColumn(attributeScroller, 1);
                contentPane.Children.Add(attributeScroller);

                // The rows are: the settings header across both columns, the style list and
                // content side by side, then the status and paging area across both columns.
                var layout = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,* ,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("220,*"),
                    ColumnSpacing = 12,
                    RowSpacing = 10
                };
                Grid.SetColumnSpan(header, 2);
                layout.Children.Add(header);
                Grid.SetRow(stylePane, 1);
                layout.Children.Add(stylePane);
                Grid.SetColumn(contentPane, 1);
                Grid.SetRow(contentPane, 1);
                layout.Children.Add(contentPane);
                var status = Column(new Control[]
                {
                    notice,
                    error,
                    phaseProgress,
                    phaseText,
                    reviewWarnings,
                    Row(new Control[] { previous, next, pageText })
                });
                Grid.SetRow(status, 2);
                Grid.SetColumnSpan(status, 2);
                layout.Children.Add(status);

                supplierWindow = owner.ModelDialog(
                    title,
                    new Border(),
                    Math.Min(1180, Math.Max(700, owner.Bounds.Width - 32)),
                    Math.Min(820, Math.Max(520, owner.Bounds.Height - 48)));
                supplierWindow.Name = "SupplierImportWindow";
                var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 16, Margin = new Thickness(18) };
                root.Children.Add(layout);
                var actions = DialogLayout.Actions(new Control[] { stop, close, analyze, confirm });
                Grid.SetRow(actions, 1);
                root.Children.Add(actions);
                supplierWindow.Content = root;
                // The window is added to dialogs along with the view's other open dialogs.
                dialogs.Add(supplierWindow);

                // Handlers are attached only after the layout is complete. The first Render and
                // RefreshCompletionState then fill the list, gallery and buttons from the plan.
                supplierWindow.SizeChanged += scope.OnSizeChanged;
                styles.SelectionChanged += scope.StylesSelectionChanged;
                search.PropertyChanged += scope.ValuesChanged;
                supplier.TextChanged += scope.SupplierTextChanged;
                prefix.TextChanged += scope.PrefixTextChanged;
                scope.Render();
                scope.RefreshCompletionState();

                // The timer calls ProgressTick every 100 ms on the UI thread. It is stored in the
                // scope so the scope's handlers can reach it later.
                var progressTimer = scope.progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                progressTimer.Tick += scope.ProgressTick;
                progressTimer.Start();
                // Closed is subscribed before ShowDialog so the scope sees the close, however the
                // window ends.
                supplierWindow.Closed += scope.Closed;

                await supplierWindow.ShowDialog(owner);
                // The window is closed here only when scope.closed is still false after the dialog
                // returns.
                if (!scope.closed) supplierWindow.Close();
            }
    }
}
