/*
 * Checks cloud endpoint URLs against a fixed list of hosts and ports, and fetches a bootstrap
 * document. FetchAsync normalizes the current base, requests its /bootstrap endpoint and reads the
 * JSON object. It passes the returned base and guide URLs through the same normalizers. Both
 * normalizers share TryParse's rules: HTTPS only, with no user info, query or fragment.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

public sealed record CloudBootstrapConfig(string CloudBaseUrl, string? GuideUrl, string? MinVersion);

public static class CloudBootstrap
{
    /// <summary>
    /// Host matching ignores case, so "API.cloud-service.example" is accepted too.
    /// </summary>
    static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "lab.cloud-service.example",
        "api.cloud-service.example"
    };

    public static string? NormalizeBaseUrl(string value)
    {
        if (!TryParse(value, out var uri)) return null;
        if (!AllowedHosts.Contains(uri.Host)) return null;
        // Only the default HTTPS port 443 or 18444 passes; an explicit ":443" is accepted and
        // dropped again on return.
        if (uri.Port is not (443 or 18444)) return null;
        if (!string.Equals(uri.AbsolutePath.TrimEnd('/'), "/cloud", StringComparison.OrdinalIgnoreCase)) return null;
        return uri.IsDefaultPort ? $"https://{uri.Host}/cloud" : $"https://{uri.Host}:{uri.Port}/cloud";
    }

    public static string? NormalizeGuideUrl(string value)
    {
        if (!TryParse(value, out var uri)) return null;
        if (!AllowedHosts.Contains(uri.Host)) return null;
        if (uri.Port is not (443 or 18444)) return null;
        // The path must lie below "/cloud/"; a bare "/cloud/" trims to "/cloud" and is rejected.
        if (!uri.AbsolutePath.TrimEnd('/').StartsWith("/cloud/", StringComparison.OrdinalIgnoreCase)) return null;
        return uri.GetLeftPart(UriPartial.Path);
    }

    static bool TryParse(string value, out Uri? uri)
    {
        uri = null;
        // A null input becomes an empty string, which fails to parse, so the method returns false
        // instead of throwing.
        if (!Uri.TryCreate(value?.Trim() ?? string.Empty, UriKind.Absolute, out var parsed)) return false;
        if (parsed.Scheme != Uri.UriSchemeHttps) return false;
        if (parsed.UserInfo.Length > 0 || parsed.Query.Length > 0 || parsed.Fragment.Length > 0) return false;
        uri = parsed;
        return true;
    }

    public static async Task<CloudBootstrapConfig?> FetchAsync(HttpClient http, string currentBase, CancellationToken cancellationToken)
    {
        // An input that fails normalization falls back to the raw value without trailing slashes;
        // null or blank input ends with no request.
        var baseUrl = (NormalizeBaseUrl(currentBase) ?? (currentBase ?? string.Empty).TrimEnd('/')).TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        using var response = await http.GetAsync(baseUrl + "/bootstrap", cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;

        var cloudBaseUrl = NormalizeBaseUrl(root.TryGetProperty("cloudBaseUrl", out var baseElement) && baseElement.ValueKind == JsonValueKind.String
            ? baseElement.GetString()
            : null);
        // Without a valid cloudBaseUrl the whole response is discarded, while a bad guideUrl only
        // becomes null.
        if (cloudBaseUrl is null) return null;
        var guideUrl = NormalizeGuideUrl(root.TryGetProperty("guideUrl", out var guideElement) && guideElement.ValueKind == JsonValueKind.String
            ? guideElement.GetString()
            : null);
        var minVersion = root.TryGetProperty("minVersion", out var versionElement) && versionElement.ValueKind == JsonValueKind.String
            ? versionElement.GetString()
            : null;
        // A blank minVersion string is stored as null.
        return new CloudBootstrapConfig(cloudBaseUrl, guideUrl, string.IsNullOrWhiteSpace(minVersion) ? null : minVersion);
    }
}
