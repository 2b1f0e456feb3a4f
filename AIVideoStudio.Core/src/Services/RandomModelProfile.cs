using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A generated model identity for shoots that use no real person ("random model"): an adult of
/// the requested gender whose age, face, hair and build are drawn from the seed, so the same seed
/// always gives the same person. English is the identity lock sent to the image model; Summary is
/// the short Chinese line shown to the user.
/// </summary>
public sealed record RandomModelProfile(string Seed, string Gender, string English, string Summary)
{
    private static readonly (string English, string Chinese)[] Ages =
        [("in her early twenties", "二十出头"), ("in her mid twenties", "二十五岁左右"), ("in her late twenties", "近三十岁"), ("in her early thirties", "三十出头")];
    private static readonly (string English, string Chinese)[] Faces =
        [("an oval face with soft cheekbones", "鹅蛋脸"), ("a heart-shaped face with a defined chin", "心形脸"), ("a slightly square face with a strong jawline", "方圆脸"), ("a long face with high cheekbones", "长脸高颧骨")];
    private static readonly (string English, string Chinese)[] Eyes =
        [("almond-shaped dark brown eyes", "杏眼"), ("narrow monolid eyes", "单眼皮"), ("large double-lidded eyes", "双眼皮大眼"), ("softly hooded brown eyes", "内双")];
    private static readonly (string English, string Chinese)[] FemaleHair =
        [("long straight black hair", "黑色长直发"), ("shoulder-length wavy dark brown hair", "深棕及肩卷发"), ("a sleek low bun of black hair", "黑发低盘发"), ("a chin-length black bob", "黑色齐下巴短发")];
    private static readonly (string English, string Chinese)[] MaleHair =
        [("short black hair with a side part", "黑色侧分短发"), ("a textured dark brown crop", "深棕纹理短发"), ("a clean short buzz cut", "寸头"), ("medium-length black hair swept back", "黑色中长后梳发")];
    private static readonly (string English, string Chinese)[] Builds =
        [("a slim build", "偏瘦"), ("a lean athletic build", "匀称健美"), ("an average build", "标准身材"), ("a tall slender build", "高挑纤细")];

    /// <summary>A profile for the seed; a gender other than MALE gives a woman.</summary>
    public static RandomModelProfile Create(string seed, string? gender)
    {
        var normalized = NormalizeReferenceGender(gender) ?? "FEMALE";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed ?? ""));
        (string English, string Chinese) Pick((string, string)[] options, int index) => options[bytes[index] % options.Length];
        var male = normalized == "MALE";
        var age = Pick(Ages, 0);
        var face = Pick(Faces, 1);
        var eyes = Pick(Eyes, 2);
        var hair = Pick(male ? MaleHair : FemaleHair, 3);
        var build = Pick(Builds, 4);
        var ageText = male ? age.English.Replace("her", "his", StringComparison.Ordinal) : age.English;
        var english = $"A fictional adult {(male ? "man" : "woman")} {ageText}, with {face.English}, {eyes.English}, {hair.English} and {build.English}; "
            + "a new person who resembles no one in the supplied images, the same person in every shot.";
        var summary = $"{(male ? "男" : "女")}·{age.Chinese}·{face.Chinese}·{eyes.Chinese}·{hair.Chinese}·{build.Chinese}";
        return new RandomModelProfile(seed ?? "", normalized, english, summary);
    }

    /// <summary>FEMALE or MALE as an English identity text states it; null when it names neither.</summary>
    public static string? GenderFromEnglish(string? english)
    {
        if (string.IsNullOrWhiteSpace(english)) return null;
        var female = Regex.IsMatch(english, @"\b(woman|women|female|girl|lady)\b", RegexOptions.IgnoreCase);
        var male = Regex.IsMatch(english, @"\b(man|men|male|boy|gentleman)\b", RegexOptions.IgnoreCase);
        return female == male ? null : female ? "FEMALE" : "MALE";
    }

    /// <summary>A reference person's gender as FEMALE or MALE; null when it is unknown or mixed.</summary>
    public static string? NormalizeReferenceGender(string? gender) => (gender ?? "").Trim().ToUpperInvariant() switch
    {
        "FEMALE" or "F" or "WOMAN" or "WOMEN" or "女" or "女性" => "FEMALE",
        "MALE" or "M" or "MAN" or "MEN" or "男" or "男性" => "MALE",
        _ => null
    };

    /// <summary>The reference person's gender first, then a menswear or womenswear hint in the
    /// product text, then the fallback.</summary>
    public static string ResolveGender(string? referenceGender, string? productText, string fallback)
    {
        if (NormalizeReferenceGender(referenceGender) is { } reference) return reference;
        var text = productText ?? "";
        var menswear = Regex.IsMatch(text, @"男装|男款|男士|\bmen'?s\b|\bmenswear\b", RegexOptions.IgnoreCase);
        var womenswear = Regex.IsMatch(text, @"女装|女款|女士|\bwomen'?s\b|\bwomenswear\b", RegexOptions.IgnoreCase);
        if (menswear != womenswear) return menswear ? "MALE" : "FEMALE";
        return NormalizeReferenceGender(fallback) ?? "FEMALE";
    }
}
