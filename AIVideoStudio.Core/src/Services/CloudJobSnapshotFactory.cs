using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class CloudJobSnapshotFactory
{
    /// <summary>
    /// Local paths never leave the machine: only material roles and their cloud links are sent;
    /// a link relative to the cloud is made absolute against baseUrl.
    /// </summary>
    public static CloudJobSnapshot FromRecord(JobRecord record, string statusLabel, string baseUrl) => new(
        record.Id,
        record.CloudSnapshotRevision,
        record.TaskKind == JobTaskKind.Image ? "image" : "video",
        record.Title,
        record.Status.ToString().ToLowerInvariant(),
        statusLabel,
        record.BilledCent ?? 0,
        record.CreatedAt.ToUnixTimeSeconds(),
        record.CompletedAt?.ToUnixTimeSeconds(),
        record.ErrorMessage ?? "",
        record.RemoteTaskId,
        new SortedDictionary<int, string>(record.ImageShotTaskIds.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value)),
        record.CloudArchiveMaterialAssets
            .Where(item => !string.IsNullOrWhiteSpace(item.Url))
            .Select(item => new CloudMaterialAsset(item.Role,
                Uri.TryCreate(item.Url, UriKind.Absolute, out _) ? item.Url : (baseUrl ?? "").TrimEnd('/') + "/" + item.Url!.TrimStart('/')))
            .ToArray());
}
