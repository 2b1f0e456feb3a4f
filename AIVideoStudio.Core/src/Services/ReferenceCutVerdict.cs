namespace AIVideoStudio.Core.Services;

/// <summary>
/// The model's judgement of one candidate cut in a reference video: whether it is the cut where the
/// new outfit is put on, and a short reason shown in the log.
/// </summary>
public sealed record ReferenceCutVerdict(bool Passed, string Summary);
