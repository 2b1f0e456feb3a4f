/*
 * Uploads content straight to object storage through a relay's three-step protocol: presign with a
 * SHA-256 hash, PUT the bytes to the returned URL, then commit the uploadId for the final URL.
 * TryUploadAsync streams a local file, authenticates with a Bearer token and logs every failure.
 * TryUploadAssetAsync sends an in-memory byte array with an X-Upload-Token header and swallows
 * every exception, including cancellation. Both send presign and commit to the relay's origin
 * only. Both return the relay's existing URL when it reports the hash as already stored, and both
 * share ApplyHeaders for the PUT.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Providers;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 客户端直传：从云端中转取得按内容哈希生成的 OSS 预授权 URL，
/// 把素材/参考图字节直接 PUT 到 OSS，再 commit 换取长期 OSS 地址。
/// 失败返回 null，调用方回退到把文件字节 POST 给中转的旧路径。
/// </summary>
public static class CloudDirectUpload
{
    /// <summary>
    /// Returns the committed URL, or null on any handled failure; only an
    /// OperationCanceledException raised while ct is cancelled escapes to the caller.
    /// </summary>
    public static async Task<string?> TryUploadAsync(HttpClient http, string? relayBaseUrl, string? relayToken, string providerId, string localPath, CancellationToken ct = default, Action<string>? log = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(relayBaseUrl) || string.IsNullOrWhiteSpace(relayToken))
            {
                log?.Invoke("直传跳过：线路缺少中转地址或令牌。");
                return null;
            }
            if (!File.Exists(localPath))
            {
                log?.Invoke("直传跳过：本地文件不存在。");
                return null;
            }
            // Only scheme, host and port are kept, so any path in relayBaseUrl is dropped and both
            // endpoints are addressed from the root.
            var origin = new Uri(relayBaseUrl).GetLeftPart(UriPartial.Authority);
            var info = new FileInfo(localPath);
            // An unrecognised extension maps to the generic binary type and ends the attempt,
            // because presign is sent a concrete mime.
            var contentType = MediaNaming.GuessContentType(info.Extension);
            if (contentType == "application/octet-stream")
            {
                log?.Invoke($"直传跳过：无法识别文件类型 {info.Extension}");
                return null;
            }

            // This stream is read to the end by hashing, which is why the PUT opens a second
            // stream further down.
            await using var source = File.OpenRead(localPath);
            var digest = await SHA256.HashDataAsync(source, ct);
            // Lowercase hex of the digest, 64 characters, lets the relay recognise content it
            // already holds.
            var sha = Convert.ToHexString(digest).ToLowerInvariant();

            using var presignRequest = new HttpRequestMessage(HttpMethod.Post, origin + "/cloud/uploads/presign");
            presignRequest.Content = JsonContent.Create(new { providerId, mime = contentType, bytes = info.Length, sha256 = sha });
            presignRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", relayToken);
            using var presignResponse = await http.SendAsync(presignRequest, ct).ConfigureAwait(false);
            if (!presignResponse.IsSuccessStatusCode)
            {
                var err = await presignResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                log?.Invoke($"直传预授权失败（HTTP {(int)presignResponse.StatusCode}）：{Trim(err)}");
                return null;
            }
            var presignBody = await presignResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var presignJson = JsonDocument.Parse(presignBody);
            var presignRoot = presignJson.RootElement;
            // existing=true skips the PUT and commit; the URL comes from publicUrl, falling back
            // to url.
            if (presignRoot.TryGetProperty("existing", out var ex) && ex.ValueKind == JsonValueKind.True)
            {
                var existingUrl = presignRoot.TryGetProperty("publicUrl", out var pu) ? pu.GetString() : presignRoot.TryGetProperty("url", out var ou) ? ou.GetString() : null;
                if (string.IsNullOrWhiteSpace(existingUrl)) { log?.Invoke("直传预授权返回 existing=true 但没有 URL。"); return null; }
                return existingUrl;
            }

            // GetProperty throws KeyNotFoundException when a field is absent; the general catch
            // logs it and returns null.
            var uploadId = presignRoot.GetProperty("uploadId").GetString();
            var uploadUrl = presignRoot.GetProperty("url").GetString();
            if (string.IsNullOrWhiteSpace(uploadId) || string.IsNullOrWhiteSpace(uploadUrl))
            {
                log?.Invoke("直传预授权响应缺少 uploadId 或 url。");
                return null;
            }
            // The optional headers object must have string values; GetString on any other kind
            // throws and ends in the general catch.
            var headers = presignRoot.TryGetProperty("headers", out var hdr)
                ? hdr.EnumerateObject().Select(p => (p.Name, p.Value.GetString() ?? "")).ToList()
                : new List<(string, string)>();

            // A fresh read of the file from position 0 for the request body.
            await using var uploadSource = File.OpenRead(localPath);
            using var uploadRequest = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
            {
                Content = new StreamContent(uploadSource),
            };
            // The presign's Content-Type replaces any content type on the StreamContent so the PUT
            // matches the signature.
            ApplyHeaders(uploadRequest, headers);
            // Only headers are awaited; the body is read just to log an error.
            using var uploadResponse = await http.SendAsync(uploadRequest, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!uploadResponse.IsSuccessStatusCode)
            {
                var err = await uploadResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                log?.Invoke($"直传 OSS 失败（HTTP {(int)uploadResponse.StatusCode}）：{Trim(err)}");
                return null;
            }

            using var commitRequest = new HttpRequestMessage(HttpMethod.Post, origin + "/cloud/uploads/commit");
            commitRequest.Content = JsonContent.Create(new { uploadId });
            commitRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", relayToken);
            using var commitResponse = await http.SendAsync(commitRequest, ct).ConfigureAwait(false);
            if (!commitResponse.IsSuccessStatusCode)
            {
                var err = await commitResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                log?.Invoke($"直传入账失败（HTTP {(int)commitResponse.StatusCode}）：{Trim(err)}");
                return null;
            }
            var commitBody = await commitResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var commitJson = JsonDocument.Parse(commitBody);
            var finalUrl = commitJson.RootElement.GetProperty("url").GetString();
            // A blank committed URL counts as failure so the caller uses its fallback.
            return string.IsNullOrWhiteSpace(finalUrl) ? null : finalUrl;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke("直传失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Keeps at most the first 300 characters and turns '\n' into spaces so a log entry stays on
    /// one line; a 500-character body is cut to 300.
    /// </summary>
    private static string Trim(string text) => text.Length <= 300 ? text.Replace('\n', ' ') : text[..300].Replace('\n', ' ');
    // 详情任务配图直传专用：走中转的 /cloud/assets/direct/* 预授权。
    // 不复用 TryUploadAsync——那是短期素材/参考图的专用 presign 端点，与内容资产预授权端点不兼容。
    public static async Task<string?> TryUploadAssetAsync(HttpClient http, string? assetUploadUrl, string? assetUploadToken, byte[] bytes, string contentType, CancellationToken ct = default)
    {
        // Returns the committed asset URL or null; null results from empty bytes, a blank token,
        // an invalid or relative URL, a non-success status, missing JSON fields, or any exception.
        try
        {
            if (bytes.Length == 0 || string.IsNullOrWhiteSpace(assetUploadToken)) return null;
            if (!Uri.TryCreate(assetUploadUrl, UriKind.Absolute, out var assetUri)) return null;
            // 必须确认这是一个中转绑定的 upload URL；否则令牌会发到任意地址。
            if (!assetUri.AbsolutePath.TrimEnd('/').EndsWith("/cloud/assets/upload", StringComparison.OrdinalIgnoreCase)) return null;
            // Presign and commit go to the same origin as the validated upload URL, so the token
            // only reaches that host.
            var origin = assetUri.GetLeftPart(UriPartial.Authority);
            // Hashes the whole array in memory; no file is involved here.
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

            using var presignRequest = new HttpRequestMessage(HttpMethod.Post, origin + "/cloud/assets/direct/presign");
            presignRequest.Content = JsonContent.Create(new { mime = contentType, bytes = bytes.LongLength, sha256 = sha });
            // The relay's asset endpoints take the token in X-Upload-Token rather than an
            // Authorization header.
            presignRequest.Headers.TryAddWithoutValidation("X-Upload-Token", assetUploadToken);
            using var presignResponse = await http.SendAsync(presignRequest, ct).ConfigureAwait(false);
            if (!presignResponse.IsSuccessStatusCode) return null;
            var presignBody = await presignResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var presignJson = JsonDocument.Parse(presignBody);
            var root = presignJson.RootElement;
            // Only url is read here, not publicUrl as in TryUploadAsync.
            if (root.TryGetProperty("existing", out var existing) && existing.ValueKind == JsonValueKind.True)
                return root.TryGetProperty("url", out var existingUrl) ? existingUrl.GetString() : null;

            var uploadId = root.GetProperty("uploadId").GetString();
            var uploadUrl = root.GetProperty("url").GetString();
            if (string.IsNullOrWhiteSpace(uploadId) || string.IsNullOrWhiteSpace(uploadUrl)) return null;
            var headers = root.TryGetProperty("headers", out var header)
                ? header.EnumerateObject().Select(p => (p.Name, p.Value.GetString() ?? "")).ToList()
                : new List<(string, string)>();
            // ByteArrayContent sets its length from the array, so no Content-Length header is
            // needed from the presign.
            using var uploadRequest = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = new ByteArrayContent(bytes) };
            ApplyHeaders(uploadRequest, headers);
            using var uploadResponse = await http.SendAsync(uploadRequest, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!uploadResponse.IsSuccessStatusCode) return null;

            using var commitRequest = new HttpRequestMessage(HttpMethod.Post, origin + "/cloud/assets/direct/commit");
            commitRequest.Content = JsonContent.Create(new { uploadId });
            commitRequest.Headers.TryAddWithoutValidation("X-Upload-Token", assetUploadToken);
            using var commitResponse = await http.SendAsync(commitRequest, ct).ConfigureAwait(false);
            if (!commitResponse.IsSuccessStatusCode) return null;
            var commitBody = await commitResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var commitJson = JsonDocument.Parse(commitBody);
            var finalUrl = commitJson.RootElement.GetProperty("url").GetString();
            return string.IsNullOrWhiteSpace(finalUrl) ? null : finalUrl;
        }
        catch
        {
            // 直传是额外优化；任何失败都应保留现有中转上传回退。
            return null;
        }
    }

    /// <summary>
    /// Both callers create request.Content before this runs, which the null-forgiving access relies
    /// on.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage request, IReadOnlyList<(string Name, string Value)> headers)
    {
        // Content-Type 必须挂在 Content 头上，不能放进请求头。
        // 直传签名要求 PUT 请求与签名里 ContentType 完全一致；ContentLength 由内容自动计算。
        foreach (var (name, value) in headers)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // MediaTypeHeaderValue.Parse throws FormatException on a malformed value, which
                // each caller's catch turns into null.
                request.Content!.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
            }
            else if (!string.IsNullOrWhiteSpace(value))
            {
                // Headers with blank values are skipped. The Boolean from TryAddWithoutValidation
                // is ignored, so a name that belongs to content headers is rejected there and
                // never sent.
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }
}
