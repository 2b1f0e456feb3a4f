/*
 * Builds the garment library's model-photo transfer buttons and the shared recycle-bin controls,
 * and runs the upload, zip export, delete, restore and purge work they start. Each mutation runs
 * inside RunModelMutation with a ModelMutationOwner, and CheckModelMutation is called after nearly
 * every await so that abandoned work stops before it touches state or the UI. Each button gets a
 * predicate that compares values snapshotted when the button was built against the current ones.
 * Trash actions also recheck that the asset's record and its deleted state still match, both
 * before and after any confirmation dialog. After upload and trash calls the covers are reloaded
 * even on failure, so the list shows what the server now holds.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Adds the zip-export and photo-upload buttons to contentActions, hidden until
        /// SetModelTransferHeaderVisible shows them. Live captures id and version, so it turns
        /// false after a garment switch, a detail revision bump, closing the materials view,
        /// removal of the header from the visual tree, or while a mutation is busy.
        /// FileInputBehavior sends image selections to UploadModelPhotos and a single folder
        /// selection to ExportModelPhotos, and reports its messages in status.
        /// </summary>
        private void ComposeModelTransferHeader(string id, long version, Grid header)
        {
            bool Live() => Active && garment == id && detailRevision == version
                && materialsActive && header.GetVisualRoot() is not null && !modelManagementBusy;
            modelZip = ModelManageButton("GarmentModelZip", "打包下载", () => Live(),
                () => ExportModelPhotos(), 12, new Thickness(8, 4), 36);
            modelUploadPhotos = ModelManageButton("GarmentModelUploadPhotos", "上传图片", () => Live(),
                () => UploadModelPhotos(), 12,
                new Thickness(8, 4), 36);
            FileInputBehavior.Attach(modelUploadPhotos, FileInputKind.Image,
                selection => UploadModelPhotos(selection),
                message => status.Text = message, () => Live(),
                () => workspaceResults);
            FileInputBehavior.Attach(modelZip, FileInputKind.Folder,
                selection => ExportModelPhotos(selection.Single()),
                message => status.Text = message, () => Live(), () => contentActions, true);
            modelZip.IsVisible = modelUploadPhotos.IsVisible = false;
            contentActions.ItemSpacing = 8;
            contentActions.Children.Add(modelZip);
            contentActions.Children.Add(modelUploadPhotos);
        }

        private void SetModelTransferHeaderVisible(bool visible)
        {
            if (modelZip is not null) modelZip.IsVisible = visible;
            if (modelUploadPhotos is not null) modelUploadPhotos.IsVisible = visible;
            // Reapplies the busy state so that buttons shown during a mutation come up disabled.
            UpdateModelTransferButtons();
        }

        private void UpdateModelTransferButtons()
        {
            if (modelZip is not null) modelZip.IsEnabled = !modelManagementBusy;
            if (modelUploadPhotos is not null) modelUploadPhotos.IsEnabled = !modelManagementBusy;
        }

        /// <summary>
        /// Picks the cache extension from the asset's content_type, compared in lowercase. For
        /// example, "IMAGE/JPEG" yields ".jpg", and an empty or unlisted type falls back to ".png".
        /// </summary>
        private static string ModelOriginalExtension(JsonElement asset) =>
            S(P(asset), "content_type").ToLowerInvariant() switch
            {
                "image/jpeg" or "image/jpg" => ".jpg",
                "image/webp" => ".webp",
                "image/gif" => ".gif",
                "video/mp4" => ".mp4",
                _ => ".png"
            };

        /// <summary>
        /// Uploads picked or supplied images one at a time and stops at the first failure, then
        /// reloads the covers and reports how many the server confirmed.
        /// </summary>
        private Task UploadModelPhotos(IReadOnlyList<string>? supplied = null) =>
            RunModelMutation(async current =>
            {
                var paths = await PickImages(supplied);
                CheckModelMutation(current);
                // Each path goes through GarmentUploadLimits.ValidateFile before the first upload
                // is sent.
                foreach (var path in paths)
                    GarmentUploadLimits.ValidateFile(path, "MODEL_PHOTO");
                if (paths.Count == 0) return;
                var completed = 0;
                var attempted = 0;
                string? failure = null;
                // The scroll offset is captured up front so a run that uploads nothing can restore
                // it.
                var scroll = workspaceResults?.Offset ?? default;
                foreach (var path in paths)
                {
                    CheckModelMutation(current);
                    try
                    {
                        await using var input = File.OpenRead(path);
                        // The SHA-256 hex of the file content forms the upload key
                        // "custom-model:<sha>", is compared with the server's sha256, and names
                        // the cache file, so identical content always maps to the same key and
                        // file.
                        var digest = await SHA256.HashDataAsync(input, current.Token);
                        var sha = Convert.ToHexString(digest);
                        CheckModelMutation(current);
                        status.Text = $"正在上传模特原图 {completed + 1}/{paths.Count}…";
                        // Counted before the request, so a failure after the server may already
                        // have stored the file still triggers a reload.
                        attempted++;
                        var asset = await client.UploadAssetAsync(current.Garment, path,
                            "custom-model:" + sha, "MODEL_PHOTO", null, current.Token);
                        CheckModelMutation(current);
                        // The response must be a non-deleted ASSET of type MODEL_PHOTO with an id.
                        // Its garment_id must be empty or this garment, and its digest must match
                        // ignoring case. Anything else is treated as unconfirmed.
                        if (S(asset, "kind") != "ASSET" || Id(asset).Length == 0 || Deleted(asset)
                            || S(P(asset), "asset_type") != "MODEL_PHOTO" || (S(asset, "garment_id").Length > 0
                                && S(asset, "garment_id") != current.Garment) || !sha.Equals(S(P(asset), "sha256"),
                                StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("上传结果缺少匹配的模特原图信息，结果待确认。");
                        // Counted before caching because the server already holds the photo, so a
                        // failed local copy still reports it as uploaded.
                        completed++;
                        // For example, a digest starting AB12 with content_type image/webp is
                        // cached as originals/ab12….webp under the cache folder.
                        var destination = Path.Combine(cache, "originals", sha.ToLowerInvariant() + ModelOriginalExtension(asset));
                        CheckModelMutation(current);
                        if (!await GarmentVideoOutput.CopyVerifiedAsync(path, destination, sha, current.Token))
                            throw new InvalidOperationException("原图缓存未完成，云端已确认的图片会保留。");
                        CheckModelMutation(current);
                    }
                    catch (OperationCanceledException) when (!OwnsModelMutation(current)) { throw; }
                    catch (Exception exception)
                    {
                        // Cancellation while this mutation still owns the view lands here and
                        // becomes a failure message. Only cancellation after ownership is lost is
                        // rethrown by the filter above.
                        CheckModelMutation(current);
                        failure = exception.Message;
                        break;
                    }
                }
                if (attempted > 0)
                {
                    CheckModelMutation(current);
                    // Any success jumps to the first page and the top (default Vector). If nothing
                    // succeeded, the earlier scroll position is kept.
                    if (completed > 0) modelPhotoPage = 0;
                    try
                    {
                        await ReloadModelCovers(current, completed > 0 ? default(Vector) : scroll);
                    }
                    catch (OperationCanceledException) when (!OwnsModelMutation(current)) { throw; }
                    catch (Exception exception)
                    {
                        CheckModelMutation(current);
                        // The reload error is appended to the upload failure, which stays at the
                        // front of the message.
                        failure = failure + " 已上传的数据保留，列表刷新未完成：" + exception.Message;
                    }
                }
                CheckModelMutation(current);
                status.Text = failure is null
                    ? $"已上传 {completed} 张模特图，可点击星标设为主图。"
                    : $"已确认上传 {completed} 张模特图，部分结果待确认；请刷新确认后重试。 {failure}";
            }, false);

        /// <summary>
        /// Zips the garment's model-photo originals into a chosen folder, then opens that folder.
        /// </summary>
        private Task ExportModelPhotos(string? supplied = null) =>
            RunModelMutation(async current =>
            {
                try
                {
                    CheckModelMutation(current);
                    var title = S(product, "name");
                    // include_deleted=true also fetches trashed records. Records owned by another
                    // garment are dropped, and GarmentModelPhotoExport.Select decides which of the
                    // rest go into the zip.
                    var records = await client.ListAsync(
                        "garments/" + E(current.Garment) + "/records?include_deleted=true", current.Token);
                    CheckModelMutation(current);
                    var assets = GarmentModelPhotoExport.Select(records.Where(asset
                        => S(asset, "garment_id").Length == 0 || S(asset, "garment_id") == current.Garment));
                    if (assets.Length == 0) { status.Text = "没有可下载的未删除模特图。"; return; }
                    var folder = supplied;
                    // A supplied folder from FileInputBehavior skips the picker. Otherwise
                    // GarmentFolderPicker is used when set, else the owner's picker. A null result
                    // means the user backed out, so nothing is written.
                    if (folder is null) folder = owner.GarmentFolderPicker is null
                        ? await owner.picker.PickFolderAsync() : await owner.GarmentFolderPicker();
                    CheckModelMutation(current);
                    if (folder is null) return;
                    // The name joins the safe title, a local yyyyMMdd_HHmmss stamp and the first 8
                    // hex characters of a new GUID, so two exports in the same second get
                    // different files.
                    var zip = Path.Combine(folder, GarmentModelPhotoExport.SafeName(title)
                        + "_模特图_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                        + "_" + Guid.NewGuid().ToString("N")[..8] + ".zip");
                    var completed = 0;
                    // WriteAsync calls this per asset to download its original through Original.
                    // completed only drives the progress text, and count is whatever WriteAsync
                    // reports.
                    var count = await GarmentModelPhotoExport.WriteAsync(zip, assets, async (asset, token) =>
                    {
                        CheckModelMutation(current);
                        status.Text = $"正在打包模特原图 {completed + 1}/{assets.Length}…";
                        var downloaded = await Original(current.Garment, asset, token);
                        CheckModelMutation(current);
                        completed++;
                        return downloaded;
                    }, current.Token);
                    CheckModelMutation(current);
                    status.Text = $"已打包 {count} 张模特原图，删除的图片未包含。保存到：{zip}";
                    CheckModelMutation(current);
                    (owner.GarmentReveal ?? MacShell.Open)(folder);
                }
                catch (OperationCanceledException) when (OwnsModelMutation(current))
                {
                    // Cancellation while this mutation still owns the view becomes an
                    // InvalidOperationException with the timeout text. Cancellation after
                    // ownership is lost passes through unchanged.
                    throw new InvalidOperationException("打包超时或已取消，请重试。");
                }
            }, false);

        /// <summary>
        /// A record belongs to this gallery when kind is ASSET and garment_id is empty or equals
        /// the current garment.
        /// </summary>
        private bool OwnedGalleryAsset(JsonElement asset) =>
            S(asset, "kind") == "ASSET" && (S(asset, "garment_id").Length == 0
                || S(asset, "garment_id") == garment);

        /// <summary>
        /// Any type other than VIDEO or MODEL_PHOTO, LOOK_BOARD included, gets the board label.
        /// </summary>
        private static string TrashLabel(string type) => type switch
        {
            "VIDEO" => "视频", "MODEL_PHOTO" => "模特图", _ => "搭配图"
        };

        /// <summary>
        /// Same fallback as TrashLabel: every other type, including LOOK_BOARD, uses the
        /// GarmentBoard prefix.
        /// </summary>
        private static string TrashPrefix(string type) => type switch
        {
            "VIDEO" => "GarmentVideo", "MODEL_PHOTO" => "GarmentModel", _ => "GarmentBoard"
        };

        /// <summary>
        /// Adds the recycle-bin toggle. Unlike the transfer buttons, Context requires the materials
        /// view to be closed and header to still be the current contentHeader.
        /// </summary>
        private void ComposeSharedTrashHeader(string id, long version, Grid header)
        {
            bool Context() => Active && garment == id && detailRevision == version
                && !materialsActive && ReferenceEquals(header, contentHeader)
                && header?.GetVisualRoot() is not null;
            sharedTrashButton = ModelManageButton("GarmentLookTrash", "", Context,
                ToggleSharedTrash, 12, new Thickness(8, 4), 36);
            contentActions.Children.Add(sharedTrashButton);
            UpdateSharedTrashHeader();
        }

        private void UpdateSharedTrashHeader()
        {
            if (sharedTrashButton is null) return;
            sharedTrashButton.IsVisible = !materialsActive;
            // In the trash view the text is a back label naming the tab. Otherwise it counts
            // owned, deleted records of the current tab type; for example, three deleted VIDEO
            // assets show 回收站 (3).
            sharedTrashButton.Content = lookTrash ? "返回"
                + (generatedTab == "LOOK_BOARD" ? "搭配方案" : TrashLabel(generatedTab))
                : $"回收站 ({records.Count(a => OwnedGalleryAsset(a) && Deleted(a)
                    && S(P(a), "asset_type") == generatedTab)})";
            sharedTrashButton.IsEnabled = !modelManagementBusy;
        }

        /// <summary>
        /// Switches between the live gallery and its recycle bin, then reloads so the list matches
        /// the new mode.
        /// </summary>
        private Task ToggleSharedTrash() =>
            RunModelMutation(async current =>
            {
                CheckModelMutation(current);
                lookTrash = !lookTrash;
                await ReloadSharedTrash(current);
                CheckModelMutation(current);
            }, true);

        /// <summary>
        /// Reloads the covers at the current scroll position, and for the LOOK_BOARD tab also
        /// re-renders the style choices. Ownership is checked around each step.
        /// </summary>
        private async Task ReloadSharedTrash(ModelMutationOwner current)
        {
            CheckModelMutation(current);
            await ReloadModelCovers(current, workspaceResults?.Offset ?? default(Vector));
            CheckModelMutation(current);
            if (current.Tab == "LOOK_BOARD")
            {
                RenderStyleChoices();
                CheckModelMutation(current);
            }
        }

        /// <summary>
        /// Snapshots garment, revision, tab and trash mode, so the predicate fails once any of
        /// them, or generatedRevision, moves on. Name example: tab VIDEO, action delete, id a1
        /// gives GarmentVideoDelete-a1, and LOOK_BOARD delete gives GarmentBoardTrash-a1. An action
        /// other than delete or restore is named Purge.
        /// </summary>
        private Button CreateTrashAction(JsonElement asset, long generation, string action)
        {
            var id = garment;
            var version = detailRevision;
            var tab = generatedTab;
            var trash = lookTrash;
            var name = TrashPrefix(tab) + action switch
            {
                "delete" => tab == "LOOK_BOARD" ? "Trash" : "Delete",
                "restore" => "Restore",
                _ => "Purge"
            } + "-" + Id(asset);
            return ModelManageButton(name, action == "restore" ? "恢复"
                : action == "purge" ? "永久删除" : tab == "LOOK_BOARD" ? "移入回收站"
                : "删除", () => Active && garment == id && detailRevision == version
                    && generatedRevision == generation && generatedTab == tab
                    && lookTrash == trash && !materialsActive,
                () => ChangeGalleryTrash(asset, action), 12, new Thickness(8, 4), 32);
        }

        /// <summary>
        /// Places the restore and purge buttons side by side, 8 apart, both bound to the same asset
        /// and generation.
        /// </summary>
        private StackPanel TrashRestorePurgeActions(JsonElement asset, long generation)
        {
            var actions = Row(CreateTrashAction(asset, generation, "restore"),
                CreateTrashAction(asset, generation, "purge"));
            actions.Spacing = 8;
            return actions;
        }

        /// <summary>
        /// Throws OperationCanceledException unless records still hold an owned asset with this id,
        /// of the mutation's tab type, whose deleted flag equals the mutation's trash mode. In
        /// trash mode the asset must still be deleted; outside it, still live.
        /// </summary>
        private void CheckTrashAsset(ModelMutationOwner current, string key)
        {
            CheckModelMutation(current);
            if (!records.Any(asset => OwnedGalleryAsset(asset) && Id(asset) == key
                    && S(P(asset), "asset_type") == current.Tab
                    && Deleted(asset) == current.Trash))
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Shows a fixed 500x168 modal with a named red confirm button and a cancel button. The
        /// confirm button rechecks ownership before closing with true.
        /// </summary>
        private async Task<bool> ConfirmGalleryTrash(ModelMutationOwner current,
            string title, string message, string name, string label)
        {
            var confirmation = new Window
            {
                Title = title, Width = 500, Height = 168, MinWidth = 500,
                MinHeight = 168, MaxWidth = 500, MaxHeight = 168,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White
            };
            var yes = owner.Button(label, async () =>
            {
                CheckModelMutation(current);
                confirmation.Close(true);
            });
            yes.Background = Brushes.Firebrick; yes.Foreground = Brushes.White; yes.Name = name;
            var no = owner.Button("取消", () => { confirmation.Close(false); return Task.CompletedTask; });
            confirmation.Content = new StackPanel
            {
                Margin = new Thickness(18), Spacing = 16,
                Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWithOverflow }, Row(yes, no) }
            };
            // Active and the session are tested before the dialog opens, not after it closes,
            // which is why ChangeGalleryTrash calls CheckTrashAsset again once this returns.
            return Active && session == MainWindow.ModelSession
                && await confirmation.ShowDialog<bool?>(owner) == true;
        }

        /// <summary>
        /// Deletes, restores or purges one gallery asset, then reloads and, after a look-board
        /// delete, moves focus to the remembered next look.
        /// </summary>
        private Task ChangeGalleryTrash(JsonElement asset, string action) => RunModelMutation(async current =>
        {
            var key = Id(asset);
            CheckTrashAsset(current, key);
            // Delete is allowed only outside the trash view, and restore and purge only inside it.
            // A mismatch cancels without a message.
            if (action == "delete" && current.Trash || action != "delete" && !current.Trash)
                throw new OperationCanceledException();
            var label = TrashLabel(current.Tab);
            var prefix = TrashPrefix(current.Tab);
            // Restore needs no confirmation. Delete and purge ask first, and the asset is
            // rechecked on both sides of the dialog because records can change while it is open.
            if (action != "restore")
            {
                var title = action == "purge" ? $"永久删除这份{label}？" : $"删除当前{label}？";
                var message = action == "purge"
                    ? "删除后无法恢复。商品、原搭配和其他成片会保留。"
                    : $"这份{label}将移入回收站，可恢复。商品、原搭配和其他成片会保留。";
                CheckTrashAsset(current, key);
                if (!await ConfirmGalleryTrash(current, title, message,
                    prefix + (action == "purge" ? "PurgeConfirm" : "DeleteConfirm"),
                    action == "purge" ? "永久删除" : "移入回收站")) return;
                CheckTrashAsset(current, key);
            }
            // For a look-board delete, the next selection is computed before the call, while
            // records still hold the look being removed.
            var nextLook = action == "delete" && current.Tab == "LOOK_BOARD"
                ? RememberNextLookSelection(key) : null;
            string? failure = null;
            CheckTrashAsset(current, key);
            try
            {
                // Restore and purge use the board endpoints for every tab, and delete uses
                // DeleteSourceAsync.
                if (action == "restore")
                    await client.RestoreBoardAsync(current.Garment, key, current.Token);
                else if (action == "purge")
                    await client.PurgeBoardAsync(current.Garment, key, current.Token);
                else
                    await client.DeleteSourceAsync(current.Garment, key, current.Token);
                CheckModelMutation(current);
                // Dropping the key from selectedModelPhotos keeps a removed photo out of later
                // batch deletes.
                selectedModelPhotos.Remove(key);
            }
            catch (OperationCanceledException) when (!OwnsModelMutation(current)) { throw; }
            catch (Exception exception) { CheckModelMutation(current); failure = exception.Message; }
            // The list reloads even after a failure, because the server may have applied the
            // change before the error.
            CheckModelMutation(current);
            await ReloadSharedTrash(current);
            CheckModelMutation(current);
            // Focus moves only if the key no longer appears as a live record. Posting at Loaded
            // priority lets the reloaded cards render first, and the callback rechecks ownership
            // because it runs later.
            if (nextLook is not null && !records.Any(item => Id(item) == key && !Deleted(item)))
                Dispatcher.UIThread.Post(() =>
                {
                    if (!OwnsModelMutation(current) || !Root.IsEnabled) return;
                    foreach (var card in lookGalleryCards.Values)
                        if (card.Selected == nextLook && card.Thumbnails.TryGetValue(nextLook, out var thumbnail))
                            thumbnail.Host.Focus();
                }, DispatcherPriority.Loaded);
            status.Text = failure is null ? (action == "restore" ? "已恢复"
                : action == "purge" ? "已永久删除" : "已移入回收站")
                : "操作结果待确认，请刷新确认后重试。 " + failure;
        }, true);

        /// <summary>
        /// Moves the checked model photos to the recycle bin after one confirmation, deleting them
        /// one at a time.
        /// </summary>
        private Task DeleteSelectedModelPhotos()
        {
            if (Archived(product) || modelManagementBusy || lookTrash)
                return Task.CompletedTask;
            // Only selections still among the returned model photos are sent, so ids left over
            // from an earlier list are skipped.
            var activeModelPhotos = ModelPhotoAssets(true).Select(Id)
                .ToHashSet(StringComparer.Ordinal);
            var ids = selectedModelPhotos.Where(activeModelPhotos.Contains).ToArray();
            if (ids.Length == 0) return Task.CompletedTask;
            return RunModelMutation(async current =>
            {
                CheckModelMutation(current);
                if (!await ConfirmGalleryTrash(current, $"删除选中的 {ids.Length} 张模特图？",
                    "选中的图片将移入回收站，可恢复。", "GarmentModelBatchDeleteConfirm", "移入回收站")) return;
                CheckModelMutation(current);
                var done = 0;
                var failed = 0;
                foreach (var key in ids)
                {
                    // This check sits outside the try, so a photo whose record no longer matches
                    // ends the whole batch by cancellation instead of counting as failed.
                    CheckTrashAsset(current, key);
                    try {
                        await client.DeleteSourceAsync(current.Garment, key, current.Token);
                        CheckModelMutation(current);
                        // Only successful ids are unchecked, which leaves failed ones selected for
                        // the retry the status text offers.
                        done++; selectedModelPhotos.Remove(key);
                    }
                    catch (OperationCanceledException) when (!OwnsModelMutation(current)) { throw; }
                    catch (Exception) { CheckModelMutation(current); failed++; }
                }
                CheckModelMutation(current);
                await ReloadModelCovers(current, workspaceResults?.Offset ?? default(Vector));
                CheckModelMutation(current);
                status.Text = $"移入回收站 {done} 张" + (failed > 0
                    ? $"，{failed} 张未完成，保留勾选可重试。" : "。");
            }, false);
        }

        public Control Root { get; }

        /// <summary>
        /// True only while the view is running, its lifetime is not cancelled, and every session,
        /// account generation, principal and epoch snapshot still equals the owner's current value.
        /// The 64-bit counters are read with Interlocked.Read so each read is atomic.
        /// </summary>
        public bool Active => !stopped && !lifetime.IsCancellationRequested
            && session == MainWindow.ModelSession
            && accountGeneration == Interlocked.Read(ref owner.garmentAccountGeneration)
            && principal == MainWindow.PhotoBatchSession()
            && principalEpoch == Interlocked.Read(ref owner.photoBatchSessionEpoch);

        /// <summary>
        /// The path of pending.json inside the view's cache folder.
        /// </summary>
        private string JournalFile => Path.Combine(cache, "pending.json");
    }
}
