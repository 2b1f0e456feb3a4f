// Stands in for the cloud backend's job records and management reads, which cannot be had here:
// the program reports each job's snapshot (PUT /jobs/{jobId}, the highest revision kept); the main
// account reads its sub-accounts, their audit trail and their jobs; the owner role reads every
// account and job. Lists are paged with ?limit&offset.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static void Audit(State state, int accountId, int subaccountId, string action)
    {
        var path = $"accounts/{accountId}/subaccounts/{subaccountId}/audit";
        var n = state.Store.Children(Sys, path).Count + 1;
        state.Store.Put(Sys, $"{path}/{n}", new JsonObject { ["createdAt"] = NowSeconds(), ["action"] = action });
    }

    static IEnumerable<JsonObject> Jobs(State state, int accountId) => state.Store.Children(Sys, $"accounts/{accountId}/jobs").Select(x => x.Document);

    static JsonObject JobView(JsonObject job) => new()
    {
        ["id"] = job["id"]!.GetValue<long>(), ["accountId"] = job["accountId"]!.GetValue<int>(), ["jobId"] = Text(job, "jobId") ?? "",
        ["taskKind"] = Text(job, "taskKind") ?? "", ["title"] = Text(job, "title") ?? "", ["status"] = Text(job, "status") ?? "",
        ["billedCent"] = job["billedCent"]?.DeepClone() ?? 0, ["createdAt"] = job["createdAt"]?.DeepClone() ?? 0, ["completedAt"] = job["completedAt"]?.DeepClone(),
        ["error"] = Text(job, "error") ?? "", ["assets"] = new JsonArray(), ["materialRefs"] = job["materials"]?.DeepClone() ?? new JsonArray(),
    };

    static IResult JobList(IEnumerable<JsonObject> jobs, Call c)
    {
        var search = c.Q("search");
        var since = long.TryParse(c.Q("since"), out var s) ? s : 0;
        var rows = jobs
            .Where(j => string.IsNullOrEmpty(search) || (Text(j, "title") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) || (Text(j, "jobId") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
            .Where(j => string.IsNullOrEmpty(c.Q("kind")) || Text(j, "taskKind") == c.Q("kind"))
            .Where(j => string.IsNullOrEmpty(c.Q("status")) || Text(j, "status") == c.Q("status"))
            .Where(j => (j["createdAt"]?.GetValue<long>() ?? 0) >= since)
            .Reverse().Select(j => (JsonNode)JobView(j));
        return Paged(rows, c);
    }

    static JsonObject? OwnSubaccount(State state, Call c)
        => c.User!.Kind == "account" ? state.Store.Get(Sys, $"accounts/{c.User.AccountId}/subaccounts/{c["id"]}") : null;

    static void ManagementRoutes(List<Route> list, State state)
    {
        Add(list, "PUT", "/cloud/jobs/{job}", true, async c =>
        {
            var body = await c.JsonAsync();
            var u = c.User!;
            lock (state.Gate)
            {
                var path = $"accounts/{u.AccountId}/jobs/{c["job"]}";
                var old = state.Store.Get(Sys, path);
                var revision = body["revision"]?.GetValue<long>() ?? 0;
                if (old is not null && (old["revision"]?.GetValue<long>() ?? 0) > revision) return Json(new JsonObject { ["accepted"] = false });
                body["id"] = old?["id"]?.GetValue<long>() ?? u.AccountId * 1_000_000L + Jobs(state, u.AccountId).Count() + 1;
                body["accountId"] = u.AccountId;
                body["subaccountId"] = old?["subaccountId"]?.DeepClone() ?? (u.SubaccountId is { } sid ? sid : null);
                body["jobId"] = c["job"];
                state.Store.Put(Sys, path, body);
                return Json(new JsonObject { ["accepted"] = true });
            }
        });
        Add(list, "GET", "/cloud/management/subaccounts", true, c =>
        {
            if (c.User!.Kind != "account") return Task.FromResult(Detail(403, "只有主账号可以管理子账号。"));
            var search = c.Q("search");
            var deleted = c.Q("deleted") == "true";
            var rows = state.Store.Children(Sys, $"accounts/{c.User.AccountId}/subaccounts").Select(x => x.Document)
                .Where(s => (s["deleted"]?.GetValue<bool>() ?? false) == deleted)
                .Where(s => string.IsNullOrEmpty(search) || (Text(s, "name") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) || (Text(s, "email") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                .Where(s => c.Q("state") switch { "enabled" => s["enabled"]?.GetValue<bool>() != false, "disabled" => s["enabled"]?.GetValue<bool>() == false, _ => true })
                .Select(s => (JsonNode)SubaccountInfo(s, state));
            return Task.FromResult(Paged(rows, c));
        });
        Add(list, "GET", "/cloud/management/subaccounts/{id}/audit", true, c =>
            Task.FromResult(OwnSubaccount(state, c) is null ? Detail(404, "子账号不存在。")
                : Paged(state.Store.Children(Sys, $"accounts/{c.User!.AccountId}/subaccounts/{c["id"]}/audit").Select(x => (JsonNode)DocumentStore.Public(x.Document)).Reverse(), c)));
        Add(list, "GET", "/cloud/management/subaccounts/{id}/jobs", true, c =>
            Task.FromResult(OwnSubaccount(state, c) is null ? Detail(404, "子账号不存在。")
                : JobList(Jobs(state, c.User!.AccountId).Where(j => Text(j, "subaccountId") == c["id"]), c)));
        Add(list, "GET", "/cloud/management/subaccounts/{id}/jobs/{job}", true, c =>
            Task.FromResult(OwnSubaccount(state, c) is not null && state.Store.Get(Sys, $"accounts/{c.User!.AccountId}/jobs/{c["job"]}") is { } j && Text(j, "subaccountId") == c["id"]
                ? Json(JobView(j)) : Detail(404, "任务不存在。")));
        Add(list, "POST", "/cloud/management/subaccounts/{id}/jobs/{job}/archive", true, c =>
        {
            if (OwnSubaccount(state, c) is null || state.Store.Get(Sys, $"accounts/{c.User!.AccountId}/jobs/{c["job"]}") is not { } j) return Task.FromResult(Detail(404, "任务不存在。"));
            j["archiveRequestedAt"] = NowSeconds();
            state.Store.Put(Sys, $"accounts/{c.User.AccountId}/jobs/{c["job"]}", j);
            return Task.FromResult(Json(new JsonObject()));
        });

        // The owner role (site owner) reads every account.
        Add(list, "GET", "/cloud/management/owner/accounts", true, c =>
        {
            if (c.User!.Role != "owner" || c.User.Kind != "account") return Task.FromResult(Detail(403, "只有站长可以查看全部账号。"));
            var search = c.Q("search");
            var rows = AllAccounts(state)
                .Where(a => string.IsNullOrEmpty(search) || (Text(a, "email") ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(a => (JsonNode)new JsonObject
                {
                    ["id"] = a["id"]!.GetValue<int>(), ["name"] = Text(a, "displayName") ?? "", ["email"] = Text(a, "email") ?? "", ["hasPassword"] = true,
                    ["quotaCent"] = 0, ["spentCent"] = Usage(state, a["id"]!.GetValue<int>()).Where(u => Text(u, "status") == "settled").Sum(u => u["amountCent"]!.GetValue<int>()),
                    ["reservedCent"] = Reserved(state, a["id"]!.GetValue<int>()), ["remainingCent"] = Balance(state, a["id"]!.GetValue<int>()),
                    ["enabled"] = a["enabled"]?.GetValue<bool>() ?? true, ["createdAt"] = a["createdAt"]?.GetValue<long>() ?? 0,
                    ["qianchuan"] = a["qianchuan"]?.GetValue<bool>() ?? false, ["garmentManageAll"] = true,
                });
            return Task.FromResult(Paged(rows, c));
        });
        Add(list, "GET", "/cloud/management/owner/jobs", true, c =>
        {
            if (c.User!.Role != "owner" || c.User.Kind != "account") return Task.FromResult(Detail(403, "只有站长可以查看全站任务。"));
            var accounts = int.TryParse(c.Q("accountId"), out var one) ? [one] : AllAccounts(state).Select(a => a["id"]!.GetValue<int>()).ToArray();
            return Task.FromResult(JobList(accounts.SelectMany(a => Jobs(state, a)).OrderBy(j => j["createdAt"]?.GetValue<long>() ?? 0), c));
        });
        Add(list, "GET", "/cloud/management/owner/accounts/{a}/jobs/{job}", true, c =>
            Task.FromResult(c.User!.Role != "owner" || c.User.Kind != "account" ? Detail(403, "只有站长可以查看全站任务。")
                : state.Store.Get(Sys, $"accounts/{c["a"]}/jobs/{c["job"]}") is { } j ? Json(JobView(j)) : Detail(404, "任务不存在。")));
        Add(list, "POST", "/cloud/management/owner/accounts/{a}/jobs/{job}/archive", true, c =>
        {
            if (c.User!.Role != "owner" || c.User.Kind != "account") return Task.FromResult(Detail(403, "只有站长可以查看全站任务。"));
            if (state.Store.Get(Sys, $"accounts/{c["a"]}/jobs/{c["job"]}") is not { } j) return Task.FromResult(Detail(404, "任务不存在。"));
            j["archiveRequestedAt"] = NowSeconds();
            state.Store.Put(Sys, $"accounts/{c["a"]}/jobs/{c["job"]}", j);
            return Task.FromResult(Json(new JsonObject()));
        });
    }
}
