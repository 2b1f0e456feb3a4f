/*
 * Builds a body proportion estimate from fields that each carry a value and a source, and turns it
 * into ShootBodyMetrics. ToMetrics copies four ratios, using null for absent ones, and labels them
 * by their least image-based source. It also limits confidence to 0 to 1 at three decimals.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Body proportion result.</summary>
public sealed record BodyProfile(
    BodyProfileGender Gender,
    BodyProfileField HeadCount,
    BodyProfileField HeadHeightOverShoulder,
    BodyProfileField HeadWidthOverShoulder,
    BodyProfileField HeadHeightOverTorso,
    BodyProfileField WaistHeightRatio,
    BodyProfileField CrotchHeightRatio,
    bool HasFullBody,
    double OverallConfidence,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> Warnings,
    string Version = "body-profile-v2")
{
    /// Gets a value indicating whether the three core ratios are complete.
    public bool IsComplete =>
        HeadCount.HasValue &&
        HeadHeightOverShoulder.HasValue &&
        HeadWidthOverShoulder.HasValue;

    /// Converts the profile to shoot body metrics.
    public ShootBodyMetrics ToMetrics()
    {
        // Only these four fields decide the source label.
        var fields = new[]
        {
            HeadCount,
            HeadHeightOverShoulder,
            HeadWidthOverShoulder,
            HeadHeightOverTorso
        };
        // Confidence 1.2 becomes 1, and 0.87654 becomes 0.877.
        return new ShootBodyMetrics(
            HeadCount.HasValue ? HeadCount.Value : null,
            HeadHeightOverShoulder.HasValue ? HeadHeightOverShoulder.Value : null,
            HeadWidthOverShoulder.HasValue ? HeadWidthOverShoulder.Value : null,
            HeadHeightOverTorso.HasValue ? HeadHeightOverTorso.Value : null,
            SourceLabel(fields),
            Math.Round(Math.Clamp(OverallConfidence, 0, 1), 3),
            Evidence);
    }

    private static string SourceLabel(IReadOnlyList<BodyProfileField> fields)
    {
        // Fields without a value are skipped, so their source never affects the label.
        var sources = fields.Where(field => field.HasValue).Select(field => field.Source).ToArray();
        if (sources.Length == 0)
        {
            // Returned when none of the fields has a value.
            return "unknown";
        }

        // Checks run from most prior-based to purely image, so Image plus BuiltIn gives "prior".
        return sources.Any(source => source is BodyProfileSource.Prior or BodyProfileSource.BuiltIn)
            ? "prior"
            : sources.Any(source => source == BodyProfileSource.ImageAndPrior)
                ? "image_and_prior"
                : sources.Any(source => source == BodyProfileSource.Image)
                    ? "image"
                    : "unknown";
    }
}
