/*
 * Runs history-workspace actions that touch the cloud or the run queue: recovering a job's image
 * or video results, and queuing the filtered drafts in a batch. Both take a snapshot of the
 * workspace revision before awaiting. Each then passes a check that fails once the list has
 * changed or the workspace no longer owns it, so stale results or confirmations are not applied.
 */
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
            // At most one query runs at a time. A query is also refused while this workspace does
            // not own the job or the job cannot be queried.
            if (!Owns() || !Member(job) || !RecoveryOwner(job) || queryOperation != null
                || (image ? !CanQueryImages(job) : !Model.CanQueryHistoryVideo(job))) return;
            var frozen = Freeze(new JobItemViewModel[] { job }).Single();
            // If either revision changes mid-query, the callback below returns false.
            var version = revision;
            var selection = selectionRevision;
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // These fields record the running query so the rest of the workspace can see it.
            queryOperation = operation; queryJob = job;
            try
            {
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
            var jobs = Freeze(filtered.Where(Model.CanQueueDraft)); if (jobs.Length == 0) return;
            // Only image tasks count toward this total. For example, two image drafts missing 3
            // and 2 shots plus one video draft give 5.
            var photos = jobs.Where(job => job.Item.IsImageTask).Sum(job => job.Item.MissingShotCount);
            if (!await ConfirmAsync("批量执行 " + jobs.Length + " 个草稿", "仅执行当前筛选中的可运行草稿（所有分页）。预计补生成 " + photos + " 张图片；已有图片保留，只生成缺失部分。新生成按当前价格计费，按最大同时执行数 " + Settings.MaxConcurrentJobs + " 排队。已排队、已有云端任务号的任务跳过，请先查询已有结果。", "加入执行队列", () => Owns() && version == revision)) return;
            // Checked again after the awaited confirmation, because the list or a draft's state
            // may have changed while the dialog was open.
            var current = jobs.Where(StillMember).Select(job => job.Item).Where(Model.CanQueueDraft);
            Model.QueueDrafts(current);
            if (Owns()) Refresh();
        }
    }
}
