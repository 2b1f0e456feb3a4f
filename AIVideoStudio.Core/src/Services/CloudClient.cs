/*
 * Creates cloud top-up orders, polls their status, clears unpaid payment sessions and renders a
 * pay link as a QR bitmap. Each network call builds a CloudRequest through Cloud, which picks the
 * credential and carries the optional log, then reads fields from the JSON reply with CloudRequest
 * helpers. Login and subaccount results are plain records, and Display turns their cent amounts
 * into yuan with two decimals.
 */
using AIVideoStudio.Core.Models;
using QRCoder;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Positional record; Account and Subaccount are nullable, so callers must check Kind or null
/// before use.
/// </summary>
public sealed record CloudLoginResult(
    string Token,
    CloudPrincipalKind Kind,
    CloudAccountInfo? Account,
    CloudSubaccountInfo? Subaccount
);

/// <summary>
/// Amounts are whole cents; RemainingCent may be null, and CreatedAt, Qianchuan and
/// GarmentManageAll default when omitted.
/// </summary>
public sealed record CloudSubaccountInfo(
    int Id,
    string Name,
    string Email,
    bool HasPassword,
    int QuotaCent,
    int SpentCent,
    int ReservedCent,
    int? RemainingCent,
    bool Enabled,
    long CreatedAt = 0,
    bool Qianchuan = false,
    bool GarmentManageAll = false
)
{
    /// <summary>One line for the account bar: name, spent and what is left of the quota.</summary>
    public string Display() =>
        $"{Name} · 已用 {SpentCent / 100.0:F2} 元" +
        (RemainingCent is { } remaining ? $" · 剩余额度 {remaining / 100.0:F2} 元" : QuotaCent > 0 ? $" · 额度 {QuotaCent / 100.0:F2} 元" : "");
}

/// <summary>
/// 充值订单：下单、查单、清理未支付的支付会话，以及把支付链接画成二维码。
/// 订单只由云端改状态；这里没有任何把订单记为已付的调用。
/// 主账号（subaccountId 为空）用主账号令牌，子账号用当前身份的令牌。
/// </summary>
public sealed class CloudClient(HttpClient http, Action<string>? log = null)
{
    /// <summary>创建充值订单（分），返回订单号与支付链接；同一个 idempotencyKey 只建一单。</summary>
    public async Task<(long OrderId, string PayUrl)> CreateOrderAsync(string baseUrl, string? accountToken, string? userApiKey,
        int? subaccountId, int amountCent, string idempotencyKey, CancellationToken cancellationToken = default)
    {
        // The idempotency key travels with the amount, so a retried create with the same key does
        // not open a second order.
        var json = await Cloud(baseUrl, accountToken, userApiKey, subaccountId)
            .PostAsync("/pay/create", new { amountCent, idempotencyKey }, cancellationToken).ConfigureAwait(false);
        var order = CloudRequest.Child(json, "order");
        var orderId = CloudRequest.Long(order, "orderId");
        var payUrl = CloudRequest.Text(json, "payUrl");
        // When payUrl is blank, the qrCode field of the same reply is used as the pay link
        // instead.
        if (string.IsNullOrWhiteSpace(payUrl)) payUrl = CloudRequest.Text(json, "qrCode");
        // An order id of 0 or a blank link counts as a bad reply; the throw comes before the log
        // line, so a failed create is never logged as placed.
        if (orderId == 0 || string.IsNullOrWhiteSpace(payUrl))
            throw new VideoStudioException("云端没有返回支付地址，请联系管理员。", "CloudBadResponse");
        log?.Invoke($"充值下单：{CloudRequest.Text(order, "amountDisplay")}（订单 {CloudRequest.Text(order, "outTradeNo")}）");
        return (orderId, payUrl);
    }

    /// <summary>订单当前状态（pending / paid / failed / closed）。</summary>
    public async Task<OrderDto> GetOrderAsync(string baseUrl, string? accountToken, string? userApiKey, int? subaccountId, long orderId,
        CancellationToken cancellationToken = default)
    {
        var json = await Cloud(baseUrl, accountToken, userApiKey, subaccountId)
            .GetAsync($"/pay/{orderId}", cancellationToken).ConfigureAwait(false);
        var order = CloudRequest.Child(json, "order");
        return new OrderDto(CloudRequest.Long(order, "orderId", orderId), CloudRequest.Text(order, "status", "pending"));
    }

    /// <summary>清理本身份还没支付的支付会话，旧二维码从此不能再付；已入账的资金不受影响。</summary>
    public async Task ResetPaymentIntentsAsync(string baseUrl, string? accountToken, string? userApiKey, int? subaccountId,
        CancellationToken cancellationToken = default)
    {
        var json = await Cloud(baseUrl, accountToken, userApiKey, subaccountId)
            .PostAsync("/pay/intents/reset", new { }, cancellationToken).ConfigureAwait(false);
        // The reply's cleared field is logged as the number of sessions removed.
        log?.Invoke($"已清理未支付的充值订单：{CloudRequest.Int(json, "cleared")} 笔");
    }

    /// <summary>支付链接的二维码（每个模块 8 像素，带静区）。</summary>
    public SKBitmap BuildQr(string payUrl)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payUrl, QRCodeGenerator.ECCLevel.M);
        const int scale = 8;
        var modules = data.ModuleMatrix;
        // The bitmap side is the module count times 8, so a 33-module matrix gives a 264 by 264
        // pixel image.
        var bitmap = new SKBitmap(modules.Count * scale, modules.Count * scale, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(bitmap);
        // The canvas is cleared to white first because the loop below paints only the dark
        // modules.
        canvas.Clear(SKColors.White);
        // Antialiasing is off so each module stays a hard-edged square.
        using var dark = new SKPaint { Color = SKColors.Black, IsAntialias = false };
        for (var y = 0; y < modules.Count; y++)
            for (var x = 0; x < modules[y].Length; x++)
                if (modules[y][x]) canvas.DrawRect(x * scale, y * scale, scale, scale, dark);
        // The canvas is disposed here, but the returned bitmap belongs to the caller, who must
        // dispose it.
        return bitmap;
    }

    /// <summary>
    /// The account token is used only when no subaccount id is given and the token is not blank.
    /// For subaccount 5 the user API key is sent even if an account token exists, and a blank
    /// account token without a subaccount also falls back to the key.
    /// </summary>
    private CloudRequest Cloud(string baseUrl, string? accountToken, string? userApiKey, int? subaccountId) =>
        new(http, () => (baseUrl, subaccountId is null && !string.IsNullOrWhiteSpace(accountToken) ? accountToken : userApiKey), log);
}

/// <summary>云端订单：State 为 pending、paid、failed 或 closed。</summary>
public sealed record OrderDto(long OrderId, string State);
