/*
 * Turns a reference video's analysed outfit phases into a multi-look compilation schedule. Apply
 * parses the analysis JSON, and TryReadPhases normalises the phase list into ordered, contiguous
 * segments that cover the source. Plan then deals the supplied looks over those phases in
 * round-robin order, and BuildPrompt writes an edit prompt that anchors each phase to one look
 * image, using outfit prose gathered by ReadLookOutfits. Apply stores the look count, phase count
 * and unused looks under a top-level key of the analysis, and Summary and UnusedLookImages later
 * read them back. Most missing or mistyped JSON fields are skipped rather than raising.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Video;

public static class CompilationSchedule
{
    // Custom-analysis wire keys. They are intentionally TOP-LEVEL fields rather
    // than entries inside source_intent: this includes non-clothing object story
    // modes, and the app's Codable ModelVideoIntent drops unknown nested keys.
    public const string ScheduleProperty = "compilation_schedule";
    public const string PhasesProperty = "reference_phases";
    /// <summary>
    /// Key of the per-look prompt list, which is read from the top level first and from inside
    /// source_intent otherwise.
    /// </summary>
    public const string LookPromptsProperty = "look_prompts";
    /// <summary>
    /// Phases shorter than this, after clamping, are folded into the previous phase; it is also the
    /// length given to an entry that would otherwise have none.
    /// </summary>
    public const double MinimumPhaseSeconds = 0.4;

    /// <summary>
    /// Returns the 1-based look numbers stored under the schedule's unused_looks. The set is empty
    /// for blank input, invalid JSON or a missing schedule, and non-integer entries are skipped one
    /// by one.
    /// </summary>
    public static HashSet<int> UnusedLookImages(string? analysisJson)
    {
        var value = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(analysisJson)) return value;
        try
        {
            var schedule = JsonNode.Parse(analysisJson) as JsonObject ?? null!;
            // Narrows from the root to the stored schedule object; a missing key or a non-object
            // leaves null, and the check below returns the empty set.
            schedule = schedule?[ScheduleProperty] as JsonObject ?? null!;
            if (schedule?["unused_looks"] is not JsonArray unused) return value;
            foreach (var node in unused)
                if (node is JsonValue v && v.TryGetValue<int>(out var index)) value.Add(index);
        }
        catch (JsonException) { }
        return value;
    }

    /// <summary>
    /// Builds the user-facing summary line from the stored schedule. It is empty unless at least
    /// two looks and one phase were recorded. Unused look numbers are listed in ascending order,
    /// and a cycling note is added when phases outnumber looks, e.g. look_count 2 and phase_count 3
    /// gives a note that phase 3 onward restarts at look 1.
    /// </summary>
    public static string Summary(string? analysisJson)
    {
        if (string.IsNullOrWhiteSpace(analysisJson)) return "";
        try
        {
            var root = JsonNode.Parse(analysisJson) as JsonObject ?? null!;
            var schedule = root?[ScheduleProperty] as JsonObject ?? null!;
            if (schedule is null) return "";
            // GetValue<int> throws on values that are not integers; those exceptions are caught
            // below and turn into an empty summary.
            var lookCount = schedule["look_count"]?.GetValue<int>() ?? 0;
            var phaseCount = schedule["phase_count"]?.GetValue<int>() ?? 0;
            if (lookCount < 2 || phaseCount < 1) return "";
            var summary = $"多套合集：参考片检测到 {phaseCount} 段换装，{lookCount} 套按上传顺序分配";
            var unused = UnusedLookImages(analysisJson);
            if (unused.Count > 0)
                summary += "；第 " + string.Join("、", unused.OrderBy(index => index)) + " 套在参考片里没有对应阶段，本条不会出现";
            if (phaseCount > lookCount)
                summary += $"；阶段多于套数，第 {lookCount + 1} 段起从第 1 套循环";
            return summary + "。";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// Normalises phase evidence into contiguous phases numbered from 1 that start at 0 and end at
    /// the source end, and returns false with an empty list when nothing usable remains. A positive
    /// durationSeconds clamps and filters the phases; zero or negative means the duration is
    /// unknown, and the latest phase end stands in for it.
    /// </summary>
    public static bool TryReadPhases(JsonNode? root, double durationSeconds,
        out List<CompilationPhase> phases)
    {
        phases = new List<CompilationPhase>();
        if (root is not JsonObject top) return false;
        var intent = IntentObject(top);
        var raw = new List<JsonNode>();
        // The array inside source_intent is preferred; the top-level array is read only when the
        // intent has none.
        if (intent?[PhasesProperty] is JsonArray nestedLegacy) raw.AddRange(nestedLegacy);
        else if (top[PhasesProperty] is JsonArray analyzer) raw.AddRange(analyzer);
        if (raw.Count == 0) return false;

        var duration = durationSeconds > 0 ? durationSeconds : 0;
        var parsed = new List<(double Start, double End, string Description)>();
        foreach (var node in raw)
        {
            double start, end;
            string description;
            if (node is JsonObject obj)
            {
                // Number returns NaN, not null, for an unparseable string, so a bad start_seconds
                // stops the fallback to start and the entry is dropped below.
                start = Number(obj, "start_seconds") ?? Number(obj, "start") ?? double.NaN;
                end = Number(obj, "end_seconds") ?? Number(obj, "end") ?? double.NaN;
                // Example: outer "trench", inner "none" and lower "jeans" give "trench + jeans".
                // The single-field keys are tried only when all three of these are empty or none.
                description = string.Join(" + ", new[]
                {
                    Text(obj, "reference_outer"),
                    Text(obj, "reference_inner"),
                    Text(obj, "reference_lower")
                }.Where(value => value.Length > 0 && !value.Equals("none", StringComparison.OrdinalIgnoreCase)));
                if (description.Length == 0)
                    description = FirstNonEmpty(Text(obj, "reference_outfit"), Text(obj, "reference_outerwear"),
                        Text(obj, "outfit"), Text(obj, "outer"), Text(obj, "description"));
            }
            else if (node is JsonValue value && value.TryGetValue<string>(out var text))
            {
                // Also accept plain "start-end: outfit" text entries in seconds.
                var match = Regex.Match(text,
                    @"^\s*(\d+(?:\.\d+)?)\s*s?\s*[-–—~]\s*(\d+(?:\.\d+)?)\s*s?\s*[:\-–—]?\s*(.*)$");
                if (!match.Success) continue;
                start = Parse(match.Groups[1].Value);
                end = Parse(match.Groups[2].Value);
                description = match.Groups[3].Value.Trim();
            }
            else continue;
            // Entries with a missing bound or a non-positive length are discarded, and a negative
            // start is pulled to zero.
            if (double.IsNaN(start) || double.IsNaN(end) || end <= start) continue;
            if (start < 0) start = 0;
            // A phase whose opening is at or after the source's own end is not
            // valid evidence and must NOT be attached to the last reference frame.
            // Drop it outright rather than clamping and minting a phantom outfit.
            if (duration > 0 && start >= duration) continue;
            // A phase that crosses the known end is trimmed to it.
            if (duration > 0 && end > duration) end = duration;
            parsed.Add((start, end, description));
        }
        if (parsed.Count == 0) return false;
        // Below, only the order by start matters. Each kept phase begins where the previous one
        // ended, so gaps close, overlaps are cut and the first phase always begins at 0.
        var ordered = parsed.OrderBy(item => item.Start).ToList();
        var sourceEnd = duration > 0 ? duration : ordered.Max(item => item.End);
        // Merge impossibly small evidence into the preceding real phase. This
        // prevents a model timestamp boundary from becoming a fake extra look
        // and prevents scheduling a zero-length clip.
        var contiguous = new List<(double Start, double End, string Description)>();
        foreach (var item in ordered)
        {
            // Example with source end 30: (0,10,A), (9.8,10.2,B), (12,30,C) first keeps (0,10,A).
            // B's 0.2 s is then merged, making (0,10.2,A), and the result ends with (10.2,30,C).
            var start = contiguous.Count == 0 ? 0 : contiguous[^1].End;
            var end = Math.Min(item.End, sourceEnd);
            var swallowed = end <= start;
            // An entry ending at or before the running end is stretched to the minimum length and
            // merged, so it extends the previous phase by up to 0.4 s; e.g. (2,8) after (0,10)
            // makes (0,10.4).
            if (swallowed) end = Math.Min(sourceEnd, start + MinimumPhaseSeconds);
            // The first entry is always added as it is, even when shorter than the minimum,
            // because there is nothing to merge it into.
            if (contiguous.Count > 0 && (swallowed || end - start < MinimumPhaseSeconds))
                contiguous[^1] = (contiguous[^1].Start, end, contiguous[^1].Description);
            else contiguous.Add((start, end, item.Description));
        }
        if (contiguous.Count == 0) return false;
        // Stretches the last phase to the source end so that the phases cover the source
        // completely.
        if (sourceEnd > contiguous[^1].End)
            contiguous[^1] = (contiguous[^1].Start, sourceEnd, contiguous[^1].Description);
        // Index is 1-based, and times are rounded to milliseconds.
        phases = contiguous.Select((item, index) => new CompilationPhase(
            index + 1,
            Math.Round(item.Start, 3),
            Math.Round(item.End, 3),
            item.Description)).ToList();
        return true;
    }

    /// <summary>
    /// Schedules a multi-look compilation onto the analysed reference phases: reads the phases,
    /// deals the looks over them (Plan), writes the schedule beside the analysis (read back by
    /// Summary and UnusedLookImages) and replaces the prompt with the phase-anchored one. A result
    /// without readable phases comes back unchanged.
    /// </summary>
    public static AIVideoStudio.Core.Services.JointVideoResult Apply(AIVideoStudio.Core.Services.JointVideoResult result,
        int lookCount, double durationSeconds, Action<string>? log)
    {
        JsonObject? root;
        // Unparseable RawJson returns the result untouched, without logging.
        try { root = JsonNode.Parse(result.RawJson) as JsonObject; }
        catch (JsonException) { return result; }
        if (root is null || !TryReadPhases(root, durationSeconds, out var phases))
        {
            log?.Invoke("多套合集：分析里没有可用的换装阶段，保留原方案。");
            return result;
        }
        var plan = Plan(phases, lookCount);
        log?.Invoke("多套合集：" + plan.Describe());
        var looks = ReadLookOutfits(root, IntentObject(root));
        // Phase.Index is 1-based, hence the -1 into the per-phase look list. A look with no
        // gathered prose yields an empty string, and BuildPrompt then leaves out the description.
        var prompt = BuildPrompt(plan, phase =>
            looks.TryGetValue(plan.PhaseLookImages[phase.Index - 1], out var look) ? look.Prose : "");
        // Overwrites any earlier schedule. look_count is clamped to at least 1, as in Plan, so a
        // single-look run later gives an empty Summary.
        root[ScheduleProperty] = new JsonObject
        {
            ["look_count"] = Math.Max(1, lookCount),
            ["phase_count"] = phases.Count,
            ["unused_looks"] = new JsonArray(plan.UnusedLookImages.Select(index => (JsonNode)index).ToArray()),
        };
        // Only RawJson and Prompt change; every other field of the record carries over.
        return result with { RawJson = root.ToJsonString(), Prompt = prompt };
    }

    /// <summary>
    /// Deals looks round-robin by phase order: 0-based phase i gets look i mod lookCount + 1.
    /// Example: 5 phases and 3 looks give 1,2,3,1,2 with none unused; 2 phases and 4 looks give 1,2
    /// with 3 and 4 unused. A lookCount below 1 is treated as 1.
    /// </summary>
    public static CompilationSchedulePlan Plan(IReadOnlyList<CompilationPhase> phases, int lookCount)
    {
        var looks = Math.Max(1, lookCount);
        var assignment = phases.Select((_, index) => index % looks + 1).ToArray();
        var used = assignment.Distinct().ToArray();
        var unused = Enumerable.Range(1, looks).Where(index => !used.Contains(index)).ToArray();
        return new CompilationSchedulePlan(phases, assignment, used, unused);
    }

    public static string BuildPrompt(CompilationSchedulePlan plan, Func<CompilationPhase, string> outfitProse)
    {
        // Preserve every real wardrobe transition by anchoring each phase to
        // the exact supplied photo.
        var prompt = new StringBuilder(
            "Edit @Video1. This is a sequential outfit compilation: @Video1 changes outfit " +
            $"{plan.Phases.Count - 1} time{(plan.Phases.Count == 2 ? "" : "s")}, and every outfit phase gets one supplied look together with that look's own person.");
        for (var index = 0; index < plan.Phases.Count; index++)
        {
            var phase = plan.Phases[index];
            var look = plan.PhaseLookImages[index];
            var lookText = (outfitProse(phase) ?? "").Trim();
            // A blank ReferenceOutfit falls back to a generic phrase so that the anchor still
            // reads.
            var reference = string.IsNullOrWhiteSpace(phase.ReferenceOutfit)
                ? "its opening outfit" : phase.ReferenceOutfit.Trim();
            // The first phase is described by what the person wears and later ones as outfit
            // changes, with the last marked as final. With a single phase, the first wording
            // applies.
            var anchor = index == 0
                ? "Phase 1, while @Video1's person wears " + reference + ":"
                : index == plan.Phases.Count - 1
                    ? "At @Video1's final outfit change, to " + reference + ":"
                    : "At @Video1's outfit change to " + reference + ":";
            // The supplied photo is a complete wardrobe subject, not just a
            // garment to overlay: the person in the photo comes with the look.
            prompt.Append(' ').Append(anchor)
                .Append(" the person is the person from @Image").Append(look)
                .Append(" (face, hairstyle and head accessories from that photo) wearing the complete look from @Image").Append(look);
            // Trailing periods are stripped from the prose so that each sentence ends with exactly
            // one.
            if (lookText.Length > 0) prompt.Append(": ").Append(lookText.TrimEnd('.'));
            prompt.Append('.');
        }
        prompt.Append(" Every outfit change in @Video1 is also a person change: switch the face, hairstyle, head accessories and the whole outfit together,")
            .Append(" and never keep the previous phase's person or any of its garments after the change; when a phase repeats a look, that look's person returns with it.");
        return prompt.ToString();
    }

    private sealed record LookOutfit(string Prose, string Color, IReadOnlyList<string> ItemNames,
        string UpperName, string LowerName);

    /// <summary>
    /// source_intent may be an embedded object or a JSON string holding one. Either way the object
    /// is returned; anything else, including invalid JSON, gives null.
    /// </summary>
    private static JsonObject? IntentObject(JsonObject root)
    {
        var node = root["source_intent"];
        if (node is JsonObject obj) return obj;
        if (node is JsonValue value && value.TryGetValue<string>(out var raw))
        {
            try { return JsonNode.Parse(raw) as JsonObject; }
            catch (JsonException) { return null; }
        }
        return null;
    }

    private static Dictionary<int, List<(string GroupId, string VariantId)>> ReadGroups(JsonObject intent)
    {
        var map = new Dictionary<int, List<(string, string)>>();
        if (intent["source_groups"] is not JsonArray groups) return map;
        foreach (var node in groups)
        {
            if (node is not JsonObject group || group["variants"] is not JsonArray alternates) continue;
            var groupId = Text(group, "group_id");
            if (groupId.Length == 0) continue;
            foreach (var alternate in alternates)
            {
                if (alternate is not JsonObject obj) continue;
                var variantId = Text(obj, "variant_id");
                if (variantId.Length == 0) continue;
                foreach (var index in Images(obj["source_images"]))
                {
                    if (!map.TryGetValue(index, out var rows)) map[index] = rows = new();
                    if (!rows.Contains((groupId, variantId))) rows.Add((groupId, variantId));
                }
            }
        }
        return map;
    }

    /// <summary>
    /// Maps look image numbers to outfit details from two sources, each read from the root first
    /// and from source_intent only when the root lacks it. Inventory rows build the prose, and
    /// look_prompts entries then overwrite Prose and Color where they are non-empty, or add a look
    /// holding only those two.
    /// </summary>
    private static Dictionary<int, LookOutfit> ReadLookOutfits(JsonObject root, JsonObject? intent)
    {
        var map = new Dictionary<int, LookOutfit>();
        var inventory = root["item_inventory"] as JsonArray ?? intent?["item_inventory"] as JsonArray;
        if (inventory != null)
        {
            var rows = new Dictionary<int, List<(string Position, string Description, string Name)>>();
            foreach (var cue in inventory)
            {
                if (cue is not JsonObject item) continue;
                var mode = Text(item, "mode");
                // Rows in remove or preserve mode contribute to no look.
                if (mode.Equals("remove", StringComparison.OrdinalIgnoreCase) ||
                    mode.Equals("preserve", StringComparison.OrdinalIgnoreCase)) continue;
                var images = RowImages(item);
                if (images is null || images.Count == 0) continue;
                // A row naming several images is attributed only to the first of them.
                var index = images[0];
                if (!rows.TryGetValue(index, out var look)) rows[index] = look = new();
                look.Add((Text(item, "position"), Text(item, "description"), Text(item, "item_name")));
            }
            foreach (var (index, list) in rows)
            {
                // Each row becomes "name: description", with the name falling back to the
                // position, and the rows are joined with "; ".
                var prose = string.Join("; ", list.Select(row =>
                {
                    var name = row.Name.Length > 0 ? row.Name : row.Position;
                    return row.Description.Length > 0 ? name + ": " + row.Description.TrimEnd('.') : name;
                }).Where(part => part.Length > 0));
                var names = list.Select(row => row.Name.Length > 0 ? row.Name : row.Position)
                    .Where(name => name.Length > 0).Distinct().ToArray();
                // The upper and lower names come from the first rows whose position or name
                // matches the keyword list.
                var upper = FirstItem(list, text => Regex.IsMatch(text,
                    "upper|outer|top|jacket|shirt|coat|cardigan|knit|hoodie|blouse", RegexOptions.IgnoreCase));
                var lower = FirstItem(list, text => Regex.IsMatch(text,
                    "lower|pant|trouser|jean|skirt|short|bottom", RegexOptions.IgnoreCase));
                map[index] = new LookOutfit(prose, "", names, upper, lower);
            }
        }
        var prompts = root[LookPromptsProperty] as JsonArray ?? intent?[LookPromptsProperty] as JsonArray;
        if (prompts != null)
        {
            foreach (var node in prompts)
            {
                if (node is not JsonObject item) continue;
                var rawSource = Number(item, "source_image");
                // A fractional source_image is truncated, and a zero, negative or missing number
                // skips the entry.
                var index = rawSource.HasValue ? (int)rawSource.Value : 0;
                if (index <= 0) continue;
                var text = Text(item, "outfit");
                var color = Text(item, "color");
                map[index] = map.TryGetValue(index, out var existing)
                    ? existing with { Prose = text.Length > 0 ? text : existing.Prose, Color = color.Length > 0 ? color : existing.Color }
                    : new LookOutfit(text, color, Array.Empty<string>(), "", "");
            }
        }
        return map;
    }

    /// <summary>
    /// Returns the images from the first key, in this order, that yields at least one positive
    /// index, or null when none does.
    /// </summary>
    private static List<int>? RowImages(JsonObject row)
    {
        foreach (var key in new[] { "source_images", "source_image", "source", "image_index" })
        {
            var value = row[key];
            if (value is null) continue;
            var images = Images(value);
            if (images.Count > 0) return images;
        }
        return null;
    }

    /// <summary>
    /// Accepts an array of integers, a single integer, or a string whose "Image N" mentions are
    /// extracted, and drops non-positive numbers. A bare numeric string such as "3" gives nothing,
    /// and string elements inside an array are ignored.
    /// </summary>
    private static List<int> Images(JsonNode? node)
    {
        var values = new List<int>();
        if (node is JsonArray array)
        {
            foreach (var item in array)
                if (item is JsonValue v && v.TryGetValue<int>(out var number) && number > 0) values.Add(number);
        }
        else if (node is JsonValue value && value.TryGetValue<int>(out var single) && single > 0) values.Add(single);
        else if (node is JsonValue text && text.TryGetValue<string>(out var raw))
            foreach (Match match in Regex.Matches(raw, @"Image\s*(\d+)", RegexOptions.IgnoreCase))
                if (int.TryParse(match.Groups[1].Value, out var index) && index > 0) values.Add(index);
        return values;
    }

    /// <summary>
    /// Returns the trimmed string value, or an empty string for a missing key, a non-object node or
    /// a value that is not a string, such as a number.
    /// </summary>
    private static string Text(JsonNode? node, string name) =>
        node is JsonObject obj && obj[name] is JsonValue value && value.TryGetValue<string>(out var text)
            ? text.Trim() : "";

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture. It returns null
    /// when the value is absent or neither, and NaN for an unparseable string.
    /// </summary>
    private static double? Number(JsonNode? node, string name)
    {
        if (node is not JsonObject obj || obj[name] is not JsonValue value) return null;
        if (value.TryGetValue<double>(out var number)) return number;
        if (!value.TryGetValue<string>(out var text)) return null;
        return Parse(text);
    }

    private static double Parse(string text) => double.TryParse(text, NumberStyles.Float,
        CultureInfo.InvariantCulture, out var value) ? value : double.NaN;

    /// <summary>
    /// Tests position and name together, then returns the name, or the position when the name is
    /// empty; the result is empty when no row matches.
    /// </summary>
    private static string FirstItem(IEnumerable<(string Position, string Description, string Name)> rows,
        Func<string, bool> position) =>
        rows.Where(row => position(row.Position + " " + row.Name))
            .Select(row => row.Name.Length > 0 ? row.Name : row.Position)
            .FirstOrDefault() ?? "";
}
