/*
 * Runs the style library's detail pane, menu and batch actions. Small predicates check that a
 * style, photo or detail version is still the one on screen. Thin wrappers close a flyout and pass
 * an async action to Run. ApplyStyleBatch and AnalyzeStyleMatches each hold a BatchOperation,
 * check it after every await, and show errors in status only while that operation is current.
 * StartClientBoardEntriesAsync validates a whole colour selection, registers every board, then
 * fetches originals and runs the boards; FailClientBatchJob ends boards that never reached
 * execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Runs three checks in order: token cancellation, then Check(), then the caller's
        /// predicate. A false predicate is raised as OperationCanceledException with the same
        /// token, so a stale view is caught like a cancellation.
        /// </summary>
        private void ThrowIfStale(CancellationToken token, Func<bool> current)
        {
            token.ThrowIfCancellationRequested();
            Check();
            if (!current()) throw new OperationCanceledException(token);
        }
        /// <summary>
        /// Compares the row's batch_id text with ordinal string equality.
        /// </summary>
        private static bool SameBatch(JsonElement row, string id) => BatchText(row, "batch_id") == id;
        private static bool ActiveForStyle(JobRecord job, string styleId)
        {
            // The `is` pattern binds tighter than &&, so this means "same source style and a state
            // of READY, RUNNING or UNKNOWN". StartClientBoardEntriesAsync refuses a new batch for
            // these same three states.
            return job.ClientBoard.Batch.SourceStyleId == styleId && ClientBoardBatchHistory.State(job) is "READY" or "RUNNING" or "UNKNOWN";
        }
        private static bool MatchesRowColor(JsonElement row, JobRecord job)
        {
            // The selection is built only to compare colours, so it carries an empty source list.
            return ClientBoardBatchHistory.MatchesColor(new ClientBoardBatchSelection(GroupStyleSelection.Id(row), BatchText(row, "garment_id"), BatchText(row, "name"), GroupStyleSelection.Color(row), Array.Empty<string>()), job);
        }
        private static bool FailedInSelection(JobRecord job, string[]? selection)
        {
            // A null selection accepts every FAILED job; otherwise the job's SelectionId must
            // appear in it, compared ordinally.
            return ClientBoardBatchHistory.State(job) == "FAILED" && (selection == null || selection.Contains(job.ClientBoard.Batch.SelectionId, StringComparer.Ordinal));
        }
        private static bool SameModel(LibraryModel candidate, string modelId, ClientBoardJobSpec spec)
        {
            // Needs the same model id and a SHA-256 that matches the spec's, ignoring letter case.
            return candidate.ModelId == modelId && candidate.Sha256.Equals(spec.ModelSha256, StringComparison.OrdinalIgnoreCase);
        }
        private static bool OtherModel(JobRecord job, string modelId, ClientBoardJobSpec spec)
        {
            // True when either the job's model id or its recorded hash differs from the spec.
            return job.ClientBoard.ModelId != modelId || job.ClientBoard.ModelSha256 != spec.ModelSha256;
        }
        private static bool SelectedRow(JsonElement row, HashSet<string> ids) => ids.Contains(GroupStyleSelection.Id(row));
        /// <summary>
        /// Uses reference identity, so an updated copy of the same style fails this check, and the
        /// captured detailVersion must also still match. StyleSelected below compares only StyleId,
        /// so it survives a refreshed style object.
        /// </summary>
        private bool StyleVersionCurrent(StyleLibraryStyle style, int version) => Owns() && ReferenceEquals(selected, style) && detailVersion == version;
        private void SetStatusIfCurrent(StyleLibraryStyle style, int version, string text)
        {
            if (StyleVersionCurrent(style, version)) status.Text = text;
        }
        /// <summary>
        /// Matches against the photoId field, which SelectPhoto sets.
        /// </summary>
        private bool IsCurrentPhoto(StyleLibraryPhoto photo) => photo.PhotoId == photoId;
        private bool StyleSelected(StyleLibraryStyle style) => Owns() && selected?.StyleId == style.StyleId;
        private Task<string> LoadPhoto(StyleLibraryStyle style, StyleLibraryPhoto photo, CancellationToken ct) => client.PhotoAsync(style.StyleId, photo, false, ct);
        private Task<string> LoadThumbnail(StyleLibraryStyle style, StyleLibraryPhoto photo, CancellationToken ct) => client.ThumbnailAsync(style.StyleId, photo, ct);
        /// <summary>
        /// The full photo is fetched only when the preview asks for this entry.
        /// </summary>
        private ImagePreviewEntry PreviewEntry(StyleLibraryStyle style, StyleLibraryPhoto photo) => new(style.Name, ct => client.PhotoAsync(style.StyleId, photo, false, ct));
        private Task SelectPhoto(StyleLibraryStyle style, StyleLibraryPhoto photo)
        {
            Check();
            // Selecting the photo that is already shown does not redraw the detail.
            if (photoId == photo.PhotoId) return Task.CompletedTask;
            photoId = photo.PhotoId;
            ShowDetail(style);
            return Task.CompletedTask;
        }
        /// <summary>
        /// These wrappers pass null as Run's second argument. AttachOriginalOpener and RecoverJob
        /// pass a staleness predicate there instead.
        /// </summary>
        private Task PaidSampleFromDetail(StyleLibraryStyle style) => Run(() => ConfirmPaidExtractionAsync(style, true, 5), null);
        /// <summary>
        /// Passes a default JsonElement, whose ValueKind is Undefined, so ApplyStyleBatch treats
        /// this run as not coming from a match report.
        /// </summary>
        private Task IntrinsicGradeBatch(StyleLibraryStyle style) => Run(() => ApplyStyleBatch(style, default, "intrinsic_grade", "ALL", null), null);
        private Task AnalyzeMatchesFromDetail(StyleLibraryStyle style) => Run(() => AnalyzeStyleMatches(style), null);
        private Task ManageCoverFromDetail(StyleLibraryStyle style) => Run(() => PublicCover(style), null);
        private Task ShowBackgroundsFromDetail(StyleLibraryStyle style) => Run(() => ShowBackgroundManager(style), null);
        private Task ShowFixedMakeupFromDetail(StyleLibraryStyle style) => Run(() => EditStyleMakeupAsync(style), null);
        private Task EditPhotoScopeFromDetail(StyleLibraryStyle style, StyleLibraryPhoto photo) => Run(() => CollectPhotoRolesAsync(style, photo), null);
        /// <summary>
        /// Each menu action hides the flyout before Run starts, so the menu closes even if the
        /// action opens a dialog or fails.
        /// </summary>
        private Task ShowMatchesFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => OpenMatchReport(style), null); }
        private Task EditPolicyFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => EditPolicy(style), null); }
        private Task EditStyleFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => EditStyle(style), null); }
        private Task PaidModelFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => ConfirmPaidExtractionAsync(style, false, 5), null); }
        private Task PaidWorkFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => ConfirmPaidExtractionAsync(style, true, 4), null); }
        private Task RecipeRecordsFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => RecoverOldRecipeRecordsAsync(style, null), null); }
        private Task ChangeTrashFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => ChangeTrash(style), null); }
        private Task SetFullHeroFromMenu(StyleLibraryStyle style, StyleLibraryPhoto? photo, int version, Flyout more)
        {
            more.Hide();
            return Run(async () =>
            {
                // A null photo or a detail that has changed ends the action before any request is
                // made. The check is repeated after the await, because the user may move on while
                // SetHeroAsync runs.
                if (photo == null || !DetailCurrent(style, photo, version)) return;
                var detail = await client.SetHeroAsync(style.StyleId, photo.PhotoId, "full", lifetime.Token);
                Check();
                if (!DetailCurrent(style, photo, version)) return;
                // Update comes before ShowDetail, the same order RecoverJob uses.
                Update(detail); ShowDetail(detail);
            }, null);
        }
        private void AttachOriginalOpener(Control target, StyleLibraryStyle style, StyleLibraryPhoto photo, int version)
        {
            // Captured by both handlers, so a second tap or key press during a load is ignored
            // until the finally block clears it.
            var opening = false;
            async Task open()
            {
                if (opening || !DetailCurrent(style, photo, version)) return;
                opening = true;
                try
                {
                    var path = await client.PhotoAsync(style.StyleId, photo, false, lifetime.Token);
                    Check();
                    // Decoding the file once and disposing it at once makes an unreadable image
                    // throw before any preview or opener sees the path.
                    using (new Bitmap(path)) { }
                    Check();
                    if (!DetailCurrent(style, photo, version)) return;
                    // When the host window supplies an opener, it gets the local path and the
                    // built-in preview is skipped.
                    if (owner.StyleLibraryOriginalOpener is { } opener) { opener(path); return; }
                    var entries = style.Photos.Select(p => PreviewEntry(style, p)).ToArray();
                    var index = style.Photos.ToList().FindIndex(p => p.PhotoId == photo.PhotoId);
                    // The preview lists every photo of the style, starts at the tapped one, and
                    // stays valid while a style with that StyleId is selected.
                    await owner.ShowImagePreviewAsync(entries, index, () => StyleSelected(style), null);
                }
                finally { opening = false; }
            }
            // Gives Run a predicate that reports when this detail is no longer current.
            Task run() => Run(open, () => !DetailCurrent(style, photo, version));
            // Marking the tap handled keeps it from bubbling to parent controls.
            target.Tapped += async (_, args) => { args.Handled = true; await run(); };
            target.KeyDown += async (_, args) =>
            {
                // Only Enter or Space that no other handler has taken opens the original, so the
                // control also works from the keyboard.
                if (args.Key is Key.Enter or Key.Space && !args.Handled)
                {
                    args.Handled = true;
                    await run();
                }
            };
        }
        private void UpdateStickyDetail(int version, ScrollViewer detailScroll, Image original, StackPanel left, TranslateTransform sticky)
        {
            // A callback from an older detail, or one that runs before the grid exists, changes
            // nothing.
            if (version != detailVersion || detailGrid == null) return;
            // origin.Y is the grid's top relative to the scroll viewer; it goes negative once the
            // grid scrolls above the viewport.
            if (detailGrid.TranslatePoint(default, detailScroll) is not { } origin) return;
            var top = origin.Y;
            // top + Offset.Y is roughly the grid's position inside the scrolled content, so the
            // height is the viewport height below that point, clamped to 120–440. Example:
            // viewport 500 and grid at 200 give 300; viewport 800 and grid at 100 give 700,
            // clamped to 440.
            var height = Math.Clamp(detailScroll.Viewport.Height - (top + detailScroll.Offset.Y), 120, 440);
            // Skipped before layout, while the viewport height is 0. Changes of 1 or less are
            // ignored to avoid layout loops.
            if (detailScroll.Viewport.Height > 0 && Math.Abs(original.Height - height) > 1) original.Height = height;
            // In windows narrower than 1000 the left column does not follow the scroll. Otherwise
            // it moves by the scrolled distance, stopping where it meets the grid's bottom.
            // Example: top -300, grid 1200 and left 800 give min(300, 400) = 300.
            var offset = Root.Bounds.Width < 1000 ? 0 : Math.Clamp(-top, 0, Math.Max(0, detailGrid.Bounds.Height - left.Bounds.Height));
            if (Math.Abs(sticky.Y - offset) > 0.1) sticky.Y = offset;
        }
        private Task PaidModelFromSummary(StyleLibraryStyle style) => Run(() => ConfirmPaidExtractionAsync(style, false, 5), null);
        private Task EditSummaryFromDetail(StyleLibraryStyle style) => Run(() => EditSummary(style), null);
        private Task RecoverJob(StyleLibraryStyle style, StyleLibraryPhoto photo, int version, string job)
        {
            return Run(async () =>
            {
                // The same check runs before and after RecoverAsync, so an answer for a detail
                // that was left is dropped.
                if (!DetailCurrent(style, photo, version)) return;
                var detail = await client.RecoverAsync(style.StyleId, job, lifetime.Token);
                Check();
                if (!DetailCurrent(style, photo, version)) return;
                Update(detail); ShowDetail(detail);
                status.Text = "已查询原任务。";
            }, () => !DetailCurrent(style, photo, version));
        }
        /// <summary>
        /// Batch outfits of a style for a garment group (the detail's 批量搭配, or a match report's
        /// filtered colours): ConfigureBatchAsync (MainWindow.StyleLibraryView.cs; the fuller of its
        /// two copies, ConfigureBatch in MainWindow.StyleLibrary.cs keeps its form open on 下一步)
        /// picks group, person and policy, the free preview is
        /// reviewed in ReviewBatch, and the chosen colours run as local client-board jobs.
        /// </summary>
        private async Task ApplyStyleBatch(StyleLibraryStyle style, JsonElement report, string metric, string grade, BatchOperation? reportOperation)
        {
            // Only one batch operation at a time, unless the match report hands over its own.
            if (reportOperation is null && (busy || dialogs.Count != 0 || batchOperation != null)) return;
            // An operation passed in by the match report belongs to the caller and is not disposed
            // here; see the finally block.
            var operation = reportOperation ?? new BatchOperation(this, style);
            try
            {
                // Only a JSON object counts as a report; the default element used by
                // IntrinsicGradeBatch does not.
                var fromReport = report.ValueKind == JsonValueKind.Object;
                var groups = await batchGarments.ListAsync("garment-groups", operation.Token);
                operation.Check();
                // From a report, the report's group_id is preselected; a null configuration means
                // the form was dismissed.
                var configuration = await ConfigureBatchAsync(fromReport ? BatchText(report, "group_id") : null, groups, style, operation);
                operation.Check();
                if (configuration is null) return;
                var preview = await client.PreviewBatchWithPersonAsync(style.StyleId, configuration.Group, configuration.Policy,
                    configuration.Gender, configuration.Model, operation.Token);
                operation.Check();
                preview = OverlayActiveClientColors(preview, style.StyleId);
                // A report applies only its finished colours that pass the frozen metric and grade.
                if (fromReport)
                {
                    // The preview is re-parsed into a mutable node, so only "items" is replaced by
                    // the report-filtered rows and every other field is kept.
                    var filtered = System.Text.Json.Nodes.JsonNode.Parse(preview.GetRawText())!.AsObject();
                    filtered["items"] = new System.Text.Json.Nodes.JsonArray(StyleMatchPresentation.GenerationItems(preview, report, metric, grade)
                        .Select(row => System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText())).ToArray());
                    preview = JsonSerializer.SerializeToElement(filtered);
                }
                var review = await ReviewBatch(operation, preview, false, fromReport);
                operation.Check();
                if (review == null || review.Selected.Length == 0) return;
                var chosen = ClientBoardBatchHistory.Select(preview, review.Selected);
                // Captured after the review, so the observer below applies only while this same
                // detail version is shown.
                var version = detailVersion;
                var groupName = BatchText(groups.FirstOrDefault(g => BatchText(g, "group_id") == configuration.Group), "name");
                var execution = owner.StartClientBoardEntriesAsync(style.StyleId, chosen, null, configuration.ClientModel,
                    configuration.Gender, style.Name, null, null, configuration.Group, groupName);
                // The boards are not awaited here. A task that is already faulted, for example by
                // the selection checks, is awaited so its message reaches the catch below;
                // otherwise ObserveClientBatch watches it.
                if (execution.IsFaulted) await execution;
                ObserveClientBatch(execution, () => Owns() && detailVersion == version);
                status.Text = $"已提交批量搭配 {chosen.Length} 个颜色，可在“批量生成记录”查看进度。";
            }
            catch (OperationCanceledException) when (!operation.Current) { }
            catch (Exception ex) { if (operation.Current) status.Text = ex.Message; }
            finally { if (reportOperation is null) operation.Dispose(); }
        }

        /// <summary>
        /// Product match analysis of a garment group against a style: the group is picked
        /// (BatchGroupPicker), the free preview is reviewed in ChooseMatchProducts, and the
        /// confirmed batch is journalled under its own id before the paid request and acknowledged
        /// after it, so a lost answer stays visible in the match records.
        /// </summary>
        private async Task AnalyzeStyleMatches(StyleLibraryStyle style)
        {
            // Refused while the view is busy, a dialog is open, or another batch operation is
            // running.
            if (busy || dialogs.Count != 0 || batchOperation != null) return;
            using var operation = new BatchOperation(this, style);
            try
            {
                var groups = await batchGarments.ListAsync("garment-groups", operation.Token);
                operation.Check();
                // Stopping here keeps the picker below from opening with nothing to choose; the
                // message reaches status through the catch.
                if (groups.Count == 0) throw new InvalidOperationException("还没有商品分组，请先在商品库建立分组。");
                // The prepared id is made once, before the form, and sent later with ConfirmAsync.
                var scope = new BatchJournalScope { operation = operation, journal = MatchJournal, prepared = Guid.NewGuid().ToString("D") };
                var choice = new BatchGroupChoice { groups = groups, scope = scope };
                using (var form = new OwnedForm(this, "商品匹配分析", "StyleMatchGroupPicker", operation.Token))
                {
                    var picker = new BatchGroupPicker
                    {
                        form = form, choice = choice,
                        group = new ComboBox { Name = "StyleMatchGroup", ItemsSource = groups.Select(g => BatchText(g, "name")).ToArray(), SelectedIndex = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }
                    };
                    form.Form.Children.Add(T(style.Name, 18));
                    form.Form.Children.Add(T("选择商品分组", 14));
                    form.Form.Children.Add(picker.group);
                    var next = B("选择分析款式", "StyleMatchGroupNext", picker.ConfirmTask);
                    next.Classes.Add("primary");
                    await form.Show(new StackPanel(), next, null, "取消");
                }
                operation.Check();
                // A choice with no group id after the form closes ends the flow without a preview.
                if (choice.groupId is null) return;
                var preview = await matchClient.PreviewAsync(style.StyleId, choice.groupId, operation.Token);
                operation.Check();
                var review = await ChooseMatchProducts(preview, operation);
                operation.Check();
                if (review is null || review.Selected.Length == 0) return;
                // The frozen preview is saved before the paid ConfirmAsync. It is acknowledged
                // only after that call returns, so a lost answer remains in the match journal.
                choice.frozen = preview;
                choice.SaveFrozen();
                await matchClient.ConfirmAsync(style.StyleId, choice.groupId, scope.prepared, review.Fingerprint, review.Selected, operation.Token);
                scope.CheckAndAcknowledge();
                status.Text = $"已提交商品匹配分析 {review.Selected.Length} 款，可在“匹配分析记录”查看结果。";
            }
            catch (OperationCanceledException) when (!operation.Current) { }
            catch (Exception ex) { if (operation.Current) status.Text = ex.Message; }
        }

        private static void UpdateSummarySave(Button save, bool submitting, List<(CheckBox Box, StyleLibraryItem Item)> selections)
        {
            // Checked boxes that are disabled do not count, and saving stays off while a
            // submission is in progress.
            save.IsEnabled = !submitting && selections.Any(s => s.Box.IsEnabled && s.Box.IsChecked == true);
        }
    }

    /// <summary>
    /// Starts the style library's batch outfits as client boards (StyleLibraryView.ApplyStyleBatch;
    /// RetryClientBatch retries failed colours of an earlier batch): the whole selection is checked
    /// and every colour is registered with its batch item before any work, so a bad selection
    /// leaves no jobs; then each colour's originals are fetched and its board runs through
    /// ExecuteClientBoard, at most BoardConcurrencyPolicy.Limit at once.
    /// </summary>
    private async Task<JobRecord[]> StartClientBoardEntriesAsync(string styleId, ClientBoardBatchSelection[] selections,
        string? originalBatch, LibraryModel? selectedModel, string gender, string styleName, Action<string>? progress = null,
        IReadOnlyDictionary<string, string>? retryOf = null, string? groupId = null, string? groupName = null)
    {
        // Copies each selection with a new SourceIds array, so later changes to the caller's
        // arrays cannot affect these jobs.
        selections = selections.Select(item => item with { SourceIds = item.SourceIds.ToArray() }).ToArray();
        // Works on a settings clone whose base URL is replaced by ModelBaseUrl; the shared
        // settings are left unchanged.
        var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
        settings.CloudBaseUrl = ModelBaseUrl;
        var token = settings.CloudAccountToken;
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("登录已失效，请重新登录。");
        var ownerKey = vm.ClientBoardOwnerKey;
        if (string.IsNullOrWhiteSpace(ownerKey)) throw new InvalidOperationException("登录身份不完整，请重新登录后再批量生成。");
        // The selection must be non-empty with unique SelectionIds, and each item needs a garment
        // id and at least one source, none blank or repeated. Example: two items with the same
        // SelectionId, or sources ["a","a"], throw before anything is registered.
        if (selections.Length == 0 || selections.Select(item => item.SelectionId).Distinct(StringComparer.Ordinal).Count() != selections.Length
            || selections.Any(item => string.IsNullOrWhiteSpace(item.GarmentId) || item.SourceIds.Length == 0 || item.SourceIds.Any(string.IsNullOrWhiteSpace) || item.SourceIds.Distinct(StringComparer.Ordinal).Count() != item.SourceIds.Length))
            throw new InvalidOperationException("所选商品颜色或来源不完整，请重新预览。");
        // Latest records for this owner, this original batch (or none) and this cloud base URL.
        var records = ClientBoardBatchHistory.Latest(vm.Jobs.Select(item => item.Record), ownerKey, originalBatch, settings.CloudBaseUrl);
        var originals = new Dictionary<string, JobRecord>(StringComparer.Ordinal);
        foreach (var selection in selections)
        {
            var latest = records.Where(item => item.ClientBoard!.Batch!.SelectionId == selection.SelectionId).ToArray();
            // A new batch is refused only for colours still generating or of unknown outcome.
            if (originalBatch is null && latest.Any(item => ClientBoardBatchHistory.State(item) is "READY" or "RUNNING" or "UNKNOWN"))
                throw new InvalidOperationException("所选商品颜色仍在生成或确认原结果，请先查询原批次；其他颜色可以继续生成。");
            // New batches need no originals; only retries go on to the checks below.
            if (originalBatch is null) continue;
            // A retry must target the latest record of that colour, the one the caller expected,
            // which FAILED in the same style and group.
            var original = latest.Length == 1 ? latest[0] : null;
            // The record must be the id the caller expected for this colour, be FAILED, and belong
            // to the same style and group; a null group is compared as "".
            if (original is null || retryOf is null || !retryOf.TryGetValue(selection.SelectionId, out var expected) || expected != original.Id
                || ClientBoardBatchHistory.State(original) != "FAILED" || original.ClientBoard!.Batch!.SourceStyleId != styleId
                || original.ClientBoard.Batch.GroupId != (groupId ?? ""))
                throw new InvalidOperationException("重试项已变化或仍在确认原结果，请刷新批次后再确认费用。");
            originals.Add(selection.SelectionId, original);
        }
        // A retry keeps the original batch id; a new batch gets a 32-character hex Guid.
        var batchId = originalBatch ?? Guid.NewGuid().ToString("N");
        var jobs = new List<(ClientBoardBatchSelection Selection, JobRecord Job)>();
        try
        {
            foreach (var selection in selections)
            {
                var original = originals.GetValueOrDefault(selection.SelectionId);
                // Attempt is the original's attempt plus one, or 1 for a new batch, and the item
                // points back to the original job id.
                var item = new ClientBoardBatchItem(batchId, styleId, groupId ?? "", groupName ?? "", selection.Name, selection.SelectionId, selection.Color,
                    (original?.ClientBoard?.Batch?.Attempt ?? 0) + 1, original?.Id, settings.CloudBaseUrl);
                jobs.Add((selection, RegisterClientBoard(selection.GarmentId, styleId, styleName, selection.SourceIds, selectedModel!, gender, "AUTO", 1, 1, batch: item)));
            }
        }
        catch
        {
            // A registration failure cancels every job registered so far, so no half-registered
            // batch is left looking active.
            foreach (var pair in jobs) FailClientBatchJob(pair.Job, JobStatus.Cancelled, "本批次登记未完成，未提交出图。");
            throw;
        }
        var http = StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient;
        var cache = Path.Combine(AppPaths.RootDirectory, "garment-cache", "client-batch");
        var garments = new CloudGarmentClient(http, settings.CloudBaseUrl, token, cache);
        // The gate is passed into ExecuteClientBoard; the downloads of all entries start at once
        // without waiting for it.
        using var gate = new SemaphoreSlim(BoardConcurrencyPolicy.Limit(settings));
        await Task.WhenAll(jobs.Select(async entry =>
        {
            var files = new List<string>();
            try
            {
                foreach (var source in entry.Selection.SourceIds)
                {
                    var bytes = await garments.DownloadAsync(entry.Selection.GarmentId, source, clientBoardWindowLifetime.Token);
                    // An empty download fails only this colour, through the catch below.
                    if (bytes.Length == 0) throw new InvalidOperationException("商品原图为空，请刷新商品后重试。");
                    // The format is taken from the bytes, not the source name, and anything other
                    // than PNG or WebP is saved as .jpg.
                    var extension = ImagePreviewFactory.Detect(bytes) switch { ImageFormatKind.Png => ".png", ImageFormatKind.WebP => ".webp", _ => ".jpg" };
                    // The file name is the lower-case SHA-256 hex of the content, so identical
                    // images share one cached file and an existing file is not written again.
                    var file = Path.Combine(cache, "originals", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() + extension);
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    if (!File.Exists(file)) await File.WriteAllBytesAsync(file, bytes, clientBoardWindowLifetime.Token);
                    files.Add(file);
                }
            }
            catch (Exception error)
            {
                // A cancelled download marks the job Cancelled and any other error marks it
                // Failed. Returning here leaves the other colours running and keeps Task.WhenAll
                // from faulting on download errors.
                FailClientBatchJob(entry.Job, error is OperationCanceledException ? JobStatus.Cancelled : JobStatus.Failed, "商品原图读取失败，未提交出图：" + error.Message);
                return;
            }
            await ExecuteClientBoard(entry.Job, files, selectedModel!, gender, entry.Selection.Color, gate, http, settings);
        }));
        // Jobs are returned in selection order, including any that failed during download.
        return jobs.Select(entry => entry.Job).ToArray();
    }

    // Ends a registered batch board that never reached ExecuteClientBoard.
    private void FailClientBatchJob(JobRecord job, JobStatus status, string message)
    {
        // Removing the owner entry after the refresh keeps the ended job from being treated as
        // still owned by a running board.
        job.Status = status;
        job.ErrorMessage = message;
        vm.RefreshClientBoardJob(job);
        clientBoardOwners.Remove(job.Id);
    }
}
