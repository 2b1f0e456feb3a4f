/*
 * Records that hold extension install status, comparing bundled and installed versions, with
 * per-browser-profile install details and a choice of preferred profile.
 */
namespace AIVideoStudio.Core.Services;

public sealed record UnifiedListingProfile(
    string BrowserName,
    string ExecutablePath,
    string UserDataDirectory,
    string ProfileDirectory,
    string ProfileName,
    string ExtensionId,
    string Version,
    bool Enabled,
    string InstallPath,
    bool Managed);

public sealed record UnifiedListingStatus(
    string BundledVersion,
    string InstalledVersion,
    string InstallDirectory,
    bool Installed,
    bool UpdateAvailable,
    bool InstalledIsNewer,
    IReadOnlyList<UnifiedListingBrowser> Browsers,
    IReadOnlyList<UnifiedListingProfile> Profiles)
{
    /// <summary>
    /// Takes the first enabled profile in list order, else the first profile at all, so this is
    /// null only when Profiles is empty.
    /// </summary>
    public UnifiedListingProfile? PreferredProfile =>
        Profiles.FirstOrDefault(profile => profile.Enabled) ?? Profiles.FirstOrDefault();

    public bool HasBrowser => Browsers.Count > 0;
}
