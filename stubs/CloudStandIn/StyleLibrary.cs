// Stands in for the cloud backend's style library (private styles with their photos, cover,
// backgrounds, grooming board and linked accessories; the public styles an admin publishes from
// them), which cannot be had here. Pictures arrive as {sha256, mime, data_base64}, are checked
// against their SHA-256, kept by it and served back (?thumbnail=1 scaled down). Extracting a photo
// is an AI job the cloud bills: refused for want of balance.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    const int BackgroundLimit = 12;

    static string StylePath(Call c) => "style-library/styles/" + c["s"];

    static JsonObject NewStyle(string id, string name) => new()
    {
        ["style_id"] = id, ["name"] = name, ["summary"] = "", ["created_at"] = NowSeconds(), ["photos"] = new JsonArray(),
        ["linked_items"] = new JsonArray(), ["deleted_at"] = 0, ["analysis"] = null, ["analysis_price_cent"] = 20,
        ["item_policy"] = new JsonObject { ["name"] = "AUTO" }, ["analysis_v4_price_cent"] = null, ["lightweight_analysis_price_cent"] = null, ["backgrounds"] = new JsonArray(), ["background"] = null, ["grooming"] = null,
        ["cover"] = null, ["hero_photo_id"] = null, ["half_body_hero_photo_id"] = null,
    };

    /// <summary>The whole-style (group) analysis price, from prices.json ("cloud/style-group-analysis").</summary>
    static int AnalysisPrice(State state) => UnitPrice(state, "cloud", "style-group-analysis", "")["pricePerCallCent"]!.GetValue<int>();

    static JsonObject StyleView(JsonObject style, State? state)
    {
        var view = DocumentStore.Public(style);
        if (state is not null)
        {
            var price = AnalysisPrice(state);
            view["analysis_price_cent"] = price; view["analysis_v4_price_cent"] = price; view["lightweight_analysis_price_cent"] = price;
        }
        view["photo_count"] = (style["photos"] as JsonArray)?.Count ?? 0;
        return view;
    }

    /// <summary>The picture of a {sha256, mime, data_base64} body, stored; null with the reason when it does not match.</summary>
    static (string? Sha, string? Mime, string? Error) Picture(State state, JsonObject body)
    {
        byte[] data;
        try { data = Convert.FromBase64String(Text(body, "data_base64") ?? ""); }
        catch (FormatException) { return (null, null, "图片数据不是有效的 base64。"); }
        if (data.Length == 0) return (null, null, "没有收到图片。");
        var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        if (Text(body, "sha256") is { } claimed && !claimed.Equals(sha, StringComparison.OrdinalIgnoreCase)) return (null, null, "图片校验不一致，请重新上传。");
        state.Store.SaveBlob(data);
        return (sha, Text(body, "mime") ?? Media.Sniff(data, null), null);
    }

    static IResult Picture(State state, Call c, JsonNode? holder)
    {
        var sha = holder?["sha256"]?.GetValue<string>();
        var data = state.Store.ReadBlob(sha);
        if (data is null) return Detail(404, "图片不存在。");
        if (c.Q("thumbnail") == "1" && Thumbnails.Scale(data, 512) is { } small) return Results.Bytes(small, "image/jpeg");
        return Results.Bytes(data, holder?["mime"]?.GetValue<string>() ?? Media.Sniff(data, null));
    }

    /// <summary>The public entry published from the caller's style, if any.</summary>
    static JsonObject? PublicEntry(State state, Call c)
        => state.Store.Children("public", "style-library/public").Select(x => x.Document)
            .FirstOrDefault(p => Text(p, "source_style_id") == c["s"] && p["_owner"]?.GetValue<int>() == c.User!.AccountId);

    static JsonObject? Photo(JsonObject style, string photoId)
        => (style["photos"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(p => Text(p, "photo_id") == photoId);

    /// <summary>Runs a change on the signed-in account's style and answers the style.</summary>
    static Func<Call, Task<IResult>> OnStyle(State state, Func<Call, JsonObject, JsonObject, IResult?> change) => async c =>
    {
        var body = c.Http.Request.ContentLength is > 0 || c.IsJson ? await c.JsonAsync() : new JsonObject();
        lock (state.Gate)
        {
            if (state.Store.Get(c.User!.Scope, StylePath(c)) is not { } style) return Detail(404, "风格不存在。");
            if (change(c, style, body) is { } refusal) return refusal;
            var saved = state.Store.Put(c.User.Scope, StylePath(c), style);
            return c.Http.Items["answer"] is JsonObject answer ? Json(answer) : Json(StyleView(saved, state));
        }
    };

    static void StyleLibraryRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/style-library/styles", true, c => Task.FromResult(List(state, c.User!.Scope, "style-library/styles", c, shape: d => StyleView(d, state))));
        Add(list, "POST", "/cloud/style-library/styles", true, async c =>
        {
            var body = await c.JsonAsync();
            var id = Text(body, "style_id") ?? Guid.NewGuid().ToString("N");
            if (state.Store.Get(c.User!.Scope, "style-library/styles/" + id) is { } existing) return Json(StyleView(existing, state));
            return Json(StyleView(state.Store.Put(c.User.Scope, "style-library/styles/" + id, NewStyle(id, Text(body, "name") ?? "")), state));
        });
        Add(list, "GET", "/cloud/style-library/styles/{s}", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is { } s ? Json(StyleView(s, state)) : Detail(404, "风格不存在。")));
        Add(list, "PATCH", "/cloud/style-library/styles/{s}", true, OnStyle(state, (c, style, body) =>
        {
            if (Text(body, "name") is { } name) style["name"] = name;
            if (body["summary"] is JsonValue summary) style["summary"] = summary.DeepClone();
            return null;
        }));
        Add(list, "DELETE", "/cloud/style-library/styles/{s}", true, OnStyle(state, (c, style, body) => { style["deleted_at"] = NowSeconds(); return null; }));
        Add(list, "POST", "/cloud/style-library/styles/{s}/restore", true, OnStyle(state, (c, style, body) => { style["deleted_at"] = 0; return null; }));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/photos/{p}", true, OnStyle(state, (c, style, body) =>
        {
            var (sha, mime, error) = Picture(state, body);
            if (error is not null) return Detail(400, error);
            var photos = (JsonArray)style["photos"]!;
            var photo = Photo(style, c["p"]);
            if (photo is null) photos.Add(photo = new JsonObject { ["photo_id"] = c["p"], ["kind"] = "", ["summary"] = null, ["error"] = null, ["items"] = new JsonArray() });
            photo["sha256"] = sha; photo["mime"] = mime; photo["status"] = "PENDING";
            return null;
        }));
        Add(list, "DELETE", "/cloud/style-library/styles/{s}/photos/{p}", true, OnStyle(state, (c, style, body) =>
        {
            if (Photo(style, c["p"]) is not { } photo) return Detail(404, "照片不存在。");
            ((JsonArray)style["photos"]!).Remove(photo);
            if (Text(style, "hero_photo_id") == c["p"]) style["hero_photo_id"] = null;
            if (Text(style, "half_body_hero_photo_id") == c["p"]) style["half_body_hero_photo_id"] = null;
            return null;
        }));
        Add(list, "GET", "/cloud/style-library/styles/{s}/photos/{p}/image", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is { } s && Photo(s, c["p"]) is { } p ? Picture(state, c, p) : Detail(404, "照片不存在。")));
        Add(list, "POST", "/cloud/style-library/styles/{s}/hero", true, OnStyle(state, (c, style, body) =>
        {
            var photo = Text(body, "photo_id");
            if (photo is null || Photo(style, photo) is null) return Detail(404, "照片不存在。");
            style[Text(body, "slot") == "half" ? "half_body_hero_photo_id" : "hero_photo_id"] = photo;
            return null;
        }));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/photos/{p}/reference-scope", true, OnStyle(state, (c, style, body) =>
        {
            if (Photo(style, c["p"]) is not { } photo) return Detail(404, "照片不存在。");
            photo["reference_scope"] = new JsonObject { ["version"] = body["version"]?.DeepClone(), ["roles"] = body["roles"]?.DeepClone() ?? new JsonArray() };
            return null;
        }));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/item-policy", true, OnStyle(state, (c, style, body) =>
        {
            if (body["item_policy"] is not JsonObject policy || Text(policy, "name") is not ("AUTO" or "REQUIRED" or "FORBIDDEN")) return Detail(400, "搭配品规则无效。");
            style["item_policy"] = policy.DeepClone();
            return null;
        }));
        // Extraction is an AI job the cloud bills: refused while the balance is 0; the stand-in runs no model.
        Add(list, "POST", "/cloud/style-library/styles/{s}/photos/{p}/extract", true, c =>
            Task.FromResult(Balance(state, c.User!.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不提供风格提取。")));
        Add(list, "GET", "/cloud/style-library/styles/{s}/cover/image", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is { } s && s["cover"] is JsonObject cover ? Picture(state, c, cover) : Detail(404, "没有封面。")));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/cover", true, OnStyle(state, (c, style, body) =>
        {
            var (sha, mime, error) = Picture(state, body);
            if (error is not null) return Detail(400, error);
            style["cover"] = new JsonObject { ["sha256"] = sha, ["mime"] = mime, ["updated_at"] = NowSeconds() };
            return null;
        }));
        Add(list, "DELETE", "/cloud/style-library/styles/{s}/cover", true, OnStyle(state, (c, style, body) => { style["cover"] = null; return null; }));
        // An admin publishes a private style (with its cover) as a public one: one public entry per source style,
        // replaced on a new publish; withdrawing sets withdrawn_at.
        Add(list, "POST", "/cloud/style-library/styles/{s}/publish", true, c =>
        {
            if (!c.User!.IsAdmin) return Task.FromResult(Detail(403, "只有管理员可以发布公共风格。"));
            lock (state.Gate)
            {
                if (state.Store.Get(c.User.Scope, StylePath(c)) is not { } style) return Task.FromResult(Detail(404, "风格不存在。"));
                if (style["cover"] is not JsonObject cover) return Task.FromResult(Detail(409, "请先设置封面再发布。"));
                var photos = (style["photos"] as JsonArray)?.OfType<JsonObject>().Where(p => Text(p, "sha256") is not null).ToList() ?? [];
                var reference = photos.FirstOrDefault(p => Text(p, "photo_id") == Text(style, "hero_photo_id")) ?? photos.FirstOrDefault();
                if (reference is null) return Task.FromResult(Detail(409, "风格还没有照片，不能发布。"));
                var existing = PublicEntry(state, c);
                var id = existing is null ? Guid.NewGuid().ToString("N") : Text(existing, "public_id")!;
                static JsonObject Pick(JsonNode? from, params string[] keys)
                {
                    var picture = new JsonObject();
                    foreach (var key in keys) picture[key] = from?[key]?.DeepClone();
                    return picture;
                }
                var entry = new JsonObject
                {
                    ["public_id"] = id, ["name"] = Text(style, "name") ?? "", ["summary"] = Text(style, "summary") ?? "",
                    ["cover"] = Pick(cover, "sha256", "mime"), ["reference"] = Pick(reference, "sha256", "mime"),
                    ["published_at"] = NowSeconds(), ["source_created_at"] = style["created_at"]?.DeepClone() ?? 0, ["source_style_id"] = c["s"],
                    ["published_by"] = c.User.Email, ["_owner"] = c.User.AccountId, ["withdrawn_at"] = 0, ["tags"] = new JsonArray(),
                    ["background"] = style["background"] is JsonObject bg ? Pick(bg, "sha256", "mime", "width", "height", "type") : null,
                    ["backgrounds"] = style["backgrounds"]?.DeepClone() ?? new JsonArray(),
                    ["grooming"] = style["grooming"] is JsonObject g ? Pick(g, "sha256", "mime", "description", "updated_at") : null,
                    ["companions"] = new JsonArray(((style["linked_items"] as JsonArray)?.OfType<JsonObject>() ?? []).Select(i => (JsonNode)new JsonObject
                    {
                        ["item_id"] = Text(i, "item_id"), ["name"] = Text(i, "name"), ["category"] = Text(i, "category"),
                        ["sha256"] = Text(i, "sha256"), ["mime"] = Text(i, "mime"), ["name_en"] = Text(i, "name_english"),
                    }).ToArray()),
                    ["body_profile"] = style["body_profile"]?.DeepClone(),
                };
                if (entry["background"] is JsonObject publicBackground) publicBackground["updated_at"] = style["background"]!["created_at"]?.DeepClone();
                return Task.FromResult(Json(DocumentStore.Public(state.Store.Put("public", "style-library/public/" + id, entry))));
            }
        });
        Add(list, "POST", "/cloud/style-library/styles/{s}/unpublish", true, c =>
        {
            if (!c.User!.IsAdmin) return Task.FromResult(Detail(403, "只有管理员可以撤回公共风格。"));
            lock (state.Gate)
            {
                if (PublicEntry(state, c) is not { } entry) return Task.FromResult(Detail(404, "这个风格没有发布。"));
                entry["withdrawn_at"] = NowSeconds();
                state.Store.Put("public", "style-library/public/" + Text(entry, "public_id"), entry);
                return Task.FromResult(Json(new JsonObject()));
            }
        });
        Add(list, "GET", "/cloud/style-library/styles/{s}/backgrounds/{b}/image", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is { } s
                && (s["backgrounds"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(b => Text(b, "background_id") == c["b"]) is { } bg ? Picture(state, c, bg) : Detail(404, "背景不存在。")));
        Add(list, "POST", "/cloud/style-library/styles/{s}/backgrounds/claims", true, OnStyle(state, (c, style, body) =>
        {
            var claims = style["_claims"] as JsonArray ?? new JsonArray();
            var granted = new JsonArray(); var skipped = new JsonArray();
            var held = ((style["backgrounds"] as JsonArray)?.Count ?? 0) + claims.Count;
            foreach (var item in (body["items"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                if (Photo(style, Text(item, "photo_id") ?? "") is null) { skipped.Add(new JsonObject { ["photo_id"] = Text(item, "photo_id"), ["reason"] = "photo_missing" }); continue; }
                if (held >= BackgroundLimit) { skipped.Add(new JsonObject { ["photo_id"] = Text(item, "photo_id"), ["reason"] = "limit" }); continue; }
                claims.Add(Text(item, "background_id")); granted.Add(Text(item, "photo_id")); held++;
            }
            style["_claims"] = claims;
            c.Http.Items["answer"] = new JsonObject { ["granted"] = granted, ["skipped"] = skipped, ["background_limit"] = BackgroundLimit };
            return null;
        }));
        Add(list, "POST", "/cloud/style-library/styles/{s}/backgrounds/claims/release", true, OnStyle(state, (c, style, body) =>
        {
            var release = (body["background_ids"] as JsonArray)?.Select(x => x?.ToString()).ToHashSet() ?? [];
            style["_claims"] = new JsonArray((style["_claims"] as JsonArray ?? new JsonArray()).Where(x => !release.Contains(x?.ToString())).Select(x => x?.DeepClone()).ToArray());
            c.Http.Items["answer"] = new JsonObject();
            return null;
        }));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/backgrounds/{b}", true, OnStyle(state, (c, style, body) =>
        {
            var (sha, mime, error) = Picture(state, body);
            if (error is not null) return Detail(400, error);
            var backgrounds = style["backgrounds"] as JsonArray ?? new JsonArray();
            if (backgrounds.OfType<JsonObject>().FirstOrDefault(b => Text(b, "background_id") == c["b"]) is { } old) backgrounds.Remove(old);
            else if (backgrounds.Count >= BackgroundLimit) return Detail(409, "背景数量已到上限。");
            var bg = new JsonObject
            {
                ["background_id"] = c["b"], ["photo_id"] = Text(body, "photo_id"), ["source_sha256"] = Text(body, "source_sha256"), ["sha256"] = sha, ["mime"] = mime,
                ["width"] = body["width"]?.DeepClone(), ["height"] = body["height"]?.DeepClone(), ["created_at"] = NowSeconds(),
                ["active"] = body["active"]?.GetValueKind() == JsonValueKind.True, ["type"] = Text(body, "type") ?? "scene",
            };
            backgrounds.Add(bg);
            style["backgrounds"] = backgrounds;
            if (style["_claims"] is JsonArray claims && claims.FirstOrDefault(x => x?.ToString() == c["b"]) is { } claim) claims.Remove(claim);
            if (bg["active"]!.GetValue<bool>())
            {
                foreach (var other in backgrounds.OfType<JsonObject>()) other["active"] = ReferenceEquals(other, bg);
                style["background"] = bg.DeepClone();
            }
            return null;
        }));
        // The chosen background becomes the style's active one (the others inactive).
        Add(list, "POST", "/cloud/style-library/styles/{s}/backgrounds/{b}/activate", true, OnStyle(state, (c, style, body) =>
        {
            var backgrounds = style["backgrounds"] as JsonArray ?? new JsonArray();
            if (backgrounds.OfType<JsonObject>().FirstOrDefault(b => Text(b, "background_id") == c["b"]) is not { } chosen) return Detail(404, "背景不存在。");
            foreach (var other in backgrounds.OfType<JsonObject>()) other["active"] = ReferenceEquals(other, chosen);
            style["background"] = chosen.DeepClone();
            return null;
        }));
        // A removed background frees its place; the style has no active background when it was the active one.
        Add(list, "DELETE", "/cloud/style-library/styles/{s}/backgrounds/{b}", true, OnStyle(state, (c, style, body) =>
        {
            var backgrounds = style["backgrounds"] as JsonArray ?? new JsonArray();
            if (backgrounds.OfType<JsonObject>().FirstOrDefault(b => Text(b, "background_id") == c["b"]) is not { } gone) return Detail(404, "背景不存在。");
            backgrounds.Remove(gone);
            if (style["background"] is JsonObject active && Text(active, "background_id") == c["b"]) style["background"] = null;
            return null;
        }));
        Add(list, "GET", "/cloud/style-library/styles/{s}/grooming/image", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is { } s && s["grooming"] is JsonObject g ? Picture(state, c, g) : Detail(404, "没有妆发色板。")));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/grooming", true, OnStyle(state, (c, style, body) =>
        {
            var (sha, mime, error) = Picture(state, body);
            if (error is not null) return Detail(400, error);
            style["grooming"] = new JsonObject
            {
                ["photo_id"] = Text(body, "photo_id"), ["source_sha256"] = Text(body, "source_sha256"), ["sha256"] = sha, ["mime"] = mime,
                ["description"] = Text(body, "description") ?? "", ["updated_at"] = NowSeconds(),
            };
            return null;
        }));
        Add(list, "DELETE", "/cloud/style-library/styles/{s}/grooming", true, OnStyle(state, (c, style, body) => { style["grooming"] = null; return null; }));
        Add(list, "PUT", "/cloud/style-library/styles/{s}/linked-items", true, OnStyle(state, (c, style, body) =>
        {
            var items = new JsonArray();
            foreach (var id in (body["item_ids"] as JsonArray)?.Select(x => x?.ToString()) ?? [])
                if (state.Store.Get(c.User!.Scope, "style-library/accessories/" + id) is { } item) items.Add(DocumentStore.Public(item));
                else return Detail(404, "配饰不存在：" + id);
            style["linked_items"] = items;
            return null;
        }));
        Add(list, "POST", "/cloud/style-library/styles/{s}/linked-items/{i}", true, OnStyle(state, (c, style, body) =>
        {
            if (state.Store.Get(c.User!.Scope, "style-library/accessories/" + c["i"]) is not { } item) return Detail(404, "配饰不存在。");
            var items = style["linked_items"] as JsonArray ?? new JsonArray();
            if (!items.OfType<JsonObject>().Any(x => Text(x, "item_id") == c["i"])) items.Add(DocumentStore.Public(item));
            style["linked_items"] = items;
            return null;
        }));

        // What the cloud offers for style work; every extraction and analysis is billed.
        Add(list, "GET", "/cloud/style-library/capabilities", true, c => Task.FromResult(Json(new JsonObject { ["accessory_extraction"] = true })));
        Add(list, "GET", "/cloud/style-library/analysis/v4/capabilities", true, c =>
        {
            var price = AnalysisPrice(state);
            return Task.FromResult(Json(new JsonObject
            {
                ["depth_version"] = 4, ["max_photos"] = 9, ["price_cent"] = price, ["single_call"] = true, ["max_available"] = false, ["max_calls"] = 1,
                ["lightweight"] = new JsonObject
                {
                    ["depth_version"] = 5, ["single_call"] = true, ["max_calls"] = 1, ["max_photos"] = 9, ["photos_per_page"] = 9, ["price_cent"] = price, ["execution_profile"] = "standard",
                },
            }));
        });
        Add(list, "POST", "/cloud/style-library/styles/{s}/analysis/retry-preview", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is null ? Detail(404, "风格不存在。")
                : Json(new JsonObject { ["retry_from_job_id"] = null, ["facts_saved"] = false, ["remaining_calls"] = 0 })));
        Add(list, "POST", "/cloud/style-library/styles/{s}/analysis", true, async c =>
        {
            var body = await c.JsonAsync();
            if (state.Store.Get(c.User!.Scope, StylePath(c)) is null) return Detail(404, "风格不存在。");
            var price = AnalysisPrice(state);
            if (body["expected_price_cent"] is JsonValue expected && expected.ToString() != price.ToString())
                return Detail(409, $"STYLE_ANALYSIS_QUOTE_CHANGED:{price}");
            return Balance(state, c.User.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不提供风格分析。");
        });
        // Whole-style and accessory extraction are billed AI jobs in the cloud; here both paths
        // only check that the style exists and that the balance is above 0, then answer 501
        // without running any model.
        foreach (var path in new[] { "/cloud/style-library/styles/{s}/extract", "/cloud/style-library/styles/{s}/accessories/extract" })
            Add(list, "POST", path, true, c =>
                Task.FromResult(state.Store.Get(c.User!.Scope, StylePath(c)) is null ? Detail(404, "风格不存在。")
                    : Balance(state, c.User.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不提供搭配品提取。")));
        Add(list, "POST", "/cloud/style-library/styles/{s}/jobs/{j}/recover", true, c => Task.FromResult(Detail(404, "没有这个分析任务。")));
        Add(list, "GET", "/cloud/style-library/batches/{b}/continue-preview", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, "style-library/batches/" + c["b"]) is null ? Detail(404, "批次不存在。") : Detail(409, "这个批次没有可继续的项目。")));
        // A product's look board becomes a photo of a (new or given) style.
        Add(list, "POST", "/cloud/style-library/styles/import-board", true, async c =>
        {
            var body = await c.JsonAsync();
            var scope = c.User!.Scope;
            if (state.Store.Get(scope, $"garments/{Text(body, "garment_id")}/records/{Text(body, "board_id")}") is not { } board || Text(board, "_blob") is not { } sha)
                return Detail(404, "搭配图不存在。");
            lock (state.Gate)
            {
                var id = Text(body, "style_id") ?? Guid.NewGuid().ToString("N");
                var style = state.Store.Get(scope, "style-library/styles/" + id) ?? NewStyle(id, Text(body, "name") ?? "");
                var photoId = "board-" + Text(body, "board_id");
                if (Photo(style, photoId) is null)
                    ((JsonArray)style["photos"]!).Add(new JsonObject
                    {
                        ["photo_id"] = photoId, ["sha256"] = sha, ["mime"] = Text(board, "_mime"), ["status"] = "PENDING", ["kind"] = "library",
                        ["summary"] = null, ["error"] = null, ["items"] = new JsonArray(),
                    });
                return Json(StyleView(state.Store.Put(scope, "style-library/styles/" + id, style), state));
            }
        });
        // Applying a style to a product records it among the product's records (kind STYLE).
        foreach (var (pattern, isPublic) in new[] { ("/cloud/style-library/styles/{s}/apply-to-garment", false), ("/cloud/style-library/public/{s}/apply-to-garment", true) })
        {
            var pub = isPublic;
            Add(list, "POST", pattern, true, async c =>
            {
                var body = await c.JsonAsync();
                var scope = c.User!.Scope;
                var style = pub ? state.Store.Get("public", "style-library/public/" + c["s"]) : state.Store.Get(scope, StylePath(c));
                if (style is null) return Detail(404, "风格不存在。");
                var garment = Text(body, "garment_id") ?? "";
                if (state.Store.Get(scope, "garments/" + garment) is null) return Detail(404, "商品不存在。");
                var id = Guid.NewGuid().ToString("N");
                var now = Now();
                var record = new JsonObject
                {
                    ["id"] = id, ["record_id"] = id, ["garment_id"] = garment, ["kind"] = "STYLE",
                    ["payload"] = new JsonObject
                    {
                        ["text"] = Text(style, "summary") ?? "", ["name"] = Text(style, "name") ?? "", ["gender"] = Text(body, "gender"),
                        [pub ? "public_style_id" : "style_id"] = c["s"], ["source"] = pub ? "PUBLIC_STYLE" : "STYLE_LIBRARY",
                    },
                    ["parent_id"] = null, ["source_ids"] = body["sources"]?.DeepClone() ?? new JsonArray(), ["deleted"] = false, ["created_at"] = now, ["updated_at"] = now,
                };
                return Json(DocumentStore.Public(state.Store.Put(scope, $"garments/{garment}/records/{id}", record)));
            });
        }

        Add(list, "GET", "/cloud/style-library/accessories", true, c => Task.FromResult(List(state, c.User!.Scope, "style-library/accessories", c)));
        Add(list, "GET", "/cloud/style-library/accessories/{i}/image", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, "style-library/accessories/" + c["i"]) is { } item ? Picture(state, c, item) : Detail(404, "配饰不存在。")));
        Add(list, "PATCH", "/cloud/style-library/accessories/{i}", true, async c =>
        {
            var body = await c.JsonAsync();
            if (state.Store.Get(c.User!.Scope, "style-library/accessories/" + c["i"]) is not { } item) return Detail(404, "配饰不存在。");
            item["name"] = Text(body, "name") ?? Text(item, "name");
            return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "style-library/accessories/" + c["i"], item)));
        });
        Add(list, "DELETE", "/cloud/style-library/accessories/{i}", true, c =>
            Task.FromResult(state.Store.Delete(c.User!.Scope, "style-library/accessories/" + c["i"]) ? Json(new JsonObject()) : Detail(404, "配饰不存在。")));

        // Public styles (shared by every account; admins see withdrawn ones too).
        Add(list, "GET", "/cloud/style-library/public", true, c =>
            Task.FromResult(List(state, "public", "style-library/public", c, keep: d => (d["withdrawn_at"]?.GetValueKind() ?? JsonValueKind.Null) is JsonValueKind.Null || d["withdrawn_at"]!.ToString() == "0")));
        Add(list, "GET", "/cloud/style-library/public/manage", true, c =>
            Task.FromResult(c.User!.IsAdmin ? List(state, "public", "style-library/public", c) : Detail(403, "只有管理员可以管理公共风格。")));
        Add(list, "GET", "/cloud/style-library/public/accessories/{owner}/{i}/image", true, c =>
            Task.FromResult(state.Store.Get("a" + c["owner"], "style-library/accessories/" + c["i"]) is { } item ? Picture(state, c, item) : Detail(404, "配饰不存在。")));
        foreach (var (view, field) in new[] { ("cover", "cover"), ("reference", "reference"), ("reference-variant", "reference_variant"), ("background", "background"), ("grooming", "grooming") })
        {
            var f = field;
            Add(list, "GET", $"/cloud/style-library/public/{{id}}/{view}/image", true, c =>
                Task.FromResult(state.Store.Get("public", "style-library/public/" + c["id"]) is { } s && s[f] is JsonObject picture ? Picture(state, c, picture) : Detail(404, "图片不存在。")));
        }
        Add(list, "GET", "/cloud/style-library/public/{id}/backgrounds", true, c =>
            Task.FromResult(state.Store.Get("public", "style-library/public/" + c["id"]) is { } s
                ? Json(new JsonObject { ["items"] = s["backgrounds"]?.DeepClone() ?? new JsonArray() }) : Detail(404, "公共风格不存在。")));
        Add(list, "GET", "/cloud/style-library/public/{id}/backgrounds/{b}/image", true, c =>
            Task.FromResult(state.Store.Get("public", "style-library/public/" + c["id"]) is { } s
                && (s["backgrounds"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(b => Text(b, "background_id") == c["b"]) is { } bg ? Picture(state, c, bg) : Detail(404, "背景不存在。")));
        Add(list, "GET", "/cloud/style-library/public/{id}/photo-brief", true, c =>
            Task.FromResult(state.Store.Get("public", "style-library/public/" + c["id"]) is { } s && s["brief"] is JsonObject brief
                ? Json(new JsonObject { ["public_id"] = c["id"], ["source"] = Text(s, "source_style_id"), ["public_summary"] = Text(s, "summary"), ["brief"] = brief.DeepClone() })
                : Detail(404, "这个公共风格没有拍摄简报。")));
    }
}
