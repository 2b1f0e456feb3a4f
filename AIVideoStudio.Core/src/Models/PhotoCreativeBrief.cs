/*
 * Init-only records carrying a photo creative brief, shot assignments with gaze choices, scene
 * anchors and wearing decisions; they hold data and run no logic.
 */
namespace AIVideoStudio.Core.Models;

public sealed record PhotoCreativeSceneAnchor(
    int Source,
    List<string> ElementIds,
    string NarrativeUse
);

public sealed record PhotoCreativeGazeDecision(
    PhotoCreativeGazeTarget Target,
    string ElementId = ""
);

public sealed record PhotoCreativeShotAssignment(
    int Index,
    string ActionFamily,
    string FramingScale
)
{
    /// <summary>
    /// Defaults to an Unspecified target with an empty ElementId, so a shot assignment never starts
    /// with a null gaze decision.
    /// </summary>
    public PhotoCreativeGazeDecision GazeDecision { get; init; } = new(PhotoCreativeGazeTarget.Unspecified);
}

/// <summary>
/// Properties default to empty strings or new lists, which avoids nulls; record equality compares
/// these lists by reference, not by contents.
/// </summary>
public sealed record PhotoCreativeBrief
{
    public List<string> DiscardedStyleNotes { get; init; } = new();
    public PhotoCreativeDirection Director { get; init; } = new();
    public string Goal { get; init; } = "";
    public string Aesthetic { get; init; } = "";
    public string Photographer { get; init; } = "";
    public string Wardrobe { get; init; } = "";
    public string Stylist { get; init; } = "";
    public string Lighting { get; init; } = "";
    public string SetDesigner { get; init; } = "";
    public List<string> Adaptations { get; init; } = new();
}

public sealed record PhotoWearingDecision(
    string Part,
    int Source,
    string State
);
