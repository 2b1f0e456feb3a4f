namespace AIVideoStudio.Core.Models;

/// <summary>Product-grounded replacement for image-driven silhouette comparison.</summary>
public sealed record StyleOutfitSilhouetteComparison(
    IReadOnlyList<string> ReferencePhotoIds,
    string ReferenceRegion,
    string ReferenceRequirement,
    string CandidateObservation,
    string Volume,
    string Length,
    string Ease,
    string Drape,
    string Layering,
    string SupportInteraction,
    IReadOnlyList<string> CriticalDifferences,
    bool CanPreserveStyle,
    string Reason,
    string Uncertainty);
