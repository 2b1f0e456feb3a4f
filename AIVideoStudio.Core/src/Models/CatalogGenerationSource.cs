/*
 * Positional record naming a garment, asset, colour and account scope.
 */
namespace AIVideoStudio.Core.Models;

public sealed record CatalogGenerationSource(
    string GarmentId,
    string AssetId,
    string ColorName,
    string AccountScope)
{
    /// <summary>
    /// Required: every construction must set it in an initializer.
    /// </summary>
    public required string[] AssetIds { get; init; }
}
