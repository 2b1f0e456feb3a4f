/*
 * Wraps the cloud /billing endpoints: each method sends one request through a shared CloudRequest,
 * whose base URL and token are re-read from settings on every request, and copies the JSON reply
 * field by field into model records, falling back to the request's own values where the reply
 * leaves a field out. AuthorizeAsync is the only method that keeps state: a successful reservation
 * is remembered per job id so BindCurrentUsageToJob can log it later, and the returned usage id is
 * what SettleAsync and VoidAsync later take. Upload settings are cached for the whole process,
 * keyed by account scope. The image and relay lookups read back the upstream task ids the cloud
 * recorded for a local job.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 云端计费客户端：余额、单价、用量与账本、分析线路、素材上传配置；
/// 任务的预授权（冻结）、结算、作废，以及中转 / 图片任务的反查。
/// 余额不足等拒绝由云端以 <c>{"detail"}</c> 返回，这里抛出 <see cref="VideoStudioException"/>（CloudRejected），
/// 客户端自己从不放行。
/// </summary>
public sealed class CloudBillingClient : IBillingGateway, IDetailProductionBillingSession
{
    /// <summary>
    /// Static, so every client instance in the process shares one cache; entries are kept apart
    /// only by the ReferenceCacheScope key passed in.
    /// </summary>
    private static readonly AssetUploadConfigCache UploadConfigs = new();
    /// <summary>
    /// Passed to SendAsync so that an HTTP 409 from /billing/void surfaces as the CloudVoidPending
    /// error code instead of a generic failure.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> VoidStatusCodes = new Dictionary<int, string> { [409] = "CloudVoidPending" };

    /// <summary>
    /// A delegate rather than a snapshot, so changing account or server in settings takes effect on
    /// the next request without rebuilding the client.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly Action<string>? _log;
    private readonly CloudRequest _cloud;
    // The usage each job id last reserved through this client; BindCurrentUsageToJob(null, ..) names it.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _currentUsage = new(StringComparer.Ordinal);

    /// <summary>
    /// The CloudRequest gets a lambda that calls CloudRequest.From(_settings()) each time, not a
    /// fixed base URL and token.
    /// </summary>
    public CloudBillingClient(HttpClient http, Func<AppSettings> settings, Action<string>? log = null)
    {
        _settings = settings;
        _log = log;
        _cloud = new CloudRequest(http, () => CloudRequest.From(_settings()), log);
    }

    /// <summary>
    /// 当前云端地址 + 账号的缓存范围：换了账号或服务器，参考图上传缓存等不会串用。
    /// </summary>
    public string ReferenceCacheScope
    {
        get
        {
            // A missing URL or token hashes as an empty string, so signed-out settings still yield
            // a stable scope.
            var (baseUrl, token) = CloudRequest.From(_settings());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((baseUrl ?? "").TrimEnd('/') + "\n" + (token ?? ""))))[..24];
        }
    }

    public async Task<AccountBalance> GetBalanceAsync(CancellationToken token)
    {
        var json = await _cloud.GetAsync("/billing/balance", token).ConfigureAwait(false);
        return new AccountBalance(
            CloudRequest.Int(json, "balanceCent"),
            CloudRequest.OptionalInt(json, "quotaCent"),
            CloudRequest.OptionalInt(json, "spentCent"),
            CloudRequest.OptionalInt(json, "reservedCent"));
    }

    /// <summary>
    /// The tier defaults to an empty string and is always sent, even when empty. The reply's
    /// requestedTier falls back to the tier that was asked for, and mode falls back to per-second.
    /// </summary>
    public async Task<UnitPrice> GetUnitPriceAsync(string providerId, string modelId, CancellationToken token, string tier = "")
    {
        var json = await _cloud.GetAsync(
            $"/billing/unit-price?providerId={CloudRequest.Escape(providerId)}&modelId={CloudRequest.Escape(modelId)}&tier={CloudRequest.Escape(tier)}",
            token).ConfigureAwait(false);
        return new UnitPrice(
            CloudRequest.Text(json, "mode", UnitPrice.PerSecondMode),
            CloudRequest.Int(json, "pricePerSecondCent"),
            CloudRequest.Int(json, "pricePerCallCent"),
            CloudRequest.OptionalText(json, "matchedProviderId"),
            CloudRequest.OptionalText(json, "matchedModelId"),
            CloudRequest.Text(json, "requestedTier", tier ?? ""),
            CloudRequest.Text(json, "tier"));
    }

    /// <summary>
    /// Explicit implementation for the detail-production session, which has no tier parameter, so
    /// its calls always use the default empty tier.
    /// </summary>
    Task<UnitPrice> IDetailProductionBillingSession.GetUnitPriceAsync(string providerId, string modelId, CancellationToken token) =>
        GetUnitPriceAsync(providerId, modelId, token);

    /// <summary>
    /// 申请预授权。余额不足或价格不符时云端拒绝，抛出 CloudRejected；请求发出后结果未知时
    /// 调用 <see cref="BillingAuthorizeRequest.OnReservationUnconfirmed"/> 并抛出 CloudAuthorizationUnknown。
    /// </summary>
    public async Task<BillingAuthorization> AuthorizeAsync(BillingAuthorizeRequest request, CancellationToken token)
    {
        // When the caller gives no unconfirmed-reservation callback, a no-op is passed so
        // SendAsync always has a delegate to call.
        var json = await _cloud.SendAsync(HttpMethod.Post, "/billing/authorize", Payload(request), token,
            request.OnReservationUnconfirmed ?? (() => { })).ConfigureAwait(false);
        var authorization = ReadAuthorization(json, request);
        // A usage id of zero or less is treated as a bad reply even if the HTTP call succeeded,
        // because settle and void need a real id.
        if (authorization.UsageId <= 0)
        {
            throw new VideoStudioException("云端没有返回费用授权编号，请联系管理员。", "CloudBadResponse");
        }
        // Only non-blank job ids are recorded; a later authorization for the same job replaces the
        // earlier id.
        if (!string.IsNullOrWhiteSpace(request.JobId)) _currentUsage[request.JobId] = authorization.UsageId;
        return authorization;
    }

    /// <summary>
    /// 在任务日志里记下预授权与任务的归属（usageId 为空时取该任务号最近一次预授权），
    /// 供对账时按任务找到扣费。只写日志，不改金额、不授予任何额度。
    /// </summary>
    public void BindCurrentUsageToJob(long? usageId, string jobId)
    {
        // An explicit positive usageId wins; otherwise the job's last recorded reservation is
        // used, and a null jobId is looked up as "". Example: usageId null, job "J1" last
        // authorized with 42, so usage is 42.
        var usage = usageId is > 0 ? usageId.Value : _currentUsage.TryGetValue(jobId ?? "", out var current) ? current : 0;
        // Nothing is logged when no usage id can be found or the job id is blank.
        if (usage <= 0 || string.IsNullOrWhiteSpace(jobId)) return;
        _log?.Invoke($"预授权 usage={usage} 归属任务 {jobId}。");
    }

    /// <summary>只读核对一张图片的原预留状态，不新建预留。</summary>
    public async Task<PhotoReservationState> InspectPhotoReservationAsync(BillingAuthorizeRequest request, CancellationToken token)
    {
        var json = await _cloud.PostAsync("/billing/photo-reservations/inspect", Payload(request), token).ConfigureAwait(false);
        // The state is compared in lower case, so "READY" also counts as Ready; any other text,
        // including an empty one, maps to Unknown.
        return CloudRequest.Text(json, "state").ToLowerInvariant() switch
        {
            "ready" => PhotoReservationState.Ready,
            "released" => PhotoReservationState.Released,
            _ => PhotoReservationState.Unknown,
        };
    }

    public async Task<BillingSettlement> SettleAsync(long usageId, int actualSeconds, CancellationToken token)
    {
        // The reply falls back to the usageId and actualSeconds that were sent, and to status
        // "settled" when the cloud omits them.
        var json = await _cloud.PostAsync("/billing/settle", new { usageId, actualSeconds }, token).ConfigureAwait(false);
        return new BillingSettlement(
            CloudRequest.Long(json, "usageId", usageId),
            CloudRequest.Int(json, "actualSeconds", actualSeconds),
            CloudRequest.Int(json, "amountCent"),
            CloudRequest.Int(json, "balanceCent"),
            CloudRequest.Text(json, "status", "settled"));
    }

    /// <summary>作废预授权（退回冻结额）。云端暂时无法确认上游终态时返回 409，抛出 CloudVoidPending。</summary>
    public async Task VoidAsync(long usageId, CancellationToken token = default)
    {
        // No reply body is read; success means only that the request did not throw.
        await _cloud.SendAsync(HttpMethod.Post, "/billing/void", new { usageId }, token, null, VoidStatusCodes).ConfigureAwait(false);
    }

    public async Task<int> VoidAbandonedAsync(CancellationToken token)
    {
        var json = await _cloud.PostAsync("/billing/void-abandoned", new { }, token).ConfigureAwait(false);
        // The message is logged only when at least one reservation was voided.
        var count = CloudRequest.Int(json, "voided");
        if (count > 0) _log?.Invoke($"已作废 {count} 笔未完成的预授权。");
        return count;
    }

    public async Task<UsageReport> GetUsageAsync(int page, int pageSize, CancellationToken token)
    {
        // Page numbers below 1 are raised to 1, for example page 0 requests page=1; pageSize is
        // passed as given.
        var json = await _cloud.GetAsync($"/billing/usage?page={Math.Max(1, page)}&pageSize={pageSize}", token).ConfigureAwait(false);
        var records = CloudRequest.Items(json).Select(item => new UsageRecord(
            CloudRequest.Long(item, "id"),
            CloudRequest.Text(item, "status"),
            CloudRequest.Text(item, "mode", UnitPrice.PerSecondMode),
            CloudRequest.Int(item, "units"),
            CloudRequest.Int(item, "amountCent"),
            CloudRequest.Text(item, "jobId"),
            CloudRequest.Long(item, "createdAt"),
            CloudRequest.OptionalText(item, "providerId"),
            CloudRequest.OptionalText(item, "modelId"),
            CloudRequest.OptionalText(item, "kind"),
            CloudRequest.OptionalText(item, "kindLabel"))).ToArray();
        // Summary totals come from a nested "summary" object, separate from the paged items.
        var summary = CloudRequest.Child(json, "summary");
        return new UsageReport(
            records,
            new UsageSummary(
                CloudRequest.Int(summary, "jobs"),
                CloudRequest.Int(summary, "spentCent"),
                CloudRequest.Int(summary, "seconds"),
                CloudRequest.Int(summary, "reservedCent")),
            CloudRequest.Int(json, "page", Math.Max(1, page)),
            CloudRequest.Int(json, "pageSize", pageSize),
            CloudRequest.Int(json, "total"),
            Math.Max(1, CloudRequest.Int(json, "totalPages", 1)));
    }

    public async Task<LedgerReport> GetLedgerAsync(int page, int pageSize, CancellationToken token)
    {
        // Uses the same paging rules as GetUsageAsync: page is clamped to at least 1 and pageSize
        // is sent unchanged.
        var json = await _cloud.GetAsync($"/billing/ledger?page={Math.Max(1, page)}&pageSize={pageSize}", token).ConfigureAwait(false);
        var entries = CloudRequest.Items(json).Select(item => new LedgerEntry(
            CloudRequest.Long(item, "entryId"),
            CloudRequest.Int(item, "deltaCent"),
            CloudRequest.Int(item, "balanceAfterCent"),
            CloudRequest.Text(item, "reason"),
            CloudRequest.Text(item, "reasonLabel"),
            CloudRequest.Text(item, "operator"),
            CloudRequest.Long(item, "createdAt"))).ToArray();
        // Income, top-up and adjustment totals are read from the top level of the reply, not per
        // entry.
        return new LedgerReport(
            entries,
            CloudRequest.Int(json, "incomeCent"),
            CloudRequest.Int(json, "topupCent"),
            CloudRequest.Int(json, "adjustCent"),
            CloudRequest.Int(json, "page", Math.Max(1, page)),
            CloudRequest.Int(json, "pageSize", pageSize),
            CloudRequest.Int(json, "total"),
            Math.Max(1, CloudRequest.Int(json, "totalPages", 1)));
    }

    public async Task<CloudUsageByJob> FindUsageByJobAsync(string jobId, CancellationToken token)
    {
        // The job id is escaped into the path, and the reply's jobId falls back to the id that was
        // asked for.
        var json = await _cloud.GetAsync("/billing/usage/by-job/" + CloudRequest.Escape(jobId), token).ConfigureAwait(false);
        return new CloudUsageByJob(
            CloudRequest.Long(json, "usageId"),
            CloudRequest.Text(json, "jobId", jobId),
            CloudRequest.Text(json, "providerId"),
            CloudRequest.Text(json, "modelId"),
            CloudRequest.Text(json, "status"),
            CloudRequest.Int(json, "amountCent"),
            CloudRequest.Int(json, "authorizedCent"),
            CloudRequest.Text(json, "tier"),
            CloudRequest.Text(json, "mode"));
    }

    /// <summary>本账号可用的分析线路（不含密钥：密钥随每次预授权下发）。</summary>
    public async Task<AnalysisOptionSet> GetAnalysisOptionsAsync(CancellationToken token)
    {
        var json = await _cloud.GetAsync("/billing/analysis-options", token).ConfigureAwait(false);
        // extraBody is deserialized only when it is a JSON object; any other kind, or a missing
        // field, gives null.
        var options = CloudRequest.Items(json, "options").Select(item => new AnalysisOption(
            CloudRequest.Text(item, "optionId"),
            CloudRequest.Text(item, "label"),
            CloudRequest.Text(item, "providerId"),
            CloudRequest.Text(item, "modelId"),
            CloudRequest.Text(item, "baseUrl"),
            CloudRequest.Bool(item, "hasApiKey"),
            CloudRequest.Bool(item, "supportsWholeVideo"),
            CloudRequest.Child(item, "extraBody").ValueKind == JsonValueKind.Object
                ? CloudRequest.Read<Dictionary<string, object>>(CloudRequest.Child(item, "extraBody"))
                : null,
            CloudRequest.Strings(item, "purposes"))).ToArray();
        // Prompt keys are matched ignoring case; only string values are kept, and a repeated key
        // keeps its last value.
        var prompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (CloudRequest.Child(json, "prompts") is { ValueKind: JsonValueKind.Object } promptMap)
        {
            foreach (var prompt in promptMap.EnumerateObject())
            {
                if (prompt.Value.ValueKind == JsonValueKind.String) prompts[prompt.Name] = prompt.Value.GetString()!;
            }
        }
        // The keyed-provider check also ignores case, and a null provider is looked up as "", so
        // it matches only if the cloud listed an empty name.
        var keyed = new HashSet<string>(CloudRequest.Strings(json, "keyedProviders"), StringComparer.OrdinalIgnoreCase);
        return new AnalysisOptionSet(options)
        {
            Prompts = prompts,
            ProviderHasApiKey = provider => keyed.Contains(provider ?? ""),
            RelayBaseUrl = CloudRequest.Text(json, "relayBaseUrl"),
            FamilyClassifier = CloudRequest.Bool(json, "familyClassifier"),
        };
    }

    /// <summary>素材上传地址与令牌；按 <see cref="ReferenceCacheScope"/> 在进程内缓存。</summary>
    public Task<AssetUploadConfig> GetAssetUploadConfigAsync(CancellationToken token) =>
        UploadConfigs.GetAsync(ReferenceCacheScope, async () =>
        {
            // The fetch runs with CancellationToken.None; the caller's token is handed only to the
            // cache's GetAsync.
            var json = await _cloud.GetAsync("/billing/asset-upload-config", CancellationToken.None).ConfigureAwait(false);
            return new AssetUploadConfig(CloudRequest.Text(json, "uploadUrl"), CloudRequest.Text(json, "uploadToken"));
        }, token);

    public async Task<IReadOnlyList<CloudRelayTask>> ListRelayTasksByUsageAsync(long usageId, CancellationToken token = default)
    {
        // Each task's usageId falls back to the id in the path when an item omits it.
        var items = await _cloud.ListAsync($"/billing/usage/{usageId}/relay-tasks", token).ConfigureAwait(false);
        return items.Select(item => new CloudRelayTask(
            CloudRequest.Long(item, "usageId", usageId),
            CloudRequest.Text(item, "taskId"),
            CloudRequest.Text(item, "providerId"),
            CloudRequest.Text(item, "status"),
            CloudRequest.Text(item, "jobId"),
            CloudRequest.Long(item, "createdAt"))).ToArray();
    }

    /// <summary>同 <see cref="ListRelayTasksByUsageAsync"/>，查询失败时返回 (false, 空表) 而不抛出。</summary>
    public async Task<(bool Success, IReadOnlyList<CloudRelayTask> Items)> TryListRelayTasksByUsageAsync(long usageId, CancellationToken token)
    {
        // Unlike ListRelayTasksByUsageAsync, request failures are logged and reported as (false,
        // empty) so the caller can go on without them.
        try
        {
            return (true, await ListRelayTasksByUsageAsync(usageId, token).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is VideoStudioException or HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            // The message names the usage id so the failed lookup can be found in the job log.
            _log?.Invoke($"按预授权 {usageId} 反查上游任务号失败：{ex.Message}");
            return (false, Array.Empty<CloudRelayTask>());
        }
    }

    /// <summary>云端按本机任务号记下的图片任务（含 -shotN 子任务）。</summary>
    public async Task<IReadOnlyList<CloudImageTask>> ListImageTasksAsync(string jobId, CancellationToken token = default)
    {
        // Each task's jobId falls back to the queried id when an item omits it.
        var items = await _cloud.ListAsync("/billing/image-tasks?jobId=" + CloudRequest.Escape(jobId), token).ConfigureAwait(false);
        return items.Select(item => new CloudImageTask(
            CloudRequest.Text(item, "taskId"),
            CloudRequest.Text(item, "providerId"),
            CloudRequest.Text(item, "jobId", jobId),
            CloudRequest.Int(item, "shot"),
            CloudRequest.Long(item, "usageId"),
            CloudRequest.Text(item, "status"),
            CloudRequest.Long(item, "createdAt"))).ToArray();
    }

    /// <summary>云端按本机任务号记下、但没有张序号的图片任务（如单张搭配图）。</summary>
    public async Task<IReadOnlyList<CloudImageTask>> ListUnnumberedImageTasksAsync(string jobId, CancellationToken token = default) =>
        (await ListImageTasksAsync(jobId, token).ConfigureAwait(false)).Where(task => task.Shot <= 0).ToArray();

    /// <summary>某本机任务下每一张已记下的上游任务号（按张序号）。</summary>
    public async Task<IReadOnlyList<(int Index, string TaskId)>> GetCloudTaskIdsAsync(string jobId, string providerId, CancellationToken token)
    {
        // All of the job's tasks are fetched once, then filtered on the client side.
        var tasks = await ListImageTasksAsync(jobId, token).ConfigureAwait(false);
        // Only numbered shots with a non-blank task id are kept; a blank providerId matches every
        // provider, otherwise the match is exact and case-sensitive. When a shot appears more than
        // once, the last one in reply order wins, and the result is sorted by shot. Example: shot
        // 2 has "a" then "b" and shot 1 has "c", giving [(1,"c"),(2,"b")].
        return tasks
            .Where(task => task.Shot > 0 && !string.IsNullOrWhiteSpace(task.TaskId)
                && (string.IsNullOrWhiteSpace(providerId) || string.Equals(task.ProviderId, providerId, StringComparison.Ordinal)))
            .GroupBy(task => task.Shot)
            .Select(group => (group.Key, group.Last().TaskId))
            .OrderBy(item => item.Key)
            .ToArray();
    }

    /// <summary>
    /// 由云端按商品图判断品类（如 dress / bag）；没有图片或云端判断不出时返回 "auto"。
    /// </summary>
    public async Task<string> ClassifyProductFamilyAsync(IReadOnlyList<string> imagePaths, CancellationToken token)
    {
        // Paths that do not exist are skipped silently; each remaining file is read whole and sent
        // as base64 with its file name.
        var images = imagePaths.Where(File.Exists).Select(path => new
        {
            name = Path.GetFileName(path),
            dataBase64 = Convert.ToBase64String(File.ReadAllBytes(path)),
        }).ToArray();
        // When no file exists, no request is made.
        if (images.Length == 0) return "auto";
        var json = await _cloud.PostAsync("/billing/classify-product-family", new { images }, token).ConfigureAwait(false);
        var family = CloudRequest.Text(json, "family").Trim();
        // A reply that is blank after trimming also gives "auto".
        return family.Length == 0 ? "auto" : family;
    }

    /// <summary>
    /// The property names form the JSON body of both authorize and inspect; renaming one changes
    /// what the cloud receives.
    /// </summary>
    private static object Payload(BillingAuthorizeRequest request) => new
    {
        providerId = request.ProviderId,
        modelId = request.ModelId,
        estimatedSeconds = request.EstimatedSeconds,
        jobId = request.JobId,
        mode = ModeText(request.Mode),
        tier = request.Tier,
        avoidLineId = request.AvoidLineId,
        promptCharacters = request.PromptCharacters,
        recoveryTaskId = request.RecoveryTaskId,
        recoverReservationOnly = request.RecoverReservationOnly,
        photoLineSet = request.PhotoLineSet,
        platformPurpose = request.PlatformPurpose,
        preferredLineId = request.PreferredLineId,
        routeGroup = request.RouteGroup,
        referenceImages = request.ReferenceImages,
        referenceVideo = request.ReferenceVideo,
        referenceAudio = request.ReferenceAudio,
        aspectRatio = request.AspectRatio,
        resolution = request.Resolution,
        idempotencyKey = request.IdempotencyKey,
    };

    /// <summary>
    /// Only PerCall maps to the per-call text; every other BillingMode value is sent as per-second.
    /// </summary>
    private static string ModeText(BillingMode mode) => mode == BillingMode.PerCall ? UnitPrice.PerCallMode : UnitPrice.PerSecondMode;

    /// <summary>
    /// Provider, model, tier and estimated seconds fall back to the request's values when the reply
    /// leaves them out.
    /// </summary>
    private static BillingAuthorization ReadAuthorization(JsonElement json, BillingAuthorizeRequest request) => new()
    {
        UsageId = CloudRequest.Long(json, "usageId"),
        ProviderId = CloudRequest.Text(json, "providerId", request.ProviderId),
        ModelId = CloudRequest.Text(json, "modelId", request.ModelId),
        Mode = string.Equals(CloudRequest.Text(json, "mode"), UnitPrice.PerCallMode, StringComparison.OrdinalIgnoreCase)
            ? BillingMode.PerCall
            : CloudRequest.Text(json, "mode").Length == 0 ? request.Mode : BillingMode.PerSecond,
        Tier = CloudRequest.Text(json, "tier", request.Tier),
        PricePerSecondCent = CloudRequest.Int(json, "pricePerSecondCent"),
        PricePerCallCent = CloudRequest.Int(json, "pricePerCallCent"),
        EstimatedSeconds = CloudRequest.Int(json, "estimatedSeconds", request.EstimatedSeconds),
        EstimatedCent = CloudRequest.Int(json, "estimatedCent"),
        AuthorizedCent = CloudRequest.Int(json, "authorizedCent"),
        BalanceCent = CloudRequest.Int(json, "balanceCent"),
        ProviderApiKey = CloudRequest.Text(json, "providerApiKey"),
        RelayBaseUrl = CloudRequest.OptionalText(json, "relayBaseUrl"),
        TargetLineId = CloudRequest.OptionalText(json, "targetLineId"),
        ReusedGeneration = CloudRequest.Bool(json, "reusedGeneration"),
    };
}
