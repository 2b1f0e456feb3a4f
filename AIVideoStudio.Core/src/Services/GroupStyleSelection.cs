using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>One product-colour row of a group-style batch preview or record.</summary>
public static class GroupStyleSelection
{
    /// <summary>The row's selection id, or its garment id when it has none.</summary>
    public static string Id(JsonElement row) =>
        Text(row, "selection_id") is { Length: > 0 } selection ? selection : Text(row, "garment_id");

    public static string Color(JsonElement row) => Text(row, "color");

    /// <summary>
    /// The cover asset of a row: the first of its source_ids (in their order) found among the
    /// garment's asset records; a row without a colour and without sources takes the first asset.
    /// Returns default when none matches.
    /// </summary>
    public static JsonElement SelectCover(JsonElement row, IReadOnlyList<JsonElement> assets)
    {
        if (row.ValueKind == JsonValueKind.Object && row.TryGetProperty("source_ids", out var sources)
            && sources.ValueKind == JsonValueKind.Array && sources.GetArrayLength() > 0)
        {
            foreach (var source in sources.EnumerateArray())
            {
                if (source.ValueKind != JsonValueKind.String) continue;
                var id = source.GetString();
                var match = assets.FirstOrDefault(asset => Text(asset, "record_id") == id);
                if (match.ValueKind == JsonValueKind.Object) return match;
            }
            return default;
        }
        return Color(row).Length == 0 && assets.Count > 0 ? assets[0] : default;
    }

    private static string Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? "" : "";
}
