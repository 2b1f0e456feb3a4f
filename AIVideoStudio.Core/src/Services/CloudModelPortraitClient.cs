using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// AI 模特（定妆照）任务：每个账号同时只有一条当前任务。提交由云端计费；结果图按 sha256 缓存在
/// cacheDirectory。与 <see cref="CloudModelLibraryClient"/> 一样，地址不以 /cloud 结尾时补上。
/// </summary>
public sealed class CloudModelPortraitClient(HttpClient http, string baseUrl, string token, string cacheDirectory)
{
    /// <summary>
    /// The /cloud suffix is appended only when missing. For example, a base of x/api/ becomes
    /// x/api/cloud, and x/cloud/ becomes x/cloud.
    /// </summary>
    private readonly string _root = (baseUrl ?? "").TrimEnd('/').EndsWith("/cloud", StringComparison.OrdinalIgnoreCase)
        ? (baseUrl ?? "").TrimEnd('/')
        : (baseUrl ?? "").TrimEnd('/') + "/cloud";

    /// <summary>
    /// Each access builds a new request with a two-minute limit per attempt.
    /// </summary>
    private CloudRequest Cloud => new(http, () => (_root, token)) { AttemptTimeout = TimeSpan.FromMinutes(2) };

    /// <summary>当前任务；没有任务时为 null。</summary>
    public async Task<ModelPortraitJob?> ReadAsync(CancellationToken ct = default)
    {
        var json = await Cloud.GetAsync("/model-portraits/current", ct).ConfigureAwait(false);
        // Returns null when the response has no job or job is not an object.
        return ReadJob(CloudRequest.Child(json, "job"));
    }

