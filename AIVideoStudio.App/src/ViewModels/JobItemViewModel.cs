/*
 * Wraps one stored job record for a job card and turns it into display text, status tones, action
 * flags, thumbnails and grouped input materials. Every public value is computed on read from the
 * current record and from whether the referenced files exist on disk. Nothing is cached except the
 * last material-group list, which is kept so that bindings see the same list instance until its
 * contents change. Swapping the record goes through ReplaceRecord, which calls Refresh to raise
 * change notifications for the computed properties. When files appear or vanish without the record
 * changing, RaiseThumbnailsChanged re-notifies the file-dependent card properties.
 */
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Providers.Generic;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// Sealed observable view model; it has no setters, so the UI only learns of changes through the
/// notifications raised by Refresh and RaiseThumbnailsChanged.
/// </summary>
public sealed class JobItemViewModel : ObservableObject
{
    /// <summary>
    /// Fixed at construction; decides whether MaterialGroups shows or filters private style groups
    /// for Client Shoot jobs that carry legacy private inputs.
    /// </summary>
    private readonly bool _showPrivateStyleInputs;
    /// <summary>
    /// Replaced wholesale by ReplaceRecord rather than mutated here, so every computed property
    /// reflects whichever record instance is current.
    /// </summary>
    private JobRecord _record;
    /// <summary>
    /// Last material-group list handed to bindings; starts empty so the first comparison in
    /// MaterialGroups always sees a count difference when any group exists.
    /// </summary>
    private IReadOnlyList<JobMaterialGroup> _materialGroups = Array.Empty<JobMaterialGroup>();

    public JobItemViewModel(JobRecord record, bool showPrivateStyleInputs = false)
    {
        _record = record;
        _showPrivateStyleInputs = showPrivateStyleInputs;
        // Raising notifications here is harmless before any binding exists, and it keeps
        // construction and replacement on the same path.
        Refresh();
    }

    public JobRecord Record => _record;

    public void ReplaceRecord(JobRecord record)
    {
        // The new record may differ in any field, so the assignment must be followed by Refresh or
        // bindings keep showing values from the old record.
        _record = record;
        Refresh();
    }

    public string Id => Record.Id;
    /// <summary>
    /// Blank or whitespace-only titles fall back to a fixed placeholder label.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Record.Title) ? "未命名任务" : Record.Title;
    /// <summary>
    /// Month-day and hour:minute only, so jobs from different years with the same date and time
    /// render identically.
    /// </summary>
    public string CreatedDisplay => Record.CreatedAt.ToString("MM-dd HH:mm");

    public bool IsLiveVideoTask => Record.TaskKind == JobTaskKind.LiveVideo;
    public bool IsOotdTask => Record.TaskKind == JobTaskKind.SeedanceOotd;

    /// <summary>
    /// True when a Client Shoot spec exists but holds no shots.
    /// </summary>
    public bool IsClientShootPreparationIncomplete =>
        Record.ClientShoot is { } cs && cs.Shots is not { Count: > 0 };

    public bool IsImageTask => Record.TaskKind == JobTaskKind.ImageGeneration;

    public bool IsClientBoardTask => Record.ClientBoard is not null;

    /// <summary>
    /// Image tasks get an empty string, and HasModeDisplay uses that emptiness to hide the mode
    /// badge; other tasks map Cloud to one label and any other mode to the other.
    /// </summary>
    public string ModeDisplay => IsImageTask ? string.Empty : Record.Mode == ServiceMode.Cloud ? "专业模式" : "标准模式";

    public bool HasModeDisplay => ModeDisplay.Length > 0;

    public JobStatus Status => Record.Status;

    /// <summary>
    /// An unconfirmed authorization stops counting once the job is complete, so a finished image
    /// job never shows the fee-pending state.
    /// </summary>
    public bool HasPendingImageAuthorization =>
        JobRetryFactory.HasUnconfirmedImageAuthorization(Record) && !IsComplete;

