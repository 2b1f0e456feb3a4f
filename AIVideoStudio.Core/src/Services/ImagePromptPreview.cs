/*
 * Builds the per-shot prompt list, with each shot's input images, from the first prompt source the
 * spec qualifies for. The order is recorded validation prompts, then a version-1 creative plan,
 * then the parsed final prompt JSON, then the new-pose analysis; it throws when none applies. Each
 * source is reduced to an index, a prompt, zero-based source indices and roles. That shape is then
 * expanded into Input records that carry the original path, the uploaded path and the hash.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 生图任务的逐输入提示词的生成端镜像。
/// 运行中的任务记录这个已经固定的预览；已完成任务没有该记录时，
/// 才用同一份最终计划结合当前训练档重新计算。
/// </summary>
public static class ImagePromptPreview
{
    public sealed record Shot(int Index, string Prompt, List<Input> Inputs);

    /// <param name="GenerationPath">
    /// 这一轮真正上传给工作流的路径（压缩副本）；和「原始素材」分开，定位问题时能一眼看出差异。
    /// </param>
    public sealed record Input(
        int ImageNumber,
        int SourceNumber,
        string Role,
        string OriginalPath,
        string GenerationPath,
        string Hash);

    public static List<Shot> Capture(
        ModelPhotoGenerationSpec spec,
        ImagePromptMaster.Roles roles,
        IReadOnlyList<string> uploadPaths)
    {
        // Sources and Roles are parallel lists, so Roles[n] must describe Sources[n]; the final
        // projection reads them by the same position.
        IEnumerable<(int Index, string Prompt, List<int> Sources, List<string> Roles)> shots;
        if (spec.RecordedValidationPrompts.Count > 0)
            shots = spec.RecordedValidationPrompts
                .Select(s => (s.Index, s.Prompt, s.SourceIndices, s.Roles));
        else if (spec.PhotoCreativeVersion == 1 && spec.CreativePlan is { } plan)
        {
            // Validation runs before rendering, so an invalid plan throws here instead of yielding
            // a preview.
            PhotoCreativeValidator.Validate(plan, spec, roles);
            shots = plan.Shots.Select(s =>
                (s.Index,
                 PhotoCreativePromptRenderer.Render(spec, roles, s),
                 s.SourceIndices,
                 s.SourceIndices.Select(spec.GenerationRole).ToList()));
        }
        else if (spec.FinalPromptPreparationVersion > 0 &&
                 spec.FinalPromptReviewVersion is 1 or 2)
            shots = ImageExecutionPrompt.Parse(spec.FinalPromptJson, spec, roles)
                .Select(s => ImageExecutionPrompt.ReorderIdentityFirst(s, spec, roles))
                .Select(s => (s.Index, s.Prompt, s.SourceIndices, s.Roles));
        else if (spec.NewPoseAnalysisVersion > 0 &&
                 spec.NewPoseReviewVersion is 1 or 2)
            shots = NewPoseAnalysis.Parse(
                spec.NewPoseAnalysisJson, spec, roles, protectInputIdentity: false)
                .Select(s => (s.Index, s.Prompt, s.SourceIndices, s.Roles));
        else
            throw new VideoStudioException("该任务尚无通过程序校验的完整提示词。",
                "ImagePromptPreviewInvalid");
        // Example: Sources [2, 0] yields Input(1, 3, Roles[0], …, uploadPaths[2], …) and Input(2,
        // 1, Roles[1], …, uploadPaths[0], …). uploadPaths is indexed by zero-based source, so it
        // needs an entry for every source any shot references.
        return shots.Select(s => new Shot(
            s.Index,
            s.Prompt,
            s.Sources.Select((source, n) => new Input(
                n + 1, source + 1, s.Roles[n],
                spec.SourceAsset(source).Path,
                uploadPaths[source],
                spec.SourceAsset(source).Hash)).ToList())).ToList();
    }
}
