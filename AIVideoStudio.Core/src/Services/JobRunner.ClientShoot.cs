using System.Runtime.CompilerServices;
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A client shoot: every planned shot is rendered through the image line the cloud authorises,
/// several at once; shots already saved or already submitted are taken back instead of paid for
/// again. The makeup look card, when asked for, is made and anchored first.
/// </summary>
public sealed partial class JobRunner
{
    private async Task<JobExecutionOutcome> RunClientShootAsync(JobRecord job, ClientShootJobSpec shoot, CancellationToken cancellationToken)
    {
        if (_billing == null)
            throw new VideoStudioException("生成模特照需要登录云端账号（Key 与线路由云端下发）。请先到「设置」登录。", "ImageTaskNeedsBilling");
        var count = shoot.Shots.Count;
        if (count == 0) throw new VideoStudioException("拍摄计划里没有镜头，未生成任何成片。", "ClientShootEmpty");
        var outputDirectory = ResolveImageOutputDirectory(job);
        var frozenOutfit = StyleOutfitSubmission.IsFrozen(shoot);
        if (frozenOutfit) StyleOutfitSubmission.Validate(shoot);
        job.Status = JobStatus.Running;
        job.RunningSince = DateTimeOffset.Now;
        job.ErrorMessage = null;
        job.StatusDetail = $"正在拍摄 {count} 张…";
        Notify(job); Persist();

        if (shoot.LockMakeupWithLookCard && StyleOutfitSubmission.CanUseLegacyMakeupAnchors(shoot))
        {
            await DeriveLookCardMakeupAnchorAsync(job, shoot, outputDirectory, cancellationToken).ConfigureAwait(false);
            await InjectLookCardMakeupAnchorAsync(job, shoot, count, outputDirectory, cancellationToken).ConfigureAwait(false);
        }

        var stateGate = new object();
        // Reservations left without an upstream task by an earlier crash are settled first.
        for (var index = 0; index < count; index++)
            await RecoverIfSubmittedAsync(job, shoot.Shots[index], index + 1, stateGate, cancellationToken).ConfigureAwait(false);

        var outputs = shoot.Shots.Select(shot => shot.OutputPath).ToArray();
        var errors = new Exception?[count];
        var completed = new StrongBox<int>(0);
        using var gate = new SemaphoreSlim(Math.Max(1, _currentSettings().BoardConcurrency));
        void NotifyProgress()
        {
            lock (stateGate)
            {
                job.Progress = 100.0 * completed.Value / count;
                job.StatusDetail = $"已完成 {completed.Value}/{count} 张";
            }
            Notify(job);
        }
        await Task.WhenAll(Enumerable.Range(0, count).Select(index => GenerateClientShootOnceAsync(job, shoot, index, outputDirectory,
            outputs, errors, gate, completed, stateGate, NotifyProgress, frozenOutfit, cancellationToken))).ConfigureAwait(false);

        job.ImageOutputPaths = outputs.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).Select(path => path!).ToList();
        var failed = errors.Where(error => error is not null).Select(error => error!.Message).Distinct().ToArray();
        job.CompletedAt = DateTimeOffset.Now;
        job.Progress = 100;
        if (job.ImageOutputPaths.Count == 0)
        {
            Persist();
            throw new VideoStudioException("拍摄没有成功：" + string.Join("；", failed), "ClientShootFailed");
        }
        job.Status = failed.Length == 0 ? JobStatus.Succeeded : JobStatus.Failed;
        job.ErrorMessage = failed.Length == 0 ? null : string.Join("；", failed);
        job.StatusDetail = failed.Length == 0
            ? $"已完成 {job.ImageOutputPaths.Count} 张"
            : $"已完成 {job.ImageOutputPaths.Count}/{count} 张，{count - job.ImageOutputPaths.Count} 张没有成功（重跑只补缺的，已提交的不会重复收费）";
        Notify(job); Persist();
        return new JobExecutionOutcome(failed.Length == 0, job, false);
    }

    /// <summary>
    /// Takes back the shots of a client shoot that were already submitted, by their upstream task
    /// ids only: nothing is submitted or reserved again. Shots without a task id are counted as
    /// missing; shots still rendering as pending.
    /// </summary>
    public async Task<ClientShootRecoveryResult> RecoverClientShootAsync(JobRecord job, CancellationToken cancellationToken)
    {
        using var persistScope = BeginPersistScope(job);
        var shoot = job.ClientShoot ?? throw new InvalidOperationException("这不是客户端拍摄任务。");
        if (_billing is null) return new ClientShootRecoveryResult(false, 0, 0, shoot.Shots.Count, "续查需要登录云端账号（线路与凭据由云端下发）。");
        var outputDirectory = ResolveImageOutputDirectory(job);
        int recovered = 0, pending = 0, missing = 0, failed = 0;
        var errors = new List<string>();
        for (var index = 0; index < shoot.Shots.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var shot = shoot.Shots[index];
            if (!string.IsNullOrWhiteSpace(shot.OutputPath) && File.Exists(shot.OutputPath)) continue;
            if (string.IsNullOrWhiteSpace(shot.TaskId) || shot.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase))
            {
                missing++;
                continue;
            }
            var expectedOutput = ImageShotFiles.PathInOutputDirectory(outputDirectory, index + 1, job.Id) + ".jpg";
            try
            {
                var path = await RecoverSubmittedShotAsync(job, shot, index + 1, expectedOutput, cancellationToken).ConfigureAwait(false);
                if (path is null) failed++;
                else recovered++;
            }
            catch (VideoStudioException error) when (error.ErrorCode == "ImageTaskPending")
            {
                pending++;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                failed++;
                errors.Add($"第 {index + 1} 张：{error.Message}");
            }
        }
        job.ImageOutputPaths = shoot.Shots.Select(shot => shot.OutputPath)
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).Select(path => path!).ToList();
        var complete = job.ImageOutputPaths.Count == shoot.Shots.Count;
        if (complete)
        {
            job.Status = JobStatus.Succeeded;
            job.CompletedAt = DateTimeOffset.Now;
            job.Progress = 100;
        }
        var message = complete
            ? $"已取回全部 {shoot.Shots.Count} 张（按原任务号查询，未重新提交）"
            : $"已取回 {job.ImageOutputPaths.Count}/{shoot.Shots.Count} 张" + (errors.Count > 0 ? "；" + string.Join("；", errors) : "");
        job.StatusDetail = message;
        Notify(job); Persist();
        return new ClientShootRecoveryResult(complete, recovered, pending, missing, message, failed);
    }

    /// <summary>
    /// Photo finishing on the originals the user confirmed: each must still hash as confirmed
    /// (else nothing is charged), the confirmed settings are used, and finished photos keep their
    /// receipts so none is charged twice.
    /// </summary>
    public async Task ContinueExistingPhotoFinishAsync(JobRecord job, IReadOnlyDictionary<string, string> originalHashes,
        PhotoFinishSettings frozenSettings, CancellationToken cancellationToken)
    {
        using var persistScope = BeginPersistScope(job);
        foreach (var (path, hash) in originalHashes)
        {
            if (!File.Exists(path) || !FileSha256(path).Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new VideoStudioException("原图已变化，请刷新后重新确认费用；没有进行后期或扣费。", "PhotoFinishOriginalsChanged");
        }
        job.PhotoFinish = frozenSettings;
        Persist();
        await FinishPhotosAsync(job, cancellationToken).ConfigureAwait(false);
        job.StatusDetail = "原照片已保留" + FinishSummary(job);
        Notify(job); Persist();
    }

    /// <summary>
    /// Takes back a shot whose upstream task was already submitted: a one-call recovery
    /// authorization carries the task id (no new charge) and the task is queried on that line.
    /// Null only when the upstream says the task failed, so the shot may be rendered again;
    /// still running throws, so nothing is submitted twice.
    /// </summary>
    private async Task<string?> RecoverSubmittedShotAsync(JobRecord job, ClientShootShot shot, int number, string expectedOutput,
        CancellationToken cancellationToken)
    {
        if (_billing is null) return null;
        if (File.Exists(expectedOutput) && new FileInfo(expectedOutput).Length > 0) return expectedOutput;
        var authorization = await _billing.AuthorizeAsync(new BillingAuthorizeRequest(
            "aiimage-shot", "image-2.5-sunburst", 1, $"{job.Id}-shot{number}", BillingMode.PerCall,
            QualityTiers.NormalizeImage(job.ImageResolution), null, 0, shot.TaskId, true), cancellationToken).ConfigureAwait(false);
        try
        {
            if (string.IsNullOrWhiteSpace(authorization.RelayBaseUrl))
                throw new VideoStudioException("云端没有给出取图线路，稍后再续查这张。", "ImageTaskPending");
            FirstFrameGenerator.ImageCallResult result;
            try
            {
                result = await new FirstFrameGenerator(_http, _billing, _logger.Write)
                    .QueryImageTaskAsync(authorization.RelayBaseUrl!, shot.TaskId, authorization.ProviderApiKey, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (VideoStudioException error) when (error.ErrorCode == "ImageTaskFailed")
            {
                _logger.Write($"任务 {job.Id}：第 {number} 张上游任务 {shot.TaskId} 已失败，可重新生成。");
                return null;
            }
            if (result.Bytes is null)
                throw new VideoStudioException($"第 {number} 张仍在上游生成中，稍后续查（不会重复提交）。", "ImageTaskPending");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(expectedOutput))!);
            await File.WriteAllBytesAsync(expectedOutput, result.Bytes, cancellationToken).ConfigureAwait(false);
            shot.OutputPath = expectedOutput;
            _logger.Write($"任务 {job.Id}：第 {number} 张已按上游任务号 {shot.TaskId} 取回。");
            return expectedOutput;
        }
        finally
        {
            await VoidResumeAuthorizationAsync(authorization.UsageId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Where a shoot's intermediate files go: the output folder, or the job's own work folder when
    /// the private style inputs must not show up in the user's output folder.
    /// </summary>
    private string ClientShootWorkspaceDirectory(JobRecord job, ClientShootJobSpec shoot, string outputDirectory)
    {
        var directory = shoot.HidePrivateStyleInputs
            ? Path.Combine(job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id), "client-shoot")
            : outputDirectory;
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>Pixel size of an image file; (0, 0) when it cannot be read.</summary>
    private static (int Width, int Height) PixelSize(string path)
    {
        using var codec = SKCodec.Create(path);
        return codec is null ? (0, 0) : (codec.Info.Width, codec.Info.Height);
    }
}
