/*
 * Maps shot numbers to output file names and back, and finds existing shot files on disk. IndexOf
 * reads both the task-coded shot_{n}_{code} form and the plain shot-{n} form that
 * PathInOutputDirectory writes, so generated names parse back to their number. FindExisting and
 * ScanExisting search an optional result directory, then the output subfolder, then the flat work
 * directory, so earlier locations win for the same number. OrderByIndex keeps one path per shot
 * number and sorts by it.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 落盘的生图输出文件名里编码着任务内部的镜头号（shot-{序号}.{扩展名}）。
///
/// 任务材料库（显示名 / 批次）的视频文件名上也带「-shot-{序号}-」，
/// 但那是另一个概念：批次内的全局序号（可跨多个生成批次累计），不能拿来
/// 寻找取样图——多批次时它和镜头号不是同一个数，错了就把图取成下一个
/// 镜头的首帧。这里只认输出目录里镜头内部的文件名。
/// </summary>
public static class ImageShotFiles
{
    public const string Prefix = "shot-";
    public const string OutputDirectoryName = "output";

    /// <summary>从一个输出文件路径里读出镜头号；不是本约定的文件名则为 null。</summary>
    public static int? IndexOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var stem = Path.GetFileNameWithoutExtension(path);
        if (stem is null) return null;
        // In the task-coded form, the digits up to the next underscore are the shot number. For
        // example, shot_12_abc gives 12 and a bare shot_12 also gives 12, while zero, negatives or
        // non-digits give null.
        if (stem.StartsWith("shot_", StringComparison.OrdinalIgnoreCase))
        {
            var tail = stem.AsSpan("shot_".Length);
            var separator = tail.IndexOf('_');
            return int.TryParse(separator >= 0 ? tail[..separator] : tail, out var paired) && paired > 0
                ? paired
                : null;
        }
        // Names with neither prefix are handed to ClientShootFiles.IndexOf, so that naming scheme
        // is recognised here too.
        if (!stem.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return ClientShootFiles.IndexOf(path);
        // In the plain form the whole rest of the stem must parse, so shot-07 gives 7 but shot-7-a
        // gives null.
        return int.TryParse(stem.AsSpan(Prefix.Length), out var index) && index > 0
            ? index : null;
    }

    /// <summary>
    /// 新输出规范：生成图位于 taskFolder/output/。
    /// 外部可能传入 taskFolder，也可能误传 output 目录本身；两者都归一为 output。
    /// </summary>
    public static string ResolveOutputDirectory(string? workDirectory)
    {
        // A blank input yields the relative name output, which file APIs resolve against the
        // current directory.
        if (string.IsNullOrWhiteSpace(workDirectory)) return OutputDirectoryName;
        var normalized = workDirectory.Trim();
        return IsOutputDirectory(normalized)
            ? normalized
            : Path.Combine(normalized, OutputDirectoryName);
    }

    /// <summary>
    /// 给镜头分配的输出文件路径（不含扩展名）。
    /// 新环境把 taskId 编入文件名，避免两个部署层级复制同一个任务时覆盖同号镜头。
    /// taskId 缺失时保留旧名，兼容老任务当前已经生成的文件。
    /// </summary>
    public static string PathFor(string? workDirectory, int index, string? taskId = null) =>
        PathInOutputDirectory(ResolveOutputDirectory(workDirectory), index, taskId);

    /// <summary>
    /// 同一个输出目录里镜头落盘文件名的唯一真实来源。生成端与校内取回端
    /// 都调用它，跨环境只沿用文件名里的任务码，不把绝对路径当成活地址。
    /// </summary>
    public static string PathInOutputDirectory(
        string outputDirectory, int index, string? taskId = null) =>
        Path.Combine(outputDirectory,
            string.IsNullOrWhiteSpace(taskId)
                ? $"{Prefix}{index}"
                : $"shot_{index}_{MediaOutputDirectories.TaskCode(taskId)}");

    /// <summary>
    /// 找编号 index 对应的已有文件（任意扩展名，以实际文件为准）：先认录制时登记的
    /// 路径（它就是用我们分配的名字生成的），再枚举两个输出目录——新 output 优先，
    /// 旧平化结构作为历史任务兼容。输出的槽位以真实文件为事实来源，不沿用素材槽位
    /// 「文件存在即复用」那套（那是给重跑编辑用的，生成侧恰恰相反：重新生成要覆盖）。
    /// </summary>
    public static string? FindExisting(
        string? workDirectory,
        IEnumerable<string> recordedPaths,
        int index,
        string? resultDirectory = null)
    {
        foreach (var p in recordedPaths ?? [])
        {
            // A recorded path counts only if its name decodes to this index and the file still
            // exists. A null list is treated as empty.
            if (IndexOf(p) == index && File.Exists(p)) return p;
        }
        // Directory scans follow in priority order and return the first match. Each scan is
        // skipped when its directory is blank or missing.
        return FindInDirectory(resultDirectory, index) ??
               FindInDirectory(ResolveOutputDirectory(workDirectory), index) ??
               FindInDirectory(workDirectory, index);
    }

    /// <summary>
    /// 盘点输出目录里所有镜头产物（不含扩展名、确实是文件），按镜头号升序去重。
    /// 重试还原出来的 queued 任务先靠它认领本轮已落盘的镜头，只补没落盘的。
    /// ComfyUI 只回内部绝对路径；各产品聚合自己的回收目录后，把编号镜头
    /// 复制回生图源目录，下一轮仍落在 output 与旧平化结构里找图。
    /// </summary>
    public static IReadOnlyList<string> ScanExisting(string? workDirectory, string? resultDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(workDirectory) && string.IsNullOrWhiteSpace(resultDirectory)) return [];
        var byIndex = new SortedDictionary<int, string>();
        // The result directory is collected first without restriction, and the later two only add
        // numbers still missing. For a given shot, the result directory therefore beats output,
        // which beats the flat folder.
        Collect(resultDirectory, byIndex, onlyMissing: false);
        Collect(ResolveOutputDirectory(workDirectory), byIndex, onlyMissing: true);
        Collect(workDirectory, byIndex, onlyMissing: true);
        return [.. byIndex.Values];
    }

    /// <summary>在一个目录里按编号找镜头图（任意扩展名）；目录缺失或读取失败则 null。</summary>
    private static string? FindInDirectory(string? directory, int index)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
        // Enumeration errors are swallowed, so an unreadable directory behaves like one with no
        // match.
        try
        {
            // The shot*.* pattern admits both naming forms. Files whose stem does not decode to
            // this index are passed over.
            foreach (var path in Directory.EnumerateFiles(directory, "shot*.*"))
                if (IndexOf(path) == index) return path;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>枚举目录里所有镜头产物。onlyMissing：已由前一个（更新的）目录提供同编号图时不覆盖它。</summary>
    private static void Collect(string? directory, SortedDictionary<int, string> byIndex, bool onlyMissing = false)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
        try
        {
            foreach (var path in Directory.EnumerateFiles(directory, "shot*.*"))
            {
                if (IndexOf(path) is not { } index) continue;
                if (onlyMissing && byIndex.ContainsKey(index)) continue;
                // Within the result directory, a later file with the same number replaces an
                // earlier one, in enumeration order.
                byIndex[index] = path;
            }
        }
        catch (Exception) { }
    }

    private static bool IsOutputDirectory(string directory)
    {
        try
        {
            // Trailing separators are trimmed first; otherwise GetFileName of task/output/ would
            // be empty and the check would fail.
            var name = Path.GetFileName(directory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.Equals(name, OutputDirectoryName,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A path error counts as not being an output directory, so the caller appends output
            // to the path.
            return false;
        }
    }

    /// <summary>按镜头号把输出路径排成遍历序。非本约定的文件名排在最后，保持相对顺序。</summary>
    public static List<string> OrderByIndex(IEnumerable<string> paths) =>
        [.. paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .GroupBy(p => IndexOf(p) is { } index
                ? $"shot:{index}"
                : $"file:{p}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(p => IndexOf(p) ?? int.MaxValue)];
}
