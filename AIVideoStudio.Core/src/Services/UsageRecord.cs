/*
 * Turns raw usage rows from the server into ready-to-bind display text. Each UsageRecord derives
 * its kind, units, status, amount, local time and shortened job id from its own fields.
 * UsageSummary formats the totals line, and UsageReport wraps one page of records with its paging
 * metadata. Server-supplied Kind and KindLabel take priority over local inference. The report
 * filters zero-amount void resume rows out of the visible list and counts them separately so the
 * UI can show the footnote instead.
 */
using System.Globalization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 单笔用量记录。
/// 把服务端返回的时间、统计单位等字段翻译成可直接绑定给界面的展示属性。
/// </summary>
public sealed record UsageRecord(
    long Id,
    string Status,
    string Mode,
    int Units,
    int AmountCent,
    string JobId,
    long CreatedAtUnix,
    string? ProviderId = null,
    string? ModelId = null,
    string? Kind = null,
    string? KindLabel = null)
{
    /// <summary>续查/取回结果的保留 JobId 后缀。
    /// 服务端未下发 Kind 时，客户端按这个后缀兜底识别续查记录。</summary>
    public const string ResumeJobIdSuffix = "-resume";

    /// <summary>是否按次计费（per_call），否则按秒计（per_second）。</summary>
    public bool IsPerCall => string.Equals(Mode, "per_call", StringComparison.OrdinalIgnoreCase);

    /// <summary>是否续查（JobId 带保留 JobId 后缀 <c>-resume</c>）——续查只是凭据握手，
    /// 不是计费动作。</summary>
    public bool IsResume => (JobId ?? string.Empty).TrimEnd().EndsWith(ResumeJobIdSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>用量明细类型代码：
    /// <c>prompt</c> 写视频提示词、<c>video</c> 生成视频、<c>resume</c> 续查。</summary>
    public string KindCode
    {
        get
        {
            // A Kind sent by the server always wins over inference; it is normalized so a value
            // like " Video " becomes "video" and compares equal to the codes used below.
            if (!string.IsNullOrWhiteSpace(Kind))
            {
                return Kind!.Trim().ToLowerInvariant();
            }

            // 服务端未下发 kind → 前端兜底推断：
            //   续查（JobId 后缀）→ resume；按次计费（per_call）→ prompt；其余 → video。
            if (IsResume)
            {
                // The resume check runs before the billing-mode check, so a per_call job whose id
                // ends in "-resume" reports "resume" rather than "prompt".
                return "resume";
            }

            // Any mode other than per_call, including an empty or unknown one, falls through to
            // "video".
            return IsPerCall ? "prompt" : "video";
        }
    }

    /// <summary>是否为零金额的续查握手流水（续查、status=void、金额为 0）：
    /// 它不是退费，面向用户的「用量明细」<b>不展示</b>。</summary>
    public bool IsHiddenResumeHandshake =>
        IsResume
        && string.Equals(Status, "void", StringComparison.OrdinalIgnoreCase)
        && AmountCent == 0;

    /// <summary>用量明细类型显示文案：
    /// 续查显示 <c>续查（未扣费）</c>；其余优先显示服务端下发的 <c>KindLabel</c>，
    /// 缺省时按次计费显示 <c>写提示词</c>，否则显示 <c>生成视频</c>。</summary>
    public string KindDisplay
    {
        get
        {
            // This goes through KindCode, so both a server Kind of "resume" and the job-id suffix
            // fallback show the unbilled label. That label also overrides any KindLabel the server
            // sent.
            if (KindCode == "resume")
            {
                return "续查（未扣费）";
            }

            // A blank KindLabel falls back to the same per_call test as KindCode, so the text
            // stays consistent with the inferred code.
            return string.IsNullOrWhiteSpace(KindLabel)
                ? (IsPerCall ? "写提示词" : "生成视频")
                : KindLabel!.Trim();
        }
    }

    /// <summary>计量显示：按次计费显示「次」（如「1 次」），否则显示「秒」。</summary>
    public string UnitsDisplay => IsPerCall ? $"{Units} 次" : $"{Units} 秒";

    /// <summary>入账状态显示：settled 已扣费 / void 已退费 / pending 进行中。</summary>
    public string StatusDisplay => Status switch
    {
        "settled" => "已扣费",
        "void" => "已退费",
        "pending" => "进行中",
        _ => Status,
    };

    /// <summary>金额显示（分 → 元）。</summary>
    public string AmountDisplay => $"{AmountCent / 100.0:F2} 元";

    /// <summary>记账时间：MM-dd HH:mm（按本机时区）。</summary>
    public string TimeDisplay =>
        DateTimeOffset.FromUnixTimeSeconds(CreatedAtUnix).ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>JobId 显示（最长 12 字符）。</summary>
    public string JobDisplay => string.IsNullOrWhiteSpace(JobId)
        ? string.Empty
        : (JobId.Length <= 12 ? JobId : JobId[..12]);

    /// <summary>
    /// Joins the display properties in one line, for example a per-second job of 8 units costing
    /// 150 cents, settled, reads as "time kind 8 秒 1.50 元 已扣费".
    /// </summary>
    public override string ToString() =>
        $"{TimeDisplay} {KindDisplay} {UnitsDisplay} {AmountDisplay} {StatusDisplay}";
}

/// <summary>当前用户的用量汇总行：共 N 笔 · 已扣 C 元（S 秒）
/// · 进行中冻结 R 元。</summary>
public sealed record UsageSummary(int Jobs, int SpentCent, int Seconds, int ReservedCent)
{
    /// <summary>界面展示的整行文案。</summary>
    public string DisplayLine
    {
        get
        {
            // Cents are divided as a double and shown with two decimals, so 1234 cents becomes
            // "12.34".
            var line = $"共 {Jobs} 笔 · 已扣 {SpentCent / 100.0:F2} 元（{Seconds} 秒）";
            // The frozen-amount segment is added only when ReservedCent is positive; zero or
            // negative values leave the line without it.
            if (ReservedCent > 0)
            {
                line += $" · 进行中冻结 {ReservedCent / 100.0:F2} 元";
            }

            // The returned line is rebuilt on every read, because the property has no cached
            // state.
            return line;
        }
    }

    /// <summary>是否为空（共 0 笔——可显示「暂无记录」类空态）。</summary>
    public bool IsEmpty => Jobs <= 0;
}

/// <summary>用量明细单页载荷：当前页记录 + 服务端分页元数据 + 汇总行。</summary>
public sealed record UsageReport(
    IReadOnlyList<UsageRecord> Records,
    UsageSummary Summary,
    int Page = 1,
    int PageSize = 0,
    int Total = 0,
    int TotalPages = 1)
{
    /// <summary>用量明细「未扣费零金额握手」脚注：告诉用户续查记录是凭据握手、
    /// 零金额、并未扣费，且已从列表隐藏。</summary>
    public const string ResumeHandshakeFootnote = "续查只是取结果时的凭据握手，不产生费用，已从本列表隐藏。";
    /// <summary>是否存在上一页。</summary>
    public bool CanPrev => Page > 1;

    /// <summary>是否存在下一页。</summary>
    public bool CanNext => Page < TotalPages;

    /// <summary>用户侧可见记录：过滤掉零金额的续查握手流水。</summary>
    public IReadOnlyList<UsageRecord> VisibleRecords =>
        Records is { Count: > 0 }
            ? Records.Where(record => !record.IsHiddenResumeHandshake).ToArray()
            : Array.Empty<UsageRecord>();

    /// <summary>本页被过滤掉的续查握手流水条数。</summary>
    public int HiddenResumeHandshakeCount =>
        Records?.Count(record => record.IsHiddenResumeHandshake) ?? 0;

    /// <summary>「第 N / M 页（共 T 条）」页码行文案。</summary>
    public string PageDisplay => Total == 0
        ? "暂无记录"
        : $"第 {Page} / {TotalPages} 页（共 {Total} 条）";
}
