using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Progress of one group-style batch snapshot (cloud batch or local client batch), read from its
/// per-item states: Active counts every item not yet SUCCEEDED, FAILED or SKIPPED.
/// </summary>
public sealed record GroupStyleBatchProgress(int Active, int Failed, int Ready)
{
    /// <summary>Queued items that have not started can be started again by the user.</summary>
    public bool CanContinue => Ready > 0;

    public string ButtonText => CanContinue ? "继续生成" : Active > 0 ? "生成中…" : "已结束";

    public string Notice => Active > 0
        ? "已接受的任务继续生成，可查看记录和结果。"
        : Failed > 0
            ? "查看记录后可选择失败项，确认费用再重试。"
            : "每个颜色独立生成并归档，可在任务历史查看。";

    public static GroupStyleBatchProgress From(JsonElement batch)
    {
        var states = Items(batch).Select(item => Text(item, "state").ToUpperInvariant()).ToArray();
        return new GroupStyleBatchProgress(
            states.Count(state => state is not ("SUCCEEDED" or "FAILED" or "SKIPPED")),
            states.Count(state => state == "FAILED"),
            states.Count(state => state == "READY"));
    }

    /// <summary>The batches whose source style is styleId, in their given order.</summary>
    public static JsonElement[] ForStyle(IEnumerable<JsonElement> batches, string styleId) =>
        batches.Where(batch => Text(batch, "source_style_id") == styleId || Text(batch, "source_board") == styleId
                               || Text(batch, "styleId") == styleId)
            .ToArray();

    private static IEnumerable<JsonElement> Items(JsonElement batch)
    {
        if (batch.ValueKind != JsonValueKind.Object) return [];
        foreach (var name in new[] { "items", "selections" })
            if (batch.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array)
                return items.EnumerateArray();
        return [];
    }

    private static string Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? "" : "";
}
