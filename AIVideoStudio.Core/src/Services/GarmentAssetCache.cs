/*
 * Gets a file whose SHA-256 must match the given hash. A file already on disk with that hash is
 * returned as it is. Otherwise the file is downloaded, checked and written. A per-path semaphore,
 * keyed by the case-insensitive full path, makes concurrent callers for the same file wait in
 * turn. A caller that waits behind another one then finds the verified file and does not download
 * it again.
 */
using System.Collections.Concurrent; using System.IO; using System.Security.Cryptography;
namespace AIVideoStudio.Core.Services;
public static class GarmentAssetCache
{
    /// <summary>
    /// Entries are added and never removed, so each distinct path keeps its semaphore for the
    /// lifetime of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    public static async Task<string> GetAsync(string path, string sha256,
        Func<CancellationToken, Task<byte[]>> download, CancellationToken ct = default)
    {
        var gate = Gates.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                if (Convert.ToHexString(await SHA256.HashDataAsync(stream, ct))
                        .Equals(sha256, StringComparison.OrdinalIgnoreCase)) return path;
            }
            var bytes = await download(ct);
            // A hash mismatch throws, and nothing is written. Any existing mismatched file stays
            // in place until a later download passes the check.
            if (!Convert.ToHexString(SHA256.HashData(bytes))
                    .Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("文件完整性校验失败，请刷新后重试。");
            await GarmentVideoOutput.WriteAsync(path, bytes, ct);
            return path;
        }
        finally { gate.Release(); }
    }
}
