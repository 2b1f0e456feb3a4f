/*
 * Checks image output settings: it maps a tier and aspect to a fixed size string, checks explicit
 * WIDTHxHEIGHT sizes against an allow-list, checks quality names against the model, and stops a
 * listed model from taking sizes above 2048 on the long edge. Every failure throws
 * VideoStudioException with code ImageSizeUnsupported. Several messages embed SupportedSummary so
 * the caller sees the allowed options. All state lives in static readonly tables that are only
 * read.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ImageSizeRule
{
    public const string DefaultTier = "2K";

    public const string DefaultAspect = "9:16";

    public const string DefaultQuality = "xhigh";
    public const int ForbiddenLongEdge = 4096;
    public const int MaxTotalPixels = 8294400;
    public const int MinTotalPixels = 655360;

    /// <summary>
    /// The keys are exact tuple matches. ResolveSize upper-cases the tier but only trims the
    /// aspect, so "9:16" must be written exactly as shown here.
    /// </summary>
    private static readonly Dictionary<(string Tier, string Aspect), string> TierSizes = new()
    {
        [("2K", "9:16")] = "1728x3072",
        [("2K", "16:9")] = "3072x1728",
        [("4K", "9:16")] = "2160x3840",
        [("4K", "16:9")] = "3840x2160",

        [("2K", "3:4")] = "2304x3072",
        [("4K", "3:4")] = "2448x3264",
        [("2K", "1:1")] = "2048x2048",
        [("4K", "1:1")] = "2880x2880",
        [("2K", "4:3")] = "3072x2304",
        [("4K", "4:3")] = "3264x2448",
        [("2K", "2:3")] = "2048x3072",
        [("4K", "2:3")] = "2304x3456",
        [("2K", "4:5")] = "2048x2560",
        [("4K", "4:5")] = "2560x3200",
    };

    /// <summary>规则历史里已接受过的扩展尺寸。</summary>
    private static readonly string[] ExtraAllowedSizes =
    {
        "1536x2048",
    };
    /// <summary>
    /// Standard qualities are accepted for any model.
    /// </summary>
    private static readonly string[] StandardQualities =
    {
        "low",
        "medium",
        "high"
    };
    /// <summary>
    /// Extended qualities are accepted only under the model conditions checked in CheckQuality.
    /// </summary>
    private static readonly string[] ExtendedQualities =
    {
        "xhigh",
        "max"
    };
    private static readonly string[] DocumentedGptImage25 =
    {
        "gpt-image-2.5-sunburst",
        "gpt-image-2.5-flare",
        "gpt-image-2.5-sunburst-high-4k",
        "gpt-image-2.5-flare-high-4k"
    };

    /// <summary>云端逻辑模型名。</summary>
    private static readonly string[] LogicalGptImage25 =
    {
        "image-2.5",
        "image-2.5-sunburst",
        "image-2.5-flare"
    };
    /// <summary>
    /// Models listed here are size-limited by CheckModel.
    /// </summary>
    private static readonly string[] DowngradeModels =
    {
        // 1K 档 SKU：提交超过 2K 的尺寸会被静默降级
        "gpt-image-2.5-sunburst-1k"
    };

    /// <summary>
    /// Recomputed on every access: the table values are combined with the extra sizes, then
    /// deduplicated and sorted ordinally.
    /// </summary>
    public static IReadOnlyCollection<string> SupportedSizes =>
        TierSizes.Values.Distinct().Concat(ExtraAllowedSizes).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Lists every tier and aspect pair sorted by tier and then aspect, followed by the extra
    /// sizes, the quality rules and the long-edge rule. It is embedded in error messages.
    /// </summary>
    public static string SupportedSummary()
    {
        var tiers = string.Join("；",
            TierSizes.OrderBy(pair => pair.Key.Tier, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Aspect, StringComparer.Ordinal)
                .Select(pair => $"{pair.Key.Tier} {pair.Key.Aspect} → {pair.Value}"));
        var extra = $"另允许规则历史里已接收过的 {string.Join("、", ExtraAllowedSizes)}；";
        return $"支持的档位×画幅：{tiers}；{extra}" +
               $"质量：{string.Join("/", StandardQualities)}（扩展档 {string.Join("/", ExtendedQualities)} 仅限 {string.Join("/", DocumentedGptImage25)}）；" +
               $"不采用 {ForbiddenLongEdge} 长边" +
               $"（{ForbiddenLongEdge}×{ForbiddenLongEdge} 不是本模型支持的原生 4K）";
    }

    /// <summary>档位 + 画幅 → 具体 size；任一项非法或组合未在表中，抛错并列出支持项。</summary>
    public static string ResolveSize(string? tier, string? aspect)
    {
        // Example: " 4k " becomes "4K" and "2 k" becomes "2K". A blank tier or aspect uses the
        // defaults, so (null, null) resolves to "1728x3072".
        var t = string.IsNullOrWhiteSpace(tier) ? DefaultTier : tier.Trim().ToUpperInvariant().Replace(" ", "");
        var a = string.IsNullOrWhiteSpace(aspect) ? DefaultAspect : aspect.Trim();
        if (TierSizes.TryGetValue((t, a), out var size))
        {
            return size;
        }
        // The extra hint about the aspect is added only when the failing tier is 4K.
        var note = t == "4K"
            ? "（只说 4K 时要沿用当前明确的画幅；上下文里没有画幅就先问清楚）"
            : "";
        throw new VideoStudioException(
            $"出图尺寸不通过：档位/画幅组合 {t} {a} 不支持{note}。{SupportedSummary()}",
            "ImageSizeUnsupported");
    }

    /// <summary>校验显式给出的尺寸字符串（WIDTHxHEIGHT）：格式合法 + 尺寸白名单，两关都过才返回规范化后的形态。</summary>
    public static string CheckSize(string size)
    {
        // Example: " 2160 X 3840 " becomes "2160x3840". Leading zeros are dropped by parsing, so
        // "02160x3840" normalizes to "2160x3840".
        var text = (size ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "");
        var parts = text.Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var w) || !int.TryParse(parts[1], out var h) || w <= 0 || h <= 0)
        {
            throw new VideoStudioException($"出图尺寸不通过：size 必须是 WIDTHxHEIGHT（例如 2160x3840），给的是 {size ?? "(空)"}。", "ImageSizeUnsupported");
        }

        var normalized = $"{w}x{h}";
        // A long edge of exactly 4096 is rejected with its own message, which points to the 4K
        // sizes in the table, before the allow-list check runs.
        if (Math.Max(w, h) == ForbiddenLongEdge || string.Equals(normalized, $"{ForbiddenLongEdge}x{ForbiddenLongEdge}", StringComparison.Ordinal))
        {
            throw new VideoStudioException(
                $"出图尺寸不通过：不接受 {normalized} —— 规则明令不采用 {ForbiddenLongEdge} 长边，" +
                $"也不要把 {ForbiddenLongEdge}×{ForbiddenLongEdge} 称为本模型支持的原生 4K。" +
                $"要 4K 就用 {TierSizes[("4K", DefaultAspect)]}（9:16）或 {TierSizes[("4K", "16:9")]}（16:9）。",
                "ImageSizeUnsupported");
        }

        // Any other size must appear in SupportedSizes, which is the table values plus the extra
        // sizes.
        if (!SupportedSizes.Contains(normalized, StringComparer.Ordinal))
        {
            throw new VideoStudioException($"出图尺寸不通过：不支持 {normalized}。{SupportedSummary()}", "ImageSizeUnsupported");
        }

        return normalized;
    }

    /// <summary>空质量 → 默认 xhigh；显式给了就必须小写且在白名单里；扩展档只允许 2.5 型号；未知档拒绝不静默改。</summary>
    public static string CheckQuality(string? quality, string? model = null)
    {
        // A null, empty or whitespace quality returns the default instead of throwing.
        var text = (quality ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return DefaultQuality;
        }

        // Mixed or upper case is rejected rather than lowered, so "High" throws.
        if (!string.Equals(text, text.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new VideoStudioException(
                $"出图质量不通过：质量档必须小写（写 \"{text.ToLowerInvariant()}\"，不是 \"{text}\"）；" +
                "HIGH 是质量不是尺寸。", "ImageSizeUnsupported");
        }

        if (StandardQualities.Contains(text, StringComparer.Ordinal))
        {
            return text;
        }

        if (ExtendedQualities.Contains(text, StringComparer.Ordinal))
        {
            // An extended quality passes when the model is blank, is a placeholder, or appears in
            // either 2.5 list. The comparison is ordinal, so the model name's case must match.
            if (!string.IsNullOrWhiteSpace(model) &&
                !IsPlaceholderModel(model) &&
                !DocumentedGptImage25.Contains(model, StringComparer.Ordinal) &&
                !LogicalGptImage25.Contains(model, StringComparer.Ordinal))
            {
                throw new VideoStudioException(
                    $"出图质量不通过：扩展档 \"{text}\" 只允许 GPT Image 2.5 那几个型号" +
                    $"（上游名 {string.Join("/", DocumentedGptImage25)}；" +
                    $"云端逻辑名 {string.Join("/", LogicalGptImage25)}）；当前模型是 \"{model}\"，" +
                    "不能降级提交，也不能换模型顶替。", "ImageSizeUnsupported");
            }

            return text;
        }

        // The message shows the quality as passed in, before trimming.
        throw new VideoStudioException(
            $"出图质量不通过：不认识的质量档 \"{quality}\"；" +
            $"标准档 {string.Join("/", StandardQualities)}，扩展档 {string.Join("/", ExtendedQualities)}。",
            "ImageSizeUnsupported");
    }

    /// <summary>
    /// A placeholder is any model name whose first non-space character is '('.
    /// </summary>
    private static bool IsPlaceholderModel(string model) =>
        !string.IsNullOrWhiteSpace(model) && model.TrimStart().StartsWith('(');

    /// <summary>组合是否受模型约束：1K SKU 型号不能拿来提交超过 2K 的尺寸 —— 否则上游静默降级。</summary>
    public static void CheckModel(string? model, string? size)
    {
        // Does nothing when the model or size is blank, when the model is not in DowngradeModels,
        // or when the size cannot be parsed. Example: the listed model with "1728x3072" throws
        // because 3072 > 2048, while "2048x2048" passes.
        if (string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(size))
        {
            return;
        }
        if (!DowngradeModels.Contains(model, StringComparer.Ordinal))
        {
            return;
        }
        var parts = size.Trim().ToLowerInvariant().Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) &&
            Math.Max(w, h) > 2048)
        {
            throw new VideoStudioException(
                $"出图尺寸不通过：模型 \"{model}\" 是 1K 档 SKU，不能拿来提交 {size}（这是静默降级）；" +
                "要 4K 请用文档列明的 gpt-image-2.5-sunburst 这类型号。", "ImageSizeUnsupported");
        }
    }
}
