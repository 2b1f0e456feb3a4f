// Stands in for the cloud backend's product (garment) library, which cannot be had here: products,
// their records (kind ASSET for uploaded files, other kinds as posted), asset files and previews,
// cover choices and soft deletion; plus the gate in front of the server-side AI operations, which
// the cloud bills: refused for want of balance like every billed job; with a balance (a test's)
// the stand-in says it runs no AI model (501), as it does not.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public static partial class StandInServer
{
    /// <summary>Server-side AI operations: billed by the cloud, so refused while the balance is 0.</summary>
    static readonly Regex[] BilledOperations =
    [
        new(@"^garments/[^/]+/(style-analyses|look-boards|look-videos|attributes/recognize|look-director-sessions)$"),
        new(@"^garments/[^/]+/look-director-sessions/[^/]+/looks/\d+$"),
        new(@"^garments/[^/]+/material-packages/(prepare|[^/]+/extract|[^/]+/generate)$"),
        new(@"^garments/[^/]+/operations/[^/]+/resume$"),
        new(@"^style-favorites/[^/]+/apply$"),
        new(@"^group-style-batches(/[^/]+/(continue|resume)|/[^/]+/items/[^/]+/retry)?$"),
        new(@"^supplier-import/analyze$"),
        new(@"^style-library/[^/]+/(match-batches|generated-outfits)$"),
        new(@"^style-library/recipe-batches/[^/]+/continue$"),
        new(@"^video-workflows/(narrations|bgm/separate|jobs)$"),
        new(@"^model-portraits$"),
        new(@"^video-workflows/[^/]+/(produce|analyze|audio)$"),
        new(@"^video-workflows/my-voices/[^/]+/preview$"),
        new(@"^print-center/(calibration/analyze|jobs|jobs/batch|reference-analysis)$"),
        new(@"^live-video/jobs$"),
    ];

    static bool IsBilled(string method, string path) => method == "POST" && BilledOperations.Any(r => r.IsMatch(path));

    static string Garment(Call c, string id) => "garments/" + id;

    static JsonObject AssetRecord(string garment, string id, string assetType, string sha, string mime, long size, Call c, string key)
    {
        var payload = new JsonObject { ["asset_type"] = assetType, ["sha256"] = sha, ["mime"] = mime, ["size"] = size };
        foreach (var name in new[] { "source_color_names", "origin_garment_id", "origin_asset_id" })
            if (c.Q(name) is { Length: > 0 } v) payload[name] = v;
        var now = Now();
        return new JsonObject
        {
            ["id"] = id, ["record_id"] = id, ["asset_id"] = id, ["garment_id"] = garment, ["kind"] = "ASSET", ["payload"] = payload,
            ["parent_id"] = c.Q("parent_id"), ["source_ids"] = new JsonArray(c.Query["source_ids"].Where(s => !string.IsNullOrEmpty(s)).Select(s => (JsonNode)s!).ToArray()),
            ["key"] = key, ["deleted"] = false, ["created_at"] = now, ["updated_at"] = now, ["_blob"] = sha, ["_mime"] = mime,
        };
    }

    static async Task<IResult> UploadAsset(State state, Call c, string assetType)
    {
        var scope = c.User!.Scope;
        var garment = c["g"];
        if (state.Store.Get(scope, Garment(c, garment)) is null) return Detail(404, "商品不存在。");
        var key = c.Q("idempotency_key") ?? "";
        if (key.Length > 0)
            foreach (var (_, record) in state.Store.Children(scope, Garment(c, garment) + "/records"))
                if (Text(record, "key") == key && record["deleted"]?.GetValueKind() != JsonValueKind.True) return Json(DocumentStore.Public(record));
        var (_, blob, mime) = await ReadAsync(state, c);
        if (blob is null) return Detail(400, "没有收到文件。");
        var id = Guid.NewGuid().ToString("N");
        var size = state.Store.ReadBlob(blob)!.LongLength;
        var document = AssetRecord(garment, id, assetType, blob, mime!, size, c, key);
        return Json(DocumentStore.Public(state.Store.Put(scope, $"{Garment(c, garment)}/records/{id}", document)));
    }

    static void GarmentRoutes(List<Route> list, State state)
    {
        Add(list, "POST", "/cloud/garments", true, async c =>
        {
            var body = await c.JsonAsync();
            var id = Text(body, "id") ?? Guid.NewGuid().ToString("N");
            if (state.Store.Get(c.User!.Scope, "garments/" + id) is { } existing) return Json(DocumentStore.Public(existing));
            var now = Now();
            var garment = new JsonObject
            {
                ["id"] = id, ["record_id"] = id, ["garment_id"] = id, ["name"] = Text(body, "name") ?? "", ["target_scope"] = Text(body, "targetScope"),
                ["group_id"] = Text(body, "groupId"), ["archived"] = false, ["deleted"] = false, ["created_at"] = now, ["updated_at"] = now,
                ["owner_subaccount_id"] = c.User.SubaccountId,
            };
            return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "garments/" + id, garment)));
        });
        Add(list, "PATCH", "/cloud/garments/{g}", true, async c =>
        {
            var body = await c.JsonAsync();
            if (state.Store.Get(c.User!.Scope, "garments/" + c["g"]) is not { } garment) return Detail(404, "商品不存在。");
            if (Text(body, "name") is { } name) garment["name"] = name;
            if (body.ContainsKey("targetScope")) garment["target_scope"] = Text(body, "targetScope");
            if (body.ContainsKey("groupId")) garment["group_id"] = Text(body, "groupId");
            if (body["archived"] is { } archived) garment["archived"] = archived.DeepClone();
            garment["updated_at"] = Now();
            return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "garments/" + c["g"], garment)));
        });
        // A product's attributes: what was saved, else none yet.
        Add(list, "GET", "/cloud/garments/{g}/attributes", true, c =>
        {
            if (state.Store.Get(c.User!.Scope, "garments/" + c["g"]) is null) return Task.FromResult(Detail(404, "商品不存在。"));
            var saved = state.Store.Get(c.User.Scope, $"garments/{c["g"]}/attributes");
            return Task.FromResult(Json(saved is null ? new JsonObject { ["attributes"] = new JsonObject(), ["report"] = null } : DocumentStore.Public(saved)));
        });
        // Reviewed sources (AttributeEditor): each review sets its record's use, view and colours, which the program reads from the payload.
        Add(list, "PATCH", "/cloud/garments/{g}/source-reviews", true, async c =>
        {
            var scope = c.User!.Scope;
            if (state.Store.Get(scope, "garments/" + c["g"]) is null) return Detail(404, "商品不存在。");
            var body = await c.JsonAsync();
            foreach (var review in (body["reviews"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var path = $"garments/{c["g"]}/records/{Text(review, "source_id")}";
                if (state.Store.Get(scope, path) is not { } record || record["payload"] is not JsonObject payload) continue;
                payload["source_material_type"] = Text(review, "kind");
                payload["source_view"] = Text(review, "view");
                payload["source_color_names"] = review["colors"]?.DeepClone();
                // A front product image is the garment's primary material candidate (MainWindow.GarmentCatalog.cs PrepareReferencesAsync).
                payload["primary_material_candidate"] = Text(review, "kind") == "PRODUCT_SOURCE" && Text(review, "view") == "FRONT" ? new JsonObject { ["record_id"] = Text(record, "id") } : null;
                record["updated_at"] = Now();
                state.Store.Put(scope, path, record);
            }
            return Json(new JsonObject { ["ok"] = true });
        });
        // The outfit-plan (look director) protocol the cloud speaks, with its prices from prices.json
        // ("cloud/look-director-plan", "cloud/look-director-image"); the plan itself is billed (refused for want of balance).
        Add(list, "GET", "/cloud/garments/{g}/styling-capabilities", true, c =>
        {
            if (state.Store.Get(c.User!.Scope, "garments/" + c["g"]) is null) return Task.FromResult(Detail(404, "商品不存在。"));
            return Task.FromResult(Json(new JsonObject
            {
                ["lookDirectorVersion"] = 2, ["role_protocol"] = "look-roles-single-v2", ["planning_model"] = "qwen3.8-flash",
                ["planning_price_cent"] = UnitPrice(state, "cloud", "look-director-plan", "")["pricePerCallCent"]!.GetValue<int>(),
                ["image_price_cent"] = UnitPrice(state, "cloud", "look-director-image", "")["pricePerCallCent"]!.GetValue<int>(),
                ["max_looks_per_plan"] = 6,
            }));
        });
        Add(list, "POST", "/cloud/garments/{g}/assets/presign", true, async c =>
        {
            if (state.Store.Get(c.User!.Scope, "garments/" + c["g"]) is null) return Detail(404, "商品不存在。");
            var body = await c.JsonAsync();
            body["mime"] ??= "application/octet-stream";
            var answer = Presign(state, c, c.User.AccountId, body, "/cloud/uploads/files");
            answer.Remove("headers");
            return Json(answer);
        });
        Add(list, "POST", "/cloud/garments/{g}/assets", true, c => UploadAsset(state, c, c.Q("asset_type") ?? "PRODUCT_SOURCE"));
        Add(list, "POST", "/cloud/garments/{g}/catalog-references", true, c => UploadAsset(state, c, "CATALOG_REFERENCE"));
        Add(list, "GET", "/cloud/garments/{g}/assets/{a}/file", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, $"garments/{c["g"]}/records/{c["a"]}") is { } r && r["_blob"] is not null ? Bytes(state, r, null) : Detail(404, "素材不存在。")));
        Add(list, "GET", "/cloud/garments/{g}/assets/{a}/thumbnail", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, $"garments/{c["g"]}/records/{c["a"]}") is { } r && r["_blob"] is not null ? Bytes(state, r, Thumbnails.Edge(c)) : Detail(404, "素材不存在。")));
        Add(list, "GET", "/cloud/garments/{g}/thumbnail", true, c =>
        {
            var scope = c.User!.Scope;
            if (state.Store.Get(scope, "garments/" + c["g"]) is not { } garment) return Task.FromResult(Detail(404, "商品不存在。"));
            var records = state.Store.Children(scope, $"garments/{c["g"]}/records").Select(x => x.Document)
                .Where(r => r["_blob"] is not null && r["deleted"]?.GetValueKind() != JsonValueKind.True && (r["_mime"]?.GetValue<string>() ?? "").StartsWith("image/")).ToList();
            var cover = records.FirstOrDefault(r => Text(r, "id") == Text(garment, "cover_asset_id")) ?? records.FirstOrDefault();
            return Task.FromResult(cover is null ? Detail(404, "商品还没有图片。") : Bytes(state, cover, Thumbnails.Edge(c)));
        });
        Add(list, "DELETE", "/cloud/garments/{g}/assets/{a}", true, c => Task.FromResult(SetDeleted(state, c, true)));
        Add(list, "POST", "/cloud/garments/{g}/assets/{a}/restore", true, c => Task.FromResult(SetDeleted(state, c, false)));
        Add(list, "DELETE", "/cloud/garments/{g}/assets/{a}/permanent", true, c =>
            Task.FromResult(state.Store.Delete(c.User!.Scope, $"garments/{c["g"]}/records/{c["a"]}") ? Json(new JsonObject { ["ok"] = true, ["id"] = c["a"] }) : Detail(404, "素材不存在。")));
        Add(list, "PATCH", "/cloud/garments/{g}/cover", true, async c =>
        {
            var body = await c.JsonAsync();
            if (state.Store.Get(c.User!.Scope, "garments/" + c["g"]) is not { } garment) return Detail(404, "商品不存在。");
            if (state.Store.Get(c.User.Scope, $"garments/{c["g"]}/records/{Text(body, "source")}") is null) return Detail(404, "素材不存在。");
            garment["cover_asset_id"] = Text(body, "source"); garment["updated_at"] = Now();
            return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "garments/" + c["g"], garment)));
        });
        Add(list, "PATCH", "/cloud/garments/{g}/model-cover", true, async c =>
        {
            var body = await c.JsonAsync();
            var path = $"garments/{c["g"]}/records/{Text(body, "asset")}";
            if (state.Store.Get(c.User!.Scope, path) is not { } record) return Detail(404, "素材不存在。");
            record["payload"]!["is_model_cover"] = body["selected"]?.GetValue<bool>() ?? true; record["updated_at"] = Now();
            return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, path, record)));
        });
        // A product's group-style activity: the batches that ran for it (none can without a balance) and the failures dismissed.
        Add(list, "GET", "/cloud/group-style-batches/garment-activity/{g}", true, c =>
        {
            var scope = c.User!.Scope;
            var items = state.Store.Children(scope, "group-style-batches").Select(x => x.Document)
                .Where(b => (b["selectedGarmentIds"] as JsonArray)?.Any(x => x?.ToString() == c["g"]) == true || Text(b, "sourceGarment") == c["g"])
                .Select(b => (JsonNode)DocumentStore.Public(b)).ToArray();
            var dismissed = state.Store.Get(scope, $"group-style-batches/garment-activity/{c["g"]}")?["dismissed_operation_ids"]?.DeepClone() ?? new JsonArray();
            return Task.FromResult(Json(new JsonObject { ["items"] = new JsonArray(items), ["dismissed_operation_ids"] = dismissed }));
        });
        Add(list, "POST", "/cloud/group-style-batches/garment-activity/{g}/dismiss-failed", true, async c =>
        {
            var body = await c.JsonAsync();
            var path = $"group-style-batches/garment-activity/{c["g"]}";
            var doc = state.Store.Get(c.User!.Scope, path) ?? new JsonObject { ["dismissed_operation_ids"] = new JsonArray() };
            var ids = (JsonArray)doc["dismissed_operation_ids"]!;
            foreach (var id in (body["operations"] as JsonArray)?.Select(x => x?.ToString()) ?? [])
                if (id is not null && !ids.Any(x => x?.ToString() == id)) ids.Add(id);
            state.Store.Put(c.User.Scope, path, doc);
            return Json(new JsonObject { ["dismissed_operation_ids"] = ids.DeepClone() });
        });
        Add(list, "GET", "/cloud/garments/{g}/operation-requests/{key}", true, c =>
        {
            var scope = c.User!.Scope;
            var found = state.Store.Children(scope, $"garments/{c["g"]}/records").Select(x => x.Document)
                .Concat(state.Store.Children(scope, $"garments/{c["g"]}/style-analyses").Select(x => x.Document))
                .Concat(state.Store.Children(scope, $"garments/{c["g"]}/look-boards").Select(x => x.Document))
                .FirstOrDefault(d => Text(d, "key") == c["key"] || Text(d, "idempotency_key") == c["key"]);
            return Task.FromResult(found is null ? Json(new JsonObject { ["found"] = false }) : Json(DocumentStore.Public(found)));
        });
    }

    static IResult SetDeleted(State state, Call c, bool deleted)
    {
        var path = $"garments/{c["g"]}/records/{c["a"]}";
        if (state.Store.Get(c.User!.Scope, path) is not { } record) return Detail(404, "素材不存在。");
        record["deleted"] = deleted; record["updated_at"] = Now();
        return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, path, record)));
    }
}
