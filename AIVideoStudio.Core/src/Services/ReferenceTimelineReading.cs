using System.Globalization;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>What the @Video1 timeline pass adds to a generation request, as one readable section: the small
/// first reading of the reference worn over time, with the standing rule every worn row must then obey.</summary>
public static class ReferenceTimelineReading
{
    /// <summary>The state changes among the frames looked at this many times along the clip, one image per
    /// frame. The estimator charges the probe from this setting so the estimate never drifts from the
    /// cost of the run it describes.</summary>
    public const int TimedTiles = 3;

    public const string Instructions = """

        REFERENCE_TIMELINE_EVIDENCE — this request carries a reading of @Video1 made from one contact sheet (one tile every step, each tile stamped with its time): per time range, what the reference person wears and what is only held, by body position. It is a cheap first reading and can be wrong: confirm it against @Video1 itself, and trust the video where the two disagree. Use it so that no shot is missed.
        LATER_CUT_GARMENTS — the reference may wear different clothes before and after a cut or a transition. Every garment at a position a supplied item replaces is OLD in every segment of the video, a later outfit included: the supplied look is worn there too, never only in the segments that resemble the look photo.
        HEADWEAR_AND_BAGS_PER_SEGMENT — when the reference changes its hat or bag between segments, each segment keeps its own; record them per wardrobe_timeline entry. A hat or bag that no supplied item replaces stays exactly as its own segment shows it.
        TRANSITIONS_ARE_EDITS — a fade, blur, wipe, dissolve or double exposure in @Video1 is an edit effect: describe it as part of the timeline to reproduce where @Video1 has it, and never as a moment to blend in, dissolve to or overlay a supplied image. A frame that fades to black stays black.

        """;

    /// <summary>One garment run inside this sheet, the span beats the tile it was judged from represented.
    /// Track positions as tile-grid rows, so the estimator's hood rule reads the same as the probe's.</summary>
    public static IReadOnlyList<ReferenceWornRun> Runs(IReadOnlyList<LookTimelineBeat> beats, string position)
    {
        if (beats == null || beats.Count == 0)
        {
            return [];
        }
        // Positions are mapped to tracks first so that every beat is read at the same tile-grid
        // row as the probe reads it.
        var track = LookTimelineProbe.TrackPosition(position);
        var spans = new List<RunBuild>();
        for (var index = 0; index < beats.Count; index++)
        {
            var worn = WornAt(beats[index], track);
            if (worn.Length == 0)
            {
                continue;
            }
            // A beat whose set matches the open run extends it, so a run spans from its first to
            // its last matching frame, skipping empty beats between.
            if (spans.Count > 0 && SameSet(spans[^1].Names, worn))
            {
                spans[^1].To = beats[index].Frame;
                spans[^1].Tiles.Add(worn.ToArray());
            }
            else if (spans.Count <= 0 || !ReturnsTo(beats, index + 1, track, spans[^1].Names))
            {
                spans.Add(new RunBuild(worn.ToArray(), beats[index].Frame, [worn.ToArray()]));
            }
        }
        // A run seen at a single frame has To equal to From and is dropped, so one isolated
        // reading never forms a run of its own.
        return spans
            .Where(run => run.To > run.From)
            .Select(run => new ReferenceWornRun(track, Label(run.Tiles), run.From, run.To))
            .ToArray();
    }

    /// <summary>Every garment worn at any of the positions, first appearance order, tile-grid rows — what to
    /// look for when it does not already have a name.</summary>
    public static IReadOnlyList<string> WornAcross(IReadOnlyList<LookTimelineBeat> beats, IEnumerable<string> positions)
    {
        var names = new List<string>();
        foreach (var position in positions)
        {
            foreach (var run in Runs(beats, position))
            {
                foreach (var name in run.Names)
                {
                    Add(names, name);
                }
            }
        }
        return names;
    }

