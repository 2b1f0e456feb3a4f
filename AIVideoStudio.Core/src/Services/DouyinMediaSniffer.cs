/*
 * Classifies request URLs seen from a site's own player as direct video links or not, using the
 * URL text alone. Score parses and filters a URL, then passes it to a Douyin or TikTok scorer.
 * Each scorer requires evidence of a video path, adds points for the extension and MIME hints, and
 * subtracts points for watermark markers. Observe scores with the Site property and keeps each
 * distinct hit. Best picks the highest score, and Reset clears the list between sessions.
 */
using System.IO;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 顺着抖音 / TikTok 的播放器发出的请求看一遍链接列表，把真正的视频直链挑出来。
///
/// 自动化协议不行（会被站点识破），所以走最笨、最稳的路 ——
/// 让站点自己的播放器跑起来，再看它都取过什么。
///
/// 只管「这条链接是不是视频」，不碰页面、不碰下载：页面归显示那边管，
/// 下载归 <see cref="VideoGrabber"/>。这样这个类不用等窗口、不用等 WebView2，
/// 喂一串 URL 进来就能返回结果，测试不需要起 UI。
/// </summary>
public sealed class DouyinMediaSniffer
{
    /// <summary>
    /// Matched with an ordinal EndsWith against the lower-cased path, so "/a/b.JS" is rejected but
    /// "/a/b.js.mp4" is not; audio types are listed too, so audio-only streams never become
    /// candidates.
    /// </summary>
    private static readonly string[] NonVideoExtensions =
    {
        ".js",".css",".json",".html",".htm",".woff",".woff2",".ttf",
        ".jpg",".jpeg",".png",".webp",".gif",".bmp",".ico",".svg",".avif",
        ".mp3",".m4a",".aac",".wav",".ogg",
    };

    /// <summary>
    /// 抖音站点下真正发 MP4 流的域名：
    /// douyinvod 是主力 CDN、douyincdn / bytecdn / pstatp 是常见扩散域名、
    /// zjcdn 与 ixigua 是西瓜视频系的源站、volccdn 是火山引擎分发。
    /// </summary>
    private static readonly string[] DouyinVideoHosts =
    {
        "douyinvod.com", "douyinpic-video", "zjcdn.com", "ixigua.com",
        "bytecdn", "pstatp.com", "douyincdn.com", "volccdn",
    };

    /// <summary>
    /// Matched with Contains against the host; "v16-webapp-prime.tiktokcdn-us.com" hits several
    /// entries but earns the 30 points only once, since Any stops at the first match.
    /// </summary>
    private static readonly string[] TiktokVideoHosts =
    {
        "webapp-prime",          // tiktokcdn-us.com/webapp-prime/video/tos/maliva/...
        "webapp.tiktokcdn",
        "tiktokcdn-us.com",
        "tiktokcdn.com",
        "tiktokv.com", "tiktokv.us",
        "byteoversea",
    };

    /// <summary>TikTok 上明确是图片 / 模块资源的域名，一律不要。</summary>
    private static readonly string[] TiktokStaticHosts =
    {
        "lf16-tiktok-web", "tiktok-web.tiktokcdn", "-web.tiktokcdn",
    };

    /// <summary>
    /// Matched with EndsWith against the host inside Score before either site scorer runs, so these
    /// hosts are rejected for both sites.
    /// </summary>
    private static readonly string[] ImageHosts =
    {
        "douyinpic.com", "douyinstatic.com", "byteimg.com",
    };

    /// <summary>
    /// Checked against host, path and query joined together, which is why one entry is a path
    /// fragment rather than a host.
    /// </summary>
    private static readonly string[] EffectHosts =
    {
        "byteeffecttos.com", "effectcdn", "/ies.fe.effect/",
    };

    /// <summary>
    /// Exposes the live list in insertion order; Observe appends to it and Reset clears it.
    /// </summary>
    public IReadOnlyList<Candidate> Candidates => _candidates;
    private readonly List<Candidate> _candidates = new();

    public VideoSite Site { get; set; }

    /// <summary>看一条请求地址。是高分视频就记下来、返回真，别的返回假。</summary>
    public bool Observe(string url)
    {
        // Scores with the Site property, so set Site before observing; any value other than TikTok
        // is scored with the Douyin rules.
        var c = Score(url, Site);
        if (c is null) return false;
        // Duplicates are compared exactly on the Uri.ToString form, so URLs that differ only in
        // parameter order or case count as different candidates; a duplicate still returns true.
        if (_candidates.Any(x => string.Equals(x.Url, c.Url, StringComparison.Ordinal)))
            return true;          // 记过了，告诉调用方「这是视频」就够了
        _candidates.Add(c);
        return true;
    }

