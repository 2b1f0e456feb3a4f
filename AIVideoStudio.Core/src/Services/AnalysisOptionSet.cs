using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
/// <summary>
/// The set of analysis routes available for the current account, plus the
/// per-task routing policy.
///
/// The product's provider axis is the DeepSeek and 火山方舟 families. Every
/// request still flows through a regular <see cref="AnalysisOption"/> — a name,
/// a provider id, a model id and a base url — so this is a routing *policy*
/// layered on top of a provider list, not a second catalog:
/// <list type="bullet">
/// <item>Whole-video batches prefer a keyed qwen4 option, then any keyed
///   whole-video option, then any whole-video option.</item>
/// <item>When the account holds a key for a known family that the list does not
///   already cover, that family joins the fallback chain: DeepSeek for screen
///   captures and 火山方舟 for whole videos.</item>
/// </list>
/// </summary>
public sealed record AnalysisOptionSet(IReadOnlyList<AnalysisOption> Options)
{
    /// <summary>
    /// Lookups ignore case, so a caller's prompt name need not match the stored spelling.
    /// </summary>
    public IReadOnlyDictionary<string, string> Prompts { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used by the failover chain when the caller passes no key check of its own; while unset, no
    /// paid retry or known family is added.
    /// </summary>
    public Func<string, bool> ProviderHasApiKey { get; init; }

    public string RelayBaseUrl { get; init; } = "";

    public bool FamilyClassifier { get; init; }

    /// <summary>
    /// A stored prompt that is empty or whitespace counts as absent and yields null, the same as a
    /// missing name.
    /// </summary>
    public string TryGetPrompt(string name)
    {
        return Prompts.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    public AnalysisOption Resolve(string preferredOptionId)
    {
        // An empty list yields null rather than throwing; callers must handle having no route at
        // all.
        if (Options.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(preferredOptionId))
        {
            foreach (var option in Options)
            {
                if (string.Equals(option.OptionId, preferredOptionId, StringComparison.OrdinalIgnoreCase))
                    return option;
            }
        }
        // An unknown or blank preferred id falls back to the first option instead of failing.
        return Options[0];
    }

    /// <summary>
    /// 消费侧按能力反查：选中具有 <paramref name="purpose"/> 用途且有密钥的首个选项，
    /// 找不到返回 null。
    /// </summary>
    public AnalysisOption ResolveForPurpose(string purpose)
    {
        // Only options that hold a key qualify, so a route with the purpose but no key is skipped.
        if (string.IsNullOrWhiteSpace(purpose)) return null;
        return Options.FirstOrDefault(option => option.HasApiKey && option.HasPurpose(purpose));
    }

    /// <summary>Resolve the option to use for a whole-video batch.</summary>
    public AnalysisOption ResolveWholeVideo()
    {
        // Prefer a keyed qwen4 model.
        var preferred = Options.FirstOrDefault(o =>
            o.SupportsWholeVideo && o.HasApiKey && o.ModelId.Contains("qwen4", StringComparison.OrdinalIgnoreCase));
        // Each step widens the search; the last one accepts a keyless whole-video route, so the
        // result may still lack a key, or be null when nothing supports whole video.
        return preferred
            ?? Options.FirstOrDefault(o => o.SupportsWholeVideo && o.HasApiKey)
            ?? Options.FirstOrDefault(o => o.SupportsWholeVideo);
    }

    /// <summary>Resolves the normal route from the batch kind's task setting.</summary>
    public AnalysisOption ResolveForUsage(bool isCompilation, string preferredOptionId = null)
    {
        // Compilation batches ignore the preferred id and always take the whole-video route.
        return isCompilation ? ResolveWholeVideo() : Resolve(preferredOptionId);
    }

    /// <summary>
    /// Director mode uses its own dedicated route; when that route is not fully
    /// configured with a key, this throws.
    /// </summary>
    public AnalysisOption ResolveForImage(bool isDirector, string preferredOptionId)
    {
        if (!isDirector)
            return ResolveForUsage(false, preferredOptionId);

        // Every field must be present, because director mode has no fallback: a partial route
        // throws instead of quietly using another line.
        return Options.FirstOrDefault(o =>
            string.Equals(o.OptionId, "director", StringComparison.OrdinalIgnoreCase) &&
            o.HasApiKey && !string.IsNullOrWhiteSpace(o.ProviderId) &&
            !string.IsNullOrWhiteSpace(o.ModelId) && !string.IsNullOrWhiteSpace(o.BaseUrl))
            ?? throw new VideoStudioException("导演模式专用分析线路尚未配置或不可用，请联系管理员。",
                "DirectorAnalysisNotConfigured");
    }

    /// <summary>按量付费重试线路的供应商 id。</summary>
    public const string PaidRetryProvider = "dashscope-paid";

    /// <summary>按量付费模型的默认入口。</summary>
    private const string PaidRetryBaseUrl =
        "https://llm-workspace.example/compatible-mode/v1";

    /// <summary>
    /// 主线路属于令牌档或 print-reference，且账号持有按量付费密钥时，返回同档次模型
    /// 的按量付费重试线路；否则返回 null。
    /// </summary>
    public static AnalysisOption PaidRetryRoute(
        AnalysisOption primary, Func<string, bool> providerHasApiKey, string relayBaseUrl = "")
    {
        if (primary is null)
            return null;
        // Only these two providers get a paid twin; any other primary returns null.
        if (!primary.ProviderId.Equals("tokenplan", StringComparison.OrdinalIgnoreCase) &&
            !primary.ProviderId.Equals("print-reference", StringComparison.OrdinalIgnoreCase))
            return null;
        if (providerHasApiKey is null || !providerHasApiKey(PaidRetryProvider))
            return null;
        // A primary whose model id contains "flash" maps to the fast paid model; every other model
        // maps to the max model.
        var fast = primary.ModelId.Contains("flash", StringComparison.OrdinalIgnoreCase);
        var baseUrl = string.IsNullOrWhiteSpace(relayBaseUrl)
            ? PaidRetryBaseUrl
            : relayBaseUrl.TrimEnd('/') + "/" + PaidRetryProvider;
        return new AnalysisOption(
            PaidRetryProvider,
            "通义千问 3.8（按量付费 · 备用重试）",
            PaidRetryProvider,
            fast ? "qwen3.8-flash" : "qwen3.8-max",
            baseUrl,
            HasApiKey: true,
            SupportsWholeVideo: primary.SupportsWholeVideo,
            ExtraBody: primary.ExtraBody);
    }

    /// <summary>
    /// Ordered fallback chain for one batch: the configured primary, its paid
    /// retry route, then the other key-bearing options and the known provider
    /// families the account holds a key for, with routes matching the batch's
    /// needs first.
    /// </summary>
    public IReadOnlyList<AnalysisOption> FailoverCandidates(
        AnalysisOption primary, bool needsWholeVideo = false, Func<string, bool> providerHasApiKey = null)
    {
        var chain = new List<AnalysisOption>();
        if (primary is not null) chain.Add(primary);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Routes are deduplicated by provider plus model, so the same model listed under two
        // options appears only once.
        if (primary is not null) seen.Add(LineKey(primary));
        // The same model on the paid route comes right after the primary.
        var paidRetry = PaidRetryRoute(primary, providerHasApiKey ?? ProviderHasApiKey, RelayBaseUrl);
        // Skipped when it has the same provider and model as the primary.
        if (paidRetry is not null && seen.Add(LineKey(paidRetry)))
            chain.Add(paidRetry);

        // seen.Add runs inside the filter, so this list must be built after the primary and paid
        // retry are recorded, or duplicates of them would slip through.
        var othersWithKey = Options.Where(o =>
            o.HasApiKey && !ReferenceEquals(o, primary) && seen.Add(LineKey(o)))
            .OrderByDescending(o => needsWholeVideo ? o.SupportsWholeVideo : !o.SupportsWholeVideo)
            .ToList();

        // The caller's key check wins, then the set's own; with neither, no known family is added.
        providerHasApiKey ??= ProviderHasApiKey;
        if (providerHasApiKey is not null)
        {
            // Known provider families the account holds a key for, unless the
            // primary or another option already covers that provider.
            foreach (var (provider, model, supportsWholeVideo) in KnownFallbacks)
            {
                // A family is skipped when its provider is already present, so the account's
                // configured model for that provider is preferred over the built-in one.
                if (string.Equals(provider, primary?.ProviderId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (othersWithKey.Any(o => string.Equals(o.ProviderId, provider, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (!providerHasApiKey(provider)) continue;
                // The ark fallback sends thinking disabled in its request body.
                othersWithKey.Add(new AnalysisOption(
                    provider,
                    provider == "deepseek" ? "DeepSeek 截图解析（备选）" : "Ark 整段视频解析（备选）",
                    provider, model, FallbackBaseUrl(provider),
                    HasApiKey: true, SupportsWholeVideo: supportsWholeVideo,
                    ExtraBody: provider == "ark"
                        ? new Dictionary<string, object>
                        {
                            ["thinking"] = new Dictionary<string, object> { ["type"] = "disabled" },
                        }
                        : null));
            }
        }

        // Capability is a soft ordering, not a filter: matching routes come first.
        chain.AddRange(othersWithKey
            .OrderByDescending(o => needsWholeVideo ? o.SupportsWholeVideo : !o.SupportsWholeVideo));
        return chain;
    }

    private static readonly (string provider, string model, bool supportsWholeVideo)[] KnownFallbacks =
    [
        ("deepseek", "deepseek-flash", false),
        ("ark", "ark-code-latest", true),
    ];

    /// <summary>
    /// Provider and model joined by a slash form the identity used to detect duplicate routes.
    /// </summary>
    internal static string LineKey(AnalysisOption option) => option.ProviderId + "/" + option.ModelId;

    private static string KnownFallbackBaseUrl(string provider)
    {
        return provider switch
        {
            "deepseek" => "https://api.deepseek.com",
            "ark" => "https://ark.cn-beijing.volces.com/api/plan/v3",
            _ => string.Empty,
        };
    }

    private string FallbackBaseUrl(string provider)
    {
        if (!string.IsNullOrWhiteSpace(RelayBaseUrl))
            return RelayBaseUrl.TrimEnd('/') + "/" + provider;
        // An unknown provider yields an empty base url.
        return KnownFallbackBaseUrl(provider);
    }
}
