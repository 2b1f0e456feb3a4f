/*
 * Keeps a local JSON index of buyer-show templates and installs the account's cloud template packs
 * into per-pack folders beside it. The store reads and writes the index under one lock and
 * rewrites the whole list on every change. It records pack file names relative to its root, and
 * Resolve turns them back into full paths. The sync lists the cloud packs and removes installed
 * packs that are no longer listed. Each pack with a higher cloud version is downloaded into a
 * scratch folder, extracted with type, size and path checks, and passed to ImportCloudPack.
 */
using System.IO.Compression;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// The buyer-show templates on this machine: {data}/buyer-show-templates/templates.json lists
/// them, and their files (cover, scene plate) sit beside it under packs/{packId}/.
/// </summary>
internal static class BuyerShowTemplateStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Guards the index and the pack folders; C# locks are reentrant, so methods holding it can
    /// still call Load.
    /// </summary>
    private static readonly object Gate = new();

    public static string Root => Path.Combine(AppPaths.RootDirectory, "buyer-show-templates");
    private static string IndexPath => Path.Combine(Root, "templates.json");

    public static IReadOnlyList<BuyerShowTemplate> Load()
    {
        lock (Gate)
        {
            // A store with no index yet reads as empty, and a JSON "null" index also gives an
            // empty list.
            if (!File.Exists(IndexPath)) return [];
            return JsonSerializer.Deserialize<List<BuyerShowTemplate>>(File.ReadAllText(IndexPath), Options) ?? [];
        }
    }

    /// <summary>A template file's full path: relative names are read under the store's folder.</summary>
    public static string Resolve(string? file) =>
        string.IsNullOrWhiteSpace(file) ? "" : Path.IsPathRooted(file) ? file : Path.Combine(Root, file);

    /// <summary>The installed version of a cloud pack, 0 when it is not installed.</summary>
    public static int CloudVersion(string packId) =>
        Load().Where(t => t.CloudPackId == packId).Select(t => t.CloudVersion).DefaultIfEmpty(0).Max();

    /// <summary>Removes the templates and files of cloud packs not in <paramref name="keep"/>; returns how many packs went.</summary>
    public static int RemoveCloudPacksNotIn(IReadOnlySet<string> keep)
    {
        lock (Gate)
        {
            var all = Load().ToList();
            // Templates with no cloud pack id are local and are never removed here.
            var gone = all.Where(t => t.CloudPackId is { } id && !keep.Contains(id)).Select(t => t.CloudPackId!).Distinct().ToList();
            if (gone.Count == 0) return 0;
            all.RemoveAll(t => t.CloudPackId is { } id && gone.Contains(id));
            // The index is saved before the folders are deleted. A pack folder that was never
            // created is ignored.
            Save(all);
            foreach (var id in gone)
            {
                try { Directory.Delete(PackFolder(id), true); } catch (DirectoryNotFoundException) { }
            }
            return gone.Count;
        }
    }

    /// <summary>
    /// Replaces one cloud pack by the templates of an extracted pack folder: its templates.json
    /// names the files relative to the folder; they are copied under packs/{packId}/.
    /// </summary>
    public static int ImportCloudPack(CloudBuyerShowTemplatePack pack, string extracted)
    {
        // The listing is parsed before the lock is taken. A listing that parses to null throws.
        var listed = JsonSerializer.Deserialize<List<BuyerShowTemplate>>(File.ReadAllText(Path.Combine(extracted, "templates.json")), Options)
            ?? throw new InvalidDataException("买家秀模板包缺少模板列表。");
        lock (Gate)
        {
            var folder = PackFolder(pack.PackId);
            // The old folder is cleared first, so files dropped from a newer pack version do not
            // linger.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.EnumerateFiles(extracted, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(extracted, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }
            // Turns a pack-relative name into a store-relative one, which Resolve maps under Root.
            // For example, "a.png" in pack "p1" becomes packs/p1/a.png, and an empty name stays
            // empty.
            string Local(string name) => string.IsNullOrWhiteSpace(name) ? "" : Path.Combine("packs", pack.PackId, name);
            var imported = listed.Select(t => t with
            {
                ScenePlateFile = Local(t.ScenePlateFile),
                CoverFile = Local(t.CoverFile),
                Previews = t.Previews?.Select(Local).ToList(),
                CloudPackId = pack.PackId,
                CloudVersion = pack.Version,
                IncludeChildren = pack.IncludeChildren,
                Public = pack.Public
            }).ToList();
            // Templates from other packs and local ones are kept. This pack's old entries are
            // replaced, with the imported ones appended last.
            var all = Load().Where(t => t.CloudPackId != pack.PackId).Concat(imported).ToList();
            Save(all);
            return imported.Count;
        }
    }

    private static string PackFolder(string packId) => Path.Combine(Root, "packs", packId);

    private static void Save(List<BuyerShowTemplate> all)
    {
        Directory.CreateDirectory(Root);
        // The index is written to a temporary file and then moved over the old one, so the old
        // index is replaced in one step.
        File.WriteAllText(IndexPath + ".tmp", JsonSerializer.Serialize(all, Options));
        File.Move(IndexPath + ".tmp", IndexPath, true);
    }
}

