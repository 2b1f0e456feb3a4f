/*
 * Builds and drives the detail-production page inside the main window. It lays out the toolbar,
 * keeps the template picker in step with bundled and per-account private templates, and runs a
 * dialog for managing private templates. A shared epoch counter and an account scope string guard
 * all asynchronous work: each button click captures the epoch, and settings changes, scope
 * switches and disposal bump it. Any click or check that sees a stale epoch or scope then stops or
 * stays silent. Product selections and template choices are written to a per-scope session file
 * after each change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac
{
    public sealed partial class MainWindow : Window
    {
        private sealed partial class DetailProductionView
        {
            public DetailProductionView(MainWindow owner)
            {
                this.owner = owner;
                // The reader is built from the macOS image preparer and PDF page reader, so folder
                // reading uses platform code.
                reader = new DetailProductionFolderReader(new AIVideoStudio.Mac.Platform.MacDetailProductionImagePreparer(), new AIVideoStudio.Mac.Platform.MacDetailProductionPdfPageReader());
                // scope and observedScope start equal, so SettingsChanged reacts only when a later
                // settings change actually moves the account scope.
                scope = observedScope = Scope();
                status.Name = "DetailStatus";
                var add = B("添加商品文件夹", "DetailAddFolders", AddFolders);
                // Both "识别资料" and "识别选中资料" call Run(true); "一键生成详情" calls Run(false).
                var analyze = B("识别资料", "DetailAnalyze", () => Run(true));
                var apply = B("应用模板到选中", "DetailApplyTemplate", () =>
                {
                    // Only checked products are retargeted; unchecked ones keep their template id.
                    foreach (var p in products.Where(x => x.Selected.IsChecked == true)) p.TemplateId = SelectedTemplate;
                    SaveSession();
                    Render();
                    return Task.CompletedTask;
                });
                var identify = B("识别选中资料", "DetailIdentifySelected", () => Run(true));
                var trim = B("批量处理超限", "DetailTrimOverLimit", TrimOverLimit);
                var generate = B("一键生成详情", "DetailGenerate", () => Run(false));
                generate.Classes.Add("primary");
                var blank = B("导出空白详情", "DetailExportBlank", ExportBlank);
                var stop = new Button { Name = "DetailStop", Content = "停止", IsVisible = false };
                // Stop only cancels the running operation; it is shown only while one exists (see
                // busyChanged). Select all and clear all flip every product's check box and
                // persist the result at once.
                stop.Click += (_, _) => operation?.Cancel(); var all = B("全选", "DetailSelectAll", () => { foreach (var p in products) p.Selected.IsChecked = true; SaveSession(); Render(); return Task.CompletedTask; }); var clear = B("取消全选", "DetailClearAll", () => { foreach (var p in products) p.Selected.IsChecked = false; SaveSession(); Render(); return Task.CompletedTask; }); var brand = B("品牌与主图设置", "DetailBrandSettings", BrandSettings); var manageTemplates = B("我的模板", "DetailManageTemplates", ManageTemplates);
                resumePending = B("处理待结算记录", "DetailResumePending", ResumePending);
                // The pending-settlement button starts hidden and is not shown by the constructor
                // itself.
                resumePending.IsVisible = false;
                // The primary actions stay visible, while selection and batch actions sit in a
                // collapsed expander.
                var primaryToolbar = new WrapPanel { Name = "DetailPrimaryActions", ItemSpacing = 8, LineSpacing = 8, Children = { add, template, analyze, generate, blank, brand, manageTemplates, resumePending, stop } };
                var secondaryToolbar = new WrapPanel { Name = "DetailSecondaryActions", ItemSpacing = 8, LineSpacing = 8, Children = { all, clear, apply, identify, trim } };
                var moreActions = new Expander { Name = "DetailMoreActions", Header = "更多操作", IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch, Content = secondaryToolbar };
                var toolbar = new StackPanel { Name = "DetailToolbar", Spacing = 8, Children = { primaryToolbar, moreActions } };
                var header = MainWindow.Column(Text("详情制作", 28, "#F2F3F5"), Text("商品资料 → 确认事实 → 本机排版 → 主图与详情切片", 13, "#ADB4C7"), toolbar, status);
                var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(0, 4, 0, 12) };
                page.Children.Add(header);
                Grid.SetRow(cards, 1);
                page.Children.Add(cards);
                Root = page;
                Root.Name = "DetailProductionPage";
                ConfigureProductList();
                // Changing the picker retargets the selected products only when no operation runs
                // and the change is the user's: RefreshTemplatePicker clears and reselects the
                // items, which the handler ignores. Restore runs once, on the first attach, after
                // private templates are loaded so restored template ids can resolve.
                RefreshTemplatePicker(); template.SelectionChanged += (_, _) => { if (operation == null && restored && !rebuildingPicker) { foreach (var p in products.Where(x => x.Selected.IsChecked == true)) p.TemplateId = SelectedTemplate; SaveSession(); Render(); } }; Root.AttachedToVisualTree += async (_, _) => { RefreshPending(); LoadPrivateTemplates(); RefreshTemplatePicker(); if (!restored) { restored = true; await Restore(); } }; Root.DetachedFromVisualTree += (_, _) => operation?.Cancel();
                // Closing the owner window disposes the view, which unhooks the static
                // SettingsChanged subscription.
                owner.Closed += (_, _) => Dispose();
                AIVideoStudio.App.Services.SettingsChanged += SettingsChanged;
                // Runs whenever the busy state changes. While an operation exists, every attached
                // action button and the picker are disabled and Stop is shown.
                busyChanged = () =>
                {
                    stop.IsVisible = operation != null;
                    foreach (var b in actions) b.IsEnabled = operation == null;
                    template.IsEnabled = operation == null;
                    RefreshPending();
                };
            }

            /// <summary>
            /// Set while RefreshTemplatePicker rebuilds the items, so the picker's SelectionChanged
            /// handler ignores those programmatic changes.
            /// </summary>
            private bool rebuildingPicker;
            /// <summary>
            /// Falls back to the YEP template id when nothing is selected or the item has no string
            /// tag.
            /// </summary>
            private string SelectedTemplate => (template.SelectedItem as ComboBoxItem)?.Tag as string ?? "yep-original-v1";
            private string SignedInEmail => CloudIdentity.SignedInEmail(AIVideoStudio.App.Services.Settings);

            /// <summary>
            /// Returns null for blank or unknown ids, so callers must handle a missing template.
            /// The HU template is loaded once and cached in huTemplate. YEP is reloaded through its
            /// property on every call.
            /// </summary>
            private DetailProductionTemplate? ResolveTemplate(string templateId)
            {
                if (string.IsNullOrWhiteSpace(templateId))
                    return null;

                // A bundled template that is not there, or fails its check, counts as no template.
                try
                {
                    if (templateId == "yep-original-v1")
                        return Yep;
                    if (templateId == "hu-original-v1")
                        return huTemplate ??= DetailProductionTemplateCatalog.LoadBundledHu(Path.Combine(Assets, "DetailProductionTemplates", "hu-original-v1"));
                }
                catch (InvalidDataException) { return null; }
                // Private template ids must match exactly, with case-sensitive ordinal comparison.
                return privateTemplates.FirstOrDefault(item =>
                    string.Equals(item.Id, templateId, StringComparison.Ordinal));
            }

            /// <summary>
            /// A failed load leaves an empty private list and a log entry instead of throwing, so
            /// the picker and dialog still open.
            /// </summary>
            private void LoadPrivateTemplates()
            {
                try
                {
                    privateTemplates = PrivateDetailTemplateStore.List(scope, SignedInEmail);
                }
                catch (Exception ex) when (ex is IOException or
                    UnauthorizedAccessException or InvalidDataException or JsonException or
                    ArgumentException or NotSupportedException)
                {
                    privateTemplates = Array.Empty<DetailProductionTemplate>();
                    AIVideoStudio.App.Services.Logger.Write("私有详情模板加载失败：" + ex.Message);
                }
            }

            /// <summary>
            /// Rebuild order is YEP, HU (only if visible to the signed-in account), private
            /// templates, then blank. The previous selection is restored by tag. For example, if
            /// the previously selected private template was deleted, no tag matches and the
            /// selection falls back to item 0, YEP.
            /// </summary>
            private void RefreshTemplatePicker()
            {
                var previous = SelectedTemplate;
                rebuildingPicker = true;
                template.Items.Clear();
                template.Items.Add(new ComboBoxItem
                {
                    Content = "YEP 详情与主图",
                    Tag = "yep-original-v1"
                });
                DetailProductionTemplate hu = DetailProductionTemplateCatalog.Hu;
                if (hu.IsVisibleTo(SignedInEmail))
                    template.Items.Add(new ComboBoxItem { Content = hu.Name, Tag = hu.Id });
                foreach (DetailProductionTemplate item in privateTemplates)
                {
                    template.Items.Add(new ComboBoxItem
                    {
                        Content = "我的模板 · " + item.Name,
                        Tag = item.Id
                    });
                }
                template.Items.Add(new ComboBoxItem
                {
                    Content = "空白详情 · 免费",
                    Tag = "blank-detail-v1"
                });
                template.SelectedItem = template.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
                    string.Equals(item.Tag as string, previous, StringComparison.Ordinal)) ??
                    template.Items[0];
                rebuildingPicker = false;
            }

            /// <summary>
            /// Requires a signed-in account because private templates are stored per account. The
            /// dialog's actions report failures in its own status line, not the page's.
            /// </summary>
            private async Task ManageTemplates()
            {
                if (string.IsNullOrWhiteSpace(SignedInEmail))
                    throw new InvalidOperationException("请先登录账号，再管理私有模板。");
                LoadPrivateTemplates();
                var name = new TextBox
                {
                    Name = "DetailTemplateName",
                    Watermark = "模板名称",
                    Text = "我的详情模板"
                };
                var brand = new TextBox
                {
                    Name = "DetailTemplateBrand",
                    Watermark = "品牌",
                    Text = "SAMPLE BRAND"
                };
                var list = new ListBox
                {
                    Name = "DetailPrivateTemplates",
                    ItemsSource = privateTemplates.Select(item => "我的模板 · " + item.Name).ToArray(),
                    SelectedIndex = privateTemplates.Count > 0 ? 0 : -1,
                    Height = 180
                };
                var status = Text("", 12, "#ADB4C7");
                var window = new Window
                {
                    Title = "我的详情模板",
                    Width = 620,
                    SizeToContent = SizeToContent.Height,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Brush.Parse("#21252B")
                };
                var fittedWindow = DialogLayout.Fit(window, owner);

                // Reloads from the store and rebuilds both the dialog list and the page picker, so
                // a new or deleted template shows up in both at once.
                void Reload()
                {
                    LoadPrivateTemplates();
                    list.ItemsSource = privateTemplates.Select(item => "我的模板 · " + item.Name).ToArray();
                    list.SelectedIndex = privateTemplates.Count > 0 ? 0 : -1;
                    RefreshTemplatePicker();
                }
                // Wraps a dialog action so any exception text appears in the dialog status instead
                // of escaping the click handler.
                EventHandler<RoutedEventArgs> Handler(Func<Task> action) => async (_, _) =>
                {
                    try { await action(); }
                    catch (Exception ex) { status.Text = ex.Message; }
                };
                // A new private template is a copy of the bundled HU template, saved under the
                // typed name and brand.
                Task Create()
                {
                    DetailProductionTemplate item = DetailProductionTemplateCatalog.LoadBundledHu(
                        Path.Combine(Assets, "DetailProductionTemplates", "hu-original-v1"));
                    PrivateDetailTemplateStore.Save(scope, SignedInEmail, item, name.Text, brand.Text);
                    Reload();
                    return Task.CompletedTask;
                }
                async Task Import()
                {
                    var picked = await fittedWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "选择详情模板包",
                        AllowMultiple = false,
                        FileTypeFilter = [new FilePickerFileType("详情模板包") { Patterns = ["*.airsdetail"] }]
                    });
                    // Picked files without a local path are dropped, and only the first remaining
                    // path is imported.
                    string[]? files = picked.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
                    if (files is null || files.Length == 0)
                        return;
                    PrivateDetailTemplateStore.ImportPackage(scope, SignedInEmail, files[0]);
                    Reload();
                }
                Task Apply()
                {
                    int index = list.SelectedIndex;
                    if (index < 0 || index >= privateTemplates.Count)
                        throw new InvalidOperationException("请选择要应用的私有模板。");
                    DetailProductionTemplate item = privateTemplates[index];
                    // Only checked products on the page receive the chosen private template; the
                    // session is saved and the cards re-rendered.
                    var selected = products.Where(x => x.Selected.IsChecked == true).ToArray();
                    foreach (var product in selected)
                        product.TemplateId = item.Id;
                    SaveSession();
                    Render();
                    return Task.CompletedTask;
                }

                var create = new Button { Name = "DetailTemplateCreate", Content = "用 HU 基础模板新建", Padding = new Thickness(10, 6) };
                create.Click += Handler(Create);
                var import = new Button { Name = "DetailTemplateImport", Content = "导入模板包", Padding = new Thickness(10, 6) };
                import.Click += Handler(Import);
                var applyButton = new Button { Name = "DetailTemplateApply", Content = "应用到选中商品", Padding = new Thickness(10, 6) };
                applyButton.Click += Handler(Apply);
                var delete = new Button { Name = "DetailTemplateDelete", Content = "删除选中", Padding = new Thickness(10, 6) };
                delete.Click += Handler(async () =>
                {
                    int index = list.SelectedIndex;
                    if (index < 0 || index >= privateTemplates.Count) return;
                    // Deletion happens only after the user confirms; cancelling leaves the store
                    // untouched.
                    if (!await owner.Confirm("删除私有详情模板", "服务器账本中已使用的模板快照会保留。")) return;
                    PrivateDetailTemplateStore.Delete(scope, SignedInEmail, privateTemplates[index].Id);
                    Reload();
                });
                var close = new Button { Name = "DetailTemplateClose", Content = "关闭", Padding = new Thickness(10, 6) };
                close.Click += (_, _) => fittedWindow.Close();

                fittedWindow.Content = DialogLayout.WithFooter(MainWindow.Column(
                    Text("私有模板保存在当前账号；导入的是 PSD 编译后的参数化模板包。", 12, "#A2A7B0"), list, name, brand,
                    MainWindow.Row(create, import),
                    MainWindow.Row(applyButton, delete), status), DialogLayout.Actions(close),
                    new Thickness(22), 16);
                await fittedWindow.ShowDialog(owner);
                // The picker is rebuilt after the dialog closes so its items match whatever the
                // dialog changed.
                RefreshTemplatePicker();
            }

            /// <summary>
            /// Derives the account scope from a copy of the current settings with the cloud URL set
            /// to ModelBaseUrl, so the live settings are not modified. With no account scope it
            /// returns "local", so unsigned data lives under a shared local folder.
            /// </summary>
            private static string Scope()
            {
                var s = AIVideoStudio.App.Services.CloneCurrentSettings(); s.CloudBaseUrl = ModelBaseUrl; var accountScope = DetailProductionAnalysisService.GetAccountScope(s); return string.IsNullOrEmpty(accountScope) ? "local" : accountScope;
            }
            /// <summary>
            /// Per-scope data folder, so each account keeps separate detail-production files.
            /// </summary>
            private string Data => Path.Combine(AppPaths.RootDirectory, "detail-production", scope);
            private string SessionPath => DetailProductionSessionStore.PathFor(AppPaths.RootDirectory, scope);
            /// <summary>
            /// Resolves the assets folder as Resources/Assets one level above the executable's
            /// directory.
            /// </summary>
            private static string Assets => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "Assets"));
            /// <summary>
            /// Each read of Yep or Blank calls its catalog loader again; only HU is cached in a
            /// field.
            /// </summary>
            private static DetailProductionTemplate Yep => DetailProductionTemplateCatalog.LoadBundledYep(Path.Combine(Assets, "DetailProductionTemplates", "yep-original-v1"));
            private static DetailProductionBlankTemplate Blank => DetailProductionBlankTemplateCatalog.LoadBundled(Path.Combine(Assets, "DetailProductionTemplates", "blank-detail-v1"));

            /// <summary>
            /// Creates a toolbar or card button that joins the actions list while attached, so
            /// busyChanged can enable or disable it.
            /// </summary>
            private Button B(string label, string name, Func<Task> action)
            {
                var b = new Button { Name = name, Content = label, Padding = new Thickness(12, 8), IsEnabled = operation == null };
                b.AttachedToVisualTree += (_, _) => { if (!actions.Contains(b)) actions.Add(b); b.IsEnabled = operation == null; }; b.DetachedFromVisualTree += (_, _) => actions.Remove(b);
                b.Click += async (_, _) =>
                {
                    // The epoch is captured before any await so the error branch can tell whether
                    // a scope change or disposal happened meanwhile. For example, if the click
                    // sees epoch 5 and an account switch makes it 6, a later failure message is
                    // suppressed.
                    long ticket = epoch;
                    var tag = b.GetVisualAncestors().OfType<Border>().Select(x => x.Tag).OfType<Product>().FirstOrDefault();
                    // The click is dropped if the view is disposed, busy, or the scope has
                    // changed. It is also dropped if the page or button is no longer in the owner
                    // window. A button inside a product card must belong to a product from the
                    // current epoch that is still listed.
                    if (disposed || operation != null || scope != Scope() || Root.GetVisualRoot() != owner || b.GetVisualRoot() != owner || (tag != null && (tag.OwnerEpoch != ticket || !products.Contains(tag)))) return;
                    // Cancellation is silent. Other errors reach the status line only if the
                    // epoch, scope and attachment are unchanged.
                    try { await action(); } catch (OperationCanceledException) { } catch (Exception ex) { if (!disposed && ticket == epoch && scope == Scope() && Root.GetVisualRoot() == owner) status.Text = ex.Message; }
                };
                return b;
            }

            /// <summary>
            /// Long-running steps call this between stages. A cancel request, disposal, or scope or
            /// epoch change all surface as OperationCanceledException, which the button handler
            /// swallows.
            /// </summary>
            private void Check(long version, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (disposed || version != epoch || scope != Scope())
                    throw new OperationCanceledException(token);
            }

            /// <summary>
            /// This may be raised off the UI thread. The lock makes the compare-and-update of
            /// observedScope and the epoch bump atomic, so two overlapping notifications for the
            /// same new scope bump the epoch only once.
            /// </summary>
            private void SettingsChanged()
            {
                string nextScope = Scope();
                long ticket;
                lock (accountGate)
                {
                    if (disposed || observedScope == nextScope) return;
                    observedScope = nextScope;
                    ticket = Interlocked.Increment(ref epoch);
                }
                // ChangeScope touches controls, so it must run on the UI thread; when already
                // there it runs at once so no stale state is visible in between.
                if (Dispatcher.UIThread.CheckAccess())
                    ChangeScope(ticket, nextScope);
                else
                    Dispatcher.UIThread.Post(() => ChangeScope(ticket, nextScope));
            }

            /// <summary>
            /// Idempotent. Bumping the epoch makes every in-flight Check fail even if the work
            /// ignores the cancellation token.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                Interlocked.Increment(ref epoch);
                operation?.Cancel();
                AIVideoStudio.App.Services.SettingsChanged -= SettingsChanged;
            }
            /// <summary>
            /// Persists each product's folder, template id and checked state under the current
            /// scope; all page actions that change selection or templates call this before
            /// re-rendering.
            /// </summary>
            private void SaveSession() => DetailProductionSessionStore.Save(SessionPath, new DetailProductionSession(scope, products.Select(x => new DetailProductionSessionProduct(x.Folder, x.TemplateId, x.Selected.IsChecked == true)).ToArray()));
        }
    }
}
