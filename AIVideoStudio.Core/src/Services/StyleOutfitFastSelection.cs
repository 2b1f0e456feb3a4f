using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// What <see cref="LocalPhotoPlan.Select"/> decided for a fast style-outfit plan: every candidate
/// product's assessment against the style reference, in rank order, and the companion products
/// chosen to be worn with the required ones.
/// </summary>
public sealed record StyleOutfitFastSelection(
    IReadOnlyList<StyleOutfitCandidateAssessment> Assessments,
    IReadOnlyList<StyleOutfitProduct> Companions);
