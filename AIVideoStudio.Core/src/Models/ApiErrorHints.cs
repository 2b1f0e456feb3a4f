/*
 * Turns an error code and server message into one display string. Describe passes the code to
 * Hint, which trims and lower-cases it and maps known codes to a guidance sentence. When a hint
 * exists, it follows the bracketed code, and the server text goes on a second line; otherwise only
 * the code and text are shown.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Human-readable guidance for structured API errors (any model or aggregator).
/// </summary>
public static class ApiErrorHints
{
    /// <summary>
    /// A null code shows as a fixed placeholder and a blank message as a fixed notice, so the
    /// result is never empty. The brackets show the raw code, not the trimmed form Hint matched.
    /// </summary>
    public static string Describe(string? code, string? message)
    {
        var hint = Hint(code);
        var detail = string.IsNullOrWhiteSpace(message) ? "服务端未返回详细信息。" : message;
        return hint is null ? $"[{code ?? "未知错误"}] {detail}" : $"[{code ?? "未知错误"}] {hint}\n服务端信息：{detail}";
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace. A null or unlisted code yields null, which
    /// Describe treats as having no hint.
    /// </summary>
    private static string? Hint(string? code) => (code?.Trim().ToLowerInvariant()) switch
    {
        "invalidapikey" or "authenticationerror" or "invalid_api_key" or "unauthorized" or "insufficient_quota" =>
            "API Key 无效、无权限或额度不足。请核对接入配置里的 Key，以及该令牌可访问的分组。",
        "rate_limit_exceeded" or "throttling" or "throttling.ratequota" or "throttling.allocationquota" =>
            "触发限流或额度已用尽。稍后重试，或到服务商控制台查看配额。",
        "datainspectionfailed" =>
            "内容安全审核未通过（输入或输出）。请更换素材后重试。",
        "ipinfringementsuspect" =>
            "素材疑似侵犯知识产权，被内容审核拦截。请更换素材。",
        "invalid_request" or "model_not_found" or "invalidparameter" or "invalidparameter.datainspection" =>
            "请求参数或模型名不被接受。请对照服务商文档检查模型名、时长、分辨率与素材限制。",
        "get_channel_failed" or "no_available_channel" or "channel_not_found" =>
            "这个模型对你当前的令牌不可用（网关找不到可用渠道）。模型清单里有它，不代表你的令牌分组能用它 —— 请在上面「模型」下拉框里换一个再试。如果换了还是同样报错，到服务商后台确认该令牌允许的分组。",
        "unsupportedfileformat" or "unsupported_media_type" =>
            "文件格式或媒体类型不支持。请检查素材格式与 Content-Type。",
        "filedownloadfailed" or "invalidfile.notfound" =>
            "服务端无法读取素材。临时地址可能已过期，重新跑一次任务会重新上传。",
        "arrearage" =>
            "账号欠费或未开通该服务。请到服务商控制台处理。",
        "internalerror" or "service_unavailable" or "api_error" =>
            "服务端内部错误或暂时不可用。稍后重试；若持续出现，换个档位或素材。",
        "tasknotfound" or "task_not_exist" =>
            "任务不存在或已过期。请确认任务 ID，或重新提交。",
        _ => null,
    };
}
