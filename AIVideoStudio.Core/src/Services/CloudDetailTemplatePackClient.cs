/*
 * Lists the cloud template packs that the signed-in account may use, and downloads one pack to a
 * local file with size and hash checks. The token and base URL are read again from the settings
 * delegate on each call, so logging in or switching accounts takes effect without rebuilding the
 * client. ListAsync parses the items array leniently. DownloadAsync checks a 40 MiB limit against
 * the declared size, the Content-Length header, the streamed byte count and the final file length,
 * then compares SHA-256 when a hash is given.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Pack metadata from the list endpoint; a missing string field becomes empty and a missing number
/// becomes 0.
/// </summary>
public sealed record CloudDetailTemplatePack(
    string PackId,
    int Version,
    string Name,
    string Description,
    string LayoutId,
    string MinRendererVersion,
    string Sha256,
    long SizeBytes);

/// <summary>
/// 读取已登录账号可用的云端员工模板。
/// </summary>
public sealed class CloudDetailTemplatePackClient
{
    /// <summary>
    /// 40 MiB, which is 41,943,040 bytes.
    /// </summary>
    private const int MaxPackBytes = 40 * 1024 * 1024;
    private HttpClient _http;
    private Func<AppSettings> _settings;

    public CloudDetailTemplatePackClient(HttpClient http, Func<AppSettings> settings, Action<string>? log = null)
    {
        _http = http;
        _settings = settings;
    }

    public async Task<IReadOnlyList<CloudDetailTemplatePack>> ListAsync(CancellationToken token)
    {
        using var response = await SendAsync(HttpMethod.Get, Endpoint("detail-template-packs"), token).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // The body is read before the status check so that the error can quote up to 300
        // characters of the server's text.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"云端模板库读取失败（{(int)response.StatusCode}）：{Short(body)}");
        }
        using var document = JsonDocument.Parse(body);
        // A missing or non-array items property yields an empty list, not an error.
        if (!document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<CloudDetailTemplatePack>();
        }
        var packs = new List<CloudDetailTemplatePack>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var packId = Text(item, "packId");
            if (string.IsNullOrWhiteSpace(packId))
            {
                continue;
            }
            // Only packId is required; entries without it or that are not objects are skipped
            // earlier.
            packs.Add(new CloudDetailTemplatePack(packId, Number(item, "version"), Text(item, "name"), Text(item, "description"), Text(item, "layoutId"), Text(item, "minRendererVersion"), Text(item, "sha256"), Number(item, "sizeBytes")));
        }
        return packs;
    }

    public async Task<string> DownloadAsync(CloudDetailTemplatePack pack, string destination, CancellationToken token)
    {
        // SizeBytes comes from the list metadata, so a pack whose size was missing or not an
        // integer (0) is rejected before any request.
        if (pack.SizeBytes <= 0 || pack.SizeBytes > MaxPackBytes) throw new InvalidOperationException("云端模板包大小异常。");
        // packId is escaped as a single path segment, so packId "a b" with version 3 requests
        // ".../detail-template-packs/a%20b/3".
        using var response = await SendAsync(HttpMethod.Get, Endpoint($"detail-template-packs/{Uri.EscapeDataString(pack.PackId)}/{pack.Version}"), token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"云端模板包下载失败（{(int)response.StatusCode}）。");
        // Rejects early when Content-Length exceeds the cap; without that header, the streamed
        // count below does the checking.
        if (response.Content.Headers.ContentLength is > MaxPackBytes) throw new InvalidOperationException("云端模板包超过 40 MiB。");
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // CreateNew throws if the destination already exists. The inner block closes the file
        // before it is reopened for its length and hash.
        await using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var buffer = new byte[65536];
            long total = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                // The count is checked before writing, so at most MaxPackBytes bytes reach the
                // file.
                if (total > MaxPackBytes) throw new InvalidOperationException("云端模板包超过 40 MiB。");
                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            }
        }
        var fileInfo = new FileInfo(destination);
        if (fileInfo.Length > MaxPackBytes) throw new InvalidOperationException("云端模板包超过 40 MiB。");
        // A blank hash skips verification; the comparison ignores case because ToHexString emits
        // uppercase.
        if (!string.IsNullOrWhiteSpace(pack.Sha256))
        {
            await using var verifiedStream = File.OpenRead(destination);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(verifiedStream, token).ConfigureAwait(false));
            if (!string.Equals(actual, pack.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("云端模板包校验失败。");
        }
        return destination;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, CancellationToken token)
    {
        var settings = _settings();
        // The sub-account token wins whenever it is non-blank; otherwise the main account token is
        // used.
        var credential = string.IsNullOrWhiteSpace(settings.CloudSubaccountToken) ? settings.CloudAccountToken : settings.CloudSubaccountToken;
        if (string.IsNullOrWhiteSpace(credential)) throw new InvalidOperationException("请先登录账号。");
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        // ResponseHeadersRead returns as soon as the headers arrive so that DownloadAsync can
        // stream; the caller owns and disposes the response.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
    }

    private string Endpoint(string relative)
    {
        // Falls back to a built-in origin when CloudBaseUrl is null; no "/cloud" suffix is added
        // here.
        var origin = (_settings().CloudBaseUrl ?? "https://studio-cloud.example:18444/cloud").Trim().TrimEnd('/');
        return origin + "/" + relative;
    }

    private static string Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A value that is missing, not a number or outside Int32 range yields 0.
    /// </summary>
    private static int Number(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.TryGetInt32(out var result) ? result : 0;

    /// <summary>
    /// Keeps the first 300 characters.
    /// </summary>
    private static string Short(string text) => text.Length <= 300 ? text : text[..300];

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
