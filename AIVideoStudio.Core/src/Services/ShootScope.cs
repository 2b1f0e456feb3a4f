/*
 * Reduces a free-form shoot scope to one of four known upper-case values or AUTO, and reports
 * whether that scope uses a background plate.
 */
namespace AIVideoStudio.Core.Services;

public static class ShootScope
{
    public static readonly string[] Known =
    [
        "UPPER",
        "LOWER",
        "FULL_BODY",
        "SET"
    ];

    public static string Normalize(string? scope)
    {
        var value = scope;
        return value is { Length: > 0 } && Known.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? value.ToUpperInvariant()
            : "AUTO";
    }

    /// <summary>
    /// True for every known scope; only AUTO returns false.
    /// </summary>
    public static bool UsesBackgroundPlate(string scope) =>
        Normalize(scope) is "UPPER"
            or "LOWER"
            or "FULL_BODY"
            or "SET";
}
