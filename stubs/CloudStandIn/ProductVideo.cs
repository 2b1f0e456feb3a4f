// Stands in for the cloud backend's scripted product video service, which cannot be had here:
// projects (with their uploaded product pictures, materials and references) are stored, listed,
// read and deleted; scripts, storyboard images and the video are AI work the cloud bills, refused
// for want of balance (and, with a test's balance, not run: the stand-in has no model). Steps that
// need a script answer 409 while there is none; a path naming no project answers 404. Prices come
// from prices.json ("product-video/script", "product-video/image", "product-video/video").
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static string ProjectPath(Call c) => "product-video/projects/" + c["id"];

    static JsonObject? StoredFile(State state, JsonNode? file)
    {
        if (file is not JsonObject f || Text(f, "dataBase64") is not { } data) return null;
        var bytes = Convert.FromBase64String(data);
        return new JsonObject { ["name"] = Text(f, "name") ?? "", ["sha256"] = state.Store.SaveBlob(bytes), ["mime"] = Media.Sniff(bytes, null), ["size"] = bytes.LongLength };
    }

    static IResult ProjectAnswer(JsonObject project) => Json(DocumentStore.Public(project));

    static Func<Call, Task<IResult>> Billed(State state, string what) => c =>
        Task.FromResult(state.Store.Get(c.User!.Scope, ProjectPath(c)) is null ? Detail(404, "项目不存在。")
            : Balance(state, c.User.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, $"本机云端替身不提供{what}。"));

    /// <summary>
    /// No route here ever writes scripts, selectedScript, storyboard or video on a project, and
    /// selectedScript starts as null. So on every stored project these steps answer 409.
    /// </summary>
    static Func<Call, Task<IResult>> NeedsStep(State state, string step, string missing) => c =>
    {
        if (state.Store.Get(c.User!.Scope, ProjectPath(c)) is not { } project) return Task.FromResult(Detail(404, "项目不存在。"));
        return Task.FromResult(project[step] is JsonObject ? ProjectAnswer(project) : Detail(409, missing));
    };

    static void ProductVideoRoutes(List<Route> list, State state)
    {
        Add(list, "GET", "/cloud/product-video/projects", true, c => Task.FromResult(List(state, c.User!.Scope, "product-video/projects", c)));
        Add(list, "POST", "/cloud/product-video/projects", true, async c =>
        {
            var body = await c.JsonAsync();
            var id = Guid.NewGuid().ToString("N");
            var now = NowSeconds();
            var theme = Text(body, "theme") ?? "";
            var project = new JsonObject
            {
                ["projectId"] = id, ["title"] = theme, ["identityMode"] = Text(body, "identityMode") ?? "auto", ["scriptStyle"] = Text(body, "scriptStyle") ?? "creator",
                ["videoMode"] = Text(body, "videoMode") ?? "real", ["firstFrameFace"] = Text(body, "firstFrameFace") ?? "look",
                ["durationSeconds"] = body["durationSeconds"]?.DeepClone() ?? 15, ["useFirstFrame"] = body["useFirstFrame"]?.DeepClone() ?? false,
                ["prices"] = new JsonObject
                {
                    ["scriptCent"] = UnitPrice(state, "product-video", "script", "")["pricePerCallCent"]!.GetValue<int>(),
                    ["imageCent"] = UnitPrice(state, "product-video", "image", "")["pricePerCallCent"]!.GetValue<int>(),
                    ["videoPerSecondCent"] = UnitPrice(state, "product-video", "video", "")["pricePerSecondCent"]!.GetValue<int>(),
                },
                ["createdAt"] = now, ["updatedAt"] = now, ["selectedScript"] = null, ["scriptRevision"] = 0, ["scriptStale"] = false,
                ["scene"] = Text(body, "scene"), ["replicateReference"] = body["replicateReference"]?.DeepClone() ?? false, ["resolution"] = Text(body, "resolution"),
                ["_productImages"] = new JsonArray(((body["productImages"] as JsonArray) ?? []).Select(f => (JsonNode?)StoredFile(state, f)).Where(f => f is not null).ToArray()),
                ["_materials"] = new JsonArray(((body["materials"] as JsonArray) ?? []).Select(f => (JsonNode?)StoredFile(state, f)).Where(f => f is not null).ToArray()),
                ["_identityPhoto"] = StoredFile(state, body["identityPhoto"]), ["_referenceVideo"] = StoredFile(state, body["referenceVideo"]), ["_background"] = StoredFile(state, body["background"]),
            };
            if (((JsonArray)project["_productImages"]!).Count == 0) return Detail(400, "请至少上传一张商品图。");
            return ProjectAnswer(state.Store.Put(c.User!.Scope, "product-video/projects/" + id, project));
        });
        Add(list, "GET", "/cloud/product-video/projects/{id}", true, c =>
            Task.FromResult(state.Store.Get(c.User!.Scope, ProjectPath(c)) is { } p ? ProjectAnswer(p) : Detail(404, "项目不存在。")));
        Add(list, "DELETE", "/cloud/product-video/projects/{id}", true, c =>
            Task.FromResult(state.Store.Delete(c.User!.Scope, ProjectPath(c)) ? Json(new JsonObject()) : Detail(404, "项目不存在。")));
        Add(list, "POST", "/cloud/product-video/projects/{id}/scripts", true, Billed(state, "脚本生成"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/scripts/choose", true, NeedsStep(state, "scripts", "还没有脚本，请先生成脚本。"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/scripts/edit", true, NeedsStep(state, "scripts", "还没有脚本，请先生成脚本。"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/storyboard/preview", true, NeedsStep(state, "selectedScript", "请先选定脚本。"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/storyboard", true, Billed(state, "分镜图生成"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/storyboard/cancel", true, NeedsStep(state, "storyboard", "没有进行中的分镜。"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/storyboard/images/{index}/regenerate", true, Billed(state, "分镜图生成"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/storyboard/images/{index}/delete", true, NeedsStep(state, "storyboard", "没有分镜图。"));
        Add(list, "POST", "/cloud/product-video/projects/{id}/video", true, Billed(state, "视频生成"));
        Add(list, "GET", "/cloud/product-video/projects/{id}/video/{step}", true, NeedsStep(state, "video", "这个项目还没有视频。"));
        // Any other project path (an empty or unknown id, e.g. projects//storyboard) names no project.
        foreach (var method in new[] { "GET", "POST", "PUT", "PATCH", "DELETE" })
            list.Add(new(method, new System.Text.RegularExpressions.Regex("^cloud/product-video/projects/.+$"), true,
                _ => Task.FromResult(Detail(404, "项目不存在。")), method + " /cloud/product-video/projects/... (no such project)"));
    }
}
