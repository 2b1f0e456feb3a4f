using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    private static string[] SceneLensFailures(JsonObject scene)
    {
        var failures = new List<string>();
        // A missing Lens object, a Lens that is not an object, and missing fields all give the
        // same single failure.
        if (!(scene["Lens"] is JsonObject sceneLens)
            || Optional(sceneLens["Viewpoint"]) == null
            || Optional(sceneLens["Light"]) == null)
        {
            failures.Add("root Lens.Viewpoint/Light is missing");
        }

        if (scene["Objects"] is JsonArray objects)
        {
            for (var ordinal = 0; ordinal < objects.Count; ordinal++)
            {
                // Entries that are not objects are skipped here. A shot that is not an object, in
                // contrast, is reported as missing its layout.
                if (!(objects[ordinal] is JsonObject item))
                {
                    continue;
                }
                // A missing Role or Description is matched as empty text.
                var role = (Optional(item["Role"]) ?? "").Trim();
                var description = (Optional(item["Description"]) ?? "").Trim();
                if (SceneSurfaceRole.IsMatch(role) || SceneSurfaceObjectText.IsMatch(description))
                {
                    failures.Add($"Objects item {ordinal + 1} is a scene surface, not a real carried or worn object: {description}");
                }
            }
        }
        else if (scene["Objects"] != null)
        {
            failures.Add("Objects must be an array when supplied; leave it out or use an empty array when nothing is visible");
        }

        if (scene["Shots"] is JsonArray shots)
        {
            for (var ordinal = 0; ordinal < shots.Count; ordinal++)
            {
                if (shots[ordinal] is JsonObject shot
                    && shot["Layout"] is JsonObject layout
                    && Optional(layout["Placement"]) != null
                    && Optional(layout["Perspective"]) != null
                    && Optional(layout["Shadow"]) != null)
                {
                    continue;
                }

                // Failures are numbered from 1. Each failing shot adds one entry.
                failures.Add($"shot {ordinal + 1} Layout.Placement/Perspective/Shadow is missing");
            }
        }

        // An empty array means no failures were found. A missing Shots or Objects array adds
        // nothing.
        return failures.ToArray();
    }

    // Two spellings of one movement must not cost two image edits.
    private static string NormalizeAction(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        // Lowercase words split on anything that is not a-z or 0-9, with stop words dropped. For
        // example, "Raise-LEFT  hand!" gives "raise left hand" when none of these is a stop word.
        // Non-Latin letters act as separators.
        return string.Join(" ", Regex.Split(text.ToLowerInvariant(), @"[^a-z0-9]+")
            .Where(word => word.Length > 0 && !ActionStopWords.Contains(word)));
    }

    /// <summary>
    /// The pose notes of a saved analysis. Taken only from data stored under the named
    /// key, never by searching arbitrary model prose.
    /// </summary>
    private static string PoseEvidence(string savedStyleEvidence)
    {
        if (string.IsNullOrWhiteSpace(savedStyleEvidence))
        {
            return "";
        }
        try
        {
            using var document = JsonDocument.Parse(savedStyleEvidence);
            // Any break along Direction.Brief.pose_and_expression, or a value of the wrong kind,
            // gives empty evidence instead of an error.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("Direction", out var direction)
                || direction.ValueKind != JsonValueKind.Object
                || !direction.TryGetProperty("Brief", out var brief)
                || brief.ValueKind != JsonValueKind.Object
                || !brief.TryGetProperty("pose_and_expression", out var poses)
                || poses.ValueKind != JsonValueKind.Array)
            {
                return "";
            }
            // Only non-blank string items are kept. Numbers, objects and nulls are skipped.
            var poseItems = poses.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToArray();
            return string.Join("; ", poseItems);
        }
        catch (JsonException)
        {
            // Text that is not valid JSON gives empty evidence.
            return "";
        }
    }

    /// <summary>
    /// Saved analyses may still hold Chinese pose prose, and the observation model copies
    /// it instead of describing the reference, so such evidence is marked for translation
    /// at the point it reaches a request. English evidence passes through exactly.
    /// </summary>
    private static string StylePoseEvidenceForAuthor(string savedStyleEvidence)
    {
        var poseEvidence = PoseEvidence(savedStyleEvidence);
        if (poseEvidence.Length == 0)
        {
            return "";
        }
        // One CJK match anywhere marks all of the evidence for translation.
        return CjkText.IsMatch(poseEvidence)
            ? "Chinese source text — translate the meaning into English; never copy its Chinese characters, words or phrases: " + poseEvidence
            : poseEvidence;
    }

    private static string SceneCacheKey(StyleOutfitAuthorRequest request, string referenceSha)
    {
        // Versions the inventory's identity rules (stool/wall are scene, not carried).
        return StyleOutfitSessionPreparation.TextDigest(15 + "|" + FastPlanVersion + "|" + referenceSha + "|" + request.Instructions + "|" + request.DataJson);
    }

    // One scene observation per reference, however many fast plans are in flight.
    private static async Task<SceneAnswer> AuthorSceneSharedAsync(
        string key,
        StyleOutfitAuthorRequest request,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author)
    {
        try
        {
            // The caller's token is not passed, so one caller cancelling cannot abort an
            // observation other plans are waiting on.
            var response = await author(request, 1, CancellationToken.None).ConfigureAwait(false);
            var answer = new SceneAnswer(Parse(response.Raw, "scene"), response.Receipt, DateTimeOffset.UtcNow, false);
            PruneSceneCache();
            // The answer is cached before the flight is removed. That way there is no moment when
            // neither the cache nor the flight holds it.
            SceneCache[key] = answer;
            SceneFlights.TryRemove(key, out _);
            return answer;
        }
        catch
        {
            SceneFlights.TryRemove(key, out _);
            throw;
        }
    }

    /// <summary>
    /// Product evidence never depends on the scene or the reference beyond the structured
    /// data, the instructions and the catalog images themselves, so every plan for the same
    /// combination can share one observation. Media order is part of the key.
    /// </summary>
    private static string ProductCacheKey(StyleOutfitAuthorRequest request)
    {
        // Versions the roster's display-name rules (jacket vs blazer).
        return StyleOutfitSessionPreparation.TextDigest(15 + "|" + FastPlanVersion + "|" + request.Instructions + "|" + request.DataJson + "|" + string.Join("|", request.Media.Select(m => m.Sha256)));
    }

    /// <summary>
    /// A stored product observation survives a closed application or a torn-down worker,
    /// so a repeated identical request restates the stored answer without a model call.
    /// Answers older than the cache lifetime, undated answers, and files that cannot be
    /// read or parsed are observed again.
    /// </summary>
    private static bool TryLoadValidatedProduct(string path, Action<string> log, out StyleOutfitAuthorResponse response)
    {
        response = null;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            // A record whose root is not an object yields a null record, and its Raw lookup then
            // fails the blank check.
            var record = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            var raw = record?["Raw"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            // An undated answer ages out with everything else instead of being trusted
            // forever on the strength of its file name alone.
            var at = DateTimeOffset.TryParse(record["At"]?.GetValue<string>(), out var parsed) ? parsed : DateTimeOffset.MinValue;
            if (DateTimeOffset.UtcNow - at >= SceneCacheTtl)
            {
                return false;
            }
            response = new StyleOutfitAuthorResponse(raw, record["Receipt"]?.GetValue<string>() ?? "");
            return true;
        }
        catch (Exception exception)
        {
            // A reader failure is visible but never fails the plan: the observation simply
            // runs as it would have without the store.
            log?.Invoke("快速搭配：上次的商品观测缓存读不出（" + exception.GetType().Name + "），重新观测。");
            return false;
        }
    }

    private static void SaveValidatedProduct(string path, StyleOutfitAuthorResponse response, Action<string> log)
    {
        try
        {
            // Creates the folder on first save. An existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var record = new JsonObject
            {
                ["Raw"] = response.Raw,
                ["Receipt"] = response.Receipt,
                ["At"] = DateTimeOffset.UtcNow.ToString("O")
            };
            // The record is written to a sibling file and then moved over the target, so a reader
            // sees the old file or the new one, never a partial write.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, record.ToJsonString());
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception)
        {
            // An unstored observation only means this medium observes again next time,
            // so the plan never fails for want of a place to write, but the cause stays visible.
            log?.Invoke("快速搭配：商品观测缓存写入失败（" + exception.GetType().Name + "），下次重试重新观测。");
        }
    }

    // One product observation per selection set, however many plans are in flight.
    private static async Task<StyleOutfitAuthorResponse> AuthorProductSharedAsync(
        string key,
        StyleOutfitAuthorRequest request,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author)
    {
        try
        {
            var response = await author(request, 1, CancellationToken.None).ConfigureAwait(false);
            PruneProductCache();
            ProductCache[key] = new ProductAnswer(response, DateTimeOffset.UtcNow);
            ProductFlights.TryRemove(key, out _);
            return response;
        }
        catch
        {
            ProductFlights.TryRemove(key, out _);
            throw;
        }
    }

    // Bounded so a long-running app with varied selections cannot accumulate every
    // observation it has ever made; a trimmed entry only costs one re-observation.
    private static void PruneProductCache()
    {
        // The keys are copied first so that removal does not run while the dictionary is being
        // enumerated.
        foreach (var key in ProductCache
            .Where(pair => DateTimeOffset.UtcNow - pair.Value.At >= SceneCacheTtl)
            .Select(pair => pair.Key)
            .ToArray())
        {
            ProductCache.TryRemove(key, out _);
        }
        // The loop stops at 15 entries, so the insert that follows leaves at most 16.
        while (ProductCache.Count >= ProductCacheLimit)
        {
            var oldest = ProductCache.OrderBy(pair => pair.Value.At).FirstOrDefault();
            // On an empty dictionary FirstOrDefault gives a default pair with a null key. That
            // ends the loop instead of spinning.
            if (oldest.Key == null)
            {
                return;
            }
            ProductCache.TryRemove(oldest.Key, out _);
        }
    }

    private static void PruneSceneCache()
    {
        foreach (var key in SceneCache.Where(pair => DateTimeOffset.UtcNow - pair.Value.At >= SceneCacheTtl).Select(pair => pair.Key).ToArray())
        {
            SceneCache.TryRemove(key, out _);
        }
        // Same bound as the product cache: at most 16 entries after the following insert.
        while (SceneCache.Count >= SceneCacheLimit)
        {
            var oldest = SceneCache.OrderBy(pair => pair.Value.At).FirstOrDefault();
            if (oldest.Key == null)
            {
                return;
            }
            SceneCache.TryRemove(oldest.Key, out _);
        }
    }

    /// <summary>
    /// The visible waistband rides the lower garment's description. The marker keeps it
    /// recoverable and reads as prose, never structured data.
    /// </summary>
    internal static string WaistbandOf(JsonNode node)
    {
        string text = node is JsonValue value && value.TryGetValue<string>(out var parsed) ? parsed : (node?.ToString() ?? "");
        text = text.Trim();
        // Capped at 200 characters, then trimmed again, so a cut that lands after a space leaves
        // no trailing space.
        return text.Length <= 200 ? text : text[..200].Trim();
    }

    public static string WithWaistband(string description, string role, string waistband)
    {
        // Trailing "." and ";" are dropped so the appended sentence ends in exactly one period.
        var normalized = (waistband ?? "").Trim().TrimEnd('.', ';');
        // An empty note, a garment outside the "lower" family, or a description that already
        // contains the note (ignoring case) returns the description unchanged. This keeps repeated
        // calls from stacking suffixes.
        if (normalized.Length == 0 || LocalPhotoPlan.WearingFamily(role) != "lower"
            || description.Contains(normalized, StringComparison.OrdinalIgnoreCase))
        {
            return description;
        }
        // For example, "Black trousers." with "high rise;" becomes "Black trousers" +
        // WaistbandMarker + "high rise.".
        return description.TrimEnd(' ', '.', ';') + WaistbandMarker + normalized + ".";
    }

    public static string WaistbandSuffixOf(string description)
    {
        var start = description.LastIndexOf(WaistbandMarker, StringComparison.Ordinal);
        // The last marker is used, so any earlier text that merely looks like a marker stays part
        // of the description.
        return start < 0 ? "" : description[(start + WaistbandMarker.Length)..].TrimEnd('.');
    }

    public static string WithoutWaistband(string description)
    {
        var start = description.LastIndexOf(WaistbandMarker, StringComparison.Ordinal);
        // Reverses WithWaistband: the text before the last marker, with the joining punctuation
        // trimmed.
        return start < 0 ? description : description[..start].TrimEnd(' ', '.', ';');
    }

    private static bool ReadsAsBasicsOnly(string text)
    {
        var lower = text.ToLowerInvariant();
        // Any look-garment word outweighs basics words, so the text counts as basics only when no
        // look garment is named.
        return !LookGarmentWords.IsMatch(lower) && BasicsWords.IsMatch(lower);
    }

    private static bool IsLegwear(string role, string description)
    {
        return LegwearWords.IsMatch((role + " " + description).ToLowerInvariant());
    }

    /// <summary>
    /// A generic base layer — leg wear or swim wear — that is not a look garment.
    /// </summary>
    private static bool IsBasicPiece(string role, string description)
    {
        var text = (role + " " + description).ToLowerInvariant();
        // Role and description are matched together, so a word in either one decides.
        return !LookGarmentWords.IsMatch(text) && (BasicsWords.IsMatch(text) || SwimwearWords.IsMatch(text));
    }

    private static JsonObject Parse(string raw, string slot)
    {
        // A reply fenced as ```json loses its whole first line, language tag included, and one
        // closing fence. Unfenced text is parsed as it stands.
        var text = raw.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var newline = text.IndexOf('\n');
            if (newline > 0)
            {
                text = text[(newline + 1)..].Trim();
            }
            if (text.EndsWith("```", StringComparison.Ordinal))
            {
                text = text[..^3].Trim();
            }
        }

        // Parsing falls back in three steps: the whole text, then the outermost brace span, then
        // the first balanced object. Only the first error is reported, because it describes the
        // reply as the model sent it.
        try
        {
            return ParseObject(text);
        }
        catch (Exception firstException)
        {
            // "Here it is: {...}" parses at this step. "{...} note {x}" does not, because the span
            // runs to the note's brace.
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            if (start >= 0 && end > start)
            {
                try { return ParseObject(text[start..(end + 1)]); }
                catch (Exception) { /* fall through to the balanced scan */ }
            }
            // Picky consumers append a note after the object, so the trailing brace
            // is a note's. The JSON may also precede the note, which the outermost
            // brace scan cannot find at all.
            if (FirstBalancedObject(text) is { } candidate && candidate != text)
            {
                try { return ParseObject(candidate); }
                catch (Exception) { /* fall through to the typed failure */ }
            }
            throw new StyleOutfitFastPlanException("fast_observation_invalid", $"The {slot} observation was not valid JSON: {firstException.Message}", firstException);
        }
    }

    /// <summary>
    /// Braces inside JSON strings, including after an escaped quote, do not change the depth. For
    /// example, {"a":"}"} returns the whole object. A text that never closes its first object gives
    /// null.
    /// </summary>
    private static string? FirstBalancedObject(string text)
    {
        var start = text.IndexOf('{');
        if (start < 0)
        {
            return null;
        }
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var ordinal = start; ordinal < text.Length; ordinal++)
        {
            var character = text[ordinal];
            if (inString)
            {
                if (escaped) { escaped = false; }
                else if (character == '\\') { escaped = true; }
                else if (character == '"') { inString = false; }
                continue;
            }
            if (character == '"') { inString = true; }
            else if (character == '{') { depth++; }
            else if (character == '}' && --depth == 0) { return text[start..(ordinal + 1)]; }
        }
        return null;
    }

    private static JsonObject ParseObject(string text)
    {
        using var document = JsonDocument.Parse(text);
        return ToJsonNode(document.RootElement) as JsonObject ?? throw new JsonException("The root value is not an object.");
    }

    private static JsonNode? ToJsonNode(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var objectNode = new JsonObject();
                foreach (var property in element.EnumerateObject())
                {
                    objectNode[property.Name] = ToJsonNode(property.Value);
                }
                return objectNode;
            case JsonValueKind.Array:
                var arrayNode = new JsonArray();
                foreach (var item in element.EnumerateArray())
                {
                    arrayNode.Add(ToJsonNode(item));
                }
                return arrayNode;
            case JsonValueKind.String:
                return JsonValue.Create(element.GetString());
            case JsonValueKind.Number:
                // Rebuilding from the raw text keeps the number exactly as written, with no round
                // trip through double.
                return JsonNode.Parse(element.GetRawText());
            case JsonValueKind.True:
                return JsonValue.Create(true);
            case JsonValueKind.False:
                return JsonValue.Create(false);
            default:
                // JSON null becomes a null node, so the property stays present with a null value.
                return null;
        }
    }

    private static void Write(string path, string contents)
    {
        // A reader that sees a fully written file also sees a durable one: the bytes
        // are flushed to disk before this returns.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        var bytes = System.Text.Encoding.UTF8.GetBytes(contents);
        stream.Write(bytes);
        // Flushing to disk means the bytes are durable before the method returns, not just handed
        // to the OS cache.
        stream.Flush(flushToDisk: true);
    }
}
