/*
 * Builds the cloud pricing picture for one studio task, which feeds the banner and the dry run.
 * FetchAsync first rejects a self-directed compilation and requires a billing service. It then
 * either returns fake prices read from environment variables or does the real work. The real path
 * resolves an analysis option and looks up unit prices for that option, for the whole-video option
 * and for the generation model. It then reads the balance and builds the prompt price, call count
 * and explanatory notes. Any failed lookup throws rather than yielding a zero estimate, and every
 * await shares the caller's token.
 */
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// Everything the banner + dry-run flow needs about cloud pricing for one studio task.
/// </summary>
internal sealed record JobPricing(
    UnitPrice PromptPrice,
    UnitPrice GenerationPrice,
    int? BalanceCent,
    string SourceNote,
    List<string> Notes,
    string PromptOptionLabel,
    int PromptCallsPerTask = 1,
    string? PromptCallNote = null);

/// <summary>
/// Fetches <see cref="JobPricing"/> for one studio task.
///
/// <para>This file only does the host-side orchestration that needs
/// <c>Services.Billing</c>, the analysis options and the settings.</para>
/// </summary>
internal static class PricingWorkflow
{
    /// <summary>Cloud pricing should not hang the task form indefinitely on a bad network.</summary>
    public static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// One complete fetch. <paramref name="token"/> carries the caller's cancellation
    /// and timeout; throwing (timeout, network, missing price) leaves the caller in
    /// "fetch failed" — it never substitutes a zero estimate.
    /// </summary>
    public static async Task<JobPricing> FetchAsync(
        bool isCompilation, GenerationMode mode, CancellationToken token,
        bool selfDirected = false, VideoPresentationMode? presentation = null,
        string? videoModelId = null)
    {
        if (selfDirected && isCompilation)
            throw new VideoStudioException("单套自导视频不能用于多款合集。", "InvalidSelfDirectedMode");
        var billing = Services.Billing ?? throw new VideoStudioException(
            "未启用云端计费，无法估算费用。", "CloudBillingDisabled");
        var notes = new List<string>();

        // The fake path runs only after the billing check above, so it still needs cloud billing
        // to be configured.
        if (TryReadFakePricing(out var fake))
        {
            // Self-directed and edit-existing tasks count one prompt call. Other modes take their
            // count from BatchCostEstimator.
            var fakeCalls = selfDirected || mode == GenerationMode.EditExisting ? 1 : BatchCostEstimator.PromptCallsPerTask(
                isCompilation, mode, !isCompilation && mode == GenerationMode.EditExisting);
            Services.Logger.Write(
                $"费用预估：使用诊断用假单价（按次 {fake!.PromptPrice.UnitCent} 分 × {fakeCalls} 次、" +
                $"按秒 {fake.GenerationPrice.UnitCent} 分、余额 " +
                $"{(fake.BalanceCent is int fakeBalance ? $"{fakeBalance} 分" : "未知")}）—— 未访问云端。");
            notes.Add("（诊断模式：单价与余额都是本地假值，未访问云端。）");
            // The per-call fake price is scaled to a per-task figure. For example, 5 cents with 3
            // calls gives 15 cents per task.
            var fakePromptPrice = new UnitPrice("per_call", 0, fake.PromptPrice.UnitCent * fakeCalls,
                fake.PromptPrice.MatchedProviderId, fake.PromptPrice.MatchedModelId, "", "");
            return fake with
            {
                Notes = notes,
                PromptPrice = fakePromptPrice,
                PromptCallsPerTask = fakeCalls,
                PromptCallNote = $"诊断用假价 × {fakeCalls} 次",
            };
        }

        var optionSet = await Services.AnalysisOptionsAsync(token);
        // Joint analysis is used only when the task is not self-directed, JointVideoAnalysis
        // applies, and the whole-video option exists with an API key. Otherwise the option comes
        // from the saved setting.
        var joint = !selfDirected && JointVideoAnalysis.Applies(isCompilation, mode, presentation)
            && optionSet.ResolveWholeVideo() is { HasApiKey: true };
        var option = joint
            ? optionSet.ResolveWholeVideo()
            : optionSet.ResolveForUsage(isCompilation, Services.Settings.AnalysisOptionId);
        if (option is null)
        {
            throw new VideoStudioException(
                isCompilation ? "云端没有配置任何「支持整段视频」的分析方式，无法预估提示词费用。"
                              : "云端没有可用的分析方式，无法预估提示词费用。",
                "NoAnalysisOption");
        }
        // A missing API key does not stop the estimate; it only adds a warning note.
        if (!option.HasApiKey)
            notes.Add($"云端还没为「{option.Label}」这条分析方式配好，写提示词那一步会失败 —— 请让管理员处理。");

        var providerId = Services.Settings.ActiveProviderId;
        // An explicit video model overrides the one resolved from the active provider.
        var modelId = string.IsNullOrWhiteSpace(videoModelId) ? Services.ResolveModelId(providerId) : videoModelId;
        var videoTier = QualityTiers.NormalizeVideo(Services.Settings.DefaultVideoResolution);
        // The option price is always fetched. The whole-video price is fetched only when a
        // whole-video option resolves and the task is not self-directed.
        var optionPrice = await billing.GetUnitPriceAsync(option.ProviderId, option.ModelId, token);
        var wholeVideo = selfDirected ? null : optionSet.ResolveWholeVideo();
        UnitPrice? wholeVideoPrice = null;
        if (wholeVideo is not null)
            wholeVideoPrice = await billing.GetUnitPriceAsync(wholeVideo.ProviderId, wholeVideo.ModelId, token);
        var editExisting = !selfDirected && mode == GenerationMode.EditExisting;
        // Edit-existing gives 1 call, joint analysis gives 3, self-directed gives 1, and anything
        // else defers to the estimator, which is told whether a whole-video option exists.
        var callsPerTask = editExisting
            ? 1
            : joint
            ? 3
            : selfDirected ? 1
            : BatchCostEstimator.PromptCallsPerTask(
                isCompilation, mode, wholeVideo is not null);
        // For joint analysis the per-call price is multiplied by the 3 calls, so 10 cents per call
        // becomes 30 cents per task. Self-directed uses the option price as is, and other modes
        // combine it with the whole-video price.
        var promptPrice = joint
            ? new UnitPrice("per_call", 0, optionPrice.PricePerCallCent * callsPerTask,
                optionPrice.MatchedProviderId, optionPrice.MatchedModelId, "", "")
            : selfDirected
            ? optionPrice
            : BatchCostEstimator.CombinePromptPrice(isCompilation, mode, optionPrice, wholeVideoPrice);
        var callNote = editExisting
            ? "一次商品分析与提示词生成，直接提交视频模型"
            : joint
            ? "一次联合分析，最多两次补全；按成功分析实际结算"
            : selfDirected ? "每条 1 次（图片分析）"
            : isCompilation ? $"每条 {callsPerTask} 次（图一趟 + 整段视频一趟）"
            : mode == GenerationMode.EditExisting
                ? $"每条 {callsPerTask} 次（图一趟 + 视频一趟{(wholeVideo is not null ? " + 编辑模式三趟小分析" : " + 编辑模式两趟小分析")}）"
                : $"每条 {callsPerTask} 次（图一趟 + 视频一趟）";
        // The generation price is looked up for the normalized default video resolution tier, so
        // each resolution can hit its own price row.
        var generationPrice = await billing.GetUnitPriceAsync(providerId, modelId, token, videoTier);
        var balance = await billing.GetBalanceAsync(token);
        // The remaining-quota note is added only when the cloud reports a quota. The balance
        // itself is passed on even when it is null.
        if (balance.RemainingQuotaCent is int remaining)
        {
            notes.Add(
                $"本子账号剩余额度：{BatchCostBreakdown.Yuan(remaining)} 元" +
                "（额度上限也要够 —— 云端按「已用 + 冻结 + 本次冻结」卡额度）。");
        }

        // Names the price row each lookup matched, and mentions the whole-video row only when that
        // price was fetched.
        var sourceNote =
            $"价格依据：提示词命中 {DescribePriceRow(optionPrice, option.ProviderId, option.ModelId)}" +
            $"{(wholeVideoPrice is not null && wholeVideo is not null ? $"（另一条整段视频解析命中 {DescribePriceRow(wholeVideoPrice, wholeVideo.ProviderId, wholeVideo.ModelId)}）" : string.Empty)}，" +
            $"生成命中 {DescribePriceRow(generationPrice, providerId, modelId)}（均为云端当前生效价）。";

        return new JobPricing(
            promptPrice, generationPrice, balance.BalanceCent, sourceNote, notes, option.Label,
            callsPerTask, callNote);
    }

