/*
 * Immutable records describe a planned video prompt: slot identities, per-item plans with source
 * views, timed states, placements and color variants, and state events bounded by two anchors.
 */
namespace AIVideoStudio.Core.Video.PromptV2;

/// <summary>Immutable identity of a stage instance.</summary>
public sealed record SlotKey(int PersonId, PositionRole Position, string Layer, string InstanceId)
{
    /// <summary>
    /// Joins the four parts with slashes, writing the enum name for Position; PersonId 3, Layer
    /// "hair", InstanceId "a" gives "3/&lt;role&gt;/hair/a".
    /// </summary>
    public override string ToString() => $"{PersonId}/{Position}/{Layer}/{InstanceId}";
}

public sealed record ItemSourceView(int ImageIndex, ViewKind Kind, string Raw);

public sealed record ItemStateWindow(double StartSeconds, double EndSeconds, ItemStateKind Kind, string Raw);

/// <summary>One design item with its parsed content across all its positions.</summary>
public sealed record ItemPlan(
    string Id,
    string Label,
    string RawPosition,
    SlotKey Slot,
    EditMode Mode,
    bool IsOpening,
    bool IsMainSlot,
    IReadOnlyList<ItemSourceView> Views,
    string DesignSummary,
    VideoDesignSpec Design,
    IReadOnlyList<ItemStateWindow> States,
    IReadOnlyList<string> Placements,
    IReadOnlyList<string> ColorVariants);

/// <summary>
/// Detail defaults to an empty string when only the kind is given.
/// </summary>
public sealed record EventAnchor(AnchorKind Kind, string Detail = "");

public sealed record StateEvent(string ItemId, ItemStateKind State, EventAnchor From, EventAnchor To);
