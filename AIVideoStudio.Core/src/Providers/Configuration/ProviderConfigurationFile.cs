/*
 * Reads, writes and queries the provider library stored as one JSON file. Load checks that the
 * file exists and hands its text to Parse, which accepts a bare array or a single definition
 * object. Save exports the definitions and writes them atomically. ListModelsAsync asks a
 * provider's models endpoint for model ids. Errors surface as VideoStudioException with a short
 * code such as BadDefinition, NetworkError or BadResponse.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Providers.Configuration;

/// <summary>
/// The user's provider library as one editable JSON file.
/// </summary>
public static class ProviderConfigurationFile
{
    public static List<ProviderDefinition> Load(string path)
    {
        if (!File.Exists(path))
            throw new VideoStudioException($"配置文件不存在：{path}", "ConfigNotFound");

        return Parse(File.ReadAllText(path));
    }

    /// <summary>Accepts a single definition object or a bare array.</summary>
    public static List<ProviderDefinition> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new VideoStudioException("配置文件是空的。", "BadDefinition");

        // Bare array — the simplest hand-written form: [ { ... }, { ... } ].
        if (json.TrimStart().StartsWith('['))
        {
            List<ProviderDefinition> list;
            try { list = JsonSerializer.Deserialize<List<ProviderDefinition>>(json, ProviderDefinitionSerializer.Options) ?? []; }
            catch (JsonException error) { throw new VideoStudioException("配置文件不是合法 JSON：" + error.Message, "BadDefinition", error); }
            // An empty array is rejected, so a successful Parse returns at least one definition on
            // both paths.
            if (list.Count == 0) throw new VideoStudioException("配置文件里没有接入定义。", "BadDefinition");
            return list;
        }

        // The single-object path wraps JsonException the same way as the array path.
        try { return [ProviderDefinitionSerializer.Deserialize(json)]; }
        catch (JsonException error) { throw new VideoStudioException("配置文件不是合法 JSON：" + error.Message, "BadDefinition", error); }
    }

    /// <summary>
    /// Builds the whole text with ExportAll, forwarding includeApiKeys, then replaces the file
    /// through WriteAtomic.
    /// </summary>
    public static void Save(string path, IEnumerable<ProviderDefinition> definitions, bool includeApiKeys = false)
    {
        var text = ProviderDefinitionStore.ExportAll(definitions, includeApiKeys);
        SettingsStore.WriteAtomic(path, text);
    }

    public static string DefaultPath => Path.Combine(AppPaths.RootDirectory, TemplateFileName);
    public const string TemplateFileName = "provider-config.json";

    /// <summary>
    /// Same instance as the definition serializer's options, so JSON handled here follows the same
    /// settings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = ProviderDefinitionSerializer.Options;

    /// <summary>
    /// Lists the models a provider exposes, via its OpenAI-compatible <c>GET {baseUrl}/v1/models</c>.
    /// Model names are per-provider (and per-channel on aggregators), so the user's library can
    /// never be a hard-coded list — ask instead.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ListModelsAsync(HttpClient http, string baseUrl, string apiKey, CancellationToken cancellationToken)
    {
        // Trailing slashes are trimmed before "/v1/models" is appended, so a base with or without
        // a final slash yields a single separator.
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new VideoStudioException("接入配置里没有基地址，无法查询模型清单。", "InvalidDefinition");

        var url = baseUrl.TrimEnd('/') + "/v1/models";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // With a blank key the request is sent without an Authorization header.
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);

        HttpResponseMessage response;
        // Only HttpRequestException is wrapped; cancellation exceptions propagate unchanged.
        try { response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException error) { throw new VideoStudioException("连接 " + url + " 失败：" + error.Message, "NetworkError", error); }

        using (response)
        {
            // The body is read before the status check so an error can quote it, cut to 300
            // characters. The error code is "Http" plus the status number, e.g. Http401.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new VideoStudioException($"查询模型清单失败（HTTP {(int)response.StatusCode}）：{Trim(text, 300)}", $"Http{(int)response.StatusCode}");

            try
            {
                using var document = JsonDocument.Parse(text);
                // A missing or non-array data property is reported as BadResponse.
                if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                    throw new VideoStudioException("模型清单响应的结构与预期不符（缺少 data 数组）。", "BadResponse");

                var models = new List<string>();
                foreach (var item in data.EnumerateArray())
                {
                    // Entries without a string id, or with a blank one, are skipped.
                    if (item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        var value = id.GetString();
                        if (!string.IsNullOrWhiteSpace(value)) models.Add(value);
                    }
                }
                // Sorted ignoring case; duplicate ids are kept.
                models.Sort(StringComparer.OrdinalIgnoreCase);
                return models;
            }
            catch (JsonException error) { throw new VideoStudioException("模型清单不是合法 JSON：" + Trim(text, 300), "BadResponse", error); }
        }
    }

    /// <summary>
    /// Example: a 500-character body becomes its first 300 characters plus an ellipsis; an empty
    /// body gives an empty string.
    /// </summary>
    private static string Trim(string value, int max) => string.IsNullOrEmpty(value) ? string.Empty : value.Length <= max ? value : value[..max] + "…";
}
