/*
 * Returns a local path for a garment preview image and downloads it only when the cache has
 * nothing for that garment, asset and source revision. A semaphore per directory and key
 * serialises callers, so a second caller for the same preview finds the first one's file. New
 * bytes go to a temporary file whose path GarmentReferenceCache.SaveAsync turns into the result.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace AIVideoStudio.Core.Services;

/// <summary>预览图缓存；缓存键包含来源版本，避免旧文件被误认为同一资产。</summary>
public static class GarmentThumbnailCache
{
    /// <summary>
    /// Keyed by full path, case-insensitively, so relative and differently cased spellings of one
    /// directory share a gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    public static async Task<string?> GetAsync(
        string directory,
        string garment,
        string asset,
        string sourceRevision,
        Func<CancellationToken, Task<byte[]>> download,
        CancellationToken ct = default)
    {
        // A changed sourceRevision gives a new key, so an older cached file is not returned for
        // the newer source.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(garment + "\n" + asset + "\n" + sourceRevision)));
        var gate = Gates.GetOrAdd(Path.Combine(Path.GetFullPath(directory), key), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cache = new GarmentReferenceCache(directory);
            var existing = await cache.FindAsync(key, ct).ConfigureAwait(false);
            if (existing is not null) return existing;
            var bytes = await download(ct).ConfigureAwait(false);
            // Empty downloads and those over 512 KiB (524,288 bytes) throw before anything is
            // written.
            if (bytes.Length is 0 or > 512 * 1024)
            {
                throw new InvalidOperationException("预览图片大小无效，请刷新后重试。");
            }
            Directory.CreateDirectory(directory);
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
                return await cache.SaveAsync(key, temporary, ct).ConfigureAwait(false);
            }
            finally
            {
                // Deletes the temporary file if it still exists after saving, failure or
                // cancellation.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
