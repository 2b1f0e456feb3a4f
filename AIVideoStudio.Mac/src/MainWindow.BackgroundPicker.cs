/*
 * Drives the shooting-background picker for a photo style, along with the identity choice and cost
 * confirmation that come before a photo batch. A BackgroundPickerSession owns the dialog, its
 * cancellation source, a semaphore for thumbnail loads and the tasks started from its handlers.
 * BackgroundSelectionState keeps the ordered selection and the label and button maps, and per-item
 * contexts wire toggle, preview and thumbnail handlers back to it. Each async step rechecks the
 * session after its awaits, so closing the dialog, detaching the anchor control or switching the
 * composer's style ends the work with a silently caught OperationCanceledException. The
 * session-check classes apply the same idea to photo batches by comparing an epoch and a session
 * tuple.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Staleness guard for a style-reference step: holds the epoch and session tuple the caller
    /// captured, and compares them with the live values on each check.
    /// </summary>
    private sealed class PhotoStyleSessionCheck
    {
        public System.Threading.CancellationToken token;
        public AIVideoStudio.Mac.MainWindow owner;
        public long epoch;
        public (string Studio, string Model, string Style, int? Generation) session;
        public AIVideoStudio.Core.Models.PhotoStyleReference reference;

        internal void ThrowIfStale()
        {
            token.ThrowIfCancellationRequested();
            // Interlocked.Read gives an atomic 64-bit read of the shared epoch, and any change
            // since capture marks this work as stale.
            if (owner.photoBatchWindowClosed || epoch != Interlocked.Read(ref owner.photoBatchSessionEpoch))
                throw new OperationCanceledException(token);
            var current = AIVideoStudio.Mac.MainWindow.PhotoBatchSession();
            // Tuple inequality compares all four elements, so a change to only the studio, model,
            // style or generation still cancels.
            if (session != current)
                throw new OperationCanceledException(token);
            return;
        }

        /// <summary>
        /// True when a public style has the same id as the captured reference.
        /// </summary>
        internal bool MatchesReference(AIVideoStudio.Core.Services.PublicStyle x)
        {
            return x.PublicId == reference.StyleId;
        }
    }

    /// <summary>
    /// Same stale check as PhotoStyleSessionCheck, without the reference, for steps that need only
    /// the epoch and session.
    /// </summary>
    private sealed class PhotoBatchSessionCheck
    {
        public System.Threading.CancellationToken token;
        public AIVideoStudio.Mac.MainWindow owner;
        public long epoch;
        public (string Studio, string Model, string Style, int? Generation) session;

        public PhotoBatchSessionCheck()
        {
        }

        internal void ThrowIfStale()
        {
            token.ThrowIfCancellationRequested();
            if (owner.photoBatchWindowClosed || epoch != Interlocked.Read(ref owner.photoBatchSessionEpoch))
                throw new OperationCanceledException(token);
            var current = AIVideoStudio.Mac.MainWindow.PhotoBatchSession();
            if (session != current)
                throw new OperationCanceledException(token);
            return;
        }
    }

    /// <summary>
    /// State shared by one open background picker dialog: its cancellation source, the semaphore
    /// throttling thumbnail loads, the bitmaps decoded for it and the tasks started from its
    /// handlers.
    /// </summary>
    private sealed class BackgroundPickerSession
    {
        public AIVideoStudio.Mac.MainWindow owner;
        public Avalonia.Controls.Control context;
        public System.Threading.CancellationTokenSource operation;
        public AIVideoStudio.App.ViewModels.ComposerViewModel composer;
        public AIVideoStudio.Core.Models.PhotoStyleReference style;
        public Avalonia.Controls.Window dialog;
        public List<System.Threading.Tasks.Task> tasks;
        public SemaphoreSlim gate;
        public List<Avalonia.Media.Imaging.Bitmap> bitmaps;
        public Action closeAction;
        public Func<bool> previewAlive;

        internal bool IsAlive()
        {
            // Alive only while the operation is not cancelled, the batch window is open, the
            // composer still holds the same style (same id and same public flag) and the anchor
            // control is still in a visual tree. For example, picking another style in the
            // composer while the dialog is open makes every later check fail.
            return !operation.IsCancellationRequested && !owner.photoBatchWindowClosed && composer.PhotoStyle is { } consumerStyle && consumerStyle.StyleId == style.StyleId && consumerStyle.IsPublic == style.IsPublic && context.GetVisualRoot() != null;
        }

        /// <summary>
        /// Turns a dead session into an OperationCanceledException, which the handlers catch and
        /// ignore, so work after an await stops without showing an error.
        /// </summary>
        internal void EnsureAlive()
        {
            if (!IsAlive())
                throw new OperationCanceledException(operation.Token);
            return;
        }

        /// <summary>
        /// Detaching the anchor control cancels all pending loads for this dialog.
        /// </summary>
        internal void OnDetached(object sender, Avalonia.VisualTreeAttachmentEventArgs args)
        {
            operation.Cancel();
        }

        internal void RequestClose()
        {
            // Posts the close to the UI thread, so it can be requested from any thread. The
            // delegate is created once and cached in closeAction.
            Dispatcher.UIThread.Post(closeAction ??= CloseIfVisible);
        }

        internal void CloseIfVisible()
        {
            // Checks visibility first, so a close request after the dialog has closed does
            // nothing.
            if (dialog?.IsVisible == true)
                dialog.Close();
            return;
        }

        internal bool MatchesStyle(AIVideoStudio.Core.Services.PublicStyle x)
        {
            return x.PublicId == style.StyleId;
        }

        internal void OnCloseClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            dialog.Close();
        }

        internal bool IsDialogAlive()
        {
            // Preview liveness also needs the picker dialog to still be visible.
            return IsAlive() && dialog.IsVisible;
        }

        internal void OnDialogClosed(object a, System.EventArgs b)
        {
            // Closing the dialog by any route cancels the operation, which stops thumbnail and
            // accept work still in flight.
            operation.Cancel();
        }
    }

    /// <summary>
    /// Selection model for the picker. The selected list keeps click order, which is the rotation
    /// order of the backgrounds, and busy locks the buttons while Accept validates the originals.
    /// </summary>
    private sealed class BackgroundSelectionState
    {
        public Avalonia.Controls.TextBlock message;
        public IReadOnlyList<AIVideoStudio.Core.Services.StyleBackground> available;
        public List<AIVideoStudio.Core.Services.StyleBackground> selected;
        public Dictionary<string, Avalonia.Controls.TextBlock> labels;
        public Dictionary<string, Avalonia.Controls.Button> buttons;
        public bool busy;
        public Avalonia.Controls.Button accept;
        public AIVideoStudio.Core.Services.StyleShootSelection selection;
        public bool publicFallback;
        public AIVideoStudio.Core.Services.CloudStyleLibraryClient client;
        public AIVideoStudio.Mac.MainWindow.BackgroundPickerSession picker;

        internal void Refresh()
        {
            // The message is chosen by count: nothing available, nothing selected, exactly one, or
            // N with the rotation note.
            message.Text = available.Count == 0 ? "没有可拍摄背景。请先到风格库提取背景，再回来选择。" : selected.Count == 0 ? "请选择至少一张背景。" : selected.Count == 1 ? "本次使用 1 张背景。" : $"已选 {selected.Count} 张，按点选顺序逐张轮换。";
            foreach (var item in available)
            {
                // Ranks are 1-based: with selected = [B, A], item A gets index 1 and shows 第 2 顺位.
                var index = selected.FindIndex(x => x.BackgroundId == item.BackgroundId);
                var kind = item.Type switch { "studio_white" => "白棚", "studio_plain" => "灰棚", "environment" => "环境背景", _ => "拍摄背景" };
                // labels and buttons need an entry for every available BackgroundId, or the
                // indexer throws KeyNotFoundException.
                labels[item.BackgroundId].Text = (index < 0 ? "" : $"第 {index + 1} 顺位 · ") + (item.Active ? "当前 · " : "") + kind;
                buttons[item.BackgroundId].Classes.Set("selected", index >= 0);
                buttons[item.BackgroundId].IsEnabled = !busy;
            }
            // Accept needs at least one selection and no load in progress.
            accept.IsEnabled = !busy && selected.Count > 0;
            return;
        }

        internal Task<string> LoadAsync(AIVideoStudio.Core.Services.StyleBackground item, bool thumbnail, System.Threading.CancellationToken token)
        {
            // A public style with publicFallback loads the selection's own background and ignores
            // item. Otherwise the item comes from the public or private library, as a thumbnail or
            // the full image.
            if (selection.IsPublic)
                return publicFallback ? client.PublicBackgroundAsync(selection.Public, thumbnail, token) : client.PublicBackgroundAsync(selection.Public, item, thumbnail, token);
            return thumbnail ? client.BackgroundThumbnailAsync(picker.style.StyleId, item, token) : client.BackgroundAsync(picker.style.StyleId, item, token);
        }

        internal void OnAccept(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            picker.tasks.Add(AcceptAsync());
        }

        internal async Task AcceptAsync()
        {
            // Guards against reentry: a second click while busy, an empty selection or a dead
            // session returns at once.
            if (busy || selected.Count == 0 || !picker.IsAlive())
                return;
            busy = true;
            Refresh();
            try
            {
                // Snapshots the order, so toggles made during the awaits cannot change what gets
                // committed.
                var frozen = selected.ToArray();
                message.Text = "正在校验背景原图…";
                // Each original is downloaded, then decoded at 176 pixels as a readability check.
                // One unreadable file fails the whole accept with an IOException message.
                var paths = await WorkspaceMaterialPreparation.LoadOrderedAsync(frozen, async (item, token) =>
                {
                    var path = await LoadAsync(item, false, token);
                    token.ThrowIfCancellationRequested();
                    var preview = await ImagePreviewFactory.LoadAsync(path, 176, token);
                    if (!preview.Succeeded)
                        throw new IOException(preview.Message ?? "背景不可读取。");
                    return path;
                }, null, picker.operation.Token);
                // The dialog or style may have changed during the loads, so the session is
                // rechecked before writing to the composer.
                picker.EnsureAlive();
                // The first frozen background becomes the primary one, and the full ordered list
                // is passed along with the paths.
                picker.composer.SelectPhotoBackgrounds(selection with { Background = frozen.First(), Backgrounds = frozen }, paths);
                // Remembers the chosen ids, in order, under this style id.
                StyleBackgroundMemory.Remember(picker.style.StyleId, frozen.Select(x => x.BackgroundId));
                picker.dialog.Close();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The error is shown only while the session is still alive.
                if (picker.IsAlive())
                    message.Text = "背景准备失败：" + ex.Message;
            }
            finally
            {
                // Clears busy whatever the outcome, and re-enables Accept only for a live session
                // that has a selection.
                busy = false;
                if (picker.IsAlive())
                    accept.IsEnabled = selected.Count > 0;
            }
            return;
        }
    }

    /// <summary>
    /// Per-background handler context. The matcher and fullLoader delegates are created on first
    /// use and then reused.
    /// </summary>
    private sealed class BackgroundItemContext
    {
        public AIVideoStudio.Core.Services.StyleBackground item;
        public AIVideoStudio.Mac.MainWindow.BackgroundSelectionState state;
        public Predicate<AIVideoStudio.Core.Services.StyleBackground> matcher;
        public Func<System.Threading.CancellationToken, Task<string>> fullLoader;

        internal void OnToggle(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            if (state.busy || !state.picker.IsAlive())
                return;
            // Clicking a selected item removes it and moves later ranks up by one; clicking an
            // unselected item appends it as the last rank.
            var index = state.selected.FindIndex(matcher ??= Matches);
            if (index >= 0)
                state.selected.RemoveAt(index);
            else
                state.selected.Add(item);
            state.Refresh();
            return;
        }

        internal bool Matches(AIVideoStudio.Core.Services.StyleBackground x)
        {
            return x.BackgroundId == item.BackgroundId;
        }

        internal void OnPreviewTapped(object a, Avalonia.Input.TappedEventArgs b)
        {
            if (!state.picker.IsAlive() || state.busy)
                return;
            // The preview runs as a tracked task of the picker session.
            state.picker.tasks.Add(PreviewAsync());
            return;
        }

        internal async Task PreviewAsync()
        {
            try
            {
                // The preview fetches the full image only through LoadFullAsync. It gets
                // IsDialogAlive as its liveness check and the picker dialog as its owner.
                await state.picker.owner.ShowImagePreviewAsync([new ImagePreviewEntry("拍摄背景", fullLoader ??= LoadFullAsync)], 0, state.picker.previewAlive ??= state.picker.IsDialogAlive, state.picker.dialog);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Preview errors go to the picker's message line.
                if (state.picker.IsAlive())
                    state.message.Text = ex.Message;
            }
            return;
        }

        internal Task<string> LoadFullAsync(System.Threading.CancellationToken token)
        {
            return state.LoadAsync(item, false, token);
        }
    }

    /// <summary>
    /// Loads one thumbnail under the session's semaphore, which bounds how many downloads run at
    /// once.
    /// </summary>
    private sealed class BackgroundThumbnailContext
    {
        public Avalonia.Controls.Image image;
        public AIVideoStudio.Mac.MainWindow.BackgroundItemContext entry;

        internal async Task LoadThumbnailAsync()
        {
            // entered records whether the semaphore was acquired, so finally releases only a slot
            // that was actually taken, even when WaitAsync is cancelled.
            var entered = false;
            try
            {
                await entry.state.picker.gate.WaitAsync(entry.state.picker.operation.Token);
                entered = true;
                // The session is checked both after the gate wait and after the download, because
                // the dialog can close at either point.
                entry.state.picker.EnsureAlive();
                var path = await entry.state.LoadAsync(entry.item, true, entry.state.picker.operation.Token);
                entry.state.picker.EnsureAlive();
                using var stream = File.OpenRead(path);
                // Decodes to 224 pixels wide. The bitmap goes into the session's list so it is
                // tracked with the dialog.
                var bitmap = Bitmap.DecodeToWidth(stream, 224, BitmapInterpolationMode.HighQuality);
                entry.state.picker.bitmaps.Add(bitmap);
                image.Source = bitmap;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // A failed thumbnail only gets a tooltip; the original is still validated on
                // Accept.
                if (entry.state.picker.IsAlive())
                    ToolTip.SetTip(image, "缩略图不可用，选用时会校验原图。");
            }
            finally
            {
                if (entered)
                    entry.state.picker.gate.Release();
            }
            return;
        }
    }

    /// <summary>
    /// Resolves who appears in the shoot, in this order. An existing model path or random identity
    /// text keeps the snapshot as is. A style selection resolves its reference and may switch to
    /// headless. A target outfit identity keeps the snapshot. Plain references derive a face or
    /// fall back to headless. Otherwise the user picks. Null means the user cancelled the picker.
    /// </summary>
    private async Task<PhotoContractSnapshot?> ChoosePhotoContractIdentityAsync(PhotoContractSnapshot frozen, CancellationToken ct)
    {
        var locals = new PhotoContractOutfitLookup();
        locals.frozen = frozen;
        if (locals.frozen.ModelPath is not null || !string.IsNullOrWhiteSpace(locals.frozen.Template.RandomIdentityEnglish))
            return locals.frozen;
        var selection = locals.frozen.Selection;
        if (selection is not null)
        {
            var resolved = await BuildStyleShootReferenceAsync(selection, ct);
            locals.frozen = locals.frozen with { Resolved = resolved };
            // A resolved style reference that suggests headless ends the search right away.
            if (resolved.SuggestedHeadless)
                return locals.frozen with { Headless = true };
        }
        // TargetOutfitIdentity runs on the thread pool, and any non-null result keeps the snapshot
        // unchanged.
        if (await Task.Run(locals.TargetOutfitIdentity, ct) is not null)
            return locals.frozen;
        // Only reference images with no style selection reach the face path.
        if (locals.frozen.Selection is null && locals.frozen.References.Length != 0)
        {
            var person = new PhotographyPersonFace();
            person.photographyPerson = await Task.Run(locals.ReferenceOutfitIdentity, ct);
            if (person.photographyPerson is not null)
            {
                // When the references yield a person, the result of FaceOnlyPerson becomes the
                // model path.
                var modelPath = await Task.Run(person.FaceOnlyPerson, ct);
                return locals.frozen with { ModelPath = modelPath };
            }
            // Otherwise a face crop from the references is tried, and finding no crop means a
            // headless shoot.
            var head = await ResolveReferenceHeadAsync(locals.frozen.References, locals.frozen.Template.Id, ct, "拍照片页", false);
            if (head.IdentityPath is not null)
                return locals.frozen with { ModelPath = head.IdentityPath, IdentityFaceMayBeCovered = head.FaceMayBeCovered };
            return locals.frozen with { Headless = true };
        }
        var identityPicker = CreationIdentityPicker;
        if (identityPicker is not null)
        {
            var picked = await identityPicker();
            ct.ThrowIfCancellationRequested();
            // A picked identity replaces the model path and clears Model; a cancelled pick returns
            // null.
            return picked.HasValue ? locals.frozen with { ModelPath = picked.Value.Item1, Model = null } : null;
        }
        // The last fallback is the library model picker, which sets both Model and ModelPath.
        var library = await PickLibraryModelAsync(ct, true, true);
        return library.HasValue ? locals.frozen with { Model = library.Value.Item1, ModelPath = library.Value.Item2 } : null;
    }

    /// <summary>
    /// A head for the shoot taken from the photography references: the first reference whose face
    /// detection yields a face crop. No crop from any reference leaves the identity empty, and the
    /// caller shoots headless.
    /// </summary>
    private async Task<ReferenceHead> ResolveReferenceHeadAsync(IReadOnlyList<string> references, string jobId, CancellationToken ct, string source, bool strict)
    {
        var directory = System.IO.Path.Combine(AppPaths.RootDirectory, "cache", "photo-identity");
        // Reference files that do not exist are skipped, and the loop stops at the first reference
        // that yields a crop.
        foreach (var reference in references.Where(File.Exists))
        {
            ct.ThrowIfCancellationRequested();
            // Face detection runs on the thread pool and writes its diagnostics to the app logger.
            var head = await Task.Run(() => HeadCrop.DeriveFaceOnly(reference, directory, AIVideoStudio.App.Services.Logger.Write), ct);
            if (head is not null) return new ReferenceHead(head, false);
        }
        AIVideoStudio.App.Services.Logger.Write($"{source}：任务 {jobId} 的参考图里没有可用人脸，按无头拍摄。");
        return new ReferenceHead(null!, false);
    }

    /// <summary>
    /// Shows the batch cost confirmation. Returns true only when the user accepts, the token is not
    /// cancelled, and the composer's task kind, photo mode and page still match the values passed
    /// in.
    /// </summary>
    private async Task<bool> ConfirmPhotoBatchAsync(FrozenPhotoBatch frozen, int finishing, int shots, int total, CancellationToken token, AIVideoStudio.Core.Models.JobTaskKind confirmationTaskKind, int confirmationPhotoMode, object confirmationPage)
    {
        var locals = new DialogDismissal();
        var composer = vm.Composer;
        var cards = new WrapPanel { Name = "PhotoBatchConfirmationCards" };
        foreach (PhotoBatchUnit unit in frozen.Units)
        {
            var first = unit.Paths.FirstOrDefault();
            // One card per unit shows its first image, or placeholder text when the unit has no
            // paths.
            cards.Children.Add(Column([first != null ? PhotoBatchThumbnail(first) : Text("没有可用图片", 14, "#F2F3F5"), Text(unit.Name, 12, "#F2F3F5")]));
        }
        // Amounts are in cents, so a finishing of 150 shows ¥1.50. The note appears only when
        // finishing costs something.
        var finishingNote = finishing > 0 ? $"含后期 {shots} 张 × 0.05 元 = ¥{(decimal)finishing / 100m:0.00}；原图和后期图分别保存。" : null;
        locals.dialog = AppDialogs.Create(this, new AppDialogRequest("确认批量拍照和费用", $"{frozen.Units.Length} 个独立任务 × 每任务 {frozen.Settings.Photo.Count} 张 = {shots} 张\n合计 ¥{(decimal)total / 100m:0.00}，确认后开始生成。", AppDialogKind.Confirmation, $"确认生成 {shots} 张 · ¥{(decimal)total / 100m:0.00}", null, "取消", finishingNote, null, "PhotoBatchConfirmation", "PhotoBatchAccept", "PhotoBatchCancel"), cards);
        // Caps the width at 720 while keeping 24 on each side; a 600-wide window gives 552.
        locals.dialog.Width = Math.Min(720, Bounds.Width - 48);
        // Cancelling the token closes the dialog, and disposing the registration after the await
        // stops late callbacks.
        using var registration = token.Register(locals.RequestClose);
        var result = await locals.dialog.ShowDialog<AppDialogResult>(this);
        // A change of task kind, photo mode or page while the dialog was open rejects the
        // confirmation even after the user accepts.
        var changed = composer.TaskKind != confirmationTaskKind || composer.PhotoCaptureModeIndex != confirmationPhotoMode || !ReferenceEquals(page.Content, confirmationPage);
        return result == AppDialogResult.Primary && !token.IsCancellationRequested && !changed;
    }
}
