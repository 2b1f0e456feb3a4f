/*
 * Records that hold one page of balance ledger rows plus totals, and turn amounts stored in cents
 * into display strings. Amounts are divided by 100 and formatted to two decimals in the current
 * culture. For example, DeltaCent -1234 shows as −12.34 元, and a zero delta does not count as
 * income, so it gets the minus sign.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 余额账本的一行：一次余额变动及其原因。
/// </summary>
public sealed record LedgerEntry(
    long EntryId,
    int DeltaCent,        // 正数为入账，负数为扣款，单位：分
    int BalanceAfterCent, // 本次变动之后的余额，单位：分
    string Reason,        // 机器原因码：registration / topup / adjust / rollback / charge / opening
    string ReasonLabel,   // 中文原因，即 `Reason` 本地化后的整句
    string Operator,      // 触发方：空串=系统自动，否则为管理员用户名
    long CreatedAtUnix)
{
    /// <summary>变动来源的展示文字。</summary>
    public string SourceDisplay => Reason switch
    {
        "topup" => "支付宝",
        "adjust" when !string.IsNullOrWhiteSpace(Operator) => "系统（" + Operator + "）",
        "adjust" => "系统",
        "opening" => "期初",
        _ => string.IsNullOrWhiteSpace(Operator) ? "—" : Operator,
    };

    /// <summary>本地化后的时间，格式为「月-日 时:分」。</summary>
    public string TimeDisplay => DateTimeOffset.FromUnixTimeSeconds(CreatedAtUnix)
        .ToLocalTime().ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>带符号的变动金额，入账用 +，扣款用 −（U+2212 排印真减号）。</summary>
    public string DeltaDisplay => $"{(IsIncome ? "+" : "−")}{Math.Abs(DeltaCent) / 100.0:F2} 元";

    /// <summary>变动后的余额（两位小数）。</summary>
    public string BalanceAfterDisplay => $"{BalanceAfterCent / 100.0:F2} 元";

    /// <summary>变动为正即入账。</summary>
    public bool IsIncome => DeltaCent > 0;
}

/// <summary>
/// 一次账本查询的结果：当前页的明细 + 总体进账统计 + 分页信息。
/// </summary>
public sealed record LedgerReport(
    IReadOnlyList<LedgerEntry> Entries,
    int IncomeCent,
    int TopupCent,
    int AdjustCent,
    int Page = 1,
    int PageSize = 0,
    int Total = 0,
    int TotalPages = 1)
{
    /// <summary>列表为空（没有变动记录，或服务器只返回了统计）时为真，此时界面给出占位说明。</summary>
    public bool IsEmpty => Entries.Count == 0;

    /// <summary>服务器分页从 1 开始。</summary>
    public bool CanPrev => Page > 1;

    /// <summary>
    /// False once Page reaches TotalPages, so with the defaults Page 1 and TotalPages 1 there is no
    /// next page.
    /// </summary>
    public bool CanNext => Page < TotalPages;

    /// <summary>
    /// Example: IncomeCent 15000, TopupCent 10000, AdjustCent 5000 gives 累计进账 150.00 元（充值 100.00
    /// 元，系统赠送/扣减 50.00 元）; with AdjustCent 0 the middle clause is left out.
    /// </summary>
    public string DisplayLine =>
        $"累计进账 {IncomeCent / 100.0:F2} 元（充值 {TopupCent / 100.0:F2} 元"
        + (AdjustCent != 0 ? $"，系统赠送/扣减 {AdjustCent / 100.0:F2} 元" : string.Empty)
        + "）";

    /// <summary>
    /// A Total of zero shows the empty text whatever Page and TotalPages hold.
    /// </summary>
    public string PageDisplay => Total == 0 ? "暂无记录" : $"第 {Page} / {TotalPages} 页（共 {Total} 条）";
}
