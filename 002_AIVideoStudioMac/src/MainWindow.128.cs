using System;
using System.Collections.Generic;
using System.Threading;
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
        internal sealed partial class BackgroundManager
        {
            /// <summary>
            /// Skips batch work that has not begun yet. Once the await returns, Check runs before
            /// Refresh, so a window closed meanwhile is not redrawn.
            /// </summary>
            internal async Task SkipUnstartedAsync()
            {
                await batch.SkipUnstartedAsync(form.Cancellation.Token);
                form.Check();
                Refresh();
            }

            internal async Task ConfirmExtractionAsync()
            {
                // Re-entry guard: a second click while the dialog is open or a batch is running
                // does nothing, so only one confirmation and one start can happen.
                if (preparing || batch.Running)
                    return;
                var photos = SelectedPhotos();
                // An empty selection is reported as an error rather than opening a confirmation
                // for zero photos.
                if (photos.Length == 0)
                    throw new InvalidOperationException("请选择尚未抽取的来源照片。");
                // Set before the first await so that UpdateButtons can disable the controls while
                // the dialog is open.
                preparing = true;
                UpdateButtons();
                try
                {
                    // The cost ceiling is the photo count times 0.50 and is shown with two
                    // decimals. For example, 7 photos gives ¥3.50.
                    var confirm = AppDialogs.Create(form.Window, new AppDialogRequest(
                        "确认抽取背景",
                        $"已选 {photos.Length} 张来源照片 · 每张 2K、50 分\n费用上限 ¥{photos.Length * 0.50m:0.00}。已抽取或被占用的照片会跳过。\n关闭背景管理窗口后，已提交批次仍会继续。",
                        AppDialogKind.Confirmation, "确认抽取", null, "取消", null, null,
                        "StyleBackgroundConfirmation", "StyleBackgroundConfirm", "StyleBackgroundDecline"), null);
                    // If the form is cancelled while the dialog is open, the dialog is closed as
                    // Cancel on the UI thread. The await then finishes and the method does not
                    // hang. Disposing the registration removes the callback once the dialog
                    // returns.
                    using (form.Cancellation.Token.Register(() => Dispatcher.UIThread.Post(() =>
                           {
                               if (confirm.IsVisible)
                                   confirm.Close(AppDialogResult.Cancel);
                           })))
                    {
                        if (await confirm.ShowDialog<AppDialogResult>(form.Window) != AppDialogResult.Primary)
                            return;
                        // Checks again after the dialog, because the form may have closed while it
                        // was waiting.
                        form.Check();
                        Run(token => batch.StartAsync(photos, token));
                    }
                }
                finally
                {
                    // Always cleared, including on decline, exception or cancellation. The buttons
                    // are only touched while the form is still live.
                    preparing = false;
                    if (!form.Cancellation.IsCancellationRequested)
                        UpdateButtons();
                }
            }

            internal async Task ReloadStyleAsync()
            {
                var latest = await view.client.GetAsync(style.StyleId, form.Cancellation.Token);
                form.Check();
                // A style reloaded while a batch is running is not passed to the batch, so its
                // in-progress state is not overwritten. The view still refreshes.
                if (!batch.Running)
                    batch.ObserveStyle(latest);
                Refresh();
            }
        }

        internal sealed class BackgroundOperation
        {
            internal Func<CancellationToken, Task> operation;
            internal CancellationToken token;
            internal CancellationTokenSource running;
            internal BackgroundManager manager;

            /// <summary>
            /// The finally block always removes this style's entry and disposes the running source,
            /// even when the operation fails. A refresh happens only while the view is still owned
            /// and the form is not cancelled.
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

        internal sealed class ImageLoad
        {
            internal Func<CancellationToken, Task<string>> path;
            internal int ticket;
            internal Image image;
            internal BackgroundManager manager;

            /// <summary>
            /// The semaphore limits how many thumbnails load at once. It is released only if it was
            /// actually acquired, so a wait that is cancelled never over-releases it.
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
                    // Ticket is compared to revision both before and after decoding. A load that
                    // finishes after a refresh is dropped, and its bitmap is disposed instead of
                    // being shown.
                    if (ticket != manager.revision)
                        return;
                    var bitmap = new Bitmap(file);
                    if (ticket != manager.revision)
                    {
                        bitmap.Dispose();
                        return;
                    }
                    // The form takes ownership of the bitmap for disposal before it is assigned to
                    // the image.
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

        internal sealed class PhotoSource
        {
            internal StyleLibraryPhoto photo;
            internal BackgroundManager manager;

            internal Task<string> OpenAsync(CancellationToken token) =>
                manager.view.client.PhotoAsync(manager.current.StyleId, photo, true, token);
        }

        internal sealed class BackgroundRow
        {
            internal StyleBackground background;
            internal BackgroundManager manager;

            internal Task PreviewAsync() =>
                manager.form.Run(() => manager.view.owner.ShowImagePreviewAsync(
                    [new ImagePreviewEntry("风格背景", OpenAsync)], 0, manager.IsClosed, manager.form.Window));

            internal Task<string> OpenAsync(CancellationToken token) =>
                manager.view.client.BackgroundAsync(manager.style.StyleId, background, token);

            internal Task ActivateAsync() =>
                manager.form.Run(async () =>
                {
                    // Activate and delete do nothing while a batch runs, so the style sent to
                    // ObserveStyle cannot race the batch.
                    if (manager.batch.Running)
                        return;
                    var latest = await manager.view.client.SetActiveBackgroundAsync(manager.style.StyleId,
                        background.BackgroundId, manager.form.Cancellation.Token);
                    manager.form.Check();
                    manager.batch.ObserveStyle(latest);
                    manager.Refresh();
                });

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

            internal bool Matches(StyleLibraryPhoto photo) => photo.PhotoId == background.PhotoId;

            internal Task<string> ThumbnailAsync(CancellationToken token) =>
                manager.view.client.BackgroundThumbnailAsync(manager.style.StyleId, background, token);
        }

        internal sealed class WorkItemRow
        {
            internal StyleBackgroundWorkItem item;
            internal BackgroundManager manager;

            internal bool Matches(StyleLibraryPhoto photo) => photo.PhotoId == item.PhotoId;

            internal Task RetryAsync()
            {
                // The retry starts without awaiting its completion. The returned task finishes
                // right away.
                manager.Run(token => manager.batch.RetrySaveAsync(item.BackgroundId, token));
                return Task.CompletedTask;
            }
        }
    }
}
