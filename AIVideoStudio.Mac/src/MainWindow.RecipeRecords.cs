/*
 * Drives three pieces of the style library. The first is the public-cover panel's steps: toggling
 * publication, loading public models with a default pick, and showing the current cover. The
 * second is the dialog for old full-recipe batches of one style, which merges cloud batches with
 * locally confirmed ones, builds a BatchView and wires its buttons to commands. BatchView keeps
 * the dialog's shared state, and every async step checks Current so results for a batch no longer
 * shown are dropped. The dialog's first load runs only once the window has opened.
 * PublicModelMatcher picks a model for a style, by name when it can and otherwise by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        // The publish, model and cover steps of the public-cover dialog (PublicCover, MainWindow.PublicCover.cs).
        private sealed partial class CoverPanel
        {
            internal async Task PublicAsync()
            {
                // Does nothing while another publish, a preparation or a cover job for this style
                // is running, so two toggles cannot overlap.
                if (mutating | preparing || view.coverWork.GetValueOrDefault(style.StyleId)?.Running == true) return;
                // The flag is set before Refresh so the redrawn controls already show the busy
                // state.
                mutating = true; Refresh();
                // The finally clears the flag in every outcome but skips Refresh once cancellation
                // was requested, since the dialog is then going away.
                try
                {
                    // A public entry from this style that is not withdrawn (WithdrawnAt 0) means
                    // it is live, so this click unpublishes; otherwise it publishes.
                    if (view.publicStyles.Any(x => x.SourceStyleId == style.StyleId && x.WithdrawnAt == 0))
                    {
                        await view.client.UnpublishAsync(style.StyleId, form.Cancellation.Token); form.Check();
                        // After unpublishing, the whole managed list is fetched again rather than
                        // edited locally. Each form.Check stops the step if the dialog was
                        // cancelled during the await.
                        view.publicStyles = [.. await view.client.PublicManageAsync(form.Cancellation.Token)]; form.Check();
                    }
                    else
                    {
                        PublicStyle published = await view.client.PublishAsync(style.StyleId, form.Cancellation.Token); form.Check();
                        // Older entries for the same source style, withdrawn ones included, are
                        // dropped first, so the list keeps one entry per style.
                        view.publicStyles.RemoveAll(x => x.SourceStyleId == style.StyleId); view.publicStyles.Add(published);
                    }
                }
                finally { mutating = false; if (!form.Cancellation.IsCancellationRequested) Refresh(); }
            }

            internal async Task LoadModelsAsync()
            {
                publicModels = await models.ListAsync(form.Cancellation.Token, true); form.Check();
                modelSelect.ItemsSource = publicModels;
                // Pick returns null only for an empty list, so the fallback yields null in that
                // case too.
                modelSelect.SelectedItem = PublicModelMatcher.Pick(publicModels, style.Name, style.StyleId) ?? publicModels.FirstOrDefault();
                Refresh(); await PrepareAsync();
            }

            internal async Task CoverAsync()
            {
                form.Check();
                // The cover is captured before the download so a change made meanwhile can be
                // detected at the next step.
                StyleLibraryStyle initial = current;
                caption.Text = initial.Cover == null ? "当前没有公共封面" : "当前封面 · 双击放大预览";
                preview.Source = null;
                if (initial.Cover == null) return;
                string path = await view.client.CoverAsync(initial.StyleId, initial.Cover, form.Cancellation.Token); form.Check();
                // If the style's cover changed while downloading, the stale file is not shown.
                if (current.Cover != initial.Cover) return;
                using var stream = File.OpenRead(path);
                // The image is decoded at 360 pixels wide and registered with the form together
                // with the preview; the file stream is closed when the method ends.
                var bitmap = Bitmap.DecodeToWidth(stream, 360); form.Own(preview, bitmap); preview.Source = bitmap;
            }
        }

        // Journal of confirmed old recipe batches (their workflow version receipts), per team scope.
        private StylingBatchJournal RecipeJournal => new(Path.Combine(AppPaths.RootDirectory, "style-library-cache", batchTeamScope, "recipe-confirmations"));

        /// <summary>
        /// Old full-recipe outfit batches of one style: page through a batch's items and samples,
        /// release the rest after the samples, retry chosen failed items, or stop what is queued.
        /// Batches confirmed here but unknown to the cloud are listed so their outcome can be read.
        /// The dialog's state and steps are BatchView (this file, MainWindow.RecipeRecordCommands.cs, MainWindow.RecipeRecordLoading.cs).
        /// </summary>
        private async Task RecoverOldRecipeRecordsAsync(StyleLibraryStyle style, string? initial)
        {
            using var operation = new BatchOperation(this, style);
            // Keeps only the cloud batches that belong to this style.
            var batches = (await client.RecipeBatchesAsync(operation.Token)).Where(b => BatchIsStyle(b, style.StyleId)).ToList();
            operation.Check();
            // The journal is read off the UI thread, under the same token.
            var local = await Task.Run(RecipeJournal.Load, operation.Token);
            operation.Check();
            // Each local confirmation with no matching cloud batch becomes a synthetic element
            // holding only its id, the style id and a pending phase.
            foreach (var entry in local.Where(entry => entry.SourceStyleId == style.StyleId && !batches.Any(b => BatchText(b, "batch_id") == entry.BatchId)))
                batches.Add(JsonSerializer.SerializeToElement(new { batch_id = entry.BatchId, source_style_id = style.StyleId, phase = "结果待确认" }));
            // With nothing to list, only the status text changes and no dialog opens.
            if (batches.Count == 0) { status.Text = "没有旧版完整方案搭配记录。"; return; }
            using var form = new OwnedForm(this, "完整方案搭配记录 · " + style.Name, "StyleRecipeRecordsDialog", operation.Token);
            var view = new BatchView
            {
                owner = this, form = form, operation = operation, style = style, initial = initial ?? "", batches = batches,
                picker = new ComboBox
                {
                    Name = "StyleRecipeRecordPicker",
                    ItemsSource = batches.Select(b => ShortId(BatchText(b, "batch_id")) + " · " + BatchText(b, "phase")).ToArray(),
                    SelectedIndex = Math.Max(0, batches.FindIndex(b => BatchText(b, "batch_id") == initial))
                },
                summary = T("", 14), rows = Col(), samples = Col(), review = Col(), sampleBitmaps = [], displayed = new(StringComparer.Ordinal), selected = [],
                query = B("刷新 / 续查原任务", "StyleRecipeRecordRefresh", () => Task.CompletedTask),
                approve = B("放行剩余搭配", "StyleRecipeRecordApprove", () => Task.CompletedTask),
                retry = B("预检失败项费用", "StyleRecipeRecordRetry", () => Task.CompletedTask),
                stop = B("停止排队与待放行项", "StyleRecipeRecordStop", () => Task.CompletedTask),
                confirmRetry = B("确认重试", "StyleRecipeRecordRetryConfirm", () => Task.CompletedTask),
                previous = B("上一页", "StyleRecipePrevious", () => Task.CompletedTask),
                next = B("下一页", "StyleRecipeNext", () => Task.CompletedTask),
            };
            view.summary.Name = "StyleRecipeRecordSummary";
            view.confirmRetry.IsVisible = false;
            view.query.Click += (_, _) => view.OnFirstCommand();
            view.approve.Click += (_, _) => view.OnSecondCommand();
            view.retry.Click += (_, _) => view.OnThirdCommand();
            view.stop.Click += (_, _) => view.OnFourthCommand();
            view.confirmRetry.Click += (_, _) => view.OnFifthCommand();
            view.previous.Click += (_, _) => view.OnSixthCommand();
            view.next.Click += (_, _) => view.OnSeventhCommand();
            // Switching batch returns to the first page and cancels any armed confirmation before
            // reloading.
            view.picker.SelectionChanged += (_, _) => { view.page = 0; view.Disarm(); view.OnReload(); };
            form.Form.Children.Add(view.picker); form.Form.Children.Add(view.summary);
            form.Form.Children.Add(view.query); form.Form.Children.Add(view.samples); form.Form.Children.Add(view.rows);
            form.Form.Children.Add(view.review); form.Form.Children.Add(view.confirmRetry);
            form.Form.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { view.approve, view.retry, view.stop } });
            form.Form.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { view.previous, view.next } });
            // The first load waits for Opened because Current requires the window to be visible;
            // an earlier load would be discarded as stale.
            form.Window.Opened += (_, _) => view.OnReload();
            await form.Show(new(), null, null, "关闭");
        }

        private sealed partial class BatchView
        {
            public OwnedForm form;
            public BatchOperation operation;
            public StyleLibraryStyle style;
            public string initial;
            public List<JsonElement> batches;
            public ComboBox picker;
            /// <summary>
            /// Loads capture this value, and Current drops their results once it has changed.
            /// </summary>
            public int revision;
            /// <summary>
            /// While true, the picker is disabled so the batch cannot change under a write.
            /// </summary>
            public bool writing;
            public Button query;
            public bool loading;
            public Button previous;
            public int page;
            public Button next;
            /// <summary>
            /// The loaded state of the active batch, read for paging, costs, fingerprints and
            /// button states.
            /// </summary>
            public JsonElement snapshot;
            public Button approve;
            /// <summary>
            /// Ordinal set of the items shown; StylingBatchReview.CanApprove checks it against the
            /// snapshot.
            /// </summary>
            public HashSet<string> displayed;
            public Button retry;
            public Button stop;
            /// <summary>
            /// Names the action waiting for its second click, or null when none is.
            /// </summary>
            public string? armed;
            public StackPanel review;
            /// <summary>
            /// Each retry checkbox with the item id it stands for; ConfirmAsync reads it.
            /// </summary>
            public List<(CheckBox, string)> selected;
            public Button confirmRetry;
            public StyleLibraryView owner;
            public StackPanel rows;
            public List<(Image, Bitmap)> sampleBitmaps;
            public StackPanel samples;
            public TextBlock summary;
            /// <summary>
            /// Holds the fingerprint that ConfirmAsync sends and hashes into its key.
            /// </summary>
            public JsonElement continuation;

            internal bool BatchIs(JsonElement batch) => BatchIsStyle(batch, style.StyleId);

            internal bool ForStyle(StylingBatchConfirmation confirmation) => confirmation.SourceStyleId == style.StyleId;

            internal bool Same(JsonElement batch) => BatchText(batch, "batch_id") == initial;

            internal string ActiveId() => BatchText(batches[picker.SelectedIndex], "batch_id");

            /// <summary>
            /// Example: a load starts for batch A, and the user then picks batch B. ActiveId no
            /// longer matches, so A's late result is ignored.
            /// </summary>
            internal bool Current(int version, string id) => operation.Current && form.Window.IsVisible && !form.Cancellation.IsCancellationRequested && revision == version && ActiveId() == id;

            internal void Begin(int version, string id)
            {
                form.Check(); operation.Check();
                // Throwing cancellation lets callers unwind without applying stale results.
                if (!Current(version, id)) throw new OperationCanceledException();
            }

            internal void RenderButtons()
            {
                picker.IsEnabled = !writing;
                // Pages hold 50 items. With 120 items, page 1 enables Next (100 < 120) but page 2
                // does not (150 ≥ 120).
                query.IsEnabled = !loading; previous.IsEnabled = !loading && page > 0; next.IsEnabled = !loading && (page + 1) * 50 < StylingBatchWorkbench.From(snapshot).Items.Length;
                var work = StylingBatchWorkbench.From(snapshot); approve.IsEnabled = !loading && StylingBatchReview.CanApprove(snapshot, displayed); retry.IsEnabled = !loading && work.CanRetry; stop.IsEnabled = !loading && work.CanStop;
            }

            /// <summary>
            /// Returns both two-step buttons to their plain labels and clears the retry review and
            /// its hidden confirm button.
            /// </summary>
            internal void Disarm() { armed = null; approve.Content = "放行剩余搭配"; stop.Content = "停止排队与待放行项"; review.Children.Clear(); selected.Clear(); confirmRetry.IsVisible = false; }

            /// <summary>
            /// Adapts an event handler to the form's Run wrapper.
            /// </summary>
            internal async void Continue(object? s, RoutedEventArgs? e) => await form.Run(ContinueAsync);

            internal Task ContinueAsync() => LoadAsync(true);

            internal async Task ApproveAsync()
            {
                if (!approve.IsEnabled) return;
                // The first click only arms the button and shows the remaining cost in yuan from
                // cents, e.g. 1250 → ¥12.50. A second click while armed performs the approval.
                if (armed != "approve") { Disarm(); armed = "approve"; approve.Content = $"确认放行 · ¥{BatchNumber(snapshot, "remaining_cost_cent") / 100m:0.00}"; return; }
                // Checked again because a reload may have changed the snapshot since arming.
                if (!StylingBatchReview.CanApprove(snapshot, displayed)) return;
                // The snapshot's sample fingerprint goes with the batch id.
                await RunBatchActionAsync((id, ct) => owner.client.ApproveRecipeBatchAsync(id, BatchText(snapshot, "sample_fingerprint"), ct));
            }

            /// <summary>
            /// Checked ids are sorted ordinally, so one selection always gives the same key in any
            /// order, e.g. b,a → ["a","b"]. The key is the uppercase hex SHA-256 of the fingerprint
            /// followed by that JSON array. ValidateSelection runs before any request is made.
            /// </summary>
            internal async Task ConfirmAsync() { if (loading || !confirmRetry.IsVisible) return; string[] ids = selected.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).Order(StringComparer.Ordinal).ToArray(); StylingBatchReview.ValidateSelection(ids); string fingerprint = BatchText(continuation, "fingerprint"); string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint + JsonSerializer.Serialize(ids)))); await RunBatchActionAsync((id, ct) => owner.client.ContinueRecipeBatchAsync(id, key, fingerprint, ids, ct)); }

            /// <summary>
            /// Page bounds rely on the Previous and Next buttons' enabled states; this guard only
            /// blocks paging during a load.
            /// </summary>
            internal async Task PreviousAsync() { if (!loading) { page--; await LoadAsync(); } }

            internal async Task NextAsync() { if (!loading) { page++; await LoadAsync(); } }

            internal Task ReloadAsync() => LoadAsync();

            /// <summary>
            /// Every load goes through Prepare with false as its first argument; resume is true
            /// only for ContinueAsync.
            /// </summary>
            internal Task LoadAsync(bool resume = false) => Prepare(false, resume);
        }
    }
}

/// <summary>
/// Picks the public model for a style (the cover dialog's default, MainWindow.ClientBoardScopes.cs's automatic batch
/// model): a model whose name the style name carries, otherwise one chosen by the style id, so the
/// same style keeps the same model while the list is unchanged. Null only for an empty list.
/// </summary>
internal static class PublicModelMatcher
{
    internal static LibraryModel? Pick(IReadOnlyList<LibraryModel> models, string? styleName, string? styleId)
    {
        if (models.Count == 0) return null;
        // Only models with a non-blank trimmed name that occurs in the style name, ignoring case,
        // qualify. The longest name wins: for "Red Coat Spring", "Red Coat" beats "Red".
        var named = models.Where(model => !string.IsNullOrWhiteSpace(model.Name)
                && (styleName ?? "").Contains(model.Name.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(model => model.Name.Trim().Length).FirstOrDefault();
        if (named is not null) return named;
        // Sorting by ModelId makes the fallback independent of the input order.
        var ordered = models.OrderBy(model => model.ModelId, StringComparer.Ordinal).ToArray();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(styleId ?? ""));
        // The first four bytes of the id's SHA-256, read as an unsigned integer, taken modulo the
        // count select the model; a null id is hashed as an empty string.
        return ordered[(int)(BitConverter.ToUInt32(hash, 0) % (uint)ordered.Length)];
    }
}
