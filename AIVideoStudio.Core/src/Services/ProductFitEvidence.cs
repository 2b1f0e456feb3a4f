using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A product's saved fit facts (category, fit, length) as author evidence and as a prompt lock, so
/// a board keeps the product's real fit and length instead of the style reference's silhouette.
/// Like <see cref="ProductAttributeEvidence"/>, every failure answers null and generation
/// proceeds from the product images alone.
/// </summary>
public sealed class ProductFitEvidence
{
    private ProductFitEvidence(string? category, string? fit, string? length)
    {
        Category = category; Fit = fit; Length = length;
    }

    public string? Category { get; }
    public string? Fit { get; }
    public string? Length { get; }

    /// <summary>Author evidence line block; saved text may be Chinese and is translated by the author.</summary>
    public string AuthorEvidence =>
        "SAVED PRODUCT FIT — authoritative saved fit facts; keep them, never take fit or length from the style reference."
        + (Category is null ? "" : "\n- Category: " + Category)
        + (Fit is null ? "" : "\n- Fit: " + Fit)
        + (Length is null ? "" : "\n- Length: " + Length);

    /// <summary>The target's fit lock for the prompt; English only, so saved Chinese values are left out.</summary>
    public string PromptLock => Lock("target product");

    /// <summary>The same lock for a user-paired product in the given wearing role.</summary>
    public string PairedPromptLock(string role) => Lock("paired " + role.ToLowerInvariant() + " product");

    private string Lock(string subject)
    {
        var facts = new[] { ("fit", Fit), ("length", Length) }
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Item2) && !PhotoEnglish.ContainsChinese(pair.Item2))
            .Select(pair => pair.Item1 + " " + pair.Item2!.Trim()).ToArray();
        return "TARGET FIT LOCK — the " + subject + " keeps its own saved "
            + (facts.Length == 0 ? "fit and length" : string.Join(" and ", facts))
            + " exactly as its product images show; never shorten, lengthen, slim, widen or restyle it to match the style reference's silhouette.";
    }

    /// <summary>Reads GET garments/{id}/attributes; null when no fit or length is saved or the read fails.</summary>
    public static async Task<ProductFitEvidence?> LoadAsync(CloudGarmentClient client, string? garmentId,
        Action<string>? log, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(garmentId)) return null;
        try
        {
            var data = await client.GetAttributesAsync(garmentId, cancellationToken).ConfigureAwait(false);
            if (data.ValueKind != JsonValueKind.Object) return null;
            var attributes = data.TryGetProperty("attributes", out var nested) && nested.ValueKind == JsonValueKind.Object
                ? nested : data;
            var fit = Read(attributes, "fit");
            var length = Read(attributes, "length");
            if (fit is null && length is null)
            {
                log?.Invoke("商品版型：没有已保存的版型/衣长，按商品图片生成。");
                return null;
            }
            log?.Invoke("商品版型：已读取版型和衣长，锁定到搭配图。");
            return new ProductFitEvidence(Read(attributes, "category"), fit, length);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            log?.Invoke("商品版型读取失败，按商品图片生成：" + exception.Message);
            return null;
        }
    }

    /// <summary>The same "to be confirmed" placeholders ProductAttributeEvidence skips count as absent.</summary>
    private static string? Read(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString()?.Trim() is { Length: > 0 } text && text is not ("待确认" or "未填写" or "unknown")
            ? text : null;
}
