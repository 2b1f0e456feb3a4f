/*
 * Reads job records from a jobs.json file and decides whether a local record and a cloud job
 * describe the same job.
 */
namespace AIVideoStudio.Core.Services;

using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

public static class HistoryLocalSource
{
    public const string EnvironmentVariable = "AIVIDEO_HISTORY_SOURCE_ROOT";

    /// <summary>
    /// Matches on id ignoring case, on both or neither being image jobs, and on creation times at
    /// most 2 seconds apart.
    /// </summary>
    public static bool MatchesVerifiedCloud(JobRecord local, CloudManagedJob cloud) =>
        local.Id.Equals(cloud.JobId, StringComparison.OrdinalIgnoreCase) &&
        local.TaskKind == JobTaskKind.Image == cloud.TaskKind.Equals("image", StringComparison.OrdinalIgnoreCase) &&
        Math.Abs(local.CreatedAt.ToUnixTimeSeconds() - cloud.CreatedAt) <= 2;

    public static IReadOnlyList<JobRecord> Read(string root)
    {
        string path = Path.Combine(Path.GetFullPath(root), "jobs.json");
        if (!File.Exists(path)) return Array.Empty<JobRecord>();
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        // A missing file or a JSON null both give an empty list, and enums may be names or
        // numbers.
        return JsonSerializer.Deserialize<List<JobRecord>>(File.ReadAllText(path), options) ?? new();
    }
}
