/*
 * Keeps a per-model index of makeup-and-hair board assets as one JSON dictionary keyed by asset
 * id, with copies of the board and source-crop images kept beside it under the app root. Every
 * lookup and update reads the index file afresh through Load and writes it back through SaveAll
 * inside the single Gate lock. Save brings local boards into the store and reuses an entry that
 * matches on style, SHA-256 and description. SyncAsync merges cloud metadata without downloading
 * images. ResolveForShootAsync picks one asset and, only when its local board fails the hash
 * check, fetches it through EnsureBoardAsync, which verifies the download before caching it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>本机文件索引的模特妆发资产库。</summary>
public static class ModelGroomingStore
{
    /// <summary>
    /// Serializes every index read-modify-write and the loadFailed flag. Hashing and network waits
    /// happen outside it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set by each Load and checked by the following SaveAll. Both run inside the same locked
    /// section, so the flag always describes the read that the write is based on.
    /// </summary>
    private static bool loadFailed;
    private static string Root => Path.Combine(AppPaths.RootDirectory, "model-cache", "model-grooming");
    private static string StateFile => Path.Combine(Root, "model-grooming.json");

    /// <summary>
    /// Unlike the single-asset getters, this keeps remote entries whose board has not been
    /// downloaded yet, so callers can still offer them. Results are ordered newest first.
    /// </summary>
    public static IReadOnlyList<ModelGroomingAsset> List(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return Array.Empty<ModelGroomingAsset>();
        lock (Gate)
            return Load().Values.Where(asset => asset.ModelId == modelId && (asset.Remote || File.Exists(asset.BoardPath)))
                .OrderByDescending(asset => asset.CreatedAt).ToArray();
    }

    public static ModelGroomingAsset? GetForStyle(string modelId, string? styleId)
    {
        if (string.IsNullOrWhiteSpace(modelId) || string.IsNullOrWhiteSpace(styleId)) return null;
        // A blank styleId returns null before the lock. Otherwise the newest asset with an exact
        // ordinal style match and a board present on disk wins.
        lock (Gate) return Load().Values.Where(asset => asset.ModelId == modelId
            && string.Equals(asset.StyleId, styleId, StringComparison.Ordinal)
            && File.Exists(asset.BoardPath)).OrderByDescending(asset => asset.CreatedAt).FirstOrDefault();
    }

    public static ModelGroomingAsset? GetDefault(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return null;
        lock (Gate) return Load().Values.Where(asset => asset.ModelId == modelId && asset.IsDefault && File.Exists(asset.BoardPath))
            .OrderByDescending(asset => asset.CreatedAt).FirstOrDefault();
    }

    public static ModelGroomingAsset? Get(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return null;
        // An id that is known but whose board file is missing is reported as not found.
        lock (Gate) return Load().TryGetValue(assetId, out var asset) && File.Exists(asset.BoardPath) ? asset : null;
    }

    /// <summary>按模特、风格、色板内容与文案查找已有的等价资产，避免保存成两条相同资产。</summary>
    public static ModelGroomingAsset? FindEquivalent(string modelId, string? styleId,
        string boardPath, string description)
    {
        // Uses the same matching rule as the fallback in Save: a blank style becomes null, the
        // description is trimmed, and the hash is compared without regard to case. Change both
        // places together.
        if (string.IsNullOrWhiteSpace(modelId) || !File.Exists(boardPath)) return null;
        var normalizedStyle = string.IsNullOrWhiteSpace(styleId) ? null : styleId.Trim();
        var normalizedDescription = (description ?? "").Trim();
        // Reads the whole board into memory and hashes it before taking the lock.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(boardPath)));
        lock (Gate) return Load().Values.Where(asset => asset.ModelId == modelId
            && string.Equals(asset.StyleId, normalizedStyle, StringComparison.Ordinal)
            && string.Equals(asset.Sha256, hash, StringComparison.OrdinalIgnoreCase)
            && string.Equals(asset.Description, normalizedDescription, StringComparison.Ordinal))
            .OrderByDescending(asset => asset.CreatedAt).FirstOrDefault();
    }

    public static ModelGroomingAsset Save(string modelId, string? styleId, string? styleName, string boardPath,
        string description, string? sourceCropPath, bool isDefault, string? assetId = null, bool remote = false)
    {
        if (string.IsNullOrWhiteSpace(modelId)) throw new ArgumentException("缺少模特 ID。", nameof(modelId));
        if (!File.Exists(boardPath)) throw new FileNotFoundException("妆发色板不存在。", boardPath);
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var normalizedStyle = string.IsNullOrWhiteSpace(styleId) ? null : styleId.Trim();
            var normalizedDescription = (description ?? "").Trim();
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(boardPath)));
            var all = Load();
            ModelGroomingAsset? existing = null;
            // 若调用方显式携带云端权威 ID，按它准确更新本机资产库。
            // 只有未携带 ID 的旧本机流程，才按 sha256 + 文案回退匹配，避免误伤其他同源资产。
            if (!string.IsNullOrWhiteSpace(assetId)) all.TryGetValue(assetId, out existing);
            // An explicit id that belongs to another model is not used as the match, so the
            // content-based lookup below runs instead.
            if (existing is not null && existing.ModelId != modelId) existing = null;
            existing ??= all.Values.Where(asset => asset.ModelId == modelId
                && string.Equals(asset.StyleId, normalizedStyle, StringComparison.Ordinal)
                && string.Equals(asset.Sha256, hash, StringComparison.OrdinalIgnoreCase)
                && string.Equals(asset.Description, normalizedDescription, StringComparison.Ordinal))
                .OrderByDescending(asset => asset.CreatedAt).FirstOrDefault();
            // An explicit assetId always becomes the key, even when the match came from content.
            // Without one, the matched entry's id is reused. Otherwise a new 32-hex-digit GUID is
            // generated.
            var id = !string.IsNullOrWhiteSpace(assetId) ? assetId : existing?.AssetId;
            if (string.IsNullOrWhiteSpace(id)) id = Guid.NewGuid().ToString("N");
            var ext = Path.GetExtension(boardPath);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            // The stored file name comes only from the id and extension. For example, id "abc"
            // with "x.webp" gives board-abc.webp, so re-saving the same id overwrites that file in
            // place.
            var managedBoard = Path.Combine(Root, $"board-{id}{ext}");
            // Skips the copy when the caller passes the managed file back in, which would
            // otherwise copy a file onto itself.
            if (!SamePath(boardPath, managedBoard)) File.Copy(boardPath, managedBoard, true);
            // Keeps the previous source crop when no new crop is given or the given path does not
            // exist.
            var managedSource = existing?.SourceCropPath ?? "";
            if (!string.IsNullOrWhiteSpace(sourceCropPath) && File.Exists(sourceCropPath))
            {
                var sourceExt = Path.GetExtension(sourceCropPath);
                if (string.IsNullOrWhiteSpace(sourceExt)) sourceExt = ".jpg";
                managedSource = Path.Combine(Root, $"source-{id}{sourceExt}");
                if (!SamePath(sourceCropPath, managedSource)) File.Copy(sourceCropPath, managedSource, true);
            }
            // Clears IsDefault on this model's other entries, so after the write below only this
            // asset can be the model's default.
            if (isDefault)
                foreach (var key in all.Where(pair => pair.Value.ModelId == modelId && pair.Value.IsDefault)
                             .Select(pair => pair.Key).ToArray())
                    all[key] = all[key] with { IsDefault = false };
            // CreatedAt is carried over from the matched entry, so re-saving does not move it in
            // the newest-first order. Remote stays true once set, and the MIME is recorded as
            // image/png whatever the extension is.
            var asset = new ModelGroomingAsset(id, modelId, normalizedStyle, (styleName ?? "").Trim(),
                managedBoard, hash, normalizedDescription, existing?.CreatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                isDefault, managedSource, remote || existing?.Remote == true, "image/png");
            all[id] = asset;
            SaveAll(all);
            return asset;
        }
    }

    /// <summary>
    /// Compares full paths without regard to case, so relative and absolute spellings of the same
    /// file count as equal.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    public static void Remove(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return;
        lock (Gate)
        {
            var all = Load();
            // An unknown id returns without rewriting the index.
            if (!all.Remove(assetId, out var asset)) return;
            // 只删除本应用随【本资产】一起创建的拷贝；绝不删除用户原文件或 model-cache 色板本体。
            try { if (File.Exists(asset.BoardPath)) File.Delete(asset.BoardPath); } catch { }
            // Delete failures are swallowed so the entry is still dropped from the index.
            try { if (!string.IsNullOrWhiteSpace(asset.SourceCropPath) && File.Exists(asset.SourceCropPath)) File.Delete(asset.SourceCropPath); } catch { }
            SaveAll(all);
        }
    }

    public static void SetDefault(string modelId, string assetId)
    {
        // Exactly one key can match. An assetId that is not among this model's entries leaves the
        // model with no default.
        static bool pairIsDefault(string key, string target) => key == target;
        lock (Gate)
        {
            var all = Load();
            foreach (var key in all.Where(pair => pair.Value.ModelId == modelId).Select(pair => pair.Key).ToArray())
                all[key] = all[key] with { IsDefault = pairIsDefault(key, assetId) };
            SaveAll(all);
        }
    }

    /// <summary>从云端拉取权威元数据，并把远端已删除的缓存条目真正收走。</summary>
    public static async Task SyncAsync(CloudModelLibraryClient client, LibraryModel model,
        Action<string>? log, CancellationToken cancellationToken)
    {
        // Public-scope models are skipped, so nothing is fetched or written for them.
        if (model.Scope == "PUBLIC") return;
        // 关键：每次后台拉取都捕获“当前会话”。退登/切账号后，旧会话即使晚到也不能把
        // 旧账号在缓存里的资产重新写进本机索引。
        var session = ModelGroomingSession.Capture();
        var remote = await client.ListGroomingAsync(model, cancellationToken);
        // Runs after the network wait and before the lock, so a listing fetched under an earlier
        // session is checked before anything is written.
        ModelGroomingSession.Check(session, cancellationToken);
        HashSet<string> remoteIds;
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var all = Load();
            remoteIds = remote.Select(x => x.AssetId).ToHashSet(StringComparer.Ordinal);
            foreach (var item in remote)
            {
                all.TryGetValue(item.AssetId, out var previous);
                // A local source crop survives the merge only if its file still exists.
                var source = previous?.SourceCropPath is not null && File.Exists(previous.SourceCropPath) ? previous.SourceCropPath : "";
                // The extension comes from the MIME: a value containing "webp" gives .webp, and
                // anything without png or webp gives .jpg.
                var ext = item.BoardMime.Contains("png", StringComparison.OrdinalIgnoreCase) ? ".png"
                    : item.BoardMime.Contains("webp", StringComparison.OrdinalIgnoreCase) ? ".webp" : ".jpg";
                var sameBoard = previous is not null && string.Equals(previous.Sha256, item.BoardSha256, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(previous.BoardPath);
                // The first 12 hash characters go into the file name. For example, asset "x" with
                // hash A1B2C3D4E5F6… and png gives board-x-A1B2C3D4E5F6.png, so a changed hash
                // never points at the old file. EnsureBoardAsync builds the same name when it
                // downloads.
                var processIdentity = string.IsNullOrWhiteSpace(item.BoardSha256) ? "nohash" : item.BoardSha256[..Math.Min(12, item.BoardSha256.Length)];
                // The previous path is reused only when its hash matches and the file exists.
                // Otherwise the path may not exist until the board is downloaded.
                var boardPath = sameBoard && previous is not null ? previous.BoardPath
                    : Path.Combine(Root, $"board-{item.AssetId}-{processIdentity}{ext}");
                // The cloud entry replaces any local entry with the same id in full and is marked
                // Remote.
                all[item.AssetId] = new ModelGroomingAsset(item.AssetId, model.ModelId, string.IsNullOrWhiteSpace(item.StyleId) ? null : item.StyleId,
                    item.StyleName ?? "", boardPath, item.BoardSha256, item.Description ?? "", item.CreatedAt, item.IsDefault, source, true, item.BoardMime);
            }
            // Prunes only this model's remote entries that are missing from the listing.
            // Local-only entries are kept.
            foreach (var key in all.Where(pair => pair.Value.ModelId == model.ModelId && pair.Value.Remote && !remoteIds.Contains(pair.Key)).Select(pair => pair.Key).ToArray()) all.Remove(key);
            SaveAll(all);
        }
        log?.Invoke($"模特妆发：已从云端同步 {remote.Count} 条资产元数据（{model.Name}，色板按需下载）。");
    }

    /// <summary>真正走妆发的模特只下载所选资产，从不启动全量图片下载。</summary>
    public static async Task<ModelGroomingAsset?> ResolveForShootAsync(CloudModelLibraryClient? client,
        LibraryModel? model, string? modelId, string? styleId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return null;
        // The newest style match wins first, because List is already sorted newest first.
        // Otherwise the newest default is used.
        var selected = List(modelId).FirstOrDefault(asset => !string.IsNullOrWhiteSpace(styleId)
            && string.Equals(asset.StyleId, styleId, StringComparison.Ordinal))
            ?? List(modelId).Where(asset => asset.IsDefault).OrderByDescending(asset => asset.CreatedAt).FirstOrDefault();
        if (selected is null) return null;
        if (await Task.Run(() => MatchesHash(selected.BoardPath, selected.Sha256), cancellationToken)) return selected;
        // A local-only asset whose board is missing or does not match cannot be recovered, so null
        // is returned.
        if (client is null || model is null || !selected.Remote) return null;
        var downloaded = await EnsureBoardAsync(client, model, selected, cancellationToken);
        // Returns a copy that points at the verified cache file. The index itself is updated
        // inside EnsureBoardAsync.
        return string.IsNullOrWhiteSpace(downloaded) ? null : selected with { BoardPath = downloaded, Remote = true };
    }

    /// <summary>取云端妆发色板：缓存命中(sha256 一致)直接返回，否则按需下载写入缓存。</summary>
    public static async Task<string?> EnsureBoardAsync(CloudModelLibraryClient client, LibraryModel model,
        ModelGroomingAsset asset, CancellationToken cancellationToken)
    {
        // Captured before any await so each later check compares against the session that started
        // the request.
        var session = ModelGroomingSession.Capture();
        if (asset.ModelId != model.ModelId)
            throw new InvalidOperationException("妆发资产不属于所选模特。");
        if (await Task.Run(() => MatchesHash(asset.BoardPath, asset.Sha256), cancellationToken))
        {
            ModelGroomingSession.Check(session, cancellationToken);
            return asset.BoardPath;
        }
        if (!asset.Remote) return null;
        var boardMime = string.IsNullOrWhiteSpace(asset.BoardMime) ? "image/png" : asset.BoardMime;
        // Rebuilds the cloud descriptor from cached metadata, with CreatedAt filling both time
        // fields.
        var remote = new ModelGroomingRemote(asset.AssetId, model.ModelId, asset.StyleId ?? "", asset.StyleName,
            asset.Sha256, boardMime, asset.Description, asset.IsDefault, asset.CreatedAt, asset.CreatedAt);
        var cached = await client.GroomingBoardAsync(model, remote, cancellationToken);
        // HTTP 成功下载也不是可信证明：必须再次比对同一份云端元数据中的 sha256。
        ModelGroomingSession.Check(session, cancellationToken);
        // The download is trusted only if it hashes to the same value as the metadata that
        // requested it.
        if (!await Task.Run(() => MatchesHash(cached, asset.Sha256), cancellationToken))
            throw new InvalidDataException("云端妆发色板与元数据 SHA256 不一致，已停止使用这张旧图。");
        var ext = Path.GetExtension(cached);
        if (string.IsNullOrWhiteSpace(ext)) ext = boardMime.Contains("png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
        var identity = string.IsNullOrWhiteSpace(asset.Sha256) ? "nohash" : asset.Sha256[..Math.Min(12, asset.Sha256.Length)];
        var boardPath = Path.Combine(Root, $"board-{asset.AssetId}-{identity}{ext}");
        lock (Gate)
        {
            ModelGroomingSession.Check(session, cancellationToken);
            // Re-reads under the lock. If a sync or removal changed the entry during the download,
            // the result is dropped as a cancellation instead of caching a stale board.
            var current = Load().GetValueOrDefault(asset.AssetId);
            if (current is null || current.Sha256 != asset.Sha256 || current.ModelId != model.ModelId)
                throw new OperationCanceledException("妆发资产已更新，请重新选择。", cancellationToken);
            Directory.CreateDirectory(Root);
            // A matching file already at the target means another call has cached it, so the copy
            // is skipped.
            if (!MatchesHash(boardPath, asset.Sha256))
            {
                // Copies to a unique temporary name, re-verifies it, and then moves it into place,
                // so boardPath never holds partial or unverified content. The finally block
                // removes any leftover temporary file.
                var temporary = boardPath + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.Copy(cached, temporary, true);
                    if (!MatchesHash(temporary, asset.Sha256))
                        throw new InvalidDataException("下载的妆发色板 SHA256 校验失败，未写入缓存。");
                    File.Move(temporary, boardPath, true);
                    // A hash sidecar is written next to the board, and a failure to write it is
                    // ignored.
                    try { File.WriteAllText(boardPath + ".sha256", asset.Sha256); } catch { }
                }
                finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
            }
            // A second Load is needed because SaveAll trusts the loadFailed flag from the most
            // recent read.
            var all = Load();
            if (all.TryGetValue(asset.AssetId, out var entry))
            {
                all[asset.AssetId] = entry with { BoardPath = boardPath, Sha256 = asset.Sha256, Remote = true };
                SaveAll(all);
            }
        }
        return boardPath;
    }

    private static bool MatchesHash(string path, string expected) => ModelGroomingContent.Matches(path, expected);

    private static Dictionary<string, ModelGroomingAsset> Load()
    {
        // Reset on every call, so one unreadable read blocks only the writes based on that read.
        loadFailed = false;
        // Any read or parse error sets loadFailed and returns an empty dictionary.
        try
        {
            // A missing index counts as an empty store, not as a failure.
            if (!File.Exists(StateFile)) return new(StringComparer.Ordinal);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, ModelGroomingAsset>>(File.ReadAllText(StateFile)) ?? new(StringComparer.Ordinal);
            foreach (var key in loaded.Keys.ToArray())
            {
                var asset = loaded[key];
                // Older entries without a MIME get image/png in memory, and it is persisted on the
                // next save.
                if (string.IsNullOrWhiteSpace(asset.BoardMime)) loaded[key] = asset with { BoardMime = "image/png" };
            }
            return loaded;
        }
        catch { loadFailed = true; return new(StringComparer.Ordinal); }
    }

    private static void SaveAll(Dictionary<string, ModelGroomingAsset> all)
    {
        // An index that could not be read on the last load is never overwritten with a partial store.
        if (loadFailed) throw new IOException("模特妆发索引读取失败，已停止写入。");
        Directory.CreateDirectory(Root);
        // Writes to a temporary file and then replaces the index in one move, so readers never see
        // a half-written JSON file.
        var temporary = StateFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, StateFile, true);
    }
}