    /// <summary>清空已记录的候选。重新下载前调用，避免用上一次会话的数据。</summary>
    public void Reset() => _candidates.Clear();

    public Candidate? Best
    {
        get
        {
            Candidate? best = null;
            // Strict greater-than means the earliest recorded candidate wins a tie; with no
            // candidates the result is null.
            foreach (var c in _candidates)
                if (best is null || c.Score > best.Score) best = c;
            return best;
        }
    }

    public bool HasCandidate => _candidates.Count > 0;

    /// <summary>判这条链接是不是视频直链，不是返回 null。只看 URL，不读内容。</summary>
    public static Candidate? Score(string? url) => Score(url, VideoSite.Douyin);

    public static Candidate? Score(string? url, VideoSite site)
    {
        // Blank, relative and non-HTTP(S) URLs are rejected before any scoring.
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme is not ("http" or "https")) return null;

        // Everything is lower-cased once here, so every later ordinal match is effectively
        // case-insensitive; whole joins host, path and query (the query keeps its leading "?") for
        // checks that may hit anywhere.
        var path  = uri.AbsolutePath.ToLowerInvariant();
        var host  = uri.Host.ToLowerInvariant();
        var query = uri.Query.ToLowerInvariant();
        var whole = host + path + query;

        // 静态资源一律不要
        foreach (var ext in NonVideoExtensions)
            if (path.EndsWith(ext, StringComparison.Ordinal)) return null;

        // 图片 CDN 整个域名都不要
        if (ImageHosts.Any(h => host.EndsWith(h, StringComparison.Ordinal)))
            return null;

