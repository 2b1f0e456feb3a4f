using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The data-folder location record beside the default root: the root in use and a move scheduled
/// for the next start. The move copies the current root into the new folder and leaves the old one
/// as a backup.
/// </summary>
public sealed class DataLocationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _recordPath;
    private readonly string _defaultRoot;

    public DataLocationStore(string recordPath, string defaultRoot)
    {
        _recordPath = recordPath;
        _defaultRoot = defaultRoot;
    }

    /// <summary>The folder a move is scheduled to, or null.</summary>
    public string? PendingRoot => Read()?.PendingRoot;

    /// <summary>The recorded root, or the default root when there is no record.</summary>
    public string Resolve()
    {
        var record = Read();
        return string.IsNullOrWhiteSpace(record?.Root) ? _defaultRoot : Path.GetFullPath(record.Root);
    }

    /// <summary>Schedules a move of currentRoot to newRoot, which must be an empty folder outside it.</summary>
    public void Schedule(string currentRoot, string newRoot)
    {
        var current = Path.GetFullPath(currentRoot).TrimEnd(Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(newRoot).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(current, target, StringComparison.Ordinal))
            throw new InvalidOperationException("新位置与当前数据目录相同。");
        if (target.StartsWith(current + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("新位置不能位于当前数据目录内。");
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            throw new InvalidOperationException("请选择空文件夹。");
        var record = Read() ?? new LocationRecord();
        record.Root ??= current;
        record.PendingRoot = target;
        Write(record);
    }

    /// <summary>Drops a scheduled move; the current root stays in use.</summary>
    public void Cancel()
    {
        var record = Read();
        if (record?.PendingRoot is null) return;
        record.PendingRoot = null;
        Write(record);
    }

    /// <summary>
    /// Carries out a scheduled move: copies currentRoot into the pending folder, then records the
    /// new root. Returns the root to use from now on.
    /// </summary>
    public string ApplyPending(string currentRoot)
    {
        var record = Read();
        if (string.IsNullOrWhiteSpace(record?.PendingRoot)) return currentRoot;
        var target = Path.GetFullPath(record.PendingRoot);
        Directory.CreateDirectory(target);
        if (Directory.Exists(currentRoot)) CopyDirectory(currentRoot, target);
        record.Root = target;
        record.PendingRoot = null;
        Write(record);
        return target;
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    private LocationRecord? Read()
    {
        if (!File.Exists(_recordPath)) return null;
        return JsonSerializer.Deserialize<LocationRecord>(File.ReadAllText(_recordPath), JsonOptions);
    }

    private void Write(LocationRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
        var temporary = _recordPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(record, JsonOptions));
        File.Move(temporary, _recordPath, overwrite: true);
    }

    private sealed class LocationRecord
    {
        [JsonPropertyName("root")] public string? Root { get; set; }
        [JsonPropertyName("pendingRoot")] public string? PendingRoot { get; set; }
    }
}
