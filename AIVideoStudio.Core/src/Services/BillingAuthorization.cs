/*
 * Records for the cloud's pre-authorization of a generation call and for its later settlement,
 * each with display text derived from cent amounts. A BillingAuthorization carries the amount
 * reserved, the prices, and the upstream key and line the cloud issued for that call. A
 * BillingSettlement reports what was actually charged against the same UsageId.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 云端预授权的结果：冻结了多少、按什么单价，以及这次调用上游要用的线路与凭据
/// （云端下发，客户端不保存自己的上游密钥）。
/// </summary>
public sealed record BillingAuthorization
{
    /// <summary>
    /// Identifies the reservation and reappears as BillingSettlement.UsageId.
    /// </summary>
    public long UsageId { get; init; }
    public string ProviderId { get; init; } = string.Empty;
    public string ModelId { get; init; } = string.Empty;
    public BillingMode Mode { get; init; }
    public string Tier { get; init; } = string.Empty;
    public int PricePerSecondCent { get; init; }
    public int PricePerCallCent { get; init; }
    /// <summary>
    /// In per-call mode EstimatedDisplay reads this as a call count floored at 1, so 0 with
    /// EstimatedCent 50 shows "1 次 · 0.50 元".
    /// </summary>
    public int EstimatedSeconds { get; init; }
    public int EstimatedCent { get; init; }
    public int AuthorizedCent { get; init; }
    public int BalanceCent { get; init; }
    public string ProviderApiKey { get; init; } = string.Empty;
    /// <summary>经云端中转时的中转地址；直连上游时为空。</summary>
    public string? RelayBaseUrl { get; init; }
    public string? TargetLineId { get; init; }
    /// <summary>The cloud returned an earlier reservation of the same job whose generation was already submitted.</summary>
    public bool ReusedGeneration { get; init; }

    /// <summary>
    /// Only non-whitespace text counts as a relay; null, empty or blank means a direct upstream
    /// call.
    /// </summary>
    public bool UsesCloudRelay => !string.IsNullOrWhiteSpace(RelayBaseUrl);

    /// <summary>预估费用的展示文字，如「5 秒 · 0.50 元」。</summary>
    public string EstimatedDisplay => Mode == BillingMode.PerCall
        ? $"{Math.Max(1, EstimatedSeconds)} 次 · {EstimatedCent / 100.0:F2} 元"
        : $"{EstimatedSeconds} 秒 · {EstimatedCent / 100.0:F2} 元";
}

/// <summary>结算结果：实际计量、扣费金额与结算后的余额。</summary>
public sealed record BillingSettlement(
    long UsageId,
    int ActualSeconds,
    int AmountCent,
    int BalanceCent,
    string Status = "settled")
{
    /// <summary>
    /// Cents over 100 with two decimals, so 150 gives "1.50 元".
    /// </summary>
    public string AmountDisplay => $"{AmountCent / 100.0:F2} 元";
}
