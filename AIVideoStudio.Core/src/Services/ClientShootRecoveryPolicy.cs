/*
 * Decides which client-shoot image jobs still lack downloaded results and whether to resume or
 * watch them. StartupCandidate narrows NeedsOriginalResult and ShouldWatch narrows
 * StartupCandidate, so each implies the one before.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ClientShootRecoveryPolicy
{
    /// <summary>
    /// Holds when fewer output files exist than shots, e.g. 3 shots with 2 files on disk.
    /// </summary>
    public static bool NeedsOriginalResult(JobRecord record) =>
        record.ClientShoot is { Shots.Count: > 0 } spec && record.ClientBoard is null
        && record.TaskKind == JobTaskKind.Image
        && record.Status is JobStatus.ImageSucceededDownloadFailed or JobStatus.GenerationRunning
        && record.ImageOutputPaths.Count(File.Exists) < spec.Shots.Count;

    /// <summary>
    /// A null StatusDetail passes both prefix exclusions.
    /// </summary>
    public static bool StartupCandidate(JobRecord record, DateTimeOffset now, TimeSpan window) =>
        NeedsOriginalResult(record) && record.AllowsAutomaticResume && now - record.CreatedAt <= window
        && record.StatusDetail?.StartsWith("结果待确认（无法续查）", StringComparison.Ordinal) != true
        && record.StatusDetail?.StartsWith("结果待确认（查询被拒绝）", StringComparison.Ordinal) != true;

    /// <summary>
    /// Needs one of two StatusDetail prefixes, so a null detail never qualifies.
    /// </summary>
    public static bool ShouldWatch(JobRecord record, DateTimeOffset now, TimeSpan window) =>
        StartupCandidate(record, now, window) && (
            record.StatusDetail?.StartsWith("上游生成中", StringComparison.Ordinal) == true ||
            record.StatusDetail?.StartsWith("结果待确认（查询失败）", StringComparison.Ordinal) == true);
}
