namespace AIVideoStudio.Core.Services;

/// <summary>
/// Retry budget and backoff shape for asset uploads: 6 attempts, a
/// 2/4/8/15/30 s backoff table, and a server <c>Retry-After</c> capped at 45 s,
/// with optional jitter.
/// </summary>
public static class AssetUploadRetryPolicy
{
    public const int MaxAttempts = 6;

    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
    ];

    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Delay before retry number <paramref name="attempt"/> (1 = first retry).
    /// An attempt beyond the table reuses its 30-second ceiling. A server
    /// <c>Retry-After</c> overrides the table and is likewise capped at
    /// <see cref="MaxRetryAfter"/> so a hostile header cannot stall the loop.
    /// <paramref name="jitter"/> is a fraction already chosen by the caller
    /// (clamped to <c>-0.5</c>..<c>0.5</c>): injecting it keeps this method
    /// deterministic under test; see <see cref="JitterFraction"/>.
    /// </summary>
    public static TimeSpan DelayFor(int attempt, TimeSpan? retryAfter = null, double jitter = 0)
    {
        // For example, attempt 1 waits 2 s and attempt 9 waits 30 s; attempt 0 or a negative
        // attempt is treated as 1.
        var index = Math.Clamp(attempt - 1, 0, Backoff.Length - 1);
        // A zero or negative Retry-After is ignored and the table is used.
        var baseDelay = retryAfter is { } after && after > TimeSpan.Zero
            ? (after > MaxRetryAfter ? MaxRetryAfter : after)
            : Backoff[index];
        if (jitter == 0) return baseDelay;
        var factor = 1.0 + Math.Clamp(jitter, -0.5, 0.5);
        // The jittered delay is kept between 0.5 s and 45 s, so a 30 s base with +0.5 gives 45 s,
        // not 45 s plus extra.
        return TimeSpan.FromSeconds(
            Math.Clamp(baseDelay.TotalSeconds * factor, 0.5, MaxRetryAfter.TotalSeconds));
    }

    /// <summary>
    /// Production jitter: a fraction in [-0.1, 0.1] (±10 % of the computed
    /// delay), from the shared thread-safe generator.
    /// </summary>
    public static double JitterFraction() => (Random.Shared.NextDouble() - 0.5) * 0.2;
}
