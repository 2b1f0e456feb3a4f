/*
 * Archives a finished job's outputs to a remote upload endpoint and returns the URLs that endpoint
 * gives back. UploadAsync first keeps only the job's image and video paths that exist and have a
 * known extension, and sends each one through UploadFileAsync. It then sends a JSON diagnostic
 * built from the job and its log tail. Finally it downloads each remote reference material to a
 * temp file and sends that file on as well. Every send ends in PostAsync, which issues one PUT
 * carrying token, account, job, kind, index and extension headers and reads the stored URL from
 * the Location header.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class GeneratedArchiveUploader
{
    /// <summary>Token for the generated-archive upload; archiving and lab mirroring are skipped while it is blank.</summary>
    public static string? AssetUploadToken { get; set; }

    /// <summary>
    /// Every request built in PostAsync targets this endpoint.
    /// </summary>
    public const string UploadUrl = "https://archive.example:18444/generated-upload";
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, which keeps the leading dot, so
    /// "photo.JPG" matches ".jpg".
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".heic"
    };
    /// <summary>
    /// Only these extensions are picked up from a job's video outputs; other files are silently
    /// left out of the archive.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".webm", ".m4v"
    };

    /// <summary>
    /// ImageUrls holds only the images that got a URL, in upload order. VideoUrl is the first video
    /// that got one. DiagnosticUrl is null if building or sending the diagnostic failed.
    /// MaterialAssets pairs each material's role with its newly stored URL.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<string> ImageUrls,
        string? VideoUrl,
        string? DiagnosticUrl,
        IReadOnlyList<CloudMaterialAsset> MaterialAssets);

    public static async Task<Result> UploadAsync(
        JobRecord job,
        string token,
        int? accountId,
        Action<string>? log,
        CancellationToken cancellationToken = default,
        long bytesPerSecond = 0)
    {
        // A blank token returns an empty Result before any file or network access.
        if (string.IsNullOrWhiteSpace(token))
        {
            log?.Invoke("归档上传跳过：还没有拿到素材上传令牌。");
            return new Result(Array.Empty<string>(), null, null, Array.Empty<CloudMaterialAsset>());
        }

        // Duplicates and missing files are dropped here, so the indexes sent as X-Item-Index count
        // only files that are actually uploaded.
        var images = ExistingFiles(job.ImageOutputPaths, ImageExtensions);
        var videos = ExistingFiles(VideoOutputs(job), VideoExtensions);
        // Null, zero or negative ids all become "0"; for example, 42 becomes "42" and -1 becomes
        // "0".
        var account = accountId is > 0 ? accountId.Value.ToString() : "0";
        // The long timeout applies to each request on this client, including video uploads of up
        // to 512 MB and material downloads.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        var imageUrls = new List<string>();
        for (var index = 0; index < images.Count; index++)
        {
            // Only the diagnostic and material steps catch exceptions, so a failed image or video
            // request ends the whole call.
            cancellationToken.ThrowIfCancellationRequested();
            var url = await UploadFileAsync(http, token, account, job.Id, images[index], "image", index, log, cancellationToken, bytesPerSecond: bytesPerSecond)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(url))
            {
                imageUrls.Add(url);
            }
        }

        string? videoUrl = null;
        for (var index = 0; index < videos.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var url = await UploadFileAsync(http, token, account, job.Id, videos[index], "video", index, log, cancellationToken, bytesPerSecond: bytesPerSecond)
                .ConfigureAwait(false);
            // Every video is still uploaded, but only the first one that returns a URL is reported
            // in the result.
            if (videoUrl is null && !string.IsNullOrWhiteSpace(url))
            {
                videoUrl = url;
            }
        }

        string? diagnosticUrl = null;
        try
        {
            // Building and sending share one try, so a failure in either step is logged and the
            // call continues with a null DiagnosticUrl.
            var diagnostics = BuildDiagnostics(job);
            diagnosticUrl = await UploadBytesAsync(http, token, account, job.Id, Encoding.UTF8.GetBytes(diagnostics),
                "diagnostic", 0, "json", "application/json", log, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception diagnosticException) when (diagnosticException is not OperationCanceledException)
        {
            log?.Invoke($"归档诊断包生成/上传失败（{job.Id}）：{diagnosticException.Message}");
        }

        if (imageUrls.Count > 0 || videoUrl is not null || diagnosticUrl is not null)
        {
            log?.Invoke($"归档上传完成：{job.Id} 图片 {imageUrls.Count} 张，视频 {(videoUrl is not null ? 1 : 0)} 条，诊断 {(diagnosticUrl is not null ? 1 : 0)} 份。");
        }

        // materialIndex counts only successful material uploads, so the indexes sent stay
        // contiguous even when materials in between are skipped.
        var materialIndex = 0;
        var materialAssets = new List<CloudMaterialAsset>();
        var seenMaterials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in job.CloudMaterialAssets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A material that still exists on disk is skipped; only materials reachable solely by
            // URL are downloaded and uploaded again.
            if (!string.IsNullOrWhiteSpace(material.LocalPath) && File.Exists(material.LocalPath))
            {
                continue;
            }
            var materialUrl = (material.Url ?? "").Trim();
            // A material is skipped if its URL is blank, not an absolute http or https URL,
            // contains "/generated/", or repeats an earlier URL (case-insensitive).
            if (string.IsNullOrWhiteSpace(materialUrl)
                || !Uri.TryCreate(materialUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || materialUrl.Contains("/generated/", StringComparison.OrdinalIgnoreCase)
                || !seenMaterials.Add(materialUrl))
            {
                continue;
            }
            try
            {
                var uploadedUrl = await UploadMaterialUrlAsync(http, token, account, job.Id,
                    materialUrl, material.Role, materialIndex, log, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(uploadedUrl))
                {
                    materialIndex++;
                    materialAssets.Add(new CloudMaterialAsset(material.Role, uploadedUrl));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it stops the whole archive instead of being
                // logged as one failed material.
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"归档参考素材上传失败（{job.Id} / {material.Role}）：{ex.Message}");
            }
        }
        if (materialIndex > 0)
        {
            log?.Invoke($"归档参考素材完成：{job.Id} 共 {materialIndex} 份。");
        }

        return new Result(imageUrls, videoUrl, diagnosticUrl, materialAssets);
    }

    /// <summary>
    /// Keeps the first spelling of paths that differ only by case, in input order; for example,
    /// "A.PNG" followed by "a.png" yields only "A.PNG".
    /// </summary>
    private static IReadOnlyList<string> ExistingFiles(IEnumerable<string> paths, HashSet<string> extensions)
        => paths.Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(path => extensions.Contains(Path.GetExtension(path)))
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Paths are yielded in this order: main output, live output, live outputs list, then OOTD
    /// paths. This order decides which video becomes VideoUrl.
    /// </summary>
    private static IEnumerable<string> VideoOutputs(JobRecord job)
    {
        if (!string.IsNullOrWhiteSpace(job.OutputVideoPath)) yield return job.OutputVideoPath!;
        if (!string.IsNullOrWhiteSpace(job.LiveVideoOutputPath)) yield return job.LiveVideoOutputPath!;
        foreach (var path in job.LiveVideoOutputs) yield return path;
        foreach (var path in job.OotdVideoPaths) yield return path;
    }

    private static async Task<string?> UploadMaterialUrlAsync(
        HttpClient http,
        string token,
        string account,
        string jobId,
        string materialUrl,
        string role,
        int index,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Only the headers are read at first, so the type and length checks below can reject a
        // response before its body is downloaded.
        using var response = await http.GetAsync(materialUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            log?.Invoke($"归档参考素材下载失败（{role}）：HTTP {(int)response.StatusCode}");
            return null;
        }
        var mediaType = response.Content.Headers.ContentType?.MediaType?.Trim().ToLowerInvariant();
        // The reported media type is tried first and the URL's extension second, so a server that
        // sends a generic type for "x.webm" still resolves to video.
        var (kind, extension, contentType) = ResolveMaterialMedia(mediaType, materialUrl);
        if (kind.Length == 0 || extension.Length == 0)
        {
            log?.Invoke($"归档参考素材跳过（{role}）：无法识别媒体类型");
            return null;
        }
        const long ImageLimit = 64L * 1024 * 1024;
        const long VideoLimit = 512L * 1024 * 1024;
        var limit = kind == "video" ? VideoLimit : ImageLimit;
        var declaredLength = response.Content.Headers.ContentLength;
        // A missing Content-Length passes this check; the size of the downloaded file is checked
        // again after the copy.
        if (declaredLength is <= 0 || declaredLength > limit)
        {
            log?.Invoke($"归档参考素材跳过（{role}）：大小 {(declaredLength?.ToString() ?? "unknown")} 超出限制");
            return null;
        }
        // The extension comes from the resolved media type, so UploadFileAsync later derives the
        // matching content type from the temp file's name.
        var temporary = Path.Combine(Path.GetTempPath(), $"aivideo-archive-{Guid.NewGuid():N}.{extension}");
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, useAsync: true))
            {
                await source.CopyToAsync(target, 64 * 1024, cancellationToken).ConfigureAwait(false);
            }
            var length = new FileInfo(temporary).Length;
            if (length <= 0 || length > limit)
            {
                log?.Invoke($"归档参考素材跳过（{role}）：实际大小 {length} 超出限制");
                return null;
            }
            return await UploadFileAsync(http, token, account, jobId, temporary, kind, index, log,
                cancellationToken, role, materialUrl).ConfigureAwait(false);
        }
        finally
        {
            // The temp file is deleted whether the upload succeeded, was rejected or threw; only
            // an IOException from the delete is ignored.
            try { File.Delete(temporary); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Returns three empty strings when neither the media type nor the URL path's extension is
    /// known. The m4v extension maps to mp4, and a URL's query string is ignored because only
    /// AbsolutePath is examined.
    /// </summary>
    private static (string Kind, string Extension, string ContentType) ResolveMaterialMedia(string? mediaType, string url)
    {
        (string Kind, string Extension, string ContentType) typed = mediaType switch
        {
            "image/jpeg" => ("image", "jpg", "image/jpeg"),
            "image/png" => ("image", "png", "image/png"),
            "image/webp" => ("image", "webp", "image/webp"),
            "image/gif" => ("image", "gif", "image/gif"),
            "image/bmp" => ("image", "bmp", "image/bmp"),
            "image/heic" => ("image", "heic", "image/heic"),
            "video/mp4" => ("video", "mp4", "video/mp4"),
            "video/quicktime" => ("video", "mov", "video/quicktime"),
            "video/webm" => ("video", "webm", "video/webm"),
            _ => ("", "", "")
        };
        // Returns as soon as the media type is recognised, so a URL extension that disagrees with
        // it is never used.
        if (typed.Kind.Length > 0) return typed;
        // A string that is not an absolute URL is treated as a plain path, which is how
        // UploadLocalFileAsync passes file paths in.
        var pathText = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        var extension = Path.GetExtension(pathText).TrimStart('.').ToLowerInvariant();
        return extension switch
        {
            "jpg" or "jpeg" => ("image", "jpg", "image/jpeg"),
            "png" => ("image", "png", "image/png"),
            "webp" => ("image", "webp", "image/webp"),
            "gif" => ("image", "gif", "image/gif"),
            "bmp" => ("image", "bmp", "image/bmp"),
            "heic" => ("image", "heic", "image/heic"),
            "mp4" or "m4v" => ("video", "mp4", "video/mp4"),
            "mov" => ("video", "mov", "video/quicktime"),
            "webm" => ("video", "webm", "video/webm"),
            _ => ("", "", "")
        };
    }

    /// <summary>
    /// X-Extension is taken from the file name itself; for example, "clip.m4v" is sent as m4v with
    /// type video/mp4. Unknown extensions fall back to application/octet-stream.
    /// </summary>
    private static async Task<string?> UploadFileAsync(HttpClient http, string token, string account, string jobId,
        string path, string kind, int index, Action<string>? log, CancellationToken cancellationToken,
        string? role = null, string? sourceUrl = null, long bytesPerSecond = 0)
    {
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var contentType = extension switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "webp" => "image/webp",
            "gif" => "image/gif",
            "bmp" => "image/bmp",
            "heic" => "image/heic",
            "mp4" or "m4v" => "video/mp4",
            "mov" => "video/quicktime",
            "webm" => "video/webm",
            _ => "application/octet-stream"
        };
        // 传入带宽上限时，把文件流外包一层限速流，按速率吐字节。
        return await PostAsync(http, token, account, jobId,
            () =>
            {
                // The stream is opened only when PostAsync calls this factory, after the headers
                // are set; disposing the request disposes the content and with it this stream.
                var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 64 * 1024, useAsync: true);
                // A zero or negative rate sends the file stream unwrapped.
                Stream body = bytesPerSecond <= 0
                    ? source
                    : new RateLimitedStream(source, bytesPerSecond);
                // ContentLength is taken from the underlying file, so the length is known even
                // when the body is wrapped.
                return new StreamContent(body)
                {
                    Headers =
                    {
                        ContentType = new MediaTypeHeaderValue(contentType),
                        ContentLength = source.Length
                    }
                };
            },
            kind, index, extension, log, cancellationToken, role, sourceUrl).ConfigureAwait(false);
    }

    // 上传已经落盘的本地文件；sourceUrl 随请求一起提交。
    public static Task<string?> UploadLocalFileAsync(
        HttpClient http,
        string token,
        int? accountId,
        string jobId,
        string localPath,
        string role,
        int index,
        string sourceUrl,
        Action<string>? log,
        CancellationToken cancellationToken,
        long bytesPerSecond = 0)
    {
        // With no media type given, the kind comes from the file extension alone; a file with an
        // unknown extension returns null without sending any request.
        var kind = ResolveMaterialMedia(null, localPath).Kind;
        if (kind.Length == 0)
        {
            return Task.FromResult<string?>(null);
        }
        // Same account mapping as UploadAsync, so a missing or non-positive id is sent as "0".
        var account = accountId is > 0 ? accountId.Value.ToString() : "0";
        return UploadFileAsync(http, token, account, jobId, localPath, kind, index, log,
            cancellationToken, role, sourceUrl, bytesPerSecond);
    }

    private static async Task<string?> UploadBytesAsync(HttpClient http, string token, string account, string jobId,
        byte[] bytes, string kind, int index, string extension, string contentType, Action<string>? log,
        CancellationToken cancellationToken)
    {
        // The diagnostic is sent without role or source URL headers.
        return await PostAsync(http, token, account, jobId,
            () => new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue(contentType) } },
            kind, index, extension, log, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the Location header as a string. A failed status is logged together with the
    /// response body and returns null. A success without a Location header also returns null, which
    /// every caller treats as not uploaded.
    /// </summary>
    private static async Task<string?> PostAsync(HttpClient http, string token, string account, string jobId,
        Func<HttpContent> contentFactory, string kind, int index, string extension, Action<string>? log,
        CancellationToken cancellationToken, string? role = null, string? sourceUrl = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, UploadUrl);
        request.Headers.Add("X-Upload-Token", token);
        request.Headers.Add("X-Account-Id", account);
        request.Headers.Add("X-Job-Id", jobId);
        request.Headers.Add("X-Kind", kind);
        // The index is only numbered within one kind; images, videos, materials and the diagnostic
        // each start again from 0.
        request.Headers.Add("X-Item-Index", index.ToString());
        request.Headers.Add("X-Extension", extension);
        if (!string.IsNullOrWhiteSpace(role)) request.Headers.Add("X-Material-Role", role);
        if (!string.IsNullOrWhiteSpace(sourceUrl)) request.Headers.Add("X-Source-Url", sourceUrl);
        request.Content = contentFactory();
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            log?.Invoke($"归档上传失败（{jobId} / {kind}）：HTTP {(int)response.StatusCode} {body}");
            return null;
        }
        return response.Headers.Location?.ToString();
    }

    private static string BuildDiagnostics(JobRecord job)
    {
        // Shot task IDs are sorted by shot key, and entries with blank IDs are dropped.
        var taskIds = job.ImageShotTaskIds
            .OrderBy(pair => pair.Key)
            .Select(pair => new { shot = pair.Key, taskId = pair.Value })
            .Where(item => !string.IsNullOrWhiteSpace(item.taskId))
            .ToList();
        // Property names come from the job members or the names given here. The log tail is read
        // and redacted while the JSON is being built.
        return JsonSerializer.Serialize(new
        {
            job.Id,
            job.Title,
            TaskKind = job.TaskKind.ToString(),
            Status = job.Status.ToString(),
            StatusDetail = job.StatusDetail,
            Error = job.ErrorMessage,
            ProviderId = job.ProviderId,
            VideoModelId = job.VideoModelId,
            ModelName = job.ModelName,
            UsageId = job.CloudUsageId,
            Prompt = job.Prompt,
            CreatedAt = job.CreatedAt,
            CompletedAt = job.CompletedAt,
            RemoteTaskId = job.RemoteTaskId,
            ImageShotTaskIds = taskIds,
            CloudMaterialAssets = job.CloudMaterialAssets,
            TaskLogTail = ReadLogTail(job.Id)
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Any read error becomes the returned text instead of an exception, so the diagnostic is still
    /// built.
    /// </summary>
    private static string ReadLogTail(string jobId)
    {
        try
        {
            var taskLog = Path.Combine(AppPaths.RootDirectory, "task-logs", jobId, "task.log");
            // The per-job task log is preferred: its last 512 KB, trimmed to 300 lines.
            if (File.Exists(taskLog)) return Redact(ReadTail(taskLog, 512 * 1024, 300));
            var appLog = Path.Combine(AppPaths.RootDirectory, "logs", "app.log");
            if (!File.Exists(appLog)) return "";
            // Otherwise the last 2 MB of the shared app log is scanned (up to 4000 lines), and the
            // last 300 lines that mention the job id are kept.
            var lines = ReadTail(appLog, 2 * 1024 * 1024, 4000)
                .Split('\n')
                .Where(line => line.Contains(jobId, StringComparison.OrdinalIgnoreCase))
                .TakeLast(300);
            return Redact(string.Join("\n", lines));
        }
        catch (Exception ex)
        {
            return $"读取任务日志失败：{ex.Message}";
        }
    }

    private static string ReadTail(string path, int maxBytes, int maxLines)
    {
        // ReadWrite sharing lets the tail be read while another writer still has the log open.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var length = (int)Math.Min(file.Length, maxBytes);
        // The cut is counted in bytes, so the first returned line may start partway through a line
        // or a multi-byte character.
        file.Seek(-length, SeekOrigin.End);
        var buffer = new byte[length];
        var read = file.Read(buffer, 0, length);
        var lines = Encoding.UTF8.GetString(buffer, 0, read).Split('\n');
        return string.Join("\n", lines.TakeLast(maxLines));
    }

    /// <summary>
    /// Masks token-like values with ***: bearer tokens and sk- keys of at least 12 characters,
    /// X-Upload-Token header values, and JSON "apiKey" string values.
    /// </summary>
    private static string Redact(string text)
    {
        text = Regex.Replace(text, @"(?i)(bearer\s+)[A-Za-z0-9._~+/-]{12,}", "$1***");
        text = Regex.Replace(text, @"\bsk-[A-Za-z0-9_-]{12,}\b", "sk-***");
        text = Regex.Replace(text, @"(?i)(x-upload-token\s*[:=]\s*)[^\s,""']+", "$1***");
        text = Regex.Replace(text, @"(?i)(""apiKey""\s*:\s*"")[^""]+", "$1***");
        return text;
    }
}
