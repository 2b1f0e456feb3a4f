namespace AIVideoStudio.Core.Models;

/// <summary>State of a job; stored by name. A fresh record is Queued.</summary>
public enum JobStatus
{
    Queued,
    Pending,
    Preparing,
    Preprocessing,
    Analyzing,
    AnalyzingPrompt,
    Uploading,
    Submitting,
    Generating,
    Running,
    Rendering,
    GenerationPending,
    GenerationRunning,
    DownloadingResult,
    Waiting,
    Paused,
    NeedsAttention,
    Succeeded,
    Failed,
    Cancelled,
    ResultInvalid,
    ImageSucceededDownloadFailed,
    /// <summary>Names the callers use for the same states.</summary>
    Completed = Succeeded,
    Complete = Succeeded,
    Canceled = Cancelled,
    Draft = Queued,
}
