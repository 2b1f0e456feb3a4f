/*
 * Runs the model library's portrait and digital-human dialogs, plus a grooming editor that lists a
 * model's looks and boards with thumbnails, a preview, selection and server-backed changes.
 * OpenPortrait first reads the portrait job over the network and hands off to OpenDigitalHuman
 * when that job is a digital human. Both dialog methods share the dialogOpen flag and clear their
 * panel in finally. The editor coordinates through shared fields: render is bumped on each Render
 * so older rows ignore their own callbacks, mutating allows one change at a time, and
 * metadataReady holds the opening sync that every mutation waits for.
 */
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text.Json;
using System.Collections.Concurrent;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class ModelLibraryView
    {
        private async Task OpenPortrait()
        {
            // A dialog that is already open, an inactive view or picker mode ends the call before
            // any network request is made.
            if (dialogOpen || !Active || pickerMode)
            {
                return;
            }

            // 从秒开列表进入人脸页动一次网络，确认是否为数字人生成中。
            var job = await owner.PortraitClient().ReadAsync(lifetime.Token);
            // The view can deactivate while the job read is awaited, so Active is checked again
            // before the UI is touched.
            if (!Active)
            {
                return;
            }

            // Only a job whose IsDigitalHuman is true switches dialogs; a null job or false falls
            // through to the portrait panel.
            if (job?.IsDigitalHuman == true)
            {
                // OpenDigitalHuman applies its own guards and is called without a model.
                await OpenDigitalHuman();
                return;
            }

            // The guards are checked again because another dialog may have opened, or picker mode
            // changed, during the await.
            if (dialogOpen || !Active || pickerMode)
            {
                return;
            }

            // dialogOpen is set before the panel exists so reentrant calls stop at the guard, and
            // finally resets it even if construction or Show throws.
            dialogOpen = true;
            try
            {
                summaryReads.Cancel();
                portraitPanel = new ModelPortraitPanel(
                    owner,
                    () => Active,
                    client,
                    lifetime.Token,
                    job => { if (Active) portraitBadge.Text = PortraitMessage(job); },
                    async () =>
                    {
                        // The completion callback moves the source selector to index 2 and
                        // refreshes, but only while the view is still active.
                        if (!Active)
                        {
                            return;
                        }

                        source.SelectedIndex = 2;
                        await Refresh();
                    });
                // Show is awaited for the whole dialog lifetime, so the panel is stopped and
                // dropped only after it returns.
                await portraitPanel.Show();
            }
            finally
            {
                // The null-conditional covers a constructor that threw before portraitPanel was
                // assigned.
                portraitPanel?.Stop();
                portraitPanel = null;
                dialogOpen = false;
            }
        }

        /// <summary>
        /// Same shape as OpenPortrait but without the job read, and the optional model is passed
        /// through to the panel.
        /// </summary>
        private async Task OpenDigitalHuman(LibraryModel? model = null)
        {
            if (dialogOpen || !Active || pickerMode)
            {
                return;
            }

            dialogOpen = true;
            try
            {
                summaryReads.Cancel();
                digitalPanel = new DigitalHumanPanel(
                    owner,
                    () => Active,
                    client,
                    lifetime.Token,
                    job => { if (Active) portraitBadge.Text = PortraitMessage(job); },
                    async () =>
                    {
                        if (Active)
                        {
                            source.SelectedIndex = 2;
                            await Refresh();
                        }
                    },
                    model);
                await digitalPanel.Show();
            }
            finally
            {
                digitalPanel?.Stop();
                digitalPanel = null;
                dialogOpen = false;
            }
        }

        /// <summary>
        /// ToString yields Name, so a control that displays the record through ToString shows its
        /// name.
        /// </summary>
        private sealed record GroomingChoice(string Id, string Name, bool Public)
        {
            public override string ToString() => Name;
        }

        private sealed partial class ModelGroomingEditor
        {
            public ModelLibraryView view;
            public LibraryModel model;
            public List<Task> pending;
            public Window dialog;
            /// <summary>
            /// Set by RequestCreate and by the board edit action just before closing; editRequested
            /// additionally holds the board when the close is an edit.
            /// </summary>
            public bool createRequested;
            public CancellationToken token;
            public CancellationTokenSource cancellation;
            public StackPanel rows;
            public TextBox filter;
            public ComboBox tabs;
            public WrapPanel footer;
            /// <summary>
            /// True while a mutation runs; it blocks other mutations and the edit action.
            /// </summary>
            public bool mutating;
            /// <summary>
            /// Render generation: rows and thumbnail callbacks capture the value current when they
            /// were built and compare it to drop stale work.
            /// </summary>
            public long render;
            /// <summary>
            /// The sync started in OnDialogOpened; mutations wait for it so they act on synced
            /// store data.
            /// </summary>
            public Task metadataReady;
            public TextBlock state;
            public List<ViewportBitmapLease> thumbnailLeases;
            public List<(Image Picture, Bitmap Bitmap)> images;
            public ModelGroomingAsset? editRequested;

            /// <summary>
            /// The task goes into pending and is removed when it finishes in any way; the wrapper
            /// is discarded so Track itself does not wait.
            /// </summary>
            public void Track(Task task)
            {
                pending.Add(task);
                _ = Forget();

                async Task Forget()
                {
                    try
                    {
                        await task;
                    }
                    finally
                    {
                        pending.Remove(task);
                    }
                }
            }

            public Task Close()
            {
                dialog.Close();
                return Task.CompletedTask;
            }

            /// <summary>
            /// Only an open dialog records the request and closes; otherwise nothing changes.
            /// </summary>
            public Task RequestCreate()
            {
                if (IsOpen())
                {
                    createRequested = true;
                    dialog.Close();
                }
                return Task.CompletedTask;
            }

            /// <summary>
            /// Every async continuation in the editor rechecks this after awaiting, since any of
            /// the three conditions can change meanwhile.
            /// </summary>
            public bool IsOpen() => view.Active && !token.IsCancellationRequested && dialog.IsVisible;

            public void OnDialogClosed(object? sender, EventArgs e) => cancellation.Cancel();

            public void SetMutationEnabled(bool enabled)
            {
                // The close button is recognised by its Name and left enabled, so the dialog can
                // still be dismissed during a mutation.
                filter.IsEnabled = tabs.IsEnabled = rows.IsEnabled = enabled;
                foreach (var button in footer.Children.OfType<Button>()
                    .Where(x => x.Name != "ModelGroomingClose"))
                {
                    button.IsEnabled = enabled;
                }
            }

            /// <summary>
            /// A board row offers editing, making it the model's default and deleting it; remote
            /// boards change on the server first, the local store follows while the dialog is open.
            /// </summary>
            public void AddBoardActions(WrapPanel actions, ModelGroomingAsset board, long version)
            {
                actions.Children.Add(view.Action("ModelGroomingEdit-" + board.AssetId, "编辑妆发", () =>
                {
                    // Editing hands the board back only when no change runs and the row belongs to
                    // the current render.
                    if (IsOpen() && !mutating && version == render)
                    {
                        createRequested = true;
                        editRequested = board;
                        dialog.Close();
                    }
                    return Task.CompletedTask;
                }));
                // The label reflects IsDefault when the row was built; it changes only when a
                // successful mutation calls Render.
                actions.Children.Add(MutationAction("ModelGroomingDefault-" + board.AssetId, board.IsDefault ? "已设为默认" : "设为默认", version, async () =>
                {
                    if (board.Remote) await view.client.SetDefaultGroomingAsync(model, board.AssetId, token);
                    if (IsOpen()) ModelGroomingStore.SetDefault(model.ModelId, board.AssetId);
                }, "已设为该模特的默认妆发。"));
                actions.Children.Add(MutationAction("ModelGroomingDelete-" + board.AssetId, "删除色板", version, async () =>
                {
                    if (board.Remote) await view.client.DeleteGroomingAsync(model, board.AssetId, token);
                    if (IsOpen()) ModelGroomingStore.Remove(board.AssetId);
                }, "已删除这套妆发资产。"));
            }

            /// <summary>
            /// A row built with version 3 does nothing once a filter change has bumped render to 4,
            /// and nothing while another mutation runs or the dialog is closed.
            /// </summary>
            public Button MutationAction(string name, string label, long version, Func<Task> action, string success)
                => view.Action(name, label, async () =>
                {
                    if (!IsOpen() || mutating || version != render)
                    {
                        return;
                    }

                    // mutating is set and controls are disabled before the first await, so a
                    // second click cannot start a parallel change.
                    mutating = true;
                    SetMutationEnabled(false);
                    var task = RunMutation();
                    // This task is added to pending directly rather than through Track, so it is
                    // not removed when it ends.
                    pending.Add(task);
                    await task;

                    async Task RunMutation()
                    {
                        try
                        {
                            // Waiting on metadataReady with token lets closing the dialog cancel
                            // the wait.
                            await metadataReady.WaitAsync(token);
                            if (!IsOpen())
                            {
                                return;
                            }

                            await action();
                            if (!IsOpen())
                            {
                                return;
                            }

                            // Render rebuilds every row and bumps render, so the buttons that
                            // started this change become stale.
                            Render();
                            state.Text = success;
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            if (IsOpen())
                            {
                                // Cancellation is ignored silently; any other failure shows its
                                // message while the dialog is open.
                                state.Text = "操作未完成，可重试：" + ex.Message;
                            }
                        }
                        finally
                        {
                            // mutating is always cleared, but controls are re-enabled only if the
                            // dialog is still open.
                            mutating = false;
                            if (IsOpen())
                            {
                                SetMutationEnabled(true);
                            }
                        }
                    }
                });

            /// <summary>
            /// Leases are disposed and the list is cleared, then each Image's Source is cleared
            /// before its bitmap is disposed.
            /// </summary>
            public void ReleaseImages()
            {
                foreach (var lease in thumbnailLeases)
                {
                    lease.Dispose();
                }
                thumbnailLeases.Clear();
                foreach (var item in images)
                {
                    item.Picture.Source = null;
                    item.Bitmap.Dispose();
                }
                images.Clear();
            }

            public void Render()
            {
                // Incrementing first means closures built below capture the new version, while
                // anything captured earlier no longer matches.
                var version = ++render;
                ReleaseImages();
                rows.Children.Clear();
                // A null filter becomes an empty query, and every text contains the empty string,
                // so then all items match.
                var query = filter.Text?.Trim() ?? "";
                // Tab 0 lists looks from the preview store limited to the model's scope, compared
                // case-insensitively; any other tab lists boards.
                if (tabs.SelectedIndex == 0)
                {
                    foreach (var look in ModelGroomingPreviewStore.List(model.ModelId)
                        .Where(x => x.ModelScope.Equals(model.Scope, StringComparison.OrdinalIgnoreCase)
                            && Contains(x.StyleName + " " + x.Description)))
                    {
                        // Looks get a full-image loader, a 512 thumbnail loader and an identity,
                        // which lets them be selected and gives them a taller frame.
                        AddRow(look.PreviewId,
                            string.IsNullOrWhiteSpace(look.StyleName) ? "默认妆发" : look.StyleName,
                            look.Description,
                            ct => ModelGroomingPreviewStore.EnsureImageAsync(view.client, model, look, ct),
                            ct => ModelGroomingPreviewStore.EnsureThumbnailAsync(view.client, model, look, 512, ct),
                            new ModelIdentityLook(look.PreviewId, look.Sha256, look.Description, look.StyleId),
                            actions => actions.Children.Add(MutationAction(
                                "ModelGroomingDeleteLook-" + look.PreviewId, "删除 Look", version, async () =>
                                {
                                    if (look.Remote)
                                    {
                                        await view.client.DeleteLookAsync(model, look.PreviewId, token);
                                    }
                                    if (IsOpen())
                                    {
                                        ModelGroomingPreviewStore.Remove(look.PreviewId);
                                    }
                                }, "已删除这张妆发 Look。")));
                    }
                }
                else
                {
                    foreach (var board in ModelGroomingStore.List(model.ModelId)
                        .Where(x => Contains(x.StyleName + " " + x.Description)))
                    {
                        // Boards use their local BoardPath as the thumbnail only if the file
                        // exists, and have no identity, so no use button appears.
                        AddRow(board.AssetId,
                            string.IsNullOrWhiteSpace(board.StyleName) ? "参考图妆发" : board.StyleName,
                            board.Description,
                            ct => ModelGroomingStore.EnsureBoardAsync(view.client, model, board, ct),
                            ct => Task.FromResult<string?>(File.Exists(board.BoardPath) ? board.BoardPath : null),
                            null,
                            actions => AddBoardActions(actions, board, version));
                    }
                }
                // A placeholder text stands in when no look or board matched.
                if (rows.Children.Count == 0)
                {
                    rows.Children.Add(MainWindow.Text("暂无匹配的妆发内容", 14, "#ADB4C7"));
                }

                bool Contains(string text) => text.Contains(query, StringComparison.OrdinalIgnoreCase);

                // Errors are shown only for the render that is still current, so failures from
                // discarded rows stay silent.
                void ReportThumbnailError(Exception ex)
                {
                    if (IsOpen() && version == render)
                    {
                        state.Text = "缩略图暂不可用，可单独查看原图。" + ex.Message;
                    }
                }

                void AddRow(
                    string id, string title, string description, Func<CancellationToken, Task<string?>> original,
                    Func<CancellationToken, Task<string?>>? thumbnail, ModelIdentityLook? identity,
                    Action<WrapPanel>? management = null)
                {
                    // Rows with an identity get a 148-pixel-high frame and the others get 70, both
                    // 104 wide.
                    var height = identity is null ? 70 : 148;
                    var picture = new Image
                    {
                        Width = 104,
                        Height = height,
                        Stretch = Stretch.Uniform
                    };
                    var frame = new Border
                    {
                        Width = 104,
                        Height = height,
                        Background = Brush.Parse("#252A3C"),
                        Child = picture,
                        CornerRadius = new CornerRadius(8)
                    };
                    var body = MainWindow.Column(
                        MainWindow.Text(title, 16, "#F2F3F5"),
                        MainWindow.Text(description, 13, "#ADB4C7"));
                    var actions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
                    var busy = false;
                    // The preview receives Entries as a function, so the original path is resolved
                    // only when a preview is opened.
                    view.owner.AttachImagePreview(frame, Entries, IsOpen, null);
                    actions.Children.Add(view.Action(
                        "ModelGroomingView-" + id, "查看原图", () => Open(false)));
                    // The use button appears only in picker mode with grooming looks allowed and
                    // an identity present, while management actions appear only outside picker
                    // mode.
                    if (view.pickerMode && view.allowGroomingLooks && identity is not null)
                    {
                        actions.Children.Add(view.Action(
                            "ModelGroomingUse-" + id, "使用此 Look", () => Open(true)));
                    }
                    if (!view.pickerMode && management is not null)
                    {
                        management(actions);
                    }
                    body.Children.Add(actions);
                    var row = new Grid
                    {
                        Name = "ModelGroomingRow-" + id,
                        ColumnDefinitions = new ColumnDefinitions("104,*"),
                        ColumnSpacing = 14
                    };
                    row.Children.Add(frame);
                    Grid.SetColumn(body, 1);
                    row.Children.Add(body);
                    rows.Children.Add(row);
                    // A lease tied to the row loads the thumbnail with LoadThumbnail, hands the
                    // result to Apply, reports failures through ReportThumbnailError and registers
                    // its tasks through Track.
                    if (thumbnail is not null)
                    {
                        thumbnailLeases.Add(new ViewportBitmapLease(
                            row, token, LoadThumbnail, Apply, ReportThumbnailError, Track));
                    }

                    // A null from the loader becomes a FileNotFoundException, so the preview has
                    // an error to show instead of a missing path.
                    async Task<string> OriginalPath(CancellationToken ct)
                        => await original(ct) ?? throw new FileNotFoundException("原图不存在，请刷新后重试。");

                    IReadOnlyList<ImagePreviewEntry> Entries() => [new ImagePreviewEntry(title, OriginalPath)];

                    // busy blocks repeated clicks on this row, and view.selecting blocks a
                    // selection from any row while one is already running.
                    async Task Open(bool select)
                    {
                        if (!IsOpen() || busy || select && view.selecting)
                        {
                            return;
                        }

                        busy = true;
                        if (select) view.selecting = true;
                        actions.IsEnabled = false;
                        try
                        {
                            if (select)
                            {
                                state.Text = "正在下载并校验当前 Look…";
                                var path = await original(token);
                                if (!IsOpen() || path is null)
                                {
                                    return;
                                }

                                // Decoding the file as a Bitmap checks that the image loads before
                                // the dialog closes and OnSelected receives a copy of model with
                                // SelectionLook set; if decoding throws, the catch shows the error
                                // and the dialog stays open.
                                using (new Bitmap(path))
                                {
                                    dialog.Close();
                                    view.OnSelected?.Invoke(model with { SelectionLook = identity }, path);
                                }
                                return;
                            }

                            await view.owner.ShowImagePreviewAsync(
                                [new ImagePreviewEntry(title, OriginalPath)], 0, IsOpen, dialog);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            if (IsOpen())
                            {
                                state.Text = "图片未能载入：" + ex.Message;
                            }
                        }
                        finally
                        {
                            busy = false;
                            if (select) view.selecting = false;
                            actions.IsEnabled = true;
                        }
                    }

                    // Returns null when the dialog has closed, the render is stale or no path
                    // exists; decoding runs on the thread pool at width 208, twice the 104-pixel
                    // frame.
                    async Task<Bitmap?> LoadThumbnail(CancellationToken ct)
                    {
                        var path = await thumbnail!(ct);
                        if (!IsOpen() || version != render || path is null)
                        {
                            return null;
                        }

                        return await Task.Run(() =>
                        {
                            using var stream = File.OpenRead(path);
                            return Bitmap.DecodeToWidth(stream, 208, BitmapInterpolationMode.HighQuality);
                        }, ct);
                    }

                    // The Source and any earlier list entry for this Image are cleared before the
                    // new bitmap is set, so images keeps at most one bitmap per Image for
                    // ReleaseImages.
                    void Apply(Bitmap? bitmap)
                    {
                        picture.Source = null;
                        images.RemoveAll(item => ReferenceEquals(item.Picture, picture));
                        picture.Source = bitmap;
                        if (bitmap is not null)
                        {
                            images.Add((picture, bitmap));
                        }
                    }
                }
            }

            /// <summary>
            /// Both stores sync concurrently; once both finish, the rows are rebuilt only if the
            /// dialog is still open.
            /// </summary>
            public async Task SyncAsync()
            {
                try
                {
                    await Task.WhenAll(
                        ModelGroomingPreviewStore.SyncAsync(view.client, model, null, token),
                        ModelGroomingStore.SyncAsync(view.client, model, null, token));
                    if (!IsOpen())
                    {
                        return;
                    }

                    state.Text = "查看或选用时仅下载当前原图。";
                    Render();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Cancellation is ignored, and other failures show their message only while
                    // the dialog is open.
                    if (IsOpen())
                    {
                        state.Text = "同步未完成，可重开窗口重试：" + ex.Message;
                    }
                }
            }

            /// <summary>
            /// A filter edit rebuilds the rows, which also makes existing buttons stale through the
            /// render counter.
            /// </summary>
            public void OnFilterChanged(object? sender, TextChangedEventArgs e)
            {
                if (IsOpen())
                {
                    Render();
                }
            }

            /// <summary>
            /// Switching between looks and boards rebuilds the rows the same way.
            /// </summary>
            public void OnTabChanged(object? sender, SelectionChangedEventArgs e)
            {
                if (IsOpen())
                {
                    Render();
                }
            }

            /// <summary>
            /// Local store data is rendered at once, and metadataReady is assigned only after that
            /// first Render, so mutations wait on the sync started here.
            /// </summary>
            public void OnDialogOpened(object? sender, EventArgs e)
            {
                Render();
                metadataReady = SyncAsync();
                pending.Add(metadataReady);
            }
        }
    }
}
