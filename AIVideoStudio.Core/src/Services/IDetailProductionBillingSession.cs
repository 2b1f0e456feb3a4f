/*
 * Billing session for detail production, covering option and price lookup, charge authorization,
 * finding a job's usage, and settling or voiding that usage by its numeric id.
 */
namespace AIVideoStudio.Core.Services;

public interface IDetailProductionBillingSession
{
    Task<AnalysisOptionSet> GetAnalysisOptionsAsync(CancellationToken token);

    Task<UnitPrice> GetUnitPriceAsync(string providerId, string modelId, CancellationToken token);

    Task<BillingAuthorization> AuthorizeAsync(
        BillingAuthorizeRequest request,
        CancellationToken token);

    Task<CloudUsageByJob> FindUsageByJobAsync(string jobId, CancellationToken token);

    Task<BillingSettlement> SettleAsync(long usageId, int actualSeconds, CancellationToken token);

    Task VoidAsync(long usageId, CancellationToken token);
}
