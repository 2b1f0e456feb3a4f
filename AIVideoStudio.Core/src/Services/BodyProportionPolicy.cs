/*
 * Builds the English prompt text that tells an image generator which body proportions to hold
 * across a batch. AuthorityFor first picks a BodyAuthority from a shoot body's metrics and source.
 * ForFullBody or ForCrop then turn that authority into a proportions block, using whether a body
 * image and an identity model are bound. When the authority is NumericProfile, both append a
 * paragraph that NumericProfile builds from the same metrics, with NumericRatios, NumericSource
 * and Number. The class holds no state, and every method depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class BodyProportionPolicy
{
    /// <summary>
    /// Inserted as "within 5%" in the NumericProfile paragraph; changing it changes only that
    /// prompt wording, since no check in this class reads it.
    /// </summary>
    public const int MetricTolerancePercent = 5;
    /// <summary>
    /// Returned by ForFullBody when there is no body authority but an identity model is bound. It
    /// keeps the face from the head crop while forbidding the crop's scale, distance and pose from
    /// shaping the body.
    /// </summary>
    public const string HeadCropIdentityFallback = "BODY PROPORTIONS (fallback — default adult body)\nThe identity reference is a head/face crop only: take the face, facial proportions, head shape, hair color and identity from it; do not copy its head size, crop scale, camera distance, body proportions, composition or pose.\nNo separate body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nUse the same body proportions in every output of this batch.";
    /// <summary>
    /// Returned by ForFullBody when there is no body authority and no identity model. Unlike the
    /// head-crop text, it also blocks taking head size from the product or style references.
    /// </summary>
    public const string NoIdentityFallback = "BODY PROPORTIONS (fallback — default adult body)\nNo separate identity or body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the eyes near the vertical midpoint of the standing figure, the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the shoulders at their natural width and the hands reaching mid-thigh; keep both feet proportional. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nDo not infer head size or body proportions from the target product or the style reference; those references supply product and styling evidence only.\nUse the same body proportions in every output of this batch.";
    /// <summary>
    /// Uses the same default adult body as the other fallbacks, but hands visibility to a following
    /// framing block and forbids widening the shot to reveal cropped legs or feet.
    /// </summary>
    public const string DefaultAuto = "BODY PROPORTIONS (fallback — default adult body; composition follows the framing)\nNo separate body reference is bound. Use one natural adult body for this task and batch: read as a consistent seven-and-a-half-head adult figure, with the head about one seventh to one eighth of the standing height, the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width, the eyes near the vertical midpoint, the shoulders at their natural width and the hands reaching mid-thigh. Do not enlarge the head or shorten the legs. Camera perspective may foreshorten the torso or enlarge the near head; that perspective is allowed, but it must not be used to redraw a larger head or narrower shoulders.\nThe framing below controls which part of this same body is visible. If that framing crops the legs or feet, do not pull back to show them and do not change the head-to-body ratio.\nUse the same body proportions in every output of this batch.";
    /// <summary>
    /// For frames that exclude the head: it keeps a neck and shoulders above the collar so the
    /// figure does not read as cut off at the neckline.
    /// </summary>
    public const string HeadlessBody = "BODY PROPORTIONS (headless)\r\nNo head, face, hair, ears or chin is shown. Use a natural adult body for the visible body region and keep the same body proportions in every output of this batch. When the frame includes the upper torso, keep a natural neck and shoulders above the collar; the head is just outside the top edge, so never crop at the collar, never leave a hollow/empty neckline and never produce a decapitated stump. Do not invent a face or head, and do not use the identity image's head size or crop scale.\r\nKeep the visible shoulders/waist/hips/legs/feet proportionate; do not enlarge the head (it is out of frame) or shorten the legs.";
    /// <summary>
    /// For frames whose top edge crosses the upper chest, so neither head nor neck is visible; it
    /// also forbids cropping the lower garment at the thigh or knee.
    /// </summary>
    public const string LowerBodyFrame = "BODY PROPORTIONS (lower-body frame, head out of frame)\r\nNo head, face, hair, ears, chin or neck is shown: the frame's top edge cuts across the upper chest, so the upper garment runs off the top edge and there is no empty space above the body. Use a natural adult body for the visible body region and keep the same body proportions in every output of this batch. Do not invent a face or head, and do not use the identity image's head size or crop scale.\r\nKeep the visible shoulders/waist/hips/legs/feet proportionate; do not shorten the legs, do not crop the lower-body garment at the thigh or knee, and do not leave a neck stump or a hollow collar at the top edge.";
    /// <summary>
    /// The text points at "the next reference", so it reads correctly only when placed directly
    /// before the body reference image. It limits that image to proportions and excludes its
    /// identity, clothing and background.
    /// </summary>
    public const string BodyReferenceOrderRule = "The next reference is the selected body reference: use only its height, build, absolute head size, head-to-shoulder ratio, shoulder/waist/hip proportions, torso-to-leg ratio, limb lengths and visible proportions; never its face, hair, skin tone, age, ethnicity, clothing, background, logo or text.";
    /// <summary>
    /// Returned by ForFullBody for ReferenceImage authority when a body image is bound.
    /// ForFullBody's NumericProfile arm starts with this same wording, followed by a newline and
    /// the numeric paragraph.
    /// </summary>
    public const string WithReference = "BODY PROPORTIONS\nThe bound body profile supplies height, build, shoulder/waist/hip proportions, torso-to-leg ratio, limb lengths and head-to-body ratio. It supplies no face, hair, skin tone, age, ethnicity or clothing; those come from the identity reference.\nThe body profile is also the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip). Preserve those actual ratios; no shot may increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template. The framing below changes only which part is visible.\nUse the body profile's actual proportions; do not replace a long-legged or broad-shouldered body with a generic 1/7-1/8 template. Keep the same head-to-torso and head-to-shoulder ratios in every output of this batch.";

    /// <summary>
    /// True only for non-null metrics with at least one value whose Source is neither "prior" nor
    /// "fallback", ignoring case; a null Source still counts as measured. Example: Source "Prior"
    /// gives false, "image" gives true.
    /// </summary>
    public static bool IsMeasured(ShootBodyMetrics metrics)
        => metrics?.HasAny == true
           && !string.Equals(metrics.Source, "prior", StringComparison.OrdinalIgnoreCase)
           && !string.Equals(metrics.Source, "fallback", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Priority order: measured metrics always give NumericProfile; otherwise any non-Generated
    /// body source gives ReferenceImage. A Generated body gives ReferenceImage only when
    /// hasBodyReference is true, else None. Because IsMeasured is checked first, this never returns
    /// NumericProfile for prior or fallback metrics.
    /// </summary>
    public static BodyAuthority AuthorityFor(ShootBody body, bool hasBodyReference = false)
    {
        if (IsMeasured(body.Metrics)) return BodyAuthority.NumericProfile;
        // hasBodyReference is not consulted here: a non-generated body is treated as its own
        // reference image.
        if (body.Source != ShootBodySource.Generated) return BodyAuthority.ReferenceImage;
        return hasBodyReference ? BodyAuthority.ReferenceImage : BodyAuthority.None;
    }

    /// <summary>
    /// ReferenceImage picks WithReference when a body image is bound, and otherwise a text built on
    /// the person in the style reference. NumericProfile joins the WithReference wording with
    /// NumericProfile(metrics, true, hasBodyImage); if no ratio is present, that call returns "",
    /// leaving the header and a trailing newline. None, or any other value, falls back to
    /// HeadCropIdentityFallback when hasModel is true and to NoIdentityFallback otherwise.
    /// </summary>
    public static string ForFullBody(
        BodyAuthority authority, bool hasBodyImage, bool hasModel, ShootBodyMetrics? metrics) =>
        authority switch
        {
            BodyAuthority.ReferenceImage => hasBodyImage
                ? WithReference
                : "BODY PROPORTIONS (reference person)\nThe person visible in the style reference supplies the body proportions: keep that person's height, build, head-to-body ratio, shoulder/hip proportions and torso-to-leg ratio identical in every shot of this batch. No separate body reference image is supplied; do not look for one.\nDo not enlarge the head, narrow the shoulders or lengthen the torso. The framing below changes only which part of this same body is visible.\nUse the same body proportions in every output of this batch.",
            BodyAuthority.NumericProfile =>
                "BODY PROPORTIONS\nThe bound body profile supplies height, build, shoulder/waist/hip proportions, torso-to-leg ratio, limb lengths and head-to-body ratio. It supplies no face, hair, skin tone, age, ethnicity or clothing; those come from the identity reference.\nThe body profile is also the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip). Preserve those actual ratios; no shot may increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template. The framing below changes only which part is visible.\nUse the body profile's actual proportions; do not replace a long-legged or broad-shouldered body with a generic 1/7-1/8 template. Keep the same head-to-torso and head-to-shoulder ratios in every output of this batch.\n"
                + NumericProfile(metrics, true, hasBodyImage),
            _ => hasModel ? HeadCropIdentityFallback : NoIdentityFallback
        };

    /// <summary>
    /// Composes the crop prompt as heading, source, newline, visible sentence, authority sentence
    /// and fixed crop rules. For NumericProfile it then adds a newline and the numeric paragraph.
    /// Its authority switches follow the same branches as ForFullBody, so crop and full-body shots
    /// name the same body source.
    /// </summary>
    public static string ForCrop(
        PhotoFraming framing,
        BodyAuthority authority,
        bool hasBodyImage,
        bool hasModel,
        ShootBodyMetrics? metrics)
    {
        // Only CloseUp, UpperBody, HalfBody and ThreeQuarter get a specific visibility sentence;
        // any other framing value gets the generic partial-figure sentence.
        var visible = framing switch
        {
            PhotoFraming.CloseUp => "Only the head, neck and shoulders are visible.",
            PhotoFraming.UpperBody => "Only the head, neck, shoulders and upper torso are visible.",
            PhotoFraming.HalfBody => "Only the head, shoulders, torso and upper legs down to mid-thigh are visible; the crop ends on the thigh, never on the hip joint, and the knees and below are outside the crop.",
            PhotoFraming.ThreeQuarter => "Only the head through the mid-calf/knee is visible; the feet are outside the crop.",
            _ => "Only part of the standing figure is visible."
        };
        // States where the proportions come from. The default arm separates a bound identity
        // model, whose head-crop scale must not be copied, from no model at all.
        var source = authority switch
        {
            BodyAuthority.ReferenceImage => hasBodyImage
                ? "The bound body profile supplies the shared body proportions: head-to-shoulder ratio, shoulder/hip proportions, torso-to-leg ratio, limb lengths and visible torso proportions. It carries no face or identity; preserve its actual anatomy while showing only this crop."
                : "The person visible in the style reference supplies the shared body proportions: head-to-shoulder ratio, shoulder/hip proportions, torso-to-leg ratio and visible torso proportions. No separate body reference image is supplied; do not look for one.",
            BodyAuthority.NumericProfile =>
                "The bound numeric body profile supplies the shared body proportions: head-to-torso, head-to-shoulder, shoulder/hip and visible torso proportions. It carries no face or identity; preserve its actual anatomy while showing only this crop. No separate body reference image is supplied; do not look for one.",
            _ => hasModel
                ? "No separate body reference is bound. The identity reference is a head/face crop only: take the face, facial proportions, head shape and identity from it; do not copy its head size, crop scale or head-to-body ratio. Use the shared adult body prior for the visible body."
                : "No separate body reference is bound. Use the shared adult body prior for the visible body; the target/style references supply product and styling evidence, not a different head size or body ratio."
        };
        // The guarded ReferenceImage arm has to stay above the plain ReferenceImage arm, since
        // switch arms are tried in order.
        var heading = authority switch
        {
            BodyAuthority.ReferenceImage when hasBodyImage => "BODY PROPORTIONS (crop — body profile)\n",
            BodyAuthority.ReferenceImage => "BODY PROPORTIONS (crop — reference person)\n",
            BodyAuthority.NumericProfile => "BODY PROPORTIONS (crop — numeric body profile)\n",
            _ => "BODY PROPORTIONS (crop — default adult body)\n"
        };
        // Each bound source is named the authority for head size and ratios; only the default arm
        // supplies the generic head-width and head-height ranges.
        var authoritative = authority switch
        {
            BodyAuthority.ReferenceImage when hasBodyImage => "The bound body profile is the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip). Preserve those actual ratios; the crop must not increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template.",
            BodyAuthority.ReferenceImage => "The person visible in the style reference is the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip). Preserve those actual ratios; the crop must not increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template.",
            BodyAuthority.NumericProfile => "The bound numeric body profile is the authority for the absolute head size, the head-to-shoulder ratio and the head-height-to-torso-height ratio (shoulder to hip). Preserve those actual ratios; the crop must not increase the head relative to the torso. Do not substitute the generic 0.36–0.42 / 0.52–0.62 template.",
            _ => "Keep the head width about 0.36–0.42 of the shoulder width and the head height about 0.52–0.62 of the shoulder width."
        };
        // The fixed rules say a crop cannot show total height, so no head count may be derived
        // from it; this is why the numeric paragraph below is built with includeHeadCount false.
        var text = heading + source + "\n" + visible + " " + authoritative +
            " Keep the shoulders at their natural width, the neck length and the shoulder-to-waist/shoulder-to-hip distances those of the same adult body, and the visible torso/waist/hip proportions consistent. Do not enlarge the head to fill the frame or to match the face-crop reference, makeup anchor or crop.\nThis crop does not expose total body height. Do not derive, target or verify a head count from this frame; when a body source is bound, preserve its head size and head-to-shoulder ratio, otherwise use the shared adult body prior. The crop changes only how much of the same adult body is visible; it must not create a larger head, narrower shoulders or longer torso. The full-figure standing-height and both-feet rules are not a reason to pull back or reframe; do not show feet that this crop excludes. Use the same head-to-shoulder ratio in every output of this batch.";
        if (authority == BodyAuthority.NumericProfile)
            text += "\n" + NumericProfile(metrics, includeHeadCount: false, hasBodyImage);
        return text;
    }

    /// <summary>
    /// Returns "" when NumericRatios yields nothing. Otherwise it joins a header, the ratio list,
    /// the NumericSource sentence and the tolerance rule, plus a sentence saying the numbers
    /// replace a body image only when hasBodyImage is false. Example: a torso ratio of 0.45 and
    /// source "image" give "… — head height ≈ 0.45 × torso height (…). Source: measured from the
    /// bound reference person. Hold each listed ratio within 5% …".
    /// </summary>
    public static string NumericProfile(
        ShootBodyMetrics? metrics, bool includeHeadCount, bool hasBodyImage)
    {
        var ratios = NumericRatios(metrics, includeHeadCount);
        if (ratios.Length == 0) return "";
        return "BOUND BODY PROFILE (numbers are the body authority; hold them in every shot of this batch) — " +
            ratios + ". " + NumericSource(metrics) + " Hold each listed ratio within " +
            MetricTolerancePercent + "% between the full-body and the cropped shots of this batch; no shot may increase the head relative to the torso or narrow the shoulders. " +
            (hasBodyImage ? "" : "Infer no body proportion from any reference image; these numbers replace a body reference image. ") +
            "Do not substitute a generic head-count or shoulder template for these values.";
    }

    /// <summary>
    /// Adds one phrase per non-null ratio in a fixed order (torso, shoulder height, shoulder width,
    /// head count) and joins them with "; ". Null metrics, or metrics with none of these set, give
    /// "". The head count is left out whenever includeHeadCount is false, even if it is present.
    /// </summary>
    public static string NumericRatios(ShootBodyMetrics? metrics, bool includeHeadCount)
    {
        if (metrics is null) return "";
        var values = new List<string>();
        if (metrics.HeadHeightOverTorso is { } heightOverTorso)
            values.Add("head height ≈ " + Number(heightOverTorso) + " × torso height (shoulder joint to hip joint)");
        if (metrics.HeadHeightOverShoulder is { } heightOverShoulder)
            values.Add("head height ≈ " + Number(heightOverShoulder) + " × shoulder width (between the shoulder joints, not the garment's outer edge)");
        if (metrics.HeadWidthOverShoulder is { } widthOverShoulder)
            values.Add("head width ≈ " + Number(widthOverShoulder) + " × shoulder width");
        if (includeHeadCount && metrics.HeadCount is { } count)
            values.Add("the standing figure reads as ≈ " + Number(count) + " heads tall");
        // Example: HeadHeightOverTorso 0.45 and HeadWidthOverShoulder 0.4 give "head height ≈ 0.45
        // × torso height (…); head width ≈ 0.4 × shoulder width".
        return string.Join("; ", values);
    }

    /// <summary>
    /// Trims and lower-cases Source before matching, so " Image " selects the "image" text; null or
    /// unknown values get the generic sentence. The prior and fallback texts appear only when a
    /// caller passes such metrics with NumericProfile authority, since AuthorityFor never picks
    /// NumericProfile for them. Confidence is appended only inside (0, 1]: 0.8 adds " Confidence
    /// 0.8.", while 0 or 1.2 adds nothing.
    /// </summary>
    private static string NumericSource(ShootBodyMetrics? metrics) =>
        (metrics?.Source?.Trim().ToLowerInvariant()) switch
        {
            "image" => "Source: measured from the bound reference person.",
            "image_and_prior" => "Source: measured from the reference image and fused with the adult prior.",
            "prior" => "Source: adult anthropometric prior; this is not a measurement of the reference person.",
            "fallback" => "Source: default adult prior; this is not a measurement of the reference person.",
            _ => "Source: bound body profile."
        } + (metrics is { Confidence: > 0 and <= 1 } ? " Confidence " + Number(metrics.Confidence) + "." : "");

    /// <summary>
    /// Formats with at most three decimals and a '.' separator whatever the machine's culture: 7.5
    /// → "7.5", 0.41666 → "0.417", 2.0 → "2".
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
