/*
 * Recognizes Douyin and TikTok hosts by domain suffix and gives per-site display names, referers,
 * page-title suffixes and file-name prefixes. Detection tries Douyin first, and on failure the out
 * value still reads Douyin, so callers must rely on the boolean result.
 */
namespace AIVideoStudio.Core.Services;
public static class VideoSites
{
    public static readonly string[] DouyinHostSuffixes = ["douyin.com", "iesdouyin.com"];
    public static readonly string[] TikTokHostSuffixes = ["tiktok.com"];
    public static bool IsHost(VideoSite site, string host) => !string.IsNullOrWhiteSpace(host) && Matches(host, site == VideoSite.TikTok ? TikTokHostSuffixes : DouyinHostSuffixes);
    public static bool TryDetect(string host, out VideoSite site)
    {
        if (IsHost(VideoSite.Douyin, host)) { site = VideoSite.Douyin; return true; }
        if (IsHost(VideoSite.TikTok, host)) { site = VideoSite.TikTok; return true; }
        site = VideoSite.Douyin; return false;
    }
    public static bool TryDetectUrl(string url, out VideoSite site)
    { site = VideoSite.Douyin; return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) && TryDetect(uri.Host, out site); }
    public static string DisplayName(VideoSite site) => site == VideoSite.TikTok ? "TikTok" : "抖音";
    /// <summary>
    /// For TikTok, the caller's page URL is kept as referer only when it is an absolute TikTok URL;
    /// otherwise the site's home page is used.
    /// </summary>
    public static string Referer(VideoSite site, string? pageUrl) => site != VideoSite.Douyin
        ? (!string.IsNullOrWhiteSpace(pageUrl) && Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri) && IsHost(VideoSite.TikTok, uri.Host) ? pageUrl : "https://www.tiktok.com/")
        : "https://www.douyin.com/";
    public static IReadOnlyList<string> TitleSuffixes(VideoSite site) => site == VideoSite.TikTok ? [" | TikTok", "- TikTok"] : [" - 抖音", "- 抖音", " - 抖音短视频", "抖音"];
    public static string FileStemPrefix(VideoSite site) => site == VideoSite.TikTok ? "tiktok" : "douyin";
    private static bool Matches(string host, string[] suffixes)
    { var h = host.Trim().TrimEnd('.').ToLowerInvariant(); foreach (var s in suffixes) if (h == s || h.EndsWith("." + s, StringComparison.Ordinal)) return true; return false; }
}