    /// <summary>让云端向上游核对一次进度后返回当前任务。</summary>
    public async Task<ModelPortraitJob> RefreshAsync(CancellationToken ct = default)
    {
        var json = await Cloud.PostAsync("/model-portraits/current/refresh", new { }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有当前的模特制作任务。", "CloudBadResponse");
    }

    /// <summary>
    /// 用一张照片开始制作。identityMode：preserve 保留原脸 / new 新面孔；portraitAuthorized 表示用户确认
    /// 有肖像授权；terminalRetry 表示替换已结束的上一条任务（计费措辞不同，由云端决定）。
    /// </summary>
    public async Task<ModelPortraitJob> BeginAsync(string photoPath, string identityMode, bool portraitAuthorized, bool terminalRetry,
        CancellationToken ct = default, string? appearancePrompt = null)
    {
        // The photo is read before the request, so a missing file throws before any charge.
        var bytes = await File.ReadAllBytesAsync(photoPath, ct).ConfigureAwait(false);
        var json = await Cloud.PostAsync("/model-portraits", new
        {
            photo = new { name = Path.GetFileName(photoPath), dataBase64 = Convert.ToBase64String(bytes) },
            identityMode, portraitAuthorized, retry = terminalRetry, appearancePrompt = appearancePrompt ?? "",
        }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有返回制作任务。", "CloudBadResponse");
    }

    /// <summary>放弃进行中的任务；返回放弃后的任务状态。</summary>
    public async Task<ModelPortraitJob> AbandonAsync(CancellationToken ct = default)
    {
        var json = await Cloud.PostAsync("/model-portraits/current/abandon", new { }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有当前的模特制作任务。", "CloudBadResponse");
    }

    /// <summary>下载已完成任务的结果图，返回本地路径（按 sha256 校验）。</summary>
    public Task<string> PhotoAsync(ModelPortraitJob job, CancellationToken ct = default) =>
        CachedResultAsync(job, job.Result ?? throw new VideoStudioException("任务还没有结果图。", "ModelPortraitNoResult"), "/result", ct);

    /// <summary>数字人任务的头肩六视图，与 <see cref="PhotoAsync"/> 一样按 sha256 缓存、校验。</summary>
    public Task<string> HeadPhotoAsync(ModelPortraitJob job, CancellationToken ct = default) =>
        CachedResultAsync(job, job.HeadResult ?? throw new VideoStudioException("任务还没有头肩结果图。", "ModelPortraitNoResult"), "/head-result", ct);

    private async Task<string> CachedResultAsync(ModelPortraitJob job, ModelPortraitResult result, string route, CancellationToken ct)
    {
        // Any mime other than png or webp is saved as .jpg. Files are named by the lower-case
        // hash, so identical images from different jobs share one cache file.
        var extension = result.Mime switch { "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" };
        var path = Path.Combine(cacheDirectory, result.Sha256.ToLowerInvariant() + extension);
        // A cached file is hashed again before reuse. A corrupted or truncated file fails the
        // check and is downloaded again.
        if (File.Exists(path) && Sha256(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)).Equals(result.Sha256, StringComparison.OrdinalIgnoreCase))
            return path;
        var bytes = await Cloud.GetBytesAsync("/model-portraits/" + CloudRequest.Escape(job.JobId) + route, ct).ConfigureAwait(false);
        // A hash mismatch throws before anything is written, so the cache never holds a bad file
        // under a hash name.
        if (!Sha256(bytes).Equals(result.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("模特结果图下载不完整，请重试。");
        Directory.CreateDirectory(cacheDirectory);
        // Writing to a uniquely named temp file and then moving it over path means path only ever
        // appears complete. Concurrent downloads of the same image do not share a temp file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
        File.Move(temporary, path, true);
        return path;
    }

    /// <summary>把结果存进「我的模特」；随后从模特库读回这条模特，确认已入库。</summary>
    public async Task<ModelPortraitJob> SaveAsync(CloudModelLibraryClient library, string name, string gender, CancellationToken ct = default)
    {
        var json = await Cloud.PostAsync("/model-portraits/current/save", new { name, gender }, ct).ConfigureAwait(false);
        var job = ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有返回保存结果。", "CloudBadResponse");
        // The library is read back only as a check, and its result is discarded. If that read
        // fails, SaveAsync throws even though the cloud already saved the model.
        if (job.Saved && !string.IsNullOrWhiteSpace(job.ModelId))
            await library.GetAsync(job.ModelId, ct).ConfigureAwait(false);
        return job;
    }

    /// <summary>数字人制作的报价（头肩、全身、全身重做，单位分）；云端未开放时视为没有可用报价。</summary>
    public async Task<DigitalHumanCapabilities> GetDigitalHumanCapabilitiesAsync(CancellationToken ct = default)
    {
        var json = await Cloud.GetAsync("/model-portraits/digital-human/capabilities", ct).ConfigureAwait(false);
        var capabilities = CloudRequest.Read<DigitalHumanCapabilities>(json) ?? throw new VideoStudioException("云端没有返回数字人报价。", "CloudBadResponse");
        // An unavailable service is thrown as DigitalHumanUnavailable rather than returned, so
        // callers never see a quote they cannot use.
        if (!capabilities.Available) throw new VideoStudioException("云端暂未开放数字人制作。", "DigitalHumanUnavailable");
        return capabilities;
    }

    /// <summary>
    /// 开始制作数字人（收费）：先做头肩六视图；autoBody 时头肩成功后云端自动继续全身三视图。
    /// face 为空时按 spec 生成新五官；body/makeup/hair 是可选参考，没有身体参考时 bodyGuide（本地人台比例图）
    /// 作为身体比例参考。expectedPriceCent 是用户确认过的报价，云端报价已变时拒绝。
    /// </summary>
    public async Task<ModelPortraitJob> BeginDigitalHumanAsync(string? facePath, DigitalHumanSpec spec, DigitalHumanCapabilities quote,
        bool portraitAuthorized, string identityMode, bool terminalRetry, string? bodyPath, string? makeupPath, string? hairPath,
        CancellationToken ct = default, bool autoBody = false, string? bodyGuide = null)
    {
        // The spec is validated before any file is read or anything is sent.
        spec.Validate();
        // With autoBody, the expected price is the full PriceCent; without it, only HeadPriceCent.
        // It must be the figure the user confirmed, or the cloud rejects the request.
        var json = await Cloud.PostAsync("/model-portraits/digital-human", new
        {
            photo = await PhotoBodyAsync(facePath, ct).ConfigureAwait(false),
            spec, identityMode, portraitAuthorized, retry = terminalRetry, autoBody,
            expectedPriceCent = autoBody ? quote.PriceCent : quote.HeadPriceCent,
            references = new
            {
                body = await PhotoBodyAsync(bodyPath, ct).ConfigureAwait(false),
                makeup = await PhotoBodyAsync(makeupPath, ct).ConfigureAwait(false),
                hair = await PhotoBodyAsync(hairPath, ct).ConfigureAwait(false),
                bodyGuide = await PhotoBodyAsync(bodyGuide, ct).ConfigureAwait(false),
            },
        }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有返回制作任务。", "CloudBadResponse");
    }

    /// <summary>只制作全身三视图（收费）：复用已有的头肩六视图 headPath；face 可选，仅作身份核对。</summary>
    public async Task<ModelPortraitJob> BeginBodyOnlyAsync(string headPath, DigitalHumanSpec spec, DigitalHumanCapabilities quote,
        bool portraitAuthorized, string? facePath, bool terminalRetry, CancellationToken ct = default)
    {
        spec.Validate();
        // Only the body price is quoted here, because the existing head views are reused.
        var json = await Cloud.PostAsync("/model-portraits/digital-human/body-only", new
        {
            head = await PhotoBodyAsync(headPath, ct).ConfigureAwait(false),
            photo = await PhotoBodyAsync(facePath, ct).ConfigureAwait(false),
            spec, portraitAuthorized, retry = terminalRetry, expectedPriceCent = quote.BodyPriceCent,
        }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有返回制作任务。", "CloudBadResponse");
    }

    /// <summary>
    /// 当前数字人任务的全身阶段（头肩完成后继续，或全身失败后重做；收费）。requestId 每次调用新建，
    /// 连接重试时云端据此只受理一次。
    /// </summary>
    public async Task<ModelPortraitJob> RetryDigitalHumanBodyAsync(bool chargeConfirmed, CancellationToken ct = default)
    {
        // The requestId is created inside the call, so a caller that calls again gets a new id.
        // Only connection retries within one call are deduplicated.
        var json = await Cloud.PostAsync("/model-portraits/current/body", new
        {
            chargeConfirmed, requestId = Guid.NewGuid().ToString("N"),
        }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有当前的模特制作任务。", "CloudBadResponse");
    }

    /// <summary>只把头肩六视图存成一个数字人（不收费）；完整任务仍保留，可再保存全身。</summary>
    public async Task<ModelPortraitJob> SaveHeadOnlyAsync(string name, string gender, CancellationToken ct = default)
    {
        var json = await Cloud.PostAsync("/model-portraits/current/save-head", new { name, gender }, ct).ConfigureAwait(false);
        return ReadJob(CloudRequest.Child(json, "job")) ?? throw new VideoStudioException("云端没有返回保存结果。", "CloudBadResponse");
    }

    /// <summary>用当前完成的数字人替换模特库里已有的 modelId（不新增模特，不收费）；返回更新后的模特。</summary>
    public async Task<LibraryModel> ReplaceModelAsync(string modelId, string name, CancellationToken ct = default)
    {
        var json = await Cloud.PostAsync("/model-portraits/current/replace", new { modelId, name }, ct).ConfigureAwait(false);
        return CloudRequest.Read<LibraryModel>(CloudRequest.Child(json, "model")) ?? throw new VideoStudioException("云端没有返回更新后的模特。", "CloudBadResponse");
    }

    /// <summary>
    /// A blank path becomes null, so optional references and photos are sent as JSON null.
    /// Non-blank paths are read in full and must exist.
    /// </summary>
    private static async Task<object?> PhotoBodyAsync(string? path, CancellationToken ct) => string.IsNullOrWhiteSpace(path) ? null
        : new { name = Path.GetFileName(path), dataBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)) };

    /// <summary>
    /// This gives upper-case hex, which is why every comparison with result.Sha256 ignores case.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static ModelPortraitResult? ReadResult(JsonElement json) =>
        json.ValueKind == JsonValueKind.Object ? new ModelPortraitResult(CloudRequest.Text(json, "sha256"), CloudRequest.Text(json, "mime")) : null;

    /// <summary>
    /// Missing fields fall back to preserve, UNKNOWN and FEMALE. spec is null unless the field is
    /// an object.
    /// </summary>
    private static ModelPortraitJob? ReadJob(JsonElement json) => json.ValueKind != JsonValueKind.Object ? null : new ModelPortraitJob(
        CloudRequest.Text(json, "jobId"),
        CloudRequest.Text(json, "modelId"),
        CloudRequest.Text(json, "identityMode", "preserve"),
        CloudRequest.Bool(json, "portraitAuthorized"),
        CloudRequest.Text(json, "status", "UNKNOWN"),
        CloudRequest.OptionalText(json, "error"),
        ReadResult(CloudRequest.Child(json, "result")),
        CloudRequest.Bool(json, "saved"),
        CloudRequest.Text(json, "name"),
        CloudRequest.Text(json, "gender", "FEMALE"),
        CloudRequest.Bool(json, "saveAttempted"),
        CloudRequest.Text(json, "appearancePrompt"),
        CloudRequest.Child(json, "spec") is { ValueKind: JsonValueKind.Object } spec ? CloudRequest.Read<DigitalHumanSpec>(spec) : null,
        ReadResult(CloudRequest.Child(json, "headResult")),
        CloudRequest.OptionalText(json, "stage"),
        CloudRequest.OptionalText(json, "bodyRetryRequestId"),
        CloudRequest.Bool(json, "bodyRetryPending"),
        CloudRequest.Bool(json, "bodyOnly"),
        CloudRequest.Long(json, "createdAt"),
        CloudRequest.Long(json, "updatedAt"));
}
