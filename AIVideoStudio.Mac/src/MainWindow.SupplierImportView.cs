/*
 * Runs the supplier import dialog: a list of grouped styles, plus an editor and a paged image
 * gallery for the selected style, all backed by a shared plan that is saved after edits. Render
 * refreshes the style list through RenderStyles and then rebuilds the selected style's panels from
 * scratch. Each rebuild clears both panels and disposes the bitmaps the view holds for the
 * previous gallery. Edit handlers share guards on the closed flag, the view's Active state and the
 * preview token, and write the supplier and prefix back through PersistSupplierPlan. A progress
 * timer re-enables or locks controls while a background supplier activity runs, and Closed tears
 * down the timer, lifetime token and bitmaps.
 */
using Avalonia;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
      internal sealed partial class SupplierImportScope
      {
        internal void Render()
        {
            // Nothing is drawn once the dialog is closed, the view is inactive or the preview
            // token is cancelled. The style list is refreshed before the selected style's panels
            // are rebuilt.
            if (closed || !view.Active || previewToken.IsCancellationRequested) return;
            RenderStyles();
            RenderSelected();
        }

        internal void RenderSelected()
        {
            if (closed || !view.Active || previewToken.IsCancellationRequested) return;
            // The incremented counter is captured and handed to the StyleEditor below, tying that
            // editor to this particular rebuild.
            var rendered = ++renderVersion;
            gallery.Children.Clear();
            // The cards showing these bitmaps were just removed, so the bitmaps are disposed
            // before the list is emptied.
            foreach (var bitmap in view.supplierBitmaps) bitmap.Dispose();
            view.supplierBitmaps.Clear();
            attributes.Children.Clear();
            // Warnings are set before the null check, so clearing the selection also blanks the
            // warning text.
            reviewWarnings.Text = selected == null ? "" : string.Join("\n", selected.Warnings);
            if (selected == null) return;

            var style = selected;
            // Each page holds 16 images, so the count is rounded up. For example, 33 images give
            // (33+15)/16 = 3 pages. With 0 images there is still one page.
            var pages = Math.Max(1, (style.Images.Count + 15) / 16);
            // Keeps the page in range when the image count shrinks. For example, page index 2 with
            // only 2 pages becomes 1.
            page = Math.Clamp(page, 0, pages - 1);
            pageText.Text = $"{page + 1} / {pages} 页";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < pages;
            // A style is editable only while it is not completed and no supplier activity is
            // running. A null activity counts as not running.
            var editable = !style.Completed && view.supplierActivity?.Running != true;
            var editor = new StyleEditor { rendered = rendered, style = style, editable = editable, library = this };

            // Shows the header text: supplementing an existing product when ProductId is set,
            // otherwise a pending legacy import, otherwise a new product.
            attributes.Children.Add(MainWindow.Text(style.ProductId.Length > 0
                ? $"补充到：{style.StyleNo}"
                : style.LegacyImportRequest.HasValue ? "旧导入待核对 · 沿用原确认请求" : "新建商品 · 不匹配历史商品", 13, "#F2F3F5"));

            // Style number, name and scope are offered only when the import has no fixed target
            // product. They are also disabled unless the plan allows regrouping this style.
            if (targetProduct == null)
            {
                editor.AddTextField("款号", style.StyleNo, 100, editor.SetStyleNo, "SupplierImportStyleCode").IsEnabled = editable && SupplierImportPlan.CanRegroup(style);
                editor.AddTextField("商品名称（可留空）", style.Name, 200, editor.SetName, "SupplierImportProductName").IsEnabled = editable && SupplierImportPlan.CanRegroup(style);
                // LOWER maps to index 1 and FULL_BODY to index 2. Any other value, including
                // empty, shows as upper garment (0).
                var scope = new ComboBox
                {
                    Name = "SupplierImportTargetScope",
                    ItemsSource = new[] { "上装", "下装", "套装" },
                    SelectedIndex = style.TargetScope switch { "LOWER" => 1, "FULL_BODY" => 2, _ => 0 },
                    IsEnabled = editable && SupplierImportPlan.CanRegroup(style)
                };
                // The handler is subscribed after SelectedIndex is set, so the initial selection
                // is not written back.
                view.BindSupplierScopePicker(scope, style, plan, targetProduct, editor.CanEdit);
                attributes.Children.Add(MainWindow.Column(new Control[] { MainWindow.Text("商品大类", 12, "#CCD1DF"), scope }));
            }

            editor.AddTextField("品类", style.Category, 80, editor.SetCategory, null);
            editor.AddTextField("成分原文", style.Composition, 2000, editor.SetComposition, null);
            if (style.DocumentSource.Length > 0)
                attributes.Children.Add(MainWindow.Text($"商品表来源：{style.DocumentSource}", 11, "#ADB4C7"));

            // A picker appears only when more than one selected size-chart image exists. The ids
            // array passed below lines up by position with the displayed file names. FindIndex
            // gives -1 when no chart matches, so the picker starts with no selection.
            var charts = style.Images.Where(i => i.Selected && i.Kind == "SIZE_CHART").ToArray();
            if (charts.Length > 1)
            {
                var chart = new ComboBox
                {
                    Name = "SupplierImportSizeChart",
                    ItemsSource = charts.Select(i => System.IO.Path.GetFileName(i.Path)).ToArray(),
                    SelectedIndex = Array.FindIndex(charts, editor.IsSizeChart),
                    IsEnabled = editable
                };
                view.BindSupplierSizeChartPicker(chart, charts.Select(i => i.Id).ToArray(), style, plan, targetProduct, editor.CanEdit);
                attributes.Children.Add(MainWindow.Column(new Control[] { MainWindow.Text("详情页使用的尺码表", 12, "#CCD1DF"), chart }));
            }

            editor.AddChoice("宽松程度", style.Fit, new[] { "待确认", "紧身", "修身", "合体", "宽松", "廓形" }, editor.SetFit);
            editor.AddChoice("衣长 / 裤长", style.Length, new[] { "待确认", "短款", "常规", "中长", "长款" }, editor.SetLength);
            editor.AddTextField("关键特征", style.Features, 1000, editor.SetFeatures, null);
            editor.AddTextField("尺码、成分与识别依据", style.Summary, 1500, editor.SetSummary, null);

            if (targetProduct == null && SupplierImportPlan.CanRegroup(style))
            {
                // Each item carries its destination style in Tag, and the list holds only styles
                // the editor accepts as regroup targets.
                var destination = new ComboBox
                {
                    Name = "SupplierImportMoveTarget",
                    ItemsSource = plan.Styles.Where(editor.CanRegroupInto).Select(x => new ComboBoxItem { Content = x.StyleNo, Tag = x }).ToArray(),
                    IsEnabled = editable
                };
                // These actions share the destination picker, the editor and, once assigned, the
                // split-name box between the move and split buttons.
                var regroup = new StyleRegroupActions { destination = destination, editor = editor };
                var move = view.owner.Button("移动勾选图片", regroup.MoveSelectedImages);
                move.Name = "SupplierImportMove";
                move.IsEnabled = editable;
                var splitName = new TextBox { Name = "SupplierImportSplitName", MaxLength = 100, Watermark = "新款号", IsEnabled = editable };
                regroup.splitName = splitName;
                var split = view.owner.Button("将勾选图片拆为新款", regroup.SplitSelectedImages);
                split.Name = "SupplierImportSplit";
                split.IsEnabled = editable;
                attributes.Children.Add(MainWindow.Column(new Control[] { MainWindow.Text("整理款式", 13, "#F2F3F5"), destination, move, splitName, split }));
            }

            // batchEditor is one control reused across renders. It must be re-added because
            // attributes was cleared above.
            UpdateBatchCount();
            attributes.Children.Add(batchEditor);

            // Only the current page's slice is shown. For example, page 1 shows images 16 through
            // 31.
            foreach (var image in style.Images.Skip(page * 16).Take(16))
            {
                // Images already uploaded or carrying an error are read-only even when the style
                // is editable.
                var imageEditable = editable && image.UploadedId.Length == 0 && image.Error.Length == 0;
                var card = new StackPanel { Tag = image, Width = 165, Spacing = 4, Margin = new Thickness(4) };
                card.Children.Add(MainWindow.Text(System.IO.Path.GetFileName(image.Path), 11, "#F2F3F5"));

                // Batch picks show only while the batch editor is expanded, keep their state from
                // batchSelected, and are enabled only for files that pass the image check.
                var batchPick = new CheckBox
                {
                    Name = $"SupplierBatchPick-{image.Id}",
                    IsVisible = batchEditor.IsExpanded,
                    Content = "批量设置此文件",
                    IsChecked = batchSelected.Contains(image),
                    IsEnabled = imageEditable && SupplierImportPolicy.IsImage(image.Path)
                };
                card.Children.Add(batchPick);

                var preview = new Image { Width = 155, Height = 210, Stretch = Stretch.Uniform };
                card.Children.Add(preview);

                var check = new CheckBox { Content = "导入此文件", IsChecked = image.Selected, IsEnabled = imageEditable };
                card.Children.Add(check);

                var storageLabel = MainWindow.Text(SupplierImportPolicy.Label(image), 11, "#ADB4C7");
                card.Children.Add(storageLabel);

                // CLOUD maps to index 1 and LOCAL to index 2. Any other disposition shows as the
                // default choice (0).
                var storage = new ComboBox
                {
                    Name = "SupplierImageStorage",
                    ItemsSource = new[] { "按资料用途判断", "明确作为原始资料上传", "仅保留本地" },
                    SelectedIndex = image.StorageDisposition switch { "CLOUD" => 1, "LOCAL" => 2, _ => 0 },
                    IsEnabled = imageEditable
                };
                card.Children.Add(storage);

                // Codes line up by index with the labels below. An unknown Kind yields -1, meaning
                // no selection. The array is also handed to the row controls so a chosen index can
                // be mapped back to its code.
                var kinds = new[] { "PRODUCT_SOURCE", "COLOR_COLLECTION", "DETAIL", "DETAIL_COLLECTION", "SIZE_CHART", "COMPOSITION_LABEL", "WORN", "LOOK_BOARD", "OTHER", "FOREIGN" };
                var kind = new ComboBox
                {
                    ItemsSource = new[] { "单色图", "颜色合集", "细节图", "细节合集", "尺码表", "成分图", "上身图", "搭配图", "待确认", "无关图片" },
                    SelectedIndex = Array.IndexOf(kinds, image.Kind),
                    IsEnabled = imageEditable
                };
                card.Children.Add(kind);

                // Inside the loop, view names this picker and not the view field used elsewhere in
                // the method. FRONT, BACK and MULTI map to 0 to 2, and anything else to "待确认" (3).
                var view = new ComboBox
                {
                    ItemsSource = new[] { "正面", "背面", "合集 / 多图", "待确认" },
                    SelectedIndex = image.View switch { "FRONT" => 0, "BACK" => 1, "MULTI" => 2, _ => 3 },
                    IsEnabled = imageEditable
                };
                card.Children.Add(view);

                var color = new TextBox { Text = image.Color, Watermark = "颜色；合集用 / 分隔", MaxLength = 200, IsEnabled = imageEditable };
                card.Children.Add(color);

                // A review hint is shown only for selected images. A null ReviewError shows as an
                // empty line.
                var hint = MainWindow.Text(image.Selected ? SupplierImportPlan.ReviewError(image) ?? "" : "", 11, "#F0A894");
                card.Children.Add(hint);

                var description = MainWindow.Text(image.Description, 11, "#ADB4C7");
                card.Children.Add(description);

                // Handlers are attached only after every control has its initial value, so
                // building the card writes nothing back.
                var row = new ImageRowState { image = image, editor = editor };
                var controls = new ImageRowControls { batchPick = batchPick, hint = hint, storageLabel = storageLabel, check = check, storage = storage, kind = kind, kinds = kinds, view = view, color = color, description = description, preview = preview, row = row };
                batchPick.IsCheckedChanged += controls.OnBatchPickChanged;
                check.IsCheckedChanged += controls.OnCheckChanged;
                storage.SelectionChanged += controls.OnStorageChanged;
                kind.SelectionChanged += controls.OnKindChanged;
                view.SelectionChanged += controls.OnViewChanged;
                color.PropertyChanged += controls.OnColorChanged;
                // The preview is created without a source. OnAttached runs once the card enters
                // the visual tree.
                preview.AttachedToVisualTree += controls.OnAttached;
                preview.DoubleTapped += row.OnPreviewTapped;
                gallery.Children.Add(card);
            }
        }

        public void StylesSelectionChanged(object? _, SelectionChangedEventArgs __)
        {
            // RenderStyles repopulates the list while renderingStyles is set. Skipping here keeps
            // that from resetting the selection and recursing into Render. The list itself is
            // not rebuilt inside its own selection event: only the chosen style's page is shown.
            if (renderingStyles) return;
            // A missing item or tag leaves selected null, and RenderSelected then shows empty
            // panels. The gallery always restarts at the first page.
            selected = (styles.SelectedItem as ListBoxItem)?.Tag as SupplierImportStyle;
            page = 0;
            RenderSelected();
        }

        internal bool MatchesSearch(SupplierImportStyle style)
        {
            // A null or whitespace-only query matches every style. Otherwise a style matches on
            // its number, name, category, product id or any of its images.
            var query = search.Text?.Trim() ?? "";
            if (query.Length == 0) return true;
            var filter = new SearchFilter { query = query };
            return filter.Matches(style.StyleNo) || filter.Matches(style.Name) || filter.Matches(style.Category) || filter.Matches(style.ProductId)
                || style.Images.Any(filter.MatchesImage);
        }

        public void ValuesChanged(object? _, Avalonia.AvaloniaPropertyChangedEventArgs args)
        {
            // Only Text changes trigger a refresh, and the full refresh returns to the first page.
            if (args.Property != TextBox.TextProperty || closed || !view.Active) return;
            page = 0;
            Render();
        }

        public void SupplierTextChanged(object? _, TextChangedEventArgs __)
        {
            // While RefreshCompletionState keeps this box disabled, typing is not saved. Otherwise
            // the trimmed text is persisted on every change.
            if (closed || !view.Active || previewToken.IsCancellationRequested || !supplier.IsEnabled) return;
            plan.Supplier = supplier.Text.Trim();
            view.PersistSupplierPlan(plan, targetProduct);
        }

        public void PrefixTextChanged(object? _, TextChangedEventArgs __)
        {
            if (closed || !view.Active || previewToken.IsCancellationRequested || !prefix.IsEnabled) return;
            plan.Prefix = prefix.Text.Trim();
            view.PersistSupplierPlan(plan, targetProduct);
        }

        internal void RefreshCompletionState()
        {
            var running = view.supplierActivity?.Running==true;
            // Blocking means an activity is running, or some selected image is either not uploaded
            // yet or has an error.
            var blocking = running || plan.Styles.Any(s => s.Images.Any(i => i.Selected && (i.UploadedId.Length==0 || !string.IsNullOrWhiteSpace(i.Error))));
            supplier.IsEnabled = prefix.IsEnabled = newGroup.IsEnabled = !blocking;
            // The group picker also stays locked whenever a target product is fixed.
            groupPicker.IsEnabled = !blocking && targetProduct == null;
            styles.IsEnabled = gallery.IsEnabled = attributes.IsEnabled = !running;
            // Stop is offered only while running and before cancellation has been requested.
            stop.IsEnabled = running && view.supplierActivity?.Cancellation.IsCancellationRequested != true;
            stop.IsVisible = running;
            // Analysis needs at least one selected image that is not uploaded and has no error.
            // For example, one fresh selected image is enough, while a plan holding only errored
            // images leaves it disabled.
            analyze.IsEnabled = !running && plan.Styles.Any(s => s.Images.Any(i => i.Selected && i.UploadedId.Length == 0 && string.IsNullOrWhiteSpace(i.Error)));
            confirm.IsEnabled = !running && plan.Styles.Any(s => s.Images.Any(i => i.Selected && (i.UploadedId.Length==0 || !string.IsNullOrWhiteSpace(i.Error))));
        }

        /// <summary>
        /// The timer reads Status only while running, then recomputes every enable state so buttons
        /// follow the activity.
        /// </summary>
        public void ProgressTick(object? _, EventArgs __)
        {
            if (closed || !view.Active) return;
            var running = view.supplierActivity?.Running == true;
            phaseProgress.IsVisible = running; phaseText.IsVisible = running;
            batchEditor.IsEnabled = !running;
            if (running) phaseText.Text = view.supplierActivity!.Status;
            RefreshCompletionState();
        }

        public void Closed(object? _, EventArgs __)
        {
            // Setting closed first makes every other handler return early from now on.
            closed = true;
            progressTimer.Stop();
            view.dialogs.Remove(view.supplierWindow);
            // The dialog's lifetime token is cancelled below, but the supplier activity is not.
            // The status text therefore tells whether work continues in the background.
            if (view.Active) view.status.Text = view.supplierActivity?.Running == true ? $"{view.supplierActivity.Status} · 后台运行中，可重新打开供应商后台任务。" : "供应商导入草稿已保存，可继续核对或导入。";
            view.supplierDialogLifetime?.Cancel(); view.supplierDialogLifetime?.Dispose(); view.supplierDialogLifetime = null;
            view.supplierWindow = null;
            // Releases the bitmaps of the last rendered gallery, because no further render will
            // dispose them.
            foreach (var bitmap in view.supplierBitmaps) bitmap.Dispose(); view.supplierBitmaps.Clear();
        }
      }
    }
}
