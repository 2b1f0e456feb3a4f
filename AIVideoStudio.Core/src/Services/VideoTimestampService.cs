/*
 * Contracts for external tools that remux a video to fix its timestamps, or transcode it at a
 * given bitrate and frame-rate cap.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public interface IVideoTimestampFixer
{
    bool IsAvailable { get; }

    Task<bool> RemuxAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken);
}

public interface IVideoTranscoder
{
    bool IsAvailable { get; }

    Task<TranscodeOutcome> TranscodeAsync(
        string sourcePath,
        string destinationPath,
        int videoKbps,
        int maxFrameRate,
        CancellationToken cancellationToken);
}
