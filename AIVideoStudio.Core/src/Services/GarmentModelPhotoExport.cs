/*
 * Builds a ZIP archive of model-photo assets. Select filters and deduplicates the JSON records,
 * and WriteAsync resolves each selected record to a local file through the caller's original
 * callback, then copies that file uncompressed into an entry named by position and sanitized
 * record id. The archive is first written to a uniquely named partial file beside the target. It
 * is moved to zipPath only after every entry is written and closed, so a failed or cancelled
 * export leaves nothing at zipPath.
 */
using System.IO.Compression;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// All-商品 model photo archive contract. Service
/// returns only readable records whose `kind` is exactly `ASSET`, `deleted`
/// is absent/`False`/`false`/`0`, and payload `asset_type` is `MODEL_PHOTO`;
/// every other ingredient, style reference, file, record and path remains
/// outside the archive and outside downloaded bytes.
public static class GarmentModelPhotoExport
{
    /// <summary>
    /// ToString returns raw JSON text, so booleans come back as "True" or "False". A row that is
    /// not an object makes TryGetProperty throw.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.TryGetProperty(field, out var value) ? value.ToString() : "";
    public static JsonElement[] Select(IEnumerable<JsonElement> records) =>
        records.Where(row => Text(row, "kind") == "ASSET" &&
            Text(row, "record_id").Length > 0 &&
            Text(row, "deleted") is "" or "false" or "False" or "0" &&
            row.TryGetProperty("payload", out var payload) &&
            Text(payload, "asset_type") == "MODEL_PHOTO")
        .DistinctBy(row => Text(row, "record_id"), StringComparer.Ordinal)
        .Select(row => row.Clone()).ToArray();
    /// <summary>
    /// Control characters and characters reserved in file names become underscores, surrounding
    /// whitespace and trailing dots are removed, and the result is cut to 80 characters. Example: "
    /// a/b. " becomes "a_b". An empty result uses the fallback name.
    /// </summary>
    public static string SafeName(string value) =>
        string.Concat(value.Select(c => char.IsControl(c) ||
                "<>:\"/\\|?*".Contains(c) ? '_' : c)).Trim().TrimEnd('.') is
        { Length: > 0 } safe ? safe[..Math.Min(safe.Length, 80)] : "商品";
    public static async Task<int> WriteAsync(
        string zipPath, IEnumerable<JsonElement> records,
        Func<JsonElement, CancellationToken, Task<string>> original,
        CancellationToken ct = default)
    {
        var assets = Select(records);
        // Nothing is created on disk when no record qualifies.
        if (assets.Length == 0)
            throw new InvalidOperationException("没有可下载的未删除模特图。");
        // A fresh GUID per call keeps concurrent exports to the same target from sharing a partial
        // file.
        var temporary = zipPath + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // CreateNew fails rather than overwrite. The archive disposes first and writes its
            // directory, then the stream closes, and both happen before the Move.
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 81920, true))
            using (var archive = new ZipArchive(
                output, ZipArchiveMode.Create, true))
            {
                for (var i = 0; i < assets.Length; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = await original(assets[i], ct);
                    var extension = Text(assets[i].GetProperty("payload"),
                        "content_type") switch
                    {
                        "image/jpeg" => ".jpg", "image/png" => ".png",
                        "image/webp" => ".webp", "image/gif" => ".gif",
                        _ => ".img"
                    };
                    // The 1-based four-digit index keeps entry names distinct even when sanitized
                    // record ids collide. Example: the third record with id "ab/c" and content
                    // type image/png gets index 0003, name part "ab_c" and extension ".png".
                    var entry = archive.CreateEntry(
                        $"模特图_{i + 1:D4}_{SafeName(Text(assets[i], "record_id"))}{extension}",
                        CompressionLevel.NoCompression);
                    await using var source = new FileStream(path, FileMode.Open,
                        FileAccess.Read, FileShare.Read, 81920, true);
                    await using var destination = entry.Open();
                    await source.CopyToAsync(destination, ct);
                }
            }
            // A cancel arriving after the last entry still prevents the move, and finally then
            // deletes the partial file.
            ct.ThrowIfCancellationRequested();
            // File.Move without overwrite throws if zipPath already exists, and finally then
            // removes the partial file.
            File.Move(temporary, zipPath);
            return assets.Length;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
