/*
 * Imports a chosen reference video by copying it into a fresh per-call staging directory and
 * checking the copy against the source hash. It then trims, repairs timestamps and normalizes the
 * copy according to the repair mode, and returns its path, new hash and duration. That returned
 * hash is rechecked by Validate, ValidateHash and CopyFrozen before the file is analysed or pinned
 * to a task. Any failure during preparation deletes the staging directory and rethrows the
 * original exception.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services.Mp4;

namespace AIVideoStudio.Core.Services;

/// <summary>参考视频的统一导入准备：先安全暂存和加固，再执行裁剪。</summary>
public static class ReferenceVideoPreparation
{
    /// <summary>
    /// This is the path budget StagedName fits the staged file name into.
    /// </summary>
    public const int MaxPathLength = 240;
    /// <summary>The host's WebM converter (source, target, seconds), installed at start (MacMediaRuntime).</summary>
    public static Func<string, string, double, CancellationToken, Task<string>>? WebmConverter { get; set; }

    public static async Task<PreparedReferenceVideo> PrepareAsync(string sourcePath, string stagingRoot,
        double maxSeconds, VideoTimestampRepairMode mode, Action<string>? log, CancellationToken token)
    {
        if (!File.Exists(sourcePath))
            throw new VideoStudioException("参考视频不存在，请重新选择。", "VideoMissing");
        // The source is hashed before copying so the comparison after the copy catches a source
        // that changed in between.
        var sourceHash = Hash(sourcePath);
        // A GUID directory per call keeps concurrent imports apart and lets the catch remove
        // everything with one recursive delete.
        var staged = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        var target = Path.Combine(staged, StagedName(staged, sourcePath, sourceHash));
        try
        {
            token.ThrowIfCancellationRequested();
            File.Copy(sourcePath, target);
            // 暂存文件不得继承 Windows 只读源文件属性。
            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            if (!string.Equals(sourceHash, Hash(target), StringComparison.Ordinal))
                throw new VideoStudioException("选入视频时源文件发生变化，请重新选择。", "VideoSourceChangedDuringImport");
            // KeepOriginal skips repair. Repair mode re-encodes, and any other mode repairs in
            // place. Still needing repair afterwards throws VideoTimestampRepairFailed.
            async Task RepairAsync()
            {
                if (mode == VideoTimestampRepairMode.KeepOriginal) return;
                if (!VideoTimestampRepair.NeedsRepair(target)) return;
                if (mode == VideoTimestampRepairMode.Repair)
                    await VideoTimestampRepair.ReencodeInPlaceAsync(target, log, token).ConfigureAwait(false);
                else await VideoTimestampRepair.RepairInPlaceAsync(target, log, token).ConfigureAwait(false);
                if (VideoTimestampRepair.NeedsRepair(target))
                    throw new VideoStudioException("参考视频时间轴修复失败，尚未开始付费分析。", "VideoTimestampRepairFailed");
            }
            bool Trim()
            {
                var duration = MediaProbe.Probe(target).DurationSeconds;
                // A maxSeconds of zero or less means no limit. The 1e-6 tolerance stops float
                // noise from forcing a trim: with a limit of 15, a duration of 15.0000005 returns
                // false.
                if (maxSeconds <= 0 || duration <= maxSeconds + 0.000001) return false;
                token.ThrowIfCancellationRequested();
                // The trim writes to a sibling file and then replaces the target, so the target is
                // never half-written. The finally block removes a leftover trimmed file.
                var trimmed = target + ".trimmed";
                try
                {
                    var result = Mp4AudioMuxer.TrimTo(target, trimmed, maxSeconds);
                    File.Move(trimmed, target, overwrite: true);
                    log?.Invoke($"选入参考视频时已裁剪：{result.OriginalSeconds:F2}s → {result.OutputSeconds:F2}s。");
                }
                finally { if (File.Exists(trimmed)) File.Delete(trimmed); }
                if (MediaProbe.Probe(target).DurationSeconds > maxSeconds + 0.000001)
                    throw new VideoStudioException("参考视频裁剪后仍超过当前上限，尚未开始付费分析。", "VideoTrimFailed");
                return true;
            }

            // In KeepOriginal mode, container errors from this first trim propagate. Otherwise
            // BadMp4 and NoTrack are only logged, leaving normalization and the later Trim to
            // handle the file.
            if (mode == VideoTimestampRepairMode.KeepOriginal) Trim();
            else
            {
                try
                {
                    Trim();
                }
                catch (VideoStudioException error) when (error.ErrorCode is "BadMp4" or "NoTrack")
                {
                    log?.Invoke("参考视频容器无法直接裁剪，改为先规范化再裁剪：" + error.Message);
                }
            }
            // A first repair failure is tolerated only outside KeepOriginal, because normalization
            // and a second repair follow. In KeepOriginal mode RepairAsync returns at once.
            try
            {
                await RepairAsync().ConfigureAwait(false);
            }
            catch (VideoStudioException error) when (mode != VideoTimestampRepairMode.KeepOriginal
                && error.ErrorCode == "VideoTimestampRepairFailed")
            {
                log?.Invoke("参考视频规范化前时间轴修复失败，改为规范化后重试：" + error.Message);
            }
            if (mode != VideoTimestampRepairMode.KeepOriginal)
            {
                try
                {
                    await ReferenceVideoNormalizer.NormalizeInPlaceAsync(target, log, token).ConfigureAwait(false);
                }
                catch (VideoStudioException error) when (error.ErrorCode == "ReferenceVideoNormalizationFailed")
                {
                    // When normalization fails, the code falls back to the current staged file
                    // instead of aborting.
                    log?.Invoke("参考视频规范化失败，已跳过转码，直接使用原视频。" + error.Message);
                }
            }
            // The second repair and trim run on the normalized output, which may have a different
            // duration. A repair failure here is no longer caught.
            await RepairAsync().ConfigureAwait(false);
            Trim();
            var duration = MediaProbe.Probe(target).DurationSeconds;
            if (maxSeconds > 0 && duration > maxSeconds + 0.000001)
                throw new VideoStudioException("参考视频裁剪后仍超过当前上限，尚未开始付费分析。", "VideoTrimFailed");
            token.ThrowIfCancellationRequested();
            // The hash is recomputed because trimming, repair and normalization change the bytes.
            // Callers must validate against this value, not against the source hash.
            return new PreparedReferenceVideo(target, Hash(target), duration);
        }
        catch
        {
            // Cleanup errors are swallowed so that the bare throw surfaces the original failure.
            try { Directory.Delete(staged, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    // 为基名设置最大边界；否则一个长文件名会超过 Windows 路径上限。
    private static string StagedName(string directory, string sourcePath, string sourceHash)
    {
        var extension = Path.GetExtension(sourcePath);
        var basename = Path.GetFileNameWithoutExtension(sourcePath);
        // A name with no base gets the first 16 hash characters instead.
        if (string.IsNullOrEmpty(basename)) basename = sourceHash[..16];
        var budget = MaxPathLength - directory.Length - 1 - extension.Length;
        // With a 200-character directory and ".mp4", the budget is 240-200-1-4=35, so a
        // 50-character name becomes 26 characters plus a 9-character "~" hash suffix. A negative
        // budget floors at 8, which keeps 1 character plus the suffix.
        var maximum = Math.Min(80, Math.Max(8, budget));
        if (basename.Length > maximum)
        {
            // 短哈希推入文件名，保留足够长度的用户可读前缀。
            var suffix = "~" + sourceHash[..8];
            basename = basename[..Math.Max(1, maximum - suffix.Length)] + suffix;
        }
        return basename + extension;
    }

    /// <summary>分析/创建任务之前均必须校验，防止换文件或 racing writer。</summary>
    public static void Validate(PreparedReferenceVideo prepared) => ValidateHash(prepared.Path, prepared.Sha256);

    /// <summary>复用参考视频安全哈希；只接受实际文件。</summary>
    public static void ValidateHash(string path, string expectedSha256)
    {
        // A missing file and a hash mismatch raise the same PreparedVideoChanged error.
        if (!File.Exists(path) || !string.Equals(Hash(path), expectedSha256, StringComparison.Ordinal))
            throw new VideoStudioException("已准备的参考视频发生变化，请重新选择并分析。", "PreparedVideoChanged");
    }

    /// <summary>创建任务前原子固定准备产物；失败时不会留下被误用的半成品。</summary>
    public static void CopyFrozen(string sourcePath, string targetPath, string expectedSha256)
    {
        ValidateHash(sourcePath, expectedSha256);
        // An existing target is accepted only if it matches the expected hash, so repeated calls
        // do no further copying.
        if (File.Exists(targetPath)) { ValidateHash(targetPath, expectedSha256); return; }
        var temporary = targetPath + ".preparing-" + Guid.NewGuid().ToString("N");
        try
        {
            // The copy goes to a uniquely named temporary file beside the target. File.Move
            // without overwrite throws if the target appears in the meantime, and the finally
            // block deletes the temporary file if the move did not happen.
            File.Copy(sourcePath, temporary);
            ValidateHash(temporary, expectedSha256);
            File.Move(temporary, targetPath);
            // Validating after the move catches a change made between the move and this check.
            ValidateHash(targetPath, expectedSha256);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Every hash in this class goes through this one function, so stored and checked hashes are
    /// comparable.
    /// </summary>
    public static string Hash(string path) => FileFingerprint.Sha256(path);
}
