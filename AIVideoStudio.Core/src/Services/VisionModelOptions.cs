namespace AIVideoStudio.Core.Services;

// Moved as-is from the end of VideoWorkflowTaskRunner.cs (which waits on JobRunner): VisionModelClient
// and every analysis caller need only this record.
public sealed record VisionModelOptions(
    string BaseUrl,
    string Model,
    string ApiKey,
    IReadOnlyDictionary<string, object?>? ExtraBody = null) {
  public string? PreviousReviewResult { get; init; }
  public string? PreviousReviewFeedback { get; init; }
  public bool JsonObject { get; init; }
}
