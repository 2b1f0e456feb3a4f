/*
 * Immutable plan of reference phases with time ranges, look image indexes for the phases, and used
 * and unused look images, with a one-line text summary.
 */
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Video;

public sealed record CompilationSchedulePlan(
    IReadOnlyList<CompilationPhase> Phases,
    IReadOnlyList<int> PhaseLookImages,
    IReadOnlyList<int> UsedLookImages,
    IReadOnlyList<int> UnusedLookImages)
{
    public string Describe()
    {
        // Seconds are formatted in invariant culture with at most two decimals, so 2.5 prints as
        // "2.5" on any locale; the "not shown" suffix appears only when UnusedLookImages is
        // non-empty.
        return $"{Phases.Count} reference phase(s) [{string.Join(" / ", Phases.Select(phase => $"{phase.StartSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}-{phase.EndSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}s"))}] -> looks [{string.Join(",", PhaseLookImages.Select(index => $"@Image{index}"))}]{(UnusedLookImages.Count == 0 ? "" : $"; not shown: {string.Join(",", UnusedLookImages.Select(index => $"@Image{index}"))}")}";
    }
}
