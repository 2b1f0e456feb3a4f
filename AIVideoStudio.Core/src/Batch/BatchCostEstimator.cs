/*
 * Builds a cost estimate for a batch and turns it into display text. Estimate counts one prompt
 * per item and adds up each item's generation seconds. It bills generation per item or per second,
 * depending on the generation price. It then collects warning notes about the price settings and
 * wraps everything, with the optional balance, in a BatchCostBreakdown. The breakdown's computed
 * properties derive the total, the shortfall and the Chinese display lines from those stored
 * numbers. PromptCallsPerTask and CombinePromptPrice are separate helpers: one gives the prompt
 * call count per item, the other a combined per-call prompt price.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Batch;

/// <summary>一次批量生成的费用预估（纯数据，展示用）。</summary>
/// <param name="PromptUnitCent">单次提示词单价（分/次）。</param>
/// <param name="PromptCallsPerTask">一条提示词的客户端计费用量，默认 1。</param>
/// <param name="PromptCallNote">这一项的计费依据说明（拆成几次、按什么次价算）。</param>
/// <param name="GenerationUnits">
/// 生成计费单位的真实数量：按秒档 = 秒（等于 GenerationSeconds），
/// 按次档 = 任务数。
/// </param>
/// <param name="GenerationUnitLabel">生成计费单位名（页面展示：秒 / 次）。</param>
/// <param name="PriceSourceNote">命中哪条后台价格、是否兜底（页面"单价依据"一行）。</param>
public sealed record BatchCostBreakdown(
    int ItemCount,
    int PromptCount,
    int PromptUnitCent,
    int PromptTotalCent,
    int GenerationSeconds,
    int GenerationUnitCent,
    int GenerationTotalCent,
    int? BalanceCent,
    IReadOnlyList<string> Notes,
    int GenerationUnits = 0,
    string GenerationUnitLabel = "秒",
    string? PriceSourceNote = null,
    int PromptCallsPerTask = 1,
    string? PromptCallNote = null)
{
    /// <summary>
    /// Both parts are already in cents, so the sum needs no rounding; for example 300 + 1500 gives
    /// 1800, shown as 18.00 yuan.
    /// </summary>
    public int TotalCent => PromptTotalCent + GenerationTotalCent;

    /// <summary>
    /// An unknown balance (null) counts as sufficient, so the shortage wording only appears when a
    /// real balance is below the total; a balance equal to the total also passes.
    /// </summary>
    public bool BalanceSufficient =>
        !BalanceCent.HasValue || TotalCent <= BalanceCent.Value;

    /// <summary>余额小于预估时的差额（分）；余额足够或缺失时为 0。</summary>
    public int ShortfallCent => BalanceCent.HasValue
        ? Math.Max(0, TotalCent - BalanceCent.Value)
        : 0;

    /// <summary>
    /// Dividing by 100.0 avoids integer division, and invariant culture keeps the decimal separator
    /// a dot; for example 1234 becomes "12.34" and 5 becomes "0.05".
    /// </summary>
    public static string Yuan(int cent) =>
        (cent / 100.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>生成总时长（分钟）的"X.X"形式（整除时不带小数）。</summary>
    public string GenerationMinutesDisplay =>
        Math.Round(GenerationSeconds / 60.0, 1)
            .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>按每条提示词的计费用量拆解的提示词费用一行。</summary>
    public string PromptLine => PromptCallsPerTask <= 1
        ? $"提示词：{PromptCount} 次 × {Yuan(PromptUnitCent)} 元/次 = {Yuan(PromptTotalCent)} 元（按次计费）"
        : $"提示词：{PromptCount} 条 × 每条 {PromptCallsPerTask} 次 = {Yuan(PromptTotalCent)} 元"
          + $"（按次计费；每条 {Yuan(PromptUnitCent)} 元）";

    /// <summary>
    /// Any label other than exactly "次" is treated as per-second billing and shows seconds plus
    /// minutes. Only "次" switches to GenerationUnits, which Estimate fills with the item count in
    /// that case.
    /// </summary>
    public string GenerationLine =>
        GenerationUnitLabel != "次"
            ? $"生成：{GenerationSeconds} 秒（约 {GenerationMinutesDisplay} 分钟）× {Yuan(GenerationUnitCent)} 元/秒 = {Yuan(GenerationTotalCent)} 元（按秒计费）"
            : $"生成：{GenerationUnits} 次 × {Yuan(GenerationUnitCent)} 元/次 = {Yuan(GenerationTotalCent)} 元（按次计费）";

    /// <summary>
    /// Picks the same branch as GenerationLine but drops the minutes and the billing-mode suffix;
    /// for example 3 units at 500 cents reads "3 次 × 5.00 元/次" followed by the stored total.
    /// </summary>
    public string PriceLine => GenerationUnitLabel == "次"
        ? $"预估 {GenerationUnits} 次 × {Yuan(GenerationUnitCent)} 元/次 = {Yuan(GenerationTotalCent)} 元"
        : $"预估 {GenerationSeconds} 秒 × {Yuan(GenerationUnitCent)} 元/秒 = {Yuan(GenerationTotalCent)} 元";

    public string TotalLine => "预计合计：" + Yuan(TotalCent) + " 元";

    /// <summary>
    /// There are three outcomes: balance unknown, balance covers the total, or balance short with
    /// the gap from ShortfallCent. For example, a balance of 1000 against a total of 1800 shows
    /// 10.00 and a gap of 8.00.
    /// </summary>
    public string BalanceLine => BalanceCent.HasValue
        ? (BalanceSufficient
            ? "当前余额：" + Yuan(BalanceCent.Value) + " 元（足够这一批）"
            : $"余额不足：当前 {Yuan(BalanceCent.Value)} 元，还差 {Yuan(ShortfallCent)} 元")
        : "当前余额：未取到";

    /// <summary>紧凑汇总（批量生成对话框等处展示用）。</summary>
    public string SummaryLine =>
        $"将创建 {ItemCount} 条 · 提示词 {PromptCount} 次（按次）≈ {Yuan(PromptTotalCent)} 元 · " +
        $"生成合计 ≈ {GenerationMinutesDisplay} 分钟 / {Yuan(GenerationTotalCent)} 元 · " +
        (BalanceCent.HasValue ? "当前余额 " + Yuan(BalanceCent.Value) + " 元" : "当前余额 未取到");
}

/// <summary>
/// 批量生成的费用预估：提示词按次计费，生成按秒或按次计费，
/// 并与当前余额对比。
/// </summary>
public static class BatchCostEstimator
{
    /// <summary>把参考视频时长换算成生成计费秒数。</summary>
    public static int SecondsForReference(double referenceSeconds) =>
        BillingEstimates.GenerationSecondsFor(referenceSeconds);

    /// <param name="perItemSeconds">每个任务的生成秒数。</param>
    /// <param name="promptPrice">提示词单价。</param>
    /// <param name="generationPrice">生成这档的单价：按秒档 = 每秒价，按次档 = 每次价。</param>
    public static BatchCostBreakdown Estimate(
        IReadOnlyList<int> perItemSeconds,
        UnitPrice promptPrice,
        UnitPrice generationPrice,
        int? balanceCent,
        IReadOnlyList<string>? extraNotes = null,
        string? priceSourceNote = null,
        int promptCallsPerTask = 1,
        string? promptCallNote = null)
    {
        // Null lists or prices fail at once. An empty list is allowed and yields zero items, zero
        // seconds, and whatever CostFor returns for zero.
        ArgumentNullException.ThrowIfNull(perItemSeconds);
        ArgumentNullException.ThrowIfNull(promptPrice);
        ArgumentNullException.ThrowIfNull(generationPrice);

        int itemCount = perItemSeconds.Count;
        // Each item gets exactly one prompt here. The per-item call count only changes the wording
        // of PromptLine, not this count or the prompt total.
        int promptCount = itemCount;
        int promptTotal = promptPrice.CostFor(promptCount);
        // Negative per-item seconds are clamped to zero before summing, so [5, -3, 10] totals 15
        // seconds.
        int totalSeconds = perItemSeconds.Sum(s => Math.Max(0, s));
        // A per-call generation price bills one unit per item; otherwise each second is a unit.
        // For example, three 10-second items give 3 units per call or 30 units per second.
        int generationCount = generationPrice.IsPerCall ? itemCount : totalSeconds;
        int generationTotal = generationPrice.CostFor(generationCount);

        var notes = new List<string>();
        if (extraNotes is not null)
        {
            // Caller notes come first, with blank ones dropped; the built-in warnings below are
            // appended after them in a fixed order.
            notes.AddRange(extraNotes.Where(n => !string.IsNullOrWhiteSpace(n)));
        }

        // This check and the next add a warning whenever a price's billing mode differs from how
        // this client submits: prompts per call, generation per second.
        if (!promptPrice.IsPerCall)
        {
            notes.Add(
                "提示词那条分析方式在云端登记的是按秒计费，而客户端是按次提交的 —— "
                + "预授权会被云端以「计费模式不一致」拒绝。请让管理员改这条价格行。");
        }

        if (generationPrice.IsPerCall)
        {
            notes.Add("生成这一档在云端登记的是按次计费，而客户端是按秒提交的 —— "
                      + "预授权会被云端以「计费模式不一致」拒绝。请让管理员改这条价格行。");
        }

        // A zero or negative per-call prompt price is flagged as an invalid setting. A zero
        // per-second generation price, checked next, is only reported as not charging.
        if (promptPrice.IsPerCall && promptPrice.PricePerCallCent <= 0)
        {
            notes.Add("提示词那条分析方式的按次价是 0 —— 这是无效配置（按次为 0 "
                      + "等于不计费），请让管理员补价。");
        }

        if (!generationPrice.IsPerCall && generationPrice.PricePerSecondCent <= 0)
        {
            notes.Add("生成当前的按秒单价是 0（云端登记为暂不计费），所以生成这一块"
                      + "预计不扣费。");
        }

        // A single note covers both prices, so it is added once even when both are fallback
        // prices.
        if (generationPrice.IsFallbackPrice || promptPrice.IsFallbackPrice)
        {
            notes.Add("有单价命中的是兜底价（云端设的通用价，不是单独为这一档配的价）。");
        }

        // Every note passes through SafeText, and any note it empties is dropped. Blank source and
        // call notes become null. Calls per task is raised to at least 1, so PromptLine never
        // shows zero or negative calls.
        return new BatchCostBreakdown(
            itemCount,
            promptCount,
            promptPrice.UnitCent,
            promptTotal,
            totalSeconds,
            generationPrice.UnitCent,
            generationTotal,
            balanceCent,
            notes
                .Select(SafeText)
                .Where(n => n.Length > 0)
                .ToList(),
            generationCount,
            generationPrice.UnitLabel,
            string.IsNullOrWhiteSpace(priceSourceNote) ? null : SafeText(priceSourceNote),
            Math.Max(1, promptCallsPerTask),
            string.IsNullOrWhiteSpace(promptCallNote) ? null : SafeText(promptCallNote));
    }

    /// <summary>
    /// 一条提示词的计费调用次数：单片段档为 4（启用整片演绎时为 5），
    /// 其余情况为 2。
    /// </summary>
    /// <param name="isCompilation">成品编导计划（固定花费）。</param>
    /// <param name="mode">一段视频时的档位。</param>
    /// <param name="hasWholeVideoOption">整片演绎是否启用。</param>
    public static int PromptCallsPerTask(
        bool isCompilation,
        GenerationMode mode,
        bool hasWholeVideoOption)
    {
        // Compilation plans ignore both the mode and the whole-video flag.
        if (isCompilation)
        {
            return 2;
        }

        if (mode == GenerationMode.SingleClip)
        {
            // Single-clip adds 3 calls when whole-video is enabled and 2 otherwise, giving 5 or 4
            // in total.
            return 2 + (hasWholeVideoOption ? 3 : 2);
        }

        return 2;
    }

    /// <summary>
    /// 把一条提示词链路涉及的各档单价合并成一个按次单价：成品编导计划优先取整片档价，
    /// 否则取演绎档价；单片段档再叠加演绎档价和整片档价。
    /// </summary>
    public static UnitPrice CombinePromptPrice(
        bool isCompilation,
        GenerationMode mode,
        UnitPrice optionPrice,
        UnitPrice? wholeVideoPrice)
    {
        ArgumentNullException.ThrowIfNull(optionPrice);

        // A compilation uses the whole-video price when one is given, otherwise the option price;
        // other plans always start from the option price.
        UnitPrice market = isCompilation
            ? (wholeVideoPrice ?? optionPrice)
            : optionPrice;

        // Starts at twice the chosen price's per-call cents. Single-clip adds twice the option
        // price and then the whole-video price once, if present. For example, with option 10 and
        // whole-video 30, single-clip gives 10×2 + 10×2 + 30 = 70, while a compilation gives 30×2
        // = 60.
        int multiplier = market.PricePerCallCent * 2;
        if (!isCompilation && mode == GenerationMode.SingleClip)
        {
            multiplier += optionPrice.PricePerCallCent * 2;
            if (wholeVideoPrice is not null)
            {
                multiplier += wholeVideoPrice.PricePerCallCent;
            }
        }

        // The result is marked "per_call" with the combined cents as its third argument. Provider
        // and model ids come from the chosen price, then the option price, then the literal
        // "prompt".
        return new UnitPrice(
            "per_call",
            0,
            multiplier,
            market.MatchedProviderId ?? optionPrice.MatchedProviderId ?? "prompt",
            market.MatchedModelId ?? optionPrice.MatchedModelId ?? "prompt",
            "",
            "");
    }

    private static string SafeText(string text) =>
        text.Replace("/*", "/任意", StringComparison.Ordinal)
            .Replace("*", string.Empty, StringComparison.Ordinal);

    private static string Yuan(int cent) => BatchCostBreakdown.Yuan(cent);
}
