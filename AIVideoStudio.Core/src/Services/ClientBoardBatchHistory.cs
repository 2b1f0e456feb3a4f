/*
 * Turns a preview JSON of garment-color rows into validated batch selections, and rebuilds batch
 * history from stored job records. Select checks that each chosen id matches exactly one preview
 * row marked GENERATE, with a garment id and distinct source ids. Latest keeps one job per batch
 * and selection, and Snapshots groups those jobs by batch into JSON summaries whose per-job states
 * come from State. MatchesColor compares a selection with a job's board by garment id and by
 * color.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Color comes from GroupStyleSelection.Color on the preview row, and Select only builds a
/// selection whose SourceIds are non-empty, non-blank and distinct under ordinal comparison.
/// </summary>
public sealed record ClientBoardBatchSelection(
    string SelectionId,
    string GarmentId,
    string Name,
    string Color,
    string[] SourceIds);

public static class ClientBoardBatchHistory
{
    /// <summary>
    /// Gives the value only when row is an object and the property is a JSON string; missing keys,
    /// numbers, nulls and non-object rows all give "", so callers test for empty rather than null.
    /// </summary>
    private static string Text(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    public static ClientBoardBatchSelection[] Select(JsonElement preview, IReadOnlyCollection<string> selected)
    {
        // Rejects an empty selection, any blank id, or duplicate ids under ordinal comparison, so
        // each id yields exactly one result entry.
        if (selected.Count == 0 || selected.Any(string.IsNullOrWhiteSpace) || selected.Distinct(StringComparer.Ordinal).Count() != selected.Count)
        {
            throw new InvalidOperationException("请选择不重复的商品颜色。");
        }
        if (!preview.TryGetProperty("items", out var itemsValue) || itemsValue.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("商品颜色预览不完整，请重新预览。");
        }
        // Built once because every selected id scans all rows.
        var items = itemsValue.EnumerateArray().ToArray();
        var chosen = new List<ClientBoardBatchSelection>();
        foreach (var id in selected)
        {
            // A row's id is its selection_id, falling back to garment_id when selection_id is
            // missing or empty; a row with only garment_id "g1" matches id "g1".
            var rows = items.Where(x => (Text(x, "selection_id") is { Length: > 0 } sel ? sel : Text(x, "garment_id")) == id).ToArray();
            // Zero or several matching rows, or a reason other than GENERATE, fails the whole call
            // rather than returning a partial list.
            if (rows.Length != 1 || Text(rows[0], "reason") != "GENERATE")
            {
                throw new InvalidOperationException("所选商品颜色已变化，请重新预览后确认。");
            }
            var row = rows[0];
            var garmentId = Text(row, "garment_id");
            // Non-string entries become "" so the blank check below rejects them.
            string[] sources = row.TryGetProperty("source_ids", out var sourcesValue) && sourcesValue.ValueKind == JsonValueKind.Array
                ? sourcesValue.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").ToArray()
                : [];
            if (garmentId.Length == 0 || sources.Length == 0 || sources.Any(string.IsNullOrWhiteSpace) || sources.Distinct(StringComparer.Ordinal).Count() != sources.Length)
            {
                throw new InvalidOperationException("所选颜色缺少有效的独立商品原图，请重新预览。");
            }
            // Output order follows the enumeration order of selected, not the preview order.
            chosen.Add(new(id, garmentId, Text(row, "name"), GroupStyleSelection.Color(row), sources));
        }
        return chosen.ToArray();
    }

    public static bool MatchesColor(ClientBoardBatchSelection selection, JobRecord job)
    {
        var board = job.ClientBoard;
        var color = board?.Batch?.Color;
        // A batch and an equal garment id are required; a blank color on either side still
        // matches, so only two present colors that differ after trimming, ignoring case, cause a
        // mismatch.
        return board?.Batch is not null && board.GarmentId == selection.GarmentId && (
            string.IsNullOrWhiteSpace(color) || string.IsNullOrWhiteSpace(selection.Color) ||
            string.Equals(color.Trim(), selection.Color.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static string State(JobRecord job)
    {
        var board = job.ClientBoard ?? throw new ArgumentException("Missing client board", nameof(job));
        // 已入库的产物是最强事实，旧任务迁移/恢复必须优先于内部 submitted 标记。
        if (job.Status == JobStatus.Succeeded && !string.IsNullOrWhiteSpace(board.AssetId)) return "SUCCEEDED";
        // Job status is checked before board image state, so a job that is generating reports
        // RUNNING even when its image state is Failed.
        if (job.Status is JobStatus.Draft or JobStatus.Preparing) return "READY";
        if (job.Status is JobStatus.GenerationPending or JobStatus.GenerationRunning or JobStatus.DownloadingResult) return "RUNNING";
        if (board.ImageState == ClientBoardImageState.Running) return "RUNNING";
        if (board.ImageState is ClientBoardImageState.Failed or ClientBoardImageState.Unverified) return "FAILED";
        // 保留一次明确的旧版未提交语义：未出现过成功提交标记则为失败；其余结果不可确认为未知。
        return board.ImageSubmissionStarted ? "UNKNOWN" : "FAILED";
    }

    /// <summary>
    /// Counts only jobs of a non-blank owner whose batch has Attempt &gt; 0 and non-blank batch and
    /// selection ids; endpoints compare ignoring trailing slashes. Per pair the highest attempt
    /// wins, then the newest CreatedAt, then the ordinally largest Id, so attempts 1 and 2 keep the
    /// attempt-2 job.
    /// </summary>
    public static JobRecord[] Latest(IEnumerable<JobRecord> records, string ownerKey, string? batchId = null, string? endpoint = null) =>
        string.IsNullOrWhiteSpace(ownerKey) ? [] :
        records.Where(job => job.CloudOwnerKey == ownerKey && job.ClientBoard?.Batch is { Attempt: > 0 } batch
            && !string.IsNullOrWhiteSpace(batch.BatchId) && !string.IsNullOrWhiteSpace(batch.SelectionId)
            && (batchId is null || batch.BatchId == batchId)
            && (endpoint is null || batch.Endpoint.TrimEnd('/') == endpoint.TrimEnd('/')))
            .GroupBy(job => (job.ClientBoard!.Batch!.BatchId, job.ClientBoard.Batch!.SelectionId))
            .Select(group => group.OrderByDescending(job => job.ClientBoard.Batch!.Attempt)
                .ThenByDescending(job => job.CreatedAt).ThenByDescending(job => job.Id, StringComparer.Ordinal).First())
            .ToArray();

    /// <summary>
    /// Batches come out newest first, ranked by the latest CreatedAt among their kept jobs.
    /// </summary>
    public static JsonElement[] Snapshots(IEnumerable<JobRecord> records, string ownerKey, string? endpoint = null) =>
        Latest(records, ownerKey, endpoint: endpoint)
            .GroupBy(job => job.ClientBoard!.Batch!.BatchId)
            .OrderByDescending(group => group.Max(job => job.CreatedAt))
            .Select(group =>
            {
                var jobs = group.OrderBy(job => job.CreatedAt).ThenBy(job => job.Id, StringComparer.Ordinal).ToArray();
                // Batch-level fields such as style, group and model are read from the earliest
                // job.
                var batch = jobs[0].ClientBoard!.Batch!;
                int Count(string state) => jobs.Count(job => State(job) == state);
                // retryable adds READY, RUNNING and UNKNOWN, leaving out FAILED and SUCCEEDED;
                // starting is always 0.
                return JsonSerializer.SerializeToElement(new
                {
                    id = "client-" + batch.BatchId,
                    builtIn = true,
                    batchId = batch.BatchId,
                    styleId = batch.SourceStyleId,
                    model = new { gender = jobs[0].ClientBoard!.ModelGender, model = new { name = jobs[0].ClientBoard!.ModelName, id = jobs[0].ClientBoard!.ModelId } },
                    groupId = batch.GroupId,
                    groupName = batch.GroupName,
                    count = jobs.Length,
                    succeeded = Count("SUCCEEDED"), failed = Count("FAILED"), unknown = Count("UNKNOWN"),
                    ready = Count("READY"), running = Count("RUNNING"),
                    retryable = Count("READY") + Count("RUNNING") + Count("UNKNOWN"), starting = 0,
                    selections = jobs.Select(job => new
                    {
                        selectionId = job.ClientBoard!.Batch!.SelectionId, jobId = job.Id,
                        garmentId = job.ClientBoard.GarmentId, name = job.ClientBoard.Batch!.ProductName, color = job.ClientBoard.Batch!.Color, sourceIds = job.ClientBoard.SourceIds,
                        state = State(job), error = job.ErrorMessage, modelId = job.ClientBoard.ModelId, modelName = job.ClientBoard.ModelName
                    })
                });
            }).ToArray();
}
