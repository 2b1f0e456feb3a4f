/*
 * Asks one analysis model for a single rewrite of an author JSON object, under a per-call billing
 * hold that is voided once the call ends. RepairAsync does the work: it takes the hold, builds the
 * request body, sends the previous JSON with a system prompt and returns the model's text as is.
 * The grooming and root-shape helpers only pick another prompt, and the root-shape helper also
 * appends the direction and target facts to the user text. ContainsCjk is a standalone check and
 * is not called here.
 */
namespace AIVideoStudio.Core.Services;

using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

/// <summary>
/// Fallback that asks the selected author model for one complete English
/// rewrite of an author JSON object.
/// </summary>
public static class EnglishAuthorRepair
{
    /// <summary>
    /// Default prompt, used by RepairAsync when systemPrompt is null; it allows translation only.
    /// </summary>
    private const string SystemPrompt = """
You repair an English author JSON object for an image-generation pipeline.
The previous JSON may contain Chinese characters in string values because the
source evidence was Chinese. Translate every Chinese character, word, phrase
and sentence into natural English. Keep every JSON key, array length, number,
boolean and factual detail unchanged. Do not add, remove or invent facts.
Do not leave any Chinese character in the output. Return only the JSON object,
with no markdown, commentary or code fence.
""";

    /// <summary>
    /// Chosen by RepairRootAsync when coverPoster is false; its "Target facts block below" is the
    /// text RepairRootAsync appends after the previous response.
    /// </summary>
    private const string RootShapeSystemPrompt = """
You repair an English author response that was not one JSON object. Return
exactly one JSON object with the requested schema. Never return a top-level
array. If the previous response was an array of shot actions, put them under
action_family as an array of objects, each with label, stance_weight,
hands_arms, leg_line, torso, head_gaze and expression; reconstruct the other
fields from the original direction and target facts included below. Keep
every factual detail; do not invent a product, colour, logo or scene.
Required fields include target_facts (copy the Target facts block below
verbatim; never omit or shorten it), summary, photography, background,
hair_makeup, action_family and color_relationships; include
target_wearing_role, capture_look and style_summary when the evidence
supports them. Return only the JSON object, with no markdown, commentary or
code fence.
""";

    /// <summary>
    /// Chosen when coverPoster is true; it adds cover_title, cover_subtitle and cover_caption, with
    /// word-count limits, to the required fields.
    /// </summary>
    private const string CoverRootShapeSystemPrompt = """
You repair an English author response for a fashion COVER POSTER that was not
one JSON object. Return exactly one JSON object with the requested schema.
Never return a top-level array. If the previous response was an array of shot
actions, put them under action_family as an array of objects, each with label,
stance_weight, hands_arms, leg_line, torso, head_gaze and expression;
reconstruct the other fields from the original direction and target facts
included below. Keep every factual detail; do not invent a product, colour,
logo or scene. Required fields include target_facts (copy the Target facts
block below verbatim; never omit or shorten it), summary, photography,
background, hair_makeup, action_family, color_relationships, cover_title,
cover_subtitle and cover_caption. cover_title is 1-3 English words,
cover_subtitle is 2-5 English words in title case, cover_caption is 2-5
English words; all three must be distinct, derived from the style evidence,
never Chinese and never generic placeholders such as "New Season",
"Style Edit", "The Edit" or "Cover Story". Include target_wearing_role,
capture_look and style_summary when the evidence supports them. Return only
the JSON object, with no markdown, commentary or code fence.
""";

    /// <summary>
    /// Passed by RepairGroomingAsync; unlike the other prompts, it lets only hair_makeup change.
    /// </summary>
    private const string GroomingSystemPrompt = """
You repair an English author JSON object for a fashion photo pipeline.
The hair_makeup value must be one concrete groomed look for the whole batch:
Hair: length, parting, texture/curl, volume, up/down and fringe. Keep the identity hair colour.
Brows: shape and fill.
Eyes: eyeshadow colour and placement, eyeliner colour/thickness and lashes.
Blush: colour, placement and intensity.
Lips: colour and finish.
Skin: matte or dewy finish.
Read the style evidence and palette in the JSON. Never use placeholders such as
"defined by the referenced style" or "taken from the referenced style". Choose
concrete values from the visible palette; if a feature is not visible, choose a
concrete compatible value instead of a placeholder. Do not default to a generic minimal/nude look: use the style palette, era and mood to choose a concrete makeup family.
Keep every JSON key, array length, number, boolean and factual detail unchanged;
change only hair_makeup. Return only the JSON object, with no markdown or commentary.
""";

