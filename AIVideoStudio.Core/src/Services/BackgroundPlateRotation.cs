namespace AIVideoStudio.Core.Services;

/// <summary>
/// Normalizes the set of before-action references. A set contains every uniquely approved upper-back
/// photo, folded to frontmost, without the author having to file one blank record per wash color.
/// </summary>
public static class BackgroundPlateRotation
{
    /// <summary>Unique non-blank paths in first-seen order, accepting either a list or legacy single value.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? paths, string? fallback = null)
    {
        // Comparison ignores case, so two paths differing only in letter case keep the first
        // spelling seen.
        var result = new List<string>();
        // The fallback is appended last, so it is kept only when not already in the list; null or
        // blank entries are skipped.
        foreach (var path in (paths ?? Array.Empty<string>()).Append(fallback))
        {
            if (!string.IsNullOrWhiteSpace(path) && !result.Contains(path, StringComparer.OrdinalIgnoreCase)) { result.Add(path); }
        }
        return result;
    }

    /// <summary>Selects an exact file from a non-empty set by deterministic modulo order.</summary>
    public static string? ForShot(IReadOnlyList<string> paths, int shotIndex)
    {
        if (paths.Count == 0) { return null; }
        // The remainder is corrected for negative indexes, so shot -1 of three plates selects the
        // last plate.
        var index = shotIndex % paths.Count;
        if (index < 0) { index += paths.Count; }
        return paths[index];
    }

    /// <summary>Human text for run output without creating a new video specification type.</summary>
    public static string Label(int count) => count switch
    {
        <= 0 => "disabled",
        1 => "1 background",
        _ => $"{count} 张背景（轮换）"
    };
}
