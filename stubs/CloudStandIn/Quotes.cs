// Stands in for the cloud backend's free quotes in front of its billed batch jobs, which cannot be
// had here: a group's outfit batch (garment library and style library) and a style's product
// match. The quote lists the group's products (each a GENERATE row), priced from prices.json
// ("cloud/group-style-batch", "cloud/style-match"), with a fingerprint of what was quoted; the
// confirmed batch is billed (refused for want of balance).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static JsonObject GroupQuote(State state, Call c, string group, string priceLine, string? exceptGarment)
    {
        var unit = UnitPrice(state, "cloud", priceLine, "")["pricePerCallCent"]!.GetValue<int>();
        var garments = state.Store.Children(c.User!.Scope, "garments").Select(x => x.Document)
            .Where(g => Text(g, "group_id") == group && Text(g, "id") != exceptGarment && g["archived"]?.GetValue<bool>() != true && g["deleted"]?.GetValue<bool>() != true)
            .ToList();
        var items = new JsonArray(garments.Select(g => (JsonNode)new JsonObject
        {
            ["selection_id"] = Text(g, "id"), ["garment_id"] = Text(g, "id"), ["name"] = Text(g, "name") ?? "", ["reason"] = "GENERATE",
            ["eligible"] = true, ["cached"] = false, ["unit_price_cent"] = unit,
        }).ToArray());
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(group + "|" + unit + "|" + string.Join(",", garments.Select(g => Text(g, "id")))))).ToLowerInvariant()[..32];
        return new JsonObject
        {
            ["group_id"] = group, ["items"] = items, ["generate_count"] = items.Count, ["cost_cent"] = items.Count * unit, ["unit_price_cent"] = unit,
            ["unit_cent"] = unit, ["total"] = items.Count, ["fingerprint"] = fingerprint,
        };
    }

    static void QuoteRoutes(List<Route> list, State state)
    {
        Add(list, "POST", "/cloud/group-style-batches/preview", true, async c =>
        {
            var body = await c.JsonAsync();
            var quote = GroupQuote(state, c, Text(body, "group") ?? "", "group-style-batch", Text(body, "sourceGarment"));
            quote["source_garment_id"] = Text(body, "sourceGarment"); quote["source_board_id"] = Text(body, "sourceBoard"); quote["policy"] = Text(body, "policy");
            return Json(quote);
        });
        Add(list, "POST", "/cloud/style-library/batches/preview", true, async c =>
        {
            var body = await c.JsonAsync();
            var quote = GroupQuote(state, c, Text(body, "group") ?? "", "group-style-batch", null);
            quote["style_id"] = Text(body, "style_id"); quote["policy"] = Text(body, "policy");
            return Json(quote);
        });
        Add(list, "POST", "/cloud/style-library/{s}/match-preview", true, async c =>
        {
            var body = await c.JsonAsync();
            if (state.Store.Get(c.User!.Scope, "style-library/styles/" + c["s"]) is null) return Detail(404, "风格不存在。");
            var quote = GroupQuote(state, c, Text(body, "female_mannequin_group_id") ?? "", "style-match", null);
            quote["style_id"] = c["s"];
            return Json(quote);
        });
        // Confirming or continuing a batch starts billed AI work.
        foreach (var path in new[] { "/cloud/style-library/batches/{b}/continue", "/cloud/style-library/{s}/match-batches" })
            Add(list, "POST", path, true, c =>
                Task.FromResult(Balance(state, c.User!.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不运行云端 AI 任务。")));
    }
}
