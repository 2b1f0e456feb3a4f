/*
 * Tracks at most one product-view load at a time. Begin cancels the earlier load and issues a
 * Request, and Store caches a finished snapshot by scope and garment only while that Request is
 * still current.
 */
namespace AIVideoStudio.Core.Services;
/// <summary>Coordinates product-view loads so only the newest selected garment publishes.</summary>
public sealed class GarmentProductViewLoading : IDisposable
{
    private CancellationTokenSource? _cancellation;
    private readonly Dictionary<(string Scope, string Garment), GarmentProductViewSnapshot> _cache = new();
    public GarmentProductViewLoading.Request Current { get; private set; }
    public bool Loading { get; private set; }

    public Request Begin(string scope, string garment, CancellationToken lifetime)
    {
        // Cancelling first stops a slower earlier load from storing. Linking to lifetime also
        // cancels the load when the owner's token ends.
        Cancel(); _cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Loading = true; return Current = new(scope, garment, _cancellation.Token);
    }
    /// <summary>
    /// Request is a record, so only reference equality tells this exact instance apart from a
    /// value-equal copy.
    /// </summary>
    public bool IsCurrent(Request request) => ReferenceEquals(Current, request) && !request.Token.IsCancellationRequested;
    public GarmentProductViewSnapshot Cached(string scope, string garment)
        => _cache.GetValueOrDefault((scope, garment));
    public bool Store(Request request, GarmentProductViewSnapshot snapshot)
    {
        if (!IsCurrent(request)) return false;
        // Caps the cache at 12 entries. A new thirteenth key drops whichever key enumerates first,
        // while overwriting an existing key evicts nothing.
        if (_cache.Count >= 12 && !_cache.ContainsKey((request.Scope, request.Garment))) _cache.Remove(_cache.Keys.First());
        _cache[(request.Scope, request.Garment)] = snapshot;
        Loading = false; return true;
    }
    public void Cancel()
    {
        Current = null; Loading = false; _cancellation?.Cancel(); _cancellation?.Dispose(); _cancellation = null;
    }
    public void Dispose() => Cancel();
    public sealed record Request(string Scope, string Garment, CancellationToken Token);
}
