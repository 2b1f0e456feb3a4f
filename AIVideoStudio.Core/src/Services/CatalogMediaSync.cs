/*
 * Uploads a generation job's output files back to the catalog as assets tied to the source product
 * or look, and derives an account scope hash. SaveAsync starts from the map of already saved keys
 * to record ids and checks that the source records still exist. It then hashes each file into a
 * content key, so reruns skip finished uploads. Failures other than cancellation come back in
 * Result.Error together with whatever was saved, so the caller can retry with that map.
 */
using AIVideoStudio.Core.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class CatalogMediaSync
{
    /// <summary>Cloud/org root + active account identity.</summary>
    public static string AccountScope(string root, string token)
    {
        var claim = CloudTokenClaims.Read(token);
        // Hashes the trimmed root, claim kind and subject so each account on each root gets its
        // own hex scope; a token without a subject yields an empty scope.
        return claim is { Subject.Length: > 0 }
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.TrimEnd('/') + "|" + claim.Kind + ":" + claim.Subject)))
            : "";
    }

    public sealed record Result(Dictionary<string, string> Saved, string Error);
    /// <summary>Saves every generated file as an asset linked to its source; duplicate keys are skipped.</summary>
    public static async Task<Result> SaveAsync(CloudGarmentClient client, CatalogGenerationSource source, string jobId,
        bool image, IReadOnlyList<string> paths, IReadOnlyDictionary<string, string> saved,
        CancellationToken ct = default)
    {
        var completed = new Dictionary<string, string>(saved);
        try
        {
            var records = await client.ListAsync($"garments/{Uri.EscapeDataString(source.GarmentId)}/records?kind=ASSET", ct);
            var parentRecord = records.FirstOrDefault(r => Text(r, "record_id") == source.AssetId);
            var ids = source.AssetIds is { Length: > 0 } ? source.AssetIds.Distinct().ToArray() : [source.AssetId];
            // Fails if the parent record is absent or if any source id lacks a record that is not
            // flagged deleted.
            if (parentRecord.ValueKind != JsonValueKind.Object || ids.Any(id => !records.Any(r => Text(r, "record_id") == id && CatalogProductSelection.Text(r, "deleted") is not ("1" or "2" or "true" or "True"))))
                throw new InvalidOperationException("原搭配不存在，无法自动归档。");
            // Product studio is primary. Re-rooting a selected product under a look would move the
            // source out of商品库. Old rows with no products remain look-children for compatibility.
            var uploadSources = ids;
            var directProduct = source.AssetIds is { Length: > 0 };
            var parent = Text(parentRecord, "parent_id");
            // Without product ids, outputs are attached under the parent record's parent_id, so it
            // must be present.
            if (!directProduct && parent.Length == 0) throw new InvalidOperationException("原搭配不存在，无法自动归档。");
            foreach (var path in paths.Where(File.Exists).Distinct())
            {
                await using var input = File.OpenRead(path);
                var sha = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
                // The key combines job, file name and content hash, so the same file saved again
                // in the same job hits an existing key and is skipped.
                var key = $"generated:{jobId}:{Path.GetFileName(path)}:{sha}";
                if (completed.ContainsKey(key)) continue;
                var row = directProduct
                    ? await client.UploadProductOutputAsync(source.GarmentId, path, key,
                        image ? "MODEL_PHOTO" : "VIDEO", ids, source.ColorName, ct)
                    : await client.UploadLinkedAssetAsync(source.GarmentId, path, key,
                        image ? "MODEL_PHOTO" : "VIDEO", parent, uploadSources, ct);
                completed[key] = Text(row, "record_id");
            }
            return new(completed, "");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new(completed, ex.Message); }
    }
    internal static string Text(JsonElement row, string key) => row.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
