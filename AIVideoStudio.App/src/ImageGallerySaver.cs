/*
 * Copies numbered shot files into the system gallery through the platform's Save hook and returns
 * the gallery ids keyed by shot number. Paths without a shot number or without a file on disk are
 * skipped, and a save that throws is logged without stopping the batch.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// 把取回的成片存进系统图库。存图由平台注册的 <see cref="Save"/> 完成（返回图库里的标识，
/// 存不进时返回空）；平台没有注册时什么也不存。结果按成片序号给出标识，
/// 供任务详情显示「已在图库」。
/// </summary>
internal static class ImageGallerySaver
{
    public sealed record Result(IReadOnlyDictionary<int, string> Uris);

    /// <summary>平台的图库写入：传入本地图片路径，返回图库标识；未注册时为 null。</summary>
    public static Func<string, string?>? Save { get; set; }

    public static Result SaveBatch(IEnumerable<string> paths)
    {
        var uris = new Dictionary<int, string>();
        // The hook is read once, so the whole batch uses the same delegate even if Save is
        // reassigned meanwhile.
        var save = Save;
        if (save is null) return new Result(uris);
        foreach (var path in paths)
        {
            // Only numbered shots can be keyed back onto the record.
            if (ImageShotFiles.IndexOf(path) is not { } index || !File.Exists(path)) continue;
            try
            {
                // Null or empty ids are not recorded, and two paths with the same shot number
                // leave only the later id.
                if (save(path) is { Length: > 0 } uri) uris[index] = uri;
            }
            catch (Exception ex)
            {
                Services.Logger.Write("存入图库失败：" + Path.GetFileName(path) + " · " + ex.Message);
            }
        }
        return new Result(uris);
    }
}
