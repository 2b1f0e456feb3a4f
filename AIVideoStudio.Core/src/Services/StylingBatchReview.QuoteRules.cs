/*
 * Checks batch styling quotes read from JSON previews and batch states, picks and checks color
 * selections, and validates outgoing requests before they are submitted. The small readers Text,
 * Number, TryPrice and Items turn missing or wrongly typed fields into an empty string, zero,
 * false or an empty array, so most checks end in a plain rejection. The workflow_version value
 * selects the pricing path. Version 2 requires planning and image costs that add up, through
 * ValidateWorkflowVersion, PlanningPrice, ItemCost and HasCompleteQuote, while legacy rows cost a
 * flat 50 cents each. Failures throw InvalidOperationException with a message meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>批量搭配的报价、选择与请求校验规则。</summary>
public static class StylingBatchReview
{
    /// <summary>第二次调用只接受服务器能明确证明未创建批次的响应；
    /// 任何未知错误都必须保留为“续查”，避免引导进入重复生成。</summary>
    public static bool IsDefiniteConfirmationRejection(HttpStatusCode status)
        => status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            or HttpStatusCode.NotFound
            or HttpStatusCode.UnprocessableEntity;

    /// <summary>
    /// Returns "" when the value is not an object, the key is absent, or the field is not a string,
    /// so callers compare against literals without null checks.
    /// </summary>
    public static string Text(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item)
        && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";

    /// <summary>
    /// Negative numbers are clamped to 0. Absent fields, non-numbers and values that do not fit
    /// Int32, such as 3.5, also read as 0.
    /// </summary>
    public static int Number(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item)
        && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? Math.Max(0, number) : 0;

    /// <summary>
    /// Unlike Number, a negative price gives false instead of being clamped, so callers should only
    /// read price when the result is true.
    /// </summary>
    public static bool TryPrice(JsonElement value, string key, out int price)
    {
        // Needed because the out parameter must be assigned even when the chain stops before
        // TryGetInt32.
        price = 0;
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(key, out var item)
            && item.ValueKind == JsonValueKind.Number
            && item.TryGetInt32(out price)
            && price >= 0;
    }
    /// <summary>仅版本2批次代表“规划+背景/姿态”完整生产工序。</summary>
    public static bool IsFullWorkflow(JsonElement value)
        => Number(value, "workflow_version") == 2;

    /// <summary>
    /// Used for payloads that are not version 2, so that an unversioned payload carrying planning
    /// fields is not treated as legacy. Three keys are checked at the top level, but only
    /// planning_cost_cent on items.
    /// </summary>
    private static bool HasFullWorkflowPricing(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        bool HasPrice(JsonElement item)
            => item.TryGetProperty("planning_price_cent", out _)
            || item.TryGetProperty("planning_cost_cent", out _)
            || item.TryGetProperty("sample_planning_cost_cent", out _);
        if (HasPrice(value) || Items(value).Any(item => item.TryGetProperty("planning_cost_cent", out _))) return true;
        return false;
    }

    /// <summary>提交后的批次状态必须明确版本，绝不可把未知版本，
    /// 或带有完整流程报价字段的批次当作旧版继续收费。</summary>
    /// <param name="expectedVersion">续查请求时必须与预检一致；0 表示不限定。</param>
    public static int ValidateWorkflowVersion(JsonElement value, int expectedVersion = 0)
    {
        // A missing or zero version counts as legacy version 1.
        var version = Number(value, "workflow_version");
        var effective = version == 0 ? 1 : version;
        // Example: with no version, no expected version and a top-level planning_cost_cent, the
        // check fails and the method throws. Version 3 is always rejected.
        if ((effective == 1 || effective == 2)
            && (expectedVersion == 0 || effective == expectedVersion)
            && (expectedVersion != 2 || version == 2)
            && (version != 0 || !HasFullWorkflowPricing(value)))
            return effective;
        throw new InvalidOperationException("原批次流程版本未确认，请刷新续查原批次；本次未提交生成。");
    }

    /// <summary>确认开始前再次以原始预检响应封闭报价。任一字段不是非负整数或合计对不上时拒绝确认。</summary>
    public static void ValidateContinuationPreview(JsonElement preview, int expectedVersion)
    {
        // Legacy previews need no totals check here.
        if (ValidateWorkflowVersion(preview, expectedVersion) != 2) return;
        // Only rows marked GENERATE are charged.
        var candidates = Items(preview)
            .Where(row => Text(row, "reason") == "GENERATE").ToArray();
        // ItemCost throws for incomplete or plan-pending rows, so the check can fail before any
        // totals are compared.
        var cost = candidates.Sum(row => ItemCost(preview, row));
        // Example: two rows, each with planning 30 and image 50, need a cost_cent of 160, a
        // planning total of 60 and an image total of 100. The long casts keep the sums from
        // overflowing.
        if (TryPrice(preview, "planning_cost_cent", out var planning)
            && TryPrice(preview, "image_cost_cent", out var images)
            && TryPrice(preview, "cost_cent", out var reported)
            && reported == cost
            && (long)planning + images == reported
            && candidates.Sum(row => (long)Number(row, "planning_cost_cent")) == planning
            && candidates.Sum(row => (long)Number(row, "image_cost_cent")) == images) return;
        throw new InvalidOperationException("原批次失败重试报价不完整，请重新免费预检并续查原请求。");
    }

    /// <summary>完整流程的规划单价。旧版返回 0；完整批次缺少规划价或成图单价不是五角时拒绝。</summary>
    public static int PlanningPrice(JsonElement value)
    {
        if (!IsFullWorkflow(value)) return 0;
        // The image price must be exactly 50, while the planning price may be any non-negative
        // integer.
        if (TryPrice(value, "planning_price_cent", out var planning)
            && TryPrice(value, "image_price_cent", out var images) && images == 50)
            return planning;
        throw new InvalidOperationException("完整搭配报价不完整，请重新免费预检；本次未提交生成。");
    }

    /// <summary>单行确认费用。旧版每行五角；完整批次要求规划费、成图费（精确五角）与总费
    /// 均为非负整数且相符，规划结果待定的行拒绝确认。</summary>
    public static int ItemCost(JsonElement preview, JsonElement item)
    {
        // The row's rules come from the preview's version, not from the row itself.
        if (IsFullWorkflow(preview))
        {
            // Example: planning 30 and image 50 need cost 80. The checked addition throws
            // OverflowException if the sum exceeds Int32.
            if (TryPrice(item, "planning_cost_cent", out var planning) && TryPrice(item, "image_cost_cent", out var image) && image == 50
                && TryPrice(item, "cost_cent", out var cost) && cost == checked(planning + image))
            {
                // A row whose planning outcome is still unknown is refused even when its prices
                // agree.
                if (Text(item, "stage") == "PLAN_UNKNOWN" || Text(item, "state") == "UNKNOWN")
                    throw new InvalidOperationException("原规划结果待确认，请续查原请求。");
                return cost;
            }
            throw new InvalidOperationException("此颜色报价不完整，请重新免费预检，勿重复提交。");
        }
        // Legacy rows read no fields from the row.
        return 50;
    }

    /// <summary>
    /// Sums ItemCost over the selected rows, and requires the selection to match the preview rows
    /// one to one.
    /// </summary>
    public static int SelectionCost(JsonElement preview, IReadOnlySet<string> selected)
    {
        var rows = Items(preview).Where(row => selected.Contains(GroupStyleSelection.Id(row))).ToArray();
        // Example: selecting {a, b} against a preview with only a gives 1 row instead of 2, and a
        // preview with a twice plus b gives 3 rows instead of 2. Both cases throw.
        if (rows.Length != selected.Count || rows.Select(GroupStyleSelection.Id).Distinct(StringComparer.Ordinal).Count() != selected.Count)
            throw new InvalidOperationException("所选颜色与预检不一致，请重新免费预检。");
        return rows.Sum(row => ItemCost(preview, row));
    }

    /// <summary>批次报价是否完整：完整批次的样图与剩余部分都须有相符的规划费、成图费和总费，
    /// 样品评审阶段的成图费还须与张数乘五角一致。</summary>
    public static bool HasCompleteQuote(JsonElement batch)
    {
        // A legacy batch is complete if it says version 1, or if it has no version and no
        // full-workflow pricing fields.
        if (!IsFullWorkflow(batch)) return Number(batch, "workflow_version") == 1 || !HasFullWorkflowPricing(batch);
        // Both the sample part and the remaining part need three valid prices with planning plus
        // image equal to the total.
        foreach (var prefix in new[] { "sample", "remaining" })
            if (!TryPrice(batch, $"{prefix}_planning_cost_cent", out var planning)
                || !TryPrice(batch, $"{prefix}_image_cost_cent", out var images)
                || !TryPrice(batch, $"{prefix}_cost_cent", out var total)
                || (long)planning + images != total)
                return false;
        // In review, the image costs must equal the count times 50. For example, sample_total 3
        // needs 150 and held 4 needs 200. Missing counts and costs both read as 0 and so match.
        if (Text(batch, "phase") == "REVIEW")
        {
            if (Number(batch, "sample_total") * 50L != Number(batch, "sample_image_cost_cent")
                || Number(batch, "held") * 50L != Number(batch, "remaining_image_cost_cent")) return false;
        }
        return true;
    }

    /// <summary>合并材料原因与错误文本：去除首尾空白、去掉空项和重复项后按行连接，只作纯文本显示。</summary>
    public static string SourceIssue(JsonElement item)
        => string.Join("\n", new[] { Text(item, "material_reason"), Text(item, "error") }
            .Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal));

    /// <summary>返回 <c>items</c> 数组各元素的副本；缺少该数组时返回空数组。</summary>
    public static JsonElement[] Items(JsonElement value)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().Select(x => x.Clone()).ToArray() : Array.Empty<JsonElement>();

    /// <summary>从批次状态的 <c>sample_selection_ids</c> 字段取出样品 ID 列表；
    /// 缺少该数组时返回空数组。</summary>
    public static string[] SampleIds(JsonElement value)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty("sample_selection_ids", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? ids.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray() : Array.Empty<string>();

    /// <summary>只有需要生成、且范围为四个合法值之一的颜色才可勾选。</summary>
    public static bool Eligible(JsonElement item)
        => Text(item, "reason") == "GENERATE" && Text(item, "target_scope") is "UPPER" or "LOWER" or "FULL_BODY" or "SET";

    /// <summary>默认选中可生成、且未标记为非默认颜色的行，按选择 ID 去重。</summary>
    public static string[] DefaultSelection(JsonElement preview)
        => Items(preview).Where(Eligible)
            .Where(row => !row.TryGetProperty("is_default_color", out var defaultColor) || defaultColor.ValueKind == JsonValueKind.True)
            .Select(GroupStyleSelection.Id).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>计算样图数量以及样图和剩余部分的费用；每张成图五角另加
    /// <paramref name="planningPriceCent"/>。样图数量须为 1 至 5，规划单价不得为负。</summary>
    public static StylingBatchQuote Quote(int total, int samples = 3, int planningPriceCent = 0)
    {
        if (total < 1 || samples is < 1 or > 5 || planningPriceCent < 0) throw new InvalidOperationException("请选择商品颜色、有效报价，样图数量为1至5张。");
        // With total 2 and samples 3, two samples are made and nothing remains.
        var first = Math.Min(total, samples);
        var unitCost = checked(planningPriceCent + 50);
        // Example: total 10, samples 3 and planning 30 give a unit of 80, a sample cost of 240 and
        // a remaining cost of 560. Overflow in these products throws.
        return checked(new StylingBatchQuote(total, first, first * unitCost, (total - first) * unitCost, planningPriceCent, 50));
    }

    /// <summary>仅当报价完整、服务器处于样品评审状态、样品指纹存在、仍有待生成部分、
    /// 样品 ID 不重复且数量与样品总数和成功数一致，
    /// 且每个样品都已显示并有成功保存的图片时，才允许批准。</summary>
    public static bool CanApprove(JsonElement batch, IReadOnlySet<string> displayedSamples)
    {
        // 所有条件都必须成立；只要状态不一致或指纹缺失，就拒绝批准。
        var sampleIds = SampleIds(batch);
        // Both sample_total and sample_succeeded must equal the ID count, so any failed sample
        // blocks approval. A held value above 0 means work remains after the samples.
        if (!HasCompleteQuote(batch) || Text(batch, "phase") != "REVIEW" || Text(batch, "sample_fingerprint") is not { Length: > 0 }
            || Number(batch, "held") <= 0 || sampleIds.Length == 0
            || sampleIds.Distinct(StringComparer.Ordinal).Count() != sampleIds.Length
            || Number(batch, "sample_total") != sampleIds.Length
            || Number(batch, "sample_succeeded") != sampleIds.Length) return false;
        // The items are copied once and reused for every sample ID.
        var items = Items(batch);
        // Each sample must have been shown to the user and match at least one item that is
        // SUCCEEDED with a non-empty asset_id.
        return sampleIds.All(id => displayedSamples.Contains(id)
            && items.Any(item => GroupStyleSelection.Id(item) == id && Text(item, "state") == "SUCCEEDED" && Text(item, "asset_id").Length > 0));
    }

    /// <summary>按匹配报告筛选预检结果，返回保留原始形状的新对象：
    /// 只保留报告选出的行并全部标为默认颜色，同时重算商品总数、可生成数量和费用。</summary>
    /// <param name="preview">原始批次预检响应。</param>
    /// <param name="report">匹配报告。</param>
    /// <param name="metric">用于筛选的差异指标。</param>
    /// <param name="grade">用于筛选的匹配等级。</param>
    public static JsonElement FilterReport(JsonElement preview, JsonElement report, string metric, string grade)
    {
        // StyleMatchPresentation.GenerationItems supplies the rows that are kept.
        var rows = StyleMatchPresentation.GenerationItems(preview, report, metric, grade);
        // Reparsing into a mutable node tree keeps every other top-level field of the preview.
        var json = JsonNode.Parse(preview.GetRawText())!.AsObject();
        var array = new JsonArray();
        foreach (var item in rows)
        {
            var row = JsonNode.Parse(item.GetRawText())!.AsObject();
            // Marking every kept row as default makes DefaultSelection pick all its eligible rows.
            row["is_default_color"] = true;
            array.Add(row);
        }
        // generate_count counts only eligible rows, while items keeps all the returned rows.
        var generate = rows.Count(Eligible);
        json["items"] = array;
        // Rows without a garment_id all read as "" and count as one garment.
        json["total"] = rows.Select(row => Text(row, "garment_id")).Distinct().Count();
        json["generate_count"] = generate;
        // Costs use the original preview's version rules, and ItemCost may throw here.
        json["cost_cent"] = rows.Where(Eligible).Sum(row => ItemCost(preview, row));
        return JsonSerializer.SerializeToElement(json);
    }

        /// <summary>确认前要求至少选中一个、且不重复的非空颜色 ID。</summary>
        public static void ValidateSelection(IReadOnlyList<string> selected)
    { if (selected.Count == 0 || selected.Any(string.IsNullOrWhiteSpace) || selected.Distinct(StringComparer.Ordinal).Count() != selected.Count) throw new InvalidOperationException("请勾选不重复的可生成商品颜色。"); }

    /// <summary>提交前校验批量搭配请求：重新搭配须绑定原图并使用完整流程；
    /// 须有风格、分组、有效策略、性别和流程版本；须有带 64 位十六进制 SHA-256 摘要的模特参考图；
    /// 搭配要求最多 4000 字、范围 1 至 4 个且不重复；锁定搭配品最多 8 件且不重复；
    /// 背景与构图须为支持的取值。</summary>
    public static void Validate(StylingBatchRequest request)
    {
        // A replacement must name a non-blank asset, use version 2 and use REGENERATE.
        if (request.ReplacesAssetId != null && (string.IsNullOrWhiteSpace(request.ReplacesAssetId) || request.EffectiveWorkflowVersion != 2 || request.Policy != "REGENERATE"))
            throw new InvalidOperationException("重新搭配必须绑定原图，并使用完整十角色流程。");
        if (string.IsNullOrWhiteSpace(request.SourceStyleId) || string.IsNullOrWhiteSpace(request.GroupId)
            || request.Policy is not "SKIP" and not "REGENERATE"
            || request.Gender is not "MALE" and not "FEMALE"
            || request.EffectiveWorkflowVersion is < 1 or > 2) throw new InvalidOperationException("请选择有效的风格、分组和搭配对象。");
        var reference = request.ModelReference;
        // The digest must be exactly 64 characters, and Uri.IsHexDigit accepts both upper- and
        // lower-case hex.
        if (reference is null || string.IsNullOrWhiteSpace(reference.ModelId)
            || reference.PhotoSha256 is not { Length: 64 } || !reference.PhotoSha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("批量搭配需要先选择有效的模特参考图。");
        var recipe = request.Recipe; var guidance = recipe?.Guidance;
        // There must be one to four scopes, each one of the four allowed values and none repeated.
        if (recipe is null || guidance is null || guidance.Length > 4000 || recipe.TargetScopes is not { Length: > 0 and <= 4 } scopes
            || scopes.Any(x => x is not ("UPPER" or "LOWER" or "FULL_BODY" or "SET")) || scopes.Distinct().Count() != scopes.Length)
            throw new InvalidOperationException("搭配要求最多4000字，请选择不重复的适用商品范围。");
        // The companion list must exist but may be empty. IDs are compared ordinally.
        if (recipe.CompanionItemIds is null || recipe.CompanionItemIds.Length > 8
            || recipe.CompanionItemIds.Any(string.IsNullOrWhiteSpace)
            || recipe.CompanionItemIds.Distinct(StringComparer.Ordinal).Count() != recipe.CompanionItemIds.Length)
            throw new InvalidOperationException("最多锁定8件不重复的已保存搭配品。");
        var presentation = recipe.PresentationPlan;
        // The presentation plan is optional, but when present both background and framing must be
        // listed values, because && binds tighter than ||.
        if (presentation is not null && presentation.Background is not ("plain_studio" or "clean_interior" or "simple_street")
            || presentation is not null && presentation.Framing is not ("centered_full_body" or "editorial_full_body"))
            throw new InvalidOperationException("请选择有效的背景和构图。");
    }

    /// <summary>专门验证 UI 确认请求的不变量（款式编号、批量编号、
    /// 预检指纹、1-5 样品数量以及被选中的颜色 ID）。</summary>
    public static void Validate(StylingBatchConfirmation request)
    {
        // The shared request checks run first, then the selection checks.
        Validate(request.Request());
        ValidateSelection(request.SelectedSelectionIds);
        // A replacement allows exactly one color and one sample.
        if (request.ReplacesAssetId != null && (request.SelectedSelectionIds.Length != 1 || request.SampleCount != 1))
            throw new InvalidOperationException("重新搭配一次只处理原款的一个颜色。");
        if (string.IsNullOrWhiteSpace(request.BatchId) || string.IsNullOrWhiteSpace(request.Fingerprint) || request.SampleCount is < 1 or > 5)
            throw new InvalidOperationException("批次需要固定编号、预检指纹和1至5张样图。");
    }

    /// <summary>商品可锁定的条件：已选不足 8 件、尚未被选中，且非配饰时其类别不与已选商品重复。</summary>
    public static bool CanLockItem(IEnumerable<StyleLibraryItem> selected, StyleLibraryItem item)
    { var values=selected.ToArray(); return values.Length < 8 && !values.Any(x=>x.ItemId==item.ItemId) && (item.Category=="ACCESSORY"||!values.Any(x=>x.Category==item.Category)); }
}
