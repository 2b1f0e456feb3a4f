/*
 * Keeps a persisted per-job queue of cloud snapshots and sends it from a timer and after each
 * report. Report merges URLs already returned by the lab mirror, queues unarchived materials on
 * that mirror, and builds a snapshot. It skips content unchanged since the last enqueue, otherwise
 * raises the revision and starts a flush. Finished jobs start one background archive upload whose
 * results go back through Report. Lab mirror callbacks store URLs in _labUploads and also report
 * again. _sync guards the queue, content cache, lab URLs and archive writes, and _sending lets
 * only one flush run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>把本机任务镜像到云控制台：同一内容只排队一次，上传失败后重试。</summary>
public sealed class JobSnapshotReporter : IDisposable
{
    /// <summary>
    /// One queued snapshot, with the owner key it was reported under and the base URL it is sent
    /// to; this is the shape written to the queue file.
    /// </summary>
    public sealed record Pending(string Owner, string BaseUrl, CloudJobSnapshot Snapshot);

    private readonly CloudJobClient _client;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string>? _log;
    private readonly string _path;
    private readonly object _sync = new();
    /// <summary>
    /// Count of one; FlushAsync takes it with a zero timeout, so an overlapping flush returns at
    /// once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1);
    /// <summary>
    /// Holds only the newest revision per owner and job, so a new report replaces an unsent older
    /// one.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new();
    /// <summary>
    /// Not persisted, so after a restart the first report of each job is queued even if its content
    /// is unchanged.
    /// </summary>
    private readonly Dictionary<string, string> _contents = new(); // owner|jobId -> 最近入队内容（不含修订号）
    private readonly Timer _timer;
    private readonly Action<JobRecord> _persist;
    private readonly object _archiveSync = new();
    /// <summary>
    /// Ids of jobs whose archive upload is running; guarded by _archiveSync.
    /// </summary>
    private readonly HashSet<string> _archiving = new(StringComparer.Ordinal);

    // jobId|素材角色 -> lab 直链URL。_sync 保护。
    private readonly Dictionary<string, string> _labUploads = new(StringComparer.Ordinal);
    /// <summary>
    /// Also picks the smaller value passed to the archive upload in MaybeArchive.
    /// </summary>
    private readonly Func<bool> _labMirrorBusy;
    private readonly LabMirrorQueue _labMirror;

    /// <summary>通过 ID 查任务记录。lab 队列回调用此查记录更新素材。</summary>
    public Func<string, JobRecord?>? RecordLookup { get; set; }

    public JobSnapshotReporter(CloudJobClient client, Func<AppSettings> settings, Action<string>? log = null,
        string? queuePath = null, Action<JobRecord>? persist = null, Func<bool>? labMirrorBusy = null)
    {
        _client = client;
        _settings = settings;
        _log = log;
        _persist = persist ?? (_ => { });
        _labMirrorBusy = labMirrorBusy ?? (() => false);
        // Token and account are read through lambdas, so each use sees the current settings.
        _labMirror = new LabMirrorQueue(
            Path.Combine(AppPaths.RootDirectory, "lab-mirror-queue.json"),
            () => GeneratedArchiveUploader.AssetUploadToken,
            () => _settings().CloudMainAccountId,
            _labMirrorBusy,
            uploaded: OnLabMaterialUploaded,
            log: _log);
        _path = queuePath ?? Path.Combine(AppPaths.RootDirectory, "cloud-snapshot-queue.json");
        try
        {
            // A missing file starts an empty queue; later entries with the same key overwrite
            // earlier ones.
            if (File.Exists(_path))
                foreach (var item in JsonSerializer.Deserialize<List<Pending>>(File.ReadAllText(_path)) ?? new())
                    _pending[Key(item.Owner, item.Snapshot.JobId)] = item;
        }
        catch (Exception ex) { _log?.Invoke("任务同步队列读取失败，请保留本地任务记录。"); }
        // 启动2秒后首次发送，之后每30秒一次。
        _timer = new Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Owner keys contain '|' themselves, so a key looks like "root|kind:subject|jobId".
    /// </summary>
    private static string Key(string owner, string job) => owner + "|" + job;
    private static string Owner(AppSettings settings) => Owner(settings.CloudBaseUrl, settings.CloudSubaccountToken);
    private static string Owner(string root, string token)
    {
        var claim = CloudTokenClaims.Read(token);
        // Empty when the token has no readable claim or subject; trailing slashes are trimmed so
        // "R/" and "R" give the same owner "R|k:s".
        return claim is null || string.IsNullOrEmpty(claim.Subject) ? "" : root.TrimEnd('/') + "|" + claim.Kind + ":" + claim.Subject;
    }

    /// <summary>为任务绑定所有者（已绑定则保留）。</summary>
    public void BindOwner(JobRecord record)
    {
        // The first binding wins, so a job stays with its account after settings switch.
        if (!string.IsNullOrEmpty(record.CloudOwnerKey))
            return;
        record.CloudOwnerKey = Owner(_settings());
    }

    /// <summary>把一份内容快照排队上传（同一任务、同一内容不重复）。</summary>
    public void Report(JobRecord record, string statusLabel)
    {
        // Jobs without an owner, including those bound to "", are never reported.
        if (string.IsNullOrEmpty(record.CloudOwnerKey))
            return;
        ApplyLabUploads(record);
        EnqueueLabMaterials(record);
        var settings = _settings();
        // Everything before the last '|' of "R|k:s" is "R", the trimmed root.
        var baseUrl = record.CloudOwnerKey[..record.CloudOwnerKey.LastIndexOf('|')];
        var snapshot = CloudJobSnapshotFactory.FromRecord(record, statusLabel, baseUrl);
        // Revision is zeroed so the comparison below sees content only.
        var content = JsonSerializer.Serialize(snapshot with { Revision = 0 });
        var key = Key(record.CloudOwnerKey, record.Id);
        lock (_sync)
        {
            // Returning here also skips the flush and MaybeArchive.
            if (_contents.TryGetValue(key, out var previous) && previous == content)
                return;
            // One more than the larger of the record's and queued revision: record 3, queued 5
            // gives 6.
            record.CloudSnapshotRevision = Math.Max(record.CloudSnapshotRevision,
                _pending.GetValueOrDefault(key)?.Snapshot.Revision ?? 0) + 1;
            _pending[key] = new Pending(record.CloudOwnerKey, baseUrl, snapshot with { Revision = record.CloudSnapshotRevision });
            _contents[key] = content;
            // Saved under the lock so the file matches _pending.
            Save();
        }
        // If a flush is already running this one returns, and the item waits for the next tick.
        _ = FlushAsync();
        MaybeArchive(record, statusLabel);
    }

    private void ApplyLabUploads(JobRecord record)
    {
        lock (_sync)
        {
            // The trailing '|' keeps job "1" from matching keys of job "12".
            var prefix = record.Id + "|"; foreach (var entry in _labUploads)
            {
                if (!entry.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var role = entry.Key[prefix.Length..];
                var current = record.CloudArchiveMaterialAssets.FirstOrDefault(item => string.Equals(item.Role, role, StringComparison.Ordinal));
                if (current is not null)
                {
                    // Same role and URL: nothing changes; a different URL replaces the entry.
                    if (string.Equals(current.Url, entry.Value, StringComparison.Ordinal)) continue;
                    record.CloudArchiveMaterialAssets.Remove(current);
                }
                record.CloudArchiveMaterialAssets.Add(new(role, entry.Value, null));
            }
        }
    }

    /// <summary>把未归档的素材送进 lab 队列。</summary>
    private void EnqueueLabMaterials(JobRecord record)
    {
        try
        {
            // 终态跳过。
            if (record.Status is JobStatus.Completed or JobStatus.Failed) return;
            if (record.CloudMaterialAssets.Count == 0) return;
            // 已归档的角色不重传。
            var archivedRoles = record.CloudArchiveMaterialAssets.Select(item => item.Role).ToHashSet(StringComparer.Ordinal);
            // Only materials with a local path, no archived URL and no lab URL yet.
            var roles = record.CloudMaterialAssets
                .Where(item => !string.IsNullOrWhiteSpace(item.LocalPath) && !archivedRoles.Contains(item.Role) && !IsLabUploaded(record.Id, item.Role))
                .ToList();
            if (roles.Count == 0) return;
            _labMirror.Enqueue(record.Id, _settings().CloudMainAccountId, roles);
        }
        catch (Exception ex) { _log?.Invoke($"lab 素材队列入队失败（{record.Id}）：{ex.Message}"); }
    }

    private bool IsLabUploaded(string jobId, string role)
    {
        lock (_sync) return _labUploads.ContainsKey(jobId + "|" + role);
    }

    /// <summary>lab 队列回调：单张素材传完后写入 <see cref="JobRecord.CloudArchiveMaterialAssets"/> 并触发快照。</summary>
    private void OnLabMaterialUploaded(string jobId, string role, string url)
    {
        try
        {
            // Stored before the lookup, so a later Report of this job still merges it and stops
            // queueing this role.
            lock (_sync) _labUploads[jobId + "|" + role] = url;
            var record = RecordLookup?.Invoke(jobId);
            if (record is null)
            {
                _log?.Invoke($"lab 素材已上传但找不到任务记录：{jobId} / {role}");
                return;
            }
            ApplyLabUploads(record); // merge-set 归档 url
            _persist(record);
            // Falls back to a fixed label when the job has no status detail.
            Report(record, !string.IsNullOrWhiteSpace(record.StatusDetail) ? record.StatusDetail : "lab 素材已归档");
        }
        catch (Exception ex) { _log?.Invoke($"lab 素材回写快照失败（{jobId} / {role}）：{ex.Message}"); }
    }

    private void MaybeArchive(JobRecord record, string statusLabel)
    {
        try
        {
            // Only finished jobs, and only once per record object.
            if (record.Status is not (JobStatus.Completed or JobStatus.Failed) || record.CloudArchiveAttempted)
                return;
            var token = GeneratedArchiveUploader.AssetUploadToken;
            if (string.IsNullOrWhiteSpace(token))
                return;
            lock (_archiveSync)
            {
                // Add fails while an upload for this id is running.
                if (!_archiving.Add(record.Id))
                    return;
                // Set before the upload, so a failed upload is not retried by later reports of
                // this record.
                record.CloudArchiveAttempted = true;
            }
            // Account is read now, before the background work starts.
            var account = _settings().CloudMainAccountId;
            _ = Task.Run(async () =>
            {
                try
                {
                    // 1 MiB instead of 4 MiB is passed while the lab mirror reports busy.
                    var per = _labMirrorBusy() ? 1048576L : 4194304L;
                    var upload = await GeneratedArchiveUploader.UploadAsync(record, token, account, _log, default, per)
                        .ConfigureAwait(false);
                    // Nothing uploaded: no persist and no report.
                    if (upload.ImageUrls.Count == 0 && upload.VideoUrl is null && upload.DiagnosticUrl is null && upload.MaterialAssets.Count == 0)
                        return;
                    // Under _sync so these writes don't interleave with ApplyLabUploads on the
                    // same list.
                    lock (_sync)
                    {
                        if (upload.ImageUrls.Count > 0) record.CloudArchiveImageRefs = upload.ImageUrls.ToList();
                        if (upload.VideoUrl is not null) record.CloudArchiveVideoRef = upload.VideoUrl;
                        if (upload.DiagnosticUrl is not null) record.CloudArchiveDiagnosticRef = upload.DiagnosticUrl;
                        if (upload.MaterialAssets.Count > 0)
                            foreach (var asset in upload.MaterialAssets)
                            {
                                // Upload results replace any entry of the same role, including lab
                                // URLs.
                                var current = record.CloudArchiveMaterialAssets.FirstOrDefault(item => string.Equals(item.Role, asset.Role, StringComparison.Ordinal));
                                if (current is not null) record.CloudArchiveMaterialAssets.Remove(current);
                                record.CloudArchiveMaterialAssets.Add(asset);
                            }
                    }
                    _persist(record);
                    // The new archive references change the content, so a new revision is queued;
                    // MaybeArchive then returns because the record is marked attempted.
                    Report(record, statusLabel);
                }
                catch (Exception ex) { _log?.Invoke("归档上传失败（" + record.Id + "）：" + ex.Message); }
                finally { lock (_archiveSync) _archiving.Remove(record.Id); }
            });
        }
        catch (Exception ex) { _log?.Invoke("归档触发失败（" + record.Id + "）：" + ex.Message); }
    }

    /// <summary>
    /// Callers hold _sync; a failed save is only logged, and the next Save rewrites the whole
    /// queue.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temp file and then moving it over the queue file keeps the old file if the
            // write fails.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_pending.Values));
            File.Move(tmp, _path, true);
        }
        catch (Exception) { _log?.Invoke("任务同步队列暂时无法保存，下次更新会重试。"); }
    }

    /// <summary>立刻尝试把所有待上传汇报送走。</summary>
    public async Task FlushAsync()
    {
        if (!await _sending.WaitAsync(0).ConfigureAwait(false))
            return;
        try
        {
            var settings = _settings();
            var token = settings.CloudSubaccountToken;
            // Only entries of the current owner are sent; others wait until that account is
            // configured again.
            var owner = Owner(settings.CloudBaseUrl, token);
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(token))
                return;
            List<Pending> items;
            lock (_sync)
                items = _pending.Values.Where(x => x.Owner == owner).ToList();
            foreach (var entry in items)
            {
                // Stops if the account changed during the awaits.
                if (Owner(_settings()) != owner) break;
                // A false result leaves the entry queued for a later flush.
                if (await _client.ReportAsync(entry.BaseUrl, token, entry.Snapshot, CancellationToken.None).ConfigureAwait(false))
                    lock (_sync)
                    {
                        var key = Key(owner, entry.Snapshot.JobId);
                        // Removed only if no newer report replaced it during the send: sent
                        // revision 4 with 5 now queued keeps 5.
                        if (_pending.TryGetValue(key, out var current) && current.Snapshot.Revision == entry.Snapshot.Revision)
                            _pending.Remove(key);
                        Save();
                    }
            }
        }
        catch (Exception) { _log?.Invoke("任务同步失败，将自动重试。"); }
        finally { _sending.Release(); }
    }

    /// <summary>
    /// The constructor does not start the lab mirror; this must be called.
    /// </summary>
    public void StartLabMirror() => _labMirror.Start();

    /// <summary>
    /// Does not wait for a running flush or archive task.
    /// </summary>
    public void Dispose() { _timer.Dispose(); _labMirror.Dispose(); }
}
