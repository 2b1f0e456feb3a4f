using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.App;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private async Task RunReferenceBatchAsync()
    {
        var c = vm.Composer;
        if (c.IsSubmitting || !c.ReferenceBatchInputsReady) return;
        var originalPage = page.Content;
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        void EnsureSessionCurrent()
        {
            if (!IsSessionCurrent(session)) throw new OperationCanceledException();
        }
        var selections = c.PhotoBatchItems.Where(item => item.IsSelected && !item.Submitted).ToArray();
        var items = selections.Select(item => new PhotoBatchUnit(item.Name,
            item.Unit.Paths.ToArray(), item.Unit.CatalogSource, item.Unit.LookBoard)).ToList();
        // With nothing selected or everything already submitted, the composer's current images
        // that still exist on disk become a single unit, so a batch can run without the batch
        // list.
        if (items.Count == 0)
        {
            var fallback = c.AllImagePaths.Where(File.Exists).ToArray();
            if (fallback.Length == 0) { c.SubmitError = "请先选择要拍的商品或模特图。"; return; }
            items.Add(new PhotoBatchUnit("当前款", fallback));
        }
        var reference = c.ReferenceBatchSelectedPaths;
        if (reference.Count == 0) { c.SubmitError = "请至少勾选一张参考图。"; return; }
        if (reference.Any(path => !File.Exists(path)))
        { c.SubmitError = "有参考图文件已丢失，请重新选择参考图目录。"; return; }
        var plan = new PhotoReferenceBatchPlan(c.ImageReplicatePose, c.ReferenceBatchVariations, reference.Count);
        // Reference images are split into chunks of at most 30 per job; the summary text tells the
        // user the same limit. An empty chunk list is treated as an empty reference folder and
        // stops before pricing.
        var chunks = plan.Chunk(reference, 30);
        if (chunks.Count == 0) { c.SubmitError = "参考图目录为空，请重新选择。"; return; }
        var jobs = new List<ReferenceBatchJob>();
        foreach (var (unit, unitIndex) in items.Select((unit, index) => (unit, index)))
        {
            foreach (var (referenceChunk, chunkIndex) in chunks.Select((chunk, index) => (chunk, index)))
            {
                // For every unit and every chunk, a replicate-first job covers the whole chunk
                // with one image per reference. Variation jobs take one reference each and ask for
                // plan.Variations images. When neither replicate nor variations is set, each
                // reference still gets one single-image job, so a chunk never produces zero jobs.
                if (plan.ReplicateFirst)
                    jobs.Add(new ReferenceBatchJob(Guid.NewGuid().ToString("N"), unit, unitIndex,
                        referenceChunk, chunkIndex, true, referenceChunk.Count));
                if (plan.Variations > 0)
                    foreach (var path in referenceChunk)
                        jobs.Add(new ReferenceBatchJob(Guid.NewGuid().ToString("N"), unit, unitIndex,
                            [path], chunkIndex, false, plan.Variations));
                else if (!plan.ReplicateFirst)
                    foreach (var path in referenceChunk)
                        jobs.Add(new ReferenceBatchJob(Guid.NewGuid().ToString("N"), unit, unitIndex,
                            [path], chunkIndex, false, 1));
            }
        }
        if (jobs.Count == 0) { c.SubmitError = "没有可提交的参考图任务。"; return; }
        using var operation = new CancellationTokenSource();
        photoBatchOperation = operation;
        var submitted = 0; var failures = 0;
        c.IsSubmitting = true;
        c.SubmitError = "";
        c.SubmitNotice = "";
        try
        {
            // Serializing and deserializing the captured settings gives this run its own copy, so
            // edits in the composer while pricing or confirming do not change what gets billed or
            // queued.
            var settings = System.Text.Json.JsonSerializer.Deserialize<CatalogPhotoBatchSettings>(
                System.Text.Json.JsonSerializer.Serialize(c.CaptureCatalogPhotoBatchSettings()))!;
            var totalImages = jobs.Sum(job => job.Count);
            using var costCancellation = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
            // Pricing has its own 30 second limit, linked to the operation, so a slow quote fails
            // the run without stopping the main token.
            costCancellation.CancelAfter(TimeSpan.FromSeconds(30));
            c.SubmissionStage = "正在核对参考图批量和费用…";
            var unitPrice = await (Billing ?? throw new InvalidOperationException("请登录后核对费用。"))
                .GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst",
                    costCancellation.Token, settings.Photo.Resolution);
            // After each await, the session check throws OperationCanceledException when the photo
            // batch session has moved on. The shared catch then reports a stopped batch instead of
            // queuing for a session that is gone.
            EnsureSessionCurrent();
            // Finish fees are counted in cents, 5 per image. For example, 120 images add 600,
            // shown as ¥6.00 after dividing by 100.
            var perUnitFinishFee = settings.Photo.PhotoFinish?.Enabled == true
                ? totalImages * 5 : 0;
            int directorCost = settings.Photo.PhotoCreativeVersion == 1
                ? await PhotoDirectorPricing.QuoteAsync(
                    jobs.Count, plan.PerReference, reference.Count,
                    settings.Photo.IdentitySource, costCancellation.Token)
                : 0;
            EnsureSessionCurrent();
            // All parts are in cents. A unit price giving 2400 for 120 images, plus a 600 finish
            // fee and a 0 director cost, totals 3000, shown as ¥30.00.
            var total = unitPrice.CostFor(totalImages) + perUnitFinishFee + directorCost;
            var summary = $"{items.Count} 款 × {reference.Count} 张参考图 × 每张 {plan.PerReference} 张 = {totalImages} 张\n" +
                $"将拆成 {jobs.Count} 个任务（单任务最多 30 张）\n" +
                (settings.Photo.PhotoFinish?.Enabled == true
                    ? $"含后期 {totalImages} 张 × 0.05 元 = ¥{perUnitFinishFee / 100m:0.00}\n" : "") +
                (directorCost > 0 ? $"含导演分析与编排 ¥{directorCost / 100m:0.00}\n" : "") +
                $"合计 ¥{total / 100m:0.00}，确认后开始生成。";
            var preview = new WrapPanel { Name = "ReferenceBatchConfirmationCards" };
            // The preview shows at most 12 units. A unit with no paths gets a text placeholder
            // instead of a thumbnail.
            foreach (var unit in items.Take(12))
                preview.Children.Add(Column(
                    unit.Paths.FirstOrDefault() is { } unitPath
                        ? PhotoBatchThumbnail(unitPath)
                        : Text("没有可用图片", 12, "#F2F3F5"),
                    Text(unit.Name, 12, "#F2F3F5")));
            // Declining returns before IsSubmitting is cleared in the finally block, which is
            // keyed on photoBatchOperation, so nothing has been queued at that point.
            if (!await ConfirmReferenceBatchAsync(summary, preview, totalImages, total,
                originalPage, operation.Token)) return;
            EnsureSessionCurrent();
            // The job record is serialized once, after confirmation, and shared by every prepared
            // job.
            var settingsJson = JsonSerializer.Serialize(c.BuildJobRecord());
            var unitTotals = new int[items.Count];
            c.BeginSubmissionProgress(jobs.Count);
            await PhotoBatchPreparationLoop.RunAsync(jobs, PrepareAndEnqueueAsync,
                (_, job) => HandleReferenceBatchPrepared(job, null, ref submitted, ref failures,
                    unitTotals, settingsJson),
                (_, exception) => HandlePhotoBatchPreparationFailure(exception),
                (_, exception) => HandleReferenceBatchPreparationFailure(exception, ref failures),
                maxConcurrency: Math.Clamp(Settings.MaxConcurrentJobs, 1, 8), ct: operation.Token);
            // unitTotals is indexed like items. The length bound keeps the fallback unit, which
            // has no selection, from being marked. A selection is marked only when at least one of
            // its jobs was counted.
            for (var i = 0; i < items.Count && i < selections.Length; i++)
                if (unitTotals[i] > 0)
                    c.MarkPhotoBatchSelectionSubmitted(selections[i]);
            c.SubmitNotice = $"已入队 {submitted} 个参考图拍照任务" +
                (failures > 0 ? $"，{failures} 个未入队；已入队部分不会重复。" : "，进度和结果请在任务历史查看。");
            vm.StatusBar = c.SubmitNotice;
        }
        catch (OperationCanceledException) { c.SubmitError = $"参考图批量已停止，已入队 {submitted} 个任务；未提交的任务保持待选状态。"; }
        catch (Exception ex) { c.SubmitError = "参考图批量未完成：" + ex.Message; }
        finally
        {
            // Submission state is reset only while this run still owns photoBatchOperation. If a
            // newer run has replaced it, that run's progress state is left alone.
            if (ReferenceEquals(photoBatchOperation, operation))
            {
                photoBatchOperation = null;
                c.IsSubmitting = false;
                c.SubmissionStage = "";
                c.EndSubmissionProgress();
            }
        }
    }

    /// <summary>Runs the receipt's audited grid or the visible selection for the
    /// currently selected single-video generator.</summary>
    private async Task RunSingleVideoBatchAsync()
    {
        var c = vm.Composer;
        if (c.IsSubmitting) return;
        var originalPage = page.Content;
        var generation = Interlocked.Read(ref creationOperationGeneration);
        SingleVideoBatchItem[] items;
        try
        {
            items = c.BuildSingleVideoBatchSelection();
        }
        catch (Exception ex) { c.SubmitError = ex.Message; return; }
        // An empty selection means every combination was already submitted, so nothing is priced.
        if (items.Length == 0) { c.SubmitError = "当前组合已提交过，请选择其他参数。"; return; }

        var summaryCopy = c.QuickSingleVideoBatchAxes;
        using var operation = new CancellationTokenSource();
        using var costCancellation = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
        // The cost request is limited by the shared request timeout and is also cancelled with the
        // operation.
        costCancellation.CancelAfter(DeleteAccountFlow.RequestTimeout);
        photoBatchOperation = operation;
        c.IsSubmitting = true;
        c.SubmitError = "";
        c.SubmitNotice = "正在核对批量费用…";
        var submitted = 0;
        var failures = 0;
        try
        {
            var breakdown = await (Billing ?? throw new InvalidOperationException("请登录后核对费用。"))
                .GetBatchCostAsync(items, costCancellation.Token);
            // When the creation generation has changed, for example after switching pages, the run
            // ends quietly without touching the composer.
            if (Interlocked.Read(ref creationOperationGeneration) != generation) return;
            // The quote is checked against the current submission before the dialog opens, then
            // matched again after confirmation. If cost or task count changed in between, nothing
            // starts.
            if (!VideoBatchQuote.TryEvaluate(c.SingleVideoBatchSubmissionAt(
                    Interlocked.Read(ref photoBatchSessionEpoch)), breakdown))
            {
                c.SubmitError = "费用或任务数量已改变，本次未开始生成；请重新确认后再提交。";
                return;
            }
            var confirmed = new StackPanel { Spacing = 8 };
            confirmed.Children.Add(Modal.Title("确认本单批量组合"));
            confirmed.Children.Add(Text(
                $"组合数：{breakdown.Quantity} 条 × 每条 {breakdown.PerUnitCostYuan:0.00} 元 = {breakdown.TotalCostYuan:0.00} 元\n{summaryCopy}",
                12, "#C9CBD1"));
            if (breakdown.HasImages)
            {
                var previews = new WrapPanel { ItemSpacing = 4 };
                foreach (var path in items.Select(item => item.ImagePath).Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => path!).Distinct().Take(24))
                    if (File.Exists(path))
                        previews.Children.Add(SmallImage(path, 54, 74));
                // Fewer readable previews than referenced images means some files are missing.
                // Only when every referenced image is shown, but the 24-item cap hides distinct
                // ones, is the truncation note shown instead.
                if (previews.Children.Count < breakdown.ImageCount)
                    confirmed.Children.Add(Field("图片引用", "部分历史图片文件不可读；生成时将按参考能力的确定策略跳过。"));
                else if (previews.Children.Count < breakdown.DistinctImageCount)
                    confirmed.Children.Add(Field("预览范围", "仅显示前 24 张；生成任务仍使用全部已选图片。"));
                if (previews.Children.Count > 0) confirmed.Children.Add(previews);
            }
            confirmed.Children.Add(Field("配置保存", "默认保存全局设置和每张图片旁边的 .videoflow.json；模型平台和密钥按全局保存。"));
            confirmed.Children.Add(Field("显存保险", "由视频引擎自主决定；这里列出最终分辨率与残帧修正边界。"));
            confirmed.Children.Add(Text("本按钮不会使用上一单次视频生成任务的音频；只有全局透传基础音轨是明确的音频来源。", 11, "#9EB7C9"));
            confirmed.Children.Add(new CheckBox { Content = "同意上述音频限制", FontSize = 12 }
                .With(checkBox => checkBox.Bind(CheckBox.IsCheckedProperty,
                    c.GetObservable(ComposerViewModel.SingleVideoBatchAudioNoticeAcceptedProperty))));
            confirmed.Children.Add(new CheckBox { Content = "我确认逐项审阅下方完整任务列表，并同意对此批任务付费", FontSize = 12 }
                .With(checkBox => checkBox.Bind(CheckBox.IsCheckedProperty,
                    c.GetObservable(ComposerViewModel.SingleVideoBatchProductionConfirmedProperty))));
            var confirmation = new ScrollViewer
            {
                Content = confirmed, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, MaxHeight = 560,
            };
            // The confirm button is enabled only when both bound checkboxes are ticked.
            var ok = await Confirm("确认批量提交", confirmation,
                "确认并提交", "取消", operation.Token,
                () => c.SingleVideoBatchAudioNoticeAccepted && c.SingleVideoBatchProductionConfirmed);
            if (Interlocked.Read(ref creationOperationGeneration) != generation) return;
            if (!ok)
            {
                // The page is reassigned only when it still shows the page captured at the start,
                // so a page opened in the meantime is kept.
                if (ReferenceEquals(page.Content, originalPage)) page.Content = originalPage;
                return;
            }
            // A short cancellable delay lets the dialog close before the submission state is read
            // again.
            await Task.Delay(32, operation.Token);
            if (Interlocked.Read(ref creationOperationGeneration) != generation) return;
            var batchSubmission = c.SingleVideoBatchSubmissionAt(Interlocked.Read(ref photoBatchSessionEpoch));
            // A missing submission for the current epoch ends the run without an error message.
            if (!batchSubmission.HasValue) return;
            if (!VideoBatchQuote.Matches(batchSubmission.Value, breakdown))
            {
                c.SubmitError = "费用或任务数量已改变，本次未开始生成；请重新确认后再提交。";
                return;
            }
            c.SubmissionStage = "正在提交批量任务…";
            c.BeginSubmissionProgress(items.Length);
            var settings = JsonSerializer.Deserialize<VideoBatchSidecarSettings>(
                JsonSerializer.Serialize(c.CaptureVideoBatchSidecarSettings()))!;
            (c.SingleVideoSubmittedDraftHash, _) = await AIVideoStudio.App.Services.ApiService
                .SubmitSingleVideoBatchAsync(items, settings, operation.Token, observe: (_, job) =>
                    {
                        // Callbacks can arrive off the UI thread, so each one posts to the
                        // dispatcher and drops its update when the generation has changed.
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (Interlocked.Read(ref creationOperationGeneration) != generation) return;
                            SafeRefresh(c.Tasks.Enqueue(job));
                            c.SubmitNotice = $"已入队 {VideoBatchQueueProgress.Completed} 个视频任务";
                        });
                    }, completed: progress => Dispatcher.UIThread.Post(() =>
                    {
                        if (Interlocked.Read(ref creationOperationGeneration) != generation) return;
                        if (progress.Completed >= items.Length)
                            c.SubmissionStage = "";
                        c.SubmitCompleted = progress.Completed;
                        c.SubmitFailures = progress.Failures;
                    }),
                    captureOutcome: captured => Dispatcher.UIThread.Post(() =>
                    {
                        if (Interlocked.Read(ref creationOperationGeneration) != generation) return;
                        switch (captured.Kind)
                        {
                            case VideoBatchCaptureOutcomeKind.Captured:
                                // submitted and failures are changed only inside posted UI-thread
                                // callbacks, which keeps the counts from being updated on two
                                // threads at once.
                                submitted++;
                                break;
                            case VideoBatchCaptureOutcomeKind.PreparationFailed:
                                failures++;
                                break;
                        }
                        if (captured.Selection is not null)
                            c.MarkSingleVideoBatchItemSubmitted(captured.Selection.Value);
                        SafeRefresh(c.Tasks.Reload());
                    }),
                    prepared: _ => Dispatcher.UIThread.Post(() =>
                    {
                        if (Interlocked.Read(ref creationOperationGeneration) == generation)
                            c.SubmitError = "";
                    }));
            // Both the notice and the catch messages report the count of captured jobs at that
            // moment. Unsubmitted combinations stay selectable.
            c.SubmitNotice = $"已入队 {submitted} 个视频任务" + (failures > 0 ? $"，{failures} 个未入队" : "");
            vm.StatusBar = c.SubmitNotice;
            SafeRefresh(c.Tasks.Reload());
        }
        catch (OperationCanceledException) { c.SubmitError = $"批量已停止，已入队 {submitted} 个任务；未提交的组合保持待选状态。"; }
        catch (HttpRequestException)
        {
            c.SubmitError = $"批量未完成：本机 AI 视频服务暂不可用，已入队 {submitted} 个任务；未提交的组合保持待选状态。";
        }
        catch (Exception ex) { c.SubmitError = "批量未完成：" + ex.Message; }
        finally
        {
            // Unlike the photo path, the flags here are always cleared, even when another run now
            // owns photoBatchOperation.
            if (ReferenceEquals(photoBatchOperation, operation)) photoBatchOperation = null;
            c.IsSubmitting = false;
            c.SubmissionStage = "";
            c.EndSubmissionProgress();
        }
    }
}
