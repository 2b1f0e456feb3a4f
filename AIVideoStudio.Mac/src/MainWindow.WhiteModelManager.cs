/*
 * Builds and runs a modal dialog where the user picks up to three white models for the
 * fixed-action slots, imports or downloads action library ZIPs, and generates a custom white model
 * from one photo; it also submits a photo batch. The dialog snapshots the photo-batch session,
 * session epoch and creation-operation generation when it opens, and every async handler re-checks
 * them after each await, so a stale result is dropped. Library work runs on the thread pool under
 * a token that is cancelled when the dialog closes. Generation state lives in the window's
 * whiteModelWork, so it outlasts the dialog. Batch submission freezes the composer's inputs,
 * resolves an identity, quotes and confirms the price, then hands the units to a
 * bounded-concurrency preparation loop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.ExceptionServices;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    // Raised when a white model is generated, imported or deleted, so open managers reload.
    private event Action? WhiteModelChanged;

    /// <summary>
    /// Returns when the dialog closes. Every handler below is a closure over the locals declared
    /// here, so open, libraryBusy, source and selected are shared state between the buttons, the
    /// timer and the cleanup in finally.
    /// </summary>
    async Task ShowWhiteModelManagerAsync(Control form, int targetSlot)
    {
        // A second call while a manager is open, after the batch window is closed, or while the
        // composer is locked does nothing.
        if (whiteModelManagerOpen || photoBatchWindowClosed || vm.Composer.IsComposerInputLocked) return;
        // Set before the first await and cleared only in the final finally, so two quick calls
        // cannot open two managers.
        whiteModelManagerOpen = true;
        var c = vm.Composer;
        // 资料库 ZIP 可能需要较久；场景销毁、会话切换或用户关闭 Overlay 时统一取消。
        (string Base, string Account, string Sub, int? Id)? session = PhotoBatchSession();
        // The epoch and generation are read atomically here and compared with fresh reads after
        // each await; if either counter moved, the session or creation operation has been replaced
        // and handlers return without acting.
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var generation = Interlocked.Read(ref creationOperationGeneration);
        // Cancelled when the screen lifetime ends and also explicitly in finally, so an import or
        // download stops in either case.
        using var modal = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        // Cleared by CloseManager and in finally. Handlers test it after each await so they never
        // update a dialog that has already gone.
        bool open = true;
        var window = new Window
        {
            Name = "WhiteModelManager", Title = "白模管理 / 固定动作", Width = 850, Height = 760,
            MinWidth = 400, MinHeight = 420,
            Background = Brush.Parse("#202026"), WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        DialogLayout.Fit(window, this);
        // The tick order starts from the current slots with blanks and repeats removed; for
        // example slots "a", "", "a" give ["a"].
        var selected = c.CaptureFixedActions().Where(id => id.Length > 0).Distinct().ToList();
        var library = new WrapPanel { Name = "WhiteModelLibrary" };
        var status = Text("", 12); status.Name = "WhiteModelStatus";
        var progressBar = new ProgressBar { Name = "WhiteModelProgress", IsIndeterminate = true, IsVisible = false, Height = 6 };
        var selection = Text("", 12); selection.Name = "WhiteModelSelection";
        // Holds a continuation that swallows faults and cancellation, so the cleanup can await it
        // without an exception escaping.
        Task? libraryWork = null;
        // True while the library is being rewritten; RefreshState and the drop predicate use it to
        // block the other library and upload actions.
        bool libraryBusy = false;
        Button? importActions = null;
        Button? downloadActions = null;
        Button? pick = null;
        Button? generate = null;
        Button? cancelWork = null;
        // Local path of the accepted source image; an empty string means none is chosen, and
        // generate refuses to run.
        string source = "";
        var sourcePreview = new ContentControl { Name = "WhiteModelSourcePreview", Height = 120 };
        var name = new TextBox { Name = "WhiteModelName", Watermark = "白模名称（可选）", MaxLength = 40 };
        var styles = new ComboBox
        {
            Name = "WhiteModelStyle",
            ItemsSource = PhotoWhiteModelPrompts.All.Select(s => s.Name).ToArray(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var consent = new CheckBox { Name = "WhiteModelFeeConsent", Content = "确认生成 1 张白模，费用 ¥0.50，成功后结算" };
        importActions = Button("导入动作库 ZIP", async () =>
        {
            // TopLevel is needed for the storage picker, so a dialog that has no top level also
            // returns here.
            if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is not { } t) return;
            var nativeFiles = await t.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "导入动作库 ZIP", AllowMultiple = true,
                FileTypeFilter = [new FilePickerFileType("动作库 ZIP") { Patterns = ["*.zip"] }]
            });
            // 文件面板结束后仍要确认 Overlay、会话和请求代次，避免旧选择落入新会话。
            if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is null) return;
            // Items without a local file path are dropped, so only real files reach the importer.
            var files = nativeFiles.Select(file => file.TryGetLocalPath()).Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().ToArray();
            if (files.Length == 0) return;
            libraryBusy = true;
            RefreshState();
            // The list is emptied before importing; it is rebuilt by RefreshLibrary when
            // WhiteModelChanged fires after success.
            library.Children.Clear(); status.Text = "正在导入动作库…";
            try
            {
                // ZIPs are imported one after another off the UI thread, and the token is checked
                // between files, so a cancel stops before the next file.
                var work = Task.Run(async () =>
                {
                    var imports = new List<PhotoActionLibraryImportResult>();
                    foreach (var file in files)
                    {
                        modal.Token.ThrowIfCancellationRequested();
                        imports.Add(PhotoWhiteModelStore.ImportLibrary(file, null, modal.Token));
                    }
                    return imports;
                }, modal.Token);
                // The await in finally must not throw. This continuation completes normally
                // whether the import succeeds, fails or is cancelled.
                libraryWork = work.ContinueWith(_ => { }, TaskScheduler.Default);
                var allImports = await work;
                if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                    || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is null) return;
                // The skip counts are summed over all files; for example, two ZIPs that skip 1 and
                // 2 items report 3 skipped.
                status.Text = allImports.Sum(r => r.Skipped) == 0 ? "动作库已更新" : $"动作库导入完成（跳过"+allImports.Sum(r => r.Skipped)+"项无效内容）";
                // Raises the event that makes every open manager rebuild its library list from the
                // store.
                WhiteModelChanged?.Invoke();
            }
            catch (Exception ex) { status.Text = "导入失败：" + ex.Message; }
            finally
            {
                // Once the dialog has closed, the flags and buttons are left alone.
                if (open) { libraryBusy = false; RefreshState(); }
            }
        });
        importActions.Name = "WhiteModelImportLibrary";
        downloadActions = Button("下载官方动作库", async () =>
        {
            if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is not { } t) return;
            libraryBusy = true;
            RefreshState();
            library.Children.Clear(); status.Text = "正在获取官方动作库…";
            try
            {
                // Progress callbacks may come from a worker thread, so each update is posted to
                // the UI thread. The downloaded package is imported like a picked ZIP; a cloud
                // without a published package gives no file, and listeners still reload from disk.
                var progress = new Progress<double>(p => Dispatcher.UIThread.Post(() => status.Text = $"下载 {p:P0}…"));
                var work = Task.Run(async () =>
                {
                    // The package is downloaded into a folder under the app root, from the base
                    // address of the session captured when the dialog opened.
                    var zip = await new CloudActionLibraryClient(AIVideoStudio.App.Services.HttpClient, session.Value.Base, message => Logger.Write(message))
                        .DownloadAsync(Path.Combine(AppPaths.RootDirectory, "action-library-downloads"), progress, modal.Token);
                    // A null download gives a null result, which the status line reports as no
                    // published package.
                    return zip is null ? null : PhotoWhiteModelStore.ImportLibrary(zip, null, modal.Token);
                }, modal.Token);
                // Same non-throwing wrapper as for imports, so the cleanup can wait for the
                // download and import to finish.
                libraryWork = work.ContinueWith(_ => { }, TaskScheduler.Default);
                var downloaded = await work;
                if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                    || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is null) return;
                status.Text = downloaded is null ? "云端暂未发布动作库" : "已更新";
                WhiteModelChanged?.Invoke();
            }
            catch (OperationCanceledException) { if (epoch != Interlocked.Read(ref photoBatchSessionEpoch)) { window.Close(); return; } status.Text = "下载已取消"; }
            catch (Exception ex) { status.Text = "下载失败：" + ex.Message; }
            finally
            {
                if (open) { libraryBusy = false; RefreshState(); }
            }
        });
        downloadActions.Name = "WhiteModelDownloadLibrary";
        // The source-image picker accepts one JPEG, PNG or WebP file, checked again below by
        // extension and size.
        pick = Button("上传人物动作照片", async () =>
        {
            if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is not { } t) return;
            var nativeFiles = await t.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "选择白模源图", AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("图片") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"] }]
            });
            // 选择和预览可能耗时较久；只硬拒绝 Overlay、会话和原创建操作，
            // 避免临时 DataContext 夹具使正常的文件选择沉默失效。
            if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                || Interlocked.Read(ref creationOperationGeneration) != generation) return;
            var file = nativeFiles.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
            {
                var info = new FileInfo(file);
                // The limit is 30 × 1024 × 1024 = 31,457,280 bytes; the extension check ignores
                // case because it compares in lower case.
                if ((info.Extension.ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg" or ".webp")) || info.Length > 30L * 1024 * 1024)
                {
                    status.Text = "只支持 30 MB 以内的 JPEG/PNG/WebP 白模源图";
                    return;
                }
                try
                {
                    // The whole file is decoded into a bitmap before it is accepted, so an
                    // unreadable image goes to the catch and clears the source.
                    var previewBytes = await File.ReadAllBytesAsync(file);
                    using var ms = new MemoryStream(previewBytes);
                    var preview = new Bitmap(ms);
                    // Decoding awaited a file read, so the session and dialog are checked again
                    // before the preview is shown.
                    if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                        || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is null) return;
                    source = file;
                    sourcePreview.Content = new Image { Source = preview, Stretch = Stretch.Uniform, MaxHeight = 120 };
                    status.Text = "已选择源图";
                }
                catch
                {
                    // A failed decode resets the source only while the same dialog and session are
                    // current.
                    if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                        || Interlocked.Read(ref creationOperationGeneration) != generation || TopLevel.GetTopLevel(window) is null) return;
                    source = "";
                    sourcePreview.Content = null;
                    status.Text = "无法读取所选图片，请更换文件";
                }
            }
            else
            {
                // Cancelling the picker, or picking a path that no longer exists, clears the
                // previous choice.
                source = "";
                sourcePreview.Content = null;
            }
        });
        pick.Name = "WhiteModelUpload";
        // The upload button and the preview area both accept a dropped image. Drops are refused
        // while the dialog is closed or the library is busy, and drop messages are shown in the
        // status line.
        foreach (var dropTarget in new Control[] { pick!, sourcePreview }) FileInputBehavior.Attach(dropTarget, FileInputKind.Image, async files =>
        {
            var file = files.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return;
            try
            {
                var previewBytes = await File.ReadAllBytesAsync(file);
                using var ms = new MemoryStream(previewBytes);
                var preview = new Bitmap(ms);
                // The decode happens before this check, so a drop that lands after the session
                // changes is discarded.
                if (!open || session is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
                    || Interlocked.Read(ref creationOperationGeneration) != generation) return;
                source = file;
                sourcePreview.Content = new Image { Source = preview, Stretch = Stretch.Uniform, MaxHeight = 120 };
                status.Text = "已拖入源图";
            }
            catch
            {
                status.Text = "无法读取所选图片，请更换文件";
            }
        }, message => status.Text = message, () => open && !libraryBusy, () => window.DataContext as TopLevel, true, true);
        generate = Button("生成白模并应用到动作 " + targetSlot, () =>
        {
            // At most one generation runs at a time across the app, since whiteModelWork lives on
            // the window, not on this dialog.
            if (whiteModelWork?.Running == true) return;
            // The source is checked again here because the file can be removed after it was
            // chosen.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                status.Text = "请先选择一张人物全身参考图";
                return;
            }
            if (consent.IsChecked != true) { status.Text = "请确认本次 ¥0.50 费用。"; return; }
            if (!CanUseCloudBilling) { status.Text = "请先登录云端账号。"; return; }
            // Settings are cloned at click time, so the billing client keeps seeing these values
            // even if the user edits settings mid-run.
            var frozen = CloneCurrentSettings();
            var billing = new CloudBillingClient(AIVideoStudio.App.Services.HttpClient, () => frozen, Logger.Write);
            // The stop token is linked to the photo screen's lifetime, not this dialog's modal
            // token, so generation survives closing the manager but not the screen.
            var job = new WhiteModelWork { Stop = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token) };
            whiteModelWork = job;
            // Slot numbers are 1-based; slot 2 reads index 1. The old id is kept to detect whether
            // the user changed the slot during generation.
            var previousId = c.CaptureFixedActions()[targetSlot - 1];
            // The inputs are copied into locals so later edits in the dialog do not affect this
            // run. A SelectedIndex of -1 is raised to 0 and picks the first style.
            string input = source, styleId = PhotoWhiteModelPrompts.All[Math.Max(0, styles.SelectedIndex)].Id, displayName = name.Text ?? "";
            var workSession = session;
            // Unticked at once, so each further generation needs a fresh fee confirmation.
            consent.IsChecked = false;
            progressBar.IsVisible = true;
            status.Text = "白模正在生成并保存…";
            RefreshState();
            // The task is tracked in photoScreenWork, and a separate awaiter removes it from that
            // list when it completes.
            Task task = GenerateAndSelectAsync();
            photoScreenWork.Add(task); _ = RemoveWhenCompleteAsync();

            async Task GenerateAndSelectAsync()
            {
                try
                {
                    // Created on the UI thread, so Progress<T> posts each report back there. Each
                    // report updates the job status and makes open managers redraw.
                    var progress = new Progress<string>(text => { job.Status = text; WhiteModelChanged?.Invoke(); });
                    var result = await new PhotoWhiteModelGenerator(AIVideoStudio.App.Services.HttpClient, billing, Logger.Write)
                        .GenerateAsync(input, styleId, displayName, progress, job.Stop.Token);
                    // The entry is already saved by the generator at this point; only applying it
                    // to the slot depends on the checks below.
                    job.ResultId = result.Entry.Id; job.Status = $"已保存：{result.Entry.Name}";
                    // The result is saved either way, but it is applied to the slot only if nothing
                    // relevant changed: not cancelled, same session, epoch and operation
                    // generation, slot untouched and composer unlocked.
                    if (!job.Stop.IsCancellationRequested && !photoBatchWindowClosed && workSession == PhotoBatchSession()
                        && epoch == Interlocked.Read(ref photoBatchSessionEpoch)
                        && generation == Interlocked.Read(ref creationOperationGeneration)
                        && c.CaptureFixedActions()[targetSlot - 1] == previousId && !c.IsComposerInputLocked)
                    {
                        // The generated id goes into the slot chosen when the dialog opened,
                        // replacing the old id recorded at the click.
                        c.SetImageFixedAction(targetSlot, result.Entry.Id);
                        job.Status += $"，已应用到动作 {targetSlot}";
                    }
                }
                catch (OperationCanceledException) { job.Status = "已取消白模生成。"; }
                catch (Exception ex) { job.Status = $"白模生成失败：{ex.Message}"; }
                finally
                {
                    // Running is cleared first so listeners invoked below see the finished state.
                    job.Running = false;
                    // The stop token source is disposed here, after which Cancel from the cancel
                    // button is only reached while Running is true.
                    job.Stop.Dispose();
                    // Only an open dialog shows the final text. Otherwise the text stays in
                    // job.Status, where a later dialog can read it.
                    if (open) { progressBar.IsVisible = false; status.Text = job.Status; }
                    WhiteModelChanged?.Invoke();
                }
            }

            async Task RemoveWhenCompleteAsync()
            {
                // GenerateAndSelectAsync catches all exceptions, so this await never throws.
                await task;
                // Removal waits for completion, so photoScreenWork holds the task for its whole
                // life.
                photoScreenWork.Remove(task);
            }
        });
        generate.Name = "WhiteModelGenerate";
        cancelWork = Button("取消生成", () =>
        {
            // 取消只通知客户端放弃等待，不声称已终止远端生成。
            if (whiteModelWork is { Running: true } work) work.Stop.Cancel();
        });
        cancelWork.Name = "WhiteModelCancelGeneration";
        // Ticks every second so button states follow a generation that may have started or ended
        // from another dialog.
        var refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        refreshTimer.Tick += (_, _) =>
        {
            // Covers a bar left visible without a running job: the bar is hidden and the status
            // reports cancellation.
            if (progressBar.IsVisible && whiteModelWork?.Running != true)
            {
                progressBar.IsVisible = false;
                status.Text = "白模已取消";
            }
            RefreshState();
        };
        // Writes the ticked ids into slots 1 to 3 in tick order and closes the dialog.
        var apply = Button("按勾选顺序应用到动作 1 / 2 / 3", () =>
        {
            var chosen = selected.ToList();
            // Refuses if the composer was replaced or locked, if the target slot is outside 1–3,
            // or if 1 to 3 ids are not ticked.
            if (!ReferenceEquals(vm.Composer, c)
                || c.IsComposerInputLocked || targetSlot is < 1 or > 3 || chosen.Count is < 1 or > 3)
            {
                status.Text = "当前表单不可用，请重新打开动作编辑器";
                return;
            }
            // For example, ticking ["a", "b"] gives ids ["a", "b", null], so slots 1 and 2 are set
            // and slot 3 is cleared.
            var ids = new string?[3];
            for (var index = 0; index < Math.Min(chosen.Count, 3); index++)
                ids[index] = string.IsNullOrWhiteSpace(chosen[index]) ? null : chosen[index];
            // Only the ticked positions are counted, so blank ids among them are reported as
            // skipped; if all are blank nothing is written.
            var unavailable = ids.Take(chosen.Count).Count(id => id is null);
            if (unavailable > 0)
            {
                status.Text = $"已跳过 {unavailable} 个未下载或不可用动作";
                if (ids.All(id => id is null)) return;
            }
            // Slots are written in tick order; a slot without an id is cleared.
            for (var index = 0; index < 3; index++) c.SetImageFixedAction(index + 1, ids[index] ?? "");
            status.Text = $"已应用 {ids.Count(id => id is not null)} 个动作";
            window.Close();
        });
        apply.Name = "WhiteModelApply";
        // The library list, the generation controls and the status line share one scrolling
        // column; Close and Apply sit in the footer.
        window.Content = DialogLayout.WithFooter(Column(
            Text("选择白模（最多 3 个，按勾选顺序排列）", 18), selection, Column(importActions, downloadActions),
            library,
            Text("生成自定义白模", 18), Text("保留动作与取景，去除身份、服装、道具及原背景。", 12),
            pick, sourcePreview, name, styles, consent, Row(generate, cancelWork), progressBar, status),
            DialogLayout.Actions(Button("关闭", window.Close), apply), new Thickness(18), 12);

        // Recomputes the selection text and the enabled states. Import and download need an open,
        // idle dialog; upload and generate also need no running generation; cancel is enabled only
        // while generating.
        void RefreshState()
        {
            selection.Text = selected.Count == 0 ? "尚未选择白模" : $"已选 {selected.Count}/3：" + string.Join("、", selected);
            var generating = whiteModelWork?.Running == true;
            importActions!.IsEnabled = downloadActions!.IsEnabled = open && !libraryBusy;
            pick!.IsEnabled = generate!.IsEnabled = open && !libraryBusy && !generating;
            cancelWork!.IsEnabled = generating;
        }

        // Rebuilds one checkbox per distinct store id, compared ordinally, with existing ticks
        // kept from selected.
        void RefreshLibrary()
        {
            if (!open) return;
            library.Children.Clear();
            foreach (var id in PhotoWhiteModelStore.List().Select(entry => entry.Id).Distinct(StringComparer.Ordinal))
            {
                var item = new CheckBox { Content = id, IsChecked = selected.Contains(id), Margin = new Thickness(0, 0, 8, 8) };
                item.IsCheckedChanged += (_, _) =>
                {
                    if (item.IsChecked == true && !selected.Contains(id))
                    {
                        // A fourth tick is undone at once. The resulting unchecked event finds the
                        // id absent from selected, so Remove does nothing.
                        if (selected.Count < 3) selected.Add(id); else item.IsChecked = false;
                    }
                    else if (item.IsChecked != true) selected.Remove(id);
                    RefreshState();
                };
                library.Children.Add(item);
            }
            RefreshState();
        }

        // Posting runs RefreshLibrary on the UI thread later, whichever thread raised
        // SettingsChanged.
        void SettingsUpdated() => Dispatcher.UIThread.Post(RefreshLibrary);

        // Idempotent: the first call clears open and closes the window, and later calls return.
        void CloseManager()
        {
            if (!open) return;
            open = false;
            window.Close();
        }

        // The dialog belongs to the form; when the form leaves the visual tree, the manager closes
        // with it.
        void OnFormDetached(object? sender, VisualTreeAttachmentEventArgs e) => CloseManager();

        WhiteModelChanged += RefreshLibrary;
        AIVideoStudio.App.Services.SettingsChanged += SettingsUpdated;
        form.DetachedFromVisualTree += OnFormDetached;
        // Registering with photoPreviewStops lets screen teardown close this manager.
        photoPreviewStops.Add(CloseManager);
        try
        {
            RefreshState();
            RefreshLibrary();
            refreshTimer.Start();
            // Blocks until the window closes; all cleanup below depends on this order.
            await window.ShowDialog(this);
        }
        finally
        {
            // 外部销毁可能只取消 photoScreenLifetime 而不触发窗口关闭回调；
            // 取消将由此拥有的 linked token 观察，随后才退订并释放令牌源。
            open = false;
            // Cancelling here stops any import or download still running after the window closed.
            modal.Cancel();
            // The wait comes before unsubscribing, so a late import finishes while the handlers
            // are still attached and open is already false.
            if (libraryWork is not null) await libraryWork;
            refreshTimer.Stop(); WhiteModelChanged -= RefreshLibrary; AIVideoStudio.App.Services.SettingsChanged -= SettingsUpdated;
            form.DetachedFromVisualTree -= OnFormDetached;
            photoPreviewStops.Remove(CloseManager);
            // Cleared last, so a new manager cannot open while this one is still cleaning up.
            whiteModelManagerOpen = false;
        }
    }


    async Task SubmitPhotoBatchAsync()
    {
        // Reference batches take their own path and skip everything below.
        if (vm.Composer.HasReferenceBatch)
        {
            await RunReferenceBatchAsync();
            return;
        }
        var c = vm.Composer;
        // Only one batch submission runs at a time; photoBatchOperation marks the current owner.
        if (photoBatchOperation is not null || photoBatchWindowClosed || c.IsSubmitting || !c.PhotoBatchInputsReady) return;
        var operation = new CancellationTokenSource();
        photoBatchOperation = operation;
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        // A change of page content after this point makes ThrowIfStale stop the batch.
        var originalPage = page.Content;
        int submitted = 0, failures = 0;
        c.IsSubmitting = true; c.SubmitError = ""; c.SubmitNotice = "";

        void ThrowIfCanceled() => operation.Token.ThrowIfCancellationRequested();

        // Throws a cancellation if the operation was cancelled, the generation or epoch changed,
        // the session differs, or the page was replaced.
        void ThrowIfStale()
        {
            ThrowIfCanceled();
            if (Interlocked.Read(ref creationOperationGeneration) != generation || Interlocked.Read(ref photoBatchSessionEpoch) != epoch
                || session != PhotoBatchSession() || !ReferenceEquals(page.Content, originalPage))
                throw new OperationCanceledException();
        }

        try
        {
            // Only ticked items that have not been submitted are taken, so a retry after partial
            // success sends only the rest.
            var selected = c.PhotoBatchItems.Where(x => x.IsSelected && !x.Submitted).ToArray();
            // Each catalog source is copied through a JSON round trip, so later edits in the
            // composer do not reach the queued units.
            var units = selected.Select(x => new PhotoBatchUnit(x.Name, x.Unit.Paths.ToArray(), x.Unit.CatalogSource is null ? null : JsonSerializer.Deserialize<CatalogGenerationSource>(JsonSerializer.Serialize(x.Unit.CatalogSource))!, x.Unit.LookBoard, false)).ToArray();
            var settings = JsonSerializer.Deserialize<CatalogPhotoBatchSettings>(JsonSerializer.Serialize(c.CaptureCatalogPhotoBatchSettings()))!;
            // A portrait contract is needed only in ModelScene mode, and only with a style
            // reference, a stable model whose appearance file exists, or reference images with no
            // director mode, replicated pose or fixed action.
            var needsPortrait = settings.CaptureMode == PhotoCaptureMode.ModelScene && (
                c.HasPhotoStyleReference || settings.Photo.IdentitySource == ModelPhotoIdentitySource.StableModel && File.Exists(settings.Photo.AppearancePath) ||
                c.StyleReferenceImagePaths.Count > 0 && !c.UseImageDirectorMode && !c.ImageReplicatePose && !c.HasImageFixedAction1 && !c.HasImageFixedAction2 && !c.HasImageFixedAction3);
            PhotoContractSnapshot? contract = needsPortrait ? CapturePhotoContract() : null;
            var template = contract?.Template ?? c.BuildJobRecord(true, null);
            var templateJson = JsonSerializer.Serialize(template);
            var sourcePaths = c.StyleReferenceImagePaths.ToArray();
            var previewPaths = c.StyleReferenceImages.Select(item => !string.IsNullOrWhiteSpace(item.PreviewPath) ? item.PreviewPath : item.Path ?? "").ToArray();
            // When the contract has no model yet, units are scanned for an outfit identity. Paths
            // with the same fingerprint are searched only once.
            if (contract is not null && contract.ModelPath is null)
            {
                var choices = new Dictionary<string, string?>(StringComparer.Ordinal);
                foreach (var unit in units)
                {
                    ThrowIfStale();
                    var fingerprint = ModelPhotoBatchSettings.IdentityFingerprint(unit.Paths);
                    if (!choices.TryGetValue(fingerprint, out var identity))
                    {
                        identity = await Task.Run(() => ModelPhotoBatchSettings.FindOutfitIdentity(unit.Paths), operation.Token);
                        choices[fingerprint] = identity;
                    }
                    ThrowIfStale();
                    if (identity is not null) continue;
                    // The first unit with no identity opens the chooser with up to three of its
                    // paths. The choice then applies to the whole batch, and a null result ends
                    // submission quietly.
                    var result = await ChoosePhotoContractIdentityAsync(contract with { Targets = unit.Paths.Take(3).ToArray() }, operation.Token);
                    ThrowIfStale();
                    if (result is null) return;
                    contract = contract with { Model = result.Model, ModelPath = result.ModelPath, Headless = result.Headless, IdentityFaceMayBeCovered = result.IdentityFaceMayBeCovered };
                    break;
                }
            }
            var frozen = new FrozenPhotoBatch(selected, units, settings, sourcePaths, previewPaths, templateJson, contract);
            // For example, 4 units × 3 photos each = 12 images. checked makes an overflow throw,
            // and the error is reported through SubmitError.
            var images = checked(frozen.Units.Length * settings.Photo.Count);
            using var priceCancellation = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
            // The price lookup gets 30 seconds. A timeout surfaces as a cancellation and is
            // reported as a stopped batch.
            priceCancellation.CancelAfter(TimeSpan.FromSeconds(30));
            c.SubmissionStage = "正在核对批量图片和费用…";
            var price = await (Billing ?? throw new InvalidOperationException("请登录后核对费用。"))
                .GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst", priceCancellation.Token, settings.Photo.Resolution);
            ThrowIfStale();
            // Retouching adds 5 per image when enabled; 12 images add 60 to the priced cost.
            var retouch = settings.Photo.PhotoFinish is { Enabled: true } ? images * 5 : 0;
            var coins=     checked(price.CostFor(images) + retouch);
            if (!await ConfirmPhotoBatchAsync(frozen, retouch, images, coins, operation.Token, c.TaskKind, c.PhotoCaptureModeIndex, page.Content)) return;
            // Only a cancel is checked after confirmation; staleness checks from here on happen
            // inside the queue's submission object.
            ThrowIfCanceled();
            c.BeginSubmissionProgress(units.Length);
            var submission = new PhotoBatchSubmission { operation = operation, owner = this, epoch = epoch, session = session, generation = generation, originalPage = originalPage, c = c };
            var queue = new PhotoBatchQueue { frozen = frozen, units = units, settings = settings, selected = selected, submission = submission };
            try
            {
                // Concurrency follows MaxConcurrentJobs clamped to 1–8, so a setting of 20 runs 8
                // at once.
                await PhotoBatchPreparationLoop.RunAsync(units, queue.QueueUnitAsync, submission.ReportPreparing, submission.ReportProgress,
                    queue.RecordFailure, operation.Token, Math.Clamp(Settings.MaxConcurrentJobs, 1, 8));
            }
            finally { submitted = submission.submitted; failures = submission.failures; }
            c.AdvanceSubmissionProgress(units.Length);
            c.SubmitNotice = $"已入队 {submitted} 个拍照任务" + (failures > 0 ? $"，{failures} 个未完成，请检查素材后继续。" : "，进度和结果请在任务历史查看。");
            vm.StatusBar = c.SubmitNotice;
        }
        catch (OperationCanceledException)
        { c.SubmitError = $"批量准备已停止，已入队 {submitted} 个任务；未提交的任务保持待选状态。"; }
        catch (Exception ex) { c.SubmitError = "批量拍照未完成：" + ex.Message; }
        finally
        {
            // Only the current owner clears the shared state, so a stale finally cannot reset a
            // newer submission.
            if (ReferenceEquals(photoBatchOperation, operation))
            {
                photoBatchOperation = null; c.IsSubmitting = false; c.SubmissionStage = ""; c.EndSubmissionProgress();
            }
            operation.Dispose();
        }
    }

    /// <summary>
    /// Runs prepare for every item in order, at most maxConcurrency at a time. preparing(n, count)
    /// is told before the n-th item (1-based) starts, completed(done, count) after each item ends,
    /// and failed(index, error) for an item that failed without being cancelled, while the others
    /// go on. Cancellation, or an exception from preparing, stops new items; it is rethrown once the
    /// running ones have ended.
    /// </summary>
    private static class PhotoBatchPreparationLoop
    {
        internal static async Task RunAsync<T>(IReadOnlyList<T> items, Func<int, T, Task> prepare,
            Action<int, int> preparing, Action<int, int> completed, Action<int, Exception> failed,
            CancellationToken ct, int maxConcurrency)
        {
            // A maxConcurrency of 0 or below still allows one item at a time. With 2 and five
            // items, item 3 waits until item 1 or 2 releases a slot.
            using var gate = new SemaphoreSlim(Math.Max(1, maxConcurrency));
            var running = new List<Task>();
            var done = 0;
            Exception? stop = null;
            try
            {
                for (var index = 0; index < items.Count; index++)
                {
                    // A cancel while waiting ends the loop before the next item starts; that
                    // item's preparing callback is not called.
                    await gate.WaitAsync(ct);
                    try { preparing(index + 1, items.Count); }
                    catch { gate.Release(); throw; }
                    running.Add(RunOneAsync(index));
                }
            }
            catch (Exception error) { stop = error; }
            // Runs even after a stop, so no started item is abandoned; an earlier error wins over
            // one from the running items.
            try { await Task.WhenAll(running); }
            catch (Exception error) { stop ??= error; }
            if (stop is not null) ExceptionDispatchInfo.Throw(stop);

            async Task RunOneAsync(int index)
            {
                // Cancellation propagates to WhenAll, while any other error is reported for that
                // item only and the rest go on.
                try { await prepare(index, items[index]); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { failed(index, error); }
                finally
                {
                    // The slot is freed and progress reported whether the item succeeded, failed
                    // or was cancelled; done counts items finished so far.
                    gate.Release();
                    completed(++done, items.Count);
                }
            }
        }
    }
}
