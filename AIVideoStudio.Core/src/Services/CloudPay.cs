/*
 * Immutable records for a recharge order, the result of creating one, and its status together with
 * the account balance; the creation and status records each wrap an order.
 */
using System;

namespace AIVideoStudio.Core.Services;

/// <summary>充值订单(order 对象)。HasQr：Native 下单自带二维码文本。</summary>
public sealed record CloudPayOrder(
    long OrderId,
    string OutTradeNo,
    int AmountCent,
    string AmountDisplay,
    string Status,
    string TradeNo,
    long CreatedAt,
    long? PaidAt,
    string Channel = "page",
    bool HasQr = false)
{
    /// <summary>
    /// The check ignores case, so "PAID" also counts; any other status, including an empty one, is
    /// unpaid.
    /// </summary>
    public bool IsPaid => string.Equals(Status, "paid", StringComparison.OrdinalIgnoreCase);
}

/// <summary>创建订单返回：order + 支付页 URL。Sandbox=true 表示走沙箱；
/// QrCode 非空时为二维码文本。</summary>
public sealed record CloudPayCreation(
    CloudPayOrder Order,
    string PayUrl,
    bool Sandbox,
    string TimeoutExpress,
    string QrCode = "",
    string Channel = "page");

/// <summary>订单支付状态 + 当前账户余额。</summary>
public sealed record CloudPayStatus(CloudPayOrder Order, int BalanceCent, string BalanceDisplay);
