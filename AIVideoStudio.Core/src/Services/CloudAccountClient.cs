/*
 * HTTP client for the cloud account endpoints. Login, registration and free trial have no token
 * yet, so they post JSON through Anonymous and turn the reply into a CloudLoginResult with
 * ReadLogin. Every other call builds a fresh CloudRequest from the base URL and token passed in,
 * so the instance keeps no session of its own, only the HttpClient and log. Each sub-account
 * setter sends a PATCH holding a single field, so one call changes one property.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 云端账号：登录、注册（邀请码）、当前身份、改密码，以及主账号对子账号的写操作。
/// 每次调用带上云端地址（与令牌）；注册不送余额、试用或角色——那些只由云端决定。
/// </summary>
public sealed class CloudAccountClient
{
    /// <summary>
    /// Shared by every instance built without its own HttpClient, and created by
    /// HttpConnectionFactory with a two-minute span.
    /// </summary>
    private static readonly HttpClient SharedHttp = HttpConnectionFactory.CreateClient(TimeSpan.FromMinutes(2));
    private readonly HttpClient _http;
    private readonly Action<string>? _log;

    /// <summary>
    /// A null http falls back to SharedHttp; a null log turns off all messages.
    /// </summary>
    public CloudAccountClient(HttpClient? http = null, Action<string>? log = null)
    {
        _http = http ?? SharedHttp;
        _log = log;
    }

    public async Task<CloudLoginResult> LoginAsync(string baseUrl, string email, string password, CancellationToken ct = default)
    {
        var json = await Anonymous(baseUrl, "/auth/login", new { email, password }, ct).ConfigureAwait(false);
        var result = ReadLogin(json);
        // The label says sub-account only when Kind is Subaccount; any other kind is logged as the
        // main account.
        _log?.Invoke($"已登录：{email}（{(result.Kind == CloudPrincipalKind.Subaccount ? "子账号" : "主账号")}）");
        return result;
    }

    public async Task<CloudLoginResult> RegisterAsync(string baseUrl, string email, string password, string inviteCode, string displayName,
        CancellationToken ct = default)
    {
        var json = await Anonymous(baseUrl, "/auth/register", new { email, password, inviteCode, displayName }, ct).ConfigureAwait(false);
        var result = ReadLogin(json);
        _log?.Invoke($"已注册：{email}");
        return result;
    }

    /// <summary>开通试用账号并登录。试用给什么（余额、期限）只由云端决定。</summary>
    public async Task<CloudLoginResult> ProvisionFreeTrialAsync(string baseUrl, CancellationToken ct = default)
    {
        var json = await Anonymous(baseUrl, "/auth/free-trial", new { }, ct).ConfigureAwait(false);
        var result = ReadLogin(json);
        _log?.Invoke($"已开通试用账号：{result.Account?.Email}");
        return result;
    }

    /// <summary>令牌对应的主账号，以及（子账号登录时）子账号。</summary>
    public async Task<(CloudAccountInfo Account, CloudSubaccountInfo? Subaccount)> MeAsync(string baseUrl, string token, CancellationToken ct = default)
    {
        var json = await Cloud(baseUrl, token).GetAsync("/auth/me", ct).ConfigureAwait(false);
        // The sub-account slot is null unless the reply's "subaccount" is a JSON object, so a
        // missing or null field marks a main-account token.
        var sub = CloudRequest.Child(json, "subaccount");
        return (ReadAccount(CloudRequest.Child(json, "account")),
            sub.ValueKind == JsonValueKind.Object ? CloudManagementClient.ReadSubaccount(sub) : null);
    }

    /// <summary>核对当前令牌：返回当前身份（子账号形式）、登录邮箱与可用余额（分）。</summary>
    public async Task<(CloudSubaccountInfo Subaccount, string Email, int BalanceCent)> VerifySubaccountAsync(string baseUrl, string token,
        CancellationToken ct = default)
    {
        // Unlike MeAsync, this reads "subaccount" unconditionally and always returns a sub-account
        // form of the identity.
        var json = await Cloud(baseUrl, token).GetAsync("/auth/verify", ct).ConfigureAwait(false);
        return (CloudManagementClient.ReadSubaccount(CloudRequest.Child(json, "subaccount")),
            CloudRequest.Text(json, "email"),
            CloudRequest.Int(json, "balanceCent"));
    }

    public Task ChangeMyPasswordAsync(string baseUrl, string token, string oldPassword, string newPassword, CancellationToken ct = default) =>
        Cloud(baseUrl, token).PostAsync("/auth/password", new { oldPassword, newPassword }, ct);

    // ---- sub-accounts (main account only; the cloud refuses anyone else) ----
    public async Task<(CloudSubaccountInfo Subaccount, string Email)> CreateSubaccountAsync(string baseUrl, string token, string name, int quotaCent,
        CancellationToken ct = default, string email = "", string password = "")
    {
        // Email and password default to empty strings and are still sent; the returned email is
        // the one the cloud recorded, not the argument.
        var json = await Cloud(baseUrl, token).PostAsync("/subaccounts", new { name, quotaCent, email, password }, ct).ConfigureAwait(false);
        var created = CloudManagementClient.ReadSubaccount(CloudRequest.Child(json, "subaccount"));
        return (created, created.Email);
    }

    public Task RenameSubaccountAsync(string baseUrl, string token, int id, string name, CancellationToken ct = default) =>
        Cloud(baseUrl, token).SendAsync(HttpMethod.Patch, $"/subaccounts/{id}", new { name }, ct);

    /// <summary>改登录邮箱；password 为 null 时不改密码。</summary>
    public Task SetSubaccountCredentialsAsync(string baseUrl, string token, int id, string email, string? password, CancellationToken ct = default) =>
        Cloud(baseUrl, token).PostAsync($"/subaccounts/{id}/credentials", new { email, password }, ct);

    /// <summary>额度（分）；0 表示不限。</summary>
    public Task SetSubaccountQuotaAsync(string baseUrl, string token, int id, int quotaCent, CancellationToken ct = default) =>
        Cloud(baseUrl, token).SendAsync(HttpMethod.Patch, $"/subaccounts/{id}", new { quotaCent }, ct);

    public Task SetSubaccountGarmentPermissionAsync(string baseUrl, string token, int id, bool garmentManageAll, CancellationToken ct = default) =>
        Cloud(baseUrl, token).SendAsync(HttpMethod.Patch, $"/subaccounts/{id}", new { garmentManageAll }, ct);

    public Task SetSubaccountEnabledAsync(string baseUrl, string token, int id, bool enabled, CancellationToken ct = default) =>
        Cloud(baseUrl, token).SendAsync(HttpMethod.Patch, $"/subaccounts/{id}", new { enabled }, ct);

    /// <summary>
    /// DELETE carries no body; RestoreSubaccountAsync is the matching way back.
    /// </summary>
    public Task DeleteSubaccountAsync(string baseUrl, string token, int id, CancellationToken ct = default) =>
        Cloud(baseUrl, token).SendAsync(HttpMethod.Delete, $"/subaccounts/{id}", null, ct);

    public Task RestoreSubaccountAsync(string baseUrl, string token, int id, CancellationToken ct = default) =>
        Cloud(baseUrl, token).PostAsync($"/subaccounts/{id}/restore", new { }, ct);

    /// <summary>
    /// The lambda always yields the same base URL and token, and ConnectRetryCount is 0, so a
    /// failed connection is reported at once instead of retried.
    /// </summary>
    private CloudRequest Cloud(string baseUrl, string? token) => new(_http, () => (baseUrl, token), _log) { ConnectRetryCount = 0 };

    /// <summary>登录 / 注册还没有令牌：直接发请求，错误同样读 {"detail"}。</summary>
    private async Task<JsonElement> Anonymous(string baseUrl, string path, object payload, CancellationToken ct)
    {
        // A null base URL becomes empty, and trailing slashes are trimmed so root plus a path
        // starting with "/" never doubles the slash.
        var root = (baseUrl ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(root))
            throw new VideoStudioException("客户端配置不完整（正常安装不会出现）。请重新安装客户端，或联系管理员。", "CloudNotConfigured");
        HttpResponseMessage response;
        try
        {
            // Serializing with the payload's runtime type writes the anonymous object's
            // properties, using the same JSON options as CloudRequest.
            response = await _http.PostAsync(root + path,
                new StringContent(JsonSerializer.Serialize(payload, payload.GetType(), CloudRequest.JsonOptions), System.Text.Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is wrapped; cancellation and timeout exceptions leave this
            // method unchanged.
            throw new VideoStudioException($"连不上云端：{ex.Message}。请检查网络后重试。", "CloudUnreachable", ex);
        }
        using (response)
        {
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The cloud's detail text is preferred; without one the message falls back to the
            // numeric status, e.g. "云端返回 HTTP 401".
            if (!response.IsSuccessStatusCode)
                throw new VideoStudioException(CloudRequest.ReadDetail(content) ?? $"云端返回 HTTP {(int)response.StatusCode}", "CloudRejected");
            // An empty body parses as {}, and Clone keeps the root usable after the document is
            // disposed here.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
            return document.RootElement.Clone();
        }
    }

    private static CloudLoginResult ReadLogin(JsonElement json)
    {
        // A missing or blank token fails the whole login with CloudBadResponse, even when the rest
        // of the reply is present.
        var token = CloudRequest.Text(json, "token");
        if (string.IsNullOrWhiteSpace(token))
            throw new VideoStudioException("云端没有返回登录令牌，请联系管理员。", "CloudBadResponse");
        var sub = CloudRequest.Child(json, "subaccount");
        // Only the exact kind "subaccount" selects Subaccount; anything else, including a missing
        // field, is treated as a main account.
        return new CloudLoginResult(
            token,
            CloudRequest.Text(json, "kind") == "subaccount" ? CloudPrincipalKind.Subaccount : CloudPrincipalKind.Account,
            ReadAccount(CloudRequest.Child(json, "account")),
            sub.ValueKind == JsonValueKind.Object ? CloudManagementClient.ReadSubaccount(sub) : null);
    }

    /// <summary>
    /// Absent fields fall back to whatever CloudRequest.Text and Int return for them, so a partial
    /// account object still maps.
    /// </summary>
    private static CloudAccountInfo ReadAccount(JsonElement json) => new(
        CloudRequest.Int(json, "id"),
        CloudRequest.Text(json, "email"),
        CloudRequest.Text(json, "displayName"),
        CloudRequest.Text(json, "role"),
        CloudRequest.Int(json, "balanceCent"));
}
