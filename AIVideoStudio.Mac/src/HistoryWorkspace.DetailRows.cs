/*
 * Builds the history workspace's task detail panel and its task rows, and tracks which jobs are
 * current members of the list. RenderDetail turns every displayed job value into a JSON
 * fingerprint. When the main detail panel's fingerprint is unchanged, only the progress, stage and
 * status controls are refreshed; otherwise the panel is rebuilt, and the rebuild stores those
 * controls in fields for UpdateDetailProgress. ObserveMemberships gives each job a version number,
 * and Freeze and StillMember compare against it to tell whether a snapshot still refers to the
 * same live membership. BuildRow keeps the rows dictionary in step with attach and detach events.
 */
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class HistoryWorkspace
    {
        internal void RenderDetail(JobItemViewModel job, StackPanel target)
        {
            var resultPaths = HistoryResultFiles.LocalOutputs(job.Record);
            // Progress is left out of the fingerprint, so a progress tick alone never forces a
            // full rebuild. Any change to the title, status, fee, files, material groups, receipts
            // or action labels does.
            var fingerprint = JsonSerializer.Serialize(new
            {
                version = MembershipVersion(job),
                job.Title,
                job.Status,
                BilledCent = job.Record.BilledCent,
                Storage = Storage(job),
                job.IsImageTask,
                job.ImageShotTarget,
                ImageResolution = job.Record.ImageResolution,
                job.ErrorMessage,
                Groups = job.MaterialGroups.Select(group => new
                {
                    group.Label,
                    group.Tiles
                }),
                resultPaths,
                PhotoFinishReceipts = job.Record.PhotoFinishReceipts,
                Actions = TaskActions(job).Select(action => action.Label)
            });
            // Only the main detail panel goes through the rebuild check; any other target is
            // always cleared and rebuilt.
            if (target == detail && !detailRefresh.NeedsRebuild(job.Id, fingerprint))
            {
                UpdateDetailProgress(job);
                return;
            }
            target.Children.Clear();
            target.Children.Add(Text(job.Title, 20, "#F2F3F5"));
            target.Children.Add(new SelectableTextBlock { Name = "HistoryTaskId", Text = "任务 ID：" + job.Id, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            target.Children.Add(Text($"{job.Record.CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm} · {(job.IsLiveVideoTask ? "LIVE 视频任务" : job.IsImageTask ? "图片任务" : "视频任务")}", 12, "#F2F3F5"));
            detailStatus = Text(job.StatusDisplay + " · " + TaskFee(job), 13, "#F2F3F5");
            target.Children.Add(detailStatus);
            target.Children.Add(Text(Storage(job), 12, "#F2F3F5"));
            if (job.IsImageTask)
            {
                // An image task whose shot target is 0 still reads "1 张", and a missing resolution
                // is shown as "2K".
                target.Children.Add(Text($"{Math.Max(1, job.ImageShotTarget)} 张 · {job.Record.ImageResolution ?? "2K"}", 12, "#F2F3F5"));
            }
            detailProgress = new ProgressBar { Name = "HistoryDetailProgress", Height = 4 };
            detailStage = Text("", 12, "#F2F3F5");
            detailStage.Name = "HistoryDetailStage";
            target.Children.Add(detailProgress);
            target.Children.Add(detailStage);
            // Called right after the progress controls are created, so a fresh panel shows the
            // current state without waiting for the next update.
            UpdateDetailProgress(job);
            target.Children.Add(Text("输入素材", 16, "#F2F3F5"));
            var inputs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            // Paths from every group are flattened into one array and passed with each tile, so a
            // tile knows the full input set and not just its own group.
            var inputPaths = job.MaterialGroups.SelectMany(group => group.Tiles).Select(tile => tile.Path).ToArray();
            foreach (var group in job.MaterialGroups)
            {
                var tiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                foreach (var tile in group.Tiles)
                {
                    tiles.Children.Add(ResultTile(job, tile.Path, 76, 104, inputPaths));
                }
                var section = new StackPanel { Spacing = 8 };
                section.Children.Add(Text(group.Label, 12, "#ADB4C7"));
                section.Children.Add(tiles);
                inputs.Children.Add(section);
            }
            if (inputs.Children.Count > 0)
            {
                target.Children.Add(MediaStrip(inputs, "HistoryInputStrip"));
            }
            else
            {
                target.Children.Add(Text("本机未找到输入素材。", 12, "#ADB4C7"));
            }
            if (job.Record.OriginalVideoWorkflow is { WorkflowId.Length: > 0 } workflow)
            {
                var remoteMaterials = new StackPanel { Name = "HistoryWorkflowMaterials", Spacing = 8 };
                var loadOriginalMaterials = ActionButton("HistoryLoadOriginalMaterials", "读取原任务完整素材",
                    () => LoadWorkflowMaterials(job, workflow.WorkflowId, remoteMaterials));
                remoteMaterials.Children.Add(loadOriginalMaterials);
                // Jobs that fail RecoveryOwner keep a disabled button and never start a load.
                // Cached materials are rendered straight away. Otherwise loading waits until the
                // panel is on screen.
                if (!RecoveryOwner(job))
                {
                    loadOriginalMaterials.IsEnabled = false;
                }
                else if (workflowMaterials.TryGetValue(job.Id, out var cached))
                {
                    RenderWorkflowMaterials(job, remoteMaterials, cached);
                }
                else
                {
                    remoteMaterials.AttachedToVisualTree += async (_, _) =>
                        await Track(LoadWorkflowMaterials(job, workflow.WorkflowId, remoteMaterials));
                }
                // Added after the handler above, so a target already on screen still fires it.
                target.Children.Add(remoteMaterials);
            }
            target.Children.Add(Text("生成结果", 16, "#F2F3F5"));
            var outputs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var path in resultPaths)
            {
                outputs.Children.Add(ResultTile(job, path, 150, 208, resultPaths));
            }
            if (resultPaths.Count > 0)
            {
                target.Children.Add(MediaStrip(outputs, "HistoryOutputStrip"));
            }
            if (resultPaths.Count == 0)
            {
                // A completed job with no local files says the files are missing and that its
                // status and fee stand. Other jobs get a placeholder.
                target.Children.Add(Text(job.Status == JobStatus.Complete ? "本地文件未找到；任务完成状态与已结算费用不变。" : "生成结果将在这里显示。", 12, "#ADB4C7"));
            }
            if (job.Record.PhotoFinishReceipts.Count > 0)
            {
                target.Children.Add(Text("照片后期", 16, "#F2F3F5"));
                // Receipts are listed in shot-number order. A settled receipt shows its charge in
                // yuan: 1250 cents becomes "¥12.50". An unsettled one shows its error, or a
                // pending note when there is none.
                foreach (var (shotNumber, receipt) in job.Record.PhotoFinishReceipts.OrderBy(entry => entry.Key))
                {
                    target.Children.Add(Text($"第 {shotNumber} 张 · " +
                        (receipt.Settled ? $"已完成 · ¥{receipt.ChargedCent / 100m:F2}" : receipt.Error ?? "处理或费用待确认，原图保留。"), 12, "#F2F3F5"));
                    if (File.Exists(receipt.OutputPath))
                    {
                        // A tile is added only when the output file exists on disk, and it is
                        // given no path list.
                        target.Children.Add(ResultTile(job, receipt.OutputPath, 150, 208, null));
                    }
                }
            }
            if (job.HasError)
            {
                target.Children.Add(Text(job.ErrorMessage ?? "", 12, "#F1706F"));
            }
            if (job.IsClientShootPreparationIncomplete && !job.IsActive)
            {
                target.Children.Add(Text("拍摄方案尚未准备完成。请返回拍摄页重新准备。", 12, "#F1706F"));
            }
            if (JobRetryFactory.HasUnconfirmedImageSubmission(job.Record) || JobRetryFactory.HasUnconfirmedImageAuthorization(job.Record))
            {
                target.Children.Add(Text("原任务结果或费用尚未确认。请先查询已有图片；仍无法确认时，请联系管理员核对原任务。", 12, "#F4B86A"));
            }
            var actions = new StackPanel { Name = "HistoryDetailActions", Spacing = 8 };
            foreach (var action in TaskActions(job))
            {
                // The local-log action gets its own control name, so it can be found apart from
                // the other actions.
                var button = ActionButton(action.Label == "本地日志" ? "HistoryTaskLogs" : "HistoryDetailAction",
                    action.Label, () => ExecuteAsync(job, action.Run));
                button.DataContext = job;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                actions.Children.Add(button);
            }
            target.Children.Add(actions);
        }

        /// <summary>
        /// Does nothing for controls that have not been built yet. The bar spins indeterminately
        /// while the job is active with progress at 0 or below, and is hidden once the job is
        /// inactive.
        /// </summary>
        private void UpdateDetailProgress(JobItemViewModel job)
        {
            if (detailProgress is not null)
            {
                detailProgress.Value = job.Progress;
                detailProgress.IsIndeterminate = job.IsActive && job.Progress <= 0;
                detailProgress.IsVisible = job.IsActive;
            }
            if (detailStage is not null)
            {
                // Inactive image tasks show counts instead of the detail text. For example, 3 done
                // and 2 missing gives "已生成 3 张 · 还差 2 张".
                detailStage.Text = job.IsActive
                    ? job.DetailDisplay
                    : job.IsImageTask
                        ? $"已生成 {job.ImageShotsDone} 张 · 还差 {job.MissingShotCount} 张"
                        : job.DetailDisplay;
            }
            if (detailStatus is not null)
            {
                detailStatus.Text = job.StatusDisplay + " · " + TaskFee(job);
            }
        }
        /// <summary>
        /// Returns 0 for a job that is not tracked, and StillMember treats 0 as never matching.
        /// </summary>
        internal long MembershipVersion(JobItemViewModel job) => memberVersions.GetValueOrDefault(job);
        /// <summary>
        /// Jobs that left Model.Jobs lose their version and checked state, and their row is
        /// stopped. New jobs get the next counter value, so a job that is removed and added again
        /// gets a higher version than before.
        /// </summary>
        private void ObserveMemberships()
        {
            var current = Model.Jobs.ToHashSet();
            foreach (var job in memberVersions.Keys.Where(job => !current.Contains(job)).ToArray())
            {
                memberVersions.Remove(job);
                checkedJobs.Remove(job);
                rows.GetValueOrDefault(job)?.Stop();
            }
            foreach (var job in current)
            {
                if (!memberVersions.ContainsKey(job))
                {
                    memberVersions.Add(job, ++nextMemberVersion);
                }
            }
        }
        /// <summary>
        /// Jobs that fail Member are dropped. Duplicate Ids keep the first occurrence. Each
        /// snapshot captures the Id, cloud owner key and membership version at this moment.
        /// </summary>
        private FrozenJob[] Freeze(IEnumerable<JobItemViewModel> source) =>
            source.Where(Member).DistinctBy(job => job.Id)
                .Select(job => new FrozenJob(job, job.Id, job.Record.CloudOwnerKey, MembershipVersion(job)))
                .ToArray();
        /// <summary>
        /// A snapshot is valid only if the workspace still owns it, its version is nonzero and
        /// unchanged, the Id and owner key match, and the job still passes Member.
        /// </summary>
        private bool StillMember(FrozenJob frozen) => Owns() && frozen.Membership != 0 &&
            MembershipVersion(frozen.Item) == frozen.Membership && frozen.Item.Id == frozen.Id &&
            frozen.Item.Record.CloudOwnerKey == frozen.Owner && Member(frozen.Item);

        private static Grid RowGrid() =>
            new() { ColumnDefinitions = new("36,80,190,*,80,60,80,128"), RowDefinitions = new("Auto,Auto"), ColumnSpacing = 10, RowSpacing = 8 };
        /// <summary>
        /// Compact mode switches to narrower columns and hides the actions. Below 980 px wide, for
        /// example at 979, column 2 takes the star width, column 3 shrinks to 0 and its text is
        /// hidden. The action scroller then moves to row 1, column 2, spanning five columns.
        /// </summary>
        private static void LayoutRow(Grid grid, double width, bool compact = false)
        {
            grid.ColumnDefinitions = new(compact ? "28,56,*,0,0,0,70,56" : "36,80,190,*,80,60,80,128");
            grid.ColumnSpacing = compact ? 6 : 10;
            var narrow = width < 980;
            grid.ColumnDefinitions[2].Width = narrow ? new(1, GridUnitType.Star) : new(190);
            grid.ColumnDefinitions[3].Width = narrow ? new(0) : new(1, GridUnitType.Star);
            foreach (var child in grid.Children.OfType<TextBlock>().Where(child => Grid.GetColumn(child) == 3))
            {
                child.IsVisible = !narrow;
            }
            foreach (var actions in grid.Children.OfType<ScrollViewer>())
            {
                Grid.SetRow(actions, narrow ? 1 : 0);
                Grid.SetColumn(actions, narrow ? 2 : 3);
                Grid.SetColumnSpan(actions, narrow ? 5 : 1);
                if (compact)
                {
                    actions.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Registers the row under its job so membership changes can stop it.
        /// </summary>
        private Control BuildRow(JobItemViewModel job)
        {
            var row = new HistoryRow(this, job);
            rows[job] = row;
            row.Grid.DetachedFromVisualTree += (_, _) =>
            {
                // The entry is removed only if it is still this row instance, so a newer row built
                // for the same job stays registered.
                if (rows.GetValueOrDefault(job) == row)
                {
                    rows.Remove(job);
                }
                row.Stop();
            };
            // When the row is shown again it is registered once more and refreshed, which undoes
            // the removal made when it was detached.
            row.Grid.AttachedToVisualTree += (_, _) => { rows[job] = row; row.Update(); };
            return row.Grid;
        }
        /// <summary>
        /// Counts local output files. With none, a completed job reads as files not found and any
        /// other job as local history. An image task with 3 files reads "已保存到本机 3 张".
        /// </summary>
        private static string Storage(JobItemViewModel job)
        {
            var count = HistoryResultFiles.LocalOutputs(job.Record).Count;
            if (count <= 0)
            {
                return job.Status != JobStatus.Complete ? "本地历史记录" : "本地文件未找到";
            }
            return !job.IsImageTask ? "已保存到本机" : $"已保存到本机 {count} 张";
        }
    }
}
