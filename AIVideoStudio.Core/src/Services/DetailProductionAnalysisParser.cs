/*
 * Turns a model's JSON reply about one product batch into a DetailProductionFacts object and
 * rejects anything outside a fixed schema. Parse first strips an optional ```json fence and runs
 * RepairMisplacedFields, which moves allowed field names that were nested one level too deep. Only
 * then does it read the document with JsonDocument. Each section is checked with RequireObject,
 * ReadArray and ReadString, and each value goes through ParseValue, which keeps only evidence that
 * points at a source sent in this batch. A value left without usable evidence becomes a readable
 * entry in the missing list rather than an error, while structural violations throw
 * ArgumentException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 按照封闭OpenAI-compatible JSON协议解析图片+文档的细节商品事实。
/// 原始模型JSON只在此解析器内部短暂使用；返回的领域对象必须由真实来源复核。
/// </summary>
public static class DetailProductionAnalysisParser
{
    /// <summary>
    /// Keys accepted under "fields". RepairMisplacedFields also uses this set to decide which
    /// nested keys to move up. The comparison is ordinal, so "Brand" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedFields = new(StringComparer.Ordinal)
    {
        "product_name", "description", "product_code", "brand", "category_candidate", "composition",
        "filling_composition", "selling_points", "detail_features", "size_unit", "garment_type",
        "price", "inventory", "merchant_code"
    };

    /// <summary>
    /// Parse indexes this map directly for every null field, so it must hold a label for every
    /// entry in AllowedFields, or a KeyNotFoundException escapes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FieldLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product_name"] = "商品名称",
            ["description"] = "商品描述",
            ["product_code"] = "款号",
            ["brand"] = "品牌",
            ["category_candidate"] = "类目候选",
            ["composition"] = "材质/成分",
            ["filling_composition"] = "填充成分",
            ["selling_points"] = "卖点",
            ["detail_features"] = "细节特点",
            ["size_unit"] = "尺码单位",
            ["garment_type"] = "商品类型",
            ["price"] = "来源价格",
            ["inventory"] = "来源库存",
            ["merchant_code"] = "商家编码"
        };

    private static readonly HashSet<string> AllowedRoles = new(StringComparer.Ordinal)
    {
        "hero", "color", "look", "detail", "model", "fabric", "hood", "zipper", "edge",
        "size_chart", "hangtag", "other"
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 24
    };

    public static DetailProductionFacts Parse(string json, DetailProductionBatch batch)
    {
        // The 262144-character cap applies to the raw input, fence included, before any parsing
        // work is done.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 262144)
            throw new ArgumentException("模型结果为空或超过JSON上限。", nameof(json));
        var imageFileIds = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // The fence is removed before the repair step so that the repair sees bare JSON. If
            // the repair cannot parse the text it returns it unchanged, so JsonDocument raises the
            // JsonException that the catch below wraps.
            using var doc = JsonDocument.Parse(RepairMisplacedFields(NormalizeOuterJsonFence(json)), new JsonDocumentOptions { MaxDepth = 24 });
            var root = doc.RootElement;
            // All eight keys are required and only "conflicts" may be absent. Any extra top-level
            // key is rejected.
            RequireObject(root, new[] { "schema_version", "fields", "attributes", "sale_sizes", "colors", "size_table", "images", "missing" }, new[] { "conflicts" });
            var schemaVersion = root.GetProperty("schema_version");
            if (schemaVersion.GetInt32() != 1) throw new ArgumentException("模型结果版本不受支持。");

            var documentsById = batch.Documents.ToDictionary(item => item.ChunkId, StringComparer.Ordinal);
            // Evidence cites whole files, not chunks. A quote is accepted if it appears in any
            // chunk of the cited file.
            var fileDocuments = batch.Documents.GroupBy(item => item.FileId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            var imageIds = batch.Images.Select(item => item.ImageId).ToHashSet(StringComparer.Ordinal);
            // Builds an alias map from file id to image id, so evidence that cites the file of a
            // standalone image can be rewritten to that image. A file qualifies only when it
            // yields exactly one image with no page number, that image has a different id, and the
            // file has no text chunks. Example: file "f1" producing one image "img1" gives
            // f1→img1, while a file producing two page images gives no entry, because a file-level
            // citation could not choose between them.
            imageFileIds = batch.Images.Where(image => image.FileId != image.ImageId)
                .GroupBy(image => image.FileId, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .Select(group => group.Single())
                .Where(image => image.PageNumber is null && !fileDocuments.ContainsKey(image.FileId))
                .ToDictionary(image => image.FileId, image => image.ImageId, StringComparer.Ordinal);
            var fields = new Dictionary<string, DetailProductionValue>(StringComparer.Ordinal);
            var missing = new List<string>();
            var fieldsElement = root.GetProperty("fields");
            if (fieldsElement.ValueKind is not JsonValueKind.Object) throw new ArgumentException("fields必须是对象。");
            // JsonDocument keeps repeated property names. A key that appears twice reaches
            // fields.Add and throws.
            foreach (var fieldProperty in fieldsElement.EnumerateObject())
            {
                if (!AllowedFields.Contains(fieldProperty.Name)) throw new ArgumentException($"模型返回了未允许字段：{fieldProperty.Name}");
                var fieldElement = fieldProperty.Value;
                // Only these three free-text fields may contain line breaks. Every other field
                // rejects CR and LF.
                var value = ParseValue(fieldElement, fileDocuments, imageIds, multiline: fieldProperty.Name is "selling_points" or "detail_features" or "description", imageFileIds);
                if (value is null) missing.Add(FieldLabels[fieldProperty.Name]);
                else fields.Add(fieldProperty.Name, value);
            }

            var attributes = new List<DetailProductionAttribute>();
            // Names are compared case-insensitively, so "Color" and "color" count as a duplicate.
            var attributeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attr in ReadArray(root, "attributes", 64))
            {
                RequireObject(attr, new[] { "name", "value" });
                var nameElement = attr.GetProperty("name");
                if (nameElement.ValueKind != JsonValueKind.String)
                    throw new ArgumentException("attribute.name必须是字符串。");
                var rawName = nameElement.GetString()?.Trim() ?? string.Empty;
                // The value is parsed before the name is checked, so a malformed value still
                // throws even when the name is blank.
                var value = ParseValue(attr.GetProperty("value"), fileDocuments, imageIds, imageFileIds: imageFileIds);
                if (rawName.Length == 0)
                {
                    missing.Add("未命名商品属性");
                    continue;
                }
                // ReadString allows 80 characters, but ValidateLabel then caps the name at 32.
                var name = ValidateLabel(ReadString(nameElement, "attribute.name", 80), "属性名");
                if (!attributeNames.Add(name)) throw new ArgumentException($"商品属性重复：{name}");
                if (value is null) missing.Add($"属性：{name}");
                else attributes.Add(new DetailProductionAttribute(name, value));
            }
            var saleSizes = new List<DetailProductionValue>();
            foreach (var size in ReadArray(root, "sale_sizes", 32))
            {
                var value = ParseValue(size, fileDocuments, imageIds, imageFileIds: imageFileIds);
                if (value is null) missing.Add("销售尺码候选");
                else saleSizes.Add(value);
            }
            var sizeRows = new List<DetailProductionSizeRow>();
            foreach (var row in ReadArray(root, "size_table", 32))
            {
                RequireObject(row, new[] { "size", "measurements" });
                // A row whose size lacks evidence is still validated in full, then left out at the
                // end of the loop.
                var size = ParseValue(row.GetProperty("size"), fileDocuments, imageIds, imageFileIds: imageFileIds);
                if (size is null) missing.Add("尺码表行");
                var measurements = new Dictionary<string, DetailProductionValue>(StringComparer.Ordinal);
                var measurementElement = row.GetProperty("measurements");
                if (measurementElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("每行尺码的测量值必须是最多32项的对象。");
                if (measurementElement.EnumerateObject().Count() > 32)
                    throw new ArgumentException("每行尺码的测量值必须是最多32项的对象。");
                foreach (var measurement in measurementElement.EnumerateObject())
                {
                    // Column names are trimmed, so " chest" and "chest" collide and
                    // measurements.Add throws.
                    var column = ValidateLabel(measurement.Name, "尺码列名");
                    var value = ParseValue(measurement.Value, fileDocuments, imageIds, imageFileIds: imageFileIds);
                    if (value is null) missing.Add($"尺码表：{column}");
                    else measurements.Add(column, value);
                }
                // A row with a valid size but no surviving measurements is kept, and it is also
                // reported as missing.
                if (measurements.Count == 0) missing.Add("尺码表测量值");
                if (size is not null) sizeRows.Add(new DetailProductionSizeRow(size, measurements));
            }
            var colors = new List<DetailProductionColor>();
            foreach (var color in ReadArray(root, "colors", 32))
            {
                RequireObject(color, new[] { "name", "image_id" });
                // The color must point at a real image id of this batch. The file-id aliases used
                // for evidence are not accepted here.
                var imageId = ReadString(color.GetProperty("image_id"), "image_id", 64);
                if (!imageIds.Contains(imageId)) throw new ArgumentException($"颜色图片ID不在本批：{imageId}");
                var name = ParseValue(color.GetProperty("name"), fileDocuments, imageIds, imageFileIds: imageFileIds);
                if (name is null) missing.Add("颜色名称");
                else colors.Add(new DetailProductionColor(name, imageId));
            }
            var roles = new List<DetailProductionImageRole>();
            var roleImageIds = new HashSet<string>(StringComparer.Ordinal);
            // Limiting the array to the batch image count, rejecting repeats and checking
            // SetEquals afterwards together require exactly one role per sent image.
            foreach (var image in ReadArray(root, "images", batch.Images.Count))
            {
                RequireObject(image, new[] { "image_id", "role", "order", "color_name", "evidence" });
                var imageId = ReadString(image.GetProperty("image_id"), "image_id", 64);
                if (!imageIds.Contains(imageId)) throw new ArgumentException($"图片角色引用未知ID：{imageId}");
                if (!roleImageIds.Add(imageId)) throw new ArgumentException($"图片重复指定角色：{imageId}");
                var role = ReadString(image.GetProperty("role"), "role", 24);
                if (!AllowedRoles.Contains(role)) throw new ArgumentException($"图片角色不受支持：{role}");
                var orderElement = image.GetProperty("order");
                var order = orderElement.GetInt32();
                if (order < 1 || order > batch.Images.Count) throw new ArgumentException("图片顺序必须落在本批原图数量范围内。");
                var colorElement = image.GetProperty("color_name");
                if (colorElement.ValueKind is not JsonValueKind.String and not JsonValueKind.Null) throw new ArgumentException("color_name必须是字符串或null。");
                // A blank color_name is treated like null instead of failing ReadString's empty
                // check.
                var colorName = colorElement.ValueKind == JsonValueKind.Null || string.IsNullOrWhiteSpace(colorElement.GetString()) ? null : ReadString(colorElement, "color_name", 80);
                var evidence = ReadString(image.GetProperty("evidence"), "图片证据", 500);
                roles.Add(new DetailProductionImageRole(imageId, role, order, colorName, evidence));
            }
            if (!roleImageIds.SetEquals(imageIds))
                throw new ArgumentException("本批每张已发送图片都必须恰有一个可核对角色。");
            // The model's own missing entries come first, then the parser's entries with a request
            // for manual input. Distinct removes exact repeats.
            var model = new DetailProductionFacts(
                fields,
                sizeRows,
                colors,
                roles,
                ReadStringArray(root.GetProperty("missing"), 32, 160).Concat(missing.Select(item => $"{item}缺少有效来源，请人工补充。")).Distinct(StringComparer.Ordinal).ToArray(),
                root.TryGetProperty("conflicts", out var conflictArray) ? ReadArray(root, "conflicts", 32).Select(conflict =>
                {
                    RequireObject(conflict, new[] { "field", "message", "source_ids" });
                    var sourceIds = ReadStringArray(conflict.GetProperty("source_ids"), 8, 64);
                    // Conflict sources must be file ids or image ids of the batch. An empty list
                    // is rejected.
                    if (sourceIds.Count == 0 || sourceIds.Any(source => !fileDocuments.ContainsKey(source) && !imageIds.Contains(source)))
                        throw new ArgumentException("模型冲突来源必须属于本批已发送素材。");
                    return new DetailProductionConflict(ReadString(conflict.GetProperty("field"), "conflict.field", 120), ReadString(conflict.GetProperty("message"), "conflict.message", 500), sourceIds);
                }).ToArray() : Array.Empty<DetailProductionConflict>(),
                batch.Documents.Select(item => item.FileId).Distinct(StringComparer.Ordinal).ToArray(), batch.Images.Select(item => item.ImageId).ToArray(), attributes, saleSizes);
            return model;
        }
        catch (JsonException ex)
        {
            // The original JsonException is kept as the inner exception for diagnosis.
            throw new ArgumentException("模型没有返回规定的封闭JSON结构。", ex);
        }
    }

    /// <summary>
    /// Unwraps a Markdown code block only when the first line is exactly ```json and the last line
    /// is exactly ```. In every other case the untouched input is returned. Example:
    /// "```json\n{...}\n```" becomes "{...}", while a fence opened with "```JSON" is left alone and
    /// then fails to parse.
    /// </summary>
    private static string NormalizeOuterJsonFence(string json)
    {
        var trimmed = json.Trim();
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
            return json;

        var openingEnd = trimmed.IndexOf('\n');
        if (openingEnd < 0)
            return json;
        var opening = trimmed[..openingEnd].TrimEnd('\r');
        if (!string.Equals(opening, "```json", StringComparison.Ordinal))
            return json;

        // The closing fence must sit on its own final line. If the first line break is also the
        // last one, there is no body and nothing is stripped.
        var closingStart = trimmed.LastIndexOf('\n');
        if (closingStart <= openingEnd)
            return json;
        var closing = trimmed[(closingStart + 1)..].TrimEnd('\r');
        if (!string.Equals(closing, "```", StringComparison.Ordinal))
            return json;

        return trimmed[(openingEnd + 1)..closingStart];
    }

    /// <summary>
    /// Returns JSON text with two tolerated shapes normalised: a single-element array wrapping the
    /// root object, and allowed field keys nested inside another field's object.
    /// </summary>
    private static string RepairMisplacedFields(string json)
    {
        JsonNode? root;
        // Invalid JSON is passed through so that the strict parse in Parse produces the error.
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return json; }

        // For example, [{"schema_version":1,...}] becomes {"schema_version":1,...}.
        if (root is JsonArray singleItemArray &&
            singleItemArray.Count == 1 &&
            singleItemArray[0] is JsonObject wrappedRoot)
            root = wrappedRoot;

        // When the root has no fields object, it is still re-serialised so that an unwrapped array
        // does not return in its original form.
        if (root is not JsonObject rootObject ||
            rootObject["fields"] is not JsonObject fields)
            return root?.ToJsonString() ?? json;

        var repaired = false;
        // Snapshots are iterated because both objects are changed inside the loop. Example: fields
        // {"product_name":{"value":"A","evidence":[...],"brand":{...}}} gives fields.brand, and
        // product_name is left with only value and evidence, so it passes RequireObject later.
        foreach (var wrapper in fields.ToArray())
        {
            if (wrapper.Value is not JsonObject wrapperObject) continue;
            foreach (var candidate in wrapperObject.ToArray())
            {
                if (!AllowedFields.Contains(candidate.Key)) continue;
                if (!fields.ContainsKey(candidate.Key))
                    fields[candidate.Key] = candidate.Value?.DeepClone();
                // The nested key is always removed. When a top-level field of the same name
                // already exists, the nested copy is discarded and the top-level one wins.
                wrapperObject.Remove(candidate.Key);
                repaired = true;
            }
        }

        // A non-null Parent means the root came out of a wrapping array, so the text must be
        // rebuilt even if no field moved.
        return repaired || rootObject.Parent is not null ? rootObject.ToJsonString() : json;
    }

    /// <summary>
    /// Requires an exact key set: every required name must be present, and only required or
    /// optional names may appear.
    /// </summary>
    private static void RequireObject(JsonElement item, IReadOnlyCollection<string> required, IReadOnlyCollection<string>? optional = null)
    {
        if (item.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON节点必须是对象。");
        var names = item.EnumerateObject().Select(prop => prop.Name).ToHashSet(StringComparer.Ordinal);
        var allowed = required.Concat(optional ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        if (!required.All(names.Contains) || !names.IsSubsetOf(allowed)) throw new ArgumentException("JSON对象字段与封闭结构不匹配。");
    }
    /// <summary>
    /// Returns a materialised copy of the array so that callers can enumerate it freely. Callers
    /// check that the property exists beforehand.
    /// </summary>
    private static IReadOnlyList<JsonElement> ReadArray(JsonElement parent, string name, int max)
    {
        var array = parent.GetProperty(name);
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > max) throw new ArgumentException($"{name}数量或格式不合法。");
        return array.EnumerateArray().ToArray();
    }
    private static IReadOnlyList<string> ReadStringArray(JsonElement array, int maxCount, int maxLength)
    {
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > maxCount) throw new ArgumentException("字符串列表数量或格式不合法。");
        return array.EnumerateArray().Select(item => ReadString(item, "列表项", maxLength)).ToArray();
    }
    /// <summary>
    /// Trims the text, then rejects an empty result, one over the limit, or any control character,
    /// including newlines and tabs.
    /// </summary>
    private static string ReadString(JsonElement value, string field, int max)
    {
        if (value.ValueKind != JsonValueKind.String) throw new ArgumentException($"{field}必须是字符串。");
        var text = value.GetString()?.Trim() ?? string.Empty;
        if (text.Length == 0 || text.Length > max || text.Any(char.IsControl)) throw new ArgumentException($"{field}为空或长度不合法。");
        return text;
    }

    /// <summary>
    /// Labels are limited to 1–32 characters after trimming, with no control characters.
    /// </summary>
    private static string ValidateLabel(string value, string field)
    {
        var text = value.Trim();
        if (text.Length is < 1 or > 32 || text.Any(char.IsControl)) throw new ArgumentException($"{field}为空或长度不合法。");
        return text;
    }

    /// <summary>
    /// Returns null for a JSON null, for blank text, or when no evidence survives. Malformed
    /// structure throws, but individual bad evidence entries are skipped silently.
    /// </summary>
    private static DetailProductionValue? ParseValue(JsonElement element, IReadOnlyDictionary<string, DetailProductionDocumentChunk[]> sourceDocs, IReadOnlySet<string> sourceImages, bool multiline = false, IReadOnlyDictionary<string, string>? imageFileIds = null)
    {
        if (element.ValueKind == JsonValueKind.Null) return null;
        RequireObject(element, new[] { "value", "evidence" });
        var valueElement = element.GetProperty("value");
        if (valueElement.ValueKind != JsonValueKind.String) throw new ArgumentException("value必须是字符串。");
        var text = valueElement.GetString()?.Trim() ?? string.Empty;
        // The pattern binds as ch is ('\n' or '\r'), so CR and LF are allowed only in multiline
        // mode. Tabs are always rejected.
        var unsafeControlCharacter = text.Any(ch => char.IsControl(ch) && !(multiline && ch is '\n' or '\r'));
        if (text.Length > 2000 || unsafeControlCharacter) throw new ArgumentException("value长度或字符不合法。");
        var evidence = new List<DetailProductionEvidence>();
        foreach (var proof in ReadArray(element, "evidence", 8))
        {
            RequireObject(proof, new[] { "source_id", "quote" });
            var sourceElement = proof.GetProperty("source_id");
            var quoteElement = proof.GetProperty("quote");
            if (sourceElement.ValueKind != JsonValueKind.String || quoteElement.ValueKind != JsonValueKind.String)
                throw new ArgumentException("证据来源与引文必须是字符串。");
            var sourceId = sourceElement.GetString()?.Trim() ?? string.Empty;
            var quote = quoteElement.GetString()?.Trim() ?? string.Empty;
            // Invalid ids or quotes drop only that entry. Quotes may keep tab, CR and LF.
            if (sourceId.Length is < 1 or > 64 || sourceId.Any(char.IsControl) ||
                quote.Length is < 1 or > 500 ||
                quote.Any(ch => char.IsControl(ch) && ch is not ('\t' or '\n' or '\r'))) continue;
            if (sourceDocs.TryGetValue(sourceId, out var documentChunks))
            {
                // The trimmed quote must appear verbatim, compared ordinally, in some chunk of the
                // cited file. Example: "80% cotton" is kept only if a chunk contains exactly that
                // substring.
                if (!documentChunks.Any(chunk => chunk.Text.Contains(quote, StringComparison.Ordinal))) continue;
                evidence.Add(new DetailProductionEvidence(sourceId, quote));
                continue;
            }
            // Image citations have no text to match the quote against. A file id found in the
            // alias map is rewritten to its image id, and an unknown id is dropped.
            if (!sourceImages.Contains(sourceId))
            {
                if (imageFileIds is null || !imageFileIds.TryGetValue(sourceId, out var imageFileId)) continue;
                sourceId = imageFileId;
            }
            evidence.Add(new DetailProductionEvidence(sourceId, quote));
        }
        // Evidence cannot rescue an empty value, and a value without evidence is never returned.
        return string.IsNullOrWhiteSpace(text) || evidence.Count == 0 ? null : new DetailProductionValue(text, evidence);
    }
}
