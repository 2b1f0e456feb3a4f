using System.IO;
using System.Security.Cryptography;
using System.Text;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Client-shoot idempotency: one person photo + same content/settings must not re-bill.
/// Submit-time exact-input duplicates reuse the prior job instead of issuing another generation.
/// </summary>
public static class ClientShootIdempotency
{
    /// <summary>
    /// Stable key for the client-shoot inputs that decide the output: person reference bytes,
    /// batch count, ratio, line/style selection and an optional prompt signature.
    /// </summary>
    public static string? For(IReadOnlyList<string> referencePaths, int count, string? aspect, string? line,
        string? promptSignature = null)
    {
        if (referencePaths == null || referencePaths.Count == 0) return null;
        var parts = new StringBuilder();
        foreach (string path in referencePaths)
        {
            // A missing path still contributes its name, so two requests that reference different
            // missing files produce different keys.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                parts.Append("missing:").Append(path).Append(';');
                continue;
            }
            try
            {
                string hash;
                using (var stream = File.OpenRead(path))
                    hash = Convert.ToHexString(SHA256.HashData(stream));
                parts.Append(hash).Append(';');
            }
            catch
            {
                // If the file cannot be read, length and write time stand in for its content hash.
                // The key then changes whenever the file is touched.
                var info = new FileInfo(path);
                parts.Append("len:").Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks).Append(';');
            }
        }
        // Field labels and separators keep adjacent values from running together. For example,
        // count 1 with aspect "2:3" cannot collide with count 12 with aspect ":3".
        parts.Append("count:").Append(count)
             .Append("|aspect:").Append(aspect ?? "")
             .Append("|line:").Append(line ?? "")
             .Append("|prompts:").Append(promptSignature ?? "");
        byte[] bytes = Encoding.UTF8.GetBytes(parts.ToString());
        // Only the first 32 hex characters (128 bits) of the SHA-256 are kept as the key.
        return Convert.ToHexString(SHA256.HashData(bytes))[..32];
    }

    /// <summary>Most recent prior job within the window with the same settings and idempotency key.</summary>
    public static JobRecord? FindExisting(IEnumerable<JobRecord> jobs, JobRecord candidate, TimeSpan? window = null)
    {
        if (string.IsNullOrWhiteSpace(candidate.IdempotencyKey)) return null;
        TimeSpan retention = window ?? TimeSpan.FromDays(7);
        // Newest first, so the most recent matching job is the one returned.
        foreach (JobRecord prior in jobs.OrderByDescending(static record => record.CreatedAt))
        {
            if (prior.Id == candidate.Id) continue;
            ClientShootJobSpec? spec = prior.ClientShoot;
            if (spec is null || spec.Shots is null || spec.Shots.Count == 0) continue;
            // Age is measured from now, not from the candidate's CreatedAt. The default window is
            // 7 days.
            if (DateTimeOffset.Now - prior.CreatedAt > retention) continue;
            if (prior.ImageGenerationCount != candidate.ImageGenerationCount) continue;
            if (!string.Equals(prior.PhotoLineSet, candidate.PhotoLineSet, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(prior.AspectRatioOverride, candidate.AspectRatioOverride, StringComparison.OrdinalIgnoreCase)) continue;
            // A prior job without a stored key gets one computed from its first shot's references,
            // with no prompt signature. It can therefore match only a candidate whose key was also
            // built without a signature.
            string? key = prior.IdempotencyKey
                ?? ClientShootIdempotency.For(spec.Shots[0].ReferencePaths, prior.ImageGenerationCount,
                    prior.AspectRatioOverride, prior.PhotoLineSet);
            if (string.Equals(key, candidate.IdempotencyKey, StringComparison.OrdinalIgnoreCase))
                return prior;
        }
        return null;
    }
}
