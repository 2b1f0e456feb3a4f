/*
 * Synchronizes the signed-in account's detail-page brand settings with a cloud service over HTTP
 * with Bearer authentication. Those settings are the logo position and height, footer text, main
 * background and an optional logo image. Every public call builds its request through Request,
 * sends it with a linked timeout and passes the response to EnsureSuccessAsync, which turns any
 * non-success status into an InvalidOperationException. GetAsync and DownloadLogoAsync treat 404
 * as nothing stored and return null, while SaveAsync uploads a JSON body and returns the settings
 * the server sends back.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Logo metadata as stored in the cloud; the JsonPropertyName attributes bind each member to its
/// camelCase field.
/// </summary>
public sealed record CloudDetailBrandLogo(
    [property: System.Text.Json.Serialization.JsonPropertyName("bucket")] string Bucket,
    [property: System.Text.Json.Serialization.JsonPropertyName("objectKey")] string ObjectKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("mime")] string Mime,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("sizeBytes")] long SizeBytes);

/// <summary>
/// Snapshot returned by both GET and PUT; it is read with default JsonSerializer options, so only
/// the explicit property names map the camelCase payload.
/// </summary>
public sealed record CloudDetailBrandSettings(
    [property: System.Text.Json.Serialization.JsonPropertyName("logoX")] double LogoX,
    [property: System.Text.Json.Serialization.JsonPropertyName("logoY")] double LogoY,
    [property: System.Text.Json.Serialization.JsonPropertyName("logoHeight")] int LogoHeight,
    [property: System.Text.Json.Serialization.JsonPropertyName("footerText")] string FooterText,
    [property: System.Text.Json.Serialization.JsonPropertyName("mainBackground")] string MainBackground,
    [property: System.Text.Json.Serialization.JsonPropertyName("updatedAt")] long UpdatedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("revision")] int Revision,
    [property: System.Text.Json.Serialization.JsonPropertyName("logo")] CloudDetailBrandLogo? Logo)
{
    /// <summary>
    /// A logo counts only when it carries a non-blank hash, so a logo object with an empty sha256
    /// reads as no logo.
    /// </summary>
    public bool HasLogo => Logo is not null && !string.IsNullOrWhiteSpace(Logo.Sha256);
}

public sealed class CloudDetailBrandSettingsClient
{
    private HttpClient _http;
    private string _token;
    private readonly string _root;

    public CloudDetailBrandSettingsClient(HttpClient http, string baseUrl, string token)
    {
        _http = http;
        _token = token;
        // Normalizes the base so _root ends in exactly one "/cloud" segment: "host/" becomes
        // "host/cloud", while "host/Cloud/" becomes "host/Cloud", keeping its case and adding no
        // second suffix.
        _root = baseUrl.TrimEnd('/').EndsWith("/cloud", StringComparison.OrdinalIgnoreCase)
            ? baseUrl.TrimEnd('/')
            : baseUrl.TrimEnd('/') + "/cloud";
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        // The token is checked on each request rather than in the constructor, so a client built
        // before login fails only when it is used.
        if (string.IsNullOrWhiteSpace(_token))
        {
            throw new InvalidOperationException("请先登录，再同步品牌设置。");
        }
        // Callers pass a relative path without a leading slash, such as "detail-brand-settings".
        return new HttpRequestMessage(method, _root + "/" + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) },
        };
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        // A 401 status gets a re-login message; any other failure quotes the numeric status, for
        // example "(500)".
        var message = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            ? "登录已失效，请重新登录。"
            : $"品牌设置同步失败（{(int)response.StatusCode}）。";
        // A body that is not JSON is ignored and the base message stands; only a string "detail"
        // property is appended.
        try
        {
            using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (error.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            {
                message += " " + detail.GetString();
            }
        }
        catch (JsonException)
        {
        }
        // Disposing here is harmless even though callers also hold the response in a using,
        // because disposing twice is allowed.
        response.Dispose();
        throw new InvalidOperationException(message);
    }

    public async Task<CloudDetailBrandSettings?> GetAsync(CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Get, "detail-brand-settings");
        // The 20-second deadline is linked to the caller's token, so either of them cancels the
        // send.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        // 404 is tested before EnsureSuccessAsync so that having no settings yet returns null
        // instead of throwing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // A literal JSON null deserializes to null and is turned into an exception, so a
        // successful call never returns null.
        return JsonSerializer.Deserialize<CloudDetailBrandSettings>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
            ?? throw new InvalidOperationException("云端品牌设置为空。");
    }

    public async Task<byte[]?> DownloadLogoAsync(CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Get, "detail-brand-settings/logo");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // The whole logo is buffered in memory.
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<CloudDetailBrandSettings> SaveAsync(
        double logoX,
        double logoY,
        int logoHeight,
        string? footerText,
        string? mainBackground,
        byte[]? logoBytes,
        string? logoMime,
        bool removeLogo,
        CancellationToken ct = default)
    {
        // JsonContent serializes with web defaults, so members go out in camelCase. A null
        // footerText is sent as an empty string, mainBackground may go as null, and the mime type
        // is sent only alongside logo bytes. removeLogo is passed through whether or not bytes are
        // supplied.
        var payload = new
        {
            logoX,
            logoY,
            logoHeight,
            footerText = footerText ?? string.Empty,
            mainBackground,
            logoBase64 = logoBytes is null ? null : Convert.ToBase64String(logoBytes),
            logoMime = logoBytes is null ? null : logoMime,
            removeLogo,
        };
        using var request = Request(HttpMethod.Put, "detail-brand-settings");
        request.Content = JsonContent.Create(payload);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit is 90 seconds, longer than for the reads, because the body may carry a base64
        // logo.
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<CloudDetailBrandSettings>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
            ?? throw new InvalidOperationException("云端品牌设置保存结果为空。");
    }

    /// <summary>
    /// Returns uppercase hex: a 32-byte digest becomes 64 characters.
    /// </summary>
    public static string Sha256(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
