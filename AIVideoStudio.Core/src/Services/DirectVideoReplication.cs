using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Direct video replication ("Original" mode without a director): one analysis call watches the
/// reference video (@Video1) and the customer images and returns a single execution prompt that
/// edits @Video1, replacing the reference person's wardrobe with the supplied items while keeping
/// the video's own timing, motion, camera and scene. The answer carries the source intent that
/// <see cref="AIVideoStudio.Core.Video.VideoSourceIntentValidator"/> checks; <see cref="Parse"/>
/// stamps it with <see cref="Protocol"/>, which is how a saved job is recognised as carrying a
/// direct plan.
/// </summary>
public static class DirectVideoReplication
{
    /// <summary>Written into the analysis JSON by <see cref="Parse"/>.</summary>
    public const string Protocol = "direct-video-replication-v1";

    /// <summary>The longest execution prompt accepted for a direct plan.</summary>
    public const int PromptLimit = 20_000;

    private const string Marker = "DIRECT VIDEO REPLICATION";

    public const string Instructions =
        Marker + " — you prepare one video edit. @Video1 is the reference video; the @ImageN inputs are the customer's sources in the EXECUTION ROLE MAP below.\n" +
        "Watch the whole of @Video1 first: every cut, every outfit phase, every garment at every body position (upper outer, upper inner, lower, feet, carried bag, head/neck/hand accessories), and what is worn versus only held.\n" +
        "The edit keeps @Video1's timing, cuts, motion, camera, framing, scene, light and any on-screen transitions exactly; it changes only what the role map authorizes: the wardrobe items the customer supplied replace the reference items at the same position and function, and a selected identity portrait replaces only the face, head and hair.\n" +
        "Group every view of one customer item across all its images; a detail view refines its item and never creates a new one. A supplied top with no supplied outer layer becomes the outermost layer: remove the reference coat or jacket over it. A reference item with no supplied counterpart stays exactly as @Video1 shows it in each of its own segments.\n" +
        "Return ONE JSON object, no Markdown:\n" +
        "{\"item_inventory\":[{\"item_name\":\"...\",\"position\":\"upper outer|upper inner|lower|feet|carried bag|accessory\",\"mode\":\"replace|add|preserve|remove\",\"source_images\":[N]}],\n" +
        " \"wardrobe_timeline\":[{\"start_seconds\":0,\"end_seconds\":<s>,\"target_outer\":\"none|<supplied outer item>\",\"worn\":[\"...\"],\"held\":[\"...\"]}],\n" +
        " \"source_intent\":{\"look_segments\":[{\"look_id\":\"look_1\",\"start_seconds\":0,\"end_seconds\":<duration>,\"outer_position\":\"...\",\"outer_color\":\"...\",\"outer_state\":\"worn\",\"visible_items\":[]}],\"source_groups\":[{\"group_id\":\"group_1\",\"kind\":\"one_item_color_variants|distinct_items|complete_look|coordinated_set\",\"position\":\"...\",\"design\":\"...\",\"variants\":[{\"variant_id\":\"v1\",\"source_images\":[N],\"color\":\"...\",\"hex\":\"#RRGGBB\",\"view\":\"front\",\"used\":true}],\"confidence\":1.0,\"evidence\":\"...\"}],\"color_plan\":[{\"look_id\":\"look_1\",\"group_id\":\"group_1\",\"variant_id\":\"v1\",\"confidence\":1.0,\"reason\":\"...\"}],\"unused_variants\":[],\"uncertainties\":[]},\n" +
        " \"generation_prompt\":\"Edit @Video1 ...\"}\n" +
        "item_inventory lists every item of every segment with the supplied @ImageN it comes from (only indices that exist). Every look segment needs a color_plan row; a segment that keeps the reference look uses a row with \"preserve_reference\":true.\n" +
        "generation_prompt is the complete English execution text: it names @Video1 as the edit source, cites each supplied item by its @ImageN, states per time range what is worn and what is held, what replaces what and what stays, and it never cites an image or video that was not supplied. Do not describe the customer's images as scenes, and never blend, dissolve to or overlay a supplied image.";

    /// <summary>True when the analysis instructions are the direct-replication protocol.</summary>
    public static bool Applies(string? instructions) =>
        instructions is not null && instructions.Contains(Marker, StringComparison.Ordinal);

    /// <summary>The execution roles of the customer images in direct mode, in upload order:
    /// the identity portrait, the customer item sources, then the add/detail sources.</summary>
    public static IEnumerable<string> SourceRoles(int outfits, int products, bool identity)
    {
        if (identity)
            yield return "selected_identity: user-selected face, whole head and hair ONLY; no clothing, background or pose authority";
        for (var index = 1; index <= outfits; index++)
            yield return "customer_item source " + index + ": evidence view of the customer's wardrobe, not one item per image; group every view of the same item across all customer sources; every item supplied for the look replaces the reference item at the same position and function in @Video1; a detail view refines its item and never creates a new item; a cropped or headless view still supplies clothing, never identity";
        for (var index = 1; index <= products; index++)
            yield return "add/detail source " + index + ": an added garment, shoe or accessory, or a detail of a look item; decide which from the image and @Video1; no identity or scene authority";
    }

