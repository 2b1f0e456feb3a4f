/*
 * Builds id-only output paths for styling videos and fills them from downloaded bytes or from a
 * hash-checked cached file. Both writers take the same per-path semaphore, so a write and a copy
 * to one output never overlap. Each writes a temporary sibling file and moves it over the target,
 * so the target is replaced only by a complete file.
 */
using System.Collections.Concurrent;

namespace AIVideoStudio.Core.Services;

/// <summary>本地视频只使用编号路径；禁止把用户名、商品名等账号文本写入文件系统。</summary>
public static class GarmentVideoOutput
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> OutputGates =
        new(StringComparer.OrdinalIgnoreCase);

    public static string FilePath(string outputDirectory, string garment, string asset)
    {
        // Guid.Parse throws on any non-Guid text, and re-formatting gives one hyphenated spelling,
        // so different spellings of one id share a file.
        return Path.Combine(Path.GetFullPath(outputDirectory), "搭配视频",
            Guid.Parse(garment).ToString(), Guid.Parse(asset).ToString() + ".mp4");
    }

    /// <summary>同一输出路径串行写入，避免并发写入互相覆盖。</summary>
    public static async Task WriteAsync(
        string output, byte[] bytes, CancellationToken ct = default)
    {
        // The key is the full path, case-insensitive, so relative and differently cased forms of
        // one output share a gate.
        var gate = OutputGates.GetOrAdd(Path.GetFullPath(output), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            await WriteCoreAsync(output, bytes, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task WriteCoreAsync(string output, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var temporary = output + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct);
            // Cancellation after writing stops before the move; the finally then deletes the
            // temporary file and leaves the old output unchanged.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>共享缓存命中时复制到当前编号路径；校验失败返回 false。</summary>
    public static async Task<bool> CopyVerifiedAsync(
        string cache, string output, string sha256, CancellationToken ct = default)
    {
        var gate = OutputGates.GetOrAdd(Path.GetFullPath(output), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            return await CopyVerifiedCoreAsync(cache, output, sha256, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task<bool> CopyVerifiedCoreAsync(
        string cache, string output, string sha256, CancellationToken ct)
    {
        // A missing cache file or a hash mismatch returns false without touching the output.
        if (!File.Exists(cache)) return false;
        await using var input = File.OpenRead(cache);
        // Hex case is ignored, so a lowercase expected hash still matches.
        if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, ct))
            .Equals(sha256, StringComparison.OrdinalIgnoreCase)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var temporary = output + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            // The hash pass read the stream to its end, and rewinding it lets the copy use the
            // same open file that was verified.
            input.Position = 0;
            await using (var file = File.Create(temporary))
            {
                await input.CopyToAsync(file, ct);
            }
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
            return true;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
