using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Checks companion recolour decisions against the candidate product facts.
/// </summary>
public static class StyleCompanionColorFallback
{
    /// <summary>
    /// A recolour decision is grounded only when it changes a saved, non-target piece to a
    /// different colour, gives a reason and style relationship, and compares distinct candidate
    /// products that include the piece's own product.
    /// </summary>
    public static bool IsGrounded(
        StyleLookPlanPiece piece,
        StyleCompanionRecolorDecision decision,
        IReadOnlyCollection<string> candidateProductIds)
        => !piece.IsTarget
            && piece.Source == StyleCompanionSource.SelectedProduct
            && decision.PieceId == piece.Id
            && !string.IsNullOrWhiteSpace(piece.ProductId)
            && !string.IsNullOrWhiteSpace(decision.Reason)
            && !string.IsNullOrWhiteSpace(decision.StyleRelationship)
            && !string.IsNullOrWhiteSpace(decision.OriginalColor)
            && !string.IsNullOrWhiteSpace(decision.PlannedColor)
            && !string.Equals(decision.OriginalColor.Trim(), decision.PlannedColor.Trim(), StringComparison.OrdinalIgnoreCase)
            && decision.ComparedProductIds.Count > 0
            && decision.ComparedProductIds.Distinct(StringComparer.Ordinal).Count() == decision.ComparedProductIds.Count
            && decision.ComparedProductIds.Contains(piece.ProductId, StringComparer.Ordinal)
            && decision.ComparedProductIds.All(id => candidateProductIds.Contains(id, StringComparer.Ordinal));
}
