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
