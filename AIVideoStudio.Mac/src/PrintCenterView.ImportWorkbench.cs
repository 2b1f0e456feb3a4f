/*
 * Builds and drives the supplier-import review panel inside the print center: ShowStyle renders
 * one style's editable fields and per-file cards, writing every edit straight back into the
 * SupplierImportStyle and its images. RefreshStatus mirrors the shared `active` import session
 * (phase, progress, running flag) into the status text, progress bar and button states, and
 * re-renders the current style when the phase changes. OnCommand starts either the AI analysis
 * pass, which ends in Review, or the save pass, which ends in Completed, depending on the phase.
 * OnStop and OnChanged feed session stops and change notifications back into RefreshStatus.
 */
namespace AIVideoStudio.Mac;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;

internal sealed partial class PrintCenterView : UserControl
{
    private sealed partial class ImportWorkbench
    {
        /// <summary>
        /// Rebuilds the whole panel from scratch on every call, so the select-all and clear actions
        /// below call it again to show their changes instead of updating controls in place.
        /// </summary>
        internal void ShowStyle(SupplierImportStyle s)
        {
            current = s;
            images.Children.Clear();
            // Preview bitmaps are owned by previewBitmaps, so each re-render disposes the previous
            // set before dropping the references.
            foreach (Bitmap bitmap in previewBitmaps) bitmap.Dispose();
            previewBitmaps.Clear();
            detail.Children.Clear();
            // Editing is allowed when vxq() is true, or when no run is active and the session is
            // in Review, because && binds tighter than ||.
            bool editable = vxq() || !active.Running && active.Phase == BlankImportPhase.Review;
            TextBox name = Field("胚衫名称", s.Name.Length == 0 ? s.StyleNo : s.Name);
            vxp.WatchText(name, () => s.Name = name.Text ?? "");
            TextBox composition = Field("面料成分", s.Composition);
            vxp.WatchText(composition, () => s.Composition = composition.Text ?? "");
            TextBox sizes = Field("尺码资料", s.Length);
            vxp.WatchText(sizes, () => s.Length = sizes.Text ?? "");
            ComboBox scope = Select(["上装", "下装", "连身服装", "套装"]);
            string[] scopes = ["UPPER", "LOWER", "FULL_BODY", "SET"];
            // An unknown TargetScope gives IndexOf -1, which Math.Max turns into 0, so the picker
            // shows the first entry and the style maps to UPPER.
            scope.SelectedIndex = Math.Max(0, Array.IndexOf(scopes, s.TargetScope));
            // If the selection is cleared (SelectedIndex -1), the scope falls back to UPPER rather
            // than indexing out of range.
            scope.SelectionChanged += (_, _) => s.TargetScope = scopes[Math.Max(0, scope.SelectedIndex)];
            detail.Children.Add(Stack(Label(s.StyleNo, 18), name, composition, sizes, scope));
            foreach (SupplierImportImage image in s.Images)
            {
                Image preview = new() { Height = 110, Stretch = Stretch.Uniform };
                try
                {
                    if (SupplierImportPolicy.IsImage(image.Path))
                    {
                        using FileStream stream = File.OpenRead(image.Path);
                        // Decoding to a 220-pixel width keeps memory small for previews shown only
                        // 110 pixels high.
                        Bitmap bitmap = Bitmap.DecodeToWidth(stream, 220, BitmapInterpolationMode.HighQuality);
                        previewBitmaps.Add(bitmap);
                        preview.Source = bitmap;
                    }
                }
                catch (Exception caught) when (caught is IOException or ArgumentException or NotSupportedException) { ToolTip.SetTip(preview, caught.Message); }
                // The three callbacks run lazily when the preview opens: the image list, a check
                // that the same session is still showing this style, and this file's position
                // among image files only.
                if (vxp.owner is MainWindow window)
                    window.AttachImagePreview(preview,
                        () => s.Images.Where(i => SupplierImportPolicy.IsImage(i.Path)).Select(i => ImagePreviewEntry.Local(i.Path)).ToArray(),
                        () => !vxp.life.IsCancellationRequested && vxp.session == Session && ReferenceEquals(current, s),
                        () => s.Images.Where(i => SupplierImportPolicy.IsImage(i.Path)).ToList().FindIndex(i => i.Path == image.Path));
                // Files that cannot be analysed get a disabled checkbox.
                CheckBox check = new() { Content = "使用此文件", IsChecked = image.Selected, IsEnabled = editable && SupplierImportPolicy.IsAnalyzable(image) };
                check.IsCheckedChanged += (_, _) => { image.Selected = check.IsChecked == true; vxr(); };
                ComboBox usage = Select(["按资料用途判断", "正面图", "背面图", "尺码表", "面料/成分"]);
                // View wins over Kind. For example, a FRONT image tagged SIZE_CHART shows index 1.
                usage.SelectedIndex = image.View == "FRONT" ? 1 : image.View == "BACK" ? 2 : image.Kind == "SIZE_CHART" ? 3 : image.Kind == "COMPOSITION_LABEL" ? 4 : 0;
                usage.IsEnabled = editable && SupplierImportPolicy.IsImage(image.Path);
                usage.SelectionChanged += (_, _) =>
                {
                    // Index 0 resets the image to View UNKNOWN, Kind OTHER and storage AUTO. Any
                    // explicit usage forces storage to CLOUD.
                    image.View = usage.SelectedIndex == 1 ? "FRONT" : usage.SelectedIndex == 2 ? "BACK" : "UNKNOWN";
                    image.Kind = usage.SelectedIndex is 1 or 2 ? "PRODUCT_SOURCE" : usage.SelectedIndex == 3 ? "SIZE_CHART" : usage.SelectedIndex == 4 ? "COMPOSITION_LABEL" : "OTHER";
                    image.StorageDisposition = usage.SelectedIndex > 0 ? "CLOUD" : "AUTO";
                    check.IsEnabled = editable && SupplierImportPolicy.IsAnalyzable(image);
                    // A usage change can make the file unanalysable, so it is deselected to keep
                    // Selected consistent with the enabled state.
                    if (!check.IsEnabled) { image.Selected = false; check.IsChecked = false; }
                    vxr();
                };
                TextBox color = Field("独立颜色；可用 / 分隔", image.Color);
                color.IsEnabled = editable;
                vxp.WatchText(color, () => image.Color = color.Text?.Trim() ?? "");
                Border card = Card(Stack(preview, Label(Path.GetFileName(image.Path), 12), check, usage, color, Label(image.Description, 12)));
                card.Width = 185; card.Margin = new Thickness(0, 0, 10, 10);
                images.Children.Add(card);
            }
            detail.Children.Add(Row(
                vxp.LocalAction("全选当前款", () =>
                {
                    // Select-all only ticks files that can be analysed and also marks the style
                    // itself as selected.
                    foreach (SupplierImportImage item in s.Images) item.Selected = SupplierImportPolicy.IsAnalyzable(item);
                    s.Selected = true;
                    ShowStyle(s);
                    return Task.CompletedTask;
                }, null),
                vxp.LocalAction("清空当前款", () =>
                {
                    foreach (SupplierImportImage item in s.Images) item.Selected = false;
                    ShowStyle(s);
                    return Task.CompletedTask;
                }, null)));
            detail.Children.Add(images);
            // This is set last, after all child controls exist, so the whole detail area follows
            // the editable flag.
            detail.IsEnabled = editable;
            vxr();
        }

