/*
 * Turns a style's JSON analysis into a display-ready overview record. Build reads the JSON through
 * the helpers Items, Child and Raw, which return empty or default results instead of throwing when
 * a key is missing or has the wrong kind, so partial analyses still produce an overview. Style
 * signatures and string traits feed the core, coordination and photography note lists. Silhouette,
 * proportion and per-photo shot-recipe sections are filled only when the analysis is judged to be
 * v4. Enum-like values pass through Observed to become Chinese display labels, and long texts are
 * shortened with Excerpt.
 */
namespace AIVideoStudio.Core.Services;

using System.Text;
using System.Text.Json;

/// <summary>
/// Highlights are the first three entries of Core after sorting by label rank, and Coordination and
/// Photography are capped at three notes each.
/// </summary>
public sealed record StyleAnalysisOverview(
    bool IsV4,
    string Summary,
    IReadOnlyList<StyleOverviewNote> Highlights,
    IReadOnlyList<StyleOverviewNote> Core,
    IReadOnlyList<StyleOverviewSilhouette> Silhouettes,
    IReadOnlyList<StyleOverviewNote> Proportions,
    IReadOnlyList<StyleOverviewNote> Coordination,
    IReadOnlyList<StyleOverviewNote> Photography,
    IReadOnlyList<StyleOverviewRecipe> Recipes)
{
    /// <summary>
    /// Yields nothing unless node is an object whose key holds an array, so callers can chain
    /// lookups on missing data without checks.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement node, string key) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : [];

    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, when the key is absent; later
    /// Items, Raw or Child calls on it then fall through to their empty results.
    /// </summary>
    private static JsonElement Child(JsonElement node, string key) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) ? value : default;

    private static string Raw(JsonElement node, string key) =>
        Child(node, key).ValueKind == JsonValueKind.String ? Child(node, key).GetString() ?? "" : "";

    /// <summary>
    /// Only string entries of evidence_photo_ids are kept; numbers or objects in that array are
    /// dropped silently.
    /// </summary>
    private static IReadOnlyList<string> Sources(JsonElement node) =>
        Items(node, "evidence_photo_ids")
            .Where(id => id.ValueKind == JsonValueKind.String)
            .Select(id => id.GetString()!)
            .ToArray();

    /// <summary>
    /// Flattens line breaks and trims the text, then cuts it so the result never exceeds limit
    /// characters including the ellipsis. For example, "abcdefg" with a limit of 5 becomes "abcd…".
    /// A null input yields "".
    /// </summary>
    public static string Excerpt(string? text, int limit = 56)
    {
        var collapsed = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return collapsed.Length <= limit ? collapsed : collapsed[..Math.Max(1, limit - 1)] + "…";
    }

    /// <summary>
    /// Blank values, "unknown" and "null" all map to the not-observed label; any unmapped value is
    /// returned unchanged so new codes still show up.
    /// </summary>
    public static string Observed(string? value) =>
        string.IsNullOrWhiteSpace(value) || value is "unknown" or "null" ? "未观察" : value switch
        {
            "top" => "上装",
            "bottom" => "下装",
            "dress" => "连衣裙",
            "set" => "套装",
            "shoes" => "鞋履",
            "bag" => "包袋",
            "accessory" => "配饰",
            "full_body" => "全身",
            "three_quarter" => "四分之三身",
            "half_body" => "半身",
            "close_up" => "近景",
            "detail" => "细节",
            "flat_lay" => "平铺",
            "collage" => "拼贴",
            "standing" => "站姿",
            "sitting" => "坐姿",
            "walking" => "行走",
            "camera_left" => "画面左侧主光",
            "slightly_low" => "略低机位",
            "eye_level" => "平视",
            "slightly_cool" => "略冷",
            "muted" => "低饱和",
            "urban" => "城市环境",
            "studio" => "影棚",
            "indoor" => "室内",
            "outdoor" => "室外",
            "shoe_covering" => "盖鞋长度",
            "visible" => "可见堆积",
            "none" => "无明显堆积",
            "extreme_wide_straight" => "超宽直筒",
            "relaxed_straight" => "宽松直筒",
            _ => value,
        };

    private static string Field(JsonElement node, string key) => Observed(Raw(node, key));

    /// <summary>
    /// A three_quarter orientation gets a side-body wording here rather than the generic
    /// three-quarter body label that Observed gives to shot types.
    /// </summary>
    private static string Pose(JsonElement pose) =>
        Raw(pose, "body_orientation") == "three_quarter" ? "四分之三侧身" : Field(pose, "body_orientation");

    /// <summary>
    /// Pulls the rule part out of a trait string. The "规律：" and "复用：" markers win and are cut at
    /// the first "；". Otherwise the text after the first full-width colon is used, then the text
    /// after "｜", and then the whole trait. For example, "A｜B：C" gives "C".
    /// </summary>
    private static string TraitRule(string trait)
    {
        foreach (var label in new[] { "规律：", "复用：" })
        {
            var index = trait.IndexOf(label, StringComparison.Ordinal);
            if (index >= 0)
            {
                return trait[(index + label.Length)..].Split('；')[0].Trim();
            }
        }

        var columnIndex = trait.IndexOf('：');
        if (columnIndex >= 0)
        {
            return trait[(columnIndex + 1)..];
        }

        var separatorIndex = trait.IndexOf('｜');
        return separatorIndex >= 0 ? trait[(separatorIndex + 1)..] : trait;
    }

    public static StyleAnalysisOverview Build(StyleLibraryStyle style)
    {
        // Whether the analysis counts as v4 decides the labels of trait notes and whether the
        // v4-only sections further down are filled.
        var root = style.Analysis;
        var v4 = StyleAnalysisV4Projection.Applies(root);
        var core = new List<StyleOverviewNote>();
        var coordination = new List<StyleOverviewNote>();
        var composition = new List<StyleOverviewNote>();
        var silhouettes = new List<StyleOverviewSilhouette>();
        var proportions = new List<StyleOverviewNote>();
        var recipes = new List<StyleOverviewRecipe>();
        var summary = Raw(root, "summary");

        foreach (var signature in Items(root, "style_signatures"))
        {
            var importance = Raw(signature, "importance");
            var category = Raw(signature, "category");
            var description = Raw(signature, "description");
            var label = importance switch
            {
                "SIGNATURE" => "核心",
                "PREFERRED" => "常用",
                "OPTIONAL" => "可选",
                "OUTLIER" => "例外",
                _ => "观察",
            };
            var note = new StyleOverviewNote(label, Excerpt(description), description, Sources(signature));
            core.Add(note);
            // A signature can land in both core and coordination, since the same note object is
            // shared between the lists.
            if (category is "color" or "layering" or "accessory" or "outfit")
            {
                coordination.Add(note);
            }

            if (category == "photography")
            {
                composition.Add(note);
            }
        }

        // Only string traits are processed; entries of any other kind are skipped.
        foreach (var entry in Items(root, "traits"))
        {
            string trait;
            string section;
            if (entry.ValueKind == JsonValueKind.String)
            {
                trait = entry.GetString() ?? "";
                section = trait.Split('｜')[0];
                // Matches evidence whose "section｜dimension：" prefix starts the trait. When none
                // matches, FirstOrDefault gives a default element, and Sources then returns an
                // empty list.
                var sources = Sources(Items(root, "detail_evidence")
                    .FirstOrDefault(item => trait.StartsWith(Raw(item, "section") + "｜" + Raw(item, "dimension") + "：", StringComparison.Ordinal)));
                var traitNote = new StyleOverviewNote(v4 ? "观察" : "历史", Excerpt(TraitRule(trait)), trait, sources);
                // In v4, a trait reaches core only when there are no signatures, as a single
                // fallback note.
                if (v4 && core.Count == 0)
                {
                    core.Add(traitNote);
                }

                // Outside v4, the first trait of each section becomes a core note labelled with
                // that section name.
                if (!v4 && !core.Any(existing => existing.Label == section))
                {
                    core.Add(traitNote with { Label = section });
                }

                if (coordination.Count < 3 && (trait.Contains("配色关系", StringComparison.Ordinal) ||
                    trait.Contains("叠穿层次", StringComparison.Ordinal) || trait.Contains("鞋包配饰", StringComparison.Ordinal)))
                {
                    coordination.Add(traitNote);
                }

                if (v4 is false && section is "拍摄风格" or "背景风格" && composition.Count < 3)
                {
                    composition.Add(traitNote);
                }
            }
        }

        if (v4)
        {
            foreach (var item in Items(Child(root, "silhouette_dna"), "proportions"))
            {
                var description = Raw(item, "description");
                proportions.Add(new StyleOverviewNote("比例", Excerpt(description), description, Sources(item)));
            }

            foreach (var garment in Items(Child(root, "silhouette_dna"), "garments"))
            {
                var shape = Child(garment, "silhouette");
                var volume = Child(shape, "volume_level");
                // Only whole numbers from 1 to 5 are kept. A value of 3.5 fails TryGetInt32 and 7
                // is out of range, so both become null.
                var volumeLevel = volume.ValueKind == JsonValueKind.Number && volume.TryGetInt32(out var level) &&
                    level is >= 1 and <= 5
                    ? level
                    : (int?)null;
                silhouettes.Add(new StyleOverviewSilhouette(
                    Field(garment, "garment_role"),
                    volumeLevel,
                    Field(shape, "length"),
                    Field(shape, "stacking"),
                    StyleAnalysisV4Presentation.Value(shape),
                    Sources(garment)));
            }

            foreach (var photo in Items(root, "photo_dna"))
            {
                var recipe = Child(photo, "shot_recipe");
                var camera = Child(recipe, "camera");
                var lighting = Child(recipe, "lighting");
                var pose = Child(recipe, "pose");
                var color = Child(recipe, "color");
                recipes.Add(new StyleOverviewRecipe(
                    Raw(photo, "photo_id"),
                    Field(recipe, "shot_type"),
                    Pose(pose),
                    Field(lighting, "key_direction"),
                    Field(camera, "angle"),
                    Field(Child(recipe, "background"), "scene_type"),
                    Field(color, "temperature")));
            }
        }

        // OrderBy is stable, so notes with the same rank keep their insertion order. Signatures
        // rank by importance, and section-labelled traits fall into the last rank.
        var ordered = core
            .OrderBy(note => note.Label switch { "核心" => 0, "常用" => 1, "观察" or "历史" => 2, "可选" => 3, _ => 4 })
            .ToArray();
        var highlights = ordered.Take(3).ToArray();
        return new StyleAnalysisOverview(
            v4,
            Excerpt(summary.Length > 0 ? summary : style.Summary, 84),
            highlights,
            ordered,
            silhouettes,
            proportions,
            coordination.Take(3).ToArray(),
            composition.Take(3).ToArray(),
            recipes);
    }
}

/// <summary>
/// Holds a titled group of text lines; Build does not produce it.
/// </summary>
public sealed record StyleAnalysisSection(string Title, IReadOnlyList<string> Lines);
