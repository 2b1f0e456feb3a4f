/*
 * Runs a single vision-model pass over a look's outfit images, product images and an optional
 * timestamped contact sheet of the reference video. It turns the returned JSON into either a
 * flat-lay prompt or a coverage prompt. LookCoverageProbe extracts the reference frames at an even
 * step, and RunAsync rebuilds that same step so the sheet's timestamps match. Each run takes a
 * per-call billing authorization before the model call and voids it in the finally block. Failures
 * log and return null, and cancellation of the caller's token is rethrown.
 */
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>快速判断的结果：写成的压缩版提示词（没写成为 null），以及它是否按平铺商品写的。</summary>
internal sealed record LookFastResult(string? Prompt, bool FlatLay);

/// <summary>参考视频的时间轴取帧：均匀间隔、从 0 秒起，供联系表按时间标注。</summary>
internal static class LookCoverageProbe
{
    /// <summary>
    /// Lower bound of the frame step. RunAsync also uses it as the step when no video duration can
    /// be read.
    /// </summary>
    public const double MinimumStepSeconds = 0.5;
    /// <summary>
    /// Cap on frames per video. Long videos get a wider step rather than more frames.
    /// </summary>
    public const int MaxFrames = 36;

    /// <summary>帧间隔：每 0.5 秒一帧，长视频按 <see cref="MaxFrames"/> 帧均分。</summary>
    public static double StepFor(double durationSeconds) =>
        Math.Max(MinimumStepSeconds, durationSeconds / MaxFrames);

    /// <summary>
    /// Worked example: a 10 s video gives step max(0.5, 10/36 ≈ 0.278) = 0.5, so frames fall at 0,
    /// 0.5 … 9.5, which is 20 frames. A 60 s video gives step ≈ 1.667 and 36 frames ending near
    /// 58.333.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ExtractReferenceFramesAsync(IVideoFrameSource frames,
        string videoPath, string directory, CancellationToken token)
    {
        var duration = frames.GetDurationSeconds(videoPath);
        // A zero or unreadable duration returns no frames and creates no directory.
        if (duration <= 0) return Array.Empty<string>();
        var step = StepFor(duration);
        var seconds = new List<double>();
        // The count check keeps floating-point accumulation from adding a 37th time just below the
        // duration. Times are rounded to milliseconds before they are handed to the frame source.
        for (var at = 0d; at < duration && seconds.Count < MaxFrames; at += step)
            seconds.Add(Math.Round(at, 3));
        Directory.CreateDirectory(directory);
        return await frames.ExtractAsync(videoPath, directory, seconds, token).ConfigureAwait(false);
    }
}

