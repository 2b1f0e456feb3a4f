/*
 * Splits detail-production items round-robin into at most six groups and runs one batch
 * coordinator per group concurrently. The service, scope, render and facts callbacks are shared by
 * all groups at once. Each group's results are written back to the items' original positions, and
 * progress is renumbered to global 1-based indexes.
 */
using System.Collections.Concurrent;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionParallelWorkflow
{
    public static async Task<IReadOnlyList<DetailProductionAutomaticWorkResult>> RunAsync(int concurrency,
        DetailProductionAnalysisService service, IReadOnlyList<DetailProductionAutomaticWorkItem> items,
        Func<string> currentScope, Func<DetailProductionAutomaticWorkItem, DetailProductionFacts, CancellationToken, Task> render,
        CancellationToken token, Action<DetailProductionBatchProgress>? progress = null, bool analyzeOnly = false,
        Func<DetailProductionAutomaticWorkItem, DetailProductionFacts, CancellationToken, Task>? factsReady = null)
    {
        // For example, 10 becomes 6 and 0 becomes 1.
        concurrency = Math.Clamp(concurrency, 1, 6);
        if (concurrency == 1 || items.Count <= 1)
            return await new DetailProductionAutomaticBatchCoordinator().RunAsync(service, items, currentScope, render,
                token, progress, analyzeOnly, factsReady);
        // With 5 items and concurrency 2, group 0 gets items 0, 2, 4 and group 1 gets 1, 3.
        var groups = Enumerable.Range(0, Math.Min(concurrency, items.Count)).Select(_ => new List<(int Index, DetailProductionAutomaticWorkItem Item)>()).ToArray();
        for (var i = 0; i < items.Count; i++) groups[i % groups.Length].Add((i, items[i]));
        var results = new DetailProductionAutomaticWorkResult[items.Count];
        await Task.WhenAll(groups.Select(async group =>
        {
            // The group reports a 1-based local index: group 1's second item (p.Index 2) maps to
            // group[1].Index 3, reported as 4 of 5.
            var r = await new DetailProductionAutomaticBatchCoordinator().RunAsync(service, group.Select(x => x.Item).ToArray(),
                currentScope, render, token, progress is null ? null : p => progress(p with { Index = group[p.Index - 1].Index + 1, Total = items.Count }),
                analyzeOnly, factsReady);
            // Writing by original index keeps output order equal to input order.
            for (var i = 0; i < r.Count; i++) results[group[i].Index] = r[i];
        }));
        return results.Select(r => r).ToArray();
    }
}
