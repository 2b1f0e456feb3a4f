/*
 * Retries failed client-side batch jobs in the style library view and keeps the analysis button
 * and detail layout current. A retry re-reads the original batch and picks its failed jobs that
 * never got a remote, submission or cloud task id. It then finds the original model and asks for a
 * fresh REGENERATE preview, which OverlayActiveClientColors adjusts for colors still in progress.
 * The preview is cut down to the failed selections and repriced before the user reviews it. The
 * chosen rows are resubmitted with each job's original attempt token, and ObserveClientBatch
 * watches that run in the background.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AIVideoStudio.App;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Linq;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
    private sealed partial class StyleLibraryView {
        /// <summary>
        /// Re-marks preview rows whose color already has a latest job for this style in READY,
        /// RUNNING or UNKNOWN state, then recounts the charge. Example: three GENERATE rows, one
        /// matched, unit 50 gives generate_count 2 and cost_cent 100.
        /// </summary>
        private JsonElement OverlayActiveClientColors(JsonElement preview, string styleId) {
            int unit = BatchUnit(preview);
            var active = ClientBoardBatchHistory.Latest(
                    owner.vm.Jobs.Select(item => item.Record), owner.vm.ClientBoardOwnerKey, null, ModelBaseUrl)
                .Where(job => job.ClientBoard.Batch.SourceStyleId == styleId &&
                              ClientBoardBatchHistory.State(job) is "READY" or "RUNNING" or "UNKNOWN").ToArray();
            // Edits a parsed copy, since a JsonElement is read-only; the result is serialized back
            // at the end.
            var copy = JsonNode.Parse(preview.GetRawText())!.AsObject();
            var rows = new JsonArray();
            var chargeable = 0;
            foreach (var row in preview.GetProperty("items").EnumerateArray()) {
                var next = JsonNode.Parse(row.GetRawText())!.AsObject();
                if (BatchText(row, "reason") == "GENERATE" &&
                    active.Any(job => ClientBoardBatchHistory.MatchesColor(
                        new ClientBoardBatchSelection(GroupStyleSelection.Id(row),
                            BatchText(row, "garment_id"), BatchText(row, "name"),
                            GroupStyleSelection.Color(row), Array.Empty<string>()), job))) {
                    next["reason"] = "IN_PROGRESS";
                    next["is_default_color"] = false;
                }
                // Counts from the edited node, so rows just switched to IN_PROGRESS are not
                // charged.
                if (next["reason"]?.GetValue<string>() == "GENERATE") ++chargeable;
                rows.Add(next);
            }
            copy["items"] = rows;
            copy["generate_count"] = chargeable;
            // checked makes an oversized total throw OverflowException instead of wrapping to a
            // wrong price.
            copy["cost_cent"] = checked(chargeable * unit);
            return JsonSerializer.SerializeToElement(copy);
        }
        /// <summary>
        /// Swallows the failure after logging it, and writes the status only while current() still
        /// says this view owns the detail, so a stale run cannot overwrite another style's status.
        /// </summary>
        private async Task ObserveClientBatch(Task<JobRecord[]> execution, Func<bool> current) {
            try { await execution; }
            catch (Exception ex) {
                Logger.Write($"客户端批量搭配：{ex.Message}");
                if (current()) status.Text = $"{ex.Message}；请查询原批次，勿重复提交。";
            }
        }
        private async Task RetryClientBatch(StyleLibraryStyle style, string id, string[] selected,
            BatchOperation operation) {
            // operation.Check() after each await stops the retry once the operation is no longer
            // current.
            operation.Check();
            var preview = await ReadClientBatch(id, false, operation.Token,
                () => operation.Current);
            operation.Check();
            var raw = BatchText(preview, "client_batch_id");
            // Keeps only failures that hold an attempt token and never reached any remote task, so
            // resubmitting cannot duplicate a task already created remotely.
            var failures = ClientBoardBatchHistory.Latest(
                    owner.vm.Jobs.Select(item => item.Record), owner.vm.ClientBoardOwnerKey,
                    raw, ModelBaseUrl)
                .Where(job => job.Status == JobStatus.Failed &&
                              !string.IsNullOrWhiteSpace(job.ClientBoard.AttemptToken) &&
                              string.IsNullOrWhiteSpace(job.RemoteTaskId) &&
                              string.IsNullOrWhiteSpace(job.ImageSubmissionTaskId) &&
                              string.IsNullOrWhiteSpace(job.ClientBoard.CloudTaskId))
                .ToArray();
            // With a selection given, the counts must match exactly; with null, any nonempty set
            // of failures is retried.
            if (failures.Length == 0 || selected != null && failures.Length != selected.Length)
                throw new InvalidOperationException("所选项不再是未提交出图的失败任务，请刷新原批次。");
            // Group, model and gender are taken from the first failure; the model check below
            // requires the rest to agree.
            var spec = failures[0].ClientBoard;
            var meta = spec.Batch;
            LibraryModel? model = null;
            var gender = spec.ModelGender ?? "FEMALE";
            var modelId = spec.ModelId;
            if (!string.IsNullOrWhiteSpace(modelId)) {
                // Looks the model up with ListAsync(true) first and calls ListAsync(false) only if
                // the id is still missing.
                var models = new CloudModelLibraryClient(owner.StyleLibraryHttpClient ?? Services.HttpClient, ModelBaseUrl,
                    Settings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "model-cache"));
                var page = await models.ListAsync(operation.Token, true); operation.Check();
                model = page.FirstOrDefault(item => item.ModelId == modelId);
                if (model == null) {
                    page = await models.ListAsync(operation.Token, false); operation.Check();
                    model = page.FirstOrDefault(item => item.ModelId == modelId);
                }
                if (model == null) throw new InvalidOperationException("原批次模特不可用，请重新选择模特并批量预览；未提交生成。");
                if (failures.Any(job => job.ClientBoard.ModelId != modelId))
                    throw new InvalidOperationException("失败项的模特不同，请分别选择颜色重试。");
            }
            var fresh = await client.PreviewBatchWithPersonAsync(style.StyleId, meta.GroupId,
                "REGENERATE", gender,
                model == null ? null : new CloudGarmentClient.BoardModelReference(model.ModelId, model.Sha256), operation.Token);
            operation.Check();
            fresh = OverlayActiveClientColors(fresh, style.StyleId);
            // The cost below is fixed at 50 per image, so any other unit from the server aborts
            // before review.
            if (BatchUnit(fresh) != 50) throw new InvalidOperationException("当前报价已变化，请重新预览。");
            var failedSelectionIds = failures.Select(job => job.ClientBoard.Batch.SelectionId).ToHashSet(StringComparer.Ordinal);
            var filtered = JsonNode.Parse(fresh.GetRawText())!.AsObject();
            var filteredRows = new JsonArray();
            var chargeable = 0;
            // Only rows whose selection id belongs to a retried failure survive, and each one is
            // marked as a default color.
            foreach (var row in fresh.GetProperty("items").EnumerateArray().Where(row => failedSelectionIds.Contains(GroupStyleSelection.Id(row)))) {
                var next = JsonNode.Parse(row.GetRawText())!.AsObject();
                next["is_default_color"] = true;
                filteredRows.Add(next);
                if (BatchText(row, "reason") == "GENERATE") chargeable++;
            }
            filtered["client_preview"] = true; filtered["items"] = filteredRows; filtered["generate_count"] = chargeable;
            filtered["cost_cent"] = checked(chargeable * 50);
            // total counts distinct garments. Example: rows for garment A red, A blue and B red
            // give 2.
            filtered["total"] = filteredRows.Select(row => row!["garment_id"]!.GetValue<string>()).Distinct().Count();
            var review = await ReviewBatch(operation, JsonSerializer.SerializeToElement(filtered), true);
            operation.Check();
            // A cancelled review or an empty pick returns without submitting anything.
            if (review == null || review.Selected.Length == 0) return;
            var chosen = ClientBoardBatchHistory.Select(JsonSerializer.SerializeToElement(filtered), review.Selected);
            // Maps each selection to its original attempt token; ToDictionary throws if two
            // failures share a selection id.
            var attempts = failures.ToDictionary(job => job.ClientBoard.Batch.SelectionId,
                job => job.ClientBoard.AttemptToken!, StringComparer.Ordinal);
            // Captures the detail version so the observer can tell whether the view has moved on.
            var version = detailVersion;
            var execution = owner.StartClientBoardEntriesAsync(style.StyleId, chosen, raw, model, gender, style.Name,
                null, attempts, meta.GroupId, meta.GroupName);
            // A task that faulted synchronously is awaited here, so its error reaches this caller
            // rather than only the log.
            if (execution.IsFaulted) await execution;
            // Not awaited: the run continues in the background while this method returns.
            ObserveClientBatch(execution, () => Owns() && detailVersion == version);
            operation.Check();
        }

        private static void UpdateAnalysisAction(Button action, StyleLibraryStyle style,
            bool submitting) {
            // The checks run in priority order: submitting, then an unconfirmed result, then
            // pending analysis, and then extract versus re-analyse.
            var intake = submitting ? "正在提交…"
                : style.Photos.Any(p => p.AnalysisStatus == "RESULT_UNKNOWN") ? "结果未确认"
                : style.Photos.Any(AnalysisPending) ? "正在分析…"
                : StyleLightweightPresentation.Current(style) == null &&
                  !style.Photos.Any(p => !string.IsNullOrWhiteSpace(p.Summary)) ? "提取风格"
                : "重新分析风格";
            action.Content = intake;
            AutomationProperties.SetName(action, intake);
            // Disabled while submitting, with no photos, or while any photo's analysis is pending.
            action.IsEnabled = !submitting && style.Photos.Count > 0
                               && !style.Photos.Any(AnalysisPending);
        }
        private void ArrangeDetail() {
            if (detailGrid == null || detailLeft == null || detailRight == null) return;
            // Below 1000 pixels wide, the right panel moves under the left in a single column.
            var narrow = Root.Bounds.Width < 1000;
            detailGrid.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,1.1*");
            detailGrid.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
            Grid.SetColumn(detailRight, narrow ? 0 : 1); Grid.SetRow(detailRight, narrow ? 1 : 0);
        }
    }
}
