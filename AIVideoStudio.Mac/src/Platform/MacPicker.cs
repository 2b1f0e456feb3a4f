using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace AIVideoStudio.Mac.Platform;

/// <summary>File and folder pickers over the window's storage provider; a cancelled pick is null or empty.</summary>
public sealed class MacPicker : AIVideoStudio.App.IAssetPicker
{
    // The extensions the program's drop regions accept (FileInputBehavior).
    private static readonly FilePickerFileType Images = Type("图片", "jpg", "jpeg", "png", "webp", "bmp", "gif");
    private static readonly FilePickerFileType Videos = Type("视频", "mp4", "mov", "m4v", "webm", "mkv");
    private static readonly FilePickerFileType Audio = Type("音频", "wav", "mp3", "m4a", "aac", "flac", "ogg");
    private static readonly FilePickerFileType Zip = Type("ZIP 压缩包", "zip");
    private readonly Visual owner;

    public MacPicker(Visual owner) => this.owner = owner;

    private IStorageProvider Storage => (TopLevel.GetTopLevel(owner) ?? throw new InvalidOperationException("选择窗口尚未打开。")).StorageProvider;

    public async Task<string?> PickImageAsync() => (await PickAsync("选择图片", [Images], false)).FirstOrDefault();

    public Task<IReadOnlyList<string>> PickImagesAsync() => PickAsync("选择图片", [Images], true);

    /// <summary>Up to <paramref name="limit"/> images; extra selections are dropped in picked order.</summary>
    public async Task<IReadOnlyList<string>> PickImagesAsync(int limit) => (await PickAsync("选择图片", [Images], limit > 1)).Take(Math.Max(0, limit)).ToArray();

    /// <summary>Images, where the host can also offer folders; a host that cannot pick folders says so.</summary>
    public Task<IReadOnlyList<string>> PickImagesAsync(bool includeFolders)
    {
        if (includeFolders && !Storage.CanPickFolder) throw new PickFolderUnsupportedException();
        return PickAsync("选择图片", [Images], true);
    }

    public async Task<string?> PickVideoAsync() => (await PickAsync("选择视频", [Videos], false)).FirstOrDefault();

    public async Task<string?> PickFileAsync(string title, IReadOnlyList<string> extensions)
        => (await PickAsync(title, [Type(title, [.. extensions])], false)).FirstOrDefault();

    /// <summary>One file of the given kinds; a kind of only Folder picks a folder.</summary>
    internal async Task<string?> PickFileAsync(FileInputKind kind)
    {
        if (kind == FileInputKind.Folder) return await PickFolderAsync();
        var types = new List<FilePickerFileType>();
        if (kind.HasFlag(FileInputKind.Image)) types.Add(Images);
        if (kind.HasFlag(FileInputKind.Video)) types.Add(Videos);
        if (kind.HasFlag(FileInputKind.Audio)) types.Add(Audio);
        if (kind.HasFlag(FileInputKind.Zip)) types.Add(Zip);
        return (await PickAsync(kind.HasFlag(FileInputKind.Video) ? "选择视频" : "选择文件", types, false)).FirstOrDefault();
    }

    public async Task<string?> PickFolderAsync()
    {
        var storage = Storage;
        if (!storage.CanPickFolder) throw new PickFolderUnsupportedException();
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "选择文件夹", AllowMultiple = false });
        return folders.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => !string.IsNullOrEmpty(p));
    }

    private static FilePickerFileType Type(string name, params string[] extensions)
        => new(name) { Patterns = extensions.SelectMany(e => new[] { "*." + e.ToLowerInvariant(), "*." + e.ToUpperInvariant() }).Distinct().ToArray() };

    private async Task<IReadOnlyList<string>> PickAsync(string title, IReadOnlyList<FilePickerFileType> types, bool multiple)
    {
        var files = await Storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = multiple, FileTypeFilter = types });
        // Only local files are handed on; items without a local path are skipped.
        return files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToArray();
    }
}

/// <summary>The host's picker cannot choose folders.</summary>
public sealed class PickFolderUnsupportedException : NotSupportedException
{
    public PickFolderUnsupportedException() : base("当前系统不支持选择文件夹。") { }
}
