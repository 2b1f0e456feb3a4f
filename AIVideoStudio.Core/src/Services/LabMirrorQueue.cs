/*
 * Keeps a queue of local material files, saved to disk, and mirrors them to lab storage one file
 * at a time. Enqueue adds items keyed by job, role and path, and saves the whole queue as JSON to
 * the given path. The constructor reloads that file, and Start arms a two-second timer whose ticks
 * run PumpAsync. Each tick uploads at most one due item, at a lower rate while the busy callback
 * returns true. It then removes the item and reports the returned URL through the uploaded
 * callback, or reschedules the item with a growing delay. All access to the item map goes through
 * _sync, and every change is followed by Save.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

/// <summary>上传到主站受保护素材库，按 AI 账号隔离；镜像成功后保留本地稿件副本继续用于正式生成。
/// 这是存储隔离与后台归档，不保证保留"用户上传的原始文件名"，也不改变任何稿件生成或记账流程。</summary>
public sealed class LabMirrorQueue : IDisposable
{
    /// <summary>
    /// One queued upload, serialized as-is into the queue file, so its property names and types
    /// form the on-disk format.
    /// </summary>
    public sealed class Item
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string JobId { get; set; } = "";
        public int AccountId { get; set; }
        public string Role { get; set; } = "";
        /// <summary>
        /// 1-based position of the material in the list passed to Enqueue, counting skipped
        /// materials too.
        /// </summary>
        public int Index { get; set; }
        public string LocalPath { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        /// <summary>
        /// Number of uploads that returned no URL; drives the backoff in Retry.
        /// </summary>
        public int Attempts { get; set; }
        /// <summary>
        /// Unix seconds before which the item is not picked; it is 0 for new items, so they are due
        /// at once.
        /// </summary>
        public long NextAttemptUtc { get; set; }
        /// <summary>
        /// Unix seconds of enqueueing; among items due at the same time, the oldest goes first.
        /// </summary>
        public long CreatedUtc { get; set; }
    }

    private readonly string _path;
    private readonly Func<string> _token;
    private readonly Func<int?> _accountId;
    private readonly Func<bool> _busy;
    private readonly Action<string, string, string> _uploaded;
    private readonly Action<string>? _log;
    private readonly HttpClient _http;
    private readonly Timer _timer;
    /// <summary>
    /// Together with _running this keeps pump ticks from overlapping; a tick that finds either one
    /// taken returns at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private readonly object _sync = new();
    private readonly Dictionary<string, Item> _items = new(StringComparer.Ordinal);
    private int _running;
    /// <summary>在线生成占用部分线路时降速，但不会停止队列。</summary>
    private const long NormalBytesPerSecond = 4 * 1024 * 1024;
    private const long BusyBytesPerSecond = 1024 * 1024;

    public LabMirrorQueue(string path, Func<string> token, Func<int?> accountId, Func<bool> busy, Action<string, string, string> uploaded, Action<string>? log = null)
    {
        _path = path;
        _token = token;
        _accountId = accountId;
        _busy = busy;
        _uploaded = uploaded;
        _log = log;
        // One connection per server matches the one-file-at-a-time pump. The 30-minute timeout
        // leaves room for a 1 GiB file, which takes about 1024 seconds if sent at the 1 MiB/s busy
        // rate.
        _http = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = 1, PooledConnectionLifetime = TimeSpan.FromMinutes(10) })
        { Timeout = TimeSpan.FromMinutes(30) };
        // Load runs before the timer exists, so restored items are in the map before any tick can
        // run.
        Load();
        // The timer is created disabled, so nothing uploads until Start is called; the callback
        // discards the task, so PumpAsync must catch its own exceptions.
        _timer = new Timer(_ => _ = PumpAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start() => _timer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    public int PendingCount { get { lock (_sync) return _items.Count; } }

    public void Enqueue(string jobId, int? accountId, IEnumerable<CloudMaterialAsset> materials)
    {
        // Jobs with a blank id or without a positive account are ignored entirely.
        if (string.IsNullOrWhiteSpace(jobId) || accountId is not > 0) return;
        var changed = false;
        lock (_sync)
        {
            var index = 0;
            foreach (var material in materials)
            {
                // Incremented before the skip checks, so a third material gets Index 3 even if the
                // first was skipped.
                index++;
                // 数字编号只用于固定名称规则，不再反推成稿件图/分镜图。
                var path = material.LocalPath?.Trim();
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path) || material.Role.StartsWith("归档", StringComparison.Ordinal)) continue;
                var key = Key(jobId, material.Role, path);
                // An existing job, role and path combination is left untouched, so enqueueing the
                // same job again does not reset its attempts or schedule.
                if (_items.ContainsKey(key)) continue;
                _items[key] = new Item
                {
                    JobId = jobId,
                    AccountId = accountId.Value,
                    Role = material.Role,
                    Index = index,
                    LocalPath = path,
                    SourceUrl = material.Url,
                    CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                changed = true;
            }
        }
        if (changed) Save();
    }

    private async Task PumpAsync()
    {
        // Timer ticks keep arriving during a long upload; this guard drops them instead of
        // stacking them.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        try
        {
            // 每台稿件机器每次一个文件，不并行制造突刺。
            if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                var accessToken = _token();
                // Without a token the tick ends and every item stays queued unchanged.
                if (string.IsNullOrWhiteSpace(accessToken)) return;
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Item? item;
                // The item is used outside the lock and looked up again by key when it is removed
                // or retried.
                lock (_sync) item = _items.Values.Where(x => x.NextAttemptUtc <= now).OrderBy(x => x.NextAttemptUtc).ThenBy(x => x.CreatedUtc).FirstOrDefault();
                if (item is null) return;
                if (!System.IO.File.Exists(item.LocalPath)) { Remove(item); _log?.Invoke($"lab 镜像跳过：本地素材已不存在（{item.JobId} / {item.Role}）"); return; }
                // lab 只是隔离镜像和临时 QA/运营访问入口，不是长期生产仓库；超大文件不镜像，避免挤占 100M「总线」。
                if (new System.IO.FileInfo(item.LocalPath).Length > 1024L * 1024 * 1024) { Remove(item); _log?.Invoke($"lab 镜像跳过：素材超过 1 GB（{item.JobId} / {item.Role}）"); return; }
                // The rate is read once per file, so a running upload keeps its rate even if busy
                // changes meanwhile.
                var bytesPerSecond = _busy() ? BusyBytesPerSecond : NormalBytesPerSecond;
                var url = await GeneratedArchiveUploader.UploadLocalFileAsync(_http, accessToken, item.AccountId, item.JobId, item.LocalPath, item.Role, item.Index, item.SourceUrl, _log, CancellationToken.None, bytesPerSecond).ConfigureAwait(false);
                // An empty URL is rescheduled through Retry; an exception instead reaches the
                // outer catch and leaves the item due, so the next tick picks it again.
                if (string.IsNullOrWhiteSpace(url)) { Retry(item, "lab 上传未返回地址"); return; }
                // Removed and saved before the callback, so the queue file no longer holds the
                // item when the URL is reported.
                Remove(item);
                _uploaded(item.JobId, item.Role, url);
                _log?.Invoke($"lab 镜像完成：{item.JobId} / {item.Role}");
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex) { _log?.Invoke("lab 镜像后台失败：" + ex.Message); }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    private void Retry(Item target, string message)
    {
        lock (_sync)
        {
            if (!_items.TryGetValue(Key(target.JobId, target.Role, target.LocalPath), out var item)) return;
            item.Attempts++;
            // Delay is 30·2^attempts seconds, capped at one hour: attempt 1 waits 60 s, attempt 6
            // waits 1920 s, and from attempt 7 on, 30·128 = 3840 is cut to 3600.
            item.NextAttemptUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Min(3600, 30 * (1L << Math.Min(item.Attempts, 7)));
        }
        Save();
        _log?.Invoke("lab 镜像失败，稍后重试：" + message);
    }

    private void Remove(Item target) { lock (_sync) _items.Remove(Key(target.JobId, target.Role, target.LocalPath)); Save(); }
    private static string Key(string jobId, string role, string path) => jobId + "|" + role + "|" + path;
    private void Load()
    {
        try
        {
            if (!System.IO.File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<List<Item>>(System.IO.File.ReadAllText(_path)) ?? new List<Item>();
            // Entries without a job id or local path are dropped, and a later entry with the same
            // key replaces an earlier one.
            lock (_sync) foreach (var item in loaded.Where(x => !string.IsNullOrWhiteSpace(x.JobId) && !string.IsNullOrWhiteSpace(x.LocalPath))) _items[Key(item.JobId, item.Role, item.LocalPath)] = item;
        }
        catch (Exception ex) { _log?.Invoke("lab 镜像队列读取失败，将从空队列开始：" + ex.Message); }
    }
    private void Save()
    {
        try
        {
            List<Item> snapshot;
            // The list is copied under the lock, so serialization and disk I/O run without holding
            // it.
            lock (_sync) snapshot = _items.Values.ToList();
            var folder = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(folder)) System.IO.Directory.CreateDirectory(folder);
            var temp = _path + ".tmp";
            System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(snapshot));
            // Writing to .tmp and then moving it over the target means a failed write leaves the
            // previous queue file at _path.
            System.IO.File.Move(temp, _path, true);
        }
        catch (Exception ex) { _log?.Invoke("lab 镜像队列保存失败：" + ex.Message); }
    }

    public void Dispose() { _timer.Dispose(); _http.Dispose(); _gate.Dispose(); }
}
