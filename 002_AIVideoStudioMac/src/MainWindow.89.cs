using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        public async Task EditDetailAsync()
        {
            itx.CheckOwnership(draft.Garment, version);
            if (saving) throw new InvalidOperationException("正在保存方案，请稍后。");
            var changes = new Dictionary<string, object>();
            foreach (var (field, box) in fields)
            {
                var current = baseline[field];
                object value;
                if (current is JsonArray)
                {
                    // Blank lines are dropped and entries trimmed before counting, so a box
                    // holding only whitespace gives zero items and fails the 1 to 12 rule.
                    var lines = (box.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (lines.Length < 1 || lines.Length > 12) throw new InvalidOperationException($"{DirectorLabel(field)}需要1至12项。");
                    value = lines;
                }
                else
                {
                    value = box.Text?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace((string)value)) throw new InvalidOperationException($"{DirectorLabel(field)}不能为空。");
                }
                // Values are compared by their JSON text, so a list edit counts as a change only
                // if the order or an entry differs; an unchanged field is left out of the request.
                if (current!.ToJsonString() != JsonSerializer.SerializeToNode(value)!.ToJsonString()) changes[field] = value;
            }
            var texts = (text.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Captions are optional, but there may be at most four, each no longer than 80
            // characters, with no repeats; the duplicate check compares the trimmed text exactly.
            if (texts.Length > 4 || texts.Any(t => t.Length > 80) || texts.Distinct().Count() != texts.Length) throw new InvalidOperationException("文字最多4句、每句80字，不能重复。");
            var items = original.TryGetProperty("locked_items", out var li) && li.ValueKind == JsonValueKind.Array
                ? li.EnumerateArray().Select(i => S(i, "item_id"))
                : Array.Empty<string>();
            if (background.SelectedIndex < 0 || framing.SelectedIndex < 0) throw new InvalidOperationException("请选择背景与构图。");
            // Supporting items are sent only for flat lay, with the current garment placed first
            // before the locked items.
            var newPlan = new { schema_version = 1, hide_model = true, background = backgrounds[background.SelectedIndex], framing = framings[framing.SelectedIndex], flat_lay = flat.IsChecked == true, supporting_item_ids = flat.IsChecked == true ? items.Prepend(draft.Garment).ToArray() : Array.Empty<string>(), text_allowlist = texts };
            var oldPlan = baseline["presentation_plan"]!;
            // Any difference in background, framing, flat lay or caption list replaces the whole
            // plan rather than sending only the changed keys.
            if (oldPlan["background"]?.GetValue<string>() != newPlan.background ||
                oldPlan["framing"]?.GetValue<string>() != newPlan.framing ||
                oldPlan["flat_lay"]?.GetValue<bool>() != newPlan.flat_lay ||
                !presentation.GetProperty("text_allowlist").EnumerateArray().Select(v => v.GetString()).SequenceEqual(texts))
                changes["presentation_plan"] = newPlan;
            // Nothing is sent when no field or plan setting changed, and the revision stays the
            // same.
            if (changes.Count == 0) return;
            // The flag and the disabled form stop a second save from starting while this one is
            // still waiting.
            saving = true;
            form.IsEnabled = false;
            try
            {
                var result = await itx.client.EditDirectorLookAsync(draft.Garment, draft.Operation, index, revision, changes, itx.lifetime.Token);
                // The save can finish after the user has switched garment or the detail has been
                // reloaded, so ownership is checked again before the result is applied locally.
                itx.CheckOwnership(draft.Garment, version);
                if (S(result, "operation_id") != draft.Operation)
                    throw new InvalidOperationException("方案保存结果与原任务编号不一致，请查询原方案后再生成。");
                // The baseline is updated only after the server accepts the edit, so a failed save
                // leaves the old values and the same changes are detected on the next attempt.
                foreach (var (key, value) in changes) baseline[key] = JsonSerializer.SerializeToNode(value);
                // The local revision advances by one for each accepted save and is passed to the
                // next edit.
                revision += 1;
                note.Text = $"已保存第{revision}版 · 人工调整，未再次AI审查。";
            }
            finally { saving = false; form.IsEnabled = true; }
        }
        public async Task AddVariantAsync(JsonElement asset)
        {
            CheckProductGeneration();
            var id = garment;
            var version = detailRevision;
            var record = records.FirstOrDefault(row => S(row, "asset_id") == id);
            var styleId = S(P(record), "style_id");
            if (styleId.Length == 0) throw new InvalidOperationException("搭配风格记录缺失，请刷新。");
            var source = CatalogBoardReferences.FromLook(id, record);
            var sourcePaths = source?.Sources.ToArray() ?? (P(record).TryGetProperty("source_ids", out var sources)
                ? sources.EnumerateArray().Select(x => x.GetString()!).ToArray()
                : primarySources.ToArray());
            var businessSources = CloneCompanions(source?.Companions);
            var modelReference = SelectedModel;
            var styling = stylingModel;
            if (modelReference is null && P(record).TryGetProperty("model_reference", out var storedReference) && S(storedReference, "model_id").Length > 0)
                modelReference = new CloudGarmentClient.BoardModelReference(S(storedReference, "model_id"), S(storedReference, "photo_sha256"));
            var gender = stylingModel?.Gender ?? source?.Gender ?? S(P(record), "gender");
            // An empty gender from the styling model, the board source and the record falls back
            // to female.
            if (gender.Length == 0) gender = "FEMALE";
            if (!await Dialog("新增一张搭配", Text("按当前大图的风格与商品组合新增1张 · 50分。", 16d, "#F2F3F5"), "GarmentAddVariantConfirm", "确认生成 · 50分", null)) return;
            // The confirmation dialog waits for the user, so the garment or detail may have
            // changed by the time it closes.
            CheckOwnership(id, version);
            // With no stored or derived sources, the user is asked to confirm references, and the
            // primary sources then become the input.
            if (sourcePaths.Length == 0 && source is null)
            {
                await ConfirmReferences();
                CheckOwnership(id, version);
                sourcePaths = primarySources.ToArray();
            }
            var look = styling?.SelectionLook;
            if (modelReference is not null && styling is null && P(record).TryGetProperty("model_look", out var storedLook) && storedLook.ValueKind == JsonValueKind.Object)
                look = JsonSerializer.Deserialize<ModelIdentityLook>(storedLook, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var sourceColor = P(record).TryGetProperty("source_color_names", out var colors) && colors.ValueKind == JsonValueKind.Array
                ? colors.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!).FirstOrDefault()
                : null;
            var productScope = S(P(record), "target_scope");
            // When the record has no target scope, the first locked product whose role is top or
            // bottom supplies it.
            if (productScope.Length == 0 && P(record).TryGetProperty("locked_products", out var products) && products.ValueKind == JsonValueKind.Array)
                productScope = products.EnumerateArray().Where(row => S(row, "role") == "top" || S(row, "role") == "bottom").Select(row => S(row, "role")).FirstOrDefault() ?? "";
            if (productScope.Length == 0) productScope = Scope(product);
            await StartBatch([new PendingRequest
            {
                Source = id,
                Kind = "CLIENT_BOARD",
                Key = Guid.NewGuid().ToString("N"),
                SourcePaths = sourcePaths,
                StyleId = styleId,
                Phase = "READY",
                Scope = productScope,
                Gender = gender,
                EmptyDetails = 10,
                Price = 1,
                Products = businessSources,
                ModelReference = modelReference,
                StylingModel = styling,
                Identity = look,
                SourceColors = sourceColor
            }]);
        }
    }
}
