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

    /// <summary>
    /// The input these facts were analysed from (DetailProductionAnalysisService.FingerprintFor);
    /// edits made with <c>with</c> keep it, so only a changed input asks for a new analysis.
    /// </summary>
    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>
    /// The user confirmed the facts for production: every image role and at least one field carry
    /// the user's confirmation. Marking edits for review withdraws it.
    /// </summary>
    public bool ProcessingConsent => Fields.Values.Any(value => value.UserConfirmed) && ImageRoles.All(role => role.UserConfirmed);

    public DetailProductionFacts WithImageRoles(IReadOnlyList<DetailProductionImageRole> roles) => this with { ImageRoles = roles };
}
