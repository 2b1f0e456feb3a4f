namespace AIVideoStudio.Core.Providers;

/// <summary>
/// Capability: a provider can re-attach to a task it started earlier and
/// download its result, without spending anything. Not every model supports
/// this — for those the task must never be cancelled, or the result is lost.
/// </summary>
public interface IResumableProvider
{
    /// <summary>
    /// Querying and downloading must not be charged again. For providers without this capability,
    /// the task must never be cancelled or its result is lost.
    /// </summary>
    Task<ResumeOutcome> QueryTaskAsync(
        string remoteTaskId,
        CancellationToken cancellationToken);

    Task DownloadAsync(
        string url,
        string targetPath,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}
