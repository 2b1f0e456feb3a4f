using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>One page of a cloud list; Page starts at 1.</summary>
public sealed record CloudPage<T>(IReadOnlyList<T> Items, int Total, int Page);

/// <summary>One line of a sub-account's audit trail.</summary>
public sealed record CloudAuditEntry(long CreatedAt, string Action);

/// <summary>
/// 管理页的只读查询：子账号、任务记录与审计（主账号）；全站账号与任务（owner）。
/// 每次调用带上当时的云端地址与令牌；权限由云端按令牌判断。
/// </summary>
public sealed class CloudManagementClient
{
    public const int PageSize = 20;
    /// <summary>
    /// One static client with a five-minute timeout is shared by every instance built without an
    /// HttpClient.
    /// </summary>
    private static readonly HttpClient SharedHttp = HttpConnectionFactory.CreateClient(TimeSpan.FromMinutes(5));
    private readonly HttpClient _http;

    public CloudManagementClient(HttpClient? http = null) => _http = http ?? SharedHttp;

    public async Task<CloudPage<CloudSubaccountInfo>> GetSubaccountsAsync(string root, string token, string? search, string? state,
        int page, bool deleted, CancellationToken ct = default)
    {
        // search and state are escaped. deleted is always sent, as a lower-case literal.
        var json = await Cloud(root, token).GetAsync(
            $"/management/subaccounts?{Paging(page)}&search={CloudRequest.Escape(search ?? "")}&state={CloudRequest.Escape(state ?? "")}&deleted={(deleted ? "true" : "false")}",
            ct).ConfigureAwait(false);
        return Page(json, page, ReadSubaccount);
    }

    public async Task<CloudPage<CloudSubaccountInfo>> GetOwnerAccountsAsync(string root, string token, string? search, int page, CancellationToken ct = default)
    {
        var json = await Cloud(root, token).GetAsync($"/management/owner/accounts?{Paging(page)}&search={CloudRequest.Escape(search ?? "")}", ct)
            .ConfigureAwait(false);
        return Page(json, page, ReadSubaccount);
    }

    public async Task<IReadOnlyList<CloudAuditEntry>> GetAuditAsync(string root, string token, int subaccountId, CancellationToken ct = default)
    {
        var items = await Cloud(root, token).ListAsync($"/management/subaccounts/{subaccountId}/audit", ct).ConfigureAwait(false);
        return items.Select(item => new CloudAuditEntry(CloudRequest.Long(item, "createdAt"), CloudRequest.Text(item, "action"))).ToArray();
    }

    public async Task<CloudPage<CloudManagedJob>> GetJobsAsync(string root, string token, int subaccountId, string? search, int page,
        CancellationToken ct = default, string? kind = null, string? status = null, long? since = null)
    {
        var json = await Cloud(root, token).GetAsync($"/management/subaccounts/{subaccountId}/jobs?{JobQuery(search, page, kind, status, since)}", ct)
            .ConfigureAwait(false);
        return Page(json, page, ReadJob);
    }

    public async Task<CloudPage<CloudManagedJob>> GetOwnerJobsAsync(string root, string token, int accountId, string? search, int page,
        CancellationToken ct = default, string? kind = null, string? status = null, long? since = null)
    {
        var json = await Cloud(root, token).GetAsync($"/management/owner/jobs?accountId={accountId}&{JobQuery(search, page, kind, status, since)}", ct)
            .ConfigureAwait(false);
        return Page(json, page, ReadJob);
    }

    public async Task<CloudManagedJob> GetJobDetailAsync(string root, string token, int subaccountId, string jobId, CancellationToken ct = default) =>
        ReadJob(await Cloud(root, token).GetAsync($"/management/subaccounts/{subaccountId}/jobs/{CloudRequest.Escape(jobId)}", ct).ConfigureAwait(false));

    /// <summary>
    /// The path takes the account and job ids from the job itself, so pass a job read from an owner
    /// listing.
    /// </summary>
    public async Task<CloudManagedJob> GetOwnerJobDetailAsync(string root, string token, CloudManagedJob job, CancellationToken ct = default) =>
        ReadJob(await Cloud(root, token).GetAsync($"/management/owner/accounts/{job.AccountId}/jobs/{CloudRequest.Escape(job.JobId)}", ct).ConfigureAwait(false));

    /// <summary>请云端把任务的输入素材归档（异步完成）。</summary>
    public Task RequestArchiveAsync(string root, string token, int subaccountId, string jobId, CancellationToken ct = default) =>
        Cloud(root, token).PostAsync($"/management/subaccounts/{subaccountId}/jobs/{CloudRequest.Escape(jobId)}/archive", new { }, ct);

    public Task RequestOwnerArchiveAsync(string root, string token, CloudManagedJob job, CancellationToken ct = default) =>
        Cloud(root, token).PostAsync($"/management/owner/accounts/{job.AccountId}/jobs/{CloudRequest.Escape(job.JobId)}/archive", new { }, ct);

