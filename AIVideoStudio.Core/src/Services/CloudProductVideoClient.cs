using System.Net;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 原创短片（脚本 → 分镜 → 视频）的云端项目。每一步由云端计费（剧本按次、分镜按张、视频按秒），
/// 余额不足时云端拒绝；项目不存在时抛出 CloudProductNotFound，网关忙时 CloudGatewayBusy。
/// </summary>
public sealed class CloudProductVideoClient(HttpClient http, string apiBase, string token)
{
    /// <summary>
    /// 405 and 501 both mean the cloud lacks this route. 502, 503 and 504 all map to
    /// CloudGatewayBusy so callers can treat them as retryable.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> Codes = new Dictionary<int, string>
    {
        [(int)HttpStatusCode.NotFound] = "CloudProductNotFound",
        [(int)HttpStatusCode.MethodNotAllowed] = "CloudProductEndpointMissing",
        [(int)HttpStatusCode.NotImplemented] = "CloudProductEndpointMissing",
        [(int)HttpStatusCode.BadGateway] = "CloudGatewayBusy",
        [(int)HttpStatusCode.ServiceUnavailable] = "CloudGatewayBusy",
        [(int)HttpStatusCode.GatewayTimeout] = "CloudGatewayBusy",
    };

    /// <summary>
    /// Each access builds a new request with one connection retry and a three-minute limit per
    /// attempt.
    /// </summary>
    private CloudRequest Cloud => new(http, () => (apiBase, token)) { ConnectRetryCount = 1, AttemptTimeout = TimeSpan.FromMinutes(3) };

    public async Task<List<ProductVideoProjectView>> ListProjectsAsync(CancellationToken ct = default) =>
        (await Cloud.ListAsync("/product-video/projects", ct).ConfigureAwait(false)).Select(Read).ToList();

    /// <summary>
    /// Product images and materials whose files are missing are dropped without error. Optional
    /// files become null when the path is blank or the file is missing.
    /// </summary>
    public async Task<ProductVideoProjectView> CreateProjectAsync(IReadOnlyList<string> productImages, IReadOnlyList<string> materials,
        int durationSeconds, string? theme, string? scene, string identityMode = "auto", string? identityPhoto = null,
        string? referenceVideo = null, bool replicateReference = false, CancellationToken ct = default, string? background = null,
        string scriptStyle = "creator", string videoMode = "real", bool useFirstFrame = false, string firstFrameFace = "look",
        string? resolution = null) =>
        Read(await SendAsync(HttpMethod.Post, "/product-video/projects", new
        {
            productImages = productImages.Where(File.Exists).Select(FileBody).ToArray(),
            materials = materials.Where(File.Exists).Select(FileBody).ToArray(),
            durationSeconds, theme, scene, identityMode,
            identityPhoto = Optional(identityPhoto),
            referenceVideo = Optional(referenceVideo),
            replicateReference,
            background = Optional(background),
            scriptStyle, videoMode, useFirstFrame, firstFrameFace, resolution,
        }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> GetProjectAsync(string projectId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Get, Project(projectId), null, ct).ConfigureAwait(false));

    public Task DeleteProjectAsync(string projectId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, Project(projectId), null, ct);

    public async Task<ProductVideoProjectView> GenerateScriptsAsync(string projectId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/scripts", new { }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> ChooseScriptAsync(string projectId, string stepId, string scriptId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/scripts/choose", new { stepId, scriptId }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> EditScriptAsync(string projectId, string stepId, ProductVideoScriptEdit edit, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/scripts/edit", new { stepId, edit }, ct).ConfigureAwait(false));

    /// <summary>只规划分镜（不出图、不收费），供确认。</summary>
    public async Task<ProductVideoProjectView> PreviewStoryboardAsync(string projectId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/storyboard/preview", new { }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> GenerateStoryboardAsync(string projectId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/storyboard", new { }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> CancelStoryboardAsync(string projectId, string stepId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/storyboard/cancel", new { stepId }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> RegenerateImageAsync(string projectId, string stepId, int index, string? hint, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + $"/storyboard/images/{index}/regenerate", new { stepId, hint }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> DeleteImageAsync(string projectId, string stepId, int index, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + $"/storyboard/images/{index}/delete", new { stepId }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> SubmitVideoAsync(string projectId, int durationSeconds, IReadOnlyList<string>? imageIds, string? stepId,
        CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Post, Project(projectId) + "/video", new { durationSeconds, imageIds, stepId }, ct).ConfigureAwait(false));

    public async Task<ProductVideoProjectView> PollVideoAsync(string projectId, string stepId, CancellationToken ct = default) =>
        Read(await SendAsync(HttpMethod.Get, Project(projectId) + "/video/" + CloudRequest.Escape(stepId), null, ct).ConfigureAwait(false));

    /// <summary>下载成片 / 分镜图到 destination，返回字节数。url 为云端给的地址（绝对或相对 apiBase）。</summary>
    public async Task<long> DownloadMediaAsync(string url, string destination, CancellationToken ct = default)
    {
        byte[] bytes;
        // Absolute urls are fetched with the plain HttpClient and no token. Relative ones go
        // through CloudRequest against apiBase.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https")
        {
            using var response = await http.GetAsync(absolute, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new VideoStudioException($"成片下载失败：HTTP {(int)response.StatusCode}", "DownloadFailed");
            bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        else
        {
            bytes = await Cloud.GetBytesAsync("/" + url.TrimStart('/'), ct).ConfigureAwait(false);
        }
        // The destination's parent directory is created first. An existing file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        await File.WriteAllBytesAsync(destination, bytes, ct).ConfigureAwait(false);
        return bytes.LongLength;
    }

    private Task<JsonElement> SendAsync(HttpMethod method, string path, object? payload, CancellationToken ct) =>
        Cloud.SendAsync(method, path, payload, ct, null, Codes);

    /// <summary>
    /// The project id is escaped because it goes into the path. Image indexes elsewhere are ints
    /// and need no escaping.
    /// </summary>
    private static string Project(string projectId) => "/product-video/projects/" + CloudRequest.Escape(projectId);

    private static object? Optional(string? path) => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : FileBody(path);

    private static object FileBody(string path) => new { name = Path.GetFileName(path), dataBase64 = Convert.ToBase64String(File.ReadAllBytes(path)) };

    /// <summary>
    /// Both a response wrapped as {"project": ...} and a bare project object are accepted. A null
    /// result becomes CloudBadResponse.
    /// </summary>
    private static ProductVideoProjectView Read(JsonElement json) =>
        (json.TryGetProperty("project", out var project) ? project : json).Deserialize<ProductVideoProjectView>(CloudRequest.JsonOptions)
        ?? throw new VideoStudioException("云端返回的项目无法解析。", "CloudBadResponse");
}
