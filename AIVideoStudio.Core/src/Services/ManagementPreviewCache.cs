/*
 * Caches downloaded cloud preview files on disk, one folder per SHA-256 digest of the server,
 * token and asset fields. Inside a process, a striped semaphore serializes work per folder; across
 * holders, a `.lease` file opened with read or exclusive sharing is the lock. GetAsync reuses a
 * verified `content.*` file under a shared lease, or downloads into a pending subfolder under an
 * exclusive lease and publishes the file and `complete.json`. It then hands back a read-shared
 * lease. Cleanup, throttled to once an hour per root, deletes folders whose `complete.json` time
 * is older than Retention and whose lease can be taken exclusively.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Disposable disk cache for privileged cloud management opens. The owner token
/// scopes every artifact digest, so one token's downloads are never shared with
/// another token. Completed artifacts expire after seven days and are removed by
/// background cleanup.
/// </summary>
public sealed class ManagementPreviewCache
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    /// <summary>
    /// 64 semaphores shared by every instance in the process; a folder maps to one slot by hash, so
    /// unrelated folders may wait on each other.
    /// </summary>
    private static readonly SemaphoreSlim[] Gates = Enumerable.Range(0, 64)
        .Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// Last cleanup start per cache root, static so separate instances over the same root share the
    /// hourly throttle.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> Maintenance =
        new(StringComparer.OrdinalIgnoreCase);
    public string DirectoryPath { get; }
    private readonly Func<DateTime> _utcNow;

    public ManagementPreviewCache(string dataRoot, Func<DateTime>? utcNow = null)
    {
        DirectoryPath = Path.Combine(Path.GetFullPath(dataRoot), "cache", "management-preview");
        // Injectable clock used for retention stamps and cleanup cutoffs; lock retry deadlines use
        // the real clock instead.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<ManagementPreviewLease> GetAsync(string server, string token, CloudJobAsset asset,
        Func<string, CancellationToken, Task<string>> download, CancellationToken ct = default)
    {
        var owner = JsonSerializer.Serialize(new[] { server.TrimEnd('/'), token, asset.Id, asset.Url, asset.Kind, asset.Bytes.ToString(CultureInfo.InvariantCulture) });
        // Yields 64 uppercase hex characters, which is the exact shape CleanupExpiredAsync accepts
        // as a cache folder.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner)));
        var directory = Path.Combine(DirectoryPath, digest);
        var gate = Gate(directory);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureRoot();
            Directory.CreateDirectory(directory);
            RejectLink(directory);
            // Fast path: a read-shared lease lets many openers verify an existing file at once
            // while excluding cleanup and rebuilds, which need FileShare.None.
            using (var shared = await OpenLock(directory, FileShare.Read, ct).ConfigureAwait(false))
            {
                var existing = ReadCompleted(directory, asset.Bytes);
                if (existing is not null)
                {
                    // Refreshing the metadata time restarts the seven-day retention clock on every
                    // hit.
                    File.SetLastWriteTimeUtc(Path.Combine(directory, "complete.json"), _utcNow());
                    // The returned lease is opened while the first read lease is still held, so
                    // the folder is never left unlocked between check and hand-off.
                    return new ManagementPreviewLease(existing, await OpenLock(directory, FileShare.Read, ct).ConfigureAwait(false));
                }
            }

            // Waits, retrying up to 30 seconds, until every read lease is released before
            // rebuilding.
            using (var exclusive = await OpenLock(directory, FileShare.None, ct).ConfigureAwait(false))
            {
                // Re-checked because another holder may have completed the download while this one
                // waited for exclusive access.
                if (ReadCompleted(directory, asset.Bytes) is null)
                {
                    // Clears any stale or invalid content and metadata, but keeps the open
                    // `.lease` file.
                    DeleteContents(directory);
                    var partial = Path.Combine(directory, ".pending-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(partial);
                    try
                    {
                        // The callback receives the pending folder and must return the path of the
                        // file it wrote there.
                        var path = Path.GetFullPath(await download(partial, ct).ConfigureAwait(false));
                        ct.ThrowIfCancellationRequested();
                        // Only a file directly inside the pending folder is accepted; a nested or
                        // outside path is rejected.
                        if (!string.Equals(Path.GetDirectoryName(path), partial, StringComparison.OrdinalIgnoreCase)) throw new IOException("预览下载路径不属于缓存目录。");
                        RejectLink(path);
                        var length = new FileInfo(path).Length;
                        // A zero-length file always fails; the size is compared only when the
                        // asset reports a positive byte count.
                        if (length <= 0 || (asset.Bytes > 0 && length != asset.Bytes)) throw new IOException("预览素材下载不完整，请重试。");
                        var extension = Path.GetExtension(asset.FileName);
                        // Extension includes the dot and must be 2 to 10 characters of ASCII
                        // letters or digits, so "clip.MOV" becomes content.mov while a name
                        // without an extension falls back by kind.
                        if (extension.Length is < 2 or > 10 || extension[1..].Any(ch => !char.IsAsciiLetterOrDigit(ch))) extension = asset.Kind == "video" ? ".mp4" : ".png";
                        var name = "content" + extension.ToLowerInvariant();
                        File.Move(path, Path.Combine(directory, name), true);
                        var metadata = Path.Combine(directory, "complete.json");
                        // Metadata is written to a temporary file and then moved over, so readers
                        // see either no metadata or a complete record.
                        File.WriteAllText(metadata + ".tmp", JsonSerializer.Serialize(new Completed(name, length)));
                        File.Move(metadata + ".tmp", metadata, true);
                    }
                    finally { DeleteTree(partial); }
                }
                // Stamps the retention time even when this call found the work already done by
                // another holder.
                File.SetLastWriteTimeUtc(Path.Combine(directory, "complete.json"), _utcNow());
            }
            // Read again after the exclusive lease closes, so the returned path is checked against
            // the same length rules as the fast path.
            var completed = ReadCompleted(directory, asset.Bytes) ?? throw new IOException("预览缓存无法读取。");
            // Deliberately downgraded after success: sibling concurrent opens
            // share one artifact through read-share leases.
            return new ManagementPreviewLease(completed,
                await OpenLock(directory, FileShare.Read, ct).ConfigureAwait(false));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Compare-and-swap loop: only the caller that adds or advances the timestamp starts a run, so
    /// concurrent callers within an hour start at most one.
    /// </summary>
    public void ScheduleCleanup()
    {
        var now = _utcNow();
        while (true)
        {
            if (Maintenance.TryGetValue(DirectoryPath, out var due))
            {
                if (now - due < TimeSpan.FromHours(1)) return;
                if (Maintenance.TryUpdate(DirectoryPath, now, due)) break;
                continue;
            }
            if (Maintenance.TryAdd(DirectoryPath, now)) break;
        }
        // Fire-and-forget; IO and access errors are swallowed, anything else faults the unobserved
        // task.
        _ = Task.Run(async () =>
        { try { await CleanupExpiredAsync().ConfigureAwait(false); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } });
    }

    public async Task CleanupExpiredAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(DirectoryPath)) return;
        EnsureRoot();
        var cutoff = _utcNow() - Retention;
        foreach (var directory in Directory.EnumerateDirectories(DirectoryPath))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            // Skips anything not shaped like a digest folder, such as stray files or hand-made
            // folders.
            if (name.Length != 64 || !name.All(char.IsAsciiHexDigit)) continue;
            var gate = Gate(directory);
            // Zero timeout: a folder busy in this process is skipped rather than awaited.
            if (!await gate.WaitAsync(0, ct).ConfigureAwait(false)) continue;
            try
            {
                RejectLink(directory);
                var metadata = Path.Combine(directory, "complete.json");
                if (File.Exists(metadata)) RejectLink(metadata);
                // Folders without metadata, such as abandoned downloads, age by the folder's own
                // write time.
                var touched = File.Exists(metadata) ? File.GetLastWriteTimeUtc(metadata)
                    : Directory.GetLastWriteTimeUtc(directory);
                if (touched >= cutoff) continue;
                var lease = Path.Combine(directory, ".lease");
                if (File.Exists(lease)) RejectLink(lease);
                // Fails with IOException while any lease is open, which the catch turns into a
                // skip, so in-use previews survive.
                using var exclusive = new FileStream(lease, FileMode.OpenOrCreate,
                    FileAccess.Read, FileShare.None);
                DeleteContents(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            finally { gate.Release(); }
        }
    }

    private sealed record Completed(string FileName, long Length);
    private void EnsureRoot()
    {
        // Checks both the cache parent and the preview root for reparse points, so the cache
        // cannot be redirected elsewhere.
        var parent = Path.GetDirectoryName(DirectoryPath)!;
        Directory.CreateDirectory(parent);
        RejectLink(parent);
        Directory.CreateDirectory(DirectoryPath);
        RejectLink(DirectoryPath);
    }
    // The lease remains authoritative if two directories ever share a slot.
    private static SemaphoreSlim Gate(string directory) =>
        Gates[(int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(directory) % (uint)Gates.Length)];
    private static async Task<FileStream> OpenLock(string directory, FileShare share, CancellationToken ct)
    {
        var path = Path.Combine(directory, ".lease");
        // After 30 seconds the IOException filter no longer matches and the sharing failure
        // propagates to the caller.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(path)) RejectLink(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, share); }
            catch (IOException) when (DateTime.UtcNow < deadline) { await Task.Delay(100, ct).ConfigureAwait(false); }
        }
    }
    /// <summary>
    /// Returns the content path only if the metadata names a bare `content.*` file whose size
    /// matches the record and, when positive, the expected size; otherwise null triggers a rebuild.
    /// </summary>
    private static string? ReadCompleted(string directory, long expectedBytes)
    {
        var metadata = Path.Combine(directory, "complete.json");
        if (!File.Exists(metadata)) return null;
        try
        {
            RejectLink(metadata);
            var completed = JsonSerializer.Deserialize<Completed>(File.ReadAllText(metadata));
            if (completed is null || completed.Length <= 0 || string.IsNullOrWhiteSpace(completed.FileName) ||
                completed.FileName != Path.GetFileName(completed.FileName) || !completed.FileName.StartsWith("content.", StringComparison.Ordinal)) return null;
            var path = Path.Combine(directory, completed.FileName);
            if (!File.Exists(path)) return null;
            RejectLink(path);
            return new FileInfo(path).Length == completed.Length &&
                (expectedBytes <= 0 || completed.Length == expectedBytes) ? path : null;
        }
        // Ignore concurrent/partial metadata writes and re-download.
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }
    /// <summary>
    /// Throws on any symbolic link or junction, so cache operations never follow one out of the
    /// folder.
    /// </summary>
    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("预览缓存不能使用链接文件或子目录。");
    }
    private static void DeleteContents(string directory)
    {
        RejectLink(directory);
        foreach (var child in Directory.EnumerateFileSystemEntries(directory))
        {
            // The lock file is kept because it may be open by the current holder.
            if (Path.GetFileName(child) == ".lease") continue;
            RejectLink(child);
            if (Directory.Exists(child)) DeleteTree(child); else File.Delete(child);
        }
    }
    /// <summary>
    /// Recursion goes through DeleteContents, so each level is link-checked before anything is
    /// removed.
    /// </summary>
    private static void DeleteTree(string directory)
    {
        if (!Directory.Exists(directory)) return;
        DeleteContents(directory); Directory.Delete(directory);
    }
}

/// <summary>Keeps a cached file locked against cleanup while it is open; the lock is read-shared so other readers can still open it.</summary>
public sealed class ManagementPreviewLease(string path, FileStream lease) : IDisposable
{
    public string Path { get; } = path;
    public void Dispose() => lease.Dispose();
}
