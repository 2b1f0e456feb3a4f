using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One clip-silhouette row of a storyboard node: its role, optional volume
/// level, length, stacking, full text and the ids of its pictures.
/// </summary>
public sealed record StyleOverviewSilhouette(
    string Role,
    int? VolumeLevel,
    string Length,
    string Stacking,
    string FullText,
    IReadOnlyList<string> PhotoIds);
