using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Pure persisted-resume decisions: whether an interrupted job is still safe
/// to continue from its persisted evidence.
/// </summary>
public static class ResumePolicy
{
    /// <summary>Whether a model/cloud error is expected to clear after later retries.</summary>
    public static bool IsTransientQueryError(string? code) =>
        code is not null
        && (code.Equals("QueryUnavailable", StringComparison.OrdinalIgnoreCase)
            || code.Equals("NetworkError", StringComparison.OrdinalIgnoreCase)
            || code.Equals("Timeout", StringComparison.OrdinalIgnoreCase)
            || code.Equals("Http429", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("Http5", StringComparison.OrdinalIgnoreCase));

    /// <summary>Counts a query outage without treating the backend as failed.</summary>
    public static bool RecordUnavailableQuery(JobRecord job, string code)
    {
        // Counts the failed resume attempt first, because the AllowsAutomaticResume reads that
        // follow may depend on the updated count.
        job.NoteResumeFailed();
        job.ErrorMessage = null;
        // An outage is not a job failure, so the error is cleared. The job waits if automatic
        // resume is still allowed, otherwise it pauses for manual query. The return value tells
        // the caller whether to keep retrying.
        job.Status = job.AllowsAutomaticResume ? JobStatus.Waiting : JobStatus.Paused;
        job.StatusDetail = job.AllowsAutomaticResume
            ? "查询暂不可用，稍后自动重试。"
            : "查询暂不可用，自动查询已暂停；可手动查询已有结果。";
        return job.AllowsAutomaticResume;
    }

    /// <summary>A closed client stops its waiter without cancelling its durable cloud task.</summary>
    public static void RecordLocalInterruption(JobRecord job)
    {
        // Any cloud task ID, shot task or usage record, or live-video output counts as durable
        // work that may still finish remotely.
        bool hasDurableWork =
            !string.IsNullOrWhiteSpace(job.RemoteTaskId)
            || !string.IsNullOrWhiteSpace(job.ImageSubmissionTaskId)
            || job.ImageShotTaskIds.Values.Any(id => !string.IsNullOrWhiteSpace(id))
            || !string.IsNullOrWhiteSpace(job.ClientBoard?.CloudJobId)
            || job.ClientShoot?.Shots?.Any(shot => !string.IsNullOrWhiteSpace(shot.TaskId) || shot.UsageId > 0)
               == true
            || job.LiveVideo?.Items?.Any(item =>
                !string.IsNullOrWhiteSpace(item.CloudJobId)
                || !string.IsNullOrWhiteSpace(item.OutputPath)) == true;
        // Jobs with durable work pause instead of cancelling, so results can be recovered.
        // CompletedAt is cleared so the job does not look finished. Jobs with no remote trace are
        // simply cancelled.
        job.Status = hasDurableWork ? JobStatus.Paused : JobStatus.Cancelled;
        job.StatusDetail = hasDurableWork ? "本地等待已中断，等待自动恢复" : "已取消";
        job.ErrorMessage = null;
        if (hasDurableWork)
        {
            job.CompletedAt = null;
        }
    }

    public static bool AllowsAutomaticResume(JobRecord job) => job.AllowsAutomaticResume;

    /// <summary>
    /// The list is materialised once, so each candidate's AllowsAutomaticResume is evaluated a
    /// single time for this selection.
    /// </summary>
    public static IReadOnlyList<JobRecord> SelectForAutomaticResume(
        IEnumerable<JobRecord> candidates) =>
        candidates.Where(AllowsAutomaticResume).ToList();

    /// <summary>
    /// Counts candidates that are not resumed automatically.
    /// </summary>
    public static int CountSkipped(IEnumerable<JobRecord> candidates) =>
        candidates.Count(job => !AllowsAutomaticResume(job));
}
