using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>One file of a cloud-managed job: a result (image / video) or an archived input.</summary>
public sealed record CloudJobAsset(
    string Id,
    string Kind,
    string Role,
    string FileName,
    long Bytes,
    string Url,
    string TaskId = "",
    string Status = "",
    string Error = "",
    long UpdatedAt = 0);

/// <summary>A job as the cloud keeps it (management views): header, results and input references.</summary>
public sealed record CloudManagedJob(
    long Id,
    int AccountId,
    string JobId,
    string TaskKind,
    string Title,
    string Status,
    int BilledCent,
    long CreatedAt,
    long? CompletedAt,
    string Error,
    IReadOnlyList<CloudJobAsset> Assets,
    IReadOnlyList<CloudMaterialAsset> MaterialRefs);

/// <summary>
/// What the client reports about one local job. Revision grows with every change so the cloud
/// keeps only the newest report.
/// </summary>
public sealed record CloudJobSnapshot(
    string JobId,
    long Revision,
    string TaskKind,
    string Title,
    string Status,
    string StatusLabel,
    int BilledCent,
    long CreatedAt,
    long? CompletedAt,
    string Error,
    string? RemoteTaskId,
    IReadOnlyDictionary<int, string> ImageTaskIds,
    IReadOnlyList<CloudMaterialAsset> Materials);

/// <summary>把本机任务的快照报给云端（任务记录），供管理页与换机后查看。</summary>
public sealed class CloudJobClient(HttpClient http, Action<string>? log = null)
{
    /// <summary>
    /// True when the cloud accepted the snapshot (or already holds a newer revision); false on
    /// any failure, which is logged — the caller decides whether that stops the job.
    /// </summary>
    public async Task<bool> ReportAsync(string baseUrl, string? token, CloudJobSnapshot snapshot, CancellationToken cancellationToken)
    {
        try
        {
            var cloud = new CloudRequest(http, () => (baseUrl, token), log) { ConnectRetryCount = 1 };
            var json = await cloud.SendAsync(HttpMethod.Put, "/jobs/" + CloudRequest.Escape(snapshot.JobId), snapshot, cancellationToken)
                .ConfigureAwait(false);
            return CloudRequest.Bool(json, "accepted", true);
        }
        catch (VideoStudioException ex)
        {
            log?.Invoke($"任务 {snapshot.JobId} 快照上报失败：{ex.Message}");
            return false;
        }
    }
}
