/*
 * Reads a look's locked product pair from its JSON payload. It splits the pair into the requested
 * garment's reference asset ids and one companion garment with its role and reference ids. It also
 * takes a gender from the payload, defaulting to FEMALE.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record CatalogBoardReferences(string[] Sources, CloudGarmentClient.CatalogCompanion[] Companions, string Gender)
{
    public static CatalogBoardReferences? FromLook(string garment, JsonElement look)
    {
        if (look.ValueKind != JsonValueKind.Object || !look.TryGetProperty("payload", out var payload)
            || !payload.TryGetProperty("locked_products", out var locked)) return null;
        var products = locked.EnumerateArray().ToArray();
        // Exactly two products are required, and each Single below throws unless exactly one
        // product matches, so a pair where both or neither carry the garment id also fails.
        if (products.Length != 2) throw new InvalidOperationException("这张搭配的商品组合资料不完整。");
        var source = products.Single(x => x.GetProperty("garment_id").GetString() == garment);
        var companion = products.Single(x => x.GetProperty("garment_id").GetString() != garment);
        static string[] SourcesOf(JsonElement product) => product.GetProperty("references").EnumerateArray()
            .Select(r => r.GetProperty("asset_id").GetString()!).ToArray();
        return new CatalogBoardReferences(
            SourcesOf(source),
            [new CloudGarmentClient.CatalogCompanion(companion.GetProperty("garment_id").GetString()!,
                companion.GetProperty("role").GetString()!, SourcesOf(companion))],
            payload.TryGetProperty("gender", out var gender) ? gender.GetString() ?? "FEMALE" : "FEMALE");
    }
}