    /// <summary>The garments worn at the positions after the first run there: what the person also wears
    /// through the clip, to be listed as what to look for. Empty when the first run never ends.</summary>
    public static IReadOnlyList<string> LaterLooks(IReadOnlyList<LookTimelineBeat> beats, IEnumerable<string> positions)
    {
        var first = new List<string>();
        var later = new List<string>();
        foreach (var position in positions)
        {
            var runs = Runs(beats, position);
            if (runs.Count < 2)
            {
                continue;
            }
            foreach (var name in runs[0].Names)
            {
                Add(first, name);
            }
            for (var index = 1; index < runs.Count; index++)
            {
                foreach (var name in runs[index].Names)
                {
                    Add(later, name);
                }
            }
        }
        // Anything already worn in a first run, at any position, is removed, so only garments that
        // first appear later remain.
        later.RemoveAll(name => first.Any(other => LookTimelineProbe.SameGarment(other, name)));
        return later;
    }

    /// <summary>The costume's visible changes as one readable clause, trusted only where the sheet saw the
    /// same garment for at least three consecutive frames. Null when the reference keeps one outfit
    /// throughout.</summary>
    public static string ChangeText(IReadOnlyList<LookTimelineBeat> beats, double stepSeconds, string position)
    {
        if (beats == null || beats.Count == 0)
        {
            return null;
        }
        var confident = new List<ReferenceWornRun>();
        foreach (var run in Runs(beats, position))
        {
            // Runs covering fewer than three beats are skipped; for a run from beat 4 to beat 5, 5
            // - 4 + 1 = 2, so it is not trusted.
            if (run.ToBeat - run.FromBeat + 1 < 3)
            {
                continue;
            }
            // Neighbouring confident runs whose wording differs but names the same costume are
            // merged, so a reworded reading does not count as a change.
            if (confident.Count > 0 && SameItems(confident[^1].Names, run.Names))
            {
                confident[^1] = confident[^1] with { ToBeat = run.ToBeat };
            }
            else
            {
                confident.Add(run);
            }
        }
        // One confident run means one outfit throughout, which is reported as null, not as a
        // single clause.
        if (confident.Count < 2)
        {
            return null;
        }
        var lastFrame = beats[^1].Frame;
        var parts = new List<string>(confident.Count);
        for (var index = 0; index < confident.Count; index++)
        {
            var run = confident[index];
            if (index == 0)
            {
                parts.Add($"{run.Name} until about {Number(run.ToSeconds(stepSeconds))} s");
            }
            else if (run.ToBeat >= lastFrame)
            {
                parts.Add($"then {run.Name} from about {Number(run.FromSeconds(stepSeconds))} s to the end");
            }
            else
            {
                parts.Add($"then {run.Name} from about {Number(run.FromSeconds(stepSeconds))} s until about {Number(run.ToSeconds(stepSeconds))} s");
            }
        }
        return string.Join(", ", parts);
    }

    /// <summary>One costume for both readings: the deterministic key, or the same type once each reading's
    /// own wording is reduced to its letters and trailing plurals (<c>no_hood</c> and <c>no hoods</c>).</summary>
    public static bool SameItem(string a, string b)
    {
        if (LookTimelineProbe.SameGarment(a, b))
        {
            return true;
        }
        var left = Stems(a);
        var right = Stems(b);
        // Needs at least two stems on the left and at least two shared stems; "no_hood" and "no
        // hoods" both reduce to no and hood, so they match, while a single shared word never does.
        return left.Length >= 2 && left.Intersect(right).Skip(1).Any();
    }

    /// <summary>Stretches of beats where nothing changes, as readable lines with their time ranges.</summary>
    public static string InventoryText(IReadOnlyList<LookTimelineBeat> beats, double stepSeconds)
    {
        if (beats == null || beats.Count == 0)
        {
            return "";
        }
        var runs = new List<(int From, int To)>();
        for (var start = 0; start < beats.Count;)
        {
            // Each stretch starts one past its first beat, so a stretch of one beat has end -
            // start of 1 and is left out of the inventory.
            var end = start + 1;
            while (end < beats.Count && SameState(beats[start], beats[end]))
            {
                end++;
            }
            if (end - start > 1)
            {
                runs.Add((start, end));
            }
            start = end;
        }
        // The end index is exclusive, so with a step of 0.5 s beats 2 to 4 read as "1-2 s".
        return string.Join("\n", runs.Select(range => $"{Range(range.From, range.To, stepSeconds)}: {Describe(beats[range.From])}"));
    }

