using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Batch;

/// <summary>
/// Reads a batch folder into work units, and copies a batch's frozen job template for one unit.
/// A flat folder gives one unit per image file; otherwise each subfolder is one unit (one outfit),
/// holding the images directly inside it.
/// </summary>
public static class PhotoBatchDirectory
{
    public static IReadOnlyList<PhotoBatchUnit> Scan(string directory, bool flat)
    {
        if (flat)
            return Images(directory)
                .Select(path => new PhotoBatchUnit(Path.GetFileNameWithoutExtension(path), new[] { path }))
                .ToArray();
        return Directory.EnumerateDirectories(directory)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(folder => new PhotoBatchUnit(Path.GetFileName(folder), Images(folder)))
            .Where(unit => unit.Paths.Count > 0)
            .ToArray();
    }

    /// <summary>A fresh job from the frozen template (its JSON): own id, creation time and title.</summary>
    public static JobRecord CloneTemplate(string templateJson, string title)
    {
        var record = JsonSerializer.Deserialize<JobRecord>(templateJson)
                     ?? throw new InvalidOperationException("批量模板无法读取。");
        record.Id = Guid.NewGuid().ToString("N");
        record.CreatedAt = DateTimeOffset.Now;
        record.Title = title;
        record.Status = JobStatus.Queued;
        return record;
    }

    private static string[] Images(string folder) => Directory.EnumerateFiles(folder)
        .Where(SupplierImportPolicy.IsImage)
        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
        .ToArray();
}
