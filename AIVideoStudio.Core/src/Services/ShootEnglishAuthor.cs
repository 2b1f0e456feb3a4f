/*
 * Authors a style cover's English shooting content from a per-key JSON cache or one model call.
 * AuthorCoverAsync takes the cache key built by CacheKey and serialises callers per key with a
 * semaphore. It returns a parsable cached file if one exists. Otherwise it resolves the analysis
 * line, opens a platform-purpose authorization, calls the vision model and always voids that
 * authorization. The answer is then fence-stripped, translated when CJK remains, parsed and only
 * then written to the cache. Parse turns the author JSON into ShootEnglishContent, filling absent
 * fields with fallbacks and requiring look_directions.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

// ONE author call per style cover poster: the English shooting language (evolved look, grooming,
// photography, action, cover text) written from the style's direction text and its reference
// photo, cached in the workspace like BoardEnglishAuthor so an unchanged direction is reused.

public static class ShootEnglishAuthor
{
    /// <summary>Part of the cache key; raise it whenever the prompt or the parsing changes.</summary>
    public const int Version = 1;

    /// <summary>
    /// Version + direction kind + name + direction text + scope + target facts + image hashes (by
    /// role, in ordinal order) + the caller's shot options. Uppercase hex SHA-256, also the cache
    /// file name.
    /// </summary>
    public static string CacheKey(CreativeDirectionKind kind, string name, string directionText, string scope, string targetFacts,
        IEnumerable<string> targetImagePaths, IEnumerable<string> styleImagePaths, params object[] options)
    {
        // Each part sits on its own line, and Version comes first so raising it changes every key.
        var text = new StringBuilder().Append(Version).Append('\n').Append(kind).Append('\n').Append(name).Append('\n')
            .Append(directionText).Append('\n').Append(scope).Append('\n').Append(targetFacts);
        // Paths are sorted ordinally per role, so the caller's order does not change the key. Only
        // the file name and a content hash enter the key, so moving an unchanged file keeps it; an
        // absent file records "missing" and changes the key once it appears.
        foreach (var (role, paths) in new[] { ("target", targetImagePaths), ("style", styleImagePaths) })
            foreach (var path in paths.OrderBy(value => value, StringComparer.Ordinal))
                text.Append('\n').Append(role).Append(':').Append(Path.GetFileName(path)).Append(':')
                    .Append(File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "missing");
        // Options enter through their ToString values joined by '|'; with no options the last line
        // is empty.
        text.Append('\n').Append(string.Join("|", options));
        // The result is 64 uppercase hex characters, used as the cache file name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// One gate per cache key, kept for the process lifetime; a second caller with the same key
    /// waits and then finds the file the first caller wrote.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    /// <summary>
    /// Authors the cover's English content. One call per cache key at a time; a cached answer is
    /// reused and reported with chargedCent 0. The text step is platform-paid: its authorization
    /// is voided, so only the two poster images are billed.
    /// </summary>
    public static async Task<ShootEnglishContent> AuthorCoverAsync(HttpClient http, CloudBillingClient billing, string cacheDirectory,
        string cacheKey, string styleName, string directionText, string styleReferencePath, Action<string> log, CancellationToken cancellationToken)
    {
        var gate = Gates.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        // The wait is outside the try, so Release runs only after the gate was actually acquired.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            var cachePath = Path.Combine(cacheDirectory, cacheKey + ".json");
            if (File.Exists(cachePath))
            {
                try
                {
                    // A reused answer is reported with chargedCent 0.
                    var reused = Parse(File.ReadAllText(cachePath), styleName, cacheKey, 0);
                    log("封面英文 author：复用缓存，不重复收费。");
                    return reused;
                }
                catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException)
                {
                    // An unparsable cache file falls through to a fresh call and is overwritten
                    // once the new answer parses.
                    log("封面英文 author 缓存不可用，重新生成：" + error.Message);
                }
            }
            var options = await billing.GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
            // No resolved line or a line without an API key stops with the
            // ShootEnglishAuthorUnavailable code before anything is authorized.
            var candidate = options.ResolveForUsage(false) ?? throw new VideoStudioException("封面英文 author 线路未配置，无法提交。", "ShootEnglishAuthorUnavailable");
            if (!candidate.HasApiKey)
                throw new VideoStudioException("封面英文 author 线路没有 API Key，无法提交。", "ShootEnglishAuthorUnavailable");
            // The request id carries the local time to the second after a fixed prefix.
            var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                candidate.ProviderId, candidate.ModelId, 1, "cover-english-author-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                BillingMode.PerCall, PlatformPurpose: "cover-english"), cancellationToken).ConfigureAwait(false);
            log($"封面英文 author：{candidate.ProviderId}/{candidate.ModelId}，usage={authorization.UsageId}，平台承担。");
            string raw;
            try
            {
                // Temperature 0.2 is a default: ExtraBody entries are applied after it and
                // override it, with keys matched case-insensitively.
                var body = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["temperature"] = 0.2 };
                foreach (var pair in candidate.ExtraBody ?? new Dictionary<string, object?>()) body[pair.Key] = pair.Value;
                // For qwen models or the ark provider, thinking is forced off, replacing any
                // ExtraBody value under that key.
                if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) || candidate.ProviderId == "ark")
                    body["thinking"] = new { type = "disabled" };
                // MaxOutputTokens 5000 leaves room for the full JSON with every look direction;
                // ReviewOutput is off for this call.
                var client = new VisionModelClient(http, log) { ReviewOutput = false, MaxOutputTokens = 5000 };
                raw = await client.WritePromptAsync(new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, authorization.ProviderApiKey, body) { JsonObject = true },
                    SystemPrompt, $"""
                    Style name: {styleName}
                    Style direction (may be Chinese):
                    {directionText}
                    The style reference photo follows. Use it for outfit family, palette, materials, grooming, photography, pose and mood only; never copy the face, identity, exact garments, prints, logos, text or background.
                    """,
                    new[] { AnalysisMedia.Image(styleReferencePath, "style reference for the evolved cover look; not identity") },
                    "video_url", cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Platform-paid: the authorization is voided whether the call worked or not.
                try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception error) { log("封面英文 author 作废预授权失败（不影响出图）：" + error.Message); }
            }
            // Fences are removed before the CJK check so the check and the parse see the bare
            // JSON.
            var normalized = StripFences(raw);
            if (EnglishAuthorRepair.ContainsCjk(normalized))
            {
                log("封面英文 author 输出残留中文，正在翻译修复…");
                // The repaired text is stripped again because the repair answer may come fenced
                // too.
                normalized = StripFences(await EnglishAuthorRepair.RepairAsync(http, billing, candidate, normalized, "cover-english-author-repair-", log, cancellationToken, null).ConfigureAwait(false));
            }
            // Parsed before it is written, so an answer that fails to parse is never cached.
            var parsed = Parse(normalized, styleName, cacheKey, 0);
            // The normalized text is cached, so a later reuse parses exactly what was parsed here.
            File.WriteAllText(cachePath, normalized);
            return parsed;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The keys listed here are the ones Parse reads; a key renamed on one side silently falls back
    /// to its default on the other.
    /// </summary>
    private const string SystemPrompt = """
        You are the English author for a 9:16 fashion cover poster of a saved style.
        There is no fixed target product: evolve ONE complete new look from the style direction and reference photo, preserving its silhouette family, proportion, palette, material character, layering and accessory relationships, without copying exact garments, prints, logos, text, face or background.
        Write concise English-only fields, no Chinese characters, no markdown, no commentary.
        Output JSON only with keys: direction_name, look_facts, pattern_artwork, style_summary, photography, capture_look, color_relationships (array), hair_makeup, look_directions (array, direction 1 = the cover look, complete from head to shoes), action (object with label, stance_weight, hands_arms, leg_line, torso, head_gaze, expression), framing_profile, subject_scale, background, expression_tone, cover_title, cover_subtitle, cover_caption.
        capture_look: exactly one of camera_studio, camera_editorial, camera_film, phone_selfie, phone_influencer, phone_snapshot, read from how the reference was photographed.
        hair_makeup: one concrete hairstyle and one concrete makeup look, never a menu or alternatives.
        framing_profile: one of environmental_wide, editorial_full, three_quarter, half_body, upper_body, beauty_close_up, auto. subject_scale: one of small, medium, large, reference.
        cover_title: a short English poster title (at most 4 words); cover_subtitle: one short English line; cover_caption: one short English caption. No brand names.
        """;

    /// <summary>
    /// PhotoEnglish.Validate runs on the raw text before any field is read; an empty
    /// look_directions array throws FormatException, which the cache path treats as unusable.
    /// </summary>
    public static ShootEnglishContent Parse(string authorJson, string fallbackName, string cacheKey, int chargedCent)
    {
        PhotoEnglish.Validate(authorJson);
        using var document = JsonDocument.Parse(authorJson);
        var root = document.RootElement;
        var name = Text(root, "direction_name", fallbackName);
        var summary = Text(root, "style_summary", "Style name: " + name);
        var photography = Text(root, "photography", "");
        var directions = Strings(root, "look_directions");
        if (directions.Length == 0) throw new FormatException("English author field missing: look_directions");
        ActionDirection? action = null;
        // Action is read only when "action" is an object; ActionFamily stays null unless
        // stance_weight or hands_arms is non-blank.
        if (root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.Object)
            action = new ActionDirection(Text(a, "label", "style_action"), Text(a, "stance_weight", ""), Text(a, "hands_arms", ""),
                Text(a, "leg_line", ""), Text(a, "torso", ""), Text(a, "head_gaze", ""), Text(a, "expression", ""), DerivedFromStyle: true);
        // look_facts falls back to the first look direction and cover_title to the direction name.
        // Capture look is parsed with photography, summary and name as extra hint text.
        return new ShootEnglishContent(name, Text(root, "look_facts", directions[0]),
            Text(root, "pattern_artwork", "No copied prints, logos or text."), summary, photography,
            CaptureLookPolicy.Parse(Text(root, "capture_look", ""), photography + " " + summary + " " + name),
            Strings(root, "color_relationships"), GroomingPolicy.Normalize(Text(root, "hair_makeup", "")), directions,
            authorJson, cacheKey, chargedCent,
            ActionFamily: action is null || string.IsNullOrWhiteSpace(action.StanceWeight) && string.IsNullOrWhiteSpace(action.HandsArms) ? null : [action],
            CompleteOutfitTarget: true, FramingProfile: Text(root, "framing_profile", "auto"), SubjectScale: Text(root, "subject_scale", "reference"),
            Background: Text(root, "background", ""), ExpressionTone: Text(root, "expression_tone", ""),
            CoverTitle: Text(root, "cover_title", name), CoverSubtitle: Text(root, "cover_subtitle", ""), CoverCaption: Text(root, "cover_caption", ""));
    }

    /// <summary>
    /// A missing, non-string or blank value gives the fallback; any other value is trimmed.
    /// </summary>
    private static string Text(JsonElement root, string key, string fallback) =>
        root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim() : fallback;

    /// <summary>
    /// Non-string array items are kept as their raw JSON text, e.g. 3 becomes "3"; blank items are
    /// dropped, and a missing or non-array key gives an empty array.
    /// </summary>
    private static string[] Strings(JsonElement root, string key) =>
        root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString())
                .Where(item => !string.IsNullOrWhiteSpace(item)).ToArray()
            : [];

    /// <summary>
    /// Example: "```json\n{...}\n```" becomes "{...}". With only an opening fence, closing is found
    /// at 0, before the first newline, and the trimmed text comes back unchanged.
    /// </summary>
    private static string StripFences(string text)
    {
        var value = text.Trim();
        if (!value.StartsWith("```", StringComparison.Ordinal)) return value;
        var firstLine = value.IndexOf('\n');
        var closing = value.LastIndexOf("```", StringComparison.Ordinal);
        return firstLine >= 0 && closing > firstLine ? value[(firstLine + 1)..closing].Trim() : value;
    }
}
