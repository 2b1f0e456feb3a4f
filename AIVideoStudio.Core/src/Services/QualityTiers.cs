namespace AIVideoStudio.Core.Services;

/// <summary>The two video tiers (720P, 1080P) and two image tiers (2K, 4K); anything unrecognised is the lower one.</summary>
public static class QualityTiers
{
    public static bool IsVideo1080P(string? value) =>
        value?.Trim().ToUpperInvariant() is "1080P" or "1080";

    public static bool IsImage4K(string? value) =>
        string.Equals(value?.Trim(), "4K", StringComparison.OrdinalIgnoreCase);

    public static string NormalizeVideo(string? value) => IsVideo1080P(value) ? "1080P" : "720P";

    public static string NormalizeImage(string? value) => IsImage4K(value) ? "4K" : "2K";
}
