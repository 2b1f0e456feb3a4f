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
        var tokens = 0;
        // An existing creative plan skips both analysis stages and is only validated and rendered
        // again.
        if (spec.CreativePlan is null)
        {
            var source = plan.PoseSource ?? throw PhotoCreativeValidator.Invalid("No preparation model configured.");
            var directory = Path.Combine(plan.OutputDirectory, "photo-creative");
            Directory.CreateDirectory(directory);
            // Style extraction runs only when ReferenceStyleInferenceVersion is 1; any other value
            // plans from the manifest alone.
            if (spec.ReferenceStyleInferenceVersion == 1)
            {
                tokens += await ResolveReferenceStyleAsync(plan, spec, source, ct).ConfigureAwait(false);
                plan.OnStageChanged?.Invoke("参考风格已提炼，正在适配商品、人物和权限并编排新拍摄方案…");
            }

            var manifest = PhotoCreativePlanner.Manifest(spec, plan.Roles);
            var system = PhotoCreativePlanner.PromptFor(spec);
            await File.WriteAllTextAsync(Path.Combine(directory, "manifest.json"), manifest, ct);
            await File.WriteAllTextAsync(Path.Combine(directory, "system.txt"), system, ct);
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
            // Cancellation is checked again, since the failover helper may return normally after a
            // canceled run.
            ct.ThrowIfCancellationRequested();
            if (analysis?.Item1 is not { } text)
            {
                throw PhotoCreativeValidator.Invalid("Preparation did not complete; no image submitted.");
            }

            // The parsed plan is stored on the spec before tokens are counted and OnSpecChanged
            // fires, so listeners see the new plan. The plan file is written afterwards, so a
            // write failure leaves the plan in memory.
            spec.CreativePlan = PhotoCreativePlanner.Parse(text, spec, plan.Roles);
            tokens += analysis.Value.Item2;
            plan.OnSpecChanged?.Invoke();
            await File.WriteAllTextAsync(
                Path.Combine(directory, "plan.json"),
                JsonSerializer.Serialize(spec.CreativePlan, new JsonSerializerOptions { WriteIndented = true }),
                ct);
        }

        // This runs on both paths, so a stored plan is checked against the current roles as
        // strictly as a fresh one.
        PhotoCreativeValidator.Validate(spec.CreativePlan, spec, plan.Roles);
        foreach (var shot in spec.CreativePlan.Shots)
        {
            // Render mutates each shot's prompt in place. It must run before
            // ValidateFrozenRequests and before the audit is saved.
            PhotoCreativePromptRenderer.Render(spec, plan.Roles, shot);
        }
        PhotoStyleExecution.ValidateFrozenRequests(spec, plan.Roles);
        PhotoStyleExecution.SaveAudit(spec, plan.OutputDirectory);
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
        // A stored profile is reused and costs no tokens. It is only validated, which throws if it
        // no longer fits the spec.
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
        // Only assets with role "photography" are sent, but each keeps its index in the full asset
        // list, so file names match spec.Assets.
        var media = spec.Assets
            .Select((asset, index) => (Asset: asset, Index: index))
            .Where(x => x.Asset.Role == "photography")
            .Select(x => ReferenceStyleMedia(directory, x.Asset, x.Index))
            .ToArray();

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

        // OnSpecChanged fires after the profile is set, so a save triggered from it includes the
        // profile and a retry reuses it.
        spec.InferredReferenceStyle = PhotoReferenceStyleAnalysis.Parse(text, spec);
        plan.OnSpecChanged?.Invoke();
        await File.WriteAllTextAsync(
            Path.Combine(directory, "profile.json"),
            JsonSerializer.Serialize(spec.InferredReferenceStyle, new JsonSerializerOptions { WriteIndented = true }),
            ct);
        return analysis.Value.Item2;
    }
}

/// <summary>镜头与底片分组的对应关系。</summary>
public static class ImageShotPairing
{
    /// <summary>
    /// 第 <paramref name="shotIndex"/> 个镜头要出的那一组底片的序号（从 1 起）。
    /// 组数 0 或 1 时一律是第 1 组。
    /// </summary>
    public static int ReferenceNumber(int shotIndex, int referenceCount) =>
        referenceCount <= 1 || shotIndex <= 0 ? 1 : (shotIndex - 1) % referenceCount + 1;

