/*
 * Submits two kinds of generation from the main window: a batch of reference-driven video jobs and
 * a single photo shoot. Both flows capture composer inputs before their first await, then run
 * asynchronous preparation under cancellation tokens. They compare page, session and account
 * counters, read with Interlocked, so work started under an older page or account session stops or
 * stays silent instead of writing into the current composer. The video flow freezes a plan, checks
 * references, limits, account scope and price, asks for confirmation, then saves and prepares each
 * job in turn. The photo flow builds one client shoot job, prepares it and enqueues it, tracking
 * its token in photoShootPreparations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns at once while a reference selection or another video batch is running, the batch
    /// window is closed, the composer is submitting or inputs are not ready. A failure on one item
    /// is counted and the loop goes on. Cancellation ends the loop, and jobs already queued keep
    /// running.
    /// </summary>
    private async Task SubmitVideoBatchScreenAsync()
    {
        ComposerViewModel composer = vm.Composer;
        if (batchReferenceSelection is not null || videoBatchOperation is not null || photoBatchWindowClosed || composer.IsSubmitting || !composer.VideoBatchInputsReady) return;
        // Linked to photoScreenLifetime, so closing the photo screen also cancels the batch;
        // `using` disposes it when the method ends, after the finally block runs.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        // Storing the source in videoBatchOperation lets AssertPhotoSession detect, by reference,
        // that a newer batch has replaced this one.
        videoBatchOperation = operation; long generation = Interlocked.Read(ref creationOperationGeneration);
        long epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        // providerEpoch and pricing are only read again in the cancellation log, to show whether
        // the provider or the price changed during the run.
        long providerEpoch = Interlocked.Read(ref videoBatchProviderEpoch);
        var pricing = VideoBatchPricing();
        var session = PhotoBatchSession(); object originalPage = page.Content;
        int queuedCount = 0, failedCount = 0; composer.IsSubmitting = true; composer.SubmitError = ""; composer.SubmitNotice = "";
        try
        {
            try
            {
                // In the loop below, frozen.Selections[index] is read alongside frozen.Plan[index]
                // and receives that item's error.
                PhotoBatchSelection[] selected = composer.VideoBatchItems.Where(x => x.IsSelected && !x.Submitted).ToArray();
                var capturedPlan = composer.CaptureVideoBatchPlan();
                // The catalog source goes through a JSON round trip, and the paths are copied with
                // ToArray, so the plan holds its own objects rather than the composer's.
                SingleVideoBatchItem[] plan = capturedPlan.Select(pair => new SingleVideoBatchItem(
                    new PhotoBatchUnit(pair.Unit.Name, pair.Unit.Paths.ToArray(), pair.Unit.CatalogSource is null ? null : JsonSerializer.Deserialize<CatalogGenerationSource>(JsonSerializer.Serialize(pair.Unit.CatalogSource))),
                    pair.VideoPath, 0)).ToArray();
                // Validate every reused reference before any expensive upload or order work runs.
                foreach (var item in plan.Where(x => x.VideoPath is not null))
                {
                    // A prepared reference video is validated now. A missing one is allowed only
                    // in self-directed mode; otherwise the batch stops before any quote or upload.
                    if (preparedBatchVideos.TryGetValue(item.VideoPath!, out var ready)) ReferenceVideoPreparation.Validate(ready);
                    else if (!composer.IsSelfDirectedVideo)
                        throw new InvalidOperationException("参考视频尚未完成选入，请重新选择后生成。");
                }
                // The template takes the image count of the first unit in the plan.
                var template = composer.CaptureVideoBatchTemplate(plan[0].Unit.Paths.Count);
                // The appearance image path is captured only when a specified model is used;
                // otherwise the field is null.
                string appearance = composer.VideoUsesSpecifiedModel ? composer.AppearanceImage.Path! : null!;
                string owner = vm.CaptureSubmissionOwner(template);
                string templateJson = JsonSerializer.Serialize(template);
                var maxVideoSeconds = ActiveInputLimits.VideoMaxSeconds;
                int imageLimit = Math.Max(1, ActiveMaxReferenceImages);
                var frozen = new FrozenVideoBatch(selected, plan, templateJson, appearance, owner);
                if (plan.Any(item => item.Unit.CatalogSource is { } source && source.AccountScope != CatalogMediaSync.AccountScope(session.Base, session.Account)))
                    throw new InvalidOperationException("搭配来自其他账号，请从当前商品库重新选择。");
                // The +1 counts the appearance image. For example, with a limit of 4, a unit with
                // 4 photos gives 5 > 4 and the whole batch is rejected.
                if (plan.Any(item => item.Unit.Paths.Count + 1 > imageLimit))
                    throw new InvalidOperationException($"每套素材加指定模特最多 {imageLimit} 张。");
                using var accepted = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
                // The quote is bounded to 30 seconds and is also cancelled with the batch. A
                // timeout arrives as OperationCanceledException and is handled by the cancellation
                // catch below.
                accepted.CancelAfter(TimeSpan.FromSeconds(30));
                composer.SubmissionStage = "正在核对批量视频和费用…";
                var quote = await composer.QuoteVideoBatchAsync(plan, accepted.Token);
                // Checked again after the await, because the page or session may have changed
                // while the quote was pending.
                AssertPhotoSession(generation, epoch, operation);
                if (!quote.BalanceSufficient)
                    throw new InvalidOperationException($"余额不足，还差 ¥{quote.ShortfallCent / 100m:0.00}。");
                // Declining returns without a notice; the finally block still clears the
                // submitting state. The confirm dialog gets the session check so it can stop if
                // the session goes stale while it is open.
                if (!await ConfirmVideoBatchAsync(() => AssertPhotoSession(generation, epoch, operation), frozen, quote.TotalCent, operation.Token)) return;
                AssertPhotoSession(generation, epoch, operation);
                for (var index = 0; index < plan.Length; index++)
                {
                    AssertPhotoSession(generation, epoch, operation);
                    var paths = frozen.Plan[index];
                    composer.SubmissionStage = $"准备视频 {index + 1}/{plan.Length}…";
                    JobRecord? record = null;
                    bool preparing = false;
                    try
                    {
                        // Each record is built from the frozen template JSON and this item's
                        // paths, along with its index and the batch size.
                        record = SingleVideoBatchPlanner.CreateRecord(frozen.Template, paths, index, plan.Length, frozen.Appearance);
                        // Self-directed records skip the reference metadata. For the others, the
                        // duration comes from the prepared entry, and the width and height come
                        // from probing the file.
                        if (!record.IsSelfDirectedVideo && paths.VideoPath is not null &&
                            preparedBatchVideos.TryGetValue(paths.VideoPath, out var ready))
                        {
                            ReferenceVideoPreparation.Validate(ready);
                            var media = MediaProbe.Probe(ready.Path);
                            record.PreparedReferenceVideoSha256 = ready.Sha256;
                            record.ReferenceSeconds = ready.DurationSeconds; record.ReferenceWidth = media.Width; record.ReferenceHeight = media.Height;
                        }
                        // The owner captured before the quote is applied here, so an account
                        // switch during the loop does not re-attribute the job.
                        vm.FreezeSubmissionOwner(record, frozen.Owner);
                        record.WorkDirectory = AIVideoStudio.App.Services.JobStore.GetWorkDirectory(record.Id);
                        // The save runs off the UI thread; the session is checked again afterwards
                        // because the page may have changed during the await.
                        await Task.Run(() => AIVideoStudio.App.Services.JobStore.SaveNewJob(record), operation.Token);
                        AssertPhotoSession(generation, epoch, operation);
                        // Set only after the job is saved and the session checked again. A failure
                        // after this point is also reported through RecordFailedJob; a failure
                        // before it only marks the local record.
                        preparing = true;
                        // The callback lets preparation run the same session check between its own
                        // steps.
                        await composer.PrepareVideoBatchRecordAsync(record, frozen.Selections[index], paths.VideoPath, operation.Token, () => AssertPhotoSession(generation, epoch, operation));
                        queuedCount++;
                    }
                    catch (OperationCanceledException) { if (record is not null) { record.Status = JobStatus.Cancelled; record.StatusDetail = "已取消"; record.CompletedAt = DateTimeOffset.Now; } throw; }
                    catch (Exception exception)
                    {
                        if (record is not null) { record.Status = JobStatus.Failed; record.StatusDetail = "提交未完成"; record.ErrorMessage = exception.Message; record.CompletedAt = DateTimeOffset.Now; }
                        if (preparing && record is not null) vm.RecordFailedJob(record);
                        failedCount++;
                        // The error is attached to the selection so the user can see which item
                        // failed.
                        frozen.Selections[index].SetError(exception.Message);
                        Logger.Write("批量视频准备失败：" + exception.Message);
                    }
                }
                // For example, 3 queued and 1 failed gives a notice naming both counts with a
                // prompt to check the failures. With no failures, it points to the task history
                // instead.
                composer.SubmitNotice = $"已入队 {queuedCount} 个视频任务" + (failedCount > 0 ? $"，{failedCount} 个准备失败，请检查后继续。" : "，进度和结果请在任务历史查看。");
                vm.StatusBar = composer.SubmitNotice;
            }
            catch (OperationCanceledException exception)
            {
                // Logs each guard's captured value next to its current value, so the log shows
                // which check stopped the batch.
                Logger.Write("批量视频准备停止：取消=" + operation.IsCancellationRequested +
                             "，页面代次=" + generation + "/" + Interlocked.Read(ref creationOperationGeneration) +
                             "，会话代次=" + epoch + "/" + Interlocked.Read(ref photoBatchSessionEpoch) +
                             "，报价代次=" + providerEpoch + "/" + Interlocked.Read(ref videoBatchProviderEpoch) +
                             "，报价一致=" + (pricing == VideoBatchPricing()) + "。" + exception.Message);
                // Jobs already queued are not withdrawn; only the remaining items stop.
                composer.SubmitError = $"已停止准备后续任务，已入队 {queuedCount} 个任务继续执行；未提交的任务保持待选状态。";
            }
            catch (Exception exception) { composer.SubmitError = "批量视频未完成：" + exception.Message; }
        }
        finally
        {
            // Cleared only if the field still holds this operation. A newer batch that replaced it
            // keeps its own submitting state and stage.
            if (ReferenceEquals(videoBatchOperation, operation))
            {
                videoBatchOperation = null; composer.IsSubmitting = false;
                composer.SubmissionStage = "";
            }
        }
    }

    /// <summary>
    /// Returns false when the route and composer state do not describe a plain photo shoot, so the
    /// caller can handle it another way. Identity mode 2, director mode, pose replication or
    /// library action matches all require a style reference. Returning true means handled,
    /// including the case where the batch window is closed and nothing is submitted.
    /// </summary>
    private async Task<bool> SubmitPhotoAsync()
    {
        ComposerViewModel composer = vm.Composer;
        if (route != "拍照片" || composer.IsProductPhoto || composer.HasPhotoBatch ||
            (composer.ImageIdentityModeIndex == 2 && !composer.HasPhotoStyleReference ||
             !composer.HasPhotoStyleReference && (composer.UseImageDirectorMode || composer.ImageReplicatePose ||
              composer.CaptureLibraryActionMatchCount() > 0)))
            return false;
        if (photoBatchWindowClosed) return true;
        // Buyer-show inputs are read before the first await. They are cleared only after a
        // successful enqueue.
        BuyerShowPending? pending = composer.PendingBuyerShow; string? showStyle = composer.BuyerShowStyling;
        string identityGender = composer.AppearanceModelGender;
        IReadOnlyList<PhotoFraming>? showFraming = composer.BuyerShowFramingPlan;
        IReadOnlyList<string>? showActions = composer.BuyerShowFixedActionPaths;
        PhotoContractSnapshot? seed = CapturePhotoContract();
        // With no target images there is nothing to shoot, so the caller handles the request
        // instead.
        if (seed.Targets.Length == 0) return false;
        // While this token is in the set, any later submission makes
        // PhotoSubmissionOwnsCurrentWorkspace false for this one. The finally block removes it.
        using var operation = new CancellationTokenSource(); photoShootPreparations.Add(operation);
        var session = PhotoBatchSession(); long epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        composer.SubmitError = ""; composer.SubmitNotice = "";
        composer.SubmissionStage = "正在准备拍摄…";
        Logger.Write("照片提交：点击开始生成 · " + CrashDiagnostics.Memory());
        var preparing = new SubmissionFeedbackViewModel(seed.Template.Title);
        // The feedback entry is updated even when it is not shown, which keeps the later updates
        // simple.
        if (composer.EnableSubmissionFeedback) composer.SubmissionFeedbacks.Insert(0, preparing);
        JobRecord? prepared = null;
        try
        {
            var contract = await ChoosePhotoContractIdentityAsync(seed, operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            Logger.Write("照片提交：开始准备人物与参考图 · " + CrashDiagnostics.Memory());
            // A null contract means the identity choice was abandoned, so it is handled as a
            // cancellation.
            if (contract is null) throw new OperationCanceledException(operation.Token);
            prepared = contract.Template; prepared.Status = JobStatus.Queued; prepared.StatusDetail = "正在分析人物和服装…"; prepared.WorkDirectory = AIVideoStudio.App.Services.JobStore.GetWorkDirectory(prepared.Id);
            // A look board also counts as a complete outfit target. Private style inputs are
            // hidden when the style reference is public and the user is not signed in as admin.
            prepared.ClientShoot = new ClientShootJobSpec { TargetPaths = contract.Targets.ToList(), CompleteOutfitTarget = contract.CompleteOutfit || contract.LookBoard,
                LookBoardTarget = contract.LookBoard,
                HidePrivateStyleInputs = contract.Template.PhotoStyleReference?.IsPublic == true && !CloudAdmin.IsSignedInAsAdmin(Settings),
                PublicStylePreviewPath = contract.PublicPreview,
                InputGroups = ClientShootJobSpec.BuildInputGroupsFromReferences(contract.Targets.Concat(contract.References).Concat(contract.Backgrounds).Concat(contract.ModelPath is null ? Array.Empty<string>() : new[] { contract.ModelPath }).ToArray(), contract.Targets, contract.References, contract.ModelPath, null, "风格/摄影参考", contract.PublicPreview,
                    contract.Template.PhotoStyleReference?.IsPublic == true && !CloudAdmin.IsSignedInAsAdmin(Settings), null, null, null, contract.Backgrounds, null, null) };
            // Registration links the feedback entry and the cancellation source to the job, which
            // lets the composer cancel or update it while it prepares; the finally block
            // unregisters it.
            composer.RegisterClientShootFeedback(prepared, preparing); composer.RegisterClientShootPreparation(prepared, operation);
                vm.RegisterClientShootPreparing(prepared);
                Logger.Write("照片提交：进入作者/方案生成 · " + CrashDiagnostics.Memory());
                await PreparePhotoContractRecordAsync(contract, prepared, operation.Token, message => preparing.Message = message, buyerShow: pending, buyerShowLegacyStyling: showStyle, buyerShowGender: identityGender, buyerShowFramings: showFraming, buyerShowActions: showActions);
                operation.Token.ThrowIfCancellationRequested();
                Logger.Write("照片提交：方案已生成，准备提交 · " + CrashDiagnostics.Memory());
                // The buyer-show fields are cleared after enqueueing so they do not carry into the
                // next shoot.
                vm.EnqueueClientShoot(prepared); composer.BuyerShowStyling = null; composer.BuyerShowFramingPlan = null; composer.BuyerShowFixedActionPaths = null; composer.PendingBuyerShow = null;
                string submitMessage = $"拍摄已提交：{prepared.ImageGenerationCount} 张已加入生成队列，可在任务历史查看。";
                // The composer and status bar are written only if this submission still owns the
                // workspace. The feedback entry is always updated.
                if (PhotoSubmissionOwnsCurrentWorkspace(session, epoch, operation))
                {
                    composer.SubmitNotice = submitMessage;
                    vm.StatusBar = submitMessage;
                }
                preparing.IsBusy = false;
                preparing.StatusTitle = "任务已提交";
                preparing.Message = submitMessage;
        }
        catch (OperationCanceledException)
        {
            // A job already built is marked cancelled and pushed to the composer. Otherwise the
            // feedback entry alone reports the cancellation.
            if (prepared is not null) { prepared.Status = JobStatus.Cancelled; prepared.StatusDetail = "已取消"; prepared.CompletedAt = DateTimeOffset.Now; composer.UpdateClientShootPreparing(prepared); }
            if (PhotoSubmissionOwnsCurrentWorkspace(session, epoch, operation)) composer.SubmitError = "拍摄已取消，没有提交生成。";
            if (prepared is not null) preparing.Update(prepared, DateTimeOffset.UtcNow);
            else preparing.Fail("拍摄已取消，没有提交生成。");
        }
        catch (Exception exception)
        {
            // On failure, the job is marked failed with the exception message, and the full
            // exception is logged.
            if (prepared is not null) { prepared.Status = JobStatus.Failed; prepared.StatusDetail = "准备失败"; prepared.ErrorMessage = exception.Message; prepared.CompletedAt = DateTimeOffset.Now; composer.UpdateClientShootPreparing(prepared); }
            string message = "拍摄准备失败：" + exception.Message;
            if (PhotoSubmissionOwnsCurrentWorkspace(session, epoch, operation)) composer.SubmitError = message;
            preparing.Fail(message); Logger.Write("Mac 拍摄合同失败：" + exception);
        }
        finally
        {
            if (prepared is not null) composer.UnregisterClientShootPreparation(prepared, operation);
            photoShootPreparations.Remove(operation);
            // Clears the stage only if no newer submission owns the composer, so that submission's
            // stage text is not lost.
            if (PhotoSubmissionOwnsCurrentWorkspace(session, epoch, operation)) composer.SubmissionStage = "";
        }
        return true;
    }

    // The video batch started under this page generation and session epoch is still the one
    // running; otherwise its remaining steps stop as cancelled.
    private void AssertPhotoSession(long generation, long epoch, CancellationTokenSource operation)
    {
        // Runs after each await in the video batch. Throwing OperationCanceledException with the
        // batch token sends every stop reason through the same cancellation handling.
        if (operation.IsCancellationRequested || !ReferenceEquals(videoBatchOperation, operation)
            || generation != Interlocked.Read(ref creationOperationGeneration)
            || epoch != Interlocked.Read(ref photoBatchSessionEpoch))
            throw new OperationCanceledException(operation.Token);
    }

    // A photo submission may write to the composer only while its account session and epoch are
    // current, the batch window is open and no other submission has started since.
    private bool PhotoSubmissionOwnsCurrentWorkspace((string Base, string Account, string Sub, int? Id) session, long epoch, CancellationTokenSource operation) =>
        !photoBatchWindowClosed && session == PhotoBatchSession() && epoch == Interlocked.Read(ref photoBatchSessionEpoch)
        && photoShootPreparations.All(other => ReferenceEquals(other, operation));
}
