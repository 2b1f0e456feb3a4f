/*
 * Opens the main window's secondary windows: a contact dialog with a QR code, a voice dialog, an
 * image viewer, a photo finish editor and a release highlights window. Most methods activate a
 * window that is already open instead of opening a second one. The voice, viewer, editor and
 * highlights methods record state on entry, such as operation generation, batch session epoch,
 * session, page content and task kind, and build a local ownership check that compares it with
 * current state. Handlers subscribed for the dialog's lifetime close or revoke it once that state
 * moves, and finally blocks unsubscribe them and clear the shared window field.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Microsoft.Win32;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private async Task ShowHelpCenterAsync()
    {
        // contactWindow is set before the dialog is shown and cleared in finally, so a repeat call
        // only focuses the open window.
        if (contactWindow != null) { contactWindow.Activate(); return; }
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://AIVideoStudio.Mac/Assets/contact-qr.png"));
        // The bundled QR is shown at once, so the dialog has content before the cloud fetch
        // finishes; its using scope ends after the finally block has cleared qrImage.Source.
        using var fallbackQr = new Bitmap(stream);
        Window? dialog = null;
        Image? qrImage = null;
        CancellationTokenSource? lifetime = null;
        Bitmap? cloudQr = null;
        try
        {
            qrImage = new Image { Source = fallbackQr, Width = 240, Height = 240, Stretch = Stretch.Uniform };
            var hint = Text("微信扫码添加我", 16, "#F2F3F5");
            var status = Text("显示内置二维码", 12, "#AAB1C3");
            dialog = new Window { Name = "ContactHelpWindow", Title = "联系我", Width = 350, Height = 420, MinWidth = 300, MinHeight = 360, Background = Brush.Parse("#242A32"), Foreground = Brush.Parse("#F2F3F5"), Content = new StackPanel { Margin = new Thickness(24), Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center, Children = { hint, qrImage, status } } };
            contactWindow = dialog;
            // The 12-second timeout bounds both the contact lookup and the QR download, and
            // DialogClosed cancels the token earlier when the user closes the window.
            lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            dialog.Closed += DialogClosed;
            Closed += OwnerClosed;
            // ShowDialog is started but not awaited here, so the fetch below runs while the dialog
            // is on screen; the task is awaited at the end of the try.
            var shown = dialog.ShowDialog(this);
            try
            {
                var client = new CloudContactClient(AIVideoStudio.App.Services.HttpClient, AIVideoStudio.App.Services.Settings.CloudBaseUrl);
                var contact = await client.GetAsync(lifetime.Token);
                // The IsVisible checks skip UI updates when the dialog was closed during an await.
                if (contact != null && dialog.IsVisible)
                {
                    dialog.Title = contact.Title.Replace("联系客服", "联系我", StringComparison.Ordinal);
                    hint.Text = contact.Subtitle.Replace("添加客服", "添加我", StringComparison.Ordinal);
                    byte[]? bytes = null;
                    if (contact.HasQr)
                        bytes = await client.DownloadQrAsync(contact.QrUrl, lifetime.Token);
                    if (bytes is { Length: > 0 } && dialog.IsVisible)
                    {
                        using var qrStream = new MemoryStream(bytes);
                        // cloudQr is kept outside the try so finally can dispose it after it has
                        // been detached from the image.
                        cloudQr = new Bitmap(qrStream);
                        qrImage.Source = cloudQr;
                        status.Text = "";
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only non-cancellation failures reach here; the built-in QR stays and the error
                // is logged. A timeout or a close is ignored silently.
                if (dialog.IsVisible) status.Text = "显示内置二维码";
                AIVideoStudio.App.Services.Logger.Write("客服二维码：" + ex.Message);
            }
            await shown;
        }
        finally
        {
            Closed -= OwnerClosed;
            // Source is cleared before cloudQr is disposed, so the image never holds a disposed
            // bitmap.
            if (qrImage != null) qrImage.Source = null;
            cloudQr?.Dispose();
            lifetime?.Dispose();
            contactWindow = null;
        }

        void DialogClosed(object? _, EventArgs args) => lifetime?.Cancel();

        // Closing the main window closes the contact dialog, which lets the awaited ShowDialog
        // task complete.
        void OwnerClosed(object? _, EventArgs args) => dialog?.Close();
    }

    private async Task ShowCreationOwnVoiceAsync(Control form)
    {
        // ownVoiceOpen blocks re-entry; it is reset in the inner finally.
        if (ownVoiceOpen || photoBatchWindowClosed || form.GetVisualRoot() == null) return;
        ownVoiceOpen = true;
        // Linked to photoScreenLifetime, so cancelling the photo screen also cancels this dialog.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        try
        {
            // These captured values are what OwnsOwnVoiceDialog compares against later.
            var generation = Interlocked.Read(ref creationOperationGeneration);
            var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
            var session = PhotoBatchSession();
            var kind = vm.Composer.TaskKind;
            OwnVoiceDialog? dialog = null;
            Task? work = null;
            bool ownerCloseRequested = false;
            form.DetachedFromVisualTree += OwnerLost;
            vm.Composer.PropertyChanged += ComposerPropertyChanged;
            AIVideoStudio.App.Services.SettingsChanged += SettingsChanged;
            // StopOwnDialog stays in photoPreviewStops only while the dialog runs and is removed
            // in finally.
            photoPreviewStops.Add(StopOwnDialog);
            try
            {
                // Checked once before construction; if ownership is already lost it throws
                // OperationCanceledException, which the catch below swallows.
                ArmOwnVoiceOwnerCloseCapture();
                dialog = new OwnVoiceDialog(this, vm.Composer, session.Base, session.Account ?? "", ArmOwnVoiceOwnerCloseCapture, lifetime.Token, () => CreationOwnVoicePicker, CloseOwnerAsync);
                work = dialog.ShowOwnedAsync();
                // The running work sits in photoScreenWork until it finishes, then the finally
                // removes it.
                photoScreenWork.Add(work);
                await work;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (OwnsOwnVoiceDialog()) vm.StatusBar = "我的音色：" + ex.Message; }
            finally
            {
                if (work != null) photoScreenWork.Remove(work);
                form.DetachedFromVisualTree -= OwnerLost;
                vm.Composer.PropertyChanged -= ComposerPropertyChanged;
                AIVideoStudio.App.Services.SettingsChanged -= SettingsChanged;
                photoPreviewStops.Remove(StopOwnDialog);
                ownVoiceOpen = false;
            }

            // The dialog belongs to the form only while nothing captured above has moved: not
            // cancelled, window open and visible, form attached, same generation, epoch, batch
            // session and task kind.
            bool OwnsOwnVoiceDialog() => !lifetime.IsCancellationRequested && !photoBatchWindowClosed && IsVisible
                && form.GetVisualRoot() != null && generation == Interlocked.Read(ref creationOperationGeneration)
                && epoch == Interlocked.Read(ref photoBatchSessionEpoch) && session == PhotoBatchSession() && kind == vm.Composer.TaskKind;
            // Throws rather than returning false, so the dialog's work unwinds through cancellation.
            void ArmOwnVoiceOwnerCloseCapture() { if (!OwnsOwnVoiceDialog()) throw new OperationCanceledException(lifetime.Token); }
            // Cancel first so in-flight work stops; the close request is posted to run after the
            // current handler.
            void StopOwnDialog() { lifetime.Cancel(); Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog?.RequestClose()); }
            void OwnerLost(object? _, VisualTreeAttachmentEventArgs __) => StopOwnDialog();
            void ComposerPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Changing the task kind or the photo capture mode stops the dialog.
                if (e.PropertyName is nameof(ComposerViewModel.TaskKind) or nameof(ComposerViewModel.PhotoCaptureModeIndex)) StopOwnDialog();
            }
            void SettingsChanged()
            {
                // Other settings changes are ignored unless the epoch or the batch session
                // actually moved.
                if (epoch != Interlocked.Read(ref photoBatchSessionEpoch) || session != PhotoBatchSession()) StopOwnDialog();
            }
            // The owner window is closing while the dialog is open: the dialog closes first, its
            // work is awaited, then the owner closes. A second request while one runs is ignored.
            async Task CloseOwnerAsync()
            {
                if (ownerCloseRequested || !IsVisible || photoBatchWindowClosed) return;
                ownerCloseRequested = true;
                try
                {
                    // CanCloseWindowAsync is awaited, so visibility and the closed flag are
                    // checked again afterwards.
                    if (!await CanCloseWindowAsync() || !IsVisible || photoBatchWindowClosed) return;
                    dialog?.RequestClose();
                    if (work != null) await work;
                    // The owner closes only after the dialog's work has finished and only if it is
                    // still open.
                    if (IsVisible && !photoBatchWindowClosed) Close();
                }
                catch (Exception ex) { if (IsVisible) vm.StatusBar = "关闭我的音色失败：" + ex.Message; }
                finally { ownerCloseRequested = false; }
            }
        }
        finally { lifetime.Dispose(); }
    }

    private async Task ShowImagePreviewAsync(IReadOnlyList<ImagePreviewEntry> images, int index, Func<bool>? owns, Window? modalOwner = null)
    {
        // A null owns counts as owned; only an explicit false aborts.
        if (images.Count == 0 || !IsVisible || owns?.Invoke() == false) return;
        // A visible viewer is reused, so at most one preview is shown at a time.
        if (imagePreviewWindow is { IsVisible: true } openPreview)
        {
            openPreview.Activate();
            return;
        }
        var previewSession = ModelSession;
        var previewEpoch = Interlocked.Read(ref photoBatchSessionEpoch);
        // With no owner passed, the current dialog owner is used, so the viewer stacks above any
        // open modal.
        modalOwner ??= CurrentDialogOwner();
        var viewer = new ImagePreviewWindow(modalOwner, images, index, () => SameModelSessionDialog(owns, previewSession, previewEpoch));
        imagePreviewWindow = viewer;
        AIVideoStudio.App.Services.SettingsChanged += ClosePreview;
        try { await viewer.ShowDialog(modalOwner); }
        finally
        {
            AIVideoStudio.App.Services.SettingsChanged -= ClosePreview;
            // The field is cleared only if it still points at this viewer, so a newer viewer is
            // left in place.
            if (ReferenceEquals(imagePreviewWindow, viewer))
                imagePreviewWindow = null;
        }

        // Example: the viewer opens with epoch 4; a settings change bumps it to 5, so this returns
        // false and ClosePreview closes the viewer.
        bool SameModelSessionDialog(Func<bool>? caller, string? session, long epoch)
            => (caller?.Invoke() ?? true) && session == ModelSession && epoch == Interlocked.Read(ref photoBatchSessionEpoch);
        // Settings changes may arrive off the UI thread; the viewer closes once it went stale.
        void ClosePreview() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!SameModelSessionDialog(owns, previewSession, previewEpoch)) viewer.Close();
        });
    }

    private async Task OpenPhotoFinishEditorAsync(Control header, bool settingsOwner = false)
    {
        if (photoFinishEditor is { } openEditor)
        {
            openEditor.Activate();
            return;
        }
        // settingsOwner chooses the required context: the settings route, or otherwise an image
        // task in the composer.
        if (photoBatchWindowClosed || photoFinishOwnerClosing
            || !header.IsEffectivelyVisible || header.GetVisualRoot() == null
            || (settingsOwner ? route != "设置" : !vm.Composer.IsImageTask))
            return;
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        // originalPage lets Ownership detect navigation to another page while the editor is open.
        var originalPage = page.Content;
        var kind = vm.Composer.TaskKind;
        var mode = vm.Composer.PhotoCaptureModeIndex;
        var revoked = false;
        var ownerClosed = false;
        // The main window's enabled state is saved so finally can restore it.
        var previous = IsEnabled;
        PhotoFinishEditorWindow? child = null;
        Func<bool> owns = Ownership;
        child = new PhotoFinishEditorWindow(owns, PickImageAsync, RequestPhotoFinishOwnerCloseAsync);
        photoFinishEditor = child;
        vm.Composer.PropertyChanged += ComposerOwnerChanged;
        header.DetachedFromVisualTree += OwnerLost;
        AIVideoStudio.App.Services.SettingsChanged += SettingsChanged;
        Closed += WindowClosed;
        try
        {
            // The main window is disabled while the editor is shown.
            IsEnabled = false;
            await child.ShowDialog(this);
            // Provider context is reloaded only if ownership still holds after the editor closes.
            if (Ownership()) vm.Composer.ReloadProviderContext();
        }
        finally
        {
            vm.Composer.PropertyChanged -= ComposerOwnerChanged;
            header.DetachedFromVisualTree -= OwnerLost;
            AIVideoStudio.App.Services.SettingsChanged -= SettingsChanged;
            Closed -= WindowClosed;
            if (ReferenceEquals(photoFinishEditor, child)) photoFinishEditor = null;
            // After the owner has closed, IsEnabled is left alone.
            if (!ownerClosed) IsEnabled = previous;
        }

        bool Ownership()
            => !revoked && !ownerClosed
                && !photoBatchWindowClosed && !photoFinishOwnerClosing
                && Interlocked.Read(ref creationOperationGeneration) == generation
                && Interlocked.Read(ref photoBatchSessionEpoch) == epoch
                && header.IsEffectivelyVisible && header.GetVisualRoot() != null
                && (settingsOwner ? route == "设置"
                    : ReferenceEquals(page.Content, originalPage)
                        && vm.Composer.IsImageTask && vm.Composer.TaskKind == kind
                        && vm.Composer.PhotoCaptureModeIndex == mode);

        void ComposerOwnerChanged(object? _, System.ComponentModel.PropertyChangedEventArgs args)
        {
            var name = args.PropertyName;
            // IsImageTask changes revoke actively only for the settings owner; for the composer
            // owner, Ownership already fails when IsImageTask turns false.
            if (name == nameof(ComposerViewModel.TaskKind)
                || name == nameof(ComposerViewModel.PhotoCaptureModeIndex)
                || (settingsOwner && name == nameof(ComposerViewModel.IsImageTask))) Revoke();
        }

        void OwnerLost(object? _, VisualTreeAttachmentEventArgs args) => Revoke();

        void SettingsChanged() => Revoke();

        // The owner closing stops the editor; ownerClosed suppresses later revokes and the
        // IsEnabled restore.
        void WindowClosed(object? _, EventArgs args)
        {
            ownerClosed = true;
            // The revoke is posted so it runs after the Closed handler returns.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => child.Revoke());
        }

        // An injected picker takes priority; otherwise a platform picker attached to the editor
        // window is used.
        Task<string?> PickImageAsync()
            => (CreationPhotoFinishPicker ?? new Func<Task<string?>>(new AIVideoStudio.Mac.Platform.MacPicker(child).PickImageAsync))();

        void Revoke()
        {
            // Revoke runs at most once and not after the owner closed, since WindowClosed revokes
            // on its own.
            if (revoked || ownerClosed) return;
            revoked = true;
            child.Revoke();
        }
    }

    private async Task OpenReleaseHighlightsAsync()
    {
        // An open highlights window is only focused.
        var dialog = releaseHighlightsWindow;
        if (dialog != null)
        {
            dialog.Activate();
            return;
        }
        // Nothing opens while another release modal is busy.
        if (!IsVisible || IsReleaseModalBusy()) return;
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var ownerPage = page.Content;
        // revoked is an int so it can be set with Interlocked.Exchange from a settings callback
        // that may not run on the UI thread.
        var revoked = 0;
        dialog = new ReleaseHighlightsWindow(Ownership);
        releaseHighlightsWindow = dialog;
        AIVideoStudio.App.Services.SettingsChanged += ReleasePresentationClosed;
        try { await dialog.ShowDialog(this); }
        finally
        {
            AIVideoStudio.App.Services.SettingsChanged -= ReleasePresentationClosed;
            if (ReferenceEquals(releaseHighlightsWindow, dialog))
                releaseHighlightsWindow = null;
        }
        // The chosen feature is shown only if ownership survived the dialog; a close caused by a
        // settings change discards it.
        if (Ownership() && dialog.Selected is { } feature) ShowReleaseFeature(feature);

        bool Ownership() => Volatile.Read(ref revoked) == 0
            && !photoBatchWindowClosed && !photoFinishOwnerClosing && IsVisible
            && Interlocked.Read(ref photoBatchSessionEpoch) == epoch
            && PhotoBatchSession() == session
            && ownerPage is Control owner && ReferenceEquals(page.Content, owner)
            && !IsReleaseModalBusy();

        void ReleasePresentationClosed()
        {
            // The first settings change wins; later ones return without posting a second close.
            if (Interlocked.Exchange(ref revoked, 1) != 0) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(dialog.Close);
        }
    }
}
