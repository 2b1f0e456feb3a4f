/*
 * Keeps a per-user collection of reusable white-model images under the app root's white-models
 * folder, tracked by an index.json list of stored records. Reads merge built-in templates from the
 * fixed action catalog with index entries whose files still exist, filling a blank hash, kind or
 * category with a default. Add stores one uploaded image, Delete removes a record and its file,
 * and ImportLibrary copies images out of a ZIP into library/<category>/ with duplicate checks.
 * Each index read-modify-write runs under the static Gate lock and goes through ReadIndexForWrite
 * and then WriteIndex.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>真人动作库导入结果。</summary>
public sealed record PhotoActionLibraryImportResult(
    int Added,
    int Skipped,
    IReadOnlyList<string> Categories);

/// <summary>我的白模：当前目录解析的可复用模型。</summary>
public static class PhotoWhiteModelStore
{
    /// <summary>
    /// Guards the index file; held for each read and each read-modify-write of index.json.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Built-in file hashes keyed by full path; entries are never removed, so a built-in file
    /// changed on disk keeps its first hash for the life of the process.
    /// </summary>
    static readonly Dictionary<string, string> BuiltInHashes = new(StringComparer.OrdinalIgnoreCase);
    static string Directory => Path.Combine(AppPaths.RootDirectory, "white-models");
    static string IndexFile => Path.Combine(Directory, "index.json");

    public static IReadOnlyList<PhotoWhiteModelEntry> List()
    {
        lock (Gate)
        {
            var models = new List<PhotoWhiteModelEntry>();
            // Built-in templates come first, then index entries in stored order; a template whose
            // file does not resolve is left out.
            foreach (var t in PhotoFixedActionCatalog.All)
            {
                var path = PhotoFixedActionCatalog.ResolveBuiltInPath(t.Id);
                if (path != null) models.Add(new PhotoWhiteModelEntry(
                    t.Id, t.Name, path, BuiltInHash(path), "builtin", DateTimeOffset.MinValue, "系统"));
            }
            foreach (var m in ReadIndex())
            {
                var path = Path.Combine(Directory, m.FileName);
                if (!File.Exists(path)) continue;
                models.Add(new PhotoWhiteModelEntry(
                    m.Id, m.Name, path,
                    string.IsNullOrWhiteSpace(m.Hash) ? Hash(path) : m.Hash,
                    string.IsNullOrWhiteSpace(m.Kind) ? "user" : m.Kind,
                    m.CreatedAt,
                    string.IsNullOrWhiteSpace(m.Category) ? "我的" : m.Category));
            }
            return models;
        }
    }

    /// <summary>
    /// Only library records count; a blank category reads as 动作库, case variants collapse to one,
    /// and the result is sorted ordinally. File existence is not checked here, unlike ListLibrary.
    /// </summary>
    public static IReadOnlyList<string> LibraryCategories()
    {
        lock (Gate)
            return ReadIndex().Where(item =>
                    string.Equals(item.Kind, "library", StringComparison.OrdinalIgnoreCase))
                .Select(item => string.IsNullOrWhiteSpace(item.Category) ? "动作库" : item.Category.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
    }

    public static IReadOnlyList<PhotoWhiteModelEntry> ListLibrary(string? category = null)
    {
        lock (Gate)
        {
            var models = new List<PhotoWhiteModelEntry>();
            foreach (var m in ReadIndex())
            {
                if (!string.Equals(m.Kind, "library", StringComparison.OrdinalIgnoreCase)) continue;
                var modelCategory = string.IsNullOrWhiteSpace(m.Category) ? "动作库" : m.Category.Trim();
                // A null or blank category returns every library record; otherwise matching
                // ignores case and surrounding spaces, so " Sit " matches "sit".
                if (!string.IsNullOrWhiteSpace(category) &&
                    !string.Equals(modelCategory, category.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                var path = Path.Combine(Directory, m.FileName);
                if (!File.Exists(path)) continue;
                // The stored hash is passed through as is, without the recompute that List and
                // Find apply.
                models.Add(new PhotoWhiteModelEntry(m.Id, m.Name, path, m.Hash, "library", m.CreatedAt, modelCategory));
            }
            return models;
        }
    }

    public static PhotoWhiteModelEntry? Find(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // A catalog id never falls through to the index: if its file does not resolve the result
        // is null, even when an index record has the same id.
        if (PhotoFixedActionCatalog.TryGet(id, out var fixedTemplate))
        {
            var fixedPath = PhotoFixedActionCatalog.ResolveBuiltInPath(id);
            return fixedPath == null ? null : new PhotoWhiteModelEntry(
                fixedTemplate.Id, fixedTemplate.Name, fixedPath,
                BuiltInHash(fixedPath), "builtin", DateTimeOffset.MinValue, "系统");
        }
        lock (Gate)
        {
            var item = ReadIndex().FirstOrDefault(item =>
                string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item == null) return null;
            var path = Path.Combine(Directory, item.FileName);
            return File.Exists(path) ? new PhotoWhiteModelEntry(
                item.Id, item.Name, path,
                string.IsNullOrWhiteSpace(item.Hash) ? Hash(path) : item.Hash,
                string.IsNullOrWhiteSpace(item.Kind) ? "user" : item.Kind,
                item.CreatedAt,
                string.IsNullOrWhiteSpace(item.Category) ? "我的" : item.Category) : null;
        }
    }

    public static string? Resolve(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Unlike Find this checks the resolved built-in path directly, and an index hit is
        // returned as a full path.
        var fixedPath = PhotoFixedActionCatalog.ResolveBuiltInPath(id);
        if (fixedPath != null) return fixedPath;
        lock (Gate)
        {
            var item = ReadIndex().FirstOrDefault(item =>
                string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item == null) return null;
            var path = Path.Combine(Directory, item.FileName);
            return File.Exists(path) ? Path.GetFullPath(path) : null;
        }
    }

    public static PhotoWhiteModelEntry Add(byte[] bytes, string? name)
    {
        if (bytes.Length == 0) throw new InvalidOperationException("白模图片为空。");
        lock (Gate)
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Ids are user- plus 12 lowercase hex characters from 6 random bytes.
            var modelId = "user-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            // The extension comes from the image header, not from the caller, so the saved name
            // matches the content.
            var fileName = modelId + ImageExtension(bytes);
            var path = Path.Combine(Directory, fileName);
            File.WriteAllBytes(path, bytes);
            // The default number counts every index record, library ones included: with 3 records
            // of any kind the name becomes 我的白模 4.
            name = CleanName(name) ?? "我的白模 " + (ReadIndex().Count + 1);
            var item = new StoredModel
            {
                Id = modelId,
                Name = name,
                FileName = fileName,
                Hash = Hash(path),
                CreatedAt = DateTimeOffset.Now,
                Kind = "user",
                Category = "我的"
            };
            // Re-reads the index for writing, so an index that cannot be read throws here instead
            // of being overwritten with only this record.
            var entries = ReadIndexForWrite();
            entries.Add(item);
            WriteIndex(entries);
            return new PhotoWhiteModelEntry(modelId, name, path, item.Hash, "user",
                item.CreatedAt, "我的");
        }
    }

    public static bool Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        lock (Gate)
        {
            var entries = ReadIndexForWrite();
            var item = entries.FirstOrDefault(item =>
                string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item == null) return false;
            entries.Remove(item);
            // A file that cannot be deleted is ignored; the record is still removed from the
            // index.
            try { File.Delete(Path.Combine(Directory, item.FileName)); }
            catch { }
            WriteIndex(entries);
            return true;
        }
    }

    public static PhotoActionLibraryImportResult ImportLibrary(
        string zipPath, Action<string>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            throw new InvalidOperationException("找不到要导入的动作库 ZIP。");
        System.IO.Directory.CreateDirectory(Directory);
        // known holds the stored hash of every record of any kind, so a ZIP image identical to a
        // user model is skipped; knownEntries holds category, newline, name for library records
        // only.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var knownEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The snapshot is taken under the lock, which is released while the ZIP is copied; the
        // final append re-reads the index, so records written in between are kept.
        lock (Gate)
        {
            foreach (var item in ReadIndex())
            {
                if (!string.IsNullOrWhiteSpace(item.Hash)) known.Add(item.Hash);
                if (string.Equals(item.Kind, "library", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(item.Name))
                    knownEntries.Add((string.IsNullOrWhiteSpace(item.Category) ? "动作库" : item.Category.Trim())
                        + "\n" + item.Name.Trim());
            }
        }
        var additions = new List<StoredModel>();
        var written = new List<string>();
        var skipped = 0;
        try
        {
            using var stream = File.OpenRead(zipPath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false, Encoding.UTF8);
            // Directory entries (empty Name), non-image extensions and macOS metadata are dropped
            // before counting, so progress such as 3/10 counts importable images only.
            var files = archive.Entries.Where(entry =>
                    !string.IsNullOrWhiteSpace(entry.Name) && IsActionImage(entry.Name) &&
                    !entry.FullName.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase) &&
                    !entry.Name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (files.Count == 0) throw new InvalidOperationException("动作库里没有可导入的图片。");
            var index = 0;
            foreach (var entry in files)
            {
                ct.ThrowIfCancellationRequested();
                index++;
                var displayName = Path.GetFileNameWithoutExtension(entry.Name);
                progress?.Invoke($"正在导入动作库 {index}/{files.Count}：{displayName}");
                byte[] bytes;
                using (var entryStream = entry.Open())
                using (var memory = new MemoryStream())
                {
                    entryStream.CopyTo(memory);
                    bytes = memory.ToArray();
                }
                // An empty entry counts as skipped rather than failing the import.
                if (bytes.Length == 0) { skipped++; continue; }
                var category = ActionCategory(entry.FullName);
                var name = CleanLibraryName(displayName);
                var identity = category + "\n" + name;
                // Uppercase hex of the full SHA-256, the same format Hash produces, so it compares
                // equal to hashes already in the index.
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                // The hash is recorded before the name check, so an image skipped for a duplicate
                // name still blocks later copies of the same bytes in this run.
                if (!known.Add(hash)) { skipped++; continue; }
                if (!knownEntries.Add(identity)) { skipped++; continue; }
                // The id takes the first 12 hex characters of the hash, so the same image always
                // gets the same lib- id.
                var id = "lib-" + hash[..12].ToLowerInvariant();
                // FileName keeps this relative path, e.g. library/坐姿/lib-<id>.png, and
                // Path.Combine with Directory rebuilds the full path on read.
                var relativePath = Path.Combine("library", SafeFolder(category), id + ImageExtension(bytes));
                var path = Path.Combine(Directory, relativePath);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                written.Add(path);
                additions.Add(new StoredModel
                {
                    Id = id,
                    Name = name,
                    FileName = relativePath,
                    Hash = hash,
                    CreatedAt = DateTimeOffset.Now,
                    Kind = "library",
                    Category = category
                });
            }
            // Records are appended only after every entry is copied, so a failed or cancelled
            // import leaves the index untouched.
            lock (Gate)
            {
                if (additions.Count > 0)
                {
                    var entries = ReadIndexForWrite();
                    entries.AddRange(additions);
                    WriteIndex(entries);
                }
            }
            return new PhotoActionLibraryImportResult(
                additions.Count, skipped, additions.Select(item => item.Category).Distinct(StringComparer.Ordinal).ToList());
        }
        catch
        {
            // On any failure, including cancellation, the images copied in this run are deleted
            // before the exception is rethrown.
            foreach (var path in written)
                try { File.Delete(path); } catch { }
            throw;
        }
    }

    static bool IsActionImage(string name)
    {
        var extension = Path.GetExtension(name).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp";
    }

    static string ActionCategory(string fullName)
    {
        // The folder directly holding the image names the category: pack/坐姿/a.png gives 坐姿, while
        // a.png at the root, or one inside a 动作 or __MACOSX folder, gives 动作库.
        var parts = fullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var category = parts.Length >= 2 ? parts[^2] : "动作库";
        return !string.IsNullOrWhiteSpace(category) && category != "动作" &&
               category != "__MACOSX"
            ? category.Trim()
            : "动作库";
    }

    static string SafeFolder(string category)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters the platform rejects in file names become underscores; the result is trimmed,
        // cut to 40 characters, and falls back to 动作库 when empty.
        var clean = new string(category.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return clean.Length == 0 ? "动作库" : clean[..Math.Min(clean.Length, 40)];
    }

    static string CleanLibraryName(string name)
    {
        var clean = (name ?? "").Trim();
        // A blank name becomes 动作 and a longer one is cut to 100 characters.
        if (clean.Length == 0) return "动作";
        return clean.Length <= 100 ? clean : clean[..100];
    }

    static string ImageExtension(byte[] bytes)
    {
        // Sniffs the leading bytes for the three supported formats; anything unmatched, including
        // content too short to check, is saved as .png.
        if (bytes.Length >= 12 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return ".png";
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ".jpg";
        if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
            bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return ".webp";
        return ".png";
    }

    static string? CleanName(string? name)
    {
        var clean = (name ?? "").Trim();
        // Returns null for blank input so the caller supplies its own default; keeps at most 40
        // characters.
        return clean.Length == 0 ? null : (clean.Length <= 40 ? clean : clean[..40]);
    }

    /// <summary>
    /// An unreadable or corrupt index reads as empty; writes re-read it with ReadIndexForWrite, so
    /// only a corrupt index is replaced with the new entries.
    /// </summary>
    static List<StoredModel> ReadIndex()
    {
        try
        {
            if (!File.Exists(IndexFile)) return new();
            return JsonSerializer.Deserialize<List<StoredModel>>(File.ReadAllText(IndexFile)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    static List<StoredModel> ReadIndexForWrite()
    {
        // File read errors are not caught here, so a write aborts rather than replacing an index
        // it could not read; only malformed JSON yields an empty list.
        if (!File.Exists(IndexFile)) return new();
        var text = File.ReadAllText(IndexFile);
        try { return JsonSerializer.Deserialize<List<StoredModel>>(text) ?? new(); }
        catch (JsonException) { return new(); }
    }

    static void WriteIndex(List<StoredModel> entries)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // The full text goes to a .tmp file first and only then replaces the index, so a failure
        // while writing leaves the previous index in place.
        var temp = IndexFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, IndexFile, overwrite: true);
    }

    static string BuiltInHash(string path)
    {
        // Normalising to a full path lets relative and absolute spellings of one file share a
        // cache entry.
        var full = Path.GetFullPath(path);
        if (BuiltInHashes.TryGetValue(full, out var hash)) return hash;
        hash = Hash(full);
        BuiltInHashes[full] = hash;
        return hash;
    }

    static string Hash(string path)
    {
        // Streams the file and returns 64 uppercase hex characters.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// JSON shape of one index record; the Kind and Category defaults apply when a stored record
    /// lacks those properties.
    /// </summary>
    sealed class StoredModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Hash { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public string Kind { get; set; } = "user";
        public string Category { get; set; } = "我的";
    }
}
