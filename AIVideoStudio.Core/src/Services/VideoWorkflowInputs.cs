/*
 * Computes the output length in whole seconds: extend mode accepts only 5, 10 or 15.
 */
namespace AIVideoStudio.Core.Services;

public static class VideoWorkflowInputs
{
    public static int OutputSeconds(string mode, double referenceSeconds, int continuationSeconds, int minimumSeconds = 4)
    {
        if (mode == "extend") return continuationSeconds is 5 or 10 or 15
            ? continuationSeconds
            : throw new ArgumentOutOfRangeException(nameof(continuationSeconds));
        if (mode is not ("remake" or "background")) throw new ArgumentException("Unknown original video mode", nameof(mode));
        if (!double.IsFinite(referenceSeconds) || referenceSeconds <= 0) return 15;
        // Rounds up, then clamps between the minimum and 15, e.g. 7.2 → 8, 2.1 → 4 and 20 → 15.
        return (int)Math.Clamp(Math.Ceiling(referenceSeconds), minimumSeconds, 15);
    }
}
