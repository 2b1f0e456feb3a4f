// Stands in for the cloud backend's direct uploads to object storage (OSS), which cannot be had
// here: presign hands out a URL on this server, the PUT stores the bytes (checked against the
// announced size and SHA-256), commit returns the long-term URL, from which the bytes are served.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    static string Origin(Call c) => $"{c.Http.Request.Scheme}://{c.Http.Request.Host}";

    /// <summary>An upload whose bytes arrived (PUT done), or null.</summary>
    public static (string Sha, string Mime)? ReceivedUpload(State state, string uploadId)
        => state.Store.Get(Sys, "uploads/" + uploadId) is { } u && u["received"]?.GetValue<bool>() == true
            ? (u["sha256"]!.GetValue<string>(), u["mime"]!.GetValue<string>()) : null;

    /// <summary>A relay key issued by Authorize, or a signed-in token.</summary>
    static bool RelayOrUser(State state, HttpContext http, out int accountId)
    {
        accountId = 0;
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (token.Length == 0) return false;
        if (state.Store.Get(Sys, "relay-keys/" + token) is { } key) { accountId = key["accountId"]!.GetValue<int>(); return true; }
        if (Verify(state, token) is { } user) { accountId = user.AccountId; return true; }
        return false;
    }

    static bool AssetToken(State state, HttpContext http, out int accountId)
    {
        accountId = 0;
        var token = http.Request.Headers["X-Upload-Token"].ToString();
        if (token.Length == 0 || state.Store.Get(Sys, "asset-upload-tokens/" + token) is not { } t) return false;
        accountId = t["accountId"]!.GetValue<int>();
        return true;
    }

    static JsonObject Presign(State state, Call c, int accountId, JsonObject body, string committedPrefix)
    {
        var sha = (Text(body, "sha256") ?? "").ToLowerInvariant();
        var mime = Text(body, "mime") ?? "application/octet-stream";
        var size = body["bytes"]?.GetValue<long>() ?? body["size"]?.GetValue<long>() ?? -1;
        if (state.Store.ReadBlob(sha) is not null && state.Store.Get(Sys, "committed/" + sha) is not null)
            return new JsonObject { ["existing"] = true, ["url"] = $"{Origin(c)}{committedPrefix}/{sha}", ["publicUrl"] = $"{Origin(c)}{committedPrefix}/{sha}" };
        var id = Guid.NewGuid().ToString("N");
        state.Store.Put(Sys, "uploads/" + id, new JsonObject
        {
            ["uploadId"] = id, ["accountId"] = accountId, ["sha256"] = sha, ["mime"] = mime, ["bytes"] = size, ["received"] = false, ["createdAt"] = NowSeconds(),
        });
        return new JsonObject { ["uploadId"] = id, ["url"] = $"{Origin(c)}/oss/{id}", ["headers"] = new JsonObject { ["Content-Type"] = mime } };
    }

    static IResult Commit(State state, Call c, JsonObject body, string committedPrefix)
    {
        var id = Text(body, "uploadId") ?? "";
        if (state.Store.Get(Sys, "uploads/" + id) is not { } upload) return Detail(404, "上传不存在。");
        if (upload["received"]?.GetValue<bool>() != true) return Detail(409, "文件尚未上传。");
        var sha = upload["sha256"]!.GetValue<string>();
        state.Store.Put(Sys, "committed/" + sha, new JsonObject { ["sha256"] = sha, ["mime"] = upload["mime"]!.DeepClone() });
        return Json(new JsonObject { ["url"] = $"{Origin(c)}{committedPrefix}/{sha}", ["sha256"] = sha });
    }

    static void UploadRoutes(List<Route> list, State state)
    {
        // Media and reference uploads for the relay (CloudDirectUpload.TryUploadAsync).
        Add(list, "POST", "/cloud/uploads/presign", false, async c =>
            !RelayOrUser(state, c.Http, out var account) ? Detail(401, "登录已失效，请重新登录。") : Json(Presign(state, c, account, await c.JsonAsync(), "/cloud/uploads/files")));
        Add(list, "POST", "/cloud/uploads/commit", false, async c =>
            !RelayOrUser(state, c.Http, out _) ? Detail(401, "登录已失效，请重新登录。") : Commit(state, c, await c.JsonAsync(), "/cloud/uploads/files"));
        // Content assets of detail tasks (CloudDirectUpload.TryUploadAssetAsync), under an asset-upload token.
        Add(list, "POST", "/cloud/assets/direct/presign", false, async c =>
            !AssetToken(state, c.Http, out var account) ? Detail(401, "上传令牌无效。") : Json(Presign(state, c, account, await c.JsonAsync(), "/cloud/assets/files")));
        Add(list, "POST", "/cloud/assets/direct/commit", false, async c =>
            !AssetToken(state, c.Http, out _) ? Detail(401, "上传令牌无效。") : Commit(state, c, await c.JsonAsync(), "/cloud/assets/files"));
        Add(list, "POST", "/cloud/assets/upload", false, async c =>
        {
            if (!AssetToken(state, c.Http, out _)) return Detail(401, "上传令牌无效。");
            var (_, blob, mime) = await ReadAsync(state, c);
            if (blob is null) return Detail(400, "没有收到文件。");
            state.Store.Put(Sys, "committed/" + blob, new JsonObject { ["sha256"] = blob, ["mime"] = mime });
            return Json(new JsonObject { ["url"] = $"{Origin(c)}/cloud/assets/files/{blob}", ["sha256"] = blob });
        });
        foreach (var prefix in new[] { "/cloud/uploads/files", "/cloud/assets/files" })
            Add(list, "GET", prefix + "/{sha}", false, c =>
            {
                var sha = c["sha"].ToLowerInvariant();
                if (state.Store.Get(Sys, "committed/" + sha) is not { } committed || state.Store.ReadBlob(sha) is not { } data) return Task.FromResult(Detail(404, "Not Found"));
                return Task.FromResult(Results.Bytes(data, committed["mime"]?.GetValue<string>() ?? "application/octet-stream"));
            });
        // The presigned PUT (the object-storage side). The upload id is the signature.
        Add(list, "PUT", "/oss/{id}", false, async c =>
        {
            if (state.Store.Get(Sys, "uploads/" + c["id"]) is not { } upload) return Detail(403, "签名无效。");
            var data = await c.BytesAsync();
            var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            var expectedSha = upload["sha256"]!.GetValue<string>();
            var expectedSize = upload["bytes"]?.GetValue<long>() ?? -1;
            if (expectedSha.Length > 0 && expectedSha != sha || expectedSize >= 0 && expectedSize != data.LongLength)
                return Detail(400, "上传内容与预授权不符。");
            state.Store.SaveBlob(data);
            // The stored type is read from the bytes: a presign may announce none (application/octet-stream).
            upload["sha256"] = sha; upload["received"] = true; upload["bytes"] = data.LongLength; upload["mime"] = Media.Sniff(data, Text(upload, "mime"));
            state.Store.Put(Sys, "uploads/" + c["id"], upload);
            return Results.Ok();
        });
    }
}