    /// <summary>The analysis request body with a JSON-object response format added.</summary>
    public static IReadOnlyDictionary<string, object?> WithResponseFormat(IReadOnlyDictionary<string, object>? extraBody)
    {
        var body = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (extraBody is not null)
            foreach (var (key, value) in extraBody) body[key] = value;
        body["response_format"] = new Dictionary<string, object?> { ["type"] = "json_object" };
        return body;
    }

    /// <summary>
    /// Reads a direct-replication answer: a JSON object with a non-blank generation_prompt within
    /// <see cref="PromptLimit"/>, citing only @Image1..@Image<paramref name="imageCount"/> and
    /// @Video1..@Video<paramref name="videoCount"/>, and a source_intent object. The returned
    /// raw JSON carries <see cref="Protocol"/>.
    /// </summary>
    public static JointVideoResult Parse(string raw, int imageCount, int videoCount)
    {
        var text = (raw ?? "").Trim();
        if (text.StartsWith("```")) text = string.Join('\n', text.Split('\n').Skip(1).SkipLast(1));
        JsonObject root;
        try { root = JsonNode.Parse(text) as JsonObject ?? throw Invalid("the answer is not a JSON object"); }
        catch (JsonException ex) { throw Invalid("the answer is not valid JSON: " + ex.Message); }
        var prompt = root["generation_prompt"] is JsonValue value && value.TryGetValue<string>(out var p) ? p.Trim() : "";
        Validate(prompt, imageCount, videoCount, PromptLimit);
        if (root["source_intent"] is not JsonObject)
            throw Invalid("source_intent is missing; return look_segments, source_groups and color_plan together with generation_prompt");
        var kinds = new string[Math.Max(0, imageCount)];
        Array.Fill(kinds, "customer_item");
        if (root["input_roles"] is JsonArray roles)
            foreach (var role in roles.OfType<JsonObject>())
                if (role["image_index"] is JsonValue indexValue && indexValue.TryGetValue<int>(out var index)
                    && index >= 1 && index <= kinds.Length && role["kind"] is JsonValue kindValue && kindValue.TryGetValue<string>(out var kind))
                    kinds[index - 1] = kind;
        root["protocol"] = Protocol;
        root["generation_prompt"] = prompt;
        return new JointVideoResult(root.ToJsonString(), prompt, kinds);
    }

    /// <summary>The prompt budget of a saved analysis; one budget serves every direct plan.</summary>
    public static int PromptLimitFor(string? analysisJson) => PromptLimit;

    /// <summary>
    /// Checks an execution prompt before it is sent: not blank, within the limit, and citing
    /// only the images and videos that are actually uploaded.
    /// </summary>
    public static void Validate(string prompt, int imageCount, int videoCount, int limit)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw Invalid("generation_prompt is empty");
        if (prompt.Length > limit)
            throw Invalid($"generation_prompt has {prompt.Length} characters; the limit is {limit}");
        foreach (Match match in Regex.Matches(prompt, @"@Image(\d+)", RegexOptions.IgnoreCase))
            if (!int.TryParse(match.Groups[1].Value, out var index) || index < 1 || index > imageCount)
                throw Invalid($"generation_prompt cites {match.Value} but only {imageCount} execution images are uploaded");
        foreach (Match match in Regex.Matches(prompt, @"@Video(\d+)", RegexOptions.IgnoreCase))
            if (!int.TryParse(match.Groups[1].Value, out var index) || index < 1 || index > videoCount)
                throw Invalid($"generation_prompt cites {match.Value} but only {videoCount} reference videos are sent");
    }

    /// <summary>True when the saved analysis was made by this protocol.</summary>
    public static bool IsCurrentAnalysis(string? analysisJson)
    {
        if (string.IsNullOrWhiteSpace(analysisJson)) return false;
        try
        {
            using var document = JsonDocument.Parse(analysisJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("protocol", out var protocol)
                && protocol.ValueKind == JsonValueKind.String
                && protocol.GetString() == Protocol;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>A job carries a direct plan when it has an execution prompt and a current
    /// direct-replication analysis.</summary>
    public static bool HasPlan(JobRecord job) =>
        !string.IsNullOrWhiteSpace(job.Prompt) && IsCurrentAnalysis(job.JointVideoAnalysisJson);

    private static VideoStudioException Invalid(string detail) =>
        new("复刻分析结果不完整：" + detail, "DirectReplicationInvalid");
}
