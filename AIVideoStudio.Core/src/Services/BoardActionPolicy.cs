/*
 * Checks whether an action direction describes a standing pose and otherwise swaps in the first
 * fallback action. Any sitting, kneeling, squatting or lying cue in any field rules the pose out,
 * in English or Chinese.
 */
using AIVideoStudio.Core.Models;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>Keeps catalogue imagery on one recognisable standing product-card silhouette.</summary>
public static class BoardActionPolicy
{
    private static readonly Regex NonStanding = new(
        @"\b(squat|crouch|kneel|kneeling|seated|sitting|sits?|lying|reclin(?:e|ing)|haunch)\w*\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly string[] NonStandingChineseCues = ["蹲", "坐", "跪", "躺", "卧", "席地", "盘腿"];
    private static readonly string[] StandingCues = ["stand", "standing", "feet planted", "legs straight", "straight legs"];

    public static bool IsStanding(ActionDirection action)
    {
        if (action is null) return false;
        var text = string.Join(' ', action.Label, action.StanceWeight, action.HandsArms, action.LegLine,
            action.Torso, action.HeadGaze, action.Expression);
        if (NonStanding.IsMatch(text) || NonStandingChineseCues.Any(cue => text.Contains(cue, StringComparison.Ordinal))) return false;
        // Standing cues count only in the stance and leg fields, so "standing" in the label alone
        // still fails, as does text with no cues at all.
        var support = action.StanceWeight + " " + action.LegLine;
        return StandingCues.Any(cue => support.Contains(cue, StringComparison.OrdinalIgnoreCase));
    }

    public static ActionDirection EnsureStanding(ActionDirection action) =>
        IsStanding(action) ? action : ActionFamilyFallback.Create()[0];
}
