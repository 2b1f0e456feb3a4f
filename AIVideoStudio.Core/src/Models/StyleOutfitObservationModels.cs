/*
 * Immutable records carry observation results for scene continuity, outfit pieces and reference
 * photos, each pairing observed text with StyleOutfitObservationStatus values plus evidence and
 * uncertainty notes.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// One ContinuityStatus covers wall, floor and light together rather than a status for each.
/// </summary>
public sealed record StyleOutfitSceneCheck(
    string ResultId,
    string ObservedWall,
    string ObservedFloor,
    string ObservedLight,
    StyleOutfitObservationStatus ContinuityStatus,
    string Evidence,
    string Uncertainty);

/// <summary>
/// Shape, colour, details and wearing each get a separate status.
/// </summary>
public sealed record StyleOutfitPieceCheck(
    string ResultId,
    string PieceId,
    string ObservedShape,
    StyleOutfitObservationStatus ShapeStatus,
    string ObservedColour,
    StyleOutfitObservationStatus ColourStatus,
    string ObservedDetails,
    StyleOutfitObservationStatus DetailsStatus,
    string ObservedWearing,
    StyleOutfitObservationStatus WearingStatus,
    string Evidence,
    string Uncertainty);

/// <summary>
/// Keyed by PhotoId, unlike the ResultId of the other two records.
/// </summary>
public sealed record StyleOutfitReferenceCheck(
    string PhotoId,
    string ObservedStyling,
    string ObservedActivity,
    IReadOnlyList<string> MissingImportantElements,
    StyleOutfitObservationStatus Status,
    string Evidence,
    string Uncertainty);
