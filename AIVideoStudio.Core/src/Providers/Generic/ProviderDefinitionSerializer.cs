/*
 * Converts ProviderDefinition objects to and from JSON text using one shared option set, which the
 * store also uses. Export paths serialize to a JsonObject and then explicitly add or remove the
 * "apiKey" property. Import parses the text twice: once into the definition and once to read
 * "apiKey" directly. WithoutSecrets and Clone copy a definition by a full
 * serialize-then-deserialize round trip.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// 把接入定义在「对用户公开的文档形态」与内存形态之间来回转换。
/// 约定：展示/导出时密钥恒为 null；导入时按字段映射，未知字段一律忽略（向后兼容），
/// 缺失字段取默认值，从不执行任何动态代码。
/// </summary>
public static class ProviderDefinitionSerializer
{
    /// <summary>
    /// Every reader and writer here and in ProviderDefinitionStore uses these options. Names are
    /// written in camelCase and read case-insensitively, comments and trailing commas are
    /// tolerated, and null properties are omitted. Enums are written as camelCase strings, while
    /// integer values are still accepted on read.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // 网址里会出现 &、<、> 等字符，按默认转义会让用户看不懂导出文档
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>导出定义：默认不含密钥。</summary>
    public static string Serialize(ProviderDefinition definition, bool includeApiKey = false)
    {
        if (!includeApiKey) return SerializeWithoutKey(definition);
        return SerializeWithKey(definition);
    }

    /// <summary>公开定义文档：不包含任何密钥，可直接给别人。</summary>
    public static string SerializeWithoutKey(ProviderDefinition definition)
    {
        // If serialization does not produce a JsonObject, an empty object is used instead, so the
        // output becomes "{}" rather than an exception.
        var node = JsonSerializer.SerializeToNode(definition, Options) as JsonObject ?? new JsonObject();
        node.Remove("apiKey");
        return node.ToJsonString(Options);
    }

    /// <summary>用户可见的完整备份：含该定义的接入密钥，调用方必须说明含密钥。</summary>
    public static string SerializeWithKey(ProviderDefinition definition)
    {
        var node = JsonSerializer.SerializeToNode(definition, Options) as JsonObject ?? new JsonObject();
        // A key that is null, empty or whitespace is dropped entirely, so a definition whose
        // ApiKey is "  " exports the same as one with no key.
        if (!string.IsNullOrWhiteSpace(definition.ApiKey))
            node["apiKey"] = definition.ApiKey!;
        else
            node.Remove("apiKey");
        return node.ToJsonString(Options);
    }

    /// <summary>
    /// Returns the string value of a top-level "apiKey" property. It returns null when the text is
    /// not an object, lacks that property, holds a non-string there, or fails to parse.
    /// </summary>
    private static string? ExtractApiKey(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // 约定从同一个密钥字段读取
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("apiKey", out var keyElement)
                   && keyElement.ValueKind == JsonValueKind.String
                ? keyElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 把定义文档还原成定义；文档里带有密钥时一并读出，缺少 ID 时分配新 ID。
    /// </summary>
    public static ProviderDefinition Deserialize(string json)
    {
        var definition = JsonSerializer.Deserialize<ProviderDefinition>(json, Options)
                         ?? throw new Core.Models.VideoStudioException("接入定义是空的。", "BadDefinition");
        // ApiKey is always overwritten with what ExtractApiKey reads, so a document without
        // "apiKey" yields a definition whose ApiKey is null.
        definition.ApiKey = ExtractApiKey(json);
        if (string.IsNullOrWhiteSpace(definition.Id))
            definition.Id = "custom-" + Guid.NewGuid().ToString("N")[..8];
        return definition;
    }

    /// <summary>把任意定义克隆成一份不含密钥的副本（用于导出）。</summary>
    public static ProviderDefinition WithoutSecrets(ProviderDefinition source)
    {
        // The key is carried through the round trip and only then cleared, so the source keeps its
        // key. A source with a blank ID comes back with a new one.
        var copy = Deserialize(Serialize(source, includeApiKey: true));
        copy.ApiKey = null;
        return copy;
    }

    /// <summary>保留密钥的完整克隆。</summary>
    public static ProviderDefinition Clone(ProviderDefinition source)
    {
        return Deserialize(Serialize(source, includeApiKey: true));
    }
}
