using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private async Task SubmitStyleBoardRerun(
            OperationToken operation,
            StyleLibraryStyle style,
            string id,
            string[]? selected)
        {
            JobRecord[] latest;
            CloudGarmentClient.ClientBoardBatchSpec spec;
            ClientBoardBatchItem batch;
            LibraryModel? model = null;
            string gender;
            operation.Check();
            // 批量预览必须读取云端当前账号里的真实失败项。进程重启、换账号或失败项已移除后，
            // 都不能再复用旧 request；所有校验和并发提交边界都留在云端 preview 接口。
            var current = await ReadClientBatch(id, false, operation.Token, () => true);
            // Each await is followed by a token check, so a cancelled operation stops before it
            // acts on stale results.
            operation.Check();
            string sourceBatchId = BatchText(current, "client_batch_id");
            latest = ClientBoardBatchHistory.Latest(owner.vm.Jobs.Select(item => item.Record), owner.vm.ClientBoardOwnerKey, sourceBatchId, ModelBaseUrl);
            // When specific picks are given, every one must still be a failed job in the latest
            // history. A pick that has since succeeded or gone missing shrinks the count, and the
            // length check below then rejects the whole rerun.
            var failed = latest.Where(job => (selected is null || selected.Contains(job.ClientBoard.Batch.SelectionId, StringComparer.Ordinal)) && ClientBoardPlanner.IsFailed(job.ClientBoard.Batch.State)).ToArray();
            if (failed.Length == 0 || selected is not null && failed.Length != selected.Length)
                throw new InvalidOperationException("所选项不再是未提交出图的失败任务，请刷新原批次。");
            spec = failed[0].ClientBoard;
            batch = spec.Batch;
            // Backend MockupCloned falls back to FEMALE when old records lack model_gender;
            // an empty request field would make those history records reject the batch.
            gender = spec.ModelGender ?? "FEMALE";
            string? modelId = spec.ModelId;
            if (!string.IsNullOrEmpty(modelId))
            {
                var models = new CloudModelLibraryClient(owner.StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient, ModelBaseUrl, AIVideoStudio.App.Services.Settings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "model-cache"));
                var found = await models.ListAsync(operation.Token, true);
                operation.Check();
                // A colour can intentionally choose a platform model. The original batch
                // selection can still point at the preferred recommendation, so retain the
                // batch identity but bind every item to the model resolved for its own colour.
                model = found.FirstOrDefault(candidate => candidate.ModelId == modelId);
                if (model is null)
                {
                    // The first lookup passes true and the second passes false, so a model absent
                    // from the first listing is still found if the second listing has it.
                    found = await models.ListAsync(operation.Token, false);
                    operation.Check();
                    model = found.FirstOrDefault(candidate => candidate.ModelId == modelId);
                }
                if (model is null)
                    throw new InvalidOperationException("原批次模特不可用，请重新选择模特并批量预览；未提交生成。");
                // The look comes from the batch spec and not from the listing, so the rerun reuses
                // the look the batch was created with.
                model = model with { SelectionLook = spec.ModelLook };
                // One rerun carries a single model, so failed items bound to different selected
                // or resolved models must be retried separately.
                if (failed.Any(job => job.ClientBoard.SelectedModelId != spec.SelectedModelId || job.ClientBoard.ModelId != spec.ModelId))
                    throw new InvalidOperationException("失败项的模特不同，请分别选择颜色重试。");
            }
            var preview = await client.PreviewBatchWithPersonAsync(style.StyleId, batch.GroupId, "REGENERATE", gender, model is null ? null : new CloudGarmentClient.BoardModelReference(model.ModelId, model.Sha256), operation.Token);
            operation.Check();
            preview = OverlayActiveClientColors(preview, style.StyleId);
            // No group report is available, so a changed quote would otherwise create charged
            // failed rows before the quote could be shown. The review gate consumes this synthetic
            // plan and displays a real confirmation instead of a no-op submit control.
            if (BatchUnit(preview) != 50)
                throw new InvalidOperationException("当前报价已变化，请重新预览。");
            var ids = failed.Select(job => job.ClientBoard.Batch.SelectionId).ToHashSet(StringComparer.Ordinal);
            var preview_node = JsonNode.Parse(preview.GetRawText())!.AsObject();
            var rows = new JsonArray();
            int generate = 0;
            // Only the preview items whose selection IDs match the failed jobs are kept. Other
            // colours the cloud returns for the group are dropped from the plan.
            foreach (var item in preview.GetProperty("items").EnumerateArray().Where(item => ids.Contains(item.GetProperty("selection_id").GetString()!)))
            {
                var row = JsonNode.Parse(item.GetRawText())!.AsObject();
                row["is_default_color"] = true;
                rows.Add(row);
                if (BatchText(item, "reason") == "GENERATE") generate++;
            }
            preview_node["client_preview"] = true;
            preview_node["items"] = rows;
            preview_node["generate_count"] = generate;
            // The total is priced with the same fixed unit the quote was checked against above, so
            // three GENERATE rows give 150. Checked arithmetic throws on overflow instead of
            // wrapping to a negative cost.
            preview_node["cost_cent"] = checked(generate * 50);
            // The total counts distinct garments, not rows, so two rows sharing one garment_id
            // count once.
            preview_node["total"] = rows.Select(row => row!["garment_id"]!.GetValue<string>()).Distinct().Count();

            var review = await ReviewBatch(operation, JsonSerializer.SerializeToElement(preview_node), true, false);
            operation.Check();
            if (review is null || review.Selected.Length == 0) return;
            // The submission is cut from the same rewritten plan the user reviewed, so the
            // approved rows and their counts match what was shown.
            var submitted = ClientBoardBatchHistory.Select(JsonSerializer.SerializeToElement(preview_node), review.Selected);
            var selectionToJob = failed.ToDictionary(job => job.ClientBoard.Batch.SelectionId, job => job.Id, StringComparer.Ordinal);
            var version = detailVersion;
            // The status callback captures the detail version so that messages arriving after the
            // detail view changed or closed are ignored.
            var submission = owner.RunClientStyleBatch(style.StyleId, style.Name, batch.GroupId, batch.GroupName, submitted, gender, model, sourceBatchId, selectionToJob,
                message => Dispatcher.UIThread.Post(() => { if (version == detailVersion && panel is not null) detailStatus.Text = message; }));
            // A task that has already faulted is awaited here so its exception reaches this caller
            // instead of only the background observer.
            if (submission.IsFaulted) await submission;
            ObserveClientBatch(submission, () => version == detailVersion && panel is not null);
            operation.Check();
        }
    }
}
