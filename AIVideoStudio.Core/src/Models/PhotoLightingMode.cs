namespace AIVideoStudio.Core.Models;

/// <summary>What a creative photo may do with the light.</summary>
public enum PhotoLightingMode
{
    Preserve,
    Keep,
    Scene,
    Relight,
}
