// Stands in for the cloud backend's shared packs (detail-page template packs, buyer-show template
// packs, public buyer-show photo batches), which cannot be had here: an admin publishes a pack
// version (multipart: pack_id, version?, name, description, public, enabled, file); everyone lists
// the enabled public packs and downloads a version's bytes; an admin changes a pack's fields.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static readonly string[] PackCollections = ["detail-template-packs", "buyer-show-template-packs", "buyer-show-photo-batches"];

    static bool Flag(JsonObject o, string key, bool fallback) => o[key] switch
    {
        JsonValue v when v.TryGetValue<bool>(out var b) => b,
        JsonValue v when v.TryGetValue<string>(out var s) => s == "true",
        _ => fallback,
    };

    static void PackRoutes(List<Route> list, State state)
    {
        foreach (var collection in PackCollections)
        {
            var coll = collection;
            Add(list, "GET", $"/cloud/{coll}", true, c => Task.FromResult(List(state, "public", coll, c,
                keep: p => c.User!.IsAdmin || Flag(p, "enabled", true) && Flag(p, "public", true))));
            Add(list, "GET", $"/cloud/{coll}/{{id}}/{{version}}", true, c =>
            {
                if (state.Store.Get("public", $"{coll}/{c["id"]}") is not { } pack || pack["versions"]?[c["version"]] is not JsonObject version)
                    return Task.FromResult(Detail(404, "模板包不存在。"));
                if (!c.User!.IsAdmin && !(Flag(pack, "enabled", true) && Flag(pack, "public", true))) return Task.FromResult(Detail(404, "模板包不存在。"));
                return Task.FromResult(state.Store.ReadBlob(Text(version, "sha256")) is { } data ? Results.Bytes(data, "application/zip") : Detail(404, "模板包文件不存在。"));
            });
            Add(list, "POST", $"/cloud/{coll}", true, async c =>
            {
                if (!c.User!.IsAdmin) return Detail(403, "只有管理员可以发布。");
                var (body, blob, _) = await ReadAsync(state, c);
                if (blob is null) return Detail(400, "没有收到模板包文件。");
                var id = Text(body, "pack_id") ?? Text(body, "packId") ?? Guid.NewGuid().ToString("N");
                lock (state.Gate)
                {
                    var pack = state.Store.Get("public", $"{coll}/{id}") ?? new JsonObject { ["packId"] = id, ["versions"] = new JsonObject(), ["meta"] = new JsonObject() };
                    var versions = (JsonObject)pack["versions"]!;
                    var version = int.TryParse(Text(body, "version"), out var v) && v > 0 ? v : versions.Select(x => int.Parse(x.Key)).DefaultIfEmpty(0).Max() + 1;
                    var size = state.Store.ReadBlob(blob)!.LongLength;
                    versions[version.ToString()] = new JsonObject { ["sha256"] = blob, ["sizeBytes"] = size, ["publishedAt"] = NowSeconds() };
                    pack["version"] = version; pack["sha256"] = blob; pack["sizeBytes"] = size;
                    foreach (var key in new[] { "name", "description", "layoutId", "minRendererVersion" })
                        if (Text(body, key) is { } value) pack[key] = value;
                    pack["public"] = Flag(body, "public", true); pack["enabled"] = Flag(body, "enabled", true);
                    state.Store.Put("public", $"{coll}/{id}", pack);
                    return Json(new JsonObject { ["packId"] = id, ["version"] = version });
                }
            });
            Add(list, "PATCH", $"/cloud/{coll}/{{id}}", true, async c =>
            {
                if (!c.User!.IsAdmin) return Detail(403, "只有管理员可以修改。");
                var body = await c.JsonAsync();
                if (state.Store.Get("public", $"{coll}/{c["id"]}") is not { } pack) return Detail(404, "模板包不存在。");
                foreach (var (key, value) in body)
                    if (key is not ("packId" or "versions" or "sha256" or "sizeBytes" or "version")) pack[key] = value?.DeepClone();
                return Json(DocumentStore.Public(state.Store.Put("public", $"{coll}/{c["id"]}", pack)));
            });
        }
    }
}
