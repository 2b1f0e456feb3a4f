/*
 * Drives one data-described video service over HTTP, from the first upload to the saved file.
 * ReplaceAsync provisions each reference image and video as the definition says (inline data URL,
 * direct upload, policy-signed object-store post, or the bare local path) and builds one
 * dictionary of template values. It then submits, writes the returned task ID back into that
 * dictionary, and polls until the status matches a success or failure value or the deadline
 * passes. Last, it resolves the finished video by the result kind. QueryTaskAsync reuses the
 * single poll and the result lookup for a task ID recorded earlier. Request addresses built from
 * templates go through ResolveUrl, so a relay address replaces the definition's host. The upload
 * token and upload address are the only fields that change after construction.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// Runs one <see cref="ProviderDefinition"/> over HTTP: provisions the reference media as the definition's
/// assets say, renders and sends the submit request, polls until the task settles, finds the finished video
/// by <see cref="ResultDefinition.Kind"/> and downloads it. The definition is data; this class holds no
/// provider-specific knowledge.
/// </summary>
public sealed class GenericHttpProvider : IPersonReplacementProvider, IResumableProvider
{
    private readonly HttpClient _http;
    private readonly ProviderDefinition _definition;
    private readonly string? _apiKey;
    private readonly Action<string>? _log;
    /// <summary>
    /// Mutable, together with _assetUploadUrl: UploadWithRefreshAsync overwrites both after a 401
    /// or 403. Later uploads by this instance, and any template that reads assetUploadToken, then
    /// see the refreshed value.
    /// </summary>
    private string? _assetUploadToken;
    private string? _assetUploadUrl;
    /// <summary>
    /// When non-blank, BaseUrl returns it and ResolveUrl rewrites absolute addresses on the
    /// definition's host to it.
    /// </summary>
    private readonly string? _relayBaseUrl;
    /// <summary>
    /// A non-blank override beats every model choice in the definition (see Model).
    /// </summary>
    private readonly string? _modelOverride;
    /// <summary>
    /// A non-blank tier beats the definition's per-mode resolution table in BuildValues.
    /// </summary>
    private readonly string? _resolutionTier;
    /// <summary>
    /// Zero or less turns truncation off; a positive value cuts the prompt to that many UTF-16
    /// characters.
    /// </summary>
    private readonly int _maxPromptCharacters;
    /// <summary>
    /// Null turns off the single unauthorised-upload retry in UploadWithRefreshAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<AssetUploadConfig?>>? _assetUploadConfigRefresh;

    /// <summary>
    /// Stores every argument as given; nothing is validated or fetched here, so a missing base
    /// address or key only surfaces on the first request that needs it.
    /// </summary>
    public GenericHttpProvider(
        HttpClient http,
        ProviderDefinition definition,
        string? apiKey,
        Action<string>? log,
        string? assetUploadToken,
        string? assetUploadUrl,
        string? relayBaseUrl,
        string? modelOverride,
        string? resolutionTier,
        int maxPromptCharacters,
        Func<CancellationToken, Task<AssetUploadConfig?>>? assetUploadConfigRefresh)
    {
        _http = http;
        _definition = definition;
        _apiKey = apiKey;
        _log = log;
        _assetUploadToken = assetUploadToken;
        _assetUploadUrl = assetUploadUrl;
        _relayBaseUrl = relayBaseUrl;
        _modelOverride = modelOverride;
        _resolutionTier = resolutionTier;
        _maxPromptCharacters = maxPromptCharacters;
        _assetUploadConfigRefresh = assetUploadConfigRefresh;
    }

    public string Id => _definition.Id;
    public string DisplayName => _definition.DisplayName;
    public bool SupportsPrompt => _definition.SupportsPrompt;
    public string PromptSupportNote => _definition.PromptNote;
    /// <summary>
    /// Builds a new list on each read, in the definition's model order.
    /// </summary>
    public IReadOnlyList<string> SupportedModels => _definition.Models.Select(m => m.Id).ToList();

    /// <summary>
    /// Fallback chain: the override, then the model the definition resolves as selected, then its
    /// SelectedModel text, then the first listed model; with none of these it is the empty string.
    /// </summary>
    private string Model => !string.IsNullOrWhiteSpace(_modelOverride) ? _modelOverride!
        : _definition.ResolveSelectedModel()?.Id ?? _definition.SelectedModel ?? _definition.Models.FirstOrDefault()?.Id ?? "";

    /// <summary>The cloud's relay, when it handed one out, replaces the definition's own host.</summary>
    private string? BaseUrl => !string.IsNullOrWhiteSpace(_relayBaseUrl) ? _relayBaseUrl : _definition.Submit.BaseUrl;

    /// <summary>
    /// Reports progress at 0 (upload), 10 (submit), 15 (generating), 15–90 while polling and 90
    /// before the download, so the job's bar only moves forward.
    /// </summary>
    public async Task<ReplacementResult> ReplaceAsync(
        ReplacementRequest request,
        IProgress<ProviderProgress> progress,
        CancellationToken cancellationToken)
    {
        progress.Report(new ProviderProgress(0, "上传素材", JobStatus.Uploading));
        // Math.Max(1, …) keeps at least one image and one video even when the definition's limit
        // is zero or negative. For example, MaxImages 0 with three images still sends the first
        // image, while Take on a shorter list returns all it has.
        var images = request.AllImagePaths.Take(Math.Max(1, _definition.Assets.MaxImages)).ToList();
        var videos = request.SubmittedVideoPaths.Take(Math.Max(1, _definition.Assets.MaxVideos)).ToList();
        var imageAssets = new List<ProvisionedAsset>();
        var videoAssets = new List<ProvisionedAsset>();
        try
        {
            foreach (var path in images)
                imageAssets.Add(await ProvisionAsync(_definition.Assets.Image, path, cancellationToken).ConfigureAwait(false));
            foreach (var path in videos)
                videoAssets.Add(await ProvisionAsync(_definition.Assets.Video, path, cancellationToken).ConfigureAwait(false));
        }
        catch (VideoStudioException ex)
        {
            // Only VideoStudioException is tagged with the upload stage here. An
            // HttpRequestException rethrown by UploadWithRefreshAsync passes through untagged.
            ex.FailureStage = VideoFailureStage.Upload;
            throw;
        }

        // Needs the provisioned assets, so the submit cannot start before every upload has
        // finished.
        var values = BuildValues(request, images, imageAssets, videos, videoAssets);
        progress.Report(new ProviderProgress(10, "提交任务", JobStatus.Submitting));
        // The document is disposed by the using below, and requestJson comes back with the key
        // already masked.
        var (submitJson, requestJson) = await SubmitAsync(values, cancellationToken).ConfigureAwait(false);
        using var submitDocument = submitJson;
        // An absent task ID becomes the empty string. Only a definition with a poll section treats
        // that as an error, because only polling needs it.
        var taskId = TaskId(submitDocument.RootElement) ?? "";
        // The ID is stored under three spellings so poll, exchange and download templates can name
        // it as the service does.
        values["taskId"] = taskId;
        values["task_id"] = taskId;
        values["id"] = taskId;
        progress.Report(new ProviderProgress(15, "云端生成中", JobStatus.Generating, taskId, requestJson));

        JsonDocument? finalDocument = null;
        try
        {
            // Without a poll section the submit response itself is taken as the finished result,
            // as for a service that answers synchronously.
            if (_definition.Poll is { } poll)
            {
                if (string.IsNullOrWhiteSpace(taskId))
                    throw Failure("提交成功但响应里没有任务 ID（poll.taskIdPaths）。", "ProviderNoTaskId", submitDocument.RootElement, VideoFailureStage.Submit);
                finalDocument = await PollUntilDoneAsync(poll, values, taskId, requestJson, progress, cancellationToken).ConfigureAwait(false);
            }
            // The last poll response wins; without polling the submit response is read for
            // duration and result.
            var root = (finalDocument ?? submitDocument).RootElement;
            var duration = Duration(root);
            progress.Report(new ProviderProgress(90, "下载成片", JobStatus.Running, taskId, requestJson));
            var (url, localPath) = await ResolveResultAsync(root, values, request.OutputVideoPath, request.AutoDownload, cancellationToken).ConfigureAwait(false);
            // DownloadSkipped is true exactly when no local file came back, e.g. autoDownload off
            // for a URL result. A base64 result is always written, so it never skips.
            return new ReplacementResult(taskId, url ?? "", localPath ?? "", duration, requestJson, DownloadSkipped: localPath is null);
        }
        finally
        {
            // Only the poll document is disposed here; the submit document has its own using.
            finalDocument?.Dispose();
        }
    }

    /// <summary>
    /// Polls once rather than looping. A still-running task surfaces as a ProviderTaskPending
    /// exception so the caller can ask again later; a failed one surfaces as ProviderTaskFailed.
    /// </summary>
    public async Task<ResumeOutcome> QueryTaskAsync(string remoteTaskId, CancellationToken cancellationToken)
    {
        var poll = _definition.Poll
            ?? throw new VideoStudioException("该接入没有轮询配置，不能按任务 ID 续查。", "NotSupported");
        // Only the base values plus the task ID are available, so a poll or download template that
        // refers to prompt or media values renders without them.
        var values = BaseValues();
        values["taskId"] = remoteTaskId;
        values["task_id"] = remoteTaskId;
        values["id"] = remoteTaskId;
        using var document = await PollOnceAsync(poll, values, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        var status = Status(poll, root);
        // Both status lists compare case-insensitively. A missing status path gives the empty
        // string, which counts as pending unless a list names it.
        if (poll.FailureValues.Contains(status, StringComparer.OrdinalIgnoreCase))
            throw Failure($"远端任务已失败（{status}）。", "ProviderTaskFailed", root, VideoFailureStage.Generation);
        if (!poll.SuccessValues.Contains(status, StringComparer.OrdinalIgnoreCase))
            throw new VideoStudioException($"远端任务还没完成（{status}），稍后再续查。", "ProviderTaskPending");
        string? url = null;
        // Only the URL-like kinds read the address from the response and FileId exchanges it; for
        // Base64 and Response the address stays null, leaving only the download endpoint.
        if (_definition.Result.Kind is ResultKind.VideoUrl or ResultKind.CreateVisionRedirect)
            JsonPath.TryGetMany(root, _definition.Result.Paths, out url);
        else if (_definition.Result.Kind == ResultKind.FileId)
            url = await ExchangeFileIdAsync(root, values, cancellationToken).ConfigureAwait(false);
        // Rendered with the task ID in values, so a download template such as a path ending in the
        // task ID resolves to this task.
        var downloadUrl = _definition.Result.Download is { } download
            ? ResolveUrl(new TemplateRenderer(values).Substitute(download.Url))
            : null;
        // The reported address falls back to the download endpoint. If the response held no URL
        // but a download section exists, both values are that endpoint.
        return new ResumeOutcome(string.IsNullOrWhiteSpace(url) ? downloadUrl : url, Duration(root), downloadUrl);
    }

    /// <summary>
    /// Used for resume downloads and by ResolveResultAsync. The method defaults to GET, and the
    /// definition's download headers are added when present.
    /// </summary>
    public async Task DownloadAsync(string url, string targetPath, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var download = _definition.Result.Download;
        using var message = new HttpRequestMessage(new HttpMethod(download?.Method ?? "GET"), url);
        if (download is not null)
        {
            foreach (var (name, value) in download.Headers) message.Headers.TryAddWithoutValidation(name, value);
            // The key is attached only when the file sits on the same origin as BaseUrl, so a link
            // to another host is fetched without it.
            if (download.UseApiKey && SameOrigin(url, BaseUrl)) ApplyAuth(message);
        }
        // Same-origin redirect checking is off unless the download section turns it on.
        await SaveResponseAsync(message, targetPath, progress, download?.SameOriginRedirectOnly ?? false, cancellationToken).ConfigureAwait(false);
    }

    // -------------------------------------------------------------------------
    //  Values for the templates
    // -------------------------------------------------------------------------

    private Dictionary<string, object?> BaseValues()
    {
        // One timestamp feeds both the seconds and milliseconds values, so they describe the same
        // instant. Each call builds a fresh dictionary with a new time.
        var now = DateTimeOffset.UtcNow;
        return TemplateRenderer.BuildValues(
            ("apiKey", _apiKey ?? ""),
            ("api_key", _apiKey ?? ""),
            (_definition.Auth.Placeholder, _apiKey ?? ""),
            ("model", Model),
            ("assetUploadToken", _assetUploadToken ?? ""),
            ("timestamp", now.ToUnixTimeSeconds()),
            ("timestampMs", now.ToUnixTimeMilliseconds()));
    }

    private Dictionary<string, object?> BuildValues(
        ReplacementRequest request,
        IReadOnlyList<string> images, IReadOnlyList<ProvisionedAsset> imageAssets,
        IReadOnlyList<string> videos, IReadOnlyList<ProvisionedAsset> videoAssets)
    {
        // Starts from the base values so submit templates also see the key, model, upload token
        // and timestamps.
        var values = BaseValues();
        // A definition that takes no prompt gets the empty string even when the request carries
        // one.
        var prompt = _definition.SupportsPrompt ? request.Prompt ?? "" : "";
        // With a limit of 1000 and a 1200-character prompt, only the first 1000 characters are
        // sent.
        if (_maxPromptCharacters > 0 && prompt.Length > _maxPromptCharacters) prompt = prompt[.._maxPromptCharacters];
        var mode = request.Mode.ToApiValue();
        // The tier override wins; otherwise the per-mode table is looked up by the mode's API
        // value; with neither, the resolution is empty.
        var resolution = !string.IsNullOrWhiteSpace(_resolutionTier) ? _resolutionTier!
            : _definition.Submit.ModeResolutions.TryGetValue(mode, out var byMode) ? byMode : "";
        // An explicit OutputSeconds always wins. Otherwise a reference-inheriting definition with
        // a positive reference length derives the length within its min, max and default; anything
        // else uses the default.
        var seconds = request.OutputSeconds
            ?? (_definition.DurationMode == DurationMode.InheritFromReference && request.ReferenceSeconds > 0
                ? Durations.FromReference(request.ReferenceSeconds, _definition.MinVideoSeconds, _definition.MaxVideoSeconds, _definition.DefaultVideoSeconds)
                : _definition.DefaultVideoSeconds);
        // The allowed ratios come from the selected model's list when non-empty, then the
        // definition's list, then the library default.
        var allowed = _definition.ResolveSelectedModel()?.AspectRatios is { Count: > 0 } modelRatios ? modelRatios
            : _definition.AllowedAspectRatios.Count > 0 ? _definition.AllowedAspectRatios : AspectRatios.DefaultAllowed;
        // An explicit override is normalised against the allowed list. Otherwise positive
        // reference dimensions are matched when the definition inherits from the reference; else
        // the definition's default ratio is normalised.
        var aspectRatio = !string.IsNullOrWhiteSpace(request.AspectRatioOverride)
            ? AspectRatios.Normalize(request.AspectRatioOverride, allowed)
            : _definition.AspectRatioMode == AspectRatioMode.InheritFromReference && request.ReferenceWidth > 0 && request.ReferenceHeight > 0
                ? AspectRatios.FromReference(request.ReferenceWidth, request.ReferenceHeight, allowed)
                : AspectRatios.Normalize(_definition.DefaultAspectRatio, allowed);

        values["prompt"] = prompt;
        if (!string.IsNullOrWhiteSpace(_definition.PromptPlaceholder)) values[_definition.PromptPlaceholder] = prompt;
        values["mode"] = mode;
        // These two flags let templates branch on the two wan modes without comparing strings.
        values["modeStd"] = mode == "wan-std";
        values["modePro"] = mode == "wan-pro";
        values["resolution"] = resolution;
        values["videoSeconds"] = seconds;
        values["seconds"] = seconds;
        values["aspectRatio"] = aspectRatio;
        values["watermark"] = request.Watermark;
        values["checkImage"] = request.CheckImage;
        values["outputPath"] = request.OutputVideoPath;

        // Fills the imageUrl/image/imageId/imageUrls/imageCount family and the matching video
        // family from the capped lists.
        AddMedia(values, "image", images, imageAssets);
        AddMedia(values, "video", videos, videoAssets);
        // The appearance photo leads AllImagePaths when it is sent, so its asset is the first one.
        var appearanceIndex = request.SendSubjectPhotos && !string.IsNullOrWhiteSpace(request.AppearanceImagePath)
            ? images.ToList().IndexOf(request.AppearanceImagePath!) : -1;
        // The index carries over to imageAssets because provisioning adds exactly one asset per
        // path, in order, or throws.
        var appearance = appearanceIndex >= 0 ? imageAssets[appearanceIndex] : null;
        values["appearanceUrl"] = appearance?.Url ?? "";
        values["appearanceImageUrl"] = appearance?.Url ?? "";
        values["appearanceImage"] = appearance?.Url ?? "";
        values["appearanceImageId"] = appearance?.FileId ?? "";
        return values;
    }

    /// <summary>
    /// With two images this sets imageUrl, image and imageId from the first asset, imageUrls to
    /// both, imageCount to 2, and imageUrl1/image1/imageUrl2/image2. With no assets the count is 0
    /// and the scalar values are empty strings.
    /// </summary>
    private static void AddMedia(Dictionary<string, object?> values, string kind, IReadOnlyList<string> paths, IReadOnlyList<ProvisionedAsset> assets)
    {
        var first = assets.FirstOrDefault();
        values[kind + "Url"] = first?.Url ?? "";
        values[kind] = first?.Url ?? "";
        values[kind + "Id"] = first?.FileId ?? "";
        values[kind + "Path"] = paths.FirstOrDefault() ?? "";
        // Each list entry falls back to the file ID when an asset has no URL, so a file-ID-only
        // upload still appears in the list.
        values[kind + "Urls"] = assets.Select(a => (object?)(a.Url ?? a.FileId ?? "")).ToList();
        values[kind + "Paths"] = paths.Select(p => (object?)p).ToList();
        values[kind + "Count"] = assets.Count;
        for (var i = 0; i < assets.Count; i++)
        {
            values[kind + "Url" + (i + 1)] = assets[i].Url ?? "";
            values[kind + (i + 1)] = assets[i].Url ?? "";
        }
    }

    // -------------------------------------------------------------------------
    //  Assets
    // -------------------------------------------------------------------------

    private async Task<ProvisionedAsset> ProvisionAsync(AssetDefinitionItem item, string path, CancellationToken ct)
    {
        // A missing file raises AssetMissing, which ReplaceAsync tags with the upload stage.
        if (!File.Exists(path))
            throw new VideoStudioException($"素材文件不存在：{path}", "AssetMissing");
        switch (item.Provision)
        {
            case AssetProvisionKind.DataUrl:
                // The whole file is read into memory and base64 encoding grows it by about a
                // third. For example, a 3 MB video becomes a string of roughly 4 MB inside the
                // request.
                var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                return new ProvisionedAsset($"data:{MimeType(path)};base64,{Convert.ToBase64String(bytes)}", null) { LocalPath = path };
            case AssetProvisionKind.MultipartUpload:
            case AssetProvisionKind.BodyUpload:
                // Both direct-upload kinds go through the retry wrapper; policy uploads do not.
                return await UploadWithRefreshAsync(item, path, ct).ConfigureAwait(false);
            case AssetProvisionKind.PolicyUpload:
                return await PolicyUploadAsync(item, path, ct).ConfigureAwait(false);
            default:
                // 「不处理」：the service receives the local path as it is.
                return new ProvisionedAsset(path, null) { LocalPath = path };
        }
    }

    /// <summary>
    /// An upload the host refuses as unauthorised is tried once more with a freshly fetched upload
    /// configuration, because the token handed out with the reservation may have expired.
    /// </summary>
    private async Task<ProvisionedAsset> UploadWithRefreshAsync(AssetDefinitionItem item, string path, CancellationToken ct)
    {
        try
        {
            return await UploadAsync(item, path, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                                              && _assetUploadConfigRefresh is not null)
        {
            // Only one retry is made. A null refresh rethrows the original error, and a second
            // failure propagates from the retried UploadAsync.
            var config = await _assetUploadConfigRefresh(ct).ConfigureAwait(false);
            if (config is null) throw;
            // Storing the new values in the fields lets later uploads by this instance use them
            // without another refresh.
            _assetUploadToken = config.UploadToken;
            _assetUploadUrl = config.UploadUrl;
            return await UploadAsync(item, path, ct).ConfigureAwait(false);
        }
    }

    private async Task<ProvisionedAsset> UploadAsync(AssetDefinitionItem item, string path, CancellationToken ct)
    {
        // File name and size are exposed to the upload templates. The path is stored as both
        // imagePath and videoPath because the same code uploads either kind.
        var fileInfo = new FileInfo(path);
        var values = BaseValues();
        values["fileName"] = fileInfo.Name;
        values["fileSize"] = fileInfo.Length;
        values["imagePath"] = path;
        values["videoPath"] = path;
        var renderer = new TemplateRenderer(values);
        // The cloud's upload address, when it gave one, replaces the definition's own host.
        var url = !string.IsNullOrWhiteSpace(_assetUploadUrl) && item.Provision == AssetProvisionKind.BodyUpload
            ? _assetUploadUrl!
            : ResolveUrl(renderer.Substitute(item.Url ?? ""));
        // ApplyAuth runs after the URL is final, because query-style auth appends the key to it.
        using var message = new HttpRequestMessage(new HttpMethod(item.Method), url);
        ApplyAuth(message);
        // The stream stays open until the method returns, after SendAsync has read it.
        await using var stream = File.OpenRead(path);
        if (item.Provision == AssetProvisionKind.BodyUpload)
        {
            // A body upload sends the bare file: FileField names its content type and Fields are headers.
            var content = new StreamContent(stream);
            // A FileField containing '/' is taken as a literal content type, such as video/mp4;
            // any other value falls back to the extension's MIME type.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(
                item.FileField.Contains('/') ? item.FileField : MimeType(path));
            message.Content = content;
            foreach (var (name, value) in item.Fields) message.Headers.TryAddWithoutValidation(name, renderer.Substitute(value));
        }
        else
        {
            // In a multipart upload the Fields become form fields and the file part is added under
            // the FileField name with the file's own name.
            var form = new MultipartFormDataContent();
            foreach (var (name, value) in item.Fields) form.Add(new StringContent(renderer.Substitute(value)), name);
            var file = new StreamContent(stream);
            file.Headers.ContentType = MediaTypeHeaderValue.Parse(MimeType(path));
            form.Add(file, item.FileField, fileInfo.Name);
            message.Content = form;
        }
        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"素材上传失败（HTTP {(int)response.StatusCode}）：{Short(text)}", null, response.StatusCode);
        // A plain-text answer is the address itself after trimming, so neither the JSON paths nor
        // the public-address check apply to it.
        if (item.Response.PlainText)
            return new ProvisionedAsset(text.Trim(), null) { LocalPath = path };
        using var document = Parse(text, "素材上传");
        // The address comes from the configured paths and the file ID from a fixed list of four
        // paths; either one alone is enough to continue.
        JsonPath.TryGetMany(document.RootElement, item.Response.Paths, out var uploaded);
        JsonPath.TryGetMany(document.RootElement, ["file_id", "id", "data.file_id", "data.id"], out var fileId);
        if (string.IsNullOrWhiteSpace(uploaded) && string.IsNullOrWhiteSpace(fileId))
            throw new VideoStudioException($"素材上传的响应里找不到地址（{string.Join(" / ", item.Response.Paths)}）：{Short(text)}", "AssetUploadNoUrl");
        // The public-address rule only inspects a returned address, so an answer carrying only a
        // file ID passes it.
        if (item.RequiresPublicUrl && !string.IsNullOrWhiteSpace(uploaded) && !uploaded!.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            throw new VideoStudioException($"该接口需要公网地址，但上传结果不是 http(s) 地址：{uploaded}", "AssetNotPublic");
        return new ProvisionedAsset(uploaded, fileId) { LocalPath = path };
    }

    /// <summary>
    /// Asks the policy endpoint for an upload credential, posts the file straight to the object store it
    /// names and returns <see cref="AssetDefinitionItem.ResultUrlTemplate"/> filled with the object key.
    /// </summary>
    private async Task<ProvisionedAsset> PolicyUploadAsync(AssetDefinitionItem item, string path, CancellationToken ct)
    {
        // Two requests: a GET for the credential, then a multipart POST to the host that
        // credential names. The result address comes from ResultUrlTemplate, not from the store's
        // answer.
        var values = BaseValues();
        var renderer = new TemplateRenderer(values);
        // Each query value is template-substituted and then escaped, as are the names.
        var query = string.Join("&", item.PolicyQuery.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(renderer.Substitute(kv.Value))));
        var policyUrl = ResolveUrl(renderer.Substitute(item.PolicyPath ?? ""));
        if (query.Length > 0) policyUrl += (policyUrl.Contains('?') ? "&" : "?") + query;
        using var policyMessage = new HttpRequestMessage(HttpMethod.Get, policyUrl);
        ApplyAuth(policyMessage);
        using var policyResponse = await _http.SendAsync(policyMessage, ct).ConfigureAwait(false);
        var policyText = await policyResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!policyResponse.IsSuccessStatusCode)
            throw new VideoStudioException($"获取上传凭证失败（HTTP {(int)policyResponse.StatusCode}）：{Short(policyText)}", "AssetPolicyFailed");
        using var policy = Parse(policyText, "上传凭证");
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // PolicyFields maps a form name to a JSON path in the credential; missing or null values
        // are left out.
        foreach (var (name, fieldPath) in item.PolicyFields)
            if (JsonPath.TryGet(policy.RootElement, fieldPath, out var value) && value is not null) fields[name] = value;
        // The fixed names uploadDir and uploadHost are looked up first, then the configured field
        // names. A missing directory leaves the empty string, while a missing host fails.
        var uploadDir = fields.GetValueOrDefault("uploadDir") ?? fields.GetValueOrDefault(item.PolicyUploadDirField) ?? "";
        var uploadHost = fields.GetValueOrDefault("uploadHost") ?? fields.GetValueOrDefault(item.PolicyUploadHostField)
            ?? throw new VideoStudioException("上传凭证里没有对象存储地址（upload_host）。", "AssetPolicyFailed");
        // With directory uploads/abc/ and file clip.mp4 the key is uploads/abc/clip.mp4; an empty
        // directory gives /clip.mp4.
        var key = uploadDir.TrimEnd('/') + "/" + Path.GetFileName(path);

        var form = new MultipartFormDataContent();
        form.Add(new StringContent(key), "key");
        // Copies every credential field except the two used above, renaming the known ones to the
        // object store's form names; other names pass through unchanged.
        foreach (var (name, value) in fields)
        {
            if (name is "uploadDir" or "uploadHost") continue;
            form.Add(new StringContent(value), name switch
            {
                "policy" => "policy",
                "signature" => "Signature",
                "accessKeyId" => "OSSAccessKeyId",
                "objectAcl" => "x-oss-object-acl",
                "forbidOverwrite" => "x-oss-forbid-overwrite",
                _ => name,
            });
        }
        // Asks the store to answer a successful post with status 200, which the check below relies
        // on.
        form.Add(new StringContent("200"), "success_action_status");
        await using var stream = File.OpenRead(path);
        var file = new StreamContent(stream);
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(MimeType(path));
        form.Add(file, item.FileField, Path.GetFileName(path));
        using var upload = await _http.PostAsync(uploadHost, form, ct).ConfigureAwait(false);
        if (!upload.IsSuccessStatusCode)
        {
            var text = await upload.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new VideoStudioException($"对象存储上传失败（HTTP {(int)upload.StatusCode}）：{Short(text)}", "AssetUploadFailed");
        }
        // The key joins a local copy of the base values, so only ResultUrlTemplate sees it and the
        // submit values do not.
        values["key"] = key;
        return new ProvisionedAsset(new TemplateRenderer(values).Substitute(item.ResultUrlTemplate), null) { LocalPath = path };
    }

    // -------------------------------------------------------------------------
    //  Submit and poll
    // -------------------------------------------------------------------------

    private async Task<(JsonDocument Document, string RequestJson)> SubmitAsync(Dictionary<string, object?> values, CancellationToken ct)
    {
        var submit = _definition.Submit;
        var renderer = new TemplateRenderer(values);
        // The URL template is rendered, resolved against the base or relay, and then given the
        // definition's query parameters.
        var url = WithQuery(ResolveUrl(renderer.Substitute(submit.Url)), submit.Query, renderer);
        using var message = new HttpRequestMessage(new HttpMethod(submit.Method), url);
        ApplyAuth(message);
        foreach (var (name, value) in submit.Headers) message.Headers.TryAddWithoutValidation(name, renderer.Substitute(value));
        string requestJson;
        // A definition with any form fields submits multipart and ignores the JSON body template;
        // otherwise the rendered body is sent as JSON.
        if (submit.Form.Count > 0)
        {
            var form = new MultipartFormDataContent();
            var logged = new Dictionary<string, string>();
            foreach (var field in submit.Form)
            {
                // Source "literal" renders Value as a template. Any other Source names a value
                // key, with Value tried as a second key, so Source "prompt" sends the prompt text.
                var value = string.Equals(field.Source, "literal", StringComparison.OrdinalIgnoreCase)
                    ? renderer.Substitute(field.Value ?? "")
                    : TemplateRenderer.Format(values.GetValueOrDefault(field.Source) ?? values.GetValueOrDefault(field.Value ?? ""));
                form.Add(new StringContent(value), field.Name);
                logged[field.Name] = value;
            }
            message.Content = form;
            // The logged copy becomes the request text that progress reports and records keep.
            requestJson = JsonSerializer.Serialize(logged);
        }
        else
        {
            var body = renderer.RenderBody(submit.Body);
            requestJson = JsonSerializer.Serialize(body);
            message.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
        }
        // Empty placeholders only produce a log line; the request still goes out with them blank.
        foreach (var name in renderer.UnresolvedPlaceholders)
            _log?.Invoke($"[{_definition.Id}] 请求里的占位符 {{{{{name}}}}} 没有取值，已按空值发送。");

        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        // Once the request may have left, whether the service took the task is unknown: the runner
        // keeps the reservation for these codes instead of releasing it.
        catch (HttpRequestException ex)
        {
            throw new VideoStudioException($"提交时网络中断，远端可能已收到任务：{ex.Message}", "NetworkError", ex)
                { FailureStage = VideoFailureStage.Submit };
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new VideoStudioException("提交等待响应超时，远端可能已收到任务。", "Timeout", ex)
                { FailureStage = VideoFailureStage.Submit };
        }
        // The response stays alive until the method ends, after its text has been read.
        using var _ = response;
        // The tolerant parse keeps a document for Failure even when an error body is not JSON; the
        // raw text is passed too, for the message.
        var document = ParseOrEmpty(text);
        if (!response.IsSuccessStatusCode)
        {
            // The document is disposed before throwing because no caller will receive it.
            using (document)
                throw Failure($"提交失败（HTTP {(int)response.StatusCode}）", "ProviderSubmitFailed", document.RootElement, VideoFailureStage.Submit, text);
        }
        LogPaths(document.RootElement);
        // Every occurrence of the key is masked before the request text leaves this method.
        return (document, RedactKey(requestJson));
    }

    private async Task<JsonDocument> PollUntilDoneAsync(PollDefinition poll, Dictionary<string, object?> values, string taskId,
        string requestJson, IProgress<ProviderProgress> progress, CancellationToken ct)
    {
        // The interval is at least one second, and the deadline is at least one interval away. For
        // example, IntervalSeconds 5 with MaxWaitSeconds 0 gives 5 seconds, while 600 gives 600.
        var interval = TimeSpan.FromSeconds(Math.Max(1, poll.IntervalSeconds));
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Max(poll.IntervalSeconds, poll.MaxWaitSeconds));
        // Unless the definition polls immediately, the first query waits one interval after the
        // submit.
        if (!_definition.Behavior.PollImmediately) await Task.Delay(interval, ct).ConfigureAwait(false);
        while (true)
        {
            var document = await PollOnceAsync(poll, values, ct).ConfigureAwait(false);
            var root = document.RootElement;
            var status = Status(poll, root);
            // On success the document is returned undisposed, and ReplaceAsync disposes it.
            if (poll.SuccessValues.Contains(status, StringComparer.OrdinalIgnoreCase)) return document;
            if (poll.FailureValues.Contains(status, StringComparer.OrdinalIgnoreCase))
            {
                using (document)
                    throw Failure($"远端任务失败（{status}）", "ProviderTaskFailed", root, VideoFailureStage.Generation);
            }
            // Maps 0–100 onto 15–90: 40 percent reports 45, a missing progress path reports 15,
            // and the clamp keeps values outside 0–100 inside the band.
            var percent = !string.IsNullOrWhiteSpace(poll.ProgressPath) && JsonPath.TryGetElement(root, poll.ProgressPath, out var p)
                ? JsonPath.ToDouble(p) : null;
            // Disposed before the wait because nothing reads it after the progress report.
            document.Dispose();
            progress.Report(new ProviderProgress(Math.Clamp(15 + (percent ?? 0) * 0.75, 15, 90),
                string.IsNullOrWhiteSpace(status) ? "云端生成中" : "云端生成中（" + status + "）", JobStatus.Generating, taskId, requestJson));
            // The deadline is checked after each poll, so a task that settles on the last query
            // still succeeds. The final query can run up to one interval past the deadline.
            if (DateTimeOffset.UtcNow >= deadline)
                throw new VideoStudioException($"等待超过 {poll.MaxWaitSeconds} 秒仍未完成；任务 {taskId} 可稍后续查。", "ProviderPollTimeout")
                    { FailureStage = VideoFailureStage.Generation };
            // The wait honours cancellation, which ends the loop with a TaskCanceledException.
            await Task.Delay(interval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends the key only when the poll section asks for it. A non-success status throws with the
    /// generation stage; otherwise the caller owns the returned document.
    /// </summary>
    private async Task<JsonDocument> PollOnceAsync(PollDefinition poll, Dictionary<string, object?> values, CancellationToken ct)
    {
        var renderer = new TemplateRenderer(values);
        using var message = new HttpRequestMessage(new HttpMethod(poll.Method), ResolveUrl(renderer.Substitute(poll.Url)));
        if (poll.UseApiKey) ApplyAuth(message);
        foreach (var (name, value) in poll.Headers) message.Headers.TryAddWithoutValidation(name, renderer.Substitute(value));
        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var document = ParseOrEmpty(text);
        if (!response.IsSuccessStatusCode)
        {
            using (document)
                throw Failure($"查询任务失败（HTTP {(int)response.StatusCode}）", "ProviderPollFailed", document.RootElement, VideoFailureStage.Generation, text);
        }
        LogPaths(document.RootElement);
        return document;
    }

    /// <summary>
    /// A missing or null status becomes the empty string, which QueryTaskAsync and
    /// PollUntilDoneAsync treat as not yet settled unless a list names it.
    /// </summary>
    private static string Status(PollDefinition poll, JsonElement root)
        => JsonPath.TryGet(root, poll.StatusPath, out var status) ? status ?? "" : "";

    private string? TaskId(JsonElement root)
    {
        // The configured task-ID paths are used when present; otherwise four common locations are
        // tried.
        var paths = _definition.Poll?.TaskIdPaths is { Count: > 0 } configured ? configured
            : new List<string> { "task_id", "output.task_id", "data.task_id", "id" };
        return JsonPath.TryGetMany(root, paths, out var id) ? id : null;
    }

    /// <summary>
    /// Null when none of the configured duration paths is present.
    /// </summary>
    private double? Duration(JsonElement root)
        => JsonPath.TryGetElementMany(root, _definition.Result.DurationPaths, out var element) ? JsonPath.ToDouble(element) : null;

    // -------------------------------------------------------------------------
    //  Result
    // -------------------------------------------------------------------------

    private async Task<(string? Url, string? LocalPath)> ResolveResultAsync(JsonElement root, Dictionary<string, object?> values,
        string outputPath, bool autoDownload, CancellationToken ct)
    {
        // Chooses the result handling by kind. Base64 always writes the file, Response and FileId
        // fetch an address, and every other kind reads a URL from the response.
        var result = _definition.Result;
        switch (result.Kind)
        {
            case ResultKind.Base64:
            {
                if (!JsonPath.TryGetMany(root, result.Paths, out var encoded) || string.IsNullOrWhiteSpace(encoded))
                    throw Failure("结果里找不到 base64 视频内容（result.paths）。", "ProviderNoResult", root, VideoFailureStage.Generation);
                // A data-URL prefix is cut at the first comma. Anything else is decoded whole, and
                // malformed base64 surfaces as FormatException rather than VideoStudioException.
                var comma = encoded!.IndexOf(',');
                var data = Convert.FromBase64String(encoded.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0 ? encoded[(comma + 1)..] : encoded);
                // Creates the output folder and writes the file even when autoDownload is off,
                // because the bytes exist only in this response.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
                await File.WriteAllBytesAsync(outputPath, data, ct).ConfigureAwait(false);
                return (null, outputPath);
            }
            case ResultKind.Response:
            {
                // The whole response body is the video: fetch the download (or poll) address as a file.
                var source = result.Download is { } d ? ResolveUrl(new TemplateRenderer(values).Substitute(d.Url))
                    : ResolveUrl(new TemplateRenderer(values).Substitute(_definition.Poll?.Url ?? _definition.Submit.Url));
                // Uses the download endpoint, else the poll URL, else the submit URL; with
                // autoDownload off that address is only reported.
                if (!autoDownload) return (source, null);
                await DownloadAsync(source, outputPath, new Progress<double>(), ct).ConfigureAwait(false);
                return (source, outputPath);
            }
            case ResultKind.FileId:
            {
                // The exchanged address is fetched by a plain GET without the key.
                var url = await ExchangeFileIdAsync(root, values, ct).ConfigureAwait(false);
                return await FetchAsync(url, outputPath, autoDownload, ct).ConfigureAwait(false);
            }
            default:
            {
                // When no result path is present but a download section exists, that endpoint's
                // address is reported instead. With neither there is no result.
                JsonPath.TryGetMany(root, result.Paths, out var url);
                if (string.IsNullOrWhiteSpace(url) && result.Download is { } d)
                    url = ResolveUrl(new TemplateRenderer(values).Substitute(d.Url));
                if (string.IsNullOrWhiteSpace(url))
                    throw Failure($"结果里找不到成片地址（{string.Join(" / ", result.Paths)}）。", "ProviderNoResult", root, VideoFailureStage.Generation);
                // With a download endpoint configured the file is fetched there (it carries the key);
                // the reported address is kept as the record's link.
                if (result.Download is { } download && autoDownload)
                {
                    // The file comes from the endpoint, while the address reported in the response
                    // stays as the link the record keeps.
                    var endpoint = ResolveUrl(new TemplateRenderer(values).Substitute(download.Url));
                    await DownloadAsync(endpoint, outputPath, new Progress<double>(), ct).ConfigureAwait(false);
                    return (url, outputPath);
                }
                // Without a download section the reported address is fetched directly.
                return await FetchAsync(url!, outputPath, autoDownload, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task<(string? Url, string? LocalPath)> FetchAsync(string url, string outputPath, bool autoDownload, CancellationToken ct)
    {
        // Sends neither auth nor the definition's headers, and redirects are followed without the
        // same-origin check.
        if (!autoDownload) return (url, null);
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        await SaveResponseAsync(message, outputPath, new Progress<double>(), false, ct).ConfigureAwait(false);
        return (url, outputPath);
    }

    private async Task<string> ExchangeFileIdAsync(JsonElement root, Dictionary<string, object?> values, CancellationToken ct)
    {
        var result = _definition.Result;
        // FileIdPath is tried with the same lookup as other result paths, and a missing or blank
        // ID fails at the generation stage.
        if (!JsonPath.TryGetMany(root, result.FileIdPath, out var fileId) || string.IsNullOrWhiteSpace(fileId))
            throw Failure("结果里找不到文件 ID（result.fileIdPath）。", "ProviderNoResult", root, VideoFailureStage.Generation);
        // Written into the caller's dictionary, so download templates rendered afterwards can use
        // fileId as well.
        values["fileId"] = fileId;
        values["file_id"] = fileId;
        var renderer = new TemplateRenderer(values);
        using var message = new HttpRequestMessage(new HttpMethod(result.ExchangeMethod), ResolveUrl(renderer.Substitute(result.ExchangeUrl ?? "")));
        if (result.ExchangeUseApiKey) ApplyAuth(message);
        foreach (var (name, value) in result.ExchangeHeaders) message.Headers.TryAddWithoutValidation(name, renderer.Substitute(value));
        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var document = ParseOrEmpty(text);
        if (!response.IsSuccessStatusCode)
            throw Failure($"换取下载地址失败（HTTP {(int)response.StatusCode}）", "ProviderExchangeFailed", document.RootElement, VideoFailureStage.Generation, text);
        // The first usable address from the exchange paths is returned; a blank or missing one
        // fails.
        return JsonPath.TryGetMany(document.RootElement, result.ExchangeResultPaths, out var url) && !string.IsNullOrWhiteSpace(url)
            ? url!
            : throw Failure("换取响应里找不到下载地址（result.exchangeResultPaths）。", "ProviderNoResult", document.RootElement, VideoFailureStage.Generation);
    }

    /// <summary>
    /// Streams a response to a sibling temporary file and moves it into place, so a broken download never
    /// leaves half a video at the target path. With sameOriginOnly a redirect is followed only when it stays
    /// on the requested file's origin, so the key is never sent to another host.
    /// </summary>
    private async Task SaveResponseAsync(HttpRequestMessage message, string targetPath, IProgress<double> progress,
        bool sameOriginOnly, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body instead of buffering a whole video in memory.
        var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // At most five 3xx hops are followed; a sixth redirect reaches the status check below and
        // fails as a download error.
        for (var hops = 0; (int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location && hops < 5; hops++)
        {
            // A relative Location is resolved against the original request address, not the
            // previous hop.
            var next = location.IsAbsoluteUri ? location : new Uri(message.RequestUri!, location);
            // Origin is compared with the original request, so with the flag off a cross-site hop
            // is still followed but without the Authorization header.
            var same = SameOrigin(next.ToString(), message.RequestUri!.ToString());
            if (sameOriginOnly && !same)
            {
                response.Dispose();
                throw new VideoStudioException($"下载被重定向到其他站点（{next.Host}），已停止。", "ProviderDownloadRedirect");
            }
            response.Dispose();
            using var follow = new HttpRequestMessage(HttpMethod.Get, next);
            // Only the Authorization header is carried to a same-origin hop; other headers on the
            // first request are not copied.
            if (same && message.Headers.Authorization is { } auth) follow.Headers.Authorization = auth;
            response = await _http.SendAsync(follow, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new VideoStudioException($"下载成片失败（HTTP {(int)response.StatusCode}）。", "ProviderDownloadFailed");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
            // The partial file sits beside the target, for example out.mp4.part for out.mp4.
            var staging = targetPath + ".part";
            var total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = File.Create(staging))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    copied += read;
                    // Reports a percentage only when the length is known and positive: 10 MB
                    // copied of 50 MB reports 20.
                    if (total is > 0) progress.Report(copied * 100.0 / total.Value);
                }
            }
            // The move happens after both streams are closed and replaces any existing file at the
            // target.
            File.Move(staging, targetPath, overwrite: true);
            // 100 is reported even when no length was known and no intermediate progress was sent.
            progress.Report(100);
        }
    }

    // -------------------------------------------------------------------------
    //  HTTP helpers
    // -------------------------------------------------------------------------

    private void ApplyAuth(HttpRequestMessage message)
    {
        var auth = _definition.Auth;
        // The definition's auth headers are always added, even without a key; each is rendered
        // with freshly built base values.
        foreach (var (name, value) in auth.Headers)
            message.Headers.TryAddWithoutValidation(name, new TemplateRenderer(BaseValues()).Substitute(value));
        // Without a key only those headers are sent and no scheme is applied.
        if (string.IsNullOrWhiteSpace(_apiKey)) return;
        // The kind is trimmed and lower-cased; an unrecognised kind adds nothing.
        switch (auth.Kind.Trim().ToLowerInvariant())
        {
            case "bearer":
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                break;
            case "header":
                message.Headers.TryAddWithoutValidation(auth.HeaderName, _apiKey);
                break;
            case "query":
                // The key is appended to the URL with '&' or '?', depending on whether the URL
                // already has a query.
                var uri = message.RequestUri!.ToString();
                message.RequestUri = new Uri(uri + (uri.Contains('?') ? "&" : "?") +
                                             Uri.EscapeDataString(auth.QueryName) + "=" + Uri.EscapeDataString(_apiKey!));
                break;
            case "basic":
                // Basic auth encodes the configured user and the key as user:key in UTF-8 before
                // base64.
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(auth.BasicUser + ":" + _apiKey)));
                break;
        }
    }

    /// <summary>
    /// A relative address is taken from the base; an absolute one on the definition's own host moves to
    /// the relay when the cloud handed one out.
    /// </summary>
    private string ResolveUrl(string url)
    {
        var baseUrl = BaseUrl;
        // An empty address means the base itself, or the empty string when there is no base.
        if (string.IsNullOrWhiteSpace(url)) return baseUrl ?? "";
        // Only http and https count as absolute here; any other string is treated as relative to
        // the base.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https")
        {
            // With a relay whose path is /p/ and an address on the definition's host with path
            // /v1/tasks?id=7, the result is the relay's trailing slash trimmed plus
            // /v1/tasks?id=7.
            if (!string.IsNullOrWhiteSpace(_relayBaseUrl) && !string.IsNullOrWhiteSpace(_definition.Submit.BaseUrl)
                && SameOrigin(url, _definition.Submit.BaseUrl))
                return _relayBaseUrl!.TrimEnd('/') + absolute.PathAndQuery;
            return url;
        }
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new VideoStudioException($"地址「{url}」是相对地址，但接入没有配置基地址（submit.baseUrl）。", "ProviderBaseUrlMissing");
        // The base loses its trailing slashes and the path its leading ones, so exactly one slash
        // joins them.
        return baseUrl!.TrimEnd('/') + "/" + url.TrimStart('/');
    }

    private static string WithQuery(string url, Dictionary<string, string> query, TemplateRenderer renderer)
    {
        // Both keys and rendered values are escaped, and the parameters are joined with '&' after
        // '?' or '&'.
        if (query.Count == 0) return url;
        var text = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(renderer.Substitute(kv.Value))));
        return url + (url.Contains('?') ? "&" : "?") + text;
    }

    /// <summary>
    /// Scheme and host compare case-insensitively and ports must match; Uri fills in default ports,
    /// so an explicit 443 equals none for https. Either side not absolute gives false.
    /// </summary>
    private static bool SameOrigin(string url, string? other)
        => Uri.TryCreate(url, UriKind.Absolute, out var a) && Uri.TryCreate(other ?? "", UriKind.Absolute, out var b)
           && string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;

    private VideoStudioException Failure(string prefix, string code, JsonElement root, VideoFailureStage stage, string? raw = null)
    {
        // The service's code and message, read from the configured paths, are joined by a space.
        // Without them the raw body is shortened to 300 characters; with nothing at all only the
        // prefix is used.
        var behavior = _definition.Behavior;
        JsonPath.TryGetMany(root, behavior.ErrorCodePaths, out var errorCode);
        JsonPath.TryGetMany(root, behavior.ErrorMessagePaths, out var errorMessage);
        var detail = string.Join(" ", new[] { errorCode, errorMessage }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (detail.Length == 0 && !string.IsNullOrWhiteSpace(raw)) detail = Short(raw);
        return new VideoStudioException(detail.Length == 0 ? prefix : prefix + "：" + detail, code) { FailureStage = stage };
    }

    private void LogPaths(JsonElement root)
    {
        // Writes one line for every configured path found in the response; with no log callback
        // the lookups still run.
        foreach (var path in _definition.Behavior.LogPaths)
            if (JsonPath.TryGet(root, path, out var value))
                _log?.Invoke($"[{_definition.Id}] {path} = {value}");
    }

    /// <summary>
    /// Without a key the text is returned unchanged; otherwise every exact occurrence becomes ***.
    /// </summary>
    private string RedactKey(string json)
        => string.IsNullOrEmpty(_apiKey) ? json : json.Replace(_apiKey, "***", StringComparison.Ordinal);

    /// <summary>
    /// A strict parse: non-JSON becomes ProviderBadResponse, naming the step.
    /// </summary>
    private static JsonDocument Parse(string text, string what)
    {
        try { return JsonDocument.Parse(text); }
        catch (JsonException) { throw new VideoStudioException($"{what}的响应不是 JSON：{Short(text)}", "ProviderBadResponse"); }
    }

    /// <summary>
    /// A lenient parse: an empty or non-JSON body yields an empty object, so path lookups simply
    /// find nothing.
    /// </summary>
    private static JsonDocument ParseOrEmpty(string text)
    {
        try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text); }
        catch (JsonException) { return JsonDocument.Parse("{}"); }
    }

    /// <summary>
    /// Keeps messages readable: text over 300 characters is cut to 300 with an ellipsis.
    /// </summary>
    private static string Short(string text) => text.Length <= 300 ? text : text[..300] + "…";

    /// <summary>
    /// The type is chosen by lower-cased extension only; an unknown extension is sent as
    /// application/octet-stream.
    /// </summary>
    private static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        _ => "application/octet-stream",
    };
}
