namespace AIVideoStudio.Core.Services;

/// <summary>
/// 云端计费网关：任务先预授权（冻结预估费用），完成后按实际用量结算，失败则作废；
/// 余额不足时云端拒绝授权。<see cref="CloudBillingClient"/> 是唯一的网络实现，
/// 其余实现只包装它。
/// </summary>
public interface IBillingGateway
{
    Task<BillingAuthorization> AuthorizeAsync(BillingAuthorizeRequest request, CancellationToken token);

    /// <summary>
    /// usageId names the authorization being settled by the seconds actually used.
    /// </summary>
    Task<BillingSettlement> SettleAsync(long usageId, int actualSeconds, CancellationToken token);

    /// <summary>
    /// Unlike the other calls, the token here is optional.
    /// </summary>
    Task VoidAsync(long usageId, CancellationToken token = default);

    /// <summary>作废本账号下客户端已放弃的预授权，返回作废的笔数。</summary>
    Task<int> VoidAbandonedAsync(CancellationToken token);

    /// <summary>
    /// tier comes last with an empty default, after the token.
    /// </summary>
    Task<UnitPrice> GetUnitPriceAsync(string providerId, string modelId, CancellationToken token, string tier = "");

    Task<AccountBalance> GetBalanceAsync(CancellationToken token);

    Task<UsageReport> GetUsageAsync(int page, int pageSize, CancellationToken token);

    Task<LedgerReport> GetLedgerAsync(int page, int pageSize, CancellationToken token);

    Task<AssetUploadConfig> GetAssetUploadConfigAsync(CancellationToken token);

    /// <summary>某笔预授权下云端中转记录的上游任务。只有云端网关能查；其余网关返回空表。</summary>
    Task<IReadOnlyList<CloudRelayTask>> ListRelayTasksByUsageAsync(long usageId, CancellationToken token) =>
        Task.FromResult<IReadOnlyList<CloudRelayTask>>(Array.Empty<CloudRelayTask>());

    /// <summary>
    /// 记下一笔预授权属于哪个任务（usageId 为空时取该任务号最近一次预授权）。只记归属，
    /// 不改金额、不授予任何额度；不记录归属的网关什么也不做。
    /// </summary>
    void BindCurrentUsageToJob(long? usageId, string jobId) { }

    /// <summary>同上，但把「查询失败」与「确实没有」分开：Success 为 false 表示没查成。</summary>
    Task<(bool Success, IReadOnlyList<CloudRelayTask> Items)> TryListRelayTasksByUsageAsync(long usageId, CancellationToken token) =>
        Task.FromResult<(bool, IReadOnlyList<CloudRelayTask>)>((false, Array.Empty<CloudRelayTask>()));
}
