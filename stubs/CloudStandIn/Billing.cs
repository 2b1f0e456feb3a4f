// Stands in for the cloud backend's billing and payment services (a plain stand-in that answers
// unpaid): every account's balance starts at 0 and nothing here raises it. Unit prices come from
// <data>/prices.json; a job's Authorize is refused for want of balance; orders are created and
// left unpaid (no payment provider is reached); the free trial grants nothing. Only a test's own
// call may give an account a balance: POST /test/grant, which answers only when the stand-in was
// started with --test-grants (no README command or start sets it).
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace CloudStandIn;

public static partial class StandInServer
{
    public const string RefusedForBalance = "余额不足，请先充值。";

    public static string Yuan(int cent) => $"{cent / 100.0:F2} 元";

    static IEnumerable<JsonObject> Ledger(State state, int accountId) => state.Store.Children(Sys, $"accounts/{accountId}/ledger").Select(x => x.Document);
    static IEnumerable<JsonObject> Usage(State state, int accountId) => state.Store.Children(Sys, $"accounts/{accountId}/usage").Select(x => x.Document);

    /// <summary>The sum of the account's ledger less what open authorizations hold.</summary>
    public static int Balance(State state, int accountId)
        => Ledger(state, accountId).Sum(e => e["amountCent"]!.GetValue<int>())
           - Usage(state, accountId).Where(u => u["status"]!.GetValue<string>() == "authorized").Sum(u => u["authorizedCent"]!.GetValue<int>());

    static int Spent(State state, int accountId, int subaccountId)
        => Usage(state, accountId).Where(u => u["subaccountId"]?.GetValue<int>() == subaccountId && u["status"]!.GetValue<string>() == "settled").Sum(u => u["amountCent"]!.GetValue<int>());

    static void AddLedger(State state, int accountId, int amountCent, string kind, string note)
    {
        var id = Ledger(state, accountId).Count() + 1;
        var balance = Balance(state, accountId) + amountCent;
        state.Store.Put(Sys, $"accounts/{accountId}/ledger/{id}", new JsonObject
        {
            ["id"] = id, ["kind"] = kind, ["amountCent"] = amountCent, ["balanceCent"] = balance, ["note"] = note, ["createdAt"] = NowSeconds(),
        });
    }

