/*
 * Decides whether a job may be run again and builds the copy for that retry. The Has* predicates
 * detect billing states whose outcome is unknown, using flags, status, and regex matches on the
 * stored error or status text. EnsureNewAttemptAllowed throws a coded VideoStudioException for any
 * of those states, and for jobs with an original video workflow. NewAttempt loads prompt files and
 * runs that gate. It then deep-copies the job through CopyForRecovery and resets identity, cloud,
 * billing, output and execution state to a Draft. Image jobs can also be resized to a new image
 * count.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class JobRetryFactory
{
    /// <summary>
    /// The message match makes an image job count as unconfirmed even when the flag is false, for
    /// example an error with the reservation wording followed later by one of the
    /// pending-confirmation phrases.
    /// </summary>
    public static bool HasUnconfirmedImageAuthorization(JobRecord source)
        => source.TaskKind == JobTaskKind.Image
           && (source.ImageAuthorizationUnconfirmed
               || Regex.IsMatch(source.ErrorMessage ?? "", "费用预留.*(?:尚未确认|待确认)",
                   RegexOptions.Singleline));

    /// A failure after reservation (including queue/remote/output failures) must reopen the
    /// resumable authorization path. Merely saving a new retry copy must not lose it.
    public static void PreserveUnconfirmedImageAuthorization(JobRecord source)
    {
        if (!HasUnconfirmedImageAuthorization(source)) return;
        source.ImageAuthorizationUnconfirmed = true;
        // The ??= keeps an existing pending timestamp, falling back to the completion time and
        // then the creation time.
        source.ImageAuthorizationPendingSince ??= source.CompletedAt ?? source.CreatedAt;
        // An existing shot list is never overwritten; PendingShots fills it only when it is empty.
        if (source.ImageAuthorizationUnconfirmedShots.Count == 0)
            source.ImageAuthorizationUnconfirmedShots =
                PhotoAuthorizationRecovery.PendingShots(source).ToList();
    }

    /// <summary>
    /// A recorded RemoteTaskId makes this false whatever the error message says.
    /// </summary>
    public static bool HasUnconfirmedVideoSubmission(JobRecord source)
        => source.TaskKind == JobTaskKind.Video
            && string.IsNullOrWhiteSpace(source.RemoteTaskId)
            && Regex.IsMatch(source.ErrorMessage ?? "",
                "unknown_result|result_unknown|结果.*待确认|上游还在生成|请求已经发出去|不要重跑|请求已发出.*结果未知|提交任务超时|提交任务失败：",
                RegexOptions.IgnoreCase);

    public static JobRecord CopyForRecovery(JobRecord source)
    {
        // A JSON round trip with default options yields an independent copy; members that the
        // serializer skips come back with their defaults.
        var result = JsonSerializer.Deserialize<JobRecord>(
            JsonSerializer.Serialize(source))!;
        PreserveUnconfirmedImageAuthorization(result);
        return result;
    }

    /// <summary>
    /// A Running image job always counts as unconfirmed, and a Succeeded one never does.
    /// </summary>
    public static bool HasUnconfirmedImageSubmission(JobRecord source)
        => source.TaskKind == JobTaskKind.Image
           && source.Status != JobStatus.Succeeded
           && (source.ImageSubmissionUnconfirmed || source.Status == JobStatus.Running
               || Regex.IsMatch(source.StatusDetail + " " + source.ErrorMessage,
                   "结果待确认|暂时还没取到|图片还在处理中|暂时无法读取原任务|unknown_result|result_unknown",
                   RegexOptions.IgnoreCase));

    /// <summary>
    /// Checks run in a fixed order and the first match throws. An image job that is unconfirmed in
    /// both submission and authorization therefore reports ImageSubmissionUnconfirmed.
    /// </summary>
    public static void EnsureNewAttemptAllowed(JobRecord source)
    {
        if (source.OriginalVideoWorkflow is not null)
            throw new VideoStudioException(
                "原创工作流请在原任务中继续查询；需要新片时请重新配置内容后从主窗口提交。",
                "WorkflowUseRecovery");
        if (HasUnconfirmedVideoSubmission(source))
            throw new VideoStudioException(
                "上次提交的结果尚未确认，请先查询云端记录；暂不能重新生成，以免重复计费。",
                "VideoSubmissionUnconfirmed");
        if (HasUnconfirmedImageSubmission(source))
            throw new VideoStudioException(
                "原任务的图片结果尚未确认，请先点「续查结果」或联系管理员核对；暂不能重新生成，以免重复付费。",
                "ImageSubmissionUnconfirmed");
        if (HasUnconfirmedImageAuthorization(source))
            throw new VideoStudioException(
                "这张图片的费用预留尚未确认，请在原任务中继续生成缺失图片，沿用原预留；暂不能创建新任务重复计费。",
                "ImageAuthorizationUnconfirmed");
    }

    public static JobRecord NewAttempt(JobRecord source, int? imageCount = null)
    {
        // Runs on source before the copy, so whatever it loads is carried into the result.
        ClientShootPromptFiles.EnsureLoaded(source);
        EnsureNewAttemptAllowed(source);
        var result = CopyForRecovery(source);
        result.Id = Guid.NewGuid().ToString("N");
        result.CreatedAt = DateTimeOffset.Now;
        result.CompletedAt = null;
        result.CloudOwnerKey = "";
        result.CloudSnapshotRevision = 0;
        result.CloudMaterialAssets = [];
        result.WorkDirectory = null;
        result.Status = JobStatus.Draft;
        result.ImageSubmissionUnconfirmed = false;
        result.ImageAuthorizationUnconfirmed = false;
        result.ImageAuthorizationUnconfirmedShots = [];
        result.ImageAuthorizationPendingSince = null;
        result.ImageAuthorizationReadyToResume = false;
        result.RemoteTaskId = null;
        result.ImageShotTaskIds = [];
        result.ImageSubmissionTaskId = null;
        result.OutputVideoPath = null;
        result.RemoteVideoUrl = null;
        result.OutputDurationSeconds = null;
        result.ImageOutputPaths = [];
        result.ImageGalleryUris = [];
        result.ImageShotSummary = "";
        result.ImageOutputDirectory = null;
        result.VideoOutputDirectory = null;
        result.VideoOutputSaveError = null;
        result.PhotoFinishReceipts = [];
        result.StyleToneApplied = false;
        result.CloudUsageId = null;
        result.CloudUsageClosed = false;
        result.BilledCent = null;
        result.RefundedCent = null;
        result.RemoteRequestJson = null;
        result.ErrorMessage = null;
        result.Progress = 0;
        result.StatusDetail = "等待重新生成";
        result.ResumeAttempts = 0;
        result.ResumeAbandoned = false;
        result.ResumeAbandonedReason = null;
        result.ImageGenerationSpec = null;
        result.FirstFrameRepairAttempt = 0;
        result.FirstFrameRepairPending = false;
        result.FirstFrameRepairPrompt = null;
        result.SubmittedPrompt = null;
        if (result.TaskKind == JobTaskKind.Video)
        {
            // The prompt and joint analysis survive only for a DirectorAuto job that is not
            // self-directed, has contract version 1 or more, a non-blank prompt, a replication
            // plan and a current analysis. Otherwise they are cleared. The execution state below
            // is reset in every case.
            if (!(result.GenerationMode == GenerationMode.DirectorAuto
                && !result.IsSelfDirectedVideo && result.VideoContractVersion >= 1
                && !string.IsNullOrWhiteSpace(result.Prompt)
                && DirectVideoReplication.HasPlan(result)
                && DirectVideoReplication.IsCurrentAnalysis(result.JointVideoAnalysisJson)))
            {
                result.Prompt = null;
                result.JointVideoAnalysisJson = null;
                result.JointVideoSourceHashes = [];
                result.AuthoredPrompt = null;
                result.VideoContractVersion = 0;
            }
            result.VideoExecutionContractVersion = 0;
            result.VideoExecutionPrepared = false;
            result.VideoExecutionInputContract = null;
            result.VideoExecutionReferencePaths = [];
            result.VideoExecutionMediaHashes = [];
            result.VideoExecutionSeconds = 0;
            result.VideoExecutionAnalysisChargedCent = 0;
            result.VideoExecutionAnalysisSettlementPending = false;
            result.VideoHeadReferencePath = null;
            result.VideoHeadReferenceSourceHash = null;
            result.FirstFramePath = null;
            result.FirstFramePrompt = null;
            result.KeyframePaths = [];
            result.KeyframePrompts = [];
            result.FirstFrameExecutionAnalysisJson = null;
            result.FirstFrameExecutionSourceHashes = [];
            result.FirstFrameReviewFingerprint = null;
            result.VideoTargetLineId = null;
            result.VideoBackupAttempted = false;
            result.PreviousFailedRemoteTaskId = null;
            result.VideoMaterialRetryAttempted = false;
            result.VideoSilentRetryAttempted = false;
            result.SilentReferenceVideoPath = "";
        }
        if (imageCount is int requested
            && result.TaskKind == JobTaskKind.Image)
            ResizeImageAttempt(result, requested);
        return result;
    }

    private static void ResizeImageAttempt(JobRecord result, int requested)
    {
        // Example: a request of 0 becomes 1 and 45 becomes 30. With 2 authored shots and a count
        // of 5, the shots are cycled as indexes 0, 1, 0, 1, 0, each cloned.
        int count = Math.Clamp(requested, 1, 30);
        result.ImageGenerationCount = count;
        if (result.ClientShoot is { Shots.Count: > 0 } shoot)
        {
            ClientShootShot[] authored = shoot.Shots.ToArray();
            shoot.Shots = Enumerable.Range(0, count)
                .Select(index => CloneShot(authored[index % authored.Length])).ToList();
        }

        if (result.ImageFramingPlan.Count > 0)
        {
            // Framing entries are cycled the same way, but they are reused rather than cloned.
            PhotoFraming[] plan = result.ImageFramingPlan.ToArray();
            result.ImageFramingPlan = Enumerable.Range(0, count)
                .Select(index => plan[index % plan.Length]).ToList();
        }
    }

    /// <summary>
    /// ReferencePaths goes into a fresh array so the resized shots do not share one collection; the
    /// other fields are copied directly.
    /// </summary>
    private static ClientShootShot CloneShot(ClientShootShot source)
        => new()
        {
            Prompt = source.Prompt,
            PromptPath = source.PromptPath,
            ReferencePaths = source.ReferencePaths.ToArray(),
            AspectRatio = source.AspectRatio,
            CameraAngle = source.CameraAngle
        };

}
