/*
 * Turns analysed product facts (image roles, text fields, colours, size table and conflicts) into
 * a layout-ready JSON payload for two registered detail-page layouts. AutoTrimImageRoles resolves
 * over-limit detail and look images by relabelling the extras "other".
 * FindMissingRequiredInformation lists the content a template still lacks. Build runs the same
 * registration, completeness and coverage gates as FindMissingRequiredInformation and then
 * assembles the recipe, draft, copy and image paths. All three work on roles sorted by Order and
 * share the role sets, and both of the latter accept a value only through HasUsableEvidence.
 */
using System.Linq;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionAutomaticRecipeBuilder
{
    /// <summary>
    /// The hu-original-v1 layout has no practical look cap, and every other layout allows 4.
    /// FindMissingRequiredInformation uses this value, and a caller can pass the same number to
    /// AutoTrimImageRoles so that trimming matches the reported limit.
    /// </summary>
    public static int TemplateLookLimit(DetailProductionTemplate template)
        => string.Equals(template.LayoutId, "hu-original-v1", StringComparison.Ordinal) ? int.MaxValue : 4;

    /// <summary>
    /// Formats each role as its image id followed by its evidence in full-width brackets, joined by
    /// the ideographic comma, for the over-limit messages.
    /// </summary>
    private static string DescribeRoleImages(IEnumerable<DetailProductionImageRole> roles)
        => string.Join("、", roles.Select(role => $"{role.ImageId}（{role.Evidence}）"));

    /// <summary>
    /// Facts carries the rewritten role list. Kept and Demoted hold image ids in Order sequence,
    /// and both contain only detail-kind or look images.
    /// </summary>
    public sealed record DetailProductionRoleTrimResult(DetailProductionFacts Facts, IReadOnlyList<string> Kept, IReadOnlyList<string> Demoted);

    /// <summary>
    /// 自动把超额的细节图/搭配图角色降级为「其他资料」，保留质量最高的几张。
    /// 纯函数，不触达模型。
    /// </summary>
    public static DetailProductionRoleTrimResult AutoTrimImageRoles(DetailProductionFacts facts, int lookLimit = 4)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A lookLimit of zero is accepted and demotes every look image.
        if (lookLimit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lookLimit));
        }

        // Sorting by Order first makes the later positional index a display-order tie-break, and
        // it also fixes the order of Kept and Demoted.
        var roles = facts.ImageRoles.OrderBy(role => role.Order).ToArray();
        var keep = new HashSet<string>(StringComparer.Ordinal);

        var detailCandidates = roles.Where(role => DetailRoles.Contains(role.Role)).ToArray();
        // The detail cap is fixed at 4 rather than taken from lookLimit. With four or fewer
        // candidates, all are kept and no scoring happens.
        if (detailCandidates.Length <= 4)
        {
            foreach (var role in detailCandidates)
            {
                keep.Add(role.ImageId);
            }
        }
        else
        {
            // Example: A fabric "fabric close-up" scores 100, B detail "collar" scores 85, C hood
            // "hood" scores 87, D detail "button" scores 50 and E edge "hem" scores 81. The kept
            // images are A, C, B and E, and D is demoted. Equal scores keep the earlier Order.
            foreach (var selected in detailCandidates
                         .Select((role, index) => new { role, index })
                         .OrderByDescending(item => RoleTrimScore(item.role))
                         .ThenBy(item => item.index)
                         .Take(4))
            {
                keep.Add(selected.role.ImageId);
            }
        }

        // Looks are kept by Order alone, with no quality scoring.
        foreach (var role in roles
                     .Where(role => role.Role == "look")
                     .OrderBy(role => role.Order)
                     .Take(lookLimit))
        {
            keep.Add(role.ImageId);
        }

        // Membership is tested by ImageId, so roles sharing an id share the outcome. Every role,
        // including untouched ones, is stamped UserConfirmed.
        var updated = roles.Select(role =>
        {
            var overflow = (DetailRoles.Contains(role.Role) || role.Role == "look") && !keep.Contains(role.ImageId);
            return role with
            {
                Role = overflow ? "other" : role.Role,
                UserConfirmed = true,
            };
        }).ToArray();

        return new DetailProductionRoleTrimResult(
            facts with { ImageRoles = updated },
            [.. roles.Where(role => keep.Contains(role.ImageId)).Select(role => role.ImageId)],
            [.. roles.Where(role => (DetailRoles.Contains(role.Role) || role.Role == "look") && !keep.Contains(role.ImageId)).Select(role => role.ImageId)]);
    }

    /// <summary>
    /// 质量评分：按细节角色给基础分，证据文本体现「图案 / 印花 / 领口 / 袖口 / 下摆 / 拉链 / 帽子」等特征时加分。
    /// 非 AI 启发式，只用角色和 evidence 文本。
    /// </summary>
    private static int RoleTrimScore(DetailProductionImageRole role)
    {
        // A null evidence value becomes empty so the regex calls do not throw. The three bonuses
        // are cumulative, so the highest possible score is 100+40+35+15=190.
        var evidence = role.Evidence ?? string.Empty;
        // A plain "detail" role falls to the default base of 50, below every specific detail kind.
        var score = role.Role switch
        {
            "fabric" => 100,
            "hood" => 72,
            "zipper" => 72,
            "edge" => 66,
            _ => 50,
        };
        // Each pattern is a case-insensitive substring match, so "printed" also earns the bonus.
        if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"图案|印花|菱格|格纹|刺绣|print|pattern", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            score += 40;
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"领口|领|neck|collar", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            score += 35;
        }
        // A hood or zipper role whose evidence names itself gets both its base score and this
        // bonus, for example 72+15=87.
        if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"袖口|cuff|下摆|hem|拉链|zip|zipper|帽|hood|边缘|edge", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            score += 15;
        }
        return score;
    }

    /// <summary>
    /// Content gaps are returned as entries, and an empty list means every check here passed. The
    /// method throws only for structural problems: an unregistered template or layout, incomplete
    /// input, a coverage mismatch, or an invalid role list.
    /// </summary>
    public static IReadOnlyList<DetailProductionAutomaticMissingRequirement> FindMissingRequiredInformation(
        DetailProductionTemplate template,
        DetailProductionFolderInput input,
        DetailProductionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(facts);
        // Only registered templates (the bundled ones and private packs) on the two registered
        // layouts are accepted. Build applies the same gate.
        if (!DetailProductionTemplateCatalog.IsAnalysisTemplate(template)
            || template.LayoutId is not ("yep-original-v1" or "hu-original-v1"))
        {
            throw new InvalidOperationException("只允许使用已注册的详情模板。");
        }
        if (!input.IsComplete)
        {
            throw new InvalidOperationException("商品文件读取不完整，不能自动制作。");
        }
        // Coverage must match exactly in both directions, so an extra id recorded in facts fails
        // just as a missing one does.
        var covered = input.Documents.Select(document => document.FileId).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        var images = input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        if (!covered.SetEquals(facts.CoveredDocuments) || !images.SetEquals(facts.CoveredImages))
        {
            throw new InvalidOperationException("分析覆盖记录与当前商品文件不完整。");
        }

        var roles = facts.ImageRoles.OrderBy(role => role.Order).ToArray();
        var imageOrder = roles.Select(role => role.ImageId).ToArray();
        // Each input image needs exactly one role entry, and every role must be allowed and carry
        // non-blank evidence. Example: three images whose roles repeat one id give a distinct
        // count of 2, which is not 3, so the method throws.
        if (imageOrder.Length != input.Images.Count
            || imageOrder.Distinct(StringComparer.Ordinal).Count() != imageOrder.Length
            || !imageOrder.ToHashSet(StringComparer.Ordinal).SetEquals(images)
            || roles.Any(role => !AllowedRoles.Contains(role.Role) || string.IsNullOrWhiteSpace(role.Evidence)))
        {
            throw new InvalidOperationException("图片角色清单必须为当前商品全部原图提供有效识别证据。");
        }

        var missing = new List<DetailProductionAutomaticMissingRequirement>();
        var detailRoles = roles.Where(role => DetailRoles.Contains(role.Role)).ToArray();
        var lookRoles = roles.Where(role => role.Role == "look").ToArray();
        var detailCount = detailRoles.Length;
        var lookCount = lookRoles.Length;
        var lookLimit = TemplateLookLimit(template);
        // Over-limit counts are reported rather than thrown, and the message asks to demote extras
        // instead of adding images. AutoTrimImageRoles performs that demotion.
        if (detailCount > 4)
        {
            missing.Add(new DetailProductionAutomaticMissingRequirement(
                "detail_count",
                "细节图超过 4 张",
                $"当前 {detailCount} 张：{DescribeRoleImages(detailRoles)}。{template.Name} 最多展示 4 张；请保留 4 张，把其余 {detailCount - 4} 张改为「其他资料」，不需要补新图。"));
        }
        // For hu-original-v1 the limit is int.MaxValue, so this entry never appears for that
        // layout.
        if (lookCount > lookLimit)
        {
            missing.Add(new DetailProductionAutomaticMissingRequirement(
                "look_count",
                $"搭配超过 {lookLimit} 个",
                $"当前 {lookCount} 个：{DescribeRoleImages(lookRoles)}。{template.Name} 最多展示 {lookLimit} 个；请保留 {lookLimit} 个，把其余 {lookCount - lookLimit} 个改为「其他资料」，不需要补新图。"));
        }

        foreach (var field in template.RequiredFields)
        {
            if (field == "size_table")
            {
                // A size conflict is one on the exact field, on an indexed "size_table[" entry, or
                // on any field name containing the given substring.
                var sizeConflict = facts.Conflicts.Any(conflict =>
                    conflict.Field.Equals("size_table", StringComparison.OrdinalIgnoreCase)
                    || conflict.Field.StartsWith("size_table[", StringComparison.OrdinalIgnoreCase)
                    || conflict.Field.Contains("尺码", StringComparison.OrdinalIgnoreCase));
                // A usable table has 1 to MaxSizeRows rows. Each row needs an evidenced size and 1
                // to MaxMeasurements cells, each with a non-blank key and an evidenced value.
                // Build uses the same predicate, so the two must change together.
                var sizeUsable = facts.SizeTable.Count > 0
                    && facts.SizeTable.Count <= template.MaxSizeRows
                    && facts.SizeTable.All(row => HasUsableEvidence(row.Size, input)
                        && row.Measurements.Count > 0
                        && row.Measurements.Count <= template.MaxMeasurements
                        && row.Measurements.All(cell => !string.IsNullOrWhiteSpace(cell.Key) && HasUsableEvidence(cell.Value, input)));
                if (sizeConflict || !sizeUsable)
                {
                    missing.Add(new DetailProductionAutomaticMissingRequirement("size_table", "尺码表", "补充清晰尺码表图片、吊牌或文档；需要真实尺码和测量值。"));
                }
                continue;
            }

            // Field names not listed here get a generic label that embeds the raw field name.
            var label = field switch
            {
                "product_name" => "商品名称",
                "product_code" => "款号",
                "composition" => "成分",
                "filling_composition" => "填充物成分",
                "selling_points" => "卖点",
                "detail_features" => "商品特点",
                "size_unit" => "尺码单位",
                _ => $"模板必需字段 {field}",
            };
            // A field is reported when it is absent, has a conflict whose name matches
            // case-insensitively, or lacks evidence that HasUsableEvidence accepts.
            if (!facts.Fields.TryGetValue(field, out var value)
                || facts.Conflicts.Any(conflict => conflict.Field.Equals(field, StringComparison.OrdinalIgnoreCase))
                || !HasUsableEvidence(value, input))
            {
                missing.Add(new DetailProductionAutomaticMissingRequirement(
                    field,
                    label,
                    field switch
                    {
                        "product_name" => "补充包含商品名称的图片、吊牌或文档。",
                        "selling_points" => "点「识别资料」重新提取卖点，或在「修改资料」里填写 2–5 条有来源的卖点。",
                        _ => "补充能证明该必需信息的图片或文档。",
                    }));
            }
        }
        // An image conflict returns early, keeping entries already gathered and skipping the slot
        // checks. Build throws on the same condition.
        if (facts.Conflicts.Any(conflict => conflict.Field.StartsWith("image:", StringComparison.OrdinalIgnoreCase) || conflict.Field.Equals("images", StringComparison.OrdinalIgnoreCase)))
        {
            missing.Add(new DetailProductionAutomaticMissingRequirement("image_roles", "图片角色存在冲突", "补充清晰展示商品主体和细节的图片后重新分析。"));
            return missing;
        }
        // Any role other than size_chart or hangtag counts as showing the product, including
        // "other" and "look".
        var hasMainProduct = roles.Any(role => role.Role is not ("size_chart" or "hangtag"));
        foreach (var slot in template.RequiredImageSlots)
        {
            // Slot names not listed here are always reported as missing.
            var filled = slot switch
            {
                "hero" => hasMainProduct,
                "model" => hasMainProduct,
                "detail" => roles.Any(role => DetailRoles.Contains(role.Role)),
                _ => false,
            };
            if (!filled)
            {
                var label = slot switch
                {
                    "hero" => "商品主体展示图",
                    "model" => "模特或可展示商品主体的图片",
                    "detail" => "商品细节图",
                    _ => $"模板必需图片 {slot}",
                };
                missing.Add(new DetailProductionAutomaticMissingRequirement(slot, label, slot == "detail" ? "补充能看清面料、做工、领口、袖口或图案的商品细节图片。" : "补充能清楚展示当前商品主体的图片。"));
            }
        }

        return missing;
    }

    /// <summary>
    /// Unlike FindMissingRequiredInformation, this method throws instead of reporting. It emits
    /// every detail and look image without applying the count limits.
    /// </summary>
    public static JsonElement Build(
        DetailProductionTemplate template,
        DetailProductionFolderInput input,
        DetailProductionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(facts);
        if (!DetailProductionTemplateCatalog.IsAnalysisTemplate(template)
            || template.LayoutId is not ("yep-original-v1" or "hu-original-v1"))
        {
            throw new InvalidOperationException("只允许使用已注册的详情模板。");
        }
        if (!input.IsComplete)
        {
            throw new InvalidOperationException("商品文件读取不完整，不能自动制作。");
        }

        var coveredDocuments = input.Documents.Select(document => document.FileId).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        var imageIds = input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        if (!coveredDocuments.SetEquals(facts.CoveredDocuments) || !imageIds.SetEquals(facts.CoveredImages))
        {
            throw new InvalidOperationException("分析覆盖记录与当前商品文件不完整。");
        }
        // Here the image-conflict check runs before role validation.
        // FindMissingRequiredInformation validates roles first.
        if (facts.Conflicts.Any(conflict => conflict.Field.StartsWith("image:", StringComparison.OrdinalIgnoreCase)
            || conflict.Field.Equals("images", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("图片角色存在冲突，无法自动套板。");
        }
        var roles = facts.ImageRoles.OrderBy(role => role.Order).ToArray();
        var imageOrder = roles.Select(role => role.ImageId).ToArray();
        if (imageOrder.Length != input.Images.Count
            || imageOrder.Distinct(StringComparer.Ordinal).Count() != imageOrder.Length
            || !imageOrder.ToHashSet(StringComparer.Ordinal).SetEquals(imageIds)
            || roles.Any(role => !AllowedRoles.Contains(role.Role) || string.IsNullOrWhiteSpace(role.Evidence)))
        {
            throw new InvalidOperationException("图片角色清单必须为当前商品全部原图提供有效识别证据。");
        }
        var sourceImages = input.Images.ToDictionary(image => image.ImageId, StringComparer.Ordinal);
        // The first "hero" by Order wins. Without one, the first role that is not a size chart or
        // hangtag is used. Examples: [size_chart, look, hero] picks the hero, and [size_chart,
        // look] picks the look.
        var hero = roles.FirstOrDefault(role => role.Role == "hero")
            ?? roles.FirstOrDefault(role => role.Role is not ("size_chart" or "hangtag"))
            ?? throw new InvalidOperationException("商品没有可用展示图片。");
        var selectedHero = hero;
        // Only the chosen image is relabelled "hero", so it shows that scene in
        // source_image_roles. Any other image already labelled "hero" keeps its label.
        roles = roles.Select(role => role.ImageId == selectedHero.ImageId ? role with { Role = "hero" } : role).ToArray();
        // ToDictionary cannot hit duplicate keys here because the ids were checked to be distinct
        // above.
        var roleById = roles.ToDictionary(role => role.ImageId, StringComparer.Ordinal);
        // A colour is kept only when it has no blocking conflict, its image is a colour or hero
        // image, and its name has usable evidence. Survivors are ordered by image Order and
        // de-duplicated case-insensitively, keeping the first. Example: Black at Order 3, black at
        // Order 1 and White at Order 2 with MaxColors 1 yields "black".
        var colors = facts.Colors
            .Where(color => !HasColorConflict(facts.Conflicts, color.Name.Value)
                && roleById.TryGetValue(color.ImageId, out var role)
                && role.Role is "color" or "hero"
                && HasUsableEvidence(color.Name, input))
            .OrderBy(color => roleById[color.ImageId].Order)
            .GroupBy(color => color.Name.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(template.MaxColors)
            .Select(color => color with { SelectedForTemplate = true })
            .ToArray();
        // This is the same usability test as in FindMissingRequiredInformation. Any failure drops
        // the whole table rather than individual rows.
        IReadOnlyList<DetailProductionSizeRow> sizeRows = facts.Conflicts.Any(conflict =>
                conflict.Field.Equals("size_table", StringComparison.OrdinalIgnoreCase)
                || conflict.Field.StartsWith("size_table[", StringComparison.OrdinalIgnoreCase)
                || conflict.Field.Contains("尺码", StringComparison.OrdinalIgnoreCase))
            || facts.SizeTable.Count == 0
            || facts.SizeTable.Count > template.MaxSizeRows
            || !facts.SizeTable.All(row => HasUsableEvidence(row.Size, input)
                && row.Measurements.Count > 0
                && row.Measurements.Count <= template.MaxMeasurements
                && row.Measurements.All(cell => !string.IsNullOrWhiteSpace(cell.Key) && HasUsableEvidence(cell.Value, input)))
            ? Array.Empty<DetailProductionSizeRow>()
            : facts.SizeTable;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only these seven fields are emitted, so other required fields named by a template never
        // reach the draft. Accepted values are trimmed.
        foreach (var field in new[] { "product_name", "product_code", "composition", "filling_composition", "selling_points", "detail_features", "size_unit" })
        {
            if (!HasFieldConflict(facts.Conflicts, field)
                && facts.Fields.TryGetValue(field, out var value)
                && HasUsableEvidence(value, input))
            {
                fields[field] = value.Value.Trim();
            }
        }
        var modelIds = roles.Where(role => role.Role == "model").Select(role => role.ImageId).ToArray();
        var lookIds = roles.Where(role => role.Role == "look").Select(role => role.ImageId).ToArray();
        var detailIds = roles.Where(role => DetailRoles.Contains(role.Role)).Select(role => role.ImageId).ToArray();
        // A missing product name leaves both name and copy_title empty.
        var name = fields.GetValueOrDefault("product_name", string.Empty);
        var draft = new
        {
            name,
            copy_title = name,
            hero_id = selectedHero.ImageId,
            product_code = fields.GetValueOrDefault("product_code", string.Empty),
            composition = fields.GetValueOrDefault("composition", string.Empty),
            material_composition = fields.GetValueOrDefault("composition", string.Empty),
            filling_composition = fields.GetValueOrDefault("filling_composition", string.Empty),
            selling_points = fields.GetValueOrDefault("selling_points", string.Empty),
            detail_features = fields.GetValueOrDefault("detail_features", string.Empty),
            size_unit = sizeRows.Count > 0 ? fields.GetValueOrDefault("size_unit", string.Empty) : string.Empty,
            colors = colors.Select(color => new { name = color.Name.Value, image_id = color.ImageId }).ToArray(),
            size_table = sizeRows.Select(row => new
            {
                size = row.Size.Value,
                measurements = row.Measurements.ToDictionary(cell => cell.Key, cell => cell.Value.Value, StringComparer.Ordinal),
            }).ToArray(),
            model_ids = modelIds,
            main_model_ids = modelIds.Length > 0 ? modelIds : [selectedHero.ImageId],
            look_ids = lookIds,
            detail_ids = detailIds,
            source_image_roles = roles.Select(role => new
            {
                image_id = role.ImageId,
                source_path = Path.GetFileName(sourceImages[role.ImageId].SourcePath),
                scene = role.Role,
                sort_order = role.Order,
            }).ToArray(),
        };
        var recipe = new
        {
            template_id = template.Id,
            layout_id = template.LayoutId,
            template_name = template.Name,
            brand = template.Brand,
            width = template.Width,
            section_gap = 80,
            inner_pad = 5,
            margin_tol = 0.75,
            bg = "#ffffff",
            text_color = "#111111",
            sub_color = "#888888",
            modules = template.LayoutId == "hu-original-v1"
                ? new[] { "hero", "details", "looks", "information", "size", "models" }
                : new[] { "hero", "colors", "copy", "information", "looks", "size", "details", "models" },
            need_cutout = true,
            models_prefer = string.Empty,
            auto_slice = true,
            bg_color = "#eeeeec",
            logo_position = "top-left",
            logo_text = "DETAIL",
        };
        // Copy blocks start empty, and the selling points repeat the draft's value.
        var copy = new
        {
            blocks = Array.Empty<object>(),
            selling_points = fields.GetValueOrDefault("selling_points", string.Empty),
        };
        var data = new
        {
            recipe,
            draft,
            copy,
            // 模型不得提供图片文件名：这里只从导入时记录的图片映射得出规范路径。
            image_paths = input.Images.ToDictionary(image => image.ImageId, image => image.ForLayout(), StringComparer.Ordinal),
        };
        // The anonymous object is serialized and reparsed with default options, so property names
        // stay as written. Clone keeps the element valid after the document is disposed.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(data));
        return document.RootElement.Clone();
    }

    private static bool HasFieldConflict(IReadOnlyList<DetailProductionConflict> conflicts, string field)
        => conflicts.Any(conflict => conflict.Field.Equals(field, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A conflict on "colors" or "color" excludes every colour, while "color:&lt;name&gt;" excludes
    /// only colours with that name, compared case-insensitively.
    /// </summary>
    private static bool HasColorConflict(IReadOnlyList<DetailProductionConflict> conflicts, string colorName)
        => conflicts.Any(conflict => conflict.Field.Equals("colors", StringComparison.OrdinalIgnoreCase)
            || conflict.Field.Equals("color", StringComparison.OrdinalIgnoreCase)
            || conflict.Field.Equals($"color:{colorName}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A value counts when at least one evidence item has a non-empty quote and either appears as
    /// an ordinal substring of a matching input document, names an input image, or is a "USER"
    /// entry on a user-confirmed value. An id that matches a document always takes the document
    /// branch. Document file ids must be distinct, otherwise ToDictionary throws.
    /// </summary>
    private static bool HasUsableEvidence(DetailProductionValue value, DetailProductionFolderInput input)
    {
        if (value is null || string.IsNullOrWhiteSpace(value.Value) || value.Evidence.Count == 0)
        {
            return false;
        }
        var documents = input.Documents.ToDictionary(document => document.FileId, StringComparer.Ordinal);
        var imageIds = input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        return value.Evidence.Any(evidence => documents.TryGetValue(evidence.SourceId, out var source)
              ? evidence.Quote.Length > 0 && source.Text.Contains(evidence.Quote, StringComparison.Ordinal)
              : (imageIds.Contains(evidence.SourceId) && evidence.Quote.Length > 0)
                  || (evidence.SourceId == "USER" && value.UserConfirmed && evidence.Quote.Length > 0));
    }

    /// <summary>
    /// Any role outside these twelve fails role validation in both FindMissingRequiredInformation
    /// and Build.
    /// </summary>
    private static readonly HashSet<string> AllowedRoles = new(StringComparer.Ordinal)
    {
        "hero", "color", "look", "detail", "model", "fabric", "hood", "zipper", "edge", "size_chart", "hangtag", "other",
    };

    /// <summary>
    /// These five kinds count toward the four-detail limit and fill the "detail" slot.
    /// </summary>
    private static readonly HashSet<string> DetailRoles = new(StringComparer.Ordinal)
    {
        "detail", "fabric", "hood", "zipper", "edge",
    };
}
