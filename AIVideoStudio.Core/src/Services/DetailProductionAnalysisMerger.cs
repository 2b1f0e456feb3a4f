/*
 * Combines product facts from several analysis batches into one set, carries a user's edits over
 * onto a newer analysis, and can clear confirmation flags so the edits get reviewed again. Merge
 * groups each kind of fact across batches and passes every disagreement through MergeValues, which
 * appends to one conflicts list shared by every step. PreserveUserEdits treats a value as
 * user-entered when any of its evidence has source "USER". It keeps that value over the candidate,
 * and RecordFieldConflict logs a conflict when the candidate's text differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionAnalysisMerger
{
    /// <summary>
    /// Returns a copy of facts in which only Fields is replaced. Either argument being null throws
    /// ArgumentNullException.
    /// </summary>
    public static DetailProductionFacts WithFolderNameFallback(DetailProductionFacts facts, DetailProductionFolderInput input)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(input);
        return facts with { Fields = WithFolderNameFallback(facts.Fields, input.SuggestedName) };
    }

    private static Dictionary<string, DetailProductionValue> WithFolderNameFallback(
        IReadOnlyDictionary<string, DetailProductionValue> fields,
        string suggestedName)
    {
        // Copies into a new ordinal dictionary, so the caller's dictionary is never modified.
        var merged = fields.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // An existing product_name is kept even when its value is blank. A null, empty or
        // whitespace-only suggestion adds nothing.
        if (merged.ContainsKey("product_name") || string.IsNullOrWhiteSpace(suggestedName)) return merged;
        var name = suggestedName.Trim();
        // The "USER" evidence source makes IsUserValue report this name as a user edit, so
        // PreserveUserEdits carries it over. For example, " Shirt " is stored as "Shirt".
        merged["product_name"] = new DetailProductionValue(name, [new DetailProductionEvidence("USER", name)], true);
        return merged;
    }

    public static DetailProductionFacts Merge(
        IEnumerable<DetailProductionFacts> results,
        IReadOnlyList<DetailProductionBatch> batches,
        DetailProductionFolderInput input)
    {
        // Materialized once because the results are enumerated many times below.
        var all = results.ToArray();
        // Only the counts are compared. Results are not matched to particular batches.
        if (all.Length != batches.Count) throw new InvalidOperationException("分析批次结果不完整。");
        var fields = new Dictionary<string, DetailProductionValue>(StringComparer.Ordinal);
        // Conflicts already reported by the batches come first; every later merge step appends to
        // this same list.
        var conflicts = all.SelectMany(result => result.Conflicts).ToList();
        // A key reported by only one batch still goes through MergeValues, but a single value
        // never produces a conflict.
        foreach (var group in all.SelectMany(result => result.Fields).GroupBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var values = group.Select(pair => pair.Value).ToArray();
            fields[group.Key] = MergeValues(group.Key, values, conflicts);
        }
        // The fallback runs after merging, so a product name from any batch wins over the folder's
        // suggested name.
        fields = WithFolderNameFallback(fields, input.SuggestedName);
        var rows = new Dictionary<string, Dictionary<string, DetailProductionValue>>(StringComparer.Ordinal);
        // Rows are keyed by the exact size text. For example, if batches report chest 50 and then
        // 52 for size "M", the later value is merged with the kept 50. That records a conflict,
        // keeps 50 and combines both evidence lists.
        foreach (var row in all.SelectMany(result => result.SizeTable))
        {
            var size = row.Size.Value;
            if (!rows.TryGetValue(size, out var measurements))
            {
                measurements = new Dictionary<string, DetailProductionValue>(StringComparer.Ordinal);
                rows.Add(size, measurements);
            }
            foreach (var measure in row.Measurements)
            {
                if (measurements.TryGetValue(measure.Key, out var previous))
                {
                    measurements[measure.Key] = MergeValues($"size_table[{size}].{measure.Key}", [previous, measure.Value], conflicts);
                }
                else measurements.Add(measure.Key, measure.Value);
            }
        }
        // The size's evidence comes only from the first row seen with that size text; it is not
        // combined across batches.
        var sizes = rows.Select(pair => new DetailProductionSizeRow(
            new DetailProductionValue(pair.Key, all.SelectMany(result => result.SizeTable).First(row => row.Size.Value == pair.Key).Size.Evidence, false),
            pair.Value)).ToArray();
        // Colors are deduplicated by name, ignoring case. The first occurrence wins and no
        // conflict is recorded, even if the duplicates point at different images.
        var colors = all.SelectMany(result => result.Colors).GroupBy(item => item.Name.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToArray();
        // A batch with null Attributes counts as having none. Names are grouped ignoring case, and
        // the group key keeps the first spelling seen.
        var attributes = all.SelectMany(result => result.Attributes ?? Array.Empty<DetailProductionAttribute>())
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DetailProductionAttribute(
                group.Key,
                MergeValues($"attributes[{group.Key}]", group.Select(item => item.Value).ToArray(), conflicts)))
            .ToArray();
        // Grouping ignores case but MergeValues compares text ordinally, so "m" and "M" end up as
        // one sale size and also record a conflict.
        var saleSizes = all.SelectMany(result => result.SaleSizes ?? Array.Empty<DetailProductionValue>())
            .GroupBy(item => item.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => MergeValues($"sale_sizes[{group.Key}]", group.ToArray(), conflicts))
            .ToArray();
        // Roles are not deduplicated, so an image reported by several batches appears once per
        // batch in the result.
        var roles = all.SelectMany(result => result.ImageRoles).ToArray();
        foreach (var imageRole in roles.GroupBy(role => role.ImageId, StringComparer.Ordinal))
        {
            // Role and color name are compared together. For example, "MAIN|Red" against
            // "MAIN|Blue" flags the image even though the role matches.
            if (imageRole.Select(role => role.Role + "|" + role.ColorName).Distinct(StringComparer.Ordinal).Count() > 1)
            {
                conflicts.Add(new DetailProductionConflict(
                    "image:" + imageRole.Key,
                    "同一图片被识别为不同角色。",
                    Array.Empty<string>()));
            }
        }
        var docs = all.SelectMany(result => result.CoveredDocuments).Distinct(StringComparer.Ordinal).ToArray();
        var coveredImages = all.SelectMany(result => result.CoveredImages).Distinct(StringComparer.Ordinal).ToArray();
        // Coverage is checked as exact set equality. Any id that is missing, or any extra id, adds
        // the corresponding message to missing.
        var completeDocs = input.Documents.Select(doc => doc.FileId).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        var completeImages = input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        var missing = all.SelectMany(result => result.Missing).Distinct(StringComparer.Ordinal).ToList();
        if (!completeDocs.SetEquals(docs)) missing.Add("部分文档未覆盖完整");
        if (!completeImages.SetEquals(coveredImages)) missing.Add("部分商品图片未完成角色识别");
        // Roles are ordered by Order, and repeated missing messages are collapsed.
        return new DetailProductionFacts(fields, sizes, colors, roles.OrderBy(role => role.Order).ToArray(), missing.Distinct().ToArray(), conflicts,
            docs, coveredImages, attributes, saleSizes, null);
    }

    public static DetailProductionFacts PreserveUserEdits(
        DetailProductionFacts userFacts,
        DetailProductionFacts candidate,
        IReadOnlySet<string> validImageIds)
    {
        ArgumentNullException.ThrowIfNull(userFacts);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(validImageIds);
        // Starts from the candidate, so every field the user never entered takes the new analysis
        // value.
        var fields = candidate.Fields.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var conflicts = candidate.Conflicts.ToList();
        // User values are selected by their "USER" evidence, not by any confirmation flag.
        foreach (var (field, userValue) in userFacts.Fields.Where(pair => IsUserValue(pair.Value)))
        {
            RecordFieldConflict(field, userValue, candidate.Fields.GetValueOrDefault(field), conflicts);
            fields[field] = userValue;
        }
        // ToDictionary throws if the candidate has two rows with the same size text.
        var rows = candidate.SizeTable.ToDictionary(row => row.Size.Value, StringComparer.Ordinal);
        // A row is carried over when its size or any one of its measurements was user-entered.
        foreach (var userRow in userFacts.SizeTable.Where(row => IsUserValue(row.Size) || row.Measurements.Values.Any(IsUserValue)))
        {
            rows.TryGetValue(userRow.Size.Value, out var candidateRow);
            // Starts from the candidate row's measurements, so measurements the user did not edit
            // come from the new analysis. Measurements in the user row that are not user-entered
            // are dropped.
            var measurements = candidateRow?.Measurements.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
                ?? new Dictionary<string, DetailProductionValue>(StringComparer.Ordinal);
            foreach (var (field, userValue) in userRow.Measurements.Where(pair => IsUserValue(pair.Value)))
            {
                measurements.TryGetValue(field, out var candidateValue);
                RecordFieldConflict($"size_table[{userRow.Size.Value}].{field}", userValue, candidateValue, conflicts);
                measurements[field] = userValue;
            }
            // Uses the user's size if it is user-entered, otherwise the candidate's size, and if
            // there is no candidate row, the user row's size.
            var size = IsUserValue(userRow.Size) ? userRow.Size : candidateRow?.Size ?? userRow.Size;
            if (IsUserValue(userRow.Size))
                RecordFieldConflict($"size_table[{userRow.Size.Value}].size", userRow.Size, candidateRow?.Size, conflicts);
            // Keyed by the user row's size text, so the row either replaces the matching candidate
            // row or is added as a new one.
            rows[userRow.Size.Value] = new DetailProductionSizeRow(size, measurements);
        }
        var colors = candidate.Colors.ToList();
        // User colors whose image is not in validImageIds are skipped, and the candidate's entry
        // stays.
        foreach (var userColor in userFacts.Colors.Where(color => IsUserValue(color.Name) && validImageIds.Contains(color.ImageId)))
        {
            // Names are matched with ordinal equality here, unlike the case-insensitive grouping
            // in Merge.
            var candidateColor = candidate.Colors.FirstOrDefault(color => color.Name.Value == userColor.Name.Value);
            if (candidateColor is not null && candidateColor.ImageId != userColor.ImageId)
            {
                conflicts.Add(new DetailProductionConflict(
                    "color:" + userColor.Name.Value,
                    "人工选择的颜色图片与新分析候选不同，请核对。",
                    userColor.Name.Evidence.Concat(candidateColor.Name.Evidence).Select(item => item.SourceId).Distinct(StringComparer.Ordinal).ToArray()));
            }
            // Replacing the color moves it to the end of the list.
            colors.RemoveAll(color => color.Name.Value == userColor.Name.Value);
            colors.Add(userColor);
        }
        // The candidate's roles must have distinct ImageIds; otherwise ToDictionary throws.
        var roles = candidate.ImageRoles.ToDictionary(role => role.ImageId, StringComparer.Ordinal);
        // Roles are carried over based on the UserConfirmed flag, not on evidence.
        foreach (var userRole in userFacts.ImageRoles.Where(role => role.UserConfirmed && validImageIds.Contains(role.ImageId)))
        {
            if (roles.TryGetValue(userRole.ImageId, out var candidateRole)
                && (candidateRole.Role != userRole.Role || candidateRole.ColorName != userRole.ColorName))
            {
                conflicts.Add(new DetailProductionConflict(
                    "image:" + userRole.ImageId,
                    "人工确认的图片角色与新分析候选不同，请核对。",
                    new[] { userRole.ImageId }));
            }
            roles[userRole.ImageId] = userRole;
        }

        // The user's MainImageOrders win whenever they are not null.
        return candidate with
        {
            Fields = fields,
            SizeTable = rows.Values.OrderBy(row => row.Size.Value, StringComparer.Ordinal).ToArray(),
            Colors = colors,
            ImageRoles = roles.Values.OrderBy(role => role.Order).ToArray(),
            MainImageOrders = userFacts.MainImageOrders ?? candidate.MainImageOrders,
            Conflicts = conflicts.Distinct().ToArray()
        };
    }

    /// <summary>
    /// Only UserConfirmed is cleared, and evidence is left unchanged, so IsUserValue still reports
    /// these values as user-entered. Roles are rewritten only when they were confirmed.
    /// </summary>
    public static DetailProductionFacts MarkUserEditsForReview(DetailProductionFacts facts) => facts with
    {
        Fields = facts.Fields.ToDictionary(pair => pair.Key, pair => pair.Value with { UserConfirmed = false }, StringComparer.Ordinal),
        SizeTable = facts.SizeTable.Select(row => new DetailProductionSizeRow(
            row.Size with { UserConfirmed = false },
            row.Measurements.ToDictionary(pair => pair.Key, pair => pair.Value with { UserConfirmed = false }, StringComparer.Ordinal))).ToArray(),
        Colors = facts.Colors.Select(color => color with { Name = color.Name with { UserConfirmed = false } }).ToArray(),
        ImageRoles = facts.ImageRoles.Select(role => role.UserConfirmed ? role with { UserConfirmed = false } : role).ToArray()
    };

    /// <summary>
    /// The caller must pass at least one value, or distinct[0] throws. Every call in this class
    /// does.
    /// </summary>
    private static DetailProductionValue MergeValues(
        string field,
        IReadOnlyList<DetailProductionValue> values,
        List<DetailProductionConflict> conflicts)
    {
        // Groups by exact text. For example, "Cotton" and "cotton" are two groups, so a conflict
        // is recorded and "Cotton", if seen first, is returned with the evidence of both.
        var distinct = values.GroupBy(value => value.Value, StringComparer.Ordinal).ToArray();
        if (distinct.Length > 1)
        {
            conflicts.Add(new DetailProductionConflict(
                field,
                "不同分析批次或来源返回了不同值，需人工核对。",
                values.SelectMany(value => value.Evidence).Select(evidence => evidence.SourceId).Distinct(StringComparer.Ordinal).ToArray()));
        }
        return distinct[0].First() with { Evidence = values.SelectMany(value => value.Evidence).Distinct().ToArray() };
    }

    internal static bool IsUserValue(DetailProductionValue value) =>
        value.Evidence.Any(evidence => evidence.SourceId == "USER");

    internal static void RecordFieldConflict(
        string field,
        DetailProductionValue userValue,
        DetailProductionValue? candidateValue,
        List<DetailProductionConflict> conflicts)
    {
        // No conflict is recorded when the candidate lacks the value or has the same text,
        // compared ordinally.
        if (candidateValue is null || candidateValue.Value == userValue.Value) return;
        conflicts.Add(new DetailProductionConflict(
            field,
            "人工填写值与新分析候选不同，请核对；人工值已保留。",
            userValue.Evidence.Concat(candidateValue.Evidence).Select(item => item.SourceId).Distinct(StringComparer.Ordinal).ToArray()));
    }
}
