/*
 * Keeps one JSON record per style, named by a shortened hash of the style id, pointing at a makeup
 * board image whose SHA-256 is rechecked on every read. Save renders a board locally and marks the
 * record pending upload. SyncAsync reconciles with the cloud library: it uploads a pending record,
 * drops the record when the cloud has none, or downloads and verifies the cloud board. One
 * process-wide lock guards all record files, and a semaphore per record path serialises syncs of
 * the same style. The record file's hash serves as a revision, so a sync that finds the record
 * changed since its snapshot returns the current record instead of overwriting it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

public sealed record StyleMakeupAsset(string StyleId, string PhotoId, string SourceSha256, string Path,
    string Sha256, string Description, string SourceCropPath, string BoardCropPath, bool PendingUpload);

public sealed class StyleMakeupStore
{
    /// <summary>
    /// Static, so every store instance in the process shares it. Monitor locks are re-entrant,
    /// which lets the sync code call Get and Remove while already holding it.
    /// </summary>
    static readonly object Gate = new();
    static readonly ConcurrentDictionary<string, SemaphoreSlim> SyncGates = new(StringComparer.Ordinal);
    readonly string root;
    public StyleMakeupStore(string directory) => root = Path.GetFullPath(directory);
    string State(string id) => Path.Combine(root, Key(id) + ".json");
    /// <summary>
    /// Keeps the first 24 uppercase hex characters, which is 96 bits of the hash.
    /// </summary>
    static string Key(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 24);
    /// <summary>
    /// Returns null when the record is missing or unreadable, its id does not match, or its board
    /// is outside the root, missing or altered. IO and JSON errors become null, and other
    /// exceptions propagate.
    /// </summary>
    public StyleMakeupAsset Get(string styleId)
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(State(styleId))) return null;
                var asset = JsonSerializer.Deserialize<StyleMakeupAsset>(File.ReadAllText(State(styleId)));
                // The id comparison rejects a different style whose id shares the same
                // 24-character key.
                return asset?.StyleId == styleId && Owned(asset.Path) && File.Exists(asset.Path)
                    && FileFingerprint.Sha256(asset.Path).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase) ? asset : null;
            }
            catch (IOException) { return null; }
            catch (JsonException) { return null; }
        }
    }
    bool Owned(string path)
    {
        var full = Path.GetFullPath(path);
        // The appended separator stops a sibling folder such as root + "x" from matching, and the
        // root itself never matches.
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
    /// <summary>
    /// Empty string means no record, so both creation and deletion count as a change.
    /// </summary>
    string Revision(string id) => File.Exists(State(id)) ? FileFingerprint.Sha256(State(id)) : "";
    /// <summary>
    /// Writes to a unique temp file and then moves it over the record, so readers never see
    /// half-written JSON. The finally block deletes the temp file only if the move did not happen.
    /// All shown callers hold Gate.
    /// </summary>
    void Write(StyleMakeupAsset asset)
    {
        Directory.CreateDirectory(root);
        var state = State(asset.StyleId);
        var temp = state + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(asset));
            File.Move(temp, state, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public StyleMakeupAsset Save(string styleId, string photoId, string sourceSha256, string cropPath, string tightCropPath, string description)
    {
        if (string.IsNullOrWhiteSpace(styleId) || string.IsNullOrWhiteSpace(photoId) || sourceSha256.Length != 64 || !sourceSha256.All(Uri.IsHexDigit))
            throw new ArgumentException("来源照片校验信息无效。");
        // Rejects any character in the U+3400–U+9FFF range.
        if (Regex.IsMatch(description, "[\\u3400-\\u9FFF]")) throw new ArgumentException("妆发描述必须使用英文。");
        lock (Gate)
        {
            Directory.CreateDirectory(root);
            // A fresh GUID per save means new files never overwrite a board that an older record
            // may still reference.
            var unique = Key(styleId) + "-" + Guid.NewGuid().ToString("N");
            var board = Path.Combine(root, "board-" + unique + ".png");
            // Rendering happens before any copy, so a null result leaves no crops and no record.
            if (StyleMakeupBoard.Render(tightCropPath, board, null, cropPath, description) == null) throw new InvalidOperationException("妆发色板生成失败。");
            var source = Path.Combine(root, "source-" + unique + Path.GetExtension(cropPath));
            var tight = Path.Combine(root, "tight-" + unique + Path.GetExtension(tightCropPath));
            File.Copy(cropPath, source);
            File.Copy(tightCropPath, tight);
            var value = new StyleMakeupAsset(styleId, photoId, sourceSha256, board, FileFingerprint.Sha256(board), description.Trim(), source, tight, true);
            Write(value);
            return value;
        }
    }
    public void Remove(string styleId)
    {
        // Only the JSON record is deleted; board and crop files stay on disk.
        lock (Gate) if (File.Exists(State(styleId))) File.Delete(State(styleId));
    }
    public async Task<StyleMakeupAsset> SyncAsync(CloudStyleLibraryClient client, StyleLibraryStyle style, CancellationToken token, Action check = null)
    {
        string revision;
        // The revision is captured before waiting. If another sync rewrites the record meanwhile,
        // this call returns that result instead of syncing again.
        lock (Gate) revision = Revision(style.StyleId);
        var serial = SyncGates.GetOrAdd(State(style.StyleId), _ => new SemaphoreSlim(1, 1));
        await serial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested(); check?.Invoke();
            lock (Gate) if (Revision(style.StyleId) != revision) return Get(style.StyleId);
            return await SyncUnderGateAsync(client, style, token, check).ConfigureAwait(false);
        }
        finally { serial.Release(); }
    }
    async Task<StyleMakeupAsset> SyncUnderGateAsync(CloudStyleLibraryClient client, StyleLibraryStyle style, CancellationToken token, Action check)
    {
        void Check() { token.ThrowIfCancellationRequested(); check?.Invoke(); }
        StyleMakeupAsset local;
        string revision;
        // Both reads share one lock, so the revision matches the snapshot it guards.
        lock (Gate) { local = Get(style.StyleId); revision = Revision(style.StyleId); }
        Check();
        if (local is { PendingUpload: true })
        {
            // The upload needs the same photo id with the same source hash in the cloud style.
            if (style.Photos.FirstOrDefault(x => x.PhotoId == local.PhotoId && x.Sha256.Equals(local.SourceSha256, StringComparison.OrdinalIgnoreCase)) == null)
                throw new InvalidOperationException("固定妆发的来源照片已变化，请重新选择来源。");
            await client.SaveGroomingAsync(style.StyleId, local.PhotoId, local.SourceSha256, local.Description, local.Path, token).ConfigureAwait(false);
            Check();
            lock (Gate)
            {
                // The flag is cleared only if nothing rewrote the record during the upload.
                if (Revision(style.StyleId) != revision) return Get(style.StyleId);
                Write(local with { PendingUpload = false });
                return Get(style.StyleId);
            }
        }
        var cloud = style.Grooming;
        if (cloud == null)
        {
            // The record is removed only if it is unchanged. Get then returns null, or the newer
            // record.
            lock (Gate) { if (Revision(style.StyleId) == revision) Remove(style.StyleId); return Get(style.StyleId); }
        }
        // local came from Get, so its board hash was already verified against the file.
        if (local != null && local.Sha256.Equals(cloud.Sha256, StringComparison.OrdinalIgnoreCase) && local.Description == cloud.Description)
            return local;
        var board = await client.GroomingBoardAsync(style.StyleId, cloud, false, token).ConfigureAwait(false);
        Check();
        // The download is rejected before anything is stored if its hash differs from the cloud
        // value.
        if (!FileFingerprint.Sha256(board).Equals(cloud.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("妆发色板校验失败。");
        lock (Gate)
        {
            if (Revision(style.StyleId) != revision) return Get(style.StyleId);
            Directory.CreateDirectory(root);
            // Including the cloud hash in the name lets a repeat sync of the same board reuse the
            // existing file.
            var max = Path.Combine(root, "board-" + Key(style.StyleId) + "-" + cloud.Sha256 + Path.GetExtension(board));
            if (!File.Exists(max)) File.Copy(board, max);
            // The crop paths survive only when photo id and source hash both match; otherwise they
            // become empty strings.
            bool sameSource = local?.PhotoId == cloud.PhotoId && local.SourceSha256.Equals(cloud.SourceSha256, StringComparison.OrdinalIgnoreCase);
            Write(new StyleMakeupAsset(style.StyleId, cloud.PhotoId, cloud.SourceSha256, max, cloud.Sha256, cloud.Description,
                sameSource ? local.SourceCropPath : "", sameSource ? local.BoardCropPath : "", false));
            return Get(style.StyleId);
        }
    }
}
