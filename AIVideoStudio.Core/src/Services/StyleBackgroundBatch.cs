/*
 * Runs a resumable batch that turns chosen style photos into generated background plates and
 * uploads them to the cloud style library, keeping progress in a JSON record under the batch
 * directory. Every public operation goes through OwnAsync, which takes a per-record gate without
 * waiting, reloads the record from disk and then runs the work. StartAsync checks and claims the
 * sources, copies them locally and hands off to RunRemainingAsync, which generates and uploads
 * each unfinished item. ContinueAsync reclaims unstarted items and resumes. Save rewrites the
 * record and raises Changed after each state step, and claims for items that never began
 * generating are released when a run ends.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SkiaSharp;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed class StyleBackgroundBatch
{
    /// <summary>
    /// Static and keyed by the full record path, so two instances over the same directory exclude
    /// each other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private readonly CloudStyleLibraryClient client;
    private readonly string root;
    private readonly string styleId;
    private readonly Func<StyleBackgroundWorkItem, CancellationToken, Task<string>> generate;
    private readonly Action? owns;
    private readonly Action<string>? log;
    private string StatePath => Path.Combine(root, "background-batch.json");
    public bool Running { get; private set; }
    public List<StyleBackgroundWorkItem> Items { get; private set; } = new();
    public string Status { get; private set; } = "";
    public StyleLibraryStyle? UpdatedStyle { get; private set; }
    public event Action? Changed;

    public StyleBackgroundBatch(CloudStyleLibraryClient client, string styleId, string directory, Func<StyleBackgroundWorkItem, CancellationToken, Task<string>> generate, Action? owns = null, Action<string>? log = null)
    {
        // Restore runs here, so a corrupt or mismatched record throws from the constructor rather
        // than on first use.
        this.client = client; this.styleId = styleId; this.root = Path.GetFullPath(directory); this.generate = generate; this.owns = owns; this.log = log; Restore();
    }

    /// <summary>
    /// Uses an ordinal prefix test against root plus a separator, so only strict descendants pass;
    /// with root C:\w, the path C:\wx\a fails because the prefix checked is C:\w\.
    /// </summary>
    private bool Owned(string path)
    {
        var fullRoot = Path.GetFullPath(root); var full = Path.GetFullPath(path);
        return full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
    /// <summary>
    /// Cancellation is tested first, then the optional owns callback runs, so any exception it
    /// throws stops the work at this checkpoint.
    /// </summary>
    private void Check(CancellationToken token) { token.ThrowIfCancellationRequested(); owns?.Invoke(); }
    private void Restore()
    {
        if (!File.Exists(StatePath)) { Items = new List<StyleBackgroundWorkItem>(); return; }
        var saved = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(StatePath)) ?? throw new IOException("背景批次记录损坏。");
        // A record that belongs to another style, has more than 20 items, has an id that is not in
        // Guid "N" form, or has any path outside root is rejected rather than repaired.
        if (saved.StyleId != styleId || saved.Items.Count > 20 || saved.Items.Any(x => !Guid.TryParseExact(x.BackgroundId, "N", out _) || !Owned(x.SourcePath) || !Owned(x.OutputPath) || x.GeneratedPath != null && !Owned(x.GeneratedPath)))
            throw new IOException("背景批次记录与当前工作区不匹配。");
        Items = saved.Items;
    }
    private void Save()
    {
        // The record is written to a uniquely named temp file and then moved over the old one, so
        // a failed write leaves the previous record intact; the finally deletes the temp only if
        // the move did not happen.
        Directory.CreateDirectory(root); var temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(new Snapshot(styleId, Items))); File.Move(temp, StatePath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Listener failures are only logged, so a UI handler cannot turn a save that already
        // reached disk into an error.
        try { Changed?.Invoke(); } catch (Exception ex) { log?.Invoke("背景进度显示失败：" + ex.Message); }
    }
    private async Task OwnAsync(Func<Task> work, CancellationToken token)
    {
        var gate = Gates.GetOrAdd(StatePath, _ => new SemaphoreSlim(1, 1));
        // A zero timeout fails fast instead of queueing, so a second submit for the same record
        // throws at once.
        if (!await gate.WaitAsync(0, token).ConfigureAwait(false))
            throw new InvalidOperationException("这个风格的背景批次正在处理，请勿重复提交。");
        // Restore runs inside the gate, so each operation starts from the on-disk record,
        // including changes saved by another instance.
        try { Check(token); Restore(); Running = true; await work().ConfigureAwait(false); }
        finally { Running = false; gate.Release(); Changed?.Invoke(); }
    }
    public Task StartAsync(IReadOnlyList<StyleLibraryPhoto> selected, CancellationToken token) => OwnAsync(async () =>
    {
        // A new batch replaces Items wholesale, so it is refused while any earlier item is
        // unfinished.
        if (Items.Any(x => !x.Completed)) throw new InvalidOperationException("上次批次还有未完成记录，请先继续原批次或重试保存。");
        if (selected.Count == 0) throw new InvalidOperationException("请选择尚未抽取的来源照片。");
        var style = await client.GetAsync(styleId, token).ConfigureAwait(false); Check(token); UpdatedStyle = style;
        var extracted = StyleBackgroundBatch.BackgroundsFor(style).Select(x => x.PhotoId).ToHashSet(StringComparer.Ordinal);
        // Selections are deduplicated by photo id, and photos that already have a background are
        // dropped; each remaining photo must still match the cloud copy by id and hash.
        var unused = selected.DistinctBy(x => x.PhotoId).Where(x => !extracted.Contains(x.PhotoId)).ToArray();
        foreach (var photo in unused)
            if (!style.Photos.Any(x => x.PhotoId == photo.PhotoId && x.Sha256.Equals(photo.Sha256, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("来源照片已变化，请刷新背景管理后再确认费用。");
        // Example: 17 existing backgrounds leave room for 3, so selecting 4 unused photos throws.
        if (unused.Length > Math.Max(0, 20 - StyleBackgroundBatch.BackgroundsFor(style).Count)) throw new InvalidOperationException("每个风格最多 20 张背景，请减少选择。");
        if (unused.Length == 0) { Status = "所选照片均已抽取，未提交生成或扣费。"; return; }
        var requests = unused.Select(x => new StyleBackgroundClaimItem(x.PhotoId, Guid.NewGuid().ToString("N"))).ToArray();
        bool accepted = false;
        try
        {
            var claim = await client.ClaimBackgroundsAsync(styleId, requests, token).ConfigureAwait(false); Check(token);
            // A null claim grants every request; otherwise only granted photo ids go forward, and
            // the server's own BackgroundLimit is checked next.
            var granted = claim == null ? null : claim.Granted.ToHashSet(StringComparer.Ordinal);
            var effective = requests.Where(x => granted == null || granted.Contains(x.PhotoId)).ToArray();
            if (claim != null && effective.Length > Math.Max(0, claim.BackgroundLimit - StyleBackgroundBatch.BackgroundsFor(style).Count)) throw new InvalidOperationException("云端背景容量已变化，请刷新后再确认。");
            if (effective.Length == 0) { Status = "所选来源已被其他客户端占用，未提交生成或扣费。"; return; }
            var items = new List<StyleBackgroundWorkItem>();
            foreach (var request in effective)
            {
                var photo = unused.Single(x => x.PhotoId == request.PhotoId);
                var source = await client.PhotoAsync(styleId, photo, false, token).ConfigureAwait(false);
                Check(token);
                if (!FileFingerprint.Sha256(source).Equals(photo.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("背景来源照片校验失败。");
                // Each source is copied under sources with the new background id as its name and
                // overwrite off; RunRemainingAsync rehashes this copy before generating.
                var sourceCopy = Path.Combine(root, "sources", request.BackgroundId + Path.GetExtension(source));
                Directory.CreateDirectory(Path.GetDirectoryName(sourceCopy)!);
                File.Copy(source, sourceCopy, false);
                items.Add(new StyleBackgroundWorkItem { BackgroundId = request.BackgroundId, PhotoId = photo.PhotoId, SourceSha256 = photo.Sha256, SourcePath = sourceCopy, OutputPath = Path.Combine(root, "outputs", request.BackgroundId + ".jpg") });
            }
            // accepted becomes true only after the item list is saved; any earlier exception
            // reaches the finally, which releases every requested claim.
            Check(token); Items = items; Save(); accepted = true;
            await RunRemainingAsync(token).ConfigureAwait(false);
        }
        finally { if (!accepted) await ReleaseAsync(requests.Select(x => x.BackgroundId).ToArray()).ConfigureAwait(false); }
    }, token);
    public Task ContinueAsync(CancellationToken token) => OwnAsync(async () =>
    {
        // Only items that never began generating are reclaimed; started items go straight to
        // RunRemainingAsync with their original background ids.
        var unstarted = Items.Where(x => !x.Completed && !x.GenerationStarted).ToArray();
        if (unstarted.Length > 0)
        {
            var style = await client.GetAsync(styleId, token).ConfigureAwait(false); Check(token); UpdatedStyle = style;
            foreach (var item in unstarted)
            {
                // A photo that already has a background is skipped, but a changed cloud hash on
                // any other unstarted item stops the whole continue.
                if (StyleBackgroundBatch.BackgroundsFor(style).Any(x => x.PhotoId == item.PhotoId)) { item.Skipped = true; item.Status = "其他客户端已抽取，未提交生成"; continue; }
                if (!style.Photos.Any(x => x.PhotoId == item.PhotoId && x.Sha256.Equals(item.SourceSha256, StringComparison.OrdinalIgnoreCase))) throw new IOException("未开始项的来源已变化，请取消未开始项后重新选择。");
            }
            var requests = unstarted.Where(x => !x.Completed).Select(x => new StyleBackgroundClaimItem(x.PhotoId, x.BackgroundId)).ToArray();
            bool accepted = false;
            try
            {
                var claim = await client.ClaimBackgroundsAsync(styleId, requests, token).ConfigureAwait(false); Check(token);
                // Unlike StartAsync, a partial grant is not accepted: any refused photo aborts the
                // continue and releases all requested claims.
                if (claim != null && requests.Any(x => !claim.Granted.Contains(x.PhotoId))) throw new InvalidOperationException("有来源正被其他客户端占用，未提交新的生成，请稍后继续。");
                accepted = true;
            }
            finally { if (!accepted) await ReleaseAsync(requests.Select(x => x.BackgroundId).ToArray()).ConfigureAwait(false); }
            Save();
        }
        await RunRemainingAsync(token).ConfigureAwait(false);
    }, token);
    public Task SkipUnstartedAsync(CancellationToken token) => OwnAsync(async () =>
    {
        // Items already generating keep their claims; only unstarted ones are marked skipped,
        // saved and then released.
        var items = Items.Where(x => !x.Completed && !x.GenerationStarted).ToArray();
        foreach (var item in items) { item.Skipped = true; item.Status = "已取消未开始项，未提交生成"; }
        Save(); await ReleaseAsync(items.Select(x => x.BackgroundId).ToArray()).ConfigureAwait(false);
    }, token);
    public Task RetrySaveAsync(string backgroundId, CancellationToken token) => OwnAsync(async () =>
    {
        // Single throws when the id is not in the batch.
        var item = Items.Single(x => x.BackgroundId == backgroundId);
        if (item.Saved) return;
        if (item.GeneratedPath == null || !File.Exists(item.GeneratedPath)) throw new InvalidOperationException("没有已生成的本机背景，不能仅重试保存。");
        Check(token); await UploadAsync(item, token).ConfigureAwait(false);
        Status = $"本批已保存 {Items.Count(x => x.Saved)}/{Items.Count} 张；未完成项可继续原批次或重试保存。";
        Save();
    }, token);
    private async Task RunRemainingAsync(CancellationToken token)
    {
        // The finally releases claims for items that never started and then saves, whether the
        // loop finishes, breaks or throws.
        try
        {
            foreach (var item in Items.Where(x => !x.Completed))
            {
                Check(token); item.Error = "";
                // Cancellation saves the item and rethrows; a rejected price clears
                // GenerationStarted, so the claim is released, and stops the loop; other errors
                // are recorded and the loop goes on unless Fatal matches.
                try
                {
                    // An existing generated file is reused, so a retried item goes straight to
                    // upload without calling the model again.
                    if (item.GeneratedPath == null || !File.Exists(item.GeneratedPath))
                    {
                        // The local copy is rehashed in case it changed after StartAsync checked
                        // it.
                        if (!Owned(item.SourcePath) || !FileFingerprint.Sha256(item.SourcePath).Equals(item.SourceSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("来源副本已变化，未调用模型。");
                        // GenerationStarted is saved before generate runs, so after a crash or a
                        // stop the item counts as started and its claim is kept rather than
                        // released.
                        item.GenerationStarted = true; item.Status = "正在抽取 / 获取原结果…"; Status = item.Status; Save();
                        Directory.CreateDirectory(Path.GetDirectoryName(item.OutputPath)!);
                        var generated = await generate(item, token).ConfigureAwait(false);
                        // The generator's result must be an existing file inside root before it is
                        // recorded.
                        if (!Owned(generated) || !File.Exists(generated)) throw new IOException("背景生成没有返回本批次的有效文件。");
                        item.GeneratedPath = generated; item.Status = "已生成，等待保存"; Save(); Check(token);
                    }
                    await UploadAsync(item, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { item.Status = "已停止等待，保留原编号供继续获取"; Save(); throw; }
                catch (ImagePriceRejectedException ex) { item.GenerationStarted = false; item.Error = ex.Message; item.Status = "报价变化，未提交生成"; Save(); break; }
                catch (Exception ex) { item.Error = ex.Message; item.Status = item.GeneratedPath == null ? "生成 / 结算待确认或失败" : "已生成，保存失败"; Save(); if (Fatal(ex)) break; }
            }
            Status = $"本批已保存 {Items.Count(x => x.Saved)}/{Items.Count} 张；未完成项可继续原批次或重试保存。";
        }
        finally { await ReleaseAsync(Items.Where(x => !x.GenerationStarted).Select(x => x.BackgroundId).ToArray()).ConfigureAwait(false); Save(); }
    }
    private async Task UploadAsync(StyleBackgroundWorkItem item, CancellationToken token)
    {
        Check(token); item.Status = "正在保存背景…"; Save();
        // The upload plate is built next to the generated file under a per-item name, with 2048 as
        // the size argument.
        string uploadPath = ImageCompressor.PrepareBackgroundPlate(item.GeneratedPath!, Path.Combine(Path.GetDirectoryName(item.GeneratedPath!)!, "background-2k-" + item.BackgroundId), 2048, log);
        try
        {
            var updated = await client.UploadBackgroundAsync(styleId, item.BackgroundId, item.PhotoId, item.SourceSha256, uploadPath, true, token).ConfigureAwait(false);
            // Saved is set only after the upload returns, so a failed upload leaves the item open
            // for RetrySaveAsync.
            Check(token); UpdatedStyle = updated; item.Saved = true; item.Error = ""; item.Status = "已保存"; Save();
        }
        finally { try { if (File.Exists(uploadPath)) File.Delete(uploadPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log?.Invoke("背景上传临时文件清理未完成：" + ex.Message); } }
    }
    private async Task ReleaseAsync(IReadOnlyList<string> ids)
    {
        // CancellationToken.None lets the release run even when the caller's token is already
        // cancelled; failures are logged rather than thrown, so they never hide the error that
        // caused the release.
        try { await client.ReleaseBackgroundClaimsAsync(styleId, ids, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { log?.Invoke("背景占用释放未完成：" + ex.Message); }
    }
    public static IReadOnlyList<StyleBackground> BackgroundsFor(StyleLibraryStyle style)
    {
        // Merges the list with the single Background and keeps the first entry per id; when
        // Background is set, only its id is marked Active. Example: list [A, B] with Background B
        // gives A inactive and B active.
        return (style.Backgrounds ?? Array.Empty<StyleBackground>())
            .Concat(style.Background == null ? Array.Empty<StyleBackground>() : new[] { style.Background })
            .DistinctBy(x => x.BackgroundId)
            .Select(x => style.Background == null ? x : x with { Active = x.BackgroundId == style.Background.BackgroundId })
            .ToArray();
    }
    public void ObserveStyle(StyleLibraryStyle style)
    {
        // Rejects a style with a different id before storing it and notifying listeners.
        if (style.StyleId != styleId) throw new ArgumentException("背景风格不匹配。");
        UpdatedStyle = style; Changed?.Invoke();
    }
    /// <summary>
    /// Decides from the message text alone, case-insensitively, whether the rest of the batch
    /// should stop.
    /// </summary>
    private static bool Fatal(Exception ex) => new[] { "余额", "额度", "授权", "未登录", "insufficient", "billing" }.Any(x => ex.Message.Contains(x, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// StyleId is stored with the items so Restore can reject another style's record.
    /// </summary>
    private sealed record Snapshot(string StyleId, List<StyleBackgroundWorkItem> Items);
}
