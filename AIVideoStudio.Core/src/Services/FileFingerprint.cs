/*
 * Computes a file's SHA-256 as uppercase hex and keeps it in a process-wide cache keyed by full
 * path, ignoring case. An entry is reused only while the file's length and last-write time still
 * match, and Invalidate drops one entry on demand.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 批量服务会把同一张图/视频重复上传到多个账号、模型或平台。这里把 SHA-256 结果按
/// 路径、大小和最后写入时间缓存起来，既避免几十个后台任务重复读取大素材，也不会在文件
/// 被覆盖后继续返回旧指纹。
/// </summary>
public static class FileFingerprint
{
    private readonly record struct Entry(long Length, long LastWriteUtcTicks, string Hash);

    private const int MaxEntries = 4096;
    private static readonly ConcurrentDictionary<string, Entry> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static string Sha256(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("找不到要校验的文件。", path);

        var fullPath = info.FullName;
        var length = info.Length;
        var ticks = info.LastWriteTimeUtc.Ticks;
        // A hit needs both size and timestamp to match, so an overwritten file is hashed again.
        if (Cache.TryGetValue(fullPath, out var cached) && cached.Length == length && cached.LastWriteUtcTicks == ticks)
            return cached.Hash;

        using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));

        // Metadata is read again after hashing; if the file changed during the read, the hash is
        // still returned but not cached.
        var after = new FileInfo(path);
        if (after.Exists && after.Length == length && after.LastWriteTimeUtc.Ticks == ticks)
        {
            // Once 4096 entries exist, the whole cache is emptied rather than evicting a single
            // entry.
            if (Cache.Count >= MaxEntries) Cache.Clear();
            Cache[fullPath] = new Entry(length, ticks, hash);
        }
        return hash;
    }

    public static void Invalidate(string path)
    {
        try { Cache.TryRemove(Path.GetFullPath(path), out _); }
        catch { /* 路径异常不影响缓存本身 */ }
    }
}
