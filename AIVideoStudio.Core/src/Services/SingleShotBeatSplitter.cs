/*
 * Expand acts only on a list holding exactly one beat whose text opens with a numeric time range
 * longer than four seconds. Any other input comes back as the same list with Subdivided false.
 * Each new beat repeats the remaining text with a continuity note.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Splits a single timed beat that spans more than four seconds into consecutive ranges of equal
/// width (at least two, at most <see cref="MaxSegments"/>), each marked as part of the same
/// continuous take.
/// </summary>
public static class SingleShotBeatSplitter
{
    public const double MaxPerBeatSeconds = 4d;
    public const int MaxSegments = 6;

    /// <summary>
    /// Accepts a hyphen, en dash, em dash or "to" between two unsigned decimals, then an optional
    /// "s" and one optional separator.
    /// </summary>
    private static readonly Regex LeadingRange = new(
        @"^\s*(?<start>\d+(?:\.\d+)?)\s*(?:-|–|—|to)\s*(?<end>\d+(?:\.\d+)?)\s*s?\s*[:\-,–—]?\s*(?<text>.*)$",
        RegexOptions.Compiled);

    public sealed record Result(IReadOnlyList<string> Beats, bool Subdivided);

    public static Result Expand(IReadOnlyList<string> beats)
    {
        if (beats.Count != 1)
        {
            return new Result(beats, false);
        }

        var match = LeadingRange.Match(beats[0]);
        if (!match.Success)
        {
            return new Result(beats, false);
        }

        if (!double.TryParse(match.Groups["start"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var start) ||
            !double.TryParse(match.Groups["end"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var end))
        {
            return new Result(beats, false);
        }

        var total = end - start;
        if (total <= MaxPerBeatSeconds)
        {
            return new Result(beats, false);
        }

        var body = match.Groups["text"].Value.Trim();
        // Equal ranges of at most four seconds each, capped at MaxSegments.
        var count = Math.Min(MaxSegments, Math.Max(2, (int)Math.Ceiling(total / MaxPerBeatSeconds)));
        // Example: 0-10s has a total of 10; the ceiling of 2.5 is 3 parts of 3.33 s, giving
        // 0.0-3.3s, 3.3-6.7s and 6.7-10.0s. A 30 s span needs 8 parts, is capped at 6, and gets 5
        // s parts.
        var width = total / count;
        var expanded = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            var from = index == 0 ? start : start + width * index;
            // The outer bounds reuse start and end exactly, so width arithmetic cannot shift them.
            var to = index == count - 1 ? end : start + width * (index + 1);
            var note = index == 0
                ? "(the whole clip is ONE continuous take - the ranges below only mark where each moment falls inside it; the camera keeps rolling throughout)"
                : "(the same continuous take keeps rolling - this moment follows straight on from the one before it, with nothing in between)";
            expanded.Add($"{Format(from)}-{Format(to)}s: {body} {note}");
        }

        return new Result(expanded, true);
    }

    private static string Format(double seconds)
    {
        var rounded = Math.Round(seconds, 1);
        return rounded.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
