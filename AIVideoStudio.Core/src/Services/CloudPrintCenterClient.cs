using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed class CloudPrintRequestException : InvalidOperationException
{
    public CloudPrintRequestException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
    public int StatusCode { get; }
}

public sealed class CloudPrintCenterClient
{
    readonly HttpClient http;
    readonly string token;
    readonly string _root;
    public CloudPrintCenterClient(HttpClient http, string baseUrl, string token)
    { this.http=http; this.token=token; _root = CloudGarmentClient.Normalize(baseUrl) + "/print-center/"; }
    public async Task<JsonElement> SendAsync(string path, HttpMethod? method=null, object? body=null, CancellationToken ct=default)
    {
        using var req = Request(path, method ?? (body is null ? HttpMethod.Get : HttpMethod.Post));
        if (body is not null) req.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(req,ct); await Check(response,ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); return document.RootElement.Clone();
    }
    public async Task<JsonElement> UploadAsync(string path, CancellationToken ct=default)
    {
        if (new FileInfo(path).Length > 20 * 1024 * 1024) throw new InvalidOperationException("图片不能超过20MiB。");
        using var req=Request("files", HttpMethod.Post);
        await using var file=File.OpenRead(path);
        req.Content=new StreamContent(file);
        using var response=await http.SendAsync(req,ct);await Check(response,ct);using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));return document.RootElement.Clone();
    }
    public async Task<JsonElement> ImportBlanksAsync(string path, CancellationToken ct=default)
    {
        if (new FileInfo(path).Length > 100 * 1024 * 1024) throw new InvalidOperationException("批量导入文件不能超过100MiB。");
        using var req=Request("blanks/import", HttpMethod.Post);
        await using var file=File.OpenRead(path);
        req.Content=new StreamContent(file);
        req.Content.Headers.ContentType=new MediaTypeHeaderValue("application/zip");
        using var response=await http.SendAsync(req,ct);await Check(response,ct);using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));return document.RootElement.Clone();
    }
    public async Task<byte[]> FileAsync(string id, CancellationToken ct=default)
    { using var req=Request("files/" + Uri.EscapeDataString(id), HttpMethod.Get);using var response=await http.SendAsync(req,ct);await Check(response,ct);return await response.Content.ReadAsByteArrayAsync(ct); }
    public async Task<byte[]> ThumbnailAsync(string id, int width, CancellationToken ct=default)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var token=timeout.Token;
        using var req=Request("files/" + Uri.EscapeDataString(id) + $"/thumbnail?w={Math.Clamp(width,64,1024)}", HttpMethod.Get);
        using var response=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,token);
        await Check(response,token);
        if(response.Content.Headers.ContentLength>512*1024)throw new InvalidOperationException("预览图片过大，请刷新后重试。");
        await using var input=await response.Content.ReadAsStreamAsync(token);
        using var output=new MemoryStream();
        var buffer=new byte[16*1024]; int n;
        while((n=await input.ReadAsync(buffer,token))>0)
        { if(output.Length+n>512*1024)throw new InvalidOperationException("预览图片过大，请刷新后重试。"); output.Write(buffer,0,n); }
        return output.ToArray();
    }
    public async Task<byte[]> ProductionPackageAsync(string styleId, CancellationToken ct=default)
    { using var req=Request("styles/" + Uri.EscapeDataString(styleId) + "/production-package", HttpMethod.Get);using var response=await http.SendAsync(req,ct);await Check(response,ct);return await response.Content.ReadAsByteArrayAsync(ct); }
    HttpRequestMessage Request(string path, HttpMethod method)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请先登录账号。");
        return new HttpRequestMessage(method, _root + path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
    }
    static async Task Check(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var message = response.StatusCode == HttpStatusCode.NotFound
            ? "后台尚未加载印花中心，请完成服务更新后重新进入。"
            : $"印花请求失败（{(int)response.StatusCode}）";
        try
        {
            using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if(document.RootElement.TryGetProperty("detail",out var detail)&&detail.ValueKind==JsonValueKind.String&&!string.IsNullOrEmpty(detail.GetString())&&detail.GetString()!="Not Found")message=detail.GetString()!;
        }
        catch (JsonException) { }
        throw new CloudPrintRequestException((int)response.StatusCode, message);
    }
}
