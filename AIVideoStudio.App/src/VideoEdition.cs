using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// The video edition a task is submitted in: the standard channel, or the members' fast channel,
/// which exists only for Wan 3.0 on 808; every other model stays on its standard channel.
/// </summary>
public static class VideoEdition
{
    public static IReadOnlyList<string> Choices { get; } = ["标准版", "会员加速版"];

    public static bool IsFast(int editionIndex) => editionIndex == 1;

    /// <summary>The model id to submit: the fast Wan 3.0 entry at the task's tier, else the model itself.</summary>
    public static string ForModel(string modelId, string tier, bool fast)
    {
        if (!fast || !WanVideoPrompt.IsWan3Model(modelId)) return modelId;
        var hd = modelId.EndsWith("-1080p", StringComparison.OrdinalIgnoreCase) || QualityTiers.IsVideo1080P(tier);
        return hd ? "wan-3.0-fast-1080p" : "wan-3.0-fast";
    }
}
