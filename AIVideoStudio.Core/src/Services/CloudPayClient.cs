using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>云端充值 / 对账客户端。
///
/// 客户端只持有云端地址 + 子账号 token（见
/// <see cref="AppSettings.CloudBaseUrl"/> / <see cref="AppSettings.CloudSubaccountToken"/>）；
/// 创建订单、取支付二维码、查单全部走云端。
/// </summary>
public sealed class CloudPayClient(
    HttpClient http,
    Func<AppSettings> settings,
    Action<string>? log = null)
{
    /// <summary>连不上云端时的重试次数。</summary>
    public int ConnectRetryCount { get; set; } = 2;
    public TimeSpan ConnectRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan AttemptTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>创建充值订单。云端返回支付链接和 / 或二维码串；
    /// 两者都没有时抛出 <see cref="VideoStudioException"/>。</summary>
    public async Task<CloudPayCreation> CreateAsync(int amountCent, CancellationToken cancellationToken)
    {
        var json = await SendAsync(HttpMethod.Post, "/pay/create", new { amountCent }, cancellationToken)
            .ConfigureAwait(false);
        var order = ReadOrder(json.GetProperty("order"));
        var payUrl = json.TryGetProperty("payUrl", out var p) ? p.GetString() ?? "" : "";
        var sandbox = json.TryGetProperty("sandbox", out var s) && s.GetBoolean();
        var timeoutExpress = json.TryGetProperty("timeoutExpress", out var t) ? t.GetString() ?? "" : "";
        var qrCode = json.TryGetProperty("qrCode", out var q) ? q.GetString() ?? "" : "";
        var channel = json.TryGetProperty("channel", out var c) ? c.GetString() ?? "page" : "page";
        if (string.IsNullOrWhiteSpace(payUrl) && string.IsNullOrWhiteSpace(qrCode))
        {
            throw new VideoStudioException("云端没有返回支付地址，请联系管理员。", "CloudBadResponse");
        }
        log?.Invoke($"充值下单：{order.AmountDisplay}（订单 {order.OutTradeNo}，{(sandbox ? "沙箱" : "生产")}，{timeoutExpress} 内有效）");
        return new CloudPayCreation(order, payUrl, sandbox, timeoutExpress, qrCode, channel);
    }

    /// <summary>订单的二维码 PNG。云端拒绝时抛出 <see cref="VideoStudioException"/>。</summary>
    public async Task<byte[]> QrPngAsync(long orderId, CancellationToken cancellationToken)
    {
        var current = settings();
        var baseUrl = (current.CloudBaseUrl ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new VideoStudioException("客户端配置不完整（正常安装不会出现）。请重新安装客户端，或联系管理员。", "CloudNotConfigured");
        }
        var token = current.CloudSubaccountToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new VideoStudioException("尚未登录，请先到「设置」登录账号。", "CloudNotLoggedIn");
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/pay/{orderId}/qr.png");
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (AttemptTimeout > TimeSpan.Zero)
        {
            attemptCts.CancelAfter(AttemptTimeout);
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead,
            attemptCts.Token).ConfigureAwait(false);
        var raw = await response.Content.ReadAsByteArrayAsync(attemptCts.Token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new VideoStudioException("登录已失效，请重新登录云端账号。", "CloudNotLoggedIn");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new VideoStudioException(
                ReadDetail(Encoding.UTF8.GetString(raw)) ?? $"云端返回 HTTP {(int)response.StatusCode}",
                "CloudRejected");
        }
        return raw;
    }

    /// <summary>订单状态 + 最新余额。</summary>
    public async Task<CloudPayStatus> StatusAsync(long orderId, CancellationToken cancellationToken)
    {
        var json = await SendAsync(HttpMethod.Get, $"/pay/{orderId}", null, cancellationToken).ConfigureAwait(false);
        var balance = json.TryGetProperty("balanceCent", out var b) ? b.GetInt32() : 0;
        var display = json.TryGetProperty("balanceDisplay", out var d) ? d.GetString() ?? "" : "";
        return new CloudPayStatus(ReadOrder(json.GetProperty("order")), balance, display);
    }

    /// <summary>让云端对一次单（对应 POST /pay/{id}/sync）。
    /// 轮询里的每一轮都调，因此失败只记日志返回 null，
    /// 由调用方继续轮询余额。</summary>
    public async Task<CloudPayStatus?> SyncAsync(long orderId, CancellationToken cancellationToken)
    {
        try
        {
            var json = await SendAsync(HttpMethod.Post, $"/pay/{orderId}/sync", new { }, cancellationToken)
                .ConfigureAwait(false);
            var order = ReadOrder(json.GetProperty("order"));
            var balance = json.TryGetProperty("balanceCent", out var b) ? b.GetInt32() : 0;
            var display = json.TryGetProperty("balanceDisplay", out var d) ? d.GetString() ?? "" : "";
            return new CloudPayStatus(order, balance, display);
        }
        catch (VideoStudioException ex)
        {
            log?.Invoke("查单失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>该子账号最近订单。</summary>
    public async Task<IReadOnlyList<CloudPayOrder>> OrdersAsync(int limit, CancellationToken cancellationToken)
    {
        var json = await SendAsync(HttpMethod.Get, $"/pay/orders?limit={limit}", null, cancellationToken)
            .ConfigureAwait(false);
        var list = new List<CloudPayOrder>();
        if (json.TryGetProperty("orders", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                list.Add(ReadOrder(item));
            }
        }
        return list;
    }

    private static CloudPayOrder ReadOrder(JsonElement element)
    {
        var orderId = element.TryGetProperty("orderId", out var id) ? id.GetInt64() : 0;
        var outTradeNo = element.TryGetProperty("outTradeNo", out var o) ? o.GetString() ?? "" : "";
        var amountCent = element.TryGetProperty("amountCent", out var a) ? a.GetInt32() : 0;
        var amountDisplay = element.TryGetProperty("amountDisplay", out var ad) ? ad.GetString() ?? "" : "";
        var status = element.TryGetProperty("status", out var st) ? st.GetString() ?? "pending" : "pending";
        var tradeNo = element.TryGetProperty("tradeNo", out var tr) ? tr.GetString() ?? "" : "";
        var createdAt = element.TryGetProperty("createdAt", out var ct) ? ct.GetInt64() : 0;
        long? paidAt = element.TryGetProperty("paidAt", out var pa) && pa.ValueKind == JsonValueKind.Number
            ? pa.GetInt64()
            : null;
        var channel = element.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "page" : "page";
        var hasQr = element.TryGetProperty("hasQr", out var q) && q.ValueKind == JsonValueKind.True;
        return new CloudPayOrder(orderId, outTradeNo, amountCent, amountDisplay, status, tradeNo, createdAt, paidAt,
            channel, hasQr);
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? payload,
        CancellationToken cancellationToken)
    {
        var current = settings();
        var baseUrl = (current.CloudBaseUrl ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new VideoStudioException("客户端配置不完整（正常安装不会出现）。请重新安装客户端，或联系管理员。", "CloudNotConfigured");
        }
        var token = current.CloudSubaccountToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new VideoStudioException("尚未登录，请先到「设置」登录账号。", "CloudNotLoggedIn");
        }

        var attempts = Math.Max(1, ConnectRetryCount + 1);
        Exception? lastFailure = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
        using var request = new HttpRequestMessage(method, baseUrl + path);
        if (payload is not null)
        {
            request.Content = JsonContent.Create(payload, options: JsonOptions);
        }
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        try
        {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (AttemptTimeout > TimeSpan.Zero)
            {
                attemptCts.CancelAfter(AttemptTimeout);
            }
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead,
                attemptCts.Token).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(attemptCts.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new VideoStudioException("登录已失效，请重新登录云端账号。", "CloudNotLoggedIn");
            }
            if (!response.IsSuccessStatusCode)
            {
                var detail = ReadDetail(content);
                throw new VideoStudioException(detail ?? $"云端返回 HTTP {(int)response.StatusCode}", "CloudRejected");
            }
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
            return document.RootElement.Clone();
        }
        catch (VideoStudioException)
        {
            throw;
        }
        // 连接失败 / 超时重试；HTTP 错误已在上面以 VideoStudioException 抛出。
        catch (Exception ex) when (IsConnectionFailure(ex) && attempt < attempts)
        {
            lastFailure = ex;
            log?.Invoke($"连不上云端（{path}），{ConnectRetryDelay.TotalSeconds:0} 秒后重试：{ex.Message}");
            await Task.Delay(ConnectRetryDelay, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new VideoStudioException($"连不上云端（{path}）：{ex.Message}。请检查网络后重试。", "CloudUnreachable", ex);
        }
        }
        throw new VideoStudioException($"连不上云端（{path}）：{lastFailure?.Message}。请检查网络后重试。",
            "CloudUnreachable", lastFailure);
    }

    private static string? ReadDetail(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String
                ? detail.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsConnectionFailure(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            if (current is SocketException)
            {
                return true;
            }
        }
        return exception is HttpRequestException or TaskCanceledException;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
