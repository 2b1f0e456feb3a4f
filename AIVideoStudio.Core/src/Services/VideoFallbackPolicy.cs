using AIVideoStudio.Core.Models;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Classifies a failed video job: true means another attempt or another provider line may be tried.
/// The order of checks below carries meaning.
/// </summary>
public static class VideoFallbackPolicy
{
    public static bool CanRetry(VideoStudioException error, string? taskId, string lineId)
    {
        if (string.IsNullOrWhiteSpace(lineId))
        {
            // No fallback is attempted, so the classification is irrelevant;
            // report non-retryable.
            return false;
        }

        var text = error.Message + " " + error.ErrorCode;
        // This runs before the uncertainty markers because its own pattern contains 审核, which
        // those markers also match. Checking later would block a prompt-length retry.
        if (error.FailureStage == VideoFailureStage.Submit &&
            Regex.IsMatch(text, @"media_prompt_too_long|MEDIA_PROMPT_TOO_LONG|审核长度上限|prompt.{0,40}(?:too long|exceed).{0,40}characters|提示词.{0,10}超过.{0,20}字符",
                RegexOptions.IgnoreCase)) return true;
        // This is checked before the generic "cancel" marker below. Otherwise an administrator
        // cancellation with refund would be classified as non-retryable.
        if (error.FailureStage == VideoFailureStage.Generation &&
            Regex.IsMatch(text, @"Task canceled by administrator with refund|管理员取消.{0,20}退款",
                RegexOptions.IgnoreCase)) return true;

        // Uncertainty markers come first: a task whose state cannot be proven
        // must not be re-run on another line.
        if (Regex.IsMatch(text, @"unknown_result|result_unknown|结果.*待确认|上游还在生成|请求已经发出去|不要重跑|cancel|content.?filter|moderation|safety|审核", RegexOptions.IgnoreCase))
            return false;

        // Read-side transport errors are treated as non-retryable in every stage except Upload.
        if (error.FailureStage != VideoFailureStage.Upload &&
            Regex.IsMatch(text, @"ReadTimeout|ReadError|RemoteProtocolError", RegexOptions.IgnoreCase)) return false;
        // Generation failures that passed every marker above fall back freely.
        if (error.FailureStage == VideoFailureStage.Generation) return true;
        // During Upload only these listed error codes allow fallback; any other Upload code does
        // not.
        if (error.FailureStage == VideoFailureStage.Upload)
            return error.ErrorCode is "WanUploadUnavailable" or "UploadFailed" or "NetworkError" or "Timeout" or "QueryUnavailable" or "PermissionDenied" or "InvalidApiKey";
        // Notably absent: "GenerationFailed". It is ambiguous across stages —
        // a download failure is reported as Generation/GenerationFailed — so
        // trusting it here would block pool fallback for a completed task
        // whose file download alone failed.
        if (!string.IsNullOrWhiteSpace(taskId) || error.ErrorCode is "Timeout" or "NetworkError" or "TaskIdNotFound") return false;
        // Past this point there is no known task id. A missing model at submit may be retried
        // elsewhere.
        if (error.FailureStage == VideoFailureStage.Submit &&
            Regex.IsMatch(text, @"model.?not.?exist|model.?not.?found|ModelNotSupported", RegexOptions.IgnoreCase)) return true;
        if (error.FailureStage == VideoFailureStage.Submit &&
            Regex.IsMatch(text, @"HTTP\s+400\b", RegexOptions.IgnoreCase) &&
            Regex.IsMatch(text, @"read source video|TLS handshake timeout", RegexOptions.IgnoreCase)) return true;
        // Other HTTP 4xx/5xx errors count only at Submit, or when the code is PermissionDenied in
        // a later stage.
        return Regex.IsMatch(text, @"HTTP\s+[45]\d\d\b", RegexOptions.IgnoreCase)
            && (error.FailureStage == VideoFailureStage.Submit || error.ErrorCode == "PermissionDenied");
    }

    public static bool IsTransientMaterialFailure(VideoStudioException error)
        // A copyright refusal is not transient, even when a transient marker
        // is present as well.
        => error.FailureStage == VideoFailureStage.Generation && !IsCopyrightFailure(error) &&
           Regex.IsMatch(error.Message + " " + error.ErrorCode, @"参考素材上传被中断|chengmeng_task_failed", RegexOptions.IgnoreCase);

    public static bool IsCopyrightFailure(VideoStudioException error)
        => error.FailureStage == VideoFailureStage.Generation &&
           Regex.IsMatch(error.Message + " " + error.ErrorCode, @"版权|涉版权|后审未通过|未通过审核|PROVIDER_REJECTED", RegexOptions.IgnoreCase);

    // A copyright refusal is retried once with the source audio stripped,
    // unless the task was already retried without audio or its audio was
    // stripped before upload.
    public static bool ShouldRetryWithoutAudio(VideoStudioException error, bool alreadyRetriedWithoutAudio, bool strippedBeforeUpload)
        => !alreadyRetriedWithoutAudio && !strippedBeforeUpload && IsCopyrightFailure(error);

    /// <summary>
    /// Any failure outside the Generation stage is treated as possibly still running upstream.
    /// </summary>
    public static bool MayStillBeGenerating(VideoStudioException error) => error.FailureStage != VideoFailureStage.Generation;
}