    private static string DescribePriceRow(UnitPrice price, string providerId, string modelId)
    {
        // When the row reports no matched id, the requested provider or model id is shown instead.
        var matchedProvider = price.MatchedProviderId ?? providerId;
        var matchedModel = price.MatchedModelId ?? modelId;
        // A "*" in either the provider or the model position marks a fallback row. For example,
        // provider "p" with model "*" is described as p's fallback price.
        return string.Equals(matchedModel, "*", StringComparison.Ordinal)
            || string.Equals(matchedProvider, "*", StringComparison.Ordinal)
            ? $"{matchedProvider} 的兜底价（该接入下没单独配价的模型都走它）"
            : $"{matchedProvider}/{matchedModel}";
    }

    /// <summary>
    /// Dev/test-only pricing fixture via env vars.
    /// Both per-call and per-second prices must be set; balance is optional (unset ⇒ "unknown").
    /// It makes no cloud call.
    /// </summary>
    public static bool TryReadFakePricing(out JobPricing? pricing)
    {
        pricing = null;
        var callRaw = Environment.GetEnvironmentVariable("AIVIDEO_FAKE_PRICE_PER_CALL_CENT");
        var secondRaw = Environment.GetEnvironmentVariable("AIVIDEO_FAKE_PRICE_PER_SECOND_CENT");
        // Both prices must parse as integers. If either is missing or invalid, the method returns
        // false and pricing stays null.
        if (!int.TryParse(callRaw, out var perCall) || !int.TryParse(secondRaw, out var perSecond))
            return false;
        // The balance is optional; an unset or unparsable value becomes null.
        var balance = int.TryParse(
            Environment.GetEnvironmentVariable("AIVIDEO_FAKE_BALANCE_CENT"), out var fake)
            ? (int?)fake : null;
        // Builds a per-call row with the call price and a per-second row with the second price.
        // The source note is empty, the notes list is empty, and the call count keeps its default
        // of 1.
        pricing = new JobPricing(
            new UnitPrice("per_call", 0, perCall, "诊断", "假价", "", ""),
            new UnitPrice("per_second", perSecond, 0, "诊断", "假价", "", ""),
            balance, string.Empty, [], "诊断");
        return true;
    }
}
