/*
 * Holds a four-way percentage split of shot kinds and turns it into a per-shot camera and face
 * plan for a prompt. Normalize clamps raw input and rescales it to sum to 100, TryParse reads the
 * comma form that Serialize writes, and Plan spreads the kinds over a batch in proportion.
 * Instruction combines Plan's script with Label's summary into one block of prompt text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Models;

/// The user's ratio of the four shot kinds — frontal, three-quarter, profile and look-back.
/// Percentages normalized to 100. The prompt reads it back as a literal shot-by-shot script
/// so the model cannot quietly make every shot frontal and call it three-quarter.
public sealed record PhotoAngleMix(int Front, int ThreeQuarter, int Profile, int LookBack)
{
    /// <summary>
    /// Default returned by Normalize when all inputs are zero, and by TryParse on failure.
    /// </summary>
    public static PhotoAngleMix Auto { get; } = new(25, 50, 25, 0);
    public static PhotoAngleMix Frontal { get; } = new(100, 0, 0, 0);

    public int Total => Front + ThreeQuarter + Profile + LookBack;

    public static PhotoAngleMix Normalize(int front, int threeQuarter, int profile, int lookBack)
    {
        var raw = new PhotoAngleMix(Clamp(front), Clamp(threeQuarter), Clamp(profile), Clamp(lookBack));
        if (raw.Total == 0) return Auto;
        if (raw.Total == 100) return raw;
        // Each value is scaled to its share of 100 and rounded; for example (1,1,1,0) has a total
        // of 3, and each share of 33.33 rounds to 33, so the sum is 99.
        var scaled = new[] { raw.Front, raw.ThreeQuarter, raw.Profile, raw.LookBack }
            .Select(value => (int)Math.Round(value * 100d / raw.Total)).ToArray();
        // Rounding can leave the sum off 100, so the difference goes to the first largest entry,
        // turning (33,33,33,0) into (34,33,33,0); Math.Max keeps that entry from going negative.
        var drift = 100 - scaled.Sum();
        if (drift != 0)
        {
            var largest = Array.IndexOf(scaled, scaled.Max());
            scaled[largest] = Math.Max(0, scaled[largest] + drift);
        }
        return new PhotoAngleMix(scaled[0], scaled[1], scaled[2], scaled[3]);
    }

    /// Accepts "front,threeQuarter,profile,lookBack" separated by commas, spaces or slashes.
    public static bool TryParse(string? text, out PhotoAngleMix mix)
    {
        mix = Auto;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Also splits on the full-width comma, and empty pieces are dropped, so "25, 50,25,0"
        // still gives four parts.
        var parts = text.Split([',', '，', ' ', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every part must parse before any int.Parse below runs; otherwise mix stays Auto and
        // false is returned.
        if (parts.Length != 4 || !parts.All(part => int.TryParse(part, out _))) return false;
        mix = Normalize(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
        return true;
    }

    /// <summary>
    /// Produces the comma-separated form that TryParse accepts.
    /// </summary>
    public string Serialize() => $"{Front},{ThreeQuarter},{Profile},{LookBack}";

    public string Label()
    {
        // Kinds at 0% are left out, so an all-zero mix yields an empty string.
        var bits = new List<string>();
        if (Front > 0) bits.Add($"{Front}% 正面");
        if (ThreeQuarter > 0) bits.Add($"{ThreeQuarter}% 三分之四");
        if (Profile > 0) bits.Add($"{Profile}% 侧面");
        if (LookBack > 0) bits.Add($"{LookBack}% 回眸");
        return string.Join(" · ", bits);
    }

    /// The shot-by-shot script for a batch of `count` shots.
    /// Every shot belongs to exactly one of the four kinds, with a camera angle and a
    /// matching face direction.
    public (string Camera, string Face)[] Plan(int count)
    {
        if (count <= 0) return [];
        var ratios = new[] { Front, ThreeQuarter, Profile, LookBack };
        var assigned = new double[4];
        var kinds = new int[count];
        // Each shot credits every kind with its ratio fraction, gives the shot to the kind with
        // the most credit (ties go to the lower index because of the strict comparison), then
        // charges that kind one shot, so the counts track the ratios. For Auto with count 4,
        // credits of .25/.5/.25/0 pick three-quarter, then .5/0/.5/0 pick frontal, then
        // -.25/.5/.75/0 pick profile, then 0/1/0/0 pick three-quarter, giving 1,0,2,1.
        for (var index = 0; index < count; index++)
        {
            for (var f = 0; f < 4; f++) assigned[f] += ratios[f] / 100d;
            var most = 0;
            for (var f = 1; f < 4; f++) if (assigned[f] > assigned[most]) most = f;
            kinds[index] = most;
            assigned[most] -= 1d;
        }
        // The dominant kind leads the batch: swap it onto the first shot if it landed later.
        var dominant = Array.IndexOf(ratios, ratios.Max());
        // Swaps only when the dominant kind has a nonzero share and appears in the batch; a tie
        // for dominant resolves to the lower index.
        if (ratios[dominant] > 0 && kinds[0] != dominant && kinds.Contains(dominant))
        {
            var other = Array.IndexOf(kinds, dominant);
            (kinds[0], kinds[other]) = (kinds[other], kinds[0]);
        }
        // Index 1, three-quarter, falls into the default arm.
        return kinds.Select(kind => kind switch
        {
            0 => ("frontal eye-level", "face to the lens"),
            2 => ("side profile, 80 degrees off the frontal axis", "face in profile"),
            3 => ("three-quarter from behind", "face turned back over the shoulder"),
            _ => ("three-quarter, 40 degrees off the frontal axis", "face turned 40 degrees from the lens"),
        }).ToArray();
    }

    public static string Instruction(PhotoAngleMix mix, int count)
    {
        var plan = mix.Plan(count);
        var script = string.Join("; ",
            plan.Select((pair, index) => $"shot {index + 1}: camera {pair.Camera}, {pair.Face}"));
        return " SHOT SCRIPT (user angle mix " + mix.Label() + ") — " + script + ". "
             + "Write each shot's Camera angle and body/gaze so they match exactly. "
             + "This is a real shoot around one person and one location: every shot must move "
             + "the camera by changing at least one of height, distance or horizontal angle "
             + "from the previous shot, and the subject's size in frame may change naturally, "
             + "while the lens family, the person, the outfit and the location stay the same. "
             + "Never reuse the same camera position. The horizontal angle and the face "
             + "direction follow this mix. When the camera turns or moves, the background "
             + "continues the same space with correct perspective and parallax; never repeat "
             + "one flat background view. Never replace a three-quarter, profile or "
             + "look-back shot with another frontal one.";
    }

    /// <summary>
    /// Used by Normalize so that each input lies in 0..100 before totaling.
    /// </summary>
    internal static int Clamp(int value) => Math.Clamp(value, 0, 100);
}
