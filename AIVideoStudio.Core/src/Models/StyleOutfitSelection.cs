namespace AIVideoStudio.Core.Models;

/// <summary>
/// A model-mediated, product-canonical, or no-garment outfit gate result.
/// </summary>
public sealed record StyleOutfitSelection(
    StyleOutfitSelectionStage Stage,
    string? ProductId,
    bool NeedsRecolor,
    string Reason,
    string? ProductImageSha256 = null);
