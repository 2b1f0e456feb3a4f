using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>A provider URL for an upload, keyed by what the URL depends on: the provider account and the
/// media's bytes. Both reference files survive across takes, recovery re-reads the composed request's own
/// reference list and so names the same files, and the provider keeps an upload 24 hours — so the second take
/// re-reads the file for the hash and skips the upload.</summary>
public static class ReferenceUploadCache
{
    /// <summary>
    /// The upload URL, the token and the file hash are all part of the key, so switching account or
    /// editing the file always misses the cache; the hash keeps the token out of the file name.
    /// </summary>
    public static string Key(string scope, AssetUploadConfig config, string fileHash) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{scope}\n{config.UploadUrl}\n{config.UploadToken}\n{fileHash}")));

    public static Entry Read(string directory, string key)
    {
        try
        {
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(Path.Combine(directory, key + ".json")));
            // Entries 24 hours old or older are treated as absent because the provider no longer
            // holds the upload by then.
            return entry is not null && entry.CreatedAt > DateTimeOffset.UtcNow.AddHours(-24) ? entry : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Write(string directory, string key, string url)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, key + ".json");
            // Writing to a unique temporary file and then moving it over the target means a reader
            // sees either the old entry or the new one, never a half-written file, even when two
            // writers run at once.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".new";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Entry(url, DateTimeOffset.UtcNow)));
            File.Move(temp, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be written is a cache that never hits: the upload already happened.
        }
    }

    public sealed record Entry(string Url, DateTimeOffset CreatedAt);
}
