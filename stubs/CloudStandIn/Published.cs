// Stands in for the cloud backend's published data that the operator supplies, which cannot be
// had here: the Qianchuan shops and products of an account (qianchuan.json in the data folder:
// {"<main account id>": {"shops": [...], "products": [...]}}) and the published pose/action
// library package (action-library.zip in the data folder). Nothing supplied: empty lists, 404.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static JsonArray QianchuanRows(State state, string user, string kind)
        => DataFile(state, "qianchuan.json")?[user]?[kind] as JsonArray ?? new JsonArray();

    static void PublishedRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/qianchuan/users/{user}/shops", false, c =>
            Task.FromResult(Json(new JsonObject { ["items"] = QianchuanRows(state, c["user"], "shops").DeepClone() })));
        Add(list, "GET", "/cloud/qianchuan/users/{user}/products", false, c =>
        {
            var shop = c.Q("shop_id");
            var rows = QianchuanRows(state, c["user"], "products").OfType<JsonObject>()
                .Where(p => string.IsNullOrEmpty(shop) || Text(p, "shop_id") == shop || p["shop"]?["id"]?.ToString() == shop)
                .Select(p => (JsonNode)p.DeepClone());
            return Task.FromResult(Paged(rows, c));
        });
        Add(list, "GET", "/cloud/action-library/package.zip", false, c =>
        {
            var file = Path.Combine(state.Root, "action-library.zip");
            return Task.FromResult(File.Exists(file) ? Results.Bytes(File.ReadAllBytes(file), "application/zip") : Detail(404, "还没有发布动作库。"));
        });
    }
}
