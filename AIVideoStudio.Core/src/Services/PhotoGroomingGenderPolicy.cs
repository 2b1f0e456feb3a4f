/*
 * Decides whether automatic style grooming may replace the selected identity's own grooming, from
 * gender and an explicit-look flag.
 */
namespace AIVideoStudio.Core.Services;

public static class PhotoGroomingGenderPolicy
{
    /// <summary>
    /// Trims and ignores case, so " male " counts; null is not male.
    /// </summary>
    public static bool IsMale(string? gender) =>
        string.Equals((gender ?? "").Trim(), "MALE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a male with no explicit look keeps the identity's grooming.
    /// </summary>
    public static bool PreserveSelectedIdentityGrooming(
        string? gender, bool hasExplicitGroomingLook) =>
        !hasExplicitGroomingLook && IsMale(gender);

    public static bool AllowsAutomaticStyleGrooming(
        string? gender, bool hasExplicitGroomingLook) =>
        !PreserveSelectedIdentityGrooming(gender, hasExplicitGroomingLook);
}
