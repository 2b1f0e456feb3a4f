using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    /// <summary>
    /// 复刻快路的准备：身份来源图经人脸检测没裁出头像时（spec.IdentityCropEvidence 里无裁切），
    /// 由 <see cref="PhotoHeadVisibility"/> 判断图里是否仍有可见头部，有则按头部框裁出身份头像
    /// 记入 spec.IdentityHeads；确认无头的按无头复刻。只在还没有任何成片或已提交任务时改 spec
    /// （头像会改变上传编号）。不是人物复刻时无需准备。准备出错时返回 false。
    /// </summary>
    private async Task<bool> TryPrepareFastReplicateAsync(JobRecord job, ModelPhotoGenerationSpec spec,
        ImagePromptMaster.Roles roles, IReadOnlyList<string> images, string? appearance, string workDir,
        CancellationToken cancellationToken)
    {
        // Nothing to prepare for a product capture or a non-replicate job; that counts as success.
        if (!job.ImageReplicatePose || job.PhotoCaptureMode == PhotoCaptureMode.Product) return true;
        // Once any shot was submitted or any output exists, the spec stays as it is, since a head
        // would change the upload ids.
        if (job.ImageShotTaskIds.Count > 0 || job.ImageOutputPaths.Count > 0) return true;
        try
        {
            var author = FastPhotoAuthor.Create(_http, _currentSettings, _logger.Write,
                Path.Combine(workDir, "fast-replicate-author"));
            var added = 0;
            // One read per distinct identity source, in the factory's order.
            foreach (var identityIndex in Enumerable.Range(1, spec.Count)
                .Select(shot => ModelPhotoSpecFactory.SelectShotIdentityIndex(spec, roles, shot))
                .Distinct().Order())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Indices outside the assets are skipped, and so is a source that already has a
                // head, so a rerun never adds a second one.
                if (identityIndex < 0 || identityIndex >= spec.Assets.Count
                    || spec.IdentityHeads.Any(head => head.SourceIndex == identityIndex))
                    continue;
                // Only a source whose face detection gave no crop is left to the head read.
                var evidence = spec.IdentityCropEvidence?.FirstOrDefault(item => item.SourceIndex == identityIndex);
                // A spec-wide IdentityCrop, no evidence for this source, or a crop from face
                // detection leaves the source alone.
                if (spec.IdentityCrop is not null || evidence is null || evidence.Crop is not null) continue;
                var source = spec.Assets[identityIndex].Path;
                var resolved = await PhotoHeadVisibility.ResolveAsync(source, source, workDir, identityIndex + 1,
                        author, _logger.Write, cancellationToken, allowFullReferenceFallback: false)
                    .ConfigureAwait(false);
                // A headless result, a missing file, or a path equal to the source means no
                // separate head was cut, so nothing is added.
                if (resolved.Headless || resolved.IdentityPath is not { } head || !File.Exists(head)
                    || SameFullPath(head, source))
                    continue;
                spec.IdentityHeads.Add(new ModelPhotoIdentityHead(identityIndex,
                    new ModelPhotoAsset(head, ModelPhotoSpecFactory.HashFile(head), "identity_crop")));
                added++;
            }
            if (added > 0)
            {
                _logger.Write($"任务 {job.Id}（模特照）：复刻快路补了 {added} 张身份头像。");
                // The spec is persisted only when at least one head was added.
                Persist();
            }
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of this call's own token is passed on; any other cancellation,
            // like every other failure, is logged and gives false.
            throw;
        }
        catch (Exception exception)
        {
            _logger.Write($"任务 {job.Id}（模特照）：复刻快路准备失败：{exception.Message}");
            return false;
        }
    }
}
