using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Upload endpoint and token used to transmit media assets.
/// </summary>
public sealed record AssetUploadConfig(string UploadUrl, string UploadToken);

/// <summary>
/// Process-local single-flight cache for the asset-upload configuration.
/// </summary>
public sealed class AssetUploadConfigCache
{
    /// <summary>
    /// Default cache lifetime. A zero value disables time expiry and relies on
    /// explicit invalidation.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(15);

    private readonly TimeSpan _lifetime;
    private readonly object _gate = new();
    private string _key;
    private Task<AssetUploadConfig> _request;
    private DateTimeOffset _fetchedAt;

    public AssetUploadConfigCache(TimeSpan? lifetime = null)
    {
        _lifetime = lifetime ?? DefaultLifetime;
    }

    /// <summary>
    /// Returns only a completed configuration; it never waits.
    /// </summary>
    public AssetUploadConfig GetCached(string key, bool allowExpired = false)
    {
        lock (_gate)
        {
            // Anything pending, failed, expired or under another key reads as null; allowExpired
            // lets a stale but completed value through.
            return _key == key && _request?.IsCompletedSuccessfully == true &&
                (allowExpired || !Expired())
                ? _request.Result
                : null;
        }
    }

    /// <summary>
    /// Joins the in-flight request or starts one. A cancelled waiter does not
    /// cancel the shared request; a faulted or cancelled task, or one that
    /// yielded no token, is retried.
    /// </summary>
    public Task<AssetUploadConfig> GetAsync(
        string key,
        Func<Task<AssetUploadConfig>> fetch,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task<AssetUploadConfig> task;
        lock (_gate)
        {
            // A result with no token is refetched at once, so it is never kept as a success.
            if (_key != key || _request is null || _request.IsFaulted || _request.IsCanceled ||
                (_request.IsCompletedSuccessfully && (_request.Result is null || string.IsNullOrWhiteSpace(_request.Result.UploadToken))) || Expired())
            {
                _key = key;
                // The time is stamped at the start of the fetch, so a slow fetch eats into the
                // lifetime.
                _fetchedAt = DateTimeOffset.UtcNow;
                // Task.Run detaches the fetch from this waiter's token, so cancelling one caller
                // does not cancel the fetch the others share.
                _request = Task.Run(fetch);
            }
            task = _request;
        }
        // WaitAsync cancels only this caller's wait.
        return task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Drops the cached configuration. A key other than the current one leaves
    /// the cache untouched.
    /// </summary>
    public void Invalidate(string key)
    {
        lock (_gate)
        {
            if (_key != key)
                return;
            _request = null;
            // Resetting the timestamp keeps Expired false until the next fetch sets it.
            _fetchedAt = default;
        }
    }

    /// <summary>
    /// A zero or negative lifetime never expires.
    /// </summary>
    private bool Expired() =>
        _lifetime > TimeSpan.Zero && _fetchedAt != default &&
        DateTimeOffset.UtcNow - _fetchedAt >= _lifetime;
}
