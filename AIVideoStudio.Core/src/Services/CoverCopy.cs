namespace AIVideoStudio.Core.Services;

/// <summary>The three cover lines and the two typefaces chosen for them (CoverCopyPolicy).</summary>
public sealed record CoverCopy(string Title, string Subtitle, string Caption, string TitleFace, string SubtitleFace);