    /// <summary>
    /// Requires at least one shot plus any sign that work reached the provider: a submitted or
    /// authorized shot, an output on disk, an unconfirmed submission, a submission task id, or any
    /// non-blank per-shot task id. StatusDisplay and HasError use this to tell a shoot that never
    /// started from one that may still have results.
    /// </summary>
    public bool HasClientShootProgress =>
        Record.ClientShoot is { Shots.Count: > 0 } cs
        && (cs.HasSubmittedOrAuthorizedShot || HasOutput || Record.ImageSubmissionUnconfirmed ||
            !string.IsNullOrWhiteSpace(Record.ImageSubmissionTaskId) ||
            Record.ImageShotTaskIds.Values.Any(id => !string.IsNullOrWhiteSpace(id)));

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so order carries meaning: for a
    /// failed Client Shoot job the upstream-generating prefix check precedes the no-progress arm,
    /// while the three query-related prefixes only apply after a job has shown progress. A Queued
    /// job with no status detail is labelled as a draft rather than as waiting. Failed image jobs
    /// interrupted with some shots on disk offer continuing; with none they offer regenerating.
    /// </summary>
    public string StatusDisplay => Record.Status switch
    {
        JobStatus.Queued => string.IsNullOrWhiteSpace(Record.StatusDetail) ? "草稿" : "等待执行",
        JobStatus.Preparing => "准备中",
        JobStatus.Uploading => "上传素材",
        JobStatus.Submitting => "云端排队",
        JobStatus.Generating =>
            HasPendingImageAuthorization ? "费用待确认" :
            Record.StatusDetail?.StartsWith("查询暂不可用", StringComparison.Ordinal) == true ? "查询中" :
            IsClientBoardTask ? "生成搭配图" : "生成中",
        JobStatus.Succeeded => "已完成",
        JobStatus.Failed when IsClientBoardTask && HasOutput => "已生成，待归档",
        JobStatus.Failed when IsClientBoardTask && HasClientBoardCloudJob && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认", StringComparison.Ordinal) == true => "结果待确认（可续查）",
        JobStatus.Failed when IsImageTask && !IsComplete && Record.StatusDetail?.StartsWith("已中断", StringComparison.Ordinal) == true
            => ImageShotsDone > 0 ? "已中断（可继续生成）" : "已中断（可重新生成）",
        JobStatus.Failed when HasPendingImageAuthorization =>
            Record.ImageAuthorizationReadyToResume ? "费用已确认（可继续）" : "费用待确认",
        JobStatus.Failed when Record.StatusDetail?.StartsWith("原图片费用预留已释放", StringComparison.Ordinal) == true =>
            "待继续生成",
        JobStatus.Failed when (HasRemoteTaskId || HasClientBoardCloudJob)
            && Record.StatusDetail?.StartsWith("本地等待已中断", StringComparison.Ordinal) == true => "等待自动恢复",
        JobStatus.Failed when IsImageTask && HasKnownImageTaskIds && !IsComplete => "结果待确认（可续查）",
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("上游生成中", StringComparison.Ordinal) == true => "上游生成中（自动续查）",
        JobStatus.Failed when HasClientShoot && !IsComplete && !HasClientShootProgress => "失败",
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认（无法续查）", StringComparison.Ordinal) == true => "部分结果无法取回",
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认（查询失败）", StringComparison.Ordinal) == true => "查询失败（自动重试）",
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认（查询被拒绝）", StringComparison.Ordinal) == true => "查询被拒绝（无法确认）",
        JobStatus.Failed when HasClientShoot && !IsComplete => "结果待确认（可续查）",
        JobStatus.Failed when Record.StatusDetail?.StartsWith("查询暂不可用", StringComparison.Ordinal) == true => "结果待查询",
        JobStatus.Failed => "失败",
        JobStatus.Cancelled when HasClientShoot && !IsComplete && !HasClientShootProgress => "已取消",
        JobStatus.Cancelled when HasClientShoot && !IsComplete => "结果待确认（可续查）",
        JobStatus.Cancelled => "已取消",
        _ => Record.Status.ToString()
    };

    public string DetailDisplay
    {
        get
        {
            // A null status detail becomes empty so the suffixes below can still be appended.
            var detail = Record.StatusDetail ?? string.Empty;
            // The model suffix appears only for Client Board jobs whose board names a non-empty
            // model.
            var modelSuffix = IsClientBoardTask && Record.ClientBoard?.ModelName is { Length: > 0 } md
                ? $" · 模特：{md}" : string.Empty;
            // A catalog sync error takes precedence over the saved-output count; with no error and
            // no saved outputs the suffix is empty.
            var archiveSuffix = Record.CatalogSyncError.Length > 0
                ? " · 商品归档待重试：" + Record.CatalogSyncError
                : Record.CatalogSavedOutputs.Count > 0
                ? $" · 已归档到商品 {Record.CatalogSavedOutputs.Count} 份"
                : "";
            return detail + modelSuffix + archiveSuffix;
        }
    }

    /// <summary>
    /// Mirrors many of StatusDisplay's guards so the label and its colour agree for those states,
    /// but it is ordered on its own. Pending authorization is checked before the interrupted-image
    /// prefix, and the query-failed Client Shoot detail maps to Busy because that state retries
    /// automatically. Unlisted statuses fall through to Neutral.
    /// </summary>
    public JobStatusTone StatusTone => Record.Status switch
    {
        JobStatus.Queued => JobStatusTone.Neutral,
        JobStatus.Preparing or JobStatus.Uploading or JobStatus.Submitting or JobStatus.Generating => JobStatusTone.Busy,
        JobStatus.Succeeded => JobStatusTone.Ok,
        JobStatus.Failed when IsClientBoardTask && HasOutput => JobStatusTone.Warn,
        JobStatus.Failed when IsClientBoardTask && HasClientBoardCloudJob && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认", StringComparison.Ordinal) == true => JobStatusTone.Warn,
        JobStatus.Failed when HasPendingImageAuthorization => JobStatusTone.Warn,
        JobStatus.Failed when Record.StatusDetail?.StartsWith("原图片费用预留已释放", StringComparison.Ordinal) == true =>
            JobStatusTone.Warn,
        JobStatus.Failed when IsImageTask && !IsComplete
            && Record.StatusDetail?.StartsWith("已中断", StringComparison.Ordinal) == true => JobStatusTone.Warn,
        JobStatus.Failed when IsImageTask && HasKnownImageTaskIds && !IsComplete => JobStatusTone.Warn,
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("上游生成中", StringComparison.Ordinal) == true => JobStatusTone.Busy,
        JobStatus.Failed when HasClientShoot && !IsComplete && !HasClientShootProgress => JobStatusTone.Danger,
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认（无法续查）", StringComparison.Ordinal) == true => JobStatusTone.Warn,
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认（查询失败）", StringComparison.Ordinal) == true => JobStatusTone.Busy,
        JobStatus.Failed when HasClientShoot && !IsComplete
            && Record.StatusDetail?.StartsWith("结果待确认（查询被拒绝）", StringComparison.Ordinal) == true => JobStatusTone.Warn,
        JobStatus.Failed when HasClientShoot && !IsComplete => JobStatusTone.Warn,
        JobStatus.Failed when Record.StatusDetail?.StartsWith("查询暂不可用", StringComparison.Ordinal) == true
            || Record.StatusDetail?.StartsWith("本地等待已中断", StringComparison.Ordinal) == true => JobStatusTone.Warn,
        JobStatus.Failed => JobStatusTone.Danger,
        JobStatus.Cancelled when HasClientShoot && !IsComplete && !HasClientShootProgress => JobStatusTone.Neutral,
        JobStatus.Cancelled when HasClientShoot && !IsComplete => JobStatusTone.Warn,
        _ => JobStatusTone.Neutral
    };

