/*
 * Defines the pose-and-expression record for one action direction, plus helpers that build
 * defaults, assign distinct expressions and derive variants. ArcFor builds a list of expressions
 * from style text or built-in pools. Apply writes that list onto a sequence of actions so that no
 * two share an expression. Vary makes a labelled copy of one action with a rotated gaze, pose and
 * expression. The helpers produce changed actions as new records through `with`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Positional record; SourcePhotoId, Fallback and DerivedFromStyle default to null and false when
/// omitted.
/// </summary>
public sealed record ActionDirection(
    string Label,
    string StanceWeight,
    string HandsArms,
    string LegLine,
    string Torso,
    string HeadGaze,
    string Expression,
    string? SourcePhotoId = null,
    bool Fallback = false,
    bool DerivedFromStyle = false);

public static class ActionFamilyFallback
{
    /// <summary>
    /// Builds a new list on each call with two fixed directions, both flagged Fallback.
    /// </summary>
    public static IReadOnlyList<ActionDirection> Create() =>
    [
        new(
            "neutral_standing",
            "weight evenly on both legs, feet shoulder-width apart",
            "arms relaxed at the sides, hands loose",
            "both legs straight, feet planted",
            "upright, shoulders relaxed",
            "looking toward the camera",
            "calm neutral expression, lips relaxed",
            Fallback: true),
        new(
            "weight_shift",
            "weight on one leg, the other knee soft",
            "one hand resting near the waist, the other relaxed",
            "feet apart, one foot slightly forward",
            "subtle hip shift, torso upright",
            "three-quarter gaze toward the camera",
            "relaxed eyes, lips just apart",
            Fallback: true)
    ];
}

/// <summary>
/// Gives each action direction a distinct facial expression, preferring expressions taken from
/// the style and falling back to built-in pools chosen by energy level.
/// </summary>
public static class ExpressionArcPolicy
{
    /// <summary>
    /// Twelve entries. Public because ActionVariation indexes it by variant number; it is also the
    /// low-energy pool and Apply's last-resort pool.
    /// </summary>
    public static readonly string[] FallbackExpressions =
    [
        "calm neutral expression",
        "soft closed-lip smile",
        "confident direct gaze",
        "candid open smile",
        "editorial serious expression",
        "thoughtful gaze slightly away",
        "playful half-smile",
        "relaxed laugh",
        "quietly confident expression",
        "warm approachable smile",
        "cool aloof expression",
        "subtle knowing smile"
    ];

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the text, so "eye" also matches "eyes"
    /// and "eyewear".
    /// </summary>
    private static readonly string[] FacialCues =
    [
        "eye", "eyes", "gaze", "brow", "brows", "mouth", "lip", "lips",
        "smile", "smirk", "grin", "laugh", "jaw", "chin",
        "眼", "眉", "唇", "嘴", "笑", "表情", "神", "脸", "目光", "面部", "神情", "眼神"
    ];

    /// <summary>
    /// Each of these six entries contains a facial cue, so they all pass HasFacialConfiguration.
    /// </summary>
    private static readonly string[] HighEnergyExpressions =
    [
        "steady eye contact with a closed-mouth smile and lifted brows",
        "head tipped back laughing with crinkled eyes",
        "direct gaze with level brows and one corner of the mouth raised",
        "bright open eyes with a wide relaxed smile",
        "chin lifted, eyes on the lens, confident half-smile",
        "shoulders back, eyes bright, lips parted in a laugh",
    ];

    /// <summary>
    /// Fills count entries in three passes: style expressions first, then the energy pool, then
    /// numbered repeats of that pool. Example: count 8, energy "high" and no style text gives the
    /// six high-energy entries, then the first two again with " 2" appended.
    /// </summary>
    public static IReadOnlyList<string> ArcFor(int count, string? energy, IReadOnlyList<string>? styleExpressions = null)
    {
        if (count <= 0) return Array.Empty<string>();

        var values = new List<string>();
        foreach (var value in styleExpressions ?? Array.Empty<string>())
        {
            var expression = ExpressionOnly(WornItemText.StripEyewear(value));
            // Style entries with no facial cue, or left empty after label and reason trimming, are
            // dropped.
            if (expression.Length == 0 || !HasFacialConfiguration(expression)) continue;
            if (values.Contains(expression, StringComparer.OrdinalIgnoreCase)) continue;
            values.Add(expression);
            if (values.Count >= count) return values;
        }

        var normalized = (energy ?? "").Trim().ToLowerInvariant();
        // This is a loose substring test, so a value such as "moderate-high" or a Chinese level
        // word selects the high-energy pool. RequiresExecutableFace uses an exact match instead.
        var source = normalized.Contains("high") || normalized.Contains("moderate") || normalized.Contains("中") || normalized.Contains("高")
            ? HighEnergyExpressions
            : FallbackExpressions;
        foreach (var expression in source)
        {
            if (values.Contains(expression, StringComparer.OrdinalIgnoreCase)) continue;
            values.Add(expression);
            if (values.Count >= count) break;
        }

        // Only runs once the pool is used up. The suffix starts at 2 and rises by one per full
        // pass over the pool, which keeps entries distinct.
        for (var index = 0; values.Count < count; index++)
        {
            values.Add($"{source[index % source.Length]} {(index / source.Length) + 2}");
        }

        return values.Take(count).ToArray();
    }

    /// <summary>
    /// For each action, takes the arc entry at the same index, or else the action's own expression.
    /// Empty or duplicate text is replaced by the first unused pool entry, then the first unused
    /// fallback entry, then a numbered placeholder. Face-less text is also replaced, but only when
    /// energy is exactly moderate or high.
    /// </summary>
    public static IReadOnlyList<ActionDirection> Apply(IReadOnlyList<ActionDirection> actions, IReadOnlyList<string>? arc, string? energy = null)
    {
        if (actions.Count == 0) return actions;

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ActionDirection>(actions.Count);
        var requireExecutableFace = RequiresExecutableFace(energy);
        for (var index = 0; index < actions.Count; index++)
        {
            var action = actions[index];
            var raw = arc?.ElementAtOrDefault(index) ?? action.Expression ?? "";
            var expression = WornItemText.StripEyewear(raw).Trim();
            if (requireExecutableFace && expression.Length > 0 && !HasFacialConfiguration(expression))
                expression = "";
            if (expression.Length == 0 || used.Contains(expression))
            {
                var pool = requireExecutableFace ? HighEnergyExpressions : FallbackExpressions;
                // Example: with energy "high" and three actions with empty expressions, the result
                // is the first three high-energy entries.
                expression = pool.FirstOrDefault(value => !used.Contains(value))
                    ?? FallbackExpressions.FirstOrDefault(value => !used.Contains(value))
                    ?? "expression variation " + (index + 1);
            }
            used.Add(expression);

            var gaze = WornItemText.StripEyewear(action.HeadGaze);
            // If stripping left the gaze blank, an originally blank gaze is kept and a non-blank
            // one becomes a neutral forward gaze.
            if (string.IsNullOrWhiteSpace(gaze))
                gaze = string.IsNullOrWhiteSpace(action.HeadGaze) ? action.HeadGaze : "natural forward gaze";
            result.Add(action with { Expression = expression, HeadGaze = gaze });
        }
        return result;
    }

    /// <summary>
    /// Keeps the text after the first expression label, cuts at any reason label or parenthesized
    /// P-reference, and trims trailing punctuation. Example: "Expression: soft smile (P2)" becomes
    /// "soft smile".
    /// </summary>
    private static string ExpressionOnly(string raw)
    {
        var value = raw.Trim();
        foreach (var marker in new[] { "表情：", "表情:", "expression:", "Expression:" })
        {
            var index = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                value = value[(index + marker.Length)..];
                break;
            }
        }
        // The markers are applied in turn, so the text ends at the earliest one present.
        foreach (var marker in new[] { "依据：", "依据:", "（P", "(P", "（p", "(p" })
        {
            var index = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0) value = value[..index];
        }
        return value.Trim().TrimEnd('。', '；', ';', ',', '，');
    }

    private static bool RequiresExecutableFace(string? energy) =>
        energy is not null &&
        (energy.Equals("moderate", StringComparison.OrdinalIgnoreCase) ||
         energy.Equals("high", StringComparison.OrdinalIgnoreCase));

    private static bool HasFacialConfiguration(string expression) =>
        FacialCues.Any(cue => expression.Contains(cue, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Per-iteration variation of an action: gaze line, pose micro-change and expression.
/// Variant 0 is the action unchanged.
/// </summary>
public static class ActionVariation
{
    private static readonly (string Gaze, string Pose)[] Variants =
    [
        ("looking directly into the camera", "one hand resting near the waist, the other relaxed"),
        ("looking slightly off-camera to the side", "one hand adjusting the cuff or sleeve"),
        ("looking down toward the garment", "one hand holding the bag strap or pocket edge"),
        ("looking back over one shoulder", "arms relaxed with one hand near the hip")
    ];

    /// <summary>
    /// Variant 0 or below returns the same instance. Variant n uses pair (n-1) mod 4 and fallback
    /// expression (n-1) mod 12, moving to index n mod 12 if that matches the current expression.
    /// Example: variant 5 gives the first pair, "editorial serious expression" and the suffix
    /// "_v5".
    /// </summary>
    public static ActionDirection Vary(ActionDirection action, int variant)
    {
        if (variant <= 0) return action;

        var (gaze, pose) = Variants[(variant - 1) % Variants.Length];
        var expression = ExpressionArcPolicy.FallbackExpressions[(variant - 1) % ExpressionArcPolicy.FallbackExpressions.Length];
        if (string.Equals(expression, action.Expression, StringComparison.OrdinalIgnoreCase))
            expression = ExpressionArcPolicy.FallbackExpressions[variant % ExpressionArcPolicy.FallbackExpressions.Length];
        return action with { Label = action.Label + "_v" + variant, HeadGaze = gaze, HandsArms = pose, Expression = expression };
    }
}
