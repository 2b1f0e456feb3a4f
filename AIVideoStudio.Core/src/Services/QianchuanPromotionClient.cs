/*
 * Reads a main account's Qianchuan shops and promoted products from the cloud service. Both public
 * reads go through GetAsync, which joins the root address with a relative path, turns any
 * non-success status into a VideoStudioException and hands back a detached JSON root.
 * GetAllProductsAsync requests pages of 100 by offset until a page is empty, the reported total is
 * reached or MaxProducts is loaded. It then flags the collection as truncated when fewer than the
 * total were read.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>A Qianchuan shop of a main account and how many of its products are in promotion.</summary>
public sealed record QianchuanShop(string Id, string Name, string DisplayName, int SelectedProductCount);

/// <summary>Products read for one main account; Truncated when more exist than were loaded.</summary>
public sealed record QianchuanProductCollection(IReadOnlyList<QianchuanProduct> Products, int Total, bool Truncated);

/// <summary>
/// 千川推广商品（按主账号 ID 读取店铺与商品）。地址默认取云端地址（AIVIDEO_CLOUD_BASE_URL 优先）。
/// 商品 JSON 是 snake_case（见 <see cref="QianchuanProduct"/>）。
/// </summary>
public sealed class QianchuanPromotionClient(HttpClient http, string? baseUrl = null)
{
    /// <summary>一次最多读这么多款；更多时结果标记 Truncated。</summary>
    public const int MaxProducts = 2000;

    /// <summary>
    /// Constructor argument first, then the environment variable, then the built-in default; the
    /// trailing slash is trimmed because every path starts with '/'.
    /// </summary>
    private readonly string _root = (baseUrl
        ?? Environment.GetEnvironmentVariable(AppSettings.BaseUrlOverrideVariable)
        ?? AppSettings.DefaultCloudBaseUrl).TrimEnd('/');

    public async Task<IReadOnlyList<QianchuanShop>> GetShopsAsync(string userId, CancellationToken cancellation = default)
    {
        var json = await GetAsync($"/qianchuan/users/{CloudRequest.Escape(userId)}/shops", cancellation).ConfigureAwait(false);
        // The name value is passed as the fallback for display_name.
        return CloudRequest.Items(json).Select(item => new QianchuanShop(
            CloudRequest.Text(item, "id"),
            CloudRequest.Text(item, "name"),
            CloudRequest.Text(item, "display_name", CloudRequest.Text(item, "name")),
            CloudRequest.Int(item, "selected_product_count"))).ToArray();
    }

    /// <summary>Reads every promoted product (of one shop when shopId is given), reporting (loaded, total).</summary>
    public async Task<QianchuanProductCollection> GetAllProductsAsync(string userId, string? shopId = null,
        Action<int, int>? progress = null, CancellationToken cancellation = default)
    {
        var products = new List<QianchuanProduct>();
        var total = 0;
        while (products.Count < MaxProducts)
        {
            // The offset is the count already kept, so each page starts after the rows read so
            // far; a null shopId sends an empty shop_id.
            var json = await GetAsync($"/qianchuan/users/{CloudRequest.Escape(userId)}/products?shop_id={CloudRequest.Escape(shopId ?? "")}"
                + $"&limit=100&offset={products.Count}", cancellation).ConfigureAwait(false);
            // Items that deserialize to null are dropped, so a page can add fewer products than
            // the response listed.
            var page = CloudRequest.Items(json)
                .Select(item => item.Deserialize<QianchuanProduct>(CloudRequest.JsonOptions))
                .OfType<QianchuanProduct>()
                .ToArray();
            // Total is re-read on every page; without a total it defaults to the loaded count
            // including this page, which ends the loop. Example: total 250 gives pages of 100, 100
            // and 50, then stops at 250.
            total = CloudRequest.Int(json, "total", products.Count + page.Length);
            products.AddRange(page);
            progress?.Invoke(products.Count, total);
            // An empty page stops the loop even when total claims more, and the result is then
            // marked Truncated.
            if (page.Length == 0 || products.Count >= total) break;
        }
        return new QianchuanProductCollection(products, total, products.Count < total);
    }

    private async Task<JsonElement> GetAsync(string path, CancellationToken cancellation)
    {
        using var response = await http.GetAsync(_root + path, cancellation).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new VideoStudioException(CloudRequest.ReadDetail(content) ?? $"千川商品读取失败：HTTP {(int)response.StatusCode}", "CloudRejected");
        // A blank body parses as an empty object; Clone keeps the element usable after the
        // document is disposed.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
        return document.RootElement.Clone();
    }
}
