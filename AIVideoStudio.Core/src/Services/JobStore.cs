/*
 * Persists job records as one JSON list file plus sidecars: a .deleted.json set of removed ids, a
 * .pending folder of newly submitted jobs, a .progress folder of per-job incremental snapshots,
 * and a .bak copy. Every list read and write takes an in-process gate and then a named mutex,
 * refreshes the deleted-id set, and filters deleted ids out. Load combines the list with pending
 * jobs and newer progress snapshots. Save merges the caller's jobs with records other writers put
 * on disk, writes atomically, then removes the progress and pending files the list now covers. The
 * import methods copy or compress source media into a per-job work directory and probe, normalize,
 * repair and trim the reference video.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services.Mp4;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobStore
{
    /// <summary>
    /// Shared by list, pending and progress reads and writes: camelCase names, case-insensitive
    /// reading, nulls left out, enums as camelCase strings, and relaxed escaping so non-ASCII text
    /// is stored as is rather than as escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string _jobsFilePath;
    private readonly string _workRoot;
    /// <summary>
    /// The last list read from or written to disk; MergeWithDisk reuses it while _diskStamp (write
    /// time and length) still matches the file.
    /// </summary>
    private List<JobRecord>? _diskRecords;
    private (long Ticks, long Length) _diskStamp;
    private readonly Action<string>? _log;
    private readonly HashSet<string> _deleted = new(StringComparer.OrdinalIgnoreCase);
    (long Ticks, long Length)? _deletedStamp;
    /// <summary>
    /// Set by the first LoadCore, so stale temp files are swept at most once per instance.
    /// </summary>
    private bool _tempCleanupDone;
    /// <summary>
    /// A missing file yields (0, 0), so the file appearing or disappearing also counts as a change.
    /// </summary>
    private (long Ticks, long Length) DiskStamp() { var info = new FileInfo(_jobsFilePath); return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : (0, 0); }

    public JobStore(string jobsFilePath, string workRoot, Action<string>? log = null)
    {
        _jobsFilePath = jobsFilePath;
        _workRoot = workRoot;
        _log = log;
    }

    /// <summary>
    /// Refreshes first so ids deleted by other processes are kept when the file is rewritten, then
    /// writes the union. The in-memory set and stamp change only after the write succeeds, and
    /// storing the stamp keeps the next refresh from re-reading this write.
    /// </summary>
    public void MarkDeleted(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return;
        lock (SettingsStore.GetFileWriteGate(_jobsFilePath))
        using (LockHistoryFile())
        {
            RefreshDeleted();
            var deleted = _deleted.Append(jobId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            SettingsStore.WriteAtomic(_jobsFilePath + ".deleted.json", stream => JsonSerializer.Serialize(stream, deleted));
            _deleted.Add(jobId);
            _deletedStamp = DeletedStamp();
        }
    }

    /// <summary>
    /// Deletes the job's work directory recursively; failures are only logged, so the call does not
    /// throw.
    /// </summary>
    public void DiscardWorkDirectory(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return;
        try
        {
            var dir = GetWorkDirectory(jobId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception exception)
        {
            _log?.Invoke("清理未提交任务的工作目录失败：" + exception.Message);
        }
    }

    private bool IsDeleted(string jobId) => _deleted.Contains(jobId);

    public string WorkRoot => _workRoot;

    public string FilePath => _jobsFilePath;

    public string GetWorkDirectory(string jobId) => Path.Combine(_workRoot, jobId);

    public List<JobRecord> Load()
    {
        // Lock order is the in-process gate first, then the cross-process mutex; Save, MarkDeleted
        // and SaveNewJob take them in the same order.
        lock (SettingsStore.GetFileWriteGate(_jobsFilePath))
        using (LockHistoryFile())
        {
            RefreshDeleted();
            return LoadCore();
        }
    }

    /// <summary>
    /// The caller must hold both locks. With no list file, only pending jobs and progress snapshots
    /// are returned. Each record's paths go through JobPathRelocation.Resolve against its default
    /// work directory; a failure there keeps the record unchanged.
    /// </summary>
    private List<JobRecord> LoadCore()
    {
        CleanupStaleTempFiles();
        if (!File.Exists(_jobsFilePath)) return AddProgress(PendingNewJobs());
        try
        {
            using var stream = File.OpenRead(_jobsFilePath);
            var records = (JsonSerializer.Deserialize<List<JobRecord>>(stream, JsonOptions) ?? new List<JobRecord>())
                .Where(j => !IsDeleted(j.Id)).ToList();
            for (var i = 0; i < records.Count; i++)
            {
                try { records[i] = JobPathRelocation.Resolve(records[i], GetWorkDirectory(records[i].Id), JsonOptions); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    _log?.Invoke($"任务 {records[i].Id} 路径迁移检查未完成，保留原记录：{exception.Message}");
                }
            }
            // Progress is applied after pending, so a snapshot newer than a pending job still
            // replaces it.
            return AddProgress(AddPending(records));
        }
        catch (Exception)
        {
            // Any failure reading the list falls back to .bak. A backup with at least one
            // surviving record is used; otherwise the result is built from pending jobs and
            // progress snapshots alone.
            var backup = _jobsFilePath + ".bak";
            if (File.Exists(backup))
            {
                try
                {
                    using var stream = File.OpenRead(backup);
                    var fromBackup = (JsonSerializer.Deserialize<List<JobRecord>>(stream, JsonOptions) ?? new List<JobRecord>())
                        .Where(j => !IsDeleted(j.Id)).ToList();
                    if (fromBackup.Count > 0)
                    {
                        _log?.Invoke($"任务列表损坏，已从备份恢复 {fromBackup.Count} 条。");
                        return AddProgress(AddPending(fromBackup));
                    }
                }
                catch (Exception) { /* 备份也坏，走下面的兜底 */ }
            }
            try { File.Copy(_jobsFilePath, backup, true); } catch { }
            return AddProgress(PendingNewJobs());
        }
    }

    /// <summary>
    /// The caller's jobs win over disk records with the same id, while disk-only records from other
    /// writers are kept. After the atomic write, the cache and stamp are set to the merged list so
    /// the next merge skips re-reading this write.
    /// </summary>
    public void Save(IEnumerable<JobRecord> jobs)
    {
        lock (SettingsStore.GetFileWriteGate(_jobsFilePath))
        using (LockHistoryFile())
        {
            RefreshDeleted();
            var mine = jobs.Where(j => !IsDeleted(j.Id)).ToList();
            var merged = MergeWithDisk(mine);
            // 已成功的任务释放提示词：原始 prompt 只服务审计追溯，复制 prompt 仍保留在 PromptPath 文件中
            var pruned = 0;
            foreach (var job in merged)
            {
                // Only succeeded jobs with a shoot pack are pruned. A shot keeps its prompt unless
                // both Prompt and PromptPath are set and the file is confirmed to exist; a failed
                // existence check also keeps it.
                if (job.Status != JobStatus.Succeeded || job.ClientShoot is not { } pack) continue;
                foreach (var shot in pack.Shots)
                {
                    if (string.IsNullOrWhiteSpace(shot.Prompt) || string.IsNullOrWhiteSpace(shot.PromptPath)) continue;
                    try { if (!File.Exists(shot.PromptPath)) continue; }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
                    shot.Prompt = "";
                    pruned++;
                }
            }
            if (pruned > 0) _log?.Invoke($"任务列表压缩：已成功任务清空 {pruned} 条提示词（prompt 文件保留）。");
            // Revisions are captured per progress key before writing, so CleanupProgress deletes
            // only snapshots not newer than what this list stores; snapshots written meanwhile
            // have higher revisions and survive.
            var progressRevisions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var job in merged) progressRevisions[ProgressKey(job.Id)] = job.ProgressRevision;
            // 备份必须直接复制已落盘的旧文件，不能再 Serialize 一次：
            // 同一个 static 选项序列化会穿插读线程的 resolve 序列化，_bak 就会被写成半份 JSON。
            if (File.Exists(_jobsFilePath))
            {
                try { File.Copy(_jobsFilePath, _jobsFilePath + ".bak", true); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _log?.Invoke($"任务列表备份写入失败：{exception.Message}");
                }
            }
            // Runs after the .bak copy, so .bak holds the list as it was before this save.
            SettingsStore.WriteAtomic(_jobsFilePath, stream => JsonSerializer.Serialize(stream, merged, JsonOptions));
            _diskRecords = merged;
            _diskStamp = DiskStamp();
            CleanupProgress(progressRevisions);
            // Pending files for jobs now in the list are removed because the list holds them; a
            // file that cannot be deleted is logged and left for a later save.
            if (Directory.Exists(PendingRoot)) foreach (var job in merged)
                try { File.Delete(PendingPath(job.Id)); } catch (DirectoryNotFoundException) { return; } catch (IOException exception) { _log?.Invoke("新任务记录稍后清理：" + exception.Message); }
        }
    }

    // 任务记录是 JSON 文件级共享状态。多线程会把别的实例刚保存的 UI 任务整份抹掉；
    // 只在文件变化后重读磁盘，并优先保留当前任务的较新状态。
    private List<JobRecord> MergeWithDisk(List<JobRecord> mine)
    {
        List<JobRecord> disk;
        try
        {
            var stamp = DiskStamp();
            // The caller must hold both locks. The file is re-read only when its stamp differs
            // from the last read or write; LoadCore also applies pending jobs and progress
            // snapshots.
            if (_diskRecords is null || stamp != _diskStamp) { _diskRecords = LoadCore(); _diskStamp = stamp; }
            // Pending jobs are layered on again, so a job submitted through SaveNewJob after the
            // cached read survives a save by an instance that never loaded it.
            disk = AddPending(_diskRecords);
        }
        catch (Exception)
        {
            throw;
        }
        // An empty disk list means nothing to merge, so the caller's jobs are
        // written as they are.
        if (disk.Count == 0) return mine;
        var mineIds = mine.Select(j => j.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var others = disk.Where(j => !mineIds.Contains(j.Id)).Where(j => !IsDeleted(j.Id)).ToList();
        if (others.Count == 0) return mine;
        // Example: mine holds A and disk holds A and B; the disk copy of A is dropped, B is
        // appended and the result is sorted by CreatedAt.
        return mine.Concat(others).OrderBy(j => j.CreatedAt).ToList();
    }

    public (string ImagePath, string VideoPath) ImportAssets(
        JobRecord job,
        string sourceImagePath,
        string sourceVideoPath,
        Action<string>? progress = null,
        double maxVideoSeconds = 0,
        string? appearanceImagePath = null,
        IReadOnlyList<string>? productImagePaths = null,
        VideoTimestampRepairMode timestampRepairMode = VideoTimestampRepairMode.Automatic,
        IReadOnlyList<JobSubject>? subjects = null)
    {
        // The core import is handed to ImportSources as a delegate, together with the flat source
        // image list (appearance, the model image plus job.ExtraImagePaths, products, subject
        // images) and the video path.
        return ReviewedVideoExecution.ImportSources(
            job,
            () => ImportAssetsCore(job, sourceImagePath, sourceVideoPath, progress, maxVideoSeconds, appearanceImagePath, productImagePaths, timestampRepairMode, subjects),
            ImportImageSources(appearanceImagePath, new[] { sourceImagePath }.Concat(job.ExtraImagePaths).ToArray(), productImagePaths, subjects),
            sourceVideoPath);
    }

    private (string ImagePath, string VideoPath) ImportAssetsCore(
        JobRecord job,
        string sourceImagePath,
        string sourceVideoPath,
        Action<string>? progress = null,
        double maxVideoSeconds = 0,
        string? appearanceImagePath = null,
        IReadOnlyList<string>? productImagePaths = null,
        VideoTimestampRepairMode timestampRepairMode = VideoTimestampRepairMode.Automatic,
        IReadOnlyList<JobSubject>? subjects = null)
    {
        // Fixed order: model image, appearance image or cleared, products, subjects, then the
        // reference video. Job paths are assigned only after the video step returns, and
        // ReferenceSeconds changes only when a positive duration comes back.
        var dir = GetWorkDirectory(job.Id);
        Directory.CreateDirectory(dir);
        progress?.Invoke("正在准备模特图…");
        var imagePath = ImportImage(sourceImagePath, Path.Combine(dir, "model-image"), _log);
        if (!string.IsNullOrWhiteSpace(appearanceImagePath))
        {
            progress?.Invoke("正在准备模特形象图…");
            var appearancePath = ImportImage(appearanceImagePath, Path.Combine(dir, "appearance-image"), _log);
            job.AppearanceImagePath = appearancePath;
        }
        else
        {
            job.AppearanceImagePath = null;
        }
        ImportProductImages(job, dir, productImagePaths, progress);
        ImportSubjects(job, dir, subjects, progress);
        progress?.Invoke("正在准备参考视频…");
        var videoPath = Path.Combine(dir, "reference-video" + Path.GetExtension(sourceVideoPath));
        var preparedSha256 = job.PreparedReferenceVideoSha256;
        // With a prepared SHA-256 the video goes through CopyFrozen; otherwise it takes a plain
        // copy that skips copying a file onto itself.
        if (preparedSha256 is { Length: > 0 }) ReferenceVideoPreparation.CopyFrozen(sourceVideoPath, videoPath, preparedSha256);
        else ImportOne(sourceVideoPath, videoPath);
        var effectiveReferenceSeconds = ImportReferenceVideo(job, videoPath, maxVideoSeconds, progress, _log, timestampRepairMode);
        job.WorkDirectory = dir;
        job.ImagePath = imagePath;
        job.VideoPath = videoPath;
        if (effectiveReferenceSeconds > 0) job.ReferenceSeconds = effectiveReferenceSeconds;
        return (imagePath, videoPath);
    }

    private static double ImportReferenceVideo(JobRecord job, string videoPath, double maxVideoSeconds, Action<string>? progress, Action<string>? log, VideoTimestampRepairMode timestampRepairMode)
    {
        // Returns the effective duration in seconds, or 0 when it is unknown or not evaluated. A
        // prepared hash only validates the copy, and contract version 1 skips probing, normalizing
        // and trimming entirely.
        var preparedSha256 = job.PreparedReferenceVideoSha256;
        if (preparedSha256 is { Length: > 0 })
        {
            ReferenceVideoPreparation.ValidateHash(videoPath, preparedSha256);
            return 0;
        }
        if (job.VideoExecutionContractVersion == 1)
        {
            return 0;
        }
        var probedDuration = 0.0;
        var reference = ProbeReference(videoPath);
        probedDuration = reference.DurationSeconds;
        // Dimensions are recorded only when both are positive; a status note is set when they are
        // unreadable and a limit applies.
        if (reference.Width > 0 && reference.Height > 0)
        {
            job.ReferenceWidth = reference.Width;
            job.ReferenceHeight = reference.Height;
        }
        else if (maxVideoSeconds > 0)
        {
            job.StatusDetail = "参考视频读不出时长与尺寸（文件可能损坏），将按原片处理";
        }
        return TrimReferenceIfNeeded(job, videoPath, maxVideoSeconds, progress, probedDuration, log, timestampRepairMode);
    }

    private static ReferenceMedia ProbeReference(string videoPath)
    {
        // 时长/尺寸探测失败（极少见：探测调用抛异常）不阻断导入，之后校验可能把它挡在外面
        try
        {
            // Any failure, including a missing file, yields default: zero duration, width and
            // height, which callers read as unknown.
            if (!File.Exists(videoPath)) return default;
            var info = MediaProbe.Probe(videoPath);
            return new(info.DurationSeconds, info.Width, info.Height);
        }
        catch (Exception) { return default; }
    }

    // 返回参考视频的有效时长（未能确定时返回 0）
    private static double TrimReferenceIfNeeded(JobRecord job, string videoPath, double maxVideoSeconds, Action<string>? progress, double probedDuration, Action<string>? log, VideoTimestampRepairMode timestampRepairMode)
    {
        if (!File.Exists(videoPath)) return 0;
        // Normalization runs unless KeepOriginal, and a positive reprobe replaces the earlier
        // duration and dimensions. Only the normalization failure with this error code is
        // swallowed; other exceptions from it leave the method.
        if (timestampRepairMode != VideoTimestampRepairMode.KeepOriginal)
        {
            try
            {
                ReferenceVideoNormalizer.NormalizeInPlaceAsync(videoPath, log, CancellationToken.None).GetAwaiter().GetResult();
                var normalized = ProbeReference(videoPath);
                if (normalized.DurationSeconds > 0) probedDuration = normalized.DurationSeconds;
                if (normalized.Width > 0) job.ReferenceWidth = normalized.Width;
                if (normalized.Height > 0) job.ReferenceHeight = normalized.Height;
            }
            // 规范化失败时没有产物，直接沿用原视频
            catch (VideoStudioException exception) when (exception.ErrorCode == "ReferenceVideoNormalizationFailed")
            {
                log?.Invoke("参考视频规范化失败，已跳过转码，直接提交原视频。" + exception.Message);
            }
        }
        // Without a known duration nothing is repaired or trimmed.
        if (probedDuration <= 0) return 0;
        try
        {
            // Repair re-encodes at most once per job, guarded by the applied flag; Automatic calls
            // RepairInPlaceAsync; KeepOriginal does neither.
            if (timestampRepairMode == VideoTimestampRepairMode.Repair)
            {
                if (!job.ReferenceVideoTimestampRepairApplied)
                {
                    VideoTimestampRepair.ReencodeInPlaceAsync(videoPath, log, CancellationToken.None).GetAwaiter().GetResult();
                    job.ReferenceVideoTimestampRepairApplied = true;
                }
            }
            else if (timestampRepairMode != VideoTimestampRepairMode.KeepOriginal)
            {
                // 自动修复只在判定为异常时就地重混复。
                VideoTimestampRepair.RepairInPlaceAsync(videoPath, log, CancellationToken.None).GetAwaiter().GetResult();
            }
            var duration = probedDuration;
            // The 1e-6 tolerance avoids trimming over rounding: with a 30 s limit, 30.0000005 s is
            // returned as is and 31.2 s is trimmed. A limit of 0 or less disables trimming.
            if (maxVideoSeconds <= 0 || duration <= maxVideoSeconds + 1e-6) return duration;
            progress?.Invoke($"参考视频 {duration:F1} 秒，超过上限，正在无损裁剪到 {maxVideoSeconds:0.#} 秒…");
            log?.Invoke($"参考视频 {duration:F1} 秒超过上限 {maxVideoSeconds:0.#} 秒，开始无损裁剪（不重新编码）。");
            // Trimming writes to a side file, so the original stays intact until the result is
            // probed and accepted.
            var trimmedPath = videoPath + ".trimmed.mp4";
            var result = Mp4AudioMuxer.TrimTo(videoPath, trimmedPath, maxVideoSeconds);
            var final = ProbeReference(trimmedPath);
            // 裁剪产物读不出时长时不能“硬信”上限：保留原文件并记录原因，之后校验按真实时长给出明确报错
            if (final.DurationSeconds <= 0 || final.DurationSeconds > maxVideoSeconds + 1e-6)
            {
                try { File.Delete(trimmedPath); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                job.StatusDetail = final.DurationSeconds > 0
                    ? $"参考视频自动裁剪后仍为 {final.DurationSeconds:F1} 秒（上限 {maxVideoSeconds:0.#} 秒），保留原片"
                    : "参考视频自动裁剪产出的文件读不出时长，保留原片";
                log?.Invoke("参考视频自动裁剪未生效：" + job.StatusDetail);
                return 0;
            }
            // The accepted trim replaces the reference video in place, and its probed duration
            // becomes the effective one.
            File.Move(trimmedPath, videoPath, true);
            job.StatusDetail = $"参考视频 {result.OriginalSeconds:F1} 秒超过上限，已自动裁到 {final.DurationSeconds:F1} 秒";
            log?.Invoke($"参考视频已自动裁剪：{result.OriginalSeconds:F1} 秒 → {final.DurationSeconds:F1} 秒"
                        + $"（上限 {maxVideoSeconds:0.#} 秒；无损、未重新编码；原文件已就地覆盖）。");
            return final.DurationSeconds;
        }
        catch (VideoStudioException) when (timestampRepairMode == VideoTimestampRepairMode.Repair) { throw; }
        // 裁剪是增值能力，任何失败都不能阻断导入：保留原文件，后续校验按真实时长给出明确报错
        catch (Exception exception)
        {
            // Reached for every failure except a VideoStudioException in Repair mode, which is
            // rethrown so a failed forced repair stops the import.
            job.StatusDetail = "参考视频自动裁剪失败，将按原片处理：" + exception.Message;
            log?.Invoke($"参考视频自动裁剪失败（按原片继续，后续校验会按真实时长报错）：{exception}");
            return 0;
        }
    }

    // 多图版：每张图落到 work/model-image-N
    public (IReadOnlyList<string> ImagePaths, string VideoPath) ImportAssets(
        JobRecord job,
        IReadOnlyList<string> sourceImagePaths,
        string sourceVideoPath,
        Action<string>? progress = null,
        double maxVideoSeconds = 0,
        string? appearanceImagePath = null,
        IReadOnlyList<string>? productImagePaths = null,
        VideoTimestampRepairMode timestampRepairMode = VideoTimestampRepairMode.Automatic,
        IReadOnlyList<JobSubject>? subjects = null)
    {
        // Same wrapping as the single-image overload; here the flat source list is the appearance
        // image, the given model images, products and subject images.
        return ReviewedVideoExecution.ImportSources(
            job,
            () => ImportAssetsCore(job, sourceImagePaths, sourceVideoPath, progress, maxVideoSeconds, appearanceImagePath, productImagePaths, timestampRepairMode, subjects),
            ImportImageSources(appearanceImagePath, sourceImagePaths, productImagePaths, subjects),
            sourceVideoPath);
    }

    private (IReadOnlyList<string> ImagePaths, string VideoPath) ImportAssetsCore(
        JobRecord job,
        IReadOnlyList<string> sourceImagePaths,
        string sourceVideoPath,
        Action<string>? progress = null,
        double maxVideoSeconds = 0,
        string? appearanceImagePath = null,
        IReadOnlyList<string>? productImagePaths = null,
        VideoTimestampRepairMode timestampRepairMode = VideoTimestampRepairMode.Automatic,
        IReadOnlyList<JobSubject>? subjects = null)
    {
        var dir = GetWorkDirectory(job.Id);
        Directory.CreateDirectory(dir);
        var imagePaths = new List<string>();
        // Sources become model-image-1, model-image-2 and so on. The first path becomes ImagePath
        // and the rest ExtraImagePaths, so empty input sets ImagePath to null.
        for (var i = 0; i < sourceImagePaths.Count; i++)
        {
            progress?.Invoke($"正在准备第 {i + 1} 张模特图…");
            var localized = ImportImage(sourceImagePaths[i], Path.Combine(dir, $"model-image-{i + 1}"), _log);
            imagePaths.Add(localized);
        }
        if (!string.IsNullOrWhiteSpace(appearanceImagePath))
        {
            progress?.Invoke("正在准备模特形象图…");
            var appearancePath = ImportImage(appearanceImagePath, Path.Combine(dir, "appearance-image"), _log);
            job.AppearanceImagePath = appearancePath;
        }
        else
        {
            job.AppearanceImagePath = null;
        }
        ImportProductImages(job, dir, productImagePaths, progress);
        ImportSubjects(job, dir, subjects, progress);
        progress?.Invoke("正在准备参考视频…");
        var videoPath = Path.Combine(dir, "reference-video" + Path.GetExtension(sourceVideoPath));
        var preparedSha256 = job.PreparedReferenceVideoSha256;
        if (preparedSha256 is { Length: > 0 }) ReferenceVideoPreparation.CopyFrozen(sourceVideoPath, videoPath, preparedSha256);
        else ImportOne(sourceVideoPath, videoPath);
        var effectiveReferenceSeconds = ImportReferenceVideo(job, videoPath, maxVideoSeconds, progress, _log, timestampRepairMode);
        job.WorkDirectory = dir;
        job.ImagePath = imagePaths.Count > 0 ? imagePaths[0] : null;
        job.ExtraImagePaths = imagePaths.Skip(1).ToList();
        job.VideoPath = videoPath;
        if (effectiveReferenceSeconds > 0) job.ReferenceSeconds = effectiveReferenceSeconds;
        return (imagePaths, videoPath);
    }

    // 两处导入共用：产品图落盘进 job.ProductImagePaths，避免任务复制后指向旧任务目录
    private static void ImportProductImages(JobRecord job, string dir, IReadOnlyList<string>? productImagePaths, Action<string>? progress)
    {
        // The list is always reset, so a null input clears products carried over from another job.
        // Blank entries are skipped, and numbering follows the count already imported: inputs a,
        // blank, b give product-image-1 and product-image-2.
        job.ProductImagePaths = new List<string>();
        if (productImagePaths is null) return;
        foreach (var source in productImagePaths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            progress?.Invoke($"正在准备第 {job.ProductImagePaths.Count + 1} 张产品图…");
            var localized = ImportImage(source, Path.Combine(dir, $"product-image-{job.ProductImagePaths.Count + 1}"), progress);
            job.ProductImagePaths.Add(localized);
        }
    }

    /// <summary>
    /// A null list leaves job.Subjects untouched; otherwise it is rebuilt. subjectIndex counts
    /// every input subject, including ones dropped for having no non-blank image, so the second
    /// subject always uses subject-2 names.
    /// </summary>
    private static void ImportSubjects(JobRecord job, string dir, IReadOnlyList<JobSubject>? subjects, Action<string>? progress)
    {
        if (subjects is null) return;
        job.Subjects = [];
        var subjectIndex = 0;
        foreach (var source in subjects)
        {
            subjectIndex++;
            var imported = new JobSubject
            {
                Id = source.Id,
                Kind = JobSubjectKinds.Normalize(source.Kind),
                Label = source.Label,
                Description = source.Description,
                SegmentIndexes = [.. source.SegmentIndexes]
            };
            foreach (var path in source.ImagePaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                progress?.Invoke($"正在准备「{imported.DisplayLabel}」第 {imported.ImagePaths.Count + 1} 张参考图…");
                var localized = ImportImage(path, Path.Combine(dir, $"subject-{subjectIndex}-image-{imported.ImagePaths.Count + 1}"), progress);
                imported.ImagePaths.Add(localized);
            }
            if (imported.ImagePaths.Count > 0) job.Subjects.Add(imported);
        }
    }

    /// <summary>
    /// Order: the non-blank appearance image, model images, products, then every subject image path
    /// as given, blanks included.
    /// </summary>
    private static IReadOnlyList<string> ImportImageSources(string? appearance, IReadOnlyList<string> images, IReadOnlyList<string>? products, IReadOnlyList<JobSubject>? subjects = null)
        => [.. (string.IsNullOrWhiteSpace(appearance) ? Enumerable.Empty<string>() : new[] { appearance }).Concat(images).Concat(products ?? []).Concat(subjects?.SelectMany(subject => subject.ImagePaths) ?? [])];

    /// <summary>大图压缩进任务目录</summary>
    private static string ImportImage(string source, string targetBasePath, Action<string>? log = null)
        => ImageCompressor.CompressIfNeeded(source, targetBasePath, log, 60000000L, 4096).Path;

    /// <summary>
    /// 每个任务目录里是确定的文件名（reference-video 等），同一目录复制自身必须跳过，
    /// 否则 File.Copy 会报「IO 错误 0x80070050: 文件已存在」
    /// </summary>
    private static void ImportOne(string source, string target)
    {
        // Full paths are compared case-insensitively, and equal paths return without copying.
        // IOException and UnauthorizedAccessException become VideoStudioException with the codes
        // AssetImportFailed and AssetImportDenied.
        var full = Path.GetFullPath(source);
        var destination = Path.GetFullPath(target);
        if (string.Equals(full, destination, StringComparison.OrdinalIgnoreCase)) return;
        try { File.Copy(full, destination, true); }
        catch (IOException error)
        {
            throw new VideoStudioException($"无法把素材复制进任务目录。\n源文件：{full}\n目标：{destination}\n原因：{error.Message}", "AssetImportFailed", error);
        }
        catch (UnauthorizedAccessException error)
        {
            throw new VideoStudioException($"没有权限读取或写入素材文件。\n源文件：{full}\n目标：{destination}\n原因：{error.Message}", "AssetImportDenied", error);
        }
    }

    public string GetOutputPath(JobRecord job)
    {
        // Uses the job's recorded work directory when set, and creates it. The title 'Spring Look'
        // gives 'Spring Look-yyyyMMdd-HHmmss.mp4' in local time, so two calls in the same second
        // return the same path.
        var dir = job.WorkDirectory ?? GetWorkDirectory(job.Id);
        Directory.CreateDirectory(dir);
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var safeName = SanitizeFileName(string.IsNullOrWhiteSpace(job.Title) ? "job" : job.Title);
        return Path.Combine(dir, $"{safeName}-{timestamp}.mp4");
    }

    /// <summary>把标题换成合法文件名：去非法字符、截长度；为空时回退 "job"</summary>
    public static string SanitizeFileName(string name)
    {
        // Each invalid file name character becomes '_', then whitespace and trailing dots are
        // trimmed and the result is cut to 60 characters. Example: 'a/b.' becomes 'a_b', and '...'
        // becomes empty and falls back to 'job'.
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name) sb.Append(invalid.Contains(ch) ? '_' : ch);
        var safe = sb.ToString().Trim().TrimEnd('.');
        if (safe.Length > 60) safe = safe[..60];
        return string.IsNullOrEmpty(safe) ? "job" : safe;
    }

    private (long Ticks, long Length) DeletedStamp()
    {
        var info = new FileInfo(_jobsFilePath + ".deleted.json");
        return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : (0, 0);
    }

    private void RefreshDeleted()
    {
        // The set only grows: a changed file is read and unioned in. An empty or missing file only
        // updates the stamp. Unreadable JSON throws before the stamp is stored, so the next call
        // reads the file again.
        var stamp = DeletedStamp();
        if (_deletedStamp == stamp) return;
        // 文件变化时补读新增（只增不减）
        if (stamp.Length > 0)
        {
            using var stream = File.OpenRead(_jobsFilePath + ".deleted.json");
            var ids = JsonSerializer.Deserialize<string[]>(stream) ?? throw new InvalidDataException("任务删除记录无法读取。");
            _deleted.UnionWith(ids);
        }
        _deletedStamp = stamp;
    }

    private IDisposable LockHistoryFile()
    {
        var identity = Path.GetFullPath(_jobsFilePath);
        // The name comes from the list file's full path, upper-cased on Windows where paths ignore
        // case, so instances using the same list file contend for one named mutex.
        if (OperatingSystem.IsWindows()) identity = identity.ToUpperInvariant();
        var name = "AIVIDEO-History-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        var mutex = new Mutex(false, name);
        try
        {
            // Waits up to 10 seconds, then throws IOException. AbandonedMutexException means the
            // previous holder exited without releasing; this thread then owns the mutex, so the
            // wait counts as success.
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException("任务记录正在由另一个客户端保存，请稍后重试。"); }
            catch (AbandonedMutexException) { }
            return new HistoryLease(mutex);
        }
        catch { mutex.Dispose(); throw; }
    }

    private readonly record struct ReferenceMedia(double DurationSeconds, int Width, int Height);

    private sealed class HistoryLease(Mutex mutex) : IDisposable
    {
        /// <summary>
        /// ReleaseMutex must run on the acquiring thread; callers dispose the lease inside the same
        /// synchronous lock block.
        /// </summary>
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }

    private string ProgressDirectory => _jobsFilePath + ".progress";

    /// <summary>
    /// Ids made only of ASCII letters, digits, '-' and '_' are used as they are; any other id
    /// becomes its hex SHA-256. Either way the key contains no '.', which TryParseProgressFile
    /// relies on. Example: 'job_7' stays, 'job 7' is hashed.
    /// </summary>
    private static string ProgressKey(string jobId)
    {
        // 保留现有安全 ID 原样，保证升级后仍指向既有目录；其它路径字符哈希，避免分隔符/保留名逃逸
        return jobId.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')
            ? jobId
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(jobId)));
    }

    /// <summary>
    /// The revision is zero-padded to 19 digits: job 'a1' at revision 42 gives
    /// a1.0000000000000000042.json.
    /// </summary>
    private string ProgressPath(string jobId, long revision)
        => Path.Combine(ProgressDirectory, ProgressKey(jobId) + "." + revision.ToString("D19") + ".json");

    public void SaveProgress(JobRecord job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (string.IsNullOrWhiteSpace(job.Id)) return;
        // 进度日志不参与任务列表的锁与整份重写；每次状态变化只落一条增量记录，写入失败只记日志。
        try
        {
            lock (SettingsStore.GetFileWriteGate(ProgressDirectory))
            {
                Directory.CreateDirectory(ProgressDirectory);
                var previousRevision = job.ProgressRevision;
                // max(previous + 1, UTC ticks) always rises even if the clock moves back; the
                // previous value is restored if the write fails.
                job.ProgressRevision = Math.Max(previousRevision + 1, DateTime.UtcNow.Ticks);
                var revision = job.ProgressRevision;
                try
                {
                    SettingsStore.WriteAtomic(ProgressPath(job.Id, revision), stream => JsonSerializer.Serialize(stream, job, JsonOptions));
                }
                catch
                {
                    job.ProgressRevision = previousRevision;
                    throw;
                }
                var key = ProgressKey(job.Id);
                // After a successful write, older snapshots of the same key are deleted; the
                // parsed key is compared again rather than relying on the wildcard alone.
                foreach (var path in Directory.EnumerateFiles(ProgressDirectory, key + ".*.json"))
                {
                    if (TryParseProgressFile(path, out var candidateKey, out var candidateRevision)
                        && string.Equals(candidateKey, key, StringComparison.OrdinalIgnoreCase)
                        && candidateRevision < revision)
                    {
                        try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            _log?.Invoke("任务 " + job.Id + " 进度日志写入失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Removes progress files the saved list now covers: those whose revision is not newer than the
    /// revision the list holds for that job. Newer ones (written during the save) stay.
    /// </summary>
    private void CleanupProgress(IReadOnlyDictionary<string, long> savedRevisions)
    {
        // Removes only snapshots whose key is in the saved list and whose revision is at most the
        // saved one; unparsable names and unknown keys are left.
        if (!Directory.Exists(ProgressDirectory)) return;
        try
        {
            lock (SettingsStore.GetFileWriteGate(ProgressDirectory))
            {
                foreach (var path in Directory.EnumerateFiles(ProgressDirectory, "*.json"))
                {
                    if (!TryParseProgressFile(path, out var key, out var revision)
                        || !savedRevisions.TryGetValue(key, out var saved) || revision > saved) continue;
                    try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("任务进度日志清理未完成：" + exception.Message);
        }
    }

    private List<JobRecord> AddProgress(List<JobRecord> records)
    {
        if (!Directory.Exists(ProgressDirectory)) return records;
        // The highest revision per key wins. Example: a record at revision 100 with snapshots 90
        // and 120 is replaced by the 120 snapshot. The Id check guards hashed keys.
        var latest = new Dictionary<string, (long Revision, string Path)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var path in Directory.EnumerateFiles(ProgressDirectory, "*.json"))
            {
                if (!TryParseProgressFile(path, out var key, out var revision)) continue;
                if (!latest.TryGetValue(key, out var current) || revision > current.Revision) latest[key] = (revision, path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("任务进度日志目录读取失败：" + exception.Message);
            return records;
        }

        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i];
            if (!latest.TryGetValue(ProgressKey(record.Id), out var progress) || progress.Revision <= record.ProgressRevision) continue;
            try
            {
                using var stream = File.OpenRead(progress.Path);
                var progressRecord = JsonSerializer.Deserialize<JobRecord>(stream, JsonOptions);
                if (progressRecord is null || !string.Equals(progressRecord.Id, record.Id, StringComparison.OrdinalIgnoreCase)) continue;
                // The revision is taken from the file name, not the JSON, so it matches what
                // SaveProgress and CleanupProgress compare.
                progressRecord.ProgressRevision = progress.Revision;
                try { progressRecord = JobPathRelocation.Resolve(progressRecord, GetWorkDirectory(progressRecord.Id), JsonOptions); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    _log?.Invoke($"任务 {progressRecord.Id} 进度日志路径迁移检查未完成，保留原记录：{exception.Message}");
                }
                records[i] = progressRecord;
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                _log?.Invoke($"任务 {record.Id} 进度日志无法读取，按全量记录继续：{exception.Message}");
            }
        }

        // Keys are recomputed from the possibly replaced records to find snapshots with no list
        // entry; those become new records unless their id is deleted.
        var loaded = records.Select(record => ProgressKey(record.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, progress) in latest)
        {
            if (loaded.Contains(key)) continue;
            try
            {
                using var stream = File.OpenRead(progress.Path);
                var record = JsonSerializer.Deserialize<JobRecord>(stream, JsonOptions);
                // 任何晚到或漏清理的增量都不能让已删除任务复活
                if (record is null || IsDeleted(record.Id)) continue;
                record.ProgressRevision = progress.Revision;
                try { record = JobPathRelocation.Resolve(record, GetWorkDirectory(record.Id), JsonOptions); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    _log?.Invoke($"任务 {record.Id} 进度日志路径迁移检查未完成，保留原记录：{exception.Message}");
                }
                records.Add(record);
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                _log?.Invoke("任务进度日志 " + progress.Path + " 无法读取：" + exception.Message);
            }
        }
        return records;
    }

    private void CleanupStaleTempFiles()
    {
        // 只做一次启动期清理、且只碰超过一天的孤儿文件，绝不误删正在被同账号另一实例写入的临时文件
        if (_tempCleanupDone) return;
        // The flag is set before the sweep, so a failed sweep is not retried.
        _tempCleanupDone = true;
        try
        {
            var directory = Path.GetDirectoryName(_jobsFilePath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return;
            var prefix = Path.GetFileName(_jobsFilePath) + ".";
            // Targets '<list file name>.*.tmp' files beside the list that were last written more
            // than a day ago.
            var cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (var temp in Directory.EnumerateFiles(directory, prefix + "*.tmp"))
            {
                try { if (File.GetLastWriteTimeUtc(temp) < cutoff) File.Delete(temp); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("任务列表临时文件清理失败：" + exception.Message);
        }
    }

    private static bool TryParseProgressFile(string path, out string key, out long revision)
    {
        key = "";
        revision = 0;
        // Splits at the last dot of the name without '.json': 'a1.0000000000000000042' gives key
        // 'a1' and revision 42. A name with no dot, a leading dot or a trailing dot fails.
        var fileName = Path.GetFileNameWithoutExtension(path);
        var separator = fileName.LastIndexOf('.');
        if (separator <= 0 || separator == fileName.Length - 1) return false;
        key = fileName[..separator];
        return long.TryParse(fileName[(separator + 1)..], out revision);
    }

    private string PendingRoot => _jobsFilePath + ".pending";
    /// <summary>
    /// Hashing the upper-cased id maps ids that differ only in letter case to one file and keeps id
    /// characters out of the path.
    /// </summary>
    private string PendingPath(string id) => Path.Combine(PendingRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id.ToUpperInvariant()))) + ".json");

    public void SaveNewJob(JobRecord job)
    {
        // Refuses deleted ids. The job stays in the pending folder until a Save lists it, and Load
        // and MergeWithDisk include it meanwhile.
        lock (SettingsStore.GetFileWriteGate(_jobsFilePath)) using (LockHistoryFile())
        {
            RefreshDeleted();
            if (IsDeleted(job.Id)) throw new InvalidOperationException("该任务已删除，不能再次提交。");
            SettingsStore.WriteAtomic(PendingPath(job.Id), stream => JsonSerializer.Serialize(stream, job, JsonOptions));
        }
    }

    private List<JobRecord> PendingNewJobs()
    {
        var records = new List<JobRecord>();
        if (!Directory.Exists(PendingRoot)) return records;
        // Deleted ids are filtered out; an unreadable pending file throws rather than being
        // skipped, so one bad file fails the whole read.
        foreach (var path in Directory.EnumerateFiles(PendingRoot, "*.json"))
        {
            using var stream = File.OpenRead(path);
            var record = JsonSerializer.Deserialize<JobRecord>(stream, JsonOptions) ?? throw new InvalidDataException("新任务记录无法读取。");
            if (!IsDeleted(record.Id)) records.Add(record);
        }
        return records;
    }

    private List<JobRecord> AddPending(List<JobRecord> saved)
    {
        var pending = PendingNewJobs();
        var ids = pending.Select(j => j.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Pending records come first and replace saved records with the same id, compared
        // case-insensitively.
        return pending.Concat(saved.Where(j => !ids.Contains(j.Id))).ToList();
    }
}
