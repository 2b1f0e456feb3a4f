/*
 * Runs a per-style dialog where source photos are chosen for background extraction and saved
 * backgrounds are previewed, activated or deleted, all driven by a shared batch object.
 * ShowBackgroundManager builds the form and a BackgroundManager that holds the dialog's state; its
 * buttons call the manager's methods, and batch Changed events post Refresh to the UI thread. Run
 * starts a batch step with a cancellation source stored per style id in backgroundOperations, and
 * BackgroundOperation removes and disposes that source when the step ends. Refresh rebuilds the
 * photo and background lists only when a signature string changes, and ImageLoad uses a revision
 * ticket so thumbnail loads started before a rebuild are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// The background manager of one style (背景管理). Its state and steps are BackgroundManager's;
        /// the batch is BackgroundBatch(style) (MainWindow.StyleBackgroundBatch.cs), which keeps running after the
        /// window closes.
        /// </summary>
        private async Task ShowBackgroundManager(StyleLibraryStyle style)
        {
            // Opening is refused while busy is set or dialogs holds any entry.
            if (busy || dialogs.Count > 0) return;
            var batch = BackgroundBatch(style);
            using var form = new OwnedForm(this, "背景管理 · " + style.Name, "StyleBackgroundManager", lifetime.Token);
            form.Window.Width = 760;
            form.Window.Height = 760;
            // current starts from the batch's UpdatedStyle when it has one, so reopening the
            // window shows what a batch that kept running has already changed.
            var manager = new BackgroundManager { view = this, form = form, style = style, current = batch.UpdatedStyle ?? style, batch = batch };
            manager.extract = B("请选择来源照片", "StyleBackgroundExtract", () => form.Run(manager.ConfirmExtractionAsync));
            // Continue calls manager.Run directly instead of going through form.Run; Run returns
            // at once if the batch is already running.
            manager.continueButton = B("继续原批次", "StyleBackgroundContinue", () => { manager.Run(batch.ContinueAsync); return Task.CompletedTask; });
            // Stop cancels only this style's running batch; it does nothing when none is stored.
            manager.stop = B("停止", "StyleBackgroundStop", () => { if (backgroundOperations.TryGetValue(style.StyleId, out var running)) running.Cancel(); return Task.CompletedTask; });
            manager.skip = B("跳过未开始项", "StyleBackgroundSkip", () => form.Run(manager.SkipUnstartedAsync));
            form.Form.Children.Add(T("从参考照片抽取去掉人物的背景板，每张 2K、¥0.50；已抽取的照片不会重复收费。", 13));
            form.Form.Children.Add(T("来源照片", 15));
            form.Form.Children.Add(manager.sources);
            form.Form.Children.Add(DialogLayout.Actions(manager.extract, manager.continueButton, manager.stop, manager.skip,
                B("刷新", "StyleBackgroundReload", () => form.Run(manager.ReloadStyleAsync))));
            form.Form.Children.Add(manager.progress);
            form.Form.Children.Add(T("已保存的背景板", 15));
            form.Form.Children.Add(manager.backgrounds);
            // Batch progress may arrive on any thread; the rebuild is posted to the UI thread.
            void Changed() => Dispatcher.UIThread.Post(manager.Refresh);
            // The handler is attached before the form is shown. Refresh returns early while the
            // window is not visible, so the first real build comes from the Opened handler.
            batch.Changed += Changed;
            form.Window.Opened += (_, _) => manager.Refresh();
            // The finally detaches the handler, so a batch that outlives the window stops posting
            // refreshes to this manager.
            try { await form.Show(null, null, null, "关闭"); }
            finally { batch.Changed -= Changed; }
        }

        private sealed partial class BackgroundManager
        {
            internal StyleLibraryView view = null!;
            internal OwnedForm form = null!;
            internal StyleLibraryStyle style = null!, current = null!;
            internal StyleBackgroundBatch batch = null!;
            /// <summary>
            /// revision is raised on each list rebuild; an ImageLoad whose ticket no longer equals
            /// it discards its result.
            /// </summary>
            internal int revision;
            /// <summary>
            /// preparing is true while the confirmation dialog is open, and it disables Extract and
            /// Continue.
            /// </summary>
            internal bool preparing;
            internal Button extract = null!, continueButton = null!, stop = null!, skip = null!;
            internal readonly WrapPanel sources = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
            internal readonly StackPanel backgrounds = new() { Spacing = 10 }, progress = new() { Spacing = 6 };
            private readonly Dictionary<string, CheckBox> choices = new(StringComparer.Ordinal);
            /// <summary>
            /// Starts empty, so the first Refresh always differs from it and builds the lists.
            /// </summary>
            private string signature = "";

            /// <summary>
            /// This is true when the view no longer owns the manager, the form is cancelled, or the
            /// window is hidden; the UI methods return early on it.
            /// </summary>
            internal bool IsClosed() => !view.Owns() || form.Cancellation.IsCancellationRequested || !form.Window.IsVisible;

            /// <summary>
            /// The result keeps the order of current.Photos. A checked box that is disabled because
            /// its photo is already extracted is left out.
            /// </summary>
            internal StyleLibraryPhoto[] SelectedPhotos() =>
                current.Photos.Where(x => choices.TryGetValue(x.PhotoId, out var check) && check.IsEnabled && check.IsChecked == true).ToArray();

            /// <summary>
            /// Starts one batch step unless a batch is running. The source is linked to the view
            /// lifetime and stored per style id, so Stop can find it.
            /// </summary>
            internal void Run(Func<CancellationToken, Task> operation)
            {
                form.Check();
                // While a step is running a second call is ignored, so the stored token source is
                // not replaced and Stop still reaches the running step.
                if (batch.Running) return;
                // The source is linked to the view's lifetime rather than to form.Cancellation, so
                // closing only this window leaves the step running.
                var running = CancellationTokenSource.CreateLinkedTokenSource(view.lifetime.Token);
                view.backgroundOperations[style.StyleId] = running;
                var work = new BackgroundOperation { operation = operation, token = running.Token, running = running, manager = this };
                _ = view.Run(work.RunAsync, work.IsCancelled);
                UpdateButtons();
            }

            internal void UpdateButtons()
            {
                if (IsClosed()) return;
                var selected = SelectedPhotos().Length;
                // A new extraction needs no running batch, no preparation and no unfinished items;
                // leftovers go through Continue instead. The price is 0.50 per selected photo.
                extract.IsEnabled = !batch.Running && !preparing && !batch.Items.Any(x => !x.Completed) && selected != 0;
                // For example, 3 selected photos give 3 × 0.50 = 1.50, which is shown as ¥1.50.
                extract.Content = selected != 0 ? $"抽取 {selected} 张 · ¥{selected * 0.50m:0.00}" : "请选择来源照片";
                continueButton.IsVisible = batch.Items.Any(x => !x.Completed);
                continueButton.IsEnabled = !batch.Running && !preparing;
                stop.IsVisible = batch.Running;
                // Skip is offered only when no batch is running and at least one unfinished item
                // has not started generation.
                skip.IsVisible = !batch.Running && batch.Items.Any(x => !x.Completed && !x.GenerationStarted);
            }

            /// <summary>
            /// The source and background lists are rebuilt only when the photos or backgrounds
            /// change, so progress ticks don't reload thumbnails; progress rows are rebuilt on
            /// every call.
            /// </summary>
            internal void Refresh()
            {
                if (IsClosed()) return;
                // When the batch has no UpdatedStyle, the last known copy is kept.
                current = batch.UpdatedStyle ?? current;
                var saved = StyleBackgroundBatch.BackgroundsFor(current);
                // The signature joins photo id and hash pairs, background id, hash and active
                // flag, and the running flag. For example, "p1:a|p2:b:g1:c:True:False". The
                // running flag is included because the Activate and Delete buttons are enabled
                // according to it.
                var value = string.Join("|", current.Photos.Select(x => x.PhotoId + ":" + x.Sha256)) + ":" +
                    string.Join("|", saved.Select(x => x.BackgroundId + ":" + x.Sha256 + ":" + x.Active)) + ":" + batch.Running;
                if (value != signature)
                {
                    signature = value;
                    // Checked photo ids survive the rebuild; raising revision drops thumbnail loads
                    // of the previous one.
                    var checkedIds = choices.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToHashSet();
                    var ticket = ++revision;
                    choices.Clear();
                    sources.Children.Clear();
                    backgrounds.Children.Clear();
                    var extracted = saved.Select(x => x.PhotoId).ToHashSet();
                    for (var index = 0; index < current.Photos.Count; index++)
                    {
                        var photo = current.Photos[index];
                        var image = new Image { Width = 100, Height = 132, Stretch = Avalonia.Media.Stretch.UniformToFill };
                        // Photos are numbered from 1. An already extracted photo gets a disabled
                        // checkbox with a suffix on its label, so it cannot be selected again.
                        var check = new CheckBox
                        {
                            Name = "StyleBackgroundSource-" + index, Content = "照片 " + (index + 1) + (extracted.Contains(photo.PhotoId) ? " · 已抽取" : ""),
                            IsEnabled = !extracted.Contains(photo.PhotoId), IsChecked = checkedIds.Contains(photo.PhotoId)
                        };
                        check.IsCheckedChanged += (_, _) => UpdateButtons();
                        choices[photo.PhotoId] = check;
                        sources.Children.Add(Col(image, check));
                        // Each thumbnail load carries this rebuild's ticket.
                        form.Run(new ImageLoad { path = new PhotoSource { photo = photo, manager = this }.OpenAsync, ticket = ticket, image = image, manager = this }.LoadAsync);
                    }
                    foreach (var background in saved)
                    {
                        var row = new BackgroundRow { background = background, manager = this };
                        var image = new Image { Width = 100, Height = 132, Stretch = Avalonia.Media.Stretch.UniformToFill };
                        var activate = view.B(background.Active ? "当前背景" : "设为当前", "StyleBackgroundActivate-" + background.BackgroundId, row.ActivateAsync);
                        activate.IsEnabled = !background.Active && !batch.Running;
                        var remove = view.B("删除背景", "StyleBackgroundDelete-" + background.BackgroundId, row.DeleteAsync);
                        remove.IsEnabled = !batch.Running;
                        var grid = new Grid { Name = "StyleBackgroundRow-" + background.BackgroundId, ColumnDefinitions = new("Auto,*"), ColumnSpacing = 14 };
                        grid.Children.Add(image);
                        // FindIndex returns -1 when the source photo is no longer in the style, so
                        // the label then reads "来源照片 0".
                        var text = Col(T("来源照片 " + (current.Photos.ToList().FindIndex(row.Matches) + 1) + " · " + background.Width + "×" + background.Height, 12),
                            DialogLayout.Actions(view.B("查看背景", "StyleBackgroundPreview-" + background.BackgroundId, row.PreviewAsync), activate, remove));
                        Grid.SetColumn(text, 1);
                        grid.Children.Add(text);
                        backgrounds.Children.Add(grid);
                        form.Run(new ImageLoad { path = row.ThumbnailAsync, ticket = ticket, image = image, manager = this }.LoadAsync);
                    }
                    // When there are no saved backgrounds, a placeholder text is added so the
                    // section is not blank.
                    if (backgrounds.Children.Count == 0) backgrounds.Children.Add(T("还没有保存的背景板。", 12));
                }
                // The progress rows do not depend on the signature, so they are rebuilt on every
                // call, including each batch Changed tick.
                progress.Children.Clear();
                foreach (var item in batch.Items)
                {
                    var work = new WorkItemRow { item = item, manager = this };
                    var row = Col(T("照片 " + (current.Photos.ToList().FindIndex(work.Matches) + 1) + " · " + item.Status, 12));
                    if (item.Error.Length > 0) row.Children.Add(T(item.Error, 12));
                    // An unfinished item that already has a GeneratedPath offers a retry that only
                    // saves the existing file and does not generate it again.
                    if (!item.Completed && item.GeneratedPath != null)
                    {
                        var retry = view.B("只重试保存，不重新生成", "StyleBackgroundRetry-" + item.BackgroundId, work.RetryAsync);
                        retry.IsEnabled = !batch.Running;
                        row.Children.Add(retry);
                    }
                    progress.Children.Add(row);
                }
                form.Message.Text = batch.Running ? "批次正在处理，关闭此窗口后仍会继续；停止只中断等待和后续项。" : batch.Status;
                UpdateButtons();
            }
        }

        private sealed partial class BackgroundManager
        {
            /// <summary>
            /// Skips the batch's unstarted items under the form's token, then rebuilds the view if
            /// the form is still usable.
            /// </summary>
            internal async Task SkipUnstartedAsync()
            {
                await batch.SkipUnstartedAsync(form.Cancellation.Token);
                form.Check();
                Refresh();
            }

            internal async Task ConfirmExtractionAsync()
            {
                // This guards against a second click while a confirmation is already open or a
                // batch is running.
                if (preparing || batch.Running)
                    return;
                var photos = SelectedPhotos();
                if (photos.Length == 0)
                    throw new InvalidOperationException("请选择尚未抽取的来源照片。");
                // preparing is set before the dialog opens, so Extract and Continue are disabled
                // while it is shown.
                preparing = true;
                UpdateButtons();
                try
                {
                    var confirm = AppDialogs.Create(form.Window, new AppDialogRequest(
                        "确认抽取背景",
                        $"已选 {photos.Length} 张来源照片 · 每张 2K、50 分\n费用上限 ¥{photos.Length * 0.50m:0.00}。已抽取或被占用的照片会跳过。\n关闭背景管理窗口后，已提交批次仍会继续。",
                        AppDialogKind.Confirmation, "确认抽取", null, "取消", null, null,
                        "StyleBackgroundConfirmation", "StyleBackgroundConfirm", "StyleBackgroundDecline"), null);
                    // If the form is cancelled while the confirmation is open, the dialog is
                    // closed with Cancel. The close is posted to the UI thread because the
                    // callback may run on another thread, and leaving the using block ends the
                    // registration.
                    using (form.Cancellation.Token.Register(() => Dispatcher.UIThread.Post(() =>
                           {
                               if (confirm.IsVisible)
                                   confirm.Close(AppDialogResult.Cancel);
                           })))
                    {
                        // Any result other than Primary, including Cancel from the registration
                        // above, returns without starting anything.
                        if (await confirm.ShowDialog<AppDialogResult>(form.Window) != AppDialogResult.Primary)
                            return;
                        form.Check();
                        // The photos were captured before the dialog opened. If a batch started in
                        // the meantime, Run ignores this request.
                        Run(token => batch.StartAsync(photos, token));
                    }
                }
                finally
                {
                    // This runs on every exit path, including an exception, so a failed or
                    // declined confirmation does not leave Extract disabled.
                    preparing = false;
                    if (!form.Cancellation.IsCancellationRequested)
                        UpdateButtons();
                }
            }

            internal async Task ReloadStyleAsync()
            {
                // The fetched style is passed to the batch only while it is idle, so a reload does
                // not replace the style a running batch is working from.
                var latest = await view.client.GetAsync(style.StyleId, form.Cancellation.Token);
                form.Check();
                if (!batch.Running)
                    batch.ObserveStyle(latest);
                Refresh();
            }
        }

        private sealed class BackgroundOperation
        {
            internal Func<CancellationToken, Task> operation;
            internal CancellationToken token;
            internal CancellationTokenSource running;
            internal BackgroundManager manager;

            /// <summary>
            /// The finally always removes the per-style source and disposes it, whether the step
            /// succeeds, fails or is cancelled. The view is refreshed only if it is still owned and
            /// the form is not cancelled.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    await operation(token);
                    manager.view.Check();
                }
                finally
                {
                    manager.view.backgroundOperations.Remove(manager.style.StyleId);
                    running.Dispose();
                    if (manager.view.Owns() && !manager.form.Cancellation.IsCancellationRequested)
                        manager.Refresh();
                }
            }

            internal bool IsCancelled() => token.IsCancellationRequested;
        }

        private sealed class ImageLoad
        {
            internal Func<CancellationToken, Task<string>> path;
            internal int ticket;
            internal Image image;
            internal BackgroundManager manager;

            /// <summary>
            /// The shared images semaphore limits concurrent thumbnail loads. acquired makes sure
            /// Release runs only after WaitAsync has succeeded, so a cancelled wait does not
            /// release a slot it never took.
            /// </summary>
            internal async Task LoadAsync()
            {
                var acquired = false;
                try
                {
                    await manager.view.images.WaitAsync(manager.form.Cancellation.Token);
                    acquired = true;
                    manager.form.Check();
                    var file = await path(manager.form.Cancellation.Token);
                    manager.form.Check();
                    // The ticket is checked after the file arrives and again after decoding,
                    // because Refresh may rebuild the lists in between. A stale bitmap is disposed
                    // instead of being shown.
                    if (ticket != manager.revision)
                        return;
                    var bitmap = new Bitmap(file);
                    if (ticket != manager.revision)
                    {
                        bitmap.Dispose();
                        return;
                    }
                    manager.form.Own(image, bitmap);
                    image.Source = bitmap;
                }
                finally
                {
                    if (acquired)
                        manager.view.images.Release();
                }
            }
        }

        private sealed class PhotoSource
        {
            internal StyleLibraryPhoto photo;
            internal BackgroundManager manager;

            internal Task<string> OpenAsync(CancellationToken token) =>
                manager.view.client.PhotoAsync(manager.current.StyleId, photo, true, token);
        }

        private sealed class BackgroundRow
        {
            internal StyleBackground background;
            internal BackgroundManager manager;

            /// <summary>
            /// The preview receives a predicate that stays true only while the manager is not
            /// closed.
            /// </summary>
            internal Task PreviewAsync() =>
                manager.form.Run(() => manager.view.owner.ShowImagePreviewAsync(
                    [new ImagePreviewEntry("风格背景", OpenAsync)], 0, () => !manager.IsClosed(), manager.form.Window));

            internal Task<string> OpenAsync(CancellationToken token) =>
                manager.view.client.BackgroundAsync(manager.style.StyleId, background, token);

            /// <summary>
            /// Activate does nothing while a batch is running. Otherwise the returned style is
            /// passed to the batch before Refresh, so the lists reflect the server's new active
            /// background.
            /// </summary>
            internal Task ActivateAsync() =>
                manager.form.Run(async () =>
                {
                    if (manager.batch.Running)
                        return;
                    var latest = await manager.view.client.SetActiveBackgroundAsync(manager.style.StyleId,
                        background.BackgroundId, manager.form.Cancellation.Token);
                    manager.form.Check();
                    manager.batch.ObserveStyle(latest);
                    manager.Refresh();
                });

            /// <summary>
            /// Delete follows the same pattern as Activate: it is ignored while a batch is running,
            /// and the returned style is observed and then refreshed.
            /// </summary>
            internal Task DeleteAsync() =>
                manager.form.Run(async () =>
                {
                    if (manager.batch.Running)
                        return;
                    var latest = await manager.view.client.DeleteBackgroundAsync(manager.style.StyleId,
                        background.BackgroundId, manager.form.Cancellation.Token);
                    manager.form.Check();
                    manager.batch.ObserveStyle(latest);
                    manager.Refresh();
                });

            /// <summary>
            /// This is used with FindIndex to find the 1-based number of the background's source
            /// photo.
            /// </summary>
            internal bool Matches(StyleLibraryPhoto photo) => photo.PhotoId == background.PhotoId;

            internal Task<string> ThumbnailAsync(CancellationToken token) =>
                manager.view.client.BackgroundThumbnailAsync(manager.style.StyleId, background, token);
        }

        private sealed class WorkItemRow
        {
            internal StyleBackgroundWorkItem item;
            internal BackgroundManager manager;

            internal bool Matches(StyleLibraryPhoto photo) => photo.PhotoId == item.PhotoId;

            /// <summary>
            /// The retry itself runs through manager.Run, so it is ignored while a batch is
            /// running, and the returned task completes at once.
            /// </summary>
            internal Task RetryAsync()
            {
                manager.Run(token => manager.batch.RetrySaveAsync(item.BackgroundId, token));
                return Task.CompletedTask;
            }
        }
    }
}
