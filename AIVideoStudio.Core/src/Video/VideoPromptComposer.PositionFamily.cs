/*
 * Classifies a body position by case-insensitive substring checks, returning "upper", "lower" or
 * "foot", or the input unchanged when none match.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Video;

public static partial class VideoPromptComposer
{
    /// <summary>Maps a body position onto its region family: upper, lower or foot.</summary>
    internal static string PositionFamily(string position)
    {
        // Checks run in order, so "upper foot" yields "upper".
        if (position.Contains("upper", StringComparison.OrdinalIgnoreCase))
            return "upper";
        if (position.Contains("lower", StringComparison.OrdinalIgnoreCase))
            return "lower";
        // Unmatched positions pass through as given, so "hand" returns "hand".
        return position.Contains("foot", StringComparison.OrdinalIgnoreCase) || position.Contains("shoe", StringComparison.OrdinalIgnoreCase)
            ? "foot"
            : position;
    }
}