    /// <summary>
    /// Clamped so out-of-range stored values such as -5 or 140 render as 0 or 100.
    /// </summary>
    public double Progress => Math.Clamp(Record.Progress, 0, 100);

    /// <summary>
    /// The `or` chain binds inside the pattern, so this reads as (status is one of the four active
    /// values) &amp;&amp; (...). Only an original-video-workflow job that is Generating with
    /// progress above zero gets a determinate bar. For example, Generating at 40 with a workflow
    /// gives false; the same job at 0 gives true.
    /// </summary>
    public bool IsIndeterminate =>
        Record.Status is JobStatus.Preparing or JobStatus.Uploading or JobStatus.Submitting
            or JobStatus.Generating
        && (Record.OriginalVideoWorkflow is null ||
            Record.Status != JobStatus.Generating || !(Record.Progress > 0));

    public bool IsActive =>
        Record.Status is JobStatus.Preparing or JobStatus.Uploading or JobStatus.Submitting
            or JobStatus.Generating;

    /// <summary>
    /// Local cancel is offered only while nothing has gone remote: no board cloud job, no remote
    /// task id, no image submission id and no per-shot task id. Once any of these exist, this
    /// returns false.
    /// </summary>
    public bool CanCancelLocally =>
        IsActive && !IsClientBoardTask && !HasRemoteTaskId
        && string.IsNullOrWhiteSpace(Record.ImageSubmissionTaskId)
        && !HasKnownImageTaskIds;

    /// <summary>
    /// Suppresses the error panel for failures that are shown elsewhere as recoverable: pending
    /// authorization, image jobs with known shot task ids still incomplete, and Client Shoot jobs
    /// that have progress but are incomplete.
    /// </summary>
    public bool HasError =>
        Record.Status == JobStatus.Failed
        && !HasPendingImageAuthorization
        && !string.IsNullOrWhiteSpace(Record.ErrorMessage)
        && !(IsImageTask && HasKnownImageTaskIds && !IsComplete)
        && !(HasClientShoot && !IsComplete && HasClientShootProgress);

    public string ErrorMessage => Record.ErrorMessage;

