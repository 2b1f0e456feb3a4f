/*
 * Turns a model-photo spec into per-shot poses, asking an analysis model for a creative shot plan
 * only when the spec does not already hold one. When planning is needed, PlanCreativePosesAsync
 * may first call ResolveReferenceStyleAsync, which stores an inferred reference-style profile on
 * the spec. Both steps write their manifest, system prompt and parsed result under
 * "photo-creative" in the output directory, then raise OnSpecChanged. Every plan, new or stored,
 * is then validated, rendered shot by shot and audited before it is mapped to ImagePose values,
 * and the summed analysis token usage is returned.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class ImageShotGenerator
{
    /// <summary>
    /// 把模型级创作方案落成逐镜头姿态。方案缺失时先（按需）提炼参考风格，再请分析模型编排；
    /// 返回姿态列表与本次分析消耗的用量。
    /// </summary>
    private async Task<(IReadOnlyList<ImagePose> Poses, int Tokens)> PlanCreativePosesAsync(
        ImageShotPlan plan,
        ModelPhotoGenerationSpec spec,
        CancellationToken ct)
    {
        // Stays 0 when an existing plan is reused, since no analysis runs then.
        var tokens = 0;
        if (spec.CreativePlan is null)
        {
            // A missing pose source fails here, before any directory or file is created.
            var source = plan.PoseSource ?? throw PhotoCreativeValidator.Invalid("No preparation model configured.");
            var directory = Path.Combine(plan.OutputDirectory, "photo-creative");
            Directory.CreateDirectory(directory);
            // Style extraction runs only when the spec's inference version equals 1; any other
            // value goes straight to planning.
            if (spec.ReferenceStyleInferenceVersion == 1)
            {
                // Adds 0 when a stored profile was only validated.
                tokens += await ResolveReferenceStyleAsync(plan, spec, source, ct).ConfigureAwait(false);
                plan.OnStageChanged?.Invoke("参考风格已提炼，正在适配商品、人物和权限并编排新拍摄方案…");
            }

            var manifest = PhotoCreativePlanner.Manifest(spec, plan.Roles);
            var system = PhotoCreativePlanner.PromptFor(spec);
            await File.WriteAllTextAsync(Path.Combine(directory, "manifest.json"), manifest, ct);
            await File.WriteAllTextAsync(Path.Combine(directory, "system.txt"), system, ct);
            // Each input image is paired with its index to get a path under the creative
            // directory; these paths go to every analysis candidate.
            var paths = plan.ImagePaths.Select((path, index) => CreativeInputPath(directory, path, index)).ToArray();

            // 编排只允许一次备用上游切换。
            var analysis = await RunAnalysisWithFailoverAsync<string>(
                plan,
                source with { Failover = source.Failover?.Take(1).ToArray() },
                "-creative",
                "专业拍摄方案编排",
                (candidate, model) => AnalyzeCreativePlanAsync(plan, candidate, model, system, manifest, paths, ct),
                ct,
                "PhotoCreativeInvalid",
                "");
            // Cancellation is checked before the null-result check, so a cancelled run throws
            // OperationCanceledException instead of the preparation error.
            ct.ThrowIfCancellationRequested();
            if (analysis?.Item1 is not { } text)
            {
                throw PhotoCreativeValidator.Invalid("Preparation did not complete; no image submitted.");
            }

            // Tokens are added only after Parse succeeds, so a parse failure throws and no usage
            // is returned; the plan is stored before OnSpecChanged so listeners see it.
            spec.CreativePlan = PhotoCreativePlanner.Parse(text, spec, plan.Roles);
            tokens += analysis.Value.Item2;
            plan.OnSpecChanged?.Invoke();
            await File.WriteAllTextAsync(
                Path.Combine(directory, "plan.json"),
                JsonSerializer.Serialize(spec.CreativePlan, new JsonSerializerOptions { WriteIndented = true }),
                ct);
        }

        // A plan that was already on the spec is also validated here.
        PhotoCreativeValidator.Validate(spec.CreativePlan, spec, plan.Roles);
        foreach (var shot in spec.CreativePlan.Shots)
        {
            // Render's return value is unused; it is called once per shot in plan order.
            PhotoCreativePromptRenderer.Render(spec, plan.Roles, shot);
        }
        // Runs after rendering, so the per-shot renders exist when frozen requests are checked.
        PhotoStyleExecution.ValidateFrozenRequests(spec, plan.Roles);
        PhotoStyleExecution.SaveAudit(spec, plan.OutputDirectory);
        // Shots keep their plan order; each pose is tagged "analysis", with the flag false, an
        // empty string and both trailing values null.
        return (
            spec.CreativePlan.Shots
                .Select(s => new ImagePose(s.Pose, s.Framing, s.Camera, s.Gaze, s.Expression, "analysis", false, "", null, null))
                .ToList(),
            tokens);
    }

    /// <summary>从摄影参考图提炼风格档案；已有档案时只做校验。返回分析用量。</summary>
    private async Task<int> ResolveReferenceStyleAsync(
        ImageShotPlan plan,
        ModelPhotoGenerationSpec spec,
        ImagePoseSource source,
        CancellationToken ct)
    {
        var inferred = spec.InferredReferenceStyle;
        // An existing profile is only validated, and no usage is counted.
        if (inferred != null)
        {
            PhotoReferenceStyleAnalysis.Validate(inferred, spec);
            return 0;
        }

        plan.OnStageChanged?.Invoke("正在从参考图提炼摄影、穿搭、造型、光影与布景风格…");
        var directory = Path.Combine(plan.OutputDirectory, "photo-creative", "reference-style");
        Directory.CreateDirectory(directory);
        var manifest = PhotoReferenceStyleAnalysis.Manifest(spec);
        await File.WriteAllTextAsync(Path.Combine(directory, "manifest.json"), manifest, ct);
        var system = PhotoReferenceStyleAnalysis.PromptFor(spec);
        await File.WriteAllTextAsync(Path.Combine(directory, "system.txt"), system, ct);
        // Only assets whose role is "photography" are sent, each keeping its index in the full
        // asset list.
        var media = spec.Assets
            .Select((asset, index) => (Asset: asset, Index: index))
            .Where(x => x.Asset.Role == "photography")
            .Select(x => ReferenceStyleMedia(directory, x.Asset, x.Index))
            .ToArray();

        // As in planning, the failover list is cut to at most one backup upstream.
        var analysis = await RunAnalysisWithFailoverAsync<string>(
            plan,
            source with { Failover = source.Failover?.Take(1).ToArray() },
            "-reference-style",
            "参考图风格提炼",
            (candidate, model) => AnalyzeReferenceStyleAsync(candidate, model, system, manifest, media, ct),
            ct,
            "PhotoCreativeInvalid",
            "").ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (analysis?.Item1 is not { } text)
        {
            throw PhotoCreativeValidator.Invalid("Reference style extraction failed; no shot plan or image was submitted.");
        }

        // The profile is stored on the spec before OnSpecChanged and before profile.json is
        // written.
        spec.InferredReferenceStyle = PhotoReferenceStyleAnalysis.Parse(text, spec);
        plan.OnSpecChanged?.Invoke();
        await File.WriteAllTextAsync(
            Path.Combine(directory, "profile.json"),
            JsonSerializer.Serialize(spec.InferredReferenceStyle, new JsonSerializerOptions { WriteIndented = true }),
            ct);
        return analysis.Value.Item2;
    }
}
