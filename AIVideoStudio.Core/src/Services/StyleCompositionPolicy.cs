/*
 * Normalizes caller-supplied framing profile and subject scale names onto two fixed vocabularies,
 * then turns them into framing choices and English prompt text that constrain camera distance and
 * subject size. Normalize trims, lowercases and turns hyphens and spaces into underscores, and
 * unknown values fall back to "auto" and "reference". FramingForProfile maps a profile to a
 * PhotoFraming, and AutoFramingPlan expands that into one framing per shot. Instruction builds the
 * composition paragraph from profile, scale, style reference count and override flags. All members
 * are static, and no state is shared beyond the two public arrays.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class StyleCompositionPolicy
{
    /// <summary>
    /// NormalizeProfile matches against these names ordinally after normalization, so each entry
    /// must be in lowercase underscore form or it can never be selected.
    /// </summary>
    public static readonly string[] FramingProfiles =
    {
        "auto", "environmental_wide", "editorial_full", "three_quarter",
        "half_body", "upper_body", "beauty_close_up"
    };

    /// <summary>
    /// "reference" is the fallback scale and means the style reference, not a fixed ratio, decides
    /// the subject size.
    /// </summary>
    public static readonly string[] SubjectScales =
    {
        "reference", "small", "medium", "large", "beauty"
    };

    /// <summary>
    /// For example "Half-Body " becomes "half_body" and is kept, while "closeup" matches nothing
    /// and becomes "auto".
    /// </summary>
    public static string NormalizeProfile(string? value)
    {
        var normalized = Normalize(value);
        return FramingProfiles.Contains(normalized, StringComparer.Ordinal) ? normalized : "auto";
    }

    public static string NormalizeScale(string? value)
    {
        var normalized = Normalize(value);
        return SubjectScales.Contains(normalized, StringComparer.Ordinal) ? normalized : "reference";
    }

    /// <summary>
    /// Returns a percent-of-frame-height range as text. "beauty", "reference" and unknown scales
    /// take the default arm, and "large" ignores phoneCapture; for example ("Medium", true)
    /// normalizes to "medium" and gives "60–72".
    /// </summary>
    public static string SubjectHeightRange(string? scale, bool phoneCapture = false) => NormalizeScale(scale) switch
    {
        "small" => phoneCapture ? "35–50" : "35–48",
        "medium" => phoneCapture ? "60–72" : "62–75",
        "large" => "82–92",
        _ => phoneCapture ? "62–76" : "78–85"
    };

    /// <summary>
    /// Two profiles share FullBody, and "auto" or any unrecognized value gives PhotoFraming.Auto.
    /// </summary>
    public static PhotoFraming FramingForProfile(string? profile) => NormalizeProfile(profile) switch
    {
        "environmental_wide" => PhotoFraming.FullBody,
        "editorial_full" => PhotoFraming.FullBody,
        "three_quarter" => PhotoFraming.ThreeQuarter,
        "half_body" => PhotoFraming.HalfBody,
        "upper_body" => PhotoFraming.UpperBody,
        "beauty_close_up" => PhotoFraming.CloseUp,
        _ => PhotoFraming.Auto
    };

    /// <summary>
    /// Returns one framing per shot: an empty list for zero or negative counts and the single
    /// mapped framing for one shot. For two or more shots, "auto" and "editorial_full" take their
    /// sequence from StyleOutfitBatchShotPlans.AutoPattern, and every other profile repeats its
    /// framing; for example ("half_body", 3) gives three HalfBody entries.
    /// </summary>
    public static IReadOnlyList<PhotoFraming> AutoFramingPlan(string? profile, int count)
    {
        if (count <= 0) return Array.Empty<PhotoFraming>();
        if (count == 1) return new[] { FramingForProfile(profile) };

        var normalized = NormalizeProfile(profile);
        if (normalized == "editorial_full" || normalized == "auto")
        {
            return StyleOutfitBatchShotPlans.AutoPattern(count, 0);
        }

        return Enumerable.Repeat(FramingForProfile(profile), count).ToArray();
    }

    /// <summary>
    /// Parameters are overwritten with their normalized forms, so every later comparison sees
    /// canonical names. An empty string means no composition text is added.
    /// </summary>
    public static string Instruction(
        string? profile,
        string? scale,
        int styleReferenceCount,
        bool explicitCrop,
        bool explicitFullBody = false,
        bool phoneCapture = false)
    {
        profile = NormalizeProfile(profile);
        scale = NormalizeScale(scale);
        // With no style references and both values at their fallbacks there is nothing to
        // constrain; for example (null, "Reference", 0, false) returns "".
        if (styleReferenceCount == 0 && profile == "auto" && scale == "reference") return "";

        // An explicit crop returns early with only the override text and a body-fit sentence,
        // skipping the distance and size text below.
        if (explicitCrop)
        {
            if (styleReferenceCount == 0) return "";
            // Phone capture quotes SubjectHeightRange with phoneCapture set. Otherwise "large"
            // uses the 82–92% wording, and every other non-phone scale, small and medium included,
            // uses the 78–85% wording. Without explicitFullBody only a head-margin rule is added.
            var bodyFit = explicitFullBody
                ? phoneCapture
                    ? " The figure occupies about " + SubjectHeightRange(scale, true) + "% of the frame height with the environment readable around it; the subject stays slightly off centre and the shoe may touch the bottom edge but must stay recognizable."
                    : scale == "large"
                        ? " The figure occupies about 82–92% of the frame height with 4–6% empty space above the head and at least 4% below the shoes; never let the shoes touch or be cropped by the bottom edge."
                        : " The figure occupies about 78–85% of the frame height with at least 8% empty space above the head and at least 4% below the shoes; never let the shoes touch or be cropped by the bottom edge."
                : " Keep a small empty margin above the head; do not crop or touch the top edge.";
            return "STYLE COMPOSITION LOCK — an explicit FRAMING OVERRIDE controls the crop, camera distance and subject-to-frame ratio. Keep only the style's camera height, perspective, lens character and light quality inside that crop; ignore any conflicting full-body framing wording in the style description." + bodyFit;
        }

        // The "auto" profile falls to the default arm, which defers distance and crop to the style
        // reference.
        var distance = profile switch
        {
            "environmental_wide" => "environmental wide shot: the person is deliberately small in the frame, the location and negative space dominate, and the camera is farther away (roughly one-third of the frame height or less for a full standing figure)",
            "editorial_full" => "full-body editorial: a normal fashion camera distance with the whole outfit readable; the figure stands inside the frame with breathing room above the head and below the shoes instead of filling it edge-to-edge",
            "three_quarter" => "three-quarter composition from the head to the mid-calf/knee; the person fills most of the frame height with the same adult body proportions; do not enlarge the head or narrow the shoulders to fill the frame",
            "half_body" => "half-body composition from the head to mid-thigh (never ending on the hip joint); the person and the outfit's main silhouette read clearly inside the frame with the same adult body proportions; do not enlarge the head or narrow the shoulders to fill the frame",
            "upper_body" => "upper-body composition from the head to the waist/chest; the person fills the frame and the upper construction is readable with the same adult body proportions; do not enlarge the head or narrow the shoulders to fill the frame",
            "beauty_close_up" => "beauty close-up: the face/head and shoulders fill the frame, with the makeup and hair readable; do not pull back to a distant full-body view",
            _ => "match the style reference's camera distance, crop and subject-to-frame ratio"
        };

        // "reference" and unknown scales take the default arm and keep the reference's own
        // subject-to-frame ratio.
        var size = scale switch
        {
            "small" => "Target a figure height around one-third of the frame height (about 30–40%), with the environment visibly dominating above, below and beside the person; do not enlarge the figure to fill the frame.",
            "medium" => "Target a figure height around 55–70% of the frame, leaving roughly 10–15% of the frame above the head and 12–18% below the shoes; do not normalize to either a distant snapshot or a head-to-toe edge-to-edge fill.",
            "large" => "Target a figure height around 80–92% of the frame, leaving at least 4–6% above the head and 3–6% below the shoes; do not crop the feet.",
            "beauty" => "Prioritize the face/upper body and makeup readability over showing the complete outfit; the head and upper body should fill most of the frame.",
            _ => "Match the subject-to-frame ratio of the style reference rather than a fixed commercial template; leave visible breathing room above the head and below the shoes."
        };

        // explicitFullBody selects wording where the full-body request owns the crop. Otherwise
        // the style composition decides the crop, with a warning against widening every shot to a
        // full catalog view.
        var controller = explicitCrop
            ? "An explicit FRAMING OVERRIDE controls the crop; keep the style's camera distance and subject scale inside that requested crop instead of replacing it with another composition."
            : explicitFullBody
                ? "An explicit full-body framing owns the crop and the head-to-shoes extent; keep the style's camera distance, lens character and light inside that request instead of replacing it with a closer or more environmental composition."
                : "The style composition controls the default crop and camera distance. Do not expand every shot to a full-body commercial catalog view; do not default to the complete outfit from head to shoes when the reference uses a closer or more environmental composition.";
        // The distance text carries no final period, so ". " is added after it; the size and
        // controller texts already end with periods.
        return "SUBJECT SCALE / STYLE COMPOSITION LOCK — " + distance + ". " + size + " The style reference supplies the composition and subject size, not the identity or the background. " + controller + " Keep the target's visible area as readable as the chosen crop allows; if the style's crop excludes part of the target, do not reframe the whole shot merely to show the complete outfit.";
    }

    /// <summary>
    /// Null becomes the empty string, which matches no entry and so reaches the fallback. Only
    /// hyphens and plain spaces are replaced; for example "  Beauty-Close Up" becomes
    /// "beauty_close_up".
    /// </summary>
    private static string Normalize(string? value) => (value ?? "")
        .Trim()
        .ToLowerInvariant()
        .Replace('-', '_')
        .Replace(' ', '_');
}
