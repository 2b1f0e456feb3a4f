/*
 * Maps free pose wording and an energy label onto a fixed set of action families, and scores shot
 * frames for how visible a target garment is. PreferredFamilies and HasExplicitAction join and
 * lower-case the pose lines, then count cues through Count. NormalizeEnergy chooses which energy
 * cycle fills the order after the explicit cues. VisibilityScore uses only a shot's Frame and
 * ActionFamily. All state is read-only static data.
 */
namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// Small, deterministic action vocabulary. It recognises Chinese and English cues
/// because the pose wording may be mixed-language.
/// </summary>
public static class StyleShootV2ActionVocabulary
{
    /// <summary>
    /// Each family appears once, and table order breaks score ties and sets the tail of
    /// PreferredFamilies. Cues match as ordinal substrings, so a longer cue also counts its stem:
    /// "standing" hits both "stand" and "standing" and scores 2.
    /// </summary>
    private static readonly (string Family, string[] Cues)[] Cues =
    {
        ("walk", new[] { "walk", "walking", "stride", "step", "走", "行走", "迈步", "跨步" }),
        ("turn", new[] { "turn", "turning", "look back", "looking back", "over the shoulder", "回眸", "回头", "转身", "侧身", "回看" }),
        ("stand", new[] { "stand", "standing", "upright", "站", "站立", "立姿" }),
        ("sit", new[] { "sit", "sitting", "seated", "坐", "坐地", "席地" }),
        ("crouch", new[] { "crouch", "crouching", "squat", "squatting", "蹲", "蹲下" }),
        ("lean", new[] { "lean", "leaning", "靠", "倚", "斜靠" }),
        ("pocket", new[] { "pocket", "hands in pockets", "插兜", "手插兜" }),
        ("hips", new[] { "hands on hips", "hand on hip", "叉腰", "扶腰" }),
        ("cross", new[] { "arms crossed", "crossed arms", "抱臂", "交叉双臂" }),
        ("hair", new[] { "push hair", "tuck hair", "hair back", "拨发", "撩发", "整理头发" }),
        ("adjust", new[] { "adjust", "adjusting", "collar", "cuff", "zipper", "整理", "扶领", "拉链", "袖口" }),
        ("twist", new[] { "twist", "twisting", "torso twist", "扭身", "拧身" }),
        ("tiptoe", new[] { "tiptoe", "on tiptoe", "踮脚", "踮起" }),
        ("neck", new[] { "back of the neck", "neck stretch", "低头", "仰头", "扶颈" }),
    };

    /// <summary>
    /// Cycles are tried in listed order after explicit families, and every name in them also exists
    /// in Cues.
    /// </summary>
    private static readonly string[] EnergyLow =
        { "stand", "lean", "sit", "turn", "hair", "adjust", "neck" };
    private static readonly string[] EnergyMedium =
        { "stand", "walk", "turn", "pocket", "hips", "adjust", "twist" };
    private static readonly string[] EnergyHigh =
        { "walk", "turn", "twist", "tiptoe", "crouch", "hips", "cross" };

    /// <summary>Normalise free wording into the three energy levels.</summary>
    public static string NormalizeEnergy(string? energy)
    {
        // Checks run in order, so text naming both high and calm wording gives "high"; null, blank
        // or unrecognised text falls through to "medium".
        var text = (energy ?? "").Trim().ToLowerInvariant();
        if (text.Contains("high") || text.Contains("高")) return "high";
        if (text.Contains("low") || text.Contains("calm") || text.Contains("quiet") ||
            text.Contains("低") || text.Contains("平静") || text.Contains("冷静")) return "low";
        return "medium";
    }

