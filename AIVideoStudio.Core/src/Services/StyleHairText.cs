/*
 * Removes hair colour and dyeing wording from Chinese and English text while keeping the hair
 * style words. WithoutHairColor applies six generated regexes in a fixed order, each working on
 * the previous result. The English patterns ignore case.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>从中英文描述中去除发色与染发表述，保留发型等其余内容。</summary>
public static partial class StyleHairText
{
    public static string WithoutHairColor(string text)
    {
        // Null becomes an empty string; blank text is returned untouched, without trimming.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        // A one-character colour plus 发 collapses to 头发 before the longer Chinese pattern runs,
        // e.g. 金发 becomes 头发.
        string cleaned = ShortChineseDye().Replace(text.Trim(), "头发");
        // Only the hair noun is kept, e.g. 浅棕色的长发 becomes 长发.
        cleaned = ChineseColorBeforeHair().Replace(cleaned, "${hair}");
        cleaned = ChineseDyeVerb().Replace(cleaned, "");
        // This runs before the plain colour pattern so the style word survives, e.g. "brown-dyed
        // long hair" becomes "long hair".
        cleaned = EnglishColoredBeforeStyleHair().Replace(cleaned, "${style}hair");
        // Chains of colour words are dropped whole, e.g. "dark brown hair" becomes "hair"; the
        // replacement is lowercase whatever the input's case.
        cleaned = EnglishColorBeforeHair().Replace(cleaned, "hair");
        // e.g. "hair is dark brown" becomes "hair".
        cleaned = EnglishHairIsColor().Replace(cleaned, "hair");
        return cleaned;
    }

    [GeneratedRegex(@"(?<color>金|银|黑|棕|红|灰|白)发", RegexOptions.Compiled)] private static partial Regex ShortChineseDye();
    [GeneratedRegex(@"(?<color>浅色|深色|亮色|暗色|自然色|(?:浅|深|亮|暗|自然|偏)?(?:红棕|黑棕|浅金|深棕|浅棕|深金|亚麻棕|奶茶棕|焦糖棕|冷棕|暖棕|自然黑|自然棕|黑茶|黑|棕|金|银|灰|红|白|亚麻|栗|焦糖|奶茶|香槟|铂金|咖啡|酒红)(?:色)?)[的]?(?<hair>头发|长发|短发|中长发|卷发|直发|微卷发|波浪发|披肩发|发丝|长直发|长卷发|短卷发|短直发|齐肩发|锁骨发)", RegexOptions.Compiled)] private static partial Regex ChineseColorBeforeHair();
    [GeneratedRegex(@"挑染|漂染|染发|染成", RegexOptions.Compiled)] private static partial Regex ChineseDyeVerb();
    [GeneratedRegex(@"\b(?:light|dark|medium|ash|jet|platinum|silver|golden|blonde|blond|black|brown|auburn|red|gray|grey|caramel|chestnut)(?:[-\s]+(?:light|dark|medium|ash|platinum|silver|golden|blonde|blond|black|brown|auburn|red|gray|grey|caramel|chestnut))*[-\s]+hair\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)] private static partial Regex EnglishColorBeforeHair();
    [GeneratedRegex(@"\b(?:light|dark|medium|ash|platinum|silver|golden|blonde|blond|black|brown|auburn|red|gray|grey|caramel|chestnut)[-\s]+(?:colored|dyed)[-\s]+(?<style>(?:long|short|straight|wavy|curly|shoulder-length|past-shoulder|past shoulder)\s+)?hair\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)] private static partial Regex EnglishColoredBeforeStyleHair();
    [GeneratedRegex(@"\bhair\s+(?:is|was|appears|looks)\s+(?:light|dark|medium|ash|jet|platinum|silver|golden|blonde|blond|black|brown|auburn|red|gray|grey|caramel|chestnut)(?:[-\s]+(?:light|dark|medium|ash|platinum|silver|golden|blonde|blond|black|brown|auburn|red|gray|grey|caramel|chestnut))*\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)] private static partial Regex EnglishHairIsColor();
}
