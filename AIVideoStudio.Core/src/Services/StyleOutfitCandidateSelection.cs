/*
 * Picks one outfit candidate for a wearing role from assessed products. Resolve filters
 * assessments by role, maps each to a product through ResolveProduct, and throws if any candidate
 * lacks a product, images or rationale, or repeats a product id and first-image hash pair.
 * Compatible non-required candidates are then tried in tiers: original color before recolor, and
 * catalog before style library within each. The first non-empty tier yields the selection, with
 * variant choosing among its members; otherwise a fallback stage with no product is returned.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Target candidate selection.
///
/// Assessments never rewrite candidates. Catalog products keep their priority
/// over style-library items, and original-color matches come before recolors.
/// </summary>
public static class StyleOutfitCandidateSelection
{
    /// <summary>
    /// Returns the product only when exactly one product has the id; when several share it, they
    /// are narrowed to those owning an image listed in SourceImageIds, and a single survivor is
    /// still required, otherwise null.
    /// </summary>
    public static StyleOutfitProduct? ResolveProduct(IReadOnlyList<StyleOutfitProduct> products, StyleOutfitCandidateAssessment assessment)
    {
        var byId = products.Where(p => p.ProductId == assessment.ProductId).ToArray();
        if (byId.Length == 1) return byId[0];
        var byImage = byId.Where(p => assessment.SourceImageIds?.Any(id => p.Images.Any(i => i.Id == id)) == true).ToArray();
        return byImage.Length == 1 ? byImage[0] : null;
    }

    public static StyleOutfitSelection Resolve(IReadOnlyList<StyleOutfitProduct> products, IReadOnlyList<StyleOutfitCandidateAssessment> orderedAssessments, string wearingRole, int variant = 0)
    {
        // Compare all supplied current products when validating unknown/conflicting IDs.
        var candidates = orderedAssessments.Where(a => a.WearingRole == wearingRole)
                                           .ToArray()
                                           .Select(a => (Assessment: a, Product: ResolveProduct(products, a)))
                                           .ToArray();
        if (candidates.Any(c => c.Product == null || c.Product.Images.Count == 0 || string.IsNullOrWhiteSpace(c.Assessment.WholeOutfitReason)))
            throw new ArgumentException("Candidate assessments must identify actual products and their whole-outfit rationale.");
        // The key joins product id and first-image hash with a null character so different pairs
        // cannot concatenate to the same string, and it compares case-insensitively.
        if (candidates.GroupBy(c => c.Assessment.ProductId + "\0" + c.Product!.Images[0].Sha256, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new ArgumentException("Candidate assessments must identify actual products and their whole-outfit rationale.");

        // A missing silhouette counts as compatible; a present one must allow style preservation
        // and report a non-null, empty critical-difference list.
        var originalCandidates = candidates.Where(c => !c.Product!.Required && c.Assessment.ShapeCompatible && c.Assessment.WearingCompatible &&
                                                      (c.Assessment.Silhouette is not { } comparison ||
                                                       comparison.CanPreserveStyle && comparison.CriticalDifferences?.Count == 0))
                                           .ToArray();

        foreach (var originalColor in new[] { true, false })
            foreach (var origin in new[] { StyleOutfitProductOrigin.CatalogColor, StyleOutfitProductOrigin.StyleLibraryItem })
            {
                var matching = originalCandidates.Where(c => c.Product!.Origin == origin && c.Assessment.OriginalColorCompatible == originalColor).ToArray();
                if (matching.Length == 0) continue;
                // Variant 0 keeps assessment order, so the first-ranked candidate wins; other
                // variants sort by id, then hash, for a stable rotation.
                if (variant != 0)
                    matching = matching.OrderBy(c => c.Assessment.ProductId, StringComparer.Ordinal)
                                       .ThenBy(c => c.Product!.Images[0].Sha256, StringComparer.OrdinalIgnoreCase)
                                       .ToArray();
                // The unsigned cast keeps the index non-negative: variant 5 over 3 matches gives
                // index 2, and variant -1 becomes 4294967295, giving index 0.
                var selection = matching[(uint)variant % (uint)matching.Length];
                var stage = originalColor
                    ? (origin == StyleOutfitProductOrigin.CatalogColor ? StyleOutfitSelectionStage.OriginalCatalog : StyleOutfitSelectionStage.OriginalStyleLibrary)
                    : (origin == StyleOutfitProductOrigin.CatalogColor ? StyleOutfitSelectionStage.RecolorCatalog : StyleOutfitSelectionStage.RecolorStyleLibrary);
                return new(stage, selection.Product!.ProductId, !originalColor, selection.Assessment.WholeOutfitReason, selection.Product.Images[0].Sha256);
            }

        // Reached when no tier has members, including when no assessment has this role.
        return new(StyleOutfitSelectionStage.EvidenceOrGenerated, null, false,
            "No supplied candidate has compatible silhouette and wearing relationships; use style evidence before generated fallback.", null);
    }
}
