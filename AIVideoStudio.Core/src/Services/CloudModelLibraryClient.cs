/*
 * Talks to a remote model library over HTTP and keeps a local disk cache of the images it serves.
 * Every request goes through Send, which attaches the bearer token, applies a 90-second limit and
 * turns any non-success status into an InvalidOperationException, adding the server's detail text
 * when there is one. The list, save and delete methods choose between the private and public
 * collection paths and map JSON to LibraryModel and grooming records. Most download methods follow
 * one pattern: check the expected digest, look for a cached file under the per-account folder,
 * otherwise fetch the image, check the bytes (by digest where one is known, otherwise by size or
 * type), write them to a uniquely named temporary file and move it into place.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The constructor parameters are kept for the life of the instance. A null or blank token makes
/// every call through Send throw before any request is sent, while cacheRoot is only used to build
/// file paths.
/// </summary>
public sealed class CloudModelLibraryClient(HttpClient http, string baseUrl, string? token, string cacheRoot)
{
    /// <summary>
    /// _root always ends in exactly one /cloud segment. A base ending in "/api/" becomes
    /// ".../api/cloud", and one ending in "/CLOUD/" is kept as ".../CLOUD" because the match
    /// ignores case. Request paths are then appended after a slash in Send.
    /// </summary>
    private readonly string _root = baseUrl.TrimEnd('/').EndsWith("/cloud", StringComparison.OrdinalIgnoreCase)
        ? baseUrl.TrimEnd('/')
        : baseUrl.TrimEnd('/') + "/cloud";

    // Cached previews belong to the signed-in OSS account, never to the media server as a whole.
    private readonly string _scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl + "\n" + token))).Substring(0, 24);

    /// <summary>
    /// Sends one authenticated request and returns the response only for a 2xx status. The caller
    /// owns that response and must dispose it; on failure the response is disposed here before the
    /// exception is thrown.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("请先登录，再使用模特库。");
        // The request, and with it its content, is disposed when Send returns. The returned
        // response stays readable because it is a separate object.
        using var request = new HttpRequestMessage(method, $"{_root}/{path}") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-Media-Direct", "oss");
        // The linked source cancels when the caller's token does or after 90 seconds, whichever
        // comes first. With the default completion option, SendAsync also buffers the body within
        // this limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        // A 401 gets a message asking the user to sign in again. Any other status puts the numeric
        // code in the message, for example 404 or 500.
        var message = response.StatusCode == HttpStatusCode.Unauthorized ? "登录已失效，请重新登录。" : $"模特库请求失败（{(int)response.StatusCode}）。";
        try
        {
            // The error body is parsed only to append a string "detail" field. An empty or
            // non-JSON body throws JsonException, which is swallowed so the base message still
            // stands; a detail that is an object or array is ignored.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                message += " " + detail.GetString();
        }
        catch (JsonException) { }
        // The response is disposed here because this path never hands it to a caller.
        response.Dispose();
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Pages through the collection 100 items at a time and stops when a page comes back short. For
    /// example, 230 models give pages of 100, 100 and 30 and stop at offset 200, while exactly 200
    /// models need a third request that returns 0 items.
    /// </summary>
    public async Task<List<LibraryModel>> ListAsync(CancellationToken ct = default, bool publicLibrary = false)
    {
        var result = new List<LibraryModel>();
        for (var offset = 0; ; offset += 100)
        {
            using var response = await Send(HttpMethod.Get, $"{(publicLibrary ? "public-model-library" : "model-library")}?limit={100}&offset={offset}", null, ct);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A missing "items" property throws KeyNotFoundException. A JSON null becomes an empty
            // page, which also ends the loop.
            var page = document.RootElement.GetProperty("items").Deserialize<LibraryModel[]>() ?? [];
            result.AddRange(page);
            if (page.Length < 100) break;
        }
        return result;
    }

    /// <summary>
    /// Uses the public collection and falls back to the private one only when the public list is
    /// empty; the two lists are never merged.
    /// </summary>
    public async Task<List<LibraryModel>> ListForAutomaticSelectionAsync(CancellationToken ct = default)
    {
        var publicModels = await ListAsync(ct, publicLibrary: true);
        return publicModels.Count > 0 ? publicModels : await ListAsync(ct, publicLibrary: false);
    }

    /// <summary>
    /// Handles both create and update. Without a photo, name and gender are sent as a JSON body.
    /// With a photo, the raw file bytes become the body and name and gender move to the query
    /// string. The verb follows from this: create uses POST to the collection with model_id in the
    /// query, an update without a photo uses PATCH, and an update with a photo uses PUT on the item
    /// path.
    /// </summary>
    public async Task<LibraryModel> SaveAsync(string id, string name, string gender, string? photo, bool create, CancellationToken ct = default, bool publicLibrary = false)
    {
        HttpContent content;
        if (photo is null)
            content = JsonContent.Create(new { name, gender });
        else
        {
            // The limit is 52,428,800 bytes, checked before the file is opened. FileInfo.Length
            // throws FileNotFoundException if the path does not exist.
            if (new FileInfo(photo).Length > 50L * 1024 * 1024)
                throw new InvalidOperationException("模特照不能超过50MiB。");
            // The file stream is owned by the content and is closed when the using block below
            // disposes it.
            content = new StreamContent(File.OpenRead(photo));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }
        using (content)
        {
            var collection = publicLibrary ? "public-model-library" : "model-library";
            var path = create ? $"{collection}?model_id={Uri.EscapeDataString(id)}" : $"{collection}/{Uri.EscapeDataString(id)}";
            // The separator is & when model_id has already started the query, otherwise ?. Create
            // gives "model-library?model_id=a&name=...", and an update gives
            // "model-library/a?name=...".
            if (photo is not null) path += (create ? "&" : "?") + $"name={Uri.EscapeDataString(name)}&gender={Uri.EscapeDataString(gender)}";
            using var response = await Send(create ? HttpMethod.Post : photo is null ? HttpMethod.Patch : HttpMethod.Put, path, content, ct);
            // A JSON null body yields null here despite the non-null return type.
            return (await response.Content.ReadFromJsonAsync<LibraryModel>(ct))!;
        }
    }

    public async Task<LibraryModel> SaveAvatarAsync(string id, string avatarPath, CancellationToken ct = default, bool publicLibrary = false)
    {
        // Checking for the file first gives a user-facing message instead of a
        // FileNotFoundException from File.OpenRead.
        if (!File.Exists(avatarPath))
            throw new InvalidOperationException("单人头像文件不存在。");
        using var content = new StreamContent(File.OpenRead(avatarPath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var collection = publicLibrary ? "public-model-library" : "model-library";
        using var response = await Send(HttpMethod.Put, $"{collection}/{Uri.EscapeDataString(id)}/avatar", content, ct);
        return (await response.Content.ReadFromJsonAsync<LibraryModel>(ct))!;
    }

    /// <summary>
    /// Nothing is read from the response; returning without an exception means the server accepted
    /// the delete.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default, bool publicLibrary = false)
    {
        using var _ = await Send(HttpMethod.Delete, $"{(publicLibrary ? "public-model-library/" : "model-library/")}{Uri.EscapeDataString(id)}", null, ct);
    }

    public async Task<LibraryModel> GetAsync(string id, CancellationToken ct = default, bool publicLibrary = false)
    {
        using var response = await Send(HttpMethod.Get, $"{(publicLibrary ? "public-model-library/" : "model-library/")}{Uri.EscapeDataString(id)}", null, ct);
        return (await response.Content.ReadFromJsonAsync<LibraryModel>(ct))!;
    }

    public async Task<string> ThumbnailAsync(LibraryModel model, CancellationToken ct = default)
    {
        // The complete photo remains the generation reference. Its bounded preview is only
        // a display asset, and the metadata digest prevents an old disk entry from surviving
        // when the owner updates either version independently.
        if (model.Sha256.Length != 64 || !model.Sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("模特照校验信息无效。");
        // Entries are named by the photo digest plus a fixed suffix. Each has a .sha256 sidecar
        // holding the digest of the thumbnail bytes themselves, which differs from the photo
        // digest in the file name.
        var root = Path.Combine(cacheRoot, _scope);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, $"{model.Sha256}.440-v1.jpg");
        var checksumPath = path + ".sha256";
        // The cached file is used only when both files exist and the file still hashes to the
        // stored value. A missing sidecar or a mismatch falls through to a fresh download that
        // overwrites both.
        if (File.Exists(path) && File.Exists(checksumPath))
        {
            var expected = await File.ReadAllTextAsync(checksumPath, ct);
            if (Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, ct))).Equals(expected, StringComparison.OrdinalIgnoreCase))
                return path;
        }
        // The collection is chosen by the model's Scope, not by a parameter; only the exact string
        // "PUBLIC" selects the public path.
        using var response = await Send(HttpMethod.Get, $"{(model.Scope == "PUBLIC" ? "public-model-library" : "model-library")}/{Uri.EscapeDataString(model.ModelId)}/thumbnail?sha256={model.Sha256}", null, ct);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        var checksum = Convert.ToHexString(SHA256.HashData(bytes));
        // The server checksum header is optional: when it is absent or empty the bytes are
        // accepted as received. SingleOrDefault throws if the header appears more than once.
        if (response.Headers.TryGetValues("X-Thumbnail-Sha256", out var headerValues))
        {
            var returned = headerValues.SingleOrDefault();
            if (!string.IsNullOrEmpty(returned) && !checksum.Equals(returned, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("模特预览下载不完整，请重试。");
        }
        // Writing to a uniquely named temporary file and then moving it means no reader ever sees
        // a half-written thumbnail, and concurrent downloads of the same entry never share a
        // temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct);
            File.Move(temporary, path, overwrite: true);
            // The sidecar is written after the move. If this write fails, the next call finds a
            // missing or stale sidecar and downloads again.
            await File.WriteAllTextAsync(checksumPath, checksum, ct);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// <summary>
    /// Follows the same cache-and-download flow as ThumbnailAsync, but is keyed by the avatar
    /// digest with its own suffix, so an avatar thumbnail never shares a file with a photo
    /// thumbnail.
    /// </summary>
    public async Task<string> AvatarAsync(LibraryModel model, CancellationToken ct = default)
    {
        var sha = model.AvatarSha256;
        // A null or blank avatar digest means the model has no avatar, and the call throws before
        // any file or network access.
        if (string.IsNullOrWhiteSpace(sha) || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new InvalidOperationException("这个模特没有单人头像。");
        var root = Path.Combine(cacheRoot, _scope);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, $"{sha}.avatar-440-v1.jpg");
        var checksumPath = path + ".sha256";
        if (File.Exists(path) && File.Exists(checksumPath))
        {
            var expected = await File.ReadAllTextAsync(checksumPath, ct);
            if (Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, ct))).Equals(expected, StringComparison.OrdinalIgnoreCase))
                return path;
        }
        using var response = await Send(HttpMethod.Get,
            $"{(model.Scope == "PUBLIC" ? "public-model-library" : "model-library")}/{Uri.EscapeDataString(model.ModelId)}/avatar/thumbnail?sha256={sha}", null, ct);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        var checksum = Convert.ToHexString(SHA256.HashData(bytes));
        if (response.Headers.TryGetValues("X-Thumbnail-Sha256", out var vals))
        {
            var returned = vals.SingleOrDefault();
            if (!string.IsNullOrEmpty(returned) && !checksum.Equals(returned, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("模特头像下载不完整，请重试。");
        }
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct);
            File.Move(temporary, path, overwrite: true);
            await File.WriteAllTextAsync(checksumPath, checksum, ct);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// Exact separate avatar bytes, independent of the build-specific thumbnail asset.
    public async Task<string> AvatarPhotoAsync(LibraryModel model, CancellationToken ct = default)
    {
        var sha = model.AvatarSha256;
        if (string.IsNullOrWhiteSpace(sha) || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new InvalidOperationException("这个模特没有单人头像。");
        // A missing or unrecognised MIME type falls back to .jpg. The extension only affects the
        // file name.
        var ext = model.AvatarMime switch { "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" };
        var root = Path.Combine(cacheRoot, _scope);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, $"{sha}.avatar{ext}");
        {
            // The file name is the expected digest, so no sidecar is needed here: the cached bytes
            // must hash to exactly that value.
            var ok = File.Exists(path);
            if (ok) ok = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, ct))).Equals(sha, StringComparison.OrdinalIgnoreCase);
            if (ok) return path;
        }
        using var response = await Send(HttpMethod.Get,
            $"{(model.Scope == "PUBLIC" ? "public-model-library" : "model-library")}/{Uri.EscapeDataString(model.ModelId)}/avatar?sha256={sha}", null, ct);
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        // On a mismatch the call throws and nothing is written to the cache.
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(sha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("模特头像下载不完整，请重试。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(temporary, data, ct); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// <summary>
    /// Fetches the full photo and checks it against the model's own digest. The cache name is that
    /// digest plus an extension from Mime, so two models with identical bytes and type share one
    /// file.
    /// </summary>
    public async Task<string> PhotoAsync(LibraryModel model, CancellationToken ct = default)
    {
        if (model.Sha256.Length != 64 || !model.Sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("模特照校验信息无效。");
        var root = Path.Combine(cacheRoot, _scope);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, model.Sha256 + (model.Mime == "image/png" ? ".png" : model.Mime == "image/webp" ? ".webp" : ".jpg"));
        if (File.Exists(path))
        {
            var ok = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, ct)))
                .Equals(model.Sha256, StringComparison.OrdinalIgnoreCase);
            if (ok) return path;
        }
        using var response = await Send(HttpMethod.Get,
            $"{(model.Scope == "PUBLIC" ? "public-model-library" : "model-library")}/{Uri.EscapeDataString(model.ModelId)}/photo?sha256={model.Sha256}", null, ct);
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(model.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("模特照下载不完整，请重试。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(temporary, data, ct); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    public async Task<string> HeadPhotoAsync(LibraryModel model, CancellationToken ct = default)
    {
        var head = model.HeadReference;
        // Only digital-human models whose head reference has a 64-hex-character digest qualify.
        if (!model.IsDigitalHuman || head is null || head.Sha256.Length != 64 || !head.Sha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("数字人头部参考校验信息无效。");
        // Unlike the other downloads, an unrecognised MIME type is rejected here instead of
        // defaulting to .jpg.
        var ext = head.Mime switch
        {
            "image/png" => ".png", "image/jpeg" => ".jpg", "image/webp" => ".webp",
            _ => throw new InvalidOperationException("数字人头部参考格式无效。")
        };
        var root = Path.Combine(cacheRoot, _scope);
        Directory.CreateDirectory(root);
        // A model can retain several SHA-addressed head references. Keep the
        // kind in the cache name so one cached photo can never masquerade as
        // another reference with an identical byte length or future checksum.
        var path = Path.Combine(root, "head-" + head.Sha256 + ext);
        if (File.Exists(path))
        {
            var cachedBytes = await File.ReadAllBytesAsync(path, ct);
            // A cached file must both start with the signature for the declared type and hash to
            // the digest; otherwise it is downloaded again.
            if (MatchesReferenceImageType(cachedBytes, ref head) &&
                Convert.ToHexString(SHA256.HashData(cachedBytes)).Equals(head.Sha256, StringComparison.OrdinalIgnoreCase))
                return path;
        }
        using var response = await Send(HttpMethod.Get,
            $"{(model.Scope == "PUBLIC" ? "public-model-library" : "model-library")}/{Uri.EscapeDataString(model.ModelId)}/head-photo?sha256={head.Sha256}", null, ct);
        // The content type and declared length are checked from headers before the body is read. A
        // missing Content-Length passes this check and is caught by the length test after reading.
        if (response.Content.Headers.ContentType?.MediaType != head.Mime ||
            response.Content.Headers.ContentLength is > 50L * 1024 * 1024)
            throw new InvalidOperationException("数字人头部参考格式或大小不匹配。");
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        // 50 * 1024 * 1024 is 52,428,800, which fits in an int and matches the bound used above.
        if (data.Length > 50 * 1024 * 1024 ||
            !MatchesReferenceImageType(data, ref head) ||
            !Convert.ToHexString(SHA256.HashData(data)).Equals(head.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("数字人头部参考下载不完整，请重试。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(temporary, data, ct); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// Named caller-supplied facial reference, restored from its portrait
    /// task's private server copy. Older digital humans without this columns
    /// remain reusable and may use the caller's current reference instead.
    public async Task<string> SourcePhotoAsync(LibraryModel model, CancellationToken ct = default)
    {
        // PortraitJobId must parse as a GUID, so a blank or free-form job id is refused before any
        // file or network access.
        if (!model.IsDigitalHuman || string.IsNullOrWhiteSpace(model.PortraitJobId) || !Guid.TryParse(model.PortraitJobId, out _))
            throw new InvalidOperationException("这个数字人没有可复用的原始人脸，请重新选择面部参考。");
        var job = model.PortraitJobId!;
        var folder = Path.Combine(cacheRoot, _scope);
        Directory.CreateDirectory(folder);
        // The extension is not known until the server answers, so the lookup matches any extension
        // for this job and uses the first file found.
        var existing = Directory.EnumerateFiles(folder, "source-" + job + ".*").FirstOrDefault();
        if (existing is not null)
        {
            var length = new FileInfo(existing).Length;
            // There is no digest for this image, so a cached copy is accepted on size alone: it
            // must be non-empty and at most 50 MiB.
            if (length > 0 && length <= 50L * 1024 * 1024) return existing;
        }
        // This path lies outside both model-library collections and does not depend on the model's
        // scope.
        using var response = await Send(HttpMethod.Get, $"model-portraits/{Uri.EscapeDataString(job)}/source-photo", null, ct);
        var mime = response.Content.Headers.ContentType?.MediaType;
        var extension = mime switch { "image/png" => ".png", "image/jpeg" => ".jpg", "image/webp" => ".webp", _ => throw new InvalidOperationException("数字人原始人脸格式无效。") };
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        // The string overload checks the bytes against the MIME type the response declared.
        if (data.Length <= 0 || data.Length > 50 * 1024 * 1024 || !MatchesReferenceImageType(data, ref mime))
            throw new InvalidOperationException("数字人原始人脸下载不完整，请重试。");
        var path = Path.Combine(folder, "source-" + job + extension);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(temporary, data, ct); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    // ------------------------------------------------------------------
    // Model-scoped advanced grooming assets
    // ------------------------------------------------------------------

    public async Task<List<ModelGroomingRemote>> ListGroomingAsync(LibraryModel model, CancellationToken ct = default)
    {
        // Public models return an empty list without sending any request.
        if (model.Scope == "PUBLIC") return [];
        using var response = await Send(HttpMethod.Get,
            $"model-library/{Uri.EscapeDataString(model.ModelId)}/grooming", null, ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return document.RootElement.GetProperty("items").Deserialize<ModelGroomingRemote[]>()?.ToList() ?? [];
    }

    public async Task<ModelGroomingRemote> SaveGroomingAsync(
        LibraryModel model, string styleId, string styleName, string description,
        string boardPath, bool isDefault, CancellationToken ct = default, string? assetId = null)
    {
        if (model.Scope == "PUBLIC")
            throw new InvalidOperationException("公共模特暂不支持模特级妆发资产。");
        if (!File.Exists(boardPath))
            throw new InvalidOperationException("妆发色板文件不存在。");
        // The grooming board limit is 20,971,520 bytes, checked before the file is opened.
        if (new FileInfo(boardPath).Length > 20L * 1024 * 1024)
            throw new InvalidOperationException("妆发色板不能超过20MiB。");
        using var content = new StreamContent(File.OpenRead(boardPath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Null arguments are sent as empty values so that all four parameters are always present;
        // is_default is written as lowercase true or false.
        var query = $"?style_id={Uri.EscapeDataString(styleId ?? "")}&style_name={Uri.EscapeDataString(styleName ?? "")}" +
                    $"&description={Uri.EscapeDataString(description ?? "")}&is_default={(isDefault ? "true" : "false")}";
        // A blank assetId leaves the parameter out entirely.
        if (!string.IsNullOrWhiteSpace(assetId))
            query += $"&asset_id={Uri.EscapeDataString(assetId)}";
        using var response = await Send(HttpMethod.Put,
            $"model-library/{Uri.EscapeDataString(model.ModelId)}/grooming{query}", content, ct);
        return (await response.Content.ReadFromJsonAsync<ModelGroomingRemote>(ct))!;
    }

    /// <summary>
    /// Posts to the asset's default subpath with no body. Unlike SaveGroomingAsync, it does not
    /// check the scope and always uses the private collection path.
    /// </summary>
    public async Task<ModelGroomingRemote> SetDefaultGroomingAsync(
        LibraryModel model, string assetId, CancellationToken ct = default)
    {
        using var response = await Send(HttpMethod.Post,
            $"model-library/{Uri.EscapeDataString(model.ModelId)}/grooming/{Uri.EscapeDataString(assetId)}/default", null, ct);
        return (await response.Content.ReadFromJsonAsync<ModelGroomingRemote>(ct))!;
    }

    public async Task DeleteGroomingAsync(LibraryModel model, string assetId, CancellationToken ct = default)
    {
        using var _ = await Send(HttpMethod.Delete,
            $"model-library/{Uri.EscapeDataString(model.ModelId)}/grooming/{Uri.EscapeDataString(assetId)}", null, ct);
    }

    public async Task<string> GroomingBoardAsync(LibraryModel model, ModelGroomingRemote asset, CancellationToken ct = default)
    {
        if (asset.BoardSha256.Length != 64 || !asset.BoardSha256.All(Uri.IsHexDigit))
            throw new InvalidOperationException("妆发色板校验信息无效。");
        var root = Path.Combine(cacheRoot, _scope, "grooming");
        Directory.CreateDirectory(root);
        // The extension comes from a substring match on BoardMime: "image/png" gives .png, and
        // anything without png or webp in it gives .jpg.
        var ext = asset.BoardMime.Contains("png", StringComparison.OrdinalIgnoreCase) ? ".png"
            : asset.BoardMime.Contains("webp", StringComparison.OrdinalIgnoreCase) ? ".webp" : ".jpg";
        var path = Path.Combine(root, asset.BoardSha256 + ext);
        // The whole cached file is hashed again on every call; no sidecar is used for boards.
        if (File.Exists(path))
        {
            var ok = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, ct)))
                .Equals(asset.BoardSha256, StringComparison.OrdinalIgnoreCase);
            if (ok) return path;
        }
        using var response = await Send(HttpMethod.Get,
            $"model-library/{Uri.EscapeDataString(model.ModelId)}/grooming/{Uri.EscapeDataString(asset.AssetId)}/board", null, ct);
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        // The downloaded board must be non-empty, no larger than the 20 MiB upload limit and match
        // the digest before it is cached.
        if (data.Length <= 0 || data.Length > 20L * 1024 * 1024 ||
            !Convert.ToHexString(SHA256.HashData(data)).Equals(asset.BoardSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("妆发色板下载不完整，请重试。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(temporary, data, ct); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// <summary>
    /// Unlike the grooming methods, looks are served from either collection according to the
    /// model's scope.
    /// </summary>
    private static string LookLibrary(LibraryModel model) => model.Scope == "PUBLIC" ? "public-model-library" : "model-library";

    public async Task<List<ModelGroomingLookRemote>> ListLooksAsync(LibraryModel model, CancellationToken ct = default)
    {
        using var response = await Send(HttpMethod.Get,
            $"{LookLibrary(model)}/{Uri.EscapeDataString(model.ModelId)}/looks", null, ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return document.RootElement.GetProperty("items").Deserialize<ModelGroomingLookRemote[]>()?.ToList() ?? [];
    }

    public async Task<ModelGroomingLookRemote> SaveLookAsync(LibraryModel model, string assetId, string styleId,
        string styleName, string description, string imagePath, CancellationToken ct = default)
    {
        if (!File.Exists(imagePath)) throw new InvalidOperationException("妆发图文件不存在。");
        // The look image limit is 31,457,280 bytes. All four query parameters below are always
        // sent, with null arguments sent as empty values.
        if (new FileInfo(imagePath).Length > 30L * 1024 * 1024) throw new InvalidOperationException("妆发图不能超过30MiB。");
        using var content = new StreamContent(File.OpenRead(imagePath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var query = $"?asset_id={Uri.EscapeDataString(assetId ?? "")}&style_id={Uri.EscapeDataString(styleId ?? "")}&style_name={Uri.EscapeDataString(styleName ?? "")}&description={Uri.EscapeDataString(description ?? "")}";
        using var response = await Send(HttpMethod.Put,
            $"{LookLibrary(model)}/{Uri.EscapeDataString(model.ModelId)}/looks{query}", content, ct);
        return (await response.Content.ReadFromJsonAsync<ModelGroomingLookRemote>(ct))!;
    }

    public async Task DeleteLookAsync(LibraryModel model, string previewId, CancellationToken ct = default)
    {
        using var _ = await Send(HttpMethod.Delete,
            $"{LookLibrary(model)}/{Uri.EscapeDataString(model.ModelId)}/looks/{Uri.EscapeDataString(previewId)}", null, ct);
    }

    public async Task<string> LookImageAsync(LibraryModel model, ModelGroomingLookRemote look, CancellationToken ct = default)
    {
        // Only the digest length is checked here, and the cache check goes through
        // CachedImageMatchesAsync, which accepts a matching sidecar without hashing the file
        // again.
        if (look.ImageSha256.Length != 64) throw new InvalidOperationException("妆发图校验信息无效。");
        var root = Path.Combine(cacheRoot, _scope, "looks");
        Directory.CreateDirectory(root);
        var ext = look.ImageMime.Contains("png", StringComparison.OrdinalIgnoreCase) ? ".png"
            : look.ImageMime.Contains("webp", StringComparison.OrdinalIgnoreCase) ? ".webp" : ".jpg";
        var path = Path.Combine(root, look.ImageSha256 + ext);
        if (await CachedImageMatchesAsync(path, look.ImageSha256, ct)) return path;
        using var response = await Send(HttpMethod.Get,
            $"{LookLibrary(model)}/{Uri.EscapeDataString(model.ModelId)}/looks/{Uri.EscapeDataString(look.PreviewId)}/image", null, ct);
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        if (data.Length <= 0 || data.Length > 30L * 1024 * 1024 ||
            !Convert.ToHexString(SHA256.HashData(data)).Equals(look.ImageSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("妆发图下载不完整，请重试。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, data, ct);
            File.Move(temporary, path, overwrite: true);
            // The sidecar write is best effort. If it fails, the next lookup hashes the file and
            // tries to write the sidecar again.
            try { await File.WriteAllTextAsync(path + ".sha256", look.ImageSha256, ct); } catch { }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    // Bounded, scope-local preview. SHA + size are the cache key, so replacing
    // a look naturally invalidates its thumbnail while old immutable thumbnail
    // digests remain usable everywhere they are still referenced.
    public async Task<string> LookThumbnailAsync(LibraryModel model, ModelGroomingLookRemote look, int maxEdge = 512, CancellationToken ct = default)
    {
        if (look.ImageSha256.Length != 64) throw new InvalidOperationException("妆发图校验信息无效。");
        // maxEdge is clamped before the cache key is built, so 2000 and 1024 share one file and 10
        // becomes 64.
        maxEdge = Math.Clamp(maxEdge, 64, 1024);
        var root = Path.Combine(cacheRoot, _scope, "look-thumbnails");
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, $"{look.ImageSha256}-{maxEdge}.jpg");
        // Thumbnails carry no digest of their own, so any non-empty file under the key is reused.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
        using var response = await Send(HttpMethod.Get,
            $"{LookLibrary(model)}/{Uri.EscapeDataString(model.ModelId)}/looks/{Uri.EscapeDataString(look.PreviewId)}/thumbnail?max={maxEdge}", null, ct);
        var data = await response.Content.ReadAsByteArrayAsync(ct);
        // A thumbnail must be non-empty and at most 4 MiB (4,194,304 bytes); it is not checked
        // against any digest.
        if (data.Length <= 0 || data.Length > 4L * 1024 * 1024) throw new InvalidOperationException("妆发缩略图下载不完整，请重试。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(temporary, data, ct); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// Returns whether an immutable SHA-addressed local image is authentic.
    /// The full-file hash remains the correctness check, but a small companion
    /// digest lets ordinary UI navigation avoid rereading and hashing the file.
    private static async Task<bool> CachedImageMatchesAsync(string path, string sha, CancellationToken ct)
    {
        if (!File.Exists(path)) return false;
        var sidecar = path + ".sha256";
        try
        {
            // A sidecar whose trimmed text equals the expected digest is accepted without reading
            // the image. Errors while reading the sidecar fall through to a full hash.
            if (File.Exists(sidecar) && string.Equals(File.ReadAllText(sidecar).Trim(), sha, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }
        // Hashing runs on the thread pool. The token only stops the work from starting; it does
        // not interrupt a hash already under way.
        var actual = await Task.Run(() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), ct);
        if (!actual.Equals(sha, StringComparison.OrdinalIgnoreCase)) return false;
        // After a successful hash the sidecar is refreshed on a best-effort basis.
        try { File.WriteAllText(sidecar, actual); } catch { }
        return true;
    }
    /// <summary>
    /// Compares the leading bytes with the fixed signature of the declared type, and any type other
    /// than the three listed fails. The ref parameter is only read.
    /// </summary>
    private static bool MatchesReferenceImageType(byte[] bytes, ref ModelPortraitResult head) => head.Mime switch
    {
        "image/png" => bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
        "image/jpeg" => bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff,
        "image/webp" => bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP",
        _ => false,
    };
    /// <summary>
    /// Does the same check against a MIME string for cases with no reference record; a null MIME
    /// fails.
    /// </summary>
    private static bool MatchesReferenceImageType(byte[] data, ref string? mime) => mime switch
    {
        "image/png" => data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
        "image/jpeg" => data.Length >= 3 && data[0] == 0xff && data[1] == 0xd8 && data[2] == 0xff,
        "image/webp" => data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(data, 8, 4) == "WEBP",
        _ => false,
    };
}
