/*
 * Shows confirmation dialogs for batch reference photos and batch videos, a player window for a
 * batch item's reference video, and the screening and adding of dropped or picked image files to
 * the photo composer. Each flow starts from the UI thread. Each first records the composer state
 * it relies on, then watches for cancellation, settings changes or composer changes while it
 * waits. It closes the dialog or drops the result when that state no longer holds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Video;
using AIVideoStudio.Mac.Platform;
using Avalonia.Animation;
using System.ComponentModel;
using Community = CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only if the user accepts, the token was not cancelled and the page still shows
    /// originalPage. Cancelling the token closes the dialog on the UI thread, which yields a
    /// non-primary result. total is in hundredths, so total 1234 appears as ¥12.34.
    /// </summary>
    private async Task<bool> ConfirmReferenceBatchAsync(string message, int shots, int total, Control? cards, CancellationToken token, object? originalPage)
    {
        var dialog = AppDialogs.Create(this, new("确认参考图批量拍照和费用", message, AppDialogKind.Confirmation, $"确认生成 {shots} 张 · ¥{total/100m:0.00}", null, "取消", null, null, "ReferenceBatchConfirmation", "ReferenceBatchAccept", "ReferenceBatchCancel"), cards);
        // Caps the width at 760 and otherwise keeps a 48-pixel margin inside the window, so a
        // 700-wide window gives a 652-wide dialog.
        dialog.Width = Math.Min(760, Bounds.Width - 48);
        using var cancel = token.Register(() => Dispatcher.UIThread.Post(() => dialog.Close(null)));
        return await dialog.ShowDialog<AppDialogResult>(this) is AppDialogResult.Primary && !token.IsCancellationRequested && page.Content == originalPage;
    }
    private async Task<bool> ConfirmVideoBatchAsync(Action check, FrozenVideoBatch frozen, int total, CancellationToken token)
    {
        // Lists one numbered line per plan entry: the unit name, then the reference video's file
        // name, or a fixed label when the entry has no video path.
        var plan = Text(string.Join("\n", frozen.Plan.Select((x, i) => $"{i + 1}. {x.Unit.Name} → {(x.VideoPath is null ? "自导原创" : Path.GetFileName(x.VideoPath))}")), 13, "#F2F3F5");
        var dialog = AppDialogs.Create(this, new("确认批量视频和费用", $"{frozen.Plan.Length} 套搭配，共 {frozen.Plan.Length} 个视频任务\n预计分析与生成费用合计 ¥{total/100m:0.00}。按实际结果结算。", AppDialogKind.Confirmation, $"确认生成 {frozen.Plan.Length} 条 · 约¥{total/100m:0.00}", null, "取消", null, null, "VideoBatchConfirmation", "VideoBatchAccept", "VideoBatchCancel"), plan);
        dialog.Width = Math.Min(720, Bounds.Width - 48);
        // The linked source closes the dialog when the caller cancels or after five minutes,
        // whichever comes first.
        using var gate = CancellationTokenSource.CreateLinkedTokenSource(token);
        gate.CancelAfter(TimeSpan.FromMinutes(5));
        using var cancel = gate.Token.Register(() => Dispatcher.UIThread.Post(() => dialog.Close(null)));
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // check runs every 50 ms while the dialog is open. Any exception it throws closes the
        // dialog, which then counts as declined.
        timer.Tick += (_, _) => { try { check(); } catch { dialog.Close(null); } };
        dialog.Opened += (_, _) => timer.Start();
        dialog.Closed += (_, _) => timer.Stop();
        if (await dialog.ShowDialog<AppDialogResult>(this) is not AppDialogResult.Primary || gate.IsCancellationRequested) return false;
        // Runs check once more after acceptance. Here an exception reaches the caller instead of
        // being turned into a false result.
        check();
        return true;
    }
    private async Task EnlargeVideoBatchAsync(PhotoBatchSelection item)
    {
        // Opens only for an item that still belongs to the active video batch and needs a
        // reference video.
        if (photoBatchWindowClosed || !vm.Composer.IsVideoBatch || !vm.Composer.VideoBatchItems.Contains(item) || !item.VideoReferenceRequired) return;
        var path = item.ReferenceVideoPath;
        if (path is null || !File.Exists(path)) return;
        // Pauses the other batch players so only the enlarged player makes sound.
        PauseVideoBatchPlayers();
        var session = PhotoBatchSession();
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        // The player height stays between 180 and 540. A window 900 high gives 900 - 220 = 680,
        // which is capped to 540.
        var player = new MacMediaPlayer { Name = "VideoBatchEnlargedPlayer", Height = Math.Max(180, Math.Min(540, Bounds.Height - 220)), MinHeight = 0 };
        var dialog = new Window
        {
            Name = "VideoBatchPreviewWindow",
            Title = item.Name,
            Width = Math.Max(260, Math.Min(720, Bounds.Width - 80)),
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            Foreground = Foreground
        };
        dialog.Content = Column(player, Button("关闭", () => dialog.Close()));
        // The window and player stay in these collections only while the dialog is shown. The
        // finally block removes them.
        videoBatchWindows.Add(dialog);
        videoBatchPlayers.Add(player);
        // The modal must remain in the same composer context that created it.
        // A batch can finish or switch sessions while the window is open.
        void closeIfSessionEnded(object? sender, PropertyChangedEventArgs e)
        { if (e.PropertyName == nameof(item.Submitted) && item.Submitted) dialog.Close(); }
        void workspaceChanged(object? sender, PropertyChangedEventArgs e)
        { if (e.PropertyName == nameof(vm.Composer.IsVideoBatch) && !vm.Composer.IsVideoBatch) dialog.Close(); }
        // Any settings change closes the preview.
        void settingsChanged() => dialog.Close();
        item.PropertyChanged += closeIfSessionEnded;
        vm.Composer.PropertyChanged += workspaceChanged;
        Services.SettingsChanged += settingsChanged;
        try
        {
            // ShowDialog completes when the window closes, from the button, a handler above or the
            // user.
            player.SetSource(path); await dialog.ShowDialog(this);
        }
        finally { Services.SettingsChanged -= settingsChanged; vm.Composer.PropertyChanged -= workspaceChanged; item.PropertyChanged -= closeIfSessionEnded; videoBatchWindows.Remove(dialog); videoBatchPlayers.Remove(player); player.Dispose(); }
    }
    private async Task PhotoApplyImagesAsync(Control owner, IReadOnlyList<string> paths, Func<IReadOnlyList<string>, ImageAppendResult> append, bool clearBatchOnAccept = false, CancellationToken cancellationToken = default, Func<bool>? shouldApply = null)
    {
        var c = vm.Composer;
        if (c.IsComposerInputLocked || photoPreviewClosing || photoBatchWindowClosed) return;
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var kind = c.TaskKind;
        var mode = c.PhotoCaptureModeIndex;
        // Every await is followed by this check, so images are added only if the same composer,
        // task kind, capture mode, creation generation and batch session are still active. The
        // owner must also still sit inside the page on display, and the optional shouldApply must
        // agree.
        bool current() => generation == Interlocked.Read(ref creationOperationGeneration) && !photoBatchWindowClosed && !c.IsComposerInputLocked && ReferenceEquals(vm.Composer, c) && c.TaskKind == kind && c.PhotoCaptureModeIndex == mode && epoch == Interlocked.Read(ref photoBatchSessionEpoch) && session == PhotoBatchSession() && page.Content is Visual shown && Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(shown, owner) && (shouldApply?.Invoke() ?? true);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, photoScreenLifetime.Token);
        // Cancels screening when the owner leaves the visual tree, the settings change or the
        // composer locks its input.
        EventHandler<VisualTreeAttachmentEventArgs> staleOwner = (_, _) => operation.Cancel();
        void settingsChanged() => operation.Cancel();
        void state(object? sender, PropertyChangedEventArgs e)
        { if (e.PropertyName == nameof(c.IsComposerInputLocked) && c.IsComposerInputLocked) operation.Cancel(); }
        c.PropertyChanged += state; owner.DetachedFromVisualTree += staleOwner; Services.SettingsChanged += settingsChanged;
        try
        {
            if (!current()) return;
            // The extension check ignores case, so "A.JPG" passes as ".jpg". Files without a
            // listed extension are dropped before screening.
            var chosen = paths.Where(path => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp" }.Contains(Path.GetExtension(path).ToLowerInvariant())).ToArray();
            if (chosen.Length == 0) { if (current()) notification.Text = "这里只接收图片文件（jpg/png/bmp/webp）。"; return; }
            notification.Text = "正在检查图片…";
            var screening = ScreenPhotoPathsAsync(chosen, operation.Token);
            // photoScreenWork holds the screening task only while it runs.
            photoScreenWork.Add(screening);
            ImagePickScreening? checkedPaths;
            try { checkedPaths = await screening; }
            finally { photoScreenWork.Remove(screening); }
            // A null screening result or a stale context ends the call without touching the
            // composer.
            if (checkedPaths is null || !current()) return;
            if (checkedPaths.Accepted.Count == 0) { notification.Text = "没有加进图片 —— " + checkedPaths.ProblemText; return; }
            // The batch is cleared only when at least one image passed screening, so a failed drop
            // keeps the existing batch.
            if (clearBatchOnAccept) c.ClearPhotoBatch();
            var result = append(checkedPaths.Accepted);
            // The message joins the count added, any images skipped by the limit, screening
            // problems, unreadable files and a note when non-image files were skipped.
            notification.Text = $"已加入 {result.Accepted} 张图片。" + (result.DroppedByLimit > 0 ? $"超过上限，跳过 {result.DroppedByLimit} 张。" : "") + checkedPaths.ProblemText + result.UnreadableText + (paths.Count > chosen.Length ? "已跳过非图片文件。" : "");
        }
        catch (OperationCanceledException) { }
        finally { c.PropertyChanged -= state; owner.DetachedFromVisualTree -= staleOwner; Services.SettingsChanged -= settingsChanged; }
    }
}
