using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Extracts multiple frames from a video at given timestamps.
/// </summary>
public interface IVideoFrameSource
{
    double GetDurationSeconds(string videoPath);

    Task<IReadOnlyList<string>> ExtractAsync(
        string videoPath,
        string outputDirectory,
        IReadOnlyList<double> seconds,
        CancellationToken cancellationToken);

    /// <summary>Timestamps of detected scene cuts, ascending.</summary>
    /// <remarks>
    /// Default returns empty, so callers must tolerate a frame source
    /// that has no scene-change detection.
    /// </remarks>
    Task<IReadOnlyList<double>> GetSceneChangeTimesAsync(string videoPath, double seconds, CancellationToken token)
    {
        return Task.FromResult<IReadOnlyList<double>>(Array.Empty<double>());
    }

    /// <summary>Pixel size of the source video. Default returns (1280, 1280).</summary>
    (int Width, int Height) GetFrameSize(string videoPath)
    {
        // This fixed size is returned without reading the file.
        return (1280, 1280);
    }

    /// <summary>
    /// Extracts one frame every <paramref name="stepSeconds"/> across the whole
    /// video, built on <see cref="ExtractAsync"/>.
    /// Zero/negative step or zero duration yields an empty list. Timestamps
    /// within 0.05 seconds of the end are not extracted.
    /// </summary>
    public async Task<IReadOnlyList<string>> ExtractUniformAsync(
        string videoPath,
        string outputDirectory,
        double stepSeconds,
        CancellationToken cancellationToken)
    {
        var durationSeconds = GetDurationSeconds(videoPath);
        // A zero or negative step would never advance t, so the loop would not end.
        if (durationSeconds <= 0 || stepSeconds <= 0)
        {
            return Array.Empty<string>();
        }

        var timestamps = new List<double>();
        // The 0.05-second margin keeps timestamps off the very end of the video. With duration 10
        // and step 2 this yields 0, 2, 4, 6, 8. A video of 0.05 seconds or less yields no
        // timestamps, but ExtractAsync is still called with an empty list.
        for (var t = 0d; t < durationSeconds - 0.05; t += stepSeconds)
        {
            // Repeated addition drifts, so 0.1 steps give 0.30000000000000004; rounding to
            // milliseconds stores 0.3.
            timestamps.Add(Math.Round(t, 3));
        }

        return await ExtractAsync(videoPath, outputDirectory, timestamps, cancellationToken).ConfigureAwait(false);
    }
}
