/*
 * Keeps generated job outputs archived to a cloud product catalog, alongside the view model's job
 * and account state. A timer periodically passes every job's record to QueueCatalogMediaSync on
 * the UI dispatcher. That method skips jobs that have no catalog source, belong to another account
 * scope, have no output files on disk, or already have every file saved. Remaining jobs upload one
 * at a time through a shared semaphore. Results are written back to the record on the dispatcher,
 * and the job list is then persisted.
 */
namespace AIVideoStudio.App.ViewModels;

using System.IO;
using System.Linq;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Video;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Owns tasks, sequential submission, masking, persistence, and template application.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Ids of records whose upload is in flight or whose result has not yet been applied. An id is
    /// checked and added before the first await and removed only inside dispatcher callbacks, so
    /// repeated timer ticks skip a job until its previous attempt has fully finished.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _catalogSaving = [];
    /// <summary>
    /// Single-slot gate that lets only one catalog upload run at a time across all jobs. Other jobs
    /// wait their turn rather than being dropped.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _catalogUploads = new(1, 1);
    private Timer? _catalogSyncTimer;
    public const int ReconciliationPageSize = 20;
    private readonly IUiDispatcher _dispatcher;
    private readonly bool _keepJobOrder;
    private readonly Dictionary<string, JobItemViewModel> _index = [];
    private readonly Dictionary<string, CancellationTokenSource> _cancellations = [];
    private readonly HashSet<string> _running = [];
    private readonly Queue<JobRecord> _queue = new();
    private readonly object _pumpGate = new();
    private readonly Dictionary<string, CancellationTokenSource> _resumeWatches = [];
    private readonly Dictionary<string, CancellationTokenSource> _imageRecoverWatches = [];
    private readonly Dictionary<string, CancellationTokenSource> _clientShootRecoverWatches = [];
    private readonly Dictionary<string, CancellationTokenSource> _clientBoardRecoverWatches = [];
    private readonly Dictionary<string, int> _staleRecheckAttempts = [];
    private readonly Dictionary<string, string> _frozenSubmissionOwners = [];
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Func<bool>> _historyOperationOwners = [];
    private Timer? _staleRecheckTimer;
    private readonly JobSnapshotReporter _jobSnapshots;
    private readonly CoalescedRefresh _progressSave = new(TimeSpan.FromMilliseconds(300));
    private readonly CancellationTokenSource _progressSaveLifetime = new();

    [ObservableProperty] private string _statusBar = "就绪。";
    [ObservableProperty] private bool _isPreparingSubmission;
    [ObservableProperty] private string? _jobFailureNotice;
    [ObservableProperty] private int _runningCount;
    [ObservableProperty] private string _apiStatusText = "";
    [ObservableProperty] private bool _apiKeyMissing;
    /// <summary>已成功登录账号，且能读取本机授权凭据要求的有效会话。</summary>
    [ObservableProperty] private bool _isSignedIn;
    /// <summary>顶部栏"已登录 xxx"完整文案。</summary>
    [ObservableProperty] private string _signedInDisplay = "";
    /// <summary>"积分余额 12,345"；查询失败／未刷新时为空字符串。</summary>
    [ObservableProperty] private string _balanceText = "";
    /// <summary>余额查询最近一次失败的简短原因；成功刷新后清掉。</summary>
    [ObservableProperty] private string _balanceErrorText = "";
    /// <summary>账号管理区：当前登录账号的邮箱（带前缀，"登录邮箱：xxx"）。</summary>
    [ObservableProperty] private string _accountEmailText = "";
    /// <summary>账号管理区：账号类型（"子账号：xxx" 或 "主账号"）。</summary>
    [ObservableProperty] private string _accountSubaccountText = "";
    /// <summary>账号管理区：生图配额（"生图配额：12,345"）。</summary>
    [ObservableProperty] private string _accountQuotaText = "";
    /// <summary>账号管理区：计费状态（"计费状态：可正常使用" / "计费状态：${原因}"）。</summary>
    [ObservableProperty] private string _accountBillingText = "";
    /// <summary>子账号登录时发起的一次性主账号 identity 拉取：True=主账号、False=子账号。</summary>
    [ObservableProperty] private bool _isMainAccountIdentity;
    /// <summary>余额刷新的重试计数。</summary>
    private int _balanceRefreshRetry;
    /// <summary>账号管理区：流水记录摘要（"流水记录：共 N 条"）。</summary>
    [ObservableProperty] private string _ledgerSummaryText = "";
    /// <summary>账号管理区：生成明细摘要（"生成明细：共 N 条"）。</summary>
    [ObservableProperty] private string _usageSummaryText = "";
    /// <summary>账号管理区：余额对账区当前状态文案（查询中 / 失败原因 / "共 N 条"）。</summary>
    [ObservableProperty] private string _usageStatusText = "";
    /// <summary>账号管理区：余额对账是否正在查询（控制"刷新"键盘/按钮的禁用态）。</summary>
    [ObservableProperty] private bool _isLoadingUsage;
    /// <summary>账号管理区：生成明细当前页（1 起）。每页 20 条。</summary>
    private int _usagePage;
    /// <summary>账号管理区：流水记录当前页（1 起）。每页 20 条。</summary>
    private int _ledgerPage;
    /// <summary>账号管理区：生成明细分页文案（"第 N/M 页"）。</summary>
    [ObservableProperty] private string _usagePageText = "";
    /// <summary>账号管理区：流水记录分页文案。</summary>
    [ObservableProperty] private string _ledgerPageText = "";
    [ObservableProperty] private bool _canPrevUsagePage;
    [ObservableProperty] private bool _canNextUsagePage;
    [ObservableProperty] private bool _canPrevLedgerPage;
    [ObservableProperty] private bool _canNextLedgerPage;

    private void StartCatalogMediaSync()
    {
        // The first tick comes after two seconds, then one every thirty. The timer callback runs
        // off the UI thread, so the work is posted to the dispatcher. It loops over a ToArray
        // snapshot so the Jobs collection can change while the loop runs.
        _catalogSyncTimer = new Timer(_ => _dispatcher.Post(() =>
        {
            foreach (var job in Jobs.ToArray())
                QueueCatalogMediaSync(job.Record);
        }), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Declared async void so the timer loop can fire it and move on. Failures from the upload are
    /// caught below and reported through the dispatcher.
    /// </summary>
    private async void QueueCatalogMediaSync(JobRecord record)
    {
        var source = record.CatalogSource;
        if (source is null || _catalogSaving.Contains(record.Id))
            return;

        var settings = Services.Settings;
        // The endpoint comes from the environment variable first, then the saved setting, then the
        // built-in default.
        var root = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL")
                   ?? settings.CloudBaseUrl
                   ?? "https://cloud-api.example:18444/cloud";
        var token = settings.CloudAccountToken;
        // An empty scope, or one that does not match the scope computed from the current endpoint
        // and token, means the record was tied to a different account. Such records are not
        // uploaded with the current credentials.
        if (source.AccountScope.Length == 0 || source.AccountScope != CatalogMediaSync.AccountScope(root, token))
            return;

        var image = record.TaskKind == JobTaskKind.Image;
        // Video tasks have a single output. A null path becomes an empty string, which File.Exists
        // rejects, so nothing is uploaded.
        List<string> candidates = image
            ? record.ImageOutputPaths
            : new List<string> { record.OutputVideoPath ?? "" };
        var paths = candidates.Where(File.Exists).ToArray();
        if (paths.Length == 0)
            return;

        // The job counts as done when every existing file has a saved key beginning
        // "generated:{id}:{file name}:". For example, id a1 and file C:\out\x.png need a key
        // starting "generated:a1:x.png:". Matching uses only the file name, not the full path.
        if (paths.All(path => record.CatalogSavedOutputs.Keys.Any(key =>
                key.StartsWith("generated:" + record.Id + ":" + Path.GetFileName(path) + ":", StringComparison.Ordinal))))
            return;

        // The upload gets its own copy of the saved map, so the record's map is only replaced on
        // the dispatcher.
        var saved = new Dictionary<string, string>(record.CatalogSavedOutputs);
        _catalogSaving.Add(record.Id);
        try
        {
            CatalogMediaSync.Result result;
            // Because of ConfigureAwait(false), the code after this await may run on a pool
            // thread. That is why the record updates and the set removal are posted back to the
            // dispatcher below.
            await _catalogUploads.WaitAsync().ConfigureAwait(false);
            try
            {
                var client = new CloudGarmentClient(Services.HttpClient, root, token, null, null);
                result = await CatalogMediaSync.SaveAsync(client, source, record.Id, image, paths, saved, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a failed upload does not block every later job.
                _catalogUploads.Release();
            }

            _dispatcher.Post(() =>
            {
                // The whole saved map is replaced from the result. A non-empty Error is logged,
                // and the next timer tick runs the prefix check again and retries any files still
                // unsaved.
                record.CatalogSavedOutputs = result.Saved;
                record.CatalogSyncError = result.Error;
                if (_index.TryGetValue(record.Id, out var item))
                    item.Refresh();
                PersistJobs();
                if (result.Error.Length > 0)
                    Services.Logger.Write("任务 " + record.Id + " 商品归档待重试：" + result.Error);
                // Removed last, after persisting, so no new attempt for this job starts before its
                // result is stored.
                _catalogSaving.Remove(record.Id);
            });
        }
        catch (Exception ex)
        {
            _dispatcher.Post(() =>
            {
                // On failure the message is recorded and the id is freed so the next tick can
                // retry. The saved outputs and the persisted list are left unchanged.
                record.CatalogSyncError = ex.Message;
                _catalogSaving.Remove(record.Id);
                Services.Logger.Write("任务 " + record.Id + " 商品归档失败：" + ex.Message);
            });
        }
    }
}
