using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Re-encodes a reference video that fails <see cref="ReferenceVideoCompatibility"/>
/// to H.264 High, AAC-LC, CFR 30 fps, 8-bit 4:2:0 and replaces the file at the
/// given path with the validated result. Results are cached by content hash.
/// </summary>
public static class ReferenceVideoNormalizer
{
    private const long AnalysisBudgetBytes = 12_000_000L;
    private const int MaxVideoKbps = 8000;

    /// <summary>
    /// Overrides the cache directory. The cache key is the cache version plus the
    /// SHA-256 of the source; bump <see cref="CacheVersion"/> only when the encode
    /// recipe below changes. Work on the same key is serialized by a per-key lock.
    /// </summary>
    public static string? CacheDirectoryOverride { get; set; }

    private static string CacheDirectory => string.IsNullOrWhiteSpace(CacheDirectoryOverride)
        ? Path.Combine(AppPaths.RootDirectory, "cache", "video-normalized")
        : CacheDirectoryOverride;
    private const int CacheVersion = 2;
    private const long CacheMaxBytes = 1_500_000_000L;
    private const int CacheMaxFiles = 200;

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CacheLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Source-aware H.264 bitrate target for the normalization re-encode.
    /// The floor grows with resolution (2 Mbps up to 720p, 3 Mbps up to 1080p,
    /// 4 Mbps above), the target follows the source bitrate plus 15 % headroom,
    /// the total size stays around 96 MB, and the result is capped at 8 Mbps.
    /// </summary>
    public static int TargetBitrateKbps(int sourceWidth, int sourceHeight, long sourceBytes, double durationSeconds)
    {
        var shortSide = sourceWidth > 0 && sourceHeight > 0 ? Math.Min(sourceWidth, sourceHeight) : 0;
        int floorKbps = shortSide switch
        {
            > 1080 => 4_000,
            <= 720 => 2_000,
            _ => 3_000,
        };
        // Unknown duration is taken as 15 s so neither division below can be by zero.
        var seconds = durationSeconds > 0 ? durationSeconds : 15d;
        var sourceBitrateKbps = sourceBytes > 0 ? sourceBytes * 8d / seconds / 1000d : 0d;

        // Keep the whole file at about 96 MB.
        var sizeCapKbps = 96_000_000d / seconds / 1000d;
        // Clamp runs last, so the floor wins over the size cap on long videos, and the 8 Mbps cap
        // wins over everything.
        return (int)Math.Round(Math.Clamp(Math.Min(sizeCapKbps, Math.Max(sourceBitrateKbps * 1.15d, floorKbps)), floorKbps, MaxVideoKbps));
    }

