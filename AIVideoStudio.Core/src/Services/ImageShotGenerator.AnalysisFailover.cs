/*
 * Runs the paid steps behind model photos. Vision analyses go through a failover loop in which
 * every attempt authorizes a per-call charge, then voids it or settles it. Image shots are
 * rendered or recovered through a relay under a reservation for each shot. RenderShotAsync and
 * QueryShotAsync both finish in SaveShotAsync, which writes the file, settles the reservation and
 * reports through the plan's callbacks. Task ids reach the plan as soon as they are known, so a
 * later run can resume or recover without a second submit. BuildShotRequest takes a shot's prompt
 * and image URLs from the generation spec, whose source indices are positions in the uploaded URL
 * list.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class ImageShotGenerator
{
    /// <summary>
    /// Runs one paid analysis call on the source and, when it fails, on each failover candidate in
    /// turn. Each attempt holds its own per-call authorization: a failed attempt is voided, a
    /// completed one is settled and its charge returned. A null value counts as no usable answer;
    /// it is voided and returned as is, so the caller's own check treats it as a failure. When every
    /// candidate fails, the failure code (if given) is thrown, otherwise null is returned.
    /// </summary>
    private async Task<(T Value, int Credits)?> RunAnalysisWithFailoverAsync<T>(
        ImageShotPlan plan, ImagePoseSource source, string keySuffix, string label,
        Func<ImagePoseSource, string, Task<T>> analyze, CancellationToken ct,
        string? failureCode = null, string? billingTier = null)
    {
        // The source comes first with its failover list cleared, so no candidate carries nested
        // failovers. Its failover entries follow in order, and with none the array holds just the
        // source.
        var candidates = new[] { source with { Failover = null } }.Concat(source.Failover ?? []).ToArray();
        // Keeps the message of the latest failed attempt, which is used only in the exception
        // thrown when every candidate fails.
        string? lastError = null;
        for (var i = 0; i < candidates.Length; i++)
        {
            var candidate = candidates[i];
            // Every candidate authorizes under the same key, the job id plus the suffix. A failing
            // authorize is not caught here, so it ends the whole loop.
            var authorization = await _billing.AuthorizeAsync(new BillingAuthorizeRequest(
                candidate.ProviderId, candidate.ModelId, 1, plan.JobId + keySuffix, BillingMode.PerCall,
                billingTier ?? ""), ct).ConfigureAwait(false);
            T value;
            try
            {
                // The delegate gets the provider key returned by this authorization, not a key
                // stored on the candidate.
                value = await analyze(candidate, authorization.ProviderApiKey).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Every exception except a cancellation the caller actually requested lands here,
                // including an OperationCanceledException from a timeout while ct is still live.
                // The hold is voided and the next candidate is tried.
                await VoidQuietlyAsync(authorization.UsageId).ConfigureAwait(false);
                lastError = ex.Message;
                // The suffix depends on whether a candidate remains. With three candidates,
                // failures 1 and 2 announce a switch to the backup model and failure 3 does not.
                _log?.Invoke($"模特照：{label}（{candidate.ProviderId}/{candidate.ModelId}）失败：{Short(ex.Message)}"
                             + (i + 1 < candidates.Length ? "，改用备用模型。" : "。"));
                continue;
            }
            catch (OperationCanceledException)
            {
                // A requested cancellation still voids the hold, then rethrows, so no further
                // candidate is tried.
                await VoidQuietlyAsync(authorization.UsageId).ConfigureAwait(false);
                throw;
            }
            // A null answer does not move on to the next candidate; the loop stops here with a
            // zero charge.
            if (value is null)
            {
                await VoidQuietlyAsync(authorization.UsageId).ConfigureAwait(false);
                // This returns a non-null tuple whose Value is null, so callers must check
                // found.Value as well as the outer nullable.
                return (value, 0);
            }
            // The authorization's estimate stands as the reported charge when settling fails.
            var credits = authorization.EstimatedCent;
            try
            {
                // Settling passes ct, so a cancellation here propagates and the completed analysis
                // result is not returned.
                credits = (await _billing.SettleAsync(authorization.UsageId, 1, ct).ConfigureAwait(false)).AmountCent;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other settle failure is only logged, and the value is still returned with
                // the estimated charge.
                _log?.Invoke($"模特照：{label}已完成，但结算失败（云端会对账）：{Short(ex.Message)}");
            }
            return (value, credits);
        }
        // This is reached only when every candidate threw. With a failure code the step fails;
        // without one the caller gets null and continues without this analysis.
        if (!string.IsNullOrEmpty(failureCode))
            throw new VideoStudioException($"{label}失败，尚未提交生成：{lastError}", failureCode);
        return null;
    }

    /// <summary>One analysis request, sent once; a cancelled run stops before it is sent.</summary>
    private static Task<T> SendAnalysisOnceAsync<T>(Func<Task<T>> send, string label, CancellationToken ct)
    {
        // Cancellation is checked once before the delegate runs; after that, stopping depends on
        // the delegate's own use of ct.
        ct.ThrowIfCancellationRequested();
        return send();
    }

    /// <summary>
    /// One pose analysis of the style (and body) images with the source's template and user text;
    /// an answer with no readable pose is null, which the failover treats as no result.
    /// </summary>
    private static async Task<IReadOnlyList<ImagePose>?> AnalyzePosesOnceAsync(PromptAnalysisService analysis,
        ImagePoseSource candidate, string apiKey, int count, ImagePromptMaster.Roles roles, string[] images,
        string workDirectory, CancellationToken ct)
    {
        // The candidate's template and user text override the ImagePosePlan defaults, and the
        // default user text is built for the requested count.
        var result = await SendAnalysisOnceAsync(() => analysis.AnalyzeAsync(
            new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, apiKey), images, null, "", 0, workDirectory,
            false, "video_url", candidate.Template ?? ImagePosePlan.DefaultTemplate, ct, null,
            candidate.UserText ?? ImagePosePlan.BuildUserText(count)), "动作分析", ct).ConfigureAwait(false);
        // An answer that parses to zero poses becomes null, which the failover voids and returns
        // without trying another candidate. Otherwise Resolve shapes the poses to count.
        return ImagePosePlan.Parse(result.Prompt).Count == 0 ? null : ImagePosePlan.Resolve(result.Prompt, count);
    }

    /// <summary>The void goes out even after the caller cancelled; a failed void is left to the cloud sweep.</summary>
    private async Task VoidQuietlyAsync(long usageId)
    {
        // Every exception from the void is swallowed and logged, so releasing a hold never
        // replaces the error or cancellation the caller is already handling.
        try { await _billing.VoidAsync(usageId, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _log?.Invoke("模特照：作废预授权失败（云端会自动回收）：" + Short(ex.Message)); }
    }

    /// <summary>
    /// Query-only recovery: every shot with a known task id is looked up once, nothing is submitted
    /// and nothing is authorized anew. Shots already saved count as reused.
    /// </summary>
    private async Task<ImageShotOutcome> RecoverOnlyAsync(ImageShotPlan plan, int count, string model, CancellationToken ct)
    {
        // Maps each 1-based shot index to a task id the plan has recorded.
        var known = new Dictionary<int, string>();
        for (var i = 1; i <= count; i++)
            if (plan.KnownTaskId(i) is { } id) known[i] = id;
        // The cloud lookup runs only when some shot is neither done nor known locally. Its entries
        // only fill gaps, because TryAdd keeps a local id. Indices outside 1..count and blank ids
        // are ignored, and ids are trimmed.
        if (CloudTaskIdSource != null && Enumerable.Range(1, count).Any(i => !known.ContainsKey(i) && !plan.IsDone(i)))
            foreach (var (index, taskId) in await CloudTaskIdSource(ProviderId, ct).ConfigureAwait(false))
                if (index >= 1 && index <= count && !string.IsNullOrWhiteSpace(taskId)) known.TryAdd(index, taskId.Trim());
        // ResultDirectory wins when set; otherwise the directory is resolved from OutputDirectory.
        // It is created if absent.
        var outputDirectory = plan.ResultDirectory ?? ImageShotFiles.ResolveOutputDirectory(plan.OutputDirectory);
        Directory.CreateDirectory(outputDirectory);
        // Used here only to query tasks, with this generator's Timeout.
        var uploader = new FirstFrameGenerator(_http, _billing, _log) { Timeout = Timeout };
        // Every recovered shot carries the same single replicate pose, because the original poses
        // are not rebuilt during recovery.
        var pose = ImagePosePlan.ReplicatePoses(1)[0];
        var shots = new List<ImageShotResult>();
        var reused = 0;
        var charged = 0;
        for (var index = 1; index <= count; index++)
        {
            // A recorded done path counts only if the file still exists; otherwise the shot falls
            // through to the task-id lookup.
            if (plan.DonePath(index) is { } done && File.Exists(done))
            {
                shots.Add(new ImageShotResult(index, pose, done, null, plan.KnownTaskId(index)));
                reused++;
                continue;
            }
            if (!known.TryGetValue(index, out var taskId))
            {
                // Without an id nothing can be queried, so the shot is marked terminal rather than
                // pending.
                shots.Add(new ImageShotResult(index, pose, null, "没有可续查的任务号") { IsTerminalFailure = true });
                continue;
            }
            // Queries are awaited one at a time, so shots are looked up in index order.
            var (result, cent) = await QueryShotAsync(plan, index, pose, taskId, model, uploader, outputDirectory, ct)
                .ConfigureAwait(false);
            shots.Add(result);
            charged += cent;
        }
        // The analysis charge is zero because recovery makes no analysis calls. charged sums only
        // amounts settled for shots saved in this pass.
        return new ImageShotOutcome(shots, shots.Select(s => s.Pose).ToArray(), 0, charged, reused, RecoverOnly: true);
    }

    /// <summary>
    /// Looks one recorded task up through the reservation it was submitted under. A finished image
    /// is saved and settled; a running task stays pending with its id; a rejected query is a query
    /// failure and an upstream failure is terminal.
    /// </summary>
    private async Task<(ImageShotResult Result, int ChargedCent)> QueryShotAsync(ImageShotPlan plan, int index,
        ImagePose pose, string taskId, string model, FirstFrameGenerator uploader, string outputDirectory, CancellationToken ct)
    {
        BillingAuthorization authorization;
        try
        {
            // Uses the same key as RenderShotAsync, the job id plus -shot and the index, together
            // with the recorded task id, a prompt length of 0 and a true flag.
            authorization = await _billing.AuthorizeAsync(new BillingAuthorizeRequest(
                ProviderId, model, 1, $"{plan.JobId}-shot{index}", BillingMode.PerCall,
                QualityTiers.NormalizeImage(plan.Resolution), null, 0, taskId, true, PhotoLineSet), ct).ConfigureAwait(false);
        }
        catch (VideoStudioException ex)
        {
            // A refused authorization becomes a query failure with no charge, and the task id is
            // kept for a later look-up.
            return (new ImageShotResult(index, pose, null, ex.Message, taskId) { IsQueryFailure = true }, 0);
        }
        // Trailing slashes are trimmed so the relay base joins with the query path.
        var relay = (authorization.RelayBaseUrl ?? "").TrimEnd('/');
        try
        {
            var result = await uploader.QueryImageTaskAsync(relay, taskId, authorization.ProviderApiKey, ct).ConfigureAwait(false);
            // No bytes means the task is still running. The result has neither path nor error and
            // keeps the id, so the shot stays pending.
            if (result.Bytes is not { } bytes)
                return (new ImageShotResult(index, pose, null, null, taskId), 0);
            return await SaveShotAsync(plan, index, pose, taskId, bytes, authorization, outputDirectory, ct).ConfigureAwait(false);
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "ImageTaskFailed")
        {
            // An upstream failure reported for the task is terminal, and its task id is kept in
            // the result.
            return (new ImageShotResult(index, pose, null, ex.Message, taskId) { IsTerminalFailure = true }, 0);
        }
        catch (Exception ex) when (ex is VideoStudioException or HttpRequestException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Other VideoStudioExceptions, HTTP errors and timeouts not caused by ct are query
            // failures that can be retried. A cancellation requested through ct propagates.
            return (new ImageShotResult(index, pose, null, ex.Message, taskId) { IsQueryFailure = true }, 0);
        }
    }

    /// <summary>Writes the image under the shot's own name, settles the reservation and reports the file.</summary>
    private async Task<(ImageShotResult Result, int ChargedCent)> SaveShotAsync(ImageShotPlan plan, int index, ImagePose pose,
        string? taskId, byte[] bytes, BillingAuthorization authorization, string outputDirectory, CancellationToken ct)
    {
        // The path returned by SaveImageAsync is the one reported, named from the output
        // directory, shot index and job id.
        var path = await FirstFrameGenerator.SaveImageAsync(
            ImageShotFiles.PathInOutputDirectory(outputDirectory, index, plan.JobId), bytes, ct).ConfigureAwait(false);
        // Stays zero when settling fails, so the saved shot is reported with no charge.
        var charged = 0;
        try
        {
            // Settling comes after the file is on disk, so a failed settle still leaves the image
            // saved and reported.
            charged = (await _billing.SettleAsync(authorization.UsageId, 1, ct).ConfigureAwait(false)).AmountCent;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.Invoke($"模特照：第 {index} 张已保存，但结算失败（云端会对账）：{Short(ex.Message)}");
        }
        // Passes the path and task id (empty when there is none). RenderShotAsync calls the same
        // callback earlier with an empty path to record only the id.
        plan.OnShotSaved?.Invoke(index, path, taskId ?? "");
        RecordStyleOutput(plan, index, path);
        // Size uses integer division. For example, 1,500,000 bytes logs as 1464 KB.
        _log?.Invoke($"模特照：第 {index} 张已生成：{path}（{bytes.Length / 1024} KB）");
        return (new ImageShotResult(index, pose, path, null, taskId), charged);
    }

    /// <summary>
    /// Renders one shot: authorize the shot's own reservation, resume a task already bound to it or
    /// submit with the short acknowledgement timeout, record the task id at once, then poll until
    /// the image arrives or the whole-task timeout passes (the task then stays pending with its id).
    /// </summary>
    private async Task<(ImageShotResult Result, int ChargedCent)> RenderShotAsync(ImageShotPlan plan, int index,
        ImagePose pose, (string Prompt, IReadOnlyList<string> Images) request, string model, string size, string quality,
        FirstFrameGenerator uploader, string outputDirectory, CancellationToken ct)
    {
        // A task id already recorded for this shot skips both the relay lookup and the submit
        // below.
        var taskId = plan.KnownTaskId(index);
        BillingAuthorization authorization;
        try
        {
            // The prompt length and the recorded task id go into the request. The flag is set for
            // shots whose earlier authorization was left unconfirmed, and OnReservationUnconfirmed
            // lets the plan mark this shot if the reservation cannot be confirmed now.
            authorization = await _billing.AuthorizeAsync(new BillingAuthorizeRequest(
                ProviderId, model, 1, $"{plan.JobId}-shot{index}", BillingMode.PerCall,
                QualityTiers.NormalizeImage(plan.Resolution), null, request.Prompt.Length, taskId,
                plan.UnconfirmedAuthorizationShots.Contains(index), PhotoLineSet)
            {
                OnReservationUnconfirmed = () => plan.OnAuthorizationUnconfirmed?.Invoke(index)
            }, ct).ConfigureAwait(false);
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudAuthorizationUnknown")
        {
            // An unknown authorization outcome returns a result flagged as unconfirmed with no
            // charge. Nothing is voided, since no usage id came back.
            return (new ImageShotResult(index, pose, null, ex.Message, taskId) { IsAuthorizationUnconfirmed = true }, 0);
        }
        var relay = (authorization.RelayBaseUrl ?? "").TrimEnd('/');
        if (relay.Length == 0)
        {
            // Without a relay nothing can be sent, so the hold is voided before throwing. This
            // ends the caller's run rather than failing only this shot.
            await VoidQuietlyAsync(authorization.UsageId).ConfigureAwait(false);
            throw new VideoStudioException("模特照需要走云端中转，但这个接入没有配线路。请让管理员在后台为图片接入配置线路。", "ImageShotNoRelay");
        }
        if (taskId == null)
        {
            // Looks for a task already bound to this usage, such as a submit that reached the
            // relay before a crash, so it is resumed instead of sent again. Only this provider's
            // tasks with a non-blank id count, and the first one wins.
            var bound = await _billing.TryListRelayTasksByUsageAsync(authorization.UsageId, ct).ConfigureAwait(false);
            taskId = bound.Items.FirstOrDefault(t => t.ProviderId == ProviderId && !string.IsNullOrWhiteSpace(t.TaskId))?.TaskId;
        }
        if (taskId == null)
        {
            // Body for the relay's image-generation endpoint; the image URLs are copied into a
            // List.
            var body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["prompt"] = request.Prompt,
                ["size"] = size,
                ["quality"] = quality,
                ["images"] = request.Images.ToList()
            };
            FirstFrameGenerator.ImageCallResult submitted;
            try
            {
                // SubmitAckTimeout bounds only this submit call; the polling below uses the longer
                // Timeout.
                submitted = await uploader.PostBodyForImageDetailedAsync($"{relay}/v1/images/generations", body,
                    authorization.ProviderApiKey, ct, $"第 {index} 张模特照", SubmitAckTimeout).ConfigureAwait(false);
            }
            catch (VideoStudioException ex)
            {
                // The submission was refused, so nothing runs upstream and the reservation is released.
                await VoidQuietlyAsync(authorization.UsageId).ConfigureAwait(false);
                // No task id exists for a refused submission, so the terminal result carries none.
                return (new ImageShotResult(index, pose, null, ex.Message) { IsTerminalFailure = true }, 0);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // A transport failure after sending leaves the outcome unknown: the reservation
                // stays, so a paid task is never voided, and the shot is not counted as failed for good.
                return (new ImageShotResult(index, pose, null, "提交结果未确认（费用已保留，不会重复提交）：" + ex.Message), 0);
            }
            // The relay may answer with the image itself. It is then saved and settled at once,
            // with no polling.
            if (submitted.Bytes is { } direct)
                return await SaveShotAsync(plan, index, pose, submitted.TaskId, direct, authorization, outputDirectory, ct).ConfigureAwait(false);
            taskId = submitted.TaskId;
            // With neither image nor task id the shot stays unresolved and the reservation is
            // kept.
            if (string.IsNullOrWhiteSpace(taskId))
                return (new ImageShotResult(index, pose, null, "上游没有返回任务号，结果待确认（费用已保留，不会重复提交）。"), 0);
            // The id is handed over before any polling, so a crash can recover without a second charge.
            plan.OnShotSaved?.Invoke(index, "", taskId);
        }
        // The polling window is measured from here, after the submit or resume, and lasts one
        // Timeout.
        var deadline = DateTime.UtcNow + Timeout;
        // Only the most recent query error is kept, for the pending message.
        string? lastQueryError = null;
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before each query, so the first look is one interval after
            // submitting. Because ct is passed, a cancellation during the wait throws out of the
            // loop.
            await Task.Delay(RecoverPollInterval, ct).ConfigureAwait(false);
            try
            {
                // A result without bytes means the task is still running, and the loop continues.
                var result = await uploader.QueryImageTaskAsync(relay, taskId, authorization.ProviderApiKey, ct).ConfigureAwait(false);
                if (result.Bytes is { } bytes)
                    return await SaveShotAsync(plan, index, pose, taskId, bytes, authorization, outputDirectory, ct).ConfigureAwait(false);
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "ImageTaskFailed")
            {
                // Upstream reported the task failed, so the hold is voided and the shot is
                // terminal.
                await VoidQuietlyAsync(authorization.UsageId).ConfigureAwait(false);
                return (new ImageShotResult(index, pose, null, ex.Message, taskId) { IsTerminalFailure = true }, 0);
            }
            catch (Exception ex) when (ex is VideoStudioException or HttpRequestException
                                       || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Transient query errors do not stop polling; they are only remembered for the
                // final message.
                lastQueryError = ex.Message;
            }
        }
        // At the deadline the shot stays pending with its id and no charge. The message is null
        // when no query ever failed, otherwise it carries the last error with a prefix.
        return (new ImageShotResult(index, pose, null, lastQueryError == null ? null : "上游还在生成：" + lastQueryError, taskId), 0);
    }

    /// <summary>
    /// The prompt and image list of one shot: a recorded prompt first, then the creative plan, the
    /// prepared execution prompt, the new-pose analysis and the spec renderer; a task without a
    /// spec uses the master template with its accessory, identity and scene blocks. Sources are
    /// positions in the upload order, so they index the uploaded URLs directly.
    /// </summary>
    private (string Prompt, IReadOnlyList<string> Images) BuildShotRequest(ImageShotPlan plan, int index, int count,
        ImagePose pose, IReadOnlyList<string> urls, string? accessoryBlock, ImageIdentityTraits? identity,
        IReadOnlyDictionary<int, string>? sceneBlocks, string? continuityUrl)
    {
        // A null spec selects the master-template branch at the end.
        var spec = plan.GenerationSpec;
        (string Prompt, IReadOnlyList<string> Images) request;
        // A recorded prompt for this index takes priority over every other source, and its source
        // indices point straight into urls.
        if (spec?.RecordedValidationPrompts?.FirstOrDefault(s => s.Index == index) is { } recorded)
            request = (recorded.Prompt, recorded.SourceIndices.Select(i => urls[i]).ToArray());
        else if (spec is { PhotoCreativeVersion: 1, CreativePlan: { } creative })
        {
            // Creative shots are stored 0-based, so shot index 3 reads Shots[2].
            var shot = creative.Shots[index - 1];
            request = (PhotoCreativePromptRenderer.Render(spec, plan.Roles, shot), shot.SourceIndices.Select(i => urls[i]).ToArray());
        }
        else if (spec is { FinalPromptPreparationVersion: > 0 } && !string.IsNullOrWhiteSpace(spec.FinalPromptJson))
        {
            // First throws if the parsed execution prompt has no entry for this index.
            var shot = ImageExecutionPrompt.Parse(spec.FinalPromptJson, spec, plan.Roles, index).First(s => s.Index == index);
            request = (shot.Prompt, shot.SourceIndices.Select(i => urls[i]).ToArray());
        }
        else if (spec is { NewPoseAnalysisVersion: > 0 } && !string.IsNullOrWhiteSpace(spec.NewPoseAnalysisJson))
        {
            // Same rule: the parsed analysis must contain this index or First throws.
            var shot = NewPoseAnalysis.Parse(spec.NewPoseAnalysisJson, spec, plan.Roles, _log).First(s => s.Index == index);
            request = (shot.Prompt, shot.SourceIndices.Select(i => urls[i]).ToArray());
        }
        else if (spec != null)
        {
            // Indices of the uploaded files this shot draws on.
            var files = ModelPhotoSpecFactory.SelectShotSourceIndices(spec, plan.Roles, index);
            // StyleCount is recounted over selected indices inside the style range. With BodyCount
            // 2, StyleCount 3 and files {0, 2, 4, 5}, only 2 and 4 fall in [2, 5), giving
            // StyleCount 2.
            var selectedRoles = plan.Roles with
            {
                StyleCount = files.Count(i => i >= plan.Roles.BodyCount && i < plan.Roles.BodyCount + plan.Roles.StyleCount)
            };
            // Optional index of a head image in urls, chosen from the shot's identity source.
            var head = spec.HeadIndex(ModelPhotoSpecFactory.SelectShotIdentityIndex(spec, plan.Roles, index));
            // A missing fixed action passes a null URL and index -1 to the renderer.
            var action = spec.FixedActionIndex(index);
            var rendered = ModelPhotoPromptRenderer.Render(selectedRoles, files.Select(i => urls[i]).ToArray(), pose,
                spec.Template, spec.AccessorySource, head is { } h ? urls[h] : null, spec.AllowGarmentOnlyIdentity,
                spec.OutfitHasPerson, spec.SourceContractVersion > 0 && spec.IdentityContracts.Count > 0,
                action is { } a ? urls[a] : null, action ?? -1, null,
                spec.ReferenceStyle?.StyleBrief is { HasContent: true }, spec.RandomIdentityEnglish);
            // Product captures with a product analysis get a supplement appended on a new line.
            var prompt = spec.CaptureMode == PhotoCaptureMode.Product && spec.ProductAnalysisVersion > 0
                ? rendered.Prompt + "\n" + ProductPresentationAnalysis.Supplement(spec, files, rendered.SourceIndices)
                : rendered.Prompt;
            request = (prompt, rendered.Images);
        }
        else
            request = (ImagePromptMaster.BuildForShot(plan.Roles, pose, index, count, plan.MasterTemplate, accessoryBlock,
                identity, plan.Roles.StyleCount, SceneBlockFor(sceneBlocks, index)), urls.ToArray());
        // Without a continuity image the request is returned unchanged.
        if (continuityUrl == null) return request;
        // The continuity image is appended last, so its label is one past the current count. Three
        // images give @image4.
        var label = $"@image{request.Images.Count + 1}";
        // Each enabled continuity flag adds its own line naming that label. With both off, the
        // prompt is unchanged but the image is still appended.
        var continuity = (plan.IdentityContinuity ? $"\n{label} 是本批第 1 张成片：保持与它完全相同的人物身份、脸型、发型与妆容。" : "")
            + (plan.AddedPieceContinuity ? $"\n{label} 是本批第 1 张成片：文字搭配出的单品与它保持同款、同色、同材质。" : "");
        return (request.Prompt + continuity, request.Images.Append(continuityUrl).ToArray());
    }

    /// <summary>
    /// Late generation assets (head crops, fixed actions, backgrounds, extra uploads) are uploaded
    /// after the references, in spec order; identical content reuses the URL already uploaded.
    /// </summary>
    private static async Task UploadLateGenerationAssetsCoreAsync(ModelPhotoGenerationSpec spec, List<string> urls,
        Dictionary<string, string> uploadByHash, Func<ModelPhotoAsset, CancellationToken, Task<string>> upload,
        Action<string> stage, Action<string>? log, CancellationToken ct)
    {
        // Receives the number of URLs already uploaded, so late assets follow the references.
        var late = LateGenerationAssets(spec, urls.Count);
        for (var i = 0; i < late.Count; i++)
        {
            var asset = late[i];
            // A reused URL is still appended, so every late asset takes its own position in urls
            // and spec indices stay aligned.
            if (uploadByHash.TryGetValue(asset.Hash, out var reused)) { urls.Add(reused); continue; }
            stage($"正在上传补充素材 {i + 1} / {late.Count}…");
            urls.Add(await upload(asset, ct).ConfigureAwait(false));
            // Records the new URL under its hash so a later asset with the same content reuses it.
            uploadByHash[asset.Hash] = urls[^1];
        }
        if (late.Count > 0) log?.Invoke($"模特照：补充素材 {late.Count} 张已上传（共 {urls.Count} 张参考）");
    }

    /// <summary>At most <paramref name="max"/> style images, spread evenly over the style range in order.</summary>
    private static string[] SampleStyleForAnalysis(IReadOnlyList<string> paths, ImagePromptMaster.Roles roles, int max)
    {
        // Style images sit right after the body images in the path list.
        var styles = paths.Skip(roles.BodyCount).Take(roles.StyleCount).ToArray();
        // When all styles fit, or max is below 2, they are taken from the front, at least one.
        // With max 0, one image is still returned if any exists.
        if (styles.Length <= max || max < 2) return styles.Take(Math.Max(max, 1)).ToArray();
        // Spacing includes both ends. 10 styles with max 4 gives i*9/3, picking positions 0, 3, 6
        // and 9; 5 styles with max 3 picks 0, 2 and 4.
        return Enumerable.Range(0, max).Select(i => styles[(int)Math.Round(i * (styles.Length - 1) / (double)(max - 1))]).ToArray();
    }

    /// <summary>The creative task's sources must still be the files it was prepared from, with valid options.</summary>
    private static void ValidateCreativeContractInputs(ImageShotPlan plan, ModelPhotoGenerationSpec spec)
    {
        // The plan count is clamped the same way before it is compared with the prepared count.
        if (spec.Count != ImageShotRequest.ClampCount(plan.Count) || spec.CaptureMode != plan.Roles.CaptureMode)
            throw PhotoCreativeValidator.Invalid("Creative shot count or capture mode differs from the prepared task.");
        // Each asset is checked against the path at the same position: the file must exist and its
        // hash must match the one stored at preparation.
        if (spec.Assets.Count != plan.ImagePaths.Count
            || spec.Assets.Where((asset, i) => !File.Exists(plan.ImagePaths[i])
                || ModelPhotoSpecFactory.HashFile(plan.ImagePaths[i]) != asset.Hash).Any())
            throw PhotoCreativeValidator.Invalid("Creative source images changed after preparation.");
        PhotoCreativeValidator.ValidateOptions(spec, plan.Roles);
    }

    /// <summary>The imported outfit must be one of this task's own readable images.</summary>
    private static void ValidateImportedOutfit(ImageShotPlan plan, string path)
    {
        // The path must match one of the task's paths exactly, compared ordinally, and still
        // exist.
        if (!File.Exists(path) || !plan.ImagePaths.Contains(path, StringComparer.Ordinal))
            throw new VideoStudioException("导入的搭配参考图不在本次素材里或已不可读，请重新选择。", "OutfitReferenceInvalid");
    }

    /// <summary>Reads the accessory table once from the outfit reference, or from the style images.</summary>
    private async Task<string?> ResolveAccessoryBlockAsync(ImageShotPlan plan, CancellationToken ct)
    {
        // Without an analysis model there is no accessory block.
        if (plan.PoseSource is not { } source) return null;
        // An outfit reference is analysed alone; otherwise the leading style images are used, up
        // to MaxAccessoryImagesPerAnalysis.
        var images = plan.OutfitReferenceImagePath is { } outfit
            ? new[] { outfit }
            : plan.ImagePaths.Skip(plan.Roles.BodyCount).Take(Math.Min(plan.Roles.StyleCount, MaxAccessoryImagesPerAnalysis)).ToArray();
        if (images.Length == 0) return null;
        // No failure code is given, so failure on every candidate yields null instead of an
        // exception.
        var outcome = await RunAnalysisWithFailoverAsync<string?>(plan, source, "-accessory", "配饰分析",
            async (candidate, apiKey) => ImagePromptMaster.AccessoryBlock(await SendAnalysisOnceAsync(() =>
                new VisionModelClient(_http, _log) { ReviewOutput = false }.WritePromptAsync(
                    new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, apiKey), AccessorySystemPrompt, AccessoryUserText,
                    images.Select((p, i) => AnalysisMedia.Image(p, $"accessory reference {i + 1}")).ToArray(), "video_url", ct),
                "配饰分析", ct).ConfigureAwait(false), _log), ct).ConfigureAwait(false);
        // Covers both a null outcome (every candidate failed) and a null value (no block could be
        // read).
        if (outcome is not { } found || found.Value is null) { _log?.Invoke("模特照：配饰分析没有可用结果，配饰按参考图自然保留。"); return null; }
        // Credits is the settled amount, or the estimate if settling failed.
        _log?.Invoke($"模特照：配饰分析完成（扣 {found.Credits} 分）");
        return found.Value;
    }

    /// <summary>Reads hair, face markers and makeup once from the identity image.</summary>
    private async Task<ImageIdentityTraits?> ResolveIdentityBlockAsync(ImageShotPlan plan, CancellationToken ct)
    {
        // An identity analysis needs both an analysis model and at least one identity image.
        if (plan.PoseSource is not { } source || plan.Roles.IdentityCount < 1) return null;
        // The identity image sits right after the body and style images, at index BodyCount +
        // StyleCount.
        var image = plan.ImagePaths[plan.Roles.BodyCount + plan.Roles.StyleCount];
        var outcome = await RunAnalysisWithFailoverAsync<ImageIdentityTraits?>(plan, source, "-identity", "形象分析",
            async (candidate, apiKey) =>
            {
                var traits = ImagePromptMaster.ReadIdentityTraits(await SendAnalysisOnceAsync(() =>
                    new VisionModelClient(_http, _log) { ReviewOutput = false }.WritePromptAsync(
                        new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, apiKey), IdentitySystemPrompt, IdentityUserText,
                        new[] { AnalysisMedia.Image(image, "identity reference") }, "video_url", ct),
                    "形象分析", ct).ConfigureAwait(false));
                // Empty traits become null, so the failover voids the charge and the caller logs
                // that no result was found.
                return traits.IsEmpty ? null : traits;
            }, ct).ConfigureAwait(false);
        // Same double check as for accessories: no outcome, or an outcome with no traits.
        if (outcome is not { } found || found.Value is null) { _log?.Invoke("模特照：形象分析没有可用结果，身份只按形象图保持。"); return null; }
        _log?.Invoke($"模特照：形象分析完成（扣 {found.Credits} 分）");
        return found.Value;
    }

    /// <summary>
    /// One scene description per style image (at most <see cref="MaxSceneImagesPerAnalysis"/>),
    /// keyed by the shots paired with that image.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, string>?> ResolveSceneBlocksAsync(ImageShotPlan plan, CancellationToken ct)
    {
        // Needs an analysis model and at least one style image.
        if (plan.PoseSource is not { } source || plan.Roles.StyleCount < 1) return null;
        var plates = new Dictionary<int, string>();
        // Analyses at most MaxSceneImagesPerAnalysis plates; plate p reads ImagePaths[BodyCount +
        // p - 1]. Plates without a result are left out.
        for (var plate = 1; plate <= Math.Min(plan.Roles.StyleCount, MaxSceneImagesPerAnalysis); plate++)
            if (await ResolveOneSceneBlockAsync(plan, source, plan.ImagePaths[plan.Roles.BodyCount + plate - 1], plate, ct)
                    .ConfigureAwait(false) is { } block)
                plates[plate] = block;
        var blocks = new Dictionary<int, string>();
        // Each shot takes the block of its paired reference number; shots whose plate has no block
        // get none.
        for (var shot = 1; shot <= ImageShotRequest.ClampCount(plan.Count); shot++)
            if (plates.TryGetValue(ImageShotPairing.ReferenceNumber(shot, plan.Roles.StyleCount), out var block))
                blocks[shot] = block;
        // Null when no shot received a block, so callers can skip scene text entirely.
        return blocks.Count == 0 ? null : blocks;
    }

    /// <summary>
    /// Analyses the photography references once per spec and turns them into one pose per shot,
    /// each shot taking its paired reference. Saved references that still match the files (and
    /// carry valid motion variants when asked for) are reused at no charge.
    /// </summary>
    private async Task<(IReadOnlyList<ImagePose> Poses, int AnalysisChargedCent)> ResolveReplicationReferencesAsync(
        ImageShotPlan plan, ModelPhotoGenerationSpec spec, int count, CancellationToken ct)
    {
        var paths = plan.ImagePaths.Skip(plan.Roles.BodyCount).Take(plan.Roles.StyleCount).ToArray();
        // Hashes are recomputed from the current files and compared with those stored on the
        // references.
        var hashes = paths.Select(ModelPhotoSpecFactory.HashFile).ToArray();
        var restyle = spec.AccessorySource == ModelPhotoAccessorySource.Restyle;
        // Motion variants apply only when restyling, the motion version is set and there is more
        // than one shot.
        var motion = restyle && spec.RestylingMotionVersion > 0 && count > 1;
        // A local function, so the poses are built only when returned, on the reuse path or after
        // the analysis has updated the spec.
        IReadOnlyList<ImagePose> Poses() => Enumerable.Range(1, count).Select(i => ReplicationPose(spec, paths, count, motion, i)).ToArray();
        // Reuse needs one saved reference per style image, none mismatched by hash, and valid
        // motion on all of them when motion is required. It returns at no charge.
        if (spec.ReplicationReferences.Count == paths.Length
            && !spec.ReplicationReferences.Where((r, i) => IsMismatchedReference(r, i, hashes)).Any()
            && (!motion || !spec.ReplicationReferences.Where((r, i) => LacksValidMotion(r, i, paths, count)).Any()))
            return (Poses(), 0);
        // Reached only when the saved references cannot be reused; a missing analysis model
        // throws.
        var source = plan.PoseSource ?? throw new VideoStudioException("复刻参考分析模型尚未配置。", "ReplicationReferenceAnalysisUnavailable");
        var analysisDirectory = Path.Combine(plan.OutputDirectory, "replication-analysis");
        Directory.CreateDirectory(analysisDirectory);
        // When restyling, customer assets with the garment, outfit or detail role are analysed as
        // well.
        var customers = restyle
            ? spec.Assets.Where(a => a.Role is "garment" or "outfit" or "detail").ToArray()
            : Array.Empty<ModelPhotoAsset>();
        // Reference images come first and customer images after, so positions in analysisPaths
        // follow that order.
        var analysisPaths = paths.Select((p, i) => PrepareReferenceAnalysis(analysisDirectory, hashes, p, i))
            .Concat(customers.Select((a, i) => PrepareCustomerAnalysis(analysisDirectory, a, i))).ToArray();
        // The user text is a JSON manifest describing each reference's shots and each appended
        // customer input.
        var user = JsonSerializer.Serialize(new
        {
            References = paths.Select((_, i) => DescribeReferenceShots(paths, count, hashes[i], i)),
            Appended = customers.Select((a, i) => DescribeAppendedInput(paths, a, i))
        });
        // Passing a failure code means total failure throws here rather than returning null.
        var outcome = await RunAnalysisWithFailoverAsync(plan, source, "-replication", "复刻参考分析",
            (candidate, key) => AnalyzeReplicationReferencesAsync(candidate, key, restyle, motion, count, spec, paths,
                analysisDirectory, user, analysisPaths, hashes, ct), ct, "ReplicationReferenceAnalysisFailed").ConfigureAwait(false);
        // The new references replace those on the spec, and OnSpecChanged notifies the plan of the
        // change.
        spec.ReplicationReferences = outcome!.Value.Value.ToList();
        plan.OnSpecChanged?.Invoke();
        _log?.Invoke($"模特照：复刻参考分析完成（扣 {outcome.Value.Credits} 分）");
        return (Poses(), outcome.Value.Credits);
    }

    /// <summary>Creative-planning input: each plan image reduced for analysis under its source number.</summary>
    private string CreativeInputPath(string directory, string path, int index) =>
        ImageCompressor.PrepareForAnalysis(path, Path.Combine(directory, $"source-{index + 1}"), _log, 1280);

    /// <summary>
    /// Reduces a spec asset for analysis. The file name includes the first 12 characters of its
    /// hash, so different assets at the same position get separate files, and the label carries the
    /// source number and role.
    /// </summary>
    private AnalysisMedia ReferenceStyleMedia(string directory, ModelPhotoAsset asset, int index) =>
        AnalysisMedia.Image(ImageCompressor.PrepareForAnalysis(asset.Path,
            Path.Combine(directory, $"source-{index + 1}-{asset.Hash[..12]}"), _log, 1280), $"@source{index + 1} role={asset.Role}");

    /// <summary>
    /// Asks for a creative plan as a JSON object. ExecutionCheck parses each answer and returns the
    /// parse error, or null when it parses. Output tokens are 2500 per shot, clamped to 8000–32000:
    /// 2 shots give 8000, 6 give 15000, 20 give 32000.
    /// </summary>
    private async Task<string> AnalyzeCreativePlanAsync(ImageShotPlan plan, ImagePoseSource candidate, string key,
        string system, string manifest, string[] paths, CancellationToken ct)
    {
        var spec = plan.GenerationSpec!;
        var client = new VisionModelClient(_http, _log)
        {
            ReviewOutput = false,
            MaxOutputTokens = Math.Min(32000, Math.Max(8000, spec.Count * 2500)),
            ExecutionCheck = answer =>
            {
                try { PhotoCreativePlanner.Parse(answer, spec, plan.Roles); return null; }
                catch (VideoStudioException ex) { return ex.Message; }
            }
        };
        var options = new Dictionary<string, object> { ["temperature"] = PhotoCreativePlanner.TemperatureFor(spec) };
        // Models whose id starts with qwen (case-insensitive) and the ark provider get thinking
        // disabled in the request options.
        if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) || candidate.ProviderId == "ark")
            options["thinking"] = new { type = "disabled" };
        return await client.WritePromptAsync(new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, key, options) { JsonObject = true },
            system, manifest, paths, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reference-style analysis returns a JSON object, with temperature 0.1, an 8000-token cap and
    /// the same thinking rule as the creative plan.
    /// </summary>
    private async Task<string> AnalyzeReferenceStyleAsync(ImagePoseSource candidate, string key, string system,
        string manifest, AnalysisMedia[] media, CancellationToken ct)
    {
        var options = new Dictionary<string, object> { ["temperature"] = 0.1 };
        if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) || candidate.ProviderId == "ark")
            options["thinking"] = new { type = "disabled" };
        return await new VisionModelClient(_http, _log) { ReviewOutput = false, MaxOutputTokens = 8000 }.WritePromptAsync(
            new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, key, options) { JsonObject = true },
            system, manifest, media, "video_url", ct, false).ConfigureAwait(false);
    }
}