    /// <summary>The price list the operator keeps in prices.json; written at first start with one default line.</summary>
    static JsonObject Prices(State state)
    {
        var file = Path.Combine(state.Root, "prices.json");
        lock (state.Gate)
        {
            if (!File.Exists(file))
                File.WriteAllText(file, new JsonObject
                {
                    ["default"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 100, ["pricePerSecondCent"] = 10 },
                    ["models"] = new JsonObject(),
                }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        }
    }

    static JsonObject UnitPrice(State state, string provider, string model, string tier)
    {
        var prices = Prices(state);
        var line = prices["models"]?[$"{provider}/{model}/{tier}"] ?? prices["models"]?[$"{provider}/{model}"] ?? prices["default"]!;
        return new JsonObject
        {
            ["providerId"] = provider, ["modelId"] = model, ["tier"] = tier,
            ["mode"] = line["mode"]?.GetValue<string>() ?? "per_call",
            ["pricePerCallCent"] = line["pricePerCallCent"]?.GetValue<int>() ?? 0,
            ["pricePerSecondCent"] = line["pricePerSecondCent"]?.GetValue<int>() ?? 0,
        };
    }

    static IResult Page(IEnumerable<JsonObject> rows, Call c)
    {
        var all = rows.Reverse().ToList();
        var page = Math.Max(1, int.TryParse(c.Q("page"), out var p) ? p : 1);
        var size = Math.Clamp(int.TryParse(c.Q("pageSize") ?? c.Q("page_size") ?? c.Q("limit"), out var s) ? s : 20, 1, 100);
        var offset = int.TryParse(c.Q("offset"), out var o) ? Math.Max(0, o) : (page - 1) * size;
        var items = all.Skip(offset).Take(size).Select(d => (JsonNode)DocumentStore.Public(d)).ToArray();
        return Json(new JsonObject { ["items"] = new JsonArray(items), ["total"] = all.Count, ["page"] = page, ["pageSize"] = size });
    }

    static void BillingRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/billing/balance", true, c =>
        {
            var balance = Balance(state, c.User!.AccountId);
            return Task.FromResult(Json(new JsonObject { ["balanceCent"] = balance, ["balanceDisplay"] = Yuan(balance) }));
        });
        Add(list, "GET", "/cloud/billing/unit-price", true, c =>
            Task.FromResult(Json(UnitPrice(state, c.Q("providerId") ?? c.Q("provider_id") ?? "", c.Q("modelId") ?? c.Q("model_id") ?? "", c.Q("tier") ?? ""))));
        Add(list, "GET", "/cloud/billing/usage", true, c => Task.FromResult(Page(Usage(state, c.User!.AccountId), c)));
        Add(list, "GET", "/cloud/billing/ledger", true, c => Task.FromResult(Page(Ledger(state, c.User!.AccountId), c)));
        Add(list, "POST", "/cloud/billing/authorize", true, async c =>
        {
            var body = await c.JsonAsync();
            var provider = Text(body, "providerId") ?? ""; var model = Text(body, "modelId") ?? ""; var tier = Text(body, "tier") ?? "";
            var price = UnitPrice(state, provider, model, tier);
            var perCall = price["mode"]!.GetValue<string>() == "per_call" || Text(body, "mode") is "per_call" or "PerCall";
            var units = Math.Max(1, body["estimatedSeconds"]?.GetValue<int>() ?? body["units"]?.GetValue<int>() ?? 1);
            var estimated = perCall ? price["pricePerCallCent"]!.GetValue<int>() * units : price["pricePerSecondCent"]!.GetValue<int>() * units;
            lock (state.Gate)
            {
                var balance = Balance(state, c.User!.AccountId);
                if (balance <= 0 || balance < estimated) return Detail(402, RefusedForBalance);
                if (c.User.SubaccountId is { } sid && state.Store.Get(Sys, $"accounts/{c.User.AccountId}/subaccounts/{sid}") is { } sub
                    && sub["quotaCent"]?.GetValue<int>() is > 0 and var quota && Spent(state, c.User.AccountId, sid) + estimated > quota)
                    return Detail(402, "子账号额度不足，请联系主账号。");
                var usageId = Usage(state, c.User.AccountId).Count() + 1 + c.User.AccountId * 1_000_000L;
                var key = "rk-" + Guid.NewGuid().ToString("N");
                var usage = new JsonObject
                {
                    ["usageId"] = usageId, ["providerId"] = provider, ["modelId"] = model, ["tier"] = tier,
                    ["mode"] = perCall ? "per_call" : "per_second", ["estimatedSeconds"] = units, ["authorizedCent"] = estimated,
                    ["amountCent"] = 0, ["status"] = "authorized", ["jobId"] = Text(body, "jobId") ?? "", ["subaccountId"] = c.User.SubaccountId,
                    ["createdAt"] = NowSeconds(), ["_relayKey"] = key,
                };
                state.Store.Put(Sys, $"accounts/{c.User.AccountId}/usage/{usageId}", usage);
                state.Store.Put(Sys, "relay-keys/" + key, new JsonObject { ["accountId"] = c.User.AccountId, ["usageId"] = usageId });
                var origin = $"{c.Http.Request.Scheme}://{c.Http.Request.Host}";
                return Json(new JsonObject
                {
                    ["usageId"] = usageId, ["providerId"] = provider, ["modelId"] = model, ["mode"] = usage["mode"]!.GetValue<string>(), ["tier"] = tier,
                    ["pricePerSecondCent"] = price["pricePerSecondCent"]!.GetValue<int>(), ["pricePerCallCent"] = price["pricePerCallCent"]!.GetValue<int>(),
                    ["estimatedSeconds"] = units, ["estimatedCent"] = estimated, ["authorizedCent"] = estimated,
                    ["balanceCent"] = Balance(state, c.User.AccountId), ["providerApiKey"] = key, ["relayBaseUrl"] = origin + "/relay",
                });
            }
        });
        Add(list, "POST", "/cloud/billing/usage/{id}/settle", true, async c =>
        {
            var body = await c.JsonAsync();
            var path = $"accounts/{c.User!.AccountId}/usage/{c["id"]}";
            lock (state.Gate)
            {
                if (state.Store.Get(Sys, path) is not { } usage) return Detail(404, "预授权不存在。");
                if (usage["status"]!.GetValue<string>() != "authorized") return Detail(409, "这笔预授权已结算或作废。");
                var seconds = Math.Max(1, body["actualSeconds"]?.GetValue<int>() ?? 1);
                var price = UnitPrice(state, Text(usage, "providerId") ?? "", Text(usage, "modelId") ?? "", Text(usage, "tier") ?? "");
                var amount = usage["mode"]!.GetValue<string>() == "per_call" ? usage["authorizedCent"]!.GetValue<int>()
                    : Math.Min(usage["authorizedCent"]!.GetValue<int>(), seconds * price["pricePerSecondCent"]!.GetValue<int>());
                usage["status"] = "settled"; usage["amountCent"] = amount; usage["actualSeconds"] = seconds; usage["settledAt"] = NowSeconds();
                state.Store.Put(Sys, path, usage);
                AddLedger(state, c.User.AccountId, -amount, "charge", $"{usage["providerId"]}/{usage["modelId"]} #{c["id"]}");
                return Json(new JsonObject { ["usageId"] = usage["usageId"]!.GetValue<long>(), ["actualSeconds"] = seconds, ["amountCent"] = amount, ["balanceCent"] = Balance(state, c.User.AccountId), ["status"] = "settled" });
            }
        });
        foreach (var verb in new[] { "void", "release" })
            Add(list, "POST", $"/cloud/billing/usage/{{id}}/{verb}", true, c =>
            {
                var path = $"accounts/{c.User!.AccountId}/usage/{c["id"]}";
                lock (state.Gate)
                {
                    if (state.Store.Get(Sys, path) is not { } usage) return Task.FromResult(Detail(404, "预授权不存在。"));
                    if (usage["status"]!.GetValue<string>() == "authorized") { usage["status"] = "voided"; state.Store.Put(Sys, path, usage); }
                    return Task.FromResult(Json(new JsonObject { ["usageId"] = usage["usageId"]!.GetValue<long>(), ["status"] = usage["status"]!.GetValue<string>(), ["balanceCent"] = Balance(state, c.User.AccountId) }));
                }
            });
        Add(list, "POST", "/cloud/billing/void-abandoned", true, c =>
        {
            var count = 0;
            lock (state.Gate)
                foreach (var (path, usage) in state.Store.Children(Sys, $"accounts/{c.User!.AccountId}/usage"))
                    if (usage["status"]!.GetValue<string>() == "authorized" && (c.User.SubaccountId is null || usage["subaccountId"]?.GetValue<int>() == c.User.SubaccountId))
                    { usage["status"] = "voided"; state.Store.Put(Sys, path, usage); count++; }
            return Task.FromResult(Json(new JsonObject { ["voided"] = count }));
        });
        Add(list, "GET", "/cloud/billing/usage/{id}/relay-tasks", true, c =>
        {
            var items = state.Store.Children(Sys, $"accounts/{c.User!.AccountId}/usage/{c["id"]}/relay-tasks").Select(x => (JsonNode)DocumentStore.Public(x.Document)).ToArray();
            return Task.FromResult(Json(new JsonObject { ["items"] = new JsonArray(items), ["total"] = items.Length }));
        });
        Add(list, "POST", "/cloud/billing/free-trial", true, c =>
        {
            var balance = Balance(state, c.User!.AccountId);
            return Task.FromResult(Json(new JsonObject { ["granted"] = false, ["grantedCent"] = 0, ["balanceCent"] = balance, ["detail"] = "当前没有可领取的试用额度。" }));
        });

