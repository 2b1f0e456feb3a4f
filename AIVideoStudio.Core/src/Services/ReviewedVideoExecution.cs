/*
 * Builds and guards the inputs for video jobs whose prompt comes from a frozen joint analysis.
 * InputContract turns the user's execution options into a JSON string; ValidateSources compares
 * it, the prompt and the source hashes against what was frozen, throwing on any difference. The
 * SourceRoles overloads, SourceRolesForAllImages, ExecutionRoles and SubmittedImages build role
 * text and image lists that are meant to line up entry for entry with the execution uploads.
 * Compose and ImportSources run ValidateSources before they return a prompt or a plan, and
 * ImportSources rewrites the job's stored hashes. Instructions assembles the analysis brief that
 * the planner receives.
 */
using System.Diagnostics.CodeAnalysis;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Video;

namespace AIVideoStudio.Core.Services;

/// <summary>Version/input-binding rules for video compositions that must be analysed before submission.</summary>
public static class ReviewedVideoExecution
{
    /// <summary>
    /// Appended by Instructions only in its Original, non-self-directed branch when
    /// whiteBoardTarget is set. The leading newline keeps it on a line of its own after the
    /// preceding block.
    /// </summary>
    public const string WhiteBoardTargetInstruction =
        "\nWHITE_BOARD_TARGET: the customer outfit source is a white-background flat-lay board of separate items, not a worn look and not a model photo. Enumerate EVERY visible supplied item as its own item_inventory row by position and place it on the reference person; never reproduce the white background, grid, flat-lay layout, captions, numbers or contact-sheet composition in the output. Do not treat the board as a person or copy its arrangement.";

    /// <summary>
    /// The styling counterpart of WhiteBoardTargetInstruction. It is appended after it, under the
    /// same branch, when whiteBoardStyling is set, so both can appear together.
    /// </summary>
    public const string WhiteBoardStylingInstruction =
        "\nWHITE_BOARD_STYLING: one of the supplied product/styling images is a white-background flat-lay board of separate items, not a worn look. Enumerate EVERY visible item on that board as its own item_inventory row and place it on the target person; never reproduce the white background, grid, flat-lay layout, captions, numbers or contact-sheet composition in the output. Never treat the board as a single product or as a detail view of one product.";

    /// <summary>
    /// Throws VideoStudioException with code VideoPromptMissing when the prompt is null, empty or
    /// only whitespace, and returns normally otherwise. The job argument plays no part in the
    /// check.
    /// </summary>
    public static void ValidateOutputPolicy(JobRecord job, string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw new VideoStudioException(
                "视频提示词为空，尚未提交生成。",
                code: "VideoPromptMissing");
    }