/// <summary>
/// 完整 look 的快速判断：一次看图（穿搭图、商品图，以及参考视频的带时间联系表），读出
/// <see cref="LookCoverage"/>（平铺时另读 <see cref="FlatLayItemProbeResult"/>）和参考时间轴，
/// 交给 <see cref="LookCoveragePromptBuilder"/> / <see cref="FlatLayPromptBuilder"/> 写压缩版提示词。
/// 每次调用先向云端申请一笔按次预授权，调用结束即作废；读不出、写不成或出错时返回结果为空的
/// 提示词（或 null），调用方回到完整分析。
/// </summary>
internal static class LookFastPath
{
    private const string Instructions =
        """
        You read a fashion look for a video outfit replacement. Return ONE JSON object only, no markdown.
        The numbered @Image inputs are: the outfit look image(s), then supplied product images, numbered exactly as labelled.
        An optional contact sheet of the REFERENCE VIDEO (tiles stamped with their second, left to right, top to bottom) shows the person whose clothes will be replaced.
        {
          "layout": "worn" | "flat_lay" | "board" | "collage" | "multi_person",   // the FIRST outfit image
          "person_count": integer,           // real people visible in the first outfit image
          "head_visible": boolean, "face_masked": boolean,
          "upper": boolean, "lower": boolean,                  // the look shows an upper / lower-body garment
          "upper_coverage": "full" | "partial" | "none",       // how much of the upper garment is visible
          "lower_coverage": "full" | "waist_to_calf" | "partial" | "none",
          "lower_hem": "visible" | "cut_off" | "none",
          "legs": boolean, "footwear": boolean, "headwear": boolean, "bag": boolean,   // visible in the look
          "confidence": number 0-1,
          "outfit_family": "apparel" | "footwear" | "bag" | "accessory" | "other",
          "product_family": "apparel" | "footwear" | "bag" | "accessory" | "other",
          "add_ons": [ { "role": "outer" | "upper body" | "lower body" | "headwear" | "carried bag" | "footwear" | "accessory",
                         "image_index": integer @Image number of a supplied product image,
                         "contains_person": boolean, "wearable": boolean,
                         "reference_action": "" | "held_up_then_put_on",   // the reference person holds it up and then puts it on
                         "over_look": true | false | null } ],             // worn over the look's own garment there
          "reference_items": [ { "name": "short English garment name", "position": "upper_body" | "lower_body" | "legs" | "footwear" | "headwear" | "carried_bag" } ],
          "look_accessories": [ { "name": "short English name", "kind": "hat" | "bag" | "necklace" | "earrings" | "bracelet" | "watch" | "glasses" | "scarf" | "belt" | "gloves" | "headphones" | "ring" } ],
          "reference_timeline": [ { "frame": tile number from 0, "action": "short", "worn": [ { "name": "...", "position": "..." } ], "held": [ { "name": "...", "position": "..." } ] } ],
          "flat_lay": null or, only when layout is flat_lay or board, {
             "image_kinds": [ "flat_lay" | "worn" | "detail" | "board", one per @Image ],
             "items": [ { "name": "short English name", "source_images": [@Image numbers], "position": "upper_body_outer" | "upper_body_inner" | "lower_body" | "legs" | "footwear" | "headwear" | "carried_bag" | "accessory",
                          "views": [ "front" | "back" | "detail" ], "wearable": boolean, "waistband": "" } ],
             "product_family": "apparel" | "footwear" | "bag" | "accessory" | "other",
             "reference_garments": [ { "position": "...", "name": "...", "action": "worn" | "held_up_then_put_on" } ],
             "reference_items": [ { "position": "...", "name": "...", "action": "worn" | "held" } ],
             "confidence": number 0-1 }
        }
        Use only what is visible. reference_items and reference_timeline describe the REFERENCE VIDEO person only and are empty without a contact sheet.
        Never describe identity, face, body or skin. Lower your confidence when unsure.
        """;

