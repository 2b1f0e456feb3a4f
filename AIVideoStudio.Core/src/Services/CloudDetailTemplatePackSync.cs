/*
 * Brings an account scope's cloud detail-template packs into the local private template store.
 * SyncAsync lists the packs, first removes stored cloud packs whose ids are not in the list, then
 * handles each pack newer than its stored copy. For each such pack it checks the renderer version
 * and layout, downloads the zip into a fresh work folder, extracts it under limits, reads a brand
 * and imports the folder. Caught error kinds are logged and skip one pack, cancellation rethrows,
 * and the work folder is deleted afterwards.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class CloudDetailTemplatePackSync
{
    /// <summary>
    /// Extraction aborts on the first entry whose extension is not in this set; case is ignored,
    /// and a file with no extension fails.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".json", ".md", ".png", ".jpg", ".jpeg", ".webp" };
    private const int MaxEntries = 2000;
    /// <summary>
    /// Cap on the summed uncompressed entry sizes: 40 × 1024 × 1024 = 41,943,040 bytes.
    /// </summary>
    private const long MaxExpandedBytes = 40L * 1024 * 1024;
    /// <summary>
    /// Returns the number of removed packs plus updated packs; a blank ownerEmail returns 0 before
    /// any request is made.
    /// </summary>
    public static async Task<int> SyncAsync(HttpClient http, AppSettings settings, string? accountScope, string? ownerEmail, Action<string>? log, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(ownerEmail)) return 0;
        var client = new CloudDetailTemplatePackClient(http, () => settings, log);
        IReadOnlyList<CloudDetailTemplatePack> packs;
        try { packs = await client.ListAsync(token).ConfigureAwait(false); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException) { log?.Invoke($"云端模板库读取失败，沿用本机模板：{error.Message}"); return 0; }
        var root = Path.Combine(AppPaths.RootDirectory, "detail-production", "cloud-template-downloads");
        Directory.CreateDirectory(root);
        // Removal runs before any download and seeds changed, so the result counts both removals
        // and updates; ids are compared case-sensitively.
        int changed = PrivateDetailTemplateStore.RemoveCloudPacksNotIn(accountScope, packs.Select(p => p.PackId).ToHashSet(StringComparer.Ordinal));
        if (changed > 0) log?.Invoke($"已移除 {changed} 个云端已停用的详情模板。");
        foreach (var pack in packs)
        {
            token.ThrowIfCancellationRequested();
            if (PrivateDetailTemplateStore.CloudPackVersion(accountScope, pack.PackId) >= pack.Version) continue;
            // Each pack gets its own GUID-named folder, which the finally block deletes even when
            // a skip below leaves through continue.
            var work = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
            try
            {
                // MinRendererVersion may be null; RendererAtLeast treats null or blank as no
                // requirement.
                if (!RendererAtLeast(pack.MinRendererVersion!)) { log?.Invoke($"云端模板「{pack.Name}」需要更高的客户端版本（渲染器 {pack.MinRendererVersion}），已跳过。请升级客户端。"); continue; }
                if (!string.Equals(pack.LayoutId, "hu-original-v1", StringComparison.Ordinal)) { log?.Invoke($"云端模板「{pack.Name}」使用当前客户端不支持的布局 {pack.LayoutId}，已跳过。"); continue; }
                var zipPath = Path.Combine(work, "pack.zip");
                await client.DownloadAsync(pack, zipPath, token).ConfigureAwait(false);
                var extracted = Path.Combine(work, "pack"); Directory.CreateDirectory(extracted);
                ExtractSafely(zipPath, extracted);
                if (!File.Exists(Path.Combine(extracted, "template.json"))) throw new InvalidDataException("云端模板包缺少 template.json。");
                var brand = ReadBrand(extracted);
                PrivateDetailTemplateStore.ImportCloudPack(accountScope, ownerEmail!, extracted, pack.PackId, pack.Version, pack.LayoutId, pack.Name, brand);
                changed++; log?.Invoke($"云端模板「{pack.Name}」已更新到 v{pack.Version}。");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or HttpRequestException) { log?.Invoke($"云端模板「{pack.Name}」同步失败：{error.Message}"); }
            finally { try { Directory.Delete(work, true); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
        }
        return changed;
    }
    /// <summary>
    /// Compares the client renderer version, fixed at "1", with a minimum component by component,
    /// padding the shorter one with zeros: "1.0.0" passes as equal, "0.9" passes because 1 &gt; 0,
    /// and "1.2" fails because 0 &lt; 2.
    /// </summary>
    private static bool RendererAtLeast(string minimum)
    {
        // Drops any suffix after '-' or '+', and turns non-numeric or negative parts into 0, so
        // "2-beta" becomes [2] and "1.x" becomes [1, 0].
        static int[] Parts(string value) => value.Trim().Split('-', '+')[0].Split('.', StringSplitOptions.RemoveEmptyEntries).Select(part => int.TryParse(part, out var n) && n >= 0 ? n : 0).ToArray();
        if (string.IsNullOrWhiteSpace(minimum)) return true;
        var current = Parts("1");
        var needed = Parts(minimum);
        var count = Math.Max(current.Length, needed.Length);
        for (var index = 0; index < count; index++)
        {
            var left = index < current.Length ? current[index] : 0;
            var right = index < needed.Length ? needed[index] : 0;
            if (left != right) return left > right;
        }
        return true;
    }
    /// <summary>
    /// Writes every file entry under destination or throws InvalidDataException; files written
    /// before a throw are left for the caller's work-folder cleanup.
    /// </summary>
    private static void ExtractSafely(string zipPath, string destination)
    {
        using (var archive = ZipFile.OpenRead(zipPath))
        {
            if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("云端模板包文件过多。");
            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                if (name.Length == 0 || name.EndsWith('/')) continue;
                // Empty segments catch leading slashes and doubled separators such as "a//b".
                if (Path.IsPathRooted(name) || name.Split('/').Any(part => part is "" or "." or "..")) throw new InvalidDataException("云端模板包包含越界路径。");
                if (!AllowedExtensions.Contains(Path.GetExtension(name))) throw new InvalidDataException("云端模板包包含不支持的文件。");
                // Uses each entry's declared uncompressed length: with 30 MiB and 15 MiB entries,
                // the total reaches 45 MiB at the second entry, which throws before that entry is
                // written.
                expanded += entry.Length; if (expanded > MaxExpandedBytes) throw new InvalidDataException("云端模板包解压后超过 40 MiB。");
                var output = Path.GetFullPath(Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar)));
                if (!output.StartsWith(Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("云端模板包包含越界路径。");
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                using var source = entry.Open();
                // CreateNew throws IOException when two entries resolve to the same file, and
                // SyncAsync logs that as a failure of the pack.
                using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(target);
            }
        }
        foreach (var file in Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories))
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("云端模板包不能包含链接文件。");
    }
    /// <summary>
    /// Reads a string "brand" from catalog.json, then from template.json; a missing file,
    /// unparsable JSON or a non-string value falls through to the next file, and the result is
    /// empty if neither has one.
    /// </summary>
    private static string ReadBrand(string directory)
    {
        foreach (var name in new[] { "catalog.json", "template.json" })
        {
            var path = Path.Combine(directory, name); if (!File.Exists(path)) continue;
            try { using var doc = JsonDocument.Parse(File.ReadAllText(path)); if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("brand", out var value) && value.ValueKind == JsonValueKind.String) return value.GetString() ?? string.Empty; }
            catch (JsonException) { }
        }
        return string.Empty;
    }
}
