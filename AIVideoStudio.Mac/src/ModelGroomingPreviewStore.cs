/*
 * Keeps a per-machine index of generated grooming previews as one JSON dictionary keyed by preview
 * id, with the preview images copied into the same directory. Every index change loads the whole
 * file, edits the dictionary and writes it back under a single lock. Listing is scoped to the
 * owner from ModelGroomingContext. SyncAsync merges cloud metadata, and EnsureImageAsync and
 * EnsureThumbnailAsync fetch images only when asked. Network calls run outside the lock, and
 * ModelGroomingSession.Capture and Check around them refuse the write if the signed-in owner
 * changed in between.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

/// <summary>One generated hair/makeup preview (a "Look") of a model, as the store keeps it.</summary>
public sealed record ModelGroomingPreview(
    string PreviewId,
    string ModelId,
    string AssetId,
    string StyleId,
    string StyleName,
    string ImagePath,
    string Description,
    string ModelName,
    string Sha256,
    string ImageMime,
    bool Remote,
    string ModelScope,
    string OwnerKey,
    long CreatedAt);

/// <summary>
/// 本机文件索引的模特妆发预览（已生成 Look）：云端保存成功的条目带云端 preview_id，
/// 云端失败时以 "local-" + 任务号留在本机。每条记录属于生成它的计费身份，只对该身份列出。
/// </summary>
public static class ModelGroomingPreviewStore
{
    /// <summary>
    /// Serializes each Load-to-SaveAll sequence, so two callers cannot both read the index and have
    /// the later write discard the earlier change.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set by the latest Load and read by SaveAll in the same locked section, so a failed read
    /// blocks the write that follows it.
    /// </summary>
    private static bool loadFailed;
    private static string Root => Path.Combine(AppPaths.RootDirectory, "model-cache", "model-grooming-previews");
    private static string StateFile => Path.Combine(Root, "model-grooming-previews.json");

    /// <summary>The current identity's previews of a model, newest first; local-only entries whose image is gone are hidden.</summary>
    public static IReadOnlyList<ModelGroomingPreview> List(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return Array.Empty<ModelGroomingPreview>();
        var owner = ModelGroomingContext.CurrentOwner;
        // Previews belong to an identity, so with no current owner nothing is listed.
        if (owner.Length == 0) return Array.Empty<ModelGroomingPreview>();
        // Remote entries stay listed even with an empty or missing image path, because
        // EnsureImageAsync can download them again.
        lock (Gate)
            return Load().Values.Where(x => x.ModelId == modelId && x.OwnerKey == owner && (x.Remote || File.Exists(x.ImagePath)))
                .OrderByDescending(x => x.CreatedAt).ToArray();
    }

    /// <summary>Records a finished preview; the image is copied into the store, so the job's own file may go.</summary>
    public static ModelGroomingPreview Save(string modelId, string assetId, string? styleId, string? styleName, string imagePath,
        string? description, string? modelName, string previewId, bool remote, string modelScope, string ownerKey)
    {
        if (string.IsNullOrWhiteSpace(modelId)) throw new ArgumentException("缺少模特 ID。", nameof(modelId));
        if (string.IsNullOrWhiteSpace(ownerKey)) throw new InvalidOperationException("缺少妆发预览的计费身份。");
        if (!File.Exists(imagePath)) throw new FileNotFoundException("妆发预览图不存在。", imagePath);
        // Hashed before taking the lock; the uppercase hex digest is stored and its first 12
        // characters go into the managed file name.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(imagePath)));
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var ext = Path.GetExtension(imagePath); if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            // For example, previewId "local-42", a hash beginning "A1B2C3D4E5F6" and ext ".png"
            // give "look-local-42-A1B2C3D4E5F6.png"; Safe turns any character other than a letter,
            // digit, '-' or '_' into '_'.
            var managed = Path.Combine(Root, $"look-{Safe(previewId)}-{hash[..12]}{ext}");
            // Skips the copy when the caller passes the managed file itself, so a file is not
            // copied onto itself.
            if (!string.Equals(Path.GetFullPath(imagePath), Path.GetFullPath(managed), StringComparison.Ordinal)) File.Copy(imagePath, managed, true);
            var all = Load();
            all.TryGetValue(previewId, out var previous);
            // Resaving an existing id keeps its first CreatedAt, so the entry keeps its place in
            // the newest-first list.
            var saved = new ModelGroomingPreview(previewId, modelId, assetId ?? "", styleId?.Trim() ?? "", styleName ?? "", managed, (description ?? "").Trim(),
                modelName ?? "", hash, Mime(ext), remote, modelScope ?? "", ownerKey, previous?.CreatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            all[previewId] = saved;
            SaveAll(all);
            return saved;
        }
    }

    /// <summary>Drops a local-only record of this identity (the fallback kept when the cloud save failed).</summary>
    public static void ForgetLocalMetadata(string previewId, string ownerKey)
    {
        lock (Gate)
        {
            var all = Load();
            // Only a local-only entry of the same owner is removed; remote entries and other
            // identities' entries are left as they are.
            if (!all.TryGetValue(previewId, out var entry) || entry.Remote || entry.OwnerKey != ownerKey) return;
            all.Remove(previewId);
            SaveAll(all);
            // The image is deleted only after the index is saved, so a failed save leaves both the
            // record and its file.
            TryDelete(entry.ImagePath);
        }
    }

    /// <summary>
    /// Drops the entry with this id, remote or local and of any owner, and deletes its stored
    /// image.
    /// </summary>
    public static void Remove(string previewId)
    {
        lock (Gate)
        {
            var all = Load();
            if (!all.Remove(previewId, out var entry)) return;
            SaveAll(all);
            TryDelete(entry.ImagePath);
        }
    }

    /// <summary>从云端拉取当前身份的 Look 元数据；远端已删除的条目从本机索引收走，图片按需下载。</summary>
    public static async Task SyncAsync(CloudModelLibraryClient client, LibraryModel model, Action<string>? log, CancellationToken cancellationToken)
    {
        // Captured before the network call; Check after it throws if the call was cancelled or the
        // owner changed, so one account's list is never written under another.
        var session = ModelGroomingSession.Capture();
        var owner = ModelGroomingContext.CurrentOwner;
        if (owner.Length == 0) return;
        var remote = await client.ListLooksAsync(model, cancellationToken);
        ModelGroomingSession.Check(session, cancellationToken);
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var all = Load();
            var ids = remote.Select(x => x.PreviewId).ToHashSet(StringComparer.Ordinal);
            foreach (var item in remote)
            {
                all.TryGetValue(item.PreviewId, out var previous);
                // A local image is kept only while it still matches the cloud's hash.
                var image = previous is not null && string.Equals(previous.Sha256, item.ImageSha256, StringComparison.OrdinalIgnoreCase) && File.Exists(previous.ImagePath)
                    ? previous.ImagePath : "";
                // Each cloud Look overwrites its local entry as remote, keeping only a previously
                // stored model name and a still-matching image path.
                all[item.PreviewId] = new ModelGroomingPreview(item.PreviewId, model.ModelId, item.AssetId, item.StyleId ?? "", item.StyleName ?? "", image,
                    item.Description ?? "", previous?.ModelName ?? model.Name, item.ImageSha256, item.ImageMime, true, model.Scope, owner, item.CreatedAt);
            }
            // Prunes only this model's remote entries of this owner that the cloud no longer
            // returns. If local holds remote A and B and the cloud returns A, B is removed.
            // Local-only fallbacks stay, and the pruned entry's image file is not deleted here.
            foreach (var key in all.Where(pair => pair.Value.ModelId == model.ModelId && pair.Value.OwnerKey == owner && pair.Value.Remote && !ids.Contains(pair.Key))
                .Select(pair => pair.Key).ToArray())
                all.Remove(key);
            SaveAll(all);
        }
        log?.Invoke($"模特妆发：已从云端同步 {remote.Count} 条 Look 元数据（{model.Name}，图片按需下载）。");
    }

    /// <summary>The preview image: the stored file when its bytes still match, else the cloud's copy (remote Looks only).</summary>
    public static async Task<string> EnsureImageAsync(CloudModelLibraryClient client, LibraryModel model, ModelGroomingPreview look, CancellationToken cancellationToken)
    {
        if (look.ModelId != model.ModelId) throw new InvalidOperationException("妆发 Look 不属于所选模特。");
        // An empty recorded hash accepts any existing file; otherwise the bytes must match, and a
        // local-only Look with a missing or changed file throws.
        if (File.Exists(look.ImagePath) && (look.Sha256.Length == 0 || ModelGroomingContent.Matches(look.ImagePath, look.Sha256))) return look.ImagePath;
        if (!look.Remote) throw new FileNotFoundException("本机妆发预览图已丢失。", look.ImagePath);
        var session = ModelGroomingSession.Capture();
        var path = await client.LookImageAsync(model, new ModelGroomingLookRemote(look.PreviewId, look.ModelId, look.AssetId, look.StyleId, look.StyleName,
            look.Sha256, look.ImageMime, look.Description, look.CreatedAt), cancellationToken);
        ModelGroomingSession.Check(session, cancellationToken);
        lock (Gate)
        {
            var all = Load();
            // The downloaded path is recorded only if the entry still carries the same hash, so a
            // sync that changed it meanwhile is not overwritten.
            if (all.TryGetValue(look.PreviewId, out var entry) && entry.Sha256 == look.Sha256) { all[look.PreviewId] = entry with { ImagePath = path }; SaveAll(all); }
        }
        return path;
    }

    /// <summary>A thumbnail of the preview, at most <paramref name="maxEdge"/> pixels on its long side, cached beside the store.</summary>
    public static async Task<string> EnsureThumbnailAsync(CloudModelLibraryClient client, LibraryModel model, ModelGroomingPreview look, int maxEdge, CancellationToken cancellationToken)
    {
        var image = await EnsureImageAsync(client, model, look, cancellationToken);
        // Thumbnails are named by the image hash prefix and size, so previews with identical bytes
        // share one file; without a hash the sanitized preview id is used.
        var hash = look.Sha256.Length >= 12 ? look.Sha256[..12] : Safe(look.PreviewId);
        var thumbnail = Path.Combine(Root, "thumbnails", $"{hash}-{maxEdge}.jpg");
        if (File.Exists(thumbnail)) return thumbnail;
        await Task.Run(() =>
        {
            using var source = SKBitmap.Decode(image) ?? throw new InvalidDataException("妆发预览图无法读取。");
            // The long side is scaled to maxEdge and smaller images are never enlarged: 2000×1000
            // with maxEdge 512 gives scale 0.256 and a 512×256 result.
            var scale = Math.Min(1d, (double)maxEdge / Math.Max(source.Width, source.Height));
            using var scaled = source.Resize(new SKImageInfo(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale))), new SKSamplingOptions(SKCubicResampler.Mitchell));
            using var encoded = SKImage.FromBitmap(scaled).Encode(SKEncodedImageFormat.Jpeg, 88);
            Directory.CreateDirectory(Path.GetDirectoryName(thumbnail)!);
            // Written to a unique temporary name and then moved into place, so a reader never
            // opens a half-written thumbnail; the finally block removes a leftover temporary file.
            var temporary = thumbnail + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(temporary, encoded.ToArray()); File.Move(temporary, thumbnail, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }, cancellationToken);
        return thumbnail;
    }

    /// <summary>
    /// Any extension other than .png or .webp is labelled JPEG.
    /// </summary>
    private static string Mime(string ext) => ext.ToLowerInvariant() switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
    private static string Safe(string value) => new(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
    /// <summary>
    /// Deletion errors are swallowed, and only paths under Root are ever deleted.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path) && path.StartsWith(Root, StringComparison.Ordinal)) File.Delete(path); } catch { } }

    private static Dictionary<string, ModelGroomingPreview> Load()
    {
        // Reset on every load, so a later successful read allows saving again.
        loadFailed = false;
        try
        {
            if (!File.Exists(StateFile)) return new(StringComparer.Ordinal);
            // A missing or corrupt index reads as an empty store instead of failing the page.
            return JsonSerializer.Deserialize<Dictionary<string, ModelGroomingPreview>>(File.ReadAllText(StateFile)) is { } values
                ? new(values, StringComparer.Ordinal) : new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { loadFailed = true; return new(StringComparer.Ordinal); }
    }

    private static void SaveAll(Dictionary<string, ModelGroomingPreview> all)
    {
        // An index that could not be read on the last load is never overwritten with a partial store.
        if (loadFailed) throw new IOException("模特妆发预览索引读取失败，已停止写入。");
        Directory.CreateDirectory(Root);
        // The index goes to a temporary file that is then moved over the old one, so an
        // interrupted write leaves the previous index intact.
        var temporary = StateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(all)); File.Move(temporary, StateFile, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
