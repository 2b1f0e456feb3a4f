/*
 * Lists the reusable source materials of an earlier cloud video workflow and downloads each one
 * into a local cache. GetAsync fetches the workflow record, keeps only entries with a recognised
 * role and a checked asset id, and returns them as WorkflowHistoryMaterial records, whose IsVideo
 * and Caption steer later handling and display. DownloadAsync first reuses a cached file whose
 * format signature and stored SHA-256 both match. Otherwise it streams the content with a bearer
 * token, size limit and timeout, validates it, and writes the file with its hash beside it.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record WorkflowHistoryMaterial(string AssetId, string Role, string Alias)
{
    public bool IsVideo => Role is "reference_video" or "source_video" or "prefix_video" or "continuation_video";
    public string Caption => Role switch
    {
        "identity" => "人物形象",
        "product" => "产品图",
        "end_frame" => "续写尾帧",
        "prefix_video" => "原视频",
        "continuation_video" => "末段动作参考",
        _ when IsVideo => "参考视频",
        _ => Alias.StartsWith("@Image", StringComparison.Ordinal) ? "图片 " + Alias[6..] : "参考图片"
    };
}

public sealed class WorkflowHistoryMaterialClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _token;
    private readonly string _root;
    private readonly string _folder;

    public WorkflowHistoryMaterialClient(HttpClient http, string baseUrl, string token, string cacheRoot)
    {
        _http = http;
        _baseUrl = baseUrl;
        _token = token;
        _root = _baseUrl.TrimEnd('/') + "/video-workflows";
        // The folder name is the uppercase hex SHA-256 of base URL and token joined by a newline,
        // so a different server or account uses a different cache folder.
        _folder = Path.Combine(cacheRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_baseUrl + "\n" + _token))));
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, '-' or '_'. Ids become URL path segments and file
    /// names, so slashes, dots and empty values are refused.
    /// </summary>
    private static bool Identifier(string value) =>
        value.Length is > 0 and <= 128 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public async Task<IReadOnlyList<WorkflowHistoryMaterial>> GetAsync(string workflowId, CancellationToken ct = default)
    {
        if (!Identifier(workflowId))
        {
            throw new InvalidOperationException("任务素材标识无效。");
        }
        var workflow = await new CloudVideoWorkflowClient(_http, _baseUrl, _token).SendAsync(HttpMethod.Get, workflowId, null, ct).ConfigureAwait(false);
        // A missing or non-array materials field, or more than 16 entries, is rejected as a whole
        // rather than read in part.
        if (!workflow.TryGetProperty("materials", out var materials) || materials.ValueKind != JsonValueKind.Array || materials.GetArrayLength() > 16)
        {
            throw new InvalidOperationException("原任务素材清单暂不可用，请重试。");
        }
        var result = new List<WorkflowHistoryMaterial>();
        foreach (var item in materials.EnumerateArray())
        {
            var role = Text(item, "role");
            // Entries with other or missing roles are skipped, but a kept entry with a bad asset
            // id fails the whole call.
            if (role is "identity" or "outfit" or "product" or "end_frame" or "reference_video" or "source_video" or "prefix_video" or "continuation_video")
            {
                var asset = Text(item, "assetId");
                if (!Identifier(asset))
                {
                    throw new InvalidOperationException("原任务素材标识无效，请重试。");
                }
                result.Add(new WorkflowHistoryMaterial(asset, role, Text(item, "wireAlias")));
            }
        }
        // An empty result throws, so a returned list has at least one material.
        return result.Count == 0 ? throw new InvalidOperationException("原任务素材清单为空，请重试。") : result;
    }

    /// <summary>
    /// Yields an empty string for a non-object element, a missing property or a non-string value,
    /// so a missing wireAlias becomes "".
    /// </summary>
    private static string Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? "" : "";

    private static readonly string[] Extensions = [".png", ".jpg", ".webp", ".mp4"];

    public async Task<string> DownloadAsync(WorkflowHistoryMaterial material, CancellationToken ct = default)
    {
        if (!Identifier(material.AssetId) || string.IsNullOrWhiteSpace(_token))
        {
            throw new InvalidOperationException("请登录创建此任务的账号后读取素材。");
        }
        // Only extensions matching the material kind are probed: videos look for .mp4, images for
        // .png, .jpg, then .webp. The first valid hit is returned.
        foreach (var extension in Extensions.Where(x => material.IsVideo ? x == ".mp4" : x != ".mp4"))
        {
            var path = Path.Combine(_folder, material.AssetId + extension);
            if (File.Exists(path) && File.Exists(path + ".sha256"))
            {
                var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                // A cached file counts only when its leading bytes match its extension and its
                // content hash equals the stored hex digest. A missing or stale .sha256 just leads
                // to a fresh download.
                if (Valid(bytes, extension) && Convert.ToHexString(SHA256.HashData(bytes)) == await File.ReadAllTextAsync(path + ".sha256", ct).ConfigureAwait(false))
                {
                    return path;
                }
            }
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 60-second limit covers headers and body, while the caller's token can still cancel
        // earlier.
        linked.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_root}/materials/{material.AssetId}/content");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
        byte[] data;
        // 100 MiB for videos, 50 MiB for images.
        var limit = material.IsVideo ? 100L << 20 : 50L << 20;
        {
            response.EnsureSuccessStatusCode();
            var extension = response.Content.Headers.ContentType?.MediaType switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "image/webp" => ".webp",
                "video/mp4" => ".mp4",
                _ => ""
            };
            // Rejects an unknown media type, an image type for a video material or the reverse,
            // and a declared length above the limit. An absent Content-Length passes here and is
            // capped by the read loop.
            if (extension.Length == 0 || material.IsVideo != (extension == ".mp4") || response.Content.Headers.ContentLength > limit)
            {
                throw new InvalidOperationException("素材格式或大小不符合预期，请重试。");
            }
            await using var source = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[81_920];
            for (int read; (read = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0;)
            {
                // Checked before each write, so a server that omits or understates Content-Length
                // still cannot push the buffer past the limit.
                if (memory.Length + read > limit)
                {
                    throw new InvalidOperationException("素材过大，未加载。");
                }
                memory.Write(buffer, 0, read);
            }
            data = memory.ToArray();
            // Parsed as !Valid || (length declared && mismatched). A body without the expected
            // signature, or of a different size than declared, is not cached.
            if (!Valid(data, extension) || response.Content.Headers.ContentLength is long expected && data.Length != expected)
            {
                throw new InvalidOperationException("素材下载不完整，请重试。");
            }
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, material.AssetId + extension);
            // Writing to a unique temp name and then moving it over the final path keeps partial
            // files out of the cache name. The digest is written only after the move succeeds.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, data, ct).ConfigureAwait(false);
                File.Move(temp, path, true);
                await File.WriteAllTextAsync(path + ".sha256", Convert.ToHexString(SHA256.HashData(data)), ct).ConfigureAwait(false);
            }
            finally
            {
                // Removes the temp file when the write or move failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
            return path;
        }
    }

    /// <summary>
    /// Checks only the leading signature bytes for each extension, with "ftyp" at offset 4 for MP4.
    /// An empty or any other extension is invalid.
    /// </summary>
    private static bool Valid(byte[] bytes, string extension) => extension switch
    {
        ".png" => bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 }),
        ".jpg" => bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF,
        ".webp" => bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP",
        ".mp4" => bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 4, 4) == "ftyp",
        _ => false
    };
}
