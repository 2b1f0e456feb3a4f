/*
 * Builds, or reuses, the fast style-outfit plan for one request. PrepareAsync holds a one-slot
 * gate per record folder and returns the accepted retained plan when one loads. Otherwise it gets
 * a scene observation (in-memory cache, else one shared in-flight call per key) and a product
 * observation (memory, disk store, else one shared call). It checks the scene, allowing one
 * repair, then selects companions locally, assembles, compiles prompts and retains the result
 * through StyleOutfitSessionPreparation.RetainFast. A StyleOutfitFastPlanException evicts the
 * cached observations, so a retry observes again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

// The fast plan itself: scene observation -> product observation -> local selection ->
// LocalPhotoPlan.Assemble -> retained record. Every model call goes through the caller's author,
// which holds its own billing authorization per call.
public static partial class StyleOutfitFastPreparation
{
    /// <summary>
    /// Reuses an accepted fast batch for the same request, otherwise observes the reference scene
    /// and the products (one bounded repair each), selects companions locally, assembles the
    /// session and retains it. Throws StyleOutfitFastPlanException when an observation cannot be
    /// used; nothing is retained then.
    /// </summary>
    public static async Task<StyleOutfitPreparedSession> PrepareAsync(
        StyleOutfitInputs inputs, string identityPath, string savedStyleEvidence, string cacheDirectory, string accountScope,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author,
        Action<string>? log, CancellationToken ct)
    {
        // Unsupported inputs fail before any gate is taken or any folder touched, so nothing is
        // cached or written.
        if (UnsupportedReason(inputs) is { } unsupported)
            throw new StyleOutfitFastPlanException("fast_unsupported", unsupported);
        StyleOutfitAuthorRequest request;
        // This throw happens before the gate and the try block, so it needs no release and clears
        // no caches; source-media rejections surface as a preparation error rather than a
        // fast-plan error.
        try { request = StyleOutfitAuthoring.Build(inputs, identityPath, savedStyleEvidence); }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        {
            throw new StyleOutfitPreparationException("outfit_source_media_rejected", error.Message);
        }
        // The folder is derived from hashes of account scope, inputs, saved evidence and request,
        // so identical requests map to one folder and therefore to one gate.
        var (folder, _, _) = StyleOutfitSessionPreparation.FastFolder(cacheDirectory, accountScope, inputs, savedStyleEvidence, request);
        // A second identical plan waits here and, once the first has retained its record, normally
        // returns through LoadAccepted. The gate is taken outside the try, so a cancelled wait
        // never reaches the finally that releases it.
        var gate = Gates.GetOrAdd(folder, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        // These are declared outside the try so the catch can evict them; a null key means that
        // stage had not started.
        string? sceneKey = null, productKey = null;
        try
        {
            if (LoadAccepted(inputs, accountScope, Path.Combine(folder, "attempt-1.raw.json"), log) is { } accepted)
            {
                log?.Invoke("快速搭配：复用已验收的搭配与镜头方案。");
                return accepted with { HadRetainedOutcome = true };
            }
            // An unfinished folder from an earlier run is set aside; the plan is made afresh.
            ArchiveStale(folder);
            Directory.CreateDirectory(folder);
            // The first reference is the style reference; Single throws unless exactly one request
            // medium carries its id.
            var reference = inputs.References[0];
            var referenceBinding = request.Media.Single(m => m.SourceId == reference.Id);
            // Frames are capped at ShotCount, e.g. a five-entry framing plan with ShotCount 3
            // yields three frames; FramingPlan is asserted non-null.
            var frames = inputs.FramingPlan!.Take(inputs.ShotCount).ToArray();

            // 1. Scene: one observation per reference and request, shared by concurrent plans.
            log?.Invoke("快速搭配：观测风格参考的场景与镜头…");
            var sceneRequest = SceneRequest(inputs, frames, savedStyleEvidence, request, referenceBinding);
            // The key includes the reference image hash, so the same instructions over a different
            // photo never share an answer.
            sceneKey = SceneCacheKey(sceneRequest, referenceBinding.Sha256);
            // A cached scene is used only while younger than SceneCacheTtl. Otherwise the Lazy per
            // key starts a single author call for all concurrent plans. The shared task gets no
            // token, so WaitAsync(ct) lets this caller stop waiting without cancelling the others.
            var sceneAnswer = SceneCache.TryGetValue(sceneKey, out var cachedScene) && DateTimeOffset.UtcNow - cachedScene.At < SceneCacheTtl
                ? cachedScene
                : await SceneFlights.GetOrAdd(sceneKey, key => new Lazy<Task<SceneAnswer>>(
                    () => AuthorSceneSharedAsync(key, sceneRequest, author))).Value.WaitAsync(ct).ConfigureAwait(false);
            var receipts = new List<string> { sceneAnswer.Receipt };
            // The cached scene is shared, and CleanScene and the checks mutate it in place, so
            // each plan works on a deep copy.
            var scene = sceneAnswer.Scene.DeepClone().AsObject();
            CleanScene(scene, inputs, frames, log);

            // 2. Products: every product image in transport order, then the style reference.
            var productBindings = request.Media.Where(m => inputs.Products.Any(p => p.Images.Any(i => i.Id == m.SourceId)))
                .Select((m, index) => m with { Index = index + 1 }).ToArray();
            // Product bindings are renumbered 1..n in request media order; these are the transport
            // ordinals the checks and ProductRequest cite.
            var callbacks = new PlanCallbacks { inputs = inputs, log = log, allProductBindings = productBindings, author = author };
            log?.Invoke($"快速搭配：观测 {inputs.Products.Count} 件商品与风格的廓形和穿着关系…");
            var productRequest = ProductRequest(inputs, productBindings, referenceBinding);
            productKey = ProductCacheKey(productRequest);
            // Folder is cacheDirectory/scope-{hash}/{cacheKey}, so two parent steps give
            // cacheDirectory and the store is cacheDirectory/products/{key}.json, shared across
            // account scopes.
            var productStore = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(folder)!)!, "products", productKey + ".json");
            var productResponse = await ObserveProductsAsync(productRequest, productStore, author, log, ct).ConfigureAwait(false);
            receipts.Add(productResponse.Receipt);
            var products = Parse(productResponse.Raw, "product");
            // A short observation throws before SaveValidatedProduct, so an incomplete answer is
            // never stored on disk.
            if (!HasAllProductRows(products, inputs, log))
                throw new StyleOutfitFastPlanException("fast_observation_invalid",
                    "The product observation does not hold one row per supplied product.");
            // Only an observation with every row is kept on disk.
            SaveValidatedProduct(productStore, productResponse, log!);
            // Missing row fields are not fatal; only the first four gaps are logged.
            if (LocalPhotoPlan.RowFieldsMissing(products) is { Length: > 0 } gaps)
                log?.Invoke("快速搭配：商品观测部分字段缺失，按默认值补齐（" + string.Join("；", gaps.Take(4)) + "）。");

            // 3. Scene checks against the plan; one bounded repair of the scene.
            var context = new StyleOutfitFastPlanContext
            {
                callbacks = callbacks, products = products,
                reuseFullBodyCamera = Flag(inputs, "CameraConsistencyV2"),
                actionContract = inputs.ShotCount > 1 || ConstraintText(inputs, "RequiredSupport").Length > 0,
                requiredOrdinals = [], coverageKinds = [], targetOrdinalText = "",
            };
            // Checks run without a selection here; context.selection is assigned only after scene
            // repair.
            var failures = context.CandidateFailures(scene, frames);
            if (failures.Length > 0)
            {
                // The log shows up to four failures while the repair instruction cites up to
                // eight.
                log?.Invoke("快速搭配：场景方案需要修正一次（" + string.Join("；", failures.Take(4)) + "）。");
                var repair = new StyleOutfitFastPlanRepairCallbacks
                {
                    context = context, repairAttempt = 2,
                    repair = sceneRequest with
                    {
                        Instructions = sceneRequest.Instructions + "\nREPAIR — the previous scene plan was rejected: "
                            + string.Join("; ", failures.Take(8)) + ". Return the complete JSON again with every rule satisfied.",
                    },
                };
                // GetOrAdd receives the key and calls RepairFor to build the Lazy for the repair
                // call.
                repair.repairFactory = repair.RepairFor;
                // The key is hashed from the repaired request, which embeds the failure text, so
                // plans with identical failures share one repair call.
                var repairKey = SceneCacheKey(repair.repair, referenceBinding.Sha256);
                StyleOutfitAuthorResponse repaired;
                // Removing the entry in finally makes repair sharing last only while the call is
                // in flight; a later plan with the same failures calls the author again.
                try { repaired = await RepairFlights.GetOrAdd(repairKey, repair.repairFactory).Value.WaitAsync(ct).ConfigureAwait(false); }
                finally { RepairFlights.TryRemove(repairKey, out _); }
                receipts.Add(repaired.Receipt);
                // The repaired scene is parsed fresh, cleaned and rechecked; a second failure ends
                // the plan rather than repairing again.
                scene = Parse(repaired.Raw, "scene");
                CleanScene(scene, inputs, frames, log);
                failures = context.CandidateFailures(scene, frames);
                if (failures.Length > 0)
                    throw new StyleOutfitFastPlanException("fast_plan_invalid",
                        "The scene plan failed its checks after one repair: " + string.Join("; ", failures.Take(8)));
            }
            // A non-null result replaces the scene and adds its receipt after any repair receipt.
            if (await RepairAnchorFissionSceneAsync(scene, sceneRequest, inputs, author, ct, log).ConfigureAwait(false) is { } anchored)
            {
                scene = anchored.Scene;
                receipts.Add(anchored.Receipt);
            }

            // 4. Local selection of the companions worn with the required products.
            StyleOutfitFastSelection selection;
            // Selection errors become fast_observation_invalid, so the outer catch evicts the
            // observation caches.
            try { selection = LocalPhotoPlan.Select(inputs, products, reference.Id); }
            catch (InvalidDataException error) { throw new StyleOutfitFastPlanException("fast_observation_invalid", error.Message, error); }
            context.selection = selection;
            if (selection.Companions.Count > 0)
                log?.Invoke($"快速搭配：本地选出 {selection.Companions.Count} 件搭配品。");

            // 5. Assemble against the transport the images are sent in, then retain.
            var transport = PrepareTransport(inputs, request, selection, folder, log, out var sheetIndex)
                ?? throw new StyleOutfitFastPlanException("fast_plan_invalid", "The companion sheet could not be rendered.");
            // With no identity medium in the request, the identity authority is empty.
            var identityAuthority = request.Media.FirstOrDefault(m => m.SourceId == "identity")?.Authority ?? "";
            StyleOutfitSession session;
            try
            {
                // Assembly binds against the transport media, not the original request media, so
                // cited ordinals match what is actually sent.
                session = LocalPhotoPlan.Assemble(inputs, request with { Media = transport }, reference.Id, identityAuthority,
                    referenceBinding.Authority, products, scene, false, selection, sheetIndex,
                    generatedIdentityEnglish: string.IsNullOrWhiteSpace(inputs.GeneratedIdentityProfile) ? null : inputs.GeneratedIdentityProfile);
                // The assembled plan becomes the board and shot prompts, cited in transport order;
                // pieces a shot hides stay out of that shot's prompt.
                var transported = request with { TransportMedia = transport };
                session = StyleOutfitPromptCompiler.Compile(inputs, session, transported, true, transported);
            }
            catch (Exception error) when (error is InvalidDataException or FormatException or KeyNotFoundException or InvalidOperationException
                and not StyleOutfitFastPlanException)
            {
                // Listed assembly or compilation errors become fast_plan_invalid, which the outer
                // catch treats as a plan failure and uses to evict caches.
                throw new StyleOutfitFastPlanException("fast_plan_invalid", error.Message, error);
            }
            // Receipts form a JSON array in call order: scene, products, then the optional repair
            // and anchor receipts.
            var receipt = JsonSerializer.Serialize(receipts);
            // RetainFast writes the record and reloads it; its own fast_plan_invalid also reaches
            // the catch below.
            var prepared = StyleOutfitSessionPreparation.RetainFast(folder, accountScope, inputs, savedStyleEvidence, request,
                session, receipt, transport, FastPlanVersion);
            log?.Invoke("快速搭配：搭配与镜头方案已生成并保存。");
            return prepared;
        }
        catch (StyleOutfitFastPlanException)
        {
            // A plan that failed does not restate its observations to the caller's retry.
            if (sceneKey is not null) SceneCache.TryRemove(sceneKey, out _);
            // Only fast-plan failures evict; cancellation or other errors leave the cached
            // observations in place.
            if (productKey is not null) ProductCache.TryRemove(productKey, out _);
            // A bare throw keeps the original exception and stack.
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>The local normalisations every observed scene passes before its checks.</summary>
    private static void CleanScene(JsonObject scene, StyleOutfitInputs inputs, IReadOnlyList<PhotoFraming> frames, Action<string>? log)
    {
        // Scalars are normalised before shots are trimmed and text scrubbed, and gaze is
        // reconciled last on the cleaned scene.
        NormalizeSceneScalars(scene);
        TrimExtraSceneShots(scene, frames, log!);
        // Scrubbing runs only when Chinese is not allowed; up to five scrubbed entries are logged.
        if (!PhotoEnglish.AllowChinese && ScrubSceneLanguage(scene, !inputs.Headless) is { Length: > 0 } scrubbed)
            log?.Invoke("快速搭配：场景方案里的中文已在本地清理（" + string.Join("，", scrubbed.Take(5)) + "）。");
        ReconcileFrontalGaze(scene, inputs, log!);
    }

    /// <summary>The scene observation: the reference (and a background plate) with the framing plan.</summary>
    private static StyleOutfitAuthorRequest SceneRequest(StyleOutfitInputs inputs, PhotoFraming[] frames, string savedStyleEvidence,
        StyleOutfitAuthorRequest request, StyleOutfitMediaBinding referenceBinding)
    {
        // The plate is the first auxiliary whose role contains "background" (any case) and that
        // has a request medium; auxiliaries without a binding are skipped.
        var background = (inputs.Auxiliary ?? [])
            .Where(a => a.Role.Contains("background", StringComparison.OrdinalIgnoreCase))
            .Select(a => request.Media.FirstOrDefault(m => m.SourceId == a.Id)).FirstOrDefault(m => m is not null);
        var replicate = inputs.Replicate;
        // Replicate mode uses replicate scene and lens rules and omits the measured-reference,
        // movement, variation and script additions; otherwise the headless flag chooses product
        // and lens rules over the camera-person lock.
        var instructions = (replicate
                ? (inputs.Headless ? LocalPhotoPlan.ReplicateHeadlessSceneInstruction : LocalPhotoPlan.ReplicateSceneInstruction)
                  + "\n" + LocalPhotoPlan.ReplicateLensInstruction
                  + (background is null ? "" : "\n" + LocalPhotoPlan.ReplicateBackgroundSceneInstruction)
                : LocalPhotoPlan.SceneInstruction
                  + (inputs.Headless ? "\n" + LocalPhotoPlan.HeadlessProductInstruction + "\n" + LocalPhotoPlan.HeadlessLensInstruction
                      : "\n" + LocalPhotoPlan.LensInstruction + "\n" + LocalPhotoPlan.CameraPersonLockInstruction)
                  + (background is null ? "" : LocalPhotoPlan.BackgroundPlateContentRule))
            + RoleInstruction
            + (replicate ? "" : MeasuredReferenceInstruction + StyleMovementInstruction
                + (inputs.Headless ? "" : StaticLookbookInstruction)
                + (inputs.ShotCount > 1 ? " " + (inputs.Headless ? HeadlessShotVariationInstruction : ShotVariationInstruction) : "")
                + (Flag(inputs, "ForceNewActions") ? ForcedNewActionInstruction : "")
                + ShotScriptInstruction(inputs) + BatchActionAssignmentInstruction(inputs))
            + (ConstraintText(inputs, "TextCompanions").Length > 0 ? "\n" + LocalPhotoPlan.TextCompanionInstruction : "");
        // StylePoseEvidence is null in replicate mode or when ForceNewActions is set.
        var data = new JsonObject
        {
            ["Frames"] = new JsonArray(frames.Select(frame => (JsonNode)JsonValue.Create(frame.ToString())!).ToArray()),
            ["ShotCount"] = frames.Length,
            ["StylePoseEvidence"] = replicate || Flag(inputs, "ForceNewActions") ? null : StylePoseEvidenceForAuthor(savedStyleEvidence),
            ["MeasuredReference"] = FrameFromConstraints(inputs) is { } frame
                ? JsonSerializer.SerializeToNode(frame, StyleOutfitAuthoring.JsonOptions) : null,
            ["ReferenceHeadCount"] = ConstraintText(inputs, "MeasuredHeadCount"),
            ["TextCompanions"] = ConstraintText(inputs, "TextCompanions"),
        };
        // The reference is always image 1, and a background plate, when present, is image 2.
        StyleOutfitMediaBinding[] media = background is null
            ? [referenceBinding with { Index = 1 }]
            : [referenceBinding with { Index = 1 }, background with { Index = 2 }];
        return new StyleOutfitAuthorRequest(instructions, data.ToJsonString(StyleOutfitAuthoring.JsonOptions), media);
    }

    /// <summary>The product observation: one keyed row per supplied product, its images, then the reference.</summary>
    private static StyleOutfitAuthorRequest ProductRequest(StyleOutfitInputs inputs, StyleOutfitMediaBinding[] productBindings,
        StyleOutfitMediaBinding referenceBinding)
    {
        // Example: if the request lists product A's two images before product B's one, the rows
        // read Key 1 with [1,2] and Key 2 with [3], and the reference becomes image 4.
        var rows = new JsonArray(inputs.Products.Select((product, index) => (JsonNode)new JsonObject
        {
            ["Key"] = index + 1,
            ["Required"] = product.Required,
            ["Name"] = product.Name,
            ["ImageOrdinals"] = new JsonArray(productBindings.Where(b => product.Images.Any(i => i.Id == b.SourceId))
                .Select(b => (JsonNode)JsonValue.Create(b.Index)!).ToArray()),
            ["SavedFacts"] = product.Facts,
        }).ToArray());
        // CandidateImageOrdinals is always sent empty in this request.
        var data = new JsonObject { ["Products"] = rows, ["CandidateImageOrdinals"] = new JsonArray() };
        // The reference follows the products, at index productBindings.Length + 1.
        return new StyleOutfitAuthorRequest(LocalPhotoPlan.ProductsInstruction + RoleInstruction,
            data.ToJsonString(StyleOutfitAuthoring.JsonOptions),
            [.. productBindings, referenceBinding with { Index = productBindings.Length + 1 }]);
    }

    /// <summary>
    /// A product observation is shared by concurrent plans for the same request, kept in memory
    /// and, once it has all rows, on disk (products/{key}.json) for the cache lifetime; a stored
    /// answer costs no call.
    /// </summary>
    private static async Task<StyleOutfitAuthorResponse> ObserveProductsAsync(StyleOutfitAuthorRequest request, string stored,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author, Action<string>? log,
        CancellationToken ct)
    {
        // The key is recomputed from the same request, so it matches PrepareAsync's productKey and
        // eviction reaches this entry.
        var key = ProductCacheKey(request);
        // The in-memory product answer uses the scene cache's lifetime.
        if (ProductCache.TryGetValue(key, out var cached) && DateTimeOffset.UtcNow - cached.At < SceneCacheTtl)
            return cached.Response;
        // A validated disk answer returns without any author call; only when both memory and disk
        // miss is one shared call started per key.
        if (TryLoadValidatedProduct(stored, log!, out var restored)) return restored;
        return await ProductFlights.GetOrAdd(key, k => new Lazy<Task<StyleOutfitAuthorResponse>>(
            () => AuthorProductSharedAsync(k, request, author))).Value.WaitAsync(ct).ConfigureAwait(false);
    }
}
