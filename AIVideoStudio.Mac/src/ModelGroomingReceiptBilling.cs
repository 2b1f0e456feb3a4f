/*
 * Wraps a cloud billing client so that one preview job records its reservation progress in the job
 * store. Only authorize and void add state writes; every other call passes straight to the wrapped
 * client. A successful authorize moves the job from authorizing to reserved and stores the usage
 * id. An unconfirmed reservation marks it authorization-pending, a thrown error marks it
 * price-release-pending, and a completed void marks it failed with the usage id cleared.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>悬浮预览的预占与本地状态写入同一事务；该实例只服务单个妆发异步任务。</summary>
internal sealed class ModelGroomingReceiptBilling : IBillingGateway
{
    private readonly CloudBillingClient _inner;
    private readonly ModelGroomingPreviewJob _job;
    public ModelGroomingReceiptBilling(CloudBillingClient inner, ModelGroomingPreviewJob job) { _inner = inner; _job = job; }

    public async Task<BillingAuthorization> AuthorizeAsync(BillingAuthorizeRequest request, CancellationToken token)
    {
        // The state is written before the remote call, so a job whose request never returns is
        // left in an unfinished state that the pending lists still show.
        ModelGroomingPreviewJobStore.Update(_job.JobId, x => x.State = "authorizing");
        var original = request.OnReservationUnconfirmed;
        // Using the JobId as the idempotency key gives every authorize for this job the same key.
        // The caller's own callback still runs, after the store is updated.
        request = request with { IdempotencyKey = _job.JobId, OnReservationUnconfirmed = () =>
        {
            ModelGroomingPreviewJobStore.Update(_job.JobId, x => x.State = "authorization-pending");
            original?.Invoke();
        } };
        BillingAuthorization result;
        try { result = await _inner.AuthorizeAsync(request, token).ConfigureAwait(false); }
        catch
        {
            // Any exception, cancellation included, leaves this state and is then rethrown to the
            // caller.
            ModelGroomingPreviewJobStore.Update(_job.JobId, x => x.State = "price-release-pending");
            throw;
        }
        ModelGroomingPreviewJobStore.Update(_job.JobId, x => { x.UsageId = result.UsageId; x.State = "reserved"; });
        return result;
    }
    public async Task VoidAsync(long id, CancellationToken token)
    {
        await _inner.VoidAsync(id, token).ConfigureAwait(false);
        // The store is changed only after the remote void returns. If the void throws, the job
        // keeps its earlier state and UsageId.
        ModelGroomingPreviewJobStore.Update(_job.JobId, x => { x.UsageId = 0; x.State = "failed"; });
    }
    public Task<BillingSettlement> SettleAsync(long id, int count, CancellationToken token) => _inner.SettleAsync(id, count, token);
    public Task<int> VoidAbandonedAsync(CancellationToken token) => _inner.VoidAbandonedAsync(token);
    public Task<IReadOnlyList<CloudRelayTask>> ListRelayTasksByUsageAsync(long id, CancellationToken token) => _inner.ListRelayTasksByUsageAsync(id, token);
    public Task<UnitPrice> GetUnitPriceAsync(string provider, string model, CancellationToken token, string tier = "") => _inner.GetUnitPriceAsync(provider, model, token, tier);
    public Task<AccountBalance> GetBalanceAsync(CancellationToken token) => _inner.GetBalanceAsync(token);
    public Task<UsageReport> GetUsageAsync(int page, int size, CancellationToken token) => _inner.GetUsageAsync(page, size, token);
    public Task<LedgerReport> GetLedgerAsync(int page, int size, CancellationToken token) => _inner.GetLedgerAsync(page, size, token);
    public Task<AssetUploadConfig> GetAssetUploadConfigAsync(CancellationToken token) => _inner.GetAssetUploadConfigAsync(token);
}