/// <summary>
/// Pulls the account's buyer-show template packs: packs the cloud no longer lists are removed,
/// packs newer in the cloud than here are downloaded, checked and installed.
/// </summary>
internal static class BuyerShowCloudTemplateSync
{
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".json", ".png", ".jpg", ".jpeg", ".webp" };
    /// <summary>
    /// 40 MiB, which is 41,943,040 bytes, counted over the uncompressed entry sizes.
    /// </summary>
    private const long MaxExpandedBytes = 40L * 1024 * 1024;

    public static async Task SyncAsync(HttpClient http, AppSettings settings, Action<string>? log, CancellationToken token)
    {
        var client = new CloudBuyerShowTemplatePackClient(http, () => settings, log);
        var packs = await client.ListAsync(token).ConfigureAwait(false);
        // Comparison is ordinal, so pack ids that differ only in case count as different packs.
        var removed = BuyerShowTemplateStore.RemoveCloudPacksNotIn(packs.Select(p => p.PackId).ToHashSet(StringComparer.Ordinal));
        if (removed > 0) log?.Invoke($"已移除 {removed} 个云端已停用的模板包。");
        var work = Path.Combine(BuyerShowTemplateStore.Root, "downloads");
        foreach (var pack in packs)
        {
            token.ThrowIfCancellationRequested();
            // Only newer packs are fetched. An installed v3 is skipped for cloud v3, and an
            // uninstalled pack counts as v0, so every listed version above 0 is installed.
            if (BuyerShowTemplateStore.CloudVersion(pack.PackId) >= pack.Version) continue;
            // Each download gets its own scratch folder, which finally deletes. If that delete
            // hits an IOException, the error is ignored.
            var folder = Path.Combine(work, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var zip = await client.DownloadAsync(pack, Path.Combine(folder, "pack.zip"), token).ConfigureAwait(false);
                var extracted = Path.Combine(folder, "pack");
                ExtractSafely(zip, extracted);
                var count = BuyerShowTemplateStore.ImportCloudPack(pack, extracted);
                log?.Invoke($"模板包「{pack.Name}」已更新到 v{pack.Version}（{count} 套）。");
            }
            catch (Exception error) when (error is InvalidDataException or IOException or JsonException or InvalidOperationException)
            {
                log?.Invoke($"模板包「{pack.Name}」同步失败：{error.Message}");
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }

    /// <summary>Extracts the pack; any entry outside the folder, of another file type, or over 40 MiB in all stops it.</summary>
    private static void ExtractSafely(string zipPath, string destination)
    {
        Directory.CreateDirectory(destination);
        // The trailing separator stops a sibling such as ".../pack2" from passing the prefix test
        // for ".../pack".
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            // Backslashes are normalised first, so directory entries and empty names are
            // recognised and skipped.
            if (name.Length == 0 || name.EndsWith('/')) continue;
            if (!AllowedExtensions.Contains(Path.GetExtension(name))) throw new InvalidDataException("模板包包含不支持的文件。");
            // The size check uses each entry's declared length. The total is checked before the
            // entry is written.
            expanded += entry.Length;
            if (expanded > MaxExpandedBytes) throw new InvalidDataException("模板包解压后超过 40 MiB。");
            var output = Path.GetFullPath(Path.Combine(destination, name));
            if (!output.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException("模板包包含越界路径。");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // Overwrite is off, so a second entry with the same name throws an IOException, which
            // the sync logs as a failed pack.
            entry.ExtractToFile(output, false);
        }
    }
}
