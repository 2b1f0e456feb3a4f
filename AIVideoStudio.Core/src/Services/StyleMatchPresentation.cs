/*
 * Ranks, filters and describes style-match report items using grade strings read from JsonElement
 * data, and keeps no state. A metric whose name starts with "color_" is judged across the item's
 * per-colour rows from ColorResults. Any other metric is judged against the single "result"
 * object. A metric ending in "styling_grade" reads that field, and any other metric reads
 * "intrinsic_grade". GenerationItems combines Matches and FilteredColors to pick preview rows for
 * the report items and colours that pass a filter.
 */
namespace AIVideoStudio.Core.Services;

using System.Text.Json;

/// <summary>Pure presentation rules for style-record grade filters and checkbox scope.</summary>
public static class StyleMatchPresentation
{
    /// <summary>
    /// Returns "" for anything that is not a string property of an object, so callers can compare
    /// against grades without null or type checks, and a missing field never equals a real grade.
    /// </summary>
    static string Value(JsonElement row, string key) => row.ValueKind == JsonValueKind.Object
        && row.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String
        ? property.GetString() ?? "" : "";

    /// <summary>
    /// For colour metrics an item ranks as its best colour: rows graded LOW and HIGH give max(1, 3)
    /// = 3, and an item with no rows gives 0 through DefaultIfEmpty.
    /// </summary>
    public static int Rank(JsonElement item, string metric)
    {
        var key = metric.EndsWith("styling_grade", StringComparison.Ordinal) ? "styling_grade" : "intrinsic_grade";
        if (metric.StartsWith("color_", StringComparison.Ordinal))
            return ColorResults(item).Select(row => Grade(Value(row, key))).DefaultIfEmpty(0).Max();
        if (!item.TryGetProperty("result", out var result)) return 0;
        return Grade(Value(result, key));
    }

    /// <summary>
    /// ALL admits everything, and PENDING admits only items whose status is not SUCCEEDED; every
    /// other grade first requires SUCCEEDED. INSUFFICIENT is compared with the confidence field
    /// rather than the grade field, so one filter serves both.
    /// </summary>
    public static bool Matches(JsonElement item, string metric, string grade)
    {
        if (grade == "ALL") return true;
        if (grade == "PENDING") return Value(item, "status") != "SUCCEEDED";
        if (Value(item, "status") != "SUCCEEDED") return false;
        var key = metric.EndsWith("styling_grade", StringComparison.Ordinal)
            ? "styling_grade" : "intrinsic_grade";
        // A colour item matches when any one of its colours matches.
        if (metric.StartsWith("color_", StringComparison.Ordinal))
            return ColorResults(item).Any(row => Value(row, grade == "INSUFFICIENT" ? "confidence" : key) == grade);
        if (!item.TryGetProperty("result", out var result)) return false;
        return Value(result, grade == "INSUFFICIENT" ? "confidence" : key) == grade;
    }

    /// <summary>
    /// Non-colour metrics and ALL return every colour row unfiltered. Otherwise only rows whose
    /// grade, or whose confidence for INSUFFICIENT, equals the filter remain, still in palette
    /// order.
    /// </summary>
    public static IReadOnlyList<JsonElement> FilteredColors(JsonElement item, string metric, string grade)
    {
        var colors = ColorResults(item);
        if (!metric.StartsWith("color_", StringComparison.Ordinal) || grade == "ALL") return colors;
        var key = grade == "INSUFFICIENT" ? "confidence"
            : metric.EndsWith("styling_grade", StringComparison.Ordinal) ? "styling_grade" : "intrinsic_grade";
        return colors.Where(color => Value(color, key) == grade).ToArray();
    }

    /// <summary>
    /// Returns an empty list when either document lacks "items". Preview rows are kept only when
    /// their garment_id and color_name match a passing report item and one of its wanted colours,
    /// with at most one row per colour.
    /// </summary>
    public static IReadOnlyList<JsonElement> GenerationItems(JsonElement preview, JsonElement report, string metric, string grade)
    {
        if (!report.TryGetProperty("items", out var results) || !preview.TryGetProperty("items", out var previews))
            return Array.Empty<JsonElement>();
        var output = new List<JsonElement>();
        foreach (var item in results.EnumerateArray().Where(item =>
            Value(item, "status") == "SUCCEEDED" && Matches(item, metric, grade))
            .DistinctBy(item => Value(item, "garment_id")))
        {
            var wantedColors = FilteredColors(item, metric, grade);
            var evidence = previews.EnumerateArray().Where(row => Value(row, "garment_id") == Value(item, "garment_id"))
                .ToArray();
            evidence = evidence.Where(row => wantedColors.Any(color => Value(color, "name") == Value(row, "color_name")))
                .ToArray();
            // Clone detaches each row from its JsonDocument, so the returned elements stay usable
            // after that document is disposed.
            output.AddRange(evidence.DistinctBy(row => Value(row, "color_name")).Select(row => row.Clone()));
        }
        return output;
    }

    /// <summary>
    /// Items with no analysis_version, or a version below 2, get a fixed message. Newer items list
    /// their colour count and names, so two names give a message with 2 and both names joined. The
    /// exception is when color_names holds the marker string checked below, which gives its own
    /// fixed message.
    /// </summary>
    public static string Coverage(JsonElement item)
    {
        if (!item.TryGetProperty("analysis_version", out var version) || version.GetInt32() < 2)
            return "历史结果：未逐色分析，仅代表当时的参考图片。";
        var colors = item.TryGetProperty("color_names", out var names) && names.ValueKind == JsonValueKind.Array
            ? names.EnumerateArray().Select(color => color.GetString() ?? "").ToArray() : Array.Empty<string>();
        if (colors.Contains("颜色待确认"))
            return "颜色名称待确认：仅分析当前参考图的可见颜色。";
        return $"逐色分析 {colors.Length} 色：{string.Join("、", colors)}";
    }

    /// <summary>Orders same-garment results by the saved palette order seen by the writer.</summary>
    public static IReadOnlyList<JsonElement> ColorResults(JsonElement item)
    {
        if (!item.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("color_matches", out var matches) || matches.ValueKind != JsonValueKind.Array)
            return Array.Empty<JsonElement>();
        var rows = matches.EnumerateArray().ToArray();
        // Without a color_names array, rows come back in report order.
        if (!item.TryGetProperty("color_names", out var names) || names.ValueKind != JsonValueKind.Array) return rows;
        // Each saved name picks the first row with that name. A name with no row yields a default
        // element, which the ValueKind check drops, and rows whose name is not in color_names are
        // omitted.
        return names.EnumerateArray()
            .Select(name => rows.FirstOrDefault(row => row.GetProperty("name").GetString() == name.GetString()))
            .Where(row => row.ValueKind == JsonValueKind.Object).ToArray();
    }

    /// <summary>
    /// Unknown, empty or missing grades rank 0, below LOW.
    /// </summary>
    internal static int Grade(string grade) => grade switch
    {
        "HIGH" => 3,
        "MEDIUM" => 2,
        "LOW" => 1,
        _ => 0,
    };
}
