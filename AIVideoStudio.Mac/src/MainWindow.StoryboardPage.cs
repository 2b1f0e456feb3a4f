/*
 * Adds product-video project actions to the main window, plus nested classes that tie the
 * storyboard panel, storyboard thumbnails and release-feature dialogs to the window's current
 * state. Several checks compare an epoch read with Interlocked and the tuple from
 * PhotoBatchSession() against values captured earlier. Work started for one session or page
 * therefore does nothing once the window has moved on. StoryboardPage rebuilds the tile panel from
 * the view model and switches between side-by-side and stacked layouts. StoryboardTile loads one
 * thumbnail per attach, and the guard classes close their dialogs once their session or page is no
 * longer current.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Mac.Platform;
using Avalonia.Media.TextFormatting;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Http.Json;
using Vector = Avalonia.Vector;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private async Task DeleteProjectFromMineAsync(ProductVideoViewModel vm, ProductVideoProjectView project, Func<Task> refreshAsync)
    {
        // Declining the confirmation returns before anything is deleted or refreshed.
        if (!await Confirm("删除项目", $"确定删除「{project.Title}」吗？账单不会退款。")) return;
        await vm.DeleteProjectAsync(project.ProjectId, productVideoLifetime.Token);
        // Refresh waits for the deletion to finish, so the reloaded list no longer contains the
        // project.
        await refreshAsync();
    }

    private async Task OpenProductVideoCreationAsync(ProductVideoViewModel vm, ProductVideoProjectView project, Action? embeddedRefresh, Func<Task> refreshAsync)
    {
        // The project is loaded before the embedded refresh, so the embedded view reads the newly
        // loaded project.
        await vm.LoadProjectAsync(project.ProjectId, productVideoLifetime.Token);
        embeddedRefresh?.Invoke();
        await refreshAsync();
    }

    private static void ApplyReplicateReference(ProductVideoViewModel vm, CheckBox embeddedReplicate)
    {
        // An indeterminate check box (IsChecked null) counts as false.
        vm.ReplicateReference = embeddedReplicate.IsChecked == true;
    }

    /// <summary>
    /// Awaits the downloaded path, then decodes a 64-pixel-wide bitmap on the thread pool only to
    /// prove the file decodes, and discards it; an unreadable or undecodable file throws to the
    /// caller, so a path is returned only when decoding succeeded and the token was not cancelled.
    /// </summary>
    private static async Task<string> EnsureDecodableImageAsync(Task<string> download, CancellationToken ct)
    {
        var path = await download;
        await Task.Run(() =>
        {
            using var stream = File.OpenRead(path);
            using (Bitmap.DecodeToWidth(stream, 64, BitmapInterpolationMode.HighQuality))
            {
            }
        }, ct);
        ct.ThrowIfCancellationRequested();
        return path;
    }

    private bool IsPhotoBatchSessionVisible(long epoch, (string, string, string, int?) session)
    {
        // True only while the window is visible and both the epoch and the session tuple still
        // equal their current values.
        return IsVisible
            && epoch == Interlocked.Read(ref photoBatchSessionEpoch)
            && session == PhotoBatchSession();
    }

    private void ShowUpdateNotice(UpdateCheckResult result, long epoch, (string, string, string, int?) session)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The check runs inside the posted callback, so a session change between posting and
            // running suppresses the notice.
            if (IsPhotoBatchSessionVisible(epoch, session))
                notification.Text = result.Message + "，可在设置中检查更新。";
        });
    }

    private bool IsSettingsPageCurrent(Control owner, long generation, long epoch, (string, string, string, int?) session)
    {
        // Besides the session checks, the owner must still be the registered settings page and
        // attached to a visual root, and the generation must match, so a rebuilt settings page
        // invalidates older callers.
        return !settingsLifetime.IsCancellationRequested
            && IsVisible
            && route == "设置"
            && ReferenceEquals(settingsPageOwner, owner)
            && owner.GetVisualRoot() != null
            && generation == Interlocked.Read(ref settingsPageGeneration)
            && epoch == Interlocked.Read(ref photoBatchSessionEpoch)
            && session == PhotoBatchSession();
    }

    private sealed class StoryboardPage(
        MainWindow window,
        ProductVideoViewModel vm,
        Expander themeEditor,
        Grid storyboardArea,
        Border previewCard,
        ScrollViewer storyboardScroll,
        WrapPanel storyboardHost,
        TextBlock storyboardEmpty,
        MacMediaPlayer mediaPlayer)
    {
        public void ToggleThemeEditor()
        {
            themeEditor.IsExpanded = !themeEditor.IsExpanded;
        }

        public void ClearReferenceVideo()
        {
            vm.ReferenceVideoPath = null;
        }

        public async Task EditSelectedScriptAsync()
        {
            var script = vm.SelectedScript;
            if (script is null) return;
            var edit = await window.AskScriptEditAsync(script);
            if (edit is null) return;
            // Falls back to CancellationToken.None when the window has no product-video lifetime.
            await vm.SaveEditAsync(edit, window.productVideoLifetime?.Token ?? CancellationToken.None);
        }

        public void ApplyLayout()
        {
            var width = storyboardArea.Bounds.Width;
            // A width of 0 (before the first layout) counts as wide; e.g. 700 gives one column
            // with the preview stacked below, 900 gives two columns with a 248-wide preview on the
            // right.
            var narrow = width > 0 && width < 760;
            storyboardArea.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,248");
            storyboardArea.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "*");
            Grid.SetColumn(previewCard, narrow ? 0 : 1);
            Grid.SetRow(previewCard, narrow ? 1 : 0);
            // NaN lets the preview stretch across the single narrow column.
            previewCard.Width = narrow ? double.NaN : 248;
            // Only the wide layout caps the scroll area at 360.
            storyboardScroll.MaxHeight = narrow ? double.PositiveInfinity : 360;
        }

        public void OnAreaSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplyLayout();
        }

        public void Rebuild()
        {
            // All tiles are discarded and one is recreated per slot on every rebuild.
            storyboardHost.Children.Clear();
            storyboardEmpty.IsVisible = !vm.HasStoryboardSlots;
            foreach (var slot in vm.StoryboardSlots)
                storyboardHost.Children.Add(window.ScriptStoryboardTile(vm, slot, storyboardHost));

            var videoPath = vm.CurrentLocalVideoPath;
            // The source is replaced only when the path differs ignoring case, so a rebuild does
            // not reset the player for the same video.
            if (!string.Equals(mediaPlayer.CurrentSource, videoPath, StringComparison.OrdinalIgnoreCase))
                mediaPlayer.SetSource(videoPath);
            ApplyLayout();
        }
    }

    /// <summary>
    /// Holds one tile's thumbnail state: attached tracks whether the tile is in the visual tree,
    /// and bitmap is the decoded image the tile currently owns.
    /// </summary>
    private sealed class StoryboardTile(
        MainWindow window,
        ProductVideoViewModel vm,
        ProductVideoStoryboardSlot slot,
        Image image,
        TextBlock placeholder,
        string? localImagePath)
    {
        private bool attached;
        private Bitmap? bitmap;

        public async Task RegenerateAsync()
        {
            await vm.RegenerateImageAsync(slot.Index, null, window.productVideoLifetime?.Token ?? CancellationToken.None);
        }

        public async Task DeleteAsync()
        {
            await vm.DeleteImageAsync(slot.Index, window.productVideoLifetime?.Token ?? CancellationToken.None);
        }

        private async Task LoadImageAsync()
        {
            try
            {
                byte[] bytes;
                // A local file is preferred; the slot URL is fetched only when no local path was
                // given.
                if (localImagePath != null)
                    bytes = await File.ReadAllBytesAsync(localImagePath);
                else
                    bytes = await Services.HttpClient.GetByteArrayAsync(new Uri(slot.Url));

                using var stream = new MemoryStream(bytes);
                var decoded = Bitmap.DecodeToWidth(stream, 232, BitmapInterpolationMode.HighQuality);
                // If the tile was detached while loading, the new bitmap is disposed instead of
                // shown, so a detached tile keeps no bitmap.
                if (!attached)
                {
                    decoded.Dispose();
                    return;
                }
                // Disposes the bitmap from an earlier attach before replacing it.
                bitmap?.Dispose();
                bitmap = decoded;
                image.Source = decoded;
                placeholder.IsVisible = false;
            }
            catch
            {
                // Any failure in reading, downloading, parsing the URL or decoding leaves the
                // placeholder visible with this message.
                placeholder.Text = "分镜暂不可用";
            }
        }

        /// <summary>
        /// Being async void is tolerable here because LoadImageAsync catches its own exceptions.
        /// </summary>
        public async void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = true;
            await LoadImageAsync();
        }

        public void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = false;
            // The image source is cleared before disposal so the control never shows a disposed
            // bitmap.
            image.Source = null;
            bitmap?.Dispose();
            bitmap = null;
        }
    }

    /// <summary>
    /// Captures the page, epoch and session at creation; revoked goes from 0 to 1 once the dialog
    /// is being closed.
    /// </summary>
    private sealed class ReleaseHighlightsGuard(
        MainWindow window,
        ReleaseHighlightsWindow dialog,
        object ownerPage,
        long epoch,
        (string, string, string, int?) session)
    {
        private int revoked;

        public bool IsCurrent()
        {
            return Volatile.Read(ref revoked) == 0
                && window.IsVisible
                && !window.settingsLifetime.IsCancellationRequested
                && epoch == Interlocked.Read(ref window.photoBatchSessionEpoch)
                && session == PhotoBatchSession()
                && window.page.Content == ownerPage;
        }

        public void CloseIfSessionChanged()
        {
            if (epoch == Interlocked.Read(ref window.photoBatchSessionEpoch) && session == PhotoBatchSession()) return;
            // revoked is set before the close is posted, so IsCurrent turns false at once.
            Interlocked.Exchange(ref revoked, 1);
            Dispatcher.UIThread.Post(dialog.Close);
        }
    }

    private sealed class ReleaseFeatureGuide(
        MainWindow window,
        Window instructions,
        ReleaseFeature feature,
        Control? target,
        Control controlPage,
        object ownerPage,
        bool needsReference,
        bool accessories,
        (string, string, string, int?) session)
    {
        private int revoked;

        public bool IsCurrent()
        {
            return Volatile.Read(ref revoked) == 0
                && window.IsVisible
                && !window.settingsLifetime.IsCancellationRequested
                && window.page.Content == ownerPage;
        }

        public bool IsTarget(Control control)
        {
            // needsReference takes priority over accessories when both are set.
            return control.Name == (needsReference ? "ReferenceEditModeChoice" : accessories ? "AccessoryRemovalButton" : "VideoOriginalContent");
        }

        public async Task OpenAsync()
        {
            if (!IsCurrent())
            {
                instructions.Close();
                return;
            }
            // The instructions close on every path that gets this far, whatever happens next.
            instructions.Close();
            if (needsReference)
            {
                // The reference path resets the capture index to 0 and shows the feature without
                // checking the target.
                window.vm.Composer.VideoCaptureIndex = 0;
                window.ShowReleaseFeature(feature);
                return;
            }
            // A missing or disabled target only sets a status message and opens nothing.
            if (target == null || !target.IsEffectivelyEnabled)
            {
                window.vm.StatusBar = "原创玩法适用于单条视频，请先切换到单条视频。";
                return;
            }
            if (accessories)
                await window.ShowVideoAccessoryRemovalAsync(target);
            else
                await window.ShowCreationOriginalContentAsync(target, feature.Id);
        }

        public void Revoke()
        {
            // The exchange lets only the first caller post Close; later calls return immediately.
            if (Interlocked.Exchange(ref revoked, 1) != 0) return;
            Dispatcher.UIThread.Post(instructions.Close);
        }

        public void OnSettingsChanged()
        {
            if (session == PhotoBatchSession()) return;
            Revoke();
        }

        public void OnPageDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Revoke();
        }

        public void OnInstructionsClosed(object? sender, EventArgs e)
        {
            // Marks the guide revoked and unsubscribes both handlers; the window's reference is
            // cleared only if it still points to this dialog, leaving a newer one in place.
            Interlocked.Exchange(ref revoked, 1);
            Services.SettingsChanged -= OnSettingsChanged;
            controlPage.DetachedFromVisualTree -= OnPageDetached;
            if (window.releaseFeatureInstructions == instructions)
                window.releaseFeatureInstructions = null;
        }
    }
}
