namespace AIVideoStudio.Core.Batch;

/// <summary>
/// One task of a single-video batch: the outfit unit, the reference video it is paired with (null
/// for a self-directed original) and the unit's position in the selection, which keys per-unit
/// choices such as the appearance image.
/// </summary>
public sealed record SingleVideoBatchItem(PhotoBatchUnit Unit, string? VideoPath, int UnitIndex = 0);
