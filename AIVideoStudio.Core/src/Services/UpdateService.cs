/*
 * Implements the desktop client's update flow against a cloud service. CheckAsync fetches the
 * update manifest, turns its "latest" object into a ClientRelease, and reports that release only
 * when Compare ranks it above CurrentVersion. DownloadAsync then streams the release's installer
 * to disk, reports progress, and verifies its SHA-256 when the manifest gives one. Both calls use
 * the injected HttpClient, and only the manifest check retries. CurrentVersion comes from the
 * static test override when it is set, and otherwise from the entry assembly's version.
 */
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>云端发布的一个客户端版本（版本号、下载地址、校验值、大小、说明、发布时间）。</summary>
public sealed record ClientRelease(
    string Version,
    string DownloadUrl,
    string? Sha256,
    long SizeBytes,
    string Notes,
    long PublishedAt)
{
    /// <summary>
    /// A size of zero, used when the manifest gives none, shows the unknown label; for example,
    /// 5,452,595 bytes shows as "5.2 MB".
    /// </summary>
    public string SizeDisplay => SizeBytes > 0 ? $"{SizeBytes / 1024.0 / 1024.0:F1} MB" : "未知大小";
}

/// <summary>
/// 桌面端自更新的"拿清单 / 比版本 / 下安装包"部分。
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Used for both the manifest request and the installer download; it is passed in and never
    /// disposed here.
    /// </summary>
    private readonly System.Net.Http.HttpClient _http;

    /// <summary>打不通云端时多试几次——网络刚切换时会碰到一次性的失败。</summary>
    public int ConnectRetryCount { get; set; } = 2;
    /// <summary>
    /// The pause between manifest attempts, and it is cut short by cancellation.
    /// </summary>
    public TimeSpan ConnectRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    public UpdateService(System.Net.Http.HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// 测试里覆盖"当前版本"用的——单测跑在测试程序集里，Version 会读到测试项目的版本，
    /// 那样所有"云端比本机新"的分支都测不到了。生产不赋值，照样读程序集自己的版本号。
    /// </summary>
    public static Func<string>? VersionOverride { get; set; }

    /// <summary>
    /// 这台机器上装着的客户端版本号。约定写成三段（7.0.1），但程序集版本也可能是
    /// "7.0.0.5" 这样的四段号（最后一段是构建计数）——两种都按"三段 + 可选构建号"算。
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            // A throwing or blank override is ignored, and the assembly version is used instead.
            try
            {
                var overridden = VersionOverride?.Invoke();
                if (!string.IsNullOrWhiteSpace(overridden)) return overridden.Trim();
            }
            catch { }
            // The entry assembly can be null under some hosts, so the version falls back to this
            // library's own assembly.
            return FormatVersion((Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version);
        }
    }

    /// <summary>把程序集版本写成三段版本号，构建号大于 0 时再加第四段。</summary>
    public static string FormatVersion(System.Version? version)
    {
        if (version is null) return "0.0.0";
        // Build is -1 when the version was declared with only two parts, so it is clamped to 0;
        // for example, Version(7,0) becomes "7.0.0".
        string baseVersion = $"{version.Major}.{version.Minor}.{(version.Build < 0 ? 0 : version.Build)}";
        return version.Revision > 0 ? $"{baseVersion}.{version.Revision}" : baseVersion;
    }

    /// <summary>问云端“有没有比这台机器新的客户端”。</summary>
    public async Task<UpdateCheckResult> CheckAsync(string cloudBaseUrl, CancellationToken cancellationToken, string? platform = null)
    {
        if (string.IsNullOrWhiteSpace(cloudBaseUrl))
            return new UpdateCheckResult(false, null, "没有配置云端地址");

        // 多平台发布：用 ?platform= 查询参数拿对应平台的最新包
        string url = cloudBaseUrl.TrimEnd('/') + "/update/manifest";
        if (!string.IsNullOrWhiteSpace(platform)) url += "?platform=" + Uri.EscapeDataString(platform);
        // The count is the total number of attempts, not extra retries: the default of 2 tries
        // twice, and 0 or a negative value still tries once.
        int attempts = Math.Max(1, ConnectRetryCount);
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                // A non-success status returns at once without retrying, because only exceptions
                // lead to another attempt.
                if (!response.IsSuccessStatusCode)
                    return new UpdateCheckResult(false, null, $"云端返回 HTTP {(int)response.StatusCode}");

                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                // A missing or non-object "latest" counts as a successful check that found no
                // release.
                if (!document.RootElement.TryGetProperty("latest", out var latest) || latest.ValueKind != JsonValueKind.Object)
                    return new UpdateCheckResult(true, null, "云端还没有发布任何版本");

                var release = ReadRelease(latest);
                if (release is null) return new UpdateCheckResult(false, null, "清单格式不对（缺版本号或下载地址）");

                // An equal or older cloud version is reported as up to date.
                bool newer = Compare(release.Version, CurrentVersion) > 0;
                return new UpdateCheckResult(true, newer ? release : null, newer ? "发现新版本 " + release.Version : "已是最新版本（" + CurrentVersion + "）");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it is never retried or turned into a failure
                // result.
                throw;
            }
            catch when (attempt < attempts)
            {
                // 那一瞬间连不上，停一下再试
                await Task.Delay(ConnectRetryDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Reached only when the last attempt throws, and it reports that attempt's error
                // together with the attempt count.
                return new UpdateCheckResult(false, null, $"检查更新失败（已试 {attempts} 次）：{ex.Message}");
            }
        }
        return new UpdateCheckResult(false, null, "检查更新失败");
    }

    private static ClientRelease? ReadRelease(JsonElement element)
    {
        // If version or downloadUrl is present but not a string, GetString throws, and CheckAsync
        // handles that like a connection failure.
        string? version = element.TryGetProperty("version", out var versionElement) ? versionElement.GetString() : null;
        string? downloadUrl = element.TryGetProperty("downloadUrl", out var urlElement) ? urlElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(downloadUrl)) return null;

        // Optional fields that are missing or of the wrong type fall back to a null hash, size 0,
        // empty notes and publishedAt 0.
        return new ClientRelease(
            version,
            downloadUrl,
            element.TryGetProperty("sha256", out var shaElement) && shaElement.ValueKind == JsonValueKind.String ? shaElement.GetString() : null,
            element.TryGetProperty("sizeBytes", out var sizeElement) && sizeElement.TryGetInt64(out var size) ? size : 0,
            element.TryGetProperty("notes", out var notesElement) && notesElement.ValueKind == JsonValueKind.String ? notesElement.GetString() ?? string.Empty : string.Empty,
            element.TryGetProperty("publishedAt", out var publishedElement) && publishedElement.TryGetInt64(out var published) ? published : 0);
    }

    /// <summary>比较版本号（去掉 v 前缀）：云端比本机新返回正数。</summary>
    public static int Compare(string a, string b)
    {
        // Strips a leading v, splits on dots and keeps only the digits of each part, so a part
        // with no digits counts as 0; for example, "v7.0.1-beta" becomes [7,0,1].
        static List<int> Parts(string value) =>
            (value ?? string.Empty).Trim().TrimStart('v', 'V')
                .Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => { var digits = new string(part.Where(char.IsDigit).ToArray()); return digits.Length > 0 ? int.Parse(digits) : 0; })
                .ToList();

        var left = Parts(a);
        var right = Parts(b);
        int count = Math.Max(left.Count, right.Count);
        while (left.Count < count) left.Add(0);
        while (right.Count < count) right.Add(0);
        for (int i = 0; i < count; i++)
        {
            // Returns the difference at the first unequal part, so only the sign carries meaning.
            if (left[i] != right[i]) return left[i] - right[i];
        }
        return 0;
    }

    /// <summary>
    /// 把安装包下到本地，<paramref name="progress">报告 0~1 的进度</paramref>，返回下完的文件路径。
    /// 云端给了 sha256 时会核对，不符就删掉文件并报错。
    /// </summary>
    public async Task<string> DownloadAsync(ClientRelease release, string targetDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetDirectory);
        // Takes the file name from the URL path, which needs an absolute URL; a path ending in a
        // slash falls back to a name built from the version.
        string fileName = Path.GetFileName(new Uri(release.DownloadUrl).AbsolutePath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "AIVIDEO-Setup-" + release.Version + ".exe";
        string target = Path.Combine(targetDirectory, fileName);

        // ResponseHeadersRead streams the body instead of buffering the whole installer in memory.
        using (var response = await _http.GetAsync(release.DownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            // Unlike CheckAsync, a bad status here throws and is not retried.
            response.EnsureSuccessStatusCode();
            // Prefers Content-Length and falls back to the manifest size; the total is 0 when
            // neither is known.
            var total = response.Content.Headers.ContentLength ?? release.SizeBytes;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // Overwrites any earlier file of the same name in the target directory.
            await using var destination = File.Create(target);
            var buffer = new byte[128 * 1024];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
                // Reports -1 when the total is unknown, and caps at 1.0 when the server sends more
                // bytes than declared.
                progress?.Report(total > 0 ? Math.Min(1.0, (double)written / total) : -1);
            }
        }

        // Without a hash, the file is returned unverified.
        if (!string.IsNullOrWhiteSpace(release.Sha256))
        {
            // Hashing runs after the using block has closed the file, and it runs on the thread
            // pool so that the caller's thread stays free.
            var actual = await Task.Run(() => Sha256Of(target), cancellationToken).ConfigureAwait(false);
            // Convert.ToHexString yields uppercase hex, so the case-insensitive comparison also
            // accepts a lowercase manifest hash.
            if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // 校验不符：删掉文件，不拿它去装。
                try { File.Delete(target); } catch { }
                // The "UpdateChecksumMismatch" code lets callers tell this failure apart; the
                // exception is thrown even if the delete above failed.
                throw new VideoStudioException(
                    $"下载的安装包校验失败，已删除。\n期望 {release.Sha256}\n实际 {actual}\n" +
                    "可能是下载中断或文件被替换 —— 请重试；若反复失败请联系管理员。",
                    "UpdateChecksumMismatch");
            }
        }
        return target;
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Hashes the whole file as a stream rather than loading it into memory.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

}
