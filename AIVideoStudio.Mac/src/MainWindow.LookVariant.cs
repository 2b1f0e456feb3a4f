/*
 * Adds one generated look for the open garment. It reads the garment's stored record and builds
 * the request from board references, the selected or stored model and the styling model. It asks
 * the user to confirm the 50-point charge, then queues a single CLIENT_BOARD request through
 * StartBatch. The garment id and revision are captured up front and passed to CheckOwnership after
 * each awaited dialog.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        public async Task AddVariantAsync(JsonElement asset)
        {
            CheckProductGeneration();
            // Captured before any await, so the later ownership checks compare against the state
            // at the start of the call.
            var id = garment;
            var version = detailRevision;
            var record = records.FirstOrDefault(row => S(row, "asset_id") == id);
            var styleId = S(P(record), "style_id");
            if (styleId.Length == 0) throw new InvalidOperationException("搭配风格记录缺失，请刷新。");
            var source = CatalogBoardReferences.FromLook(id, record);
            // Sources come from board references first, then the record's source_ids array, then
            // the current primary sources.
            var sourcePaths = source?.Sources.ToArray() ?? (P(record).TryGetProperty("source_ids", out var sources)
                ? sources.EnumerateArray().Select(x => x.GetString()!).ToArray()
                : primarySources.ToArray());
            var businessSources = CloneCompanions(source?.Companions);
            var modelReference = SelectedModel;
            var styling = stylingModel;
            // The stored model reference is used only when no model is selected and its model_id
            // is non-empty.
            if (modelReference is null && P(record).TryGetProperty("model_reference", out var storedReference) && S(storedReference, "model_id").Length > 0)
                modelReference = new CloudGarmentClient.BoardModelReference(S(storedReference, "model_id"), S(storedReference, "photo_sha256"));
            var gender = stylingModel?.Gender ?? source?.Gender ?? S(P(record), "gender");
            if (gender.Length == 0) gender = "FEMALE";
            if (!await Dialog("新增一张搭配", Text("按当前大图的风格与商品组合新增1张 · 50分。", 16d, "#F2F3F5"), "GarmentAddVariantConfirm", "确认生成 · 50分", null)) return;
            CheckOwnership(id, version);
            // References are confirmed only when there are no source paths and no board reference;
            // the primary sources are then read again.
            if (sourcePaths.Length == 0 && source is null)
            {
                await ConfirmReferences();
                CheckOwnership(id, version);
                sourcePaths = primarySources.ToArray();
            }
            var look = styling?.SelectionLook;
            // The stored look is used only when a model reference exists but no styling model is
            // active.
            if (modelReference is not null && styling is null && P(record).TryGetProperty("model_look", out var storedLook) && storedLook.ValueKind == JsonValueKind.Object)
                look = JsonSerializer.Deserialize<ModelIdentityLook>(storedLook, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // The first string entry is used; any non-string entries are skipped.
            var sourceColor = P(record).TryGetProperty("source_color_names", out var colors) && colors.ValueKind == JsonValueKind.Array
                ? colors.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!).FirstOrDefault()
                : null;
            var productScope = S(P(record), "target_scope");
            // For example, roles [shoes, bottom, top] give "bottom"; Scope(product) is the last
            // fallback.
            if (productScope.Length == 0 && P(record).TryGetProperty("locked_products", out var products) && products.ValueKind == JsonValueKind.Array)
                productScope = products.EnumerateArray().Where(row => S(row, "role") == "top" || S(row, "role") == "bottom").Select(row => S(row, "role")).FirstOrDefault() ?? "";
            if (productScope.Length == 0) productScope = Scope(product);
            // Queues exactly one request with a fresh hyphen-free id and a length of 10 seconds.
            await StartBatch([new PendingRequest(id, "CLIENT_BOARD", Guid.NewGuid().ToString("N"), sourcePaths, 1, styleId,
                State: "READY", Target: productScope, Gender: gender, Seconds: 10, Companions: businessSources,
                ModelReference: modelReference, ClientModel: styling, ClientLook: look, SelectedColor: sourceColor)]);
        }
    }
}
