/*
 * Wraps the cloud video-workflow API under baseUrl + "/video-workflows". It covers JSON calls,
 * multipart uploads of materials, voice samples and reference audio, the narration quote,
 * synthesis and status, and downloads of voice previews, narrations and separated BGM. Every API
 * call funnels into SendContentAsync. That method screens the relative path, requires a token,
 * applies a per-method timeout and maps error statuses to InvalidOperationException messages. The
 * three download methods bypass it: each confines its URL to an allowed prefix on the same scheme
 * and host, streams to a ".part" file, checks the size and only then moves the file over the
 * destination.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed class CloudVideoWorkflowClient {
    private readonly HttpClient http; private readonly string baseUrl, token;
    public CloudVideoWorkflowClient(HttpClient http, string baseUrl, string token) { this.http=http; this.baseUrl=baseUrl; this.token=token; }

    /// <summary>
    /// A null body sends no content, and any other object is serialised as JSON; the empty default
    /// path targets /video-workflows itself.
    /// </summary>
    public async Task<JsonElement> SendAsync(HttpMethod method, string path="", object? body=null, CancellationToken ct=default)
        => await SendContentAsync(method,path,body==null?null:JsonContent.Create(body),ct).ConfigureAwait(false);

    /// <summary>
    /// The 100 MiB limit is checked from the file size before the file is opened, and
    /// FileInfo.Length throws for a missing file; the role and the optional sourceAssetId go as
    /// form fields beside the file part.
    /// </summary>
    public async Task<JsonElement> UploadAsync(string file,string role,CancellationToken ct=default,string? sourceAssetId=null)
    { if(new FileInfo(file).Length > 100L*1024*1024) throw new InvalidOperationException("素材不能超过100 MB。"); using var content=new MultipartFormDataContent(); content.Add(new StringContent(role),"role"); if(!string.IsNullOrWhiteSpace(sourceAssetId))content.Add(new StringContent(sourceAssetId),"sourceAssetId"); content.Add(new StreamContent(File.OpenRead(file)),"file",Path.GetFileName(file)); return await SendContentAsync(HttpMethod.Post,"materials",content,ct).ConfigureAwait(false); }
    /// <summary>
    /// The sample is always labelled audio/wav and sent under a fixed file name, whatever its local
    /// name.
    /// </summary>
    public async Task<JsonElement> UploadVoiceSampleAsync(string audio,CancellationToken ct=default)
    { LocalVoiceSample.Validate(audio); using var content=new MultipartFormDataContent(); var file=new StreamContent(File.OpenRead(audio)); file.Headers.ContentType=new MediaTypeHeaderValue("audio/wav"); content.Add(file,"file","voice-sample.wav"); return await SendContentAsync(HttpMethod.Post,"my-voices/sample",content,ct).ConfigureAwait(false); }
    /// <summary>
    /// The url is resolved against .../my-voices/, so a bare name such as "a.wav" lands under it;
    /// an absolute URL, or one starting with "/", replaces that path and must still pass the
    /// scheme, host and prefix check. The size is checked only after the whole body is on disk, and
    /// the finally removes the partial file on any failure, including cancellation.
    /// </summary>
    public async Task DownloadVoicePreviewAsync(string url,string destination,CancellationToken ct=default)
    { var allowed=new Uri(baseUrl.TrimEnd('/')+"/video-workflows/my-voices/"); var target=new Uri(allowed,url); if(target.Scheme!=allowed.Scheme||target.Authority!=allowed.Authority||!target.AbsolutePath.StartsWith(allowed.AbsolutePath,StringComparison.Ordinal))throw new InvalidOperationException("音色试听地址无效，请刷新音色列表。"); using var request=new HttpRequestMessage(HttpMethod.Get,target); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); var temp=destination+".part"; try{ using(var stream=File.Create(temp))await response.Content.CopyToAsync(stream,ct).ConfigureAwait(false); if(new FileInfo(temp).Length==0||new FileInfo(temp).Length>10*1024*1024)throw new InvalidOperationException("试听文件无效。"); File.Move(temp,destination,true); } finally { if(File.Exists(temp))File.Delete(temp); } }
    /// <summary>
    /// Without a model the generic quote path is used; a model is escaped into one extra segment.
    /// </summary>
    public Task<JsonElement> GetNarrationQuoteAsync(string? model=null,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,string.IsNullOrWhiteSpace(model)?"narrations/quote":"narrations/quote/"+Uri.EscapeDataString(model),null,ct);
    /// <summary>
    /// The engine is always "qwen", and the caller's expected billing price and idempotency key are
    /// sent in the body beside the text and voice settings.
    /// </summary>
    public Task<JsonElement> SynthesizeNarrationAsync(string text,string voiceId,double speed,int expectedCent,string idempotencyKey,string model,string instruction,CancellationToken ct=default)=>SendAsync(HttpMethod.Post,"narrations",new{engine="qwen",model,voice_id=voiceId,text,speed,style_instruction=instruction,expected_billing_unit_cent=expectedCent,idempotency_key=idempotencyKey},ct);
    public Task<JsonElement> GetNarrationAsync(string identifier,CancellationToken ct=default)=>SendAsync(HttpMethod.Get,"narrations/"+Uri.EscapeDataString(identifier),null,ct);
    /// <summary>
    /// Absolute URLs are checked as given. Relative ones have leading slashes trimmed, so "/x.mp3"
    /// resolves under .../narrations/ rather than the host root, and the resolved result is checked
    /// again because dot segments could move it out of the prefix. Files must be non-empty and at
    /// most 40 MiB.
    /// </summary>
    public async Task DownloadNarrationAsync(string pathOrUrl,string destination,CancellationToken ct=default)
    { var allowed=new Uri(baseUrl.TrimEnd('/')+"/video-workflows/narrations/"); Uri target; if(Uri.TryCreate(pathOrUrl,UriKind.Absolute,out var absolute)){ if(absolute.Scheme!=allowed.Scheme||absolute.Authority!=allowed.Authority||!absolute.AbsolutePath.StartsWith(allowed.AbsolutePath,StringComparison.Ordinal))throw new InvalidOperationException("配音地址无效，请刷新配音状态。"); target=absolute; } else target=new Uri(allowed,pathOrUrl.TrimStart('/')); if(target.Scheme!=allowed.Scheme||target.Authority!=allowed.Authority||!target.AbsolutePath.StartsWith(allowed.AbsolutePath,StringComparison.Ordinal))throw new InvalidOperationException("配音地址无效，请刷新配音状态。"); using var request=new HttpRequestMessage(HttpMethod.Get,target); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); var temp=destination+".part"; try{ using(var stream=File.Create(temp))await response.Content.CopyToAsync(stream,ct).ConfigureAwait(false); if(new FileInfo(temp).Length==0||new FileInfo(temp).Length>40L*1024*1024)throw new InvalidOperationException("配音文件无效。"); File.Move(temp,destination,true);} finally {if(File.Exists(temp))File.Delete(temp);} }

    /// <summary>
    /// Unlike UploadAsync, a missing file raises an explicit FileNotFoundException; the separation
    /// call gets a 20-minute timeout instead of the 12-minute default for POST.
    /// </summary>
    public async Task<JsonElement> SeparateBgmAsync(string audio, CancellationToken ct=default)
    { if(!File.Exists(audio))throw new FileNotFoundException("找不到参考音频。",audio); if(new FileInfo(audio).Length>100L*1024*1024)throw new InvalidOperationException("参考音频不能超过100 MB。"); using var content=new MultipartFormDataContent(); var file=new StreamContent(File.OpenRead(audio)); file.Headers.ContentType=new MediaTypeHeaderValue("audio/wav"); content.Add(file,"file",Path.GetFileName(audio)); return await SendContentAsync(HttpMethod.Post,"bgm/separate",content,ct,TimeSpan.FromMinutes(20)).ConfigureAwait(false); }
    /// <summary>
    /// Only an absolute URL under baseUrl on the same scheme and host is accepted, and the file may
    /// be up to 120 MiB.
    /// </summary>
    public async Task DownloadBgmAsync(string url,string destination,CancellationToken ct=default) { var allowed=new Uri(baseUrl.TrimEnd('/')+"/"); if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=allowed.Scheme||uri.Authority!=allowed.Authority||!uri.AbsolutePath.StartsWith(allowed.AbsolutePath,StringComparison.Ordinal))throw new InvalidOperationException("BGM 地址无效，请重新分离。"); using var request=new HttpRequestMessage(HttpMethod.Get,uri); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); var temp=destination+".part"; try{ using(var stream=File.Create(temp)) await response.Content.CopyToAsync(stream,ct).ConfigureAwait(false); if(new FileInfo(temp).Length==0||new FileInfo(temp).Length>120L*1024*1024)throw new InvalidOperationException("BGM 文件无效。"); File.Move(temp,destination,true);} finally {if(File.Exists(temp))File.Delete(temp);} }

    /// <summary>
    /// The path must be plain and relative: "..", "%", "?", "#", "\" or a leading "/" are rejected,
    /// so a request stays under /video-workflows without a query or fragment. The token check runs
    /// after this, still before any request is built.
    /// </summary>
    private async Task<JsonElement> SendContentAsync(HttpMethod method,string path,HttpContent? content,CancellationToken ct,TimeSpan? timeoutOverride=null)
    { if(path.Contains("..",StringComparison.Ordinal)||path.Contains('%')||path.Contains('?')||path.Contains('#')||path.Contains('\\')||path.StartsWith('/')) throw new ArgumentException("Invalid workflow API path",nameof(path)); if(string.IsNullOrWhiteSpace(token))throw new InvalidOperationException("请先登录云端账号。");
      using var request=new HttpRequestMessage(method,baseUrl.TrimEnd('/')+"/video-workflows"+(path.Length==0?"":"/"+path)); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); request.Content=content;
      // An override wins; otherwise GET gets 30 seconds and every other method 12 minutes, and the
      // limit is linked to the caller's token.
      using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(timeoutOverride ?? (method==HttpMethod.Get?TimeSpan.FromSeconds(30):TimeSpan.FromMinutes(12)));
      // A 404 reads as the backend not yet exposing the endpoint, with its own text for
      // "my-voices", and its body is not read. Other failures append a string "detail" from a JSON
      // body and ignore a body that is not JSON; all of them surface as InvalidOperationException.
      using var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false); if(!response.IsSuccessStatusCode){ var message=response.StatusCode switch{ HttpStatusCode.NotFound=>path=="my-voices"?"后台尚未加载「我的音色」接口，完成后台更新后才能上传保存。":"云端尚未提供视频玩法接口，请完成后台更新后使用。", HttpStatusCode.Unauthorized=>"登录已失效，请重新登录。", HttpStatusCode.Forbidden=>"当前账号没有权限使用这份素材或任务。", _=>$"视频玩法请求失败（{(int)response.StatusCode}）。"}; if(response.StatusCode!=HttpStatusCode.NotFound){ try{ using var detail=JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false)); if(detail.RootElement.TryGetProperty("detail",out var text)&&text.ValueKind==JsonValueKind.String)message+=" "+text.GetString(); }catch(JsonException){} } throw new InvalidOperationException(message); }
      // Clone keeps the result valid after the document is disposed.
      using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false)); return doc.RootElement.Clone(); }
}
