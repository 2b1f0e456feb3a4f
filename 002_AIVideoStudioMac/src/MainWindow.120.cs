using System.Runtime.ExceptionServices;
using System.Text.Json;
using Avalonia.Controls;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
private sealed partial class StyleLibraryView {
internal sealed partial class anj {
internal async void OnFirstCommand() { await form.Run(mgm); }
internal async void OnSecondCommand() { await form.Run(mgp); }
internal async void OnThirdCommand() { await form.Run(mgr); }
internal async void OnFourthCommand() { await form.Run(mgt); }
internal async void OnFifthCommand() { await form.Run(mgv); }
internal async void OnSixthCommand() { await form.Run(mgx); }
internal async void OnSeventhCommand() { await form.Run(mgz); }
internal async void OnReload() { await form.Run(() => mgg(false, false)); }
/// <summary>
/// The first click only arms the stop button and changes its label; the stop request is sent on a
/// second click while armed is still "stop".
/// </summary>
internal async Task StopPendingAsync() { if (!stop.IsEnabled) return; if (armed != "stop") { mgf(); armed = "stop"; stop.Content = "确认停止未提交项"; return; } await RunBatchActionAsync(mfl.client.StopRecipeBatchAsync); }
/// <summary>
/// Item costs are divided by 100 for display, so 1250 shows as ¥12.50. The retry button is shown
/// only when at least one eligible item was listed.
/// </summary>
internal async Task PreviewRetryAsync() { if (!retry.IsEnabled) return; string id = mgb(); int rev = revision; loading = true; mgf(); mge(); try { continuation = await mfl.client.PreviewRecipeContinuationAsync(id, form.Cancellation.Token); mgd(rev, id); StylingBatchReview.ValidateContinuationPreview(continuation, StylingBatchReview.ValidateWorkflowVersion(snapshot, 0)); foreach (var item in StylingBatchReview.Items(continuation).Where(StylingBatchReview.Eligible)) { var box = new CheckBox { Content = BatchText(item, "name") + " · " + GroupStyleSelection.Color(item) + $" · ¥{StylingBatchReview.ItemCost(continuation, item) / 100m:0.00}", IsChecked = true }; selected.Add((box, GroupStyleSelection.Id(item))); review.Children.Add(box); } confirmRetry.IsVisible = selected.Count > 0; } finally { loading = false; if (mgc(rev, id)) mge(); } }
/// <summary>
/// Skipped while a batch write is running or the window is hidden; otherwise bumps revision so
/// in-flight results are treated as stale.
/// </summary>
internal async Task RefreshAsync() { if (writing || !form.Window.IsVisible) return; ++revision; page = 0; snapshot = default; rows.Children.Clear(); samples.Children.Clear(); await mgg(false, true); }
/// <summary>
/// Captures revision and batch id before the await; mgd after the call and mgc afterwards use them,
/// so a refresh mid-call can discard late results. The error is held until the flags are cleared,
/// then rethrown with its original stack trace.
/// </summary>
internal async Task RunBatchActionAsync(Func<string, CancellationToken, Task<JsonElement>> action) { string id = mgb(); int rev = revision; loading = writing = true; confirmRetry.IsEnabled = false; mge(); Exception? error = null; try { await action(id, form.Cancellation.Token); mgd(rev, id); } catch (Exception x) { error = x; } loading = writing = false; if (mgc(rev, id)) { confirmRetry.IsEnabled = true; await mgg(false, false); } if (error != null) ExceptionDispatchInfo.Capture(error).Throw(); }
}
}
}