    /// <summary>
    /// Probes the file system on every read; each task kind looks only at its own output fields,
    /// and paths that are blank or missing on disk do not count.
    /// </summary>
    public bool HasOutput
    {
        get
        {
            if (Record.TaskKind == JobTaskKind.ImageGeneration)
            {
                // An image job with no surviving shot files still counts as having output when its
                // look card exists.
                return Record.ImageOutputPaths.Any(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                       || HasLookCard;
            }

            if (Record.TaskKind == JobTaskKind.LiveVideo)
            {
                // Checks the list of live outputs first, then the single legacy output path.
                return Record.LiveVideoOutputs.Any(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                       || (!string.IsNullOrWhiteSpace(Record.LiveVideoOutputPath) && File.Exists(Record.LiveVideoOutputPath));
            }

            return !string.IsNullOrWhiteSpace(Record.OutputVideoPath) && File.Exists(Record.OutputVideoPath);
        }
    }

    public bool HasLookCard =>
        !string.IsNullOrWhiteSpace(Record.LookCardPath) && File.Exists(Record.LookCardPath);

    public string? OutputVideoPath => Record.OutputVideoPath;

    /// <summary>
    /// Client Board is checked before image, so a board job that is also an image task gets the
    /// board label.
    /// </summary>
    public string OpenActionText =>
        IsClientBoardTask ? "打开搭配图" :
        IsImageTask ? "打开图片" : "播放";

    /// <summary>
    /// Non-image jobs report 0, which MissingShotCount treats as no target.
    /// </summary>
    public int ImageShotTarget => IsImageTask ? Record.ImageGenerationCount : 0;

    public int ImageShotsDone => IsImageTask ? CountImageShotsDone() : 0;

    /// <summary>
    /// Counts distinct shot indexes rather than files, merging recorded output paths with a scan of
    /// the output directory. If recorded paths map to indexes {0,1} and the scan finds {1,2}, the
    /// result is 3, not 4.
    /// </summary>
    private int CountImageShotsDone()
    {
        var indexes = new HashSet<int>();
        foreach (var p in Record.ImageOutputPaths)
        {
            // Recorded paths whose files were deleted or moved do not count as done shots.
            if (string.IsNullOrWhiteSpace(p) || !File.Exists(p))
            {
                continue;
            }

            // Only paths that ImageShotFiles recognises as shot files yield an index; others are
            // ignored.
            if (ImageShotFiles.IndexOf(p) is { } idx)
            {
                indexes.Add(idx);
            }
        }

        // The directory scan finds shots on disk that the record never listed, keyed by the job
        // id.
        if (!string.IsNullOrWhiteSpace(Record.ImageOutputDirectory))
        {
            foreach (var idx in ClientShootFiles.ScanShots(Record.ImageOutputDirectory, Record.Id).Keys)
            {
                indexes.Add(idx);
            }
        }

        return indexes.Count;
    }

    /// <summary>
    /// With target 4 and 3 done the result is 1; with 5 done, Math.Max turns -1 into 0.
    /// </summary>
    public int MissingShotCount => ImageShotTarget <= 0
        ? 0
        : Math.Max(0, ImageShotTarget - ImageShotsDone);

    /// <summary>
    /// Continuing needs missing shots on an idle, non-board image job, and either no pending
    /// authorization or one already marked ready to resume.
    /// </summary>
    public bool CanContinueShots =>
        IsImageTask
        && !IsClientBoardTask
        && MissingShotCount > 0
        && !IsActive
        && (!HasPendingImageAuthorization || Record.ImageAuthorizationReadyToResume);

    public string ContinueShotsText => $"继续生成剩余 {MissingShotCount} 张";

    /// <summary>
    /// The image label counts existing output files directly, without index deduplication, so it
    /// can differ from ImageShotsDone.
    /// </summary>
    public string OutputLabelText => IsClientBoardTask
        ? "搭配图："
        : IsImageTask
            ? $"图片（{Record.ImageOutputPaths.Count(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))} 张{(HasLookCard ? " + look card" : "")}）："
            : "成片：";

    /// <summary>
    /// Image and live-video kinds return only files that exist, with fallbacks; other kinds return
    /// the stored video path whether or not the file exists.
    /// </summary>
    public string? PrimaryOutputPath
    {
        get
        {
            if (Record.TaskKind == JobTaskKind.ImageGeneration)
            {
                return Record.ImageOutputPaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                       ?? (HasLookCard ? Record.LookCardPath : null);
            }

            if (Record.TaskKind == JobTaskKind.LiveVideo)
            {
                // The legacy single path is used only if its file exists.
                return Record.LiveVideoOutputs.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                       ?? (File.Exists(Record.LiveVideoOutputPath) ? Record.LiveVideoOutputPath : null);
            }

            return Record.OutputVideoPath;
        }
    }

    public bool HasRemoteTaskId => !string.IsNullOrWhiteSpace(Record.RemoteTaskId);
    public bool HasClientBoardCloudJob => IsClientBoardTask && !string.IsNullOrWhiteSpace(Record.ClientBoard?.CloudJobId);

    /// <summary>
    /// Only non-image tasks always get false here, whatever the dictionary holds.
    /// </summary>
    public bool HasKnownImageTaskIds =>
        IsImageTask && Record.ImageShotTaskIds.Any(kv => !string.IsNullOrWhiteSpace(kv.Value));
    /// <summary>
    /// Board jobs need Succeeded plus a non-blank asset id. Image jobs ignore status and compare
    /// shots on disk against the target, with at least 1 required, so a target of 0 still needs one
    /// shot. Other jobs rely on status alone.
    /// </summary>
    public bool IsComplete
    {
        get
        {
            if (IsClientBoardTask)
            {
                return Record.Status == JobStatus.Succeeded && !string.IsNullOrWhiteSpace(Record.ClientBoard?.AssetId);
            }

            return IsImageTask
                ? ImageShotsDone >= Math.Max(1, ImageShotTarget)
                : Record.Status == JobStatus.Succeeded;
        }
    }

    /// <summary>
    /// Board jobs are excluded; otherwise an idle job can recover when photo finishing is pending,
    /// known shot tasks are still incomplete, or an authorization is pending.
    /// </summary>
    public bool CanRecoverImageShots => !IsClientBoardTask
        && !IsActive
        && (HasPendingPhotoFinish || (HasKnownImageTaskIds && !IsComplete)
            || HasPendingImageAuthorization);
    /// <summary>
    /// Null-propagation makes a missing spec or missing shot list compare as false.
    /// </summary>
    public bool HasClientShoot => Record.ClientShoot?.Shots?.Count > 0;
    public bool CanRecoverClientShoot => HasClientShoot && !IsActive && !IsComplete;

    /// <summary>
    /// Pending when finishing is enabled and any existing shot file either has no receipt for its
    /// index, an unsettled receipt, or a receipt whose output file is gone.
    /// </summary>
    public bool HasPendingPhotoFinish =>
        IsImageTask && Record.PhotoFinish?.Enabled == true
        && Record.ImageOutputPaths.Any(path =>
            File.Exists(path) && ImageShotFiles.IndexOf(path) is { } index
            && (!Record.PhotoFinishReceipts.TryGetValue(index, out var receipt)
                || !receipt.Settled || !File.Exists(receipt.OutputPath)));

    public bool CanSaveImagesToGallery => IsImageTask && HasOutput && !IsActive;

    public string? PrimaryGalleryUri
    {
        get
        {
            // Resolves the index of the primary output; a non-image job or a primary path that is
            // not a shot file yields null.
            if (!IsImageTask || ImageShotFiles.IndexOf(PrimaryOutputPath) is not { } idx)
            {
                return null;
            }
            // A stored but blank gallery URI counts as no gallery copy.
            return Record.ImageGalleryUris.TryGetValue(idx, out var uri) && !string.IsNullOrWhiteSpace(uri) ? uri : null;
        }
    }

    public bool HasGalleryCopy => PrimaryGalleryUri is not null;

    /// <summary>
    /// Resuming is offered only while there is a remote handle and no local output yet; once output
    /// exists on disk, this returns false.
    /// </summary>
    public bool CanResumeRemote => (HasRemoteTaskId || HasClientBoardCloudJob) && !HasOutput;

    public string RemoteTaskId => Record.RemoteTaskId;

    /// <summary>
    /// One decimal place, so 12.34 seconds renders as 12.3; null or non-positive durations yield an
    /// empty string.
    /// </summary>
    public string DurationDisplay =>
        Record.OutputDurationSeconds is { } d && d > 0
            ? $"{Record.OutputDurationSeconds:F1} 秒" : string.Empty;

    /// <summary>
    /// Prefers the input image when it exists, then the look card; otherwise returns the raw input
    /// path even if the file is missing, or empty when it is null.
    /// </summary>
    public string ThumbnailPath =>
        !string.IsNullOrWhiteSpace(Record.ImagePath) && File.Exists(Record.ImagePath)
            ? Record.ImagePath
            : HasLookCard ? Record.LookCardPath : Record.ImagePath ?? string.Empty;

    /// <summary>
    /// Returns at most three thumbnails per card, falling back to the single input image when no
    /// output exists, and to an empty list when that is missing too.
    /// </summary>
    public IReadOnlyList<string> CardThumbnails
    {
        get
        {
            if (IsImageTask)
            {
                var outputs = Record.ImageOutputPaths
                    .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    .Take(3)
                    .ToList();
                // The look card is used only when no shot file survives.
                if (outputs.Count == 0 && HasLookCard)
                {
                    outputs.Add(Record.LookCardPath!);
                }

                return outputs.Count > 0 ? outputs : InputThumbnail();
            }

            if (Record.TaskKind == JobTaskKind.LiveVideo)
            {
                // Merges the output list with the legacy single path and removes case-insensitive
                // duplicates before taking three, so a path stored in both places shows once.
                var outputs = Record.LiveVideoOutputs.Concat(
                        string.IsNullOrWhiteSpace(Record.LiveVideoOutputPath)
                            ? Array.Empty<string>()
                            : new[] { Record.LiveVideoOutputPath })
                    .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(3)
                    .ToList();
                return outputs.Count > 0 ? outputs : InputThumbnail();
            }

            // Non-image, non-live jobs show their video output as a single video thumbnail.
            return HasVideoOutput ? [Record.OutputVideoPath!] : InputThumbnail();
        }
    }

    /// <summary>
    /// Recomputes the full thumbnail list, including its file checks, on each read.
    /// </summary>
    public bool HasCardThumbnails => CardThumbnails.Count > 0;

    /// <summary>Asks the job card to rebind its video, thumbnails and material groups.</summary>
    public void RaiseThumbnailsChanged()
    {
        // File presence can change while the record stays the same, so these file-based properties
        // need re-notifying after files are written or removed.
        OnPropertyChanged(nameof(CardVideoPath));
        OnPropertyChanged(nameof(CardThumbnails));
        OnPropertyChanged(nameof(MaterialGroups));
        OnPropertyChanged(nameof(HasMaterialGroups));
    }

    /// <summary>
    /// Unlike PrimaryOutputPath, this requires the video file to exist.
    /// </summary>
    private bool HasVideoOutput => !IsImageTask && !string.IsNullOrWhiteSpace(Record.OutputVideoPath)
        && File.Exists(Record.OutputVideoPath);

    public bool CardThumbnailIsVideo => HasVideoOutput;

    public string CardVideoPath => HasVideoOutput ? Record.OutputVideoPath! : string.Empty;

    /// <summary>
    /// Tells the card whether its thumbnails are inputs rather than results, using the same output
    /// checks per task kind as CardThumbnails.
    /// </summary>
    public bool ThumbnailsAreInputs =>
        IsImageTask ? !HasAnyImageOutput : Record.TaskKind == JobTaskKind.LiveVideo ? !HasLiveOutput : !HasVideoOutput;

    private bool HasLiveOutput =>
        Record.LiveVideoOutputs.Any(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
        || (!string.IsNullOrWhiteSpace(Record.LiveVideoOutputPath) && File.Exists(Record.LiveVideoOutputPath));

    private bool HasAnyImageOutput =>
        Record.ImageOutputPaths.Any(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)) || HasLookCard;

    private IReadOnlyList<string> InputThumbnail() =>
        !string.IsNullOrWhiteSpace(Record.ImagePath) && File.Exists(Record.ImagePath)
            ? [Record.ImagePath]
            : Array.Empty<string>();

    /// <summary>
    /// Builds the labelled input groups for the card's materials pane. Client Shoot specs take one
    /// of four branches, live-video jobs list their own inputs, and all other jobs list outfit,
    /// style, appearance, derived identity, product, background and video inputs. Add drops groups
    /// with no existing files, so empty sections never appear.
    /// </summary>
    public IReadOnlyList<JobMaterialGroup> MaterialGroups
    {
        get
        {
            var groups = new List<JobMaterialGroup>();
            if (Record.ClientShoot is { } spec)
            {
                // Each branch that lists groups reads from this same list of stored input groups.
                var inputGroups = spec.InputGroups;
                // Collects every non-blank reference path from all shots; its emptiness picks the
                // branch below.
                var targetPaths = spec.Shots
                    .SelectMany(shot => shot.ReferencePaths ?? Array.Empty<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .ToArray();
                // Any of these markers flags a spec as carrying legacy private style inputs.
                bool hasLegacyPrivateInputs = spec.HidePrivateStyleInputs
                    || !string.IsNullOrWhiteSpace(spec.PublicStylePreviewPath)
                    || IsPublicStyleReference(Record.PhotoStyleReference)
                    || inputGroups.Any(group => group.Label.Contains("公共封面", StringComparison.Ordinal));
                // Hidden mode: removes every path from private-labelled groups and every path the
                // spec classifies as private, then rebuilds the groups from what remains.
                if (hasLegacyPrivateInputs && !_showPrivateStyleInputs)
                {
                    var privatePaths = inputGroups
                        .Where(group => IsPrivateStyleGroupLabel(group.Label))
                        .SelectMany(group => group.Paths)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // The first style or photography reference group supplies the identity paths;
                    // with neither, the list is empty.
                    var identityPaths = inputGroups
                        .FirstOrDefault(group => group.Label.StartsWith("风格参考", StringComparison.Ordinal)
                            || group.Label.StartsWith("摄影参考", StringComparison.Ordinal))?.Paths
                        ?? new List<string>();
                    // Shot reference paths take priority; the group labelled as target images is
                    // used only when shots carry none.
                    IReadOnlyList<string> targetInputPaths = targetPaths.Length > 0
                        ? targetPaths
                        : inputGroups.FirstOrDefault(group => group.Label == "目标图")?.Paths ?? new List<string>();
                    // The first path of the identity-reference group; it is passed on below only
                    // if it is neither a private group path nor a private style path.
                    var privateTargetPath = inputGroups.FirstOrDefault(group => group.Label == "身份参考")?.Paths.FirstOrDefault();
                    var previewPath = spec.PublicStylePreviewPath;
                    // The spec's own preview path wins; the public-cover group's first path is the
                    // fallback.
                    if (string.IsNullOrWhiteSpace(previewPath))
                    {
                        previewPath = inputGroups
                            .FirstOrDefault(group => group.Label.Contains("公共封面", StringComparison.Ordinal))?.Paths.FirstOrDefault();
                    }

                    // Arguments: all remaining group paths plus targets, deduplicated ignoring
                    // case; the filtered targets; the identity paths; the filtered identity target
                    // or null; a fixed style label; the preview; and true for the flag that the
                    // next branch fills from _showPrivateStyleInputs.
                    foreach (var group in ClientShootJobSpec.BuildInputGroupsFromReferences(
                                 inputGroups
                                     .SelectMany(group => group.Paths)
                                     .Concat(targetInputPaths)
                                     .Where(path => !privatePaths.Contains(path)
                                         && !ClientShootJobSpec.IsPrivateStylePath(path))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .ToList(),
                                 targetInputPaths.Where(path => !privatePaths.Contains(path)
                                     && !ClientShootJobSpec.IsPrivateStylePath(path)).ToList(),
                                 identityPaths,
                                 string.IsNullOrWhiteSpace(privateTargetPath)
                                     || privatePaths.Contains(privateTargetPath)
                                     || ClientShootJobSpec.IsPrivateStylePath(privateTargetPath)
                                     ? null : privateTargetPath,
                                 null, "风格参考", previewPath, true,
                                 spec.MakeupAnchorPath, spec.LookCardPath, spec.StyleMakeupPath,
                                 bodyReferencePath: spec.BodyReferencePath))
                    {
                        Add(groups, group.Label, false, group.Paths);
                    }
                }
                else if (inputGroups.Count > 0 && targetPaths.Length > 0)
                {
                    // Regrouping branch for specs with both stored groups and shot references;
                    // private groups are shown or hidden through the _showPrivateStyleInputs
                    // argument passed below.
                    var identityPaths = inputGroups.FirstOrDefault(group => group.Label == "目标图")?.Paths ?? new List<string>();
                    var stylePaths = inputGroups.FirstOrDefault(group => group.Label.StartsWith("风格参考", StringComparison.Ordinal))?.Paths;
                    var photographyPaths = inputGroups.FirstOrDefault(group => group.Label.StartsWith("摄影参考", StringComparison.Ordinal))?.Paths;
                    // Style references are preferred over photography references; with neither, an
                    // empty list is passed.
                    var referencePaths = stylePaths ?? photographyPaths ?? new List<string>();
                    var privateTargetPath = inputGroups.FirstOrDefault(group => group.Label == "身份参考")?.Paths.FirstOrDefault();
                    var previewPath = inputGroups.FirstOrDefault(group => group.Label.Contains("公共封面", StringComparison.Ordinal))?.Paths.FirstOrDefault();
                    // Uses the photography label only when no style or photography group exists
                    // and no target path contains the face-blur marker; otherwise uses the style
                    // label. For example, groups without either label and targets without that
                    // marker give the photography label.
                    var groupLabel = stylePaths is null && photographyPaths is null
                        && !targetPaths.Any(path => path.Contains("style-reference-face-blur", StringComparison.OrdinalIgnoreCase))
                        ? "摄影参考" : "风格参考";

                    // The optional background-board group is passed through as given, or null when
                    // absent.
                    foreach (var group in ClientShootJobSpec.BuildInputGroupsFromReferences(
                                 targetPaths,
                                 identityPaths,
                                 referencePaths,
                                 privateTargetPath,
                                 null, groupLabel, previewPath, _showPrivateStyleInputs,
                                 spec.MakeupAnchorPath, spec.LookCardPath, spec.StyleMakeupPath,
                                 inputGroups.FirstOrDefault(group => group.Label == "背景板")?.Paths,
                                 bodyReferencePath: spec.BodyReferencePath))
                    {
                        Add(groups, group.Label, false, group.Paths);
                    }
                }
                else if (inputGroups.Count > 0)
                {
                    // Stored groups without shot references are shown as they are stored.
                    foreach (var group in inputGroups)
                    {
                        Add(groups, group.Label, false, group.Paths);
                    }
                }
                else
                {
                    // With no stored groups, target paths are sorted by substrings: identity and
                    // face-only markers go to identity, detail markers and the targets folder go
                    // to details, and the rest go to the general group. A path can match only one
                    // of the three filters.
                    Add(groups, "身份参考", false, targetPaths.Where(path => path.Contains("photo-identity", StringComparison.OrdinalIgnoreCase)
                        || path.Contains("face-only", StringComparison.OrdinalIgnoreCase)).ToList());
                    // The folder check uses a backslash separator, so it matches Windows-style
                    // paths only.
                    Add(groups, "目标图/参考", false, targetPaths.Where(path => !path.Contains("photo-identity", StringComparison.OrdinalIgnoreCase)
                        && !path.Contains("face-only", StringComparison.OrdinalIgnoreCase)
                        && !path.Contains("target-detail", StringComparison.OrdinalIgnoreCase)
                        && !path.Contains("client-shoots\\targets", StringComparison.OrdinalIgnoreCase)).ToList());
                    Add(groups, "目标细节", false, targetPaths.Where(path => path.Contains("target-detail", StringComparison.OrdinalIgnoreCase)
                        || path.Contains("client-shoots\\targets", StringComparison.OrdinalIgnoreCase)).ToList());
                }
            }
            else if (Record.LiveVideo is { } live)
            {
                Add(groups, "参考图片", false, live.ReferencePaths);
                Add(groups, "商品/穿搭图", false, live.ProductPaths);
                // The identity path is wrapped in an array; Add filters it out if it is blank or
                // missing.
                Add(groups, "出镜模特", false, new[] { live.IdentityPath });
            }
            else
            {
                Add(groups, "模特图", false, Record.OutfitImagePaths);
                if (IsImageTask)
                {
                    // Substitutes the display copy at the same index when it exists on disk;
                    // otherwise keeps the submitted path. With three references and one display
                    // path, only the first can be swapped.
                    var styleRefs = Record.StyleReferenceImagePaths
                        .Select((p, i) => i < Record.StyleReferenceDisplayPaths.Count
                                       && !string.IsNullOrWhiteSpace(Record.StyleReferenceDisplayPaths[i])
                                       && File.Exists(Record.StyleReferenceDisplayPaths[i])
                            ? Record.StyleReferenceDisplayPaths[i]
                            : p)
                        .ToList();
                    if (IsPublicStyleReference(Record.PhotoStyleReference))
                    {
                        // A public style reference drops the first reference image from the pane.
                        styleRefs = styleRefs.Skip(1).ToList();
                    }
                    Add(groups, "参考模特图", false, styleRefs);
                }

                Add(groups, "形象图", false, new[] { Record.AppearanceImagePath });
                if (IsImageTask && Record.ImageGenerationSpec is { } photo)
                {
                    // Collects the paths already shown, ignoring case, so automatically derived
                    // identity heads do not repeat an input tile.
                    var shown = groups
                        .SelectMany(group => group.Tiles)
                        .Select(tile => tile.Path)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var derived = new List<string>();
                    // Derived identity images come from the crop, the identity heads and any extra
                    // upload whose role mentions identity.
                    if (photo.IdentityCrop is { } identityCrop)
                    {
                        derived.Add(identityCrop.Path);
                    }

                    derived.AddRange(photo.IdentityHeads.Select(head => head.Asset.Path));
                    derived.AddRange(photo.ExtraUploads
                        .Where(asset => asset.Role.Contains("identity", StringComparison.OrdinalIgnoreCase))
                        .Select(asset => asset.Path));
                    Add(groups, "身份头像（自动）", false,
                        derived.Where(path => !string.IsNullOrWhiteSpace(path) && !shown.Contains(path))
                            .Distinct(StringComparer.OrdinalIgnoreCase));
                }

                // A video head reference is listed only for video jobs that send subject photos
                // and use a dedicated head.
                if (!IsImageTask && Record.SendSubjectPhotos
                    && VideoHeadReference.UsesDedicatedHead(Record))
                {
                    Add(groups, "头部参考（自动裁剪）", false, new[] { Record.VideoHeadReferencePath });
                }

                Add(groups, "产品图", false, Record.ProductImagePaths);
                // The background image is listed only for video jobs with a scene edit whose
                // background file exists.
                if (!IsImageTask && !string.IsNullOrWhiteSpace(Record.SceneEdit?.BackgroundImagePath)
                    && File.Exists(Record.SceneEdit.BackgroundImagePath))
                {
                    Add(groups, "背景图", false, new[] { Record.SceneEdit.BackgroundImagePath });
                }

                // When the reference audio is stripped before upload, show the silent videos that are sent.
                var executionVideoPaths = Record.StripReferenceAudioBeforeUpload
                    ? Record.VideoExecutionReferencePaths.Count > 0
                        ? Record.VideoExecutionReferencePaths.Where(File.Exists).ToList()
                        : new[] { Record.SilentReferenceVideoPath }.Where(File.Exists).ToList()
                    : new List<string>();
                // Silent copies replace the originals only when at least one exists; otherwise the
                // full video list is shown under the plain label.
                if (executionVideoPaths.Count > 0)
                {
                    Add(groups, "参考视频（提交用 · 无音轨）", true, executionVideoPaths);
                }
                else
                {
                    Add(groups, "参考视频", true, Record.AllVideoPaths);
                }
            }

            // The counts are compared first, so the `||` short-circuit keeps the indexed lookup
            // within range. Only a change in count, label or tile sequence swaps in the new list;
            // otherwise the previous instance is returned, so bindings keep the same list object.
            if (groups.Count != _materialGroups.Count
                || groups.Where((group, i) =>
                    group.Label != _materialGroups[i].Label
                    || !group.Tiles.SequenceEqual(_materialGroups[i].Tiles)).Any())
            {
                _materialGroups = groups;
            }
            return _materialGroups;
        }
    }

    public bool HasMaterialGroups => MaterialGroups.Count > 0;

    /// <summary>
    /// Null is never public. A style counts as public when flagged, or when its id is exactly 32
    /// characters and every character is a hex digit.
    /// </summary>
    private static bool IsPublicStyleReference(PhotoStyleReference? style) =>
        style is not null && (style.IsPublic
            || (style.StyleId.Length == 32 && style.StyleId.All(Uri.IsHexDigit)));

    /// <summary>
    /// Matches four exact labels, any label containing the style-reference text except public-cover
    /// ones, and any label containing the photography-reference text.
    /// </summary>
    private static bool IsPrivateStyleGroupLabel(string label) =>
        label is "固定妆发" or "背景板" or "下半身/鞋参考" or "其他参考"
        || (label.Contains("风格参考", StringComparison.Ordinal)
            && !label.Contains("公共封面", StringComparison.Ordinal))
        || label.Contains("摄影参考", StringComparison.Ordinal);

    /// <summary>
    /// Adds a group only when at least one tile survives filtering, so callers can pass empty or
    /// partly missing path lists freely.
    /// </summary>
    private static void Add(
        List<JobMaterialGroup> groups, string label, bool isVideo, IEnumerable<string> paths)
    {
        // Deduplication is scoped to one call, so the same file can still appear in two different
        // groups.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tiles = paths
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Where(p =>
            {
                try
                {
                    // Collapse files with the same name and size into one tile.
                    var info = new FileInfo(p);
                    // Two copies with the same name and a size of 1024 bytes in different folders
                    // become one tile; the first in list order is kept.
                    return seen.Add(Path.GetFileName(p) + "|" + info.Length);
                }
                catch
                {
                    // Any failure reading file metadata drops that path instead of failing the
                    // whole list.
                    return false;
                }
            })
            .Select(p => new JobMaterialTile(p, isVideo))
            .ToList();
        if (tiles.Count > 0)
        {
            groups.Add(new JobMaterialGroup(label, tiles));
        }
    }

    /// <summary>
    /// Shown only for image tasks still short of their target.
    /// </summary>
    public bool HasMissingShotTile => IsImageTask && MissingShotCount > 0;

    public string MissingShotText => $"还差 {MissingShotCount} 张";

    public string PromptDisplay
    {
        get
        {
            // The prompt actually submitted takes precedence over composing one from the local
            // prompt.
            if (!string.IsNullOrWhiteSpace(Record.SubmittedPrompt))
            {
                return Record.SubmittedPrompt;
            }
            if (!string.IsNullOrWhiteSpace(Record.Prompt))
            {
                // Composes the displayed prompt from the local prompt and the record, so the shown
                // text can differ from the raw prompt field.
                return VideoSceneEdit.Compose(Record.Prompt, Record);
            }
            return "（未填写提示词）";
        }
    }

    public string PromptSectionLabel => PromptWasSent ? "提示词" : "本地提示词（未发送）";

    /// <summary>False only when the job's provider is known and does not support prompts.</summary>
    public bool PromptWasSent
    {
        get
        {
            var connectionId = Record.ProviderId;
            // A provider id that has no definition yields null, which compares unequal to false,
            // so an unknown provider counts as having received the prompt.
            return Services.Providers.FindDefinition(connectionId)?.SupportsPrompt != false;
        }
    }

    /// <summary>
    /// Appends a note that the prompt was kept locally only when the provider does not take
    /// prompts.
    /// </summary>
    public string PromptDisplayText => PromptWasSent
        ? PromptDisplay
        : PromptDisplay + "\n（这段内容只随任务本地留存，不会随请求发出去。）";

    /// <summary>
    /// Blank request bodies show a placeholder; others are shown with their host names hidden.
    /// </summary>
    public string RequestJsonDisplay => string.IsNullOrWhiteSpace(Record.RemoteRequestJson)
        ? "（无）"
        : RedactHosts(Record.RemoteRequestJson);

    /// <summary>
    /// Hides the host names of http(s) addresses in the stored request body while keeping
    /// paths and file names, and notes the redaction when anything was replaced.
    /// </summary>
    internal static string RedactHosts(string text)
    {
        // Case-insensitive match on http or https; the host runs until the first slash, quote,
        // whitespace or backslash, and the scheme is kept while the host is replaced by a fixed
        // marker.
        var stripped = System.Text.RegularExpressions.Regex.Replace(
            text, @"(?<scheme>https?)://(?<host>[^""/\s\\]+)", "${scheme}://‹素材服务器›",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Comparing with the input tells whether any replacement happened; unchanged text gets no
        // note.
        return stripped == text
            ? text
            : stripped + "\n（素材地址里的服务器名已隐去，路径与文件名保留。）";
    }

    /// <summary>
    /// Bindings re-read only the properties named here, so a new computed property that depends on
    /// the record must be added to this list to refresh after ReplaceRecord.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(StatusTone));
        OnPropertyChanged(nameof(HasPendingImageAuthorization));
        OnPropertyChanged(nameof(DetailDisplay));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(IsIndeterminate));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(CanCancelLocally));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(HasOutput));
        OnPropertyChanged(nameof(HasLookCard));
        OnPropertyChanged(nameof(OutputVideoPath));
        OnPropertyChanged(nameof(PrimaryOutputPath));
        OnPropertyChanged(nameof(OpenActionText));
        OnPropertyChanged(nameof(OutputLabelText));
        OnPropertyChanged(nameof(ImageShotTarget));
        OnPropertyChanged(nameof(ImageShotsDone));
        OnPropertyChanged(nameof(MissingShotCount));
        OnPropertyChanged(nameof(CanContinueShots));
        OnPropertyChanged(nameof(ContinueShotsText));
        OnPropertyChanged(nameof(ModeDisplay));
        OnPropertyChanged(nameof(HasModeDisplay));
        OnPropertyChanged(nameof(HasRemoteTaskId));
        OnPropertyChanged(nameof(CanResumeRemote));
        OnPropertyChanged(nameof(HasKnownImageTaskIds));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(CanRecoverImageShots));
        OnPropertyChanged(nameof(HasClientShoot));
        OnPropertyChanged(nameof(CanRecoverClientShoot));
        OnPropertyChanged(nameof(CanSaveImagesToGallery));
        OnPropertyChanged(nameof(PrimaryGalleryUri));
        OnPropertyChanged(nameof(HasGalleryCopy));
        OnPropertyChanged(nameof(RemoteTaskId));
        OnPropertyChanged(nameof(DurationDisplay));
        OnPropertyChanged(nameof(CardThumbnailIsVideo));
        OnPropertyChanged(nameof(CardVideoPath));
        OnPropertyChanged(nameof(CardThumbnails));
        OnPropertyChanged(nameof(HasCardThumbnails));
        OnPropertyChanged(nameof(ThumbnailsAreInputs));
        OnPropertyChanged(nameof(HasMissingShotTile));
        OnPropertyChanged(nameof(MissingShotText));
        // MaterialGroups is notified with every refresh, but its getter returns the previous list
        // instance whenever the group contents are unchanged.
        OnPropertyChanged(nameof(MaterialGroups));
        OnPropertyChanged(nameof(HasMaterialGroups));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PromptDisplay));
        OnPropertyChanged(nameof(PromptSectionLabel));
        OnPropertyChanged(nameof(PromptWasSent));
        OnPropertyChanged(nameof(PromptDisplayText));
        OnPropertyChanged(nameof(RequestJsonDisplay));
    }
}
