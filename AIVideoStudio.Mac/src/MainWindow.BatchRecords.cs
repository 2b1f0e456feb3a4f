/*
 * Shows one style's batch generation records in a dialog and acts on them. Remote batches and
 * locally journalled batches are merged, filtered to the style, and a batch with active work is
 * picked first. While the dialog is open, a shared BatchRecords object holds its state, and its
 * handlers, timer and page loads all run through LoadBatchRecord. The Revision and RowOperation
 * counters let a load or retry button that a newer selection, page or close has overtaken stop
 * without writing. The dialog reopens in a loop: a local retry is run after it closes, and a
 * remote continuation is previewed, reviewed and submitted before it reopens.
 */
using Avalonia; using Avalonia.Automation; using Avalonia.Automation.Peers; using Avalonia.Controls; using Avalonia.Controls.ApplicationLifetimes; using Avalonia.Controls.Primitives; using Avalonia.Input; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Platform.Storage; using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services; using System.Diagnostics; using System.Globalization; using System.Net.Http; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.Json; using Microsoft.Win32.SafeHandles;
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
private sealed partial class StyleLibraryView
{
/// <summary>
/// Mutable state shared by every handler of one ShowBatchRecords call; the same instance is reused
/// each time the loop reopens the dialog.
/// </summary>
private sealed class BatchRecords
{
public StyleLibraryStyle Style;
public BatchOperation Operation;
public List<JsonElement> Batches = new List<JsonElement>();
/// <summary>
/// Keyed by batch_id with ordinal comparison; ToDictionary throws on a duplicate id, and the outer
/// catch then shows the message.
/// </summary>
public Dictionary<string, JsonElement> OwnPending = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
public string SelectedBatch;
public bool Continuation;
/// <summary>
/// Set to the single colour id by a row's retry button; non-null after the dialog closes means a
/// local retry.
/// </summary>
public string[] LocalRetrySelection;
public OwnedForm Form;
public ComboBox Picker;
public TextBlock Summary;
public StackPanel Rows;
public Button Query;
public Button Proceed;
public Button Previous;
public Button Next;
public TextBlock PageLabel;
public BatchTimer Timer;
public BatchRecordRefreshState RefreshState;
public int Page;
public int Pages;
/// <summary>
/// Bumped on each new selection and on close; a load compares it with the value it captured.
/// </summary>
public int Revision;
public bool Loading;
public bool Submitting;
public bool ActionsFresh;
/// <summary>
/// Any non-null value blocks selection, paging and loading.
/// </summary>
public string Armed;
public List<Button> RetryButtons;
/// <summary>
/// Generation of the rendered rows; each retry button captures it and ignores clicks once rows are
/// rebuilt.
/// </summary>
public int RowOperation;
}

private async Task ShowBatchRecords(StyleLibraryStyle style)
{
// Returns without a dialog while busy, while another dialog is open or while a batch operation is
// running.
if (busy || dialogs.Count != 0 || batchOperation != null)
{
return;
}
using (var operation = new BatchOperation(this, style))
{
var journal = BatchJournal;
try
{
var records = new BatchRecords { Style = style, Operation = operation };
IReadOnlyList<JsonElement> remote;
try
{
remote = await client.BatchesAsync(operation.Token);
operation.Check();
}
catch (Exception) when (operation.Current && ClientBatchSnapshots().Length != 0)
{
remote = Array.Empty<JsonElement>();
status.Text = "远端批次暂不可用，当前显示本机客户端批次。";
}
// The journal is captured before the first await and loaded on the thread pool.
var local = await Task.Run(() => journal.Load(), operation.Token);
operation.Check();
// Sorting on a boolean puts batches with active work first; OrderByDescending is stable, so the
// merged order holds within each group.
records.Batches = GroupStyleBatchProgress.ForStyle(MergeClientBatches(remote), style.StyleId)
.OrderByDescending(b => GroupStyleBatchProgress.From(b).Active > 0)
.ToList();
records.OwnPending = local.Where(b => IsOwnPendingBatch(b, style))
.ToDictionary(b => BatchText(b, "batch_id"), StringComparer.Ordinal);
foreach (var pending in records.OwnPending.Values)
{
// A journalled batch the remote list does not contain yet is put at the front as a placeholder.
if (!records.Batches.Any(b => BatchText(b, "batch_id") == BatchText(pending, "batch_id")))
{
records.Batches.Insert(0, pending);
}
}
// With no batches at all, the operation is disposed and old recipe records are recovered instead.
if (records.Batches.Count == 0)
{
operation.Dispose();
await RecoverOldRecipeRecordsAsync(style, null);
return;
}
// The first batch with active work is selected, otherwise the first batch.
records.SelectedBatch = BatchText(records.Batches.FirstOrDefault(b => GroupStyleBatchProgress.From(b).Active > 0, records.Batches[0]), "batch_id");
// Each pass opens the dialog once; a local retry or a continuation attempt leads to another pass,
// and a plain close breaks out.
while (operation.Current)
{
records.Continuation = false;
records.LocalRetrySelection = null;
using (records.Form = new OwnedForm(this, "批量生成记录 · " + style.Name, "StyleLibraryBatchRecordsDialog", operation.Token))
{
// Owner width 900 gives 820, capped at 720; owner width 400 gives 320, raised to 380.
records.Form.Window.Width = Math.Min(720, Math.Max(380, owner.Bounds.Width - 80));
records.Form.Window.Height = Math.Min(820, Math.Max(620, owner.Bounds.Height - 80));
records.Form.DetachForm();
records.Picker = new ComboBox
{
Name = "StyleBatchRecordPicker",
ItemsSource = records.Batches.Select(b => $"{BatchText(b, "group_name")} · {BatchNumber(b, "generate_count")} 张 · {ShortId(BatchText(b, "batch_id"))}").ToArray(),
};
// FindIndex returns -1 when the selected id is no longer listed, which falls back to index 0.
records.Picker.SelectedIndex = Math.Max(0, records.Batches.FindIndex(b => IsSelectedBatchRecord(records, b)));
records.Summary = T("正在查询原批次…", 13);
records.Summary.Name = "StyleBatchRecordSummary";
records.Rows = new StackPanel { Name = "StyleBatchRecordRows", Spacing = 12 };
// Placeholder actions; the real click handlers are attached below once the timer exists.
records.Query = B("刷新进度／续查原任务", "StyleBatchRecordQuery", () => Task.CompletedTask);
records.Proceed = B("继续生成（0）", "StyleBatchRecordContinue", () => Task.CompletedTask);
records.Proceed.Classes.Add("primary");
records.Proceed.IsEnabled = false;
records.Previous = B("上一页", "StyleBatchRecordPrevious", () => Task.CompletedTask);
records.Next = B("下一页", "StyleBatchRecordNext", () => Task.CompletedTask);
records.PageLabel = T("", 12);
records.PageLabel.Name = "StyleBatchRecordPage";
var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
pager.Children.Add(records.Previous);
pager.Children.Add(records.PageLabel);
pager.Children.Add(records.Next);
var pickerLabel = T("选择批次", 13);
pickerLabel.Name = "StyleBatchRecordPickerLabel";
AutomationProperties.SetLabeledBy(records.Picker, pickerLabel);
records.Form.Form.Children.Add(pickerLabel);
records.Form.Form.Children.Add(records.Picker);
records.Form.Form.Children.Add(records.Summary);
records.Form.Form.Children.Add(records.Query);
var scroll = new ScrollViewer { Name = "StyleBatchRecordScroll", Content = records.Rows };
var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
layout.Children.Add(records.Form.Form);
Grid.SetRow(scroll, 1);
layout.Children.Add(scroll);
var footer = Col(new Control[] { pager, T("关闭记录窗口后，已提交任务仍在后台继续。", 12) });
using (records.Timer = new BatchTimer())
{
// Paging, counters and flags are reset on every open, because the records object outlives each
// dialog.
records.RefreshState = new BatchRecordRefreshState();
records.Page = 0;
records.Pages = 1;
records.Revision = 0;
records.Loading = false;
records.Submitting = false;
records.ActionsFresh = false;
records.Armed = null;
records.RetryButtons = new List<Button>();
records.RowOperation = 0;
records.Picker.SelectionChanged += (_, _) => SelectBatchRecord(records);
records.Previous.Click += (_, _) => PreviousBatchRecordPage(records);
records.Next.Click += (_, _) => NextBatchRecordPage(records);
records.Query.Click += (_, _) => QueryBatchRecords(records);
records.Proceed.Click += (_, _) => ProceedBatchRecords(records);
records.Timer.Tick = () => RefreshBatchRecords(records);
// The first load runs on Opened, since LoadBatchRecord returns early while the window is not
// visible.
records.Form.Window.Opened += (_, _) => OpenBatchRecords(records);
await records.Form.Show(footer, records.Proceed, layout, "关闭");
// After the dialog closes, both counters are bumped so an in-flight load or stale retry button
// stops writing.
records.Timer.Stop();
records.Revision++;
records.RowOperation++;
}
}
operation.Check();
// A row retry, or Proceed on a client batch, retries locally; the batches are merged again, and
// the loop reopens the dialog.
if (records.LocalRetrySelection != null || (records.Continuation && IsClientBatchId(records.SelectedBatch)))
{
await RetryClientBatch(style, records.SelectedBatch, records.LocalRetrySelection, operation);
operation.Check();
records.Batches = GroupStyleBatchProgress.ForStyle(MergeClientBatches(records.Batches), style.StyleId).ToList();
continue;
}
if (!records.Continuation)
{
break;
}
try
{
var batchId = records.SelectedBatch;
var preview = await client.PreviewContinuationAsync(batchId, operation.Token);
operation.Check();
var review = await ReviewBatch(operation, preview, true, false);
operation.Check();
if (review != null && review.Selected.Length != 0)
{
// The key is SHA-256 over the fingerprint and the serialized selection, so an identical review
// always yields the same key.
var requestKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(review.Fingerprint + JsonSerializer.Serialize(review.Selected))));
await client.ContinueBatchAsync(batchId, requestKey, review.Fingerprint, review.Selected, operation.Token);
operation.Check();
status.Text = $"已继续原批次，重试 {review.Selected.Length} 个颜色。";
}
}
catch (OperationCanceledException) when (!operation.Current)
{
throw;
}
catch (Exception ex)
{
if (operation.Current)
{
status.Text = ex.Message + "；请查询原批次，勿重复提交。";
}
}
}
}
catch (OperationCanceledException)
{
}
catch (Exception ex)
{
if (operation.Current)
{
status.Text = ex.Message;
}
}
}
}

