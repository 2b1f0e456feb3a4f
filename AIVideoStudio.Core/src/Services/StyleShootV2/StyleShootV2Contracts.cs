/*
 * Turns persistent window parameters into a StyleShootV2Request and judges whether clothing pieces
 * fit a detected season. StyleShootV2RequestFactory.From maps flags and indices to enum modes and
 * replaces missing values with fallbacks. StyleShootV2SeasonPolicy.Detect scores winter against
 * summer cues drawn from a style brief. IsIncompatible then uses that season to flag any companion
 * piece named in the season's blocked list, and Label gives the season's display text.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>Resolves the persistent window state into a request. SingleProduct is the default; LookBoard,
/// a white-board request, a completed outfit or an imported outfit select their dedicated modes.</summary>
public static class StyleShootV2RequestFactory
{
    public static StyleShootV2Request From(StyleShootV2RequestParameters parameters)
    {
        // LookBoard takes precedence: with IsLookBoardTarget and HasImportedOutfit both true the
        // target is LookBoard; otherwise any one of the other three flags is enough for
        // WhiteBoard.
        var target = parameters.IsLookBoardTarget
            ? StyleShootV2TargetMode.LookBoard
            : (parameters.IsWhiteBoardTarget || parameters.IsCompleteOutfitTarget || parameters.HasImportedOutfit)
                ? StyleShootV2TargetMode.WhiteBoard
                : StyleShootV2TargetMode.SingleProduct;

        // Index 1 and every unlisted index, negatives included, fall through to SpecifiedModel.
        var identityMode = parameters.IdentityModeIndex switch
        {
            0 => StyleShootV2IdentityMode.OutfitPerson,
            2 => StyleShootV2IdentityMode.PhotographyPerson,
            3 => StyleShootV2IdentityMode.Random,
            _ => StyleShootV2IdentityMode.SpecifiedModel,
        };

        // When TryParse fails, the mix becomes PhotoAngleMix.Auto.
        var parsedMix = PhotoAngleMix.TryParse(parameters.ShotMix, out var parsed) ? parsed : PhotoAngleMix.Auto;

        // A null AspectRatio or TargetRole becomes an empty string and a null FramingPlan an empty
        // array; the last four string arguments are always empty here.
        return new StyleShootV2Request(
            target,
            identityMode,
            parameters.ReplicatePose ? StyleShootV2ActionMode.Replicate : StyleShootV2ActionMode.Design,
            parameters.BackgroundSource,
            parameters.Count,
            parameters.AspectRatio ?? "",
            parameters.Resolution,
            parameters.Line,
            parameters.ProportionLock,
            parsedMix,
            parameters.ShotHeight,
            parameters.FramingPlan ?? Array.Empty<PhotoFraming>(),
            parameters.TargetRole ?? "",
            "", "", "", "");
    }
}

/// <summary>Deterministic seasonal gate for uploaded clothing. A separate sheet must not turn winter
/// reference images into a summer lineup (or the reverse).</summary>
public static class StyleShootV2SeasonPolicy
{
    /// <summary>
    /// Text is lowercased before matching, so English entries in these lists must stay lowercase or
    /// they can never match.
    /// </summary>
    private static readonly string[] WinterSeasonCues =
    {
        "冬季", "冬天", "冬日", "秋冬", "寒冬", "winter"
    };
    private static readonly string[] SummerSeasonCues =
    {
        "夏季", "夏天", "夏日", "春夏", "盛夏", "summer"
    };
    private static readonly string[] WinterGarmentCues =
    {
        "羽绒", "大衣", "毛呢", "羊毛", "羊绒", "毛衣", "针织", "保暖", "加绒", "加厚",
        "毛领", "毛绒", "摇粒绒", "抓绒", "围巾", "手套", "雪地靴", "冷帽", "耳罩", "派克",
        "down jacket", "down coat", "puffer", "parka", "wool coat", "cashmere", "fleece",
        "snow boots", "beanie", "scarf", "gloves"
    };
    private static readonly string[] SummerGarmentCues =
    {
        "短裤", "热裤", "沙滩裤", "短袖", "吊带", "背心", "无袖", "凉鞋", "凉拖", "拖鞋",
        "草帽", "亚麻", "冰丝", "防晒", "泳", "比基尼", "shorts", "short pants", "hot pants",
        "tank", "cami", "sleeveless", "sandals", "slides", "slippers", "linen", "swim", "bikini"
    };
    private static readonly string[] WinterBlockedItems =
    {
        "短裤", "热裤", "沙滩裤", "泳裤", "泳衣", "比基尼", "吊带", "背心", "无袖", "凉鞋",
        "凉拖", "人字拖", "拖鞋", "草帽", "亚麻", "防晒", "shorts", "hot pants", "swim",
        "bikini", "tank top", "camisole", "sleeveless", "sandals", "slides", "slippers", "linen"
    };
    private static readonly string[] SummerBlockedItems =
    {
        "羽绒", "大衣", "毛呢", "羊绒", "羊毛", "抓绒", "加绒", "保暖", "雪地靴", "围巾",
        "手套", "冷帽", "毛线帽", "毛球帽", "耳罩", "派克", "毛领", "毛绒", "down jacket",
        "down coat", "puffer", "coat", "wool", "cashmere", "fleece", "snow boots", "scarf",
        "gloves", "beanie", "earmuffs", "parka", "fur"
    };

    /// <summary>Detect the seasonal direction from explicit season/product-category cues. Exclusive
    /// scores are required; mixed or silent evidence imposes no garment restriction.</summary>
    public static StyleShootV2Season Detect(StylePhotoBrief brief, string? styleName = null,
        string? targetFacts = null)
    {
        // A null styleName or Summary concatenates as empty text, and the summary is scored on its
        // own for a bonus.
        var summary = (styleName + " " + brief?.Summary).ToLowerInvariant();
        // The summary is also part of this haystack, so a season word in it counts twice: once as
        // the 5-point bonus and once as a cue.
        var haystack = string.Join(" ", new[]
        {
            summary, targetFacts,
            string.Join(" ", brief?.StyleKeywords ?? Array.Empty<string>()),
            string.Join(" ", brief?.KeyElements ?? Array.Empty<string>()),
            string.Join(" ", brief?.SilhouetteAndWearing ?? Array.Empty<string>()),
            string.Join(" ", brief?.ColorRelationships ?? Array.Empty<string>()),
            string.Join(" ", brief?.Traits ?? Array.Empty<string>()),
        }).ToLowerInvariant();

        // CountCues counts distinct cues present, not repeats. For example, the summary "冬季大衣"
        // gives 5 for the bonus, 1 for the season cue and 1 for the "大衣" garment cue, so winter is
        // 7 and summer is 0.
        int winter = (ContainsAny(summary, WinterSeasonCues) ? 5 : 0)
                     + CountCues(haystack, WinterSeasonCues) + CountCues(haystack, WinterGarmentCues);
        int summer = (ContainsAny(summary, SummerSeasonCues) ? 5 : 0)
                     + CountCues(haystack, SummerSeasonCues) + CountCues(haystack, SummerGarmentCues);
        // Equal scores, including both zero, return Unknown.
        if (winter > summer)
            return StyleShootV2Season.Winter;
        if (summer > winter)
            return StyleShootV2Season.Summer;
        return StyleShootV2Season.Unknown;
    }

    public static bool IsIncompatible(StyleShootV2Companion piece, StyleShootV2Season season)
    {
        // With no detected season, no piece is ever flagged.
        if (season == StyleShootV2Season.Unknown)
            return false;
        // Matching is by substring on both names, so "coat" in the summer list matches any name
        // that contains it.
        var haystack = (piece.NameEnglish + " " + piece.Name).ToLowerInvariant();
        return ContainsAny(haystack, season == StyleShootV2Season.Winter
            ? WinterBlockedItems
            : SummerBlockedItems);
    }

    /// <summary>
    /// Unknown and any other value yield an empty label.
    /// </summary>
    public static string Label(StyleShootV2Season season) => season switch
    {
        StyleShootV2Season.Winter => "冬季",
        StyleShootV2Season.Summer => "夏季",
        _ => "",
    };

    private static int CountCues(string text, string[] cues) => cues.Count(cue => text.Contains(cue));

    private static bool ContainsAny(string text, string[] cues) => cues.Any(cue => text.Contains(cue));
}

/// <summary>
/// Only Count is required. The other values default to medium energy, seed 0 and varied shot
/// height, and the angle mix, framing plan, pose list and aspect ratio default to null.
/// </summary>
public sealed record StyleShootV2ShotDirectionOptions(
    int Count,
    string Energy = "medium",
    int Seed = 0,
    PhotoAngleMix? AngleMix = null,
    string ShotHeight = "varied",
    IReadOnlyList<PhotoFraming>? FramingPlan = null,
    IReadOnlyList<string>? PoseAndExpression = null,
    string TargetRole = "",
    string? AspectRatio = null);
