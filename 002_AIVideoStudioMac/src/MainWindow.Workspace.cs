using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FileSystemInfo = System.IO.FileSystemInfo;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class HistoryWorkspace
    {
        private async System.Threading.Tasks.Task QueryResults(JobItemViewModel job, bool image)
        {
            // Only one query may run at a time, and only for a job this workspace still lists and
            // owns for recovery; a second click while one is pending does nothing.
            if (!Owns() || !Member(job) || !RecoveryOwner(job) || queryOperation != null
                || (image ? !CanQueryImages(job) : !Model.CanQueryHistoryVideo(job))) return;
            var frozen = Freeze(new JobItemViewModel[] { job }).Single();
            // The list and selection revisions are captured so the recovery callback can tell
            // whether the list or selection changed while it was awaiting.
            var version = revision;
            var selection = selectionRevision;
            // Linked to the workspace lifetime, so closing the workspace also cancels an in-flight
            // query.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            queryOperation = operation; queryJob = job;
            try
            {
                // The predicate is re-checked by the model during recovery; any change in
                // ownership, membership, list revision or selection makes it return false.
                if (image) await Model.RecoverImageShotsAsync(job, operation.Token, () => Owns() && Member(job)
                        && RecoveryOwner(job) && revision == version && selection == selectionRevision, false);
                else await Model.ResumeAsync(job, operation.Token, () => Owns() && Member(job) && RecoveryOwner(job)
                        && revision == version && selection == selectionRevision);
            }
            finally { if (ReferenceEquals(queryOperation, operation)) { queryOperation = null; queryJob = null; } }
        }

        private async System.Threading.Tasks.Task QueueBatch()
        {
            var version = revision;
            // The drafts are frozen from the whole filtered set, not just the visible page; with
            // none to run, no confirmation is shown.
            var jobs = Freeze(filtered.Where(Model.CanQueueDraft)); if (jobs.Length == 0) return;
            // Only image tasks add to the estimate, counting just their missing shots; for example
            // two drafts missing 3 and 5 shots give 8.
            var photos = jobs.Where(job => job.Item.IsImageTask).Sum(job => job.Item.MissingShotCount);
            // The confirmation stays valid only while the list revision is unchanged and the
            // workspace is still owned.
            if (!await ConfirmAsync("批量执行 " + jobs.Length + " 个草稿", "仅执行当前筛选中的可运行草稿（所有分页）。预计补生成 " + photos + " 张图片；已有图片保留，只生成缺失部分。新生成按当前价格计费，按最大同时执行数 " + Settings.MaxConcurrentJobs + " 排队。已排队、已有云端任务号的任务跳过，请先查询已有结果。", "加入执行队列", () => Owns() && version == revision)) return;
            // The check is repeated after the await, because jobs may have left the list or
            // stopped being queueable while the dialog was open.
            var current = jobs.Where(StillMember).Select(job => job.Item).Where(Model.CanQueueDraft);
            Model.QueueDrafts(current);
            // The refresh is skipped if the workspace lost ownership during the confirmation.
            if (Owns()) Refresh();
        }

        private IEnumerable<TaskAction> ActionMetadata(JobItemViewModel job)
        {
            // A job no longer in the list gets no actions at all, not even the log.
            if (!Member(job)) yield break;
            var frozen = Freeze(new JobItemViewModel[] { job }).Single();
            // Only the first local output is offered for viewing and opening its folder.
            var local = HistoryResultFiles.LocalOutputs(job.Record).FirstOrDefault();
            if (local != null) yield return Action(job.IsImageTask ? "查看图片" : "查看成片", () => Model.OpenPath(local));
            if (local != null) yield return Action("打开所在文件夹", () => Model.OpenContainingAsync(local));
            // Query, check and photo-finish actions are offered only to the recovery owner.
            if (RecoveryOwner(job))
            {
                if (Model.CanQueryHistoryVideo(job)) yield return Action("查询已有结果", () => QueryResults(job, false));
                if (CanQueryImages(job)) yield return Action(job.HasPendingImageAuthorization ? "核对原费用" : "查询已有图片", () => QueryResults(job, true));
                if (!job.IsActive && job.HasPendingPhotoFinish) yield return Action("继续照片后期（0.05元/张）", async () =>
                {
                    // The conditions are re-checked at click time, since the menu can be stale by
                    // then.
                    if (!Owns() || !Member(job) || !RecoveryOwner(job) || job.IsActive || !job.HasPendingPhotoFinish
                        || await model.ResumePendingPhotoFinishAsync(job)) return;
                });
            }
            if (job.CanCancelLocally) yield return Action("取消任务", () => CancelAsync(job));
            var board = job.Record.ClientBoard;
            // Archiving is offered only when no asset id exists yet and a saved local board or
            // image output is still on disk.
            if (board != null && string.IsNullOrWhiteSpace(board.AssetId) && !job.IsActive
                && (File.Exists(board.LocalPath ?? "") || job.Record.ImageOutputPaths.Any(File.Exists)))
                yield return Action("继续归档搭配图（不再扣费）",
                    () => ConfirmAndRun("继续归档云端资产", "将使用已保存的本地搭配图提交一次归档入账。", "归档", () => model.ResumeAsync(job)));
            var shoot = job.Record.ClientShoot;
            // An empty shot list on a canceled job means preparation stopped before any shot was
            // made.
            if (shoot?.Shots is { Count: 0 } && job.Status == JobStatus.Canceled)
                yield return Action("准备被中断，带回素材重新开始", () => ResumeClientShot(job));
            if (!job.IsActive && job.IsImageTask && shoot?.Shots is { Count: > 0 })
                yield return Action("带回素材重新拍摄", () => ResumeClientShot(job));
            // A pending authorization continues the original image task; without one, the missing
            // images are generated as new billed work.
            if (Model.CanContinueHistory(job))
                yield return Action(job.HasPendingImageAuthorization ? "继续原任务生成缺失图片" : "生成缺失图片（产生新费用）",
                    () => ConfirmAndRun(job.HasPendingImageAuthorization ? "继续等待原图片任务" : "补生成缺失图片", job.HasPendingImageAuthorization ? "保留原 authorization 与 content hash；图片按成功结果计费，新的文字理解会重新计费。" : $"补 {job.MissingShotCount} 张缺失图片；已有图片保留。图片按成功结果计费，文字理解会重新计费。", job.HasPendingImageAuthorization ? "继续原图片" : "生成缺失", () => model.ResumeAsync(job)));
            if (Model.CanRemoveHistory(job))
                yield return Action("删除记录", () => ConfirmAndRun("删除历史记录", "观片证据将转入隔离。输出文件会完整收集到便签“视频_yyyyMMdd”，且文件夹无需本地目录授权。", "收集并删除", () => model.RemoveHistoryAsync(job)));
            if (CanRerun(job))
                yield return Action("重新生成（新任务）", () => Rerun(job));
            // The local log action is always last and does not depend on the job state.
            yield return Action("本地日志", () => model.OpenPath(job.ErrorLogPath));
        }
    }
}
