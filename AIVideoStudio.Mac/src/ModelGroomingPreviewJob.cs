/*
 * Holds one grooming preview job as a mutable record whose fields the job store saves to disk and
 * reloads by JobId. Clone gives an independent copy, so callers of the store can read and change
 * their own copy without touching the stored job.
 */
namespace AIVideoStudio.Mac;

/// <summary>前后台共享的单镜头妆发异步预览任务。状态文件位于模特缓存目录，应用重启后仍可恢复。</summary>
public sealed class ModelGroomingPreviewJob
{
    public string JobId { get; set; } = "";
    public string OwnerKey { get; set; } = "";
    public string ModelScope { get; set; } = "PRIVATE";
    public int ConfirmedPriceCent { get; set; } = 50;
    public string ResultSha256 { get; set; }
    public string ModelId { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string AssetId { get; set; }
    public string StyleId { get; set; }
    public string StyleName { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string IdentityPath { get; set; } = "";
    public string BoardPath { get; set; } = "";
    public string Description { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// State is a free string; the store and billing code in this document set it to pending,
    /// submitted, authorizing, authorization-pending, price-release-pending, reserved, done or
    /// failed.
    /// </summary>
    public string State { get; set; } = "pending";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long UsageId { get; set; }
    public string TaskId { get; set; } = "";
    public string ResultPath { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Only done and failed count as finished, so a job stuck in authorization-pending or
    /// price-release-pending stays unfinished and keeps appearing in the store's pending lists.
    /// </summary>
    public bool IsFinished => State == "done" || State == "failed";
    /// <summary>
    /// Either marker is enough: TaskId "" with UsageId 12 gives true, and TaskId "t1" with UsageId
    /// 0 also gives true.
    /// </summary>
    public bool HasRemoteTask => !string.IsNullOrWhiteSpace(TaskId) || UsageId > 0;
    /// <summary>
    /// Every property is a string or number, so this member-by-member copy shares nothing mutable
    /// with the source.
    /// </summary>
    public ModelGroomingPreviewJob Clone() => new()
    {
        JobId = JobId, OwnerKey = OwnerKey, ModelScope = ModelScope, ConfirmedPriceCent = ConfirmedPriceCent, ResultSha256 = ResultSha256,
        ModelId = ModelId, ModelName = ModelName, AssetId = AssetId, StyleId = StyleId, StyleName = StyleName,
        Prompt = Prompt, IdentityPath = IdentityPath, BoardPath = BoardPath, Description = Description, OutputPath = OutputPath,
        State = State, CreatedAt = CreatedAt, UpdatedAt = UpdatedAt, UsageId = UsageId, TaskId = TaskId, ResultPath = ResultPath, Error = Error
    };
}