    /// <summary>总共 <paramref name="shotTotal"/> 个镜头时，每个镜头该用第几组底片（长度与镜头数相等）。</summary>
    public static IReadOnlyList<int> Numbering(int shotTotal, int referenceCount)
    {
        var total = Math.Max(0, shotTotal);
        var numbers = new List<int>(total);
        for (var position = 1; position <= total; position++)
        {
            numbers.Add(ReferenceNumber(position, referenceCount));
        }
        return numbers;
    }

    /// <summary>和它共用同一组底片（同一个生成图）的所有镜头号（含自己），按镜号递增。</summary>
    public static IReadOnlyList<int> Siblings(int shotIndex, int shotTotal, int referenceCount)
    {
        var group = ReferenceNumber(shotIndex, referenceCount);
        // The range is stretched to cover shotIndex even when it is beyond shotTotal, so the
        // result always contains the shot itself.
        var last = Math.Max(Math.Max(1, shotTotal), shotIndex);
        var siblings = new List<int>();
        for (var position = 1; position <= last; position++)
        {
            if (ReferenceNumber(position, referenceCount) == group)
            {
                siblings.Add(position);
            }
        }
        return siblings;
    }

    /// <summary>
    /// 这一格该照着哪一张底片出图。
    ///
    /// 底片在本地已经分好了组（<see cref="ImagePromptMaster.Roles.StyleCount"/>），排在人物底片之后。
    /// 第 N 个生图镜头就照第 N 组底片来（按组数循环）；越界或路径为空时返回 null。
    /// </summary>
    public static string ReferencePath(IReadOnlyList<string> imagePaths, ImagePromptMaster.Roles roles, int shotIndex)
    {
        if (imagePaths == null || imagePaths.Count == 0 || roles.StyleCount <= 0)
        {
            return null;
        }
        // Style images follow the body images in imagePaths. For example, with BodyCount 2 and
        // StyleCount 3, shot 4 maps to group 1, which is index 2.
        var zeroBased = roles.BodyCount + ReferenceNumber(shotIndex, roles.StyleCount) - 1;
        if (zeroBased < 0 || zeroBased >= imagePaths.Count)
        {
            return null;
        }
        var path = imagePaths[zeroBased];
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// 找不到这张底片时才用整批兜底，并落日志，绝不静默。
    /// </summary>
    public static string ResolveAspect(
        IReadOnlyList<string> imagePaths,
        ImagePromptMaster.Roles roles,
        int shotIndex,
        string fallbackAspect = null,
        Action<string> log = null)
    {
        var path = ReferencePath(imagePaths, roles, shotIndex);
        var aspect = ImageAspect.ResolveFromImage(path, log);
        if (aspect != null)
        {
            return aspect;
        }
        // If this shot's own image gives no ratio, the first style image is tried next, unless it
        // is the same file, compared without regard to case.
        var first = ReferencePath(imagePaths, roles, 1);
        if (!string.IsNullOrWhiteSpace(first)
            && !string.Equals(first, path, StringComparison.OrdinalIgnoreCase))
        {
            aspect = ImageAspect.ResolveFromImage(first, log);
            if (aspect != null)
            {
                log?.Invoke($"画幅：第 {shotIndex} 张的底片 {Name(path)} 读不出比例，" +
                    $"回退到本组第一张底片 {Name(first)} 的画幅 {aspect}。");
                return aspect;
            }
        }
        // 走到这里才算真兜底：用整批画幅，并落日志。
        log?.Invoke($"画幅：第 {shotIndex} 张的底片 {Name(path)} 读不出比例，本组第一张也读不出 ⇒ " +
            $"用整批画幅 {fallbackAspect ?? "9:16"}（默认 9:16）。");
        return fallbackAspect;
    }

    private static string Name(string path) =>
        string.IsNullOrWhiteSpace(path) ? "(没拿到这张底片)" : Path.GetFileName(path);
}
