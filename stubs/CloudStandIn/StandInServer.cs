// Stands in for the program's cloud backend ({CloudBaseUrl}, /cloud/...): the host, the routing,
// the bearer-token check and the generic JSON-document routes every cloud client of the program
// shares (lists paged as {"items":[…],"total":n} with ?limit&offset, at most 100; errors as
// {"detail": "..."}; a 401 for a missing or bad token).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public sealed record Principal(int AccountId, int? SubaccountId, string Kind, string Role, bool CanDownload, string Email)
{
    /// <summary>Sub-accounts work in their main account's library.</summary>
    public string Scope => "a" + AccountId;
    public bool IsAdmin => Role is "admin" or "owner";
}

public sealed class Call(HttpContext http, string path, Match match)
{
    public HttpContext Http { get; } = http;
    /// <summary>The path below the route's prefix, without the query.</summary>
    public string Path { get; } = path;
    public Match Match { get; } = match;
    public Principal? User { get; set; }
    public string this[string group] => Match.Groups[group].Value;
    public IQueryCollection Query => Http.Request.Query;
    public string? Q(string name) => Http.Request.Query.TryGetValue(name, out var v) ? v.ToString() : null;

    JsonObject? _json;
    public async Task<JsonObject> JsonAsync()
    {
        if (_json is not null) return _json;
        using var reader = new StreamReader(Http.Request.Body);
        var text = await reader.ReadToEndAsync(Http.RequestAborted);
        var node = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        return _json = node as JsonObject ?? (node is null ? new JsonObject() : new JsonObject { ["items"] = node });
    }

    public async Task<byte[]> BytesAsync()
    {
        using var buffer = new MemoryStream();
        await Http.Request.Body.CopyToAsync(buffer, Http.RequestAborted);
        return buffer.ToArray();
    }

    public bool IsJson => Http.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsForm => Http.Request.HasFormContentType;
}

public sealed record Route(string Method, Regex Pattern, bool SignedIn, Func<Call, Task<IResult>> Handler, string Text);

