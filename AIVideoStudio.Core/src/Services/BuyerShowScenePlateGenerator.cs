/*
 * Generates one background plate for a buyer-show template inside a billing hold. GenerateAsync
 * authorizes one per-call charge under a fresh local job id and posts the prompt to the relay's
 * image-generation endpoint. When no image comes back directly, it gets a cloud task id from the
 * call or from FindTaskIdAsync and polls that task. A non-empty image is saved as a PNG under the
 * app's buyer-show instances folder and then the hold is settled; any exception before that voids
 * the hold and is rethrown.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Creates one clean background plate for a vendor's commercial template.
/// </summary>
/// <remarks>
/// The image endpoint can return in seconds or take much longer on a busy line.
/// We therefore let the gateway resolve the same job into its cloud task and
/// poll it directly when the image client does not report a task id.
/// </remarks>
public sealed class BuyerShowScenePlateGenerator
{
    /// <summary>
    /// At 5 s between queries, the ten-minute budget allows roughly 120 task checks before the
    /// timeout error.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);
    private readonly HttpClient http;
    private readonly IBillingGateway billing;
    private readonly Action<string>? log;

    public BuyerShowScenePlateGenerator(HttpClient http, IBillingGateway billing, Action<string>? log = null)
    {
        this.http = http;
        this.billing = billing;
        this.log = log;
    }

    public async Task<BuyerShowScenePlateResult> GenerateAsync(
        string prompt, string aspect, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw new VideoStudioException("这套模板还没有场景描述，无法生成新场景。",
                "BuyerShowScenePromptMissing", null);

        // The job id goes into the authorization and is the only key FindTaskIdAsync uses to list
        // this call's cloud tasks, so it is fresh for every generation.
        var jobId = "buyer-show-scene-" + Guid.NewGuid().ToString("N");
        progress?.Report("正在预留场景生成费用…");
        var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
            "aiimage-shot", "image-2.5-sunburst", 1, jobId, BillingMode.PerCall, "2K", null, 0, null, false, "C",
            null, null, null, 0, false, false, null, null), cancellationToken)
            .ConfigureAwait(false);
        // Becomes true once settlement has been attempted, even if it failed, so the outer catch
        // voids the hold only when no image reached settlement.
        var settled = false;
        try
        {
            var relay = authorization.RelayBaseUrl?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(relay))
                throw new VideoStudioException("当前接入没有配置图片线路，无法生成场景。", "BuyerShowSceneLineMissing", null);

            var uploader = new FirstFrameGenerator(http, billing, log) { Timeout = TimeSpan.FromMinutes(20) };
            var model = string.IsNullOrWhiteSpace(authorization.ModelId)
                ? "image-2.5-sunburst"
                : authorization.ModelId!;
            var body = new Dictionary<string, object?>
            {
                ["model"] = model,
                ["prompt"] = prompt,
                ["size"] = ImageSizeRule.ResolveSize("2K", aspect),
                ["quality"] = "xhigh",
                ["images"] = Array.Empty<string>(),
                ["n"] = 1,
            };
            progress?.Report("正在生成一间新的场景，可能需要半分钟…");
            FirstFrameGenerator.ImageCallResult? call = null;
            try
            {
                call = await uploader.PostBodyForImageDetailedAsync(
                    relay.TrimEnd('/') + "/v1/images/generations",
                    body,
                    authorization.ProviderApiKey,
                    cancellationToken,
                    "买家秀场景生成",
                    TimeSpan.FromSeconds(45),
                    true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Image clients turn a client-side HTTP deadline into an OCE.
                // Keep the charged task recoverable; the user's own Cancel is
                // still delivered through cancellationToken and stops cleanly.
            }

            // At this point the call has either returned bytes, returned only a task id, or left
            // nothing because a client-side timeout was swallowed above.
            var bytes = call?.Bytes;
            var taskId = call?.TaskId;
            if (bytes is null && string.IsNullOrWhiteSpace(taskId))
            {
                // The plain image client may hide the task id. Ask the gateway
                // only for this captured local job.
                progress?.Report("正在确认云端任务号…");
                taskId = await FindTaskIdAsync(jobId, cancellationToken).ConfigureAwait(false);
            }
            if (bytes is null && !string.IsNullOrWhiteSpace(taskId))
            {
                // Task.Delay observes the caller's token, so a user cancel during polling throws
                // here and reaches the void path.
                var deadline = DateTimeOffset.UtcNow + MaxWait;
                while (DateTimeOffset.UtcNow < deadline)
                {
                    var task = await uploader.QueryImageTaskAsync(
                        relay, taskId, authorization.ProviderApiKey, cancellationToken).ConfigureAwait(false);
                    if (task.Bytes is { Length: > 0 } result) { bytes = result; break; }
                    progress?.Report("新场景还在生成，继续等待…");
                    await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                }
            }
            // Reached when polling ran out or when no task id was found at all; the throw voids
            // the hold through the outer catch.
            if (bytes is not { Length: > 0 })
                throw new VideoStudioException("新场景生成等待超时，本次不扣费；请稍后重试。",
                    "BuyerShowSceneTimeout", null);

            var directory = Path.Combine(AppPaths.RootDirectory, "buyer-show", "instances");
            Directory.CreateDirectory(directory);
            // Local time to the second plus 8 hex digits of a new GUID keeps plates made in the
            // same second in separate files.
            var path = Path.Combine(directory, "scene-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                                               + "-" + Guid.NewGuid().ToString("N")[..8] + ".png");
            // Writing before settling means a charge is settled only for an image that is on disk;
            // a failed write voids the hold instead.
            await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
            try
            {
                await billing.SettleAsync(authorization.UsageId, 1, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log?.Invoke("买家秀场景已生成，但结算失败（云端会对账）："
                    + ex.Message);
            }
            settled = true;
            progress?.Report("新场景已生成。");
            return new BuyerShowScenePlateResult(path, authorization.PricePerCallCent, taskId);
        }
        catch
        {
            if (!settled)
            {
                try
                {
                    // CancellationToken.None lets the void go out even when the failure was the
                    // caller's own cancellation.
                    await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    log?.Invoke("买家秀场景生成失败后作废预授权失败（云端会对账）："
                        + ex.Message);
                }
            }
            throw;
        }
    }

    private async Task<string?> FindTaskIdAsync(string jobId, CancellationToken cancellationToken)
    {
        // Only the cloud billing client can list tasks; any other gateway returns null here, which
        // ends GenerateAsync in its timeout error. The cloud list is checked every 3 s for up to
        // two minutes, and its first entry is taken.
        if (billing is not CloudBillingClient cloud) return null;
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(2);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var tasks = await cloud.ListImageTasksAsync(jobId, cancellationToken).ConfigureAwait(false);
            var match = tasks.FirstOrDefault();
            if (match is not null) return match.TaskId;
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        }
        return null;
    }
}
