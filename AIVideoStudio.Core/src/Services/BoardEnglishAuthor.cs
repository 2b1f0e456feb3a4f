/*
 * Turns a saved style analysis, target product facts and target images (plus optional style
 * images) into one English JSON block from a single vision-model call, then parses it into a
 * BoardEnglishContent. CacheKey hashes every input into a key. AuthorAsync lets only one caller
 * per key run at a time. AuthorCoreAsync first tries a cache file named after that key; otherwise
 * it authorizes billing, calls the model, then voids or settles the charge, repairs leftover CJK
 * text on platform-paid runs, parses the reply and writes the cache. Parse reads the fields with
 * fallbacks and drops look directions that break the target's wearing role. Callers must pass the
 * CacheKey result as cacheKey, because AuthorAsync never recomputes it.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

// ONE author call per Board gen, producing the ENTIRE English target-side block from the saved
// style analysis text (may be Chinese) + target product facts + target product images
// (+ optional style reference images).

public static class BoardEnglishAuthor
{
    /// <summary>
    /// Version is the first line of the hashed text, so raising it changes every cache key and old
    /// cache files are simply never looked up again.
    /// </summary>
    public const int Version = 14;

    // Cache key: version + style name + style text + target scope + target facts + image hashes.

    public static string CacheKey(string styleName, string styleAnalysisText, string targetScope, string targetFacts, IEnumerable<string> targetImagePaths, IEnumerable<string>? styleImagePaths = null)
    {
        // Fields are joined with '\n' in a fixed order. Reordering or adding a field changes every
        // key, just as a Version bump does.
        var text = new StringBuilder()
            .Append(Version).Append('\n')
            .Append(styleName).Append('\n')
            .Append(styleAnalysisText).Append('\n')
            .Append(targetScope).Append('\n')
            .Append(targetFacts);
        // Target hashes are appended before style hashes under different role tags, so the same
        // image used in both roles still adds two distinct lines.
        AppendImageHashes(text, "target", targetImagePaths);
        // A null style list is treated as empty, so null and an empty list produce the same key.
        AppendImageHashes(text, "style", styleImagePaths ?? Array.Empty<string>());
        // The key is the SHA-256 of the UTF-8 text as 64 uppercase hex characters, and it doubles
        // as the cache file name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Adds one "role:filename:hash" line per image so that changing an image's content changes the
    /// key.
    /// </summary>
    private static void AppendImageHashes(StringBuilder text, string role, IEnumerable<string> paths)
    {
        // Paths are sorted ordinally, so the key does not depend on the order the caller lists
        // images in. Only the file name and content hash enter the text, so the same file in
        // another folder gives the same key.
        foreach (var path in paths.OrderBy(value => value, StringComparer.Ordinal))
        {
            // A missing file contributes "missing" instead of throwing. The key is therefore
            // stable while the file is absent and changes once it appears. Existing files are read
            // whole into memory to hash.
            var hash = File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "missing";
            text.Append('\n').Append(role).Append(':').Append(Path.GetFileName(path)).Append(':').Append(hash);
        }
    }

    // Single-flight guard per cache key: a retry waits for the in-flight fetch and then reuses its cached output.

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    /// <summary>
    /// Public entry point. It serializes work per cache key so that a retry racing an in-flight
    /// request reuses that request's cache file instead of paying for a second model call.
    /// </summary>
    public static async Task<BoardEnglishContent> AuthorAsync(HttpClient http, CloudBillingClient billing, string cacheDirectory, string cacheKey, string styleName, string styleAnalysisText, string targetScope, string targetFacts, IReadOnlyList<string> targetImagePaths, Action<string>? log, CancellationToken cancellationToken, bool platformPaid = true, IReadOnlyList<string>? styleImagePaths = null)
    {
        // There is one SemaphoreSlim per distinct key with a count of one. Keys are compared
        // ordinally, matching the hex key format.
        var gate = Gates.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        // If cancellation fires while waiting, the exception is thrown before the try block, so no
        // Release happens for a slot that was never taken.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second caller for the same key enters only after the first has finished, and then
            // finds the cache file written by the first.
            return await AuthorCoreAsync(http, billing, cacheDirectory, cacheKey, styleName, styleAnalysisText, targetScope, targetFacts, targetImagePaths, log, cancellationToken, platformPaid, styleImagePaths).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally means a failed or cancelled call does not block later callers
            // for the same key.
            gate.Release();
        }
    }

    /// <summary>
    /// Order matters here: cache lookup first, then billing authorization, the model call, settling
    /// or voiding, optional CJK repair, Parse, and only then the cache write.
    /// </summary>
    private static async Task<BoardEnglishContent> AuthorCoreAsync(HttpClient http, CloudBillingClient billing, string cacheDirectory, string cacheKey, string styleName, string styleAnalysisText, string targetScope, string targetFacts, IReadOnlyList<string> targetImagePaths, Action<string>? log, CancellationToken cancellationToken, bool platformPaid, IReadOnlyList<string>? styleImagePaths)
    {
        // Creating the directory up front means both the existence check and the later
        // WriteAllText can rely on it.
        Directory.CreateDirectory(cacheDirectory);
        var cachePath = Path.Combine(cacheDirectory, cacheKey + ".json");
        if (File.Exists(cachePath))
        {
            try
            {
                // The cache holds the already normalized reply. It is re-parsed with chargedCent
                // 0, so a reused result always reports no charge.
                var reused = Parse(File.ReadAllText(cachePath), styleName, targetScope, cacheKey, chargedCent: 0);
                log?.Invoke("搭配图英文 author：复用缓存，不重复收费。");
                return reused;
            }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException)
            {
                log?.Invoke("搭配图英文 author 缓存不可用，重新生成：" + error.Message);
            }
        }
        // Billing options are fetched on every uncached call, so route changes take effect without
        // restarting.
        var options = await billing.GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
        // A null route fails fast with the BoardEnglishAuthorUnavailable code before anything is
        // authorized.
        var candidate = options.ResolveForUsage(false) ?? throw new VideoStudioException("英文搭配提示词 author 线路未配置，无法提交。", "BoardEnglishAuthorUnavailable");
        // This is checked before AuthorizeAsync, so a route without a key never leaves a pending
        // authorization behind.
        if (!candidate.HasApiKey)
        {
            throw new VideoStudioException("英文搭配提示词 author 线路没有 API Key，无法提交。", "BoardEnglishAuthorUnavailable");
        }
        // The authorization is for one call at per-call pricing. PlatformPurpose is set only for
        // platform-paid runs. The reference ID has one-second resolution in local time, so two
        // calls in the same second share it.
        var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
            candidate.ProviderId,
            candidate.ModelId,
            1,
            "board-english-author-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
            BillingMode.PerCall,
            PlatformPurpose: platformPaid ? "board-english" : null), cancellationToken).ConfigureAwait(false);
        // Platform-paid runs log only the usage ID. Customer-paid runs also log the per-call price
        // in cents.
        log?.Invoke($"搭配图英文 author：{candidate.ProviderId}/{candidate.ModelId}，usage={authorization.UsageId}，" + (platformPaid ? "平台承担，不向客户单独收费。" : $"{authorization.PricePerCallCent} 分。"));
        // raw is assigned only inside the try block. Every failure path rethrows, so raw is always
        // set when parsing starts.
        string raw;
        try
        {
            // This dictionary is the fourth VisionModelOptions argument. Its case-insensitive keys
            // let an ExtraBody entry such as "Temperature" replace the default temperature of 0.2.
            var headers = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["temperature"] = 0.2,
            };
            // ExtraBody entries are copied after the default, so a route's own values win over the
            // default.
            if (candidate.ExtraBody is not null && candidate.ExtraBody.Count > 0)
            {
                foreach (var pair in candidate.ExtraBody)
                {
                    headers[pair.Key] = pair.Value;
                }
            }
            // The model-ID test ignores case, but the provider test is exact. This step runs after
            // ExtraBody is copied, so it overrides any "thinking" value the route supplied.
            if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) || candidate.ProviderId == "ark")
            {
                headers["thinking"] = new { type = "disabled" };
            }
            // Output review is off, and the reply is capped at 5000 tokens, enough for the full
            // JSON with five look directions.
            var client = new VisionModelClient(http, log);
            client.ReviewOutput = false;
            client.MaxOutputTokens = 5000;
            // Target images are sent first and style images after them, in the order the user text
            // tells the model to expect. JsonObject asks for a JSON reply.
            raw = await client.WritePromptAsync(new VisionModelOptions(
                candidate.BaseUrl,
                candidate.ModelId,
                authorization.ProviderApiKey,
                headers)
            {
                JsonObject = true,
            }, BuildSystemPrompt(targetScope), UserText(styleName, styleAnalysisText, targetScope, targetFacts, styleImagePaths?.Count > 0),
                targetImagePaths.Select(path => AnalysisMedia.Image(path, "target product reference")).Concat((styleImagePaths ?? Array.Empty<string>()).Select(path => AnalysisMedia.Image(path, "style reference for hairstyle, makeup, silhouette, palette, photography and mood evidence; not identity"))).ToArray(),
                "video_url",
                cancellationToken).ConfigureAwait(false);
            // Platform-paid runs void the authorization even after success, so the customer is
            // never charged. The void uses CancellationToken.None so it still runs if the caller
            // has just cancelled.
            if (platformPaid)
            {
                try
                {
                    await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // A failed void is only logged, because the model output is already in hand
                    // and the board can still be generated.
                    log?.Invoke("搭配图英文 author 作废预授权失败（不影响出图）：" + error.Message);
                }
            }
            else
            {
                // Customer-paid runs settle one unit. If settling throws, the catch below voids
                // the same usage and rethrows.
                await billing.SettleAsync(authorization.UsageId, 1, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // Any failure from the model call or from settling releases the authorization and then
            // rethrows the original exception. CancellationToken.None keeps this cleanup from
            // being skipped by cancellation.
            await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Models sometimes wrap JSON in markdown fences, and those must be removed before
        // validation and parsing.
        var normalized = StripFences(raw);
        // Free (platform-paid) Board runs must be English-only: repair any residual CJK.
        if (platformPaid && EnglishAuthorRepair.ContainsCjk(normalized))
        {
            log?.Invoke("搭配图英文 author 输出残留中文，正在翻译修复…");
            // The repaired text is fence-stripped again, since the repair call can also return
            // fenced output.
            normalized = StripFences(await EnglishAuthorRepair.RepairAsync(http, billing, candidate, normalized, "board-english-author-repair-", log, cancellationToken, null).ConfigureAwait(false));
        }
        // The recorded charge is 0 for platform-paid runs and the authorized per-call price
        // otherwise.
        var parsed = Parse(normalized, styleName, targetScope, cacheKey, platformPaid ? 0 : authorization.PricePerCallCent);
        // Parse runs before the write, so a reply that fails parsing throws and is never cached.
        // Billing has already been settled or voided by that point.
        File.WriteAllText(cachePath, normalized);
        return parsed;
    }

    /// <summary>
    /// Used for both fresh replies and cache reads. Any FormatException, JsonException or
    /// InvalidOperationException thrown here makes a cache file count as unusable.
    /// </summary>
    public static BoardEnglishContent Parse(string authorJson, string fallbackStyleName, string targetScope, string cacheKey, int chargedCent)
    {
        // Validation runs before JSON parsing, and its exceptions propagate unchanged.
        PhotoEnglish.Validate(authorJson);
        using var document = JsonDocument.Parse(authorJson);
        var root = document.RootElement;
        var styleName = ReadOptional(root, "style_name_english", fallbackStyleName);
        // Any character in U+3400–U+9FFF makes the whole name unusable. For example, a name mixing
        // English with one CJK character becomes "Style".
        if (Regex.IsMatch(styleName, @"[\u3400-\u9FFF]"))
        {
            styleName = "Style";
        }
        // target_facts is the only required field. If it is missing, blank or not a string, the
        // whole reply is rejected.
        var targetFacts = Read(root, "target_facts");
        var pattern = ReadOptional(root, "pattern_artwork", "Preserve the target's visible print, pattern, artwork, text, buttons and hardware exactly; do not simplify or redesign them.");
        var summary = ReadOptional(root, "style_summary", "Style name: " + styleName);
        // The resolved role, not the model's raw text, drives both the TOP summary cleanup and the
        // direction filtering below.
        var rawWearingRole = TargetWearingRole.ForScope(targetScope, ReadOptional(root, "target_wearing_role", ""));
        var baseLayer = ReadOptional(root, "base_layer", "");
        // TOP targets must show no second upper item, so summary sentences that talk about
        // layering are removed.
        if (rawWearingRole == "TOP")
        {
            summary = UpperSafeSummary(summary);
        }
        var photography = ReadOptional(root, "photography", "");
        // Photography, summary and style name are passed as extra text for CaptureLookPolicy to
        // read when it resolves capture_look.
        var captureLook = CaptureLookPolicy.Parse(ReadOptional(root, "capture_look", ""), photography + " " + summary + " " + styleName);
        var hairMakeup = ReadOptional(root, "hair_makeup", "");
        hairMakeup = GroomingPolicy.Normalize(hairMakeup);
        // Blank entries are dropped. A non-string item such as a number makes GetString throw
        // InvalidOperationException, which rejects the reply.
        var colorRelationships = root.TryGetProperty("color_relationships", out var relationshipsElement) && relationshipsElement.ValueKind == JsonValueKind.Array
            ? relationshipsElement.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => !string.IsNullOrWhiteSpace(item)).ToArray()
            : Array.Empty<string>();
        // Directions that fail the scope check become empty strings rather than being removed, so
        // positions are kept; Take(5) then truncates. Example: six entries where the second
        // mentions a "second outerwear" for an OUTERWEAR target give ["d1", "", "d3", "d4", "d5"].
        var directions = root.TryGetProperty("look_directions", out var directionsElement) && directionsElement.ValueKind == JsonValueKind.Array
            ? directionsElement.EnumerateArray().Select(item =>
            {
                var text = DirectionText(item);
                return DirectionFitsScope(text, targetScope, rawWearingRole) ? text : "";
            }).Take(5).ToArray()
            : Array.Empty<string>();
        ActionDirection? action = null;
        // An action is built only when "action" is a JSON object. Any other shape leaves it null.
        if (root.TryGetProperty("action", out var actionElement) && actionElement.ValueKind == JsonValueKind.Object)
        {
            // fallback is true only for a literal JSON true. A string "true" counts as false.
            action = new ActionDirection(
                ReadOptional(actionElement, "label", "style_action"),
                ReadOptional(actionElement, "stance_weight", ""),
                ReadOptional(actionElement, "hands_arms", ""),
                ReadOptional(actionElement, "leg_line", ""),
                ReadOptional(actionElement, "torso", ""),
                ReadOptional(actionElement, "head_gaze", ""),
                ReadOptional(actionElement, "expression", ""),
                ReadOptional(actionElement, "source_photo_id", ""),
                actionElement.TryGetProperty("fallback", out var fallbackElement) && fallbackElement.ValueKind == JsonValueKind.True);
            // An action with neither a stance nor arm placement carries no usable pose, so it is
            // discarded.
            if (string.IsNullOrWhiteSpace(action.StanceWeight) && string.IsNullOrWhiteSpace(action.HandsArms))
            {
                action = null;
            }
        }
        // EnsureStanding also receives null when no action survived.
        action = BoardActionPolicy.EnsureStanding(action);
        // authorJson is stored as passed in, which for fresh runs is the fence-stripped and
        // possibly repaired text that is also cached.
        return new BoardEnglishContent(styleName, targetFacts, pattern, summary, photography, captureLook, colorRelationships, hairMakeup, directions, authorJson, cacheKey, chargedCent, rawWearingRole, baseLayer, action);
    }

    /// <summary>
    /// The $$ raw string makes single braces literal, so {{targetScope}} is the only interpolation.
    /// The role names and JSON keys listed here must match the strings Parse reads and compares,
    /// such as "TOP", "OUTERWEAR" and "look_directions".
    /// </summary>
    public static string BuildSystemPrompt(string targetScope) => $$"""
        You are the English author for a fashion styling board image prompt.
        Inputs: the saved style analysis (may be Chinese), target product facts (may be Chinese), and the current target product images.
        Write concise English-only fields. Preserve visual facts; do not invent materials, construction, colors, text or product details.
        The saved style payload may include a profile, job_id and reference IDs; use the profile to understand the analysis version and ignore those IDs in the written fields. The analysis object inside it is the style authority.
        The supplied target images and detail crop are product evidence only. If a person is visible there, that person is fit context only and supplies no identity, face, hair or body facts.
        If SAVED PRODUCT ATTRIBUTES are supplied in the current target facts, they are authoritative saved product facts. Translate category, fit, length, features, summary and declared or selected colors into English target_facts. Preserve stated padding/thickness, material and construction; never replace the saved category with a different garment category or a generic silhouette because the image is ambiguous or the style suggests another item. When attributes are present, target_facts must explicitly name the saved category and state its fit, length and defining features; do not omit the category.
        When style reference images are supplied after the target images, use them for hairstyle shape, makeup, silhouette, palette, photography and mood. If a person appears there, never copy their face, skin tone, hair color, age or ethnicity; explicit identity and hair color come only from the selected identity image. Choose one concrete hairstyle and one concrete makeup look from that visual style evidence.
        Decide capture_look from the style reference images and saved analysis, not from a default camera template. Choose exactly one: camera_studio, camera_editorial, camera_film, phone_selfie, phone_influencer, phone_snapshot.
        phone_selfie = a real phone selfie in the reference (front-facing or mirror); describe the reference's device, not a 3/4 board crop — the board itself is always full-body and uses a phone-in-hand selfie pose with a second phone/friend capturing full body (no selfie stick, no mirror). Only choose it when selfie evidence dominates the style. phone_influencer = rear smartphone camera used by a friend or photographer at conversational distance in the reference; describe the reference's device and candid language, not a 3/4 or medium-full board crop — the board itself is always full-body, and the model does not need to hold or display a phone. phone_snapshot = casual handheld phone camera in the reference; phone is not a prop. camera_studio = professional seamless studio with softbox/strobe. camera_editorial = professional editorial/location camera with controlled lens and light. camera_film = 35mm film or point-and-shoot, grain and direct flash or available light. A phone camera is not a phone prop: do not put a phone in the model's hands unless the chosen action explicitly requires it. One selfie among street/cafe photos does not make the whole style phone_selfie.
        If the saved analysis or reference images mention selfies, mirror selfies, fitting rooms, bathrooms, phones, influencers, bloggers, Instagram or TikTok, or the reference is a 3/4 everyday phone snapshot, choose a phone capture. If the reference is a controlled studio or professional editorial photograph, choose a camera capture. Never default to camera/studio when the reference is a phone photograph. Do not use alternatives or slash options in capture_look.
        capture_look describes how the reference photograph was taken, not the outfit framing in the saved text. A candid 3/4 or medium street/cafe photo with everyday props (coffee, sunglasses), handheld/wide-angle framing and social-media composition is phone_influencer even if the saved text says full-body or film-like color grading. Do not choose camera_editorial merely because the saved text mentions full-body, film-like grading, or moderate background blur.
        Every board is a standing full-body photograph: the model must stand upright with both feet planted and the complete outfit visible from head to shoes, and direction 1 must not read only above the knee. Use the style references for outfit, palette, camera and mood evidence only; never copy a seated, squatting, crouching, kneeling, lying or reclining pose from a reference. Never write squat, crouch, sit, seated, kneel, lying or reclining in the action, stance or leg fields. For phone_influencer, the photograph keeps its candid phone language but still shows the complete standing outfit from head to shoes. Do not propose a look whose completeness depends on a crop; the full outfit is the board's job.
        Target body region is {{targetScope}}. First decide the target's actual wearing role from the target images and facts: TOP, OUTERWEAR, DRESS, LOWER, FULL_BODY, SET or ACCESSORY. Do not assume the target is a TOP merely because it covers the upper body.
        A TOP is worn as the main upper garment: it is the only upper-body garment; no inner top, no second top and no outerwear over it.
        OUTERWEAR is designed to be worn over another garment and may open or close over the body. It is the only outerwear. Plan exactly one simple base top underneath it (a plain top, tee or knit) with a concrete color, material and cut. The base top must stay fully under the target and must not cover the target's front placket, collar, opening, hardware, print or defining details. Do not add a second outerwear or any outer layer between the camera and the target. The target may be worn open or closed.
        A DRESS covers the body as one garment: it is the only body-covering garment; only footwear and carried accessories are allowed.
        LOWER means the target is the only lower-body garment; an upper companion is allowed but must not cover the target.
        FULL_BODY or SET means no other body-covering item; only footwear and carried accessories.
        ACCESSORY is worn or carried; the outfit is companion styling and must not cover the target.
        Never add a garment that covers the target's primary visible face, print, pattern, placket or construction. Use "base top" or "inner top" for outerwear; do not use the words layering or layered in look directions.
        For TOP, DRESS, FULL_BODY and SET targets, do not mention, conditionally allow or tell the reader to ignore an inner, under or outer upper item; omit it entirely. For OUTERWEAR, the base top is required: describe it once, keep it under the target, and never make it a second outerwear.
        The target's print, pattern, artwork, text, buttons, hardware and construction are product truth: describe the exact visible structure, placement, colors and counts; do not simplify, redesign or invent them.
        Target facts must state the target's actual length/coverage, hem position, shoulder width/drop, sleeve length/width, body width/volume, collar and the exact front closure type (button, snap, zip or buckle) with visible hardware and counts as visible in the target images. Do not describe a shorter, longer, narrower or more oversized version suggested by the style.
        The target's own length, hem position, shoulder drop, sleeve length/width and body volume are locked. Never propose shortening, cropping, lengthening, oversizing, slimming or tucking the target to fit the style or look direction; only non-target pieces and the target's open/closed state may change.
        hair_makeup must be one concrete grooming direction, never a menu. Include exactly one hairstyle: length, parting, texture/curl, volume, up/down and fringe. Include exactly one makeup look: brows, eyes (shadow/liner/lashes), blush tone/placement and lip color/finish. Read blush, eye and lip colours from the actual style reference; never default to a generic blush, eyeshadow or lip colour when the reference shows another tone. Do not use "or", "either", slash alternatives or option lists. The identity image supplies face and hair color only; choose a hairstyle that replaces its current length, parting and texture.
        Output JSON only with keys: style_name_english, target_facts, pattern_artwork, style_summary, photography, capture_look, color_relationships (array), hair_makeup, target_wearing_role, base_layer, action (object), look_directions (array of exactly 5 entries).
        action must be one concrete standing action visible in the style reference images (or two neutral standing fallback options; pick one with fallback=true when there is no reliable standing action evidence). The model must stand upright with both feet planted; never return a seated, squatting, crouching, kneeling, lying or reclining action. Fields: label, stance_weight, hands_arms, leg_line, torso, head_gaze, expression, source_photo_id, fallback. Describe body language only; never copy the reference person's face, identity, hair color, age or garments. Capture controls camera angle/medium only; do not encode a generic pose in capture.
        target_wearing_role must be exactly one of TOP, OUTERWEAR, DRESS, LOWER, FULL_BODY, SET, ACCESSORY. base_layer is required for OUTERWEAR and must be one concrete base top (color, material, cut); leave it an empty string for every other role.
        Each entry may be a string, or an object with the fields description, silhouette_length_volume, colors_materials, footwear, carried_accessory and wearing_relationships. Use every relevant field; keep every entry a complete outfit direction.
        Each look direction must be a clearly distinct, complete outfit direction in non-target wearing roles: specify silhouette/length/volume, colors/materials, footwear, carried accessory and wearing relationships. Do not add any item in the target's wearing role and never cover the target. For OUTERWEAR, include the authored base top in every direction. No Chinese characters, no markdown, no commentary.
        For the hero look, companion geometry must be concrete. For trousers or skirts, state the rise/waist placement, hip/thigh width, leg opening, taper, length, hem/cuff, pooling/stacking and fabric weight/drape; never write only "wide-leg" or "loose". For footwear and bags, state volume and shape. A companion described as wide-leg and pooling must remain genuinely wide, long and pooling; do not substitute a straight, slim, cropped or cuffed version.
        Direction 1 is the hero look. It must be unmistakably specific to this saved style: use the style's own palette, silhouette, materials, accessory language and mood. Name at least one concrete palette or material choice and one silhouette or accessory choice taken from this style analysis. Do not use a generic lower-body, footwear and bag formula that would fit another similar style unchanged. If direction 1 could be reused for a different style without edits, replace it with a style-specific direction.
        The five directions must be distinct from one another; directions 2-5 must vary silhouette, color/material or accessory language, not repeat direction 1 with cosmetic changes.
        Every direction must obey the target's wearing role. TOP: no direction may mention any additional body-covering item above the waist, including an inner, base or under piece; describe only the target's own open, closed, zipped or tucked state. OUTERWEAR: every direction must include exactly one base top under the target and no second outerwear. LOWER: an upper companion is allowed only if it does not cover the target; never add a second lower-body garment. For FULL_BODY or SET, only footwear and carried accessories are allowed. For DRESS, only footwear and carried accessories are allowed. For ACCESSORY, the outfit must not cover the target.
        """;

    /// <summary>
    /// The analysis text and facts are inserted verbatim. The last line depends on whether any
    /// style image paths were supplied; null counts as none.
    /// </summary>
    private static string UserText(string styleName, string styleAnalysisText, string targetScope, string targetFacts, bool hasStyleImages) => $"""
        Style name: {styleName}
        Target body region: {targetScope}
        Decide target_wearing_role from the target images and facts, not from the body region alone. If it is OUTERWEAR, also author the one required base top in base_layer.
        Saved style analysis or style description:
        {styleAnalysisText}
        Current target product facts:
        {targetFacts}
        {(hasStyleImages ? "Style reference images follow the target images. Use their person for hairstyle shape, makeup, silhouette, palette and mood only; do not copy face, skin tone, hair color, age or ethnicity." : "No style reference image is supplied; use the saved style text as evidence.")}
        """;

    /// <summary>
    /// Rejects a field that is missing, not a string, or only whitespace, using FormatException so
    /// that cache reads fall back to regeneration.
    /// </summary>
    private static string Read(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new FormatException("English author field missing: " + name);
        }
        return value.GetString()!;
    }

    /// <summary>
    /// Unlike Read, it never throws for a wrong type: a number or an object in a text field simply
    /// yields the fallback.
    /// </summary>
    private static string ReadOptional(JsonElement root, string name, string fallback)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            return fallback;
        }
        return value.GetString()!;
    }

    /// <summary>
    /// Strings pass through unchanged, and other non-object kinds give "". Objects are flattened as
    /// "Label: value" pairs in property order, joined by spaces. Example: {"footwear":"white
    /// loafers","colors_materials":["ivory","linen"]} becomes "Footwear: white loafers Colors and
    /// materials: ivory; linen".
    /// </summary>
    private static string DirectionText(JsonElement item)
    {
        if (item.ValueKind == JsonValueKind.String)
        {
            return item.GetString() ?? "";
        }
        if (item.ValueKind != JsonValueKind.Object)
        {
            return "";
        }
        var parts = new List<string>();
        foreach (var property in item.EnumerateObject())
        {
            var value = DirectionValue(property.Value);
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add(DirectionLabel(property.Name) + ": " + value);
            }
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Arrays are flattened recursively with "; " and their blank parts dropped. Nested objects and
    /// null give "", so their content is lost.
    /// </summary>
    private static string DirectionValue(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? "";
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            return string.Join("; ", value.EnumerateArray().Select(DirectionValue).Where(part => !string.IsNullOrWhiteSpace(part)));
        }
        if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
        {
            return value.ToString();
        }
        return "";
    }

    private static string DirectionLabel(string key)
    {
        // Removing underscores and hyphens and lowercasing means "Carried-Accessory",
        // "carried_accessory" and "carriedAccessory" all map to the same label.
        var normalized = key.Replace("_", "").Replace("-", "").ToLowerInvariant();
        return normalized switch
        {
            "description" or "summary" or "look" => "Look",
            "silhouettelengthvolume" or "silhouette" or "length" or "volume" => "Silhouette, length and volume",
            "bottoms" or "bottom" => "Bottoms",
            "colors" or "colorsmaterials" or "colormaterial" or "materials" => "Colors and materials",
            "shoe" or "footwear" or "shoes" => "Footwear",
            "accessories" or "accessory" or "carriedaccessory" or "carriedaccessories" => "Carried accessory",
            "wearingrelationships" or "wearingrelationship" => "Wearing relationship",
            "details" or "detail" => "Details",
            _ => Humanize(key)
        };
    }

    /// <summary>
    /// Used only for unknown keys. Example: "pose_note" becomes "Pose Note", while "hairStyle",
    /// with no separator, becomes "HairStyle".
    /// </summary>
    private static string Humanize(string key)
    {
        var words = key.Replace('-', '_').Split('_', StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries guarantees each part has at least one character, so part[0] cannot go
        // out of range.
        return string.Join(' ', words.Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
    }

    /// <summary>
    /// Returns false for blank text. OUTERWEAR rejects only explicit second-outerwear wording, and
    /// roles other than TOP and OUTERWEAR always pass. For TOP, explicit bare or no-inner-layer
    /// wording is accepted first; after that, any wording that implies another upper item is
    /// rejected.
    /// </summary>
    private static bool DirectionFitsScope(string direction, string targetScope, string wearingRole)
    {
        if (string.IsNullOrWhiteSpace(direction))
        {
            return false;
        }
        if (wearingRole == "OUTERWEAR")
        {
            return !Regex.IsMatch(direction, @"\b(second|another|additional)\s+(outerwear|outer\s+layer)\b", RegexOptions.IgnoreCase);
        }
        if (wearingRole != "TOP")
        {
            return true;
        }
        // This must run before the layer checks. "no inner layer" also matches the inner-layer
        // pattern below, so checking it first keeps wording that confirms a single top.
        if (Regex.IsMatch(direction, @"\b(bare\s+(midriff|chest|skin|waist)|no\s+(inner|under|base|second)\s+(layer|top)|without\s+(an?\s+)?(inner|under|base)\s+layer|nothing\s+underneath)\b", RegexOptions.IgnoreCase))
        {
            return true;
        }
        // Matches inner, under or over followed by layer or layers, with an optional space or
        // hyphen, as in "under-layer" or "innerlayer".
        if (Regex.IsMatch(direction, @"\b(inner|under|over)[- ]?layers?\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        if (Regex.IsMatch(direction, @"\b(layering|layered)\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        // Catches phrases such as "another top" or "additional layer" that add a second upper
        // piece.
        if (Regex.IsMatch(direction, @"\b(second|another|additional)\s+(upper|top|layer)\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        var upper = @"(?:shirt|t[- ]?shirt|tee|blouse|top|tank|camisole|bodysuit|turtleneck|polo|sweater|knit|hoodie|sweatshirt|jacket|coat|cardigan|vest|dress|jumpsuit|romper|layer|liner)";
        // Rejects an upper noun followed within four words by under or underneath. For example,
        // "white tee worn under" matches: tee, then "worn", then "under".
        if (Regex.IsMatch(direction, @"\b" + upper + @"\b(?:\s+\w+){0,4}\s+(?:under|underneath)\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        // Rejects the target named as sitting over or under a garment. Example: "jacket worn open
        // over a white tee" matches jacket, two words, "over a", then tee.
        if (Regex.IsMatch(direction, @"\b(target|jacket|garment|piece)\b(?:\s+\w+){0,8}\s+(?:over|under|underneath)\s+(?:a|an|the)\s+(?:[\w-]+\s+){0,3}" + upper + @"\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        // Same idea, but keyed on a wearing verb. Example: "styled over a ribbed tank".
        if (Regex.IsMatch(direction, @"\b(worn|wear|wearing|styled?)\b(?:\s+\w+){0,6}\s+(?:over|under|underneath)\s+(?:a|an|the)\s+(?:[\w-]+\s+){0,3}" + upper + @"\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        // This looser form allows up to 40 characters within one sentence but checks only under
        // and underneath. It catches cases where more than six words separate the verb from
        // "under".
        if (Regex.IsMatch(direction, @"\b(worn|wear|wearing|styled?)\b[^.]{0,40}\b(?:under|underneath)\b\s+(?:a|an|the)\s+(?:[\w-]+\s+){0,3}" + upper + @"\b", RegexOptions.IgnoreCase))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Splits after ., ! or ? followed by whitespace, drops every sentence that mentions layering
    /// or layered, and rejoins the rest with single spaces. If nothing is left, it returns a fixed
    /// default sentence.
    /// </summary>
    private static string UpperSafeSummary(string text)
    {
        var safe = Regex.Split(text, @"(?<=[.!?])\s+")
            .Where(sentence => !Regex.IsMatch(sentence, @"\b(layering|layered)\b", RegexOptions.IgnoreCase))
            .Select(sentence => sentence.Trim())
            .Where(sentence => sentence.Length > 0)
            .ToArray();
        return safe.Length == 0 ? "Relaxed styling with a textured, characterful mood." : string.Join(" ", safe);
    }

    /// <summary>
    /// Only text that starts with ``` is changed. The first line (for example ```json) and
    /// everything from the last ``` onward are removed. Example: "```json\n{…}\n```" becomes "{…}".
    /// </summary>
    private static string StripFences(string text)
    {
        var value = text.Trim();
        if (value.StartsWith("```", StringComparison.Ordinal))
        {
            var firstLine = value.IndexOf('\n');
            var closing = value.LastIndexOf("```", StringComparison.Ordinal);
            // If there is no newline, or no closing fence after the first line, the trimmed text
            // is returned with its opening fence still in place.
            if (firstLine >= 0 && closing > firstLine)
            {
                value = value[(firstLine + 1)..closing].Trim();
            }
        }
        return value;
    }
}
