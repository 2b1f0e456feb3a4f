// Stands in for the cloud's AI relay (the RelayBaseUrl that Authorize hands out: image, video and
// chat models), which cannot be had here. Reached only with a relay key from an Authorize, so only
// where a test has given the account a balance. Images: a plain picture of the asked size, its
// colour taken from the prompt; videos (/v1/videos): a plain clip of the asked length made by the
// machine's ffmpeg (AIVIDEO_FFMPEG or ffmpeg on PATH), its colour taken from the prompt; chat
// models are not offered (an error says so).
// Also the cloud's own settings documents: bootstrap, update manifest, contact.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace CloudStandIn;

public static partial class StandInServer
{
    static JsonObject? RelayKey(State state, HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        return token.Length == 0 ? null : state.Store.Get(Sys, "relay-keys/" + token);
    }

    static IResult RelayError(int status, string message) => Results.Json(new { error = new { message, type = "stand_in" } }, statusCode: status);

    static byte[] PlainImage(string prompt, int width, int height)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        var info = new SKImageInfo(Math.Clamp(width, 64, 4096), Math.Clamp(height, 64, 4096));
        using var surface = SKSurface.Create(info);
        // The picture is one flat colour from the first three bytes of the prompt's SHA-256. A
        // given prompt always gives the same colour, and nothing else of the prompt shows in the
        // image.
        surface.Canvas.Clear(new SKColor(hash[0], hash[1], hash[2]));
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    static JsonObject? RelayTask(State state, Call c)
        => RelayKey(state, c.Http) is { } key ? state.Store.Get(Sys, $"accounts/{key["accountId"]}/usage/{key["usageId"]}/relay-tasks/{c["task"]}") : null;

    static JsonObject VideoTask(Call c, string taskId, int seconds) => new()
    {
        ["id"] = taskId, ["task_id"] = taskId, ["status"] = "completed", ["progress"] = 100, ["duration"] = seconds,
        ["url"] = $"{Origin(c)}/relay/v1/videos/{taskId}/content",
    };

