using System;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Caps how many image-generation requests run at once.
/// </summary>
public sealed class ImageGenerationBudget : IDisposable
{
    /// <summary>
    /// One process-wide instance, so every caller shares the same ten slots and the cap holds
    /// across storyboards.
    /// </summary>
    public static ImageGenerationBudget Shared { get; } =
        new ImageGenerationBudget(10);

    private readonly SemaphoreSlim _slots;

    public ImageGenerationBudget(int concurrency)
    {
        // A zero or negative count is raised to one, so acquiring can never block forever on an
        // empty semaphore.
        _slots = new SemaphoreSlim(Math.Max(1, concurrency));
    }

    /// <summary>Waits for a free slot. Dispose the result to give it back.</summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The slot stays taken until this lease is disposed; dropping it without disposing keeps
        // the slot out of use.
        return new Lease(_slots);
    }

    public void Dispose() => _slots.Dispose();

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? _slots;

        public Lease(SemaphoreSlim slots) => _slots = slots;

        // A caller that dispose twice must not hand the slot back twice and let the whole
        // run go a slot over its budget.
        public void Dispose() => Interlocked.Exchange(ref _slots, null)?.Release();
    }
}
