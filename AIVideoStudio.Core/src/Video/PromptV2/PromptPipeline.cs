/*
 * Picks the V1 or V2 prompt composer for a video job and returns the prompt text together with the
 * version that produced it. Resolve reads the version the job asks for, then the environment
 * variable, and otherwise defaults to V1. When V2 is chosen, Compose builds a fresh contract from
 * the job, checks it with SupportsV2 and renders it with the V2 composer. A build or render
 * failure other than cancellation, or an unsupported contract, is logged and falls through to the
 * V1 composer using the caller's contract.
 */
using System;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video.PromptV2;

/// <summary>
/// 提示词流水线开关与 V2 能力矩阵。
///
/// 解析优先级：
///   1. <see cref="JobRecord.PromptPipeline"/> 显式取值（"v1" / "v2"）；
///   2. 环境变量 AIVIDEO_PROMPT_V2（"1" 开启，其它取值不开启）；
///   3. 默认 v1。
/// </summary>
public static class PromptPipeline
{
    public static VideoPromptPipelineVersion Resolve(JobRecord job)
    {
        // A null value becomes empty and is trimmed, so " V2 " matches without regard to case; any
        // other explicit value, such as "v3", is ignored and resolution moves on to the
        // environment variable.
        var explicitValue = (job.PromptPipeline ?? string.Empty).Trim();
        if (explicitValue.Equals("v2", StringComparison.OrdinalIgnoreCase))
        {
            return VideoPromptPipelineVersion.V2;
        }
        if (explicitValue.Equals("v1", StringComparison.OrdinalIgnoreCase))
        {
            return VideoPromptPipelineVersion.V1;
        }
        // The comparison is exact: only "1" selects V2, while "0", any other text or an unset
        // variable all end at V1.
        var environment = Environment.GetEnvironmentVariable("AIVIDEO_PROMPT_V2");
        if (environment == "1")
        {
            return VideoPromptPipelineVersion.V2;
        }
        if (environment == "0")
        {
            return VideoPromptPipelineVersion.V1;
        }
        return VideoPromptPipelineVersion.V1;
    }

    /// <summary>
    /// V2 无法完整表达的合同返回 false：
    ///   - 非默认的演出模式（如并行视频）；
    ///   - preserveReferenceOutfit 合同（保持参考服装）；
    ///   - 显式声明的主体身份（subjects 非空）或非参考人物的身份权威；
    ///   - 场景编辑合同；
    ///   - 物件清单为空的合同；
    ///   - 存在同时使用多个色号的颜色变体组。
    /// </summary>
    public static bool SupportsV2(VideoContract contract)
    {
        // Any single condition rejects V2. A null Presentation counts as the default, and the
        // identity authority passes only when it is None or ReferenceVideoPerson.
        if ((contract.Presentation ?? default) != default
            || contract.PreserveReferenceOutfit
            || (contract.Subjects is { Count: > 0 })
            || contract.SceneEdit != null
            || (contract.Identity.Authority != VideoIdentityAuthority.None && contract.Identity.Authority != VideoIdentityAuthority.ReferenceVideoPerson))
        {
            return false;
        }
        // An empty item inventory rejects V2, and a null ColorGroups counts as no groups. Example:
        // a color variant group with two used variants makes All false, while a group that is not
        // a color variant group passes whatever its variants are.
        return contract.ItemInventory.Count > 0 && (contract.ColorGroups ?? Array.Empty<VideoSourceGroup>()).All(
            group => !group.IsColorVariantGroup || group.Variants.Count(variant => variant.Used) <= 1);
    }

    public static PromptPipelineResult Compose(JobRecord job, VideoContract contract, int budget, Action<string> log)
    {
        if (Resolve(job) == VideoPromptPipelineVersion.V2)
        {
            VideoContract? v2Contract = null;
            try
            {
                // The V2 contract is rebuilt from the job; the contract parameter is used only on
                // the V1 path.
                v2Contract = VideoContractBuilder.FromJob(job, true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation still propagates. Other exceptions leave v2Contract null, which
                // skips V2. The log callback may be null.
                log?.Invoke($"任务 {job.Id}：V2 合同构建失败（{ex.Message}），回退 V1。");
            }
            if (v2Contract != null)
            {
                var supported = SupportsV2(v2Contract);
                if (!supported)
                {
                    log?.Invoke($"任务 {job.Id}：V2 不适用（presentation={v2Contract.Presentation}, " +
                                $"authority={v2Contract.Identity.Authority}, items={v2Contract.ItemInventory.Count}, " +
                                $"sceneEdit={v2Contract.SceneEdit != null}, preserveOutfit={v2Contract.PreserveReferenceOutfit}, " +
                                $"multiColor={(v2Contract.ColorGroups ?? Array.Empty<VideoSourceGroup>()).Any(group => group.IsColorVariantGroup && group.Variants.Count(variant => variant.Used) > 1)}）；回退 V1。");
                }
                if (supported)
                {
                    try
                    {
                        var rendered = VideoPromptComposerV2.Compose(job, v2Contract, budget, log);
                        // This is the only return tagged V2 that carries a manifest.
                        return new PromptPipelineResult(rendered.Prompt, VideoPromptPipelineVersion.V2, rendered.Manifest);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        log?.Invoke($"任务 {job.Id}：V2 提示词未通过（{ex.Message}），回退 V1。");
                    }
                }
            }
        }

        // The V1 fallback uses a null manifest and turns a null job prompt into an empty string.
        var promptText = VideoPromptComposer.Compose(job.Prompt ?? string.Empty, contract, budget, job);
        return new PromptPipelineResult(promptText, VideoPromptPipelineVersion.V1, null);
    }
}

/// <summary>
/// V2 渲染结果附带的结构化清单：
///   - ReplacedItemIds：发生替换的物件；
///   - FinalStateItemIds：规定了最终可见状态的物件；
///   - ViewItemIds：改变外部呈现（角度/色号）的物件；
///   - PreservedRoles：保持不变的角色；
///   - RemovedRoles：被移除的角色；
///   - SkippedItemIds：被跳过的物件（可为空）。
/// </summary>
public sealed record PromptManifest(
    System.Collections.Generic.IReadOnlyList<string> ReplacedItemIds,
    System.Collections.Generic.IReadOnlyList<string> FinalStateItemIds,
    System.Collections.Generic.IReadOnlyList<string> ViewItemIds,
    System.Collections.Generic.IReadOnlyList<string> PreservedRoles,
    System.Collections.Generic.IReadOnlyList<string> RemovedRoles,
    System.Collections.Generic.IReadOnlyList<string>? SkippedItemIds = null);

/// <summary>
/// V2 渲染结果：提示词文本与对应的 Manifest。
/// </summary>
public sealed record PromptRenderResult(string Prompt, PromptManifest Manifest);
