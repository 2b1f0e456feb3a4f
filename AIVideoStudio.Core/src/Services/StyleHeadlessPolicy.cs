/*
 * Decides from text whether a style's images should be treated as headless, meaning no face shown.
 * LooksHeadless checks the joined style texts against cue lists in a fixed order: strong headless,
 * then person evidence, then weak product-only cues. Only when none match does it take a majority
 * vote over photo summaries. LooksHeadlessForReference first checks a reference summary against
 * its own cue lists and falls back to LooksHeadless when nothing matches. All matching is
 * case-insensitive substring search.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>无头（不露脸）语义判定：参考图摘要优先，其次款式文字，最后按照片摘要的多数判定。</summary>
public static class StyleHeadlessPolicy
{
    private static readonly string[] StrongHeadlessCues =
    {
        "无头", "无脸", "不露脸", "不见脸", "头部裁切", "裁掉头部", "裁切头部", "颈以下", "颈部以下",
        "下颌以下", "无人物", "不含人物", "headless", "no face", "faceless", "neck-down", "without a head", "crop above the chin"
    };
    private static readonly string[] PersonEvidenceCues =
    {
        "全身", "露脸", "面部", "头部", "头肩", "半身", "上身效果", "背影", "发型", "妆发",
        "full-body", "full body", "face", "head visible", "hairstyle", "makeup", "half-body", "half body"
    };
    private static readonly string[] WeakProductOnlyCues =
    {
        "静物", "平铺", "flat-lay", "flat lay", "product only",
        "裤装", "下装", "长裤", "短裤", "半身裙", "裤腰", "裤腿", "裤脚", "lower body", "lower-body", "pants", "trousers", "skirt"
    };
    private static readonly string[] ReferenceProductOnlyCues =
    {
        "静物", "平铺", "单品图", "商品图", "细节图", "product only", "flat-lay", "flat lay",
        "下半身", "下半身特写", "只拍下半身", "局部特写", "细节特写", "裤腰特写", "裤腿特写", "裤脚特写",
        "鞋部特写", "包袋特写", "配饰特写",
        "lower body", "lower-body", "shoes close-up", "bag close-up", "accessory close-up"
    };

    private static readonly string[] ReferencePersonCues =
    {
        "女模", "男模", "模特", "人物", "身穿", "身着", "穿着", "上身穿", "下身穿", "手拿", "手提",
        "肩背", "背着", "戴着", "搭配", "造型"
    };
    private static readonly string[] VisibleHeadCues =
    {
        "全身", "露脸", "面部", "头部", "头肩", "半身", "上身效果", "背影", "发型", "妆发",
        "full-body", "full body", "face", "head visible", "hairstyle", "makeup", "half-body", "half body"
    };

    public static bool LooksHeadless(IReadOnlyList<string> styleTexts, IReadOnlyList<string>? photoSummaries = null)
    {
        string style = Join(styleTexts);
        if (ContainsAny(style, StrongHeadlessCues)) return true;
        // 半身裙 is removed first because it contains the person cue 半身. A style that mentions only
        // that garment then reaches the weak list, which also holds 半身裙, and counts as headless.
        if (ContainsAny(style.Replace("半身裙", ""), PersonEvidenceCues)) return false;
        if (ContainsAny(style, WeakProductOnlyCues)) return true;
        string[] photoHeadless = (photoSummaries ?? Array.Empty<string>()).Where(summary => !string.IsNullOrWhiteSpace(summary)).ToArray();
        // With no non-blank summaries and no cue in the style text, the answer is not headless.
        if (photoHeadless.Length == 0) return false;
        int headless = 0;
        int person = 0;
        foreach (string summary in photoHeadless)
        {
            // Each summary counts for at most one side, using the same cue order as the style
            // text; summaries that match no cue count for neither.
            if (ContainsAny(summary, StrongHeadlessCues)) headless++;
            else if (ContainsAny(summary.Replace("半身裙", ""), PersonEvidenceCues)) person++;
            else if (ContainsAny(summary, WeakProductOnlyCues)) headless++;
        }
        // Ties are not headless, e.g. two headless and two person summaries give false.
        return headless > person;
    }

    public static bool LooksHeadlessForReference(IReadOnlyList<string> styleTexts, IReadOnlyList<string> photoSummaries,
        string referenceSummary)
    {
        string reference = referenceSummary ?? "";
        if (ContainsAny(reference, StrongHeadlessCues)) return true;
        // Product-only cues are checked before person cues, so a reference mentioning both 模特 and
        // 下半身特写 counts as headless.
        if (ContainsAny(reference, ReferenceProductOnlyCues)) return true;
        if (ContainsAny(reference, ReferencePersonCues)) return false;
        if (ContainsAny(reference.Replace("半身裙", ""), VisibleHeadCues)) return false;
        return LooksHeadless(styleTexts, photoSummaries);
    }

    private static string Join(IReadOnlyList<string> texts) => string.Join("\n", texts.Where(text => !string.IsNullOrWhiteSpace(text)));
    /// <summary>
    /// An empty text matches nothing.
    /// </summary>
    private static bool ContainsAny(string text, IReadOnlyList<string> cues) => text.Length > 0 && cues.Any(cue => text.Contains(cue, StringComparison.OrdinalIgnoreCase));
}
