/*
 * Installs the macOS media implementations into the static hooks of the shared core services for
 * transcoding, timestamp repair, WebM conversion and WebM probing. One MacMediaPreparation with
 * the default timeout serves both WebM hooks.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac.Platform;

/// <summary>向共享核心服务安装 macOS 平台的媒体实现。</summary>
public static class MacMediaRuntime
{
    public static void Initialize()
    {
        VideoCompressor.Transcoder = new MacVideoTranscoder();
        VideoTimestampRepair.PlatformFixer = new MacTimestampFixer();
        var media = new MacMediaPreparation();
        ReferenceVideoPreparation.WebmConverter = media.ConvertWebmAsync;
        // Name and size come from the file on disk, and duration comes from the video stream or
        // else the container. Files without video or without a positive finite duration are
        // rejected.
        MediaProbe.WebmProbeAsync = async (path, ct) =>
        {
            var file = new FileInfo(path);
            var probe = await media.ProbeAsync(path, ct).ConfigureAwait(false);
            var video = probe.Video ?? throw new InvalidDataException("WebM 文件不包含视频轨道。");
            double duration = video.DurationSeconds > 0 ? video.DurationSeconds : probe.DurationSeconds;
            if (!double.IsFinite(duration) || duration <= 0) throw new InvalidDataException("无法读取 WebM 视频时长。");
            return new MediaInfo(file.Name, file.Length, duration, video.Width, video.Height, "WEBM", video.Codec);
        };
    }
}
