/*
 * Turns a signed-in user's cloud product images and model photos into local files for a shoot. The
 * constructor derives a per-account cache folder from the base URL and token, and both cloud
 * clients write under it. ProductPageAsync and AssetsAsync feed a picker, and AssetSelection
 * captures the garment id, record id and hash of a chosen row. ResolveProductsAsync later
 * re-fetches those rows, checks that each hash still matches, and pulls the originals through
 * GarmentAssetCache before building batch units. ResolveModelAsync applies the same hash check to
 * one model and then picks an identity image.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Batch;

namespace AIVideoStudio.Core.Services;

/// <summary>Keeps original asset and model identifiers through local library references; display names cannot be reconstructed later.</summary>
public sealed record LibraryAssetSelection(string GarmentId, string AssetId, string Sha256);
/// <summary>
/// The hash is compared case-insensitively in ResolveModelAsync to detect a model photo that
/// changed after selection.
/// </summary>
public sealed record LibraryModelSelection(string ModelId, string Sha256);

/// <summary>Selection surface dedicated to shooting. Product parsing and originals cache stay in the existing cloud product client.</summary>
public sealed class ShootingLibrarySelection
{
    /// <summary>
    /// The folder is cacheRoot plus the first 24 hex characters of SHA-256 over base URL, newline
    /// and token, so each server and token pair gets its own cache.
    /// </summary>
    private readonly string _folder;
    private readonly string _accountScope;
    public CloudGarmentClient Products { get; }
    public CloudModelLibraryClient Models { get; }

    public ShootingLibrarySelection(HttpClient http, string baseUrl, string token, string cacheRoot)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请先登录后选择资料。");
        _folder = Path.Combine(cacheRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl + "\n" + token))).Substring(0, 24));
        _accountScope = CatalogMediaSync.AccountScope(baseUrl, token);
        Products = new CloudGarmentClient(http, baseUrl, token, _folder, null);
        Models = new CloudModelLibraryClient(http, baseUrl, token, Path.Combine(_folder, "models"));
    }

    /// <summary>
    /// Returns items, the resume offset and has_more; callers pass the returned offset back to
    /// fetch the next page.
    /// </summary>
    public async Task<JsonElement> ProductPageAsync(string search = "", string group = "", int offset = 0, CancellationToken ct = default)
    {
        var found = new List<JsonElement>();
        int cursor = Math.Max(0, offset);
        while (true)
        {
            // With a search, pages of 100 are scanned until 30 matches or a short page; without
            // one, a single page of 30 is returned. Example: searching from offset 0, a first full
            // page gives 12 matches and a second gives 20, so it returns 32 items with offset 200.
            int limit = search.Length > 0 ? 100 : 30;
            var raw = await Products.SendAsync(HttpMethod.Get, $"garments?limit={limit}&offset={cursor}" + (group.Length > 0 ? "&group_id=" + Uri.EscapeDataString(group) : ""), null, ct, null).ConfigureAwait(false);
            var page = raw.GetProperty("items").EnumerateArray().ToArray();
            cursor += page.Length;
            // Rows whose archived text is 1, true or True are dropped; an empty search matches
            // every name, because Contains of an empty string is true.
            found.AddRange(page.Where(r => { string v = CatalogProductSelection.Text(r, "archived"); return v != "1" && v != "true" && v != "True" && CatalogProductSelection.Text(r, "name").Contains(search, StringComparison.OrdinalIgnoreCase); }));
            if (page.Length != limit || search.Length == 0 || found.Count >= 30) return JsonSerializer.SerializeToElement(new { items = found, offset = cursor, has_more = page.Length == limit });
        }
    }

    public async Task<IReadOnlyList<JsonElement>> AssetsAsync(string garment, CancellationToken ct = default)
    {
        // The product is fetched only to copy its name onto each asset row.
        var product = await Products.GetAsync(garment, ct).ConfigureAwait(false);
        // Only records with a non-empty category are kept. Each one is copied into a mutable node
        // so garment_id and garment_name can be added, which AssetSelection reads later.
        return (await Products.ListAsync("garments/" + Uri.EscapeDataString(garment) + "/records?kind=ASSET", ct).ConfigureAwait(false))
            .Where(r => CatalogProductSelection.Category(r).Length > 0)
            .Select(r => { var value = System.Text.Json.Nodes.JsonNode.Parse(r.GetRawText())!; value["garment_id"] = garment; value["garment_name"] = CatalogProductSelection.Text(product, "name"); return JsonSerializer.SerializeToElement(value); })
            .ToArray();
    }

    /// <summary>
    /// garment_id comes from the field that AssetsAsync injects, and the hash comes from the row's
    /// payload.
    /// </summary>
    public static LibraryAssetSelection AssetSelection(JsonElement row) => new(CatalogProductSelection.Text(row, "garment_id"), CatalogProductSelection.Text(row, "record_id"), CatalogProductSelection.Text(CatalogProductSelection.Payload(row), "sha256"));

    /// <summary>Opens every explicitly selected original through the cache. Re-checks the stored hash so a changed cloud file cannot silently enter a shoot.</summary>
    public async Task<IReadOnlyList<PhotoBatchUnit>> ResolveProductsAsync(IReadOnlyList<LibraryAssetSelection> selected, bool single, int maxReferences, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The upper bound scales with the per-garment limit, for example 3000 entries when
        // maxReferences is 3, and it is checked before duplicates are removed.
        if (selected.Count == 0 || selected.Count > 1000 * Math.Max(1, maxReferences))
            throw new InvalidOperationException("请选择有效数量的商品图片。");
        // Duplicate garment and asset pairs collapse to the first entry, keeping that entry's
        // hash.
        var unique = selected.DistinctBy(x => (x.GarmentId, x.AssetId)).ToArray();
        if (single && unique.Select(x => x.GarmentId).Distinct().Count() != 1)
            throw new InvalidOperationException("单款只能选择一个商品。");
        if (unique.GroupBy(x => x.GarmentId).Any(g => g.Count() > maxReferences))
            throw new InvalidOperationException($"每个商品最多选择 {maxReferences} 张图片，请减少选择。");
        var records = new List<JsonElement>();
        var paths = new List<string>();
        foreach (var group in unique.GroupBy(x => x.GarmentId))
        {
            // Resolve by immutable record id rather than the first cover. Albums may contain many detail images.
            var available = await AssetsAsync(group.Key, ct).ConfigureAwait(false);
            foreach (var input in group)
            {
                // Throws if two rows share a record id. A missing row yields a default element
                // whose kind is Undefined, and the next line rejects it.
                var row = available.SingleOrDefault(x => CatalogProductSelection.Text(x, "record_id") == input.AssetId);
                if (row.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("商品图片已删除或无权访问，请重新选择。");
                var p = CatalogProductSelection.Payload(row);
                string expected = CatalogProductSelection.Text(p, "sha256");
                // The stored hash must be exactly 64 hex digits and equal the selected one.
                if (expected.Length != 64 || !expected.All(Uri.IsHexDigit) || !expected.Equals(input.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("商品图片已更新，请重新选择。");
                // Any content type other than JPEG or WebP is saved with a .png extension.
                string ext = CatalogProductSelection.Text(p, "content_type") switch { "image/jpeg" => ".jpg", "image/webp" => ".webp", _ => ".png" };
                // Files are named by hash, so identical content resolves to one cached path.
                string path = Path.Combine(_folder, "originals", expected + ext);
                paths.Add(await GarmentAssetCache.GetAsync(path, expected, c => Products.DownloadAsync(input.GarmentId, input.AssetId, c), ct).ConfigureAwait(false));
                records.Add(row);
            }
        }
        // records and paths are filled in the same order, one path per record.
        return CatalogProductSelection.Build(records, paths, _accountScope, single, maxReferences);
    }

    public async Task<(LibraryModel Model, string Path)> ResolveModelAsync(LibraryModelSelection selected, CancellationToken ct = default, bool identity = true)
    {
        var model = await Models.GetAsync(selected.ModelId, ct, false).ConfigureAwait(false);
        // Only PRIVATE models are accepted.
        if (model.Scope != "PRIVATE" || !model.Sha256.Equals(selected.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("模特照片已更新，请重新选择。");
        // Without identity, the full source photo is returned directly.
        if (!identity) return (model, await Models.PhotoAsync(model, ct).ConfigureAwait(false));
        string? storedAvatar = null;
        if (!string.IsNullOrWhiteSpace(model.AvatarSha256))
        {
            try
            {
                // Any failure other than cancellation is ignored, and the method falls through to
                // the head crop.
                storedAvatar = await Models.AvatarPhotoAsync(model, ct).ConfigureAwait(false);
                // The stored thumbnail is intentionally small. It is useful for UI, but not a good identity reference.
                if (IsLargeEnoughForIdentity(storedAvatar)) return (model, storedAvatar);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        // Prefer a head crop of the source photo; fall back to the source photo only if the crop cannot be made.
        string photo = await Models.PhotoAsync(model, ct).ConfigureAwait(false);
        // The crop runs on the thread pool so file and image work stays off the caller.
        string head = await Task.Run(() => HeadCrop.DeriveFromStandardSheet(photo, HeadCrop.DirectoryFor(photo), null, null, 0.7, 0.3, 0.65), ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(head) && File.Exists(head)) return (model, head);
        // Fallback order after a failed crop is the small stored avatar, then the avatar download,
        // then the full photo.
        if (!string.IsNullOrWhiteSpace(storedAvatar)) return (model, storedAvatar);
        if (!string.IsNullOrWhiteSpace(model.AvatarSha256))
        {
            try { return (model, await Models.AvatarAsync(model, ct).ConfigureAwait(false)); }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return (model, photo);
    }

    private static bool IsLargeEnoughForIdentity(string path)
    {
        // The long side must be at least 1000 pixels; a file that cannot be opened or decoded
        // counts as too small.
        try { using var codec = SkiaSharp.SKCodec.Create(path); return codec is not null && Math.Max(codec.Info.Width, codec.Info.Height) >= 1000; }
        catch { return false; }
    }
}