// The batch records dialog's steps (ShowBatchRecords above). Revision drops the result of a read
// that a newer selection has overtaken; a failed colour of a local batch is retried after the
// dialog closes (RetryClientBatch), a remote batch continues through Proceed.
private static bool IsOwnPendingBatch(JsonElement batch, StyleLibraryStyle style) =>
BatchIsStyle(batch, style.StyleId) && BatchText(batch, "batch_id").Length > 0;

private static bool IsSelectedBatchRecord(BatchRecords records, JsonElement batch) => BatchText(batch, "batch_id") == records.SelectedBatch;

/// <summary>
/// Unlike paging, a new selection is not blocked by Loading: it bumps Revision to abandon the
/// running load and clears Loading so a new load can start.
/// </summary>
private Task SelectBatchRecord(BatchRecords records)
{
if (records.Picker.SelectedIndex < 0 || records.Armed != null || records.Submitting) return Task.CompletedTask;
records.Revision++;
records.RowOperation++;
// A fresh refresh state forces the next load to rebuild rows even if the content is unchanged.
records.Timer.Stop(); records.Rows.Children.Clear(); records.RetryButtons.Clear(); records.RefreshState = new();
// Proceed stays inert until a load of the new batch sets the tag again.
records.Proceed.Tag = false;
records.Summary.Text = "正在查询原批次…"; records.Loading = false; records.Page = 0;
records.SelectedBatch = BatchText(records.Batches[records.Picker.SelectedIndex], "batch_id");
return records.Form.Run(() => LoadBatchRecord(records));
}

