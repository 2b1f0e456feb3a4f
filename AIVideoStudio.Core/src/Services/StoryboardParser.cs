using System.Globalization;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

public sealed record StoryboardBeat(double Seconds, string Prompt);

/// <summary>
/// Pure, side-effect-free parser that recovers the declared keyframes of an analysis sheet plus
/// their inline timestamps - no I/O, no reliance on a real model.
///
/// Keyframes are labelled with an explicit timestamp after the word `KEYFRAME`, for example
/// `KEYFRAME at 0.0s` or `KEYFRAME #7 5.0s`. We parse that back *structurally* instead of
/// trusting prose like "every three seconds".
/// </summary>
public static class StoryboardParser
{
    /// <summary>
    /// The lookbehind stops the seconds from starting mid-number. In `KEYFRAME 7.5s` the optional
    /// index part could take `7` and leave `5`; that split is rejected, so 7.5 is read as the
    /// seconds. `s` must end a word, so `5 sec` is not a marker.
    /// </summary>
    private static readonly Regex BeatHead = new(
        @"KEYFRAME\s*(?:#?\d+\s*[:：、,，\-–—~至]?\s*)?(?:at\s+)?(?<![\d.])(?<sec>\d+(?:\.\d+)?)\s*s\b\s*[:：]?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// A section heading (`1. SCENE ANALYSIS:` / `CAMERA NOTES`), used only to stop the last
    /// keyframe body at the next real section. ALL-CAPS + length bound, so an ordinary prompt
    /// sentence can never end a beat early.
    /// </summary>
    private static readonly Regex SectionHead = new(
        @"^\s*(?:\d+[.、)]\s+)?[A-Z][A-Z \-/]{6,}\s*[:：]?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Example: `0s - 3.5s | She turns` gives a beat at 0 with `She turns`. The end time is never
    /// used, and a line without `|` is skipped.
    /// </summary>
    private static readonly Regex BeatRange = new(
        @"(?<start>\d+(?:\.\d+)?)\s*s\s*[-–—~至]\s*(?<end>\d+(?:\.\d+)?)\s*s\s*\|\s*(?<body>.+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Keyframe beats ordered by time, each with a non-empty prompt; empty when the sheet has no
    /// timestamped keyframes at all.
    /// </summary>
    public static IReadOnlyList<StoryboardBeat> Parse(string analysisText)
    {
        if (string.IsNullOrWhiteSpace(analysisText)) return Array.Empty<StoryboardBeat>();
        var normalized = analysisText.Replace("\r\n", "\n").Replace('\r', '\n');
        var matches = BeatHead.Matches(normalized);
        if (matches.Count == 0) return Array.Empty<StoryboardBeat>();

        var beats = new List<StoryboardBeat>();
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            if (!double.TryParse(match.Groups["sec"].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var seconds)) continue;
            var bodyStart = match.Index + match.Length;
            // A beat's text runs to the next KEYFRAME marker, or to the end for the last one;
            // CleanBeatPrompt then cuts it at the first all-caps section line.
            var bodyEnd = i + 1 < matches.Count ? matches[i + 1].Index : normalized.Length;
            var prompt = CleanBeatPrompt(normalized[bodyStart..bodyEnd]);
            if (prompt.Length == 0) continue; // a marker with no caption yet
            beats.Add(new StoryboardBeat(seconds, prompt));
        }
        // OrderBy is stable, so beats sharing a timestamp keep their order in the text.
        return beats.OrderBy(b => b.Seconds).ToList();
    }

    /// <summary>
    /// Keyframe beats when the sheet declares them, otherwise `Ns - Ns | body` timeline lines
    /// parsed as beats starting at their first timestamp.
    /// </summary>
    public static IReadOnlyList<StoryboardBeat> ParseWithFallback(string analysisText)
    {
        var beats = Parse(analysisText);
        return beats.Count > 0 ? beats : ParseFromTimeline(analysisText);
    }

    private static IReadOnlyList<StoryboardBeat> ParseFromTimeline(string analysisText)
    {
        if (string.IsNullOrWhiteSpace(analysisText)) return Array.Empty<StoryboardBeat>();
        var normalized = analysisText.Replace("\r\n", "\n").Replace('\r', '\n');
        var beats = new List<StoryboardBeat>();
        foreach (var line in normalized.Split('\n'))
        {
            var match = BeatRange.Match(line);
            if (!match.Success) continue;
            if (!double.TryParse(match.Groups["start"].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var seconds)) continue;
            var prompt = CleanBeatPrompt(match.Groups["body"].Value);
            if (prompt.Length == 0) continue;
            beats.Add(new StoryboardBeat(seconds, prompt));
        }
        return beats.OrderBy(b => b.Seconds).ToList();
    }

    private static string CleanBeatPrompt(string body)
    {
        var lines = body.Split('\n');
        var kept = new List<string>();
        foreach (var line in lines)
        {
            // The section check is case-sensitive, so only an all-caps line of at least seven
            // characters ends the beat.
            if (SectionHead.IsMatch(line)) break;
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            if (BeatHead.IsMatch(trimmed)) continue;
            kept.Add(trimmed);
        }
        return string.Join(" ", kept).Trim();
    }
}
