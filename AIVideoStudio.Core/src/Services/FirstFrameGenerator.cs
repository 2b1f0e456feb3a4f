/*
 * Generates first-frame images by authorizing a billable call, turning local reference images into
 * public URLs, posting a generation request to the relay, and saving the returned bytes.
 * GenerateAsync drives the flow in a fixed order: optional hash-checked freezing of references,
 * authorization, resuming any task already bound to the usage, uploads, the POST through
 * PostForImageAsync, then the file write and settlement. Failures before an image exists void the
 * authorization, while a pending result leaves it active. Two static tables shared by all
 * instances collapse identical concurrent work, one for compressing large files and one for
 * in-flight uploads. GenerateKeyframesAsync calls GenerateAsync once per storyboard beat and feeds
 * each landed frame to the next beat as a reference.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Produces first-frame images through the cloud relay's image generation endpoint, prompted by
/// the user rather than from a fixed template.
/// </summary>
public sealed class FirstFrameGenerator
{
    /// <summary>
    /// ProviderId goes into the billing authorization and also filters the relay tasks listed under
    /// a usage. ModelId goes into the authorization and becomes the request body's "model" field.
    /// </summary>
    public string ProviderId { get; set; } = DefaultProviderId;
    public string ModelId { get; set; } = DefaultModelId;

    /// <summary>Photo line set passed on with the billing authorization; empty when none applies.</summary>
    public string PhotoLineSet { get; set; } = "";

    /// <summary>Output resolution preset (2K default — first frames serve a video clip, 2K is plenty).</summary>
    public string Resolution { get; set; } = "2K";

    /// <summary>Ceiling for each image HTTP call and for polling a pending task.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How fast to poll a task-returning image provider (same contract as the photo generator).</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Carries the relay POST and GET calls, the asset uploads, the result downloads and the HEAD
    /// probes for cached reference URLs.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Authorizes, settles and voids usages, lists the relay tasks bound to a usage, and supplies
    /// the asset upload configuration.
    /// </summary>
    private readonly IBillingGateway _billing;
    /// <summary>
    /// Optional. Every use is null-conditional, so leaving it out only silences progress and
    /// diagnostic messages.
    /// </summary>
    private readonly Action<string>? _log;

    public FirstFrameGenerator(HttpClient http, IBillingGateway billing, Action<string>? log = null)
    {
        _http = http;
        _billing = billing;
        _log = log;
    }

    public const string DefaultProviderId = "aiimage";

    public const string DefaultModelId = "image-2.5";

    /// <summary>
    /// UploadLimitBytes is 10 MiB (10,485,760 bytes), the hard ceiling after any compression.
    /// CompressAboveBytes is 8 MiB (8,388,608 bytes), the size above which a file goes through the
    /// compressor first. A 9 MB file is compressed and then checked against the ceiling; a 7 MB
    /// file is uploaded as it is.
    /// </summary>
    private const long UploadLimitBytes = 10L * 1024 * 1024;
    private const long CompressAboveBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Tries per storyboard beat in GenerateKeyframesAsync. With 3, failed tries are followed by
    /// waits of 5 and then 10 seconds.
    /// </summary>
    private const int KeyframeAttempts = 3;
    /// <summary>
    /// The marker JSON is a synthetic response text, {"object":"aivideo.relay.detached"}.
    /// PostForImageAsync reads it as "submitted, outcome unknown" and looks the task up by usage id
    /// instead of failing.
    /// </summary>
    private const string DetachedObject = "aivideo.relay.detached";
    private const string DetachedMarkerJson = "{\"object\":\"" + DetachedObject + "\"}";

    /// <param name="prompt">what the new frame should show — the chosen model photo's place comes from the references.</param>
    /// <param name="referenceImagePaths">local image files used as reference; at least one (the model photo) is required.</param>
    /// <param name="outputPath">where the new image lands; the extension follows the image content.</param>
    /// <param name="aspectRatio">"9:16" or "16:9"; an empty value falls back to 9:16 (phone frame is the common case).</param>
    public async Task<string> GenerateAsync(string prompt, IReadOnlyList<string> referenceImagePaths, string outputPath,
        string aspectRatio, string jobId, CancellationToken cancellationToken,
        IReadOnlyList<string>? extraReferencePaths = null, bool preserveReviewedPrompt = false,
        Action<string, long>? onSubmitted = null,
        IReadOnlyList<string>? expectedReferenceHashes = null,
        Action<IReadOnlyList<string>>? onMaterialsUploaded = null)
    {
        // Both checks run before authorization, so a missing model photo or a blank prompt never
        // opens a charge.
        if (referenceImagePaths.Count == 0)
        {
            throw new VideoStudioException("生成首帧需要先选模特图。", "ImageNotFound");
        }
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new VideoStudioException("生成首帧需要提示词（人物放进参考视频的场景里）。", "FirstFramePromptMissing");
        }

        // The size comes from the Resolution preset and the aspect ratio. The quality tier is
        // fixed at "xhigh" and is passed through the size rule's quality check.
        var size = ImageSizeRule.ResolveSize(Resolution, string.IsNullOrWhiteSpace(aspectRatio) ? "9:16" : aspectRatio);
        var quality = ImageSizeRule.CheckQuality("xhigh", null);
        // When reference hashes are supplied, the approved bytes are verified and frozen before
        // any charge is requested; those bytes are what gets uploaded.
        FrozenUploadReference[]? verifiedReferences = expectedReferenceHashes == null ? null
            : await FreezeUploadReferencesAsync(referenceImagePaths, extraReferencePaths,
                expectedReferenceHashes, outputPath, cancellationToken).ConfigureAwait(false);

        // Authorize before uploading; the authorization carries the relay base URL and provider key.
        var authorization = await _billing.AuthorizeAsync(new BillingAuthorizeRequest(
            ProviderId, ModelId, 1, jobId, BillingMode.PerCall,
            QualityTiers.NormalizeImage(Resolution), null, 0, null, false, PhotoLineSet), cancellationToken)
            .ConfigureAwait(false);
        // The usage id is reported as soon as the authorization exists, before any upload, so the
        // caller can track the charge even if a later step throws. No task id exists yet at this
        // point.
        onSubmitted?.Invoke(null, authorization.UsageId);
        // Trailing slashes are trimmed so that appending "/v1/images/generations" yields a single
        // slash between the base and the path.
        var relay = (authorization.RelayBaseUrl ?? string.Empty).TrimEnd('/');
        if (string.IsNullOrWhiteSpace(relay))
        {
            // 预授权已成立、表单却没填线路：这里是图片任务第一次真正失败的地方，
            // 不能留着预授权等自愈 sweep 再作废。
            await VoidQuietlyAsync(authorization.UsageId, cancellationToken).ConfigureAwait(false);
            throw new VideoStudioException("首帧生成需要走云端中转，但这个接入没有配线路。请让管理员在后台为图片接入配置线路。", "FirstFrameNoRelay");
        }

        // A task already bound to this usage (or a reused generation) is resumed instead of being
        // submitted again; if that cannot be checked, the job is reported as pending.
        ImageCallResult? existingResult;
        // A failure to list bound tasks is reported as pending and the authorization is left
        // active, because a task may already exist under this usage.
        try
        {
            // The first bound task of this provider wins. A bound task id resumes polling; a
            // reused generation with no task id becomes the detached marker, so the task is found
            // by usage later; otherwise the result is null and a normal submission follows.
            var boundTaskId = (await _billing.ListRelayTasksByUsageAsync(
                authorization.UsageId, cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(t => t.ProviderId == ProviderId)?.TaskId;
            existingResult = !string.IsNullOrWhiteSpace(boundTaskId)
                ? new ImageCallResult(null, boundTaskId)
                : authorization.ReusedGeneration ? new ImageCallResult(null, null, DetachedMarkerJson) : null;
        }
        catch (HttpRequestException)
        {
            throw new VideoStudioException("正在确认首帧是否已提交，请稍后继续获取。", "ImageTaskPending");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new VideoStudioException("正在确认首帧是否已提交，请稍后继续获取。", "ImageTaskPending");
        }

        // Upload the references in order; frozen references send their verified bytes, and a
        // resumed task uploads nothing.
        var imageUrls = new List<string>();
        // Holds the path being uploaded when a failure happens, so the error message can name that
        // file.
        var uploadingReference = string.Empty;
        try
        {
            // References come first, followed by the non-blank extras. The request's "images" list
            // keeps this order.
            var paths = new List<string>(referenceImagePaths);
            if (extraReferencePaths != null)
            {
                foreach (var extra in extraReferencePaths)
                {
                    if (!string.IsNullOrWhiteSpace(extra))
                    {
                        paths.Add(extra);
                    }
                }
            }
            // The frozen branch runs only for a fresh submission. A resumed task takes the else
            // branch with an empty list, so it uploads nothing.
            if (existingResult == null && verifiedReferences != null)
            {
                foreach (var reference in verifiedReferences)
                {
                    uploadingReference = reference.OriginalPath;
                    imageUrls.Add(await UploadAsync(reference.OriginalPath, cancellationToken,
                        frozen: reference).ConfigureAwait(false));
                }
            }
            else
            {
                // Each path goes through the cached upload, which can reuse a still-reachable URL
                // from an earlier run.
                foreach (var path in existingResult == null
                    ? paths
                    : new List<string>())
                {
                    uploadingReference = path;
                    imageUrls.Add(await UploadReferenceCachedAsync(path, cancellationToken).ConfigureAwait(false));
                }
            }
        }
        catch (Exception uploadEx)
        {
            // Nothing has been submitted yet, so any upload failure voids the authorization. The
            // message says that no charge was incurred.
            await VoidQuietlyAsync(authorization.UsageId, cancellationToken).ConfigureAwait(false);
            // The file name is wrapped in full-width parentheses, or left empty when the failure
            // came before any path was set.
            var which = string.IsNullOrWhiteSpace(uploadingReference) ? ""
                : "（" + Path.GetFileName(uploadingReference) + "）";
            throw new VideoStudioException(
                "上传参考图失败" + which + "，首帧没有生成（未产生费用）：" + uploadEx.Message,
                "FirstFrameUploadFailed");
        }
        // Skipped for a resumed task, which produced no URLs.
        if (imageUrls.Count > 0)
        {
            onMaterialsUploaded?.Invoke(imageUrls.ToArray());
        }

        // The prompt passes through ImageOutputPolicy unless the reviewed prompt must be kept
        // verbatim. "images" holds the uploaded URLs in reference order.
        var body = new Dictionary<string, object>
        {
            ["model"] = ModelId,
            ["prompt"] = preserveReviewedPrompt ? prompt : ImageOutputPolicy.Apply(prompt),
            ["size"] = size,
            ["quality"] = quality,
            ["images"] = imageUrls
        };

        byte[] bytes;
        try
        {
            // The endpoint is the relay base plus the generations path. A missing provider key
            // becomes an empty string, which sends no Authorization header.
            bytes = await PostForImageAsync($"{relay}/v1/images/generations", body,
                authorization.ProviderApiKey ?? string.Empty, cancellationToken, "首帧生成", authorization.UsageId,
                existingResult, preserveReviewedPrompt, onSubmitted).ConfigureAwait(false);
        }
        catch (VideoStudioException pending) when (pending.ErrorCode == "ImageTaskPending")
        {
            // 预授权保留 active：后台复查会继续追这次生成，绝不作废已付费的图片任务。
            throw;
        }
        catch (OperationCanceledException)
        {
            // A caller cancellation is rethrown without voiding, so the authorization is left as
            // it stands.
            throw;
        }
        catch
        {
            // Every other failure voids the authorization first and then rethrows the original
            // exception.
            await VoidQuietlyAsync(authorization.UsageId, cancellationToken).ConfigureAwait(false);
            throw;
        }
        // A failed save does not void the authorization: the image was already generated.
        var finalPath = await WriteImageAsync(outputPath, bytes, cancellationToken).ConfigureAwait(false);
        // The size is logged in whole KB using integer division, so 1,536,000 bytes is logged as
        // 1500 KB.
        _log?.Invoke($"出图已生成：{finalPath}（{bytes.Length / 1024} KB）");
        // Settling only affects the cloud's books; the image is already saved.
        try
        {
            // Settles a count of 1 for the single image. A failure is only logged, and the saved
            // path is still returned.
            await _billing.SettleAsync(authorization.UsageId, 1, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception settleEx)
        {
            _log?.Invoke("首帧已生成，但结算失败（云端会对账）：" + settleEx.Message);
        }
        return finalPath;
    }

    /// <summary>
    /// Turns a local file or frozen bytes into a public URL. It validates the input, fetches the
    /// upload configuration, prepares and size-checks the bytes, and joins or starts a shared
    /// upload flight keyed by destination and content.
    /// </summary>
    private async Task<string> UploadAsync(string path, CancellationToken cancellationToken,
        AssetUploadConfig? knownConfig = null, FrozenUploadReference? frozen = null)
    {
        // Frozen references already hold their bytes in memory, so they skip the file existence
        // check.
        if (frozen == null && !File.Exists(path))
        {
            throw new VideoStudioException($"找不到要上传的图片：{path}", "MediaNotFound");
        }

        // A caller that already fetched the upload configuration passes it in, so no second
        // metadata request is made.
        var config = knownConfig ?? await _billing.GetAssetUploadConfigAsync(cancellationToken).ConfigureAwait(false);
        // A null configuration and a blank URL both end in AssetUploadNotConfigured.
        if (string.IsNullOrWhiteSpace(config?.UploadUrl))
        {
            throw new VideoStudioException(
                "云端没有配素材上传地址，无法把参考图变成公网地址。",
                "AssetUploadNotConfigured");
        }

        // PrepareUploadPathAsync returns the original path for files up to 8 MiB and a compressed
        // copy for larger ones.
        var source = frozen == null ? await PrepareUploadPathAsync(path, cancellationToken).ConfigureAwait(false) : path;
        // 超过压缩阈值的图片在准备阶段已经压缩；压缩后仍超过上传上限就直接拒绝。
        var uploadBytes = frozen?.Bytes ?? await File.ReadAllBytesAsync(source, cancellationToken).ConfigureAwait(false);
        // The check applies to the bytes actually sent. A compressed result of 11 MB is rejected,
        // and the message reports the size as 11.0 MB against the 10 MB limit.
        if (uploadBytes.Length > UploadLimitBytes)
        {
            throw new VideoStudioException(
                $"参考图 {Path.GetFileName(path)} 压缩后仍有 {uploadBytes.Length / 1024.0 / 1024.0:F1} MB，超过上传上限 {UploadLimitBytes / 1024 / 1024} MB。请换一张尺寸小一些的图片。",
                "ImageTooLarge");
        }

        // Frozen bytes keep the MIME type set during freezing. Otherwise the type follows the
        // source's extension, so a compressed ".jpg" copy is sent as image/jpeg.
        var mime = frozen?.Mime ?? UploadMime(source);
        // The key joins URL, token, MIME type and SHA-256 with newlines. The same bytes sent to
        // another destination or with another token get a separate flight.
        var hash = Convert.ToHexString(SHA256.HashData(uploadBytes));
        // Concurrent uploads of the same bytes to the same destination share one flight.
        var flightKey = string.Join('\n',
            config.UploadUrl, config.UploadToken, mime, hash);
        // The variable is declared first so the factory lambda can capture it. GetOrAdd returns
        // either this Lazy or one already stored, and ExecutionAndPublication lets only the stored
        // Lazy ever run its upload. A losing Lazy is discarded unrun.
        Lazy<Task<string>> flight = null!;
        flight = new Lazy<Task<string>>(() => UploadPreferDirectAsync(flightKey, flight, config, uploadBytes, mime),
            LazyThreadSafetyMode.ExecutionAndPublication);
        flight = UploadFlights.GetOrAdd(flightKey, flight);
        // WaitAsync lets this caller stop waiting on cancellation. The shared upload runs with
        // CancellationToken.None and keeps going for the other waiters.
        return await flight.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Tries a direct object upload first and falls back to the cloud's upload endpoint;
    /// the flight leaves the shared table once it ends.</summary>
    private async Task<string> UploadPreferDirectAsync(string flightKey, Lazy<Task<string>> flight,
        AssetUploadConfig config, byte[] uploadBytes, string mime)
    {
        try
        {
            // The direct upload gets CancellationToken.None because the flight may be shared. A
            // null or blank URL means it did not succeed and triggers the fallback.
            var direct = await CloudDirectUpload.TryUploadAssetAsync(_http, config.UploadUrl, config.UploadToken,
                uploadBytes, mime, CancellationToken.None).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(direct))
            {
                _log?.Invoke("参考图已直传 OSS（不经过服务器中转）");
                return direct!;
            }
            // The fallback posts the bytes to the configured upload endpoint, with retries.
            return await UploadBytesWithRetryAsync(config, uploadBytes, mime).ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed only if the table still holds this same Lazy, so a newer flight
            // under the same key is not evicted. The table merges concurrent uploads only; once a
            // flight ends, the next upload of the same bytes starts a new one.
            if (UploadFlights.TryGetValue(flightKey, out var current) && ReferenceEquals(current, flight))
            {
                UploadFlights.TryRemove(flightKey, out _);
            }
        }
    }

    private async Task<string> UploadBytesWithRetryAsync(
        AssetUploadConfig config, byte[] uploadBytes, string mime)
    {
        // Up to six attempts. Attempts 1 to 5 may wait and retry, and the sixth either returns or
        // throws.
        const int maxAttempts = 6;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // New content is built on every attempt because the using disposes it at the end
                // of each loop pass.
                using var content = new ByteArrayContent(uploadBytes);
                content.Headers.TryAddWithoutValidation("Content-Type", mime);
                if (!string.IsNullOrWhiteSpace(config.UploadToken))
                {
                    content.Headers.TryAddWithoutValidation("X-Upload-Token", config.UploadToken);
                }

                using var response = await _http.PostAsync(config.UploadUrl, content, CancellationToken.None)
                    .ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync(CancellationToken.None).ConfigureAwait(false);
                // A success body is parsed for the URL. A non-JSON body throws JsonException from
                // the parser, and no catch below retries that.
                if (response.IsSuccessStatusCode)
                {
                    return ParseUploadedUrl(text);
                }
                // 网关 502/503/429 等暂时性失败会自愈：等一下再重试，而不是整步返工。
                if (attempt < maxAttempts && IsRetryableUploadStatus(response.StatusCode))
                {
                    // The delay comes from the retry policy, which gets the attempt number, any
                    // Retry-After hint from the server and a random jitter fraction.
                    var waitSpan = AssetUploadRetryPolicy.DelayFor(
                        attempt, RetryAfterFrom(response), AssetUploadRetryPolicy.JitterFraction());
                    _log?.Invoke($"素材上传暂时失败（HTTP {(int)response.StatusCode}），第 {attempt} 次重试，等 {waitSpan.TotalSeconds:0.#} 秒：{Truncate(text, 80)}");
                    await Task.Delay(waitSpan, CancellationToken.None).ConfigureAwait(false);
                    continue;
                }
                // Non-retryable statuses, and any failure on the sixth attempt, end the loop with
                // AssetUploadFailed and up to 200 characters of the body.
                throw new VideoStudioException(
                    $"素材上传被拒（HTTP {(int)response.StatusCode}）：{Truncate(text, 200)}",
                    "AssetUploadFailed");
            }
            catch (HttpRequestException ex) when (attempt < maxAttempts)
            {
                // Runs only on attempts 1 to 5. On the sixth the filter is false and the
                // HttpRequestException propagates.
                var waitSpan = AssetUploadRetryPolicy.DelayFor(attempt, null, AssetUploadRetryPolicy.JitterFraction());
                _log?.Invoke($"素材上传网络失败，第 {attempt} 次重试，等 {waitSpan.TotalSeconds:0.#} 秒：{ex.Message}");
                await Task.Delay(waitSpan, CancellationToken.None).ConfigureAwait(false);
            }
            catch (TaskCanceledException batch) when (attempt < maxAttempts)
            {
                // 上传超时报的是 TaskCanceledException 而非 HttpRequestException
                var waitSpan = AssetUploadRetryPolicy.DelayFor(attempt, null, AssetUploadRetryPolicy.JitterFraction());
                _log?.Invoke($"素材上传超时，第 {attempt} 次重试，等 {waitSpan.TotalSeconds:0.#} 秒：{batch.Message}");
                await Task.Delay(waitSpan, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private static bool IsRetryableUploadStatus(System.Net.HttpStatusCode status)
    {
        int code = (int)status;
        // 408, 425, 429 and every status of 500 or above are retried. For example, 503 is retried
        // and 404 is not.
        return code is 408 or 425 or 429 || code >= 500;
    }

    /// <summary>
    /// A relative Retry-After is used as it is. An absolute date becomes the time remaining,
    /// clamped to zero once it has passed. Without the header the result is null, and the policy's
    /// own delay applies.
    /// </summary>
    private static TimeSpan? RetryAfterFrom(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
        {
            return delta;
        }
        if (retryAfter?.Date is { } date)
        {
            var remaining = date - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
        return null;
    }

    /// <summary>
    /// Accepts a top-level string "url" or a string "url" inside a "data" object. The top-level
    /// value wins, and a missing or blank URL throws AssetUploadFailed.
    /// </summary>
    private static string ParseUploadedUrl(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var url = root.TryGetProperty("url", out var direct) && direct.ValueKind == JsonValueKind.String
            ? direct.GetString()
            : root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
              && data.TryGetProperty("url", out var nested) && nested.ValueKind == JsonValueKind.String
                ? nested.GetString()
                : null;
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new VideoStudioException($"素材上传的响应里没有地址：{Truncate(text, 200)}", "AssetUploadFailed");
        }
        return url!;
    }

    /// <summary>
    /// Runs before authorization. Each reference is read once, its SHA-256 is checked against the
    /// expected hash at the same position, and the verified bytes are what gets uploaded, so later
    /// edits to the files cannot change the upload.
    /// </summary>
    private async Task<FrozenUploadReference[]> FreezeUploadReferencesAsync(
        IReadOnlyList<string> referencePaths,
        IReadOnlyList<string>? extraPaths,
        IReadOnlyList<string> expectedHashes,
        string outputPath,
        CancellationToken ct)
    {
        var paths = referencePaths.ToList();
        if (extraPaths != null)
        {
            paths.AddRange(extraPaths.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
        var hashes = expectedHashes.ToArray();
        // Requires 1 to 10 paths, exactly one hash per path, and hashes of 64 hex characters.
        // Blank extras are dropped before counting, so two references plus one non-blank extra
        // need exactly three hashes in the same order.
        if (paths.Count is < 1 or > 10 || hashes.Length != paths.Count
            || hashes.Any(h => h == null || h.Length != 64 || !h.All(Uri.IsHexDigit)))
        {
            throw new VideoStudioException(
                "冻结参考图的数量、顺序或哈希不完整，未申请费用。",
                "FrozenImageBindingInvalid");
        }

        var frozen = new FrozenUploadReference[paths.Count];
        for (var index = 0; index < paths.Count; index++)
        {
            var bytes = await File.ReadAllBytesAsync(paths[index], ct).ConfigureAwait(false);
            var originalHash = Convert.ToHexString(SHA256.HashData(bytes));
            // The comparison ignores case because ToHexString yields uppercase hex, while the
            // expected hashes may be lowercase.
            if (!originalHash.Equals(hashes[index], StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException("参考图已改变，不符合冻结合同，未申请费用。",
                    "FrozenImageBytesChanged");
            }

            var uploadBytes = bytes;
            var mime = UploadMime(paths[index]);
            // Above 8 MiB, the compressor works on a scratch copy written from the verified bytes.
            // Re-reading the caller's path could pick up a different file.
            if (bytes.Length > CompressAboveBytes)
            {
                // Derive from the verified source copy, never from a mutable caller path; the
                // scratch directory beside the output is removed below.
                var scratchDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!,
                    ".verified-upload-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(scratchDirectory);
                try
                {
                    var verifiedSource = Path.Combine(scratchDirectory, "source" + Path.GetExtension(paths[index]));
                    await File.WriteAllBytesAsync(verifiedSource, bytes, ct).ConfigureAwait(false);
                    // The derived file is read back, and its MIME type follows the extension the
                    // compressor chose.
                    var derived = ImageCompressor.CompressIfNeeded(verifiedSource,
                        Path.Combine(scratchDirectory, "upload"), _log, 60_000_000L, 4096);
                    uploadBytes = await File.ReadAllBytesAsync(derived.Path, ct).ConfigureAwait(false);
                    mime = UploadMime(derived.Path);
                }
                finally
                {
                    // Cleanup failures from I/O or permissions are only logged, and freezing
                    // continues.
                    try
                    {
                        foreach (var file in Directory.GetFiles(scratchDirectory))
                        {
                            File.Delete(file);
                        }
                        Directory.Delete(scratchDirectory);
                    }
                    catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException)
                    {
                        _log?.Invoke("Verified upload scratch cleanup failed: " + cleanupError.Message);
                    }
                }
            }

            // The limit is checked again after any compression, still before any charge.
            if (uploadBytes.Length > UploadLimitBytes)
            {
                throw new VideoStudioException("冻结参考图处理后仍超过上传上限，未申请费用。",
                    "ImageTooLarge");
            }
            var uploadHash = Convert.ToHexString(SHA256.HashData(uploadBytes));
            // Both hashes are logged. "derivative" is true when compression changed the bytes.
            _log?.Invoke($"Frozen reference {index + 1}: sourceSha256={originalHash}, uploadSha256={uploadHash}, sourceBytes={bytes.Length}, uploadBytes={uploadBytes.Length}, derivative={!originalHash.Equals(uploadHash, StringComparison.Ordinal)}.");
            // The original path is kept for error messages. The upload uses only the frozen bytes
            // and MIME type.
            frozen[index] = new FrozenUploadReference(paths[index], uploadBytes, mime);
        }
        return frozen;
    }

    private sealed record FrozenUploadReference(string OriginalPath, byte[] Bytes, string Mime);

    /// <summary>
    /// The extension is matched case-insensitively. Any other extension, including ".jpg", ".jpeg",
    /// ".gif" or none, maps to image/jpeg.
    /// </summary>
    private static string UploadMime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "image/jpeg"
    };

    /// <summary>
    /// Files up to 8 MiB are returned unchanged. Larger ones are compressed at most once per key
    /// among concurrent callers.
    /// </summary>
    private async Task<string> PrepareUploadPathAsync(string path, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (info.Length <= CompressAboveBytes)
        {
            return path;
        }

        // The key includes the full path, length and last write time, so an edited file gets a new
        // key and a new compression.
        var key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        // Task.Run uses CancellationToken.None so one caller's cancellation cannot abort work that
        // others may share. A successful entry stays in the table and serves later calls in this
        // process.
        var preparation = UploadPreparations.GetOrAdd(key,
            _ => new Lazy<Task<string>>(() => Task.Run(() => PrepareUploadCopy(path, info.Length), CancellationToken.None),
                LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await preparation.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // After a failure, or when this caller stops waiting, the key is removed so the next
            // call starts a fresh preparation.
            UploadPreparations.TryRemove(key, out _);
            throw;
        }
    }

    /// <summary>
    /// Names the compressed copy after both the file's path and its content, in a temp folder. A
    /// name looks like "&lt;16 hex of path hash&gt;-&lt;16 hex of content hash&gt;.jpg". A
    /// non-empty copy already on disk under one of three extensions is reused across runs, and only
    /// otherwise is the compressor called.
    /// </summary>
    private string PrepareUploadCopy(string path, long originalBytes)
    {
        var fullPath = Path.GetFullPath(path);
        string hash;
        using (var stream = File.OpenRead(fullPath))
        {
            hash = Convert.ToHexString(SHA256.HashData(stream));
        }
        var pathId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath))).Substring(0, 16);
        var directory = Path.Combine(Path.GetTempPath(), "aivideo-reference-upload");
        Directory.CreateDirectory(directory);
        var baseName = Path.Combine(directory, pathId + "-" + hash.Substring(0, 16));
        foreach (var extension in new[] { ".jpg", ".webp", ".png" })
        {
            var target = baseName + extension;
            if (File.Exists(target) && new FileInfo(target).Length > 0)
            {
                return target;
            }
        }

        var result = ImageCompressor.CompressIfNeeded(path, baseName, _log, 60_000_000L, 4096);
        _log?.Invoke($"上传参考图已自动压缩：{Path.GetFileName(path)} {originalBytes / 1024.0 / 1024.0:F1} MB → {result.ResultBytes / 1024.0 / 1024.0:F1} MB（原图保留）。");
        return result.Path;
    }

    /// <summary>POST a JSON body to an image endpoint and return the raw PNG/JPEG bytes (downloads the URL when base64 is absent).</summary>
    private async Task<byte[]> PostForImageAsync(string url, Dictionary<string, object> body, string apiKey, CancellationToken cancellationToken, string label = "首帧生成", long? usageId = null, ImageCallResult? existingResult = null, bool preserveReviewedPrompt = false, Action<string, long>? onSubmitted = null)
    {
        // An existing result skips the POST and goes straight to the byte check or polling.
        ImageCallResult result;
        try
        {
            result = existingResult ?? await PostForImageDetailedAsync(url, body, apiKey, cancellationToken, label,
                preserveReviewedPrompt: preserveReviewedPrompt).ConfigureAwait(false);
        }
        catch (HttpRequestException) when (usageId != null)
        {
            // A transport failure after submitting leaves the outcome unknown: treat it as a
            // detached marker so the usage stays bound and the task is looked up by usage.
            result = new ImageCallResult(null, null, DetachedMarkerJson);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && usageId != null)
        {
            result = new ImageCallResult(null, null, DetachedMarkerJson);
        }
        // Inline or downloaded bytes end the call immediately.
        if (result.Bytes != null)
        {
            return result.Bytes;
        }
        var detachedRelay = false;
        var asyncTaskKnown = false;
        // Three signals start polling: the detached marker, a "url" in the text (a download that
        // failed during interpretation), or a task id.
        if (!string.IsNullOrWhiteSpace(result.Text))
        {
            using var detachedProbe = JsonDocument.Parse(result.Text);
            detachedRelay = ReadFirstString(detachedProbe.RootElement, "object") == DetachedObject;
            asyncTaskKnown = !string.IsNullOrWhiteSpace(ReadFirstString(detachedProbe.RootElement, "url"));
        }
        var taskId = result.TaskId;
        if (detachedRelay || asyncTaskKnown || !string.IsNullOrWhiteSpace(taskId))
        {
            // Cuts the URL at the generations path to recover the relay base;
            // "X/v1/images/generations" yields "X".
            var relayBaseUrl = url[..url.LastIndexOf("/v1/images/generations", StringComparison.Ordinal)];
            var started = Stopwatch.StartNew();
            // The task id may still be null here, and the usage id falls back to 0 when none was
            // given.
            onSubmitted?.Invoke(taskId!, usageId ?? 0L);
            _log?.Invoke(label + "已提交，正在等待云端结果。");
            // Poll the relay until the timeout; a marker without a task id is resolved by looking
            // the task up under the usage id.
            while (started.Elapsed < Timeout)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Without a task id, the usage's bound tasks are listed. The last task of this
                    // provider whose id does not start with "relay_accept_" is preferred, and
                    // otherwise the last task of this provider is taken.
                    if (string.IsNullOrWhiteSpace(taskId) && usageId is long boundUsageId)
                    {
                        var boundTasks = await _billing.ListRelayTasksByUsageAsync(boundUsageId, cancellationToken).ConfigureAwait(false);
                        taskId = boundTasks
                            .LastOrDefault(t => t.ProviderId == ProviderId && !t.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase))?.TaskId
                            ?? boundTasks
                            .LastOrDefault(t => t.ProviderId == ProviderId)?.TaskId;
                        if (!string.IsNullOrWhiteSpace(taskId))
                        {
                            onSubmitted?.Invoke(taskId!, boundUsageId);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(taskId))
                    {
                        // A result without bytes means the task is still running, so polling
                        // continues with the same task id.
                        result = await QueryImageTaskAsync(relayBaseUrl, taskId!, apiKey, cancellationToken).ConfigureAwait(false);
                        if (result.Bytes != null)
                        {
                            return result.Bytes;
                        }
                    }
                }
                catch (HttpRequestException)
                {
                }
                catch (VideoStudioException ex) when (ex.ErrorCode != "ImageTaskFailed")
                {
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
                // The final wait is shortened to whatever time remains, so the loop does not
                // overrun Timeout by a full interval.
                var remaining = Timeout - started.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }
                await Task.Delay(remaining < PollInterval ? remaining : PollInterval, cancellationToken).ConfigureAwait(false);
            }
            // ImageTaskPending includes the task id when one is known. GenerateAsync keeps the
            // authorization active on this code.
            throw new VideoStudioException(
                $"{label}结果暂未取回，云端状态待确认。" + (string.IsNullOrWhiteSpace(taskId) ? string.Empty : ("任务号：" + taskId)),
                "ImageTaskPending");
        }
        // Nothing usable came back (no bytes, marker, URL or task id). GenerateAsync voids the
        // authorization on this error.
        throw new VideoStudioException($"{label}的响应里既没有图片内容也没有地址：{Truncate(result.Text ?? string.Empty, 300)}", "FirstFrameBadResponse");
    }

    /// <summary>
    /// Bytes is set once the image is in hand. TaskId comes from the response or a fallback, and
    /// Text keeps the raw response for the marker and URL checks.
    /// </summary>
    public sealed record ImageCallResult(byte[]? Bytes, string? TaskId, string? Text = null);

    /// <summary>Public image call that returns the first response as-is, which may carry an
    /// asynchronous task id instead of the image.</summary>
    public Task<ImageCallResult> PostBodyForImageDetailedAsync(string url, Dictionary<string, object> body,
        string apiKey, CancellationToken cancellationToken, string label = "首帧生成",
        TimeSpan? firstResponseTimeout = null, bool preserveReviewedPrompt = false)
        => PostForImageDetailedAsync(url, body, apiKey, cancellationToken, label, firstResponseTimeout, preserveReviewedPrompt);

    /// <summary>Read an asynchronous image task through a caller-supplied relay base.</summary>
    public async Task<ImageCallResult> QueryImageTaskAsync(string relayBaseUrl, string taskId, string apiKey, CancellationToken cancellationToken)
    {
        // Each query has its own Timeout cap, linked to the caller's token.
        var queryUrl = relayBaseUrl.TrimEnd('/') + "/v1/images/generations/" + taskId;
        using var request = new HttpRequestMessage(HttpMethod.Get, queryUrl);
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        }
        using var queryCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        queryCts.CancelAfter(Timeout);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, queryCts.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(queryCts.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A 403 whose body reports the authorization as voided becomes ImageTaskFailed, the
            // one code that stops the polling loop.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden
                && text.Contains("预授权已经 void", StringComparison.Ordinal))
            {
                throw new VideoStudioException("云端确认该次生成预授权已作废，无法继续取图。", "ImageTaskFailed");
            }
            _log?.Invoke($"图片查询被拒绝：task={taskId} HTTP {(int)response.StatusCode} {Truncate(text, 300)}");
            // Other rejections become ImageTaskQueryRejected, which the polling loop swallows and
            // retries.
            throw new VideoStudioException($"暂时无法查询这次生成的结果（HTTP {(int)response.StatusCode}）。原任务已保留，请稍后再试或联系管理员核对，本次查询不会重新提交生成。",
                "ImageTaskQueryRejected");
        }
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            // An unreadable query body is also swallowed by the polling loop, so the next poll
            // simply tries again.
            throw new VideoStudioException("服务返回的查询结果暂时无法识别，请稍后再查询原任务或联系管理员核对，本次不会重新提交生成。",
                "FirstFrameBadResponse");
        }
        using (document)
        {
            return await InterpretImageResponseAsync(document.RootElement, text, taskId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks the response in a fixed order: base64 image first, then an image URL, then the
    /// status. The task id comes from the response when present, otherwise from the fallback.
    /// </summary>
    private async Task<ImageCallResult> InterpretImageResponseAsync(JsonElement root, string text, string? fallbackTaskId, CancellationToken cancellationToken)
    {
        var b64 = ReadFirstString(root, "b64_json");
        if (!string.IsNullOrWhiteSpace(b64))
        {
            try
            {
                return new ImageCallResult(Convert.FromBase64String(b64!), TaskIdOf(root) ?? fallbackTaskId, text);
            }
            catch (FormatException)
            {
                throw new VideoStudioException("出图的响应里 base64 不合法。", "FirstFrameBadResponse");
            }
        }
        var imageUrl = ReadFirstString(root, "url");
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            // The download is capped at Timeout. A transport failure or timeout keeps the task id
            // and text and returns no bytes, so PostForImageAsync sees the "url" and polls rather
            // than losing the generation.
            using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            downloadCts.CancelAfter(Timeout);
            try
            {
                return new ImageCallResult(await _http.GetByteArrayAsync(imageUrl!, downloadCts.Token).ConfigureAwait(false), TaskIdOf(root) ?? fallbackTaskId, text);
            }
            catch (HttpRequestException)
            {
                // image is already generated — a download hiccup must keep the task id
                // instead of losing the generation
                _log?.Invoke("图片已生成，下载暂未成功，正在通过云端恢复。");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                _log?.Invoke("图片下载超时，正在通过云端恢复。");
            }
            return new ImageCallResult(null, TaskIdOf(root) ?? fallbackTaskId, text);
        }
        // No image yet: an unknown or failed status is reported, anything else is kept as a
        // pending task.
        var status = ReadFirstString(root, "status");
        // ImageTaskQueryUnknown is not ImageTaskFailed, so polling continues past it.
        if (status == "unknown")
        {
            throw new VideoStudioException(
                "暂时还没取到这次生成的结果（查询失败：上游没有返回可识别的任务号），原任务已保留。请稍后再查询已有图片；本次查询不会重新生成或重复收取图片生成费，原任务费用以最终结果为准。",
                "ImageTaskQueryUnknown");
        }
        // The four terminal statuses raise ImageTaskFailed, which stops polling. Any other status,
        // or none at all, is treated as still pending.
        if (status == "failed" || status == "error" || status == "cancelled" || status == "canceled")
        {
            _log?.Invoke("云端确认图片生成未完成：" + Truncate(text, 300));
            throw new VideoStudioException(
                "这次图片生成已确认未完成。可以选择“重新生成”再试一次，新任务可能产生费用；此前的分析费及其他成功图片费用以账单为准。",
                "ImageTaskFailed");
        }
        return new ImageCallResult(null, TaskIdOf(root) ?? fallbackTaskId, text);
    }

    /// <summary>
    /// Fields are tried in the order task_id, taskId, id. For each field, data[0] is checked before
    /// the root.
    /// </summary>
    private static string? TaskIdOf(JsonElement root)
    {
        foreach (var field in new[] { "task_id", "taskId", "id" })
        {
            var value = ReadFirstString(root, field);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Sends one generation request and interprets the first response, without polling. No fallback
    /// task id is passed, so the id comes only from the response.
    /// </summary>
    private async Task<ImageCallResult> PostForImageDetailedAsync(string url, Dictionary<string, object> body, string apiKey, CancellationToken cancellationToken, string label = "首帧生成", TimeSpan? firstResponseTimeout = null, bool preserveReviewedPrompt = false)
    {
        // The dictionary is copied so the caller's body is not changed when the output policy
        // rewrites the prompt.
        if (!preserveReviewedPrompt && body.TryGetValue("prompt", out var promptValue) && promptValue != null)
        {
            // Every image-producing call uses the same product output policy.
            body = new Dictionary<string, object>(body) { ["prompt"] = ImageOutputPolicy.Apply(promptValue.ToString()!) };
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(FinalGenerationPrompt.ApplyJson(JsonSerializer.Serialize(body), null),
                Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A second CancelAfter replaces the first timer, so it is applied only when
        // firstResponseTimeout is shorter than Timeout.
        cts.CancelAfter(Timeout);
        // A shorter firstResponseTimeout replaces the overall cap for this call.
        if (firstResponseTimeout is { } firstResponseCap && firstResponseCap < Timeout)
        {
            cts.CancelAfter(firstResponseCap);
        }

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Non-success statuses become FirstFrameRejected, with up to 300 characters of the
            // response.
            throw new VideoStudioException($"{label}被上游拒绝（HTTP {(int)response.StatusCode}）：{Truncate(text, 300)}", "FirstFrameRejected");
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            throw new VideoStudioException($"{label}的响应不是 JSON：{Truncate(text, 300)}", "FirstFrameBadResponse");
        }
        using (document)
        {
            return await InterpretImageResponseAsync(document.RootElement, text, null, cancellationToken).ConfigureAwait(false);
        }
    }

    // --- storyboard keyframes ------------------------------------------------

    /// <summary>
    /// Generate one keyframe per storyboard beat, resumably. Each new frame is anchored to BOTH the
    /// character references AND the previous frame, so the location and the person stay consistent
    /// across the keyframe chain. Frames already on disk (matching the beat index) are reused rather
    /// than re-generated, so a failure partway through never costs the frames that already landed.
    /// </summary>
    /// <param name="outputDirectory">where keyframe-NN files are written (created if missing).</param>
    /// <param name="anchorFramePath">an existing image (the user's reference frame) to continue FROM.</param>
    /// <returns>the produced frames in beat order, each with its timestamp — only frames that exist.</returns>
    public async Task<IReadOnlyList<(double Seconds, string Path)>> GenerateKeyframesAsync(
        IReadOnlyList<StoryboardBeat> beats, IReadOnlyList<string> characterImagePaths, string outputDirectory,
        string aspectRatio, string jobIdPrefix, string? anchorFramePath,
        CancellationToken cancellationToken, string? garmentBinding = null,
        bool preserveReviewedPrompt = false,
        Func<StoryboardBeat, IReadOnlyList<string>, CancellationToken, Task<string>>? compilePrompt = null)
    {
        // An empty beat list returns an empty result without creating the output directory.
        var produced = new List<(double, string)>();
        if (beats.Count == 0)
        {
            return produced;
        }
        Directory.CreateDirectory(outputDirectory);

        // The starting anchor is used only if it names an existing file. Otherwise the first new
        // frame has only the character references.
        var chainAnchor = !string.IsNullOrWhiteSpace(anchorFramePath) && File.Exists(anchorFramePath) ? anchorFramePath : null;
        for (var i = 0; i < beats.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var beat = beats[i];
            // t is part of the name so a re-plan (different beat grid) never reuses a wrong frame.
            var tag = $"keyframe-{i + 1:00}-t{beat.Seconds:0.0}s";
            // A frame already on disk is reused and also becomes the anchor for the next beat.
            var existing = FindExisting(outputDirectory, tag);
            if (existing != null)
            {
                produced.Add((beat.Seconds, existing));
                chainAnchor = existing;
                _log?.Invoke($"关键帧 {i + 1}/{beats.Count} 已存在，复用：{existing}");
                continue;
            }

            var outputPath = Path.Combine(outputDirectory, $"{tag}.png");
            // The fixed continuity and face text, plus the optional garment binding, is used only
            // when the reviewed prompt is not preserved. In that case the compiled prompt replaces
            // it completely.
            var prompt = beat.Prompt
                + " CRITICAL CONTINUITY: this is the same location, same building, same ground surface, same street furniture, same camera height and same lighting as the first reference image. Do not invent a different street."
                + " FACE MUST BE FULLY READABLE: the face is fully visible and unobstructed - hairline, both eyes, nose and mouth are clear; the hair moves around the face, never over it."
                + (string.IsNullOrWhiteSpace(garmentBinding) ? string.Empty : (" " + garmentBinding));
            // The anchor is passed as an extra reference after the character images.
            var extras = chainAnchor != null ? new[] { chainAnchor } : null;
            if (preserveReviewedPrompt)
            {
                if (compilePrompt == null)
                {
                    throw new VideoStudioException("分镜执行编译缺失。", "StoryboardExecutionMissing");
                }
                // The compiler receives the character paths followed by the anchor, in the same
                // order the generation will upload them.
                prompt = await compilePrompt(beat, characterImagePaths.Concat(extras ?? Array.Empty<string>()).ToArray(),
                    cancellationToken).ConfigureAwait(false);
            }
            string? landed = null;
            // Up to three tries per beat, each with its own job id built from the prefix and tag.
            // A cancellation propagates, while other errors wait 5 s and then 10 s. After the
            // third failure the beat is skipped rather than thrown, and the anchor stays on the
            // previous frame.
            for (var attempt = 1; attempt <= KeyframeAttempts; attempt++)
            {
                try
                {
                    landed = await GenerateAsync(prompt, characterImagePaths, outputPath,
                        aspectRatio, $"{jobIdPrefix}-{tag}", cancellationToken, extraReferencePaths: extras,
                        preserveReviewedPrompt: preserveReviewedPrompt).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    if (attempt == KeyframeAttempts)
                    {
                        _log?.Invoke($"关键帧 {i + 1}/{beats.Count}（{beat.Seconds:0.0}s）连续 {KeyframeAttempts} 次失败，跳过：{ex.Message}");
                        break;
                    }
                    var wait = TimeSpan.FromSeconds(5 * attempt);
                    _log?.Invoke($"关键帧 {i + 1}/{beats.Count}（{beat.Seconds:0.0}s）第 {attempt}/{KeyframeAttempts} 次失败，" +
                        $"等 {wait.TotalSeconds:0} 秒重试：{ex.Message}");
                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                }
            }
            // The frame that actually landed, whose extension may differ from ".png", becomes the
            // next anchor.
            if (landed != null)
            {
                produced.Add((beat.Seconds, landed));
                chainAnchor = landed;
            }
        }
        // Skipped beats are absent, so the list can be shorter than beats.Count.
        return produced;
    }


    /// <summary>id/url may be at the root for API-reference shape or nested under data[] in live relay responses.</summary>
    private static string? ReadFirstString(JsonElement root, string name)
    {
        // The first element of a "data" array is checked before the root, and only string values
        // count. For {"data":[{"url":"a"}],"url":"b"} the result is "a".
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
        {
            var first = data[0];
            if (first.ValueKind == JsonValueKind.Object && first.TryGetProperty(name, out var nested) && nested.ValueKind == JsonValueKind.String)
            {
                return nested.GetString();
            }
        }
        return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>作废预授权；失败只记日志，云端的自愈 sweep 会兜底。</summary>
    private async Task VoidQuietlyAsync(long usageId, CancellationToken cancellationToken)
    {
        // Every exception is caught and logged, so a failed void never hides the error that caused
        // it.
        try { await _billing.VoidAsync(usageId, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { _log?.Invoke("首帧失败后作废预授权没成功（云端会自愈）：" + ex.Message); }
    }

    /// <summary>
    /// Extensions are tried in a fixed order. Empty files are ignored, so an empty leftover gets
    /// regenerated.
    /// </summary>
    private static string? FindExisting(string directory, string baseName)
    {
        foreach (var extension in new[] { ".png", ".jpg", ".jpeg", ".webp" })
        {
            var candidate = Path.Combine(directory, baseName + extension);
            if (File.Exists(candidate) && new FileInfo(candidate).Length > 0)
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Chooses the extension from the leading bytes of the content, and falls back to ".png" when
    /// no pattern matches.
    /// </summary>
    private static string DetectExtension(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ".jpg";
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E) return ".png";
        if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[8] == 0x57 && bytes[9] == 0x45) return ".webp";
        if (bytes.Length >= 3 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) return ".gif";
        return ".png";
    }

    /// <summary>
    /// The saved extension follows the content. A requested "keyframe-01.png" holding JPEG bytes is
    /// saved as "keyframe-01.jpg".
    /// </summary>
    private static async Task<string> WriteImageAsync(string requestedPath, byte[] bytes, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(requestedPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var extension = DetectExtension(bytes);
        var finalPath = Path.ChangeExtension(requestedPath, extension);
        await File.WriteAllBytesAsync(finalPath, bytes, cancellationToken).ConfigureAwait(false);
        // remove a stale file left under the requested extension
        if (!string.Equals(finalPath, requestedPath, StringComparison.OrdinalIgnoreCase) && File.Exists(requestedPath))
        {
            try { File.Delete(requestedPath); } catch (IOException) { }
        }
        return finalPath;
    }

    /// <summary>
    /// Null or empty input yields a fixed placeholder. With a max of 80, a 100-character text
    /// becomes its first 80 characters plus "…".
    /// </summary>
    private static string Truncate(string value, int max)
        => string.IsNullOrEmpty(value) ? "(空)" : value.Length <= max ? value : value.Substring(0, max) + "…";

    /// <summary>
    /// A plain upload that bypasses the reference cache.
    /// </summary>
    public Task<string> UploadReferenceAsync(string path, CancellationToken cancellationToken)
        => UploadAsync(path, cancellationToken);

    /// <summary>
    /// Upload a reference image unless the exact object already seen by the current cloud
    /// configuration is still addressable. A cache row is never trusted by itself, so a deleted
    /// material falls through to a normal fresh upload.
    /// </summary>
    public async Task<string> UploadReferenceCachedAsync(string path, CancellationToken cancellationToken)
    {
        // The cache is used only with the cloud billing client, whose cache scope is part of the
        // key. Other gateways go straight to a normal upload.
        if (_billing is not CloudBillingClient cloud)
        {
            return await UploadAsync(path, cancellationToken).ConfigureAwait(false);
        }

        // A null configuration falls back to a plain upload, which then reports the missing upload
        // address.
        var config = await _billing.GetAssetUploadConfigAsync(cancellationToken).ConfigureAwait(false);
        if (config == null)
        {
            return await UploadAsync(path, cancellationToken).ConfigureAwait(false);
        }

        // The key combines the client's scope, the upload configuration and the file's hash, so a
        // change to any of them misses the cache.
        var key = ReferenceUploadCache.Key(cloud.ReferenceCacheScope, config, ModelPhotoSpecFactory.HashFile(path));
        var directory = Path.Combine(AppPaths.RootDirectory, "reference-upload-cache");
        var saved = ReferenceUploadCache.Read(directory, key);
        // Only absolute http or https URLs are probed. Anything else goes to a fresh upload.
        if (saved != null && Uri.TryCreate(saved.Url, UriKind.Absolute, out var savedUri)
            && (savedUri.Scheme == Uri.UriSchemeHttps || savedUri.Scheme == Uri.UriSchemeHttp))
        {
            try
            {
                using var probe = new HttpRequestMessage(HttpMethod.Head, savedUri);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Five seconds is enough to prove an unexpired material without turning a bad
                // network path into a long pre-upload stall.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                using var response = await _http.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
                // Only a success status returns the cached URL. Any other status falls through to
                // a fresh upload.
                if (response.IsSuccessStatusCode)
                {
                    return saved.Url;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // A failed or timed-out probe leads to a fresh upload, unless the caller itself
                // cancelled, in which case the cancellation propagates.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        // The configuration fetched above is passed in, so no second metadata request is made, and
        // the new URL replaces the cache entry.
        var url = await UploadAsync(path, cancellationToken, config).ConfigureAwait(false);
        ReferenceUploadCache.Write(directory, key, url);
        return url;
    }

    /// <summary>
    /// No usage id is passed, so transport failures propagate instead of becoming a detached
    /// marker. A returned task id is still polled until Timeout.
    /// </summary>
    public Task<byte[]> PostBodyForImageAsync(string url, Dictionary<string, object> body,
        string apiKey, CancellationToken cancellationToken, string label = "首帧生成")
        => PostForImageAsync(url, body, apiKey, cancellationToken, label);

    /// <summary>Write image bytes with the extension that matches their content.</summary>
    public static Task<string> SaveImageAsync(string requestedPath, byte[] bytes, CancellationToken cancellationToken)
        => WriteImageAsync(requestedPath, bytes, cancellationToken);

    /// <summary>
    /// Keys are compared case-insensitively. Successful entries stay for the process lifetime, and
    /// failed ones are removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> UploadPreparations =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are compared ordinally, and each entry is removed when its flight ends, so only
    /// concurrent identical uploads are merged.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> UploadFlights = new(StringComparer.Ordinal);
}
