namespace AIVideoStudio.Core.Services;

/// <summary>
/// Fields is keyed by field name; Attributes, SaleSizes and MainImageOrders are optional and stay
/// null when not supplied.
/// </summary>
public sealed record DetailProductionFacts(
    IReadOnlyDictionary<string, DetailProductionValue> Fields,
    IReadOnlyList<DetailProductionSizeRow> SizeTable,
    IReadOnlyList<DetailProductionColor> Colors,
    IReadOnlyList<DetailProductionImageRole> ImageRoles,
    IReadOnlyList<string> Missing,
    IReadOnlyList<DetailProductionConflict> Conflicts,
    IReadOnlyList<string> CoveredDocuments,
    IReadOnlyList<string> CoveredImages,
    IReadOnlyList<DetailProductionAttribute>? Attributes = null,
    IReadOnlyList<DetailProductionValue>? SaleSizes = null,
    IReadOnlyList<DetailProductionMainImageOrder>? MainImageOrders = null)
{
    /// <summary>
    /// An absent field reads as an empty string rather than throwing, so callers cannot tell
    /// missing from blank.
    /// </summary>
    public string Field(string name) => Fields.TryGetValue(name, out var value) ? value.Value : string.Empty;
}
