/*
 * Extracts one frame 0.2 s before and one 0.2 s after a candidate cut into a folder for that cut.
 * It authorizes one per-call charge, sends both frames with fixed instructions to the vision
 * model, parses the JSON verdict and settles the charge. Listed failures are logged and give null,
 * as does getting fewer than two frames. The finally block voids any authorization that was not
 * settled, including when other exceptions such as cancellation propagate.
 */
using System.Globalization;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Asks the fast analysis model whether one scene cut in the reference video is the cut where the
/// outfit is put on: one frame just before and one just after the cut are compared for the garment
/// at the given body position. Each check is one billed call; a failed or unreadable answer voids
/// the hold and gives no verdict.
/// </summary>
public static class ReferenceCutProbe
{
    private const string Instructions =
        "You compare two frames of one reference video: BEFORE is just before a scene cut and AFTER is just after it. " +
        "Decide whether this cut is the moment the person changes into the named garment at the named body position: " +
        "the same person and setting continue, and AFTER shows the garment worn where BEFORE did not. " +
        "A cut to another person, another location, a close-up, or a cut where the clothing at that position does not change is not it. " +
        "Return only JSON: {\"passed\":true or false,\"summary\":\"one short English sentence with the reason\"}.";

    public static async Task<ReferenceCutVerdict?> VerifyAsync(IVideoFrameSource frames, string videoPath, double cutSeconds,
        string position, string garment, HttpClient http, IBillingGateway billing, AnalysisOption flash,
        string? jobId, Action<string>? log, string directory, CancellationToken cancellationToken)
    {
        // The folder is named from the cut time rounded to three decimals in invariant culture,
        // e.g. 12.3456 gives "probe-12.346".
        var folder = Path.Combine(directory, "probe-" + cutSeconds.ToString("0.###", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        // The before frame is clamped to 0 for a cut near the start of the video.
        var paths = await frames.ExtractAsync(videoPath, folder,
            [Math.Max(0, cutSeconds - 0.2), cutSeconds + 0.2], cancellationToken).ConfigureAwait(false);
        if (paths.Count < 2) return null;

        // Holds the usage id only while the authorization is open; it is cleared after settling so
        // the finally block does not void a settled charge.
        long? usage = null;
        try
        {
            // The fresh GUID gives each probe its own billing request id, with or without a job
            // id.
            var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                flash.ProviderId, flash.ModelId, 1,
                (string.IsNullOrWhiteSpace(jobId) ? "reference-cut" : jobId + "-reference-cut") + "-" + Guid.NewGuid().ToString("N"),
                BillingMode.PerCall), cancellationToken).ConfigureAwait(false);
            usage = authorization.UsageId;
            var text = await new VisionModelClient(http, log) { ReviewOutput = false, ReviewDirectory = folder }.WritePromptAsync(
                new VisionModelOptions(flash.BaseUrl, flash.ModelId, authorization.ProviderApiKey, flash.ExtraBody) { JsonObject = true },
                Instructions,
                $"Body position: {position.Replace('_', ' ')}. Garment put on: {garment}. Cut at {cutSeconds:F2} s.",
                [AnalysisMedia.Image(paths[0], "BEFORE the cut"), AnalysisMedia.Image(paths[1], "AFTER the cut")],
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var verdict = Parse(text);
            // Parsing runs before settling, so an unreadable answer throws past the settle and the
            // authorization is voided instead; settle and void ignore cancellation.
            await billing.SettleAsync(usage.Value, 1, CancellationToken.None).ConfigureAwait(false);
            usage = null;
            return verdict;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or HttpRequestException or VideoStudioException)
        {
            log?.Invoke($"切点核验：{cutSeconds:F2} 秒处的判断读不出来：{ex.Message}");
            return null;
        }
        finally
        {
            if (usage is { } id)
                try { await billing.VoidAsync(id, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { log?.Invoke("切点核验预授权作废失败 usage=" + id + ": " + ex.GetType().Name); }
        }
    }

    private static ReferenceCutVerdict Parse(string text)
    {
        var json = text.Trim();
        // A fenced answer loses its first and last lines, e.g. "```json\n{...}\n```" becomes
        // "{...}".
        if (json.StartsWith("```")) json = string.Join("\n", json.Split('\n').Skip(1).SkipLast(1));
        using var document = JsonDocument.Parse(json);
        // A missing "passed" throws KeyNotFoundException and a non-boolean throws
        // InvalidOperationException; both are in the catch filter and yield null.
        var passed = document.RootElement.GetProperty("passed").GetBoolean();
        var summary = document.RootElement.TryGetProperty("summary", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
        return new ReferenceCutVerdict(passed, summary.Trim());
    }
}
