/*
 * Tracks and re-checks photo jobs whose image-fee reservations could not be confirmed.
 * MarkUnconfirmed and ApplyOutcome record the doubtful shot numbers on the JobRecord, and
 * ShouldAutomaticallyCheck decides whether a failed job is still inside the automatic window.
 * CheckAsync then reads the billing client's remembered tasks and per-shot reservation states, and
 * rewrites the job's pending list, resume flag and status text. All this state lives on the
 * JobRecord passed in; the instance holds only the billing client.
 */
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
public sealed class PhotoAuthorizationRecovery
{
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan AutomaticWindow = TimeSpan.FromMinutes(60);
    private CloudBillingClient billing;
    public PhotoAuthorizationRecovery(CloudBillingClient billing) => this.billing = billing;
    public static void MarkUnconfirmed(JobRecord job, int index)
    {
        // The ??= keeps the earliest pending time, so marking more shots later does not extend the
        // automatic window; any earlier resume permission is withdrawn.
        job.ImageAuthorizationUnconfirmed = true; job.ImageAuthorizationPendingSince ??= DateTimeOffset.Now; job.ImageAuthorizationReadyToResume = false;
        if (!job.ImageAuthorizationUnconfirmedShots.Contains(index)) job.ImageAuthorizationUnconfirmedShots.Add(index);
    }
    /// <summary>
    /// Requires a Failed job still flagged unconfirmed and an age of at most 60 minutes, measured
    /// from the pending time, else completion, else creation. A job pending since 10:00 qualifies
    /// at 10:59 but not at 11:01.
    /// </summary>
    public static bool ShouldAutomaticallyCheck(JobRecord job, DateTimeOffset now) => JobRetryFactory.HasUnconfirmedImageAuthorization(job) && job.Status == JobStatus.Failed && now - (job.ImageAuthorizationPendingSince ?? job.CompletedAt ?? job.CreatedAt) <= AutomaticWindow;
    public static IReadOnlyList<int> PendingShots(JobRecord job)
    {
        int count = ImageShotRequest.ClampCount(job.ImageGenerationCount);
        // Any recorded index outside 1..clamped count throws rather than being dropped.
        if (job.ImageAuthorizationUnconfirmedShots.Any(i => i < 1 || i > count)) throw new VideoStudioException("原预留图片序号需要核对，已保留费用保护。", "InvalidPhotoReservationIndex");
        // With nothing recorded, it falls back to shots that have neither a task id nor an
        // existing output file. For a count of 4, with a task id on shot 1 and a file for shot 3,
        // it returns 2 and 4.
        return job.ImageAuthorizationUnconfirmedShots.Count > 0
            ? job.ImageAuthorizationUnconfirmedShots.Distinct().ToArray()
            : Enumerable.Range(1, count).Where(i => !job.ImageShotTaskIds.ContainsKey(i) && !job.ImageOutputPaths.Any(p => File.Exists(p) && ImageShotFiles.IndexOf(p) == i)).ToArray();
    }
    public static void ApplyOutcome(JobRecord job, ImageShotOutcome outcome)
    {
        foreach (var shot in outcome.Shots)
        {
            if (shot.IsAuthorizationUnconfirmed) MarkUnconfirmed(job, shot.Index);
            else if (shot.Ok || !string.IsNullOrWhiteSpace(shot.TaskId)) job.ImageAuthorizationUnconfirmedShots.Remove(shot.Index);
        }
        // The flag stays set if this outcome reports any unconfirmed shot. It also stays set if it
        // was already set, fewer than the clamped count succeeded, and either indices remain or
        // the outcome had no shots. Clearing it also resets the list, the pending time and the
        // resume flag.
        job.ImageAuthorizationUnconfirmed = outcome.Shots.Any(s => s.IsAuthorizationUnconfirmed) || (job.ImageAuthorizationUnconfirmed && outcome.SucceededCount != ImageShotRequest.ClampCount(job.ImageGenerationCount) && (job.ImageAuthorizationUnconfirmedShots.Count > 0 || outcome.Shots.Count == 0));
        if (!job.ImageAuthorizationUnconfirmed) { job.ImageAuthorizationUnconfirmedShots.Clear(); job.ImageAuthorizationPendingSince = null; job.ImageAuthorizationReadyToResume = false; }
    }
    public async Task CheckAsync(JobRecord job, CancellationToken cancellationToken)
    {
        if (!JobRetryFactory.HasUnconfirmedImageAuthorization(job)) return;
        JobRetryFactory.PreserveUnconfirmedImageAuthorization(job);
        int generation = ImageShotRequest.ClampCount(job.ImageGenerationCount);
        // The scope is captured before any remote call. If the account scope differs afterwards,
        // the method throws before the results are written to the job.
        var scope = billing.ReferenceCacheScope;
        var pending = PendingShots(job).ToList();
        var tasks = await billing.ListImageTasksAsync(job.Id, cancellationToken).ConfigureAwait(false);
        var remembered = tasks.Where(t => t.ProviderId == "aiimage-shot" && t.Shot > 0 && t.Shot <= generation && !string.IsNullOrWhiteSpace(t.TaskId)).ToArray();
        int ready = 0, released = 0;
        // Loops over a copy because pending shrinks inside the loop. A shot with a remembered task
        // leaves without inspection, a Released reservation leaves, and Ready or any other state
        // stays.
        foreach (var index in pending.ToArray())
        {
            if (remembered.Any(t => t.Shot == index)) { pending.Remove(index); continue; }
            var state = await billing.InspectPhotoReservationAsync(new("aiimage-shot", "", 1, $"{job.Id}-shot{index}", BillingMode.PerCall, QualityTiers.NormalizeImage(job.ImageGenerationSpec?.Resolution ?? job.ImageResolution), null), cancellationToken).ConfigureAwait(false);
            if (state == PhotoReservationState.Ready) ready++; else if (state == PhotoReservationState.Released) { released++; pending.Remove(index); }
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (billing.ReferenceCacheScope != scope) throw new VideoStudioException("账号已变化，原费用状态保持，稍后重新核对。", "PhotoReservationAccountChanged");
        bool submitted = false;
        // Relay acceptance ids mark the submission as unconfirmed but are never stored as shot
        // task ids. Other ids only fill empty or blank slots.
        foreach (var task in remembered) { bool relay = task.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase); submitted |= relay; if (!relay && (!job.ImageShotTaskIds.TryGetValue(task.Shot, out var seen) || string.IsNullOrWhiteSpace(seen))) job.ImageShotTaskIds[task.Shot] = task.TaskId; job.ImageSubmissionTaskId ??= task.TaskId; }
        if (submitted || job.ImageShotTaskIds.Any(kv => !string.IsNullOrWhiteSpace(kv.Value) && !job.ImageOutputPaths.Any(p => File.Exists(p) && ImageShotFiles.IndexOf(p) == kv.Key))) job.ImageSubmissionUnconfirmed = true;
        // Resume needs every remaining shot to be Ready. For example, with pending 2 and 3, shot 2
        // Ready and shot 3 Released, pending becomes [2] with a ready count of 1, so resume is
        // allowed.
        job.ImageAuthorizationUnconfirmedShots = pending; job.ImageAuthorizationUnconfirmed = pending.Count > 0; job.ImageAuthorizationReadyToResume = pending.Count > 0 && ready == pending.Count;
        job.ErrorMessage = null; job.StatusDetail = pending.Count > 0 ? (job.ImageAuthorizationReadyToResume ? "原费用预留已确认，可继续原任务生成；后台继续核对未使用的冻结额度。" : "费用待确认，正在核对原预留；不会重复申请费用或提交生成。") : remembered.Length == 0 ? (released > 0 ? "原图片费用预留已释放，可继续生成缺失图片；已产生的分析费保持。" : "原费用记录已核对，请继续查询原任务。") : "已取回原图片任务号，请续查已有结果；本次未重新提交。"; if (pending.Count == 0) job.ImageAuthorizationPendingSince = null; job.ImageShotSummary = job.StatusDetail;
    }
}
