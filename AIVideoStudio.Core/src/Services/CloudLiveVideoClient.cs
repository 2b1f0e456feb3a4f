/*
 * Drives the cloud LIVE pipeline in three steps: CreateAsync uploads the still, product and
 * identity images inline as base64, GetAsync reads one job's state, and WaitAndDownloadAsync polls
 * GetAsync until the job succeeds, fails or runs past PollTimeout, then saves the finished video.
 * Each step builds a fresh CloudRequest from the target delegate, so a changed server or token is
 * picked up on the next request. Replies are mapped by Read into LiveVideoJobView, whose status
 * checks decide when polling stops.
 */
using System.Net;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>A LIVE job as the cloud reports it. Status: QUEUED, RUNNING, SUCCEEDED or FAILED.</summary>
public sealed record LiveVideoJobView(string Id, string Status, string Stage, int Progress, string Error, string VideoUrl)
{
    /// <summary>
    /// Status matching ignores case; any status other than SUCCEEDED or FAILED keeps the job
    /// pending.
    /// </summary>
    public bool Succeeded => string.Equals(Status, "SUCCEEDED", StringComparison.OrdinalIgnoreCase);
    public bool Failed => string.Equals(Status, "FAILED", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 云端 LIVE 视频流水线（复刻 → 前 3 秒扩展 → 封装）。提交带幂等 requestId：响应丢了再提交一次
/// 会拿回原任务，不重复计费；计费由云端在提交时完成，余额不足时拒绝。
/// </summary>
public sealed class CloudLiveVideoClient(HttpClient http, Func<(string BaseUrl, string Token)> target)
{
    /// <summary>
    /// With the defaults of 5 seconds and 30 minutes, a wait makes roughly 360 status requests
    /// before it times out.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan PollTimeout { get; set; } = TimeSpan.FromMinutes(30);

    public async Task<LiveVideoJobView> CreateAsync(string stillPath, IReadOnlyList<string> productPaths, string? identityPath,
        bool packageLive, string requestId, CancellationToken cancellationToken)
    {
        // The still image is read with no existence check, while missing product files are
        // dropped; the identity image is sent as null when its path is blank or the file is
        // missing.
        var json = await Cloud().PostAsync("/live-video/jobs", new
        {
            still = File(stillPath),
            products = productPaths.Where(System.IO.File.Exists).Select(File).ToArray(),
            identity = string.IsNullOrWhiteSpace(identityPath) || !System.IO.File.Exists(identityPath) ? null : File(identityPath),
            packageLive,
            requestId,
        }, cancellationToken).ConfigureAwait(false);
        return Read(json);
    }

    /// <summary>云端没有这条任务（例如云端重启过）时抛出消息含 "404" 的 InvalidOperationException。</summary>
    public async Task<LiveVideoJobView> GetAsync(string id, CancellationToken cancellationToken)
    {
        try
        {
            // The NotFound map turns an HTTP 404 into the CloudNotFound error code, which the
            // catch below recognizes.
            return Read(await Cloud().SendAsync(HttpMethod.Get, "/live-video/jobs/" + CloudRequest.Escape(id), null, cancellationToken,
                null, NotFound).ConfigureAwait(false));
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudNotFound")
        {
            throw new InvalidOperationException($"云端没有这条 LIVE 任务（HTTP 404）：{ex.Message}", ex);
        }
    }

    /// <summary>轮询到完成后把成片下载到 outputPath；失败或超时抛出 VideoStudioException。</summary>
    public async Task<string> WaitAndDownloadAsync(LiveVideoJobView view, string outputPath, Action<string>? progress,
        CancellationToken cancellationToken)
    {
        // The deadline is set once at entry, so time spent in earlier calls is not counted.
        var deadline = DateTimeOffset.UtcNow + PollTimeout;
        while (!view.Succeeded)
        {
            // Failure is checked before the deadline, so a failed job reports its own error even
            // after timing out.
            if (view.Failed)
                throw new VideoStudioException("LIVE 生成失败：" + (string.IsNullOrWhiteSpace(view.Error) ? "云端没有给出原因" : view.Error),
                    "LiveVideoFailed");
            if (DateTimeOffset.UtcNow > deadline)
                throw new VideoStudioException("LIVE 生成超时，稍后可重跑继续查询（不会重复计费）。", "PollTimeout");
            progress?.Invoke(string.IsNullOrWhiteSpace(view.Stage) ? $"云端生成中（{view.Progress}%）…" : $"{view.Stage}（{view.Progress}%）…");
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            // The job is read again after each delay; if that read throws, such as the 404
            // exception, the wait stops with it.
            view = await GetAsync(view.Id, cancellationToken).ConfigureAwait(false);
        }
        progress?.Invoke("正在下载 LIVE 视频…");
        // The download falls back to the job's /video path when no videoUrl is given; a path
        // without a leading slash gets one.
        var path = string.IsNullOrWhiteSpace(view.VideoUrl) ? "/live-video/jobs/" + CloudRequest.Escape(view.Id) + "/video" : view.VideoUrl;
        var bytes = await Cloud().GetBytesAsync(path.StartsWith('/') ? path : "/" + path, cancellationToken).ConfigureAwait(false);
        if (bytes.Length == 0) throw new VideoStudioException("LIVE 视频下载为空。", "DownloadIncomplete");
        // The output folder is created first so writing to a new directory does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        await System.IO.File.WriteAllBytesAsync(outputPath, bytes, cancellationToken).ConfigureAwait(false);
        return outputPath;
    }

    private static readonly IReadOnlyDictionary<int, string> NotFound = new Dictionary<int, string> { [(int)HttpStatusCode.NotFound] = "CloudNotFound" };

    private CloudRequest Cloud()
    {
        var (baseUrl, token) = target();
        // The target is read once per call, and each request gets a 2-minute timeout per attempt.
        return new CloudRequest(http, () => (baseUrl, token)) { AttemptTimeout = TimeSpan.FromMinutes(2) };
    }

    private static object File(string path) => new { name = Path.GetFileName(path), dataBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(path)) };

    private static LiveVideoJobView Read(JsonElement json) => new(
        CloudRequest.Text(json, "id"),
        CloudRequest.Text(json, "status", "QUEUED"),
        CloudRequest.Text(json, "stage"),
        CloudRequest.Int(json, "progress"),
        CloudRequest.Text(json, "error"),
        CloudRequest.Text(json, "videoUrl"));
}