    /// <summary>把一个任务文件下载到 directory，返回本地路径（文件名取云端给的名字）。</summary>
    public async Task<string> DownloadAssetAsync(string root, string token, CloudJobAsset asset, string directory, CancellationToken ct = default)
    {
        // An absolute http or https url is fetched as is. Anything else is made root-relative,
        // with any leading slashes collapsed into one.
        var path = Uri.TryCreate(asset.Url, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https"
            ? asset.Url
            : "/" + asset.Url.TrimStart('/');
        byte[] bytes;
        if (path.StartsWith('/'))
        {
            bytes = await Cloud(root, token).GetBytesAsync(path, ct).ConfigureAwait(false);
        }
        else
        {
            // Absolute urls bypass CloudRequest, so the bearer header and the status check are
            // done here. Any non-success status maps to CloudRejected.
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new VideoStudioException($"下载失败：HTTP {(int)response.StatusCode}", "CloudRejected");
            bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        Directory.CreateDirectory(directory);
        // GetFileName drops any directory part of the cloud-supplied name. Without a name the
        // asset id is used, then a random GUID. An existing file of that name is overwritten.
        var name = Path.GetFileName(string.IsNullOrWhiteSpace(asset.FileName) ? asset.Id : asset.FileName);
        var target = Path.Combine(directory, string.IsNullOrWhiteSpace(name) ? Guid.NewGuid().ToString("N") : name);
        await File.WriteAllBytesAsync(target, bytes, ct).ConfigureAwait(false);
        return target;
    }

    /// <summary>
    /// The root and token are captured per call, so one instance can serve different addresses and
    /// tokens.
    /// </summary>
    private CloudRequest Cloud(string root, string token) => new(_http, () => (root, token));

    /// <summary>
    /// A page below 1 is treated as 1. For example, page 3 gives limit=20&amp;offset=40, and page 0
    /// gives offset=0.
    /// </summary>
    private static string Paging(int page) => $"limit={PageSize}&offset={(Math.Max(1, page) - 1) * PageSize}";

    /// <summary>
    /// Null filters are sent as empty strings. since is only appended when it has a value.
    /// </summary>
    private static string JobQuery(string? search, int page, string? kind, string? status, long? since) =>
        $"{Paging(page)}&search={CloudRequest.Escape(search ?? "")}&kind={CloudRequest.Escape(kind ?? "")}&status={CloudRequest.Escape(status ?? "")}"
        + (since is { } value ? $"&since={value}" : "");

    private static CloudPage<T> Page<T>(JsonElement json, int page, Func<JsonElement, T> read)
    {
        var items = CloudRequest.Items(json).Select(read).ToArray();
        // When the response has no total, the item count is used. The page returned is the clamped
        // one, so it matches the offset that was sent.
        return new CloudPage<T>(items, CloudRequest.Int(json, "total", items.Length), Math.Max(1, page));
    }

    /// <summary>
    /// This is internal so other clients can reuse it. enabled falls back to true, and
    /// remainingCent stays absent rather than zero when the cloud omits it.
    /// </summary>
    internal static CloudSubaccountInfo ReadSubaccount(JsonElement item) => new(
        CloudRequest.Int(item, "id"),
        CloudRequest.Text(item, "name"),
        CloudRequest.Text(item, "email"),
        CloudRequest.Bool(item, "hasPassword"),
        CloudRequest.Int(item, "quotaCent"),
        CloudRequest.Int(item, "spentCent"),
        CloudRequest.Int(item, "reservedCent"),
        CloudRequest.OptionalInt(item, "remainingCent"),
        CloudRequest.Bool(item, "enabled", true),
        CloudRequest.Long(item, "createdAt"),
        CloudRequest.Bool(item, "qianchuan"),
        CloudRequest.Bool(item, "garmentManageAll"));

    /// <summary>
    /// completedAt is null unless the field is a JSON number, so unfinished jobs are not shown as
    /// completed at time zero.
    /// </summary>
    private static CloudManagedJob ReadJob(JsonElement item) => new(
        CloudRequest.Long(item, "id"),
        CloudRequest.Int(item, "accountId"),
        CloudRequest.Text(item, "jobId"),
        CloudRequest.Text(item, "taskKind"),
        CloudRequest.Text(item, "title"),
        CloudRequest.Text(item, "status"),
        CloudRequest.Int(item, "billedCent"),
        CloudRequest.Long(item, "createdAt"),
        CloudRequest.Child(item, "completedAt").ValueKind == JsonValueKind.Number ? CloudRequest.Long(item, "completedAt") : null,
        CloudRequest.Text(item, "error"),
        CloudRequest.Items(item, "assets").Select(asset => new CloudJobAsset(
            CloudRequest.Text(asset, "id"),
            CloudRequest.Text(asset, "kind"),
            CloudRequest.Text(asset, "role"),
            CloudRequest.Text(asset, "fileName"),
            CloudRequest.Long(asset, "bytes"),
            CloudRequest.Text(asset, "url"),
            CloudRequest.Text(asset, "taskId"),
            CloudRequest.Text(asset, "status"),
            CloudRequest.Text(asset, "error"),
            CloudRequest.Long(asset, "updatedAt"))).ToArray(),
        CloudRequest.Items(item, "materialRefs").Select(material => new CloudMaterialAsset(
            CloudRequest.Text(material, "role"), CloudRequest.OptionalText(material, "url"))).ToArray());
}
