/*
 * Picks the record to show as a garment's cover: the first non-deleted ASSET record flagged
 * is_model_cover whose payload asset_type is MODEL_PHOTO, or else whatever
 * GarmentMaterialPresentation.SelectCover picks from the same records.
 */
using System.Text.Json; namespace AIVideoStudio.Core.Services;
public static class GarmentDisplayCover
{
    public static JsonElement Select(IEnumerable<JsonElement> records)
    {
        // The records are copied into an array once, so the fallback gets the same records even
        // when the input can only be read once.
        var all = records.ToArray();
        var cover = all.FirstOrDefault(r =>
            r.TryGetProperty("is_model_cover", out var c) && c.ValueKind == JsonValueKind.True &&
            !(r.TryGetProperty("deleted", out var d) && d.ToString() is "True" or "true" or "1" or "2") &&
            r.TryGetProperty("kind", out var k) && k.GetString() == "ASSET" &&
            r.TryGetProperty("payload", out var p) &&
            p.TryGetProperty("asset_type", out var t) && t.GetString() == "MODEL_PHOTO");
        // When nothing matches, FirstOrDefault yields a default JsonElement whose ValueKind is
        // Undefined, so the fallback makes the choice.
        return cover.ValueKind == JsonValueKind.Object
            ? cover : GarmentMaterialPresentation.SelectCover(all);
    }
}
