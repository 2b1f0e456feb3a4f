/*
 * Shrinks an over-limit reference video by lowering only its video bitrate, for either the
 * analysis or the upload path, using the shared, replaceable Transcoder. Both public entry points
 * forward to FitAsync, which returns an already-fitting file untouched, derives a starting bitrate
 * from the limit and duration with TargetVideoKbps, then transcodes into a per-source temp folder,
 * cutting the bitrate after each oversize output. Every outcome comes back as a Result carrying
 * the path to use, byte counts, whether it fits and a note on failure. Because Transcoder is
 * static, replacing it affects every later call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 让「参考视频」变得「分析得动」：超过上限的视频压到上限以内，只动码率，不改分辨率。
/// 
/// <para><b>算码率。</b>压缩后的体积 ≈ 音频 + 视频，而视频体积 = 视频码率 × 时长
/// （码率不随分辨率变）。因此视频码率 = (上限 × 安全系数 × 8) / 时长，再以调用方
/// 给的码率下限兜底。压完复核，若仍超限则把视频码率按比例再降一级重压，最多
/// 3 次；仍超限就明确停下、如实说明。</para>
/// </summary>
public static class VideoCompressor
{
    /// <summary>用于压缩的视频编码器，默认 <see cref="FfmpegVideoTranscoder"/>。</summary>
    public static IVideoTranscoder Transcoder { get; set; } = new FfmpegVideoTranscoder();

    // 违反就如实退回，绝不「假装压到了」：超限文件不当作合规结果交出去
    private const double SafetyFactor = 0.92;   // 安全系数：把目标打在上限之下，给 base64 / 元数据留余量
    /// <summary>
    /// Default floor only; callers of the entry points can pass their own minimum, which both the
    /// first estimate and every retry respect.
    /// </summary>
    private const int MinVideoBitrateKbps = 1_000; // 视频码率下限：再低就糊得看不清动作
    public const int MaxFrameRate = 30;          // 帧率上限：保持运动顺滑

    private const int MaxAttempts = 3;        // 按总体积复核，压不够就收紧重压（仍超限则如实退回）
    /// <summary>
    /// Each retry multiplies the bitrate by this factor, clamped to the floor: for example 5000 →
    /// 3600 → 2592 kbps.
    /// </summary>
    private const double RetryFactor = 0.72;   // 每次重压的视频码率：按比例直接缩到位（0.72 ≈ −28%）

    /// <summary>目标视频码率（kbps）= (上限 × 安全系数 × 8) / 时长，
    /// 故压缩后总体积 ≈ 音频 + 视频 ≤ 上限（<paramref name="minKbps"/> 兜底）。
    /// 时长未知时（≤0）按 15 秒估算。</summary>
    public static int TargetVideoKbps(long limitBytes, double durationSeconds, int minKbps = MinVideoBitrateKbps)
    {
        var duration = durationSeconds > 0 ? durationSeconds : 15.0;
        // Bits are divided by 1000, so the result is true kbps. For example, a 20 MiB limit
        // (20,971,520 bytes) × 0.92 truncates to 19,293,798 bytes; × 8 over 60 s gives 2,572,506
        // bit/s, or 2572 kbps. If that falls below minKbps, the floor wins.
        var kbps = (int)((long)(limitBytes * SafetyFactor) * 8.0 / duration / 1000.0);
        return Math.Max(kbps, minKbps);
    }

    /// <summary>
    /// 分析路径入口：参考视频若超过上限则压到上限以内。压缩按
    /// <paramref name="durationSeconds"/> 算码率，使成片体积落进上限；压完复核。
    /// <paramref name="minVideoKbps"/> 为视频码率下限。视频恒保持原始分辨率，只动码率。
    /// </summary>
    public static Task<Result> FitForAnalysisAsync(
        string videoPath, long limitBytes, double durationSeconds, Action<string>? log, CancellationToken cancellationToken, int minVideoKbps = MinVideoBitrateKbps)
        => FitAsync(videoPath, limitBytes, durationSeconds, log, cancellationToken, minVideoKbps, "分析", "analysis");

    /// <summary>
    /// 上传路径入口：与分析路径同样的压缩方法，按调用方给的上传上限（整文件体积）计算。
    /// </summary>
    public static Task<Result> FitForUploadAsync(
        string videoPath, long limitBytes, double durationSeconds, Action<string>? log, CancellationToken cancellationToken, int minVideoKbps = MinVideoBitrateKbps)
        => FitAsync(videoPath, limitBytes, durationSeconds, log, cancellationToken, minVideoKbps, "上传", "upload");

    /// <summary>
    /// purpose only appears in log text, while suffix goes into the output file name, so analysis
    /// and upload outputs for one source get distinct names.
    /// </summary>
    private static async Task<Result> FitAsync(
        string videoPath,
        long limitBytes,
        double durationSeconds,
        Action<string>? log,
        CancellationToken cancellationToken,
        int minVideoKbps,
        string purpose,
        string suffix)
    {
        var original = new FileInfo(videoPath);
        if (!original.Exists)
            return new Result(videoPath, false, 0, 0, false, $"找不到视频：{videoPath}");

        // A file exactly at the limit counts as fitting and is returned as-is with Compressed
        // false.
        if (original.Length <= limitBytes)
            return new Result(videoPath, false, original.Length, original.Length, true, null);

        if (!Transcoder.IsAvailable)
            return new Result(videoPath, false, original.Length, original.Length, false,
                $"这台设备没有可用的视频编码器（{Transcoder.GetType().Name}），无法压缩超限视频。");

        // 目标总体积对齐安全系数（时长决定码率）
        var videoKbps = TargetVideoKbps(limitBytes, durationSeconds, minVideoKbps);
        log?.Invoke($"参考视频 {original.Length / 1024.0 / 1024.0:F1} MB 超过{purpose}上限 {limitBytes / 1024.0 / 1024.0:F0} MB，正在压缩（约 {videoKbps / 1000.0:F1} Mbps / {MaxFrameRate}fps / 原分辨率）…");

        var cacheRoot = Path.Combine(Path.GetTempPath(), "AIVideoStudio-analysis");
        // The folder is named by the first 16 hex characters of the SHA-256 of the full source
        // path, so one source always maps to the same cache folder.
        var keyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(videoPath)))).Substring(0, 16);
        var directory = Path.Combine(cacheRoot, keyHash);
        Directory.CreateDirectory(directory);

        var stem = Path.GetFileNameWithoutExtension(videoPath);
        var bestBytes = long.MaxValue;
        string? bestPath = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            var target = Path.Combine(directory, $"{stem}-{suffix}-{videoKbps}k.mp4");
            try
            {
                // A leftover file with this name would let the existence check after transcoding
                // pass even if nothing new was written. An IOException from deleting it is ignored
                // rather than ending the run.
                if (File.Exists(target))
                    File.Delete(target);
            }
            catch (IOException)
            {
            }

            var outcome = await Transcoder.TranscodeAsync(videoPath, target, videoKbps, MaxFrameRate, cancellationToken)
                                         .ConfigureAwait(false);
            // Any transcoder failure ends the whole run immediately without retrying, reporting
            // the original file as not fitting.
            if (!outcome.Succeeded || !File.Exists(target))
            {
                return new Result(videoPath, false, original.Length, original.Length, false, $"压缩失败：{outcome.Detail}");
            }

            var size = new FileInfo(target).Length;
            // The smallest output so far is kept so the fallback result can still hand back the
            // best attempt when none fit.
            if (size < bestBytes) { bestBytes = size; bestPath = target; }

            if (size <= limitBytes)
            {
                log?.Invoke($"已压缩到 {size / 1024.0 / 1024.0:F1} MB（第 {attempt} 次，{videoKbps / 1000.0:F1} Mbps）。");
                return new Result(target, true, original.Length, size, true, null);
            }

            videoKbps = Math.Max((int)(videoKbps * RetryFactor), minVideoKbps);
            if (videoKbps <= minVideoKbps && attempt >= MaxAttempts) break;
        }

        var note = $"压缩 {MaxAttempts} 次仍超过上限（最小 {bestBytes / 1024.0 / 1024.0:F1} MB，" +
                   $"下限 {minVideoKbps / 1000.0:F1} Mbps 不再往下压 —— 再压就看不清动作了）。";
        log?.Invoke(note);
        // The original path is used only when no attempt recorded a file; Fits is false either
        // way.
        return new Result(bestPath ?? videoPath, bestPath != null, original.Length, bestPath == null ? original.Length : bestBytes, false, note);
    }


    private static string Trim(string text)
    {
        var trimmed = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces and anything past 300 characters is cut and marked with an
        // ellipsis.
        return trimmed.Length <= 300 ? trimmed : trimmed[..300] + "…";
    }

    /// <summary>
    /// Fits compares FinalBytes with the limit; Note is set only when the video does not fit or
    /// cannot be processed.
    /// </summary>
    public sealed record Result(string Path, bool Compressed, long OriginalBytes, long FinalBytes, bool Fits, string? Note);
}
