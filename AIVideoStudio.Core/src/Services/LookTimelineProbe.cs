using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Reads the reference video's look timeline (one <see cref="LookTimelineBeat"/> per sampled
/// frame): which track a body position belongs to, whether two garment names mean the same
/// garment, and where a garment held in the hands is put on.
/// </summary>
public static class LookTimelineProbe
{
    /// <summary>
    /// The timeline track of a body position. Positions are snake_case ("upper_body",
    /// "lower_body", ...); an outer layer ("outer", "upper_body_outer") shares the upper-body track,
    /// and a role written with spaces ("upper body") maps to the same key.
    /// </summary>
    public static string TrackPosition(string position)
    {
        var key = (position ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
        return key == "outer" || key.StartsWith("upper_body", StringComparison.Ordinal) ? "upper_body" : key;
    }

    /// <summary>
    /// Two names are the same garment when they match ignoring case, or when every word of one
    /// (singular, letters only) appears in the other, e.g. "jeans" and "blue jeans".
    /// </summary>
    public static bool SameGarment(string a, string b)
    {
        if (string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        var left = Words(a);
        var right = Words(b);
        if (left.Count == 0 || right.Count == 0) return false;
        return left.IsSubsetOf(right) || right.IsSubsetOf(left);
    }

    private static HashSet<string> Words(string? name) => Regex.Split((name ?? "").ToLowerInvariant(), "[^a-z]+")
        .Where(word => word.Length > 0)
        .Select(word => word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss") ? word[..^1] : word)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The put-on moment at a position: the first beat where a garment is worn on that track that
    /// was not worn at the start and was held in the hands at an earlier beat. Null when the
    /// timeline is empty or shows no such moment.
    /// </summary>
    public static LookPutOnPlan? PutOn(IReadOnlyList<LookTimelineBeat>? timeline, string position)
    {
        if (timeline is null || timeline.Count == 0) return null;
        var track = TrackPosition(position);
        var start = timeline.Select(beat => beat.WornAt(track)).FirstOrDefault(worn => worn.Count > 0) ?? [];
        var held = new List<string>();
        for (var index = 0; index < timeline.Count; index++)
        {
            var beat = timeline[index];
            var added = beat.WornAt(track)
                .Where(name => !start.Any(old => SameGarment(old, name)))
                .Where(name => held.Any(h => SameGarment(h, name)))
                .ToArray();
            if (added.Length > 0)
                return new LookPutOnPlan(track, start, added, index, timeline);
            held.AddRange(beat.HeldAt(track));
        }
        return null;
    }

    private static readonly Regex PutOnWords = new(
        @"\b(puts?|putting|pulls?|pulling|slips?|slipping|shrugs?|shrugging|throws?|throwing)\b[^.;]{0,30}\bon\b|\b(zips?|zipping|buttons?|buttoning)\b[^.;]{0,20}\bup\b|\b(dresses|dressing|gets dressed|changes into|changing into)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when a beat caption describes the act of putting a garment on.</summary>
    public static bool DescribesPutOn(string? caption) => !string.IsNullOrWhiteSpace(caption) && PutOnWords.IsMatch(caption);
}
