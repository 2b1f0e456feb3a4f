/*
 * Prepares a styled outfit photo session under a budget of ten reference images, and makes cached
 * analysis previews of user-chosen media. PrepareAsync first validates the framing plan. For a
 * look board with an archived session it checks identity, headless mode and auxiliary references,
 * then reuses the frozen outfit. Otherwise it counts the identity, target, style, auxiliary and
 * locked-product images against the ten slots and fills what is left with style-library companions
 * or catalog picks. It then hands the inputs either to the fast observation path, retried once on
 * listed failures, or to the slow authoring path with a ten-minute watchdog. Cached sessions,
 * catalog snapshots and previews are keyed by the account scope string that ScopeFor builds.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using AppServices = AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

/// <summary>Runs the remote-authored outfit and shot plan under a client-only ten-image budget.</summary>
public static partial class ClientStyleOutfitPreparation
{
    /// <summary>
    /// Manifest stored next to each analysis preview; a cached preview is reused only while its
    /// source hash, transform label and preview hash all match.
    /// </summary>
    private sealed record AnalysisDerivativeReceipt(string SourceSha256, string Transform, string PreviewSha256);

    /// <summary>
    /// One single-slot semaphore per analysis directory, keyed by the full path case-insensitively,
    /// so concurrent calls for the same source bytes in this process build the preview one at a
    /// time.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> AnalysisGates = new(StringComparer.OrdinalIgnoreCase);
    private const string FastObservationModel = "qwen3.8-max";
    /// <summary>
    /// Constraint keys that only affect the camera, framing or output; they are removed from the
    /// catalog selection evidence so changing them leaves that evidence unchanged.
    /// </summary>
    private static readonly HashSet<string> CameraOnlyConstraints = new(StringComparer.OrdinalIgnoreCase)
    {
        "Capture", "CaptureLook", "Framing", "FramingPlan", "BackgroundStartIndex", "FixedActions", "BoardPurpose", "NewOutfitVariant",
        "Camera", "CameraAngle", "AspectRatio", "Resolution", "ShotCount", "PhotoCount", "OutputSize"
    };

    /// <summary>Client cache directory for style-outfit sessions.</summary>
    public static string CacheRoot => Path.Combine(AppPaths.RootDirectory, "style-outfit");

    /// <summary>The cloud environment, account and subaccount identity that scopes cached sessions.</summary>
    public static string AccountScope => ScopeFor(AppServices.Settings);

    /// <summary>
    /// Builds "environment|account|subaccount". The account is the main account id when set,
    /// otherwise the uppercase hex SHA-256 of the account token (hashing an empty string when the
    /// token is null); the subaccount falls back to "main". The environment variable takes
    /// precedence over the saved base URL.
    /// </summary>
    private static string ScopeFor(AppSettings settings)
    {
        var token = settings.CloudAccountToken;
        var account = settings.CloudMainAccountId?.ToString()
            ?? Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token ?? "")));
        var environment = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? settings.CloudBaseUrl ?? "https://cloud-lab.example:18444/cloud";
        return string.Join("|", environment, account, settings.CloudSubaccountId?.ToString() ?? "main");
    }

    /// <summary>
    /// Same precedence as in ScopeFor: environment variable first, then the saved setting, then the
    /// built-in default.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? AppServices.Settings.CloudBaseUrl ?? "https://cloud-lab.example:18444/cloud";

    /// <summary>Reuses an untampered accepted board by product/style binding; otherwise observes and authors.</summary>
    public static async Task<StyleOutfitPreparedSession> PrepareAsync(
        CreativeDirection direction,
        IReadOnlyList<string> targets,
        CatalogGenerationSource? source,
        string identityPath,
        bool headless,
        int count,
        IReadOnlyList<string> stylePaths,
        IReadOnlyList<StyleOutfitAuthority> auxiliary,
        IReadOnlyDictionary<string, string> constraints,
        string targetFacts,
        bool isLookBoard,
        string variantKey,
        Action<string> log,
        CancellationToken ct,
        string? originalBoardPath = null,
        ClientStyleOutfitRuntime? runtime = null,
        bool allowGeneratedIdentity = false,
        IReadOnlyList<StyleOutfitProduct>? lockedProducts = null)
    {
        // Runs before anything else, so a bad shot count or framing plan fails even when an
        // archived board would have been reused.
        var framingPlan = ReadFramingPlan(constraints, count);
        // Callers may inject a runtime; otherwise one is built from the current app settings.
        runtime ??= CreateRuntime(log);
        var scope = runtime.AccountScope;
        var cache = runtime.CacheDirectory;
        var author = runtime.Author;
        // Archive reuse applies only to look boards tied to a catalog source; the archive is
        // looked up by scope, asset id and the original board path, or the first target when none
        // is given.
        if (isLookBoard && source is not null)
        {
            var archived = await StyleOutfitBoardArchive.LoadAsync(cache, scope, source.AssetId, originalBoardPath ?? targets[0], ct);
            if (archived is not null)
            {
                // The identity check is skipped when headless or when no identity path is given. A
                // board made with a generated identity matches only if the request says the
                // identity was taken from the target; otherwise the file hash must equal the
                // archived identity hash.
                if (!headless && !string.IsNullOrWhiteSpace(identityPath))
                {
                    var fromTarget = constraints.TryGetValue("IdentityFromTarget", out var fromTargetValue)
                        && bool.TryParse(fromTargetValue, out var continuedFromTarget) && continuedFromTarget;
                    var sameIdentity = archived.Inputs.GeneratedIdentity
                        ? fromTarget
                        : string.Equals(Hash(identityPath), archived.Inputs.IdentitySha256, StringComparison.OrdinalIgnoreCase);
                    if (!sameIdentity)
                        throw new InvalidOperationException("此搭配图已绑定其他人物，请先为当前人物重新搭配。");
                }
                if (headless != archived.Inputs.Headless)
                    throw new InvalidOperationException("当前人物模式与这张搭配图不一致，请重新搭配后拍摄。");
                // Each requested auxiliary reference must appear in the archive with the same id,
                // role and image hash. Archived extras that were not requested are allowed.
                foreach (var authority in auxiliary)
                {
                    var sameAuthority = (archived.Inputs.Auxiliary ?? Array.Empty<StyleOutfitAuthority>()).Any(saved =>
                        saved.Id == authority.Id && saved.Role == authority.Role && saved.Image.Sha256.Equals(authority.Image.Sha256, StringComparison.OrdinalIgnoreCase));
                    if (!sameAuthority)
                        throw new InvalidOperationException("本次指定的背景、妆发或身体参考与搭配图的冻结方案不同，请先用这些设置重新搭配。");
                }
                // Request constraints override archived capture constraints key by key (see
                // Merge), while products, colours and wear states stay as archived.
                var describedInputs = archived.CreatePhotoInputs(count) with
                {
                    CaptureConstraints = Merge(archived.Inputs.CaptureConstraints, constraints),
                    RequirePhotographyPlan = true, FramingPlan = framingPlan
                };
                log("复用这张搭配图的整套商品、颜色、穿着状态和素材编号，只编排本次镜头。");
                return await new StyleOutfitSessionPreparation().PrepareAsync(describedInputs, archived.IdentityPath,
                    JsonSerializer.Serialize(direction, StyleOutfitAuthoring.JsonOptions), Path.Combine(cache, "sessions"), scope, author, ct);
            }
            // A look board with no archive falls through to the full preparation below, with
            // isLookBoard still blocking companion selection.
            log("旧搭配图没有结构化会话记录，按整套视觉商品锁定，不重选搭配品。");
        }
        // A generated identity is used only when it is allowed, the shoot is not headless and no
        // identity path was given; in that case a missing identity file does not block the shoot.
        var generatedIdentity = allowGeneratedIdentity && !headless && string.IsNullOrWhiteSpace(identityPath);
        if (!headless && !generatedIdentity && (string.IsNullOrWhiteSpace(identityPath) || !File.Exists(identityPath)))
            throw new InvalidOperationException("请先选择拍摄人物；风格参考不能代替人物身份。");

        // Target clothing remains a required product.
        var targetImages = targets.Select((path, i) => Image("target-" + i, path)).ToArray();
        // Catalog products keep their garment id; uploaded products are keyed by the hash of their
        // first target image.
        var productId = source?.GarmentId ?? "uploaded-product:" + targetImages[0].Sha256;
        // Missing style files are dropped and duplicate paths, compared case-insensitively, are
        // removed before ids "style-0", "style-1"… are assigned, so ids follow the surviving
        // order.
        var references = stylePaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Select((p, i) => Image("style-" + i, p)).ToArray();
        if (references.Length == 0)
            throw new InvalidOperationException("风格拍摄缺少可用的摄影参考，请重新选择风格。");

        // With an observation author, at most one style reference is sent, which frees budget for
        // the other images.
        if (runtime.ObservationAuthor is not null)
            references = CapRefBudget(references, log);
        // Auxiliary references share the ten-image budget with identity, target, style and locked product images;
        // when they do not fit, only the first reference of each role is kept.
        if (auxiliary.Count > 1)
        {
            // Example: identity 1, target 1, style 1 leaves 7; with 2 locked product images 5
            // slots remain, so 6 auxiliary references in 3 roles are cut to the first of each
            // role, 3 in all.
            var geometryCapacity = 10 - (headless ? 0 : 1) - targetImages.Length - references.Length;
            var occupiedProductImages = lockedProducts?.Sum(product => product.Images.Count) ?? 0;
            var authorityCapacity = geometryCapacity - occupiedProductImages;
            if (auxiliary.Count > authorityCapacity)
            {
                var retained = auxiliary.GroupBy(a => a.Role, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(group => group.Take(1)).ToArray();
                if (retained.Length < auxiliary.Count)
                    log($"参考图预算：辅助参考 {auxiliary.Count} 张只保留各类型第一张（{retained.Length} 张）。");
                auxiliary = retained;
            }
        }
        // Slots left for companion or catalog images after every fixed image is counted. Example:
        // identity 1, two targets, three style references, two auxiliary and four locked images
        // gives 10-1-2-3-2-4 = -2, so the error reports 12 images.
        var remaining = 10 - (headless ? 0 : 1) - targetImages.Length - references.Length - auxiliary.Count;
        var lockedImages = lockedProducts?.Sum(product => product.Images.Count) ?? 0;
        var slots = remaining - lockedImages;
        if (slots < 0) throw new InvalidOperationException($"参考图超过十张上限（当前 {10 - slots} 张），请减少风格参考、背景板或目标图后重试。");

        // Pairing products come from the style library (not the catalog), so fetch only when not a board.
        var styleItems = direction.Companions?
            .Where(i => !string.IsNullOrWhiteSpace(i.ItemId) && i.Sha256.Length == 64)
            .GroupBy(i => i.ItemId).Select(g => g.First()).ToArray() ?? Array.Empty<StyleLibraryItem>();
        // Style-library companions take precedence over catalog retrieval. Catalog retrieval runs
        // only with no usable companions and no observation author, and neither runs for look
        // boards or with no free slot.
        var styleCompanions = !isLookBoard && slots >= 1 && styleItems.Length > 0;
        var useCatalog = !isLookBoard && slots > 0 && !styleCompanions && runtime.ObservationAuthor is null;
        var index = useCatalog ? new StyleOutfitCatalogIndex(runtime.Catalog, cache, scope) : null;
        var snapshot = useCatalog ? await index!.ReadCachedAsync(ct) : null;
        // The catalog snapshot is refreshed when none is cached or the cached one is older than 15
        // minutes.
        if (useCatalog && (snapshot is null || DateTimeOffset.UtcNow - snapshot.SavedAt > TimeSpan.FromMinutes(15)))
        {
            log("读取商品库已有廓形、版型、长度和颜色资料（不批量下载原图）…");
            snapshot = await index!.RefreshAsync(ct);
        }
        // Replaces the target images with copies carrying a verified view, and produces the target
        // facts JSON used for role detection and as product evidence.
        var target = TargetEvidence(source, targetImages, targetFacts, isLookBoard, snapshot);
        targetImages = target.Images;

        // The selected product is always first and marked required; locked products follow it.
        var products = new List<StyleOutfitProduct>
        {
            new(productId, "Selected actual product", targetImages, target.Facts, true, StyleOutfitProductOrigin.CatalogColor),
        };
        foreach (var locked in lockedProducts ?? Array.Empty<StyleOutfitProduct>())
        {
            // A locked product must be required, carry a locked role and at least one image, and
            // must not repeat the id of the target or an earlier locked product; any failure
            // aborts the whole preparation.
            if (!locked.Required
                || string.IsNullOrWhiteSpace(locked.LockedRole)
                || locked.Images.Count == 0
                || products.Any(product => product.ProductId == locked.ProductId))
                throw new InvalidOperationException("配对商品锁定资料不完整，请重新选择配对商品。");
            products.Add(locked);
        }
        // Evidence passed to session preparation; it includes the variant key, so different
        // variants of the same direction give different evidence.
        var evidence = JsonSerializer.Serialize(new { direction, constraints, variantKey }, StyleOutfitAuthoring.JsonOptions);
        if (styleCompanions)
        {
            // Choose locally from the style library only; the catalog is not scanned.
            string? targetRole = null;
            try
            {
                // The target role comes from attributes.category in the target facts; if that JSON
                // cannot be parsed, or the property is missing, the role stays null.
                using var doc = JsonDocument.Parse(target.Facts);
                if (doc.RootElement.TryGetProperty("attributes", out var attrs) && attrs.TryGetProperty("category", out var category))
                    targetRole = StyleCompanionBinding.RoleForCategory(category.GetString());
            }
            catch (JsonException) { }
            // The seed comes from the variant key plus the product id, so the same product and
            // variant choose the same companions on every run.
            var bindingKey = string.IsNullOrWhiteSpace(variantKey) ? productId : variantKey + "|" + productId;
            var bindingSeed = string.IsNullOrWhiteSpace(bindingKey) ? 0 : StyleCompanionBinding.StableSeed(bindingKey);
            // Companions are capped so the product list holds at most eight entries; later
            // failures can only shrink the chosen set.
            var choices = slots >= 1 ? StyleCompanionBinding.SelectForShoot(styleItems, targetRole, bindingSeed, target.Facts)
                .Take(Math.Max(0, 8 - products.Count)).ToList() : new List<(StyleLibraryItem Item, string Reason)>();
            if (slots <= 0 && styleItems.Length > 0)
                log("参考图预算：其余参考已占满十张，本次不加搭配品附件。");
            log($"风格搭配品：从风格库 {styleItems.Length} 件里本地选取 {Math.Min(choices.Count, Math.Max(0, slots))} 件，不扫描商品库。");

            var styleClient = runtime.StyleLibrary;
            foreach (var (item, reason) in choices)
            {
                if (slots == 0) break;
                try
                {
                    // Public styles fetch the companion photo through the library style id,
                    // falling back to the direction id; private styles use the account's own
                    // accessory photo.
                    var path = direction.IsPublic
                        ? await styleClient.PublicAccessoryPhotoAsync(direction.LibraryStyleId ?? direction.Id, item, false, ct)
                        : await styleClient.AccessoryPhotoAsync(item, false, ct);
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                    var image = Image("style-item-" + item.ItemId, path);
                    // A companion is used only if the downloaded bytes hash to the SHA-256
                    // recorded in the style library; otherwise it is skipped and costs no slot.
                    if (!image.Sha256.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        log("风格搭配品原图已变化，已跳过（" + item.Name + "）。");
                        continue;
                    }
                    // Companions are added as optional products with one image each, so each one
                    // uses exactly one slot.
                    products.Add(new StyleOutfitProduct(
                        item.ItemId, item.Name,
                        new[] { image },
                        JsonSerializer.Serialize(item),
                        false, StyleOutfitProductOrigin.StyleLibraryItem));
                    slots--;
                }
                catch (Exception error)
                {
                    log("风格搭配品读取失败（" + item.Name + "）：" + error.Message);
                }
            }
        }
        else if (useCatalog)
        {
            if (!snapshot!.IsComplete) log($"商品库有 {snapshot.Failures.Length} 款资料暂不可用，本次不把它们当作已排除的候选。");
            // Selection evidence for retrieval. The identity hash is blank when headless or
            // generated; constraints are sorted by key with camera-only keys removed, so the
            // serialized text depends only on outfit-relevant input.
            var selectionEvidence = JsonSerializer.Serialize(new
            {
                direction, target = target.Facts, targetIdentitySha256 = headless || generatedIdentity ? "" : Hash(identityPath),
                headless, generatedIdentity, requestConstraints = constraints
                    .Where(pair => !CameraOnlyConstraints.Contains(pair.Key))
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value)
            }, StyleOutfitAuthoring.JsonOptions);
            var retrievalReferences = targetImages.Concat(references).ToArray();
            // Asks for at most four ranked entries, fewer when fewer slots are free.
            var ranked = await new StyleOutfitCatalogRetrieval().RetrieveAsync(snapshot, new[] { productId }, Math.Min(4, slots),
                selectionEvidence, retrievalReferences, Path.Combine(cache, "retrieval"), scope, author, ct);
            foreach (var entry in ranked)
            {
                if (slots == 0) break;
                // Each ranked entry uses at most one resolved image, so slots drop by zero or one
                // per entry.
                var resolved = (await index!.ResolveAsync(entry, ct)).Take(1).ToArray();
                var images = resolved.Select(r => Image("catalog-" + r.Source.AssetId, r.Path, r.Source.View.ToLowerInvariant())).ToArray();
                products.Add(new StyleOutfitProduct(entry.ProductId, entry.ProductName, images,
                    JsonSerializer.Serialize(new
                    {
                        color = entry.Color, attributes = entry.SavedAttributes, qualityReport = entry.SavedReport,
                        colorFacts = entry.ColorFacts, uncertainty = entry.Uncertainty
                    }), false, StyleOutfitProductOrigin.CatalogColor));
                slots -= images.Length;
            }
        }
        else if (!isLookBoard && slots > 0)
        {
            log("风格没有可用搭配品：不扫描商品库，按大模型兜底。");
        }

        // The identity hash is blank when headless or generated; locked products, companions and
        // catalog picks all travel together in the products list.
        var inputs = new StyleOutfitInputs(direction.LibraryStyleId ?? direction.Id, headless || generatedIdentity ? "" : Hash(identityPath), references, products,
            count, Array.Empty<StyleOutfitStatePermission>(), true, null, null,
            auxiliary, constraints, headless, null, generatedIdentity, null, true, true,
            true, framingPlan);
        // With an observation author only the fast path is tried: unsupported inputs raise
        // StyleOutfitFastPathUnavailableException and the slow authoring path is not used.
        if (runtime.ObservationAuthor is not null)
        {
            var unsupported = StyleOutfitFastPreparation.UnsupportedReason(inputs);
            if (unsupported is null)
            {
                try
                {
                    return await StyleOutfitFastPreparation.PrepareAsync(inputs, identityPath, evidence,
                        Path.Combine(cache, "sessions"), scope, runtime.ObservationAuthor, log, ct);
                }
                catch (StyleOutfitFastPlanException error) when (IsRetryableFastPlanFailure(error.Code))
                {
                    log("快速搭配合同校验失败（" + error.Code + "），自动重新分析一次…");
                    return await StyleOutfitFastPreparation.PrepareAsync(inputs, identityPath, evidence,
                        Path.Combine(cache, "sessions"), scope, runtime.ObservationAuthor, log, ct);
                }
            }
            throw new StyleOutfitFastPathUnavailableException(unsupported);
        }
        log("按实际商品图片检查廓形与穿着关系，再决定原色搭配或改色，编排整组拍摄…");
        // The linked source adds a ten-minute limit while still honouring the caller's token.
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
        watchdog.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            return await new StyleOutfitSessionPreparation().PrepareAsync(inputs, (headless || generatedIdentity) ? "" : identityPath,
                evidence, Path.Combine(cache, "sessions"), scope, author, watchdog.Token, true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new StyleOutfitPreparationException("outfit_preparation_timeout",
                "生成拍摄方案超过 10 分钟没有完成。请检查网络、代理/VPN 或安全软件（如 360）后重试；本次尚未提交出图。");
        }
    }

    /// <summary>
    /// The hash is taken from the file bytes when this is called, so later edits to the file show
    /// up as a hash mismatch.
    /// </summary>
    public static StyleOutfitImage Image(string id, string path, string? view = null) => new(id, Hash(path), path, view);
    /// <summary>
    /// Uppercase hex SHA-256 of the whole file; callers compare it case-insensitively.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Returns exactly count framings. With no FramingPlan key (found case-insensitively), a blank
    /// value or the literal "null", every shot gets the default framing.
    /// </summary>
    private static IReadOnlyList<PhotoFraming> ReadFramingPlan(IReadOnlyDictionary<string, string> constraints, int count)
    {
        if (count < 1 || count > 30)
            throw new InvalidOperationException("拍摄张数须为 1–30 张。");
        var raw = constraints.FirstOrDefault(pair => pair.Key.Equals("FramingPlan", StringComparison.OrdinalIgnoreCase)).Value;
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "null")
            return Enumerable.Repeat(default(PhotoFraming), count).ToArray();
        try
        {
            var plan = JsonSerializer.Deserialize<PhotoFraming[]>(raw, StyleOutfitAuthoring.JsonOptions);
            // A plan is accepted only if it has exactly count entries and every value is a defined
            // enum member; for count 3, a two-element array or an undefined number is rejected.
            if (plan is not null && plan.Length == count && plan.All(framing => Enum.IsDefined(framing)))
                return plan;
        }
        catch (JsonException) { }
        throw new InvalidOperationException("景别分配与拍摄张数不一致或包含无效景别，请重新打开景别设置后应用。");
    }

    /// <summary>Returns a JPEG preview of the user-selected media for the analysis model only. The original supplied file
    /// remains the sole accepted input. Every reusable file carries two hashes (the exact source and the derivative);
    /// a cache entry must match both before reuse.</summary>
    public static async Task<string> PrepareAnalysisImageAsync(StyleOutfitMediaBinding binding, string analysisRoot, CancellationToken ct = default)
    {
        // The supplied bytes must still hash to the binding's SHA-256; the cache directory is
        // named after that hash, so identical content shares one cache entry.
        ct.ThrowIfCancellationRequested();
        var bytes = await File.ReadAllBytesAsync(binding.Path, ct).ConfigureAwait(false);
        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        if (!sha.Equals(binding.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("搭配分析素材已变化，请重新选择。");
        var directory = Path.GetFullPath(Path.Combine(analysisRoot, sha));
        var gate = AnalysisGates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(directory);
            var source = Path.Combine(directory, "source" + Path.GetExtension(binding.Path).ToLowerInvariant());
            var publishedDirectory = Path.Combine(directory, "preview-v2-2048");
            var preview = Path.Combine(publishedDirectory, "preview.jpg");
            // The source copy is written to a unique temp file and then published without
            // overwrite, so a partly written file never appears under the final name.
            if (!File.Exists(source))
            {
                var temporarySource = source + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temporarySource, bytes, ct).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // The source store is content addressed and immutable once visible.
                    Publish(temporarySource, source);
                }
                finally { if (File.Exists(temporarySource)) File.Delete(temporarySource); }
            }
            // The stored source is re-hashed on every call, so a changed cached copy stops the
            // preview from being used.
            if (!Hash(source).Equals(sha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("搭配分析原图缓存校验失败。");

            // The published preview is returned only if its receipt checks out. An invalid one is
            // deleted (deletion errors ignored) and rebuilt below.
            if (Directory.Exists(publishedDirectory))
            {
                try
                {
                    ValidateAnalysisReceipt(publishedDirectory, sha, "jpeg-q88-max2048-v2"); return preview;
                }
                catch (InvalidOperationException)
                {
                    try { Directory.Delete(publishedDirectory, recursive: true); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }

            // Each rebuild stages in a uniquely named directory, so the published directory
            // appears in one move with the preview and manifest together.
            var staging = Path.Combine(directory, "preview-" + Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(staging);
            var stagedPreview = Path.Combine(staging, "preview.jpg");
            try
            {
                var derivative = CreateAnalysisDerivative(bytes);
                await File.WriteAllBytesAsync(stagedPreview, derivative, ct).ConfigureAwait(false);
                // The derivative is checked for decodability and size before any receipt is
                // written for it.
                ValidateAnalysisImage(derivative);
                // The label "jpeg-q88-max2048-v2" must match the check at publish time and at
                // reuse. If CreateAnalysisDerivative changes while this label stays the same,
                // older cached previews would still pass the receipt check.
                var receipt = new AnalysisDerivativeReceipt(sha, "jpeg-q88-max2048-v2", Convert.ToHexString(SHA256.HashData(derivative)));
                await File.WriteAllTextAsync(Path.Combine(staging, "manifest.json"),
                    JsonSerializer.Serialize(receipt), ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // If the publish target already exists the move's IOException is ignored and the
                // existing directory is validated instead, so the returned preview always passed
                // the receipt check.
                try { Directory.Move(staging, publishedDirectory); }
                catch (IOException) when (Directory.Exists(publishedDirectory)) { }
                ValidateAnalysisReceipt(publishedDirectory, sha, "jpeg-q88-max2048-v2");
                return preview;
            }
            finally
            {
                // After a successful move the staging path no longer exists; this cleanup only
                // removes leftovers from failures or cancellation.
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Scales so the longer side is at most 2048 and encodes JPEG at quality 88. Example: 4000×3000
    /// gives scale 0.512 and 2048×1536; a 1200×800 image is copied at its own size.
    /// </summary>
    private static byte[] CreateAnalysisDerivative(byte[] bytes)
    {
        using var original = SKBitmap.Decode(bytes)
            ?? throw new InvalidOperationException("搭配分析原图无法解码，请重新选择可读取的图片。");
        var scale = Math.Min(1.0, 2048.0 / Math.Max(original.Width, original.Height));
        using var scaled = scale < 1.0
            ? original.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale))), new SKSamplingOptions(SKCubicResampler.Mitchell))
            : original.Copy();
        if (scaled is null) throw new InvalidOperationException("搭配分析预览缩放失败。");
        using var image = SKImage.FromBitmap(scaled);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 88);
        return encoded?.ToArray() ?? throw new InvalidOperationException("搭配分析预览编码失败。");
    }

    /// <summary>
    /// Publishes without overwriting; if the destination already exists, another writer has already
    /// published the same content-addressed file, so the error is ignored.
    /// </summary>
    private static void Publish(string temporary, string destination)
    {
        try { File.Move(temporary, destination, overwrite: false); }
        catch (IOException) when (File.Exists(destination)) { }
    }

    /// <summary>
    /// Throws InvalidOperationException when the preview or manifest is missing, the manifest is
    /// not valid JSON, the source hash or transform differs, or the preview bytes no longer hash to
    /// the recorded value. The caller treats that exception as a cache miss.
    /// </summary>
    private static void ValidateAnalysisReceipt(string directory, string sourceSha256, string transform)
    {
        var preview = Path.Combine(directory, "preview.jpg");
        var manifestPath = Path.Combine(directory, "manifest.json");
        if (!File.Exists(preview) || !File.Exists(manifestPath))
            throw new InvalidOperationException("搭配分析预览缓存缺少完整来源校验记录，请检查缓存后重试。");
        AnalysisDerivativeReceipt? receipt;
        byte[] derivative;
        try { receipt = JsonSerializer.Deserialize<AnalysisDerivativeReceipt>(File.ReadAllText(manifestPath)); }
        catch (JsonException error) { throw new InvalidOperationException("搭配分析预览来源校验记录无效。", error); }
        derivative = File.ReadAllBytes(preview);
        if (receipt is null
            || !receipt.SourceSha256.Equals(sourceSha256, StringComparison.OrdinalIgnoreCase)
            || receipt.Transform != transform
            || !receipt.PreviewSha256.Equals(Convert.ToHexString(SHA256.HashData(derivative)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("搭配分析预览与原图或处理版本的校验记录不一致，请检查缓存后重试。");
        ValidateAnalysisImage(derivative);
    }

    /// <summary>
    /// Accepts only bytes that decode to an image at least 1 pixel wide and high, with its longer
    /// side no more than 2048.
    /// </summary>
    private static void ValidateAnalysisImage(byte[] bytes)
    {
        using var image = SKBitmap.Decode(bytes);
        if (image is null || image.Width < 1 || image.Height < 1 || Math.Max(image.Width, image.Height) > 2048)
            throw new InvalidOperationException("搭配分析预览缓存无效或尺寸超限，请检查缓存后重试。");
    }


    /// <summary>Off-catalog targets keep their actual supplied images and any recognized metadata as evidence.</summary>
    private static (StyleOutfitImage[] Images, string Facts) TargetEvidence(CatalogGenerationSource? source, StyleOutfitImage[] supplied, string savedFacts, bool completeVisualTarget, StyleOutfitCatalogSnapshot? snapshot)
    {
        // Candidate catalog entries are those with the source's garment id; with no source or no
        // snapshot the list is empty and every image stays unverified.
        var entries = source is null ? Array.Empty<StyleOutfitCatalogEntry>()
            : snapshot?.Entries.Where(e => e.ProductId == source.GarmentId).ToArray() ?? Array.Empty<StyleOutfitCatalogEntry>();
        // A named source colour narrows the candidates to entries with an equivalent colour; with
        // no colour name all of the garment's entries stay.
        var selected = string.IsNullOrWhiteSpace(source?.ColorName)
            ? entries
            : entries.Where(e => CatalogColorIdentity.Equivalent(e.Color, source.ColorName)).ToArray();
        // Claimed asset ids come from AssetIds when it is non-empty, otherwise from the single
        // AssetId, otherwise none.
        var claimedIds = source?.AssetIds?.Length is > 0 ? source.AssetIds : string.IsNullOrWhiteSpace(source?.AssetId) ? Array.Empty<string>() : new[] { source.AssetId };
        // Each claimed id that some entry lists as a source narrows the selection further; ids no
        // entry knows are ignored. An empty selection means the colour and the claimed source
        // disagree.
        foreach (var id in claimedIds)
        {
            var claimed = entries.Where(e => e.Sources.Any(s => s.AssetId == id)).ToArray();
            if (claimed.Length > 0)
            {
                selected = selected.Intersect(claimed).ToArray();
                if (selected.Length == 0)
                    throw new InvalidOperationException("所选商品颜色与已保存的原图来源不一致，请重新选择商品图片。");
            }
        }
        // Supplied images whose exact bytes belong to a saved entry narrow the selection the same
        // way, so an image from another saved colour is rejected.
        foreach (var image in supplied)
        {
            var exact = entries.Where(e => e.Sources.Any(s => s.Sha256.Equals(image.Sha256, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (exact.Length > 0)
            {
                selected = selected.Intersect(exact).ToArray();
                if (selected.Length == 0) throw new InvalidOperationException("当前商品原图属于其他已保存颜色，请重新选择商品图片。");
            }
        }

        var lineage = new List<object>();
        var images = supplied.Select((image, index) =>
        {
            // An image is marked verified only when its bytes match a source of a still-selected
            // entry. Otherwise the lineage records the claimed asset at the same position, looked
            // up across all the garment's entries, but labelled unverified.
            var exact = selected.SelectMany(e => e.Sources.Select(s => (Entry: e, Source: s)))
                .FirstOrDefault(s => s.Source.Sha256.Equals(image.Sha256, StringComparison.OrdinalIgnoreCase));
            var expected = index < claimedIds.Length
                ? entries.SelectMany(e => e.Sources).FirstOrDefault(s => s.AssetId == claimedIds[index])
                : null;
            var verifiedSelection = exact.Source ?? expected;
            lineage.Add(new
            {
                imageId = image.Id, sha256 = image.Sha256,
                catalogAssetId = verifiedSelection?.AssetId, catalogSha256 = verifiedSelection?.Sha256,
                view = verifiedSelection?.View, verification = exact.Source is null ? "unverified_supplied_reference" : "exact_original_bytes"
            });
            // The view is set only from an exact byte match; unverified images carry no view.
            return image with { View = exact.Source?.View.ToLowerInvariant() };
        }).ToArray();
        // A multiple-colour garment is not verified unless the remaining evidence identifies one exact colour.
        var uniqueAttributes = selected.Length == 1 ? selected[0] : null;
        var facts = JsonSerializer.Serialize(new
        {
            selectedColor = source, savedFacts, completeVisualTarget, attributes = uniqueAttributes?.SavedAttributes,
            qualityReport = uniqueAttributes?.SavedReport, colorFacts = uniqueAttributes?.ColorFacts,
            uncertainty = uniqueAttributes?.Uncertainty
                ?? (selected.Length > 1 ? new[] { "selected_color_variant_ambiguous" } : new[] { "Selected source metadata is unavailable; supplied images remain the actual visual evidence." }),
            imageLineage = lineage
        });
        return (images, facts);
    }

    /// <summary>
    /// Keys from the second dictionary override the first; a null first dictionary yields a copy of
    /// the second.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Merge(IReadOnlyDictionary<string, string>? first, IReadOnlyDictionary<string, string> second)
    {
        var merged = first?.ToDictionary(static k => k.Key, static k => k.Value) ?? new Dictionary<string, string>();
        foreach (var pair in second) merged[pair.Key] = pair.Value;
        return merged;
    }

    /// <summary>
    /// Only these four contract-validation codes trigger the single retry in PrepareAsync.
    /// </summary>
    private static bool IsRetryableFastPlanFailure(string code) => code is
        "fast_plan_invalid" or "fast_observation_invalid" or "fast_target_pieces_invalid" or
        "fast_generated_person_invalid";

    /// <summary>Supplies only the first style reference to observation.</summary>
    internal static StyleOutfitImage[] CapRefBudget(StyleOutfitImage[] references,
        Action<string> log)
    {
        // One or no reference passes through unchanged; otherwise the first is kept and the drop
        // is logged.
        if (references.Length <= 1) return references;
        log($"参考图预算：{references.Length} 张风格参考只发送第一张。");
        return new[] { references[0] };
    }

    /// <summary>
    /// Copies only the cloud account, billing and analysis-option fields from the app settings,
    /// with the base URL resolved through BaseUrl. Both clients share the app HttpClient and use
    /// the account token, or an empty string when it is null.
    /// </summary>
    private static ClientStyleOutfitRuntime CreateRuntime(Action<string>? log)
    {
        var settings = AppServices.Settings;
        var cloudSettings = new AppSettings
        {
            CloudBaseUrl = BaseUrl,
            CloudAccountToken = settings.CloudAccountToken,
            CloudSubaccountToken = settings.CloudSubaccountToken,
            CloudMainAccountId = settings.CloudMainAccountId,
            CloudSubaccountId = settings.CloudSubaccountId,
            CloudAccountEmail = settings.CloudAccountEmail,
            CloudSubaccountEmail = settings.CloudSubaccountEmail,
            RequireCloudBilling = settings.RequireCloudBilling,
            AnalysisOptionId = settings.AnalysisOptionId
        };
        return CreateRuntime(cloudSettings, AppServices.HttpClient,
            new CloudGarmentClient(AppServices.HttpClient, cloudSettings.CloudBaseUrl, cloudSettings.CloudAccountToken ?? "", Path.Combine(CacheRoot, "cloud")),
            new CloudStyleLibraryClient(AppServices.HttpClient, cloudSettings.CloudBaseUrl, cloudSettings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "style-library-cache")),
            log);
    }

    internal static ClientStyleOutfitRuntime CreateRuntime(AppSettings settings, HttpClient http,
        CloudGarmentClient catalog, CloudStyleLibraryClient styleLibrary, Action<string>? log)
    {
        // Everything below works from the clone, including the account scope and both authors.
        var runtimeSettings = settings.Clone();
        var cacheRoot = CacheRoot;
        var accountScope = ScopeFor(runtimeSettings);
        // Two authors are built from the same settings: one with the default model and one pinned
        // to FastObservationModel.
        return new ClientStyleOutfitRuntime(
            cacheRoot,
            accountScope,
            catalog,
            styleLibrary,
            Author(log, runtimeSettings, http),
            Author(log, runtimeSettings, http, FastObservationModel));
    }

    /// <summary>
    /// Wraps AuthorAsync as a delegate taking the request, attempt number and token; modelId is
    /// captured for logging only.
    /// </summary>
    private static Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> Author(Action<string>? log, AppSettings settings, HttpClient http, string? modelId = null) =>
        (request, attempt, ct) => AuthorAsync(log, settings, http, modelId, request, attempt, ct);

    /// <summary>
    /// One author call through the analysis routes (FastPhotoAuthor): each attempt holds and voids
    /// its own billing authorization, so a refused authorization fails the call before any model
    /// request. The kind and elapsed time are logged; modelId names the observation author in the log.
    /// </summary>
    private static async Task<StyleOutfitAuthorResponse> AuthorAsync(Action<string>? log, AppSettings settings, HttpClient http,
        string? modelId, StyleOutfitAuthorRequest request, int attempt, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var kind = AuthorKind(request);
        log?.Invoke($"{kind}：第 {attempt} 次{(modelId is null ? "" : "（" + modelId + "）")}…");
        // A new call is created for every attempt, with a settings delegate returning the captured
        // settings and a no-op logger when none was given.
        var call = FastPhotoAuthor.Create(http, () => settings, log ?? (_ => { }), Path.Combine(CacheRoot, "receipts"));
        var response = await call(request, attempt, ct).ConfigureAwait(false);
        log?.Invoke($"{kind}：完成，用时 {Elapsed(started)} ms。");
        return response;
    }

    /// <summary>
    /// Elapsed milliseconds since a Stopwatch timestamp, truncated to a whole number.
    /// </summary>
    private static long Elapsed(long started) => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>
    /// Labels a request for logging by the first quoted property name found in its data JSON,
    /// tested in this order; data containing both "Products" and "Frames" is logged as a product
    /// observation.
    /// </summary>
    private static string AuthorKind(StyleOutfitAuthorRequest request)
    {
        var data = request.DataJson;
        if (data.Contains("\"Products\"", StringComparison.Ordinal)) return "商品观测";
        if (data.Contains("\"Frames\"", StringComparison.Ordinal)) return "场景观测";
        if (data.Contains("\"RequestedPieceCount\"", StringComparison.Ordinal)) return "目标拆分";
        if (data.Contains("\"RequestedSubjectCount\"", StringComparison.Ordinal)) return "人物档案";
        return "搭配观测";
    }
}

/// <summary>
/// Thrown when the fast path is configured but cannot take these inputs (or failed itself, with no
/// reason); the preparation never falls back to the slow authoring path.
/// </summary>
public sealed class StyleOutfitFastPathUnavailableException(string? reason)
    : InvalidOperationException("快速搭配无法处理本次素材" + (string.IsNullOrWhiteSpace(reason) ? "。" : "：" + reason));
