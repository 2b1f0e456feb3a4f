/*
 * Builds a body-proportion profile from pixel measurements and visibility flags on a request,
 * mixing each measured ratio with a prior table chosen by gender. Resolve cleans the measurements,
 * works out per-area confidence scores from the flags, and passes each ratio through BuildField.
 * BuildField keeps the image value, blends it with the prior, or swaps in the prior, depending on
 * the confidence. ResolveOrFallback runs Resolve and fills any empty fields from Fallback, which
 * returns a profile made only of prior values.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class BodyProfileResolver
{
    /// <summary>
    /// Stamped on every profile that Resolve and Fallback return.
    /// </summary>
    public const string Version = "body-profile-v2";

    /// <summary>
    /// At or above this, BuildField uses the image value unchanged. ResolveOrFallback also caps the
    /// overall confidence of a filled-in profile at MediumConfidence.
    /// </summary>
    private const double HighConfidence = 0.70;
    private const double MediumConfidence = 0.40;

    /// <summary>
    /// Mean and standard deviation for each ratio. The waist and crotch pairs are nullable because
    /// some gender tables leave them out.
    /// </summary>
    private sealed record PriorSet(
        double HeadCount,
        double HeadCountSd,
        double HeadHeightOverShoulder,
        double HeadHeightOverShoulderSd,
        double HeadWidthOverShoulder,
        double HeadWidthOverShoulderSd,
        double HeadHeightOverTorso,
        double HeadHeightOverTorsoSd,
        double? WaistHeightRatio,
        double? WaistHeightRatioSd,
        double? CrotchHeightRatio,
        double? CrotchHeightRatioSd);

    public static BodyProfile Resolve(BodyProfileRequest request)
    {
        PriorSet prior = PriorFor(request.Gender);
        var warnings = new List<string>();
        // Copies the caller's evidence tags, or starts empty, and then appends one tag per true
        // flag. Nothing is de-duplicated here, so a tag already in request.Evidence can appear
        // twice.
        var evidence = new List<string>(request.Evidence ?? []);
        AddFlag(evidence, "full_body", request.FullBody);
        AddFlag(evidence, "feet_visible", request.FeetVisible);
        AddFlag(evidence, "front_facing", request.FrontFacing);
        AddFlag(evidence, "standing", request.Standing);
        AddFlag(evidence, "loose_outerwear", request.LooseOuterwear);
        AddFlag(evidence, "shoulders_occluded", request.ShouldersOccluded);
        AddFlag(evidence, "natural_waist_visible", request.NaturalWaistVisible);
        AddFlag(evidence, "crotch_visible", request.CrotchVisible);
        AddFlag(evidence, "hips_visible", request.HipsVisible);

        // Each measurement passes through Positive. A missing value is dropped without a warning.
        // A NaN, infinite or non-positive value is dropped and adds "<name>_invalid".
        double? headHeight = Positive(request.HeadHeightPx, "head_height", warnings);
        double? headWidth = Positive(request.HeadWidthPx, "head_width", warnings);
        double? shoulderWidth = Positive(request.ShoulderWidthPx, "shoulder_width", warnings);
        double? totalHeight = Positive(request.TotalHeightPx, "total_height", warnings);
        double? waistHeight = Positive(request.NaturalWaistHeightPx, "natural_waist_height", warnings);
        double? crotchHeight = Positive(request.CrotchHeightPx, "crotch_height", warnings);
        double? shoulderToHip = Positive(request.ShoulderToHipPx, "shoulder_to_hip_height", warnings);
        // Clamped to 0..0.30 and then subtracted from every confidence below.
        double perspectivePenalty = Math.Clamp(request.PerspectivePenalty, 0, .30);

        // These scores can fall to zero or below. For example, not front-facing, large hair and a
        // 0.10 penalty give 0.90 - 0.15 - 0.05 - 0.10 = 0.60.
        double bodyConfidence = .90;
        if (!request.FrontFacing) bodyConfidence -= .15;
        if (request.HairVolumeLarge) bodyConfidence -= .05;
        bodyConfidence -= perspectivePenalty;

        double headProportionConfidence = .80;
        if (!request.FrontFacing) headProportionConfidence -= .10;
        if (request.HairVolumeLarge) headProportionConfidence -= .05;
        headProportionConfidence -= perspectivePenalty;

        // Can go negative: loose outerwear, occluded shoulders and not front-facing give 0.85 -
        // 0.15 - 0.25 - 0.35 = 0.10 before the penalty. BuildField turns any score of zero or less
        // into an empty Unknown field.
        double shoulderConfidence = .85;
        if (!request.FrontFacing) shoulderConfidence -= .15;
        if (request.LooseOuterwear) shoulderConfidence -= .25;
        if (request.ShouldersOccluded) shoulderConfidence -= .35;
        shoulderConfidence -= perspectivePenalty;

        // Head count is total height over head height, for example 1600 / 200 = 8. It is computed
        // only for a standing full body with visible feet, and its confidence is capped at 0.85.
        BodyProfileField headCount = BuildField(
            fullBodyValue(
                headHeight,
                totalHeight,
                request.FullBody,
                request.FeetVisible,
                request.Standing),
            Math.Min(bodyConfidence, .85),
            prior.HeadCount,
            prior.HeadCountSd,
            request.FullBody && request.FeetVisible && request.Standing
                ? null
                : "head count requires a standing full body with visible feet");
        BodyProfileField shoulderRatio = BuildField(
            ratio(headHeight, shoulderWidth),
            Math.Min(bodyConfidence, shoulderConfidence),
            prior.HeadHeightOverShoulder,
            prior.HeadHeightOverShoulderSd);
        BodyProfileField shoulderWidthRatio = BuildField(
            ratio(headWidth, shoulderWidth),
            Math.Min(headProportionConfidence, shoulderConfidence),
            prior.HeadWidthOverShoulder,
            prior.HeadWidthOverShoulderSd,
            request.LooseOuterwear
                ? "shoulder is a garment silhouette; loose outerwear lowers confidence"
                : null);
        // Sitting costs 0.20 here because the torso ratio also depends on posture. The ratio
        // itself is withheld unless the figure is standing and the hips are visible, although the
        // note mentions only the hips.
        double torsoRatioConfidence = .80;
        if (!request.FrontFacing) torsoRatioConfidence -= .10;
        if (!request.Standing) torsoRatioConfidence -= .20;
        torsoRatioConfidence -= perspectivePenalty;
        BodyProfileField torsoRatio = BuildField(
            ratio(headHeight, shoulderToHip, request.Standing && request.HipsVisible),
            Math.Min(bodyConfidence, torsoRatioConfidence),
            prior.HeadHeightOverTorso,
            prior.HeadHeightOverTorsoSd,
            request.HipsVisible ? null : "hip point is not visible");
        // The waist and crotch ratios need the same full-body conditions as head count, plus their
        // own visibility flag. Their confidences are capped at 0.8 and 0.75.
        BodyProfileField waistHeightRatio = BuildField(
            ratio(
                waistHeight,
                totalHeight,
                request.FullBody && request.FeetVisible && request.Standing && request.NaturalWaistVisible),
            Math.Min(bodyConfidence, .8),
            prior.WaistHeightRatio,
            prior.WaistHeightRatioSd,
            request.NaturalWaistVisible ? null : "natural waist is not visible");
        BodyProfileField crotchHeightRatio = BuildField(
            ratio(
                crotchHeight,
                totalHeight,
                request.FullBody && request.FeetVisible && request.Standing && request.CrotchVisible),
            Math.Min(bodyConfidence, .75),
            prior.CrotchHeightRatio,
            prior.CrotchHeightRatioSd,
            request.CrotchVisible ? null : "crotch point is not visible");

        // Only the four core ratios that came out with a value feed the overall confidence. The
        // waist and crotch ratios never affect it.
        BodyProfileField[] optionalFields = new[]
        {
            headCount,
            shoulderRatio,
            shoulderWidthRatio,
            torsoRatio
        }.Where(field => field.HasValue).ToArray();
        // Overall confidence is the weakest confidence among the populated core fields, or 0 if
        // none are populated. Missing core fields then cap it: 0.50 without head count and 0.55
        // without both shoulder ratios.
        double overall = optionalFields.Length == 0 ? 0 : optionalFields.Min(field => field.Confidence);
        if (!headCount.HasValue) overall = Math.Min(overall, .50);
        if (!shoulderRatio.HasValue || !shoulderWidthRatio.HasValue) overall = Math.Min(overall, .55);

        // Plausibility bounds are inclusive and checked against the final field value, so a
        // blended or prior value can also trigger "<name>_out_of_range". Empty fields are skipped.
        CheckRange(headCount, 6, 10, "head_count", warnings);
        CheckRange(shoulderRatio, .40, .70, "head_height_over_shoulder", warnings);
        CheckRange(shoulderWidthRatio, .25, .50, "head_width_over_shoulder", warnings);
        CheckRange(torsoRatio, .30, .70, "head_height_over_torso", warnings);

        // The full-body flag on the profile means full body with visible feet. Overall confidence
        // is rounded to three decimals.
        return new BodyProfile(
            request.Gender,
            headCount,
            shoulderRatio,
            shoulderWidthRatio,
            torsoRatio,
            waistHeightRatio,
            crotchHeightRatio,
            request.FullBody && request.FeetVisible,
            Math.Round(overall, 3),
            evidence.ToArray(),
            warnings.ToArray(),
            Version);
    }

    /// <summary>
    /// Returns Resolve's result unchanged when IsComplete holds. Otherwise each field whose
    /// HasValue is false is taken from a fallback profile for the same gender. The result gains the
    /// "fallback_filled" tag and the "body_reference_incomplete" warning, and its overall
    /// confidence is capped at MediumConfidence.
    /// </summary>
    public static BodyProfile ResolveOrFallback(BodyProfileRequest request)
    {
        BodyProfile resolved = Resolve(request);
        if (resolved.IsComplete) return resolved;
        BodyProfile fallback = Fallback(request.Gender, "body_reference_incomplete");
        return resolved with
        {
            HeadCount = resolved.HeadCount.HasValue ? resolved.HeadCount : fallback.HeadCount,
            HeadHeightOverShoulder = resolved.HeadHeightOverShoulder.HasValue
                ? resolved.HeadHeightOverShoulder
                : fallback.HeadHeightOverShoulder,
            HeadWidthOverShoulder = resolved.HeadWidthOverShoulder.HasValue
                ? resolved.HeadWidthOverShoulder
                : fallback.HeadWidthOverShoulder,
            HeadHeightOverTorso = resolved.HeadHeightOverTorso.HasValue
                ? resolved.HeadHeightOverTorso
                : fallback.HeadHeightOverTorso,
            WaistHeightRatio = resolved.WaistHeightRatio.HasValue
                ? resolved.WaistHeightRatio
                : fallback.WaistHeightRatio,
            CrotchHeightRatio = resolved.CrotchHeightRatio.HasValue
                ? resolved.CrotchHeightRatio
                : fallback.CrotchHeightRatio,
            Evidence = resolved.Evidence.Concat(["fallback_filled"]).Distinct(StringComparer.Ordinal).ToArray(),
            Warnings = resolved.Warnings.Concat(fallback.Warnings).Distinct(StringComparer.Ordinal).ToArray(),
            OverallConfidence = Math.Min(resolved.OverallConfidence, MediumConfidence)
        };
    }

    /// <summary>
    /// Builds a profile purely from the prior table, with every field sharing one fixed confidence
    /// and the full-body flag set to false. Any gender other than Female, including the default
    /// table, is labelled PriorMale and gets 0.30; Female gets 0.20.
    /// </summary>
    public static BodyProfile Fallback(BodyProfileGender gender, string reason)
    {
        PriorSet prior = PriorFor(gender);
        BodyProfileSource source = gender == BodyProfileGender.Female
            ? BodyProfileSource.PriorFemale
            : BodyProfileSource.PriorMale;
        double priorConfidence = gender == BodyProfileGender.Female ? .20 : .30;
        return new BodyProfile(
            gender,
            PriorField(prior.HeadCount, prior.HeadCountSd, source, priorConfidence),
            PriorField(prior.HeadHeightOverShoulder, prior.HeadHeightOverShoulderSd, source, priorConfidence),
            PriorField(prior.HeadWidthOverShoulder, prior.HeadWidthOverShoulderSd, source, priorConfidence),
            PriorField(prior.HeadHeightOverTorso, prior.HeadHeightOverTorsoSd, source, priorConfidence),
            PriorField(prior.WaistHeightRatio, prior.WaistHeightRatioSd, source, priorConfidence),
            PriorField(prior.CrotchHeightRatio, prior.CrotchHeightRatioSd, source, priorConfidence),
            false,
            priorConfidence,
            ["fallback"],
            [reason],
            Version);
    }

    /// <summary>
    /// Picks the field's value by confidence. With no image value or a confidence of zero or less,
    /// the field is empty and Unknown. At 0.70 or above, the image value is used. From 0.40 up to
    /// 0.70, with a prior, the two are blended. Below 0.40, with a prior, the prior is used and the
    /// confidence is capped at 0.30. Otherwise the field is empty. The raw image value and the
    /// prior are kept on the field in most cases.
    /// </summary>
    private static BodyProfileField BuildField(
        double? imageValue,
        double confidence,
        double? priorValue,
        double? priorSd,
        string? notes = null)
    {
        BodyProfileRange? range = Range(priorValue, priorSd);
        if (!imageValue.HasValue || confidence <= 0) return new BodyProfileField(
            null,
            BodyProfileSource.Unknown,
            0,
            imageValue,
            priorValue,
            range,
            notes);
        if (confidence >= HighConfidence) return new BodyProfileField(
            imageValue,
            BodyProfileSource.Image,
            confidence,
            imageValue,
            priorValue,
            range,
            notes);
        if (confidence >= MediumConfidence && priorValue.HasValue)
        {
            // Alpha runs linearly from 0 at MediumConfidence to 1 at HighConfidence. For example,
            // a confidence of 0.55 gives (0.55 - 0.40) / 0.30 = 0.5, which averages the image
            // value and the prior equally.
            double alpha = (confidence - MediumConfidence) / (HighConfidence - MediumConfidence);
            double blended = alpha * imageValue.Value + (1 - alpha) * priorValue.Value;
            return new BodyProfileField(
                blended,
                BodyProfileSource.ImageAndPrior,
                confidence,
                imageValue,
                priorValue,
                range,
                notes);
        }
        if (priorValue.HasValue) return new BodyProfileField(
            priorValue,
            BodyProfileSource.Prior,
            Math.Min(confidence, .30),
            imageValue,
            priorValue,
            range,
            "image confidence is below 0.40; prior used");
        // Reached when the confidence is positive but no prior exists to blend with or fall back
        // on. This covers the 0.40 to 0.70 band too.
        return new BodyProfileField(
            null,
            BodyProfileSource.Unknown,
            0,
            imageValue,
            null,
            null,
            "no prior is available for this field");
    }

    /// <summary>
    /// Builds a field that carries only the prior. It has no image value, and its range is derived
    /// from sd when sd exists. A missing prior gives an empty Unknown field with zero confidence.
    /// </summary>
    private static BodyProfileField PriorField(
        double? value,
        double? sd,
        BodyProfileSource source,
        double confidence)
    {
        if (!value.HasValue) return new BodyProfileField(
            null,
            BodyProfileSource.Unknown,
            0,
            null,
            null,
            null,
            "no prior");
        return new BodyProfileField(
            value,
            source,
            confidence,
            null,
            value,
            Range(value, sd));
    }

    private static double? fullBodyValue(
        double? headHeight,
        double? totalHeight,
        bool fullBody,
        bool feetVisible,
        bool standing)
    {
        // The "is not (> 0)" pattern rejects null, zero, negative and NaN values in one test, so
        // the division never sees a zero or invalid height.
        if (!fullBody || !feetVisible || !standing ||
            headHeight is not (> 0) ||
            totalHeight is not (> 0)) return null;
        return totalHeight.Value / headHeight.Value;
    }

    /// <summary>
    /// The allowed flag lets callers withhold a ratio when visibility or posture conditions fail,
    /// even if both measurements are present.
    /// </summary>
    private static double? ratio(double? numerator, double? denominator, bool allowed = true)
    {
        if (!allowed ||
            numerator is not (> 0) ||
            denominator is not (> 0)) return null;
        return numerator.Value / denominator.Value;
    }

    private static double? Positive(double? value, string field, List<string> warnings)
    {
        if (!value.HasValue) return null;
        if (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0)
        {
            warnings.Add(field + "_invalid");
            return null;
        }
        return value;
    }

    /// <summary>
    /// Gives a band of plus or minus two standard deviations around the prior, for example 8 with
    /// an sd of 0.30 gives 7.4 to 8.6. The result is null unless both the value and the sd exist.
    /// </summary>
    private static BodyProfileRange? Range(double? value, double? sd)
    {
        return value.HasValue && sd.HasValue
            ? new BodyProfileRange(value.Value - 2 * sd.Value, value.Value + 2 * sd.Value)
            : null;
    }

    private static void CheckRange(
        BodyProfileField field,
        double min,
        double max,
        string name,
        List<string> warnings)
    {
        if (field.Value is not null && (field.Value < min || field.Value > max))
            warnings.Add(name + "_out_of_range");
    }

    private static void AddFlag(List<string> evidence, string name, bool value)
    {
        if (value) evidence.Add(name);
    }

    /// <summary>
    /// Every table sets the four core priors. Only the Female table sets a waist prior, and no
    /// table sets a crotch prior, so the crotch field can never be blended or filled from a prior.
    /// Any gender not matched by name falls to the last table.
    /// </summary>
    private static PriorSet PriorFor(BodyProfileGender gender)
    {
        return gender switch
        {
            BodyProfileGender.Female => new PriorSet(
                8.05, .35,
                .552, .030,
                .380, .025,
                .465, .030,
                .640, .020,
                null, null),
            BodyProfileGender.Male => new PriorSet(
                8.00, .30,
                .540, .035,
                .355, .025,
                .450, .030,
                null, null,
                null, null),
            _ => new PriorSet(
                7.50, .40,
                .540, .040,
                .380, .035,
                .458, .035,
                null, null,
                null, null)
        };
    }
}
