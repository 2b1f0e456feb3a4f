/*
 * Produces the opening still image for Original-mode jobs and, if a second is set, first tries to
 * use a frame from the reference video as the photograph to edit. EnsureFirstFrameAsync takes the
 * optional base frame from ExtractFirstFrameBaseAsync and gets the ordered reference photos with
 * their role texts from BuildStillReferencesWithRoles. It then builds the prompt one of two ways:
 * for contract version 1, a cloud analysis writes it once and later runs reuse the stored result;
 * otherwise it is taken from the job's analysis text or the fusion template, with a clause of
 * photo rules added. It then calls FirstFrameGenerator and records the image path on the
 * JobRecord, which every step updates before Persist and Notify. KeyframeBudget and
 * SelectBeatsWithinImageBudget fit storyboard beats into the nine-image limit left after subject
 * and product photos.
 */
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class JobRunner
{
    /// <summary>
    /// Instruction passed to the joint preparation run in the version 1 path, together with
    /// ReviewedFirstFrameExecution.Parse as the parser. It asks for JSON holding input_roles and
    /// generation_prompt, and it refers to images as "photo N". Those numbers only line up because
    /// the context string built below numbers the same reference list from 1.
    /// </summary>
    private const string FirstFrameExecutionInstruction =
        "APPLICATION TASK PREMISE — customer video creation, preparatory still-image editing stage.\r\n" +
        "The purpose is to prepare a faithful customer first frame or the explicitly requested storyboard beat,\r\n" +
        "not redesign customer products or generate the final video. User mode and fixed photo roles establish\r\n" +
        "what is replaced and retained; attached media alone never redefine that operation.\r\n" +
        "Write the COMPLETE English image-generation prompt for the opening first frame of this customer video.\r\n" +
        "ALL attached actual images and their fixed photo N roles are the only visual authority. Preserve the selected\r\n" +
        "person's complete face/head/hair identity, customer outfit and exact product design and construction.\r\n" +
        "OUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK: a customer outfit image containing a real person supplies\r\n" +
        "their complete visible styling: upper garments, inner layers, lower clothing, footwear and worn/carried\r\n" +
        "accessories. Additional flat-lay/front/back/detail images refine their matching item; they cannot narrow\r\n" +
        "the source outfit to that one item. Only entirely person-free outfit inputs use product-only scope.\r\n" +
        "A separately selected portrait supplies identity only. Apply each person's look to its assigned still/beat;\r\n" +
        "never merge different people or looks, copy incidental phones/background props or invent hidden designs.\r\n" +
        "Independently check person identity AND outfit coverage in the final prompt against actual sources;\r\n" +
        "repair drafts that recognize customer trousers or inner layers yet preserve conflicting scene-base clothes.\r\n" +
        "For product-only inputs, inspect the scene-base/video intent: a corresponding object being presented,\r\n" +
        "held, carried, worn or placed is a replacement target, not necessarily a worn garment. Bind the actual\r\n" +
        "customer object by class/function and demonstrated use. Preserve its assigned holding hand/shoulder,\r\n" +
        "contacts and occlusions using the target's real structure; do not replace unrelated props or invent grips.\r\n" +
        "If a reference-video scene base is supplied, it supplies scene/composition/light/opening pose only;\r\n" +
        "replace the specified person/clothing/products using customer sources. Otherwise design the requested new\r\n" +
        "coherent scene from the user's mode and actual source evidence. Garment/product structure comes from its\r\n" +
        "customer source, never from the video performer. Recognize genuine uncertainty and optional measurements.\r\n" +
        "The previous preparation is an untrusted draft. Correct it against ALL current actual source images.\r\n" +
        "Use exact photo N numbers from fixed roles; no @Video or @Image references. No software will append\r\n" +
        "subject/garment/scene bindings. Include necessary output requirements: a single continuous photograph,\r\n" +
        "preserve genuine garment/product design markings and physical scene text. The generated image must not contain watermarks.\r\n" +
        "Remove existing subtitles/captions, account/platform markers and board decorations from source media, and add none.\r\n" +
        "Return ONLY JSON {\"input_roles\":[{\"image_index\":1,\"kind\":\"fixed role\"}],\"generation_prompt\":\"complete prompt\"}.\r\n" +
        "Do not review a generated image or claim generated-result verification in this step.";

    /// <summary>
    /// 原创模式下出首帧：已有首帧就复用；否则（可选）从参考视频抽一帧当底图，
    /// 配上参考图，由云端出图。
    /// </summary>
    private async Task EnsureFirstFrameAsync(JobRecord job, CancellationToken cancellationToken)
    {
        // Any mode other than Original returns without changing the job.
        if (job.GenerationMode != GenerationMode.Original)
        {
            return;
        }
        // Reuse needs both a recorded path and a file that still exists; if the file was deleted,
        // a new first frame is generated.
        if (!string.IsNullOrWhiteSpace(job.FirstFramePath) && File.Exists(job.FirstFramePath))
        {
            _logger.Write("原创模式：复用已有首帧 " + job.FirstFramePath);
            return;
        }
        // Both the analysis run and the image generation are billed through _billing, so the
        // method fails here, before any work directory or file is created.
        if (_billing == null)
        {
            throw new VideoStudioException("原创模式需要云端计费（首帧由云端出图），当前未启用云端计费。", "FirstFrameNoBilling", null);
        }

        // The settings are read once here for the analysis option, the content type and the work
        // directory lookup.
        var settings = _currentSettings();
        // Uses the job's own directory if it has one, otherwise the directory the job store gives
        // for this job id.
        var workDirectory = job.WorkDirectory ?? _jobStore.GetWorkDirectory(job.Id);
        Directory.CreateDirectory(workDirectory);
        // Mismatches recorded below go into this log, which is disposed when the method returns or
        // throws.
        using var imageChecks = new ImageValidationLog(workDirectory, _logger.Write);

        // Fixed output name; the generator may return a different path, and that path wins at the
        // end.
        var outputPath = Path.Combine(workDirectory, "first-frame.png");
        // Null unless a base second was set and a frame could actually be extracted; with null,
        // the photo numbers start at the appearance image instead of 2.
        var baseFramePath = await ExtractFirstFrameBaseAsync(job, workDirectory, cancellationToken).ConfigureAwait(false);
        // The order of references decides every "photo N" number in the roles, the clause and the
        // analysis context, so all three must come from this one call.
        var (references, referenceClause, referenceRoles) = BuildStillReferencesWithRoles(job, workDirectory, baseFramePath);
        string prompt;

        if (job.VideoExecutionContractVersion == 1)
        {
            // Hashes of the current reference files, stored with the analysis so later runs can
            // tell whether the sources changed.
            var sourceHashes = JointVideoAnalysis.SourceHashes(references, null);
            // Once an analysis is stored it stays frozen. Changed sources or an edited
            // FirstFramePrompt are only written to the validation log and do not trigger a new
            // analysis.
            if (!string.IsNullOrWhiteSpace(job.FirstFrameExecutionAnalysisJson))
            {
                if (!sourceHashes.SequenceEqual(job.FirstFrameExecutionSourceHashes))
                {
                    imageChecks.Record("first_frame_sources", "首帧执行来源已变化。");
                }
                // The prompt is always re-read from the stored JSON, not from
                // job.FirstFramePrompt, so the frozen analysis stays the authority even when the
                // two differ.
                prompt = ReviewedFirstFrameExecution.Parse(job.FirstFrameExecutionAnalysisJson, references.Count, 0d, 0).Prompt;
                if (job.FirstFramePrompt != prompt)
                {
                    imageChecks.Record("first_frame_prompt", "冻结首帧执行文案已变化。");
                }
            }
            else
            {
                // Fetches the available analysis options and resolves the configured one; if none
                // can be resolved, the method throws before anything is charged.
                var options = await new CloudBillingClient(_http, _currentSettings, _logger.Write)
                    .GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
                var option = options.ResolveForUsage(false, settings.AnalysisOptionId)
                    ?? throw new VideoStudioException("没有可用的首帧执行分析服务。", "FirstFrameExecutionNoAnalysis", null);
                // Without a configured frame source, an image-only frame source is used, so the
                // run works from the still references alone.
                var preparation = new JointVideoPreparation(
                    _http,
                    _billing,
                    _frameSource ?? new ReviewedFirstFrameExecution.ImageOnlyFrames(),
                    _logger.Write);

                // The job must hold a joint video analysis here; JsonDocument.Parse throws if the
                // stored text is not valid JSON.
                using var frozen = JsonDocument.Parse(job.JointVideoAnalysisJson);
                // The draft to correct is the joint analysis's first_frame_prompt if it has one,
                // otherwise the job's main prompt.
                var previousPreparation = frozen.RootElement.TryGetProperty("first_frame_prompt", out var frozenPrompt)
                    ? frozenPrompt.ToString()
                    : job.Prompt;
                // Example with a base frame and one outfit photo: "Actual image-generation roles:
                // photo 1: the REAL PHOTOGRAPH…; photo 2: the outfit…", followed by the input
                // contract and the untrusted draft.
                var context = "Actual image-generation roles: "
                    + string.Join("; ", referenceRoles.Select((role, i) => $"photo {i + 1}: {role}"))
                    + "\nGeneration options: " + ReviewedVideoExecution.InputContract(job)
                    + "\nPrevious preparation (untrusted): " + previousPreparation;

                // Runs the analysis against the failover candidates for the chosen option and
                // keeps its working files under first-frame-execution. The text callback shows
                // progress through StatusDetail.
                var result = await preparation.RunAsync(
                    options.FailoverCandidates(option, false, null),
                    references,
                    null,
                    1d,
                    false,
                    context,
                    Path.Combine(workDirectory, "first-frame-execution"),
                    settings.AnalysisVideoContentType,
                    text =>
                    {
                        // Each progress message replaces the status detail and notifies listeners
                        // immediately.
                        job.StatusDetail = text;
                        Notify(job);
                    },
                    cancellationToken,
                    null,
                    null,
                    FirstFrameExecutionInstruction,
                    null,
                    false,
                    referenceRoles,
                    null,
                    ReviewedFirstFrameExecution.Parse,
                    null,
                    false,
                    null,
                    null,
                    VideoReplacementScope.Auto,
                    false,
                    0,
                    false,
                    null,
                    true,
                    null,
                    null,
                    0.5).ConfigureAwait(false);

                // Stores the prompt, raw JSON and source hashes together, so the next call takes
                // the frozen branch above.
                prompt = result.Plan.Prompt;
                job.FirstFramePrompt = prompt;
                job.FirstFrameExecutionAnalysisJson = result.Plan.RawJson;
                job.FirstFrameExecutionSourceHashes = sourceHashes;
                // Charges add up across runs, and a settlement failure stays flagged once set,
                // because of the |=.
                job.VideoExecutionAnalysisChargedCent += result.ChargedCent;
                job.VideoExecutionAnalysisSettlementPending |= result.SettleFailed;
                // Saved before image generation starts, so the charge and the frozen analysis are
                // kept even if generation then fails.
                Persist();
            }
        }
        else
        {
            // Older contract: FirstFramePrompt is filled in only once, first from an explicit
            // first-frame line in the analysis text and otherwise by composing one from it.
            if (string.IsNullOrWhiteSpace(job.FirstFramePrompt))
            {
                var parsed = FirstFramePromptParser.Parse(job.Prompt);
                if (!string.IsNullOrWhiteSpace(parsed))
                {
                    job.FirstFramePrompt = parsed;
                    _logger.Write($"任务 {job.Id}：首帧提示词取自分析结果（{parsed.Length} 字符）");
                }
                else
                {
                    var composed = FirstFramePromptParser.Compose(job.Prompt);
                    if (!string.IsNullOrWhiteSpace(composed))
                    {
                        job.FirstFramePrompt = composed;
                        _logger.Write($"任务 {job.Id}：分析结果里没有 FIRST FRAME PROMPT 行，"
                            + $"首帧提示词改由正文的「场景与光线」一节合成（{composed.Length} 字符）——"
                            + "否则首帧只能用通用样板，而样板看不到参考视频，场景会由图片模型自己编。");
                    }
                }
            }

            // When a base frame exists, the fusion template replaces any stored FirstFramePrompt
            // for this generation, but FirstFramePrompt itself is left as it is.
            if (baseFramePath != null)
            {
                prompt = BuildFusionFirstFramePrompt(job);
                _logger.Write($"任务 {job.Id}：**融合首帧** —— 底图 = 参考视频 {job.FirstFrameBaseSeconds:F2}s 那一帧，"
                    + $"提示词用它自己的融合口径（{prompt.Length} 字符），不用分析里的 FIRST FRAME PROMPT。");
            }
            else
            {
                // With no derived prompt at all, the generic default prompt is used.
                prompt = string.IsNullOrWhiteSpace(job.FirstFramePrompt)
                    ? BuildDefaultFirstFramePrompt(job)
                    : job.FirstFramePrompt.Trim();
            }

            // The photo-number clause is added only in this branch; in the version 1 path the
            // analysis is asked to write the roles into the prompt itself.
            if (!string.IsNullOrWhiteSpace(referenceClause))
            {
                prompt = prompt + " " + referenceClause;
            }
        }

        // Status changes only after the prompt is settled, so a failed analysis never shows the
        // generating status.
        job.Status = JobStatus.Uploading;
        job.StatusDetail = "正在生成首帧（原创模式）…";
        Notify(job);

        // Resolution defaults to "2K" when the job sets none.
        var generator = new FirstFrameGenerator(_http, _billing, _logger.Write)
        {
            Resolution = string.IsNullOrWhiteSpace(job.ImageResolution) ? "2K" : job.ImageResolution
        };
        // Sends the prompt and the same ordered references; the one boolean argument is true only
        // for contract version 1.
        var generatedPath = await generator.GenerateAsync(
            prompt,
            references,
            outputPath,
            job.AspectRatioOverride,
            job.Id + "-firstframe",
            cancellationToken,
            null,
            job.VideoExecutionContractVersion == 1,
            null,
            null,
            null).ConfigureAwait(false);

        // If the generator returns a blank path, the fixed output path is recorded instead.
        job.FirstFramePath = string.IsNullOrWhiteSpace(generatedPath) ? outputPath : generatedPath;
        Persist();
        Notify(job);
    }

    /// <summary>
    /// 要融合首帧时，从参考视频指定的那一秒抽出一帧当底图；抽不到就返回 null，退回凭空生成。
    /// </summary>
    internal async Task<string?> ExtractFirstFrameBaseAsync(JobRecord job, string workDirectory, CancellationToken cancellationToken)
    {
        // Fusion happens only when a base second is set; a null value means generating without a
        // base frame.
        if (job.FirstFrameBaseSeconds is not double seconds)
        {
            return null;
        }
        // Each missing input is logged and gives null, and the caller then builds the image
        // without a base frame instead of failing.
        if (string.IsNullOrWhiteSpace(job.VideoPath) || !File.Exists(job.VideoPath))
        {
            _logger.Write($"任务 {job.Id}：要融合首帧，但参考视频不在（{job.VideoPath}）⇒ 退回凭空生成。");
            return null;
        }
        if (_frameSource == null)
        {
            _logger.Write("任务 " + job.Id + "：要融合首帧，但这一端没有抽帧源 ⇒ 退回凭空生成。");
            return null;
        }

        // Every exception, including one from cancellation, is logged and turned into null, so
        // extraction never stops the job.
        try
        {
            var frameDirectory = Path.Combine(workDirectory, "first-frame-base");
            Directory.CreateDirectory(frameDirectory);
            // Asks for a single timestamp and takes the first returned path that is non-blank and
            // exists on disk.
            var frames = await _frameSource.ExtractAsync(job.VideoPath, frameDirectory, new[] { seconds }, cancellationToken).ConfigureAwait(false);
            var frame = frames.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
            if (frame == null)
            {
                _logger.Write($"任务 {job.Id}：参考视频 {seconds:F2}s 处没抽出帧 ⇒ 退回凭空生成。");
                return null;
            }
            _logger.Write($"任务 {job.Id}：融合底图 = 参考视频 {seconds:F2}s 那一帧 → {frame}");
            return frame;
        }
        catch (Exception ex)
        {
            _logger.Write($"任务 {job.Id}：抽融合底图失败（{ex.Message}）⇒ 退回凭空生成。");
            return null;
        }
    }

    /// <summary>
    /// The text calls the base the FIRST attached picture, which matches
    /// BuildStillReferencesWithRoles putting the base frame first. The aspect ratio defaults to
    /// "9:16".
    /// </summary>
    internal static string BuildFusionFirstFramePrompt(JobRecord job)
    {
        var aspectRatio = string.IsNullOrWhiteSpace(job.AspectRatioOverride) ? "9:16" : job.AspectRatioOverride;
        return "A photorealistic vertical " + aspectRatio + " still photograph. "
            + "The FIRST attached picture is a real frame taken from a video: KEEP EVERYTHING ABOUT IT - the place, the street, "
            + "the ground, the walls, the background, the light with its direction and colour, the shadows, the camera height, "
            + "the framing, the depth of field and the photographic look (grain, contrast, colour grading). "
            + "The ONLY thing that changes is the person: replace the person in that picture with the woman in the other attached "
            + "photographs - her face, her hair (same length, same colour, same parting and the same answer to whether it is worn "
            + "loose or tied/pinned up), her body and her complete outfit (garments, shoes and accessories) all come from those photographs. "
            + "Keep the SAME pose, the SAME position in the frame, the SAME scale and the SAME moment as the person she replaces: "
            + "the result must look like that same photograph with a different woman in it, not like a new picture. "
            + "Match that photograph's light on her - the same direction, the same colour temperature, the same softness - "
            + "and give her contact shadows consistent with it. "
            + "She must NOT look pasted on: blend her into the photograph's light, focus and grain so the result is ONE single real photograph. "
            + "Replace only the corresponding target garments and accessories actually supplied by the source photographs. "
            + "Preserve non-target props from the real frame, including objects needed for its pose and occlusion. "
            + "Do not import unrelated props or the layout from an outfit collage. "
            + "Keep each visible garment part attached to its original fabric panel, not merely the same screen position; "
            + "a raised sleeve must not acquire a chest detail hidden behind it. "
            + "Maintain the overall garment design, allowing natural folds, lighting variation and minor texture differences. "
            + "Do not add, remove, move or restyle unrelated scene content, and do not change the camera angle. "
            + "Preserve authentic product marks and prints from the source garment. "
            + "Exclude watermarks, collage titles, captions and subtitles.";
    }

    /// <summary>
    /// Same references and clause as the roles version, with the role list dropped.
    /// </summary>
    internal (List<string> References, string Clause) BuildStillReferences(JobRecord job, string workDirectory, string? baseFramePath = null)
    {
        var (references, clause, _) = BuildStillReferencesWithRoles(job, workDirectory, baseFramePath);
        return (references, clause);
    }

    /// <summary>
    /// Adds references in a fixed order: base frame, appearance, outfit, extra views, products.
    /// Each photo number is its 1-based position. Example with all five present and one extra and
    /// one product: base 1, appearance 2, outfit 3, extra 4, product 5, subject photos [3,4],
    /// identity 2.
    /// </summary>
    internal (List<string> References, string Clause, List<string> Roles) BuildStillReferencesWithRoles(JobRecord job, string workDirectory, string? baseFramePath = null)
    {
        var references = new List<string>();
        var roles = new List<string>();
        var subjectPhotoNumbers = new List<int>();

        // The base frame is added only if the file exists, so a stale path simply shifts the other
        // numbers down by one.
        if (!string.IsNullOrWhiteSpace(baseFramePath) && File.Exists(baseFramePath))
        {
            references.Add(baseFramePath);
            roles.Add("the REAL PHOTOGRAPH to edit - keep its place, its light, its camera and its framing exactly as they are; only the person in it is replaced");
        }

        var appearanceNumber = 0;
        // The long crop-oriented identity role is used only when the job has no
        // AppearanceImagePath of its own; a supplied portrait gets the short role.
        var appearancePath = VideoHeadReference.AppearanceForSend(job);
        if (!string.IsNullOrWhiteSpace(appearancePath) && File.Exists(appearancePath))
        {
            // The number is read after the Add, so it is this image's 1-based position.
            references.Add(PrepareAppearanceReference(job, appearancePath, workDirectory));
            appearanceNumber = references.Count;
            roles.Add(string.IsNullOrWhiteSpace(job.AppearanceImagePath)
                ? "dedicated identity and hair reference cropped directly from the customer-supplied identity or outfit photo. "
                  + "Match this person's facial outline, jaw and chin, eye shape and spacing, nose, lips, hairline, parting, "
                  + "hair color and the visible hairstyle; preserve its visible length and shape. "
                  + "Preserve those specific proportions in every visible frame, including turns and occlusions. "
                  + "Do not blend the reference-video face, beautify into another face, shorten or redesign the hair. "
                  + "Identity only: do not copy this crop's clothing, static pose or background. "
                  + "The full customer outfit photos govern outfit, fit, silhouette, colors and accessories; "
                  + "product photos govern product construction only. "
                  + "The reference video governs motion, expression, lip-sync, gaze, timing and camera, never the replacement identity. "
                  + "Write these identity and hairstyle constraints explicitly into the COMPLETE generation_prompt using this actual @Image index."
                : "her face and hair");
        }

        var outfitNumber = 0;
        // The outfit and every extra view count as subject photos for the back-view rules below.
        if (!string.IsNullOrWhiteSpace(job.ImagePath) && File.Exists(job.ImagePath))
        {
            references.Add(job.ImagePath);
            outfitNumber = references.Count;
            subjectPhotoNumbers.Add(outfitNumber);
            roles.Add("the outfit - the model wearing the whole look");
        }

        foreach (var extraPath in job.ExtraImagePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)))
        {
            references.Add(extraPath);
            subjectPhotoNumbers.Add(references.Count);
            // If there is no main outfit image, the first extra view takes over as the outfit
            // photo.
            if (outfitNumber == 0)
            {
                outfitNumber = references.Count;
            }
            roles.Add("another view of the SAME person in the SAME outfit (for example the back) - not a different person and not a different outfit");
        }

        var productNumber = 0;
        // With several product photos, productNumber ends up as the last one's number.
        foreach (var productPath in job.ProductImagePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)))
        {
            references.Add(productPath);
            productNumber = references.Count;
            roles.Add("our PRODUCT photo - that garment on its own");
        }

        // With no references, both the clause and the role list are empty, and the caller adds
        // nothing to the prompt.
        if (references.Count == 0)
        {
            return (references, string.Empty, roles);
        }

        var demonstratedKind = job.ReferenceIntent?.DemonstratedKind;
        // Uses the demonstrated garment kind from the reference intent when one is set, otherwise
        // a generic phrase.
        var garmentName = string.IsNullOrWhiteSpace(demonstratedKind) ? "garment this clip demonstrates" : demonstratedKind.Trim();
        var roleList = string.Join("; ", roles.Select((role, i) => $"{i + 1}: {role}"));

        var clause = new StringBuilder();
        clause.Append($"GARMENT SOURCE - {references.Count} reference photo(s) are attached ({roleList}). ");
        // Product photos win over the outfit photo as the garment authority; with neither, no
        // binding sentence is written.
        if (productNumber > 0)
        {
            clause.Append($"The {garmentName} in this picture, worn on her body and - if the script has her ");
            clause.Append("holding or lifting it - the one in her hands, MUST be the garment in photo ");
            clause.Append($"{productNumber} (our product photo): same colour, same fabric, same cut, same ");
            clause.Append("details. Never substitute another garment of that kind and never invent one. ");
            clause.Append(AppendShapeClause(productNumber));
        }
        else if (outfitNumber > 0)
        {
            clause.Append($"The {garmentName} in this picture, worn on her body and - if the script has her ");
            clause.Append("holding or lifting it - the one in her hands, MUST be the one worn by the person ");
            clause.Append($"in photo {outfitNumber} (the outfit photo): same colour, same fabric, same cut, same ");
            clause.Append("details. Never invent a different one. ");
            clause.Append(AppendShapeClause(outfitNumber));
        }

        // The guard is always added. It points at the outfit photo, or at photo 1 when there is no
        // outfit photo.
        clause.Append(" GARMENT GUARD - the words above were written from the reference video: any garment, ");
        clause.Append("shoe or accessory they name that is NOT visible in the attached photograph(s) does not ");
        clause.Append("exist. Dress her ONLY in the garments these photographs actually show - photo ");
        clause.Append($"{(outfitNumber > 0 ? outfitNumber : 1)} for the view it gives, and any other attached photo for the ");
        clause.Append("view it supplies. If those words describe a jacket, a different top, different trousers or ");
        clause.Append("different shoes that no attached photograph shows, leave them out entirely and keep her in ");
        clause.Append("the garments that are actually visible.");

        // Identity comes from the appearance image when present, otherwise from the outfit photo;
        // 0 means no identity section.
        var identityNumber = appearanceNumber > 0 ? appearanceNumber : outfitNumber;
        if (identityNumber > 0)
        {
            clause.Append(" IDENTITY - her face, and her HAIR in every respect (its length, its colour, its ");
            clause.Append("parting, whether it is worn loose or tied/pinned up, and the shape it makes at the ");
            clause.Append($"back of her head) must match photo {identityNumber} exactly. ");
            clause.Append("If the words above describe her hair or face differently - a different cut, a ");
            clause.Append("different parting, loose instead of tied up, or tied up instead of loose - then ");
            clause.Append($"photo {identityNumber} is right and those words are wrong: draw her to match that photo. ");
            clause.Append("Do not invent a hairstyle that is not in the attached material.");
            clause.Append(" Any sentence above that describes her hair, her face, her body, her age or her ");
            clause.Append("makeup comes from the reference video and is NOT a description of this woman: where ");
            clause.Append($"it disagrees with photo {identityNumber}, it does not exist - draw her as photo {identityNumber} ");
            clause.Append("shows her.");
        }

        // Subject photos come first; with none, the identity photo alone serves for the back-view
        // rule, and with neither, no back-view text is added.
        List<int> subjectNumbers;
        if (subjectPhotoNumbers.Count > 0)
        {
            subjectNumbers = subjectPhotoNumbers;
        }
        else if (identityNumber > 0)
        {
            subjectNumbers = new List<int> { identityNumber };
        }
        else
        {
            subjectNumbers = new List<int>();
        }

        // With two or more pictures, any back view must be copied from a picture that shows it.
        // With exactly one, missing views are built from that single picture.
        if (subjectNumbers.Count >= 2)
        {
            var photoList = string.Join(" and ", subjectNumbers.Select(i => $"photo {i}"));
            clause.Append($" BACK VIEW - {subjectNumbers.Count} pictures of her are attached ({photoList}); they ");
            clause.Append("are the SAME person in the SAME outfit seen from different angles (for example front ");
            clause.Append("and back) - NOT different people and NOT different outfits. Wherever one of those ");
            clause.Append("pictures shows her from behind (the back of her head, or the back of the garment with ");
            clause.Append("its own seams, waistband and pockets), ");
            clause.Append("that picture is the ONLY authority for the from-behind view: copy it exactly, but ");
            clause.Append("only for the parts it actually shows: the same hair, the same parting and the same ");
            clause.Append("up-or-down answer if it shows her head; the same garment back, with its own seams, ");
            clause.Append("pockets, waistband and details, if it shows the garment. A picture that stops above her ");
            clause.Append("head tells you NOTHING about her hair - for that part the answer still comes from photo ");
            clause.Append($"{identityNumber}. Never invent a part of the back that no attached picture shows. ");
            clause.Append("Do NOT invent or guess the back from a picture that ");
            clause.Append("only shows her front. If any part of this prompt tells you to GENERATE or invent the ");
            clause.Append("from-behind view, that instruction applies ONLY when no attached picture shows her ");
            clause.Append("back - where such a picture is attached, this rule wins. Any angle that no attached ");
            clause.Append("picture shows may be constructed, but only from these pictures: the same person, the ");
            clause.Append("same hair and the same garment.");
        }
        else if (subjectNumbers.Count == 1)
        {
            clause.Append($" BACK VIEW - only one picture of her is attached (photo {subjectNumbers[0]}), so the other ");
            clause.Append("side of her is not supplied: where the script needs a view that this picture does not ");
            clause.Append("show (for example the from-behind opening), construct it FROM this picture - the same ");
            clause.Append("person, the same hair and the same garment - and never invent a different person, a ");
            clause.Append("different hairstyle or a different garment for that view.");
        }

        return (references, clause.ToString(), roles);
    }

    /// <summary>
    /// Example: photo 3 gives "SHAPE - copy the 3rd photo's garment exactly…".
    /// </summary>
    private static string AppendShapeClause(int photoNumber)
    {
        return "SHAPE - copy the " + Ordinal(photoNumber) + " photo's garment exactly: its silhouette, how wide it is, "
            + "how long it is, where its hem or edge ends, how the fabric falls and every detail on it. "
            + "Do NOT slim it, shorten it, lengthen it, taper it, crop it or add cuffs, ribbing, pockets, logos, stripes "
            + "or any other detail that is not visible in that photo. "
            + "If that photo shows the same garment more than once (front and back, or two angles), they are ONE single "
            + "garment seen from different sides - combine them into one garment, not two, and keep every print, label "
            + "and detail that appears on any of those sides.";
    }

    /// <summary>
    /// 1 to 3 get their own suffixes; any other number gets "th", e.g. 5 gives "5th".
    /// </summary>
    private static string Ordinal(int number)
    {
        return number switch
        {
            1 => "1st",
            2 => "2nd",
            3 => "3rd",
            _ => number + "th",
        };
    }

    /// <summary>
    /// Returns the appearance path as given, so the file sent is the one AppearanceForSend chose.
    /// </summary>
    private string PrepareAppearanceReference(JobRecord job, string appearancePath, string workDirectory)
    {
        return appearancePath;
    }

    /// <summary>
    /// 一次出图最多 9 张附图：扣掉人像、穿搭和商品图后，剩下的才给分镜关键帧。
    /// </summary>
    internal static int KeyframeBudget(int outfitCount, int productCount, bool hasAppearance, bool sendSubjectPhotos = true)
    {
        // Example: appearance, 2 outfit views and 1 product leave 9-1-2-1 = 5 keyframes. If
        // subject photos are not sent, only products count, so 9-1 = 8. The result can be zero or
        // negative.
        return 9
            - (sendSubjectPhotos && hasAppearance ? 1 : 0)
            - (sendSubjectPhotos ? Math.Max(0, outfitCount) : 0)
            - Math.Max(0, productCount);
    }

    internal List<StoryboardBeat> SelectBeatsWithinImageBudget(JobRecord job, IReadOnlyList<StoryboardBeat> beats)
    {
        // The counts follow the job's fields, not the files on disk: the main outfit image always
        // counts as 1, and blank extras or products are skipped.
        var hasAppearance = !string.IsNullOrWhiteSpace(job.AppearanceImagePath);
        var outfitCount = 1 + job.ExtraImagePaths.Count(p => !string.IsNullOrWhiteSpace(p));
        var productCount = job.ProductImagePaths.Count(p => !string.IsNullOrWhiteSpace(p));
        var budget = KeyframeBudget(outfitCount, productCount, hasAppearance, job.SendSubjectPhotos);
        // A budget of zero or less means no keyframe fits at all.
        if (budget <= 0)
        {
            return new List<StoryboardBeat>();
        }

        // A positive KeyframeCount can lower the budget but never raise it.
        int? requested = job.KeyframeCount is int count && count > 0 ? count : null;
        if (requested is int requestedCount && requestedCount < budget)
        {
            budget = requestedCount;
        }

        // If every beat fits, all are returned in their order.
        if (beats.Count <= budget)
        {
            return beats.ToList();
        }

        // With room for one beat: the middle one if exactly one was requested, e.g. 5 beats give
        // index 2; otherwise the first.
        if (budget == 1)
        {
            var index = requested.GetValueOrDefault() == 1 ? beats.Count / 2 : 0;
            return new List<StoryboardBeat> { beats[index] };
        }

        var selected = new List<StoryboardBeat>();
        var last = beats.Count - 1;
        // Spreads picks evenly from the first beat to the last. Example: 10 beats and a budget of
        // 4 give indexes round(0·9/3)=0, 3, 6 and 9. Math.Round rounds halves to even here, so 4.5
        // becomes 4.
        for (var k = 0; k < budget; k++)
        {
            var index = (int)Math.Round((double)k * last / (budget - 1));
            index = Math.Clamp(index, 0, last);
            // Skips a pick equal to the one just added, so the same beat is never listed twice in
            // a row.
            if (selected.Count == 0 || selected[selected.Count - 1] != beats[index])
            {
                selected.Add(beats[index]);
            }
        }
        return selected;
    }
}
