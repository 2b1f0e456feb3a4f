/*
 * Downloads the currently published action-library ZIP into a directory and returns its path, or
 * null when the cloud answers 404. The body streams into a ".part" file with fractional progress
 * reports, then is renamed to a timestamped name, so a partly written file never carries the final
 * name.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 动作库（姿势参考图）ZIP 包的下载：取回云端当前发布的包，存到 directory 下，交给与本地 ZIP
/// 相同的导入流程。云端没有发布包时返回 null。
/// </summary>
public sealed class CloudActionLibraryClient(HttpClient http, string baseUrl, Action<string>? log = null)
{
    public async Task<string?> DownloadAsync(string directory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var root = (baseUrl ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(root))
            throw new VideoStudioException("客户端配置不完整（正常安装不会出现）。请重新安装客户端，或联系管理员。", "CloudNotConfigured");
        // ResponseHeadersRead lets the status be checked and the body streamed without buffering
        // it in memory first.
        using var response = await http.GetAsync(root + "/action-library/package.zip", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            log?.Invoke("云端暂未发布动作库。");
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new VideoStudioException(CloudRequest.ReadDetail(body) ?? $"动作库下载失败：HTTP {(int)response.StatusCode}", "CloudRejected");
        }
        Directory.CreateDirectory(directory);
        // Local time to the second; two downloads in the same second share a name, and the
        // overwriting move keeps the later one.
        var path = Path.Combine(directory, $"action-library-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        var temporary = path + ".part";
        // Without a Content-Length the total is 0 and no progress is reported at all.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(temporary))
        {
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                copied += read;
                // 40960 of 81920 bytes copied reports 0.5.
                if (total > 0) progress?.Report((double)copied / total);
            }
        }
        // Runs after both streams are disposed, so the file is closed; if copying throws, the
        // ".part" file is left behind and nothing is renamed.
        File.Move(temporary, path, true);
        log?.Invoke($"动作库已下载：{Path.GetFileName(path)}（{new FileInfo(path).Length} 字节）");
        return path;
    }
}