    /// <summary>A plain H.264 clip from the machine's ffmpeg; null when there is none.</summary>
    static async Task<byte[]?> PlainVideo(string prompt, int width, int height, int seconds)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        var output = Path.Combine(Path.GetTempPath(), "cloud-stand-in-" + Guid.NewGuid().ToString("N") + ".mp4");
        var ffmpeg = Environment.GetEnvironmentVariable("AIVIDEO_FFMPEG") is { Length: > 0 } configured ? configured : "ffmpeg";
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo(ffmpeg) { RedirectStandardError = true, RedirectStandardOutput = true };
            // The clip is ffmpeg's lavfi colour source at 24 frames per second. It is coloured
            // from the same three hash bytes as PlainImage, so an image and a clip made from one
            // prompt match in colour.
            foreach (var arg in new[] { "-v", "error", "-y", "-f", "lavfi", "-i", $"color=c=0x{hash[0]:x2}{hash[1]:x2}{hash[2]:x2}:s={width}x{height}:d={seconds}:r=24",
                         "-pix_fmt", "yuv420p", "-c:v", "libx264", "-movflags", "+faststart", output })
                start.ArgumentList.Add(arg);
            // If ffmpeg cannot be started (Win32Exception), the result is null. A nonzero exit or
            // a missing output file also gives null, and the temp file is deleted in every case.
            using var process = System.Diagnostics.Process.Start(start)!;
            await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return process.ExitCode == 0 && File.Exists(output) ? await File.ReadAllBytesAsync(output) : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
        finally { if (File.Exists(output)) File.Delete(output); }
    }

    static void RelayRoutes(List<Route> list, State state)
    {
        foreach (var prefix in new[] { "/relay/v1/images/generations", "/relay/v1/images/edits" })
            Add(list, "POST", prefix, false, async c =>
            {
                if (RelayKey(state, c.Http) is not { } key) return RelayError(401, "invalid relay key");
                if (state.Store.Get(Sys, $"accounts/{key["accountId"]}/usage/{key["usageId"]}") is not { } open || Text(open, "status") != "pending")
                    return RelayError(402, "费用授权已结算或作废。");
                var (body, _, _) = await ReadAsync(state, c);
                var prompt = Text(body, "prompt") ?? "";
                // The size is read as "WxH". Anything else, such as "large" or "1024", falls back
                // to 1024x1024. PlainImage then clamps each side to 64–4096, so "10x9000" becomes
                // 64x4096.
                var size = (Text(body, "size") ?? "1024x1024").Split('x');
                var (w, h) = size.Length == 2 && int.TryParse(size[0], out var sw) && int.TryParse(size[1], out var sh) ? (sw, sh) : (1024, 1024);
                var taskId = "img-" + Guid.NewGuid().ToString("N");
                var png = PlainImage(prompt, w, h);
                var sha = state.Store.SaveBlob(png);
                var answer = new JsonObject
                {
                    ["id"] = taskId, ["task_id"] = taskId, ["status"] = "succeeded", ["created"] = NowSeconds(),
                    ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(png) }),
                };
                var accountId = key["accountId"]!.GetValue<int>();
                var usage = state.Store.Get(Sys, $"accounts/{accountId}/usage/{key["usageId"]}")!;
                state.Store.Put(Sys, $"accounts/{accountId}/usage/{key["usageId"]}/relay-tasks/{taskId}", new JsonObject
                {
                    ["usageId"] = key["usageId"]!.GetValue<long>(), ["taskId"] = taskId, ["providerId"] = Text(usage, "providerId") ?? "", ["status"] = "succeeded",
                    ["jobId"] = Text(usage, "jobId") ?? "", ["kind"] = "image", ["createdAt"] = NowSeconds(), ["_blob"] = sha,
                });
                return Json(answer);
            });
        Add(list, "GET", "/relay/v1/images/generations/{task}", false, c =>
        {
            if (RelayKey(state, c.Http) is not { } key) return Task.FromResult(RelayError(401, "invalid relay key"));
            var task = state.Store.Get(Sys, $"accounts/{key["accountId"]}/usage/{key["usageId"]}/relay-tasks/{c["task"]}");
            if (task is null || state.Store.ReadBlob(Text(task, "_blob")) is not { } png) return Task.FromResult(RelayError(404, "task not found"));
            return Task.FromResult(Json(new JsonObject
            {
                ["id"] = c["task"], ["task_id"] = c["task"], ["status"] = "succeeded",
                ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(png) }),
            }));
        });
        Add(list, "POST", "/relay/v1/videos", false, async c =>
        {
            if (RelayKey(state, c.Http) is not { } key) return RelayError(401, "invalid relay key");
            if (state.Store.Get(Sys, $"accounts/{key["accountId"]}/usage/{key["usageId"]}") is not { } open || Text(open, "status") != "pending")
                return RelayError(402, "费用授权已结算或作废。");
            var body = await c.JsonAsync();
            // A missing or non-integer duration gives 5 seconds, and any value is held to 1–60.
            // The aspect ratio "16:9" gives 1280x720, "1:1" gives 720x720, and anything else gives
            // 720x1280.
            var seconds = Math.Clamp(int.TryParse(Text(body, "duration"), out var d) ? d : 5, 1, 60);
            var (w, h) = (Text(body, "aspect_ratio") ?? "9:16") switch { "16:9" => (1280, 720), "1:1" => (720, 720), _ => (720, 1280) };
            if (await PlainVideo(Text(body, "prompt") ?? "", w, h, seconds) is not { } mp4) return RelayError(501, "本机没有 ffmpeg，云端替身做不出视频。");
            var taskId = "vid-" + Guid.NewGuid().ToString("N");
            var sha = state.Store.SaveBlob(mp4);
            state.Store.Put(Sys, $"accounts/{key["accountId"]}/usage/{key["usageId"]}/relay-tasks/{taskId}", new JsonObject
            {
                ["usageId"] = key["usageId"]!.GetValue<long>(), ["taskId"] = taskId, ["providerId"] = Text(open, "providerId") ?? "", ["status"] = "completed",
                ["jobId"] = Text(open, "jobId") ?? "", ["kind"] = "video", ["createdAt"] = NowSeconds(), ["duration"] = seconds, ["_blob"] = sha,
            });
            return Json(VideoTask(c, taskId, seconds));
        });
        Add(list, "GET", "/relay/v1/videos/{task}", false, c =>
            Task.FromResult(RelayTask(state, c) is { } task ? Json(VideoTask(c, c["task"], task["duration"]?.GetValue<int>() ?? 0)) : RelayError(404, "task not found")));
        Add(list, "GET", "/relay/v1/videos/{task}/content", false, c =>
            Task.FromResult(RelayTask(state, c) is { } task && state.Store.ReadBlob(Text(task, "_blob")) is { } mp4 ? Results.Bytes(mp4, "video/mp4") : RelayError(404, "task not found")));
        // Chat models under any provider prefix ({relay}/v1, {relay}/{provider}, …): not offered.
        list.Add(new("POST", new System.Text.RegularExpressions.Regex("^relay/(.+/)?chat/completions$"), false, c =>
            Task.FromResult(RelayKey(state, c.Http) is null ? RelayError(401, "invalid relay key") : RelayError(501, "本机云端替身不提供对话模型。")),
            "POST /relay/{provider…}/chat/completions"));
    }

    // ------------------------------------------------------------------
    // Settings documents kept in the data folder
    // ------------------------------------------------------------------

    static JsonObject? DataFile(State state, string name)
    {
        var file = Path.Combine(state.Root, name);
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
    }

    static void ConfigRoutes(List<Route> list, State state)
    {
        // The client accepts a returned base only for the product's own https hosts; this one
        // names itself, which the client ignores, so it keeps the base it was given.
        Add(list, "GET", "/cloud/bootstrap", false, c => Task.FromResult(Json(DataFile(state, "bootstrap.json")
            ?? new JsonObject { ["cloudBaseUrl"] = Origin(c) + "/cloud", ["guideUrl"] = null, ["minVersion"] = null })));
        // The published release, if the operator put one in update-manifest.json ({"latest": {...}}).
        Add(list, "GET", "/cloud/update/manifest", false, c => Task.FromResult(Json(DataFile(state, "update-manifest.json") ?? new JsonObject { ["latest"] = null })));
        // The contact card the operator put in contact.json ({title, subtitle, qrUrl, hasQr}); its QR picture in contact-qr.png.
        Add(list, "GET", "/cloud/contact", false, c => Task.FromResult(DataFile(state, "contact.json") is { } contact ? Json(contact) : Detail(404, "Not Found")));
        Add(list, "GET", "/cloud/contact/qr.png", false, c =>
        {
            var file = Path.Combine(state.Root, "contact-qr.png");
            return Task.FromResult(File.Exists(file) ? Results.Bytes(File.ReadAllBytes(file), "image/png") : Detail(404, "Not Found"));
        });
    }
}
