/*
 * Holds per-dialog state for the style library's batch details, batch review and style extraction
 * dialogs, so event handlers and async callbacks can check that what they captured still matches
 * the live view before acting. BatchScope pins a details scope to a revision and batch, and
 * BatchRowScope adds a row-rebuild snapshot and a local-batch flag. The acknowledge and retry
 * scopes build on a row. Retry uses two clicks: the first arms one id and the second submits it.
 * BatchReviewScope and its cards keep a chosen-id set, cent totals and a column layout, and
 * StyleExtractionScope recomputes the fee and the confirm state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Captures the revision and batch at creation; IsCurrent passes both to details.IsCurrent,
        /// so a scope made before a revision bump or batch switch reports stale.
        /// </summary>
        internal sealed class BatchScope
        {
            public BatchDetailsScope details;
            public int version;
            public string batch;

            internal bool IsCurrent()
            {
                return details.IsCurrent(version, batch);
            }
        }

        internal sealed class BatchRowScope
        {
            public BatchScope scope;
            /// <summary>
            /// Snapshot of details.rowOperation when the row was built; handlers compare it to
            /// detect that the rows were rebuilt since.
            /// </summary>
            public int originalRows;
            public bool localBatch;
        }

        internal sealed class BatchAcknowledgeScope
        {
            public BatchRowScope row;
            public CancellationToken token;

            /// <summary>
            /// All three checks (operation, token, then revision and selected batch) must pass
            /// before the journal is touched. A stale scope surfaces as OperationCanceledException
            /// carrying the token, not as an acknowledgement of the wrong batch.
            /// </summary>
            internal void Acknowledge()
            {
                row.scope.details.batches.library.operation.Check();
                token.ThrowIfCancellationRequested();
                if (row.scope.version != row.scope.details.revision || !(row.scope.details.batches.selectedBatch == row.scope.batch))
                {
                    throw new OperationCanceledException(token);
                }

                row.scope.details.batches.library.journal.Acknowledge(row.scope.batch);
            }
        }

        internal sealed class BatchRetryScope
        {
            public string id;
            public Button retry;
            public Button cancel;
            public BatchRowScope row;

            internal void OnCancel(object sender, RoutedEventArgs e)
            {
                // Acts only when rows are unchanged, this row is the armed one and nothing is
                // submitting; a click from a stale or different row leaves the armed state alone.
                if (row.scope.details.batches.library.operation.Current && row.originalRows == row.scope.details.rowOperation && row.scope.details.armed == id && !row.scope.details.submitting)
                {
                    row.scope.details.armed = null;
                    ResetRetry();
                }
            }

            /// <summary>
            /// UpdateActions runs after the label reset because clearing or changing armed alters
            /// which other actions are allowed.
            /// </summary>
            internal void ResetRetry()
            {
                retry.Content = "重试此颜色 · ¥0.50";
                cancel.IsVisible = false;
                row.scope.details.UpdateActions();
            }

            internal async void OnRetryClick(object sender, RoutedEventArgs e)
            {
                await row.scope.details.form.Run(RetryAsync);
            }

            internal async Task RetryAsync()
            {
                BatchScope scope = row.scope;
                BatchDetailsScope details = scope.details;
                // Silently ignores the click while the scope is stale, rows were rebuilt, a submit
                // or load is running, or a different row is armed, so at most one row is armed at
                // a time.
                if (!details.actionsFresh || !details.IsCurrent(scope.version, scope.batch) || row.originalRows != details.rowOperation || details.submitting || details.loading || (details.armed != null && details.armed != id))
                {
                    return;
                }

                // First click only arms: armed goes from null to id, the label switches to its
                // confirm text and cancel appears. A second click on the same row then passes the
                // guard because armed equals id.
                if (details.armed == null)
                {
                    details.armed = id;
                    retry.Content = "确认重试此颜色 · ¥0.50";
                    cancel.IsVisible = true;
                    details.UpdateActions();
                    return;
                }

                // A local batch makes no network call: it stores a one-id selection for whoever
                // opened the window and closes it.
                if (row.localBatch)
                {
                    details.localRetrySelection = new string[] { id };
                    details.form.Window.Close();
                    return;
                }

                // Revalidate may rebuild rows; if rowOperation moved, this row's scope no longer
                // matches and the submit is abandoned.
                details.Revalidate(scope.version, scope.batch);
                if (row.originalRows != details.rowOperation)
                {
                    return;
                }

                // submitting is set before the await so clicks on any row fail the guard during
                // the request.
                details.submitting = true;
                details.armed = null;
                cancel.IsVisible = false;
                details.UpdateActions();
                try
                {
                    await details.batches.library.host.client.RetryBatchItemAsync(scope.batch, id, details.form.Cancellation.Token);
                    details.Revalidate(scope.version, scope.batch);
                }
                catch (Exception ex) when (details.IsCurrent(scope.version, scope.batch))
                {
                    // The exception filter only catches while the scope is current; otherwise the
                    // exception leaves this method and reaches form.Run.
                    details.summary.Text = ex.Message + "；请查询原批次，勿重复提交。";
                }
                finally
                {
                    // submitting is always cleared, but the retry button is disabled only for a
                    // current scope, so a row cannot be retried twice after one attempt, success
                    // or failure.
                    details.submitting = false;
                    if (details.IsCurrent(scope.version, scope.batch))
                    {
                        details.UpdateActions();
                        retry.IsEnabled = false;
                    }
                }

                // Runs only after the try completes or the filtered catch handles an error; an
                // exception that escapes the filter skips this refresh.
                await details.RefreshAsync(refreshForms: false);
            }
        }

        internal sealed partial class BatchReviewScope
        {
            public JsonElement preview;
            public bool continuation;
            public StyleLibraryView view;
            public List<CheckBox> eligible;
            public HashSet<string> chosen;
            public int unit;
            public string fingerprint;
            public JsonElement[] rows;
            public TextBlock totals;
            public Button confirm;
            public Button all;
            public Button clear;
            public List<Task> mediaTasks;
            public SemaphoreSlim gate;
            public ScrollViewer list;
            public int columns;
            public Grid grid;

            /// <summary>
            /// Only sets the checkboxes and never writes chosen directly.
            /// </summary>
            internal Task SelectAll()
            {
                if (operation.Current)
                {
                    foreach (CheckBox item in eligible)
                    {
                        item.IsChecked = true;
                    }
                }

                return Task.CompletedTask;
            }

            internal Task ClearAll()
            {
                if (operation.Current)
                {
                    foreach (CheckBox item in eligible)
                    {
                        item.IsChecked = false;
                    }
                }

                return Task.CompletedTask;
            }

            internal Task Confirm()
            {
                if (!operation.Current || !form.Window.IsVisible || form.Cancellation.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }

                operation.Check();
                form.Check();
                // Ordinal sort by SelectionKey makes the submitted order independent of click
                // order.
                string[] array = chosen.OrderBy(SelectionKey, StringComparer.Ordinal).ToArray();
                if (array.Length == 0)
                {
                    return Task.CompletedTask;
                }

                // Rechecks the preview's unit and fingerprint against the captured values, and
                // requires every chosen id to have a GENERATE row; any mismatch aborts with an
                // error.
                if (BatchUnit(preview) != unit || fingerprint != BatchText(preview, "fingerprint") || array.Any(IsNotGeneratable))
                {
                    throw new InvalidOperationException("当前报价或商品已变化，请重新预览。");
                }

                // checked arithmetic throws OverflowException instead of wrapping; for example 3
                // ids at unit 50 give a total of 150.
                accepted = new BatchReview(fingerprint, array, unit, checked(array.Length * unit));
                form.Window.Close();
                return Task.CompletedTask;
            }

            /// <summary>
            /// True when no row has this id with reason GENERATE, including when the id is absent
            /// from rows altogether.
            /// </summary>
            internal bool IsNotGeneratable(string id)
            {
                return !rows.Any(i => GroupStyleSelection.Id(i) == id && BatchText(i, "reason") == "GENERATE");
            }

            internal void UpdateTotals()
            {
                // num is in cents and is shown divided by 100: 4 chosen at unit 50 gives 200,
                // displayed as ¥2.00.
                int num = checked(chosen.Count * unit);
                totals.Text = (continuation ? $"重试 {chosen.Count} 个失败颜色 · 本次合计 ¥{(decimal)num / 100m:0.00}" : $"已勾选 {chosen.Count} 个颜色 · 生成 {chosen.Count} 张 · 合计 ¥{(decimal)num / 100m:0.00}");
                confirm.Content = $"确认{(continuation ? "重试" : "生成")} {chosen.Count} 张 · ¥{(decimal)num / 100m:0.00}";
                confirm.IsEnabled = chosen.Count > 0;
                // Select-all stays enabled while fewer ids are chosen than there are eligible
                // boxes.
                all.IsEnabled = chosen.Count < eligible.Count;
                clear.IsEnabled = chosen.Count > 0;
            }

            internal void UpdateColumns()
            {
                // Two columns from a list width of 440 upward, else one; the early return skips
                // relayout on size changes that keep the same count.
                int num = list.Bounds.Width >= 440 ? 2 : 1;
                if (num == columns)
                {
                    return;
                }

                columns = num;
                grid.ColumnDefinitions = new ColumnDefinitions(columns == 2 ? "*,*" : "*");
                grid.RowDefinitions.Clear();
                // Reflows the children row-major. With 5 children and 2 columns, child 4 lands at
                // row 2, column 0, and three Auto rows exist.
                for (int i = 0; i < grid.Children.Count; i++)
                {
                    if (i % columns == 0)
                    {
                        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    }

                    Grid.SetRow(grid.Children[i], i / columns);
                    Grid.SetColumn(grid.Children[i], i % columns);
                }
            }

            internal void OnListSizeChanged(object sender, SizeChangedEventArgs e)
            {
                UpdateColumns();
            }
        }

        internal sealed class BatchCardScope
        {
            public BatchReviewScope review;
            public JsonElement item;
            public Border card;
            public CheckBox box;
            public string id;
            public Image image;
            public TextBlock placeholder;
            public TextBlock counts;

            internal void UpdateCard()
            {
                // A null IsChecked counts as unchecked for both brushes.
                card.Background = Brush.Parse(box.IsChecked.GetValueOrDefault() ? "#339C8DF6" : "#12FFFFFF");
                card.BorderBrush = Brush.Parse(box.IsChecked.GetValueOrDefault() ? "#B7A6F9" : "#26FFFFFF");
            }

            internal void OnChecked(object sender, RoutedEventArgs e)
            {
                // chosen is a set, so a repeated checked event does not double-count an id.
                if (box.IsChecked.GetValueOrDefault())
                {
                    review.chosen.Add(id);
                }
                else
                {
                    review.chosen.Remove(id);
                }

                UpdateCard();
                review.UpdateTotals();
            }

            internal void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
            {
                // Starts a cover load each time the card attaches to the visual tree, passes the
                // shared gate, and records the task in mediaTasks.
                review.mediaTasks.Add(review.view.LoadBatchCover(review.operation, review.form, item, image, placeholder, counts, review.gate));
            }
        }

        internal sealed partial class StyleExtractionScope
        {
            public StyleLibraryView view;
            public int version;
            public StyleLibraryStyle existing;
            public string originalPhoto;
            public List<(CheckBox Check, StyleLibraryPhoto Photo)> choices;
            public bool analysis;
            public int price;
            public bool legacyAccessory;
            public TextBlock fee;
            public Button confirm;
            public bool submitting;
            public bool recovering;
            public int maxPhotos;
            public StyleExtractionSubmission pending;
            public StyleLibraryStyle style;
            public bool recoveryComplete;
            public string[] recoveryJobs;
            public HashSet<string> completedRecovery;
            public StyleLibraryStyle recovered;
            public Button parentAnalysis;
            public StyleExtractionJournal journal;
            public bool originalRequest;
            public int depth;
            public string retryFromJobId;

            internal bool IsCurrent()
            {
                // Requires the view to still own the dialog, an unchanged detail version, the same
                // selected style instance (reference equality) and the same photo id.
                return view.Owns() && version == view.detailVersion && ReferenceEquals(view.selected, existing) && view.photoId == originalPhoto;
            }

            internal void UpdateFee()
            {
                int num = choices.Count(x => x.Check.IsChecked.GetValueOrDefault());
                // Analysis charges the flat price if any photo is picked, and non-legacy charges a
                // flat 50. Legacy charges 50 per photo, so 3 photos give 150, shown as ¥1.50.
                int num2 = (analysis ? ((num > 0) ? price : 0) : ((!legacyAccessory) ? ((num > 0) ? 50 : 0) : (num * 50)));
                fee.Text = $"已选 {num} 张 · 合计 {num2}分（¥{(decimal)num2 / 100m:0.00}）";
                // In analysis mode with nothing pending, confirm also stays disabled while any
                // style photo is AnalysisPending.
                confirm.IsEnabled = !submitting && !recovering && num > 0 && num <= maxPhotos && (pending != null || !analysis || !style.Photos.Any(AnalysisPending));
                if (num > maxPhotos)
                {
                    // The message is set only when over the limit and is not cleared here once the
                    // count drops back.
                    dialog.Message.Text = (legacyAccessory ? "旧版原请求最多8张照片。" : "整组最多20张照片。");
                }
            }

            internal bool IsNotRecovered(string id)
            {
                // True for any id not yet in completedRecovery.
                return !completedRecovery.Contains(id);
            }

            internal void OnChoiceChanged(object sender, RoutedEventArgs e)
            {
                UpdateFee();
            }
        }
    }
}
