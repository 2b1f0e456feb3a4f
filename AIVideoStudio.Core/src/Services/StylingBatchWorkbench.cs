/*
 * Builds a summary of a styling batch from its JSON: From picks the items to show, counts them by
 * effective state, and carries over the batch phase and sample ids. The stop, retry and polling
 * flags come from those counts and the phase. Filter returns the items for one state, for every
 * active state, or all of them.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record StylingBatchWorkbench(
    JsonElement[] Items,
    int Selected,
    int Succeeded,
    int Held,
    int Active,
    int Failed,
    int Unknown,
    string Phase,
    string[] SampleIds)
{
    public static StylingBatchWorkbench From(JsonElement batch)
    {
        var items = StylingBatchReview.Items(batch);
        // The explicit selection is the set of distinct, non-empty string ids in
        // selected_garment_ids. It is null when the batch is not an object or the property is
        // absent or not an array. For example, ["a","a",""] gives {"a"}, so Selected is 1.
        var selected = batch.ValueKind == JsonValueKind.Object &&
                       batch.TryGetProperty("selected_garment_ids", out var raw) &&
                       raw.ValueKind == JsonValueKind.Array
            ? raw.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!).Where(x => x.Length > 0)
                .ToHashSet(StringComparer.Ordinal)
            : null;
        // With a selection, only items whose id is in it remain, so an empty array keeps none.
        // Without one, skipped items are dropped unless a stop skipped them. For duplicate ids,
        // the first item is kept.
        items = items.Where(item => selected is not null
            ? selected.Contains(GroupStyleSelection.Id(item))
            : StylingBatchReview.Text(item, "state") != "SKIPPED" ||
              StylingBatchReview.Text(item, "reason") is "STOPPED" or "USER_STOPPED")
            .DistinctBy(GroupStyleSelection.Id, StringComparer.Ordinal).ToArray();
        return new StylingBatchWorkbench(
            items,
            selected?.Count ?? items.Length,
            Count("SUCCEEDED"),
            Count("HELD"),
            items.Count(IsActive),
            Count("FAILED"),
            Count("UNKNOWN"),
            StylingBatchReview.Text(batch, "phase"),
            StylingBatchReview.SampleIds(batch));

        int Count(string state) => items.Count(item => ItemState(item) == state);
    }

    /// <summary>
    /// A PLAN_UNKNOWN stage overrides the stored state, so such an item counts as UNKNOWN, never as
    /// active, and Filter("UNKNOWN") finds it.
    /// </summary>
    static string ItemState(JsonElement item) =>
        StylingBatchReview.Text(item, "stage") == "PLAN_UNKNOWN"
            ? "UNKNOWN"
            : StylingBatchReview.Text(item, "state");

    static bool IsActive(JsonElement item) => ItemState(item) is
        "READY" or "SUBMITTING" or "PROCESSING" or "GENERATING" or "RUNNING" or "PENDING" or "QUEUED";

    bool KnownOpenPhase => Phase is "SAMPLING" or "REVIEW" or "RELEASED" or "COMPLETED";
    /// <summary>
    /// Stopping and retrying need a recognised phase; polling does not.
    /// </summary>
    public bool CanStop => KnownOpenPhase && (Held > 0 || Active > 0 || Unknown > 0);
    public bool CanRetry => KnownOpenPhase && Failed > 0;
    public bool ShouldPoll => Active > 0 || Unknown > 0;

    public int MissingSamples(IReadOnlySet<string> displayed) =>
        SampleIds.Count(id => !displayed.Contains(id));

    public JsonElement[] Filter(string state) => state switch
    {
        "ALL" => Items,
        "ACTIVE" => Items.Where(IsActive).ToArray(),
        _ => Items.Where(item => ItemState(item) == state).ToArray()
    };
}
