/*
 * Keeps one JSON record for each pending styling batch confirmation, plus a marker under
 * "versions" for batches accepted on workflow version 2. Save writes a record once and afterwards
 * only accepts an identical one. Load returns every pending record. Acknowledge removes a record
 * after storing its version marker, and RememberWorkflowVersion refuses to go back from 2. All
 * writes go to a unique temp file, are flushed to disk, then renamed into place.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

public sealed class StylingBatchJournal
{
    /// <summary>
    /// Static, so every instance shares one lock. Monitor locks are reentrant, which lets the
    /// locked methods call each other.
    /// </summary>
    private static readonly object Sync = new();

    private string _directory;

    public StylingBatchJournal(string directory)
    {
        _directory = directory;
    }

    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the UTF-8 id, so any id string gives a
    /// fixed-length name without path characters.
    /// </summary>
    private string FileName(string id)
    {
        var fingerprint = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)));
        return Path.Combine(_directory, $"{fingerprint}.json");
    }

    /// <summary>
    /// The marker sits in a subfolder with the same hashed name, so Load's top-level "*.json" scan
    /// never returns it.
    /// </summary>
    private string VersionFileName(string id) =>
        Path.Combine(_directory, "versions", Path.GetFileName(FileName(id)));

    /// <summary>
    /// Returns 0 when no marker exists and 2 for a matching marker, and throws for any other marker
    /// contents.
    /// </summary>
    public int KnownWorkflowVersion(string id)
    {
        lock (Sync)
        {
            var path = VersionFileName(id);
            if (!File.Exists(path)) return 0;
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            if (StylingBatchReview.Text(root, "batch_id") != id ||
                StylingBatchReview.Number(root, "workflow_version") != 2)
                throw new InvalidOperationException("原批次版本回执不完整，请保留记录联系管理员。");
            return 2;
        }
    }

    public void RememberWorkflowVersion(string id, int version)
    {
        lock (Sync)
        {
            var known = KnownWorkflowVersion(id);
            // Only versions 1 and 2 are accepted, and once 2 is known a request for 1 throws.
            if (version is not (1 or 2) || (known == 2 && version != 2))
                throw new InvalidOperationException("原批次流程版本不能降级，请继续查询原请求。");
            // Only a new version 2 is written, so version 1 or an existing marker leaves the disk
            // unchanged.
            if (version != 2 || known == 2) return;
            if (string.IsNullOrWhiteSpace(id))
                throw new InvalidOperationException("原批次编号不完整。");
            var path = VersionFileName(id);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var next = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(
                        stream,
                        new { batch_id = id, workflow_version = 2 });
                    stream.Flush(true);
                }
                // Moving the finished temp file means readers never see a half-written marker.
                File.Move(next, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(next)) File.Delete(next);
            }
        }
    }

    private static JsonObject Stored(StylingBatchConfirmation confirmation)
    {
        var stored = JsonSerializer.SerializeToNode(confirmation)!.AsObject();
        if (confirmation.Quote is not null)
            stored["_client_quote"] = JsonSerializer.SerializeToNode(confirmation.Quote);
        return stored;
    }

    private static StylingBatchConfirmation Restore(string json)
    {
        var node = JsonNode.Parse(json)!.AsObject();
        return (JsonSerializer.Deserialize<StylingBatchConfirmation>(node)
            ?? throw new InvalidOperationException("批次恢复记录不完整，请保留记录联系管理员。"))
            with
        {
            // The quote is restored only from "_client_quote", replacing whatever the plain
            // deserialization put in Quote.
            Quote = node["_client_quote"] is null
                ? null
                : JsonSerializer.Deserialize<StylingBatchQuote>(node["_client_quote"]!)
        };
    }

    public void Save(StylingBatchConfirmation confirmation)
    {
        StylingBatchReview.Validate(confirmation);
        lock (Sync)
        {
            Directory.CreateDirectory(_directory);
            var path = FileName(confirmation.BatchId);
            var serialized = Stored(confirmation);
            var semanticBytes = serialized.ToJsonString();
            if (File.Exists(path))
            {
                // The stored file is round-tripped through Restore and Stored, so the comparison
                // uses the same form as the new record and not the file's raw bytes.
                if (Stored(Restore(File.ReadAllText(path))).ToJsonString() != semanticBytes)
                    throw new InvalidOperationException("原批次提交结果尚未确认，不能更换其配方、选择或请求编号。");
                return;
            }
            var next = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(next, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, serialized);
                    // Without this fsync a power loss can publish the rename but lose data.
                    stream.Flush(true);
                }
                // No overwrite, because an existing record was handled above.
                File.Move(next, path);
            }
            finally { if (File.Exists(next)) File.Delete(next); }
        }
    }

    public StylingBatchConfirmation[] Load()
    {
        lock (Sync)
        {
            if (!Directory.Exists(_directory))
                return Array.Empty<StylingBatchConfirmation>();
            return Directory.EnumerateFiles(_directory, "*.json")
                .Select(file =>
                {
                    var confirmation = Restore(File.ReadAllText(file));
                    StylingBatchReview.Validate(confirmation);
                    return confirmation;
                })
                .ToArray();
        }
    }

    public void Acknowledge(string id, int workflowVersion = 0)
    {
        lock (Sync)
        {
            var path = FileName(id);
            if (File.Exists(path))
            {
                // An existing record's effective version wins. A nonzero caller version must match
                // it, and 0 means "take the record's".
                var existing = Restore(File.ReadAllText(path)).Request()
                    .EffectiveWorkflowVersion;
                if (workflowVersion != 0 && workflowVersion != existing)
                    throw new InvalidOperationException("原批次受理版本与待确认请求不同，请保留原记录。");
                workflowVersion = existing;
            }
            // The marker is written before the record is deleted, so a crash between the two steps
            // leaves the record and the marker, never neither.
            if (workflowVersion != 0) RememberWorkflowVersion(id, workflowVersion);
            try { File.Delete(path); }
            catch (DirectoryNotFoundException) { }
        }
    }
}
