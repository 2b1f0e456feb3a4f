/*
 * Submits the current garment's queued outfit-board requests to the cloud, then polls each job
 * until it settles and reports the outcome in the status line. Each pending request is either
 * reattached to a matching job already in the view model's queue or fully prepared first: source
 * originals, a reference model, a display name and companion garment originals. All prepared
 * requests are submitted together, and a semaphore sized by BoardConcurrencyPolicy limits how many
 * are polled at once. Any failure during preparation throws before anything is submitted.
 * CheckOwnership is called again after every awaited call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App.ViewModels;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal async Task SubmitPendingBoardsAsync()
        {
            // The garment-specific client takes precedence; the shared app client is used only
            // when the owner has none.
            var http = owner.GarmentHttpClient ?? AIVideoStudio.App.Services.HttpClient;
            var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
            // Every cloud URL below, for the model library and job polling, is built from this
            // overridden base URL.
            settings.CloudBaseUrl = MainWindow.ModelBaseUrl;
            List<(PendingRequest Request, string[] Sources, string[] Originals, LibraryModel? Model, string ModelName,
                ClientBoardCompanionInput[] Companions)> prepared = [];
            // Retries, requests marked retry-unsupported and requests not derived from the current
            // primary selection are left untouched here.
            PendingRequest[] requests = [.. _pendingByPath.Values.Where(request =>
                request.Garment == garment
                && request.RetryNumber == null
                && !request.RetryUnsupported
                && DerivedFrom(request) == _primary)];
            foreach (PendingRequest request in requests)
            {
                CheckOwnership(null, null);
                JobItemViewModel? queueJob = owner.vm.Jobs.FirstOrDefault(item => item.JobId == request.JobId);
                // A request whose JobId already exists in the queue is never resubmitted; it is
                // recovered if inactive and synced, then skipped.
                if (queueJob != null)
                {
                    if (!queueJob.IsActive)
                        await owner.vm.RecoverClientBoardAsync(queueJob, lifetime.Token, () => Active);
                    if (Active)
                        SyncClientBoardPending(request, queueJob.Record);
                    continue;
                }
                // Duplicates are removed in first-seen order and at most 8 are kept, so
                // ["a","b","a"] becomes ["a","b"].
                string[] sources = [.. request.Sources.Distinct(StringComparer.Ordinal).Take(8)];
                List<string> originals = [];
                foreach (string source in sources)
                {
                    JsonElement record = records.FirstOrDefault(x => Id(x) == source);
                    // FirstOrDefault on JsonElement yields a default element whose ValueKind is
                    // Undefined, so this single check rejects both missing and deleted records.
                    if (record.ValueKind != JsonValueKind.Object || Deleted(record))
                        throw new InvalidOperationException("商品原图已移除，请重新选择。");
                    originals.Add(await Original(request.Garment, record, lifetime.Token));
                    CheckOwnership(null, null);
                }
                // Reached only when the request listed no sources at all.
                if (originals.Count == 0)
                    throw new InvalidOperationException("没有可用的商品原图。");
                LibraryModel? model = request.ClientModel;
                var reference = request.ModelReference;
                // An explicit client model wins; otherwise the saved reference is resolved against
                // the cloud library by id first.
                if (model == null && reference != null)
                {
                    CloudModelLibraryClient modelClient = new(
                        http, settings.CloudBaseUrl, settings.CloudAccountToken ?? "", Path.Combine(cache, "board-models"));
                    List<LibraryModel> models = await modelClient.ListAsync(lifetime.Token, true);
                    CheckOwnership(null, null);
                    model = models.FirstOrDefault(x => x.Id == reference.ModelId);
                    if (model == null)
                    {
                        // When the id is gone, the list fetched with false is searched for an
                        // entry with the same download URL and content hash.
                        models = await modelClient.ListAsync(lifetime.Token, false);
                        CheckOwnership(null, null);
                        model = models.FirstOrDefault(x =>
                            x.DownloadUrl == reference.DownloadUrl
                            && x.ContentSha256 == reference.ContentSha256);
                    }
                    if (model == null)
                        throw new InvalidOperationException("原参考模特照片已不可用，请重新选择模特。");
                }
                if (model != null && request.ClientLook != null)
                {
                    // The with expression makes a copy, so the listed or client model itself keeps
                    // its own look.
                    model = model with { SelectionLook = request.ClientLook };
                }
                JsonElement primary = records.FirstOrDefault(x => Id(x) == request.Garment);
                // Falls back to a generic name when the primary garment record is absent.
                string modelName = primary.ValueKind == JsonValueKind.Object ? S(P(primary), "name") : "搭配图";
                List<ClientBoardCompanionInput> companions = [];
                if (request.Companions is { Length: > 0 })
                {
                    // The primary garment's records are fetched once per request and reused for
                    // every companion.
                    List<JsonElement> garmentRecords = await client.ListAsync($"garments/{E(request.Garment)}/records", lifetime.Token);
                    CheckOwnership(null, null);
                    foreach (var companion in request.Companions)
                    {
                        List<JsonElement> companionRecords = await client.ListAsync($"garments/{E(companion.GarmentId)}/records", lifetime.Token);
                        CheckOwnership(null, null);
                        List<string> companionOriginals = [];
                        string[] companionSources = [.. companion.SourceIds.Distinct(StringComparer.Ordinal)];
                        foreach (string source in companionSources)
                        {
                            // A companion source id is looked up in the primary garment's records
                            // first, then in the companion's own records, and the matching garment
                            // id is passed to Original.
                            JsonElement sourceRecord = garmentRecords.FirstOrDefault(x => Id(x) == source);
                            string garmentId = request.Garment;
                            if (sourceRecord.ValueKind != JsonValueKind.Object)
                            {
                                sourceRecord = companionRecords.FirstOrDefault(x => Id(x) == source);
                                garmentId = companion.GarmentId;
                            }
                            if (sourceRecord.ValueKind != JsonValueKind.Object || Deleted(sourceRecord))
                                throw new InvalidOperationException("配对商品原图已移除，请重新选择。");
                            companionOriginals.Add(await Original(garmentId, sourceRecord, lifetime.Token));
                            CheckOwnership(null, null);
                        }
                        companions.Add(new(companion.GarmentId, companion.Role, companionSources, companionOriginals.ToArray()));
                    }
                }
                // Nothing is submitted until every request has been prepared successfully.
                prepared.Add((request, sources, [.. originals], model, modelName, companions.ToArray()));
            }
            CheckOwnership(null, null);
            (PendingRequest Request, JobRecord Record, string[] Originals, LibraryModel? Model, ClientBoardCompanionInput[] Companions)[] queued =
            [.. prepared.Select(item => (item.Request,
                owner.vm.SubmitClientBoardRecoveryJob(
                    item.Request.JobId,
                    item.Request.Garment,
                    item.Sources,
                    item.Originals,
                    item.Request.OutputPlan,
                    false,
                    item.Model,
                    item.ModelName,
                    item.Request.ClientInstruction,
                    item.Companions).Record,
                item.Originals,
                item.Model,
                item.Companions))];
            using SemaphoreSlim gate = new(
                BoardConcurrencyPolicy.Limit(settings));
            // Polls one submitted job and turns its final remote state into status messages; it
            // runs concurrently with the other jobs, limited by the gate.
            async Task ImportPreparedBoardAsync(
                PendingRequest request,
                ClientBoardCompanionInput[] preparedCompanions)
            {
                // The wait sits outside the try, so a cancelled wait throws without releasing a
                // slot it never acquired.
                await gate.WaitAsync(lifetime.Token);
                try
                {
                    JobStatus remoteStatus = JobStatus.Queued;
                    JobRecord? record = null;
                    string? assetId = null;
                    // 15 × 120 = 1800 attempts with 30-second delays allows up to about 15 hours
                    // of polling per job.
                    for (int attempt = 0; attempt < 15 * 120; attempt++)
                    {
                        // Cancellation observed here ends polling silently, but a cancelled
                        // Task.Delay or request throws instead.
                        if (lifetime.IsCancellationRequested)
                            return;
                        var fresh = await http.GetAsync(
                            $"{settings.CloudBaseUrl.TrimEnd('/')}/v1/jobs/{request.JobId:D}",
                            lifetime.Token);
                        // A missing job, or a 401 or 403, aborts the poll. Because Task.WhenAll
                        // rethrows, the exception reaches the caller of this method.
                        if (fresh.StatusCode == System.Net.HttpStatusCode.NotFound)
                            throw new InvalidOperationException("原板卡任务服务端记录已不存在，不能继续提交。");
                        if (fresh.StatusCode == System.Net.HttpStatusCode.Unauthorized
                            || fresh.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            throw new InvalidOperationException("原板卡任务授权已失效，请重新恢复当前账号后再继续。");
                        // Other non-success responses are retried after the same 30-second delay.
                        if (!fresh.IsSuccessStatusCode)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token);
                            continue;
                        }
                        var payload = JsonSerializer.Deserialize<JsonElement>(
                            await fresh.Content.ReadAsStringAsync(lifetime.Token));
                        if (!payload.TryGetProperty("job", out var jobElement))
                            throw new InvalidOperationException("云端任务响应缺少任务记录。");
                        // A null deserialization keeps the previous record; record! assumes that
                        // at least one earlier response produced one.
                        record = JsonSerializer.Deserialize<JobRecord>(jobElement) ?? record;
                        remoteStatus = record!.Status;
                        // A string resultAssetId at the top level wins over the asset id inside
                        // the record's ClientBoard.
                        assetId = payload.TryGetProperty("resultAssetId", out var rid)
                            && rid.ValueKind == JsonValueKind.String
                                ? rid.GetString()
                                : record.ClientBoard?.AssetId;
                        SyncClientBoardPending(request, record);
                        // Polling stops at the first status other than Queued or Running.
                        if (remoteStatus != JobStatus.Queued && remoteStatus != JobStatus.Running) break;
                        await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token);
                    }
                    // Null when no successful response arrived before the attempts ran out.
                    if (record == null)
                        return;
                    if (remoteStatus == JobStatus.Failed)
                    {
                        // Prefers the server's error message; otherwise a generic validation
                        // failure message is shown.
                        string failure = record.Error?.Message ?? "当前模型、姿势或输出参数没有通过云端校验。";
                        SyncClientBoardPending(request, record, failure);
                        owner.vm.LastStatus = failure;
                        status.Text = $"第{request.Ordinal}张出图失败：{failure}";
                        return;
                    }
                    if (remoteStatus == JobStatus.Cancelled)
                    {
                        SyncClientBoardPending(request, record, "云端已取消本次出图，可重新打开立即重做。");
                        owner.vm.LastStatus = "云端已取消所选出图任务。";
                        status.Text = $"第{request.Ordinal}张出图已由云端取消。";
                        return;
                    }
                    // Covers polling that timed out while still Queued or Running, and a success
                    // without an asset id; the cloud record is kept and the user is told to check
                    // again later.
                    if (remoteStatus != JobStatus.Succeeded || string.IsNullOrWhiteSpace(assetId))
                    {
                        owner.vm.LastStatus = "归档生成图正在排队等待GPU；云端记录已保留，点击“同步当前草稿”可继续观察。";
                        status.Text = $"第{request.Ordinal}张正在云端生成，请稍后刷新进度。";
                        return;
                    }
                    // The success message depends on whether a payment checkpoint is required and
                    // whether companions were included.
                    owner.vm.LastStatus = record.PaymentCheckpointRequired
                        ? "出图已保存；请先查看最终结账预检，再由资料员确认支付。"
                        : $"已归档生成图和修复原片{(preparedCompanions.Length > 0 ? " + 配对搭配图" : "")}，正在导入请拿图。";
                    status.Text = $"第{request.Ordinal}张已归档并导入图片；可继续查看“各型号 余下/可生成”。";
                    SyncBoardProgress();
                }
                finally
                {
                    // Releasing in finally frees the slot on every early return and on any
                    // exception.
                    gate.Release();
                }
            }
            await Task.WhenAll(queued.Select(item => ImportPreparedBoardAsync(item.Request, item.Companions)));
            // The summary is written only if the view is still active and still shows the same
            // garment as the first queued request.
            if (Active && queued.Length > 0 && garment == queued[0].Request.Garment)
            {
                // These counts read the records returned at submission time; an archived record
                // needs Succeeded status and a non-blank asset id.
                int archived = queued.Count(item => item.Record.Status == JobStatus.Succeeded
                    && !string.IsNullOrWhiteSpace(item.Record.ClientBoard?.AssetId));
                int unsubmitted = queued.Count(item => item.Record.Status == JobStatus.NeedsAttention
                    && item.Record.ClientBoard?.ImageSubmissionStarted == false);
                int failed = queued.Count(item => item.Record.Status == JobStatus.Failed);
                int cancelled = queued.Count(item => item.Record.Status == JobStatus.Cancelled);
                // Waiting is the remainder, so with 5 queued, 2 archived and 1 failed, the summary
                // reports 2 still waiting.
                int waiting = queued.Length - archived - unsubmitted - failed - cancelled;
                status.Text = $"本次 {queued.Length} 张搭配图："
                    + $"已归档 {archived} 张"
                    + (unsubmitted > 0 ? $"，未提交出图 {unsubmitted} 张" : "")
                    + (failed > 0 ? $"，云端确认失败 {failed} 张" : "")
                    + (cancelled > 0 ? $"，云端已取消 {cancelled} 张" : "")
                    + (waiting > 0 ? $"，待确认 {waiting} 张，请查询原任务。" : "。");
            }
        }
    }
}
