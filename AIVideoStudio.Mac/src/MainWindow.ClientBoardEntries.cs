/*
 * Starts a batch of client-board generation jobs, one per garment colour selection, and prepares a
 * chosen reference video for submission. StartClientBoardEntriesAsync first validates the login
 * and the selections. It then checks the owner's latest batch history, either to block selections
 * that are still running or to vet a retry of failed slots. Next it registers every job,
 * cancelling the ones already registered if registration throws, and runs all jobs concurrently
 * through StartClientBoardJobAsync. The jobs share cloud clients, two semaphores and a cached
 * model task. Ownership and commit callbacks compare the owner key and photoBatchSessionEpoch
 * captured at the start against their current values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private async Task<JobRecord[]> StartClientBoardEntriesAsync(
        string styleId,
        ClientBoardBatchSelection[] selections,
        string? originalBatch,
        LibraryModel? selectedModel,
        string gender,
        string styleName,
        Action<string>? progress = null,
        IReadOnlyDictionary<string, string>? retryOf = null,
        string? groupId = null,
        string? groupName = null)
    {
        // Each selection gets its own copy of its SourceIds array, so later edits to the caller's
        // arrays cannot reach the batch.
        selections = selections.Select(item => item with { SourceIds = item.SourceIds.ToArray() }).ToArray();
        var settings = App.Services.CloneCurrentSettings();
        // The endpoint is overridden once here, so history lookup, batch items and all three cloud
        // clients use the same base URL.
        settings.CloudBaseUrl = ModelBaseUrl;
        var token = settings.CloudAccountToken;
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("登录已失效，请重新登录。");
        // The stamp and epoch are captured before any await, so the callbacks below compare
        // against the state at submission.
        var stamp = ClientBoardStamp(settings);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var ownerKey = vm.ClientBoardOwnerKey;
        if (string.IsNullOrWhiteSpace(ownerKey)) throw new InvalidOperationException("登录身份不完整，请重新登录后再批量生成。");
        // Selection IDs must be unique under ordinal comparison, and each selection needs a
        // garment and non-blank, distinct source IDs. For example, two selections both with
        // SelectionId "red" give a distinct count of 1 against a length of 2, so the call throws.
        if (selections.Length == 0 || selections.Select(item => item.SelectionId).Distinct(StringComparer.Ordinal).Count() != selections.Length
            || selections.Any(item => string.IsNullOrWhiteSpace(item.GarmentId) || item.SourceIds.Length == 0 || item.SourceIds.Any(string.IsNullOrWhiteSpace) || item.SourceIds.Distinct(StringComparer.Ordinal).Count() != item.SourceIds.Length))
            throw new InvalidOperationException("所选商品颜色或来源不完整，请重新预览。");
        // Cancelling the window lifetime also cancels this batch; the linked source is disposed
        // when the method returns.
        using var batchLifetime = CancellationTokenSource.CreateLinkedTokenSource(clientBoardWindowLifetime!.Token);
        var records = ClientBoardBatchHistory.Latest(vm.Jobs.Select(item => item.Record), ownerKey, null, settings.CloudBaseUrl);
        var regeneratedJobs = new Dictionary<string, JobRecord>(StringComparer.Ordinal);
        if (originalBatch is null)
        {
            // For a new batch, the whole call throws if any chosen selection's latest record is
            // still submitting, generating or of unknown outcome.
            if (records.Any(item => selections.Any(selection => selection.SelectionId == item.ClientBoard!.Batch!.SelectionId)
                && item.ClientBoard!.Batch!.State is ClientBoardBatchState.Submitting or ClientBoardBatchState.Generating or ClientBoardBatchState.OutcomeUnknown))
                throw new InvalidOperationException("所选商品颜色仍在生成或确认原结果，请先查询原批次；其他颜色可以继续生成。");
        }
        else
        {
            foreach (var selection in selections)
            {
                // Retry exactly the failed slot inside the same source batch.
                var original = records.SingleOrDefault(item => item.ClientBoard?.Batch?.SelectionId == selection.SelectionId);
                // Each retried selection must have exactly one latest record, because
                // SingleOrDefault throws on more than one. retryOf must map the selection to that
                // record's ID, and the record must be FAILED with the same style and group;
                // otherwise the call throws before anything is registered.
                if (original is null
                    || retryOf is null
                    || !retryOf.TryGetValue(selection.SelectionId, out var expectedLastId)
                    || expectedLastId != original.Id
                    || ClientBoardBatchHistory.State(original) != "FAILED"
                    || original.ClientBoard!.Batch!.SourceStyleId != styleId
                    || original.ClientBoard.Batch.GroupId != groupId)
                    throw new InvalidOperationException("重试项已变化或仍在确认原结果，请刷新批次后再确认费用。");
                regeneratedJobs.Add(selection.SelectionId, original);
            }
        }
        // A retry reuses the original batch ID; a new batch gets a 32-hex-digit GUID.
        var batchId = originalBatch ?? Guid.NewGuid().ToString("N");
        var jobs = new List<(ClientBoardBatchSelection Selection, JobRecord Job)>();
        void ProgressHandler() => SignalClientBoardProgress();
        // The progress handler stays subscribed for the whole run and is signalled once at once;
        // the outer finally unsubscribes it.
        App.Services.SettingsChanged += ProgressHandler;
        try
        {
        ProgressHandler();
        try
        {
        foreach (var selection in selections)
        {
            var original = regeneratedJobs.GetValueOrDefault(selection.SelectionId);
            // The attempt number is the original's attempt plus one, so a first submission is
            // attempt 1, and a retry also links the original job's ID.
            var item = new ClientBoardBatchItem(batchId, styleId, groupId, groupName, selection.Name, selection.SelectionId, selection.Color, (original?.ClientBoard?.Batch?.Attempt ?? 0) + 1, original?.Id, settings.CloudBaseUrl);
            jobs.Add((selection, RegisterClientBoard(selection.GarmentId, styleId, styleName, selection.SourceIds, selectedModel, gender, "AUTO", 1, 1, batchItem: item)));
        }
        }
        catch
        {
            // If registration throws partway, every job registered so far is marked cancelled and
            // dropped from clientBoardOwners, so nothing half-registered is submitted; the
            // exception is then rethrown.
            foreach (var pair in jobs)
            {
                pair.Job.Status = JobStatus.Cancelled;
                pair.Job.ErrorMessage = "本批次登记未完成，未提交出图。";
                vm.RefreshClientBoardJob(pair.Job);
                clientBoardOwners.Remove(pair.Job.Id);
            }
            throw;
        }
        var http = StyleLibraryHttpClient ?? App.Services.HttpClient;
        var garments = new CloudGarmentClient(http, settings.CloudBaseUrl, token, Path.Combine(AppPaths.RootDirectory, "garment-cache", "client-batch"));
        var styles = new CloudStyleLibraryClient(http, settings.CloudBaseUrl, token, Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
        var models = new CloudModelLibraryClient(http, settings.CloudBaseUrl, token, Path.Combine(AppPaths.RootDirectory, "model-cache"));
        Task<PreparedModel>? modelTask = null;
        // Both gates take the same settings-derived limit and are shared by every job in this
        // batch.
        using var preparationGate = new SemaphoreSlim(BoardConcurrencyPolicy.Limit(settings));
        using var generationGate = new SemaphoreSlim(BoardConcurrencyPolicy.Limit(settings));
        await Task.WhenAll(jobs.Select(async entry =>
        {
            var job = entry.Job;
            // The per-selection limiter factory uses the video standardization limiter when the
            // upload mode is non-zero and one exists. Otherwise it splits the adaptive limit, for
            // example a limit of 5 gives standardization min(3, 5) = 3.
            var selectionLimiter = vm.ClientBoardBatchLimiter(entry.Selection.SelectionId, () => {
                if (vm.UploadSourceMode != 0 && VideoStandardizationLimiter(selectedModel!) is { } videoLimiter) return videoLimiter.Batch;
                var adaptive = BoardConcurrencyPolicy.Limit(App.Services.Settings.BoardConcurrency);
                return new AdaptiveSplitLimiter(adaptive, Math.Min(3, adaptive));
            });
            var reference = await clientBoardReferenceTasks.Task.ConfigureAwait(false);
            var preparation = new ClientBoardPreparationGate();
            // The initial preparation limit is the number of free slots in the preparation gate at
            // this moment.
            preparation.Limiter = new AdaptiveSplitLimiter(preparationGate.CurrentCount, 1);
            await StartClientBoardJobAsync(
                job,
                selectionLimiter.Extraction,
                selectionLimiter.Standardization,
                preparationGate,
                generationGate,
                (extract, standardize) => {
                    // The key combines endpoint, account storage segment and garment. Jobs for the
                    // same garment under one account and endpoint therefore share an extraction
                    // limiter stored in clientBoardExtractionLimiters, and each use resizes it to
                    // the gate's free slot count.
                    var ownKey = new
                    {
                        Endpoint = settings.CloudBaseUrl,
                        Account = CloudAccountIdentity.StorageSegment(ownerKey),
                        Cut = entry.Selection.GarmentId,
                    };
                    var key = JsonSerializer.Serialize(ownKey);
                    var limiter = clientBoardExtractionLimiters.GetOrAdd(key, _ => {
                        var adaptive = BoardConcurrencyPolicy.Limit(App.Services.Settings.BoardConcurrency);
                        return new AdaptiveSplitLimiter(adaptive, Math.Min(3, adaptive));
                    });
                    preparation.Limiter = limiter;
                    limiter.UpdateLimit(preparationGate.CurrentCount);
                    return (limiter.Extraction, Task.FromResult(limiter.Standardization));
                },
                Task.FromResult(generationGate),
                settings,
                styleId,
                selectedModel!,
                gender,
                images => garments.UploadGenerationAsync(entry.Selection.GarmentId, 0, images, token),
                () => reference,
                () => modelTask,
                value => modelTask = Task.FromResult(value),
                async modelId => (string[])(await models.ListModelsAsync().ConfigureAwait(false)).Models.Single(item => item.ModelId == modelId && item.Status == "READY").InfluencerImageIds,
                (imageIds, gate) => styles.RegisterForInfluencerAsync(styleId, imageIds, ((ClientBoardGenerationGate)gate).Semaphore),
                stamp,
                batchLifetime.Token,
                id => ownerKey == vm.ClientBoardOwnerKey && epoch == Interlocked.Read(ref photoBatchSessionEpoch),
                batchId,
                progress,
                () => ClientBoardOperationCommitAllowed(false, batchLifetime.Token, ownerKey, epoch),
                trackedJob => {
                    ClientBoardOperationCommitted(ownerKey);
                    vm.RefreshClientBoardJob(trackedJob);
                },
                retryAttempt: (entry.Selection.RegenerateAttempt ?? 0) + 1,
                clientBoardReferenceStartGate: clientBoardReferenceStartGate.Task,
                whitePreviewCanEditAfterActiveResult: true);
        }));
        // Jobs come back in selection order once all tasks finish; WhenAll rethrows if any job
        // task failed.
        return jobs.Select(entry => entry.Job).ToArray();
        }
        finally { App.Services.SettingsChanged -= ProgressHandler; }
    }
    private async Task ActivateSelectedReferenceVideoForSubmitAsync(string path, CancellationToken token, Func<bool> owns)
    {
        if (!owns()) return;
        var composer = vm.Composer;
        // Bumping the version lets the check after decoding discard this call if a newer selection
        // started meanwhile.
        var version = referenceSelectionVersion + 1;
        referenceSelectionVersion = version;
        if (composer.IsSelfDirectedVideo && Path.GetExtension(path).Equals(".webm", StringComparison.OrdinalIgnoreCase))
        {
            var current = composer.Video.Path;
            // Transparent WebM sources are decoded on the thread pool only in self-directed mode.
            var prepared = await Task.Run(() => TransparentWebmDecoder.Prepare(path, token), token);
            // If the decode became stale, its output directory is deleted, ignoring IOException,
            // and the composer's video path is left untouched.
            if (token.IsCancellationRequested || !owns() || version != referenceSelectionVersion || !composer.IsSelfDirectedVideo || composer.Video.Path != current)
            {
                try { Directory.Delete(Path.GetDirectoryName(prepared.Path)!, true); }
                catch (IOException) { }
                return;
            }
            path = prepared.Path;
        }
        composer.SetVideoPath(path);
        var selected = composer.Video.Path;
        var session = PhotoBatchSession();
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var generation = Interlocked.Read(ref creationOperationGeneration);
        // Cancellation during the timestamp check posts an invalidation of the reference result to
        // the UI thread; the registration is disposed on return.
        using var cancellation = token.Register(() => Dispatcher.UIThread.Post(() => composer.InvalidateReferenceResult(clearVideo: false), DispatcherPriority.Send));
        // A false result or lost ownership stops before validation.
        bool system = await composer.CheckSelectedVideoTimestampAsync(token, owns);
        if (!system || !owns()) return;
        composer.ValidateSelectedReferenceVideo();
        if (composer.CurrentPreparedVideo is { } video)
            composer.EnsureReferenceVideo(video);
    }
}
