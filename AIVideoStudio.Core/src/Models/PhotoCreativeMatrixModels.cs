/*
 * Holds one planned photo shot as an immutable record: what the shot is for, the wearing and
 * accessory decisions, gaze, pose, camera, lighting and set changes. A small positional record
 * carries one styling judgement as observation, decision and reason. The constructor gives every
 * non-nullable string and list a value, so only WearingPlan, StyleApplication and WearingNotes can
 * be null. System.Text.Json leaves those three out of the output when they are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Models;

/// <summary>创作者本轮规划的单个镜头。</summary>
public sealed record PhotoCreativeShot
{
    /// <summary>整套造型的搭配判断。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhotoStyleDecision? WearingPlan { get; init; }

    /// <summary>创作者本轮对具体造型项目的应用。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhotoStyleApplication? StyleApplication { get; init; }

    /// <summary>配饰对象的位置、状态和持有决策。</summary>
    public PhotoCreativeAccessoryInteraction AccessoryInteraction { get; init; }

    /// <summary>
    /// Index and the two single-source fields are plain ints the constructor never sets, so they
    /// stay 0 unless given.
    /// </summary>
    public int Index { get; init; }
    public string Purpose { get; init; }
    public string NarrativeBeat { get; init; }
    public string ActionFamily { get; init; }
    public string FramingScale { get; init; }
    public int SceneSource { get; init; }
    public int IdentitySource { get; init; }
    public List<int> StyleSources { get; init; }
    public List<int> SourceIndices { get; init; }
    public List<PhotoWearingDecision> Wearing { get; init; }
    /// <summary>
    /// WearingNotes is the one list the constructor leaves null, so an unset value is omitted from
    /// the JSON rather than written as an empty array.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? WearingNotes { get; init; }
    public string Pose { get; init; }
    public string Gaze { get; init; }
    public PhotoCreativeGazeDecision GazeDecision { get; init; }
    public string Expression { get; init; }
    public string Framing { get; init; }
    public string Camera { get; init; }
    public string Composition { get; init; }
    public string Lighting { get; init; }
    public bool Relight { get; init; }
    public string SetDescription { get; init; }
    public PhotoSetMode SetChange { get; init; }
    public List<string> ExistingElements { get; init; }
    public List<string> ContactSupports { get; init; }
    public List<string> NewProps { get; init; }
    public string AccessoryAction { get; init; }
    public string AccessoryPlan { get; init; }

    /// <summary>
    /// When JSON is read through this constructor, any property missing from the input keeps the
    /// empty default set here.
    /// </summary>
    public PhotoCreativeShot()
    {
        Purpose = "";
        NarrativeBeat = "";
        ActionFamily = "";
        FramingScale = "";
        StyleSources = new List<int>();
        SourceIndices = new List<int>();
        Wearing = new List<PhotoWearingDecision>();
        Pose = "";
        Gaze = "";
        // GazeDecision starts as an Unspecified target with empty text, so readers need no null
        // check.
        GazeDecision = new PhotoCreativeGazeDecision(PhotoCreativeGazeTarget.Unspecified, "");
        Expression = "";
        Framing = "";
        Camera = "";
        Composition = "";
        Lighting = "";
        SetDescription = "";
        ExistingElements = new List<string>();
        ContactSupports = new List<string>();
        NewProps = new List<string>();
        AccessoryAction = "";
        AccessoryPlan = "";
    }
}

/// <summary>搭配判断中的观察、决定与理由。</summary>
public sealed record PhotoStyleDecision(string Observation, string Decision, string Reason);
