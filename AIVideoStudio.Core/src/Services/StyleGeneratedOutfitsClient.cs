/*
 * Fetches pages of a style's generated outfit images from the style-library endpoint and downloads
 * their thumbnails and originals into a local cache. The constructor derives a per-session folder
 * from a hash of the base URL and token. It also builds a CloudGarmentClient on the same
 * HttpClient, base URL and token, which does all media downloads. PageAsync needs a non-blank
 * token and validates each page before returning it. ThumbnailAsync and OriginalAsync check an
 * item's hash and asset id, then pass a download callback to the thumbnail or asset cache.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>「已生成的搭配图」只读列表的一页数据。</summary>
public sealed record StyleGeneratedOutfitsPage(
    [property: JsonPropertyName("items")] IReadOnlyList<StyleGeneratedOutfit> Items,
    [property: JsonPropertyName("has_more")] bool HasMore,
    [property: JsonPropertyName("next_offset")] int NextOffset);

/// <summary>「已生成的搭配图」只读列表客户端。媒体下载复用 <see cref="CloudGarmentClient"/>，
/// 按会话写入本地缓存。</summary>
public sealed class StyleGeneratedOutfitsClient
{
    private HttpClient _http;
    private string _token;
    private readonly CloudGarmentClient _media;
    private readonly string _root;
    private readonly string _cache;

    /// <param name="token">当前会话的身份令牌；空则在发请求前即提示「请先登录」。</param>
    public StyleGeneratedOutfitsClient(HttpClient http, string baseUrl, string token, string cacheRoot)
    {
        _http = http;
        _token = token;
        _media = new CloudGarmentClient(_http, baseUrl, _token, null, null);
        _root = CloudGarmentClient.Normalize(baseUrl);
        // The folder is cacheRoot/garment-cache/<first 24 hex characters of SHA-256 over baseUrl,
        // a newline and the token>/originals, so another server or token gets a separate cache;
        // the hashed folder is also the parent of the thumbnail directory.
        _cache = Path.Combine(cacheRoot, "garment-cache",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl + "\n" + _token))).Substring(0, 24), "originals");
    }

    /// <summary>读取某款式已生成搭配图的一页（每页最多 12 条）：401 提示重新登录，404 提示服务端未支持，其他非 2xx 给出状态码。</summary>
    public async Task<StyleGeneratedOutfitsPage> PageAsync(string styleId, int offset, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_token)) throw new InvalidOperationException("请先登录，再查看生成的搭配图。");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30-second limit is linked to the caller's token, so either one cancels both the send
        // and the body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // Negative offsets are sent as 0, but the validation below compares against the offset as
        // passed in.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_root}/style-library/{Uri.EscapeDataString(styleId)}/generated-outfits?limit=12&offset={Math.Max(0, offset)}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var response = await _http.SendAsync(req, timeout.Token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("服务端尚未支持生成搭配图列表，请更新服务后重试。");
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("登录已失效，请重新登录。");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"生成搭配图查询失败（{(int)response.StatusCode}），请重试。");
        var page = await response.Content.ReadFromJsonAsync<StyleGeneratedOutfitsPage>(timeout.Token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("生成搭配图列表返回了空数据。");
        // A page is rejected if it has more than 12 items, or if it claims more results while
        // next_offset does not move past the requested offset. For example, offset 12 with
        // has_more and next_offset 12 would let paging repeat the same offset.
        if (page.Items == null || page.Items.Count > 12 ||
            (page.HasMore && page.NextOffset <= offset))
            throw new InvalidOperationException("生成搭配图分页数据异常，请重试。");
        return page;
    }

    /// <summary>缩略图下载，校验后写入会话缓存旁的 generated-thumbnails 目录。</summary>
    public Task<string> ThumbnailAsync(StyleGeneratedOutfit item, CancellationToken ct)
    {
        // The hash must be exactly 64 hex digits. The asset id may hold only ASCII letters,
        // digits, '-' or '_', so it cannot carry path separators or dots.
        if (item.Sha256 is not { Length: 64 } || !item.Sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("搭配图文件校验信息不完整。");
        if (string.IsNullOrWhiteSpace(item.AssetId) || item.AssetId.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_'))
            throw new InvalidOperationException("搭配图文件编号异常。");
        // Thumbnails sit beside originals, in generated-thumbnails under the same hashed session
        // folder.
        string dir = Path.Combine(Path.GetDirectoryName(_cache)!, "generated-thumbnails");
        return GarmentThumbnailCache.GetAsync(dir, item.GarmentId, item.AssetId, item.Sha256,
            token => _media.DownloadThumbnailAsync(item.GarmentId, item.AssetId, token), ct);
    }

    /// <summary>原图下载。校验后按 asset_id 与扩展名写入会话缓存。</summary>
    public Task<string> OriginalAsync(StyleGeneratedOutfit item, CancellationToken ct)
    {
        if (item.Sha256 is not { Length: 64 } || !item.Sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("搭配图文件校验信息不完整。");
        if (string.IsNullOrWhiteSpace(item.AssetId) || item.AssetId.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_'))
            throw new InvalidOperationException("搭配图文件编号异常。");
        // Any MIME type other than JPEG or WebP, including null, is stored with a .png extension.
        string ext = item.Mime switch { "image/jpeg" => ".jpg", "image/webp" => ".webp", _ => ".png" };
        string dest = Path.Combine(_cache, item.AssetId + ext);
        // The file name is the checked asset id plus the extension; ct goes both to Task.Run and
        // to the cache call.
        return Task.Run(() => GarmentAssetCache.GetAsync(dest, item.Sha256,
            token => _media.DownloadAsync(item.GarmentId, item.AssetId, token), ct), ct);
    }
}
