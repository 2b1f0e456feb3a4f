/*
 * Describes one image or video for analysis, and its two factory methods set the kind so callers
 * pass only path, name and duration.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record AnalysisMedia(
    AnalysisMediaKind Kind,
    string Path,
    string Name,
    double DurationSeconds = 0)
{
    public static AnalysisMedia Image(string path, string name) => new(AnalysisMediaKind.Image, path, name);
    /// <summary>
    /// Duration defaults to 0 when the caller gives none.
    /// </summary>
    public static AnalysisMedia Video(string path, string name, double durationSeconds = 0) => new(AnalysisMediaKind.Video, path, name, durationSeconds);
}
