/*
 * Maps the state and error of a generation task to flags for polling and refreshing, and to status
 * text. Final states and received states are never treated as paused.
 */
namespace AIVideoStudio.Core.Services;
public static class GarmentGenerationProgress
{
    public static bool CanQuery(bool busy, bool polling, int activeSubmissions, int taskCount)
        => !busy && !polling && taskCount > 0;
    /// <summary>
    /// Example: state "RESULT_UNKNOWN" with no error is paused, while "IMAGE_RECEIVED" with an
    /// error is not.
    /// </summary>
    public static bool IsPaused(string state, string? error, bool paused = false) =>
        state is not ("SUCCEEDED" or "FAILED" or "IMAGE_RECEIVED" or "VIDEO_RECEIVED")
        && (paused || state == "RESULT_UNKNOWN" || !string.IsNullOrWhiteSpace(error));
    /// <summary>
    /// Received states keep being queried automatically. Only SUCCEEDED and FAILED stop the
    /// automatic query.
    /// </summary>
    public static bool ShouldAutoQuery(string state, string? error, bool paused = false) =>
        state is not ("SUCCEEDED" or "FAILED") && !IsPaused(state, error, paused);
    public static bool ShouldRefresh(string state, string? error, bool paused = false) =>
        state == "SUCCEEDED" || ShouldAutoQuery(state, error, paused);
    /// <summary>
    /// Order matters: the named states win over an error, an error wins over the paused text, and
    /// an empty operation means the task has not been confirmed yet.
    /// </summary>
    public static string Status(string state, string operation, string? error, bool paused = false) => state switch
    {
        "FAILED" => "生成失败",
        "SUCCEEDED" => "图片已生成，正在刷新显示",
        "VIDEO_RECEIVED" => "视频已生成，正在保存",
        "IMAGE_RECEIVED" => "图片已生成，正在保存",
        "CLIENT_RUNNING" => "客户端正在生成搭配图",
        _ when !string.IsNullOrWhiteSpace(error) => "查询暂未成功 · 自动续查已暂停",
        _ when IsPaused(state, error, paused) => "续查已暂停 · 原任务结果待确认",
        _ when string.IsNullOrEmpty(operation) => "正在提交 / 确认任务",
        _ => "云端生成中 · 自动获取结果",
    };
    /// <summary>
    /// Known exception names are matched after trimming. Any other text is returned unchanged,
    /// without trimming.
    /// </summary>
    public static string ErrorDetail(string? error) => error?.Trim() switch
    {
        null or "" => "",
        "HTTPException" or "HttpRequestException" or "POLL_FAILURE" => "暂时无法获取云端结果，可查询原任务；查询不会重新生成或新增扣费。",
        "TaskCanceledException" or "TimeoutException" => "本次查询超时，原任务结果待确认，可稍后再次查询。",
        var e when e.Contains("自动续查已暂停", StringComparison.Ordinal) => "已停止自动续查，可继续其他操作。原任务与费用记录保留，可手动查询或移除占位。",
        _ => error!,
    };
}
