/*
 * Builds one card item for each video file found at the top level of the downloads folder, with
 * size, last-write time and a shortened name preformatted for display. LoadAll keeps files whose
 * extension matches the video list case-insensitively, sorts them newest first by UTC write time,
 * and returns an empty list if the folder is missing or any error occurs. ThumbnailPath is the
 * only mutable state; it is set after construction and raises HasThumbnail along with it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// 作品页"已下载素材"格子用的一条。直接读下载目录下实际存在的文件
/// ，不进任何持久化清单 —— 没有索引可以和磁盘对不上。
/// </summary>
public sealed partial class DownloadedAssetViewModel : ObservableObject
{
    private static readonly string[] VideoExtensions = [".mp4", ".webm", ".mov", ".m4v", ".avi"];

    public DownloadedAssetViewModel(FileInfo file)
    {
        Path = file.FullName;
        FileName = file.Name;
        SizeDisplay = FormatSize(file.Length);
        // Formatted once in local time; the text does not change if the file is modified later.
        DownloadedDisplay = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
    }

    public string Path { get; }
    public string FileName { get; }
    public string SizeDisplay { get; }
    public string DownloadedDisplay { get; }

    /// <summary>
    /// Uses the same extension list and comparison as the LoadAll filter, so it is true for every
    /// item that LoadAll returns.
    /// </summary>
    public bool LooksLikeVideo => VideoExtensions.Contains(
        System.IO.Path.GetExtension(FileName), StringComparer.OrdinalIgnoreCase);

    /// <summary>卡片上折成一行显示的文件名（去掉扩展名、截断过长的段落）。</summary>
    public string DisplayName
    {
        get
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(FileName);
            // Stems of 18 characters or fewer are shown whole. A 25-character stem becomes its
            // first 18 characters followed by an ellipsis.
            return stem.Length <= 18 ? stem : stem[..18] + "…";
        }
    }

    /// <summary>文件名 + 大小 + 时间。</summary>
    public string FullSummary => $"{FileName}\n{SizeDisplay} · {DownloadedDisplay}";
    public string Summary => $"{FileName} · {SizeDisplay} · {DownloadedDisplay}";

    /// <summary>大小 · 时间。</summary>
    public string MetaLine => $"{SizeDisplay} · {DownloadedDisplay}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private string? _thumbnailPath;

    public bool HasThumbnail => !string.IsNullOrWhiteSpace(ThumbnailPath);

    public static List<DownloadedAssetViewModel> LoadAll()
    {
        try
        {
            var dir = AppPaths.DownloadsDirectory;
            if (!Directory.Exists(dir))
            {
                return [];
            }

            return new DirectoryInfo(dir)
                .EnumerateFiles()
                .Where(f => VideoExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new DownloadedAssetViewModel(f))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Thresholds use powers of 1024, and each unit has its own decimal count. For example,
    /// 1,572,864 bytes shows "1.5 MB", 2048 shows "2 KB" and 1023 shows "1023 B".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:F2} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:F1} MB",
        >= 1024 => $"{bytes / 1024.0:F0} KB",
        _ => $"{bytes} B",
    };
}
