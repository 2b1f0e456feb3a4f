/*
 * A record describing one generated outfit image, serialized under snake_case JSON names: garment
 * id and name, asset id, creation time, SHA-256 digest and MIME type.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public sealed record StyleGeneratedOutfit(
    [property: JsonPropertyName("garment_id")] string GarmentId,
    [property: JsonPropertyName("garment_name")] string GarmentName,
    [property: JsonPropertyName("asset_id")] string AssetId,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime);
