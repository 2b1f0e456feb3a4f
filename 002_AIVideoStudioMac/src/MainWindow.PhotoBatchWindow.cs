using System.ComponentModel;
using System.Security.Cryptography;
using SkiaSharp;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls.Presenters;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private enum CatalogPickerTarget { PhotoSources, PhotographyReferences, VideoSources, VideoBatch }

    private async Task RunPreviewPatternBatchAsync(Control owner, Func<Func<bool>, CancellationToken, Task> action)
    {
        var composer = vm.Composer; if (composer.IsComposerInputLocked ||
            photoPreviewClosing || photoBatchWindowClosed || !composer.IsVideoTask) return;
        // Snapshots taken before any await; later reads are compared against them, so a new
        // creation operation or batch session makes this run stale.
        ulong generation = Interlocked.Read(ref creationOperationGeneration), epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        string session = PhotoBatchSession();
        int mode = composer.VideoPresentationIndex, capture = composer.VideoCaptureIndex; bool compilation = composer.IsCompilationMode;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        // Ownership holds only while composer, owner, operation generation, batch session epoch,
        // session string, presentation, capture, compilation flags and video task all match the
        // values captured at entry.
        bool Owns() => ReferenceEquals(vm.Composer, composer) && ReferenceEquals(this, owner)
            && generation == Interlocked.Read(ref creationOperationGeneration)
            && epoch == Interlocked.Read(ref photoBatchSessionEpoch) && IsPhotoBatchSession(session)
            && composer.VideoPresentationIndex == mode && !operation.IsCancellationRequested
            && composer.VideoCaptureIndex == capture && composer.IsCompilationMode == compilation && composer.IsVideoTask;
        void SessionChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored; only these four can alter what the batch was
            // started for.
            if (e.PropertyName is not nameof(ComposerViewModel.VideoPresentationIndex) and not nameof(ComposerViewModel.VideoCaptureIndex)
                and not nameof(ComposerViewModel.IsCompilationMode) and not nameof(ComposerViewModel.IsVideoTask)) return;
            if (!Owns()) { try { operation.Cancel(); } catch { } }
        }
        EventHandler<VisualTreeAttachmentEventArgs> detached = (_, _) => { if (!Owns()) { try { operation.Cancel(); } catch { } } };
        composer.PropertyChanged += SessionChanged; owner.DetachedFromVisualTree += detached;
        // Switching away from a manual server URL cancels the run, because the work was started
        // against the previous server setting.
        Action settingsChanged = () => { if (!AIVideoStudio.App.Services.Settings.UsesManualServerUrl) { try { operation.Cancel(); } catch { } } };
        AIVideoStudio.App.Services.SettingsChanged += settingsChanged;
        // The action runs only if ownership still holds at start; a cancellation ends quietly, and
        // other errors reach the notification text only while the run is still owned, so a stale
        // batch never overwrites newer status.
        try { if (Owns()) await action(Owns, operation.Token); } catch (OperationCanceledException) { } catch (Exception ex) { if (Owns()) notification.Text = ex.Message; }
        finally { composer.PropertyChanged -= SessionChanged; owner.DetachedFromVisualTree -= detached; AIVideoStudio.App.Services.SettingsChanged -= settingsChanged; }
    }

    private async Task ShowDialogAsync(
        Control form, Func<Action, CancellationToken, Func<Task>, Action<Action>, Task> show)
    {
        if (photoBatchWindowClosed || form.GetVisualRoot() == null) return;
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        ulong generation = Interlocked.Read(ref creationOperationGeneration), epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        string session = PhotoBatchSession(), signature = VideoDialogInputs();
        var kind = vm.Composer.TaskKind;
        bool revoked = false; Action? requestClose = null; Task? work = null;
        bool ownerClosing = false;
        // The dialog stays valid only while not revoked, attached, the task kind and session are
        // unchanged and the video dialog inputs still match their entry signature.
        bool Owns() => !revoked && ReferenceEquals(this, form) && generation == Interlocked.Read(ref creationOperationGeneration)
            && epoch == Interlocked.Read(ref photoBatchSessionEpoch) && form.GetVisualRoot() != null && !ownerClosing && vm.Composer.TaskKind == kind
            && IsPhotoBatchSession(session) && !photoPreviewClosing && !lifetime.IsCancellationRequested
            && VideoDialogInputs() == signature;
        void OwnerSettingsChanged() { if (!AIVideoStudio.App.Services.Settings.UsesManualServerUrl) try { lifetime.Cancel(); } catch { } }
        void ClearProjectionRefresh(object? sender, PropertyChangedEventArgs e)
        {
            // A validation error or error dialog on the composer or its video settings revokes the
            // dialog for good and closes it.
            if (e.PropertyName is not nameof(CommunityToolkit.Mvvm.ComponentModel.ObservableValidator.HasErrors) and not nameof(ComposerViewModel.ShowErrorDialog)) return;
            revoked = true;
            try { requestClose?.Invoke(); } catch { }
            try { lifetime.Cancel(); } catch { }
        }
        vm.Composer.PropertyChanged += ClearProjectionRefresh;
        vm.Composer.Video.PropertyChanged += ClearProjectionRefresh;
        AIVideoStudio.App.Services.SettingsChanged += OwnerSettingsChanged;
        void DetachedCleanup(object? sender, VisualTreeAttachmentEventArgs e)
        {
            ownerClosing = true;
            try { requestClose?.Invoke(); } catch { }
            try { lifetime.Cancel(); } catch { }
        }
        form.DetachedFromVisualTree += DetachedCleanup;
        void StopWindow() { ownerClosing = true; try { requestClose?.Invoke(); } catch { } try { lifetime.Cancel(); } catch { } }
        // Registering StopWindow lets the screen close this dialog when previews stop.
        photoPreviewStops.Add(StopWindow);
        try
        {
            void Invalidate()
            {
                revoked = true;
                try { requestClose?.Invoke(); } catch { }
                try { lifetime.Cancel(); } catch { }
            }
            work = show(
                Invalidate, lifetime.Token,
                () => { if (!Owns()) { Invalidate(); return Task.CompletedTask; } return PromoteMediaAssetPickerMemory(_ => true); },
                value => { requestClose = value; if (revoked || ownerClosing || lifetime.IsCancellationRequested) value(); });
            photoScreenWork.Add(work); await work;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Owns()) vm.StatusBar = "视频设置：" + ex.Message; }
        finally { if (work != null) photoScreenWork.Remove(work); vm.Composer.PropertyChanged -= ClearProjectionRefresh; vm.Composer.Video.PropertyChanged -= ClearProjectionRefresh; AIVideoStudio.App.Services.SettingsChanged -= OwnerSettingsChanged; form.DetachedFromVisualTree -= DetachedCleanup; photoPreviewStops.Remove(StopWindow); lifetime.Dispose(); }
    }
}
