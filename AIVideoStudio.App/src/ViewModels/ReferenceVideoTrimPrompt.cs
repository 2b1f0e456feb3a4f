namespace AIVideoStudio.App.ViewModels;

/// <summary>参考视频超过上限时的处理提示。</summary>
public sealed record ReferenceVideoTrimPrompt(
    string FileName, double DurationSeconds, double MaximumSeconds);
