/*
 * Builds a reusable callback that sends one observation request to a vision model, trying analysis
 * routes in order until one answers. Each call reloads settings, fetches routes from the billing
 * service and picks a purpose from the request data, and AnalysisRoutes turns these into a
 * deduplicated, ordered candidate list. For each route it takes a per-call billing hold, saves a
 * receipt file named by the usage id, calls the model and voids the hold through TryVoid on
 * success, failure or cancellation. The first successful text returns with its receipt; otherwise
 * the last route's error is thrown.
 */
namespace AIVideoStudio.Core.Services;

using System.Text.Json;
using AIVideoStudio.Core.Models;

/// <summary>Builds the one VLM callback shared by every 拍照快路 video observation.</summary>
public static class FastPhotoAuthor
{
    /// <summary>
    /// Requests one observation object from the configured analysis routes,
    /// in order. Every attempt authorizes a per-call billing hold, writes its
    /// receipt to the cache and voids the hold when the call ends, whatever
    /// the outcome.
    /// </summary>
    public static Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> Create(
        HttpClient http,
        Func<AppSettings> settings,
        Action<string> log,
        string cacheRoot)
    {
        return async (request, attempt, cancellationToken) =>
        {
            // Settings are read on every invocation, so a change takes effect on the next call.
            var snapshot = settings();
            var billing = new CloudBillingClient(http, settings, log);
            var routes = await billing.GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
            // A plain substring test of the JSON text: attempt 1 with "Frames" and no "CameraPlan"
            // gives fast-photo-scene, while attempt 2 of the same request gives
            // fast-photo-observation.
            var purpose = request.DataJson.Contains("\"Frames\"", StringComparison.Ordinal)
                && !request.DataJson.Contains("\"CameraPlan\"", StringComparison.Ordinal)
                && attempt < 2
                    ? "fast-photo-scene"
                    : "fast-photo-observation";
            var candidates = AnalysisRoutes(routes, snapshot.AnalysisOptionId, purpose);
            if (candidates.Count == 0)
                throw new InvalidOperationException("未配置拍照快路分析线路。");

            // Each image is labelled "@Image", its index, a space and its authority, e.g. index 2
            // becomes "@Image2 " followed by the authority.
            var media = request.Media
                .Select(binding => AnalysisMedia.Image(
                    binding.Path, "@Image" + binding.Index + " " + binding.Authority))
                .ToArray();
            // ConnectRetryCount is zero because failover happens across routes in the loop below.
            var client = new VisionModelClient(http, log)
            {
                ReviewOutput = false,
                ConnectRetryCount = 0,
                // A schema-proving observation must finish the closed object
                // rather than depend on the model's ordinarily short reply.
                MaxOutputTokens = 24_000,
                RequestTimeout = TimeSpan.FromMinutes(3)
            };
            Exception? lastError = null;
            foreach (var route in candidates)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);
                BillingAuthorization? authorization = null;
                try
                {
                    authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
                        ProviderId: route.ProviderId,
                        ModelId: route.ModelId,
                        EstimatedSeconds: 1,
                        JobId: "fast-photo-" + Guid.NewGuid().ToString("N"),
                        Mode: BillingMode.PerCall,
                        "", null, 0, null, false, null, "fast-photo"), cancellationToken).ConfigureAwait(false);
                    // The receipt returns with the text, tying the observation to its usage id,
                    // provider, model and attempt.
                    var receipt = JsonSerializer.Serialize(new
                    {
                        usage_id = authorization.UsageId,
                        provider_id = route.ProviderId,
                        model_id = route.ModelId,
                        analysis_route = true,
                        attempt
                    });
                    // Writing the receipt is best effort: any error is swallowed and the call goes
                    // on, and CancellationToken.None lets the write finish after cancellation.
                    try
                    {
                        Directory.CreateDirectory(cacheRoot);
                        await File.WriteAllTextAsync(
                            Path.Combine(cacheRoot, authorization.UsageId + ".json"),
                            receipt, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch { }

                    log($"拍照快路：第 {attempt} 次观测，usage={authorization.UsageId}，model={route.ModelId}。");
                    // ToDictionary builds a new dictionary, so these changes never touch the
                    // route's ExtraBody. Temperature is always forced to 0.2, but thinking is
                    // disabled only when the route sets no thinking key.
                    var extraBody = route.ExtraBody?.ToDictionary(
                        pair => pair.Key, pair => pair.Value) ?? [];
                    extraBody["temperature"] = 0.2;
                    if (!extraBody.ContainsKey("thinking"))
                        extraBody["thinking"] = new { type = "disabled" };
                    var text = await client.WritePromptAsync(new VisionModelOptions(
                        route.BaseUrl,
                        route.ModelId,
                        authorization.ProviderApiKey,
                        extraBody) { JsonObject = true },
                        request.Instructions,
                        request.DataJson,
                        media,
                        "video_url",
                        cancellationToken).ConfigureAwait(false);
                    var tokenUsage = client.LastUsage;
                    var tokenText = tokenUsage is null
                        ? "-"
                        : $"{tokenUsage.PromptTokens}+{tokenUsage.CompletionTokens}={tokenUsage.TotalTokens}";
                    log($"拍照快路：观测完成，usage={authorization.UsageId}，model={route.ModelId}，tokens={tokenText}，响应={text.Length}字。");
                    // A failed void is only logged; it must never discard the
                    // completed provider observation.
                    TryVoid(billing, authorization.UsageId, log);
                    return new StyleOutfitAuthorResponse(text, receipt);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation ends the loop: the hold is voided and the exception
                    // rethrown rather than trying the next route.
                    if (authorization is not null) TryVoid(billing, authorization.UsageId, log);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure voids the hold, keeps the error and moves to the next
                    // route.
                    if (authorization is not null) TryVoid(billing, authorization.UsageId, log);
                    lastError = ex;
                    log($"拍照快路：{route.ProviderId}/{route.ModelId} 失败，尝试下一条分析线路：{ex.Message}");
                }
                finally { authorization = null; }
            }
            // Reached only when every route failed; the last route's exception is thrown.
            throw lastError ?? new InvalidOperationException("拍照快路没有可用的分析线路。");
        };
    }

    private static List<AnalysisOption> AnalysisRoutes(
        AnalysisOptionSet options, string preferredOptionId, string observationPurpose)
    {
        var preferred = options.ResolveForUsage(false, preferredOptionId);
        var routes = new List<AnalysisOption>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Skips options without an API key or base URL and keeps only the first of each provider,
        // model and base URL, compared without case.
        void add(AnalysisOption? option)
        {
            if (option is null || !option.HasApiKey || string.IsNullOrWhiteSpace(option.BaseUrl)) return;
            if (seen.Add(option.ProviderId + "|" + option.ModelId + "|" + option.BaseUrl)) routes.Add(option);
        }
        // Order: the purpose's route, the plain observation route when the purpose is the scene
        // one, the preferred option, its paid retry route, then every other keyed option by
        // OptionId. A duplicate keeps its earliest position, so a preferred option equal to the
        // purpose route stays first.
        add(options.ResolveForPurpose(observationPurpose));
        if (observationPurpose != "fast-photo-observation")
            add(options.ResolveForPurpose("fast-photo-observation"));
        add(preferred);
        add(AnalysisOptionSet.PaidRetryRoute(preferred, options.ProviderHasApiKey, options.RelayBaseUrl));
        foreach (var option in options.Options
            .Where(option => option.HasApiKey && !string.IsNullOrWhiteSpace(option.BaseUrl))
            .OrderBy(option => option.OptionId, StringComparer.OrdinalIgnoreCase))
        {
            add(option);
        }
        return routes;
    }

    private static void TryVoid(CloudBillingClient billing, long usageId, Action<string> log)
    {
        // Blocks the calling thread until the void completes; a failure is logged with the usage
        // id instead of thrown.
        try { billing.VoidAsync(usageId, CancellationToken.None).GetAwaiter().GetResult(); }
        catch (Exception ex) { log($"拍照快路：分析预授权待核对（usage={usageId}）：{ex.Message}"); }
    }
}
