/*
 * Runs before startup: sets a default data root when none is set, then holds an exclusive session
 * lock file next to that root while a pending data-location change is applied. After that it takes
 * an instance lock inside the root. It returns null when both locks are held, passing them out for
 * the caller to own. It returns 0 when another process holds either lock and 2 when the data
 * location reports an error. Whatever lock is not handed out is disposed in finally.
 */
using System.IO;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

internal static class MacStartupPreparation
{
    internal static int? Prepare(out FileStream? bootstrapSessionLease, out FileStream? instanceLock)
    {
        bootstrapSessionLease = null;
        instanceLock = null;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AIVIDEO_DATA_ROOT")))
        {
            Environment.SetEnvironmentVariable("AIVIDEO_DATA_ROOT", Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "AIVideoStudio"));
        }
        // The lock path is the root path plus a suffix, so the file sits beside the root directory
        // rather than inside the folder that may be relocated.
        var sessionLockPath = Path.GetFullPath(Environment.GetEnvironmentVariable("AIVIDEO_DATA_ROOT")!) + ".location.json.session.lock";
        Directory.CreateDirectory(Path.GetDirectoryName(sessionLockPath)!);
        var sessionLease = TryAcquireExclusive(sessionLockPath);
        if (sessionLease is null) return 0;
        FileStream? instance = null;
        try
        {
            AppPaths.ApplyPendingDataLocation();
            if (!string.IsNullOrWhiteSpace(AppPaths.DataLocationError)) return 2;
            Directory.CreateDirectory(AppPaths.RootDirectory);
            instance = TryAcquireExclusive(Path.Combine(AppPaths.RootDirectory, "instance.lock"));
            if (instance is null) return 0;
            // Nulling the locals moves ownership to the out parameters, so finally does not close
            // the locks being returned.
            bootstrapSessionLease = sessionLease;
            instanceLock = instance;
            sessionLease = null;
            instance = null;
            return null;
        }
        finally
        {
            instance?.Dispose();
            sessionLease?.Dispose();
        }
    }

    /// <summary>
    /// FileShare.None makes a second open fail with an IOException, which maps to null; other
    /// exceptions still propagate.
    /// </summary>
    private static FileStream? TryAcquireExclusive(string lockFile)
    {
        try
        {
            return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
