using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Batch;

/// <summary>
/// One product of a photo batch: its name and photos, the catalog entry it came from, and the
/// look-board and buyer-show choices that travel with it.
/// </summary>
public sealed record PhotoBatchUnit(
    string Name,
    IReadOnlyList<string> Paths,
    CatalogGenerationSource? CatalogSource = null,
    bool LookBoard = false,
    bool BuyerShow = false,
    string? BuyerShowBatchId = null,
    bool BuyerShowAutoStyle = false,
    bool BuyerShowDesignAction = false);
