using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Spatial render fan-out, independent of how many styles are being imported.</summary>
public static class BoardConcurrencyPolicy
{
    public const int Default = 3;
    public const int UserMaximum = 8;
    public const int AdminMaximum = 20;

    public static int MaximumFor(AppSettings settings) =>
        CloudAdmin.IsSignedInAsAdmin(settings) ? AdminMaximum : UserMaximum;

    /// <summary>Applies the caller's privilege after loading or migrating persisted settings.</summary>
    public static int Limit(AppSettings settings)
    {
        // Zero or negative stored values mean unset and take the default of 3; the result is then
        // clamped to 1 through 8 for users or 1 through 20 for admins, so 12 becomes 8 for a user.
        var value = settings.BoardConcurrency <= 0 ? Default : settings.BoardConcurrency;
        return Math.Clamp(value, 1, MaximumFor(settings));
    }
}
