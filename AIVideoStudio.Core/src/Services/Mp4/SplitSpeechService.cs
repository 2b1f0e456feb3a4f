/*
 * Records a split outcome as timed segments, source duration and an optional not-viable reason.
 */
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Services.Mp4;

public sealed record SplitResult(
    IReadOnlyList<SplitSegment> Segments,
    double SourceSeconds,
    bool Split,
    double SegmentSeconds,
    string? NotViableReason = null)
{
    public bool Viable => NotViableReason is null;
    /// <summary>
    /// Adds the segment lengths, so segments of 4 and 6 seconds give 10; an empty list gives 0.
    /// </summary>
    public double CoveredSeconds => Segments.Sum(static s => s.Seconds);
}

public sealed record SplitSegment(string Path, double StartSeconds, double Seconds);
