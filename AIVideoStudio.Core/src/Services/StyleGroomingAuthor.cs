/*
 * Produces an English hair-and-makeup description of a face crop by calling a vision model through
 * the platform's analysis route. DescribeAsync returns null at once if the crop file is missing.
 * Otherwise it resolves an analysis option, obtains a billing authorization and sends the crop
 * with a fixed system prompt. It voids the authorization in a finally block whatever the outcome.
 * The model's text then goes through Clean, so callers also get null when no route is configured
 * or the answer is Chinese or empty.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>基于脸部裁切图生成一段英文妆发描述。返回 null 表示分析线路未配置，或模型返回了中文或空内容。</summary>
public static class StyleGroomingAuthor
{
    private const string SystemPrompt = "You analyze a head/makeup reference for a fashion photo pipeline.\r\nDescribe the visible hair styling and makeup in concrete English.\r\nHair: length, parting, texture/curl, volume, up/down or updo, fringe/bangs, braids/bun/ponytail, and colour.\r\nMakeup: brows shape and fill; eyeshadow colour, placement and intensity; eyeliner colour and thickness;\r\nlashes; blush colour, placement and intensity; lips colour and finish; skin finish.\r\nDo not describe identity, face shape, age, ethnicity, skin tone as identity, clothing, background, pose,\r\ncamera or image quality. Return one English paragraph in the form \"Hair: ... Makeup: ...\", no Chinese,\r\nno markdown, no commentary.";

    public static async Task<string?> DescribeAsync(HttpClient http, CloudBillingClient billing, string cropPath,
        Action<string>? log, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(cropPath) || !File.Exists(cropPath)) return null;
        AnalysisOptionSet options = await billing.GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
        AnalysisOption? candidate = options.ResolveForUsage(false, null);
        if (candidate == null || !candidate.HasApiKey) { log?.Invoke("妆发描述：分析线路未配置，跳过自动文字描述。"); return null; }
        // The request id is the prefix followed by local time to the millisecond.
        string requestId = "style-makeup-describe-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        BillingAuthorization authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
            candidate.ProviderId, candidate.ModelId, 1, requestId, BillingMode.PerCall, PlatformPurpose: "style-grooming"), cancellationToken).ConfigureAwait(false);
        try
        {
            // Temperature defaults to 0.1, and ExtraBody entries override it using
            // case-insensitive keys. The thinking switch below is applied last, so for qwen models
            // or the ark provider it replaces any thinking value that ExtraBody set.
            var extra = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["temperature"] = 0.1 };
            if (candidate.ExtraBody != null) foreach (var item in candidate.ExtraBody) extra[item.Key] = item.Value;
            if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) ||
                candidate.ProviderId == "ark") extra["thinking"] = new { type = "disabled" };
            const string instruction = "Describe the makeup in this face crop.";
            string text = await new VisionModelClient(http, log, null, null) { ReviewOutput = false, MaxOutputTokens = 600 }
                .WritePromptAsync(new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, authorization.ProviderApiKey, extra),
                    SystemPrompt, instruction, new[] { AnalysisMedia.Image(cropPath, "makeup reference") }, "video_url", cancellationToken, false)
                .ConfigureAwait(false);
            log?.Invoke($"妆发描述：分析完成（{candidate.ProviderId}/{candidate.ModelId}，平台承担）。");
            string? cleaned = Clean(text);
            if (cleaned == null) log?.Invoke("妆发描述：模型返回了中文或空内容，未保存文字描述。");
            return cleaned;
        }
        finally
        {
            // Voiding uses CancellationToken.None so it still runs after the caller cancels. A
            // failure is only logged, so it cannot replace the returned text or an exception
            // already in flight.
            try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception releaseFailure) { log?.Invoke("妆发描述：作废预授权失败（不影响出图）：" + releaseFailure.Message); }
        }
    }

    private static string? Clean(string? text)
    {
        // Whitespace is trimmed, then surrounding double quotes, single quotes and backticks, then
        // whitespace again, e.g. "` Hair: long `" becomes "Hair: long".
        string cleaned = (text ?? "").Trim().Trim('"', '\'', '`').Trim();
        if (cleaned.Length == 0) return null;
        // Any character in U+3400–U+9FFF (CJK ideographs) rejects the whole text rather than being
        // stripped out.
        if (Regex.IsMatch(cleaned, "[\\u3400-\\u9FFF]")) return null;
        // Runs of whitespace, including newlines, become single spaces, e.g. "Hair: bob\n\nMakeup:
        // nude" gives "Hair: bob Makeup: nude".
        cleaned = Regex.Replace(cleaned, "\\s+", " ").Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }
}
