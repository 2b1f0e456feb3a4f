using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AIVideoStudio.Mac.Updates;

/// <summary>Validates the update service address before it crosses the native boundary.</summary>
internal static class MacUpdatePolicy
{
    public static Uri? Feed(string cloudBaseUrl, Architecture architecture)
    {
        cloudBaseUrl = cloudBaseUrl.Trim();
        var architectureSegment = architecture switch { Architecture.Arm64 => "macos-arm64", Architecture.X64 => "macos-x64", _ => null };
        // Only HTTPS with a host and no user info, query or fragment is accepted; an unknown
        // architecture also yields null.
        if (architectureSegment == null || !cloudBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            !Uri.TryCreate(cloudBaseUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(baseUri.Host) || baseUri.UserInfo.Length != 0 || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0)
            return null;
        // The accepted address deliberately has no embedded credentials; any '@' is rejected.
        var authorityEnd = cloudBaseUrl.IndexOfAny(['/', '?', '#', '\\'], 8);
        var authority = cloudBaseUrl[8..(authorityEnd < 0 ? cloudBaseUrl.Length : authorityEnd)];
        // Checks the raw text as well, since the parsed UserInfo alone is not relied on to catch
        // every '@'.
        if (authority.Contains('@')) return null;
        return new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/update/appcast/" + architectureSegment + ".xml");
    }

    public static bool IsInstalledApplication(string bundlePath, string home)
    {
        // Relative components are rejected rather than resolved before this path crosses the native boundary.
        if (!Path.IsPathFullyQualified(bundlePath) || !bundlePath.EndsWith(".app", StringComparison.Ordinal) || bundlePath.Split('/').Any(x => x is "." or ".."))
            return false;
        var parent = Path.GetDirectoryName(bundlePath);
        // The bundle must sit directly in /Applications or ~/Applications, not in a subfolder.
        return parent == "/Applications" || parent == Path.Combine(home, "Applications");
    }
}
