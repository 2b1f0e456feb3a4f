/*
 * Keeps a per-account cache of outfit catalog entries built from the cloud garment list, and
 * stores it as a versioned JSON snapshot. RefreshAsync lists live products, reads each product's
 * asset records and attributes in parallel, turns each colour group into an entry with up to one
 * FRONT and one BACK source, and writes the snapshot. ReadCachedAsync returns that snapshot only
 * if its format version and scope key match. Before use, ResolveAsync rebuilds the entry from live
 * data, compares it with the cached one, and only then downloads originals. EnsureThumbnailAsync
 * fetches previews on its own, serialized per file path.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed class StyleOutfitCatalogIndex
{
    private const int SnapshotFormat = 2;
    /// <summary>
    /// Static and keyed by path without regard to case, so concurrent callers for the same
    /// thumbnail file share one gate, even across instances.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ThumbnailGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty JSON object, used in place of a missing attributes or report object so that later
    /// enumeration and lookups still work.
    /// </summary>
    private static readonly JsonElement Empty = JsonSerializer.SerializeToElement(new { });
    private readonly CloudGarmentClient _cloud;
    private readonly string _directory;
    private readonly string _scopeKey;
    private string SnapshotPath => Path.Combine(_directory, "metadata.json");
    /// <summary>
    /// Allows at most four concurrent metadata calls per instance. With four products in flight,
    /// each issuing two requests, up to eight requests compete for these slots.
    /// </summary>
    private readonly SemaphoreSlim _metadata = new(4, 4);
    /// <summary>
    /// Serializes refreshes so two runs never build and write the snapshot at the same time.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);

    public StyleOutfitCatalogIndex(CloudGarmentClient cloud, string cacheRoot, string accountScope)
    {
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountScope);
        _cloud = cloud;
        // The account scope is stored only as its SHA-256 hex, and that value becomes the cache
        // directory name and the scope stamp on snapshots and entries.
        _scopeKey = Hash(accountScope);
        // Resolving cacheRoot to a full path keeps the directory fixed even if the working
        // directory later changes.
        _directory = Path.Combine(Path.GetFullPath(cacheRoot), "style-outfit-catalog", _scopeKey);
    }

    public async Task<StyleOutfitCatalogSnapshot?> ReadCachedAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            // The sharing flags let other readers open the file and let it be deleted while this
            // read is in progress.
            await using var input = new FileStream(
                SnapshotPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.Asynchronous);
            var cached = await JsonSerializer.DeserializeAsync<CachedSnapshot>(input, cancellationToken: ct).ConfigureAwait(false);
            var snapshot = cached?.Snapshot;
            // The cached data is accepted only when the format version, the snapshot's scope and
            // every entry's scope equal this instance's values and no collection is null;
            // otherwise the caller gets null, as if nothing was cached.
            return cached?.FormatVersion == SnapshotFormat
                && snapshot is not null
                && snapshot.Entries is not null
                && snapshot.Failures is not null
                && snapshot.ScopeKey == _scopeKey
                && snapshot.Entries.All(e => e is not null && e.ScopeKey == _scopeKey && e.Sources is not null)
                ? snapshot
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file (an IOException), denied access or malformed JSON all count as no
            // cache rather than an error.
            return null;
        }
    }

    public async Task<StyleOutfitCatalogSnapshot> RefreshAsync(CancellationToken ct = default)
    {
        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Everything is read from the live list, so the snapshot only reflects the cloud state
            // and never merges with an earlier cache.
            var products = await LiveProductsAsync(ct).ConfigureAwait(false);
            var entries = new List<StyleOutfitCatalogEntry>();
            var failures = new List<StyleOutfitCatalogFailure>();
            var sync = new object();
            // A product that fails is logged as a failure with its name (or the fallback name) and
            // the exception text, and the other products continue. Cancellation is not caught, so
            // it aborts the whole refresh.
            await Parallel.ForEachAsync(products, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (product, token) =>
            {
                var id = Text(product, "garment_id");
                try
                {
                    var read = await ReadProductAsync(product, token).ConfigureAwait(false);
                    lock (sync) entries.AddRange(read);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lock (sync)
                        failures.Add(new StyleOutfitCatalogFailure(id, (Text(product, "name") is { Length: > 0 } name ? name : "未命名商品") + "：" + ex.Message));
                }
            }).ConfigureAwait(false);
            // No snapshot is written once cancellation has been requested.
            ct.ThrowIfCancellationRequested();
            // Parallel completion order varies, so entries are sorted by Key and failures by
            // ProductId to keep the written file the same for the same data.
            var snapshot = new StyleOutfitCatalogSnapshot(_scopeKey, DateTimeOffset.UtcNow,
                entries.OrderBy(e => e.Key, StringComparer.Ordinal).ToArray(),
                failures.OrderBy(e => e.ProductId, StringComparer.Ordinal).ToArray());
            // The snapshot is wrapped with SnapshotFormat so that ReadCachedAsync can reject files
            // written in another format.
            await GarmentVideoOutput.WriteAsync(SnapshotPath, JsonSerializer.SerializeToUtf8Bytes(new CachedSnapshot(SnapshotFormat, snapshot)), ct).ConfigureAwait(false);
            return snapshot;
        }
        finally { _refresh.Release(); }
    }

    public async Task<IReadOnlyList<StyleOutfitCatalogResolvedSource>> ResolveAsync(StyleOutfitCatalogEntry entry, CancellationToken ct = default)
    {
        ValidateScope(entry);
        // The product is looked up again live, so an entry from an old snapshot cannot download
        // sources that have since been deleted or moved to another account.
        var product = (await LiveProductsAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(p => Text(p, "garment_id") == entry.ProductId);
        if (product.ValueKind != JsonValueKind.Object) throw Changed();
        var live = (await ReadProductAsync(product, ct).ConfigureAwait(false))
            .FirstOrDefault(e => e.Key == entry.Key);
        // The entry must still match exactly: the same key, the same revision hash over the
        // product, attributes and records, and the same sources in the same order. Any edit on the
        // cloud side therefore forces a refresh.
        if (live is null || live.ProductRevision != entry.ProductRevision
            || !live.Sources.SequenceEqual(entry.Sources)) throw Changed();
        var result = new List<StyleOutfitCatalogResolvedSource>();
        foreach (var source in live.Sources)
        {
            ct.ThrowIfCancellationRequested();
            // Originals are cached under a path derived from product, asset and hash. The expected
            // SHA-256 is passed along with a download delegate that GarmentAssetCache can call.
            var path = await GarmentAssetCache.GetAsync(ImagePath("originals", live.ProductId, source), source.Sha256,
                token => _cloud.DownloadAsync(live.ProductId, source.AssetId, token), ct).ConfigureAwait(false);
            result.Add(new StyleOutfitCatalogResolvedSource(source, path));
        }
        return result;
    }

    public async Task<string> EnsureThumbnailAsync(StyleOutfitCatalogEntry entry, CancellationToken ct = default)
    {
        ValidateScope(entry);
        // Sources are built in FRONT-then-BACK order, so the thumbnail comes from the front view
        // when there is one and from the back otherwise.
        var source = entry.Sources.FirstOrDefault() ?? throw Changed();
        var path = ImagePath("thumbnails", entry.ProductId, source);
        var gate = ThumbnailGates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This check runs after the gate is acquired, so a second caller waiting on the same
            // path reuses the file the first caller wrote. A zero-length file counts as missing.
            if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
            var bytes = await _cloud.DownloadThumbnailAsync(entry.ProductId, source.AssetId, ct).ConfigureAwait(false);
            // An empty download throws instead of writing an empty file, which the check above
            // would treat as missing anyway.
            if (bytes.Length == 0) throw new InvalidOperationException("商品预览为空，请刷新后重试。");
            await GarmentVideoOutput.WriteAsync(path, bytes, ct).ConfigureAwait(false);
            return path;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Drops deleted rows and rows without a garment_id. DistinctBy keeps the first row for each
    /// id.
    /// </summary>
    private async Task<JsonElement[]> LiveProductsAsync(CancellationToken ct)
        => (await _cloud.ListAsync("garments", ct).ConfigureAwait(false))
            .Where(p => !Deleted(p) && Text(p, "garment_id").Length > 0)
            .DistinctBy(p => Text(p, "garment_id"))
            .ToArray();

    private async Task<T> MetadataAsync<T>(Func<Task<T>> request, CancellationToken ct)
    {
        await _metadata.WaitAsync(ct).ConfigureAwait(false);
        try { return await request().ConfigureAwait(false); }
        finally { _metadata.Release(); }
    }

    /// <summary>
    /// Builds one entry per colour group of a product. Returns an empty array when no group has a
    /// usable front or back source.
    /// </summary>
    private async Task<StyleOutfitCatalogEntry[]> ReadProductAsync(JsonElement product, CancellationToken ct)
    {
        var id = Text(product, "garment_id");
        // Both metadata requests start at once and each waits separately for a _metadata slot.
        var recordsTask = MetadataAsync(() => _cloud.ListAsync($"garments/{Uri.EscapeDataString(id)}/records?kind=ASSET", ct), ct);
        var attributesTask = MetadataAsync(() => _cloud.GetAttributesAsync(id, ct), ct);
        await Task.WhenAll(recordsTask, attributesTask).ConfigureAwait(false);
        var response = await attributesTask.ConfigureAwait(false);
        var attributes = ObjectProperty(response, "attributes");
        var report = ObjectProperty(response, "report");
        // Records are filtered to this product's original assets, de-duplicated and sorted by
        // record_id. The sort makes the revision hash below independent of the order the server
        // returns them in.
        var records = (await recordsTask.ConfigureAwait(false))
            .Where(r => Text(r, "garment_id") == id && IsOriginal(r))
            .DistinctBy(r => Text(r, "record_id"))
            .OrderBy(r => Text(r, "record_id"), StringComparer.Ordinal)
            .ToArray();
        var skuRecords = CatalogSkuSelection.Prepare(product, records, attributes, styleFiltered: false);
        // Any change to the product row, the attributes response or any kept record changes this
        // hash, which ResolveAsync uses to detect stale entries.
        var productRevision = Hash(product.GetRawText() + "\n" + response.GetRawText() + "\n"
            + string.Join("\n", records.Select(r => r.GetRawText())));
        var entries = new List<StyleOutfitCatalogEntry>();
        // Colours are grouped by their normalized identity, so different labels that normalize
        // alike share one entry. The placeholder label is kept apart as its own group.
        foreach (var color in CatalogSkuSelection.Choices(skuRecords).GroupBy(
                     s => s.Color == "未标注颜色" ? "未标注颜色" : CatalogColorIdentity.Normalize(s.Color),
                     StringComparer.Ordinal))
        {
            var labels = color.Select(s => s.Color).Distinct(StringComparer.Ordinal).ToArray();
            var candidates = skuRecords
                .Where(r => CatalogSkuSelection.Colors(r).Any(c => labels.Contains(c, StringComparer.Ordinal))).ToArray();
            // For each of FRONT and BACK, one candidate is chosen: cover records ("true" or
            // "True") come first, then the lowest record_id. A view with no candidate yields a
            // default element, which the ValueKind filter removes. The result holds zero, one or
            // two sources.
            var sources = new[] { "FRONT", "BACK" }.Select(view => candidates
                    .Where(r => Text(CatalogProductSelection.Payload(r), "source_view") == view)
                    .OrderBy(r => Text(r, "is_product_cover") == "true" || Text(r, "is_product_cover") == "True" ? 0 : 1)
                    .ThenBy(r => Text(r, "record_id"), StringComparer.Ordinal)
                    .FirstOrDefault())
                .Where(r => r.ValueKind == JsonValueKind.Object)
                .Select(r => new StyleOutfitCatalogSource(
                    Text(r, "record_id"),
                    SourceHash(r),
                    Text(CatalogProductSelection.Payload(r), "source_view"),
                    Hash(r.GetRawText())))
                .ToArray();
            if (sources.Length == 0) continue;
            // The displayed colour is the first matching label on the first FRONT candidate,
            // falling back to the group's first label.
            var preferred = candidates.FirstOrDefault(r => Text(CatalogProductSelection.Payload(r), "source_view") == "FRONT");
            var preferredColor = preferred.ValueKind == JsonValueKind.Object
                ? CatalogSkuSelection.Colors(preferred).FirstOrDefault(c => labels.Contains(c, StringComparer.Ordinal)) ?? labels[0]
                : labels[0];
            // The placeholder colour becomes an empty Color, which adds the color_unknown flag
            // below.
            var color0 = preferredColor == "未标注颜色" ? "" : preferredColor;
            var facts = attributes.TryGetProperty("colors", out var colors) && colors.ValueKind == JsonValueKind.Array
                ? colors.EnumerateArray().Where(c => labels.Contains(Text(c, "name"), StringComparer.Ordinal)).ToArray()
                : [];
            // Only a fact whose name equals the chosen colour is copied. With an empty Color none
            // normally matches, and the facts start from an empty object.
            var factValue = facts.FirstOrDefault(c => Text(c, "name") == color0);
            var colorFacts = factValue.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(factValue.GetRawText())!.AsObject() : new JsonObject();
            colorFacts["original_color_labels"] = JsonSerializer.SerializeToNode(
                labels.Where(c => c != "未标注颜色").ToArray());
            colorFacts["original_color_facts"] = JsonSerializer.SerializeToNode(facts);
            var uncertainty = new List<string>();
            if (color0.Length == 0) uncertainty.Add("color_unknown");
            // Attributes are never null here because ObjectProperty substitutes an empty object.
            // An empty object therefore means no saved attributes. For example, a product with
            // only a FRONT record and no attributes gets both saved_attributes_unavailable and
            // back_source_unavailable.
            if (!attributes.EnumerateObject().Any()) uncertainty.Add("saved_attributes_unavailable");
            if (sources.All(s => s.View != "FRONT")) uncertainty.Add("front_source_unavailable");
            if (sources.All(s => s.View != "BACK")) uncertainty.Add("back_source_unavailable");
            // Clone copies the attributes and report so the stored entry does not depend on the
            // parsed response.
            entries.Add(new StyleOutfitCatalogEntry
            {
                Key = CatalogSkuSelection.SkuKey(id, color.Key),
                ScopeKey = _scopeKey,
                ProductId = id,
                ProductName = Text(product, "name"),
                Color = color0,
                TargetScope = Text(product, "target_scope"),
                ProductRevision = productRevision,
                Sources = sources,
                SavedAttributes = attributes.Clone(),
                SavedReport = report.Clone(),
                ColorFacts = JsonSerializer.SerializeToElement(colorFacts),
                Uncertainty = uncertainty.ToArray(),
            });
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Accepts only undeleted top-level ASSET records that have a record_id, no parent and no (or
    /// empty) source_ids. The payload must be a product source that is not a style-aesthetic
    /// reference or a duplicate, have a FRONT or BACK view, and carry a 64-character hex SHA-256.
    /// </summary>
    private static bool IsOriginal(JsonElement row)
    {
        var payload = CatalogProductSelection.Payload(row);
        var hash = SourceHash(row);
        return Text(row, "kind") == "ASSET" && Text(row, "record_id").Length > 0 && !Deleted(row)
            && Text(row, "parent_id").Length == 0
            && (!row.TryGetProperty("source_ids", out var sources)
                || sources.ValueKind == JsonValueKind.Null
                || (sources.ValueKind == JsonValueKind.Array && sources.GetArrayLength() == 0))
            && Text(payload, "asset_type") == "PRODUCT_SOURCE"
            && Text(payload, "reference_role") != "STYLE_AESTHETIC"
            && Text(payload, "source_duplicate_of").Length == 0
            && Text(payload, "source_material_type") is "" or "PRODUCT_SOURCE"
            && Text(payload, "source_view") is "FRONT" or "BACK"
            && hash.Length == 64 && hash.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Rejects entries from another account scope, entries without a product id, and entries with
    /// no sources or more than two. All of these fail with the same changed-source error.
    /// </summary>
    private void ValidateScope(StyleOutfitCatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.ScopeKey != _scopeKey || entry.ProductId.Length == 0
            || entry.Sources is not { Length: > 0 and <= 2 })
            throw Changed();
    }

    /// <summary>
    /// File names are hashes of product, asset and upper-cased source hash, so the same source with
    /// its hash in a different letter case maps to the same file.
    /// </summary>
    private string ImagePath(string kind, string product, StyleOutfitCatalogSource source)
        => Path.Combine(_directory, kind, Hash(product + "\n" + source.AssetId + "\n" + source.Sha256.ToUpperInvariant()) + ".jpg");

    private static InvalidOperationException Changed()
        => new("商品来源已变化或当前账号无权使用，请刷新商品库并重新选择。");

    /// <summary>
    /// The hash inside the payload takes priority, and the row-level sha256 is used only when the
    /// payload has none.
    /// </summary>
    private static string SourceHash(JsonElement row)
    {
        var hash = Text(CatalogProductSelection.Payload(row), "sha256");
        return hash is { Length: > 0 } ? hash : Text(row, "sha256");
    }

    private static bool Deleted(JsonElement row)
        => Text(row, "deleted") is "1" or "2" or "true" or "True";

    private static string Text(JsonElement row, string name) => CatalogProductSelection.Text(row, name);

    private static JsonElement ObjectProperty(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property)
           && property.ValueKind == JsonValueKind.Object
            ? property : Empty;

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    internal static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Changing SnapshotFormat makes every existing cache file read as null until the next refresh.
    /// </summary>
    private sealed record CachedSnapshot(int FormatVersion, StyleOutfitCatalogSnapshot Snapshot);
}
