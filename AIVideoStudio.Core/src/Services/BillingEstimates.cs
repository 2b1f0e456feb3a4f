namespace AIVideoStudio.Core.Services;
/// <summary>
/// Converts a provider's published video effort into the coarse seconds that the emulator needs
/// before any live job implementation exists.
/// </summary>
public static class BillingEstimates
{
    public const int FallbackSeconds = 5;
    /// <summary>
    /// Video Effort 1-10 is a provider-documented guide to Kling O3 generation time. Seedance and
    /// Wan do not publish the same linear schedule, so their intake-profile enum cannot fabricate one.
    /// </summary>
    public static int GenerationSecondsFor(double referenceSeconds) =>
        referenceSeconds > 0 ? Math.Clamp((int)Math.Ceiling(referenceSeconds), 1, 15) : FallbackSeconds;
}
