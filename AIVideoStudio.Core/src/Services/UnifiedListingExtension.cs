/*
 * Installs the browser extension shipped under the app's base directory into a per-user folder,
 * reports the bundled and installed versions, and finds Chrome, Edge and Chromium installs plus
 * the profiles that already load the extension. Inspect is the read side: it reads both manifests,
 * compares versions, then detects browsers and scans their profiles. The result feeds
 * OpenWorkbench and OpenExtensionsPage, which pick a browser and profile from it.
 * InstallOrUpdateAsync copies the bundled files through InstallFromAsync and calls Inspect again,
 * so callers get fresh state. Manifest and browser JSON is read defensively: missing, locked or
 * malformed files give empty results rather than exceptions.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class UnifiedListingExtension
{
    /// <summary>
    /// Compared ordinally against each profile's manifest "name" in DetectProfiles, which is how a
    /// packed copy of the extension is recognised.
    /// </summary>
    public const string DisplayName = "多平台上新工作台";
    /// <summary>
    /// Relative page inside the extension; WorkbenchPath and WorkbenchUrl build the same path.
    /// </summary>
    public const string WorkbenchRelativePath = "unified/ui/index.html";
    private const string ManifestName = "manifest.json";
    /// <summary>
    /// Written into the install folder after a copy, holding the version, an ISO 8601 timestamp and
    /// installedBy; nothing here reads it back.
    /// </summary>
    private const string InstallMarkerName = ".aivideo-install.json";

    /// <summary>
    /// Source folder shipped next to the executable; its manifest version is the "bundled" version.
    /// </summary>
    public static string BundledDirectory =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Extensions", "UnifiedListing");

    /// <summary>
    /// Per-user target that browsers load unpacked; DetectProfiles marks a profile as Managed when
    /// its extension path resolves to this folder.
    /// </summary>
    public static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AIVideoStudio", "extensions", "unified-listing");

    /// <summary>
    /// Inspect treats an install as ready only when this file exists.
    /// </summary>
    public static string WorkbenchPath => Path.Combine(InstallDirectory, "unified", "ui", "index.html");

    /// <summary>
    /// Returns "" instead of null so Inspect can pass it straight into CompareVersions and the
    /// status record.
    /// </summary>
    public static string ReadBundledVersion() => ReadVersion(BundledDirectory) ?? "";

    /// <summary>
    /// Returns the manifest's "version" string, or null when the file is missing, unreadable, not
    /// JSON, or has no string "version".
    /// </summary>
    public static string? ReadVersion(string directory)
    {
        var manifest = Path.Combine(directory, ManifestName);
        try
        {
            if (!File.Exists(manifest))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(manifest));
            return doc.RootElement.TryGetProperty("version", out var version) &&
                   version.ValueKind == JsonValueKind.String
                ? version.GetString()
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes a fresh snapshot on each call from disk and the browsers' profile files; nothing is
    /// cached between calls.
    /// </summary>
    public static UnifiedListingStatus Inspect()
    {
        var bundled = ReadBundledVersion();
        var installed = ReadVersion(InstallDirectory) ?? "";
        // A manifest alone is not enough; without the workbench page there is nothing to open.
        var installedReady = !string.IsNullOrWhiteSpace(installed) && File.Exists(WorkbenchPath);
        // Example: installed "1.2.9", bundled "1.2.10" compare as versions, so -1 and an update is
        // offered.
        var hasUpdate = installedReady && CompareVersions(installed, bundled) < 0;
        // If the bundled version is "" the ordinal fallback ranks any installed version higher, so
        // this is true.
        var hasNewerInstall = installedReady && CompareVersions(installed, bundled) > 0;
        var browsers = DetectBrowsers();
        var profiles = DetectProfiles(browsers);
        return new UnifiedListingStatus(bundled, installed, InstallDirectory, installedReady,
            hasUpdate, hasNewerInstall, browsers, profiles);
    }

    /// <summary>
    /// Numeric comparison when both sides parse as System.Version; otherwise case-insensitive
    /// ordinal text comparison, so "1.2" against "1.2-beta" falls back to text order.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        if (Version.TryParse(left, out var l) && Version.TryParse(right, out var r))
            return l.CompareTo(r);
        return string.Compare(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
    }

    // 快捷路径：把客户端内置的扩展安装/更新到用户目录。
    public static async Task<UnifiedListingStatus> InstallOrUpdateAsync(
        bool force = false, CancellationToken token = default)
    {
        // The returned version is discarded; callers read it from the refreshed status. A
        // downgrade refusal from InstallFromAsync propagates as InvalidOperationException.
        _ = await InstallFromAsync(BundledDirectory, InstallDirectory, force, token);
        return Inspect();
    }

    // 把 sourceDirectory 里的扩展安装到 targetDirectory（自定义/快捷路径都走这里）。
    public static async Task<string> InstallFromAsync(
        string sourceDirectory, string targetDirectory,
        bool force = false, CancellationToken token = default)
    {
        var bundled = ReadVersion(sourceDirectory);
        // A source without a parseable version counts as no bundled extension at all.
        if (string.IsNullOrWhiteSpace(bundled) ||
            !File.Exists(Path.Combine(sourceDirectory, ManifestName)))
            throw new InvalidOperationException("客户端里没有内置的统一上架扩展，请先重新安装客户端。");

        var installed = ReadVersion(targetDirectory);
        // Refuses to overwrite a newer install unless force is set; an equal or older installed
        // version is overwritten silently.
        if (!force && !string.IsNullOrWhiteSpace(installed) &&
            CompareVersions(installed, bundled) > 0)
            throw new InvalidOperationException(
                $"本机已安装 {installed}，比客户端内置的 {bundled} 新；已保留本机版本，未覆盖。");

        Directory.CreateDirectory(targetDirectory);
        // 扩展目录被浏览器锁住时覆盖会抛 IOException；已有文件不给删（留有复原余地）。
        try
        {
            // Files are copied over existing ones, and files in the target that are not in the
            // source are left in place.
            foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                // Debug symbol files are not copied into the extension folder.
                if (file.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
                    continue;
                var relative = Path.GetRelativePath(sourceDirectory, file);
                var target = Path.Combine(targetDirectory, relative);
                // Recreates nested subfolders, since the target may start empty.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                "扩展文件被浏览器占用或目录不可写。请先关闭 Chrome/Edge 的扩展页，或关闭浏览器后重试；已有文件不会被删除。" + ex.Message, ex);
        }
        try
        {
            // Records what was installed and when; any failure to write it is swallowed below.
            var marker = JsonSerializer.Serialize(
                new { version = bundled, installedAt = DateTimeOffset.Now.ToString("O"),
                      installedBy = "AIVIDEO" },
                new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(
                Path.Combine(targetDirectory, InstallMarkerName), marker, token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 安装标记非必需。
        }
        // The source's manifest version, not the marker's outcome.
        return bundled;
    }

    /// <summary>
    /// Looks in both Program Files roots for machine-wide installs, then in LocalApplicationData
    /// for per-user installs; only executables that exist are kept.
    /// </summary>
    public static IReadOnlyList<UnifiedListingBrowser> DetectBrowsers()
    {
        var candidates = new List<UnifiedListingBrowser>();
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var root in new[] { programFiles, programFilesX86 })
        {
            // An empty root would make Path.Combine produce a relative path, so it is skipped.
            if (string.IsNullOrWhiteSpace(root)) continue;
            Add("Chrome", Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(local, "Google", "Chrome", "User Data"));
            Add("Edge", Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(local, "Microsoft", "Edge", "User Data"));
        }
        Add("Chrome", Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(local, "Google", "Chrome", "User Data"));
        Add("Edge", Path.Combine(local, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(local, "Microsoft", "Edge", "User Data"));
        Add("Chromium", Path.Combine(local, "Chromium", "Application", "chrome.exe"),
            Path.Combine(local, "Chromium", "User Data"));
        return candidates;

        void Add(string name, string? exe, string userData)
        {
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return;
            // Skips an executable path already added, case-insensitively, so a folder reached
            // twice yields one entry.
            if (candidates.Any(item => string.Equals(item.ExecutablePath, exe, StringComparison.OrdinalIgnoreCase)))
                return;
            candidates.Add(new UnifiedListingBrowser(name, exe, userData));
        }
    }

    /// <summary>
    /// Scans "Default" and "Profile N" folders under each browser's user data and collects every
    /// extension entry in their Preferences that looks like this extension.
    /// </summary>
    public static IReadOnlyList<UnifiedListingProfile> DetectProfiles(
        IReadOnlyList<UnifiedListingBrowser> browsers)
    {
        var profiles = new List<UnifiedListingProfile>();
        foreach (var browser in browsers)
        {
            if (!Directory.Exists(browser.UserDataDirectory)) continue;
            IEnumerable<string> directories;
            try
            {
                // Materialised with ToArray so enumeration errors are raised inside this try.
                directories = Directory.EnumerateDirectories(browser.UserDataDirectory)
                    .Where(dir => string.Equals(Path.GetFileName(dir), "Default", StringComparison.OrdinalIgnoreCase) ||
                                  Path.GetFileName(dir).StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Maps folder names such as "Profile 1" to the names shown in the browser; empty when
            // Local State cannot be read.
            var profileNames = ReadProfileNames(browser.UserDataDirectory);
            foreach (var directory in directories)
            {
                var preferences = Path.Combine(directory, "Preferences");
                if (!File.Exists(preferences)) continue;
                try
                {
                    // Null or an exception here skips only this profile; others are still scanned.
                    using var document = ParseJsonFile(preferences);
                    if (document == null) continue;
                    if (!document.RootElement.TryGetProperty("extensions", out var extensions) ||
                        !extensions.TryGetProperty("settings", out var settings) ||
                        settings.ValueKind != JsonValueKind.Object)
                        continue;

                    // Each property name under extensions.settings is the extension's ID, kept as
                    // item.Name.
                    foreach (var item in settings.EnumerateObject())
                    {
                        var value = item.Value;
                        if (value.ValueKind != JsonValueKind.Object)
                            continue;
                        var path = value.TryGetProperty("path", out var pathElement) && pathElement.ValueKind == JsonValueKind.String
                            ? pathElement.GetString() ?? "" : "";
                        var manifestName = value.TryGetProperty("manifest", out var manifestElement) && manifestElement.ValueKind == JsonValueKind.Object
                            && manifestElement.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
                            ? nameElement.GetString() ?? "" : "";
                        var managed = PathEquals(path, InstallDirectory);
                        // Unpacked match: the path is the managed folder, or any folder whose last
                        // segment is "unified-listing", such as a copy elsewhere.
                        var unpacked = managed ||
                                       Path.GetFileName(path.TrimEnd('\\', '/')).Equals("unified-listing", StringComparison.OrdinalIgnoreCase);
                        // Packed match: no path needed, just the exact display name in the stored
                        // manifest.
                        var packed = manifestName.Equals(DisplayName, StringComparison.Ordinal);
                        if (!unpacked && !packed) continue;
                        var version = manifestElement.ValueKind == JsonValueKind.Object
                                      && manifestElement.TryGetProperty("version", out var versionElement)
                                      && versionElement.ValueKind == JsonValueKind.String ? versionElement.GetString() ?? "" : "";
                        // Only an explicit numeric state of 0 marks the extension disabled; a
                        // missing or non-numeric state counts as enabled.
                        var enabled = !value.TryGetProperty("state", out var stateElement) || stateElement.ValueKind != JsonValueKind.Number || stateElement.GetInt32() != 0;
                        var profileName = profileNames.TryGetValue(Path.GetFileName(directory), out var mapped) && !string.IsNullOrWhiteSpace(mapped)
                                          ? mapped : Path.GetFileName(directory);
                        profiles.Add(new UnifiedListingProfile(browser.Name, browser.ExecutablePath,
                            browser.UserDataDirectory, Path.GetFileName(directory), profileName, item.Name,
                            version, enabled, path, managed));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }
        }

        // Managed entries first, then enabled ones; LINQ ordering is stable, so scan order holds
        // within each group.
        return profiles.OrderByDescending(profile => profile.Managed)
                       .ThenByDescending(profile => profile.Enabled)
                       .ToArray();
    }

    /// <summary>
    /// Derives an unpacked extension's ID from its folder: SHA-256 of the full path without
    /// trailing separators, and the first 16 bytes become 32 letters. Each nibble 0..15 maps to
    /// 'a'..'p', so byte 0x3F gives "dp".
    /// </summary>
    public static string ComputeExtensionId(string directory)
    {
        var normalized = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        var builder = new StringBuilder(32);
        for (var index = 0; index < 16; index++)
        {
            builder.Append((char)('a' + (bytes[index] >> 4)));
            builder.Append((char)('a' + (bytes[index] & 0xf)));
        }
        return builder.ToString();
    }

    public static string WorkbenchUrl(string extensionId)
        => "chrome-extension://" + extensionId + "/unified/ui/index.html";

    /// <summary>
    /// Launches the chosen browser with the workbench URL. Returns false when no browser is
    /// detected, no extension ID can be found, or the process fails to start.
    /// </summary>
    public static bool OpenWorkbench(UnifiedListingStatus status, UnifiedListingProfile? profile = null)
    {
        var browser = BrowsersFor(status, profile);
        if (browser == null) return false;
        var selectedProfile = profile ?? status.PreferredProfile;
        var extensionId = selectedProfile?.ExtensionId;
        // With no ID from a profile, falls back to the ID derived from the install folder, but
        // only when the status reports an install.
        if (string.IsNullOrWhiteSpace(extensionId) && status.Installed)
            extensionId = ComputeExtensionId(InstallDirectory);
        if (string.IsNullOrWhiteSpace(extensionId)) return false;
        // UseShellExecute is false so ArgumentList passes each argument to the executable as a
        // separate, correctly quoted argument.
        var start = new ProcessStartInfo(browser.ExecutablePath) { UseShellExecute = false };
        // Without a profile argument the browser opens in its last-used profile.
        if (selectedProfile != null && !string.IsNullOrWhiteSpace(selectedProfile.ProfileDirectory))
            start.ArgumentList.Add("--profile-directory=" + selectedProfile.ProfileDirectory);
        start.ArgumentList.Add(WorkbenchUrl(extensionId));
        return TryStart(start);
    }

    public static bool OpenExtensionsPage(
        UnifiedListingStatus status, UnifiedListingProfile? profile = null)
    {
        var browser = BrowsersFor(status, profile);
        if (browser == null) return false;
        var selectedProfile = profile ?? status.PreferredProfile;
        var start = new ProcessStartInfo(browser.ExecutablePath) { UseShellExecute = false };
        if (selectedProfile != null && !string.IsNullOrWhiteSpace(selectedProfile.ProfileDirectory))
            start.ArgumentList.Add(
                "--profile-directory=" + selectedProfile.ProfileDirectory);
        start.ArgumentList.Add(
            browser.Name.Equals("Edge", StringComparison.OrdinalIgnoreCase)
                ? "edge://extensions/" : "chrome://extensions/");
        return TryStart(start);
    }

    public static bool OpenInstallFolder()
    {
        try
        {
            // Created first so Explorer has a folder to open even before any install.
            Directory.CreateDirectory(InstallDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{InstallDirectory}\"") { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers the browser whose executable matches the profile's; otherwise uses the first
    /// detected browser, or null when none was found.
    /// </summary>
    private static UnifiedListingBrowser? BrowsersFor(
        UnifiedListingStatus status, UnifiedListingProfile? profile)
    {
        if (profile != null)
        {
            var match = status.Browsers.FirstOrDefault(item =>
                string.Equals(item.ExecutablePath, profile.ExecutablePath, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return status.Browsers.FirstOrDefault();
    }

    private static bool TryStart(ProcessStartInfo start)
    {
        try
        {
            // Disposing the handle does not close the browser; a null process counts as failure.
            using var process = Process.Start(start);
            return process != null;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads profile.info_cache from the "Local State" file into folder-name-to-display-name pairs;
    /// any read or parse failure returns whatever was collected.
    /// </summary>
    private static Dictionary<string, string> ReadProfileNames(string userData)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var localState = Path.Combine(userData, "Local State");
        try
        {
            using var document = ParseJsonFile(localState);
            if (document == null ||
                !document.RootElement.TryGetProperty("profile", out var profile) ||
                !profile.TryGetProperty("info_cache", out var cache) ||
                cache.ValueKind != JsonValueKind.Object)
                return names;
            foreach (var item in cache.EnumerateObject())
            {
                if (item.Value.ValueKind != JsonValueKind.Object) continue;
                if (item.Value.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                    names[item.Name] = name.GetString() ?? "";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return names;
    }

    /// <summary>
    /// Opens with ReadWrite and Delete sharing so a running browser holding the file does not block
    /// the read. IOExceptions on the first two attempts wait 60 ms and retry; a third is not caught
    /// here and reaches the caller, whose catch handles it.
    /// </summary>
    private static JsonDocument? ParseJsonFile(string path)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return JsonDocument.Parse(stream);
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(60);
            }
        }
        return null;
    }

    /// <summary>
    /// Compares paths after making them absolute and trimming trailing separators,
    /// case-insensitively; empty or invalid paths never match.
    /// </summary>
    private static bool PathEquals(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            var normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
