/*
 * Turns the quick studio composer's current inputs into a client-shoot job. It gathers target,
 * style-reference and background images, picks an identity image, and registers a Preparing job
 * record. It then resolves style, makeup and grooming assets and asks the shoot generator to plan
 * the shots. On success the record is rewritten with the prepared shots, saved as Queued and
 * enqueued; cancellation or an error saves it as Cancelled or Failed instead. A card record
 * formats style library entries for display, and a progress callback forwards preparation messages
 * to the log and to the busy submission feedback.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial record StyleStudioCard(StyleLibraryStyle? Private, PublicStyle? Public)
    {
        /// <summary>
        /// Prefers the public id, falls back to the private StyleId, and yields an empty string
        /// when neither is set.
        /// </summary>
        public string Id => Public?.PublicId ?? Private?.StyleId ?? "";
        /// <summary>
        /// The source prefix keeps a public and a private style that share an Id from colliding as
        /// keys.
        /// </summary>
        public string Key => (Public == null ? "private/" : "public/") + Id;
        /// <summary>
        /// A public style always shows its display title; a private style with a blank name shows
        /// the placeholder title.
        /// </summary>
        public string Title => Public?.DisplayTitle ?? (string.IsNullOrWhiteSpace(Private?.Name) ? "未命名风格" : Private.Name);
        /// <summary>
        /// Public styles show no summary unless an admin is signed in. Private styles use their
        /// summary or a photo count such as "3 张参考"; public ones use Summary or DisplaySubtitle.
        /// The result is always passed through CompactSummary.
        /// </summary>
        public string Summary => Public != null && !CloudAdmin.IsSignedInAsAdmin(Settings) ? "" : CompactSummary(Public == null
            ? (string.IsNullOrWhiteSpace(Private?.Summary) ? $"{Private?.Photos.Count ?? 0} 张参考" : Private.Summary)
            : string.IsNullOrWhiteSpace(Public.Summary) ? Public.DisplaySubtitle : Public.Summary);

        /// <summary>
        /// Reduces a summary to its first sentence so a card shows one short line.
        /// </summary>
        private static string CompactSummary(string value)
        {
            // Splitting on a null separator splits on whitespace, so runs of spaces and newlines
            // collapse to single spaces; the second split keeps only the text before the first
            // sentence mark. Example: "  Soft light.\n Warm tones" becomes "Soft light. Warm
            // tones", then "Soft light".
            var first = string.Join(" ", value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
                .Split(['。', '！', '？', '.', '!', '?'], 2, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim();
            // Empty input gives no pieces at all, so FirstOrDefault is null and the placeholder is
            // returned.
            return string.IsNullOrWhiteSpace(first) ? "暂无简要说明" : first;
        }
    }

    // Progress of the shoot preparation: logged, and shown on the studio's submission feedback
    // while it is still preparing.
    private Action<string> libraryEnsureProgress => message =>
    {
        // Posting to the UI thread lets preparation code report progress from any thread.
        Logger.Write("风格拍摄准备：" + message);
        // The IsBusy check stops a late progress message from overwriting the final submitted or
        // failed text once the feedback has stopped being busy.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (quickStudioFeedback is { IsBusy: true } feedback) feedback.Message = message; });
    };

    private sealed partial class QuickStudioSession : IDisposable
    {
        /// <summary>
        /// Returns false only when nothing was started (missing inputs or no usable face). Once a
        /// job record exists it returns true, even on cancellation or failure, and the outcome is
        /// reported through Message and the feedback.
        /// </summary>
        public async Task<bool> SubmitAsync()
        {
            StyleShootSelection? selection = null;
            var reference = Composer.PhotoStyle;
            // Missing files are dropped silently; at most the first three existing targets and
            // twenty existing references are used.
            var targets = Composer.AllImagePaths.Where(File.Exists).Take(3).ToArray();
            var references = Composer.StyleReferenceImagePaths.Where(File.Exists).Take(20).ToArray();
            var backgrounds = Composer.PhotoStyleBackgroundPaths.ToArray();
            if (Composer.ActiveStyleShootSelection is { } active)
                selection = active with { Backgrounds = active.SelectedBackgrounds.ToArray() };
            // Validation happens before any side effect, so an early false leaves no directory or
            // record behind.
            if (reference == null || targets.Length == 0 || references.Length == 0 || Billing == null)
                return false;

            // The flag is normally cleared in the finally block; the early return below runs
            // before the try, so it clears the flag itself.
            submitting = true;
            Message = "正在准备拍摄方案…";
            Notify();
            // The "N" format gives 32 hex digits without hyphens, used both as the job id and as a
            // folder name.
            var id = Guid.NewGuid().ToString("N");
            var workDirectory = Path.Combine(AppPaths.RootDirectory, "client-shoots", id);
            Directory.CreateDirectory(workDirectory);
            // The appearance image is the identity only in identity mode 1, and only when its file
            // still exists.
            var image = Composer.ImageIdentityModeIndex == 1 && Composer.HasAppearanceImage && File.Exists(Composer.AppearanceImage.Path)
                ? Composer.AppearanceImage.Path : null;
            var direction = BuildDirection(reference, references);
            // A headless shoot is used only when the submission reference suggests it and no
            // explicit identity image was chosen.
            var headless = submissionReference?.SuggestedHeadless == true && image == null;
            string? outfitPerson = null;
            if (!headless && string.IsNullOrWhiteSpace(image))
            {
                // Falls back to a person found among the outfit targets; if a face-only crop
                // cannot be derived, the whole target image is used.
                outfitPerson = ModelPhotoBatchSettings.FindOutfitIdentity(targets);
                if (outfitPerson != null)
                    image = HeadCrop.DeriveFaceOnly(outfitPerson, Path.Combine(AppPaths.RootDirectory, "cache", "photo-identity"),
                        Logger.Write) ?? outfitPerson;
            }
            if (!headless && string.IsNullOrWhiteSpace(image))
            {
                // Without a face and not headless the shoot cannot run, so the work directory just
                // created is removed again.
                Message = "目标图没有可用人脸，请先选择模特后再拍摄";
                submitting = false;
                Directory.Delete(workDirectory, true);
                Notify();
                return false;
            }
            // The library model applies only when the identity path is exactly (ordinal equality)
            // the library identity path.
            var library = image == owner.libraryIdentityPath ? owner.libraryIdentityModel : null;
            var selectedLook = library?.SelectionLook;
            // Marks an identity that came from the composer's own appearance image
            // (case-insensitive path match) when no library look is selected.
            var generatedIdentity = selectedLook == null && image != null
                && string.Equals(image, Composer.AppearanceImage.Path, StringComparison.OrdinalIgnoreCase);
            var owningModel = library?.ModelId ?? owner.quickStudioModelId;
            // Requested counts outside the job's allowed range are pulled to the nearest bound
            // before the framing plan is built.
            var captureCount = Math.Clamp(Composer.ImageGenerationCount, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
            var plan = Composer.BuildFramingPlan(captureCount).ToArray();
            var textCompanions = Composer.PhotoTextCompanions;
            var shotScript = Composer.PhotoShotScriptIndex;
            var shotMix = Composer.PhotoShotMix;
            var shotWalk = Composer.PhotoShotWalk;
            var completeOutfitTarget = Composer.IsCompleteOutfitTarget;
            var lookBoardTarget = Composer.IsLookBoardTarget;
            var previewPath = reference.IsPublic ? Composer.StyleReferenceImages.FirstOrDefault()?.PreviewPath : null;
            // Private style inputs are hidden for public styles unless an admin is signed in.
            var hidePrivateInputs = reference.IsPublic && !CloudAdmin.IsSignedInAsAdmin(Settings);
            // The first record carries a provisional ClientShoot spec built from the raw inputs,
            // so history can show it while preparing; the spec is replaced wholesale after
            // preparation. ImageOutfitIdentityIndex is -1 when no outfit person was used.
            var task = new JobRecord
            {
                Id = id,
                Title = "风格拍摄 · " + reference.Name,
                TaskKind = JobTaskKind.ClientShoot,
                ImageGenerationCount = captureCount,
                PhotoTextCompanions = textCompanions,
                PhotoShotScript = shotScript,
                ImageOutputDirectory = "",
                WorkDirectory = AIVideoStudio.App.Services.JobStore.GetWorkDirectory(id),
                Status = JobStatus.Preparing,
                StatusDetail = "正在准备拍摄方案…",
                ImageGenerationContractVersion = 2,
                PhotoLineSet = Settings.PhotoLineSet,
                PhotoCaptureMode = PhotoCaptureMode.EditWhenAvailable,
                ImageFramingPlan = plan.ToList(),
                ImageIdentitySource = outfitPerson != null ? ModelPhotoIdentitySource.OutfitTargetUndressed
                    : image != null ? ModelPhotoIdentitySource.OneClick : ModelPhotoIdentitySource.NoPersonReference,
                ImageOutfitIdentityIndex = outfitPerson == null ? -1 : Array.FindIndex(targets, path => path == outfitPerson),
                PhotoStyleReference = reference,
                PhotoFinish = (Settings.PhotoFinish ?? new PhotoFinishSettings()).Snapshot(),
                StyleToneTargetPath = references.FirstOrDefault(),
                ClientShoot = new ClientShootJobSpec
                {
                    TargetPaths = targets.ToList(),
                    CompleteOutfitTarget = completeOutfitTarget || lookBoardTarget,
                    LookBoardTarget = lookBoardTarget,
                    HidePrivateStyleInputs = hidePrivateInputs,
                    PublicStylePreviewPath = previewPath,
                    InputGroups = ClientShootJobSpec.BuildInputGroupsFromReferences(
                        targets.Concat(references).Concat(backgrounds)
                            .Concat(image == null ? [] : [image]).ToArray(),
                        targets: targets, stylePaths: references, identityPath: image, backgroundPath: null,
                        styleLabel: "风格/摄影参考", styleDisplayPath: previewPath,
                        hidePrivateStyleInputs: hidePrivateInputs, backgroundPaths: backgrounds),
                }
            };
            // This job-store work directory is separate from the client-shoots directory above,
            // which is the one handed to the generator.
            Directory.CreateDirectory(task.WorkDirectory);
            // The output directory is computed from the finished record, so it has to come after
            // the record is built.
            task.ImageOutputDirectory = MediaOutputDirectories.ForImageTask(Settings.OutputDirectory ?? AppPaths.DefaultOutputDirectory, task);
            // Registration, the studio shot and the busy feedback all happen before the first
            // await, so the Preparing job is visible at once and progress messages have a busy
            // feedback to update.
            owner.vm.RegisterClientShootPreparing(task);
            owner.quickStudioJobId = id;
            owner.RememberStudioShot(task);
            owner.quickStudioFeedback = new SubmissionFeedbackViewModel(task.Title) { IsBusy = true, Message = "正在准备拍摄方案…" };
            Observe(); Notify();
            // Stops the cancellation handler from marking a job as Cancelled after it has already
            // been queued.
            var enqueued = false;
            try
            {
                // An existing submission reference wins; otherwise one is built from the
                // selection; with neither, the composer's style is kept.
                var resolvedReference = submissionReference ?? (selection == null ? null
                    : await owner.BuildStyleShootReferenceAsync(selection, Lifetime.Token));
                if (resolvedReference != null)
                {
                    Lifetime.Token.ThrowIfCancellationRequested();
                    // A session that is no longer active is treated the same as cancellation.
                    if (!Active) throw new OperationCanceledException(Lifetime.Token);
                    // The style is replaced with the resolved one plus its body metrics, and the
                    // references shrink to the single resolved reference path, or to none if that
                    // file is missing.
                    reference = resolvedReference.Reference with { BodyMetrics = resolvedReference.BodyMetrics };
                    task.PhotoStyleReference = reference;
                    references = File.Exists(resolvedReference.ReferencePath) ? [resolvedReference.ReferencePath] : [];
                    backgrounds = resolvedReference.EffectiveBackgroundPaths.ToArray();
                    previewPath = reference.IsPublic ? resolvedReference.PreviewPath : null;
                    task.StyleReferenceImagePaths = references.ToList();
                    direction = BuildDirection(reference, references);
                }
                StyleMakeupAsset? sharedMakeup = null;
                // Saved style makeup is only looked up when neither a selected look nor a resolved
                // reference supplies it.
                if (selectedLook == null && resolvedReference == null)
                    sharedMakeup = await owner.ResolveSavedStyleShootMakeupAsync(reference, Lifetime.Token);
                ModelGroomingAsset? generatedGrooming = null;
                // Grooming is only generated when no other makeup source exists and a model id is
                // known.
                if (selectedLook == null && sharedMakeup == null
                    && resolvedReference?.MakeupPath == null
                    && !string.IsNullOrWhiteSpace(owningModel))
                {
                    if (library != null)
                    {
                        try
                        {
                            // Sync failures are logged and skipped so the local cache can still be
                            // used; cancellation is rethrown and aborts the submission.
                            await ModelGroomingStore.SyncAsync(owner.ModelClient(), library,
                                _ => { }, Lifetime.Token);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Logger.Write($"模特妆发同步失败，继续使用本地缓存：{ex.Message}");
                        }
                    }
                    generatedGrooming = await ModelGroomingStore.ResolveForShootAsync(
                        owner.ModelClient(), library, owningModel, reference.StyleId, Lifetime.Token);
                    if (!Active) throw new OperationCanceledException(Lifetime.Token);
                }
                // Makeup input and description follow the order resolved reference, then shared
                // makeup, then generated grooming. A selected look suppresses all three and marks
                // the identity as already wearing makeup.
                var prepared = await ClientShootGenerator.PrepareAsync(
                    direction, targets, "AUTO", library, image, library?.Gender, references,
                    workDirectory, id, progress: owner.libraryEnsureProgress, cancellationToken: Lifetime.Token,
                    capture: resolvedReference?.SuggestedCapture, useReferenceDirectly: false, imageCount: captureCount,
                    plan: plan, completeOutfitTarget: completeOutfitTarget,
                    fullBodyReferencePath: resolvedReference?.FullBodyReferencePath,
                    bodyReferencePath: resolvedReference?.BodyReferencePath,
                    actionEvidencePaths: resolvedReference?.ActionEvidencePaths, headless: headless,
                    lookBoardTarget: lookBoardTarget,
                    styleMakeupInput: selectedLook == null
                        ? resolvedReference?.MakeupPath ?? sharedMakeup?.Path ?? generatedGrooming?.BoardPath : null,
                    styleMakeupDescription: selectedLook == null
                        ? resolvedReference?.MakeupDescription ?? sharedMakeup?.Description ?? generatedGrooming?.Description : null,
                    identityLookWearsMakeup: selectedLook != null || generatedIdentity,
                    identityLookGroomingDescription: selectedLook?.Description,
                    identityLookUsesModelSwimwear: generatedIdentity,
                    identityLookFromAppearance: generatedIdentity,
                    styleBodyMetrics: reference.BodyMetrics,
                    styleBackgroundPaths: backgrounds, textCompanions: textCompanions,
                    shotPlan: shotScript, shotMix: shotMix, shotWalk: shotWalk);
                Lifetime.Token.ThrowIfCancellationRequested();
                // Checked again after the long preparation so an inactive session does not queue a
                // job.
                if (!Active) throw new OperationCanceledException(Lifetime.Token);
                task.StyleToneTargetPath = prepared.ToneTargetPath;
                // Input groups are rebuilt from the distinct references the prepared shots
                // actually use, not from the raw inputs.
                task.ClientShoot = new ClientShootJobSpec
                {
                    Shots = prepared.Shots.Select(shot => new ClientShootShot
                    {
                        Prompt = shot.Prompt, PromptPath = shot.PromptPath,
                        ReferencePaths = shot.References, AspectRatio = shot.AspectRatio,
                        CameraAngle = shot.CameraAngle ?? "",
                    }).ToList(),
                    OutfitSubmission = prepared.OutfitSubmission,
                    CaptureLook = prepared.Capture, WearingRole = prepared.WearingRole,
                    BaseLayer = prepared.BaseLayer, CompleteOutfitTarget = prepared.CompleteOutfitTarget,
                    TargetPaths = targets.ToList(),
                    HidePrivateStyleInputs = hidePrivateInputs,
                    PublicStylePreviewPath = previewPath,
                    InputGroups = ClientShootJobSpec.BuildInputGroupsFromReferences(
                        prepared.Shots.SelectMany(shot => shot.References).Distinct(StringComparer.Ordinal).ToArray(),
                        targets: targets, stylePaths: references, identityPath: image, backgroundPath: null,
                        styleLabel: "风格/摄影参考", styleDisplayPath: previewPath,
                        hidePrivateStyleInputs: hidePrivateInputs, backgroundPaths: backgrounds),
                    StyleMakeupPath = prepared.StyleMakeupPath,
                    BodyReferencePath = prepared.BodyReferencePath,
                    LookBoardTarget = prepared.LookBoardTarget,
                    IdentityLook = prepared.IdentityLook,
                };
                // The generator may return a different number of shots than captureCount, so the
                // record takes the actual count.
                task.ImageGenerationCount = prepared.Shots.Count;
                task.Status = JobStatus.Queued; task.StatusDetail = "等待拍摄";
                // The Queued record is saved and the feedback finalized before enqueueing, and
                // enqueued is set before the queue call.
                AIVideoStudio.App.Services.JobStore.Save([task]);
                owner.quickStudioFeedback.IsBusy = false;
                owner.quickStudioFeedback.Message = $"已提交 {prepared.Shots.Count} 张，可在任务历史查看。";
                owner.quickStudioFeedback.StatusTitle = "已提交拍摄";
                enqueued = true;
                Message = "已提交拍摄，可在任务历史查看。";
                Notify();
                owner.vm.EnqueueClientShoot(task);
                return true;
            }
            catch (OperationCanceledException)
            {
                // A job already queued keeps its state; otherwise the record is saved as Cancelled
                // and the call still returns true.
                if (!enqueued) { task.Status = JobStatus.Cancelled; task.StatusDetail = "已取消"; AIVideoStudio.App.Services.JobStore.Save([task]); }
                Message = "已取消拍摄。"; Notify(); return true;
            }
            catch (Exception ex)
            {
                Logger.Write("Mac 客户端拍摄准备失败：" + ex);
                // The record is saved as Failed with the exception message, and the feedback
                // leaves its busy state to show the failure.
                task.Status = JobStatus.Failed; task.StatusDetail = "准备失败"; task.ErrorMessage = ex.Message;
                AIVideoStudio.App.Services.JobStore.Save([task]);
                owner.quickStudioFeedback.IsBusy = false;
                owner.quickStudioFeedback.Fail("拍摄准备失败：" + ex.Message);
                Message = "拍摄准备失败：" + ex.Message; Notify(); return true;
            }
            finally { submitting = false; Notify(); }
        }
    }
}
