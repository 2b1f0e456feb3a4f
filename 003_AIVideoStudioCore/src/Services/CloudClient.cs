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
);
