/*
 * Runs a model grooming preview job through generation, recovery and archiving, pinned to the
 * billing identity captured when it was started. RunAsync checks that the job belongs to the
 * current owner and model, then keeps one in-flight Task per JobId. RunCoreAsync picks the next
 * step from the job's stored state: release an authorization, archive an existing image, poll a
 * cloud task, or submit a new one. Every step reads the identity from the AsyncLocal lease rather
 * than from the current session, and writes its progress to ModelGroomingPreviewJobStore so an
 * interrupted job can be resumed.
 */
using System.Collections.Concurrent;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>Executes a privately-owned model grooming preview independently of its visible form.</summary>
public static partial class ModelGroomingPreviewRunner
{
    /// <summary>
    /// Holds the identity snapshot and original job for the async flow of one run; the helpers that
    /// bill, build generators or archive throw if it is unset, so they only work inside RunAsync.
    /// </summary>
    private static readonly AsyncLocal<Lease?> ActiveLease = new();
    private static readonly ConcurrentDictionary<string, Lazy<Task<ModelGroomingPreviewJob>>> Runs =
        new(StringComparer.Ordinal);

    public static Task<ModelGroomingPreviewJob> RunAsync(
        ModelGroomingPreviewJob job,
        LibraryModel model,
        CloudModelLibraryClient modelClient,
        Action<string>? stage = null)
    {
        // Captured synchronously before any await, so a later identity switch cannot change who
        // this run bills or saves for.
        var context = ModelGroomingContext.Capture();
        // An empty OwnerKey is rejected even if the context's key is also empty, so an unowned job
        // never submits.
        if (job.OwnerKey.Length == 0 ||
            job.OwnerKey != context.OwnerKey ||
            job.ModelId != model.ModelId ||
            job.ModelScope != model.Scope)
        {
            throw new InvalidOperationException("这条妆发任务不属于当前计费身份或模特，未提交新的生成。");
        }
        // Runs are keyed by JobId, so concurrent calls for one job share one Task instead of
        // submitting or charging twice. A finished entry is removed, so a later call with the same
        // JobId carries the job on from its stored state (for example, releases it).
        return Runs.GetOrAdd(job.JobId, _ => new Lazy<Task<ModelGroomingPreviewJob>>(
            async () =>
            {
                // The previous value is restored in finally, so a nested or reused flow does not
                // keep this run's lease.
                var previous = ActiveLease.Value;
                ActiveLease.Value = new Lease(context, job);
                try
                {
                    // Passes job.Clone() rather than the caller's object; later steps such as
                    // setting UsageId during recovery act on that clone.
                    return await RunCoreAsync(job.Clone(), model, modelClient, stage).ConfigureAwait(false);
                }
                finally
                {
                    ActiveLease.Value = previous;
                    // Removing only after completion lets concurrent callers share the running
                    // Task, while a later call starts fresh from the stored state.
                    Runs.TryRemove(job.JobId, out var _);
                }
            },
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// Pairs the captured context with the job as passed in; CreateGenerator hands that job to the
    /// receipt billing.
    /// </summary>
    private sealed record Lease(ModelGroomingContext Context, ModelGroomingPreviewJob Job);

    /// <summary>
    /// Carries a job on from wherever it stopped: a release-pending job only releases its earlier
    /// authorization; an image already generated is archived; a job with a cloud task or a
    /// reservation resumes that task and never submits again; anything else is a new submission.
    /// A failure is recorded on the job, which keeps its state for the next resume.
    /// </summary>
    private static async Task<ModelGroomingPreviewJob> RunCoreAsync(
        ModelGroomingPreviewJob job,
        LibraryModel model,
        CloudModelLibraryClient? modelClient,
        Action<string>? stage)
    {
        // Returns the given object without reading the store.
        if (job.State == "done") return job;
        try
        {
            if (job.State is "price-release-pending" or "failure-release-pending")
            {
                stage?.Invoke("正在释放上次授权…");
                await ReleaseFailedAsync(job, job.Error ?? "上次授权已释放，可重新制作。").ConfigureAwait(false);
                // The release steps write only to the store, so the stored record is returned when
                // present.
                return ModelGroomingPreviewJobStore.Get(job.JobId) ?? job;
            }
            // An image already on disk is archived directly, which avoids a second generation and
            // charge.
            if (!string.IsNullOrWhiteSpace(job.ResultPath) && File.Exists(job.ResultPath))
                return await ArchiveAsync(job, model, modelClient, job.ResultPath, stage).ConfigureAwait(false);
            return job.HasRemoteTask
                ? await ResumeCloudTaskAsync(job, model, modelClient, stage).ConfigureAwait(false)
                : await GenerateNewAsync(job, model, modelClient, stage).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The message is recorded before rethrowing, so the caller still sees the exception
            // and the store keeps the reason.
            ModelGroomingPreviewJobStore.Update(job.JobId, item => item.Error = ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Marks failure-release-pending first, so if voiding throws, the next RunCoreAsync retries the
    /// release instead of resubmitting.
    /// </summary>
    private static async Task ReleaseFailedAsync(ModelGroomingPreviewJob job, string error)
    {
        ModelGroomingPreviewJobStore.Update(job.JobId, x =>
        {
            x.State = "failure-release-pending";
            x.Error = error;
        });
        // Voiding is skipped when no usage was reserved; the stored UsageId is cleared afterwards
        // in either case.
        if (job.UsageId > 0)
        {
            var lease = ActiveLease.Value ?? throw new InvalidOperationException("缺少妆发任务身份快照。");
            await lease.Context.Billing().VoidAsync(job.UsageId, CancellationToken.None).ConfigureAwait(false);
        }
        ModelGroomingPreviewJobStore.Update(job.JobId, x =>
        {
            x.UsageId = 0;
            x.State = "failed";
        });
    }

    private static async Task<ModelGroomingPreviewJob> GenerateNewAsync(
        ModelGroomingPreviewJob job,
        LibraryModel model,
        CloudModelLibraryClient? modelClient,
        Action<string>? stage)
    {
        ModelGroomingPreviewJobStore.Update(job.JobId, item =>
        {
            // A job still in an authorization state keeps it, and the stage text says the earlier
            // reservation is looked up instead of requested again.
            item.State = job.State is "authorizing" or "authorization-pending" ? job.State : "generating";
            item.Error = null;
        });
        stage?.Invoke(job.State is "authorizing" or "authorization-pending"
            ? "正在查询原费用预留（不重新申请）…"
            : "正在提交妆发预览（50 分）…");
        var generator = CreateGenerator();
        var path = await generator.GenerateAsync(
            job.Prompt,
            new[] { job.IdentityPath, job.BoardPath },
            job.OutputPath,
            aspectRatio: "3:4",
            jobId: job.JobId,
            cancellationToken: CancellationToken.None,
            onSubmitted: (taskId, usageId) =>
            {
                // Errors while recording the task number are logged and swallowed so they do not
                // abort a generation that has already been submitted.
                try
                {
                    ModelGroomingPreviewJobStore.MarkSubmitted(job.JobId, taskId, usageId);
                    // MarkSubmitted always records the ids, but the state moves to generating only
                    // when a non-blank task id came back.
                    if (!string.IsNullOrWhiteSpace(taskId))
                        ModelGroomingPreviewJobStore.Update(job.JobId, item => item.State = "generating");
                }
                catch (Exception ex)
                {
                    Logger.Write("模特妆发：记录预览任务号失败：" + ex.Message);
                }
            }).ConfigureAwait(false);
        // Reaching here without a file means the submission may already be billed, so it throws
        // rather than retrying.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException("预览已提交但没有找到本地成片。");
        return await ArchiveAsync(job, model, modelClient, path, stage).ConfigureAwait(false);
    }

    private static async Task<ModelGroomingPreviewJob> ResumeCloudTaskAsync(
        ModelGroomingPreviewJob job,
        LibraryModel model,
        CloudModelLibraryClient? modelClient,
        Action<string>? stage)
    {
        var cloud = ActiveLease.Value?.Context.Billing()
                    ?? throw new InvalidOperationException("缺少妆发任务身份快照。");
        // Blank ids and ids starting with relay_accept_ count as no task id (see
        // IsUpstreamTaskId).
        var taskId = IsUpstreamTaskId(job.TaskId) ? job.TaskId.Trim() : "";
        // A reservation with no usable task id is polled every 3 seconds for up to 2 minutes, so
        // at most about 40 lookups; if none turns up it throws instead of resubmitting, to avoid a
        // second charge.
        if (taskId.Length == 0 && job.UsageId > 0)
        {
            stage?.Invoke("正在核对上次提交的妆发预览…");
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (taskId.Length == 0 && DateTime.UtcNow < deadline)
            {
                taskId = await FindTaskIdAsync(cloud, job).ConfigureAwait(false);
                if (taskId.Length > 0) break;
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            if (taskId.Length == 0)
                throw new VideoStudioException("云端还没有记录到这张妆发预览的任务号；为避免重复扣费没有重新提交，请稍后再打开重试。", "ImageTaskPending");
            ModelGroomingPreviewJobStore.Update(job.JobId, item => item.TaskId = taskId);
        }
        // Reached only when there is neither a usable task id nor a reservation, so nothing remote
        // can be recovered.
        if (taskId.Length == 0) return await GenerateNewAsync(job, model, modelClient, stage).ConfigureAwait(false);

        stage?.Invoke("正在取回原妆发预览（不会重复提交）…");
        // A fresh authorization tied to the existing task through RecoveryTaskId supplies the
        // relay address and key needed to query it.
        var authorization = await cloud.AuthorizeAsync(new BillingAuthorizeRequest(
            ProviderId: "aiimage-shot",
            ModelId: "image-2.5-sunburst",
            EstimatedSeconds: 1,
            JobId: job.JobId,
            Mode: BillingMode.PerCall,
            Tier: QualityTiers.NormalizeImage("4K"),
            RecoveryTaskId: taskId),
            CancellationToken.None).ConfigureAwait(false);
        var relay = authorization.RelayBaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(relay))
            throw new InvalidOperationException("云端没有返回取图线路，无法取回这张妆发预览。");
        // The new UsageId is stored and also set on the local job, so ReleaseFailedAsync voids
        // this authorization if the task later fails.
        ModelGroomingPreviewJobStore.Update(job.JobId, item =>
        {
            item.State = "generating";
            item.UsageId = authorization.UsageId;
            item.Error = null;
        });
        job.UsageId = authorization.UsageId;
        var generator = CreateGenerator();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 3 seconds until the generator's own Timeout has elapsed since the
        // authorization succeeded.
        while (watch.Elapsed < generator.Timeout)
        {
            FirstFrameGenerator.ImageCallResult result;
            try
            {
                result = await generator.QueryImageTaskAsync(relay, taskId, authorization.ProviderApiKey, CancellationToken.None).ConfigureAwait(false);
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "ImageTaskFailed")
            {
                await ReleaseFailedAsync(job, ex.Message).ConfigureAwait(false);
                throw new VideoStudioException("云端确认这张妆发预览已失败，原授权已释放，可重新制作。", "ImageTaskFailed");
            }
            catch (VideoStudioException ex)
            {
                Logger.Write("模特妆发：预览查询暂不可用：" + ex.Message);
                result = new FirstFrameGenerator.ImageCallResult(null, taskId, null);
            }
            catch (HttpRequestException)
            {
                result = new FirstFrameGenerator.ImageCallResult(null, taskId, null);
            }
            if (result.Bytes is not null)
            {
                stage?.Invoke("妆发预览已生成，正在保存…");
                var path = await FirstFrameGenerator.SaveImageAsync(job.OutputPath, result.Bytes, CancellationToken.None).ConfigureAwait(false);
                try
                {
                    // A settle failure is only logged, so a retrieved image is still archived
                    // rather than lost.
                    await cloud.SettleAsync(authorization.UsageId, 1, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Write("模特妆发：预览已取回，但结算失败（云端对账）：" + ex.Message);
                }
                return await ArchiveAsync(job, model, modelClient, path, stage).ConfigureAwait(false);
            }
            stage?.Invoke("云端仍在生成妆发预览，关闭窗口后会自动恢复…");
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        // On timeout the authorization is kept and the job stays generating with its task id, so a
        // later run can resume polling.
        throw new VideoStudioException("妆发预览结果暂未取回，云端状态待确认。", "ImageTaskPending");
    }

    private static async Task<string> FindTaskIdAsync(
        CloudBillingClient cloud,
        ModelGroomingPreviewJob job)
    {
        // Looks up by reservation first, then by JobId; each lookup's failure is logged and the
        // next one is tried, and "" means neither found an aiimage-shot task with a usable id.
        try
        {
            var byUsage = (await cloud.ListRelayTasksByUsageAsync(job.UsageId).ConfigureAwait(false))
                .FirstOrDefault(item => string.Equals(item.ProviderId, "aiimage-shot", StringComparison.Ordinal) &&
                                        IsUpstreamTaskId(item.TaskId));
            if (byUsage is not null) return byUsage.TaskId;
        }
        catch (Exception ex) { Logger.Write("模特妆发：按预授权查任务号失败：" + ex.Message); }
        try
        {
            var byLocal = (await cloud.ListImageTasksAsync(job.JobId).ConfigureAwait(false))
                .FirstOrDefault(item => string.Equals(item.ProviderId, "aiimage-shot", StringComparison.Ordinal) &&
                                        IsUpstreamTaskId(item.TaskId));
            if (byLocal is not null) return byLocal.TaskId;
        }
        catch (Exception ex) { Logger.Write("模特妆发：按任务号查询失败：" + ex.Message); }
        return "";
    }

    private static async Task<ModelGroomingPreviewJob> ArchiveAsync(
        ModelGroomingPreviewJob job,
        LibraryModel model,
        CloudModelLibraryClient? modelClient,
        string imagePath,
        Action<string>? stage)
    {
        // Path and hash are stored before the identity check, so a later resume finds the file and
        // goes straight back to archiving.
        ModelGroomingPreviewJobStore.Update(job.JobId, item =>
        {
            item.ResultPath = imagePath;
            item.ResultSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(imagePath)));
            item.State = "uploading";
            item.Error = null;
        });
        var context = ActiveLease.Value?.Context
                      ?? throw new InvalidOperationException("缺少妆发任务身份快照。");
        // If the captured identity is no longer current, the image stays in this job with an
        // explanatory error and nothing is uploaded.
        if (!context.IsCurrent)
        {
            ModelGroomingPreviewJobStore.Update(job.JobId, x =>
                x.Error = "预览已保留，回到原计费身份后可继续保存。");
            return ModelGroomingPreviewJobStore.Get(job.JobId) ?? job;
        }
        stage?.Invoke("正在保存妆发预览到云端…");
        try
        {
            if (modelClient is null) throw new InvalidOperationException("登录后才能把妆发图保存到云端。");
            var imageHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(imagePath)));
            // A look with the same hash (hex compared case-insensitively), the same asset and
            // style (null treated as empty) and the same trimmed description is reused, so a retry
            // after a partial upload does not save it twice.
            var existing = (await modelClient.ListLooksAsync(model).ConfigureAwait(false))
                .FirstOrDefault(x => x.ImageSha256.Equals(imageHash, StringComparison.OrdinalIgnoreCase) &&
                                     (x.AssetId ?? "") == (job.AssetId ?? "") &&
                                     (x.StyleId ?? "") == (job.StyleId ?? "") &&
                                     x.Description.Trim() == job.Description.Trim());
            var saved = existing ?? await modelClient.SaveLookAsync(
                model,
                job.AssetId,
                job.StyleId,
                job.StyleName,
                job.Description,
                imagePath).ConfigureAwait(false);
            // Checked again because the identity may have changed while the upload was awaited.
            if (!context.IsCurrent) return ModelGroomingPreviewJobStore.Get(job.JobId) ?? job;
            ModelGroomingPreviewStore.Save(job.ModelId, job.AssetId, job.StyleId, job.StyleName,
                imagePath, job.Description, job.ModelName, saved.PreviewId, true,
                model.Scope, job.OwnerKey);
            // Drops a local-only entry left by an earlier failed sync of this job, which used the
            // same local- key as the fallback below.
            ModelGroomingPreviewStore.ForgetLocalMetadata("local-" + job.JobId, job.OwnerKey);
            ModelGroomingPreviewJobStore.Complete(job.JobId, imagePath);
            stage?.Invoke("妆发预览已生成，已保存到「已生成预览」。");
        }
        catch (Exception ex)
        {
            // When this identity is no longer current, saving it under the current identity would
            // cross the privacy boundary. The completed private result remains in this job for
            // the same identity's retry instead.
            try
            {
                if (!context.IsCurrent) return ModelGroomingPreviewJobStore.Get(job.JobId) ?? job;
                // The fallback entry is keyed local-plus-JobId with the cloud flag false; the job
                // keeps its uploading state and the error text, so a later run archives again.
                ModelGroomingPreviewStore.Save(job.ModelId, job.AssetId, job.StyleId, job.StyleName,
                    imagePath, job.Description, job.ModelName, "local-" + job.JobId, false,
                    model.Scope, job.OwnerKey);
            }
            catch (Exception localEx)
            {
                Logger.Write("模特妆发：预览本地归档失败：" + localEx.Message);
            }
            ModelGroomingPreviewJobStore.Update(job.JobId, item =>
                item.Error = "已生成并保存在本机，但云端同步失败：" + ex.Message);
            Logger.Write($"模特妆发：预览云端同步失败 job={job.JobId}：{ex}");
            stage?.Invoke("妆发预览已生成并保存在本机；云端同步失败，可稍后重试。");
        }
        return ModelGroomingPreviewJobStore.Get(job.JobId) ?? job;
    }

    /// <summary>
    /// Builds a generator bound to the leased identity's HTTP client and billing, fixed to 4K and
    /// the aiimage-shot provider; it throws if called outside a lease.
    /// </summary>
    private static FirstFrameGenerator CreateGenerator() => new(
        ActiveLease.Value?.Context.Http ?? throw new InvalidOperationException("缺少妆发任务身份快照。"),
        new ModelGroomingReceiptBilling(ActiveLease.Value.Context.Billing(), ActiveLease.Value.Job),
        Logger.Write)
    {
        Resolution = "4K",
        ProviderId = "aiimage-shot",
        ModelId = "image-2.5-sunburst"
    };

    /// <summary>
    /// Only the prefix is checked; any other non-blank id is accepted as an upstream task id.
    /// </summary>
    private static bool IsUpstreamTaskId(string? taskId)
        => !string.IsNullOrWhiteSpace(taskId) && !taskId.StartsWith("relay_accept_", StringComparison.Ordinal);
}
