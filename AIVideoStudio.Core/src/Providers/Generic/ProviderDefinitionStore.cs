/*
 * Keeps the user's provider definitions in a single JSON array file and moves definitions in and
 * out as exported text. Load and Save are instance methods tied to the file path. The static
 * Export and Import helpers work on strings and rely on ProviderDefinitionSerializer and its
 * Options. Saved files never carry API keys, and imports reassign any ID that clashes with an
 * existing one, compared case-insensitively.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>用户自定义接入定义的磁盘存储。</summary>
public sealed class ProviderDefinitionStore
{
    private readonly string _path;

    public ProviderDefinitionStore(string path)
    {
        _path = path;
    }

    public string FilePath => _path;

    public List<ProviderDefinition> Load()
    {
        // A missing file is not an error; it simply yields an empty list.
        if (!File.Exists(_path)) return [];
        try
        {
            var list = JsonSerializer.Deserialize<List<ProviderDefinition>>(
                File.ReadAllText(_path), ProviderDefinitionSerializer.Options) ?? [];
            // 旧存档里这几个预置接入的最长等待仍是 1800 秒，提到 3600
            foreach (var d in list)
            {
                // Only these three IDs are adjusted, and only when their wait is exactly 1800. Any
                // other value, or a missing Poll, is left as it is.
                if (d.Id is "808relay" or "zhimeng" or "zhimeng-flat")
                    if (d.Poll?.MaxWaitSeconds == 1800) d.Poll.MaxWaitSeconds = 3600;
            }
            return list;
        }
        catch (Exception)
        {
            // On any read or parse failure, the unreadable file is copied to "<path>.bak",
            // replacing an earlier backup, and an empty list is returned. A failed copy is
            // ignored.
            var backup = _path + ".bak";
            try { File.Copy(_path, backup, overwrite: true); }
            catch { /* 备份失败不影响主流程 */ }
            return [];
        }
    }

    public void Save(IEnumerable<ProviderDefinition> definitions)
    {
        var array = new JsonArray();
        foreach (var d in definitions)
        {
            // Each definition goes through SerializeWithoutKey, so this file never contains an
            // "apiKey" property.
            var node = JsonNode.Parse(ProviderDefinitionSerializer.SerializeWithoutKey(d));
            if (node is not null) array.Add(node);
        }
        SettingsStore.WriteAtomic(_path, array.ToJsonString(ProviderDefinitionSerializer.Options));
    }

    /// <summary>导出单个定义块；includeApiKey 为 false 时不含任何密钥，可直接发给别人。</summary>
    public static string Export(ProviderDefinition definition, bool includeApiKey)
        => ProviderDefinitionSerializer.Serialize(definition, includeApiKey);

    /// <summary>导入定义块；ID 与现有定义冲突时重新分配新 ID（不覆盖别人的接入）。</summary>
    public static ProviderDefinition Import(string json, IEnumerable<ProviderDefinition> existing)
    {
        var incoming = ProviderDefinitionSerializer.Deserialize(json);
        var taken = existing.Select(d => d.Id)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only a clash triggers a new ID here, because a blank ID was already replaced inside
        // Deserialize.
        if (taken.Contains(incoming.Id))
            incoming.Id = "custom-" + Guid.NewGuid().ToString("N")[..8];
        return incoming;
    }

    /// <summary>把多个定义导出成一个 JSON 数组；默认不含密钥。</summary>
    public static string ExportAll(IEnumerable<ProviderDefinition> definitions, bool includeApiKeys = false)
    {
        var list = definitions.ToList();
        // Without keys, each item is round-tripped through WithoutSecrets, and its null ApiKey is
        // then skipped by the WhenWritingNull option.
        if (!includeApiKeys)
            return JsonSerializer.Serialize(
                list.Select(ProviderDefinitionSerializer.WithoutSecrets).ToList(),
                ProviderDefinitionSerializer.Options);

        var array = new JsonArray();
        foreach (var d in list)
            array.Add(JsonNode.Parse(ProviderDefinitionSerializer.SerializeWithKey(d)));
        return array.ToJsonString(ProviderDefinitionSerializer.Options);
    }

    /// <summary>导入单个定义或定义数组；缺少 ID 或与现有（含本次已导入）冲突时重新分配新 ID。</summary>
    public static List<ProviderDefinition> ImportAll(string json, IEnumerable<ProviderDefinition> existing)
    {
        var imported = new List<ProviderDefinition>();
        if (string.IsNullOrWhiteSpace(json)) return imported;

        var trimmed = json.TrimStart();
        try
        {
            // Leading whitespace is ignored when choosing the form: "  [ {...} ]" is read as a
            // list, and anything else as one definition. Items read through the list path skip
            // Deserialize, so their IDs may still be blank.
            if (trimmed.StartsWith('['))
                imported = JsonSerializer.Deserialize<List<ProviderDefinition>>(json, ProviderDefinitionSerializer.Options) ?? [];
            else
                imported.Add(ProviderDefinitionSerializer.Deserialize(json));
        }
        catch (JsonException)
        {
            // If the array parse throws a JsonException, the text is read again as a single
            // definition. An exception from that second attempt reaches the caller.
            imported.Add(ProviderDefinitionSerializer.Deserialize(json));
        }

        var taken = existing.Select(d => d.Id)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var d in imported)
        {
            // Each accepted ID is added to taken. So if two imported items are both named "a" and
            // no existing definition uses "a", they end up as "a" and a fresh "custom-..." ID.
            if (string.IsNullOrWhiteSpace(d.Id) || taken.Contains(d.Id))
                d.Id = "custom-" + Guid.NewGuid().ToString("N")[..8];
            taken.Add(d.Id);
        }
        return imported;
    }

    /// <summary>检查 JSON 语法；没有错误时返回空串。</summary>
    public static string DescribeJsonErrors(string json)
    {
        try
        {
            // Accepts comments and trailing commas, matching the leniency of Options.
            JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            return string.Empty;
        }
        catch (JsonException ex)
        {
            return "JSON 语法错误：" + ex.Message;
        }
    }
}
