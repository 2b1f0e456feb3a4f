/*
 * Turns a LookPutOnPlan into prompt text that describes, beat by beat, when a garment is held,
 * when it is put on and how it shows afterwards. Caption keeps a beat's action as a caption unless
 * it names a garment word. Beat and Beats format single beats, and Ranges merges runs of
 * consecutive frames and thins them to a maximum count. Timeline splits the plan's beats into a
 * before part, the put-on beat and an after part, and joins the sentences for each into one
 * paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Services;

public static class LookTimelineText
{
    public static string Caption(LookTimelineBeat beat, LookPutOnPlan plan)
    {
        // Whitespace and trailing periods are stripped; a null or empty action gives no caption.
        var action = (beat.Action ?? "").Trim().TrimEnd('.');
        if (action.Length == 0) return "";
        // The action is lowercased and split on spaces and punctuation, so "lifts the jacket,"
        // yields "lifts", "the" and "jacket"; if any of these words is among the plan's garment
        // words, the caption is dropped.
        var words = action.ToLowerInvariant().Split(new[] { ' ', '-', '_', ',', ';', '(', ')', '.' },
            StringSplitOptions.RemoveEmptyEntries);
        var words2 = plan.GarmentWords();
        return !words.Any(word => words2.Contains(word)) ? action : "";
    }

    public static string Beat(LookTimelineBeat beat, LookPutOnPlan plan)
    {
        var caption = Caption(beat, plan);
        return caption.Length == 0 ? $"beat {beat.Frame}" : $"beat {beat.Frame} ({caption})";
    }

    public static string Beats(IEnumerable<LookTimelineBeat> beats, LookPutOnPlan plan) =>
        string.Join("; ", beats.Select(beat => Beat(beat, plan)));

    public static string Ranges(IEnumerable<LookTimelineBeat> beats, LookPutOnPlan plan, int maxRanges = int.MaxValue)
    {
        var ranges = new List<(int From, int To, string Caption)>();
        foreach (var beat in beats)
        {
            var caption = Caption(beat, plan);
            // A beat joins the previous range only if it has a caption, the caption matches and
            // its frame directly follows that range's end. For example, frames 3, 4 and 5
            // captioned "turns" become 3–5, while beats without a caption each stay a separate
            // range.
            if (ranges.Count > 0 && caption.Length > 0 && ranges[ranges.Count - 1].Caption == caption &&
                ranges[ranges.Count - 1].To == beat.Frame - 1)
                ranges[ranges.Count - 1] = (ranges[ranges.Count - 1].From, beat.Frame, caption);
            else ranges.Add((beat.Frame, beat.Frame, caption));
        }
        // The first thinning keeps only the first range for each caption; ranges without a caption
        // are all kept.
        if (maxRanges < ranges.Count)
        {
            var unique = new List<(int From, int To, string Caption)>();
            foreach (var range in ranges)
                if (range.Caption.Length == 0 ||
                    !unique.Any(item => item.Caption == range.Caption)) unique.Add(range);
            ranges = unique;
        }
        if (maxRanges < ranges.Count)
        {
            var last = ranges.Count - 1;
            // The second thinning picks maxRanges evenly spaced ranges, including the first and
            // the last. With 10 ranges and a maximum of 4, last is 9 and the indices are round(0,
            // 3, 6, 9).
            ranges = Enumerable.Range(0, maxRanges)
                .Select(index => ranges[(int)System.Math.Round(index * last / (double)System.Math.Max(1, maxRanges - 1),
                    System.MidpointRounding.AwayFromZero)])
                .Distinct()
                .ToList();
        }
        return string.Join("; ", ranges.Select(range =>
        {
            var named = range.Caption.Length == 0 ? "" : " (" + range.Caption + ")";
            return range.From == range.To ? $"beat {range.From}{named}" : $"beats {range.From}–{range.To}{named}";
        }));
    }

    public static string Timeline(LookPutOnPlan plan, string subject, string possessive, string same, string previous)
    {
        // beats[^1] needs at least one beat, and the default case of the position switch needs a
        // non-empty Position.
        LookTimelineBeat[] beats = plan.Beats.ToArray();
        var put = plan.PutOnBeat();
        var where =
            $"{plan.Position switch { "upper_body" => "Upper-body", "lower_body" => "Lower-body", _ => char.ToUpperInvariant(plan.Position[0]) + plan.Position[1..] }}" +
            $" timeline (beat 1 is @Video1's first moment, beat {beats[^1].Frame} its last): ";
        var prefix = previous.Length == 0 ? "" : previous + " is worn and ";

        var before = plan.Before().ToArray();
        // Before-beats are split by whether something is held in them, and each group is capped at
        // four ranges.
        var held = Ranges(before.Where(beat => plan.HeldIn(beat).Count > 0), plan, 4);
        var free = Ranges(before.Where(beat => plan.HeldIn(beat).Count == 0), plan, 4);
        if (held.Length > 0) where += $"{held}: {prefix}{subject} is only in the hands, not worn yet. ";
        if (free.Length > 0) where += $"{free}: {prefix}{subject} is not worn yet. ";
        // When the put-on beat has no usable caption, a generic "the person puts it on" caption is
        // used instead.
        var caption = Caption(put, plan);
        where += (caption.Length == 0 ? $"beat {put.Frame} (the person puts it on)" : Beat(put, plan)) +
                 " is the moment it goes on: in it and every beat after it, to the last frame, " + subject + " is worn" +
                 (previous.Length == 0 ? " and never taken off again" : " and " + previous + " is not worn anymore");

        var after = plan.After().ToArray();
        // After-beats where nothing is worn are treated as close-ups. Beats where something is
        // both worn and held count as lifts. Every other beat goes into the single "through" run,
        // capped at five ranges.
        var closeUps = after.Where(beat => plan.WornIn(beat).Count == 0).ToArray();
        var lifted = after.Where(beat => plan.WornIn(beat).Count > 0 && plan.HeldIn(beat).Count > 0).ToArray();
        var oneTake = Ranges(after.Where(beat => !closeUps.Contains(beat) && !lifted.Contains(beat)), plan, 5);
        if (oneTake.Length > 0) where += " — through " + oneTake;
        where += ". ";
        var lift = lifted.Length == 0 ? ""
            : Ranges(lifted, plan, 3) + ": the garment lifted in the hands is " + same + ", the same one that stays worn. ";
        var show = closeUps.Length == 0 ? ""
            : Ranges(closeUps, plan, 3) + ": the fabric shown close up is " + possessive + "; it is still worn. ";
        where += lifted.Length > 0 && closeUps.Length > 0 && closeUps[0].Frame < lifted[0].Frame
            ? show + lift : lift + show;
        // Removes the trailing space left after the last sentence.
        return where.TrimEnd();
    }
}
