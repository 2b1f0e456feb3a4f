/*
 * Bundles the inputs for one prompt-analysis run into an immutable record. The positional
 * parameters carry media paths, timing and the per-input send flags, and all but the first five
 * have defaults. The init-only properties below are set with an object initializer after
 * construction.
 */
using System;
using System.Collections.Generic;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// Records compare by value, but the list members compare by reference, so two requests holding
/// separate lists with the same paths are not equal.
/// </summary>
internal sealed record PromptAnalysisRequest(
    bool IsCompilation,
    IReadOnlyList<string> ImagePaths,
    string? VideoPath,
    double VideoSeconds,
    string? UserNotes,
    string? AppearanceImagePath = null,
    GenerationMode Mode = GenerationMode.Ingredients,
    IReadOnlyList<string>? ProductImagePaths = null,
    VideoPresentationMode? VideoPresentation = null,
    bool IsSelfDirectedVideo = false,
    int SelfDirectedSeconds = 10,
    bool SendFirstFrame = true,
    bool SendKeyframes = true,
    bool SendSubjectPhotos = true,
    bool SendReferenceVideo = true,
    double? FirstFrameBaseSeconds = null,
    string? DiagnosticJobId = null)
{
    public bool UseLookbookReferenceVideo { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check when no initializer sets it.
    /// </summary>
    public IReadOnlyList<AIVideoStudio.Core.Models.VideoAccessory> RemovedVideoAccessories { get; init; } = System.Array.Empty<AIVideoStudio.Core.Models.VideoAccessory>();
    public IReadOnlyList<string> RemovedVideoAccessoriesCustom { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<int> SelectedAccessoryProductIndices { get; init; } = System.Array.Empty<int>();
    public IReadOnlyList<int> RequiredProductImageIndices { get; init; } = System.Array.Empty<int>();
    /// <summary>
    /// When no initializer sets it, this holds the enum's zero value.
    /// </summary>
    public AIVideoStudio.Core.Models.VideoReplacementScope ReplacementScope { get; init; }
    public string ReplacementScopeOther { get; init; } = "";
    public bool PreserveVideoIdentity { get; init; }
    public bool PreserveReferenceOutfit { get; init; }
    public string PlatformPurpose { get; init; }
}
