/*
 * Runs the modal dialog that edits brand logo, footer text and main-image layout settings, and
 * declares the state classes for product rows and their cards. OpenMediaAsync opens a settings
 * edit, loads the current settings and builds the controls. It then routes every slider, text,
 * ratio and preview change through one preview refresh. An uploaded logo is copied into a
 * per-dialog temporary folder, its light background is removed off the UI thread, and the result
 * is saved locally. Confirming saves again and then synchronizes; cancelling writes back the
 * settings loaded at opening.
 */
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class DetailProductionView
    {
        private sealed partial record FactsDraft;
        /// <summary>
        /// Per-row state for one product folder. A row starts selected, with the default template
        /// id and a waiting-to-read message; Input, Facts, Preparation and the output and facts
        /// paths stay null until they are filled.
        /// </summary>
        private sealed class Product(string folder, string work)
        {
            public readonly string Folder = folder;
            public readonly string Work = work;
            public long OwnerEpoch;
            public readonly CheckBox Selected = new() { IsChecked = true };
            public string TemplateId = "yep-original-v1";
            public string Message = "等待读取…";
            public DetailProductionFolderInput? Input;
            public DetailProductionFacts? Facts;
            public DetailProductionAutomaticPreparation? Preparation;
            public string? OutputDirectory;
            public string? FactsPath;
            public bool EditorExpanded;
            public FactsDraft? EditorDraft;
            /// <summary>
            /// Starts as an empty array rather than null, so the list can be enumerated before any
            /// main images are known.
            /// </summary>
            public IReadOnlyList<MainImageFile> MainImageFiles = Array.Empty<MainImageFile>();
            // The facts as last saved by the user, whether the main-image order was edited by
            // hand, and the run counter bumped to supersede earlier work for the row.
            public DetailProductionFacts? SavedFacts;
            public bool MainImageEdited;
            public long RunId;
        }
        /// <summary>
        /// Holds a card's border together with the values it last displayed. Index starts at -1,
        /// which is no valid position, until the card is placed.
        /// </summary>
        private sealed class ProductCard(Border border)
        {
            public readonly Border Border = border;
            public object? Input;
            public object? Facts;
            public string Message = "";
            public string Template = "";
            public string Output = "";
            public int Index = -1;
        }
        /// <summary>
        /// The edit handle from BeginEdit ties the local saves to this session. current keeps the
        /// settings from before opening so that Cancel can restore them.
        /// </summary>
        private async Task OpenMediaAsync(long version, CancellationToken token)
        {
            var edit = DetailBrandSettingsSync.BeginEdit();
            var current = DetailBrandSettingsSync.LoadCurrent();
            // Each opening gets its own folder for processed logos, named by a GUID in "N" format
            // (32 hex digits, no hyphens). The folder is deleted after the dialog closes.
            var temporary = Path.Combine(AppPaths.RootDirectory, "detail-production", "editing", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            string logo = current.LogoPath;
            var footer = new TextBox { Name = "DetailBrandFooter", Text = current.FooterText, Watermark = "例如：我的品牌 · 冬日出品", AcceptsReturn = true, MinHeight = 64 };
            var background = new TextBox { Name = "DetailMainBackground", Text = current.MainBackground, Width = 120 };
            // X and Y are fractions from 0 to 1. Height runs from 20 to 300 and is labelled as
            // pixels of the original image.
            var x = CreateSlider("DetailLogoX", current.LogoX, 0, 1);
            var y = CreateSlider("DetailLogoY", current.LogoY, 0, 1);
            var height = CreateSlider("DetailLogoHeight", current.LogoHeight, 20, 300);
            var pick = new Button { Name = "DetailPickColor", Content = "吸色" };
            var upload = new Button { Name = "DetailBrandUploadLogo", Content = "上传 / 替换 Logo" };
            var remove = new Button { Name = "DetailBrandRemoveLogo", Content = "移除 Logo" };
            var reset = new Button { Name = "DetailBrandReset", Content = "恢复默认" };
            var ratio = new ComboBox { Name = "DetailPreviewRatio", ItemsSource = new[] { "3:4 竖版主图", "1:1 方形主图" }, SelectedIndex = 0, Width = 180 };
            // Takes the first image across all rows; rows without Input add nothing. A paged image
            // (PageNumber set) previews its AnalysisPath, any other image its SourcePath, and with
            // no images the preview gets null.
            var first = products.SelectMany(row => row.Input?.Images ?? []).FirstOrDefault();
            var preview = new DetailMainPreview(first is null || first.PageNumber is null ? first?.SourcePath : first.AnalysisPath) { Name = "DetailMainPreview" };
            // Assigned inside the try; the handlers below capture this variable.
            Window dialog = null!;
            try
            {
                dialog = DialogLayout.Fit(new Window
                {
                    Name = "DetailBrandDialog",
                    Title = "品牌与主图设置",
                    Width = 690,
                    Height = 700,
                    Background = Brush.Parse("#21252B"),
                    Foreground = Brush.Parse("#F2F3F5"),
                    FontFamily = owner.FontFamily,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }, owner);
                var message = Text("上传 Logo 自动去除浅色外底，免费。拖动预览中的 Logo 调整位置。", 12, "#ADB4C7");
                var error = Text("", 12, "#F1706F");
                // Set by the Closed event and again in the finally, so late handlers neither write
                // the error text nor close the dialog a second time.
                var closed = false;
                Task? processing = null;
                dialog.Closed += (_, _) => closed = true;
                var save = new Button { Name = "DetailBrandSave", Content = "保存", MinWidth = 100 };
                save.Classes.Add("primary");
                var cancel = new Button { Name = "DetailBrandCancel", Content = "取消", IsCancel = true };
                // Copies the chosen file into the temporary folder under a fresh name, then
                // removes the light background off the UI thread, reading source and writing
                // target. The task is kept in processing so the cleanup can await it. Check runs
                // after each await, before the logo is applied, refreshed and saved.
                async Task DetectAsync(string source)
                {
                    var target = Path.Combine(temporary, Guid.NewGuid().ToString("N") + ".png");
                    File.Copy(source, target, true);
                    message.Text = "正在多角度隔离浅色背景…";
                    await (processing = Task.Run(() => LogoTransparency.RemoveLightBackground(source, target), token));
                    Check(version, token);
                    logo = target;
                    message.Text = "Logo 已处理并将保存在当前产品设置中。";
                    await RefreshPreviewAsync(token);
                    Check(version, token);
                    await SaveCurrentAsync();
                    Check(version, token);
                }
                // Writes the dialog's current values to the local settings under this edit.
                Task SaveCurrentAsync()
                {
                    // Height is rounded with Math.Round's default round-half-to-even: 110.5
                    // becomes 110 and 111.5 becomes 112. The trailing 0 and null fill the
                    // remaining settings fields.
                    DetailBrandSettingsSync.SaveLocal(new DetailProductionMediaSettings(logo, x.Value, y.Value, (int)Math.Round(height.Value), footer.Text, background.Text, 0, null), edit);
                    return Task.CompletedTask;
                }
                Task? refreshTask = null;
                async Task RefreshPreviewAsync(CancellationToken refreshToken)
                {
                    // Ratio index 0 (3:4 portrait) passes true and index 1 (square) passes false.
                    // An empty logo becomes null, and a null background becomes "". Cancellation
                    // is rethrown; other errors appear in the message line.
                    try { refreshToken.ThrowIfCancellationRequested(); preview.Set(string.IsNullOrEmpty(logo) ? null : logo, x.Value, y.Value, (int)Math.Round(height.Value), background.Text ?? "", ratio.SelectedIndex == 0); await Task.CompletedTask; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception caught) { message.Text = caught.Message; }
                }
                // Drops a request while an earlier refresh is still unfinished, so rapid changes
                // do not stack refreshes.
                void RequestPreviewRefresh()
                {
                    if (refreshTask is { IsCompleted: false }) return;
                    refreshTask = RefreshPreviewAsync(token);
                }
                void PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs eventArgs) => RequestPreviewRefresh();
                // Any property change on these sliders, not only Value, requests a refresh.
                foreach (var control in new Slider[] { x, y, height }) control.PropertyChanged += PropertyChanged;
                background.TextChanged += (_, _) => RequestPreviewRefresh();
                ratio.SelectionChanged += (_, _) => RequestPreviewRefresh();
                // Dragging the logo writes into the sliders, whose change events then refresh the
                // preview.
                preview.Moved = (nextX, nextY) => { x.Value = nextX; y.Value = nextY; };
                preview.Picked = selected => background.Text = selected;
                pick.Click += (_, _) => { preview.Picking = true; message.Text = "点击预览中的位置吸取背景颜色。"; };
                // Only files with a local path are processed. Cancellation is swallowed, and other
                // errors are shown unless the dialog has already closed.
                upload.Click += async (_, _) => { try { var file = (await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, FileTypeFilter = new[] { new FilePickerFileType("PNG 图片") { Patterns = new[] { "*.png" } } } })).FirstOrDefault(); if (file?.TryGetLocalPath() is { } path) { processing = DetectAsync(path); await processing; } } catch (OperationCanceledException) { } catch (Exception caught) { if (!closed) error.Text = caught.Message; } };
                remove.Click += (_, _) => { DetailBrandSettingsSync.SaveLocal(new DetailProductionMediaSettings("", x.Value, y.Value, (int)Math.Round(height.Value), footer.Text, background.Text, 0, null)); logo = ""; _ = RefreshPreviewAsync(token); message.Text = "Logo 已移除。"; };
                // Changes only the controls and the preview; nothing is stored until Save.
                reset.Click += (_, _) => { logo = ""; x.Value = .5; y.Value = .94; height.Value = 110; background.Text = "FFFFFF"; footer.Text = ""; message.Text = "界面已回到默认值，点击保存后生效。"; _ = RefreshPreviewAsync(token); };
                save.Click += async (_, _) => { await SaveCurrentAsync(); dialog.Close(true); };
                // Writes back the settings from before opening under this edit and shows a
                // restoring message for 650 ms. It then closes with false unless the dialog has
                // already closed.
                cancel.Click += async (_, _) => { message.Text = "正在恢复打开前的品牌与主图设置…"; DetailBrandSettingsSync.SaveLocal(current, edit); _ = RefreshPreviewAsync(token); await Task.Delay(650); if (!closed) dialog.Close(false); };
                var section = new Expander { Name = "DetailBrandSection", Header = "品牌 Logo 与结尾语", Content = Column(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { upload, remove } }, message, Text("结尾品牌语（可选）", 14, "#F2F3F5"), footer) };
                var form = Column(ratio, Text("背景颜色", 12, "#F2F3F5"), new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { background, pick } }, LabeledSlider("Logo 水平位置", x), LabeledSlider("Logo 垂直位置", y), LabeledSlider("Logo 高度（原图像素）", height)); form.Spacing = 6;
                Grid.SetColumn(form, 1);
                dialog.Content = DialogLayout.WithFooter(Column(Text("品牌与主图设置", 23, "#F2F3F5"), Text("本机处理免费 · 品牌设置随当前账号同步", 12, "#ADB4C7"), section, new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 20, Children = { preview, form } }, error), DialogLayout.Actions(reset, cancel, save), new Thickness(20), 16);
                RequestPreviewRefresh();
                // Cancelling the token posts a close to the UI thread, so ShowDialog returns
                // false; the registration is disposed on exit.
                var registration = token.Register(() => Dispatcher.UIThread.Post(() => { if (!closed) dialog.Close(false); }));
                try
                {
                    try
                    {
                        // True comes only from Save, which has already saved; the values are saved
                        // once more before synchronizing.
                        if (await dialog.ShowDialog<bool>(owner))
                        {
                            Check(version, token);
                            DetailBrandSettingsSync.SaveLocal(new DetailProductionMediaSettings(logo, x.Value, y.Value, (int)Math.Round(height.Value), footer.Text, background.Text, 0, null), edit);
                            status.Text = "品牌和主图设置已保存。";
                            try
                            {
                                // True means the settings reached the cloud, and false means they
                                // are saved locally until login. Cancellation propagates, while
                                // other failures are reported as the local save standing without a
                                // completed sync.
                                var result = await DetailBrandSettingsSync.SynchronizeAsync(token);
                                Check(version, token);
                                status.Text = result ? "品牌和主图设置已保存并同步云端。" : "品牌和主图设置已保存；登录后可同步云端。";
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception caught) { status.Text = "已保存本机设置；云端同步未完成：" + caught.Message; }
                        }
                    }
                    finally
                    {
                        closed = true;
                        // Waits for any pending logo processing to finish before deleting the
                        // folder it writes into, and ignores its errors.
                        if (processing is not null) try { await processing; } catch (Exception) { }
                        Directory.Delete(temporary, true);
                    }
                }
                finally
                {
                    registration.Dispose();
                }
            }
            finally
            {
                // Disposes the preview on every exit path, including when building the dialog
                // throws.
                if (preview is not null) ((IDisposable)preview).Dispose();
            }
        }
    }
}
