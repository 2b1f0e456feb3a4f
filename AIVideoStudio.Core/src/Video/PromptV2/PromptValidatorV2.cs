/*
 * Checks a rendered V2 video prompt and throws a VideoStudioException with a distinct code at the
 * first rule it breaks. Validate runs the shared ValidateBase checks and then matches the prompt
 * against the plan's items, back views, color plan, preserve list and removal list. It ends by
 * scanning the policy sections for garment words. ValidateFinal reruns the base and section-marker
 * checks on a finished prompt string, using only its manifest. Most checks are text searches, so
 * they prove a phrase is present somewhere, not where it sits.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video.PromptV2;

public static class PromptValidatorV2
{
    private static readonly string[] CategoryWords =
    [
        "jeans", "denim", "trousers", "pants", "shorts", "skirt", "dress", "jacket", "hoodie",
        "shirt", "coat", "sweater", "cardigan", "shoe", "boot", "sneaker", "bag", "hat", "cap"
    ];

    public static void Validate(PromptRenderResult result, EditPlan plan, VideoContract contract)
    {
        ValidateBase(result.Prompt, contract);
        if (!result.Prompt.Contains("=== STATE PLAN ===", StringComparison.Ordinal)
            || !result.Prompt.Contains("=== DESIGN AUTHORITY ===", StringComparison.Ordinal)
            || !result.Prompt.Contains("=== GLOBAL LOCKS ===", StringComparison.Ordinal))
        {
            throw new VideoStudioException("V2 提示词缺少 STATE PLAN / DESIGN AUTHORITY / GLOBAL LOCKS。", "VideoPromptV2ContractMissing");
        }

        // Only Replace and Add items must appear in the manifest and carry a last-frame statement.
        // The label test ignores case, so a label such as "Red Coat" is met by "red coat".
        foreach (var item in plan.Items.Where(item => item.Mode is EditMode.Replace or EditMode.Add).ToArray())
        {
            if (!result.Manifest.ReplacedItemIds.Contains(item.Id))
            {
                throw new VideoStudioException($"V2 manifest 漏掉 {item.Label}。", "VideoPromptV2ManifestGap");
            }

            if (!result.Prompt.Contains(item.Label, StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException($"V2 提示词没有引用 {item.Label}。", "VideoPromptV2ItemMissing");
            }

            var display = PromptRendererV2.DisplayName(item);
            var finalState = $"At the last frame, {display} must be";
            if (!result.Prompt.Contains(finalState, StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException($"V2 提示词没有 {item.Label} 的最后一帧状态。", "VideoPromptV2FinalStateMissing");
            }

            // This phrase is looked for once in the whole prompt, so a single occurrence satisfies
            // every Replace item.
            if (item.Mode == EditMode.Replace
                && !result.Prompt.Contains("never appears on the person after the replacement event", StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException($"V2 提示词没有 {item.Label} 的参考原物不得回归规则。", "VideoPromptV2OriginalReturn");
            }
        }

        // Each item with at least one back view needs a manifest entry. The rear-facing test
        // covers the whole prompt, while the image binding uses the item's first back view.
        foreach (var item in plan.Items.Where(item => item.Views.Any(view => view.Kind == ViewKind.Back)))
        {
            if (!result.Manifest.ViewItemIds.Contains(item.Id))
            {
                throw new VideoStudioException($"V2 manifest 漏掉 {item.Label} 的背面规则。", "VideoPromptV2ManifestGap");
            }

            if (!result.Prompt.Contains("rear-facing", StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException($"V2 提示词没有 {item.Label} 的 rear-facing 规则。", "VideoPromptV2ViewMissing");
            }

            var back = item.Views.First(view => view.Kind == ViewKind.Back);
            // The negative lookahead stops a longer number from counting: for ImageIndex 1, text
            // holding only @Image12 fails the match.
            if (!Regex.IsMatch(result.Prompt, $@"@Image{back.ImageIndex}(?!\d)", RegexOptions.IgnoreCase))
            {
                throw new VideoStudioException($"V2 提示词的背面规则没有引用 @Image{back.ImageIndex}。", "VideoPromptV2ViewUnbound");
            }
        }

        // A COLOR PLAN section is required only when some group is a variant group with more than
        // one used variant. A null group list or plan list is treated as empty.
        var requiredColorGroups = (contract.ColorGroups ?? [])
            .Where(group => group.IsColorVariantGroup && group.Variants.Count(variant => variant.Used) > 1)
            .ToArray();
        if (requiredColorGroups.Length > 0)
        {
            if (!result.Prompt.Contains("=== COLOR PLAN ===", StringComparison.Ordinal))
            {
                throw new VideoStudioException("V2 提示词缺少 COLOR PLAN。", "VideoPromptV2ColorPlanMissing");
            }

            // Assignments that keep the reference colour are skipped; every other look id must
            // appear somewhere in the prompt.
            foreach (var assignment in (contract.ColorPlan ?? [])
                         .Where(item => !item.PreserveReference))
            {
                if (!result.Prompt.Contains(assignment.LookId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new VideoStudioException($"V2 COLOR PLAN 漏掉 {assignment.LookId}。", "VideoPromptV2ColorPlanGap");
                }
            }
            if (!result.Prompt.Contains("never the reference's design or logo", StringComparison.OrdinalIgnoreCase))
            {
                throw new VideoStudioException("V2 COLOR PLAN 没有声明设计/logo 仍来自供给款。", "VideoPromptV2ColorDesignMissing");
            }
        }

        if (plan.Preserve.Count > 0 && !result.Prompt.Contains("Preserve:", StringComparison.OrdinalIgnoreCase))
        {
            throw new VideoStudioException("V2 提示词缺少 preserve 清单。", "VideoPromptV2PreserveMissing");
        }

        if (plan.Removals.Count > 0
            && !result.Prompt.Contains("the user explicitly removes", StringComparison.OrdinalIgnoreCase))
        {
            throw new VideoStudioException("V2 提示词缺少 removal 清单。", "VideoPromptV2RemovalMissing");
        }

        EnsureNoCategoryHardcode(result.Prompt);
    }

    /// <summary>
    /// The manifest check accepts a plan whose items were all skipped, and a null skipped list
    /// counts as zero.
    /// </summary>
    public static void ValidateFinal(string prompt, PromptManifest manifest, VideoContract contract)
    {
        ValidateBase(prompt, contract);
        if (!prompt.Contains("=== STATE PLAN ===", StringComparison.Ordinal)
            || !prompt.Contains("=== DESIGN AUTHORITY ===", StringComparison.Ordinal)
            || !prompt.Contains("=== GLOBAL LOCKS ===", StringComparison.Ordinal))
        {
            throw new VideoStudioException("V2 最终提示词在追加场景/字幕段后缺少核心段落。", "VideoPromptV2ContractMissing");
        }

        if (manifest.ReplacedItemIds.Count == 0 && (manifest.SkippedItemIds?.Count ?? 0) == 0)
        {
            throw new VideoStudioException("V2 最终提示词没有任何替换单品。", "VideoPromptV2ManifestGap");
        }
    }

    private static void ValidateBase(string prompt, VideoContract contract)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new VideoStudioException("V2 视频最终提示词为空。", "VideoPromptMissing");
        }

        if (!prompt.StartsWith("Edit @Video1.", StringComparison.Ordinal))
        {
            throw new VideoStudioException("V2 视频最终提示词没有以 Edit @Video1. 开头。", "VideoPromptV2AnchorMissing");
        }
        if (prompt.Length > VideoPromptComposerV2.MaxPromptChars)
        {
            throw new VideoStudioException($"V2 视频提示词 {prompt.Length} 字符，超过 20,000。", "VideoPromptTooLong");
        }
        if (prompt.Contains("seamless blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new VideoStudioException("V2 视频最终提示词仍包含 seamless blend。", "VideoPromptIdentityConflict");
        }
        if (!Regex.IsMatch(prompt, @"@Video1(?!\d)", RegexOptions.IgnoreCase))
        {
            throw new VideoStudioException("V2 视频最终提示词缺少 @Video1 绑定。", "VideoPromptVideoUnbound");
        }

        // The upper bound comes from the sources when any exist, otherwise from the required
        // indices, and is 0 when both are empty. With sources indexed 1 to 3, @Image4 and @Image0
        // both throw; with a bound of 0, only numbers below 1 are rejected.
        var maxImage = contract.Sources.Count > 0
            ? contract.Sources.Max(source => source.ImageIndex)
            : contract.RequiredImageIndices.DefaultIfEmpty(0).Max();
        foreach (Match match in Regex.Matches(prompt, @"@Image(\d+)", RegexOptions.IgnoreCase))
        {
            // A digit run too long for int fails TryParse and is rejected like an out-of-range
            // number.
            if (!int.TryParse(match.Groups[1].Value, out var number) || number < 1 || (maxImage > 0 && number > maxImage))
            {
                throw new VideoStudioException("V2 视频最终提示词引用了未上传的 @Image 编号。", "VideoPromptReferenceInvalid");
            }
        }
    }

    /// <summary>
    /// The policy text is everything before CHANGE SET plus everything from GLOBAL LOCKS to the
    /// end. If CHANGE SET is missing or starts the prompt, the whole prompt is used.
    /// </summary>
    private static void EnsureNoCategoryHardcode(string prompt)
    {
        var changeSetIndex = prompt.IndexOf("=== CHANGE SET ===", StringComparison.Ordinal);
        var policyPart = changeSetIndex > 0 ? prompt[..changeSetIndex] : prompt;
        var globalLocksIndex = prompt.IndexOf("=== GLOBAL LOCKS ===", StringComparison.Ordinal);
        var globalLocks = globalLocksIndex >= 0 ? prompt[globalLocksIndex..] : "";
        var policyText = (policyPart + "\n" + globalLocks).ToLowerInvariant();
        // Word boundaries mean plurals do not match, so "boots" passes while "boot" throws;
        // lowercasing makes the check ignore case.
        var found = CategoryWords.FirstOrDefault(word => Regex.IsMatch(policyText, $@"\b{Regex.Escape(word)}\b"));
        if (found is not null)
        {
            throw new VideoStudioException(
                $"V2 策略段出现品类硬编码「{found}」；应使用 position/state 通用句。",
                "VideoPromptV2CategoryHardcode");
        }
    }
}
