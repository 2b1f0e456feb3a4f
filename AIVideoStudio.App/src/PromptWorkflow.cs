using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// Writes the prompt of one video job: takes the analysis route the cloud hands this account
/// (the whole-video one for a compilation, else the one the settings choose), reports it, and
/// runs the joint analysis on it, billed through <see cref="Services.Billing"/>.
/// </summary>
internal static class PromptWorkflow
{
    public static async Task<PromptAnalysisOutcome> RunAsync(PromptAnalysisRequest request,
        Action<string> status, Action<string, bool>? analysisModel = null,
        CancellationToken token = default, PromptCostLedger? ledger = null)
    {
        if (!Services.CanUseCloudAnalysis)
            return Failed("分析模型由云端下发 —— 请先登录云端账号。");
        AnalysisOptionSet optionSet;
        try
        {
            optionSet = await Services.AnalysisOptionsAsync(token).ConfigureAwait(true);
        }
        catch (VideoStudioException e)
        {
            return Failed(AnalysisFailureDiagnostics.DescribeMessage(e));
        }
        var option = optionSet.ResolveForUsage(request.IsCompilation, Services.Settings.AnalysisOptionId);
        if (option is null)
            return Failed("云端还没有为这个账号配置分析线路，请联系管理员。");
        analysisModel?.Invoke(string.IsNullOrWhiteSpace(option.Label) ? "（未命名分析方式）" : option.Label,
            option.SupportsWholeVideo);
        return await JointVideoWorkflow.RunAsync(request, option, Services.Billing, status, ledger, token, optionSet)
            .ConfigureAwait(true);
    }

    private static PromptAnalysisOutcome Failed(string message) =>
        new(false, null, message, false, null, null, 0, null, null, null, 0, 0, false, null);
}
