using System.Security.Cryptography;
using System.Text;

namespace AIVideoStudio.Mac;

/// <summary>A product image of a Qianchuan product, downloaded into the view's cache.</summary>
internal sealed record QianchuanImageFile(string Path, int Index);

/// <summary>
/// Downloads Qianchuan product images into a cache folder, one file per URL (named by the URL's
/// SHA-256, so a second request reuses the file). A failed download gives null, so callers skip
/// that image; cancellation is passed on.
/// </summary>
internal static class QianchuanImages
{
    public static async Task<QianchuanImageFile?> DownloadAsync(HttpClient http, string folder, string url, int index, CancellationToken cancellationToken)
    {
        var path = await QianchuanThumbnails.GetAsync(http, url, folder, cancellationToken);
        return path is null ? null : new QianchuanImageFile(path, index);
    }
}

/// <summary>The list thumbnails of Qianchuan products, cached like <see cref="QianchuanImages"/>.</summary>
internal static class QianchuanThumbnails
{
    public static async Task<string?> GetAsync(HttpClient http, string url, string folder, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png" or ".webp" or ".gif")) extension = ".jpg";
        var path = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant() + extension);
        if (File.Exists(path)) return path;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(folder);
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            await using (var output = File.Create(temporary))
                await response.Content.CopyToAsync(output, cancellationToken);
            File.Move(temporary, path, true);
            return path;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException) { return null; }
        finally { try { File.Delete(temporary); } catch { } }
    }
}
