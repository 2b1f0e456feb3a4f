/*
 * Resolves the local path of a look board or model photo asset, and gets its verified bytes. A
 * valid copy from an earlier cache is used first, and the shared asset cache download comes next.
 */
using System.IO; using System.Text.Json;
namespace AIVideoStudio.Core.Services;
public static class GarmentImageOutput
{
    public static string? FilePath(string root, string group, string product, JsonElement asset)
    {
        if (!asset.TryGetProperty("payload", out var p)) return null;
        var kind = p.TryGetProperty("asset_type", out var t)
            ? t.GetString() switch { "LOOK_BOARD" => "搭配图", "MODEL_PHOTO" => "模特图", _ => null } : null;
        if (kind is null) return null;
        // GetProperty throws when record_id is absent. A blank id throws an ArgumentException.
        var id = asset.GetProperty("record_id").GetString();
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("图片缺少素材编号。");
        // The extension comes from content_type, and an unknown or missing type defaults to .png.
        var ext = p.TryGetProperty("content_type", out var c) ? c.GetString() switch
        { "image/jpeg" => ".jpg", "image/webp" => ".webp", "image/gif" => ".gif", _ => ".png" } : ".png";
        return Path.Combine(MediaOutputDirectories.ForProduct(root, group, product, kind),
            MediaOutputDirectories.SafeName(id, "图片") + ext);
    }
    public static async Task<string> GetAsync(string output, string? previousCache, string sha256,
        Func<CancellationToken, Task<byte[]>> download, CancellationToken token = default)
    {
        // The earlier cache is tried only when the output is missing. An existing output goes
        // straight to the hash check in GarmentAssetCache.
        if (!File.Exists(output) &&
            await GarmentVideoOutput.CopyVerifiedAsync(previousCache, output, sha256, token).ConfigureAwait(false))
            return output;
        return await GarmentAssetCache.GetAsync(output, sha256, download, token).ConfigureAwait(false);
    }
}
