/*
 * Builds per-SKU (garment plus color) views of catalog images held as JsonElement rows, using
 * CatalogProductSelection for field text, payload and category. Prepare copies each selectable
 * record, stamping the product's garment and colors resolved from saved bindings, source chains,
 * parents or model hints. Choices then groups prepared rows into one Sku per color, taking the
 * garment from the group's first row. Visible expands selected SKU keys into stamped copies,
 * SelectCategory toggles those copies in a dictionary keyed by ImageKey, and TrimDetails caps
 * detail images per SKU. Keys join their parts with newlines, and Visible splits on that
 * separator.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>Selection by SKU: one garment plus one color, never a whole product.
/// Saved board color bindings take precedence over an image's own color hints.
/// </summary>
public static class CatalogSkuSelection
{
    /// <summary>
    /// Label for images with no colors; Stamp turns it into an empty color_name, so it is not shown
    /// as a color label.
    /// </summary>
    public const string UnknownColor = "未标注颜色";

    /// <summary>
    /// Example: SkuKey("G1", "Red") is "G1\nRed"; Visible ignores any key that does not split into
    /// exactly two parts, so a newline inside a garment or color breaks the match.
    /// </summary>
    public static string SkuKey(string garment, string color) => garment + "\n" + color;

    /// <summary>
    /// Adds record_id so one image stamped under two SKU colors gives two distinct selection
    /// entries; the color part is read from catalog_sku_color, which Stamp writes.
    /// </summary>
    public static string ImageKey(JsonElement row) =>
        SkuKey(CatalogProductSelection.Text(row, "garment_id"),
               CatalogProductSelection.Text(row, "catalog_sku_color")) + "\n"
        + CatalogProductSelection.Text(row, "record_id");

    /// <summary>
    /// Gives the non-empty, distinct string forms of an array field; a non-object row, a missing
    /// field or a non-array value yields an empty array.
    /// </summary>
    private static string[] Array(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.ToString()).Where(x => x.Length > 0).Distinct().ToArray()
            : System.Array.Empty<string>();

    /// <summary>Colour coverage of an image; an image without colors counts as
    /// the unknown color.</summary>
    public static string[] Colors(JsonElement row) =>
        Array(row, "catalog_colors").Length > 0 ? Array(row, "catalog_colors") : new[] { UnknownColor };

    /// <summary>Ids of top-level, non-deleted product-source images carrying
    /// source colors that are not yet bound.</summary>
    public static IReadOnlyList<string> UnboundProductSourceIds(
        IEnumerable<JsonElement> rows, ISet<string> boundSourceIds) =>
        rows.Where(row =>
                CatalogProductSelection.Text(row, "kind") == "ASSET"
                && CatalogProductSelection.Text(row, "parent_id").Length == 0
                && Array(row, "source_ids").Length == 0
                && CatalogProductSelection.Text(row, "deleted") is not ("1" or "2" or "true" or "True"))
            .Where(row =>
            {
                // Payload checks require a product source that is not a style reference and that
                // carries at least one model-suggested color name; empty or already-bound ids are
                // removed afterwards.
                var p = CatalogProductSelection.Payload(row);
                return CatalogProductSelection.Text(p, "asset_type") == "PRODUCT_SOURCE"
                    && CatalogProductSelection.Text(p, "reference_role") != "STYLE_AESTHETIC"
                    && CatalogProductSelection.Text(p, "source_material_type") is "" or "PRODUCT_SOURCE"
                    && Array(p, "source_color_names").Length > 0;
            })
            .Select(row => CatalogProductSelection.Text(row, "record_id"))
            .Where(id => id.Length > 0 && !boundSourceIds.Contains(id))
            .Distinct().ToArray();

    /// <summary>Any categorised image is selectable; a color image only when it
    /// is a product source shown FRONT or BACK.</summary>
    private static bool IsSelectable(JsonElement row)
    {
        string category = CatalogProductSelection.Category(row);
        // An image with no category is never selectable.
        if (category.Length == 0) return false;
        if (category != "颜色图") return true;
        // Color images must be product sources with an empty or PRODUCT_SOURCE material type and a
        // FRONT or BACK view; any other view excludes them.
        var p = CatalogProductSelection.Payload(row);
        return CatalogProductSelection.Text(p, "asset_type") == "PRODUCT_SOURCE"
            && CatalogProductSelection.Text(p, "source_material_type") is "" or "PRODUCT_SOURCE"
            && CatalogProductSelection.Text(p, "source_view") is "FRONT" or "BACK";
    }

    /// <summary>Stamps each selectable record with the product's garment and its
    /// resolved colors; saved color bindings override the image's own hints.
    /// When style-filtered, only colors carried by the product's boards remain.</summary>
    public static IReadOnlyList<JsonElement> Prepare(
        JsonElement product, IReadOnlyList<JsonElement> records, JsonElement attributes, bool styleFiltered)
    {
        // Records are looked up by record_id while resolving sources and parents; ToDictionary
        // throws on a repeated id.
        var byId = records.ToDictionary(r => CatalogProductSelection.Text(r, "record_id"));
        var bindings = new Dictionary<string, List<string>>();
        bool hasSavedColors = false;
        // The attributes may arrive wrapped in an outer object under "attributes"; one level is
        // unwrapped.
        if (attributes.ValueKind == JsonValueKind.Object && attributes.TryGetProperty("attributes", out var inner))
            attributes = inner;
        if (attributes.ValueKind == JsonValueKind.Object && attributes.TryGetProperty("colors", out var colors)
            && colors.ValueKind == JsonValueKind.Array)
        {
            // Any saved color, even one bound to no image, switches off model hints and color_name
            // fallbacks for every record.
            hasSavedColors = colors.GetArrayLength() > 0;
            foreach (var color in colors.EnumerateArray())
                foreach (var source in Array(color, "source_ids"))
                {
                    // Each image id maps to its distinct bound color names; a color with no name
                    // still creates an empty entry, which ends resolution for that image with no
                    // colors.
                    if (!bindings.TryGetValue(source, out var names))
                        bindings[source] = names = new List<string>();
                    string name = CatalogProductSelection.Text(color, "name");
                    if (name.Length > 0 && !names.Contains(name)) names.Add(name);
                }
        }
        // Board entries are keyed by record id, so a record that is itself a board can take its
        // style_name and fallback color_name.
        var boards = product.TryGetProperty("boards", out var b) && b.ValueKind == JsonValueKind.Array
            ? b.EnumerateArray().ToDictionary(r => CatalogProductSelection.Text(r, "record_id"))
            : new Dictionary<string, JsonElement>();
        // After stamping, when saved colors exist, rows left with no color are dropped unless they
        // are detail images without colors, which belong to the whole style.
        var selectable = records.Where(IsSelectable)
            .Select(r =>
            {
                // JsonElement is read-only, so each record is reparsed into a mutable node and
                // converted back.
                var overridden = System.Text.Json.Nodes.JsonNode.Parse(r.GetRawText())!;
                var own = ResolvedColors(r, byId);
                overridden["garment_id"] = CatalogProductSelection.Text(product, "garment_id");
                overridden["garment_name"] = CatalogProductSelection.Text(product, "name");
                // Resolved colors win; otherwise the list is empty when saved colors exist (so the
                // row is filtered out) or UnknownColor when none do.
                overridden["catalog_colors"] = JsonSerializer.SerializeToNode(own.Length > 0
                    ? own : hasSavedColors ? System.Array.Empty<string>() : new[] { UnknownColor });
                if (boards.TryGetValue(CatalogProductSelection.Text(r, "record_id"), out var sb))
                    overridden["style_name"] = CatalogProductSelection.Text(sb, "style_name");
                return overridden.Deserialize<JsonElement>();
            })
            .Where(r => !hasSavedColors || Array(r, "catalog_colors").Length > 0 || IsStyleLevelDetail(r))
            .ToArray();
        // Without style filtering, every stamped row is returned as is.
        if (!styleFiltered) return selectable;
        // Allowed colors come only from rows that are boards; for example, boards in Red and Blue
        // drop a Green-only row and reduce a Red and Green row to Red.
        var allowed = selectable.Where(r => boards.ContainsKey(CatalogProductSelection.Text(r, "record_id")))
            .SelectMany(Colors).ToHashSet();
        // Images in the 搭配图 category survive only when they are boards themselves; style-level
        // details pass whatever their colors.
        return selectable.Where(r => (IsStyleLevelDetail(r) || Colors(r).Any(allowed.Contains))
                && (CatalogProductSelection.Category(r) != "搭配图"
                    || boards.ContainsKey(CatalogProductSelection.Text(r, "record_id"))))
            .Select(r =>
            {
                // A style-level detail keeps an empty color list after pruning.
                var pruned = System.Text.Json.Nodes.JsonNode.Parse(r.GetRawText())!;
                pruned["catalog_colors"] = JsonSerializer.SerializeToNode(
                    Colors(r).Where(allowed.Contains).ToArray());
                return pruned.Deserialize<JsonElement>();
            })
            .ToArray();

        // Resolution order is saved binding, then colors of known source images, then the parent's
        // colors, then payload hints, then color_name from the payload or board.
        string[] ResolvedColors(JsonElement row, IReadOnlyDictionary<string, JsonElement> source,
            HashSet<string>? visited = null)
        {
            visited ??= new HashSet<string>();
            string sourceId = CatalogProductSelection.Text(row, "record_id");
            // The visited set stops cycles by returning no colors; each branch gets its own copy,
            // so two sources sharing an ancestor do not block each other.
            if (!visited.Add(sourceId)) return System.Array.Empty<string>();
            // An image can be bound to more than one saved color; all of them apply.
            if (bindings.TryGetValue(sourceId, out var bound)) return bound.ToArray();
            // Only sources present among the records count, and their colors are merged; sources A
            // (Red) and B (Red, Navy) give Red, Navy.
            var direct = Array(row, "source_ids").Where(source.ContainsKey)
                .SelectMany(s => ResolvedColors(source[s], source, new(visited))).Distinct().ToArray();
            if (direct.Length > 0) return direct;

            // Without colors from its sources, the image inherits its parent's.
            string parentId = CatalogProductSelection.Text(row, "parent_id");
            if (parentId.Length > 0 && source.TryGetValue(parentId, out var parent)
                && ResolvedColors(parent, source, new(visited)) is { Length: > 0 } inherited)
                return inherited;

            var payload = CatalogProductSelection.Payload(row);
            var modelColors = Array(payload, "source_color_names");
            // Model hints apply only without saved colors; returning here also skips the
            // color_name fallback.
            if (modelColors.Length > 0) return hasSavedColors ? System.Array.Empty<string>() : modelColors;
            string color = CatalogProductSelection.Text(payload, "color_name");
            // The board's color_name is used only when the payload has none.
            if (color.Length == 0 && boards.TryGetValue(sourceId, out var board))
                color = CatalogProductSelection.Text(board, "color_name");
            return color.Length > 0 && !hasSavedColors ? new[] { color } : System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Cover is the chosen representative row and ImageCount counts row-color pairs in the color
    /// group.
    /// </summary>
    public sealed record Sku(string GarmentId, string Color, JsonElement Cover, int ImageCount)
    {
        /// <summary>
        /// Matches the keys Visible expects in selectedSkus.
        /// </summary>
        public string Key => SkuKey(GarmentId, Color);
    }

    /// <summary>A detail image without colors belongs to the whole style rather
    /// than to one SKU.</summary>
    private static bool IsStyleLevelDetail(JsonElement row) =>
        CatalogProductSelection.Category(row) == "细节图"
        && Array(row, "catalog_colors").Length == 0;

    /// <summary>Every color the user can carry here: one entry per color, with
    /// the color's own color image preferred as the cover.</summary>
    public static IReadOnlyList<Sku> Choices(IReadOnlyList<JsonElement> rows) =>
        rows.Where(r => !IsStyleLevelDetail(r)).SelectMany(r => Colors(r).Select(c => (Row: r, Color: c)))
            .GroupBy(x => x.Color)
            .Select(g => new Sku(CatalogProductSelection.Text(g.First().Row, "garment_id"), g.Key,
                g.OrderBy(x => CatalogProductSelection.Category(x.Row) == "颜色图" ? 0 : 1)
                    .ThenBy(x => CatalogProductSelection.Text(
                        CatalogProductSelection.Payload(x.Row), "source_view") == "BACK" ? 1 : 0).First().Row,
                g.Count()))
            .ToArray();

    /// <summary>Every selected pair's images in the given category, each stamped
    /// with its SKU color; a detail image follows every selected SKU of its garment.</summary>
    public static IReadOnlyList<JsonElement> Visible(IEnumerable<JsonElement> rows,
        ISet<string> selectedSkus, string category) =>
        Visible(rows, selectedSkus, category.Length > 0 ? new[] { category } : System.Array.Empty<string>());

    /// <summary>
    /// An empty category collection means every category is shown.
    /// </summary>
    public static IReadOnlyList<JsonElement> Visible(IEnumerable<JsonElement> rows,
        ISet<string> selectedSkus, IReadOnlyCollection<string> categories)
    {
        // Each selected key is split back into garment and color; keys with any other number of
        // parts are skipped.
        var picks = selectedSkus.Select(key => key.Split('\n'))
            .Where(parts => parts.Length == 2)
            .Select(parts => (Garment: parts[0], Color: parts[1])).ToArray();
        var output = new List<JsonElement>();
        foreach (var row in rows)
        {
            var category = CatalogProductSelection.Category(row);
            // Rows that are not selectable are skipped even when their SKU is selected.
            if (!IsSelectable(row) || categories.Count > 0 && !categories.Contains(category)) continue;
            string garment = CatalogProductSelection.Text(row, "garment_id");
            // Detail images are copied once for each selected SKU of their garment, whatever their
            // own colors, labelled with their first color or blank so Stamp falls back to the SKU
            // color.
            if (category == "细节图")
            {
                var colors = Array(row, "catalog_colors");
                string cropColor = colors.Length > 0 ? colors[0] : "";
                foreach (var pick in picks.Where(x => x.Garment == garment))
                    output.Add(Stamp(row, pick.Color, cropColor));
                continue;
            }
            // Other images get one copy per own color that is selected; a Red and Blue row with
            // only "G1\nRed" selected yields one Red copy.
            foreach (string color in Colors(row).Where(c => selectedSkus.Contains(SkuKey(garment, c))))
                output.Add(Stamp(row, color, color));
        }
        return output;
    }

    private static JsonElement Stamp(JsonElement row, string skuColor, string label)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText())!;
        // catalog_sku_color is what ImageKey and TrimDetails group by.
        node["catalog_sku_color"] = skuColor;
        string shown = label.Length > 0 ? label : skuColor;
        // Example: label UnknownColor gives an empty color_name, while label "Red" gives "Red".
        node["color_name"] = shown == UnknownColor ? "" : shown;
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>Adds every visible image to the selection, or removes it.</summary>
    public static void SelectCategory(IDictionary<string, JsonElement> selected,
        IEnumerable<JsonElement> visible, bool select)
    {
        // Entries are keyed by ImageKey, so the same image under two SKU colors is added or
        // removed as two separate entries.
        foreach (var row in visible)
            if (select) selected[ImageKey(row)] = row;
            else selected.Remove(ImageKey(row));
    }

    /// <summary>Keeps every non-detail image and, per SKU, as many detail images
    /// as still fit under the limit, spread evenly across the SKU's details.</summary>
    public static IReadOnlyList<JsonElement> TrimDetails(IReadOnlyList<JsonElement> rows, int limit)
    {
        // A limit below 1 throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        // Indices are kept rather than rows so the final filter preserves the input order.
        var retained = new HashSet<int>();
        foreach (var group in rows.Select((row, index) => (Row: row, Index: index))
                     .GroupBy(x => SkuKey(CatalogProductSelection.Text(x.Row, "garment_id"),
                         CatalogProductSelection.Text(x.Row, "catalog_sku_color"))))
        {
            var details = group.Where(x => CatalogProductSelection.Category(x.Row) == "细节图").ToArray();
            var others = group.Where(x => CatalogProductSelection.Category(x.Row) != "细节图").ToArray();
            foreach (var other in others)
                retained.Add(other.Index);
            // Non-detail images are always kept, even beyond the limit; details fill only the room
            // left, so limit 5 with 2 others and 7 details takes 3.
            int take = Math.Min(details.Length, Math.Max(0, limit - others.Length));
            for (int i = 0; i < take; i++)
                retained.Add(details[take == 1 ? 0 : (int)Math.Round(i * (details.Length - 1d) / (take - 1))].Index);
        }
        return rows.Where((_, index) => retained.Contains(index)).ToArray();
    }
}
