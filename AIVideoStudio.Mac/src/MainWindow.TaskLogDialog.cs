/*
 * Shows a modal, read-only log viewer for one history task, and part of the history workspace that
 * loads a task's original workflow materials and builds its action menu. The log controller builds
 * its window in the constructor and links its own cancellation source to a parent token. ShowAsync
 * starts the log load and then shows the dialog, and the copy and export buttons start tracked
 * tasks. Each await is followed by an Owns() check before any control is touched, so a stopped or
 * revoked dialog ignores late results. DisposeAsync cancels, waits for the tracked tasks and only
 * then disposes the source. The workspace fetches materials in steps and checks its selection,
 * membership and session snapshots after each await.
 */
using System.Linq;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    private sealed partial class HistoryTaskLogController : System.IAsyncDisposable
    {
        /// <summary>
        /// Holds the in-flight load, copy and export tasks. Track and RunTracked add to it, their
        /// completions remove from it, and DisposeAsync awaits a snapshot of it.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<System.Threading.Tasks.Task> work = [];
        /// <summary>
        /// Holds the redacted full log and stays empty until a load succeeds. After an export, the
        /// copy button is re-enabled only when this text is non-empty.
        /// </summary>
        private string content = "";

        /// <summary>
        /// The owns delegate is an extra ownership test from the caller, checked in Owns(). The
        /// secrets captured here redact the log at load time and are also passed to the export.
        /// </summary>
        internal HistoryTaskLogController(MainWindow owner, string id, string root, string global,
            string version, string snapshot, string[] secrets, System.Func<bool> owns,
            System.Threading.CancellationToken parent)
        {
            (this.owner, this.id, this.root, this.global, this.version, this.snapshot, this.secrets, this.owns) =
                (owner, id, root, global, version, snapshot, secrets, owns);
            // Cancelling the parent token also cancels lifetime, and the registration at the end
            // of the constructor then posts Stop, which closes the dialog.
            lifetime = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(parent);

            dialog = new Avalonia.Controls.Window
            {
                Name = "HistoryTaskLog",
                Title = "本地日志",
                Width = System.Math.Clamp(owner.Bounds.Width - 80, 320, 808),
                Height = System.Math.Clamp(owner.Bounds.Height - 80, 360, 650), MinWidth = 320,
                MinHeight = 360, MaxWidth = 880,
                Background = Avalonia.Media.Brush.Parse("#181B20"), Foreground = Avalonia.Media.Brush.Parse("#F2F3F5"),
                FontFamily = owner.FontFamily,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner
            };
            // The five rows hold the title, the task id, the log box (the star row takes the spare
            // height), the status line and the button footer.
            var body = new Avalonia.Controls.Grid
            {
                Margin = new Avalonia.Thickness(20), MaxWidth = 760,
                RowDefinitions = new Avalonia.Controls.RowDefinitions("Auto,Auto,*,Auto,Auto"), RowSpacing = 12
            };
            body.Children.Add(Text("本地日志", 20, "#F2F3F5"));
            var taskIdentity = new Avalonia.Controls.SelectableTextBlock
            {
                Name = "HistoryLogTaskId",
                Text = "任务号：" + id,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 12,
            };
            Avalonia.Controls.Grid.SetRow(taskIdentity, 1);
            body.Children.Add(taskIdentity);
            // The placeholder text stays in the box until LoadAsync replaces it; on a failed load
            // it is never replaced.
            logs = new Avalonia.Controls.TextBox
            {
                Name = "HistoryLogContent", IsReadOnly = true, AcceptsReturn = true,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Text = "正在读取本机日志…",
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
            };
            Avalonia.Automation.AutomationProperties.SetName(logs, "任务执行日志（只读）");
            Avalonia.Controls.ScrollViewer.SetVerticalScrollBarVisibility(logs,
                Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            Avalonia.Controls.Grid.SetRow(logs, 2); body.Children.Add(logs);
            status = Text("仅本任务的本地记录。日志可能含业务描述，请仅手动发送给可信管理员。", 12, "#ADB4C7");
            status.Name = "HistoryLogStatus";
            Avalonia.Controls.Grid.SetRow(status, 3); body.Children.Add(status);
            var footer = new Avalonia.Controls.Grid
            {
                Name = "HistoryLogFooter",
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,*,Auto"), ColumnSpacing = 8
            };
            // Copy starts disabled and is enabled only after LoadAsync has filled content.
            copy = owner.Button("复制日志", () => RunTracked(CopyAsync()));
            copy.Name = "HistoryLogCopy"; copy.IsEnabled = false;
            export = owner.Button("导出调试包", () => RunTracked(ExportAsync()));
            export.Name = "HistoryLogExport"; export.Classes.Add("primary");
            var close = owner.Button("关闭", Stop); close.Name = "HistoryLogClose";
            foreach (var button in new[] { copy, export, close })
            { button.Padding = new Avalonia.Thickness(8, 7); button.MinHeight = 36; button.FontSize = 12; }
            footer.Children.Add(copy); Avalonia.Controls.Grid.SetColumn(export, 1); footer.Children.Add(export);
            Avalonia.Controls.Grid.SetColumn(close, 2); footer.Children.Add(close);
            Avalonia.Controls.Grid.SetRow(footer, 4); body.Children.Add(footer);
            dialog.Content = body;
            // Escape is marked handled so it goes no further, and then it closes the dialog the
            // same way as the close button.
            dialog.KeyDown += (_, e) =>
            {
                if (e.Key != Avalonia.Input.Key.Escape) return;
                e.Handled = true; Stop();
            };
            // A close by any route, such as the title bar, cancels the work. Cancel is guarded by
            // stopped, so the Close issued by Stop does not repeat it.
            dialog.Closed += (_, _) => Cancel();
            // The token callback may run off the UI thread, so Stop is posted to the dispatcher.
            // DisposeAsync disposes this registration before it cancels, so disposal does not post
            // another Stop.
            cancelled = lifetime.Token.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(Stop));
        }

        /// <summary>
        /// Owns holds only while three things are true: the dialog was not stopped, lifetime was
        /// not cancelled, and the caller's delegate still claims the dialog.
        /// </summary>
        private bool Owns() => !stopped && !lifetime.IsCancellationRequested && owns();

        /// <summary>
        /// Returns at once when no longer owned. The load starts before the modal is shown so the
        /// two run together, and the await lasts until the dialog closes.
        /// </summary>
        internal async System.Threading.Tasks.Task ShowAsync()
        {
            if (!Owns()) return;
            Track(LoadAsync());
            await dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Fire-and-forget tracking: Drain removes the task when it finishes, whatever the outcome.
        /// </summary>
        private void Track(System.Threading.Tasks.Task task) { work.Add(task); _ = Drain(task); }
        /// <summary>
        /// Unlike Track, this awaits the task itself, so a failure reaches its caller. CopyAsync
        /// and ExportAsync catch their own exceptions.
        /// </summary>
        private async System.Threading.Tasks.Task RunTracked(System.Threading.Tasks.Task task)
        {
            work.Add(task);
            try { await task; } finally { work.Remove(task); }
        }
        private async System.Threading.Tasks.Task Drain(System.Threading.Tasks.Task task)
        { try { await task; } finally { work.Remove(task); } }

        /// <summary>
        /// Redacts twice. The first pass runs in the background with the secrets captured at
        /// construction. The second pass runs after the Owns check, with the secrets from the
        /// current settings.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var raw = await System.Threading.Tasks.Task.Run(() => AIVideoStudio.Core.Services.TaskDiagnostics
                    .Redact(AIVideoStudio.Core.Services.TaskDiagnostics.ReadLog(root, id, global), secrets));
                if (!Owns()) return;
                content = AIVideoStudio.Core.Services.TaskDiagnostics.Redact(raw,
                    AIVideoStudio.Core.Services.TaskDiagnostics.CurrentSecrets(AIVideoStudio.App.Services.Settings));
                // Only the last 160000 characters are shown, after a notice line. For example, a
                // 200000-character log shows characters 40000 onward. Copy and export still use
                // the full content.
                logs.Text = content.Length <= 160000 ? content
                    : "（仅显示末尾日志，完整内容请导出）\n" + content[^160000..];
                copy.IsEnabled = true;
            }
            catch (System.Exception) { if (Owns()) status.Text = "读取失败，请检查本机日志目录后关闭重试；仍可尝试导出状态快照。"; }
        }

        /// <summary>
        /// Does nothing while an export is running or when no clipboard is available. The log is
        /// redacted again with the current settings secrets at the moment of copying.
        /// </summary>
        private async System.Threading.Tasks.Task CopyAsync()
        {
            if (!Owns() || busy || owner.Clipboard is not { } clipboard) return;
            try
            {
                var text = AIVideoStudio.Core.Services.TaskDiagnostics.Redact(content,
                    AIVideoStudio.Core.Services.TaskDiagnostics.CurrentSecrets(AIVideoStudio.App.Services.Settings));
                if (!Owns()) return;
                await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text);
                if (Owns()) status.Text = "日志已复制。可能含业务描述，请仅手动发送给可信管理员。";
            }
            catch (System.Exception) { if (Owns()) status.Text = "复制失败，请检查系统剪贴板后重试。"; }
        }

        /// <summary>
        /// Sets busy and disables both buttons so that neither a copy nor a second export can start
        /// until the finally block runs.
        /// </summary>
        private async System.Threading.Tasks.Task ExportAsync()
        {
            if (!Owns() || busy) return;
            busy = true;
            export.IsEnabled = copy.IsEnabled = false;
            status.Text = "正在生成本地调试包…";
            try
            {
                // Merges the construction-time secrets with the current settings secrets, so the
                // export is redacted against both sets.
                var currentSecrets = secrets.Concat(AIVideoStudio.Core.Services.TaskDiagnostics
                    .CurrentSecrets(AIVideoStudio.App.Services.Settings)).ToArray();
                var path = await System.Threading.Tasks.Task.Run(() => AIVideoStudio.Core.Services.TaskDiagnostics
                    .Export(root, id, snapshot, global, version, currentSecrets));
                if (!Owns()) return;
                // Owns is checked again after revealing the package, before the status line and
                // the main status bar are updated.
                owner.revealHistoryDebugPackage(path); if (!Owns()) return;
                status.Text = "已导出本地调试包，可手动发送给可信管理员。"; owner.vm.StatusBar = "调试包已导出：" + path;
            }
            catch (System.Exception) { if (Owns()) status.Text = "导出失败，请检查本机数据目录的空间和权限后重试。"; }
            finally
            {
                // busy is always cleared. The buttons come back only while the dialog is still
                // owned, and copy only if some log text was loaded.
                busy = false;
                if (Owns()) { export.IsEnabled = true; copy.IsEnabled = content.Length > 0; }
            }
        }

        /// <summary>
        /// Idempotent: the first call sets stopped and cancels lifetime, and later calls return
        /// early. After the first call, Owns() is false.
        /// </summary>
        private void Cancel()
        {
            if (stopped) return; stopped = true; lifetime.Cancel();
        }
        /// <summary>
        /// Close is called only while the dialog is visible. The Closed handler then calls Cancel
        /// again, which returns early.
        /// </summary>
        internal void Stop() { Cancel(); if (dialog.IsVisible) dialog.Close(); }
        /// <summary>
        /// Cancels without setting stopped; the token registration then posts Stop. If the source
        /// has already been disposed, the ObjectDisposedException is swallowed.
        /// </summary>
        internal void Revoke() { try { lifetime.Cancel(); } catch (System.ObjectDisposedException) { } }
        public async System.Threading.Tasks.ValueTask DisposeAsync()
        {
            try
            {
                // The registration is disposed first so that the Cancel here does not also post
                // Stop. The window is hidden while the pending work drains.
                cancelled.Dispose(); Cancel(); dialog.Hide();
                // The set is copied and cleared before the wait, so the Remove calls from
                // finishing tasks do not touch the snapshot. The finally block still disposes
                // lifetime and closes the dialog if a task fails.
                var pending = work.ToArray(); work.Clear(); await System.Threading.Tasks.Task.WhenAll(pending);
            }
            finally { lifetime.Dispose(); dialog.Close(); }
        }
    }

    private sealed partial class HistoryWorkspace
    {
        /// <summary>
        /// Belongs to the workflow-materials load currently running. A new load cancels it, and the
        /// load that created it clears it when done.
        /// </summary>
        private System.Threading.CancellationTokenSource? workflowMaterialsOperation;
        private readonly MainWindow owner;
        private readonly Avalonia.Controls.Grid layout;
        private readonly Avalonia.Controls.Grid tools;
        private readonly Avalonia.Controls.TextBox search;
        private readonly Avalonia.Controls.ComboBox kind;
        private readonly Avalonia.Controls.ComboBox state;
        private readonly Avalonia.Controls.ComboBox date;
        private readonly System.Collections.ObjectModel.ObservableCollection<
            AIVideoStudio.App.ViewModels.JobItemViewModel> visible;
        private readonly Avalonia.Controls.ListBox list;
        private readonly Avalonia.Controls.StackPanel detail;
        private readonly Avalonia.Controls.TextBlock pageText;
        private readonly Avalonia.Controls.TextBlock selectionText;
        private readonly Avalonia.Controls.TextBlock sync;
        private readonly Avalonia.Controls.TextBlock empty;
        private readonly System.Collections.Generic.HashSet<AIVideoStudio.App.ViewModels.JobItemViewModel> watched;
        private readonly System.Collections.Generic.HashSet<AIVideoStudio.App.ViewModels.JobItemViewModel> checkedJobs;
        private readonly System.Collections.Generic.Dictionary<AIVideoStudio.App.ViewModels.JobItemViewModel,
            HistoryRow> rows;
        private readonly Avalonia.Threading.DispatcherTimer render;
        private readonly System.Threading.CancellationTokenSource lifetime;
        private readonly System.Collections.Generic.HashSet<System.Threading.Tasks.Task> work;
        /// <summary>
        /// Destructured in LoadWorkflowMaterials as server, login and login bearer; the fourth
        /// element is ignored there.
        /// </summary>
        private readonly (string, string, string, int?) session;
        private readonly long epoch;
        private readonly string principal;
        private readonly Avalonia.Controls.Button previous;
        private readonly Avalonia.Controls.Button next;
        private readonly Avalonia.Controls.Button refresh;
        private readonly Avalonia.Controls.Button selectPage;
        private readonly Avalonia.Controls.Button clear;
        private readonly Avalonia.Controls.Button continueSelected;
        private readonly Avalonia.Controls.Button deleteSelected;
        private readonly Avalonia.Controls.Button drafts;
        private readonly Avalonia.Controls.Grid header;
        private readonly Avalonia.Controls.Grid rowGroup;
        private readonly Avalonia.Controls.ScrollViewer horizontal;
        private readonly Avalonia.Controls.Border inspector;
        private readonly Avalonia.Controls.Border inspectorBackdrop;
        private readonly Avalonia.Controls.Button inspectToggle;
        private readonly Avalonia.Controls.Button closeInspector;
        private bool compactLayout;
        private bool inspectorOpen;
        private AIVideoStudio.App.ViewModels.JobItemViewModel[] filtered;
        private AIVideoStudio.App.ViewModels.JobItemViewModel? selected;
        private int pageIndex;
        /// <summary>
        /// Compared before and after an await in ExecuteAsync; any change means the list was
        /// rebuilt in the meantime.
        /// </summary>
        private long revision;
        /// <summary>
        /// Captured before awaits and compared afterwards, so a change of selection drops late
        /// results.
        /// </summary>
        private long selectionRevision;
        private bool stopped;
        private bool rendering;
        private bool busy;
        private Avalonia.Controls.Window? confirmation;
        private System.Threading.CancellationTokenSource? queryOperation;
        private AIVideoStudio.App.ViewModels.JobItemViewModel? queryJob;
        private readonly AIVideoStudio.Core.Services.HistoryDetailRefresh detailRefresh;
        private Avalonia.Controls.ProgressBar? detailProgress;
        private Avalonia.Controls.TextBlock? detailStage;
        private Avalonia.Controls.TextBlock? detailStatus;
        private readonly System.Collections.Generic.Dictionary<AIVideoStudio.App.ViewModels.JobItemViewModel, long>
            memberVersions;
        private long nextMemberVersion;
        private readonly System.Threading.SemaphoreSlim previewGate;

        /// <summary>
        /// No-op when no materials load is running.
        /// </summary>
        private void CancelWorkflowMaterials() =>
            workflowMaterialsOperation?.Cancel();

        /// <summary>
        /// Clears the host and adds a heading and one 104-wide captioned tile per material. Each
        /// tile gets the full path array for preview. An empty list leaves only the heading,
        /// because the strip is added only when it has children.
        /// </summary>
        private void RenderWorkflowMaterials(AIVideoStudio.App.ViewModels.JobItemViewModel job,
            Avalonia.Controls.StackPanel host,
            System.Collections.Generic.IReadOnlyList<(string Path, string Caption)> materials)
        {
            host.Children.Clear();
            host.Children.Add(Text("原任务完整素材", 13, "#F2F3F5"));
            var row = new Avalonia.Controls.StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
            };
            var preview = materials.Select(material => material.Path).ToArray();
            foreach (var material in materials)
            {
                var item = new Avalonia.Controls.StackPanel { Width = 104, Spacing = 4 };
                item.Children.Add(Text(material.Caption, 12, "#F2F3F5"));
                item.Children.Add(ResultTile(job, material.Path, 104, 130, preview));
                row.Children.Add(item);
            }
            if (row.Children.Count > 0)
                host.Children.Add(MediaStrip(row, "HistoryWorkflowMaterialStrip"));
        }

        private async System.Threading.Tasks.Task LoadWorkflowMaterials(AIVideoStudio.App.ViewModels.JobItemViewModel job,
            string workflowId, Avalonia.Controls.StackPanel host)
        {
            // The workflowMaterialsLoading set rejects a second load into the same host while one
            // is running. The previous load is then cancelled so that only one fetch runs at a
            // time.
            if (!Owns() || !RecoveryOwner(job) || !Member(job) || !workflowMaterialsLoading.Add(host)) return;
            CancelWorkflowMaterials();
            // The using statement disposes this source at method exit. The finally block clears
            // the field only if it still points to this source, so a newer load's source is not
            // cleared.
            using var operation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token);
            workflowMaterialsOperation = operation;
            // These snapshots, together with the placeholder's parent, are checked again after
            // each await. Any change in selection, membership or photo batch session discards the
            // result.
            var selection = selectionRevision;
            var member = MembershipVersion(job);
            var captured = MainWindow.PhotoBatchSession();
            var message = Text("正在读取原任务素材…", 12, "#F2F3F5");
            // The placeholder also serves as a marker: if the host was cleared or rebuilt,
            // message.Parent is no longer host and the load stops.
            host.Children.Add(message);
            try
            {
                var (server, login, loginBearer, _) = session;
                // Uses the login bearer when it is non-blank and falls back to login otherwise. A
                // null result becomes an empty string when passed to the client.
                string bearer = string.IsNullOrWhiteSpace(loginBearer) ? login : loginBearer;
                var client = new AIVideoStudio.Core.Services.WorkflowHistoryMaterialClient(
                    AIVideoStudio.App.Services.HttpClient, server, bearer ?? "",
                    System.IO.Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory,
                        "workflow-history-materials"));
                var materials = await client.GetAsync(workflowId, operation.Token);
                if (!Owns() || !RecoveryOwner(job) || !Member(job) ||
                    selection != selectionRevision || member != MembershipVersion(job) ||
                    MainWindow.PhotoBatchSession() != captured || !ReferenceEquals(message.Parent, host))
                    return;

                var rows = new System.Collections.Generic.List<(string Path, string Caption)>();
                foreach (var material in materials)
                {
                    // Downloads run one after another, each followed by the same checks. If one is
                    // abandoned, nothing is cached, so the next request starts over.
                    var path = await client.DownloadAsync(material, operation.Token);
                    if (!Owns() || !RecoveryOwner(job) || !Member(job) ||
                        selection != selectionRevision || member != MembershipVersion(job) ||
                        MainWindow.PhotoBatchSession() != captured || !ReferenceEquals(message.Parent, host))
                        return;
                    rows.Add((path, material.Caption));
                }
                // The cache entry is written only after every download has succeeded. Later
                // requests for the same job render from it without fetching again.
                workflowMaterials[job.Id] = rows;
                RenderWorkflowMaterials(job, host, rows);
            }
            catch (System.OperationCanceledException) { }
            catch (System.Exception ex)
            {
                // The error text is written only under the same checks, so a stale failure does
                // not overwrite a newer view.
                if (Owns() && RecoveryOwner(job) && Member(job) && selection == selectionRevision &&
                    member == MembershipVersion(job) && MainWindow.PhotoBatchSession() == captured &&
                    ReferenceEquals(message.Parent, host))
                    message.Text = "原任务素材暂未载入，请重新读取：" + ex.Message;
            }
            finally
            {
                workflowMaterialsLoading.Remove(host);
                if (ReferenceEquals(workflowMaterialsOperation, operation))
                    workflowMaterialsOperation = null;
            }
        }

        /// <summary>
        /// Maps each path to the upper-case hex SHA-256 of its file, with keys compared ordinally.
        /// Duplicate paths make ToDictionary throw. The token is passed only to Task.Run, not into
        /// the hashing loop.
        /// </summary>
        private static System.Threading.Tasks.Task<
            System.Collections.Generic.Dictionary<string, string>>
            HashOriginalsAsync(string[] paths, System.Threading.CancellationToken token) =>
            System.Threading.Tasks.Task.Run(() => paths.ToDictionary(path => path, path =>
            {
                using var stream = System.IO.File.OpenRead(path);
                return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            }, System.StringComparer.Ordinal), token);
        private System.Collections.Generic.IEnumerable<TaskAction> TaskActions(
            AIVideoStudio.App.ViewModels.JobItemViewModel job)
        {
            // The entries are yielded lazily. The details entry always comes first and a log entry
            // is always offered, whatever the job's state.
            yield return new TaskAction("任务详情", () => Select(job));
            // A task that is neither active nor complete offers a rerun with edited parameters: its
            // materials and settings go back into its form. Only other tasks can offer Continue.
            if (!job.IsActive && !job.IsComplete)
                yield return new TaskAction("修改参数重生成", () => { Select(job); return RestoreForEditAsync(job); });
            else if (Model.CanContinueHistory(job)) yield return new TaskAction("继续生成", () => ContinueAsync([job]));
            // The status refresh needs both recovery ownership and the model's permission to query
            // the history video.
            if (RecoveryOwner(job) && Model.CanQueryHistoryVideo(job)) yield return new TaskAction("刷新最新状态", () => QueryResults(job, false));
            if (job.IsClientShootPreparationIncomplete)
                yield return new TaskAction("清除准备记录", () => DeleteAsync([job]));
            if (job.CanRecoverClientShoot) yield return new TaskAction("重新开始相片批量", () => Model.RecoverClientShootAsync(job));
            if (CanQueryImages(job)) yield return new TaskAction("查询外部生成", () => QueryResults(job, true));
            if (CanRerun(job)) yield return new TaskAction("取消旧任务并重开", () => RerunAsync(job));
            if (job.HasOutput)
            {
                // Reveals the first entry of the job's local outputs in the system file browser.
                yield return new TaskAction("打开结果目录", () => AIVideoStudio.Mac.Platform.MacShell.Reveal(AIVideoStudio.Core.Services.HistoryResultFiles.LocalOutputs(job.Record)[0]));
                var paths = ResultVideoPaths(job);
                // The ellipsis appears when the job has more than one result video path.
                yield return new TaskAction(paths.Length <= 1 ? "导出视频" : "导出视频…", () => ExportAsync(job));
            }
            // The label changes when a video or image submission is unconfirmed, but the action
            // still opens the same log dialog.
            yield return new TaskAction(AIVideoStudio.Core.Services.JobRetryFactory.HasUnconfirmedVideoSubmission(job.Record) || AIVideoStudio.Core.Services.JobRetryFactory.HasUnconfirmedImageSubmission(job.Record) ? "查看日志" : "本地日志",
                () => owner.ShowHistoryTaskLogAsync(job));
            if (job.Record.OriginalVideoWorkflow?.WorkflowId is { Length: > 0 } workflowId)
            {
                yield return new TaskAction("查看原任务素材", async () =>
                {
                    // The log dialog is awaited first. The materials are then shown in
                    // diagnosticRoot, from the cache if present and otherwise by a fire-and-forget
                    // load, and only when that panel has content.
                    await owner.ShowHistoryTaskLogAsync(job);
                    if (diagnosticRoot.Children.Count == 0) return;
                    if (workflowMaterials.TryGetValue(job.Id, out var materials))
                        RenderWorkflowMaterials(job, diagnosticRoot, materials);
                    else _ = LoadWorkflowMaterials(job, workflowId, diagnosticRoot);
                });
            }
            // Deletion is offered only for inactive jobs that the model allows to be removed.
            if (!job.IsActive && Model.CanRemoveHistory(job))
                yield return new TaskAction("删除记录", () => DeleteAsync([job]));
        }

        /// <summary>
        /// A rerun requires a removable, inactive member job with no incomplete shoot preparation
        /// and no original video workflow. A Pending job must be a queueable draft. No video or
        /// image submission or image authorization may be unconfirmed, and at least one of its
        /// image files must still exist on disk.
        /// </summary>
        private bool CanRerun(AIVideoStudio.App.ViewModels.JobItemViewModel job) => Member(job) &&
            Model.CanRemoveHistory(job) && !job.IsActive && !job.IsClientShootPreparationIncomplete &&
            job.Record.OriginalVideoWorkflow is null &&
            (job.Status != AIVideoStudio.Core.Models.JobStatus.Pending || Model.CanQueueDraft(job)) &&
            !AIVideoStudio.Core.Services.JobRetryFactory.HasUnconfirmedVideoSubmission(job.Record) &&
            !AIVideoStudio.Core.Services.JobRetryFactory.HasUnconfirmedImageSubmission(job.Record) &&
            !AIVideoStudio.Core.Services.JobRetryFactory.HasUnconfirmedImageAuthorization(job.Record) &&
            job.Record.AllImagePaths.Any(System.IO.File.Exists);

        /// <summary>
        /// Offered only for inactive, incomplete image tasks that have something to query: a
        /// recoverable client shoot, known image task ids, or an unconfirmed image submission or
        /// authorization.
        /// </summary>
        private static bool CanQueryImages(AIVideoStudio.App.ViewModels.JobItemViewModel job) =>
            job.IsImageTask && !job.IsActive && !job.IsComplete && (job.CanRecoverClientShoot ||
            job.HasKnownImageTaskIds || AIVideoStudio.Core.Services.JobRetryFactory
            .HasUnconfirmedImageSubmission(job.Record) ||
            AIVideoStudio.Core.Services.JobRetryFactory.HasUnconfirmedImageAuthorization(job.Record));

        /// <summary>
        /// Ignored while the workspace is busy or the job is not a member. The error reaches the
        /// status bar only if the frozen job is still a member and neither revision changed.
        /// Refresh runs afterwards whenever the workspace is still owned.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteAsync(AIVideoStudio.App.ViewModels.JobItemViewModel job,
            System.Func<System.Threading.Tasks.Task> action)
        {
            if (!Owns() || !Member(job) || busy) return;
            var frozen = Freeze([job]).Single();
            var version = revision; var selection = selectionRevision;
            try { await action(); }
            catch (System.Exception ex)
            {
                if (StillMember(frozen) && version == revision && selection == selectionRevision)
                    Model.StatusBar = "任务操作未完成，请重试：" + ex.Message;
            }
            finally { if (Owns()) Refresh(); }
        }
    }
}
