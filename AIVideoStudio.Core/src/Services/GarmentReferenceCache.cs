/*
 * Keeps one confirmed reference image per 64-hex-digit source hash. SaveAsync copies the file
 * under a unique name and writes a per-hash JSON manifest holding its SHA-256. FindAsync returns
 * that path only if the manifest and the file's current hash both match.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>Single-file confirmed-reference cache keyed by source-image hash.</summary>
public sealed class GarmentReferenceCache(string directory)
{
    private static string Key(string hash)
    {
        // Lowercasing lets upper- and lowercase spellings of one hash share a manifest.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid source hash.");
        return hash.ToLowerInvariant();
    }
    public async Task<string?> FindAsync(string sourceHash, CancellationToken ct = default)
    {
        var manifest = Path.Combine(directory, Key(sourceHash) + ".json");
        if (!File.Exists(manifest)) return null;
        try
        {
            var entry = JsonSerializer.Deserialize<Entry>(await File.ReadAllTextAsync(manifest, ct));
            // Rejects manifests for another hash, and File values with directory parts that would
            // point outside the cache directory.
            if (entry is null || !entry.SourceHash.Equals(sourceHash, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(entry.File) != entry.File) return null;
            var file = Path.Combine(directory, entry.File);
            if (!File.Exists(file)) return null;
            await using var stream = File.OpenRead(file);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
            // A copy altered after saving hashes differently and counts as a miss. IO and JSON
            // errors likewise yield null.
            return hash.Equals(entry.ReferenceHash, StringComparison.OrdinalIgnoreCase) ? file : null;
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
    }

    public async Task<string> SaveAsync(string sourceHash, string confirmedFile, CancellationToken ct = default)
    {
        var key = Key(sourceHash);
        Directory.CreateDirectory(directory);
        var bytes = await File.ReadAllBytesAsync(confirmedFile, ct);
        var name = key + "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(confirmedFile);
        var file = Path.Combine(directory, name);
        await File.WriteAllBytesAsync(file, bytes, ct);
        var entry = new Entry(sourceHash, name, Convert.ToHexString(SHA256.HashData(bytes)));
        var manifest = Path.Combine(directory, key + ".json");
        // The manifest is replaced only after its new content is fully written. The finally
        // removes the temporary file if writing fails or is cancelled.
        var temporary = manifest + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(entry), ct);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, manifest, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return file;
    }
    private sealed record Entry(string SourceHash, string File, string ReferenceHash);
}
