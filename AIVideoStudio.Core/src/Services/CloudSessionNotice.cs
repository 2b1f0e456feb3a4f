/*
 * Watches HTTP responses for 401s from the cloud and turns the first one into a single
 * process-wide expiry notice. CloudSessionHandler sits in the HttpClient pipeline, logs every 401
 * through Diagnostic, and calls ReportExpired only when the request is judged to target the cloud.
 * ReportExpired raises Expired once and leaves a pending flag that later consumers read and clear;
 * Reset re-arms both.
 */
using System.Net;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 进程级、只报一次：本地看似已登录，但云端若不认，任何依赖云端的功能都会突然 401，
/// 不告诉用户就是「神秘地不行了」。
/// </summary>
public static class CloudSessionNotice
{
    private static readonly object Gate = new();

    /// <summary>本地诊断落点——丢下这次观察的 URL 与是否命中云端。</summary>
    public static Action<string?>? Diagnostic;
    private static bool _reported;

    /// <summary>
    /// 粘性票：事件触发时同时落一张本进程可读的票，晚订阅的消费方进入时读票，
    /// 订阅顺序因此不影响是否收到通知。
    /// </summary>
    private static bool _pending;
    public static bool HasPending { get { lock (Gate) return _pending; } }
    /// <summary>消费方清空票。</summary>
    public static void ConsumePending() { lock (Gate) _pending = false; }

    public static event Action? Expired;

    public static void ReportExpired()
    {
        lock (Gate)
        {
            // Only the first report after start or Reset gets past this; the flags are set under
            // the lock but the event fires outside it, so handlers do not run while Gate is held.
            if (_reported) return;
            _reported = true;
            _pending = true;
        }
        Expired?.Invoke();
    }

    public static void Reset()
    {
        lock (Gate)
        {
            _reported = false;
            _pending = false;
        }
    }
}

/// <summary>云端 handler：路径命中或 base 解析后 host 命中即判为云端请求。</summary>
public sealed class CloudSessionHandler : DelegatingHandler
{
    private readonly Func<string> _cloudBaseUrl;

    public CloudSessionHandler(Func<string> cloudBaseUrl) => _cloudBaseUrl = cloudBaseUrl;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            var cloud = IsCloud(request.RequestUri);
            CloudSessionNotice.Diagnostic?.Invoke($"云端 401 观察：{request.RequestUri} 云端匹配={cloud}（base={_cloudBaseUrl()}）");
            if (cloud)
                CloudSessionNotice.ReportExpired();
        }
        return response;
    }

    private bool IsCloud(Uri? uri)
    {
        if (uri is null) return false;
        // A path such as /cloud/x counts regardless of host; otherwise host and port must match
        // the configured base, so an https base without a port matches only port 443.
        if (uri.AbsolutePath.StartsWith("/cloud/", StringComparison.OrdinalIgnoreCase)) return true;
        var cloudBase = _cloudBaseUrl();
        return !string.IsNullOrWhiteSpace(cloudBase)
               && Uri.TryCreate(cloudBase, UriKind.Absolute, out var parsed)
               && string.Equals(uri.Host, parsed.Host, StringComparison.OrdinalIgnoreCase)
               && uri.Port == parsed.Port;
    }
}
