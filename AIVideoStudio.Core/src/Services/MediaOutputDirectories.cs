/*
 * Builds output folder and file names for image, video, client, cloud and product tasks from
 * titles and ids. Titles are sanitized for Windows names, and an 8-character hash of the task id
 * is appended so equal titles stay separate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class MediaOutputDirectories
{
    /// <summary>
    /// Replaces control and Windows-invalid characters with '_', trims trailing dots and spaces,
    /// caps at 64 characters and falls back when empty. A reserved device stem is prefixed, so
    /// "con.txt" becomes "_con.txt".
    /// </summary>
    public static string SafeName(string value, string fallback)
    {
        var sanitized = new string((value ?? "")
            .Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (sanitized.Length > 64) sanitized = sanitized[..64].TrimEnd('.', ' ');
        if (sanitized.Length == 0) sanitized = fallback;
        var stem = sanitized.Split('.')[0];
        if (Regex.IsMatch(stem, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase)) sanitized = "_" + sanitized;
        return sanitized;
    }

    public static string ForImageTask(string root, JobRecord job) => string.IsNullOrWhiteSpace(job.ImageOutputDirectory)
        ? TaskFolder(root, "拍照任务", job, "拍照任务")
        : Path.GetFullPath(job.ImageOutputDirectory);

    /// <summary>
    /// Without a custom folder, videos share one category folder; VideoFileName's task code keeps
    /// their files apart.
    /// </summary>
    public static string ForVideoTask(string root, JobRecord job) => string.IsNullOrWhiteSpace(job.VideoOutputDirectory)
        ? VideoCategory(root)
        : Path.GetFullPath(job.VideoOutputDirectory);

    public static string VideoCategory(string root) => Path.Combine(Path.GetFullPath(root), "视频任务");

    public static string TaskCode(JobRecord job) => TaskCode(job.Id);
    /// <summary>
    /// First 8 lowercase hex characters of the SHA-256 of the id; a null id hashes as the empty
    /// string.
    /// </summary>
    public static string TaskCode(string jobId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(jobId ?? "")))[..8].ToLowerInvariant();

    public static string VideoFileName(JobRecord job) =>
        $"{SafeName(job.Title, "视频任务")}_{TaskCode(job)}.mp4";

    /// <summary>
    /// Keeps only ASCII-safe characters, e.g. title "My Shot!" at index 0 of 3 becomes
    /// "My_Shot_&lt;code&gt;_1.jpg"; a single file gets no numeric suffix.
    /// </summary>
    public static string LiveFileName(JobRecord job, int index, int total)
    {
        var title = new string((job.Title ?? "").Select(c => c > ' ' && c < 127 ? c : '_').ToArray());
        title = Regex.Replace(title, "[^A-Za-z0-9._-]+", "_").Replace("_-", "-").Trim('_', '.', '-');
        if (title.Length > 48) title = title[..48].Trim('_', '.', '-');
        if (title.Length == 0) title = "live";
        var suffix = total == 1 ? "" : "_" + (index + 1);
        return $"{title}_{TaskCode(job)}{suffix}.jpg";
    }

    /// <summary>客户拍摄的任务输出目录：始终使用默认任务目录，忽略自定义图片输出目录。</summary>
    public static string ForClientShootTask(string root, JobRecord job) =>
        TaskFolder(root, "拍照任务", new JobRecord { Id = job.Id, Title = job.Title }, "拍照任务");

    /// <summary>云端任务输出目录：按账号与任务隔离。</summary>
    public static string ForCloudTask(string root, string owner, string job, string title, bool image) =>
        TaskFolder(root, image ? "拍照任务" : "视频任务",
            new JobRecord { Id = owner + "|" + job, Title = title }, image ? "拍照任务" : "视频任务");

    private static string TaskFolder(string root, string category, JobRecord job, string fallback) =>
        Path.Combine(Path.GetFullPath(root), category, SafeName(job.Title, fallback) + "_" + TaskCode(job));

    public static string ForProduct(string root, string group, string product, string category) =>
        Path.Combine(Path.GetFullPath(root), SafeName(group, "未分组"), SafeName(product, "未命名商品"), SafeName(category, "图片"));
}
