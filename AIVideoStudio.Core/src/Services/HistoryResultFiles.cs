/*
 * Lists the existing local files a job record produced, chosen by task kind, and checks whether a
 * cloud asset's task id points to a result present on disk.
 */
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;

/// <summary>Declares which local files may represent a history job.</summary>
public static class HistoryResultFiles
{
    public static IReadOnlyList<string> LocalOutputs(JobRecord? record)
    {
        if (record is null) return Array.Empty<string>();
        // Other kinds fall back to the output video alone; a null path becomes an empty string,
        // which the existence filter drops.
        var candidates = record.TaskKind switch
        {
            JobTaskKind.LiveVideo => record.LiveVideoOutputs.Concat(string.IsNullOrWhiteSpace(record.LiveVideoOutputPath) ? Array.Empty<string>() : new[] { record.LiveVideoOutputPath! }).ToList(),
            JobTaskKind.Image => record.ImageOutputPaths,
            JobTaskKind.Ootd => record.ImageOutputPaths.Concat(record.OotdVideoPaths).Concat(string.IsNullOrWhiteSpace(record.OutputVideoPath) ? Array.Empty<string>() : new[] { record.OutputVideoPath! }).ToList(),
            _ => new List<string> { record.OutputVideoPath ?? "" }
        };
        // Only files on disk survive, duplicates removed ignoring case; the look card is appended
        // last if present and not already listed.
        var files = candidates.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!string.IsNullOrWhiteSpace(record.LookCardPath) && File.Exists(record.LookCardPath) &&
            !files.Contains(record.LookCardPath, StringComparer.OrdinalIgnoreCase)) files.Add(record.LookCardPath);
        return files;
    }

    public static bool MatchesLocal(JobRecord? record, CloudJobAsset asset)
    {
        if (record is null || string.IsNullOrWhiteSpace(asset.TaskId)) return false;
        // Non-image jobs match on the remote task id plus an existing output video.
        if (record.TaskKind != JobTaskKind.Image)
            return record.RemoteTaskId == asset.TaskId && File.Exists(record.OutputVideoPath);
        var shot = record.ImageShotTaskIds.FirstOrDefault(p => p.Value == asset.TaskId);
        // An unmatched id gives a default pair with key 0, so it never matches.
        return shot.Key > 0 && ImageShotFiles.FindExisting(record.WorkDirectory, record.ImageOutputPaths, shot.Key, record.ImageOutputDirectory) is not null;
    }
}
