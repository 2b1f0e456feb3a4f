/*
 * Immutable look description: summary, target piece ID, pieces and wearing-relationship strings.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

public sealed record StyleLookPlan(
    string Summary,
    string TargetPieceId,
    IReadOnlyList<StyleLookPlanPiece> Pieces,
    IReadOnlyList<string> WearingRelationships);
