using System.Collections.ObjectModel;
using System.Net.Mail;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

// The management client has no shared invalid-authentication signal, so each
// UI-triggered request compares the root and token captured when the page was
// opened before it reads account data or reports an outcome.
public sealed class SubaccountManagementViewModel : ObservableObject
{
    private readonly CloudManagementClient _reads = new();
    private readonly CloudAccountClient _writes = new();
    private CancellationTokenSource _readLifetime = new();
    private int _readVersion;
    private bool _polling;
    private readonly string _session = string.IsNullOrWhiteSpace(Services.Settings.CloudAccountToken)
        ? Services.Settings.CloudSubaccountToken ?? "" : Services.Settings.CloudAccountToken;
    private readonly string _root = Services.Settings.CloudBaseUrl;
    private bool _busy;
    private string _message = "";
    public void ResumeReads()
    {
        // Opening a new page resumes automatic reads. An in-flight manual load
        // keeps its own token and receives cancellation if the page closes.
        if (!_readLifetime.IsCancellationRequested) return;
        _readLifetime.Dispose();
        _readLifetime = new CancellationTokenSource();
    }

    // Pagination and polling write no busy text of their own, so this page-wide
    // token is the reliable way to stop work bound to the closed session.
    public void CancelReads() => _readLifetime.Cancel();
    private string Root => _root;
    private string Token => _session;

    // Read-only global task browsing. It never changes the login used by media
    // creation, renaming, quotas, credentials, access or deletion operations.
    public bool GlobalTasks { get; set; }

    /// <summary>
    /// The session is valid only while the main account is active, the owner check holds for the
    /// global view, and the stored token and base URL still equal the values captured for this
    /// page. The account token takes precedence, with the sub-account token as the fallback.
    /// </summary>
    public bool Authorized => CloudIdentity.IsUsingMainAccount(Services.Settings)
        && (!GlobalTasks || CloudAdmin.IsSignedInAsOwner(Services.Settings))
        && (string.IsNullOrWhiteSpace(Services.Settings.CloudAccountToken)
            ? Services.Settings.CloudSubaccountToken ?? ""
            : Services.Settings.CloudAccountToken) == _session
        && Services.Settings.CloudBaseUrl == _root;

    public ObservableCollection<SubaccountRow> Accounts { get; } = [];
    public ObservableCollection<JobRow> Jobs { get; } = [];
    public ObservableCollection<string> Audit { get; } = [];

    // Account filters belong to this page and do not affect media submission.
    public string? Search { get; set; }
    public string? State { get; set; }
    public bool Deleted { get; set; }
    public string? JobSearch { get; set; }
    public string? JobKind { get; set; }
    public string? JobStatus { get; set; }
    public int JobDays { get; set; }
    public int Page { get; private set; } = 1;
    public int Total { get; private set; }
    public int JobPage { get; private set; } = 1;
    public int JobTotal { get; private set; }

    public bool Busy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public SubaccountRow? Selected { get; private set; }

    public CloudManagedJob? Detail { get; private set; }

    public string AccountPaging => $"第 {Page} 页 · 共 {Total} 个";

    public string JobPaging => $"第 {JobPage} 页 · 共 {JobTotal} 个任务";

    /// <summary>
    /// Pages hold 20 rows: page 2 with 41 in total has a next page, since 40 &lt; 41.
    /// </summary>
    public bool HasNext => Page * 20 < Total;

    public bool HasJobNext => JobPage * 20 < JobTotal;

