/*
 * Immutable records carrying a shot's direction, its render check, its product target and an
 * optional model identity.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Only Expression and Gaze are required; Intensity defaults to "subtle" and Source to "module".
/// </summary>
public sealed record ShootShotDirection(
    string Expression,
    string Gaze,
    string Intensity = "subtle",
    string? Pose = null,
    string? Framing = null,
    string? Camera = null,
    string Source = "module");

public sealed record ShootShotValidation(
    bool CanRender,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> Warnings);

/// <summary>
/// ProductId and SourceIds are required; other fields default to null or false.
/// </summary>
public sealed record ShootTarget(
    string ProductId,
    IReadOnlyList<string> SourceIds,
    string? TargetScope = null,
    string? TargetFactsText = null,
    IReadOnlyList<string>? SourceImageHashes = null,
    IReadOnlyList<string>? SelectedAccessoryIds = null,
    bool TargetHasVisiblePerson = false,
    IReadOnlyList<string>? KeepOriginalColorIds = null);

/// <summary>
/// Every field is optional, so an identity may be wholly empty.
/// </summary>
public sealed record ShootIdentity(
    string? ModelId = null,
    string? Name = null,
    string? PhotoSha256 = null,
    string? Gender = null,
    string? FaceCropSha256 = null);
