using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Video;
using AIVideoStudio.Core.Video.PromptV2;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    /// <summary>
    /// The COMPLETE prompt the cloud will run - the authored prompt, or the finished prompt assembled from its parts,
    /// with the fixed overlay tail settled last.
    /// </summary>
    private static string CompleteWanPromptCore(JobRecord job, Action<string>? log = null)
    {
        // Benchmark context: AIVIDEO_FROZEN_FINAL_PROMPT names a file whose text is used as the final prompt under test.
        string frozenPrompt = Environment.GetEnvironmentVariable("AIVIDEO_FROZEN_FINAL_PROMPT");
        // The override applies only when the variable names a file that exists; an unset, empty or
        // dangling variable falls through to the normal build, and every check and tail below is
        // skipped for the frozen text.
        if (frozenPrompt is { Length: > 0 } && File.Exists(frozenPrompt))
        {
            return File.ReadAllText(frozenPrompt);
        }

        if (job.VideoContractVersion >= 1 &&
            DirectVideoReplication.HasPlan(job))
        {
            var videoContract = AIVideoStudio.Core.Video.VideoContractBuilder.FromJob(job, strict: false);
            var editLengthV2 = AIVideoStudio.Core.Models.VideoSceneEdit.Compose(string.Empty, job).Length;
            // Budget leaves room for the scene-edit text plus 400 characters of slack, but never
            // drops below 4500. Example: a 2000-character edit gives 18000 - 2000 - 400 = 15600.
            var v2Budget = Math.Max(4500, 18000 - editLengthV2 - 400);
            if (PromptPipeline.Resolve(job) !=
                    VideoPromptPipelineVersion.V2 &&
                VideoPromptAuthor.Enabled &&
                !string.IsNullOrWhiteSpace(job.AuthoredPrompt))
            {
                try
                {
                    // This always equals v2Budget, because v2Budget is already at least this
                    // expression.
                    var title = Math.Max(v2Budget, 18000 - editLengthV2 - 400);
                    var authorized = VideoPromptComposer.Compose(job.AuthoredPrompt,
                        videoContract, title, job);
                    // The scene-edit text is added after composing, so the 20000 ceiling below is
                    // checked against what will actually be sent.
                    authorized = AIVideoStudio.Core.Models.VideoSceneEdit.Compose(authorized, job);
                    var imageCount = ReviewedVideoExecution.SubmittedImages(job).Count;
                    // The reference count is the number of execution reference paths, or 1 when
                    // the reference video is sent without any listed paths, and 0 when it is not
                    // sent.
                    var referenceCount = job.SendReferenceVideo
                        ? (job.VideoExecutionReferencePaths.Count > 0
                            ? job.VideoExecutionReferencePaths.Count : 1) : 0;
                    // Validation is the gate: an authored prompt the builder must repair
                    // is less reliable than the kind the platform writes today.
                    VideoPromptValidator.Validate(authorized, videoContract,
                        imageCount, referenceCount);
                    // Over 20000 characters the authored route is dropped and the assembled prompt
                    // below is used instead.
                    if (authorized.Length <= 20000)
                    {
                        // The probe is the author's own body text. If the composed prompt no
                        // longer contains it, the author's words were cut away, so the assembled
                        // version is preferred.
                        var authoredBody = AuthorBodyProbe(job.AuthoredPrompt);
                        if (authoredBody.Length == 0 ||
                            authorized.Contains(authoredBody, StringComparison.Ordinal))
                        {
                            return WithOverlayTail(authorized, videoContract);
                        }

                        // The pinned locks fill the ceiling and the pre-truncation kept
                        // only the structured block, dropping the author's own paragraphs;
                        // the complete assembled prompt still holds them in full.
                        log?.Invoke(
                            $"任务 {job.Id}：作者稿在字符预算内放不下（锁已占满），正文按组装版。");
                    }
                    else
                    {
                        // This branch only logs, and control falls through to the assembled prompt
                        // below.
                        log?.Invoke(
                            $"任务 {job.Id}：作者稿套上锁后 {authorized.Length} 字，超过上线上限，改用组装版。");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure except cancellation sends the job to the assembled prompt.
                    // Cancellation still propagates.
                    log?.Invoke(
                        $"任务 {job.Id}：作者稿套上锁后未通过结构校验（{ex.Message}），改用组装版。");
                }
            }

            // V2 is the design endpoint: ConceptSpec -> PromptManifestV2 -> prompt.
            var compose = PromptPipeline.Compose(job, videoContract, v2Budget, log);
            var composedPrompt = compose.Prompt;
            // The order is scene edit first, then the overlay tail, and the tail is always settled
            // last.
            composedPrompt = AIVideoStudio.Core.Models.VideoSceneEdit.Compose(composedPrompt, job);
            composedPrompt = WithOverlayTail(composedPrompt, videoContract);
            var imageCountV2 = ReviewedVideoExecution.SubmittedImages(job).Count;
            var referenceCountV2 = job.SendReferenceVideo
                ? (job.VideoExecutionReferencePaths.Count > 0
                    ? job.VideoExecutionReferencePaths.Count : 1) : 0;
            // Only the V2 result is checked by the V2 final validator. A V1 result goes straight
            // to the V1 validator.
            if (compose.Version == VideoPromptPipelineVersion.V2)
            {
                try
                {
                    PromptValidatorV2.ValidateFinal(
                        composedPrompt, compose.Manifest, videoContract);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log?.Invoke(
                        $"任务 {job.Id}：V2 最终提示词未通过（{ex.Message}），回退 V1。");
                    // The fallback rebuilds from job.Prompt rather than the authored prompt. A
                    // null prompt composes from an empty string.
                    composedPrompt = VideoPromptComposer.Compose(
                        job.Prompt ?? string.Empty, videoContract, v2Budget, job);
                    composedPrompt = AIVideoStudio.Core.Models.VideoSceneEdit.Compose(composedPrompt, job);
                    composedPrompt = WithOverlayTail(composedPrompt, videoContract);
                    // Unlike the V2 check above, a failure here is not caught and escapes to the
                    // caller.
                    VideoPromptValidator.Validate(composedPrompt, videoContract,
                        imageCountV2, referenceCountV2);
                }
            }
            else
            {
                VideoPromptValidator.Validate(composedPrompt, videoContract,
                    imageCountV2, referenceCountV2);
            }
            // Both branches return with the overlay tail already applied.
            return composedPrompt;
        }
        // A joint-analysis plan with a code-owned short prompt gets only the
        // cleanup sentence instead of the authored motion/camera prose.
        if (JointVideoAnalysis.HasPlan(job) &&
            LookPromptPlanner.IsCodeOwnedShortPrompt(
                job.JointVideoAnalysisJson))
        {
            // This short path adds no overlay tail and runs no validation.
            return AIVideoStudio.Core.Models.VideoSceneEdit.Compose(
                VideoOutputPolicy.ComposeCleanupOnly(
                    VideoAccessoryRemoval.Compose(JointVideoAnalysis.Compose(job), job), job), job);
        }
        // Direct person-replacement composes in every mode and leads with the
        // explicit reference roles.
        return VideoOutputPolicy.CompactForCheapLine(
            AIVideoStudio.Core.Models.VideoSceneEdit.Compose(
            VideoOutputPolicy.ComposeDirect(
                VideoAccessoryRemoval.Compose(JointVideoAnalysis.HasPlan(job)
                    ? JointVideoAnalysis.Compose(job)
                    : job.IsSelfDirectedVideo
                        ? SelfDirectedVideo.Compose(job, 20000)
                    : WanVideoPrompt.Compose(
                        job.Prompt, DescribeImagesForPrompt(job),
                        job.ReferenceIntent, job.GenerationMode, job.SendReferenceVideo,
                        job.OurPersonCount, job.VideoPresentation,
                        job.IsCompilation, preserveFullText: true), job), job), job));
    }

    /// <summary>
    /// What the model is told about the images the job generates with, one label per
    /// image and IN THE ORDER THEY ARE ATTACHED - exactly the order the provider
    /// submits them in (first frame, then the storyboard stills; the face, the outfit
    /// photos, our products, the additional subjects and the background). Numbering
    /// them is what lets a prompt point at one instead of saying "use the third picture".
    /// </summary>
    internal static IReadOnlyList<ImageReference> DescribeImagesForPrompt(JobRecord job)
    {
        // The list order must match the provider's attach order exactly, because prompts refer to
        // images by their position.
        var images = new List<ImageReference>();

        // The first frame and the storyboard stills are labelled only in Original mode, and only
        // when a first frame exists.
        if (job.GenerationMode == GenerationMode.Original &&
            !string.IsNullOrWhiteSpace(job.FirstFramePath))
        {
            images.Add(new ImageReference(ImageRoleKind.FirstFrame,
                "the FIRST FRAME still - the opening picture at 0.0s. It fixes the " +
                "scene, the room, the furniture, the ground, the daylight and the " +
                "camera height for the whole clip."));

            // Blank keyframe paths are skipped, so they take no slot in the numbering.
            foreach (var frame in job.KeyframePaths)
            {
                if (string.IsNullOrWhiteSpace(frame))
                {
                    continue;
                }

                // A still named with a time marker gets its own start time in the label. Example:
                // "shot_t2.5s" yields 2.5s. A name without one falls back to timeline order.
                var seconds = KeyframeSecondsFromName(frame);
                images.Add(new ImageReference(ImageRoleKind.FirstFrame,
                    seconds is { } at
                        ? $"the storyboard still for the beat that starts at {at:0.0}s."
                        : "the next storyboard still, in timeline order."));
            }
        }

        var usesVideoHead = !string.IsNullOrWhiteSpace(
            VideoHeadReference.AppearanceForSend(job));
        // nextSubjectIndex walks job.SubjectImageKinds in send order: the appearance image, then
        // the outfits, then the products. It must advance even when those images are not labelled.
        var subjectOutfits = job.OutfitImagePaths;
        var nextSubjectIndex = 0;
        if (job.SendSubjectPhotos)
        {
            // The provider emits the separate HEAD before the primary appearance.
            // Keep their labels in the same order.
            if (usesVideoHead)
            {
                // The long crop wording is used only when a dedicated head crop exists and there
                // is no separate appearance image.
                images.Add(new ImageReference(ImageRoleKind.FacePhoto,
                    !string.IsNullOrWhiteSpace(job.VideoHeadReferencePath) &&
                    string.IsNullOrWhiteSpace(job.AppearanceImagePath)
                    ? "dedicated identity and hair reference cropped directly from the customer-supplied identity or outfit photo. Match this person's facial outline, jaw and chin, eye shape and spacing, nose, lips, hairline, parting, hair color and the visible hairstyle; preserve its visible length and shape. Preserve those specific proportions in every visible frame, including turns and occlusions. Do not blend the reference-video face, beautify into another face, shorten or redesign the hair. Identity only: do not copy this crop's clothing, static pose or background. The full customer outfit photos govern outfit, fit, silhouette, colors and accessories; product photos govern product construction only. The reference video governs motion, expression, lip-sync, gaze, timing and camera, never the replacement identity. Write these identity and hairstyle constraints explicitly into the COMPLETE generation_prompt using this actual @Image index."
                    : "face and hair only - it is neither the scene nor the outfit.",
                    string.IsNullOrWhiteSpace(job.AppearanceImagePath)
                        ? null
                        : KindAt(job, nextSubjectIndex)));
            }
            if (!string.IsNullOrWhiteSpace(job.AppearanceImagePath))
            {
                // The appearance image takes up the first kind slot, so outfit kinds start after
                // it.
                nextSubjectIndex++;
            }

            // A declared Group, or an undeclared cast of two or more with two or
            // more photos, turns on the shown-together numbering.
            var groupShotInference = !job.VideoPresentation.HasValue &&
                job.ReferenceIntent?.CastCount >= 2 &&
                subjectOutfits.Count >= 2;
            // Group numbering turns on either when Group is declared, or when no mode is set and
            // the cast has at least two people with at least two outfit photos.
            var groupOutfits = job.VideoPresentation == VideoPresentationMode.Group ||
                groupShotInference;

            for (var i = 0; i < subjectOutfits.Count; i++)
            {
                // The index advances for every outfit entry, including blank ones, which keeps
                // later product kinds aligned with their slots.
                var kind = KindAt(job, nextSubjectIndex++);
                if (job.VideoPresentation is VideoPresentationMode.Individual or
                    VideoPresentationMode.ByImage)
                {
                    // In Individual and ByImage modes every outfit photo is treated as a person,
                    // whatever kind the classifier gave it.
                    kind = "person";
                }

                // What the image roles say has to name what each image is FOR:
                // a product is a product and a person is a person.
                var productOfUs = kind is not (null or "person");
                var compilationLook = !productOfUs && job.IsCompilation;
                // Without group or compilation mode, every later outfit photo is described as
                // another view of the first person.
                var sameForegroundAsPrevious =
                    !productOfUs && i > 0 && !groupOutfits && !compilationLook;
                var description = productOfUs
                    ? "visible outfit/products from the model slot: if a model is present, use all visible garments, shoes, bags and accessories; if only products are shown, replace those products only. The classifier label does not limit a model's outfit. Its background is not the scene."
                    : !compilationLook
                        ? job.VideoPresentation == VideoPresentationMode.Group
                            ? $"person {i + 1}: a DISTINCT person together with the other uploaded people in the SAME FRAME, with this photo's face, hair, complete outfit and accessories."
                            : sameForegroundAsPrevious
                                ? "another view of the SAME person in the SAME outfit - not a different person and not a different outfit; its own background is not the scene."
                                : usesVideoHead
                                    ? "the outfit only - the garments, shoes and accessories this picture shows; its own background is not the scene."
                                    : "the person to insert - face, hair and the garments, shoes and accessories this picture shows; its own background is not the scene."
                        : job.VideoPresentation != VideoPresentationMode.OutfitCompilation
                            ? $"the outfit for SEGMENT {i + 1} of the reference video - a DIFFERENT outfit from the other images (this clip is a compilation: one look per segment, in order), and SEGMENT {i + 1} of @Video1 wears exactly this outfit; its own background is not the scene."
                            : $"look {i + 1}: the ORIGINAL person, face, hair, complete outfit and accessories for its ordered segment; keep this look separate from the other looks.";
                images.Add(new ImageReference(ImageRoleKind.OutfitPhoto, description,
                    kind ?? "person"));
            }
        }
        else
        {
            // When subject photos are not sent, only the outfit slots and the head slot are
            // skipped here. The appearance slot is not added in this branch.
            if (usesVideoHead)
            {
                nextSubjectIndex++;
            }
            nextSubjectIndex += subjectOutfits.Count;
        }

        // Views are counted per kind, so the second and later images of a kind are labelled as the
        // same item. Null kinds all share one "(unlabelled)" bucket.
        var productObserved = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var path in job.ProductImagePaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // Product kinds continue from the outfit slots. Blank product paths return early
            // above, so they do not consume a slot.
            var kind = KindAt(job, nextSubjectIndex++);
            var key = kind ?? "(unlabelled)";
            var previous = productObserved.TryGetValue(key, out var priorCount)
                ? priorCount
                : 0;
            productObserved[key] = previous + 1;
            var sameAsPrevious = previous > 0;
            images.Add(new ImageReference(ImageRoleKind.OutfitPhoto,
                kind is null
                    ? sameAsPrevious
                        ? "another view of the SAME product of ours - the product itself, not a person and not a different item; its own background is not the scene."
                        : "a product of ours, shown on its own - the product itself, not a person; its own background is not the scene."
                    : sameAsPrevious
                        ? $"another view of the SAME {kind} - the product itself, not a different item; its own background is not the scene."
                        : $"our {kind} - the product itself, shown on its own; its own background is not the scene.",
                kind,
                FromProductSlot: true));
        }

        // Additional subjects (pets, objects, any future kind) are appended
        // strictly after the legacy families, in the order the request attaches them.
        foreach (var subject in job.Subjects)
        {
            // Any normalized kind other than "person" or "object" gets the pet wording.
            var normalizedKind = JobSubjectKinds.Normalize(subject.Kind);
            var label = subject.DisplayLabel;
            var subjectDescription = normalizedKind switch
            {
                "person" =>
                    "additional person \"" + label + "\", a separate supplied person; supplies face, hair and body identity only; it is not the primary person, a garment, a product or a scene source. Replace the matching reference person while keeping that reference person's action, position, contacts and timing.",
                "object" =>
                    "supplied object \"" + label + "\", a separate product/prop; supplies shape, proportions, colour, material and markings only; it is not a person, clothing, identity or scene source. Replace the matching reference object while keeping that object's action, position, contacts and timing.",
                _ =>
                    "supplied pet \"" + label + "\", a separate non-human subject; supplies species, breed, size, coat colour/pattern, face, ears, tail and body identity only; it is not a human, a garment, a product or a scene source. Replace the reference video's animal with this pet while keeping the reference animal's action, position, contacts and timing.",
            };
            foreach (var image in subject.ImagePaths)
            {
                // Blank subject image paths are skipped, so they are not counted in the numbering.
                if (!string.IsNullOrWhiteSpace(image))
                {
                    images.Add(new ImageReference(ImageRoleKind.SubjectPhoto,
                        subjectDescription, SubjectKind: normalizedKind,
                        SubjectLabel: label));
                }
            }
        }

        // The background plate is always the last image in the list.
        if (!string.IsNullOrWhiteSpace(job.SceneEdit?.BackgroundImagePath))
        {
            images.Add(new ImageReference(ImageRoleKind.Background,
                "the user-provided background plate: the ONLY environment for the " +
                "whole video; ignore any person, product, text or logo in it; never " +
                "use it as a first frame or identity source."));
        }

        return images;
    }

    /// <summary>
    /// An index outside the kinds list returns null instead of throwing.
    /// </summary>
    private static string? KindAt(JobRecord job, int subjectIndex) =>
        subjectIndex >= 0 && subjectIndex < job.SubjectImageKinds.Count
            ? ItemKinds.Normalize(job.SubjectImageKinds[subjectIndex])
            : null;

    private static double? KeyframeSecondsFromName(string path)
    {
        // The match is made against the file name without its extension. The pattern accepts whole
        // or decimal seconds, and the first occurrence wins.
        var match = Regex.Match(
            Path.GetFileNameWithoutExtension(path), @"t(?<sec>\d+(?:\.\d+)?)s");
        // The invariant culture makes "2.5" parse the same way under every locale.
        if (!match.Success ||
            !double.TryParse(match.Groups["sec"].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var seconds))
        {
            return null;
        }

        return seconds;
    }

    /// <summary>
    /// The send plan for the customer images: unless identity comes from the model
    /// image, each customer image is sent with its face masked.
    /// <para>
    /// Returns: the slot-1 path to send; the extra images and the product images to
    /// send after it; a mask-failure flag; whether any image was masked; and the
    /// masked path -> original path map.
    /// </para>
    /// </summary>
    internal (string? First,
        List<string>? Extra, List<string>? Outfits,
        bool PersonMaskFailed, bool PersonMasked,
        Dictionary<string, string> PersonOriginals) PrepareOutfitPhotosForSend(
        AIVideoStudio.Core.Models.JobRecord job, string workDirectory)
    {
        // No masking happens when identity comes from the model image, or when neither the video
        // identity is kept nor an appearance image is given. The inputs are then sent as they are.
        if ((!job.PreserveVideoIdentity && string.IsNullOrWhiteSpace(job.AppearanceImagePath)) ||
            job.IdentityFromModelImage)
        {
            return (job.ImagePath, job.ExtraImagePaths.Count > 0 ? new List<string>(job.ExtraImagePaths) : null,
                job.ProductImagePaths.Count > 0 ? new List<string>(job.ProductImagePaths) : null, false, false,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        var maskDirectory = Path.Combine(workDirectory, "masked-faces");
        var maskedAny = false;
        var maskFailed = false;
        // Masked path -> the customer's ORIGINAL file, per uploaded person image:
        // the chronicle records the originals (it must SEE what the person looked
        // like), while the provider sends the face-masked copies.
        var maskedOriginals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // sourcePortrait is computed here but is not read within this method.
        string? sourcePortrait = string.IsNullOrWhiteSpace(job.AppearanceImagePath)
            ? null : Path.GetFullPath(job.AppearanceImagePath);
        string? Mask(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            try
            {
                var outcome = new { Path = StyleReferenceFaceBlur.PrepareHeadSafe(
                    path, maskDirectory, _logger.Write) };
                // Only a changed path counts as masked. An unchanged path means nothing was
                // masked, so it is not recorded in the map.
                if (!string.Equals(path, outcome.Path, StringComparison.Ordinal))
                {
                    maskedOriginals[outcome.Path] = path;
                    maskedAny = true;
                }
                return outcome.Path;
            }
            catch (Exception ex)
            {
                // A thrown masking failure keeps the original image, which may still carry the
                // face, and the job continues.
                _logger.Write($"请求前遮罩客户图脸部失败，仍原样发送（可能保留原脸）：{ex.Message}");
                maskFailed = true;
                return path;
            }
        }

        var remask = string.IsNullOrWhiteSpace(job.ImagePath) ? job.ImagePath : Mask(job.ImagePath);

        var extraImages = job.ExtraImagePaths.Count > 0
            ? job.ExtraImagePaths.Select(path => Mask(path)!).ToList() : null;
        var products = job.ProductImagePaths.Count > 0
            ? job.ProductImagePaths.Select(path => Mask(path)!).ToList() : null;

        if (maskedAny)
        {
            _logger.Write("客户图人像遮罩：身份来自" +
                (job.PreserveVideoIdentity ? "参考视频原人物" : "人物照片") +
                "，已把客户图里的脸遮掉。");
        }

        // PersonMaskFailed is true when any masking attempt threw.
        return (remask, extraImages, products, maskFailed, maskedAny, maskedOriginals);
    }

    private Task<IPersonReplacementProvider> CreateProviderAsync(AppSettings settings,
        BillingAuthorization authorization, CancellationToken cancellationToken)
    {
        // The async factory takes priority when present. The sync factory ignores the cancellation
        // token.
        return _asyncProviderFactory is null
            ? Task.FromResult(_providerFactory(settings, authorization))
            : _asyncProviderFactory(settings, authorization, cancellationToken);
    }

    /// <summary>
    /// Lays the reference video's original audio on the finished clip.
    /// <para>
    /// Every failure here is reported in the status text, never as a failed job:
    /// the clip then keeps its own audio.
    /// </para>
    /// </summary>
    private string OverlayReferenceAudio(string workVideoPath, JobRecord job)
    {
        if (!job.OverlayReferenceAudio)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(job.VideoPath) || !File.Exists(job.VideoPath))
        {
            // The switch outlives its source: the reference video may be gone,
            // and then the swap is impossible while the output stays as it is.
            _logger.Write($"任务 {job.Id}：要叠加音轨但参考视频不在，跳过。");
            // The leading full-width semicolon lets the caller append this text directly to its
            // status text.
            return "；未叠加原音轨（参考视频找不到）";
        }

        // The audio is muxed into a sibling file first, so a failed mux never damages the clip.
        var stagedPath = workVideoPath + ".audio-mux.mp4";
        try
        {
            job.StatusDetail = "正在叠加参考视频的音轨…";
            // The progress is fixed at 97 here, meaning the clip is already rendered and only the
            // audio step remains.
            job.Progress = 97;
            Notify(job);

            var result = AIVideoStudio.Core.Services.Mp4.Mp4AudioMuxer.Mux(
                workVideoPath, job.VideoPath, stagedPath);

            // Same-directory move: atomic on this filesystem, and it replaces the
            // silent base only once the enabled + audible output is complete.
            File.Move(stagedPath, workVideoPath, overwrite: true);

            // This flag stops EnsureReferenceAudioOverlayOnExistingOutput from muxing the same
            // output a second time.
            job.ReferenceAudioOverlaid = true;
            _logger.Write($"任务 {job.Id}：已叠加参考视频音轨（画面 {result.VideoSeconds:F2}s，" +
                $"音轨 {result.AudioSeconds:F2}s{(result.AudioTruncated ? "，已截断到画面长度" : string.Empty)}）。");
            return result.AudioTruncated
                ? "；已叠加原音轨（原声已静音，音轨按画面长度截断）"
                : "；已叠加原音轨（原声已静音）";
        }
        catch (Exception ex)
        {
            _logger.Write($"任务 {job.Id}：叠加音轨失败，成片保留原声。" + ex.Message);
            // The staged file is removed so a partial mux is not left behind next to the clip.
            TryDelete(stagedPath);
            return "；未叠加原音轨：" + ex.Message;
        }
    }

    /// <summary>
    /// Lays the reference audio on an already finished output that was meant to
    /// carry it but does not yet.
    /// </summary>
    private string EnsureReferenceAudioOverlayOnExistingOutput(JobRecord job)
    {
        // This runs only when the overlay was requested and has not been applied yet. The method
        // can be called again with no further effect once the flag is set.
        if (!job.OverlayReferenceAudio || job.ReferenceAudioOverlaid)
        {
            return string.Empty;
        }
        // A resumed job can already contain the silent output and be Succeeded.
        if (!HasUsableOutput(job) ||
            string.IsNullOrWhiteSpace(job.OutputVideoPath) ||
            string.IsNullOrWhiteSpace(job.VideoPath) ||
            !File.Exists(job.VideoPath))
        {
            return string.Empty;
        }

        var outputPath = job.OutputVideoPath!;
        var stagedPath = outputPath + ".audio-mux.mp4";
        try
        {
            job.StatusDetail = "正在叠加参考视频的音轨…";
            Notify(job);
            var result = AIVideoStudio.Core.Services.Mp4.Mp4AudioMuxer.Mux(
                outputPath, job.VideoPath, stagedPath);
            // This follows the same stage-then-replace pattern as OverlayReferenceAudio, so the
            // existing output survives a failed mux.
            File.Move(stagedPath, outputPath, overwrite: true);

            job.ReferenceAudioOverlaid = true;
            _logger.Write($"任务 {job.Id}：成片缺少参考音轨，已在本地补叠（音轨 {result.AudioSeconds:F2}s" +
                $"{(result.AudioTruncated ? "，已截断到画面长度" : string.Empty)}）。");
            return result.AudioTruncated
                ? "；已补叠原音轨（原声已静音，音轨按画面长度截断）"
                : "；已补叠原音轨（原声已静音）";
        }
        catch (Exception ex)
        {
            _logger.Write($"任务 {job.Id}：补叠参考音轨失败，成片保留原声。" + ex.Message);
            TryDelete(stagedPath);
            return "；未补叠原音轨：" + ex.Message;
        }
    }

    /// <summary>
    /// Only IOException is swallowed. Other errors, such as access denied, still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    private string CopyToOutputDirectory(string workPath, JobRecord job)
    {
        try
        {
            // A re-copy of the same attempt overwrites this file instead of adding another.
            var target = Path.Combine(ResolveVideoOutputDirectory(job, true), MediaOutputDirectories.VideoFileName(job));
            // Copying a file onto itself would fail, so a work path that is already the target is
            // published without copying. Paths are compared case-insensitively.
            if (!string.Equals(
                    Path.GetFullPath(workPath),
                    Path.GetFullPath(target),
                    StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(workPath, target, overwrite: true);
            }
            PublishOutput(target, job);
            // A successful copy clears any save error left by an earlier attempt.
            job.VideoOutputSaveError = null;
            return target;
        }
        catch (Exception ex)
        {
            _logger.Write("复制成片到输出目录失败：" + ex.Message);
            job.VideoOutputSaveError = ex.Message;
            job.StatusDetail = "完成（复制到输出目录失败，成片保留在任务目录）";
            // On failure the clip in the work directory is still published and returned, so the
            // job keeps a usable output.
            PublishOutput(workPath, job);
            return workPath;
        }
    }

    private void PublishOutput(string path, JobRecord job)
    {
        try
        {
            // A gallery failure is only logged. It never changes the returned path or the job's
            // state.
            OutputPublishing.Current.Publish(path, job.Title);
        }
        catch (Exception ex)
        {
            _logger.Write("投递成片到相册失败（成片本身没问题）：" + ex.Message);
        }
    }

    /// <summary>
    /// Settles a job that CONTINUED a provider task remotely (resume after a
    /// restart) against the usage bound on first submission, so a job counts
    /// exactly once.
    /// <para>
    /// Strictly idempotent: no record, or one already closed, is a no-op.
    /// </para>
    /// </summary>
    private async Task SettleResumedUsageAsync(JobRecord job)
    {
        // Billing is skipped when there is no billing service, no usage id, or the usage is
        // already closed.
        if (_billing is null || job.CloudUsageId is not { } usageId || job.CloudUsageClosed)
        {
            return;
        }

        // The seconds come from the first positive source in this order: output duration,
        // self-directed seconds, reference seconds, and finally 1. The result is rounded up.
        // Example: 7.2s is billed as 8. The self-directed value is not checked for being positive.
        var seconds = (int)Math.Ceiling(
            job.OutputDurationSeconds is > 0 ? job.OutputDurationSeconds.Value :
            job.IsSelfDirectedVideo ? job.SelfDirectedSeconds :
            job.ReferenceSeconds > 0 ? job.ReferenceSeconds : 1);
        try
        {
            // CancellationToken.None is passed so that once the provider has finished, settlement
            // is not abandoned partway.
            var settlement = await _billing
                .SettleAsync(usageId, seconds, CancellationToken.None).ConfigureAwait(false);
            job.BilledCent = settlement.AmountCent;
            // The usage is marked closed only after the settle call succeeds, so a failure leaves
            // it open for a later attempt.
            MarkUsageClosed(job, usageId);
            _logger.Write($"任务 {job.Id} 续查后结算：按 {seconds} 秒扣 {settlement.AmountCent} 分" +
                $"（usageId={usageId}，余额 {settlement.BalanceCent} 分）");
        }
        catch (Exception ex)
        {
            // The provider finished, but the ledger the buyer is accountable
            // to could not be confirmed.
            _logger.Write($"⚠ 任务 {job.Id} 续查成功但结算失败（远端已生成、这笔费用可能没收到）：{ex.Message}（usageId={usageId}，应向管理员核对）");
            // A settlement failure is reported in the status only. The job is not failed.
            job.StatusDetail = "完成（续查成功）；⚠ 云端正结算失败，请管理员核对这笔费用";
        }
    }
}
