/*
 * Lists the hosted guide videos the app offers and downloads any one of them into a local cache
 * when asked. CacheAsync derives a fixed file name from the video URL and returns a cached
 * non-empty file if one exists. Otherwise it streams the response to a temporary file and moves it
 * into place.
 */
using System.Security.Cryptography;
using System.Text;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>官网 <c>GUIDE_VIDEOS</c>（与网页引导弹导同一批托管视频）。</summary>
public sealed record GuideVideo(string Id, string Title, string Summary, string Duration, string Url);

public static class GuideVideos
{
    public static readonly IReadOnlyList<GuideVideo> All =
    [
        new("bianzhuang", "换人任务 · 上身变装 + 搭配",
            "上传穿搭主图 → 添加搭配 → 指定人物 → 选参考视频 → 生成", "49 秒",
            "https://www.guide-videos.example/assets/video/guide-bianzhuang-v2.mp4"),
        new("ootd-advanced", "上身变装 OOTD · 高级版",
            "整套 OOTD 主图 + 多选搭配，人物沿用 01，不用再单独指定脸", "41 秒",
            "https://www.guide-videos.example/assets/video/guide-ootd-advanced-v2.mp4"),
        new("multi-look", "多套合集 · 4 套穿搭",
            "一次选 4 套，按图片顺序分段展示，顺序可在 02 调整", "44 秒",
            "https://www.guide-videos.example/assets/video/guide-multi-look-v2.mp4"),
        new("multi-person", "多人同框 · 两位人物",
            "每位人物各一张图 → 选两人同框的参考视频 → 人物数量要和参考一致", "38 秒",
            "https://www.guide-videos.example/assets/video/guide-multi-person-v1.mp4"),
        new("batch-photo", "拍照片 · 从商品库批量拍",
            "商品库批量选色 → 准备拍照 → 人物 / 风格 → 确认张数与费用", "1 分 48 秒",
            "https://www.guide-videos.example/assets/video/guide-batch-photo-v1.mp4"),
    ];

    /// <summary>把官网引导视频缓存到本地，避免每次打开都重新下载。</summary>
    public static async Task<string> CacheAsync(GuideVideo video, CancellationToken token)
    {
        var directory = Path.Combine(AppPaths.RootDirectory, "cache", "guide-videos");
        Directory.CreateDirectory(directory);
        // Hashing the URL with SHA-256 gives a 64-character lowercase hex name, so one URL always
        // maps to the same cache file and no URL characters reach the path.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(video.Url))).ToLowerInvariant() + ".mp4";
        var path = Path.Combine(directory, name);
        // A zero-length file counts as not cached and is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using var response = await AIVideoStudio.App.Services.HttpClient.GetAsync(video.Url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // The random temporary name keeps a cancelled or failed copy away from the final path, and
        // the overwriting move replaces any leftover file there.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var source = await response.Content.ReadAsStreamAsync(token))
        await using (var target = File.Create(temporary))
            await source.CopyToAsync(target, token);
        File.Move(temporary, path, true);
        return path;
    }
}
