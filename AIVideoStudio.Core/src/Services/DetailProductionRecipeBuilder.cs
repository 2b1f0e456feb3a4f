/*
 * Checks a product's folder input and extracted facts against a registered detail layout, then
 * turns them into one JSON recipe for rendering. Build runs its checks in a fixed order: template,
 * output kind, input state, coverage, name, size table, image roles and colors. It throws on the
 * first failure, so each later step can rely on the earlier ones. It then builds product data,
 * fixed layout settings and per-image layout data, serializes them and returns a JsonElement that
 * no longer depends on a JsonDocument. RequireFact and OptionalFact read the same facts.Fields map
 * but accept values by different rules.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionRecipeBuilder
{
    /// <summary>
    /// outputKind decides the extra checks: "DETAIL" needs detail-type images, "MAIN" needs model
    /// images and template support for main images, and "BOTH" needs all of these.
    /// </summary>
    public static JsonElement Build(DetailProductionTemplate template, DetailProductionFolderInput input, DetailProductionFacts facts, string outputKind)
    {
        if (DetailProductionTemplateCatalog.IsAnalysisTemplate(template)
            || template.LayoutId is not ("yep-original-v1" or "hu-original-v1"))
            throw new System.InvalidOperationException("只允许使用已注册的详情模板。");
        if (outputKind is not ("DETAIL" or "MAIN" or "BOTH"))
            throw new System.ArgumentException("输出类型无效。", nameof(outputKind));
        if (!input.IsComplete || facts.Conflicts.Count > 0)
            throw new System.InvalidOperationException("请先解决文件读取问题和资料冲突。");

        // Coverage must match exactly in both directions: a covered ID missing from the input
        // fails just as an uncovered input file does.
        var doc = input.Documents.Select(d => d.FileId).Distinct(System.StringComparer.Ordinal).ToHashSet(System.StringComparer.Ordinal);
        var img = input.Images.Select(i => i.ImageId).ToHashSet(System.StringComparer.Ordinal);
        if (!doc.SetEquals(facts.CoveredDocuments) || !img.SetEquals(facts.CoveredImages))
            throw new System.InvalidOperationException("分析覆盖记录与当前商品文件不完整。");

        var name = RequireFact(facts, "product_name", "商品名称");
        // If size_unit is missing or unconfirmed, an empty unit is used instead of failing.
        var sizeUnit = facts.Fields.TryGetValue("size_unit", out var su) && su.UserConfirmed ? su.Value.Trim() : string.Empty;
        // The upper row limit comes from template.MaxSizeRows.
        if (facts.SizeTable.Count is < 1 || facts.SizeTable.Count > template.MaxSizeRows)
            throw new System.InvalidOperationException("必须提供1到6行真实尺码数据。");
        // Every row needs a confirmed size and 1 to 8 measurements, and each measurement must be
        // confirmed.
        if (facts.SizeTable.Any(row => !row.Size.UserConfirmed
            || row.Measurements.Count is < 1 or > 8
            || row.Measurements.Values.Any(value => !value.UserConfirmed)))
            throw new System.InvalidOperationException("每个尺码都必须包含1到8个有来源的实际测量值。");
        if (facts.ImageRoles.Any(role => !role.UserConfirmed))
            throw new System.InvalidOperationException("请逐张核对并确认每张商品图片的角色。");
        // Role order from this point drives the order of details, models, looks and
        // source_image_roles.
        var roleOrder = facts.ImageRoles.OrderBy(role => role.Order).ToArray();
        var roleIds = roleOrder.Select(role => role.ImageId).ToArray();
        // Example: with images A, B and C but roles for A, B and B, Distinct gives 2 instead of 3
        // and the check throws. Passing it also proves the input image IDs are distinct.
        if (roleIds.Length != input.Images.Count || roleIds.Distinct(System.StringComparer.Ordinal).Count() != roleIds.Length
            || !roleIds.ToHashSet(System.StringComparer.Ordinal).SetEquals(img))
            throw new System.InvalidOperationException("图片角色清单必须与当前商品全部原图一一对应。");
        // ToDictionary cannot hit a duplicate key here, because the previous check proved the IDs
        // unique.
        var sourceImagesById = input.Images.ToDictionary(image => image.ImageId, System.StringComparer.Ordinal);
        var colors = facts.Colors.Where(c => c.SelectedForTemplate).ToArray();
        if (colors.Length > template.MaxColors)
            throw new System.InvalidOperationException($"{template.Name}最多支持{template.MaxColors}种商品颜色，请先筛选。");
        var roles = roleOrder.ToDictionary(r => r.ImageId, System.StringComparer.Ordinal);
        // The first hero in role order wins, and other hero images are not used as hero_id.
        var box = roleOrder.FirstOrDefault(r => r.Role == "hero" && r.UserConfirmed)?.ImageId
            ?? throw new System.InvalidOperationException("请为商品选择一张主视觉图片。");
        // Five role names count as detail images, and they keep role order.
        var details = roleOrder.Where(r => r.Role is "detail" or "fabric" or "hood" or "zipper" or "edge")
            .OrderBy(r => r.Order).Select(r => r.ImageId).ToArray();
        if (outputKind is "DETAIL" or "BOTH" && details.Length == 0)
            throw new System.InvalidOperationException(template.Name + "详情需要至少一张已确认的细节/面料图片。");
        if (outputKind is "MAIN" or "BOTH" && !template.SupportsMainImages)
            throw new System.InvalidOperationException("所选模板不支持主图。");
        var models = roleOrder.Where(r => r.Role == "model").Select(r => r.ImageId).ToArray();
        var looks = roleOrder.Where(r => r.Role == "look").Select(r => r.ImageId).ToArray();
        if (outputKind is "MAIN" or "BOTH" && models.Length == 0)
            throw new System.InvalidOperationException("主图需要模特展示图片，请在核对区指定。");
        // A selected color is valid only if its name is confirmed and its image is confirmed as
        // either a color image or the hero.
        foreach (var color in colors)
            if (!color.Name.UserConfirmed || !roles.TryGetValue(color.ImageId, out var colorRole) || !colorRole.UserConfirmed || colorRole.Role is not ("color" or "hero"))
                throw new System.InvalidOperationException("颜色“" + color.Name.Value + "”图片需要标为颜色图或主视觉图。");

        // Some values are written under two keys for the layout: name and copy_title, composition
        // and material_composition, and model_ids and main_model_ids.
        var product = new Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["name"] = name,
            ["copy_title"] = name,
            ["hero_id"] = box,
            ["product_code"] = OptionalFact(facts, "product_code"),
            ["composition"] = OptionalFact(facts, "composition"),
            ["material_composition"] = OptionalFact(facts, "composition"),
            ["filling_composition"] = OptionalFact(facts, "filling_composition"),
            ["selling_points"] = OptionalFact(facts, "selling_points"),
            ["detail_features"] = OptionalFact(facts, "detail_features"),
            ["size_unit"] = sizeUnit,
            ["colors"] = colors.Select(color => new { name = color.Name.Value, id = color.ImageId }).ToArray(),
            ["size_table"] = facts.SizeTable.Select(row => new { size = row.Size.Value, measurements = row.Measurements.ToDictionary(cell => cell.Key, cell => cell.Value.Value, System.StringComparer.Ordinal) }).ToArray(),
            ["model_ids"] = models,
            ["main_model_ids"] = models,
            ["look_ids"] = looks,
            ["detail_ids"] = details,
            ["source_image_roles"] = roleOrder.Select(role => new
            {
                image_id = role.ImageId,
                file_name = Path.GetFileName(sourceImagesById[role.ImageId].SourcePath),
                role = role.Role,
                order = role.Order
            }).ToArray()
        };
        // feature_blocks sets which blocks the layout uses and in what order: "hu-original-v1"
        // gets six blocks, and the other allowed layout gets eight.
        var settings = new
        {
            template = template.Id, layout = template.LayoutId, name = template.Name, brand = template.Brand,
            width = template.Width, product_rows = 80, main_block_duration = 5, main_slot_duration = 0.75,
            background = "#ffffff", ink = "#111111", muted = "#888888",
            feature_blocks = template.LayoutId == "hu-original-v1"
                ? new[] { "hero", "details", "looks", "information", "size", "models" }
                : new[] { "hero", "colors", "copy", "information", "looks", "size", "details", "models" },
            hair = true, watermark = "", frame = true, frameColor = "#eeeeec", mark_position = "top-left", output_kind = outputKind
        };
        var runtime = new { settings, product, copy = new { template_copy = System.Array.Empty<object>(), selling_points = OptionalFact(facts, "selling_points") }, source_images = input.Images.ToDictionary(image => image.ImageId, image => image.ForLayout(), System.StringComparer.Ordinal) };
        // The serialize-and-parse round trip turns the anonymous objects into a JsonElement. Clone
        // copies it so it stays valid after the using block disposes parsed.
        using var parsed = JsonDocument.Parse(JsonSerializer.Serialize(runtime));
        return parsed.RootElement.Clone();
    }

    /// <summary>
    /// The value must exist, be user-confirmed and be non-blank, otherwise the label is used in the
    /// error.
    /// </summary>
    private static string RequireFact(DetailProductionFacts facts, string field, string label)
    {
        if (!facts.Fields.TryGetValue(field, out var value) || !value.UserConfirmed || string.IsNullOrWhiteSpace(value.Value))
            throw new System.InvalidOperationException("缺少有原文证据的" + label + "。");
        return value.Value;
    }
    /// <summary>
    /// Accepts any field that has at least one piece of evidence, even if it is unconfirmed. It
    /// returns an empty string instead of throwing.
    /// </summary>
    private static string OptionalFact(DetailProductionFacts facts, string field) =>
        facts.Fields.TryGetValue(field, out var value) && value.Evidence.Count > 0 ? value.Value : string.Empty;
}
