namespace AIVideoStudio.Core.Services;

/// <summary>云端中转记下的一次上游任务：属于哪笔预授权、上游任务号与状态。</summary>
public sealed record CloudRelayTask(
    long UsageId,
    string TaskId,
    string ProviderId = "",
    string Status = "",
    string JobId = "",
    long CreatedAtUnix = 0);

/// <summary>云端按本机任务号记下的图片任务；Shot 为第几张（1 起，0 表示没有序号）。</summary>
public sealed record CloudImageTask(
    string TaskId,
    string ProviderId,
    string JobId,
    int Shot,
    long UsageId = 0,
    string Status = "",
    long CreatedAtUnix = 0);
