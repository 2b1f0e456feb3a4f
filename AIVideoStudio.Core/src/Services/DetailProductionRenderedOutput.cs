/*
 * Turns a layout result JSON into a list of output files under the work directory's rendered
 * folder, each with its SHA-256 hash and a category. Entries are read in the order preview,
 * archive, slices, main images. Any missing property, bad path or missing file throws, and the
 * result must include an archive and at least one slice or main image.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionRenderedOutput
{
    public static async Task<LocalDetailOutputResult> CreateAsync(
        JsonElement result,
        string workDirectory,
        CancellationToken token = default)
    {
        if (result.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(workDirectory) || !Path.IsPathFullyQualified(workDirectory))
            throw new ArgumentException("排版结果和本机工作目录无效。", nameof(result));
        var root = Path.GetFullPath(Path.Combine(workDirectory, "rendered"));
        var prefix = root + Path.DirectorySeparatorChar;
        var files = new List<LocalDetailOutputFile>();
        async Task AddAsync(string relative, string category, int? width = null, int? height = null)
        {
            // Names must be relative and use forward slashes; rooted paths and backslashes are
            // refused before any path is built.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains('\\'))
                throw new InvalidDataException("排版结果包含无效文件名。");
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // After GetFullPath resolves "..", the path must still start with the rendered folder
            // plus a separator, so "../x.jpg" is rejected.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                throw new InvalidDataException("排版结果包含缺失或越界文件。");
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The hash is the lowercase hex of the file's SHA-256, read asynchronously so the
            // token can cancel it.
            var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, token).ConfigureAwait(false)).ToLowerInvariant();
            files.Add(new LocalDetailOutputFile(Path.GetFileName(path), path, hash, category, width, height));
        }
        await AddAsync(result.GetProperty("preview").GetString() ?? "", "PREVIEW").ConfigureAwait(false);
        await AddAsync(result.GetProperty("archive").GetString() ?? "", "ARCHIVE").ConfigureAwait(false);
        foreach (var slice in result.GetProperty("slices").EnumerateArray())
            await AddAsync(slice.GetProperty("filename").GetString() ?? "", "DETAIL",
                slice.GetProperty("width").GetInt32(), slice.GetProperty("height").GetInt32()).ConfigureAwait(false);
        foreach (var image in result.GetProperty("main_images").EnumerateArray())
            await AddAsync(image.GetProperty("filename").GetString() ?? "", "MAIN",
                image.GetProperty("width").GetInt32(), image.GetProperty("height").GetInt32()).ConfigureAwait(false);
        // The archive is required separately from the images, so a result with only a preview and
        // an archive, or with images but no archive, is rejected.
        if (files.All(file => file.Category != "ARCHIVE") || files.Count(file => file.Category is "DETAIL" or "MAIN") == 0)
            throw new InvalidDataException("排版输出没有可导出的图片或切片。");
        return new LocalDetailOutputResult(root, "detail-production", "product", files);
    }
}
