/*
 * Prices an accessory extraction as one group for any 1 to 20 photos at 50 fen per group, and maps
 * the capabilities payload's snake_case JSON names onto a record.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 配件提取报价：合法照片数一律算一组，价格自 <see cref="PriceCent"/> 读出。
/// </summary>
public static class AccessoryExtractionQuote
{
    /// <summary>合法照片数（1–20）即算一组，超出范围抛错。</summary>
    public static int Groups(int count)
    {
        if (count is < 1 or > 20) throw new InvalidOperationException("每次请选择1至20张照片。");
        // So 1 photo and 20 photos both cost 50; 0 or 21 throw before any price is computed.
        return 1;
    }

    /// <summary>分。每组 50 分。</summary>
    public static int PriceCent(int count) => Groups(count) * 50;
}

/// <summary>配件提取能力端点的载荷。</summary>
public sealed record AccessoryExtractionCapabilities(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("photos_per_group")] int PhotosPerGroup,
    [property: JsonPropertyName("max_photos")] int MaxPhotos,
    [property: JsonPropertyName("price_cent")] int PriceCent,
    [property: JsonPropertyName("model")] string Model);
