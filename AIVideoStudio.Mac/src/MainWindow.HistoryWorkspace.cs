/*
 * Builds the history list's per-job UI: thumbnail buttons for result and material files, and a
 * HistoryRow that spreads one job across eight grid columns. A row's Update reads the job's view
 * model and its local output files. It rebuilds the result strip and cover only when the output
 * list or the workspace's membership version changes, then calls Layout. Layout switches sizes,
 * text and visibility between compact and full modes from the workspace's compactLayout flag.
 * Check boxes write into the workspace's shared checkedJobs set, and menu actions run through
 * ExecuteAsync.
 */
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class HistoryWorkspace
    {
        // A result or material thumbnail; double-click opens it: images in the preview window
        // (moving across previewPaths), videos with the system player.
        internal Button ResultTile(JobItemViewModel job, string path, double width, double height, IReadOnlyList<string>? previewPaths = null)
        {
            // The preview is 8 units smaller than the tile on each axis (a 76x104 tile shows a
            // 68x96 preview), while Padding stays zero.
            var tile = new Button { Name = "HistoryResultTile", Content = owner.Preview(path, width - 8, height - 8), Width = width, Height = height, Padding = new Thickness(0), DataContext = job };
            ToolTip.SetTip(tile, Path.GetFileName(path) + " · 双击查看");
            tile.DoubleTapped += (_, _) =>
            {
                // Owns() is checked at click time, and the same delegate goes to the preview
                // window so it can repeat the check later.
                if (!Owns()) return;
                // The extension is lowercased, so ".MOV" counts as video; any other extension, or
                // none, opens the image preview, which gets a one-item list when previewPaths is
                // null.
                if (new[] { ".mp4", ".mov", ".m4v" }.Contains(Path.GetExtension(path).ToLowerInvariant())) MacShell.Open(path);
                else owner.OpenImagePreview(path, previewPaths ?? [path], owns: Owns);
            };
            return tile;
        }

        private sealed partial class HistoryRow
        {
            private readonly HistoryWorkspace workspace;
            private readonly ContentControl cover = new() { Name = "HistoryRowCover" };
            private readonly TextBlock title = Text("", 15, "#F2F3F5");
            private readonly TextBlock summary = Text("", 12, "#ADB4C7");
            private readonly TextBlock storage = Text("", 11, "#ADB4C7");
            private readonly StackPanel results = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            private readonly ScrollViewer resultsScroll;
            private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 1, Height = 4 };
            private readonly TextBlock stage = Text("", 12, "#F2F3F5");
            private readonly TextBlock cost = Text("", 12, "#F2F3F5");
            private readonly ContentControl badge = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            private readonly Control status;
            private readonly Button actions = new() { Name = "HistoryRowActions", Content = "任务操作", VerticalAlignment = VerticalAlignment.Center };
            private readonly ContextMenu menu = new();
            /// <summary>
            /// Last MembershipVersion this row rendered for; a different value makes Update drop
            /// the cached tiles and keys.
            /// </summary>
            private long membership;
            /// <summary>
            /// Newline-joined output paths and cover path last rendered, letting Update skip
            /// rebuilding tiles when nothing changed.
            /// </summary>
            private string resultKey = "", coverKey = "";

            internal JobItemViewModel Job { get; }
            internal Grid Grid { get; } = RowGrid();
            internal CheckBox Check { get; } = new() { Name = "HistoryRowCheck", VerticalAlignment = VerticalAlignment.Center };

            // One list row in the columns of RowGrid and the header: check, cover, task info,
            // result strip, progress, cost, status and the task menu.
            internal HistoryRow(HistoryWorkspace workspace, JobItemViewModel job)
            {
                this.workspace = workspace;
                Job = job;
                Grid.Name = "HistoryRow";
                // Seeded from the shared set before the handler is attached, so this initial value
                // does not fire it; a rebuilt row keeps its selection.
                Check.IsChecked = workspace.checkedJobs.Contains(job);
                Check.IsCheckedChanged += (_, _) =>
                {
                    if (Check.IsChecked == true) workspace.checkedJobs.Add(job); else workspace.checkedJobs.Remove(job);
                    workspace.UpdateChecks();
                };
                Grid.Children.Add(Check);
                Grid.SetColumn(cover, 1); Grid.Children.Add(cover);
                title.TextWrapping = TextWrapping.NoWrap; title.TextTrimming = TextTrimming.CharacterEllipsis;
                var info = Column(title, summary, storage); info.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(info, 2); Grid.Children.Add(info);
                resultsScroll = new ScrollViewer { Content = results, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
                Grid.SetColumn(resultsScroll, 3); Grid.Children.Add(resultsScroll);
                var state = Column(stage, progress); state.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(state, 4); Grid.Children.Add(state);
                cost.HorizontalAlignment = HorizontalAlignment.Right; cost.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cost, 5); Grid.Children.Add(cost);
                // status is the same control as badge; Layout hides it through this field.
                status = badge;
                Grid.SetColumn(badge, 6); Grid.Children.Add(badge);
                actions.Click += (_, _) =>
                {
                    if (!workspace.Owns()) return;
                    // The menu is built from the job's current actions each time it opens.
                    menu.Items.Clear();
                    foreach (var action in workspace.TaskActions(Job))
                    {
                        var item = new MenuItem { Header = action.Label };
                        // Each item captures its own action and runs it for this row's Job through
                        // ExecuteAsync.
                        item.Click += async (_, _) => await workspace.ExecuteAsync(Job, action.Run);
                        menu.Items.Add(item);
                    }
                    menu.Open(actions);
                };
                Grid.SetColumn(actions, 7); Grid.Children.Add(actions);
                // Fills the row with the job's current state as soon as it is built.
                Update();
            }

            internal void Update()
            {
                // On a version change, both containers and both keys are emptied, so the checks
                // below are forced to rebuild the strip and cover.
                if (membership != workspace.MembershipVersion(Job))
                {
                    membership = workspace.MembershipVersion(Job);
                    results.Children.Clear();
                    cover.Content = null;
                    resultKey = coverKey = "";
                }
                title.Text = Job.Title;
                // CreatedAt is shown in local time; OOTD is tested before image, so a job flagged
                // as both is labelled OOTD.
                summary.Text = $"{Job.Record.CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm} · {(Job.IsOotdTask ? "OOTD 任务" : Job.IsImageTask ? "图片任务" : "视频任务")}";
                storage.Text = "本机记录 · " + Storage(Job);
                // Cents are divided as decimal, e.g. 1250 gives "¥12.50"; a null amount shows a
                // dash.
                cost.Text = Job.Record.BilledCent is { } cents ? $"¥{cents / 100m:F2}" : "—";
                progress.Value = Job.Progress;
                // The bar spins while the job is active with no progress yet, and is hidden once
                // the job is inactive.
                progress.IsIndeterminate = Job.IsActive && Job.Progress <= 0;
                progress.IsVisible = Job.IsActive;
                // Active jobs show their detail text. OOTD jobs count only files that exist,
                // adding the video part only when n > 0, e.g. 3 images and 0 videos gives "3 张搭配".
                // Image jobs clamp the target to at least 1, so a zero target reads "0/1 张".
                stage.Text = Job.IsActive ? Job.DetailDisplay
                    : Job.IsOotdTask
                        ? $"{Job.Record.ImageOutputPaths.Count(path => File.Exists(path))} 张搭配" + (Job.Record.OotdVideoPaths.Count(path => File.Exists(path)) is var n && n > 0 ? $" · {n} 条视频" : "")
                        : Job.IsImageTask ? $"{Job.ImageShotsDone}/{Math.Max(1, Job.ImageShotTarget)} 张"
                        : Job.HasOutput ? "已生成" : "—";
                // The badge's Tag caches the status text, so StatusBadge is rebuilt only when that
                // text changes.
                if (badge.Tag as string != Job.StatusDisplay)
                {
                    badge.Tag = Job.StatusDisplay;
                    badge.Content = StatusBadge(Job);
                }
                var outputs = HistoryResultFiles.LocalOutputs(Job.Record);
                var signature = string.Join("\n", outputs);
                // The strip is also rebuilt when empty, e.g. after a membership reset. The first
                // output is used as the cover below, so the strip takes the first VisibleCount
                // outputs and drops that one; a count of 4 puts outputs two through four in the
                // strip.
                if (resultKey != signature || results.Children.Count == 0)
                {
                    resultKey = signature;
                    results.Children.Clear();
                    foreach (var path in outputs.Take(HistoryInlinePreviews.VisibleCount(!Job.IsImageTask, outputs.Count))
                            .Skip(1))
                        results.Children.Add(workspace.ResultTile(Job, path, 76, 104));
                }
                // Layout, called at the end of Update, sets this again and hides the strip in
                // compact mode.
                resultsScroll.IsVisible = results.Children.Count > 0;
                // Without outputs, the cover falls back to the first material tile's path; with
                // neither, a text label is shown instead of a tile.
                var coverPath = outputs.FirstOrDefault()
                    ?? Job.MaterialGroups.SelectMany(group => group.Tiles).Select(tile => tile.Path).FirstOrDefault();
                if (coverKey != coverPath || cover.Content is null)
                {
                    coverKey = coverPath ?? "";
                    cover.Content = coverPath is null ? Text(Job.IsImageTask ? "图片" : "视频", 12, "#F2F3F5")
                        : workspace.ResultTile(Job, coverPath, 80, 112);
                }
                // The row is laid out 16 units narrower than the row group.
                Layout(workspace.rowGroup.Width - 16);
            }

            internal void Layout(double width)
            {
                var compact = workspace.compactLayout;
                LayoutRow(Grid, width, compact);
                Grid.MinHeight = compact ? 96 : 112;
                cover.Width = compact ? 56 : 80;
                cover.Height = compact ? 78 : 112;
                // ResultTile built the cover at 80x112, so it is resized to match the compact or
                // full cover box.
                if (cover.Content is Button tile)
                {
                    tile.Width = cover.Width;
                    tile.Height = cover.Height;
                }
                title.FontSize = compact ? 14 : 15;
                summary.MaxLines = 2;
                summary.TextTrimming = TextTrimming.CharacterEllipsis;
                storage.MaxLines = compact ? 2 : 1;
                storage.TextTrimming = TextTrimming.CharacterEllipsis;
                // Compact mode hides the status and cost columns, so this line carries storage,
                // stage or detail, and cost instead, replacing the text Update set.
                storage.Text = compact
                    ? $"{Storage(Job)} · {(Job.IsActive ? Job.DetailDisplay : stage.Text)} · {cost.Text}"
                    : "本机记录 · " + Storage(Job);
                status.IsVisible = cost.IsVisible = !compact;
                // This overrides the visibility set in Update, so compact rows never show the
                // result strip.
                resultsScroll.IsVisible = !compact && results.Children.Count > 0;
                actions.Content = compact ? "详情" : "任务操作";
                actions.Margin = new Thickness();
                actions.Padding = compact ? new Thickness(6) : new Thickness(8, 6);
                actions.MinWidth = compact ? 56 : 0;
            }

            /// <summary>
            /// Closes this row's task menu if it is open.
            /// </summary>
            internal void Stop() => menu.Close();
        }
    }
}
