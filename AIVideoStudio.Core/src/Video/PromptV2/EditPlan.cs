/*
 * Records that make up an edit plan, plus lookups on the plan's items and events by item id.
 */
namespace AIVideoStudio.Core.Video.PromptV2;

public sealed record ViewBinding(
    string ItemId,
    int ImageIndex,
    ViewKind Kind,
    ViewAppliesTo AppliesTo);

public sealed record PersonPlan(int Id, int? IdentityImageIndex, string Label);

public sealed record SegmentPlan(
    string LookId,
    double StartSeconds,
    double EndSeconds,
    IReadOnlyList<string> VisibleItems);

public sealed record EditPlan(
    IReadOnlyList<PersonPlan> People,
    IReadOnlyList<ItemPlan> Items,
    IReadOnlyList<StateEvent> Events,
    IReadOnlyList<ViewBinding> Views,
    IReadOnlyList<SegmentPlan> Segments,
    IReadOnlyList<HeldBeat> HeldBeats,
    IReadOnlyList<string> Preserve,
    IReadOnlyList<string> Removals,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// First item with a matching Id, or null; with duplicate ids the earliest wins.
    /// </summary>
    public ItemPlan? Item(string id) => Items.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Matching events in their list order, copied to an array; empty when none match.
    /// </summary>
    public IReadOnlyList<StateEvent> EventsFor(string id) =>
        Events.Where(item => item.ItemId == id).ToArray();
}
