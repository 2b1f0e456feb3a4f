/*
 * Calls the cloud style-library match endpoints. It previews which garments could be matched for a
 * mannequin group, confirms a batch, reads one batch and lists batches page by page, and it can
 * price a preview locally. Every request goes through Send. Send joins the normalised root with an
 * escaped style segment, attaches the bearer token, applies a 90-second limit and turns failed
 * statuses into StyleLibraryRequestException. Quote needs no network call and works only on
 * preview JSON that carries unit_price_cent and items.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed class CloudStyleMatchClient {
    private readonly HttpClient http; private readonly string token;
    private readonly string _root;
    public CloudStyleMatchClient(HttpClient http, string baseUrl, string token) { this.http=http; this.token=token; _root = baseUrl.TrimEnd('/').EndsWith("/cloud", StringComparison.OrdinalIgnoreCase) ? baseUrl.TrimEnd('/') : baseUrl.TrimEnd('/') + "/cloud"; }
    /// <summary>
    /// The style is escaped as one segment, so a "/" inside it becomes %2F instead of adding a path
    /// level.
    /// </summary>
    private static string PathFor(string style)=>"style-library/"+Uri.EscapeDataString(style);
    private async Task<JsonElement> Send(HttpMethod method,string path,object? body,CancellationToken ct){
        // An empty or blank token fails with a sign-in prompt before any request is built.
        if(string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请先登录，再分析商品匹配。");
        using var request=new HttpRequestMessage(method,_root+"/"+path);
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        if(body!=null) request.Content=JsonContent.Create(body);
        // The 90-second limit is linked to the caller's token, so either one cancels both the send
        // and the body read.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false);
        var text=await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode){
            var message=response.StatusCode==HttpStatusCode.Unauthorized?"登录已失效，请重新登录。":$"匹配分析请求失败（{(int)response.StatusCode}）。";
            // A string "detail" from the error body is appended to the message; a body that is not
            // JSON keeps the status-only message.
            try { using var error=JsonDocument.Parse(text); if(error.RootElement.TryGetProperty("detail",out var detail)&&detail.ValueKind==JsonValueKind.String) message+=" "+detail.GetString(); } catch(JsonException) { }
            throw new StyleLibraryRequestException(response.StatusCode,message);
        }
        // Clone lets the returned element outlive the disposed document; an empty or non-JSON
        // success body throws JsonException here.
        using var document=JsonDocument.Parse(text); return document.RootElement.Clone();
    }
    public Task<JsonElement> PreviewAsync(string style,string group,CancellationToken ct=default)=>Send(HttpMethod.Post,PathFor(style)+"/match-preview",new{female_mannequin_group_id=group},ct);
    public Task<JsonElement> ConfirmAsync(string style,string group,string batch,string fingerprint,IReadOnlyList<string> selected,CancellationToken ct=default)=>Send(HttpMethod.Post,PathFor(style)+"/match-batches",new{female_mannequin_group_id=group,batch_id=batch,quote_fingerprint=fingerprint,garment_ids=selected},ct);
    public Task<JsonElement> GetAsync(string style,string batch,CancellationToken ct=default)=>Send(HttpMethod.Get,PathFor(style)+"/match-batches/"+Uri.EscapeDataString(batch),null,ct);
    public async Task<IReadOnlyList<JsonElement>> ListPageAsync(string style,int offset=0,CancellationToken ct=default){
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        var response=await Send(HttpMethod.Get,PathFor(style)+$"/match-batches?limit=100&offset={offset}",null,ct).ConfigureAwait(false);
        // A response without an "items" property throws rather than yielding an empty page.
        return response.GetProperty("items").EnumerateArray().ToArray();
    }

    public async Task<IReadOnlyList<JsonElement>> ListAsync(string style,CancellationToken ct=default){
        var rows=new List<JsonElement>(); var offset=0;
        // Paging stops at the first page shorter than 100 rows: 250 rows take offsets 0, 100 and
        // 200 (100, 100, 50), while exactly 200 rows need a third request that returns none.
        while(true){ var page=(await ListPageAsync(style,offset,ct).ConfigureAwait(false)).ToArray(); rows.AddRange(page); if(page.Length<100)return rows; offset+=100; }
    }
    public static int Quote(JsonElement preview,IReadOnlySet<string> selected){
        // Any unit price other than 50 rejects the preview, so a changed price has to be confirmed
        // again instead of being quoted.
        if(preview.GetProperty("unit_price_cent").GetInt32()!=50)throw new InvalidOperationException("分析单价已变化，请重新确认。");
        // Only rows that are selected, eligible and not cached are charged: three selected
        // eligible rows with one cached give 2 × 50 = 100, and checked makes an overflow throw
        // instead of wrapping.
        return checked(preview.GetProperty("items").EnumerateArray().Count(row=>selected.Contains(row.GetProperty("garment_id").GetString()!)&&row.GetProperty("eligible").GetBoolean()&&!row.GetProperty("cached").GetBoolean())*50);
    }
}
