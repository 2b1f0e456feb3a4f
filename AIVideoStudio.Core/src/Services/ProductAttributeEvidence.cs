using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Turns a product's <b>saved structured attributes</b> into compact English author
/// evidence for the prompt-analysis call.
///
/// This is deliberately not an image analysis: the operator has already confirmed
/// these categorical facts (category, fit, length, colour, features). Their absence
/// is expected for many rows, so every failure path answers <c>null</c> and prompt
/// generation proceeds from the product images alone.
///
/// The output is author guidance, not final wording. Callers emit it as an
/// <c>author:</c> line, which <see cref="AnalysisPromptTemplate"/> prohibits copying
/// verbatim; Chinese text must therefore be translated into English, as the template
/// requires for all non-English author input.
/// </summary>
public static class ProductAttributeEvidence
{
    private const int MaxFieldLength = 1200;

    /// <summary>
    /// Loads and formats saved attributes, or returns <c>null</c> when the service has
    /// none, is unreachable, or returns an unreadable shape.
    /// </summary>
    /// <param name="client">Shared product orchestration client.</param>
    /// <param name="garmentId">Product identifier of the assigned garment.</param>
    /// <param name="selectedColor">
    /// Colour variant chosen for that assignment, recorded beside the product-level
    /// declared colours when it differs.
    /// </param>
    /// <param name="cancellationToken">Request cancellation.</param>
    public static async Task<string?> LoadAsync(
        CloudGarmentClient client,
        string? garmentId,
        string? selectedColor,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // A blank id returns null before any service call, so no request or log line is produced.
        if (string.IsNullOrWhiteSpace(garmentId)) return null;
        try
        {
            // ConfigureAwait(false), so the continuation does not need the caller's context.
            var data = await client.GetAttributesAsync(garmentId, cancellationToken).ConfigureAwait(false);
            var evidence = Format(data, selectedColor);
            if (evidence is not null)
            {
                // Logged only when Format returned text. An empty attribute object reaches the
                // else branch instead.
                log?.Invoke("商品属性：已读取品类、版型、衣长、颜色、特征，加入英文 author 证据。");
            }
            else
            {
                log?.Invoke("商品属性：没有可用的已保存属性，继续按商品图片生成。");
            }
            return evidence;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's token still stops the job. Only other
            // failures are downgraded to a logged null.
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception, such as network or JSON errors, is logged with its message and
            // treated as "no attributes", so generation continues from images.
            log?.Invoke("商品属性读取失败，继续按商品图片生成：" + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Formats a raw <c>GET /api/products/{id}/attributes</c> body.
    /// Accepts <c>{"attributes":{...}}</c> and a flattened bare object, since that is a
    /// test double of the service route rather than a second contract.
    /// </summary>
    public static string? Format(JsonElement data, string? selectedColor = null)
    {
        // Arrays, strings and null bodies produce no evidence rather than throwing.
        if (data.ValueKind != JsonValueKind.Object) return null;

        // A nested "attributes" is used only when it is an object. If it is missing or has another
        // kind, the top-level object itself is read as the flat form.
        var attributes = data.TryGetProperty("attributes", out var nested)
            && nested.ValueKind == JsonValueKind.Object
            ? nested
            : data;

        var lines = new List<string>();
        AddLine(lines, "Category", ReadString(attributes, "category"));
        AddLine(lines, "Fit", ReadString(attributes, "fit"));
        AddLine(lines, "Length", ReadString(attributes, "length"));
        AddLine(lines, "Features", ReadString(attributes, "features"));
        AddLine(lines, "Summary", ReadString(attributes, "summary"));
        var colors = ReadColors(attributes);
        if (colors.Count > 0) lines.Add("Declared colors: " + string.Join(", ", colors));
        // The selected colour is added whenever it is non-blank, even if it repeats a declared
        // colour. It alone is enough to produce output.
        if (!string.IsNullOrWhiteSpace(selectedColor))
        {
            lines.Add("Selected color: " + selectedColor.Trim());
        }
        // Null rather than a header with no facts, so callers add no author line.
        if (lines.Count == 0) return null;

        var builder = new StringBuilder();
        builder.AppendLine(
            "SAVED PRODUCT ATTRIBUTES — authoritative saved product facts.");
        builder.AppendLine(
            "Translate these facts into English target_facts; never copy Chinese attribute text into the English output. If they conflict with a generic reading of the target image or the style direction, keep the saved category, padding/thickness, construction, fit and length; do not substitute a different garment category or a generic silhouette.");
        foreach (var line in lines)
        {
            builder.Append("- ").AppendLine(line);
        }
        // TrimEnd drops the final line break, so the caller controls the separator.
        return builder.ToString().TrimEnd();
    }

    private static void AddLine(List<string> lines, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var trimmed = value.Trim();
        // "待确认" is the service catalogue's literal "to be confirmed": exactly the
        // unknown the author-evidence contract forbids inventing.
        if (trimmed == "待确认" || trimmed == "未填写" || trimmed == "unknown") return;
        // Cut at 1200 UTF-16 chars. Longer values are silently truncated rather than rejected.
        if (trimmed.Length > MaxFieldLength) trimmed = trimmed[..MaxFieldLength];
        lines.Add($"{label}: {trimmed}");
    }

    /// <summary>
    /// Only JSON strings are read. Numbers, arrays or nested objects under a field name count as
    /// absent.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    private static List<string> ReadColors(JsonElement attributes)
    {
        var colors = new List<string>();
        if (!attributes.TryGetProperty("colors", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return colors;
        }
        foreach (var item in array.EnumerateArray())
        {
            // Colour entries may be plain strings or objects with a string "name". Any other entry
            // is skipped.
            var name = item.ValueKind == JsonValueKind.String
                ? item.GetString()
                : item.ValueKind == JsonValueKind.Object && item.TryGetProperty("name", out var named)
                  && named.ValueKind == JsonValueKind.String
                    ? named.GetString()
                    : null;
            if (string.IsNullOrWhiteSpace(name)) continue;
            name = name.Trim();
            // The colour filter drops the two Chinese placeholders but not "unknown", unlike
            // AddLine.
            if (name == "待确认" || name == "未填写") continue;
            // Duplicates are removed case-insensitively. The first spelling seen is kept and list
            // order is preserved.
            if (!colors.Contains(name, StringComparer.OrdinalIgnoreCase)) colors.Add(name);
        }
        return colors;
    }
}
