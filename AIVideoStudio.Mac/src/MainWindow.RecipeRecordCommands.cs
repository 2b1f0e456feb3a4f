/*
 * Sends each dialog command through form.Run to an async batch action. The actions share the
 * revision counter, the active batch id and the loading and writing flags. StopPendingAsync needs
 * two clicks and then calls RunBatchActionAsync. PreviewRetryAsync fetches a continuation preview
 * and lists its eligible items as checkboxes. RefreshAsync clears the view and prepares it again.
 * Each action captures revision and id before its await and checks them afterwards through Begin
 * and Current.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Avalonia.Controls;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window {
private sealed partial class StyleLibraryView {
// The button handlers and actions of the old recipe records dialog (RecoverOldRecipeRecordsAsync, MainWindow.RecipeRecords.cs).
private sealed partial class BatchView {
internal async void OnFirstCommand() { await form.Run(RefreshAsync); }
internal async void OnSecondCommand() { await form.Run(ApproveAsync); }
internal async void OnThirdCommand() { await form.Run(PreviewRetryAsync); }
internal async void OnFourthCommand() { await form.Run(StopPendingAsync); }
internal async void OnFifthCommand() { await form.Run(ConfirmAsync); }
internal async void OnSixthCommand() { await form.Run(PreviousAsync); }
internal async void OnSeventhCommand() { await form.Run(NextAsync); }
/// <summary>
/// Reload calls Prepare with false as its second argument, while RefreshAsync passes true after
/// resetting page, snapshot and rows.
/// </summary>
internal async void OnReload() { await form.Run(() => Prepare(false, false)); }
/// <summary>
/// The first click only arms stop and relabels the button. Disarm runs before arming, so another
/// armed action is cleared. The stop call is made on a second click while armed is still "stop".
/// </summary>
internal async Task StopPendingAsync() { if (!stop.IsEnabled) return; if (armed != "stop") { Disarm(); armed = "stop"; stop.Content = "确认停止未提交项"; return; } await RunBatchActionAsync(owner.client.StopRecipeBatchAsync); }
/// <summary>
/// The cost is divided by 100m and shown with two decimals, so 1250 is listed as ¥12.50. Every box
/// starts checked, and confirmRetry shows only if at least one item was eligible.
/// </summary>
internal async Task PreviewRetryAsync() { if (!retry.IsEnabled) return; string id = ActiveId(); int rev = revision; loading = true; Disarm(); RenderButtons(); try { continuation = await owner.client.PreviewRecipeContinuationAsync(id, form.Cancellation.Token); Begin(rev, id); StylingBatchReview.ValidateContinuationPreview(continuation, StylingBatchReview.ValidateWorkflowVersion(snapshot, 0)); foreach (var item in StylingBatchReview.Items(continuation).Where(StylingBatchReview.Eligible)) { var box = new CheckBox { Content = BatchText(item, "name") + " · " + GroupStyleSelection.Color(item) + $" · ¥{StylingBatchReview.ItemCost(continuation, item) / 100m:0.00}", IsChecked = true }; selected.Add((box, GroupStyleSelection.Id(item))); review.Children.Add(box); } confirmRetry.IsVisible = selected.Count > 0; } finally { loading = false; if (Current(rev, id)) RenderButtons(); } }
/// <summary>
/// Returns at once during a write or while the window is hidden. Incrementing revision first means
/// values captured by an action before this refresh no longer match it.
/// </summary>
internal async Task RefreshAsync() { if (writing || !form.Window.IsVisible) return; ++revision; page = 0; snapshot = default; rows.Children.Clear(); samples.Children.Clear(); await Prepare(false, true); }
/// <summary>
/// Captures revision and batch id before the await; Begin after the call and Current afterwards use them,
/// so a refresh mid-call can discard late results. The error is held until the flags are cleared,
/// then rethrown with its original stack trace.
/// </summary>
internal async Task RunBatchActionAsync(Func<string, CancellationToken, Task<JsonElement>> action) { string id = ActiveId(); int rev = revision; loading = writing = true; confirmRetry.IsEnabled = false; RenderButtons(); Exception? error = null; try { await action(id, form.Cancellation.Token); Begin(rev, id); } catch (Exception x) { error = x; } loading = writing = false; if (Current(rev, id)) { confirmRetry.IsEnabled = true; await Prepare(false, false); } if (error != null) ExceptionDispatchInfo.Capture(error).Throw(); }
}
}
}
