/*
 * Submits client outfit boards and runs the director planning flow for the garment library view.
 * SendClientBoards works in two phases. It first resolves source originals, the model photo and
 * companion photos for every request; if any is missing it throws before a single job is
 * registered. It then registers all jobs and runs them together under one semaphore, and reports a
 * tally in the status text. StartDirectorPlan checks style, model, sources and count through
 * dialogs, upserts a draft into a JSON journal in the cache, and then creates the session.
 * ShowDirectorRecords reopens one of those saved drafts. Both methods share the directorBusy flag.
 */
namespace AIVideoStudio.Mac;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private async Task SendClientBoards(PendingRequest[] requests)
        {
            // Uses the owner's garment client when one is set, otherwise the shared app client;
            // the same instance goes to model listing and to every job.
            HttpClient http = owner.GarmentHttpClient ?? AIVideoStudio.App.Services.HttpClient;
            AppSettings settings = AIVideoStudio.App.Services.CloneCurrentSettings();
            // These settings, pointed at ModelBaseUrl, are shared by the model library client, the
            // concurrency limit and every ExecuteClientBoard call in this batch.
            settings.CloudBaseUrl = ModelBaseUrl;
            // Holds everything resolved in the first phase, so nothing is registered until every
            // request has been resolved.
            var prepared = new List<(PendingRequest Request, string[] SourceIds, string[] Files, LibraryModel? Model,
                string Name, ClientBoardCompanionInput[] Companions)>();
            foreach (PendingRequest request in requests)
            {
                CheckOwnership();
                // The job id is Operation when present, else Key; a match means this request was
                // already submitted, so it is recovered and synced rather than resubmitted.
                JobItemViewModel? existing = owner.vm.Jobs.FirstOrDefault(x => x.Id == (request.Operation ?? request.Key));
                if (existing != null)
                {
                    if (!existing.IsActive)
                    {
                        // Passes a live read of Active rather than a snapshot, so the recovery
                        // sees later changes to the view state.
                        await owner.vm.RecoverClientBoardAsync(existing, lifetime.Token, () => Active);
                    }
                    if (Active)
                    {
                        SyncClientBoardPending(request, existing.Record);
                    }
                    continue;
                }
                var files = new List<string>();
                // Sources are de-duplicated ordinally and capped at the first 8 distinct ids, e.g.
                // [a, b, a, c] becomes [a, b, c].
                string[] sourceIds = request.Sources.Distinct(StringComparer.Ordinal).Take(8).ToArray();
                foreach (string source in sourceIds)
                {
                    JsonElement item = records.FirstOrDefault(x => Id(x) == source);
                    // FirstOrDefault on JsonElement yields a default element whose ValueKind is
                    // Undefined, so an unknown id and a deleted record both throw here and abort
                    // the whole batch.
                    if (item.ValueKind != JsonValueKind.Object || Deleted(item))
                    {
                        throw new InvalidOperationException("商品原图已移除，请重新选择。");
                    }
                    files.Add(await Original(request.Garment, item, lifetime.Token));
                    CheckOwnership();
                }
                // Reached only when the request lists no sources, because every listed id either
                // adds a file or throws.
                if (files.Count == 0)
                {
                    throw new InvalidOperationException("没有可用的商品原图。");
                }
                LibraryModel? model = request.ClientModel;
                // A remote lookup happens only when no client model was supplied but a reference
                // was; a match needs the same ModelId and the same SHA-256 ignoring case.
                if (model == null && request.ModelReference is { } reference)
                {
                    var models = new CloudModelLibraryClient(http, settings.CloudBaseUrl, settings.CloudAccountToken ?? "",
                        Path.Combine(cache, "board-models"));
                    List<LibraryModel> listed = await models.ListAsync(lifetime.Token);
                    CheckOwnership();
                    model = listed.FirstOrDefault(x => x.ModelId == reference.ModelId &&
                                             string.Equals(x.Sha256, reference.PhotoSha256, StringComparison.OrdinalIgnoreCase));
                    if (model == null)
                    {
                        // Lists the library a second time before treating the reference photo as
                        // gone.
                        listed = await models.ListAsync(lifetime.Token);
                        CheckOwnership();
                        model = listed.FirstOrDefault(x => x.ModelId == reference.ModelId &&
                                             string.Equals(x.Sha256, reference.PhotoSha256, StringComparison.OrdinalIgnoreCase));
                    }
                    if (model == null)
                    {
                        throw new InvalidOperationException("原参考模特照片已不可用，请重新选择模特。");
                    }
                }
                if (model != null && request.ClientLook != null)
                {
                    // The record `with` expression produces a copy carrying the requested look and
                    // leaves the listed model untouched.
                    model = model with { SelectionLook = request.ClientLook };
                }
                JsonElement style = records.FirstOrDefault(x => Id(x) == request.Style);
                // Falls back to a fixed default label when the style record is not found.
                string name = style.ValueKind == JsonValueKind.Object ? S(P(style), "name") : "搭配图";
                var paired = new List<ClientBoardCompanionInput>();
                if (request.Companions is { Length: > 0 })
                {
                    // Load both catalogues first: any removed photo fails the whole request before rerenders,
                    // charges, jobs, or a mismatched SourceImages/Sources pair.
                    List<JsonElement> ownRecords = await client.ListAsync($"garments/{E(request.Garment)}/records", lifetime.Token);
                    CheckOwnership();
                    foreach (CloudGarmentClient.CatalogCompanion companion in request.Companions)
                    {
                        List<JsonElement> foreignRecords = await client.ListAsync($"garments/{E(companion.GarmentId)}/records", lifetime.Token);
                        CheckOwnership();
                        var companionFiles = new List<string>();
                        // Companion ids are de-duplicated but, unlike primary sources, not capped.
                        string[] ids = companion.SourceIds.Distinct(StringComparer.Ordinal).ToArray();
                        foreach (string source in ids)
                        {
                            // Looks first in the primary garment's records, accepting a record
                            // whose garment_id is empty or equals that garment.
                            JsonElement item = ownRecords.FirstOrDefault(x => Id(x) == source &&
                                                                              (S(x, "garment_id").Length == 0 ||
                                                                               S(x, "garment_id") == request.Garment));
                            string owner = request.Garment;
                            if (item.ValueKind != JsonValueKind.Object)
                            {
                                // Falls back to the companion garment's records, and switches the
                                // owning garment so Original fetches from the garment where the
                                // record was found.
                                item = foreignRecords.FirstOrDefault(x => Id(x) == source &&
                                                                           (S(x, "garment_id").Length == 0 ||
                                                                            S(x, "garment_id") == companion.GarmentId));
                                owner = companion.GarmentId;
                            }
                            if (item.ValueKind != JsonValueKind.Object || Deleted(item))
                            {
                                throw new InvalidOperationException("配对商品原图已移除，请重新选择。");
                            }
                            companionFiles.Add(await Original(owner, item, lifetime.Token));
                            CheckOwnership();
                        }
                        // Each id adds exactly one file or throws, so ids and companionFiles pair
                        // up index by index.
                        paired.Add(new ClientBoardCompanionInput(companion.GarmentId, companion.Role, ids, companionFiles.ToArray()));
                    }
                }
                prepared.Add((request, sourceIds, files.ToArray(), model, name, paired.ToArray()));
            }
            CheckOwnership();
            (PendingRequest Request, JobRecord Record, string[] Files, LibraryModel? Model,
                ClientBoardCompanionInput[] Companions)[] work = prepared.Select(item =>
            {
                JobRecord record = owner.RegisterClientBoard(item.Request.Garment, item.Request.Style, item.Name, item.SourceIds,
                    item.Model, item.Request.Gender, item.Request.Target, item.Request.VariantIndex, item.Request.VariantCount,
                    item.Request.Key, item.Request.Companions);
                SyncClientBoardPending(item.Request, record);
                return (item.Request, record, item.Files, item.Model, item.Companions);
            }).ToArray();
            // One semaphore, sized by BoardConcurrencyPolicy, is shared by all jobs and disposed
            // only after WhenAll finishes.
            using var gate = new SemaphoreSlim(BoardConcurrencyPolicy.Limit(settings));
            await Task.WhenAll(work.Select(async item =>
            {
                await owner.ExecuteClientBoard(item.Record, item.Files, item.Model, item.Request.Gender,
                    item.Request.SelectedColor, gate, http, settings, item.Companions);
                // Once the view is inactive, a finished job skips syncing and reloading.
                if (!Active)
                {
                    return;
                }
                SyncClientBoardPending(item.Request, item.Record);
                // Reloads generated records only while the view still shows this job's garment.
                if (garment == item.Request.Garment)
                {
                    await ReloadGeneratedRecords(item.Request.Garment);
                }
            }));
            // The summary is written only while the view still shows the first request's garment.
            if (Active && work.Length > 0 && garment == work[0].Request.Garment)
            {
                int archived = work.Count(item => item.Record.Status is JobStatus.Succeeded && !string.IsNullOrWhiteSpace(item.Record.ClientBoard?.AssetId));
                int notSubmitted = work.Count(item => item.Record.Status is JobStatus.Cancelled && item.Record.ClientBoard?.ImageSubmissionStarted == false);
                int confirmFailed = work.Count(item => item.Record.Status is JobStatus.Failed
                    && item.Record.ClientBoard?.ImageSubmissionStarted == true);
                int cancelled = work.Count(item => item.Record.Status is JobStatus.Cancelled
                    && item.Record.ClientBoard?.ImageSubmissionStarted == true);
                // Pending is the remainder. For example, 5 jobs with 2 succeeded with an asset, 1
                // cancelled before submission and 1 failed after submission leave 1 pending. A
                // success without an AssetId and a failure before submission both count as
                // pending.
                int pending = work.Length - archived - notSubmitted - confirmFailed - cancelled;
                status.Text = $"本次 {work.Length} 张搭配图：已归档 {archived} 张"
                              + (notSubmitted > 0 ? $"，未提交出图 {notSubmitted} 张" : "")
                              + (confirmFailed > 0 ? $"，云端确认失败 {confirmFailed} 张" : "")
                              + (cancelled > 0 ? $"，云端已取消 {cancelled} 张" : "")
                              + (pending > 0 ? $"，待确认 {pending} 张，请查询原任务。" : "。");
            }
        }
        /// <summary>
        /// Each access builds a new journal object over the same file in the cache.
        /// </summary>
        private DirectorSessionJournal DirectorJournal => new(Path.Combine(cache, "director-sessions.json"));

        /// <summary>
        /// Upserts by Key: it reads the whole list, replaces the entry with the same Key or appends
        /// one, and writes the full list back.
        /// </summary>
        private void SaveDirectorDraft(DirectorSessionDraft draft)
        {
            CheckOwnership();
            List<DirectorSessionDraft> drafts = DirectorJournal.Read();
            int index = drafts.FindIndex(d => d.Key == draft.Key);
            if (index < 0)
            {
                drafts.Add(draft);
            }
            else
            {
                drafts[index] = draft;
            }
            DirectorJournal.Write(drafts);
        }

        /// <summary>
        /// True when style_reference is an object and, if it has no references array, has its own
        /// asset_id. Otherwise some photo must have an asset_id and either no usable roles scope or
        /// "outfit" among its roles. For example, a photo with an asset_id and roles ["face"] does
        /// not qualify.
        /// </summary>
        private bool HasDirectorReference(JsonElement style)
        {
            if (!P(style).TryGetProperty("style_reference", out JsonElement reference) ||
                reference.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (!reference.TryGetProperty("references", out JsonElement refs) || refs.ValueKind != JsonValueKind.Array)
            {
                return S(reference, "asset_id").Length > 0;
            }
            return refs.EnumerateArray().Any(photo => S(photo, "asset_id").Length > 0 &&
                (!photo.TryGetProperty("reference_scope", out JsonElement scope) ||
                 scope.ValueKind != JsonValueKind.Object ||
                 !scope.TryGetProperty("roles", out JsonElement roles) || roles.ValueKind != JsonValueKind.Array ||
                 roles.EnumerateArray().Any(role => role.ValueKind == JsonValueKind.String && role.GetString() == "outfit")));
        }

        /// <summary>
        /// When the original arguments are given, they replace the current style, source, model and
        /// count selections.
        /// </summary>
        private async Task StartDirectorPlan(string? originalStyle = null, string[]? originalSources = null,
            CloudGarmentClient.BoardModelReference? originalModel = null, int? originalCount = null)
        {
            CheckProductGeneration();
            // Returns silently rather than throwing while another director action, a generation
            // preparation or a dialog is open.
            if (directorBusy || generationPreparing || dialogs.Count > 0)
            {
                return;
            }
            // Snapshots the garment, detail revision and catalog generation; CheckCatalog compares
            // against them after each await that involves the user or the server.
            string id = garment;
            long version = detailRevision;
            long selection = catalogGeneration;
            directorBusy = true;
            try
            {
                if (pairMode?.SelectedIndex == 1)
                {
                    throw new InvalidOperationException("完整规划需选择单个目标商品，双商品组合请分别规划。");
                }
                if (journalError != null)
                {
                    throw new InvalidOperationException(journalError);
                }
                DirectorJournal.Read();
                // An original style replaces the selection; either way exactly one style is
                // required.
                string[] styles = originalStyle == null ? selectedStyles.ToArray() : [originalStyle];
                if (styles.Length != 1)
                {
                    throw new InvalidOperationException("请先选择一个风格，再规划搭配。");
                }
                string style = styles[0];
                // If the chosen style has no usable outfit reference, the user must pick one from
                // the STYLE records that do, and the combo index maps straight into eligible.
                if (!HasDirectorReference(records.FirstOrDefault(r => Id(r) == style && S(r, "kind") == "STYLE")))
                {
                    JsonElement[] eligible = records.Where(r => S(r, "kind") == "STYLE" && HasDirectorReference(r)).ToArray();
                    if (eligible.Length == 0)
                    {
                        throw new InvalidOperationException("旧风格没有可验证的穿搭参考图，请先从风格库选用带穿搭照片的风格。本次未提交或收费。");
                    }
                    var choice = new ComboBox
                    {
                        Name = "GarmentDirectorReference",
                        ItemsSource = eligible.Select(r => S(P(r), "name")).ToArray(),
                        SelectedIndex = 0
                    };
                    if (!await Dialog("补充穿搭参考", Column(
                            Text("请明确选择带穿搭原图的参考风格；原风格与结果保留。", 14, "#F2F3F5"), choice),
                            "GarmentDirectorReferenceNext", "使用所选风格继续"))
                    {
                        return;
                    }
                    CheckCatalog(id, version, selection);
                    style = Id(eligible[choice.SelectedIndex]);
                }
                // The model comes from the original argument first, then from the current
                // selection; with neither, the plan stops here.
                CloudGarmentClient.BoardModelReference model = originalModel ?? SelectedModel ??
                    throw new InvalidOperationException("请先从模特库选择模特参考图。");
                // The server capability check comes before any dialog that confirms a charge.
                if (!await client.SupportsDirectorLookAsync(id, lifetime.Token))
                {
                    throw new InvalidOperationException("后台尚未启用完整Flash搭配流程，本次未提交或收费。");
                }
                CheckCatalog(id, version, selection);
                // The reference confirmation runs only when neither original sources nor primary
                // sources exist.
                if ((originalSources == null || originalSources.Length == 0) && primarySources.Length == 0)
                {
                    await ConfirmReferences();
                }
                CheckCatalog(id, version, selection);
                // Copies the array with a collection expression, so the draft does not share the
                // caller's or the field's array.
                string[]? sources = originalSources != null
                    ? [.. originalSources]
                    : [.. primarySources];
                string[]? saved = await PickItemsAsync(id, version);
                CheckCatalog(id, version, selection);
                // A null result from the item picker means the user cancelled, and nothing is
                // saved.
                if (saved == null)
                {
                    return;
                }
                // The count comes from the original argument or the variants control, defaulting
                // to 1; for example 7 is rejected.
                int count = originalCount ?? (int)(variants.Value ?? 1);
                if (!(count is >= 1 and <= 6))
                {
                    throw new InvalidOperationException("每次可规划1至6套完整搭配。");
                }
                if (!await Dialog("完整十角色搭配规划", Text(
                        $"Qwen3.8 Flash 完成 {count} 套方案，规划费用20分。\n先查看和调整方案，每张全身海报再单独确认50分。\n发型、发色和妆容可随搭配调整，保持人物身份。\n锁定真实搭配品 {saved.Length} 件。",
                        16, "#F2F3F5"), "GarmentDirectorPlanConfirm", "确认规划 · 20分"))
                {
                    return;
                }
                CheckCatalog(id, version, selection);
                // The draft gets a fresh GUID key and is journaled before the session is created,
                // so ShowDirectorRecords can reopen it later.
                var draft = new DirectorSessionDraft(id, style, Guid.NewGuid().ToString("D"), count, sources,
                    Gender, model, saved, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null, null, null, 2);
                SaveDirectorDraft(draft);
                await CreateDirectorSessionAsync(draft, version);
            }
            finally
            {
                // Runs on every exit path, including early returns from cancelled dialogs and
                // thrown validation errors.
                directorBusy = false;
            }
        }

        private async Task ShowDirectorRecords()
        {
            if (directorBusy || dialogs.Count > 0 || garment == null)
            {
                return;
            }
            string id = garment;
            long version = detailRevision;
            // Sorted newest first, so the preselected index 0 is the latest draft for this
            // garment.
            DirectorSessionDraft[] drafts = DirectorJournal.Read().Where(d => d.Garment == id)
                .OrderByDescending(d => d.CreatedAt).ToArray();
            if (drafts.Length == 0)
            {
                status.Text = "此商品没有已保存的搭配方案。";
                return;
            }
            var choice = new ComboBox
            {
                Name = "GarmentDirectorRecordPicker",
                ItemsSource = drafts.Select(d => d.Key[..8] + " · " + (d.State ?? "结果待确认")).ToArray(),
                SelectedIndex = 0
            };
            if (!await Dialog("已保存搭配方案", Column(
                    Text("查询沿用原请求号，不自动重新规划或扣费。", 14, "#F2F3F5"), choice), "GarmentDirectorRecordOpen", "查询所选原方案"))
            {
                return;
            }
            // Ownership is checked after the dialog closes, and directorBusy is held only while
            // the selected draft is being queried.
            CheckOwnership(id, version);
            directorBusy = true;
            try
            {
                await CreateDirectorSessionAsync(drafts[choice.SelectedIndex], version);
            }
            finally
            {
                directorBusy = false;
            }
        }
    }
}
