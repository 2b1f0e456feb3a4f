using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Normalises whatever the operator pasted into a links box into a Douyin or
/// TikTok URL. Deliberately pure — no I/O.
/// </summary>
public static partial class DouyinLink
{
    /// <summary>
    /// The smallest digit run accepted as a bare video id. A pasted number
    /// shorter than this is not silently turned into a fake ``/video/N`` URL.
    /// </summary>
    private const int MinBareIdLength = 10;

    /// <summary>
    /// Pulls the first http(s) URL out of free text (a share copy often wraps
    /// the bare link in extra text). The character class stops at whitespace,
    /// CJK characters and the terminators ``，。、；：！？"'<>()[]{}``.
    /// </summary>
    [GeneratedRegex("https?://[^\\s\\u4e00-\\u9fff，。、；：！？\"'<>()\\[\\]{}]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlInText();

    /// <summary>
    /// Normalises pasted text for the downloader. Bare digits become the
    /// ``https://www.douyin.com/video/{digits}`` URL; otherwise the first
    /// http(s) link in the text is taken and its host must be a supported site.
    /// </summary>
    public static bool TryNormalize(string? input, out string url, out string? error, out VideoSite site)
    {
        // Site starts as Douyin, so every early false return leaves it at Douyin.
        site = VideoSite.Douyin;
        var trimmed = input?.Trim() ?? string.Empty;
        // On failure url keeps the trimmed input, or the cut candidate once a link was found, so
        // the caller can show what was rejected.
        url = trimmed;

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = "请先粘贴抖音 / TikTok 的分享链接（整段分享文字也可以）。";
            return false;
        }

        // A bare id is promoted to the canonical video URL. Short numeric
        // strings fall through to the link search instead of becoming a fake URL.
        if (trimmed.All(char.IsAsciiDigit) && trimmed.Length >= MinBareIdLength)
        {
            url = "https://www.douyin.com/video/" + trimmed;
            site = VideoSite.Douyin;
            error = null;
            return true;
        }

        var match = UrlInText().Match(trimmed);
        if (!match.Success)
        {
            error = "这段文字里没有找到链接。请把分享链接（或整段分享文字）粘进来。";
            return false;
        }

        // The regex already stops at full-width punctuation; this removes trailing ASCII dots,
        // quotes and brackets that a share text often glues onto the end of the link.
        var candidate = match.Value.TrimEnd('。', '，', '.', ')', '）', '"', '\'');
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
        {
            url = candidate;
            error = "这条链接看起来不完整。请重新复制一次分享链接。";
            return false;
        }
        if (!VideoSites.TryDetect(uri.Host, out site))
        {
            url = candidate;
            error = $"这不像抖音或 TikTok 链接（域名是 {uri.Host}）。目前只支持 douyin.com 与 tiktok.com 的分享链接。";
            return false;
        }
        // The regex only matches http or https, so this check holds for any URL this method
        // returns.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            url = candidate;
            error = "只支持 http/https 链接。";
            return false;
        }

        url = candidate;
        error = null;
        return true;
    }

    /// <summary>Equivalent to <see cref="TryNormalize(string?, out string, out string?, out VideoSite)"/> without the site out.</summary>
    public static bool TryNormalize(string? input, out string url, out string? error)
        => TryNormalize(input, out url, out error, out _);

    /// <summary>Whether the host belongs to Douyin.</summary>
    public static bool IsDouyinHost(string? host) => VideoSites.IsHost(VideoSite.Douyin, host);

    /// <summary>
    /// Whether the URL's host is one the video downloader extracts from (抖音 or
    /// TikTok).
    /// </summary>
    public static bool IsSupportedHost(string? host) => VideoSites.TryDetect(host, out _);

    /// <summary>
    /// Pulls the digit run that follows the first ``/video/`` in the URL, or
    /// <c>null</c> when there is none.
    /// </summary>
    public static string? ExtractAwemeId(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        const string marker = "/video/";
        var index = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }
        var start = index + marker.Length;
        var end = start;
        // Only ASCII digits are taken, so "/video/123?x=1" gives "123", and a "/video/" with no
        // digits after it gives null.
        while (end < url.Length && char.IsAsciiDigit(url[end]))
        {
            end++;
        }
        return end > start ? url[start..end] : null;
    }
}
