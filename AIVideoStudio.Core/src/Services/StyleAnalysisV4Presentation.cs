/*
 * Turns a JSON style-analysis document into readable Chinese text sections for display. Sections
 * reads the known top-level groups and builds one StyleAnalysisSection per group that yields
 * content: style signatures by importance, silhouette, photography, per-photo recipes, branches
 * and visual evidence. Small helpers read properties without throwing on missing or wrongly typed
 * values. Value renders any JSON recursively, and Label maps known keys and enum strings to
 * display labels. Source turns photo IDs into 1-based positions in the supplied photo list, and
 * Trait rewrites one trait line to cite photos from its matching detail_evidence entry.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class StyleAnalysisV4Presentation
{
    /// <summary>
    /// Each id becomes its 1-based position in photos followed by the id; for example, an id
    /// matching photos[2] renders as 图3 with the id in brackets. Ids not in the list get a
    /// not-found label, and an empty id sequence yields an empty string.
    /// </summary>
    public static string Source(
        IReadOnlyList<StyleLibraryPhoto> photos,
        IEnumerable<string> ids)
        => string.Join("、", ids.Select(id =>
        {
            // FindIndex returns the first match, so duplicate PhotoIds resolve to the earliest
            // photo.
            int index = photos.ToList().FindIndex(photo => photo.PhotoId == id);
            return index < 0 ? $"未找到原照片（{id}）" : $"图{index + 1}（{id}）";
        }));

    /// <summary>
    /// Returns an empty sequence instead of throwing when the value is not an object, the key is
    /// absent or the property is not an array, so callers can chain without checks.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(key, out JsonElement array) &&
        array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// A missing property gives the unknown label. A present one goes through Value, so null also
    /// reads as unknown and strings are relabeled.
    /// </summary>
    private static string Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out JsonElement text)
            ? Value(text)
            : "未知";

    /// <summary>
    /// Only string values are returned, and they are returned raw without Label; any other kind
    /// gives an empty string. Sections relies on this raw form when comparing importance to
    /// SIGNATURE and the other codes.
    /// </summary>
    private static string Id(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(key, out JsonElement id) &&
        id.ValueKind == JsonValueKind.String
            ? id.GetString() ?? ""
            : "";

    /// <summary>
    /// Non-string entries in evidence_photo_ids are dropped before the ids reach Source.
    /// </summary>
    private static string Evidence(
        JsonElement value,
        IReadOnlyList<StyleLibraryPhoto> photos) =>
        Source(
            photos,
            Array(value, "evidence_photo_ids")
                .Where(id => id.ValueKind == JsonValueKind.String)
                .Select(id => id.GetString()!));

    /// <summary>
    /// Objects become label：value pairs joined by full-width semicolons, and arrays are joined by
    /// enumeration commas, recursing at each level. Strings pass through Label, so "top" shows as
    /// the top-garment label. Numbers and booleans keep their raw JSON text.
    /// </summary>
    public static string Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => "未知",
        JsonValueKind.Object => string.Join("；", value.EnumerateObject()
            .Select(field => Label(field.Name) + "：" + Value(field.Value))),
        JsonValueKind.Array => string.Join("、", value.EnumerateArray().Select(Value)),
        JsonValueKind.String => Label(value.GetString() ?? "unknown"),
        _ => value.ToString()
    };

    /// <summary>
    /// Keys and values with no mapping are returned unchanged.
    /// </summary>
    private static string Label(string key) => key switch
    {
        "unknown" => "未知",
        "SIGNATURE" => "核心特征",
        "PREFERRED" => "偏好",
        "OPTIONAL" => "可选",
        "OUTLIER" => "例外",
        "top" => "上装",
        "bottom" => "下装",
        "dress" => "连衣裙",
        "set" => "套装",
        "shoes" => "鞋履",
        "bag" => "包袋",
        "accessory" => "配饰",
        "supplementary_top" => "可补充上装",
        "supplementary_bottom" => "可补充下装",
        "supplementary_dress" => "可补充连衣裙",
        "supplementary_set" => "可补充套装",
        "supplementary_shoes" => "可补充鞋履",
        "supplementary_bag" => "可补充包袋",
        "supplementary_accessory" => "可补充配饰",
        "photography" => "摄影",
        "presentation" => "平面呈现",
        "full_body" => "全身",
        "three_quarter" => "四分之三身",
        "half_body" => "半身",
        "close_up" => "近景",
        "detail" => "细节",
        "flat_lay" => "平铺",
        "collage" => "拼贴",
        "volume_level" => "相对体积1–5",
        "leg_shape" => "裤腿轮廓",
        "hip_volume" => "臀部体积",
        "thigh_volume" => "大腿体积",
        "knee_taper" => "膝部收窄",
        "hem_volume" => "下摆体积",
        "length" => "长度",
        "stacking" => "堆积",
        "fabric_drape" => "垂坠",
        "shoulder_shape" => "肩型",
        "top_length" => "上装长度",
        "waistline" => "腰线",
        "layering_volume" => "层次体积",
        "scene_type" => "场景",
        "shot_type" => "景别",
        "height" => "机位高度",
        "angle" => "机位角度",
        "perspective" => "透视",
        "subject_scale" => "主体占比",
        "framing" => "取景",
        "key_direction" => "主光方向",
        "softness" => "光线柔硬",
        "shadows" => "阴影",
        "contrast" => "反差",
        "temperature" => "色温",
        "saturation" => "饱和度",
        "skin_texture" => "皮肤质感",
        "grain" => "颗粒",
        "sharpening" => "锐度",
        "postprocess" => "后期特征",
        "body_orientation" => "身体朝向",
        "weight_distribution" => "重心",
        "arm_position" => "手臂",
        "head_direction" => "头部朝向",
        "depth" => "空间层次",
        "complexity" => "复杂度",
        "camera" => "机位与构图",
        "pose" => "姿态",
        "lighting" => "灯光",
        "color" => "色彩与质感",
        "background" => "背景",
        "visible" => "可见",
        "partially_visible" => "部分可见",
        "not_visible" => "不可见",
        _ => key
    };

    public static IReadOnlyList<StyleAnalysisSection> Sections(
        JsonElement analysis,
        IReadOnlyList<StyleLibraryPhoto> photos)
    {
        if (!StyleAnalysisV4Projection.Applies(analysis))
            return System.Array.Empty<StyleAnalysisSection>();
        var sections = new List<StyleAnalysisSection>();
        // This array fixes the section order. Features whose importance is missing or outside
        // these four never appear.
        foreach (string importance in new[] { "SIGNATURE", "PREFERRED", "OPTIONAL", "OUTLIER" })
        {
            // Each row holds the description, the applies_to value and the feature ID, then the
            // evidence sources. A difference-source line is appended only when
            // conflicting_photo_ids is non-empty.
            string[] rows = Array(analysis, "style_signatures")
                .Where(feature => Id(feature, "importance") == importance)
                .Select(feature => $"{Text(feature, "description")}\n适用：{Text(feature, "applies_to")} · 特征ID：{Id(feature, "feature_id")}\n来源：{Evidence(feature, photos)}{(Array(feature, "conflicting_photo_ids").Any() ? "\n差异来源：" + Source(photos, Array(feature, "conflicting_photo_ids").Select(id => id.GetString()!)) : "")}")
                .ToArray();
            // Importance levels with no features produce no section.
            if (rows.Length != 0)
                sections.Add(new StyleAnalysisSection(Label(importance), rows));
        }
        // Unlike the array-based groups, this section is added whenever the property exists, even
        // if it yields no rows.
        if (analysis.TryGetProperty("silhouette_dna", out JsonElement dna))
        {
            var rows = new List<string>();
            foreach (JsonElement garment in Array(dna, "garments"))
            {
                string silhouette = garment.TryGetProperty("silhouette", out JsonElement shape) ? Value(shape) : "未知";
                rows.Add($"{Text(garment, "garment_role")} · {Text(garment, "category")} · {Text(garment, "importance")}\n{silhouette}\n可见性：{Text(garment, "visibility")} · 模型自评置信度：{Text(garment, "confidence")}\n来源：{Evidence(garment, photos)}");
            }
            foreach (JsonElement proportion in Array(dna, "proportions"))
                rows.Add($"体积与比例关系：{Text(proportion, "description")}\n适用：{Text(proportion, "applies_to")}\n来源：{Evidence(proportion, photos)}");
            sections.Add(new StyleAnalysisSection("廓形与比例 · 相对观察", rows));
        }
        if (analysis.TryGetProperty("photography_dna", out JsonElement photography))
        {
            var rows = new List<string>();
            // The tuple order groups the rows: all environment items first, then shot
            // distribution, and so on. evidence_photo_ids is excluded from the field list because
            // it is rendered separately as the source line.
            foreach ((string property, string label) in new[] { ("environment", "环境"), ("shot_distribution", "景别分布"), ("camera", "机位与构图"), ("lighting", "灯光"), ("color", "色彩与质感") })
                foreach (JsonElement item in Array(photography, property))
                    rows.Add(label + "：" + string.Join("；", item.EnumerateObject().Where(field => field.Name != "evidence_photo_ids").Select(field => Label(field.Name) + "：" + Value(field.Value))) + "\n来源：" + Evidence(item, photos));
            // Added whenever photography_dna exists, even with no rows.
            sections.Add(new StyleAnalysisSection("整组摄影观察 · 各来源分别适用", rows));
        }
        var photosRows = new List<string>();
        foreach (JsonElement photo in Array(analysis, "photo_dna"))
        {
            string recipe = photo.TryGetProperty("shot_recipe", out JsonElement value) ? Value(value) : "拍摄配方未知";
            // The photo's own id is wrapped in a one-element array so it is labeled the same way
            // as other sources.
            photosRows.Add(Source(photos, new[] { Id(photo, "photo_id") }) + "\n" + recipe);
        }
        if (photosRows.Count > 0)
            sections.Add(new StyleAnalysisSection("逐图拍摄配方", photosRows));
        // signature_ids is read through Text, so an array of ids renders as a comma-joined list.
        string[] branches = Array(analysis, "branches").Select(branch => Text(branch, "name") + " · " + Id(branch, "branch_id") + "\n来源：" + Source(photos, Array(branch, "photo_ids").Select(id => id.GetString()!)) + "\n特征ID：" + Text(branch, "signature_ids")).ToArray();
        if (branches.Length != 0)
            sections.Add(new StyleAnalysisSection("风格分支", branches));
        string[] evidence = Array(analysis, "visual_evidence").Select(item => $"{Id(item, "evidence_id")} → {Id(item, "feature_id")} · {Source(photos, new[] { Id(item, "photo_id") })}\n{Text(item, "visibility")} · 模型自评置信度：{Text(item, "confidence")} · 区域：{Text(item, "region")}").ToArray();
        if (evidence.Length != 0)
            sections.Add(new StyleAnalysisSection("视觉来源证据", evidence));
        return sections;
    }

    public static string Trait(
        JsonElement analysis,
        string trait,
        IReadOnlyList<StyleLibraryPhoto> photos)
    {
        // When the analysis does not apply, the trait passes through unchanged.
        if (!StyleAnalysisV4Projection.Applies(analysis))
            return trait;
        // The match is an ordinal prefix of the form section｜dimension：, and the first matching
        // entry wins. For example, section A with dimension B matches the trait A｜B：wide legs.
        JsonElement detail = Array(analysis, "detail_evidence").FirstOrDefault(item =>
            trait.StartsWith(Id(item, "section") + "｜" + Id(item, "dimension") + "：", StringComparison.Ordinal));
        // When nothing matches, FirstOrDefault yields a default JsonElement whose kind is
        // Undefined, so the trait gets an unverified-sources prefix.
        if (detail.ValueKind != JsonValueKind.Object)
            return "来源图号未核对 · " + trait;
        // If the trait already carries an evidence block, the text after the closing bracket and
        // colon is kept. Otherwise the text after the first full-width colon is kept, a colon the
        // prefix match guarantees. A｜B：证据（图1）：wide legs and A｜B：wide legs both give the semantic
        // text wide legs.
        int evidenceStart = trait.IndexOf("：证据（图", StringComparison.Ordinal);
        int evidenceEnd = evidenceStart < 0 ? -1 : trait.IndexOf("）：", evidenceStart, StringComparison.Ordinal);
        string semantic = evidenceEnd < 0
            ? trait[(trait.IndexOf('：') + 1)..]
            : trait[(evidenceEnd + 2)..];
        // The line is rebuilt with sources taken from the detail entry's own evidence_photo_ids,
        // replacing whatever evidence the trait carried before.
        return Id(detail, "section") + "｜" + Id(detail, "dimension") + "：来源（" + Evidence(detail, photos) + "）：" + semantic;
    }
}
