namespace AIVideoStudio.Core.Providers;

/// <summary>
/// What a resumed task query found: the result video's link and its length, and, where the
/// provider serves the file from its own download endpoint, that address.
/// </summary>
public sealed record ResumeOutcome(string? VideoUrl, double? DurationSeconds, string? DownloadUrl = null);
