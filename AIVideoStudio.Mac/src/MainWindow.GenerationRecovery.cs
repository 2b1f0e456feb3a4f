/*
 * Recovers and retries cloud generation requests for the selected garment. RecoverGeneration picks
 * unfinished requests that have no operation id and starts a RecoverGenerationRequest task for
 * each. It then either refreshes the generation records or saves completed videos.
 * RecoverGenerationRequest looks up or resumes the cloud operation, or resumes a client board job,
 * and stores the result back into pending. Every await is followed by a check of garment and
 * detailRevision, so results that arrive after the user changes selection are dropped. RetryAsync
 * prices and confirms replacements for the same requests, and EditGroupAsync renames the selected
 * group.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    sealed partial class GarmentLibraryView
    {
        async Task RecoverGeneration(bool explicitClientQuery)
        {
            if (!Active) return;
            var id = garment;
            if (id == null || journalError != null) return;
            // Only one pass runs at a time. An explicit query that arrives during a pass is
            // remembered with the revision it saw and replayed afterwards, while an automatic one
            // is simply dropped.
            if (polling)
            {
                if (explicitClientQuery) explicitQueryPending = (id, detailRevision);
                return;
            }
            polling = true;
            // The captured revision is compared after each await to detect that the detail view
            // moved on.
            long version = detailRevision;
            try
            {
                var recovered = pending.Where(x => x.Operation == null && x.State is not "SUCCEEDED" and not "FAILED").ToArray();
                // A full record refresh is needed when any client board, package or visible
                // request is still in flight. Otherwise completed videos are saved and ownership
                // is rechecked.
                bool restore = (explicitClientQuery &&
                    VisibleGenerationRequests().Any(x => x.Operation == null &&
                        x.State is not "SUCCEEDED" and not "FAILED")) ||
                    recovered.Length > 0 ||
                    pending.Any(x => x.Kind == "CLIENT_BOARD" &&
                        x.State is not "SUCCEEDED" and not "FAILED") ||
                    groupActivity.Any(x => x.Kind == "CLIENT_BOARD" &&
                        x.State is not "SUCCEEDED" and not "FAILED") ||
                    packages.Any(x => S(x, "state") is "ATLAS_READY" or "LOCATION_FAILED");
                // TryStart is keyed by request key, so a request already being recovered is not
                // queried twice. The per-request tasks are tracked in both lists rather than
                // awaited here.
                foreach (var request in recovered)
                    if (generationActivity.TryStart(request.Key))
                    {
                        var task = RecoverGenerationRequest(
                            request, id, version, explicitClientQuery);
                        generationQueries.Add(task);
                        owner.photoScreenWork.Add(task);
                    }
                if (restore)
                {
                    await RefreshGenerationRecords(id, version);
                }
                else
                {
                    await SaveCompletedVideos(id, version);
                    CheckOwnership(id, version);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors are reported only if the same garment and revision are still shown.
                if (Active && garment == id && detailRevision == version)
                    status.Text = "任务查询失败，可查询原任务：" + ex.Message;
            }
            finally
            {
                // Polling is cleared before the replay below, otherwise the recursive call would
                // return immediately.
                polling = false;
            }
            if (explicitQueryPending is { } pendingRecovery)
            {
                explicitQueryPending = null;
                // The remembered query is replayed only when the selection still matches.
                if (Active && garment == pendingRecovery.Item1 &&
                    detailRevision == pendingRecovery.Item2)
                    await RecoverGeneration(true);
            }
        }
        async Task RecoverGenerationRequest(
            PendingRequest request,
            string id,
            long version,
            bool manual)
        {
            // The token cancels when either the view's lifetime or the photo screen's lifetime
            // ends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token,
                owner.photoScreenLifetime.Token);
            var token = linked.Token;
            try
            {
                CheckOwnership(id, version);
                token.ThrowIfCancellationRequested();
                if (request.Kind == "CLIENT_BOARD")
                {
                    var attempt = owner.vm.Jobs.FirstOrDefault(x =>
                        x.Id == (request.Operation ?? request.Key));
                    // A client board job is resumed only when it is idle, incomplete and has
                    // started image submission. It also needs a manual query, or an automatic
                    // resume that is allowed and not queried in the last minute. For example, an
                    // automatic pass 30 seconds after the previous one is skipped.
                    if (attempt is { IsActive: false, IsComplete: false }
                        && attempt.Record.ClientBoard?.ImageSubmissionStarted == true
                        && (manual || attempt.Record.AllowsAutomaticResume &&
                            (!clientBoardQueries.TryGetValue(attempt.Id, out var last) ||
                            DateTimeOffset.UtcNow - last > TimeSpan.FromMinutes(1))))
                    {
                        // The timestamp is stored before awaiting, so another automatic pass
                        // inside the minute skips this job.
                        clientBoardQueries[attempt.Id] = DateTimeOffset.UtcNow;
                        await owner.vm.RecoverClientBoardAsync(
                            attempt, token, () => Active && garment == id && detailRevision == version);
                        CheckOwnership(id, version);
                    }
                    if (attempt != null)
                        SyncClientBoardPending(request, attempt.Record);
                    return;
                }
                // Without an operation id, the operation is searched for by request key. Otherwise
                // it is fetched directly.
                JsonElement? found = request.Operation == null
                    ? await client.FindOperationAsync(
                        id, request.Key, token)
                    : await client.SendAsync(
                        HttpMethod.Get,
                        $"garments/{E(id)}/operations/{E(request.Operation)}",
                        null, token);
                CheckOwnership(id, version);
                token.ThrowIfCancellationRequested();
                // No match means the cloud has not confirmed the request yet, so the original key
                // is kept for a later query.
                if (found.HasValue) StoreOperation(request, found.Value);
                else StoreGenerationQueryError(
                    request, "云端尚未确认，保留原请求编号；请稍后查询。");
                // The record is read again by key because StoreOperation may have replaced it with
                // updated state.
                var operation = pending.FirstOrDefault(x => x.Key == request.Key);
                // Resume is sent only for these kinds while non-terminal, and for automatic passes
                // only when progress is not paused.
                if (operation?.Operation != null &&
                    operation.State is not "SUCCEEDED" and not "FAILED" &&
                    operation.Kind is "BOARD" or "DIRECTOR_LOOK" or "VIDEO" or "MATERIAL_REUSE" &&
                    (manual || !GarmentGenerationProgress.IsPaused(
                        operation.State, operation.Error, operation.PollingPaused)))
                {
                    JsonElement resumed = await client.SendAsync(
                        HttpMethod.Post,
                        $"garments/{E(id)}/operations/{E(operation.Operation)}/resume",
                        null, token);
                    CheckOwnership(id, version);
                    token.ThrowIfCancellationRequested();
                    StoreOperation(operation, resumed);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (Active && garment == id && detailRevision == version)
                    StoreGenerationQueryError(request, ex.Message);
            }
            finally
            {
                // The key is released even on cancellation or error, so a later pass can query it
                // again.
                generationActivity.Complete(request.Key);
            }
        }
        async Task EditGroupAsync()
        {
            // An empty tag means no group is selected.
            string id = (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            if (id.Length == 0) return;
            var name = new TextBox
            {
                Name = "GarmentGroupName",
                Text = S(groups.First(x => S(x, "id") == id), "name"),
                MaxLength = 100
            };
            // The list is refreshed only when the dialog reports a save.
            if (await Dialog(
                "修改分组",
                Column(Text("分组名称", 18, "#F2F3F5"), name),
                "GarmentGroupSave",
                "保存",
                null))
                await Refresh();
        }
        async Task RetryAsync()
        {
            var id = garment;
            long version = detailRevision;
            var recovered = pending.Where(x => x.Operation == null &&
                x.State is not "SUCCEEDED" and not "FAILED").ToArray();
            // Only requests without an operation id and not terminal are retryable here.
            if (recovered.Length == 0)
            {
                status.Text = "没有可在此重试的明确失败任务。方案搭配图请打开原方案确认，结果待确认的请求只能查询。";
                return;
            }
            var rate = 0;
            // The rate stays 0 unless a video is present, avoiding the options request.
            if (recovered.Any(x => x.Kind == "VIDEO"))
            {
                var options = await client.SendAsync(
                    HttpMethod.Get,
                    $"garments/{E(id)}/video-options",
                    null, lifetime.Token);
                CheckOwnership(id, version);
                rate = options.GetProperty("price_per_second_cent").GetInt32();
            }
            // A video request is priced at the per-second rate times 8. For example, two videos at
            // 5 cents per second plus one 50-cent board cost 5×8×2 + 50 = 130.
            int cost = recovered.Sum(x => x.Kind == "VIDEO"
                ? rate * 8
                : x.PriceCent > 0 ? x.PriceCent : x.Kind == "ANALYSIS" ? 20 : 50);
            var retryModel = stylingModel;
            if (!await Dialog("重新生成明确失败项", Text(
                $"{recovered.Length}项 · 合计{cost}分\n这会创建新的付费任务。已完成结果保留。",
                16, "#F2F3F5"),
                "GarmentRetryConfirm",
                $"确认重新生成 · {cost}分",
                null))
                return;
            // Ownership is checked again because the user may have switched garments while the
            // dialog was open.
            CheckOwnership(id, version);
            // Each replacement gets a fresh key and no operation, so it is a new paid task rather
            // than a reuse of the old one.
            var source = recovered.Select(x => x with
            {
                Key = Guid.NewGuid().ToString("N"), Operation = null, State = "READY", Error = null,
                ClientModel = x.ClientModel ?? retryModel, CancelledByProvider = false, PollingPaused = false
            }).ToArray();
            // Originals are marked cancelled before starting, so they are not recovered again
            // alongside their replacements.
            foreach (var request in recovered)
                ReplacePending(request with
                {
                    State = "CANCELLED",
                    Error = "已确认重新生成，新的独立任务已记录。"
                });
            try
            {
                await StartBatch(source);
            }
            catch
            {
                // Originals are restored only if the failed batch left no trace: no replacement
                // moved past WAITING, got an operation, or created a job. The exception is
                // rethrown either way.
                if (!source.Any(request =>
                        pending.Any(stored => stored.Key == request.Key &&
                            (stored.State != "WAITING" ||
                            stored.Operation != null)) ||
                        owner.vm.Jobs.Any(job => job.Id == request.Key)))
                {
                    foreach (var request in recovered) ReplacePending(request);
                    SavePending();
                }
                throw;
            }
        }
    }
}
