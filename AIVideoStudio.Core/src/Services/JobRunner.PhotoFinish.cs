/*
 * Prepares the stills for live videos and runs per-image photo post-processing, tracking the
 * billing state of each image. For live videos, it keeps the item list in step with the reference
 * paths, saves or converts each still, or generates one through a child image job. Post-processing
 * goes through the existing outputs in order, checks that the current account owns the job, and
 * stores a receipt for each shot index before any charge. The summary text and the pending check
 * read those same receipts with the same pending rule. Persist and Notify are called after state
 * changes so the saved job and the UI stay current.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services
{
    public sealed partial class JobRunner
    {
        /// <summary>参考图变化时按路径复用已有条目，新出现的参考图新建条目。</summary>
        private static List<LiveVideoItem> EnsureLiveVideoItems(LiveVideoSpec spec, IReadOnlyList<string> references)
        {
            // A null Items list is replaced with a new list assigned to spec, so the list returned
            // is always spec.Items itself and is changed in place.
            var oldItems = spec.Items ??= [];
            // Same count and same paths in the same order, ignoring case, returns the list
            // untouched. A reordering alone still takes the rebuild path below.
            if (oldItems.Count == references.Count &&
                oldItems.Select(i => i.ReferencePath).SequenceEqual(references, StringComparer.OrdinalIgnoreCase))
            {
                return oldItems;
            }

            // Items with blank paths are left out. When paths differ only by case, the first item
            // wins: "A.jpg" and "a.jpg" give one entry for the earlier item.
            var oldByReference = oldItems.Where(i => !string.IsNullOrWhiteSpace(i.ReferencePath))
                .GroupBy(i => i.ReferencePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // The same list is cleared and refilled. Old items whose path no longer appears are
            // dropped, and unmatched references get fresh items.
            oldItems.Clear();
            foreach (var reference in references)
            {
                oldItems.Add(oldByReference.TryGetValue(reference, out var existing)
                    ? existing
                    : new LiveVideoItem { ReferencePath = reference });
            }

            return oldItems;
        }

        private static string SaveStill(string source, string directory, string code, int index, int total)
        {
            // A source with no extension is saved as ".jpg".
            var extension = Path.GetExtension(source);
            if (string.IsNullOrWhiteSpace(extension)) extension = ".jpg";
            // A single still is named still_{code}{ext}. Otherwise the name carries a one-based
            // position: index 0 of 3 with code "AB12CD34" gives still_1_AB12CD34.png.
            var destination = Path.Combine(directory, total == 1 ? "still_" + code + extension : $"still_{index + 1}_{code}{extension}");
            // The copy is skipped when both paths resolve to the same full path, compared ignoring
            // case. Otherwise true overwrites an existing still.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, destination, true);
            }
            return destination;
        }

        private string EnsureJpegStill(string stillPath, string directory, string code, int index, int total)
        {
            // Every path out returns a usable path: the converted file on success, or the original
            // path unchanged.
            try
            {
                if (string.IsNullOrWhiteSpace(stillPath) || !File.Exists(stillPath)) return stillPath;
                var header = new byte[2];
                using (var probe = File.OpenRead(stillPath))
                {
                    // FF D8 is the JPEG start-of-image marker. Files shorter than two bytes and
                    // files already in JPEG are returned as they are.
                    if (probe.Read(header, 0, 2) < 2 || header[0] == 0xFF && header[1] == 0xD8) return stillPath;
                }

                using var source = File.OpenRead(stillPath);
                using var decoded = SKBitmap.Decode(source);
                if (decoded == null) return stillPath;
                // Uses the same naming scheme as SaveStill, but always with a .jpg extension.
                var destination = Path.Combine(directory, total == 1 ? "still_" + code + ".jpg" : $"still_{index + 1}_{code}.jpg");
                using var image = SKImage.FromBitmap(decoded);
                // Encodes as JPEG at quality 95. A null result from encoding returns the original
                // path.
                using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 95);
                if (jpeg == null) return stillPath;
                using (var output = File.Create(destination))
                {
                    jpeg.SaveTo(output);
                }
                _logger.Write("LIVE 静帧本地转 JPEG：" + Path.GetFileName(stillPath) + " → " + Path.GetFileName(destination));
                return destination;
            }
            catch (Exception exception)
            {
                // Any failure is logged, and the original path is returned so the still still
                // reaches the next step.
                _logger.Write("LIVE 静帧本地转 JPEG 失败（交给云端兜底）：" + exception.Message);
                return stillPath;
            }
        }

        private async Task<string> ReplicateStillAsync(JobRecord parent, string reference, LiveVideoSpec spec, int index, CancellationToken cancellationToken)
        {
            // Only product files that exist are used. The first becomes the main image and the
            // rest become extras, so an empty list leaves ImagePath null.
            var products = spec.ProductPaths.Where(File.Exists).ToList();
            // The identity image is used only when it is set and exists on disk. This also sets
            // the identity source on the child job.
            var identity = string.IsNullOrWhiteSpace(spec.IdentityPath) || !File.Exists(spec.IdentityPath) ? null : spec.IdentityPath;
            var child = new JobRecord
            {
                Id = $"{parent.Id}-still{index}",
                TaskKind = JobTaskKind.Image,
                Title = $"{parent.Title}-静帧{index + 1}",
                Status = JobStatus.Draft,
                StatusDetail = "复刻参考图",
                CreatedAt = DateTimeOffset.Now,
                ImagePath = products.FirstOrDefault(),
                ExtraImagePaths = products.Skip(1).ToList(),
                StyleReferenceImagePaths = [reference],
                AppearanceImagePath = identity,
                ImageIdentitySource = identity == null ? ModelPhotoIdentitySource.None : ModelPhotoIdentitySource.UploadedAppearance,
                ImageGenerationContractVersion = 2,
                ImageReplicatePose = true,
                PhotoCaptureMode = PhotoCaptureMode.SinglePerson,
                ImageGenerationCount = 1,
            };
            var outcome = await RunImageTaskAsync(child, cancellationToken, false).ConfigureAwait(false);
            var output = child.ImageOutputPaths.FirstOrDefault();
            // A failed outcome, an empty first output or a missing output file raises an error
            // that ends this live video.
            if (!outcome.Success || string.IsNullOrWhiteSpace(output) || !File.Exists(output))
            {
                throw new VideoStudioException("复刻静帧失败，已终止这条 LIVE。", "LiveVideoReplicateFailed");
            }
            return output;
        }

        private static string JobFileCode(string jobId)
        {
            // The first 8 uppercase hex characters of the SHA-256 of the job id in UTF-8, with
            // null hashed as "". The same id always gives the same code.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(jobId ?? ""))).Substring(0, 8);
        }

        /// <summary>启动恢复后的补偿入口：让服务端重新核对原图片费用凭证，不发起新的生成请求。</summary>
        public async Task RecheckPhotoAuthorizationAsync(JobRecord job, CancellationToken cancellationToken)
        {
            // Does nothing unless billing is the cloud client and the job still has an unconfirmed
            // image authorization.
            if (_billing is not CloudBillingClient cloud || !JobRetryFactory.HasUnconfirmedImageAuthorization(job)) return;
            using var taskLog = TaskDiagnostics.BeginJob(_logger, AppPaths.RootDirectory, job.Id);
            await new PhotoAuthorizationRecovery(cloud).CheckAsync(job, cancellationToken).ConfigureAwait(false);
            // Cancellation is checked after the server check and before saving, so a cancelled
            // recheck neither persists nor notifies.
            cancellationToken.ThrowIfCancellationRequested();
            Persist();
            Notify(job);
            _logger.Write("任务 " + job.Id + " 原图片费用核对：" + job.StatusDetail);
        }

        /// <summary>对任务已有的成片逐张做后期处理，原图保留，每张的费用凭证单独记录。</summary>
        private async Task FinishPhotosAsync(JobRecord job, CancellationToken token)
        {
            var settings = job.PhotoFinish;
            // A missing or disabled PhotoFinish setting skips post-processing entirely.
            if (settings is not { Enabled: true }) return;
            var ownerSettings = _currentSettings();
            if (!string.IsNullOrEmpty(job.CloudOwnerKey))
            {
                var claim = CloudTokenClaims.Read(ownerSettings.CloudSubaccountToken);
                // Builds the owner as trimmed base URL + "|" + kind:subject. Base "X/" with kind
                // "k" and subject "s" gives "X|k:s". An unreadable token gives "".
                var currentOwner = claim == null ? "" : ownerSettings.CloudBaseUrl.TrimEnd('/') + "|" + claim.Kind + ":" + claim.Subject;
                if (!CloudOwnerKey.Same(currentOwner, job.CloudOwnerKey))
                {
                    _logger.Write("任务 " + job.Id + "：当前账号与任务归属不一致，后期未执行。");
                    return;
                }
            }
            // A cloud gateway is rebuilt around the settings snapshot verified above, so charges
            // use that account. Any other gateway is reused.
            IBillingGateway billing = _billing is CloudBillingClient
                ? new CloudBillingClient(_http, () => ownerSettings, _logger.Write)
                : _billing;
            var service = new PhotoFinishService(billing);
            // An unknown preset id falls back to the custom label. The result names the output
            // folder and appears in the status text.
            var style = PhotoFinishPresets.All.FirstOrDefault(p => p.Id == settings.PresetId)?.Name ?? "自定义";
            // Iterates over a snapshot, so changes to the list during the awaits below cannot
            // break the loop.
            foreach (var original in job.ImageOutputPaths.ToArray())
            {
                token.ThrowIfCancellationRequested();
                // Skips files that no longer exist or that have no shot index.
                if (ImageShotFiles.IndexOf(original) is not { } index || !File.Exists(original)) continue;
                // A new receipt is saved before the service runs, so the record exists even if the
                // process stops mid-charge. An existing receipt is passed back in, so a rerun
                // resumes from its recorded state.
                if (!job.PhotoFinishReceipts.TryGetValue(index, out var receipt))
                {
                    receipt = new PhotoFinishReceipt();
                    job.PhotoFinishReceipts[index] = receipt;
                    Persist();
                }
                job.StatusDetail = $"正在后期处理第 {index} 张 · {style} · 0.05 元/张";
                Notify(job);
                // Output goes to a sibling folder named after the style, as PNG. For example,
                // out/shot_3.jpg with style S becomes out/后期-S/shot_3.png.
                var destination = Path.Combine(Path.GetDirectoryName(original)!, "后期-" + style, Path.GetFileNameWithoutExtension(original) + ".png");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(destination)!, "后期参数.json"), System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), token).ConfigureAwait(false);
                    // Persist is passed in so the service can save receipt progress while it
                    // works.
                    await service.ApplyAsync(job.Id, index, original, destination, settings, receipt, Persist, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    // ??= keeps the first recorded error. The original is kept and the loop moves
                    // on to the next image.
                    receipt.Error ??= exception.Message;
                    Persist();
                    _logger.Write($"任务 {job.Id}：第 {index} 张后期未完成，原图已保留：{exception.Message}");
                }
            }
        }

        /// <summary>结果文案：已完成张数、已扣费用和仍待处理的张数。</summary>
        private static string FinishSummary(JobRecord job)
        {
            var settings = job.PhotoFinish;
            if (settings is not { Enabled: true }) return "";
            // Finished counts settled receipts whose output still exists. Pending uses the same
            // rule as HasPendingFinish on originals that exist.
            var finished = job.PhotoFinishReceipts.Values.Count(r => r.Settled && File.Exists(r.OutputPath));
            var pending = job.ImageOutputPaths.Count(path => File.Exists(path) &&
                ImageShotFiles.IndexOf(path) is { } index && (!job.PhotoFinishReceipts.TryGetValue(index, out var r) || !r.Settled || !File.Exists(r.OutputPath)));
            // Charges are stored in cents and shown in yuan through decimal division: 1234 cents
            // shows as ¥12.34.
            var charged = job.PhotoFinishReceipts.Values.Sum(r => r.ChargedCent);
            return $"；后期完成 {finished} 张 · ¥{charged / 100m:0.00}" +
                (pending > 0 ? $"；{pending} 张后期待处理（原图保留，可续查）" : "");
        }

        /// <summary>是否仍有现存成片未完成后期，逐张核对。</summary>
        private static bool HasPendingFinish(JobRecord job)
        {
            var settings = job.PhotoFinish;
            // True only when finishing is enabled and at least one existing original lacks a
            // settled receipt with an existing output.
            return settings is { Enabled: true } && job.ImageOutputPaths.Any(path =>
                File.Exists(path) &&
                ImageShotFiles.IndexOf(path) is { } index &&
                (!job.PhotoFinishReceipts.TryGetValue(index, out var r) || !r.Settled || !File.Exists(r.OutputPath)));
        }

        private async Task HarmonizeClientShootToneAsync(JobRecord job, CancellationToken token)
        {
            // Runs only for client shoots that have at least one output image.
            if (job.ClientShoot == null || job.ImageOutputPaths.Count == 0) return;
            try
            {
                var contract = await ColorPipeline.FinalizeAsync(
                    job, ToneMetadataDirectory(job), _logger.Write, token).ConfigureAwait(false);
                // The flag is set and saved only on success. Failures other than requested
                // cancellation are logged, and the originals are left as they were.
                job.StyleToneApplied = true;
                Persist();
                _logger.Write($"任务 {job.Id}：颜色收尾完成（合同 {contract.ContractHash[..8]}）。");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                _logger.Write("任务 " + job.Id + "：颜色收尾失败，保留原图：" + exception.Message);
            }
        }

        private string ToneMetadataDirectory(JobRecord job)
        {
            // Falls back to the store's directory when the job has none, and creates the directory
            // before returning it.
            var directory = string.IsNullOrWhiteSpace(job.WorkDirectory)
                ? _jobStore.GetWorkDirectory(job.Id)
                : job.WorkDirectory;
            Directory.CreateDirectory(directory);
            return directory;
        }

        private string ResolveVideoOutputDirectory(JobRecord job, bool checkDirectory = true)
        {
            var configured = _currentSettings().OutputDirectory;
            // Uses the configured output root, or the default when it is blank, and derives the
            // subfolder for this task from the job.
            var directory = MediaOutputDirectories.ForVideoTask(
                string.IsNullOrWhiteSpace(configured) ? AppPaths.DefaultOutputDirectory : configured, job);
            // With checkDirectory false, the directory is not created but is still recorded on the
            // job and saved.
            if (checkDirectory) Directory.CreateDirectory(directory);
            job.VideoOutputDirectory = directory;
            Persist();
            return directory;
        }

        private static string VideoOutputNote(JobRecord job)
        {
            // Returns an empty suffix when there is no save error.
            return string.IsNullOrWhiteSpace(job.VideoOutputSaveError)
                ? ""
                : "；保存到设置目录失败，成片保留在任务工作目录：" + job.VideoOutputSaveError;
        }

        private Task<JobExecutionOutcome> RunConfiguredWorkflowAsync(JobRecord job, CancellationToken token)
        {
            // ??= fills only a null work directory. The callback notifies first, then saves.
            job.WorkDirectory ??= _jobStore.GetWorkDirectory(job.Id);
            return new VideoWorkflowTaskRunner(_http, _currentSettings(),
                    () => { Notify(job); Persist(); })
                .RunAsync(job, token, true);
        }

        internal static bool IsRemoteTaskId(string taskId)
        {
            // Blank ids and ids starting with "relay_accept_" in any case are not treated as
            // remote task ids.
            return !string.IsNullOrWhiteSpace(taskId) && !taskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool HasNoDetectedFace(string path)
        {
            try
            {
                var locator = HeadCrop.Faces;
                // True only when a face locator exists and finds zero faces. No locator or any
                // exception gives false.
                return locator != null && locator.Locate(path).Count == 0;
            }
            catch
            {
                return false;
            }
        }

        internal static string FileSha256(string path)
        {
            // Reads the whole file into memory and returns uppercase hex.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
        }

        internal static bool SameFullPath(string left, string right)
        {
            // Comparison ignores case only on Windows.
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        internal static int OutfitMediaRank(StyleOutfitMediaBinding media)
        {
            // Checks run in order, so this authority text ranks 0 even when a product id is
            // present. The ranks go 0 for style evidence, 1 for product, 2 for identity or
            // accepted generated person, and 3 for anything else.
            if (media.Authority == "style evidence, not identity or target product") return 0;
            if (media.ProductId is { Length: > 0 }) return 1;
            if (media.Authority == "identity only" ||
                (media.Authority ?? "").StartsWith("accepted generated person", StringComparison.Ordinal))
            {
                return 2;
            }
            return 3;
        }

        private sealed record PreparedReference(IReadOnlyList<string> Paths, double Seconds, bool Changed);

        /// <summary>
        /// Restores the earlier _persistJob value when disposed. The Interlocked exchange makes the
        /// restore happen once, even under repeated or concurrent Dispose calls.
        /// </summary>
        private sealed class PersistScope : IDisposable
        {
            private JobRunner _runner;
            private JobRecord _previous;
            private int _disposed;

            public PersistScope(JobRunner runner, JobRecord previous)
            {
                _runner = runner;
                _previous = previous;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                _runner._persistJob.Value = _previous;
            }
        }

        /// <summary>
        /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured SynchronizationContext.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;

            public InlineProgress(Action<T> handler)
            {
                _handler = handler;
            }

            public void Report(T value)
            {
                _handler(value);
            }
        }
    }
}