    /// <summary>
    /// Boolean form of ValidateOutputPolicy for callers that only need a yes or no. It swallows
    /// only VideoStudioException, so any other exception still propagates.
    /// </summary>
    public static bool HasValidOutputPolicy(JobRecord job)
    {
        try
        {
            // A null prompt becomes an empty string, which fails the whitespace check, so a job
            // with no prompt reports false instead of reaching the validator with null.
            ValidateOutputPolicy(job, job.Prompt ?? "");
            return true;
        }
        catch (VideoStudioException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when no version check is needed or the frozen analysis declares outfit policy version
    /// 2. Version 2 is the value the PER_SHOT_LOOK_BINDING block in Instructions asks the planner
    /// to return.
    /// </summary>
    public static bool HasCurrentOutfitPolicy(JobRecord job)
    {
        // With zero or one outfit photo, or a Group presentation, there are no separate looks to
        // bind per shot, so the policy counts as current. For example, 1 outfit in SingleOutfit
        // gives true without reading any JSON.
        if (job.OutfitImagePaths.Count <= 1
            || job.VideoPresentation == VideoPresentationMode.Group)
            return true;
        // Multiple looks with no analysis cannot prove the newer policy, so the answer is false.
        if (string.IsNullOrWhiteSpace(job.JointVideoAnalysisJson)) return false;
        // Malformed JSON makes JsonDocument.Parse throw, so a corrupt analysis surfaces as an
        // exception instead of false.
        using var document = System.Text.Json.JsonDocument.Parse(job.JointVideoAnalysisJson);
        // The key must be a JSON number that fits an Int32 and equals 2. A string "2" fails the
        // ValueKind check, and 3 fails the equality, so both give false.
        return document.RootElement.TryGetProperty(
                "outfit_policy_version",
                out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Number
            && value.TryGetInt32(out var version)
            && version == 2;
    }

    /// <summary>The user's execution options, stable across analysis-result JSON key orders.</summary>
    public static string InputContract(
        bool compilation,
        GenerationMode mode,
        VideoPresentationMode? presentation,
        bool selfDirected,
        int seconds,
        bool firstFrame,
        bool keyframes,
        bool subjects,
        bool video,
        int outfits = 0,
        int products = 0,
        bool identity = false,
        double? firstFrameBaseSeconds = null,
        IReadOnlyList<int>? accessoryProducts = null,
        bool lookbookReference = false,
        IReadOnlyList<JobSubject>? subjectList = null)
    {
        // The anonymous object sets the base key order. The derived selfDirectedSeconds is forced
        // to 0 for reference-led jobs, so changing seconds on a non-self-directed job leaves the
        // contract unchanged; with selfDirected true and seconds 15 it records 15.
        var contract = System.Text.Json.JsonSerializer.Serialize(
            new { compilation, mode, presentation, selfDirected,
                selfDirectedSeconds = selfDirected ? seconds : 0,
                firstFrame, keyframes, subjects, video,
                outfits, products, identity, firstFrameBaseSeconds });
        // Extra keys are spliced in by cutting the serialized object's final closing brace and
        // writing it back after the new property. Indices are de-duplicated and sorted, so
        // selections [3,1,3] and [1,3] produce the same contract. A null list and an empty list
        // both add nothing.
        if (accessoryProducts is { Count: > 0 })
            contract = contract[..^1] + ",\"selectedAccessoryProducts\":"
                + System.Text.Json.JsonSerializer.Serialize(accessoryProducts.Distinct().Order().ToArray()) + "}";
        // The key appears only when true, so a false lookbook flag yields the same string as a
        // contract built without one.
        if (lookbookReference)
            contract = contract[..^1] + ",\"lookbookReference\":true}";
        // Named subjects materially change execution and must invalidate a frozen analysis.
        if (subjectList is { Count: > 0 })
        {
            // Subjects with no non-blank image path are dropped. Each kept subject records its
            // normalized kind, display label and the number of non-blank images, so adding a photo
            // to a subject or renaming it changes the contract.
            var subjectsContract = subjectList
                .Where(subject => subject.ImagePaths.Any(path => !string.IsNullOrWhiteSpace(path)))
                .Select(subject => new
                {
                    kind = JobSubjectKinds.Normalize(subject.Kind),
                    label = subject.DisplayLabel,
                    images = subject.ImagePaths.Count(path => !string.IsNullOrWhiteSpace(path))
                })
                .ToArray();
            // If every subject was filtered out, no subjects key is added, matching the contract
            // for an empty subject list.
            if (subjectsContract.Length > 0)
                contract = contract[..^1] + ",\"subjects\":"
                    + System.Text.Json.JsonSerializer.Serialize(subjectsContract) + "}";
        }
        // The result is stored on the job and later compared by plain string equality in
        // ValidateSources, so any change in key order or formatting here counts as option drift.
        return contract;
    }

    /// <summary>
    /// Maps job fields onto the detailed overload. The outfit and product counts are raw list
    /// counts that include blank entries, identity is whether an appearance path is set, and the
    /// accessory indices are only the selected ones, not the required product indices.
    /// </summary>
    public static string InputContract(JobRecord job) => InputContract(
        job.IsCompilation, job.GenerationMode, job.VideoPresentation, job.IsSelfDirectedVideo,
        job.SelfDirectedSeconds, job.SendFirstFrame, job.SendKeyframes,
        job.SendSubjectPhotos, job.SendReferenceVideo,
        job.OutfitImagePaths.Count, job.ProductImagePaths.Count,
        !string.IsNullOrWhiteSpace(job.AppearanceImagePath),
        job.FirstFrameBaseSeconds,
        job.SelectedAccessoryProductIndices,
        job.UseLookbookReferenceVideo,
        job.Subjects);

    /// <summary>The role assigned to one supplied named subject; any kind other than person or object is treated as a pet.</summary>
    public static string SubjectSourceRole(JobSubject subject)
    {
        // The kind is normalized first, so the switch below compares the canonical value, not the
        // raw stored one.
        var kind = JobSubjectKinds.Normalize(subject.Kind);
        var label = subject.DisplayLabel;
        // The label is placed between quotes exactly as given. Any kind other than normalized
        // person or object falls through to the pet role.
        return kind switch
        {
            "person" => "subject_person \"" + label + "\": additional supplied person; supplies face, hair and body identity only; no clothing, product, background, pose or primary-identity authority",
            "object" => "subject_object \"" + label + "\": supplied object/product; supplies shape, proportions, colour, material and markings only; no person, clothing, identity or scene authority",
            _ => "subject_pet \"" + label + "\": supplied pet; supplies species, breed, size, coat colour/pattern, face, ears, tail and body identity only; no human identity, clothing, product or scene authority"
        };
    }

    /// <summary>
    /// Roles come out in upload order: an optional selected_identity entry, then one
    /// customer_outfit entry per outfit numbered from 1, then one exact_product_detail entry per
    /// product. For example, outfits 2, products 1 and identity true give four entries: identity,
    /// outfit 1, outfit 2, product 1. Zero outfits or products contribute nothing for that group.
    /// </summary>
    public static IReadOnlyList<string> SourceRoles(int outfits, int products, bool identity,
        bool outfitIsCompleteLook = false) => [.. (identity
            ? ["selected_identity: user-selected face, whole head and hair ONLY; no clothing, background or pose authority"]
            : Array.Empty<string>())
        .Concat(Enumerable.Range(1, outfits).Select(index => outfitIsCompleteLook
            ? "customer_outfit source photo " + index + ": COMPLETE LOOK source. This photo shows a complete target outfit on one person. Enumerate EVERY visible supplied garment/accessory as separate items by position (upper body outer, upper body inner, lower body, feet, bag, eyewear, headwear). Do not collapse the look to the one item that the product/detail photos show. This photo governs the customer outfit design; its identifiable real person supplies face and hair when the selected mode reuses source people. A specified portrait overrides the face only, not the source clothing. Map each item to the same position/function in @Video1; preserve reference-only items with no supplied counterpart."
            : "customer_outfit source photo " + index + ": this ordinal identifies a source photo, not a distinct outfit unless the explicit presentation policy requires separate looks. Visually determine whether these are the same product's different angles/open states or distinct products/looks. This photo governs visible customer clothing/product design. Its identifiable real person supplies face and hair when the selected mode reuses source people; a missing separate portrait does not remove this identity authority. A specified portrait overrides that face only, not the source clothing. Do not infer a complete set of supplied items from a product-only photo, or map an item shown at one position/function to an item at a different position/function."))
        .Concat(Enumerable.Range(1, products).Select(index =>
            "exact_product_detail " + index + ": supplied product design/material/construction, no identity or scene authority. Determine this product's own position/function from its image and the user's request; do not assume it is a detail view of the outfit. If it is a bag, handbag, purse or backpack, create its own carried-bag item and replace the matching reference bag one-to-one; never attach it to the outfit as a garment detail. Only when the customer outfit source is an explicitly selected COMPLETE LOOK and this product visibly matches a garment in that look may it attach as a front/back/detail view of that matching item; never narrow the complete look to this product."))];

    /// <summary>
    /// Selected accessory indices and required product indices are merged and de-duplicated before
    /// they are upgraded to user_selected_item roles. The direct flag holds only for Original-mode
    /// jobs that are not self-directed.
    /// </summary>
    public static IReadOnlyList<string> SourceRoles(JobRecord job) => SourceRoles(job.OutfitImagePaths.Count,
        job.ProductImagePaths.Count,
        !string.IsNullOrWhiteSpace(job.AppearanceImagePath),
        job.SelectedAccessoryProductIndices
            .Concat(job.RequiredProductImageIndices)
            .Distinct()
            .ToArray(),
        job.GenerationMode == GenerationMode.Original && !job.IsSelfDirectedVideo,
        job.OutfitIsCompleteLook);

    /// <summary>Roles for every uploaded source image, followed by the named subjects' images.</summary>
    public static IReadOnlyList<string> SourceRolesForAllImages(JobRecord job)
    {
        // Starts from the job-level roles, which already carry the direct or complete-look choice
        // and any user_selected_item upgrades.
        var baseRoles = SourceRoles(job);
        // The identity slot exists only when an appearance path is set. It offsets every later
        // index by one.
        var appearanceCount = string.IsNullOrWhiteSpace(job.AppearanceImagePath) ? 0 : 1;
        var baseOutfitCount = job.OutfitImagePaths.Count;
        // Identity and outfit roles are kept unconditionally. Blank outfit paths are not filtered
        // here.
        var roles = baseRoles.Take(appearanceCount + baseOutfitCount).ToList();
        // The remaining roles are product roles, and each one is kept only when its product path
        // is non-blank. This matches the blank filtering SubmittedImages applies to product paths.
        for (var index = appearanceCount + baseOutfitCount;
             index < baseRoles.Count;
             index++)
        {
            // Converts the position in baseRoles back to a product index. For example, with
            // identity and 2 outfits, role index 4 maps to product index 1.
            var productIndex = index - appearanceCount - baseOutfitCount;
            // The bounds check skips any role past the end of ProductImagePaths instead of
            // indexing out of range.
            if (productIndex < job.ProductImagePaths.Count
                && !string.IsNullOrWhiteSpace(job.ProductImagePaths[productIndex]))
                roles.Add(baseRoles[index]);
        }
        // Named subjects append after every uploaded image in the same exact order,
        // each contributing its images in upload order.
        foreach (var subject in job.Subjects)
        {
            // Each non-blank image of a subject gets its own copy of that subject's role. A
            // subject with three photos therefore adds three identical entries.
            foreach (var path in subject.ImagePaths)
            {
                // Blank paths are skipped here as in SubmittedImages, so the roles stay aligned
                // with the subject images actually sent.
                if (string.IsNullOrWhiteSpace(path)) continue;
                roles.Add(SubjectSourceRole(subject));
            }
        }
        // Holds the identity, outfit, non-blank product and subject-image roles, in that order.
        return roles;
    }

    /// <summary>
    /// The shared layout is identity (0 or 1 slot), then outfits, then products. A selected
    /// accessory index i overwrites the entry at identity offset plus outfits plus i.
    /// </summary>
    public static IReadOnlyList<string> SourceRoles(int outfits, int products, bool identity,
        IReadOnlyList<int> accessoryProducts, bool direct,
        bool outfitIsCompleteLook = false)
    {
        // The direct replication role set is used only when the job is direct and the outfit is
        // not a complete look. A complete look always gets the generic roles with their COMPLETE
        // LOOK text. ToArray gives a local array that the loop below can overwrite.
        var roles = direct && !outfitIsCompleteLook
            ? DirectVideoReplication.SourceRoles(outfits, products, identity).ToArray()
            : SourceRoles(outfits, products, identity, outfitIsCompleteLook).ToArray();
        // Indices below 0 or at or beyond products are ignored. For example, identity true,
        // outfits 2 and accessory index 1 overwrite roles[4], the second product's role, while
        // index 5 with 3 products is skipped.
        foreach (var index in accessoryProducts.Where(i => i >= 0 && i < products))
            roles[(identity ? 1 : 0) + outfits + index] =
                "user_selected_item: explicitly selected item; it MUST appear in the output. Wear, carry, hold or use this exact item in a natural state even when the reference video has no exact counterpart or action; never exclude it. Preserve its design, material, color and markings. Replace existing items of the same identified role without duplicates. Keep the primary item. Never copy this product photo's background, display layout or identity. This choice overrides automatic restyling of the same identified role.";
        // The count is unchanged by the overwrites; only the text of selected product entries
        // differs.
        return roles;
    }

    /// <summary>
    /// Builds role text for each image in the order SubmittedImages sends them: prepared frames,
    /// identity, outfits, non-blank products, subject images, then any scene background plate.
    /// </summary>
    public static IReadOnlyList<string> ExecutionRoles(JobRecord job)
    {
        var roles = new List<string>();
        // The same condition as SubmittedImages, so the frame roles appear exactly when the first
        // frame and storyboards are uploaded.
        if (job.GenerationMode == GenerationMode.Original
            && !string.IsNullOrWhiteSpace(job.FirstFramePath))
        {
            // The first frame always takes the first execution slot when present.
            roles.Add("approved opening first frame at 0s");
            // Storyboard roles name only the file name, one per non-blank keyframe path, in list
            // order.
            roles.AddRange(job.KeyframePaths.Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => "prepared chronological storyboard: " + Path.GetFileName(path)));
        }
        // The job-level roles supply identity, outfit and product text so the selected-item
        // upgrades carry over to execution.
        var baseRoles = SourceRoles(job);
        var appearanceCount = string.IsNullOrWhiteSpace(job.AppearanceImagePath) ? 0 : 1;
        var baseOutfitCount = job.OutfitImagePaths.Count;
        // This uses the same appearance lookup as SubmittedImages when no override is passed, so
        // the identity role and the identity image agree on whether one is sent.
        var identitySubmitted =
            !string.IsNullOrWhiteSpace(VideoHeadReference.AppearanceForSend(job));
        // Identity and outfit roles appear only when subject photos are sent, matching
        // SubmittedImages.
        if (job.SendSubjectPhotos)
        {
            // When a dedicated head crop is sent, the identity slot gets a crop-specific role.
            // That role tells the planner to restate the identity and hair constraints in the
            // generation prompt.
            if (identitySubmitted && VideoHeadReference.UsesDedicatedHead(job))
            {
                roles.Add("dedicated identity and hair reference cropped directly from the customer-supplied identity or outfit photo. Match this person's facial outline, jaw and chin, eye shape and spacing, nose, lips, hairline, parting, hair color and the visible hairstyle; preserve its visible length and shape. Preserve those specific proportions in every visible frame, including turns and occlusions. Do not blend the reference-video face, beautify into another face, shorten or redesign the hair. Identity only: do not copy this crop's clothing, static pose or background. The full customer outfit photos govern outfit, fit, silhouette, colors and accessories; product photos govern product construction only. The reference video governs motion, expression, lip-sync, gaze, timing and camera, never the replacement identity. Write these identity and hairstyle constraints explicitly into the COMPLETE generation_prompt using this actual @Image index.");
            }
            else if (identitySubmitted && appearanceCount == 1)
            {
                // Otherwise the generic selected_identity role is used, but only when the job has
                // its own appearance path, because baseRoles has no identity entry without one.
                roles.Add(baseRoles[0]);
            }
            // Skip removes the identity entry so only the outfit roles follow. Take limits them to
            // the outfit count.
            roles.AddRange(baseRoles.Skip(appearanceCount).Take(baseOutfitCount));
        }
        // What is left after identity and outfits are the product roles, indexed from 0 like
        // ProductImagePaths.
        var remainingRoles = baseRoles.Skip(appearanceCount + baseOutfitCount).ToArray();
        // Blank product paths are skipped so the product roles line up with the filtered product
        // images.
        for (var index = 0; index < remainingRoles.Length; index++)
            if (index < job.ProductImagePaths.Count
                && !string.IsNullOrWhiteSpace(job.ProductImagePaths[index]))
                roles.Add(remainingRoles[index]);
        // Subject roles follow the products, one per non-blank image, in the same order
        // SubmittedImages uses.
        foreach (var subject in job.Subjects)
        {
            foreach (var path in subject.ImagePaths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                roles.Add(SubjectSourceRole(subject));
            }
        }
        // The background plate role comes last, in the same position as the plate in
        // SubmittedImages.
        if (!string.IsNullOrWhiteSpace(job.SceneEdit?.BackgroundImagePath))
            roles.Add("scene background replacement: the supplied background plate defines only the scene/background, not identity or clothing");
        return roles;
    }

    /// <summary>
    /// An explicit appearance argument takes precedence over the job's own lookup. Because ??
    /// replaces only null, passing an empty string suppresses the identity image instead of falling
    /// back.
    /// </summary>
    public static IReadOnlyList<string> SubmittedImages(JobRecord job, string? appearance = null)
    {
        var images = new List<string>();
        // Prepared frames lead the list only for Original-mode jobs that have a first frame. Blank
        // keyframe paths are dropped.
        if (job.GenerationMode == GenerationMode.Original
            && !string.IsNullOrWhiteSpace(job.FirstFramePath))
        {
            images.Add(job.FirstFramePath);
            images.AddRange(job.KeyframePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
        }
        // The identity image and outfit photos are sent only when subject photos are enabled.
        if (job.SendSubjectPhotos)
        {
            if (!string.IsNullOrWhiteSpace(appearance
                    ?? VideoHeadReference.AppearanceForSend(job)))
                images.Add(appearance
                    ?? VideoHeadReference.AppearanceForSend(job)!);
            // Outfit paths are added as stored, including any blank entries, unlike products and
            // subject images below.
            images.AddRange(job.OutfitImagePaths);
        }
        // Products are sent regardless of SendSubjectPhotos, and blank entries are skipped.
        images.AddRange(job.ProductImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
        // Named subject photos join after every uploaded image, in subject upload order.
        foreach (var subject in job.Subjects)
            images.AddRange(subject.ImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
        // The user's own scene plate joins AFTER every uploaded image,
        // so it receives execution index N+1 and no existing index moves.
        if (!string.IsNullOrWhiteSpace(job.SceneEdit?.BackgroundImagePath))
            images.Add(job.SceneEdit.BackgroundImagePath);
        // Compose uses this count as the number of execution images when it validates or rebuilds
        // the prompt.
        return images;
    }

    /// <summary>Import a decoded plan against frozen sources (never merge imported data first).</summary>
    public static T ImportSources<T>(JobRecord job, Func<T> import,
        IReadOnlyList<string>? suppliedImages = null, string? suppliedVideo = null)
    {
        // Jobs not on contract version 1 run the import with no source checks.
        if (job.VideoExecutionContractVersion != 1) return import();
        // Checks prompt, option and source drift against the frozen analysis before anything is
        // imported; any difference throws here.
        ValidateSources(job);
        // The paths and frozen hashes are snapshotted before the import runs, so the later check
        // compares the same files against the same baseline.
        var images = job.AllImagePaths.ToArray();
        var video = job.VideoPath;
        var frozen = job.JointVideoSourceHashes.ToArray();
        // When the caller says which images and video the plan was decoded against, their hashes
        // must match the frozen sequence in both order and content, or the import never runs.
        if (suppliedImages != null && !JointVideoAnalysis
            .SourceHashes(suppliedImages, suppliedVideo).SequenceEqual(frozen))
            throw new VideoStudioException("导入素材的身份、顺序或角色与冻结分析不一致；尚未提交生成。",
                code: "JointVideoSourcesChanged");
        // The import runs only after both checks pass. Its result is held back until the
        // post-import check succeeds.
        var plan = import();
        // Re-hashes the snapshotted paths. If anything changed while the import ran, the plan is
        // discarded with the same error code.
        if (!JointVideoAnalysis.SourceHashes(images, video).SequenceEqual(frozen))
            throw new VideoStudioException("素材在导入期间发生变化，请重新分析；尚未提交生成。",
                code: "JointVideoSourcesChanged");
        // Reaching import rebinds job state to the frozen sources being imported.
        job.JointVideoSourceHashes = JointVideoAnalysis.SourceHashes(job.AllImagePaths, job.VideoPath);
        return plan;
    }

    /// <summary>Reject unapproved prompt, source, or execution-option drift before submission.</summary>
    public static void ValidateSources(JobRecord job)
    {
        // Jobs not on contract version 1 skip every check, so a version change bypasses drift
        // detection entirely.
        if (job.VideoExecutionContractVersion != 1) return;
        // A versioned job with no frozen analysis cannot be checked and is rejected.
        if (string.IsNullOrWhiteSpace(job.JointVideoAnalysisJson))
            throw new VideoStudioException("冻结分析缺失。", code: "JointVideoSourcesChanged");
        // GetProperty throws if generation_prompt is absent, so an analysis without a prompt fails
        // with a JSON exception, not the drift error.
        using var analysis = System.Text.Json.JsonDocument.Parse(job.JointVideoAnalysisJson);
        // Exact string equality is used, so any edit to the prompt, including whitespace, counts
        // as a change.
        var promptChanged = job.Prompt != analysis.RootElement
            .GetProperty("generation_prompt").GetString();
        if (promptChanged)
            throw new VideoStudioException("提示词已变化，请重新分析；尚未提交生成。",
                code: "JointVideoSourcesChanged");
        // Recomputes the options contract from the job's current state and compares it with the
        // stored string. Toggling an option or adding a subject photo trips this check.
        var optionsChanged = job.VideoExecutionInputContract != InputContract(job);
        // The sequence comparison is order-sensitive, so reordering the same images also counts as
        // a change.
        var sourcesChanged = !JointVideoAnalysis.SourceHashes(job.AllImagePaths, job.VideoPath)
            .SequenceEqual(job.JointVideoSourceHashes);
        // Options and sources share one message and code. The prompt check above runs first, so a
        // changed prompt always reports the prompt message even when the options also changed.
        if (optionsChanged || sourcesChanged)
            throw new VideoStudioException("素材或生成选项已变化，请重新分析；尚未提交生成。",
                code: "JointVideoSourcesChanged");
    }

    /// <summary>
    /// Returns the prompt to submit only after ValidateSources passes. It then either validates a
    /// direct replication prompt or rebuilds the expected prompt from the analysis.
    /// </summary>
    public static string Compose(JobRecord job)
    {
        ValidateSources(job);
        // A job with a direct replication plan uses its own prompt unchanged, checked against the
        // image count, video count and a limit derived from the analysis.
        if (DirectVideoReplication.HasPlan(job))
        {
            // The image count comes from SubmittedImages with the job's default appearance,
            // matching what will actually be uploaded.
            var directImages = SubmittedImages(job).Count;
            // Videos counted: 0 when the reference video is not sent, otherwise the number of
            // prepared execution references, or 1 when that list is empty. For example, 3 prepared
            // references give 3.
            var directVideos = job.SendReferenceVideo
                ? job.VideoExecutionReferencePaths.Count > 0
                    ? job.VideoExecutionReferencePaths.Count
                    : 1
                : 0;
            DirectVideoReplication.Validate(job.Prompt ?? "", directImages, directVideos,
                DirectVideoReplication.PromptLimitFor(job.JointVideoAnalysisJson));
            // The direct branch returns job.Prompt itself; Validate must accept it first.
            return job.Prompt;
        }
        // Non-direct jobs need the execution prompt to have been reviewed. An unprepared job is
        // rejected before any parsing.
        if (!job.VideoExecutionPrepared)
            throw new VideoStudioException("完整执行提示词尚未复核。", code: "VideoExecutionNotPrepared");
        // An explicit execution duration above 0 wins. Otherwise self-directed jobs use their own
        // seconds and others use the reference duration; for example 0, self-directed, 15 gives
        // 15.
        var seconds = job.VideoExecutionSeconds > 0
            ? job.VideoExecutionSeconds
            : job.IsSelfDirectedVideo ? job.SelfDirectedSeconds : job.ReferenceSeconds;
        // The same video count rule as the direct branch.
        var videos = job.SendReferenceVideo ? job.VideoExecutionReferencePaths.Count > 0
            ? job.VideoExecutionReferencePaths.Count : 1 : 0;
        // Rebuilds the prompt the analysis implies for the current image count, duration and video
        // count.
        var expected = VideoHeadReference.ParseExecution(job, job.JointVideoAnalysisJson,
            SubmittedImages(job).Count, seconds, videos).Prompt;
        // Any difference between the stored prompt and the rebuilt one blocks submission,
        // including a change in image count that alters the rebuilt text.
        if (job.Prompt != expected)
            throw new VideoStudioException("提示词已变化，请重新分析；尚未提交生成。",
                code: "JointVideoSourcesChanged");
        // Returns the rebuilt prompt, which at this point equals job.Prompt.
        return expected;
    }

    /// <summary>
    /// One note line for execution photo index+1 of count: prepared frames and the head crop are
    /// told by the names the pipeline gives them; any other photo is a customer source, whose
    /// identity counts only when the reference person is replaced.
    /// </summary>
    public static string SourceRoleDescription(GenerationMode mode, bool replaceIdentity, string fileName,
        int index, int count)
    {
        // Prefixes are tested case-insensitively in a fixed order: first-frame, keyframe-,
        // video-head-, then customer source. A name starting with first-frame never reaches the
        // later tests. A customer source counts as identity when the person is replaced or the
        // mode is Original.
        var role = fileName.StartsWith("first-frame", StringComparison.OrdinalIgnoreCase)
            ? "approved opening first frame at 0s"
            : fileName.StartsWith("keyframe-", StringComparison.OrdinalIgnoreCase)
                ? "prepared chronological storyboard still"
                : fileName.StartsWith("video-head-", StringComparison.OrdinalIgnoreCase)
                    ? "dedicated identity and hair crop of the customer person"
                    : replaceIdentity || mode == GenerationMode.Original
                        ? "customer source (person identity, outfit or product)"
                        : "customer source (outfit or product only; the reference person is kept)";
        // The index is zero-based on input and shown one-based. For example, index 0, count 5 and
        // "keyframe-02.png" give "prepared chronological storyboard still [keyframe-02.png, 1 of
        // 5]".
        return $"{role} [{fileName}, {index + 1} of {count}]";
    }

    /// <summary>
    /// Builds the planner brief. Original-mode jobs that are not self-directed get the direct
    /// replication brief and return early. Every other job gets the full task premise: scene stage,
    /// presentation scope, look binding, replacement rules and the JSON output schema.
    /// </summary>
    public static string Instructions(bool compilation, GenerationMode mode,
        VideoPresentationMode? presentation, bool selfDirected, int seconds,
        int outfits, int products, bool identity,
        bool preparedScene = false, bool referenceSceneBase = false,
        bool lookbookReference = false, VideoReplacementScope replacementScope =
            VideoReplacementScope.Auto, bool preserveReferenceIdentity = false,
        string? otherScopeText = null, bool outfitIsCompleteLook = false,
        bool whiteBoardTarget = false, bool whiteBoardStyling = false)
    {
        // In the early-return branch, the preparedScene, referenceSceneBase and lookbookReference
        // arguments have no effect.
        if (!selfDirected && mode == GenerationMode.Original)
        {
            // The image range covers identity, outfits and products only. For example, 2 outfits,
            // 1 product and an identity give 4, so the brief allows only @Image1 to @Image4.
            var imageCount = outfits + products + (identity ? 1 : 0);
            // Each optional block starts with a newline or is empty, so disabled options leave no
            // blank lines. A group or look-compilation presentation adds its role override; the
            // compilation sentence is used only for other presentations.
            return DirectVideoReplication.Instructions
                + "\n" + CompactVideoEdit.InputRoleMap(outfits, products, identity)
                + "\nSelected identity portrait supplied: " + identity + "."
                + (preserveReferenceIdentity
                    ? "\nIDENTITY_MODE=REFERENCE_VIDEO_PERSON: keep the reference video person's face, hairstyle, skin tone and body unchanged. Customer images supply clothing, footwear and accessories only; never copy, blend or replace the face or hair from any customer image, even when that image shows a complete person."
                    : "")
                + (replacementScope == VideoReplacementScope.Auto
                    ? ""
                    : "\n" + VideoReplacementPolicy.Instruction(replacementScope, otherScopeText))
                + (outfitIsCompleteLook
                    ? "\nCUSTOMER LOOK MODE (complete look + product details): the customer outfit source is a COMPLETE LOOK. Enumerate EVERY visible supplied garment/accessory as separate item_inventory rows by position: upper body outer, upper body inner, lower body, feet, bag, eyewear, headwear; include eyewear/accessories the look shows even when @Video1 has no counterpart (mode add). Do not collapse the look to the one item that the product/detail photos show. In source_intent, the complete_look group's variant MUST list ONLY the look photo. Put the product/detail images in a separate one_item_detail_views group for the matching item; its variant lists those product images with per-image views. Never put the product/detail images in the complete_look group, or the whole look collapses into one full-body item. The product/detail sources attach to the matching look item as front/back/detail views; they never create a separate item or narrow the complete look to the product. In item_inventory, use source_images (execution indexes) and a per-image views array, for example \"source_images\":[2,3,4],\"views\":[{\"image_index\":2,\"view\":\"complete front view on model\"},{\"image_index\":3,\"view\":\"front flat-lay\"},{\"image_index\":4,\"view\":\"back flat-lay\"}]. If the look photo shows eyeglasses or sunglasses and @Video1 has none, you MUST add a separate item_inventory row: position \"eyes\", mode \"add\", base_look true, source_images [the look photo], views per image, with a short description. The glasses are part of the complete look and are worn from the first frame, even when @Video1 wears a beanie or hat; do not omit them as a small accessory. Reference-only accessories with no supplied counterpart keep their design and actions."
                    : "")
                + (outfits > 1 && !outfitIsCompleteLook
                    ? "\nMULTI-SOURCE ITEM MODE (merged segment): multiple customer item sources are supplied for this one segment. Treat each source as its own supplied item/look unless the images visibly show the same item from different angles. Map every source to its own item_inventory row and to the reference look/body position it belongs to; never collapse distinct products into one outfit, never treat one product as a detail view of another, and never drop a supplied item because the merged reference clip contains more than one look."
                    : "")
                + $"\nOnly @Image1..@Image{imageCount} exist in this request (total {imageCount} image(s)); never cite any other @Image index in source_groups, item_inventory, color_plan or the prompt."
                + (presentation == VideoPresentationMode.Group
                    ? "\nROLE MAP OVERRIDE (multi-person frame): each customer outfit source above is one person, not a clothing-only view. @ImageN supplies person N's face, hairstyle and complete outfit, and is the identity authority for that video person.\n Multiple people appear simultaneously. Each supplied person photo is ONE person and supplies that person's face, hairstyle and complete outfit; replace the corresponding @Video1 person's face and hair with it, in the binding order the prompt states. Never write 'preserve the original faces' and never treat a visible supplied person as a clothes mannequin. Keep the binding throughout movement, without swapping or blending identities. Also return a top-level identities array with one concrete face/hair description per supplied person (person, source_image, face, hair, head_accessories); never rely on 'face and hairstyle from @ImageN' alone."
                    : presentation == VideoPresentationMode.OutfitCompilation
                        ? "\nROLE MAP OVERRIDE (look compilation): each customer outfit source above is one complete look and, when its photo shows a complete recognizable face, that look's person too. In that look's segment the main person's face, hairstyle and outfit all come from that image; never keep the reference face and change only the clothes, never carry one look's person into another segment, and never blend two people. A look photo without an identifiable face keeps the reference person's face. Looks are bound to @Video1's real outfit phases in upload order (phase 1 to @Image1, phase 2 to @Image2, ...); the client does that binding from your reference_phases, so report every phase @Video1 actually shows and never split the duration into equal shares. Also return a top-level identities array with one concrete face/hair description per look image (person, source_image, face, hair, head_accessories); never rely on 'face and hairstyle from @ImageN' alone."
                        : compilation
                            ? " Distinct outfits appear in upload order, retaining the source video's rhythm."
                            : "")
                + (whiteBoardTarget ? WhiteBoardTargetInstruction : "")
                + (whiteBoardStyling ? WhiteBoardStylingInstruction : "");
        }
        // The base analysis text is chosen in priority order: self-directed, then prepared scene,
        // then reference scene base, then fully original.
        var analysis = selfDirected ? SelfDirectedVideo.AnalysisInstructions(seconds, outfits, products, identity, lookbookReference)
            : preparedScene ? "Direct an original fashion video from the actual approved preparation frames. The approved opening first frame is authoritative for scene, composition and light. Continue that scene naturally with original choreography; prepared storyboard frames define chronological continuations. Customer sources remain authoritative for selected identity and exact wardrobe/products. The reference video supplies tempo, action structure and camera rhythm only; never replace the approved scene with a fresh setting. Reference evidence must not override a supplied identity or supplied garments; retain unassigned content according to the presentation policy."
            : referenceSceneBase
                ? "Plan a semi-original fashion video. An actual reference-video frame will be used as the opening scene base for image editing: preserve that frame's physical background, composition, light and opening pose, replace only the specified customer person/clothing/products. Customer sources define selected identity and exact garments. Create original continuous actions inspired by reference tempo and camera rhythm. Do not plan a different background that would contradict the scene-base editing step."
            : "Direct a completely ORIGINAL fashion video. The original reference video supplies tempo, action structure and camera rhythm only. Design fresh scenes, composition and choreography from all source clothing and identity evidence; do not preserve the reference scene. Determine person identity from actual supplied sources and the presentation policy; preserve exact supplied garments and any selected identity.";
        // Presentation scope is added only for reference-led jobs with an explicit presentation.
        // Its flag is true for Edit mode or when a reference frame is the scene base.
        if (!selfDirected && presentation is { } reviewedPresentation)
        {
            analysis += "\n" + VideoPresentationContract.AnalysisScope(
                reviewedPresentation, outfits,
                mode == GenerationMode.Edit || referenceSceneBase);
        }
        // A missing presentation falls back to OutfitCompilation for compilation jobs and
        // SingleOutfit otherwise. The same fallback names appear in the USER PRESENTATION line.
        var effectivePresentation = presentation
            ?? (compilation ? VideoPresentationMode.OutfitCompilation : VideoPresentationMode.SingleOutfit);
        // Reference-led, non-group jobs get per-shot look binding. It asks for
        // outfit_policy_version 2, the value HasCurrentOutfitPolicy later checks.
        if (!selfDirected && effectivePresentation != VideoPresentationMode.Group)
        {
            analysis += "\nPER_SHOT_LOOK_BINDING: identify the actual complete source looks, grouping matching angles/detail views and keeping visibly different complete wardrobes separate. "
                + "Show distinct looks sequentially in source order within the exact video duration, with a coherent wardrobe change at each assigned reference shot boundary. "
                + "A selected_identity portrait supplies face and hair for ALL looks; without it each look uses the face and hair of that look's own source person. "
                + "Never copy the first look's face into later looks without a selected portrait. Product-only views cannot supply identity. A dedicated identity crop is identity ONLY and never a complete wardrobe source.\r\n"
                + "For EVERY shot the COMPLETE generation_prompt must explicitly name its actual @Image clothing source(s), actual face/hair source, and scene/action/camera authority. "
                + "For replication, @Video1 supplies the scene, action, camera and lighting throughout ALL shots including the ending. Outfit-source backgrounds, stairs, walls, editorial layouts and static poses are forbidden scene authority, even in later shots. "
                + "Inspect these bindings independently during review and repair the COMPLETE prompt before approving. Keep each identity, garment and accessory on its assigned look; do not return to the first wardrobe or introduce a portrait-only close-up at the ending unless that is the reference shot. Return outfit_policy_version:2 in the JSON after this per-shot review.";
        }
        // Single-identity scope applies to zero or one outfit outside Group, self-directed jobs
        // included. Its second argument tells it whether the job is reference-led.
        if (outfits <= 1 && effectivePresentation != VideoPresentationMode.Group)
            analysis += "\n" + VideoPresentationContract.SingleIdentityScope(
                identity, !selfDirected);
        // After the early return, every non-self-directed call here has a mode other than
        // Original, so this long premise is in practice gated by selfDirected alone.
        var replacementPremise = !selfDirected && mode != GenerationMode.Original
            ? "\nOUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK. Customer_outfit source media with an identifiable real person supply that customer's person AND complete visible outfit. Apply this authority separately to each person/look and its assigned shots according to the selected presentation; never merge different looks or force every look into every shot. Inspect the whole source look, including upper garments, inner layers, lower-body clothing, footwear and worn/carried accessories. A collage with a real model and product cutouts is still a person-and-outfit source. Do not reduce it to the reference video's featured product or to the garment that has additional flat-lay views. Use every supplied part of the visible customer look in the assigned presentation; use the selected identity policy for the person. Do not lock the reference person's body appearance when it conflicts with the supported source-person appearance; actions, contacts, scene and any new choreography follow the selected operation and preparation stage. In original/self-directed generation create from the supplied look without borrowing nonexistent reference clothing or people.\r\n"
              + "INVENTORY_AUTHORITY: identify each actual customer-look item from source evidence, including supported inner layers and accessories. One image may supply multiple targets using the same image_index. Extra front/back/flat-lay/detail images refine their matching item's design; they must not narrow or erase the rest of an established person-and-outfit source. A separate selected identity portrait supplies no clothing. Distinguish worn/carried look accessories from a source phone, background furniture or incidental props; do not copy the source pose or scene. Preserve reference action props unless actual source evidence and the selected operation assign a replacement.\r\n"
              + "CATEGORY_MATCHING: match by the object's clothing function, not identical subtype. Customer trousers can replace reference shorts as lower-body clothing; different lengths, colors or styles are not a reason to ignore an evidenced outfit item. An upper garment alone never authorizes replacing lower clothing, but an outfit source with visible trousers independently supplies a lower-clothing target. Adapt target garments to original movements and occlusions; do not invent hidden designs or force unseen shoes into a cropped shot.\r\n"
              + "PRODUCT_ONLY_SCOPE: only when all customer_outfit sources contain no identifiable real person (flat-lay or product-only inputs), replace just the supplied product categories and retain unrelated reference clothing/accessories. A separately selected portrait may still supply identity, but its clothes do not turn product-only inputs into a complete outfit. Mixed inputs containing a real outfit person remain complete-look replacement, even if other images are flat-lay views.\r\n"
              + "FINAL_PROMPT_OUTFIT_REVIEW: independently inspect the original source look, reference media, target_inventory, shot coverage and COMPLETE generation_prompt. Verify that each evidenced customer outfit category replaces its corresponding reference category where visible; inventory entries may share image_index. Reject or repair a draft that recognizes customer trousers/inner layers/accessories yet says only replace the top or preserve conflicting reference clothing without explicit user authorization. Unknown or hidden components remain uncertain; do not invent replacements. Source identity and outfit scope are separate checks; passing face replacement does not excuse missing outfit replacement. Correct the complete prompt before approving, not just the analysis fields.\n"
              + "VIDEO_PRODUCT_INTENT: inspect the complete reference video before assigning replacement targets. Determine what the subject introduces, presents, uses, wears, carries, holds or places, and distinguish those intended objects from unrelated scene props. Customer flat-lay/product-only images supply target objects even without a person or a matching pose. No reference video means create presentation actions from actual customer products and the selected original-video operation; never invent a nonexistent reference object.\r\n"
              + "HELD_ITEM_REPLACEMENT: when supplied customer objects match an object actually presented, held, worn, carried or placed in the reference, replace that object with the supplied design. Product-only scope is not limited to clothing worn on a body. Match visual object class, function and demonstrated use; do not require identical brand, color, material, style or size. Do not replace an arbitrary hand-held prop merely because it exists. When correspondence is genuinely ambiguous or incompatible, record uncertainty instead of assigning an unrelated object or redesigning the demonstration.\r\n"
              + "Preserve original interaction where applicable: the same holding hand or shoulder, contact points, action timing, object trajectory and occlusion, camera and scene according to the selected operation. Adapt the actual target's grip/strap/structure and reliably linked dimensions to that interaction without inventing handles, changing hands or silently turning a carried item into a worn item. Source backgrounds, product-board text and layout are not scene or action authority. Keep unrelated reference clothing and props in product-only cases.\r\n"
              + "INTERACTION_REVIEW: independently compare the original video intent, supplied target images, object correspondence and COMPLETE execution prompt. Check that the matched demonstrated object is actually replaced wherever applicable, using the target design and correct source binding, while original interaction remains coherent. Repair omissions or contradictions in the complete model-authored prompt before approval; do not claim generated-result verification."
            : "";
        // The replacement premise, possibly empty, is appended after the look-binding and identity
        // blocks.
        analysis += replacementPremise;
        // Self-directed jobs get a lookbook operation, reference-led when lookbookReference is
        // set. Every other job is described as semi-original.
        var operation = selfDirected ? lookbookReference ? "REFERENCE-LED LOOKBOOK VIDEO: analyze reference shot structure, action, camera, pacing and overlay evidence; film the selected person and supplied styling accordingly. The video is analysis evidence, not an execution @Video upload." : "SELF-DIRECTED LOOKBOOK VIDEO: film the selected person and supplied complete look with full-body, medium and detail shots, without a reference video or animated board layout."
            : "SEMI-ORIGINAL VIDEO: generate a new video from customer materials and reference intent, with scene authority determined by this preparation stage.";
        // The premise header comes first, then the analysis blocks. Segment binding and the output
        // policy are added only for reference-led jobs. The JSON schema instructions are always
        // appended last, so they override any earlier prose-only output rules.
        return $"APPLICATION TASK PREMISE — customer media-creation platform, video workspace.\nUSER OPERATION: {operation}\n"
            + $"CURRENT STAGE: {(preparedScene ? "final video execution from approved preparation frames" : referenceSceneBase ? "video planning before reference-frame scene editing" : "video analysis and execution planning")}.\n"
            + $"USER PRESENTATION: {(presentation?.ToString() ?? (compilation ? "OutfitCompilation" : "SingleOutfit"))}.\n"
            + $"SOURCE INPUTS: {outfits} customer source photos, {products} product/detail photos; separate identity portrait supplied: {identity} (availability only; selected identity mode below governs source-person reuse). SOURCE PHOTO COUNT IS NOT PRODUCT OR LOOK COUNT. Identify the actual supplied items and their evidenced positions/functions from the images; explicit presentation policy controls separate people/looks.\n"
            + "CUSTOMER GOAL: write an executable prompt for this selected operation, not a generic scene description or an unsolicited styling redesign. Customer product images govern those products only; identify what should replace what before planning shots. An item shown at one position/function replaces the corresponding reference item at that position, not one at a different position. Keep all unassigned reference content according to the selected mode. A supplied face governs identity only; dimension/material images are evidence about their bound product, not new scenes or products.\n"
            + "Review must judge this SAME task premise, never invent a different task from the media.\n"
            + analysis
            + "\n" + (selfDirected ? "" : "REFERENCE_SEGMENT_BINDING: Inspect the actual reference timeline before allocating customer looks.\r\n"
                + "Never divide duration by source-photo count. A rapid opening montage, title/preview or closing shot is\r\n"
                + "part of the video and must receive its own customer identity and complete-product bindings; do not\r\n"
                + "leave the original performer/wardrobe in those segments. Repeated preview looks may reuse their\r\n"
                + "corresponding customer look, not create additional products. Use actual reference cuts and action\r\n"
                + "phases, and explain the source assignment for every segment. Scene-change candidates are visual\r\n"
                + "evidence to inspect, not proof of a cut: camera movement/reflections can cause false candidates.\r\n"
                + "Reference evidence frames never add execution @Image indices. Review the actual segment boundaries,\r\n"
                + "opening montage and ending against the final prompt, not only continuous total duration.\r\n"
                + "A collage's auxiliary inner-shirt cutout does not replace the complete worn look. If the source person\r\n"
                + "wears a hoodie over that tee, keep both garment layers whenever that look is assigned and visible;\r\n"
                + "do not remove the main garment to showcase the supplementary item or restore the reference outfit.\n"
                + VideoOutputPolicy.Instructions)
            + "\n"
            + "\n\r\nThe final output format OVERRIDES prose-only output rules: return ONE JSON object with input_roles\r\n"
            + "(one per actual EXECUTION @Image, each image_index, contains_person boolean, kind string), shots\r\n"
            + "(start_seconds, end_seconds, target_coverage array of OBJECTS), and generation_prompt.\r\n"
            + "Minimal schema example (replace example count/duration/roles with actual inputs, not extra constraints):\r\n"
            + "{\"input_roles\":[{\"image_index\":1,\"contains_person\":false,\"kind\":\"actual fixed execution role\"}],\r\n"
            + " \"shots\":[{\"start_seconds\":0.0,\"end_seconds\":1.0,\"target_coverage\":[{\"image_index\":1}]}],\r\n"
            + " \"generation_prompt\":\"COMPLETE English execution prompt\"}.\r\n"
            + "Each target_coverage entry MUST be an object {\"image_index\":N}, never a raw integer N.\r\n"
            + "Only input_roles indexes for actual EXECUTION uploads belong in output. SOURCE evidence and\r\n"
            + "ANALYSIS_ONLY_VIDEO_FRAMES never increase execution image count or create new @Image indices.\r\n"
            + "A product-only image has contains_person=false; never derive a face or outfit from the reference\r\n"
            + "performer as if present in that product image. If no identity was supplied, follow presentation policy.\r\n"
            + "Use valid JSON escaping for prompt line breaks (\\n), with no literal newline inside a quoted string.\r\n"
            + "Write the COMPLETE English generation_prompt for submission, including all visual source roles,\r\n"
            + "identity, garment details, optional verified measurements, action, camera, scene and audio requirements.\r\n"
            + "Nothing will be appended by software. Cover the exact requested duration continuously in shots.\r\n"
            + "SOURCE evidence images are not additional execution uploads and must never be referenced as @Image.\r\n"
            + "For preparatory stills, explain each actual uploaded first frame/storyboard's role and chronological time.\r\n"
            + "Respect the user's first-frame, storyboard, subject-photo and reference-video options. If video is\r\n"
            + "analysis evidence only, do not write @Video references in execution. Never claim generated-result QA.\r\n"
            + "For original first-frame preparation also provide first_frame_prompt and optional chronological KEYFRAME\r\n"
            + "lines in generation_prompt for preparatory image generation; these are preparation instructions only.";
    }
}
