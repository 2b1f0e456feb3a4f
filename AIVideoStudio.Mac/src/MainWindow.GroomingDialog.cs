/*
 * Holds the state and actions of one grooming dialog for a library model: picking a reference
 * photo, deriving a head crop and makeup board, loading a style's saved board, viewing or
 * exporting it, saving a grooming asset and running a paid preview job. After each await, every
 * step checks IsAlive or calls EnsureAlive, so results that arrive after the dialog closes, the
 * view goes inactive, the token is cancelled or the epoch moves on are dropped. The flags busy and
 * loadingAsset, together with any pending job, lock the controls through RefreshButtons. Decoded
 * preview bitmaps are kept beside their Image controls so that ClearPreview can dispose them.
 */
#pragma warning disable MA0048
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class ModelLibraryView
    {
        internal sealed partial class GroomingDialogSession
        {
            public MainWindow.ModelLibraryView view;

            public AIVideoStudio.Core.Services.LibraryModel model;

            public ModelGroomingAsset editing;

            public CancellationToken ct;

            public Window dialog;

            /// <summary>
            /// Session epoch; IsAlive treats the session as stale once ModelGroomingSession.Capture
            /// returns a different value.
            /// </summary>
            public ulong epoch;

            /// <summary>
            /// Pending preview job for this model, reloaded from ModelGroomingPreviewJobStore on
            /// every RefreshButtons; while it is set, every operation button is locked.
            /// </summary>
            public ModelGroomingPreviewJob pending;

            /// <summary>
            /// True while RunOperationAsync or GeneratePreviewAsync is running; it blocks a second
            /// operation from starting.
            /// </summary>
            public bool busy;

            /// <summary>
            /// Locks the same controls as busy; neither RunOperationAsync nor GeneratePreviewAsync
            /// starts while it is true.
            /// </summary>
            public bool loadingAsset;

            public List<Button> operationButtons;

            public ComboBox styles;

            public TextBox description;

            public CheckBox defaults;

            public Button save;

            /// <summary>
            /// Path of the current makeup board, set by ExtractBoardAsync or LoadStyleAsync; save
            /// and generate need this file to exist.
            /// </summary>
            public string board;

            public Button generate;

            public string lastResult;

            /// <summary>
            /// Each Image shown in a preview, paired with the bitmap it displays, so ClearPreview
            /// can find the bitmap and dispose it.
            /// </summary>
            public List<(Image, Bitmap)> bitmaps;

            public TextBlock state;

            /// <summary>
            /// Tasks started by operation buttons and by SaveAsync; each one is removed from the
            /// list when it completes, even on failure.
            /// </summary>
            public List<Task> work;

            public string reference;

            /// <summary>
            /// Head crop path; it is stored with a saved asset, and an empty string is saved when
            /// it is null.
            /// </summary>
            public string head;

            /// <summary>
            /// Saved asset that matches the current board; it is cleared whenever the board
            /// changes, so the next save looks for an equivalent asset again.
            /// </summary>
            public ModelGroomingAsset asset;

            public ContentControl referencePreview;

            public ContentControl boardPreview;

            public ModelGroomingContext context;

            public ContentControl resultPreview;

            public CancellationTokenSource cancel;

            public TextBlock styleState;

            /// <summary>
            /// Save delegate, created on the first SaveAsync and reused on later calls.
            /// </summary>
            public Func<Task> saveOperation;

            /// <summary>
            /// Progress callback passed to the preview runner, bound to ReportProgress on first
            /// use.
            /// </summary>
            public Action<string> progress;

            internal bool IsAlive()
            {
                // All four conditions must hold: the view is active, the token is not cancelled,
                // the dialog is visible and the epoch still matches.
                return view.Active && !ct.IsCancellationRequested && dialog.IsVisible && epoch == ModelGroomingSession.Capture();
            }

            internal void EnsureAlive()
            {
                // A cancelled token throws first, carrying its own token. A closed dialog or stale
                // epoch also ends in OperationCanceledException, which RunOperationAsync and
                // GeneratePreviewAsync catch and swallow.
                ct.ThrowIfCancellationRequested();
                if (!IsAlive())
                    throw new OperationCanceledException(ct);
            }

            internal void RefreshButtons()
            {
                if (!IsAlive())
                    return;
                // The pending job is read from the store each time, so a job left unfinished by an
                // earlier dialog for this model locks the controls here too.
                pending = ModelGroomingPreviewJobStore.FindPending(model.ModelId);
                bool locked = busy || loadingAsset || pending != null;
                foreach (Button button in operationButtons)
                    button.IsEnabled = !locked;
                styles.IsEnabled = (description.IsEnabled = (defaults.IsEnabled = !locked));
                // Saving needs unlocked controls, a model scope other than PUBLIC and a board file
                // that still exists on disk.
                save.IsEnabled = !locked && model.Scope != "PUBLIC" && board != null && File.Exists(board);
                // Generate stays usable while a job is pending, so that job can be resumed. For
                // example, with pending set and board null, the button is enabled; with no pending
                // job, it needs an existing board and a non-blank description.
                generate.IsEnabled = !busy && !loadingAsset && (pending != null || (board != null && File.Exists(board) && !string.IsNullOrWhiteSpace(description.Text)));
                string label;
                if (pending == null)
                {
                    // With no pending job, the label depends on whether this session has already
                    // shown a preview result.
                    label = lastResult == null ? "生成妆发预览 · 50 分" : "再生成一张 · 50 分";
                }
                else
                {
                    string jobState = pending.State;
                    // These two job states have a price or failure release still outstanding, so
                    // the button offers to release it instead of resuming generation.
                    if (jobState == "price-release-pending" || jobState == "failure-release-pending")
                    {
                        label = "释放上次授权";
                    }
                    else
                    {
                        // For other pending states, the label depends on whether the job already
                        // has a result file.
                        label = pending.ResultPath == null ? "恢复原妆发预览" : "继续保存原预览";
                    }
                }
                generate.Content = label;
            }

            internal void ClearPreview(ContentControl target)
            {
                Image old = target.Content as Image;
                if (old != null)
                {
                    (Image, Bitmap) entry = System.Linq.Enumerable.FirstOrDefault(bitmaps, x => ReferenceEquals(x.Item1, old));
                    // The Image's source is detached before the bitmap is disposed, so the control
                    // is not left holding a disposed bitmap.
                    old.Source = null;
                    if (entry.Item2 != null)
                    {
                        entry.Item2.Dispose();
                        bitmaps.Remove(entry);
                    }
                }
                target.Content = null;
            }

            internal async Task ShowPreviewAsync(ContentControl target, string path)
            {
                if (!File.Exists(path))
                    return;
                // Decoding runs on the thread pool and scales the image down to 640 pixels wide,
                // which keeps the UI thread and memory use light.
                Bitmap bitmap = await Task.Run(() =>
                {
                    using FileStream stream = File.OpenRead(path);
                    return Bitmap.DecodeToWidth(stream, 640, BitmapInterpolationMode.HighQuality);
                }, ct);
                // A bitmap decoded after the session ended is disposed at once rather than
                // attached.
                if (!IsAlive())
                {
                    bitmap.Dispose();
                    return;
                }
                // The old preview and its bitmap are released before the new image takes the slot.
                ClearPreview(target);
                Image image = new Image { Source = bitmap, Stretch = Stretch.Uniform };
                bitmaps.Add((image, bitmap));
                target.Content = image;
                view.owner.AttachImagePreview(target, () => [ImagePreviewEntry.Local(path)], IsAlive, null);
            }

            internal async Task RunOperationAsync(Func<Task> action)
            {
                // Calls made while the session is dead or locked return without running the action
                // and without any message.
                if (!IsAlive() || busy || loadingAsset || pending != null)
                    return;
                busy = true;
                RefreshButtons();
                try
                {
                    // Cancellation is swallowed silently; any other exception's message goes to
                    // the state line if the session is still alive.
                    await action();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (IsAlive())
                        state.Text = ex.Message;
                }
                finally
                {
                    // The lock is always released and the buttons recomputed, even after a
                    // failure.
                    busy = false;
                    RefreshButtons();
                }
            }

            internal Button OperationButton(string label, string name, Func<Task> action)
            {
                Button button = view.Action(name, label, async () =>
                {
                    // The running task is tracked in work for as long as the click handler awaits
                    // it.
                    Task task = RunOperationAsync(action);
                    work.Add(task);
                    try
                    {
                        await task;
                    }
                    finally
                    {
                        work.Remove(task);
                    }
                });
                operationButtons.Add(button);
                return button;
            }

            internal async Task PickReferenceAsync()
            {
                // A ModelImagePicker set on the owner replaces the owner's default image picker.
                Func<Task<string>> pick = view.owner.ModelImagePicker ?? view.owner.picker.PickImageAsync;
                // WaitAsync stops waiting on cancellation; it does not cancel the picker itself.
                string picked = await pick().WaitAsync(ct);
                EnsureAlive();
                if (picked == null)
                    return;
                if (!File.Exists(picked))
                    throw new FileNotFoundException("所选参考图已不存在。");
                reference = picked;
                // A new reference makes the earlier head, board and asset invalid, so all three
                // are reset.
                head = board = null;
                asset = null;
                await ShowPreviewAsync(referencePreview, picked);
                ClearPreview(boardPreview);
                state.Text = "已选择参考图，请抽取妆发色板。";
            }

            internal async Task ExtractBoardAsync()
            {
                if (reference == null || !File.Exists(reference))
                    throw new InvalidOperationException("请先选择清晰的参考图。");
                state.Text = "正在裁剪头部并制作色板…";
                // Each extraction writes to a fresh GUID-named folder under the owner's draft
                // cache, so earlier drafts are never overwritten.
                string directory = System.IO.Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "model-cache", "grooming-drafts", context.OwnerKey, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                (string crop, string makeup) = await Task.Run(() => (AIVideoStudio.Core.Services.HeadCrop.DeriveGroomingHead(reference, directory, AIVideoStudio.App.Services.Logger.Write), AIVideoStudio.Core.Services.HeadCrop.DeriveMakeupFace(reference, directory, AIVideoStudio.App.Services.Logger.Write)), ct);
                EnsureAlive();
                if (crop == null || makeup == null)
                    throw new InvalidOperationException("没有检测到清晰的脸部和头发，请换一张参考图。");
                head = crop;
                string output = System.IO.Path.Combine(directory, "board.png");
                // The TextBox text is read here on the UI thread, because the background render
                // cannot read the control.
                string boardDescription = description.Text;
                // The first render uses whatever description is present, so a board exists even if
                // automatic description fails later.
                AIVideoStudio.Core.Services.StyleMakeupBoardResult rendered = await Task.Run(() => AIVideoStudio.Core.Services.StyleMakeupBoard.Render(makeup, output, AIVideoStudio.App.Services.Logger.Write, crop, boardDescription), ct);
                EnsureAlive();
                if (rendered == null || !File.Exists(output))
                    throw new IOException("妆发色板生成失败，请重试。");
                board = output;
                asset = null;
                // The reference preview now shows the derived head crop in place of the original
                // photo.
                await ShowPreviewAsync(referencePreview, head);
                await ShowPreviewAsync(boardPreview, board);
                state.Text = "色板已生成，正在整理妆发描述…";
                try
                {
                    // The authored description is generated from the head crop through the
                    // context's HTTP client and billing.
                    string authored = await AIVideoStudio.Core.Services.StyleGroomingAuthor.DescribeAsync(context.Http, context.Billing(), head, AIVideoStudio.App.Services.Logger.Write, ct);
                    EnsureAlive();
                    if (!string.IsNullOrWhiteSpace(authored))
                        description.Text = authored;
                    boardDescription = description.Text;
                    // The board is rendered again to the same output path with the final
                    // description text.
                    await Task.Run(() => AIVideoStudio.Core.Services.StyleMakeupBoard.Render(makeup, output, AIVideoStudio.App.Services.Logger.Write, crop, boardDescription), ct);
                    EnsureAlive();
                    await ShowPreviewAsync(boardPreview, output);
                    state.Text = "色板已就绪。核对描述后可保存资产或生成预览。";
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the calling operation ends quietly; any other
                    // failure keeps the board from the first render and only changes the status
                    // text.
                    throw;
                }
                catch (Exception)
                {
                    if (IsAlive())
                        state.Text = "色板已生成；自动描述暂不可用，可编辑描述后继续。";
                }
            }

            internal async Task LoadStyleAsync()
            {
                GroomingChoice choice = styles.SelectedItem as GroomingChoice;
                if (choice == null || string.IsNullOrEmpty(choice.Id))
                    throw new InvalidOperationException("请先选择绑定风格。");
                // The selected style is resolved to its saved makeup asset, and the choice's
                // Public flag is passed along.
                AIVideoStudio.Core.Services.StyleMakeupAsset styleAsset = await view.owner.ResolveSavedStyleShootMakeupAsync(new AIVideoStudio.Core.Models.PhotoStyleReference(choice.Id, choice.Name, "") { IsPublic = choice.Public }, ct);
                EnsureAlive();
                if (styleAsset == null)
                    throw new InvalidOperationException("这个风格还没有固定妆发，可先按参考图制作。");
                // The style's own board and crop paths are used in place, without copying.
                board = styleAsset.Path;
                head = styleAsset.SourceCropPath;
                description.Text = styleAsset.Description;
                asset = null;
                await ShowPreviewAsync(boardPreview, board);
                state.Text = "已载入该风格妆发，可以保存或生成预览。";
            }

            internal async Task ViewBoardAsync()
            {
                if (board == null || !File.Exists(board))
                    throw new InvalidOperationException("请先制作或载入色板。");
                await view.owner.ShowImagePreviewAsync([ImagePreviewEntry.Local(board)], 0, IsAlive, dialog);
            }

            internal async Task ExportBoardAsync()
            {
                if (board == null || !File.Exists(board))
                    throw new InvalidOperationException("请先制作或载入色板。");
                var file = await dialog.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = "导出妆发色板", SuggestedFileName = "妆发色板.png" });
                EnsureAlive();
                if (file == null)
                    return;
                // The liveness check after opening the target stops the copy if the dialog closed
                // while the file was being opened.
                await using Stream target = await file.OpenWriteAsync();
                EnsureAlive();
                await using FileStream input = File.OpenRead(board);
                await input.CopyToAsync(target, ct);
                state.Text = "色板已导出。";
            }

            internal async Task SaveAsync()
            {
                // Saving goes through RunOperationAsync, so it obeys the same lock and error
                // display as the buttons, and the task is tracked in work.
                Task task = RunOperationAsync(saveOperation ??= async () =>
                {
                    if (board == null)
                        throw new InvalidOperationException("请先制作或载入妆发色板。");
                    string text = description.Text?.Trim() ?? "";
                    if (text.Length == 0)
                        throw new InvalidOperationException("请先填写妆发描述。");
                    GroomingChoice choice = (GroomingChoice)styles.SelectedItem;
                    // The store is synced with the server before looking for an equivalent local
                    // asset.
                    await ModelGroomingStore.SyncAsync(view.client, model, null, ct);
                    EnsureAlive();
                    // An existing asset with the same model, style, board and text is reused, and
                    // its AssetId is passed to SaveGroomingAsync.
                    if (asset == null)
                        asset = ModelGroomingStore.FindEquivalent(model.ModelId, choice.Id, board, text);
                    // An empty style id means no bound style, so an empty name is sent with it.
                    AIVideoStudio.Core.Services.ModelGroomingRemote remote = await view.client.SaveGroomingAsync(model, choice.Id, choice.Id.Length == 0 ? "" : choice.Name, text, board, defaults.IsChecked == true, ct, asset?.AssetId);
                    EnsureAlive();
                    // The local record is written with the AssetId returned by the server.
                    asset = ModelGroomingStore.Save(model.ModelId, choice.Id, choice.Id.Length == 0 ? "" : choice.Name, board, text, head ?? "", defaults.IsChecked == true, remote.AssetId, true);
                    state.Text = "妆发资产已保存，可在拍摄时按风格或默认设置选用。";
                });
                work.Add(task);
                try
                {
                    await task;
                }
                finally
                {
                    work.Remove(task);
                }
            }

            internal async Task GeneratePreviewAsync()
            {
                // This method manages busy itself and does not use RunOperationAsync, because it
                // must run while a job is pending, which RunOperationAsync refuses.
                if (!IsAlive() || busy)
                    return;
                busy = true;
                RefreshButtons();
                try
                {
                    // A pending job is resumed as it is; a new job is built only when none exists.
                    ModelGroomingPreviewJob job = ModelGroomingPreviewJobStore.FindPending(model.ModelId);
                    if (job == null)
                    {
                        if (board == null || !File.Exists(board) || string.IsNullOrWhiteSpace(description.Text))
                            throw new InvalidOperationException("请先准备色板和妆发描述。");
                        string prompt = AIVideoStudio.Core.Services.ModelGroomingPreviewPrompt.Build(description.Text);
                        // The prompt is validated before any identity photo is fetched or any file
                        // is copied.
                        AIVideoStudio.Core.Services.PhotoEnglish.Validate(prompt);
                        string identity = await view.client.PhotoAsync(model, ct);
                        EnsureAlive();
                        string directory = System.IO.Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "model-cache", "grooming-tasks", context.OwnerKey, Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(directory);
                        // The identity photo and the board are copied into a fresh task folder, so
                        // the job keeps its own inputs if the draft board changes later.
                        string identityCopy = System.IO.Path.Combine(directory, "identity" + System.IO.Path.GetExtension(identity));
                        string boardCopy = System.IO.Path.Combine(directory, "board" + System.IO.Path.GetExtension(board));
                        File.Copy(identity, identityCopy);
                        File.Copy(board, boardCopy);
                        GroomingChoice choice = (GroomingChoice)styles.SelectedItem;
                        job = ModelGroomingPreviewJobStore.Create(model.ModelId, model.Name, asset?.AssetId, choice.Id, choice.Id.Length == 0 ? "" : choice.Name, prompt, identityCopy, boardCopy, description.Text, System.IO.Path.Combine(directory, "preview.png"), model.Scope);
                    }
                    state.Text = "正在处理妆发预览，关闭窗口后原任务仍会保留。";
                    // The runner gets the job, model, client and progress callback; the session's
                    // token is not passed to it.
                    ModelGroomingPreviewJob result = await ModelGroomingPreviewRunner.RunAsync(job, model, view.client, progress ??= ReportProgress);
                    // After the dialog closes this returns early, but the finally block still
                    // releases busy.
                    if (!IsAlive())
                        return;
                    string resultPath = result.ResultPath;
                    if (resultPath != null && File.Exists(resultPath))
                    {
                        lastResult = resultPath;
                        resultPreview.IsVisible = true;
                        await ShowPreviewAsync(resultPreview, resultPath);
                        resultPreview.BringIntoView();
                    }
                    // The job's error text, if any, replaces the success message.
                    state.Text = result.Error ?? "妆发预览已保存，可在妆发 Look 中查看和选用。";
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (IsAlive())
                        state.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                    RefreshButtons();
                }
            }

            internal void ReportProgress(string message)
            {
                var report = new StatusMessage { session = this, message = message };
                // The runner may report from a background thread, so the message is posted to the
                // UI thread before any control is touched. A report made on the UI thread is shown
                // at once, so it cannot land after the run's own final text.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) report.Show();
                else Avalonia.Threading.Dispatcher.UIThread.Post(report.Show, default(Avalonia.Threading.DispatcherPriority));
            }

            internal Task CloseAsync()
            {
                // Closing the window is all this does; OnClosed, when attached to the window's
                // Closed event, cancels the session's token source.
                dialog.Close();
                return Task.CompletedTask;
            }

            internal void OnClosed(object sender, EventArgs e)
            {
                cancel.Cancel();
            }

            internal void OnDescriptionChanged(object sender, TextChangedEventArgs e)
            {
                // Every edit rechecks the buttons, because generate needs a description that is
                // not blank.
                RefreshButtons();
            }
        }
    }
}
#pragma warning restore MA0048
