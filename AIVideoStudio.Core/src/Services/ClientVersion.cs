using System.Reflection;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The desktop client's product version, sent as the API's <c>X-Client-Version</c> header.
/// Empty when the entry assembly is not the desktop app or carries no usable version.
/// </summary>
public static class ClientVersion
{
    public const string HeaderName = "X-Client-Version";

    /// <summary>
    /// Resolved once on first use and cached for the process lifetime.
    /// </summary>
    public static string Current { get; } = Resolve();

    static string Resolve()
    {
        // Only the app itself reports a version.
        Assembly? entry = Assembly.GetEntryAssembly();
        // Only these two entry assembly names report a version. Test hosts and other tools send an
        // empty header value.
        if (entry is null || entry.GetName().Name is not ("AVIDEO" or "AIVideoStudio.App")) return "";

        // InformationalVersion carries the human semver ("1.0.7"); Version would be 1.0.0.0.
        string? informational = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        string raw = informational ?? entry.GetName().Version?.ToString() ?? "";
        // Drop any "+<commit>" build-metadata suffix.
        string version = raw.Split('+')[0].Trim();
        return version is "" or "0.0.0.0" ? "" : version;
    }
}
