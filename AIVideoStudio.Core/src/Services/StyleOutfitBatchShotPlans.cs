namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;

public static class StyleOutfitBatchShotPlans
{
    public const int MaxUniqueShots = 12;

    // Orthogonal camera axes. The 4x3 matrix gives twelve angle plus height
    // combinations for the camera plan to walk through.
    private static readonly string[] CameraAngles =
        ["front", "three-quarter", "profile", "back"];
    private static readonly string[] CameraHeights =
        ["eye-level", "low angle", "high angle"];

    // Unit index deals angles out from that unit's OWN offset, and walks to
    // the next free slot on a repeat.
    // Selfie sessions drop every back-facing plan: eye contact with the lens
    // is the product.
    public static IReadOnlyList<string> CameraPlanForUnit(
        IReadOnlyList<PhotoFraming> frames,
        int unitIndex,
        bool selfie = false)
    {
        if (frames.Count == 0) return Array.Empty<string>();
        var angles = selfie
            ? CameraAngles.Where(angle =>
                !angle.Equals("back", StringComparison.OrdinalIgnoreCase)).ToArray()
            : CameraAngles;
        // Heights are the outer loop, so all angles cycle at eye level before any low or high
        // angle appears.
        var combinations = CameraHeights
            .SelectMany(_ => angles, (height, angle) => $"{angle} {height}")
            .ToArray();
        // Multiplying by 5 spreads neighbouring units apart, e.g. with 12 combinations unit 1
        // starts at 5 and unit 2 at 10; with 9 selfie combinations unit 2 starts at 1.
        var offset = Math.Abs(unitIndex) * 5 % combinations.Length;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new string[frames.Count];
        for (var i = 0; i < frames.Count; i++)
        {
            for (var step = 0; step < combinations.Length; step++)
            {
                // Adding i gives each shot its own starting combination, and step walks forward
                // from there until a frame plus camera pair is found that no earlier shot in this
                // unit has used.
                var candidate = combinations[(offset + i + step) % combinations.Length];
                var signature = StyleOutfitBatchShotContext.ShotSignature(frames[i], candidate);
                if (!used.Add(signature)) continue;
                result[i] = candidate;
                break;
            }
            // When every combination is already taken for this frame, the shot falls back to its
            // plain offset slot and accepts the repeat.
            result[i] ??= combinations[(offset + i) % combinations.Length];
        }
        return result;
    }

    // Unit-level families force every later unit through a different visible
    // action arc instead of relying on paraphrase of the same script.
    private static readonly string[] ActionFamilies =
    [
        "weight shift with cuff, collar or strap adjustments",
        "stepping and hip-led turns",
        "torso twists while handling the bag or strap",
        "leans and over-the-shoulder looks",
        "walking with garment movement"
    ];

    public static string ActionFamilyForUnit(int unitIndex)
    {
        // Math.Abs keeps negative unit indexes inside the array; with five families, units 0 and 5
        // share an arc.
        return ActionFamilies[Math.Abs(unitIndex) % ActionFamilies.Length];
    }

    // A camera plan's leading word picks the direction the backing states
    // must describe.
    public static string ViewForCameraPlan(string plan)
    {
        // Anything not starting with front, three-quarter or profile counts as back, including
        // unknown or empty plans.
        return plan.StartsWith("front", StringComparison.OrdinalIgnoreCase) ? "front"
            : plan.StartsWith("three-quarter", StringComparison.OrdinalIgnoreCase) ? "three_quarter"
            : plan.StartsWith("profile", StringComparison.OrdinalIgnoreCase) ? "profile"
            : "back";
    }
    public static string CameraTextForShot(
        string plan,
        PhotoFraming frame,
        bool headless = false,
        bool bodyVisible = true)
    {
        // Three-quarter plans and headless shots add no angle phrase, so only the plan text
        // carries the direction.
        var angle = headless
            ? ""
            : plan.StartsWith("back", StringComparison.OrdinalIgnoreCase)
            ? "back to the camera, no face is visible; "
            : plan.StartsWith("profile", StringComparison.OrdinalIgnoreCase)
                ? "face in profile; "
                : plan.StartsWith("front", StringComparison.OrdinalIgnoreCase) ? "facing the lens; " : "";
        var framing = headless
            ? bodyVisible
                ? frame switch
                {
                    // No face, so the framing pins where the torso ends at
                    // the neck line.
                    PhotoFraming.FullBody => "complete silhouette from neck to shoes.",
                    PhotoFraming.ThreeQuarter => "frame from below the neck to mid-calf, knees visible.",
                    PhotoFraming.HalfBody => "frame from below the neck to upper thigh.",
                    PhotoFraming.UpperBody => "frame from below the neck to waist.",
                    PhotoFraming.CloseUp => "tight garment detail at the neck and shoulders.",
                    _ => "framing follows the assigned angle and height."
                }
                : frame switch
                {
                    PhotoFraming.FullBody => "product-only staging, whole item visible.",
                    PhotoFraming.ThreeQuarter => "product-only three-quarter staging.",
                    PhotoFraming.HalfBody => "product-only half staging.",
                    PhotoFraming.UpperBody => "product-only upper detail.",
                    PhotoFraming.CloseUp => "product-only close detail.",
                    _ => "product-only framing follows the assigned angle and height."
                }
            : frame switch
            {
                PhotoFraming.FullBody => "full-body crop from head to feet, complete shoes.",
                PhotoFraming.ThreeQuarter => "three-quarter crop from head to mid-calf, knees visible, feet not in frame.",
                PhotoFraming.HalfBody => "half-body crop from the top of the head to mid-thigh, no knees or feet.",
                PhotoFraming.UpperBody => "upper-body crop from the waist up, no hips or legs.",
                PhotoFraming.CloseUp => "close-up crop of the face and upper torso, tighter than a three-quarter frame.",
                _ => "camera framing follows the assigned plan."
            };
        // The plan always leads the text, so ViewForCameraPlan and GazeForCameraPlan read the same
        // leading word later.
        return $"{plan}; {angle}{framing}";
    }