    /// <summary>
    /// Re-encodes a reference video to H.264 High 8-bit 4:2:0 (CFR 30 fps,
    /// faststart), audio to AAC-LC 44.1 kHz stereo. The file at
    /// <paramref name="videoPath"/> is replaced with a validated normalized copy.
    /// Returns false when the file is already compatible (nothing to do).
    /// </summary>
    public static async Task<bool> NormalizeInPlaceAsync(string videoPath, Action<string>? log, CancellationToken cancellationToken)
    {
        // Inspection comes first so an already-compatible file is never hashed, locked or
        // rewritten.
        var inspection = ReferenceVideoCompatibility.Inspect(videoPath);
        if (!inspection.NeedsNormalization)
        {
            return false;
        }
        var source = MediaProbe.Probe(videoPath);
        var hasAudio = Mp4Tracks.HasAudio(videoPath);

        var shortSide = source.Width > 0 && source.Height > 0 ? Math.Min(source.Width, source.Height) : 0;
        // Never upscales: a short side below 1080 is kept, and an unknown size targets 1080.
        var targetShort = shortSide > 0 ? Math.Min(1080, shortSide) : 1080;
        // Clears the low bit to round down to even; 1079 becomes 1078.
        targetShort &= ~1; // even dimensions for H.264
        if (targetShort < 2)
        {
            targetShort = 2;
        }
        // The short side is pinned to targetShort and the long side is left to -2, which keeps the
        // aspect ratio and rounds it to an even number.
        var scale = source.Width > 0 && source.Height > 0
            ? source.Width == source.Height
                ? $"scale={targetShort}:{targetShort}:flags=lanczos"
                : source.Width > source.Height
                    ? $"scale=-2:{targetShort}:flags=lanczos"
                    : $"scale={targetShort}:-2:flags=lanczos"
            : "scale=-2:1080:flags=lanczos";

        // Source-aware bitrate: see TargetBitrateKbps above.
        var sourceSize = new FileInfo(videoPath).Length;
        var videoKbps = TargetBitrateKbps(source.Width, source.Height, sourceSize, source.DurationSeconds);

        var executable = string.IsNullOrWhiteSpace(VideoTimestampRepair.FfmpegPathOverride) ? BundledFfmpeg.Locate() ?? "ffmpeg" : VideoTimestampRepair.FfmpegPathOverride!;
        var temp = Path.ChangeExtension(videoPath, ".normalized.mp4");
        var fileHash = FileFingerprint.Sha256(videoPath);
        // The version prefix keeps entries from an older encode recipe from matching; PruneCache
        // also counts only the current prefix.
        var sourceFingerprint = $"{CacheVersion}-{fileHash}";
        var cachePath = Path.Combine(CacheDirectory, sourceFingerprint + ".mp4");
        // Locks are never removed from the dictionary, so there is one semaphore per distinct
        // fingerprint for the life of the process.
        var gate = CacheLocks.GetOrAdd(sourceFingerprint, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Clears any leftover temp file from an earlier interrupted run before ffmpeg or the
            // fast path writes to it.
            TryDelete(temp);
            // A cache hit replaces the file and still returns true, because the caller's file was
            // changed.
            if (TryRestoreFromCache(cachePath, videoPath, source, hasAudio, targetShort, log))
            {
                return true;
            }

            // Audio-only fast path: when only the HE-AAC track is a problem and the
            // video stream can be copied, convert the audio and keep the video frames.
            if (inspection.HasHeAac && inspection.CanCopyVideoStream && hasAudio)
            {
                log?.Invoke("参考视频仅音频封装不兼容：复制视频流，只转 AAC-LC（画面不重编码）…");
                if (await TryNormalizeAudioOnlyAsync(videoPath, temp, executable, source, hasAudio, targetShort, log, cancellationToken).ConfigureAwait(false))
                {
                    TryStoreCache(temp, cachePath, log);
                    ReplaceTarget(temp, videoPath);
                    return true;
                }
                // A failed fast path falls through to the full re-encode below.
                TryDelete(temp);
            }

            log?.Invoke($"参考视频封装需要规范化（{string.Join("、", inspection.Reasons)}）；" +
                        $"正在生成 H.264 High + AAC-LC + CFR 30fps 副本（目标码率 {videoKbps / 1000d:F1} Mbps）…");

            var args = new List<string>
            {
                "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-fflags", "+genpts",
                "-i", videoPath,
                "-map", "0:v:0"
            };
            if (hasAudio)
            {
                // The trailing '?' makes the audio map optional, so ffmpeg does not fail when the
                // probe found audio but no mappable stream exists.
                args.AddRange(new[] { "-map", "0:a:0?" });
            }
            args.AddRange(new[]
            {
                "-vf", scale + ",fps=30", "-fps_mode", "cfr", "-r", "30",
                "-c:v", FfmpegPlatformEncoder.Video, "-profile:v", FfmpegPlatformEncoder.HighProfile,
                "-b:v", $"{videoKbps}k", "-pix_fmt", "yuv420p",
                "-bf", "0", "-g", "30", "-keyint_min", "30"
            });
            if (hasAudio)
            {
                args.AddRange(new[] { "-c:a", FfmpegPlatformEncoder.Audio, "-b:a", "128k", "-ar", "44100", "-ac", "2" });
            }
            args.AddRange(new[]
            {
                "-movflags", "+faststart", "-video_track_timescale", "15360", "-f", "mp4", temp
            });

            var run = await BundledFfmpeg.RunAsync(executable, args, cancellationToken).ConfigureAwait(false);
            if (!run.Started || run.ExitCode != 0 || !File.Exists(temp))
            {
                throw new VideoStudioException($"参考视频封装规范化失败（ffmpeg 退出码 {run.ExitCode}）：{Trim(run.Output)}", "ReferenceVideoNormalizationFailed");
            }

            // Validation throws on a bad output, so a bad encode is never cached or moved over the
            // source.
            var normalized = ValidateNormalized(temp, source, hasAudio, targetShort);
            TryStoreCache(temp, cachePath, log);
            ReplaceTarget(temp, videoPath);
            log?.Invoke($"参考视频已规范化：{source.Width}×{source.Height} → {normalized.Width}×{normalized.Height}，" +
                        $"H.264 High / AAC-LC / CFR 30fps / {normalized.DurationSeconds:F2}s（原文件未修改）。");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (VideoStudioException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new VideoStudioException("参考视频封装规范化失败：" + ex.Message, "ReferenceVideoNormalizationFailed");
        }
        finally
        {
            // Runs after a successful move as well, where the temp file no longer exists and the
            // delete is a no-op.
            TryDelete(temp);
            gate.Release();
        }
    }

    /// <summary>
    /// Audio-only fast path: stream-copies the video and converts the audio to
    /// AAC-LC 44.1 kHz stereo. The output must pass the same validation as a
    /// full re-encode; on any failure the caller falls back to the full path.
    /// </summary>
    private static async Task<bool> TryNormalizeAudioOnlyAsync(string videoPath, string temp, string executable, MediaInfo source, bool hasAudio, int targetShort, Action<string>? log, CancellationToken cancellationToken)
    {
        try
        {
            var args = new List<string>
            {
                "-y", "-hide_banner", "-loglevel", "error", "-nostdin",
                "-i", videoPath,
                "-map", "0:v:0", "-map", "0:a:0?",
                "-c:v", "copy",
                "-c:a", FfmpegPlatformEncoder.Audio, "-b:a", "128k", "-ar", "44100", "-ac", "2",
                "-movflags", "+faststart", "-video_track_timescale", "15360", "-f", "mp4", temp
            };
            var run = await BundledFfmpeg.RunAsync(executable, args, cancellationToken).ConfigureAwait(false);
            if (!run.Started || run.ExitCode != 0 || !File.Exists(temp))
            {
                log?.Invoke($"音频-only 快速路径失败（ffmpeg 退出码 {run.ExitCode}），改为完整重编码。{Trim(run.Output)}");
                return false;
            }
            var normalized = ValidateNormalized(temp, source, hasAudio, targetShort);
            log?.Invoke($"参考视频已规范化（视频流原样复制，仅转音频）：{source.Width}×{source.Height} → {normalized.Width}×{normalized.Height}，AAC-LC / {normalized.DurationSeconds:F2}s（原文件未修改）。");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The Replace turns the logged prefix into the same wording the other fast-path
            // message uses.
            log?.Invoke("音频-只 快速路径未成功，改为完整重编码：".Replace("音频-只", "音频-only") + ex.Message);
            TryDelete(temp);
            return false;
        }
    }

    // A cached file is revalidated on every use: a cache entry that fails
    // validation is dropped and re-encoded, never served.
    private static bool TryRestoreFromCache(string cachePath, string videoPath, MediaInfo source, bool hasAudio, int targetShort, Action<string>? log)
    {
        if (!File.Exists(cachePath))
        {
            return false;
        }
        // Unique temp per restore, so concurrent restores never share a file.
        var restoredTemp = $"{videoPath}.cache-{Guid.NewGuid():N}.mp4";
        try
        {
            File.Copy(cachePath, restoredTemp, true);
            ValidateNormalized(restoredTemp, source, hasAudio, targetShort);
            ReplaceTarget(restoredTemp, videoPath);
            log?.Invoke($"参考视频规范化缓存命中（{Path.GetFileName(cachePath)}）。");
            return true;
        }
        catch (VideoStudioException ex)
        {
            log?.Invoke("规范化缓存内容无效，重新编码：" + ex.Message);
            // Deleting the bad entry means the next call re-encodes instead of failing validation
            // again.
            TryDelete(cachePath);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke("规范化缓存读取失败，重新编码：" + ex.Message);
            TryDelete(cachePath);
            return false;
        }
        finally
        {
            TryDelete(restoredTemp);
        }
    }

    private static MediaInfo ValidateNormalized(string path, MediaInfo source, bool hasAudio, int targetShort)
    {
        var normalized = MediaProbe.Probe(path);
        var shortSide = normalized.Width > 0 && normalized.Height > 0 ? Math.Min(normalized.Width, normalized.Height) : 0;
        if (normalized.VideoCodec is not ("avc1" or "avc3"))
        {
            throw new VideoStudioException("参考视频封装规范化后不是 H.264（检测到 " + (normalized.VideoCodec ?? "未知") + "）。", "ReferenceVideoNormalizationFailed");
        }
        // A 2-pixel margin allows for even rounding by the scaler.
        if (normalized.Width <= 0 || normalized.Height <= 0 || shortSide > targetShort + 2)
        {
            throw new VideoStudioException($"参考视频封装规范化后尺寸不对（{normalized.Width}×{normalized.Height}）。", "ReferenceVideoNormalizationFailed");
        }
        // The check is skipped when either duration is unknown; otherwise a drift beyond 0.75 s is
        // rejected.
        if (source.DurationSeconds > 0 && normalized.DurationSeconds > 0 && Math.Abs(source.DurationSeconds - normalized.DurationSeconds) > 0.75)
        {
            throw new VideoStudioException($"参考视频封装规范化后时长对不上（{source.DurationSeconds:F2}s → {normalized.DurationSeconds:F2}s）。", "ReferenceVideoNormalizationFailed");
        }
        if (hasAudio && !Mp4Tracks.HasAudio(path))
        {
            throw new VideoStudioException("参考视频封装规范化后音轨丢失。", "ReferenceVideoNormalizationFailed");
        }
        if (ReferenceVideoCompatibility.NeedsNormalization(path))
        {
            // The output itself must clear the compatibility gate.
            throw new VideoStudioException("参考视频封装规范化后仍不符合要求，请更换视频。", "ReferenceVideoNormalizationFailed");
        }
        return normalized;
    }

    private static void ReplaceTarget(string temp, string videoPath)
    {
        // File.Move with overwrite can fail on a read-only target, so that attribute is cleared
        // first.
        var attrs = File.GetAttributes(videoPath);
        if ((attrs & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(videoPath, attrs & ~FileAttributes.ReadOnly);
        }
        File.Move(temp, videoPath, true);
    }

    private static void TryStoreCache(string temp, string cachePath, Action<string>? log)
    {
        try
        {
            var directory = Path.GetDirectoryName(cachePath);
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }
            Directory.CreateDirectory(directory);
            // Copy to a unique temp name, then move it over the cache name, so a
            // half-written file is never published under the cache name.
            var tempCache = $"{cachePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.Copy(temp, tempCache, true);
                // The move overwrites any entry another process stored under the same name.
                File.Move(tempCache, cachePath, true);
            }
            finally
            {
                TryDelete(tempCache);
            }
            // Only reached after a successful store, so a failed write never triggers pruning.
            PruneCache(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be written degrades to re-encoding, never to failure.
            log?.Invoke("规范化缓存写入失败，忽略：" + ex.Message);
        }
    }

    private static void PruneCache(string directory)
    {
        try
        {
            var prefix = CacheVersion.ToString(CultureInfo.InvariantCulture) + "-";
            var files = new DirectoryInfo(directory).GetFiles(prefix + "*.mp4").OrderByDescending(file => file.LastWriteTimeUtc).ToList();
            var total = files.Sum(file => file.Length);
            // The list is newest first, so the walk starts at the oldest entry and stops once both
            // the file-count and byte limits are met.
            for (var index = files.Count - 1; index >= 0 && (index >= CacheMaxFiles || total > CacheMaxBytes); index--)
            {
                total -= files[index].Length;
                TryDelete(files[index].FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string? path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path!);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static string Trim(string text)
    {
        var clean = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Caps ffmpeg output at 300 characters so error and log messages stay on one short line.
        return clean.Length > 300 ? clean[..300] + "…" : clean;
    }
}
