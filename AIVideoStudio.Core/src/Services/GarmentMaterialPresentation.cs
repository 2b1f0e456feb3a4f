/*
 * Classifies garment material records held as JSON and derives what a material view shows for
 * them: color names, display types with a sort rank and caption, whether an asset is a generation
 * or primary reference, and which record is the cover. DisplayType combines a stored material kind
 * with Type and View, and both of those scan a report's "materials" array for the entry whose
 * source_id matches. Order and Label then map the resulting type string to a rank and a caption.
 * AvailableColors and ColorCovers read the same "colors" array of a garment attributes object.
 * ColorCovers takes a view callback, so the caller decides how each source id's view is resolved.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class GarmentMaterialPresentation
{
    /// <summary>
    /// Names from attribute "colors" entries that have a "name" come first, then every string in
    /// each record's payload "source_color_names". Empty and null names are dropped, and duplicates
    /// keep their first position under case-sensitive comparison. Example: colors [Red, Blue] and
    /// record names [Blue, Green] give [Red, Blue, Green].
    /// </summary>
    public static string[] AvailableColors(
        JsonElement? attributes, IEnumerable<JsonElement> records)
    {
        List<string> names = [];
        if (attributes is { } garment
            && garment.ValueKind == JsonValueKind.Object
            && garment.TryGetProperty("colors", out var colors)
            && colors.ValueKind == JsonValueKind.Array)
        {
            foreach (var color in colors.EnumerateArray()
                         .Where(color => color.TryGetProperty("name", out _)))
            {
                names.Add(color.GetProperty("name").GetString() ?? "");
            }
        }
        foreach (var record in records)
        {
            // Each record must be a JSON object, because TryGetProperty throws on any other value
            // kind.
            if (record.TryGetProperty("payload", out var payload)
                && payload.TryGetProperty("source_color_names", out var values)
                && values.ValueKind == JsonValueKind.Array)
            {
                names.AddRange(values.EnumerateArray()
                    .Select(value => value.GetString() ?? ""));
            }
        }
        return names.Where(name => name.Length > 0).Distinct().ToArray();
    }
    /// <summary>
    /// An empty duplicateOf marks an original asset, and any non-empty value excludes it.
    /// Collection and pending-review kinds and multi-view images are excluded even when the asset
    /// type qualifies.
    /// </summary>
    public static bool IsGenerationReference(
        string assetType, string role, string materialKind, string view,
        string duplicateOf) =>
        assetType is "PRODUCT_SOURCE" or "WEAR_REFERENCE" or "DETAIL"
        && role != "STYLE_AESTHETIC" && duplicateOf.Length == 0
        && materialKind is not ("COLOR_COLLECTION" or "DETAIL_COLLECTION" or "PENDING_REVIEW")
        && view != "MULTI";
    /// <summary>
    /// The pattern binds as assetType is ("PRODUCT_SOURCE" or "WEAR_REFERENCE"), so DETAIL assets
    /// and back views drop out. Example: a WEAR_REFERENCE with view UNKNOWN is primary, while a
    /// DETAIL with view FRONT is not.
    /// </summary>
    public static bool IsPrimaryReference(
        string assetType, string role, string materialKind, string view,
        string duplicateOf) =>
        IsGenerationReference(assetType, role, materialKind, view, duplicateOf)
        && assetType is "PRODUCT_SOURCE" or "WEAR_REFERENCE" && view != "BACK";

    /// A collection/component classification is independent of the base asset
    /// kind.
    public static string DisplayType(
        string assetType, string sourceId, string explicitView,
        string materialKind, JsonElement? report)
    {
        // Collection and pending-review kinds are returned unchanged, before any report lookup.
        if (materialKind is "COLOR_COLLECTION" or "DETAIL_COLLECTION" or "PENDING_REVIEW")
            return materialKind;
        if (materialKind == "WORN")
            return "WEAR_REFERENCE";
        // With a non-empty material kind no report is passed, so Type returns that kind as given;
        // only an empty kind lets the report reclassify the asset type.
        var displayType = Type(materialKind.Length > 0 ? materialKind : assetType, sourceId,
            materialKind.Length > 0 ? null : report);
        // Product sources are split by view. Example: empty kind, report types [FLAT] and an empty
        // explicit view give PRODUCT_SOURCE, then View finds no FRONT or BACK and returns UNKNOWN,
        // so the result is PRODUCT_UNKNOWN.
        return displayType == "PRODUCT_SOURCE"
            ? "PRODUCT_" + View(explicitView, sourceId, report)
            : displayType;
    }
    public static JsonElement[] BoundToColor(
        IEnumerable<JsonElement> records, IReadOnlyCollection<string>? colorSourceIds)
    {
        var source = records.ToArray();
        // A null or empty id set means no color filter, and every record is returned.
        if (colorSourceIds is null || colorSourceIds.Count <= 0)
            return source;
        // Kept records must be objects whose string record_id is in the set, matched ordinally.
        var ids = colorSourceIds.ToHashSet(StringComparer.Ordinal);
        return source.Where(record =>
            record.ValueKind == JsonValueKind.Object
            && record.TryGetProperty("record_id", out var id)
            && id.GetString() is { Length: > 0 } value && ids.Contains(value))
            .ToArray();
    }
    /// <summary>
    /// Candidates are top-level, non-deleted assets whose payload is a non-duplicate, non-style
    /// product source with a non-back, non-multi view. The stable sort then prefers an explicit
    /// cover flag, then a FRONT view, then a verified front color. Field renders JSON booleans as
    /// "True", which is why both spellings are tested. With no candidate, the result is the default
    /// element, whose ValueKind is Undefined.
    /// </summary>
    public static JsonElement SelectCover(IEnumerable<JsonElement> records) =>
        records.Where(r => Field(r, "kind") == "ASSET"
                           && Field(r, "deleted") is not "1" and not "2" and not "True" and not "true"
                           && Field(r, "parent_id").Length == 0)
            .Where(r => r.TryGetProperty("payload", out var p)
                        && Field(p, "asset_type") == "PRODUCT_SOURCE"
                        && Field(p, "reference_role") != "STYLE_AESTHETIC"
                        && Field(p, "source_duplicate_of").Length == 0
                        && Field(p, "source_material_type") is "" or "PRODUCT_SOURCE"
                        && Field(p, "source_view") is not "BACK" and not "MULTI")
            .ToArray()
            .OrderBy(r => Field(r, "is_product_cover") is "True" or "true" ? 0 : 1)
            .ThenBy(r => Field(r.GetProperty("payload"), "source_view") == "FRONT" ? 0 : 1)
            .ThenBy(r => r.GetProperty("payload").TryGetProperty("source_view_review", out var review)
                         && Field(review, "verified_color_front") is "True" or "true" ? 0 : 1)
            .FirstOrDefault();
    public static string View(
        string explicitView, string sourceId, JsonElement? report)
    {
        // A recognised explicit view wins, while an empty or other value falls through to the
        // report.
        if (explicitView is "FRONT" or "BACK" or "MULTI" or "UNKNOWN") return explicitView;
        if (report is { } value && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("materials", out var materials)
            && materials.ValueKind == JsonValueKind.Array)
        {
            // Every matching entry is checked in turn, and BACK beats FRONT within one entry. An
            // entry with neither tag does not stop the search, unlike in Type.
            foreach (var material in materials.EnumerateArray())
            {
                if (material.TryGetProperty("source_id", out var id)
                    && id.GetString() == sourceId
                    && material.TryGetProperty("types", out var types) && types.ValueKind == JsonValueKind.Array)
                {
                    var set = types.EnumerateArray().Select(t => t.GetString()).ToHashSet();
                    if (set.Contains("BACK")) return "BACK";
                    if (set.Contains("FRONT")) return "FRONT";
                }
            }
        }
        return "UNKNOWN";
    }
    /// Canonical single choice per verified front specification. Replica
    /// colors remain on their specification rows but cannot become covers.
    public static string[] ColorCovers(JsonElement? attributes,
        IEnumerable<string> available, Func<string, string> view)
    {
        // The available names are kept in a hash set so each membership test inside the per-color
        // scan is constant time.
        var live = available.ToHashSet();
        if (attributes is not { } garment || garment.ValueKind != JsonValueKind.Object
            || !garment.TryGetProperty("colors", out var colors) || colors.ValueKind != JsonValueKind.Array)
            return [];
        // Each color with a source_ids array contributes its first id that is available and viewed
        // as FRONT, or nothing. Distinct removes an id shared by two colors. Example: ids [x, y]
        // where only y is FRONT and available give y.
        return colors.EnumerateArray()
            .Where(c => c.TryGetProperty("source_ids", out var ids)
                        && ids.ValueKind == JsonValueKind.Array)
            .Select(c => c.GetProperty("source_ids").EnumerateArray()
                .Select(s => s.GetString() ?? "")
                .FirstOrDefault(id => live.Contains(id) && view(id) == "FRONT"))
            .Where(id => id != null).Distinct().ToArray()!;
    }
    /// <summary>
    /// Unlike IsGenerationReference, duplicates, collections and views are not checked here; only
    /// the style role and the asset type matter.
    /// </summary>
    public static bool IsProductMaterial(string assetType, string referenceRole) =>
        referenceRole != "STYLE_AESTHETIC"
        && assetType is "PRODUCT_SOURCE" or "WEAR_REFERENCE" or "SIZE_CHART"
            or "COMPOSITION_LABEL" or "DETAIL" or "OTHER";
    public static string Type(string assetType, string sourceId,
        JsonElement? report)
    {
        if (report is { } value && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("materials", out var materials)
            && materials.ValueKind == JsonValueKind.Array)
        {
            foreach (var material in materials.EnumerateArray())
            {
                // Only the first entry whose source_id matches decides; if it lacks a types array,
                // the loop breaks and the given asset type is returned.
                if (!material.TryGetProperty("source_id", out var id) || id.GetString() != sourceId)
                    continue;
                if (!material.TryGetProperty("types", out var types)
                    || types.ValueKind != JsonValueKind.Array) break;
                var set = types.EnumerateArray().Select(t => t.GetString()).ToHashSet();
                // The checks run in priority order. FLAT together with BACK outranks DETAIL, but
                // FLAT or BACK alone does not. Example: {DETAIL, FLAT} gives DETAIL, {DETAIL,
                // FLAT, BACK} gives PRODUCT_SOURCE, and {WORN, MIXED} gives OTHER.
                if (set.Contains("MIXED")) return "OTHER";
                if (set.Contains("WORN")) return "WEAR_REFERENCE";
                if (set.Contains("SIZE_CHART")) return "SIZE_CHART";
                if (set.Contains("COMPOSITION_LABEL")) return "COMPOSITION_LABEL";
                if (set.Contains("FLAT") && set.Contains("BACK")) return "PRODUCT_SOURCE";
                if (set.Contains("DETAIL")) return "DETAIL";
                if (set.Contains("FLAT") || set.Contains("BACK")) return "PRODUCT_SOURCE";
                return "OTHER";
            }
        }
        return assetType;
    }
    /// <summary>
    /// Every product view variant shares rank 0. Pending-review and unknown types fall to 7, so
    /// sorting by this rank puts product images first.
    /// </summary>
    public static int Order(string type) => type switch
    {
        "PRODUCT_SOURCE" or "PRODUCT_FRONT" or "PRODUCT_MULTI" or "PRODUCT_BACK" or "PRODUCT_UNKNOWN" => 0,
        "WEAR_REFERENCE" => 1,
        "DETAIL" => 2, "SIZE_CHART" => 3, "COMPOSITION_LABEL" => 4,
        "COLOR_COLLECTION" => 5, "DETAIL_COLLECTION" => 6, _ => 7
    };
    /// <summary>
    /// Any type without its own caption gets the final fallback caption.
    /// </summary>
    public static string Label(string type) => type switch
    {
        "PRODUCT_FRONT" => "颜色图 · 正面",
        "PRODUCT_BACK" => "颜色图 · 背面",
        "PRODUCT_MULTI" => "多色合集图",
        "PRODUCT_UNKNOWN" => "颜色图 · 方向待确认",
        "PRODUCT_SOURCE" => "商品 / 颜色图",
        "WEAR_REFERENCE" => "上身图",
        "DETAIL" => "细节图",
        "COLOR_COLLECTION" => "颜色合集图",
        "DETAIL_COLLECTION" => "细节合集图",
        "PENDING_REVIEW" => "待整理资料",
        "SIZE_CHART" => "尺码表",
        "COMPOSITION_LABEL" => "成分图",
        _ => "未归类"
    };
    /// Raw ordinal text identity: tags such as "001" and "1.0" are not
    /// the same catalog value merely because JSON number parsing collides.
    internal static string Field(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object
        && value.TryGetProperty(key, out var child) ? child.ToString() : "";
}
