/*
 * Holds size, duration, dimensions and codec for a media file, with formatted size and duration
 * text for display.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 视频/图片元数据及其显示文本。
/// </summary>
public sealed record MediaInfo(string FileName, long SizeBytes, double DurationSeconds,
    int Width, int Height, string Container, string VideoCodec = "")
{
    /// <summary>
    /// Picks the largest binary unit the size reaches, e.g. 1536 gives "1.5 KB" and 5242880 gives
    /// "5.00 MB".
    /// </summary>
    public string SizeDisplay =>
        SizeBytes >= 1024L * 1024 * 1024 ? $"{SizeBytes / 1024.0 / 1024 / 1024:F2} GB"
        : SizeBytes >= 1024L * 1024 ? $"{SizeBytes / 1024.0 / 1024:F2} MB"
        : SizeBytes >= 1024 ? $"{SizeBytes / 1024.0:F1} KB"
        : $"{SizeBytes} B";

    /// <summary>
    /// 75.25 seconds shows as "01:15.2"; zero or negative durations show the placeholder text.
    /// </summary>
    public string DurationDisplay =>
        DurationSeconds > 0 ? TimeSpan.FromSeconds(DurationSeconds).ToString(@"mm\:ss\.f") : "未知";
}
