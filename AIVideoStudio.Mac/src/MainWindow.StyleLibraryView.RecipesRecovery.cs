/*
 * Recovers cloud recipe batches for one style and shows them in a dialog where the user can page
 * through result images and approve, retry or stop the remaining work. The server's batch list is
 * merged with local journal entries, and the buttons are then wired to local functions that share
 * the snapshot, the page counters and the loading and writing flags. Refresh queries the selected
 * batch, builds review controls when its status starts with S, X or F, and renders the current
 * page. Approve, DoRetry and Stop prepare a request, let the user review it, and submit it with an
 * idempotency key; a Conflict or NotFound reply re-queries the batch instead of resubmitting.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// The BatchOperation token is passed to every network call, journal load and the dialog
        /// itself; operation.Check follows the first awaited reads before their results are used.
        /// </summary>
        private async Task RecoverOldRecipeRecordsAsync(StyleLibraryStyle style, string? initial)
        {
            using var operation = new BatchOperation(this, style);
            List<JsonElement> batches;
            var all = await client.RecipeBatchesAsync(operation.Token);
            // Only this style's batches are kept, so the picker never lists batches of other
            // styles.
            batches = all.Where(b => StylingBatch.BelongsToStyle(b, style.StyleId)).ToList();
            operation.Check();
            // The journal is loaded on the thread pool, with the operation token, so file reading
            // stays off the UI thread.
            var local = await Task.Run(RecipeJournal.Load, operation.Token);
            operation.Check();
            foreach (var entry in local.Where(entry => entry.StyleId == style.StyleId))
            {
                // A journal batch the server did not return is added as a placeholder element with
                // status "结果待确认", so a batch known only locally can still be picked; comparing
                // batch_id skips any already present. Example: server [A], journal [A, B] gives
                // [A, B placeholder].
                if (!batches.Any(b => BatchText(b, "batch_id") == entry.BatchId))
                    batches.Add(JsonSerializer.SerializeToElement(new
                    {
                        batch_id = entry.BatchId,
                        style_id = style.StyleId,
                        status = "结果待确认"
                    }));
            }
            // With nothing from either source, no dialog opens; only the status line changes.
            if (batches.Count == 0) { status.Text = "没有旧版完整方案搭配记录。"; return; }
            using var form = new OwnedForm(this, "完整方案搭配记录 · " + style.Name, "StyleRecipeRecordsDialog",
                operation.Token);
            // The initial selection is the style's last recipe batch; FindIndex gives -1 when that
            // batch is not listed, and Math.Max turns it into 0.
            var picker = new ComboBox
            {
                Name = "StyleRecipeRecordPicker",
                ItemsSource = batches.Select(b => ShortId(BatchText(b, "batch_id")) + " · " + BatchText(b, "phase")).ToArray(),
                SelectedIndex = Math.Max(0, batches.FindIndex(b => BatchText(b, "batch_id") == style.LastRecipeBatchId))
            };
            var summary = T("", 14); summary.Name = "StyleRecipeRecordSummary";
            var rows = Col();
            var samples = Col();
            // Entry i pairs sample slot i with the Bitmap it shows, so InvalidatePage can dispose
            // every decoded image and EnsureSnapshotAsync can reuse one.
            var sampleBitmaps = new List<(Image Image, Bitmap Bitmap)>();
            var review = Col();
            var displayed = new HashSet<string>(StringComparer.Ordinal);
            // The actions passed to B are no-ops; the real handlers are attached through Click
            // further down.
            var query = B("刷新 / 续查原任务", "StyleRecipeRecordRefresh", () => Task.CompletedTask);
            var approve = B("放行剩余搭配", "StyleRecipeRecordApprove", () => Task.CompletedTask);
            var retry = B("预检失败项费用", "StyleRecipeRecordRetry", () => Task.CompletedTask);
            var stop = B("停止排队与待放行项", "StyleRecipeRecordStop", () => Task.CompletedTask);
            var confirmRetry = B("确认重试", "StyleRecipeRecordRetryConfirm", () => Task.CompletedTask);
            // The retry confirmation starts hidden, and each completed Refresh hides it again.
            confirmRetry.IsVisible = false;
            var previous = B("上一页", "StyleRecipePrevious", () => Task.CompletedTask);
            var next = B("下一页", "StyleRecipeNext", () => Task.CompletedTask);
            form.Form.Children.Add(picker); form.Form.Children.Add(summary);
            form.Form.Children.Add(query); form.Form.Children.Add(samples); form.Form.Children.Add(rows);
            form.Form.Children.Add(review);
            form.Form.Children.Add(confirmRetry);
            form.Form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { approve, retry, stop } });
            form.Form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { previous, next } });
            // snapshot is the last queried batch JSON, shared by every local function; it stays
            // default until the first query returns.
            JsonElement snapshot = default;
            JsonElement continuation = default;
            // Holds only rows with a nonblank id; rows without an id are shown but never added
            // here.
            var selected = new List<(CheckBox Box, string Id)>();
            // loading blocks overlapping reads. writing blocks refreshes while an approve, retry
            // or stop request is in flight. revision drops results from page loads that have been
            // superseded, and refreshes does the same for refreshes. reload reruns a refresh that
            // was asked for while another read was loading.
            var loading = false; var writing = false; int page = 0; var revision = 0;
            var refreshes = 0; var reload = false;
            string? armed = null;
            // The handlers call local functions declared below; local functions can be used before
            // their declaration.
            query.Click += async (_, _) => await Refresh(); approve.Click += async (_, _) => await Approve();
            stop.Click += async (_, _) => await Stop(); retry.Click += async (_, _) => await Retry();
            confirmRetry.Click += async (_, _) => await DoRetry();
            // Switching batches resets to the first page before the refresh.
            picker.SelectionChanged += async (_, _) => { page = 0; await Refresh(); };
            // Previous stops at page 0; Next has no upper bound here, and Page answers an
            // out-of-range page with a result that carries only the total.
            previous.Click += async (_, _) => { page = Math.Max(0, page - 1); await RenderPageAsync(); };
            next.Click += async (_, _) => { page++; await RenderPageAsync(); };
            // The first refresh runs once the window is open, so its status text lands in a
            // visible dialog.
            form.Window.Opened += async (_, _) => await Refresh();
            // Show returns when the dialog closes; until then the local functions run only through
            // the handlers above.
            await form.Show(new(), null, null, "关闭");
            async Task Refresh()
            {
                // While an approve, retry or stop request is running, refreshes are dropped, not
                // queued.
                if (writing) return;
                // A refresh asked for during another read only sets reload; the finally block
                // reruns Refresh once, so several clicks collapse into one extra refresh.
                if (loading) { reload = true; return; }
                // current numbers this refresh; after each await, a mismatch means a newer refresh
                // has started, and this one drops its result.
                var current = ++refreshes;
                loading = true;
                // A negative SelectedIndex falls back to the first batch; batches is never empty
                // here, because the method returned earlier otherwise.
                var id = batches[picker.SelectedIndex >= 0 ? picker.SelectedIndex : 0]
                    .GetProperty("batch_id").GetString()!;
                selected.Clear();
                rows.Children.Clear(); rows.Children.Add(T("正在读取批次……"));
                summary.Text = QueryingSummary(null);
                try
                {
                    await QueryBatchWithFallbackAsync(id, true);
                    if (current != refreshes) return;
                    var isCurrentStyle = StylingBatch.BelongsToStyle(snapshot, style.StyleId);
                    // Only the first character of status is tested; an empty status yields the
                    // default char and matches none of S, X or F.
                    var status = BatchText(snapshot, "status").FirstOrDefault();
                    StylingBatchConfirmation? confirmation = null;
                    // The or-pattern binds to status alone, so this reads as current style and
                    // status starting with S, X or F.
                    if (isCurrentStyle && status is 'S' or 'X' or 'F')
                    {
                        var local = await Task.Run(RecipeJournal.Load, operation.Token);
                        if (current != refreshes) return;
                        var recoveryKey = StylingBatch.RecipeRequestKey(style, globalStyle, nanaSettings);
                        // The last matching journal entry is used; without one, a confirmation is
                        // built with the recipe request key in both key slots, a zero duration and
                        // auto-confirmed text.
                        confirmation = local.LastOrDefault(entry => entry.BatchId == id)
                            ?? new StylingBatchConfirmation(id, style.StyleId,
                                StylingBatch.ObjectKey(Strip(BatchText(snapshot, "tasks_object_key"))), recoveryKey,
                                recoveryKey, TimeSpan.Zero, "已自动确认",
                                "批次仍在 Cloud；App 已重新打开，后续自动放行时会按 request_key 接管。",
                                DateTimeOffset.Now);
                    }
                    // The review panel is rebuilt from the confirmation and report only when a
                    // confirmation exists; otherwise it is emptied.
                    if (confirmation is not null)
                    {
                        var report = await BuildReportAsync(operation.Token);
                        if (current != refreshes) return;
                        review.Children.Clear();
                        foreach (var control in ShowSetConfirmationControls(confirmation, report))
                            review.Children.Add(control);
                    }
                    else review.Children.Clear();
                    // Every successful query disarms the retry confirmation and invalidates the
                    // page, so the page view is rebuilt from the new snapshot.
                    confirmRetry.IsVisible = false; armed = null;
                    InvalidatePage();
                    await EnsureSnapshotPageAsync();
                }
                catch (Exception error) { summary.Text = error.Message; rows.Children.Clear(); }
                finally { loading = false; if (reload) { reload = false; await Refresh(); } }
            }
            // Without an argument, the current snapshot is paged.
            async Task<PageResult?> Page(JsonElement? source = null)
            {
                source ??= snapshot;
                var candidates = ManifestCandidateCountsForCheck(source.Value);
                // Pages hold three candidates each, sized by the largest candidate count. Example:
                // counts {7, 4} give ceil(7 / 3) = 3 pages, numbered 0 to 2; no counts give 0
                // pages through DefaultIfEmpty.
                var total = (int)Math.Ceiling(candidates.Values.DefaultIfEmpty(0).Max() / 3.0);
                // An out-of-range or empty page returns only the total, with no rows, and callers
                // show the page count or the empty-result text.
                if (page < 0 || total == 0 || page >= total) return new PageResult(total);
                // The server calls take one-based page numbers.
                var pageNumber = page + 1;
                var candidate = await DownloadCandidateManifestAsync(source.Value, pageNumber, false, operation.Token);
                // A missing manifest or an empty page throws, and the caller's catch puts the
                // message into the summary.
                if (candidate is null) throw new InvalidOperationException("批次内容仍未就绪。");
                var pageResult = await client.OutputPageResultAsync(source.Value, pageNumber, operation.Token);
                var rows = CandidatePageRows(candidate.Value, pageResult, source.Value)
                    .Select(_ => new ManifestRecipeRow()).ToArray();
                if (rows.Length == 0) throw new InvalidOperationException("这一页结果无效。");
                return new PageResult(total, pageResult.Count, rows);
            }
            async Task RenderPageAsync()
            {
                // Page rendering is skipped while any read is loading.
                if (loading) return;
                // Invalidating first bumps revision, so any older page load that finishes later
                // discards its result.
                InvalidatePage();
                int current = revision;
                loading = true;
                // The Image slots are captured before all sample children are hidden, so the
                // visible slots can be restored by index.
                var slotsVisible = samples.Children.OfType<Image>().ToList();
                foreach (var child in samples.Children.OfType<Control>()) child.IsVisible = false;
                try
                {
                    var result = await Page();
                    if (current != revision) return;
                    summary.Text = result.Total == 0 ? "尚无可用结果页。" : $"结果页 {page + 1}/{result.Total}";
                    var pageRows = result.Rows ?? Array.Empty<ManifestRecipeRow>();
                    for (int i = 0; i < pageRows.Length; i++)
                    {
                        // The plan number adds the page's start offset. Example: Start 3 and i = 0
                        // give plan 4.
                        Control row = T($"手动审核方案 {result.Start + i + 1}：请直接在搭配组合大图上复核衣服内容、数量和版位是否完整。", 13);
                        if (i < slotsVisible.Count)
                        {
                            slotsVisible[i].IsVisible = true;
                            while (sampleBitmaps.Count <= i) sampleBitmaps.Add((slotsVisible[i], null!));
                            var old = sampleBitmaps[i];
                            if (old.Image != slotsVisible[i])
                                foreach (var child in samples.Children.Cast<Control>().Concat(rows.Children).Where(child => child.IsVisible))
                                    child.IsVisible = false;
                            samples.Children.Add(row);
                        }
                    }
                    // The rows come first; EnsureSnapshotPageAsync then loads the page images
                    // under its own revision check.
                    await EnsureSnapshotPageAsync();
                }
                catch (Exception error) { summary.Text = error.Message; }
                finally { loading = false; }
            }
            void InvalidatePage()
            {
                // Bumping both counters makes every in-flight page or snapshot load discard its
                // result when it resumes.
                revision++; snapshotRevision++;
                foreach (var child in samples.Children.OfType<Control>()) child.IsVisible = false;
                // Cached bitmaps are disposed and the list cleared, so the next page decodes fresh
                // images.
                foreach (var (_, bitmap) in sampleBitmaps) bitmap?.Dispose();
                sampleBitmaps.Clear();
            }
            async Task EnsureSnapshotPageAsync()
            {
                int current = revision;
                // The local snapshotRevision shadows the field, capturing the number this load
                // owns; both it and revision must still match after Page before anything is shown.
                int snapshotRevision = ++this.snapshotRevision;
                loading = true;
                var slotsVisible = samples.Children.OfType<Image>().ToList();
                foreach (var child in samples.Children.OfType<Control>()) child.IsVisible = false;
                try
                {
                    var result = await Page();
                    if (current != revision || snapshotRevision != this.snapshotRevision) return;
                    summary.Text = result.Total == 0 ? "尚无可用结果页。" : $"结果页 {page + 1}/{result.Total}";
                    if (result.Total == 0 || result.Rows is null) return;
                    await EnsureSnapshotAsync(result, slotsVisible);
                }
                catch (Exception error) when (current == revision && snapshotRevision == this.snapshotRevision) { summary.Text = error.Message; }
                finally { loading = false; }
            }
            async Task EnsureSnapshotAsync(PageResult page, IReadOnlyList<Image> slots)
            {
                // Only when the whole page fits are images decoded slot by slot; otherwise
                // ShowSamples handles the page.
                if (!CanFitEntirePage()) ShowSamples(page, slots);
                else for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    {
                        while (sampleBitmaps.Count <= i) sampleBitmaps.Add((slot, null!));
                        var old = sampleBitmaps[i];
                        // Paths are keyed one-based by slot, and a slot without a path is left as
                        // it is.
                        if (!page.Paths.TryGetValue(i + 1, out var path)) continue;
                        // A bitmap already cached for the slot is reused instead of decoded again.
                        if (old.Bitmap is not null)
                        {
                            slot.Source = old.Bitmap; continue;
                        }
                        var decoded = new Bitmap(path);
                        // An image wider than the maximum is scaled by the smaller of the two axis
                        // ratios. Example: with a maximum of 2000, a 4000×3000 image gives
                        // min(0.5, 0.667) = 0.5 and is decoded to width 2000.
                        if (decoded.Size.Width > AppSettings.MaximumMosaicDimensionMaximum &&
                            double.Min(AppSettings.MaximumMosaicDimensionMaximum / decoded.Size.Width,
                                AppSettings.MaximumMosaicDimensionMaximum / decoded.Size.Height) is
                                    { } downloadScale and < 1)
                        {
                            // The file is decoded again at the reduced width, and the full-size
                            // decode is disposed; Math.Max keeps the width at least 1.
                            using var stream = File.OpenRead(path);
                            var bitmap = Bitmap.DecodeToWidth(stream,
                                (int)Math.Max(1, decoded.Size.Width * downloadScale));
                            // The cached pair lets later renders reuse the bitmap and lets
                            // InvalidatePage dispose it.
                            decoded.Dispose(); slot.Source = bitmap; sampleBitmaps[i] = (slot, bitmap);
                        }
                        else
                        {
                            slot.Source = decoded;
                            sampleBitmaps[i] = (slot, decoded);
                        }
                    }
                }
            }
            // check decides whether operation.Check runs after the query.
            async Task QueryBatchWithFallbackAsync(string id, bool check)
            {
                try
                {
                    snapshot = await client.QueryAsync(id, operation.Token);
                    summary.Text = RecipeBatchSummary(snapshot);
                    selected.Clear(); rows.Children.Clear();
                    // Each batch row becomes an unchecked checkbox; only rows with a nonblank id
                    // are added to selected.
                    foreach (var row in BatchRows(snapshot))
                    {
                        var modelId = row.Id;
                        var box = new CheckBox { Content = row.Title + "  " + row.Status, IsVisible = true,
                            IsChecked = false };
                        rows.Children.Add(box);
                        if (string.IsNullOrWhiteSpace(modelId)) continue;
                        selected.Add((box, modelId));
                    }
                    InvalidatePage();
                    if (check) operation.Check();
                }
                catch (ClientException error) when (error.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    var remote = await client.RemoteActiveAsync(operation.Token);
                    var local = await Task.Run(() =>
                        StylingJob.Load(BatchPath(id)), operation.Token);
                    if (check) operation.Check();
                    summary.Text = CaughtUpRecipeBatchSummary(local, remote); rows.Children.Clear();
                    selected.Clear(); continuation = default;
                    InvalidatePage();
                    // The local job status wins over the remote kind, and a remote "none" counts
                    // as S.
                    var visible = local?.Status.ToString() ?? (remote.TryGetProperty("kind", out var kind) ? kind.GetString() : null);
                    if (string.Equals(visible, "none", StringComparison.Ordinal)) visible = "S";
                    // A continuation is built only for a status other than E, S or null.
                    if (visible is not ("E" or "S" or null))
                        continuation = CaughtUpRecipeContinuation(id, remote);
                    // The snapshot is replaced by a synthetic element whose batch_id and style_id
                    // come from the remote active job, not from id.
                    snapshot = JsonSerializer.SerializeToElement(new
                    {
                        active_kind = remote.TryGetProperty("kind", out var activeKind) ? activeKind.GetString() : null,
                        batch_id = remote.TryGetProperty("batch_id", out var activeId) ? activeId.GetString() : null,
                        style_id = remote.TryGetProperty("style_id", out var styleId) ? styleId.GetString() : null,
                        status = visible
                    });
                }
            }
            async Task Approve()
            {
                // Without a batch id in the snapshot, there is nothing to approve, so the method
                // returns quietly.
                if (string.IsNullOrWhiteSpace(BatchText(snapshot, "batch_id"))) return;
                // Only entries of locked whose RunId belongs to this style count; with none, an
                // information dialog is shown.
                var tasks = locked.Where(r => r is not null &&
                    StylingBatch.BelongsToStyle(r.RunId, style.StyleId)).ToArray();
                if (tasks.Length == 0)
                {
                    await form.Ask("放行", "这个批次没有可放行的已知任务。", "知道了"); return;
                }
                // The first confirmation shows the raw JSON of the requested action.
                if (await form.Ask("放行剩余搭配", JsonSerializer.SerializeToElement(new { action = "approve_suspension",
                    batch_id = BatchText(snapshot, "batch_id") }).GetRawText(), "放行", "取消") != "放行") return;
                string? idempotencyKey = null;
                try
                {
                    // The linked token ends with the operation and also after 45 seconds, so
                    // network steps cannot hang the dialog.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
                    cts.CancelAfter(TimeSpan.FromSeconds(45));
                    writing = true;
                    var prepared = await client.PrepareApproveSuspensionAsync(
                        BatchText(snapshot, "batch_id"), BatchText(snapshot, "tasks_object_key"), cts.Token);
                    var document = prepared.Document;
                    idempotencyKey = prepared.Links.apiIdempotencyKey;
                    var identity = prepared.Links.apiConfirmKey;
                    var cost = prepared.Links.costEstimate;
                    // During the user's review, writing is cleared inside form.Enqueue and the
                    // timeout is lifted, so review time does not count; both are restored before
                    // submitting.
                    using (form.Enqueue()) writing = false;
                    cts.CancelAfter(Timeout.InfiniteTimeSpan);
                    var decision = await form.Review("低相似放行", document, "提交放行", "取消");
                    writing = true;
                    cts.CancelAfter(TimeSpan.FromSeconds(45));
                    // Declining returns; the finally block clears writing.
                    if (decision != "提交放行") return;
                    // Submitting carries the prepared confirm key, the idempotency key and the
                    // bundle, with checkReplay set.
                    var response = await client.SubmitConfirmKeyAsync(SubmitConfirmKeyUrl,
                        BatchText(snapshot, "batch_id"), identity, idempotencyKey,
                        prepared.Links.bundle, checkReplay: true, cts.Token);
                    InvalidatePage(); await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                }
                catch (ClientException error) when (error.StatusCode is
                    System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.NotFound)
                {
                    InvalidatePage();
                    await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                    await form.Ask("放行状态已过时",
                        "服务器上的任务已变化。App 已刷新状态；本应用不会补提过时的确认。", "好的");
                }
                finally { writing = false; }
            }
            async Task DoRetry()
            {
                // A retry is refused while this batch is still the active recipe batch.
                if (ActiveRecipeBatchId(remoteActive) == BatchText(snapshot, "batch_id"))
                {
                    await form.Ask("重试和取消", "另一批搭配仍在生成。请等它完成或取消后再试。", "知道了");
                    return;
                }
                if (await form.Ask("预检失败项重跑",
                    "确认后提交服务器：失败项补跑一次，若仍有缺失项会发出缺失项总费用确认；其余结果计费状态不会改变。", "继续", "返回") != "继续")
                    return;
                string? idempotencyKey = null;
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
                    cts.CancelAfter(TimeSpan.FromSeconds(45));
                    writing = true;
                    // If a continuation or retry for this batch is already active, the state is
                    // refreshed and the user is told, with no second submission.
                    if (ActiveRecipeContinuationBatchId(remoteActive) == BatchText(snapshot, "batch_id") ||
                        ActiveRecipeRetryBatchId(remoteActive) == BatchText(snapshot, "batch_id"))
                    {
                        InvalidatePage();
                        await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                        await form.Ask("预检失败项重跑已开始",
                            "这个任务正由另一处确认继续执行。App 已刷新状态；本次没有重复提交。", "知道了");
                        return;
                    }
                    var prepared = await client.PrepareGenerationRetryAsync(
                        BatchText(snapshot, "batch_id"), BatchText(snapshot, "tasks_object_key"), cts.Token);
                    var document = prepared.Document;
                    idempotencyKey = prepared.Links.apiIdempotencyKey;
                    // The identity comes from the prepared document's identity_signature.
                    var identity = BatchText(document, "identity_signature");
                    var cost = JsonSerializer.SerializeToElement(prepared.Links.costEstimate);
                    using (form.Enqueue()) writing = false;
                    cts.CancelAfter(Timeout.InfiniteTimeSpan);
                    var decision = await form.Review("预检失败项重跑", document, "继续", "取消");
                    writing = true;
                    cts.CancelAfter(TimeSpan.FromSeconds(45));
                    if (decision != "继续")
                        return;
                    var response = await client.SubmitGenerationRetryAsync(SubmitGenerationRetryUrl,
                        BatchText(snapshot, "batch_id"), identity, idempotencyKey,
                        prepared.Links.bundle, checkReplay: true, cts.Token);
                    // Reads the last ';' part of the first "lifecycle:" entry in the document's
                    // jobs list. Example: "x, lifecycle:queued;running" gives "running"; with no
                    // such entry, the value is "".
                    var state = BatchText(prepared.Document, "jobs").Split(',', StringSplitOptions.TrimEntries)
                        .FirstOrDefault(part => part.StartsWith("lifecycle:")) is { } values
                            ? values.Split(';', StringSplitOptions.TrimEntries).LastOrDefault() : "";
                    // The code waits for a continuation that matches the accepted input, resumes
                    // generation, then records what the active query observed.
                    await WaitForGenerationContinuationAsync(ActiveRecipeBatchId, QueryActiveAsync,
                        validateContinuation: active => ValidGenerationContinuation(
                            prepared.AcceptedInput, active));
                    await EnsureRecipeGenerationResumedAsync();
                    var observed = await QueryActiveAsync();
                    write(GenerationRetryAcceptedResult(prepared.AcceptedInput, observed,
                        BatchText(snapshot, "batch_id")));
                    // When the active state reports offline, the method ends without the notice
                    // and without a re-query.
                    if (observed.TryGetProperty("offline", out var offline) && offline.GetBoolean()) return;
                    await form.Ask("预检失败项重跑已开始",
                        "Cloud 已为失败项发出一次重跑；只在服务器有结果退回时整组收费。", "知道了");
                    InvalidatePage(); await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                }
                catch (ClientException error) when (error.StatusCode is
                    System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.NotFound)
                {
                    InvalidatePage();
                    await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                    await form.Ask("重跑状态已过时",
                        "服务器上的失败项或余额已变化。App 已刷新状态；本应用不会补提过时的确认。",
                        "好的");
                }
                finally { writing = false; }
            }
            async Task Stop()
            {
                // As in Approve, a snapshot without a batch id ends the method quietly, and the
                // first prompt shows the action JSON.
                if (string.IsNullOrWhiteSpace(BatchText(snapshot, "batch_id"))) return;
                if (await form.Ask("停止剩余搭配", JsonSerializer.SerializeToElement(new { action = "stop",
                    batch_id = BatchText(snapshot, "batch_id") }).GetRawText(), "停止", "取消") != "停止") return;
                string? idempotencyKey = null;
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
                    cts.CancelAfter(TimeSpan.FromSeconds(45));
                    var prepared = await client.PrepareStopAsync(
                        BatchText(snapshot, "batch_id"), BatchText(snapshot, "tasks_object_key"), cts.Token);
                    var document = prepared.Document;
                    idempotencyKey = prepared.Links.apiIdempotencyKey;
                    using (form.Enqueue()) writing = false;
                    cts.CancelAfter(Timeout.InfiniteTimeSpan);
                    var decision = await form.Review("逐项停止计费", document, "停止计费", "取消");
                    writing = true;
                    cts.CancelAfter(TimeSpan.FromSeconds(45));
                    if (decision != "停止计费") return;
                    // The stop request is confirmed with the document's identity_signature and the
                    // prepared idempotency key, with checkReplay set.
                    var response = await client.SubmitConfirmKeyAsync(SubmitConfirmKeyUrl,
                        BatchText(snapshot, "batch_id"), BatchText(document, "identity_signature"),
                        idempotencyKey, prepared.Links.bundle, checkReplay: true, cts.Token);
                    InvalidatePage(); await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                }
                catch (ClientException error) when (error.StatusCode is
                    System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.NotFound)
                {
                    // A Conflict or NotFound reply re-queries the batch and tells the user that
                    // the stale stop is not resent.
                    InvalidatePage();
                    await QueryBatchWithFallbackAsync(BatchText(snapshot, "batch_id"), true);
                    await form.Ask("停止状态已过时",
                        "服务器上的任务或余额已变化。App 已刷新状态；本应用不会补提过时的确认。", "知道了");
                }
                finally { writing = false; }
            }
        }
    }
}
