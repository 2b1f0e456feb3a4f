/*
 * Runs two pickers from the main window. One loads private and public photo styles from the cloud
 * library, shows them in a picker, checks that the chosen style and background files can be read,
 * and applies them to the composer. The other shows the model library in a modal dialog. Both
 * check counters and session values captured at the start, so that a result is dropped once the
 * window state has moved on. The style flow also takes a slot shared under catalogOwnershipLock,
 * so only one catalog, style or accessory preparation runs at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without doing anything when the composer is not on an image task, input is locked, a
    /// batch is running, the photo batch window has closed, or the form is no longer in a visual
    /// tree.
    /// </summary>
    private async Task ChoosePhotoStyleAsync(Control originalForm)
    {
        var composer = vm.Composer;
        if (!composer.IsImageTask || composer.IsComposerInputLocked || vm.Batch.IsRunning || photoBatchWindowClosed || originalForm.GetVisualRoot() == null)
            return;

        using CancellationTokenSource preparation = new CancellationTokenSource();
        // Takes the one preparation slot. If a catalog, style or accessory preparation already
        // holds it, this call just returns. photoStylePicker is cleared so that a picker from an
        // earlier run is not taken as this run's picker.
        lock (catalogOwnershipLock)
        {
            if (catalogPreparation != null || photoStylePreparation != null || accessoryPreparation != null)
                return;
            photoStylePreparation = preparation;
            photoStylePicker = null;
        }

        // These values are captured before the first await. IsCurrent compares them again after
        // each await, so a change to any of them makes the rest of the run stale.
        long generation = Interlocked.Read(ref creationOperationGeneration);
        long epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var kind = composer.TaskKind;
        int mode = composer.PhotoCaptureModeIndex;
        PhotoStylePickerController? controller = null;

        // Returns true only while the token is not cancelled and every captured value still
        // matches. It reads vm.Composer again and treats a null composer as stale.
        bool IsCurrent()
        {
            if (preparation.IsCancellationRequested
                || Interlocked.Read(ref creationOperationGeneration) != generation
                || Interlocked.Read(ref photoBatchSessionEpoch) != epoch
                || vm.Composer.TaskKind != kind
                || !Equals(PhotoBatchSession(), session)
                || photoBatchWindowClosed)
                return false;
            var current = vm.Composer;
            return current != null && current.TaskKind == kind && current.PhotoCaptureModeIndex == mode;
        }

        // Turns a stale state into OperationCanceledException, which the outer catch swallows, so
        // a stale run ends without a status message.
        void ThrowIfStale()
        {
            if (!IsCurrent())
                throw new OperationCanceledException(preparation.Token);
        }

        void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => preparation.Cancel();

        // Only a change to TaskKind or PhotoCaptureModeIndex cancels the run. Every other property
        // notification is ignored.
        void OnComposerChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (!string.Equals(args.PropertyName, nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.TaskKind), StringComparison.Ordinal) && !string.Equals(args.PropertyName, "PhotoCaptureModeIndex", StringComparison.Ordinal))
                return;
            preparation.Cancel();
        }

        // Runs as the token's cancel callback. It stops the picker if one has been built;
        // otherwise it closes the originating form. Any exception is swallowed so that cancelling
        // never throws back into Cancel.
        void CloseOnCancel()
        {
            try
            {
                if (controller != null)
                    controller.Stop();
                else
                    ((Window)originalForm).Close();
            }
            catch (Exception)
            {
            }
        }

        // Both handlers are hooked before the first await and unhooked in the finally, so every
        // exit path removes them.
        originalForm.DetachedFromVisualTree += OnDetached;
        composer.PropertyChanged += OnComposerChanged;
        controller = null;
        using CancellationTokenRegistration registration = preparation.Token.Register(CloseOnCancel);

        try
        {
            try
            {
                ThrowIfStale();
                // The second item of the session tuple is used as the login credential. A blank
                // value throws, and that reaches the outer catch as an error status.
                if (string.IsNullOrWhiteSpace(session.Item2))
                    throw new InvalidOperationException("请先登录客户端。");
                var client = new CloudStyleLibraryClient(AIVideoStudio.App.Services.HttpClient, session.Item1, session.Item2, Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
                PhotoStyleChoice[] choices = Array.Empty<PhotoStyleChoice>();
                string? loadError = null;

                // If listing private styles fails, choices stays empty and loadError is set. The
                // picker is still shown so it can display the error.
                try
                {
                    List<StyleLibraryStyle> privateStyles = await client.ListAsync(preparation.Token);
                    ThrowIfStale();
                    IReadOnlyList<PublicStyle> publicStyles = Array.Empty<PublicStyle>();
                    bool isAdmin = CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings);
                    // A failure in the public listing is milder: the private styles are kept and
                    // loadError notes the public failure.
                    try
                    {
                        // Admins try the management listing first. Any failure other than
                        // cancellation falls back to the ordinary public listing. The fallback
                        // call sits outside the inner catch, so its own errors reach the handler
                        // that sets loadError.
                        if (isAdmin)
                        {
                            bool fallback = false;
                            try
                            {
                                publicStyles = await client.PublicManageAsync(preparation.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch
                            {
                                fallback = true;
                            }
                            if (fallback)
                                publicStyles = await client.PublicListAsync(preparation.Token);
                        }
                        else
                        {
                            publicStyles = await client.PublicListAsync(preparation.Token);
                        }
                        ThrowIfStale();
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        loadError = "公共风格读取失败，已保留私有风格：" + ex.Message;
                    }

                    // Only public styles with WithdrawnAt equal to 0 and a non-null Reference are
                    // offered.
                    PublicStyle[] published = publicStyles.Where(s => s.WithdrawnAt == 0L && s.Reference != null).ToArray();
                    // For admins, this maps each private StyleId to the name of its first entry. A
                    // published style is then labelled with the name of its source private style,
                    // or with its own name if there is no match. Non-admins get a null label.
                    Dictionary<string, string>? privateNames = isAdmin
                        ? privateStyles.GroupBy(s => s.StyleId).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal)
                        : null;
                    // Private choices come first. Published styles follow, newest first, sorted by
                    // SourceCreatedAt, or by PublishedAt when SourceCreatedAt is 0. For example, a
                    // style with source time 0 and publish time 500 sorts as 500, ahead of a style
                    // with source time 300.
                    IEnumerable<PhotoStyleChoice> privateChoices = VisiblePrivateStyles(privateStyles, published, isAdmin)
                        .Select(s => new PhotoStyleChoice(s.StyleId, s.Name, s.Summary, s, null, null));
                    choices = privateChoices.Concat(published
                        .OrderByDescending(s => s.SourceCreatedAt > 0L ? s.SourceCreatedAt : s.PublishedAt)
                        .Select(s => new PhotoStyleChoice(s.PublicId, s.Name, s.Summary, null, s,
                            privateNames == null ? null : s.SourceStyleId != null && privateNames.TryGetValue(s.SourceStyleId, out var name) ? name : s.Name)))
                        .ToArray();
                }
                catch (OperationCanceledException) when (!preparation.IsCancellationRequested)
                {
                    loadError = "风格库读取超时，请关闭后重新选择。";
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    loadError = "风格库读取失败：" + ex.Message;
                }

                ThrowIfStale();
                // The controller receives ThrowIfStale and the token so it can abort itself while
                // it is open.
                controller = new PhotoStylePickerController(this, client, choices, loadError, ThrowIfStale, preparation.Token);
                // The picker is recorded only if this run still owns the slot.
                lock (catalogOwnershipLock)
                {
                    if (photoStylePreparation == preparation)
                        photoStylePicker = controller;
                }
                ThrowIfStale();
                PhotoStyleSnapshot? snapshot = await controller.ShowAsync();
                // The slot stops pointing at the picker once ShowAsync returns. A null snapshot
                // means the user dismissed the picker without choosing.
                lock (catalogOwnershipLock)
                {
                    if (photoStylePreparation == preparation && photoStylePicker == controller)
                        photoStylePicker = null;
                }
                if (snapshot == null)
                    return;

                ThrowIfStale();
                vm.StatusBar = "正在校验风格与背景原图…";
                // Resolves the selection to local files. The run then requires the reference file
                // to exist and at least one background to be present.
                StyleShootReference style = await BuildStyleShootReferenceAsync(snapshot.Selection, preparation.Token);
                ThrowIfStale();
                if (!File.Exists(style.ReferencePath) || style.EffectiveBackgroundPaths.Count == 0)
                    throw new IOException("风格或拍摄背景不可读取，请重新选择。");
                string[] referencePaths = new string[] { style.ReferencePath };
                // The reference comes first, then each background. Every file must load as a
                // preview before anything is applied.
                foreach (string path in referencePaths.Concat(style.EffectiveBackgroundPaths))
                {
                    ImagePreview preview = await ImagePreviewFactory.LoadAsync(path, 176, preparation.Token);
                    ThrowIfStale();
                    if (!preview.Succeeded)
                        throw new IOException(preview.Message ?? "风格或背景原图不可读取。");
                }

                // A record copy that carries the resolved BodyMetrics onto the reference.
                PhotoStyleReference reference = style.Reference with { BodyMetrics = style.BodyMetrics };
                // The style is applied before the backgrounds.
                composer.SelectPhotoStyle(reference, referencePaths, style.PreviewPath ?? style.ReferencePath);
                composer.SelectPhotoBackgrounds(snapshot.Selection, style.EffectiveBackgroundPaths);
                ThrowIfStale();
                vm.StatusBar = "已选用参考风格：" + snapshot.Selection.Name + "，" + composer.PhotoStyleBackgroundLabel + "。每任务共用一张新选的隐藏参考。";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // An error is reported only if the run is still current, so a stale failure does
                // not overwrite the status of a newer action.
                if (IsCurrent())
                    vm.StatusBar = "风格选择失败：" + ex.Message;
            }
        }
        finally
        {
            // Disposes the picker and unhooks the handlers. The slot is released only if this run
            // still owns it.
            if (controller != null)
                await controller.DisposeAsync();
            originalForm.DetachedFromVisualTree -= OnDetached;
            composer.PropertyChanged -= OnComposerChanged;
            lock (catalogOwnershipLock)
            {
                if (photoStylePreparation == preparation)
                {
                    photoStylePreparation = null;
                    photoStylePicker = null;
                }
            }
        }
    }

    /// <summary>
    /// Picks a library model and stores it as the library identity. It returns the path and name,
    /// or null if the dialog was cancelled or if the creation generation or ModelSession changed
    /// while it was open.
    /// </summary>
    private async Task<(string, string)?> PickLibraryIdentityAsync()
    {
        long generation = Interlocked.Read(ref creationOperationGeneration);
        string session = ModelSession;
        (LibraryModel, string)? picked = await PickLibraryModelAsync(default(CancellationToken), true, true);
        if (!picked.HasValue || generation != Interlocked.Read(ref creationOperationGeneration) || session != ModelSession)
            return null;

        libraryIdentityPath = picked.Value.Item2;
        libraryIdentityModelId = picked.Value.Item1.ModelId;
        libraryIdentityModel = picked.Value.Item1;
        libraryIdentitySession = session;
        // This stores modelSessionGeneration, a different counter from the
        // creationOperationGeneration checked above.
        libraryIdentityGeneration = Interlocked.Read(ref modelSessionGeneration);
        return (picked.Value.Item2, picked.Value.Item1.Name);
    }

    /// <summary>
    /// result is set only through OnSelected, which also closes the dialog, so closing the dialog
    /// any other way returns null.
    /// </summary>
    private async Task<(LibraryModel Model, string Path)?> PickLibraryModelAsync(CancellationToken cancellation, bool allowGroomingLooks, bool resolveIdentity)
    {
        cancellation.ThrowIfCancellationRequested();
        var view = new ModelLibraryView(this, true, allowGroomingLooks, resolveIdentity);
        // The view is listed in modelLibraryViews while the dialog is open and removed in the
        // finally.
        modelLibraryViews.Add(view);
        Window dialog = ModelDialog("从模特库选择", view.Root, 920d, 720d);
        view.Track(dialog);
        (LibraryModel, string)? result = null;
        view.OnSelected = (model, path) =>
        {
            result = (model, path);
            dialog.Close();
        };

        // Cancellation can fire on any thread, so closing is posted to the UI thread. Close and
        // Stop are guarded separately, so a failed close still stops the view.
        void CloseOnCancel() => Dispatcher.UIThread.Post(() =>
        {
            try
            {
                dialog.Close();
            }
            catch
            {
            }
            try
            {
                view.Stop();
            }
            catch
            {
            }
        });

        using CancellationTokenRegistration registration = cancellation.Register(CloseOnCancel);
        try
        {
            await dialog.ShowDialog(this);
            // The selection is discarded if the view is no longer active or cancellation was
            // requested, even when OnSelected has fired.
            if (!view.Active || cancellation.IsCancellationRequested)
                return null;
            return result;
        }
        finally
        {
            // Stop runs even if CloseOnCancel has already called it.
            view.Stop();
            modelLibraryViews.Remove(view);
        }
    }
}
