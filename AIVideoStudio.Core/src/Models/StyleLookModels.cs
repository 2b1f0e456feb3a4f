/*
 * Immutable records that carry shot direction, a render check result, companion recolor decisions
 * and a look target, with no logic of their own. Value equality compares list members by
 * reference, not by their contents.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Only Expression and Gaze are required; an omitted Intensity becomes "subtle" and an omitted
/// Source becomes "module".
/// </summary>
public sealed record StyleLookShotDirection(
    string Expression,
    string Gaze,
    string Intensity = "subtle",
    string? Pose = null,
    string? Framing = null,
    string? Camera = null,
    string Source = "module");

/// <summary>
/// CanRender is stored as given, not derived from Failures being empty.
/// </summary>
public sealed record StyleLookShotValidation(
    bool CanRender,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> Warnings);

public sealed record StyleCompanionRecolorDecision(
    string PieceId,
    string Reason,
    IReadOnlyList<string> ComparedProductIds,
    string? StyleRelationship,
    string? OriginalColor,
    string? PlannedColor);

/// <summary>
/// Omitted optional lists stay null rather than empty, so readers must check for null.
/// </summary>
public sealed record StyleLookTarget(
    string GarmentId,
    IReadOnlyList<string> SourceIds,
    string? TargetScope = null,
    string? TargetFactsText = null,
    IReadOnlyList<string>? SourceImageHashes = null,
    IReadOnlyList<string>? SelectedAccessoryIds = null,
    bool TargetHasVisiblePerson = false,
    IReadOnlyList<string>? KeepOriginalColorIds = null,
    IReadOnlyList<string>? VirtualRecolorProductIds = null,
    IReadOnlyList<string>? CompanionCandidateProductIds = null,
    IReadOnlyList<StyleCompanionRecolorDecision>? CompanionRecolorDecisions = null);