    // "back to the camera" is a claim about the head and says nothing about
    // the eyes, so the gaze is stated explicitly. Selfie sessions always look
    // toward the lens.
    public static string? GazeForCameraPlan(string plan, bool selfie = false)
    {
        if (selfie) return "Eyes toward the phone screen and the lens.";
        if (plan.StartsWith("back", StringComparison.OrdinalIgnoreCase)) return "Face turned away from the lens; the back is to the camera.";
        if (plan.StartsWith("profile", StringComparison.OrdinalIgnoreCase)) return "Looking across the frame in profile, away from the lens.";
        // Front and three-quarter plans return null so the caller adds no gaze line.
        return null;
    }
    public static IReadOnlyList<PhotoFraming> ForUnit(
        IReadOnlyList<PhotoFraming> basePlan,
        int unitIndex,
        int count)
    {
        if (count <= 0) return Array.Empty<PhotoFraming>();
        // Pad or trim custom-planned sessions to the exact count before
        // deriving any per-unit framing schedule.
        if (basePlan.Count != count)
            basePlan = basePlan.Take(count)
                .Concat(Enumerable.Repeat(PhotoFraming.Auto, count))
                .Take(count).ToArray();
        var choices = basePlan
            .Where(frame => frame != PhotoFraming.Auto)
            .Distinct()
            .Count();
        // At least two distinct explicit framings count as a real custom plan; it is rotated per
        // unit rather than replaced, e.g. count 4 and unit 6 start at index 2.
        if (choices >= 2)
        {
            var offset = Math.Abs(unitIndex) % count;
            return basePlan.Skip(offset).Concat(basePlan.Take(offset)).ToArray();
        }
        // Sessions that are all Auto, or use only one explicit framing, fall back to the generic
        // rotation.
        return GenericPattern(count, Math.Abs(unitIndex));
    }

    public static IReadOnlyList<PhotoFraming> AutoPattern(int count, int unitIndex = 0)
        => GenericPattern(count, unitIndex);

    private static IReadOnlyList<PhotoFraming> GenericPattern(
        int count,
        int unitIndex)
    {
        var plan = new PhotoFraming[count];
        // The phase shifts the four-step loop per unit, so unit 1 begins with ThreeQuarter instead
        // of FullBody.
        var phase = unitIndex % 4;
        for (var index = 0; index < count; index++)
        {
            plan[index] = ((index + phase) % 4) switch
            {
                0 => PhotoFraming.FullBody,
                1 => PhotoFraming.ThreeQuarter,
                2 => PhotoFraming.HalfBody,
                _ => PhotoFraming.ThreeQuarter
            };
        }
        // The four-unit loop alone would make every fifth unit repeat the first.
        var cycle = unitIndex / 4;
        if (cycle > 0)
        {
            // Every fourth unit moves one FullBody to a new slot, e.g. unit 8 with 5 shots gives
            // cycle 2 and slot 6 % 5 = 1.
            var slot = cycle * 3 % count;
            if (plan[slot] == PhotoFraming.FullBody)
            {
                // If the chosen slot already holds FullBody, the first non-FullBody slot is used
                // instead so the plan really changes.
                var alternative = Array.FindIndex(plan, frame =>
                    frame != PhotoFraming.FullBody);
                if (alternative >= 0) slot = alternative;
            }
            plan[slot] = PhotoFraming.FullBody;
        }
        // Every plan keeps at least one FullBody, even when count is 1 and the phase starts
        // elsewhere.
        if (!plan.Contains(PhotoFraming.FullBody)) plan[0] = PhotoFraming.FullBody;
        return plan;
    }
}
