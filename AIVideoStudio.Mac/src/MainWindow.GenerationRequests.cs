/*
 * Helpers for a garment library view inside the main window. They load video poster frames, build
 * the source-group and style-group pickers, and manage pending generation requests: pricing,
 * building retries, deciding when to poll, and refreshing records. Async methods re-check the
 * active garment, revision counters or the selected group after each await, so results that arrive
 * after the user has moved on are dropped instead of applied. Requests in the shared pending list
 * are matched by Key, and a retry gets a fresh key and is reset to READY. A nested list class
 * shows one garment's requests as text and rebuilds their action buttons only when their state
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Extracts a single frame at 0 seconds into the cache's posters/assetId folder and shows
        /// it as the poster. After the await it returns silently if a newer generation has started,
        /// the poster has left the visual tree, or no frame came back. Each bitmap shown is added
        /// to thumbnailsOwned.
        /// </summary>
        private async Task LoadPosterAsync(string id, JsonElement asset, string assetId, long version, long generation, ContentControl poster)
        {
            try
            {
                string media = await MediaFile(id, asset);
                IReadOnlyList<string> frames = await new MacVideoFrames().ExtractAsync(media, Path.Combine(cache, "posters", assetId), [0d], lifetime.Token);
                CheckOwnership(id, version);
                if (generation != generatedRevision || poster.GetVisualRoot() is null || frames.Count == 0) return;
                var bitmap = new Bitmap(frames[0]);
                thumbnailsOwned.Add(bitmap);
                poster.Content = new Image { Source = bitmap, Width = 300, Height = 220, Stretch = Stretch.Uniform };
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Cancellation is swallowed silently. Any other failure shows fallback text, but
                // only while the view is still active on the same garment and generation.
                if (Active && garment == id && generation == generatedRevision)
                    poster.Content = Text("封面暂不可用 · 可点击播放", 13, "#F2F3F5");
            }
        }

        private ComboBoxItem SourceGroupItem(IGrouping<string, JsonElement> group)
        {
            // Flattens the source_ids of every element in the group, removes duplicates, and keeps
            // only ids that have a primary FRONT record. A group left with no ids is shown but
            // disabled. Tag holds the id array.
            string[] ids = group.SelectMany(c => StringArray(c, "source_ids")).Distinct().Where(HasFrontPrimaryRecord).ToArray();
            return new ComboBoxItem { Content = group.Key, Tag = ids, IsEnabled = ids.Length != 0 };
        }

        private bool HasFrontPrimaryRecord(string id) =>
            records.Any(r => Id(r) == id && PrimaryMaterial(r) && SourceView(r) == "FRONT");

        /// <summary>
        /// Matches by the displayed group name, and a disabled item never matches.
        /// </summary>
        private static bool MatchesPreviousGroup(ComboBoxItem item, string? previous) =>
            item.IsEnabled && item.Content?.ToString() == previous;

        private bool IsSelectedSource(JsonElement record) => Id(record) == selectedSource;

        private Task UseStyleSourceUploadAsync()
        {
            SetStyleSourceMode(false);
            return Task.CompletedTask;
        }

        private void ArrangeAnalyzeButton(StackPanel count, SizeChangedEventArgs e)
        {
            // Below 270 pixels wide, the analyze button moves under the count and both span two
            // columns. At 250 the button goes to row 1, column 0, span 2. At 300 it sits beside
            // the count in row 0, column 1.
            bool narrow = e.NewSize.Width < 270;
            Grid.SetRow(analyzeButton, narrow ? 1 : 0);
            Grid.SetColumn(analyzeButton, narrow ? 0 : 1);
            Grid.SetColumnSpan(analyzeButton, narrow ? 2 : 1);
            Grid.SetColumnSpan(count, narrow ? 2 : 1);
        }

        private IReadOnlyList<ImagePreviewEntry> StylingModelPreview()
        {
            string? path = stylingModelPath;
            // With no styling model chosen, the preview list is empty rather than null.
            if (path is null) return Array.Empty<ImagePreviewEntry>();
            return new[] { ImagePreviewEntry.Local(path) };
        }

        private bool StylingModelPreviewOpen() => Active && stylingModelPath != null;

        private Task ResetStylingModelAsync()
        {
            ResetStylingModel();
            return Task.CompletedTask;
        }

        private static void HideMoreOptions(Button moreOptions) => moreOptions.Flyout!.Hide();

        private Task StartDirectorPlanAsync() => StartDirectorPlan(null, null, null, null);

        private Task ShowGenerationSettingsAsync()
        {
            ShowGenerationSettings();
            return Task.CompletedTask;
        }

        private Task CloseGenerationDrawerAsync()
        {
            CloseGenerationDrawer();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps any positive existing price. Otherwise ANALYSIS costs 20 cents and other kinds
        /// cost 50, except VIDEO, which throws because a video price must already be quoted. For
        /// example, PriceCent 0 with Kind BOARD gives 50.
        /// </summary>
        private static PendingRequest WithOutputDirectory(PendingRequest x, string output) => x with
        {
            OutputDirectory = output,
            PriceCent = x.PriceCent > 0
                ? x.PriceCent
                : x.Kind == "ANALYSIS"
                    ? 20
                    : x.Kind == "VIDEO"
                        ? throw new InvalidOperationException("视频报价尚未确认。")
                        : 50
        };

        /// <summary>
        /// Single throws if the key is missing or appears more than once in pending.
        /// </summary>
        private PendingRequest CurrentPending(PendingRequest x) => pending.Single(p => p.Key == x.Key);

        private static bool SameRequest(PendingRequest x, PendingRequest other) => x.Key == other.Key;

        private static bool ForGarment(PendingRequest x, string id) => x.Garment == id;

        private static bool IsRetryableFailure(PendingRequest x, string id) =>
            x.Garment == id && !x.Hidden && x.State == "FAILED" && x.Kind != "DIRECTOR_LOOK";

        /// <summary>
        /// VIDEO is priced per second. For example, 8 seconds at a rate of 15 gives 120 cents.
        /// </summary>
        private static int RetryPriceCent(PendingRequest x, int rate) =>
            x.Kind == "ANALYSIS" ? 20 : x.Kind == "VIDEO" ? x.Seconds * rate : 50;

        /// <summary>
        /// Builds a fresh request from a failed one. BOARD becomes CLIENT_BOARD. Operation, error,
        /// look, pause and hidden state are cleared, SendAttempt is reset, and the price is
        /// recomputed the same way as RetryPriceCent.
        /// </summary>
        private static PendingRequest RetryRequest(PendingRequest x, int rate, LibraryModel? retryModel)
        {
            // Only board kinds take the retry model. When it is given, the model reference, client
            // model, look and gender all come from it; otherwise the originals are kept.
            bool board = x.Kind is "BOARD" or "CLIENT_BOARD";
            LibraryModel? model = board ? retryModel : null;
            // Board retries get a 32-character hex key with no hyphens ("N"); other kinds get the
            // hyphenated "D" form.
            return x with
            {
                Kind = x.Kind == "BOARD" ? "CLIENT_BOARD" : x.Kind,
                Key = Guid.NewGuid().ToString(board ? "N" : "D"),
                Operation = null,
                State = "READY",
                SendAttempt = false,
                Error = null,
                Look = null,
                PollingPaused = false,
                Hidden = false,
                ModelReference = model is null ? x.ModelReference : new CloudGarmentClient.BoardModelReference(model.ModelId, model.Sha256),
                ClientModel = model ?? x.ClientModel,
                ClientLook = model is null ? x.ClientLook : model.SelectionLook,
                Gender = model?.Gender ?? x.Gender,
                PriceCent = x.Kind == "VIDEO" ? x.Seconds * rate : x.Kind == "ANALYSIS" ? 20 : 50
            };
        }

        /// <summary>
        /// Because a retry has a new key, this is true only after the retry has been put into
        /// pending and marked as sent.
        /// </summary>
        private bool RetryAlreadySent(PendingRequest retry) =>
            pending.Any(x => x.Key == retry.Key && x.SendAttempt);

        /// <summary>
        /// The finally block removes the task from both tracking collections whether it finished,
        /// failed or was cancelled. Exceptions still reach the caller.
        /// </summary>
        private async Task TrackGenerationQueryAsync(Task task)
        {
            try
            {
                await task;
            }
            finally
            {
                generationQueries.Remove(task);
                owner.photoScreenWork.Remove(task);
            }
        }

        /// <summary>
        /// Skips terminal states and keys that are being sent right now. Because &amp;&amp; binds
        /// tighter than ||, an explicit client query overrides both the hidden flag and the
        /// auto-query rule.
        /// </summary>
        private bool ShouldQuery(PendingRequest x, string id, bool explicitClientQuery) =>
            x.Garment == id
            && x.State is not ("SUCCEEDED" or "FAILED" or "CANCELLED")
            && !sending.Contains(x.Key)
            && (explicitClientQuery || !x.Hidden && GarmentGenerationProgress.ShouldAutoQuery(x.State, x.Error, x.PollingPaused));

        private bool AwaitingBoardArchiveFor(PendingRequest x, string id) =>
            x.Garment == id && AwaitingBoardArchive(x);

        private static bool ShouldRefreshFor(PendingRequest x, string id) =>
            x.Garment == id && GarmentGenerationProgress.ShouldRefresh(x.State, x.Error, x.PollingPaused);

        /// <summary>
        /// A job is identified by the server operation once one is assigned, and by the local key
        /// before that.
        /// </summary>
        private static bool IsJobFor(JobItemViewModel job, PendingRequest request) =>
            job.Id == (request.Operation ?? request.Key);

        private async Task RefreshGenerationRecordsSafelyAsync(string id, long version)
        {
            try
            {
                await RefreshGenerationRecords(id, version);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failed refresh is reported only if the view is still on the same garment and
                // detail revision.
                if (Active && garment == id && detailRevision == version)
                    status.Text = "结果暂未刷新，可免费重试：" + ex.Message;
            }
        }

        private static bool InGroup(JsonElement style, string groupId) => S(style, "group_id") == groupId;

        /// <summary>
        /// Compares the string form of the selected item's Tag.
        /// </summary>
        private bool IsCurrentGroup(string groupId) =>
            Active && (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() == groupId;

        private void EnsureCurrentGroup(string groupId, CancellationTokenSource operation)
        {
            CheckOwnership(null, null);
            // A group switch is raised as cancellation carrying the operation's token, so callers
            // treat it like a cancel rather than an error.
            if (!IsCurrentGroup(groupId)) throw new OperationCanceledException(operation.Token);
        }

        /// <summary>
        /// Each entry loads its sample board's original image lazily, only when the preview asks
        /// for it with a token.
        /// </summary>
        private IReadOnlyList<ImagePreviewEntry> StylePreviews(JsonElement[] choices) =>
            choices.Select(style => new ImagePreviewEntry(S(style, "name"), ct =>
            {
                var board = style.GetProperty("sample_board");
                return Original(S(board, "garment_id"), board, ct);
            })).ToArray();

        private bool GroupPreviewOpen(bool closed, string groupId) => !closed && IsCurrentGroup(groupId);

        private static Task CheckAllStyles(IEnumerable<(CheckBox Box, JsonElement Style)> selected)
        {
            // Select-all skips disabled boxes, while unselect-all below clears every box.
            foreach (var item in selected.Where(c => c.Box.IsEnabled))
                item.Box.IsChecked = true;
            return Task.CompletedTask;
        }

        private static Task UncheckAllStyles(IEnumerable<(CheckBox Box, JsonElement Style)> selected)
        {
            foreach (var item in selected)
                item.Box.IsChecked = false;
            return Task.CompletedTask;
        }

        private string[] CheckedStyleKeys(string groupId, CancellationTokenSource operation, IEnumerable<(CheckBox Box, JsonElement Style)> selected)
        {
            EnsureCurrentGroup(groupId, operation);
            // A key is taken only from boxes that are both checked and enabled; a null IsChecked
            // counts as unchecked.
            string[] keys = selected
                .Where(x => x.Box.IsChecked.GetValueOrDefault() && x.Box.IsEnabled)
                .Select(x => S(x.Style, "style_key"))
                .ToArray();
            if (keys.Length == 0) throw new InvalidOperationException("请至少勾选一个风格。");
            return keys;
        }

        private async Task TrashGroupStylesAsync(string groupId, string[] keys, string fingerprint, CancellationTokenSource operation)
        {
            // The group is checked before and after the server call. If the user switched groups
            // during the call, only the status message is skipped.
            EnsureCurrentGroup(groupId, operation);
            JsonElement result = await client.TrashGroupStyleAsync(groupId, keys, fingerprint, lifetime.Token);
            EnsureCurrentGroup(groupId, operation);
            status.Text = $"已将 {S(result, "product_count")} 件商品的 {S(result, "deleted_count")} 张搭配图移入回收站。";
        }

        /// <summary>
        /// Text view and action buttons for the pending requests of one garment.
        /// </summary>
        private sealed class GenerationRequestList(GarmentLibraryView view, string id, TextBlock text, StackPanel actions)
        {
            /// <summary>
            /// Signature of the requests whose buttons are currently shown.
            /// </summary>
            private string? actionSignature;

            public void Refresh()
            {
                PendingRequest[] requests = view.VisibleGenerationRequests().Where(x => x.Garment == id).ToArray();
                text.Text = string.Join("\n\n", requests.Select(x =>
                    $"{RequestTitle(x)} · {x.VariantIndex}/{x.VariantCount} · {RequestState(x)} · {(x.PriceCent > 0 ? $"{x.PriceCent}分" : "费用见原任务")}\n原请求：{x.Key}"
                    + (string.IsNullOrEmpty(x.Error) ? "" : "\n" + GarmentGenerationProgress.ErrorDetail(x.Error))));
                // The text is always rewritten, but buttons are rebuilt only when a key, state,
                // error or pause flag changes. A change in price alone updates the text and leaves
                // the buttons as they are.
                string signature = string.Join("|", requests.Select(x => x.Key + x.State + x.Error + x.PollingPaused));
                if (signature == actionSignature) return;
                actionSignature = signature;
                actions.Children.Clear();
                foreach (PendingRequest request in requests)
                {
                    Control[] buttons = view.GenerationRequestActions(request);
                    // Requests that offer no actions get no entry in the actions panel.
                    if (buttons.Length != 0)
                        actions.Children.Add(Column(new Control[] { Text($"{RequestTitle(request)} · {request.Key}", 11, "#F2F3F5"), Column(buttons) }));
                }
            }

            public void OnRequestsChanged(object? sender, EventArgs e) => Refresh();

            public Task RemovePlaceholdersAsync() => view.RemoveGenerationPlaceholders(null);

            public async Task RecoverAsync()
            {
                // Refreshes right after recovery instead of waiting for a change event.
                await view.RecoverGeneration(true);
                Refresh();
            }
        }
    }
}
