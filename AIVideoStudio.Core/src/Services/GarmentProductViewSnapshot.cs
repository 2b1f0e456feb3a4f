using System.Linq;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Immutable garment-detail payload loaded as one product version.
/// Clone peer documents before exposing them after the source response is disposed.
/// </summary>
public sealed record GarmentProductViewSnapshot(JsonElement Product, List<JsonElement> Records, JsonElement Attributes, List<JsonElement> MaterialPackages, JsonElement? Activity)
{
    /// <summary>
    /// Fetches every remote document for one garment.
    /// </summary>
    /// <exception cref="OperationCanceledException">The current load was replaced or disposed.</exception>
    public static async Task<GarmentProductViewSnapshot> LoadAsync(CloudGarmentClient client, string garment, CancellationToken token)
    {
        // All five requests start before any await so they run concurrently; a fault in any of
        // them except activity fails the whole load.
        var product = client.GetAsync(garment, token);
        var records = client.ListAsync($"garments/{Uri.EscapeDataString(garment)}/records?include_deleted=true", token);
        var attributes = client.GetAttributesAsync(garment, token);
        var packages = client.MaterialPackagesAsync(garment, token);
        var activity = ActivityAsync(client, garment, token);
        // Waiting on all tasks first means no started request is left unobserved when one of them
        // throws.
        await Task.WhenAll(product, records, attributes, packages, activity).ConfigureAwait(false);
        // A load that finished after being replaced or disposed throws here instead of returning
        // stale data.
        token.ThrowIfCancellationRequested();
        // Package items are cloned individually, so the list does not depend on the lifetime of
        // the packages document.
        var materialDocument = await packages;
        return new(await product, await records, await attributes,
            materialDocument.GetProperty("items").EnumerateArray().Select(x => x.Clone()).ToList(), await activity);
    }

    /// <summary>
    /// Activity is non-authoritative, so a transient endpoint or entitlement
    /// failure must not discard otherwise readable primary data. Explicit
    /// cancellation remains cancellation.
    /// </summary>
    private static async Task<JsonElement?> ActivityAsync(CloudGarmentClient client, string garment, CancellationToken token)
    {
        // Any failure becomes null, so the snapshot has no activity; only a cancelled token lets
        // the exception through.
        try { return await client.GetGroupStyleActivityAsync(garment, token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }
};
