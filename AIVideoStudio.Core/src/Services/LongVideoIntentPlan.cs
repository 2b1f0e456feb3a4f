/*
 * Turns a text reply that holds a JSON analysis into a segment plan for a long video, plus lookups
 * of which supplied images play which role. Parse extracts the JSON object and reads
 * generation_plan.segments. It then runs them through a fixed pipeline: NormalizeRanges sorts,
 * clamps and rejects overlaps; NormalizeLooks fills missing look ids from
 * reference_structure.looks; MergeShortSegments folds pieces under about five seconds into
 * neighbours; SplitOversizedSegments cuts anything over 15 seconds. Roles, look groups, product
 * groups, positions and subjects are read separately from supplied_images and supplied_mapping,
 * and subject segment numbers are remapped from pre-merge positions to final indices. The static
 * helpers share no state and each works only on the element or list passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Immutable result of Parse. Every collection defaults to empty, so a plan built from an
/// initializer alone can still be read, while IdentityJson defaults to null.
/// </summary>
public sealed class LongVideoIntentPlan
{
    public string RawJson { get; init; } = "";
    public IReadOnlyList<LongVideoIntentSegment> Segments { get; init; } = Array.Empty<LongVideoIntentSegment>();
    /// <summary>
    /// Keys are supplied image numbers, values are roles already passed through NormalizeRole, such
    /// as identity, complete_look or pet_identity.
    /// </summary>
    public IReadOnlyDictionary<int, string> ImageRoles { get; init; } = new Dictionary<int, string>();
    /// <summary>
    /// For each look id, the first image number collected by ReadLookGroups; keys compare
    /// case-insensitively.
    /// </summary>
    public IReadOnlyDictionary<string, int> LookImageNumbers { get; init; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every image collected per look id, in the order first seen and without duplicates.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> LookImages { get; init; } = new Dictionary<string, IReadOnlyList<int>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Product images per look id, from supplied_mapping.product_details and supplied_images rows
    /// that carry one of the four product roles.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> LookProductImages { get; init; } = new Dictionary<string, IReadOnlyList<int>>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<LongVideoIntentSubject> Subjects { get; init; } = Array.Empty<LongVideoIntentSubject>();
    /// <summary>
    /// Lower-cased body_position text per image number, kept only for rows with both a positive
    /// number and a non-empty position.
    /// </summary>
    public IReadOnlyDictionary<int, string> ImagePositions { get; init; } = new Dictionary<int, string>();
    public string Summary { get; init; } = "";

    /// <summary>
    /// Image number taken from supplied_mapping.identity, or 0 when that field is missing or holds
    /// no digits.
    /// </summary>
    public int IdentityImageNumber { get; init; }
    /// <summary>
    /// reference_structure.duration_seconds when it is positive, otherwise the latest end among the
    /// final segments.
    /// </summary>
    public double DurationSeconds { get; init; }
    /// <summary>
    /// Identity object wrapped as {"identity":...}; stays null when neither a root identity nor
    /// source_intent.identity is an object.
    /// </summary>
    public string IdentityJson { get; init; }

    /// <summary>
    /// Throws VideoStudioException when no braces are found or no usable segment remains; text
    /// between the braces that is not valid JSON fails in JsonDocument.Parse.
    /// </summary>
    public static LongVideoIntentPlan Parse(string raw)
    {
        var json = ExtractJson(raw);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var segments = new List<LongVideoIntentSegment>();
        if (root.TryGetProperty("generation_plan", out var plan)
            && plan.ValueKind == JsonValueKind.Object
            && plan.TryGetProperty("segments", out var rows)
            && rows.ValueKind == JsonValueKind.Array)
        {
            // Counts only rows that pass the checks below, so skipped rows leave no gaps in the
            // numbering.
            var index = 0;
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var start = Number(row, "start");
                var end = Number(row, "end");
                // Missing or unparsable times read as 0, so such rows usually drop here; a row
                // from 5 to 5 is also skipped.
                if (end <= start) continue;
                // The default generation length is the span capped at 15s: a 0–22 row without
                // generate_seconds gets 15, a 3–8 row gets 5. A supplied zero or negative value
                // falls back the same way on the next line.
                var generateSeconds = Number(row, "generate_seconds", Math.Min(15d, end - start));
                if (generateSeconds <= 0) generateSeconds = Math.Min(15d, end - start);
                segments.Add(new LongVideoIntentSegment
                {
                    Index = ++index,
                    Start = start,
                    End = end,
                    Look = Text(row, "look"),
                    Type = Text(row, "type"),
                    GenerateSeconds = generateSeconds,
                    TrimSeconds = Number(row, "trim_seconds"),
                    ShortException = Bool(row, "short_exception"),
                    Reason = Text(row, "reason"),
                    GenerationPrompt = Text(row, "generation_prompt")
                });
            }
        }
        if (segments.Count == 0)
            throw new VideoStudioException("分析没有返回 generation_plan.segments，无法生成可执行计划。请重试或换一条分析线路。", "LongVideoIntentInvalid");
        // Each step relies on the previous one: looks are filled on sorted, clamped ranges, and
        // merging needs looks to be filled so it can compare neighbours.
        segments = NormalizeRanges(segments);
        segments = NormalizeLooks(segments, ReadReferenceLooks(root));
        // Kept before merging and splitting because subject rows number segments against this
        // list; ReadSubjects maps those numbers onto the final segments by time overlap.
        var cleanedSegments = segments;
        segments = MergeShortSegments(segments);
        segments = SplitOversizedSegments(segments);

        var roles = ReadRoles(root);
        var groups = ReadLookGroups(root);
        var productGroups = ReadLookProductGroups(root);
        var subjects = ReadSubjects(root, roles, cleanedSegments, segments);
        var identityNumber = 0;
        // ImageIndex keeps only digits, so an identity value such as "image 2" yields 2.
        if (root.TryGetProperty("supplied_mapping", out var mapping)
            && mapping.ValueKind == JsonValueKind.Object)
            identityNumber = ImageIndex(Text(mapping, "identity"));
        var duration = 0d;
        if (root.TryGetProperty("reference_structure", out var structure)
            && structure.ValueKind == JsonValueKind.Object)
            duration = Number(structure, "duration_seconds");
        // Max cannot see an empty list here, since the throw above guarantees segments and merging
        // and splitting never drop to zero.
        if (duration <= 0) duration = segments.Max(s => s.End);
        string identityJson = null;
        // The root identity wins over source_intent.identity. When an identity image number was
        // found, WrapIdentity also rewrites numeric source_image values to 1.
        if (root.TryGetProperty("identity", out var identity) && identity.ValueKind == JsonValueKind.Object)
            identityJson = WrapIdentity(identity.GetRawText(), identityNumber > 0);
        else if (root.TryGetProperty("source_intent", out var sourceIntent)
                 && sourceIntent.ValueKind == JsonValueKind.Object
                 && sourceIntent.TryGetProperty("identity", out var sourceIdentity)
                 && sourceIdentity.ValueKind == JsonValueKind.Object)
            identityJson = WrapIdentity(sourceIdentity.GetRawText(), identityNumber > 0);

        // Sums generation seconds after splitting, for example 13.3 + 13.3 + 13.4 = 40. Summary
        // shows the total to one decimal place.
        var total = segments.Sum(s => s.GenerateSeconds);
        return new LongVideoIntentPlan
        {
            RawJson = json,
            Segments = segments,
            ImageRoles = roles,
            LookImageNumbers = groups.ToDictionary(pair => pair.Key, pair => pair.Value[0], StringComparer.OrdinalIgnoreCase),
            LookImages = groups.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<int>)pair.Value, StringComparer.OrdinalIgnoreCase),
            LookProductImages = productGroups.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<int>)pair.Value, StringComparer.OrdinalIgnoreCase),
            IdentityImageNumber = identityNumber,
            Subjects = subjects,
            IdentityJson = identityJson,
            ImagePositions = ReadPositions(root),
            DurationSeconds = duration,
            Summary = $"{segments.Count} 段 · 生成 {total:0.#} 秒"
        };
    }

    /// <summary>
    /// Sorts by start and shortens any segment whose span exceeds its generation length by more
    /// than 0.5s. It throws when a segment starts more than 0.05s before the furthest end seen so
    /// far. Example: 0–20 with GenerateSeconds 15 becomes 0–15, so a next segment starting at 15
    /// passes and one at 14.9 throws. Original Index values are carried over, so after sorting they
    /// can be out of order until MergeShortSegments renumbers them.
    /// </summary>
    static List<LongVideoIntentSegment> NormalizeRanges(List<LongVideoIntentSegment> segments)
    {
        var normalized = new List<LongVideoIntentSegment>(segments.Count);
        var previousEnd = 0d;
        foreach (var segment in segments.OrderBy(s => s.Start))
        {
            var end = segment.End;
            var span = end - segment.Start;
            if (span > segment.GenerateSeconds + 0.5) end = segment.Start + segment.GenerateSeconds;
            if (segment.Start < previousEnd - 0.05)
                throw new VideoStudioException(
                    $"分析返回的分段区间重叠（{segment.Start:0.##}s 落在上一段结束 {previousEnd:0.##}s 之前），无法生成一致时间轴。请重试。",
                    "LongVideoIntentOverlap");
            normalized.Add(new LongVideoIntentSegment
            {
                Index = segment.Index,
                Start = segment.Start,
                End = end,
                Look = segment.Look,
                Type = segment.Type,
                GenerateSeconds = segment.GenerateSeconds,
                TrimSeconds = segment.TrimSeconds,
                ShortException = segment.ShortException,
                Reason = segment.Reason,
                GenerationPrompt = segment.GenerationPrompt
            });
            // Keeping the furthest end means a segment lying wholly inside an earlier one still
            // counts as an overlap.
            previousEnd = Math.Max(previousEnd, end);
        }
        return normalized;
    }

    /// <summary>
    /// Only segments whose trimmed look is empty or exactly intro, prologue, outro or bridge are
    /// relabelled; segments with an explicit look pass through unchanged. An empty reference list
    /// returns the input list itself.
    /// </summary>
    static List<LongVideoIntentSegment> NormalizeLooks(
        List<LongVideoIntentSegment> segments,
        IReadOnlyList<(string Id, double Start, double End)> referenceLooks)
    {
        if (referenceLooks.Count == 0) return segments;
        var result = new List<LongVideoIntentSegment>(segments.Count);
        foreach (var segment in segments)
        {
            var look = segment.Look.Trim();
            if (look.Length > 0 && !IsNonLookLabel(look))
            {
                result.Add(segment);
                continue;
            }
            // Picks the reference look that shares the most seconds, provided it shares more than
            // 0.01. Example: a segment at 10–20 labelled intro, with references A at 0–12 and B at
            // 12–30, shares 2s and 8s and so becomes B.
            var overlap = referenceLooks
                .Select(candidate => (Candidate: candidate, Seconds: Math.Min(segment.End, candidate.End) - Math.Max(segment.Start, candidate.Start)))
                .Where(item => item.Seconds > 0.01)
                .OrderByDescending(item => item.Seconds)
                .FirstOrDefault();
            // With no overlapping reference, FirstOrDefault yields the default tuple whose Id is
            // null, and the segment is kept with its old label.
            result.Add(overlap.Candidate.Id == null ? segment : new LongVideoIntentSegment
            {
                Index = segment.Index,
                Start = segment.Start,
                End = segment.End,
                Look = overlap.Candidate.Id,
                Type = segment.Type,
                GenerateSeconds = segment.GenerateSeconds,
                TrimSeconds = segment.TrimSeconds,
                ShortException = segment.ShortException,
                Reason = segment.Reason,
                GenerationPrompt = segment.GenerationPrompt
            });
        }
        return result;
    }

    /// <summary>
    /// Repeatedly takes the shortest segment under 4.999s and merges it into one neighbour. It
    /// stops when no short segment is left, one segment remains, 100 rounds pass, or the chosen
    /// short segment has no eligible neighbour. In that last case, later short segments are left as
    /// they are.
    /// </summary>
    static List<LongVideoIntentSegment> MergeShortSegments(List<LongVideoIntentSegment> segments)
    {
        if (segments.Count <= 1) return segments;
        var timelineSeconds = segments.Max(segment => segment.End) - segments.Min(segment => segment.Start);
        if (timelineSeconds <= 0) return segments;
        // When the whole timeline is under about five seconds, every neighbour qualifies, so the
        // segments collapse into one.
        var forceSingle = timelineSeconds < 4.999;
        var work = new List<LongVideoIntentSegment>(segments);
        var guard = 0;
        while (work.Count > 1 && guard++ < 100)
        {
            var shortIndex = -1;
            var shortest = double.MaxValue;
            for (var index = 0; index < work.Count; index++)
            {
                var span = work[index].End - work[index].Start;
                // Only a strictly shorter span replaces the current pick, so among equal spans the
                // earliest index wins.
                if (span >= 4.999 || span >= shortest) continue;
                shortest = span;
                shortIndex = index;
            }
            if (shortIndex < 0) break;
            var current = work[shortIndex];
            var isEdge = shortIndex == 0 || shortIndex == work.Count - 1;
            var currentIsBridge = IsBridgeType(current.Type);
            var candidates = new List<(int Index, bool SameLook)>();
            if (shortIndex > 0) candidates.Add((shortIndex - 1, SameLook(current, work[shortIndex - 1])));
            if (shortIndex + 1 < work.Count) candidates.Add((shortIndex + 1, SameLook(current, work[shortIndex + 1])));
            // A neighbour qualifies if the timeline is forced single, if it shares the look while
            // the short segment is first or last (&& binds before ||), if either side has a
            // bridge-like type, or if the short segment has short_exception. Same look ranks
            // first, then the left neighbour. Example: a 3s middle look-type segment between two
            // look-type segments with other looks and no exception has no candidate, so merging
            // ends.
            var neighborIndex = candidates
                .Where(candidate =>
                    forceSingle
                    || candidate.SameLook && isEdge
                    || currentIsBridge
                    || IsBridgeType(work[candidate.Index].Type)
                    || current.ShortException)
                .OrderByDescending(candidate => candidate.SameLook)
                .ThenBy(candidate => candidate.Index == shortIndex - 1 ? 0 : 1)
                .Select(candidate => candidate.Index)
                .FirstOrDefault(-1);
            if (neighborIndex < 0) break;
            var left = Math.Min(shortIndex, neighborIndex);
            var right = Math.Max(shortIndex, neighborIndex);
            // MergeSegments leaves Index at 0; the renumbering loop below restores it.
            work[left] = MergeSegments(work[left], work[right]);
            work.RemoveAt(right);
        }
        // Renumbers 1..n in list order, which also fixes indices left out of order by
        // NormalizeRanges.
        for (var index = 0; index < work.Count; index++)
        {
            var segment = work[index];
            work[index] = new LongVideoIntentSegment
            {
                Index = index + 1,
                Start = segment.Start,
                End = segment.End,
                Look = segment.Look,
                Type = segment.Type,
                GenerateSeconds = segment.GenerateSeconds,
                TrimSeconds = segment.TrimSeconds,
                ShortException = segment.ShortException,
                Reason = segment.Reason,
                GenerationPrompt = segment.GenerationPrompt
            };
        }
        return work;
    }

    /// <summary>
    /// A blank look never matches, not even another blank look.
    /// </summary>
    static bool SameLook(LongVideoIntentSegment left, LongVideoIntentSegment right) =>
        !string.IsNullOrWhiteSpace(left.Look)
        && string.Equals(left.Look, right.Look, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The result runs from the earlier start to the later end, with GenerateSeconds reset to that
    /// span, trims added together and short_exception cleared. Distinct non-blank reasons are
    /// joined with "; " and distinct prompts with a space. Type becomes look if either side is
    /// look, is kept when both match case-insensitively, and otherwise becomes bridge, so intro
    /// plus outro gives bridge. A blank look on the earlier piece takes the later piece's look.
    /// </summary>
    static LongVideoIntentSegment MergeSegments(LongVideoIntentSegment left, LongVideoIntentSegment right)
    {
        var first = left.Start <= right.Start ? left : right;
        var second = ReferenceEquals(first, left) ? right : left;
        var start = first.Start;
        var end = Math.Max(first.End, second.End);
        var prompts = new[] { first.GenerationPrompt, second.GenerationPrompt }
            .Where(prompt => !string.IsNullOrWhiteSpace(prompt))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var reasons = new[] { first.Reason, second.Reason }
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var type = first.Type;
        if (string.Equals(first.Type, "look", StringComparison.OrdinalIgnoreCase)
            || string.Equals(second.Type, "look", StringComparison.OrdinalIgnoreCase))
            type = "look";
        else if (!string.Equals(first.Type, second.Type, StringComparison.OrdinalIgnoreCase))
            type = "bridge";
        return new LongVideoIntentSegment
        {
            Start = start,
            End = end,
            Look = string.IsNullOrWhiteSpace(first.Look) ? second.Look : first.Look,
            Type = type,
            GenerateSeconds = end - start,
            TrimSeconds = first.TrimSeconds + second.TrimSeconds,
            ShortException = false,
            Reason = string.Join("; ", reasons),
            GenerationPrompt = string.Join(" ", prompts)
        };
    }

    /// <summary>
    /// Cuts each segment over 15.001s into ceil(total/15) equal pieces. Total is the generation
    /// length capped at the span, or the span itself when that length is not positive, so the
    /// output can end earlier than the input: 0–12 with GenerateSeconds 10 becomes 0–10. Example: a
    /// total of 40 gives three 13.33s pieces at 0–13.33, 13.33–26.67 and 26.67–40.
    /// </summary>
    static List<LongVideoIntentSegment> SplitOversizedSegments(List<LongVideoIntentSegment> segments)
    {
        var result = new List<LongVideoIntentSegment>(segments.Count);
        foreach (var segment in segments)
        {
            var total = segment.GenerateSeconds;
            if (segment.End > segment.Start)
                total = Math.Min(total <= 0 ? segment.End - segment.Start : total, segment.End - segment.Start);
            if (total <= 0) total = Math.Max(0, segment.End - segment.Start);
            // The small tolerance keeps a segment of, say, 15.0005s whole instead of splitting it
            // in two.
            var count = total > 15.001
                ? (int)Math.Ceiling(total / 15d)
                : 1;
            var piece = count > 0 ? total / count : total;
            for (var item = 0; item < count; item++)
            {
                var start = segment.Start + piece * item;
                // The last piece ends exactly at Start + total, so rounding in piece × count
                // cannot leave a gap or overshoot.
                var end = item == count - 1 ? segment.Start + total : segment.Start + piece * (item + 1);
                result.Add(new LongVideoIntentSegment
                {
                    Index = result.Count + 1,
                    Start = start,
                    End = end,
                    Look = segment.Look,
                    Type = segment.Type,
                    GenerateSeconds = end - start,
                    TrimSeconds = segment.TrimSeconds,
                    ShortException = segment.ShortException,
                    Reason = count == 1
                        ? segment.Reason
                        : $"{segment.Reason} (auto-split {item + 1}/{count}: one segment may reference at most {15d:0.#}s)".Trim(),
                    GenerationPrompt = segment.GenerationPrompt
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Whole-value match only, unlike the substring test in IsBridgeType.
    /// </summary>
    static bool IsNonLookLabel(string value) =>
        value.Equals("intro", StringComparison.OrdinalIgnoreCase)
        || value.Equals("prologue", StringComparison.OrdinalIgnoreCase)
        || value.Equals("outro", StringComparison.OrdinalIgnoreCase)
        || value.Equals("bridge", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Substring match, so types such as "intro_bridge" or "Outro shot" count as bridge-like even
    /// though neither is a non-look label.
    /// </summary>
    static bool IsBridgeType(string type)
    {
        var value = (type ?? "").Trim();
        return value.Contains("intro", StringComparison.OrdinalIgnoreCase)
               || value.Contains("outro", StringComparison.OrdinalIgnoreCase)
               || value.Contains("prologue", StringComparison.OrdinalIgnoreCase)
               || value.Contains("bridge", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only rows with a non-blank id and a positive span; when the list comes back empty,
    /// NormalizeLooks returns its input.
    /// </summary>
    static List<(string Id, double Start, double End)> ReadReferenceLooks(JsonElement root)
    {
        var result = new List<(string, double, double)>();
        if (!root.TryGetProperty("reference_structure", out var structure)
            || structure.ValueKind != JsonValueKind.Object
            || !structure.TryGetProperty("looks", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            var id = Text(row, "id").Trim();
            var start = Number(row, "start");
            var end = Number(row, "end");
            if (id.Length > 0 && end > start) result.Add((id, start, end));
        }
        return result;
    }

    /// <summary>
    /// Trims whitespace, drops a leading BOM and a surrounding code fence, then keeps the text from
    /// the first { to the last }. Example: "```json\n{"a":1}\n```" gives {"a":1}. Prose around the
    /// object is discarded too. It throws when there is no { or no } after it.
    /// </summary>
    public static string ExtractJson(string raw)
    {
        var text = raw.Trim();
        if (text.StartsWith("\uFEFF", StringComparison.Ordinal))
            text = text[1..];
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // Drops the whole opening fence line, including any language tag. With no newline
            // nothing is removed here, and the brace search still finds the object.
            var firstLine = text.IndexOf('\n');
            if (firstLine >= 0) text = text[(firstLine + 1)..];
            var closing = text.LastIndexOf("```", StringComparison.Ordinal);
            if (closing >= 0) text = text[..closing];
        }
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
            throw new VideoStudioException("分析返回里没有 JSON 对象。", "LongVideoIntentInvalid");
        return text[start..(end + 1)];
    }

    /// <summary>
    /// The regex replaces the numeric value of every "source_image" key, at any depth and in any
    /// letter case, with 1: "source_image": 3 becomes "source_image": 1. Quoted string values are
    /// left alone.
    /// </summary>
    static string WrapIdentity(string raw, bool identitySelected)
    {
        if (identitySelected)
            raw = Regex.Replace(
                raw,
                @"(""source_image""\s*:\s*)-?\d+",
                "${1}1",
                RegexOptions.IgnoreCase);
        return "{\"identity\":" + raw + "}";
    }

    /// <summary>
    /// A later row for the same image number overwrites an earlier one.
    /// </summary>
    static Dictionary<int, string> ReadPositions(JsonElement root)
    {
        var result = new Dictionary<int, string>();
        if (root.TryGetProperty("supplied_images", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var number = ImageIndex(Text(row, "image"));
                var position = Text(row, "body_position").Trim().ToLowerInvariant();
                if (number > 0 && position.Length > 0) result[number] = position;
            }
        }
        return result;
    }

    /// <summary>
    /// supplied_images roles are set by assignment, so later rows win and blank roles are skipped.
    /// supplied_mapping entries then use TryAdd and only fill image numbers that have no role yet,
    /// in the order identity, looks, product_details, products. A mapping row without a role gets
    /// the fallback, so a looks row becomes complete_look.
    /// </summary>
    static Dictionary<int, string> ReadRoles(JsonElement root)
    {
        var roles = new Dictionary<int, string>();
        if (root.TryGetProperty("supplied_images", out var rows)
            && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var number = ImageIndex(Text(row, "image"));
                var role = NormalizeRole(Text(row, "role"));
                if (number > 0 && role.Length > 0) roles[number] = role;
            }
        }
        if (root.TryGetProperty("supplied_mapping", out var mapping)
            && mapping.ValueKind == JsonValueKind.Object)
        {
            var identity = ImageIndex(Text(mapping, "identity"));
            if (identity > 0) roles.TryAdd(identity, "identity");
            AddMapped(mapping, "looks", "complete_look", roles);
            AddMapped(mapping, "product_details", "product_detail", roles);
            AddMapped(mapping, "products", "product_detail", roles);
        }
        return roles;
    }

    /// <summary>
    /// Builds subjects from the first source that yields any: root subjects, then
    /// supplied_mapping.subjects, then pet images. Slots are 1-based in the order subjects are
    /// added.
    /// </summary>
    static IReadOnlyList<LongVideoIntentSubject> ReadSubjects(
        JsonElement root,
        IReadOnlyDictionary<int, string> roles,
        IReadOnlyList<LongVideoIntentSegment> segmentsBeforeSplit,
        IReadOnlyList<LongVideoIntentSegment> finalSegments)
    {
        var subjects = new List<LongVideoIntentSubject>();
        if (root.TryGetProperty("subjects", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var images = ReadImageNumbers(row, "images");
                // Falls back to the single image field only when the images array yields no
                // positive number.
                if (images.Count == 0)
                {
                    var image = ImageIndex(Text(row, "image"));
                    if (image > 0) images = new[] { image };
                }
                if (images.Count == 0) continue;
                var kind = NormalizeSubjectKind(Text(row, "kind"));
                var label = Text(row, "label").Trim();
                var description = Text(row, "description").Trim();
                if (description.Length == 0) description = Text(row, "notes").Trim();
                // Segment numbers are 1-based positions in segmentsBeforeSplit; numbers outside
                // that range are ignored.
                var original = ReadIntNumbers(row, "segments");
                var mapped = new List<int>();
                foreach (var number in original)
                {
                    if (number <= 0 || number > segmentsBeforeSplit.Count) continue;
                    var before = segmentsBeforeSplit[number - 1];
                    foreach (var final in finalSegments)
                    {
                        // Maps onto every final segment that overlaps by more than 0.01s. Example:
                        // pre-merge segment 2 at 10–40, split into final 3 (10–25) and final 4
                        // (25–40), maps to [3, 4]; a final segment that ends exactly at 10 is not
                        // included.
                        if (final.Start < before.End - 0.01 && final.End > before.Start + 0.01)
                            mapped.Add(final.Index);
                    }
                }
                mapped = mapped.Distinct().OrderBy(index => index).ToList();
                subjects.Add(new LongVideoIntentSubject
                {
                    Slot = subjects.Count + 1,
                    Kind = kind,
                    Label = label,
                    ImageNumbers = images,
                    SegmentIndexes = mapped,
                    Description = description.Length == 0 ? null : description
                });
            }
        }
        if (subjects.Count > 0) return subjects;

        if (root.TryGetProperty("supplied_mapping", out var mapping)
            && mapping.ValueKind == JsonValueKind.Object
            && mapping.TryGetProperty("subjects", out var suppliedSubjects)
            && suppliedSubjects.ValueKind == JsonValueKind.Array)
        {
            // used stops one image from belonging to two subjects. A row of kind person takes
            // every subject_person image still free, so a second person row finds none left and
            // falls back to its own image field.
            var used = new HashSet<int>();
            foreach (var row in suppliedSubjects.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var kind = NormalizeSubjectKind(Text(row, "kind"));
                var role = "subject_" + kind;
                var images = roles
                    .Where(pair => string.Equals(pair.Value, role, StringComparison.Ordinal) && !used.Contains(pair.Key))
                    .Select(pair => pair.Key)
                    .OrderBy(number => number)
                    .ToList();
                if (images.Count == 0)
                {
                    var image = ImageIndex(Text(row, "image"));
                    if (image > 0 && !used.Contains(image))
                        images.Add(image);
                }
                if (images.Count == 0) continue;
                foreach (var image in images) used.Add(image);
                var original = ReadIntNumbers(row, "segments");
                var mapped = new List<int>();
                foreach (var number in original)
                {
                    if (number <= 0 || number > segmentsBeforeSplit.Count) continue;
                    var before = segmentsBeforeSplit[number - 1];
                    foreach (var final in finalSegments)
                    {
                        if (final.Start < before.End - 0.01 && final.End > before.Start + 0.01)
                            mapped.Add(final.Index);
                    }
                }
                subjects.Add(new LongVideoIntentSubject
                {
                    Slot = subjects.Count + 1,
                    Kind = kind,
                    Label = Text(row, "label").Trim(),
                    ImageNumbers = images,
                    SegmentIndexes = mapped.Distinct().OrderBy(index => index).ToList(),
                    Description = Text(row, "notes").Trim() is { Length: > 0 } notes ? notes : null
                });
            }
            if (subjects.Count > 0) return subjects;
        }

        // Last fallback: images whose role is pet_identity, plus images from a
        // supplied_mapping.pets array, form one pet subject. Rows without digits add 0, which the
        // positive filter below removes.
        var pets = roles.Where(pair => string.Equals(pair.Value, "pet_identity", StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToHashSet();
        if (root.TryGetProperty("supplied_mapping", out var legacyMapping)
            && legacyMapping.ValueKind == JsonValueKind.Object
            && legacyMapping.TryGetProperty("pets", out var legacyPets)
            && legacyPets.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in legacyPets.EnumerateArray())
            {
                if (row.ValueKind == JsonValueKind.Object) pets.Add(ImageIndex(Text(row, "image")));
            }
        }
        var petImages = pets.Where(image => image > 0).OrderBy(image => image).ToArray();
        if (petImages.Length > 0)
            subjects.Add(new LongVideoIntentSubject { Slot = 1, Kind = "pet", Label = "宠物", ImageNumbers = petImages });
        return subjects;
    }

    /// <summary>
    /// Accepts numbers, or strings whose digits ImageIndex extracts; drops non-positive values,
    /// removes duplicates and sorts ascending.
    /// </summary>
    static IReadOnlyList<int> ReadImageNumbers(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<int>();
        return value.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.String
                ? ImageIndex(item.GetString() ?? "")
                : item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var image) ? image : 0)
            .Where(index => index > 0)
            .Distinct()
            .OrderBy(index => index)
            .ToArray();
    }

    /// <summary>
    /// Unlike ReadImageNumbers, strings must parse as whole integers: "3" works, while "segment 3"
    /// gives 0 and is dropped.
    /// </summary>
    static IReadOnlyList<int> ReadIntNumbers(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<int>();
        return value.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number
                : item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), out var parsed) ? parsed
                : 0)
            .Where(index => index > 0)
            .Distinct()
            .OrderBy(index => index)
            .ToArray();
    }

    /// <summary>
    /// Any unrecognized or empty kind becomes pet.
    /// </summary>
    static string NormalizeSubjectKind(string kind)
    {
        var value = (kind ?? "").Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        return value switch
        {
            "person" or "people" or "human" or "woman" or "child" or "man" or "人物" => "person",
            "object" or "物品" or "商品" or "product" or "prop" or "item" => "object",
            _ => "pet"
        };
    }

    /// <summary>
    /// Keys are trimmed maps_to look ids. supplied_mapping.looks is read before supplied_images, so
    /// its image comes first and becomes the LookImageNumbers pick.
    /// </summary>
    static Dictionary<string, List<int>> ReadLookGroups(JsonElement root)
    {
        var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("supplied_mapping", out var mapping)
            && mapping.ValueKind == JsonValueKind.Object
            && mapping.TryGetProperty("looks", out var looks)
            && looks.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in looks.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                AddLookImage(groups, Text(row, "maps_to").Trim(), ImageIndex(Text(row, "image")));
            }
        }
        if (root.TryGetProperty("supplied_images", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                // Only rows whose normalized role is complete_look join a look group here; product
                // roles are collected in ReadLookProductGroups.
                if (!string.Equals(NormalizeRole(Text(row, "role")), "complete_look", StringComparison.Ordinal)) continue;
                AddLookImage(groups, Text(row, "maps_to").Trim(), ImageIndex(Text(row, "image")));
            }
        }
        return groups;
    }

    /// <summary>
    /// Built like ReadLookGroups, but from product_details mapping rows and from supplied_images
    /// rows whose normalized role is one of the four product roles.
    /// </summary>
    static Dictionary<string, List<int>> ReadLookProductGroups(JsonElement root)
    {
        var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("supplied_mapping", out var mapping)
            && mapping.ValueKind == JsonValueKind.Object
            && mapping.TryGetProperty("product_details", out var details)
            && details.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in details.EnumerateArray())
            {
                if (row.ValueKind == JsonValueKind.Object)
                    AddLookImage(groups, Text(row, "maps_to").Trim(), ImageIndex(Text(row, "image")));
            }
        }
        if (root.TryGetProperty("supplied_images", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var role = NormalizeRole(Text(row, "role"));
                if (role is not ("product_front" or "product_back" or "product_detail" or "independent_product")) continue;
                AddLookImage(groups, Text(row, "maps_to").Trim(), ImageIndex(Text(row, "image")));
            }
        }
        return groups;
    }

    /// <summary>
    /// Ignores a non-positive image or a blank look id, and keeps the order first seen without
    /// repeating an image.
    /// </summary>
    static void AddLookImage(Dictionary<string, List<int>> groups, string look, int image)
    {
        if (image <= 0 || look.Length == 0) return;
        if (!groups.TryGetValue(look, out var numbers))
        {
            numbers = new List<int>();
            groups[look] = numbers;
        }
        if (!numbers.Contains(image)) numbers.Add(image);
    }

    /// <summary>
    /// TryAdd keeps any role already set, so earlier sources take precedence over this one.
    /// </summary>
    static void AddMapped(JsonElement parent, string property, string fallbackRole, Dictionary<int, string> roles)
    {
        if (!parent.TryGetProperty(property, out var rows) || rows.ValueKind != JsonValueKind.Array) return;
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            var number = ImageIndex(Text(row, "image"));
            if (number <= 0) continue;
            var role = NormalizeRole(Text(row, "role"));
            roles.TryAdd(number, role.Length == 0 ? fallbackRole : role);
        }
    }

    /// <summary>
    /// Keeps all digits and parses them together: "image 2" gives 2, "img1-3" gives 13. No digits,
    /// or a number too big for int, gives 0.
    /// </summary>
    static int ImageIndex(string value)
    {
        return int.TryParse(new string(value.Where(char.IsDigit).ToArray()), out var number) ? number : 0;
    }

    /// <summary>
    /// Lower-cases the role and turns spaces and hyphens into underscores before matching synonyms,
    /// so "Close-Up" becomes product_detail. Unmatched values pass through in that normalized form,
    /// and blank input gives "".
    /// </summary>
    static string NormalizeRole(string role)
    {
        var value = role.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        return value switch
        {
            "identity" or "portrait" or "identity_portrait" or "face" => "identity",
            "look" or "complete_look" or "outfit" or "model" or "model_photo" => "complete_look",
            "product_front" or "front_product" or "front" => "product_front",
            "back" or "product_back" or "back_product" => "product_back",
            "close_up" or "detail" or "product_detail" or "closeup" => "product_detail",
            "object" or "single_product" or "product" or "independent_product" => "independent_product",
            "animal" or "pet_identity" or "pet" or "animal_identity" or "pet_protagonist" => "pet_identity",
            "subject_person" => "subject_person",
            "subject_pet" => "subject_pet",
            "subject_object" => "subject_object",
            "unused" or "ignore" or "duplicate" or "irrelevant" => "unused",
            _ => value
        };
    }

    /// <summary>
    /// String values come back unquoted; numbers and other kinds give their JSON text, so 3 becomes
    /// "3". A missing property or a non-object element gives "".
    /// </summary>
    static string Text(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString()
            : "";
    }

    /// <summary>
    /// Takes JSON numbers or numeric strings in invariant culture, so "2.5" parses and "2,5" falls
    /// back. Anything else, or a missing property, gives the fallback.
    /// </summary>
    static double Number(JsonElement element, string name, double fallback = 0)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            ? number
            : fallback;
    }

    /// <summary>
    /// Only a literal JSON true counts; the string "true" reads as false.
    /// </summary>
    static bool Bool(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.True;
    }
}
