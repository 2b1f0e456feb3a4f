/*
 * Hands availability and each transcode request unchanged to one FfmpegVideoTranscoder held for
 * this object's lifetime, so this class adds no logic of its own.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac.Platform;

/// <summary>The compressor's encoder on this host: the shared ffmpeg transcoder.</summary>
public sealed class MacVideoTranscoder : IVideoTranscoder
{
    private readonly FfmpegVideoTranscoder ffmpeg = new();

    public bool IsAvailable => ffmpeg.IsAvailable;

    public Task<TranscodeOutcome> TranscodeAsync(string sourcePath, string destinationPath, int videoKbps, int maxFrameRate, CancellationToken cancellationToken)
        => ffmpeg.TranscodeAsync(sourcePath, destinationPath, videoKbps, maxFrameRate, cancellationToken);
}
