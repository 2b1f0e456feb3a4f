/*
 * Checks a compiled video-generation prompt against its VideoContract before submission, and
 * throws a VideoStudioException with a code at the first failed check. It returns normally when
 * every check passes. Validate runs the general guards first, then the identity-description and
 * subject checks. After those it follows one of two paths: a short marker set for
 * outfit-preserving jobs, which returns early, or the full set of section markers implied by the
 * contract's presentation, colour plan, inventory, scene and identity settings. Section markers
 * are exact, case-sensitive substrings checked through Require, while @Image/@Video references are
 * matched case-insensitively by regex.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

public static class VideoPromptValidator
{
    public static void Validate(string prompt, VideoContract contract, int imageCount, int videoCount)
    {
        ArgumentNullException.ThrowIfNull(contract);
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new VideoStudioException("视频最终提示词为空，尚未提交生成。", "VideoPromptMissing");
        }
        // Length counts UTF-16 chars, so a 20,001-char prompt is rejected and a 20,000-char prompt
        // passes.
        if (prompt.Length > 20000)
        {
            throw new VideoStudioException($"视频最终提示词 {prompt.Length} 字符，超过 Wan3 20,000 字符预算，尚未提交生成。", "VideoPromptTooLong");
        }
        // The match ignores case, so "Seamless Blend" is rejected too.
        if (prompt.Contains("seamless blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new VideoStudioException("视频最终提示词仍包含无缝混合脸部指令，尚未提交生成。", "VideoPromptIdentityConflict");
        }
        // These two run before the path split, so outfit-preserving and full jobs both enforce
        // identity descriptions and subject bindings.
        ValidateIdentityDescription(prompt, contract);
        ValidateSubjects(prompt, contract);

        // Outfit-preserving path: the return at its end skips every later check, including the
        // @Image/@Video range checks and the @Video1 binding.
        if (contract.PreserveReferenceOutfit)
        {
            Require(prompt, "=== IDENTITY_LOCK ===", "视频最终提示词缺少 IDENTITY_LOCK。");
            Require(prompt, "=== REPLICATION_LOCK ===", "视频最终提示词缺少 REPLICATION_LOCK。");
            Require(prompt, "=== OUTPUT_CLEANUP ===", "视频最终提示词缺少 OUTPUT_CLEANUP。");
            if (contract.SceneEdit is not null)
            {
                Require(prompt, "=== SCENE_EDIT ===", "视频最终提示词缺少 SCENE_EDIT。");
                // This path needs the exact phrase "explicitly selected a scene change", while the
                // full path below needs "explicit user change"; both matches are case-sensitive.
                if (!prompt.Contains("explicitly selected a scene change", StringComparison.Ordinal))
                {
                    throw new VideoStudioException("换背景时 SCENE_EDIT 没有声明“explicitly selected a scene change”。", "VideoPromptContractMissing");
                }
            }
            if (contract.Overlays.Count > 0)
            {
                Require(prompt, "=== OVERLAY_REMOVAL ===", "视频最终提示词缺少 OVERLAY_REMOVAL。");
            }
            // The (?!\d) lookahead stops @Image1 from matching inside @Image12; for portrait index
            // 1, a prompt that holds only "@Image12" fails.
            if (contract.Identity.PortraitImageIndex is { } preservedIdentityImage
                && !Regex.IsMatch(prompt, $@"@Image{preservedIdentityImage}(?!\d)", RegexOptions.IgnoreCase))
            {
                throw new VideoStudioException($"人物身份图 @Image{preservedIdentityImage} 未写入最终提示词，尚未提交生成。", "VideoPromptIdentityUnbound");
            }
            return;
        }

        // Either marker satisfies this check; only when both are absent does it throw.
        if (!prompt.Contains("=== ITEM_CONTRACT ===", StringComparison.Ordinal)
            && !prompt.Contains("CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY", StringComparison.Ordinal))
        {
            throw new VideoStudioException("视频最终提示词缺少 ITEM_CONTRACT。", "VideoPromptContractMissing");
        }
        Require(prompt, "=== SOURCE_GROUPING ===", "视频最终提示词缺少 SOURCE_GROUPING。");
        var objectOnlyPrompt = VideoPromptComposer.IsObjectOnly(contract);
        // LOOK_TIMELINE is needed only when the contract is neither object-only nor a full look
        // and the composer reports that a timeline is needed.
        if (!objectOnlyPrompt && !VideoPromptComposer.IsFullLook(contract) && VideoPromptComposer.NeedsLookTimeline(contract))
        {
            Require(prompt, "=== LOOK_TIMELINE ===", "视频最终提示词缺少 LOOK_TIMELINE。");
        }
        if (contract.ColorPlan is { Count: > 0 } colorPlan)
        {
            var coordinatedGroups = (contract.ColorGroups ?? Array.Empty<VideoSourceGroup>())
                .Where(group => group.IsColorVariantGroup && group.Variants.Any(variant => variant.Used))
                .ToArray();
            // The lock is required only when some colour-variant group has a used variant and
            // either a group uses two or more variants or a plan item preserves the reference; one
            // group with a single used variant and no PreserveReference needs no lock.
            if (coordinatedGroups.Length > 0
                && (coordinatedGroups.Any(group => group.Variants.Count(variant => variant.Used) > 1)
                    || colorPlan.Any(item => item.PreserveReference)))
            {
                Require(prompt, "=== COLOR_VARIANT_LOCK ===", "视频最终提示词缺少 COLOR_VARIANT_LOCK。");
            }
            // Every look segment must have a plan entry, compared ignoring case; for plan {"A"}
            // and segments "a","B", only "B" is reported. A null LookSegments list means nothing
            // is missing.
            var planned = colorPlan.Select(item => item.LookId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missingSegments = (contract.LookSegments ?? Array.Empty<VideoLookSegment>())
                .Where(segment => !planned.Contains(segment.LookId))
                .Select(segment => segment.LookId)
                .ToArray();
            if (missingSegments.Length > 0)
            {
                throw new VideoStudioException($"颜色映射没有覆盖参考 look 段落：{string.Join(", ", missingSegments)}", "VideoPromptContractMissing");
            }
        }
        // Only groups that carry design data and have at least one used variant trigger this lock;
        // a design spec on an unused group does not.
        if (contract.ColorGroups is { Count: > 0 } designedGroups
            && designedGroups.Any(group => group.DesignSpec is { HasData: true }
                && group.Variants.Any(variant => variant.Used)))
        {
            Require(prompt, "=== DESIGN_REPLACEMENT_LOCK ===", "视频最终提示词缺少 DESIGN_REPLACEMENT_LOCK。");
        }
        if (contract.ItemInventory.Count > 0)
        {
            Require(prompt, "=== ITEM_INVENTORY ===", "视频最终提示词缺少 ITEM_INVENTORY。");
            Require(prompt, "=== FEATURE_LOCK ===", "视频最终提示词缺少 FEATURE_LOCK。");
        }
        if (contract.Presentation is VideoPresentationMode.Group)
        {
            Require(prompt, "=== GROUP_PERSON_BINDING ===", "视频最终提示词缺少 GROUP_PERSON_BINDING。");
        }
        if (VideoPromptComposer.IsFullLook(contract))
        {
            Require(prompt, "=== FULL_LOOK_CLOTHING_SCOPE ===", "视频最终提示词缺少 FULL_LOOK_CLOTHING_SCOPE。");
        }
        // Product coverage applies only to object-only contracts with at least one inventory item
        // whose mode is "replace", ignoring case.
        if (objectOnlyPrompt && contract.ItemInventory.Any(item => item.Mode.Equals("replace", StringComparison.OrdinalIgnoreCase)))
        {
            Require(prompt, "=== PRODUCT_INSTANCE_COVERAGE ===", "视频最终提示词缺少 PRODUCT_INSTANCE_COVERAGE。");
        }
        // A null presentation or Object presentation skips both sequence sections, as does an
        // object-only contract.
        if (contract.Presentation is not null and not VideoPresentationMode.Object && !objectOnlyPrompt)
        {
            Require(prompt, "=== LOOK_AND_ADDITION_SEQUENCE ===", "视频最终提示词缺少 LOOK_AND_ADDITION_SEQUENCE。");
            Require(prompt, "=== OUTFIT_COVERAGE ===", "视频最终提示词缺少 OUTFIT_COVERAGE。");
        }
        Require(prompt, "=== REPLICATION_LOCK ===", "视频最终提示词缺少 REPLICATION_LOCK。");
        Require(prompt, "=== MARK_LOCK ===", "视频最终提示词缺少 MARK_LOCK。");
        // Exactly one of SCENE_LOCK or SCENE_EDIT is required, chosen by whether a scene edit
        // exists.
        if (contract.SceneEdit is null)
        {
            Require(prompt, "=== SCENE_LOCK ===", "视频最终提示词缺少 SCENE_LOCK。");
        }
        else
        {
            Require(prompt, "=== SCENE_EDIT ===", "视频最终提示词缺少 SCENE_EDIT。");
            if (!prompt.Contains("explicit user change", StringComparison.Ordinal))
            {
                throw new VideoStudioException("换背景时 SCENE_EDIT 缺少场景编辑例外说明，尚未提交生成。", "VideoPromptContractMissing");
            }
        }
        if (contract.Overlays.Count > 0)
        {
            Require(prompt, "=== OVERLAY_REMOVAL ===", "视频最终提示词缺少 OVERLAY_REMOVAL。");
        }
        Require(prompt, "=== PRESERVE_SCOPE ===", "视频最终提示词缺少 PRESERVE_SCOPE。");
        Require(prompt, "=== OUTPUT_CLEANUP ===", "视频最终提示词缺少 OUTPUT_CLEANUP。");
        // A null Persons list compares as not true, so only the authority decides in that case.
        if (contract.Identity.Authority is VideoIdentityAuthority.ReferenceImage or VideoIdentityAuthority.GeneratedIdentity
            || contract.Identity.Persons?.Any(person => person.HasDescription) == true)
        {
            Require(prompt, "=== IDENTITY_LOCK ===", "视频最终提示词缺少 IDENTITY_LOCK。");
            Require(prompt, "=== IDENTITY_OVERRIDE ===", "视频最终提示词缺少 IDENTITY_OVERRIDE。");
            Require(prompt, "=== IDENTITY_TAIL_OVERRIDE ===", "视频最终提示词缺少 IDENTITY_TAIL_OVERRIDE。");
            // The identity override must precede the garment cut and the per-phase objects it binds;
            // otherwise the opening "replicate the supplied look" command outranks the description.
            var identityOverrideIndex = prompt.IndexOf("=== IDENTITY_OVERRIDE ===", StringComparison.Ordinal);
            // IndexOf returns the first occurrence. IDENTITY_OVERRIDE is known to be present from
            // the Require above, so only a missing GARMENT_CUT_OVERRIDE (-1) skips this order
            // check.
            var garmentCutIndex = prompt.IndexOf("=== GARMENT_CUT_OVERRIDE ===", StringComparison.Ordinal);
            if (garmentCutIndex >= 0 && identityOverrideIndex > garmentCutIndex)
            {
                throw new VideoStudioException("IDENTITY_OVERRIDE 必须在 GARMENT_CUT_OVERRIDE 之前，否则身份描述会被开头的复刻指令压住。", "VideoPromptContractMissing");
            }
            var phaseBindingIndex = prompt.IndexOf("=== LOOK_PHASE_BINDING ===", StringComparison.Ordinal);
            // The ordering is enforced only when both LOOK_PHASE_BINDING and GARMENT_CUT_OVERRIDE
            // appear.
            if (phaseBindingIndex >= 0 && garmentCutIndex >= 0 && phaseBindingIndex > garmentCutIndex)
            {
                throw new VideoStudioException("LOOK_PHASE_BINDING 必须在 GARMENT_CUT_OVERRIDE 之前，否则阶段→人物的绑定会被版型锁压住。", "VideoPromptContractMissing");
            }
            // Both sections were required earlier, so both indexes are non-negative here. The tail
            // must come after the first REPLICATION_LOCK occurrence, not after the last.
            var replicationIndex = prompt.IndexOf("=== REPLICATION_LOCK ===", StringComparison.Ordinal);
            var tailIndex = prompt.IndexOf("=== IDENTITY_TAIL_OVERRIDE ===", StringComparison.Ordinal);
            if (replicationIndex >= 0 && tailIndex < replicationIndex)
            {
                // The tail clause must follow the replication clause; otherwise its rewrite
                // permission is contradicted downstream.
                throw new VideoStudioException("IDENTITY_TAIL_OVERRIDE 必须在 REPLICATION_LOCK 之后，才能压过末尾的复刻权重。", "VideoPromptContractMissing");
            }
            // Only a reference-image identity also needs the head-accessory lock; a generated
            // identity does not.
            if (contract.Identity.Authority == VideoIdentityAuthority.ReferenceImage)
            {
                Require(prompt, "=== HEAD_ACCESSORY_LOCK ===", "视频最终提示词缺少 HEAD_ACCESSORY_LOCK。");
            }
        }
        else
        {
            // Without an identity source or per-person description, the prompt must lock face
            // occlusion instead.
            Require(prompt, "=== FACE_OCCLUSION_LOCK ===", "视频最终提示词缺少 FACE_OCCLUSION_LOCK。");
        }
        if (contract.Items.Any(item => item.Mode == VideoItemMode.Remove))
        {
            Require(prompt, "=== EXPLICIT_EDITS ===", "视频最终提示词缺少 EXPLICIT_EDITS。");
        }

        // This repeats the portrait-binding check from the outfit-preserving path, because that
        // path returns before reaching here.
        if (contract.Identity.PortraitImageIndex is { } identityImage
            && !Regex.IsMatch(prompt, $@"@Image{identityImage}(?!\d)", RegexOptions.IgnoreCase))
        {
            throw new VideoStudioException($"人物身份图 @Image{identityImage} 未写入最终提示词，尚未提交生成。", "VideoPromptIdentityUnbound");
        }
        // Each image the user required must be named; the error reports the first missing one.
        foreach (var requiredImage in contract.RequiredImageIndices)
        {
            if (!Regex.IsMatch(prompt, $@"@Image{requiredImage}(?!\d)", RegexOptions.IgnoreCase))
            {
                throw new VideoStudioException($"用户要求必须展示的 @Image{requiredImage} 没有进入最终提示词，尚未提交生成。", "VideoPromptRequiredSourceMissing");
            }
        }
        // Every @ImageN must be in 1..imageCount, so with imageCount 0 any @Image reference fails.
        // A digit run too long for int fails TryParse and is rejected as well.
        foreach (Match match in Regex.Matches(prompt, @"@Image(\d+)", RegexOptions.IgnoreCase))
        {
            if (!int.TryParse(match.Groups[1].Value, out var index) || index < 1 || index > imageCount)
            {
                throw new VideoStudioException("视频最终提示词引用了未上传的 @Image 编号。", "VideoPromptReferenceInvalid");
            }
        }
        foreach (Match match in Regex.Matches(prompt, @"@Video(\d+)", RegexOptions.IgnoreCase))
        {
            // Math.Max lets @Video1 pass even when videoCount is 0; with no videos, "@Video1"
            // passes and "@Video2" fails.
            if (!int.TryParse(match.Groups[1].Value, out var index) || index < 1 || index > Math.Max(videoCount, 1))
            {
                throw new VideoStudioException("视频最终提示词引用了未上传的 @Video 编号。", "VideoPromptReferenceInvalid");
            }
        }
        // Once any video is uploaded, @Video1 must be bound; higher video numbers are optional.
        if (videoCount > 0 && !Regex.IsMatch(prompt, @"@Video1(?!\d)", RegexOptions.IgnoreCase))
        {
            throw new VideoStudioException("视频最终提示词缺少 @Video1 参考视频绑定。", "VideoPromptVideoUnbound");
        }
    }

    /// <summary>
    /// Character subjects are identity sources, not product replacements. A selected character's
    /// image index must survive from the panel into the model prompt; otherwise the compiled gallery
    /// can verify every supplied byte while the generated girl is guided only by hair and eye colour.
    /// </summary>
    private static void ValidateSubjects(string prompt, VideoContract contract)
    {
        // Without subjects, no SUBJECT_LOCK is required.
        if (contract.Subjects is not { Count: > 0 } subjects) return;
        Require(prompt, "=== SUBJECT_LOCK ===", "视频最终提示词缺少 SUBJECT_LOCK。");
        foreach (var subject in subjects)
        {
            // The label is used only in the error message and falls back to the kind's display
            // name when blank.
            var label = string.IsNullOrWhiteSpace(subject.Label)
                ? JobSubjectKinds.DisplayName(subject.Kind)
                : subject.Label.Trim();
            // Non-positive indices are ignored, and duplicate indices are checked once.
            foreach (var index in subject.ImageIndices.Where(index => index > 0).Distinct())
            {
                if (!Regex.IsMatch(prompt, $@"@Image{index}(?!\d)", RegexOptions.IgnoreCase))
                {
                    throw new VideoStudioException(
                        $"角色「{label}」的参考图 @Image{index} 未写入最终提示词，尚未提交生成。",
                        "VideoPromptSubjectUnbound");
                }
            }
        }
    }

    // The separate identity-description lock: the character is never overwritten by the garment
    // replication, so if a description exists it MUST reach the model, and the image it describes
    // MUST still be bound. The real drift: the analysis model wrote a correct hair description that
    // the compiler then dropped, so the model could only guess a redhead.
    private static void ValidateIdentityDescription(string prompt, VideoContract contract)
    {
        var identity = contract.Identity;
        // A description version below 1 skips every identity-description check, including the
        // authority conflict at the end.
        if (identity.IdentityDescriptionVersion < 1) return;

        // Group and Person presentations use the per-person list and return; the single-identity
        // checks below never run for them.
        if (contract.Presentation is VideoPresentationMode.Group or VideoPresentationMode.Person)
        {
            // A multi-person job carries a description per person, bound to its own image. A
            // single-person fallback would let one phase borrow the other person's hair.
            if (identity.Persons is not { Count: > 0 })
            {
                throw new VideoStudioException("多人/合集任务缺少逐人身份描述，尚未提交生成。", "IdentityDescriptionMissing");
            }
            foreach (var person in identity.Persons)
            {
                if (!person.HasDescription)
                {
                    throw new VideoStudioException($"第 {person.Person} 位人物缺少脸/发型描述，尚未提交生成。", "IdentityDescriptionMissing");
                }
                if (!Regex.IsMatch(prompt, $@"@Image{person.SourceImageIndex}(?!\d)", RegexOptions.IgnoreCase))
                {
                    throw new VideoStudioException($"第 {person.Person} 位人物的身份图 @Image{person.SourceImageIndex} 未写入最终提示词，尚未提交生成。", "IdentitySourceUnbound");
                }
                // The description may have been clipped into the compile cap, but its opening
                // words (where the hair is said) must have survived.
                var evidence = person.Face ?? person.Hair;
                if (!string.IsNullOrWhiteSpace(evidence) && !prompt.Contains(OpeningWords(evidence), StringComparison.OrdinalIgnoreCase))
                {
                    throw new VideoStudioException($"第 {person.Person} 位人物的身份描述被压缩丢失，尚未提交生成。", "IdentityEvidenceDropped");
                }
            }
            return;
        }

        // Same replacement built in either workflow must enforce the same durable identity contract.
        // A reference image outranks a same-record generated description in every override.
        if (identity.Authority is VideoIdentityAuthority.ReferenceImage or VideoIdentityAuthority.GeneratedIdentity)
        {
            if (!identity.HasDescription)
            {
                throw new VideoStudioException("身份图存在但缺少脸/发型描述，尚未提交生成。", "IdentityDescriptionMissing");
            }
            if (identity.PortraitImageIndex is { } descriptionImage
                && !Regex.IsMatch(prompt, $@"@Image{descriptionImage}(?!\d)", RegexOptions.IgnoreCase))
            {
                throw new VideoStudioException($"人物身份图 @Image{descriptionImage} 未写入最终提示词，尚未提交生成。", "IdentitySourceUnbound");
            }
            var descriptionEvidence = identity.Face ?? identity.Hair;
            if (!string.IsNullOrWhiteSpace(descriptionEvidence)
                && !prompt.Contains(descriptionEvidence, StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException("人物身份描述被压缩丢失，尚未提交生成。", "IdentityEvidenceDropped");
            }
            return;
        }
        // A kept reference-video person must not carry a replacement description; other
        // authorities without a description pass silently.
        if (identity.Authority == VideoIdentityAuthority.ReferenceVideoPerson && identity.HasDescription)
        {
            throw new VideoStudioException("保留原视频人物时不允许写入替换身份描述。", "IdentityDescriptionConflict");
        }
    }

    /// <summary>
    /// Ordinal means case-sensitive, and every failure here carries the code
    /// "VideoPromptContractMissing".
    /// </summary>
    private static void Require(string prompt, string marker, string message)
    {
        if (!prompt.Contains(marker, StringComparison.Ordinal))
        {
            throw new VideoStudioException(message, "VideoPromptContractMissing");
        }
    }

    /// <summary>The opening clause of a description: up to its first comma, stop, semicolon or line break.</summary>
    private static string OpeningWords(string text)
    {
        // The text is trimmed first, and the cut falls at the earliest Latin or CJK delimiter:
        // "red hair, green eyes" gives "red hair". A delimiter at position 0 gives end 0, so the
        // whole trimmed text is returned unchanged.
        var trimmed = text.Trim();
        var end = trimmed.IndexOfAny(new[] { '\r', '\n', ',', '.', ';', '，', '。', '；', '、' });
        return end > 0 ? trimmed[..end] : trimmed;
    }
}
