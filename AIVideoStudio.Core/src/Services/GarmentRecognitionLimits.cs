/*
 * Allows image counts from 1 through 26 inclusive.
 */
namespace AIVideoStudio.Core.Services;

public static class GarmentRecognitionLimits
{
    public const int MaxImages = 26;
    public static bool Allows(int count) => count is >= 1 and <= MaxImages;
}
