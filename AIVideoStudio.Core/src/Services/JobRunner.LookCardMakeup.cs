/*
 * Produces a makeup look card for a client shoot, injects it into shot prompts as an anchor, and
 * renders single shots with billing recovery. DeriveLookCardMakeupAnchorAsync reuses an existing
 * card or generates one, and stores the path on both the shoot and the job.
 * InjectLookCardMakeupAnchorAsync then reads that path from the shoot and rewrites the prompts of
 * the first count shots. Before a shot is retried, RecoverIfSubmittedAsync can void a
 * pre-authorization that never became an upstream task. GenerateClientShootOnceAsync renders one
 * shot by index into shared outputs/errors arrays, and updates the counter under the shared
 * stateGate lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    private async Task<string?> DeriveLookCardMakeupAnchorAsync(JobRecord job, ClientShootJobSpec shoot, string outputDirectory, CancellationToken cancellationToken)
    {
        // An existing card file wins over regeneration, even when a prompt and references are also
        // present; only the job record is updated.
        if (!string.IsNullOrWhiteSpace(shoot.LookCardPath) && File.Exists(shoot.LookCardPath))
        {
            job.LookCardPath = shoot.LookCardPath;
            return shoot.LookCardPath;
        }
        // Generation needs a prompt and at least one reference, and every reference must exist on
        // disk; an empty reference array also throws here.
        if (string.IsNullOrWhiteSpace(shoot.LookCardPrompt)
            || shoot.LookCardReferencePaths.Length == 0
            || shoot.LookCardReferencePaths.Any(path => !File.Exists(path)))
        {
            throw new VideoStudioException("锁妆容任务缺少 look card 提示词或参考图，未生成任何成片。", "LookCardPromptMissing");
        }
        // Progress is reset, persisted and notified before the long generation call so observers
        // see the look-card phase.
        job.StatusDetail = "正在生成妆容 look card…";
        job.Progress = 0;
        Persist();
        Notify(job);
        var cardPath = Path.Combine(ClientShootWorkspaceDirectory(job, shoot, outputDirectory), $"{job.Id}-look-card.jpg");
        var generator = new FirstFrameGenerator(_http, _billing, _logger.Write)
        {
            Resolution = "4K",
            ProviderId = "aiimage-shot",
            ModelId = "image-2.5-sunburst",
            PhotoLineSet = job.PhotoLineSet
        };
        try
        {
            // Takes a lease from the same _clientShootShots source that per-shot generation uses,
            // so the card competes with shots for it.
            using var lease = await _clientShootShots.AcquireAsync(cancellationToken).ConfigureAwait(false);
            var generated = await generator.GenerateAsync(
                shoot.LookCardPrompt,
                shoot.LookCardReferencePaths,
                cardPath,
                ClientShootAspect.ForShot(null, shoot.LookCardAspectRatio ?? "3:4"),
                $"{job.Id}-lookcard",
                cancellationToken,
                onSubmitted: (taskId, usageId) => _billing.BindCurrentUsageToJob(usageId, $"{job.Id}-lookcard")).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(generated) || !File.Exists(generated))
            {
                throw new VideoStudioException("妆容 look card 已提交但没有找到本地文件。", "LookCardMissing");
            }
            // Writing the path onto the shoot is what lets InjectLookCardMakeupAnchorAsync and
            // later reruns take the reuse branch above.
            shoot.LookCardPath = generated;
            job.LookCardPath = generated;
            Persist();
            _logger.Write($"任务 {job.Id}：妆容 look card 已生成（{Path.GetFileName(generated)}）。");
            return generated;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            job.Status = JobStatus.Failed;
            job.StatusDetail = "妆容 look card 生成失败";
            job.ErrorMessage = $"妆容 look card 生成失败：{(string.IsNullOrWhiteSpace(error.Message) ? error.GetType().Name : error.Message)}";
            Persist();
            Notify(job);
            throw;
        }
    }

    /// <summary>
    /// Requires shoot.Shots to hold at least count items, or indexing throws.
    /// </summary>
    private async Task InjectLookCardMakeupAnchorAsync(
        JobRecord job,
        ClientShootJobSpec shoot,
        int count,
        string outputDirectory,
        CancellationToken cancellationToken)
    {
        var sourcePath = shoot.LookCardPath;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new VideoStudioException("妆容 look card 文件不存在，未生成成片。", "LookCardMissing");
        }
        // If no face crop can be derived (null), the whole card is used as the anchor.
        var anchorPath = HeadCrop.DeriveMakeupFace(
            sourcePath,
            Path.Combine(ClientShootWorkspaceDirectory(job, shoot, outputDirectory), "look-card-anchor"),
            _logger.Write,
            null) ?? sourcePath;
        shoot.MakeupAnchorPath = anchorPath;
        var injected = 0;
        for (var index = 0; index < count; index++)
        {
            // A shot that rejects the anchor is logged and skipped, but the loop continues so the
            // final count reflects every shot.
            var item = shoot.Shots[index];
            if (!ClientShootMakeupAnchor.TryInject(item, anchorPath, _logger.Write, "the makeup look card"))
            {
                _logger.Write($"任务 {job.Id}：第 {index + 1} 张无法注入 look card 妆容锚点。");
                continue;
            }
            var promptPath = item.PromptPath;
            var directory = Path.GetDirectoryName(promptPath) ?? outputDirectory;
            // A prompt file named shot03.prompt.txt yields
            // shot03.prompt-lookcard-anchor.prompt.txt beside it; a null directory falls back to
            // outputDirectory.
            var anchoredPromptPath = Path.Combine(
                directory,
                $"{Path.GetFileNameWithoutExtension(promptPath)}-lookcard-anchor.prompt.txt");
            // The anchored prompt text is written to a new file, and the shot is repointed to it,
            // leaving the old file in place.
            await File.WriteAllTextAsync(anchoredPromptPath, item.Prompt, cancellationToken).ConfigureAwait(false);
            item.PromptPath = anchoredPromptPath;
            injected++;
        }
        // Successful injections are persisted before the all-or-nothing check, so a partial result
        // stays recorded even when the method then throws.
        Persist();
        _logger.Write($"任务 {job.Id}：妆容 look card 锚点 {Path.GetFileName(anchorPath)}，已注入 {injected} / {count} 张。");
        if (injected != count)
        {
            throw new VideoStudioException(
                $"妆容 look card 锚点只注入 {injected}/{count} 张，未继续生成成片。",
                "LookCardAnchorIncomplete");
        }
    }

    /// <summary>
    /// A money-safety guard before resuming a shot. If the process died in
    /// the gap between the usage pre-authorization and filling TaskId, the
    /// shot still carries an explicit usageId. When the relay confirms that
    /// no upstream task exists for it, the pre-authorization is voided so the
    /// shot can be generated again.
    /// </summary>
    private async Task RecoverIfSubmittedAsync(JobRecord job, ClientShootShot shot, int number, object stateGate, CancellationToken cancellationToken)
    {
        // Parsed as (real TaskId) || UsageId <= 0: recovery only runs when a usage exists and
        // TaskId is blank or still a relay_accept_ placeholder.
        if (!string.IsNullOrWhiteSpace(shot.TaskId)
            && !shot.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase)
            || shot.UsageId <= 0)
        {
            return;
        }
        try
        {
            var (known, tasks) = await _billing.TryListRelayTasksByUsageAsync(shot.UsageId, cancellationToken).ConfigureAwait(false);
            // When the lookup cannot answer, nothing is voided; the shot keeps its usage for a
            // later check.
            if (!known)
            {
                _logger.Write($"任务 {job.Id}：第 {number} 张 usage={shot.UsageId} 无法确认是否已提交（查询未成功），保持待核对。");
                return;
            }
            // Any listed task with a non-placeholder ID means work exists upstream, so the usage
            // is left for the resume path.
            if (tasks.Any(task => !string.IsNullOrWhiteSpace(task.TaskId)
                && !task.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase)))
            {
                _logger.Write($"任务 {job.Id}：第 {number} 张 usage={shot.UsageId} 已有上游任务，按续查处理。");
                return;
            }
            // Voids first and clears fields only afterward, so a failed void leaves UsageId set
            // and the shot still pending.
            await _billing.VoidAsync(shot.UsageId).ConfigureAwait(false);
            // stateGate is shared with concurrently running shots, so shot fields and Persist are
            // guarded together.
            lock (stateGate)
            {
                shot.UsageId = 0;
                if (shot.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase))
                {
                    shot.TaskId = "";
                }
                Persist();
            }
            _logger.Write($"任务 {job.Id}：第 {number} 张只做了预授权、没有提交，已作废（0 元），可以重新生成。");
        }
        catch (Exception error)
        {
            _logger.Write($"任务 {job.Id}：第 {number} 张 usage={shot.UsageId} 无法确认是否已提交（{error.GetType().Name}），保持待核对。");
        }
    }

    private async Task GenerateClientShootOnceAsync(JobRecord job, ClientShootJobSpec shoot, int index, string outputDirectory,
        string?[] outputs, Exception?[] errors, SemaphoreSlim gate,
        StrongBox<int> completed, object stateGate, Action notifyProgress, bool frozenOutfit, CancellationToken cancellationToken)
    {
        // An index whose output file already exists is treated as done and is not counted again.
        if (!string.IsNullOrWhiteSpace(outputs[index]) && File.Exists(outputs[index]))
        {
            return;
        }
        // The gate is taken outside the try, so a cancelled wait never reaches the finally that
        // releases it.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var shotLease = await _clientShootShots.AcquireAsync(cancellationToken).ConfigureAwait(false);
            var shot = shoot.Shots[index];
            // Records the identity-anchor flag once when the prompt carries the marker text, and
            // persists it.
            if (!shot.IdentityAnchorApplied && shot.Prompt.Contains("IDENTITY ANCHOR — @Image1 is the exact person", StringComparison.Ordinal))
            {
                shot.IdentityAnchorApplied = true;
                Persist();
            }
            // Freeze the Style+Outfit ingredients for a newly submitted shot.
            StyleOutfitBoundPrompt? frozenTransport = null;
            if (frozenOutfit)
            {
                // A frozen submission requires the shot to be unsubmitted, which is why the
                // recovery branch below excludes frozenOutfit.
                StyleOutfitSubmission.RequireUnsubmittedShot(shoot, index);
                frozenTransport = StyleOutfitSubmission.BindShot(shoot, index);
            }
            // For index 2 the file is the output-directory path for shot number 3 plus .jpg.
            var expectedOutput = ImageShotFiles.PathInOutputDirectory(outputDirectory, index + 1, job.Id) + ".jpg";
            if (!frozenOutfit && !string.IsNullOrWhiteSpace(shot.TaskId)
                && !shot.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase))
            {
                // Only a real upstream TaskId is resumed; a successful recovery counts as
                // completed and skips a new submission.
                var recovered = await RecoverSubmittedShotAsync(job, shot, index + 1, expectedOutput, cancellationToken).ConfigureAwait(false);
                if (recovered != null)
                {
                    outputs[index] = recovered;
                    lock (stateGate) completed.Value++;
                    Persist();
                    notifyProgress();
                    return;
                }
            }
            var generator = new FirstFrameGenerator(_http, _billing, _logger.Write);
            // A blank job resolution defaults to 4K.
            generator.Resolution = string.IsNullOrWhiteSpace(job.ImageResolution) ? "4K" : job.ImageResolution!;
            generator.ProviderId = "aiimage-shot";
            generator.ModelId = "image-2.5-sunburst";
            generator.PhotoLineSet = job.PhotoLineSet;
            // One image cannot be rendered at two aspect ratios. Lock a
            // per-shot aspect so the request ratio and the logged size
            // name the same frame.
            var aspect = ClientShootAspect.ForShot(job.AspectRatioOverride, shot.AspectRatio);
            _logger.Write($"任务 {job.Id}：第 {index + 1} 张画幅={aspect}" +
                (string.IsNullOrWhiteSpace(job.AspectRatioOverride)
                    ? (string.IsNullOrWhiteSpace(shot.AspectRatio)
                        ? "（摄影参考不可读，按默认）"
                        : "（跟随摄影参考，已冻结）")
                    : "（用户指定）"));
            var submittedPrompt = frozenTransport?.Prompt ?? shot.Prompt;
            // Shot size / selfie / action lead the prompt; warn the operator
            // when the prompt exceeds the 20,000-character image-line budget
            // so the submitted text is understood, not silently truncated.
            if (submittedPrompt.Length > 20000)
            {
                _logger.Write($"任务 {job.Id}：第 {index + 1} 张提示词 {submittedPrompt.Length} 字符，超过图片线路 20000 字符预算；景别/自拍/动作已放在提示词开头，超长部分不保证被模型读到。");
            }
            var prompt = submittedPrompt;
            // The frozen path takes references and their SHA-256 hashes from the bound media;
            // otherwise hashes stay null and the shot's own references are used.
            var references = frozenTransport?.Media.Select(media => media.Path).ToArray() ?? shot.ReferencePaths;
            var submittedHashes = frozenTransport?.Media.Select(media => media.Sha256).ToArray();
            var produced = await generator.GenerateAsync(prompt, references, expectedOutput,
                aspect, $"{job.Id}-shot{index + 1}", cancellationToken,
                onSubmitted: (taskId, usageId) =>
                {
                    // Persist the upstream identity before status polling.
                    if (usageId > 0)
                    {
                        // A zero usageId does not overwrite one already stored, and the job
                        // binding happens only once a task ID exists.
                        shot.UsageId = usageId;
                    }
                    if (!string.IsNullOrWhiteSpace(taskId))
                    {
                        shot.TaskId = taskId!;
                        _billing.BindCurrentUsageToJob(null, $"{job.Id}-shot{index + 1}");
                    }
                    Persist();
                },
                expectedReferenceHashes: submittedHashes,
                onMaterialsUploaded: attemptReferences => StyleOutfitSubmission.AssertAttemptIsolation(shoot, index, attemptReferences)).ConfigureAwait(false);
            // A missing file becomes an InvalidOperationException, which the catch below records
            // in errors[index].
            if (string.IsNullOrWhiteSpace(produced) || !File.Exists(produced))
            {
                throw new InvalidOperationException($"第 {index + 1} 张拍摄已提交但没有找到本地文件。");
            }
            shot.OutputPath = produced;
            var size = PixelSize(produced);
            _logger.Write($"任务 {job.Id}：第 {index + 1} 张请求画幅={aspect}，实际输出 {size.Width}x{size.Height}");
            outputs[index] = produced;
            // completed counts finished attempts, both successes and failures, so it is a progress
            // count and not a success count.
            lock (stateGate) completed.Value++;
            notifyProgress();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            errors[index] = error;
            lock (stateGate) completed.Value++;
            notifyProgress();
        }
        finally
        {
            // Releasing in finally returns the slot on success, recorded failure and cancellation
            // alike.
            gate.Release();
        }
    }
}
