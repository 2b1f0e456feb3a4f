using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace AIVideoStudio.Mac.Platform;

/// <summary>Opens files, folders and web addresses with the system's handlers and reveals files in their folder.</summary>
public static class MacShell
{
    /// <summary>Opens without waiting; a failure is written to the log.</summary>
    public static void Open(string target) => _ = Report(OpenAsync(target, CancellationToken.None), target);

    /// <summary>Opens the folder that holds the file (or the folder itself).</summary>
    public static void Reveal(string path)
    {
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Open(folder);
    }

    /// <summary>True when the system accepted the request.</summary>
    public static Task<bool> OpenAsync(string target, CancellationToken token)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(target) || Launcher() is not { } launcher) return false;
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto")
                return await launcher.LaunchUriAsync(uri);
            if (Directory.Exists(target)) return await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(target));
            if (File.Exists(target)) return await launcher.LaunchFileInfoAsync(new FileInfo(target));
            return false;
        });

    /// <summary>The image at the path, or null when it cannot be read.</summary>
    public static Bitmap? Bitmap(string path)
    {
        try { return File.Exists(path) ? new Bitmap(path) : null; }
        catch (Exception) { return null; }
    }

    private static ILauncher? Launcher()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { } window
            ? TopLevel.GetTopLevel(window)?.Launcher
            : null;

    private static async Task Report(Task<bool> opening, string target)
    {
        try
        {
            if (!await opening) AIVideoStudio.App.Services.Logger.Write("无法打开：" + target);
        }
        catch (Exception ex)
        {
            AIVideoStudio.App.Services.Logger.Write("无法打开：" + target + " · " + ex.Message);
        }
    }
}
