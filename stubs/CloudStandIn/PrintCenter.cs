// Stands in for the cloud backend's print center designs (VIP and admin accounts only), which
// cannot be had here: a design names an uploaded print file (POST print-center/files, kept by the
// generic store) and is listed as {"designs":[…],"total":n}, active or trashed, searched by name.
// Print jobs are AI work the cloud bills (refused for want of balance); removing a background is
// image processing the stand-in does not do. The capabilities route answers what the account may do there.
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
    }
}
