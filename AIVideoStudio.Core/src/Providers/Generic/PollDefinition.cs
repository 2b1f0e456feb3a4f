namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// A follow-up request polled until the task finishes. Some services are synchronous and have no poll block at all.
/// </summary>
public sealed class PollDefinition
{
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";

    public Dictionary<string, string> Headers { get; set; } = new();

    /// <summary>
    /// Dotted path to the status in the poll response.
    /// </summary>
    public string StatusPath { get; set; } = "status";

    /// <summary>Dotted path to a progress value; empty when none is reported.</summary>
    public string ProgressPath { get; set; } = "";

    /// <summary>Paths tried in order for the task id.</summary>
    public List<string> TaskIdPaths { get; set; } = new() { "task_id", "output.task_id", "data.task_id", "id" };

    /// <summary>
    /// Status values here are upper-case, so matching depends on how the poll code compares case.
    /// </summary>
    public List<string> SuccessValues { get; set; } = new() { "SUCCEEDED", "SUCCESS", "COMPLETED", "DONE" };
    public List<string> FailureValues { get; set; } = new() { "FAILED", "FAILURE", "ERROR", "CANCELED", "CANCELLED" };
    public List<string> PendingValues { get; set; } = new() { "PENDING", "QUEUED", "RUNNING", "PROCESSING", "IN_PROGRESS" };

    public int IntervalSeconds { get; set; } = 15;
    /// <summary>
    /// With the defaults, that is 3600/15 = 240 polls at most.
    /// </summary>
    public int MaxWaitSeconds { get; set; } = 3600;
    public bool UseApiKey { get; set; } = true;
}
