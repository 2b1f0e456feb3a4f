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

    static int Reserved(State state, int accountId)
        => Usage(state, accountId).Where(u => u["status"]!.GetValue<string>() == "pending").Sum(u => u["authorizedCent"]!.GetValue<int>());

    /// <summary>The sum of the account's ledger less what open authorizations hold.</summary>
    public static int Balance(State state, int accountId)
        => Ledger(state, accountId).Sum(e => e["deltaCent"]!.GetValue<int>()) - Reserved(state, accountId);

    static int Spent(State state, int accountId, int subaccountId)
        => Usage(state, accountId).Where(u => u["subaccountId"]?.GetValue<int>() == subaccountId && u["status"]!.GetValue<string>() == "settled").Sum(u => u["amountCent"]!.GetValue<int>());

    static readonly Dictionary<string, string> ReasonLabels = new()
    {
        ["registration"] = "注册", ["topup"] = "充值", ["adjust"] = "调整", ["rollback"] = "退回", ["charge"] = "扣费", ["opening"] = "期初",
    };

    static void AddLedger(State state, int accountId, int deltaCent, string reason, string who)
    {
        var id = Ledger(state, accountId).Count() + 1;
        var after = Ledger(state, accountId).Sum(e => e["deltaCent"]!.GetValue<int>()) + deltaCent;
        state.Store.Put(Sys, $"accounts/{accountId}/ledger/{id}", new JsonObject
        {
            ["entryId"] = id, ["deltaCent"] = deltaCent, ["balanceAfterCent"] = after, ["reason"] = reason,
            ["reasonLabel"] = ReasonLabels.GetValueOrDefault(reason, reason), ["operator"] = who, ["createdAt"] = NowSeconds(),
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
                    // Prices the program itself checks a quote against (CloudStyleMatchClient.Quote, MainWindow.StyleLibrary BatchUnit,
                    // CloudGarmentClient.SupportsDirectorLookAsync).
                    ["models"] = new JsonObject
                    {
                        ["cloud/group-style-batch"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 50 },
                        ["cloud/style-match"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 50 },
                        ["cloud/style-analysis"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 20 },
                        // StyleLightweightQuote / StyleAnalysisV4Quote accept 0 or 50 only.
                        ["cloud/style-group-analysis"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 50 },
                        ["cloud/look-director-plan"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 20 },
                        ["cloud/look-director-image"] = new JsonObject { ["mode"] = "per_call", ["pricePerCallCent"] = 50 },
                    },
                }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        }
    }

    /// <summary>A line of prices.json: "provider/model/tier", "provider/model", else "default".</summary>
    static JsonObject UnitPrice(State state, string provider, string model, string tier)
    {
        var prices = Prices(state);
        var (key, line) = prices["models"]?[$"{provider}/{model}/{tier}"] is { } exact ? ($"{provider}/{model}", exact)
            : prices["models"]?[$"{provider}/{model}"] is { } byModel ? ($"{provider}/{model}", byModel) : (null, prices["default"]!);
        return new JsonObject
        {
            ["mode"] = line["mode"]?.GetValue<string>() ?? "per_call",
            ["pricePerCallCent"] = line["pricePerCallCent"]?.GetValue<int>() ?? 0,
            ["pricePerSecondCent"] = line["pricePerSecondCent"]?.GetValue<int>() ?? 0,
            ["matchedProviderId"] = key is null ? null : provider, ["matchedModelId"] = key is null ? null : model,
            ["requestedTier"] = tier, ["tier"] = tier,
        };
    }

    static (int Page, int Size) Paging(Call c)
        => (Math.Max(1, int.TryParse(c.Q("page"), out var p) ? p : 1), Math.Clamp(int.TryParse(c.Q("pageSize"), out var s) ? s : 20, 1, 100));

    static JsonObject UsageItem(JsonObject u) => new()
    {
        ["id"] = u["usageId"]!.GetValue<long>(), ["status"] = u["status"]!.GetValue<string>(), ["mode"] = u["mode"]!.GetValue<string>(),
        ["units"] = u["actualSeconds"]?.GetValue<int>() ?? u["estimatedSeconds"]!.GetValue<int>(), ["amountCent"] = u["amountCent"]!.GetValue<int>(),
        ["jobId"] = u["jobId"]?.GetValue<string>() ?? "", ["createdAt"] = u["createdAt"]!.GetValue<long>(),
        ["providerId"] = u["providerId"]?.GetValue<string>(), ["modelId"] = u["modelId"]?.GetValue<string>(),
    };

    static JsonObject ByJob(JsonObject u) => new()
    {
        ["usageId"] = u["usageId"]!.GetValue<long>(), ["jobId"] = u["jobId"]?.GetValue<string>() ?? "", ["providerId"] = u["providerId"]?.GetValue<string>() ?? "",
        ["modelId"] = u["modelId"]?.GetValue<string>() ?? "", ["status"] = u["status"]!.GetValue<string>(), ["amountCent"] = u["amountCent"]!.GetValue<int>(),
        ["authorizedCent"] = u["authorizedCent"]!.GetValue<int>(), ["tier"] = u["tier"]?.GetValue<string>() ?? "", ["mode"] = u["mode"]!.GetValue<string>(),
    };

    /// <summary>A sub-account sees its own usage; the main account sees all.</summary>
    static IEnumerable<JsonObject> VisibleUsage(State state, Principal user)
        => Usage(state, user.AccountId).Where(u => user.SubaccountId is null || u["subaccountId"]?.GetValue<int>() == user.SubaccountId);

    static IEnumerable<JsonObject> RelayTasks(State state, Principal user)
        => VisibleUsage(state, user).SelectMany(u => state.Store.Children(Sys, $"accounts/{user.AccountId}/usage/{u["usageId"]}/relay-tasks").Select(x => x.Document));

    static IResult Paged(IEnumerable<JsonNode> rows, Call c)
    {
        var all = rows.ToList();
        var limit = int.TryParse(c.Q("limit"), out var l) ? Math.Clamp(l, 1, 100) : 100;
        var offset = int.TryParse(c.Q("offset"), out var o) ? Math.Max(0, o) : 0;
        return Json(new JsonObject { ["items"] = new JsonArray(all.Skip(offset).Take(limit).ToArray()), ["total"] = all.Count });
    }

    static void BillingRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/billing/balance", true, c =>
        {
            var u = c.User!;
            var answer = new JsonObject { ["balanceCent"] = Balance(state, u.AccountId), ["reservedCent"] = Reserved(state, u.AccountId) };
            if (u.SubaccountId is { } sid && state.Store.Get(Sys, $"accounts/{u.AccountId}/subaccounts/{sid}") is { } sub)
            {
                answer["quotaCent"] = sub["quotaCent"]?.GetValue<int>() ?? 0;
                answer["spentCent"] = Spent(state, u.AccountId, sid);
            }
            return Task.FromResult(Json(answer));
        });
        Add(list, "GET", "/cloud/billing/unit-price", true, c =>
            Task.FromResult(Json(UnitPrice(state, c.Q("providerId") ?? "", c.Q("modelId") ?? "", c.Q("tier") ?? ""))));
        Add(list, "POST", "/cloud/billing/authorize", true, async c =>
        {
            var body = await c.JsonAsync();
            var provider = Text(body, "providerId") ?? ""; var model = Text(body, "modelId") ?? ""; var tier = Text(body, "tier") ?? "";
            var price = UnitPrice(state, provider, model, tier);
            var perCall = price["mode"]!.GetValue<string>() == "per_call";
            var units = Math.Max(1, body["estimatedSeconds"]?.GetValue<int>() ?? 1);
            var estimated = perCall ? price["pricePerCallCent"]!.GetValue<int>() : price["pricePerSecondCent"]!.GetValue<int>() * units;
            lock (state.Gate)
            {
                var u = c.User!;
                var idempotency = Text(body, "idempotencyKey");
                if (idempotency is not null && VisibleUsage(state, u).FirstOrDefault(x => Text(x, "idempotencyKey") == idempotency && Text(x, "status") == "pending") is { } again)
                    return Json(Authorization(state, c, again, price));
                var balance = Balance(state, u.AccountId);
                if (balance <= 0 || balance < estimated) return Detail(402, RefusedForBalance);
                if (u.SubaccountId is { } sid && state.Store.Get(Sys, $"accounts/{u.AccountId}/subaccounts/{sid}") is { } sub
                    && sub["quotaCent"]?.GetValue<int>() is > 0 and var quota && Spent(state, u.AccountId, sid) + estimated > quota)
                    return Detail(402, "子账号额度不足，请联系主账号。");
                var usageId = u.AccountId * 1_000_000L + Usage(state, u.AccountId).Count() + 1;
                var key = "rk-" + Guid.NewGuid().ToString("N");
                var usage = new JsonObject
                {
                    ["usageId"] = usageId, ["providerId"] = provider, ["modelId"] = model, ["tier"] = tier,
                    ["mode"] = perCall ? "per_call" : "per_second", ["estimatedSeconds"] = units, ["authorizedCent"] = estimated,
                    ["amountCent"] = 0, ["status"] = "pending", ["jobId"] = Text(body, "jobId") ?? "", ["subaccountId"] = u.SubaccountId,
                    ["idempotencyKey"] = idempotency, ["createdAt"] = NowSeconds(), ["relayKey"] = key,
                };
                state.Store.Put(Sys, $"accounts/{u.AccountId}/usage/{usageId}", usage);
                state.Store.Put(Sys, "relay-keys/" + key, new JsonObject { ["accountId"] = u.AccountId, ["usageId"] = usageId });
                return Json(Authorization(state, c, usage, price));
            }
        });
        Add(list, "POST", "/cloud/billing/photo-reservations/inspect", true, async c =>
        {
            var body = await c.JsonAsync();
            var job = Text(body, "jobId");
            var usage = VisibleUsage(state, c.User!).LastOrDefault(u => job is not null && Text(u, "jobId") == job && Text(u, "providerId") == Text(body, "providerId"));
            var stateText = usage is null ? "unknown" : Text(usage, "status") == "pending" ? "ready" : Text(usage, "status") == "void" ? "released" : "unknown";
            return Json(new JsonObject { ["state"] = stateText });
        });
        Add(list, "POST", "/cloud/billing/settle", true, async c =>
        {
            var body = await c.JsonAsync();
            var u = c.User!;
            var path = $"accounts/{u.AccountId}/usage/{body["usageId"]?.GetValue<long>()}";
            lock (state.Gate)
            {
                if (state.Store.Get(Sys, path) is not { } usage) return Detail(404, "费用授权不存在。");
                if (usage["status"]!.GetValue<string>() == "settled")
                    return Json(new JsonObject { ["usageId"] = usage["usageId"]!.GetValue<long>(), ["actualSeconds"] = usage["actualSeconds"]!.GetValue<int>(), ["amountCent"] = usage["amountCent"]!.GetValue<int>(), ["balanceCent"] = Balance(state, u.AccountId), ["status"] = "settled" });
                if (usage["status"]!.GetValue<string>() != "pending") return Detail(409, "这笔费用授权已作废。");
                var seconds = Math.Max(0, body["actualSeconds"]?.GetValue<int>() ?? 0);
                var amount = usage["mode"]!.GetValue<string>() == "per_call" ? usage["authorizedCent"]!.GetValue<int>()
                    : Math.Min(usage["authorizedCent"]!.GetValue<int>(), seconds * UnitPrice(state, Text(usage, "providerId") ?? "", Text(usage, "modelId") ?? "", Text(usage, "tier") ?? "")["pricePerSecondCent"]!.GetValue<int>());
                usage["status"] = "settled"; usage["amountCent"] = amount; usage["actualSeconds"] = seconds; usage["settledAt"] = NowSeconds();
                state.Store.Put(Sys, path, usage);
                AddLedger(state, u.AccountId, -amount, "charge", u.Email);
                return Json(new JsonObject { ["usageId"] = usage["usageId"]!.GetValue<long>(), ["actualSeconds"] = seconds, ["amountCent"] = amount, ["balanceCent"] = Balance(state, u.AccountId), ["status"] = "settled" });
            }
        });
        Add(list, "POST", "/cloud/billing/void", true, async c =>
        {
            var body = await c.JsonAsync();
            var path = $"accounts/{c.User!.AccountId}/usage/{body["usageId"]?.GetValue<long>()}";
            lock (state.Gate)
            {
                if (state.Store.Get(Sys, path) is not { } usage) return Detail(404, "费用授权不存在。");
                if (usage["status"]!.GetValue<string>() == "settled") return Detail(409, "这笔费用已结算。");
                usage["status"] = "void"; state.Store.Put(Sys, path, usage);
                return Json(new JsonObject());
            }
        });
        Add(list, "POST", "/cloud/billing/void-abandoned", true, c =>
        {
            var count = 0;
            lock (state.Gate)
                foreach (var (path, usage) in state.Store.Children(Sys, $"accounts/{c.User!.AccountId}/usage"))
                    if (usage["status"]!.GetValue<string>() == "pending" && (c.User.SubaccountId is null || usage["subaccountId"]?.GetValue<int>() == c.User.SubaccountId)
                        && NowSeconds() - usage["createdAt"]!.GetValue<long>() > 6 * 3600)
                    { usage["status"] = "void"; state.Store.Put(Sys, path, usage); count++; }
            return Task.FromResult(Json(new JsonObject { ["voided"] = count }));
        });
        Add(list, "GET", "/cloud/billing/usage", true, c =>
        {
            var (page, size) = Paging(c);
            var all = VisibleUsage(state, c.User!).Reverse().ToList();
            var settled = all.Where(u => Text(u, "status") == "settled").ToList();
            return Task.FromResult(Json(new JsonObject
            {
                ["items"] = new JsonArray(all.Skip((page - 1) * size).Take(size).Select(u => (JsonNode)UsageItem(u)).ToArray()),
                ["summary"] = new JsonObject
                {
                    ["jobs"] = settled.Count, ["spentCent"] = settled.Sum(u => u["amountCent"]!.GetValue<int>()),
                    ["seconds"] = settled.Sum(u => u["actualSeconds"]?.GetValue<int>() ?? 0), ["reservedCent"] = all.Where(u => Text(u, "status") == "pending").Sum(u => u["authorizedCent"]!.GetValue<int>()),
                },
                ["page"] = page, ["pageSize"] = size, ["total"] = all.Count, ["totalPages"] = Math.Max(1, (all.Count + size - 1) / size),
            }));
        });
        Add(list, "GET", "/cloud/billing/ledger", true, c =>
        {
            var (page, size) = Paging(c);
            var all = Ledger(state, c.User!.AccountId).Reverse().ToList();
            int Sum(string reason) => all.Where(e => Text(e, "reason") == reason).Sum(e => e["deltaCent"]!.GetValue<int>());
            return Task.FromResult(Json(new JsonObject
            {
                ["items"] = new JsonArray(all.Skip((page - 1) * size).Take(size).Select(e => (JsonNode)DocumentStore.Public(e)).ToArray()),
                ["incomeCent"] = all.Where(e => e["deltaCent"]!.GetValue<int>() > 0).Sum(e => e["deltaCent"]!.GetValue<int>()),
                ["topupCent"] = Sum("topup"), ["adjustCent"] = Sum("adjust"),
                ["page"] = page, ["pageSize"] = size, ["total"] = all.Count, ["totalPages"] = Math.Max(1, (all.Count + size - 1) / size),
            }));
        });
        Add(list, "GET", "/cloud/billing/usage/by-job/{job}", true, c =>
            Task.FromResult(VisibleUsage(state, c.User!).LastOrDefault(u => Text(u, "jobId") == c["job"]) is { } u ? Json(ByJob(u)) : Detail(404, "没有这个任务的费用记录。")));
        // Analysis lines the operator lists in analysis-options.json ({"options":[…],"prompts":{…},"keyedProviders":[…]});
        // their keys come with each Authorize, so they are reached only with a balance.
        Add(list, "GET", "/cloud/billing/analysis-options", true, c =>
        {
            var answer = DataFile(state, "analysis-options.json") ?? new JsonObject();
            answer["options"] ??= new JsonArray();
            answer["prompts"] ??= new JsonObject();
            answer["keyedProviders"] ??= new JsonArray();
            answer["relayBaseUrl"] = Origin(c) + "/relay";
            answer["familyClassifier"] ??= false;
            return Task.FromResult(Json(answer));
        });
        Add(list, "GET", "/cloud/billing/asset-upload-config", true, c =>
        {
            var token = "ut-" + Guid.NewGuid().ToString("N");
            state.Store.Put(Sys, "asset-upload-tokens/" + token, new JsonObject { ["accountId"] = c.User!.AccountId, ["createdAt"] = NowSeconds() });
            return Task.FromResult(Json(new JsonObject { ["uploadUrl"] = Origin(c) + "/cloud/assets/upload", ["uploadToken"] = token }));
        });
        Add(list, "GET", "/cloud/billing/usage/{id}/relay-tasks", true, c =>
            Task.FromResult(Paged(RelayTasks(state, c.User!).Where(t => Text(t, "usageId") == c["id"]).Select(t => (JsonNode)DocumentStore.Public(t)), c)));
        Add(list, "GET", "/cloud/billing/image-tasks", true, c =>
            Task.FromResult(Paged(RelayTasks(state, c.User!).Where(t => Text(t, "kind") == "image" && (c.Q("jobId") is not { } job || (Text(t, "jobId") ?? "").StartsWith(job, StringComparison.Ordinal)))
                .Select(t => (JsonNode)new JsonObject
                {
                    ["taskId"] = Text(t, "taskId"), ["providerId"] = Text(t, "providerId") ?? "", ["jobId"] = Text(t, "jobId") ?? "",
                    ["shot"] = ShotOf(Text(t, "jobId")), ["usageId"] = t["usageId"]!.GetValue<long>(), ["status"] = Text(t, "status"), ["createdAt"] = t["createdAt"]!.GetValue<long>(),
                }), c)));
        // Classifying a product family needs an AI model, which this stand-in does not run: "auto" is the client's own "cannot tell".
        Add(list, "POST", "/cloud/billing/classify-product-family", true, c => Task.FromResult(Json(new JsonObject { ["family"] = "auto" })));
        // Test-only: gives an account a balance. Answers 404 unless started with --test-grants.
        Add(list, "POST", "/test/grant", false, async c =>
        {
            if (!state.TestGrants) return Detail(404, "Not Found");
            var body = await c.JsonAsync();
            if (AccountByEmail(state, Text(body, "email") ?? "") is not { } account) return Detail(404, "账号不存在。");
            var id = account["id"]!.GetValue<int>();
            lock (state.Gate) AddLedger(state, id, body["amountCent"]!.GetValue<int>(), "adjust", "test");
            return Json(new JsonObject { ["balanceCent"] = Balance(state, id) });
        });
    }

    static int ShotOf(string? job)
        => job is not null && job.LastIndexOf("-shot", StringComparison.Ordinal) is var at and >= 0 && int.TryParse(job[(at + 5)..], out var shot) ? shot : 0;

    static JsonObject Authorization(State state, Call c, JsonObject usage, JsonObject price) => new()
    {
        ["usageId"] = usage["usageId"]!.GetValue<long>(), ["providerId"] = Text(usage, "providerId") ?? "", ["modelId"] = Text(usage, "modelId") ?? "",
        ["mode"] = Text(usage, "mode"), ["tier"] = Text(usage, "tier") ?? "",
        ["pricePerSecondCent"] = price["pricePerSecondCent"]!.GetValue<int>(), ["pricePerCallCent"] = price["pricePerCallCent"]!.GetValue<int>(),
        ["estimatedSeconds"] = usage["estimatedSeconds"]!.GetValue<int>(), ["estimatedCent"] = usage["authorizedCent"]!.GetValue<int>(),
        ["authorizedCent"] = usage["authorizedCent"]!.GetValue<int>(), ["balanceCent"] = Balance(state, c.User!.AccountId),
        ["providerApiKey"] = Text(usage, "relayKey"), ["relayBaseUrl"] = Origin(c) + "/relay",
    };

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
            var key = Text(body, "idempotencyKey");
            lock (state.Gate)
            {
                // The same idempotency key answers the order it made before.
                if (key is not null && state.Store.Children(Sys, "orders").Select(x => x.Document)
                        .FirstOrDefault(o => o["accountId"]!.GetValue<int>() == c.User!.AccountId && Text(o, "idempotencyKey") == key) is { } again)
                    return Json(new JsonObject
                    {
                        ["order"] = OrderView(again), ["payUrl"] = Text(again, "payUrl"), ["qrCode"] = Text(again, "payUrl"),
                        ["sandbox"] = true, ["timeoutExpress"] = "15m", ["channel"] = "native",
                    });
                var id = state.Store.Children(Sys, "orders").Count + 1L;
                var origin = $"{c.Http.Request.Scheme}://{c.Http.Request.Host}";
                var order = new JsonObject
                {
                    ["orderId"] = id, ["accountId"] = c.User!.AccountId, ["subaccountId"] = c.User.SubaccountId,
                    ["outTradeNo"] = $"SI{DateTime.UtcNow:yyyyMMddHHmmss}{id:D6}", ["amountCent"] = amount, ["status"] = "pending",
                    ["createdAt"] = NowSeconds(), ["payUrl"] = $"{origin}/cloud/pay/{id}/page", ["idempotencyKey"] = key,
                };
                state.Store.Put(Sys, "orders/" + id, order);
                return Json(new JsonObject
                {
                    ["order"] = OrderView(order), ["payUrl"] = order["payUrl"]!.GetValue<string>(), ["qrCode"] = order["payUrl"]!.GetValue<string>(),
                    ["sandbox"] = true, ["timeoutExpress"] = "15m", ["channel"] = "native",
                });
            }
        });
        // The caller's unpaid orders are closed: their QR can no longer be paid.
        Add(list, "POST", "/cloud/pay/intents/reset", true, c =>
        {
            var cleared = 0;
            lock (state.Gate)
                foreach (var (path, order) in state.Store.Children(Sys, "orders"))
                    if (order["accountId"]!.GetValue<int>() == c.User!.AccountId && Text(order, "status") == "pending"
                        && (c.User.SubaccountId is null || order["subaccountId"]?.GetValue<int>() == c.User.SubaccountId))
                    { order["status"] = "closed"; state.Store.Put(Sys, path, order); cleared++; }
            return Task.FromResult(Json(new JsonObject { ["cleared"] = cleared }));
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
