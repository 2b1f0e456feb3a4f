/*
 * Defines the exception carrying a user-facing message, an optional error code and a failure
 * stage, plus records used by the video workflow.
 */
namespace AIVideoStudio.Core.Models;

public sealed class VideoStudioException : Exception
{
    public VideoStudioException(string message, string? code = null, Exception? inner = null)
        : base(message, inner) => ErrorCode = code;

    public string? ErrorCode { get; }
    public VideoFailureStage FailureStage { get; set; }
}

public sealed record VideoTimestampRepairPrompt(string FileName, string Reason);
public sealed record VideoWorkflowRecommendationEdit(
    string RecommendationId,
    string Title,
    string Summary,
    string Scene,
    string Action,
    string Script)
{
    /// <summary>
    /// True only when all six recommendation fields are non-blank; WithRecommendationEdit rejects
    /// edits for which this is false.
    /// </summary>
    public bool HasContent => !string.IsNullOrWhiteSpace(RecommendationId)
        && !string.IsNullOrWhiteSpace(Title)
        && !string.IsNullOrWhiteSpace(Summary)
        && !string.IsNullOrWhiteSpace(Scene)
        && !string.IsNullOrWhiteSpace(Action)
        && !string.IsNullOrWhiteSpace(Script);
}