    private static bool ReturnsTo(IReadOnlyList<LookTimelineBeat> beats, int from, string track, string[] names)
    {
        for (var index = from; index < beats.Count; index++)
        {
            var worn = WornAt(beats[index], track);
            if (worn.Length > 0)
            {
                // Only the first non-empty beat ahead decides; if no beat ahead wears anything at
                // the track, the answer is false.
                return SameSet(names, worn);
            }
        }
        return false;
    }

    /// <summary>What the reading wears at the track, hoods left out at the headwear track.</summary>
    private static string[] WornAt(LookTimelineBeat beat, string track) => beat.WornAt(track)
        .Where(name => track != "headwear" || !IsHood(name))
        .ToArray();

    public static bool IsHood(string name) => Regex.IsMatch(name, @"\bhoods?\b", RegexOptions.IgnoreCase);

    /// <summary>The costume a span spent most of its tiles in — one frame is a guess the model can get wrong.
    /// Ties go to the earlier tile.</summary>
    private static IReadOnlyList<string> Label(List<string[]> tiles)
    {
        // With no strictly larger count, the earliest tile keeps the label, which settles ties in
        // favour of the earlier tile.
        var label = tiles[0];
        var votes = 0;
        foreach (var tile in tiles)
        {
            var count = tiles.Count(other => SameSet(tile, other));
            if (count > votes)
            {
                label = tile;
                votes = count;
            }
        }
        return label;
    }

    private static void Add(List<string> names, string name)
    {
        // Empty names are skipped and a name the probe calls the same garment as one already
        // present is not added again.
        if (name.Length > 0 && !names.Any(other => LookTimelineProbe.SameGarment(other, name)))
        {
            names.Add(name);
        }
    }

    /// <summary>Same garments ignoring order — between steps the model sometimes lists the same pieces the
    /// other way round.</summary>
    private static bool SameSet(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Count == right.Count && left.All(a => right.Any(b => LookTimelineProbe.SameGarment(a, b)));

    /// <summary>The same costumes with the reads' differing wording forgiven.</summary>
    private static bool SameItems(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Count == right.Count && left.All(a => right.Any(b => SameItem(a, b)));

    /// <summary>Coverage and garment equality, nothing more.</summary>
    private static bool SameState(LookTimelineBeat left, LookTimelineBeat right) =>
        SameGarments(left.Worn, right.Worn) && SameGarments(left.Held, right.Held);

    private static bool SameGarments(IReadOnlyList<LookTimelineGarment> left, IReadOnlyList<LookTimelineGarment> right) =>
        left.Count == right.Count && left.All(a => right.Any(b =>
            a.Position == b.Position && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)));

    private static string Describe(LookTimelineBeat beat)
    {
        var parts = new List<string>();
        if (beat.Worn.Count > 0)
        {
            parts.Add("worn " + string.Join(", ", beat.Worn.Select(g => $"{g.Name} ({PositionText(g.Position)})")));
        }
        if (beat.Held.Count > 0)
        {
            parts.Add("held " + string.Join(", ", beat.Held.Select(g => $"{g.Name} ({PositionText(g.Position)})")));
        }
        return parts.Count == 0 ? "nothing worn or held at the tracked positions" : string.Join("; ", parts);
    }

    private static string PositionText(string position) => position.Replace('_', ' ');

    private static string Range(int start, int end, double stepSeconds) =>
        $"{Number(start * stepSeconds)}-{Number(end * stepSeconds)} s";

    private static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static string[] Stems(string name) => Regex.Split(name.ToLowerInvariant(), "[^a-z]+")
        .Where(word => word.Length > 0)
        .Select(word => word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss") ? word[..^1] : word)
        .ToArray();

    /// <summary>
    /// From and To are frame numbers taken from the beats, not indices into the beat list.
    /// </summary>
    private sealed class RunBuild(string[] names, int from, List<string[]> tiles)
    {
        public readonly string[] Names = names;
        public readonly List<string[]> Tiles = tiles;
        public int From = from;
        public int To = from;
    }

    /// <summary>Every body position a look check covers: the reading's coverage, headwear included as its
    /// own track, and the clothes and accessories directive's positions on top.</summary>
    public static readonly string[] AllPositions = ["upper_body", "lower_body", "legs", "footwear", "headwear", "carried_bag"];
}
