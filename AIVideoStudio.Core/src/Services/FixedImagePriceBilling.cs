/*
 * Wraps a billing gateway so that background image authorizations are accepted only as single
 * per-call charges at one expected price. A mismatching authorization is voided and an exception
 * is thrown before any image is generated. The exception type tells callers whether that void was
 * confirmed. Every other member forwards unchanged to the inner gateway.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// Thrown only after the mismatched authorization was voided successfully.
/// </summary>
public sealed class ImagePriceRejectedException : InvalidOperationException
{
    public ImagePriceRejectedException(string message) : base(message) { }
}

public sealed class FixedImagePriceBilling(IBillingGateway inner, int expectedCent) : IBillingGateway
{
    public async Task<BillingAuthorization> AuthorizeAsync(BillingAuthorizeRequest request, CancellationToken token)
    {
        // Anything other than a per-call request for exactly one unit is refused before the inner
        // gateway is contacted.
        if (request.Mode != BillingMode.PerCall || request.EstimatedSeconds != 1)
            throw new InvalidOperationException("背景抽取必须逐张按次计费。");
        var authorization = await inner.AuthorizeAsync(request, token).ConfigureAwait(false);
        // With expectedCent 20, an authorization pricing 20 per call, estimating 20 and
        // authorizing 0 to 20 passes; authorizing 25 fails.
        if (authorization.Mode == BillingMode.PerCall && authorization.PricePerCallCent == expectedCent
            && authorization.EstimatedCent == expectedCent && authorization.AuthorizedCent >= 0
            && authorization.AuthorizedCent <= expectedCent) return authorization;
        // CancellationToken.None lets the release go through even if the caller has cancelled. A
        // failed void throws a plain InvalidOperationException, so callers know the hold may still
        // stand.
        try { await inner.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { throw new InvalidOperationException("背景报价已变化，原授权释放尚未确认；没有提交图片生成。" + ex.Message, ex); }
        throw new ImagePriceRejectedException("背景报价已变化，已释放原授权；请刷新后重新确认费用，没有提交图片生成。");
    }
    /// <summary>
    /// Settlement and the remaining operations add no price check.
    /// </summary>
    public Task<BillingSettlement> SettleAsync(long id, int count, CancellationToken token) => inner.SettleAsync(id, count, token);
    public Task VoidAsync(long id, CancellationToken token) => inner.VoidAsync(id, token);
    public Task<int> VoidAbandonedAsync(CancellationToken token) => inner.VoidAbandonedAsync(token);
    public Task<IReadOnlyList<CloudRelayTask>> ListRelayTasksByUsageAsync(long id, CancellationToken token)
        => inner.ListRelayTasksByUsageAsync(id, token);
    public Task<UnitPrice> GetUnitPriceAsync(string provider, string model, CancellationToken token, string tier = "")
        => inner.GetUnitPriceAsync(provider, model, token, tier);
    public Task<AccountBalance> GetBalanceAsync(CancellationToken token) => inner.GetBalanceAsync(token);
    public Task<UsageReport> GetUsageAsync(int page, int size, CancellationToken token) => inner.GetUsageAsync(page, size, token);
    public Task<LedgerReport> GetLedgerAsync(int page, int size, CancellationToken token) => inner.GetLedgerAsync(page, size, token);
    public Task<AssetUploadConfig> GetAssetUploadConfigAsync(CancellationToken token) => inner.GetAssetUploadConfigAsync(token);
}