    /// <summary>
    /// True when any character lies in U+3400–U+9FFF, e.g. a string holding 色 (U+8272) matches
    /// while "red dress" does not; full-width punctuation such as "，" (U+FF0C) falls outside the
    /// range.
    /// </summary>
    public static bool ContainsCjk(string value) => Regex.IsMatch(value, @"[\u3400-\u9fff]");

    public static async Task<string> RepairAsync(
        HttpClient http,
        IBillingGateway billing,
        AnalysisOption candidate,
        string authorJson,
        string jobPrefix,
        Action<string> log,
        CancellationToken cancellationToken,
        string? systemPrompt = null)
    {
        // The hold is taken before the try, so if authorizing throws there is nothing to void and
        // the exception reaches the caller. The job id is jobPrefix followed by a 17-digit local
        // timestamp down to milliseconds.
        var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
            ProviderId: candidate.ProviderId,
            ModelId: candidate.ModelId,
            EstimatedSeconds: 1,
            JobId: jobPrefix + DateTime.Now.ToString("yyyyMMddHHmmssfff"),
            Mode: BillingMode.PerCall,
            "", null, 0, null, false, null, "english-repair"), cancellationToken).ConfigureAwait(false);
        try
        {
            // The dictionary ignores key case, so a candidate's "Temperature" entry replaces this
            // default.
            var extraBody = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["temperature"] = 0.1
            };
            if (candidate.ExtraBody is { Count: > 0 })
                foreach (var pair in candidate.ExtraBody) extraBody[pair.Key] = pair.Value;
            // Applied last, so for qwen* models or the ark provider it overrides any thinking
            // value the candidate supplied.
            if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase)
                || candidate.ProviderId == "ark")
                extraBody["thinking"] = new { type = "disabled" };
            var client = new VisionModelClient(http, log) { ReviewOutput = false, MaxOutputTokens = 5000 };
            // The JsonObject flag asks for a JSON object, but the text is returned without being
            // parsed or checked here.
            return await client.WriteTextPromptAsync(new VisionModelOptions(
                candidate.BaseUrl,
                candidate.ModelId,
                authorization.ProviderApiKey,
                extraBody) { JsonObject = true },
                systemPrompt ?? SystemPrompt,
                "Previous author JSON:\n" + authorJson,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure or cancellation; CancellationToken.None keeps cancellation
            // from skipping it, and a failed void is only logged, so it never replaces the result
            // or the original exception.
            try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { log?.Invoke("英文 author 修复调用作废预授权失败（不影响出图）：" + ex.Message); }
        }
    }

    public static Task<string> RepairGroomingAsync(
        HttpClient http,
        IBillingGateway billing,
        AnalysisOption candidate,
        string authorJson,
        string jobPrefix,
        Action<string> log,
        CancellationToken cancellationToken) =>
        RepairAsync(http, billing, candidate, authorJson, jobPrefix, log, cancellationToken, GroomingSystemPrompt);

    /// <summary>
    /// The user text becomes the previous response, a blank line, then "Original direction and
    /// target facts:", the direction, "Target facts:" and the facts, each on its own line.
    /// </summary>
    public static Task<string> RepairRootAsync(
        HttpClient http,
        IBillingGateway billing,
        AnalysisOption candidate,
        string authorJson,
        string originalDirection,
        string targetFacts,
        string jobPrefix,
        Action<string> log,
        CancellationToken cancellationToken,
        bool coverPoster = false) =>
        RepairAsync(http, billing, candidate,
            authorJson + "\n\nOriginal direction and target facts:\n" + originalDirection
            + "\nTarget facts:\n" + targetFacts,
            jobPrefix, log, cancellationToken,
            coverPoster ? CoverRootShapeSystemPrompt : RootShapeSystemPrompt);
}
