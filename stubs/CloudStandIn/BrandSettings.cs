// Stands in for the cloud backend's detail-page brand settings, which cannot be had here: the
// logo placement, footer text, main background and the logo picture (kept by SHA-256) of an
// account, saved and read back; 404 until first saved.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    const string BrandPath = "detail-brand-settings";

    static void BrandRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/detail-brand-settings", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, BrandPath) is { } s ? Json(DocumentStore.Public(s)) : Detail(404, "还没有品牌设置。")));
        Add(list, "GET", "/cloud/detail-brand-settings/logo", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, BrandPath)?["logo"] is JsonObject logo && state.Store.ReadBlob(Text(logo, "sha256")) is { } data
                ? Results.Bytes(data, Text(logo, "mime") ?? "image/png") : Detail(404, "还没有品牌 Logo。")));
        Add(list, "PUT", "/cloud/detail-brand-settings", true, async c =>
        {
            var body = await c.JsonAsync();
            lock (state.Gate)
            {
                var old = state.Store.Get(c.User!.Scope, BrandPath);
                JsonNode? logo = old?["logo"]?.DeepClone();
                if (body["removeLogo"]?.GetValue<bool>() == true) logo = null;
                if (Text(body, "logoBase64") is { } base64)
                {
                    var data = Convert.FromBase64String(base64);
                    var sha = state.Store.SaveBlob(data);
                    logo = new JsonObject
                    {
                        ["bucket"] = "stand-in", ["objectKey"] = "brand/" + sha, ["mime"] = Text(body, "logoMime") ?? Media.Sniff(data, null),
                        ["sha256"] = Convert.ToHexString(SHA256.HashData(data)), ["sizeBytes"] = data.LongLength,
                    };
                }
                var settings = new JsonObject
                {
                    ["logoX"] = body["logoX"]?.DeepClone() ?? 0, ["logoY"] = body["logoY"]?.DeepClone() ?? 0, ["logoHeight"] = body["logoHeight"]?.DeepClone() ?? 0,
                    ["footerText"] = Text(body, "footerText") ?? "", ["mainBackground"] = Text(body, "mainBackground") ?? "",
                    ["updatedAt"] = NowSeconds(), ["revision"] = (old?["revision"]?.GetValue<int>() ?? 0) + 1, ["logo"] = logo,
                };
                return Json(DocumentStore.Public(state.Store.Put(c.User.Scope, BrandPath, settings)));
            }
        });
    }
}
