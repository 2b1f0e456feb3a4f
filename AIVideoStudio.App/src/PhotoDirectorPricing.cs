/*
 * Quotes director-mode photo tasks by resolving the image analysis option, fetching its unit price
 * under the DIRECTOR tag, and multiplying the per-task cost by the task count.
 */
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>导演模式注入模块报价。全部注入输入之后，最终整图仍只有一次分析。</summary>
public static class PhotoDirectorPricing
{
    /// <summary>
    /// The parameters are ignored, so the result is always 1.
    /// </summary>
    public static int AnalysisCallsPerTask(ModelPhotoIdentitySource identity, int shots, int references)
        => 1;

    public static async Task<int> QuoteAsync(int tasks, int shots, int references,
        ModelPhotoIdentitySource identity, CancellationToken ct)
    {
        // If no image analysis option resolves, quoting fails with an exception instead of
        // returning a price.
        var analysis = (await Services.AnalysisOptionsAsync(ct).ConfigureAwait(false))
            .ResolveForImage(true, Services.Settings.AnalysisOptionId)
            ?? throw new System.InvalidOperationException("导演模式的分析报价暂不可用，请稍后重试。");
        var unit = await Services.Billing.GetUnitPriceAsync(analysis.ProviderId, analysis.ModelId, ct, "DIRECTOR").ConfigureAwait(false);
        // For example, 5 tasks at a per-task cost of 20 give 100; checked arithmetic throws
        // OverflowException instead of wrapping.
        return checked(unit.CostFor(AnalysisCallsPerTask(identity, shots, references)) * tasks);
    }
}
