/*
 * Drives the photo white-model manager window: importing or downloading an action-library ZIP,
 * choosing a source photo, running a paid white-model generation in the background, and choosing
 * up to three entries as fixed actions. Import, generation and deletion re-check phr() after each
 * await and stop when it returns false. libraryBusy and phn.phl.whiteModelWork.Running together
 * decide which controls are enabled, through UpdatePhotoBatchManagerState. A finished generation
 * is applied to the target slot only if the session, both epoch counters and that slot are still
 * as they were when it started. WhiteModelRow and WhiteModelToggle share the owner's ordered
 * selected list, which holds at most three ids.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class ayp
    {
        /// <summary>
        /// Gets a ZIP path from one of three sources: a cloud download when download is true,
        /// otherwise an injected ActionLibraryZipPicker if one is set, otherwise the system file
        /// picker. It then imports the ZIP and reports how many entries were added and skipped.
        /// libraryBusy is set before the state refresh, so the import and download buttons are
        /// disabled for the whole run.
        /// </summary>
        internal async Task PhotoBatchManagerSelectAsync(bool download)
        {
            if (!phr() || libraryBusy) return;
            libraryBusy = true;
            UpdatePhotoBatchManagerState();
            try
            {
                string? zip;
                if (download)
                {
                    zip = await new CloudActionLibraryClient(Services.HttpClient, session.Item1,
                        message => Services.Logger.Write(message)).DownloadAsync(
                        Path.Combine(AppPaths.RootDirectory, "action-library-downloads"),
                        null, modal.Token);
                }
                else if (phn.phl.ActionLibraryZipPicker is { } picker)
                {
                    // WaitAsync lets the modal token end the wait even if the picker itself
                    // ignores cancellation.
                    zip = await picker().WaitAsync(modal.Token);
                }
                else
                {
                    var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "导入动作库 ZIP", AllowMultiple = false,
                        FileTypeFilter = [new FilePickerFileType("动作库 ZIP")
                        { Patterns = ["*.zip"], AppleUniformTypeIdentifiers = ["public.zip-archive"] }]
                    });
                    // A cancelled picker gives an empty list, and a non-local item gives a null
                    // path; both end the method at the next check without importing.
                    zip = files.FirstOrDefault()?.TryGetLocalPath();
                }
                // Re-checked because the window may have closed while the download or picker was
                // pending.
                if (!phr() || zip is null) return;
                // The import runs on the thread pool so extracting the archive does not block the
                // UI thread.
                PhotoActionLibraryImportResult result = await Task.Run(() => PhotoWhiteModelStore.ImportLibrary(
                    zip, null, modal.Token), modal.Token);
                if (!phr()) return;
                c.RefreshActionLibraryState(); phs();
                status.Text = $"动作库导入完成：新增 {result.Added} 个，跳过 {result.Skipped} 个。";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (phr()) status.Text = ex.Message; }
            finally
            {
                // This runs on every exit, including the early returns, so the busy flag cannot
                // stay set.
                libraryBusy = false;
                if (phr()) UpdatePhotoBatchManagerState();
            }
        }

        internal Task StartActionLibraryWork(bool download)
        {
            // The task is stored in libraryWork before it is returned, so other code can await the
            // running import.
            return libraryWork = PhotoBatchManagerSelectAsync(download);
        }

        internal Task ImportActionLibraryAsync()
        {
            return StartActionLibraryWork(false);
        }

        internal Task DownloadActionLibraryAsync()
        {
            return StartActionLibraryWork(true);
        }

        /// <summary>
        /// A supplied path (from a drop) skips the picker. Only the first path that passes
        /// screening becomes the source.
        /// </summary>
        internal async Task SelectPhotoBatchSourceAsync(string? suppliedPath = null)
        {
            try
            {
                string? path = suppliedPath;
                if (path is null)
                {
                    var picker = phn.phl.CreationImagePicker ?? phn.phl.picker.PickImageAsync;
                    path = await picker().WaitAsync(modal.Token);
                }
                if (!phr() || path is null) return;
                ImagePickScreening screened =
                    await phn.phl.ScreenPhotoPathsAsync([path], modal.Token);
                if (!phr()) return;
                // If nothing passes screening, the screening message is shown and the previous
                // source is kept.
                if (screened.Accepted.Count == 0) { status.Text = screened.ProblemText; return; }
                source = screened.Accepted[0];
                // A new photo always needs a fresh fee confirmation.
                consent.IsChecked = false;
                sourcePreview.Content = phn.phl.PhotoPreview(source, 480, null, 120, true, false, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (phr()) status.Text = ex.Message; }
        }

        internal Task PickPhotoBatchSourceAsync()
        {
            return SelectPhotoBatchSourceAsync(null);
        }

        internal Task DropPhotoBatchSourceAsync(IReadOnlyList<string> paths)
        {
            // Only the first dropped path is used; any others are ignored.
            return SelectPhotoBatchSourceAsync(paths[0]);
        }

        internal void ShowStatus(string message)
        {
            status.Text = message;
        }

        /// <summary>
        /// Returns the session captured for this window; callers compare it with
        /// PhotoBatchSession() to detect a context change.
        /// </summary>
        internal object PhotoBatchSessionKey()
        {
            return session;
        }

        /// <summary>
        /// The checks run in order: no generation already running, source exists, consent checked,
        /// cloud billing available. Every input is then captured up front, so edits made in the
        /// window during the run do not affect it.
        /// </summary>
        internal void GenerateWhiteModel()
        {
            if (!phr() || phn.phl.whiteModelWork?.Running == true) return;
            if (!File.Exists(source)) { status.Text = "请先上传人物动作照片。"; return; }
            if (consent.IsChecked != true) { status.Text = "请确认本次 ¥0.50 费用。"; return; }
            if (!Services.CanUseCloudBilling || Services.Billing is null)
            { status.Text = "请先登录云端账号。"; return; }
            var frozen = Services.CloneCurrentSettings();
            // A CloudBillingClient is rebuilt to read the frozen settings clone, so a settings
            // change mid-run does not alter billing. Any other billing implementation is used as
            // it is.
            var billing = Services.Billing is CloudBillingClient
                ? new CloudBillingClient(Services.HttpClient, () => frozen, Services.Logger.Write)
                : Services.Billing;
            var job = new MainWindow.WhiteModelWork {
                Stop = CancellationTokenSource.CreateLinkedTokenSource(
                    phn.phl.photoScreenLifetime.Token)
            };
            phn.phl.whiteModelWork = job;
            // Slots are 1-based while the captured array is 0-based; targetSlot 2 reads index 1.
            // The value is compared again before the result is applied.
            string? previousId = c.CaptureFixedActions()[phn.targetSlot - 1];
            // SelectedIndex is -1 when no style is selected; Math.Max maps that to the first
            // style.
            string input = source, styleId = PhotoWhiteModelPrompts.All[Math.Max(0, styles.SelectedIndex)].Id;
            var startedSession = session;
            Action cancelGeneration = () => job.Stop.Cancel();
            phn.phl.photoPreviewStops.Add(cancelGeneration);
            Action retarget = () =>
            {
                if (startedSession != PhotoBatchSession()) cancelGeneration();
            };
            // retarget cancels the job if a settings change switches the batch session; it is
            // unsubscribed in the finally block.
            Services.SettingsChanged += retarget; string displayName = name.Text;
            Task task = GenerateAndSelectAsync();
            phn.phl.photoScreenWork.Add(task); _ = RemoveWhenCompleteAsync();
            // Consent is cleared as soon as the job starts, so each charge needs its own
            // confirmation.
            consent.IsChecked = false;
            phn.phl.WhiteModelChanged?.Invoke();

            async Task GenerateAndSelectAsync()
            {
                try
                {
                    var progress = new Progress<string>(text =>
                    {
                        job.Status = text;
                        phn.phl.WhiteModelChanged?.Invoke();
                    });
                    // An injected WhiteModelGenerationOverride replaces the real generator when it
                    // is set.
                    PhotoWhiteModelGenerationResult result = await (phn.phl
                            .WhiteModelGenerationOverride ?? new PhotoWhiteModelGenerator(Services.HttpClient,
                            billing!, message => Services.Logger.Write(message)).GenerateAsync)(
                        input, styleId, displayName, progress, job.Stop.Token);
                    // The entry is already saved at this point, so the status reports it whether
                    // or not it gets applied.
                    job.ResultId = result.Entry.Id; job.Status = $"已保存：{result.Entry.Name}";
                    // The result is applied only when every start condition still holds. For
                    // example, if the user changed the target slot during the run, the entry stays
                    // saved but the slot keeps the user's choice.
                    if (!job.Stop.IsCancellationRequested && !phn.phl.photoBatchWindowClosed
                        && startedSession == PhotoBatchSession() && epoch == Interlocked.Read(
                            ref phn.phl.photoBatchSessionEpoch)
                        && generation == Interlocked.Read(ref phn.phl.creationOperationGeneration)
                        && c.CaptureFixedActions()[phn.targetSlot - 1] == previousId
                        && !c.IsComposerInputLocked)
                    {
                        c.SetImageFixedAction(phn.targetSlot, result.Entry.Id);
                        job.Status += $"，已应用到动作 {phn.targetSlot}";
                    }
                }
                catch (OperationCanceledException) { job.Status = "已取消白模生成。"; }
                catch (Exception ex) { job.Status = $"白模生成失败：{ex.Message}"; }
                finally
                {
                    // Running is cleared before listeners are notified, so they see a finished
                    // job. Both cancel hooks are removed before Dispose so nothing can call Cancel
                    // on a disposed source.
                    job.Running = false;
                    Services.SettingsChanged -= retarget;
                    phn.phl.photoPreviewStops.Remove(cancelGeneration);
                    job.Stop.Dispose();
                    phn.phl.WhiteModelChanged?.Invoke();
                    if (!phn.phl.photoBatchWindowClosed) {
                        var current = PhotoBatchSession();
                        // The status bar is updated only if the window still shows the session
                        // that started the job.
                        if (startedSession == current)
                            phn.phl.vm.StatusBar = job.Status;
                    }
                }
            }

            async Task RemoveWhenCompleteAsync()
            {
                // The task is removed from photoScreenWork only after it completes, so code
                // awaiting that collection still sees unfinished work.
                await task;
                phn.phl.photoScreenWork.Remove(task);
            }
        }

        internal void UpdatePhotoBatchManagerState()
        {
            if (!phr()) return;
            bool running = phn.phl.whiteModelWork?.Running == true;
            // Editing controls stay disabled while a generation is running or an import is busy.
            // The progress bar and the cancel button appear only while a generation is running.
            name.IsEnabled = consent.IsEnabled = styles.IsEnabled = pick.IsEnabled =
                generate.IsEnabled = !running && !libraryBusy;
            importActions.IsEnabled = downloadActions.IsEnabled = !libraryBusy && !running;
            progressBar.IsVisible = cancelWork.IsVisible = running;
            if (phn.phl.whiteModelWork is { } work)
                status.Text = work.Status + (running ? $" · 已用 {(DateTimeOffset.UtcNow - work.Started).TotalSeconds:0} 秒（关闭管理窗口后继续生成）" : "");
            if (!running)
                phs();
        }

        internal void PhotoBatchSettingsChanged(object? sender, EventArgs e)
        {
            // Settings changes only need a refresh while a job is running, because the
            // elapsed-time text changes only then.
            if (phn.phl.whiteModelWork?.Running != true) return;
            UpdatePhotoBatchManagerState();
        }

        internal void ClosePhotoBatchManagerBecauseContextChanged()
        {
            modal.Cancel();
            // Closing is queued on the UI thread instead of being called directly, so it runs
            // after the current handler returns. Cancelling the modal token first ends any awaits
            // still pending in this window.
            Dispatcher.UIThread.Post(window.Close);
        }

        internal void ClosePhotoBatchManagerIfSessionChanged()
        {
            if (session != PhotoBatchSession())
                ClosePhotoBatchManagerBecauseContextChanged();
        }

        internal void PhotoBatchManagerDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            ClosePhotoBatchManagerBecauseContextChanged();
        }

        internal void ApplySelectedActions()
        {
            if (!phr() || c.IsComposerInputLocked) return;
            // Fills slots 1 to 3 in the order the entries were checked and clears the rest. For
            // example, selected [A] sets slot 1 to A and slots 2 and 3 to "".
            for (int i = 0; i < 3; i++) c.SetImageFixedAction(i + 1, i < selected.Count ? selected[i] : "");
            window.Close();
        }
    }

    private sealed class WhiteModelRow
    {
        public PhotoWhiteModelEntry entry = null!;
        public ayp owner = null!;

        /// <summary>
        /// After confirmation, removes the entry from the store and from the selection, clears
        /// every fixed slot that still refers to it, then refreshes the library state.
        /// </summary>
        internal async Task DeleteAsync()
        {
            if (!owner.phr()) return;
            bool confirmed = await AppDialogs.ShowAsync(owner.window, new AppDialogRequest("删除白模",
                "删除“" + entry.Name + "”？引用此白模的固定动作将清空。", AppDialogKind.Danger, "确认删除",
                null, "取消", null, null, "AppDialog", "AppDialogPrimary", "AppDialogCancel"),
                owner.phr, owner.modal.Token) == AppDialogResult.Primary;
            // Re-checked because the window may have closed while the dialog was open.
            if (!owner.phr() || !confirmed) return;
            PhotoWhiteModelStore.Delete(entry.Id);
            owner.selected.Remove(entry.Id);
            for (int i = 0; i < 3; i++)
            {
                // The actions are re-captured on each pass so each check sees clears made earlier
                // in the loop; slot numbers are i + 1.
                if (owner.c.CaptureFixedActions()[i] == entry.Id)
                    owner.c.ClearImageFixedAction(i + 1);
            }
            owner.c.RefreshActionLibraryState();
            owner.phs();
        }
    }

    private sealed class WhiteModelToggle
    {
        public CheckBox toggle = null!;
        public WhiteModelRow row = null!;

        /// <summary>
        /// Keeps owner.selected as an ordered list of checked ids with no duplicates and no more
        /// than three entries.
        /// </summary>
        internal void Toggled(object? sender, RoutedEventArgs e)
        {
            var owner = row.owner;
            if (!owner.phr()) return;
            // The Contains check stops a repeated checked event from adding the same id twice.
            if (toggle.IsChecked == true && !owner.selected.Contains(row.entry.Id))
            {
                // A fourth check is undone instead of replacing an earlier choice.
                if (owner.selected.Count >= 3)
                {
                    toggle.IsChecked = false;
                    owner.status.Text = "最多选择 3 个，请先取消一个。";
                    return;
                }
                owner.selected.Add(row.entry.Id);
            }
            else if (toggle.IsChecked != true)
            {
                owner.selected.Remove(row.entry.Id);
            }
            // An id that is no longer in the store is shown as the raw id instead of a name.
            owner.selection.Text = "勾选顺序：" + string.Join(" → ",
                owner.selected.Select(id => PhotoWhiteModelStore.Find(id)?.Name ?? id));
        }
    }
}