    public async Task RunAsync(Func<Task> action)
    {
        if (GlobalTasks)
        {
            // The global view is secondary and must never make media creation,
            // account operations or the selected management view wait for
            // archives to finish. Its requests are replaceable snapshots.
            int version = ++_readVersion;
            // Cancelling the page-wide token also stops any polling or detail read still bound to
            // the replaced snapshot.
            _readLifetime.Cancel();
            _readLifetime = new CancellationTokenSource();
            Busy = true;
            Message = "正在加载…";
            try
            {
                if (!Authorized) throw new InvalidOperationException("请重新登录。");
                await action();
                if (version == _readVersion) Message = "已更新";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (version == _readVersion) Message = ex.Message;
            }
            finally
            {
                if (version == _readVersion) Busy = false;
            }
            return;
        }

        // Outside the global view only one operation runs at a time; a second request while busy
        // is dropped rather than queued.
        if (Busy) return;
        Busy = true;
        Message = "正在加载…";
        try
        {
            if (!Authorized)
            {
                // A rejected session discards any login or management control
                // from this page.
                Accounts.Clear();
                Jobs.Clear();
                Audit.Clear();
                Selected = null;
                Detail = null;
                throw new InvalidOperationException("仅当前登录的主账号可以管理子账号，请重新登录。");
            }
            await action();
            Message = "已更新";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { Busy = false; }
    }

    public Task LoadAsync(int page = 1) => RunAsync(() => LoadAccounts(page));

    private async Task LoadAccounts(int page)
    {
        // The token is captured before awaiting, so a later CancelReads or replacement is still
        // seen after the response arrives.
        CancellationToken ct = _readLifetime.Token;
        int? selectedId = Selected?.Data.Id;
        CloudPage<CloudSubaccountInfo> result = GlobalTasks
            ? await _reads.GetOwnerAccountsAsync(Root, Token, Search, Math.Max(1, page), _readLifetime.Token)
            : await _reads.GetSubaccountsAsync(Root, Token, Search, State, Math.Max(1, page), Deleted, _readLifetime.Token);
        // A response that arrives after logout, a login change or page close is discarded without
        // touching the lists.
        if (!Authorized || ct.IsCancellationRequested) return;
        Accounts.Clear();
        if (GlobalTasks)
        {
            // Id 0 is a synthetic "all accounts" row offered only in the global view; it is the
            // default selection there when the previous selection is gone.
            Accounts.Add(new SubaccountRow(new CloudSubaccountInfo(
                0, "全部账号", "主账号与子账号", false, 0, 0, 0, null, true, 0, false, false)));
        }
        foreach (var item in result.Items) Accounts.Add(new SubaccountRow(item));
        Total = result.Total; Page = result.Page;
        // The previous selection is kept by id across reloads; outside the global view a vanished
        // account leaves nothing selected.
        Selected = Accounts.FirstOrDefault(x => x.Data.Id == selectedId) ?? (GlobalTasks ? Accounts.FirstOrDefault() : null);
        if (GlobalTasks)
        {
            Detail = null;
            // In the global view the job list always reloads from page 1 after an account reload,
            // because the selection may have switched to the synthetic row.
            await LoadJobs(1);
        }
        if (Selected is null)
        {
            Jobs.Clear();
            Audit.Clear();
            Detail = null;
            JobTotal = 0;
        }
    }

    // Audit records are written only while the account is still selected; a late
    // answer from another account would otherwise show that account's records.
    public Task SelectAsync(SubaccountRow row) => RunAsync(async () =>
    {
        Selected = row;
        Detail = null; Jobs.Clear(); Audit.Clear();
        await LoadJobs(1);
        if (GlobalTasks) return;
        var audit = await _reads.GetAuditAsync(Root, Token, row.Data.Id, _readLifetime.Token);
        if (!Authorized || Selected?.Data.Id != row.Data.Id) return;
        foreach (var item in audit)
            Audit.Add($"{Time(item.CreatedAt)} · {AuditAction(item.Action)}");
    });

    public Task LoadJobsAsync(int page = 1) => RunAsync(() => LoadJobs(page));

    private async Task LoadJobs(int page)
    {
        // Captured before the null check so cancellation issued during the request is still
        // detected.
        CancellationToken ct = _readLifetime.Token;
        if (Selected == null) return;
        int id = Selected.Data.Id;
        // JobDays of zero or less means no time filter; 7 gives a Unix-seconds cutoff seven days
        // before now, in UTC.
        long? since = JobDays <= 0 ? null
            : DateTimeOffset.UtcNow.AddDays(-JobDays).ToUnixTimeSeconds();
        CloudPage<CloudManagedJob> result = GlobalTasks
            ? await _reads.GetOwnerJobsAsync(Root, Token, id, JobSearch, Math.Max(1, page), _readLifetime.Token, JobKind, JobStatus, since)
            : await _reads.GetJobsAsync(Root, Token, id, JobSearch, Math.Max(1, page), _readLifetime.Token, JobKind, JobStatus, since);
        // The selection may have changed while the request was in flight; jobs from a different
        // account are not shown under the current one.
        if (!Authorized || ct.IsCancellationRequested || Selected?.Data.Id != id) return;
        Jobs.Clear();
        foreach (var job in result.Items) Jobs.Add(new JobRow(job));
        if (GlobalTasks && Detail is { } details && !Jobs.Any(x =>
            x.Data.AccountId == details.AccountId && x.Data.JobId == details.JobId))
        {
            // Filtering can remove the selected task. Do not keep its detailed
            // status, asset statuses or archive action attached to a new row.
            Detail = null;
        }
        JobPage = result.Page; JobTotal = result.Total;
    }

    // Background refresh only replaces the job list. It never writes Busy, so
    // an open list cannot interrupt user operations.
    public async Task RefreshGlobalTasksAsync()
    {
        // Skips while a user operation or another refresh is running, so two refreshes never
        // overlap and Busy is never raced.
        if (!GlobalTasks || Busy || _polling || !Authorized) return;
        _polling = true;
        CancellationToken ct = _readLifetime.Token;
        // Compared afterwards so a user-triggered global load that started meanwhile wins over
        // this refresh's results.
        int version = _readVersion;
        try
        {
            await LoadJobs(JobPage);
            var current = Detail;
            if (current is not null && Authorized && !ct.IsCancellationRequested)
            {
                // Archive progress belongs to one job. A large global list does
                // not need all progress records fetched on every refresh.
                var fresh = await ReadDetailAsync(current);
                // The detail is replaced only if the same job is still open; the account id is
                // compared too, since job ids alone may repeat across accounts in the global view.
                if (version == _readVersion && !ct.IsCancellationRequested &&
                    Detail?.JobId == current.JobId &&
                    Detail?.AccountId == current.AccountId)
                    Detail = fresh;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (version == _readVersion) Message = ex.Message;
        }
        finally { _polling = false; }
    }

    public Task SelectJobAsync(JobRow job) => RunAsync(async () =>
    {
        if (Selected == null) return;
        CancellationToken ct = _readLifetime.Token;
        CloudManagedJob fresh = await ReadDetailAsync(job.Data);
        if (Authorized && !ct.IsCancellationRequested) Detail = fresh;
    });

    /// <summary>
    /// Outside the global view this needs a selected account; callers check Selected first.
    /// </summary>
    public Task<CloudManagedJob> ReadDetailAsync(CloudManagedJob job) => GlobalTasks
        ? _reads.GetOwnerJobDetailAsync(Root, Token, job, _readLifetime.Token)
        : _reads.GetJobDetailAsync(Root, Token, Selected!.Data.Id, job.JobId, _readLifetime.Token);

    public Task CreateAsync(string name, string email, string password, bool unlimited, string amount) => RunAsync(async () =>
    {
        if (GlobalTasks) throw new InvalidOperationException("全站任务仅用于查看任务。");
        ValidateProfile(name, email);
        if (password.Length < 8) throw new InvalidOperationException("登录密码至少 8 位。");
        int quota = ParseQuota(unlimited, amount);
        var result = await _writes.CreateSubaccountAsync(Root, Token, name.Trim(), quota,
            CancellationToken.None, email.Trim(), password);
        var created = result.Item1;
        // Filters are cleared so the new account is guaranteed to appear in the list being loaded.
        Search = ""; State = ""; Deleted = false;
        await LoadAccounts(1);
        // Assumes new accounts sort last. Pages hold 20, so 41 accounts give (41 + 19) / 20 = 3,
        // the last page.
        if (Total > 20) await LoadAccounts((Total + 19) / 20);
        // Newly created account has no activity yet. Do not show the previous
        // account's records under that identity.
        Detail = null;
        Jobs.Clear();
        Audit.Clear();
        Selected = Accounts.FirstOrDefault(x => x.Data.Id == created.Id);
        if (Selected is { } row)
        {
            await LoadJobs(1);
            Audit.Clear();
            await LoadSelectedAudit(row.Data.Id);
        }
    });

    // The audit is read with the page token and kept only while the session and the selection
    // still hold.
    private async Task LoadSelectedAudit(int accountId)
    {
        CancellationToken ct = _readLifetime.Token;
        var audit = await _reads.GetAuditAsync(Root, Token, accountId, ct);
        if (!Authorized || ct.IsCancellationRequested || Selected?.Data.Id != accountId) return;
        foreach (var item in audit)
            Audit.Add($"{Time(item.CreatedAt)} · {AuditAction(item.Action)}");
    }

    public Task ProfileAsync(string name, string email, string password = "") => Change(async sub =>
    {
        ValidateProfile(name, email);
        // Accounts without a password must receive one with this save; accounts that have one keep
        // it, and null is sent so it is not reset.
        if (!sub.HasPassword && password.Length < 8)
            throw new InvalidOperationException("此旧账号尚未设置登录凭据，请同时填写邮箱和至少 8 位密码，再保存登录资料。");
        // A deleted account cannot use normal rename. Never save a misleading
        // new name locally; restore it first and then change the name.
        if (Deleted && name.Trim() != sub.Name)
            throw new InvalidOperationException("请先恢复账号再修改名称；恢复前可更新邮箱和密码。");
        // Rename is called only when the trimmed name really differs, so an unchanged name
        // produces no rename audit entry.
        if (name.Trim() != sub.Name)
            await _writes.RenameSubaccountAsync(Root, Token, sub.Id, name.Trim());
        // A password may be included with an email change. Avoid a second
        // credential event when only the display name changed.
        if (email.Trim() != sub.Email || !sub.HasPassword)
            await _writes.SetSubaccountCredentialsAsync(Root, Token, sub.Id, email.Trim(),
                sub.HasPassword ? null : password);
    }, allowDeleted: true);

    public Task PasswordAsync(string password) => Change(async sub =>
    {
        if (password.Length < 8) throw new InvalidOperationException("新密码至少 8 位。");
        // The current email is sent back unchanged so that only the password changes.
        await _writes.SetSubaccountCredentialsAsync(Root, Token, sub.Id, sub.Email, password);
    });

    public Task QuotaAsync(bool unlimited, string amount) => Change(async sub =>
    {
        // 0 means an intentional unlimited account. Other values are hard caps.
        await _writes.SetSubaccountQuotaAsync(Root, Token, sub.Id, ParseQuota(unlimited, amount));
    });

    public Task GarmentPermissionAsync(bool enabled) => Change(async sub =>
        await _writes.SetSubaccountGarmentPermissionAsync(Root, Token, sub.Id, enabled));

    public Task ToggleAsync() => Change(async sub =>
        await _writes.SetSubaccountEnabledAsync(Root, Token, sub.Id, !sub.Enabled));

    public Task DeleteOrRestoreAsync() => Change(async sub =>
    {
        // The Deleted filter decides the direction: in the deleted list the action restores,
        // otherwise it deletes.
        if (Deleted) await _writes.RestoreSubaccountAsync(Root, Token, sub.Id);
        else await _writes.DeleteSubaccountAsync(Root, Token, sub.Id);
    }, allowDeleted: true);

    private Task Change(Func<CloudSubaccountInfo, Task> change, bool allowDeleted = false) => RunAsync(async () =>
    {
        if (GlobalTasks) throw new InvalidOperationException("全站任务仅用于查看任务。");
        var selected = Selected?.Data ?? throw new InvalidOperationException("请先选择子账号。");
        var sub = selected;
        // Deleted accounts allow only operations that opt in, which are profile credentials and
        // restore.
        if (Deleted && !allowDeleted) throw new InvalidOperationException("已删除账号只能查看历史或恢复。");
        await change(sub);
        // Reloads the current page so the row shows the server's values after the change, then
        // refreshes that account's audit.
        await LoadAccounts(Page);
        if (Selected is { } refreshed && Authorized)
        {
            Audit.Clear();
            await LoadSelectedAudit(refreshed.Data.Id);
        }
    });

    public Task ArchiveAsync() => RunAsync(async () =>
    {
        if (Selected is null || Detail is null) return;
        // Archive requests are not cancelled on page close, so a submitted request always
        // completes.
        if (GlobalTasks) await _reads.RequestOwnerArchiveAsync(Root, Token, Detail, CancellationToken.None);
        else await _reads.RequestArchiveAsync(Root, Token, Selected.Data.Id, Detail.JobId, CancellationToken.None);
        Detail = await ReadDetailAsync(Detail);
    });

    public async Task<string?> DownloadAsync(CloudJobAsset asset, string directory)
    {
        string? path = null;
        await RunAsync(async () => path = await _reads.DownloadAssetAsync(Root, Token, asset, directory));
        // A path is returned only if the session is still the one that started the download.
        return path is not null && Authorized ? path : null;
    }

    // Preview loading owns its own cancellation. It never changes the global
    // Busy or Message state, so scrolling away cannot disable normal controls.
    public async Task<string?> DownloadPreviewAsync(CloudJobAsset asset, string directory, CancellationToken ct)
    {
        if (!Authorized) return null;
        string path = await _reads.DownloadAssetAsync(Root, Token, asset, directory, ct);
        // The file may already be written when the session changes or the preview is cancelled;
        // null is returned either way so the caller shows nothing.
        return Authorized && !ct.IsCancellationRequested ? path : null;
    }

    private static void ValidateProfile(string name, string email)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("请填写名称。");
        if (string.IsNullOrWhiteSpace(email) ||
            !MailAddress.TryCreate(email.Trim(), out var mail) ||
            mail.Address != email.Trim())
            throw new InvalidOperationException("请填写有效的登录邮箱。");
    }

    public static int ParseQuota(bool unlimited, string amount)
    {
        if (unlimited) return 0;
        // Amounts are yuan with at most two decimals, stored as cents. "12.34" gives 1234;
        // "12.345" fails because 1234.5 is not whole; "0" and negatives fail, since 0 is reserved
        // for unlimited. The upper bound keeps the cent value within int range.
        if (!decimal.TryParse(amount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var yuan)
            || yuan <= 0 || yuan * 100 != decimal.Truncate(yuan * 100) || yuan > int.MaxValue / 100m)
            throw new InvalidOperationException("限额请输入大于 0 的金额，最多两位小数。0 不代表零额度；如不限制请选「不限额度」。");
        // The cast is exact because the checks above guarantee a whole cent count that fits in an
        // int.
        return (int)(yuan * 100);
    }

    public static string AuditAction(string action) => action switch
    {
        "create" => "创建账号",
        "rename" => "修改名称",
        "quota" => "调整额度",
        "email" => "修改邮箱",
        "password" => "重置密码",
        "enabled" => "调整启用状态",
        "delete" => "删除账号",
        "restore" => "恢复账号",
        "garment" => "调整商品权限",
        _ => "更新账号资料",
    };

    public static string AssetStatus(string status) => status switch
    {
        "ready" => "已归档",
        "pending" => "待归档",
        "downloading" => "归档中",
        "retry" => "等待重试",
        "expired" => "已停止归档",
        _ => "等待处理",
    };

    /// <summary>
    /// Zero or negative timestamps are treated as unset and shown as a dash.
    /// </summary>
    public static string Time(long seconds) => seconds <= 0
        ? "—"
        : DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public static string JobText(CloudManagedJob job) =>
        $"{job.Title} · {job.TaskKind} · {job.Status}\n费用 ¥{job.BilledCent / 100m:0.00} · 创建 {Time(job.CreatedAt)} · 完成 {(job.CompletedAt is long c ? Time(c) : "—")}\n错误：{(string.IsNullOrWhiteSpace(job.Error) ? "无" : job.Error)}\n输入素材 {job.MaterialRefs.Count} 项（归档未完成时需等待）";
}

public sealed record SubaccountRow(CloudSubaccountInfo Data)
{
    /// <summary>
    /// Available balance is quota minus spent minus reserved, clamped at zero; with quota 5000,
    /// spent 3000 and reserved 2500 it shows ¥0.00. Quota 0 means unlimited.
    /// </summary>
    public override string ToString() => $"{Data.Name} · {Data.Email}\n{(Data.Enabled ? "已启用" : "已停用")} · {(Data.QuotaCent == 0 ? "不限额度" : $"额度 ¥{Data.QuotaCent / 100m:0.00}")}\n已用 ¥{Data.SpentCent / 100m:0.00} · 占用 ¥{Data.ReservedCent / 100m:0.00} · {(Data.QuotaCent == 0 ? "剩余不限" : $"可用 ¥{Math.Max(0, Data.QuotaCent - Data.SpentCent - Data.ReservedCent) / 100m:0.00}")}";
}
public sealed record JobRow(CloudManagedJob Data)
{
    public override string ToString() => $"{Data.Title} · {Data.Status}\n{Data.TaskKind} · ¥{Data.BilledCent / 100m:0.00} · {SubaccountManagementViewModel.Time(Data.CreatedAt)}";
}
