/*
 * Runs the first-frame review against a list of vision model options in order, and moves to the
 * next option on HTTP, JSON, studio or timeout errors. Each attempt reserves billing, settles it
 * once the model replies and releases it on a caught error. Sources are sent as numbered photos
 * followed by the candidate frame. The JSON reply becomes a FirstFrameVerdict only after any
 * repair prompt is checked for photo-number references.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed class FirstFrameReviewClient
{
    private readonly HttpClient http;
    private readonly IBillingGateway billing;
    private readonly Action<string>? log;

    public FirstFrameReviewClient(HttpClient http, IBillingGateway billing, Action<string>? log = null) =>
        (this.http, this.billing, this.log) = (http, billing, log);

    /// <summary>
    /// Returns the first verdict that parses; other exceptions, including cancellation through
    /// token, are not caught and end the call.
    /// </summary>
    public async Task<FirstFrameVerdict> ReviewAsync(IReadOnlyList<AnalysisOption> candidates, IReadOnlyList<string> sources, string frame, string context, string directory, CancellationToken token)
    {
        Exception? last = null;
        foreach (var candidate in candidates)
        {
            // Authorised separately for each option before any image preparation or model call.
            BillingAuthorization authorization = await billing.AuthorizeAsync(
                WorkflowModelBilling.FirstFrameReviewRequest(candidate, context),
                token).ConfigureAwait(false);
            try
            {
                // A fresh client per option because each option carries its own endpoint, key,
                // model and provider.
                var client = new VisionModelClient(http, candidate.Endpoint, candidate.ApiKey, candidate.Model, candidate.Provider);
                log?.Invoke($"首帧视觉复核改用 {candidate.Model}");
                string prepared = Path.Combine(directory, "prepared", "candidate");
                // Labels run photo 1 to photo N in source order, matching the photo N references
                // the repair prompt is checked for; sources are capped at 1280 on the long side.
                var media = sources.Select((p, i) => AnalysisMedia.Image(
                    ImageCompressor.PrepareForAnalysis(p, Path.Combine(directory, "prepared", $"source-{i + 1}"), maximumSide: 1280),
                    $"photo {i + 1}: original source")).ToList();
                // Source images are the primary evidence and the Candidate is the inspected result only.
                media.Add(AnalysisMedia.Image(ImageCompressor.PrepareForAnalysis(frame, prepared, maximumSide: StudioWorkflowPolicy.ReferenceMaximumLongSide),
                    "INDEPENDENTLY INSPECT THIS CANDIDATE. It is not a source of product or identity truth."));
                var result = await client.AnalyzeImagesAsync(FirstFrameReview.Instructions, context, media, token).ConfigureAwait(false);
                // Settlement happens as soon as the model replies, before its text is parsed.
                await billing.SettleAsync(WorkflowModelBilling.Settle(authorization), token).ConfigureAwait(false);
                log?.Invoke("首帧视觉复核模型已返回。");
                return Parse(result);
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or VideoStudioException || (ex is TaskCanceledException && !token.IsCancellationRequested))
            {
                // If the release is not confirmed, the whole review stops instead of trying the
                // next option.
                BillingSettlement settlement = await billing.ReleaseAsync(new BillingRelease(authorization.Id, ex.Message), token).ConfigureAwait(false);
                if (settlement.Outcome != BillingOutcome.Released)
                    throw new VideoStudioException($"首帧视觉复核计费结算未确认：{settlement.Id}", "FirstFrameReviewBillingUnresolved");
                last = ex;
            }
        }
        // Reached when every option failed or the list was empty; in the empty case no reason is
        // appended.
        throw new VideoStudioException("首帧视觉复核未完成。未提交视频，请修复后重新核对。" + (last is null ? string.Empty : "原因：" + last.Message), "FirstFrameReviewFailed");
    }

    /// <summary>
    /// "passed" is read as a required boolean; replacement_prompt is null unless it is a JSON
    /// string; unparsable text throws JsonException, which the caller treats as a failed option.
    /// </summary>
    private static FirstFrameVerdict Parse(string text)
    {
        using var document = JsonDocument.Parse(text);
        bool passed = document.RootElement.GetProperty("passed").GetBoolean();
        string? replacement = document.RootElement.TryGetProperty("replacement_prompt", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        AssertRepairPromptUsesAssignedSourceReferences(passed, replacement);
        return new(passed, replacement, text);
    }

    /// <summary>
    /// The repair prompt is passed to an ordinary image editor/generator after the
    /// reviewed Candidate has been removed from the editor's context. The review
    /// contract requires <c>photo N</c> references and no Candidate references, so a
    /// syntactically valid prompt that mentions Candidate would be ambiguous and must
    /// not reach the repair editor.
    /// </summary>
    private static void AssertRepairPromptUsesAssignedSourceReferences(bool passed, string? prompt)
    {
        // A failing verdict with no prompt passes this check unchanged.
        if (passed || string.IsNullOrWhiteSpace(prompt)) return;
        // Whole word only: "candidate" rejects the prompt, but "Candidates" does not match because
        // no word boundary follows.
        if (Regex.IsMatch(prompt, @"\bCandidate\b", RegexOptions.IgnoreCase))
            throw new JsonException("首帧修复文案不能引用Candidate；必须使用photo N绑定来源图。");
        // Only whether at least one reference exists is checked below; the numbers are not
        // compared with the source count.
        var references = Regex.Matches(prompt, @"\bphoto\s+(\d+)\b", RegexOptions.IgnoreCase)
            .Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            .ToHashSet();
        if (references.Count == 0)
            throw new JsonException("首帧修复文案必须用photo N引用原始输入来源。");
    }
}
