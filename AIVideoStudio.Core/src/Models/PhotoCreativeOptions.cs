/*
 * Immutable records for a photo batch: the user's creative choices, per-part evidence of how a
 * garment is worn, and a creative direction with its sequence, scene anchors and shot assignments.
 * String members default to empty and lists to empty, so none start null.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

public sealed record PhotoCreativeOptions
{
    public PhotoWearingMode Wearing { get; init; }
    public PhotoLightingMode Lighting { get; init; }
    public PhotoSetMode Set { get; init; }
    public PhotoReferenceMode Reference { get; init; }
    public int? FixedSceneSource { get; init; }
    public string Goal { get; init; } = "Show the current garment clearly in natural, coordinated photographs.";
    public List<string> AllowedNewProps { get; init; } = [];

    /// <summary>
    /// The with copy gives the snapshot its own AllowedNewProps list, so later edits to the
    /// original list do not reach it; other members are copied as they are.
    /// </summary>
    public PhotoCreativeOptions Snapshot() => this with
    {
        AllowedNewProps = [.. AllowedNewProps],
    };
}

public sealed record PhotoWearingEvidence
{
    public string Part { get; init; } = "";
    public int Source { get; init; }
    public string Original { get; init; } = "";
    public List<string> AllowedStates { get; init; } = [];
    public string Evidence { get; init; } = "";
}

public sealed record PhotoCreativeDirection
{
    public string Theme { get; init; } = "";
    public string Concept { get; init; } = "";
    public string SceneRelationship { get; init; } = "";
    public List<string> Sequence { get; init; } = [];
    public List<PhotoCreativeSceneAnchor> SceneAnchors { get; init; } = [];
    public List<PhotoCreativeShotAssignment> ShotAssignments { get; init; } = [];
}
