namespace AIVideoStudio.Core.Services;

/// <summary>
/// Finds the scene cuts of a reference video inside the window around the put-on beat, as
/// candidates for the outfit-change cut.
/// </summary>
public static class ReferenceCutDetector
{
    /// <summary>
    /// Scene cuts between <paramref name="from"/> and <paramref name="to"/> seconds, nearest to the
    /// beat first. The frame source's scene detection decides what a cut is; a source without it
    /// yields no candidates. The working directory is created for the detection's frames.
    /// </summary>
    public static async Task<IReadOnlyList<double>> FindAllAsync(IVideoFrameSource frames, string videoPath,
        double from, double to, double beat, string directory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var duration = frames.GetDurationSeconds(videoPath);
        if (duration <= 0 || to <= from) return [];
        var cuts = await frames.GetSceneChangeTimesAsync(videoPath, duration, cancellationToken).ConfigureAwait(false);
        return cuts
            .Where(time => double.IsFinite(time) && time >= from && time <= to)
            .Distinct()
            .OrderBy(time => Math.Abs(time - beat))
            .ThenBy(time => time)
            .ToArray();
    }
}
