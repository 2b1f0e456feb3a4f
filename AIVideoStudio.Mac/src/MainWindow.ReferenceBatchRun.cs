/*
 * Submits a reference-photo batch: the selected, not yet submitted batch items (or, if none are
 * selected, the composer's existing images as one item) are crossed with the checked reference
 * images, split into chunks, to build a list of jobs. The cost is quoted through Billing and
 * PhotoDirectorPricing, and the user confirms it in a dialog with thumbnails. After that,
 * PhotoBatchPreparationLoop runs the jobs with bounded concurrency; each job becomes a record with
 * a resolved identity image and imported assets, and is then queued. A session object and epoch
 * captured at the start are checked again after the quote and confirmation awaits and inside each
 * job. A mismatch throws OperationCanceledException, which the run reports as stopped.
 */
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
    /// <summary>
    /// Returns silently while a submission is running or the inputs are not ready; every other
    /// early exit leaves a user-facing message in SubmitError.
    /// </summary>
    private async Task RunReferenceBatchAsync()
    {
        var c = vm.Composer;
        if (c.IsSubmitting || !c.ReferenceBatchInputsReady) return;
        var originalPage = page.Content;
        // Generation, epoch and session are captured once and handed to the run, so later checks
        // compare against the state at the moment the batch started.
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        void EnsureSessionCurrent()
        {
            if (session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)) throw new OperationCanceledException();
        }
        // Item i corresponds to selections[i], which the marking loop at the end relies on; the
        // fallback item has no selection, so nothing is marked in that case.
        var selections = c.PhotoBatchItems.Where(item => item.IsSelected && !item.Submitted).ToArray();
        var items = selections.Select(item => new PhotoBatchUnit(item.Name,
            item.Unit.Paths.ToArray(), item.Unit.CatalogSource, item.Unit.LookBoard)).ToList();
        if (items.Count == 0)
        {
            // Only image paths that still exist on disk are used for the fallback item.
            var fallback = c.AllImagePaths.Where(File.Exists).ToArray();
            if (fallback.Length == 0) { c.SubmitError = "请先选择要拍的商品或模特图。"; return; }
            items.Add(new PhotoBatchUnit("当前款", fallback));
        }
        var reference = c.ReferenceBatchSelectedPaths;
        if (reference.Count == 0) { c.SubmitError = "请至少勾选一张参考图。"; return; }
        if (reference.Any(path => !File.Exists(path)))
        { c.SubmitError = "有参考图文件已丢失，请重新选择参考图目录。"; return; }
        var plan = new PhotoReferenceBatchPlan(c.ImageReplicatePose, c.ReferenceBatchVariations, reference.Count);
        // The summary text shows 30 as the per-job limit that Chunk is given.
        var chunks = plan.Chunk(reference, 30);
        if (chunks.Count == 0) { c.SubmitError = "参考图目录为空，请重新选择。"; return; }
        var jobs = new List<ReferenceBatchJob>();
        // Each item × chunk pair can add one replicate job covering the whole chunk, with Count
        // equal to the chunk size, plus one job per reference. Example: one chunk of 3 references,
        // ReplicateFirst true, Variations 2 gives 1 job of 3 plus 3 jobs of 2, so 4 jobs and 9
        // images. With ReplicateFirst true and Variations 0 there is only the replicate job; with
        // both off there are 3 jobs of 1.
        foreach (var (unit, unitIndex) in items.Select((unit, index) => (unit, index)))
        {
            foreach (var (referenceChunk, chunkIndex) in chunks.Select((chunk, index) => (chunk, index)))
            {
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
        // The source is published in photoBatchOperation, and the finally block clears it only if
        // it still holds this instance. This stops a newer run from being reset by an older one.
        using var operation = new CancellationTokenSource();
        photoBatchOperation = operation;
        var submitted = 0; var failures = 0;
        c.IsSubmitting = true;
        c.SubmitError = "";
        c.SubmitNotice = "";
        try
        {
            // The JSON round trip gives a detached copy of the captured settings, which all
            // concurrent jobs share.
            var settings = System.Text.Json.JsonSerializer.Deserialize<CatalogPhotoBatchSettings>(
                System.Text.Json.JsonSerializer.Serialize(c.CaptureCatalogPhotoBatchSettings()))!;
            var totalImages = jobs.Sum(job => job.Count);
            using var costCancellation = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
            // The price lookup is cancelled after 30 seconds or when the whole operation is
            // cancelled.
            costCancellation.CancelAfter(TimeSpan.FromSeconds(30));
            c.SubmissionStage = "正在核对参考图批量和费用…";
            var unitPrice = await (Billing ?? throw new InvalidOperationException("请登录后核对费用。"))
                .GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst",
                    costCancellation.Token, settings.Photo.Resolution);
            EnsureSessionCurrent();
            // Amounts are in cents: 5 per image, which the summary shows as 0.05 元. For example, 9
            // images add 45, shown as ¥0.45.
            var perUnitFinishFee = settings.Photo.PhotoFinish?.Enabled == true
                ? totalImages * 5 : 0;
            int directorCost = settings.Photo.PhotoCreativeVersion == 1
                ? await PhotoDirectorPricing.QuoteAsync(
                    jobs.Count, plan.PerReference, reference.Count,
                    settings.Photo.IdentitySource, costCancellation.Token)
                : 0;
            EnsureSessionCurrent();
            // The total is in cents; the summary and the confirmation divide by 100 for display.
            var total = unitPrice.CostFor(totalImages) + perUnitFinishFee + directorCost;
            var summary = $"{items.Count} 款 × {reference.Count} 张参考图 × 每张 {plan.PerReference} 张 = {totalImages} 张\n" +
                $"将拆成 {jobs.Count} 个任务（单任务最多 30 张）\n" +
                (settings.Photo.PhotoFinish?.Enabled == true
                    ? $"含后期 {totalImages} 张 × 0.05 元 = ¥{perUnitFinishFee / 100m:0.00}\n" : "") +
                (directorCost > 0 ? $"含导演分析与编排 ¥{directorCost / 100m:0.00}\n" : "") +
                $"合计 ¥{total / 100m:0.00}，确认后开始生成。";
            var preview = new WrapPanel { Name = "ReferenceBatchConfirmationCards" };
            // At most 12 items appear in the preview; an item without paths shows a text
            // placeholder.
            foreach (var unit in items.Take(12))
                preview.Children.Add(Column(
                    unit.Paths.FirstOrDefault() is { } unitPath
                        ? PhotoBatchThumbnail(unitPath)
                        : Text("没有可用图片", 12, "#F2F3F5"),
                    Text(unit.Name, 12, "#F2F3F5")));
            // If the user declines, the method returns, and the finally block still resets the
            // submitting state.
            if (!await ConfirmReferenceBatchAsync(summary, totalImages, total, preview,
                operation.Token, originalPage)) return;
            EnsureSessionCurrent();
            var settingsJson = JsonSerializer.Serialize(c.BuildJobRecord());
            // Per-item counts of queued jobs; jobs run concurrently, so they are incremented with
            // Interlocked.
            var unitTotals = new int[items.Count];
            c.BeginSubmissionProgress(jobs.Count);
            var run = new ReferenceBatchSubmission { window = this, generation = generation, epoch = epoch, session = session,
                originalPage = originalPage, jobs = jobs, composer = c, operation = operation, selections = selections };
            try
            {
                // Concurrency is clamped to 1..8. The counters are copied back in a finally block,
                // so the cancel and error messages still report how many jobs were queued.
                await PhotoBatchPreparationLoop.RunAsync(jobs, PrepareAndEnqueueAsync, run.ReportPreparing, run.ReportCompleted,
                    run.ReportFailure, operation.Token, Math.Clamp(Settings.MaxConcurrentJobs, 1, 8));
            }
            finally { submitted = run.submitted; failures = run.failures; }

            // Builds, prepares and queues the job for one reference chunk; the counters move only
            // after the record is queued.
            async Task PrepareAndEnqueueAsync(int index, ReferenceBatchJob job)
            {
                run.EnsureCurrent();
                var record = PhotoBatchDirectory.CloneTemplate(settingsJson, $"参考图批量 {index + 1}/{jobs.Count} · {job.Unit.Name}");
                record.Id = job.Id;
                record.CatalogSource = job.Unit.CatalogSource;
                record.PhotoTextCompanions = c.PhotoTextCompanions;
                record.WorkDirectory = JobStore.GetWorkDirectory(record.Id);
                settings.Photo.Apply(record, 0);
                settings.Apply(record);
                // ImageGenerationCount is set after the settings are applied, since settings.Apply
                // may overwrite it; the job's own count must win.
                record.ImageGenerationCount = job.Count;
                record.ImageOutfitProductIndex = null;
                record.PhotoCaptureMode = PhotoCaptureMode.FormedSingleImageBatch;
                record.ImageGenerationContractVersion = 2;
                // Replicate jobs get an empty framing plan; other jobs get a plan sized to their
                // image count.
                record.ImageFramingPlan = job.Replicate ? new List<PhotoFraming>() : c.BuildFramingPlan(job.Count).ToList();
                var targetIdentity = await Task.Run(() => ModelPhotoBatchSettings.FindOutfitIdentity(job.Unit.Paths));
                var referenceIdentity = await Task.Run(() => ModelPhotoBatchSettings.FindOutfitIdentity(job.References));
                var specified = settings.Photo.IdentitySource == ModelPhotoIdentitySource.Specified &&
                                !string.IsNullOrWhiteSpace(settings.Photo.AppearancePath) && File.Exists(settings.Photo.AppearancePath);
                var strictIdentity = !job.Replicate;
                // Identity precedence: a specified appearance file that exists, then a face crop
                // of the target's person, then a face crop of the reference's person.
                var modelPath = specified ? settings.Photo.AppearancePath
                    : targetIdentity is not null ? FaceIdentity(targetIdentity, strictIdentity)
                    : referenceIdentity is not null ? FaceIdentity(referenceIdentity, strictIdentity)
                    : null;
                // A replicate job over several references, with no specified or target identity,
                // keeps each reference's own person, so no single model image is used.
                var identityPerReference = job.Replicate && job.References.Count > 1 && !specified && targetIdentity is null;
                if (identityPerReference) modelPath = null;
                var referenceFaceMayBeCovered = false;
                // A head is resolved from the references only when no identity was found and the
                // job is not per-reference.
                if (modelPath is null && targetIdentity is null && !identityPerReference)
                {
                    var head = await ResolveReferenceHeadAsync(job.References, job.Id, operation.Token, "参考图批量", strictIdentity);
                    if (head.IdentityPath is not null)
                    {
                        modelPath = head.IdentityPath;
                        referenceFaceMayBeCovered = head.FaceMayBeCovered;
                    }
                }
                var headless = modelPath is null && targetIdentity is null;
                // Once the specified and target cases are ruled out, a model path that came from a
                // reference is recorded as Specified; without any path the source is Default.
                record.ImageIdentitySource = specified ? ModelPhotoIdentitySource.Specified
                    : targetIdentity is not null ? ModelPhotoIdentitySource.Extract
                    : modelPath is not null ? ModelPhotoIdentitySource.Specified
                    : ModelPhotoIdentitySource.Default;
                // The index of the identity image within the item's paths, falling back to 0 when
                // it cannot be found.
                record.ImageOutfitIdentityIndex = targetIdentity is null ? 0 : Math.Max(0, Array.IndexOf(job.Unit.Paths.ToArray(), targetIdentity));
                record.ImageReplicatePose = job.Replicate;
                record.ImageIdentityPerReference = identityPerReference;
                // Contract version 2 marks strict-identity jobs, which means the non-replicate
                // ones.
                record.ReferenceBatchContractVersion = strictIdentity ? 2 : 0;
                record.ReferenceBatchAnchorPath = null;
                // A model path equal to one of the job's references (by full path, ignoring case)
                // counts as full-reference; anything else counts as a face crop.
                record.ImageIdentitySourceKind = targetIdentity is not null ? "target-person"
                    : string.IsNullOrWhiteSpace(modelPath) ? "headless"
                    : specified ? "specified"
                    : job.References.Any(path => SameReference(path, modelPath)) ? "full-reference" : "reference-face";
                await Task.Run(() => AIVideoStudio.Core.Services.ImageTaskAssets.Import(
                    record, job.Unit.Paths, job.References, Array.Empty<string>(), modelPath, null, job.Count, Logger.Write, settings.Photo.Resolution, null));
                // Checked again after the import, because the run may have been cancelled while
                // assets were copied; a stale record is never queued.
                run.EnsureCurrent();
                // Only non-replicate jobs build a photo contract. Its targets are limited to three
                // existing item images, and its references to those still on disk.
                if (!job.Replicate)
                {
                    var snapshot = CapturePhotoContract(null) with
                    {
                        Targets = job.Unit.Paths.Where(File.Exists).Take(3).ToArray(),
                        References = job.References.Where(File.Exists).ToArray(),
                        ModelPath = modelPath,
                        Headless = headless,
                        Framings = c.BuildFramingPlan(job.Count).ToArray(),
                        CompleteOutfit = job.Unit.LookBoard,
                        LookBoard = job.Unit.LookBoard,
                        ShareSceneObservation = true
                    };
                    await PreparePhotoContractRecordAsync(snapshot, record, operation.Token,
                        text => Logger.Write("参考图批量拍摄合同：" + text),
                        true, referenceFaceMayBeCovered, strictIdentity, false, null, null, null, null, null);
                    run.EnsureCurrent();
                }
                // The record is queued first and counted afterwards, so a failure before this line
                // leaves both counters unchanged.
                c.QueueReferenceBatchRecord(record);
                Interlocked.Increment(ref unitTotals[job.UnitIndex]);
                Interlocked.Increment(ref run.submitted);
            }

            // A face crop of the photo; a replicate job, which keeps the reference's own person,
            // falls back to the whole photo when no face is found.
            string? FaceIdentity(string path, bool strict) =>
                AIVideoStudio.Core.Services.HeadCrop.DeriveFaceOnly(path, Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "cache", "photo-identity"), Logger.Write)
                ?? (strict ? null : path);

            // Compares paths after resolving them to full paths, ignoring case.
            static bool SameReference(string path, string? other) =>
                other is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase);
            // An item is marked submitted if at least one of its jobs was queued, so items with no
            // queued jobs stay selectable for another run.
            for (var i = 0; i < items.Count && i < selections.Length; i++)
                if (unitTotals[i] > 0)
                    c.MarkPhotoBatchSelectionSubmitted(selections[i]);
            // Failures count jobs that were not queued; the jobs already queued are not submitted
            // again.
            c.SubmitNotice = $"已入队 {submitted} 个参考图拍照任务" +
                (failures > 0 ? $"，{failures} 个未入队；已入队部分不会重复。" : "，进度和结果请在任务历史查看。");
            vm.StatusBar = c.SubmitNotice;
        }
        catch (OperationCanceledException) { c.SubmitError = $"参考图批量已停止，已入队 {submitted} 个任务；未提交的任务保持待选状态。"; }
        catch (Exception ex) { c.SubmitError = "参考图批量未完成：" + ex.Message; }
        finally
        {
            // The shared submitting state is reset only when this run still owns
            // photoBatchOperation.
            if (ReferenceEquals(photoBatchOperation, operation))
            {
                photoBatchOperation = null;
                c.IsSubmitting = false;
                c.SubmissionStage = "";
                c.EndSubmissionProgress();
            }
        }
    }
}