        // Test-only: gives an account a balance. Answers 404 unless started with --test-grants.
        Add(list, "POST", "/test/grant", false, async c =>
        {
            if (!state.TestGrants) return Detail(404, "Not Found");
            var body = await c.JsonAsync();
            if (AccountByEmail(state, Text(body, "email") ?? "") is not { } account) return Detail(404, "账号不存在。");
            var id = account["id"]!.GetValue<int>();
            lock (state.Gate) AddLedger(state, id, body["amountCent"]!.GetValue<int>(), "grant", "test grant");
            return Json(new JsonObject { ["balanceCent"] = Balance(state, id) });
        });
    }

    // ------------------------------------------------------------------
    // Payment orders: created and left unpaid.
    // ------------------------------------------------------------------

    static JsonObject OrderView(JsonObject order) => new()
    {
        ["orderId"] = order["orderId"]!.GetValue<long>(), ["outTradeNo"] = order["outTradeNo"]!.GetValue<string>(),
        ["amountCent"] = order["amountCent"]!.GetValue<int>(), ["amountDisplay"] = Yuan(order["amountCent"]!.GetValue<int>()),
        ["status"] = order["status"]!.GetValue<string>(), ["tradeNo"] = "", ["createdAt"] = order["createdAt"]!.GetValue<long>(), ["paidAt"] = null,
        ["channel"] = "native", ["hasQr"] = true,
    };

    static JsonObject? OwnOrder(State state, Call c)
        => long.TryParse(c["id"], out var id) && state.Store.Get(Sys, "orders/" + id) is { } order
           && order["accountId"]!.GetValue<int>() == c.User!.AccountId ? order : null;

    static void PayRoutes(List<Route> list, State state)
    {
        Add(list, "POST", "/cloud/pay/create", true, async c =>
        {
            var body = await c.JsonAsync();
            var amount = body["amountCent"]?.GetValue<int>() ?? 0;
            if (amount <= 0) return Detail(400, "充值金额无效。");
            lock (state.Gate)
            {
                var id = state.Store.Children(Sys, "orders").Count + 1L;
                var origin = $"{c.Http.Request.Scheme}://{c.Http.Request.Host}";
                var order = new JsonObject
                {
                    ["orderId"] = id, ["accountId"] = c.User!.AccountId, ["subaccountId"] = c.User.SubaccountId,
                    ["outTradeNo"] = $"SI{DateTime.UtcNow:yyyyMMddHHmmss}{id:D6}", ["amountCent"] = amount, ["status"] = "pending",
                    ["createdAt"] = NowSeconds(), ["payUrl"] = $"{origin}/cloud/pay/{id}/page",
                };
                state.Store.Put(Sys, "orders/" + id, order);
                return Json(new JsonObject
                {
                    ["order"] = OrderView(order), ["payUrl"] = order["payUrl"]!.GetValue<string>(), ["qrCode"] = order["payUrl"]!.GetValue<string>(),
                    ["sandbox"] = true, ["timeoutExpress"] = "15m", ["channel"] = "native",
                });
            }
        });
        Add(list, "GET", "/cloud/pay/orders", true, c =>
        {
            var limit = Math.Clamp(int.TryParse(c.Q("limit"), out var l) ? l : 20, 1, 100);
            var orders = state.Store.Children(Sys, "orders").Select(x => x.Document)
                .Where(o => o["accountId"]!.GetValue<int>() == c.User!.AccountId).Reverse().Take(limit).Select(o => (JsonNode)OrderView(o)).ToArray();
            return Task.FromResult(Json(new JsonObject { ["orders"] = new JsonArray(orders) }));
        });
        Add(list, "GET", "/cloud/pay/{id}", true, c =>
        {
            if (OwnOrder(state, c) is not { } order) return Task.FromResult(Detail(404, "订单不存在。"));
            var balance = Balance(state, c.User!.AccountId);
            return Task.FromResult(Json(new JsonObject { ["order"] = OrderView(order), ["balanceCent"] = balance, ["balanceDisplay"] = Yuan(balance) }));
        });
        // No payment provider stands behind this: a sync finds the order still unpaid.
        Add(list, "POST", "/cloud/pay/{id}/sync", true, c =>
        {
            if (OwnOrder(state, c) is not { } order) return Task.FromResult(Detail(404, "订单不存在。"));
            var balance = Balance(state, c.User!.AccountId);
            return Task.FromResult(Json(new JsonObject { ["order"] = OrderView(order), ["balanceCent"] = balance, ["balanceDisplay"] = Yuan(balance) }));
        });
        Add(list, "GET", "/cloud/pay/{id}/qr.png", true, c =>
        {
            if (OwnOrder(state, c) is not { } order) return Task.FromResult(Detail(404, "订单不存在。"));
            var png = PngByteQRCodeHelper.GetQRCode(order["payUrl"]!.GetValue<string>(), QRCodeGenerator.ECCLevel.M, 8);
            return Task.FromResult(Results.Bytes(png, "image/png"));
        });
        Add(list, "GET", "/cloud/pay/{id}/page", false, c =>
            Task.FromResult(Results.Text("<!doctype html><meta charset=utf-8><p>本机云端替身不接收付款：订单保持未支付。</p>", "text/html; charset=utf-8")));
    }
}
