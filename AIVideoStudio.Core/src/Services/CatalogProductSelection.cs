/*
 * Validates selected catalog asset rows with their local file paths and groups them into photo
 * batch units, one per garment and SKU color. Category maps each row's asset type to a display
 * category; deleted, style-reference and duplicate rows get an empty category, which Build
 * rejects. Color takes the row's color or falls back to the payload's. Each unit carries its
 * distinct record ids, uses the first as the primary asset, and puts a look-board photo first.
 */
using System.Text.Json;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Turns selected backend product assets into immutable cloud-generation units.</summary>
public static class CatalogProductSelection
{
    /// <summary>
    /// Unlike CatalogMediaSync.Text, any value kind is returned as text, so a boolean true reads as
    /// "True", which is why the deleted checks include that case.
    /// </summary>
    public static string Text(JsonElement row, string key) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var v) ? v.ToString() : "";
    public static JsonElement Payload(JsonElement row) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty("payload", out var v) ? v : default;
    public static string Category(JsonElement row)
    {
        var p = Payload(row);
        var deleted = Text(row, "deleted");
        if (deleted is "1" or "2" or "true" or "True" || Text(p, "reference_role") == "STYLE_AESTHETIC" || Text(p, "source_duplicate_of").Length > 0)
            return "";
        // Legacy product-material drafts may still have asset_type=OTHER until the backend migration.
        if (Text(p, "asset_type") == "OTHER") return Text(p, "source_material_type") switch
        {
            "COLOR_COLLECTION" => "颜色图",
            "DETAIL_COLLECTION" => "细节图",
            _ => "",
        };
        return Text(p, "asset_type") switch
        {
            "LOOK_BOARD" => "搭配图",
            "MODEL_PHOTO" => "模特图",
            "PRODUCT_SOURCE" => "颜色图",
            "DETAIL" => "细节图",
            _ => "",
        };
    }
    public static string Color(JsonElement row)
    {
        if (Text(row, "color_name").Length > 0) return Text(row, "color_name");
        var p = Payload(row);
        // Without a source_color_names array, falls back to the payload's color_name; otherwise
        // non-empty names are joined, e.g. ["Red","","Blue"] gives "Red / Blue".
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("source_color_names", out var n) || n.ValueKind != JsonValueKind.Array) return Text(p, "color_name");
        return string.Join(" / ", n.EnumerateArray().Select(x => x.ToString()).Where(x => x.Length > 0));
    }

    public static IReadOnlyList<PhotoBatchUnit> Build(IReadOnlyList<JsonElement> rows,
        IReadOnlyList<string> paths, string scope, bool single, int maxReferences)
    {
        // rows and paths are parallel by index, and every row needs a category and a garment id.
        if (rows.Count == 0 || rows.Count != paths.Count || rows.Any(r => Category(r).Length == 0 || Text(r, "garment_id").Length == 0))
            throw new InvalidOperationException("请选择有效商品图片。");
        var groups = rows.Select((r, i) => new { Row = r, Path = paths[i] })
            .GroupBy(x => (Text(x.Row, "garment_id"), Text(x.Row, "catalog_sku_color"))).ToArray();
        if (single && groups.Length != 1) throw new InvalidOperationException("单款只能选择一个商品。");
        if (groups.Length > 1000) throw new InvalidOperationException("超过批量商品上限。");
        return groups.Select(g =>
        {
            // For duplicate record ids the first path is kept, and the reference cap counts
            // distinct records only.
            var selected = g.DistinctBy(x => Text(x.Row, "record_id")).ToArray();
            if (selected.Length > maxReferences)
                throw new InvalidOperationException($"{Text(selected[0].Row, "garment_name")} 最多选择 {maxReferences} 张参考图，请减少选择。");
            var ids = selected.Select(x => Text(x.Row, "record_id")).ToArray();
            var inferredColors = selected.Select(x => Color(x.Row)).Where(x => x.Length > 0).Distinct().ToArray();
            // An explicit SKU color wins, with the unlabeled placeholder meaning no color;
            // otherwise a color is inferred only when all rows agree on one.
            var colorName = g.Key.Item2.Length > 0
                ? (g.Key.Item2 == "未标注颜色" ? "" : g.Key.Item2)
                : (inferredColors.Length == 1 ? inferredColors[0] : "");
            var name = Text(selected[0].Row, "garment_name") + (g.Key.Item2.Length > 0 ? " · " + g.Key.Item2 : "");
            var look = Array.FindIndex(selected, x => Category(x.Row) == "搭配图");
            var hasLook = look >= 0;
            var photoPaths = selected.Select(x => x.Path).ToList();
            // Only the first look board moves to the front; ids keep selection order, so ids[0]
            // may not belong to the first path.
            if (look > 0) { var p = photoPaths[look]; photoPaths.RemoveAt(look); photoPaths.Insert(0, p); }
            return new PhotoBatchUnit(name, photoPaths.ToArray(), new CatalogGenerationSource(g.Key.Item1, ids[0], colorName, scope) { AssetIds = ids }, hasLook);
        }).ToArray();
    }
}