        // 抖音和 TikTok 是两条不同的链：
        // 抖音从 douyinvod.com 放，TikTok 从 v16-webapp.tiktokcdn-us.com 放。
        return site == VideoSite.TikTok ? ScoreTikTok(uri, host, path, query, whole)
                                        : ScoreDouyin(uri, host, path, query, whole);
    }

    private static Candidate? ScoreDouyin(Uri uri, string host, string path, string query, string whole)
    {
        var score = 0;
        var reasons = new List<string>();
        var isVideoPath = false;

        if (path.Contains("/aweme/v1/play/", StringComparison.Ordinal))
        { score += 50; reasons.Add("抖音播放端点"); isVideoPath = true; }

        if (DouyinVideoHosts.Any(h => host.Contains(h, StringComparison.Ordinal)))
        { score += 30; reasons.Add("视频 CDN 域名 " + host); isVideoPath = true; }

        // The extension adds points but does not set isVideoPath, so a .mp4 on an unrelated host
        // scores 30 and is still rejected by the gate below.
        if (path.EndsWith(".mp4", StringComparison.Ordinal))
        { score += 30; reasons.Add(".mp4"); }
        else if (path.EndsWith(".webm", StringComparison.Ordinal) ||
                 path.EndsWith(".m4v", StringComparison.Ordinal))
        { score += 20; reasons.Add(Path.GetExtension(path)); }

        if (query.Contains("mime_type=video", StringComparison.Ordinal) ||
            query.Contains("mime=video", StringComparison.Ordinal))
        { score += 10; reasons.Add("query 里声明是 video"); isVideoPath = true; }

        // 明确不是视频的：贴纸/特效工程资源
        if (EffectHosts.Any(h => whole.Contains(h, StringComparison.Ordinal)))
            return null;

        // 只有「路径是视频」证据（端点/域名/MIME 之一）且分数为正才算候选。
        if (score <= 0 || !isVideoPath) return null;

        // 带水印的直链扣分，选片时不带水印的那条排在前面。
        // 这一步只影响分数，不改 URL。
        if (whole.Contains("download_addr", StringComparison.Ordinal) ||
            whole.Contains("playwm", StringComparison.Ordinal) ||
            whole.Contains("watermark=1", StringComparison.Ordinal))
        { score -= 40; reasons.Add("疑似带水印"); }

        // 清晰度从 URL 里能读出来的就记一笔，挑源站文件时有依据。
        var height = DeclaredResolution(query);
        // 1080 and above adds 6, 720–1079 adds 4, 480–719 adds 2, and 0 (no tier declared) adds
        // nothing; these bonuses are small next to the 30–50 point signals, so they mostly
        // separate otherwise similar links.
        if (height >= 720) { score += height >= 1080 ? 6 : 4; reasons.Add($"{height} 档"); }
        else if (height >= 480) { score += 2; reasons.Add($"{height} 档"); }

        // A candidate is returned even when the watermark penalty drives the score negative, e.g.
        // a douyinvod.com host with playwm in the URL gives 30 − 40 = −10; only Best's ranking
        // pushes it down.
        return new Candidate(uri.ToString(), score, string.Join("、", reasons));
    }

    /// <summary>
    /// TikTok 上传视频后播放器拉的 URL 长这样：
    ///
    ///   https://v16-webapp-prime.tiktokcdn-us.com/.../video/tos/maliva/tos-maliva-ve-0068c001-us/.../?mime_type=video_mp4&amp;...
    ///
    /// host 用 <c>webapp-prime</c> / <c>tiktokcdn-us.com</c> / <c>tiktokv.com</c>，
    /// 路径带 <c>/video/tos/</c>，MIME 是 <c>video_mp4</c>。
    ///
    /// 另一批候选（<c>lf16-tiktok-web-source-Umbrella.tiktokcdn-us.com</c>）
    /// 是页面自己的图片和模块，不能算视频。判据是：<c>/video/tos/</c> 路径、
    /// 视频 host 或 MIME 命中，再扣掉 tos 的图像变形，剩下的就是视频流。
    /// </summary>
    private static Candidate? ScoreTikTok(Uri uri, string host, string path, string query, string whole)
    {
        // This runs first because such hosts can also match a video host, e.g.
        // "lf16-tiktok-web-source-umbrella.tiktokcdn-us.com" contains "tiktokcdn-us.com".
        if (TiktokStaticHosts.Any(h => host.Contains(h, StringComparison.Ordinal)))
            return null;

        var score = 0;
        var reasons = new List<string>();
        var isVideoPath = false;

        if (TiktokVideoHosts.Any(h => host.Contains(h, StringComparison.Ordinal)))
        { score += 30; reasons.Add("TikTok 视频 CDN 域名 " + host); isVideoPath = true; }

        if (path.Contains("/video/tos/", StringComparison.Ordinal))
        { score += 20; reasons.Add("/video/tos/ 路径"); isVideoPath = true; }

        if (query.Contains("mime_type=video", StringComparison.Ordinal) ||
            query.Contains("mime=video", StringComparison.Ordinal))
        { score += 10; reasons.Add("query 里声明是 video"); isVideoPath = true; }

        if (path.EndsWith(".mp4", StringComparison.Ordinal))
        { score += 30; reasons.Add(".mp4"); }
        else if (path.EndsWith(".webm", StringComparison.Ordinal) ||
                 path.EndsWith(".m4v", StringComparison.Ordinal))
        { score += 20; reasons.Add(Path.GetExtension(path)); }

        // tplv- / .image? 变形 是图不是视频
        if (whole.Contains("tplv-", StringComparison.Ordinal) ||
            whole.Contains(".image?", StringComparison.Ordinal) ||
            query.Contains("x-expires=", StringComparison.Ordinal))
            return null;

        // m3u8 自适应码流要 HLS，下原链拿不到整片，先不收。
        if (path.EndsWith(".m3u8", StringComparison.Ordinal))
            return null;

        // Reached only when no image marker, x-expires= parameter or .m3u8 path was found; unlike
        // the Douyin rules, no resolution bonus is added.
        if (score <= 0) return null;
        if (!isVideoPath) return null;

        if (whole.Contains("watermark=1", StringComparison.Ordinal) ||
            whole.Contains("download_addr", StringComparison.Ordinal) ||
            whole.Contains("playwm", StringComparison.Ordinal))
        { score -= 40; reasons.Add("疑似带水印"); }

        return new Candidate(uri.ToString(), score, string.Join("、", reasons));
    }

    /// <summary>
    /// 从查询串里读「声明」的清晰度。ratio / resolution / quality / definition 几乎是
    /// 512p / 720p / 1080p 这类档位，读出来拿来排序、做日志，不拿来当实际画质。
    /// </summary>
    public static int DeclaredResolution(string? query)
    {
        // A null or empty query yields 0, which means no declared tier.
        if (string.IsNullOrEmpty(query)) return 0;
        var best = 0;
        // The leading "?" is stripped so the first key matches, and empty segments from "&&" are
        // dropped.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Skips pieces that have no "=" or an empty key.
            if (eq <= 0) continue;
            var key = part[..eq].ToLowerInvariant();
            if (key is not ("ratio" or "resolution" or "quality" or "definition")) continue;
            // A trailing p/P is trimmed, so "720p" and "720" both parse; values such as "default"
            // or "540x960" fail to parse and are ignored.
            var raw = part[(eq + 1)..].TrimEnd('p', 'P');
            // Only 240–4320 is accepted and the largest value wins, e.g.
            // "?ratio=720p&quality=1080" returns 1080 and "?resolution=60" returns 0.
            if (int.TryParse(raw, out var h) && h is >= 240 and <= 4320 && h > best) best = h;
        }
        return best;
    }

    /// <summary>
    /// Url is the Uri.ToString form, Score is the summed points and may be negative, and Reason
    /// lists the matched signals joined with "、" for logging.
    /// </summary>
    public sealed record Candidate(string Url, int Score, string Reason);
}
