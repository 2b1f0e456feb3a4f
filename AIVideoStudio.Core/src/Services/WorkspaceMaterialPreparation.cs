namespace AIVideoStudio.Core.Services;

/// <summary>
/// Concurrent loading still publishes order-stable paths. Progress counts completed
/// work rather than start order, and the first failure cancels the remaining loads.
/// </summary>
public static class WorkspaceMaterialPreparation
{
    public static async Task<string[]> LoadOrderedAsync<T>(IReadOnlyList<T> items,
        Func<T, CancellationToken, Task<string>> load,
        Action<int, int>? progress = null,
        CancellationToken ct = default)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // At most three loads run at once; the rest wait on the gate.
        using var gate = new SemaphoreSlim(3);
        var completed = 0;
        // Task.WhenAll returns results in the order of items, not completion order, so paths stay
        // aligned with their inputs even though loads finish out of order.
        return await Task.WhenAll(items.Select(async item =>
        {
            await gate.WaitAsync(cancellation.Token);
            try
            {
                var path = await load(item, cancellation.Token);
                // A load that finished after another one failed is dropped here rather than
                // reported as progress.
                cancellation.Token.ThrowIfCancellationRequested();
                progress?.Invoke(Interlocked.Increment(ref completed), items.Count);
                return path;
            }
            catch
            {
                // Cancelling the linked source stops queued waits and in-flight loads; the
                // caller's token is left untouched.
                cancellation.Cancel();
                throw;
            }
            finally { gate.Release(); }
        }));
    }
}
