/*
 * Wraps the /entitlements endpoints for a single feature switch: one call reads whether the
 * current token has it, and the others let a main account or an administrator list accounts and
 * turn the switch on or off for an account or subaccount. The base URL and token are fixed when
 * the client is built, and every call sends one request whose reply fields are copied into simple
 * values.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 功能授权（千川素材）：读当前身份是否开通，管理员 / 主账号开关账号与子账号的授权。
/// 开通与否只由云端决定；这里只读写。
/// </summary>
public sealed class CloudEntitlementsClient(HttpClient http, string baseUrl, string token, Action<string>? log = null)
{
    /// <summary>
    /// A new CloudRequest is built on each access, always with the base URL and token given to the
    /// constructor.
    /// </summary>
    private CloudRequest Cloud => new(http, () => (baseUrl, token), log);

    /// <summary>当前令牌是否开通了千川素材。</summary>
    public async Task<bool> QianchuanAsync(CancellationToken ct = default) =>
        CloudRequest.Bool(await Cloud.GetAsync("/entitlements/qianchuan", ct).ConfigureAwait(false), "allowed");

    /// <summary>主账号给自己的子账号开关千川素材。</summary>
    public Task SetSubaccountQianchuanAsync(int subaccountId, bool enabled, CancellationToken ct = default) =>
        Cloud.SendAsync(HttpMethod.Put, $"/entitlements/subaccounts/{subaccountId}/qianchuan", new { enabled }, ct);

    /// <summary>管理员：全部账号及其授权。</summary>
    public async Task<List<CloudAccountAccess>> ListAccountsAsync(CancellationToken ct = default)
    {
        // The enabled flag defaults to true when an item omits it; the feature flag defaults to
        // false.
        var items = await Cloud.ListAsync("/entitlements/accounts", ct).ConfigureAwait(false);
        return items.Select(item => new CloudAccountAccess(
            CloudRequest.Int(item, "id"),
            CloudRequest.Text(item, "email"),
            CloudRequest.Text(item, "displayName"),
            CloudRequest.Text(item, "role"),
            CloudRequest.Bool(item, "enabled", true),
            CloudRequest.Bool(item, "qianchuan"))).ToList();
    }

    /// <summary>管理员：给一个账号开关千川素材。</summary>
    public Task SetAccountQianchuanAsync(int accountId, bool enabled, CancellationToken ct = default) =>
        Cloud.SendAsync(HttpMethod.Put, $"/entitlements/accounts/{accountId}/qianchuan", new { enabled }, ct);
}
