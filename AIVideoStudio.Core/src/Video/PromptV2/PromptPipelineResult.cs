/*
 * Bundles a generated prompt with its pipeline version and manifest.
 */
namespace AIVideoStudio.Core.Video.PromptV2;

public sealed record PromptPipelineResult(
    string Prompt,
    VideoPromptPipelineVersion Version,
    PromptManifest Manifest);