    /// <summary>
    /// Deterministic preferred family order. Explicit cues from the pose text lead,
    /// then the energy cycle and the remaining families follow. No rotation or randomness.
    /// </summary>
    public static IReadOnlyList<string> PreferredFamilies(IReadOnlyList<string>? poseAndExpression, string? energy)
    {
        var explicitText = string.Join(" ", poseAndExpression ?? Array.Empty<string>()).ToLowerInvariant();
        // A family's score is the total hit count of its cues, and the stable descending sort
        // keeps table order for equal scores.
        var families = Cues
            .Select(entry => (entry.Family, Score: entry.Cues.Sum(cue => Count(explicitText, cue))))
            .Where(entry => entry.Score > 0)
            .OrderByDescending(entry => entry.Score)
            .Select(entry => entry.Family)
            .ToList();
        var cycle = NormalizeEnergy(energy) switch
        {
            "low" => EnergyLow,
            "high" => EnergyHigh,
            _ => EnergyMedium,
        };
        // Both passes skip families already present, so the result always holds all 14 families
        // exactly once. Example: pose "walking, look back" with energy "calm" gives walk (2), turn
        // (1), then stand, lean, sit, hair, adjust, neck, then crouch, pocket, hips, cross, twist,
        // tiptoe.
        foreach (var family in cycle)
            if (!families.Contains(family, StringComparer.OrdinalIgnoreCase))
                families.Add(family);
        foreach (var cue in Cues)
            if (!families.Contains(cue.Family, StringComparer.OrdinalIgnoreCase))
                families.Add(cue.Family);
        return families;
    }

    /// <summary>True when the pose text names any known action cue.</summary>
    public static bool HasExplicitAction(IReadOnlyList<string>? poseAndExpression)
    {
        var text = string.Join(" ", poseAndExpression ?? Array.Empty<string>()).ToLowerInvariant();
        return Cues.Any(entry => entry.Cues.Any(cue => Count(text, cue) > 0));
    }

    /// <summary>Higher is easier to inspect visually.</summary>
    public static int VisibilityScore(StyleShootV2Shot shot, string? targetRole)
    {
        var fullish = shot.Frame.Contains("three-quarter", StringComparison.OrdinalIgnoreCase) ||
                      shot.Frame.Contains("seven-tenths", StringComparison.OrdinalIgnoreCase) ||
                      shot.Frame.Contains("above the knee", StringComparison.OrdinalIgnoreCase);
        // "full body" is tested first, so a frame naming it and a three-quarter phrase counts as
        // full body; unmatched frames get -1.
        var score = shot.Frame.Contains("full body", StringComparison.OrdinalIgnoreCase) ? 2 :
                    fullish ? 1 :
                    shot.Frame.Contains("half-body", StringComparison.OrdinalIgnoreCase) ? 0 : -1;
        var role = TargetWearingRole.Normalize(targetRole);
        // Lower-body and footwear targets double the framing effect: full body totals 4, fullish
        // 2, half-body -2, any other frame -3.
        if (role == "LOWER" || role == "FOOTWEAR")
            score += shot.Frame.Contains("full body", StringComparison.OrdinalIgnoreCase) ? 2 :
                     fullish ? 1 : -2;
        else if (role == "BAG")
        {
            // ActionFamily holds one value, so at most one of these bag penalties applies.
            if (string.Equals(shot.ActionFamily, "cross", StringComparison.OrdinalIgnoreCase)) score -= 2;
            if (string.Equals(shot.ActionFamily, "sit", StringComparison.OrdinalIgnoreCase)) score--;
            if (string.Equals(shot.ActionFamily, "crouch", StringComparison.OrdinalIgnoreCase)) score--;
        }
        else if (role == "ACCESSORY" &&
                 string.Equals(shot.ActionFamily, "cross", StringComparison.OrdinalIgnoreCase))
            score--;
        return score;
    }

    private static int Count(string text, string cue)
    {
        // IndexOf finds an empty string at every index and the loop would never advance, so an
        // empty cue counts 0.
        if (cue.Length == 0) return 0;
        var count = 0;
        var index = 0;
        // Jumping past each hit counts non-overlapping matches: cue "aa" in "aaaa" counts 2, not
        // 3.
        while ((index = text.IndexOf(cue, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += cue.Length;
        }
        return count;
    }
}
