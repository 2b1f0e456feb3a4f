/*
 * Runs outfit scene image generation, enables or disables a creation accessory button, and loads
 * cloud asset previews through a disk cache, all as parts of MainWindow. The queue passes its
 * recipe, identity and SKU paths to OotdSceneGenerator one look at a time. It posts each status
 * change back to the UI thread and updates the matching scene card. Preview loading waits until
 * its slot is shown, then ManagedPreviewPath returns a local file, either a cached copy or a fresh
 * download.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.App.Services;
using AppServices = AIVideoStudio.App.Services;
using AIVideoStudio.App.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Mac.Platform;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Generation tasks run on the thread pool, but the single-slot gate lets only one look
    /// generate at a time, in the order each task takes the gate.
    /// </summary>
    private sealed class OotdSceneGenerationQueue
    {
        private readonly SemaphoreSlim gate = new(1, 1);
        private readonly CancellationTokenSource cancellation = new();
        private readonly MainWindow owner;
        private readonly JsonObject recipe;
        private readonly string identity, sceneDirectory;
        private readonly List<string> skuPaths;
        private readonly IReadOnlyList<int> lookIndexes;
        /// <summary>
        /// Counts finished looks across tasks and drives the progress bar and summary text.
        /// </summary>
        private int completed;

        /// <summary>
        /// Look indexes are 1-based, so look 1 updates ootdScenes[0]. If the token is cancelled
        /// before the task starts or while it waits for the gate, the try block never runs, so no
        /// card status changes and the gate is not released.
        /// </summary>
        private Task StartLookAsync(int index) => Task.Run(async () =>
        {
            await gate.WaitAsync(cancellation.Token);
            try
            {
                var card = owner.ootdScenes[index - 1];
                // Cards are UI-bound, so every change is posted to the UI thread rather than made
                // from the pool thread.
                Dispatcher.UIThread.Post(() =>
                {
                    card.Status = "生成中…";
                    owner.RefreshOotdUi();
                });
                var result = await OotdSceneGenerator.GenerateLookAsync(
                    recipe,
                    index,
                    identity,
                    skuPaths,
                    sceneDirectory,
                    message => Logger.Write("[OOTD image] " + message),
                    cancellation.Token);
                // Increment returns the new total. With 3 looks, the second finished look shows
                // 2/3.
                var done = Interlocked.Increment(ref completed);
                Dispatcher.UIThread.Post(() =>
                {
                    card.Path = result.Path;
                    card.Status = "已出图";
                    card.IsSelected = true;
                    if (owner.ootdProgress != null) owner.ootdProgress.Value = done;
                    owner.ootdSummary.Text = $"正在出图，已完成 {done}/{lookIndexes.Count} 张…";
                    // The project is saved after each finished look, so earlier results are kept
                    // if a later one fails.
                    owner.OotdSaveProject();
                    owner.RefreshOotdUi();
                });
            }
            catch (OperationCanceledException)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    owner.ootdScenes[index - 1].Status = "已取消";
                    owner.RefreshOotdUi();
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    owner.ootdScenes[index - 1].Status = "失败：" + ex.Message;
                    owner.RefreshOotdUi();
                });
            }
            finally { gate.Release(); }
        }, cancellation.Token);
    }

    private void SyncCreationAccessoryControls(ComposerViewModel c, Button entry)
    {
        void Sync()
        {
            // && binds tighter than ||, so this reads (image task with a photo batch) or video
            // batch.
            var batch = c.IsImageTask && c.HasPhotoBatch || c.IsVideoBatch;
            var eligible = !batch && (c.IsImageTask || c.IsVideoSingle && !c.IsCompilationMode);
            // Even an eligible mode stays disabled while composer input is locked or a batch run
            // is active.
            entry.IsEnabled = eligible && !c.IsComposerInputLocked && !vm.Batch.IsRunning;
            ToolTip.SetTip(entry, eligible ? "从我的搭配库或公共搭配库选择搭配品，加入当前拍摄。" : "请切换到单套拍摄后添加搭配品；批量、多套合集和多人同框使用各张原图的穿搭。");
        }
        void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Sync();
        c.PropertyChanged += OnChanged;
        vm.Batch.PropertyChanged += OnChanged;
        // Sync runs once now so the button is correct before any property changes.
        Sync();
        // The handlers are removed when the button leaves the visual tree, so the view models stop
        // calling Sync for it.
        entry.DetachedFromVisualTree += (_, _) =>
        {
            c.PropertyChanged -= OnChanged;
            vm.Batch.PropertyChanged -= OnChanged;
        };
    }

    private void AttachManagedAssetPreview(SubaccountManagementViewModel m, CloudManagedJob job, CloudJobAsset asset, ContentControl slot, StackPanel actions, double width, double height, bool result, CancellationToken ct)
    {
        var started = false;
        // Async steps check this again after each await, because the user may sign out, switch to
        // another management view model or cancel while they run.
        bool Current() => m.Authorized && m == management && !ct.IsCancellationRequested;
        async Task Download(string? supplied = null)
        {
            if (!Current()) return;
            // A folder supplied by a drop is used as is; otherwise the user picks one, and
            // cancelling the picker ends the download.
            var target = supplied ?? await picker.PickFolderAsync();
            if (target == null || !Current()) return;
            var saved = await m.DownloadAsync(asset, target);
            if (saved != null && Current()) MacShell.Reveal(saved);
        }
        async void OpenPreview(object? sender, TappedEventArgs e)
        {
            e.Handled = true;
            if (!Current()) return;
            // The tapped asset is placed first so the preview opens on it at index 0, and
            // DistinctBy drops its repeat from the job's assets. Only ready non-video assets whose
            // result role matches this slot are kept.
            var entries = new[] { asset }.Concat(job.Assets)
                .Where(x => x.Kind != "video" && x.Status == "ready" && x.Role.Contains("结果") == result)
                .DistinctBy(x => x.Id)
                .ToArray()
                .Select(x => new ImagePreviewEntry(x.FileName,
                    async token => await ManagedPreviewPath(m, job, x, token) ?? throw new IOException("原图不可用。")))
                .ToArray();
            await ShowImagePreviewAsync(entries, 0, Current, null);
        }
        async Task LoadAsync()
        {
            if (asset.Status != "ready")
            {
                if (!string.IsNullOrWhiteSpace(asset.Error)) ToolTip.SetTip(slot, asset.Error);
                return;
            }
            try
            {
                slot.Content = PreviewPlaceholder("加载中…", width, height);
                actions.Children.Clear();
                var path = await ManagedPreviewPath(m, job, asset, ct);
                // A null path, or any change in authorization, management model or cancellation
                // during the download, leaves the placeholder in place.
                if (path == null || m != management || !m.Authorized || ct.IsCancellationRequested) return;
                var preview = Preview(path, width, height);
                if (asset.Kind != "video")
                    preview.AddHandler(InputElement.DoubleTappedEvent, OpenPreview, RoutingStrategies.Tunnel);
                slot.Content = preview;
                var download = CompactButton("下载", () => Download());
                // Dropping a folder on the button downloads into the first dropped path.
                FileInputBehavior.Attach(download, FileInputKind.Folder, paths => Download(paths[0]), message => vm.StatusBar = message, Current, () => ModelSession, true, true);
                actions.Children.Add(download);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!m.Authorized || ct.IsCancellationRequested) return;
                slot.Content = PreviewPlaceholder("预览加载失败", width, height);
                ToolTip.SetTip(slot, ex.Message);
                actions.Children.Clear();
                // Retry reruns the whole load, placeholder included.
                actions.Children.Add(Button("重试", LoadAsync));
            }
        }
        slot.AttachedToVisualTree += async (_, _) =>
        {
            // The started flag keeps a later re-attach of the slot from starting a second load.
            if (started) return;
            started = true;
            await LoadAsync();
        };
    }

    private async Task<string?> ManagedPreviewPath(SubaccountManagementViewModel m, CloudManagedJob job, CloudJobAsset asset, CancellationToken ct)
    {
        // previewSlots limits how many previews resolve at once and is released in finally, even
        // on cancellation or error.
        await previewSlots.WaitAsync(ct);
        try
        {
            if (!m.Authorized) return null;
            // The cache key joins fields with the unit separator so adjacent values cannot run
            // together. The managed account and job come first; videos are keyed by id, size and
            // update time, so a changed upload gets a new cache entry, images by id and address.
            var key = m.Selected?.Data.Id + "\u001f" + job.Id + "\u001f" +
                      (asset.Kind == "video"
                          ? "preview-video\u001f" + asset.Id + "\u001f" + asset.Bytes + "\u001f" + asset.UpdatedAt
                          : "preview-original\u001f" + asset.Id + "\u001f" + asset.Url);
            // Hashing the key gives a fixed 64-character hex folder name, whatever the key
            // contains.
            var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
            var dir = Path.Combine(AppPaths.RootDirectory, "media-cache", hash);
            var name = string.IsNullOrWhiteSpace(Path.GetFileName(asset.FileName))
                ? asset.Id + (asset.Kind == "video" ? ".mp4" : ".png")
                : Path.GetFileName(asset.FileName);
            var cached = Path.Combine(dir, name);
            string? result;
            // A cached file is reused when the asset size is unknown (0 or less) or equals the
            // file length. If 1,048,576 bytes are expected and the file holds 500,000, it is
            // downloaded again.
            if (File.Exists(cached) && (asset.Bytes <= 0 || new FileInfo(cached).Length == asset.Bytes)) result = cached;
            else result = await m.DownloadPreviewAsync(asset, dir, ct);
            // managedPreviews records the path only if the request is still current.
            if (result != null && m.Authorized && !ct.IsCancellationRequested && management == m) managedPreviews[key] = result;
            // A file fetched after sign-out or cancellation is not handed back to the caller.
            return m.Authorized && !ct.IsCancellationRequested ? result : null;
        }
        finally
        {
            previewSlots.Release();
        }
    }
}
