/*
 * Describes one image-generation job as an immutable record holding its inputs, per-shot options
 * and callbacks, plus helpers that look up already finished shots and recorded task ids by shot
 * index. A null dictionary is treated as an empty one.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record ImageShotPlan(
    string JobId,
    ImagePromptMaster.Roles Roles,
    IReadOnlyList<string> ImagePaths,
    int Count,
    string OutputDirectory,
    string? AspectRatio = null,
    string? Resolution = null,
    string? CloudModel = null,
    string? MasterTemplate = null,
    ImagePoseSource? PoseSource = null,
    IReadOnlyDictionary<int, string>? DoneShots = null,
    Action<int, string, string>? OnShotSaved = null,
    IReadOnlyDictionary<int, string>? KnownTaskIds = null,
    bool AccessoryFromReference = true,
    bool IdentityFromReference = true,
    bool SceneFromReference = false,
    bool RecoverOnly = false,
    bool AspectRatioFromUser = false,
    bool ReplicateReferencePose = false,
    bool AddedPieceContinuity = false,
    bool IdentityContinuity = false,
    string? OutfitReferenceImagePath = null,
    Action<IReadOnlyList<string>, IReadOnlyList<string>>? OnMaterialsUploaded = null,
    Action<string>? OnStageChanged = null,
    ModelPhotoGenerationSpec? GenerationSpec = null,
    Action? OnSpecChanged = null,
    bool PrepareOnly = false)
{
    /// <summary>
    /// A null DoneShots means no shot counts as done, so callers can check any index without first
    /// testing for the map.
    /// </summary>
    public bool IsDone(int index) => DoneShots is not null && DoneShots.ContainsKey(index);

    /// <summary>
    /// Returns null both when the map is absent and when the index has no entry, so callers cannot
    /// tell those cases apart.
    /// </summary>
    public string? DonePath(int index) => DoneShots is not null && DoneShots.TryGetValue(index, out var p) ? p : null;

    /// <summary>
    /// Counts recorded entries only; nothing here checks them against Count.
    /// </summary>
    public int DoneCount => DoneShots?.Count ?? 0;

    /// <summary>
    /// The task id recorded for this shot, trimmed, or null when none is known.
    /// </summary>
    public string? KnownTaskId(int index)
        => KnownTaskIds is not null && KnownTaskIds.TryGetValue(index, out var id) && !string.IsNullOrWhiteSpace(id)
            ? id.Trim() : null;

    public string? ResultDirectory { get; init; }
    public Action<int>? OnAuthorizationUnconfirmed { get; init; }
    /// <summary>
    /// Defaults to an empty list, so it needs no null check when left unset.
    /// </summary>
    public IReadOnlyList<int> UnconfirmedAuthorizationShots { get; init; } = [];
}

public sealed record IdentityPayload(ImageIdentityTraits Traits);
