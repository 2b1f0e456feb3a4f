using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

// The print center's calls to the cloud (all through CloudPrintCenterClient, under {base}/print-center/),
// written from the callers in the other PrintCenterView files.
internal sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// How a paid submission is sent: the method, and the request key that lets the server treat a
    /// repeated submission of the same job as the same request (sent as request_key).
    /// </summary>
    private sealed record PrintCall(HttpMethod? Method, string? Action = null, string? Key = null)
    {
        public static implicit operator PrintCall(HttpMethod method) => new(method);
    }

    private static PrintCall E(string action, string key, string? method = null) =>
        new(method is null ? null : new HttpMethod(method), action, key);

    /// <summary>The request key of an earlier submission, rebuilt from what was recorded with it.</summary>
    private static string J(string action, string id, string name, string quoteId) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(action + "\n" + id + "\n" + name + "\n" + quoteId)))[..32].ToLowerInvariant();

    /// <summary>One print-center request of this page; the session is checked before and after it.</summary>
    private async Task<JsonElement> Api(string path, object? body = null, PrintCall? call = null)
    {
        Check();
        if (call?.Key is { Length: > 0 } key)
            path += (path.Contains('?') ? "&" : "?") + "action=" + Uri.EscapeDataString(call.Action ?? "") + "&request_key=" + Uri.EscapeDataString(key);
        var result = await client.SendAsync(path, call?.Method, body, life.Token);
        Check();
        return result;
    }

    /// <summary>Uploads one image for the given use; the account that picked it must still be signed in.</summary>
    private async Task<JsonElement> Upload(string purpose, string path, string token)
    {
        if (token != Token) throw new OperationCanceledException(life.Token);
        var uploaded = await UploadBlank(client, path, life.Token);
        Check();
        if (S(uploaded, "id").Length == 0) throw new InvalidOperationException("上传响应缺少图片编号（" + purpose + "）。");
        return uploaded;
    }

    /// <summary>
    /// Asks the server to price one generation request. The answer carries quote_id, request_sha256
    /// (the hash of the request as priced) and the pre-authorization credential; the same call at
    /// submit time must give the same hash and quote.
    /// </summary>
    private Task<JsonElement> CheckPrint(bool aiGenerated, Guid[] references, string? prompt, string? theme, string? direction, string? craft,
        Guid[]? brands = null, string? deformation = null) =>
        Api("jobs/quote", new
        {
            source_intent = aiGenerated ? "ai_generated" : "upload",
            reference_ids = references,
            prompt = prompt?.Trim() ?? "",
            theme = theme?.Trim() ?? "",
            direction = direction?.Trim() ?? "",
            craft = craft?.Trim() ?? "",
            brand_ids = brands ?? [],
            deformation = deformation is null ? null : DeformationStyles.ElementAtOrDefault(Array.IndexOf(new[] { "贴合版式", "沿花型", "手绘做旧", "解构重组" }, deformation)),
        });

    /// <summary>Analyses the reference images once (the server reuses the cached result for the same images) and prices it.</summary>
    private Task<JsonElement> QuotePrint(bool aiGenerated, Guid[] references, string? prompt, string? theme, string? direction, string? craft,
        string analysisScope = "", string sourceJobId = "") =>
        Api("reference-analysis", new
        {
            source_intent = aiGenerated ? "ai_generated" : "upload",
            reference_ids = references,
            prompt = prompt?.Trim() ?? "",
            theme = theme?.Trim() ?? "",
            direction = direction?.Trim() ?? "",
            craft = craft?.Trim() ?? "",
            scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(analysisScope)))[..16],
            source_job_id = sourceJobId,
        });

    private static void PriceText(TextBlock price, JsonElement quote) =>
        price.Text = $"本次报价 {F(quote, "quote").Money()}（预授权 {F(quote, "preauth").Money()}）" +
            (S(quote, "analysis_quote").Length > 0 ? $"；参考图分析 {F(quote, "analysis_quote").Money()}" : "") +
            (S(quote, "message").Length > 0 ? "。" + S(quote, "message") : "");

    /// <summary>The style sent with a generation: a copy of the page's saved style (empty while none is saved), its exact placement map left out and the brief's direction and craft put in.</summary>
    private static JsonNode CleanExactMap(JsonElement style, string? direction, string? craft)
    {
        var value = style.ValueKind == JsonValueKind.Object ? JsonNode.Parse(style.GetRawText())!.AsObject() : new JsonObject();
        value.Remove("exact_map");
        if (!string.IsNullOrWhiteSpace(direction)) value["direction"] = direction.Trim();
        if (!string.IsNullOrWhiteSpace(craft)) value["craft"] = craft.Trim();
        return value;
    }

    private void EnsureBrowseStateGuard() => Check();

    /// <summary>Adopts a generated print as the design of the face being edited.</summary>
    private void OnPrintSelected(string cachedPath, string encodedFileId)
    {
        var fileId = Encoding.UTF8.GetString(Convert.FromBase64String(encodedFileId));
        _ = Adopt();
        async Task Adopt()
        {
            try
            {
                var created = await Api("designs", new { name = Path.GetFileName(cachedPath), file_id = fileId, source_type = "ai_generated", @private = false });
                RememberEdit(); design = created; style = default; SaveFace(); await Reload(); screen = "develop"; Render();
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!life.IsCancellationRequested) notice.Text = error.Message; }
        }
    }

    /// <summary>The brand list of the brand manager: each brand with its logo, default mark and removal; a new brand takes a name and a logo.</summary>
    private async Task RefreshBrands(StackPanel list, Func<bool> open)
    {
        var brands = A(await Api("brands"), "items");
        if (!open()) return;
        list.Children.Clear();
        foreach (var brand in brands)
        {
            var id = S(brand, "id");
            var preferred = LocalAction(Yes(brand, "is_default") ? "默认品牌" : "设为默认", async () => { await Api("brands/" + Uri.EscapeDataString(id), new { is_default = true }, HttpMethod.Put); await RefreshBrands(list, open); }, open);
            var remove = LocalAction("删除", async () => { if (!await Confirm("删除品牌", "删除后不再生成此品牌版本；已生成的印花保留。")) return; await Api("brands/" + Uri.EscapeDataString(id), null, HttpMethod.Delete); await RefreshBrands(list, open); }, open);
            list.Children.Add(Card(Row(Photo(S(brand, "logo_file_id"), 48), Label(S(brand, "name"), 16, true), preferred, remove)));
        }
        if (brands.Length < 3)
        {
            var name = Field("品牌名称", "");
            var add = LocalAction("上传 Logo 并添加品牌", async () =>
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("请填写品牌名称。");
                var path = await PickImage(); if (path is null || !open()) return;
                var logo = await Upload("print-brand-logo", path, Token);
                await Api("brands", new { name = name.Text.Trim(), logo_file_id = S(logo, "id") });
                await RefreshBrands(list, open);
            }, open);
            list.Children.Add(Card(Stack(name, add)));
        }
    }

    /// <summary>What the server found when it checked a print: size, transparency and any warning.</summary>
    private static string PrintValidationText(JsonElement design)
    {
        var validation = F(design, "validation");
        var parts = new List<string>();
        if (D(validation, "width") > 0) parts.Add($"{D(validation, "width"):0} × {D(validation, "height"):0} px");
        if (S(validation, "dpi").Length > 0) parts.Add($"{D(validation, "dpi"):0} DPI");
        if (S(validation, "has_alpha").Length > 0) parts.Add(Yes(validation, "has_alpha") ? "透明底" : "不透明底");
        if (S(validation, "message").Length > 0) parts.Add(S(validation, "message"));
        return parts.Count == 0 ? "尚无校验结果" : string.Join(" · ", parts);
    }

    /// <summary>A print shown as a preview: its thumbnail from the print center, without the garment.</summary>
    private sealed class NormalDesignView : ContentControl
    {
        internal static Func<string, Image>? Thumbnail;
        public void SetDesign(JsonElement design)
        {
            var file = S(P(design), "file_id");
            Content = file.Length > 0 && Thumbnail is { } thumbnail ? thumbnail(file) : Label(S(design, "name"), 13);
        }
    }

    /// <summary>Files the page downloads by URL (generated prints), kept in the data folder under print-center/cache.</summary>
    private static class FileCache
    {
        public static async Task<string> DownloadUrl(string url, string fileName, string token)
        {
            var folder = Path.Combine(AppPaths.RootDirectory, "print-center", "cache");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(fileName));
            if (File.Exists(path)) return path;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The account token goes only to the cloud's own address, never to a storage host.
            if (url.StartsWith(App.Services.Settings.CloudBaseUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await App.Services.HttpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"印花图片下载失败（{(int)response.StatusCode}）");
            var temporary = path + "." + Guid.NewGuid().ToString("N");
            try { await File.WriteAllBytesAsync(temporary, await response.Content.ReadAsByteArrayAsync()); File.Move(temporary, path, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return path;
        }
        public static Task<string> DownloadImage(string url, string fileName, string token) => DownloadUrl(url, fileName, token);
    }

    /// <summary>The image picker of the AI dialogs.</summary>
    private static class FilePicker
    {
        internal sealed record Result(bool Cancelled, IReadOnlyList<string> Paths);
        public static async Task<Result> OpenImagesAsync(Window owner)
        {
            var paths = await new MacPicker(owner).PickImagesAsync();
            return new Result(paths.Count == 0, paths);
        }
    }
}

internal static class PrintCenterJson
{
    /// <summary>An amount in yuan as the page shows it; a missing amount reads as a dash.</summary>
    public static string Money(this JsonElement value) =>
        value.ValueKind is JsonValueKind.Number or JsonValueKind.String && decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
            ? "¥" + amount.ToString("0.00", CultureInfo.InvariantCulture) : "—";

    /// <summary>The analysis part of an answer, indented for reading; empty when there is none.</summary>
    public static string FormatJson(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty("analysis", out var analysis) && analysis.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? JsonSerializer.Serialize(analysis, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : "";

    /// <summary>The server said explicitly that the record does not exist.</summary>
    public static bool Missing(this CloudPrintRequestException error) => error.StatusCode == 404;
}

/// <summary>The message of a failure as shown to the user.</summary>
internal static class ExceptionText
{
    public static string UserMessage(this Exception error) => error switch
    {
        AggregateException { InnerException: { } inner } => UserMessage(inner),
        HttpRequestException => "网络连接失败，请检查网络后重试：" + error.Message,
        TaskCanceledException => "请求超时，请稍后重试。",
        _ => error.Message,
    };
}
