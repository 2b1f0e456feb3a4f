/*
 * Provides the style library's batch-apply configuration dialog, the polling that keeps batch
 * progress labels current, and helpers that format batch data. ConfigureBatch builds its controls
 * once and shows them in a fresh form on each pass of a loop. Choosing a model closes the form,
 * opens the model picker, then shows the form again with the choice kept. StartBatchTracking
 * drives a timer whose ticks call RefreshBatchProgress, which stores merged snapshots in
 * batchSnapshots. RenderBatchProgress then turns those snapshots into card labels and the records
 * button text and tooltip, reading the same shared state.
 */
using System.Text.Json;
using AIVideoStudio.Core.Services;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Returns the chosen group, duplicate policy, gender and optional model, or null if the
        /// user cancels or the operation stops being current. When reportGroup is given, the group
        /// is fixed to the report's group.
        /// </summary>
        private async Task<BatchConfiguration?> ConfigureBatch(
            BatchOperation operation,
            StyleLibraryStyle style,
            IReadOnlyList<JsonElement> groups,
            string? reportGroup = null)
        {
            // Items follow the order of groups, so SelectedIndex can index groups directly when
            // the result is built.
            var group = new ComboBox { Name = "StyleBatchGroup", ItemsSource = groups.Select(g => BatchText(g, "name")).ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            if (reportGroup is not null)
            {
                // The report's group is matched by output_group_id with an exact ordinal
                // comparison; a missing match aborts rather than applying the report to another
                // group.
                var index = groups.ToList().FindIndex(g => string.Equals(BatchText(g, "output_group_id"), reportGroup, StringComparison.Ordinal));
                if (index < 0) throw new InvalidOperationException("报告对应的分组已不存在，请重新分析当前分组。");
                group.SelectedIndex = index;
                group.IsEnabled = false;
            }
            var policy = new ComboBox { Name = "StyleBatchPolicy", ItemsSource = new[] { "跳过已生成", "再生成一张，保留原图" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            var gender = new ComboBox { Name = "StyleBatchGender", ItemsSource = new[] { "女装", "男装" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            // These three locals hold the model selection across loop passes, because each pass
            // shows a new form.
            LibraryModel? model = null;
            string? portraitPath = null;
            Bitmap? portrait = null;
            var image = new Image { Name = "StyleBatchModelImage", Width = 48, Height = 48, Stretch = Stretch.UniformToFill, IsVisible = false };
            var portraitViewport = new Border { Name = "StyleBatchModelViewport", Width = 48, Height = 48, Child = image, IsVisible = false };
            // The click action is a no-op because each pass attaches its own handler that closes
            // the form.
            var pick = B("从模特库选择头像", "StyleBatchModelPick", () => Task.CompletedTask);
            pick.HorizontalAlignment = HorizontalAlignment.Stretch;
            pick.HorizontalContentAlignment = HorizontalAlignment.Left;
            var modelName = T("从模特库选择头像", 14);
            modelName.VerticalAlignment = VerticalAlignment.Center;
            pick.Content = modelName;
            var portraitRow = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10 };
            portraitRow.Children.Add(portraitViewport);
            Grid.SetColumn(pick, 1);
            portraitRow.Children.Add(pick);
            // The preview opens the picked portrait path.
            owner.AttachImagePreview(portraitViewport, () => [new(modelName.Text ?? "模特头像", _ => Task.FromResult(portraitPath ?? ""))], () => model is not null, null);
            var clear = B("取消指定", "StyleBatchModelClear", () => Task.CompletedTask);
            clear.IsVisible = false;
            var groupLabel = T("选择商品分组", 14);
            var genderLabel = T("搭配性别", 14);
            var policyLabel = T("已有该风格搭配图的商品", 14);
            AutomationProperties.SetLabeledBy(group, groupLabel);
            AutomationProperties.SetLabeledBy(gender, genderLabel);
            AutomationProperties.SetLabeledBy(policy, policyLabel);
            // The panel is built once and moved into each new form, so selections made before
            // picking a model survive the reopen.
            var controls = Col(T(style.Name, 18), groupLabel, group, genderLabel, gender, T("指定模特头像（可选）", 14), portraitRow, clear,
                T("整批使用同一模特；选定后性别跟随模特。未指定时自动匹配模特库人物。", 12),
                policyLabel, policy,
                T("下一步勾选商品并确认费用。使用整组风格参考和当前搭配品设置，不重新分析风格。", 12));
            if (reportGroup is not null)
                controls.Children.Add(T("仅应用报告中符合筛选条件的已完成颜色。每个勾选颜色生成1张，¥0.50/色；下一步查看对应颜色正面图并确认最终费用。", 12));
            // Clearing drops the model and its thumbnail and re-enables the gender choice, which a
            // picked model had locked.
            clear.Click += (_, _) =>
            {
                model = null; portraitPath = null; modelName.Text = "从模特库选择头像";
                image.Source = null; portrait?.Dispose(); portrait = null; image.IsVisible = false; portraitViewport.IsVisible = false; clear.IsVisible = false; gender.IsEnabled = true;
            };
            try
            {
                // Each pass shows the form once. Confirm returns a result, picking a model loops
                // back after the picker, and any other close returns null.
                while (operation.Current)
                {
                    var picking = false;
                    var proceed = false;
                    var form = new OwnedForm(this, reportGroup is null ? "批量应用风格" : "应用筛选结果", "StyleLibraryBatchConfiguration", operation.Token);
                    try
                    {
                        form.Form.Children.Add(controls);
                        EventHandler<Avalonia.Interactivity.RoutedEventArgs> pickModel = (_, _) =>
                        {
                            picking = true;
                            form.Window.Close();
                        };
                        // The handler is added per pass and removed in the finally block, so
                        // repeated passes never stack close handlers on the shared button.
                        pick.Click += pickModel;
                        Button confirm = B("选择商品颜色", "StyleBatchConfigurationNext", () =>
                        {
                            proceed = true;
                            return Task.CompletedTask;
                        });
                        confirm.Classes.Add("primary");
                        try
                        {
                            await form.Show(new StackPanel(), confirm, null, "取消");
                        }
                        finally { pick.Click -= pickModel; form.Form.Children.Remove(controls); }
                    }
                    finally { form.Dispose(); }
                    // The operation is checked again after the await, so a superseded operation
                    // does not go on to return or open the picker.
                    operation.Check();
                    if (proceed)
                    {
                        var groupId = BatchText(groups[group.SelectedIndex], "group_id");
                        // Index 1 is the option that generates another image and keeps the
                        // original; any other index maps to SKIP.
                        var duplicatePolicy = policy.SelectedIndex == 1 ? "REGENERATE" : "SKIP";
                        // A picked model's gender takes priority over the combo box; otherwise
                        // index 1 gives MALE and anything else gives FEMALE.
                        var garmentGender = model?.Gender ?? (gender.SelectedIndex == 1 ? "MALE" : "FEMALE");
                        return new BatchConfiguration(
                            groupId,
                            duplicatePolicy,
                            garmentGender,
                            model is null ? null : new CloudGarmentClient.BoardModelReference(
                                model.ModelId,
                                model.Sha256),
                            model);
                    }
                    // Neither flag set means the form was cancelled or closed some other way.
                    if (!picking) return null;
                    var chosen = await owner.PickLibraryModelAsync(operation.Token, false, false);
                    operation.Check();
                    if (chosen is { } choice)
                    {
                        // The thumbnail is decoded off the UI thread, and the operation token is
                        // passed to Task.Run.
                        var preview = await Task.Run(() => LoadThumbnailBitmap(choice.Item2), operation.Token);
                        // A bitmap loaded for an operation that is no longer current is disposed
                        // before the check, so it is not left undisposed.
                        if (!operation.Current) { preview.Dispose(); operation.Check(); }
                        // The image is cleared before the previous bitmap is disposed, so the
                        // control never holds a disposed bitmap.
                        image.Source = null; portrait?.Dispose(); portrait = preview; model = choice.Item1; portraitPath = choice.Item2;
                        image.Source = portrait; portraitViewport.IsVisible = image.IsVisible = clear.IsVisible = true; modelName.Text = model.Name;
                        // The combo box is set to match the model and then locked, because with a
                        // model chosen its gender decides the batch.
                        gender.SelectedIndex = model.Gender == "MALE" ? 1 : 0;
                        gender.IsEnabled = false;
                    }
                }
                return null;
            }
            finally
            {
                // The last portrait is disposed on every exit path, including return, cancellation
                // and exceptions.
                image.Source = null;
                portrait?.Dispose();
            }
        }

        private void StartBatchTracking()
        {
            // The flag makes sure the tick handler is attached only once, no matter how many times
            // tracking is started.
            if (!batchTrackingStarted)
            {
                batchTrackingStarted = true;
                batchTracking.Tick += async (_, _) => await RefreshBatchProgress();
            }
            batchTracking.Start();
            RefreshBatchProgress();
        }

        private Task RefreshBatchProgress() => Run(async () =>
        {
            // Skips the refresh while a read is in flight, a dialog is open or a batch operation
            // is running, so polling does not overlap those.
            if (batchReading || dialogs.Count > 0 || batchOperation is not null) return;
            batchReading = true;
            // The version is captured before the network call. If it changes during the call, the
            // fetched data is dropped and the timer keeps running so a later tick retries.
            var version = batchProgressVersion;
            try
            {
                var cloudSnapshots = await client.BatchesAsync(lifetime.Token);
                Check();
                if (version != batchProgressVersion) { batchTracking.Start(); return; }
                batchSnapshots = MergeClientBatches(cloudSnapshots).ToArray();
                RenderBatchProgress();
                // Polling continues only while some visible batch still has active items;
                // otherwise the timer stops until tracking is started again.
                if (batchSnapshots.Any(b => GroupStyleBatchProgress.From(b).Active > 0)) batchTracking.Start();
                else batchTracking.Stop();
            }
            catch (Exception) when (Owns())
            {
                // On failure the timer keeps running, and the existing snapshots are merged again
                // so client-side batches still show.
                batchTracking.Start();
                if (version == batchProgressVersion) { batchSnapshots = MergeClientBatches(batchSnapshots).ToArray(); RenderBatchProgress(); }
                if (version == batchProgressVersion && batchProgressButton is not null)
                    ToolTip.SetTip(batchProgressButton, "进度暂未更新，点击查看批量生成记录；已提交任务仍在后台继续。");
            }
            finally { batchReading = false; }
        }, null);

        private Button CreateBatchProgressButton(StyleLibraryStyle style)
        {
            batchProgressButton = B("批量生成记录", "StyleLibraryBatchRecords", () => Run(() => ShowBatchRecords(style),
                null));
            RenderBatchProgress();
            return batchProgressButton;
        }

        private void RenderBatchProgress()
        {
            // Each card label is named with a 23-character prefix followed by a style id; slicing
            // from 23 recovers the id for BatchStatus.
            foreach (var text in Root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Name?.StartsWith("StyleBatchCardProgress-", StringComparison.Ordinal) == true))
            {
                text.Text = BatchStatus(text.Name![23..]);
                text.IsVisible = !string.IsNullOrEmpty(text.Text);
            }
            var style = selected;
            if (style is null || batchProgressButton is null) return;
            var visible = GroupStyleBatchProgress.ForStyle(batchSnapshots, style.StyleId);
            var activeCount = visible.Sum(b => GroupStyleBatchProgress.From(b).Active);
            var failed = visible.Sum(b => GroupStyleBatchProgress.From(b).Failed);
            var unknown = visible.Sum(b => BatchNumber(b, "unknown"));
            // Priority is unconfirmed, then active, then failed, then completed; for example 1
            // unknown and 4 active shows only the unconfirmed count.
            var content = unknown > 0 ? $"批量生成记录 · 待确认 {unknown}" : activeCount > 0 ? $"批量生成中 · {activeCount} 张" : failed > 0 ? $"批量生成记录 · 失败 {failed}" :
                visible.Length == 0 ? "批量生成记录" : "批量生成记录 · 已完成";
            batchProgressButton.Content = content;
            AutomationProperties.SetName(batchProgressButton, content);
            var queued = visible.Sum(b => BatchNumber(b, "queued"));
            // The processing count is active minus queued minus unknown, floored at zero: 5
            // active, 2 queued and 0 unknown gives 3.
            var detail = $"共 {visible.Length} 个批次 · 完成 {visible.Sum(b => BatchNumber(b, "succeeded"))} · 排队 {queued} · 处理中 {Math.Max(0, activeCount - queued - unknown)} · 待确认 {unknown} · 失败 {failed}\n" +
                (unknown > 0 ? "已有结果待确认，请查询原任务，不要重复生成。" :
                activeCount > 0 ? "已接受的任务继续生成，可查看记录和结果。" :
                failed > 0 ? "查看记录后可选择失败项，确认费用再重试。" :
                "可随时打开记录查看各商品颜色的结果。");
            ToolTip.SetTip(batchProgressButton, visible.Length == 0 ? "查看批量任务进度和生成结果。" : detail);
        }

        /// <summary>
        /// Uses the same priority as the button; an empty string makes RenderBatchProgress hide the
        /// card label.
        /// </summary>
        private string BatchStatus(string style)
        {
            var batches = GroupStyleBatchProgress.ForStyle(batchSnapshots, style);
            var activeCount = batches.Sum(b => GroupStyleBatchProgress.From(b).Active);
            var failed = batches.Sum(b => GroupStyleBatchProgress.From(b).Failed);
            var unknown = batches.Sum(b => BatchNumber(b, "unknown"));
            return unknown > 0 ? $"批量待确认 {unknown} 张"
                : activeCount > 0 ? $"批量生成中 {activeCount} 张{(failed > 0 ? $" · 失败 {failed}" : "")}"
                : failed > 0 ? $"批量失败 {failed} 张 · 可重试"
                : "";
        }

        /// <summary>
        /// Keeps at most eight characters after the client- prefix, or of the whole id:
        /// client-abcdef1234 gives 本机 abcdef12, and 1234567890 gives 12345678.
        /// </summary>
        private static string ShortId(string id) => id.StartsWith("client-", StringComparison.Ordinal) ? $"本机 {id["client-".Length..][..Math.Min(8, id.Length - "client-".Length)]}" : id[..Math.Min(8, id.Length)];

        /// <summary>
        /// Derives the per-item price in cents from a preview and requires a fingerprint. For
        /// example, count 4 and cost 200 give 50. Count 3 and cost 100 throw, and a count of zero
        /// falls back to 50.
        /// </summary>
        private static int BatchUnit(JsonElement preview)
        {
            var count = BatchNumber(preview, "generate_count");
            var total = BatchNumber(preview, "cost_cent");
            if (count < 0 || total < 0 || (count > 0 && (total == 0 || total % count != 0))) throw new InvalidOperationException("当前报价不完整，请重新预览。");
            var unit = count > 0 ? total / count : 50;
            // If the preview also reports a unit price, it must be an int32 equal to the derived
            // unit, or the quote is rejected.
            if (preview.TryGetProperty("unit_price_cent", out var price) && (!price.TryGetInt32(out var reported) || reported != unit)) throw new InvalidOperationException("当前报价已变化，请重新查看费用。");
            if (string.IsNullOrWhiteSpace(BatchText(preview, "fingerprint"))) throw new InvalidOperationException("商品预览缺少确认标识，请重新预览。");
            return unit;
        }

        /// <summary>
        /// Returns an empty string for batches without a style; a gender other than MALE is shown
        /// as women's wear.
        /// </summary>
        private static string BatchPerson(JsonElement batch)
        {
            if (!batch.TryGetProperty("style", out var style)) return "";
            var model = style.TryGetProperty("model_reference", out var reference) ? BatchText(reference, "name") : "";
            var gender = "搭配性别：" + (BatchText(style, "gender") == "MALE" ? "男装" : "女装");
            return gender + " · 模特：" + (model.Length > 0 ? model : IsClientBatchId(BatchText(batch, "batch_id")) || batch.TryGetProperty("client_preview", out var preview) && preview.ValueKind == JsonValueKind.True ? "自动匹配" : "自动生成");
        }
    }
}
