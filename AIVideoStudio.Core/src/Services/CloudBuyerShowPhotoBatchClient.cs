/*
 * Talks to a cloud HTTP API for buyer-show photo batches: it lists batches, downloads one version
 * to a file, publishes a zip as a multipart form and patches the public or enabled flag. Every
 * request reads the current settings through the settings delegate for its base address and bearer
 * token, so changed settings apply to the next call. A download is bounded at 40 MiB in three
 * places, and it is checked against the listed SHA-256 when the listing has one.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>公共买家秀照片批次服务端 API。下载时校验大小和整包哈希。</summary>
public sealed class CloudBuyerShowPhotoBatchClient
{
    /// <summary>
    /// 40 MiB is 41,943,040 bytes. DownloadAsync checks it against the listed size, the
    /// Content-Length header and the running byte count.
    /// </summary>
    private const int MaxPackBytes = 40 * 1024 * 1024;
    public const string EndpointPath = "buyer-show-photo-batches";
    private readonly HttpClient _http;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string>? _log;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    public CloudBuyerShowPhotoBatchClient(HttpClient http, Func<AppSettings> settings, Action<string>? log = null) { _http = http; _settings = settings; _log = log; }

    public async Task<IReadOnlyList<CloudBuyerShowPhotoBatch>> ListAsync(CancellationToken token)
    {
        // allowSubaccount is true, so a subaccount token is used when one is set.
        using var response = await SendAsync(HttpMethod.Get, EndpointPath, token, true).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"公共买家秀批次读取失败（{(int)response.StatusCode}）：{Short(text)}");
        using var json = JsonDocument.Parse(text);
        // A body without an items array yields an empty list rather than an error.
        if (!json.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return Array.Empty<CloudBuyerShowPhotoBatch>();
        var result = new List<CloudBuyerShowPhotoBatch>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            // Entries that are not objects, or that lack a non-blank packId, are skipped.
            var id = Text(item, "packId"); if (string.IsNullOrWhiteSpace(id)) continue;
            // When meta is absent, default(JsonElement) has ValueKind Undefined, so each meta
            // helper returns its fallback: autoStyle true, actionMode "keep", sortOrder and
            // photoCount 0.
            var meta = item.TryGetProperty("meta", out var m) && m.ValueKind == JsonValueKind.Object ? m : default;
            // Number returns a long, and version, sortOrder and photoCount are cast to int. A
            // missing value or a number like 2.5 becomes 0.
            result.Add(new CloudBuyerShowPhotoBatch(id, (int)Number(item, "version"), Text(item, "name"), Text(item, "description"), Bool(item, "public", false), Text(item, "sha256"), Number(item, "sizeBytes"),
                Bool(meta, "autoStyle", true), Text(meta, "actionMode", "keep"), (int)Number(meta, "sortOrder"), (int)Number(meta, "photoCount")));
        }
        return result;
    }
    public async Task<string> DownloadAsync(CloudBuyerShowPhotoBatch pack, string destination, CancellationToken token)
    {
        // Rejects the pack before any request when the listed size is 0, negative or above
        // 41,943,040 bytes.
        if (pack.SizeBytes <= 0 || pack.SizeBytes > MaxPackBytes) throw new InvalidOperationException("公共买家秀批次大小异常。");
        // The path is the endpoint, then the escaped packId, then the version. For example, pack
        // "a b" at version 3 gives ".../a%20b/3".
        using var response = await SendAsync(HttpMethod.Get, $"{EndpointPath}/{Uri.EscapeDataString(pack.PackId)}/{pack.Version}", token, true).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"公共买家秀批次下载失败（{(int)response.StatusCode}）。");
        // Content-Length is optional. When it is absent, only the running count during the copy
        // enforces the limit.
        if (response.Content.Headers.ContentLength is { } exact && exact > MaxPackBytes) throw new InvalidOperationException("公共买家秀批次超过 40 MiB。");
        // Creates the destination's parent folder. FileMode.Create below overwrites any existing
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Copies in 64 KiB chunks and adds each read to total. It throws as soon as total passes
        // the limit, before that chunk is written.
        await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64*1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        { var buffer=new byte[65536]; long total=0; while(true){var n=await source.ReadAsync(buffer,token).ConfigureAwait(false); if(n==0)break; total+=n; if(total>MaxPackBytes)throw new InvalidOperationException("公共买家秀批次超过 40 MiB。"); await target.WriteAsync(buffer.AsMemory(0,n),token).ConfigureAwait(false);} }
        // The file is reopened only after both copy streams are disposed, so the hash covers every
        // written byte.
        if (!string.IsNullOrWhiteSpace(pack.Sha256))
        {
            await using var verified = File.OpenRead(destination);
            // ToHexString yields uppercase hex, hence the case-insensitive compare with the listed
            // hash.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(verified, token).ConfigureAwait(false));
            if (!string.Equals(actual, pack.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("公共买家秀批次校验失败。");
        }
        return destination;
    }
    /// <summary>
    /// Both flag setters go through PatchAsync, which authenticates with the main account token
    /// only.
    /// </summary>
    public async Task SetPublicAsync(string packId, bool isPublic, CancellationToken token)
    {
        await PatchAsync(packId, new { publicBatch = isPublic }, token).ConfigureAwait(false);
    }
    public async Task SetEnabledAsync(string packId, bool enabled, CancellationToken token)
    {
        await PatchAsync(packId, new { enabled }, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns the server's packId and version, falling back to the inputs. A reply without a
    /// version gives back the passed version, or 1 when it is null.
    /// </summary>
    public async Task<(string PackId,int Version)> PublishAsync(string packId, int? version, string name, string description, bool publicBatch, byte[] zip, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();
        // version goes into the form only when it is positive; null or 0 is left out.
        form.Add(new StringContent(packId, Encoding.UTF8), "pack_id"); if (version is > 0) form.Add(new StringContent(version.Value.ToString()), "version");
        form.Add(new StringContent(name ?? "", Encoding.UTF8), "name"); form.Add(new StringContent(description ?? "", Encoding.UTF8), "description");
        // Every publish sends enabled as true.
        form.Add(new StringContent(publicBatch ? "true" : "false"), "public"); form.Add(new StringContent("true"), "enabled");
        var content = new ByteArrayContent(zip); content.Headers.ContentType = new MediaTypeHeaderValue("application/zip"); form.Add(content, "file", "photo-batch.zip");
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(EndpointPath)) { Content = form }; ApplyAuth(request, false);
        // The linked source cancels on the caller's token or after two minutes, whichever comes
        // first, and it covers both the send and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false); var text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"发布公共买家秀失败（{(int)response.StatusCode}）：{Short(text)}");
        using var json = JsonDocument.Parse(text);
        // A packId that is present but null falls back to the requested id.
        var id = json.RootElement.TryGetProperty("packId", out var p) ? p.GetString() ?? packId : packId;
        var resultVersion = json.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out var newVersion) ? newVersion : version ?? 1;
        _log?.Invoke($"公共买家秀照片批次已发布：{id} v{resultVersion}");
        return (id, resultVersion);
    }
    /// <summary>
    /// Serializes the anonymous object with default options, so property names stay as written,
    /// e.g. {"publicBatch":true}.
    /// </summary>
    private async Task PatchAsync(string packId, object body, CancellationToken token)
    {
        var request = new HttpRequestMessage(HttpMethod.Patch, Endpoint("buyer-show-photo-batches/" + Uri.EscapeDataString(packId)));
        try
        {
            ApplyAuth(request, false);
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"公共买家秀批次更新失败（{(int)response.StatusCode}）：{Short(text)}");
        }
        finally { request.Dispose(); }
    }
    /// <summary>
    /// Uses headers-read completion and returns the live response, which the caller must dispose.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relative, CancellationToken token, bool allowSubaccount)
    {
        var request = new HttpRequestMessage(method, Endpoint(relative));
        try { ApplyAuth(request, allowSubaccount); return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false); }
        finally { request.Dispose(); }
    }
    /// <summary>
    /// Uses the subaccount token only when allowed and non-blank, otherwise the account token. It
    /// throws before sending when the chosen token is blank, and it pins the request to HTTP/1.1 or
    /// lower.
    /// </summary>
    private void ApplyAuth(HttpRequestMessage request, bool allowSubaccount)
    { var s=_settings(); var value=allowSubaccount && !string.IsNullOrWhiteSpace(s.CloudSubaccountToken)?s.CloudSubaccountToken:s.CloudAccountToken; if(string.IsNullOrWhiteSpace(value))throw new InvalidOperationException("请先登录账号。"); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",value); request.Version=System.Net.HttpVersion.Version11; request.VersionPolicy=HttpVersionPolicy.RequestVersionOrLower; }
    /// <summary>
    /// Trims whitespace and then trailing slashes from the base before adding "/" and relative, so
    /// a base ending in "/cloud/ " gives ".../cloud/" + relative. A null setting uses a built-in
    /// default.
    /// </summary>
    private string Endpoint(string relative)=>(_settings().CloudBaseUrl??"https://cloud.example:18444/cloud").Trim().TrimEnd('/')+"/"+relative;
    /// <summary>
    /// Returns the fallback for a non-object element, a missing name or a non-string value.
    /// </summary>
    private static string Text(JsonElement item,string name,string fallback="")=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??fallback:fallback;
    private static bool Bool(JsonElement item,string name,bool fallback)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var v)&&v.ValueKind is JsonValueKind.True or JsonValueKind.False?v.GetBoolean():fallback;
    private static long Number(JsonElement item,string name)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var v)&&v.TryGetInt64(out var n)?n:0;
    /// <summary>
    /// Caps error bodies at 300 characters, so a 500-character body keeps its first 300.
    /// </summary>
    private static string Short(string text)=>text.Length<=300?text:text[..300];
}
