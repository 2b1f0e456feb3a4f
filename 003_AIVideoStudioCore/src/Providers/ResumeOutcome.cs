namespace AIVideoStudio.Core.Providers;

/// <summary>What a resumed task query found: the result video's link and its length.</summary>
public sealed record ResumeOutcome(string? VideoUrl, double? DurationSeconds);
