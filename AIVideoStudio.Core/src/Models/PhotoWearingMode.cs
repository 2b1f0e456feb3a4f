namespace AIVideoStudio.Core.Models;

/// <summary>What a creative photo may change in how garments are worn.</summary>
public enum PhotoWearingMode
{
    Preserve,
    Follow,
    AdjustSupported,
    DirectorDecides,
}