private Task PreviousBatchRecordPage(BatchRecords records)
{
if (records.Loading || records.Armed != null || records.Submitting) return Task.CompletedTask;
records.Page = Math.Max(0, records.Page - 1);
return records.Form.Run(() => LoadBatchRecord(records));
}

private Task NextBatchRecordPage(BatchRecords records)
{
if (records.Loading || records.Armed != null || records.Submitting) return Task.CompletedTask;
// The page is not bounded here; LoadBatchRecord clamps it to the last page.
records.Page++;
return records.Form.Run(() => LoadBatchRecord(records));
}

// This is the only entry point that resumes a local batch; refresh and paging read without side
// effects.
private Task QueryBatchRecords(BatchRecords records) => records.Form.Run(() => LoadBatchRecord(records, true));

private Task ProceedBatchRecords(BatchRecords records)
{
// The continuation itself is previewed, reviewed and confirmed after the dialog closes.
if (records.Loading || records.Submitting || records.Proceed.Tag is not true) return Task.CompletedTask;
// Closing ends Show in ShowBatchRecords, whose loop then acts on Continuation.
records.Continuation = true;
records.Form.Window.Close();
return Task.CompletedTask;
}

private Task RefreshBatchRecords(BatchRecords records) => records.Form.Run(() => LoadBatchRecord(records));