        internal void RefreshStatus()
        {
            BlankImportProgress state = active.Progress;
            BlankImportPhase phase = active.Phase;
            status.Text = $"{phase} · 第 {state.StyleIndex}/{state.StyleCount} 款 {state.StyleNo} · {state.Message} · {state.CurrentFile}" + (active.Error.Length == 0 ? "" : "\n" + active.Error);
            progress.Maximum = Math.Max(1, state.StyleCount);
            // Progress counts whole styles plus the fraction done in the current one. For example,
            // style 2 of 5 with 3 of 4 files done gives 1 + 0.75 = 1.75. A non-positive Total
            // contributes 0 to avoid dividing by zero.
            progress.Value = Math.Clamp(state.StyleIndex - 1 + (state.Total <= 0 ? 0d : (double)state.Current / state.Total), 0d, progress.Maximum);
            // The command means "save" in Review, or after a save run that failed or was
            // cancelled, so the save can be retried.
            bool saving = phase == BlankImportPhase.Review || phase is BlankImportPhase.Failed or BlankImportPhase.Cancelled && active.LastRunPhase == BlankImportPhase.Saving;
            command.Content = saving ? "确认保存胚衫" : phase == BlankImportPhase.Completed ? "导入完成" : "开始 AI 分析";
            command.IsEnabled = !active.Running && phase != BlankImportPhase.Completed;
            stop.IsEnabled = active.Running;
            styleChoices.IsEnabled = !active.Running;
            detail.IsEnabled = !active.Running && phase != BlankImportPhase.Completed && active.LastRunPhase != BlankImportPhase.Saving;
            // Review always re-enables the detail area, overriding the line above.
            if (phase == BlankImportPhase.Review) detail.IsEnabled = true;
            // Re-rendering only on a phase change, and only when idle, keeps the per-card
            // editability in step with the new phase without rebuilding on every progress tick.
            if (phase != previousPhase)
            {
                previousPhase = phase;
                if (current is not null && !active.Running) ShowStyle(current);
            }
        }