    /// <summary>
    /// Returns null when the probe fails. It returns a result with a null Prompt when the JSON
    /// parsed but the builder rules did not match. Either way the caller runs the full analysis.
    /// </summary>
    public static async Task<LookFastResult?> RunAsync(HttpClient http, IBillingGateway billing, AnalysisOption model,
        IReadOnlyList<string> imagePaths, IReadOnlyList<string> productPaths, bool includeAppearance,
        bool preserveReferenceIdentity, IReadOnlyList<string>? referenceFrames, IReadOnlyList<string> removalLabels,
        string jobId, Action<string> log, CancellationToken token, IVideoFrameSource? videoFrames = null,
        string? videoPath = null, string? referenceFrameDirectory = null)
    {
        BillingAuthorization? authorization = null;
        try
        {
            // Media are labelled with the @Image numbers of the final upload: the identity photo,
            // when there is one, is @Image1 and is not sent here.
            var media = new List<AnalysisMedia>();
            // Numbering starts at 2 when the identity photo holds @Image1. Example: with
            // appearance, two outfit images and one product, the labels are @Image2 and @Image3
            // for the outfit and @Image4 for the product.
            var number = includeAppearance ? 2 : 1;
            foreach (var path in imagePaths) media.Add(AnalysisMedia.Image(path, $"@Image{number++} outfit look"));
            foreach (var path in productPaths) media.Add(AnalysisMedia.Image(path, $"@Image{number++} supplied product"));
            // The step is recomputed from the video duration with StepFor, as
            // ExtractReferenceFramesAsync does, so the sheet labels each tile with the second it
            // was taken. Without a readable video the 0.5 s floor is assumed.
            var step = videoFrames != null && !string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath)
                ? LookCoverageProbe.StepFor(videoFrames.GetDurationSeconds(videoPath))
                : LookCoverageProbe.MinimumStepSeconds;
            if (referenceFrames is { Count: > 0 })
            {
                // The sheet is written beside the first reference frame unless a directory is
                // given.
                var sheet = LookTimelineSheet.Build(referenceFrames, step, Path.Combine(
                    referenceFrameDirectory ?? Path.GetDirectoryName(referenceFrames[0])!, "reference-sheet.jpg"));
                media.Add(AnalysisMedia.Image(sheet, "reference video contact sheet"));
            }

            // Authorizing after the media are prepared means a failure while building the sheet
            // never creates a reservation. Keeping it in the outer variable lets the finally block
            // void it.
            authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                model.ProviderId, model.ModelId, 1, jobId + "-look-coverage", BillingMode.PerCall,
                "", null, 0, null, false, null, "look-coverage"), token).ConfigureAwait(false);
            // Output review is switched off for this probe.
            var client = new VisionModelClient(http, log) { ReviewOutput = false };
            // Extra request fields from the model option are passed through; a missing set becomes
            // an empty dictionary.
            var extraBody = model.ExtraBody?.ToDictionary(pair => pair.Key, pair => (object?)pair.Value) ?? [];
            // JsonObject mode asks for a JSON object response. ParseObject still tolerates text
            // around it.
            var text = await client.WritePromptAsync(
                new VisionModelOptions(model.BaseUrl, model.ModelId, authorization.ProviderApiKey, extraBody) { JsonObject = true },
                Instructions, $"Outfit images: {imagePaths.Count}. Product images: {productPaths.Count}.",
                media, "video_url", token).ConfigureAwait(false);

            // A reply with no JSON object throws here and ends in the general catch, which returns
            // null.
            var root = ParseObject(text);
            var coverage = ReadCoverage(root);
            var timeline = ReadTimeline(root["reference_timeline"] as JsonArray);
            // An empty timeline is passed as null.
            var timelineOrNull = timeline.Count > 0 ? timeline : null;
            string? prompt;
            string? reason = null;
            // The flat-lay builder is chosen only when the layout is flat or board and the model
            // also returned a flat_lay object. A flat layout without that object goes to the
            // coverage builder.
            var flatLay = coverage.IsFlatOrBoard && root["flat_lay"] is JsonObject;
            if (flatLay)
            {
                // Only the flat-lay builder reports a reason, and the reason is appended to the
                // miss log.
                prompt = FlatLayPromptBuilder.Build(ReadFlatLay((JsonObject)root["flat_lay"]!), imagePaths.Count,
                    productPaths.Count, includeAppearance, preserveReferenceIdentity, removalLabels, timelineOrNull,
                    step, out reason);
            }
            else
            {
                prompt = LookCoveragePromptBuilder.Build(coverage, imagePaths.Count, productPaths.Count,
                    includeAppearance, preserveReferenceIdentity, removalLabels, timelineOrNull, timelineStep: step);
            }
            log(prompt is null
                ? "look coverage：快速规则未命中，改走全量分析。" + (reason is null ? "" : reason)
                : $"look coverage：快速规则命中（{(flatLay ? "平铺" : "完整 look")}），提示词 {prompt.Length} 字。");
            // FlatLay records which builder ran, even when its prompt is null.
            return new LookFastResult(prompt, flatLay);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates. Other
            // OperationCanceledExceptions, such as an HTTP timeout, fall into the next catch and
            // return null.
            throw;
        }
        catch (Exception ex)
        {
            log("look coverage：快速判断失败，改走全量分析：" + ex.Message);
            return null;
        }
        finally
        {
            // The authorization is voided on every exit path once it exists, including success.
            // CancellationToken.None lets the void run after cancellation, and a void failure is
            // only logged with its usage id.
            if (authorization is not null)
            {
                try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { log($"look coverage：预授权待核对（usage={authorization.UsageId}）：{ex.Message}"); }
            }
        }
    }

    /// <summary>
    /// Takes the text from the first '{' to the last '}', so a reply wrapped in prose or code
    /// fences still parses. No braces, or a closing brace before the opening one, throws.
    /// </summary>
    private static JsonObject ParseObject(string raw)
    {
        var text = raw.Trim();
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start) throw new InvalidOperationException("快速判断没有返回 JSON。");
        return JsonNode.Parse(text[start..(end + 1)]) as JsonObject
               ?? throw new InvalidOperationException("快速判断没有返回 JSON 对象。");
    }

    /// <summary>
    /// Missing or wrongly typed fields become "", false or 0. An add-on's wearable defaults to true
    /// when absent, and over_look stays null unless it is a JSON boolean.
    /// </summary>
    private static LookCoverage ReadCoverage(JsonObject root) => new(
        Text(root, "layout"), Int(root, "person_count"), Bool(root, "head_visible"), Bool(root, "face_masked"),
        Bool(root, "upper"), Bool(root, "lower"), Text(root, "upper_coverage"), Text(root, "lower_coverage"),
        Bool(root, "legs"), Bool(root, "footwear"), Bool(root, "headwear"), Bool(root, "bag"),
        Text(root, "lower_hem"), Number(root, "confidence"), Text(root, "outfit_family"), Text(root, "product_family"),
        Objects(root, "add_ons").Select(item => new LookCoverageAddOn(Text(item, "role"), Int(item, "image_index"),
            Bool(item, "contains_person"), item["wearable"] is null || Bool(item, "wearable"),
            Text(item, "reference_action"), item["over_look"] is JsonValue over && over.TryGetValue<bool>(out var o) ? o : null)).ToArray(),
        Objects(root, "reference_items").Select(item => new LookReferenceItem(Text(item, "name"), Text(item, "position"))).ToArray(),
        Objects(root, "look_accessories").Select(item => new LookAccessory(Text(item, "name"), Text(item, "kind"))).ToArray());

    /// <summary>
    /// source_images entries that are not integers read as 0 and are dropped with any other
    /// non-positive index. An absent wearable counts as true.
    /// </summary>
    private static FlatLayItemProbeResult ReadFlatLay(JsonObject flat) => new(
        Strings(flat["image_kinds"] as JsonArray),
        Objects(flat, "items").Select(item => new FlatLayItem(Text(item, "name"),
            (item["source_images"] as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0)
                .Where(i => i > 0).ToArray(),
            Text(item, "position"), Strings(item["views"] as JsonArray),
            item["wearable"] is null || Bool(item, "wearable"), Text(item, "waistband"))).ToArray(),
        Text(flat, "product_family"),
        Objects(flat, "reference_garments").Select(Garment).ToArray(),
        Objects(flat, "reference_items").Select(Garment).ToArray(),
        Number(flat, "confidence"));

    private static FlatLayReferenceGarment Garment(JsonObject item) =>
        new(Text(item, "position"), Text(item, "name"), Text(item, "action"));

    /// <summary>
    /// Non-object beats are ignored and the rest are sorted by tile number. A missing frame sorts
    /// as tile 0.
    /// </summary>
    private static IReadOnlyList<LookTimelineBeat> ReadTimeline(JsonArray? beats) =>
        (beats ?? []).OfType<JsonObject>().Select(beat => new LookTimelineBeat(Int(beat, "frame"), Text(beat, "action"),
                Objects(beat, "worn").Select(TimelineGarment).ToArray(),
                Objects(beat, "held").Select(TimelineGarment).ToArray()))
            .OrderBy(beat => beat.Frame).ToArray();

    private static LookTimelineGarment TimelineGarment(JsonObject item) =>
        new(Text(item, "name"), Text(item, "position"));

    private static IEnumerable<JsonObject> Objects(JsonObject node, string name) =>
        (node[name] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>
    /// Non-string and blank entries are dropped, and the kept strings are trimmed.
    /// </summary>
    private static string[] Strings(JsonArray? array) =>
        (array ?? []).Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "")
            .Where(s => s.Length > 0).ToArray();

    private static string Text(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

    /// <summary>
    /// Only a JSON true counts as true; the string "true" reads as false.
    /// </summary>
    private static bool Bool(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>
    /// The value is read as a double and truncated, so 2.9 gives 2. Strings and missing values give
    /// 0.
    /// </summary>
    private static int Int(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<double>(out var number) ? (int)number : 0;

    private static double Number(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;
}
