/*
 * Works out where the application keeps its data and exposes the fixed file and folder paths under
 * that root. The root is resolved once when the type is first used: from the location record, else
 * from the environment override, else from the local application data folder.
 * ApplyPendingDataLocation, called at startup, may then move the root, and the path properties
 * follow because they are rebuilt on each read. EnsureCreated makes the folders exist.
 */
using System.Text.Json;
namespace AIVideoStudio.Core.Services;
public static class AppPaths
{
    public const string RootOverrideVariable = "AIVIDEO_DATA_ROOT";

    /// <summary>启动时调用一次，推进待完成的数据目录迁移。</summary>
    public static void ApplyPendingDataLocation()
    {
        // ApplyPending receives the current root and returns the root to use from now on; on a
        // caught failure RootDirectory keeps its old value.
        try { RootDirectory = DataLocation.ApplyPending(RootDirectory); }
        // 迁移推进本身尽力而为（旧目录锁住、磁盘满、记录损坏）：失败就继续使用
        // 原目录，不能让一次无法完成的搬迁把整个程序拦在门外。
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            DataLocationError = "数据目录迁移未完成，继续使用原目录。" + exception.Message;
        }
    }

    /// <summary>
    /// 定位记录所依据的默认数据根目录：环境变量覆盖优先，否则为本地应用数据目录。
    /// </summary>
    private static string BootstrapRoot()
    {
        var overridden = Environment.GetEnvironmentVariable(RootOverrideVariable);
        var root = string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIVideoStudio")
            : overridden;
        // A relative override is made absolute against the process's current directory.
        return Path.GetFullPath(root);
    }

    /// <summary>
    /// A new store is built on each read. Its record file sits beside the root folder, not inside
    /// it: a root of …\AIVideoStudio gives …\AIVideoStudio.location.json.
    /// </summary>
    public static DataLocationStore DataLocation => new(
        BootstrapRoot() + ".location.json", BootstrapRoot());

    /// <summary>数据目录迁移未完成时的说明：程序继续使用原目录。</summary>
    public static string DataLocationError { get; private set; }

    /// <summary>
    /// Resolved once per process. A broken location record or a set-but-unusable
    /// override falls back to the computed location.
    /// </summary>
    private static string ResolveRoot()
    {
        try
        {
            return DataLocation.Resolve();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or JsonException)
        {
            // A broken location record must not make the application unstartable.
        }

        // Reached only when the location record could not be read.
        var overridden = Environment.GetEnvironmentVariable(RootOverrideVariable);
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            try
            {
                return Path.GetFullPath(overridden);
            }
            catch (ArgumentException)
            {
                // A malformed override falls through to the computed location below.
            }
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AIVideoStudio");
    }

    /// <summary>
    /// Only ApplyPendingDataLocation can change this after type initialisation.
    /// </summary>
    public static string RootDirectory { get; private set; } = ResolveRoot();

    /// <summary>
    /// These are recomputed on each access, so a migrated root is picked up without restarting.
    /// </summary>
    public static string SettingsFile => Path.Combine(RootDirectory, "settings.json");
    public static string JobsFile => Path.Combine(RootDirectory, "jobs.json");
    public static string ProvidersFile => Path.Combine(RootDirectory, "providers.json");
    public static string JobsDirectory => Path.Combine(RootDirectory, "jobs");
    public static string DownloadsDirectory => Path.Combine(RootDirectory, "downloads");
    public static string WebView2Directory => Path.Combine(RootDirectory, "webview2");
    public static string LogFile => Path.Combine(RootDirectory, "logs", "app.log");

    /// <summary>用户视频库目录；与应用数据目录分离。</summary>
    public static string DefaultOutputDirectory { get; } = ResolveOutputDirectory();

    private static string ResolveOutputDirectory()
    {
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrWhiteSpace(videos))
            videos = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Runs during type initialisation after RootDirectory's initializer, so the output
        // fallback uses the root as resolved before any migration.
        return string.IsNullOrWhiteSpace(videos)
            ? Path.Combine(RootDirectory, "output")
            : Path.Combine(videos, "AIVideoStudio");
    }

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(JobsDirectory);
        Directory.CreateDirectory(DownloadsDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
        // The output folder may lie outside RootDirectory, so it is created separately.
        Directory.CreateDirectory(DefaultOutputDirectory);
    }
}
