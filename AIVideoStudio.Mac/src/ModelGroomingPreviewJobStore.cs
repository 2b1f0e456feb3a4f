/*
 * Saves grooming preview jobs as one JSON dictionary keyed by JobId in a file under the app root
 * directory. Each read and write takes the same static lock. Writes load the whole file, change
 * one entry and save it back through a temporary file. Queries filter by the current owner and
 * return clones, so the saved state changes only through Create and Update. A job moves from
 * Create through MarkSubmitted to Complete or Fail, and the billing wrapper also writes states
 * through Update.
 */
using System.Text.Json;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public static class ModelGroomingPreviewJobStore
{
    /// <summary>
    /// The lock covers the whole load, change and save, so two writers in this process cannot each
    /// load the same file and have the later save drop the earlier change.
    /// </summary>
    private static readonly object Gate = new();
    private static string Root => Path.Combine(AppPaths.RootDirectory, "model-cache", "model-grooming-previews");
    private static string StateFile => Path.Combine(Root, "jobs.json");

    public static ModelGroomingPreviewJob Create(string modelId, string modelName, string? assetId, string? styleId, string? styleName,
        string prompt, string identityPath, string boardPath, string description, string outputPath, string modelScope = "PRIVATE")
    {
        if (string.IsNullOrWhiteSpace(modelId)) throw new ArgumentException("缺少模特 ID。", nameof(modelId));
        // An empty owner means nobody is signed in. The owner is stored on the job because the
        // pending queries match on it.
        var owner = ModelGroomingContext.CurrentOwner;
        if (owner.Length == 0) throw new InvalidOperationException("请先登录，再创建妆发任务。");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var job = new ModelGroomingPreviewJob
        {
            JobId = "model-grooming-preview-" + Guid.NewGuid().ToString("N") + "-shot1",
            ModelId = modelId, OwnerKey = owner, ModelScope = modelScope, ModelName = modelName ?? "", AssetId = assetId, StyleId = styleId,
            StyleName = styleName ?? "", Prompt = prompt, IdentityPath = identityPath, BoardPath = boardPath,
            Description = description ?? "", OutputPath = outputPath, State = "pending", CreatedAt = now, UpdatedAt = now
        };
        lock (Gate)
        {
            var all = LoadForWrite();
            all[job.JobId] = job;
            SaveAll(all);
        }
        // The caller gets a clone, so changes it makes do not reach the stored job unless it calls
        // Update.
        return job.Clone();
    }

    public static ModelGroomingPreviewJob? FindPending(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return null;
        var owner = ModelGroomingContext.CurrentOwner;
        if (owner.Length == 0) return null;
        // Load swallows read errors, so an unreadable file gives null here rather than an
        // exception. Jobs with an empty OwnerKey never match. The newest CreatedAt wins when a
        // model has several unfinished jobs.
        lock (Gate) return Load().Values
            .Where(job => job.ModelId == modelId && !job.IsFinished && !string.IsNullOrEmpty(job.OwnerKey) && job.OwnerKey == owner)
            .OrderByDescending(job => job.CreatedAt)
            .FirstOrDefault()?.Clone();
    }

    public static IReadOnlyList<ModelGroomingPreviewJob> ListPending()
    {
        var owner = ModelGroomingContext.CurrentOwner;
        if (owner.Length == 0) return Array.Empty<ModelGroomingPreviewJob>();
        lock (Gate) return Load().Values
            .Where(job => !job.IsFinished && !string.IsNullOrEmpty(job.OwnerKey) && job.OwnerKey == owner)
            .OrderByDescending(job => job.CreatedAt)
            .Select(job => job.Clone()).ToArray();
    }

    public static ModelGroomingPreviewJob? Get(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return null;
        // Unlike the pending queries, this lookup does not check the owner.
        lock (Gate) return Load().TryGetValue(jobId, out var job) ? job.Clone() : null;
    }

    /// <summary>
    /// An unknown id does nothing. An unreadable file makes LoadForWrite throw out of this method
    /// and leaves the file unchanged. The callback runs while the lock is held. UpdatedAt is
    /// stamped after the callback, so any value the callback gives it is overwritten.
    /// </summary>
    public static void Update(string jobId, Action<ModelGroomingPreviewJob> update)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return;
        lock (Gate)
        {
            var all = LoadForWrite();
            if (!all.TryGetValue(jobId, out var job)) return;
            update(job);
            job.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            SaveAll(all);
        }
    }

    public static void MarkSubmitted(string jobId, string? taskId, long usageId)
    {
        Update(jobId, job =>
        {
            if (usageId > 0) job.UsageId = usageId;
            if (!string.IsNullOrWhiteSpace(taskId)) job.TaskId = taskId.Trim();
            // Only pending becomes submitted. A job that is already reserved, for example, keeps
            // that state but still records the task id and usage id.
            if (job.State is "pending" or "submitted") job.State = "submitted";
            job.Error = null;
        });
    }
    public static void Complete(string jobId, string resultPath) =>
        Update(jobId, job => { job.ResultPath = resultPath; job.State = "done"; job.Error = null; });

    public static void Fail(string jobId, string error) =>
        Update(jobId, job => { job.State = "failed"; job.Error = error; });

    private static Dictionary<string, ModelGroomingPreviewJob> Load()
    {
        // A missing, empty or unreadable file gives an empty set. Writers use LoadForWrite, so a
        // save never replaces a file that could not be read.
        try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<Dictionary<string, ModelGroomingPreviewJob>>(File.ReadAllText(StateFile)) ?? new(StringComparer.Ordinal) : new(StringComparer.Ordinal); }
        catch { return new(StringComparer.Ordinal); }
    }

    private static Dictionary<string, ModelGroomingPreviewJob> LoadForWrite()
    {
        // A missing or empty file gives an empty set; a file that cannot be read or parsed throws,
        // so its stored jobs are not overwritten.
        if (!File.Exists(StateFile)) return new(StringComparer.Ordinal);
        var text = File.ReadAllText(StateFile);
        if (string.IsNullOrWhiteSpace(text)) return new(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string, ModelGroomingPreviewJob>>(text) ?? new(StringComparer.Ordinal);
    }

    private static void SaveAll(Dictionary<string, ModelGroomingPreviewJob> all)
    {
        Directory.CreateDirectory(Root);
        // The new content is written to a separate file and then moved over the old one with
        // overwrite, so a reader never parses a half-written jobs file.
        var tmp = StateFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, StateFile, true);
    }
}
