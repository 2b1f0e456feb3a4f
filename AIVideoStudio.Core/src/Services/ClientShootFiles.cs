using System.IO;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Map a shot image filename to its shot number, and inventory a task's output folder.
/// Both the index-suffixed pattern ("shot_N_...") and the serial pattern ("...-shotN") are parsed.
/// </summary>
public static class ClientShootFiles
{
    public static int? IndexOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string stem = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(stem)) return null;

        // For "shot_3_final" the digits stop at the first underscore, giving 3. A bare "shot_3"
        // reads the whole rest. Zero or a non-number gives null.
        if (stem.StartsWith("shot_", StringComparison.OrdinalIgnoreCase))
        {
            ReadOnlySpan<char> rest = stem.AsSpan("shot_".Length);
            int separator = rest.IndexOf('_');
            ReadOnlySpan<char> digits = separator >= 0 ? rest[..separator] : rest;
            return int.TryParse(digits, out int indexed) && indexed > 0 ? indexed : null;
        }

        // For "job42-shot7" the match is the last "-shot", so 7 is read even if the job id itself
        // contains "-shot". Any trailing text after the digits makes the parse fail.
        int serialAt = stem.LastIndexOf("-shot", StringComparison.OrdinalIgnoreCase);
        return serialAt >= 0
            && int.TryParse(stem.AsSpan(serialAt + "-shot".Length), out int shotNumber)
            && shotNumber > 0
            ? shotNumber
            : null;
    }

    public static IReadOnlyDictionary<int, string> ScanShots(string? directory, string? jobId)
    {
        var map = new SortedDictionary<int, string>();
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(jobId) ||
            !Directory.Exists(directory)) return map;
        try
        {
            string finalSuffix = MediaOutputDirectories.TaskCode(jobId);
            // Both name patterns are scanned. A file matching both is visited twice, which is
            // harmless because map assignment overwrites with the same path.
            foreach (string file in Directory.EnumerateFiles(directory, jobId + "-shot*.*")
                                             .Concat(Directory.EnumerateFiles(directory, "shot*.*")))
            {
                int? shotNo = IndexOf(file);
                if (shotNo.HasValue && File.Exists(file))
                {
                    string stem = Path.GetFileNameWithoutExtension(file);
                    // Index-suffixed files count only when they end in the task code, so
                    // intermediate "shot_N_..." files do not shadow the final image.
                    if (stem.StartsWith("shot_", StringComparison.OrdinalIgnoreCase) &&
                        !stem.EndsWith("_" + finalSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                    // When several files map to one shot number, the one enumerated last wins.
                    map[shotNo.Value] = file;
                }
            }
        }
        catch (Exception)
        {
            // A torn folder is not an inventory; callers treat the empty result as "nothing shot yet".
        }
        return map;
    }
}
