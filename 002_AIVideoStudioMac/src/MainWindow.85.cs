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
        private void Render()
        {
            // A cancelled preview token means the view is shutting down, so nothing is rebuilt.
            if (closed || !Active || previewToken.IsCancellationRequested) return;
            // The render version moves forward on every pass and goes to LoadPreview, so a preview
            // that finishes loading after a newer render can be recognised as belonging to an
            // outdated gallery.
            var rendered = ++renderVersion;
            RenderStyles();
            gallery.Children.Clear();
            // Bitmaps are disposed only after the gallery is cleared, so no card still on screen
            // keeps showing a disposed bitmap.
            foreach (var bitmap in supplierBitmaps) bitmap.Dispose();
            supplierBitmaps.Clear();
            attributes.Children.Clear();
            reviewWarnings.Text = selected == null ? "" : string.Join("\n", selected.Warnings);
            if (selected == null) return;

            var style = selected;
            // This is ceiling division by the page size of 16. For example, 17 images give 2 pages
            // and 16 give 1. An empty style still gets one page, so the "1 / 1" label and the
            // clamp below stay valid.
            var pages = Math.Max(1, (style.Images.Count + 15) / 16);
            // The page may be out of range after images were moved or split away, so it is pulled
            // back into the valid range.
            page = Math.Clamp(page, 0, pages - 1);
            pageText.Text = $"{page + 1} / {pages} 页";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < pages;
            // Editing is blocked for completed styles and while a background activity is running.
            var editable = !style.Completed && supplierActivity?.Running != true;

            attributes.Children.Add(MainWindow.Text(style.ProductId.Length > 0
                ? $"补充到：{style.StyleNo}"
                : style.LegacyImportRequest.HasValue ? "旧导入待核对 · 沿用原确认请求" : "新建商品 · 不匹配历史商品", 13, "#F2F3F5"));

            if (targetProduct == null)
            {
                // The returned control's IsEnabled is overwritten, so style code and name also
                // require that the style can be regrouped.
                AddStyleField(style, editable, "款号", style.StyleNo, 100, value => ApplyStyleNo(style, value), "SupplierImportStyleCode").IsEnabled = editable && SupplierImportPlan.CanRegroup(style);
                AddStyleField(style, editable, "商品名称（可留空）", style.Name, 200, value => ApplyProductName(style, value), "SupplierImportProductName").IsEnabled = editable && SupplierImportPlan.CanRegroup(style);
                var scope = new ComboBox
                {
                    Name = "SupplierImportTargetScope",
                    ItemsSource = new[] { "上装", "下装", "套装" },
                    SelectedIndex = style.TargetScope switch { "LOWER" => 1, "FULL_BODY" => 2, _ => 0 },
                    IsEnabled = editable && SupplierImportPlan.CanRegroup(style)
                };
                // The handler is subscribed after SelectedIndex is set, so the initial selection
                // does not call ApplyTargetScope.
                scope.SelectionChanged += (_, _) => ApplyTargetScope(style, scope);
                attributes.Children.Add(MainWindow.Column(new Control[] { MainWindow.Text("商品大类", 12, "#CCD1DF"), scope }));
            }

            AddStyleField(style, editable, "品类", style.Category, 80, value => ApplyCategory(style, value), null);
            AddStyleField(style, editable, "成分原文", style.Composition, 2000, value => ApplyComposition(style, value), null);
            if (style.DocumentSource.Length > 0)
                attributes.Children.Add(MainWindow.Text($"商品表来源：{style.DocumentSource}", 11, "#ADB4C7"));

            var charts = style.Images.Where(i => i.Selected && i.Kind == "SIZE_CHART").ToArray();
            if (charts.Length > 1)
            {
                var chart = new ComboBox
                {
                    Name = "SupplierImportSizeChart",
                    ItemsSource = charts.Select(i => System.IO.Path.GetFileName(i.Path)).ToArray(),
                    SelectedIndex = Array.FindIndex(charts, i => IsDetailSizeChart(style, i)),
                    IsEnabled = editable
                };
                // As above, subscribing after construction keeps the initial index from being
                // applied as a user edit.
                chart.SelectionChanged += (_, _) => ApplySizeChart(style, charts, chart);
                attributes.Children.Add(MainWindow.Column(new Control[] { MainWindow.Text("详情页使用的尺码表", 12, "#CCD1DF"), chart }));
            }

            AddStyleChoice(style, editable, "宽松程度", style.Fit, new[] { "待确认", "紧身", "修身", "合体", "宽松", "廓形" }, value => ApplyFit(style, value));
            AddStyleChoice(style, editable, "衣长 / 裤长", style.Length, new[] { "待确认", "短款", "常规", "中长", "长款" }, value => ApplyLength(style, value));
            AddStyleField(style, editable, "关键特征", style.Features, 1000, value => ApplyFeatures(style, value), null);
            AddStyleField(style, editable, "尺码、成分与识别依据", style.Summary, 1500, value => ApplySummary(style, value), null);

            if (targetProduct == null && SupplierImportPlan.CanRegroup(style))
            {
                var destination = new ComboBox
                {
                    Name = "SupplierImportMoveTarget",
                    ItemsSource = plan.Styles.Where(other => IsMoveTarget(style, other)).Select(x => new ComboBoxItem { Content = x.StyleNo, Tag = x }).ToArray(),
                    IsEnabled = editable
                };
                var move = owner.Button("移动勾选图片", () => MoveCheckedImages(style, destination));
                move.Name = "SupplierImportMove";
                move.IsEnabled = editable;
                var splitName = new TextBox { Name = "SupplierImportSplitName", MaxLength = 100, Watermark = "新款号", IsEnabled = editable };
                var split = owner.Button("将勾选图片拆为新款", () => SplitCheckedImages(style, splitName));
                split.Name = "SupplierImportSplit";
                split.IsEnabled = editable;
                attributes.Children.Add(MainWindow.Column(new Control[] { MainWindow.Text("整理款式", 13, "#F2F3F5"), destination, move, splitName, split }));
            }

            RefreshBatchEditor();
            attributes.Children.Add(batchEditor);

            foreach (var image in style.Images.Skip(page * 16).Take(16))
            {
                // Images that are already uploaded or carry an error stay read-only, even while
                // the style itself is editable.
                var imageEditable = editable && image.UploadedId.Length == 0 && image.Error.Length == 0;
                var card = new StackPanel { Tag = image, Width = 165, Spacing = 4, Margin = new Thickness(4) };
                card.Children.Add(MainWindow.Text(System.IO.Path.GetFileName(image.Path), 11, "#F2F3F5"));

                var batchPick = new CheckBox
                {
                    Name = $"SupplierBatchPick-{image.Id}",
                    IsVisible = batchEditor.IsExpanded,
                    Content = "批量设置此文件",
                    IsChecked = batchSelected.Contains(image),
                    IsEnabled = imageEditable && SupplierImportPolicy.IsImage(image.Path)
                };
                batchPick.IsCheckedChanged += (_, _) => BatchPickChanged(image, batchPick);
                card.Children.Add(batchPick);

                var preview = new Image { Width = 155, Height = 210, Stretch = Stretch.Uniform };
                card.Children.Add(preview);

                var check = new CheckBox { Content = "导入此文件", IsChecked = image.Selected, IsEnabled = imageEditable };
                card.Children.Add(check);

                var storageLabel = MainWindow.Text(SupplierImportPolicy.Label(image), 11, "#ADB4C7");
                card.Children.Add(storageLabel);

                var storage = new ComboBox
                {
                    Name = "SupplierImageStorage",
                    ItemsSource = new[] { "按资料用途判断", "明确作为原始资料上传", "仅保留本地" },
                    SelectedIndex = image.StorageDisposition switch { "CLOUD" => 1, "LOCAL" => 2, _ => 0 },
                    IsEnabled = imageEditable
                };
                card.Children.Add(storage);

                var kinds = new[] { "PRODUCT_SOURCE", "COLOR_COLLECTION", "DETAIL", "DETAIL_COLLECTION", "SIZE_CHART", "COMPOSITION_LABEL", "WORN", "LOOK_BOARD", "OTHER", "FOREIGN" };
                var kind = new ComboBox
                {
                    ItemsSource = new[] { "单色图", "颜色合集", "细节图", "细节合集", "尺码表", "成分图", "上身图", "搭配图", "待确认", "无关图片" },
                    SelectedIndex = Array.IndexOf(kinds, image.Kind),
                    IsEnabled = imageEditable
                };
                card.Children.Add(kind);

                var view = new ComboBox
                {
                    ItemsSource = new[] { "正面", "背面", "合集 / 多图", "待确认" },
                    SelectedIndex = image.View switch { "FRONT" => 0, "BACK" => 1, "MULTI" => 2, _ => 3 },
                    IsEnabled = imageEditable
                };
                card.Children.Add(view);

                var color = new TextBox { Text = image.Color, Watermark = "颜色；合集用 / 分隔", MaxLength = 200, IsEnabled = imageEditable };
                card.Children.Add(color);

                var hint = MainWindow.Text(image.Selected ? SupplierImportPlan.ReviewError(image) ?? "" : "", 11, "#F0A894");
                card.Children.Add(hint);

                var description = MainWindow.Text(image.Description, 11, "#ADB4C7");
                card.Children.Add(description);

                // Handlers are attached only after each control has its initial value, so building
                // the card does not fire change events that would write back to the image.
                check.IsCheckedChanged += (_, _) => ImageCheckChanged(image, check, hint);
                storage.SelectionChanged += (_, _) => ImageStorageChanged(image, storage, storageLabel);
                kind.SelectionChanged += (_, _) => ImageKindChanged(image, kind, kinds);
                view.SelectionChanged += (_, _) => ImageViewChanged(image, view);
                color.PropertyChanged += (_, args) => ImageColorChanged(image, color, args);
                // Previews load only when the card enters the visual tree, so cards on other pages
                // never decode their images.
                preview.AttachedToVisualTree += (_, _) => LoadPreview(image, preview, rendered);
                preview.DoubleTapped += (_, _) => OpenImagePreview(image);
                gallery.Children.Add(card);
            }
        }

        public void StylesSelectionChanged(object? _, SelectionChangedEventArgs __)
        {
            // RenderStyles repopulates the list while renderingStyles is set. Skipping here keeps
            // that from resetting the selection and recursing into Render.
            if (renderingStyles) return;
            selected = (styles.SelectedItem as ListBoxItem)?.Tag as SupplierImportStyle;
            page = 0;
            Render();
        }

        private bool MatchesSearch(SupplierImportStyle style)
        {
            var query = search.Text?.Trim() ?? "";
            if (query.Length == 0) return true;
            return SearchMatches(query, style.StyleNo) || SearchMatches(query, style.Name) || SearchMatches(query, style.Category) || SearchMatches(query, style.ProductId)
                || style.Images.Any(image => ImageMatchesSearch(query, image));
        }

        public void ValuesChanged(object? _, Avalonia.AvaloniaPropertyChangedEventArgs args)
        {
            // Only text changes re-render, and the search restarts on the first page.
            if (args.Property != TextBox.TextProperty || closed || !Active) return;
            page = 0;
            Render();
        }

        public void SupplierTextChanged(object? _, TextChangedEventArgs __)
        {
            // A disabled supplier box means the plan is blocked by pending or failed images, or by
            // a running activity. Text changes at that point are not persisted.
            if (closed || !Active || previewToken.IsCancellationRequested || !supplier.IsEnabled) return;
            plan.Supplier = supplier.Text.Trim();
            PersistSupplierPlan(plan, targetProduct);
        }

        public void PrefixTextChanged(object? _, TextChangedEventArgs __)
        {
            // The same guard applies to the prefix, so it cannot change while images are blocking.
            if (closed || !Active || previewToken.IsCancellationRequested || !prefix.IsEnabled) return;
            plan.Prefix = prefix.Text.Trim();
            PersistSupplierPlan(plan, targetProduct);
        }

        private void RefreshCompletionState()
        {
            var running = supplierActivity?.Running==true;
            // A selected image blocks supplier, prefix and group edits until it is uploaded
            // without an error.
            var blocking = running || plan.Styles.Any(s => s.Images.Any(i => i.Selected && (i.UploadedId.Length==0 || !string.IsNullOrWhiteSpace(i.Error))));
            supplier.IsEnabled = prefix.IsEnabled = newGroup.IsEnabled = !blocking;
            groupPicker.IsEnabled = !blocking && targetProduct == null;
            styles.IsEnabled = gallery.IsEnabled = attributes.IsEnabled = !running;
            // Once cancellation has been requested, Stop stays disabled for the rest of the run
            // and remains visible until it ends.
            stop.IsEnabled = running && supplierActivity?.Cancellation.IsCancellationRequested != true;
            stop.IsVisible = running;
            // Analysis is offered only for selected images that have neither been uploaded nor
            // failed.
            analyze.IsEnabled = !running && plan.Styles.Any(s => s.Images.Any(i => i.Selected && i.UploadedId.Length == 0 && string.IsNullOrWhiteSpace(i.Error)));
            confirm.IsEnabled = !running && plan.Styles.Any(s => s.Images.Any(i => i.Selected && (i.UploadedId.Length==0 || !string.IsNullOrWhiteSpace(i.Error))));
        }

        public void ProgressTick(object? _, EventArgs __)
        {
            if (closed || !Active) return;
            var running = supplierActivity?.Running == true;
            phaseProgress.IsVisible = running; phaseText.IsVisible = running;
            batchEditor.IsEnabled = !running;
            if (running) phaseText.Text = supplierActivity!.Status;
            RefreshCompletionState();
        }

        public void Closed(object? _, EventArgs __)
        {
            closed = true;
            progressTimer.Stop();
            dialogs.Remove(supplierWindow);
            if (Active) status.Text = supplierActivity?.Running == true ? $"{supplierActivity.Status} · 后台运行中，可重新打开供应商后台任务。" : "供应商导入草稿已保存，可继续核对或导入。";
            // The dialog lifetime is cancelled before it is disposed, so pending work sees
            // cancellation. Clearing the field prevents a second dispose.
            supplierDialogLifetime?.Cancel(); supplierDialogLifetime?.Dispose(); supplierDialogLifetime = null;
            supplierWindow = null;
            // The window is closing, so preview bitmaps are released here because Render will not
            // run again.
            foreach (var bitmap in supplierBitmaps) bitmap.Dispose(); supplierBitmaps.Clear();
        }
    }
}
