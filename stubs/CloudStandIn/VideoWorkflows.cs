// Stands in for the cloud backend's video-workflow materials and voice samples, and for the
// generated-archive upload (GeneratedArchiveUploader), which cannot be had here: files are stored
// by SHA-256 and served back from the address the answer names. Also what the original-content
// editors read before the billed steps: the capabilities (no voice provider is offered) and the
// free quote, priced from prices.json ("cloud/video-workflow-analysis", "cloud/video-workflow-audio",
// "<providerId>/video-workflow/<tier>"); the billed steps themselves are refused for want of balance.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static void VideoWorkflowRoutes(List<Route> list, State state)
    {
        Add(list, "POST", "/cloud/video-workflows/materials", true, async c =>
        {
            var (body, blob, mime) = await ReadAsync(state, c);
            if (blob is null) return Detail(400, "没有收到素材文件。");
            var id = Guid.NewGuid().ToString("N");
            body["assetId"] = id; body["id"] = id; body["url"] = $"{Origin(c)}/cloud/video-workflows/materials/{id}/content";
            body["_blob"] = blob; body["_mime"] = mime; body["mime"] = mime; body["sha256"] = blob; body["createdAt"] = NowSeconds();
            return Json(DocumentStore.Public(state.Store.Put(c.User!.Scope, "video-workflows/materials/" + id, body)));
        });
        Add(list, "POST", "/cloud/video-workflows/my-voices/sample", true, async c =>
        {
            var (body, blob, mime) = await ReadAsync(state, c);
            if (blob is null) return Detail(400, "没有收到音频。");
            var id = Guid.NewGuid().ToString("N");
            body["sampleId"] = id; body["id"] = id; body["_blob"] = blob; body["_mime"] = mime; body["createdAt"] = NowSeconds();
            return Json(DocumentStore.Public(state.Store.Put(c.User!.Scope, "video-workflows/my-voices/samples/" + id, body)));
        });
        Add(list, "GET", "/cloud/video-workflows/capabilities", true, c => Task.FromResult(Json(new JsonObject
        {
            ["planSchemaVersions"] = new JsonArray(2), ["talkingEditorVersion"] = 1, ["talkingReplicaVersion"] = 1,
            ["recommendationEditing"] = true, ["audioProviders"] = new JsonArray(),
        })));
        Add(list, "POST", "/cloud/video-workflows/quote", true, async c =>
        {
            var body = await c.JsonAsync();
            var seconds = Math.Max(1, (int)Math.Ceiling(body["selectedSeconds"]?.GetValue<double>() ?? body["outputSeconds"]?.GetValue<double>() ?? 5));
            var tier = Text(body, "resolution") ?? Text(body, "resolutionTier") ?? "";
            int Cost(JsonObject price, int units) => price["mode"]!.GetValue<string>() == "per_second" ? units * price["pricePerSecondCent"]!.GetValue<int>() : price["pricePerCallCent"]!.GetValue<int>();
            return Json(new JsonObject
            {
                ["analysisCent"] = Cost(UnitPrice(state, "cloud", "video-workflow-analysis", ""), 1),
                ["audioCent"] = Cost(UnitPrice(state, "cloud", "video-workflow-audio", ""), 1),
                ["videoCent"] = Cost(UnitPrice(state, Text(body, "providerId") ?? "", "video-workflow", tier), seconds),
                ["seconds"] = seconds, ["tier"] = tier,
            });
        });
        // The generated-archive upload: PUT with X-Upload-Token (an asset-upload token); the stored file's address comes back in Location.
        Add(list, "PUT", "/generated-upload", false, async c =>
        {
            if (!AssetToken(state, c.Http, out _)) return Detail(401, "上传令牌无效。");
            var data = await c.BytesAsync();
            if (data.Length == 0) return Detail(400, "没有收到文件。");
            var sha = state.Store.SaveBlob(data);
            state.Store.Put(Sys, "committed/" + sha, new JsonObject { ["sha256"] = sha, ["mime"] = Media.Sniff(data, c.Http.Request.ContentType), ["jobId"] = c.Http.Request.Headers["X-Job-Id"].ToString() });
            var url = $"{Origin(c)}/cloud/assets/files/{sha}";
            c.Http.Response.Headers.Location = url;
            return Results.Json(new { url }, statusCode: 201);
        });
    }
}
