/*
 * Turns analysis failures into short Chinese notices made of a cause line and a suggestion line.
 * Read filters the model's failure_guidance array into recovery advice records. TryDescribe walks
 * an exception chain and takes the first source that fits, in a fixed order: service codes for
 * review failures, then known codes, then review fallbacks that use the kind, guidance or feedback
 * stored in exception Data. Field and ReadableIssue clean model-supplied text before it is shown.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Formats ordinary analysis failures without exposing internal gateway mechanics.</summary>
internal static class AnalysisFailureAdvice
{
    internal static AnalysisRecoveryAdvice[] Read(JsonElement root, bool approved, int issueCount)
    {
        if (approved || !root.TryGetProperty("failure_guidance", out var guidance) || guidance.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<AnalysisRecoveryAdvice>();
        // Take(3) caps the result at three items, and an entry skipped among the first three is
        // not replaced by a fourth.
        foreach (var item in guidance.EnumerateArray().Take(3))
        {
            // The index must be an integer from 0 to issueCount-1, so with issueCount 2 an
            // issue_index of 2 or -1 is ignored.
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("issue_index", out var index) ||
                index.ValueKind != JsonValueKind.Number ||
                !index.TryGetInt32(out var issueIndex) || issueIndex < 0 || issueIndex >= issueCount)
            {
                continue;
            }

            var category = Field(item, "category");
            var reason = Field(item, "reason");
            var suggestion = Field(item, "suggestion");
            // The is-pattern binds before &&, so this needs an allowed category plus trimmed
            // lengths of 1–180 for reason and 1–240 for suggestion; a missing field reads as empty
            // and fails.
            var messages = category is "material_detail" or "identity_reference" or "reference_content"
                                   or "user_constraints" or "system" &&
                           reason.Length is >= 1 and <= 180 &&
                           suggestion.Length is >= 1 and <= 240;
            // Both texts must also contain at least one CJK Unified Ideograph, so advice written
            // only in another script is dropped.
            if (messages && Regex.IsMatch(reason, "[\\u4e00-\\u9fff]") && Regex.IsMatch(suggestion, "[\\u4e00-\\u9fff]"))
            {
                result.Add(new AnalysisRecoveryAdvice(issueIndex, category, reason, suggestion));
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Returns false with an empty message only when the chain is not a review failure and no
    /// exception carries a known code; every review failure yields a message.
    /// </summary>
    internal static bool TryDescribe(Exception exception, out string message)
    {
        // The list runs from outermost to innermost, so LastOrDefault below picks the innermost
        // match and FirstOrDefault the outermost.
        var exceptions = new List<Exception>();
        for (var current = exception; current is not null; current = current.InnerException)
        {
            exceptions.Add(current);
        }

        // The review kind and guidance are read from the outermost exception whose Data holds a
        // string kind.
        var reviewFailure = exceptions.FirstOrDefault(static item => item.Data["ModelReviewFailureKind"] is string);
        var reviewKind = reviewFailure?.Data["ModelReviewFailureKind"] as string;
        var isReview = exceptions.Any(static item => item is VideoStudioException { ErrorCode: "ModelAnalysisReviewFailed" });
        if (isReview)
        {
            // For review failures, service codes such as rate limiting take priority over every
            // other message.
            var service = exceptions
                .Select(static item => ServiceFailure((item as VideoStudioException)?.ErrorCode))
                .LastOrDefault(static item => item is not null);
            if (service is not null)
            {
                message = service;
                return true;
            }
        }

        var known = exceptions
            .Where(item => !isReview || item != exception)
            .Select(static item => Known((item as VideoStudioException)?.ErrorCode))
            .LastOrDefault(static item => item is not null);
        if (known is not null)
        {
            message = known;
            return true;
        }

        if (isReview)
        {
            // A service kind, or any HTTP, timeout or cancellation exception in the chain, is
            // reported as a temporary service problem.
            if (reviewKind == "service" ||
                exceptions.Any(static item => item is HttpRequestException or TimeoutException or TaskCanceledException))
            {
                message = Notice("分析服务暂时未能完成请求。", "保留当前素材，稍后重试；如果持续失败，请联系支持并提供任务编号。");
                return true;
            }
            if (reviewKind is "protocol" or "execution")
            {
                message = Notice(
                    reviewKind == "protocol" ? "分析模型返回的格式不完整，无法安全执行。" : "分析结果未通过来源绑定或执行一致性检查。",
                    "保留当前素材重试；如果持续失败，请联系支持并提供这条失败提示，由系统排查分析结果。");
                return true;
            }
            // Lists one cause and suggestion per item, numbered only when there are two or more;
            // items in the system category get a fixed retry suggestion in place of the model's
            // text.
            if (reviewFailure?.Data["ModelReviewGuidance"] is AnalysisRecoveryAdvice[] { Length: > 0 } advice)
            {
                message = "素材分析未通过，已停止后续处理。\n" + string.Join(
                    "\n",
                    advice.Select((item, index) => (advice.Length > 1 ? $"{index + 1}. " : "") +
                                                        "原因：" + item.Reason + "\n建议：" +
                                                        (item.Category == "system"
                                                            ? "保留当前素材重试；若持续失败，请联系支持并提供这条失败提示。"
                                                            : item.Suggestion)));
                return true;
            }

            // Falls back to the innermost non-blank review text: an issues array joined with a
            // full-width semicolon, or else the feedback string.
            var feedback = ReadableIssue(exceptions
                .Select(static item => item.Data["ModelReviewIssues"] is string[] issues
                    ? string.Join("；", issues)
                    : item.Data["ModelReviewFeedback"] as string)
                .LastOrDefault(static item => !string.IsNullOrWhiteSpace(item)));
            message = Notice(feedback ?? "分析模型未能给出通过复核的结果，暂时无法确定需要修改哪项素材。",
                "可以先保留当前素材重试；如果再次失败，请联系支持并提供这条失败提示。");
            return true;
        }

        message = "";
        return false;
    }

    private static string? Known(string? code)
    {
        return code switch
        {
            "NoMedia" => Notice("没有可分析的素材。", "添加本任务需要的服装图、人物图或参考素材后重新提交。"),
            "MediaNotFound" or "ImageNotFound" or "VideoNotFound" => Notice(
                "任务需要的素材文件不存在或无法读取。",
                "重新选择对应原始文件；如果素材来自资料库，请重新选择该素材后提交。"),
            "ImageIdentityMissing" => Notice("选择了指定人物，但没有可用的头像。", "上传完整头像或选择模特，再重新提交。"),
            "ImageTooLarge" => Notice(
                "图片文件超过分析接口的上传上限。",
                "压缩文件大小或导出为常用图片格式，保留可辨认的商品和人脸细节后重新上传。"),
            "VideoTooLarge" => Notice(
                "参考视频超过分析上传上限，自动压缩仍未满足限制。",
                "裁短到本次需要的片段或压缩视频文件，再重新上传。"),
            "MediaDataUriTooLarge" => Notice(
                "素材编码后超过分析上传上限。",
                "压缩文件大小；视频可裁短到所需片段后重新上传。"),
            "AnalysisOutputTruncated" => Notice(
                "分析模型的回答被输出上限截断，无法作为完整方案使用。",
                "保留当前素材重试；若持续出现，请联系支持检查分析模型的输出配置。"),
            "EmptyAnalysisContent" or "BadAnalysisResponse" or "ModelAnalysisReviewInvalid" => Notice(
                "分析服务返回的内容或格式不完整。",
                "保留当前素材重试；若持续出现，请联系支持检查分析服务。"),
            "ImageSourceContractUnavailable" or "ImageSourceContractFailed" => Notice(
                "素材来源识别未能完成，暂时无法确认人物、服装或摄影参考的使用关系。",
                "保留当前素材重试；若持续失败，请联系支持并提供任务编号及失败提示。"),
            "NewPoseAnalysisInvalid" or "ImageExecutionInvalid" => Notice(
                "分析结果未通过执行一致性检查。",
                "保留当前素材重新提交；如果持续失败，请联系支持检查分析结果和素材来源绑定。"),
            "JointVideoFramesMissing" => Notice(
                "分析服务没有取得完整的参考视频画面。",
                "先确认视频能正常播放，再重新上传原视频；若持续失败，请联系支持排查画面提取。"),
            "JointVideoSourcesChanged" => Notice("分析期间使用的素材发生了变化。", "重新选择当前需要使用的素材并重新分析。"),
            _ => null
        };
    }

    /// <summary>
    /// Yields the trimmed string value, or an empty string when the property is missing or not a
    /// string.
    /// </summary>
    private static string Field(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : "";
    }

    private static string? ServiceFailure(string? code)
    {
        return code switch
        {
            "InvalidApiKey" or "ModelNotFound" or "MissingApiKey" => Notice(
                "分析线路的授权或模型配置未能通过验证。",
                "请联系支持检查分析线路配置；修复后可使用当前素材重新提交。"),
            "RateLimited" => Notice("分析服务请求过于繁忙，触发限流。", "保留当前素材，稍后重试；若持续失败，请联系支持。"),
            "ServiceUnavailable" or "UpstreamTimeout" => Notice(
                "分析服务暂时不可用或响应超时。",
                "保留当前素材，稍后重试；若持续失败，请联系支持。"),
            "PayloadTooLarge" => Notice(
                "分析上传请求超过服务限制。",
                "视频可裁短到所需片段，图片可压缩文件大小后重试；若仍失败，请联系支持检查上传处理。"),
            _ => null
        };
    }

    private static string Notice(string cause, string suggestion)
    {
        return "原因：" + cause + "\n建议：" + suggestion;
    }

    /// <summary>
    /// Rejects text that looks like raw JSON or internal review prompts, and cuts the rest to 360
    /// characters plus an ellipsis, so a 400-character issue becomes 361 characters.
    /// </summary>
    private static string? ReadableIssue(string? feedback)
    {
        if (string.IsNullOrWhiteSpace(feedback) || feedback.Contains('{') ||
            feedback.Contains("Previous complete review", StringComparison.Ordinal) ||
            feedback.Contains("contract_refs", StringComparison.Ordinal))
        {
            return null;
        }

        return feedback.Length > 360 ? feedback[..360] + "…" : feedback;
    }
}
