/*
 * Immutable plan holding a summary, a target piece id, the pieces and wearing-relationship
 * strings.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

public sealed record ShootPlan(
    string Summary,
    string TargetPieceId,
    IReadOnlyList<ShootPlanPiece> Pieces,
    IReadOnlyList<string> WearingRelationships);
