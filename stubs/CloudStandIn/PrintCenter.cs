// Stands in for the cloud backend's print center designs (VIP and admin accounts only), which
// cannot be had here: a design names an uploaded print file (POST print-center/files, kept by the
// generic store) and is listed as {"designs":[…],"total":n}, active or trashed, searched by name.
// Print jobs and reference analysis are AI work the cloud bills (refused for want of balance); a
// job's free quote is priced from prices.json ("cloud/print-center-job", else "default"), one print
// per chosen brand; a job or batch asked for by its request key is looked up among the stored ones
// (404 when none has it). Removing a background is image processing the stand-in does not do. A
// saved style is kept with each face's placement in cm, snapshots of its blank and prints, and as
// previews the blank's own photo of each colour and face (the cloud renders look previews; the
// stand-in renders nothing). Confirming marks it confirmed; storing it makes a product in the
// garment library. Its production package is a ZIP of each face's stored print file and a
// parameters.json of the stored placement, not a rendered sheet.
// The capabilities route answers what the account may do there.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static bool IsVip(Call c) => c.User!.Role is "vip" or "admin" or "owner";

    static void PrintCenterRoutes(List<Route> list, State state)
    {
        // What the signed-in account may do in the print center: VIP develops prints; admins also manage blanks.
        Add(list, "GET", "/cloud/print-center/capabilities", true, c => Task.FromResult(!IsVip(c) ? Detail(403, "印花中心仅对 VIP 开放。") : Json(new JsonObject
        {
            ["can_develop"] = true, ["can_manage"] = c.User!.IsAdmin, ["design_trash"] = true, ["brands"] = true, ["reference_analysis"] = true,
        })));
        Add(list, "POST", "/cloud/print-center/designs", true, async c =>
        {
            if (!IsVip(c)) return Detail(403, "印花中心仅对 VIP 开放。");
            var body = await c.JsonAsync();
            if (body["remove_background"]?.GetValue<bool>() == true || Text(body, "mask_file_id") is not null)
                return Detail(501, "本机云端替身不做透明底处理。");
            var file = Text(body, "file_id") ?? "";
            if (state.Store.Get(c.User!.Scope, "print-center/files/" + file) is null) return Detail(404, "印花文件不存在。");
            var id = Guid.NewGuid().ToString("N");
            var now = Now();
            var design = new JsonObject
            {
                ["id"] = id, ["name"] = Text(body, "name") ?? "", ["file_id"] = file, ["private"] = body["private"]?.DeepClone() ?? false,
                ["source_type"] = Text(body, "source_type") ?? "upload", ["status"] = "active", ["created_at"] = now, ["updated_at"] = now,
            };
            return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "print-center/designs/" + id, design)));
        });
        // A blank saved with its L-size calibration is kept in the blanks list the page reads (GET print-center/blanks).
        foreach (var (method, pattern) in new[] { ("POST", "/cloud/print-center/blanks/l-size"), ("PUT", "/cloud/print-center/blanks/l-size/{id}") })
            Add(list, method, pattern, true, async c =>
            {
                if (!IsVip(c)) return Detail(403, "印花中心仅对 VIP 开放。");
                var body = await c.JsonAsync();
                var id = method == "PUT" ? c["id"] : Guid.NewGuid().ToString("N");
                var old = state.Store.Get(c.User!.Scope, "print-center/blanks/" + id);
                body["id"] = id; body["created_at"] = old?["created_at"]?.DeepClone() ?? Now(); body["updated_at"] = Now();
                body["revision"] = (old?["revision"]?.GetValue<int>() ?? 0) + 1; body["status"] = old?["status"]?.DeepClone() ?? "active";
                return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "print-center/blanks/" + id, body)));
            });
        Add(list, "GET", "/cloud/print-center/designs", true, c =>
        {
            if (!IsVip(c)) return Task.FromResult(Detail(403, "印花中心仅对 VIP 开放。"));
            var status = c.Q("trash_only") == "true" ? "trashed" : c.Q("status") is { Length: > 0 } s ? s : "active";
            var q = c.Q("q") ?? "";
            var designs = state.Store.Children(c.User!.Scope, "print-center/designs").Select(x => x.Document)
                .Where(d => (Text(d, "status") ?? "active") == status && (Text(d, "name") ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                .Reverse().ToList();
            var limit = int.TryParse(c.Q("limit"), out var l) ? Math.Clamp(l, 1, 100) : 100;
            var offset = int.TryParse(c.Q("offset"), out var o) ? Math.Max(0, o) : 0;
            return Task.FromResult(Json(new JsonObject
            {
                ["designs"] = new JsonArray(designs.Skip(offset).Take(limit).Select(d => (JsonNode)DocumentStore.Public(d)).ToArray()), ["total"] = designs.Count,
            }));
        });
        // The quote names the request it priced (the SHA-256 of the request body); the same request quotes the same id.
        Add(list, "POST", "/cloud/print-center/jobs/quote", true, async c =>
        {
            if (!IsVip(c)) return Detail(403, "印花中心仅对 VIP 开放。");
            var body = await c.JsonAsync();
            var cent = UnitPrice(state, "cloud", "print-center-job", "")["pricePerCallCent"]!.GetValue<int>() * Math.Max(1, (body["brand_ids"] as JsonArray)?.Count ?? 0);
            var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString()))).ToLowerInvariant();
            var quoteId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sha + "|" + cent))).ToLowerInvariant()[..32];
            return Json(new JsonObject
            {
                ["quote_id"] = quoteId, ["request_sha256"] = sha, ["price_cent"] = cent, ["quote"] = cent / 100m, ["preauth"] = cent / 100m,
                ["payment_preauth_authorization"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(quoteId + "|" + cent)),
            });
        });
        // Reconciling a submission asks for its job (or batch) by request key; without a key this is the stored list.
        foreach (var path in new[] { "print-center/jobs", "print-center/jobs/batch" })
            Add(list, "GET", "/cloud/" + path, true, c =>
            {
                if (!IsVip(c)) return Task.FromResult(Detail(403, "印花中心仅对 VIP 开放。"));
                if (c.Q("request_key") is not { } key) return Task.FromResult(List(state, c.User!.Scope, path, c));
                var job = state.Store.Children(c.User!.Scope, path).Select(x => x.Document).FirstOrDefault(d => Text(d, "request_key") == key);
                return Task.FromResult(job is null ? Detail(404, "没有此请求键的印花任务。") : Json(DocumentStore.Public(job)));
            });
        Add(list, "POST", "/cloud/print-center/styles", true, async c =>
        {
            if (!IsVip(c)) return Detail(403, "印花中心仅对 VIP 开放。");
            var style = await c.JsonAsync();
            var id = Guid.NewGuid().ToString("N");
            style["id"] = id; style["status"] = "draft"; style["created_at"] = Now(); style["updated_at"] = Now();
            return Json(DocumentStore.Public(state.Store.Put(c.User!.Scope, "print-center/styles/" + id, PrintStyle(state, c.User.Scope, style))));
        });
        Add(list, "POST", "/cloud/print-center/styles/{id}/confirm", true, c =>
        {
            if (!IsVip(c)) return Task.FromResult(Detail(403, "印花中心仅对 VIP 开放。"));
            if (state.Store.Get(c.User!.Scope, "print-center/styles/" + c["id"]) is not { } style) return Task.FromResult(Detail(404, "款式不存在。"));
            style["status"] = "confirmed"; style["confirmed_at"] = Now(); style["updated_at"] = Now();
            return Task.FromResult(Json(DocumentStore.Public(state.Store.Put(c.User.Scope, "print-center/styles/" + c["id"], PrintStyle(state, c.User.Scope, style)))));
        });
        // Storing a confirmed style in the product library makes it a product (once) in the chosen group.
        Add(list, "POST", "/cloud/print-center/styles/{id}/product", true, async c =>
        {
            if (!IsVip(c)) return Detail(403, "印花中心仅对 VIP 开放。");
            var body = await c.JsonAsync(); var scope = c.User!.Scope;
            if (state.Store.Get(scope, "print-center/styles/" + c["id"]) is not { } style) return Detail(404, "款式不存在。");
            if (state.Store.Get(scope, "garments/" + Text(style, "product_id")) is { } made) return Json(DocumentStore.Public(made));
            var id = Guid.NewGuid().ToString("N"); var now = Now();
            var garment = new JsonObject
            {
                ["id"] = id, ["record_id"] = id, ["garment_id"] = id, ["name"] = Text(style, "name") ?? "", ["code"] = Text(style, "code"),
                ["target_scope"] = style["blank_snapshot"]?["target_scope"]?.DeepClone(), ["group_id"] = Text(body, "group_id"), ["print_style_id"] = c["id"],
                ["archived"] = false, ["deleted"] = false, ["created_at"] = now, ["updated_at"] = now, ["owner_subaccount_id"] = c.User.SubaccountId,
            };
            style["product_id"] = id; state.Store.Put(scope, "print-center/styles/" + c["id"], style);
            return Json(DocumentStore.Public(state.Store.Put(scope, "garments/" + id, garment)));
        });
        Add(list, "GET", "/cloud/print-center/styles/{id}/production-package", true, c =>
        {
            if (!IsVip(c)) return Task.FromResult(Detail(403, "印花中心仅对 VIP 开放。"));
            var scope = c.User!.Scope;
            if (state.Store.Get(scope, "print-center/styles/" + c["id"]) is not { } style) return Task.FromResult(Detail(404, "款式不存在。"));
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                foreach (var (side, node) in style["faces"] as JsonObject ?? new JsonObject())
                {
                    var file = state.Store.Get(scope, "print-center/files/" + Text(node as JsonObject ?? new JsonObject(), "file_id"));
                    if (file?["_blob"] is null || state.Store.ReadBlob(file["_blob"]!.GetValue<string>()) is not { } bytes) return Task.FromResult(Detail(404, "印花原稿不存在。"));
                    var name = side + "." + (Text(file, "_mime") ?? "image/png").Split('/')[^1];
                    using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
                    node!["file"] = name;
                }
                using var sheet = new StreamWriter(zip.CreateEntry("parameters.json").Open());
                sheet.Write(new JsonObject
                {
                    ["style_id"] = c["id"], ["name"] = Text(style, "name"), ["code"] = Text(style, "code"), ["blank"] = style["blank_snapshot"]?.DeepClone(),
                    ["colors"] = style["colors"]?.DeepClone(), ["faces"] = style["faces"]?.DeepClone(),
                }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            }
            return Task.FromResult(Results.Bytes(buffer.ToArray(), "application/zip", "production-package.zip"));
        });
    }

    /// <summary>
    /// A style as the program reads it, from what was stored for it: each face's placement in cm (posted as
    /// width/offset/center) with its print's snapshot (and file_id), the blank's snapshot, and per colour and
    /// face the blank's own photo as the preview (the stand-in renders no look).
    /// </summary>
    static JsonObject PrintStyle(State state, string scope, JsonObject style)
    {
        var blank = state.Store.Get(scope, "print-center/blanks/" + Text(style, "blank_id")) ?? new JsonObject();
        style["blank_snapshot"] = new JsonObject
        {
            ["id"] = Text(blank, "id"), ["name"] = Text(blank, "name"), ["code"] = Text(blank, "code"), ["sizes"] = Text(blank, "sizes"), ["target_scope"] = Text(blank, "target_scope"),
        };
        var previews = new JsonArray();
        foreach (var (side, node) in style["faces"] as JsonObject ?? new JsonObject())
        {
            if (node is not JsonObject face) continue;
            face["width_cm"] = face["width"]?.DeepClone(); face["offset_cm"] = face["offset"]?.DeepClone(); face["center_offset_cm"] = face["center"]?.DeepClone();
            var design = state.Store.Get(scope, "print-center/designs/" + Text(face, "design_id"));
            face["file_id"] = design is null ? null : Text(design, "file_id");
            face["design_snapshot"] = design is null ? null : new JsonObject { ["id"] = Text(design, "id"), ["name"] = Text(design, "name"), ["file_id"] = Text(design, "file_id") };
            foreach (var color in (style["colors"] as JsonArray ?? []).Select(x => x?.ToString()))
                if ((blank["variants"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(v => Text(v, "color") == color)?[side]?["file_id"]?.ToString() is { Length: > 0 } photo)
                    previews.Add(new JsonObject { ["color"] = color, ["side"] = side, ["file_id"] = photo });
        }
        style["previews"] = previews;
        return style;
    }
}
