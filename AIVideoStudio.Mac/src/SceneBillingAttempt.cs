/*
 * Wraps a cloud billing client so that a scene analysis cannot be authorized again while an
 * earlier charge is unresolved. AuthorizeAsync raises the Pending flag before calling the cloud. A
 * successful SettleAsync or VoidAsync lowers it. The pricing, balance, usage, ledger and
 * upload-config calls pass straight through and never touch the flag.
 */
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// 授权结果未知时保持待核对状态；结算或撤回之前不允许再次分析。
/// </summary>
internal sealed class SceneBillingAttempt : IBillingGateway
{
    private CloudBillingClient cloud;
    public SceneBillingAttempt(CloudBillingClient gateway) { cloud = gateway; }

    /// <summary>
    /// True from the start of AuthorizeAsync until a settle or void call returns without throwing.
    /// </summary>
    internal bool Pending { get; private set; }

    public async Task<BillingAuthorization> AuthorizeAsync(
        BillingAuthorizeRequest request,
        CancellationToken ct)
    {
        if (Pending)
            throw new InvalidOperationException("上次场景分析费用待核对，暂不能再次分析。");
        // Set before the remote call, so a second caller is refused even while the first
        // authorization is still in flight.
        Pending = true;
        // Pending is cleared only for a VideoStudioException with a code other than
        // CloudAuthorizationUnknown. Success leaves it set, and so does any other exception type,
        // including cancellation.
        try { return await cloud.AuthorizeAsync(request, ct).ConfigureAwait(false); }
        catch (AIVideoStudio.Core.Models.VideoStudioException ex)
            when (ex.ErrorCode != "CloudAuthorizationUnknown")
        { Pending = false; throw; }
    }

    public async Task<BillingSettlement> SettleAsync(
        long id,
        int seconds,
        CancellationToken ct)
    {
        var settlement = await cloud.SettleAsync(id, seconds, ct).ConfigureAwait(false);
        // Cleared only after the cloud call returns, so a failed settle keeps the analysis
        // blocked.
        Pending = false;
        return settlement;
    }

    public async Task VoidAsync(long id, CancellationToken ct)
    {
        await cloud.VoidAsync(id, ct).ConfigureAwait(false);
        // As with settlement, a throwing void leaves Pending set.
        Pending = false;
    }

    public Task<UnitPrice> GetUnitPriceAsync(
        string provider,
        string model,
        CancellationToken ct,
        string tier = "")
    {
        return cloud.GetUnitPriceAsync(provider, model, ct, tier);
    }

    public Task<AccountBalance> GetBalanceAsync(CancellationToken ct)
    {
        return cloud.GetBalanceAsync(ct);
    }

    public Task<int> VoidAbandonedAsync(CancellationToken ct)
    {
        return cloud.VoidAbandonedAsync(ct);
    }

    public Task<UsageReport> GetUsageAsync(int page, int size, CancellationToken ct)
    {
        return cloud.GetUsageAsync(page, size, ct);
    }

    public Task<LedgerReport> GetLedgerAsync(int page, int size, CancellationToken ct)
    {
        return cloud.GetLedgerAsync(page, size, ct);
    }

    public Task<AssetUploadConfig> GetAssetUploadConfigAsync(CancellationToken ct)
    {
        return cloud.GetAssetUploadConfigAsync(ct);
    }
}
