using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

/// <param name="PerformanceChecks">
/// One key action, one observed action, a visible interaction, and the reading of an existing result.
/// </param>
/// <param name="PhotographyChecks">
/// Framing, perspective, placement, and camera choices independent of activity and style.
/// </param>
public sealed record StyleOutfitVisualReview(
    string Overall,
    IReadOnlyList<StyleOutfitStateCheck> StateChecks,
    IReadOnlyList<StyleOutfitSceneCheck> SceneChecks,
    IReadOnlyList<StyleOutfitPieceCheck>? PieceChecks = null,
    IReadOnlyList<StyleOutfitReferenceCheck>? ReferenceChecks = null,
    IReadOnlyList<StyleOutfitPerformanceCheck>? PerformanceChecks = null,
    IReadOnlyList<StyleOutfitPhotographyCheck>? PhotographyChecks = null);
