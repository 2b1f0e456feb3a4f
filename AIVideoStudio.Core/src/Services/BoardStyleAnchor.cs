/*
 * Pulls representative photo ids out of a style-analysis JSON payload, ranks library photos by how
 * likely their summaries describe a standing full-body shot, and reorders any item list so
 * representative photos lead. The ids from RepresentativePhotoIds are meant to be passed as the
 * preferred list to FullBodyPhotoIds and Prioritize. Every method is static and keeps no state
 * between calls.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class BoardStyleAnchor
{
    public static IReadOnlyList<string> RepresentativePhotoIds(JsonElement stylePayload)
    {
        var ids = new List<string>();
        // The payload must nest style_reference.lightweight_analysis.references as an array; if
        // any level is missing or has the wrong kind, the result is an empty list.
        if (stylePayload.ValueKind != JsonValueKind.Object ||
            !stylePayload.TryGetProperty("style_reference", out var reference) ||
            reference.ValueKind != JsonValueKind.Object ||
            !reference.TryGetProperty("lightweight_analysis", out var analysis) ||
            analysis.ValueKind != JsonValueKind.Object ||
            !analysis.TryGetProperty("references", out var references) ||
            references.ValueKind != JsonValueKind.Array)
        {
            return ids;
        }

        JsonElement representativePhotos;
        // representative_photos is looked for directly on lightweight_analysis first, then inside
        // a nested "analysis" object; if neither holds an array, the result is empty.
        if (!analysis.TryGetProperty("representative_photos", out representativePhotos) ||
            representativePhotos.ValueKind != JsonValueKind.Array)
        {
            if (!analysis.TryGetProperty("analysis", out var nested) ||
                nested.ValueKind != JsonValueKind.Object ||
                !nested.TryGetProperty("representative_photos", out representativePhotos) ||
                representativePhotos.ValueKind != JsonValueKind.Array)
            {
                return ids;
            }
        }

        // Maps each reference's "number" to its photo_id; entries lacking either are skipped, and
        // a repeated number keeps the last photo_id seen.
        var photoIdByPhotoNumber = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in references.EnumerateArray())
        {
            var number = ReadString(entry, "number");
            var photoId = ReadString(entry, "photo_id");
            if (!string.IsNullOrWhiteSpace(number) && !string.IsNullOrWhiteSpace(photoId))
            {
                photoIdByPhotoNumber[number] = photoId;
            }
        }
        foreach (var representative in representativePhotos.EnumerateArray())
        {
            // Each representative adds its own photo_id and then the id mapped from its "photo"
            // number, so {photo:"3"} with a reference {number:"3", photo_id:"A"} adds "A"; Append
            // keeps first-seen order without repeats.
            Append(ids, ReadString(representative, "photo_id"));
            var photoNumber = ReadString(representative, "photo");
            if (!string.IsNullOrWhiteSpace(photoNumber) &&
                photoIdByPhotoNumber.TryGetValue(photoNumber, out var mappedPhotoId))
            {
                Append(ids, mappedPhotoId);
            }
        }
        return ids;
    }

    public static IReadOnlyList<string> FullBodyPhotoIds(
        IEnumerable<StyleLibraryPhoto> photos,
        IReadOnlyList<string>? representativePhotoIds = null)
    {
        var preferred = representativePhotoIds is null
            ? new HashSet<string>()
            : representativePhotoIds.ToHashSet(StringComparer.Ordinal);
        // Sort keys: full-body photos (score ≥ 3) first, then representatives, then higher score,
        // then original position, so ties keep input order.
        return photos
            .Select((photo, index) =>
            {
                var score = FullBodyScore(photo.Summary);
                return (photo.PhotoId, Index: index, Score: score, FullBody: score >= 3, Representative: preferred.Contains(photo.PhotoId));
            })
            .OrderByDescending(item => item.FullBody)
            .ThenByDescending(item => item.Representative)
            .ThenByDescending(item => item.Score)
            .ThenBy(item => item.Index)
            .Select(item => item.PhotoId)
            .ToArray();
    }

    public static int FullBodyScore(string? summary)
    {
        // Scores are additive keyword weights: "full body standing in jeans" gives 4 + 1 + 1 = 6,
        // while "full body, sitting" gives 4 − 8 = −4 and is not full-body.
        var text = (summary ?? "").ToLowerInvariant();
        var score = 0;
        if (ContainsAny(text, "全身", "full body", "full-body", "head to toe", "head-to-toe")) score += 4;
        if (ContainsAny(text, "鞋", "靴", "shoes", "shoe", "boots", "boot")) score += 3;
        if (ContainsAny(text, "拖地", "裤脚", "堆叠", "堆积", "pooling", "stacking", "floor-length", "floor length")) score += 2;
        if (ContainsAny(text, "阔腿裤", "工装裤", "牛仔裤", "长裤", "宽腿裤", "wide-leg", "wide leg", "cargo", "jeans", "trousers", "pants")) score += 1;
        if (ContainsAny(text, "站立", "站在", "街角", "街头", "standing", "street", "sidewalk")) score += 1;
        // 半身裙 is removed before this check so that the longer term does not trigger the 半身
        // penalty.
        if (ContainsAny(text.Replace("半身裙", ""), "半身", "特写", "近景", "大头", "half-body", "half body", "close-up", "close up")) score -= 3;
        if (ContainsAny(text, "蹲", "坐", "跪", "躺", "卧", "席地", "盘腿", "squat", "crouch", "kneel", "seated", "sitting", "lying", "reclining")) score -= 8;
        return score;
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        return values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<T> Prioritize<T>(
        IReadOnlyList<T> items,
        Func<T, string?> photoId,
        IReadOnlyList<string> representativePhotoIds)
    {
        // With nothing to match against, the same list instance is returned unchanged.
        if (items.Count == 0 || representativePhotoIds.Count == 0)
        {
            return items;
        }

        var representative = items
            .Select((item, index) => new { Item = item, Index = index })
            .OrderBy(entry =>
            {
                // Items whose id is blank or not listed get int.MaxValue and sink to the end; for
                // ids [B, A], items A, C, B come out as B, A, C.
                var index = IndexOf(representativePhotoIds, photoId(entry.Item));
                return index < 0 ? int.MaxValue : index;
            })
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Item)
            .ToArray();
        return representative;
    }

    private static int IndexOf(IReadOnlyList<string> values, string? value)
    {
        // Blank ids never match, so such items are never treated as representative.
        if (string.IsNullOrWhiteSpace(value)) return -1;
        for (var index = 0; index < values.Count; index += 1)
        {
            if (string.Equals(values[index], value, StringComparison.Ordinal))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Non-object elements yield null.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // A property that exists but is not a string falls through to the wrapper search instead
        // of returning.
        if (element.TryGetProperty(name, out var direct) && direct.ValueKind == JsonValueKind.String)
        {
            return direct.GetString();
        }
        // Wrappers are searched recursively in this fixed order, and the first non-blank value
        // found wins.
        foreach (var wrapper in new[] { "record", "asset", "data", "payload" })
        {
            if (!element.TryGetProperty(wrapper, out var nested))
            {
                continue;
            }
            var value = ReadString(nested, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }

    private static void Append(List<string> ids, string? photoId)
    {
        if (!string.IsNullOrWhiteSpace(photoId) && !ids.Contains(photoId, StringComparer.Ordinal))
        {
            ids.Add(photoId);
        }
    }
}
