/*
 * Lists and downloads buyer-show template packs from a cloud service. ListAsync collects every
 * pack by calling PageAsync repeatedly. PageAsync and DownloadAsync both send their requests
 * through SendAsync, which reads a bearer token fresh from the settings delegate on each call, and
 * build their URLs with Endpoint. DownloadAsync streams a pack into a new file, enforces the 40
 * MiB cap at several points, and then checks the SHA-256 when the metadata gives one. JSON fields
 * are read leniently: a missing or mistyped property becomes an empty string, zero or a fallback
 * value.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>云端买家秀模板包的分页查询与下载。</summary>
public sealed class CloudBuyerShowTemplatePackClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// The delegate is called on every request, so token and base URL changes take effect without
    /// building a new client.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// This is 41,943,040 bytes. It caps both the declared SizeBytes and the bytes actually
    /// received.
    /// </summary>
    private const int MaxPackBytes = 40 * 1024 * 1024;

    public CloudBuyerShowTemplatePackClient(HttpClient http, Func<AppSettings> settings, Action<string>? log = null)
    {
        _http = http;
        _settings = settings;
    }

    public async Task<IReadOnlyList<CloudBuyerShowTemplatePack>> ListAsync(CancellationToken token)
    {
        var all = new List<CloudBuyerShowTemplatePack>();
        var offset = 0;
        while (true)
        {
            // 100 is the largest page size PageAsync accepts after clamping.
            var page = await PageAsync(100, offset, token).ConfigureAwait(false);
            all.AddRange(page.Items);
            // An empty page ends the loop even when hasMore is true. The offset advances by the
            // items actually returned, so a 37-item page moves it from 0 to 37.
            if (page.Items.Count == 0 || !page.HasMore) break;
            offset += page.Items.Count;
        }
        return all;
    }

    public async Task<CloudBuyerShowTemplatePackPage> PageAsync(int limit, int offset, CancellationToken token)
    {
        // A limit of 0 becomes 1 and a limit of 500 becomes 100. A negative offset becomes 0.
        limit = Math.Clamp(limit, 1, 100);
        offset = Math.Max(0, offset);
        using var response = await SendAsync(HttpMethod.Get, Endpoint($"buyer-show-template-packs?limit={limit}&offset={offset}"), token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // The body is read before the status check so that the error message can include up to 300
        // characters of it.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"买家秀模板库读取失败（{(int)response.StatusCode}）：{Short(text)}");
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // A missing or non-array items property yields an empty page with hasMore false, which
        // also ends ListAsync.
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return new(Array.Empty<CloudBuyerShowTemplatePack>(), 0, offset, false);
        var list = new List<CloudBuyerShowTemplatePack>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var id = Text(item, "packId");
            if (string.IsNullOrWhiteSpace(id)) continue;
            // Missing numbers become 0, includeChildren defaults to true and public defaults to
            // false.
            list.Add(new(id, (int)Number(item, "version"), Text(item, "name"), Text(item, "description"), Bool(item, "includeChildren"), Text(item, "sha256"), Number(item, "sizeBytes"), Bool(item, "public", false)));
        }
        // Without a numeric total, it is derived from the page. For example, offset 200 with 15
        // items gives 215.
        var total = root.TryGetProperty("total", out var rawTotal) && rawTotal.TryGetInt32(out var n) ? n : offset + list.Count;
        // This is true only when the JSON holds a literal true.
        var hasMore = root.TryGetProperty("hasMore", out var rawMore) && (rawMore.ValueKind is JsonValueKind.True or JsonValueKind.False) && rawMore.GetBoolean();
        return new(list, total, offset, hasMore);
    }

    public async Task<string> DownloadAsync(CloudBuyerShowTemplatePack pack, string destination, CancellationToken token)
    {
        // Packs whose declared size is zero, negative or over the cap are rejected before any
        // request is sent.
        if (pack.SizeBytes <= 0 || pack.SizeBytes > MaxPackBytes) throw new InvalidOperationException("云端买家秀模板包大小异常。");
        // The pack id is escaped as a single path segment.
        using var response = await SendAsync(HttpMethod.Get, Endpoint($"buyer-show-template-packs/{Uri.EscapeDataString(pack.PackId)}/{pack.Version}"), token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"云端买家秀模板包下载失败（{(int)response.StatusCode}）。");
        // The header can only be checked when the server sends a length. Chunked bodies rely on
        // the running count below.
        if (response.Content.Headers.ContentLength is > MaxPackBytes) throw new InvalidOperationException("云端买家秀模板包超过 40 MiB。");
        await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                var count = await source.ReadAsync(buffer, token).ConfigureAwait(false);
                if (count == 0) break;
                total += count;
                // The count is checked before writing, so no bytes past the cap reach the file.
                if (total > MaxPackBytes) throw new InvalidOperationException("云端买家秀模板包超过 40 MiB。");
                await target.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
            }
        }
        var info = new FileInfo(destination);
        if (info.Length > MaxPackBytes) throw new InvalidOperationException("云端买家秀模板包超过 40 MiB。");
        if (!string.IsNullOrWhiteSpace(pack.Sha256))
        {
            await using var stream = File.OpenRead(destination);
            // ToHexString produces uppercase hex. The case-insensitive comparison also accepts
            // lowercase hashes from the server.
            if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false)), pack.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("云端买家秀模板包校验失败。");
        }
        return destination;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, CancellationToken token)
    {
        var settings = _settings();
        // A non-blank subaccount token takes precedence over the account token.
        var bearer = string.IsNullOrWhiteSpace(settings.CloudSubaccountToken) ? settings.CloudAccountToken : settings.CloudSubaccountToken;
        if (string.IsNullOrWhiteSpace(bearer)) throw new InvalidOperationException("请先登录账号。");
        using var request = new HttpRequestMessage(method, url);
        // 显式请求 HTTP/1.1。
        request.Version = HttpVersion.Version11;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // ResponseHeadersRead returns once the headers arrive, which lets DownloadAsync check
        // Content-Length and stream the body. The callers dispose the response.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
    }

    private string Endpoint(string relative)
    {
        // The base URL is re-read on every call, and a built-in default is used when it is null.
        var root = (_settings().CloudBaseUrl ?? "https://cloud.example:18444/cloud").Trim();
        // Trailing slashes are stripped so that exactly one slash joins the root and the relative
        // path.
        return root.TrimEnd('/') + "/" + relative;
    }
    private static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static bool Bool(JsonElement item, string name, bool fallback = true) => item.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;
    private static long Number(JsonElement item, string name) => item.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;
    /// <summary>
    /// Keeps at most the first 300 characters for error messages.
    /// </summary>
    private static string Short(string text) => text.Length <= 300 ? text : text[..300];
}
