/*
 * Immutable record with value equality, holding an index, a start and end time, and an outfit
 * string.
 */
using System.Collections.Concurrent;

namespace AIVideoStudio.Core.Video;

public sealed record CompilationPhase(
    int Index,
    double StartSeconds,
    double EndSeconds,
    string ReferenceOutfit
);
