/*
 * Immutable record holding an output path, video and audio durations, and two flags.
 */
namespace AIVideoStudio.Core.Services.Mp4;

public sealed record AudioMuxResult(
    string OutputPath,
    double VideoSeconds,
    double AudioSeconds,
    bool AudioTruncated,
    bool MutedOriginalAudio);
