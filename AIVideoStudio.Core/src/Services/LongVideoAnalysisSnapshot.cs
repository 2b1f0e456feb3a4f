namespace AIVideoStudio.Core.Services;

/// <summary>
/// Pairs a directory and creation time with a project and an optional plan; every property is
/// init-only.
/// </summary>
public sealed class LongVideoAnalysisSnapshot
{
    public string Directory { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public LongVideoAnalysisProject Project { get; init; } = new();
    public LongVideoIntentPlan? Plan { get; init; }
}