private Task OpenBatchRecords(BatchRecords records) => records.Form.Run(() => LoadBatchRecord(records));

/// <summary>
/// Reads a local batch through ReadClientBatch, which may resume it only when explicitResume is
/// set, or finds a remote batch by id in the full list, then renders summary, Proceed and the
/// current page of rows.
/// </summary>
private async Task LoadBatchRecord(BatchRecords records, bool explicitResume = false)
{
if (records.Loading || records.Submitting || records.Armed != null || !records.Operation.Current || records.Form.Cancellation.IsCancellationRequested || !records.Form.Window.IsVisible) return;
records.Loading = true; records.ActionsFresh = false;
// The batch and revision are captured before any await, so a load that a newer selection has
// overtaken stops without writing to the page.
var batch = records.SelectedBatch; var version = records.Revision;
// True only while the captured batch and revision are still current and the dialog is open.
bool Target() => version == records.Revision && batch == records.SelectedBatch && records.Operation.Current && records.Form.Window.IsVisible;
try
{
var localBatch = IsClientBatchId(batch);
// ReadClientBatch gets a check that the captured revision is still current.
var item = localBatch
? await ReadClientBatch(batch, explicitResume, records.Form.Cancellation.Token, () => version == records.Revision)
: (await client.BatchesAsync(records.Form.Cancellation.Token)).FirstOrDefault(b => BatchText(b, "batch_id") == batch);
if (!Target()) return;
// A batch journalled here but not yet listed by the server shows its journal entry; once the
// server lists it, the placeholder is dropped.
if (item.ValueKind == JsonValueKind.Object) records.OwnPending.Remove(batch);
else if (records.OwnPending.TryGetValue(batch, out var journalled)) item = journalled;
// A missing item, one from another style, or an id mismatch is treated as an error and not
// rendered.
if (item.ValueKind != JsonValueKind.Object || !BatchIsStyle(item, records.Style.StyleId) || BatchText(item, "batch_id") != batch)
throw new InvalidOperationException("原批次身份不一致，请重新打开记录。");
var progress = GroupStyleBatchProgress.From(item);
// The processing count is Active minus queued minus unknown, floored at zero.
records.Summary.Text = $"完成 {BatchNumber(item, "succeeded")} · 失败 {BatchNumber(item, "failed")} · 排队 {BatchNumber(item, "queued")} · 处理中 {Math.Max(0, progress.Active - BatchNumber(item, "queued") - BatchNumber(item, "unknown"))} · 待确认 {BatchNumber(item, "unknown")} · 跳过 {BatchNumber(item, "skipped")}\n{BatchProgressNotice(item, progress)}\n{BatchPerson(item)}";
// A local batch with unknown results that cannot continue shows how many results await
// confirmation.
records.Proceed.Content = localBatch && BatchNumber(item, "unknown") > 0 && !progress.CanContinue ? $"结果待确认（{BatchNumber(item, "unknown")}）" : progress.ButtonText;
records.Proceed.Tag = progress.CanContinue;
records.Proceed.IsEnabled = progress.CanContinue;
// The timer runs only while the batch has active work, so a finished batch stops polling.
if (progress.Active > 0) records.Timer.Start(); else records.Timer.Stop();
// Items are cloned so they stay valid beyond the parsed document.
var entries = item.TryGetProperty("items", out var itemsNode) && itemsNode.ValueKind == JsonValueKind.Array ? itemsNode.EnumerateArray().Select(i => i.Clone()).ToArray() : [];
// Pages round up, with at least one page; the current page is clamped so a shrunken batch never
// leaves it past the end.
records.Pages = Math.Max(1, (entries.Length + 49) / 50); records.Page = Math.Clamp(records.Page, 0, records.Pages - 1);
records.ActionsFresh = true; records.PageLabel.Text = $"{records.Page + 1} / {records.Pages} 页";
// The same page content skips the rebuild, so a timer tick does not recreate rows and buttons.
if (!records.RefreshState.Update(item, records.Page)) return;
var rowGeneration = ++records.RowOperation;
records.Rows.Children.Clear(); records.RetryButtons.Clear();
foreach (var row in entries.Skip(records.Page * 50).Take(50))
{
var id = GroupStyleSelection.Id(row); var state = BatchText(row, "state");
// A state outside the five named ones shows as processing.
var panel = Col(T($"{BatchText(row, "name")} · {GroupStyleSelection.Color(row)} · {(state == "SUCCEEDED" ? "完成" : state == "FAILED" ? "失败" : state == "SKIPPED" ? BatchReason(BatchText(row, "reason")) : state == "UNKNOWN" ? "结果待确认" : state == "READY" ? "排队等待" : "处理中")}"));
panel.Name = "StyleBatchRecordRow-" + id; panel.Spacing = 4;
if (BatchText(row, "error") is { Length: > 0 } error) panel.Children.Add(T(error, 12));
if (state == "FAILED" && localBatch)
{
// The click only records the colour and closes; the retry itself runs after the dialog closes.
var retry = B("重试此颜色 · ¥0.50", "StyleBatchRetry-" + id, () =>
{
// A retry button from an earlier rebuild, or one clicked while loading, does nothing.
if (!records.Operation.Current || records.Loading || records.Submitting || !records.ActionsFresh || rowGeneration != records.RowOperation || batch != records.SelectedBatch) return Task.CompletedTask;
records.LocalRetrySelection = [id];
records.Form.Window.Close();
return Task.CompletedTask;
});
records.RetryButtons.Add(retry); panel.Children.Add(retry);
}
records.Rows.Children.Add(panel);
}
}
catch (OperationCanceledException) { }
catch (Exception ex)
{
// The error is shown only if this load still owns the page.
if (Target()) records.Summary.Text = ex.Message + "；保留原批次，不重复提交。";
}
finally
{
// Only the load that still matches the current revision clears loading and the pager.
if (version == records.Revision)
{
records.Loading = false;
if (records.Operation.Current && records.Form.Window.IsVisible)
{
records.Previous.IsEnabled = records.Page > 0; records.Next.IsEnabled = records.Page + 1 < records.Pages;
}
}
}
}

// Remembers the last rendered batch content and page; Update is false when nothing changed.
private sealed class BatchRecordRefreshState
{
private string? rendered;
/// <summary>
/// The key is the raw batch JSON plus the page, so a change of either counts as new content.
/// </summary>
internal bool Update(JsonElement batch, int page)
{
var value = batch.GetRawText() + "|" + page;
if (value == rendered) return false;
rendered = value;
return true;
}
}
}
}
