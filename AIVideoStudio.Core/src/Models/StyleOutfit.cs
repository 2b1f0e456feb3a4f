/*
 * Immutable record types hold outfit styling data: a context of environment, intent, reference
 * elements and per-piece instructions, plus a performance description whose interaction and
 * visibility entries point to pieces by string id.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

public sealed record StyleOutfitContext(
    string Environment,
    string ActivityIntent,
    IReadOnlyList<StyleOutfitReferenceElement> Elements,
    IReadOnlyList<StyleOutfitPieceInstruction> PieceInstructions);

public sealed record StyleOutfitReferenceElement(
    string Id,
    string PhotoId,
    string Region,
    string ObservedItem,
    string StyleFunction,
    StyleOutfitElementDecision Decision,
    IReadOnlyList<string> PieceIds,
    string Reason);

public sealed record StyleOutfitPieceInstruction(string PieceId, string InstructionEnglish);

/// <summary>
/// Action is the only optional parameter and defaults to an empty string, so callers can leave it
/// out.
/// </summary>
public sealed record StyleOutfitPerformance(
    string Moment,
    string BodyMechanics,
    string HandUse,
    string GazeAndExpression,
    string CameraIntent,
    IReadOnlyList<string> InteractionPieceIds,
    IReadOnlyList<StyleOutfitPieceVisibility> Visibility,
    string InstructionEnglish,
    string Action = "");

public sealed record StyleOutfitPieceVisibility(
    string PieceId,
    StyleOutfitVisibility Visibility,
    string Reason);
