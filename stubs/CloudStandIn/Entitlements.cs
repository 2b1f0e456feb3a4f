// Stands in for the cloud backend's entitlements service (the Qianchuan switch), which cannot be
// had here: off unless an admin or owner turned it on for an account,
// and for a sub-account also its main account.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static void EntitlementRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/entitlements/qianchuan", true, c =>
        {
            var u = c.User!;
            var account = state.Store.Get(Sys, "accounts/" + u.AccountId)!;
            var allowed = account["qianchuan"]?.GetValue<bool>() == true;
            if (u.SubaccountId is { } sid) allowed &= state.Store.Get(Sys, $"accounts/{u.AccountId}/subaccounts/{sid}")?["qianchuan"]?.GetValue<bool>() == true;
            return Task.FromResult(Json(new JsonObject { ["allowed"] = allowed }));
        });
        Add(list, "PUT", "/cloud/entitlements/subaccounts/{id}/qianchuan", true, async c =>
        {
            if (OwnSubaccount(state, c) is not { } sub) return Detail(403, "只有该子账号的主账号可以设置。");
            var body = await c.JsonAsync();
            sub["qianchuan"] = body["enabled"]?.GetValue<bool>() == true;
            state.Store.Put(Sys, $"accounts/{c.User!.AccountId}/subaccounts/{c["id"]}", sub);
            Audit(state, c.User.AccountId, sub["id"]!.GetValue<int>(), sub["qianchuan"]!.GetValue<bool>() ? "开启千川" : "关闭千川");
            return Json(new JsonObject());
        });
        Add(list, "GET", "/cloud/entitlements/accounts", true, c =>
        {
            if (!c.User!.IsAdmin || c.User.Kind != "account") return Task.FromResult(Detail(403, "只有管理员可以查看。"));
            return Task.FromResult(Paged(AllAccounts(state).Select(a => (JsonNode)new JsonObject
            {
                ["id"] = a["id"]!.GetValue<int>(), ["email"] = Text(a, "email"), ["displayName"] = Text(a, "displayName") ?? "", ["role"] = Text(a, "role"),
                ["enabled"] = a["enabled"]?.GetValue<bool>() ?? true, ["qianchuan"] = a["qianchuan"]?.GetValue<bool>() ?? false,
            }), c));
        });
        Add(list, "PUT", "/cloud/entitlements/accounts/{a}/qianchuan", true, async c =>
        {
            if (!c.User!.IsAdmin || c.User.Kind != "account") return Detail(403, "只有管理员可以设置。");
            if (state.Store.Get(Sys, "accounts/" + c["a"]) is not { } account) return Detail(404, "账号不存在。");
            var body = await c.JsonAsync();
            account["qianchuan"] = body["enabled"]?.GetValue<bool>() == true;
            state.Store.Put(Sys, "accounts/" + c["a"], account);
            return Json(new JsonObject());
        });
    }
}
