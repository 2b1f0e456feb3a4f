/*
 * Reads a contact card (title, subtitle, QR path and two flags) from a cloud base URL and
 * downloads its QR image. GetAsync returns null on a failed status or a non-object root, and fills
 * in default wording when the title or subtitle is empty. DownloadQrAsync takes a QR path and
 * resolves it against the same root through Resolve. It returns bytes only for PNG, JPEG or WebP
 * images of at most 5 MiB. No authorization header is sent.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>云端只读“联系我”查询，用于让同一版本 EXE 随云端配置展示客服二维码。</summary>
public sealed class CloudContactClient
{
    private readonly HttpClient _http;
    private readonly Uri _root;

    public CloudContactClient(HttpClient http, string baseUrl)
    {
        _http = http;
        // The trailing slash makes relative paths resolve beneath the last segment, so a root
        // ending in /cloud yields /cloud/contact instead of replacing "cloud".
        _root = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    }

    public async Task<CloudContactInfo?> GetAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_root, "contact"));
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A failed status returns null, but malformed JSON still throws from ParseAsync.
        if (!response.IsSuccessStatusCode) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        var title = Text(root, "title");
        var subtitle = Text(root, "subtitle");
        return new CloudContactInfo(
            string.IsNullOrEmpty(title) ? "联系我" : title,
            string.IsNullOrEmpty(subtitle) ? "微信扫码添加客服" : subtitle,
            Text(root, "qrUrl"),
            Bool(root, "hasQr"),
            Bool(root, "usingDefault"));
    }

    /// <summary>下载联系二维码；只允许云端域名下的小型图片资源。</summary>
    public async Task<byte[]?> DownloadQrAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Resolve throws for a foreign host, while every other failure here returns null.
        var url = Resolve(path);
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var media = response.Content.Headers.ContentType?.MediaType;
        // A missing Content-Type also returns null.
        if (media is not ("image/png" or "image/jpeg" or "image/webp")) return null;
        if (response.Content.Headers.ContentLength is > 5 * 1024 * 1024) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // The real length is checked as well, since Content-Length may be absent. An empty body
        // gives null. 5 MiB is 5,242,880 bytes.
        return bytes.Length is > 0 and <= 5 * 1024 * 1024 ? bytes : null;
    }

    private Uri Resolve(string path)
    {
        // A path of "/cloud/contact/qr.png" becomes "contact/qr.png" and then resolves under the
        // root.
        var normalized = path.TrimStart('/');
        // 剥离开头的单一 cloud/ 前缀，再校验协议及主机与云端根地址一致。
        if (normalized.StartsWith("cloud/", StringComparison.OrdinalIgnoreCase))
            normalized = normalized["cloud/".Length..];
        // An absolute URL in the path replaces the root entirely, so the scheme and authority
        // (host plus port) check below is what keeps requests on the cloud host.
        var url = new Uri(_root, normalized);
        if (url.Scheme is not ("http" or "https") || !string.Equals(url.Authority, _root.Authority, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("联系人二维码地址无效。");
        return url;
    }

    private static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Returns false when the property is missing or not a boolean.
    /// </summary>
    private static bool Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.False or JsonValueKind.True && value.GetBoolean();
}

/// <summary>已归一化的联系窗口数据。</summary>
public sealed record CloudContactInfo(string Title, string Subtitle, string QrUrl, bool HasQr, bool UsingDefault);
