using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The outcome of one downloaded Douyin clip: where it landed, what it is
/// called, its aweme id, its duration and frame size, its size on disk and a
/// free-text detail line.
/// </summary>
public sealed record DouyinDownloadResult(
    string Path,
    string Title,
    string AwemeId,
    double Seconds,
    int Width,
    int Height,
    long SizeBytes,
    string Detail);

/// <summary>
/// Plain-HTTP downloader for a captured Douyin media URL. Deliberately takes
/// no browser — the caller hands it a URL it already has and the headers that
/// should go out with the request (for example Referer and User-Agent).
/// </summary>
public sealed class DouyinDownloader
{
    /// <summary>
    /// One source clip's ceiling: 300 MB. This cap exists so one bad URL
    /// can't sit writing the disk full.
    /// </summary>
    public const long MaxBytes = 300L * 1024 * 1024;

    /// <summary>
    /// The magic-bytes sniff looks at the first 16 bytes: MP4 needs bytes
    /// 4..8, AVI needs bytes 0..11, and the WebM marker ``1a 45 df a3`` sits
    /// at bytes 0..4.
    /// </summary>
    public const int MediaMagicProbeLength = 16;

    private readonly HttpClient _http;
    private readonly Action<string>? _log;

    public DouyinDownloader(HttpClient http, Action<string>? log = null)
    {
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Streams one media URL to a fresh, deduplicated file in
    /// <paramref name="directory"/> and returns its path. A ``.part`` sibling
    /// is written first and promoted to the real name only on success, so a
    /// failed or cancelled download never leaves a truncated file that looks
    /// finished.
    /// </summary>
    public async Task<string> DownloadAsync(
        string url,
        string directory,
        string fileStem,
        IReadOnlyDictionary<string, string>? requestHeaders,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new VideoStudioException("视频地址不完整，无法下载。请重试一次。", "DouyinDownloadFailed");
        }

        Directory.CreateDirectory(directory);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (requestHeaders is not null)
        {
            foreach (var (header, value) in requestHeaders)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    request.Headers.TryAddWithoutValidation(header, value);
                }
            }
        }
        // The catch-all Accept is added after the caller's headers, so it joins any Accept the
        // caller passed rather than replacing it.
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the status, type and declared
            // length are checked before any body is read, and the body is then streamed rather
            // than buffered whole.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new VideoStudioException(
                $"下载视频失败：{exception.Message}。这类媒体地址有时效，重新下载一次通常就好。",
                "DouyinDownloadFailed",
                exception);
        }

        // The response is disposed on every path below, including the early throws for status,
        // type and size.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var reason = response.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "平台拒绝了这次下载（403）。链接可能已过期，请重新粘贴一次分享链接。"
                    : $"下载视频失败：服务端返回 {(int)response.StatusCode}。";
                throw new VideoStudioException(reason, "DouyinDownloadFailed");
            }

            // An error page behind a 200 would happily stream HTML into a file
            // named like a video. Refuse anything that isn't video or
            // octet-stream.
            var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
            // A missing Content-Type is let through; the first-bytes check after the download is
            // then the only content test.
            if (contentType is not null
                && !contentType.StartsWith("video/", StringComparison.Ordinal)
                && contentType != "application/octet-stream")
            {
                throw new VideoStudioException(
                    $"下载回来的不是视频文件（服务端给的是 {contentType}）。链接可能已失效，或抖音改版了 —— 请重新复制一次分享链接再试。",
                    "DouyinMediaNotFound");
            }

            var total = response.Content.Headers.ContentLength;
            // A declared length is only an early refusal; a missing or understated one is still
            // caught by the running count while streaming.
            if (total is { } declared && declared > MaxBytes)
            {
                throw new VideoStudioException(
                    $"这个视频有 {declared / 1024.0 / 1024:F0} MB，超过单个素材 {MaxBytes / 1024 / 1024} MB 的上限。",
                    "DouyinDownloadFailed");
            }
            var extension = ResolveExtension(response.Content.Headers.ContentType?.MediaType, uri);
            var stem = SafeStem(fileStem);
            var finalPath = UniquePath(directory, stem, extension);
            var partPath = finalPath + ".part";
            long written = 0;
            // Keep the first bytes so the finished file can be checked for the
            // ``ftyp`` box (MP4) or the EBML magic (WebM) instead of trusting
            // whatever the response headers claimed.
            var head = new byte[MediaMagicProbeLength];
            var headLength = 0;
            try
            {
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        // Only the first 16 bytes are kept, spread over reads if the first read is
                        // short. With reads of 5 and then 64 KiB, take is 5 and then 11.
                        if (headLength < head.Length)
                        {
                            var take = Math.Min(head.Length - headLength, read);
                            Array.Copy(buffer, 0, head, headLength, take);
                            headLength += take;
                        }
                        written += read;
                        // The count is checked before the write, so the .part file never holds
                        // more than MaxBytes even when the body overruns its declared length.
                        if (written > MaxBytes)
                        {
                            throw new VideoStudioException(
                                $"这个视频超过 {MaxBytes / 1024 / 1024} MB，已停止下载。", "DouyinDownloadFailed");
                        }
                        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        // Progress is reported only when a positive length was declared, and is
                        // clamped because a body longer than declared would otherwise report above
                        // 1.
                        if (total is { } expected and > 0)
                        {
                            progress?.Report(Math.Clamp(written / (double)expected, 0, 1));
                        }
                    }
                }
                // An empty body passes the loop without error and is refused here rather than
                // saved as a zero-byte clip.
                if (written == 0)
                {
                    throw new VideoStudioException("下载下来的文件是空的。链接可能已过期，请重新复制一次分享链接。", "DouyinDownloadFailed");
                }
                // Content-Type aside, the bytes themselves are the truth: an
                // error page can still arrive labelled as video.
                if (!LooksLikeMedia(head, headLength))
                {
                    throw new VideoStudioException(
                        "下载回来的不是视频文件（内容对不上）。链接可能已失效，或抖音改版了 —— 请重新复制一次分享链接再试。",
                        "DouyinMediaNotFound");
                }
                // And the extension has to agree with what arrived: a WebM
                // body is saved as ``.webm`` whatever the URL or header said.
                if (LooksLikeWebm(head, headLength))
                {
                    // A new unique path is picked rather than swapping the extension, so an
                    // existing .webm with the same stem is not taken over.
                    finalPath = UniquePath(directory, stem, ".webm");
                }
                // The overwrite flag is a backstop; UniquePath already chose a name that did not
                // exist when it was checked.
                File.Move(partPath, finalPath, overwrite: true);
            }
            catch
            {
                // Any failure, including cancellation and the size and content checks, removes the
                // partial file before the exception continues.
                TryDelete(partPath);
                throw;
            }

            _log?.Invoke($"抖音视频已下载：{finalPath}（{written / 1024.0 / 1024:F1} MB）");
            return finalPath;
        }
    }

    /// <summary>
    /// True when the leading bytes look like a media container: MP4
    /// (``ftyp``), WebM / Matroska (EBML), Ogg, FLV, or AVI. HTML pages fail
    /// every probe.
    /// </summary>
    public static bool LooksLikeMedia(byte[] head, int length)
        => LooksLikeMp4(head, length)
           || LooksLikeWebm(head, length)
           || LooksLikeOgg(head, length)
           || LooksLikeFlv(head, length)
           || LooksLikeAvi(head, length);

    /// <summary>MP4 / MOV / M4V: bytes 4..8 are ``ftyp``.</summary>
    public static bool LooksLikeMp4(byte[] head, int length)
        => length >= 8 && head[4] == 'f' && head[5] == 't' && head[6] == 'y' && head[7] == 'p';

    /// <summary>WebM / Matroska: the EBML header ``1a 45 df a3``.</summary>
    public static bool LooksLikeWebm(byte[] head, int length)
        => length >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3;

    private static bool LooksLikeOgg(byte[] head, int length)
        => length >= 4 && head[0] == 'O' && head[1] == 'g' && head[2] == 'g' && head[3] == 'S';

    private static bool LooksLikeFlv(byte[] head, int length)
        => length >= 4 && head[0] == 'F' && head[1] == 'L' && head[2] == 'V' && head[3] == 0x01;

    private static bool LooksLikeAvi(byte[] head, int length)
        => length >= 12 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
           && head[8] == 'A' && head[9] == 'V' && head[10] == 'I';

    /// <summary>
    /// The file extension for a download. A known Content-Type wins;
    /// otherwise the URL's own extension, and only when that is absent or
    /// unknown does the default ``.mp4`` apply.
    /// </summary>
    public static string ResolveExtension(string? contentType, Uri uri)
    {
        // Parameters such as "; codecs=..." are dropped before matching. Octet-stream and unknown
        // types give null so the URL extension gets a say.
        var fromType = contentType?.Split(';')[0].Trim().ToLowerInvariant() switch
        {
            "video/mp4" => ".mp4",
            "video/webm" => ".webm",
            "video/quicktime" => ".mov",
            "video/x-msvideo" => ".avi",
            "application/octet-stream" => null,
            _ => null,
        };
        if (fromType is not null)
        {
            return fromType;
        }
        var fromUrl = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        // A .m4v URL is saved as .mp4, since both are the same ftyp container; any other or
        // missing URL extension falls back to .mp4.
        return fromUrl is ".mp4" or ".webm" or ".mov" or ".m4v"
            ? (fromUrl == ".m4v" ? ".mp4" : fromUrl)
            : ".mp4";
    }

    /// <summary>
    /// Makes a clip title safe to use as a file name and clips it to 60
    /// characters.
    /// </summary>
    public static string SafeStem(string? stem, VideoSite site = VideoSite.Douyin)
    {
        // A missing title — or one that cleans down to nothing — still names
        // a recognisable clip rather than an empty string.
        var named = VideoSites.FileStemPrefix(site) + "-video";
        // Trimming here and again after cleaning means the cleaned stem never starts or ends with
        // spaces.
        var source = string.IsNullOrWhiteSpace(stem) ? named : stem!.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(source.Length);
        foreach (var character in source)
        {
            builder.Append(invalid.Contains(character) || character is '\t' or '\n' or '\r' ? '_' : character);
        }
        // Leading and trailing dots are trimmed as well, so a title such as "..." ends up as the
        // fallback name rather than a dot-only file name.
        var cleaned = builder.ToString().Trim().Trim('.').Trim();
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = named;
        }
        // Cutting at 60 can leave a trailing space, so the result is trimmed once more.
        return cleaned.Length <= 60 ? cleaned : cleaned[..60].TrimEnd();
    }

    /// <summary>
    /// Returns a path that does not exist yet, appending ``-2``, ``-3`` … when
    /// the same title already produced a file.
    /// </summary>
    public static string UniquePath(string directory, string stem, string extension)
    {
        var path = Path.Combine(directory, stem + extension);
        var counter = 2;
        // The check and the later create are separate steps, so the name is unique only as of this
        // moment. The loop never ends without a free name, and with "clip.mp4" and "clip-2.mp4"
        // present it returns "clip-3.mp4".
        while (File.Exists(path))
        {
            path = Path.Combine(directory, $"{stem}-{counter}{extension}");
            counter++;
        }
        return path;
    }

    private static void TryDelete(string path)
    {
        // Any delete failure, such as a file still locked, is swallowed so it never hides the
        // exception that caused the cleanup.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup of a failed download's ``.part`` stub.
        }
    }
}