        internal async void OnCommand(object? sender, RoutedEventArgs e)
        {
            // Both the session's Running flag and the local running flag block a second start.
            if (active.Running || running) return;
            running = true;
            try
            {
                vxp.Check();
                // The identity, endpoint and token are captured once, so a run keeps the account
                // it started with. Own aborts with OperationCanceledException once the session
                // identity or import session no longer matches.
                string identity = importIdentity;
                string endpoint = Endpoint, token = Token;
                void Own()
                {
                    if (identity != Session || importIdentity != identity || !ReferenceEquals(importSession, active))
                        throw new OperationCanceledException("账号已切换，后台导入已停止。");
                }
                // This uses the same condition as the button label in RefreshStatus, so the action
                // matches the text shown.
                if (active.Phase == BlankImportPhase.Review || active.Phase is BlankImportPhase.Failed or BlankImportPhase.Cancelled && active.LastRunPhase == BlankImportPhase.Saving)
                {
                    // A style is saved only if it is selected and still has at least one selected
                    // image.
                    SupplierImportStyle[] selected = active.SelectedStyles.Where(s => s.Selected && s.Images.Any(i => i.Selected)).ToArray();
                    if (selected.Length == 0) throw new InvalidOperationException("请至少保留一个款式和一张图片。");
                    foreach (SupplierImportStyle style in selected) BlankImportWorkflow.ColorVariants(style);
                    CloudPrintCenterClient frozen = new(AIVideoStudio.App.Services.HttpClient, endpoint, token);
                    // The save runs from Saving to Completed, using the client built from the
                    // captured credentials.
                    Observe(active.StartAsync(BlankImportPhase.Saving, BlankImportPhase.Completed, ct => SaveImport(frozen, selected, active, Own, ct)));
                }
                else
                {
                    SupplierImportStyle[] selected = BlankImportWorkflow.SelectedStyles(active.Plan).ToArray();
                    if (selected.Length == 0) throw new InvalidOperationException("请至少勾选一个款式和一张图片。");
                    // Before analysis, each style's image list is narrowed to its selected files,
                    // and the narrowed selection is stored on the session.
                    foreach (SupplierImportStyle style in selected) style.Images = BlankImportWorkflow.SelectedImages(style).ToList();
                    active.SetSelection(selected);
                    CloudGarmentClient garmentClient = new(AIVideoStudio.App.Services.HttpClient, endpoint, token, null, null);
                    Observe(active.StartAsync(BlankImportPhase.Analyzing, BlankImportPhase.Review, async ct =>
                    {
                        // Styles are analysed one at a time, and progress reports a 1-based style
                        // index out of the selection count.
                        for (int index = 0; index < selected.Length; index++)
                        {
                            Own();
                            ct.ThrowIfCancellationRequested();
                            SupplierImportStyle style = selected[index];
                            await SupplierImportRunner.AnalyzeWithProgressAsync(garmentClient, style,
                                p => active.Update(new BlankImportProgress(style.StyleNo, index + 1, selected.Length, p.Current, p.Total, p.CurrentFile, p.Message)),
                                Own, ct, index + 1, selected.Length, false);
                            Own();
                            // After analysis, every analysable front or back image is ticked, so
                            // Review starts with those files selected.
                            foreach (SupplierImportImage image in style.Images)
                                if (image.View is "FRONT" or "BACK" && SupplierImportPolicy.IsAnalyzable(image)) image.Selected = true;
                        }
                    }));
                }
                // This refreshes the status at once so the command and stop buttons show that the
                // run has started.
                RefreshStatus();
            }
            catch (Exception caught) { consoleError.Text = caught.Message; }
            finally { running = false; }
        }

        internal void OnStop(object? sender, RoutedEventArgs e)
        {
            // Stopping is delegated to the session, and the buttons are then refreshed.
            active.Stop();
            RefreshStatus();
        }

        internal void OnChanged(object? sender, EventArgs e)
        {
            // Change notifications that arrive after the view's lifetime has been cancelled are
            // ignored.
            if (!vxp.life.IsCancellationRequested) RefreshStatus();
        }
    }
}
