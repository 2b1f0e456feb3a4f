/*
 * Carries one SKU's color, size, code, and optional price and stock.
 */
namespace AIVideoStudio.Core.Services;

public sealed record UnifiedListingSku(
    string Color, string Size, string Code, decimal? Price, int? Stock);
