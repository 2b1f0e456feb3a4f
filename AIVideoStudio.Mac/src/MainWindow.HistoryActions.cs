/*
 * Runs the history list's bulk actions: continuing image jobs, deleting local history records and
 * resuming a pending photo finish. Each action captures the eligible jobs and the current
 * `revision` and `selectionRevision`, asks for confirmation through ConfirmAsync, then rechecks
 * those counters and each job's membership before acting. A history refresh or selection change
 * while a dialog is open therefore cancels the work or narrows it. The `busy` flag and
 * `confirmation` field keep to one dialog at a time, while `queryOperation` and `queryJob` track
 * the running photo-finish call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class HistoryWorkspace
    {
        /// <summary>
        /// Returns true only if the primary button was chosen and, after the dialog closed, the
        /// workspace still owns the view, neither counter moved and valid() still holds.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string content, string accept, Func<bool> valid)
        {
            if (busy || !Owns() || !valid()) return false;
            busy = true;
            UpdateChecks();
            var version = selectionRevision;
            var historyRevision = revision;
            var dialog = AppDialogs.Create(owner, new AppDialogRequest(title, content,
                accept.Contains("删除") ? AppDialogKind.Danger : AppDialogKind.Confirmation,
                accept, null, "取消", null, null,
                "HistoryConfirmation", "HistoryConfirmAccept", "HistoryConfirmCancel"), null);
            confirmation = dialog;
            // Closes the open dialog on the UI thread if the workspace lifetime is cancelled;
            // disposing the registration on return detaches it.
            using var registration = lifetime.Token.Register(() => Dispatcher.UIThread.Post(() => dialog?.Close()));
            try
            {
                return await dialog.ShowDialog<AppDialogResult>(owner) == AppDialogResult.Primary
                    && Owns() && historyRevision == revision
                    && version == selectionRevision && valid();
            }
            catch (Exception exception)
            {
                // The error is shown only while the captured state is still current, so a dialog
                // from stale state cannot overwrite a newer status.
                if (Owns() && historyRevision == revision && version == selectionRevision && valid())
                    Model.StatusBar = "操作暂时无法打开，请关闭当前提示后重试：" + exception.Message;
                return false;
            }
            finally
            {
                // Cleared only if no other dialog has replaced this one.
                if (ReferenceEquals(confirmation, dialog)) confirmation = null;
                busy = false;
                if (Owns()) UpdateChecks();
            }
        }

        private async Task ContinueAsync(IEnumerable<JobItemViewModel> source)
        {
            var jobs = Freeze(source.Where(Model.CanContinueHistory));
            if (jobs.Length == 0) return;
            var version = revision;
            var selection = selectionRevision;
            // For example, jobs missing 2 and 3 shots give 5 in the prompt.
            var missing = jobs.Sum(job => job.Item.MissingShotCount);
            if (!await ConfirmAsync($"继续 {jobs.Length} 个图片任务",
                $"预计补生成 {missing} 张缺失图片；已确认的原费用预留继续沿用，其他缺失图片按当前价格计费。保留已有图片，按最大同时执行数 {Settings.MaxConcurrentJobs} 排队；已执行、已排队和有云端任务号的任务跳过。", "继续生成",
                () => version == revision && jobs.Any(StillMember))) return;
            var queued = 0;
            foreach (var item in jobs)
            {
                // Rechecked per job, since its state may change while the dialog is open; `queued`
                // counts only the jobs actually continued.
                if (!StillMember(item) || !Model.CanContinueHistory(item.Item)) continue;
                Model.ContinueImageShots(item.Item); queued++;
            }
            // If the view changed meanwhile, its status and list are left alone.
            if (Owns() && version == revision && selection == selectionRevision)
            {
                Model.StatusBar = $"已将 {queued} 个任务加入执行队列。";
                Refresh();
            }
        }

        private async Task DeleteAsync(IEnumerable<JobItemViewModel> source)
        {
            var jobs = Freeze(source.Where(Model.CanRemoveHistory));
            if (jobs.Length == 0) return;
            var version = revision;
            var selection = selectionRevision;
            if (!await ConfirmAsync($"删除 {jobs.Length} 条记录", "只移除本机历史记录，素材和生成文件保留，不删除云端任务。正在执行的任务会跳过；尚未开始的排队任务会取消。", "删除记录",
                () => version == revision && jobs.Any(StillMember))) return;
            var removed = 0; var skipped = 0; var failed = 0;
            foreach (var target in jobs)
            {
                // Jobs that dropped out of the list or became non-removable count as skipped
                // rather than failed.
                if (!StillMember(target) || !Model.CanRemoveHistory(target.Item))
                { skipped++; continue; }
                // A failed removal is logged and the loop moves on, so one failure does not stop
                // the remaining deletions.
                try { Model.Remove(target.Item); removed++; }
                catch (Exception exception)
                {
                    failed++;
                    Logger.Write("删除本机历史记录失败：" + exception.Message);
                }
            }
            if (Owns() && version == revision && selection == selectionRevision)
            {
                Model.StatusBar = $"已删除 {removed} 条本机记录，文件仍保留。" +
                    (skipped > 0 ? $" 跳过 {skipped} 条。" : "") +
                    (failed > 0 ? $" {failed} 条删除失败，请重试。" : "");
                Refresh();
            }
        }

        private async Task ContinueFinishAsync(JobItemViewModel job)
        {
            // Does nothing while a dialog or another photo-finish call is running, or if the job
            // is active or has no pending finish.
            if (!Owns() || busy || queryOperation is not null || !Member(job) ||
                !RecoveryOwner(job) || !job.HasPendingPhotoFinish || job.IsActive) return;
            var frozen = Freeze([job]).Single(); var version = revision; var selection = selectionRevision;
            var settings = job.Record.PhotoFinish.Snapshot();
            var receipts = System.Text.Json.JsonSerializer.Serialize(job.Record.PhotoFinishReceipts);
            var paths = job.Record.ImageOutputPaths.Where(File.Exists)
                .Distinct(StringComparer.Ordinal).ToArray();
            var hashes = await hashOriginalsAsync(paths, lifetime.Token);
            // With no existing original on disk, nothing is hashed and the method returns
            // silently.
            if (!Current() || hashes.Count == 0) return;
            if (!Unchanged())
            {
                Model.StatusBar = "原图、参数或费用状态已变化，请刷新后重新确认。"; return;
            }
            if (!await ConfirmAsync("继续照片后期",
                $"仅处理当前已有的 {hashes.Count} 张本机原图，按每张 0.05 元计费，最多 ¥{hashes.Count * 5 / 100m:F2}。保留原图，沿用原后期参数；不查询或下载其他图片。", "确认后期费用", Current)) return;
            // Rehashing after the dialog, with both sets ordered by key, detects originals added,
            // removed or edited during confirmation.
            var currentHashes = await hashOriginalsAsync(paths, lifetime.Token); if (!Current()) return;
            if (!Unchanged() || !currentHashes.OrderBy(entry => entry.Key).SequenceEqual(hashes.OrderBy(entry => entry.Key)))
            {
                Model.StatusBar = "原图、参数或费用状态已变化，请刷新后重新确认。"; return;
            }
            // Another operation may have started during the awaits above.
            if (queryOperation is not null) return;
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                queryOperation = operation; queryJob = job;
                // The callback lets the model stop once the job leaves the list or either counter
                // changes.
                await Model.ContinueExistingPhotoFinishAsync(job, hashes, settings, operation.Token,
                    () => StillMember(frozen) && revision == version && selection == selectionRevision);
            }
            finally { if (ReferenceEquals(queryOperation, operation)) { queryOperation = null; queryJob = null; } }

            // True while the frozen job is still listed and neither counter has moved since the
            // start.
            bool Current() => StillMember(frozen) && revision == version && selection == selectionRevision;

            // Snapshot() throws on invalid values, so a snapshot taken here has passed validation.
            bool Unchanged() => settings.Equals(job.Record.PhotoFinish.Snapshot()) &&
                receipts == System.Text.Json.JsonSerializer.Serialize(job.Record.PhotoFinishReceipts);
        }
    }
}