public static partial class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        string? data = null, urls = null; var testGrants = false;
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--data": data = args[++i]; break;
                case "--urls": urls = args[++i]; break;
                case "--test-grants": testGrants = true; break;
            }
        if (string.IsNullOrWhiteSpace(data)) throw new ArgumentException("--data <folder> is required");
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls(urls ?? "http://127.0.0.1:18444");
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 300L * 1024 * 1024);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = new State(Path.GetFullPath(data), testGrants);
        var routes = Routes(state);
        InviteCodes(state);
        Prices(state);
        app.Run(context => Dispatch(context, state, routes));
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"cloud stand-in on {string.Join(", ", app.Urls)}/cloud, data {state.Root}, invite codes in {state.InviteFile}"));
        return app;
    }

    public sealed class State(string root, bool testGrants)
    {
        public string Root { get; } = Directory.CreateDirectory(root).FullName;
        public bool TestGrants { get; } = testGrants;
        public DocumentStore Store { get; } = new(root);
        public string InviteFile => System.IO.Path.Combine(Root, "invite-codes.txt");
        public readonly object Gate = new();
    }

    static List<Route> Routes(State state)
    {
        var list = new List<Route>();
        AccountRoutes(list, state);
        BillingRoutes(list, state);
        PayRoutes(list, state);
        UploadRoutes(list, state);
        GarmentRoutes(list, state);
        ModelLibraryRoutes(list, state);
        StyleLibraryRoutes(list, state);
        ManagementRoutes(list, state);
        EntitlementRoutes(list, state);
        VideoWorkflowRoutes(list, state);
        PackRoutes(list, state);
        ProductVideoRoutes(list, state);
        PublishedRoutes(list, state);
        QuoteRoutes(list, state);
        BrandRoutes(list, state);
        PrintCenterRoutes(list, state);
        RelayRoutes(list, state);
        ConfigRoutes(list, state);
        // Everything else the clients call: the generic document store (see Generic).
        foreach (var method in new[] { "GET", "POST", "PUT", "PATCH", "DELETE" })
            list.Add(new(method, new Regex("^cloud/(?<path>.+)$"), true, c => Generic(state, c), "/cloud/{path} (generic document store)"));
        return list;
    }

    static void Add(List<Route> list, string method, string pattern, bool signedIn, Func<Call, Task<IResult>> handler)
    {
        var regex = "^" + Regex.Replace(pattern.TrimStart('/'), @"\{(\w+)\}", "(?<$1>[^/]+)") + "$";
        list.Add(new(method, new Regex(regex), signedIn, handler, method + " " + pattern));
    }

    static async Task Dispatch(HttpContext context, State state, List<Route> routes)
    {
        var path = (context.Request.Path.Value ?? "").Trim('/');
        var method = context.Request.Method == "HEAD" ? "GET" : context.Request.Method;
        IResult result;
        var route = routes.Select(r => (r, m: r.Method == method ? r.Pattern.Match(path) : Match.Empty)).FirstOrDefault(x => x.m.Success);
        if (route.r is null) result = Detail(404, "Not Found");
        else
        {
            var call = new Call(context, route.m.Groups["path"].Success ? route.m.Groups["path"].Value : path, route.m);
            if (route.r.SignedIn && (call.User = Authenticate(state, context)) is null)
                result = Detail(401, "登录已失效，请重新登录。");
            else
            {
                try { result = await route.r.Handler(call); }
                catch (JsonException) { result = Detail(400, "请求内容不是有效的 JSON。"); }
                catch (Microsoft.AspNetCore.Http.BadHttpRequestException e) { result = Detail(e.StatusCode, e.Message); }
                catch (Exception e) when (e is InvalidOperationException or FormatException or NullReferenceException or KeyNotFoundException)
                {
                    result = Detail(400, "请求内容不完整或格式不对：" + e.Message);
                }
            }
        }
        await result.ExecuteAsync(context);
    }

    public static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
    public static IResult Json(JsonNode? node, int status = 200) => Results.Text((node ?? new JsonObject()).ToJsonString(), "application/json", null, status);
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static long NowSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // ------------------------------------------------------------------
    // Generic document routes
    // ------------------------------------------------------------------

    /// <summary>Sub-paths that read back the bytes stored with the document above them.</summary>
    static readonly HashSet<string> ByteViews = ["file", "photo", "image", "board", "download", "thumbnail", "avatar",
        "source-photo", "head-photo", "content", "audio", "video", "preview", "logo", "production-package", "archive", "zip", "package"];

    /// <summary>Verbs posted to an existing document: recorded on it.</summary>
    static readonly HashSet<string> Verbs = ["resume", "restore", "retry", "continue", "complete", "apply", "default", "dismiss-failed",
        "sync", "cancel", "confirm", "publish", "unpublish", "archive", "unarchive", "stop", "start", "approve", "reject", "enable", "disable", "favorite", "unfavorite", "recover"];

    /// <summary>A path segment that names a collection or a view (letters and dashes), rather than an id.</summary>
    public static bool IsName(string segment) => Regex.IsMatch(segment, @"^[a-z]+(-[a-z]+)*(\.[a-z]+)?$");

    static string ScopeOf(Call c) => c.Path.StartsWith("public-", StringComparison.Ordinal) ? "public" : c.User!.Scope;

    static async Task<IResult> Generic(State state, Call c)
    {
        var store = state.Store;
        var scope = ScopeOf(c);
        var path = c.Path.Trim('/');
        var segments = path.Split('/');
        var last = segments[^1];
        var parentPath = segments.Length > 1 ? string.Join('/', segments[..^1]) : null;
        var method = c.Http.Request.Method;
        if (scope == "public" && method is not ("GET" or "HEAD") && !c.User!.IsAdmin)
            return Detail(403, "只有管理员可以修改公共资料。");
        if (path.StartsWith("print-center/", StringComparison.Ordinal) && c.User!.Role is not ("vip" or "admin" or "owner"))
            return Detail(403, "印花中心仅对 VIP 开放。");
        if (IsBilled(method, path))
            return Balance(state, c.User!.AccountId) <= 0 ? Detail(402, RefusedForBalance) : Detail(501, "本机云端替身不运行云端 AI 任务。");
        if (method is "GET" or "HEAD")
        {
            if (store.Get(scope, path) is { } document)
                return document["_raw"] is not null ? Bytes(state, document, null) : Json(DocumentStore.Public(document));
            if (parentPath is not null && store.Get(scope, parentPath) is { } parent && parent["_blob"] is not null
                && (ByteViews.Contains(last) || long.TryParse(last, out _)))
                return Bytes(state, parent, last == "thumbnail" ? Thumbnails.Edge(c) : null);
            if (IsName(last) && !ByteViews.Contains(last)) return List(state, scope, path, c);
            return Detail(404, "Not Found");
        }
        if (method == "DELETE")
            return store.Delete(scope, path) ? Json(new JsonObject { ["ok"] = true, ["id"] = last }) : Detail(404, "Not Found");
        var (body, blob, mime) = await ReadAsync(state, c);
        // A file sent as the whole body (no fields) is served back as bytes from its own address.
        var raw = blob is not null && body.Count == 0 && !c.IsForm && !c.Http.Request.Headers.ContainsKey("X-Direct-Upload-Id");
        if (blob is not null) { body["_blob"] = blob; body["_mime"] = mime; body["sha256"] = blob; body["mime"] = mime; body["size"] = store.ReadBlob(blob)!.LongLength; }
        foreach (var (key, value) in c.Query)
            if (key is not ("limit" or "offset") && !body.ContainsKey(key)) body[key] = value.ToString();
        var now = Now();
        // A verb posted to what is neither a stored document nor a collection: there is nothing to act on.
        if (method == "POST" && parentPath is not null && Verbs.Contains(last) && store.Get(scope, parentPath) is null && !store.HasBelow(scope, parentPath))
            return Detail(404, "Not Found");
        if (method == "POST" && IsName(last) && parentPath is not null && Verbs.Contains(last) && store.Get(scope, parentPath) is { } target)
        {
            foreach (var (key, value) in body) if (!key.StartsWith('_')) target[key] = value?.DeepClone();
            target["last_action"] = last;
            target["updated_at"] = now;
            if (last is "restore") target["deleted"] = false;
            if (last is "archive") target["archived"] = true;
            if (last is "unarchive") target["archived"] = false;
            return Json(DocumentStore.Public(store.Put(scope, parentPath, target)));
        }
        if (method == "POST" && IsName(last))
        {
            // Create a member of the collection; a repeated idempotency key answers the first one.
            var key = Text(body, "idempotency_key") ?? Text(body, "idempotencyKey") ?? Text(body, "key");
            if (key is not null)
                foreach (var (_, sibling) in store.Children(scope, path))
                    if ((Text(sibling, "idempotency_key") ?? Text(sibling, "idempotencyKey") ?? Text(sibling, "key")) == key)
                        return Json(DocumentStore.Public(sibling));
            if (raw)
                foreach (var (_, sibling) in store.Children(scope, path))
                    if (sibling["_raw"] is not null && Text(sibling, "_blob") == blob) return Json(DocumentStore.Public(sibling));
            if (raw) body["_raw"] = true;
            var id = Text(body, "id") ?? Text(body, "workflowId") ?? Guid.NewGuid().ToString("N");
            if (!IsName(id) && store.Get(scope, path + "/" + id) is { } existing && Text(body, "id") is null)
                id = Guid.NewGuid().ToString("N");
            body["id"] = id;
            // The collections whose members the program names by another id field.
            if (path == "video-workflows") body["workflowId"] = id;
            if (path == "garment-groups") { body["group_id"] = id; body["record_id"] = id; }
            body["created_at"] ??= now;
            body["updated_at"] = now;
            return Json(DocumentStore.Public(store.Put(scope, path + "/" + id, body)));
        }
        // PUT replaces, PATCH (and a POST to a member) merges; either creates the document when absent.
        var current = store.Get(scope, path);
        JsonObject next;
        if (method == "PUT" || current is null)
        {
            next = body;
            next["created_at"] = current?["created_at"]?.DeepClone() ?? now;
            if (!IsName(last)) next["id"] ??= last;
        }
        else
        {
            next = current;
            foreach (var (key, value) in body) next[key] = value?.DeepClone();
        }
        if (raw) next["_raw"] = true;
        next["updated_at"] = now;
        next["revision"] = (current?["revision"]?.GetValue<int>() ?? 0) + 1;
        return Json(DocumentStore.Public(store.Put(scope, path, next)));
    }

    /// <summary>The request body as fields plus, for bytes (raw, multipart file or a committed direct upload), the stored blob.</summary>
    public static async Task<(JsonObject Body, string? Blob, string? Mime)> ReadAsync(State state, Call c)
    {
        if (c.Http.Request.Headers.TryGetValue("X-Direct-Upload-Id", out var direct) && ReceivedUpload(state, direct.ToString()) is { } upload)
            return (new JsonObject(), upload.Sha, upload.Mime);
        if (c.IsForm)
        {
            var form = await c.Http.Request.ReadFormAsync(c.Http.RequestAborted);
            var body = new JsonObject();
            foreach (var (key, value) in form) body[key] = value.ToString();
            string? blob = null, mime = null;
            if (form.Files.Count > 0)
            {
                var file = form.Files[0];
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer, c.Http.RequestAborted);
                blob = state.Store.SaveBlob(buffer.ToArray());
                mime = Media.Sniff(buffer.ToArray(), file.ContentType);
                body["filename"] = file.FileName;
            }
            return (body, blob, mime);
        }
        if (c.IsJson || c.Http.Request.ContentLength is null or 0 && c.Http.Request.ContentType is null)
        {
            var json = await c.JsonAsync();
            return (json, null, null);
        }
        var bytes = await c.BytesAsync();
        if (bytes.Length == 0) return (new JsonObject(), null, null);
        return (new JsonObject(), state.Store.SaveBlob(bytes), Media.Sniff(bytes, c.Http.Request.ContentType));
    }

    public static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : o[key] is JsonValue n && n.GetValueKind() == JsonValueKind.Number ? n.ToString() : null;

    /// <summary>Serves the bytes kept with the document; a thumbnail is scaled down when an edge is asked or the image is big.</summary>
    public static IResult Bytes(State state, JsonObject document, int? thumbnailEdge)
    {
        var sha = document["_blob"]!.GetValue<string>();
        var data = state.Store.ReadBlob(sha);
        if (data is null) return Detail(404, "文件已不存在。");
        var mime = document["_mime"]?.GetValue<string>() ?? "application/octet-stream";
        if (thumbnailEdge is { } edge && Thumbnails.Scale(data, edge) is { } small) return Results.Bytes(small, "image/jpeg");
        return Results.Bytes(data, mime);
    }

    public static IResult List(State state, string scope, string path, Call c, Func<JsonObject, bool>? keep = null, Func<JsonObject, JsonObject>? shape = null)
    {
        var includeDeleted = c.Q("include_deleted") == "true";
        var filters = c.Query.Where(q => q.Key is not ("limit" or "offset" or "include_deleted" or "sha256" or "w" or "max" or "platform"))
            .Select(q => (q.Key, Value: q.Value.ToString())).ToList();
        var items = state.Store.Children(scope, path).Select(x => x.Document)
            .Where(d => includeDeleted || d["deleted"]?.GetValueKind() != JsonValueKind.True)
            .Where(d => filters.All(f => d[f.Key] is null || Text(d, f.Key) == f.Value))
            .Where(d => keep?.Invoke(d) ?? true)
            .ToList();
        var limit = int.TryParse(c.Q("limit"), out var l) ? Math.Clamp(l, 1, 100) : 100;
        var offset = int.TryParse(c.Q("offset"), out var o) ? Math.Max(0, o) : 0;
        var page = new JsonArray(items.Skip(offset).Take(limit).Select(d => (JsonNode)(shape?.Invoke(d) ?? DocumentStore.Public(d))).ToArray());
        var more = offset + page.Count < items.Count;
        return Json(new JsonObject
        {
            ["items"] = page, ["total"] = items.Count, ["limit"] = limit, ["offset"] = offset,
            ["has_more"] = more, ["hasMore"] = more, ["next_offset"] = offset + page.Count,
        });
    }
}
