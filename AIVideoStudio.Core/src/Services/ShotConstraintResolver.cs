/*
 * Turns a chosen framing, camera angle, action, capture look and reference flags into one closing
 * prompt paragraph that pins down the shot. Resolve first asks VisibleActionParts which action
 * fields fit inside the crop. It then picks a framing clause by priority (lower-body crop, then
 * headless, then the framing value) and appends conditional sentences in a fixed order. Finally it
 * joins them into ShotResolution.FinalLock. Scale and body-proportion wording come from
 * StyleCompositionPolicy and BodyProportionPolicy, and CaptureLookPolicy decides phone capture.
 * Nothing is stored between calls.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Framing and Camera echo the inputs, VisibleActionParts holds the parts used in the lock, and
/// Resolve returns Warnings as an empty list.
/// </summary>
public sealed record ShotResolution(
    PhotoFraming Framing,
    ShootCameraAngle? Camera,
    IReadOnlyList<string> VisibleActionParts,
    IReadOnlyList<string> Warnings,
    string FinalLock);

public static class ShotConstraintResolver
{
    /// <summary>
    /// The framing clause opens the lock, and the capture-medium sentence is always added after the
    /// proportion guard; under phone capture the phone rendering sentence follows it as the very
    /// last sentence.
    /// </summary>
    public static ShotResolution Resolve(
        PhotoFraming framing,
        ShootCameraAngle? camera,
        ActionDirection? action,
        CaptureLook capture,
        bool completeOutfitTarget,
        bool hasBackgroundPlate,
        bool headless = false,
        double headroomPercent = 8,
        string? subjectScale = null,
        bool backgroundPlateIsSeamlessWhite = false,
        bool hasBodyReference = false,
        ShootBodyMetrics? bodyMetrics = null,
        // True when the body reference image is actually bound to the generation.
        bool hasBodyReferenceImage = true,
        PhotoEnglish.LowerHalfCrop lowerHalfCrop = PhotoEnglish.LowerHalfCrop.None)
    {
        var warnings = new List<string>();
        // Any crop other than None replaces the framing clause and keeps stance and legs even in
        // upper-body, half-body or close-up framings. It also drops head/gaze, expression and the
        // proportion guard.
        var lowerBodyFrame = lowerHalfCrop != PhotoEnglish.LowerHalfCrop.None;
        // The same headless and lower-body flags go in, so the action parts agree with the framing
        // clause chosen below.
        var actionParts = VisibleActionParts(action, framing, headless, camera, lowerBodyFrame);
        // Whitespace and trailing periods are removed because the phrase is embedded as "Camera:
        // {phrase}.", which supplies its own full stop.
        var cameraPhrase = camera is null
            ? "use the selected framing's natural camera position; do not add a conflicting eye-level or full-body camera direction"
            : camera.Prompt.Trim().TrimEnd('.');
        // Phone capture replaces the camera phrase wholesale, so a supplied angle's prompt is
        // dropped, though its orbit still drives the profile and three-quarter sentences later.
        var isPhoneCapture = CaptureLookPolicy.IsPhoneCapture(capture);
        if (isPhoneCapture)
        {
            // A crooked, decentred, unsettled camera is the strongest tell of a handheld phone
            // shot; a centred, squared subject reads as a studio portrait regardless of noise.
            cameraPhrase = "Hold the phone at chest or shoulder height at conversational distance with a mandatory 2–4° camera roll; place the subject 4–8% of the frame width off centre; the nearest hand, bag or limb must read noticeably larger than the far side, and one arm, bag or garment edge may touch or leave the frame edge. Never level the horizon, never centre the subject and never square the body to the lens like a catalog shot.";
        }

        // The "0.#" format drops a zero fraction: 8 becomes "8%", while 7.5 stays "7.5%".
        var headroomText = headroomPercent.ToString("0.#") + "%";
        // The subject height range and headroom follow the selected body-scale tier.
        var resolvedScale = StyleCompositionPolicy.NormalizeScale(subjectScale);
        // Both ranges are computed up front: the phone full-body branches use the phone range, and
        // the non-phone full-body branches use the other.
        var crownedFull = StyleCompositionPolicy.SubjectHeightRange(resolvedScale, phoneCapture: true);
        var crownedPoint = StyleCompositionPolicy.SubjectHeightRange(resolvedScale, phoneCapture: false);
        // Read only by the phone full-body branches; the large tier asks for 4–8% above the head
        // instead of 6–10%.
        var crownedBoundPhrase =
            resolvedScale == "large"
                ? "4–8%"
                : "6–10%";
        // Read only by the non-phone full-body branches; the large tier fixes 4–6% and ignores
        // headroomPercent.
        var crownedTopHeadroom =
            resolvedScale == "large"
                ? "4–6%"
                : headroomText;
        // Read only by the two phone full-body branches.
        var crownedEnvironmentPhrase =
            resolvedScale == "large"
                ? "with the selected background still visible around the figure"
                : "with the environment readable around it";
        // The lower-body lock loses its "FRAMING LOCK — " prefix because the first sentence adds
        // its own "Framing:" label. Full body splits four ways on phone capture and seamless
        // white, and the seamless flag changes this text even when hasBackgroundPlate is false.
        // Any other framing value falls to the default clause.
        var framingLock = lowerBodyFrame
            ? PhotoEnglish.LowerBodyFrameLock(framing, lowerHalfCrop)
                .Replace("FRAMING LOCK — ", string.Empty, StringComparison.Ordinal).Trim()
            : headless
                ? "headless product/body crop exactly as the photography reference shows; no head, face, hair, ears or chin, and no headroom. Show only the visible target/body region; for a pants, skirt or lower-body reference frame from the waist or garment top through the visible shoes/feet. Do not expand to a full-body portrait, add a head, or restore a cropped head."
                : framing switch
                {
                    PhotoFraming.CloseUp => "close-up head and shoulders; the head and shoulders fill about 70–82% of the frame height (phone: about 66–78%) with at least " + headroomText + " empty space above the head; never crop the top of the head",
                    PhotoFraming.UpperBody => "upper body from head to waist/hips; the person occupies about 72–82% of the frame height (phone: about 68–78%) with at least " + headroomText + " above the head; no head crop",
                    // The half framing ends clearly below the hip joint, never on it.
                    PhotoFraming.HalfBody => "half body from head to mid-thigh, clearly below the hip joint and above the knees; never end the crop on the hip joint; knees, lower legs and feet stay outside the frame even when the action is seated; the person occupies about 74–82% of the frame height (phone: about 68–78%) with at least " + headroomText + " above the head",
                    PhotoFraming.ThreeQuarter => "three-quarter from head to mid-calf/knee, feet outside the frame; the person occupies about 78–86% of the frame height (phone: about 72–82%) with at least " + headroomText + " above the head",
                    PhotoFraming.FullBody => isPhoneCapture
                        ? (backgroundPlateIsSeamlessWhite
                            ? $"full body from head to shoes; the figure occupies about {crownedFull}% of the frame height {crownedEnvironmentPhrase}, and sits 4–8% of the frame width off centre; leave {crownedBoundPhrase} empty space above the head and only 1–2% white space below the shoes. The shoe may touch the bottom edge and may lose only its lowest sliver of sole; never cut off the shoe body. The bottom margin must stay the same seamless white surface: do not add a floor, ground plane, horizon, wall base or shadow plane to fill it, because the footwear is part of the locked outfit"
                            : $"full body from head to shoes; the figure occupies about {crownedFull}% of the frame height {crownedEnvironmentPhrase}, and sits 4–8% of the frame width off centre; leave {crownedBoundPhrase} empty space above the head and at least 3% below the shoes. The shoe may touch the bottom edge and may lose only its lowest sliver of sole; never cut off the shoe body, because the footwear is part of the locked outfit")
                        : (backgroundPlateIsSeamlessWhite
                            ? $"full body from head to shoes; the figure occupies about {crownedPoint}% of the frame height, with at least {crownedTopHeadroom} empty space above the head and only 1–2% white space below the shoes; the shoes may sit close to the bottom edge but must never touch or be cropped by it. The bottom margin must stay the same seamless white surface: do not add a floor, ground plane, horizon, wall base or shadow plane to fill it"
                            : $"full body from head to shoes; the figure occupies about {crownedPoint}% of the frame height, with at least {crownedTopHeadroom} empty space above the head and at least 4% below the shoes; the shoes must never touch or be cropped by the bottom edge"),
                    _ => "match the selected style composition without defaulting to full body"
                };
        // The final lock is deliberately terminal: it outranks every style, camera, capture and
        // editorial instruction that appears before it in the prompt.
        var finalLock = new List<string>
        {
            $"FINAL SHOT LOCK (last word; any earlier full-body, editorial, style, capture, background or action wording is subordinate to this shot) — Framing: {framingLock.TrimEnd('.')}. Camera: {cameraPhrase}. Camera controls only viewpoint, height, orbit and perspective; do not change the crop, body action, location, background, lens/medium, light or outfit."
        };
        // A null action yields no parts, so this sentence is skipped.
        if (actionParts.Count > 0)
            finalLock.Add($"Visible action inside this shot: {string.Join("; ", actionParts)}. Do not pull back, widen the frame or reframe to show a body part that is outside this crop.");
        if (completeOutfitTarget)
            finalLock.Add("The complete outfit target remains locked, but only the portion visible inside this crop is required; do not expand the frame merely to show an excluded piece.");
        // The "side_" and "three_quarter" prefixes cannot both match, so at most one of the two
        // view sentences is added; the lower-body variants leave out the head.
        if (IsSideProfile(camera))
        {
            finalLock.Add(lowerBodyFrame
                ? "Profile view: the body faces across the frame and the lens sees the side of the shoulder and hip; keep the neck line and torso in one plane and do not rotate the chest or hips toward the lens."
                : "Profile view: the body faces across the frame and the lens sees the side of the head, shoulder and hip; keep the head in line with the torso and do not rotate the chest, hips or face toward the lens.");
        }
        if (IsThreeQuarter(camera))
        {
            finalLock.Add(lowerBodyFrame
                ? "Three-quarter view: the camera sits 45 degrees off the model's front, so the near shoulder reads closer and the far shoulder recedes; keep the torso plane turned and do not square the chest or shoulders to the lens."
                : "Three-quarter view: the camera sits 45 degrees off the model's front, so the near shoulder reads closer and the far shoulder recedes; keep the torso plane turned and do not square the chest or shoulders to the lens — only the head may turn toward it.");
        }
        // This limits the plate to environment and light, so it does not contradict the camera
        // phrase given in the first sentence.
        if (hasBackgroundPlate)
            finalLock.Add("The background plate owns the environment, surfaces, floor and light direction only; it does not own the camera height or orbit. Keep the plate's environment exactly as shown.");
        // Needs both flags; the seamless flag alone affects only the full-body framing text.
        if (hasBackgroundPlate && backgroundPlateIsSeamlessWhite)
            finalLock.Add("The background is a featureless white seamless surface, including the bottom margin. Do not add a floor, ground plane, horizon, wall/floor seam, concrete texture or shadow plane below the shoes; the white space below the figure must remain white.");
        // Cropped shots keep the whole adult body's proportions: the crop changes the visible
        // rows, not the proportions. Headless and lower-body frames carry no head to guard.
        var includeProportionGuard =
            !headless &&
            !lowerBodyFrame &&
            framing is PhotoFraming.UpperBody or PhotoFraming.HalfBody or PhotoFraming.ThreeQuarter or PhotoFraming.CloseUp;
        // Applies only to close-up, upper-body, half-body and three-quarter framings with a head
        // in frame; full body and the default framing never get it.
        if (includeProportionGuard)
        {
            // A measured profile overrides the generic template with this body's numbers.
            var metricRatios = BodyProportionPolicy.NumericRatios(bodyMetrics, includeHeadCount: false);
            // Authority falls through in order: a non-empty numeric ratio text, then a body
            // reference with its image bound, then a body reference without it (the
            // style-reference person stands in), and last the generic ratios.
            var primaryAuthority = metricRatios.Length > 0
                ? "The bound numeric body profile is the authority — " + metricRatios + "; preserve those actual ratios and do not increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template."
                : hasBodyReference
                    ? hasBodyReferenceImage
                        ? "The bound body profile is the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip); preserve those actual ratios and do not increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template."
                        : "The person visible in the style reference is the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip); preserve those actual ratios and do not increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template."
                    : "Keep the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width.";
            // The crop shows only part of the body; it must not be used to derive body proportions.
            finalLock.Add(
                "CROP BODY PROPORTIONS — the crop changes only how much of the same adult body is " +
                "visible, never the body's internal proportions. This crop does not expose total body " +
                "height; do not derive or target a head count from this frame. " + primaryAuthority +
                " Keep the neck length and the shoulder-to-waist and shoulder-to-hip distances those " +
                "of the same adult body. Do not enlarge the head, narrow the shoulders or lengthen " +
                "the torso to fill this crop.");
        }
        // Placed last so nothing the style or the film said can turn it into a different medium.
        finalLock.Add($"The capture medium remains {CaptureLookPolicy.JsonValue(capture)}; do not let style photography, a phone filter or an editorial phrase turn it into a different medium.");
        // Under the phone look the renderer is told to add the imperfections and is forbidden
        // from producing a clean, even, retouched result.
        if (isPhoneCapture)
        {
            // Added after the capture-medium sentence, so it closes the lock under phone capture.
            finalLock.Add("PHONE RENDERING IS MANDATORY — the result must show visible sensor noise in the shadows, mild motion blur on moving hands or hair, real skin texture with pores and no retouching, a few slightly clipped highlights and faint corner softness. The horizon must roll 2–4° and the subject must sit off centre by the stated share. A level, centred, noise-free, perfectly retouched, evenly lit result counts as a camera photograph and fails this shot.");
        }

        // Each sentence ends in its own full stop, so single spaces join them in insertion order.
        return new ShotResolution(
            framing,
            camera,
            actionParts,
            warnings,
            string.Join(" ", finalLock));
    }

    /// <summary>
    /// Returns labelled fields in the order stance, hands, legs, torso, head/gaze, expression.
    /// FullBody with a head gives all six, while UpperBody headless gives only hands/arms and
    /// torso.
    /// </summary>
    public static IReadOnlyList<string> VisibleActionParts(ActionDirection? action, PhotoFraming framing, bool headless, ShootCameraAngle? camera = null, bool lowerBodyFrame = false)
    {
        // Resolve relies on the empty result to skip its action sentence.
        if (action is null) return Array.Empty<string>();
        // Upper-body and close-up crops cannot show the legs; a half-body crop omits stance and
        // leg wording as well. A lower-body frame keeps them.
        var excludesLegs = !lowerBodyFrame && framing is PhotoFraming.UpperBody or PhotoFraming.CloseUp;
        var seatedFrame = !lowerBodyFrame && framing is PhotoFraming.HalfBody;
        // Computed once for the torso wording; the side-profile test runs later and only when a
        // head is shown.
        var threeQuarter = IsThreeQuarter(camera);
        var parts = new List<string>();
        // Stance and legs share one condition, so legs never appear without stance.
        if (!excludesLegs && !seatedFrame) parts.Add($"stance/weight: {action.StanceWeight.Trim()}");
        parts.Add($"hands/arms: {action.HandsArms.Trim()}");
        if (!excludesLegs && !seatedFrame) parts.Add($"legs: {action.LegLine.Trim()}");
        // In a three-quarter angle the renderer must not square the shoulders to the lens.
        if (threeQuarter)
            parts.Add(RefersToLens(action.Torso)
                ? "torso: held on the authored three-quarter angle with the near shoulder toward the lens; do not square the shoulders or chest to the lens"
                : $"torso: {action.Torso.Trim()}, held on the authored three-quarter angle; do not square the shoulders to the lens");
        else
            parts.Add($"torso: {action.Torso.Trim()}");
        // True only when a head is in frame: not headless and no lower-body crop.
        if (!headless && !lowerBodyFrame)
        {
            // In a side profile the face is seen in profile; facing-the-lens wording would
            // contradict the turned body.
            parts.Add(IsSideProfile(camera)
                ? "head/gaze: head in line with the torso, face and eyewear seen in profile, gaze forward in the direction the body faces; do not turn the head or chest toward the lens"
                : $"head/gaze: {action.HeadGaze.Trim()}");
            parts.Add($"expression: {action.Expression.Trim()}");
        }
        return parts.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix test, so "Side_left" or a bare "side" does not count.
    /// </summary>
    private static bool IsSideProfile(ShootCameraAngle? camera) =>
        camera is not null && camera.Orbit.StartsWith("side_", StringComparison.Ordinal);

    /// <summary>
    /// Same ordinal, case-sensitive test with the "three_quarter" prefix.
    /// </summary>
    private static bool IsThreeQuarter(ShootCameraAngle? camera) =>
        camera is not null &&
        camera.Orbit.StartsWith("three_quarter", StringComparison.Ordinal);

    /// <summary>
    /// Case-insensitive substring test, so "Faces the Camera" matches, and null counts as no match.
    /// Under a three-quarter angle a matching torso text is replaced outright instead of extended.
    /// </summary>
    private static bool RefersToLens(string? text) =>
        text is not null && FacingViewerWords.Any(word =>
            text.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching is literal, which is why the hyphenated and spaced "front facing" spellings are
    /// listed separately.
    /// </summary>
    private static readonly string[] FacingViewerWords =
    [
        "camera", "lens", "frontal", "front-facing", "front facing", "facing forward"
    ];
}
