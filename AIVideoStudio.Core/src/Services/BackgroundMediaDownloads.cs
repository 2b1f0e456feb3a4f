using System.Collections.Concurrent;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Runs background media downloads with bounded concurrency and at most one
/// running download per key.
/// </summary>
public sealed class BackgroundMediaDownloads
{
    private readonly SemaphoreSlim _slots;
    private readonly ConcurrentDictionary<string, Lazy<Task>> _pending;

    /// <param name="concurrency">Maximum simultaneous downloads.</param>
    public BackgroundMediaDownloads(int concurrency = 2)
    {
        _slots = new SemaphoreSlim(concurrency, concurrency);
        _pending = new ConcurrentDictionary<string, Lazy<Task>>();
    }

    /// <summary>
    /// Schedules <paramref name="download"/> under a concurrency slot and
    /// returns its task. A repeated request for the same key while that download
    /// is still running joins it instead of creating a second writer.
    /// </summary>
    public Task Enqueue(string key, Func<CancellationToken, Task> download,
        CancellationToken ct = default)
    {
        // Lazy makes sure that when two callers race in GetOrAdd, only one download task is ever
        // started.
        var entry = _pending.GetOrAdd(key, _ => new Lazy<Task>(() => Task.Run(async () =>
        {
            // The first caller's token governs the shared download; tokens from later callers who
            // join it are ignored.
            await _slots.WaitAsync(ct).ConfigureAwait(false);
            try { await download(ct).ConfigureAwait(false); }
            finally { _slots.Release(); }
        })));
        var task = entry.Value;
        // Removes the entry only when it is still this one, so a newer download under the same key
        // is not evicted.
        _ = task.ContinueWith(_ => _pending.TryRemove(new KeyValuePair<string, Lazy<Task>>(key, entry)),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }
}
