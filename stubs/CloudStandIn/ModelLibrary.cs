// Stands in for the cloud backend's model library (private "model-library" and the shared
// "public-model-library"), which cannot be had here: model photos, single avatars, previews,
// model-scoped grooming boards and grooming looks, stored and served back by SHA-256; and the AI
// model-portrait and digital-human jobs, which the cloud bills: none is started without a balance
// (and the stand-in runs no model), so the current job stays empty.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static string LibraryScope(Call c, string collection) => collection == "public-model-library" ? "public" : c.User!.Scope;

    static JsonObject ModelView(JsonObject model, string collection, Call c)
    {
        var view = DocumentStore.Public(model);
        view["scope"] = collection == "public-model-library" ? "PUBLIC" : "PRIVATE";
        view["can_edit"] = collection != "public-model-library" || c.User!.IsAdmin;
        return view;
    }

    static IResult ModelBytes(State state, string? sha, string? mime, int? edge, bool digestHeader)
    {
        var data = state.Store.ReadBlob(sha);
        if (data is null) return Detail(404, "文件不存在。");
        if (edge is { } e && Thumbnails.Scale(data, e) is { } small)
        {
            return new WithHeader(Results.Bytes(small, "image/jpeg"), "X-Thumbnail-Sha256",
                digestHeader ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(small)).ToLowerInvariant() : null);
        }
        return Results.Bytes(data, mime ?? "application/octet-stream");
    }

    sealed class WithHeader(IResult inner, string name, string? value) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            if (value is not null) context.Response.Headers[name] = value;
            return inner.ExecuteAsync(context);
        }
    }

    static bool CanWrite(Call c, string collection) => collection != "public-model-library" || c.User!.IsAdmin;

    static void ModelLibraryRoutes(List<Route> list, State state)
    {
        foreach (var collection in new[] { "model-library", "public-model-library" })
        {
            var coll = collection;
            Add(list, "GET", $"/cloud/{coll}", true, c => Task.FromResult(List(state, LibraryScope(c, coll), coll, c, shape: d => ModelView(d, coll, c))));
            Add(list, "POST", $"/cloud/{coll}", true, async c =>
            {
                if (!CanWrite(c, coll)) return Detail(403, "只有管理员可以修改公共模特库。");
                var scope = LibraryScope(c, coll);
                var id = c.Q("model_id") is { Length: > 0 } given ? given : Guid.NewGuid().ToString("N");
                if (state.Store.Get(scope, $"{coll}/{id}") is not null) return Detail(409, "模特已存在。");
                var (body, blob, mime) = await ReadAsync(state, c);
                var now = Now();
                var model = new JsonObject
                {
                    ["model_id"] = id, ["name"] = c.Q("name") ?? Text(body, "name") ?? "", ["gender"] = c.Q("gender") ?? Text(body, "gender") ?? "",
                    ["sha256"] = blob ?? "", ["mime"] = mime ?? "", ["byte_count"] = blob is null ? 0 : state.Store.ReadBlob(blob)!.LongLength,
                    ["created_at"] = now, ["updated_at"] = now,
                };
                return Json(ModelView(state.Store.Put(scope, $"{coll}/{id}", model), coll, c));
            });
            Add(list, "GET", $"/cloud/{coll}/{{id}}", true, c =>
                Task.FromResult(state.Store.Get(LibraryScope(c, coll), $"{coll}/{c["id"]}") is { } m ? Json(ModelView(m, coll, c)) : Detail(404, "模特不存在。")));
            foreach (var method in new[] { "PATCH", "PUT" })
                Add(list, method, $"/cloud/{coll}/{{id}}", true, async c =>
                {
                    if (!CanWrite(c, coll)) return Detail(403, "只有管理员可以修改公共模特库。");
                    var scope = LibraryScope(c, coll);
                    if (state.Store.Get(scope, $"{coll}/{c["id"]}") is not { } model) return Detail(404, "模特不存在。");
                    var (body, blob, mime) = await ReadAsync(state, c);
                    if ((c.Q("name") ?? Text(body, "name")) is { } name) model["name"] = name;
                    if ((c.Q("gender") ?? Text(body, "gender")) is { } gender) model["gender"] = gender;
                    if (blob is not null) { model["sha256"] = blob; model["mime"] = mime; model["byte_count"] = state.Store.ReadBlob(blob)!.LongLength; }
                    model["updated_at"] = Now();
                    return Json(ModelView(state.Store.Put(scope, $"{coll}/{c["id"]}", model), coll, c));
                });
            Add(list, "DELETE", $"/cloud/{coll}/{{id}}", true, c =>
                Task.FromResult(!CanWrite(c, coll) ? Detail(403, "只有管理员可以修改公共模特库。")
                    : state.Store.Delete(LibraryScope(c, coll), $"{coll}/{c["id"]}") ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "模特不存在。")));
            Add(list, "PUT", $"/cloud/{coll}/{{id}}/avatar", true, async c =>
            {
                if (!CanWrite(c, coll)) return Detail(403, "只有管理员可以修改公共模特库。");
                var scope = LibraryScope(c, coll);
                if (state.Store.Get(scope, $"{coll}/{c["id"]}") is not { } model) return Detail(404, "模特不存在。");
                var (_, blob, mime) = await ReadAsync(state, c);
                if (blob is null) return Detail(400, "没有收到头像。");
                model["avatar_sha256"] = blob; model["avatar_mime"] = mime; model["avatar_byte_count"] = state.Store.ReadBlob(blob)!.LongLength; model["updated_at"] = Now();
                return Json(ModelView(state.Store.Put(scope, $"{coll}/{c["id"]}", model), coll, c));
            });
            foreach (var (view, field, mimeField, thumb) in new[]
                     {
                         ("photo", "sha256", "mime", false), ("thumbnail", "sha256", "mime", true), ("avatar", "avatar_sha256", "avatar_mime", false),
                         ("avatar/thumbnail", "avatar_sha256", "avatar_mime", true),
                     })
            {
                var (f, mf, t) = (field, mimeField, thumb);
                Add(list, "GET", $"/cloud/{coll}/{{id}}/{view}", true, c =>
                    Task.FromResult(state.Store.Get(LibraryScope(c, coll), $"{coll}/{c["id"]}") is { } m
                        ? ModelBytes(state, Text(m, f), Text(m, mf), t ? 440 : null, t) : Detail(404, "模特不存在。")));
            }
            Add(list, "GET", $"/cloud/{coll}/{{id}}/head-photo", true, c =>
                Task.FromResult(state.Store.Get(LibraryScope(c, coll), $"{coll}/{c["id"]}") is { } m && m["head_reference"] is JsonObject head
                    ? ModelBytes(state, Text(head, "sha256"), Text(head, "mime"), null, false) : Detail(404, "没有头部参考。")));

            // Grooming looks (both libraries).
            Add(list, "GET", $"/cloud/{coll}/{{id}}/looks", true, c => Task.FromResult(List(state, LibraryScope(c, coll), $"{coll}/{c["id"]}/looks", c)));
            Add(list, "PUT", $"/cloud/{coll}/{{id}}/looks", true, async c =>
            {
                if (!CanWrite(c, coll)) return Detail(403, "只有管理员可以修改公共模特库。");
                var scope = LibraryScope(c, coll);
                if (state.Store.Get(scope, $"{coll}/{c["id"]}") is null) return Detail(404, "模特不存在。");
                var (_, blob, mime) = await ReadAsync(state, c);
                if (blob is null) return Detail(400, "没有收到妆发图。");
                var assetId = c.Q("asset_id") ?? "";
                var styleId = c.Q("style_id") ?? "";
                var existing = state.Store.Children(scope, $"{coll}/{c["id"]}/looks").Select(x => x.Document)
                    .FirstOrDefault(l => Text(l, "asset_id") == (assetId.Length > 0 ? assetId : null) && Text(l, "style_id") == (styleId.Length > 0 ? styleId : null));
                var previewId = existing is null ? Guid.NewGuid().ToString("N") : Text(existing, "preview_id")!;
                var look = new JsonObject
                {
                    ["preview_id"] = previewId, ["model_id"] = c["id"], ["asset_id"] = assetId, ["style_id"] = styleId,
                    ["style_name"] = c.Q("style_name") ?? "", ["image_sha256"] = blob, ["image_mime"] = mime, ["description"] = c.Q("description") ?? "",
                    ["created_at"] = Now(), ["_blob"] = blob, ["_mime"] = mime,
                };
                return Json(DocumentStore.Public(state.Store.Put(scope, $"{coll}/{c["id"]}/looks/{previewId}", look)));
            });
            Add(list, "DELETE", $"/cloud/{coll}/{{id}}/looks/{{p}}", true, c =>
                Task.FromResult(!CanWrite(c, coll) ? Detail(403, "只有管理员可以修改公共模特库。")
                    : state.Store.Delete(LibraryScope(c, coll), $"{coll}/{c["id"]}/looks/{c["p"]}") ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "妆发图不存在。")));
            Add(list, "GET", $"/cloud/{coll}/{{id}}/looks/{{p}}/image", true, c =>
                Task.FromResult(state.Store.Get(LibraryScope(c, coll), $"{coll}/{c["id"]}/looks/{c["p"]}") is { } l ? Bytes(state, l, null) : Detail(404, "妆发图不存在。")));
            Add(list, "GET", $"/cloud/{coll}/{{id}}/looks/{{p}}/thumbnail", true, c =>
                Task.FromResult(state.Store.Get(LibraryScope(c, coll), $"{coll}/{c["id"]}/looks/{c["p"]}") is { } l ? Bytes(state, l, Thumbnails.Edge(c)) : Detail(404, "妆发图不存在。")));
        }

        // AI model portraits: the account's current job (none can start here).
        Add(list, "GET", "/cloud/model-portraits/current", true, c => Task.FromResult(Json(new JsonObject { ["job"] = state.Store.Get(c.User!.Scope, "model-portraits/current") is { } j ? DocumentStore.Public(j) : null })));
        foreach (var verb in new[] { "refresh", "abandon" })
        {
            var v = verb;
            Add(list, "POST", $"/cloud/model-portraits/current/{v}", true, c =>
            {
                var job = state.Store.Get(c.User!.Scope, "model-portraits/current");
                if (job is not null && v == "abandon") { job["status"] = "CANCELLED"; state.Store.Put(c.User.Scope, "model-portraits/current", job); }
                return Task.FromResult(Json(new JsonObject { ["job"] = job is null ? null : DocumentStore.Public(job) }));
            });
        }
        Add(list, "POST", "/cloud/model-portraits", true, c =>
            Task.FromResult(Balance(state, c.User!.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不提供 AI 模特生成。")));
        foreach (var verb in new[] { "save", "save-head", "replace" })
            Add(list, "POST", "/cloud/model-portraits/current/" + verb, true, c => Task.FromResult(Detail(409, "没有可保存的 AI 模特。")));
        foreach (var view in new[] { "result", "head-result" })
            Add(list, "GET", "/cloud/model-portraits/{job}/" + view, true, c => Task.FromResult(Detail(404, "没有这个 AI 模特任务。")));

        // Digital humans: the quote (prices.json "cloud/digital-human-head", "-body", "-body-retry"); making one is billed.
        Add(list, "GET", "/cloud/model-portraits/digital-human/capabilities", true, c =>
        {
            int Price(string line) => UnitPrice(state, "cloud", line, "")["pricePerCallCent"]!.GetValue<int>();
            var (head, body) = (Price("digital-human-head"), Price("digital-human-body"));
            return Task.FromResult(Json(new JsonObject
            {
                ["available"] = true, ["profile"] = "standard", ["price_cent"] = head + body, ["max_images"] = 4, ["supports_without_reference"] = true,
                ["head_price_cent"] = head, ["body_price_cent"] = body, ["body_retry_price_cent"] = Price("digital-human-body-retry"),
            }));
        });
        foreach (var path in new[] { "/cloud/model-portraits/digital-human", "/cloud/model-portraits/digital-human/body-only" })
            Add(list, "POST", path, true, c =>
                Task.FromResult(Balance(state, c.User!.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不提供数字人制作。")));
        // The body stage continues the current job, and none can start here.
        Add(list, "POST", "/cloud/model-portraits/current/body", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, "model-portraits/current") is null ? Detail(409, "没有当前的模特制作任务。")
                : Balance(state, c.User.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不提供数字人制作。")));

        // Model-scoped grooming boards (private library only).
        Add(list, "GET", "/cloud/model-library/{id}/grooming", true, c => Task.FromResult(List(state, c.User!.Scope, $"model-library/{c["id"]}/grooming", c)));
        Add(list, "PUT", "/cloud/model-library/{id}/grooming", true, async c =>
        {
            var scope = c.User!.Scope;
            if (state.Store.Get(scope, $"model-library/{c["id"]}") is null) return Detail(404, "模特不存在。");
            var (_, blob, mime) = await ReadAsync(state, c);
            if (blob is null) return Detail(400, "没有收到妆发色板。");
            var assetId = c.Q("asset_id") is { Length: > 0 } a ? a : Guid.NewGuid().ToString("N");
            var isDefault = c.Q("is_default") == "true";
            var old = state.Store.Get(scope, $"model-library/{c["id"]}/grooming/{assetId}");
            if (isDefault) ClearDefault(state, scope, c["id"]);
            var now = Now();
            var board = new JsonObject
            {
                ["asset_id"] = assetId, ["model_id"] = c["id"], ["style_id"] = c.Q("style_id") ?? "", ["style_name"] = c.Q("style_name") ?? "",
                ["board_sha256"] = blob, ["board_mime"] = mime, ["description"] = c.Q("description") ?? "", ["is_default"] = isDefault,
                ["created_at"] = old?["created_at"]?.GetValue<long>() ?? now, ["updated_at"] = now, ["_blob"] = blob, ["_mime"] = mime,
            };
            return Json(DocumentStore.Public(state.Store.Put(scope, $"model-library/{c["id"]}/grooming/{assetId}", board)));
        });
        Add(list, "POST", "/cloud/model-library/{id}/grooming/{a}/default", true, c =>
        {
            var scope = c.User!.Scope;
            var path = $"model-library/{c["id"]}/grooming/{c["a"]}";
            if (state.Store.Get(scope, path) is null) return Task.FromResult(Detail(404, "妆发资产不存在。"));
            ClearDefault(state, scope, c["id"]);
            var board = state.Store.Get(scope, path)!;
            board["is_default"] = true; board["updated_at"] = Now();
            return Task.FromResult(Json(DocumentStore.Public(state.Store.Put(scope, path, board))));
        });
        Add(list, "DELETE", "/cloud/model-library/{id}/grooming/{a}", true, c =>
            Task.FromResult(state.Store.Delete(c.User!.Scope, $"model-library/{c["id"]}/grooming/{c["a"]}") ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "妆发资产不存在。")));
        Add(list, "GET", "/cloud/model-library/{id}/grooming/{a}/board", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, $"model-library/{c["id"]}/grooming/{c["a"]}") is { } b ? Bytes(state, b, null) : Detail(404, "妆发资产不存在。")));
    }

    static void ClearDefault(State state, string scope, string model)
    {
        foreach (var (path, board) in state.Store.Children(scope, $"model-library/{model}/grooming"))
            if (board["is_default"]?.GetValue<bool>() == true) { board["is_default"] = false; state.Store.Put(scope, path, board); }
    }
}
