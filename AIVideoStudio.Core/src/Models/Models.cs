/*
 * Immutable records describing outfit styling data: a requested view of an image, a product with
 * its images, facts and origin, and one product's compatibility assessment.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Models;

public sealed record StyleOutfitTargetView(
    string ImageId,
    string View,
    string Details);

/// <summary>
/// LockedRole and FitLock are init-only properties outside the constructor, so they are set with an
/// object initializer; Origin defaults to CatalogColor.
/// </summary>
public sealed record StyleOutfitProduct(
    string ProductId,
    string Name,
    IReadOnlyList<StyleOutfitImage> Images,
    string Facts,
    bool Required,
    StyleOutfitProductOrigin Origin = StyleOutfitProductOrigin.CatalogColor)
{
    /// <summary>The wearing role a user-paired product is locked to (lowercase), or null.</summary>
    public string? LockedRole { get; init; }
    /// <summary>The paired product's saved fit lock text, or null.</summary>
    public string? FitLock { get; init; }
}

/// <summary>
/// Silhouette is omitted from serialized JSON when null; reason strings default to empty.
/// </summary>
public sealed record StyleOutfitCandidateAssessment(
    string ProductId,
    string WearingRole,
    bool ShapeCompatible,
    bool WearingCompatible,
    bool OriginalColorCompatible,
    string WholeOutfitReason,
    IReadOnlyList<string> SourceImageIds = null,
    string ShapeReason = "",
    string WearingReason = "",
    string ColorReason = "",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    StyleOutfitSilhouetteComparison Silhouette = null);
